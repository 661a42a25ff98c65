/*
 * Builds a store's visual parts and colliders from its parsed model, and works out how big each
 * item is and where it sits in a unit. Excess and MaxScale decide whether an item fits a place and
 * at what scale. Solve runs a Placement, and Allocate and the cached Basis are built on it.
 * CheckAllForChanges reloads any model whose files changed and refits every store built from it,
 * in the world and in the prefab. Place and Mount turn a unit's copy settings and an item's bounds
 * into the matrix used to draw the item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Calsato.Storehouse;

internal sealed partial class StoreModel
{
    /// <summary>
    /// Registry of models; CheckAllForChanges walks its values.
    /// </summary>
    static readonly Dictionary<string, StoreModel> all = new ();
    static readonly Dictionary<string, string> ammoFamily = new (StringComparer.Ordinal);
    /// <summary>
    /// Matches names ending in _Left_ or _Right_ followed by one of the listed part words, with an
    /// optional .digits suffix, e.g. "x_Left_forearm.002".
    /// </summary>
    static readonly Regex armPart = new ("_(Left|Right)_(upper|forearm|wrist_core|sleeve|wrist_tenon)(\\.\\d+)?$");
    static readonly HashSet<string> Scaled = new (StringComparer.Ordinal);
    internal static readonly HashSet<string> TableCentres = new (StringComparer.Ordinal);

    /// <summary>
    /// How far an item of size <c>d</c> overshoots a place; above zero it
    /// does not fit. <c>own</c> is the item's true size, <c>turn</c> its
    /// rotation, used when the place is sized by an example item.
    /// </summary>
    public static float Excess (EquipPlace p, Vector3 d, Vector3? own, Quaternion? turn = null)
    {
        // y is the item's base height in the place: a fixed bottom, else the hang point minus
        // HangAt of the item's height, else half the box below the centre, else the centre.
        // Example: HangY 1.0, HangAt 0.5, d.y 0.4 gives y 0.8.
        float y;
        if (p.Bottom is Vector3 bottom) y = bottom.y;
        else if (p.HangY is float hang) y = hang - p.HangAt * d.y;
        else if (!p.OnBottom && !p.ExplicitLayer) y = p.Pos.y - p.Box.y * 0.5f;
        else y = p.Pos.y;

        // With a clearance volume, only that volume is checked; Box and Ceiling play no part.
        if (p.Clear is Vector3 clear)
        {
            var room = clear;
            if (ExampleSize (p) is Vector3 example)
            {
                // The place's own example item may exceed the clearance by up to 2 cm per axis;
                // room then grows to hold it, so an item of the example's size still fits.
                var over = Turned (p.Rot, example) - clear;
                if (Mathf.Max (over.x, over.y, over.z) <= 0.02f) room = Vector3.Max (clear, Turned (p.Rot, example));
            }
            // With a fixed ceiling, the overshoot is how far the item's top (y + d.y) rises past
            // it; otherwise it is the height beyond the room.
            float top = p.FixedCeiling is float ceiling ? y + d.y - ceiling : d.y - room.y;
            return Mathf.Max (d.x - room.x, d.z - room.z, top);
        }

        if (own is Vector3 dims)
        {
            // A flat item asked to stand at a height between its thin and long sides is refused
            // outright. Example: dims (0.1, 0.5, 0.8) and d.y 0.5 give infinity, but d.y 0.1 goes
            // on to the checks below.
            var sorted = new[] { dims.x, dims.y, dims.z }.OrderBy (x => x).ToArray ();
            if (sorted[0] <= 0.5f * sorted[1] && d.y > sorted[0] * 1.05f && d.y < sorted[2] * 0.95f)
                return float.PositiveInfinity;
        }

        if (p.ByExample && own is Vector3 real && turn is Quaternion q && ExampleSize (p) is Vector3 ex)
        {
            // The item's real size, turned by its rotation relative to the place, is checked
            // against the example's size with 25% plus 2 cm of slack. Its top must also stay 5 mm
            // under the ceiling.
            var t = Turned (Quaternion.Inverse (p.Rot) * q, real);
            return Mathf.Max (t.x - (ex.x * 1.25f + 0.02f), t.y - (ex.y * 1.25f + 0.02f), t.z - (ex.z * 1.25f + 0.02f),
                y + d.y - (p.Ceiling - 0.005f));
        }

        // Default check against the place box with the same slack. Example: Box.x 0.4 allows 0.52,
        // so d.x 0.6 gives an excess of 0.08.
        return Mathf.Max (d.x - (p.Box.x * 1.25f + 0.02f), d.y - (p.Box.y * 1.25f + 0.02f), d.z - (p.Box.z * 1.25f + 0.02f),
            y + d.y - (p.Ceiling - 0.005f));
    }

    /// <summary>
    /// A fresh solve with keep and scan off; Final hands back the chosen indices together with each
    /// item's turn and scale.
    /// </summary>
    public int[] Allocate (List<ItemDrop.ItemData> items, Func<ItemDrop.ItemData, Quaternion, Vector3?> size,
        out Quaternion[] turns, out float[] scales, List<string> notes = null, Func<ItemDrop.ItemData, int> classOf = null)
        => Solve (items, size, classOf, false, false).Final (out turns, out scales, notes);

    /// <summary>
    /// One whole solve; <see cref="Allocate"/> and <see cref="Basis"/> both go through it.
    /// </summary>
    public Placement Solve (List<ItemDrop.ItemData> items, Func<ItemDrop.ItemData, Quaternion, Vector3?> size,
        Func<ItemDrop.ItemData, int> classOf = null, bool keep = true, bool scan = false)
    {
        // The Placement must be run before its results are read, so callers get it back only after
        // Run.
        var pl = new Placement (this, items, size, classOf, scan);
        pl.Run (keep);
        return pl;
    }

    /// <summary>
    /// The placement of the gear, cached until the inventory, its width,
    /// the model's version or the gear changes.
    /// </summary>
    internal Placement Basis (Inventory inv, List<ItemDrop.ItemData> gear)
    {
        // The cache key holds each gear item with its grid position, quality and drop prefab.
        // Because it is compared in order, reordering the gear also triggers a new solve.
        var key = gear.Select (it => (it, it.m_gridPos.x, it.m_gridPos.y, it.m_quality, it.m_dropPrefab)).ToArray ();
        if (basis != null && basisInv == inv && basisVersion == Version && basisWidth == inv.GetWidth ()
            && key.SequenceEqual (basisKey))
            return basis;
        basis = Solve (gear, EquipFit.TrueSize, g => TypedSlots.ClassOf (this, inv, g));
        basisInv = inv;
        basisVersion = Version;
        basisWidth = inv.GetWidth ();
        basisKey = key;
        return basis;
    }

    private bool AnySize => Slug == "arsenalkit_shield";
    /// <summary>
    /// The listed slug accepts items down to 0.05 scale; every other model uses MinScale.
    /// </summary>
    internal float Floor => AnySize ? 0.05f : MinScale;

    /// <summary>
    /// The class's name when classes exist and the equip has a class index of zero or more;
    /// otherwise the equip's own name.
    /// </summary>
    string ClassName (int k) => Classes != null && Equip[k].Class >= 0 ? Classes[Equip[k].Class].Name : Equip[k].Name;

    /// <summary>
    /// The biggest fit factor a place will say yes to, by binary search
    /// between <c>floor</c> and 1; zero when even <c>floor</c> does not fit.
    /// </summary>
    public static float MaxScale (EquipPlace p, ItemDrop.ItemData it, Func<ItemDrop.ItemData, Quaternion, Vector3?> size, float floor = MinScale)
    {
        // Decide returning null means the item does not fit at scale s; the size is asked at the
        // place's rotation.
        bool fail (float s) => EquipFit.Decide (p, it.m_shared.m_name, size (it, p.Rot), !p.Rotatable, 0f, s, Quaternion.identity, _ => {}) == null;
        float lo = floor;
        // If even the floor fails, nothing fits, and 0 is returned.
        if (fail (lo)) return 0f;
        float hi = 1f;
        // lo always holds a passing scale and hi a failing or untested one. Twelve halvings of
        // [0.5, 1] leave a gap of about 0.00012.
        for (int i = 0; i < 12; i++) // ten thousandths, twelve fits: generous
        {
            var m = (lo + hi) / 2;
            if (fail (m)) hi = m; else lo = m;
        }
        return lo;
    }

    /// <summary>Destroys every glass part's material and mesh, the frame's
    /// and the families' alike.</summary>
    void DropGlass ()
    {
        // Covers the frame's glass and every family's glass list.
        foreach (var g in FrameGlass.Concat (FamilyGlass.Values.SelectMany (l => l)))
        {
            if (g.Mat) Object.Destroy (g.Mat);
            if (g.Mesh) Object.Destroy (g.Mesh);
        }
        // Both lists are emptied once their objects are destroyed, so no list keeps dead
        // references.
        FrameGlass.Clear ();
        FamilyGlass.Clear ();
    }

    void Fail (string[] files, string why)
    {
        // The newest write time among the files identifies this failed attempt.
        var stamp = files.Max (File.GetLastWriteTimeUtc);
        // The same files with the same time failed before, so the warning is not logged again.
        if (failed != null && files.SequenceEqual (failed) && stamp == failedStamp) return;
        failed = files;
        failedStamp = stamp;
        Plugin.Log.LogWarning (Title + ": " + why + "; keeping the previous model.");
    }

    /// <summary>
    /// Reload any model whose files changed on disk.
    /// </summary>
    public static void CheckAllForChanges ()
    {
        // Walks a copy of the values, so the loop does not depend on the dictionary staying
        // unchanged while models reload.
        foreach (var s in all.Values.ToList ())
            s.CheckForChanges ();
    }

    /// <summary>
    /// One model: react to its own files alone, refitting the stores in the
    /// world and the prefabs that use it.
    /// </summary>
    void CheckForChanges ()
    {
        var files = Files ();
        if (files == null) return;
        var stamp = files.Max (File.GetLastWriteTimeUtc);
        // Skips the reload when the file set matches the loaded one and nothing is newer than the
        // last load.
        if (loaded != null && files.SequenceEqual (loaded) && stamp <= this.stamp) return;
        // A set that failed at this same stamp is not retried until a file changes again.
        if (failed != null && files.SequenceEqual (failed) && stamp == failedStamp) return;
        // The old frame mesh is kept until every user has been switched to the new one.
        var oldFrame = Frame;
        if (!Load (files)) return; // a refused edit changes nothing, said once not every tick
        int n = 0;
        // Inactive stores are included; a store is matched by its visual child's name.
        foreach (var c in Object.FindObjectsByType<StoreContents> (FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (c.name == VisName) { Refit (c.transform); n++; }
        // a changed parse rebuilds the prefab's own copy too
        foreach (var k in Kinds.Stores)
            if (k.Slug == Slug && k.Piece == Piece)
            {
                // The prefab's visual is refitted too, so newly placed pieces get the new model.
                var p = PrefabManager.Instance.GetPrefab (k.Prefab);
                var vis = p != null ? p.transform.Find (VisName) : null;
                if (vis != null) Refit (vis);
            }
        // The old frame is destroyed only if Load replaced it, and only after all refits are done.
        if (oldFrame && oldFrame != Frame) Object.Destroy (oldFrame);
        Plugin.Log.LogInfo ($"{Title}: model reloaded, {n} store(s) in the world updated.");
    }

    /// <summary>
    /// The placed box: the frame, grown to cover the top of each plank.
    /// </summary>
    Bounds Box
    {
        get
        {
            // The frame's bounds, stretched up to each plank's top (Y plus Clear) at the plank's
            // Z.
            var b = Frame.bounds;
            foreach (var p in Planks)
                b.Encapsulate (new Vector3 (b.center.x, p.Y + p.Clear, p.Z));
            return b;
        }
    }

    /// <summary>The block's usable size: the placed box across, deep and high.</summary>
    internal float Width => Box.size.x;
    internal float Depth => Box.size.z;
    internal float Height => Box.size.y;

    /// <summary>
    /// One inactive snappoint child per snap the model declares, replacing
    /// the previous set.
    /// </summary>
    void AddKitSnaps (GameObject go)
    {
        // Old kit snaps are detached before Destroy, because Destroy is deferred to the end of the
        // frame. Detached, they are no longer found as children.
        foreach (var t in go.transform.Cast<Transform> ().ToList ())
            if (t.name.StartsWith ("storehouse_kitsnap_", StringComparison.Ordinal))
            {
                t.SetParent (null);
                Object.Destroy (t.gameObject);
            }
        for (int i = 0; i < KitSnaps.Count; i++)
        {
            // Each snap is an inactive child tagged snappoint, on the piece's layer, at the
            // model's local position.
            var sp = new GameObject ($"storehouse_kitsnap_{i}") { tag = "snappoint", layer = go.layer };
            sp.SetActive (false);
            sp.transform.SetParent (go.transform, false);
            sp.transform.localPosition = KitSnaps[i];
        }
    }

    /// <summary>
    /// The bottom corners of the box as snappoints, for a piece that has
    /// no snappoints of its own.
    /// </summary>
    void AddEdgeSnaps (GameObject go)
    {
        foreach (var t in go.transform.Cast<Transform> ().ToList ())
            if (t.name.StartsWith ("storehouse_edgesnap_", StringComparison.Ordinal))
            {
                t.SetParent (null);
                Object.Destroy (t.gameObject);
            }
        // Any remaining snappoint child stops this, including kit snaps just added by BuildPiece.
        // So edge snaps appear only when the model declares none.
        if (go.transform.Cast<Transform> ().Any (t => t.CompareTag ("snappoint"))) return;
        var b = Box;
        int n = 0;
        // Four snaps, numbered 0 to 3, at the bottom corners of the box.
        foreach (var x in new[] { b.min.x, b.max.x })
            foreach (var z in new[] { b.min.z, b.max.z })
            {
                var sp = new GameObject ($"storehouse_edgesnap_{n++}") { tag = "snappoint", layer = go.layer };
                sp.SetActive (false);
                sp.transform.SetParent (go.transform, false);
                sp.transform.localPosition = new Vector3 (x, b.min.y, z);
            }
    }

    void Refit (Transform vis)
    {
        // The frame child keeps its object; only its mesh is swapped.
        var f = vis.Find ("frame")?.GetComponent<MeshFilter> ();
        if (f != null) f.sharedMesh = Frame;
        // The glass, arms and straw children are removed here and rebuilt from the current model
        // below.
        foreach (var part in vis.Cast<Transform> ().ToList ())
            if (part.name.StartsWith ("glass", StringComparison.Ordinal) || part.name.StartsWith ("arms", StringComparison.Ordinal)
                || part.name == "straw")
            {
                part.SetParent (null);
                Object.Destroy (part.gameObject);
            }
        AddGlass (vis);
        AddArms (vis);
        AddStraw (vis);
        var piece = vis.parent;
        // Colliders and snaps are refitted only on a piece that has no SkinState.
        if (piece && piece.GetComponent<Piece> ()
            && !piece.GetComponent<SkinState> ())
        {
            var b = Box;
            Geometry.FitColliders (piece.gameObject, b, piece.name, false, false);
            Geometry.SolidFrame (piece.gameObject, vis, piece.name, false);
            var straw = vis.Find ("straw");
            if (straw != null) // no mesh collider on the straw
            {
                var col = straw.GetComponent<MeshCollider> ();
                // DestroyImmediate removes the collider at once rather than at the end of the
                // frame.
                if (col != null) Object.DestroyImmediate (col);
            }
            AddKitSnaps (piece.gameObject);
            Kitbash.Resnap (piece.gameObject, b);
        }
        var lod = vis.GetComponent<LODGroup> ();
        // The LOD group is rebuilt over all renderers, inactive ones included, so the new parts
        // are culled with the rest. Culling happens below 3% of screen height.
        if (lod != null)
        {
            lod.SetLODs (new[] { new LOD (0.03f, vis.GetComponentsInChildren<Renderer> (true)) });
            lod.RecalculateBounds ();
        }
    }

    /// <summary>
    /// Build the store piece from the model: the frame, glass, arms and
    /// straw under one visual, then the piece's colliders and snappoints.
    /// </summary>
    public void BuildPiece (GameObject go, bool quiet = false)
    {
        // Without a model the piece is left untouched; unless quiet, the failure is logged and
        // recorded.
        if (!Ready)
        {
            if (!quiet) { Plugin.Log.LogError (Title + ": no model; the piece stays a plain wood chest."); Plugin.Failures.Add (Title + " model"); }
            return;
        }
        var vis = Kitbash.Strip (go, VisName);
        Part (vis, "frame", Frame);
        AddGlass (vis);
        AddArms (vis);
        AddStraw (vis);
        if (!Plugin.Headless)
            vis.gameObject.AddComponent<StoreContents> ();
        // These slugs are passed to Finish as walled.
        bool walled = Slug is "bunker" or "larder" or "coopersrowstack" or "metalrack" or "metalrackhalf"
            or "metalracklow" or "metalracklowhalf" or "metalpallet" or "meadrack";
        Kitbash.Finish (go, vis, Box, WearNTear.MaterialType.Wood, 1000f, quiet, walled);
        // The straw gets no mesh collider here either, as in Refit.
        var straw = vis.Find ("straw");
        if (straw != null)
        {
            var col = straw.GetComponent<MeshCollider> ();
            if (col != null) Object.DestroyImmediate (col);
        }
        // Kit snaps must be added before edge snaps, which hold back when any snappoint exists.
        AddKitSnaps (go);
        AddEdgeSnaps (go);
        if (!quiet)
            Plugin.Log.LogInfo ($"{Title}: piece built, frame {Frame.bounds.size:F2} m, " +
                (Planks.Count > 0 ? $"{Planks.Count} plank(s)." : $"{Units.Count} units."));
    }

    /// <summary>
    /// The skin of a built store: the model's parts under one LOD group.
    /// </summary>
    public GameObject BuildSkin (Transform root)
    {
        if (!Ready) return null;
        // A new visual on the root's layer; unlike BuildPiece, no colliders or snaps are made.
        var vis = new GameObject (VisName) { layer = root.gameObject.layer }.transform;
        vis.SetParent (root, false);
        Part (vis, "frame", Frame);
        AddGlass (vis);
        AddArms (vis);
        AddStraw (vis);
        var lod = vis.gameObject.AddComponent<LODGroup> ();
        lod.SetLODs (new[] { new LOD (0.03f, vis.GetComponentsInChildren<Renderer> (true)) });
        lod.RecalculateBounds ();
        if (!Plugin.Headless)
            vis.gameObject.AddComponent<StoreContents> ();
        return vis.gameObject;
    }

    void Part (Transform parent, string name, Mesh mesh, Material material = null)
    {
        var o = new GameObject (name) { layer = parent.gameObject.layer };
        o.transform.SetParent (parent, false);
        o.AddComponent<MeshFilter> ().sharedMesh = mesh;
        var r = o.AddComponent<MeshRenderer> ();
        // Falls back to the model's shared material when none is given.
        r.sharedMaterial = material ? material : mat;
        // see-through parts neither cast nor receive shadows
        if (Glass.SeeThrough (r.sharedMaterial))
        {
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
        }
    }

    void AddGlass (Transform vis)
    {
        // Each frame glass part becomes a child named glass plus its index.
        for (int g = 0; g < FrameGlass.Count; g++)
            Part (vis, "glass" + g, FrameGlass[g].Mesh, FrameGlass[g].Mat);
    }

    void AddArms (Transform vis)
    {
        // Forms without an arms mesh are skipped, so arms indices can have gaps.
        if (Forms != null)
            for (int f = 0; f < Forms.Count; f++)
                if (Forms[f].Arms)
                    Part (vis, "arms" + f, Forms[f].Arms);
    }

    void AddStraw (Transform vis)
    {
        if (!Straw) return;
        Part (vis, "straw", Straw);
        // Straw shades replace the single material with the whole material list.
        if (StrawShades != null)
        {
            var r = vis.Find ("straw")?.GetComponent<MeshRenderer> ();
            if (r != null) r.sharedMaterials = StrawShades;
        }
    }

    /// <summary>
    /// An item's transform in a unit: a rotation and a uniform scale,
    /// placed relative to the unit's position and rotation.
    /// </summary>
    public static Matrix4x4 Place (StoreUnit u, StoreCopy c, ItemVisual item, ItemVisual demo, bool display = false, float grow = 1f)
    {
        if (item.Mounted) return Mount (u, c, item);
        var size = item.Bounds.size;
        // Basis aligns the item's long axis, then applies any extra rotation the unit lists for
        // this prefab.
        var basis = Aligned (c, size);
        if (u.ItemRot != null && item.PrefabName != null && u.ItemRot.TryGetValue (item.PrefabName, out var extra))
            basis *= extra;
        var turn = c.Rot * basis;
        // The fit box is the item's size under either the full turn or the basis alone, as
        // FitAfterRotation says.
        var after = Turned (c.FitAfterRotation ? turn : basis, size);
        // Longest scales the longest side to c.Longest: 0.5 over size (0.2, 1.0, 0.1) gives 0.5.
        // Volume gives the item Scale cubed times the demo's volume, or plain Scale without a
        // demo. The default uses the tightest ratio of FitBox to the turned size.
        float s = c.Fit switch
        {
            Fit.Longest => c.Longest / Mathf.Max (1e-4f, Mathf.Max (size.x, Mathf.Max (size.y, size.z))),
            Fit.Volume => Mathf.Pow (c.Scale * c.Scale * c.Scale
                * (demo != null ? Mathf.Max (1e-6f, demo.Bounds.size.x * demo.Bounds.size.y * demo.Bounds.size.z) : Mathf.Max (1e-6f, size.x * size.y * size.z))
                / Mathf.Max (1e-6f, size.x * size.y * size.z), 1f / 3),
            _ => Mathf.Min (c.FitBox.x / Mathf.Max (1e-4f, after.x), Mathf.Min (c.FitBox.y / Mathf.Max (1e-4f, after.y), c.FitBox.z / Mathf.Max (1e-4f, after.z))),
        };
        // Display items may grow 15% but are capped at the display size times the root scale.
        if (display) s = Mathf.Min (Settings.DisplaySize.Value * item.RootScale, s * 1.15f);
        else s *= grow;
        // The per-prefab trophy shrink applies in every mode.
        if (item.PrefabName != null && Settings.TrophyScale.TryGetValue (item.PrefabName, out var shrink))
            s *= shrink.Value;
        var off = c.Offset;
        // Arrows and bolts drop the copy's vertical offset.
        if (u.Kind is "arrow" or "bolt") off.y = 0;
        // Bottom lifts the item by half its scaled height, so its base rests at the offset; Back
        // and Pitch push it back and stack it the same way.
        if (c.Bottom) off.y += s * after.y * 0.5f;
        if (c.Back) off.z += BackDepth (item, turn, s) ?? s * after.z * 0.5f;
        if (c.Pitch > 0) off.y += c.Layer * c.Pitch * s * after.y;
        // Subtracting the turned, scaled bounds centre puts the bounds centre, not the pivot, at
        // the offset.
        var delivered = off - turn * (s * item.Bounds.center);
        return Matrix4x4.TRS (u.Pos + u.Rot * delivered, u.Rot * turn, new Vector3 (s, s, s));
    }

    /// <summary>The depth from the item's centre to its nearest point along
    /// -Z under the turn, scaled. Null when the item has no points.</summary>
    static float? BackDepth (ItemVisual item, Quaternion r, float s)
    {
        var verts = item.Points ();
        if (verts == null || verts.Length == 0) return null;
        var rs = item.RootScaleV;
        float front = float.PositiveInfinity;
        foreach (var v0 in verts)
        {
            // Points are divided by the root scale per axis, guarded against zero, then centred on
            // the bounds.
            var v = new Vector3 (v0.x / Mathf.Max (1e-6f, rs.x), v0.y / Mathf.Max (1e-6f, rs.y), v0.z / Mathf.Max (1e-6f, rs.z))
                - item.Bounds.center;
            front = Mathf.Min (front, (r * v).z);
        }
        // Minus the lowest Z gives the distance from the centre to the item's back face.
        return -front * s;
    }

    /// <summary>A mounted item: the copy's rotation and offset, scaled to
    /// fit the copy's box.</summary>
    static Matrix4x4 Mount (StoreUnit u, StoreCopy c, ItemVisual item)
    {
        var a = Turned (c.Rot, item.Bounds.size);
        // Mounted items keep the copy's rotation and offset as they are; only the scale is fitted,
        // by the tightest axis ratio.
        float f = Mathf.Min (c.FitBox.x / Mathf.Max (1e-4f, a.x), Mathf.Min (c.FitBox.y / Mathf.Max (1e-4f, a.y), c.FitBox.z / Mathf.Max (1e-4f, a.z)));
        if (item.PrefabName != null && Settings.TrophyScale.TryGetValue (item.PrefabName, out var shrink))
            f *= shrink.Value;
        return Matrix4x4.TRS (u.Pos + u.Rot * c.Offset, u.Rot * c.Rot, new Vector3 (f, f, f));
    }

    /// <summary>The turn that makes the model's long axis run true: by yaw,
    /// onto X, or onto the copy's long and thin directions.</summary>
    static Quaternion Aligned (StoreCopy c, Vector3 size)
    {
        switch (c.Align)
        {
            case Align.LongYaw:
                // LongYaw turns 90 degrees about Y when the item is longer along Z than along X.
                return size.z > size.x ? Quaternion.Euler (0, 90, 0) : Quaternion.identity;
            case Align.LongX:
                // LongX maps the longest axis onto -X.
                var from = ArgMax (size) switch { 0 => Vector3.left, 1 => Vector3.up, _ => Vector3.back };
                return Quaternion.FromToRotation (from, Vector3.left);
            case Align.Axes:
                int lmax = ArgMax (size), lmin = ArgMin (size);
                // For a cube, max and min land on the same axis, so the next axis is taken as the
                // thin one.
                if (lmin == lmax) lmin = (lmax + 1) % 3;
                var longW = c.LongTo.normalized;
                // The thin direction is made perpendicular to the long direction; if either
                // becomes near zero, the identity is returned.
                var thinW = Vector3.ProjectOnPlane (c.ThinTo, longW).normalized;
                if (longW.sqrMagnitude < 0.5f || thinW.sqrMagnitude < 0.5f) return Quaternion.identity;
                // Maps the item's thin axis to thinW and its long axis to longW.
                return Quaternion.LookRotation (thinW, longW) * Quaternion.Inverse (Quaternion.LookRotation (Axis (lmin), Axis (lmax)));
            default:
                return Quaternion.identity;
        }
    }

    /// <summary>The axis-aligned size of a box of the given size under a rotation.</summary>
    internal static Vector3 Turned (Quaternion q, Vector3 size)
    {
        // Absolute rotation entries times the size give the enclosing box. A 90-degree yaw turns
        // (1, 2, 3) into (3, 2, 1); a 45-degree yaw gives (1, 0, 1) an x of about 1.414.
        var m = Matrix4x4.Rotate (q);
        return new Vector3 (
            Mathf.Abs (m.m00) * size.x + Mathf.Abs (m.m01) * size.y + Mathf.Abs (m.m02) * size.z,
            Mathf.Abs (m.m10) * size.x + Mathf.Abs (m.m11) * size.y + Mathf.Abs (m.m12) * size.z,
            Mathf.Abs (m.m20) * size.x + Mathf.Abs (m.m21) * size.y + Mathf.Abs (m.m22) * size.z);
    }

    /// <summary>
    /// Ties go to x, then y.
    /// </summary>
    static int ArgMax (Vector3 v) => v.x >= v.y && v.x >= v.z ? 0 : v.y >= v.z ? 1 : 2;
    static int ArgMin (Vector3 v) => v.x <= v.y && v.x <= v.z ? 0 : v.y <= v.z ? 1 : 2;
    static Vector3 Axis (int i) => i == 1 ? Vector3.up : i == 0 ? Vector3.right : Vector3.forward;

    internal static Vector3 ToVector (object o)
    {
        // Throws if the value is not a list of at least three numbers.
        var l = (List<object>) o;
        return new Vector3 (Convert.ToSingle (l[0]), Convert.ToSingle (l[1]), Convert.ToSingle (l[2]));
    }

    internal static Vector3? FindVector (Dictionary<string, object> d, string k)
    {
        // Null when the key is missing, is not a list, or has fewer than three entries.
        if (d.TryGetValue (k, out var v) && v is List<object> l && l.Count >= 3)
            return new Vector3 (Convert.ToSingle (l[0]), Convert.ToSingle (l[1]), Convert.ToSingle (l[2]));
        return null;
    }
}
