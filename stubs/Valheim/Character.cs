// Stand-in for the game's Character: a living networked body (player or creature) with health, faction,
// movement (walking, running, crouching, jumping, root motion), stagger, hit-stop and the taking of hits
// (dodge, block, resistances, death).
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour, IDestructible
{
    public enum Faction
    {
        Players,
        ForestMonsters,
        TrainingDummy
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public float m_health = 100f;
    public float m_speed = 4f;
    public float m_walkSpeed = 1.6f;
    public float m_runSpeed = 7f;
    public float m_crouchSpeed = 2f;
    public float m_jumpForce = 6f;
    public float m_jumpStaminaUsage = 10f;
    // Stagger comes when the stagger damage taken reaches this share of the maximum health (0: never).
    public float m_staggerDamageFactor = 0.5f;
    public float m_staggerTime = 0.8f;
    public Transform m_eye;

    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected Collider m_collider;
    protected internal ZSyncAnimation m_zanim;
    protected internal CharacterAnimEvent m_animEvent;
    protected Vector3 m_moveDir;
    protected bool m_running;
    protected bool m_crouchToggled;
    private SEMan m_seman;
    private Vector3 m_rootMotion;
    private float m_verticalSpeed;
    private float m_groundHeight;
    private bool m_inAir;
    private float m_staggerDamage;
    private float m_staggerUntil;
    private float m_currentHealth;
    private bool m_dead;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponentInChildren<Collider>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animEvent = GetComponentInChildren<CharacterAnimEvent>();
        m_currentHealth = m_health;
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public static List<Character> GetAllCharacters()
    {
        return s_characters;
    }

    // Only the owner of a networked character simulates it.
    protected bool IsSimulated()
    {
        return !m_dead && (!m_nview.IsValid() || m_nview.IsOwner());
    }

    // Dead, attacking, rolling or staggered: no new action starts.
    protected bool IsBusy()
    {
        return IsDead() || InAttack() || InDodge() || IsStaggering();
    }

    protected virtual void Update()
    {
        // A dead creature leaves the scene the frame after it died (its ZDO lasts until then).
        if (m_dead && !IsPlayer()) Destroy(gameObject);
        if (!IsSimulated()) return;
        float dt = Time.deltaTime;
        UpdateMotion(dt);
        GetSEMan().Update(dt);
    }

    /// <summary>
    /// This stub ignores the Rigidbody it fetches and writes transform.position directly. It
    /// applies gravity as a fixed 20 units per second squared and treats the jump's starting height
    /// as the ground. The game's character moves through its Rigidbody and takes the ground from
    /// physics contacts.
    /// </summary>
    private void UpdateMotion(float dt)
    {
        UpdateWalking(dt);
        Vector3 motion = m_rootMotion;
        m_rootMotion = Vector3.zero;
        if (m_inAir)
        {
            m_verticalSpeed -= 20f * dt;
            motion.y += m_verticalSpeed * dt;
        }
        Vector3 position = transform.position + motion;
        if (m_inAir && position.y <= m_groundHeight)
        {
            position.y = m_groundHeight;
            m_inAir = false;
            m_verticalSpeed = 0f;
        }
        transform.position = position;
    }

    // Speed by state, each speed field read once: crouching, walking (a slight push of the move input),
    // running, else normal.
    private void UpdateWalking(float dt)
    {
        Vector3 direction = m_moveDir;
        direction.y = 0f;
        float speed;
        if (m_crouchToggled) speed = m_crouchSpeed;
        else if (direction.magnitude < 0.5f) speed = m_walkSpeed;
        else if (m_running) speed = m_runSpeed;
        else speed = m_speed;
        GetSEMan().ModifySpeed(ref speed);
        speed *= GetMoveFactor();
        transform.position += direction.normalized * (speed * dt);
    }

    protected virtual float GetMoveFactor()
    {
        return IsStaggering() ? 0f : 1f;
    }

    public void AddRootMotion(Vector3 motion)
    {
        m_rootMotion += motion;
    }

    public void SetMoveDir(Vector3 dir)
    {
        m_moveDir = dir;
    }

    public Vector3 GetMoveDir()
    {
        return m_moveDir;
    }

    // The body turns to face the flat look direction.
    public void SetLookDir(Vector3 dir)
    {
        dir.y = 0f;
        if (dir.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(dir.normalized);
    }

    public Vector3 GetLookDir()
    {
        return m_eye.forward;
    }

    public bool IsOnGround()
    {
        return !m_inAir;
    }

    public void Jump()
    {
        if (!IsOnGround() || IsBusy() || !HaveStamina(m_jumpStaminaUsage)) return;
        UseStamina(m_jumpStaminaUsage);
        m_inAir = true;
        m_groundHeight = transform.position.y;
        m_verticalSpeed = m_jumpForce;
        m_zanim.SetTrigger("jump");
    }

    public Vector3 GetCenterPoint()
    {
        return m_collider.bounds.center;
    }

    public ZDOID GetZDOID()
    {
        return m_nview.GetZDO()?.m_uid ?? ZDOID.None;
    }

    public SEMan GetSEMan()
    {
        return m_seman ??= new SEMan(this);
    }

    public virtual bool IsPlayer()
    {
        return false;
    }

    public bool IsBoss()
    {
        return m_boss;
    }

    public Faction GetFaction()
    {
        return m_faction;
    }

    public bool IsTamed()
    {
        ZDO zdo = m_nview.GetZDO();
        return zdo != null && zdo.GetBool(ZDOVars.s_tamed, false);
    }

    public float GetMaxHealth()
    {
        return m_health;
    }

    public float GetHealth()
    {
        return m_currentHealth;
    }

    public void SetHealth(float health)
    {
        m_currentHealth = Mathf.Max(0f, health);
        m_nview.GetZDO()?.Set(ZDOVars.s_health, m_currentHealth);
        if (m_currentHealth > 0f || m_dead) return;
        m_dead = true;
        m_zanim.SetTrigger("death");
    }

    public bool IsDead()
    {
        return m_dead;
    }

    public virtual bool InAttack()
    {
        return false;
    }

    public virtual bool InDodge()
    {
        return false;
    }

    public virtual bool IsDodgeInvincible()
    {
        return false;
    }

    public virtual bool IsBlocking()
    {
        return false;
    }

    public virtual bool HaveStamina(float amount)
    {
        return true;
    }

    public virtual void UseStamina(float stamina)
    {
    }

    public virtual void Message(MessageHud.MessageType type, string msg)
    {
    }

    public virtual Skills GetSkills()
    {
        return null;
    }

    public float GetSkillLevel(Skills.SkillType skill)
    {
        Skills skills = GetSkills();
        return skills ? skills.GetSkillLevel(skill) : 0f;
    }

    public virtual float GetSkillFactor(Skills.SkillType skill)
    {
        return 0f;
    }

    public virtual float GetRandomSkillFactor(Skills.SkillType skill)
    {
        return 1f;
    }

    public virtual void RaiseSkill(Skills.SkillType skill, float value)
    {
    }

    public void Stagger(Vector3 forceDirection)
    {
        if (m_dead) return;
        m_staggerDamage = 0f;
        m_staggerUntil = Time.time + m_staggerTime;
        OnStagger();
        m_zanim.SetTrigger("stagger");
    }

    protected virtual void OnStagger()
    {
    }

    public bool IsStaggering()
    {
        return Time.time < m_staggerUntil;
    }

    // Hit-stop: the hit pauses the character's animation for a moment.
    public void FreezeFrame(float duration)
    {
        // Here the freeze is applied only on the local instance. The game's Character sends it
        // through its network view as an RPC.
        RPC_FreezeFrame(ZNet.GetUID(), duration);
    }

    private void RPC_FreezeFrame(long sender, float duration)
    {
        if (m_animEvent) m_animEvent.FreezeFrame(duration);
    }

    public void Damage(HitData hit)
    {
        if (m_dead) return;
        // This stub calls RPC_Damage directly on the local instance. The game's Character.Damage
        // instead sends the hit through its network view as an RPC, so the owner of the character
        // applies it.
        RPC_Damage(ZNet.GetUID(), hit);
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        if (!IsSimulated()) return;
        if (hit.m_dodgeable && IsDodgeInvincible())
        {
            OnHitWhileDodging();
            return;
        }
        Character attacker = hit.GetAttacker();
        bool blocked = hit.m_blockable && IsBlocking() && BlockAttack(hit, attacker);
        // The character's own resistances are all normal; status effects change them.
        var modifiers = new HitData.DamageModifiers();
        GetSEMan().ModifyDamageMods(ref modifiers);
        modifiers.Apply(ref hit.m_damage);
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        SetHealth(GetHealth() - damage);
        if (m_dead || blocked) return;
        m_staggerDamage += damage * hit.m_staggerMultiplier;
        if (m_staggerDamageFactor > 0f && m_staggerDamage >= m_health * m_staggerDamageFactor) Stagger(hit.m_dir);
    }

    protected virtual bool BlockAttack(HitData hit, Character attacker)
    {
        return false;
    }

    protected virtual void OnHitWhileDodging()
    {
    }
}
