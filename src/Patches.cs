using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Calsato.Storehouse
{
    // Harmony hooks on containers, inventories, the inventory GUI and piece placement.
    [HarmonyPatch]
    internal static class Patches
    {
        // Extra check on placement, after the vanilla ghost update has found it valid. The anchors are the piece's
        // 'storehouse_snap_' points on its lowest ring. Placement stays valid when the ground reaches any anchor, or when
        // every anchor without ground under it has something other than the ghost itself below it; otherwise the ghost
        // is marked invalid.
        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> Status = AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");
        private static readonly AccessTools.FieldRef<Player, int> RayMask = AccessTools.FieldRefAccess<Player, int>("m_placeRayMask");
        /// <summary>
        /// Shared buffer for the raycasts below.
        /// </summary>
        private static readonly RaycastHit[] hits = new RaycastHit[16];
        private static readonly MethodInfo SetGhostValid = AccessTools.Method(typeof(Player), "SetPlacementGhostValid");

        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        [HarmonyPostfix]
        private static void FourCorners(Player __instance)
        {
            // Runs only when vanilla already judged the placement valid; it can only turn valid
            // into invalid.
            if (!Plugin.Live || Status(__instance) != Player.PlacementStatus.Valid) return;
            GameObject ghost = Ghost(__instance);
            if (ghost == null || !ghost.name.StartsWith("piece_storehouse_", StringComparison.Ordinal)) return;

            // The anchors on the lowest ring of snap points decide
            var anchors = new List<Vector3>();
            // Lowest local height among the snap points; points within 0.01 of it form the ring.
            float ring = float.MaxValue;
            foreach (Transform c in ghost.transform) if (c.name.StartsWith("storehouse_snap_", StringComparison.Ordinal)) ring = Mathf.Min(ring, c.localPosition.y);
            foreach (Transform c in ghost.transform) if (c.name.StartsWith("storehouse_snap_", StringComparison.Ordinal) && Mathf.Abs(c.localPosition.y - ring) < 0.01f) anchors.Add(c.position);
            // Fewer than four anchors: the piece is left as vanilla judged it.
            if (anchors.Count < 4) return;

            int mask = RayMask(__instance);
            bool support = false, allOther = true;
            foreach (Vector3 anchor in anchors)
            {
                // Flattened to the horizontal, so the probe moves inward without changing height.
                Vector3 away = ghost.transform.position - anchor; away.y = 0;
                // Probe a little inward from the anchor, toward the piece's centre.
                Vector3 probe = anchor + away.normalized * 0.08f;
                // Ground counts as support when it lies no more than 0.15 below the probe.
                if (ZoneSystem.instance && ZoneSystem.instance.GetGroundHeight(probe) >= probe.y - 0.15f) { support = true; continue; }
                // The ray starts 0.5 above the probe and runs 0.65, ending 0.15 below it, the same
                // depth as the ground test. Hits beyond the 16-slot buffer are dropped.
                int count = Physics.RaycastNonAlloc(probe + Vector3.up * 0.5f, Vector3.down, hits, 0.65f, mask);
                bool other = false;
                for (int i = 0; i < count; i++)
                {
                    // The ghost's own colliders are not support.
                    if (hits[i].collider.transform.IsChildOf(ghost.transform)) continue;
                    other = true;
                    // Terrain hit by the ray counts as ground support, like the height test.
                    if (hits[i].collider.GetComponentInParent<Heightmap>()) support = true;
                }
                // An anchor that found ground has already continued, so allOther covers only
                // anchors without ground.
                allOther &= other;
            }
            if (allOther || support) return;
            // Both the status and the ghost's look are set. When the method was not found, only
            // the status changes.
            Status(__instance) = Player.PlacementStatus.Invalid;
            SetGhostValid?.Invoke(__instance, new object[] { false });
        }

        [HarmonyPatch(typeof(Container), "Awake")]
        [HarmonyPrefix]
        private static void ContainerAwake(Container __instance)
        {
            // A prefix, so the kind's size is in place before vanilla Awake reads the width and
            // height.
            if (!Plugin.Live) return;
            Kind kind = Kinds.ByToken(__instance.m_name);
            if (kind == null) return;
            __instance.m_width = kind.Width;
            __instance.m_height = kind.Height;
        }

        [HarmonyPatch(typeof(Container), "Load")]
        [HarmonyPostfix]
        private static void ContainerLoaded(Container __instance) => KeepRows(__instance);

        [HarmonyPatch(typeof(Container), "OnContainerChanged")]
        [HarmonyPostfix]
        private static void ContainerChanged(Container __instance) => KeepRows(__instance);

        private static readonly AccessTools.FieldRef<Inventory, int> InvRows = AccessTools.FieldRefAccess<Inventory, int>("m_height");
        private static readonly MethodInfo invChanged = AccessTools.Method(typeof(Inventory), "Changed");
        private static bool fitting;

        // Keep a storehouse at its height by kind without losing what is in it. Stacks lying below the kind's height keep
        // the grid that tall; once all stacks fit in the kind's rows, the owner moves the lower stacks up into free cells
        // and the grid shrinks to the kind's height.
        private static void KeepRows(Container c)
        {
            // Set while refitting, so the Changed call below cannot re-enter this method and refit
            // a half-moved grid.
            if (!Plugin.Live || fitting) return;
            // Mannequins keep their layout and are not refitted.
            if (!(Kinds.ByToken(c.m_name) is Kind want) || Mannequins.Is(want)) return;

            Inventory inv = c.GetInventory();
            if (inv == null) return;

            // Typed holders arrange their own cells.
            if (TypedSlots.Model(want) != null) { TypedSlots.Fit(c); return; }

            List<ItemDrop.ItemData> items = inv.GetAllItems();
            int rows = want.Height;                // the height the kind is built for
            int height = inv.GetHeight();          // and the height the inventory holds
            // -1 when empty, so an empty store never grows.
            int top = items.Count == 0 ? -1 : items.Max(i => i.m_gridPos.y);
            // Stacks below the inventory's height: grow it so they stay.
            if (top >= height) { Plugin.Log.LogInfo($"{want.Title}: keeps {top + 1} rows for now (stacks lie below its {rows}); it takes {rows} once it holds {rows * inv.GetWidth()} or fewer."); InvRows(inv) = c.m_height = height = top + 1; }
            // Shrink only when everything fits in the kind's rows, and only on the owner.
            if (height <= rows || items.Count > rows * inv.GetWidth() || !(c.GetComponent<ZNetView>() is ZNetView view) || !view.IsOwner()) return;

            fitting = true;
            try
            {
                // Free cells are listed row by row within the kind's rows, left to right. Their
                // count is never below the number of stacks lying lower: no stack below the kind's
                // height fills one of these cells, and at most rows × width stacks exist. So
                // gaps[n] stays in range.
                var gaps = Enumerable.Range(0, rows).SelectMany(y => Enumerable.Range(0, inv.GetWidth()).Select(x => new { x, y }))
                    .Where(a => inv.GetItemAt(a.x, a.y) == null).Select(a => new Vector2i(a.x, a.y)).ToList();
                var below = items.Where(i => i.m_gridPos.y >= rows).ToList();
                for (int n = 0; n < below.Count; n++) below[n].m_gridPos = gaps[n];
                InvRows(inv) = c.m_height = rows;
                Plugin.Log.LogInfo($"{want.Title}: {height} -> {rows} rows, {items.Count} stack(s) fit ({below.Count} moved up).");
                // Changed is called with each parameter's default value, or zero/null where it has
                // none, so any signature of it can be called.
                invChanged?.Invoke(inv, invChanged.GetParameters().Select(p => p.HasDefaultValue ? p.DefaultValue : (p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null)).ToArray());
            }
            finally { fitting = false; }
        }

        // CanAddItem is what the game asks before moving an item; a storehouse filter that refuses it answers no.
        [HarmonyPatch(typeof(Inventory), "CanAddItem", new Type[] { typeof(ItemDrop.ItemData), typeof(int) })]
        [HarmonyPostfix]
        private static void CanAdd(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
        {
            // Only narrows a yes; a no from vanilla or another patch is never turned into a yes.
            if (!__result || !Plugin.Live || LoadGuard.Loading) return;
            Filter f = Filter.For(__instance);
            if (f != null && !f.AllowsIn(__instance, item, out _, stack)) __result = false;
        }

        // A refusal is remembered per item and inventory; if another patch later answers yes for that same add, the
        // refusal stands (logged).
        private static readonly AccessTools.FieldRef<InventoryGrid, Inventory> GridInventory = AccessTools.FieldRefAccess<InventoryGrid, Inventory>("m_inventory");
        private static readonly AccessTools.FieldRef<InventoryGui, Container> GuiContainer = AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
        private static readonly AccessTools.FieldRef<InventoryGui, InventoryGrid> GuiContainerGrid = AccessTools.FieldRefAccess<InventoryGui, InventoryGrid>("m_containerGrid");

        /// <summary>
        /// Per thread, so a refusal on one thread is never read by an add on another.
        /// </summary>
        [ThreadStatic]
        private static ItemDrop.ItemData noItem;
        [ThreadStatic]
        private static Inventory noInv;

        [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData) })]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static bool Add1(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!Check(__instance, item, ref __result)) return false;
            // A one-argument add into a mannequin or typed holder picks its cell here. It then
            // goes through the positioned AddItem, which passes Add2 again with that cell.
            if (LoadGuard.Loading || !Plugin.Live || !Mannequins.Holds(__instance) && !TypedSlots.Holds(__instance)) return true;
            int x = -1, y = -1;
            if (!Typed(__instance, item, ref x, ref y, ref __result)) return false;
            __result = __instance.AddItem(item, new Vector2i(x, y));
            if (!__result) SaidNo(__instance, item);
            return false;
        }

        private static void SaidNo(Inventory inv, ItemDrop.ItemData item) { noInv = inv; noItem = item; }

        private static void HoldNo(Inventory inv, ItemDrop.ItemData item, ref bool result)
        {
            // The memo applies only to the same item and inventory, and is cleared once read, so
            // an unrelated later add is not refused.
            if (noItem == null || noItem != item || noInv != inv) return;
            noItem = null; noInv = null;
            if (result) Plugin.Log.LogWarning($"{Kinds.ByToken(inv.GetName())?.Title ?? inv.GetName()}: another mod answered yes after Storehouse refused {Filter.Name(item)}; the refusal stands, it stays where it was.");
            result = false;
        }

        /// <summary>
        /// Last priority, so this runs after other postfixes and can override a later yes.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData) })]
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void Held1(Inventory __instance, ItemDrop.ItemData item, ref bool __result) => HoldNo(__instance, item, ref __result);

        [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void Held2(Inventory __instance, ItemDrop.ItemData item, ref bool __result) => HoldNo(__instance, item, ref __result);

        [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void Held3(Inventory __instance, ItemDrop.ItemData item, ref bool __result) => HoldNo(__instance, item, ref __result);

        [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static bool Add2(Inventory __instance, ItemDrop.ItemData item, ref Vector2i pos, ref bool __result)
        {
            if (!Check(__instance, item, ref __result)) return false;
            int x = pos.x, y = pos.y;
            if (!Typed(__instance, item, ref x, ref y, ref __result)) return false;
            pos = new Vector2i(x, y);
            return true;
        }

        [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static bool Add3(Inventory __instance, ItemDrop.ItemData item, int amount, ref int x, ref int y, ref bool __result)
        {
            return Check(__instance, item, ref __result, amount, new Vector2i(x, y)) && Typed(__instance, item, ref x, ref y, ref __result);
        }

        // Mannequins and typed holders decide which cell an item goes to. A refused placement is named to the player
        // when the item comes from their own inventory.
        private static bool Typed(Inventory inv, ItemDrop.ItemData item, ref int x, ref int y, ref bool result)
        {
            if (LoadGuard.Loading || !Plugin.Live) return true;
            bool mannequin = Mannequins.Holds(inv);
            if (!mannequin && !TypedSlots.Holds(inv)) return true;
            if (mannequin ? Mannequins.Place(inv, item, ref x, ref y, out string said) : TypedSlots.Place(inv, item, ref x, ref y, out said)) return true;
            // Named to the player only for their own items with the GUI open; other refusals stay
            // silent.
            if (InventoryGui.IsVisible() && Player.m_localPlayer && Player.m_localPlayer.GetInventory().ContainsItem(item)) Filter.For(inv)?.Refuse(item, said);
            SaidNo(inv, item); result = false;
            return false;
        }

        private static bool Check(Inventory inv, ItemDrop.ItemData item, ref bool result, int amount = -1, Vector2i? at = null)
        {
            if (LoadGuard.Loading || !Plugin.Live) return true;
            Filter f = Filter.For(inv);
            if (f == null || f.AllowsIn(inv, item, out string said, amount, at)) return true;

            // The refusal is named only when the item comes from the player's inventory with the GUI open.
            if (InventoryGui.IsVisible() && Player.m_localPlayer && Player.m_localPlayer.GetInventory().ContainsItem(item)) f.Refuse(item, said);

            SaidNo(inv, item); result = false;
            return false;
        }

        // A drag onto a storehouse grid asks the target's rules (and the mannequin or typed placement) before the game
        // moves anything. When the drop would swap a different item back into the source, the source's rules are asked
        // about that item too. A refused drop is named and nothing moves.
        [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static bool DropItem(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount, ref Vector2i pos, ref bool __result)
        {
            if (!Plugin.Live) return true;
            Inventory to = GridInventory(__instance);
            if (to == null || item == null) return true;
            Filter toF = Filter.For(to);
            Filter fromF = Filter.For(fromInventory);
            if (toF == null && fromF == null) return true;
            ItemDrop.ItemData at;
            bool swaps;
            string bayReason;

            if (Mannequins.Holds(to))
            {
                int mx = pos.x, my = pos.y;
                string msg = null;
                if (!toF.Allows(item) || !Mannequins.Place(to, item, ref mx, ref my, out msg)) { toF.Refuse(item, msg); __result = false; return false; }
                pos = new Vector2i(mx, my);
            }
            else if (toF != null && TypedSlots.Holds(to))
            {
                int mx = pos.x, my = pos.y;
                ItemDrop.ItemData atCell = to.GetItemAt(pos.x, pos.y);
                // The item in the target cell is exempt from the typed placement when the drop
                // would swap it out. Its cell is about to be freed, so it must not block the
                // dragged item.
                var exempt = atCell != null && atCell != item && fromInventory != to && item.m_stack == amount
                    && (atCell.m_shared.m_name != item.m_shared.m_name || (item.m_shared.m_maxQuality > 1 && atCell.m_quality != item.m_quality) || atCell.m_shared.m_maxStackSize == 1) ? atCell : null;
                string msg = null;
                if (!toF.Allows(item) || !TypedSlots.Place(to, item, ref mx, ref my, out msg, exempt)) { toF.Refuse(item, msg); __result = false; return false; }
                pos = new Vector2i(mx, my);
            }
            else if (toF != null && !toF.AllowsIn(to, item, out string said, amount, pos)) { toF.Refuse(item, said); __result = false; return false; }

            at = to.GetItemAt(pos.x, pos.y);
            // A drop swaps when a whole stack lands on a cell holding something it cannot merge
            // with. That is a different item, another quality of an item with qualities, or an
            // unstackable item. The cell's item then goes back to the source.
            swaps = at != null && at != item && (at.m_shared.m_name != item.m_shared.m_name || (item.m_shared.m_maxQuality > 1 && at.m_quality != item.m_quality) || at.m_shared.m_maxStackSize == 1) && item.m_stack == amount;
            if (swaps && fromF != null && !fromF.Allows(at))
            {
                fromF.Refuse(at, null);
                __result = false;
                return false;
            }
            // With a per-bay rule, the returning item is checked at the dragged item's old cell,
            // where the swap would put it.
            if (swaps && fromF != null && fromF.KindPerBay && fromInventory != to && !fromF.AllowsIn(fromInventory, at, out bayReason, at.m_stack, item.m_gridPos))
            {
                fromF.Refuse(at, bayReason);
                __result = false;
                return false;
            }
            return true;
        }
        /// <summary>
        /// Total stack count of items sharing this item's name across both inventories.
        /// </summary>
        private static int Held(Inventory a, Inventory b, ItemDrop.ItemData item)
        {
            string l = item.m_shared?.m_name;
            return new[] { a, b }.SelectMany(i => i.GetAllItems()).Where(i => i.m_shared?.m_name == l).Sum(i => i.m_stack);
        }

        // Shift-click into a storehouse: the target's rules are asked up front, and afterwards the move is checked so
        // that an item that left the player without reaching the store is put back.
        [HarmonyPatch(typeof(Inventory), "MoveItemToThis", new Type[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static bool MoveIn(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item, out MoveState __state)
        {
            __state = default;
            if (!Plugin.Live || LoadGuard.Loading || item == null || fromInventory == null || fromInventory == __instance) return true;
            Filter f = Filter.For(__instance);
            if (f == null) return true;
            string name = item.m_dropPrefab ? item.m_dropPrefab.name : (item.m_shared?.m_name ?? "?");
            string title = Kinds.ByToken(__instance.GetName())?.Title ?? __instance.GetName();
            Container open = InventoryGui.instance ? GuiContainer(InventoryGui.instance) : null;
            // Owner only when the container open in the GUI is this inventory and this peer owns
            // it.
            bool owner = open && open.GetInventory() == __instance && open.GetComponent<ZNetView>() is ZNetView nv && nv.IsValid() && nv.IsOwner();

            int mx = -1, my = -1;
            // The placement probe's cell is not used; it only shows whether any cell would take
            // the item.
            if (!f.AllowsIn(__instance, item, out string msg, item.m_stack)
                || (Mannequins.Holds(__instance) ? !Mannequins.Place(__instance, item, ref mx, ref my, out msg) : TypedSlots.Holds(__instance) && !TypedSlots.Place(__instance, item, ref mx, ref my, out msg)))
            {
                Plugin.Log.LogInfo($"Shift-click: {name} x{item.m_stack} into {title} refused up front ({msg ?? "not taken"}); it stays where it was.");
                f.Refuse(item, msg);
                // Returning false skips the move, so the item stays with the player.
                return false;
            }
            // Snapshot taken before the move, so the postfix can tell a merge from a loss.
            __state = new MoveState { Watch = true, Had = fromInventory.ContainsItem(item), Owner = owner, Stack = item.m_stack, Total = Held(fromInventory, __instance, item), Name = name };
            return true;
        }

        [HarmonyPatch(typeof(Inventory), "MoveItemToThis", new Type[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void MovedIn(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item, MoveState __state)
        {
            if (!__state.Watch) return;
            bool left = fromInventory.ContainsItem(item);
            bool here = __instance.ContainsItem(item);
            string title = Kinds.ByToken(__instance.GetName())?.Title ?? __instance.GetName();
            string note = __state.Owner ? "" : " (the store is owned by another peer)";
            // Nothing to repair: the item is on one side, or it was never in the source.
            if (left || here || !__state.Had)
            {
                Plugin.Log.LogInfo($"Shift-click: {__state.Name} x{__state.Stack} into {title}: {(here ? "in the store" : left ? "still with the player" : "not tracked")}{note}.");
                return;
            }
            // Without ownership no repair is tried; the change is only logged.
            if (!__state.Owner)
            {
                Plugin.Log.LogInfo($"Shift-click: {__state.Name} x{__state.Stack} into {title}: sent to the store's owner{note}.");
                return;
            }

            // The item object is gone from both sides; if the total across both is unchanged it was merged into a stack
            // already in the store.
            if (item.m_stack <= 0 || Held(fromInventory, __instance, item) >= __state.Total)
            {
                Plugin.Log.LogInfo($"Shift-click: {__state.Name} x{__state.Stack} into {title}: stacked onto what the store held.");
                return;
            }
            // Put back only when the total across both inventories dropped.
            bool back = fromInventory.AddItem(item);
            Plugin.Log.LogError($"Shift-click: {__state.Name} x{__state.Stack} into {title} left the player but is not in the store; {(back ? "put back with the player" : "COULD NOT be put back")}.");
        }

        // Hover text of a storehouse: its filter, its bay use, what has no display place, and a summary per kind.
        [HarmonyPatch(typeof(Container), "GetHoverText")]
        [HarmonyPostfix]
        private static void Hover(Container __instance, ref string __result)
        {
            if (!Plugin.Live) return;
            Kind kind = Kinds.ByToken(__instance.m_name);
            if (kind == null || string.IsNullOrEmpty(__result)) return;
            if (kind.Filter != null) __result += "\n<color=#b0a890>" + kind.Filter.Label + "</color>";
            // With a bay limit set: used bays over bays in all.
            if (kind.Filter is var bf && bf != null && bf.KindPerBay) { var (used, bays) = bf.BayUse(__instance.GetInventory()); if (bays > 0) __result += $"\n<color=#b0a890>Bays: {used}/{bays}</color>"; }
            // Includes inactive children. With no StoreContents the value is 0 and no line is
            // added.
            if (__instance.GetComponentsInChildren<StoreContents>(true).Select(c => c.UnrepresentedKindCount).DefaultIfEmpty(0).Max() is int unplaced and > 0)
                __result += $"\n<color=#e0bd7c>{unplaced} stored {(unplaced == 1 ? "kind has" : "kinds have")} no display place. Open the inventory.</color>";
            if (__instance.GetComponentsInChildren<StoreContents>(true).Select(c => c.MoreInStorage).DefaultIfEmpty(0).Max() is int more and > 0)
                __result += Mannequins.Is(kind) ? $"\n<color=#b0a890>{more} {(more == 1 ? "piece" : "pieces")} not worn.</color>" : $"\n<color=#b0a890>{more} more in storage.</color>";
            if (Mannequins.Is(kind) && Mannequins.Counts(__instance) is string counts) __result += "\n<color=#b0a890>" + counts + "</color>";
            if (Mannequins.Is(kind) && Mannequins.Legend(__instance) is string legend) __result += "\n<color=#b0a890>" + legend + "</color>";
            if (TypedSlots.Counts(__instance) is string slots) __result += "\n<color=#b0a890>" + slots + "</color>";
            if (kind == Kinds.Crib && __instance.GetInventory() is Inventory crib)
            {
                // Kinds ordered by total count. Shown only with two or more kinds. Nine kinds give
                // six names and "and 3 more".
                var have = crib.GetAllItems().Where(i => i?.m_shared != null).GroupBy(i => i.m_shared.m_name).OrderByDescending(g => g.Sum(i => i.m_stack))
                    .Select(g => Localization.instance.Localize(g.Key)).ToList();
                if (have.Count > 1) __result += "\n<color=#b0a890>Holds " + string.Join(", ", have.Take(6)) + (have.Count > 6 ? $" and {have.Count - 6} more" : "") + "</color>";
            }
        }

        // When a storehouse is opened, its scroll view is placed with the first filled row at the top. The row is read
        // anew during the first half second after opening; after that the placement is repeated for a few frames, and
        // again whenever the view or content size changes. A scroll away from the placed position is the player's and
        // is kept.
        private static Container scrolledFor;
        private static int scrollFrames;
        private static float openedAt;
        private static Vector2 scrolledSize;
        private static int openRow;
        private static bool handScrolled;
        private static float placedAt = float.NaN;

        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
        [HarmonyPostfix, HarmonyPriority(Priority.Last - 1)]
        private static void OpenAtItems(InventoryGui __instance)
        {
            if (!Plugin.Live) return;
            Container c = GuiContainer(__instance);
            if (!c) { scrolledFor = null; return; }
            // A newly opened container resets the state: three placement frames and the
            // half-second read window.
            if (c != scrolledFor) { scrolledFor = c; scrollFrames = 3; openedAt = Time.unscaledTime; handScrolled = false; placedAt = float.NaN; }
            // After the player scrolls, nothing is placed again for this container.
            if (handScrolled || Kinds.ByToken(c.m_name) is null) return;

            InventoryGrid grid = GuiContainerGrid(__instance);
            if (!grid || grid.GetComponentInParent<ScrollRect>() is not ScrollRect scroll || !scroll || !scroll.content) return;
            RectTransform view = scroll.viewport ? scroll.viewport : (RectTransform)scroll.transform;
            bool opening = Time.unscaledTime - openedAt <= 0.5f;
            // The first filled row is re-read every frame for half a second. It is -1 when the
            // store is empty, which means the top.
            if (opening) openRow = c.GetInventory()?.GetAllItems() is { } items && items.Any(i => i != null) ? items.Where(i => i != null).Min(i => i.m_gridPos.y) : -1;
            var size = new Vector2(view.rect.height, scroll.content.rect.height);
            float current = scroll.verticalNormalizedPosition;
            // A size change gives at least two more placement frames and skips the hand-scroll
            // test that frame.
            if (size != scrolledSize) { scrolledSize = size; scrollFrames = Mathf.Max(scrollFrames, 2); }
            else if (!opening && scrollFrames <= 0 && !float.IsNaN(placedAt) && Mathf.Abs(current - placedAt) > .002f) { handScrolled = true; return; }
            if (!opening && scrollFrames <= 0) return;
            // During the opening half second frames are not used up.
            if (!opening) scrollFrames--;
            // Stops inertia from carrying the view off the placed row.
            scroll.velocity = Vector2.zero;
            scroll.verticalNormalizedPosition = placedAt = RowAtTop(grid, scroll, view, openRow);
        }

        // The scroll position that puts the given row at the top of the view; the top when there is no such row or the
        // grid fits.
        private static float RowAtTop(InventoryGrid grid, ScrollRect scroll, RectTransform view, int row)
        {
            float extent = scroll.content.rect.height - view.rect.height;
            // 1 is the top in verticalNormalizedPosition.
            if (row < 0 || extent <= .5f) return 1f;   // nothing filled, or the grid fits and does not scroll
            InventoryElement cell = GridCells(grid)?.FirstOrDefault(e => e && e.Position.y == row);
            if (cell == null) return 1f;
            var corners = new Vector3[4];
            ((RectTransform)cell.transform).GetWorldCorners(corners);
            // corners[1] is the cell's top-left corner. Example: content 1000, view 400, extent
            // 600; a cell top 300 below the content top gives 1 − 300/600 = 0.5.
            float top = scroll.content.rect.yMax - scroll.content.InverseTransformPoint(corners[1]).y;  // the cell's top edge, below the content's top, in content coordinates
            return Mathf.Clamp01(1f - top / extent);
        }

        // Once per session: the first opened storehouse's grid and scroll view are written to the log.
        private static bool uiChecked;
        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
        [HarmonyPostfix]
        private static void UiCheck(InventoryGui __instance)
        {
            if (uiChecked || !Plugin.Live) return;
            Container c = GuiContainer(__instance);
            if (!c || Kinds.ByToken(c.m_name) is null) return;
            InventoryGrid grid = GuiContainerGrid(__instance);
            if (!grid) return;
            uiChecked = true;
            ScrollRect scroll = grid.GetComponentInParent<ScrollRect>();
            // This is the grid's own rect, not the viewport.
            RectTransform view = (RectTransform)grid.transform;
            Plugin.Log.LogInfo($"Container UI: {c.GetInventory().GetWidth()}x{c.GetInventory().GetHeight()} grid; scroll view {(scroll ? "present" : "MISSING")}, " +
                $"scrollbar {(grid.m_scrollbar ? "present" : "missing")}, viewport {view.rect.height:0} px, grid {grid.m_gridRoot.rect.height:0} px.");
        }

        // A storehouse grid wider than eight cells is laid out with a narrower pitch, so that it takes the width of
        // eight vanilla cells; the vanilla pitch is remembered the first time the container grid lays out.
        private static float basePitch;
        private static float gridScale = 1f;

        [HarmonyPatch(typeof(InventoryGrid), "UpdateInventory")]
        [HarmonyPrefix]
        private static void FitWideGrid(InventoryGrid __instance, Inventory inventory)
        {
            if (!InventoryGui.instance || __instance != GuiContainerGrid(InventoryGui.instance)) return;
            // The pitch first seen for the container grid is kept as the vanilla one.
            if (basePitch <= 0f) basePitch = __instance.m_elementSpace;
            Container open = GuiContainer(InventoryGui.instance);
            int cols = inventory?.GetWidth() ?? 0;
            // Example: 12 columns give a scale of 8/12 ≈ 0.667. Eight columns or fewer keep 1.
            gridScale = Plugin.Live && open && Kinds.ByToken(open.m_name) != null && cols > 8 ? 8f / cols : 1f;
            float pitch = basePitch * gridScale;
            if (Mathf.Approximately(__instance.m_elementSpace, pitch)) return;
            __instance.m_elementSpace = pitch;
            // Without this reset, vanilla sees an unchanged width and keeps the old layout.
            GridWidth(__instance) = -1;  // the vanilla size cache, so the rebuild is not skipped
        }

        // Put the vanilla pitch and cell size back and lay the grid out again.
        public static void RestoreGrid()
        {
            if (basePitch <= 0 || !InventoryGui.instance || GuiContainerGrid(InventoryGui.instance) is not InventoryGrid grid || !grid) return;
            grid.m_elementSpace = basePitch;
            GridWidth(grid) = -1;
            foreach (InventoryElement cell in GridCells(grid) ?? new List<InventoryElement>()) if (cell) cell.transform.localScale = Vector3.one;
        }

        // The cells themselves are scaled to match the pitch.
        [HarmonyPatch(typeof(InventoryGrid), "UpdateInventory")]
        [HarmonyPostfix]
        private static void ScaleWideGrid(InventoryGrid __instance)
        {
            if (!InventoryGui.instance || __instance != GuiContainerGrid(InventoryGui.instance)
                || GridCells(__instance) is not List<InventoryElement> cells || cells.Count == 0 || !cells[0]
                || Mathf.Approximately(cells[0].transform.localScale.x, gridScale)) return;
            foreach (InventoryElement cell in cells) if (cell) cell.transform.localScale = new Vector3(gridScale, gridScale, 1f);
        }

        // Optional tooltip line: where the storehouses would take this item (Filter.TooltipLine).
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        [HarmonyPostfix]
        private static void StoreInTooltip(ItemDrop.ItemData item, bool appending, ref string __result)
        {
            // Appended tooltips get no line, so it is shown once.
            if (appending || !Plugin.Live || Settings.StoreInTooltip?.Value != true) return;
            try
            {
                string line = Filter.TooltipLine(item);
                if (line != null) __result += "\n<color=#E8C77A>" + line + "</color>";
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"Storehouse: tooltip line skipped ({ex.Message})."); }
        }

        // The boss-trophy glow: a sprite beside the icon, a little larger, shown in the cells of a storehouse that hold
        // a boss trophy. Set each time the container grid lays out.
        private static readonly HashSet<Vector2i> bossAt = new HashSet<Vector2i>();
        private static Sprite bossGlow;

        [HarmonyPatch(typeof(InventoryGrid), "UpdateInventory")]
        [HarmonyPostfix]
        private static void BossGlow(InventoryGrid __instance, Inventory inventory)
        {
            if (!InventoryGui.instance || __instance != GuiContainerGrid(InventoryGui.instance)) return;
            if (GridCells(__instance) is not List<InventoryElement> cells) return;
            // Rebuilt on each layout, so trophies moved or taken out lose their glow.
            bossAt.Clear();
            Container open = GuiContainer(InventoryGui.instance);
            if (Plugin.Live && open && Kinds.ByToken(open.m_name) != null && inventory != null)
                foreach (ItemDrop.ItemData i in inventory.GetAllItems()) if (i?.m_dropPrefab && Settings.IsBossTrophy(i.m_dropPrefab.name)) bossAt.Add(i.m_gridPos);
            foreach (InventoryElement cell in cells)
            {
                if (!cell || !cell.m_icon) continue;
                Transform glow = cell.m_icon.transform.parent.Find("storehouse_boss");
                bool on = bossAt.Contains(cell.Position);
                // Glows are made only for cells that need one, then reused and toggled.
                if (!glow) { if (!on) continue; glow = MakeGlow(cell); }
                if (glow.gameObject.activeSelf != on) glow.gameObject.SetActive(on);
            }
        }

        private static Transform MakeGlow(InventoryElement cell)
        {
            // Built once and shared by every glow.
            if (bossGlow is null) bossGlow = GlowSprite();
            Sprite sprite = bossGlow;
            // A sibling of the icon, so it moves with the cell.
            var rt = cell.m_icon.rectTransform;
            var go = new GameObject("storehouse_boss", typeof(RectTransform), typeof(Image));
            var glow = (RectTransform)go.transform;
            glow.SetParent(rt.parent, false);
            glow.anchorMin = rt.anchorMin; glow.anchorMax = rt.anchorMax; glow.pivot = rt.pivot;
            glow.anchoredPosition = rt.anchoredPosition; glow.sizeDelta = rt.sizeDelta * 1.25f;
            // Taking the icon's index pushes the icon one later, and later siblings draw on top.
            glow.SetSiblingIndex(rt.GetSiblingIndex()); // immediately below the item icon
            var image = go.GetComponent<Image>();
            // Clicks pass through to the cell.
            image.sprite = sprite; image.raycastTarget = false;
            return glow;
        }

        // Soft radial gold: full near the center, faded toward the rim.
        private static Sprite GlowSprite()
        {
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                // r is 0 at the centre and 1 at the edge midpoints; corners reach about 1.41 and
                // are fully clear.
                float r = new Vector2(x + 0.5f - 32f, y + 0.5f - 32f).magnitude / 32f;
                // Example: r = 0.7 gives InverseLerp 0.5, SmoothStep 0.5, a 0.5 and alpha 0.45. a
                // is 1 up to r 0.4 and 0 from r 1.
                float a = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.4f, 1f, r)); // hold near the middle, fade at the rim
                px[y * 64 + x] = new Color(1f, 0.78f, 0.25f, 0.9f * a); // gold
            }
            // No mipmaps; the pixel copy in memory is released after upload.
            tex.SetPixels32(px); tex.Apply(false, true);
            return Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
        }

        private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> GridCells = AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");
        private static readonly AccessTools.FieldRef<InventoryGrid, int> GridWidth = AccessTools.FieldRefAccess<InventoryGrid, int>("m_width");

        // What a shift-click prefix hands to its postfix.
        private struct MoveState
        {
            public bool Watch;
            public bool Had;
            public bool Owner;
            public int Stack;
            public int Total;
            public string Name;
        }
    }
}
