// Stubs-only boot standing in for a game start with BepInEx: the game folder, the main menu, the chainloader, the vanilla
// content, a single-player world with a local player, placing pieces and a relog (not the game's or BepInEx's code).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Game
{
    public const int MenuFrames = 3;

    public static string Dir { get; private set; }
    public static bool Server { get; private set; }
    public static bool InWorld { get; private set; }

    // The placed pieces by id (1, 2, ... in placing order), for `list` and `look <id>`; ids stay the same over a relog.
    public static readonly SortedDictionary<int, GameObject> World = new();
    private static readonly Dictionary<int, ZDOID> zdoOf = new();
    private static int nextId = 1;
    private static GameObject menu, net, ground, gui;
    private static byte[] playerInventory;

    private static readonly BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    public static Player Player => Player.m_localPlayer;

    // Lays out gameDir/BepInEx, copies the plug-in (and its assets/) into plugins/Storehouse, then starts as the game does:
    // main menu, chainloader, the game's content, Jotunn's events, a few menu frames.
    public static void Boot(string gameDir, string pluginDll, bool server = false)
    {
        Engine.Reset();
        ZDOMan.Clear();
        Terminal.m_cheat = false;
        World.Clear(); zdoOf.Clear(); nextId = 1; playerInventory = null; InWorld = false;
        Dir = Path.GetFullPath(gameDir);
        Server = server;
        Engine.Headless = server;

        string bep = Path.Combine(Dir, "BepInEx");
        string plugins = Path.Combine(bep, "plugins");
        string own = Path.Combine(plugins, "Storehouse");
        foreach (var d in new[] { Path.Combine(bep, "config"), Path.Combine(bep, "cache"), own }) Directory.CreateDirectory(d);
        if (pluginDll != null)
        {
            File.Copy(pluginDll, Path.Combine(own, Path.GetFileName(pluginDll)), true);
            string assets = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(pluginDll)), "assets");
            if (Directory.Exists(assets)) CopyTree(assets, Path.Combine(own, "assets"));
        }
        Paths.SetRoot(Dir);

        Vanilla.Load();
        menu = new GameObject("_FejdStartup");
        menu.AddComponent<FejdStartup>();
        Chainloader.Start(plugins);

        Vanilla.CreateObjectDB();
        Vanilla.CreateZNetScene();
        Vanilla.AddWords();
        PrefabManager.RaiseVanillaPrefabsAvailable();
        PieceManager.RaisePiecesRegistered();
        Engine.Frames(MenuFrames);
    }

    // Leaves the menu for a single-player world: ZNet, flat ground, the local player with the hammer, the inventory screen.
    public static void EnterWorld()
    {
        if (menu) Object.DestroyImmediate(menu);
        net = new GameObject("_ZNet");
        net.AddComponent<ZNet>();
        net.AddComponent<ZoneSystem>();
        ground = new GameObject("Terrain");
        ground.layer = LayerMask.NameToLayer("terrain");
        ground.AddComponent<Heightmap>();
        var box = ground.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, -0.5f, 0f);
        box.size = new Vector3(2000f, 1f, 2000f);
        if (!gui)
        {
            gui = new GameObject("_GameMain GUI");
            gui.AddComponent<MessageHud>();
            gui.AddComponent<InventoryGui>();
        }
        SpawnPlayer();
        InWorld = true;
        PieceManager.RaisePiecesRegistered();
        Engine.Frames(1);
    }

    // The local player (none on a dedicated server) with its inventory (saved over a relog) and the hammer in hand.
    private static void SpawnPlayer()
    {
        if (Server) return;
        var go = new GameObject("Player");
        go.layer = LayerMask.NameToLayer("character");
        var player = go.AddComponent<Player>();
        Player.m_localPlayer = player;
        if (playerInventory != null) player.GetInventory().Load(new ZPackage(playerInventory));
        else Give("Hammer", 1);
        player.m_buildPieces = Vanilla.Hammer;
    }

    // Puts n of an item into the player's inventory (as picking it up does); the stack it landed in, or null.
    public static ItemDrop.ItemData Give(string prefab, int n)
    {
        var go = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        if (!go || !Player) return null;
        var item = go.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = go;
        item.m_stack = Math.Max(1, n);
        return Player.GetInventory().AddItem(item) ? item : null;
    }

    // Places a piece as the player does: the hammer's piece chosen (its ghost, named like the prefab), aimed at
    // (x, ground, z), or at the face of a wall piece standing there, turned yaw degrees, judged by the player's
    // UpdatePlacementGhost (so every patch on it runs); a valid one is built into the world with its ZNetView and ZDO.
    // Returns the piece, or why it was refused.
    public static (GameObject piece, string refusal) Build(string prefab, float x, float z, float yaw = 0f)
    {
        var player = Player;
        if (!player) return (null, Server ? "no local player on a dedicated server" : "not in a world");
        var source = player.m_buildPieces ? player.m_buildPieces.m_pieces.FirstOrDefault(p => p && p.name == prefab) : null;
        if (!source) return (null, $"'{prefab}' is not in the hammer");
        player.SetSelectedPiece(source);
        try
        {
            float y = ZoneSystem.instance ? ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)) : 0f;
            // Inside a placed wall piece (its name says wall) the hammer aims sideways at the wall's front face, half way up;
            // anywhere else straight down.
            var wall = World.Values.Where(p => p && Utils.GetPrefabName(p).Contains("wall")).SelectMany(p => p.GetComponentsInChildren<Collider>())
                .FirstOrDefault(c => !c.isTrigger && c.bounds.min.x <= x && x <= c.bounds.max.x && c.bounds.min.z <= z && z <= c.bounds.max.z);
            if (wall) player.AimPlacement(new Vector3(x, wall.bounds.center.y, z) + wall.transform.forward * 2f, -wall.transform.forward, yaw);
            else player.AimPlacementAt(new Vector3(x, y, z), yaw);
            Call(player, "UpdatePlacementGhost", false);
            var status = player.GetPlacementStatus();
            if (status != Player.PlacementStatus.Valid) return (null, status.ToString());
            var ghost = player.PlacementGhost.transform;
            var placed = Object.Instantiate(source, ghost.position, ghost.rotation);
            int id = nextId++;
            World[id] = placed;
            if (placed.GetComponent<ZNetView>() is { } view && view.GetZDO() is { } zdo) zdoOf[id] = zdo.m_uid;
            return (placed, null);
        }
        finally { player.SetSelectedPiece(null); }
    }

    public static int IdOf(GameObject go) => World.FirstOrDefault(kv => kv.Value == go).Key;

    // Aims the player at an object (its hover object), as looking at it does.
    public static void Look(GameObject go)
    {
        if (Player) Player.SetHoverObject(go);
    }

    // The hover text of what the player aims at, localized.
    public static string Hover()
    {
        var at = Player ? Player.GetHoverObject() : null;
        if (!at) return null;
        // The first component up the hierarchy that has hover text (the game's Hoverable).
        foreach (var c in at.GetComponentsInParent<Component>(true))
            if (c.GetType().GetMethod("GetHoverText", Type.EmptyTypes) is { } m && m.ReturnType == typeof(string))
                return Localization.instance.Localize((string)m.Invoke(c, null));
        return null;
    }

    // Saves the world, leaves it and enters it again: every container saved to its ZDO, the world objects and the player
    // destroyed, then rebuilt from their ZDOs (prefab, position, rotation) and the player from its saved inventory.
    public static void Relog()
    {
        if (!InWorld) return;
        foreach (var c in Object.FindObjectsByType<Container>(FindObjectsSortMode.None)) Call(c, "Save");
        if (Player)
        {
            var pkg = new ZPackage();
            Player.GetInventory().Save(pkg);
            playerInventory = pkg.GetArray();
            Object.Destroy(Player.gameObject);
        }
        foreach (var go in World.Values) if (go) Object.Destroy(go);
        Player.m_localPlayer = null;
        InWorld = false;
        Engine.Frames(1);

        foreach (var (id, uid) in zdoOf.ToArray())
        {
            var zdo = ZDOMan.instance.GetZDO(uid);
            var go = zdo != null ? ZNetScene.instance.CreateObject(zdo) : null;
            if (go) World[id] = go; else World.Remove(id);
        }
        SpawnPlayer();
        InWorld = true;
        Engine.Frames(1);
    }

    // Leaves the game: Application.quitting, then every object goes (OnDestroy runs).
    public static void Quit()
    {
        Application.Quit();
        Engine.Reset();
        InWorld = false;
        World.Clear(); zdoOf.Clear();
    }

    // ---- helpers ----

    private static void CopyTree(string from, string to)
    {
        foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, dir)));
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(file, Path.Combine(to, Path.GetRelativePath(from, file)), true);
    }

    private static object Call(object target, string method, params object[] args)
    {
        var m = target.GetType().GetMethods(Any).FirstOrDefault(x => x.Name == method && x.GetParameters().Length == args.Length)
            ?? throw new MissingMethodException(target.GetType().Name, method);
        return m.Invoke(target, args);
    }
}
