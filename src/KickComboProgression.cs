/*
 * Raises boot-kick damage on the middle steps of a four-step attack chain, applied after other
 * ModifyDamage postfixes.
 */
using HarmonyLib;
using UnityEngine;

namespace MixKickingFightingStyle;

[HarmonyPatch(typeof(Attack), "ModifyDamage")]
internal static class KickComboProgression
{
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Attack __instance, HitData __0)
    {
        // Chains of any other length and the plain unarmed_kick animation are left alone.
        if (__0 == null || __instance.m_attackChainLevels != 4) return;
        if (__instance.m_attackAnimation == "unarmed_kick") return;
        if (!KickBootVisuals.TryGetTier(__instance.GetWeapon(), out _)) return;
        float multiplier = IntermediateMultiplier(Fields.Stage(__instance));
        if (multiplier != 1f) __0.m_damage.Modify(multiplier);
    }

    /// <summary>
    /// Stage 1 adds 15% and stage 2 adds 30%; any other stage stays at 1, which skips the Modify
    /// call.
    /// </summary>
    internal static float IntermediateMultiplier(int stage) => stage switch
    {
        2 => 1.30f,
        1 => 1.15f,
        _ => 1f
    };

    private static class Fields
    {
        internal static readonly AccessTools.FieldRef<Attack, int> Stage =
            AccessTools.FieldRefAccess<Attack, int>("m_currentAttackCainLevel");
    }
}
