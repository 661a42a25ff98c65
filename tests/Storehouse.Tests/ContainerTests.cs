/*
 * Each test boots a fresh game folder with Boot.Start and builds a store through Game.Build. It
 * then opens the store with OpenAt, so that InventoryGui shows that store's grid. Items come from
 * Game.Give and move by ShiftClick or Drag. Results are read back from the store's inventory, the
 * player's inventory (Mine), the notice text, the hover text and the grid's cells. Edit changes
 * the mod's config file and runs frames before the next step. The relog tests read the rebuilt
 * store from Game.World[1], so they depend on the order in which that list fills.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Calsato.Storehouse.Tests;

// The container jobs the way the example runs them: pieces built through the ghost, items given to the player, the
// inventory screen opened on the aimed-at store, shift-clicks and drags through InventoryGui, relogs.
public class ContainerTests
{
    /// <summary>
    /// Game.Build returns the object and a reason. The reason is asserted null, so a refused
    /// placement fails here instead of at the interact.
    /// </summary>
    private static Container Open(string slug, float x = 0f)
    {
        var (go, why) = Game.Build("piece_storehouse_" + slug, x, 3f);
        Assert.Null(why);
        return OpenAt(go);
    }

    /// <summary>
    /// Look comes first so the player aims at this object. Refresh makes the grid elements that
    /// Cell searches.
    /// </summary>
    private static Container OpenAt(GameObject go)
    {
        Game.Look(go);
        var c = go.GetComponent<Container>();
        Assert.True(c.Interact(Game.Player, false, false));
        InventoryGui.instance.Refresh();
        return c;
    }

    /// <summary>
    /// The null-conditional steps give null when the canvas or its text is absent, so the asserts
    /// compare against null instead of throwing.
    /// </summary>
    private static string Notice => GameObject.Find("storehouse_message_canvas")?.transform.Find("storehouse_message")?.GetComponent<TMP_Text>().text;
    private static Inventory Mine => Game.Player.GetInventory();
    /// <summary>
    /// First throws when no element sits at (x, y), so a wrong grid size fails here.
    /// </summary>
    private static InventoryElement Cell(int x, int y) => InventoryGui.instance.ContainerGrid.GetElements().First(e => e.Position.x == x && e.Position.y == y);

    /// <summary>
    /// The 70 frames give the game time to take in the edited file before the test goes on.
    /// </summary>
    private static void Edit(string section, string key, string value)
    {
        BepInEx.Configuration.ConfigFile.EditFile(Path.Combine(BepInEx.Paths.ConfigPath, "com.quavatro.storehouse.cfg"), section, key, value);
        Engine.Frames(70);
    }

    /// <summary>
    /// Wood goes in and ore is refused, with the notice naming the ore's store. The direct
    /// CanAddItem and AddItem calls and a drag to (3, 0) are refused too. The ore's stack stays at
    /// 20 and the crib holds only the wood.
    /// </summary>
    [Fact]
    public void WoodOnlyCribRefusesOreByShiftClickAddAndDragWithItsNotice()
    {
        Boot.Start();
        var crib = Open("timbercrib").GetInventory();
        var wood = Game.Give("Wood", 30);
        var ore = Game.Give("CopperOre", 20);

        InventoryGui.instance.ShiftClick(wood);
        InventoryGui.instance.ShiftClick(ore);
        Assert.True(crib.ContainsItem(wood));
        Assert.True(Mine.ContainsItem(ore));
        Assert.Equal("Copper ore goes in the Ore Bin.", Notice);

        Assert.False(crib.CanAddItem(ore));
        Assert.False(crib.AddItem(ore));
        Assert.False(InventoryGui.instance.Drag(ore, 20, true, new Vector2i(3, 0)));
        Assert.True(Mine.ContainsItem(ore));
        Assert.Equal(20, ore.m_stack);
        Assert.Single(crib.GetAllItems());
    }

    /// <summary>
    /// Widening Accepts lets the ore be dragged to (5, 1). After Accepts is narrowed again and the
    /// world reloaded, the saved ore is still at (5, 1), but fresh ore is refused.
    /// </summary>
    [Fact]
    public void AcceptsEditedInTheFileTakesOreAndSavedOreStillLoadsAfterItIsDropped()
    {
        Boot.Start();
        Edit("2 - Timber Crib", "Accepts", "Wood,CopperOre");
        var crib = Open("timbercrib").GetInventory();
        var ore = Game.Give("CopperOre", 20);
        Assert.True(InventoryGui.instance.Drag(ore, 20, true, new Vector2i(5, 1)));

        Edit("2 - Timber Crib", "Accepts", "Wood");
        Game.Relog();
        // After the relog the store is found by its index in Game.World, not by the reference held
        // before.
        var back = Game.World[1].GetComponent<Container>().GetInventory();
        Assert.Equal("CopperOre", back.GetItemAt(5, 1)?.m_dropPrefab.name);
        Assert.False(back.CanAddItem(Game.Give("CopperOre", 1)));
    }

    // Another mod's postfix saying yes after a refusal does not let the item in; the refusal is logged.
    private static void SayYes(ref bool __result) => __result = true;

    /// <summary>
    /// The postfix forces AddItem's result to true. Flint is still kept out and the log records the
    /// overruled yes. Wood still goes in, so only the refused item is held back. The finally block
    /// unpatches so later tests run without the postfix.
    /// </summary>
    [Fact]
    public void RefusalStandsAgainstALaterYesAndOnlyForThatItem()
    {
        Boot.Start();
        var crib = Open("timbercrib").GetInventory();
        var other = new Harmony("test.yes");
        try
        {
            other.Patch(AccessTools.Method(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData) }), postfix: new HarmonyMethod(typeof(ContainerTests), nameof(SayYes)));
            Assert.False(crib.AddItem(Game.Give("Flint", 5)));
            Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains("another mod answered yes after Storehouse refused Flint"));
            Assert.True(crib.AddItem(Game.Give("Wood", 5)));
        }
        finally { other.UnpatchAll("test.yes"); }
    }

    /// <summary>
    /// The chest lands at (2, 0) by its class, not by where it was put.
    /// </summary>
    [Fact]
    public void ArmorCofferPutsGearInItsClassCellsHintsTheEmptyOnesAndRefusesAFullClass()
    {
        Boot.Start();
        var coffer = Open("armorcoffer");
        var inv = coffer.GetInventory();
        var chest = Game.Give("ArmorBronzeChest", 1);
        InventoryGui.instance.ShiftClick(chest);
        InventoryGui.instance.ShiftClick(Game.Give("HelmetBronze", 1));
        Assert.True(InventoryGui.instance.Drag(Game.Give("HelmetIron", 1), 1, true, new Vector2i(7, 0)));
        InventoryGui.instance.Refresh();

        Assert.Equal(new Vector2i(2, 0), chest.m_gridPos);
        Assert.Equal(new[] { "HelmetBronze", "HelmetIron" }, new[] { 0, 1 }.Select(x => inv.GetItemAt(x, 0)?.m_dropPrefab.name));
        // Cell (4, 0) is empty and shows a legs hint at alpha 0.22.
        Assert.Equal(("ArmorLeatherLegs", 0.22f), (Cell(4, 0).m_icon.sprite.name, Cell(4, 0).m_icon.color.a));
        Assert.Contains("Helmet and trinket 2/2, chest 1/2, legs 0/2", Game.Hover());

        // Both helmet and trinket places are taken (2/2), so this third helmet stays with the
        // player and the notice explains why.
        var third = Game.Give("HelmetDrake", 1);
        InventoryGui.instance.ShiftClick(third);
        Assert.True(Mine.ContainsItem(third));
        Assert.StartsWith("All 2 helmet and trinket places", Notice);

        InventoryGui.instance.Hide();
        Game.Relog();
        var back = Game.World[1].GetComponent<Container>().GetInventory();
        Assert.Equal(new[] { "HelmetBronze", "HelmetIron", "ArmorBronzeChest" }, new[] { 0, 1, 2 }.Select(x => back.GetItemAt(x, 0)?.m_dropPrefab.name));
    }

    /// <summary>
    /// The legs are dragged to (0, 0) but land in row 3, and the shield lands in row 5. The empty
    /// helmet cell (0, 0) shows a hint.
    /// </summary>
    [Fact]
    public void ArmoryRailWearsEachPieceInItsRowCountsThemAndKeepsThemOverARelog()
    {
        Boot.Start();
        var rail = Open("armoryrail").GetInventory();
        var legs = Game.Give("ArmorBronzeLegs", 1);
        Assert.True(InventoryGui.instance.Drag(legs, 1, true, new Vector2i(0, 0)));
        InventoryGui.instance.ShiftClick(Game.Give("ShieldWood", 1));
        InventoryGui.instance.Refresh();

        Assert.Equal("ArmorBronzeLegs", rail.GetItemAt(0, 3)?.m_dropPrefab.name);
        Assert.Equal("ShieldWood", rail.GetItemAt(0, 5)?.m_dropPrefab.name);
        Assert.Equal("HelmetLeather", Cell(0, 0).m_icon.sprite.name);
        string hover = Game.Hover();
        Assert.Contains("Helmets 0/6, capes 0/6, chests 0/6, legs 1/6, weapons 0/6, shields 1/6", hover);
        Assert.Contains("rows: helmet, cape, chest, legs, weapon, shield.", hover);

        // The wooden shield already fills one of 6 shield places, so the sixth buckler is refused.
        // That refusal leaves the notice checked next.
        foreach (var _ in Enumerable.Range(0, 6)) InventoryGui.instance.ShiftClick(Game.Give("ShieldBronzeBuckler", 1));
        Assert.Equal("All 6 shield places are taken.", Notice);

        InventoryGui.instance.Hide();
        Game.Relog();
        var back = Game.World[1].GetComponent<Container>().GetInventory();
        Assert.Equal("ArmorBronzeLegs", back.GetItemAt(0, 3)?.m_dropPrefab.name);
        // After the relog the log reports that the layout was already in typed columns.
        Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains("Armory Rail: layout already in typed columns"));
    }

    /// <summary>
    /// Three forms with two pieces each make 6 pieces. Each needs its own cell inside the two rows,
    /// though the third form's row (Y 2) lies outside them.
    /// </summary>
    [Fact]
    public void ArrangeGivesEveryPieceACellWhenTheFormsOutnumberTheGridsHeight()
    {
        // Three dressed forms on a grid two high: the third form's pieces go with the leftovers.
        var items = Enumerable.Range(0, 3).SelectMany(f => new[]
        {
            new Outfits.Piece { Index = 2 * f, Prefab = "HelmetBronze", Type = "Helmet", Wearable = true, X = 0, Y = f },
            new Outfits.Piece { Index = 2 * f + 1, Prefab = "ArmorBronzeChest", Type = "Chest", Wearable = true, X = 2, Y = f },
        }).ToList();
        var target = Outfits.Arrange(items, 3, 6, 2);
        Assert.Equal(6, target.Values.Distinct().Count());
        Assert.All(target.Values, c => Assert.True(c.Y < 2));
    }

    /// <summary>
    /// The hover lists the kinds held. The tooltip line then follows each setting: the default
    /// text, nothing when appending, the Short text, nothing for an empty Custom format, and
    /// nothing once the file turns the line off.
    /// </summary>
    [Fact]
    public void CribHoverNamesItsKindsAndTooltipLineFollowsItsSettings()
    {
        Boot.Start();
        Open("timbercrib");
        InventoryGui.instance.ShiftClick(Game.Give("Wood", 40));
        InventoryGui.instance.ShiftClick(Game.Give("FineWood", 10));
        Assert.EndsWith("Wood only</color>\n<color=#b0a890>Holds Wood, Fine wood</color>", Game.Hover());

        var ore = ObjectDB.instance.GetItemPrefab("CopperOre").GetComponent<ItemDrop>().m_itemData;
        // Tip builds the tooltip of a one-item ore stack, passing appending through to the tooltip
        // call.
        string Tip(bool appending = false) => ItemDrop.ItemData.GetTooltip(ore, 1, false, 0, -1, appending);
        Assert.EndsWith("<color=#E8C77A>Storehouse: goes in the Ore Bin</color>", Tip());
        Assert.DoesNotContain("Storehouse", Tip(appending: true));
        Settings.TooltipStyle.Value = Settings.TooltipStyles.Short;
        Assert.EndsWith(">Storehouse: Ore Bin</color>", Tip());
        Settings.TooltipStyle.Value = Settings.TooltipStyles.Custom;
        Settings.TooltipFormat.Value = "";
        Assert.DoesNotContain("Storehouse", Tip());
        Edit("6 - Interface", "Store in item tooltips", "false");
        Settings.TooltipStyle.Value = Settings.TooltipStyles.Sentence;
        Assert.DoesNotContain("Storehouse", Tip());
    }

    /// <summary>
    /// The ninth stack (index 8) lands at (0, 1), so the first row holds eight.
    /// </summary>
    [Fact]
    public void RowsAreKeptAfterLoadWhileStacksLieBelowAndShrinkOnceTheyFit()
    {
        Boot.Start();
        var crib = Open("timbercrib");
        for (int i = 0; i < 9; i++) InventoryGui.instance.ShiftClick(Game.Give("Wood", 50));
        Assert.Equal(new Vector2i(0, 1), crib.GetInventory().GetAllItems()[8].m_gridPos);
        InventoryGui.instance.Hide();

        // With Rows set to 1, the reloaded grid stays 2 high because the ninth stack lies in row
        // 1. Taking out the stack at (3, 0) leaves eight, which fit in one row. The height drops
        // to 1 and the last stack moves into (3, 0).
        Kinds.Crib.Rows.Value = 1;
        Game.Relog();
        var inv = Game.World[1].GetComponent<Container>().GetInventory();
        Assert.Equal((2, 9), (inv.GetHeight(), inv.NrOfItems()));

        inv.RemoveItem(inv.GetItemAt(3, 0));
        Assert.Equal(1, inv.GetHeight());
        Assert.Equal(new Vector2i(3, 0), inv.GetAllItems().Last().m_gridPos);
    }

    /// <summary>
    /// Wood is dragged to row 2. On reopening, the scroll sits at 1 - 143/280 ≈ 0.489, a position
    /// the player's own scroll then overrides until the screen closes.
    /// </summary>
    [Fact]
    public void ContainerScreenOpensAtTheItemsScalesWideGridsGlowsForBossesAndRestores()
    {
        Boot.Start();
        Open("timbercrib");
        Assert.True(InventoryGui.instance.Drag(Game.Give("Wood", 10), 10, true, new Vector2i(0, 2)));
        InventoryGui.instance.Hide();
        OpenAt(Game.World[1]);
        Engine.Frames(5);
        var scroll = InventoryGui.instance.ContainerGrid.GetComponent<ScrollRect>();
        Assert.Equal(1f - 143f / 280f, scroll.verticalNormalizedPosition, 3);
        Engine.Frames(40);
        scroll.verticalNormalizedPosition = 0.2f;   // the player scrolls: kept
        Engine.Frames(5);
        Assert.Equal(0.2f, scroll.verticalNormalizedPosition, 3);
        InventoryGui.instance.Hide();
        Engine.Frames(2);
        OpenAt(Game.World[1]);   // reopened: at its items again
        Engine.Frames(5);
        Assert.Equal(1f - 143f / 280f, scroll.verticalNormalizedPosition, 3);

        // The 13-wide trophy hall shrinks the cells by 8/13. The spacing becomes 70 × 8/13 ≈ 43.08
        // and the scale ≈ 0.615.
        Open("trophyhall13x5", 8f);
        InventoryGui.instance.ShiftClick(Game.Give("TrophyBoar", 1));
        InventoryGui.instance.ShiftClick(Game.Give("TrophyEikthyr", 1));
        InventoryGui.instance.Refresh();
        var grid = InventoryGui.instance.ContainerGrid;
        Assert.Equal(70f * 8f / 13f, grid.m_elementSpace, 3);
        Assert.Equal(8f / 13f, Cell(0, 0).transform.localScale.x, 3);
        // Glows is true only when the cell has an active storehouse_boss child. The Eikthyr trophy
        // at x 1 glows and the boar at x 0 does not.
        bool Glows(int x) => Cell(x, 0).transform.Find("storehouse_boss") is { } g && g.gameObject.activeSelf;
        Assert.Equal((false, true), (Glows(0), Glows(1)));

        // RestoreGrid puts the spacing back to 70 and the cell scale back to 1.
        Patches.RestoreGrid();
        Assert.Equal((70f, 1f), (grid.m_elementSpace, Cell(0, 0).transform.localScale.x));
    }
}
