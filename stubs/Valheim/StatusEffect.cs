// Stand-in for the game's status effects: StatusEffect (a timed effect on a character, with hooks that
// change skills, attacks, speed and resistances) and SE_Stats (an effect with speed and resistance stats).
using System.Collections.Generic;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;
    protected Character m_character;

    public int NameHash()
    {
        return name.GetStableHashCode();
    }

    public StatusEffect Clone()
    {
        StatusEffect clone = Instantiate(this);
        clone.name = name;
        return clone;
    }

    public void Setup(Character character)
    {
        // This stub only keeps the character and zeroes the time; the game's Setup also plays the
        // effect's start effects.
        m_character = character;
        m_time = 0f;
    }

    public void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public bool IsDone()
    {
        return m_ttl > 0f && m_time >= m_ttl;
    }

    public float GetDuration()
    {
        return m_time;
    }

    public virtual string GetIconText()
    {
        return m_ttl > 0f ? Mathf.Max(0f, m_ttl - m_time).ToString("0") + "s" : "";
    }

    public virtual void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
    }

    public virtual void ModifyRaiseSkill(Skills.SkillType skill, ref float value)
    {
    }

    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
    }

    public virtual void ModifySpeed(ref float speed)
    {
    }

    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
    {
    }
}

public class SE_Stats : StatusEffect
{
    public float m_speedModifier;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();

    public override void ModifySpeed(ref float speed)
    {
        speed *= 1f + m_speedModifier;
    }

    public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
    {
        foreach (HitData.DamageModPair pair in m_mods)
        {
            modifiers.Set(pair.m_type, pair.m_modifier);
        }
    }
}
