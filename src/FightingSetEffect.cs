/*
 * Set-bonus effect that adds 15 levels to whichever skill kicks use, Feet or Unarmed. With
 * Warbound, it also raises blunt damage by 15% on hits whose attack owner is its character.
 */
using UnityEngine;

namespace MixKickingFightingStyle;

public sealed class FightingSetEffect : SE_Stats
{
    public bool Warbound;
    public override void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        if (skill == (FeetSkill.Enabled.Value ? FeetSkill.Type : Skills.SkillType.Unarmed)) level += 15;
    }
    public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        if (Warbound && FeetSkill.AttackOwner == m_character) hitData.m_damage.m_blunt *= 1.15f;
    }
}
