// Stand-in for BepInEx's chainloader: loads one plug-in assembly and starts each [BepInPlugin] class
// on its own GameObject, logging as the loader does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap;

public static class Chainloader
{
    private static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

    internal static string PendingLocation;
    internal static string PendingRoot;

    /// <summary>Loads the plug-ins in the assembly at pluginPath; configs go to rootPath/BepInEx/config.</summary>
    public static List<BaseUnityPlugin> Start(string pluginPath, string rootPath)
    {
        var name = AssemblyName.GetAssemblyName(pluginPath).Name;
        var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
            ?? Assembly.LoadFrom(pluginPath);
        var plugins = new List<BaseUnityPlugin>();
        foreach (var type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract))
        {
            var metadata = type.GetCustomAttribute<BepInPlugin>();
            if (metadata == null) continue;
            Log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
            PendingLocation = pluginPath;
            PendingRoot = rootPath;
            try
            {
                plugins.Add((BaseUnityPlugin)new GameObject(metadata.GUID).AddComponent(type));
            }
            catch (Exception exception)
            {
                Log.LogError($"Error loading [{metadata.Name} {metadata.Version}]: {exception}");
            }
            finally
            {
                PendingLocation = null;
                PendingRoot = null;
            }
        }
        Log.LogMessage("Chainloader startup complete");
        return plugins;
    }
}
