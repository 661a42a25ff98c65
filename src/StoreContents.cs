using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Flags = (UnityEngine.Rendering.ShadowCastingMode Shadows, bool Receive, UnityEngine.Rendering.LightProbeUsage Probes, UnityEngine.Rendering.ReflectionProbeUsage Reflections);

namespace Calsato.Storehouse;

/// <summary>The items inside one store drawn as copies of their models, on the store's visual. Rebuilt when the
/// container's inventory changes or the model's Version moves on (only while the store is within the contents
/// distance), and drawn every frame by <see cref="DrawAll"/>: readable meshes merged per material, the others
/// instanced or drawn per copy.</summary>
internal sealed class StoreContents : MonoBehaviour
{
    private static readonly List<StoreContents> live = new();
    /// <summary>The flags of the model's own parts (dividers, cords, pegs, vessels): cast, receive, blend probes.</summary>
    private static readonly Flags Plain = (ShadowCastingMode.On, true, LightProbeUsage.BlendProbes, ReflectionProbeUsage.BlendProbes);
    /// <summary>See-through parts neither cast nor receive shadows, as on the frame.</summary>
    private static readonly Flags Clear = (ShadowCastingMode.Off, false, LightProbeUsage.BlendProbes, ReflectionProbeUsage.BlendProbes);

    /// <summary>Stored kinds with no display place; 0 when every kind shows.</summary>
    public int UnrepresentedKindCount;
    /// <summary>Stacks held but not drawn (on mannequins: pieces not worn); 0 when all show.</summary>
    public int MoreInStorage;

    private Inventory inv;
    private bool changed = true;
    private int version = -1;
    private int copies;
    private Look near, far;
    private readonly List<Mesh> made = new();

    /// <summary>What a rebuild draws, in the store's space: merged meshes, and per mesh, submesh and material the
    /// copies that cannot be merged.</summary>
    private sealed class Look
    {
        public readonly List<(Mesh Mesh, Material Mat, Flags F)> Merged = new();
        public readonly Dictionary<(Mesh Mesh, int Sub, Material Mat, Flags F), List<Matrix4x4>> Loose = new();
        public long Tris;
    }

    private void OnEnable() => live.Add(this);
    private void OnDisable() => live.Remove(this);

    private void OnDestroy()
    {
        if (inv != null) inv.m_onChanged -= Changed;
        Drop();
    }

    private void Changed() => changed = true;

    /// <summary>Once a frame: rebuilds the stores near the viewer that changed and draws their contents while
    /// Show contents is on.</summary>
    public static void DrawAll()
    {
        // The viewer: the main camera, else the game camera, else the local player.
        Camera cam = Camera.main;
        Transform eye = cam ? cam.transform : GameCamera.instance ? GameCamera.instance.transform : Player.m_localPlayer ? Player.m_localPlayer.transform : null;
        if (!eye) return;
        float reach = Settings.ContentsDistance.Value, farOff = Settings.FarContents.Value;
        bool show = Settings.ShowContents.Value;
        int inRange = 0, inView = 0, copies = 0, draws = 0, instDraws = 0, instCopies = 0;
        long tris = 0;
        foreach (StoreContents c in live)
        {
            float d = Vector3.Distance(c.transform.position, eye.position);
            if (d > reach || !c.Fresh()) continue;
            inRange++;
            // A pivot in front of the camera and near the screen counts as in view; without a camera, every one.
            Vector3 vp = cam ? cam.WorldToViewportPoint(c.transform.position) : new Vector3(0.5f, 0.5f, 1f);
            if (vp.z > 0 && vp.x > -0.5f && vp.x < 1.5f && vp.y > -0.5f && vp.y < 1.5f) inView++;
            if (!show) continue;
            Look look = farOff > 0 && d > farOff ? c.far : c.near;
            copies += c.copies;
            tris += look.Tris;
            c.Draw(look, ref draws, ref instDraws, ref instCopies);
        }
        Perf.Drawn(live.Count, inRange, inView, copies, draws, instDraws, instCopies, tris);
    }

