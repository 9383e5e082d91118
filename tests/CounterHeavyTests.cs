/*
 * Covers the Counter Heavy. A parried hit puts a ready status effect on the player, and a
 * secondary attack while it is up starts a session in CounterHeavyNetwork.Sessions, keyed by the
 * player's ZDOID. While the session runs, both rigidbodies are frozen, four weighted hits land on
 * the target, and both are freed when it ends. Other tests cover a whiff with no target, expiry of
 * the charge, practice on a training dummy, and how the host handles start requests sent over the
 * routed RPC by peers.
 */
using System.Collections.Generic;
using HarmonyLib;
using MixKickingFightingStyle;
using UnityEngine;
using Xunit;

namespace Tests;

public class CounterHeavyTests
{
    /// <summary>
    /// This RPC name is what a peer's start request is delivered under in the last test.
    /// </summary>
    const string RequestRpc = "MKS_CounterCharge_Request_108f";
    /// <summary>
    /// Status effects are looked up by the stable hash of their name, so the ready effect is found
    /// through this value.
    /// </summary>
    static readonly int ReadyEffect = "MKS_CounterHeavyReady108".GetStableHashCode();

    /// <summary>The plug-in and a hosting game with the local player wearing Meadows boots (assets loaded).</summary>
    static TestHost Start(out Player player, out ItemDrop.ItemData boots)
    {
        var host = new TestHost().Load().StartGame();
        player = host.SpawnPlayer();
        boots = TestHost.Item("MKS_MeadowsBoots");
        player.EquipItem(boots);
        TestHost.Frames(30);
        return host;
    }

    static Humanoid Creature(TestHost host, Vector3 at)
    {
        var creature = host.Spawn("Greydwarf", at).GetComponent<Humanoid>();
        creature.GetComponent<MonsterAI>().m_minAttackInterval = 1000f; // attacks only when the test says so
        return creature;
    }

    static void Press(Player p, bool secondary = false, bool block = false, bool jump = false, bool attack = false, Vector3 move = default)
        => p.SetControls(move, attack, false, secondary, false, block, false, jump, false, false, false, false);

    /// <summary>A creature in reach whose parried hit has earned the player a charge.</summary>
    static Humanoid Charged(TestHost host, Player player)
    {
        Humanoid creature = Creature(host, new Vector3(0f, 0f, 1.6f));
        TestHost.Frames(2);
        Parry(player, creature);
        TestHost.Frames(10);
        Assert.NotNull(Ready(player));
        return creature;
    }

    /// <summary>The creature's blockable hit lands while the player has just raised the block.</summary>
    static void Parry(Player p, Character creature)
    {
        Press(p, block: true);
        TestHost.Frames(2);
        var hit = new HitData { m_damage = new HitData.DamageTypes { m_slash = 10f }, m_blockable = true, m_dodgeable = true,
            m_dir = (p.transform.position - creature.transform.position).normalized };
        hit.SetAttacker(creature);
        p.Damage(hit);
        Press(p);
    }

    static StatusEffect Ready(Player p) => p.GetSEMan().GetStatusEffect(ReadyEffect);
    /// <summary>
    /// A session flagged Broken counts as no session, the same as a missing entry.
    /// </summary>
    static CounterHeavySession Session(Player p) => CounterHeavyNetwork.Sessions.TryGetValue(p.GetZDOID(), out var s) && !s.Broken ? s : null;
    /// <summary>
    /// Level is weighted by 1000 against the accumulator, so a gain in either shows as a larger
    /// number.
    /// </summary>
    static float FeetExperience(Player p)
    {
        var skill = (Skills.Skill)AccessTools.Method(typeof(Skills), "GetSkill").Invoke(p.GetSkills(), new object[] { FeetSkill.Type });
        return skill.m_level * 1000f + skill.m_accumulator;
    }

