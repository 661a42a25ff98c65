using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace Calsato.Storehouse
{
    internal static class DevFill
    {
        private const bool Cheat = true;

        // storehouse_fill [n] [items...]
        //   fill the store you look at, or the nearest one within
        //   6 m of you, with what it takes, n stacks of each kind,
        //   default 2
        public static void Register()
        {
            new Terminal.ConsoleCommand("storehouse_fill",
                "[n|full] [items...] fills the store you look at with what it takes",
                Fill, Cheat);
            new Terminal.ConsoleCommand("storehouse_coverage",
                "writes BepInEx/storehouse-coverage.md: every player item, its type, which stores take it",
                Coverage, Cheat);
        }

        /// <summary>
        /// Picks the store in this order: the free-fly camera ray, then the hovered object, then
        /// the nearest store within 6 m, compared as squared distance against 36. Returns null with
        /// no local player or no match.
        /// </summary>
        internal static Container Target()
        {
            // Only stores whose name token has this prefix count; a null name is rejected before
            // the ordinal prefix test.
            bool Ours(Container c) => c && c.m_name != null && c.m_name.StartsWith("$piece_storehouse", StringComparison.Ordinal);

            var player = Player.m_localPlayer;
            if (!player) return null;

            // free camera: the store the camera looks at, the nearest hit
            // first, the Container found from the hit collider upwards
            if (GameCamera.InFreeFly() && GameCamera.instance)
            {
                var camT = GameCamera.instance.transform;
                // RaycastAll gives hits in no set order, hence the sort by distance. Non-store
                // hits are skipped rather than blocking the ray, trigger colliders are ignored,
                // and every layer is tested up to 50 m.
                var camStore = Physics.RaycastAll(camT.position, camT.forward, 50f, ~0, QueryTriggerInteraction.Ignore)
                    .OrderBy(h => h.distance)
                    .Select(h => h.collider.GetComponentInParent<Container>())
                    .FirstOrDefault(Ours);
                if (camStore) return camStore;
            }

            // look at it
            var hoverObject = player.GetHoverObject();
            var hover = hoverObject ? hoverObject.GetComponentInParent<Container>() : null;
            if (Ours(hover)) return hover;

            // else the closest one within 6 m
            return UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
                .Where(Ours)
                .Select(c => (c, d: (c.transform.position - player.transform.position).sqrMagnitude))
                .Where(x => x.d < 6f * 6f)
                .OrderBy(x => x.d)
                .Select(x => x.c)
                .FirstOrDefault();
        }

        // a prefab's item as a full stack, with the drop reference the
        // game wants on a hand-made stack
        internal static ItemDrop.ItemData Stack(GameObject prefab)
        {
            // The stack size and drop prefab are set on the clone, not on the prefab's own item
            // data.
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            // A max stack size of zero or less still gives a stack of one.
            item.m_stack = Mathf.Max(1, item.m_shared.m_maxStackSize);
            return item;
        }

        /// <summary>
        /// Arguments in any order: "full" anywhere, any integer sets n clamped to 1..100 (the last
        /// one wins, so 500 gives 100), anything else is an item name.
        /// </summary>
        private static void Fill(Terminal.ConsoleEventArgs args)
        {
            var c = Target();
            var db = ObjectDB.instance;
            if (!c || !db)
            {
                args.Context.AddString("Storehouse: look at a store, or stand within 6 m of one.");
                return;
            }
            var inv = c.GetInventory();
            var filter = Filter.For(inv);
            int n = 2;
            // "full" fills to every free slot
            var full = false;
            var names = new List<string>();
            foreach (var a in args.Args.Skip(1))
            {
                if (a.Equals("full", StringComparison.OrdinalIgnoreCase)) full = true;
                else if (int.TryParse(a, out var v)) n = Mathf.Clamp(v, 1, 100);
                else names.Add(a);
            }
            var stacks = new List<GameObject>();
            var left = new List<string>(); // what the piece takes but no slot here shows
            // Without names, Takes picks the kinds and fills left with what the model can't show.
            // With names, left stays empty, and unknown names or prefabs without an ItemDrop are
            // dropped without a message.
            if (names.Count == 0) stacks = Takes(c, out left);
            else
            {
                foreach (var name in names)
                {
                    var prefab = db.GetItemPrefab(name);
                    if (prefab && prefab.GetComponent<ItemDrop>() != null) stacks.Add(prefab);
                }
            }
            if (stacks.Count == 0)
            {
                // Takes returns nothing when the store has no filter, which is why this message
                // asks for names.
                args.Context.AddString("Storehouse: no items to add (this store takes anything: name them, e.g. storehouse_fill 2 Coins Ruby).");
                return;
            }
            // A trophy hall gets the one-per-slot wall fill only when no names are given; named
            // items go through the ordinary fill.
            if (names.Count == 0 && (Kinds.ByToken(c.m_name)?.Slug ?? "").StartsWith("trophyhall", StringComparison.Ordinal))
            {
                FillWall(args, c, stacks);
                return;
            }
            // own it, else the owner's copy overwrites the changes
            c.GetComponent<ZNetView>()?.ClaimOwnership();
            int added = 0;
            var refused = new HashSet<string>(StringComparer.Ordinal);
            // Each round adds at most one stack per kind, so n = 2 with 3 kinds gives up to 6
            // stacks. "full" ignores n and runs until no slot is free or a round adds nothing.
            for (int round = 0; (full || round < n) && inv.HaveEmptySlot(); round++)
            {
                int before = added;
                foreach (var prefab in stacks)
                {
                    if (!inv.HaveEmptySlot()) break;
                    var fresh = Stack(prefab);
                    // A kind refused in any round stays in refused, and the summary leaves it out
                    // of the kind count and the list.
                    if (filter != null && !filter.AllowsIn(inv, fresh, out _)) { refused.Add(prefab.name); continue; }
                    // Only a stack the inventory accepted is counted.
                    if (inv.AddItem(fresh)) added++;
                }
                if (added == before) break; // nothing wanted more, stop rather than spin
            }
            if (Mannequins.Is(Kinds.ByToken(c.m_name))) Mannequins.Sorted(c);
            var line = $"Storehouse: {added} stack(s) of {stacks.Count - refused.Count} kind(s) into {Localization.instance.Localize(c.m_name)} ({inv.GetAllItems().Count}/{inv.GetWidth() * inv.GetHeight()} slots): {string.Join(", ", stacks.Where(k => !refused.Contains(k.name)).Select(k => k.name))}"
                + (refused.Count > 0 ? $"; no bay left for {string.Join(", ", refused)}" : "")
                + (left.Count > 0 ? $"; left out, no place in this model: {string.Join(", ", left)}" : "");
            args.Context.AddString(line);
            Plugin.Log.LogInfo(line);
        }

        // one per trophy, in the Settings.TrophyKinds order, up to the
        // wall's slots
        private static void FillWall(Terminal.ConsoleEventArgs args, Container c, List<GameObject> kinds)
        {
            var inv = c.GetInventory();
            int width = inv.GetWidth();
            int capacity = width * inv.GetHeight();
            int added = 0;
            // Trophies listed in Settings.TrophyKinds come first, in that order; unlisted ones
            // follow in ordinal name order.
            var order = kinds.OrderBy(p => { var i = Array.IndexOf(Settings.TrophyKinds, p.name); return i < 0 ? int.MaxValue : i; }).ThenBy(p => p.name, StringComparer.Ordinal).ToList();
            var had = new HashSet<string>(inv.GetAllItems().Where(x => x?.m_dropPrefab).Select(x => x.m_dropPrefab.name), StringComparer.Ordinal);
            var skipped = new List<string>();
            // own it, the trophies go in by slot positions, one each
            c.GetComponent<ZNetView>()?.ClaimOwnership();
            // Only the first capacity kinds are tried; the rest go in the "no slot left" note.
            for (int i = 0; i < order.Count && i < capacity; i++)
            {
                var prefab = order[i];
                // Slot i fills row by row: with width 5, i = 7 lands at (2, 1). A skipped kind
                // still uses up its position, so later trophies keep their places.
                var at = new Vector2i(i % width, i / width);
                if (had.Contains(prefab.name) || inv.GetItemAt(at.x, at.y) != null) { skipped.Add(prefab.name); continue; } // not two of the same trophy, no slot taken twice
                var fresh = Stack(prefab);
                // One trophy per slot, whatever the item's max stack.
                fresh.m_stack = 1;
                if (inv.AddItem(fresh, at)) added++;
            }
            var line = $"Storehouse: {added} trophies into {Localization.instance.Localize(c.m_name)}, one each, in the Trophy sizes order" + (skipped.Count > 0 ? $"; skipped (already there or slot taken): {string.Join(", ", skipped)}" : "")
                + (order.Count > capacity ? $"; no slot left for {string.Join(", ", order.Skip(capacity).Select(p => p.name))}" : "");
            args.Context.AddString(line);
            Plugin.Log.LogInfo(line);
        }

        // every item the store's filter allows, skipping the mock
        // prefabs, one of each type first
        internal static List<GameObject> Takes(Container c, out List<string> unshowable) => Takes(c.GetInventory(), out unshowable);

        internal static List<GameObject> Takes(Inventory inv, out List<string> unshowable)
        {
            unshowable = new List<string>();
            var filter = Filter.For(inv);
            var db = ObjectDB.instance;
            if (filter == null || db == null) return new List<GameObject>();
            // Each prefab is tested as a full stack. Duplicate prefab names keep the first, and
            // the list is sorted by name before the type interleave below.
            var eligible = db.m_items.Where(p => p && !p.name.StartsWith("JVLmock", StringComparison.Ordinal) && p.GetComponent<ItemDrop>()?.m_itemData?.m_shared != null && filter.Allows(Stack(p))).GroupBy(p => p.name).Select(g => g.First()).OrderBy(p => p.name).ToList();
            // a store whose model is ready keeps only what that model can
            // show, the rest is reported as unshowable
            var kind = Kinds.ByToken(inv.GetName());
            if (kind?.Slug != null)
            {
                var model = StoreModel.Get(kind.Slug, kind.Piece, kind.Title);
                // Only a ready model narrows the list; otherwise every eligible item stays and
                // unshowable is empty.
                if (model != null && model.Ready)
                {
                    var notShowable = eligible.Where(p => !Showable(model, p)).Select(p => p.name).ToList();
                    unshowable = notShowable;
                    eligible = eligible.Where(p => !notShowable.Contains(p.name)).ToList();
                }
            }
            // one stack of each type present, not arbitrary first ones:
            // a fill is what a store holds, and a store holds a weapon
            // next to its ammo, not a mace and a dozen torches
            return eligible.Select(p => (p, t: p.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType.ToString()))
                .GroupBy(x => x.t).SelectMany((g) =>
                {
                    // The counter lives inside the per-group lambda, so it numbers items within
                    // their type only. Sorting by it interleaves the types: Ammo X and Y with
                    // weapon A give X, A, Y.
                    int n = 0;
                    return g.Select(x => (x.p, n: n++, x.t));
                })
                .OrderBy(x => x.n).ThenBy(x => x.t, StringComparer.Ordinal).Select(x => x.p).ToList();
        }

        // whether the store's model can show the item: a mannequin by its
        // slot, equipment by a free place, cells by their count, grouped
        // units by their group
        private static bool Showable(StoreModel m, GameObject prefab)
        {
            var it = Stack(prefab);
            // Checks run in order: forms, equipment grid, cells, grouped units. A model with none
            // of these shows anything.
            if (m.Forms != null) return MannequinBaker.Wearable(prefab) && new Outfits.Piece { Type = it.m_shared.m_itemType.ToString() }.Slot != Outfits.Slot.None;
            // One item alone; index 0 at or above zero means the grid found it a place. An item
            // without an ItemVisual gets no size.
            if (m.Equip != null) return m.Allocate(new List<ItemDrop.ItemData> { it }, (x, turn) => { var v = ItemVisual.Get(x.m_dropPrefab); return v == null ? (Vector3?)null : StoreModel.Turned(turn, v.TrueSize); }, null)[0] >= 0;
            if (m.Cells != null) return m.Cells.Allocate(new Dictionary<string, float> { [prefab.name] = 1f }, 1, out _).Count > 0;
            // A null result from ByGroup counts as showable.
            if (m.Units.Count > 0 && m.Units[0].Group >= 0) { var g = m.ByGroup(new List<string> { prefab.name }, new List<Vector2> { new Vector2(0.5f, 0.5f) }); return g == null || g[0] >= 0; }
            return true;
        }

        // every item a player can hold, the stores that take it and
        // whether their models have a place for it, written as a table
        private static void Coverage(Terminal.ConsoleEventArgs args)
        {
            var db = ObjectDB.instance;
            if (!db) return;
            var rows = new System.Text.StringBuilder("| Item | Name | Type | Stores that take it | Shown in |\n|---|---|---|---|---|\n");
            int uncovered = 0, counted = 0;
            foreach (var prefab in db.m_items.Where(p => p && p.GetComponent<ItemDrop>()?.m_itemData?.m_shared != null).GroupBy(p => p.name).Select(g => g.First()).OrderBy(p => p.name))
            {
                var item = Stack(prefab);
                // Only items EquipRules.Players passes are counted or listed.
                if (!EquipRules.Players(item)) continue; // what no player holds
                counted++;
                var takers = Kinds.All.Where(k => k.Filter != null && k.Filter.Allows(item)).ToList();
                if (takers.Count == 0) uncovered++;
                // whether the store's model has a place for it
                var fits = new List<string>();
                foreach (var k in takers)
                {
                    // Model key: "storehouse_" + slug, plus "_" + piece when the kind has one.
                    var m = StoreModel.ForVis("storehouse_" + (k.Piece == null ? k.Slug : k.Slug + "_" + k.Piece));
                    // Takers whose model has no equipment grid are left out of the "Shown in"
                    // column.
                    if (m?.Equip != null) // equipment: the same grid the store lands into, a model too short for the height is said so
                    {
                        var at = m.Allocate(new List<ItemDrop.ItemData> { item }, (x, turn) => { var v = ItemVisual.Get(x.m_dropPrefab); return v == null ? (Vector3?)null : StoreModel.Turned(turn, v.TrueSize); }, null);
                        fits.Add(k.Title + (at[0] >= 0 ? "" : " (no place fits)"));
                    }
                }
                rows.Append($"| {prefab.name} | {Localization.instance.Localize(item.m_shared.m_name)} | {item.m_shared.m_itemType} | {string.Join(", ", takers.Select(k => k.Title))} | {string.Join(", ", fits)} |\n");
            }
            var path = Path.Combine(Paths.BepInExRootPath, "storehouse-coverage.md");
            // the version names which build wrote it
            File.WriteAllText(path, $"# Storehouse coverage ({Plugin.Version}, {DateTime.Now:yyyy-MM-dd HH:mm})\n\n{counted} player items, {uncovered} taken by no store.\n\n" + rows);
            args.Context.AddString($"Storehouse: coverage of {counted} items written to {path} ({uncovered} without a store).");
        }
    }

    // The hide material for the wall panels: a copy of the frame
    // material, tinted to the item's own colour and made matte, so the
    // frame keeps its look. Created on first use and kept for the run.
    internal static class HideTint
    {
        /// <summary>
        /// Keyed by frame material and item name, so two items with the same prefab name share one
        /// tint.
        /// </summary>
        private static readonly Dictionary<(Material frame, string item), Material> made = new Dictionary<(Material frame, string item), Material>();

        // one hide material per (frame, item), cached for the run: same
        // trophy on two walls shares it, each trophy colours its own
        public static Material For(Material frame, GameObject item)
        {
            if (!item || !frame) return null;
            var key = (frame, item.name);
            // A cached material that was destroyed is built again.
            if (made.TryGetValue(key, out var m) && m) return m;
            // A copy, so the frame material itself keeps its look.
            m = new Material(frame) { name = frame.name + " tint " + item.name };
            if (m.HasProperty("_Color")) m.SetColor("_Color", Mean(item));
            // matte: every gloss, smoothness, metal or specular float goes
            // to zero and a specular colour to black; the first material
            // made logs which ones it found
            var zeroed = new List<string>();
            for (int i = 0; i < m.shader.GetPropertyCount(); i++)
            {
                var t = m.shader.GetPropertyType(i);
                var name = m.shader.GetPropertyName(i);
                // Names match by case-insensitive substring: _Metallic matches "metal".
                if ((t == UnityEngine.Rendering.ShaderPropertyType.Float || t == UnityEngine.Rendering.ShaderPropertyType.Range)
                    && (name.IndexOf("gloss", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("smooth", StringComparison.OrdinalIgnoreCase) >= 0
                        || name.IndexOf("metal", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("spec", StringComparison.OrdinalIgnoreCase) >= 0))
                { m.SetFloat(name, 0f); zeroed.Add(name); }
                else if (t == UnityEngine.Rendering.ShaderPropertyType.Color && name.IndexOf("spec", StringComparison.OrdinalIgnoreCase) >= 0)
                { m.SetColor(name, Color.black); zeroed.Add(name); }
            }
            // Counted before this material is stored, so only the first one logs, and again after
            // ReleaseAll.
            if (made.Count == 0) Plugin.Log.LogInfo("Hide panels: matte (" + (zeroed.Count > 0 ? string.Join(", ", zeroed) : "the shader has no gloss settings") + ").");
            return made[key] = m;
        }

        // the item's colour: the mean of a 16 px read of its albedo,
        // multiplied by its own _Color and scaled by 1.12
        private static Color Mean(GameObject item)
        {
            // Inactive children are searched too; the first mesh or skinned mesh renderer with a
            // material is used.
            var r = item.GetComponentsInChildren<Renderer>(true).FirstOrDefault(x => (x is MeshRenderer || x is SkinnedMeshRenderer) && x.sharedMaterial);
            var mat = r ? r.sharedMaterial : null;
            var ownColour = mat && mat.HasProperty("_Color") ? mat.GetColor("_Color") : Color.white;
            Texture tex;
            // Without a texture, the material's own colour is returned unscaled.
            if (!mat || (tex = mat.mainTexture) is null) return ownColour;
            // Blitting to 16×16 scales any texture down, so it needs no CPU-readable copy.
            var tmp = RenderTexture.GetTemporary(16, 16, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var was = RenderTexture.active;
            Graphics.Blit(tex, tmp);
            RenderTexture.active = tmp;
            var shot = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            shot.ReadPixels(new Rect(0, 0, 16, 16), 0, 0);
            // The previous active target is restored so later rendering isn't left on the
            // temporary one.
            RenderTexture.active = was;
            RenderTexture.ReleaseTemporary(tmp);
            var sum = Color.clear;
            int n = 0;
            // Pixels with alpha of 0.1 or less are skipped so cut-out areas don't darken the mean;
            // if none remain, white is used.
            foreach (var p in shot.GetPixels()) if (p.a > 0.1f) { sum += p; n++; }
            UnityEngine.Object.Destroy(shot);
            var avg = n > 0 ? sum / n : Color.white;
            // Alpha is forced to 1. A channel mean of 0.5 with own colour 1 gives 0.56; 0.95 gives
            // 1.064, clamped to 1.
            return new Color(Mathf.Clamp01(avg.r * ownColour.r * 1.12f), Mathf.Clamp01(avg.g * ownColour.g * 1.12f), Mathf.Clamp01(avg.b * ownColour.b * 1.12f), 1f);
        }

        /// <summary>
        /// Destroys every cached tint; later calls to For build new ones.
        /// </summary>
        public static void ReleaseAll()
        {
            foreach (var m in made.Values) if (m) UnityEngine.Object.Destroy(m);
            made.Clear();
        }
    }
}
