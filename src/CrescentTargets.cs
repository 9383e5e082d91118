/*
 * Finds and filters enemies for the crescent wave. Eligible admits living, non-player, untamed
 * enemies of the player, and admits dummies only in practice mode. Choose scans characters near
 * the origin, plus every physics collider in practice mode, and keeps the lowest-scoring eligible
 * target that is in range and in clear line of sight. NetworkDummy classifies a ZDO's prefab as a
 * training dummy without needing a spawned instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MixKickingFightingStyle;

internal static class CrescentTargets
{
    private static Collider[] Buffer = new Collider[128];
    private static readonly HashSet<ZDOID> Seen = [];
    internal static CounterTarget Find(ZDOID id) => CounterTarget.Resolve(ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null);

    internal static bool Eligible(Player p, CounterTarget t, bool practice)
    {
        if (t?.Alive != true) return false;
        if (t.IsDummy) return practice;
        Character c = t.Character;
        return c && !c.IsPlayer() && !c.IsTamed() && p && BaseAI.IsEnemy(p, c);
    }

    internal static CounterTarget Choose(Player p, Vector3 origin, float range, bool aim, bool practice)
    {
        if (!p) return null;
        CounterTarget best = null;
        float score = float.MaxValue;
        Seen.Clear();
        Vector3 look = p.GetLookDir();
        if (look.sqrMagnitude < .0001f) look = p.transform.forward;
        look.Normalize();
        Vector3 flat = new(look.x, 0, look.z);
        if (flat.sqrMagnitude < .001f) flat = p.transform.forward;
        flat.Normalize();
        Transform cam = aim && GameCamera.instance ? GameCamera.instance.transform : null;
        Vector3 sightOrigin = cam ? cam.position : origin;
        void Consider(CounterTarget x)
        {
            // Seen drops repeats, since a target can come from both scans or from several of its
            // colliders.
            if (x == null || !Seen.Add(x.Id) || !Eligible(p, x, practice)) return;
            Vector3 d = x.Center - origin;
            float distance = d.magnitude;
            if (distance > range || distance < .05f || CrescentWave.Blocked(origin, x.Center, x.Root)) return;
            Vector3 flatD = new(d.x, 0, d.z);
            float facing = flatD.sqrMagnitude > .01f ? Vector3.Dot(flat, flatD.normalized) : 1;
            if (aim && facing < .35f) return;
            Vector3 ray = x.Center - sightOrigin;
            float alignment = ray.sqrMagnitude > .001f ? Vector3.Dot(look, ray.normalized) : 1;
            // With aim, closeness to the look ray dominates. For range 10, a target 5 m away at
            // alignment 0.9 scores 0.1*10+0.6=1.6, while one 8 m away dead ahead scores 0.96 and
            // wins. Without aim the plain distance decides.
            float value = aim ? (1f - alignment) * range + distance * .12f : distance;
            // Scores within 0.001 of each other go to the root name that sorts first ordinally, so
            // the result does not depend on scan order.
            if (value < score - .001f || Mathf.Abs(value - score) <= .001f && best != null &&
                string.CompareOrdinal(x.Root.name, best.Root.name) < 0) { best = x; score = value; }
        }
        List<Character> all = Character.GetAllCharacters();
        if (all != null) foreach (Character c in all) if (c && (c.GetCenterPoint() - origin).sqrMagnitude <= range * range) Consider(CounterTarget.Resolve(c.gameObject));
        if (practice)
        {
            int n;
            // The shared buffer doubles while an overlap fills it completely, up to 4096 slots, so
            // colliders are not dropped. It stays enlarged for later calls.
            while ((n = Physics.OverlapSphereNonAlloc(origin, range, Buffer, ~0, QueryTriggerInteraction.Ignore)) >= Buffer.Length && Buffer.Length < 4096)
                Buffer = new Collider[Buffer.Length * 2];
            // Clearing the used slots drops collider references held by the static buffer.
            try { for (int i = 0; i < n; i++) { Collider c = Buffer[i]; if (c) Consider(CounterTarget.Resolve(c.gameObject)); } }
            finally { Array.Clear(Buffer, 0, n); }
        }
        Seen.Clear(); return best;
    }

    internal static bool NetworkDummy(ZDO z)
    {
        if (z == null || !ZNetScene.instance) return false;
        GameObject go = ZNetScene.instance.GetPrefab(z.GetPrefab());
        if (!go) return false;
        Character c = go.GetComponent<Character>();
        // Bosses and players are never dummies. Otherwise the training-dummy faction or
        // CounterDummyIdentity's name and destructible-type check decides.
        if (c && (c.IsBoss() || c.IsPlayer())) return false;
        return c && c.GetFaction() == Character.Faction.TrainingDummy ||
               CounterDummyIdentity.Matches(go.name, go.GetComponentInChildren<IDestructible>()?.GetType().Name);
    }
}
