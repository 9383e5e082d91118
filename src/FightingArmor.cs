/*
 * Registers two three-piece armor sets and one set-bonus status effect per set. Register walks
 * family 0 and 1. For each family it first creates a FightingSetEffect, then builds the headband,
 * vest and trousers by cloning troll-leather prefabs, configuring them with CreateConfig, and
 * giving them stats with ApplyStats. Family and slot numbers index the Families, Names and Slots
 * arrays and every numeric ternary, so their order must stay aligned. Effects keeps each created
 * set effect so RefreshTooltips can rewrite the tooltips later.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace MixKickingFightingStyle
{
    internal static class FightingArmor
    {
        /// <summary>
        /// Filled by Register with one effect per family and read by RefreshTooltips to update
        /// tooltip text.
        /// </summary>
        private static readonly List<FightingSetEffect> Effects = new List<FightingSetEffect>();
        /// <summary>
        /// Family names form the prefab ids matched by IsArmor and by the visuals' hash lookup, so
        /// changing them changes which items are recognised.
        /// </summary>
        internal static readonly string[] Families = { "FenrirOath", "JarngrimWarbound" };
        internal static readonly string[] Names = { "Fenrir's Oath", "Járngrim Warbound" };
        internal static readonly string[] Slots = { "Headband", "Vest", "Trousers" };

        /// <summary>
        /// Has the EventHandler shape so it can be attached to a setting-changed event. The family
        /// index comes back from the Warbound flag, so the Feet or Fists label follows the current
        /// FeetSkill.Enabled value.
        /// </summary>
        internal static void RefreshTooltips(object sender, EventArgs args)
        {
            foreach (FightingSetEffect effect in Effects)
                if (effect) effect.m_tooltip = SetTooltip(effect.Warbound ? 1 : 0);
        }

        internal static Sprite LoadIcon(string folder, string key)
        {
            // The Feet key reuses the skill icon when it is loaded; otherwise it falls through to
            // a PNG such as Icons/Feet.png under the folder.
            if (key == "Feet" && FeetSkill.Icon) return FeetSkill.Icon;
            string path = Path.Combine(folder, "Icons", key + ".png");
            if (!File.Exists(path)) return null;
            // LoadImage resizes this 2x2 placeholder to the PNG's real dimensions.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!texture.LoadImage(File.ReadAllBytes(path), true))
            {
                // Destroys the texture when decoding fails so it is not left behind.
                UnityEngine.Object.Destroy(texture);
                return null;
            }
            // Uses the full image with a centre pivot at 100 pixels per unit.
            return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
        }

        internal static string Prefab(int family, int slot)
        {
            // For example, family 1 and slot 2 give "MKS_JarngrimWarboundTrousers".
            return "MKS_" + Families[family] + Slots[slot];
        }

        internal static bool IsArmor(ItemDrop.ItemData item)
        {
            // A null item or a missing drop prefab yields false rather than throwing.
            string name = item != null && item.m_dropPrefab ? item.m_dropPrefab.name : null;
            if (name == null) return false;
            // Checks the name against all six family and slot prefab names.
            for (int family = 0; family < 2; ++family)
                for (int slot = 0; slot < 3; ++slot)
                    if (name == Prefab(family, slot)) return true;
            return false;
        }

        internal static string SetTooltip(int family)
        {
            // For example, family 1 with FeetSkill enabled gives "+15 Feet\n+15% Blunt damage",
            // and family 0 with it disabled gives "+15 Fists".
            return "+15 " + (FeetSkill.Enabled.Value ? "Feet" : "Fists") + (family == 1 ? "\n+15% Blunt damage" : "");
        }

        internal static ItemConfig CreateConfig(int family, int slot)
        {
            ItemConfig config = new ItemConfig { Name = Names[family] + " " + Slots[slot] };
            config.Description = family == 0
                ? "Hide bound beneath the wolf's oath. Its wearer meets the long winter with an unbroken stance."
                : "Black iron binds the war oath. Each scar remembers a foe that failed to break its bearer.";
            // Family 0 is crafted and repaired at a level-2 workbench, and family 1 at a level-1
            // blackforge.
            config.CraftingStation = family == 0 ? "piece_workbench" : "blackforge";
            config.RepairStation = family == 0 ? "piece_workbench" : "blackforge";
            config.MinStationLevel = family == 0 ? 2 : 1;
            // The vest is the heaviest piece and the headband the lightest; for example, Warbound
            // trousers weigh 4.
            if (family == 0)
                config.Weight = slot == 1 ? 4f : slot == 0 ? 1f : 3f;
            else
                config.Weight = slot == 1 ? 5f : slot == 0 ? 1.5f : 4f;

            string[] items = family == 0
                ? new[] { "TrollHide", "BoneFragments", "Thistle" }
                : new[] { "BlackMetal", "LoxPelt", "LinenThread" };
            // Entries line up with items by index. For example, a Fenrir headband costs 3
            // TrollHide, 6 BoneFragments and 2 Thistle, and each upgrade adds 3, 2 and 0. Vests
            // and trousers cost 6, 6 and 3, adding 6, 2 and 1 per level.
            int[] amounts = slot == 0 ? new[] { 3, 6, 2 } : new[] { 6, 6, 3 };
            int[] perLevel = slot == 0 ? new[] { 3, 2, 0 } : new[] { 6, 2, 1 };
            for (int i = 0; i < 3; ++i) config.AddRequirement(items[i], amounts[i], perLevel[i]);
            return config;
        }

        internal static void ApplyStats(ItemDrop.ItemData.SharedData shared, int family, int slot, StatusEffect effect)
        {
            // Fenrir headband 2 armor with +2 per level; Warbound vest or trousers 24 with +4 per
            // level.
            shared.m_armor = family == 0 ? (slot == 0 ? 2 : 6) : (slot == 0 ? 16 : 24);
            shared.m_armorPerLevel = slot == 0 ? (family == 0 ? 2 : 3) : 4;
            shared.m_maxQuality = 4;
            shared.m_equipDuration = 1f;
            shared.m_movementModifier = 0f;
            // The piece gives no bonus on its own. The set effect applies through the shared set
            // name, a set size of 3 and the family's effect, so only three pieces of one family
            // trigger it.
            shared.m_equipStatusEffect = null;
            shared.m_setName = Names[family];
            shared.m_setSize = 3;
            shared.m_setStatusEffect = effect;
            // Durability is 500 or 800, plus 100 per upgrade level, up to quality 4.
            shared.m_maxDurability = family == 0 ? 500 : 800;
            shared.m_durabilityPerLevel = 100f;
        }

        internal static void Register(string folder)
        {
            for (int family = 0; family < 2; ++family)
            {
                // Created before the pieces so that ApplyStats can point every piece of this
                // family at the same effect instance.
                FightingSetEffect effect = ScriptableObject.CreateInstance<FightingSetEffect>();
                Effects.Add(effect);
                effect.name = "MKS_Set_" + Families[family];
                effect.m_name = Names[family];
                effect.m_tooltip = SetTooltip(family);
                effect.m_icon = LoadIcon(folder, "Feet");
                effect.Warbound = family == 1;
                // Fenrir gives 2% speed, resists blunt slightly and is slightly weak to fire.
                // Warbound gives 3% speed, resists pierce slightly and is slightly weak to slash.
                effect.m_speedModifier = family == 0 ? 0.02f : 0.03f;
                effect.m_mods.Add(new HitData.DamageModPair
                {
                    m_type = family == 0 ? HitData.DamageType.Blunt : HitData.DamageType.Pierce,
                    m_modifier = HitData.DamageModifier.SlightlyResistant
                });
                effect.m_mods.Add(new HitData.DamageModPair
                {
                    m_type = family == 0 ? HitData.DamageType.Fire : HitData.DamageType.Slash,
                    m_modifier = HitData.DamageModifier.SlightlyWeak
                });
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));

                for (int slot = 0; slot < 3; ++slot)
                {
                    ItemConfig config = CreateConfig(family, slot);
                    // Slot 0 clones the troll helmet, slot 1 the troll chest and slot 2 the troll
                    // legs.
                    string basePrefab = slot == 1 ? "ArmorTrollLeatherChest" : slot == 0 ? "HelmetTrollLeather" : "ArmorTrollLeatherLegs";
                    CustomItem item = new CustomItem(Prefab(family, slot), basePrefab, config);
                    ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;

                    // ToArray copies the child list first, so destroying children does not alter
                    // the collection being looped over. Children whose names start with "attach",
                    // in any case, are removed before ArmorStandSupport.EnsureAttachMarker runs on
                    // the drop object.
                    foreach (Transform child in item.ItemDrop.transform.Cast<Transform>().ToArray())
                        if (child.name.StartsWith("attach", StringComparison.OrdinalIgnoreCase))
                            UnityEngine.Object.DestroyImmediate(child.gameObject);
                    ArmorStandSupport.EnsureAttachMarker(item.ItemDrop.gameObject);

                    // Resets the cloned armor material and helmet hair settings so the
                    // troll-leather values are not carried over.
                    shared.m_armorMaterial = null;
                    shared.m_helmetHideHair = ItemDrop.ItemData.HelmetHairType.Default;
                    shared.m_helmetHairSettings = new List<ItemDrop.ItemData.HelmetHairSettings>();
                    Sprite icon = LoadIcon(folder, Families[family] + "_" + Slots[slot]);
                    // If no PNG is found, the icons cloned from the base prefab are kept.
                    if (icon) shared.m_icons = new[] { icon };
                    ApplyStats(shared, family, slot, effect);
                    ItemManager.Instance.AddItem(item);
                }
            }
        }
    }
}
