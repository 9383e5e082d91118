using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using MixKickingFightingStyle;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// Starts the plug-in as the loader does and the game stand-in as a hosting server; each test gets
/// a fresh loader root and tears everything down again.
/// </summary>
public sealed class TestHost : IDisposable
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "mks-tests-" + Guid.NewGuid().ToString("N"));
    public readonly List<GameObject> Objects = new List<GameObject>();
    public BaseUnityPlugin Plugin;
    public Player Player;

    public string ConfigPath => Path.Combine(Root, "BepInEx", "config", MixKickingFightingStyle.Plugin.PluginGuid + ".cfg");

    public static string PluginPath => typeof(MixKickingFightingStyle.Plugin).Assembly.Location;

    public TestHost Load()
    {
        Plugin = Chainloader.Start(PluginPath, Root)[0];
        return this;
    }

    /// <summary>Scene main, the hosting server, the game's prefabs and the local player.</summary>
    public TestHost StartGame(string scene = "main")
    {
        SceneManager.LoadScene(scene);
        Objects.Add(new GameObject("ZNet").AddComponent<ZNet>().gameObject);
        Objects.Add(new GameObject("_NetScene").AddComponent<ZNetScene>().gameObject);
        Objects.Add(new GameObject("ObjectDB").AddComponent<ObjectDB>().gameObject);
        return this;
    }

    public Player SpawnPlayer()
    {
        Player = GamePrefabs.SpawnPlayer(Vector3.zero);
        Objects.Add(Player.gameObject);
        return Player;
    }

    public GameObject Spawn(string prefab, Vector3 position)
    {
        var instance = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity);
        Objects.Add(instance);
        return instance;
    }

    /// <summary>A fresh item of the named prefab, as an inventory holds one.</summary>
    public static ItemDrop.ItemData Item(string prefab)
    {
        GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
        ItemDrop.ItemData item = go.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = go;
        return item;
    }

    public static void Frames(int count, float deltaTime = 1f / 60f)
    {
        for (int i = 0; i < count; i++) Time.Step(deltaTime);
    }

    public static void Seconds(float seconds) => Frames((int)Math.Ceiling(seconds * 60f));

    public void Dispose()
    {
        foreach (var item in Objects) if (item) UnityEngine.Object.DestroyImmediate(item);
        if (Plugin) UnityEngine.Object.DestroyImmediate(Plugin.gameObject);
        Frames(1);
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
    }
}
