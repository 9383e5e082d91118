/*
 * Entry point of the plugin. Awake loads configs and feature services, applies Harmony patches,
 * adds localized names, prepares the lazy boot and armor asset loaders, then waits for vanilla
 * prefabs. RegisterItems then clones a vanilla claw weapon once per entry in the Tiers table and
 * gives each clone its tier's recipe, stats and icon. It counts successes and sets _registered
 * only when every tier exists, so a later prefab event can fill in tiers that failed. OnDestroy
 * unsubscribes, shuts the services down and removes the patches.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using UnityEngine;
using Debug = UnityEngine.Debug;
namespace MixKickingFightingStyle;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
[BepInDependency(Jotunn.Main.ModGuid, DependencyFlags.HardDependency)]
[BepInDependency("prirazo.pathofvalheiman", DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    private KickStartupTiming _startupTiming;
    public const string PluginGuid = "dravatia.mixkickingfightingstyle";
    public const string PluginName = "Mix Kicking Fighting Style";
    public const string PluginVersion = "1.1.1";

    /// <summary>
    /// One craftable boot weapon: recipe station and level, base stamina and damage, durability,
    /// max quality and ingredients.
    /// </summary>
    private sealed class Tier
    {
        public readonly string Biome;
        public readonly string DisplayName;
        public readonly string Station;
        public readonly int StationLevel;
        public readonly string PrefabName;
        public readonly string Token;
        public readonly float PrimaryStamina;
        public readonly float PrimaryDamage;
        public readonly float Durability;
        public readonly int MaxQuality;
        /// <summary>
        /// Each ingredient holds its prefab name, the amount per craft and the amount per upgrade
        /// level.
        /// </summary>
        public readonly (string Item, int Amount, int Recover)[] Requirements;

        public Tier(string biome, string displayName, string station, int stationLevel, float primaryStamina, float primaryDamage, float durability, int maxQuality, params (string, int, int)[] requirements)
        {
            Biome = biome; DisplayName = displayName; Station = station; StationLevel = stationLevel;
            PrimaryStamina = primaryStamina; PrimaryDamage = primaryDamage; Durability = durability; MaxQuality = maxQuality; Requirements = requirements;
            // "Meadows" gives "MKS_MeadowsBoots", the same name KickBootVisuals.Initialize hashes,
            // so the biome strings here must stay in step with that list.
            PrefabName = "MKS_" + biome + "Boots";
            // For example "item_mks_meadows_boots". The item uses it with a "$" prefix as its
            // localization key.
            Token = "item_mks_" + biome.ToLowerInvariant() + "_boots";
        }
    }

    private static readonly Tier[] Tiers =
    {
        new Tier("Meadows", "Meadowstep Wraps", "piece_workbench", 1, 8f, 14f, 100f, 4, ("DeerHide", 4, 1), ("LeatherScraps", 2, 1), ("Resin", 2, 0)),
        new Tier("BlackForest", "Greydwarf Footwraps", "forge", 1, 8f, 25f, 140f, 4, ("Bronze", 4, 1), ("TrollHide", 2, 1), ("LeatherScraps", 4, 0)),
        new Tier("Ocean", "Tidebreaker Greaves", "forge", 2, 9f, 32f, 160f, 4, ("Chitin", 4, 1), ("SerpentScale", 2, 1), ("FineWood", 4, 0)),
        new Tier("Swamp", "Rootfang Footguards", "forge", 3, 10f, 43f, 180f, 4, ("Iron", 5, 1), ("ElderBark", 4, 1), ("Guck", 2, 0)),
        new Tier("Mountain", "Frostwolf Kickers", "forge", 4, 10f, 60f, 200f, 4, ("Silver", 4, 1), ("WolfPelt", 3, 1), ("WolfFang", 2, 0)),
        new Tier("Plains", "Loxhide Strikers", "blackforge", 1, 12f, 78f, 220f, 4, ("BlackMetal", 5, 1), ("LoxPelt", 3, 1), ("Needle", 2, 0)),
        new Tier("Mistlands", "Seeker Silk Talons", "blackforge", 2, 13f, 90f, 240f, 4, ("Carapace", 5, 1), ("Mandible", 2, 1), ("Eitr", 2, 0)),
        new Tier("Ashlands", "Charred Ember Greaves", "blackforge", 2, 14f, 102f, 260f, 4, ("Flametal", 5, 1), ("AskHide", 3, 1), ("MorgenHeart", 1, 0)),
        new Tier("DeepNorth", "Jotunfrost Sabatons", "blackforge", 3, 14f, 114f, 280f, 4, ("Gold", 8, 2), ("Frostwood", 3, 1), ("FrostCore", 2, 0))
    };

    private Harmony _harmony;
    /// <summary>
    /// True only once all tiers have been registered. Until then, each vanilla-prefab event tries
    /// again.
    /// </summary>
    private bool _registered;

    /// <summary>
    /// Each timing log reports elapsed time since this stopwatch started, not since the step
    /// before.
    /// </summary>
    private void Awake()
    {
        var stopwatch = Stopwatch.StartNew();
        _startupTiming = new KickStartupTiming(Logger);
        FeetSkill.Initialize(Config, Path.GetDirectoryName(Info.Location));
        BalanceConfig.Initialize(Config);
        CartPullPassive.Initialize(Config);
        TakedownConfig.Initialize(Config);
        CounterHeavyConfig.Initialize(Config);
        CrescentConfig.Initialize(Config);
        CrescentBuff.Initialize(Path.GetDirectoryName(Info.Location));
        CrescentAssets.Initialize(this, Path.Combine(Path.GetDirectoryName(Info.Location), "Assets"));
        gameObject.AddComponent<CrescentService>();
        CounterHeavyBuff.Initialize(Path.GetDirectoryName(Info.Location));
        CounterHeavyAssets.Initialize(this, Path.Combine(Path.GetDirectoryName(Info.Location), "Assets"));
        gameObject.AddComponent<CounterHeavyService>();
        _harmony = new Harmony(PluginGuid);
        // Patches every Harmony patch class in this assembly. Configs and services are set up by
        // this point.
        _harmony.PatchAll();
        Logger.LogInfo($"[Timing] Harmony setup: {stopwatch.ElapsedMilliseconds} ms");
        var localization = Stopwatch.StartNew();
        AddTranslations();
        Logger.LogInfo($"[Timing] Localization: {localization.ElapsedMilliseconds} ms");
        // Builds the boot hash table before any item is registered or equipped.
        KickBootVisuals.Initialize();
        FightingArmorAssets.Initialize(this,
            Path.Combine(Path.GetDirectoryName(Info.Location), "Assets", "mksarmor"), Logger);
        KickAnimations.Log = Logger;
        KickAssetLoader.Initialize(this,
            Path.Combine(Path.GetDirectoryName(Info.Location), "Assets", "mksboots"), Logger);
        Logger.LogInfo($"[Timing] Awake: {stopwatch.ElapsedMilliseconds} ms; 0 boot bundles/clips/models opened; deferred until gameplay equip.");
        // Registration has to wait for this event, because it clones a vanilla prefab and refers
        // to vanilla crafting stations and ingredients.
        PrefabManager.OnVanillaPrefabsAvailable += RegisterItems;
        gameObject.AddComponent<KickAssetLifetime>();
    }

    private void OnDestroy()
    {
        // Unsubscribing keeps the event from calling RegisterItems on a destroyed plugin.
        PrefabManager.OnVanillaPrefabsAvailable -= RegisterItems;
        _startupTiming?.Dispose();
        FeetSkill.Shutdown();
        CartPullPassive.Shutdown();
        // The Running flag is cleared before Clear, for both this network and the counter-heavy
        // one below.
        CrescentNetwork.Running = false; CrescentNetwork.Clear();
        CrescentAssets.Shutdown();
        CrescentBuff.Shutdown();
        CounterHeavyNetwork.Running = false;
        CounterHeavyNetwork.Clear();
        CounterHeavyAssets.Shutdown();
        CounterHeavyBuff.Shutdown();
        _harmony?.UnpatchSelf();
        KickAssetLoader.Shutdown();
        FightingArmorAssets.Shutdown();
    }

    /// <summary>
    /// English and Thai share the display name, and only the description changes, through
    /// BootLore's language flag.
    /// </summary>
    private void AddTranslations()
    {
        var manager = LocalizationManager.Instance;
        var localization = manager.GetLocalization();
        var english = new Dictionary<string, string>();
        var thai = new Dictionary<string, string>();
        foreach (var tier in Tiers)
        {
            var token = tier.Token;
            english[token] = tier.DisplayName;
            english[token + "_desc"] = BootLore.Get(tier.Biome, false);
            thai[token] = tier.DisplayName;
            thai[token + "_desc"] = BootLore.Get(tier.Biome, true);
        }
        localization.AddTranslation("English", english);
        localization.AddTranslation("Thai", thai);
    }

    /// <summary>
    /// Per tier, it skips prefabs that already exist, builds the recipe config, clones the prefab,
    /// then patches stats, icon, renderers and attach marker before adding it.
    /// </summary>
    private void RegisterItems()
    {
        if (_registered) return;
        var stopwatch = Stopwatch.StartNew();
        int registered = 0;
        foreach (var tier in Tiers)
        {
            // A tier that an earlier attempt registered is counted, not cloned again.
            if (ObjectDB.instance.GetItemPrefab(tier.PrefabName)) { registered++; continue; }
            // Each tier gets its own try, so one failing clone is logged and skipped while the
            // rest still register.
            try
            {
                var config = new ItemConfig
                {
                    Name = "$" + tier.Token,
                    Description = "$" + tier.Token + "_desc",
                    CraftingStation = tier.Station,
                    RepairStation = tier.Station,
                    MinStationLevel = tier.StationLevel,
                    Weight = 0.5f
                };
                foreach (var requirement in tier.Requirements) config.AddRequirement(requirement.Item, requirement.Amount, requirement.Recover);
                // The clone starts from the vanilla FistFenrirClaw prefab, so any field ApplyStats
                // and ApplyIcon do not set keeps the claw's value.
                var item = new CustomItem(tier.PrefabName, "FistFenrirClaw", config);
                ApplyStats(item.ItemDrop, tier);
                ApplyIcon(item.ItemDrop, tier.Biome);
                // Hides every renderer, inactive children included, so the cloned claw mesh never
                // shows on the dropped or equipped item.
                foreach (var renderer in item.ItemDrop.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
                ArmorStandSupport.EnsureAttachMarker(item.ItemDrop.gameObject);
                ItemManager.Instance.AddItem(item);
                registered++;
            }
            catch (Exception exception)
            {
                Logger.LogError($"Could not register {tier.PrefabName}: {exception}");
            }
        }
        // Runs on every pass that gets past the guard, including retries.
        FightingArmor.Register(Path.GetDirectoryName(Info.Location));
        // One failed tier leaves this false, so the next prefab event runs the loop again.
        _registered = registered == Tiers.Length;
        Logger.LogInfo($"Registered {registered}/{Tiers.Length} kicking weapons. [Timing] Registration and icons: {stopwatch.ElapsedMilliseconds} ms");
    }

    /// <summary>
    /// Loads Icons/&lt;biome&gt;.png from the plugin folder. If the file is missing or cannot be
    /// decoded, the item keeps the cloned prefab's icon.
    /// </summary>
    private void ApplyIcon(ItemDrop itemDrop, string biome)
    {
        var pluginDirectory = Path.GetDirectoryName(Info.Location);
        var source = Path.Combine(pluginDirectory, "Icons", biome + ".png");
        if (!File.Exists(source))
        {
            Logger.LogWarning("Missing kicking weapon icon: " + source);
            return;
        }
        // The 2x2 size is only a starting size, because LoadImage resizes the texture to fit the
        // image. Passing true marks it non-readable after upload.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(source), true))
        {
            // The texture is destroyed on failure so the unused texture is not left behind.
            Destroy(texture);
            Logger.LogWarning("Could not decode kicking weapon icon: " + source);
            return;
        }
        texture.name = "MKS_Icon_" + biome;
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        // Uses the whole texture with a centered pivot and 100 pixels per unit.
        var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
        sprite.name = texture.name;
        // Replaces the icon array with this single sprite.
        itemDrop.m_itemData.m_shared.m_icons = new[] { sprite };
        Logger.LogInfo("Loaded kicking weapon icon: " + biome);
    }
    /// <summary>
    /// Makes the clone a two-handed Unarmed weapon that deals only blunt damage. It has a four-step
    /// primary chain and a heavier secondary kick.
    /// </summary>
    private static void ApplyStats(ItemDrop itemDrop, Tier tier)
    {
        var shared = itemDrop.m_itemData.m_shared;
        shared.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
        shared.m_skillType = Skills.SkillType.Unarmed;

        // Meadows: 14 × 1.08 = 15.12 blunt. Every other damage type is zeroed, so only blunt
        // remains.
        shared.m_damages.m_blunt = tier.PrimaryDamage * 1.08f;
        shared.m_damages.m_pierce = 0f;
        shared.m_damages.m_slash = 0f;
        shared.m_damages.m_frost = 0f;
        shared.m_damages.m_fire = 0f;
        shared.m_damages.m_spirit = 0f;
        // DeepNorth gains twice the blunt per quality level of every other tier.
        shared.m_damagesPerLevel.m_blunt = tier.Biome == "DeepNorth" ? 8.64f : 4.32f;
        shared.m_damagesPerLevel.m_pierce = 0f;
        shared.m_damagesPerLevel.m_slash = 0f;
        shared.m_damagesPerLevel.m_frost = 0f;
        shared.m_damagesPerLevel.m_fire = 0f;
        shared.m_damagesPerLevel.m_spirit = 0f;

        // Meadows: ceil(8 × 1.2) = 10 stamina. Ocean: ceil(9 × 1.2) = 11.
        shared.m_attack.m_attackStamina = (float)Math.Ceiling(tier.PrimaryStamina * 1.20f);
        shared.m_attack.m_attackAnimation = "unarmed_attack";
        shared.m_attack.m_attackRandomAnimations = 0;
        shared.m_attack.m_damageMultiplier = 1f;
        // In the four-hit chain, the last hit deals 1.5× damage.
        shared.m_attack.m_attackChainLevels = 4;
        shared.m_attack.m_lastChainDamageMultiplier = 1.5f;
        shared.m_attack.m_staggerMultiplier = 1.35f;
        shared.m_attack.m_attackRange = 2.35f;
        shared.m_attack.m_speedFactor = 0.2f;
        shared.m_attack.m_speedFactorRotation = 0.65f;
        // Based on the rounded primary cost: Meadows gives ceil(10 × 1.5) = 15, Ocean ceil(11 ×
        // 1.5) = 17.
        shared.m_secondaryAttack.m_attackStamina = (float)Math.Ceiling(shared.m_attack.m_attackStamina * 1.50f);
        shared.m_secondaryAttack.m_attackAnimation = "unarmed_kick";
        shared.m_secondaryAttack.m_attackChainLevels = 1;
        shared.m_secondaryAttack.m_attackRandomAnimations = 0;
        shared.m_secondaryAttack.m_damageMultiplier = 1.4f;
        shared.m_secondaryAttack.m_attackRange = 2.55f;
        shared.m_secondaryAttack.m_speedFactor = 0f;
        shared.m_secondaryAttack.m_speedFactorRotation = 0f;
        shared.m_secondaryAttack.m_forceMultiplier = 1.6f;
        shared.m_secondaryAttack.m_staggerMultiplier = 3.5f;
        shared.m_attackForce = 25f;
        shared.m_backstabBonus = 2f;
        // Meadows starts at 100 durability and gains 40 per quality level.
        shared.m_maxDurability = tier.Durability;
        shared.m_durabilityPerLevel = 40f;
        shared.m_useDurabilityDrain = 1f;
        shared.m_maxQuality = tier.MaxQuality;
        shared.m_equipDuration = 1f;
    }
}