    /// <summary>Rebuilds when the inventory or the model changed; false while there is nothing to show.</summary>
    private bool Fresh()
    {
        StoreModel model = StoreModel.ForVis(name);
        if (inv == null && GetComponentInParent<Container>()?.GetInventory() is Inventory found)
        {
            inv = found;
            inv.m_onChanged += Changed;
        }
        if (model is not { Ready: true } || inv == null) return false;
        if (changed || version != model.Version)
        {
            changed = false;
            version = model.Version;
            long t0 = Stopwatch.GetTimestamp();
            Rebuild(model);
            Perf.Rebuilt(model.Title, (Stopwatch.GetTimestamp() - t0) * 1000d / Stopwatch.Frequency, copies);
        }
        return near != null;
    }

    private void Draw(Look look, ref int draws, ref int instDraws, ref int instCopies)
    {
        Matrix4x4 w = transform.localToWorldMatrix;
        foreach ((Mesh mesh, Material mat, Flags f) in look.Merged)
        {
            Graphics.RenderMesh(Params(mat, f), mesh, 0, w);
            draws++;
        }
        foreach (KeyValuePair<(Mesh Mesh, int Sub, Material Mat, Flags F), List<Matrix4x4>> kv in look.Loose)
        {
            RenderParams rp = Params(kv.Key.Mat, kv.Key.F);
            Matrix4x4[] at = kv.Value.Select(m => w * m).ToArray();
            if (Settings.Instancing.Value && kv.Key.Mat.enableInstancing)
                // At most 1023 copies go in one instanced draw.
                for (int i = 0; i < at.Length; i += 1023)
                {
                    int n = Mathf.Min(1023, at.Length - i);
                    Graphics.RenderMeshInstanced(rp, kv.Key.Mesh, kv.Key.Sub, at, n, i);
                    draws++; instDraws++; instCopies += n;
                }
            else
                foreach (Matrix4x4 m in at) { Graphics.RenderMesh(rp, kv.Key.Mesh, kv.Key.Sub, m); draws++; }
        }
    }

    /// <summary>The part's own flags, with shadows cast only when Contents cast shadows is on and received only
    /// when Contents in the frames shade is.</summary>
    private RenderParams Params(Material mat, Flags f) => new(mat)
    {
        layer = gameObject.layer,
        shadowCastingMode = Settings.ContentsShadows.Value ? f.Shadows : ShadowCastingMode.Off,
        receiveShadows = Settings.ContentsInShade.Value && f.Receive,
        lightProbeUsage = f.Probes,
        reflectionProbeUsage = f.Reflections,
    };

    /// <summary>Works out every copy from the inventory through the model's own planner for its family, then
    /// builds the near and far looks.</summary>
    private void Rebuild(StoreModel model)
    {
        Drop();
        List<ItemDrop.ItemData> items = inv.GetAllItems().Where(it => it?.m_shared != null && it.m_dropPrefab).ToList();
        var placed = new List<(ItemVisual Look, Matrix4x4 At)>();
        var extra = new Dictionary<Material, List<CombineInstance>>();
        UnrepresentedKindCount = MoreInStorage = 0;
        if (model.Forms != null) Worn(model, items, placed);
        else if (model.Equip != null) Equipped(model, items, placed, extra);
        else if (model.Cells != null) Cells(model, items, placed);
        else if (model.Piles != null) Piles(model, items, placed, extra);
        else if (model.Planks.Count > 0) Shelves(model, items, placed);
        else Units(model, items, placed, extra);
        // The other families grow here by the store's Item size, each copy about its own centre; the units grow as
        // they are placed.
        if (model.Forms != null || model.Equip != null || model.Cells != null || model.Piles != null)
            for (int i = 0; i < placed.Count; i++)
                placed[i] = (placed[i].Look, placed[i].At * Matrix4x4.Translate(placed[i].Look.Bounds.center)
                    * Matrix4x4.Scale(Vector3.one * (model.Kind?.ItemSize?.Value ?? 1f)) * Matrix4x4.Translate(-placed[i].Look.Bounds.center));
        copies = placed.Count;
        near = Build(placed, extra, false);
        far = placed.Any(p => p.Look.Far != null) ? Build(placed, extra, true) : near;
    }

