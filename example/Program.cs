/*
 * Copies the built plug-in with its Icons and Assets folders into a temporary BepInEx layout and
 * starts it through the chainloader. It then loads the start and main scenes, creates the network,
 * scene and item database objects, and spawns a local player. Three seconds of frames run before
 * the plug-ins are destroyed and one more frame is stepped.
 */
using System;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Example;

/// <summary>
/// The host's part: lays out a plug-in folder and a loader root as BepInEx would, loads the plug-in
/// through the chainloader, then runs the game stand-in as a hosting server with a local player.
/// </summary>
internal static class Program
{
    private static int Main()
    {
        // The process id keeps runs that happen at the same time out of each other's folders.
        string root = Path.Combine(Path.GetTempPath(), "mks-example-" + Environment.ProcessId);
        string plugins = Path.Combine(root, "BepInEx", "plugins", "MixKickingFightingStyle");
        string build = AppContext.BaseDirectory;
        Directory.CreateDirectory(plugins);
        File.Copy(Path.Combine(build, "MixKickingFightingStyle.dll"), Path.Combine(plugins, "MixKickingFightingStyle.dll"), true);
        foreach (string folder in new[] { "Icons", "Assets" })
        {
            Directory.CreateDirectory(Path.Combine(plugins, folder));
            foreach (string file in Directory.GetFiles(Path.Combine(build, folder)))
                File.Copy(file, Path.Combine(plugins, folder, Path.GetFileName(file)), true);
        }
        try
        {
            var loaded = Chainloader.Start(Path.Combine(plugins, "MixKickingFightingStyle.dll"), root);
            SceneManager.LoadScene("start");
            SceneManager.LoadScene("main");
            // ZNet is created first because its Awake sets up the ZDO manager that later ZNetView
            // objects need.
            new GameObject("ZNet").AddComponent<ZNet>();
            new GameObject("_NetScene").AddComponent<ZNetScene>();
            new GameObject("ObjectDB").AddComponent<ObjectDB>();
            Player player = GamePrefabs.SpawnPlayer(Vector3.zero);
            Debug.Log($"Local player spawned: {player.name}");
            // 180 steps of 1/60 s give three seconds of game time, and each step completes the
            // asset loads that are due.
            for (int frame = 0; frame < 180; frame++) Time.Step(1f / 60f);
            foreach (var plugin in loaded) UnityEngine.Object.Destroy(plugin.gameObject);
            Time.Step(1f / 60f);
            return 0;
        }
        finally
        {
            // This runs even when loading or the frame loop throws, so the temporary copy is
            // removed either way.
            Directory.Delete(root, true);
        }
    }
}
