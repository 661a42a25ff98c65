/*
 * Covers the chest skin hotkey, the fill and coverage console commands, and the rendered piece
 * icons. Hotkey tests press Ctrl+K and read the centre notice through Notice. Console tests run a
 * line through Terminal.Run, with standard output captured. Stores are read through their
 * Container inventory. The saved skin choices sit in a JSON file in the config folder, so whether
 * that file exists, and what it holds, shows what was stored.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

namespace Calsato.Storehouse.Tests;

public class SkinConsoleIconTests
{
    static string SkinFile => Path.Combine(Paths.ConfigPath, "com.joostdrasavan.storehouse.skins.json");

    // The hotkey as the player presses it: held for one frame, read by the plug-in's Update.
    static void PressSkinKey()
    {
        Input.Press(KeyCode.LeftControl, KeyCode.K);
        Engine.Frames(1);
    }

    // The mod's own copy of the centre text, or the game's centre message when the hud has no text to copy.
    static string Notice() =>
        GameObject.Find("storehouse_message_canvas")?.transform.Find("storehouse_message")?.GetComponent<TMPro.TMP_Text>()?.text
        ?? MessageHud.instance.m_lastCenter;

    // What the console printed while running one line.
    static string Console(string line)
    {
        var was = System.Console.Out;
        var output = new StringWriter();
        // The earlier writer is restored in finally, so a command that throws does not leave
        // output redirected for later tests.
        System.Console.SetOut(output);
        try { Terminal.Run(line); }
        finally { System.Console.SetOut(was); }
        return output.ToString();
    }

    static Inventory Store(GameObject piece) => piece.GetComponent<Container>().GetInventory();

    [Fact]
    public void HotkeyCyclesAChestSkinSavesItAppliesItAfterARelogAndWrapsBackToNone()
    {
        Boot.Start();
        var chest = Game.Build("piece_chest_wood", 2, 0).piece;
        // The id outlives the relog and is used to find the chest's new object afterward.
        int id = Game.IdOf(chest);
        Game.Look(chest);

        PressSkinKey();
        Assert.Equal("Skin: Timber Crib", Notice());
        // The saved entry pairs the chest with the crib slug.
        Assert.Contains("\": \"crib\"", File.ReadAllText(SkinFile));

        Game.Relog();
        chest = Game.World[id];
        Assert.NotNull(chest.transform.Find("storehouse_crib"));
        // The skin adds a storehouse_crib child and disables the chest's own mesh renderer rather
        // than removing it.
        Assert.False(chest.transform.Find("New/mesh").GetComponent<Renderer>().enabled);

        // Ten more presses go through every store skin and back to none: the chest's own look returns.
        Game.Look(chest);
        for (int i = 0; i < 10; i++) PressSkinKey();
        Assert.Equal("Skin: none", Notice());
        // With the skin cleared no key-value pair is left in the file, the SkinState component is
        // gone and the chest's mesh shows again.
        Assert.DoesNotContain("\":", File.ReadAllText(SkinFile));
        Assert.False(chest.GetComponent<SkinState>());
        Assert.True(chest.transform.Find("New/mesh").GetComponent<Renderer>().enabled);
    }

    [Fact]
    public void HotkeyIsIgnoredWhileAMenuOrTheConsoleIsOpenAndRefusesStoresCartsAndEmptyAir()
    {
        Boot.Start();
        var chest = Game.Build("piece_chest_wood", 2, 0).piece;
        Game.Look(chest);
        try
        {
            // The console, a menu and an open container are each set on their own before one
            // press. The finally resets the static flags so other tests start clear.
            global::Console.Create();
            global::Console.m_visible = true;
            PressSkinKey();
            global::Console.m_visible = false;
            Menu.m_visible = true;
            PressSkinKey();
            Menu.m_visible = false;
            InventoryGui.instance.Show(chest.GetComponent<Container>());
            PressSkinKey();
            InventoryGui.instance.Hide();
        }
        finally { global::Console.m_visible = false; Menu.m_visible = false; }
        // Neither a skin nor a saved file appears, so all three presses were ignored.
        Assert.False(chest.GetComponent<SkinState>());
        Assert.False(File.Exists(SkinFile));

        // Three refusals follow: nothing looked at, a store piece and a cart. Each gives its own
        // notice and still saves nothing.
        Game.Look(null);
        PressSkinKey();
        Assert.Equal("Skin: look at a chest first", Notice());
        Game.Look(Game.Build("piece_storehouse_timbercrib", -4, 0).piece);
        PressSkinKey();
        Assert.Equal("Skin: Storehouse pieces keep their own look", Notice());
        Game.Look(Game.Build("Cart", 6, 0).piece);
        PressSkinKey();
        Assert.Equal("Skin: only for chests that are building pieces", Notice());
        Assert.False(File.Exists(SkinFile));
    }

    [Fact]
    public void FillIsACheatThenFillsWithWhatTheStoreTakesTrophiesOnePerSlotAndCoverageIsWritten()
    {
        string dir = Boot.Start();
        // With cheats off the command only replies with a hint and adds nothing.
        Terminal.m_cheat = false;
        var crib = Game.Build("piece_storehouse_timbercrib", 2, 0).piece;
        Game.Look(crib);

        Assert.Contains("type devcommands first", Console("storehouse_fill"));
        Assert.Empty(Store(crib).GetAllItems());

        Console("devcommands");
        // The reply's counts and the filter check show that fill picks only items the crib allows.
        Assert.Contains("16 stack(s) of 8 kind(s) into Timber Crib", Console("storehouse_fill"));
        Assert.All(Store(crib).GetAllItems(), it => Assert.True(Kinds.Crib.Filter.Allows(it)));
        // The full argument keeps adding until no slot is empty.
        Console("storehouse_fill full");
        Assert.False(Store(crib).HaveEmptySlot());

        var hall = Game.Build("piece_storehouse_trophyhall13x5", -20, 0).piece;
        Game.Look(hall);
        Console("storehouse_fill");
        var trophies = Store(hall).GetAllItems();
        Assert.NotEmpty(trophies);
        // Each trophy stacks to one and no prefab repeats, so a trophy store gets one of each, one
        // per slot.
        Assert.All(trophies, t => Assert.Equal(1, t.m_stack));
        Assert.Equal(trophies.Count, trophies.Select(t => t.m_dropPrefab.name).Distinct().Count());

        Assert.Contains("coverage of", Console("storehouse_coverage"));
        // The coverage command also writes a markdown table under BepInEx, checked here by its
        // Wood row.
        string md = File.ReadAllText(Path.Combine(dir, "BepInEx", "storehouse-coverage.md"));
        Assert.Contains("| Wood | Wood | Material | Timber Crib", md);
    }

    [Fact]
    public void FillWithNothingAllowedOrNoStoreInReachAddsNothing()
    {
        Boot.Start();
        // Cheats are on so any refusal comes from the store or the item name; they are reset in
        // finally.
        Terminal.m_cheat = true;
        try
        {
            Assert.Contains("look at a store", Console("storehouse_fill"));

            var crib = Game.Build("piece_storehouse_timbercrib", 20, 0).piece;
            Game.Look(crib);
            // An item the crib does not allow yields zero stacks, while an unknown name yields no
            // items at all.
            Assert.Contains("0 stack(s) of 0 kind(s)", Console("storehouse_fill 3 Coins"));
            Assert.Contains("no items to add", Console("storehouse_fill NoSuchThing"));
            Assert.Empty(Store(crib).GetAllItems());
        }
        finally { Terminal.m_cheat = false; }
    }

    [Fact]
    public void IconsAreRenderedAtTheVanillaSizeRenderedAgainOnATouchAndDumpedWhenAsked()
    {
        Boot.Start();
        var piece = Jotunn.Managers.PrefabManager.Instance.GetPrefab(Kinds.Bin.Prefab).GetComponent<Piece>();
        var vanilla = Jotunn.Managers.PrefabManager.Instance.GetPrefab("piece_chest_wood").GetComponent<Piece>().m_icon;
        var first = piece.m_icon;
        // The size matches the vanilla wood chest icon, and the texture name marks the icon as
        // rendered for this piece.
        Assert.Equal(vanilla.rect.size, first.rect.size);
        Assert.Equal(Kinds.Bin.Prefab + "_icon", first.texture.name);

        // A setting that Touches the models: the next once-a-second Tick renders the icon again.
        Settings.DisplaySize.Value = Settings.DisplaySize.Value + 0.1f;
        Engine.Frames(70);
        // A different sprite object shows the icon was rendered again.
        Assert.NotSame(first, piece.m_icon);

        // Turning Dump on writes a PNG to the cache folder, read back to check that its width
        // matches the vanilla icon.
        Icons.Dump.Value = true;
        string png = Path.Combine(Paths.CachePath, "Storehouse-icons", Kinds.Bin.Prefab + ".png");
        var read = new Texture2D(2, 2);
        Assert.True(read.LoadImage(File.ReadAllBytes(png)));
        Assert.Equal((int)vanilla.rect.width, read.width);
    }
}