    [Fact]
    public void ParryEarnsChargeAndSecondaryPlaysPinnedFourHitCounter()
    {
        using var host = Start(out Player player, out ItemDrop.ItemData boots);
        Humanoid creature = Creature(host, new Vector3(0f, 0f, 1.6f));
        TestHost.Frames(2);

        Parry(player, creature);
        Assert.True(creature.IsStaggering());
        TestHost.Frames(10);
        StatusEffect ready = Ready(player);
        Assert.NotNull(ready);
        Assert.Equal("Counter Heavy", ready.m_name);

        // Wait out the stagger so the creature can queue a hit of its own just before the counter starts.
        TestHost.Seconds(1.2f);
        // The expected heavy damage multiplies total boot damage by the secondary multiplier, the
        // Unarmed skill factor and the config damage. For example, 20 × 2 × 1 × 1.5 gives 60.
        float playerHealth = player.GetHealth(), creatureHealth = creature.GetHealth(), feet = FeetExperience(player);
        float heavy = boots.GetDamage().GetTotalDamage() * boots.m_shared.m_secondaryAttack.m_damageMultiplier
            * player.GetRandomSkillFactor(Skills.SkillType.Unarmed) * CounterHeavyConfig.Damage.Value;
        // The creature starts an attack just before the counter. Its attack interval is then set
        // to 0, so after release its AI can attack again, which the test checks at the end.
        Assert.True(creature.StartAttack(player, false));
        creature.GetComponent<MonsterAI>().m_minAttackInterval = 0f;
        float stamina = player.GetStamina();
        Press(player, secondary: true);
        // Starting the counter costs exactly the secondary attack's stamina and uses up the
        // charge.
        Assert.Equal(boots.m_shared.m_secondaryAttack.m_attackStamina, stamina - player.GetStamina(), 3);
        Assert.Null(Ready(player));

        TestHost.Frames(1);
        CounterHeavySession session = Session(player);
        Assert.NotNull(session);
        Assert.Equal(RigidbodyConstraints.FreezeAll, player.GetComponent<Rigidbody>().constraints);
        Assert.Equal(RigidbodyConstraints.FreezeAll, creature.GetComponent<Rigidbody>().constraints);
        Vector3 pinned = creature.transform.position;

        var drops = new List<(float At, float Damage)>();
        float last = creatureHealth;
        // The loop ends when the session ends, or after 3 s as a guard. Each frame it presses
        // forward and expects no movement, logs every health drop with its time since Began, and
        // expects the creature not to be attacking past 0.7 s.
        while (Session(player) != null && Time.time - session.Began < 3f)
        {
            Press(player, move: Vector3.forward);
            Assert.Equal(Vector3.zero, player.GetMoveDir());
            // With three hits logged, feet experience must still be unchanged, so no training
            // comes from the first three hits.
            if (drops.Count == 3) Assert.Equal(feet, FeetExperience(player));
            TestHost.Frames(1);
            if (creature.GetHealth() < last) { drops.Add((Time.time - session.Began, last - creature.GetHealth())); last = creature.GetHealth(); }
            Assert.False(creature.InAttack() && Time.time - session.Began > 0.7f);
        }
        Assert.Equal(playerHealth, player.GetHealth());
        Assert.Equal(pinned, creature.transform.position);
        Assert.Equal(4, drops.Count);
        // The weights add up to 1. With heavy = 60 the drops would be 12, 12, 9 and 27, landing at
        // the listed times within a window of 1/30 s.
        float[] times = { .57f, 1.32f, 1.56f, 1.86f }, weights = { .20f, .20f, .15f, .45f };
        for (int i = 0; i < 4; i++)
        {
            Assert.InRange(drops[i].At, times[i] - 0.001f, times[i] + 1f / 30f);
            Assert.Equal(weights[i] * heavy, drops[i].Damage, 3);
        }
        Assert.True(FeetExperience(player) > feet);

        // Released: bodies free again and the creature's AI back at work.
        Assert.Null(Session(player));
        Assert.NotEqual(RigidbodyConstraints.FreezeAll, player.GetComponent<Rigidbody>().constraints);
        Assert.NotEqual(RigidbodyConstraints.FreezeAll, creature.GetComponent<Rigidbody>().constraints);
        TestHost.Frames(2);
        Assert.True(creature.InAttack());
    }

    [Fact]
    public void WithNoTargetInReachTheCounterWhiffsAndMissRecoveryBlocksAttacks()
    {
        // Moving the charged creature 8 units behind the player leaves nothing in reach, so the
        // session starts with no target.
        using var host = Start(out Player player, out _);
        Humanoid creature = Charged(host, player);
        creature.transform.position = new Vector3(0f, 0f, -8f);
        TestHost.Seconds(1f);

        Press(player, secondary: true);
        TestHost.Frames(1);
        CounterHeavySession session = Session(player);
        Assert.NotNull(session);
        Assert.False(session.HasTarget);
        while (Session(player) != null) TestHost.Frames(1);
        float released = Time.time;
        // A whiff holds the player for 0.75 s, measured from Began to the frame the session is
        // gone.
        Assert.InRange(released - session.Began, 0.75f, 0.75f + 1f / 30f);

        // Attack pressed every frame: refused until 0.7 s after the whiff ended.
        while (!player.InAttack() && Time.time - released < 2f) { Press(player, attack: true); TestHost.Frames(1); }
        Assert.InRange(Time.time - released, 0.7f, 0.7f + 1f / 30f);
    }

    [Fact]
    public void ChargeExpiresAfterDurationSecondsUnlessInfinite()
    {
        using var host = Start(out Player player, out _);
        // Duration - 0.5 s after the charge is earned it is still there, and half a second later
        // it is gone.
        Humanoid creature = Charged(host, player);
        TestHost.Seconds(CounterHeavyConfig.Duration.Value - 0.5f);
        Assert.NotNull(Ready(player));
        TestHost.Seconds(0.5f);
        Assert.Null(Ready(player));
        Press(player, secondary: true);
        Assert.Null(Session(player));
        Assert.True(player.InAttack()); // the plain heavy attack instead
        TestHost.Seconds(2f);

        // The finally block turns Infinite back off even when an assertion fails.
        CounterHeavyConfig.Infinite.Value = true;
        try
        {
            Parry(player, creature);
            TestHost.Seconds(CounterHeavyConfig.Duration.Value + 2f);
            StatusEffect ready = Ready(player);
            Assert.NotNull(ready);
            // An infinite charge shows ∞ as its icon text instead of a countdown.
            Assert.Equal("∞", ready.GetIconText());
            Press(player, secondary: true);
            Assert.NotNull(Session(player));
        }
        finally { CounterHeavyConfig.Infinite.Value = false; }
    }

