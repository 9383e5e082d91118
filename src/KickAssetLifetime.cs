/*
 * Schedules a trim of cached kick and armor assets after the player character changes or the main
 * scene unloads. Either event sets a shared pending flag with a 0.75 second delay. Update waits
 * out the delay and any active load, then keeps only the assets that live visual drivers still
 * report as in use.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MixKickingFightingStyle;

internal sealed class KickAssetLifetime : MonoBehaviour
{
    private static bool Pending;
    private static float After;
    private static GameObject LastCharacter;
    internal static void CharacterChanged(GameObject character)
    {
        // Reporting the same character again does not postpone a pending trim.
        if (LastCharacter == character)
        {
            return;
        }
        LastCharacter = character;
        Pending = true;
        After = Time.unscaledTime + 0.75f;
    }
    private void Awake()
    {
        SceneManager.sceneUnloaded += SceneUnloaded;
    }
    private static void SceneUnloaded(Scene scene)
    {
        if (!string.Equals(scene.name, "main", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        LastCharacter = null;
        Pending = true;
        After = Time.unscaledTime + 0.75f;
    }
    private void Update()
    {
        if (!Pending || Time.unscaledTime < After)
        {
            return;
        }
        if (KickAssetLoader.IsLoading || FightingArmorAssets.IsLoading)
        {
            // While either loader is busy, the trim is retried every quarter second.
            After = Time.unscaledTime + 0.25f;
            return;
        }
        TrimUnused();
        Pending = false;
    }
    /// <summary>
    /// Returns false without trimming while either loader is busy. Otherwise each loader drops
    /// whatever its live drivers did not add to the keep sets.
    /// </summary>
    internal static bool TrimUnused()
    {
        if (KickAssetLoader.IsLoading || FightingArmorAssets.IsLoading)
        {
            return false;
        }
        System.Collections.Generic.HashSet<string> kickKeep = new();
        System.Collections.Generic.HashSet<string> armorKeep = new();
        foreach (KickBootVisualDriver driver in KickBootVisualDriver.Live)
        {
            if (driver)
            {
                driver.CollectUsage(kickKeep);
            }
        }
        foreach (FightingArmorVisuals driver in FightingArmorVisuals.Live)
        {
            if (driver)
            {
                driver.CollectUsage(armorKeep);
            }
        }
        KickAssetLoader.TrimUnused(kickKeep);
        FightingArmorAssets.TrimUnused(armorKeep);
        return true;
    }
    private void OnDestroy()
    {
        SceneManager.sceneUnloaded -= SceneUnloaded;
        Pending = false;
        LastCharacter = null;
    }
}
