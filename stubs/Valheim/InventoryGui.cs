// Stand-in for the game's InventoryGui: the local player's inventory window; opened at a crafting station it
// makes that the player's current station.
using UnityEngine;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Show(CraftingStation station)
    {
        m_visible = true;
        Player.m_localPlayer.SetCraftingStation(station);
    }

    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        Player.m_localPlayer.SetCraftingStation(null);
    }

    public bool IsVisible()
    {
        return m_visible;
    }
}
