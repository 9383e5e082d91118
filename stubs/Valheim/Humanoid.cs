// Stand-in for the game's Humanoid: a character that carries equipment (hands, helmet, chest, legs, with
// set effects and visible equipment), attacks with its weapon and blocks or parries with it.
using System.Collections.Generic;
using UnityEngine;

public class Humanoid : Character
{
    // Parrying needs the block raised less than this many seconds ago.
    private const float ParryWindow = 0.25f;

    public ItemDrop m_unarmedWeapon;
    public GameObject[] m_defaultItems = new GameObject[0];

    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_hiddenRightItem;
    protected ItemDrop.ItemData m_hiddenLeftItem;
    protected VisEquipment m_visEquipment;
    protected Attack m_currentAttack;
    protected Attack m_previousAttack;
    protected bool m_blocking;
    protected float m_blockTimer = 100f;
    private float m_lastAttackEnd = -100f;
    private List<StatusEffect> m_equipmentStatusEffects = new List<StatusEffect>();

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponentInChildren<VisEquipment>();
        foreach (GameObject prefab in m_defaultItems)
        {
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            EquipItem(item, false);
        }
    }

    protected override void Update()
    {
        if (IsSimulated())
        {
            m_blockTimer += Time.deltaTime;
            UpdateAttack(Time.deltaTime);
        }
        base.Update();
    }

    public ItemDrop.ItemData GetRightItem()
    {
        return m_rightItem;
    }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        return m_unarmedWeapon ? m_unarmedWeapon.m_itemData : null;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && (item == m_rightItem || item == m_leftItem || item == m_helmetItem || item == m_chestItem || item == m_legItem);
    }

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        if (IsItemEquiped(item)) return true;
        // Only these six item types can be equipped here and any other gives false, while the game
        // also equips bows, torches, tools, ammo, shoulder and utility items.
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                PutIn(ref m_rightItem, item, triggerEquipEffects);
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_leftItem, triggerEquipEffects);
                PutIn(ref m_rightItem, item, triggerEquipEffects);
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon) UnequipItem(m_rightItem, triggerEquipEffects);
                PutIn(ref m_leftItem, item, triggerEquipEffects);
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                PutIn(ref m_helmetItem, item, triggerEquipEffects);
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                PutIn(ref m_chestItem, item, triggerEquipEffects);
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                PutIn(ref m_legItem, item, triggerEquipEffects);
                break;
            default:
                return false;
        }
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    // The slot's item comes off, then the new one goes in.
    private void PutIn(ref ItemDrop.ItemData slot, ItemDrop.ItemData item, bool triggerEquipEffects)
    {
        UnequipItem(slot, triggerEquipEffects);
        slot = item;
    }

    /// <summary>
    /// The triggerEquipEffects argument is ignored here, whereas in the game it decides whether the
    /// unequip effects play.
    /// </summary>
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_hiddenRightItem == item) m_hiddenRightItem = null;
        if (m_hiddenLeftItem == item) m_hiddenLeftItem = null;
        if (m_rightItem == item) m_rightItem = null;
        else if (m_leftItem == item) m_leftItem = null;
        else if (m_helmetItem == item) m_helmetItem = null;
        else if (m_chestItem == item) m_chestItem = null;
        else if (m_legItem == item) m_legItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    // Puts the hand items away (shown on the back) until ShowHandItems.
    public bool HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        ItemDrop.ItemData right = m_rightItem;
        ItemDrop.ItemData left = onlyRightHand ? null : m_leftItem;
        if (right == null && left == null) return false;
        UnequipItem(right, false);
        UnequipItem(left, false);
        if (right != null) m_hiddenRightItem = right;
        if (left != null) m_hiddenLeftItem = left;
        SetupEquipment();
        if (animation) m_zanim.SetTrigger("equip_hip");
        return true;
    }

    public void ShowHandItems(bool onlyRightHand = false, bool animation = true)
    {
        ItemDrop.ItemData right = m_hiddenRightItem;
        ItemDrop.ItemData left = onlyRightHand ? null : m_hiddenLeftItem;
        if (right == null && left == null) return;
        m_hiddenRightItem = null;
        if (!onlyRightHand) m_hiddenLeftItem = null;
        if (right != null) EquipItem(right, false);
        if (left != null) EquipItem(left, false);
        if (animation) m_zanim.SetTrigger("equip_hip");
    }

    private static string PrefabName(ItemDrop.ItemData item)
    {
        return item != null && item.m_dropPrefab ? item.m_dropPrefab.name : "";
    }

    private void SetupEquipment()
    {
        if (m_visEquipment)
        {
            m_visEquipment.SetItem(VisEquipment.VisSlot.HandRight, PrefabName(m_rightItem));
            m_visEquipment.SetItem(VisEquipment.VisSlot.HandLeft, PrefabName(m_leftItem));
            m_visEquipment.SetItem(VisEquipment.VisSlot.BackRight, PrefabName(m_hiddenRightItem));
            m_visEquipment.SetItem(VisEquipment.VisSlot.BackLeft, PrefabName(m_hiddenLeftItem));
            m_visEquipment.SetItem(VisEquipment.VisSlot.Helmet, PrefabName(m_helmetItem));
            m_visEquipment.SetItem(VisEquipment.VisSlot.Chest, PrefabName(m_chestItem));
            m_visEquipment.SetItem(VisEquipment.VisSlot.Legs, PrefabName(m_legItem));
        }
        if (m_nview.IsOwner())
        {
            string right = PrefabName(m_rightItem);
            m_nview.GetZDO().Set(ZDOVars.s_rightItem, right.Length > 0 ? right.GetStableHashCode() : 0);
        }
        UpdateEquipmentStatusEffects();
    }

    // Each worn item's own effect, and each set's effect once m_setSize pieces of it are worn.
    private void UpdateEquipmentStatusEffects()
    {
        var wanted = new List<StatusEffect>();
        var setCounts = new Dictionary<string, int>();
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem })
        {
            if (item == null) continue;
            ItemDrop.ItemData.SharedData shared = item.m_shared;
            if (shared.m_equipStatusEffect) wanted.Add(shared.m_equipStatusEffect);
            if (string.IsNullOrEmpty(shared.m_setName) || !shared.m_setStatusEffect) continue;
            setCounts.TryGetValue(shared.m_setName, out int count);
            setCounts[shared.m_setName] = ++count;
            if (count == shared.m_setSize) wanted.Add(shared.m_setStatusEffect);
        }
        foreach (StatusEffect effect in m_equipmentStatusEffects)
            if (!wanted.Contains(effect)) GetSEMan().RemoveStatusEffect(effect.NameHash(), true);
        foreach (StatusEffect effect in wanted)
            if (!m_equipmentStatusEffects.Contains(effect)) GetSEMan().AddStatusEffect(effect);
        m_equipmentStatusEffects = wanted;
    }

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (IsBusy() || m_blocking) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        Attack template = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (template == null || string.IsNullOrEmpty(template.m_attackAnimation)) return false;
        if (target) SetLookDir(target.transform.position - transform.position);
        Attack attack = template.Clone();
        if (!attack.Start(this, weapon, m_previousAttack, Time.time - m_lastAttackEnd)) return false;
        m_currentAttack = attack;
        return true;
    }

    private void UpdateAttack(float dt)
    {
        if (m_currentAttack == null || m_animEvent.IsFrozen()) return;
        m_currentAttack.Update(dt);
        if (m_currentAttack != null && m_currentAttack.IsDone()) EndAttack();
    }

    private void EndAttack()
    {
        m_previousAttack = m_currentAttack;
        m_currentAttack = null;
        m_lastAttackEnd = Time.time;
    }

    // The attack's hit frame, raised by the animation event.
    public void OnAttackTrigger()
    {
        m_currentAttack?.OnAttackTrigger();
    }

    public override bool InAttack()
    {
        return m_currentAttack != null;
    }

    protected override void OnStagger()
    {
        if (m_currentAttack != null) EndAttack();
    }

    protected override float GetMoveFactor()
    {
        float factor = base.GetMoveFactor();
        return m_currentAttack != null ? factor * m_currentAttack.m_speedFactor : factor;
    }

    protected void SetBlocking(bool blocking)
    {
        if (blocking && !m_blocking) m_blockTimer = 0f;
        m_blocking = blocking;
    }

    public override bool IsBlocking()
    {
        return m_blocking && !IsBusy() && GetCurrentBlocker() != null;
    }

    private ItemDrop.ItemData GetCurrentBlocker()
    {
        return m_leftItem ?? GetCurrentWeapon();
    }

    // Blocks a hit from the front with the block power of the shield or weapon; within the parry window at the
    // start of a block the power is raised and the attacker is staggered.
    protected override bool BlockAttack(HitData hit, Character attacker)
    {
        if (Vector3.Dot(hit.m_dir, transform.forward) > 0.5f) return false;
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (blocker == null) return false;
        bool parry = m_blockTimer < ParryWindow;
        // Block power here is the item's flat value, while the game scales it by the defender's
        // Blocking skill before the parry bonus.
        float power = blocker.m_shared.m_blockPower * (parry ? blocker.m_shared.m_timedBlockBonus : 1f);
        float total = hit.GetTotalDamage();
        if (total > 0f) hit.m_damage.Modify(Mathf.Max(0f, total - power) / total);
        UseStamina(blocker.m_shared.m_blockStamina);
        RaiseSkill(Skills.SkillType.Blocking, parry ? 2f : 1f);
        m_zanim.SetTrigger(parry ? "parried" : "blocked");
        if (parry && attacker) attacker.Stagger(-hit.m_dir);
        return true;
    }
}
