// Stand-in for the item/skill library's custom entities: an item cloned from a game prefab under a
// new name with its recipe, and a status effect to register.
using System;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities;

public class CustomItem
{
    public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
    {
        var basePrefab = PrefabManager.Instance.GetPrefab(basePrefabName);
        if (!basePrefab) throw new ArgumentException("Base prefab not found: " + basePrefabName, nameof(basePrefabName));
        ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefab);
        ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
        ItemConfig = itemConfig;
        ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
        var shared = ItemDrop.m_itemData.m_shared;
        if (itemConfig.Name != null) shared.m_name = itemConfig.Name;
        if (itemConfig.Description != null) shared.m_description = itemConfig.Description;
        if (itemConfig.Weight.HasValue) shared.m_weight = itemConfig.Weight.Value;
        if (itemConfig.Requirements.Length == 0) return;
        Recipe = ScriptableObject.CreateInstance<Recipe>();
        Recipe.name = "Recipe_" + name;
        Recipe.m_item = ItemDrop;
        Recipe.m_amount = itemConfig.Amount;
        Recipe.m_minStationLevel = itemConfig.MinStationLevel;
    }

    public GameObject ItemPrefab { get; }

    public ItemDrop ItemDrop { get; }

    public ItemConfig ItemConfig { get; }

    /// <summary>Stations and requirement items are resolved by name when the item is added.</summary>
    public Recipe Recipe { get; }
}

public class CustomStatusEffect
{
    public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
    {
        StatusEffect = statusEffect;
        FixReference = fixReference;
    }

    public StatusEffect StatusEffect { get; }

    public bool FixReference { get; }
}
