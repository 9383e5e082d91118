/*
 * Harmony patches that move kick damage and experience from the Unarmed skill to the Feet skill.
 * AttackOwner is set around melee attacks with kick boots and around boot tooltips, and finalizers
 * restore it. While AttackOwner names a player and Feet is enabled, that player's Unarmed skill
 * factor, random factor, level and experience calls switch to Feet. Feet experience first feeds an
 * optional PassiveTree prefix found by reflection, then runs the unpatched Skills.RaiseSkill
 * through a reverse patch. Feet levels are read straight from storage with status-effect modifiers
 * applied.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MixKickingFightingStyle;

[HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
internal static class FeetAttackScope
{
    private static readonly FieldInfo Owner = AccessTools.Field(typeof(Attack), "m_character");
    /// <summary>
    /// The previous owner is saved in __state so nested calls restore it. The new owner is the
    /// attacking character only when the weapon has a kick boot tier, and null otherwise.
    /// </summary>
    private static void Prefix(Attack __instance, out Character __state)
    {
        __state = FeetSkill.AttackOwner;
        FeetSkill.AttackOwner = KickBootVisuals.TryGetTier(__instance.GetWeapon(), out _) ? Owner.GetValue(__instance) as Character : null;
    }
    /// <summary>
    /// Runs even when the attack throws, restores the owner and passes the original exception
    /// through unchanged.
    /// </summary>
    private static Exception Finalizer(Exception __exception, Character __state)
    {
        FeetSkill.AttackOwner = __state;
        return __exception;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.GetSkillFactor))]
internal static class FeetFactor
{
    [HarmonyPriority(Priority.First)]
    [HarmonyBefore(new[] { "prirazo.pathofvalheiman" })]
    private static void Prefix(Player __instance, ref Skills.SkillType __0)
    {
        // Rewriting the argument makes the original method compute the Feet factor instead of
        // Unarmed.
        if (FeetSkill.Redirect(__instance, __0)) __0 = FeetSkill.Type;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.RaiseSkill))]
internal static class FeetExperience
{
    [HarmonyPriority(Priority.First)]
    [HarmonyBefore(new[] { "prirazo.pathofvalheiman" })]
    private static bool Prefix(Player __instance, Skills.SkillType __0, float __1)
    {
        // Returning false skips the game's RaiseSkill, so Unarmed gains nothing from a redirected
        // kick.
        if (!FeetSkill.Redirect(__instance, __0)) return true;
        FeetTraining.Raise(__instance, __1);
        return false;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.GetRandomSkillFactor))]
internal static class FeetRandomFactor
{
    [HarmonyPriority(Priority.First)]
    [HarmonyBefore(new[] { "prirazo.pathofvalheiman" })]
    private static void Prefix(Player __instance, ref Skills.SkillType __0)
    {
        if (FeetSkill.Redirect(__instance, __0)) __0 = FeetSkill.Type;
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.GetSkillLevel))]
internal static class FeetLevel
{
    private static void Prefix(Character __instance, ref Skills.SkillType __0)
    {
        if (__instance is Player player && FeetSkill.Redirect(player, __0)) __0 = FeetSkill.Type;
    }
}

[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), [typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool)])]
internal static class FeetTooltip
{
    private static void Prefix(ItemDrop.ItemData __0, out Character __state)
    {
        __state = FeetSkill.AttackOwner;
        // Makes the local player the owner while the tooltip is built, so the Redirect patches
        // apply to its damage numbers.
        if (KickBootVisuals.TryGetTier(__0, out _)) FeetSkill.AttackOwner = Player.m_localPlayer;
    }
    private static void Postfix(ItemDrop.ItemData __0, ref string __result)
    {
        if (FeetSkill.Enabled.Value && KickBootVisuals.TryGetTier(__0, out _) && !string.IsNullOrEmpty(__result))
            __result = __result.Replace("Fists", "Feet");
        // The cart-pull line is appended for every boot, whether Feet is enabled or not.
        if (KickBootVisuals.TryGetTier(__0, out _) && !string.IsNullOrEmpty(__result)) __result += CartPullPassive.Tooltip();
    }
    private static Exception Finalizer(Exception __exception, Character __state)
    {
        FeetSkill.AttackOwner = __state;
        return __exception;
    }
}

internal static class FeetTraining
{
    private delegate bool PovXp(Skills skills, Skills.SkillType skill, float factor);
    private static PovXp PovExperience;
    private static bool BridgeChecked;

    /// <summary>
    /// Searches the loaded assemblies only once. A matching type with a bool Prefix becomes the
    /// bridge, and any other signature only logs a warning.
    /// </summary>
    private static void FindBridge()
    {
        if (BridgeChecked) return;
        BridgeChecked = true;
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type type = assembly.GetType("PassiveTree.XpSources+Skills_RaiseSkill", false);
            if (type == null) continue;

            MethodInfo method = AccessTools.Method(type, "Prefix", [typeof(Skills), typeof(Skills.SkillType), typeof(float)]);
            if (method != null && method.ReturnType == typeof(bool))
                PovExperience = (PovXp)Delegate.CreateDelegate(typeof(PovXp), method);
            else KickAnimations.Log?.LogWarning("PoV XP bridge signature changed; Feet XP remains available.");
            return;
        }
    }

    internal static void Raise(Player player, float factor)
    {
        FindBridge();
        Skills skills = player.GetSkills();
        // The bridge is passed Unarmed as the skill. Any exception disables the bridge for later
        // calls.
        try { PovExperience?.Invoke(skills, Skills.SkillType.Unarmed, factor); }
        catch (Exception exception)
        {
            PovExperience = null;
            KickAnimations.Log?.LogWarning($"PoV XP bridge unavailable; continuing Feet training. {exception.Message}");
        }
        float modifier = 1f;
        // Status effects adjust the factor before balance scaling. For example, a modifier of 1.5
        // on a factor of 2 passes 3 into ScaleFeetExperience.
        player.GetSEMan().ModifyRaiseSkill(FeetSkill.Type, ref modifier);
        FeetNativeTraining.Raise(skills, FeetSkill.Type, BalanceConfig.ScaleFeetExperience(factor * modifier));
    }
}

[HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
internal static class FeetNativeTraining
{
    /// <summary>
    /// Harmony replaces this body with a copy of the original Skills.RaiseSkill, without other
    /// patches. The exception is thrown only if installing the reverse patch failed.
    /// </summary>
    [HarmonyReversePatch]
    internal static void Raise(Skills instance, Skills.SkillType skill, float factor) =>
        throw new NotSupportedException("Harmony reverse patch was not installed");
}

[HarmonyPatch(typeof(Skills), nameof(Skills.GetSkillLevel))]
internal static class FeetStoredLevel
{
    private static readonly Func<Skills, Skills.SkillType, Skills.Skill> GetSkill =
        AccessTools.MethodDelegate<Func<Skills, Skills.SkillType, Skills.Skill>>(
            AccessTools.Method(typeof(Skills), "GetSkill"));
    private static readonly AccessTools.FieldRef<Skills, Player> Owner = AccessTools.FieldRefAccess<Skills, Player>("m_player");

    [HarmonyPriority(Priority.First)]
    [HarmonyBefore(new[] { "prirazo.pathofvalheiman" })]
    private static bool Prefix(Skills __instance, Skills.SkillType __0, ref float __result)
    {
        // Only the Feet type is handled here. The level comes from the stored skill, status
        // effects add to it, and the result is floored: 24.7 plus 15 gives 39.
        if (__0 != FeetSkill.Type) return true;
        float level = GetSkill(__instance, __0).m_level;
        Player owner = Owner(__instance);
        if (owner) owner.GetSEMan().ModifySkillLevel(__0, ref level);
        __result = Mathf.Floor(level);
        return false;
    }
}
