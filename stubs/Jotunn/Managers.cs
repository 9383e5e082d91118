// Stand-in for the item/skill library's managers: clones items and registers them, their recipes
// and status effects with the game's ObjectDB and ZNetScene, adds skills and translations, and
// announces when the game's prefabs exist.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers;

public class PrefabManager
{
    private static PrefabManager _instance;
    private readonly GameObject _container = new GameObject("CustomPrefabs");

    private PrefabManager()
    {
        _container.SetActive(false);
    }

    public static PrefabManager Instance => _instance ??= new PrefabManager();

    public static event Action OnVanillaPrefabsAvailable;

    /// <summary>Called by the game's ObjectDB at the end of its Awake.</summary>
    internal void NotifyVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

    /// <summary>A deep copy kept as a template under an inactive container, so its behaviours never run.</summary>
    internal GameObject CreateClonedPrefab(string name, GameObject basePrefab)
    {
        var clone = Object.Instantiate(basePrefab, _container.transform);
        clone.name = name;
        return clone;
    }
}

public class ItemManager
{
    private static ItemManager _instance;

    public static ItemManager Instance => _instance ??= new ItemManager();

    /// <summary>Puts the item into the current ObjectDB and ZNetScene, and its recipe into the ObjectDB.</summary>
    public void AddItem(CustomItem customItem)
    {
        ObjectDB.instance.m_items.Add(customItem.ItemPrefab);
        ZNetScene.instance.m_prefabs.Add(customItem.ItemPrefab);
        ObjectDB.instance.m_recipes.Add(customItem.Recipe);
    }

    public void AddStatusEffect(CustomStatusEffect customStatusEffect) =>
        ObjectDB.instance.m_StatusEffects.Add(customStatusEffect.StatusEffect);
}

public class SkillManager
{
    private static SkillManager _instance;

    public static SkillManager Instance => _instance ??= new SkillManager();

    /// <summary>The skill type is the identifier's stable hash.</summary>
    public Skills.SkillType AddSkill(SkillConfig skillConfig) =>
        (Skills.SkillType)skillConfig.Identifier.GetStableHashCode();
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
