/*
 * Reloads the built plug-in through ScriptEngine and checks the outcome. One test fills a placed
 * ore bin first, then asserts that the old copy logs its unload, that the plugin list holds one
 * entry from the reloaded assembly, and that the stored items still draw. The other blocks the
 * settings file so the new copy cannot start, and asserts that it logs this without throwing.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace Calsato.Storehouse.Tests;

public class ReloadTests
{
    /// <summary>
    /// Runs ten frames after the reload so the new copy can start before the asserts read the log.
    /// </summary>
    static void LiveReload()
    {
        ScriptEngine.Install(Path.Combine(AppContext.BaseDirectory, "Storehouse.dll"));
        ScriptEngine.Reload();
        Engine.Frames(10);
    }

    /// <summary>
    /// True when something was drawn by any caller other than the plain renderer, taken here to
    /// mean the store's contents are shown.
    /// </summary>
    static bool Drawing() => Graphics.Drawn.Any(d => d.by != "renderer");

    [Fact]
    public void ReloadKeepsOneStorehouseInThePluginListsAndThePlacedStoreStillShowsItsContents()
    {
        Boot.Start();
        var bin = Game.Build("piece_storehouse_orebin", 0, 0).piece;
        bin.GetComponent<Container>().GetInventory().MoveItemToThis(Game.Player.GetInventory(), Game.Give("CopperOre", 20));
        Engine.Frames(3);
        Assert.True(Drawing());

        LiveReload();

        Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains("Storehouse copy unloaded (live reload)."));
        var info = Chainloader.PluginInfos[Plugin.Id];
        // A name other than the built assembly's shows the live instance now comes from the
        // reloaded copy.
        Assert.NotEqual("Storehouse", info.Instance.GetType().Assembly.GetName().Name);
        Assert.Single(Jotunn.Utils.BepInExUtils.GetDependentPlugins(), p => p.Info.Metadata.GUID == Plugin.Id);
        Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains("49/49 pieces") && l.Contains("ScriptEngine copy"));
        Assert.True(Drawing());
    }

    [Fact]
    public void ACopyThatCannotBeginStaysIdle()
    {
        string dir = Boot.Start();
        // The settings file cannot be written: a folder stands where it goes.
        string cfg = Path.Combine(dir, "BepInEx", "config", "com.quavatro.storehouse.cfg");
        File.Delete(cfg);
        Directory.CreateDirectory(cfg);

        LiveReload();

        Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains("Live reload: could not hook in"));
        Assert.DoesNotContain(BepInEx.Logging.Logger.Lines, l => l.Contains("ScriptEngine copy"));
        Assert.Empty(Engine.Exceptions);
    }
}
