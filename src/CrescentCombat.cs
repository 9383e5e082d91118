/*
 * Harmony patches route the local player's input and dodge events into a crescent cast that
 * CrescentNetwork manages. Each frame, the SetControls prefix passes the secondary-attack input,
 * the blocking state and cast readiness to a shared intent tracker. It then either cancels an
 * active cast, freezes input during the cast, requests a new cast, or suppresses attacks while a
 * press or request is unresolved. StartAttack is refused while casting. Dodges are reported from
 * the native hit-while-dodging RPC and from enemy damage taken during dodge invincibility, and
 * CrescentFeedback plays throttled hit sounds.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using UnityEngine;

namespace MixKickingFightingStyle
{
    /* Capture secondary-attack intent, lock or cancel controls while casting, and start the cast. */
    [HarmonyPatch(typeof(Player), "SetControls")]
    internal static class CrescentControls
    {
        /// <summary>
        /// Reads the private toggle-block flag so that a toggled block counts as blocking even when
        /// no block button is down.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, bool> ToggleBlock =
            AccessTools.FieldRefAccess<Player, bool>("m_toggleBlock");
        private static readonly CrescentSecondaryIntent Intent = new();

        internal static void Reset() => Intent.Reset();

        /// <summary>
        /// Higher priority runs this before default-priority prefixes, so they see the rewritten
        /// inputs.
        /// </summary>
        [HarmonyPriority(900)]
        private static void Prefix(Player __instance,
            ref Vector3 movedir, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold,
            ref bool block, ref bool blockHold, ref bool jump, ref bool dodge)
        {
            if (__instance != Player.m_localPlayer)
                return;

            // Readiness requires the feature enabled, the local cooldown ready and boots equipped;
            // Press returns true only when a cast should start now.
            var cast = Intent.Press(secondaryAttack, secondaryAttackHold,
                block || blockHold || (ToggleBlock(__instance) && __instance.IsBlocking()),
                CrescentConfig.Enabled.Value && CrescentNetwork.Local.Ready(Time.time) &&
                KickBootVisuals.TryGetEquippedTier(__instance, out _));
            if (CrescentNetwork.Casting(__instance))
            {
                // Cancelling clears only the attack flags, so the jump, dodge or block that
                // cancelled the cast still goes through.
                if (jump || dodge || block)
                {
                    CrescentNetwork.CancelCast(__instance);
                    attack = attackHold = secondaryAttack = secondaryAttackHold = false;
                    return;
                }
                // Otherwise every movement and action input is zeroed, rooting the player for the
                // rest of the cast.
                movedir = Vector3.zero;
                attack = attackHold = secondaryAttack = secondaryAttackHold =
                    block = blockHold = jump = dodge = false;
                return;
            }
            if (cast)
            {
                CrescentNetwork.RequestCast(__instance);
                // Clears the press that started the cast so the same frame cannot also begin a
                // vanilla attack.
                attack = attackHold = secondaryAttack = secondaryAttackHold = false;
                return;
            }
            // Attacks stay suppressed while a press is captured or a network request or input is
            // still pending.
            if (Intent.Captured || CrescentNetwork.Pending || CrescentNetwork.InputPending)
                attack = attackHold = secondaryAttack = secondaryAttackHold = false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class CrescentNoAttack
    {
        private static bool Prefix(Humanoid __instance, ref bool __result)
        {
            // Returning false skips the original, and the false result tells callers that no
            // attack started.
            if (__instance is not Player player || !CrescentNetwork.Casting(player))
                return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "RPC_HitWhileDodging")]
    internal static class CrescentNativeDodge
    {
        private static readonly AccessTools.FieldRef<Player, bool> Already =
            AccessTools.FieldRefAccess<Player, bool>("m_beenHitWhileDodging");
        private static void Prefix(Player __instance, out bool __state)
        {
            // Evaluated in the prefix, so the already-hit flag is read before the original method
            // runs; only the first hit of a dodge is reported.
            __state = __instance == Player.m_localPlayer && CounterHeavyNetwork.Owns(__instance) &&
                !Already(__instance) && !__instance.IsDead() && !CounterHeavyNetwork.Protected(__instance);
        }
        private static void Postfix(Player __instance, bool __state)
        {
            if (__state)
                CrescentNetwork.Dodged(__instance);
        }
    }

    /* Valheim skips iframe damage before local dodge callbacks run. */
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class CrescentDirectDodge
    {
        [HarmonyPriority(800)]
        private static void Prefix(Character __instance, HitData hit)
        {
            // The separate !player check catches a destroyed Unity object.
            if (__instance is not Player player || !player || player != Player.m_localPlayer ||
                player.IsDead() || player.IsTeleporting() || player.InCutscene() ||
                !hit.m_dodgeable || hit.GetTotalDamage() <= 0f || !player.InDodge() ||
                !player.IsDodgeInvincible() || CounterHeavyNetwork.Protected(player))
                return;
            var attacker = hit.GetAttacker();
            // Only hostile attackers that are neither players nor tamed count as a dodge.
            if (attacker && !attacker.IsPlayer() && !attacker.IsTamed() && BaseAI.IsEnemy(player, attacker))
                CrescentNetwork.Dodged(player);
        }
    }

    internal static class CrescentFeedback
    {
        private static float nextSound;
        private static GameObject? cachedSound;

        internal static void Hit(CrescentSession s, Vector3 point)
        {
            // Hit stop applies on every hit; only the sound is throttled.
            s.Wave?.HitStop(CrescentConfig.HitStop.Value);
            if (Time.unscaledTime < nextSound)
                return;
            // A hit at 1.00 blocks sounds until 1.12, so a second hit at 1.05 stays silent.
            nextSound = Time.unscaledTime + 0.12f;
            var sound = cachedSound;
            if (!sound && ZNetScene.instance)
                sound = ZNetScene.instance.GetPrefab("sfx_unarmed_hit");
            // Falls back to the weapon's hit effects: the session weapon, or else the item prefab
            // named by the actor's right-hand item hash.
            if (!sound)
            {
                var attack = s.Weapon;
                if (attack == null && ZDOMan.instance?.GetZDO(s.Actor) is { } actorZdo && ZNetScene.instance)
                {
                    var prefab = ZNetScene.instance.GetPrefab(actorZdo.GetInt(ZDOVars.s_rightItem, 0));
                    attack = prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
                }
                var effects = attack?.m_shared?.m_hitEffect?.m_effectPrefabs;
                if (effects != null)
                    foreach (var effect in effects)
                        if (effect.m_prefab && effect.m_prefab.name == "sfx_unarmed_hit")
                        { sound = effect.m_prefab; break; }
            }
            // A failed lookup caches null, so the search is repeated on the next hit.
            cachedSound = sound;
            // Prefabs carrying a ZNetView spawn only when this client owns the session; other
            // prefabs play regardless.
            if (sound && (!sound.GetComponent<ZNetView>() || s.Owner))
                UnityEngine.Object.Instantiate(sound, point, Quaternion.identity);
        }

        internal static void Clear() { nextSound = 0f; cachedSound = null; }
    }
}
