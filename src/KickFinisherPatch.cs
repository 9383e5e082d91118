/*
 * Rewrites DoMeleeAttack so the finisher damage multiplier comes from a helper that reads the
 * Attack instance, not from a constant.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MixKickingFightingStyle;

// Replaces the stock 2.0 finisher multiplier in Attack.DoMeleeAttack: boot
// attacks use the attack's configured last-chain multiplier, every other
// weapon keeps the stock 2.0.
[HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
internal static class KickFinisherPatch
{
    /// <summary>
    /// Negative configured values clamp to 0, so -1 gives 0 while 2.5 stays 2.5.
    /// </summary>
    internal static float SelectMultiplier(bool kicking, float configured)
        => kicking ? Math.Max(0f, configured) : 2f;

    private static float FinisherMultiplier(Attack attack)
        => SelectMultiplier(KickBootVisuals.TryGetTier(attack.GetWeapon(), out _),
            attack.m_lastChainDamageMultiplier);

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = new List<CodeInstruction>(instructions);
        var modify = typeof(HitData.DamageTypes).GetMethod(nameof(HitData.DamageTypes.Modify), new[] { typeof(float) });
        var pushForce = typeof(HitData).GetField(nameof(HitData.m_pushForce));
        var selector = typeof(KickFinisherPatch).GetMethod(nameof(FinisherMultiplier),
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        int patched = 0;
        // A match is a 2.0 constant whose next instruction references DamageTypes.Modify(float)
        // and whose fourth following instruction references HitData.m_pushForce.
        for (int index = 0; index + 4 < code.Count; ++index)
        {
            if (code[index].opcode != System.Reflection.Emit.OpCodes.Ldc_R4
                || code[index].operand is not float value || value != 2f
                || !Equals(code[index + 1].operand, modify)
                || !Equals(code[index + 4].operand, pushForce))
                continue;
            // The constant becomes ldarg.0, the Attack instance, followed by a call to
            // FinisherMultiplier, which leaves the chosen float on the stack where 2.0 was. The
            // index then skips past the inserted call.
            code[index].opcode = System.Reflection.Emit.OpCodes.Ldarg_0;
            code[index].operand = null;
            code.Insert(index + 1, new CodeInstruction(System.Reflection.Emit.OpCodes.Call, selector));
            ++patched;
            ++index;
        }
        // Anything other than exactly one match throws, rather than returning code with zero or
        // several rewritten sites.
        if (patched != 1)
            throw new InvalidOperationException($"Mix Kicking: expected one native melee finisher multiplier, found {patched}");
        return code;
    }
}
