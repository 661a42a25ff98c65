/*
 * Assigns a store's items to its equipment slots, then turns that assignment into a slot, turn and
 * scale for each item. Run fills each featured slot by a fixed ranking and then passes the other
 * items, highest tier first, to Augment. Augment takes a free candidate slot or frees one by
 * moving its holder elsewhere, along a chain of moves. Snapshots taken before each step let With
 * add one item by replaying only the steps from its position on. Final runs Smaller when needed
 * for leftovers, reorders rack bays against a pose table, orders pile members and can write a note
 * per item. owner, result, members and filled are the working state that Take, Restore, Snap and
 * Augment keep in step with each other.
 */
namespace Calsato.Storehouse;

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

internal sealed partial class StoreModel {
    public sealed partial class Placement {
        // The placement with one more item.  The steps before the new item's are read off this grid
        // and only the rest are run again; where the new item may take a featured slot, or nothing
        // was kept to read from, the whole grid is worked out anew.
        public Placement With(ItemDrop.ItemData item, int klass, bool keep = false) {
            // i is used as the new item's index in next, one past this placement's items.
            Placement next = new Placement(this, item, klass);
            int i = items.Count;
            // w ends as the last featured slot and featured counts them; replaying is tried only
            // when there is at most one, so w is that slot.
            int w = -1, featured = 0;
            for (int k = 0; k < m.Equip.Count; k++)
                if (m.Equip[k].Featured) { w = k; featured++; }
            int j = -1;
            // before is null unless the run that built this placement kept snapshots; without them
            // the whole grid is run again.
            if (before != null && featured <= 1) {
                // If the new item would win the featured slot in Run's order (the slot is empty,
                // or Ahead ranks it over the present owner), the featured pick changes and any
                // later step could differ, so nothing is replayed.
                if (w >= 0 && next.Allowed(w, i) && next.Fit(w, i).HasValue && (owner[w] < 0 || next.Ahead(w, i, owner[w]))) {
                    next.Run(keep);
                    return next;
                }
                // j becomes the first step that sorts after the new item, which is where it is
                // inserted. Example: steps of tiers 3, 2, 1, and a tier-2 new item with a larger
                // order than the tier-2 step, gives j = 2.
                while (++j < steps.Count && !next.After(steps[j], i)) { }
                // Snapshot j is the state just before step j; when the new item goes last, this
                // placement's end state is the start.
                State start = j < steps.Count ? before[j] : Now();
                // Restore copies, so next never writes into this placement's arrays or snapshots.
                next.Restore(start);
                next.steps = new List<int>(steps.Count + 1);
                next.steps.AddRange(steps.Take(j));
                next.steps.Add(i);
                next.steps.AddRange(steps.Skip(j));
                // The first j snapshots still hold for next; the later ones are taken again in the
                // loop.
                next.before = keep ? new List<State>(before.Take(j)) : null;
                for (int k = j; k < next.steps.Count; k++) {
                    // As in Run, a snapshot precedes each step, so a later With can start from it.
                    next.before?.Add(next.Snap());
                    // the new item could not be placed and nothing moved: the rest stays as it was
                    if (!next.Augment(next.steps[k], new HashSet<int>()) && k == j && next.Same(start)) {
                        // The later steps would then start exactly where they did in this
                        // placement, so its end state and remaining snapshots are reused instead
                        // of being run again.
                        next.Restore(Now());
                        next.before?.AddRange(before.Skip(j));
                        break;
                    }
                }
                return next;
            }
            next.Run(keep);
            return next;
        }
        /// <summary>
        /// Wraps this placement's live arrays without copying; callers only read from it.
        /// </summary>
        State Now()   => new State { Owner = owner, Result = result,
                                     Members = members, Filled = filled };
        /// <summary>
        /// Copies deeply, since Augment changes owner, result, member lists and filled in place.
        /// </summary>
        State Snap()  => new State { Owner = (int[])owner.Clone(),
                                     Result = (int[])result.Clone(),
                                     Members = piles.Count > 0 ? members.Select(l => new List<int>(l)).ToArray() : null,   // no piles: nothing to copy
                                     Filled = piles.Count > 0 ? (float[])filled.Clone() : null };
        /// <summary>
        /// Accepts a snapshot taken with the same number of items or fewer. Example: a snapshot
        /// with 3 results restored into a 4-item placement gives result = [r0, r1, r2, -1], so the
        /// new item starts unplaced.
        /// </summary>
        void Restore(State s) {
            owner = (int[])s.Owner.Clone();
            result = Enumerable.Repeat(-1, items.Count).ToArray();
            Array.Copy(s.Result, result, s.Result.Length);
            // Null Members or Filled means the snapshot had no piles, so one empty list per pile
            // and zero heights are made.
            members = s.Members != null ? s.Members.Select(l => new List<int>(l)).ToArray()
                                        : piles.Select(_ => new List<int>()).ToArray();
            filled = s.Filled != null ? (float[])s.Filled.Clone() : new float[piles.Count];
        }
        /// <summary>
        /// A shorter snapshot's missing results count as -1, the way Restore pads them. Member
        /// lists are compared in order, so the same items in another order count as a change.
        /// </summary>
        bool Same(State s) {
            if (!owner.AsSpan().SequenceEqual(s.Owner)) return false;
            for (int i = 0; i < result.Length; i++)
                if (result[i] != (i < s.Result.Length ? s.Result[i] : -1)) return false;
            for (int i = 0; i < piles.Count; i++)
                if (!members[i].SequenceEqual(s.Members[i]) || filled[i] != s.Filled[i]) return false;
            return true;
        }
        void Take(int k, int i) {          // out of the slot it sits in
            var rp = m.Equip[k].Pile;
            // In a pile the item counts against the pile's height and owns no slot; result is
            // cleared in either case.
            if (rp >= 0) { members[rp].Remove(i); filled[rp] -= Height(k, i); }
            else if (owner[k] == i) owner[k] = -1;
            result[i] = -1;
        }
        /// <summary>
        /// Returns true when item i got a slot. seen marks the slots already tried in this
        /// top-level call, so each slot is entered at most once and the recursion ends. On failure,
        /// each item that was moved is put back.
        /// </summary>
        bool Augment(int i, HashSet<int> seen) {
            foreach (var k in Candidates(i)) {    // a free slot first
                if (seen.Contains(k) || !Free(k, i)) continue;
                Put(k, i); return true;
            }
            foreach (var k in Candidates(i)) {    // put something there aside
                // seen.Add also marks the slot, so the recursive call for the moved item cannot
                // take it back.
                if (seen.Add(k)) {
                    // a pile: move out one member the new item can take the place of
                    int p = m.Equip[k].Pile;
                    if (p >= 0) {
                        foreach (var j in members[p].ToList()) {
                            // Swapping j out for i must keep the pile within its room. Example:
                            // filled 1.5, room 2, j 0.5 high and i 0.8 high gives 1.8, so j may
                            // move.
                            if (filled[p] - Height(k, j) + Height(k, i) > rooms[p]) continue;   // would not fit
                            Take(k, j);
                            // j needs a slot elsewhere; if it finds none it goes back into this
                            // pile and the next member is tried.
                            if (Augment(j, seen)) { Put(k, i); return true; }
                            Put(k, j);
                        }
                        continue;
                    }
                    int o = owner[k];
                    // The slot is skipped when it holds nothing and still was not free, or when
                    // Clash(k, i, o) holds.
                    if (o < 0 || Clash(k, i, o)) continue;
                    owner[k] = -1;
                    if (Augment(o, seen)) { Put(k, i); return true; }
                    Put(k, o);
                }
            }
            return false;
        }

