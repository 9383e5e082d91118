// Stand-in for the game's ItemDrop: an item prefab's component holding its ItemData, whose SharedData
// carries what every copy of the item shares (type, damage, attacks, durability, armour, set bonus), with
// damage by quality and the item's tooltip.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    // A live copy of an item finds its prefab by name.
    private void Awake()
    {
        if (m_itemData.m_dropPrefab) return;
        string prefab = gameObject.name.Replace("(Clone)", "").Trim();
        m_itemData.m_dropPrefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
    }

    [Serializable]
    public class ItemData
    {
        /// <summary>
        /// Only some of the game's item types appear, but each keeps the game's number, so stored
        /// values mean the same.
        /// </summary>
        public enum ItemType
        {
            Material = 1,
            OneHandedWeapon = 3,
            Shield = 5,
            Helmet = 6,
            Chest = 7,
            Legs = 11,
            TwoHandedWeapon = 14
        }

        public enum HelmetHairType
        {
            Default
        }

        [Serializable]
        public class HelmetHairSettings
        {
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public float m_weight = 1f;
            public int m_maxQuality = 1;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_useDurabilityDrain = 1f;
            public float m_equipDuration = 1f;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public float m_blockPower = 10f;
            public float m_timedBlockBonus = 2f;
            public float m_blockStamina = 10f;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public EffectList m_hitEffect = new EffectList();
            public float m_armor;
            public float m_armorPerLevel = 1f;
            public float m_movementModifier;
            public Material m_armorMaterial;
            public HelmetHairType m_helmetHideHair;
            public List<HelmetHairSettings> m_helmetHairSettings = new List<HelmetHairSettings>();
            public StatusEffect m_equipStatusEffect;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public float m_durability = 100f;
        public bool m_equipped;
        // Not copied with the prefab, as in the game: set by whoever makes or finds the prefab.
        [NonSerialized]
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            return (ItemData)MemberwiseClone();
        }

        public bool IsWeapon()
        {
            return m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon;
        }

        public float GetMaxDurability(int quality)
        {
            return m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        }

        public float GetArmor(int quality)
        {
            return m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;
        }

        public HitData.DamageTypes GetDamage()
        {
            return GetDamage(m_quality, 0f);
        }

        // Base damage plus the per-level damage for each quality above 1 (no world levels here).
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            HitData.DamageTypes damage = m_shared.m_damages;
            damage.Add(m_shared.m_damagesPerLevel, Mathf.Max(0, quality - 1));
            return damage;
        }

        public string GetTooltip()
        {
            return GetTooltip(this, m_quality, false, 0f, -1, true);
        }

        // The stand-in's tooltip is the one of an item held in the inventory (not crafting, whole stack, set shown).
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool showSet)
        {
            SharedData shared = item.m_shared;
            // Only the description goes through Localization; every label after it is fixed
            // English here, while the game builds them from localization tokens.
            var text = new StringBuilder(Localization.instance.Localize(shared.m_description));
            text.Append("\n\nWeight: ").Append(Number(shared.m_weight * item.m_stack));
            if (shared.m_maxQuality > 1) text.Append("\nQuality: ").Append(qualityLevel);
            if (shared.m_useDurability)
            {
                float max = item.GetMaxDurability(qualityLevel);
                text.Append("\nDurability: ").Append(Number(item.m_durability)).Append('/').Append(Number(max));
            }
            if (item.IsWeapon())
            {
                HitData.DamageTypes damage = item.GetDamage(qualityLevel, worldLevel);
                AppendDamage(text, "Blunt", damage.m_blunt);
                AppendDamage(text, "Slash", damage.m_slash);
                AppendDamage(text, "Pierce", damage.m_pierce);
                AppendDamage(text, "Fire", damage.m_fire);
                AppendDamage(text, "Frost", damage.m_frost);
                AppendDamage(text, "Spirit", damage.m_spirit);
                text.Append("\nSkill type: ").Append(SkillName(shared.m_skillType));
                text.Append("\nBlock power: ").Append(Number(shared.m_blockPower));
                text.Append("\nKnockback: ").Append(Number(shared.m_attackForce));
                text.Append("\nBackstab: ").Append(Number(shared.m_backstabBonus)).Append('x');
                text.Append("\nPrimary attack stamina: ").Append(Number(shared.m_attack.m_attackStamina));
                text.Append("\nSecondary attack stamina: ").Append(Number(shared.m_secondaryAttack.m_attackStamina));
            }
            if (shared.m_armor > 0f) text.Append("\nArmor: ").Append(Number(item.GetArmor(qualityLevel)));
            if (shared.m_setStatusEffect && !string.IsNullOrEmpty(shared.m_setName))
            {
                text.Append("\n\nSet: ").Append(shared.m_setName).Append(" (").Append(shared.m_setSize).Append(" items)\n")
                    .Append(shared.m_setStatusEffect.m_tooltip);
            }
            return text.ToString();
        }

        private static void AppendDamage(StringBuilder text, string type, float value)
        {
            if (value > 0f) text.Append('\n').Append(type).Append(": ").Append(Number(value));
        }

        private static string Number(float value)
        {
            return value.ToString("0.#", CultureInfo.InvariantCulture);
        }

        private static string SkillName(Skills.SkillType skill)
        {
            return skill == Skills.SkillType.Unarmed ? "Fists" : skill.ToString();
        }
    }
}
