/*
 * Boots the Storehouse storage mod under BepInEx and Jotunn, either at once from the plugins
 * folder or, when loaded from the scripts folder, by polling each frame until Jotunn is up and any
 * earlier copy has gone. Begin runs each start-up part through Guard, so a failing part is
 * recorded in Failures while the rest carries on. AddPieces then clones each Kind's base piece,
 * prices it from the settings, sizes its container through Configure and keeps the pieces grouped
 * in the hammer table. Update and LateUpdate drive the per-frame work and timing, and OnDestroy
 * unhooks everything and, outside a game exit, undoes the world changes so a new copy can take
 * over.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;

namespace Calsato.Storehouse;

/// <summary>
/// The network attribute makes Jotunn require the mod on every peer, with the minor part of the
/// version matching.
/// </summary>
[BepInPlugin(Id, "Storehouse", Version)]
[BepInDependency(Jotunn.Main.ModGuid)]
[BepInProcess("valheim.exe")]
[BepInProcess("valheim_server.exe")]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Id = "com.quavatro.storehouse";
    public const string Version = "0.8.8";

    /// <summary>
    /// Set first thing in Awake, so every other member can log from then on.
    /// </summary>
    internal static ManualLogSource Log = null!;
    // Where the files live: beside this DLL, or BepInEx/scripts/Storehouse when it was
    // loaded from scripts.
    internal static string Dir = "";
    /// <summary>
    /// A key in the AppDomain data store. Each live-reloaded copy is a separate assembly with its
    /// own statics, so this shared slot is how one copy sees whether another still holds the live
    /// role.
    /// </summary>
    private const string LiveSlot = "com.quavatro.storehouse.live";

    /// <summary>
    /// Cleared on unload or a failed hook-in; the config and sync handlers check it so a departing
    /// copy stops re-costing pieces.
    /// </summary>
    internal static bool Live { get; private set; }
    /// <summary>
    /// Step names from Guard plus any kind whose prefab is absent after AddPieces; reported in the
    /// start-up log line.
    /// </summary>
    internal static readonly List<string> Failures = new List<string>();

    // No GPU, as on a dedicated server.
    internal static bool Headless => SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;

    // Started from the BepInEx/scripts folder instead of plugins: its assembly name differs.
    internal static bool FromScripts;

    /// <summary>
    /// started means Begin has run; failed means a scripts copy's Begin threw, after which Update
    /// and LateUpdate do nothing.
    /// </summary>
    private bool started;
    private bool failed;
    /// <summary>
    /// Set by Application.quitting so OnDestroy can tell a game exit from a live-reload unload.
    /// </summary>
    private bool quitting;
    private float nextWaitLog;
    /// <summary>
    /// Kept so the same delegate can be removed in OnDestroy.
    /// </summary>
    private Action onQuit;

    private Harmony harmony = null!;
    /// <summary>
    /// Held in fields, rather than inline lambdas, so OnDestroy can unsubscribe exactly these
    /// handlers.
    /// </summary>
    private EventHandler<SettingChangedEventArgs> onConfig = null!;
    private EventHandler<ConfigurationSynchronizationEventArgs> onSync = null!;
    private float nextModelCheck;
    private float nextConfigCheck;
    /// <summary>
    /// Last seen write time of the config file; default until the first check records it.
    /// </summary>
    private DateTime configStamp;

    private const string UnofficialNote = "Unofficial mod, not affiliated with or endorsed by Iron Gate or Coffee Stain.";

    private void Awake()
    {
        Log = Logger;
        // A scripts-folder load gives the assembly a different name, which is what decides
        // FromScripts.
        FromScripts = typeof(Plugin).Assembly.GetName().Name != "Storehouse";
        Dir = FromScripts
            ? Path.Combine(Paths.BepInExRootPath, "scripts", "Storehouse")
            : Path.GetDirectoryName(Info.Location);
        onQuit = () => quitting = true;
        Application.quitting += onQuit;
        if (FromScripts)
        {
            Log.LogInfo($"Storehouse {Version}: loaded from BepInEx/scripts (live reload); " +
                        "hooking in once Jotunn is up and an older copy has left.");
            // A scripts copy does not start here; Update calls TryBegin every frame until it can.
            return;
        }
        Begin();
    }

    // Each part of the mod is its own step, so a part that cannot be set up switches that
    // part off and says so in the log: the rest keeps working.
    private static void Guard(string step, Action run)
    {
        try { run(); }
        catch (Exception e)
        {
            // The exception is swallowed after logging, so Begin continues with the next step.
            Failures.Add(step);
            Log.LogError($"Storehouse {Version}: start-up step '{step}' failed; the pieces stay registered, " +
                         $"this part is off until the next start ({e}).");
        }
    }

    private void Begin()
    {
        started = true;
        Live = true;
        // Claims the shared slot so a later copy's TryBegin waits until this one is destroyed.
        AppDomain.CurrentDomain.SetData(LiveSlot, this);

        // from scripts: stand in for the plugins/ copy in the version check
        if (FromScripts) Guard("version check", ShowToVersionCheck);

        Guard("settings", () => Settings.Bind(Config));
        // icons after the settings
        Guard("icon settings", () => Icons.Bind(Config));
        // the pieces are added once the vanilla prefabs are there
        if (!ObjectDB.instance) PrefabManager.OnVanillaPrefabsAvailable += AddPieces;
        Guard("words", AddLocalization);
        // A fresh id per copy, so UnpatchSelf in OnDestroy removes only this copy's patches and
        // leaves a newer copy's alone.
        harmony = new Harmony($"{Id}.{Guid.NewGuid():N}");
        Guard("patches", () => harmony.PatchAll(typeof(Patches)));
        Guard("load guard", () => harmony.PatchAll(typeof(LoadGuard)));
        Guard("skin patches", () => harmony.PatchAll(typeof(SkinPatches)));
        Guard("armory tidy", () => harmony.PatchAll(typeof(Mannequins)));
        Guard("typed slots", () => harmony.PatchAll(typeof(TypedSlots)));
        Guard("dev fill", DevFill.Register);

        Guard("skins", () =>
        {
            Skins.Load();
            Settings.SkinChests.SettingChanged += (_, _) => { if (Live) Skins.Refresh(); };
        });

        // the perf overlay tracks its setting
        Guard("perf overlay", () =>
        {
            Settings.PerfOverlay.SettingChanged += (_, _) => Sync();
            Sync();
        });

        // re-cost the pieces when the config sync lands, and whenever the local settings change
        onSync = (_, _) => { if (Live) Settings.ApplyToPieces(); };
        onConfig = (_, _) => { if (Live) Settings.ApplyToPieces(); };
        SynchronizationManager.OnConfigurationSynchronized += onSync;
        Config.SettingChanged += onConfig;

        if (ObjectDB.instance) AddPieces();
    }

    // From scripts: this copy takes the plugin's place in the loaded lists, so the version
    // check reads its name and version.
    private void ShowToVersionCheck()
    {
        var info = Info;
        // PluginInfo.Instance has no public setter, so it is set through reflection to point at
        // this copy.
        if (info.Instance != this) AccessTools.Property(typeof(PluginInfo), nameof(PluginInfo.Instance)).SetValue(info, this);
        Chainloader.PluginInfos[Id] = info;
        var field = AccessTools.Field(typeof(BepInExUtils), "Plugins");
        if (field.GetValue(null) is BaseUnityPlugin[] plugins)
        {
            // Drops any entry with this mod's id, including the plugins copy, and appends this
            // one, so exactly one entry with the id remains.
            field.SetValue(null, plugins.Where(p => p && p.Info?.Metadata?.GUID != Id).Append(this).ToArray());
        }
        Log.LogInfo($"Version check: this live copy counts as Storehouse {info.Metadata.Version}; " +
                    "a server with any 0.8 lets it in.");
    }

    // From scripts: retried every frame until Jotunn is up and the previous copy has left.
    private void TryBegin()
    {
        var slot = AppDomain.CurrentDomain.GetData(LiveSlot) as UnityEngine.Object;
        bool jotunn = Chainloader.PluginInfos.TryGetValue("com.jotunn.jotunn", out var info) && info.Instance;
        // A slot holding a destroyed object tests false under Unity's null check, so a copy that
        // has gone no longer blocks the wait.
        if ((slot && slot != this) || !jotunn)
        {
            // Throttles the wait message to one line every five seconds of real time.
            if (Time.realtimeSinceStartup >= nextWaitLog)
            {
                nextWaitLog = Time.realtimeSinceStartup + 5f;
                Log.LogInfo(!jotunn ? "Waiting for Jotunn." : "Waiting for the previous Storehouse copy to leave.");
            }
            return;
        }
        try { Begin(); }
        catch (Exception e)
        {
            // Begin has already set started, so without failed Update would go on to Tick a
            // half-started copy.
            failed = true;
            Live = false;
            Log.LogError($"Live reload: could not hook in; this copy stays idle until the next build ({e}).");
        }
    }

    private void OnDestroy()
    {
        Application.quitting -= onQuit;
        ModelWatch.Stop();
        var warning = GetComponent<LoadWarning>();
        if (warning != null) Destroy(warning);
        // A scripts copy that never hooked in has nothing else to undo.
        if (!started) return;
        // Cleared before the grid is restored so the Live-gated handlers stop acting during
        // shutdown.
        Live = false;
        try { Patches.RestoreGrid(); }
        catch (Exception e) { Log.LogWarning($"Storehouse: container grid not restored ({e.Message})."); }

        // Only clears the slot if it still holds this copy, so a copy that already took over keeps
        // its claim.
        if (AppDomain.CurrentDomain.GetData(LiveSlot) == (object)this) AppDomain.CurrentDomain.SetData(LiveSlot, null);

        PrefabManager.OnVanillaPrefabsAvailable -= AddPieces;
        PieceManager.OnPiecesRegistered -= HammerOrder;
        if (onSync != null) SynchronizationManager.OnConfigurationSynchronized -= onSync;
        if (onConfig != null) Config.SettingChanged -= onConfig;
        harmony?.UnpatchSelf();

        // Live-reload shutdown: undo the world changes.
        if (quitting) return;
        try
        {
            Reload.Teardown();
        }
        catch (Exception e) { Log.LogError($"Live reload: cleanup failed ({e})."); }
        Log.LogInfo("Storehouse copy unloaded (live reload).");
    }

    private void Update()
    {
        if (!started) { TryBegin(); return; }
        if (failed) return;
        // The timestamp is recorded before Tick and added back in the finally, so the frame's
        // timing counts even when Tick throws.
        long at = Stopwatch.GetTimestamp();
        Perf.Frame();
        try { Tick(); }
        finally { Perf.Add(at); }
    }

    private void LateUpdate()
    {
        if (!started || failed) return;
        long at = Stopwatch.GetTimestamp();
        // Drawing happens after all Update calls; Perf.EndFrame closes the frame that Perf.Frame
        // opened in Update.
        try { StoreContents.DrawAll(); }
        finally { Perf.Add(at); Perf.EndFrame(); }
    }

    private void Tick()
    {
        Skins.CheckHotkey();
        // Uses unscaled time so the file check keeps running while the game is paused.
        if (Time.unscaledTime >= nextConfigCheck)
        {
            nextConfigCheck = Time.unscaledTime + 1f;
            var now = File.Exists(Config.ConfigFilePath) ? File.GetLastWriteTimeUtc(Config.ConfigFilePath) : default;
            // The first check only records the stamp, so start-up does not reload. If the file is
            // missing the stamp stays default, and its later appearance is again only recorded.
            if (configStamp == default) configStamp = now;
            else if (now != configStamp)
            {
                configStamp = now;
                // Reloading raises the config's SettingChanged, which re-costs the pieces through
                // onConfig.
                Config.Reload();
            }
        }

        // once a second, and only when the models have changed
        if (Time.time < nextModelCheck) return;
        nextModelCheck = Time.time + 1f;
        if (Settings.LiveModels.Value && ModelWatch.Changed())
        {
            long t = Stopwatch.GetTimestamp();
            CribModel.CheckForChanges();
            StoreModel.CheckAllForChanges();
            Perf.LiveCheck(t);
        }
        Icons.Tick();
    }

    private void Sync()
    {
        // The setting handler can fire after the plugin has been destroyed; Unity's null check on
        // this stops it touching a dead GameObject.
        if (!this) return;
        var overlay = GetComponent<PerfOverlay>();
        if (Settings.PerfOverlay.Value && !overlay)
        {
            // Adds the overlay when the setting is on and none exists, and removes it when off; in
            // the other two cases nothing changes.
            gameObject.AddComponent<PerfOverlay>();
            return;
        }
        if (!Settings.PerfOverlay.Value && overlay) Destroy(overlay);
    }

    // Adds the unofficial note to the first released kind's description, once.
    private static void Unofficial(Dictionary<string, string> words)
    {
        // The Timber Crib counts even when not in release; the note goes on the first qualifying
        // kind in the order of Kinds.All.
        string key = Kinds.All.First(k => k == Kinds.Crib || Kinds.InRelease(k)).Token + "_desc";
        // The EndsWith check keeps a second call from adding the note twice: a description "X"
        // becomes "X", a blank line, then the note, and stays so.
        if (words.TryGetValue(key, out var desc) && !desc.EndsWith(UnofficialNote, StringComparison.Ordinal))
            words[key] = desc + "\n\n" + UnofficialNote;
    }

    private static void AddLocalization()
    {
        var english = new Dictionary<string, string>
        {
            ["$item_storehouse_board"] = "Board",
            ["$item_storehouse_board_desc"] = "A plank split and planed from a log. " +
                    "What furniture and storage are built from.",
            [Kinds.Strongbox.Token] = "Hauler's Strongbox",
            [Kinds.Strongbox.Token + "_desc"] = "A black metal chest built for a cart, not a doorway. " +
                "Holds twice what a black metal chest does. Stands on level ground or a floor.",
            [Kinds.Crib.Token] = "Timber Crib",
            [Kinds.Crib.Token + "_desc"] = "An open crib of logs and iron-banded beams. Holds wood only: " +
                "wood, fine wood, core wood, ancient bark, yggdrasil wood, ashwood, boards. Stands on level ground or a floor.",

            [Kinds.Bin.Token] = "Ore Bin",
            [Kinds.Bin.Token + "_desc"] = "A stone-lined bin with an iron rim. Holds ore, scrap, stone, " +
                "coal and metal bars only. Stands on level ground or a floor.",
        };

        Unofficial(english);
        LocalizationManager.Instance.GetLocalization().AddTranslation("English", english);

        var words = new Dictionary<string, string>();
        foreach (var kind in Kinds.All)
        {
            // Kinds without Desc are skipped; their words come from the fixed English table above
            // or not at all.
            if (kind.Desc == null) continue;
            words[kind.Token] = kind.Shown ?? kind.Title;
            words[kind.Token + "_desc"] = kind.Desc;
        }
        Unofficial(words);
        LocalizationManager.Instance.GetLocalization().AddTranslation("English", words);

        // Also straight into the game's running localization, if it is already there.
        var loc = AccessTools.Field(typeof(Localization), "m_instance")?.GetValue(null) as Localization;
        // AddWord is private, so it is looked up by reflection and only when the game's
        // localization already exists, as on a live reload mid-session.
        var addWord = loc != null ? AccessTools.Method(typeof(Localization), "AddWord", new[] { typeof(string), typeof(string) }) : null;
        if (addWord != null)
            foreach (var w in english.Concat(words))
                addWord.Invoke(loc!, new object[] { w.Key.TrimStart('$'), w.Value });
    }

    private void AddPieces()
    {
        // Unsubscribes itself so the event adds the pieces only once.
        PrefabManager.OnVanillaPrefabsAvailable -= AddPieces;

        Guard("board", Board.Add);
        // The dump runs only when the setting is on and the crib prefab does not yet exist, so a
        // reload into a world that already has it skips it.
        if (Settings.DumpPrefabs.Value
            && !PrefabManager.Instance.GetPrefab(Kinds.Crib.Prefab))
            Guard("prefab dump", () => Inspect.Dump(PrefabManager.Instance.GetPrefab(Kinds.Crib.Base),
                "vanilla base of the Timber Crib"));

        int live = 0;
        foreach (var kind in Kinds.All)
        {
            try { AddPiece(kind); }
            catch (Exception e) { Log.LogError($"{kind.Title}: not added ({e})"); }
            // Counted after the attempt, so a kind whose prefab already existed and was rebuilt
            // also counts as live.
            if (PrefabManager.Instance.GetPrefab(kind.Prefab)) live++;
            else Failures.Add("piece " + kind.Title);
        }

        // Re-run whenever Jotunn registers pieces, since a later registration can reorder the
        // table.
        PieceManager.OnPiecesRegistered += HammerOrder;
        Guard("hammer order", HammerOrder);
        Guard("armory sort", () => Mannequins.HookSort(harmony));

        try { Reload.AfterPieces(); }
        catch (Exception e) { Log.LogError($"Live reload: the world's pieces were not all redressed ({e})."); }

        string which = "";
        if (FromScripts) which = $" (ScriptEngine copy {typeof(Plugin).Assembly.GetName().Name})";
        Log.LogInfo($"Storehouse {Version}: live, sha256 {DllSha()}, {live}/{Kinds.All.Length} pieces, " +
                    $"{Failures.Count} start-up failure(s){(Failures.Count > 0 ? ": " + string.Join("; ", Failures) : "")}{which}.");
        // The warning needs a screen, so none is added on a headless server, and only one per
        // plugin object.
        if (!Headless && !GetComponent<LoadWarning>())
            gameObject.AddComponent<LoadWarning>().Set(live, Kinds.All.Length);
    }

    // Keeps this mod's pieces together in the hammer list, in the order of the kinds, whenever
    // pieces are registered.
    internal static void HammerOrder()
    {
        var tab = PieceManager.Instance.GetPieceTable(PieceTables.Hammer);
        if (!tab) return;
        var ours = new HashSet<string>(Kinds.All.Select(k => k.Prefab), StringComparer.Ordinal);
        var list = tab.m_pieces;
        // Example: table [A, S1, B, S2] with kinds S1, S2, S3. first is 1; removal leaves [A, B];
        // inserting at min(1, 2) gives [A, S1, S2, S3, B], with S3 there only if its prefab
        // exists.
        int first = list.FindIndex(p => p && ours.Contains(p.name));
        // With first at the old count, the Math.Min below keeps the index inside the shortened
        // list.
        if (first < 0) first = list.Count;                         // not registered yet: place them at the end
        list.RemoveAll(p => p && ours.Contains(p.name));
        list.InsertRange(Math.Min(first, list.Count),
            Kinds.All.Select(k => PrefabManager.Instance.GetPrefab(k.Prefab)).Where(go => go));
        // The hammer menu is rebuilt through reflection only when a local player exists.
        if (Player.m_localPlayer)                                   // refresh the menu if a register lands mid-session
            AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList")?.Invoke(Player.m_localPlayer, null);
    }

    private string DllSha()
    {
        try
        {
            // A scripts copy hashes scripts/Storehouse.dll rather than Info.Location.
            var path = FromScripts ? Path.Combine(Paths.BepInExRootPath, "scripts", "Storehouse.dll") : Info.Location;
            using var sha = System.Security.Cryptography.SHA256.Create();
            using var f = File.OpenRead(path);
            // The hash is shortened to its first twelve lowercase hex characters; any failure
            // gives "unknown" instead of stopping the log line.
            return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant()[..12];
        }
        catch (Exception e) { Log.LogWarning($"Storehouse: could not hash its own DLL ({e.Message})."); return "unknown"; }
    }

    // Clones the kind's base piece, prices it, and gives it the kind's container and build.
    private void AddPiece(Kind kind)
    {
        var existing = PrefabManager.Instance.GetPrefab(kind.Prefab);
        // A prefab left by an earlier copy is rebuilt in place rather than cloned again, so no
        // second piece with the same name is made.
        if (existing) { Reload.Rebuild(existing, kind); return; }
        var config = new PieceConfig
        {
            Name = kind.Token,
            Description = kind.Token + "_desc",
            PieceTable = PieceTables.Hammer,
            Category = "Storage",
            CraftingStation = kind.Station?.Value ?? kind.DefaultStation,
        };
        // A configured recipe or station wins over the kind's default; each pair becomes a Jotunn
        // requirement with no extra per level, recovered when the piece is removed.
        foreach (var (item, amount) in Settings.ParseRecipe(kind.Recipe?.Value ?? kind.DefaultRecipe))
            config.AddRequirement(new RequirementConfig(item, amount, 0, true));

        var cp = new CustomPiece(kind.Prefab, kind.Base, config);
        // Jotunn leaves PiecePrefab empty when the base cannot be cloned, so the kind is skipped
        // and AddPieces records it as failed.
        if (!cp.PiecePrefab)
        {
            Log.LogError($"Could not clone {kind.Base}; the {kind.Title} is not added.");
            return;
        }
        var go = cp.PiecePrefab;
        var piece = cp.Piece;

        var cont = Configure(go, piece, kind);
        if (!cont)
        {
            Log.LogError($"{kind.Base} has no Container; the {kind.Title} is not added.");
            return;
        }
        kind.Build(go, cont);
        // Keeps the base piece's icon when rendering returns null.
        piece.m_icon = Icons.Render(go, kind) ?? piece.m_icon;

        PieceManager.Instance.AddPiece(cp);
        Reload.RegisterLate(go, kind);
        if (Settings.DumpPrefabs.Value)
        {
            Inspect.Dump(go, kind.Title + " (built)");
        }
        Log.LogInfo($"{kind.Title}: piece added ({kind.Width}x{kind.Height}).");
    }

    // The placement rules and the container size of a kind's piece.
    internal static Container? Configure(GameObject go, Piece piece, Kind kind)
    {
        // Comfort and the floor rule are reset first so each placement case starts from the same
        // values.
        piece.m_comfort = 0;
        piece.m_notOnFloor = false;
        switch (kind.Placement)
        {
            // Ground pieces refuse tilted surfaces; Wall pieces refuse floors but allow tilted
            // surfaces; any other placement only clears the ground-only rule.
            case Placement.Ground:
                piece.m_groundOnly = false;
                piece.m_notOnTiltingSurface = true;
                break;
            case Placement.Wall:
                piece.m_groundOnly = false;
                piece.m_notOnFloor = true;
                piece.m_notOnTiltingSurface = false;
                break;
            default:
                piece.m_groundOnly = false;
                break;
        }

        // The true argument also finds a Container on an inactive child.
        var cont = go.GetComponentInChildren<Container>(true);
        if (!cont) return null;
        // The container takes the kind's language key, so its window title is the translated piece
        // name.
        cont.m_name = kind.Token;
        // Size comes from Kind: with 3 planks and 4 slots per plank the container is 4 wide and 3
        // high.
        cont.m_width = kind.Width;
        cont.m_height = kind.Height;
        return cont;
    }
}
