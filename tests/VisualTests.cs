/*
 * Checks the visible boots and armour that the plug-in attaches to animated rigs: the player, an
 * armour stand and the start-screen preview. Private fields of KickBootVisualDriver are read by
 * name through Harmony's Traverse, and LogLines collects BepInEx log messages for assertions.
 * Loading is asynchronous, so each test steps frames with TestHost before it checks anything. The
 * bundle test moves a file away and must restore it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using MixKickingFightingStyle;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests;

public class VisualTests
{
    internal sealed class LogLines : ILogListener
    {
        public readonly List<string> Lines = new List<string>();
        /// <summary>
        /// A message with null data is stored as an empty string.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs eventArgs) => Lines.Add(eventArgs.Data?.ToString() ?? "");
    }

    private static T Get<T>(object target, string field) => Traverse.Create(target).Field(field).GetValue<T>();

    /// <summary>
    /// Positions count as equal within 1e-4 units.
    /// </summary>
    private static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 1e-4f, $"expected {expected}, got {actual}");

    /// <summary>The driver's boots and wraps: instantiated from the biome's assets, at the calibrated feet.</summary>
    private static void AssertPairAtFeet(KickBootVisualDriver driver, Animator rig, string tier)
    {
        GameObject left = Get<GameObject>(driver, "_leftInstance"), right = Get<GameObject>(driver, "_rightInstance");
        Assert.True(left && right);
        // Instantiate adds Unity's (Clone) suffix, so the names show which biome asset each
        // instance came from.
        Assert.Equal($"MKS_Boot_{tier}_L(Clone)", left.name);
        Assert.Equal($"MKS_Boot_{tier}_R(Clone)", right.name);
        Assert.Equal($"MKS_Wrap_{tier}_L(Clone)", Get<GameObject>(driver, "_leftWrap").name);
        Assert.Equal($"MKS_Wrap_{tier}_R(Clone)", Get<GameObject>(driver, "_rightWrap").name);
        var leftCalibration = Get<FootCalibration>(driver, "_leftCalibration");
        var rightCalibration = Get<FootCalibration>(driver, "_rightCalibration");
        // The calibration offset is in the boot's own frame: it is rotated by the instance's
        // rotation and added to the foot bone's position.
        Near(rig.GetBoneTransform(HumanBodyBones.LeftFoot).position + left.transform.rotation * leftCalibration.Offset, left.transform.position);
        Near(rig.GetBoneTransform(HumanBodyBones.RightFoot).position + right.transform.rotation * rightCalibration.Offset, right.transform.position);
        // The right boot is mirrored with a negative x scale.
        Assert.True(left.transform.localScale.x > 0f);
        Assert.True(right.transform.localScale.x < 0f);
    }

    [Fact]
    public void EquippedBootsAreStreamedFittedToTheFeetAndTrimmedAfterLeavingMain()
    {
        var log = new LogLines();
        BepInEx.Logging.Logger.Listeners.Add(log);
        try
        {
            using var host = new TestHost().Load().StartGame();
            Player player = host.SpawnPlayer();
            Animator rig = player.GetComponentInChildren<Animator>();
            var driver = player.GetComponent<KickBootVisualDriver>();
            ItemDrop.ItemData boots = TestHost.Item("MKS_MeadowsBoots");
            player.EquipItem(boots);
            // Fifteen frames of 1/60 s give the streamed assets 0.25 s to arrive.
            TestHost.Frames(15);

            Assert.True(KickAssetLoader.IsBiomeReady("Meadows"));
            AssertPairAtFeet(driver, rig, "01_Meadows");
            Assert.Contains(log.Lines, line => line.StartsWith("Boot rig calibrated: Visual avatar=player_maleAvatar"));
            // The boot's culling bounds reach up to the knee that its upper anchor is stretched to.
            Vector3 knee = Get<Transform>(driver, "_leftKnee").position;
            foreach (SkinnedMeshRenderer skin in Get<GameObject>(driver, "_leftInstance").GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Vector3 away = knee - skin.bounds.center;
                // The knee must lie inside the axis-aligned bounds on every axis, not just near
                // the centre.
                Assert.True(Mathf.Abs(away.x) <= skin.bounds.extents.x && Mathf.Abs(away.y) <= skin.bounds.extents.y && Mathf.Abs(away.z) <= skin.bounds.extents.z, $"knee {knee} outside {skin.bounds.center} ± {skin.bounds.extents}");
            }

            // The boot follows its foot when the bone moves.
            Transform leftFoot = rig.GetBoneTransform(HumanBodyBones.LeftFoot);
            Vector3 before = Get<GameObject>(driver, "_leftInstance").transform.position;
            // Moving the foot bone by (0.05, 0.2, 0.3) must move the boot by the same vector after
            // one frame.
            leftFoot.position += new Vector3(0.05f, 0.2f, 0.3f);
            TestHost.Frames(1);
            AssertPairAtFeet(driver, rig, "01_Meadows");
            Near(before + new Vector3(0.05f, 0.2f, 0.3f), Get<GameObject>(driver, "_leftInstance").transform.position);

            GameObject shownLeft = Get<GameObject>(driver, "_leftInstance");
            GameObject shownWrap = Get<GameObject>(driver, "_rightWrap");
            player.UnequipItem(boots);
            TestHost.Frames(2);
            // Unity's bool check is false for destroyed objects, so the old references show that
            // the instances were destroyed, not just hidden.
            Assert.False(shownLeft);
            Assert.False(shownWrap);
            Assert.Null(Get<GameObject>(driver, "_rightInstance"));

            // Still cached until leaving main; then the unused biome is trimmed after 0.75 s.
            Assert.True(KickAssetLoader.IsBiomeReady("Meadows"));
            SceneManager.LoadScene("start");
            // Seconds(0.5f) steps 30 frames. At 0.5 s after leaving main the biome is kept; after
            // 1.0 s, past the 0.75 s delay, it is gone.
            TestHost.Seconds(0.5f);
            Assert.True(KickAssetLoader.IsBiomeReady("Meadows"));
            TestHost.Seconds(0.5f);
            Assert.False(KickAssetLoader.IsBiomeReady("Meadows"));
        }
        finally
        {
            BepInEx.Logging.Logger.Listeners.Remove(log);
        }
    }

    [Fact]
    public void ArmourStandGivenBootsShowsAPair()
    {
        using var host = new TestHost().Load().StartGame();
        var stand = host.Spawn("ArmorStand", new Vector3(3f, 0f, 2f)).GetComponent<ArmorStand>();
        ItemDrop.ItemData boots = TestHost.Item("MKS_MeadowsBoots");
        // Slot 3 takes the boots and slot 0 refuses them.
        Assert.True(stand.CanAttach(stand.m_slots[3], boots));
        Assert.False(stand.CanAttach(stand.m_slots[0], boots));

        stand.SetVisualItem(3, "MKS_MeadowsBoots", 0);
        TestHost.Frames(15);
        // The stand shows the boots in the right-hand visual slot, compared by the stable hash of
        // the prefab name.
        Assert.Equal("MKS_MeadowsBoots".GetStableHashCode(), stand.m_visEquipment.GetItemHash(VisEquipment.VisSlot.HandRight));
        var driver = stand.m_visEquipment.GetComponent<KickBootVisualDriver>();
        AssertPairAtFeet(driver, stand.m_visEquipment.GetComponentInChildren<Animator>(), "01_Meadows");

        // An empty item name clears the slot, and the pair is removed within one frame.
        stand.SetVisualItem(3, "", 0);
        TestHost.Frames(1);
        Assert.Null(Get<GameObject>(driver, "_leftInstance"));
    }

    [Fact]
    public void CharacterPreviewInStartLoadsAndShowsTheBoots()
    {
        using var host = new TestHost().Load().StartGame("start");
        var startup = new GameObject("FejdStartup").AddComponent<FejdStartup>();
        host.Objects.Add(startup.gameObject);
        startup.SetupCharacterPreview();
        // The preview player is held in a private field; it is added to Objects so that Dispose
        // destroys it.
        var preview = Get<GameObject>(startup, "m_playerInstance");
        host.Objects.Add(preview);
        // The selected character's profile puts its boots on the preview model.
        preview.GetComponent<Player>().EquipItem(TestHost.Item("MKS_MeadowsBoots"));
        TestHost.Frames(15);

        Assert.True(KickAssetLoader.IsBiomeReady("Meadows"));
        AssertPairAtFeet(preview.GetComponent<KickBootVisualDriver>(), preview.GetComponentInChildren<Animator>(), "01_Meadows");
    }

    [Fact]
    public void MissingBootBundleFailsTheLoaderAndTheAttackGoesVanilla()
    {
        string bundle = Path.Combine(Path.GetDirectoryName(TestHost.PluginPath), "Assets", "mksboots");
        // The bundle is renamed away and restored in finally, because later tests load from the
        // same plug-in folder.
        File.Move(bundle, bundle + ".away");
        try
        {
            using var host = new TestHost().Load().StartGame();
            Player player = host.SpawnPlayer();
            player.EquipItem(TestHost.Item("MKS_MeadowsBoots"));
            TestHost.Frames(5);
            // Failed is set, no biome becomes ready and no boot instance appears.
            Assert.True(KickAssetLoader.Failed);
            Assert.False(KickAssetLoader.IsBiomeReady("Meadows"));
            Assert.Null(Get<GameObject>(player.GetComponent<KickBootVisualDriver>(), "_leftInstance"));

            // The one true flag requests an attack; one frame later the rig plays the plain
            // Punchstep 1 clip with no override controller, which is the vanilla attack.
            player.SetControls(Vector3.zero, true, false, false, false, false, false, false, false, false, false, false);
            TestHost.Frames(1);
            Assert.True(player.InAttack());
            Animator rig = player.GetComponentInChildren<Animator>();
            var clips = new List<AnimatorClipInfo>();
            rig.GetCurrentAnimatorClipInfo(0, clips);
            Assert.Equal("Punchstep 1", Assert.Single(clips).clip.name);
            Assert.IsNotType<AnimatorOverrideController>(rig.runtimeAnimatorController);
        }
        finally
        {
            File.Move(bundle + ".away", bundle);
        }
    }

    [Fact]
    public void WornArmourIsBoundToTheRigByBoneNameAndFollowsTheAvatarSex()
    {
        using var host = new TestHost().Load().StartGame();
        Player player = host.SpawnPlayer();
        Animator rig = player.GetComponentInChildren<Animator>();
        ItemDrop.ItemData vest = TestHost.Item("MKS_FenrirOathVest");
        player.EquipItem(vest);
        // One second of frames lets the armour model load and bind.
        TestHost.Seconds(1f);

        Transform male = player.transform.Find("MKS_Armor_FenrirOath_Vest_male");
        Assert.True(male);
        SkinnedMeshRenderer[] skins = male.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        Assert.NotEmpty(skins);
        foreach (SkinnedMeshRenderer skin in skins)
        {
            Assert.NotEmpty(skin.bones);
            foreach (Transform bone in skin.bones)
            {
                Assert.True(bone.IsChildOf(rig.transform), bone.name + " is not the rig's");
                // Each bone must be the first transform in the rig with that name, so the test
                // expects binding by bone name.
                Assert.Same(rig.GetComponentsInChildren<Transform>(true).First(t => t.name == bone.name), bone);
            }
            Assert.Same(rig.transform, skin.rootBone);
        }

        // A rig whose avatar is a female one gets the female model in place of the male one.
        Avatar female = AvatarBuilder.BuildHumanAvatar(rig.gameObject, rig.avatar.humanDescription);
        female.name = "player_femAvatar";
        rig.avatar = female;
        TestHost.Seconds(1f);
        // The male model is destroyed, and the fem model is now a child of the player.
        Assert.False(male);
        Assert.True(player.transform.Find("MKS_Armor_FenrirOath_Vest_fem"));

        player.UnequipItem(vest);
        // Unequipping removes the fem model within half a second.
        TestHost.Seconds(0.5f);
        Assert.False(player.transform.Find("MKS_Armor_FenrirOath_Vest_fem"));
    }
}
