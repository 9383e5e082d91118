// Stand-in for the item/skill library's managers: clones and registers items, recipes and status
// effects with the game's ObjectDB and ZNetScene, adds skills and translations, and announces when
// the game's prefabs exist.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers;

public class PrefabManager
{
    private static PrefabManager _instance;
    internal static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Jotunn");
    private GameObject _container;

    public static PrefabManager Instance => _instance ??= new PrefabManager();

    public static event Action OnVanillaPrefabsAvailable;

    /// <summary>Called by the game's ObjectDB at the end of its Awake.</summary>
    internal void NotifyVanillaPrefabsAvailable()
    {
        foreach (Action handler in OnVanillaPrefabsAvailable?.GetInvocationList() ?? new Delegate[0])
        {
            try
            {
                handler();
            }
            catch (Exception exception)
            {
                Log.LogError("Exception in OnVanillaPrefabsAvailable handler: " + exception);
            }
        }
    }

    internal GameObject GetPrefab(string name)
    {
        var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        return prefab ? prefab : ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
    }

    /// <summary>A deep copy kept as a template under an inactive container, so its behaviours never run.</summary>
    internal GameObject CreateClonedPrefab(string name, GameObject basePrefab)
    {
        if (!_container)
        {
            _container = new GameObject("CustomPrefabs");
            _container.SetActive(false);
        }
        var clone = Object.Instantiate(basePrefab, _container.transform);
        clone.name = name;
        return clone;
    }
}

public class ItemManager
{
    private static ItemManager _instance;

    public static ItemManager Instance => _instance ??= new ItemManager();

    /// <summary>Puts the item and its recipe into the current ObjectDB (and ZNetScene), replacing any of the same name.</summary>
    public bool AddItem(CustomItem customItem)
    {
        var db = ObjectDB.instance;
        if (!db) return false;
        var name = customItem.ItemPrefab.name;
        db.m_items.RemoveAll(p => p && p.name == name);
        db.m_items.Add(customItem.ItemPrefab);
        if (ZNetScene.instance)
        {
            ZNetScene.instance.m_prefabs.RemoveAll(p => p && p.name == name);
            ZNetScene.instance.m_prefabs.Add(customItem.ItemPrefab);
        }
        var recipe = customItem.Recipe;
        if (!recipe) return true;
        recipe.m_craftingStation = Station(customItem.ItemConfig.CraftingStation, name);
        recipe.m_repairStation = Station(customItem.ItemConfig.RepairStation, name);
        recipe.m_resources = customItem.ItemConfig.Requirements.Select(r => Requirement(r, name)).Where(r => r != null).ToArray();
        db.m_recipes.RemoveAll(r => r && r.m_item && r.m_item.name == name);
        db.m_recipes.Add(recipe);
        return true;
    }

    public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
    {
        if (!ObjectDB.instance) return false;
        var effect = customStatusEffect.StatusEffect;
        ObjectDB.instance.m_StatusEffects.RemoveAll(s => s && s.name == effect.name);
        ObjectDB.instance.m_StatusEffects.Add(effect);
        return true;
    }

    private static CraftingStation Station(string prefabName, string itemName)
    {
        if (string.IsNullOrEmpty(prefabName)) return null;
        var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefabName) : null;
        var station = prefab ? prefab.GetComponent<CraftingStation>() : null;
        if (!station) PrefabManager.Log.LogWarning($"{itemName}: crafting station {prefabName} not found; left out");
        return station;
    }

    private static Piece.Requirement Requirement(RequirementConfig config, string itemName)
    {
        var prefab = ObjectDB.instance.GetItemPrefab(config.Item);
        if (!prefab)
        {
            PrefabManager.Log.LogWarning($"{itemName}: requirement item {config.Item} not found; left out");
            return null;
        }
        return new Piece.Requirement
        {
            m_resItem = prefab.GetComponent<ItemDrop>(),
            m_amount = config.Amount,
            m_amountPerLevel = config.AmountPerLevel,
            m_recover = config.Recover
        };
    }
}

public class SkillManager
{
    private static SkillManager _instance;

    public static SkillManager Instance => _instance ??= new SkillManager();

    /// <summary>The skill type is the identifier's stable hash, made positive and moved off the game's own values.</summary>
    public Skills.SkillType AddSkill(SkillConfig skillConfig)
    {
        var type = (Skills.SkillType)(skillConfig.Identifier.GetStableHashCode() & 0x7fffffff);
        while (Enum.IsDefined(type)) type++;
        return type;
    }
}

public class LocalizationManager
{
    private static LocalizationManager _instance;
    private readonly CustomLocalization _localization = new CustomLocalization();

    public static LocalizationManager Instance => _instance ??= new LocalizationManager();

    public CustomLocalization GetLocalization() => _localization;
}

public class CustomLocalization
{
    /// <summary>Hands the words of one language to the game's localization, which keeps them per language.</summary>
    public void AddTranslation(string language, Dictionary<string, string> words) =>
        Localization.instance.AddWords(language, words);
}
