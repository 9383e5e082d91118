// Stand-in for BepInEx's chainloader: loads one plug-in assembly and starts each [BepInPlugin] class
// on its own GameObject, logging as the loader does.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap;

public static class Chainloader
{
    private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

    // Handed to the plug-in's constructor, which runs inside AddComponent before Awake.
    internal static string PendingLocation;
    internal static string PendingRoot;

    /// <summary>Loads the plug-ins in the assembly at pluginPath; configs go to rootPath/BepInEx/config.</summary>
    public static List<BaseUnityPlugin> Start(string pluginPath, string rootPath)
    {
        var plugins = new List<BaseUnityPlugin>();
        Jotunn.Managers.ItemManager.Reset();
        PendingLocation = pluginPath;
        PendingRoot = rootPath;
        foreach (var type in Assembly.LoadFrom(pluginPath).GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin))))
        {
            var metadata = type.GetCustomAttribute<BepInPlugin>();
            Log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
            plugins.Add((BaseUnityPlugin)new GameObject(metadata.GUID).AddComponent(type));
        }
        Log.LogMessage("Chainloader startup complete");
        return plugins;
    }
}
