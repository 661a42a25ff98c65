/*
 * Exercises settings that change at run time. An edited settings file and a server sync re-cost
 * the crib, and bad recipe or station text keeps or clears values. Live handlers bump the model
 * version, change frame gloss and size stores. Edited model files refit placed stores, while an
 * unreadable edit is logged once. The perf log and overlay are switched on and off. The helpers
 * read the crib piece from the prefab manager and format its cost as text, so each test compares
 * plain strings.
 */
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace Calsato.Storehouse.Tests;

public class SettingsModelPerfTests
{
    static Piece CribPiece() => PrefabManager.Instance.GetPrefab(Kinds.Crib.Prefab).GetComponent<Piece>();
    /// <summary>
    /// Joins each requirement as item:amount with commas, e.g. five Wood and three Stone give
    /// "Wood:5,Stone:3", the same form the Recipe setting takes.
    /// </summary>
    static string Cost(Piece p) => string.Join(",", p.m_resources.Select(r => $"{r.m_resItem.name}:{r.m_amount}"));
    static Kind Coopers => Kinds.All.First(k => k.Slug == "coopersrow");
    /// <summary>
    /// Counts matching log lines, so a test can compare counts taken before and after a reload.
    /// </summary>
    static int Logged(string text) => Logger.Lines.Count(l => l.Contains(text));

    [Fact]
    public void EditedSettingsFileIsReloadedAndRecostsThePiecesAsAServerSyncDoes()
    {
        string dir = Boot.Start();
        string cfg = Path.Combine(dir, "BepInEx", "config", Plugin.Id + ".cfg");

        ConfigFile.EditFile(cfg, Kinds.Crib.Section, "Recipe", "Wood:5,Stone:3");
        ConfigFile.EditFile(cfg, Kinds.Crib.Section, "Crafting station", "forge");
        Engine.Frames(70);   // the file is looked at once a second
        Assert.Equal("Wood:5,Stone:3", Cost(CribPiece()));
        Assert.Equal("forge", CribPiece().m_craftingStation.name);

        // Joining a server: its admin-only values land (not saved), then the sync event re-costs.
        SynchronizationManager.Synchronize(Kinds.Crib.Recipe.ConfigFile, true, (Kinds.Crib.Section, "Recipe", "FineWood:7"));
        Assert.Equal("FineWood:7", Cost(CribPiece()));
        // The station is cleared by hand so the next assert shows the sync event alone restoring
        // the saved "forge".
        CribPiece().m_craftingStation = null;
        SynchronizationManager.RaiseConfigurationSynchronized(true, Kinds.Crib.Recipe.ConfigFile);
        Assert.Equal("forge", CribPiece().m_craftingStation.name);
    }

    [Fact]
    public void AnUnknownRecipeItemOrStationKeepsThePreviousAndAnEmptyStationNeedsNone()
    {
        Boot.Start(world: false);
        var k = Kinds.Crib;

        k.Recipe.Value = " Wood : 6 ,Stone:x, :3,Flint:0";   // bad parts are dropped
        Assert.Equal("Wood:6", Cost(CribPiece()));
        k.Recipe.Value = "Wood:4,Nails:2";                  // one unknown item keeps the whole previous recipe
        k.Recipe.Value = "Stone";                           // nothing parses: kept too
        Assert.Equal("Wood:6", Cost(CribPiece()));
        // The unknown item is reported by store title and item name, exactly once.
        Assert.Single(Logger.Lines, l => l.Contains("Timber Crib: recipe item 'Nails' not found; keeping the previous recipe."));

        k.Station.Value = "nowhere";
        Assert.Equal("piece_workbench", CribPiece().m_craftingStation.name);
        // After an unknown name kept the workbench, a blank value means no station is needed, so
        // the piece ends up with none.
        k.Station.Value = " ";
        Assert.Null(CribPiece().m_craftingStation);
    }

    [Fact]
    public void LiveHandlersTouchTheModelsSwitchMatteFramesAndRowsSizeTheStores()
    {
        Boot.Start();
        var model = StoreModel.Get(Coopers.Slug, Coopers.Piece, Coopers.Title);
        int version = model.Version;
        Coopers.ItemSize.Value = 1.3f;
        Settings.DisplaySize.Value = 0.9f;
        // Each of the two model-touching settings raises Version by one, hence version + 2.
        Assert.Equal(version + 2, model.Version);

        var (row, why) = Game.Build(Coopers.Prefab, 0, 0);
        Assert.True(row, why);
        var frame = row.GetComponentsInChildren<MeshRenderer>(true).First(r => r.name == "frame").sharedMaterial;
        Assert.Equal(0f, frame.GetFloat("_Glossiness"));   // matte by default
        // The already placed frame's shared material changes, so the handler acts on live
        // materials and not only on new pieces.
        Settings.MatteFrames.Value = false;
        Assert.True(frame.GetFloat("_Glossiness") > 0f);

        var bin = Kinds.All.First(k => k.Slug == "ossuary");
        // Rows is set before building, and the new store's inventory height follows it.
        bin.Rows.Value = 6;
        var (placed, _) = Game.Build(bin.Prefab, 6, 0);
        Assert.Equal(6, placed.GetComponent<Container>().GetInventory().GetHeight());
    }