        // Featured slots first, then every other item in tier order through Augment.
        internal void Run(bool keep) {
            var f = 0;
            while (f < m.Equip.Count) {
                if (m.Equip[f].Featured) {
                    // Among unplaced items that are allowed and fit, unscaled fits come first,
                    // then higher Block, higher quality and lower order; Ahead repeats this
                    // comparison so With can tell when a new item would win.
                    var s = Enumerable.Range(0, items.Count)
                             .Where(i => result[i] < 0 && Allowed(f, i) && Fit(f, i).HasValue)
                             .OrderBy(i => Scale(f, i) >= 1 ? 0 : 1)   // those that fit unscaled first
                             .ThenByDescending(i => EquipRules.Block(items[i])).ThenByDescending(i => items[i].m_quality).ThenBy(i => order[i]).DefaultIfEmpty(-1).First();
                    // A -1 from DefaultIfEmpty leaves the featured slot empty.
                    if (s >= 0) { owner[f] = s; result[s] = f; }
                }
                f++;
            }
            // Items that took a featured slot are left out; ties on tier go to the lower order,
            // the same order After uses.
            steps = Enumerable.Range(0, items.Count).Where(i => result[i] < 0).OrderByDescending(i => tier[i]).ThenBy(i => order[i]).ToList();   // highest tier first
            // before[n] is the state just before steps[n] runs, so the two lists stay paired.
            before = keep ? new List<State>(steps.Count) : null;
            foreach (var i in steps) { before?.Add(Snap()); Augment(i, new HashSet<int>()); }
        }
        // the order Run picks a featured slot's item in
        bool Ahead(int f, int a, int b) {
            // An unscaled fit gives 0 and sorts first, as in Run; the Block and quality
            // comparisons are reversed so the larger value wins.
            int c = (Scale(f, a) >= 1 ? 0 : 1).CompareTo(Scale(f, b) >= 1 ? 0 : 1);
            if (c == 0) c = EquipRules.Block(items[b]).CompareTo(EquipRules.Block(items[a]));
            if (c == 0) c = items[b].m_quality.CompareTo(items[a].m_quality);
            if (c == 0) c = order[a].CompareTo(order[b]);
            // The last tie-break is the item index, so two different items never rank equal.
            return c < 0 || c == 0 && a < b;
        }
        /// <summary>
        /// True when item j sorts after item i in step order: lower tier, or the same tier and a
        /// larger order, or both equal and a larger index. Example: tier[j] = 2 and tier[i] = 3
        /// gives true.
        /// </summary>
        bool After(int j, int i) => tier[j] == tier[i] ? (order[j] == order[i] ? j > i : order[j] > order[i]) : tier[j] < tier[i];

