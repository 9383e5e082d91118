/*
 * Runs a networked charged wave attack through four routed RPC channels: clients send requests to
 * the server peer, the server validates them and broadcasts state packets, and each client turns
 * those packets into local views. The server keeps one charge per actor and at most one live
 * session per actor. Clients keep views keyed by a server-issued token. A hit goes to the owner of
 * the victim's ZDO, which applies the damage and sends the server a receipt; the server then
 * broadcasts hit feedback, kill extensions and retargets. Update must run every frame to bind the
 * handlers and expire server state, and LateUpdate drives the cast and wave views. Clear resets
 * every piece of shared static state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MixKickingFightingStyle
{
    internal static class CrescentNetwork
    {
        /// <summary>
        /// Channel names passed to Register and InvokeRoutedRPC; every peer must use the same
        /// strings, or packets are not delivered to these handlers.
        /// </summary>
        private const string Request = "MKS_Crescent_Request110Flow1";
        private const string State = "MKS_Crescent_State110Flow1";
        private const string Impact = "MKS_Crescent_Impact110Flow1";
        private const string Receipt = "MKS_Crescent_Receipt110Flow1";
        /// <summary>
        /// Server-side charge for each actor ZDOID. Charge creates entries on demand, and Update
        /// removes them once the actor's ZDO is gone or its recorded peer no longer authenticates.
        /// </summary>
        private static readonly Dictionary<ZDOID, CrescentCharge> ServerCharges = new Dictionary<ZDOID, CrescentCharge>();
        /// <summary>
        /// Last peer that sent an authenticated request for each actor. Update's prune step uses it
        /// to check that the charge owner is still bound to that character.
        /// </summary>
        private static readonly Dictionary<ZDOID, long> ActorPeers = new Dictionary<ZDOID, long>();
        /// <summary>
        /// Last accepted dodge token for each actor. It is handed to CounterParryPolicy.Accept as
        /// the previous value, and an absent entry reads as 0.
        /// </summary>
        private static readonly Dictionary<ZDOID, int> DodgeSequences = new Dictionary<ZDOID, int>();
        /// <summary>
        /// Server sessions keyed by actor, so one actor has at most one session; Receive rejects a
        /// new cast while an entry exists.
        /// </summary>
        private static readonly Dictionary<ZDOID, CrescentSession> ServerSessions = new Dictionary<ZDOID, CrescentSession>();
        /// <summary>
        /// Client views keyed by the server's session token rather than by actor, so the views of
        /// every nearby caster coexist here.
        /// </summary>
        private static readonly Dictionary<int, CrescentSession> Views = new Dictionary<int, CrescentSession>();
        /// <summary>
        /// Snapshot and removal lists, so LateUpdate and Update never change a dictionary while
        /// enumerating it.
        /// </summary>
        private static readonly List<CrescentSession> ViewScratch = new List<CrescentSession>();
        private static readonly List<int> OldViews = new List<int>();
        private static readonly List<ZDOID> OldActors = new List<ZDOID>();
        /// <summary>
        /// Reflected delegate for GetServerPeerID. It gives the destination of requests and
        /// receipts, and the only sender ReceiveState accepts on a non-server peer.
        /// </summary>
        private static readonly Func<ZRoutedRpc, long> ServerPeer = AccessTools.MethodDelegate<Func<ZRoutedRpc, long>>(AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID"));
        /// <summary>
        /// The local player's mirror of its server charge. ReceiveState kind 1 overwrites it, and
        /// TryStart reserves it before asking to cast.
        /// </summary>
        internal static readonly CrescentCharge Local = new CrescentCharge();
        private static readonly CrescentInputBuffer Input = new CrescentInputBuffer();
        /// <summary>
        /// The ZRoutedRpc instance the handlers are registered on. Update compares it to
        /// ZRoutedRpc.instance every frame to notice a new session.
        /// </summary>
        private static ZRoutedRpc routed;
        private static float nextScan;
        /// <summary>
        /// Time until which a cast request is waiting for the server's answer; 0 means nothing is
        /// waiting.
        /// </summary>
        private static float pendingUntil;
        private static float lastRoll;
        /// <summary>
        /// Dodge token sent with kind 1. It increases by one per rewarded roll, so the server can
        /// tell new dodges from repeated ones.
        /// </summary>
        private static int sequence;
        /// <summary>
        /// Server-side counters: nextToken names sessions and views, and nextGeneration labels each
        /// granted charge.
        /// </summary>
        private static int nextToken;
        private static int nextGeneration;
        private static bool rollRewarded;
        /// <summary>
        /// Gate checked by every receive handler and by Dodged; while it is false, incoming packets
        /// are dropped.
        /// </summary>
        internal static bool Running;

        /// <summary>
        /// Impact goes to the victim's owner and Receipt goes to the server, so both handlers are
        /// registered on every peer.
        /// </summary>
        private static void RegisterImpacts()
        {
            routed.Register<ZPackage>(Impact, ReceiveImpact);
            routed.Register<ZPackage>(Receipt, ReceiveReceipt);
        }

        /// <summary>
        /// Sends one hit to whichever peer owns the victim's ZDO. HitSerial is pre-incremented, so
        /// the first hit carries 1, which matters because the receiver drops numbers of 0 or less.
        /// The leading header kind 0 is read and discarded on arrival.
        /// </summary>
        internal static void Hit(CrescentSession s, CounterTarget target, HitData hit)
        {
            ZNetView view = target.Root.GetComponent<ZNetView>();
            if (!view || !view.IsValid()) return;
            ZPackage q = Header(0, s.Actor, target.Id, s.Token);
            q.Write(++s.HitSerial);
            hit.Serialize(ref q);
            routed.InvokeRoutedRPC(view.GetZDO().GetOwner(), Impact, q);
        }

        /// <summary>
        /// Reads current health through a fallback chain: Character.GetHealth, then a reflected
        /// parameterless GetHealth returning float, then the ZDO health value (NaN default means
        /// absent), then a float m_health field. It returns NaN when none exists, which makes
        /// ReceiveImpact send no receipt.
        /// </summary>
        private static float Health(CounterTarget target)
        {
            if (target == null || !target.Root) return 0f;
            if (target.Character) return target.Character.GetHealth();
            MethodInfo getHealth = target.DamageComponent.GetType().GetMethod("GetHealth", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
            if (getHealth != null && getHealth.ReturnType == typeof(float)) return (float)getHealth.Invoke(target.DamageComponent, null);
            ZNetView view = target.Root.GetComponent<ZNetView>();
            if (view && view.IsValid())
            {
                float saved = view.GetZDO().GetFloat(ZDOVars.s_health, float.NaN);
                if (!float.IsNaN(saved)) return saved;
            }
            FieldInfo field = AccessTools.Field(target.DamageComponent.GetType(), "m_health");
            return field != null && field.FieldType == typeof(float) ? (float)field.GetValue(target.DamageComponent) : float.NaN;
        }

        /// <summary>
        /// Runs on the victim's owner. The packet must match a launched, unended view with the same
        /// actor, come from the owner of the actor's ZDO, and carry a positive hit number not seen
        /// before. The set is capped at 8192 entries. Example: hit 3 delivered twice fails the
        /// second Add and is dropped.
        /// </summary>
        private static void ReceiveImpact(long sender, ZPackage q)
        {
            if (!Running) return;
            try
            {
                q.ReadInt();
                ZDOID actorId = q.ReadZDOID();
                ZDOID victimId = q.ReadZDOID();
                int token = q.ReadInt();
                int hitNumber = q.ReadInt();
                if (!Views.TryGetValue(token, out CrescentSession s) || s.Actor != actorId || s.Ended
                    || !s.Launched || Net(actorId)?.GetOwner() != sender || hitNumber <= 0
                    || s.AppliedHits.Count >= 8192 || !s.AppliedHits.Add(hitNumber))
                    return;
                CounterTarget target = CrescentTargets.Find(victimId);
                ZNetView view = target?.Root ? target.Root.GetComponent<ZNetView>() : null;
                // Only the owner of the victim applies damage. Practice sessions may hit only
                // dummies, and real sessions only non-dummies.
                if (!view || !view.IsOwner() || target.IsDummy != s.Practice) return;
                // Players and tamed creatures are never damaged by the wave.
                if (target.Character && (target.Character.IsPlayer() || target.Character.IsTamed())) return;
                HitData hit = new HitData();
                hit.Deserialize(ref q);
                // Deserialized hit data must name the session actor as attacker, be flagged ranged
                // and carry positive damage before it is applied.
                if (hit.m_attacker != actorId || !hit.m_ranged || hit.GetTotalDamage() <= 0f) return;
                Vector3 center = target.Center;
                // Damage is measured as the drop in health, not trusted from the packet. Example:
                // before 100, after 73 gives 27. An unreadable health (NaN) or an immune target
                // (0) sends no receipt.
                float before = Health(target);
                target.Damage(hit);
                float after = Health(target);
                float measured = before - after;
                if (float.IsNaN(measured) || float.IsInfinity(measured) || measured <= 0f) return;
                // A kill counts only for a non-dummy target that went from above zero to zero or
                // below in this hit.
                bool lethal = !target.IsDummy && before > 0f && after <= 0f;
                ZPackage o = Header(0, actorId, victimId, token);
                o.Write(hitNumber);
                o.Write(center);
                o.Write(measured);
                o.Write(lethal);
                // The receipt goes to the server, which holds the session and decides feedback and
                // kill credit.
                routed.InvokeRoutedRPC(ServerPeer(routed), Receipt, o);
            }
            catch (Exception e) { KickAnimations.Log?.LogWarning("Crescent impact rejected: " + e.GetType().Name); }
        }

        /// <summary>
        /// Server handler for receipts. The session must exist for the actor, match the token and
        /// be launched. The amount must be finite and positive, the sender must own the victim's
        /// ZDO, and each hit number is counted once, up to 8192 receipts.
        /// </summary>
        private static void ReceiveReceipt(long sender, ZPackage q)
        {
            if (!Server || !Running) return;
            try
            {
                q.ReadInt();
                ZDOID actorId = q.ReadZDOID();
                ZDOID victimId = q.ReadZDOID();
                int token = q.ReadInt();
                int hitNumber = q.ReadInt();
                Vector3 center = q.ReadVector3();
                float amount = q.ReadSingle();
                bool lethal = q.ReadBool();
                if (!ServerSessions.TryGetValue(actorId, out CrescentSession s) || s.Token != token || !s.Launched
                    || hitNumber <= 0 || s.Receipts.Count >= 8192
                    || float.IsNaN(amount) || float.IsInfinity(amount) || amount <= 0f) return;
                ZDO victim = Net(victimId);
                if (victim == null || victim.GetOwner() != sender || !s.Receipts.Add(hitNumber)) return;
                // Kind 9 tells every client to play hit feedback at the victim's recorded center.
                ZPackage feedback = Header(9, actorId, victimId, token);
                feedback.Write(center);
                routed.InvokeRoutedRPC(ZRoutedRpc.Everybody, State, feedback);
                // Only real lethal kills extend the wave; practice sessions and network dummies
                // stop after feedback.
                if (!lethal || s.Practice || CrescentTargets.NetworkDummy(victim)) return;
                // The credited extension is added to both Duration and Expiry, so the server's end
                // time in Update moves with the duration shown to clients.
                float extension = s.Kills.Credit(victimId, CrescentConfig.KillExtension.Value, CrescentConfig.MaxExtension.Value);
                s.Duration += extension; s.Expiry += extension;
                // Killing the current target flags a retarget and stores where it died, which
                // Retarget uses as the centre of its range check.
                if (s.Target == victimId) { s.NeedsRetarget = true; s.LastKilledPosition = center; }
                ZPackage q2 = Header(7, actorId, victimId, token);
                q2.Write(s.Duration);
                q2.Write(center);
                // Tells clients to move only when this kill was the session's current target; the
                // session owner then calls RequestRetarget.
                q2.Write(s.NeedsRetarget && s.Target == victimId);
                routed.InvokeRoutedRPC(ZRoutedRpc.Everybody, State, q2);
            }
            catch (Exception e) { KickAnimations.Log?.LogWarning("Crescent receipt rejected: " + e.GetType().Name); }
        }

        /// <summary>
        /// Handles a kind 8 request. It requires the session's own peer, the matching token and a
        /// pending retarget on a non-practice session. Example: RetargetRange 10 allows a target
        /// within 12 m of the kill, a squared limit of 144. A rejected candidate leaves the flag
        /// set, so a later request can still succeed.
        /// </summary>
        private static void Retarget(long sender, ZDOID aid, ZDOID next, int token)
        {
            if (!ServerSessions.TryGetValue(aid, out CrescentSession s) || s.Peer != sender || s.Token != token || !s.NeedsRetarget || s.Practice) return;
            // An empty target clears the pending flag without changing the target.
            if (next == ZDOID.None) { s.NeedsRetarget = false; return; }
            if (!ValidTarget(next, out ZDO z) || CrescentTargets.NetworkDummy(z)
                || (z.GetPosition() - s.LastKilledPosition).sqrMagnitude > Mathf.Pow(CrescentConfig.RetargetRange.Value + 2f, 2f)) return;
            s.NeedsRetarget = false; s.Target = next;
            ZPackage q = Header(8, aid, next, token);
            routed.InvokeRoutedRPC(ZRoutedRpc.Everybody, State, q);
        }

        /// <summary>
        /// Only the owner asks for a retarget. When no candidate is found it still sends
        /// ZDOID.None, so the server clears its pending flag.
        /// </summary>
        internal static void RequestRetarget(CrescentSession s, Vector3 at)
        {
            if (!s.Owner) return;
            CounterTarget target = CrescentTargets.Choose(s.Player, at, CrescentConfig.RetargetRange.Value, false, false);
            Send(8, s.Actor, target != null ? target.Id : ZDOID.None, s.Token, 0f);
        }

        /// <summary>
        /// Client handling of kinds 9, 7 and 8 for an existing view. The victim argument is the
        /// header's second ZDOID, and the payload is read in the same order the server wrote it.
        /// </summary>
        private static void FeedbackState(int kind, CrescentSession s, ZDOID victim, ZPackage q)
        {
            if (kind == 9)
            {
                Vector3 center = q.ReadVector3();
                CrescentFeedback.Hit(s, center);
                if (s.Owner && !s.Practice) CrescentChase.Mark(victim);
                // Unarmed skill is raised at most once per session, and only for the owner's real
                // sessions, using the weapon's attack raise amount.
                if (s.Owner && !s.Practice && !s.SkillGranted && s.Player && s.Weapon != null)
                {
                    Character prior = FeetSkill.AttackOwner;
                    // AttackOwner is swapped in only for the RaiseSkill call; the finally block
                    // restores the earlier value even if RaiseSkill throws.
                    try { FeetSkill.AttackOwner = s.Player; s.Player.RaiseSkill(Skills.SkillType.Unarmed, s.Weapon.m_shared.m_attack.m_raiseSkillAmount); s.SkillGranted = true; }
                    finally { FeetSkill.AttackOwner = prior; }
                }
                return;
            }
            if (kind == 7)
            {
                float duration = q.ReadSingle();
                Vector3 from = q.ReadVector3();
                bool move = q.ReadBool();
                // Max keeps a packet carrying a smaller duration from shortening a wave that was
                // already extended.
                s.Duration = Mathf.Max(s.Duration, duration);
                if (s.Wave != null) s.Wave.Extend(s.Duration);
                if (move && s.Owner) RequestRetarget(s, from);
            }
            else if (kind == 8)
            {
                s.Target = victim;
                if (s.Wave != null) s.Wave.Retarget(victim);
            }
        }
        private static bool Server { get { return ZNet.instance && ZNet.instance.IsServer(); } }

        /// <summary>
        /// Returns null for ZDOID.None or when ZDOMan does not exist yet, so callers only need a
        /// null check.
        /// </summary>
        private static ZDO Net(ZDOID id)
        {
            return id != ZDOID.None && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        }

        private static Player FindPlayer(ZDOID id)
        {
            GameObject go = ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
            return go ? go.GetComponent<Player>() : null;
        }

        internal static Character FindEnemy(ZDOID id)
        {
            GameObject go = ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
            return go ? go.GetComponent<Character>() : null;
        }

        private static bool Boots(ZDO z) { return z != null && KickBootVisuals.IsBootHash(z.GetInt(ZDOVars.s_rightItem, 0)); }
        /// <summary>
        /// A ZDO with no stored health reads as 1, so it counts as alive; only an explicit value of
        /// zero or less counts as dead.
        /// </summary>
        private static bool Alive(ZDO z) { return z != null && z.GetFloat(ZDOVars.s_health, 1f) > 0f; }

        /// <summary>
        /// Returns the existing charge for the actor, or creates and stores an empty one.
        /// </summary>
        private static CrescentCharge Charge(ZDOID id)
        {
            if (!ServerCharges.TryGetValue(id, out CrescentCharge c))
            {
                c = new CrescentCharge();
                ServerCharges[id] = c;
            }
            return c;
        }

        /// <summary>
        /// The hosting peer is accepted for its own local player by UID. Any other sender must be a
        /// connected peer whose bound character ID equals the actor, and ZDOID.None never passes
        /// that branch.
        /// </summary>
        private static bool Auth(long sender, ZDOID aid)
        {
            if (sender == ZNet.GetUID() && Player.m_localPlayer && Player.m_localPlayer.GetZDOID() == aid) return true;
            var peer = ZNet.instance.GetPeer(sender);
            return peer != null && peer.m_characterID == aid && aid != ZDOID.None;
        }

        private static void Log(string text) { KickAnimations.Log?.LogDebug("[CrescentNet] " + text); }

        /// <summary>
        /// Opens a two-second window in which Dodged may reward the roll once.
        /// </summary>
        internal static void RollStarted() { rollRewarded = false; lastRoll = Time.time; }

        /// <summary>
        /// Rewards at most one dodge per roll. It needs the local player, a running system, the
        /// ability enabled, equipped boots, and a dodge within 2 s of RollStarted.
        /// </summary>
        internal static void Dodged(Player p)
        {
            if (!Running || !CrescentConfig.Enabled.Value || p != Player.m_localPlayer || rollRewarded || Time.time - lastRoll > 2f
                || !KickBootVisuals.TryGetEquippedTier(p, out _)) return;
            rollRewarded = true;
            Send(1, p.GetZDOID(), ZDOID.None, ++sequence, 0f);
        }

        /// <summary>
        /// Request layout is kind, actor, target, token, network-time ticks and stamina, plus the
        /// release point only for kind 3. Receive reads the fields in this order. Nothing is sent
        /// before an RPC instance is bound.
        /// </summary>
        private static void Send(int kind, ZDOID aid, ZDOID target, int token, float stamina, Vector3 releasePoint = default(Vector3))
        {
            if (routed == null) return;
            ZPackage z = new ZPackage();
            z.Write(kind); z.Write(aid); z.Write(target); z.Write(token); z.Write(ZNet.instance.GetTime().Ticks); z.Write(stamina);
            if (kind == 3) z.Write(releasePoint);
            routed.InvokeRoutedRPC(ServerPeer(routed), Request, z);
        }

        /// <summary>
        /// Common prefix for State, Impact and Receipt packets: kind, actor, second ZDOID and
        /// token.
        /// </summary>
        private static ZPackage Header(int kind, ZDOID aid, ZDOID vid, int token)
        {
            ZPackage z = new ZPackage();
            z.Write(kind); z.Write(aid); z.Write(vid); z.Write(token);
            return z;
        }

        /// <summary>
        /// Sends the actor its charge state. The server's local expiry is turned into network-time
        /// ticks so the client can measure it against its own ZNet clock. Example: expiry 3.5 s
        /// ahead becomes now plus 35,000,000 ticks. The token field carries the charge generation.
        /// </summary>
        private static void ChargeState(long peer, ZDOID aid)
        {
            CrescentCharge c = Charge(aid);
            ZPackage z = Header(1, aid, ZDOID.None, c.Generation);
            z.Write(ZNet.instance.GetTime().Ticks + (long)(Math.Max(0d, c.Expires - Time.time) * TimeSpan.TicksPerSecond));
            z.Write((float)Math.Max(0d, c.CooldownUntil - Time.time));
            routed.InvokeRoutedRPC(peer, State, z);
        }

        /// <summary>
        /// Kind 6 names the generation being refused; the client cancels only if that generation is
        /// still its current one.
        /// </summary>
        private static void Reject(long peer, ZDOID aid, int generation)
        {
            routed.InvokeRoutedRPC(peer, State, Header(6, aid, ZDOID.None, generation));
        }

        /// <summary>
        /// Kind 2 carries the full parameter set in the order ReceiveState reads it. Kind 3 adds
        /// the release origin, and kind 4 is the header alone.
        /// </summary>
        private static void Broadcast(int kind, CrescentSession s)
        {
            ZPackage z = Header(kind, s.Actor, s.Target, s.Token);
            if (kind == 2)
            {
                z.Write(s.Origin); z.Write(s.Forward); z.Write(s.CastTime); z.Write(s.Duration); z.Write(s.Initial);
                z.Write(s.Dps); z.Write(s.Radius); z.Write(s.Stagger); z.Write(s.Speed); z.Write(s.Cost); z.Write(s.Cooldown);
                z.Write(s.Generation); z.Write(s.Practice);
            }
            if (kind == 3) z.Write(s.Origin);
            routed.InvokeRoutedRPC(ZRoutedRpc.Everybody, State, z);
        }

        /// <summary>
        /// A valid target has a ZDO with health above zero and is not tamed. Network dummies always
        /// pass; anything else must come from a prefab whose Character is not a player.
        /// </summary>
        private static bool ValidTarget(ZDOID id, out ZDO z)
        {
            z = Net(id);
            if (!Alive(z) || z.GetBool(ZDOVars.s_tamed, false)) return false;
            if (CrescentTargets.NetworkDummy(z)) return true;
            GameObject source = ZNetScene.instance ? ZNetScene.instance.GetPrefab(z.GetPrefab()) : null;
            Character root = source ? source.GetComponent<Character>() : null;
            return root && !root.IsPlayer();
        }

        /// <summary>
        /// Server entry point for every request kind. It authenticates the actor against the sender
        /// and records the sender as that actor's peer before branching on kind.
        /// </summary>
        private static void Receive(long sender, ZPackage q)
        {
            if (!Server || !Running) return;
            try
            {
                int kind = q.ReadInt();
                ZDOID aid = q.ReadZDOID(), vid = q.ReadZDOID();
                int token = q.ReadInt();
                long sent = q.ReadLong();
                float stamina = q.ReadSingle();
                if (!Auth(sender, aid)) { Log("Rejected unbound player ID"); return; }
                ActorPeers[aid] = sender;
                ZDO actor = Net(aid);
                CrescentCharge charge = Charge(aid);
                // Kinds 4 and 5 end only the session with the matching token. A non-practice end
                // also cancels the charge and resends charge state.
                if (kind == 4 || kind == 5)
                {
                    if (ServerSessions.TryGetValue(aid, out CrescentSession end) && end.Token == token)
                    {
                        End(end);
                        if (!end.Practice) { charge.Cancel(); ChargeState(sender, aid); }
                    }
                    return;
                }
                // All other kinds need the feature enabled and a living actor wearing boots, or
                // the request is refused with kind 6.
                if (!CrescentConfig.Enabled.Value || !Alive(actor) || !Boots(actor)) { Reject(sender, aid, token); return; }
                if (kind == 1)
                {
                    DodgeSequences.TryGetValue(aid, out int previous);
                    // Age is how long the request took to arrive, from the client's network-time
                    // stamp to the server's clock.
                    double age = (ZNet.instance.GetTime().Ticks - sent) / (double)TimeSpan.TicksPerSecond;
                    if (!CounterParryPolicy.Accept(token, previous, age)) return;
                    DodgeSequences[aid] = token;
                    // A rewarded dodge always shortens the cooldown. A new charge is granted only
                    // when no session is active, under a new generation.
                    if (charge.ReduceCooldown(Time.time, CrescentConfig.DodgeReduction.Value)) ChargeState(sender, aid);
                    if (ServerSessions.ContainsKey(aid)) return;
                    if (charge.Grant(Time.time, CrescentConfig.ChargeDuration.Value, ++nextGeneration)) ChargeState(sender, aid);
                    return;
                }
                if (kind == 8) { Retarget(sender, aid, vid, token); return; }
                // Kinds 2 and 9 start a session. It is refused when one already exists, a
                // counter-heavy session is running, the target is invalid or beyond Range plus 1 m
                // (Range 8 gives a squared limit of 81), or the reported stamina is not finite or
                // is below the cost.
                if (kind == 2 || kind == 9)
                {
                    bool practice = kind == 9;
                    double age = (ZNet.instance.GetTime().Ticks - sent) / (double)TimeSpan.TicksPerSecond;
                    ZDO victim;
                    if (ServerSessions.ContainsKey(aid) || CounterHeavyNetwork.Sessions.ContainsKey(aid) || !ValidTarget(vid, out victim)
                        || (actor.GetPosition() - victim.GetPosition()).sqrMagnitude > Mathf.Pow(CrescentConfig.Range.Value + 1f, 2f)
                        || float.IsNaN(stamina) || float.IsInfinity(stamina) || stamina < CrescentConfig.Stamina.Value
                        || (practice ? !CrescentTargets.NetworkDummy(victim) : CrescentTargets.NetworkDummy(victim) || !charge.ReserveAt(Time.time - age, Time.time, token)))
                    { Reject(sender, aid, token); return; }
                    // Facing is the flat direction to the victim. Below 0.1 m of separation it
                    // falls back to the actor's rotation.
                    Vector3 forward = victim.GetPosition() - actor.GetPosition(); forward.y = 0f;
                    if (forward.sqrMagnitude < .01f) forward = actor.GetRotation() * Vector3.forward; forward.Normalize();
                    // The session gets a fresh server token, while Generation keeps the client's
                    // charge generation. Expiry allows the full cast plus 2 s before Update ends
                    // an unlaunched session.
                    CrescentSession s = new CrescentSession { Actor = aid, Target = vid, Practice = practice, Peer = sender,
                        Token = ++nextToken, Generation = token, Origin = actor.GetPosition() + Vector3.up, Forward = forward,
                        CastTime = CrescentConfig.CastingTime.Value, Duration = CrescentConfig.Duration.Value,
                        Initial = CrescentConfig.InitialDamage.Value, Dps = CrescentConfig.DamagePerSecond.Value,
                        Radius = CrescentConfig.Radius.Value, Stagger = CrescentConfig.Stagger.Value, Speed = CrescentConfig.Speed.Value,
                        Cost = CrescentConfig.Stamina.Value, Cooldown = CrescentConfig.Cooldown.Value,
                        Began = Time.time, Expiry = Time.time + CrescentTiming.CastDuration(CrescentConfig.CastingTime.Value) + 2f };
                    ServerSessions[aid] = s; Broadcast(2, s); return;
                }
                // Kind 3 launches only the matching unlaunched session.
                if (kind == 3 && ServerSessions.TryGetValue(aid, out CrescentSession managed) && managed.Token == token && !managed.Launched)
                {
                    Vector3 releasePoint = q.ReadVector3();
                    // The release point must be finite, within 4 m of the actor (squared 16) and
                    // no earlier than 0.15 s before the cast time. Example: with CastTime 0.8, a
                    // release at 0.7 s is accepted and one at 0.6 s is ignored without a reject.
                    if (float.IsNaN(releasePoint.sqrMagnitude) || float.IsInfinity(releasePoint.sqrMagnitude)
                        || (releasePoint - actor.GetPosition()).sqrMagnitude > 16f
                        || Time.time - managed.Began < managed.CastTime - .15f) return;
                    managed.Origin = releasePoint; managed.Launched = true;
                    // After launch the session lasts its duration plus 0.75 s, and the cooldown
                    // starts now for real sessions.
                    managed.Expiry = Time.time + managed.Duration + .75f;
                    if (!managed.Practice) charge.Commit(Time.time, managed.Cooldown);
                    Broadcast(3, managed);
                    if (!managed.Practice) ChargeState(sender, aid);
                }
            }
            catch (Exception e) { KickAnimations.Log?.LogWarning("Crescent request rejected: " + e.GetType().Name); }
        }

        /// <summary>
        /// Accepts state only from the server peer, or from this peer itself when it is the host.
        /// </summary>
        private static void ReceiveState(long sender, ZPackage q)
        {
            if (!Running || sender != (Server ? ZNet.GetUID() : ServerPeer(routed))) return;
            try
            {
                int kind = q.ReadInt(); ZDOID aid = q.ReadZDOID(), vid = q.ReadZDOID(); int token = q.ReadInt();
                Player p = Player.m_localPlayer;
                if (kind == 1)
                {
                    long expires = q.ReadLong(); float cooldown = q.ReadSingle();
                    if (p && p.GetZDOID() == aid)
                    {
                        // A positive cooldown is copied as is. Otherwise the cooldown is zeroed
                        // and the charge is granted again for the remaining time. Example: expiry
                        // 20,000,000 ticks ahead gives 2 s.
                        if (cooldown > 0f) Local.Commit(Time.time, cooldown);
                        else
                        {
                            Local.Commit(Time.time, 0d);
                            float remaining = (float)((expires - ZNet.instance.GetTime().Ticks) / (double)TimeSpan.TicksPerSecond);
                            Local.Cancel(); if (remaining > 0f) Local.Grant(Time.time, remaining, token);
                        }
                    }
                    return;
                }
                // Kind 6 clears the waiting request and the local charge, but only when the
                // refused generation is the current one.
                if (kind == 6) { if (p && aid == p.GetZDOID() && Local.Generation == token) { pendingUntil = 0f; Local.Cancel(); } return; }
                // Kind 2 builds a view from the broadcast parameters. A token already present is
                // ignored after the payload has been read.
                if (kind == 2)
                {
                    CrescentSession s = new CrescentSession { Actor = aid, Target = vid, Token = token,
                        Origin = q.ReadVector3(), Forward = q.ReadVector3(), CastTime = q.ReadSingle(), Duration = q.ReadSingle(),
                        Initial = q.ReadSingle(), Dps = q.ReadSingle(), Radius = q.ReadSingle(), Stagger = q.ReadSingle(),
                        Speed = q.ReadSingle(), Cost = q.ReadSingle(), Cooldown = q.ReadSingle(), Generation = q.ReadInt(),
                        Practice = q.ReadBool(), Began = Time.time };
                    if (Views.ContainsKey(token)) return;
                    s.Player = FindPlayer(aid);
                    s.Owner = p && p.GetZDOID() == aid;
                    s.Weapon = s.Owner ? KickBootVisuals.GetRightItem(p) : null;
                    Views[token] = s;
                    CrescentAssets.Request();
                    // The owner spends stamina only once the server accepts, not when the request
                    // is sent.
                    if (s.Owner)
                    {
                        pendingUntil = 0f;
                        p.UseStamina(s.Cost);
                    }
                    return;
                }
                CrescentSession managed;
                // All remaining kinds need an existing view for the same actor.
                if (!Views.TryGetValue(token, out managed) || managed.Actor != aid) return;
                if (kind >= 7) { FeedbackState(kind, managed, vid, q); return; }
                if (kind == 3)
                {
                    Vector3 releasePoint = q.ReadVector3();
                    // Views that have not launched yet adopt the server's origin. The owner
                    // usually launched itself already, so the packet has no effect there.
                    if (!managed.Launched) { managed.Origin = releasePoint; Launch(managed); }
                }
                else if (kind == 4) { Dispose(managed); Views.Remove(token); }
            }
            catch (Exception e) { KickAnimations.Log?.LogWarning("Crescent state rejected: " + e.GetType().Name); }
        }

        /// <summary>
        /// Returns the eye offset of the first view for this player that has an active cast.
        /// </summary>
        internal static bool CameraOffset(Player p, out Vector3 offset)
        {
            foreach (CrescentSession s in Views.Values)
                if (s.Player == p && s.Cast != null) { offset = s.Cast.EyeOffset; return true; }
            offset = Vector3.zero; return false;
        }

        /// <summary>
        /// The server counts the actor as busy until launch, and then until one cast duration has
        /// passed since the session began.
        /// </summary>
        internal static bool ServerBusy(ZDOID id)
        {
            return ServerSessions.TryGetValue(id, out CrescentSession s)
                && (!s.Launched || Time.time - s.Began < CrescentTiming.CastDuration(s.CastTime));
        }

        internal static bool Casting(Player p)
        {
            foreach (CrescentSession s in Views.Values) if (s.Player == p && s.Cast != null) return true;
            return false;
        }

        private static bool OwnWaveActive()
        {
            foreach (CrescentSession s in Views.Values) if (s.Owner && !s.Ended) return true;
            return false;
        }

        internal static bool Pending { get { return Time.time < pendingUntil; } }
        internal static bool InputPending { get { return Input.Pending(Time.unscaledTime); } }

        /// <summary>
        /// Buffers the press, then polls at once; if the cast cannot start now, Update keeps
        /// polling until the buffer is taken or expires.
        /// </summary>
        internal static void RequestCast(Player p)
        {
            if (!p || p != Player.m_localPlayer) return;
            Input.Request(Time.unscaledTime);
            PollInput(p);
        }

        /// <summary>
        /// Does nothing when nothing is buffered. An invalid player or missing boots drops the
        /// buffer. A successful start clears it, and expiry clears it with a message that depends
        /// on whether the charge is ready.
        /// </summary>
        private static void PollInput(Player p)
        {
            if (!Input.Pending(Time.unscaledTime) && !Input.Expired(Time.unscaledTime)) return;
            if (!p || p.IsDead() || !CrescentConfig.Enabled.Value || !KickBootVisuals.TryGetEquippedTier(p, out _)) { Input.Clear(); return; }
            if (Input.Take(Time.unscaledTime) && TryStart(p)) { Input.Clear(); return; }
            if (Input.Expired(Time.unscaledTime))
            {
                Input.Clear();
                p.Message(MessageHud.MessageType.Center, Local.Ready(Time.time) ? "Crescent Dodge: no clear target, or action still recovering" : "Crescent Dodge is not ready");
            }
        }

        /// <summary>
        /// Checks every local gate before sending: player state, stamina, boots, counter-heavy
        /// activity, kick phase, loaded assets and a target in range. Practice casts on dummies
        /// skip the charge reservation.
        /// </summary>
        internal static bool TryStart(Player p)
        {
            if (routed == null || !ZNet.instance || !p || p != Player.m_localPlayer || Pending || OwnWaveActive() || Casting(p)
                || !CrescentConfig.Enabled.Value || p.IsDead() || p.InBed() || p.InCutscene() || p.IsTeleporting() || p.IsAttached()
                || p.InDodge() || p.IsStaggering() || p.InAttack() || p.GetStamina() < CrescentConfig.Stamina.Value
                || !KickBootVisuals.TryGetEquippedTier(p, out _) || CounterHeavyNetwork.Valid(CounterHeavyNetwork.For(p)) || CounterHeavyNetwork.Recovering(p)) return false;
            KickCombatDriver activeKick = KickCombatDriver.Local(p);
            if (activeKick != null && (activeKick.Committed || activeKick.Recovery || activeKick.WindupLocked)) return false;
            CrescentAssets.Request();
            if (!CrescentAssets.Ready) return false;
            CounterTarget target = CrescentTargets.Choose(p, p.GetCenterPoint(), CrescentConfig.Range.Value, true, true);
            if (target == null) return false;
            bool practice = target.IsDummy;
            if (!practice && !Local.Reserve(Time.time)) return false;
            // The request waits at most 2 s; Update cancels the local charge if no answer arrives.
            pendingUntil = Time.time + 2f;
            Send(practice ? 9 : 2, p.GetZDOID(), target.Id, Local.Generation, p.GetStamina());
            return true;
        }

        /// <summary>
        /// Stops the owner's first active cast for this player. An unlaunched cast also ends the
        /// view, tells the server with kind 4 and cancels the local charge, while a launched wave
        /// keeps running.
        /// </summary>
        internal static void CancelCast(Player p)
        {
            foreach (CrescentSession s in Views.Values)
                if (s.Owner && s.Player == p && s.Cast != null)
                {
                    s.Cast.Dispose(); s.Cast = null;
                    if (!s.Launched) { s.Ended = true; Send(4, s.Actor, s.Target, s.Token, 0f); Local.Cancel(); }
                    break;
                }
        }

        /// <summary>
        /// The owner launches from the cast's release point plus 0.1 m forward. It commits the
        /// cooldown locally, reports the origin with kind 3 for the server's 4 m check, and drains
        /// weapon durability scaled by the balance multiplier.
        /// </summary>
        private static void Launch(CrescentSession s)
        {
            if (s.Launched) return;
            if (s.Owner && s.Cast != null) s.Origin = s.Cast.ReleasePoint + s.Forward * .1f;
            s.Launched = true; s.Wave = new CrescentWave(s);
            if (s.Owner)
            {
                if (!s.Practice) Local.Commit(Time.time, s.Cooldown);
                Send(3, s.Actor, s.Target, s.Token, 0f, s.Origin);
                if (s.Weapon != null && s.Weapon.m_shared.m_useDurability)
                    s.Weapon.m_durability = Mathf.Max(0f, s.Weapon.m_durability - s.Weapon.m_shared.m_useDurabilityDrain * BalanceConfig.Value(BalanceConfig.DurabilityDrainMultiplier));
            }
        }

        /// <summary>
        /// When the RPC instance changes, all state is cleared and the handlers are registered on
        /// the new instance.
        /// </summary>
        internal static void Update()
        {
            if (routed != ZRoutedRpc.instance)
            {
                Clear(); routed = ZRoutedRpc.instance;
                if (routed != null) { routed.Register<ZPackage>(Request, Receive); routed.Register<ZPackage>(State, ReceiveState); RegisterImpacts(); }
            }
            if (routed == null || !ZNet.instance) return;
            Player p = Player.m_localPlayer;
            PollInput(p);
            // A waiting request is dropped when the player dies or disappears, or when its 2 s
            // window ends.
            if (Pending && (!p || p.IsDead())) { pendingUntil = 0f; Local.Cancel(); }
            if (pendingUntil > 0f && Time.time > pendingUntil) { pendingUntil = 0f; Local.Cancel(); }
            if (p)
            {
                if (p.IsDead() || !CrescentConfig.Enabled.Value || !KickBootVisuals.TryGetEquippedTier(p, out _)) Local.Clear();
                else CrescentAssets.Request();
                CrescentBuff.Sync(p, Local);
            }
            // Every 0.1 s the server ends sessions that have expired, are disabled, lost
            // authentication, or whose actor died or removed boots, and cancels their charges.
            if (Server && Time.time >= nextScan)
            {
                nextScan = Time.time + .1f; OldActors.Clear();
                foreach (var pair in ServerSessions)
                {
                    CrescentSession s = pair.Value;
                    if (Time.time > s.Expiry || !CrescentConfig.Enabled.Value || !Auth(s.Peer, s.Actor) || !Alive(Net(s.Actor)) || !Boots(Net(s.Actor))) OldActors.Add(pair.Key);
                }
                foreach (ZDOID id in OldActors) { End(ServerSessions[id]); Charge(id).Cancel(); }
                OldActors.Clear();
                // Charges are then pruned once the actor's ZDO is gone or its peer no longer
                // authenticates, together with the dodge and peer records.
                foreach (var pair in ServerCharges)
                {
                    long peer;
                    if (Net(pair.Key) == null || !ActorPeers.TryGetValue(pair.Key, out peer) || !Auth(peer, pair.Key)) OldActors.Add(pair.Key);
                }
                foreach (ZDOID id in OldActors) { ServerCharges.Remove(id); DodgeSequences.Remove(id); ActorPeers.Remove(id); }
            }
        }

        /// <summary>
        /// Steps every view once per frame. It iterates a snapshot and removes finished tokens only
        /// at the end; a token queued twice is simply removed twice.
        /// </summary>
        internal static void LateUpdate()
        {
            OldViews.Clear();
            ViewScratch.Clear();
            foreach (CrescentSession s in Views.Values) ViewScratch.Add(s);
            foreach (CrescentSession s in ViewScratch)
            {
                int token = s.Token;
                if (s.Ended) { OldViews.Add(token); continue; }
                try
                {
                    // Owner views abort when the owner is gone or dead or the equipped right item
                    // changes; the server is told with kind 4.
                    if (!CrescentConfig.Enabled.Value || (s.Owner && (!s.Player || s.Player.IsDead() || KickBootVisuals.GetRightItem(s.Player) != s.Weapon)))
                    {
                        if (s.Owner) Send(4, s.Actor, s.Target, s.Token, 0f);
                        Dispose(s); OldViews.Add(token); continue;
                    }
                    if (!s.Player) s.Player = FindPlayer(s.Actor);
                    // The cast animation starts once the player and assets exist, and Began is
                    // reset so timeouts count from the real start.
                    if (!s.Launched && s.Cast == null && s.Player && CrescentAssets.Ready)
                    {
                        s.Cast = new CrescentCast(s.Player, s.Forward, s.CastTime, 0f); s.Began = Time.time;
                    }
                    if (s.Cast != null)
                    {
                        // A stagger breaks the cast. An unlaunched view ends, and the owner
                        // reports the cancel.
                        if (s.Player && s.Player.IsStaggering())
                        {
                            s.Cast.Dispose(); s.Cast = null;
                            if (!s.Launched) { s.Ended = true; if (s.Owner) Send(4, s.Actor, s.Target, s.Token, 0f); }
                        }
                        else
                        {
                            bool keep = s.Cast.Update();
                            if (s.Owner && s.Cast.Released && !s.Launched) Launch(s);
                            if (!keep) { s.Cast.Dispose(); s.Cast = null; }
                        }
                    }
                    // A finished wave is reported by the owner with kind 5, so the server ends the
                    // session.
                    if (s.Wave != null && !s.Wave.Update())
                    {
                        if (s.Owner) Send(5, s.Actor, s.Target, s.Token, 0f);
                        Dispose(s); OldViews.Add(token);
                    }
                    // An unlaunched view times out after one cast duration plus 2 s.
                    if (!s.Launched && Time.time - s.Began > CrescentTiming.CastDuration(s.CastTime) + 2f)
                    {
                        if (s.Owner) Send(4, s.Actor, s.Target, s.Token, 0f);
                        Dispose(s); OldViews.Add(token);
                    }
                }
                catch (Exception e)
                {
                    KickAnimations.Log?.LogWarning("Crescent stopped safely: " + e.GetType().Name);
                    if (s.Owner) Send(4, s.Actor, s.Target, s.Token, 0f);
                    Dispose(s); OldViews.Add(token);
                }
            }
            foreach (int token in OldViews) Views.Remove(token);
        }

        /// <summary>
        /// Kind 4 is broadcast before the session is removed, so every client disposes its view.
        /// </summary>
        private static void End(CrescentSession s)
        {
            Broadcast(4, s);
            ServerSessions.Remove(s.Actor);
        }

        /// <summary>
        /// Marks the view ended and releases its cast and wave. The references are nulled, so a
        /// second call disposes nothing.
        /// </summary>
        private static void Dispose(CrescentSession s)
        {
            s.Ended = true;
            if (s.Cast != null) s.Cast.Dispose();
            s.Cast = null;
            if (s.Wave != null) s.Wave.Dispose();
            s.Wave = null;
        }

        /// <summary>
        /// Resets client views, all server tables, the local charge, input, and buff, camera,
        /// wave-pool, feedback and chase state. lastRoll is set far enough back that no dodge
        /// reward is possible.
        /// </summary>
        internal static void Clear()
        {
            foreach (CrescentSession s in Views.Values) Dispose(s);
            Views.Clear();
            ViewScratch.Clear();
            ServerSessions.Clear();
            ServerCharges.Clear();
            DodgeSequences.Clear();
            ActorPeers.Clear();
            Local.Reset();
            CrescentBuff.Clear(Player.m_localPlayer);
            pendingUntil = 0f;
            Input.Clear();
            CrescentControls.Reset();
            CrescentCameraState.Clear();
            rollRewarded = false;
            lastRoll = -10f;
            CrescentWave.ClearPool();
            CrescentFeedback.Clear();
            CrescentChase.Clear();
        }
    }
}
