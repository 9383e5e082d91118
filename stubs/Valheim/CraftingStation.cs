// Stand-in for the game's CraftingStation: the local player uses it to open the inventory with its crafting menu.
using UnityEngine;

public class CraftingStation : MonoBehaviour, Interactable
{
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user != Player.m_localPlayer) return false;
        InventoryGui.instance.Show(this);
        return true;
    }
}
