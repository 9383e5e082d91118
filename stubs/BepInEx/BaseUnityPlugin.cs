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
        Info = new PluginInfo(Chainloader.PendingLocation);
        Config = new ConfigFile(Path.Combine(Chainloader.PendingRoot, "BepInEx", "config", metadata.GUID + ".cfg"));
        Logger = new ManualLogSource(metadata.Name);
    }

    public PluginInfo Info { get; }

    public ConfigFile Config { get; }

    protected ManualLogSource Logger { get; }
}

public sealed class PluginInfo
{
    internal PluginInfo(string location)
    {
        Location = location;
    }

    public string Location { get; }
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin : Attribute
{
    public BepInPlugin(string guid, string name, string version)
    {
        GUID = guid;
        Name = name;
        Version = version;
    }

    public string GUID { get; }

    public string Name { get; }

    public string Version { get; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInDependency : Attribute
{
    /// <summary>
    /// Both arguments are dropped in this stub, whereas BepInEx keeps the GUID and flags to order
    /// plug-ins and to skip one that lacks a hard dependency.
    /// </summary>
    public BepInDependency(string dependencyGuid, DependencyFlags flags)
    {
    }
}

public enum DependencyFlags
{
    HardDependency,
    SoftDependency
}
