/*
 * Harmony prefix on the animation trigger RPC that, for a player wearing kick boots, maps unarmed
 * attack triggers onto kick clips. It requests the tier's assets if the clips are not ready,
 * parses the combo step, prepares the driver and rewrites the trigger to an even or odd attack.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace MixKickingFightingStyle;

[HarmonyPatch(typeof(ZSyncAnimation), "RPC_SetTrigger")]
internal static class KickTriggerPatch
{
    private static void Prefix(ZSyncAnimation __instance, ref string __1)
    {
        Player player = __instance.GetComponentInParent<Player>();
        if (!player || !KickBootVisuals.TryGetEquippedTier(player, out string tier))
        {
            return;
        }
        bool ready = KickAnimations.Ready;
        // A miss streams only this biome while the attack remains vanilla.
        if (!ready)
        {
            KickAssetLoader.Request(tier);
        }
        int index = 0;
        // unarmed_kick counts as step 0; any other trigger must be unarmed_attack0 to
        // unarmed_attack3, or it passes through unchanged.
        if (__1 != "unarmed_kick")
        {
            const string prefix = "unarmed_attack";
            if (!__1.StartsWith(prefix, StringComparison.Ordinal)
                || !int.TryParse(__1.AsSpan(prefix.Length), out index)
                || index is < 0 or > 3)
            {
                return;
            }
        }
        KickBootVisuals.Ensure(player);
        if (ready)
        {
            player.GetComponent<KickAnimationDriver>().Prepare(index);
        }
        // Step 3 becomes unarmed_attack1 and step 2 becomes unarmed_attack0. The rename happens
        // even when the clips are not ready.
        if (__1 != "unarmed_kick")
        {
            __1 = "unarmed_attack" + (index % 2);
        }
    }
}
