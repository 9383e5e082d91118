// Stand-in for the game's Player: the humanoid driven by input (SetControls), with stamina, dodge rolls,
// skills, emotes, the queue of equip actions, interaction and the crafting station in use.
using System.Collections.Generic;
using UnityEngine;

public class Player : Humanoid
{
    // A queued unequip: the item comes off after its equip duration.
    public class MinorActionData
    {
        public ItemDrop.ItemData m_item;
        public float m_duration;
        public float m_time;
    }

    public static Player m_localPlayer;

    public float m_maxStamina = 100f;
    public float m_staminaRegen = 10f;
    public float m_staminaRegenDelay = 1f;
    public float m_dodgeStaminaUsage = 10f;
    public float m_dodgeSpeed = 6f;
    public float m_dodgeTime = 0.7f;
    // The roll ignores dodgeable hits for this long from its start.
    public float m_dodgeInvincibleTime = 0.5f;

    private Skills m_skills;
    private float m_stamina;
    private float m_staminaRegenTimer;
    private bool m_toggleBlock;
    private bool m_inDodge;
    private float m_dodgeTimer;
    private Vector3 m_dodgeDir;
    private float m_queuedDodgeTimer;
    private Vector3 m_queuedDodgeDir;
    private bool m_beenHitWhileDodging;
    private CraftingStation m_currentStation;
    private readonly List<MinorActionData> m_actionQueue = new List<MinorActionData>();
    private string m_actionAnimation;

    protected override void Awake()
    {
        base.Awake();
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
        m_stamina = m_maxStamina;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (m_localPlayer == this) m_localPlayer = null;
    }

    protected override void Update()
    {
        if (IsSimulated())
        {
            float dt = Time.deltaTime;
            UpdateActionQueue(dt);
            UpdateDodge(dt);
            UpdateStamina(dt);
        }
        base.Update();
    }

    public override bool IsPlayer()
    {
        return true;
    }

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        if (IsDead()) return;
        if (autoRun && movedir.sqrMagnitude < 0.01f) movedir = transform.forward;
        SetMoveDir(movedir);
        m_running = run;
        if (crouch) m_crouchToggled = !m_crouchToggled;
        SetBlocking(m_toggleBlock ? block != m_blocking : block || blockHold);
        if (attack) StartAttack(null, false);
        if (secondaryAttack) StartAttack(null, true);
        if (jump) Jump();
        if (dodge) Dodge(movedir);
    }

    // The roll starts at the next UpdateDodge that allows it.
    public void Dodge(Vector3 dodgeDir)
    {
        m_queuedDodgeTimer = 0.5f;
        m_queuedDodgeDir = dodgeDir;
    }

    private void UpdateDodge(float dt)
    {
        m_queuedDodgeTimer -= dt;
        if (m_inDodge)
        {
            m_dodgeTimer += dt;
            AddRootMotion(m_dodgeDir * (m_dodgeSpeed * dt));
            if (m_dodgeTimer >= m_dodgeTime) m_inDodge = false;
            return;
        }
        if (m_queuedDodgeTimer <= 0f || IsBusy() || !IsOnGround() || !HaveStamina(m_dodgeStaminaUsage)) return;
        m_queuedDodgeTimer = 0f;
        Vector3 direction = m_queuedDodgeDir;
        direction.y = 0f;
        m_dodgeDir = direction.sqrMagnitude > 0.01f ? direction.normalized : transform.forward;
        m_inDodge = true;
        m_dodgeTimer = 0f;
        m_beenHitWhileDodging = false;
        UseStamina(m_dodgeStaminaUsage);
        m_zanim.SetTrigger("dodge");
    }

    public override bool InDodge()
    {
        return m_inDodge;
    }

    public override bool IsDodgeInvincible()
    {
        return m_inDodge && m_dodgeTimer < m_dodgeInvincibleTime;
    }

    protected override void OnHitWhileDodging()
    {
        RPC_HitWhileDodging(ZNet.GetUID());
    }

    private void RPC_HitWhileDodging(long sender)
    {
        m_beenHitWhileDodging = true;
    }

    protected override float GetMoveFactor()
    {
        return m_inDodge ? 0f : base.GetMoveFactor();
    }

    public void StartEmote(string emote)
    {
        if (!IsBusy()) m_zanim.SetTrigger("emote_" + emote);
    }

    public float GetStamina()
    {
        return m_stamina;
    }

    public override bool HaveStamina(float amount)
    {
        return m_stamina >= amount;
    }

    public override void UseStamina(float stamina)
    {
        if (stamina <= 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - stamina);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    private void UpdateStamina(float dt)
    {
        m_staminaRegenTimer -= dt;
        if (m_staminaRegenTimer <= 0f) m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * dt);
    }

    public override void Message(MessageHud.MessageType type, string msg)
    {
        // The message type is ignored in this stub; the game's hud places each type differently,
        // such as centred or top-left.
        if (this == m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(msg);
    }

    public override Skills GetSkills()
    {
        return m_skills;
    }

    public override float GetSkillFactor(Skills.SkillType skill)
    {
        return m_skills.GetSkillFactor(skill);
    }

    // The stand-in's factor is plain: it follows the skill level with no randomness.
    public override float GetRandomSkillFactor(Skills.SkillType skill)
    {
        return Mathf.Lerp(0.4f, 1f, GetSkillFactor(skill));
    }

    public override void RaiseSkill(Skills.SkillType skill, float value)
    {
        float modifier = 1f;
        GetSEMan().ModifyRaiseSkill(skill, ref modifier);
        m_skills.RaiseSkill(skill, value * modifier);
    }

    public bool InBed()
    {
        // Fixed false in this stub; the game's player reports whether it is lying in a bed.
        return false;
    }

    public bool InCutscene()
    {
        // Fixed false here; in the game this is true while a cutscene animation plays.
        return false;
    }

    public bool IsTeleporting()
    {
        // Fixed false here; the game's player is teleporting while it passes through a portal.
        return false;
    }

    public bool IsAttached()
    {
        // Fixed false here; the game's is true while the player is seated or attached, for example
        // to a ship or chair.
        return false;
    }

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (!go || IsDead() || InAttack() || InDodge()) return false;
        Interactable interactable = go.GetComponentInParent<Interactable>();
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    // Standing at a station puts the hand items away; leaving it brings them back.
    public void SetCraftingStation(CraftingStation station)
    {
        if (m_currentStation == station) return;
        m_currentStation = station;
        if (station) HideHandItems();
        else ShowHandItems();
    }

    public CraftingStation GetCurrentCraftingStation()
    {
        return m_currentStation;
    }

    public void QueueUnequipAction(ItemDrop.ItemData item)
    {
        RemoveEquipAction(item);
        m_actionQueue.Add(new MinorActionData { m_item = item, m_duration = item.m_shared.m_equipDuration });
    }

    public void RemoveEquipAction(ItemDrop.ItemData item)
    {
        m_actionQueue.RemoveAll(a => a.m_item == item);
    }

    // The first queued action plays the "equipping" animation for its duration, then unequips its item.
    private void UpdateActionQueue(float dt)
    {
        if (m_actionQueue.Count == 0) return;
        MinorActionData action = m_actionQueue[0];
        if (m_actionAnimation == null)
        {
            m_actionAnimation = "equipping";
            m_zanim.SetBool(m_actionAnimation, true);
        }
        action.m_time += dt;
        if (action.m_time < action.m_duration) return;
        m_actionQueue.RemoveAt(0);
        m_zanim.SetBool(m_actionAnimation, false);
        m_actionAnimation = null;
        UnequipItem(action.m_item);
    }
}
