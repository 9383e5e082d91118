/*
 * Loads the crescent animation clip and effect prefab asynchronously from a bundle file, using a
 * coroutine on the host passed to Initialize. Request starts at most one load. A failure latch
 * stops retries until Shutdown clears it. Shutdown stops the coroutine, unloads the bundle, and
 * releases any bundle that is still opening once it completes.
 */
using System.Collections;
using System.IO;
using UnityEngine;

namespace MixKickingFightingStyle {
    internal static class CrescentAssets {
        internal static AnimationClip Clip;
        internal static GameObject Prefab;
        private static MonoBehaviour host;
        private static string path;
        private static AssetBundle bundle;
        private static AssetBundleCreateRequest opening;
        private static Coroutine worker;
        /// <summary>
        /// Ready also requires the clip to be humanoid motion.
        /// </summary>
        internal static bool Ready { get { return Clip && Clip.isHumanMotion && Prefab; } }
        private static bool loading, failed;
        internal static void Initialize(MonoBehaviour owner, string folder) { host=owner; path=Path.Combine(folder,"mkscrescent"); }
        internal static void Request() { if (Ready || loading || failed || !host) return; loading=true; worker=host.StartCoroutine(Load()); }
        private static IEnumerator Load() {
            if (!File.Exists(path)) { failed=true; loading=false; KickAnimations.Log?.LogWarning("Crescent bundle missing."); yield break; }
            opening=AssetBundle.LoadFromFileAsync(path); yield return opening; bundle=opening.assetBundle; opening=null;
            if (bundle) { var c=bundle.LoadAssetAsync<AnimationClip>("MKS_CrescentCast"); yield return c; Clip=c.asset as AnimationClip; var p=bundle.LoadAssetAsync<GameObject>("MKS_CrescentVFX"); yield return p; Prefab=p.asset as GameObject; }
            // A bundle that opens but lacks either asset still counts as failed.
            failed=!Ready; loading=false; worker=null;
            if (failed) KickAnimations.Log?.LogWarning("Crescent assets could not be loaded.");
        }
        internal static void Shutdown() {
            if (host && worker!=null) host.StopCoroutine(worker); worker=null;
            // A bundle still opening is unloaded when it finishes, so it is not left loaded after
            // shutdown.
            if (opening!=null) { var pending=opening; opening=null; if (pending.isDone) { if (pending.assetBundle) pending.assetBundle.Unload(false); } else pending.completed += _ => { if (pending.assetBundle) pending.assetBundle.Unload(false); }; }
            if (bundle) bundle.Unload(false); bundle=null; Clip=null; Prefab=null; host=null; loading=failed=false;
        }
    }
}
