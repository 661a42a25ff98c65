/*
 * Lays the items of certain containers into typed places described by a per-store model, sizes the
 * container window to those places, and paints faint ghost icons in empty places to show what
 * would add to the display. A Harmony postfix on the inventory window's update drives the visible
 * part: on the first update for a newly opened container it calls Fit, then LiveHints builds
 * per-cell hint and blocked arrays that the element loop applies. Place and Cell answer where a
 * dropped item should land, using the model's Basis and With to test whether the item raises
 * Shown. The static busy flag keeps Fit and Sorted from running inside each other, and the hint
 * arrays are memoised on a signature of the contents. An optional self-check compares these
 * incremental answers with full solves and logs any difference.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Object = UnityEngine.Object;
using UnityEngine;
using UnityEngine.UI;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace Calsato.Storehouse;

internal static class TypedSlots
{
  /// <summary>
  /// Accessors for non-public game fields, read and written through AccessTools field references.
  /// </summary>
  private static readonly AccessTools.FieldRef<Container, ZNetView> View = AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
  private static readonly AccessTools.FieldRef<Container, bool> Loading = AccessTools.FieldRefAccess<Container, bool>("m_loading");
  private static readonly AccessTools.FieldRef<Inventory, int> InvWidth = AccessTools.FieldRefAccess<Inventory, int>("m_width");
  private static readonly AccessTools.FieldRef<Inventory, int> InvHeight = AccessTools.FieldRefAccess<Inventory, int>("m_height");
  /// <summary>
  /// May be null when Inventory has no method of that name; Changed(inv) guards the call with ?..
  /// </summary>
  private static readonly MethodInfo changed = AccessTools.Method(typeof(Inventory), "Changed");
  /// <summary>
  /// Keys already warned about, title plus height, so each overflow warning is logged once per
  /// height.
  /// </summary>
  private static readonly HashSet<string> told = new(StringComparer.Ordinal);

  private static bool busy;                                     // our own yields to each other
  private static readonly AccessTools.FieldRef<InventoryGui, Container> OpenContainer = AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
  private static readonly AccessTools.FieldRef<InventoryGui, InventoryGrid> ContainerGrid = AccessTools.FieldRefAccess<InventoryGui, InventoryGrid>("m_containerGrid");
  private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> Elements = AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");

  /// <summary>
  /// Sprite cache by prefab name; an entry whose sprite has been destroyed is looked up again.
  /// </summary>
  private static readonly Dictionary<string, Sprite> icons = new(StringComparer.Ordinal);
  // what we dimmed or hid, to put back
  private static readonly HashSet<InventoryElement> hinted = new();
  /// <summary>
  /// Elements whose game objects were deactivated here, so they can be reactivated when no longer
  /// blocked.
  /// </summary>
  private static readonly HashSet<InventoryElement> blocked = new();
  /// <summary>
  /// The container seen by the last window update; a change triggers Fit and invalidates the hint
  /// memo.
  /// </summary>
  private static Container opened;

  /// <summary>
  /// Memo key for LiveHints: the container and a contents signature; hintCells and blockedCells are
  /// always rebuilt together.
  /// </summary>
  private static Container hintFor;
  private static int hintSig;
  private static string[] hintCells;
  private static bool[] blockedCells;

  // how many answers the self-check compared, and how many of them said something different
  private static int compared;
  private static int differed;

  /// <summary>
  /// A kind is a typed store only with a slug and a rule, not a mannequin, and a rule that is an
  /// EquipRules method other than "Mannequin".
  /// </summary>
  public static bool Is(Kind kind) =>
    kind != null && kind.Slug is not null && kind.Rule is not null
    && !Mannequins.Is(kind) && kind.Rule.Method.DeclaringType == typeof(EquipRules)
    && kind.Rule.Method.Name != "Mannequin";

  // The store's model, where every answer comes from; null where it does not take any answering for.
  public static StoreModel Model(Kind kind)
  {
    StoreModel m;
    // Null also when no model folder is set or the loaded model lacks Equip, Classes or CellClass.
    return Is(kind) && Settings.ModelFolder is not null
      && (m = StoreModel.Get(kind.Slug!, kind.Piece, kind.Title)) is { Equip: not null, Classes: not null, CellClass: not null }
      ? m : null;
  }

  // Whether this inventory is one of the stores.
  public static bool Holds(Inventory inv) => inv != null
    && Model(Kinds.ByToken(inv.GetName())) is not null;

  // the window's placed height for as many rows as it holds places, and nothing though the model were not read in
  public static int? Rows(Kind kind, int width)
  {
    StoreModel m;
    // Ceiling division of places by width: 10 places at width 4 gives (10+3)/4 = 3 rows; Math.Max
    // keeps at least one row for a model with no places.
    return width > 0 && (m = Model(kind)) is not null
      ? Math.Max(1, (m.CellClass.Length + width - 1) / width)
      : null;
  }

  // ---- the model's answer -----------------------------------------------------------------------------------

  private static int CellOf(Inventory inv, ItemDrop.ItemData it)
  {
    // Row-major index; -1 for x outside the width or a negative y. y beyond the height is not
    // checked here, so callers bound the result themselves.
    return it.m_gridPos.x < 0 || it.m_gridPos.x >= inv.GetWidth() || it.m_gridPos.y < 0 ? -1
      : it.m_gridPos.y * inv.GetWidth() + it.m_gridPos.x;
  }

  // which class a cell holds
  public static int ClassOf(StoreModel m, Inventory inv, ItemDrop.ItemData it)
  {
    // -1 when there is no model or the item's cell lies outside the model's places.
    int cell = m?.CellClass is not null ? CellOf(inv, it) : -1;
    return cell >= 0 && cell < m.CellClass.Length ? m.CellClass[cell] : -1;
  }

  // Where this item is to go: a cell, or -1 with the reason it is not this store's to take.
  public static int Cell(Kind kind, StoreModel m, Inventory inv, ItemDrop.ItemData item, int x, int y,
    out string why, ItemDrop.ItemData leaving = null)
  {
    why = null;
    int w = inv.GetWidth();
    // Places counted are capped by both the model and the current grid, so a smaller window never
    // indexes past it.
    int cells = Math.Min(m.CellClass.Length, w * inv.GetHeight());
    // The drop target as a cell index, or -1 when the drop is off the grid or beyond the counted
    // places.
    int dropped = x >= 0 && x < w && y >= 0 && y * w + x < cells ? y * w + x : -1;
    // Indices of every class whose rule takes the item, in class order.
    var classes = Enumerable.Range(0, m.Classes.Count)
      .Where(c => m.Classes[c].Takes(item)).ToList();

    // A move inside the store: no display test, only whether the target place's class takes it.
    if (inv.GetAllItems().Contains(item))
    {
      // already one of its own: leave it where the drag put it, or put it back where it is
      return dropped >= 0 && classes.Contains(m.CellClass[dropped]) ? dropped : CellOf(inv, item);
    }

    string name = Localization.instance.Localize(item.m_shared.m_name);
    string label = kind.Shown ?? kind.Title;
    if (classes.Count == 0)                                        // nothing here takes it
    {
      why = "The " + label + " has no place for " + name + ".";
      return -1;
    }

    // The current contents with a prefab, minus the item being swapped out, so a swap is judged as
    // if it had already left.
    var gear = inv.GetAllItems().Where(it => it is { m_shared: not null } && it.m_dropPrefab != null
      && it != leaving).ToList();
    // No basis for an item without a drop prefab; Improves returns true for such an item before
    // basis is read.
    var basis = item.m_dropPrefab != null ? m.Basis(inv, gear) : null;
    int before = basis?.Shown ?? 0;

    // the place it was dropped on, where that class takes it, the place is free and the model shows more
    if (dropped >= 0 && classes.Contains(m.CellClass[dropped]) && Free(dropped)
      && Improves(m.CellClass[dropped]))
      return dropped;

    // A place held by the leaving item counts as free, so a swap can land where that item was.
    bool Free(int cell)
    {
      var got = inv.GetItemAt(cell % w, cell / w);
      return got == null || got == leaving;
    }

    // whether, in that class, the model would now show more than before
    bool Improves(int c)
    {
      if (!item.m_dropPrefab) return true;
      // Shown with the item added in class c, compared with Shown before it.
      int after = basis.With(item, c, false).Shown;
      if (Checking)
        Check(m, item.m_dropPrefab.name + " into " + m.Classes[c].Name, $"{before} -> {after}",
          $"{Scratch(m, inv, gear, (ItemDrop.ItemData)null, c)} -> {Scratch(m, inv, gear, item, c)}");
      return after > before;
    }

    int First(int c)                                              // a class's first free place
    {
      return Enumerable.Range(m.Classes[c].First, m.Classes[c].Places.Count)
        .Where(k => k < cells && Free(k)).DefaultIfEmpty(-1).First();
    }

    // The dropped-on place's class is tried first; OrderBy is stable, so the rest keep class
    // order.
    foreach (int c in classes.OrderBy(c => dropped >= 0 && m.CellClass[dropped] == c ? 0 : 1))
    {
      var got = First(c);
      if (got >= 0 && Improves(c)) return got;
    }

    // From here no free place both takes the item and raises Shown; the rest only picks the
    // message.
    var first = m.Classes[classes[0]];
    // Every taking class is full; the message quotes the first class's count.
    if (classes.All(c => First(c) < 0))
    {
      why = $"All {first.Places.Count} {first.Name} places of the {label} are taken.";
      return -1;
    }

    // Some place is free but nothing improves: test whether the item fits the places at all, first
    // at true size in some turn, then at any positive scale.
    var fits = classes.SelectMany(c => m.Classes[c].Places).ToList();
    var sized = fits.Where(k => StoreModel.FitTurn(m.Equip[k], item, EquipFit.TrueSize) is not null).ToList();

    if (sized.Count == 0) sized = fits.Where(k => StoreModel.MaxScale(m.Equip[k], item, EquipFit.TrueSize, m.Floor) > 0).ToList();

    if (sized.Count == 0)
    {
      why = $"{name} is too big for the {label}'s {first.Name} places, even at half size.";
      return -1;
    }

    // The first fitting place with a pile gives the full-pile message; otherwise the distinct
    // names of the fitting places are listed.
    int full = sized.Where(k => m.Equip[k].Pile >= 0).DefaultIfEmpty(-1).First();
    why = full >= 0
      ? $"The {label}'s {m.Equip[full].Name} piles are full to the top."
      : "The " + label + "'s " + string.Join(" and ", sized.Select(k => m.Equip[k].Name).Distinct()) + " places are taken.";
    return -1;
  }

  // What a drop into the store is to land as.
  public static bool Place(Inventory inv, ItemDrop.ItemData item, ref int x, ref int y, out string why,
    ItemDrop.ItemData leaving = null)
  {
    why = null;
    var kind = Kinds.ByToken(inv.GetName());
    StoreModel m = Model(kind);
    // Not a store: the drop goes ahead unchanged.
    if (m == null) return true;
    int cell = Cell(kind, m, inv, item, x, y, out why, leaving);
    // -1 without a reason, an item already here at an off-grid position, lets the drop stand; with
    // a reason the caller gets false and the message.
    if (cell < 0) return why == null;
    // Cell index back to grid coordinates: width 5, cell 12 gives x 2, y 2.
    x = cell % inv.GetWidth();
    y = cell / inv.GetWidth();
    return true;
  }

  // ---- make it so -------------------------------------------------------------------------------------------

  // Where everything is to sit, or null where this store's places cannot take it all. 'keep' leaves whatever
  // already sits in a place of a class that takes it; 'pinned' does so only for the items it picks.
  private static Dictionary<ItemDrop.ItemData, int> Plan(List<ItemDrop.ItemData> gear, StoreModel m, int w,
    int cells, bool keep, Func<ItemDrop.ItemData, bool> pinned)
  {
    // claimed maps each place to its item, to maps each item to its place; both grow together so
    // no place is given twice.
    var claimed = new ItemDrop.ItemData[cells];
    var to = new Dictionary<ItemDrop.ItemData, int>();
    // Reading order, top row first, so earlier items win when two want the same place.
    var order = gear.OrderBy(it => it.m_gridPos.y).ThenBy(it => it.m_gridPos.x).ToList();
    // First pass: items already in a place whose class takes them stay there, for all items with
    // keep or only pinned ones.
    foreach (var it in order)
      if ((keep || pinned?.Invoke(it) == true) && Keep(it, out int c) && claimed[c] == null)
        { claimed[c] = it; to[it] = c; }
    // classes with a place it fits at its own size first
    foreach (var it in order.Where(it => !to.ContainsKey(it)))
      foreach (int c in Enumerable.Range(0, m.Classes.Count).Where(c => m.Classes[c].Takes(it))
        .OrderBy(c => it.m_dropPrefab && m.Classes[c].Places.Any(k => StoreModel.FitTurn(m.Equip[k], it, EquipFit.TrueSize) is not null) ? 0 : 1)
        .ThenBy(c => c))
      {
        // The first unclaimed place of that class; break after the first class that has one.
        int got = Enumerable.Range(m.Classes[c].First, m.Classes[c].Places.Count)
          .Where(k => k < cells && claimed[k] == null).DefaultIfEmpty(-1).First();
        if (got >= 0) { claimed[got] = it; to[it] = got; break; }
      }
    // Last pass for items no class took or no taking class had room for: their own place if free,
    // else the first free cell anywhere, so every item ends placed or the plan fails.
    foreach (var it in order.Where(it => !to.ContainsKey(it)))
      {
          int kept = At(it);
          int c = kept >= 0 && claimed[kept] == null ? kept : Enumerable.Range(0, cells)
            .Where(k => claimed[k] == null).DefaultIfEmpty(-1).First();
      if (c < 0) return null;                                   // more than the store holds: leave it be
      claimed[c] = it; to[it] = c;
    }
    return to;

    int At(ItemDrop.ItemData it)
    {
      // Like CellOf, but also -1 past the last counted place.
      return it.m_gridPos.x < 0 || it.m_gridPos.x >= w || it.m_gridPos.y < 0 || it.m_gridPos.y * w + it.m_gridPos.x >= cells
        ? -1 : it.m_gridPos.y * w + it.m_gridPos.x;
    }

    bool Keep(ItemDrop.ItemData it, out int cell)
    {
      int c = At(it);
      cell = c;
      // The CellClass bound matters because the grid can hold more cells than the model has
      // places.
      return c >= 0 && c < m.CellClass.Length && m.Classes[m.CellClass[c]].Takes(it);
    }
  }

  private static bool Mine(Container c)
  {
    // Only the owner of a valid network view rearranges, and not while the container is still
    // loading; nv && checks the view has not been destroyed.
    return View(c) is { } nv && nv && nv.IsValid() && nv.IsOwner() && !Loading(c);
  }

  private static void Changed(Inventory inv)
  {
    // Calls the game's change notification by reflection, passing each parameter's default or a
    // zero value, so any parameter list works.
    changed?.Invoke(inv, changed.GetParameters().Select(p => p.HasDefaultValue ? p.DefaultValue
      : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray());
  }

  private static void Size(Container c, Inventory inv, int w, int h)
  {
    // Container and inventory get the same size so they agree on the grid.
    c.m_width = InvWidth(inv) = w;
    c.m_height = InvHeight(inv) = h;
  }

  private static bool Apply(Dictionary<ItemDrop.ItemData, int> plan, int w)
  {
    // Only items whose position differs count, so an unchanged layout raises no change.
    bool moved = false;
    foreach (var kv in plan)
      if (kv.Key.m_gridPos.x != kv.Value % w || kv.Key.m_gridPos.y != kv.Value / w)
      {
        // only the position, as the game's own move does
        kv.Key.m_gridPos = new Vector2i(kv.Value % w, kv.Value / w);
        moved = true;
      }
    return moved;
  }

  // ---- load and drop ----------------------------------------------------------------------------------------

  // The window sized to the store's places and everything laid into them; a store holding more than its places
  // keeps its size until it holds fewer. Where this client does not own it, only grown to show what it holds.
  public static void Fit(Container c)
  {
    Kind kind = c ? Kinds.ByToken(c.m_name) : null;
    StoreModel m;
    Inventory inv;
    // Skips while busy, when not live, or for containers that are not typed stores.
    if (busy || !Plugin.Live || (m = Model(kind)) == null || (inv = c.GetInventory()) == null) return;
    var gear = inv.GetAllItems().Where(it => it is { m_shared: not null }).ToList();
    // The lowest row in use, -1 when empty; used to keep every item visible.
    int last = gear.Count == 0 ? -1 : gear.Max(it => it.m_gridPos.y);
    busy = true;
    try
    {
      if (!Mine(c))
      {
        // A non-owner never moves items or shrinks; it only adds rows so items below the last row
        // show.
        if (last >= inv.GetHeight()) Size(c, inv, inv.GetWidth(), last + 1);
        return;
      }
      int w = kind.Width;
      int h = kind.Height;
      bool resized = inv.GetWidth() != w || inv.GetHeight() != h;
      // keep=true: items already in a place that takes them stay where they are.
      var plan = Plan(gear, m, w, w * h, true, null);
      // More stacks than places: keep the current width and enough rows for the lowest item, then
      // plan again on that larger grid.
      if (plan == null)
      {
        w = inv.GetWidth();
        h = Math.Max(inv.GetHeight(), last + 1);
        if (told.Add(kind.Title + h))
          Plugin.Log.LogWarning($"{kind.Title}: keeps {w}x{h}: it holds {gear.Count} stacks, more than its" +
            $" {m.CellClass.Length} places; it takes {kind.Width}x{kind.Height} once it holds fewer.");
        resized = inv.GetWidth() != w || inv.GetHeight() != h;
        if ((plan = Plan(gear, m, w, w * h, true, null)) == null) return;
      }
      if (resized)
      {
        Plugin.Log.LogInfo($"{kind.Title}: window {inv.GetWidth()}x{inv.GetHeight()} -> {w}x{h}" +
          $" ({m.CellClass.Length} places: {string.Join(", ", m.Classes.Select(x => $"{x.Places.Count} {x.Name}"))}).");
        Size(c, inv, w, h);
      }
      // Notifies a change when anything moved or the window was resized.
      if (Apply(plan, w) | resized) Changed(inv);
    }
    catch (Exception ex)
    {
      // A failure leaves the window as is; busy is still cleared in finally.
      Plugin.Log.LogError($"{kind.Title}: could not fit the window to its places; left as it is ({ex.Message}).");
    }
    finally
    {
      busy = false;
    }
  }

  // After a sort: everything laid into the places again, favourites kept where they are.
  public static void Sorted(Container c)
  {
    Kind kind = c ? Kinds.ByToken(c.m_name) : null;
    StoreModel m;
    Inventory inv;
    if (busy || !Plugin.Live || (m = Model(kind)) == null || !Mine(c) || (inv = c.GetInventory()) == null) return;
    busy = true;
    try
    {
      // keep=false with favourites pinned: only favourites keep their places, everything else is
      // laid out again in reading order; a null plan moves nothing.
      var plan = Plan(inv.GetAllItems().Where(it => it is { m_shared: not null }).ToList(), m, inv.GetWidth(),
        inv.GetWidth() * inv.GetHeight(), false, Mannequins.Favorited);
      if (plan != null && Apply(plan, inv.GetWidth())) Changed(inv);
    }
    finally
    {
      busy = false;
    }
  }

  // ---- the dots: where an item would land now --------------------------------------------------------------

  // how full each class of places is
  public static string Counts(Container c)
  {
    StoreModel m = Model(Kinds.ByToken(c.m_name));
    Inventory inv = m is null ? null : c.GetInventory();
    if (inv == null) return null;
    var got = new int[m.Classes.Count];
    foreach (var it in inv.GetAllItems())
      if (it is { m_shared: not null })
      {
        // Counts an item only when its place's class also takes it, so stray items in a class's
        // places are not counted.
        int k = ClassOf(m, inv, it);
        if (k >= 0 && m.Classes[k].Takes(it)) got[k]++;
      }
    var text = string.Join(", ", Enumerable.Range(0, m.Classes.Count)
      .Select(k => $"{m.Classes[k].Name} {got[k]}/{m.Classes[k].Places.Count}"));
    // The first letter upper-cased, e.g. "shields 2/4, axes 0/6" becomes "Shields 2/4, axes 0/6";
    // null when the model has no classes.
    return text.Length > 0 ? char.ToUpperInvariant(text[0]) + text[1..] : null;
  }

  private static Sprite Icon(string prefab)
  {
    if (prefab == null) return null;
    // Without an object database a null is cached, and the next call tries again because !sprite
    // is true for null.
    if (!icons.TryGetValue(prefab, out var sprite) || !sprite)
      icons[prefab] = sprite = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()
        ?.m_itemData?.m_shared?.m_icons is { Length: > 0 } icon ? icon[0] : null : null;
    return sprite;
  }

  // The item to ghost in each empty place of the open store, or a place marked as of no use; memoised on the
  // model, the window's size and what the store holds where.
  private static string[] LiveHints(Kind kind, StoreModel m, Inventory inv)
  {
    // A hash of model version, window size and each item's prefab and position; any of these
    // changing forces a rebuild.
    int sig = m.Version * 31 + inv.GetWidth() * 7 + inv.GetHeight();
    foreach (var it in inv.GetAllItems())
      if (it is { m_shared: not null })
        sig = sig * 31 + (it.m_dropPrefab ? it.m_dropPrefab.name.GetHashCode() : 0)
          + it.m_gridPos.x * 131 + it.m_gridPos.y * 7919;
    // Same container and same signature: the previous arrays are reused.
    if (hintCells != null && hintFor == opened && sig == hintSig) return hintCells;
    hintFor = opened;
    hintSig = sig;
    int w = inv.GetWidth();
    int cells = Math.Min(m.CellClass.Length, w * inv.GetHeight());
    hintCells = new string[cells];
    blockedCells = new bool[cells];
    var filter = kind?.Filter;
    var gear = inv.GetAllItems().Where(it => it is { m_shared: not null } && it.m_dropPrefab).ToList();
    var basis = m.Basis(inv, gear);
    int before = basis.Shown;
    for (int klass = 0; klass < m.Classes.Count; klass++)
    {
      var cls = m.Classes[klass];
      // The empty places of this class inside the counted cells.
      var open = Enumerable.Range(cls.First, cls.Places.Count)
        .Where(k => k < cells && inv.GetItemAt(k % w, k / w) == null).ToList();
      if (open.Count == 0) continue;
      // Candidate prefabs are the hints of the class's places, kept only if a sample exists, the
      // class takes it and the store's filter allows it.
      var takes = Enumerable.Range(cls.First, cls.Places.Count)
        .Select(k => m.CellHint[k])
        .Where(h => h != null).Distinct()
        .Where(h => { var probe = Sample(h); return probe != null && cls.Takes(probe)
          && filter?.Allows(probe) != false; }).ToList();       // the ghost says what the rule would keep, not what the model alone would allow
      // Candidates that alone would raise Shown in this class.
      var more = takes.Where(h => basis.With(Sample(h), klass, false).Shown > before).ToList();
      // how many more of them would still show, hung one after another
      var work = new List<string>(more);
      var scratch = basis;
      int wanted = 0;
      // Greedy count: keep adding the first candidate while it raises Shown, drop it once it does
      // not. With 3 open places and candidates a and b, a, a, then b gives wanted 3 if the third a
      // adds nothing.
      while (wanted < open.Count && work.Count > 0)
      {
        var next = scratch.With(Sample(work[0]), klass, true);
        if (next.Shown > scratch.Shown) { scratch = next; wanted++; }
        else work.RemoveAt(0);
      }
      if (Checking) CheckHints(m, inv, gear, cls.Name, klass, takes, more, wanted, open.Count);
      // The first wanted open places get a ghost, the place's own hint if it helps, otherwise
      // candidates in turn; the remaining open places are marked blocked.
      for (int i = 0; i < open.Count; i++)
        if (i < wanted && more.Count > 0)
          hintCells[open[i]] = more.Contains(m.CellHint[open[i]]) ? m.CellHint[open[i]] : more[i % more.Count];
        else blockedCells[open[i]] = true;
    }
    if (Checking)
    {
      // The counters are reset after each line, so every line covers only the answers since the
      // previous one.
      Plugin.Log.LogInfo($"Placement self-check: {kind?.Title}: {compared} answers compared with a solve from scratch" +
        $" since the last line, {differed} differ.");
      compared = differed = 0;
    }
    return hintCells;
  }

  private static bool Checking => Settings.PlacementCheck?.Value == true;

  private static void Check(StoreModel m, string what, string replay, string scratch)
  {
    compared++;
    // Equal answers only count as compared; a difference is counted and logged.
    if (replay == scratch) return;
    differed++;
    Plugin.Log.LogWarning($"Placement self-check: {m.Title}: {what}: replay {replay}, from scratch {scratch}.");
  }

  private static int Scratch(StoreModel m, Inventory inv, List<ItemDrop.ItemData> gear, ItemDrop.ItemData more, int klass)
    => Scratch(m, inv, gear, more is null ? new List<ItemDrop.ItemData>() : new List<ItemDrop.ItemData> { more }, klass);

  /// <summary>
  /// Solves from nothing: added items are forced into klass, the rest into the class of their
  /// current place.
  /// </summary>
  private static int Scratch(StoreModel m, Inventory inv, List<ItemDrop.ItemData> gear,
    List<ItemDrop.ItemData> more, int klass)
    => m.Solve(gear.Concat(more).ToList(), EquipFit.TrueSize,
      g => more.Contains(g) ? klass : ClassOf(m, inv, g), false, true).Shown;

  // the ghosts against the solver asked from nothing
  private static void CheckHints(StoreModel m, Inventory inv, List<ItemDrop.ItemData> gear, string block, int klass,
    List<string> takes, List<string> more, int wanted, int empty)
  {
    // Rebuilds the candidate list and the greedy count with full solves, for comparison with
    // LiveHints.
    int before = Scratch(m, inv, gear, (ItemDrop.ItemData)null, klass);
    var would = takes.Where(h => Scratch(m, inv, gear, Sample(h), klass) > before).ToList();
    Check(m, $"{block}: kinds that still show", string.Join(", ", more), string.Join(", ", would));

    var gained = new List<ItemDrop.ItemData>();
    int shown = before;
    while (gained.Count < empty)
    {
      bool got = false;
      foreach (string h in would)
      {
        var hung = new List<ItemDrop.ItemData>(gained) { Sample(h) };
        int meant = Scratch(m, inv, gear, hung, klass);
        if (meant > shown) { gained = hung; shown = meant; got = true; break; }
      }
      if (!got) break;
    }
    Check(m, $"{block}: how many more show", wanted.ToString(), gained.Count.ToString());
  }

  private static ItemDrop.ItemData Sample(string prefab)
  {
    GameObject p = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
    var item = p?.GetComponent<ItemDrop>()?.m_itemData;
    if (item == null) return null;
    // The clone gets the prefab as its drop prefab, so checks that read m_dropPrefab treat it like
    // a real item.
    var copy = item.Clone();
    copy.m_dropPrefab = p;
    return copy;
  }

  /// <summary>
  /// Runs after every update of the container window.
  /// </summary>
  [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
  [HarmonyPostfix]
  private static void Hints(InventoryGui __instance)
  {
    try
    {
      Container open = OpenContainer(__instance);
      var grid = ContainerGrid(__instance);
      // Nothing to do without a grid or its element list.
      if (!grid || Elements(grid) is not { } set) return;
      // Outside a typed store m and inv stay null, and the loop below puts back whatever was
      // ghosted or hidden.
      StoreModel m = Plugin.Live && open ? Model(Kinds.ByToken(open.m_name)) : null;
      Inventory inv = m != null ? open.GetInventory() : null;
      // fitted here, the first update per opening
      if (inv != null && open != opened) Fit(open);
      opened = open;
      string[] cells = inv != null ? LiveHints(Kinds.ByToken(open.m_name), m, inv) : null;
      foreach (var e in set)
      {
        if (e?.m_icon == null) continue;
        var pos = e.Position;
        // The element's place index in row-major order, -1 when no store is open.
        int cell = inv != null ? pos.y * inv.GetWidth() + pos.x : -1;
        // A ghost appears only on an empty element inside the hint array whose hint has an icon.
        if (cell >= 0 && cell < cells.Length && inv.GetItemAt(pos.x, pos.y) == null
          && Icon(cells[cell]) is { } sprite)
        {
          e.m_icon.enabled = true;                                // the icon only where the model shows something
          e.m_icon.sprite = sprite;
          // A faint white tint, so the ghost reads as a hint and not as an item.
          e.m_icon.color = new Color(1f, 1f, 1f, 0.22f);
          hinted.Add(e);
        }
        else if (hinted.Remove(e)) e.m_icon.color = Color.white;

        // an empty place beyond the model's, or one where nothing would show more: hidden
        bool noneed = cell >= 0 && inv.GetItemAt(pos.x, pos.y) == null
          && (cell >= m.CellClass.Length || blockedCells != null && cell < blockedCells.Length && blockedCells[cell]);
        // Hides the element and records it; once it is no longer excluded, including after the
        // store closes and cell becomes -1, it is shown again.
        if (noneed && e is { gameObject.activeSelf: true }) { e.gameObject.SetActive(false); blocked.Add(e); }
        else if (!noneed && blocked.Remove(e)) e.gameObject.SetActive(true);
      }
    }
    catch (Exception ex)
    {
      // Any failure only logs and leaves the window as it stands, so a later update can try again.
      Plugin.Log.LogWarning($"Typed slots: hints off ({ex.Message}).");
    }
  }
}