    [Fact]
    public void PracticeOnTheDummyNeedsNoChargeAndJumpOrSecondaryReleasesTheCounter()
    {
        using var host = Start(out Player player, out ItemDrop.ItemData boots);
        Character dummy = host.Spawn("TrainingDummy", new Vector3(0f, 0f, 1.6f)).GetComponent<Character>();
        TestHost.Frames(2);
        Assert.Null(Ready(player));
        // The dummy gives a session with no charge earned first. The baselines let the test show
        // that stamina is spent but no feet experience is gained.
        float health = dummy.GetHealth(), stamina = player.GetStamina(), feet = FeetExperience(player);

        Press(player, secondary: true);
        TestHost.Frames(1);
        Assert.True(Session(player)?.Practice);
        Assert.Equal(boots.m_shared.m_secondaryAttack.m_attackStamina, stamina - player.GetStamina(), 3);
        Assert.Equal(RigidbodyConstraints.FreezeAll, player.GetComponent<Rigidbody>().constraints);
        TestHost.Seconds(0.6f);
        Assert.True(dummy.GetHealth() < health);

        // A jump ends the session on the same call. The next frame the player is still on the
        // ground, so the jump did not happen.
        Press(player, jump: true);
        Assert.Null(Session(player));
        Assert.NotEqual(RigidbodyConstraints.FreezeAll, player.GetComponent<Rigidbody>().constraints);
        TestHost.Frames(1);
        Assert.True(player.IsOnGround()); // the jump that released it was swallowed

        Press(player, secondary: true);
        TestHost.Frames(1);
        Assert.NotNull(Session(player));
        Press(player, secondary: true);
        Assert.Null(Session(player));
        TestHost.Seconds(2.5f);
        Assert.Equal(feet, FeetExperience(player)); // practice never trains
    }

    [Fact]
    public void StartRequestFromAPeerWhoseCharacterIsNotTheRequestedOneOrWhoseTargetIsPinnedIsRefused()
    {
        using var host = Start(out Player player, out _);
        Character dummy = host.Spawn("TrainingDummy", new Vector3(0f, 0f, 1.6f)).GetComponent<Character>();
        Player remote = host.Spawn("Player", new Vector3(1f, 0f, 0f)).GetComponent<Player>();
        remote.EquipItem(TestHost.Item("MKS_MeadowsBoots"));
        ZNetPeer peer = ZNet.instance.AddPeer(remote.GetZDOID());
        remote.GetComponent<ZNetView>().GetZDO().SetOwner(peer.m_uid);
        TestHost.Frames(2);
        // The request package writes nine values in a fixed order, with the character ZDOID as the
        // second value and the dummy's ZDOID as the third.
        ZPackage Request(ZDOID character)
        {
            var pkg = new ZPackage();
            pkg.Write(7); pkg.Write(character); pkg.Write(dummy.GetZDOID()); pkg.Write(0); pkg.Write(100f); pkg.Write(15f);
            pkg.Write(ZNet.instance.GetTime().Ticks); pkg.Write(0); pkg.Write(-1);
            return pkg;
        }

        float stamina = player.GetStamina();
        // The peer asks for the local player's character, which it does not own. The request
        // leaves no session, costs no stamina and sends nothing.
        ZRoutedRpc.instance.DeliverFrom(peer.m_uid, RequestRpc, Request(player.GetZDOID()));
        TestHost.Frames(1);
        Assert.Null(Session(player));
        Assert.Equal(stamina, player.GetStamina());
        Assert.Empty(ZRoutedRpc.instance.m_sent);

        // The same request for its own character starts a session flagged RemoteServerSession and
        // broadcasts to everybody.
        ZRoutedRpc.instance.DeliverFrom(peer.m_uid, RequestRpc, Request(remote.GetZDOID()));
        Assert.True(Session(remote)?.RemoteServerSession);
        Assert.Contains(ZRoutedRpc.instance.m_sent, m => m.Target == ZRoutedRpc.Everybody);

        // A second peer's start on the dummy that the first one has pinned is refused.
        Player other = host.Spawn("Player", new Vector3(-1f, 0f, 0f)).GetComponent<Player>();
        other.EquipItem(TestHost.Item("MKS_MeadowsBoots"));
        ZNetPeer otherPeer = ZNet.instance.AddPeer(other.GetZDOID());
        other.GetComponent<ZNetView>().GetZDO().SetOwner(otherPeer.m_uid);
        TestHost.Frames(1);
        // The dummy is already pinned by the first peer's session. The second peer's request is
        // refused with a reply addressed only to that peer.
        ZRoutedRpc.instance.DeliverFrom(otherPeer.m_uid, RequestRpc, Request(other.GetZDOID()));
        Assert.Null(Session(other));
        Assert.Contains(ZRoutedRpc.instance.m_sent, m => m.Target == otherPeer.m_uid);
    }
}
