/*
 * Reads a parsed JSON document describing item piles on a storehouse floor, then chooses which
 * stored copies to draw for a given set of item masses. Parse fills the Mixed, Whole, Identity,
 * Kinds and Bays tables that Select later reads. Select gives each bay either every mixed region
 * placed there or one kind's whole region. It then shows a prefix of each region's copies in
 * proportion to that kind's mass. Light kinds, and kinds none of whose kept copies are visible,
 * fall back to an identity sample.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace Calsato.Storehouse
{
    internal sealed class FloorPiles
    {
        public static FloorPiles Parse(Dictionary<string, object> doc)
        {
            object o;
            string schema;
            // Any document whose schema string does not end with this suffix is rejected with null
            // before anything is read.
            if (!(doc != null && doc.TryGetValue("schema", out o) &&
                (schema = o as string) != null && schema.EndsWith("floor_piles.v1", StringComparison.Ordinal)))
                return null;
            var p = new FloorPiles();
            Func<Dictionary<string, object>, Region> reg = s =>
            {
                // Bay is read as a float and cast, so 2.9 truncates to bay 2.
                var a = new Region { Id = s.TryGetValue("id", out var sid) ? sid as string : null,
                                     Bay = (int)Convert.ToSingle(s["bay"]),
                                     Item = s["item"] as string,
                                     Volume = s.TryGetValue("nominal_volume_m3", out var volume) ? Convert.ToSingle(volume) : 0f };
                foreach (var c in ((List<object>)s["copies"]).OfType<Dictionary<string, object>>())
                    a.Copies.Add(ReadCopy(c));
                // Without a volume, every copy counts once.
                if (a.Volume <= 0f) a.Volume = a.Copies.Count;
                // The bay is recorded even when the region has no item, so such bays still take
                // part in Select's per-bay loop.
                p.Bays.Add(a.Bay);
                return a;
            };
            if (doc.TryGetValue("supported_prefabs", out var op) && op is List<object> oo)
                p.Kinds.AddRange(oo.OfType<string>());
            if (Json.Obj(doc, "frame") is Dictionary<string, object> f && f.TryGetValue("tris", out var tris))
                p.FrameTris = Convert.ToInt32(tris);
            foreach (var s in ((List<object>)doc["mixed_regions"]).OfType<Dictionary<string, object>>())
            { var a = reg(s); if (a != null && a.Item != null) p.Mixed[a.Item] = a; }
            foreach (var kv in (Dictionary<string, object>)doc["one_kind_full"])
                foreach (var s in ((List<object>)kv.Value).OfType<Dictionary<string, object>>())
                {
                    var a = reg(s);
                    // One whole region per kind and bay; duplicates keep the last.
                    if (a != null) p.Whole[(kv.Key, a.Bay)] = a;
                }
            if (doc.TryGetValue("identity_samples", out var oi) &&
                oi is Dictionary<string, object> ii)
                foreach (var kv in ii)
                    if (kv.Value is Dictionary<string, object> c)
                        p.Identity[kv.Key] = ReadCopy(c);
            // A document with no usable mixed region yields null, even if whole regions parsed.
            return p.Mixed.Count > 0 ? p : null;
        }

        internal static Copy ReadCopy(Dictionary<string, object> c)
        {
            var p = (List<object>)c["position"];
            var r = (List<object>)c["quat_xyzw"];
            var copy = new Copy {
                Id = c.TryGetValue("id", out var cid) ? cid as string : null,
                Pos = new Vector3(Convert.ToSingle(p[0]), Convert.ToSingle(p[1]), Convert.ToSingle(p[2])),
                Rot = new Quaternion(Convert.ToSingle(r[0]), Convert.ToSingle(r[1]), Convert.ToSingle(r[2]), Convert.ToSingle(r[3])).normalized,
                Longest = c.TryGetValue("fit_longest_m", out var fit) ? Convert.ToSingle(fit) : 0.3f
            };
            // Both flags are true only for an actual boolean true; a missing key or any other type
            // gives false.
            copy.FrameVisible = c.TryGetValue("working_side_frame_visible", out var fv) && fv is bool fb && fb;
            copy.MixedVisible = c.TryGetValue("working_side_full_mixed_visible", out var mv) && mv is bool mb && mb;
            return copy;
        }

        public sealed class Copy { public string Id; public Vector3 Pos; public Quaternion Rot; public float Longest; public bool FrameVisible, MixedVisible; }
        public sealed class Region
        {
            public string Id;
            public int Bay;
            public string Item;
            public float Volume;
            public readonly List<Copy> Copies = new List<Copy>();
        }

        public readonly struct Shown
        {
            public readonly string Item, Region, Copy;
            public readonly Vector3 Pos;
            public readonly Quaternion Rot;
            public readonly float Longest;
            public readonly int Prefix;
            /// <summary>
            /// Prefix holds how many copies of the region were shown; identity samples use 0 and a
            /// null region.
            /// </summary>
            public Shown(string item, Copy c, string region, int prefix)
            { Item = item; Pos = c.Pos; Rot = c.Rot; Longest = c.Longest; Copy = c.Id; Region = region; Prefix = prefix; }
        }

        public readonly List<string> Kinds = new List<string>();
        public readonly Dictionary<string, Region> Mixed = new Dictionary<string, Region>(StringComparer.Ordinal);
        public readonly Dictionary<(string item, int bay), Region> Whole = new Dictionary<(string, int), Region>();
        public int FrameTris;
        // One identity sample per kind.
        public readonly Dictionary<string, Copy> Identity = new Dictionary<string, Copy>(StringComparer.Ordinal);
        public readonly SortedSet<int> Bays = new SortedSet<int>();

        // Kinds without geometry stay hidden but are counted in `unseen`.
        public List<Shown> Select(Dictionary<string, float> mass, int slots, out int unseen)
        {
            var known = Kinds.Where(k => mass.TryGetValue(k, out var v) && v > 0f).ToList();
            // Kinds with positive mass but no entry in Kinds are counted here and never drawn.
            unseen = mass.Keys.Count(k => mass[k] > 0f && !Kinds.Contains(k));
            var shown = new List<Shown>();
            if (known.Count == 0) return shown;
            // A kind counts as sparse at mass 1 or less when it has an identity sample and no
            // bay's whole region has a frame-visible first copy; it is drawn only as that sample.
            var sparse = known.Where(k => mass[k] <= 1f && Identity.ContainsKey(k) && Bays.All(b =>
                         !Whole.TryGetValue((k, b), out var r) || r.Copies.Count == 0 || !r.Copies[0].FrameVisible)).ToList();
            var kinds = known.Where(k => !sparse.Contains(k)).ToList();
            var regions = new List<(string k, Region r)>();
            var open = new List<int>();
            foreach (int b in Bays)
            {
                var m = kinds.Where(k => Mixed.TryGetValue(k, out var r) && r.Bay == b).ToList();
                // Two or more kinds mixed in one bay all use their mixed regions; a lone kind
                // prefers its whole region for that bay; an empty bay stays open.
                if (m.Count >= 2) foreach (var k in m) regions.Add((k, Mixed[k]));
                else if (m.Count == 1 && Whole.TryGetValue((m[0], b), out var w)) regions.Add((m[0], w));
                else if (m.Count == 1) regions.Add((m[0], Mixed[m[0]]));
                else open.Add(b);
            }
            foreach (int b in open)
            {
                // Score is mass divided by one plus the bays the kind already holds, so A (mass 6,
                // two bays, 6/3=2) loses to B (mass 3, no bays, 3/1=3); ties follow Kinds order.
                var pick = kinds.Where(k => Whole.ContainsKey((k, b))).OrderByDescending(k => mass[k] / (1 + regions
                        .Where(x => x.k == k).Select(x => x.r.Bay).Distinct().Count())).ThenBy(k => Kinds.IndexOf(k)).FirstOrDefault();
                if (pick != null) regions.Add((pick, Whole[(pick, b)]));
            }
            // occ is the total volume of all chosen regions, floored to avoid division by zero;
            // fill is total mass per slot, capped at 1.
            float totalMass = known.Sum(k => mass[k]), occ = Mathf.Max(1e-6f, regions.Sum(x => x.r.Volume));
            float fill = Mathf.Clamp01(totalMass / Mathf.Max(1, slots));
            bool several = known.Count > 1;
            foreach (string k in kinds)
            {
                var my = regions.Where(x => x.k == k).ToList();
                float nominal = my.Sum(x => x.r.Volume);
                if (nominal <= 0f) { unseen++; continue; } // mapped but nothing to draw
                // Example: occ 10, mass 2, slots 10, nominal 4 gives frac 0.5; with fill 0.5, p =
                // 0.5 + 0.0625 * 0.5 = 0.53125.
                float frac = Mathf.Min(1f, occ * mass[k] / Mathf.Max(1, slots) / nominal);
                float p = frac + fill * fill * fill * fill * (1f - frac);
                var pred = new List<Shown>(); var kept = new List<Copy>();
                foreach (var (_, r) in my)
                {
                    // A region of 8 copies at p 0.53125 shows ceil(4.25) = 5 copies; any region
                    // shows at least one.
                    int n = Mathf.Clamp(Mathf.CeilToInt(p * r.Copies.Count), 1, r.Copies.Count);
                    foreach (var c in r.Copies.Take(n)) { pred.Add(new Shown(k, c, r.Id, n)); kept.Add(c); }
                }
                // If no kept copy is visible from the working side (mixed view when several kinds
                // are known, frame view otherwise), the last shown copy is swapped for the
                // identity sample.
                if (Identity.TryGetValue(k, out var id) && pred.Count > 0 &&
                    !kept.Any(c => several ? c.MixedVisible : c.FrameVisible))
                    pred[pred.Count - 1] = new Shown(k, id, null, 0);
                shown.AddRange(pred);
            }
            foreach (string item in sparse)
                shown.Add(new Shown(item, Identity[item], null, 0));
            return shown;
        }
    }
}