    [Fact]
    public void EditedModelDocReloadsThePlacedStoreAndAnUnreadableEditIsRefusedOnce()
    {
        string dir = Boot.Start();
        // The shipped assets are copied into a separate folder, which the test then edits while
        // the plug-in's own files stay as they were.
        string models = Path.Combine(dir, "models");
        string assets = Path.Combine(dir, "BepInEx", "plugins", "Storehouse", "assets");
        foreach (var f in Directory.GetFiles(assets, "*", SearchOption.AllDirectories))
        {
            string to = Path.Combine(models, Path.GetRelativePath(assets, f));
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(f, to);
        }
        Settings.LiveModels.Value = true;
        Settings.ModelFolder.Value = models;
        var (row, why) = Game.Build(Coopers.Prefab, 0, 0);
        Assert.True(row, why);
        Engine.Frames(70);
        // The count taken after the first once-a-second pass is the baseline for the reload checks
        // below.
        int reloads = Logged("] Cooper's Row: model reloaded");

        // The doc gains a glass strip: the placed store is refitted with it, and the glass colour setting tints it.
        string doc = Path.Combine(models, "coopersrow_r11", "coopersrow_anchors.json");
        // A single quad, four vertices and one face, is the mesh the edited doc will name.
        File.WriteAllText(Path.Combine(models, "coopersrow_r11", "glass.obj"), "v -1 0 -0.5\nv 1 0 -0.5\nv 1 1 -0.5\nv -1 1 -0.5\nf 1 4 3 2\n");
        // Splices a transparent_parts entry in front of the existing keys by dropping the doc's
        // opening brace: {"a":1} becomes {"transparent_parts":[...],"a":1}.
        File.WriteAllText(doc, "{\"transparent_parts\":[{\"obj\":\"glass.obj\"}]," + File.ReadAllText(doc).TrimStart()[1..]);
        Thread.Sleep(300);   // the folder watch reports on its own thread
        Engine.Frames(70);
        // Exactly one more reload line shows the edit was applied once.
        Assert.Equal(reloads + 1, Logged("] Cooper's Row: model reloaded"));
        Assert.Contains(Logger.Lines, l => l.EndsWith("] Cooper's Row: model reloaded, 1 store(s) in the world updated."));
        Coopers.GlassColour.Value = new Color(0.5f, 0.75f, 1f, 0.5f);
        // The strip's renderer is named glass0, and a colour set after the reload tints its
        // material directly.
        var glass = row.GetComponentsInChildren<MeshRenderer>(true).Single(r => r.name == "glass0").sharedMaterial;
        Assert.Equal(new Color(0.5f, 0.75f, 1f, 0.5f), glass.GetColor("_Color"));

        // An edited crib keeps the placed crib solid as its frame.
        var (crib, _) = Game.Build("piece_storehouse_timbercrib", 4, 0);
        // Appending a comment line changes the file without changing its mesh, which is enough to
        // trigger a reload of the crib.
        File.AppendAllText(Path.Combine(models, "crib", "Crib.obj"), "# edited\n");
        Thread.Sleep(300);
        Engine.Frames(70);
        var logs = crib.transform.Find("storehouse_crib/logs");
        // After the refit the logs still carry a mesh collider on the piece layer, so the crib
        // stays solid.
        Assert.True(logs.GetComponent<MeshCollider>());
        Assert.Equal("piece", LayerMask.LayerToName(logs.gameObject.layer));

        File.WriteAllText(doc, "{ not a doc");
        Thread.Sleep(300);
        Engine.Frames(300);
        // Many frames pass, yet the broken doc is reported once and the reload count is unchanged,
        // so the earlier model stays in place.
        Assert.Equal(1, Logged("] Cooper's Row: could not read"));
        Assert.Equal(reloads + 1, Logged("] Cooper's Row: model reloaded"));
    }

    [Fact]
    public void PerfLogWritesTheTenSecondLineAndTheOverlayDrawsItWhileOn()
    {
        Boot.Start();
        Assert.True(Game.Build(Coopers.Prefab, 0, 5).piece);
        string line = null;
        // Keeps the last perf line written, and is unhooked after the loop so later tests do not
        // feed it.
        void Catch(string l) { if (l.Contains("Storehouse perf")) line = l; }
        Logger.LineWritten += Catch;
        Settings.PerfLog.Value = true;
        Settings.PerfOverlay.Value = true;
        var plugin = Object.FindObjectsOfType<Plugin>().Single();
        Assert.True(plugin.GetComponent<PerfOverlay>());

        // Perf's window outlives a reboot in this process, so frames run until the next line is out.
        for (int i = 0; i < 20000 && line == null; i++) Engine.Frame();
        Logger.LineWritten -= Catch;
        // The pattern pins the line's form: average and 1% low frame rates, a frame count and one
        // loaded store, the piece built above.
        Assert.Matches(@"Storehouse perf 10 s: 60\.0 fps avg, 60\.0 fps 1% low \(\d+ frames\) \| stores 1 loaded", line);
        Engine.Frame();
        // One more frame lets the overlay's GUI pass draw the current Perf.Line.
        Assert.Contains(Perf.Line, GUI.LastTexts);

        Settings.PerfOverlay.Value = false;
        Engine.Frames(3);   // it draws until the end of the frame that destroys it
        Assert.False(plugin.GetComponent<PerfOverlay>());
        Assert.DoesNotContain(Perf.Line, GUI.LastTexts);
    }
}
