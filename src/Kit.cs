using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Calsato.Storehouse
{
    /// <summary>
    /// Borrowing vanilla visuals: the meshes a vanilla prefab actually shows (not its lower LOD levels,
    /// nothing under a disabled object, not its worn or broken states), read once and copied into our own
    /// models, scaled and turned to fill a box.
    /// </summary>
    internal static class Kit
    {
        /// <summary>
        /// The size of the box a vanilla prefab's shown meshes fill, or null if it has none.
        /// </summary>
        public static Vector3? Size(string prefab)
        {
            Source s = Get(prefab);
            // A missing or meshless prefab gives null.
            return s == null ? null : s.Bounds.size;
        }

        private static readonly Dictionary<string, Source> sources = new();

        /// <summary>
        /// A vanilla prefab's shown meshes, relative to its root, read once and kept (a miss is kept too).
        /// </summary>
        private static Source Get(string prefab)
        {
            if (sources.TryGetValue(prefab, out Source s)) return s;
            // Null is stored before the lookup, so a miss is cached and warned about only once.
            sources[prefab] = null;

            GameObject pre = PrefabManager.Instance.GetPrefab(prefab);
            if (!pre) { Plugin.Log.LogWarning($"Kitbash: vanilla prefab '{prefab}' not found; that part is left out."); return null; }

            Transform pt = pre.transform;
            var wear = pre.GetComponent<WearNTear>();
            // Renderers listed in any LOD level past the first are stand-ins; they are left out.
            var listed = new HashSet<Renderer>();
            LODGroup lg = pre.GetComponentInChildren<LODGroup>(true);
            if (lg != null)
                foreach (LOD lod in lg.GetLODs().Skip(1))
                    foreach (Renderer r in lod.renderers)
                        if (r) listed.Add(r);

            var source = new Source();
            bool first = true;
            foreach (MeshRenderer r in pre.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (listed.Contains(r)) continue;
                if (!ActiveChain(r.transform, pt)) continue;      // under a disabled object
                // When the worn state is the same object as the new one, nothing is excluded.
                if (wear && wear.m_new != wear.m_worn && wear.m_worn && r.transform.IsChildOf(wear.m_worn.transform)) continue;
                if (wear && wear.m_new != wear.m_broken && wear.m_broken && r.transform.IsChildOf(wear.m_broken.transform)) continue;
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (!mf || !mf.sharedMesh) continue;
                // This maps renderer space to the prefab root's space, so where the prefab sits in
                // the world does not matter.
                Matrix4x4 m = pt.worldToLocalMatrix * r.transform.localToWorldMatrix;
                source.Parts.Add(new Part { Mesh = mf.sharedMesh, Mats = r.sharedMaterials,
                    Pos = m.GetColumn(3), Rot = m.rotation, Scale = m.lossyScale, Layer = r.gameObject.layer,
                    Shadows = r.shadowCastingMode, Receive = r.receiveShadows });
                Bounds mb = Geometry.Xform(m, mf.sharedMesh.bounds);
                // Bounds cover all kept parts in root space.
                if (first) { source.Bounds = mb; first = false; } else source.Bounds.Encapsulate(mb);
            }
            if (source.Parts.Count == 0) { Plugin.Log.LogWarning($"Kitbash: '{prefab}' has no visible mesh; left out."); return null; }
            Plugin.Log.LogInfo($"Kitbash: '{prefab}': {source.Parts.Count} mesh(es), size {source.Bounds.size:F2}, centre {source.Bounds.center:F2}");
            return sources[prefab] = source;
        }

        /// <summary>True when nothing from <paramref name="t"/> up to <paramref name="root"/> is switched off.</summary>
        internal static bool ActiveChain(Transform t, Transform root)
        {
            // Stops at root, so the root's own active state is not checked.
            for (; t && t != root; t = t.parent)
                if (!t.gameObject.activeSelf) return false;
            return true;
        }

        private sealed class Part
        {
            public Mesh Mesh;
            public Material[] Mats;
            public Vector3 Pos;           // in the prefab's local space
            public Vector3 Scale;
            public Quaternion Rot;
            public int Layer;
            public ShadowCastingMode Shadows;
            public bool Receive;
        }

        private sealed class Source
        {
            public Bounds Bounds;
            public readonly List<Part> Parts = new();
        }

        public enum Orient
        {
            /// <summary>Pieces may only turn 90 degrees from their story; their height always stays up.</summary>
            Yaw,
            /// <summary>The piece is aligned with its longest axis along the box's longest (boards, frames).</summary>
            Free
        }

        /// <summary>
        /// Puts a copy of a vanilla piece's shown parts down as part of our model (under <paramref name="parent"/>,
        /// centred on <paramref name="center"/>, scaled so its box is <paramref name="size"/>, turned as
        /// <paramref name="orient"/> allows).
        /// </summary>
        public static void Place(Transform parent, string prefab, Vector3 center, Vector3 size, Orient orient)
        {
            Source s = Get(prefab);
            if (s == null) return;
            Vector3 ext = s.Bounds.size;

            // Rotation: align longest-with-longest, so every part keeps its own shape in the box.
            Quaternion rot = Quaternion.identity;
            if (orient == Orient.Yaw)
            {
                // Length along footprint X is selected by which source footprint dimension is larger.
                if (ext.x >= ext.z != size.x >= size.z) rot = Quaternion.Euler(0f, 90f, 0f);
            }
            else
            {
                int from = Longest(ext), to = Longest(size);
                if (from != to) rot = Quaternion.FromToRotation(Axis(from), Axis(to));
            }

            // The part-to-box scale: for each of the source's axes, which of our axes it runs along after the
            // rotation, and how much.
            Vector3 sc = Vector3.one;
            for (int a = 0; a < 3; a++)
            {
                // Finds the target axis this source axis lies along after the rotation.
                Vector3 r = rot * Axis(a);
                int target = Longest(new Vector3(Mathf.Abs(r.x), Mathf.Abs(r.y), Mathf.Abs(r.z)));
                // For example, a source 4 wide mapped onto a 0.96 target gives 0.24. An axis
                // thinner than 0.001 keeps scale 1 to avoid dividing by it.
                sc[a] = ext[a] > 0.001f ? size[target] / ext[a] : 1f;
            }

            var wrap = new GameObject("kit_" + prefab).transform;
            wrap.SetParent(parent, false);
            wrap.gameObject.layer = parent.gameObject.layer;
            wrap.localRotation = rot;
            // Unity scales before rotating, so sc is indexed by source axes.
            wrap.localScale = sc;
            // The source box's middle, scaled and turned, lands on center.
            wrap.localPosition = center - rot * Vector3.Scale(sc, s.Bounds.center);

            foreach (Part p in s.Parts)
            {
                // Parts reuse the source's shared mesh and materials by reference.
                var go = new GameObject(p.Mesh.name) { layer = p.Layer };
                Transform t = go.transform;
                t.SetParent(wrap, false);
                t.localPosition = p.Pos;
                t.localRotation = p.Rot;
                t.localScale = p.Scale;
                go.AddComponent<MeshFilter>().sharedMesh = p.Mesh;
                Renderer r = go.AddComponent<MeshRenderer>();
                r.sharedMaterials = p.Mats;
                r.shadowCastingMode = p.Shadows;
                r.receiveShadows = p.Receive;
            }
        }

        /// <summary>
        /// A tie favours x, then y.
        /// </summary>
        private static int Longest(Vector3 v) => v.x >= v.y && v.x >= v.z ? 0 : v.y >= v.z ? 1 : 2;
        private static Vector3 Axis(int i) => i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward;
    }
}
