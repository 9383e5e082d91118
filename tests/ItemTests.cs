/*
 * Checks the boots and armour items the plug-in registers, using the live ObjectDB and ZNetScene
 * of a started test host. RecipeOf and Shared read from ObjectDB.instance, so a test must start
 * the game before it calls them. One test inspects stats, recipes, icons and models. One switches
 * the localisation to Thai and back. One removes a prefab before ObjectDB exists so that a tier
 * cannot be built, then restarts the world and checks that the missing tier appears while the
 * tiers already built are reused.
 */
using System;
using System.IO;
using System.Linq;
using MixKickingFightingStyle;
using UnityEngine;
using Xunit;

namespace Tests;

public class ItemTests
{
    private static readonly string[] Biomes = { "Meadows", "BlackForest", "Ocean", "Swamp", "Mountain", "Plains", "Mistlands", "Ashlands", "DeepNorth" };
    private static readonly string[] Pieces =
    {
        "MKS_FenrirOathHeadband", "MKS_FenrirOathVest", "MKS_FenrirOathTrousers",
        "MKS_JarngrimWarboundHeadband", "MKS_JarngrimWarboundVest", "MKS_JarngrimWarboundTrousers"
    };

    /// <summary>
    /// SingleOrDefault gives null when no recipe makes the prefab and throws when two do, so a
    /// duplicate registration fails the test; the Unity bool check on m_item skips recipes whose
    /// item is null or destroyed.
    /// </summary>
    private static Recipe RecipeOf(string prefab) => ObjectDB.instance.m_recipes.SingleOrDefault(r => r.m_item && r.m_item.name == prefab);

    private static ItemDrop.ItemData.SharedData Shared(string prefab) => ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared;

