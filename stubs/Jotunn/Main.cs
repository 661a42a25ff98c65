// Stand-in for Jotunn's plug-in class, its BepInExUtils plug-in cache, NetworkCompatibility and the ConfigurationManagerAttributes tag (not Jotunn's code).
using System;
using System.Linq;
using BepInEx;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.24.3";

        internal static BepInEx.Logging.ManualLogSource Log;

        public static Main Instance { get; private set; }

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // A new start (tests boot more than once): the managers forget the last run's mods and event handlers.
            Managers.PrefabManager.Instance.ResetMods();
            Managers.PieceManager.Instance.ResetMods();
            Managers.ItemManager.Instance.ResetMods();
            Managers.SynchronizationManager.ResetMods();
            Logger.LogInfo($"Version {Version} (stand-in) started");
        }

        internal static void Warn(string text) => (Log ?? BepInEx.Logging.Logger.CreateLogSource(ModName)).LogWarning(text);
    }
}

namespace Jotunn.Utils
{
    public static class BepInExUtils
    {
        // Read and rewritten by reflection by plug-ins that stand in for another copy (Plugin.ShowToVersionCheck).
        private static BaseUnityPlugin[] Plugins = Array.Empty<BaseUnityPlugin>();

        internal static void Clear() => Plugins = Array.Empty<BaseUnityPlugin>();
        internal static void Add(BaseUnityPlugin plugin) => Plugins = Plugins.Append(plugin).ToArray();

        public static BaseUnityPlugin[] GetDependentPlugins() => Plugins.Where(p => p).ToArray();
    }

    public enum CompatibilityLevel
    {
        NotEnforced = 0,
        VersionCheckOnly = 1,
        EveryoneMustHaveMod = 2,
        ClientMustHaveMod = 3,
        ServerMustHaveMod = 4,
    }

    public enum VersionStrictness
    {
        None = 0,
        Major = 1,
        Minor = 2,
        Patch = 3,
    }

    // Recorded only: there is no second machine to check versions against.
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; set; }
        public VersionStrictness EnforceSameVersion { get; set; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }
}

// The tag ConfigurationManager (F1) and Jotunn read from a setting's ConfigDescription.Tags.
public sealed class ConfigurationManagerAttributes
{
    // Jotunn: the value comes from the server and only admins may change it (locally it stays settable).
    public bool IsAdminOnly;
    public int? Order;
    public string Category;
    public string DispName;
    public string Description;
}
