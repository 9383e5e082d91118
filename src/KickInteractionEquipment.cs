/*
 * Opens a thread-static owner scope around Player.Interact, Player.SetCraftingStation and
 * InventoryGui.Show; the HideHandItems patch reads that owner through KeepEquipped.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace MixKickingFightingStyle;

// While the local player interacts, uses a crafting station or opens the
// inventory, a boot held as the right item stays equipped instead of being
// hidden.
internal static class KickInteractionEquipment
{
    [ThreadStatic] internal static Player Owner;

    /// <summary>
    /// Returns the previous owner so the caller can restore it, which lets scopes nest.
    /// </summary>
    internal static Player Enter(Player player)
    {
        Player previous = Owner;
        Owner = player;
        return previous;
    }

    /// <summary>
    /// False for a null player, for any player other than the current owner, or when the right item
    /// is not a boot.
    /// </summary>
    internal static bool KeepEquipped(Humanoid player)
        => player && Owner == player
        && KickBootVisuals.TryGetTier(KickBootVisuals.GetRightItem(player), out _);
}

[HarmonyPatch(typeof(Player), "Interact")]
internal static class KickInteractionScope
{
    private static void Prefix(Player __instance, out Player __state)
        => __state = KickInteractionEquipment.Enter(__instance);
    /// <summary>
    /// Restores the outer owner even when the call throws, so the scope ends with the method.
    /// </summary>
    private static Exception Finalizer(Exception __exception, Player __state)
    {
        KickInteractionEquipment.Owner = __state;
        return __exception;
    }
}

[HarmonyPatch(typeof(Player), "SetCraftingStation")]
internal static class KickCraftingScope
{
    private static void Prefix(Player __instance, out Player __state)
        => __state = KickInteractionEquipment.Enter(__instance);
    private static Exception Finalizer(Exception __exception, Player __state)
    {
        KickInteractionEquipment.Owner = __state;
        return __exception;
    }
}

[HarmonyPatch(typeof(InventoryGui), "Show")]
internal static class KickInventoryScope
{
    /// <summary>
    /// The inventory scope names the local player as owner.
    /// </summary>
    private static void Prefix(out Player __state)
        => __state = KickInteractionEquipment.Enter(Player.m_localPlayer);
    private static Exception Finalizer(Exception __exception, Player __state)
    {
        KickInteractionEquipment.Owner = __state;
        return __exception;
    }
}
