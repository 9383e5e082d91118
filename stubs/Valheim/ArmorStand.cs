// Stand-in for the game's ArmorStand: a stand with item slots whose items are shown on a VisEquipment rig.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ArmorStand : MonoBehaviour
{
    [Serializable]
    public class ArmorStandSlot
    {
        public VisEquipment.VisSlot m_slot;
        public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
        public string m_visualName = "";
        public int m_visualVariant;
    }

    public List<ArmorStandSlot> m_slots = new List<ArmorStandSlot>();
    public VisEquipment m_visEquipment;

    private void Awake()
    {
        for (int i = 0; i < m_slots.Count; i++)
            if (!string.IsNullOrEmpty(m_slots[i].m_visualName)) SetVisualItem(i, m_slots[i].m_visualName, m_slots[i].m_visualVariant);
    }

    public void SetVisualItem(int index, string itemName, int variant)
    {
        ArmorStandSlot slot = m_slots[index];
        slot.m_visualName = itemName ?? "";
        slot.m_visualVariant = variant;
        if (m_visEquipment) m_visEquipment.SetItem(slot.m_slot, slot.m_visualName);
    }

    // A slot takes an item of a type it lists (or any type when it lists none) whose model has an attach point.
    public bool CanAttach(ArmorStandSlot slot, ItemDrop.ItemData item)
    {
        if (item == null || !item.m_dropPrefab) return false;
        if (slot.m_supportedTypes.Count > 0 && !slot.m_supportedTypes.Contains(item.m_shared.m_itemType)) return false;
        Transform root = item.m_dropPrefab.transform;
        return root.Find("attach") || root.Find("attach_skin");
    }
}
