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
        Player player = Player.m_localPlayer;
        if (!player) return;
        m_visible = true;
        player.SetCraftingStation(station);
    }

    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        if (Player.m_localPlayer) Player.m_localPlayer.SetCraftingStation(null);
    }

    public bool IsVisible()
    {
        return m_visible;
    }
}
