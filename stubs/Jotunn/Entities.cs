// Stand-in for the item/skill library's custom entities: an item cloned from a game prefab under a
// new name with its recipe, and a status effect to register.
using System.Linq;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities;

public class CustomItem
{
    public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
    {
        ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, ObjectDB.instance.GetItemPrefab(basePrefabName));
        ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
        ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
        var shared = ItemDrop.m_itemData.m_shared;
        shared.m_name = itemConfig.Name;
        shared.m_description = itemConfig.Description;
        shared.m_weight = itemConfig.Weight;
        Recipe = ScriptableObject.CreateInstance<Recipe>();
        Recipe.m_item = ItemDrop;
        Recipe.m_craftingStation = ZNetScene.instance.GetPrefab(itemConfig.CraftingStation).GetComponent<CraftingStation>();
        Recipe.m_repairStation = ZNetScene.instance.GetPrefab(itemConfig.RepairStation).GetComponent<CraftingStation>();
        Recipe.m_minStationLevel = itemConfig.MinStationLevel;
        Recipe.m_resources = itemConfig.Requirements.Select(r => new Piece.Requirement
        {
            m_resItem = ObjectDB.instance.GetItemPrefab(r.Item).GetComponent<ItemDrop>(),
            m_amount = r.Amount,
            m_amountPerLevel = r.AmountPerLevel
        }).ToArray();
    }

    public GameObject ItemPrefab { get; }

    public ItemDrop ItemDrop { get; }

    public Recipe Recipe { get; }
}

public class CustomStatusEffect
{
    /// <summary>
    /// fixReference is ignored in this stub, whereas Jotunn, when it is true, replaces mock
    /// references on the effect with the game's real objects.
    /// </summary>
    public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
    {
        StatusEffect = statusEffect;
    }

    public StatusEffect StatusEffect { get; }
}
