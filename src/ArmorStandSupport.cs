/*
 * Hooks armor stands so the stand's equipment visuals get fighting armor support and a kick boot
 * driver, and lets kicking items be placed on a stand. The stand's private equipment field is read
 * by reflection, so the awake and visual-change patches both run the same setup.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MixKickingFightingStyle
{
    static class ArmorStandSupport
    {
        /// <summary>
        /// Looked up once when the class is first used; every Ensure call reuses it.
        /// </summary>
        static readonly FieldInfo Equipment = AccessTools.Field(typeof(ArmorStand), "m_visEquipment");
        internal static void EnsureAttachMarker(GameObject prefab)
        {
            // A child is added only when the prefab has neither marker. Passing false keeps the
            // new child at the prefab's local origin.
            if (!prefab.transform.Find("attach") && !prefab.transform.Find("attach_skin"))
                new GameObject("attach").transform.SetParent(prefab.transform, false);
        }

        /// <summary>
        /// Runs after both Awake and SetVisualItem, so it must tolerate repeats: an existing driver
        /// is reused rather than a second one being added.
        /// </summary>
        internal static void Ensure(ArmorStand stand)
        {
            var equipment = Equipment.GetValue(stand) as VisEquipment;
            if (!equipment) return;
            FightingArmorVisuals.Ensure(equipment);
            var driver = equipment.GetComponent<KickBootVisualDriver>();
            if (!driver) driver = equipment.gameObject.AddComponent<KickBootVisualDriver>();
            // The driver is rebound on every call, so it always points at this stand's equipment.
            driver.StandEquipment = equipment;
        }
    }

    [HarmonyPatch(typeof(ArmorStand), "Awake")]
    static class FightingArmorStandAwake
    {
        static void Postfix(ArmorStand __instance) { ArmorStandSupport.Ensure(__instance); }
    }

    [HarmonyPatch(typeof(ArmorStand), "SetVisualItem")]
    static class FightingArmorStandVisual
    {
        static void Postfix(ArmorStand __instance) { ArmorStandSupport.Ensure(__instance); }
    }

    [HarmonyPatch(typeof(ArmorStand), "CanAttach")]
    static class FightingArmorStandSlot
    {
        /// <summary>
        /// Items without a kick tier return true and the original check runs. For kick items the
        /// result is set here and the original is skipped. An empty supported list accepts any item
        /// type, and a missing list refuses.
        /// </summary>
        static bool Prefix(object __0, ItemDrop.ItemData __1, ref bool __result)
        {
            if (!KickBootVisuals.TryGetTier(__1, out _)) return true;
            var supported = AccessTools.Field(__0.GetType(), "m_supportedTypes")
                .GetValue(__0) as System.Collections.Generic.List<ItemDrop.ItemData.ItemType>;
            __result = supported != null && (supported.Count == 0 || supported.Contains(__1.m_shared.m_itemType));
            return false;
        }
    }
}
