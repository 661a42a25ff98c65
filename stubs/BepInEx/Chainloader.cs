// Stand-in for BepInEx's chainloader: loads Jotunn's stand-in then every plug-in DLL, dependencies first (not BepInEx's code).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx.Bootstrap;

public static class Chainloader
{
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

    // The info BaseUnityPlugin's constructor picks up while the chainloader adds that plug-in.
    [ThreadStatic] internal static PluginInfo Pending;

    private static readonly ManualLogSource log = Logger.CreateLogSource("BepInEx");

    // Stubs-only: a fresh start; Jotunn's stand-in plug-in first, then each plug-in found in the DLLs under pluginsDir.
    public static void Start(string pluginsDir)
    {
        PluginInfos.Clear();
        Jotunn.Utils.BepInExUtils.Clear();

        var found = new List<(PluginInfo info, Type type)>();
        found.Add((PluginInfo.FromType(typeof(Jotunn.Main), typeof(Jotunn.Main).Assembly.Location), typeof(Jotunn.Main)));
        if (Directory.Exists(pluginsDir))
        {
            foreach (var dll in Directory.GetFiles(pluginsDir, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                var assembly = Load(dll);
                if (assembly == null) continue;
                foreach (var type in Types(assembly))
                {
                    if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    var info = PluginInfo.FromType(type, Path.GetFullPath(dll));
                    if (info == null) continue;
                    // A second copy of a GUID (e.g. the stubs DLL beside the plug-in) is skipped.
                    if (found.Any(f => f.info.Metadata.GUID == info.Metadata.GUID))
                    {
                        log.LogWarning($"Skipping [{info}] at {dll}: a plug-in with GUID {info.Metadata.GUID} is already listed.");
                        continue;
                    }
                    found.Add((info, type));
                }
            }
        }
        log.LogInfo($"{found.Count} plugin{(found.Count == 1 ? "" : "s")} to load");

        foreach (var (info, type) in Ordered(found))
        {
            var missing = info.Dependencies
                .Where(d => (d.Flags & DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                .Select(d => d.DependencyGUID).ToList();
            if (missing.Count > 0)
            {
                log.LogError($"Could not load [{info}] because it has missing dependencies: {string.Join(", ", missing)}");
                continue;
            }
            log.LogInfo($"Loading [{info}]");
            try
            {
                var go = new UnityEngine.GameObject(info.Metadata.GUID);
                BaseUnityPlugin plugin;
                Pending = info;
                try { plugin = (BaseUnityPlugin)go.AddComponent(type); }
                finally { Pending = null; }
                info.Instance = plugin;
                PluginInfos[info.Metadata.GUID] = info;
                Jotunn.Utils.BepInExUtils.Add(plugin);
            }
            catch (Exception e)
            {
                log.LogError($"Error loading [{info}]: {(e is TargetInvocationException t ? t.InnerException : e)}");
            }
        }
        log.LogMessage("Chainloader startup complete");
    }

    // An assembly of the same name already in the process (e.g. one a test references) is used as it is.
    private static Assembly Load(string path)
    {
        try
        {
            var name = AssemblyName.GetAssemblyName(path).Name;
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                ?? Assembly.LoadFrom(path);
        }
        catch (Exception e) when (e is BadImageFormatException or FileLoadException or FileNotFoundException)
        {
            log.LogWarning($"Skipping {path}: not a loadable assembly ({e.Message})");
            return null;
        }
    }

    private static IEnumerable<Type> Types(Assembly assembly)
    {
        try { return assembly.GetTypes(); }
        catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
    }

    // Dependencies (hard or soft) before their dependents; otherwise in the order found.
    private static List<(PluginInfo info, Type type)> Ordered(List<(PluginInfo info, Type type)> all)
    {
        var byGuid = all.ToDictionary(p => p.info.Metadata.GUID);
        var done = new HashSet<string>();
        var visiting = new HashSet<string>();
        var result = new List<(PluginInfo, Type)>();
        void Visit((PluginInfo info, Type type) p)
        {
            var guid = p.info.Metadata.GUID;
            if (done.Contains(guid) || !visiting.Add(guid)) return;  // a cycle just stops here
            foreach (var d in p.info.Dependencies)
                if (byGuid.TryGetValue(d.DependencyGUID, out var dep)) Visit(dep);
            visiting.Remove(guid);
            done.Add(guid);
            result.Add(p);
        }
        foreach (var p in all) Visit(p);
        return result;
    }
}
