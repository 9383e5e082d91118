/*
 * Loads armor models on demand from one asset bundle, running at most one coroutine at a time. Get
 * returns a cached model, or queues the key, starts Guarded on Host and returns null, so callers
 * must poll again later. Guarded steps Load by hand to catch its exceptions. On an exception it
 * sets Failed, which blocks new loads until TrimUnused with an empty keep set or Shutdown clears
 * it. Initialize must run before Get, and Shutdown unloads the bundle and resets all state.
 */
using BepInEx.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MixKickingFightingStyle
{
    internal static class FightingArmorAssets
    {
        /// <summary>
        /// Pending holds keys waiting to load, Requested stops the same key being queued twice, and
        /// Ready caches the loaded models.
        /// </summary>
        private static readonly Queue<string> Pending = new Queue<string>();
        private static readonly HashSet<string> Requested = new HashSet<string>();
        private static readonly Dictionary<string, GameObject> Ready = new Dictionary<string, GameObject>();
        private static MonoBehaviour Host;
        private static string PathName;
        private static ManualLogSource Log;
        private static AssetBundle Bundle;
        private static bool Running;
        private static bool Failed;
        private static Coroutine Worker;
        private static AssetBundleCreateRequest Opening;

        internal static bool IsLoading => Running;

        /// <summary>
        /// Drops cached models and request marks for keys not in keep. It does nothing while a load
        /// runs, so in-flight keys are not removed.
        /// </summary>
        internal static void TrimUnused(HashSet<string> keep)
        {
            if (Running) return;
            List<string> unused = new List<string>();
            // Collects the keys first, because removing from a Dictionary while enumerating its
            // Keys throws.
            foreach (string key in Ready.Keys)
                if (!keep.Contains(key)) unused.Add(key);
            foreach (string key in unused) Ready.Remove(key);
            Requested.RemoveWhere(key => !keep.Contains(key));
            // An empty keep set also clears Failed, which allows a fresh load attempt.
            if (keep.Count == 0) Failed = false;
        }

        internal static void Initialize(MonoBehaviour host, string path, ManualLogSource log)
        {
            Host = host;
            PathName = path;
            Log = log;
        }

        internal static GameObject Get(string key, bool selectedCharacterPreview = false)
        {
            if (Ready.TryGetValue(key, out GameObject model)) return model;
            // Returns null without queuing when loading has failed, no host is set or
            // VisualLoadPolicy refuses.
            if (Failed || !Host || !VisualLoadPolicy.CanLoad(selectedCharacterPreview)) return null;
            // HashSet.Add returns false for a key already requested, so duplicates are not queued
            // again.
            if (Requested.Add(key)) Pending.Enqueue(key);
            if (!Running)
            {
                Running = true;
                Worker = Host.StartCoroutine(Guarded());
            }
            return null;
        }

        /// <summary>
        /// C# forbids yield return inside a try with a catch, so only MoveNext runs in the try and
        /// the value is yielded outside it.
        /// </summary>
        private static IEnumerator Guarded()
        {
            IEnumerator loader = Load();
            while (true)
            {
                bool moved = false;
                object current = null;
                try
                {
                    moved = loader.MoveNext();
                    if (moved) current = loader.Current;
                }
                catch (Exception e)
                {
                    // After a failure, keys left in Requested are not queued again by Get until
                    // TrimUnused or Shutdown removes them.
                    Failed = true;
                    Pending.Clear();
                    Log.LogError("Armor visual load failed: " + e);
                }
                if (!moved) break;
                yield return current;
            }
            // Reached both on normal completion and after a caught exception, so a later Get can
            // start a new worker.
            Running = false;
            Worker = null;
        }

        private static IEnumerator Load()
        {
            if (!Bundle)
            {
                if (!File.Exists(PathName)) throw new FileNotFoundException("Missing armor bundle", PathName);
                AssetBundleCreateRequest request = AssetBundle.LoadFromFileAsync(PathName);
                // Keeps the pending request so Shutdown can unload a bundle that is still opening.
                Opening = request;
                yield return request;
                Opening = null;
                Bundle = request.assetBundle;
                if (!Bundle) throw new InvalidDataException("Armor bundle could not be opened");
                Log.LogInfo("[Timing] Armor bundle opened asynchronously for worn armor.");
            }

            while (Pending.Count > 0)
            {
                string key = Pending.Dequeue();
                // The asset name equals the key, for example "FenrirOath_Vest_fem".
                AssetBundleRequest request = Bundle.LoadAssetAsync<GameObject>(key);
                yield return request;
                GameObject model = request.asset as GameObject;
                // A missing model throws, which Guarded turns into a failed state for all further
                // loads.
                if (!model) throw new InvalidDataException("Missing armor model " + key);
                Ready.Add(key, model);
            }
        }

        internal static void Shutdown()
        {
            // Stops the worker before state is reset so it cannot touch cleared collections.
            if (Host && Worker != null) Host.StopCoroutine(Worker);
            Worker = null;
            if (Opening != null)
            {
                AssetBundleCreateRequest opening = Opening;
                Opening = null;
                if (opening.isDone)
                {
                    if (opening.assetBundle) opening.assetBundle.Unload(false);
                }
                else
                {
                    // An open that is still in progress cannot be cancelled, so its bundle is
                    // unloaded when the request completes. Unload(false) leaves already loaded
                    // objects in place.
                    opening.completed += operation =>
                    {
                        if (opening.assetBundle) opening.assetBundle.Unload(false);
                    };
                }
            }
            if (Bundle) Bundle.Unload(false);
            Ready.Clear();
            Requested.Clear();
            Pending.Clear();
            Bundle = null;
            Host = null;
            PathName = null;
            Log = null;
            Running = false;
            Failed = false;
        }
    }
}
