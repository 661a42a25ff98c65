// Stand-in for UnityEngine.GameObject: components, activation with Awake/OnEnable/OnDisable, tags, layers, lookups (not Unity's code).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();
    Transform m_Transform;
    bool m_Active = true;
    string m_Tag = "Untagged";
    internal bool assetRoot; // a prefab asset (see Engine.MarkAsset): no messages, not found by FindObjects*

    /// <summary>
    /// Any int is kept in this stub, while Unity's layer setter accepts only 0 to 31 and logs an
    /// error for anything else.
    /// </summary>
    public int layer;

    public GameObject() : this("New Game Object") { }

    public GameObject(string name)
    {
        this.name = name;
        var t = new Transform();
        t.go = this;
        components.Add(t);
        m_Transform = t;
    }

    public GameObject(string name, params Type[] components) : this(name)
    {
        foreach (var type in components) AddComponent(type);
    }

    // The shell of an Instantiate copy: same name, state, layer and tag; components are added by the copier.
    internal GameObject(GameObject src, bool _)
    {
        name = src.name;
        m_Active = src.m_Active;
        layer = src.layer;
        m_Tag = src.m_Tag;
        hideFlags = src.hideFlags;
    }

    public Transform transform { get => m_Transform; internal set => m_Transform = value; }
    public GameObject gameObject => this;

    /// <summary>
    /// Any string is accepted as a tag, and null or empty becomes "Untagged". Unity throws for a
    /// tag that is not defined in the project's tag list.
    /// </summary>
    public string tag { get => m_Tag; set => m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value; }
    public bool CompareTag(string tag) => m_Tag == tag;

    // ---- activation ----
    public bool activeSelf => m_Active;

    public bool activeInHierarchy
    {
        get
        {
            for (var t = m_Transform; t is not null; t = t.parentT)
                if (!t.go.m_Active) return false;
            return !destroyed;
        }
    }

    internal bool IsAsset
    {
        get
        {
            for (var t = m_Transform; t is not null; t = t.parentT)
                if (t.go.assetRoot) return true;
            return false;
        }
    }

    // Active in the scene: gets messages.
    internal bool IsLive => !destroyed && activeInHierarchy && !IsAsset;

    public void SetActive(bool value)
    {
        if (m_Active == value || destroyed) return;
        bool was = IsLive;
        m_Active = value;
        bool now = IsLive;
        if (!was && now) ActivateTree();
        else if (was && !now) DeactivateTree();
    }

    // Awake (once), then OnEnable when enabled; queues Start.
    internal void Wake(Component c)
    {
        if (c is MonoBehaviour mb && !mb.awoken)
        {
            mb.awoken = true;
            mb.Call(mb.msgs.Awake);
            if (mb.destroyed || !IsLive) return;
        }
        if (c is Behaviour b && b.m_Enabled && !b.enableCalled)
        {
            b.enableCalled = true;
            if (b is MonoBehaviour m)
            {
                m.Call(m.msgs.OnEnable);
                Engine.QueueStart(m);
            }
        }
    }

    internal void ActivateTree()
    {
        foreach (var c in components.ToArray())
        {
            if (!IsLive) return;
            if (!c.destroyed) Wake(c);
        }
        foreach (var child in m_Transform.children.ToArray())
        {
            if (!IsLive) return;
            if (child.go.m_Active) child.go.ActivateTree();
        }
    }

    internal void DeactivateTree()
    {
        foreach (var c in components.ToArray())
            if (!c.destroyed) c.Disable();
        foreach (var child in m_Transform.children.ToArray())
            if (child.go.m_Active) child.go.DeactivateTree();
    }

    // ---- lifetime ----
    internal override void DestroyNow()
    {
        if (destroyed) return;
        if (IsLive) DeactivateTree();
        var parent = m_Transform.parentT;
        DestroyTree();
        parent?.children.Remove(m_Transform);
    }

    void DestroyTree()
    {
        if (destroyed) return;
        foreach (var c in components.ToArray())
            if (c is not Transform) c.DestroyComponent();
        foreach (var child in m_Transform.children.ToArray()) child.go.DestroyTree();
        m_Transform.Discard();
        base.DestroyNow();
    }

    // ---- components ----
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type componentType)
    {
        if (componentType is null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            throw new ArgumentException("AddComponent: not a component type: " + componentType);
        if (typeof(Transform).IsAssignableFrom(componentType))
            return componentType.IsInstanceOfType(m_Transform) ? m_Transform : ReplaceTransform(componentType);
        foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            foreach (var rt in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                if (rt != null && GetComponent(rt) is null) AddComponent(rt);
        if (componentType.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(componentType) is Component existing)
            return existing;

        var c = (Component)Activator.CreateInstance(componentType, true);
        c.go = this;
        components.Add(c);
        if (c is MonoBehaviour mb) Engine.Track(mb);
        if (IsLive) Wake(c);
        return c;
    }

    // Swaps the plain Transform for a subclass (RectTransform), keeping pose, parent, children and sibling slot.
    Transform ReplaceTransform(Type type)
    {
        var old = m_Transform;
        var t = (Transform)Activator.CreateInstance(type, true);
        t.go = this;
        t.lp = old.lp; t.lr = old.lr; t.ls = old.ls;
        t.parentT = old.parentT;
        if (old.parentT is not null) old.parentT.children[old.parentT.children.IndexOf(old)] = t;
        t.children.AddRange(old.children);
        foreach (var ch in t.children) ch.parentT = t;
        old.children.Clear();
        components[components.IndexOf(old)] = t;
        m_Transform = t;
        t.MarkDirty(true);
        old.Discard();
        return t;
    }

    public T GetComponent<T>()
    {
        foreach (var c in components)
            if (c is T t) return t;
        return default;
    }

    public Component GetComponent(Type type)
    {
        foreach (var c in components)
            if (type.IsInstanceOfType(c)) return c;
        return null;
    }

    public Component GetComponent(string type)
    {
        foreach (var c in components)
            for (var t = c.GetType(); t != null; t = t.BaseType)
                if (t.Name == type) return c;
        return null;
    }

    public bool TryGetComponent<T>(out T component)
    {
        component = GetComponent<T>();
        return component != null;
    }

    public bool TryGetComponent(Type type, out Component component)
    {
        component = GetComponent(type);
        return component is not null;
    }

    public T[] GetComponents<T>() => components.OfType<T>().ToArray();
    public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(components.OfType<T>()); }
    public Component[] GetComponents(Type type) => components.Where(type.IsInstanceOfType).ToArray();

    // Depth-first, this object first; inactive objects only with includeInactive.
    IEnumerable<Component> Below(bool includeInactive)
    {
        if (!includeInactive && !activeInHierarchy) yield break;
        var stack = new Stack<GameObject>();
        stack.Push(this);
        while (stack.Count > 0)
        {
            var g = stack.Pop();
            foreach (var c in g.components.ToArray()) yield return c;
            var kids = g.m_Transform.children;
            for (int i = kids.Count - 1; i >= 0; i--)
                if (includeInactive || kids[i].go.m_Active) stack.Push(kids[i].go);
        }
    }

    IEnumerable<Component> Above(bool includeInactive)
    {
        for (var t = m_Transform; t is not null; t = t.parentT)
            if (includeInactive || t.go.activeInHierarchy)
                foreach (var c in t.go.components.ToArray()) yield return c;
    }

    public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive) => Below(includeInactive).OfType<T>().FirstOrDefault();
    public Component GetComponentInChildren(Type type, bool includeInactive = false) => Below(includeInactive).FirstOrDefault(type.IsInstanceOfType);
    public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
    public T[] GetComponentsInChildren<T>(bool includeInactive) => Below(includeInactive).OfType<T>().ToArray();
    public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(Below(includeInactive).OfType<T>()); }
    public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
    public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Below(includeInactive).Where(type.IsInstanceOfType).ToArray();

    public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
    public T GetComponentInParent<T>(bool includeInactive) => Above(includeInactive).OfType<T>().FirstOrDefault();
    public Component GetComponentInParent(Type type, bool includeInactive = false) => Above(includeInactive).FirstOrDefault(type.IsInstanceOfType);
    public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
    public T[] GetComponentsInParent<T>(bool includeInactive) => Above(includeInactive).OfType<T>().ToArray();
    public void GetComponentsInParent<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(Above(includeInactive).OfType<T>()); }

    // ---- finding ----
    // An active object by name, or by a path "root/child/..." from a root object.
    public static GameObject Find(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        string path = name.TrimStart('/');
        int slash = path.IndexOf('/');
        string first = slash < 0 ? path : path.Substring(0, slash);
        foreach (var o in registry.ToArray())
        {
            if (o is not GameObject g || g.destroyed || g.IsAsset || !g.activeInHierarchy || g.name != first) continue;
            if (slash < 0)
            {
                if (name.StartsWith("/") && g.m_Transform.parentT is not null) continue;
                return g;
            }
            if (g.m_Transform.parentT is not null) continue;
            var t = g.m_Transform.Find(path.Substring(slash + 1));
            if (t is not null && t.go.activeInHierarchy) return t.go;
        }
        return null;
    }
}
