/*
 * Drives a hosting game through kicks in Meadows boots and checks the kick style's damage,
 * animation, lock and skill rules. Start, Equip and Creature set up the player and a still
 * greydwarf. Press feeds one frame of input, and Kick measures a single swing as a drop in the
 * target's health. Experience reads skill progress through reflection. The balance and skill
 * config values are set as the tests go and are not put back.
 */
using System.Collections.Generic;
using System.Reflection;
using MixKickingFightingStyle;
using UnityEngine;
using Xunit;

namespace Tests;

public class CombatTests
{
    private static TestHost Start(out Player player)
    {
        var host = new TestHost().Load().StartGame();
        player = host.SpawnPlayer();
        return host;
    }

    private static ItemDrop.ItemData Equip(Player player, string prefab)
    {
        ItemDrop.ItemData item = TestHost.Item(prefab);
        Assert.True(player.EquipItem(item));
        return item;
    }

    /// <summary>Boots on, with their bundle streamed in while they are worn.</summary>
    private static ItemDrop.ItemData EquipLoadedBoots(Player player)
    {
        ItemDrop.ItemData boots = Equip(player, "MKS_MeadowsBoots");
        TestHost.Seconds(0.5f);
        Assert.True(KickAssetLoader.IsBiomeReady("Meadows"));
        return boots;
    }

    /// <summary>A greydwarf standing still right in front of the player, with room to take many hits.</summary>
    private static Character Creature(TestHost host)
    {
        GameObject go = host.Spawn("Greydwarf", new Vector3(0f, 0f, 1.5f));
        go.GetComponent<MonsterAI>().enabled = false;
        Character creature = go.GetComponent<Character>();
        creature.SetHealth(1000f);
        return creature;
    }

    /// <summary>
    /// Only the movement, primary, secondary, jump and dodge slots of SetControls are filled from
    /// the named flags. Every other slot is passed false.
    /// </summary>
    private static void Press(Player player, Vector3 move = default, bool attack = false, bool secondary = false, bool jump = false, bool dodge = false) =>
        player.SetControls(move, attack, false, secondary, false, false, false, jump, false, false, false, dodge);

    /// <summary>One primary kick run to its end and through its recovery; the damage it dealt.</summary>
    private static float Kick(Player player, Character target, float rest = 0.2f)
    {
        float before = target.GetHealth();
        Press(player, attack: true);
        Assert.True(player.InAttack());
        while (player.InAttack()) TestHost.Frames(1);
        TestHost.Seconds(rest);
        return before - target.GetHealth();
    }