    [Fact]
    public void PrefabsAppearingRegisterBootsAndArmourWithRecipes()
    {
        using var host = new TestHost().Load().StartGame();
        // Nine boots, one per biome such as MKS_MeadowsBoots, plus the six armour pieces: fifteen
        // items that each need an item prefab, a network prefab and a recipe.
        foreach (string name in Biomes.Select(b => "MKS_" + b + "Boots").Concat(Pieces))
        {
            Assert.True(ObjectDB.instance.GetItemPrefab(name), name);
            Assert.True(ZNetScene.instance.GetPrefab(name), name);
            Assert.NotNull(RecipeOf(name));
        }

        // One boot: stats from ApplyStats and recipe from its tier.
        var boots = ObjectDB.instance.GetItemPrefab("MKS_MeadowsBoots");
        var shared = Shared("MKS_MeadowsBoots");
        Assert.Equal("$item_mks_meadows_boots", shared.m_name);
        Assert.Equal("$item_mks_meadows_boots_desc", shared.m_description);
        Assert.Equal(0.5f, shared.m_weight);
        Assert.Equal(ItemDrop.ItemData.ItemType.TwoHandedWeapon, shared.m_itemType);
        Assert.Equal(Skills.SkillType.Unarmed, shared.m_skillType);
        Assert.Equal(15.12f, shared.m_damages.m_blunt, 4);
        Assert.Equal(4.32f, shared.m_damagesPerLevel.m_blunt, 4);
        // The DeepNorth boots gain 8.64 blunt per level, twice the Meadows 4.32.
        Assert.Equal(8.64f, Shared("MKS_DeepNorthBoots").m_damagesPerLevel.m_blunt, 4);
        Assert.Equal(10f, shared.m_attack.m_attackStamina);
        Assert.Equal(15f, shared.m_secondaryAttack.m_attackStamina);
        Assert.Equal(100f, shared.m_maxDurability);
        // The drop prefab points back at the prefab itself.
        Assert.Same(boots, boots.GetComponent<ItemDrop>().m_itemData.m_dropPrefab);

        var recipe = RecipeOf("MKS_MeadowsBoots");
        Assert.Equal("piece_workbench", recipe.m_craftingStation.name);
        Assert.Equal("piece_workbench", recipe.m_repairStation.name);
        Assert.Equal(1, recipe.m_minStationLevel);
        // Assert.Equal compares the sequences in order, so the order of resources in the recipe
        // matters too.
        Assert.Equal(new[] { ("DeerHide", 4), ("LeatherScraps", 2), ("Resin", 2) },
            recipe.m_resources.Select(r => (r.m_resItem.name, r.m_amount)));
        Assert.Equal("blackforge", RecipeOf("MKS_DeepNorthBoots").m_craftingStation.name);
        Assert.Equal(3, RecipeOf("MKS_DeepNorthBoots").m_minStationLevel);

        // Icon decoded from Icons/Meadows.png (its size is in the PNG header).
        byte[] png = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(TestHost.PluginPath), "Icons", "Meadows.png"));
        var icon = Assert.Single(shared.m_icons);
        Assert.Equal("MKS_Icon_Meadows", icon.name);
        // A PNG starts with an 8-byte signature followed by the IHDR chunk's length and type, so
        // bytes 16 to 19 hold the width and bytes 20 to 23 the height, each big-endian.
        Assert.Equal(png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19], icon.texture.width);
        Assert.Equal(png[20] << 24 | png[21] << 16 | png[22] << 8 | png[23], icon.texture.height);
        var renderers = boots.GetComponentsInChildren<Renderer>(true);
        Assert.NotEmpty(renderers);
        // The prefab's own meshes exist but are all switched off; the boots seen on the feet are
        // instances placed by KickBootVisualDriver, as the visual tests check.
        Assert.All(renderers, r => Assert.False(r.enabled));
        Assert.True(boots.transform.Find("attach"));

        // One armour piece: set, recipe, and the base model's attach child swapped for an empty marker.
        var vest = Shared("MKS_FenrirOathVest");
        Assert.Equal("Fenrir's Oath Vest", vest.m_name);
        Assert.Equal("Fenrir's Oath", vest.m_setName);
        Assert.Equal(3, vest.m_setSize);
        Assert.Equal(6f, vest.m_armor);
        Assert.Equal(4f, vest.m_weight);
        Assert.Contains(vest.m_setStatusEffect, ObjectDB.instance.m_StatusEffects);
        Assert.Equal("MKS_Set_FenrirOath", vest.m_setStatusEffect.name);
        // Pieces of one set share a single status effect object, while the other set has its own.
        Assert.Same(vest.m_setStatusEffect, Shared("MKS_FenrirOathHeadband").m_setStatusEffect);
        Assert.NotSame(vest.m_setStatusEffect, Shared("MKS_JarngrimWarboundVest").m_setStatusEffect);
        var vestRecipe = RecipeOf("MKS_FenrirOathVest");
        Assert.Equal("piece_workbench", vestRecipe.m_craftingStation.name);
        Assert.Equal(2, vestRecipe.m_minStationLevel);
        Assert.Equal(new[] { ("TrollHide", 6, 6), ("BoneFragments", 6, 2), ("Thistle", 3, 1) },
            vestRecipe.m_resources.Select(r => (r.m_resItem.name, r.m_amount, r.m_amountPerLevel)));
        var vestPrefab = ObjectDB.instance.GetItemPrefab("MKS_FenrirOathVest");
        // Exactly one direct child may be named attach, and it must carry no renderers.
        var attach = Assert.Single(vestPrefab.transform.Cast<Transform>(), t => t.name == "attach");
        Assert.Empty(attach.GetComponentsInChildren<Renderer>(true));
    }

    [Fact]
    public void NamesAndLoreReadInEnglishAndThai()
    {
        using var host = new TestHost().Load().StartGame();
        var localization = Localization.instance;
        string name = Shared("MKS_MeadowsBoots").m_name, description = Shared("MKS_MeadowsBoots").m_description;
        Assert.Equal("Meadowstep Wraps", localization.Localize(name));
        Assert.Equal("Jotunfrost Sabatons", localization.Localize(Shared("MKS_DeepNorthBoots").m_name));
        string english = localization.Localize(description);
        Assert.Equal(BootLore.Get("Meadows", false), english);
        // The finally block puts the language back to English even when an assertion fails, since
        // tests share Localization.instance and run one at a time.
        try
        {
            localization.SetLanguage("Thai");
            string thai = localization.Localize(description);
            Assert.Equal(BootLore.Get("Meadows", true), thai);
            Assert.NotEqual(english, thai);
            // Thai keeps the English display names.
            Assert.Equal("Meadowstep Wraps", localization.Localize(name));
            // Keys are built from the lower-cased biome, for example BlackForest gives
            // $item_mks_blackforest_boots_desc.
            foreach (string biome in Biomes)
                Assert.Equal(BootLore.Get(biome, true), localization.Localize("$item_mks_" + biome.ToLowerInvariant() + "_boots_desc"));
        }
        finally
        {
            localization.SetLanguage("English");
        }
        Assert.Equal(english, localization.Localize(description));
    }

    [Fact]
    public void ATierThatFailsIsRetriedOnTheNextEventAndTheOthersAreNotMadeAgain()
    {
        var log = new VisualTests.LogLines();
        BepInEx.Logging.Logger.Listeners.Add(log);
        try
        {
            using var host = new TestHost().Load();
            UnityEngine.SceneManagement.SceneManager.LoadScene("main");
            // The world objects are made by hand here rather than by StartGame, so that FrostCore
            // can be removed from ZNetScene before ObjectDB is created and fires the registration
            // event.
            host.Objects.Add(new GameObject("ZNet").AddComponent<ZNet>().gameObject);
            host.Objects.Add(new GameObject("_NetScene").AddComponent<ZNetScene>().gameObject);
            Assert.Equal(1, ZNetScene.instance.m_prefabs.RemoveAll(p => p.name == "FrostCore"));
            host.Objects.Add(new GameObject("ObjectDB").AddComponent<ObjectDB>().gameObject);
            GameObject meadows = ObjectDB.instance.GetItemPrefab("MKS_MeadowsBoots");
            Assert.True(meadows);
            // Without FrostCore the DeepNorth tier yields neither a prefab nor a recipe, while
            // Meadows is still built.
            Assert.False(ObjectDB.instance.GetItemPrefab("MKS_DeepNorthBoots"));
            Assert.Null(RecipeOf("MKS_DeepNorthBoots"));

            // The world is loaded again: a new ZNetScene with the core and a new ObjectDB fire the event once more.
            foreach (var item in host.Objects) UnityEngine.Object.DestroyImmediate(item);
            host.Objects.Clear();
            // StartGame adds a complete ZNetScene that includes FrostCore, so the tier that failed
            // earlier is built now.
            host.StartGame();
            foreach (string biome in Biomes)
            {
                Assert.True(ObjectDB.instance.GetItemPrefab("MKS_" + biome + "Boots"), biome);
                Assert.NotNull(RecipeOf("MKS_" + biome + "Boots"));
            }
            Assert.All(Pieces, piece => Assert.NotNull(RecipeOf(piece)));
            // The Meadows prefab is the same object as after the first event, so tiers already
            // made are not made again.
            Assert.Same(meadows, ObjectDB.instance.GetItemPrefab("MKS_MeadowsBoots"));
            // The icon log line appears once, so the Meadows icon was loaded only in the first
            // pass.
            Assert.Single(log.Lines, line => line == "Loaded kicking weapon icon: Meadows");
        }
        finally
        {
            BepInEx.Logging.Logger.Listeners.Remove(log);
        }
    }
}
