/*
 * Builds the store's equipment places from a parsed manifest dictionary and derives the layout
 * data that placement uses. ParseEquip reads loadout cells from units_data, or falls back to
 * KitPlaces when that key is absent. It then groups places that share an x,z position into
 * shelves, and gives each place a layer, a ceiling and a pile top. Classify must run after Equip
 * is set: it buckets places into classes, lays out CellClass and CellHint class by class, and
 * builds the Stacks that PileRoom reads. FitTurn walks the rotations from Turns and returns the
 * first whose measured size passes Excess.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace Calsato.Storehouse
{
    /// <summary>The store's shape: anchor-relative placements plus a per-cell palette, so the asset reads like the carved walls.</summary>
    internal sealed partial class StoreModel
    {
        /// <summary>Loadout places from the manifest's units_data, or the kit places when it has none.</summary>
        private static List<EquipPlace> ParseEquip(Dictionary<string, object> doc)
        {
            if (doc == null) return null;
            // units_data counts only when it is a List<object>; any other value is treated as
            // missing.
            var units = doc.TryGetValue("units_data", out var u) ? u as List<object> : null;
            // Kits are read only when units_data is absent, so a manifest with both yields loadout
            // cells only.
            var kit = units == null ? KitPlaces(doc) : null;
            if (units == null && kit == null) return null;
            // When kits are used they seed the list and the loop below runs over an empty
            // sequence, but they still go through the shelf grouping.
            var list = kit ?? new List<EquipPlace>();
            int unit = 0;
            foreach (var entry in (units ?? new List<object>()).OfType<Dictionary<string, object>>())
            {
                // The counter advances for every dictionary entry, including ones skipped below,
                // so Unit is the entry's index in units_data, not its index in list.
                int u0 = unit++;
                string[] types = null;
                bool saddle = false;
                // the class: bushes carry equipment_types, kits accepted_item_types,
                // loadout cells only the allocation_group (saddles)
                if (entry.TryGetValue("equipment_types", out var et) && et is List<object> ets)
                    types = ets.OfType<string>().ToArray();
                else if (entry.TryGetValue("accepted_item_types", out var at) && at is List<object> ats)
                    types = ats.OfType<string>().ToArray();
                else if (entry.TryGetValue("allocation_group", out var ag) && ag is string group
                    && EquipRules.Groups.TryGetValue(group, out var groupTypes))
                {
                    types = groupTypes;
                    saddle = group == "saddles";
                }
                // An entry with no recognisable class is dropped, but it still consumes a Unit
                // number.
                if (types == null) continue;
                // Only the first copy dictionary is used; any later copies are ignored.
                var copy = entry.TryGetValue("copies", out var c) && c is List<object> cs
                    ? cs.OfType<Dictionary<string, object>>().FirstOrDefault() : null;
                // Rotation is the entry's Euler angles composed with the copy's rotation. The
                // copy's rotation is tried as rot_quat_xyzw, then quat_xyzw, then Euler angles,
                // and otherwise identity.
                var rot = V3(entry, "rotation") is Vector3 er ? Quaternion.Euler(er) : Quaternion.identity;
                var cr = copy != null ? Q4(copy, "rot_quat_xyzw") ?? Q4(copy, "quat_xyzw")
                    ?? (V3(copy, "rotation") is Vector3 cre ? Quaternion.Euler(cre) : Quaternion.identity) : Quaternion.identity;
                // In Unity, rot * cr applies the copy rotation first and the entry rotation after
                // it.
                var place = rot * cr;
                var kind = entry.TryGetValue("kind", out var k) ? k as string ?? "" : "";
                var name = entry.TryGetValue("place", out var pm) ? pm as string ?? "" : "";
                // Name uses place only when it has 1 to 24 characters and no ';', otherwise kind.
                // Layer truncates through float, so 2.7 becomes 2. Pos is the entry position plus
                // the copy offset.
                list.Add(new EquipPlace
                {
                    Unit = u0, Types = new HashSet<string>(types, StringComparer.Ordinal),
                    Name = (name.Length > 0 && name.Length <= 24 && name.IndexOf(';') < 0 ? name : kind).Replace('_', ' '),
                    Featured = kind.Contains("featured") || name.StartsWith("featured", StringComparison.Ordinal)
                        || (entry.TryGetValue("feature_priority", out var fp) && fp is true),
                    Saddle = saddle,
                    Pos = (V3(entry, "position") is Vector3 p ? p : Vector3.zero)
                        + (copy != null && V3(copy, "offset") is Vector3 o ? o : Vector3.zero),
                    Box = V3(entry, "box_size") ?? V3(entry, "box") ?? Vector3.one,
                    Bottom = V3(entry, "bottom_position_unity"),            // where the settled live block's bottom face ends up
                    OnBottom = copy != null && copy.TryGetValue("anchor", out var cab) && cab as string == "bottom_center",
                    Rot = place,
                    Rotatable = true,
                    Example = (entry.TryGetValue("example_item", out var ei) ? ei : entry.TryGetValue("render_item", out var ri) ? ri : null) as string,
                    Layer = copy != null && copy.TryGetValue("layer", out var cl) ? (int)Convert.ToSingle(cl) : 0,
                    ExplicitLayer = copy != null && copy.ContainsKey("layer"),
                    Clear = V3(entry, "clear_box")
                        ?? (entry.TryGetValue("clear_box", out var kc) && kc is Dictionary<string, object> kcs ? V3(kcs, "size") : null),
                    FixedCeiling = entry.TryGetValue("clear_box", out var kcc) && kcc is Dictionary<string, object> kccs
                        && kccs.TryGetValue("fixed_ceiling_unity", out var fk) ? Convert.ToSingle(fk) : (float?)null,
                });
            }
            // one shelf per (x,z): the bushes sitting there, bottom row first — and each layer learns the band it settles in
            foreach (var g in list.GroupBy(q => (Mathf.RoundToInt(q.Pos.x * 1000), Mathf.RoundToInt(q.Pos.z * 1000))))
            {
                // The key rounds x and z to thousandths, so x 1.2344 gives 1234 and 1.2346 gives
                // 1235, which puts them in different columns.
                var bushes = g.OrderBy(q => q.Pos.y).ThenBy(q => q.Layer).ToList();
                var shelves = new List<List<EquipPlace>>();
                foreach (var q in bushes)                       // one shelf = same top surface AND same height
                {
                    // pl is the last place added to the current top shelf, or null before the
                    // first.
                    var pl = shelves.Count > 0 ? shelves[shelves.Count - 1][shelves[shelves.Count - 1].Count - 1] : null;
                    // Worked case without explicit layers: pl at y 0.5 with Box.y 1 has its top at
                    // 1.0. A place at y 1.25 with Box.y 0.5 has its bottom at 1.0, so it joins.
                    // Mixed explicit and implicit layers always start a new shelf.
                    if (pl != null && (q.ExplicitLayer && pl.ExplicitLayer ? Mathf.Abs(q.Pos.y - pl.Pos.y) < 1e-3f
                        : !q.ExplicitLayer && !pl.ExplicitLayer && Mathf.Abs(pl.Pos.y + pl.Box.y * 0.5f - (q.Pos.y - q.Box.y * 0.5f)) < 0.01f))
                        shelves[shelves.Count - 1].Add(q);
                    else shelves.Add(new List<EquipPlace> { q });
                }
                // Shelves are in ascending y order, so shelf + 1 is the one directly above.
                for (int shelf = 0; shelf < shelves.Count; shelf++)
                {
                    var rs = shelves[shelf];
                    // a shelf's ceiling is the lowest bottom of the next shelf up
                    float ceil = shelf + 1 < shelves.Count
                        ? shelves[shelf + 1].Min(q => q.ExplicitLayer ? q.Pos.y : q.Pos.y - q.Box.y * 0.5f) : float.PositiveInfinity;
                    // The topmost shelf gets positive infinity, meaning no ceiling.
                    foreach (var q in rs) q.Ceiling = ceil;
                    // level the shelf's layers and record the pile's top
                    float stackTop = rs.Max(q => q.ExplicitLayer ? q.Pos.y + q.Box.y : q.Pos.y + q.Box.y * 0.5f);
                    for (int layer = 0; layer < rs.Count; layer++)
                    {
                        // Implicit layers become their index within the shelf; explicit layers
                        // keep the copy's value.
                        if (!rs[layer].ExplicitLayer) rs[layer].Layer = layer;
                        // Column packs the thousandth-rounded x, the shelf index and the rounded
                        // z; Classify groups piles by this value.
                        rs[layer].Column = new Vector3Int(g.Key.Item1, shelf, g.Key.Item2);
                        rs[layer].StackTop = stackTop;
                    }
                }
            }
            // An empty result is returned as null, as in KitPlaces.
            return list.Count > 0 ? list : null;

            // Needs at least three elements and ignores any extras; Convert.ToSingle throws on a
            // non-numeric element.
            Vector3? V3(Dictionary<string, object> src, string field) =>
                src.TryGetValue(field, out var raw) && raw is List<object> arr && arr.Count >= 3
                    ? new Vector3(Convert.ToSingle(arr[0]), Convert.ToSingle(arr[1]), Convert.ToSingle(arr[2])) : (Vector3?)null;

            // Elements are read in x, y, z, w order, and the result is normalised before use.
            Quaternion? Q4(Dictionary<string, object> src, string field) =>
                src.TryGetValue(field, out var raw) && raw is List<object> arr && arr.Count >= 4
                    ? new Quaternion(Convert.ToSingle(arr[0]), Convert.ToSingle(arr[1]), Convert.ToSingle(arr[2]), Convert.ToSingle(arr[3])).normalized
                    : (Quaternion?)null;
        }

        /// <summary>Kits: one-item fittings in the walls, each holding exactly one item. Their bounds come in
        /// Blender axes (Z-up) and are turned into the place frame. One kit is one place.</summary>
        private static List<EquipPlace> KitPlaces(Dictionary<string, object> doc)
        {
            // Without a places list there are no kits, and ParseEquip then returns null.
            if (doc == null || !doc.TryGetValue("places", out var pm) || !(pm is List<object> pl)) return null;
            var list = new List<EquipPlace>();
            // As in ParseEquip, every dictionary entry takes a Unit number, whether it is kept or
            // skipped.
            int unit = 0;
            // Maps Blender (x, y, z) to (-x, z, -y), so (1, 2, 3) becomes (-1, 3, -2).
            Vector3 U(List<object> a) => new Vector3(-Convert.ToSingle(a[0]), Convert.ToSingle(a[2]), -Convert.ToSingle(a[1]));
            foreach (var e in pl.OfType<Dictionary<string, object>>())
            {
                int u0 = unit++;
                string kind = e.TryGetValue("kind", out var k) ? k as string : null;
                var accepts = EquipRules.KitAccepts(kind);
                // Kinds for which KitAccepts returns null are skipped.
                if (accepts == null) continue;         // a kit we don't stock
                // min and max must each have at least three numbers, because U reads indexes 0 to
                // 2.
                if (!e.TryGetValue("bounds_blender", out var bb) || !(bb is Dictionary<string, object> b)
                    || !b.TryGetValue("min", out var mn) || !(mn is List<object> mna)
                    || !b.TryGetValue("max", out var mx) || !(mx is List<object> mxa)) continue;
                // Negating axes can swap which corner is lower, so the corners are re-sorted per
                // component. min (0,0,0) and max (1,1,1) map to (0,0,0) and (-1,1,-1), giving lo
                // (-1,0,-1) and hi (0,1,0).
                var lo = Vector3.Min(U(mna), U(mxa));
                var hi = Vector3.Max(U(mna), U(mxa));
                // Three kinds get display names and the rest swap underscores for spaces. Pos is
                // the box centre, Box its size. Pose is position_unity taken as given, without the
                // axis swap.
                var place = new EquipPlace
                {
                    Unit = u0, Types = new HashSet<string>(EquipRules.KitTypes(kind), StringComparer.Ordinal),
                    Accepts = accepts,
                    Name = kind == "shield_oversize" ? "large shield"
                        : kind == "sword_long" ? "greatsword"
                        : kind == "two_handed_axe" ? "battleaxe"
                        : kind.Replace('_', ' '),
                    Pos = (lo + hi) * 0.5f, Box = hi - lo,
                    Rot = e.TryGetValue("rotation_unity_quat_xyzw", out var qr) && qr is List<object> q4 && q4.Count >= 4
                        ? new Quaternion(Convert.ToSingle(q4[0]), Convert.ToSingle(q4[1]), Convert.ToSingle(q4[2]), Convert.ToSingle(q4[3])).normalized : Quaternion.identity,
                    Example = e.TryGetValue("prefab", out var pf) ? pf as string : null,
                    ByExample = true,
                    Pose = e.TryGetValue("position_unity", out var up) && up is List<object> upl && upl.Count >= 3
                        ? new Vector3(Convert.ToSingle(upl[0]), Convert.ToSingle(upl[1]), Convert.ToSingle(upl[2])) : (Vector3?)null,
                };
                // a kit with an arm contact hangs its item from it; without one the item sits on the kit's floor
                if (e.TryGetValue("arm_contacts", out var ac) && ac is List<object> acl
                    && acl.OfType<Dictionary<string, object>>().FirstOrDefault() is { } contact
                    && contact.TryGetValue("top_z", out var tz) && contact.TryGetValue("head_fraction", out var hf))
                {
                    // top_z and head_fraction come from the first contact only and are stored as
                    // given, without passing through U.
                    place.HangY = Convert.ToSingle(tz);
                    place.HangAt = Convert.ToSingle(hf);
                }
                else place.Bottom = new Vector3(place.Pos.x, lo.y, place.Pos.z);
                list.Add(place);
            }
            return list.Count > 0 ? list : null;
        }

        /// <summary>
        /// Calls the full overload and discards the turns and scales it returns.
        /// </summary>
        public int[] Allocate(List<ItemDrop.ItemData> items, Func<ItemDrop.ItemData, Quaternion, Vector3?> size,
            List<string> notes = null, Func<ItemDrop.ItemData, int> classOf = null)
        {
            return Allocate(items, size, out Quaternion[] turns, out float[] scales, notes, classOf);
        }

        /// <summary>Assign each loadout cell a class (accepted itemtype set) and an example item. Places with an
        /// identical class group into stacks — groups of 2 or more.</summary>
        private void Classify()
        {
            // Every derived table and cache is cleared first, so nothing from a previous Equip
            // survives; a null Equip leaves them all null.
            Classes = null; CellClass = null; CellHint = null; Stacks = null;
            scaleFit.Clear(); fitCache.Clear(); basis = null;
            if (Equip == null) return;
            Classes = new List<EquipClass>();
            var byKey = new Dictionary<string, EquipClass>(StringComparer.Ordinal);
            for (int i = 0; i < Equip.Count; i++)
            {
                var p = Equip[i];
                var accepted = EquipRules.ClassAccepts(p.Accepts);
                // When ClassAccepts returns a delegate, places share a class by its method name
                // whatever their Types. Otherwise the key is the sorted type list, so {Shield,
                // OneHandedWeapon} gives "OneHandedWeapon,Shield", and the "saddle|" prefix keeps
                // saddle cells apart.
                var key = accepted != null ? accepted.Method.Name
                    : (p.Saddle ? "saddle|" : "") + string.Join(",", p.Types.OrderBy(t => t, StringComparer.Ordinal));
                // A class takes its Types, Saddle flag and Name from the first place that creates
                // it.
                if (!byKey.TryGetValue(key, out var c)) { byKey[key] = c = new EquipClass { Accepts = accepted, Types = p.Types, Saddle = p.Saddle,
                    Name = EquipRules.ClassName(p) };
                    Classes.Add(c); }
                // Class is the class's index in Classes, found by a linear IndexOf search.
                p.Class = Classes.IndexOf(c);
                c.Places.Add(i);
            }
            var cls = new List<int>(); var hint = new List<string>();
            foreach (var c in Classes)
            {
                // First is where this class's run starts in CellClass and CellHint. Cells are laid
                // out class by class, so a cell index is not an Equip index.
                c.First = cls.Count;
                // one example item per subtype, so a mixed class rotates its examples, one per place
                var subs = c.Accepts == null ? EquipRules.TypeHints.Where(kv => c.Types.Contains(kv.Key)).Select(kv => kv.Value).ToList()
                    : new List<string>();
                for (int n = 0; n < c.Places.Count; n++)
                {
                    cls.Add(Classes.IndexOf(c));
                    var p = Equip[c.Places[n]];
                    // With several subtypes, places cycle through them: 3 subtypes over 5 places
                    // give hints 0, 1, 2, 0, 1.
                    hint.Add(subs.Count <= 1 ? (p.Example ?? subs.FirstOrDefault()) : subs[n % subs.Count]);
                }
            }
            CellClass = cls.ToArray(); CellHint = hint.ToArray();
            Stacks = new List<List<int>>();
            // one pile per column shelf holding two or more places, bottom layer first
            foreach (var g in Enumerable.Range(0, Equip.Count).GroupBy(k => Equip[k].Column).Where(g => g.Count() > 1))
            {
                // OrderBy is stable, so places with equal layers keep their Equip order.
                var order = g.OrderBy(k => Equip[k].Layer).ToList();
                // Pile holds the index into Stacks that PileRoom takes.
                foreach (var k in order) Equip[k].Pile = Stacks.Count;
                Stacks.Add(order);
            }
        }

        /// <summary>First turn in the set whose live box fits under the place's ceiling, or null.</summary>
        public static Quaternion? FitTurn(EquipPlace p, ItemDrop.ItemData it, Func<ItemDrop.ItemData, Quaternion, Vector3?> size)
        {
            // The unturned size is measured once and passed to Excess with every candidate turn.
            var unturned = size(it, Quaternion.identity);
            foreach (var q in Turns(p.Rot, it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield))
            {
                var s = size(it, q);
                // A turn the size callback can't measure is skipped, not treated as a fit.
                if (s == null) continue;
                // Turns are tried in Turns order, so the place's own rotation wins whenever it
                // passes.
                if (Excess(p, s.Value, unturned, q) <= 0)
                    return q;
            }
            return null;
        }

        /// <summary>The example's live size, cached on the place.</summary>
        public static Vector3? ExampleSize(EquipPlace p)
        {
            if (p.Example == null) return null;
            // A cached size is returned without querying ItemVisual again.
            if (p.ExampleSize is Vector3 s) return s;
            var v = ItemVisual.Get(p.Example);
            // A null lookup is not cached, so it is retried on the next call.
            return v == null ? (Vector3?)null : (p.ExampleSize = v.TrueSize);
        }

        /// <summary>Bottom and room of the stack's first member.</summary>
        public (float bottom, float inside) PileRoom(int pile)
        {
            // Uses the pile's lowest-layer member; Classify must have built Stacks first.
            var first = Equip[Stacks[pile][0]];
            // Bottom is read in this order: the explicit Bottom y, then Pos.y for explicit-layer
            // or bottom-anchored copies, else centre minus half height (Pos.y 1.0 with Box.y 0.4
            // gives 0.8).
            float bottom = first.Bottom?.y ?? (first.ExplicitLayer || first.OnBottom ? first.Pos.y : first.Pos.y - first.Box.y * 0.5f);
            // The room runs to FixedCeiling, or else to StackTop plus 0.01, so bottom 0.8 and
            // StackTop 1.2 give 0.41.
            return (bottom, (first.FixedCeiling ?? first.StackTop + 0.01f) - bottom);
        }

        /// <summary>The turns tried for a place: its own, then a quarter yaw; a shield also tries four rolls.</summary>
        public static IEnumerable<Quaternion> Turns(Quaternion place, bool shield)
        {
            // The place's own rotation comes first, so callers prefer it.
            yield return place;
            // Pre-multiplying applies the 90 degree yaw about the world up axis, after the place's
            // rotation.
            yield return Quaternion.Euler(0, 90, 0) * place;
            if (!shield) yield break;
            // Shields get four extra rolls, each also pre-multiplied, for six turns in all against
            // two for other items.
            foreach (var e in new[] { Quaternion.Euler(90, 0, 0), Quaternion.Euler(0, 0, 90), Quaternion.Euler(90, 90, 0), Quaternion.Euler(0, 90, 90) })
                yield return e * place;
        }
    }
}