    /// <summary>The grouped and plain stores: the rows through UnitPlan, each copy placed by StoreModel.Place, with
    /// crops, dividers, hung bundles, liquids, labels, panels, vessels, bands and bindings from the same plan.</summary>
    private void Units(StoreModel model, List<ItemDrop.ItemData> items, List<(ItemVisual Look, Matrix4x4 At)> placed, Dictionary<Material, List<CombineInstance>> extra)
    {
        List<ItemVisual> looks = items.Select(it => ItemVisual.Get(it.m_dropPrefab)).ToList();
        var input = new UnitPlan.Inputs
        {
            Width = inv.GetWidth(), Height = inv.GetHeight(), MaxTrisPerStack = Settings.MaxTrisPerStack.Value,
            Model = model.PlanSummary(),
            Rows = items.Select(it => new UnitPlan.Row { Kind = it.m_dropPrefab.name, Drop = it.m_dropPrefab.name, Stack = it.m_stack,
                Max = it.m_shared.m_maxStackSize, X = it.m_gridPos.x, Y = it.m_gridPos.y }).ToList(),
            Look = r => looks[r]?.Triangles,
        };
        UnitPlan plan = UnitPlan.Make(input);
        model.Apply(plan.State);
        float grow = model.Kind?.ItemSize?.Value ?? 1f;
        foreach (UnitPlan.Stack s in plan.Stacks)
        {
            int row = plan.Items[s.Item];
            ItemVisual look = looks[row];
            StoreUnit unit = model.Units[s.Unit];
            if (look == null || s.Draw is UnitPlan.Draw.None or UnitPlan.Draw.Undrawn) continue;
            bool split = plan.Split.TryGetValue(s.Unit, out PlanSplit side);
            ItemVisual drawn = plan.Topless ? look.Topless : look;
            var ats = new List<Matrix4x4>();
            if (s.Draw == UnitPlan.Draw.Crop)
            {
                CropLayout l = model.crops[s.Layout];
                int g = unit.Group;
                Quaternion trim = model.crateTurns is { } turns && g < turns.Count ? turns[g] : Quaternion.identity;
                // Fitted as ExtentIn measures it; the second variant is the layout mirrored across x.
                float sc = (l.Scale ?? Scaled(l.Longest, look)) * grow;
                foreach ((Vector3 p, Quaternion r) in l.Stacks[s.K].Take(s.Cap))
                    ats.Add(s.Variant == 1
                        ? Matrix4x4.TRS(model.crateFloors[g] + trim * new Vector3(-p.x, p.y, p.z), trim * new Quaternion(r.x, -r.y, -r.z, r.w), Vector3.one * sc)
                        : Matrix4x4.TRS(model.crateFloors[g] + trim * p, trim * r, Vector3.one * sc));
            }
            else if (!(s.Hang && MeatBundles.Place(s.Unit, items[row], ats, extra)))
            {
                ItemVisual demo = unit.Demo is null ? null : ItemVisual.Get(unit.Demo);
                for (int k = 0; k < s.N && k < unit.Copies.Count; k++)
                    ats.Add(StoreModel.Place(unit, unit.Copies[k], look, demo, model.Display, grow));
            }
            // A bundle hung at its hook is tied with a cord.
            else Cord.Tie(ats.Select(a => Geometry.Xform(a, look.Bounds)).ToList(), extra);
            foreach (Matrix4x4 a in ats)
            {
                Matrix4x4 at = a;
                // A copy in a shared crate stays inside its kind's slice, or is not drawn.
                if (!split || StoreModel.KeepSide(ref at, look.Bounds, side)) placed.Add((drawn, at));
            }
            if (s.Bind && model.Bindings.TryGetValue(s.Unit, out Mesh bound)) Add(extra, model.FrameMat, bound, Matrix4x4.identity);
        }
        if (plan.Dividers && Board.Material)
            foreach (Matrix4x4 d in model.Dividers) Add(extra, Board.Material, Board.PlankMesh, d);
        // Liquids fill from their floor, each layer a slice of the height up to the top.
        foreach ((int i, float from, float depth) in plan.Liquids)
        {
            StoreModel.Liquid q = model.Liquids[i];
            float h = q.TopY - q.Floor.y;
            Add(extra, model.FrameMat, q.Mesh, Matrix4x4.Translate(q.Floor + Vector3.up * (from * h)) * Matrix4x4.Scale(new Vector3(1f, depth, 1f)) * Matrix4x4.Translate(-q.Floor));
        }
        // A label shows its compartment's first item, fitted to the label's length.
        foreach ((int i, int o) in plan.Labels)
            if (looks[plan.Items[o]] is { } look)
            {
                StoreModel.Label lb = model.Labels[i];
                float sc = Scaled(lb.Longest, look);
                placed.Add((look, Matrix4x4.TRS(lb.Pos - lb.Rot * (sc * look.Bounds.center), lb.Rot, Vector3.one * sc)));
            }
        foreach ((int k, int o) in plan.Panels)
            Add(extra, HideTint.For(model.FrameMat, items[plan.Items[o]].m_dropPrefab) ?? model.FrameMat, model.Panels[k].Mesh, Matrix4x4.identity);
        foreach ((int p, string fam) in plan.Places)
        {
            Add(extra, model.FrameMat, model.VesselMeshes[fam], Matrix4x4.Translate(model.Places[p].At));
            if (model.FamilyGlass.TryGetValue(fam, out List<StoreModel.GlassPart> glass))
                foreach (StoreModel.GlassPart gp in glass) Add(extra, gp.Mat, gp.Mesh, Matrix4x4.Translate(model.Places[p].At));
        }
        foreach ((int band, int _) in plan.Bands) Add(extra, model.FrameMat, model.Bands[band], Matrix4x4.identity);
        if (model.StrawRing && model.StrawRingMat && plan.Shown > 0) Add(extra, model.StrawRingMat, model.StrawRing, Matrix4x4.identity);
        UnrepresentedKindCount = plan.Unseen;
        MoreInStorage = items.Count - plan.Stacks.Where(s => s.Draw != UnitPlan.Draw.Undrawn).Select(s => plan.Items[s.Item]).Distinct().Count();
    }

