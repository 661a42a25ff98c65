using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

namespace Calsato.Storehouse;

/// <summary>Groups garments into outfits and lays them out on the grid.</summary>
internal static class Outfits
{
    /// <summary>One garment, identified by <see cref="Index"/>.</summary>
    public sealed class Piece
    {
        public int Index;
        public string Prefab;
        public string Type;
        public string SetName;
        public float Armor;
        public bool Wearable;
        public int X;
        public int Y;
        /// <summary>Pinned pieces keep their cell when the grid is arranged.</summary>
        public bool Pinned;

        /// <summary>
        /// Any other Type, null included, gives Slot.None, and such a piece is never worn.
        /// </summary>
        public Slot Slot => Type switch
        {
            "Helmet" => Slot.Helmet,
            "Chest" => Slot.Chest,
            "Legs" => Slot.Legs,
            "Shoulder" => Slot.Cape,
            "OneHandedWeapon" => Slot.Weapon,
            "Shield" => Slot.Shield,
            _ => Slot.None,
        };
    }

    public enum Slot { Helmet, Chest, Legs, Cape, Weapon, Shield, None }

    public sealed class Result
    {
        /// <summary>
        /// Forms and FormKey always have the same length, one entry per form or figure.
        /// </summary>
        public readonly List<Dictionary<Slot, Piece>> Forms = new();
        public readonly List<Piece> Spares = new();
        public readonly List<Piece> Unseen = new();
        /// <summary>Each form's family name, <c>null</c> while the form is empty.</summary>
        public readonly List<string> FormKey = new();
    }

    // Noise words for the last-resort reduction of a prefab name to its stem.
    private static readonly string[] noise =
        { "helmet", "armor", "chest", "legs", "greaves", "cuirass", "cape", "shield",
          "buckler", "tower", "banded", "round", "sword", "axe", "mace", "knife", "spear",
          "club", "dagger", "hood", "hat" };

    /// <summary>Prefab name → the outfit name it is listed under in the outfits file.
    /// Empty until <see cref="LoadMap"/> has read one.</summary>
    public static readonly Dictionary<string, string> Map = new(StringComparer.Ordinal);

    /// <summary>Outfit name → the weapon and shield prefab names it lists, in file order.
    /// Empty until <see cref="LoadMap"/> has read an outfits file.</summary>
    public static readonly Dictionary<string, (List<string> Weapon, List<string> Shield)> Hands =
        new(StringComparer.Ordinal);

    private static string mapFrom;

    /// <summary>Loads the prefab-to-outfit map and each outfit's hands from an outfits file,
    /// once per path, and logs the listed names <paramref name="exists"/> does not know.</summary>
    public static void LoadMap(string path, Func<string, bool> exists)
    {
        // A null path equals the initial mapFrom, so that call returns with both tables untouched.
        if (path == mapFrom)
        {
            return;
        }

        // The path is recorded before reading, so a missing or unreadable file is not read again
        // for the same path.
        mapFrom = path;
        Map.Clear();
        Hands.Clear();

        if (!File.Exists(path))
        {
            return;
        }

        var missing = new List<string>();

        try
        {
            // A wrong shape, such as no "outfits" key, throws here and lands in the catch below.
            foreach (var o in ((List<object>)(Json.Parse(File.ReadAllText(path))
                                    as Dictionary<string, object>)["outfits"]).OfType<Dictionary<string, object>>())
            {
                List<string> Names(string key)
                    => o.TryGetValue(key, out var v) && v is List<object> l
                        ? l.OfType<string>().ToList() : new List<string>();

                if (o.TryGetValue("name", out var n) && n is string set)
                {
                    foreach (var piece in Names("pieces"))
                    {
                        // When a prefab is listed under several outfits, the last listing wins.
                        Map[piece] = set;
                        if (exists is not null && !exists(piece)) missing.Add(piece);
                    }

                    var (w, s) = (Names("weapon"), Names("shield"));
                    // A name listed more than once is logged once per listing.
                    missing.AddRange((w.Concat(s)).Where(x => exists is not null && !exists(x)));
                    // A repeated outfit name keeps only its last hands.
                    Hands[set] = (w, s);
                }
            }
        }
        catch (Exception e)
        {
            // Entries added before the failure would form a partial map, so both tables are
            // emptied.
            Map.Clear();
            Hands.Clear();
            Plugin.Log.LogError("Armory outfits: " + path
                                + " could not be read; outfits group by set and name stem instead (" + e.Message + ").");
            return;
        }

        Plugin.Log.LogInfo($"Armory outfits: {Hands.Count} from {path}"
                           + (missing.Count > 0
                              ? "; not in this game: " + string.Join(", ", missing)
                              : "; every name found."));
    }

