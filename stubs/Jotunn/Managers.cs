// Stand-in for the item/skill library's managers: clones items and registers them, their recipes
// and status effects with every ObjectDB and ZNetScene the game creates, adds skills and
// translations, and announces when the game's prefabs exist.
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
    // Kept for the whole game, and put into each ObjectDB and ZNetScene that awakes later.
    private readonly List<CustomItem> _items = new List<CustomItem>();
    private readonly List<CustomStatusEffect> _statusEffects = new List<CustomStatusEffect>();

    public static ItemManager Instance => _instance ??= new ItemManager();

    /// <summary>Called by the loader at each start: a new game keeps nothing from an earlier one.</summary>
    internal static void Reset() => _instance = null;

    /// <summary>Puts the item into the current ObjectDB and ZNetScene, and its recipe into the ObjectDB.
    /// A name that was already added is refused.</summary>
    public void AddItem(CustomItem customItem)
    {
        if (_items.Exists(i => i.ItemPrefab.name == customItem.ItemPrefab.name)) return;
        _items.Add(customItem);
        Register(customItem, ObjectDB.instance, ZNetScene.instance);
    }

    public void AddStatusEffect(CustomStatusEffect customStatusEffect)
    {
        if (_statusEffects.Exists(e => e.StatusEffect.name == customStatusEffect.StatusEffect.name)) return;
        _statusEffects.Add(customStatusEffect);
        if (ObjectDB.instance) AddOnce(ObjectDB.instance.m_StatusEffects, customStatusEffect.StatusEffect);
    }

    /// <summary>Called by the game's ZNetScene and ObjectDB in their Awake, before the prefabs-available event.</summary>
    internal void Register(ObjectDB objectDB, ZNetScene zNetScene)
    {
        if (objectDB) foreach (var effect in _statusEffects) AddOnce(objectDB.m_StatusEffects, effect.StatusEffect);
        foreach (var item in _items) Register(item, objectDB, zNetScene);
    }

    private static void Register(CustomItem item, ObjectDB objectDB, ZNetScene zNetScene)
    {
        if (zNetScene) AddOnce(zNetScene.m_prefabs, item.ItemPrefab);
        if (!objectDB) return;
        AddOnce(objectDB.m_items, item.ItemPrefab);
        AddOnce(objectDB.m_recipes, item.Recipe);
    }

    private static void AddOnce<T>(List<T> list, T value)
    {
        if (!list.Contains(value)) list.Add(value);
    }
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
