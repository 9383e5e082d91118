// Stand-in for the game's Attack: one swing of a weapon (primary chains or secondary), with its stamina
// cost, animation trigger, timeline (hit frame, end) and the melee or ranged hit it deals.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class Attack
{
    // Consecutive attacks chain when the next starts within this many seconds of the last one ending.
    private const float ChainWindow = 1f;

    public enum AttackType
    {
        Melee,
        Projectile
    }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public int m_attackRandomAnimations;
    public int m_attackChainLevels;
    public float m_attackStamina = 10f;
    public float m_damageMultiplier = 1f;
    public float m_lastChainDamageMultiplier = 2f;
    public float m_staggerMultiplier = 1f;
    public float m_forceMultiplier = 1f;
    public float m_attackRange = 1.5f;
    public float m_attackAngle = 90f;
    public float m_speedFactor = 0.2f;
    public float m_speedFactorRotation = 0.2f;
    public float m_raiseSkillAmount = 1f;
    // The stand-in's timeline: the hit frame and the end, in seconds from the start.
    public float m_hitTime = 0.3f;
    public float m_attackDuration = 0.6f;

    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private int m_currentAttackCainLevel;
    private float m_time;
    private bool m_hitDone;

    public Attack Clone()
    {
        return (Attack)MemberwiseClone();
    }

    public ItemDrop.ItemData GetWeapon()
    {
        return m_weapon;
    }

    public bool Start(Humanoid character, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack)
    {
        m_character = character;
        m_weapon = weapon;
        m_currentAttackCainLevel = 0;
        if (m_attackChainLevels > 1 && previousAttack != null && previousAttack.m_weapon == weapon
            && previousAttack.m_attackAnimation == m_attackAnimation && timeSinceLastAttack < ChainWindow)
        {
            m_currentAttackCainLevel = (previousAttack.m_currentAttackCainLevel + 1) % m_attackChainLevels;
        }
        float stamina = GetAttackStamina();
        if (!character.HaveStamina(stamina))
        {
            character.Message(MessageHud.MessageType.Center, "Not enough stamina");
            return false;
        }
        character.UseStamina(stamina);
        string trigger = m_attackChainLevels > 1 ? m_attackAnimation + m_currentAttackCainLevel : m_attackAnimation;
        character.m_zanim.SetTrigger(trigger);
        m_time = 0f;
        m_hitDone = false;
        return true;
    }

    public float GetAttackStamina()
    {
        if (!m_character || m_weapon == null) return m_attackStamina;
        return m_attackStamina * (1f - 0.33f * m_character.GetSkillFactor(m_weapon.m_shared.m_skillType));
    }

    // Runs the timeline; the hit frame is raised through the character's animation event.
    public void Update(float dt)
    {
        m_time += dt;
        if (m_hitDone || m_time < m_hitTime) return;
        m_hitDone = true;
        m_character.m_animEvent.Hit();
    }

    public bool IsDone()
    {
        return m_time >= m_attackDuration;
    }

    public void OnAttackTrigger()
    {
        if (m_attackType == AttackType.Projectile) ProjectileAttackTriggered();
        else DoMeleeAttack();
    }

    public void ModifyDamage(HitData hitData, float damageFactor)
    {
        hitData.m_damage.Modify(m_damageMultiplier * damageFactor);
    }

    private HitData CreateHit(Character target)
    {
        ItemDrop.ItemData.SharedData shared = m_weapon.m_shared;
        var hit = new HitData
        {
            m_damage = m_weapon.GetDamage(),
            m_pushForce = shared.m_attackForce * m_forceMultiplier,
            m_staggerMultiplier = m_staggerMultiplier,
            m_toolTier = (short)shared.m_toolTier,
            m_itemLevel = (short)m_weapon.m_quality,
            m_skill = shared.m_skillType,
            m_skillLevel = m_character.GetSkillLevel(shared.m_skillType),
            m_skillRaiseAmount = m_raiseSkillAmount,
            m_blockable = true,
            m_dodgeable = true,
            m_point = target.GetCenterPoint(),
            m_dir = (target.GetCenterPoint() - m_character.GetCenterPoint()).normalized,
            m_hitCollider = target.GetComponentInChildren<Collider>()
        };
        hit.SetAttacker(m_character);
        hit.m_damage.Modify(m_character.GetRandomSkillFactor(hit.m_skill));
        ModifyDamage(hit, 1f);
        return hit;
    }

    private List<Character> FindTargets(Vector3 direction, float maxAngle)
    {
        var targets = new List<Character>();
        Vector3 origin = m_character.GetCenterPoint();
        foreach (Character target in Character.GetAllCharacters())
        {
            Vector3 delta = target.GetCenterPoint() - origin;
            Vector3 flat = new Vector3(delta.x, 0f, delta.z);
            if (target != m_character && !target.IsDead() && BaseAI.IsEnemy(m_character, target)
                && delta.magnitude <= m_attackRange && Vector3.Angle(direction, flat) <= maxAngle) targets.Add(target);
        }
        return targets;
    }

    // Hits every enemy in range in front; the last level of a chain is the finisher.
    public void DoMeleeAttack()
    {
        // This stub takes targets only from the character list and keeps enemies within range and
        // half the attack angle on the flat plane, and it plays no hit effect. The game's melee
        // attack instead finds what it hits with physics casts against colliders, so it can also
        // strike objects that are not characters, and it plays the weapon's hit effect at the
        // point of impact.
        List<Character> targets = FindTargets(m_character.transform.forward, m_attackAngle * 0.5f);
        foreach (Character target in targets)
        {
            HitData hit = CreateHit(target);
            if (m_attackChainLevels > 1 && m_currentAttackCainLevel == m_attackChainLevels - 1)
            {
                hit.m_damage.Modify(2f);
                hit.m_pushForce *= 1.2f;
            }
            m_character.GetSEMan().ModifyAttack(hit.m_skill, ref hit);
            target.Damage(hit);
        }
        if (targets.Count == 0) return;
        m_character.RaiseSkill(m_weapon.m_shared.m_skillType, m_raiseSkillAmount);
        if (m_weapon.m_shared.m_useDurability)
        {
            m_weapon.m_durability = Mathf.Max(0f, m_weapon.m_durability - m_weapon.m_shared.m_useDurabilityDrain);
        }
        m_character.FreezeFrame(0.15f);
    }

    // A ranged attack hits the first enemy in range along the look direction.
    private void ProjectileAttackTriggered()
    {
        // No projectile object is made here: the hit lands at once on the first enemy found. The
        // game's projectile attack instead launches a projectile that travels and carries the hit
        // to whatever it strikes.
        foreach (Character target in FindTargets(m_character.GetLookDir(), 10f))
        {
            HitData hit = CreateHit(target);
            hit.m_ranged = true;
            m_character.GetSEMan().ModifyAttack(hit.m_skill, ref hit);
            target.Damage(hit);
            m_character.RaiseSkill(m_weapon.m_shared.m_skillType, m_raiseSkillAmount);
            return;
        }
    }
}