    /// <summary>A piece's family name: the map's outfit name when there is one, else its
    /// set name, else the letters of its prefab name without the noise words.</summary>
    public static string Stem(Piece p)
    {
        if (Map.TryGetValue(p.Prefab, out var f))
        {
            return f;
        }

        if (!string.IsNullOrEmpty(p.SetName))
        {
            return p.SetName.ToLowerInvariant();
        }

        var s = p.Prefab.ToLowerInvariant();
        foreach (var w in noise)
        {
            // Noise words are removed as substrings, in array order. For example,
            // "ArmorBronzeChest" becomes "armorbronzechest", then "bronzechest", then "bronze".
            s = s.Replace(w, "");
        }

        s = new string(s.Where(char.IsLetter).ToArray());
        // When nothing is left, as with "HelmetArmor", the whole lowercased prefab name is the
        // stem.
        return s.Length > 0 ? s : p.Prefab.ToLowerInvariant();
    }

    /// <summary>
    /// Partitions garments into forms: helmet, chest and legs grouped by stem into sets, the
    /// fullest sets first, then the strongest, then by name. Each named form then takes a
    /// weapon, shield and cape, preferring the hands its outfit lists, then one of its stem.
    /// Leftovers fill free slots of any form, then the helmet spare slots; the rest, and
    /// whatever cannot be worn, is Unseen.
    /// </summary>
    public static Result Dress(IList<Piece> items, int forms, IList<Slot> spareSlots)
    {
        var r = new Result();
        // This order decides both which piece of a slot is dequeued first and the order of Unseen.
        var sorted = items.OrderBy(Stem, StringComparer.Ordinal)
                          .ThenBy(p => p.Prefab, StringComparer.Ordinal)
                          .ThenByDescending(p => p.Armor)
                          .ThenBy(p => p.Index).ToList();
        var body = new[] { Slot.Helmet, Slot.Chest, Slot.Legs };
        var wearable = sorted.Where(p => p.Wearable && !(p.Slot == Slot.None)).ToList();

        var sets = new List<(string Name, Dictionary<Slot, Piece> Forms)>();

        foreach (var g in wearable.Where(p => body.Contains(p.Slot)).GroupBy(Stem))
        {
            // Each body slot's queue keeps the sorted order, so within a stem the lower prefab
            // name is dequeued first, then the higher armour. For example, two helmets, one chest
            // and no legs give two sets: {Helmet, Chest} and {Helmet}.
            var q = body.ToDictionary(s => s, s => new Queue<Piece>(g.Where(p => p.Slot == s)));

            while (q.Values.Any(q => q.Count > 0))
            {
                var pieces = new Dictionary<Slot, Piece>();
                foreach (var s in body)
                {
                    if (q[s].Count > 0)
                    {
                        pieces[s] = q[s].Dequeue();
                    }
                }

                sets.Add((g.Key, pieces));
            }
        }

        // Full three-piece sets claim figures before partial ones, then higher total armour, then
        // name.
        sets = sets.OrderByDescending(o => o.Forms.Count)
                    .ThenByDescending(o => o.Forms.Sum(p => p.Value.Armor))
                    .ThenBy(o => o.Name, StringComparer.Ordinal).ToList();

        for (var i = 0; i < forms; i++)
        {
            r.Forms.Add(new Dictionary<Slot, Piece>());
            r.FormKey.Add(null);
        }

        var loose = new List<Piece>();

        for (var i = 0; i < sets.Count; i++)
        {
            if (i < forms)
            {
                foreach (var kv in sets[i].Forms)
                {
                    r.Forms[i][kv.Key] = kv.Value;
                }

                r.FormKey[i] = sets[i].Name;
            }
            else
            {
                loose.AddRange(sets[i].Forms.Values);
            }
        }

        var extraSlots = new[] { Slot.Weapon, Slot.Shield, Slot.Cape };

        // Weapon and shield first, the cape after them.
        foreach (var slot in extraSlots)
        {
            var slotPool = wearable.Where(p => p.Slot == slot).ToList();

            for (var f = 0; f < forms && slotPool.Count > 0; f++)
            {
                // Forms with no set get no hands here; they can still take pieces in the loose
                // pass below.
                if (r.FormKey[f] == null)
                {
                    continue;
                }

                // The hands the outfits file lists for this form's set, in their order.
                var fromKey = r.FormKey[f] is { } k
                              && slot != Slot.Cape
                              && Hands.TryGetValue(k, out var hand)
                    ? (slot == Slot.Weapon ? hand.Weapon : hand.Shield)
                    : null;
                // The hands the outfit lists are tried in file order, then a piece of the form's
                // stem, then the first left in the pool. slotPool[0] exists because the loop runs
                // only while the pool is non-empty.
                var pick = fromKey?.Select(n => slotPool.FirstOrDefault(p => p.Prefab == n))
                               .FirstOrDefault(p => p != null)
                           ?? slotPool.FirstOrDefault(p => Stem(p) == r.FormKey[f])
                           ?? slotPool[0];
                r.Forms[f][slot] = pick;
                slotPool.Remove(pick);
            }

            loose.AddRange(slotPool);
        }

        // Anything still unplaced takes the first form where its slot is still free.
        foreach (var p in loose.ToList())
        {
            for (var f = 0; f < forms; f++)
            {
                if (!r.Forms[f].ContainsKey(p.Slot))
                {
                    r.Forms[f][p.Slot] = p;
                    // A form without a set takes the stem of the first loose piece put into it.
                    r.FormKey[f] ??= Stem(p);
                    loose.Remove(p);
                    break;
                }
            }
        }

        foreach (var slot in spareSlots)
        {
            // Only helmet spare slots take a piece; every other slot adds null, so Spares keeps
            // one entry per spare slot, in order.
            var p = slot == Slot.Helmet ? loose.FirstOrDefault(x => x.Slot == slot) : null;
            r.Spares.Add(p);
            if (p != null)
            {
                loose.Remove(p);
            }
        }

        r.Unseen.AddRange(loose);
        // Unwearable and slotless pieces always follow the leftovers.
        r.Unseen.AddRange(sorted.Where(p => !p.Wearable || p.Slot == Slot.None));
        return r;
    }

