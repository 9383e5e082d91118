/*
 * Harmony postfixes that keep the boot visuals attached. Player.Awake and both Humanoid equip and
 * unequip overloads call KickBootVisuals.Ensure, for players only. A portrait patch binds only if
 * a type found by name declares a Spawn method. It adds or reuses a KickBootVisualDriver on the
 * spawned VisEquipment and points the driver at it.
 */
using HarmonyLib;

namespace MixKickingFightingStyle
{
    [HarmonyPatch(typeof(Player), "Awake")]
    internal static class PlayerAwakePatch
    {
        private static void Postfix(Player __instance)
        {
            KickBootVisuals.Ensure(__instance);
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem),
        new[] { typeof(ItemDrop.ItemData), typeof(bool) })]
    internal static class HumanoidEquipPatch
    {
        private static void Postfix(Humanoid __instance)
        {
            // The patch hooks Humanoid, so non-player humanoids are filtered out here.
            if (__instance is Player player) KickBootVisuals.Ensure(player);
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem),
        new[] { typeof(ItemDrop.ItemData), typeof(bool) })]
    internal static class HumanoidUnequipPatch
    {
        private static void Postfix(Humanoid __instance)
        {
            if (__instance is Player player) KickBootVisuals.Ensure(player);
        }
    }

    [HarmonyPatch]
    internal static class PoVPortrait
    {
        private static System.Reflection.MethodBase SpawnMethod;

        /// <summary>
        /// Returning false makes Harmony skip this patch when the type or method cannot be found.
        /// </summary>
        private static bool Prepare()
        {
            System.Type t = AccessTools.TypeByName("PassiveTree.Gear.Portrait");
            SpawnMethod = t == null ? null : AccessTools.DeclaredMethod(t, "Spawn");
            return SpawnMethod != null;
        }

        private static System.Reflection.MethodBase TargetMethod() => SpawnMethod;

        /// <summary>
        /// The triple-underscore parameter is Harmony's injection of the patched instance's private
        /// field named vis.
        /// </summary>
        private static void Postfix(VisEquipment ___vis)
        {
            if (!___vis) return;
            FightingArmorVisuals.Ensure(___vis);
            KickBootVisualDriver d = ___vis.GetComponent<KickBootVisualDriver>();
            if (!d) d = ___vis.gameObject.AddComponent<KickBootVisualDriver>();
            // Set on every spawn, including for an existing driver, so it always follows the
            // current VisEquipment.
            d.StandEquipment = ___vis;
        }
    }
}
