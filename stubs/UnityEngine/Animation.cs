// Stand-in for Unity's animation types: Animator (parameters, one played state on layer 0 whose
// normalized time advances each frame, humanoid bones through its Avatar), controllers, override
// controllers, clips and avatars. No pose is evaluated.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        /// <summary>
        /// LeftToes and RightToes are 11 and 12 here, but in Unity they are 19 and 20, after the
        /// shoulder, arm and hand bones that this stub lacks.
        /// </summary>
        LeftToes, RightToes
    }

    public enum AnimatorControllerParameterType
    {
        Float,
        Int,
        Bool
    }

    public class AnimatorControllerParameter
    {
        public AnimatorControllerParameterType type { get; internal set; }
        public int nameHash { get; internal set; }
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
        public float normalizedTime { get; internal set; }
    }

    public class AnimationClip : Object
    {
        public float length { get; internal set; } = 1f;
        public bool isHumanMotion { get; internal set; }
    }

    public struct SkeletonBone
    {
        public string name;
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 scale;
    }

    // humanName is the HumanBodyBones name (for example "LeftFoot"); boneName names the rig's transform.
    public struct HumanBone
    {
        public string boneName { get; set; }
        public string humanName { get; set; }
    }

    public struct HumanDescription
    {
        public HumanBone[] human;
        public SkeletonBone[] skeleton;
    }

    public class Avatar : Object
    {
        public bool isHuman { get; internal set; }
        public HumanDescription humanDescription { get; internal set; }
    }

    public static class AvatarBuilder
    {
        /// <summary>
        /// Here the GameObject is ignored and the mapping is not checked, so any non-empty human
        /// array gives a human avatar, whereas Unity builds the avatar against go's hierarchy and
        /// marks a bad mapping as not valid.
        /// </summary>
        public static Avatar BuildHumanAvatar(GameObject go, HumanDescription humanDescription)
        {
            return new Avatar { isHuman = humanDescription.human != null && humanDescription.human.Length > 0, humanDescription = humanDescription };
        }
    }

    public class RuntimeAnimatorController : Object
    {
        // Stand-in for the controller asset's states: a trigger (or Play) of a state's name plays its
        // clip on layer 0.
        public readonly Dictionary<string, AnimationClip> states = new Dictionary<string, AnimationClip>();

        public virtual AnimationClip[] animationClips => states.Values.Distinct().ToArray();

        internal virtual IEnumerable<string> StateNames => states.Keys;

        internal virtual AnimationClip ClipOf(string state) => states.TryGetValue(state, out AnimationClip clip) ? clip : null;

        internal string StateOf(int hash) => StateNames.FirstOrDefault(n => Animator.StringToHash(n) == hash);
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        private readonly Dictionary<AnimationClip, AnimationClip> overrides = new Dictionary<AnimationClip, AnimationClip>();

        public AnimatorOverrideController(RuntimeAnimatorController controller) => runtimeAnimatorController = controller;

        public RuntimeAnimatorController runtimeAnimatorController { get; }

        private AnimationClip[] Originals => runtimeAnimatorController.animationClips;

        public AnimationClip this[AnimationClip original]
        {
            get => overrides.TryGetValue(original, out AnimationClip clip) && clip ? clip : original;
            set
            {
                if (value) overrides[original] = value;
                else overrides.Remove(original);
            }
        }

        public AnimationClip this[string name]
        {
            get
            {
                AnimationClip original = Originals.FirstOrDefault(c => c.name == name);
                return original ? this[original] : null;
            }
        }

        public override AnimationClip[] animationClips => Originals.Select(c => this[c]).ToArray();
        internal override IEnumerable<string> StateNames => runtimeAnimatorController.StateNames;

        internal override AnimationClip ClipOf(string state)
        {
            AnimationClip original = runtimeAnimatorController.ClipOf(state);
            return original ? this[original] : null;
        }

        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            overrides.Clear();
            foreach (AnimationClip original in Originals)
                overrides.Add(new KeyValuePair<AnimationClip, AnimationClip>(original, this.overrides.TryGetValue(original, out AnimationClip clip) ? clip : null));
        }

        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            foreach (KeyValuePair<AnimationClip, AnimationClip> pair in overrides) this[pair.Key] = pair.Value;
        }
    }

    // One layer's played state, shared by Animator and AnimatorControllerPlayable.
    internal sealed class AnimatorState
    {
        internal string state;
        internal float normalizedTime;

        internal void Play(RuntimeAnimatorController controller, string name, float time)
        {
            if (name == null || !controller.ClipOf(name)) return;
            state = name;
            normalizedTime = time;
        }

        internal void Advance(RuntimeAnimatorController controller, float deltaTime)
        {
            AnimationClip clip = state != null ? controller.ClipOf(state) : null;
            // Here a state is dropped once it reaches its end, after which the state info is
            // default and no clip is reported, whereas in Unity it stays current and
            // normalizedTime keeps rising past 1. For example, a 2-second clip at deltaTime 0.5
            // reaches 1 after four frames and is cleared on the fifth.
            if (!clip || normalizedTime >= 1f) state = null;
            else normalizedTime += deltaTime / Mathf.Max(clip.length, 0.001f);
        }

        internal AnimatorStateInfo Info()
        {
            if (state == null) return default;
            return new AnimatorStateInfo { fullPathHash = Animator.StringToHash(state), normalizedTime = normalizedTime };
        }
    }

    public class Animator : Behaviour
    {
        private static readonly List<Animator> All = new List<Animator>();
        [SerializeField] private RuntimeAnimatorController m_Controller;
        [SerializeField] private Avatar m_Avatar;
        [SerializeField] private bool m_ApplyRootMotion;
        private readonly AnimatorState layer = new AnimatorState();
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();
        private readonly Dictionary<int, AnimatorControllerParameterType> kinds = new Dictionary<int, AnimatorControllerParameterType>();

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => m_Controller;
            set
            {
                if (m_Controller == value) return;
                m_Controller = value;
                layer.state = null;
            }
        }

        public Avatar avatar { get => m_Avatar; set => m_Avatar = value; }
        public bool applyRootMotion { get => m_ApplyRootMotion; set => m_ApplyRootMotion = value; }
        public float speed { get; set; } = 1f;
        public bool isHuman => m_Avatar && m_Avatar.isHuman;
        public bool isInitialized => isActiveAndEnabled && m_Controller;
        public int layerCount => m_Controller ? 1 : 0;

        public AnimatorControllerParameter[] parameters =>
            kinds.Select(k => new AnimatorControllerParameter { nameHash = k.Key, type = k.Value }).ToArray();

        internal override void OnAttached() => All.Add(this);

        internal override void Kill()
        {
            base.Kill();
            All.Remove(this);
        }

        public static int StringToHash(string name)
        {
            uint hash = 2166136261;
            foreach (char c in name) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman) return null;
            string human = humanBoneId.ToString();
            foreach (HumanBone bone in m_Avatar.humanDescription.human)
                if (bone.humanName == human) return Find(transform, bone.boneName);
            return null;
        }

        private static Transform Find(Transform t, string name)
        {
            if (t.name == name) return t;
            foreach (Transform child in t.Children)
            {
                Transform found = Find(child, name);
                if (found != null) return found;
            }
            return null;
        }

        private void Set(string name, AnimatorControllerParameterType kind, object value)
        {
            kinds[StringToHash(name)] = kind;
            values[StringToHash(name)] = value;
        }

        private T Get<T>(int id) => values.TryGetValue(id, out object v) && v is T t ? t : default;

        // A trigger naming one of the controller's states plays it; it is used up at once.
        public void SetTrigger(string name)
        {
            if (m_Controller) layer.Play(m_Controller, name, 0f);
        }

        /// <summary>
        /// A name that was never set becomes a new parameter here, unlike Unity, where parameters
        /// come from the controller and setting an unknown one only logs a warning.
        /// </summary>
        public void SetBool(string name, bool value) => Set(name, AnimatorControllerParameterType.Bool, value);
        public bool GetBool(int id) => Get<bool>(id);
        public float GetFloat(int id) => Get<float>(id);
        public int GetInteger(int id) => Get<int>(id);
        // The one layer is the base layer, which always has full weight.
        public float GetLayerWeight(int layerIndex) => 1f;

        /// <summary>
        /// The layer argument is ignored, an unknown hash is skipped silently and a missing
        /// controller throws, whereas Unity warns in the last two cases.
        /// </summary>
        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            this.layer.Play(m_Controller, m_Controller.StateOf(stateNameHash), normalizedTime);
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => layer.Info();

        public void GetCurrentAnimatorClipInfo(int layerIndex, List<AnimatorClipInfo> clips)
        {
            clips.Clear();
            if (layer.state != null) clips.Add(new AnimatorClipInfo { clip = m_Controller.ClipOf(layer.state) });
        }

        internal static void Advance(float deltaTime)
        {
            foreach (Animator a in All)
                if (a.isActiveAndEnabled) a.layer.Advance(a.m_Controller, deltaTime * a.speed);
        }
    }
}
