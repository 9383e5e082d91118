/*
 * Lets the local player answer a successful parry with a scripted counter attack that pins both
 * fighters in place and plays a clip blended over the player's own animator. A call injected into
 * the parry code tells CounterHeavyNetwork about the parry. The input prefix may then start an
 * attempt on a secondary attack. While a session is valid, a set of Harmony prefixes blocks input,
 * movement, root motion, attacks, AI, stagger and incoming damage for the characters involved.
 * CounterHeavyPresentation poses the bodies and blends the clip each frame, and its Dispose puts
 * everything back. The timeline, cursor, parry policy and target resolver supply hit times,
 * message filtering and the choice of what may be hit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace MixKickingFightingStyle {
    /// <summary>
    /// The large execution order runs Update and LateUpdate after components with lower order
    /// values. CounterHeavyNetwork's per-frame work therefore sees this frame's game state.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    internal sealed class CounterHeavyService : MonoBehaviour {
        private void OnEnable() { CounterHeavyNetwork.Running = true; }
        private void Update() { CounterHeavyNetwork.Update(); }
        private void LateUpdate() { CounterHeavyNetwork.LateUpdate(); }
        /// <summary>
        /// Disabling the component clears all network state as well as stopping updates, so no
        /// session survives the host being turned off.
        /// </summary>
        private void OnDisable() { CounterHeavyNetwork.Running = false; CounterHeavyNetwork.Clear(); }
    }

    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    internal static class CounterHeavyParryHook {
        /// <summary>
        /// Appends a call to Notify right after each call to Character.Stagger in BlockAttack.
        /// Notify receives the defending humanoid (argument 0) and BlockAttack's second declared
        /// parameter (argument 2). Any count other than exactly one Stagger call throws, so the
        /// patch fails loudly instead of firing on the wrong branch.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> input) {
            var list = new List<CodeInstruction>(); int n = 0;
            var stagger = typeof(Character).GetMethod("Stagger");
            var notify = typeof(CounterHeavyParryHook).GetMethod("Notify", BindingFlags.Static | BindingFlags.NonPublic);
            foreach (var instruction in input) {
                list.Add(instruction);
                if (instruction.Calls(stagger)) { list.Add(new CodeInstruction(OpCodes.Ldarg_0)); list.Add(new CodeInstruction(OpCodes.Ldarg_2)); list.Add(new CodeInstruction(OpCodes.Call, notify)); ++n; }
            }
            if (n != 1) throw new InvalidOperationException("Counter Heavy expected one successful-Parry stagger call; found " + n);
            return list;
        }
        /// <summary>
        /// Only the local player's parries are reported. Parries by other players, or by non-player
        /// humanoids, are ignored here.
        /// </summary>
        private static void Notify(Humanoid defender, Character attacker) {
            var local = defender as Player;
            if (local && local == Player.m_localPlayer) CounterHeavyNetwork.Parried(local, attacker);
        }
    }

    [HarmonyPatch(typeof(Player), "SetControls")]
    internal static class CounterHeavyControls {
        /// <summary>
        /// Runs first among SetControls prefixes, so later patches see the input already cleared.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold, ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge) {
            if (__instance != Player.m_localPlayer) return;
            var session = CounterHeavyNetwork.For(__instance);
            // While this player's session is valid, every input is zeroed. Pressing secondary
            // attack, jump or block counts only as a request to release the session, never as a
            // normal action.
            if (CounterHeavyNetwork.Valid(session) && session.Player == __instance) {
                if (secondaryAttack || jump || block) CounterHeavyNetwork.Release(__instance);
                movedir = Vector3.zero;
                attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = jump = crouch = run = autoRun = dodge = false;
                return;
            }
            // During recovery, attacks are blocked but movement, jump, block and dodge still pass
            // through.
            if (CounterHeavyNetwork.Recovering(__instance)) { attack = attackHold = secondaryAttack = secondaryAttackHold = false; return; }
            // A repeated secondary attack cancels the pending attempt. This runs first so the
            // following check reads the updated pending state.
            if (CounterHeavyNetwork.Pending(__instance) && secondaryAttack) CounterHeavyNetwork.CancelPending(__instance);
            // Attack inputs are swallowed both while an attempt is pending and on the press that
            // TryStart accepts, so the game never starts its own attack on that press.
            if (CounterHeavyNetwork.Pending(__instance) || (secondaryAttack && CounterHeavyNetwork.TryStart(__instance)))
                attack = attackHold = secondaryAttack = secondaryAttackHold = false;
        }
    }
    /// <summary>
    /// Skips StartAttack and reports failure while the humanoid has a valid session or the player
    /// is recovering.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class CounterHeavyNoAttack { [HarmonyPriority(Priority.First)] private static bool Prefix(Humanoid __instance, ref bool __result) { if (!CounterHeavyNetwork.Valid(CounterHeavyNetwork.For(__instance)) && !CounterHeavyNetwork.Recovering(__instance as Player)) return true; __result = false; return false; } }
    /// <summary>
    /// Pinned characters skip their whole AI update, with false returned as the result.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class CounterHeavyTrueStun { private static bool Prefix(MonsterAI __instance, ref bool __result) { if (!CounterHeavyNetwork.Pinned(__instance.GetComponent<Character>())) return true; __result = false; return false; } }
    /// <summary>
    /// These prefixes stop damage queued by animation events or attacks already in progress from
    /// landing while the attacker is pinned or suppressed.
    /// </summary>
    [HarmonyPatch(typeof(CharacterAnimEvent), "Hit")]
    internal static class CounterHeavyQueuedHit { private static bool Prefix(CharacterAnimEvent __instance) { return !CounterHeavyNetwork.Pinned(__instance.GetComponentInParent<Character>()); } }
    [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    internal static class CounterHeavyQueuedMelee { private static bool Prefix(Attack __instance) { return !CounterHeavyNetwork.SuppressAttack(__instance); } }
    [HarmonyPatch(typeof(Attack), "ProjectileAttackTriggered")]
    internal static class CounterHeavyQueuedProjectile { private static bool Prefix(Attack __instance) { return !CounterHeavyNetwork.SuppressAttack(__instance); } }
    /// <summary>
    /// Zeroing the move direction and root motion keeps a character with a valid session from
    /// drifting while the presentation positions it.
    /// </summary>
    [HarmonyPatch(typeof(Character), "SetMoveDir")]
    internal static class CounterHeavyNoMove { private static void Prefix(Character __instance, ref Vector3 dir) { if (CounterHeavyNetwork.Valid(CounterHeavyNetwork.For(__instance))) dir = Vector3.zero; } }
    [HarmonyPatch(typeof(Character), "AddRootMotion")]
    internal static class CounterHeavyNoRoot { private static void Prefix(Character __instance, ref Vector3 __0) { if (CounterHeavyNetwork.Valid(CounterHeavyNetwork.For(__instance))) __0 = Vector3.zero; } }
    /// <summary>
    /// Protected characters drop incoming damage RPCs entirely, before any other prefix runs.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class CounterHeavyAttackerProtection { [HarmonyPriority(Priority.First)] private static bool Prefix(Character __instance) { return !CounterHeavyNetwork.Protected(__instance); } }
    /// <summary>
    /// Protected players also report dodge invincibility to any code that asks.
    /// </summary>
    [HarmonyPatch(typeof(Player), "IsDodgeInvincible")]
    internal static class CounterHeavyInvincibleQuery { private static void Postfix(Player __instance, ref bool __result) { if (CounterHeavyNetwork.Protected(__instance)) __result = true; } }
    /// <summary>
    /// Pinned characters ignore stagger so their held pose is not replaced.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Stagger")]
    internal static class CounterHeavyPreservePose { private static bool Prefix(Character __instance) { return !CounterHeavyNetwork.Pinned(__instance); } }

    /// <summary>
    /// Owns the temporary changes made during one counter: frozen rigidbodies, ignored collision
    /// pairs, a paused victim animator and a playable graph driving the player's animator. Every
    /// change is recorded so Dispose can undo it.
    /// </summary>
    internal sealed class CounterHeavyPresentation : IDisposable {
        private readonly CounterAnimationClock clock = new CounterAnimationClock();
        private readonly bool contactFrames, rootMotion;
        private readonly GameObject staticRoot;
        private readonly Player player;
        private readonly Character victim;
        private readonly Animator animator, victimAnimator;
        private readonly float victimSpeed, began, duration;
        private readonly Vector3 playerAnchor, playerStart, victimAnchor;
        private readonly Quaternion facing, victimFacing, startFacing;
        private readonly Rigidbody playerBody, victimBody;
        private RigidbodyConstraints playerConstraints, victimConstraints;
        private bool playerFrozen, victimFrozen, disposed;
        private PlayableGraph graph;
        private AnimationClipPlayable clip;
        private AnimationMixerPlayable mixer;
        private AnimatorControllerPlayable native;
        private readonly List<Tuple<Collider, Collider, bool>> collisions = new List<Tuple<Collider, Collider, bool>>();
        internal float SampledTime { get; private set; }
        /// <summary>
        /// If any step throws, Dispose reverses whatever was already applied before the exception
        /// is rethrown.
        /// </summary>
        internal CounterHeavyPresentation(Player p, Character v, Vector3 anchor, Vector3 forward, float started, float length = CounterHeavyTimeline.Duration, bool alignContacts = false, GameObject staticTarget = null) {
            try {
            contactFrames = alignContacts; player = p; victim = v; staticRoot = v ? null : staticTarget; began = started; duration = length;
            playerStart = p.transform.position; playerAnchor = playerStart; victimAnchor = anchor; startFacing = p.transform.rotation; facing = Quaternion.LookRotation(forward);
            victimFacing = v ? v.transform.rotation : staticRoot ? staticRoot.transform.rotation : Quaternion.identity;
            playerBody = p.GetComponent<Rigidbody>(); victimBody = v ? v.GetComponent<Rigidbody>() : staticRoot ? staticRoot.GetComponent<Rigidbody>() : null;
            // The player steps toward the victim's surface but stops 0.45 short along the forward
            // direction, at the player's own height, and moves at most 0.9 in total. For example,
            // a surface 2 m ahead gives 1.55 m, clamped to 0.9.
            if (v || staticTarget) {
                var ownCollider = v ? v.GetComponent<Collider>() : staticTarget.GetComponentInChildren<Collider>();
                if (ownCollider) {
                    var standoff = ownCollider.ClosestPoint(p.GetCenterPoint()) - forward * .45f;
                    standoff.y = playerStart.y;
                    standoff = playerStart + Vector3.ClampMagnitude(standoff - playerStart, .9f);
                    // The step is taken only when a line at chest height to the target spot hits
                    // no world geometry. Otherwise the anchor stays at the start position.
                    if (!Physics.Linecast(playerStart + Vector3.up * .8f, standoff + Vector3.up * .8f, LayerMask.GetMask("Default", "static_solid", "piece", "terrain"), QueryTriggerInteraction.Ignore)) playerAnchor = standoff;
                }
            }
            // Rigidbodies are frozen only for sides this client owns, and the original constraints
            // are saved once.
            Hold(player, playerBody, ref playerConstraints, ref playerFrozen); Hold(victim, victimBody, ref victimConstraints, ref victimFrozen, staticRoot);
            animator = p.GetComponentsInChildren<Animator>(true).FirstOrDefault(a => a.isHuman && a.runtimeAnimatorController);
            if (!animator) throw new InvalidOperationException("No player humanoid Animator");
            // Root motion is switched off so the clip cannot move the player; the saved value is
            // restored on Dispose.
            rootMotion = animator.applyRootMotion; animator.applyRootMotion = false;
            victimAnimator = v ? v.GetComponentsInChildren<Animator>(true).FirstOrDefault() : staticRoot ? staticRoot.GetComponentsInChildren<Animator>(true).FirstOrDefault() : null;
            if (victimAnimator) { victimSpeed = victimAnimator.speed; victimAnimator.speed = 0f; }
            // Every collider pair between player and victim is set to ignore collisions. Each
            // pair's previous setting is recorded for restoration.
            if (v || staticRoot) foreach (var a in p.GetComponentsInChildren<Collider>(true)) foreach (var b in (v ? v.gameObject : staticRoot).GetComponentsInChildren<Collider>(true)) if (a && b) { collisions.Add(Tuple.Create(a, b, Physics.GetIgnoreCollision(a, b))); Physics.IgnoreCollision(a, b, true); }
            // Manual update mode means the graph advances only when UpdatePose calls Evaluate.
            graph = PlayableGraph.Create("MKS_CounterHeavy"); graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
            // Speed zero makes the clip's time come solely from SetTime in UpdatePose.
            clip = AnimationClipPlayable.Create(graph, CounterHeavyAssets.Clip); clip.SetSpeed(0); clip.SetApplyFootIK(false); clip.SetApplyPlayableIK(false);
            native = AnimatorControllerPlayable.Create(graph, animator.runtimeAnimatorController);
            // Copying parameters, current states and layer weights into a fresh controller
            // playable lets the blend start from the player's existing pose without a snap.
            foreach (var parameter in animator.parameters) switch (parameter.type) { case AnimatorControllerParameterType.Float: native.SetFloat(parameter.nameHash, animator.GetFloat(parameter.nameHash)); break; case AnimatorControllerParameterType.Int: native.SetInteger(parameter.nameHash, animator.GetInteger(parameter.nameHash)); break; case AnimatorControllerParameterType.Bool: native.SetBool(parameter.nameHash, animator.GetBool(parameter.nameHash)); break; }
            for (int i = 0; i < animator.layerCount; ++i) { var state = animator.GetCurrentAnimatorStateInfo(i); if (state.fullPathHash != 0) native.Play(state.fullPathHash, i, state.normalizedTime); native.SetLayerWeight(i, animator.GetLayerWeight(i)); }
            // Mixer input 0 is the player's normal controller and input 1 is the counter clip.
            mixer = AnimationMixerPlayable.Create(graph, 2); graph.Connect(native, 0, mixer, 0); graph.Connect(clip, 0, mixer, 1);
            AnimationPlayableOutput.Create(graph, "CounterHeavy", animator).SetSourcePlayable(mixer); graph.Play();
            } catch { Dispose(); throw; }
        }
        /// <summary>
        /// Checked every frame: owning the body freezes it, and losing ownership restores the saved
        /// constraints.
        /// </summary>
        private static void Hold(Character c, Rigidbody b, ref RigidbodyConstraints saved, ref bool frozen, GameObject root = null) {
            if (!b) return;
            if (Owns(c, root)) { if (!frozen) { saved = b.constraints; frozen = true; } b.constraints = RigidbodyConstraints.FreezeAll; }
            else if (frozen) { b.constraints = saved; frozen = false; }
        }
        /// <summary>
        /// A Character uses the network's ownership test. A bare object counts as owned only if its
        /// ZNetView is valid and owned here.
        /// </summary>
        private static bool Owns(Character c, GameObject root) { if (c) return CounterHeavyNetwork.Owns(c); var z = root ? root.GetComponent<ZNetView>() : null; return z && z.IsValid() && z.IsOwner(); }
        /// <summary>
        /// Only the owner moves the body, through the rigidbody when there is one, but rotation is
        /// applied on every client.
        /// </summary>
        private static void Pin(Character c, Rigidbody b, Vector3 at, Quaternion rotation, GameObject root = null) { var t = c ? c.transform : root ? root.transform : null; if (!t) return; if (Owns(c, root)) { if (b) { b.linearVelocity = Vector3.zero; b.position = at; } else t.position = at; } t.rotation = rotation; }
        internal void UpdatePose() {
            if (disposed || !player) return;
            // Hold is reapplied each frame because ownership can change during the counter.
            Hold(player, playerBody, ref playerConstraints, ref playerFrozen); Hold(victim, victimBody, ref victimConstraints, ref victimFrozen, staticRoot); float started = Mathf.Max(0, Time.time - began);
            // Position eases over the first 0.22 s and facing over the first 0.16 s, both with
            // SmoothStep.
            Pin(player, playerBody, Vector3.Lerp(playerStart, playerAnchor, Mathf.SmoothStep(0, 1, Mathf.Clamp01(started / 0.22f))), Quaternion.Slerp(startFacing, facing, Mathf.SmoothStep(0, 1, Mathf.Clamp01(started / 0.16f))));
            Pin(victim, victimBody, victimAnchor, victimFacing, staticRoot); if (victimAnimator) victimAnimator.speed = 0;
            // With contact frames, the clock supplies the time; otherwise real elapsed time is
            // clamped to the duration. The clip is sampled at that time scaled by the timeline
            // speed.
            float localTime = contactFrames ? clock.Sample(started, duration) : Mathf.Clamp(Time.time - began, 0, duration); clip.SetTime(localTime * CounterHeavyTimeline.Speed);
            // The clip fades in over 0.18 s and out over the last 0.25 s. At 2.2 s of 2.3, the
            // weight is min(1, 0.4) = 0.4, which SmoothStep turns into 0.352.
            float weight = Mathf.Min(Mathf.Clamp01(localTime / 0.18f), Mathf.Clamp01((duration - localTime) / 0.25f));
            weight = Mathf.SmoothStep(0, 1, weight); mixer.SetInputWeight(0, 1 - weight); mixer.SetInputWeight(1, weight);
            // SampledTime is what callers compare against hit times.
            graph.Evaluate(Time.deltaTime); SampledTime = localTime;
        }
        /// <summary>
        /// Safe to call repeatedly; only the first call does any work.
        /// </summary>
        public void Dispose() {
            if (disposed) return; disposed = true;
            if (graph.IsValid()) {
                // Each layer's state is read from the graph before it is destroyed and replayed on
                // the animator. The player continues from where the graph left off instead of
                // jumping back.
                var states = new AnimatorStateInfo[animator && native.IsValid() ? animator.layerCount : 0];
                for (int i = 0; i < states.Length; ++i) states[i] = native.GetCurrentAnimatorStateInfo(i);
                graph.Destroy();
                if (animator) for (int i = 0; i < states.Length; ++i) if (states[i].fullPathHash != 0) animator.Play(states[i].fullPathHash, i, states[i].normalizedTime);
            }
            if (animator) animator.applyRootMotion = rootMotion;
            if (victimAnimator) victimAnimator.speed = victimSpeed;
            if (playerBody && playerFrozen) playerBody.constraints = playerConstraints; if (victimBody && victimFrozen) victimBody.constraints = victimConstraints;
            // Collider pairs are restored to their recorded settings, skipping any collider
            // destroyed in the meantime.
            foreach (var pair in collisions) if (pair.Item1 && pair.Item2) Physics.IgnoreCollision(pair.Item1, pair.Item2, pair.Item3);
            collisions.Clear();
        }
    }

    internal static class CounterHeavyTimeline {
        internal const float Speed = 1.478261f;
        internal const float Duration = 2.3f;
        internal const float WhiffDuration = .75f;
        /// <summary>
        /// Hit times in seconds of sampled local time, in ascending order, which the cursor relies
        /// on.
        /// </summary>
        internal static readonly float[] Hits = { .57f, 1.32f, 1.56f, 1.86f };
        /// <summary>
        /// Damage share for each hit, by index; the four values sum to 1.
        /// </summary>
        internal static readonly float[] Weights = { .20f, .20f, .15f, .45f };
    }
    internal sealed class CounterImpactCursor {
        internal int Next { get; private set; }
        /// <summary>
        /// Returns each hit index once, in order, as soon as the sampled time reaches it.
        /// Non-finite times are refused.
        /// </summary>
        internal bool Take(float sampledAnimationTime, out int index) {
            index = -1;
            if (float.IsNaN(sampledAnimationTime) || float.IsInfinity(sampledAnimationTime)) return false;
            if (Next >= CounterHeavyTimeline.Hits.Length || sampledAnimationTime < CounterHeavyTimeline.Hits[Next]) return false;
            // Each call releases at most one index. If time jumps to 1.5 s with Next at 0, calls
            // return 0, then 1, then false, because 1.56 has not been reached.
            index = Next++; return true;
        }
    }
    internal static class CounterParryPolicy {
        /// <summary>
        /// Accepts only positive sequence numbers newer than the last one, with an age between
        /// -0.25 and 2 seconds inclusive. A duplicate or an older sequence is always rejected.
        /// </summary>
        internal static bool Accept(int sequence, int lastSequence, double ageSeconds) {
            return sequence > 0 && sequence > lastSequence && !double.IsNaN(ageSeconds) && !double.IsInfinity(ageSeconds) && ageSeconds >= -0.25 && ageSeconds <= 2.0;
        }
    }
    internal sealed class CounterTarget {
        internal GameObject Root;
        internal Character Character;
        internal IDestructible Destructible;
        internal Component DamageComponent;
        internal ZDOID Id;
        internal bool IsDummy;
        /// <summary>
        /// Alive requires the root and damage component to still exist and any character to be
        /// alive.
        /// </summary>
        internal bool Alive { get { return Root && DamageComponent && (!Character || !Character.IsDead()); } }
        internal bool IsBoss { get { return Character && Character.IsBoss(); } }
        internal Vector3 Position { get { return Root.transform.position; } }
        internal Collider Collider { get { return Root ? Root.GetComponentInChildren<Collider>() : null; } }
        /// <summary>
        /// Without a Character, the center falls back to the collider's bounds center, then to 0.8
        /// above the root.
        /// </summary>
        internal Vector3 Center { get { return !Character ? (Collider ? Collider.bounds.center : Position + Vector3.up * .8f) : Character.GetCenterPoint(); } }
        internal void Damage(HitData hit) { Destructible.Damage(hit); }
        /// <summary>
        /// Resolves from the nearest networked parent. Players are never targets and bosses always
        /// are. Any other object needs a destructible component and must be a character or a dummy.
        /// </summary>
        internal static CounterTarget Resolve(GameObject candidate) {
            if (!candidate) return null;
            var z = candidate.GetComponentInParent<ZNetView>(); if (!z || !z.IsValid()) return null;
            var root = z.gameObject; var character = root.GetComponent<Character>();
            if (character && (character.IsPlayer() || character.IsBoss())) {
                if (!character.IsBoss()) return null;
                return new CounterTarget{Root=root, Character=character, Destructible=character, DamageComponent=character, Id=z.GetZDO().m_uid};
            }
            // The destructible is looked up on the root first, then among its children.
            var damage = (root.GetComponent<IDestructible>() ?? root.GetComponentInChildren<IDestructible>()) as Component;
            if (!damage) return null;
            // An object counts as a dummy if it has the training-dummy faction or matches
            // CounterDummyIdentity by name.
            var dummy = character && character.GetFaction() == Character.Faction.TrainingDummy;
            dummy |= CounterDummyIdentity.Matches(root.name, damage.GetType().Name);
            if (!character && !dummy) return null;
            return new CounterTarget{Root=root, Character=character, Destructible=(IDestructible)damage, DamageComponent=damage, Id=z.GetZDO().m_uid, IsDummy=dummy};
        }
    }
}