        /// <summary>
        /// Returns each item's slot or -1; turns and scales are set only for placed items, and the
        /// turns of unplaced items stay default.
        /// </summary>
        public int[] Final(out Quaternion[] turns, out float[] scales, List<string> notes = null) {
            // Smaller fills smaller, which is read further down.
            if (shown < 0) Smaller();
            var slot = (int[])result.Clone();
            turns = new Quaternion[items.Count];
            var scale = Enumerable.Repeat(1f, items.Count).ToArray();
            scales = scale;
            var Equip = m.Equip;
            var Table = m.Table;

            // a rack with a pose table: the items its bays hold are rearranged among them so that
            // no two poses cross, least depth first
            if (Table != null) {
                // FindIndex takes the first featured slot.
                var w = Equip.FindIndex(p => p.Featured);
                if (w >= 0 && Table.Covers(Equip[w].Unit)) {
                    var bays = Enumerable.Range(0, Equip.Count)   // the rack's bays, nearest the featured slot first
                        .Where(i => Equip[i].Pile < 0 && Equip[i].Class == Equip[w].Class && Table.Covers(Equip[i].Unit))
                        .OrderBy(i => (Equip[i].Pos - Equip[w].Pos).sqrMagnitude).ThenBy(i => i).ToList();
                    var held = bays.Where(i => owner[i] >= 0)   // what they hold, smallest first
                        .Select(i => owner[i])
                        .OrderBy(i => size(items[i], Quaternion.identity) is Vector3 s ? Mathf.Max(s.x, Mathf.Max(s.y, s.z)) : 0f)
                        .ThenBy(i => order[i]).ToList();
                    // Seven items give at most 5040 orders, searched with pruning.
                    if (held.Count > 1 && held.Count <= 7) {   // more than one, and few enough to try every order
                        var others = Enumerable.Range(0, Equip.Count)   // the rest already placed, with a model
                            .Where(o => !bays.Contains(o) && owner[o] >= 0 && (bool)items[owner[o]].m_dropPrefab).ToList();
                        // Items with no known size count as zero long.
                        var longest = held.Select(i => { var s = size(items[i], Quaternion.identity) ?? Vector3.zero; return Mathf.Max(s.x, Mathf.Max(s.y, s.z)); }).ToArray();
                        var pick = new int[held.Count];   // pick[n] = which of `held` goes in bays[n]
                        var used = new bool[held.Count];
                        int[] best = null; int bestInv = int.MaxValue; float bestFront = float.MaxValue;
                        // the shallowest pivot any of them fits at
                        float back = float.MaxValue;
                        foreach (var i in bays.Take(held.Count))
                            foreach (var j in held)
                                if (Table.Get(Equip[i].Unit, name[j]) is var row && row?.Fit == true)
                                    back = Mathf.Min(back, row.Pivot.z);
                        bool byVis = Table.AnyVisibility;
                        float bestMin = -1f, bestSum = -1f;
                        // least depth first, then the fewest reordered; with visibility, the order that
                        // keeps the least visible face the most visible, then the most visible in sum
                        void Solve(int n, int inv, float front, float least, float total) {
                            // front and inv only grow along a branch and least only shrinks, so a
                            // branch already worse than the best cannot end better. By depth, a
                            // tie in front within 1e-4 is pruned unless it has fewer reorders.
                            if (byVis ? least < bestMin - 1e-5f : front > bestFront + 1e-4f || front > bestFront - 1e-4f && inv >= bestInv) return;
                            if (n == held.Count) {
                                // A full order replaces the best only with a least value clearly
                                // higher, or a total above bestSum. bestMin and bestSum start at
                                // -1, so the first order is taken.
                                if (byVis && least < bestMin + 1e-5f && total <= bestSum) return;
                                bestFront = front; bestInv = inv; bestMin = least; bestSum = total; best = (int[])pick.Clone();
                                return;
                            }
                            for (int h = 0; h < held.Count; h++) {
                                if (used[h]) continue;
                                if (Table.Get(Equip[bays[n]].Unit, name[held[h]]) is not { Fit: true } row) continue;
                                bool crosses = false;
                                for (int p = 0; p < n && !crosses; p++)
                                    crosses = Table.Crosses(Equip[bays[n]].Unit, name[held[h]], Equip[bays[p]].Unit, name[held[pick[p]]]);
                                foreach (int o in others)
                                    if (!crosses) crosses = Table.Crosses(Equip[bays[n]].Unit, name[held[h]], Equip[o].Unit, name[owner[o]]);
                                if (crosses) continue;
                                int inv2 = 0;
                                // inv2 counts earlier bays given a longer item than h, so when
                                // depth ties, the nearest bays keep the shortest items.
                                for (int p = 0; p < n; p++) if (longest[pick[p]] > longest[h]) inv2++;
                                var least2 = least;
                                var total2 = total;
                                // Seen returns two values for a pair of adjacent bays; least keeps
                                // the lowest seen so far and total their sum.
                                if (byVis && n > 0 && Table.Seen(Equip[bays[n - 1]].Unit, name[held[pick[n - 1]]],
                                    Equip[bays[n]].Unit, name[held[h]]) is { } v) {
                                    least2 = Mathf.Min(least, Mathf.Min(v.Item1, v.Item2));
                                    total2 = total + v.Item1 + v.Item2;
                                }
                                used[h] = true; pick[n] = h;
                                // Example: back 0.1, items 1.0 and 0.5 long, pivots 0.1 and 0.3.
                                // The long item at 0.1 costs 0 + 0.5·0.2 = 0.1, and the other way
                                // round costs 0.2, so longer items go to shallower pivots.
                                Solve(n + 1, inv + inv2, front + longest[h] * (row.Pivot.z - back), least2, total2);
                                used[h] = false;
                            }
                        }
                        // least starts at 1, so an order with no adjacent pair that Seen reports
                        // on keeps 1.
                        Solve(0, 0, 0, 1, 0);
                        if (best != null) {
                            // Only slot changes; owner and result keep the assignment made before.
                            // With no order free of crossings, slot stays as placed.
                            for (int n = 0; n < held.Count; n++) { slot[held[best[n]]] = bays[n]; }
                        }
                    }
                }
            }

            // what the smaller pass placed, at its own scale and turn
            foreach (var (i, w, rate, pose) in smaller) { slot[i] = w; }
            // Smaller adds each item at most once, so the keys are unique.
            var grown = smaller.ToDictionary(x => x.Item1, x => x);

            for (int i = 0; i < items.Count; i++) {
                if (slot[i] < 0) continue;
                // Items from Smaller keep the scale and turn found there; the others get the
                // slot's scale and fit turn, or the slot's own rotation when no turn fits.
                if (grown.TryGetValue(i, out var g)) { scale[i] = g.Item3; turns[i] = g.Item4; }
                else {
                    scale[i] = Scale(slot[i], i);
                    turns[i] = Fit(slot[i], i) ?? Equip[slot[i]].Rot;
                }
                // Scaled.Add is false for a combination already in the set, so each one is logged
                // only once.
                if (scale[i] < 1 && name[i] != null && Scaled.Add(m.Key + "|" + name[i] + "|" + Equip[slot[i]].Name))
                    Plugin.Log.LogInfo($"{m.Title}: {name[i]} is too big for its {Equip[slot[i]].Name} place ({m.ClassName(slot[i])}); drawn at {scale[i]:F2} of its size.");
            }

            // members of a pile take its slots largest footprint first, then tallest
            for (int p = 0; p < piles.Count; p++) {
                // An out parameter can't be used inside a local function, so turns is read through
                // a local.
                var turned = turns;
                float area(int i) => Size(piles[p][0], i, turned[i]) is Vector3 s ? s.x * s.z : 0f;
                float height(int i) => Height(piles[p][0], i);
                var from = members[p].OrderByDescending(area).ThenByDescending(height).ToList();
                // Sorted members take the pile's slots in list order.
                for (int j = 0; j < from.Count; j++) slot[from[j]] = piles[p][j];
            }

            if (notes != null) {
                for (int i = 0; i < items.Count; i++) {
                    var it = items[i];
                    var nm = name[i] ?? it.m_shared.m_name;
                    if (slot[i] >= 0) {
                        var r = Equip[slot[i]];
                        notes.Add($"{nm} -> place {r.Unit}{(r.Featured ? " (featured)" : "")}" +
                                  $"{(r.Pile >= 0 ? $" (pile {r.Pile}, layer {r.Layer})" : "")}" +
                                  $"{(turns[i] == r.Rot ? "" : ", turned")}" +
                                  $"{(scale[i] < 1 ? $", scaled {scale[i]:F2}" : "")}, tier {EquipRules.TierText(it)}, size {size(it, turns[i]) * scale[i]:F2} in box {(r.Clear ?? r.Box):F2}" +
                                  (r.ExampleSize is Vector3 osz && size(it, Quaternion.identity) is Vector3 isz
                                      ? $", own size {Turned(Quaternion.Inverse(r.Rot) * turns[i], isz * scale[i]):F2} by {r.Example}'s {osz:F2}"
                                      : ""));
                        continue;
                    }
                    // Lists the places of the item's class whose size limits it fits within the
                    // model's width, depth and height; a slot's fit box supplies the turn and
                    // scale when it has one.
                    var cs = Enumerable.Range(0, Equip.Count)
                        .Where(k => Equip[k].Class == EquipRules.SlotClass(it)
                                    && (Equip[k].Fit is { } boxf ? size(it, boxf.rot) is { } s ? Vector3.Scale(s, boxf.scale) : (Vector3?)null
                                                                  : size(it, Equip[k].Rot)) is { } v && v.x <= m.Width && v.z <= m.Depth && v.y <= m.Height)
                        .ToList();
                    if (cs.Count == 0) notes.Add($"{nm} ({it.m_shared.m_itemType}) unseen: no place of its type in its block");
                    else if (!cs.Any(k => size(it, Equip[k].Rot) is { y: <=1.7f }))
                        notes.Add($"{nm} unseen: too big, even at {m.Floor:F2} of its size");
                    else notes.Add($"{nm} unseen: every place it fits is taken by higher tiers or full piles"
                                   + (Table?.AnyCrossing == true ? ", or its pose there crosses a neighbour's item" : "")
                                   + $" (tier {EquipRules.TierText(it)})");
                }
            }
            return slot;
        }

