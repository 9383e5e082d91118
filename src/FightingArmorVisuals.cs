/*
 * Draws custom skinned armor models on characters wearing pieces of the two sets. Every 0.2
 * seconds of unscaled time, LateUpdate reads the three equipped item hashes from private
 * VisEquipment fields and maps them through Items to a family and slot. For each slot it requests
 * a model by sex-specific key from FightingArmorAssets. Each loaded model is instantiated under
 * this object, and its skinned-mesh bones are remapped by name onto the humanoid animator's rig.
 * CollectUsage reports the keys in use so the asset cache can trim the rest, and a Harmony postfix
 * adds the component to every Player on Awake.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MixKickingFightingStyle
{
    internal sealed class FightingArmorVisuals : MonoBehaviour
    {
        /// <summary>
        /// Index 0 is the helmet, 1 the chest and 2 the legs, matching the slot numbers used
        /// throughout.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, int>[] HashFields =
        {
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentHelmetItemHash"),
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentChestItemHash"),
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLegItemHash")
        };
        /// <summary>
        /// Maps the stable hash of each of the six prefab names to its family and slot; a hash
        /// missing from the map means the item is not a set piece.
        /// </summary>
        private static readonly Dictionary<int, Tuple<int, int>> Items = BuildLookup();
        /// <summary>
        /// Awake adds each instance and OnDestroy removes it.
        /// </summary>
        internal static readonly HashSet<FightingArmorVisuals> Live = new HashSet<FightingArmorVisuals>();
        /// <summary>
        /// For example, [1,0,1] holds "JarngrimWarbound_Headband_fem".
        /// </summary>
        private static readonly string[,,] VisualKeys = BuildVisualKeys();

        /// <summary>
        /// Passed to FightingArmorAssets.Get as its selectedCharacterPreview flag.
        /// </summary>
        internal bool CharacterPreview;
        internal int StableChecksSkipped;
        private VisEquipment Equipment;
        private Animator Animator;
        private Avatar Avatar;
        private Dictionary<string, Transform> Bones;
        private float NextCheck;
        private float NextAnimatorCheck;
        private int Sex;
        /// <summary>
        /// Together with SnapshotValid, the last hashes let an unchanged loadout skip the full
        /// rebuild.
        /// </summary>
        private int LastHelmet;
        private int LastChest;
        private int LastLeg;
        private bool SnapshotValid;
        private bool Wearing;
        /// <summary>
        /// Set whenever a slot still waits for a model or a retry, which forces the next check to
        /// run fully.
        /// </summary>
        private bool NeedsResolve;
        private readonly GameObject[] Instances = new GameObject[3];
        private readonly string[] Keys = new string[3];
        /// <summary>
        /// A per-slot record of the key whose bone mapping failed and when it may be retried,
        /// giving a 10-second back-off.
        /// </summary>
        private readonly string[] FailedKeys = new string[3];
        private readonly float[] RetryAfter = new float[3];
        private readonly List<SkinnedMeshRenderer> SkinScratch = new List<SkinnedMeshRenderer>();
        private readonly List<Transform> ChildScratch = new List<Transform>();
        private readonly List<Animator> AnimatorScratch = new List<Animator>();

        private static string[,,] BuildVisualKeys()
        {
            string[,,] keys = new string[2, 3, 2];
            for (int family = 0; family < 2; ++family)
                for (int slot = 0; slot < 3; ++slot)
                    for (int sex = 0; sex < 2; ++sex)
                        keys[family, slot, sex] = FightingArmor.Families[family] + "_" + FightingArmor.Slots[slot] + "_" + (sex == 0 ? "male" : "fem");
            return keys;
        }

        private static Dictionary<int, Tuple<int, int>> BuildLookup()
        {
            Dictionary<int, Tuple<int, int>> lookup = new Dictionary<int, Tuple<int, int>>();
            for (int family = 0; family < 2; ++family)
                for (int slot = 0; slot < 3; ++slot)
                    lookup.Add(FightingArmor.Prefab(family, slot).GetStableHashCode(), Tuple.Create(family, slot));
            return lookup;
        }

        private void Awake()
        {
            Live.Add(this);
        }

        internal void CollectUsage(HashSet<string> keys)
        {
            // The !this check skips a component that is destroyed but still held in Live.
            if (!this || !gameObject.activeInHierarchy) return;
            foreach (string key in Keys)
                if (key != null) keys.Add(key);
        }

        internal static void Ensure(Player player)
        {
            // Equipment is not set here; LateUpdate finds it by searching children.
            if (!player.GetComponent<FightingArmorVisuals>()) player.gameObject.AddComponent<FightingArmorVisuals>();
        }

        internal static void Ensure(VisEquipment equipment)
        {
            FightingArmorVisuals visuals = equipment.GetComponent<FightingArmorVisuals>();
            if (!visuals) visuals = equipment.gameObject.AddComponent<FightingArmorVisuals>();
            visuals.Equipment = equipment;
        }

        private void LateUpdate()
        {
            // Uses unscaled time so the check keeps its 0.2-second pace when the game's time scale
            // changes.
            if (Time.unscaledTime < NextCheck) return;
            NextCheck = Time.unscaledTime + 0.2f;
            if (!Equipment) Equipment = GetComponentInChildren<VisEquipment>(true);
            if (!Equipment) return;

            int helmet = HashFields[0](Equipment);
            int chest = HashFields[1](Equipment);
            int leg = HashFields[2](Equipment);
            // Skips work when the hashes are unchanged and nothing is pending, if no piece is worn
            // or if the animator and avatar are unchanged and still under Equipment, the 5-second
            // animator recheck is not due, and every slot with a key has its instance.
            if (SnapshotValid && helmet == LastHelmet && chest == LastChest && leg == LastLeg && !NeedsResolve)
            {
                if (!Wearing || (Animator && Animator.isActiveAndEnabled && Avatar == Animator.avatar
                    && Animator.transform.IsChildOf(Equipment.transform) && Time.unscaledTime < NextAnimatorCheck
                    && (Keys[0] == null || Instances[0]) && (Keys[1] == null || Instances[1]) && (Keys[2] == null || Instances[2])))
                {
                    StableChecksSkipped++;
                    return;
                }
            }

            LastHelmet = helmet;
            LastChest = chest;
            LastLeg = leg;
            Wearing = Items.ContainsKey(helmet) || Items.ContainsKey(chest) || Items.ContainsKey(leg);
            NeedsResolve = false;
            if (!Wearing)
            {
                // When no piece is worn, any leftover instances are removed.
                if (Instances[0] || Instances[1] || Instances[2]) Clear();
                SnapshotValid = true;
                return;
            }

            Animator animator = Animator;
            // Searches for an animator again when the cached one is gone, disabled or moved
            // outside Equipment, or every 5 seconds; the first animator found, including inactive
            // ones, is used.
            if (!animator || !animator.isActiveAndEnabled || !animator.transform.IsChildOf(Equipment.transform) || Time.unscaledTime >= NextAnimatorCheck)
            {
                Equipment.GetComponentsInChildren(true, AnimatorScratch);
                animator = AnimatorScratch.Count > 0 ? AnimatorScratch[0] : null;
                NextAnimatorCheck = Time.unscaledTime + 5f;
            }
            // Leaves SnapshotValid false so the next tick tries again with a full pass.
            if (!animator || !animator.isHuman)
            {
                SnapshotValid = false;
                return;
            }
            // A new animator or avatar clears every instance, since the old ones are bound to the
            // old bones. Sex is 1 when the avatar name contains "fem". Grouping by name keeps the
            // first transform for each bone name, which avoids a duplicate-key exception.
            if (Animator != animator || Avatar != animator.avatar)
            {
                Clear();
                Animator = animator;
                Avatar = animator.avatar;
                Sex = Avatar.name.IndexOf("fem", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0;
                Bones = animator.GetComponentsInChildren<Transform>(true)
                    .GroupBy(t => t.name)
                    .ToDictionary(g => g.Key, g => g.First());
            }

            for (int slot = 0; slot < 3; ++slot)
            {
                int hash = slot == 1 ? chest : slot == 0 ? helmet : leg;
                string key = Items.TryGetValue(hash, out Tuple<int, int> item) ? VisualKeys[item.Item1, slot, Sex] : null;
                // A changed key destroys the previous model and resets that slot's failure state.
                if (Keys[slot] != key)
                {
                    if (Instances[slot]) Destroy(Instances[slot]);
                    Instances[slot] = null;
                    Keys[slot] = key;
                    FailedKeys[slot] = null;
                    RetryAfter[slot] = 0f;
                }
                if (key == null || Instances[slot]) continue;

                if (FailedKeys[slot] == key && Time.unscaledTime < RetryAfter[slot])
                {
                    NeedsResolve = true;
                    continue;
                }

                // Returns null while the model is still loading; NeedsResolve keeps polling every
                // 0.2 seconds until it arrives.
                GameObject model = FightingArmorAssets.Get(key, CharacterPreview);
                if (!model)
                {
                    NeedsResolve = true;
                    continue;
                }

                GameObject instance = Instantiate(model, transform, false);
                instance.name = "MKS_Armor_" + key;
                bool bound = true;
                instance.GetComponentsInChildren(true, SkinScratch);
                foreach (SkinnedMeshRenderer skin in SkinScratch)
                {
                    // Each bone is looked up by name in the rig. A null source bone or an unknown
                    // name leaves that entry null and marks the whole instance as unbound.
                    Transform[] source = skin.bones;
                    Transform[] mapped = new Transform[source.Length];
                    for (int i = 0; i < mapped.Length; ++i)
                        if (!source[i] || !Bones.TryGetValue(source[i].name, out mapped[i]))
                            bound = false;
                    skin.bones = mapped;
                    skin.rootBone = Animator.transform;
                }

                // An unbound instance is destroyed and retried after 10 seconds. The warning is
                // logged once per key, because FailedKeys then already equals key.
                if (!bound)
                {
                    Destroy(instance);
                    SkinScratch.Clear();
                    if (FailedKeys[slot] != key)
                        KickAnimations.Log?.LogWarning("Armor rig is missing required bones; retrying in 10 seconds: " + key);
                    FailedKeys[slot] = key;
                    RetryAfter[slot] = Time.unscaledTime + 10f;
                    NeedsResolve = true;
                    continue;
                }

                FailedKeys[slot] = null;
                RetryAfter[slot] = 0f;
                // After binding, top-level children named like rig bones are the model's own
                // skeleton copies, which the remapped skins no longer use. They are collected
                // first and then destroyed so the transform is not changed while it is being
                // iterated.
                ChildScratch.Clear();
                foreach (Transform child in instance.transform)
                    if (Bones.ContainsKey(child.name)) ChildScratch.Add(child);
                foreach (Transform child in ChildScratch) Destroy(child.gameObject);
                ChildScratch.Clear();
                SkinScratch.Clear();
                Instances[slot] = instance;
            }
            SnapshotValid = true;
        }

        private void Clear()
        {
            // Invalidating the snapshot makes the next LateUpdate rebuild every slot.
            SnapshotValid = false;
            for (int i = 0; i < 3; ++i)
            {
                if (Instances[i]) Destroy(Instances[i]);
                Instances[i] = null;
                Keys[i] = null;
                FailedKeys[i] = null;
                RetryAfter[i] = 0f;
            }
            SkinScratch.Clear();
            ChildScratch.Clear();
            AnimatorScratch.Clear();
        }

        private void OnDisable()
        {
            // Clearing on disable means the instances are rebuilt when the object is enabled
            // again.
            Clear();
        }

        private void OnDestroy()
        {
            Live.Remove(this);
            Clear();
        }
    }

    /// <summary>
    /// A Harmony postfix that attaches the visuals component to every Player after its Awake.
    /// </summary>
    [HarmonyPatch(typeof(Player), "Awake")]
    internal static class FightingArmorPlayerAwake
    {
        private static void Postfix(Player __instance)
        {
            FightingArmorVisuals.Ensure(__instance);
        }
    }
}
