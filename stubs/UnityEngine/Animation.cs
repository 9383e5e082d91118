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
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes
    }

    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
        public int nameHash => Animator.StringToHash(name);
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
        public float weight { get; internal set; }
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
        public float normalizedTime { get; internal set; }
        public float length { get; internal set; }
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
        public static Avatar BuildHumanAvatar(GameObject go, HumanDescription humanDescription)
        {
            return new Avatar { isHuman = humanDescription.human != null && humanDescription.human.Length > 0, humanDescription = humanDescription };
        }
    }

    public class RuntimeAnimatorController : Object
    {
        // Stand-in for the controller asset's states: a trigger (or Play) of a state's name plays its
        // clip on layer 0. A trigger named like one of the clips plays that clip as well.
        public readonly Dictionary<string, AnimationClip> states = new Dictionary<string, AnimationClip>();

        public virtual AnimationClip[] animationClips => states.Values.Where(c => c != null).Distinct().ToArray();

        internal virtual IEnumerable<string> StateNames => states.Keys.Concat(states.Values.Where(c => c != null).Select(c => c.name));

        internal virtual AnimationClip ClipOf(string state)
        {
            if (states.TryGetValue(state, out AnimationClip clip)) return clip;
            return states.Values.FirstOrDefault(c => c != null && c.name == state);
        }

        internal string StateOf(int hash) => StateNames.FirstOrDefault(n => Animator.StringToHash(n) == hash);
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        private readonly Dictionary<AnimationClip, AnimationClip> overrides = new Dictionary<AnimationClip, AnimationClip>();

        public AnimatorOverrideController(RuntimeAnimatorController controller) => runtimeAnimatorController = controller;

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        private AnimationClip[] Originals => runtimeAnimatorController ? runtimeAnimatorController.animationClips : new AnimationClip[0];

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
        internal override IEnumerable<string> StateNames => runtimeAnimatorController ? runtimeAnimatorController.StateNames : Enumerable.Empty<string>();

        internal override AnimationClip ClipOf(string state)
        {
            AnimationClip original = runtimeAnimatorController ? runtimeAnimatorController.ClipOf(state) : null;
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
            foreach (KeyValuePair<AnimationClip, AnimationClip> pair in overrides)
                if (pair.Key) this[pair.Key] = pair.Value;
        }
    }

    // One layer's parameters and played state, shared by Animator and AnimatorControllerPlayable.
    internal sealed class AnimatorState
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
        internal readonly Dictionary<int, AnimatorControllerParameterType> kinds = new Dictionary<int, AnimatorControllerParameterType>();
        internal string state;
        internal float normalizedTime;

        internal void Set(int hash, AnimatorControllerParameterType kind, object value)
        {
            kinds[hash] = kind;
            values[hash] = value;
        }

        internal T Get<T>(int hash) => values.TryGetValue(hash, out object v) && v is T t ? t : default;

        internal void Play(RuntimeAnimatorController controller, string name, float time)
        {
            if (name == null || !controller || !controller.ClipOf(name)) return;
            state = name;
            normalizedTime = time;
        }

        internal void Advance(RuntimeAnimatorController controller, float deltaTime)
        {
            AnimationClip clip = state != null && controller ? controller.ClipOf(state) : null;
            if (!clip || normalizedTime >= 1f) state = null;
            else normalizedTime += deltaTime / Mathf.Max(clip.length, 0.001f);
        }

        internal AnimatorStateInfo Info(RuntimeAnimatorController controller)
        {
            AnimationClip clip = state != null && controller ? controller.ClipOf(state) : null;
            if (!clip) return default;
            return new AnimatorStateInfo { fullPathHash = Animator.StringToHash(state), normalizedTime = normalizedTime, length = clip.length };
        }
    }

    public class Animator : Behaviour
    {
        private static readonly List<Animator> All = new List<Animator>();
        private static readonly Dictionary<int, string> Names = new Dictionary<int, string>();
        [SerializeField] private RuntimeAnimatorController m_Controller;
        [SerializeField] private Avatar m_Avatar;
        [SerializeField] private bool m_ApplyRootMotion;
        private readonly AnimatorState layer = new AnimatorState();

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
            layer.kinds.Select(k => new AnimatorControllerParameter { name = Names.TryGetValue(k.Key, out string n) ? n : string.Empty, type = k.Value }).ToArray();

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
            Names[(int)hash] = name;
            return (int)hash;
        }

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman || m_Avatar.humanDescription.human == null) return null;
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

        public void SetTrigger(string name)
        {
            int hash = StringToHash(name);
            layer.Set(hash, AnimatorControllerParameterType.Trigger, true);
            if (!m_Controller || !m_Controller.ClipOf(name)) return;
            layer.Play(m_Controller, name, 0f);
            layer.values[hash] = false;
        }

        public void SetBool(string name, bool value) => layer.Set(StringToHash(name), AnimatorControllerParameterType.Bool, value);
        public bool GetBool(int id) => layer.Get<bool>(id);
        public float GetFloat(int id) => layer.Get<float>(id);
        public int GetInteger(int id) => layer.Get<int>(id);
        public float GetLayerWeight(int layerIndex) => layerIndex == 0 ? 1f : 0f;

        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            if (layer <= 0 && m_Controller) this.layer.Play(m_Controller, m_Controller.StateOf(stateNameHash), normalizedTime);
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => layerIndex == 0 ? layer.Info(m_Controller) : default;

        public void GetCurrentAnimatorClipInfo(int layerIndex, List<AnimatorClipInfo> clips)
        {
            clips.Clear();
            AnimationClip clip = layerIndex == 0 && layer.state != null && m_Controller ? m_Controller.ClipOf(layer.state) : null;
            if (clip) clips.Add(new AnimatorClipInfo { clip = clip, weight = 1f });
        }

        internal static void Advance(float deltaTime)
        {
            foreach (Animator a in All.ToArray())
                if (a.isActiveAndEnabled) a.layer.Advance(a.m_Controller, deltaTime * a.speed);
        }
    }
}
