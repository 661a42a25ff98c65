// Stand-in for UnityEngine's Physics queries and colliders: rays against the enabled colliders' world boxes (not Unity's code).
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public class Collider : Component
{
    internal static readonly List<Collider> all = new(); // every collider made, for the ray queries
    bool m_Enabled = true;

    public Collider() { all.Add(this); }
    internal override void AfterClone(GameObject owner) { base.AfterClone(owner); all.Add(this); }

    public bool enabled { get => m_Enabled; set => m_Enabled = value; }
    public bool isTrigger { get; set; }
    public PhysicMaterial sharedMaterial { get; set; }
    public PhysicMaterial material { get; set; }

    // The box in the collider's local space; Empty (size 0, not hit) when there is nothing to hit.
    internal virtual bool LocalBox(out Vector3 center, out Vector3 size) { center = default; size = default; return false; }

    // World axis-aligned bounds of the local box.
    public Bounds bounds
    {
        get
        {
            if (!LocalBox(out var c, out var s)) return new Bounds(transform.position, Vector3.zero);
            var m = transform.localToWorldMatrix;
            var b = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
            var h = s * 0.5f;
            for (int i = 0; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z)));
            return b;
        }
    }
}

public class PhysicMaterial : Object { }

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
    internal override bool LocalBox(out Vector3 c, out Vector3 s) { c = center; s = size; return true; }
}

public class SphereCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    internal override bool LocalBox(out Vector3 c, out Vector3 s) { c = center; s = Vector3.one * (2f * radius); return true; }
}

public class CapsuleCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    public int direction { get; set; } = 1; // 0 = x, 1 = y, 2 = z

    internal override bool LocalBox(out Vector3 c, out Vector3 s)
    {
        c = center;
        float d = 2f * radius, len = Mathf.Max(height, d);
        s = direction == 0 ? new Vector3(len, d, d) : direction == 2 ? new Vector3(d, d, len) : new Vector3(d, len, d);
        return true;
    }
}

public class MeshCollider : Collider
{
    public Mesh sharedMesh { get; set; }
    public bool convex { get; set; }

    internal override bool LocalBox(out Vector3 c, out Vector3 s)
    {
        c = default; s = default;
        if (!sharedMesh) return false;
        var b = sharedMesh.bounds;
        c = b.center; s = b.size;
        return true;
    }
}

public struct RaycastHit
{
    internal Collider m_Collider;
    public Collider collider => m_Collider;
    public Transform transform => m_Collider ? m_Collider.transform : null;
    public float distance { get; set; }
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
}

public static class Physics
{
    public const int IgnoreRaycastLayer = 1 << 2;
    public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
    public static bool queriesHitTriggers { get; set; } = true;

    // Every hit of the ray within maxDistance, nearest first. A ray starting inside a box does not hit it (as in Unity).
    static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
    {
        var hits = new List<RaycastHit>();
        float len = direction.magnitude;
        if (len < 1e-9f) return hits;
        Vector3 dir = direction / len;
        bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
        Collider.all.RemoveAll(c => c.destroyed);
        foreach (var col in Collider.all.ToArray())
        {
            if (!col.gameObject || !col.gameObject.IsLive) continue;
            if (!col.enabled || (col.isTrigger && !triggers) || (layerMask & (1 << col.gameObject.layer)) == 0) continue;
            if (!col.LocalBox(out _, out _)) continue;
            // The hit test uses the collider's world axis-aligned bounds. Spheres, capsules,
            // rotated boxes and mesh colliders are therefore hit on their bounding box, unlike
            // Unity, which tests the actual shape.
            var b = col.bounds;
            if (Slab(origin, dir, b.min, b.max, out float t, out Vector3 n) && t <= maxDistance)
                hits.Add(new RaycastHit { m_Collider = col, distance = t, point = origin + dir * t, normal = n });
        }
        hits.Sort((a, b) => a.distance.CompareTo(b.distance));
        return hits;
    }

    static bool Slab(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float tHit, out Vector3 normal)
    {
        float tNear = float.NegativeInfinity, tFar = float.PositiveInfinity;
        int axis = -1;
        float sign = 0f;
        for (int i = 0; i < 3; i++)
        {
            float oi = o[i], di = d[i], lo = min[i], hi = max[i];
            if (Mathf.Abs(di) < 1e-12f)
            {
                if (oi < lo || oi > hi) { tHit = 0; normal = default; return false; }
                continue;
            }
            float t1 = (lo - oi) / di, t2 = (hi - oi) / di;
            float s = -1f;
            if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
            if (t1 > tNear) { tNear = t1; axis = i; sign = s; }
            if (t2 < tFar) tFar = t2;
        }
        tHit = tNear;
        normal = default;
        if (axis < 0 || tNear > tFar || tNear < 0f) return false;
        normal[axis] = sign;
        return true;
    }

    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        var hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
        hitInfo = hits.Count > 0 ? hits[0] : default;
        return hits.Count > 0;
    }

    /// <summary>
    /// Hits come back sorted nearest first in this stub. Unity does not guarantee any order for
    /// RaycastAll results.
    /// </summary>
    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

    public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        var hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
        int n = Math.Min(hits.Count, results.Length);
        for (int i = 0; i < n; i++) results[i] = hits[i];
        return n;
    }
}
