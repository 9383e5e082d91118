/*
 * Swaps kick clips into a player's humanoid animators while kick boots are equipped, and can
 * briefly freeze the player's secondary animators. LateUpdate checks the equipped state each
 * frame. While boots are worn it rescans child animators every two seconds, wrapping each suitable
 * one in an AnimatorOverrideController built from its own controller. When the boots come off,
 * Restore puts the baseline clips back. The trigger patch calls Prepare just before an attack so
 * Apply can pick the clips for that combo step. Bindings, paused speeds and the scan timer are
 * shared state, and OnDisable and OnDestroy undo the pause and the overrides.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MixKickingFightingStyle;

internal sealed class KickAnimationDriver : MonoBehaviour
{
    /// <summary>
    /// Reflection handles to the private m_animEvent field of Character and the m_animator field of
    /// CharacterAnimEvent. FreezeExtras reads them to find the animator that must keep running.
    /// </summary>
    private static readonly FieldInfo AnimEvent = AccessTools.Field(typeof(Character), "m_animEvent");
    private static readonly FieldInfo EventAnimator = AccessTools.Field(typeof(CharacterAnimEvent), "m_animator");
    /// <summary>
    /// Per-animator record: the controller it had before, the override installed in its place, the
    /// untouched clip pairs read from that override, and a reused list that Apply refills.
    /// </summary>
    private sealed class Binding
    {
        internal Animator Animator;
        internal RuntimeAnimatorController Original;
        internal AnimatorOverrideController Override;
        internal List<KeyValuePair<AnimationClip, AnimationClip>> Baseline;
        internal List<KeyValuePair<AnimationClip, AnimationClip>> Working;
    }
    private readonly Dictionary<Animator, Binding> _bindings = new();
    /// <summary>
    /// Scratch lists reused by Scan and PruneBindings so polling does not allocate new lists.
    /// </summary>
    private readonly List<Animator> _animatorScratch = new();
    private readonly List<Animator> _staleBindings = new();
    /// <summary>
    /// Speed each frozen animator had before FreezeExtras. It is restored when the pause ends or
    /// when the animator's binding is pruned.
    /// </summary>
    private readonly Dictionary<Animator, float> _pausedExtras = new();
    private Player _player;
    private bool _equipped;
    /// <summary>
    /// Next unscaled time at which a scan or prune may run; both set it two seconds ahead.
    /// </summary>
    private float _nextScan;
    private float _pauseUntil;
    private void Awake()
    {
        _player = GetComponent<Player>();
    }
    private void LateUpdate()
    {
        if (!_player)
        {
            return;
        }
        UpdatePause();
        // Without equipped boots only pruning runs, so animators that left the player or changed
        // controller are still released.
        if (!KickBootVisuals.TryGetEquippedTier(_player, out _))
        {
            if (_equipped)
            {
                Restore();
            }
            if (Time.unscaledTime >= _nextScan)
            {
                PruneBindings();
                _nextScan = Time.unscaledTime + 2f;
            }
            return;
        }
        _equipped = true;
        if (Time.unscaledTime >= _nextScan)
        {
            Scan();
        }
    }
    private void Scan()
    {
        if (!KickAnimations.Ready)
        {
            return;
        }
        // Prepare calls Scan directly; inside the two-second window it rescans only when there are
        // no bindings yet.
        if (Time.unscaledTime < _nextScan && _bindings.Count > 0)
        {
            return;
        }
        _nextScan = Time.unscaledTime + 2f;
        PruneBindings();
        _player.GetComponentsInChildren(false, _animatorScratch);
        foreach (Animator animator in _animatorScratch)
        {
            // Only humanoid animators that have a controller are candidates.
            if (!animator.runtimeAnimatorController || !animator.isHuman)
            {
                continue;
            }
            // If the animator now runs some other controller, the old override is destroyed and a
            // fresh one is built from the current controller.
            if (_bindings.TryGetValue(animator, out Binding existing))
            {
                if (animator.runtimeAnimatorController == existing.Override)
                {
                    continue;
                }

                UnityEngine.Object.Destroy(existing.Override);
                _bindings.Remove(animator);
            }
            RuntimeAnimatorController original = animator.runtimeAnimatorController;
            AnimatorOverrideController overrideController = new(original);
            List<KeyValuePair<AnimationClip, AnimationClip>> baseline = new();
            overrideController.GetOverrides(baseline);
            // Counts baseline slots whose clip names match the three vanilla steps. Fewer than
            // three matches means this controller is skipped and its override is destroyed.
            int vanilla = 0;
            foreach (KeyValuePair<AnimationClip, AnimationClip> pair in baseline)
            {
                if (pair.Key.name is "Punchstep 1" or "Punchstep 2" or "Kickstep")
                {
                    vanilla++;
                }
            }
            if (vanilla < 3)
            {
                UnityEngine.Object.Destroy(overrideController);
                continue;
            }
            Binding binding = new()
            {
                Animator = animator,
                Original = original,
                Override = overrideController,
                Baseline = baseline
            };
            _bindings.Add(animator, binding);
            // Starts at combo step 0 before the override becomes active.
            Apply(binding, 0);
            animator.runtimeAnimatorController = overrideController;
        }
    }
    private void PruneBindings()
    {
        _staleBindings.Clear();
        foreach (KeyValuePair<Animator, Binding> pair in _bindings)
        {
            // A binding is stale when its animator is destroyed, the player is gone, the animator
            // is no longer under the player, or its controller is no longer this override.
            if (!pair.Key
                || !_player
                || !pair.Key.transform.IsChildOf(_player.transform)
                || pair.Key.runtimeAnimatorController != pair.Value.Override)
            {
                _staleBindings.Add(pair.Key);
            }
        }
        foreach (Animator animator in _staleBindings)
        {
            Binding binding = _bindings[animator];
            // The original controller goes back only if this override is still installed, so a
            // controller set elsewhere is left alone.
            if (animator && animator.runtimeAnimatorController == binding.Override)
            {
                animator.runtimeAnimatorController = binding.Original;
            }
            if (_pausedExtras.TryGetValue(animator, out float restoredSpeed))
            {
                if (animator)
                {
                    animator.speed = restoredSpeed;
                }
                _pausedExtras.Remove(animator);
            }
            if (binding.Override)
            {
                UnityEngine.Object.Destroy(binding.Override);
            }
            binding.Working?.Clear();
            _bindings.Remove(animator);
        }
        _staleBindings.Clear();
        _animatorScratch.Clear();
    }
    private void OnDisable()
    {
        Restore();
    }
    /// <summary>
    /// Rebuilds the clip list from Baseline, replacing only the three step slots. Punchstep 1 takes
    /// Primary[index] for an even index and Primary[0] otherwise; Punchstep 2 takes Primary[index]
    /// for an odd index and Primary[1] otherwise. For index 3, Punchstep 1 gets Primary[0] and
    /// Punchstep 2 gets Primary[3]. Kickstep always gets Heavy.
    /// </summary>
    private static void Apply(Binding binding, int index)
    {
        List<KeyValuePair<AnimationClip, AnimationClip>> overrides = binding.Working ??= new(binding.Baseline.Count);
        overrides.Clear();
        foreach (KeyValuePair<AnimationClip, AnimationClip> pair in binding.Baseline)
        {
            AnimationClip replacement = pair.Value;
            if (pair.Key.name == "Punchstep 1")
            {
                replacement = KickAnimations.Primary[index % 2 == 0 ? index : 0];
            }
            else if (pair.Key.name == "Punchstep 2")
            {
                replacement = KickAnimations.Primary[index % 2 == 1 ? index : 1];
            }
            else if (pair.Key.name == "Kickstep")
            {
                replacement = KickAnimations.Heavy;
            }
            overrides.Add(new KeyValuePair<AnimationClip, AnimationClip>(pair.Key, replacement));
        }
        binding.Override.ApplyOverrides(overrides);
    }
    /// <summary>
    /// Marks the boots equipped and scans so a first attack finds bindings. It then applies the
    /// combo step, clamped to 0..3, to every binding whose animator still exists.
    /// </summary>
    internal void Prepare(int index)
    {
        _equipped = true;
        Scan();
        if (!KickAnimations.Ready)
        {
            return;
        }
        foreach (Binding binding in _bindings.Values)
        {
            if (binding.Animator)
            {
                Apply(binding, Mathf.Clamp(index, 0, 3));
            }
        }
    }
    internal void FreezeExtras(float duration)
    {
        if (duration <= 0f)
        {
            return;
        }
        // The animator that owns animation events keeps running.
        object data = AnimEvent.GetValue(_player);
        Animator ownerAnimator = data == null ? null : EventAnimator.GetValue(data) as Animator;
        // The event-owning animator is skipped; every other bound animator is slowed to a
        // near-zero speed.
        foreach (Animator animator in _bindings.Keys)
        {
            if (!animator || animator == ownerAnimator)
            {
                continue;
            }
            if (!_pausedExtras.ContainsKey(animator))
            {
                // Speeds at or below 0.01 are remembered as 1 so a later restore does not leave
                // the animator stalled. An animator already paused keeps its first remembered
                // speed.
                _pausedExtras[animator] = animator.speed > 0.01f ? animator.speed : 1f;
            }
            animator.speed = 0.0001f;
        }
        // Each call resets the pause end to now plus the latest duration, measured in scaled time.
        _pauseUntil = Time.time + duration;
    }
    private void UpdatePause()
    {
        if (_pausedExtras.Count == 0)
        {
            return;
        }
        if (Time.time >= _pauseUntil)
        {
            RestorePause();
            return;
        }
        // Keep every temporarily silent animator frozen until the pause ends.
        foreach (Animator animator in _pausedExtras.Keys)
        {
            if (animator)
            {
                animator.speed = 0.0001f;
            }
        }
    }
    private void RestorePause()
    {
        foreach (KeyValuePair<Animator, float> pair in _pausedExtras)
        {
            if (pair.Key)
            {
                pair.Key.speed = pair.Value;
            }
        }
        _pausedExtras.Clear();
    }
    /// <summary>
    /// Leaves the overrides installed but resets them to their baseline clips, so vanilla clips
    /// play through the same controllers.
    /// </summary>
    private void Restore()
    {
        RestorePause();
        foreach (Binding binding in _bindings.Values)
        {
            if (binding.Override)
            {
                binding.Override.ApplyOverrides(binding.Baseline);
            }
            binding.Working?.Clear();
        }
        _equipped = false;
    }
    /// <summary>
    /// Puts each original controller back where this override is still active, then destroys the
    /// overrides.
    /// </summary>
    private void OnDestroy()
    {
        RestorePause();
        foreach (Binding binding in _bindings.Values)
        {
            if (binding.Animator && binding.Animator.runtimeAnimatorController == binding.Override)
            {
                binding.Animator.runtimeAnimatorController = binding.Original;
            }
            if (binding.Override)
            {
                UnityEngine.Object.Destroy(binding.Override);
            }
        }
        _bindings.Clear();
        _animatorScratch.Clear();
        _staleBindings.Clear();
    }
}
