/*
 * Describes the places, labels, liquids and poses a storehouse model works with, loads a recorded
 * pose table from JSON, and begins the solver that decides which place each item goes to.
 * PoseTable.Load accepts the file only when its schema matches and its anchors hash equals a
 * SHA-256 of the anchors file. It then fills per-place prefab poses, visibility measures and
 * crossing pairs. Placement describes each item once and answers, per item and place, the scale,
 * turn and height, whether the place is allowed or free, and which places are candidates. These
 * answers are memoised per item in Known, and fit turns and scales also in model-wide caches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Calsato.Storehouse;

internal sealed partial class StoreModel
{
    /// <summary>
    /// Returns null where the key is missing, the value is not a list, or the list holds fewer than
    /// four numbers; any extra entries are ignored. The result is normalised, so a non-unit
    /// quaternion in the data still yields a rotation.
    /// </summary>
    internal static Quaternion? ReadRotation(Dictionary<string, object> d, string k)
    {
        if (!d.TryGetValue(k, out var o) || !(o is List<object> l) || l.Count < 4) return null;
        return new Quaternion(Convert.ToSingle(l[0]), Convert.ToSingle(l[1]),
            Convert.ToSingle(l[2]), Convert.ToSingle(l[3])).normalized;
    }

    public sealed class Liquid
    {
        public int Group;
        public string Item;
        public Mesh Mesh;
        public Vector3 Floor;
        public float TopY;
    }

    public sealed class Label
    {
        public int Group;
        public Vector3 Pos;
        public Quaternion Rot;
        public float Longest;
    }

    public sealed class Panel
    {
        public int Group;
        public Mesh Mesh;
    }

    public sealed class VesselPlace
    {
        public int Group;
        public Vector3 At;
        public string Default;
    }

    public sealed class GlassPart
    {
        public Mesh Mesh;
        public Material Mat;
    }

    public sealed class Form
    {
        public Vector3 Pos;
        public float Yaw;
        public int Pose;
        public bool Back;
        public int Facing;
        public int Front;
        public List<string> ArmNames;
        public Mesh Arms;
    }

    public sealed class Spare
    {
        public Outfits.Slot Slot;
        public Vector3 Pos;
        public Quaternion Rot;
    }

    /// <summary>Shelves and the ground: what to tie somewhere, and what that place is.</summary>
    public sealed class EquipPlace
    {
        /// <summary>
        /// The place id the pose table knows. Several entries in the model's place list can share
        /// it, which is why Placement groups place indices by Unit.
        /// </summary>
        public int Unit;

        public string Name;
        public HashSet<string> Types;

        public bool Saddle;
        public bool Featured;
        public Quaternion Rot = Quaternion.identity;
        public Vector3 Pos;
        public Vector3 Box;

        public Vector3? Bottom;

        public bool OnBottom;

        public Func<ItemDrop.ItemData, bool> Accepts;

        public float? HangY;

        public Vector3? Pose;

        public float HangAt;

        public string Example;
        /// <summary>
        /// Index into the model's classes, or -1 for none; with -1, Allowed falls back to matching
        /// Types by item type name.
        /// </summary>
        public int Class = -1;

        public int Layer;
        /// <summary>
        /// Index of the stack this place belongs to, or -1 for a single shelf. Free and Put branch
        /// on it, and Candidates offers only the pile's first slot.
        /// </summary>
        public int Pile = -1;

        public Vector3Int Column;
        public float StackTop;

        public Vector3? Clear;
        public float Ceiling = float.PositiveInfinity;

        public bool ByExample;
        public Vector3? ExampleSize;
        /// <summary>
        /// Whether an item may take a quarter yaw here; a kit holds its item as it is.
        /// </summary>
        public bool Rotatable;
        /// <summary>
        /// A set turn and per-axis scale for items here, or null for the place's own turn.
        /// </summary>
        public (Quaternion rot, Vector3 scale)? Fit;

        public float? FixedCeiling;

        internal bool ExplicitLayer;
    }

    public sealed class EquipClass
    {
        public string Name;
        public int First;
        public Func<ItemDrop.ItemData, bool> Accepts;
        public HashSet<string> Types;
        public bool Saddle;
        public readonly List<int> Places = new List<int>();

        /// <summary>
        /// Accepts wins where set; otherwise saddles are judged by the saddle rule and everything
        /// else by its item type name in Types.
        /// </summary>
        public bool Takes(ItemDrop.ItemData it) => Accepts != null ? Accepts(it)
            : Saddle ? EquipRules.IsSaddle(it) : Types.Contains(it.m_shared.m_itemType.ToString());
    }

    public sealed class PoseTable
    {
        public const string File = "pose_table.json";

        /// <summary>
        /// The recorded pose per (place, prefab), including rows that say the prefab does not fit
        /// there.
        /// </summary>
        readonly Dictionary<(int place, string prefab), Row> rows = new Dictionary<(int, string), Row>();

        readonly HashSet<(int near, string nearPrefab, int far, string farPrefab)> crossing =
            new HashSet<(int, string, int, string)>();

        /// <summary>
        /// Every place that appears in any row. Visibility and conflict entries do not add places
        /// here.
        /// </summary>
        readonly HashSet<int> covered = new HashSet<int>();

        readonly Dictionary<(int near, string nearPrefab, int far, string farPrefab), (float deg, float slide)> seen =
            new Dictionary<(int, string, int, string), (float, float)>();

        /// <summary>
        /// Prefabs with a fitting row at some place, used by Rules to tell a prefab the table knows
        /// from one it never measured.
        /// </summary>
        readonly HashSet<string> posed = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Dense prefab indices, assigned only in Index and only to prefabs that appear in a
        /// crossing pair.
        /// </summary>
        readonly Dictionary<string, int> ids = new Dictionary<string, int>(StringComparer.Ordinal);

        public string Label; public int Fits, Count, Places, Prefabs;

        public bool AnyVisibility => seen.Count > 0;

        /// <summary>What the near place sees of the far one. Null where the table has no such
        /// measurement.</summary>
        public (float deg, float slide)? Seen(int near, string nearPrefab, int far, string farPrefab)
        {
            if (!seen.TryGetValue((near, nearPrefab, far, farPrefab), out var s)) return null;
            return s;
        }

        /// <summary>Whether this place has any recorded measurement at all.</summary>
        public bool Covers(int place) => covered.Contains(place);

        /// <summary>Whether the table rules on this prefab at this place: the place is covered
        /// and the prefab has a recorded pose somewhere.</summary>
        public bool Rules(int place, string prefab) =>
            covered.Contains(place) && prefab != null && posed.Contains(prefab);

        public bool AnyCrossing => crossing.Count > 0;

        /// <summary>Whether the two recorded placements cross, asked from either side.</summary>
        public bool Crosses(int place, string prefab, int other, string otherPrefab) =>
            crossing.Contains((place, prefab, other, otherPrefab))
            || crossing.Contains((other, otherPrefab, place, prefab));

        /// <summary>
        /// Built lazily by Index from crossing; it stays null until Id or CrossOf is first called.
        /// </summary>
        Dictionary<(int, int), (int place, int prefab)[]> crossOf;
        /// <summary>
        /// One shared empty result; callers must not write into it.
        /// </summary>
        static readonly (int place, int prefab)[] crossesNothing = new (int, int)[0];

        /// <summary>The prefab's index here, or -1 where it is unknown.</summary>
        public int Id(string prefab)
        {
            Index();
            return prefab != null && ids.TryGetValue(prefab, out var i) ? i : -1;
        }

        /// <summary>Which (place, prefab) pairs cross this place and prefab.</summary>
        public (int place, int prefab)[] CrossOf(int place, int id)
        {
            Index();
            return id >= 0 && crossOf.TryGetValue((place, id), out var pairs) ? pairs : crossesNothing;
        }

        /// <summary>
        /// Runs once, giving each prefab an index in the order the crossing pairs enumerate. Each
        /// pair is linked both ways, and duplicates collapse in the sets. Pairs with a null prefab
        /// are skipped, so those prefabs keep Id -1.
        /// </summary>
        void Index()
        {
            if (crossOf != null) return;
            var lists = new Dictionary<(int, int), HashSet<(int, int)>>();
            int Of(string prefab)
            {
                if (!ids.TryGetValue(prefab, out var i)) ids[prefab] = i = ids.Count;
                return i;
            }
            void Link((int, int) a, (int, int) k)
            {
                if (!lists.TryGetValue(a, out var s)) lists[a] = s = new HashSet<(int, int)>();
                s.Add(k);
            }
            foreach (var (near, nearPrefab, far, farPrefab) in crossing)
            {
                if (nearPrefab == null || farPrefab == null) continue;
                var a = (near, Of(nearPrefab));
                var b = (far, Of(farPrefab));
                Link(a, b);
                Link(b, a);
            }
            crossOf = lists.ToDictionary(kv => kv.Key, kv => kv.Value.ToArray());
        }

        /// <summary>The pose the game recorded, or null where the table says nothing.</summary>
        public Row Get(int place, string prefab) =>
            prefab != null && rows.TryGetValue((place, prefab), out var r) ? r : null;

        public sealed class Row
        {
            public bool Fit;
            public Vector3 Pivot, Centre;
            public Quaternion Rot;
            public string Reason;
            public Vector3[] Contacts;
        }

        public static PoseTable Load(string folder, string anchorsPath, string title)
        {
            var path = Path.Combine(folder, File);
            if (!System.IO.File.Exists(path)) return null;
            try
            {
                var root = Json.Parse(System.IO.File.ReadAllText(path)) as Dictionary<string, object>;
                // Any failure from here on, whether a missing rows key, a short row, a bad cast or
                // an unreadable anchors file, lands in the catch, which logs it and returns null.
                if (root == null || !root.TryGetValue("schema", out var schema)
                    || !(schema as string == "storehouse-pose-table/1"))
                    throw new InvalidDataException("not a storehouse-pose-table/1");
                // A missing or non-string hash never equals the 64-character digest, so such a
                // table is rejected.
                var sha = root.TryGetValue("anchors_sha256", out var s) ? s as string ?? "" : "";
                string here;
                using (var alg = System.Security.Cryptography.SHA256.Create())
                    here = string.Concat(alg.ComputeHash(System.IO.File.ReadAllBytes(anchorsPath))
                        .Select(b => b.ToString("x2")));
                // The comparison ignores case, so upper-case hex in the file still matches. The
                // log shows the first 12 characters of each hash.
                if (!string.Equals(sha, here, StringComparison.OrdinalIgnoreCase))
                {
                    Plugin.Log.LogError(title + ": " + File
                        + " was made for other anchors (" + sha.Substring(0, Math.Min(12, sha.Length))
                        + ", these are " + here.Substring(0, 12)
                        + "); not used, the round's own rules instead.");
                    return null;
                }
                var t = new PoseTable { Label = root.TryGetValue("label", out var l) ? l as string : null };
                foreach (var r in ((List<object>)root["rows"]).OfType<List<object>>())
                {
                    // Row layout: place, prefab, then 1 for a fit. A fit row carries pivot (3–5),
                    // rotation x, y, z, w (6–9), centre (10–12) and an optional contact list (13).
                    // Any other row has an optional reason at 3.
                    var fit = Convert.ToInt32(r[2], CultureInfo.InvariantCulture) == 1;
                    var row = new Row { Fit = fit };
                    if (fit)
                    {
                        row.Pivot = new Vector3(ToFloat(r[3]), ToFloat(r[4]), ToFloat(r[5]));
                        row.Rot = new Quaternion(ToFloat(r[6]), ToFloat(r[7]), ToFloat(r[8]), ToFloat(r[9])).normalized;
                        row.Centre = new Vector3(ToFloat(r[10]), ToFloat(r[11]), ToFloat(r[12]));
                        if (r.Count > 13 && r[13] is List<object> cs)
                            row.Contacts = cs.OfType<List<object>>()
                                .Select(p => new Vector3(ToFloat(p[0]), ToFloat(p[1]), ToFloat(p[2]))).ToArray();
                        t.Fits++;
                    }
                    else row.Reason = r.Count > 3 ? r[3] as string : null;
                    if (fit) t.posed.Add(r[1] as string);
                    t.rows[(Convert.ToInt32(r[0], CultureInfo.InvariantCulture), r[1] as string)] = row;
                }
                // Visibility entries hold the near place and prefab, the far place and prefab,
                // then degrees and slide.
                if (root.TryGetValue("visibility", out var v) && v is List<object> vs)
                    foreach (var e in vs.OfType<List<object>>())
                        t.seen[(Convert.ToInt32(e[0], CultureInfo.InvariantCulture), e[1] as string,
                            Convert.ToInt32(e[2], CultureInfo.InvariantCulture), e[3] as string)]
                            = (ToFloat(e[4]), ToFloat(e[5]));
                if (root.TryGetValue("conflicts", out var c) && c is List<object> conflicts)
                    foreach (var e in conflicts.OfType<List<object>>())
                        t.crossing.Add((Convert.ToInt32(e[0], CultureInfo.InvariantCulture), e[1] as string,
                            Convert.ToInt32(e[2], CultureInfo.InvariantCulture), e[3] as string));
                t.Count = t.rows.Count;
                foreach (var k in t.rows.Keys) t.covered.Add(k.place);
                t.Places = t.covered.Count;
                t.Prefabs = t.rows.Keys.Select(k => k.prefab).Distinct().Count();
                Plugin.Log.LogInfo(title + ": pose table " + (t.Label ?? File) + ": " + t.Fits + " poses, "
                    + (t.Count - t.Fits) + " without, " + t.Places + " places x " + t.Prefabs + " prefabs, "
                    + t.crossing.Count + " neighbour pairs that cross, " + t.seen.Count
                    + " measured for visibility, made for these anchors.");
                return t;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(title + ": " + File + " not read (" + e.Message + "); the round's own rules instead.");
                return null;
            }
        }

        /// <summary>
        /// Invariant culture, so numbers that arrive as strings parse with a dot as the decimal
        /// separator.
        /// </summary>
        internal static float ToFloat(object o) => Convert.ToSingle(o, CultureInfo.InvariantCulture);
    }

    /// <summary>Decides which place each item goes to, using the recorded <see cref="PoseTable"/>
    /// where it has an answer for an item and a place, and the item's own measure otherwise.</summary>
    public sealed partial class Placement
    {
        private readonly StoreModel m;
        private readonly Func<ItemDrop.ItemData, Quaternion, Vector3?> size;
        private readonly bool scan;

        private readonly List<ItemDrop.ItemData> items;
        /// <summary>
        /// Per item: class index or -1, tier, grid order, and the table's prefab index or -1.
        /// </summary>
        private readonly int[] cls, tier, order, pid;
        private readonly string[] name;
        private readonly Known[] known;
        private readonly List<List<int>> piles;
        private readonly float[] rooms;
        private readonly Dictionary<int, List<int>> placesOf;
        /// <summary>
        /// owner maps each place to its item index or -1; result maps each item to its place index
        /// or -1.
        /// </summary>
        private int[] owner, result;
        private List<int>[] members;
        /// <summary>
        /// Summed heights per pile, compared against rooms in Free.
        /// </summary>
        private float[] filled;

        private List<int> steps;
        private List<State> before;
        private List<(int item, int place, float scale, Quaternion turn)> smaller;
        private Dictionary<long, Quaternion?> tried;
        private int shown = -1;

        internal Placement(StoreModel m, List<ItemDrop.ItemData> items,
            Func<ItemDrop.ItemData, Quaternion, Vector3?> size,
            Func<ItemDrop.ItemData, int> classOf, bool scan)
        {
            this.m = m;
            this.size = size;
            this.scan = scan;
            // Copied, so later changes to the caller's list do not shift item indices.
            this.items = new List<ItemDrop.ItemData>(items);
            int n = items.Count;
            cls = new int[n]; tier = new int[n]; order = new int[n];
            pid = new int[n]; name = new string[n]; known = new Known[n];
            for (int i = 0; i < n; i++) Describe(i, classOf != null ? classOf(items[i]) : -1);

            piles = m.Stacks ?? new List<List<int>>();
            // Each height carries a small margin, so the room gets one per slot in the pile: a
            // pile filled exactly to its room still passes the <= test in Free.
            rooms = Enumerable.Range(0, piles.Count).Select(p => m.PileRoom(p).inside + 0.001f * piles[p].Count).ToArray();
            // Groups place indices by table Unit, so Clash can get from a table place to the model
            // places that share it.
            placesOf = new Dictionary<int, List<int>>();
            for (int k = 0; k < m.Equip.Count; k++)
            {
                if (!placesOf.TryGetValue(m.Equip[k].Unit, out var l)) placesOf[m.Equip[k].Unit] = l = new List<int>();
                l.Add(k);
            }
            owner = Enumerable.Repeat(-1, m.Equip.Count).ToArray();
            result = Enumerable.Repeat(-1, n).ToArray();
            members = piles.Select(_ => new List<int>()).ToArray();
            filled = new float[piles.Count];
        }

        /// <summary>Another placement over the same model with one item appended last.</summary>
        Placement(Placement from, ItemDrop.ItemData item, int klass)
        {
            m = from.m;
            size = from.size;
            scan = from.scan;
            // Piles, rooms and place groups depend only on the model, so they are shared rather
            // than rebuilt.
            piles = from.piles;
            rooms = from.rooms;
            placesOf = from.placesOf;

            items = new List<ItemDrop.ItemData>(from.items) { item };
            int n = items.Count;
            cls = Grow(from.cls, n); tier = Grow(from.tier, n); order = Grow(from.order, n);
            // Grow copies references, so earlier items keep their Known memos. Only the new last
            // item gets a fresh one.
            pid = Grow(from.pid, n); name = Grow(from.name, n); known = Grow(from.known, n);
            Describe(n - 1, klass);
            // Owners, results and piles start empty, so nothing placed in the source placement
            // carries over.
            owner = Enumerable.Repeat(-1, m.Equip.Count).ToArray();
            result = Enumerable.Repeat(-1, n).ToArray();
            members = piles.Select(_ => new List<int>()).ToArray();
            filled = new float[piles.Count];
        }

        /// <summary>
        /// n must be at least a.Length; the slots past the old length keep their default values.
        /// </summary>
        static T[] Grow<T>(T[] a, int n)
        {
            var b = new T[n];
            Array.Copy(a, b, a.Length);
            return b;
        }

        private void Describe(int i, int klass)
        {
            var it = items[i];
            // The name is null where the item has no drop prefab; scales then key on the item's
            // shared name instead.
            cls[i] = klass; name[i] = it.m_dropPrefab ? it.m_dropPrefab.name : null;
            pid[i] = m.Table != null && name[i] != null ? m.Table.Id(name[i]) : -1;
            tier[i] = scan ? EquipRules.TierScan(it) : EquipRules.Tier(it);
            // Row-major grid order, e.g. x=3, y=2 gives 203.
            order[i] = it.m_gridPos.y * 100 + it.m_gridPos.x;
            known[i] = new Known();
        }

        /// <summary>The turn for this item at this place: the table's where it rules on it,
        /// otherwise the model's own fit.</summary>
        private Quaternion? TrueFit(int k, int i)
        {
            // With no prefab name the key's name is null, so Rules is false and the model cache is
            // skipped.
            var key = name[i] != null ? (k, name[i]) : default((int, string));
            if (m.Table?.Rules(m.Equip[k].Unit, key.Item2) ?? false)
            {
                var row = m.Table.Get(m.Equip[k].Unit, key.Item2);
                // Where the table rules, it is final: a recorded non-fit, or no row at this place,
                // gives null rather than a computed turn.
                return row != null && row.Fit ? (Quaternion?)row.Rot : null;
            }
            // This cache is keyed by the model's place index k, not by Unit.
            if (key.Item2 != null && m.fitCache.TryGetValue(key, out var hit)) return hit;
            var fit = FitTurn(m.Equip[k], items[i], size);
            if (key.Item2 != null) m.fitCache[key] = fit;
            return fit;
        }

        private float Scale(int k, int i)
        {
            var pin = known[i].Drawn;
            if (pin.TryGetValue(k, out var at)) return at;
            // A full-size turn means no shrinking is needed.
            if (TrueFit(k, i) != null) return pin[k] = 1f;
            // A place the table rules on with no pose here is closed to shrunk copies too.
            if (m.Table?.Rules(m.Equip[k].Unit, name[i]) ?? false) return pin[k] = 0f;
            var kn = known[i];
            // Computed once per item: whether any non-featured allowed place takes it at full
            // size.
            if (kn.AnyTrue == null) kn.AnyTrue = Enumerable.Range(0, m.Equip.Count)
                .Any(j => !m.Equip[j].Featured && Allowed(j, i) && TrueFit(j, i) != null);
            // Unless m.AnySize is set, an item that fits full size somewhere is never shrunk onto
            // another place.
            if (!m.AnySize && known[i].AnyTrue == true) return pin[k] = 0f;
            string ck = (name[i] ?? items[i].m_shared.m_name) + "|" + k;
            if (!m.scaleFit.TryGetValue(ck, out var s))
                m.scaleFit[ck] = s = MaxScale(m.Equip[k], items[i], size, m.Floor);
            // Scales under the model's floor close the place. With a floor of 0.5, a MaxScale of
            // 0.4 gives 0 and one of 0.7 gives 0.7.
            return pin[k] = s >= m.Floor ? s : 0f;
        }

        private Vector3? Size(int k, int i, Quaternion q)
        {
            var s = size(items[i], q);
            // The measured size is scaled uniformly by the place's scale.
            return s == null ? (Vector3?)null : s.Value * Scale(k, i);
        }

        /// <summary>The turn the item gets at this place under its scale, or null where it does
        /// not fit at all.</summary>
        private Quaternion? Fit(int k, int i)
        {
            var pin = known[i].Fit;
            if (pin.TryGetValue(k, out var at)) return at;
            float s = Scale(k, i);
            // A scale of 0 means no fit, 1 means the full-size turn, and anything between is
            // fitted again with the shrunk size.
            return pin[k] = s <= 0f ? null
                : s >= 1f ? TrueFit(k, i)
                : FitTurn(m.Equip[k], items[i], (_, t) => Size(k, i, t));
        }

        private float Height(int k, int i)
        {
            var pin = known[i].Height;
            return pin.TryGetValue(k, out var at) ? at
                : pin[k] = (Fit(k, i) is Quaternion q && Size(k, i, q) is Vector3 s ? s.y : 99f) + 0.001f;
        }

        private bool Allowed(int k, int i)
        {
            var it = items[i];
            int c = cls[i];
            // An item whose own class takes it may only go to places of that class.
            if (c >= 0 && m.Classes != null && c < m.Classes.Count && m.Classes[c].Takes(it))
                return m.Equip[k].Class == c;
            return m.Classes == null || m.Equip[k].Class < 0
                ? m.Equip[k].Types.Contains(it.m_shared.m_itemType.ToString())
                : m.Classes[m.Equip[k].Class].Takes(it);
        }

        /// <summary>Places it can fit on or in at all, stable across the sift.</summary>
        private List<int> Candidates(int i)
        { var kn = known[i]; return kn.Candidates ?? (kn.Candidates = Enumerable.Range(0, m.Equip.Count)
            .Where(k => !m.Equip[k].Featured && (m.Equip[k].Pile < 0 || piles[m.Equip[k].Pile][0] == k)
                && Allowed(k, i) && Fit(k, i) != null)
            // Full-scale fits first, then the place whose example is this item.
            .OrderBy(k => Scale(k, i) < 1f ? 1 : 0)
            .ThenBy(k => m.Equip[k].Example == name[i] ? 0 : 1)
            // Higher scale first, then the smaller volume.
            .ThenByDescending(k => Scale(k, i)).ThenBy(k => m.Equip[k].Box.x * m.Equip[k].Box.y * m.Equip[k].Box.z)
            .ThenBy(k => k).ToList()); }

        /// <summary>Whether the item can go on the place as it stands: a free shelf that clashes
        /// with nothing, or a stack with room.</summary>
        private bool Free(int k, int i)
        {
            int p = m.Equip[k].Pile;
            // A shelf must be unowned and must not cross anything already placed.
            if (p < 0) return owner[k] < 0 && !Clash(k, i, -1);
            // A pile needs a free slot and enough height left; crossings are not checked for
            // piles.
            return members[p].Count < piles[p].Count && filled[p] + Height(k, i) <= rooms[p];
        }

        // Whether an item already placed elsewhere crosses this one at this place, by the
        // table's recorded pairs: by name in a scan, by prefab index otherwise.
        private bool Clash(int k, int i, int except)
        {
            // except lets the caller ignore one already-placed item, such as one being moved.
            var table = m.Table;
            if (table == null || !table.AnyCrossing || name[i] == null) return false;
            // A scan compares names against every owned place; otherwise, prefab indices walk only
            // the recorded crossing partners.
            if (scan)
            {
                for (int j = 0; j < m.Equip.Count; j++)
                {
                    if (j == k) continue;
                    int o = owner[j];
                    if (o >= 0 && o != i && o != except && name[o] != null
                        && table.Crosses(m.Equip[k].Unit, name[i], m.Equip[j].Unit, name[o]))
                        return true;
                }
                return false;
            }
            // An item with prefab index -1 gets the empty partner list, so it never clashes here.
            foreach (var (place, id) in table.CrossOf(m.Equip[k].Unit, pid[i]))
                if (placesOf.TryGetValue(place, out var other))
                    foreach (var j in other)
                    {
                        if (j == k) continue;
                        int o = owner[j];
                        if (o >= 0 && o != i && o != except && pid[o] == id) return true;
                    }
            return false;
        }

        /// <summary>
        /// Does no checks of its own; Free decides beforehand whether the item may go here.
        /// </summary>
        private void Put(int k, int i)
        {
            int p = m.Equip[k].Pile;
            if (p >= 0) { members[p].Add(i); filled[p] += Height(k, i); }
            else owner[k] = i;
            // For a pile, the item's place is the pile's first slot, the one Candidates offered.
            result[i] = k;
        }
    }
}
