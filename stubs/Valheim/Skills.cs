// Stand-in for the game's Skills component: the player's skill levels, raised by use.
using System.Collections.Generic;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        Swords = 1,
        Blocking = 6,
        Unarmed = 11
    }

    public class Skill
    {
        public float m_level;
        public float m_accumulator;

        // Experience needed to reach the next level.
        public float GetNextLevelRequirement()
        {
            // This stub uses a linear curve: level 0 needs 10 and level 4 needs 50. The game's
            // requirement grows as a power of the level.
            return (m_level + 1f) * 10f;
        }

        public void Raise(float factor)
        {
            m_accumulator += factor;
            while (m_level < 100f && m_accumulator >= GetNextLevelRequirement())
            {
                m_accumulator -= GetNextLevelRequirement();
                m_level += 1f;
            }
        }
    }

    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    private Player m_player;

    private void Awake()
    {
        m_player = GetComponent<Player>();
    }

    public void RaiseSkill(SkillType skillType, float factor)
    {
        GetSkill(skillType).Raise(factor);
    }

    public float GetSkillLevel(SkillType skillType)
    {
        float level = GetSkill(skillType).m_level;
        if (m_player) m_player.GetSEMan().ModifySkillLevel(skillType, ref level);
        return level;
    }

    public float GetSkillFactor(SkillType skillType)
    {
        return Mathf.Clamp01(GetSkillLevel(skillType) / 100f);
    }

    private Skill GetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out Skill skill))
        {
            skill = new Skill();
            m_skillData[skillType] = skill;
        }
        return skill;
    }
}
