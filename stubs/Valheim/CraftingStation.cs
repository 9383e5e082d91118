// Stand-in for the game's CraftingStation: the local player uses it to open the inventory with its crafting menu.
using UnityEngine;

public class CraftingStation : MonoBehaviour, Interactable
{
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player player) || player != Player.m_localPlayer || !InventoryGui.instance) return false;
        InventoryGui.instance.Show(this);
        return true;
    }
}
