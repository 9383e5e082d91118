/*
 * Streams the kicking AssetBundle's contents on demand through a coroutine on a host behaviour.
 * Request queues a biome once and starts a single worker. The worker opens the bundle on first
 * use, loads the five kick clips once, then loads the boot and wrap prefabs for every queued
 * biome, including ones queued while it runs. GuardedLoad turns any exception into the Failed
 * state, which blocks further requests until Initialize or a trim with an empty keep set clears
 * it. Shutdown stops the worker, unloads the bundle and clears all caches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using BepInEx.Logging;
using UnityEngine;

namespace MixKickingFightingStyle;

internal static class KickAssetLoader
{
    /// <summary>
    /// Pending holds biomes waiting for the worker, Requested stops a biome from being queued
    /// twice, and Loaded holds biomes whose prefabs are cached.
    /// </summary>
    private static readonly Queue<string> Pending = new();
    private static readonly HashSet<string> Requested = new();
    private static readonly HashSet<string> Loaded = new();
    private static MonoBehaviour _host;
    private static ManualLogSource _log;
    private static string _path;
    private static AssetBundle _bundle;
    private static Coroutine _worker;
    private static AssetBundleCreateRequest _opening;
    private static bool _running;
    internal static bool Failed { get; private set; }
    /// <summary>
    /// Counts how many times the bundle file was opened.
    /// </summary>
    internal static int BundleOpenCount { get; private set; }
    internal static int ReadyBiomeCount => Loaded.Count;
    internal static bool IsLoading => _running;
    internal static void TrimUnused(HashSet<string> keep)
    {
        // Trimming is skipped while the worker runs so a biome being loaded is not dropped midway.
        if (_running)
        {
            return;
        }
        Loaded.RemoveWhere(key => !keep.Contains(key));
        Requested.RemoveWhere(key => !keep.Contains(key));
        KickBootVisuals.TrimCache(keep);
        if (keep.Count == 0)
        {
            // A persistent missing bundle must not prevent a later correct one.
            Failed = false;
        }
    }
    internal static void Initialize(MonoBehaviour host, string path, ManualLogSource log)
    {
        _host = host;
        _path = path;
        _log = log;
        Failed = false;
        BundleOpenCount = 0;
        KickAnimations.Ready = false;
    }
    internal static bool IsBiomeReady(string biome)
    {
        return Loaded.Contains(biome);
    }
    internal static void Request(string biome, bool selectedCharacterPreview = false)
    {
        // A ready biome, a failed loader, a missing host or a refusing load policy each return
        // before anything is queued.
        if (Failed || !_host || IsBiomeReady(biome))
        {
            return;
        }
        if (!VisualLoadPolicy.CanLoad(selectedCharacterPreview))
        {
            return;
        }
        if (Requested.Add(biome))
        {
            Pending.Enqueue(biome);
        }
        // A running worker picks the new biome up from Pending, so no second coroutine is started.
        if (_running)
        {
            return;
        }
        _running = true;
        _worker = _host.StartCoroutine(GuardedLoad());
    }
    /// <summary>
    /// Steps LoadPending by hand so exceptions can be caught, since C# forbids yield return inside
    /// a try that has a catch. On an exception moved stays false, so the loop ends and the running
    /// flag is cleared.
    /// </summary>
    private static IEnumerator GuardedLoad()
    {
        IEnumerator inner = LoadPending();
        while (true)
        {
            bool moved = false;
            object current = null;
            try
            {
                moved = inner.MoveNext();
                if (moved)
                {
                    current = inner.Current;
                }
            }
            catch (Exception ex)
            {
                Failed = true;
                Pending.Clear();
                _log?.LogError("Kicking assets failed to load; vanilla attack fallback remains available. " + ex);
            }
            if (!moved)
            {
                break;
            }
            yield return current;
        }
        _running = false;
        _worker = null;
    }
    private static IEnumerator LoadPending()
    {
        // After the first load the bundle stays open and is reused by later requests.
        if (!_bundle)
        {
            if (!File.Exists(_path))
            {
                throw new FileNotFoundException("Missing kicking AssetBundle", _path);
            }
            Stopwatch watch = Stopwatch.StartNew();
            BundleOpenCount++;
            _log?.LogInfo("[Timing] Opening worn boot assets asynchronously.");
            AssetBundleCreateRequest create = AssetBundle.LoadFromFileAsync(_path);
            // Kept so Shutdown can deal with a bundle whose open is still in flight.
            _opening = create;
            yield return create;
            _opening = null;
            _bundle = create.assetBundle;
            if (!_bundle)
            {
                throw new InvalidDataException("Cannot open kicking AssetBundle");
            }
            _log?.LogInfo($"[Timing] Async bundle open: {watch.ElapsedMilliseconds} ms");
        }
        if (!KickAnimations.Ready)
        {
            // Request all five clips together, then wait for each in turn.
            Stopwatch clipWatch = Stopwatch.StartNew();
            AssetBundleRequest[] requests = new AssetBundleRequest[5];
            AnimationClip[] clips = new AnimationClip[5];
            for (int i = 0; i < 5; i++)
            {
                // Slots 0 to 3 load MKS_Combo_1 to MKS_Combo_4, and slot 4 loads MKS_Heavy_1.
                requests[i] = _bundle.LoadAssetAsync<AnimationClip>(i == 4 ? "MKS_Heavy_1" : $"MKS_Combo_{i + 1}");
            }
            for (int i = 0; i < 5; i++)
            {
                yield return requests[i];
                clips[i] = requests[i].asset as AnimationClip;
            }
            KickAnimations.ConfigureLoaded(clips);
            _log?.LogInfo($"[Timing] Five async kick animations: {clipWatch.ElapsedMilliseconds} ms");
        }
        // The count is checked on each pass, so biomes enqueued while the worker was waiting are
        // loaded in this same run.
        while (Pending.Count > 0)
        {
            string biome = Pending.Dequeue();
            string tierAsset = KickBootVisuals.AssetKey(biome);
            Stopwatch watch = Stopwatch.StartNew();
            AssetBundleRequest left = _bundle.LoadAssetAsync<GameObject>("MKS_Boot_" + tierAsset + "_L");
            AssetBundleRequest right = _bundle.LoadAssetAsync<GameObject>("MKS_Boot_" + tierAsset + "_R");
            // Also stream the wraps for both boot roles.
            AssetBundleRequest leftWrap = _bundle.LoadAssetAsync<GameObject>("MKS_Wrap_" + tierAsset + "_L");
            AssetBundleRequest rightWrap = _bundle.LoadAssetAsync<GameObject>("MKS_Wrap_" + tierAsset + "_R");
            yield return left;
            yield return right;
            yield return leftWrap;
            yield return rightWrap;
            GameObject leftPrefab = left.asset as GameObject;
            GameObject rightPrefab = right.asset as GameObject;
            GameObject leftWrapPrefab = leftWrap.asset as GameObject;
            GameObject rightWrapPrefab = rightWrap.asset as GameObject;
            // Any one of the four prefabs missing fails the whole loader, not just this biome.
            if (!leftPrefab || !rightPrefab || !leftWrapPrefab || !rightWrapPrefab)
            {
                throw new InvalidDataException("Missing kicking prefab for " + biome);
            }
            KickBootVisuals.CacheBiome(biome, leftPrefab, rightPrefab, leftWrapPrefab, rightWrapPrefab);
            Loaded.Add(biome);
            _log?.LogInfo($"[Timing] Async boot pair and wraps ready: {biome} in {watch.ElapsedMilliseconds} ms");
        }
    }
    /// <summary>
    /// Stops the worker and releases everything. Unload(false) closes the bundle but leaves objects
    /// already loaded from it in memory.
    /// </summary>
    internal static void Shutdown()
    {
        if (_host && _worker != null)
        {
            _host.StopCoroutine(_worker);
        }
        _worker = null;
        _running = false;
        if (_opening != null)
        {
            // An unfinished open unloads its bundle once it completes.
            AssetBundleCreateRequest opening = _opening;
            _opening = null;
            if (opening.isDone)
            {
                if (opening.assetBundle)
                {
                    opening.assetBundle.Unload(false);
                }
            }
            else
            {
                opening.completed += _ =>
                {
                    if (opening.assetBundle)
                    {
                        opening.assetBundle.Unload(false);
                    }
                };
            }
        }
        if (_bundle)
        {
            _bundle.Unload(false);
        }
        _bundle = null;
        // Clearing Requested and Loaded lets a later Initialize and Request load every biome
        // again.
        Pending.Clear();
        Requested.Clear();
        Loaded.Clear();
        KickBootVisuals.ClearCache();
        KickAnimations.ClearLoaded();
        _host = null;
        _path = null;
        _log = null;
    }
}
