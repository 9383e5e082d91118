/*
 * Turns a boot-equipped player's attacks into timed combat windows and uses them to gate input and
 * movement. The Humanoid.StartAttack postfix calls KickCombatDriver.Begin, which opens a
 * KickCombatWindow. Update ticks that window from the player's attack state, and for heavy kicks
 * ObserveHeavyEnd also closes it when the heavy clip finishes. Most Harmony prefixes below read
 * the driver's Committed, Recovery, WindupLocked and MovementLocked flags to cancel controls,
 * dodges, jumps, emotes and equipment changes. A thread-static attacker set around
 * Attack.DoMeleeAttack ties Damage and FreezeFrame calls back to the swing, so only the first real
 * hit registers an impact and sets hit-stop.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MixKickingFightingStyle;

/// <summary>
/// Per-player component, but Local returns it only for the local player, so the patches act on that
/// player alone. A heavy kick stores an anchor position and facing, and HoldPosition enforces them
/// every frame while the kick lasts.
/// </summary>
internal sealed class KickCombatDriver : MonoBehaviour
{
    private Player _player;
    private Rigidbody _body;
    private Animator _animator;
    /// <summary>
    /// Set once the heavy clip has been seen on any layer during this kick, so its later
    /// disappearance counts as the end of the animation.
    /// </summary>
    private bool _sawHeavyClip;
    /// <summary>
    /// Position captured when a heavy kick begins; x and z are pinned to it while y is left free.
    /// </summary>
    private Vector3 _anchor;
    private Quaternion _facing;

    /// <summary>
    /// Reflected private fields: the character's animation-event component, the animator it holds,
    /// and the character's rigidbody.
    /// </summary>
    private static readonly FieldInfo AnimEventField = AccessTools.Field(typeof(Character), "m_animEvent");
    private static readonly FieldInfo AnimatorField = AccessTools.Field(typeof(CharacterAnimEvent), "m_animator");
    private static readonly FieldInfo BodyField = AccessTools.Field(typeof(Character), "m_body");
    /// <summary>
    /// Reused buffer that each clip query fills, so ObserveHeavyEnd does not need a new list per
    /// layer or frame.
    /// </summary>
    private readonly List<AnimatorClipInfo> _clipInfo = new(4);

    /// <summary>
    /// Each flag below combines a window query at the current time with Alive, so death or stagger
    /// releases every lock at once, even before Tick resets the window. Recovery covers the short
    /// cooldown after both light and heavy kicks.
    /// </summary>
    internal bool Recovery => _window.Recovery(Time.time) && Alive;
    /// <summary>
    /// Despite its name, this maps to the window's PrimaryCancelLocked: true for a light kick until
    /// its swing fires, then for a short cancel lock after that.
    /// </summary>
    internal bool WindupLocked => _window.PrimaryCancelLocked(Time.time) && Alive;
    internal void SwingTriggered() { _window.SwingTriggered(Time.time); }
    /// <summary>
    /// True only while a heavy kick is still active, not during its recovery.
    /// </summary>
    internal bool MovementLocked => _window.HeavyActive && Alive;
    /// <summary>
    /// Heavy kicks only: true while the kick is active and through the recovery that follows.
    /// </summary>
    internal bool Committed => _window.Committed(Time.time) && Alive;
    private readonly KickCombatWindow _window = new();

    /// <summary>
    /// Unity's overloaded bool check treats a destroyed player as absent.
    /// </summary>
    private bool Alive => _player && !_player.IsDead() && !_player.IsStaggering();

    /// <summary>
    /// Returns null for a null humanoid and for any humanoid other than the local player, so every
    /// patch that goes through here leaves other characters alone.
    /// </summary>
    internal static KickCombatDriver Local(Humanoid who)
    {
        if (!who || who != Player.m_localPlayer) return null;
        return who.GetComponent<KickCombatDriver>();
    }

    private void Awake()
    {
        // The rigidbody is read once; when it is absent, the position logic falls back to the
        // transform.
        _player = GetComponent<Player>();
        _body = BodyField.GetValue(_player) as Rigidbody;
    }

    /// <summary>
    /// Ends a heavy kick when its animation ends, which can come before Tick sees InAttack drop. It
    /// runs only while movement is locked and the heavy clip asset is loaded.
    /// </summary>
    private void ObserveHeavyEnd()
    {
        if (!MovementLocked || !KickAnimations.Ready) return;
        // The animator is fetched lazily from the animation-event component and cached; until it
        // is available, the check simply waits.
        if (!_animator)
        {
            object animEvent = AnimEventField.GetValue(_player);
            if (animEvent != null) _animator = AnimatorField.GetValue(animEvent) as Animator;
        }
        if (!_animator || !_animator.isInitialized) return;
        bool seen = false, clipEnded = false;
        // Every layer is scanned because the heavy clip may play on any of them. A normalizedTime
        // of 1 or more means the current state has played through at least once.
        for (int layer = 0; layer < _animator.layerCount; ++layer)
        {
            _animator.GetCurrentAnimatorClipInfo(layer, _clipInfo);
            foreach (AnimatorClipInfo info in _clipInfo)
            {
                if (info.clip != KickAnimations.Heavy) continue;
                seen = true;
                if (_animator.GetCurrentAnimatorStateInfo(layer).normalizedTime >= 1f) clipEnded = true;
            }
        }
        if (seen) _sawHeavyClip = true;
        // The kick finishes when the clip has played out, or when the clip was seen on an earlier
        // frame and is now gone, for example after a transition cut it off. AnimationFinished then
        // gives 0.40 s of recovery after an impact and 0.65 s without one.
        if (clipEnded || (_sawHeavyClip && !seen)) _window.AnimationFinished(Time.time);
    }

    internal void Begin(bool heavy)
    {
        // Cleared so a clip seen during the previous kick cannot end this one.
        _sawHeavyClip = false;
        _window.Begin(Time.time, heavy);
        // Secondary attacks are heavy. Only these capture an anchor and pin the player at once,
        // before the next motion step can move them.
        if (heavy)
        {
            _anchor = _body ? _body.position : transform.position;
            _facing = transform.rotation;
            HoldPosition();
        }
    }

    internal void HoldPosition()
    {
        if (!MovementLocked) return;
        Vector3 current = _body ? _body.position : transform.position;
        // A sqrMagnitude above 64 means the player is more than 8 units from the anchor; 9 units
        // away gives 81. That displacement counts as a relocation, so the kick is abandoned
        // instead of snapping the player back.
        if ((current - _anchor).sqrMagnitude > 64f)
        {
            _window.Reset();
            return;
        }
        // Vertical position and velocity are kept so falling still works, while horizontal drift
        // is removed. Facing is restored as well, so the player cannot turn during the swing.
        Vector3 held = new(_anchor.x, current.y, _anchor.z);
        if (_body)
        {
            _body.linearVelocity = new Vector3(0f, _body.linearVelocity.y, 0f);
            _body.position = held;
        }
        else transform.position = held;
        transform.rotation = _facing;
    }

    /// <summary>
    /// Heavy-end detection runs first, so a kick that has just finished is not held again in the
    /// same frame.
    /// </summary>
    private void LateUpdate()
    {
        ObserveHeavyEnd();
        HoldPosition();
    }

    /// <summary>
    /// Ignored while dead or staggering; the window accepts only the first impact of each kick.
    /// </summary>
    internal void Impact() { if (Alive) _window.Impact(Time.time); }
    internal bool ImpactRegistered => _window.ImpactRegistered;
    internal float HitStop => _window.HitStop;

    /// <summary>
    /// Tick gets InAttack from the player so the window closes once the attack ends, and gets Alive
    /// so death or stagger resets it.
    /// </summary>
    private void Update() => _window.Tick(Time.time, _player && _player.InAttack(), Alive);
    /// <summary>
    /// Disabling the component drops any active window, so no lock can outlive it.
    /// </summary>
    private void OnDisable() => _window.Reset();
}

/// <summary>
/// Gates attack starts. While the equipped boot tier's assets are not ready, the attack is refused
/// and their load is requested, unless loading has failed. An attack is also refused during a heavy
/// commit, any recovery, or a light kick's windup and cancel lock. The postfix opens the window
/// only for attacks that actually began.
/// </summary>
[HarmonyPatch(typeof(Humanoid), "StartAttack")]
internal static class KickCommitStart
{
    private static bool Prefix(Humanoid __instance, ref bool __result)
    {
        if (KickBootVisuals.TryGetEquippedTier(__instance, out string bootTier)
            && !KickAssetLoader.IsBiomeReady(bootTier) && !KickAssetLoader.Failed)
        {
            KickAssetLoader.Request(bootTier);
            __result = false;
            return false;
        }
        KickCombatDriver driver = KickCombatDriver.Local(__instance);
        if (driver && (driver.Committed || driver.Recovery || driver.WindupLocked))
        {
            __result = false;
            return false;
        }
        return true;
    }

    private static void Postfix(Humanoid __instance, bool secondaryAttack, bool __result)
    {
        if (!__result || !KickBootVisuals.TryGetEquippedTier(__instance, out _)) return;
        if (__instance is not Player player || !player) return;
        KickBootVisuals.Ensure(player);
        // secondaryAttack selects a heavy kick; primary attacks are light.
        KickCombatDriver.Local(player)?.Begin(secondaryAttack);
    }
}

/// <summary>
/// Strips the local player's input each time controls are set. During a heavy commit every action
/// is cleared, and movement too while the kick is active. During a light windup or any recovery
/// only attack, block, jump and dodge are cleared, so walking, running and crouching still work.
/// </summary>
[HarmonyPatch(typeof(Player), "SetControls")]
internal static class KickCommittedControls
{
    private static void Prefix(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold,
        ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold,
        ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
    {
        KickCombatDriver driver = KickCombatDriver.Local(__instance);
        if (!driver) return;
        if (driver.Committed)
        {
            if (driver.MovementLocked) movedir = Vector3.zero;
            attack = attackHold = secondaryAttack = secondaryAttackHold =
                block = blockHold = jump = crouch = run = autoRun = dodge = false;
        }
        else if (driver.WindupLocked || driver.Recovery)
        {
            attack = attackHold = secondaryAttack = secondaryAttackHold =
                block = blockHold = jump = dodge = false;
        }
    }
}

/// <summary>
/// Zeros any move direction passed to the local player while a heavy kick is active.
/// </summary>
[HarmonyPatch(typeof(Character), "SetMoveDir")]
internal static class KickCommittedMove
{
    private static void Prefix(Character __instance, ref Vector3 dir)
    {
        KickCombatDriver driver = KickCombatDriver.Local(__instance as Humanoid);
        if (driver && driver.MovementLocked) dir = Vector3.zero;
    }
}

/// <summary>
/// Discards animation root motion during a heavy kick, so the clip cannot carry the player off the
/// anchor.
/// </summary>
[HarmonyPatch(typeof(Character), "AddRootMotion")]
internal static class KickCommittedRootMotion
{
    private static void Prefix(Character __instance, ref Vector3 __0)
    {
        KickCombatDriver driver = KickCombatDriver.Local(__instance as Humanoid);
        if (driver && driver.MovementLocked) __0 = Vector3.zero;
    }
}

/// <summary>
/// Dodge and jump are refused in the same states that block an attack start.
/// </summary>
[HarmonyPatch(typeof(Player), "Dodge")]
internal static class KickCommittedDodge
{
    private static bool Prefix(Player __instance)
    {
        KickCombatDriver driver = KickCombatDriver.Local(__instance);
        return !driver || (!driver.Committed && !driver.Recovery && !driver.WindupLocked);
    }
}

[HarmonyPatch(typeof(Character), "Jump")]
internal static class KickCommittedJump
{
    private static bool Prefix(Character __instance)
    {
        KickCombatDriver driver = KickCombatDriver.Local(__instance as Humanoid);
        return !driver || (!driver.Committed && !driver.Recovery && !driver.WindupLocked);
    }
}

/// <summary>
/// Emotes are refused during a heavy commit or a light windup lock, but allowed during a light
/// kick's recovery.
/// </summary>
[HarmonyPatch(typeof(Player), "StartEmote")]
internal static class KickCommittedEmote
{
    private static bool Prefix(Player __instance)
    {
        KickCombatDriver driver = KickCombatDriver.Local(__instance);
        return !driver || (!driver.Committed && !driver.WindupLocked);
    }
}

/// <summary>
/// Equipping is refused with a false result during a heavy commit or a light windup lock; recovery
/// alone does not block it.
/// </summary>
[HarmonyPatch(typeof(Humanoid), "EquipItem")]
internal static class KickCommittedEquip
{
    private static bool Prefix(Humanoid __instance, ref bool __result)
    {
        KickCombatDriver driver = KickCombatDriver.Local(__instance);
        if (driver && (driver.Committed || driver.WindupLocked))
        {
            __result = false;
            return false;
        }
        return true;
    }
}

/// <summary>
/// Unequipping is skipped in the same states. For boots and this mod's armor, the stock equip
/// effects are suppressed and any queued action for the item is dropped before the stock unequip
/// runs.
/// </summary>
[HarmonyPatch(typeof(Humanoid), "UnequipItem")]
internal static class KickCommittedUnequip
{
    private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool triggerEquipEffects)
    {
        KickCombatDriver driver = KickCombatDriver.Local(__instance);
        if (driver && (driver.Committed || driver.WindupLocked)) return false;
        if (KickBootVisuals.TryGetTier(item, out _) || FightingArmor.IsArmor(item))
        {
            triggerEquipEffects = false;
            if (__instance is Player player) KickEquipmentActions.RemovePending(player, item);
        }
        return true;
    }
}

[HarmonyPatch(typeof(Player), "QueueUnequipAction")]
internal static class KickInstantUnequip
{
    /// <summary>
    /// Other items go through the stock queue untouched, while boots and mod armor are refused
    /// outright during any lock, including recovery.
    /// </summary>
    private static bool Prefix(Player __instance, ItemDrop.ItemData item)
    {
        if (!KickBootVisuals.TryGetTier(item, out _) && !FightingArmor.IsArmor(item)) return true;
        KickCombatDriver driver = KickCombatDriver.Local(__instance);
        if (driver && (driver.Committed || driver.Recovery || driver.WindupLocked)) return false;
        // Boots and this mod's own armor skip the queued stock sequence and
        // come off right away.
        KickEquipmentActions.RemovePending(__instance, item);
        __instance.UnequipItem(item, false);
        return false;
    }
}

/// <summary>
/// Hiding hand items is refused while an interaction scope keeps a boot equipped, and also during a
/// heavy commit or light windup lock with boots on. Otherwise, with boots on, the stock method runs
/// with its second argument forced to false.
/// </summary>
[HarmonyPatch(typeof(Humanoid), "HideHandItems")]
internal static class KickCommittedHide
{
    private static bool Prefix(Humanoid __instance, ref bool __1, ref bool __result)
    {
        if (KickInteractionEquipment.KeepEquipped(__instance))
        {
            __result = false;
            return false;
        }
        if (!KickBootVisuals.TryGetEquippedTier(__instance, out _)) return true;
        KickCombatDriver driver = KickCombatDriver.Local(__instance);
        if (driver && (driver.Committed || driver.WindupLocked))
        {
            __result = false;
            return false;
        }
        __1 = false;
        return true;
    }
}

/// <summary>
/// When the hidden right item is a boot, the stock method runs with its second argument forced to
/// false.
/// </summary>
[HarmonyPatch(typeof(Humanoid), "ShowHandItems")]
internal static class KickInstantShow
{
    private static readonly FieldInfo Hidden = AccessTools.Field(typeof(Humanoid), "m_hiddenRightItem");

    private static void Prefix(Humanoid __instance, ref bool __1)
    {
        if (KickBootVisuals.TryGetTier(Hidden.GetValue(__instance) as ItemDrop.ItemData, out _)) __1 = false;
    }
}

/// <summary>
/// Publishes the attacking player for the duration of a boot melee attack, so the Damage and
/// FreezeFrame patches can tell which calls came from it. Non-boot attacks set Attacker to null.
/// The finalizer restores the outer value even if the attack throws, so nested calls and exceptions
/// cannot leave it stale.
/// </summary>
[HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
internal static class KickImpactContext
{
    private static readonly FieldInfo CharacterField = AccessTools.Field(typeof(Attack), "m_character");
    /// <summary>
    /// ThreadStatic keeps a separate value for each thread.
    /// </summary>
    [ThreadStatic] internal static Player Attacker;

    private static void Prefix(Attack __instance, out Player __state)
    {
        __state = Attacker;
        Attacker = null;
        if (KickBootVisuals.TryGetTier(__instance.GetWeapon(), out _)) Attacker = CharacterField.GetValue(__instance) as Player;
        // Marks the light kick's swing as fired, which ends its windup lock and starts the 0.30 s
        // cancel lock.
        KickCombatDriver.Local(Attacker)?.SwingTriggered();
    }
    private static Exception Finalizer(Exception __exception, Player __state) { Attacker = __state; return __exception; }
}

/// <summary>
/// Registers an impact only for damage the local player deals to someone else inside a boot melee
/// attack, and only when total damage is positive and the hit names that player as attacker.
/// </summary>
[HarmonyPatch(typeof(Character), "Damage")]
internal static class KickImpactFreeze
{
    private static void Prefix(Character __instance, HitData hit)
    {
        Player player = KickImpactContext.Attacker;
        if (!player || player != Player.m_localPlayer || __instance == player || hit == null
            || hit.m_damage.GetTotalDamage() <= 0f) return;
        if (hit.GetAttacker() != player) return;
        KickCombatDriver.Local(player)?.Impact();
    }
}

/// <summary>
/// Controls the local attacker's own freeze frame during a boot attack. There is no freeze at all
/// until an impact registers, and then the duration is 0.12 s for heavy kicks and 0.08 s for light
/// ones. Other characters and non-boot attacks keep the stock behavior.
/// </summary>
[HarmonyPatch(typeof(Character), "FreezeFrame")]
internal static class KickImpactDuration
{
    private static bool Prefix(Character __instance, ref float duration)
    {
        if (KickImpactContext.Attacker != __instance || __instance != Player.m_localPlayer) return true;
        KickCombatDriver driver = KickCombatDriver.Local(__instance as Humanoid);
        if (!driver) return true;
        if (!driver.ImpactRegistered) return false;
        duration = driver.HitStop;
        return true;
    }
}

/// <summary>
/// Re-pins the heavy-kick position after the character's own motion update, so the stock step
/// cannot move the player for that frame.
/// </summary>
[HarmonyPatch(typeof(Character), "UpdateMotion")]
internal static class KickCommittedVelocity
{
    private static void Postfix(Character __instance)
    {
        KickCombatDriver.Local(__instance as Humanoid)?.HoldPosition();
    }
}

/// <summary>
/// Forwards the received freeze duration to the animation driver of any boot-wearing player, not
/// only the local one.
/// </summary>
[HarmonyPatch(typeof(Character), "RPC_FreezeFrame")]
internal static class KickImpactAvatarFreeze
{
    private static void Postfix(Character __instance, float __1)
    {
        if (__instance is not Player player || !player) return;
        if (!KickBootVisuals.TryGetEquippedTier(player, out _)) return;
        player.GetComponent<KickAnimationDriver>()?.FreezeExtras(__1);
    }
}

/// <summary>
/// Timing state for one kick, driven by explicit times and using no Unity types. Begin opens it,
/// and Tick closes it when the attack ends or times out; the recovery and cancel deadlines then
/// expire on their own. Reset clears everything, including the heavy flag that Committed depends
/// on.
/// </summary>
public sealed class KickCombatWindow
{
    private bool _active;
    private bool _heavy;
    /// <summary>
    /// Set once InAttack is observed; until then, an attack that never started is dropped after 1
    /// s.
    /// </summary>
    private bool _seenAttack;
    private bool _impact;
    private bool _swingTriggered;
    private float _started;
    private float _recoveryUntil;
    /// <summary>
    /// Deadline of a light kick's cancel lock, set by SwingTriggered or Impact.
    /// </summary>
    private float _cancelUntil;

    public bool HeavyActive => _active && _heavy;
    public void AnimationFinished(float now)
    {
        // Only heavy kicks end here; light kicks end through Tick or Reset.
        if (!_active || !_heavy) return;
        _active = false;
        _recoveryUntil = now + (_impact ? 0.40f : 0.65f);
    }
    public bool Recovery(float now) => now < _recoveryUntil;
    public bool Committed(float now) => _heavy && (_active || Recovery(now));
    public bool WindupLocked => _active && !_heavy && !_swingTriggered;
    /// <summary>
    /// Example: a swing at t=10.0 sets the deadline to 10.30, and an impact at 10.1 moves it to
    /// 10.28, so the lock can lift earlier after a hit.
    /// </summary>
    public bool PrimaryCancelLocked(float now) => _active && !_heavy &&
        (!_swingTriggered || now < _cancelUntil);
    public void SwingTriggered(float now = 0f)
    {
        if (!_active) return;
        _swingTriggered = true;
        _cancelUntil = now + 0.30f;
    }
    /// <summary>
    /// Counts only while the kick is active; hit-stop is 0.12 s for heavy kicks and 0.08 s for
    /// light ones.
    /// </summary>
    public bool ImpactRegistered => _active && _impact;
    public float HitStop => _heavy ? 0.12f : 0.08f;

    public void Begin(float now, bool heavy)
    {
        _active = true;
        _heavy = heavy;
        _seenAttack = false;
        _impact = false;
        _swingTriggered = false;
        _started = now;
        _recoveryUntil = 0f;
        _cancelUntil = 0f;
    }

    public bool Impact(float now = 0f)
    {
        // Only the first impact of an active kick counts; later hits return false and leave the
        // deadline unchanged.
        if (!_active || _impact) return false;
        _impact = true;
        _swingTriggered = true;       // a registered impact supersedes a miss-swing lock
        _cancelUntil = now + 0.18f;
        return true;
    }

    public void Tick(float now, bool inAttack, bool alive)
    {
        if (!alive) { Reset(); return; }
        if (!_active) return;
        if (inAttack) _seenAttack = true;
        // Safety timeouts: a kick lasting over 6 s, or one whose attack state has not appeared
        // within 1 s, is dropped without any recovery.
        if (now - _started > 6f || (!_seenAttack && now - _started > 1f))
        {
            Reset();
            return;
        }
        // Recovery after the attack state ends lasts 0.40 s for a heavy kick with an impact and
        // 0.65 s without, or 0.10 s and 0.18 s for a light kick. AnimationFinished may already
        // have closed a heavy kick.
        if (_seenAttack && !inAttack)
        {
            _active = false;
            _recoveryUntil = now + (_heavy ? (_impact ? 0.40f : 0.65f)
                                           : (_impact ? 0.10f : 0.18f));
        }
    }

    /// <summary>
    /// _seenAttack and _started are left as they are, since Begin resets them and Tick ignores them
    /// while the window is inactive.
    /// </summary>
    public void Reset()
    {
        _active = false;
        _heavy = false;
        _impact = false;
        _swingTriggered = false;
        _recoveryUntil = 0f;
        _cancelUntil = 0f;
    }
}