    /// <summary>Shelves: each stack's item packed over the planks of its slot's board.</summary>
    private void Shelves(StoreModel model, List<ItemDrop.ItemData> items, List<(ItemVisual Look, Matrix4x4 At)> placed)
    {
        List<ItemVisual> looks = items.Select(it => ItemVisual.Get(it.m_dropPrefab)).ToList();
        int w = inv.GetWidth();
        List<Matrix4x4?> heap = Packing.Pack(model.Planks, looks,
            Packing.Planks(items.Select(it => it.m_gridPos.y * w + it.m_gridPos.x), w * inv.GetHeight(), model.Planks.Count), Settings.DisplaySize.Value);
        for (int k = 0; k < heap.Count; k++)
            if (heap[k] is { } v && looks[k] != null) placed.Add((looks[k], v));
        List<int> at = heap.Select((h, k) => h != null && looks[k] != null ? 0 : -1).ToList();
        UnrepresentedKindCount = StorageReviewPolicy.UnrepresentedKinds(items.Select(it => it.m_dropPrefab.name).ToList(), at, items.Count);
        MoreInStorage = at.Count(a => a < 0);
    }

    /// <summary>Fletcher's Barrels: the ammo copies each cell is dealt for the amounts held.</summary>
    private void Cells(StoreModel model, List<ItemDrop.ItemData> items, List<(ItemVisual Look, Matrix4x4 At)> placed)
    {
        List<FletcherCells.Copy> deal = model.Cells.Allocate(Stock(items), inv.GetWidth() * inv.GetHeight(), out int unseen);
        foreach (FletcherCells.Copy c in deal)
            if (ItemVisual.Get(c.Item) is { } look) placed.Add((look, Matrix4x4.TRS(c.Pos, c.Rot, look.RootScaleV * c.Scale)));
        UnrepresentedKindCount = unseen;
        MoreInStorage = items.Count(it => deal.All(c => c.Item != it.m_dropPrefab.name));
    }

