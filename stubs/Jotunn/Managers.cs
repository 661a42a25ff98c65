// Stand-in for Jotunn's managers: prefabs, pieces, items, words, config sync and icon renders over the stand-in game (not Jotunn's code).
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    internal static class Events
    {
        // Each handler runs even if an earlier one throws, as Jotunn's SafeInvoke does.
        internal static void Raise(Delegate handlers, string name, params object[] args)
        {
            if (handlers == null) return;
            foreach (var h in handlers.GetInvocationList())
            {
                try { h.DynamicInvoke(args); }
                catch (Exception e)
                {
                    Main.Warn($"Exception thrown at event {name} in {h.Method.DeclaringType?.Name}.{h.Method.Name}:\n{(e is System.Reflection.TargetInvocationException t ? t.InnerException : e)}");
                }
            }
        }
    }

    public class PrefabManager
    {
        private static PrefabManager instance;
        public static PrefabManager Instance => instance ??= new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;
        public static event Action OnPrefabsRegistered;

        // Stubs-only: the game's prefabs by name, filled by the boot before ZNetScene/ObjectDB exist.
        public static readonly Dictionary<string, GameObject> Vanilla = new(StringComparer.Ordinal);

        private readonly Dictionary<string, GameObject> prefabs = new(StringComparer.Ordinal);   // the mods' registered prefabs
        private GameObject container;

        // The mods' prefabs first, then the game's (ZNetScene, ObjectDB, the boot's registry); null if none.
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (prefabs.TryGetValue(name, out var own) && own) return own;
            var scene = ZNetScene.instance;
            if (scene && scene.GetPrefab(name) is { } inScene && inScene) return inScene;
            var db = ObjectDB.instance;
            if (db && db.GetItemPrefab(name) is { } item && item) return item;
            return Vanilla.TryGetValue(name, out var vanilla) && vanilla ? vanilla : null;
        }

        // Clones are kept under a holder marked as an asset, so they do not wake and stay out of FindObjects, like the game's prefabs.
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            var source = GetPrefab(baseName);
            if (!source)
            {
                Main.Warn($"Failed to clone prefab {baseName}: not found.");
                return null;
            }
            return CreateClonedPrefab(name, source);
        }

        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (!prefab) return null;
            var clone = UnityEngine.Object.Instantiate(prefab, Container());
            clone.name = name;
            return clone;
        }

        public void AddPrefab(GameObject prefab)
        {
            if (!prefab) return;
            prefabs[prefab.name] = prefab;
            ToScene(prefab);
        }

        internal Transform Container()
        {
            if (!container)
            {
                container = new GameObject("PrefabContainer");
                UnityEngine.Object.DontDestroyOnLoad(container);
                Engine.MarkAsset(container);
            }
            return container.transform;
        }

        internal static void ToScene(GameObject prefab)
        {
            var scene = ZNetScene.instance;
            if (scene && prefab && !scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
        }

        internal void ResetMods() { prefabs.Clear(); OnVanillaPrefabsAvailable = null; OnPrefabsRegistered = null; }

        // Stubs-only: the boot raises this once the game's content is there.
        public static void RaiseVanillaPrefabsAvailable()
        {
            Events.Raise(OnVanillaPrefabsAvailable, nameof(OnVanillaPrefabsAvailable));
            // The mods' prefabs registered in those handlers reach ZNetScene if it is already up.
            foreach (var p in Instance.prefabs.Values) ToScene(p);
            Events.Raise(OnPrefabsRegistered, nameof(OnPrefabsRegistered));
        }
    }

    public class PieceManager
    {
        private static PieceManager instance;
        public static PieceManager Instance => instance ??= new PieceManager();

        public static event Action OnPiecesRegistered;

        // Stubs-only: the game's piece tables by name (e.g. "_HammerPieceTable"), filled by the boot.
        public static readonly Dictionary<string, PieceTable> Tables = new(StringComparer.Ordinal);

        private readonly List<CustomPiece> pieces = new();

        // Registers the prefab and puts it in its table (now, or when the table turns up) and in ZNetScene.
        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || !customPiece.PiecePrefab) return false;
            if (pieces.Any(p => p.PiecePrefab && p.PiecePrefab.name == customPiece.PiecePrefab.name))
            {
                Main.Warn($"Custom piece {customPiece} already exists.");
                return false;
            }
            pieces.Add(customPiece);
            PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
            Register(customPiece);
            return true;
        }

        // By table name ("_HammerPieceTable") or tool name ("Hammer"): the boot's registry, else the tool's PieceTable.
        public PieceTable GetPieceTable(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (Tables.TryGetValue(name, out var t) && t) return t;
            if (Tables.TryGetValue("_" + name + "PieceTable", out t) && t) return t;
            foreach (var table in Tables.Values)
                if (table && table.gameObject.name == name) return table;
            var tool = PrefabManager.Instance.GetPrefab(name);
            return tool ? tool.GetComponentInChildren<PieceTable>(true) : null;
        }

        private void Register(CustomPiece cp)
        {
            PrefabManager.ToScene(cp.PiecePrefab);
            var table = GetPieceTable(cp.PieceTable);
            if (table && !table.m_pieces.Contains(cp.PiecePrefab)) table.m_pieces.Add(cp.PiecePrefab);
        }

        internal void ResetMods() { pieces.Clear(); OnPiecesRegistered = null; }

        // Stubs-only: the boot calls this when the game's tables and ZNetScene are up (menu and each world):
        // every piece goes (again) into its table and ZNetScene, then OnPiecesRegistered is raised.
        public static void RaisePiecesRegistered()
        {
            foreach (var cp in Instance.pieces.Where(p => p.PiecePrefab)) Instance.Register(cp);
            Events.Raise(OnPiecesRegistered, nameof(OnPiecesRegistered));
        }
    }

    public class ItemManager
    {
        private static ItemManager instance;
        public static ItemManager Instance => instance ??= new ItemManager();

        private readonly List<CustomItem> items = new();
        private readonly List<CustomRecipe> recipes = new();

        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || !customItem.ItemPrefab) return false;
            if (items.Any(i => i.ItemPrefab && i.ItemPrefab.name == customItem.ItemPrefab.name))
            {
                Main.Warn($"Custom item {customItem} already exists.");
                return false;
            }
            items.Add(customItem);
            PrefabManager.Instance.AddPrefab(customItem.ItemPrefab);
            if (customItem.Recipe != null) recipes.Add(customItem.Recipe);
            Register();
            return true;
        }

        public bool AddRecipe(CustomRecipe customRecipe)
        {
            if (customRecipe?.Recipe == null) return false;
            recipes.Add(customRecipe);
            Register();
            return true;
        }

        // Into ObjectDB when there is one: items, then recipes whose item is known (looked up again if it was not).
        private void Register()
        {
            var db = ObjectDB.instance;
            if (!db) return;
            bool added = false;
            foreach (var item in items.Where(i => i.ItemPrefab))
            {
                PrefabManager.ToScene(item.ItemPrefab);
                if (!db.m_items.Contains(item.ItemPrefab)) { db.m_items.Add(item.ItemPrefab); added = true; }
            }
            foreach (var cr in recipes)
            {
                var recipe = cr.Recipe;
                if (!recipe || db.m_recipes.Contains(recipe)) continue;
                if (!recipe.m_item && cr.Config != null)
                {
                    var prefab = PrefabManager.Instance.GetPrefab(cr.Config.Item);
                    recipe.m_item = prefab ? prefab.GetComponent<ItemDrop>() : null;
                }
                if (!recipe.m_item) { Main.Warn($"Recipe {recipe.name}: its item is not known; not added."); continue; }
                db.m_recipes.Add(recipe);
            }
            // The game's item lookup is rebuilt when it has one (UpdateRegisters / UpdateItemHashes).
            if (added)
                (HarmonyLib.AccessTools.Method(typeof(ObjectDB), "UpdateRegisters") ?? HarmonyLib.AccessTools.Method(typeof(ObjectDB), "UpdateItemHashes"))
                    ?.Invoke(db, null);
        }

        internal void ResetMods() { items.Clear(); recipes.Clear(); }
    }

    public class LocalizationManager
    {
        private static LocalizationManager instance;
        public static LocalizationManager Instance => instance ??= new LocalizationManager();

        private readonly CustomLocalization localization = new();

        public CustomLocalization GetLocalization() => localization;
    }

    public class SynchronizationManager
    {
        private static SynchronizationManager instance;
        public static SynchronizationManager Instance => instance ??= new SynchronizationManager();

        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        internal static void ResetMods() => OnConfigurationSynchronized = null;

        // Stubs-only: raises the event as when a server's values have been applied.
        public static void RaiseConfigurationSynchronized(bool initial, params ConfigFile[] files)
        {
            var args = new ConfigurationSynchronizationEventArgs { InitialSynchronization = initial, ConfigFiles = new HashSet<ConfigFile>(files ?? Array.Empty<ConfigFile>()) };
            Events.Raise(OnConfigurationSynchronized, nameof(OnConfigurationSynchronized), Instance, args);
        }

        // Stubs-only: a server sends values; the admin-only entries of file take them (not saved to disk), then the event is raised.
        public static void Synchronize(ConfigFile file, bool initial, params (string section, string key, string value)[] values)
        {
            bool save = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false;
            try
            {
                foreach (var (section, key, value) in values)
                {
                    var def = new ConfigDefinition(section, key);
                    if (!file.ContainsKey(def)) continue;
                    var entry = file[def];
                    if (entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly))
                        entry.SetSerializedValue(value);
                }
            }
            finally { file.SaveOnConfigSet = save; }
            RaiseConfigurationSynchronized(initial, file);
        }
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public bool InitialSynchronization { get; set; }
        public HashSet<ConfigFile> ConfigFiles { get; set; }
    }

    public class RenderManager
    {
        private static RenderManager instance;
        public static RenderManager Instance => instance ??= new RenderManager();

        public static readonly Quaternion IconRotation = Quaternion.Euler(0f, -45f, 0f);

        // Stubs-only: what was asked to be rendered (target name and size), oldest first.
        public readonly List<(string target, int width, int height)> Rendered = new();

        // Nothing is drawn: a blank (transparent), readable sprite of the asked size.
        public Sprite Render(RenderRequest renderRequest)
        {
            if (renderRequest == null || !renderRequest.Target) return null;
            int w = Math.Max(1, renderRequest.Width), h = Math.Max(1, renderRequest.Height);
            Rendered.Add((renderRequest.Target.name, w, h));
            var texture = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = renderRequest.Target.name + "_render" };
            texture.SetPixels32(new Color32[w * h]);
            texture.Apply();
            return Sprite.Create(texture, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f));
        }

        public class RenderRequest
        {
            public GameObject Target { get; }
            public Quaternion Rotation { get; set; } = IconRotation;
            public int Width { get; set; } = 128;
            public int Height { get; set; } = 128;

            public RenderRequest(GameObject target) { Target = target; }
        }
    }
}

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        // English words go into the game's Localization (a leading '$' is dropped); other languages are not shown here.
        public void AddTranslation(string language, Dictionary<string, string> words)
        {
            if (words == null) return;
            foreach (var pair in words) AddTranslation(language, pair.Key, pair.Value);
        }

        public void AddTranslation(string language, string token, string translation)
        {
            if (string.IsNullOrEmpty(token)) return;
            if ((language ?? "English") == "English") Localization.Words[token.TrimStart('$')] = translation;
        }
    }
}
