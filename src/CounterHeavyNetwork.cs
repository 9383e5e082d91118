/*
 * Runs a networked counter-kick move: a local parry followed by the enemy's stagger earns a timed
 * charge, the charge lets the local player start a counter on a nearby target, and the server
 * approves, times and ends each counter while every client plays it back. Clients send requests to
 * the server peer over one routed RPC. The server answers over a second RPC, either to one peer
 * (charge grants and rejections) or to everybody (start, heartbeat and end). Sessions, charges,
 * parry claims and parry sequence numbers are kept in static dictionaries keyed by the attacker's
 * ZDOID, and all of them are cleared whenever the routed RPC instance changes. Update must run
 * each frame to register handlers, expire pending requests and validate sessions, and LateUpdate
 * then advances poses and applies damage on the owner's client. Requests from the host's own
 * player are checked against live characters, while start and parry requests from other peers are
 * checked against their network objects in ReceiveRemote.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MixKickingFightingStyle
{
    /// <summary>
    /// Message kinds used in both directions: 0 start, 1 hit report, 2 end, 3 heartbeat, 4 parry
    /// confirmation or charge grant, 5 owner playback started, 6 rejection, 7 practice start
    /// against a dummy.
    /// </summary>
    internal static class CounterHeavyNetwork
    {
        /// <summary>
        /// Both RPC names are registered in Update and must match on every peer for messages to be
        /// delivered.
        /// </summary>
        const string RequestRpc = "MKS_CounterCharge_Request_108f";
        const string StateRpc = "MKS_CounterCharge_State_108f";

        /// <summary>
        /// Active sessions keyed by the attacker's ZDOID. Entries marked Broken stay in the
        /// dictionary until the sweep at the end of Update removes them.
        /// </summary>
        internal static readonly Dictionary<ZDOID, CounterHeavySession> Sessions = new Dictionary<ZDOID, CounterHeavySession>();
        /// <summary>
        /// Per-character charge state. Charge creates entries on demand, and PruneCharges drops
        /// them once the object is gone, or once nothing is retained and no session exists.
        /// </summary>
        static readonly Dictionary<ZDOID, CounterChargeState> Charges = new Dictionary<ZDOID, CounterChargeState>();
        /// <summary>
        /// Server side only: parry claims from the host's own player. Each is turned into a charge
        /// grant or dropped on the next scan, and carries a 2 second expiry.
        /// </summary>
        static readonly Dictionary<ZDOID, CounterParryClaim> Claims = new Dictionary<ZDOID, CounterParryClaim>();
        /// <summary>
        /// Last accepted parry sequence number per attacker, handed to CounterParryPolicy with each
        /// new confirmation.
        /// </summary>
        static readonly Dictionary<ZDOID, int> AcceptedParries = new Dictionary<ZDOID, int>();
        /// <summary>
        /// Snapshot of Sessions so loops can end sessions; EndServer removes dictionary entries,
        /// which would break a direct enumeration.
        /// </summary>
        static readonly List<CounterHeavySession> Scratch = new List<CounterHeavySession>();
        /// <summary>
        /// Shared buffer of keys to delete after a dictionary loop; each user clears it first and
        /// finishes with it before returning.
        /// </summary>
        static readonly List<ZDOID> OldKeys = new List<ZDOID>();
        /// <summary>
        /// Delegates bound by reflection to non-public game members, resolved once when the class
        /// loads; ServerPeer yields the peer ID that every request is addressed to.
        /// </summary>
        static readonly Func<ZRoutedRpc, long> ServerPeer = AccessTools.MethodDelegate<Func<ZRoutedRpc, long>>(
            AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID"));
        static readonly AccessTools.FieldRef<Attack, Humanoid> AttackCharacter =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon =
            AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
        /// <summary>
        /// ModifyDamage and AttackStamina let Damage and Cost reuse the game's own attack scaling
        /// on a synthetic Attack.
        /// </summary>
        static readonly Action<Attack, HitData, float> ModifyDamage =
            AccessTools.MethodDelegate<Action<Attack, HitData, float>>(AccessTools.Method(typeof(Attack), "ModifyDamage"));
        static readonly Func<Attack, float> AttackStamina =
            AccessTools.MethodDelegate<Func<Attack, float>>(AccessTools.Method(typeof(Attack), "GetAttackStamina"));
        /// <summary>
        /// Routed RPC instance the handlers are registered on; a different instance makes Update
        /// clear all state and register again.
        /// </summary>
        static ZRoutedRpc routed;
        static float nextScan;
        /// <summary>
        /// Deadline for the server to answer the local start request; 0 means nothing is pending.
        /// </summary>
        static float pendingUntil;
        /// <summary>
        /// Parry window: parryPlayer and parryVictim are kept until parryUntil while Update waits
        /// for the victim to stagger.
        /// </summary>
        static float parryUntil;
        static Player pendingPlayer, parryPlayer;
        /// <summary>
        /// Charge generation reserved for the pending start. It is sent with the request, and only
        /// a rejection carrying the same generation cancels the reservation.
        /// </summary>
        static int pendingGeneration;
        /// <summary>
        /// Server-side counter, so each charge grant gets a fresh generation number.
        /// </summary>
        static int nextChargeGeneration;
        static Character parryVictim;
        /// <summary>
        /// Server-side session token counter; heartbeats, hits and ends must carry the session's
        /// token to be accepted.
        /// </summary>
        static int nextToken;
        static int nextParrySequence;
        /// <summary>
        /// Set when the player lets go before the server answers; the start reply then releases the
        /// counter at once.
        /// </summary>
        static bool pendingCancel;
        internal static bool Running;

        static bool Server => ZNet.instance && ZNet.instance.IsServer();
        /// <summary>
        /// True only for a character whose network view is valid and owned on this peer.
        /// </summary>
        internal static bool Owns(Character c) { var z = c ? c.GetComponent<ZNetView>() : null; return z && z.IsValid() && z.IsOwner(); }

        static Character Find(ZDOID id)
        {
            // ZDOID.None, a missing scene or an object without a Character all yield null.
            if (id == ZDOID.None) return null;
            GameObject g = ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
            return g ? g.GetComponent<Character>() : null;
        }

        static CounterTarget FindTarget(ZDOID id)
        {
            GameObject g = id != ZDOID.None && ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
            return CounterTarget.Resolve(g);
        }

        /// <summary>
        /// Get-or-create, so calling it adds an entry; LocalReady and Recovering use TryGetValue so
        /// that a read does not create state.
        /// </summary>
        static CounterChargeState Charge(ZDOID id)
        {
            if (!Charges.TryGetValue(id, out CounterChargeState state)) Charges[id] = state = new CounterChargeState();
            return state;
        }

        /// <summary>
        /// Requires the feature to be enabled, the assets loaded and an existing charge that
        /// reports ready now.
        /// </summary>
        internal static bool LocalReady(Player p)
        { return CounterHeavyConfig.Enabled.Value && CounterHeavyAssets.Ready && p && Charges.TryGetValue(p.GetZDOID(), out var s) && s.Ready(Time.time); }
        internal static bool Recovering(Player p)
        { return p && Charges.TryGetValue(p.GetZDOID(), out var s) && s.Recovering(Time.time); }
        /// <summary>
        /// Returns the session where c is the attacker; failing that, the live session that has c
        /// pinned as its victim.
        /// </summary>
        internal static CounterHeavySession For(Character c)
        {
            if (!c) return null;
            ZDOID id = c.GetZDOID();
            if (Sessions.TryGetValue(id, out var s) && !s.Broken) return s;
            return PinnedBy(id);
        }
        /// <summary>
        /// A session stays valid while its lease was refreshed within 2 s. The server also needs
        /// now &lt;= ServerExpires, while clients allow Duration + 1 s from Began. Example: Began
        /// 10, Duration 3 gives a client deadline of 14.
        /// </summary>
        internal static bool Valid(CounterHeavySession s)
        { return Running && s != null && !s.Broken && Time.time - s.Lease <= 2f && (Server ? Time.time <= s.ServerExpires : Time.time - s.Began <= s.Duration + 1f); }
        /// <summary>
        /// True when c is the victim of a valid targeted session.
        /// </summary>
        internal static bool Pinned(Character c) { CounterHeavySession s = For(c); return Valid(s) && s.HasTarget && s.VictimId == c.GetZDOID(); }
        /// <summary>
        /// True when c is the attacker of a valid, targeted, non-practice session.
        /// </summary>
        internal static bool Protected(Character c) { CounterHeavySession s = For(c); return Valid(s) && s.HasTarget && !s.Practice && s.Player == c; }
        /// <summary>
        /// Blocks attacks from a character that is currently pinned by a counter.
        /// </summary>
        internal static bool SuppressAttack(Attack a) { return Pinned(AttackCharacter(a)); }
        internal static void CancelPending(Player p) { if (Pending(p)) pendingCancel = true; }
        internal static bool Pending(Player p) { return pendingPlayer == p && Time.time < pendingUntil; }
        /// <summary>
        /// Clones the secondary attack so the weapon's shared attack is not written to, then
        /// injects the character and weapon the stamina formula reads.
        /// </summary>
        static Attack Context(Player p, ItemDrop.ItemData w)
        {
            Attack a = w.m_shared.m_secondaryAttack.Clone();
            AttackCharacter(a) = p; AttackWeapon(a) = w; return a;
        }
        /// <summary>
        /// A missing right-hand item returns positive infinity, so every stamina comparison against
        /// the cost fails. AttackOwner is swapped in for the calculation and restored in finally
        /// even if it throws.
        /// </summary>
        static float Cost(Player p)
        {
            ItemDrop.ItemData w = KickBootVisuals.GetRightItem(p);
            if (w == null) return float.PositiveInfinity;
            Character old = FeetSkill.AttackOwner;
            try { FeetSkill.AttackOwner = p; return AttackStamina(Context(p, w)); }
            finally { FeetSkill.AttackOwner = old; }
        }
        /// <summary>
        /// Only records the parry. Bosses, players and players without an equipped kick tier are
        /// ignored, and the charge request is sent by Update once the victim staggers within 2 s.
        /// </summary>
        internal static void Parried(Player p, Character v)
        {
            if (!Running || !CounterHeavyConfig.Enabled.Value || !p || !v || v.IsBoss() || v.IsPlayer() || !KickBootVisuals.TryGetEquippedTier(p, out _)) return;
            parryPlayer = p; parryVictim = v; parryUntil = Time.time + 2f;
            Trace("Parry detected; waiting for local stagger confirmation.");
        }

        internal static void Update()
        {
            // A new routed RPC instance makes old tokens and generations meaningless, so all state
            // is discarded before the handlers are registered on the new instance.
            if (ZRoutedRpc.instance != routed)
            {
                Clear();
                if ((routed = ZRoutedRpc.instance) != null)
                {
                    routed.Register<ZPackage>(RequestRpc, ReceiveRequest);
                    routed.Register<ZPackage>(StateRpc, ReceiveState);
                }
            }
            if (routed == null || !ZNet.instance) return;
            float now = Time.time;
            // The start request timed out and no session arrived, so the reserved charge is
            // returned. The For check keeps a charge that the server already turned into a
            // session.
            if (pendingPlayer && pendingUntil > 0f && now > pendingUntil && For(pendingPlayer) == null)
            {
                Charge(pendingPlayer.GetZDOID()).CancelReservation(pendingGeneration); pendingUntil = 0f; pendingCancel = false;
            }
            // The stagger confirms the parry. Kind 4 carries an increasing sequence number, and a
            // victim that is already pinned earns nothing.
            if (parryPlayer && parryVictim && now <= parryUntil && parryVictim.IsStaggering() && !Pinned(parryVictim))
            {
                Send(4, parryPlayer, parryVictim, ++nextParrySequence);
                Trace("Local stagger confirmed; charge request sent.");
                parryPlayer = null; parryVictim = null;
            }
            // Once the window passes, the record is dropped whether or not a stagger was seen.
            if (now > parryUntil)
            {
                if (parryPlayer) Trace("Parry expired without local stagger confirmation.");
                parryPlayer = null; parryVictim = null;
            }
            Player local = Player.m_localPlayer;
            if (local)
            {
                // The local charge is wiped on death, when disabled or with no kick tier; the buff
                // display is synced every frame.
                CounterChargeState localCharge = Charge(local.GetZDOID());
                if (local.IsDead() || !CounterHeavyConfig.Enabled.Value || !KickBootVisuals.TryGetEquippedTier(local, out _)) localCharge.Clear();
                CounterHeavyBuff.Sync(local, localCharge);
                if (CounterHeavyConfig.Enabled.Value && KickBootVisuals.TryGetEquippedTier(local, out _)) CounterHeavyAssets.Request();
            }

            // The scan runs every 50 ms. Only the server turns claims into charges and checks its
            // sessions, while every peer prunes charges.
            if (now >= nextScan)
            {
                nextScan = now + .05f;
                if (Server) { ValidateClaims(now); ServerTick(now); }
                PruneCharges(now);
            }

            // The loop works on a snapshot because EndServer removes sessions from the dictionary.
            Scratch.Clear();
            foreach (KeyValuePair<ZDOID, CounterHeavySession> kv in Sessions) Scratch.Add(kv.Value);
            foreach (CounterHeavySession s in Scratch)
            {
                // Sessions the server runs for remote peers have no local Player; ServerTick
                // checks them through network objects instead.
                if (s.RemoteServerSession) continue;
                // The server broadcasts the end of an invalid session, while a client only tears
                // down its own copy.
                if (!Valid(s) || !s.Player || s.Player.IsDead() || (s.HasTarget && (s.Target == null || !s.Target.Alive || s.Target.IsBoss)) || !CounterHeavyConfig.Enabled.Value)
                { if (Server) EndServer(s); else EndLocal(s); continue; }

                if (s.Player == local)
                {
                    // The owner releases on a weapon switch or after moving more than 5 m from the
                    // anchor (25 is 5 squared). Heartbeats every 0.4 s keep the lease well inside
                    // its 2 s limit.
                    if (KickBootVisuals.GetRightItem(s.Player) != s.Weapon || (s.Player.transform.position - s.Anchor).sqrMagnitude > 25f)
                    { Release(s.Player); continue; }
                    if (now >= s.Heartbeat) { s.Heartbeat = now + .4f; Send(3, s.Player, s.Victim, s.Token); }
                }

                // The presentation is built lazily once the assets are loaded. The owner restarts
                // Began at that moment so hit timing matches what is shown, and kind 5 tells the
                // server that playback really began.
                if (s.Presentation == null)
                {
                    CounterHeavyAssets.Request();
                    if (CounterHeavyAssets.Ready)
                    {
                        try
                        {
                            if (s.Player == local)
                            {
                                s.Began = Time.time;
                                s.OwnerStarted = true;
                            }
                            s.Presentation = new CounterHeavyPresentation(s.Player, s.Victim, s.Anchor, s.Forward,
                                s.Began, s.Duration, s.Player == local, s.Target?.Root);
                            if (s.Player == local) Send(5, s.Player, s.Victim, s.Token);
                        }
                        catch (Exception ex) { KickAnimations.Log?.LogWarning("Counter Heavy restored after visual failure: " + ex.Message); if (s.Player == local) Release(s.Player); else EndLocal(s); }
                    }
                }
            }

            // Release and EndLocal only mark sessions Broken; they are removed here, after all
            // loops over Sessions have finished.
            OldKeys.Clear();
            foreach (KeyValuePair<ZDOID, CounterHeavySession> kv in Sessions) if (kv.Value.Broken) OldKeys.Add(kv.Key);
            foreach (ZDOID id in OldKeys) Sessions.Remove(id);
        }

        /// <summary>
        /// Parry sequence numbers are forgotten once the attacker's network object is gone. Charges
        /// also go when they have nothing to retain and no session uses them.
        /// </summary>
        static void PruneCharges(float now)
        {
            OldKeys.Clear();
            foreach (KeyValuePair<ZDOID, int> kv in AcceptedParries) if (!Exists(kv.Key)) OldKeys.Add(kv.Key);
            foreach (ZDOID id in OldKeys) AcceptedParries.Remove(id);
            OldKeys.Clear();
            foreach (KeyValuePair<ZDOID, CounterChargeState> kv in Charges)
                if (!Exists(kv.Key) || (!kv.Value.Retain(now) && !Sessions.ContainsKey(kv.Key))) OldKeys.Add(kv.Key);
            foreach (ZDOID id in OldKeys) Charges.Remove(id);
        }

        static void Trace(string message) { KickAnimations.Log?.LogInfo("[CounterNet] " + message); }
        /// <summary>
        /// Each claim lasts one scan. It is dropped when expired, invalid or aimed at an already
        /// pinned victim. Otherwise it grants a charge with a new generation, sent as kind 4 to the
        /// claiming peer, and is then removed.
        /// </summary>
        static void ValidateClaims(float now)
        {
            OldKeys.Clear();
            foreach (KeyValuePair<ZDOID, CounterParryClaim> kv in Claims)
            {
                CounterParryClaim c = kv.Value;
                if (now > c.Expires || !c.Player || !c.Victim || c.Player.IsDead() || c.Victim.IsDead() || c.Victim.IsBoss() || !CounterHeavyConfig.Enabled.Value || !KickBootVisuals.TryGetEquippedTier(c.Player, out _)) { OldKeys.Add(kv.Key); continue; }
                if (Pinned(c.Victim)) { OldKeys.Add(kv.Key); continue; }
                Charge(kv.Key).Grant(now, CounterHeavyConfig.Duration.Value, CounterHeavyConfig.Infinite.Value, ++nextChargeGeneration);
                SendCharge(c.Peer, c.Player);
                Trace("Charge granted; generation=" + Charge(kv.Key).Generation);
                OldKeys.Add(kv.Key);
            }
            foreach (ZDOID id in OldKeys) Claims.Remove(id);
        }

        /// <summary>
        /// Runs after animation. Poses update for all sessions, but only the owner's client turns
        /// timeline samples into damage and hit reports.
        /// </summary>
        internal static void LateUpdate()
        {
            Scratch.Clear();
            foreach (KeyValuePair<ZDOID, CounterHeavySession> kv in Sessions) Scratch.Add(kv.Value);
            foreach (CounterHeavySession s in Scratch)
            {
                try
                {
                    if (s.Broken || s.Presentation == null) continue;
                    s.Presentation.UpdatePose();
                    if (s.Player != Player.m_localPlayer) continue;
                    // Take yields each impact index whose time SampledTime has reached, so one
                    // long frame can apply several hits. Each hit that lands is reported with its
                    // sample time in the stamina slot.
                    if (s.HasTarget) while (s.Impacts.Take(s.Presentation.SampledTime, out int hit))
                        if (Damage(s, hit)) { s.Contacts++; Send(1, s.Player, s.Victim, s.Token, s.Presentation.SampledTime, hit); }
                    // Reaching the end of the timeline releases the counter normally.
                    if (s.Presentation.SampledTime >= s.Duration) Release(s.Player);
                }
                catch (Exception ex) { KickAnimations.Log?.LogWarning("Counter Heavy pose stopped: " + ex.Message); if (s.Player == Player.m_localPlayer) Release(s.Player); else EndLocal(s); }
            }
        }

        /// <summary>
        /// Decides whether p can counter target: alive, not already in a session, a hostile untamed
        /// enemy unless it is a dummy, close, in front and in line of sight.
        /// </summary>
        static bool InReach(Player p, CounterTarget target)
        {
            if (!p || target == null || !target.Alive || p.IsDead()) return false;
            Character victim = target.Character;
            if (victim && For(victim) != null) return false;
            if (!target.IsDummy)
            {
                if (!victim || victim.IsTamed() || !BaseAI.IsEnemy(p, victim)) return false;
            }
            // Characters are measured foot to foot and must be within 1 m vertically; dummies are
            // measured centre to centre.
            Vector3 toTarget = (victim ? target.Position : target.Center) - (victim ? p.transform.position : p.GetCenterPoint());
            // 6.25 is 2.5 m squared. A dot product of at least 0.4 keeps the target within about
            // 66 degrees of facing.
            if (toTarget.sqrMagnitude > 6.25f || (victim && Mathf.Abs(toTarget.y) > 1f) || Vector3.Dot(p.transform.forward, toTarget.normalized) < .4f) return false;
            Vector3 start = p.GetCenterPoint(), end = target.Center;
            // Line of sight counts as blocked only when the first hit collider belongs to neither
            // the target root nor its children.
            if (Physics.Linecast(start, end, out RaycastHit hit, LayerMask.GetMask("Default", "static_solid", "piece", "terrain"), QueryTriggerInteraction.Ignore) &&
                !hit.collider.transform.IsChildOf(target.Root.transform) && hit.collider.gameObject != target.Root) return false;
            return true;
        }

        internal static bool TryStart(Player p)
        {
            // Gating: local player, not recovering, kick tier equipped, not attacking or
            // staggered, and enough stamina for Cost.
            if (!CounterHeavyConfig.Enabled.Value || !p || p != Player.m_localPlayer || Recovering(p) || !KickBootVisuals.TryGetEquippedTier(p, out _) || p.InAttack() || p.IsStaggering() || p.GetStamina() < Cost(p)) return false;
            KickCombatDriver driver = KickCombatDriver.Local(p);
            if (driver != null && (driver.Committed || driver.Recovery || driver.WindupLocked)) return false;
            CounterHeavyAssets.Request();
            if (!CounterHeavyAssets.Ready || routed == null) return false;
            // Picks the closest valid candidate inside a 3.5 m sphere; seen skips targets that own
            // several colliders.
            CounterTarget target = null; float best = float.MaxValue; var seen = new HashSet<ZDOID>();
            foreach (Collider col in Physics.OverlapSphere(p.GetCenterPoint(), 3.5f, ~0, QueryTriggerInteraction.Ignore))
            {
                CounterTarget candidate = CounterTarget.Resolve(col.gameObject);
                if (candidate == null || !seen.Add(candidate.Id) || !InReach(p, candidate)) continue;
                float d = (candidate.Position - p.transform.position).sqrMagnitude;
                if (d < best) { best = d; target = candidate; }
            }
            // A boss as nearest target aborts the start instead of falling back to the next
            // candidate.
            if (target != null && target.IsBoss) return false;
            // Practice against a dummy needs no charge, but a counter with no target at all still
            // needs one.
            bool practice = target != null && target.IsDummy;
            if (!practice && !LocalReady(p)) return false;
            CounterChargeState pending = Charge(p.GetZDOID());
            // Reserve holds the charge until the server confirms it (Confirm) or rejects it
            // (CancelReservation via kind 6 or the pending timeout).
            if (!practice && !pending.Reserve(Time.time)) return false;
            pendingGeneration = pending.Generation;
            // The server has 2 s to answer before Update returns the reservation.
            CounterHeavyBuff.Sync(p, pending); pendingPlayer = p; pendingCancel = false; pendingUntil = Time.time + 2f;
            // Current stamina goes with the request so the server can check it against the cost.
            Send(practice ? 7 : 0, p, target != null ? target.Character : null, 0, p.GetStamina(), -1, target != null ? target.Id : ZDOID.None);
            return true;
        }

        /// <summary>
        /// Ends the local player's counter. With no contact the miss recovery is applied once to
        /// the attacker's charge, kind 2 tells the server, and Update removes the Broken entry
        /// later.
        /// </summary>
        internal static void Release(Player p)
        {
            CounterHeavySession s = For(p); if (s == null) return;
            if (s.Contacts == 0 && !s.RecoveryApplied) { Charge(s.AttackerId).Miss(Time.time); s.RecoveryApplied = true; }
            Send(2, p, s.Victim, s.Token);
            EndLocal(s);
        }
        /// <summary>
        /// Packet layout: kind, attacker, victim, token, stamina or sample time, cost, network
        /// ticks, generation, impact index. The victim is the explicit targetId, else v, else the
        /// session's VictimId when a token is given.
        /// </summary>
        static void Send(int kind, Player p, Character v, int token, float stamina = 0f, int impact = -1, ZDOID targetId = default)
        {
            if (routed == null || !p) return;
            ZPackage pkg = new ZPackage(); pkg.Write(kind); pkg.Write(p.GetZDOID());
            pkg.Write(targetId != ZDOID.None ? targetId : v ? v.GetZDOID() : token != 0 && Sessions.TryGetValue(p.GetZDOID(), out var s) ? s.VictimId : ZDOID.None);
            // Cost and send time go only with starts (0, 7), and send time also with parries (4),
            // so the server can measure how old the request is.
            pkg.Write(token); pkg.Write(stamina); pkg.Write(kind == 0 || kind == 7 ? Cost(p) : 0f); pkg.Write(kind == 0 || kind == 7 || kind == 4 ? ZNet.instance.GetTime().Ticks : 0L);
            pkg.Write(kind == 0 || kind == 7 ? pendingGeneration : 0);
            pkg.Write(impact);
            routed.InvokeRoutedRPC(ServerPeer(routed), RequestRpc, pkg);
        }
        /// <summary>
        /// The host's own UID is matched against the local player directly. Any other sender must
        /// be a peer whose character ID equals the claimed ZDOID.
        /// </summary>
        static bool SenderOwns(long sender, ZDOID id)
        {
            if (id == ZDOID.None) return false;
            if (sender == ZNet.GetUID() && Player.m_localPlayer && id == Player.m_localPlayer.GetZDOID()) return true;
            ZNetPeer peer = ZNet.instance.GetPeer(sender); return peer != null && peer.m_characterID == id;
        }
        /// <summary>
        /// Server handler for requests; fields are read in the order Send writes them.
        /// </summary>
        static void ReceiveRequest(long sender, ZPackage pkg)
        {
            if (!Server || !Running) return;
            try
            {
                int kind = pkg.ReadInt(); ZDOID aid = pkg.ReadZDOID(), vid = pkg.ReadZDOID(); int token = pkg.ReadInt();
                float stamina = pkg.ReadSingle(), cost = pkg.ReadSingle(); long ticks = pkg.ReadLong(); int generation = pkg.ReadInt(); int hit = pkg.ReadInt();
                var p = Find(aid) as Player;
                if (!SenderOwns(sender, aid)) { Trace("Request rejected: peer character ID mismatch; sender=" + sender + ", requested=" + aid); return; }
                // Start and parry requests from other peers are validated against network objects
                // in ReceiveRemote. Their hit, end, heartbeat and started messages fall through to
                // the session checks below.
                if (sender != ZNet.GetUID() && (kind == 4 || kind == 0 || kind == 7)) { ReceiveRemote(sender, kind, aid, vid, token, stamina, cost, ticks, generation); return; }
                if (kind == 4) // parry
                {
                    Character v = Find(vid);
                    // Age in seconds between send and receipt by network time; for example
                    // 2,500,000 ticks is 0.25 s.
                    double age = (ZNet.instance.GetTime().Ticks - ticks) / (double)TimeSpan.TicksPerSecond;
                    AcceptedParries.TryGetValue(aid, out int lastParrySequence);
                    if (!CounterParryPolicy.Accept(token, lastParrySequence, age)) { Trace("Parry rejected: stale or duplicate confirmation."); return; }
                    if (!CounterHeavyConfig.Enabled.Value || !v || p.IsDead() || v.IsDead() || v.IsBoss() || v.IsPlayer() || v.IsTamed() || !BaseAI.IsEnemy(p, v))
                    { Trace("Parry rejected: invalid player or enemy."); return; }
                    if (!KickBootVisuals.TryGetEquippedTier(p, out _)) { Trace("Parry rejected: no networked kicking weapon equipped."); return; }
                    // 400 is 20 m squared.
                    if ((p.transform.position - v.transform.position).sqrMagnitude > 400f) { Trace("Parry rejected: enemy too far away."); return; }
                    AcceptedParries[aid] = token;
                    // The claim is turned into a charge on the next scan by ValidateClaims.
                    Claims[aid] = new CounterParryClaim { Player = p, Victim = v, Peer = sender, Expires = Time.time + 2f };
                    return;
                }
                if (kind == 0 || kind == 7) // start request
                {
                    CounterTarget target = FindTarget(vid);
                    Character v = target != null ? target.Character : null;
                    bool practice = kind == 7;
                    CounterChargeState charge = Charge(aid);
                    // Any failed check answers kind 6 with the request's generation, so the client
                    // can free its reservation.
                    if (!CounterHeavyConfig.Enabled.Value || p.IsDead() || For(p) != null || CrescentNetwork.ServerBusy(aid) || charge.Recovering(Time.time) || float.IsNaN(stamina) || float.IsInfinity(stamina) ||
                        !KickBootVisuals.TryGetEquippedTier(p, out _) || (practice && (target == null || !target.IsDummy) || (vid != ZDOID.None && (target == null || target.IsBoss || PinnedBy(vid) != null || !InReach(p, target)))))
                    { SendSimple(sender, 6, aid, generation); return; }
                    ItemDrop.ItemData clientWeapon = KickBootVisuals.GetRightItem(p);
                    // The server recomputes the cost when it can see the weapon, and uses the
                    // client's figure only otherwise.
                    float actualCost = clientWeapon != null ? Cost(p) : cost;
                    // A cost outside 0 to 10000, or stamina below it, is rejected.
                    if (float.IsNaN(actualCost) || float.IsInfinity(actualCost) || actualCost < 0f || actualCost > 10000f || stamina < actualCost) { SendSimple(sender, 6, aid, generation); return; }
                    // Direction is flattened. A target standing almost directly on the player
                    // (under 0.1 m) gives no usable facing and is rejected.
                    Vector3 dir = target != null ? target.Position - p.transform.position : p.transform.forward; dir.y = 0f;
                    if (dir.sqrMagnitude < .01f) { SendSimple(sender, 6, aid, generation); return; }
                    dir.Normalize();
                    double age = (ZNet.instance.GetTime().Ticks - ticks) / (double)TimeSpan.TicksPerSecond;
                    // The charge is checked as of the send time, Time.time minus age, not as of
                    // arrival.
                    if (!practice && !charge.ConsumeAt(Time.time - age, Time.time, generation)) { SendSimple(sender, 6, aid, generation); return; }
                    // ServerExpires starts at 2 s, the time the owner has to report playback with
                    // kind 5 before ServerTick ends the session.
                    var s = new CounterHeavySession { Player = p, Victim = v, Target = target, Practice = practice, AttackerId = aid, VictimId = vid, Peer = sender, Token = ++nextToken,
                        Began = Time.time, Lease = Time.time, Anchor = target != null ? target.Position : p.transform.position, Forward = dir, Weapon = clientWeapon, DamageScale = CounterHeavyConfig.Damage.Value, ChargeGeneration = practice ? 0 : generation, ServerExpires = Time.time + 2f };
                    // The host's stamina is paid here; the broadcast carries no cost in this path.
                    Sessions[aid] = s; p.UseStamina(actualCost); Broadcast(0, s, 0);
                    return;
                }
                // Follow-up messages must match the session's token, sending peer and victim.
                if (!Sessions.TryGetValue(aid, out var session) || session.Token != token || session.Peer != sender || session.VictimId != vid) return;
                if (kind == 5)
                {
                    // The first authenticated response activates the synchronized grace watchdog.
                    if (!session.StartAcknowledged) { session.OwnerStarted = session.StartAcknowledged = true; session.ServerExpires = Time.time + session.Duration + .5f; }
                }
                else if (kind == 1 && session.OwnerStarted && session.HasTarget && hit == session.ServerHit && hit >= 0 && hit < CounterHeavyTimeline.Hits.Length && stamina >= CounterHeavyTimeline.Hits[hit] && stamina <= session.Duration + .05f)
                    session.ServerHit++;
                else if (kind == 2) EndServer(session);
                else if (kind == 3) { session.Lease = Time.time; Broadcast(3, session, 0); }
            }
            catch (Exception ex) { KickAnimations.Log?.LogWarning("Counter Heavy request rejected: " + ex.GetType().Name); }
        }
        /// <summary>
        /// State packet layout shared by all server replies; ReceiveState reads the fields in this
        /// order.
        /// </summary>
        static ZPackage Packet(int kind, ZDOID aid, ZDOID vid, int token, Vector3 anchor, Vector3 forward, int hit, float elapsed, float scale, long expiryTicks = 0L, int generation = 0, float cost = 0f)
        {
            var p = new ZPackage(); p.Write(kind); p.Write(aid); p.Write(vid); p.Write(token); p.Write(anchor); p.Write(forward); p.Write(hit); p.Write(elapsed); p.Write(scale); p.Write(expiryTicks); p.Write(generation); p.Write(cost); return p;
        }
        /// <summary>
        /// Rejection reply carrying only kind, attacker and the generation to cancel.
        /// </summary>
        static void SendSimple(long peer, int kind, ZDOID aid, int generation) { routed.InvokeRoutedRPC(peer, StateRpc, Packet(kind, aid, ZDOID.None, 0, Vector3.zero, Vector3.forward, 0, 0f, 1f, 0L, generation)); }
        static void SendCharge(long peer, Player player) { SendCharge(peer, player.GetZDOID()); }
        /// <summary>
        /// Charge grant: the hit slot carries the infinite flag and the elapsed slot the duration.
        /// Expiry is network time plus duration, e.g. 10 s adds 100,000,000 ticks.
        /// </summary>
        static void SendCharge(long peer, ZDOID aid)
        { routed.InvokeRoutedRPC(peer, StateRpc, Packet(4, aid, ZDOID.None, 0, Vector3.zero, Vector3.forward,
            CounterHeavyConfig.Infinite.Value ? 1 : 0, CounterHeavyConfig.Duration.Value, 1f,
            ZNet.instance.GetTime().Ticks + (long)(CounterHeavyConfig.Duration.Value * TimeSpan.TicksPerSecond), Charge(aid).Generation)); }
        /// <summary>
        /// Sends elapsed time since Began so late receivers line up with the server; the stamina
        /// cost is included only on starts.
        /// </summary>
        static void Broadcast(int kind, CounterHeavySession s, int hit)
        { routed.InvokeRoutedRPC(ZRoutedRpc.Everybody, StateRpc, Packet(kind, s.AttackerId, s.VictimId, s.Token, s.Anchor, s.Forward, hit, Time.time - s.Began, s.DamageScale, 0L, s.ChargeGeneration, kind == 0 ? s.StaminaCost : 0f)); }
        static void ReceiveState(long sender, ZPackage p)
        {
            // Only state sent by the server is accepted; on the server itself that means its own
            // UID.
            if (!Running || sender != (Server ? ZNet.GetUID() : ServerPeer(routed))) return;
            try
            {
                int kind = p.ReadInt(); ZDOID aid = p.ReadZDOID(), vid = p.ReadZDOID(); int token = p.ReadInt(); Vector3 anchor = p.ReadVector3(), fwd = p.ReadVector3(); int hit = p.ReadInt(); float t = p.ReadSingle(), scale = p.ReadSingle();
                long expiryTicks = p.ReadLong(); int generation = p.ReadInt(); float cost = p.ReadSingle();
                if (kind == 4)
                {
                    // With infinite set, the remaining time is the sent duration; otherwise it is
                    // expiry minus current network time. Example: 10 s granted and 0.3 s in
                    // transit leaves 9.7 s.
                    if (Player.m_localPlayer && Player.m_localPlayer.GetZDOID() == aid) { float remaining = hit == 1 ? t : (float)((expiryTicks - ZNet.instance.GetTime().Ticks) / (double)TimeSpan.TicksPerSecond); if (remaining > 0f) { Charge(aid).Grant(Time.time, remaining, hit == 1, generation); Trace("Charge received; remaining=" + remaining.ToString("F2") + "s"); } }
                    return;
                }
                // A rejection only frees the reservation when it matches the pending player and
                // generation, so stale rejections are ignored.
                if (kind == 6) { if (pendingPlayer && pendingPlayer.GetZDOID() == aid && pendingGeneration == generation) { Charge(aid).CancelReservation(generation); pendingUntil = 0f; pendingCancel = false; } return; }
                if (kind == 0)
                {
                    var player = Find(aid) as Player;
                    CounterTarget target = FindTarget(vid);
                    Character victim = target != null ? target.Character : null;
                    if (!player || (vid != ZDOID.None && (target == null || target.IsBoss))) return;
                    // A different token means a new session replaced the old one, so the old
                    // presentation is torn down first.
                    if (Sessions.TryGetValue(aid, out var stale) && stale.Token != token) { EndLocal(stale); Sessions.Remove(aid); }
                    if (!Sessions.TryGetValue(aid, out var s))
                    {
                        // Began is backdated by the server's elapsed time, clamped to the
                        // timeline. Practice is inferred from a dummy target with generation 0.
                        s = new CounterHeavySession { Player = player, Victim = victim, Target = target, Practice = target != null && target.IsDummy && generation == 0,
                            AttackerId = aid, VictimId = vid, Token = token,
                            Began = Time.time - Mathf.Clamp(t, 0f, CounterHeavyTimeline.Duration), Anchor = anchor, Forward = fwd,
                            Weapon = KickBootVisuals.GetRightItem(player), DamageScale = scale, ChargeGeneration = generation };
                        Sessions[aid] = s;
                    }
                    // A remote owner pays stamina once, when the first start with a cost arrives.
                    if (player == Player.m_localPlayer && cost > 0f && !s.OwnerStarted) { player.UseStamina(cost); s.OwnerStarted = true; Trace("Remote counter accepted; stamina charged on owner."); }
                    if (generation != 0) Charge(aid).Confirm(generation);
                    s.Lease = Time.time;
                    // The player let go while waiting, so the counter is released as soon as it
                    // starts.
                    if (player == pendingPlayer && pendingCancel) { pendingUntil = 0f; pendingCancel = false; Release(player); return; }
                    pendingUntil = 0f; CounterHeavyAssets.Request();
                }
                else if (Sessions.TryGetValue(aid, out var s) && s.Token == token)
                {
                    // A negative hit on end means the server counted no hit, so the owner applies
                    // the miss recovery unless it was already applied.
                    if (kind == 2) { if (hit < 0 && !s.RecoveryApplied && s.Player == Player.m_localPlayer) Charge(aid).Miss(Time.time); EndLocal(s); Sessions.Remove(aid); }
                    else if (s.Broken) return;
                    else s.Lease = Time.time;
                }
            }
            catch (Exception ex) { KickAnimations.Log?.LogWarning("Counter Heavy state rejected: " + ex.GetType().Name); }
        }

        /// <summary>
        /// Server watchdog, run every scan.
        /// </summary>
        static void ServerTick(float now)
        {
            Scratch.Clear();
            foreach (KeyValuePair<ZDOID, CounterHeavySession> kv in Sessions) Scratch.Add(kv.Value);
            foreach (CounterHeavySession s in Scratch)
            {
                if (s.RemoteServerSession)
                {
                    // Remote sessions are checked through network objects: peer ownership, health,
                    // boots, distance from the anchor (5 m) and victim health.
                    if (!Valid(s) || !SenderOwns(s.Peer, s.AttackerId) || !RemoteAlive(s.AttackerId) || !NetworkBoots(s.AttackerId) || !CounterHeavyConfig.Enabled.Value || (NetObject(s.AttackerId).GetPosition() - s.Anchor).sqrMagnitude > 25f || (s.HasTarget && !RemoteAlive(s.VictimId))) EndServer(s);
                    continue;
                }
                // Host sessions are checked on live objects, including the ServerExpires deadline
                // set at start and extended by kind 5.
                if (!Valid(s) || !s.Player || s.Player.IsDead() || (s.HasTarget && (s.Target == null || !s.Target.Alive || s.Target.IsBoss)) || !CounterHeavyConfig.Enabled.Value || !KickBootVisuals.TryGetEquippedTier(s.Player, out _) || (s.Player.transform.position - s.Anchor).sqrMagnitude > 25f || now > s.ServerExpires)
                    EndServer(s);
            }
        }
        /// <summary>
        /// No target or zero confirmed hits counts as a miss and applies recovery once. Hit -1 in
        /// the end broadcast lets the owner's client apply the miss too.
        /// </summary>
        static void EndServer(CounterHeavySession s)
        { bool noHit = !s.HasTarget || s.ServerHit == 0; if (noHit && !s.RecoveryApplied) { Charge(s.AttackerId).Miss(Time.time); s.RecoveryApplied = true; } Broadcast(2, s, noHit ? -1 : 0); EndLocal(s); Sessions.Remove(s.AttackerId); }
        /// <summary>
        /// Marks the session Broken and disposes its presentation; removing it from Sessions is
        /// left to the caller or the Update sweep.
        /// </summary>
        static void EndLocal(CounterHeavySession s) { s.Broken = true; if (s.Presentation != null) { s.Presentation.Dispose(); s.Presentation = null; } }

        /// <summary>
        /// Applies one impact of the owner's counter and returns false if the session, target or
        /// weapon no longer qualifies.
        /// </summary>
        static bool Damage(CounterHeavySession s, int index)
        {
            if (!Valid(s) || !s.Player || s.Player.IsDead() || !s.HasTarget || s.Target == null || !s.Target.Alive || s.Target.IsBoss || s.Player != Player.m_localPlayer || KickBootVisuals.GetRightItem(s.Player) != s.Weapon) return false;
            Character old = FeetSkill.AttackOwner;
            try
            {
                FeetSkill.AttackOwner = s.Player;
                ItemDrop.ItemData w = s.Weapon;
                if (!KickBootVisuals.TryGetTier(w, out _)) return false;
                // Builds an unblockable, undodgeable unarmed hit with no push, using the weapon's
                // damage and the secondary attack's stagger.
                HitData data = new HitData { m_damage = w.GetDamage(), m_toolTier = (short)w.m_shared.m_toolTier, m_itemLevel = (short)w.m_quality,
                    m_hitCollider = s.Target.Collider, m_point = s.Target.Center, m_dir = (s.Target.Position - s.Player.transform.position).normalized, m_pushForce = 0f,
                    m_staggerMultiplier = s.Weapon.m_shared.m_secondaryAttack.m_staggerMultiplier, m_skill = Skills.SkillType.Unarmed, m_skillLevel = s.Player.GetSkillLevel(Skills.SkillType.Unarmed), m_blockable = false, m_dodgeable = false };
                data.SetAttacker(s.Player);
                // Example: skill factor 1.0, DamageScale 1.5, weight 0.5 and a damage multiplier
                // of 2 scale the base damage by 1.5.
                data.m_damage.Modify(s.Player.GetRandomSkillFactor(Skills.SkillType.Unarmed) * s.DamageScale * CounterHeavyTimeline.Weights[index] * s.Weapon.m_shared.m_secondaryAttack.m_damageMultiplier);
                // A throwaway Attack with character and weapon set lets the game's ModifyDamage
                // apply its usual weapon scaling.
                var a = new Attack { m_damageMultiplier = 1f, m_attackAnimation = "unarmed_kick", m_attackChainLevels = 0 };
                AttackCharacter(a) = s.Player; AttackWeapon(a) = w; ModifyDamage(a, data, 1f);
                s.Player.GetSEMan().ModifyAttack(Skills.SkillType.Unarmed, ref data);
                s.Target.Damage(data);
                try { w.m_shared.m_hitEffect?.Create(data.m_point, Quaternion.identity, null, 1f, -1, s.Player.GetZDOID()); }
                catch (Exception ex) { KickAnimations.Log?.LogWarning("Counter Heavy impact sound unavailable: " + ex.GetType().Name); }
                // Skill is raised only on the final impact and only outside practice.
                if (!s.Practice && index == CounterHeavyTimeline.Hits.Length - 1) s.Player.RaiseSkill(Skills.SkillType.Unarmed, w.m_shared.m_secondaryAttack.m_raiseSkillAmount);
                // Durability drains once per counter, on the first impact, scaled by the balance
                // setting and floored at 0.
                if (index == 0 && w.m_shared.m_useDurability) w.m_durability = Mathf.Max(0f, w.m_durability - w.m_shared.m_useDurabilityDrain * BalanceConfig.Value(BalanceConfig.DurabilityDrainMultiplier));
            }
            finally { FeetSkill.AttackOwner = old; }
            return true;
        }

        /// <summary>
        /// Discards all sessions, charges, claims and parry state and removes the local buff.
        /// </summary>
        internal static void Clear()
        { foreach (KeyValuePair<ZDOID, CounterHeavySession> kv in Sessions) EndLocal(kv.Value); Sessions.Clear(); Charges.Clear(); Claims.Clear(); AcceptedParries.Clear(); CounterHeavyBuff.Remove(Player.m_localPlayer); pendingPlayer = null; pendingUntil = 0f; pendingCancel = false; parryPlayer = null; parryVictim = null; }

        /// <summary>
        /// Null for ZDOID.None or when no ZDO manager exists.
        /// </summary>
        static ZDO NetObject(ZDOID id) { return id != ZDOID.None && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null; }
        static bool Exists(ZDOID id) { return NetObject(id) != null; }
        // The live session that pins this target; a target already pinned cannot be countered a second time.
        static CounterHeavySession PinnedBy(ZDOID id) { foreach (KeyValuePair<ZDOID, CounterHeavySession> kv in Sessions) if (!kv.Value.Broken && kv.Value.HasTarget && kv.Value.VictimId == id) return kv.Value; return null; }
        /// <summary>
        /// A missing health value defaults to 1, so only a stored health of 0 or less counts as
        /// dead.
        /// </summary>
        static bool RemoteAlive(ZDOID id) { ZDO z = NetObject(id); return z != null && z.GetFloat(ZDOVars.s_health, 1f) > 0f; }
        /// <summary>
        /// The attacker must have a boot item in the right hand according to its network object.
        /// </summary>
        static bool NetworkBoots(ZDOID id) { ZDO z = NetObject(id); return z != null && KickBootVisuals.IsBootHash(z.GetInt(ZDOVars.s_rightItem, 0)); }
        static GameObject NetPrefab(ZDO z) { return z != null && ZNetScene.instance ? ZNetScene.instance.GetPrefab(z.GetPrefab()) : null; }
        /// <summary>
        /// Validates a target from its network object alone. Practice needs a dummy character or a
        /// destructible dummy; a real counter needs a non-player, non-dummy, untamed character
        /// outside the player faction.
        /// </summary>
        static bool RemoteTarget(ZDOID id, bool practice, out ZDO z)
        {
            z = NetObject(id); GameObject p = NetPrefab(z); if (!p || !RemoteAlive(id)) return false;
            Character c = p.GetComponent<Character>();
            if (c) { if (c.IsPlayer() || c.IsBoss()) return false; }
            bool dummy = (c && c.GetFaction() == Character.Faction.TrainingDummy) || CounterDummyIdentity.Matches(p.name, string.Empty);
            if (practice) return dummy && (c || p.GetComponent<IDestructible>() != null || p.GetComponentInChildren<IDestructible>() != null);
            return c && !dummy && !z.GetBool(ZDOVars.s_tamed, false) && c.GetFaction() != Character.Faction.Players;
        }
        /// <summary>
        /// Server checks for another peer's parry or start, based only on network objects.
        /// </summary>
        static void ReceiveRemote(long sender, int kind, ZDOID aid, ZDOID vid, int token, float stamina, float cost, long ticks, int generation)
        {
            ZDO a = NetObject(aid);
            if (!CounterHeavyConfig.Enabled.Value || a == null || !RemoteAlive(aid) || !NetworkBoots(aid))
            { Trace("Remote request rejected: missing/already-dead player ZDO or kicking weapon."); if (kind != 4) SendSimple(sender, 6, aid, generation); return; }
            if (kind == 4)
            {
                double parryAge = (ZNet.instance.GetTime().Ticks - ticks) / (double)TimeSpan.TicksPerSecond;
                AcceptedParries.TryGetValue(aid, out int lastParrySequence);
                // Parry confirmations must pass the sequence and age policy, name a valid enemy
                // and come from within 20 m.
                if (!CounterParryPolicy.Accept(token, lastParrySequence, parryAge) || !RemoteTarget(vid, false, out ZDO t) || (a.GetPosition() - t.GetPosition()).sqrMagnitude > 400f)
                { Trace("Remote Parry rejected: stale/duplicate confirmation or invalid enemy ZDO."); return; }
                AcceptedParries[aid] = token;
                // Remote parries grant the charge immediately instead of going through a claim.
                Charge(aid).Grant(Time.time, CounterHeavyConfig.Duration.Value, CounterHeavyConfig.Infinite.Value, ++nextChargeGeneration); SendCharge(sender, aid);
                Trace("Charge granted from network objects; generation=" + Charge(aid).Generation);
                return;
            }
            bool practice = kind == 7;
            CounterChargeState charge = Charge(aid);
            // An active session, server-side busy state, recovery, or a non-finite or out-of-range
            // stamina or cost rejects the start.
            if (Sessions.ContainsKey(aid) || CrescentNetwork.ServerBusy(aid) || charge.Recovering(Time.time) || float.IsNaN(stamina) || float.IsInfinity(stamina) || float.IsNaN(cost) || float.IsInfinity(cost) || cost < 0f || cost > 10000f || stamina < cost)
            { Trace("Remote counter rejected: active session, recovery or invalid stamina."); SendSimple(sender, 6, aid, generation); return; }
            ZDO v = null;
            // Practice must name a target. A named target must be unpinned, valid and within 3.25
            // m, a little looser than the client's 2.5 m check.
            if ((practice && vid == ZDOID.None) || (vid != ZDOID.None && (PinnedBy(vid) != null || !RemoteTarget(vid, practice, out v) || (a.GetPosition() - v.GetPosition()).sqrMagnitude > 3.25f * 3.25f)))
            { Trace("Remote counter rejected: invalid target or range."); SendSimple(sender, 6, aid, generation); return; }
            // Without a target the direction comes from the network rotation's forward vector.
            Vector3 dir = v != null ? v.GetPosition() - a.GetPosition() : a.GetRotation() * Vector3.forward; dir.y = 0f;
            if (dir.sqrMagnitude < .01f) { SendSimple(sender, 6, aid, generation); return; }
            dir.Normalize();
            double age = (ZNet.instance.GetTime().Ticks - ticks) / (double)TimeSpan.TicksPerSecond;
            if (!practice && !charge.ConsumeAt(Time.time - age, Time.time, generation)) { Trace("Remote counter rejected: expired or invalid charge generation."); SendSimple(sender, 6, aid, generation); return; }
            // Remote sessions hold IDs, not objects, and carry the client's cost so the start
            // broadcast charges stamina on the owner.
            CounterHeavySession session = new CounterHeavySession { RemoteServerSession = true, AttackerId = aid, VictimId = vid, Peer = sender, Token = ++nextToken,
                Began = Time.time, Lease = Time.time, Anchor = v != null ? v.GetPosition() : a.GetPosition(), Forward = dir, Practice = practice, DamageScale = CounterHeavyConfig.Damage.Value,
                ChargeGeneration = practice ? 0 : generation, ServerExpires = Time.time + 2f, StaminaCost = cost };
            Sessions[aid] = session;
            Broadcast(0, session, 0);
            Trace("Remote counter started; waiting for owner playback.");
        }
    }
}
