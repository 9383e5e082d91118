/*
 * A projectile-like wave that flies from the session origin to its target and stays on it after
 * arrival. On the owning client only, it deals an initial hit on arrival and then periodic area
 * damage scheduled by CrescentTicks and scaled per target by CrescentDamageLedger. Each hit is
 * built from the session weapon, passed through the game's own Attack damage modification and the
 * player's status effects, and sent through CrescentNetwork. Update is called each frame and
 * returns false when the path is blocked or the linger time is over. Dispose returns the visual to
 * a small shared pool.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace MixKickingFightingStyle;

internal sealed class CrescentWave : IDisposable
{
    /// <summary>
    /// Holds up to eight inactive visuals for reuse across waves. ClearPool destroys them.
    /// </summary>
    private static readonly Stack<GameObject> Pool = [];
    private static readonly Collider[] Hits = new Collider[256];
    private static readonly int Glow = Shader.PropertyToID("_Color");
    /// <summary>
    /// Reflection handles into Attack's private fields and its ModifyDamage method, so that a
    /// throwaway Attack can apply the game's usual weapon damage scaling.
    /// </summary>
    private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackCharacter = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
    private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon = AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
    private static readonly Action<Attack, HitData, float> ModifyDamage = AccessTools.MethodDelegate<Action<Attack, HitData, float>>(AccessTools.Method(
        typeof(Attack), "ModifyDamage"));
    private readonly CrescentSession s;
    private readonly float began;
    private readonly CrescentDamageLedger<ZDOID> ledger = new();
    private readonly CrescentTicks ticks;
    private readonly HashSet<ZDOID> seen = [];
    private readonly MaterialPropertyBlock block = new();
    private GameObject visual;
    private Renderer renderer;
    private Vector3 position, lastTarget;
    private bool arrived, disposed;
    private float visualClock, pauseUntil, flashUntil, nextHitStop;

    internal CrescentWave(CrescentSession session)
    {
        s = session;
        began = Time.time;
        position = s.Origin;
        CounterTarget t = CrescentTargets.Find(s.Target);
        // Without a resolvable target, the wave aims three units ahead of the origin.
        lastTarget = t != null ? t.Center : s.Origin + s.Forward * 3;
        ticks = new CrescentTicks(s.Duration);
        EnsureVisual();
    }

    private void EnsureVisual()
    {
        // Skipped until the assets load. Update calls this every frame, so a late load still shows
        // the visual.
        if (visual || !CrescentAssets.Ready) return;
        while (Pool.Count > 0 && !visual) visual = Pool.Pop();
        if (!visual) visual = UnityEngine.Object.Instantiate(CrescentAssets.Prefab);
        visual.SetActive(true);
        // For example, a radius of 2.5 gives a uniform scale of 2.
        visual.transform.localScale = Vector3.one * (s.Radius / 1.25f);
        renderer = visual.GetComponent<Renderer>();
    }

    internal static bool Blocked(Vector3 from, Vector3 to, GameObject ignore = null)
    {
        if (!Physics.Linecast(from, to, out RaycastHit hit, LayerMask.GetMask(
            "Default", "static_solid", "piece", "terrain"), QueryTriggerInteraction.Ignore)) return false;
        // A hit on the ignored object or any of its children does not block, so the target's own
        // colliders never block the line to it. With no ignore object, any hit blocks.
        return !ignore || !hit.collider.transform.IsChildOf(ignore.transform);
    }

    internal void Extend(float duration) => ticks.Extend(duration);

    internal void Retarget(ZDOID target)
    {
        s.Target = target;
        arrived = false;
        ticks.Retarget();
        CounterTarget t = CrescentTargets.Find(target);
        if (t != null) lastTarget = t.Center;
    }

    internal void HitStop(float duration)
    {
        float now = Time.unscaledTime;
        // Hit stops are throttled to one per 0.12 s of unscaled time. Each one freezes the spin
        // for at most 0.08 s and brightens the glow for 0.05 s.
        if (now < nextHitStop) return;
        nextHitStop = now + .12f;
        pauseUntil = now + Mathf.Clamp(duration, 0, .08f);
        flashUntil = now + .05f;
    }

    internal bool Update()
    {
        if (disposed) return false;
        float now = Time.time, elapsed = now - began;
        // Past Duration the visual hides, any due damage ticks are still dealt to arrived targets,
        // and the wave lingers 0.4 s before Update reports false.
        if (elapsed > s.Duration) { if (visual) visual.SetActive(false); if (arrived && s.Owner) while (ticks.Take(elapsed)) DamageArea(true); return elapsed <= s.Duration + .4f; }
        CounterTarget target = CrescentTargets.Find(s.Target);
        if (target != null && target.Alive) lastTarget = target.Center;
        if (!arrived)
        {
            // Moves at most Speed times the frame time. For example, Speed 20 at 60 fps gives
            // about 0.33 units per frame.
            Vector3 next = Vector3.MoveTowards(position, lastTarget, s.Speed * Time.deltaTime);
            if (Blocked(position, next, target?.Root)) return false;
            position = next;
            Vector3 remaining = position - lastTarget;
            // Arrival means being within 0.2 units (a squared distance of 0.04). The initial hit
            // is dealt once, and only on the owner.
            if (remaining.sqrMagnitude < .04f) { arrived = true; ticks.Arrive(elapsed); if (s.Owner) DamageArea(false); }
        }
        else
        {
            if (Blocked(position, lastTarget, target?.Root)) return false;
            position = lastTarget;
        }
        // During a hit stop the spin clock freezes while elapsed time keeps running.
        if (Time.unscaledTime >= pauseUntil) visualClock += Time.deltaTime;
        EnsureVisual();
        if (visual)
        {
            visual.SetActive(true);
            visual.transform.position = position;
            visual.transform.rotation = Quaternion.Euler(0, visualClock * 1080, 0);
            // Fades in over the first 0.08 s and out over the last 0.2 s. With a Duration of 3,
            // alpha is 0.5 at both 0.04 s and 2.9 s.
            float alpha = Mathf.Min(Mathf.Clamp01(elapsed / .08f), Mathf.Clamp01((s.Duration - elapsed) / .2f));
            float lift = CrescentConfig.Brightness.Value * (Time.unscaledTime < flashUntil ? 1.1f : 1);
            block.SetColor(Glow, new Color(lift, lift, lift, alpha));
            renderer.SetPropertyBlock(block);
        }
        if (arrived && s.Owner) while (ticks.Take(elapsed)) DamageArea(true);
        return true;
    }

    private void DamageArea(bool dot)
    {
        if (!s.Player || s.Player.IsDead() || s.Weapon == null) return;
        seen.Clear();
        int n = Physics.OverlapSphereNonAlloc(position, s.Radius, Hits, ~0, QueryTriggerInteraction.Ignore);
        try
        {
        for (int i = 0; i < n; i++)
        {
            Collider c = Hits[i];
            CounterTarget target = c ? CounterTarget.Resolve(c.gameObject) : null;
            // Practice waves hit only dummies and normal waves hit only non-dummies. Seen keeps a
            // target with several colliders from being hit twice in one pass.
            if (target == null || target.IsDummy != s.Practice || !CrescentTargets.Eligible(s.Player, target, s.Practice) ||
                !seen.Add(target.Id) || Blocked(position, target.Center, target.Root)) continue;
            // After Duration, only targets already in the ledger take the lingering ticks.
            if (Time.time - began > s.Duration && !ledger.Contains(target.Id)) continue;
            float multiplier = ledger.Scale(target.Id, dot, s.Initial, s.Dps);
            if (multiplier <= 0) continue;
            Damage(target, c, multiplier);
        }
        }
        finally { Array.Clear(Hits, 0, n); }
    }

    private void Damage(CounterTarget target, Collider collider, float multiplier)
    {
        // AttackOwner is set so the Feet redirection patches treat this hit as the player's kick.
        // It is restored afterwards, even when an exception is thrown.
        Character previous = FeetSkill.AttackOwner;
        try
        {
            FeetSkill.AttackOwner = s.Player;
            HitData hit = new() { m_damage = s.Weapon.GetDamage(), m_toolTier = (short)s.Weapon.m_shared.m_toolTier,
                m_itemLevel = (short)s.Weapon.m_quality, m_skill = Skills.SkillType.Unarmed,
                m_skillLevel = s.Player.GetSkillLevel(Skills.SkillType.Unarmed), m_skillRaiseAmount = 0,
                m_ranged = true, m_blockable = true, m_dodgeable = true, m_staggerMultiplier = s.Stagger,
                m_pushForce = 0, m_point = target.Center, m_hitCollider = collider, m_dir = (target.Center - position).normalized };
            if (hit.m_dir.sqrMagnitude < .01f) hit.m_dir = s.Forward;
            hit.SetAttacker(s.Player);
            hit.m_damage.Modify(s.Player.GetRandomSkillFactor(Skills.SkillType.Unarmed) * multiplier);
            // A throwaway Attack with a multiplier of 1 lets the game's ModifyDamage apply its
            // normal weapon-based modifiers to this hit.
            Attack ordinaryScaling = new() { m_damageMultiplier = 1f };
            AttackCharacter(ordinaryScaling) = s.Player;
            AttackWeapon(ordinaryScaling) = s.Weapon;
            ModifyDamage(ordinaryScaling, hit, 1f);
            s.Player.GetSEMan().ModifyAttack(Skills.SkillType.Unarmed, ref hit);
            CrescentNetwork.Hit(s, target, hit);
        }
        finally { FeetSkill.AttackOwner = previous; }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // A second Dispose is ignored. The visual is pooled while fewer than eight are stored, and
        // destroyed otherwise.
        if (visual) { visual.SetActive(false); if (Pool.Count < 8) Pool.Push(visual); else UnityEngine.Object.Destroy(visual); visual = null; }
        ledger.Clear(); seen.Clear();
    }

    internal static void ClearPool()
    {
        while (Pool.Count > 0) { GameObject g = Pool.Pop(); if (g) UnityEngine.Object.Destroy(g); }
        Array.Clear(Hits, 0, Hits.Length);
    }
}
