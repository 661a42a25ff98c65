/*
 * Keeps one model record per piece in the shared `all` dictionary, keyed by `Key`. `Get` creates a
 * record on first request and makes a single load attempt: `Files` picks the obj, atlas png and
 * json, then `Load` reads them. For planning, `PlanSummary` flattens the model into a plain
 * `UnitPlan.Model`. `UnitPlan.ByGroup` then plans on that snapshot, calling back into `AmmoFamily`
 * and `ExtentIn`, and `Apply` writes the result back onto the record. `Touch` bumps `Version` so
 * live instances rebuild, and `ReleaseAll` destroys the Unity objects and empties the dictionary.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using static Calsato.Storehouse.Kinds;

namespace Calsato.Storehouse;

/// <summary>Everything about one piece: its kind (<see cref="Kind"/> in Kinds.cs), the model files it is
/// built from and the plan data derived from its units.</summary>
internal sealed partial class StoreModel
{
    public readonly string Slug;
    public readonly string? Piece;
    public readonly string Title;
    /// <summary>
    /// The slug alone, or slug + "_" + piece; this is both the dictionary key in `all` and the
    /// suffix of `VisName`.
    /// </summary>
    public readonly string Key;
    // The parts, in the coordinates of the model file.
    public Mesh Frame;
    public List<StoreUnit> Units = new();
    public Dictionary<string, CropLayout> crops;  // item prefab -> crop stacks
    public Mesh Straw;
    public Material[] StrawShades;
    public Mesh StrawRing;
    public Material StrawRingMat;
    private Rect strawUv;
    public FloorPiles Piles;
    public PileDisplay PileLook;
    public FletcherCells Cells;
    public List<Form> Forms;
    public List<Spare> Spares;
    public List<EquipPlace> Equip;
    public List<EquipClass> Classes;
    public int[] CellClass;                         // crate -> its class
    public string[] CellHint;                       // crate -> its sort hint
    public List<List<int>> Stacks;
    public List<Vector3> crateFloors;               // floor height at each crate
    public List<Quaternion> crateTurns;             // per crate: its trim rotation
    public readonly List<Liquid> Liquids = new();
    public readonly List<Label> Labels = new();
    public readonly List<Panel> Panels = new();
    public readonly List<VesselPlace> Places = new();
    public readonly Dictionary<string, Mesh> VesselMeshes = new(StringComparer.Ordinal);
    public readonly List<GlassPart> FrameGlass = new();
    public readonly Dictionary<string, List<GlassPart>> FamilyGlass = new(StringComparer.Ordinal); // per family: its glass parts
    public int Version;                             // bumped by Touch so the live instances rebuild
    private Material mat;
    private Texture2D tex;
    private string[] loaded;
    private string[] failed;
    public readonly Dictionary<int, Mesh> Bindings = new(); // group -> mesh
    public readonly Dictionary<int, Mesh> Bands = new();    // group -> mesh
    public readonly List<Vector3> KitSnaps = new();
    public readonly Dictionary<string, Vector3[]> StrawSurface = new(StringComparer.Ordinal);
    public readonly Dictionary<string, float> StrawTops = new(StringComparer.Ordinal);
    public readonly Dictionary<string, string> ItemFamily = new(StringComparer.Ordinal); // item prefab -> family
    public readonly List<string> FamilyOrder = new();
    public List<Plank> Planks = new();
    public readonly List<Matrix4x4> Dividers = new();
    public readonly HashSet<int> PlannedPairs = new();
    public readonly Dictionary<int, PlanSplit> SplitSide = new();
    /// <summary>
    /// Extent cache key: prefab, unit index (or -1 - group for crop stacks), stack index, mirror
    /// flag and size factor. Cached null entries are answered as well.
    /// </summary>
    private readonly Dictionary<(string, int, int, bool, float), float?> extents = new();
    private int basisVersion = -1;
    private readonly Dictionary<string, float> scaleFit = new(StringComparer.Ordinal);  // item prefab -> fit factor
    public const float MinScale = 0.5f;
    private readonly Dictionary<(int, string), Quaternion?> fitCache = new();
    /// <summary>
    /// Private, so records come only from `Get`, which registers each under the same key built
    /// here.
    /// </summary>
    private StoreModel(string slug, string? piece, string title)
    {
        Slug = slug;
        Piece = piece;
        Title = title;
        Key = piece is null ? slug : slug + "_" + piece;
    }
    public static void Touch()
    {
        // Bumps every loaded model's version.
        foreach (StoreModel m in all.Values)
            m.Version++;
    }
    /// <summary>Bumps only the models whose key starts with the given prefix.</summary>
    public static void Touch(string slugPrefix)
    {
        // Ordinal prefix test on the key, so "pantry" matches "pantry", "pantry_x" and any other
        // slug that begins with "pantry".
        foreach (KeyValuePair<string, StoreModel> kv in all)
            if (kv.Key.StartsWith(slugPrefix, StringComparison.Ordinal))
                kv.Value.Version++;
    }
    internal static string? AmmoFamily(string prefab)
    {
        // A cached entry may hold null for items that are not arrows or bolts.
        if (ammoFamily.TryGetValue(prefab, out string? f))
            return f;
        ItemDrop.ItemData.SharedData? shared = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
        // When ObjectDB is missing or the prefab has no item data, nothing is cached, so a later
        // call tries again.
        if (shared is null)
            return null;
        // "$ammo_arrows" maps to "arrow", "$ammo_bolts" to "bolt", and any other ammo type stores
        // null.
        return ammoFamily[prefab] = shared.m_ammoType == "$ammo_arrows" ? "arrow" : shared.m_ammoType == "$ammo_bolts" ? "bolt" : null;
    }
    /// <summary>
    /// Delegates to `UnitPlan.Family`, giving it `AmmoFamily` as its lookup for ammo items.
    /// </summary>
    public static string? Family(string prefabOrKind) => UnitPlan.Family(prefabOrKind, AmmoFamily);
    /// <summary>Shifts the plank along X so it stays between the split's bounds, mirroring it off a boarded side; false when it cannot fit.</summary>
    public static bool KeepSide(ref Matrix4x4 at, Bounds local, PlanSplit s)
    {
        Bounds b = Geometry.Xform(at, local);
        // Example: extents.x 0.1 gives half 0.14, so a boarded side keeps the plank centre at
        // least 0.14 from it.
        float half = b.extents.x + 0.04f;  // the plank plus its 4 cm wall
        float c = b.center.x;
        // An open side only needs the plank's own half-width; a boarded side also needs the wall.
        float lo = s.Lo + (s.LoBoard ? half : b.extents.x);
        float hi = s.Hi - (s.HiBoard ? half : b.extents.x);
        // A centre within half of a boarded edge is reflected across that edge. With Lo 0, LoBoard
        // and half 0.14, c 0.05 becomes -0.05, which the clamp below raises to 0.14.
        float keep = s.LoBoard && c < s.Lo + half ? 2 * s.Lo - c : s.HiBoard && c > s.Hi - half ? 2 * s.Hi - c : c;
        // The split is narrower than the plank needs, so `at` is left unchanged.
        if (lo > hi)
            return false;
        keep = Mathf.Clamp(keep, lo, hi);
        // Only the X translation moves; rotation and scale stay as they were.
        at.m03 += keep - c;
        return true;
    }
    /// <summary>Smallest half-extent along X of the item as placed in this slot: crop stack k, or the unit's copies when k is negative. Cached; null when unknown.</summary>
    internal float? ExtentIn(string prefab, int unit, int k, bool mirrored)
    {
        // An out-of-range unit gives null without touching the cache.
        if (unit < 0 || unit >= Units.Count)
            return null;
        StoreUnit u = Units[unit];
        // Item size factor from the kind's setting; 1 with no kind or setting.
        float v = Kind?.ItemSize?.Value ?? 1f;
        float least = float.MaxValue;
        (string, int, int, bool, float) key = (prefab, k >= 0 ? -1 - u.Group : unit, k, mirrored, Display && k < 0 ? Settings.DisplaySize.Value : v);
        if (extents.TryGetValue(key, out float? known))
            return known;
        ItemVisual? vis = ItemVisual.Get(prefab);
        // A missing visual is not cached, so the question is asked again once the visual exists.
        if (vis is null)
            return null;
        if (k >= 0)
        {
            CropLayout? l = null;
            if (crops is not null)
                l = crops.TryGetValue(prefab, out CropLayout? own) ? own : crops.TryGetValue("_generic", out CropLayout? generic) ? generic : null;
            if (l is null || k >= l.Stacks.Count)
                return extents[key] = null;
            // The "rootbin" slug measures the item's `Topless` visual.
            ItemVisual look = Slug == "rootbin" ? vis.Topless : vis;
            // Uses the drawn bounds unless they have zero size.
            Bounds b0 = look.Drawn.size == Vector3.zero ? look.Bounds : look.Drawn;
            Vector3 sz = vis.Bounds.size;
            // Without a fixed scale the item is sized so its longest side equals `Longest`:
            // Longest 0.3 over a largest side of 0.6 gives 0.5, then times the size factor. The
            // 0.0001 floor avoids dividing by zero.
            float sc = (l.Scale ?? l.Longest / Mathf.Max(0.0001f, Mathf.Max(sz.x, Mathf.Max(sz.y, sz.z)))) * v;
            // The crate's trim rotation applies only when that group has an entry in `crateTurns`.
            Quaternion trim = crateTurns is not null && u.Group >= 0 && u.Group < crateTurns.Count ? crateTurns[u.Group] : Quaternion.identity;
            foreach ((Vector3 _, Quaternion R) in l.Stacks[k])
                least = Mathf.Min(least, Geometry.Xform(Matrix4x4.TRS(Vector3.zero, trim * (mirrored ? new Quaternion(R.x, -R.y, -R.z, R.w) : R), Vector3.one * sc), b0).extents.x);
        }
        else
        {
            ItemVisual? demo = u.Demo is null ? null : ItemVisual.Get(u.Demo);
            foreach (StoreCopy c in u.Copies)
                least = Mathf.Min(least, Geometry.Xform(Place(u, c, vis, demo, Display, v), vis.Bounds).extents.x);
        }
        // With no stacks or no copies least stays at MaxValue, and null is cached.
        extents[key] = least < float.MaxValue ? least : null;
        return extents[key];
    }
    /// <summary>
    /// Needs a frame mesh, a material (or headless mode), and at least one of units, planks, cells
    /// or forms.
    /// </summary>
    public bool Ready => Frame && (mat || Plugin.Headless) && (Units.Count > 0 || Planks.Count > 0 || Cells is not null || Forms is not null);
    public Material FrameMaterial => mat;
    public Material FrameMat => mat;
    public string[] LoadedFiles => loaded;
    /// <summary>
    /// Looked up afresh in `Kinds.Stores` on every access, matching on both slug and piece.
    /// </summary>
    public Kind? Kind => Kinds.Stores.FirstOrDefault(k => k.Slug == Slug && k.Piece == Piece);
    public bool Display => Kind?.Display ?? false;
    public bool Mirror => Kind?.Mirror ?? false;
    public bool Heap => Kind?.Heap ?? false;
    /// <summary>Plans the groups for the given types at the given points and applies the result; returns what UnitPlan.ByGroup placed.</summary>
    public int[] ByGroup(List<string> types, List<Vector2> at)
    {
        // Points are converted to `V2` and planned against a fresh summary, so the planner never
        // touches the model's own lists until `Apply`.
        int[] placed = UnitPlan.ByGroup(PlanSummary(), types, at.Select(a => new V2(a.x, a.y)).ToList(), out UnitPlan.GroupState state);
        Apply(state);
        return placed;
    }
    /// <summary>The plan as plain data (UnitPlan.Model) for the planner: copies of the model's lists and maps, with the ammo and extent callbacks.</summary>
    internal UnitPlan.Model PlanSummary() => new()
    {
        Title = Title,
        Slug = Slug,
        KindSlug = Kind?.Slug,
        Homes = Kind?.Homes ?? false,
        KindPerBay = Kind?.Filter is { KindPerBay: true },
        Display = Display,
        Mirror = Mirror,
        Heap = Heap,
        Units = Units.Select(u => new UnitPlan.Unit
        {
            Pos = new V3(u.Pos.x, u.Pos.y, u.Pos.z),
            Box = new V3(u.Box.x, u.Box.y, u.Box.z),
            Group = u.Group,
            Kind = u.Kind,
            Item = u.Item,
            Copies = u.Copies.Count,
        }).ToList(),
        Crops = crops?.ToDictionary(kv => kv.Key, kv => kv.Value is null ? null : (int?)kv.Value.Stacks.Count),
        CrateFloors = crateFloors?.Count,
        Liquids = Liquids.Select(l => (l.Group, l.Item)).ToList(),
        Labels = Labels.Select(l => l.Group).ToList(),
        Places = Places.Select(pl => pl.Group).ToList(),
        Panels = Panels.Select(pn => pn.Group).ToList(),
        Bands = Bands.Keys.ToList(),
        Bindings = Bindings.Keys.ToList(),
        ItemFamily = new(ItemFamily, StringComparer.Ordinal),
        FamilyOrder = FamilyOrder.ToList(),
        VesselFamilies = VesselMeshes.Keys.ToList(),
        PriorSplit = new(SplitSide),
        ManyKindBoards = Settings.ManyKindBoards.Value,
        Ammo = AmmoFamily,
        Extent = ExtentIn,
    };
    /// <summary>Copies the planner's result back onto the model: the planned pairs, the dividers and the side splits.</summary>
    internal void Apply(UnitPlan.GroupState state)
    {
        // A null state leaves the earlier plan in place.
        if (state is null)
            return;
        // Each result replaces the previous one rather than merging with it.
        PlannedPairs.Clear();
        foreach (int p in state.PlannedPairs)
            PlannedPairs.Add(p);
        Dividers.Clear();
        // This turn sends the mesh's Z to world up, its Y to world right and its X to world Z.
        Quaternion top = Quaternion.LookRotation(Vector3.up, Vector3.right);
        // Centred at X and the middle of the Y and Z spans. Length is scaled along world Z,
        // thickness along X and width along Y, so a span equal to `Board.PlankLength` gives length
        // scale 1.
        foreach (UnitPlan.Divider p in state.Dividers)
            Dividers.Add(Matrix4x4.TRS(new Vector3(p.X, (p.Y0 + p.Y1) / 2, (p.Z0 + p.Z1) / 2), top, new Vector3((p.Z1 - p.Z0) / Board.PlankLength, p.Thick, (p.Y1 - p.Y0) / Board.PlankWidth)));
        // `PlanSummary` hands these splits back to the planner as `PriorSplit` on the next run.
        SplitSide.Clear();
        foreach (KeyValuePair<int, PlanSplit> sp in state.Split)
            SplitSide[sp.Key] = sp.Value;
    }
    /// <summary>Number of distinct groups in the loaded model for this slug and piece; 0 when none is loaded.</summary>
    public static int BaysOf(string slug, string? piece)
    {
        // Takes the first loaded record with this slug and piece.
        StoreModel? m = all.Values.FirstOrDefault(x => x.Slug == slug && x.Piece == piece);
        if (m is not null)
            return m.Units.Where(u => u.Group >= 0).Select(u => u.Group).Distinct().Count();
        return 0;
    }
    // Recolour every see-through glass material of the frame and the families.
    public void Retint(Color c)
    {
        c.a = Mathf.Max(c.a, 0.04f);  // keep a minimum alpha
        int n = 0;
        // Covers the frame glass first, then every family's glass.
        foreach (GlassPart p in FrameGlass.Concat(FamilyGlass.Values.SelectMany(l => l)))
        {
            // Only see-through materials with a `_Color` property are changed and counted.
            if (p.Mat && Glass.SeeThrough(p.Mat) && p.Mat.HasProperty("_Color"))
            {
                p.Mat.SetColor("_Color", c);
                n++;
            }
        }
        Plugin.Log.LogInfo($"{Title}: glass colour now {c}, {n} material(s)" + (n == 0 ? " (none yet: the model is not loaded, or its glass is opaque)" : "") + ".");
    }
    public static StoreModel Get(string slug, string? piece, string title)
    {
        // Built exactly as in the constructor, so a record is always found under its own `Key`.
        string key = piece is null ? slug : slug + "_" + piece;
        if (!all.TryGetValue(key, out StoreModel? m))
            all[key] = m = new StoreModel(slug, piece, title);
        // The tried flag stops a failed load from being repeated on every later `Get` for this
        // record.
        if (!m.Ready && !m.tried)
        {
            m.tried = true;  // one load attempt per model
            // `Files` gives null when no candidate folder holds all three needed files.
            string[]? files = m.Files();
            if (files is null || !m.Load(files))
                Plugin.Log.LogError($"{title}: model files missing or unreadable in {Base}/{slug}{string.Join(" or ", m.Rounds)}; it stays a plain wood chest (live models retry).");
        }
        return m;
    }
    public static void ReleaseAll()
    {
        foreach (StoreModel m in all.Values)
        {
            // Destroys the material, texture, meshes and ring material, plus every straw shade
            // after the first.
            foreach (UnityEngine.Object b in new UnityEngine.Object[] { m.mat, m.tex, m.Frame, m.Straw, m.StrawRing, m.StrawRingMat }.Concat((m.StrawShades ?? Enumerable.Empty<Material>()).Skip(1)))
            {
                // Unity objects that are null or already destroyed test false and are skipped.
                if (b)
                    UnityEngine.Object.Destroy(b);
            }
            m.DropGlass();
            if (m.Forms is not null)
                foreach (Form f in m.Forms)
                    if (f.Arms) UnityEngine.Object.Destroy(f.Arms);
        }
        // Cleared so the next `Get` builds a new record and loads again.
        all.Clear();
    }
    /// <summary>
    /// Matches on "storehouse_" + `Key`.
    /// </summary>
    public static StoreModel? ForVis(string visName) => all.Values.FirstOrDefault(m => m.VisName == visName);
    public string VisName => "storehouse_" + Key;
    public static string AssetPath(string name) => Path.Combine(Base, name);
    /// <summary>The configured model folder when set, otherwise the assets folder beside the plugin.</summary>
    private static string Base => !string.IsNullOrWhiteSpace(Settings.ModelFolder.Value) ? Settings.ModelFolder.Value.Trim() : Path.Combine(Plugin.Dir, "assets");
    private DateTime stamp, failedStamp; private bool tried;
    (ItemDrop.ItemData, int, int, int, GameObject)[] basisKey;
    int basisWidth;
    Inventory basisInv;
    Placement basis;
    private string loggedRound;
    public PoseTable Table;
    private string[] Rounds
    {
        get
        {
            // Order of round folder suffixes to try, newest first.
            string[] def = Kind?.Rounds ?? new[] { "_r6", "_r5", "_r4", "_r3", "_r2" };  // no kind: the stock order
            string pick = Kind?.Model?.Value;
            // A chosen round goes first and the rest keep their order. A pick of "r3" gives _r3,
            // _r6, _r5, _r4, _r2.
            return string.IsNullOrEmpty(pick) || pick == "newest" ? def : new[] { "_" + pick }.Concat(def.Where(r => r != "_" + pick)).ToArray();
        }
    }
    string[] Files()
    {
        // The pantry's r4 folder is used only when all ten listed files exist. It returns the
        // first three, which are the obj, the atlas and the anchors json.
        if (Slug == "pantry" && Rounds[0] == "_r4")
        {
            string candidate = Path.Combine(Base, "pantry_r4");
            string[] marks = { "Pantry.obj", "pantry_atlas.png", "pantry_anchors.json", "Vessel_jar.obj", "Vessel_glass.obj", "Vessel_board.obj", "Vessel_basket.obj", "Vessel_platter.obj", "Vessel_crock.obj", "Vessel_sack.obj" };
            if (marks.All(name => File.Exists(Path.Combine(candidate, name))))
                return marks.Take(3).Select(name => Path.Combine(candidate, name)).ToArray();
        }
        // Folders are tried in round order, and the first that yields all three files wins.
        foreach (string folder in Rounds.Select(s => Path.Combine(Base, Slug + s)).Where(Directory.Exists))
        {
            string Pick(string pattern, Func<string, bool> ok) =>
                Directory.GetFiles(folder, pattern).Where(x => ok(Path.GetFileName(x))).OrderByDescending(x => new FileInfo(x).Length).FirstOrDefault();
            // The piece name must appear in the file name; band meshes and Straw.obj never count
            // as the frame.
            string obj = Pick("*.obj", n => (Piece is null || n.Contains(Piece)) && !n.EndsWith("_bands.obj", StringComparison.Ordinal) && n != "Straw.obj");
            string png = Pick("*.png", n => n.ToLowerInvariant().Contains("atlas"));  // only atlas files count
            // Prefers a json that is not a layouts, display or pose table file, and falls back to
            // any _layouts file.
            string json = Pick("*.json", n => !n.Contains("_layouts") && !n.Contains("_display") && n != PoseTable.File) ?? Pick("*_layouts.json", n => true);
            if (obj is not null && png is not null && json is not null)
            {
                // Logs only when the chosen folder differs from the last one logged.
                if (loggedRound != folder)  // logged once per folder
                {
                    loggedRound = folder;
                    Plugin.Log.LogInfo($"{Title}: files from {Path.GetFileName(folder)} ({Path.GetFileName(obj)}, {Path.GetFileName(png)}, {Path.GetFileName(json)}).");
                }
                return new[] { obj, png, json };
            }
        }
        return null;
    }
}
