// Stand-in for UnityEngine's Transform: the object hierarchy with local/world pose (not Unity's code).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public enum Space { World, Self }

public class Transform : Component, IEnumerable
{
    internal Vector3 lp;
    internal Quaternion lr = Quaternion.identity;
    internal Vector3 ls = Vector3.one;
    internal Transform parentT;
    internal List<Transform> children = new();

    // World pose cache. Invariant: a clean transform has a clean parent, so a dirty one has dirty descendants.
    bool dirty = true, inverseValid;
    Matrix4x4 l2w, w2l;
    Quaternion wr;

    protected internal Transform() { }

    public bool hasChanged { get; set; } = true;

    internal override void AfterClone(GameObject owner)
    {
        base.AfterClone(owner);
        parentT = null;
        children = new List<Transform>();
        dirty = true;
        inverseValid = false;
    }

    internal override void DestroyNow() => Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");

    internal void MarkDirty(bool force = false)
    {
        if (dirty && !force) return;
        dirty = true;
        hasChanged = true;
        foreach (var c in children) c.MarkDirty();
    }

    void Refresh()
    {
        if (!dirty) return;
        var local = Matrix4x4.TRS(lp, lr, ls);
        if (parentT is null) { l2w = local; wr = lr; }
        else
        {
            parentT.Refresh();
            l2w = parentT.l2w * local;
            wr = parentT.wr * lr;
        }
        inverseValid = false;
        dirty = false;
    }

    // ---- local pose ----
    public Vector3 localPosition { get => lp; set { lp = value; MarkDirty(true); } }
    public Quaternion localRotation { get => lr; set { lr = value; MarkDirty(true); } }
    public Vector3 localScale { get => ls; set { ls = value; MarkDirty(true); } }

    // ---- world pose ----
    public Vector3 position
    {
        get => parentT is null ? lp : parentT.localToWorldMatrix.MultiplyPoint3x4(lp);
        set => localPosition = parentT is null ? value : parentT.worldToLocalMatrix.MultiplyPoint3x4(value);
    }

    public Quaternion rotation
    {
        get { Refresh(); return wr; }
        set => localRotation = parentT is null ? value : Quaternion.Inverse(parentT.rotation) * value;
    }

    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

    // The scale part of the world matrix once its rotation is taken out (exact without skew).
    public Vector3 lossyScale
    {
        get
        {
            if (parentT is null) return ls;
            Refresh();
            var m = Matrix4x4.Rotate(Quaternion.Inverse(wr)) * l2w;
            return new Vector3(m.m00, m.m11, m.m22);
        }
    }

    public Matrix4x4 localToWorldMatrix { get { Refresh(); return l2w; } }

    public Matrix4x4 worldToLocalMatrix
    {
        get
        {
            Refresh();
            if (!inverseValid) { w2l = l2w.inverse; inverseValid = true; }
            return w2l;
        }
    }

    public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
    public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }

    public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
    public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
    public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);
    public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));
    public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
    public Vector3 TransformDirection(float x, float y, float z) => TransformDirection(new Vector3(x, y, z));
    public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
    public Vector3 InverseTransformDirection(float x, float y, float z) => InverseTransformDirection(new Vector3(x, y, z));

    public void Translate(Vector3 translation, Space relativeTo = Space.Self)
        => position += relativeTo == Space.World ? translation : TransformDirection(translation);
    public void Translate(float x, float y, float z, Space relativeTo = Space.Self) => Translate(new Vector3(x, y, z), relativeTo);

    public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
    {
        var q = Quaternion.Euler(eulers);
        if (relativeTo == Space.Self) localRotation = lr * q;
        else rotation = q * rotation;
    }

    public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = Space.Self) => Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);

    public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
    {
        if (relativeTo == Space.Self) localRotation = lr * Quaternion.AngleAxis(angle, axis);
        else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
    }

    public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
    public void LookAt(Transform target, Vector3 worldUp) => LookAt(target.position, worldUp);
    public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
    public void LookAt(Vector3 worldPosition, Vector3 worldUp)
    {
        var dir = worldPosition - position;
        if (dir.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(dir, worldUp);
    }

    // ---- hierarchy ----
    public Transform parent { get => parentT; set => SetParent(value, true); }
    public Transform root { get { var t = this; while (t.parentT is not null) t = t.parentT; return t; } }

    public void SetParent(Transform p) => SetParent(p, true);

    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (ReferenceEquals(p, parentT)) return;
        if (p is not null && p.IsChildOf(this))
        {
            Debug.LogError("SetParent: the new parent is a child of " + name);
            return;
        }
        bool was = go.IsLive;
        SetParentQuiet(p, worldPositionStays);
        bool now = go.IsLive;
        if (!was && now) go.ActivateTree();
        else if (was && !now) go.DeactivateTree();
    }

    internal void SetParentQuiet(Transform p, bool worldPositionStays)
    {
        if (!worldPositionStays) { AttachQuiet(p); return; }
        Vector3 wp = position, s = lossyScale;
        Quaternion wq = rotation;
        AttachQuiet(p);
        if (p is null) { lp = wp; lr = wq; ls = s; }
        else
        {
            lp = p.InverseTransformPoint(wp);
            lr = Quaternion.Inverse(p.rotation) * wq;
            Vector3 ps = p.lossyScale;
            ls = new Vector3(Div(s.x, ps.x), Div(s.y, ps.y), Div(s.z, ps.z));
        }
        MarkDirty(true);
    }

    static float Div(float a, float b) => b == 0f ? 0f : a / b;

    // Moves under p (last sibling) keeping the local pose; no messages.
    internal void AttachQuiet(Transform p)
    {
        parentT?.children.Remove(this);
        parentT = p;
        p?.children.Add(this);
        MarkDirty(true);
    }

    public bool IsChildOf(Transform parent)
    {
        for (var t = this; t is not null; t = t.parentT)
            if (ReferenceEquals(t, parent)) return true;
        return false;
    }

    // A direct-child path "a/b/c": each step looks only at the direct children.
    public Transform Find(string n)
    {
        // A null path gives null in this stub, while Unity's Transform.Find throws
        // ArgumentNullException for a null name.
        if (n == null) return null;
        var t = this;
        foreach (var part in n.Split('/'))
        {
            if (part.Length == 0) continue;
            Transform next = null;
            foreach (var c in t.children)
                if (c.name == part) { next = c; break; }
            if (next is null) return null;
            t = next;
        }
        return t;
    }

    /// <summary>
    /// A transform with no parent always reports 0 here, while Unity gives its index among the
    /// scene's root objects.
    /// </summary>
    public int GetSiblingIndex() => parentT is null ? 0 : parentT.children.IndexOf(this);

    public void SetSiblingIndex(int index)
    {
        // Without a parent this returns without moving anything, while Unity reorders the
        // transform among the scene's root objects.
        if (parentT is null) return;
        var list = parentT.children;
        list.Remove(this);
        list.Insert(Mathf.Clamp(index, 0, list.Count), this);
    }

    // Enumerates the children by index, like Unity (a child moved away meanwhile is skipped).
    public IEnumerator GetEnumerator()
    {
        for (int i = 0; i < children.Count; i++) yield return children[i];
    }
}
