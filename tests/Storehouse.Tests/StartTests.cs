/*
 * Boots without a world and checks what start-up leaves behind. This covers the settings file and
 * its debug section, a localised piece name, a patch on Inventory.CanAddItem, both console
 * commands, and every kind's piece on the hammer in kind order. It also checks the per-kind model
 * setup.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace Calsato.Storehouse.Tests;

public class StartTests
{
    [Fact]
    public void StartWritesSettingsAddsWordsPatchesCommandsAndPiecesInKindOrder()
    {
        string dir = Boot.Start(world: false);

        string cfg = File.ReadAllText(Path.Combine(dir, "BepInEx", "config", "com.quavatro.storehouse.cfg"));
        Assert.Contains("[9 - Debug]", cfg);
        Assert.Equal("Ore Bin", Localization.instance.Localize(Kinds.Bin.Token));
        // Patch owners are matched by prefix on the plug-in id, and a method with no patches gives
        // an empty list, which fails.
        Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(Inventory), nameof(Inventory.CanAddItem)))?.Owners ?? [],
            o => o.StartsWith(Plugin.Id));
        Assert.True(Terminal.commands.ContainsKey("storehouse_fill"));
        Assert.True(Terminal.commands.ContainsKey("storehouse_coverage"));

        var ours = Vanilla.Hammer.m_pieces.Where(p => p && p.name.StartsWith("piece_storehouse_")).Select(p => p.name);
        // Assert.Equal on sequences also compares order, so the hammer must list the pieces in
        // Kinds.All order.
        Assert.Equal(Kinds.All.Select(k => k.Prefab), ours);
        Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains($"49/49 pieces, 0 start-up failure(s)"));
        Assert.Contains(UnityEngine.GUI.LastTexts, t => t.Contains("49 pieces ready"));
    }

    [Fact]
    public void EveryKindIsBuiltWithItsModelAndTheTypedAndMannequinKindsGetTheirSections()
    {
        Boot.Start(world: false);

        // The crib is skipped here and checked instead by the CribFill component on its prefab.
        foreach (var kind in Kinds.All.Where(k => k != Kinds.Crib))
            Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains($"{kind.Title}: piece built, frame "));
        Assert.NotNull(Jotunn.Managers.PrefabManager.Instance.GetPrefab(Kinds.Crib.Prefab).GetComponent<CribFill>());
        Assert.Contains(Kinds.All, TypedSlots.Is);
        foreach (var kind in Kinds.All.Where(TypedSlots.Is)) Assert.NotNull(TypedSlots.Model(kind));
        Assert.Contains(Kinds.All, Mannequins.Is);
        foreach (var kind in Kinds.All.Where(Mannequins.Is)) Assert.NotEmpty(StoreModel.Get(kind.Slug, kind.Piece, kind.Title).Forms);
    }
}
