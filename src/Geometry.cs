using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Calsato.Storehouse;

/// <summary>Mesh/box math: smooth vertex normals, bound a mesh by its box, fit box colliders to it.</summary>
internal static class Geometry
{
    /// <summary>Recompute normals, then average them over all vertices that share a position, so split
    /// seams shade smoothly.</summary>
    public static Mesh SmoothNormals(Mesh mesh)
    {
        if (!mesh) return mesh;
        mesh.RecalculateNormals();
        Vector3[] verts = mesh.vertices;
        Vector3[] normals = mesh.normals;
        var sum = new Dictionary<Vector3Int, Vector3>();
        // Positions are rounded to 1/10000 of a unit, so seam copies that differ only by float
        // noise share one key. For example, 1.00002 and 0.99998 both become 10000.
        static Vector3Int Key(Vector3 p) => new(
            Mathf.RoundToInt(p.x * 10000), Mathf.RoundToInt(p.y * 10000), Mathf.RoundToInt(p.z * 10000));
        // Unit normals from RecalculateNormals are summed, so each split copy of a position counts
        // equally.
        for (int i = 0; i < verts.Length; i++)
            sum[Key(verts[i])] = (sum.TryGetValue(Key(verts[i]), out Vector3 s) ? s : Vector3.zero) + normals[i];
        // This second pass runs only after every sum is complete, so all copies of a position get
        // the same normal. A sum that cancels to near zero normalizes to zero.
        for (int i = 0; i < verts.Length; i++)
            normals[i] = sum[Key(verts[i])].normalized;
        mesh.normals = normals;
        return mesh;
    }

