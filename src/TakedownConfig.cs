/*
 * Registers the "Takedown" config section. Every entry is described as retired or legacy, and the
 * returned entries are discarded. Float entries go through Bind, which marks them admin-only, adds
 * a server-synced note and attaches a FiniteRange. That range rejects non-finite and out-of-range
 * values and clamps them back into bounds.
 */
using System;
using BepInEx.Configuration;

namespace MixKickingFightingStyle
{
    internal static class TakedownConfig
    {
        internal static void Initialize(ConfigFile config)
        {
            // The bool entry goes through config.Bind directly, so it gets neither a range nor the
            // server-synced note.
            config.Bind("Takedown", "Enabled", true,
                new ConfigDescription(
                    "Retired setting retained for compatibility only. Use [CounterHeavy] Enabled instead.",
                    null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            Bind(config, "StaggerWindowSeconds", 1f, 0.1f, 3f,
                "Retired setting, unused. Use [CounterHeavy] DurationSeconds.");
            Bind(config, "HoldStaminaPerSecond", 8f, 1f, 50f,
                "Legacy setting retained only. Unused by Counter Heavy; it charges native Heavy stamina once.");
            Bind(config, "PunchStamina", 12f, 1f, 50f,
                "Legacy setting retained only. Unused; there are no manual punches.");
            Bind(config, "EntryStamina", 10f, 0f, 50f,
                "Legacy setting retained only. Unused; native Heavy stamina is charged once.");
            Bind(config, "PunchDamageMultiplier", 1f, 0.1f, 2f,
                "Legacy setting retained only. Unused; Counter Heavy uses the existing Heavy damage settings.");
            Bind(config, "MaximumHoldSeconds", 8f, 1f, 15f,
                "Legacy setting retained only. Unused; Counter Heavy automatically ends after its fixed animation.");
            Bind(config, "TargetCooldownSeconds", 8f, 2f, 60f,
                "Retired setting, unused. Counter Heavy charges require a new successful Parry.");
        }

        private static ConfigEntry<float> Bind(
            ConfigFile config,
            string key,
            float value,
            float min,
            float max,
            string description)
        {
            // The default value doubles as the range's fallback for non-finite input.
            return config.Bind("Takedown", key, value,
                new ConfigDescription(
                    description + " Server-synced; admins only.",
                    new FiniteRange(min, max, value),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Bounds a float setting and replaces NaN or infinity with a fixed fallback instead of
        /// clamping it.
        /// </summary>
        internal sealed class FiniteRange : AcceptableValueBase
        {
            private readonly float min;
            private readonly float max;
            private readonly float fallback;

            internal FiniteRange(float min, float max, float fallback) : base(typeof(float))
            {
                this.min = min;
                this.max = max;
                this.fallback = fallback;
            }

            public override object Clamp(object value)
            {
                // The direct cast throws if a non-float value is passed. For the range 1 to 50
                // with default 8, 75 clamps to 50, 0.5 clamps to 1 and NaN returns 8.
                float number = (float)value;
                if (float.IsNaN(number) || float.IsInfinity(number))
                {
                    return fallback;
                }
                return Math.Max(min, Math.Min(max, number));
            }

            public override bool IsValid(object value)
            {
                // Non-floats and non-finite numbers are invalid; the bounds are inclusive.
                if (!(value is float number) || float.IsNaN(number)
                    || float.IsInfinity(number))
                {
                    return false;
                }
                return number >= min && number <= max;
            }

            public override string ToDescriptionString()
            {
                // Uses the default float formatting, so the range 1 to 50 prints "# Range: 1 to
                // 50".
                return "# Range: " + min + " to " + max;
            }
        }
    }
}