    /// <summary>The Ossuary: the regions per bay for the held amounts, and where its display file is present the
    /// native pile meshes cut to the triangle budget.</summary>
    private void Piles(StoreModel model, List<ItemDrop.ItemData> items, List<(ItemVisual Look, Matrix4x4 At)> placed, Dictionary<Material, List<CombineInstance>> extra)
    {
        List<FloorPiles.Shown> shown = model.Piles.Select(Stock(items), inv.GetWidth() * inv.GetHeight(), out int unseen);
        if (model.PileLook == null && model.LoadedFiles != null)
        {
            model.PileLook = PileDisplay.Load(Path.GetDirectoryName(model.LoadedFiles[2]), model.Slug, out string why);
            if (why != null) Plugin.Log.LogWarning($"{model.Title}: pile display not used ({why}); the game's item models instead.");
        }
        int[][] faces = model.PileLook?.Faces(shown, model.Piles.FrameTris, out _);
        var builders = new Dictionary<Material, PileDisplay.Builder>();
        for (int i = 0; i < shown.Count; i++)
        {
            FloorPiles.Shown s = shown[i];
            if (ItemVisual.Get(s.Item) is not { } look) continue;
            if (model.PileLook != null && model.PileLook.Meshes.TryGetValue(s.Item, out PileDisplay.KindMesh k)
                && (model.PileLook.GameMaterial(s.Item, k, look) ?? model.FrameMat) is { } mat)
            {
                if (!builders.TryGetValue(mat, out PileDisplay.Builder b)) builders[mat] = b = new PileDisplay.Builder();
                b.Add(k, Matrix4x4.TRS(s.Pos, s.Rot, Vector3.one * (s.Longest / Mathf.Max(0.0001f, k.TemplateLongest))), s.Rot, faces[i]);
                continue;
            }
            float sc = Scaled(s.Longest, look);
            placed.Add((look, Matrix4x4.TRS(s.Pos - s.Rot * (sc * look.Bounds.center), s.Rot, Vector3.one * sc)));
        }
        foreach (KeyValuePair<Material, PileDisplay.Builder> kv in builders)
        {
            Mesh m = kv.Value.Mesh("storehouse_" + model.Key + "_pile");
            made.Add(m);
            Add(extra, kv.Key, m, Matrix4x4.identity);
        }
        UnrepresentedKindCount = unseen;
        MoreInStorage = items.Count(it => shown.All(s => s.Item != it.m_dropPrefab.name));
    }

    /// <summary>Typed equipment stores: each item at the place the model's placement gives it, turned and scaled as
    /// it fits there (the pose table's pose where it has one, with pegs at its contact points).</summary>
    private void Equipped(StoreModel model, List<ItemDrop.ItemData> items, List<(ItemVisual Look, Matrix4x4 At)> placed, Dictionary<Material, List<CombineInstance>> extra)
    {
        int[] slot = model.Basis(inv, items).Final(out Quaternion[] turns, out float[] scales);
        for (int i = 0; i < items.Count; i++)
        {
            if (slot[i] < 0 || ItemVisual.Get(items[i].m_dropPrefab) is not { } look) continue;
            StoreModel.EquipPlace p = model.Equip[slot[i]];
            float s = scales[i];
            Quaternion q = turns[i];
            if (model.Table?.Get(p.Unit, items[i].m_dropPrefab.name) is { Fit: true } row)
            {
                placed.Add((look, Matrix4x4.TRS(row.Pivot, row.Rot, look.RootScaleV * s)));
                if (row.Contacts != null) Holders.Add(model, row.Contacts, extra);
                continue;
            }
            // Stood on the place's floor (or hung from its hook) as Excess measures it, centred on the place across.
            Vector3 d = StoreModel.Turned(q, look.TrueSize) * s;
            float y = p.Bottom?.y ?? (p.HangY is float hang ? hang - p.HangAt * d.y : !p.OnBottom && !p.ExplicitLayer ? p.Pos.y - p.Box.y * 0.5f : p.Pos.y);
            Vector3 centre = q * Vector3.Scale(look.Tight.center, look.RootScaleV * s);
            placed.Add((look, Matrix4x4.TRS(new Vector3(p.Pos.x, y + d.y * 0.5f, p.Pos.z) - centre, q, look.RootScaleV * s)));
        }
        UnrepresentedKindCount = StorageReviewPolicy.UnrepresentedKinds(items.Select(it => it.m_dropPrefab.name).ToList(), slot, items.Count);
        MoreInStorage = slot.Count(x => x < 0);
    }

    /// <summary>Mannequin stores: each figure wears its row's set, baked in the figure's pose and turned to face the
    /// open side (plus Mannequin extra turn); helmets below the figures lie at the spare places.</summary>
    private void Worn(StoreModel model, List<ItemDrop.ItemData> items, List<(ItemVisual Look, Matrix4x4 At)> placed)
    {
        int figures = Mannequins.Figures(model, inv.GetWidth());
        Outfits.Result dressed = Outfits.FromGrid(Mannequins.Pieces(items), figures, model.Spares?.Select(s => s.Slot).ToList() ?? new List<Outfits.Slot>());
        for (int f = 0; f < figures; f++)
        {
            StoreModel.Form form = model.Forms[f];
            Quaternion turn = Quaternion.Euler(0f, Settings.MannequinTurn.Value, 0f) * Quaternion.LookRotation(new Vector3(0f, 0f, form.Facing < 0 ? -1f : 1f))
                * Quaternion.Inverse(Quaternion.LookRotation(MannequinBaker.Forward));
            foreach (KeyValuePair<Outfits.Slot, Outfits.Piece> worn in dressed.Forms[f])
                if (MannequinBaker.Get(items[worn.Value.Index].m_dropPrefab, form.Pose, worn.Key) is { } look)
                    placed.Add((look, Matrix4x4.TRS(form.Pos, turn, Vector3.one)));
        }
        for (int k = 0; k < dressed.Spares.Count; k++)
            if (dressed.Spares[k] is { } spare && ItemVisual.Get(items[spare.Index].m_dropPrefab) is { } look)
                placed.Add((look, Matrix4x4.TRS(model.Spares[k].Pos, model.Spares[k].Rot, look.RootScaleV)));
        MoreInStorage = dressed.Unseen.Count;
    }

