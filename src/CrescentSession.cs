/*
 * Mutable per-cast record shared across the crescent code: network ids of actor and target, hit
 * and receipt bookkeeping, kill budget, tuning numbers, and the live player, weapon, cast and
 * wave.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MixKickingFightingStyle;

internal sealed class CrescentSession
{
    internal ZDOID Actor, Target;
    internal long Peer;
    internal int Token, Generation;
    internal readonly HashSet<int> AppliedHits = [], Receipts = [];
    internal readonly CrescentKillBudget<ZDOID> Kills = new();
    internal bool Launched, Owner, Ended, Practice, NeedsRetarget, SkillGranted;
    internal int HitSerial;
    internal Vector3 LastKilledPosition;
    /// <summary>
    /// Duration, Initial, Dps, Radius, Speed and Stagger drive CrescentWave's flight, lifetime and
    /// damage.
    /// </summary>
    internal float CastTime, Duration, Initial, Dps, Radius, Stagger, Speed, Cost, Cooldown, Began, Expiry;
    internal Vector3 Origin, Forward;
    internal Player Player;
    internal ItemDrop.ItemData Weapon;
    internal CrescentCast Cast;
    internal CrescentWave Wave;
}