    /// <summary>Table columns in Custom-dress order.</summary>
    public static readonly Slot[] Columns = { Slot.Helmet, Slot.Cape, Slot.Chest, Slot.Legs, Slot.Weapon, Slot.Shield };

    /// <summary>Column of a slot, -1 when the slot has none.</summary>
    public static int ColumnOf(Slot s)
    {
        // Slot.None is not in Columns, so IndexOf gives -1.
        var i = Array.IndexOf(Columns, s);
        return i < 0 ? -1 : i;
    }

    /// <summary>Order a row's garments are put on in: pieces already in their slot's column
    /// first, then by column, then by index.</summary>
    private static IEnumerable<Piece> WearOrder(IEnumerable<Piece> row)
        => row.OrderBy(p => p.X == ColumnOf(p.Slot) ? 0 : 1).ThenBy(p => p.X).ThenBy(p => p.Index);

    /// <summary>The laid grid as outfits data: one form per figure row, each piece worn when
    /// it lies in its slot's column and the slot is still free; a form's key is the stem of
    /// its first worn piece. Whatever lies below the figures or repeats a slot goes to the
    /// helmet spare slots, else to Unseen.</summary>
    public static Result FromGrid(IList<Piece> items, int figures, IList<Slot> spareSlots)
    {
        var r = new Result();
        for (var i = 0; i < figures; i++)
        {
            r.Forms.Add(new Dictionary<Slot, Piece>());
            r.FormKey.Add(null);
        }

        var loose = new List<Piece>();
        // Rows are taken in Y order. Pieces with Y at or past figures always go to loose, which
        // also keeps r.Forms indexing in range.
        foreach (var row in items.GroupBy(p => p.Y).OrderBy(g => g.Key))
        {
            // Within a row, a piece already in its slot's column wins that slot over duplicates
            // lying elsewhere.
            foreach (var p in WearOrder(row))
            {
                if (p.Y < figures && p.Wearable && p.Slot != Slot.None
                    && p.X == ColumnOf(p.Slot) && !r.Forms[p.Y].ContainsKey(p.Slot))
                {
                    r.Forms[p.Y][p.Slot] = p;
                    r.FormKey[p.Y] ??= Stem(p);
                }
                else
                {
                    loose.Add(p);
                }
            }
        }

        foreach (var slot in spareSlots)
        {
            // Spare helmets come only from below the figures; an extra helmet in a figure row
            // stays in Unseen.
            var p = slot == Slot.Helmet ? loose.FirstOrDefault(x => x.Slot == slot && x.Y >= figures) : null;
            r.Spares.Add(p);
            if (p != null)
            {
                loose.Remove(p);
            }
        }

        r.Unseen.AddRange(loose);
        return r;
    }