    /// <summary>What is held per item, in stacks (a full stack counts 1).</summary>
    private static Dictionary<string, float> Stock(List<ItemDrop.ItemData> items) =>
        items.GroupBy(it => it.m_dropPrefab.name).ToDictionary(g => g.Key, g => g.Sum(it => (float)it.m_stack / Mathf.Max(1, it.m_shared.m_maxStackSize)));

    /// <summary>The scale that gives the item's longest side this length.</summary>
    private static float Scaled(float longest, ItemVisual look) => longest / Mathf.Max(0.0001f, Mathf.Max(look.Bounds.size.x, Mathf.Max(look.Bounds.size.y, look.Bounds.size.z)));

    private static void Add(Dictionary<Material, List<CombineInstance>> groups, Material mat, Mesh mesh, Matrix4x4 at)
    {
        if (!mat || !mesh) return;
        if (!groups.TryGetValue(mat, out List<CombineInstance> list)) groups[mat] = list = new List<CombineInstance>();
        list.Add(new CombineInstance { mesh = mesh, transform = at });
    }

    /// <summary>Readable parts merged into one mesh per material and flags; the rest kept per copy. Far uses each
    /// item's far model where it has one.</summary>
    private Look Build(List<(ItemVisual Look, Matrix4x4 At)> placed, Dictionary<Material, List<CombineInstance>> extra, bool distant)
    {
        var look = new Look();
        var groups = extra.ToDictionary(kv => (kv.Key, Glass.SeeThrough(kv.Key) ? Clear : Plain), kv => kv.Value.ToList());
        foreach ((ItemVisual item, Matrix4x4 at) in placed)
            foreach (ItemVisual.Part part in (distant && item.Far != null ? item.Far : item).Parts)
                for (int j = 0; j < part.Mesh.subMeshCount; j++)
                {
                    // A submesh past the end of the material list reuses the last material.
                    Material mat = part.Mats.Length != 0 ? part.Mats[Mathf.Min(j, part.Mats.Length - 1)] : null;
                    if (!mat) continue;
                    Flags f = (part.Shadows, part.Receive, part.Probes, part.Reflections);
                    if (part.Readable)
                    {
                        if (!groups.TryGetValue((mat, f), out List<CombineInstance> list)) groups[(mat, f)] = list = new List<CombineInstance>();
                        list.Add(new CombineInstance { mesh = part.Mesh, subMeshIndex = j, transform = at * part.M });
                        continue;
                    }
                    if (!look.Loose.TryGetValue((part.Mesh, j, mat, f), out List<Matrix4x4> ats)) look.Loose[(part.Mesh, j, mat, f)] = ats = new List<Matrix4x4>();
                    ats.Add(at * part.M);
                    look.Tris += part.Mesh.GetIndexCount(j) / 3;
                }
        foreach (KeyValuePair<(Material, Flags), List<CombineInstance>> g in groups)
        {
            // 32-bit indices: a merged group of many items can pass 65535 vertices.
            var mesh = new Mesh { name = name + "_" + g.Key.Item1.name, indexFormat = IndexFormat.UInt32 };
            mesh.CombineMeshes(g.Value.ToArray(), true, true);
            made.Add(mesh);
            look.Merged.Add((mesh, g.Key.Item1, g.Key.Item2));
            look.Tris += mesh.GetIndexCount(0) / 3;
        }
        return look;
    }

    /// <summary>Destroys the meshes the last rebuild made.</summary>
    private void Drop()
    {
        foreach (Mesh m in made) if (m) Destroy(m);
        made.Clear();
        near = far = null;
    }
}
