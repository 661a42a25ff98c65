/*
 * Lays out armory stores so each grid column is one mannequin and each row one gear slot, and
 * keeps them that way. Drops are gated by AllowsIn and Place, which refuse unwearable gear and
 * steer pieces into a free place in their slot row. Harmony patches tidy the rows when the owner's
 * container changes, arrange an unmarked container once after load, draw faint row hints in empty
 * cells, and, when Quick Stack Store is present, re-arrange outfits after its container sort.
 * Rearranging runs only on the owning peer while the container is not loading, and moves are
 * applied by index into one shared gear list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Calsato.Storehouse
{
    // Armory stores (armor rails and stands): the container grid holds one
    // column per mannequin and one row per gear slot (helmet, cape, chest,
    // legs, weapon, shield).
    internal static class Mannequins
    {
        /// <summary>
        /// Looked up once by name; if Inventory has no such method it stays null and the Changed
        /// helper below does nothing.
        /// </summary>
        private static readonly System.Reflection.MethodInfo changed =
            AccessTools.Method(typeof(Inventory), "Changed");
        /// <summary>
        /// Indexed by the row number that Outfits.ColumnOf gives, so the order must follow the row
        /// order helmet, cape, chest, legs, weapon, shield.
        /// </summary>
        private static readonly string[] slotNames = { "helmet", "cape", "chest", "legs", "weapon", "shield" };

        /// <summary>
        /// A null kind is never an armory; otherwise only these five slugs count.
        /// </summary>
        public static bool Is(Kind kind) => kind != null && kind.Slug is "armoryrail" or "armoryrail3" or "armoryisland" or "armorstand" or "armorstandopen";

        // Up to the display width.
        public static int Figures(StoreModel model, int width)
        {
            // A missing model or form list gives 0, which callers treat as "no figures, leave
            // alone"; with 5 forms and width 4 the result is 4.
            return model?.Forms == null ? 0 : Math.Min(model.Forms.Count, width);
        }

        /// <summary>
        /// Reflection handles to private fields, read each frame by the row-hint patch.
        /// </summary>
        internal static readonly AccessTools.FieldRef<InventoryGui, Container> OpenContainer =
            AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
        internal static readonly AccessTools.FieldRef<InventoryGui, InventoryGrid> ContainerGrid =
            AccessTools.FieldRefAccess<InventoryGui, InventoryGrid>("m_containerGrid");
        internal static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> Elements =
            AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");

        /// <summary>
        /// X gets the grid row and Y the grid column, so elsewhere Piece.Y is compared with
        /// columns. Armor adds per-level armor for each quality above 1: armor 10, 2 per level,
        /// quality 3 gives 10 + 2*2 = 14, plus the block value. A piece is pinned only when the
        /// predicate holds and it already sits in its own slot row.
        /// </summary>
        public static List<Outfits.Piece> Pieces(IList<ItemDrop.ItemData> gear, Func<ItemDrop.ItemData, bool> pinned = null) =>
            gear.Select((it, k) => new Outfits.Piece
            {
                Index = k, Prefab = it.m_dropPrefab.name, Type = it.m_shared.m_itemType.ToString(),
                SetName = it.m_shared.m_setName,
                Armor = it.m_shared.m_armor + it.m_shared.m_armorPerLevel * Mathf.Max(0, it.m_quality - 1) + EquipRules.Block(it),
                Wearable = MannequinBaker.Wearable(it.m_dropPrefab),
                X = it.m_gridPos.y, Y = it.m_gridPos.x,
                Pinned = pinned != null && pinned(it)
                    && it.m_gridPos.y == Outfits.ColumnOf(new Outfits.Piece { Type = it.m_shared.m_itemType.ToString() }.Slot),
            }).ToList();

        /// <summary>
        /// Skips empty entries, items without shared data and items without a drop prefab.
        /// Positions in this list are the indexes Pieces and Apply use, so both must get the same
        /// list.
        /// </summary>
        private static List<ItemDrop.ItemData> Gear(Inventory inv) =>
            inv.GetAllItems().Where(it => it?.m_shared != null && it.m_dropPrefab).ToList();

        public static bool Holds(Inventory inv) => inv != null && Is(Kinds.ByToken(inv.GetName()));
        /// <summary>
        /// Builds a throwaway Piece only to reuse its item-type-to-slot mapping.
        /// </summary>
        public static Outfits.Slot SlotOf(ItemDrop.ItemData item) => new Outfits.Piece { Type = item.m_shared.m_itemType.ToString() }.Slot;
        private static string NameOf(Outfits.Slot slot)
        {
            int c = Outfits.ColumnOf(slot);
            // A slot with no row, or a row past the six names, reads as "other".
            return c >= 0 && c < slotNames.Length ? slotNames[c] : "other";
        }

        // A free place in the gear's row: the one asked for first, else the
        // column holding most of its outfit, else any free one.
        private static int FreeX(Inventory inv, int row, ItemDrop.ItemData self, int prefer = -1)
        {
            // The item itself counts as free, so a piece already in the row can keep its own
            // place.
            bool Free(int g)
            {
                ItemDrop.ItemData at = inv.GetItemAt(g, row);
                return at == null || at == self;
            }
            // Same row, so the asked-for column wins whenever it is in range and free.
            if (prefer >= 0 && prefer < inv.GetWidth() && Free(prefer)) return prefer;
            if (self?.m_dropPrefab)
            {
                // Stem groups pieces of the same outfit; every free column is scored by how many
                // such pieces it already holds.
                string mine = Outfits.Stem(Pieces(new[] { self })[0]);
                var all = Pieces(Gear(inv));
                int best = -1, bestFull = 0;
                for (int g = 0; g < inv.GetWidth(); g++)
                {
                    if (!Free(g)) continue;
                    int full = all.Count(q => q.Y == g && Outfits.Stem(q) == mine);
                    // Strictly greater, and bestFull starts at 0: ties keep the leftmost column,
                    // and a column with no matching piece never wins here.
                    if (full > bestFull) { best = g; bestFull = full; }
                }
                if (best >= 0) return best;
            }
            for (int g = 0; g < inv.GetWidth(); g++)
                if (Free(g)) return g;
            // -1 means the row has no free place.
            return -1;
        }

        // Only wearable gear, into its own row, while a place there is free.
        public static bool AllowsIn(Inventory inv, ItemDrop.ItemData item, out string why)
        {
            why = null;
            Outfits.Slot slot = SlotOf(item);
            int row = Outfits.ColumnOf(slot);
            // A slot without a row, or with a row past the grid height, is refused like unwearable
            // gear.
            if (row < 0 || row >= inv.GetHeight() || !item.m_dropPrefab || !MannequinBaker.Wearable(item.m_dropPrefab))
            {
                why = Filter.Name(item) + ": mannequins wear only armor, capes, one-handed weapons and shields.";
                return false;
            }
            // FreeX without a preference: any free column in the row is enough.
            if (FreeX(inv, row, item) >= 0) return true;
            why = $"All {inv.GetWidth()} {NameOf(slot)} places are taken.";
            return false;
        }
        // A drop in the item's own row stays where it is (also when the row is
        // full: why = null); elsewhere the item is aimed at a free place in its row.
        public static bool Place(Inventory inv, ItemDrop.ItemData item, ref int x, ref int y, out string why)
        {
            // home is the row this item belongs in; inYourRows means the drop targets that row
            // inside the grid width.
            int home = Outfits.ColumnOf(SlotOf(item));
            bool inYourRows = y == home && x >= 0 && x < inv.GetWidth();
            if (!AllowsIn(inv, item, out why))
            {
                // A refusal is overridden only when the item is wearable and dropped into its own
                // valid row, which leaves a full row as the only cause. The drop then stays put
                // with no message.
                if (!(inYourRows && home >= 0 && home < inv.GetHeight()
                    && item.m_dropPrefab && MannequinBaker.Wearable(item.m_dropPrefab))) return false;
                why = null;
                return true;
            }
            // Allowed and already aimed at its own row: the target is kept unchanged.
            if (inYourRows) return true;
            // The dropped column is tried first; since AllowsIn just found a free place in this
            // row, the result is a column, not -1.
            x = FreeX(inv, home, item, prefer: x);
            y = home;
            return x >= 0;
        }

        // Empty places show a faint icon of a vanilla item of their row.
        private static readonly string[] hintItems =
            { "HelmetLeather", "CapeDeerHide", "ArmorLeatherChest", "ArmorLeatherLegs", "SwordBronze", "ShieldWood" };
        /// <summary>
        /// Filled lazily by Hint, one sprite per row, in the order of hintItems.
        /// </summary>
        private static readonly Sprite[] hints = new Sprite[6];

        private static Sprite Hint(int row)
        {
            if (row < 0 || row >= hints.Length) return null;
            // Loaded only while the slot is empty and ObjectDB exists, so a failed lookup is
            // retried on a later call.
            if (!hints[row] && ObjectDB.instance)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(hintItems[row]);
                Sprite[] sprites = prefab?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons;
                if (sprites != null && sprites.Length > 0) hints[row] = sprites[0];
            }
            return hints[row];
        }

        /// <summary>
        /// Elements given a hint sprite, so that their full colour is restored once their cell is
        /// filled or the store is no longer an armory. One static set serves every grid.
        /// </summary>
        private static readonly HashSet<InventoryElement> hinted = new();
        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
        [HarmonyPostfix]
        private static void RowHints(InventoryGui __instance)
        {
            try
            {
                Container cont = OpenContainer(__instance);
                InventoryGrid grid = ContainerGrid(__instance);
                // Without the grid or its element list there is nothing to paint.
                if (!grid || Elements(grid) is not { } elements) return;
                bool armory = Plugin.Live && cont && Is(Kinds.ByToken(cont.m_name));
                Inventory inv = armory ? cont.GetInventory() : null;
                foreach (InventoryElement element in elements)
                {
                    if (element?.m_icon == null) continue;
                    Vector2i p = element.Position;
                    // An empty cell whose row has a hint shows that icon at 22% opacity.
                    if (armory && inv.GetItemAt(p.x, p.y) == null && Hint(p.y) is { } hint)
                    {
                        element.m_icon.enabled = true;
                        element.m_icon.sprite = hint;
                        element.m_icon.color = new Color(1f, 1f, 1f, 0.22f);
                        // Recorded so the translucent colour can be undone later.
                        hinted.Add(element);
                    }
                    else if (hinted.Remove(element)) element.m_icon.color = Color.white;
                }
            }
            catch (Exception exception) { Plugin.Log.LogWarning("Armory: row hints off (" + exception.Message + ")."); }
        }

        /// <summary>
        /// Private Container fields read through reflection to check ownership and loading.
        /// </summary>
        private static readonly AccessTools.FieldRef<Container, ZNetView> View = AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Container, bool> Loading = AccessTools.FieldRefAccess<Container, bool>("m_loading");

        /// <summary>
        /// Resolves the kind from the container name; null for non-armory containers, else the
        /// store model for that slug.
        /// </summary>
        private static StoreModel ModelOf(Container c, out Kind kind)
        {
            kind = c ? Kinds.ByToken(c.m_name) : null;
            if (!Is(kind)) return null;
            return StoreModel.Get(kind.Slug, kind.Piece, kind.Title);
        }

        // Only the owner rearranges, and not while the container loads.
        private static bool Mine(Container c)
        {
            ZNetView view = View(c);
            // view != null and the Unity truth test together reject both a missing and a destroyed
            // view.
            return view != null && view && view.IsValid() && view.IsOwner() && !Loading(c);
        }

        // Moves each item to its (row, column).
        private static void Apply(List<ItemDrop.ItemData> gear, Dictionary<int, (int row, int x)> to)
        {
            // Each key is an index into gear, matching Piece.Index; grid x takes the column and
            // grid y the row.
            foreach (var (key, (row, x)) in to) gear[key].m_gridPos = new Vector2i(x, row);
        }

        /// <summary>
        /// A prefix, so the moves land before the original OnContainerChanged body runs; no Changed
        /// call is made here.
        /// </summary>
        [HarmonyPatch(typeof(Container), "OnContainerChanged")]
        [HarmonyPrefix]
        private static void TidyOnChange(Container __instance)
        {
            try
            {
                if (!Plugin.Live || !Mine(__instance) || ModelOf(__instance, out _) is not { } model) return;
                Inventory inv = __instance.GetInventory();
                int fig = Figures(model, inv.GetWidth());
                if (fig <= 0) return;
                var gear = Gear(inv);
                // Tidy returns only the pieces that must move, keyed by index, so an already tidy
                // store costs no writes.
                var moves = Outfits.Tidy(Pieces(gear), fig, inv.GetHeight());
                if (moves.Count > 0) Apply(gear, moves);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError("Armory: could not tidy the rows; they stay as they are (" + exception.Message + ").");
            }
        }

        // Quick Stack Store's container sort ends here.
        public static void Sorted(Container container) => Arrange(container, true);

        // The outfits go to the figure columns in their slot rows.
        public static void Arrange(Container container, bool keepFavorites)
        {
            if (!Plugin.Live || !container || !Mine(container)) return;
            if (ModelOf(container, out _) is not { } model) return;
            Inventory inv = container.GetInventory();
            int fig = Figures(model, inv.GetWidth());
            if (fig <= 0) return;

            var gear = Gear(inv);
            // With keepFavorites, Quick Stack Store favorites that already sit in their own row
            // are passed as pinned.
            Apply(gear, Outfits.Arrange(Pieces(gear, keepFavorites ? Favorited : null), fig, inv.GetHeight(), inv.GetWidth()));
            // Signals the inventory change after the positions were written directly.
            Changed(inv);
        }

        private static void Changed(Inventory inv)
        {
            // Each parameter of the looked-up method gets its declared default, else default(T)
            // for value types, else null.
            changed?.Invoke(inv, changed.GetParameters().Select(p =>
                p.HasDefaultValue ? p.DefaultValue : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray());
        }

        public static void HookSort(Harmony harmony)
        {
            // Found only by type name, so the game runs without Quick Stack Store; a missing
            // SortContainer(Container) means no patch.
            Type sortModule = AccessTools.TypeByName("QuickStackStore.SortModule");
            var sort = sortModule != null ? AccessTools.Method(sortModule, "SortContainer", new[] { typeof(Container) }) : null;
            if (sort == null)
            {
                Plugin.Log.LogInfo("Armory sort: Quick Stack Store not found; a sort leaves the armory rows as it puts them.");
                return;
            }
            Type userConfig = AccessTools.TypeByName("QuickStackStore.UserConfig");
            // Both favorite lookups are optional; if either is null, Favorited returns false for
            // every item.
            playerConfig = userConfig != null ? AccessTools.Method(userConfig, "GetPlayerConfig") : null;
            itemFavorited = userConfig != null ? AccessTools.Method(userConfig, "IsItemNameFavorited", new[] { typeof(ItemDrop.ItemData.SharedData) }) : null;
            harmony.Patch(sort, postfix: new HarmonyMethod(typeof(Mannequins), nameof(AfterSort)));
            Plugin.Log.LogInfo("Armory sort: Quick Stack Store's container sort ends as outfits per figure row" +
                (itemFavorited == null ? " (its favorites not found: none kept)" : ", favorites kept") + ".");
        }

        /// <summary>
        /// Set by HookSort and read by Favorited.
        /// </summary>
        private static System.Reflection.MethodInfo playerConfig, itemFavorited;

        private static void AfterSort(Container container)
        {
            // Armory arrangement first, then TypedSlots gets the container; one exception stops
            // both and is only logged.
            try { Sorted(container); TypedSlots.Sorted(container); }
            catch (Exception exception) { Plugin.Log.LogError($"Armory sort: could not arrange the outfits; the sort's own order stays ({exception})."); }
        }

        // Quick Stack Store's own favorites; without them nothing is kept.
        internal static bool Favorited(ItemDrop.ItemData item)
        {
            if (itemFavorited == null || playerConfig == null || !Player.m_localPlayer) return false;
            try
            {
                // GetPlayerConfig is called statically with the local player ID, then
                // IsItemNameFavorited on the returned config; a non-bool result counts as false.
                object config = playerConfig.Invoke(null, new object[] { Player.m_localPlayer.GetPlayerID() });
                return config != null && itemFavorited.Invoke(config, new object[] { item.m_shared }) is true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Stored as an int on the container's ZDO; an unmarked container reads 0.
        /// </summary>
        private const string LayoutKey = "storehouse_armory_layout";
        /// <summary>
        /// Containers already marked with 2 or more are skipped, so raising this number re-runs the
        /// check on every container.
        /// </summary>
        private const int LayoutVersion = 2;

        // Once per container: a layout not yet in typed columns gets arranged,
        // then the container is marked.
        [HarmonyPatch(typeof(Container), "Load")]
        [HarmonyPostfix]
        public static void AfterLoad(Container __instance)
        {
            try
            {
                if (!Plugin.Live || !Mine(__instance)
                    || ModelOf(__instance, out var kind) is not { Forms: { } } model) return;
                ZDO zdo = View(__instance).GetZDO();
                if (zdo == null || zdo.GetInt(LayoutKey, 0) >= LayoutVersion) return;

                Inventory inv = __instance.GetInventory();
                // Typed means every piece sits in its own slot row and inside the figure columns;
                // an empty store counts as typed and is just marked.
                bool typed = Gear(inv).All(it => it.m_gridPos.y == Outfits.ColumnOf(SlotOf(it))
                    && it.m_gridPos.x < Figures(model, inv.GetWidth()));
                if (!typed) Arrange(__instance, keepFavorites: false);

                // The mark is set even when Arrange returned early, so the check runs once per
                // container.
                zdo.Set(LayoutKey, LayoutVersion);
                Plugin.Log.LogInfo(kind.Title + ": layout " + (typed ? "already in typed columns" : "arranged into typed columns") + " (once; marked on the container).");
            }
            catch (Exception exception) { Plugin.Log.LogError($"Armory: layout check on load failed; left as it is ({exception.Message})."); }
        }

        // "Helmets 2/3, capes 1/3, ...": the pieces in their rows within the
        // figure columns. Null for non-armory containers and a store without figures.
        public static string Counts(Container c)
        {
            // Null when the container is not an armory, its model has no forms, or it has no
            // inventory.
            if (ModelOf(c, out _) is not { Forms: { } } model || c.GetInventory() is not { } inv) return null;
            int fig = Figures(model, inv.GetWidth());
            if (fig <= 0) return null;
            var gear = Gear(inv);
            string[] plural = { "Helmets", "capes", "chests", "legs", "weapons", "shields" };
            // Counts per row only pieces of that row's slot within the first fig columns: with fig
            // 3 and helmets in columns 0 and 4 of row 0, it reads "Helmets 1/3".
            return string.Join(", ", Enumerable.Range(0, Outfits.Columns.Length).Select(r =>
                $"{plural[r]} {gear.Count(it => it.m_gridPos.y == r && SlotOf(it) == Outfits.Columns[r] && it.m_gridPos.x < fig)}/{fig}"));
        }

        // What the columns and rows stand for.
        public static string Legend(Container c)
        {
            if (ModelOf(c, out _) is not { Forms: { } } model || c.GetInventory() is not { } inv) return null;
            int fig = Figures(model, inv.GetWidth());
            if (fig <= 0) return null;
            // Counts front figures among the first fig forms; mixed needs at least one front and
            // one back.
            int front = model.Forms.Take(fig).Count(f => !f.Back);
            bool mixed = front > 0 && front < fig;
            // With fig 5 and 3 front figures the text is "Columns 1-3: the front mannequins, 4-5:
            // the back ones"; all front or all back gives the plain left-to-right line.
            return (fig == 1 ? "The column: the mannequin" : mixed
                    ? $"Columns 1-{front}: the front mannequins, {front + 1}-{fig}: the back ones, each left to right as you face them"
                    : "Columns: the mannequins, left to right")
                + "; rows: helmet, cape, chest, legs, weapon, shield.";
        }
    }
}