        // Items left without a slot go into a free bay, scaled down, at the largest scale one fits
        // at; tried keeps every question asked.
        public int Shown { get { if (shown < 0) Smaller(); return shown; } }
        /// <summary>
        /// own is a working copy of owner, so slots claimed here leave the main assignment and
        /// result unchanged.
        /// </summary>
        void Smaller() {
            var own = (int[])owner.Clone();
            smaller = new List<(int, int, float, Quaternion)>();
            tried = new Dictionary<long, Quaternion?>();
            // got starts from the items already placed, so shown counts them together with those
            // placed scaled here.
            var got = result.Count(r => r >= 0);
            foreach (var i in Enumerable.Range(0, items.Count).Where(i => result[i] < 0).OrderByDescending(i => tier[i]).ThenBy(i => order[i]).ToList()) {
                var kind = name[i] ?? items[i].m_shared.m_name;
                // Candidates are plain slots, neither featured nor in a pile, unclaimed, outside
                // the pose table, allowed, and drawable at no less than m.Floor.
                foreach (var w in Enumerable.Range(0, m.Equip.Count)
                    .Where(w => !m.Equip[w].Featured && m.Equip[w].Pile < 0 && own[w] < 0
                                && m.Table?.Covers(m.Equip[w].Unit) != true && Allowed(w, i) && KnownScale(w) >= m.Floor)
                    .OrderByDescending(KnownScale).ThenBy(w => w).ToList()) {   // largest scale first, ties to the first slot
                    var s = KnownScale(w);
                    // At full scale the item's own fit is used; below it, FitTurn sees the item's
                    // size multiplied by s.
                    var pose = s >= 1 ? TrueFit(w, i) : StoreModel.FitTurn(m.Equip[w], items[i], (a, t) => size(items[i], t) is { } v ? v * s : null);
                    // Key example: slot 3 and item 7 give 300007; a null pose records that the
                    // item did not fit there.
                    tried[w * 100000L + i] = pose;
                    // The first slot that fits is claimed; when none fits, the item stays unshown.
                    if (pose != null) { own[w] = i; smaller.Add((i, w, s, pose.Value)); got++; break; }
                }
                float KnownScale(int k) {
                    var key = kind + "|" + k;   // per item kind and slot: one cache for every pass
                    // The cache is kept on the model, so every placement of it shares the result
                    // for a kind and slot.
                    if (!m.scaleFit.TryGetValue(key, out var c)) m.scaleFit[key] = c = StoreModel.MaxScale(m.Equip[k], items[i], size, m.Floor);
                    return c;
                }
            }
            shown = got;
        }

        /// <summary>
        /// Fit, Drawn and Height are readonly fields, so entries are added to these same
        /// dictionaries and the dictionaries are never replaced.
        /// </summary>
        sealed class Known {
            public List<int> Candidates;
            public bool? AnyTrue;
            public readonly Dictionary<int, Quaternion?> Fit = new Dictionary<int, Quaternion?>();
            public readonly Dictionary<int, float> Drawn = new Dictionary<int, float>();
            public readonly Dictionary<int, float> Height = new Dictionary<int, float>();
        }

        /// <summary>
        /// A State made by Snap owns its copies; one made by Now shares the live arrays. Members
        /// and Filled are null in a snapshot taken with no piles.
        /// </summary>
        sealed class State {
            public int[] Owner;
            public int[] Result;
            public List<int>[] Members;
            public float[] Filled;
        }
    }
}
