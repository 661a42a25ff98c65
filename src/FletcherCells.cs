/*
 * Loads a parsed cell-layout document into lookup tables, then picks which prebuilt copies of
 * stocked items to place. Parse checks the schema tag and fills the item-to-family map, the family
 * orders and quotas, the cells with their per-item copies, and the optional single-kind layouts.
 * It builds every copy through ReadCopy. Allocate reads only that state: it groups held items by
 * family, gives each item some of the family's cells, and takes part of each item's copies, sized
 * by the item's and the family's fill against the quota.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Calsato.Storehouse
{
    internal sealed class FletcherCells
    {
        /// <summary>
        /// Maps item name to family name; Allocate counts positive stock of items missing here as
        /// unseen.
        /// </summary>
        private readonly Dictionary<string, string> itemFamily = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly List<Family> families = new List<Family>();
        private readonly Dictionary<string, Cell> cells = new Dictionary<string, Cell>(StringComparer.Ordinal);
        /// <summary>
        /// Per family, per item, a list of holder-numbered copy groups, used in place of cell
        /// copies when a family deals just one item.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, List<(int n, List<Copy> copies)>>> single = new Dictionary<string, Dictionary<string, List<(int, List<Copy>)>>>(StringComparer.Ordinal);
        public sealed class Copy { public string Id, Item; public Vector3 Pos; public Quaternion Rot; public float Scale; public int Holder; public string[] Requires; }
        private sealed class Cell { public string Id, Family; public int Holder; public readonly Dictionary<string, List<Copy>> Copies = new Dictionary<string, List<Copy>>(StringComparer.Ordinal); }
        private sealed class Family { public string Name; public List<string> Order = new List<string>(); public float Quota; }

        public static FletcherCells Parse(Dictionary<string, object> doc)
        {
            object schemaObj;
            // A null document, a missing tag or any other schema tag gives null rather than a
            // partial result.
            if (doc == null || !doc.TryGetValue("schema", out schemaObj) || (schemaObj as string) != "storehouse.fletcher.cells.v1") return null;
            var f = new FletcherCells();
            foreach (var kv in (Dictionary<string, object>)doc["item_family"])
            {
                var s = kv.Value as string;
                // Non-string family values are skipped, so those items later count as unseen.
                if (s != null) f.itemFamily[kv.Key] = s;
            }
            foreach (var kv in (Dictionary<string, object>)doc["families"])
            {
                var d = (Dictionary<string, object>)kv.Value;
                f.families.Add(new Family
                {
                    Name = kv.Key,
                    Order = ((List<object>)d["allocation_cell_order"]).OfType<string>().ToList(),
                    Quota = Convert.ToSingle(d["representative_quota_at_64"]),
                });
            }
            foreach (var d in ((List<object>)doc["cells"]).OfType<Dictionary<string, object>>())
            {
                // Holder goes through float then int, so a fractional value truncates toward zero,
                // e.g. 2.7 becomes 2.
                var cell = new Cell { Id = d["id"] as string, Family = d["family"] as string, Holder = (int)Convert.ToSingle(d["holder"]) };
                foreach (var p in (Dictionary<string, object>)d["copies_by_item"])
                    cell.Copies[p.Key] = ((List<object>)p.Value).OfType<Dictionary<string, object>>().Select(c => ReadCopy(c, cell.Holder)).ToList();
                // A later cell with the same id replaces an earlier one.
                f.cells[cell.Id] = cell;
            }
            object sl;
            if (doc.TryGetValue("single_kind_family_layouts", out sl) && sl is Dictionary<string, object> sld)
            {
                foreach (var fam in sld)
                {
                    var by = new Dictionary<string, List<(int, List<Copy>)>>(StringComparer.Ordinal);
                    foreach (var p in (Dictionary<string, object>)fam.Value)
                        by[p.Key] = ((List<object>)p.Value).OfType<Dictionary<string, object>>()
                            .Select(h => { int n = (int)Convert.ToSingle(h["holder"]); return (n, ((List<object>)h["copies"]).OfType<Dictionary<string, object>>().Select(c => ReadCopy(c, n)).ToList()); })
                            .ToList();
                    f.single[fam.Key] = by;
                }
            }
            // Null is returned when no cells were read, even if families parsed.
            return f.cells.Count > 0 ? f : null;
        }

        /// <summary>
        /// Position and quaternion lists need at least three and four numeric entries. The rotation
        /// is normalized, scale defaults to 1 and requires to an empty array.
        /// </summary>
        internal static Copy ReadCopy(Dictionary<string, object> c, int holder)
        {
            var pos = (List<object>)c["position_root_m"];
            var rot = (List<object>)c["quat_xyzw"];
            return new Copy
            {
                Id = c["id"] as string,
                Item = c["item"] as string,
                Holder = holder,
                Pos = new Vector3(Convert.ToSingle(pos[0]), Convert.ToSingle(pos[1]), Convert.ToSingle(pos[2])),
                Rot = new Quaternion(Convert.ToSingle(rot[0]), Convert.ToSingle(rot[1]), Convert.ToSingle(rot[2]), Convert.ToSingle(rot[3])).normalized,
                Scale = c.TryGetValue("uniform_scale", out var s) ? Convert.ToSingle(s) : 1f,
                Requires = (c.TryGetValue("requires", out var r) && r is List<object> rl) ? rl.OfType<string>().ToArray() : new string[0],
            };
        }

        /// Deals each family's held items across the family's cells in allocation order, splitting the
        /// cells between items by amount held and filling each item's copies by its share of the family
        /// quota scaled to capacity. Returns the copies to load and the count of stocked item names that
        /// have no cell to show them in.
        public List<Copy> Allocate(Dictionary<string, float> stock, int capacitySlots, out int unseen)
        {
            // Capacity below 1 is treated as 1, so the quota is never scaled to zero.
            double cap = Math.Max(1, capacitySlots);
            var held = stock.Where(kv => kv.Value > 0 && itemFamily.ContainsKey(kv.Key)).ToDictionary(kv => kv.Key, kv => (double)kv.Value, StringComparer.Ordinal);
            unseen = stock.Count(kv => kv.Value > 0 && !itemFamily.ContainsKey(kv.Key));
            var deal = new List<Copy>();
            foreach (var fam in families)
            {
                var keys = held.Keys.Where(k => itemFamily[k] == fam.Name).OrderBy(k => k.ToLowerInvariant(), StringComparer.Ordinal).ThenBy(k => k, StringComparer.Ordinal).ToList();
                // Ids in the allocation order that name no parsed cell are dropped.
                var cs = fam.Order.Where(cells.ContainsKey).Select(id => cells[id]).ToList();
                if (keys.Count == 0 || cs.Count == 0) continue;
                // Item names beyond the family's cell count are counted as unseen and not dealt.
                if (keys.Count > cs.Count)
                {
                    unseen += keys.Count - cs.Count;
                    keys = keys.Take(cs.Count).ToList();
                }
                var bucket = keys.ToDictionary(k => k, _ => new List<Cell>(), StringComparer.Ordinal);
                double total = keys.Sum(k => held[k]);
                // Quotas are stated per 64 slots; e.g. a quota of 16 at capacity 128 gives 32.
                double quota = cap * fam.Quota / 64.0;
                // How full the family is against its quota, capped at 1; a total of 8 against 32
                // gives 0.25.
                double push = Math.Min(1.0, total / quota);
                // Each kept item first gets one cell in allocation order; keys were trimmed to
                // cs.Count, so the index stays in range.
                for (int i = 0; i < keys.Count; i++) bucket[keys[i]].Add(cs[i]);
                foreach (var cell in cs.Skip(keys.Count))
                {
                    // Leftover cells go one by one to the item whose fair share minus cells
                    // already held is largest, and ties keep the earlier item. E.g. with 4 cells
                    // and items held 3 and 1, after one cell each the scores are 2 and 0, then 1
                    // and 0, so the first item ends with 3 cells.
                    string best = null;
                    double bs = double.NegativeInfinity;
                    foreach (var k in keys)
                    {
                        double s = cs.Count * held[k] / total - bucket[k].Count;
                        if (s > bs) { bs = s; best = k; }
                    }
                    bucket[best].Add(cell);
                }
                foreach (var it in keys)
                {
                    var targets = bucket[it];
                    // Compares the item's amount with the quota share of its cells; quota 32 and 3
                    // of 4 cells give 24, so a held amount of 12 gives 0.5.
                    double quotaItem = Math.Min(1.0, held[it] / (quota * targets.Count / cs.Count));
                    // Fill rises from quotaItem toward 1 only as push nears 1; at push 0.25 the
                    // fourth power is about 0.004, so fill stays near quotaItem.
                    double fill = quotaItem + push * push * push * push * (1 - quotaItem);
                    var pool = new List<(double ord, int cell, Copy c)>();
                    // The single-kind layout ignores the item's assigned cells and tags each copy
                    // with its holder number rather than a cell index.
                    if (keys.Count == 1 && single.TryGetValue(fam.Name, out var lay) && lay.TryGetValue(it, out var spread))
                    {
                        // Every copy across every holder of the single-kind layout, interleaved by fraction.
                        foreach (var (n, g) in spread)
                            for (int i = 0; i < g.Count; i++) pool.Add(((i + 0.5) / g.Count, n, g[i]));
                    }
                    else
                        foreach (var t in targets)
                            if (t.Copies.TryGetValue(it, out var mine))
                                for (int i = 0; i < mine.Count; i++) pool.Add(((i + 0.5) / mine.Count, fam.Order.IndexOf(t.Id), mine[i]));
                    // Sorting by fraction within each group, then by cell, interleaves the groups
                    // so a partial take spreads across them; two cells of two copies give 0.25,
                    // 0.25, 0.75, 0.75.
                    var order = pool.OrderBy(o => o.ord).ThenBy(o => o.cell).Select(o => o.c).ToList();
                    // At least one copy is taken even when fill is tiny; an empty pool adds
                    // nothing.
                    int count = Math.Max(1, (int)Math.Ceiling(order.Count * fill));
                    deal.AddRange(order.Take(count));
                }
            }
            return deal;
        }
    }
}