    /// <summary>Where every item should sit: pinned items where they are, the dressed forms in
    /// their figure rows by column, everything else in the free cells below the figures and,
    /// when those run out, in the figure rows. Returns item index → cell.</summary>
    public static Dictionary<int, (int X, int Y)> Arrange(IList<Piece> items, int figures, int width, int height)
    {
        var target = new Dictionary<int, (int X, int Y)>();
        var taken = new HashSet<(int X, int Y)>();
        foreach (var p in items.Where(p => p.Pinned))
        {
            target[p.Index] = (p.X, p.Y);
            taken.Add((p.X, p.Y));
        }

        // Pinned pieces are left out of dressing. No spare slots are passed, so every leftover
        // comes back in Unseen.
        var dressed = Dress(items.Where(p => !p.Pinned).ToList(), figures, Array.Empty<Slot>());
        var leftover = new List<Piece>();
        for (var y = 0; y < figures; y++)
        {
            foreach (var kv in dressed.Forms[y].OrderBy(e => ColumnOf(e.Key)))
            {
                var cell = (X: ColumnOf(kv.Key), Y: y);
                // A pinned piece holding the column makes taken.Add fail, and the form piece goes
                // with the leftovers, as do the pieces of a form past the grid's height.
                if (y < height && cell.X >= 0 && cell.X < width && taken.Add(cell))
                {
                    target[kv.Value.Index] = cell;
                }
                else
                {
                    leftover.Add(kv.Value);
                }
            }
        }

        leftover.AddRange(dressed.Unseen);
        // Helmets come first, then pieces grouped by stem and ordered by column. Pieces with no
        // column sort last, at 99.
        leftover = leftover.OrderBy(p => p.Slot != Slot.Helmet ? 1 : 0)
                           .ThenBy(Stem, StringComparer.Ordinal)
                           .ThenBy(p => ColumnOf(p.Slot) < 0 ? 99 : ColumnOf(p.Slot))
                           .ThenBy(p => p.Prefab, StringComparer.Ordinal)
                           .ThenByDescending(p => p.Armor)
                           .ThenBy(p => p.Index).ToList();

        // The slots each figure row already wears: its placed form pieces and its pinned ones.
        var wears = Enumerable.Range(0, figures)
                        .Select(f => new HashSet<Slot>(dressed.Forms[f].Where(kv => target.ContainsKey(kv.Value.Index))
                                                           .Select(kv => kv.Key)
                                                         .Concat(items.Where(p => p.Pinned && p.Y == f && p.Wearable)
                                                                         .Select(p => p.Slot))))
                        .ToList();

        // Cells below the figures, row by row, that no pinned piece holds.
        var spareCells = Enumerable.Range(figures, Math.Max(0, height - figures))
                             .SelectMany(y => Enumerable.Range(0, width).Select(x => (X: x, Y: y)))
                             .Where(c => !taken.Contains(c))
                             .ToList();

        // A free cell in the figure rows: first one in a row that already wears the piece's
        // slot (any row for what cannot be worn), then one in its column, then any.
        (int X, int Y)? FigureCell(Piece p)
        {
            var cells = Enumerable.Range(0, Math.Min(figures, height))
                            .SelectMany(y => Enumerable.Range(0, width).Select(x => (X: x, Y: y)))
                            .Where(c => !taken.Contains(c))
                            .ToList();
            // Rows that already wear this slot come first, so an extra piece lands where it will
            // not be worn. After those come cells in its column, then any free cell.
            var cell = cells.Where(c => wears[c.Y].Contains(p.Slot) || p.Slot == Slot.None || !p.Wearable)
                            .Select(c => ((int X, int Y)?)c).FirstOrDefault()
                       ?? cells.Where(c => c.X == ColumnOf(p.Slot)).Select(c => ((int X, int Y)?)c).FirstOrDefault()
                       ?? cells.Select(c => ((int X, int Y)?)c).FirstOrDefault();
            // The slot is recorded so that later pieces of the same slot prefer this row.
            if (cell is { } found && found.Y < figures && p.Wearable && p.Slot != Slot.None)
            {
                wears[found.Y].Add(p.Slot);
            }

            return cell;
        }

        var next = 0;
        foreach (var p in leftover)
        {
            // Cells below the figures are used first; figure rows are searched only after those
            // run out.
            var cell = next < spareCells.Count ? spareCells[next++] : FigureCell(p);
            if (cell is { } c)
            {
                target[p.Index] = c;
                taken.Add(c);
            }
            else
            {
                // With no free cell left, the piece keeps the cell it has.
                target[p.Index] = (p.X, p.Y);
            }
        }

        // Tidy runs on copies placed at their target cells and returns only the pieces it moved,
        // which overwrite those targets.
        foreach (var kv in Tidy(items.Select(p => new Piece
        {
            Index = p.Index, Prefab = p.Prefab, Type = p.Type, SetName = p.SetName,
            Wearable = p.Wearable, Pinned = p.Pinned,
            X = target[p.Index].Item1, Y = target[p.Index].Item2,
        }).ToList(), figures, width))
        {
            target[kv.Key] = kv.Value;
        }

        return target;
    }

