/*
 * Registers seven admin-only float multipliers and applies them through Harmony patches to kick
 * weapon damage, Heavy damage and stagger, attack stamina, the stamina shown in tooltips, and
 * melee durability drain. Each patch acts only on items that KickBootVisuals reports a tier for.
 * Every read goes through Value, which clamps again, so a hand-edited value that is out of range
 * or not finite cannot escape its range. The two transpilers insert a scaling call after specific
 * field loads and throw when the match count differs, so patching fails instead of scaling the
 * wrong value.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MixKickingFightingStyle
{
    internal static class BalanceConfig
    {
        /// <summary>
        /// Each field stays null until Initialize runs, and Value treats a null entry as 1.
        /// </summary>
        internal static ConfigEntry<float> FeetExperienceMultiplier;
        internal static ConfigEntry<float> KickDamageMultiplier;
        internal static ConfigEntry<float> HeavyDamageMultiplier;
        internal static ConfigEntry<float> KickStaggerMultiplier;
        internal static ConfigEntry<float> HeavyStaggerMultiplier;
        internal static ConfigEntry<float> StaminaCostMultiplier;
        internal static ConfigEntry<float> DurabilityDrainMultiplier;

        internal static void Initialize(ConfigFile config)
        {
            // The number passed to each Bind is the lower bound of the range, not the default. The
            // default is 1 for every entry.
            FeetExperienceMultiplier = Bind(config, "Combat Skills", "FeetExperienceMultiplier", 0.1f,
                "Feet XP only; does not multiply Path of Valheiman XP. Ignored when UseFeetSkill is false.");
            KickDamageMultiplier = Bind(config, "Combat", "KickDamageMultiplier", 0.1f,
                "All kicking weapon damage, including upgrades, normal combos and Heavy attacks.");
            HeavyDamageMultiplier = Bind(config, "Combat", "HeavyDamageMultiplier", 0.1f,
                "Additional Heavy damage multiplier. Stacks with KickDamageMultiplier; both set to 20 gives 400 times current Heavy damage.");
            KickStaggerMultiplier = Bind(config, "Combat", "KickStaggerMultiplier", 0.1f,
                "Normal kick stagger multiplier. Damage changes also affect stagger through the game's normal rules.");
            HeavyStaggerMultiplier = Bind(config, "Combat", "HeavyStaggerMultiplier", 0.1f,
                "Heavy stagger multiplier, independent of the normal kick stagger setting.");
            StaminaCostMultiplier = Bind(config, "Combat", "StaminaCostMultiplier", 0.1f,
                "Stamina cost of normal and Heavy kicks, retaining native skill and status-effect adjustments.");
            DurabilityDrainMultiplier = Bind(config, "Equipment", "DurabilityDrainMultiplier", 0f,
                "Kicking weapon durability lost on melee use. Zero disables that wear; maximum durability and armor wear are unchanged.");
        }

        /// <summary>
        /// The minimum becomes the floor of the attached FiniteMultiplierRange, and the upper bound
        /// is fixed at 20.
        /// </summary>
        private static ConfigEntry<float> Bind(ConfigFile config, string section, string key,
            float minimum, string detail) =>
            config.Bind(section, key, 1f, new ConfigDescription(
                detail + " Default 1 preserves the current balance. Maximum 20. " +
                "Server-synced; admins only. In-game configuration changes apply immediately; restart after editing the file externally.",
                new FiniteMultiplierRange(minimum), new ConfigurationManagerAttributes { IsAdminOnly = true }));

        /// <summary>
        /// The floor is chosen by identity, so only DurabilityDrainMultiplier may reach 0. This
        /// matches the minimums given in Initialize. For example, a stored 25 reads as 20, a stored
        /// 0.05 on a damage entry reads as 0.1, and NaN reads as 1.
        /// </summary>
        internal static float Value(ConfigEntry<float> entry) =>
            entry == null ? 1f : FiniteMultiplierRange.Normalize(entry.Value, entry == DurabilityDrainMultiplier ? 0f : 0.1f);

        /// <summary>
        /// Unlike the stamina and wear helpers, this has no tier check and scales every amount
        /// passed in.
        /// </summary>
        internal static float ScaleFeetExperience(float amount) => amount * Value(FeetExperienceMultiplier);

        /// <summary>
        /// Called from the stamina postfix and from the tooltip transpiler. There the stack holds
        /// the field value and then argument 0, so the parameter order (float, item) must stay as
        /// it is.
        /// </summary>
        internal static float ScaleStamina(float amount, ItemDrop.ItemData weapon)
        {
            return KickBootVisuals.TryGetTier(weapon, out _) ? amount * Value(StaminaCostMultiplier) : amount;
        }

        /// <summary>
        /// The wear transpiler pushes the drain value and then the Attack instance, which matches
        /// this signature. Non-kick weapons keep their normal wear.
        /// </summary>
        internal static float ScaleWear(float amount, Attack attack)
        {
            return KickBootVisuals.TryGetTier(attack.GetWeapon(), out _)
                ? amount * Value(DurabilityDrainMultiplier) : amount;
        }

        internal sealed class FiniteMultiplierRange : AcceptableValueBase
        {
            private readonly float minimum;

            internal FiniteMultiplierRange(float minimum) : base(typeof(float)) { this.minimum = minimum; }

            /// <summary>
            /// Values that are not finite reset to 1. Finite values are clamped to the range from
            /// minimum to 20, so 0 with a 0.1 floor becomes 0.1.
            /// </summary>
            internal static float Normalize(float value, float minimum) =>
                float.IsNaN(value) || float.IsInfinity(value) ? 1f : Math.Max(minimum, Math.Min(20f, value));

            public override object Clamp(object value) => Normalize((float)value, minimum);
            /// <summary>
            /// Must accept exactly what Normalize leaves unchanged, so the two need to be changed
            /// together.
            /// </summary>
            public override bool IsValid(object value) =>
                value is float amount && !float.IsNaN(amount) && !float.IsInfinity(amount) && amount >= minimum && amount <= 20f;
            public override string ToDescriptionString() =>
                "# Acceptable value range: From " + minimum.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " to 20; non-finite values reset to 1";
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage),
        new[] { typeof(int), typeof(float) })]
    static class KickConfiguredDamage
    {
        // Last priority makes this run after other postfixes, so the multiplier also scales their
        // changes.
        [HarmonyPriority(Priority.Last)]
        static void Postfix(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
        {
            if (!KickBootVisuals.TryGetTier(__instance, out _)) return;
            float multiplier = BalanceConfig.Value(BalanceConfig.KickDamageMultiplier);
            if (multiplier != 1f) __result.Modify(multiplier);
        }
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.ModifyDamage))]
    static class KickConfiguredImpact
    {
        [HarmonyPriority(Priority.Last)]
        static void Postfix(Attack __instance, HitData __0)
        {
            if (__0 == null || !KickBootVisuals.TryGetTier(__instance.GetWeapon(), out _)) return;
            // A Heavy attack is recognised only by the animation name "unarmed_kick". Every other
            // attack with a kick weapon uses the normal stagger setting.
            bool heavy = __instance.m_attackAnimation == "unarmed_kick";
            if (heavy)
            {
                // Applied on top of the KickDamageMultiplier already built into GetDamage, so
                // settings of 2 and 3 give six times the Heavy damage.
                float heavyMultiplier = BalanceConfig.Value(BalanceConfig.HeavyDamageMultiplier);
                if (heavyMultiplier != 1f) __0.m_damage.Modify(heavyMultiplier);
            }
            float staggerMultiplier = BalanceConfig.Value(heavy
                ? BalanceConfig.HeavyStaggerMultiplier : BalanceConfig.KickStaggerMultiplier);
            // Multiplies whatever stagger value the hit already carries rather than replacing it.
            if (staggerMultiplier != 1f) __0.m_staggerMultiplier *= staggerMultiplier;
        }
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackStamina))]
    static class KickConfiguredStamina
    {
        static void Postfix(Attack __instance, ref float __result)
        {
            __result = BalanceConfig.ScaleStamina(__result, __instance.GetWeapon());
        }
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
    static class KickConfiguredWear
    {
        static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions)
        {
            var patched = new System.Collections.Generic.List<HarmonyLib.CodeInstruction>();
            int replaced = 0;
            var original = HarmonyLib.AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), nameof(ItemDrop.ItemData.SharedData.m_useDurabilityDrain));
            var scale = HarmonyLib.AccessTools.Method(typeof(BalanceConfig), nameof(BalanceConfig.ScaleWear));
            foreach (var instruction in instructions)
            {
                // The original load is kept. The inserted ldarg_0 pushes the Attack, and the call
                // takes the drain value and the Attack and leaves the scaled float in the
                // original's place on the stack.
                patched.Add(instruction);
                if (instruction.opcode == System.Reflection.Emit.OpCodes.Ldfld &&
                    object.Equals(instruction.operand, original))
                {
                    patched.Add(new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0));
                    patched.Add(new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Call, scale));
                    replaced++;
                }
            }
            // Exactly one match is required. Any other count throws so the method is not patched.
            if (replaced != 1) throw new System.InvalidOperationException(
                "Mix Kicking: expected one melee durability drain read, found " + replaced);
            return patched;
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    static class KickConfiguredStaminaTooltip
    {
        static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions)
        {
            var patched = new System.Collections.Generic.List<HarmonyLib.CodeInstruction>();
            int replaced = 0;
            var original = HarmonyLib.AccessTools.Field(typeof(Attack), nameof(Attack.m_attackStamina));
            var scale = HarmonyLib.AccessTools.Method(typeof(BalanceConfig), nameof(BalanceConfig.ScaleStamina));
            foreach (var instruction in instructions)
            {
                patched.Add(instruction);
                if (instruction.opcode == System.Reflection.Emit.OpCodes.Ldfld &&
                    object.Equals(instruction.operand, original))
                {
                    // Argument 0 is passed as the item to ScaleStamina's weapon parameter, so each
                    // stamina figure in the tooltip is scaled the same way as a real attack.
                    patched.Add(new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0));
                    patched.Add(new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Call, scale));
                    replaced++;
                }
            }
            // Exactly two stamina reads must be found, or patching throws.
            if (replaced != 2) throw new System.InvalidOperationException(
                "Mix Kicking: expected two stamina tooltip reads, found " + replaced);
            return patched;
        }
    }
}
