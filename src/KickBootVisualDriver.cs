/*
 * Attaches kick boot meshes, and optional leg wraps, to the feet of a humanoid rig each frame. The
 * rig is either a Humanoid's own body or a portrait VisEquipment. LateUpdate reads the equipped
 * tier, waits for that tier's assets, and finds and calibrates the foot, toe and lower-leg bones
 * of the best human Animator. It then instantiates per-foot prefabs once per tier and re-places
 * them on every later frame. Calibration is dropped and the bones are searched again whenever the
 * bound Animator, avatar or hierarchy changes. ClearVisuals is the single teardown path; it resets
 * _currentBiome so the next LateUpdate rebuilds.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace MixKickingFightingStyle
{
    /// <summary>
    /// The high order makes this LateUpdate run after lower-ordered components' LateUpdate in the
    /// same frame, so placement reads bone matrices after those scripts have moved them.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    internal sealed class KickBootVisualDriver : MonoBehaviour
    {
        /// <summary>
        /// Filled in Awake and emptied in OnDestroy, so it holds every driver that has not been
        /// destroyed.
        /// </summary>
        internal static readonly HashSet<KickBootVisualDriver> Live =
            new HashSet<KickBootVisualDriver>();

        /// <summary>
        /// Starts true so the first LateUpdate searches for bones even before anything has flagged
        /// a change.
        /// </summary>
        private bool _rigDirty = true;

        /// <summary>
        /// Forwarded to KickAssetLoader.Request when this driver's tier assets are not loaded yet.
        /// </summary>
        internal bool CharacterPreview;

        /// <summary>
        /// When set, the tier and the bone search come from this VisEquipment instead of the
        /// Humanoid, and UpdatePose skips frames with unchanged bones.
        /// </summary>
        internal VisEquipment StandEquipment;

        /// <summary>
        /// Reports the tier currently shown, if any; the `this` check covers a destroyed driver
        /// still reachable through Live.
        /// </summary>
        internal void CollectUsage(HashSet<string> keep)
        {
            if (this && gameObject.activeInHierarchy && _currentBiome != null)
            {
                keep.Add(_currentBiome);
            }
        }

        private Humanoid _humanoid;
        private string _currentBiome;
        private Transform _leftFoot;
        private Transform _rightFoot;
        private GameObject _leftInstance;
        private GameObject _rightInstance;
        private KickBootSkin _leftSkin;
        private KickBootSkin _rightSkin;
        private float _nextBoneSearch;
        private FootCalibration _leftCalibration;
        private FootCalibration _rightCalibration;
        private Avatar _boundAvatar;
        private bool _calibrated;
        private Animator _rigAnimator;
        private Transform _leftToes;
        private Transform _rightToes;
        private Transform _leftKnee;
        private Transform _rightKnee;
        private GameObject _leftWrap;
        private GameObject _rightWrap;
        private KickWrapSkin _leftWrapSkin;
        private KickWrapSkin _rightWrapSkin;
        private bool _standPoseValid;
        /// <summary>
        /// Bone matrices from the last portrait placement, compared in UpdatePose to detect an
        /// unchanged pose.
        /// </summary>
        private Matrix4x4 _lastLF, _lastRF, _lastLK, _lastRK, _lastLT, _lastRT;
        /// <summary>
        /// Counters only: UpdatePose adds to PoseUpdates for each placement and to PoseSkips for
        /// each skipped portrait frame.
        /// </summary>
        internal int PoseUpdates;
        internal int PoseSkips;

        private void Awake()
        {
            _humanoid = GetComponent<Humanoid>();
            Live.Add(this);
        }

        private void LateUpdate()
        {
            // Past this guard at least one of the two is present, so the later
            // `_humanoid.transform` fallbacks run only when StandEquipment is absent and _humanoid
            // is set.
            if (!_humanoid && !StandEquipment) return;

            string tier;
            bool equipped = StandEquipment
                ? KickBootVisuals.TryGetVisualTier(StandEquipment, out tier)
                : KickBootVisuals.TryGetEquippedTier(_humanoid, out tier);
            if (!equipped)
            {
                ClearVisuals();
                return;
            }

            // Returns until the tier's assets are ready, asking the loader again on each frame of
            // the wait.
            if (!KickAssetLoader.IsBiomeReady(tier))
            {
                KickAssetLoader.Request(tier, CharacterPreview);
                return;
            }

            // Invalidates calibration when a bound bone was destroyed, or the Animator is gone,
            // disabled, given another avatar or moved out from under the driven root.
            if (_calibrated && (!_leftFoot || !_rightFoot || !_rigAnimator
                                || !_rigAnimator.isActiveAndEnabled
                                || _rigAnimator.avatar != _boundAvatar
                                || !_rigAnimator.transform.IsChildOf(StandEquipment
                                    ? StandEquipment.transform
                                    : _humanoid.transform)))
            {
                _calibrated = false;
                _nextBoneSearch = 0f;
                ClearVisuals();
            }
            // The search runs only while the rig is dirty or uncalibrated, and no sooner than
            // _nextBoneSearch allows.
            if ((_rigDirty || !_calibrated) && Time.unscaledTime >= _nextBoneSearch)
            {
                FindFootBones();
            }

            if (!_calibrated) return;

            // Fast path: the same tier is already built, so it only needs placing again.
            if (_currentBiome == tier && _leftInstance != null && _rightInstance != null)
            {
                UpdatePose();
                return;
            }

            ClearVisuals();
            GameObject leftPrefab = KickBootVisuals.GetPrefab(tier, true);
            GameObject rightPrefab = KickBootVisuals.GetPrefab(tier, false);
            if (leftPrefab == null || rightPrefab == null
                || _leftFoot == null || _rightFoot == null || !_calibrated)
            {
                return;
            }

            // Instantiated without a parent; BootAttachment.Place positions them from the foot
            // bones each time UpdatePose runs.
            _leftInstance = Instantiate(leftPrefab);
            _rightInstance = Instantiate(rightPrefab);
            _leftSkin = KickBootSkin.Attach(_leftInstance);
            _rightSkin = KickBootSkin.Attach(_rightInstance);
            GameObject leftWrapPrefab = KickBootVisuals.GetWrapPrefab(tier, true);
            GameObject rightWrapPrefab = KickBootVisuals.GetWrapPrefab(tier, false);
            // A wrap is built only if its prefab exists and the matching lower-leg bone was found;
            // UpdatePose checks the same pair.
            if (leftWrapPrefab && _leftKnee)
            {
                _leftWrap = Instantiate(leftWrapPrefab);
                _leftWrapSkin = KickWrapSkin.Attach(_leftWrap);
            }
            if (rightWrapPrefab && _rightKnee)
            {
                _rightWrap = Instantiate(rightWrapPrefab);
                _rightWrapSkin = KickWrapSkin.Attach(_rightWrap);
            }

            // Portrait rigs render on layer 30, not Default - a boot on another
            // layer would be invisible in the character preview.
            if (StandEquipment && StandEquipment.gameObject.layer == 30)
            {
                SetPortraitLayer(_leftInstance);
                SetPortraitLayer(_rightInstance);
                SetPortraitLayer(_leftWrap);
                SetPortraitLayer(_rightWrap);
            }

            // Set only after everything is built, so the fast path never sees a half-built tier.
            _currentBiome = tier;
            UpdatePose();
        }

        // Children, not just the root, are what the camera culls by layer.
        private static void SetPortraitLayer(GameObject instance)
        {
            // Accepts a missing wrap, since wraps are optional.
            if (!instance) return;
            // The true argument includes inactive children, so they render on the portrait layer
            // once activated.
            foreach (Transform t in instance.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = 30;
            }
        }

        // Portrait visuals are only placed again when a bone matrix changed.
        // Player visuals place every frame.
        private void UpdatePose()
        {
            if (StandEquipment)
            {
                // Absent toe bones read as identity, so the comparison below stays stable for rigs
                // without toes.
                Matrix4x4 lf = _leftFoot.localToWorldMatrix, rf = _rightFoot.localToWorldMatrix,
                        lk = _leftKnee.localToWorldMatrix, rk = _rightKnee.localToWorldMatrix,
                        lt = _leftToes ? _leftToes.localToWorldMatrix : Matrix4x4.identity,
                        rt = _rightToes ? _rightToes.localToWorldMatrix : Matrix4x4.identity;
                // If all six matrices equal the stored ones, the boots are already in place; one
                // moved bone forces a full placement.
                if (_standPoseValid && lf.Equals(_lastLF) && rf.Equals(_lastRF)
                    && lk.Equals(_lastLK) && rk.Equals(_lastRK)
                    && lt.Equals(_lastLT) && rt.Equals(_lastRT))
                {
                    PoseSkips++;
                    return;
                }
                _lastLF = lf; _lastRF = rf; _lastLK = lk; _lastRK = rk;
                _lastLT = lt; _lastRT = rt;
                _standPoseValid = true;
            }
            PoseUpdates++;
            // The boots are placed first, then each skin is updated from the foot, knee and toe
            // bones.
            BootAttachment.Place(_leftInstance.transform, _leftFoot, _leftCalibration);
            BootAttachment.Place(_rightInstance.transform, _rightFoot, _rightCalibration);
            _leftSkin.UpdateUpper(_leftFoot, _leftKnee, _leftCalibration, _leftToes);
            _rightSkin.UpdateUpper(_rightFoot, _rightKnee, _rightCalibration, _rightToes);
            if (_leftWrap && _leftKnee)
            {
                _leftWrapSkin.UpdatePose(_leftFoot, _leftKnee, _leftCalibration);
            }
            if (_rightWrap && _rightKnee)
            {
                _rightWrapSkin.UpdatePose(_rightFoot, _rightKnee, _rightCalibration);
            }
        }

        /// <summary>
        /// Buffers reused across searches to avoid allocating new lists; FindFootBones empties both
        /// before it returns.
        /// </summary>
        private readonly List<SkinnedMeshRenderer> _rigSkins = new List<SkinnedMeshRenderer>();
        private readonly List<Animator> _rigAnimators = new List<Animator>();

        /// <summary>
        /// Picks the active human Animator whose left-foot bone is bound by the most enabled,
        /// active skinned meshes. For example, with candidate A's foot in two renderers' bones and
        /// B's in none, A wins. On a tie the earlier candidate stays, since the comparison is
        /// strict. Because bestInfluence starts at -1, a candidate with zero influence is still
        /// chosen when it is the only human one.
        /// </summary>
        private void FindFootBones()
        {
            // Searched at most every 0.5s: body switching can swap the
            // SkinnedMeshRenderer / Animator while this component stays
            // enabled, which would leave the boots on a hidden body.
            _nextBoneSearch = Time.unscaledTime + 0.5f;
            Animator best = null;
            int bestInfluence = -1;
            Transform searchRoot = StandEquipment ? StandEquipment.transform : _humanoid.transform;
            // Skins are gathered including inactive objects but filtered in the loop; Animators
            // are gathered only from active objects.
            searchRoot.GetComponentsInChildren(true, _rigSkins);
            searchRoot.GetComponentsInChildren(false, _rigAnimators);
            foreach (Animator candidate in _rigAnimators)
            {
                if (!candidate.isHuman || !candidate.isActiveAndEnabled) continue;
                Transform foot = candidate.GetBoneTransform(HumanBodyBones.LeftFoot);
                int influence = 0;
                foreach (SkinnedMeshRenderer skin in _rigSkins)
                {
                    if (skin && skin.enabled && skin.gameObject.activeInHierarchy
                        && Array.IndexOf(skin.bones, foot) >= 0)
                    {
                        influence++;
                    }
                }
                if (influence > bestInfluence)
                {
                    bestInfluence = influence;
                    best = candidate;
                }
            }
            // No human rig: drop the boots and calibration so the next search starts fresh.
            if (best == null)
            {
                _rigSkins.Clear();
                _rigAnimators.Clear();
                ClearVisuals();
                _leftFoot = null;
                _rightFoot = null;
                _calibrated = false;
                return;
            }
            Transform left = best.GetBoneTransform(HumanBodyBones.LeftFoot);
            Transform right = best.GetBoneTransform(HumanBodyBones.RightFoot);
            _leftToes = best.GetBoneTransform(HumanBodyBones.LeftToes);
            _rightToes = best.GetBoneTransform(HumanBodyBones.RightToes);
            _leftKnee = best.GetBoneTransform(HumanBodyBones.LeftLowerLeg);
            _rightKnee = best.GetBoneTransform(HumanBodyBones.RightLowerLeg);

            // Calibrate only when the bound bones or avatar changed.
            if (_leftFoot != left || _rightFoot != right || _boundAvatar != best.avatar
                || !_calibrated)
            {
                ClearVisuals();
                _calibrated = false;
                // One array copy serves both feet.
                var skinsArr = _rigSkins.ToArray();
                bool lOk = BootAttachment.Calibrate(best, searchRoot, left, _leftKnee, _leftToes,
                    skinsArr, out _leftCalibration);
                bool rOk = BootAttachment.Calibrate(best, searchRoot, right, _rightKnee, _rightToes,
                    skinsArr, out _rightCalibration);
                // Both feet must calibrate, or no boots are drawn and searching resumes after the
                // 0.5s delay.
                _calibrated = lOk && rOk;
                _boundAvatar = best.avatar;
                if (_calibrated)
                {
                    KickAnimations.Log?.LogInfo("Boot rig calibrated: " + best.name
                        + " avatar=" + best.avatar.name
                        + " [" + _leftCalibration.Source + "]"
                        + " bones=" + left.name + "/" + right.name + " L=" + _leftCalibration.Scale
                        + " R=" + _rightCalibration.Scale + " offsets=" + _leftCalibration.Offset + "/"
                        + _rightCalibration.Offset);
                }
            }
            _rigAnimator = best;
            if (_calibrated)
            {
                // Clearing _rigDirty stops further searches until a child change, an enable or an
                // invalid Animator starts one again.
                _rigDirty = false;
                _nextBoneSearch = 0f;   // whole rig known: no searching needed
            }
            // Assigned after the change test above, so that test compares the new bones against
            // the previous ones.
            _leftFoot = left;
            _rightFoot = right;
            // Emptied so the buffers hold no references to renderers or Animators between
            // searches.
            _rigSkins.Clear();
            _rigAnimators.Clear();
        }

        /// <summary>
        /// Drops all spawned objects and references; nulling _currentBiome makes the next ready
        /// LateUpdate instantiate again.
        /// </summary>
        private void ClearVisuals()
        {
            _standPoseValid = false;
            if (_leftInstance != null) Destroy(_leftInstance);
            if (_rightInstance != null) Destroy(_rightInstance);
            if (_leftWrap) Destroy(_leftWrap);
            if (_rightWrap) Destroy(_rightWrap);
            _leftWrap = null;
            _rightWrap = null;
            _leftWrapSkin = null;
            _rightWrapSkin = null;
            _leftInstance = null;
            _rightInstance = null;
            _leftSkin = null;
            _rightSkin = null;
            _currentBiome = null;
        }

        /// <summary>
        /// A change in this transform's direct children may swap the body, so a search is forced on
        /// the next frame.
        /// </summary>
        private void OnTransformChildrenChanged()
        {
            _rigDirty = true;
            _nextBoneSearch = 0f;
        }

        /// <summary>
        /// Re-enabling may follow a body swap, so the rig is searched again at once.
        /// </summary>
        private void OnEnable()
        {
            _rigDirty = true;
            _nextBoneSearch = 0f;
        }

        /// <summary>
        /// Boots are removed while disabled; they are built again by LateUpdate once the driver is
        /// enabled.
        /// </summary>
        private void OnDisable()
        {
            ClearVisuals();
        }

        private void OnDestroy()
        {
            Live.Remove(this);
            ClearVisuals();
        }
    }
}
