// Stand-in for BepInEx's script engine: live reload of the plug-ins in BepInEx/scripts under another assembly name (not its code).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Mono.Cecil;

namespace BepInEx;

public static class ScriptEngine
{
    private static readonly ManualLogSource log = Logger.CreateLogSource("ScriptEngine");
    // The GameObjects of the copies the last reload started.
    private static readonly List<UnityEngine.GameObject> loaded = new();

    public static string ScriptsPath => Path.Combine(Paths.BepInExRootPath, "scripts");

    // Stubs-only: what a user does before reloading: the DLL into BepInEx/scripts, and the assets/ folder beside it into
    // scripts/<name>/assets.
    public static void Install(string dll)
    {
        Directory.CreateDirectory(ScriptsPath);
        File.Copy(dll, Path.Combine(ScriptsPath, Path.GetFileName(dll)), true);
        string assets = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dll)), "assets");
        string to = Path.Combine(ScriptsPath, Path.GetFileNameWithoutExtension(dll), "assets");
        if (!Directory.Exists(assets)) return;
        foreach (var file in Directory.GetFiles(assets, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(assets, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target, true);
        }
    }

    // The reload key: the copies started earlier go (at the end of the frame, as Destroy does), then each DLL in
    // BepInEx/scripts is loaded under a new assembly name and its plug-ins start on GameObjects of their own.
    public static void Reload()
    {
        foreach (var go in loaded) UnityEngine.Object.Destroy(go);
        loaded.Clear();
        if (!Directory.Exists(ScriptsPath)) return;
        foreach (var dll in Directory.GetFiles(ScriptsPath, "*.dll").OrderBy(p => p, StringComparer.Ordinal))
        {
            var assembly = Load(dll);
            foreach (var type in assembly.GetTypes().Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)))
            {
                var info = PluginInfo.FromType(type, dll);
                if (info == null) continue;
                // A copy of the same GUID still running from plugins/ goes too: the new copy waits for it to leave.
                if (Chainloader.PluginInfos.TryGetValue(info.Metadata.GUID, out var old) && old.Instance)
                    UnityEngine.Object.Destroy(old.Instance.gameObject);
                // The new info is listed at once; its Instance stays unset, as BepInEx's script engine leaves it.
                Chainloader.PluginInfos[info.Metadata.GUID] = info;
                log.LogInfo($"Loading {info.Metadata.GUID} from {dll} as {assembly.GetName().Name}");
                var go = new UnityEngine.GameObject(info.Metadata.GUID);
                loaded.Add(go);
                Chainloader.Pending = info;
                try { go.AddComponent(type); }
                catch (Exception e) { log.LogError($"Error loading [{info}]: {(e is TargetInvocationException t ? t.InnerException : e)}"); }
                finally { Chainloader.Pending = null; }
            }
        }
    }

    // Read from memory (the file stays free for the next build) and renamed "<name>-<ticks>", so each reload is a new assembly;
    // a new module id too, since Harmony finds patch methods by module id and token.
    private static Assembly Load(string path)
    {
        using var input = new MemoryStream(File.ReadAllBytes(path));
        using var definition = AssemblyDefinition.ReadAssembly(input);
        definition.Name.Name = $"{definition.Name.Name}-{DateTime.Now.Ticks}";
        definition.MainModule.Mvid = Guid.NewGuid();
        using var output = new MemoryStream();
        definition.Write(output);
        return Assembly.Load(output.ToArray());
    }
}