    private static float Experience(Player player, Skills.SkillType skill)
    {
        // GetSkill is a non-public instance method, so it is invoked through reflection. The score
        // is level times 10 plus the accumulator: level 0 with accumulator 2.5 gives 2.5.
        object data = typeof(Skills).GetMethod("GetSkill", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(player.GetSkills(), new object[] { skill });
        var entry = (Skills.Skill)data;
        return entry.m_level * 10f + entry.m_accumulator;
    }

    [Fact]
    public void FourKicksComboIntoTheFinisherWithKickClips()
    {
        using var host = Start(out Player player);
        Character creature = Creature(host);
        ItemDrop.ItemData boots = Equip(player, "MKS_MeadowsBoots");

        // Before the boot bundle is loaded the attack is refused and the load begins.
        Press(player, attack: true);
        // The first press starts the bundle load and is refused rather than queued, so the player
        // is not in an attack on that frame.
        Assert.False(player.InAttack());
        Assert.True(KickAssetLoader.IsLoading);
        TestHost.Seconds(0.5f);
        Assert.True(KickAssetLoader.IsBiomeReady("Meadows"));
        Assert.True(KickAnimations.Ready);

        Animator animator = player.GetComponentInChildren<Animator>();
        var clips = new List<AnimatorClipInfo>();
        var hits = new float[4];
        // The animator state alternates between two hashes while the clip names count up. For i =
        // 0, 1, 2, 3 the states are unarmed_attack0, 1, 0, 1 and the clips are MKS_Combo_1 to
        // MKS_Combo_4.
        for (int i = 0; i < 4; i++)
        {
            float before = creature.GetHealth();
            Press(player, attack: true);
            // The state and clip are read on the same frame as the press, before any stepping.
            Assert.Equal(Animator.StringToHash("unarmed_attack" + i % 2), animator.GetCurrentAnimatorStateInfo(0).fullPathHash);
            animator.GetCurrentAnimatorClipInfo(0, clips);
            Assert.Equal("MKS_Combo_" + (i + 1), Assert.Single(clips).clip.name);
            while (player.InAttack()) TestHost.Frames(1);
            TestHost.Seconds(0.2f);
            hits[i] = before - creature.GetHealth();
        }
        // The boots swap in an override controller, and its Kickstep slot holds the heavy clip.
        var controller = Assert.IsType<AnimatorOverrideController>(animator.runtimeAnimatorController);
        Assert.Equal("MKS_Heavy_1", controller["Kickstep"].name);

        // Each hit in the chain scales the same base. If blunt times the skill factor were 10, the
        // four hits would be 10, 11.5, 13 and 15, compared to three decimals.
        float expected = boots.GetDamage().m_blunt * player.GetRandomSkillFactor(FeetSkill.Type);
        Assert.Equal(expected, hits[0], 3);
        Assert.Equal(expected * 1.15f, hits[1], 3);
        Assert.Equal(expected * 1.30f, hits[2], 3);
        Assert.Equal(expected * 1.5f, hits[3], 3);

        // The balance multiplier doubles a fresh chain's first hit.
        BalanceConfig.KickDamageMultiplier.Value = 2f;
        // 1.5 seconds with no input lets the chain run out, so the next Kick is a first hit again.
        TestHost.Seconds(1.5f);
        Assert.Equal(expected * 2f, Kick(player, creature), 3);

        // Boots come off at once, without the queued equip action.
        player.QueueUnequipAction(boots);
        Assert.Null(player.GetRightItem());
        Assert.False(boots.m_equipped);
    }

    [Fact]
    public void HeavyKickCommitsThePlayerUntilRecoveryPasses()
    {
        using var host = Start(out Player player);
        Character creature = Creature(host);
        EquipLoadedBoots(player);
        // The claw is a copy of the prefab's item data with m_dropPrefab pointed back at that
        // prefab. It serves as a second item to try equipping during the lock.
        GameObject spare = ObjectDB.instance.GetItemPrefab("FistFenrirClaw");
        ItemDrop.ItemData claw = spare.GetComponent<ItemDrop>().m_itemData.Clone();
        claw.m_dropPrefab = spare;

        float health = creature.GetHealth();
        Press(player, secondary: true);
        Assert.True(player.InAttack());
        // Every input is pressed during the heavy. Movement must stay zero, and the equip attempt
        // on the next line must fail.
        Press(player, Vector3.forward, attack: true, jump: true, dodge: true);
        Assert.Equal(Vector3.zero, player.GetMoveDir());
        Assert.False(player.EquipItem(claw));
        // The x and z of the start position are compared after the swing, to four decimals, to
        // show the heavy did not move the player.
        Vector3 start = player.transform.position;
        while (player.InAttack()) TestHost.Frames(1);
        Assert.True(creature.GetHealth() < health);
        Assert.Equal(start.x, player.transform.position.x, 4);
        Assert.Equal(start.z, player.transform.position.z, 4);

        // Recovery after the hit: still no attack, jump, dodge or equip.
        TestHost.Frames(2);
        Press(player, attack: true, jump: true, dodge: true);
        TestHost.Frames(2);
        Assert.False(player.InAttack());
        Assert.True(player.IsOnGround());
        Assert.False(player.InDodge());
        Assert.False(player.EquipItem(claw));

        // Half a second more ends the recovery, so a jump leaves the ground and the claw can be
        // equipped.
        TestHost.Seconds(0.5f);
        Press(player, jump: true);
        Assert.False(player.IsOnGround());
        Assert.True(player.EquipItem(claw));

        // A stagger during recovery lifts its lock at once: the boots come off in that same frame.
        TestHost.Seconds(1f);
        ItemDrop.ItemData boots = EquipLoadedBoots(player);
        Press(player, secondary: true);
        while (player.InAttack()) TestHost.Frames(1);
        TestHost.Frames(2);
        // Two frames into recovery the unequip is refused and the boots stay in the right hand.
        // After the stagger the same call removes them at once.
        player.QueueUnequipAction(boots);
        Assert.Same(boots, player.GetRightItem());
        player.Stagger(-Vector3.forward);
        player.QueueUnequipAction(boots);
        Assert.Null(player.GetRightItem());
    }

    [Fact]
    public void KicksTrainFeetAndTooltipsSayFeet()
    {
        using var host = Start(out Player player);
        Character creature = Creature(host);
        ItemDrop.ItemData boots = EquipLoadedBoots(player);

        BalanceConfig.FeetExperienceMultiplier.Value = 2.5f;
        Kick(player, creature, 1.5f);
        Assert.Equal(2.5f, Experience(player, FeetSkill.Type), 4);
        Assert.Equal(0f, Experience(player, Skills.SkillType.Unarmed));

        FeetSkill.Enabled.Value = false;
        Kick(player, creature, 1.5f);
        Assert.Equal(2.5f, Experience(player, FeetSkill.Type), 4);
        Assert.Equal(1f, Experience(player, Skills.SkillType.Unarmed), 4);

        FeetSkill.Enabled.Value = true;
        string tooltip = boots.GetTooltip();
        Assert.Contains("Skill type: Feet", tooltip);
        Assert.DoesNotContain("Fists", tooltip);
        Assert.Contains("Primary attack stamina: 10\n", tooltip);
        Assert.Contains("Secondary attack stamina: 15\n", tooltip);
        BalanceConfig.StaminaCostMultiplier.Value = 2f;
        tooltip = boots.GetTooltip();
        Assert.Contains("Primary attack stamina: 20\n", tooltip);
        Assert.Contains("Secondary attack stamina: 30\n", tooltip);
    }

    [Fact]
    public void WarboundSetRaisesFeetAndBluntOnlyWhenComplete()
    {
        using var host = Start(out Player player);
        Character creature = Creature(host);
        ItemDrop.ItemData boots = EquipLoadedBoots(player);
        float blunt = boots.GetDamage().m_blunt;

        ItemDrop.ItemData head = Equip(player, "MKS_JarngrimWarboundHeadband");
        Equip(player, "MKS_JarngrimWarboundVest");
        Assert.Equal(0f, player.GetSkillLevel(FeetSkill.Type));
        Assert.Equal(blunt * player.GetRandomSkillFactor(FeetSkill.Type), Kick(player, creature, 1.5f), 3);

        Equip(player, "MKS_JarngrimWarboundTrousers");
        Assert.Equal(15f, player.GetSkillLevel(FeetSkill.Type));
        Assert.Equal(blunt * player.GetRandomSkillFactor(FeetSkill.Type) * 1.15f, Kick(player, creature, 1.5f), 3);

        Assert.Contains("+15 Feet\n+15% Blunt damage", head.GetTooltip());
        FeetSkill.Enabled.Value = false;
        Assert.Contains("+15 Fists\n+15% Blunt damage", head.GetTooltip());
    }
}