    /// <summary>Moves the worn pieces of each figure row into their own columns, into a free
    /// cell or by swapping with the piece there when that one belongs where this one stands,
    /// until nothing moves. Returns the moved pieces' new cells.</summary>
    public static Dictionary<int, (int X, int Y)> Tidy(IList<Piece> items, int figures, int width)
    {
        var moved = new Dictionary<int, (int X, int Y)>();
        var at = items.ToDictionary(p => p.Index, p => (p.X, p.Y));
        var taken = new HashSet<(int X, int Y)>(at.Values);
        var changed = true;

        // Repeats whole passes until one moves nothing, because a move can free a column that
        // another piece in the row is waiting for.
        while (changed)
        {
            changed = false;
            foreach (var row in items.Where(p => p.Y < figures).GroupBy(p => p.Y))
            {
                // Copies take X from at, so the wear order reflects the moves made in earlier
                // passes.
                var copy = row.Select(p => new Piece { Index = p.Index, Type = p.Type, Wearable = p.Wearable, Pinned = p.Pinned, X = at[p.Index].Item1, Y = p.Y }).ToList();
                var wears = new Dictionary<Slot, Piece>();
                foreach (var p in WearOrder(copy))
                {
                    if (p.Wearable && p.Slot != Slot.None && !wears.ContainsKey(p.Slot))
                    {
                        wears[p.Slot] = p;
                    }
                }
                foreach (var p in wears.Values.OrderBy(p => p.X))
                {
                    var col = ColumnOf(p.Slot);
                    // A piece is skipped when pinned, already in its column, when its column lies
                    // beyond the grid width, or when a swap earlier in this pass has moved it,
                    // since the copy's X then no longer matches its cell.
                    if (p.Pinned || col == p.X || col >= width || at[p.Index].Item1 != p.X)
                    {
                        continue;
                    }
                    if (taken.Contains((col, p.Y)))
                    {
                        // The column is held: swap only with a worn piece that belongs in
                        // this piece's current column.
                        var blocker = wears.Values.FirstOrDefault(o => o != p && at[o.Index].Item1 == col);
                        // Swap only when each piece belongs where the other stands, so both end in
                        // their own columns. The two cells stay occupied, so taken is left
                        // unchanged.
                        if (blocker != null && !blocker.Pinned && ColumnOf(blocker.Slot) == p.X)
                        {
                            at[blocker.Index] = (p.X, p.Y);
                            moved[blocker.Index] = (p.X, p.Y);
                            at[p.Index] = (col, p.Y);
                            moved[p.Index] = (col, p.Y);
                            changed = true;
                        }
                        continue;
                    }
                    taken.Remove((p.X, p.Y));
                    taken.Add((col, p.Y));
                    at[p.Index] = (col, p.Y);
                    moved[p.Index] = (col, p.Y);
                    changed = true;
                }
            }
        }

        return moved;
    }
}
