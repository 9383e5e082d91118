// Stand-in for BepInEx's plug-in base class and plug-in attributes: a MonoBehaviour handed its info,
// its config file and its log source before Awake runs.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

public abstract class BaseUnityPlugin : MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        var metadata = GetType().GetCustomAttribute<BepInPlugin>();
        Info = new PluginInfo(metadata, Chainloader.PendingLocation ?? GetType().Assembly.Location);
        var root = Chainloader.PendingRoot ?? Directory.GetCurrentDirectory();
        Config = new ConfigFile(Path.Combine(root, "BepInEx", "config", metadata.GUID + ".cfg"), false);
        Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
    }

    public PluginInfo Info { get; }

    public ConfigFile Config { get; }

    protected ManualLogSource Logger { get; }
}

public sealed class PluginInfo
{
    internal PluginInfo(BepInPlugin metadata, string location)
    {
        Metadata = metadata;
        Location = location;
    }

    public BepInPlugin Metadata { get; }

    public string Location { get; }
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin : Attribute
{
    public BepInPlugin(string guid, string name, string version)
    {
        GUID = guid;
        Name = name;
        Version = new Version(version);
    }

    public string GUID { get; }

    public string Name { get; }

    public Version Version { get; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInDependency : Attribute
{
    public BepInDependency(string dependencyGuid, DependencyFlags flags = DependencyFlags.HardDependency)
    {
        DependencyGUID = dependencyGuid;
        Flags = flags;
    }

    public string DependencyGUID { get; }

    public DependencyFlags Flags { get; }
}

[Flags]
public enum DependencyFlags
{
    HardDependency = 1,
    SoftDependency = 2
}
