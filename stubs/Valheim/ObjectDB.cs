// Stand-in for the game's ObjectDB (item prefabs, recipes, status effects), Recipe and Piece.Requirement.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake()
    {
        instance = this;
        // The game's ObjectDB keeps these lists in its prefab, and its Awake calls neither
        // manager; this stub fills them from ZNetScene's item prefabs and calls both managers
        // itself.
        foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
        {
            ItemDrop item = prefab.GetComponent<ItemDrop>();
            if (!item)
            {
                continue;
            }
            m_items.Add(prefab);
            AddEffect(item.m_itemData.m_shared.m_equipStatusEffect);
            AddEffect(item.m_itemData.m_shared.m_setStatusEffect);
        }
        Jotunn.Managers.ItemManager.Instance.Register(this, ZNetScene.instance);
        Jotunn.Managers.PrefabManager.Instance.NotifyVanillaPrefabsAvailable();
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void AddEffect(StatusEffect effect)
    {
        if (effect && !m_StatusEffects.Contains(effect))
        {
            m_StatusEffects.Add(effect);
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        return GetItemPrefab(name.GetStableHashCode());
    }

    public GameObject GetItemPrefab(int hash)
    {
        return m_items.Find(p => p && p.name.GetStableHashCode() == hash);
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}
