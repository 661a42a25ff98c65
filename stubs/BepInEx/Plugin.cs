// Stand-in for BepInEx's plug-in surface: BaseUnityPlugin, PluginInfo and the plug-in attributes (not BepInEx's code).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public class BepInPlugin : Attribute
{
    public string GUID { get; protected set; }
    public string Name { get; protected set; }
    public Version Version { get; protected set; }

    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = System.Version.TryParse(Version, out var v) ? v : null;
    }
}

[Flags]
public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class BepInDependency : Attribute
{
    public string DependencyGUID { get; protected set; }
    public DependencyFlags Flags { get; protected set; }

    public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
    {
        this.DependencyGUID = DependencyGUID;
        this.Flags = Flags;
    }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class BepInProcess : Attribute
{
    public string ProcessName { get; protected set; }
    public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
}

public class PluginInfo
{
    public BepInPlugin Metadata { get; internal set; }
    public IEnumerable<BepInProcess> Processes { get; internal set; } = Array.Empty<BepInProcess>();
    public IEnumerable<BepInDependency> Dependencies { get; internal set; } = Array.Empty<BepInDependency>();
    public string TypeName { get; internal set; }
    public string Location { get; internal set; }
    // Set by the chainloader after the component is added (so still null in Awake), as in BepInEx.
    public BaseUnityPlugin Instance { get; internal set; }

    internal static PluginInfo FromType(Type type, string location)
    {
        var meta = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
        if (meta == null) return null;
        return new PluginInfo
        {
            Metadata = meta,
            Processes = type.GetCustomAttributes(typeof(BepInProcess), true).Cast<BepInProcess>().ToArray(),
            Dependencies = type.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>().ToArray(),
            TypeName = type.FullName,
            Location = location,
        };
    }

    public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
}

public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
{
    /// <summary>
    /// BepInEx builds this ConfigFile in the plug-in's constructor without saving it at once, while
    /// this stub waits until Config is first read and saves it when it is created.
    /// </summary>
    private ConfigFile config;

    public PluginInfo Info { get; }
    protected ManualLogSource Logger { get; }

    // Made on first use at BepInEx/config/<GUID>.cfg.
    public ConfigFile Config => config ??= new ConfigFile(Path.Combine(Paths.ConfigPath ?? "", Info.Metadata.GUID + ".cfg"), true, Info.Metadata);

    protected BaseUnityPlugin()
    {
        // The chainloader leaves the info it made for this type in Pending while it adds the component;
        // a plug-in added any other way describes itself from its attribute.
        var pending = Chainloader.Pending;
        // When nothing matches, BepInEx looks the GUID up in Chainloader.PluginInfos and, failing
        // that, builds info with Instance set to this plug-in. This stub matches Pending by type
        // name instead, and its fallback leaves Instance null.
        Info = pending != null && pending.TypeName == GetType().FullName
            ? pending
            : PluginInfo.FromType(GetType(), GetType().Assembly.Location)
              ?? throw new InvalidOperationException($"{GetType().FullName} has no BepInPlugin attribute.");
        Logger = BepInEx.Logging.Logger.CreateLogSource(Info.Metadata.Name);
    }
}
