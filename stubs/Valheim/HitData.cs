// Stand-in for the game's HitData: one hit (damage by type, push, stagger, direction, attacker, skill)
// with its damage types, damage modifiers and network serialization.
using System;
using UnityEngine;

public class HitData
{
    /// <summary>
    /// Only four damage types, numbered from 0, whereas the game's DamageType is a set of bit flags
    /// with many more types, such as chop, pickaxe, lightning and poison.
    /// </summary>
    public enum DamageType
    {
        Blunt,
        Slash,
        Pierce,
        Fire
    }

    public enum DamageModifier
    {
        Normal,
        SlightlyResistant,
        SlightlyWeak
    }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_fire;
        public float m_frost;
        public float m_spirit;

        public void Modify(float multiplier)
        {
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_spirit *= multiplier;
        }

        /// <summary>
        /// The game's DamageTypes also holds chop, pickaxe, lightning and poison damage, so totals
        /// and scaling here cover fewer kinds of damage.
        /// </summary>
        public float GetTotalDamage()
        {
            return m_blunt + m_slash + m_pierce + m_fire + m_frost + m_spirit;
        }

        public void Add(DamageTypes other, float scale)
        {
            m_blunt += other.m_blunt * scale;
            m_slash += other.m_slash * scale;
            m_pierce += other.m_pierce * scale;
            m_fire += other.m_fire * scale;
            m_frost += other.m_frost * scale;
            m_spirit += other.m_spirit * scale;
        }
    }

    // A character's resistance per damage type (frost and spirit have none).
    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_fire;

        public void Set(DamageType type, DamageModifier modifier)
        {
            switch (type)
            {
                case DamageType.Blunt: m_blunt = modifier; break;
                case DamageType.Slash: m_slash = modifier; break;
                case DamageType.Pierce: m_pierce = modifier; break;
                // Any type other than the first three lands on fire here, since the stub keeps
                // four modifiers, while the game keeps a separate modifier for each type.
                default: m_fire = modifier; break;
            }
        }

        public void Apply(ref DamageTypes damage)
        {
            damage.m_blunt *= Factor(m_blunt);
            damage.m_slash *= Factor(m_slash);
            damage.m_pierce *= Factor(m_pierce);
            damage.m_fire *= Factor(m_fire);
        }

        private static float Factor(DamageModifier modifier)
        {
            switch (modifier)
            {
                case DamageModifier.SlightlyResistant: return 0.75f;
                case DamageModifier.SlightlyWeak: return 1.25f;
                default: return 1f;
            }
        }
    }

    public DamageTypes m_damage;
    public float m_pushForce;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point;
    public Vector3 m_dir;
    public bool m_blockable;
    public bool m_dodgeable;
    public bool m_ranged;
    public short m_toolTier;
    public short m_itemLevel;
    public Skills.SkillType m_skill;
    public float m_skillLevel;
    public float m_skillRaiseAmount = 1f;
    public Collider m_hitCollider;
    public ZDOID m_attacker = ZDOID.None;

    public float GetTotalDamage()
    {
        return m_damage.GetTotalDamage();
    }

    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;
    }

    public Character GetAttacker()
    {
        if (m_attacker == ZDOID.None || !ZNetScene.instance) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go ? go.GetComponent<Character>() : null;
    }

    /// <summary>
    /// Writes every field in a fixed order that Deserialize reads back the same way, whereas the
    /// game packs only the fields that are set.
    /// </summary>
    public void Serialize(ref ZPackage pkg)
    {
        pkg.Write(m_damage.m_blunt);
        pkg.Write(m_damage.m_slash);
        pkg.Write(m_damage.m_pierce);
        pkg.Write(m_damage.m_fire);
        pkg.Write(m_damage.m_frost);
        pkg.Write(m_damage.m_spirit);
        pkg.Write(m_pushForce);
        pkg.Write(m_staggerMultiplier);
        pkg.Write(m_point);
        pkg.Write(m_dir);
        pkg.Write(m_blockable);
        pkg.Write(m_dodgeable);
        pkg.Write(m_ranged);
        pkg.Write((int)m_toolTier);
        pkg.Write((int)m_itemLevel);
        pkg.Write((int)m_skill);
        pkg.Write(m_skillLevel);
        pkg.Write(m_skillRaiseAmount);
        pkg.Write(m_attacker);
    }

    public void Deserialize(ref ZPackage pkg)
    {
        m_damage.m_blunt = pkg.ReadSingle();
        m_damage.m_slash = pkg.ReadSingle();
        m_damage.m_pierce = pkg.ReadSingle();
        m_damage.m_fire = pkg.ReadSingle();
        m_damage.m_frost = pkg.ReadSingle();
        m_damage.m_spirit = pkg.ReadSingle();
        m_pushForce = pkg.ReadSingle();
        m_staggerMultiplier = pkg.ReadSingle();
        m_point = pkg.ReadVector3();
        m_dir = pkg.ReadVector3();
        m_blockable = pkg.ReadBool();
        m_dodgeable = pkg.ReadBool();
        m_ranged = pkg.ReadBool();
        m_toolTier = (short)pkg.ReadInt();
        m_itemLevel = (short)pkg.ReadInt();
        m_skill = (Skills.SkillType)pkg.ReadInt();
        m_skillLevel = pkg.ReadSingle();
        m_skillRaiseAmount = pkg.ReadSingle();
        m_attacker = pkg.ReadZDOID();
    }
}
