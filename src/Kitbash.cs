using System;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace Calsato.Storehouse
{
    /// <summary>
    /// Our pieces' looks, put together from vanilla prefabs' meshes (<see cref="Kit"/>), with colliders,
    /// corner snap points, wear and an LOD fitted to the box they fill.
    /// </summary>
    internal static class Kitbash
    {
        /// <summary>
        /// The ore bin: stone walls round a stone floor with a pile of stone inside, iron floors along the
        /// top of the walls, and two thin iron walls standing at each corner.
        /// </summary>
        public static void OreBin(GameObject go, Container container)
        {
            // The prefab's own renderers are hidden, and every kitbashed part below goes under
            // this child.
            Transform vis = Strip(go, "storehouse_orebin");

            // The long walls, front and back.
            foreach (float z in new[] { -1f, 1f })
                Kit.Place(vis, "stone_wall_2x1", new Vector3(0f, 0.45f, z * 0.59f),
                          new Vector3(2.00f, 0.90f, 0.22f), Kit.Orient.Yaw);
            // The short walls at the ends.
            foreach (float x in new[] { -1f, 1f })
                Kit.Place(vis, "stone_wall_2x1", new Vector3(x * 0.89f, 0.45f, 0f),
                          new Vector3(0.22f, 0.90f, 0.96f), Kit.Orient.Yaw);
            // The stone floor, and the pile on it.
            Kit.Place(vis, "stone_floor", new Vector3(0f, 0.05f, 0f), new Vector3(1.56f, 0.1f, 0.96f),
                      Kit.Orient.Yaw);
            Kit.Place(vis, "stone_pile", new Vector3(0f, 0.40f, 0f), new Vector3(1.48f, 0.60f, 0.88f),
                      Kit.Orient.Yaw);

            // The rim: a run of iron floors along the top of the walls.
            foreach (float z in new[] { -1f, 1f })
                Kit.Place(vis, "iron_floor_1x1", new Vector3(0f, 0.93f, z * 0.59f),
                          new Vector3(2.04f, 0.06f, 0.28f), Kit.Orient.Yaw);
            // The rim is 0.06 thick and centred at 0.93, so it spans 0.90 to 0.96 and rests on the
            // 0.90-high walls.
            foreach (float x in new[] { -1f, 1f })
                Kit.Place(vis, "iron_floor_1x1", new Vector3(x * 0.89f, 0.93f, 0f),
                          new Vector3(0.28f, 0.06f, 0.96f), Kit.Orient.Yaw);

            // The corners: two thin iron walls at each, one across and one along.
            foreach (float x in new[] { -1f, 1f })
                foreach (float z in new[] { -1f, 1f })
                {
                    // The front and back walls are 0.22 thick at z 0.59, so their outer face is at
                    // 0.59 + 0.11 = 0.70. Half of this 0.03-thick wall is 0.015, so at 0.715 it
                    // lies flat against that face.
                    Kit.Place(vis, "iron_wall_1x1", new Vector3(x * 0.90f, 0.45f, z * 0.715f),
                              new Vector3(0.14f, 0.90f, 0.03f), Kit.Orient.Yaw);
                    // The end walls' outer face is at 0.89 + 0.11 = 1.00, so this wall sits at
                    // 1.015 in the same way.
                    Kit.Place(vis, "iron_wall_1x1", new Vector3(x * 1.015f, 0.45f, z * 0.60f),
                              new Vector3(0.03f, 0.90f, 0.14f), Kit.Orient.Yaw);
                }

            // The box top at 0.96 is the rim's top, and its 2.04 length is the rim's length.
            Finish(go, vis, new Bounds(new Vector3(0f, 0.48f, 0f), new Vector3(2.04f, 0.96f, 1.44f)),
                   WearNTear.MaterialType.Stone, 1500f);
        }

        /// <summary>
        /// Moves the piece's corner snap points to a new box; a piece without any is left alone.
        /// </summary>
        internal static void Resnap(GameObject go, Bounds box)
        {
            // Only direct children are looked at. The list is copied first so the children can be
            // destroyed during the loop.
            var old = go.transform.Cast<Transform>()
                        .Where(t => t.name.StartsWith("storehouse_snap_", StringComparison.Ordinal)).ToList();
            // No snap points means the piece was not built as stackable, so it does not gain any
            // here.
            if (old.Count == 0) return;
            foreach (Transform t in old)
            {
                // Destroy only takes effect at the end of the frame. Detaching first means the old
                // points are no longer under the piece when the new ones with the same names are
                // added.
                t.SetParent(null);
                UnityEngine.Object.Destroy(t.gameObject);
            }
            Snap(go, box);
        }

        /// <summary>
        /// Eight snap points, one at each corner of the box.
        /// </summary>
        private static void Snap(GameObject go, Bounds box)
        {
            // Points are numbered 0 to 7, y outermost, so 0 to 3 are the bottom corners and 4 to 7
            // the top.
            int i = 0;
            foreach (float y in new[] { box.min.y, box.max.y })
                foreach (float x in new[] { box.min.x, box.max.x })
                    foreach (float z in new[] { box.min.z, box.max.z })
                    {
                        var c = new GameObject($"storehouse_snap_{i++}");
                        c.tag = "snappoint";
                        c.layer = go.layer;
                        c.SetActive(false);
                        // The box is in the piece's local space, so the world position is not
                        // kept.
                        c.transform.SetParent(go.transform, false);
                        c.transform.localPosition = new Vector3(x, y, z);
                    }
        }

        /// <summary>
        /// Hides the prefab's own renderers, drops its LOD groups, and makes the child that kitbashed
        /// pieces go into.
        /// </summary>
        public static Transform Strip(GameObject go, string name)
        {
            // Renderers are disabled, not destroyed, and inactive children are included.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            // DestroyImmediate removes the old LOD groups at once, so they are gone before Finish
            // adds its own LODGroup in the same frame.
            foreach (var g in go.GetComponentsInChildren<LODGroup>(true))
                UnityEngine.Object.DestroyImmediate(g);

            var vis = new GameObject(name).transform;
            vis.SetParent(go.transform, false);
            vis.gameObject.layer = go.layer;
            return vis;
        }

        /// <summary>
        /// The common tail: colliders fitted to the box, the solid frame, wear material and health, and an
        /// LOD at 3% for the kitbashed look.
        /// </summary>
        /// <param name="stackable">Adds <c>storehouse_snap_*</c> points at the corners of the box and
        /// makes the piece support what is built on it.</param>
        public static void Finish(GameObject go, Transform vis, Bounds box, WearNTear.MaterialType material,
                                  float health, bool quiet = false, bool stackable = false)
        {
            Geometry.FitColliders(go, box, go.name, true, quiet);
            Geometry.SolidFrame(go, vis, go.name, quiet);
            if (stackable) { Snap(go, box); }

            if (stackable)
            {
                var wear = go.GetComponent<WearNTear>();
                if (wear != null) wear.m_supports = true;
            }

            // Material type and health are set whether or not the piece is stackable. A piece
            // without WearNTear gets neither.
            var wnt = go.GetComponent<WearNTear>();
            if (wnt != null) { wnt.m_materialType = material; wnt.m_health = health; }

            // The kitbashed look vanishes at 3% of the screen.
            Renderer[] rends = vis.GetComponentsInChildren<Renderer>(true);
            // A look with no renderers gets no LODGroup.
            if (rends.Length > 0)
            {
                LODGroup lg = vis.gameObject.AddComponent<LODGroup>();
                // There is a single LOD level, so below 3% of screen height the look is culled
                // outright with nothing to fall back to.
                lg.SetLODs(new[] { new LOD(0.03f, rends) });
                lg.RecalculateBounds();
            }
        }
    }
}
