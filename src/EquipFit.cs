using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Calsato.Storehouse
{
    // Sizes and checks for placing equipment in typed store slots.
    internal static class EquipFit
    {
        // The size of an item's drawing turned as it hangs, or null where it has none.
        public static Vector3? TrueSize(ItemDrop.ItemData it, Quaternion turn)
        {
            // An item without a drop prefab, or a prefab with no drawing, has no size.
            ItemVisual v = it?.m_dropPrefab ? ItemVisual.Get(it.m_dropPrefab) : null;
            if (v == null) return null;
            return StoreModel.Turned(turn, v.TrueSize);
        }

        // Whether the kind's store model has no cell for this item; why is set only when
        // it refuses.
        public static bool Refuses(Kind kind, Inventory inv, ItemDrop.ItemData item, out string why)
        {
            why = null;
            // A missing kind, shared data or slug means no refusal.
            if (kind == null || item?.m_shared == null || kind.Slug == null) return false;
            var model = TypedSlots.Model(kind);
            if (model == null) return false;
            int probe = TypedSlots.Cell(kind, model, inv, item, -1, -1, out why);
            // A negative cell alone doesn't refuse; a reason must be given too.
            return probe < 0 && why != null;
        }

        // The turn at which the item fits the place at this scale, or null where none does; note
        // hears why. size is the item's size at the place's turn, and turn an extra turn after
        // that one. As in FitTurn, the turns come in Turns order: a fixed turn tries only the
        // first, others the quarter yaw too. The item may overshoot by slack.
        public static Quaternion? Decide(StoreModel.EquipPlace p, string item, Vector3? size, bool fixedTurn,
            float slack, float scale, Quaternion turn, Action<string> note)
        {
            if (size is not Vector3 d) { note(item + ": no size"); return null; }
            // The size is known at the place's turn only, so every other turn re-boxes it.
            var back = Quaternion.Inverse(p.Rot);
            float least = float.PositiveInfinity;
            foreach (var q in StoreModel.Turns(turn * p.Rot, false).Take(fixedTurn ? 1 : 2))
            {
                float over = StoreModel.Excess(p, StoreModel.Turned(q * back, d) * scale, StoreModel.Turned(back, d) * scale, q);
                if (over <= slack) return q;
                least = Mathf.Min(least, over);
            }
            note($"{item}: {least:F3} m too big at {scale:F2} of its size");
            return null;
        }
    }

    // The direction a drawn item's projectile head points, cached by prefab name.
    internal static class Ammo
    {
        /// <summary>
        /// Null results are cached as well, so a prefab without a projectile is not looked up
        /// again.
        /// </summary>
        private static readonly Dictionary<string, Vector3?> heads =
            new Dictionary<string, Vector3?>(StringComparer.Ordinal);

        // The projectile's forward direction mapped into the drawing's part that shares its
        // mesh; null when the item has no projectile or no matching part.
        public static Vector3? HeadOf(ItemVisual v)
        {
            if (v?.PrefabName == null) return null;
            if (heads.TryGetValue(v.PrefabName, out var hit)) return hit;
            Vector3? head = null;
            var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(v.PrefabName) : null;
            var proj = prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack?.m_attackProjectile : null;
            if (proj)
            {
                foreach (var mf in proj.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (!mf.sharedMesh) continue;
                    // A mesh with the same name matches as well as the same mesh object.
                    var part = v.Parts.FirstOrDefault(x => x.Mesh && (x.Mesh == mf.sharedMesh || x.Mesh.name == mf.sharedMesh.name));
                    if (part == null) continue;
                    // The forward direction goes into the mesh filter's local space, then through
                    // the part's matrix; MultiplyVector ignores translation and normalizing
                    // removes any scale, and the first matching mesh wins.
                    head = part.M.MultiplyVector(mf.transform.InverseTransformDirection(proj.transform.forward)).normalized;
                    break;
                }
            }
            heads[v.PrefabName] = head;
            return head;
        }
    }
}
