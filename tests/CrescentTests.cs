/*
 * Covers Crescent Dodge. Taking a hit during the invincible part of a roll makes
 * CrescentNetwork.Local ready. Pressing Block and Secondary together then casts a wave that flies
 * to a creature, deals an initial hit and periodic ticks, and starts a cooldown when it is
 * released. Other tests check line of sight through a wall, a practice cast on a dummy, faster
 * running toward a marked creature, the cooldown cut from dodges, and cancelling the cast.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using MixKickingFightingStyle;
using UnityEngine;
using Xunit;

namespace Tests;

public class CrescentTests
{
    private static readonly int ReadyEffect = "MKS_CrescentReady110".GetStableHashCode();
    private static readonly int CooldownEffect = "MKS_CrescentCooldown110".GetStableHashCode();
    /// <summary>
    /// This is the exact text compared against MessageHud.instance.m_lastMessage when a cast finds
    /// no target.
    /// </summary>
    private const string NoTarget = "Crescent Dodge: no clear target, or action still recovering";

    /// <summary>The game running, the local player in Meadows boots with the Crescent assets loaded.</summary>
    private static Player Start(TestHost host)
    {
        // Ten frames give the Crescent assets time to load after the boots go on, and Ready must
        // hold before any test goes on.
        host.Load().StartGame();
        Player player = host.SpawnPlayer();
        player.EquipItem(TestHost.Item("MKS_MeadowsBoots"));
        TestHost.Frames(10);
        Assert.True(CrescentAssets.Ready);
        return player;
    }

    /// <summary>A creature whose AI is off, so it only stands there.</summary>
    private static Character Spawn(TestHost host, string prefab, float x, float z)
    {
        GameObject go = host.Spawn(prefab, new Vector3(x, 0f, z));
        // The TrainingDummy prefab may have no MonsterAI, so the component is checked before it is
        // disabled.
        if (go.GetComponent<MonsterAI>()) go.GetComponent<MonsterAI>().enabled = false;
        return go.GetComponent<Character>();
    }

    /// <summary>
    /// Secondary and block each fill two slots of SetControls, and every other slot is passed
    /// false.
    /// </summary>
    private static void Controls(Player player, Vector3 move = default, bool secondary = false, bool block = false,
        bool jump = false, bool run = false, bool dodge = false) =>
        player.SetControls(move, false, false, secondary, secondary, block, block, jump, false, run, false, dodge);

    /// <summary>Rolls (forward unless told) and, in the invincible part of the roll, takes the creature's hit.</summary>
    private static void DodgeHit(Player player, Character creature, Vector3 roll = default)
    {
        Controls(player, roll, dodge: true);
        Controls(player);
        TestHost.Frames(3);
        Assert.True(player.IsDodgeInvincible());
        var hit = new HitData { m_dodgeable = true, m_blockable = true, m_dir = -Vector3.forward };
        hit.m_damage.m_slash = 10f;
        hit.SetAttacker(creature);
        float health = player.GetHealth();
        player.Damage(hit);
        Assert.Equal(health, player.GetHealth());
        TestHost.Seconds(0.8f);
    }

    /// <summary>Block and Secondary pressed together for one frame, then both let go.</summary>
    private static void Press(Player player)
    {
        Controls(player, secondary: true, block: true);
        TestHost.Frames(1);
        Controls(player);
    }

    private static bool Ready => CrescentNetwork.Local.Ready(Time.time);

    [Fact]
    public void DodgedHitEarnsChargeThenBlockSecondaryCastsHomingWave()
    {
        using var host = new TestHost();
        Player player = Start(host);
        Character first = Spawn(host, "Greydwarf", 0f, 10f);
        Character second = Spawn(host, "Greydwarf", 4f, 15f);
        // With 7 health the first creature dies within a few ticks, which lets the kill extend the
        // wave.
        first.SetHealth(7f);

        DodgeHit(player, first);
        Assert.True(Ready);
        Assert.Equal("Crescent Dodge", player.GetSEMan().GetStatusEffect(ReadyEffect)?.m_name);

        float stamina = player.GetStamina(), pressed = Time.time;
        Press(player);
        Assert.Equal(stamina - CrescentConfig.Stamina.Value, player.GetStamina(), 3);
        Assert.True(CrescentNetwork.Casting(player));
        Assert.False(Ready);

        var skill = (Skills.Skill)AccessTools.Method(typeof(Skills), "GetSkill").Invoke(player.GetSkills(), new object[] { FeetSkill.Type });
        var hits = new List<(float Time, Character Who, float Amount, float Xp)>();
        var last = new Dictionary<Character, float> { [first] = first.GetHealth(), [second] = second.GetHealth() };
        // Each of 300 frames logs any health drop with its time, target, amount and the feet
        // accumulator at that moment. A destroyed creature compares false to null, so it reads as
        // 0 health.
        for (int frame = 0; frame < 300; frame++)
        {
            TestHost.Frames(1);
            foreach (Character c in new[] { first, second })
            {
                float now = c ? c.GetHealth() : 0f;
                if (now < last[c]) hits.Add((Time.time, c, last[c] - now, skill.m_accumulator));
                last[c] = now;
            }
        }

        // Released at CastingTime: the cooldown starts then and its icon shows.
        float launch = (float)CrescentNetwork.Local.CooldownUntil - CrescentConfig.Cooldown.Value;
        Assert.InRange(launch - pressed, CrescentConfig.CastingTime.Value - 0.05f, CrescentConfig.CastingTime.Value + 0.05f);
        Assert.NotNull(player.GetSEMan().GetStatusEffect(CooldownEffect));
        Assert.Null(player.GetSEMan().GetStatusEffect(ReadyEffect));

        // The first creature: the initial hit on arrival, then ticks every 0.5 s until it dies.
        var onFirst = hits.Where(h => h.Who == first).ToList();
        Assert.True(onFirst.Count >= 3);
        Assert.True(onFirst[0].Time > launch + 0.1f);
        // A tick is half a second of DamagePerSecond, as a share of the initial hit. With 10 per
        // second and an initial hit of 20 the share is 0.25. The last drop is not compared.
        float tickShare = CrescentConfig.DamagePerSecond.Value * 0.5f / CrescentConfig.InitialDamage.Value;
        for (int i = 1; i < onFirst.Count; i++)
        {
            Assert.InRange(onFirst[i].Time - onFirst[i - 1].Time, 0.48f, 0.52f);
            if (i < onFirst.Count - 1) Assert.Equal(onFirst[0].Amount * tickShare, onFirst[i].Amount, 2);
        }
        Assert.True(first.IsDead() || !first);

        // Feet trained once, on the first confirmed hit only.
        Assert.True(hits[0].Xp > 0f);
        Assert.Equal(hits[0].Xp, skill.m_accumulator);

        // The kill lengthened the wave: it went on to the next creature after its first lifetime had run out.
        var onSecond = hits.Where(h => h.Who == second).ToList();
        Assert.NotEmpty(onSecond);
        // The second creature is reached only after Duration has passed since launch, and it takes
        // the same initial hit.
        Assert.True(onSecond[0].Time > launch + CrescentConfig.Duration.Value);
        Assert.Equal(onFirst[0].Amount, onSecond[0].Amount, 2);
    }

    [Fact]
    public void WithoutChargeNothingCastsAndWithoutClearTargetChargeStaysAndWallsStopDamage()
    {
        using var host = new TestHost();
        Player player = Start(host);
        // A thin box on the static_solid layer at x = 0.8 stands between the player at the origin
        // and the creature at x = 1.6.
        var wall = new GameObject("wall") { layer = LayerMask.NameToLayer("static_solid") };
        host.Objects.Add(wall);
        wall.transform.position = new Vector3(0.8f, 1.5f, 6f);
        wall.AddComponent<BoxCollider>().size = new Vector3(0.1f, 3f, 12f);
        Character hidden = Spawn(host, "Greydwarf", 1.6f, 8f);

        float stamina = player.GetStamina();
        // With no charge, Block + Secondary does nothing: no cast, no stamina cost and no message.
        Press(player);
        TestHost.Seconds(0.6f);
        Assert.False(CrescentNetwork.Casting(player));
        Assert.Equal(stamina, player.GetStamina());
        Assert.Equal("", MessageHud.instance.m_lastMessage);

        // Charged, but the only creature stands behind the wall.
        DodgeHit(player, hidden);
        Press(player);
        // The no-target message is not shown at 0.35 s but is shown by 0.45 s. The charge stays
        // ready.
        TestHost.Seconds(0.35f);
        Assert.Equal("", MessageHud.instance.m_lastMessage);
        TestHost.Seconds(0.1f);
        Assert.Equal(NoTarget, MessageHud.instance.m_lastMessage);
        Assert.False(CrescentNetwork.Casting(player));
        Assert.True(Ready);

        // A creature in clear sight is struck; the one behind the wall, within the radius, is not.
        Character open = Spawn(host, "Greydwarf", 0f, 8f);
        Press(player);
        Assert.True(CrescentNetwork.Casting(player));
        TestHost.Seconds(2f);
        Assert.True(open.GetHealth() < 60f);
        // The hidden creature stands within Radius of the struck one, yet its health stays at 60,
        // so the wall blocks the damage.
        Assert.True(Vector3.Distance(hidden.GetCenterPoint(), open.GetCenterPoint()) < CrescentConfig.Radius.Value);
        Assert.Equal(60f, hidden.GetHealth());
    }

    [Fact]
    public void PracticeCastOnDummyHurtsOnlyTheDummyAndKeepsTheCharge()
    {
        using var host = new TestHost();
        Player player = Start(host);
        Character dummy = Spawn(host, "TrainingDummy", 0f, 8f);
        Character creature = Spawn(host, "Greydwarf", 1.2f, 9f);
        DodgeHit(player, creature);

        float stamina = player.GetStamina();
        // The dummy is picked as the target over the nearby greydwarf. The cast costs stamina but
        // starts no cooldown and leaves the charge and its ready effect in place.
        Press(player);
        Assert.True(CrescentNetwork.Casting(player));
        Assert.Equal(stamina - CrescentConfig.Stamina.Value, player.GetStamina(), 3);
        TestHost.Seconds(1.5f);
        Assert.True(dummy.GetHealth() < dummy.GetMaxHealth());
        Assert.Equal(60f, creature.GetHealth());
        Assert.True(Ready);
        Assert.True(CrescentNetwork.Local.CooldownUntil <= Time.time);
        Assert.NotNull(player.GetSEMan().GetStatusEffect(ReadyEffect));
        Assert.Null(player.GetSEMan().GetStatusEffect(CooldownEffect));
    }

    [Fact]
    public void MarkedCreatureSpeedsRunningTowardItAndDodgesShortenTheCooldown()
    {
        using var host = new TestHost();
        Player player = Start(host);
        Character creature = Spawn(host, "Greydwarf", 0f, 10f);
        DodgeHit(player, creature);
        Press(player);
        TestHost.Seconds(1f);
        Assert.False(CrescentNetwork.Casting(player));
        Assert.True(creature.GetHealth() < 60f);

        // Runs for 15 frames in a direction and returns the distance covered. Comparing the two
        // runs gives the speed ratio: with ChaseSpeed 20 it must be 1.2.
        float Run(Vector3 direction)
        {
            Vector3 from = player.transform.position;
            for (int i = 0; i < 15; i++) { Controls(player, direction, run: true); TestHost.Frames(1); }
            Controls(player);
            return Vector3.Distance(from, player.transform.position);
        }
        float toward = Run(Vector3.forward), away = Run(-Vector3.forward);
        Assert.Equal(1f + CrescentConfig.ChaseSpeed.Value / 100f, toward / away, 3);

        double cooldown = CrescentNetwork.Local.CooldownUntil;
        Assert.True(cooldown > Time.time);
        DodgeHit(player, creature, -Vector3.forward);
        // A dodged hit while on cooldown moves CooldownUntil back by exactly DodgeReduction, but
        // the charge stays unready.
        Assert.Equal(cooldown - CrescentConfig.DodgeReduction.Value, CrescentNetwork.Local.CooldownUntil, 3);
        Assert.False(Ready);
    }

    [Fact]
    public void JumpDodgeOrBlockDuringTheCastCancelsItAndGivesTheChargeBack()
    {
        using var host = new TestHost();
        Player player = Start(host);
        Character creature = Spawn(host, "Greydwarf", 0f, 10f);
        DodgeHit(player, creature);

        // Each cancel input is held for one frame after two frames of casting. It must stop the
        // cast and leave the charge ready, and the input name labels a failed check. The 0.8 s
        // pause separates the rounds.
        foreach (string input in new[] { "block", "dodge", "jump" })
        {
            Press(player);
            TestHost.Frames(2);
            Assert.True(CrescentNetwork.Casting(player));
            Controls(player, block: input == "block", dodge: input == "dodge", jump: input == "jump");
            TestHost.Frames(1);
            Controls(player);
            Assert.False(CrescentNetwork.Casting(player));
            Assert.True(Ready, input);
            TestHost.Seconds(0.8f);
        }
        // After three cancelled casts no cooldown was started and the creature took no damage.
        Assert.True(CrescentNetwork.Local.CooldownUntil <= Time.time);
        Assert.Equal(60f, creature.GetHealth());
    }
}
