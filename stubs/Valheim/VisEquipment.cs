// Stand-in for the game's VisEquipment: the visible equipment of a character or an armour stand, kept as the
// stable name hashes of the items shown in each slot (0 when empty).
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public enum VisSlot
    {
        HandLeft,
        HandRight,
        BackLeft,
        BackRight,
        Chest,
        Legs,
        Helmet
    }

    private int m_currentLeftItemHash;
    private int m_currentRightItemHash;
    private int m_currentLeftBackItemHash;
    private int m_currentRightBackItemHash;
    private int m_currentChestItemHash;
    private int m_currentLegItemHash;
    private int m_currentHelmetItemHash;

    public void SetItem(VisSlot slot, string name)
    {
        // Only the name hash is stored here; the game's VisEquipment also builds the item's model
        // on the character.
        int hash = string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();
        switch (slot)
        {
            case VisSlot.HandLeft: m_currentLeftItemHash = hash; break;
            case VisSlot.HandRight: m_currentRightItemHash = hash; break;
            case VisSlot.BackLeft: m_currentLeftBackItemHash = hash; break;
            case VisSlot.BackRight: m_currentRightBackItemHash = hash; break;
            case VisSlot.Chest: m_currentChestItemHash = hash; break;
            case VisSlot.Legs: m_currentLegItemHash = hash; break;
            case VisSlot.Helmet: m_currentHelmetItemHash = hash; break;
        }
    }

    public int GetItemHash(VisSlot slot)
    {
        switch (slot)
        {
            case VisSlot.HandLeft: return m_currentLeftItemHash;
            case VisSlot.HandRight: return m_currentRightItemHash;
            case VisSlot.BackLeft: return m_currentLeftBackItemHash;
            case VisSlot.BackRight: return m_currentRightBackItemHash;
            case VisSlot.Chest: return m_currentChestItemHash;
            case VisSlot.Legs: return m_currentLegItemHash;
            default: return m_currentHelmetItemHash;
        }
    }
}