    /// <summary>The bounding box of a box's eight corners after a transform.</summary>
    public static Bounds Xform(Matrix4x4 m, Bounds b)
    {
        Vector3 c = b.center, e = b.extents;
        // The result starts as a point at the moved center and grows to hold all eight moved
        // corners. Under rotation it is larger than the original box.
        var res = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
        // The bits of i choose the sign on each axis. For example, i = 5 (binary 101) gives +x,
        // -y, +z.
        for (int i = 0; i < 8; i++)
            res.Encapsulate(m.MultiplyPoint3x4(c + new Vector3(
                (i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
        return res;
    }

    /// <summary>A local-space box (eg. a mesh's bounds of a child of root) brought into root's space.</summary>
    public static Bounds BoundsIn(Transform root, Transform t, Bounds local) =>
        Xform(root.worldToLocalMatrix * t.localToWorldMatrix, local);

    /// <summary>Fit one box collider of `go` to `box` (given in root space).
    /// By default the first non-trigger box collider is kept and every other non-trigger collider is removed;
    /// with replaceAll only the "storehouse_collider" box is kept. If no box is left, one is created on a new child.</summary>
    public static void FitColliders(GameObject go, Bounds box, string label, bool replaceAll = false, bool quiet = false)
    {
        Transform root = go.transform;
        int layer = -1;
        BoxCollider box0 = null;
        if (replaceAll)
        {
            // Find searches direct children of root only.
            Transform t = root.Find("storehouse_collider");
            if (t != null) box0 = t.GetComponent<BoxCollider>();
        }
        var removed = new List<string>();
        foreach (Collider col in go.GetComponentsInChildren<Collider>(true))
        {
            // Triggers are never touched, and the kept box is skipped so it is not destroyed.
            if (col.isTrigger || col == box0) continue;
            // The first solid collider's layer is remembered for a child that may have to be
            // created.
            if (layer < 0) layer = col.gameObject.layer;
            // Once a box is kept, every later solid collider is removed. With replaceAll, all of
            // them except the named box are removed.
            if (replaceAll || box0) { removed.Add($"{col.GetType().Name} on {Inspect.Path(col.transform, root)}"); Object.DestroyImmediate(col); }
            else if (col is BoxCollider b) box0 = b;
            else { removed.Add($"{col.GetType().Name} on {Inspect.Path(col.transform, root)}"); Object.DestroyImmediate(col); }
        }
        if (!box0)
        {
            var child = new GameObject("storehouse_collider");
            child.transform.SetParent(root, false);
            child.layer = layer >= 0 ? layer : LayerMask.NameToLayer("piece");
            box0 = child.AddComponent<BoxCollider>();
        }
        // The box is in root space, but center and size are in the collider's own space, so it is
        // converted first.
        Bounds local = Xform(box0.transform.worldToLocalMatrix * root.localToWorldMatrix, box);
        box0.center = local.center;
        box0.size = local.size;
        // SolidFrame may have disabled this box, so it is switched back on.
        box0.enabled = true;
        if (!quiet)
            Plugin.Log.LogInfo($"{label}: collider {Inspect.Path(box0.transform, root)} (layer {LayerMask.LayerToName(box0.gameObject.layer)}) set to {box.size:F2} at {box.center:F2}" +
                (removed.Count > 0 ? "; removed " + string.Join(", ", removed) : ""));
    }

    /// <summary>Make a piece solid as its visual frame: every readable visual mesh gets a mesh collider on the
    /// solid layer, while the "storehouse_collider" object moves to piece_nonsolid and, where a hull can be built,
    /// is aimed at through a convex mesh collider of the combined visuals (its box collider is then disabled).</summary>
    public static void SolidFrame(GameObject go, Transform vis, string label, bool quiet = false)
    {
        int nonSolid = LayerMask.NameToLayer("piece_nonsolid");
        Transform collider = go.transform.Find("storehouse_collider");
        List<MeshFilter> parts = vis ? vis.GetComponentsInChildren<MeshFilter>(true)
            .Where(f => f.sharedMesh && f.sharedMesh.isReadable).ToList() : new List<MeshFilter>();
        // Nothing is changed unless the layer exists, the collider child exists and at least one
        // mesh is readable.
        if (nonSolid < 0 || !collider || parts.Count == 0) return;
        // On a repeat call the collider is already non-solid, so "piece" is used instead to keep
        // the frame solid.
        int solid = collider.gameObject.layer != nonSolid ? collider.gameObject.layer : LayerMask.NameToLayer("piece");
        collider.gameObject.layer = nonSolid;
        foreach (MeshFilter f in parts)
        {
            MeshCollider m = f.GetComponent<MeshCollider>();
            if (!m) m = f.gameObject.AddComponent<MeshCollider>();
            m.sharedMesh = f.sharedMesh;
            f.gameObject.layer = solid;
        }
        var box = collider.GetComponent<BoxCollider>();
        Mesh hull = Hull(collider, parts);
        if (hull)
        {
            MeshCollider m = collider.GetComponent<MeshCollider>() ?? collider.gameObject.AddComponent<MeshCollider>();
            m.sharedMesh = hull;
            m.convex = true;
            // Only the hull stays aimable. FitColliders turns the box back on.
            if (box) box.enabled = false;
        }
        if (!quiet)
            Plugin.Log.LogInfo($"{label}: solid as its frame ({parts.Count} mesh collider(s), layer {LayerMask.LayerToName(solid)}); aimed at by {(hull ? "the frame's convex hull" : "its box")}.");
    }

    private static Mesh Hull(Transform t, List<MeshFilter> parts)
    {
        // Every submesh becomes its own instance so the merge covers all of them. Matrices bring
        // each part into t's local space.
        CombineInstance[] combine = parts.Where(f => f.sharedMesh.vertexCount > 0).SelectMany(f =>
            Enumerable.Range(0, f.sharedMesh.subMeshCount).Select(k => new CombineInstance
            { mesh = f.sharedMesh, subMeshIndex = k, transform = t.worldToLocalMatrix * f.transform.localToWorldMatrix }))
            .ToArray();
        if (combine.Length == 0) return null;
        // UInt32 indices keep a combined hull with more than 65535 vertices from overflowing.
        var mesh = new Mesh { name = "storehouse_aim_hull", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        mesh.CombineMeshes(combine, mergeSubMeshes: true, useMatrices: true);
        return mesh;
    }
}
