using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MixKickingFightingStyle;

// Shared equip/unequip side effects for the mod's optional gear
// (boots and fighting armor).
internal static class KickEquipmentActions
{
    private static readonly FieldInfo Queue = AccessTools.Field(typeof(Player), "m_actionQueue");
    private static readonly FieldInfo Animation = AccessTools.Field(typeof(Player), "m_actionAnimation");
    private static readonly FieldInfo Sync = AccessTools.Field(typeof(Character), "m_zanim");
    private static readonly FieldInfo Item = AccessTools.Field(typeof(Player)
        .GetNestedType("MinorActionData", BindingFlags.NonPublic | BindingFlags.Public)
        ?? AccessTools.Field(typeof(Player), "m_actionQueue").FieldType.GetGenericArguments()[0], "m_item");

    // Removes the item's pending queued equip/unequip action and clears a
    // running "equipping" animation if that action was at the queue's head.
    internal static void RemovePending(Player player, ItemDrop.ItemData item)
    {
        // Reads the queue head before removing the action, because RemoveEquipAction may change
        // the queue. The running "equipping" animation is only cleared when this item was at the
        // head.
        if (Queue.GetValue(player) is not System.Collections.IList queue) return;
        bool atHead = queue.Count > 0 && Item.GetValue(queue[0]) == item;
        player.RemoveEquipAction(item);
        if (atHead && (string)Animation.GetValue(player) == "equipping")
        {
            (Sync.GetValue(player) as ZSyncAnimation)?.SetBool("equipping", false);
            Animation.SetValue(player, null);
        }
    }
}
