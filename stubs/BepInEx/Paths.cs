// Stand-in for BepInEx's Paths: the game and BepInEx folders, set by the boot through SetRoot (not BepInEx's code).
using System.IO;

namespace BepInEx;

public static class Paths
{
    public static string GameRootPath { get; private set; }
    public static string BepInExRootPath { get; private set; }
    public static string ConfigPath { get; private set; }
    public static string CachePath { get; private set; }
    public static string PluginPath { get; private set; }

    // Stubs-only: lays the BepInEx folders under gameDir and starts a fresh LogOutput.log, as a game start does.
    public static void SetRoot(string gameDir)
    {
        GameRootPath = Path.GetFullPath(gameDir);
        BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
        ConfigPath = Path.Combine(BepInExRootPath, "config");
        CachePath = Path.Combine(BepInExRootPath, "cache");
        PluginPath = Path.Combine(BepInExRootPath, "plugins");
        Directory.CreateDirectory(ConfigPath);
        Directory.CreateDirectory(CachePath);
        Directory.CreateDirectory(PluginPath);
        Logging.Logger.StartDiskLog(Path.Combine(BepInExRootPath, "LogOutput.log"));
    }
}
