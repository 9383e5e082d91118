// Stand-in for the game's SEMan: the status effects on one character, ticked each frame and asked to
// change its skills, attacks, speed and resistances.
using System.Collections.Generic;
using UnityEngine;

public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly Character m_character;

    public SEMan(Character character)
    {
        m_character = character;
    }

    // An effect already present is kept; otherwise a copy is added.
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        if (!statusEffect) return null;
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        // resetTime, itemLevel, skillLevel and variant are ignored in this stub; the game restarts
        // an existing effect's timer when resetTime is set.
        if (existing) return existing;
        StatusEffect clone = statusEffect.Clone();
        clone.Setup(m_character);
        m_statusEffects.Add(clone);
        return clone;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect effect = GetStatusEffect(nameHash);
        if (!effect) return false;
        m_statusEffects.Remove(effect);
        Object.Destroy(effect);
        return true;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        return m_statusEffects.Find(e => e && e.NameHash() == nameHash);
    }

    public void Update(float dt)
    {
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            StatusEffect effect = m_statusEffects[i];
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone()) RemoveStatusEffect(effect.NameHash(), true);
        }
    }

    public void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.ModifySkillLevel(skill, ref level);
    }

    public void ModifyRaiseSkill(Skills.SkillType skill, ref float value)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.ModifyRaiseSkill(skill, ref value);
    }

    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.ModifyAttack(skill, ref hitData);
    }

    public void ModifySpeed(ref float speed)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.ModifySpeed(ref speed);
    }

    public void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.ModifyDamageMods(ref modifiers);
    }
}
