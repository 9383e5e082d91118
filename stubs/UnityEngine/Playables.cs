// Stand-in for Unity's Playables API (UnityEngine.Playables and UnityEngine.Animations): graphs,
// playables and outputs as plain state (connections, times, speeds, weights, controller states);
// no pose is evaluated.
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode
    {
        DSPClock,
        GameTime,
        UnscaledGameTime,
        Manual
    }

    internal sealed class GraphState
    {
        internal string name;
        internal DirectorUpdateMode mode;
        internal bool playing, destroyed;
        internal readonly List<PlayableNode> nodes = new List<PlayableNode>();
    }

    internal sealed class PlayableNode
    {
        internal GraphState graph;
        internal double time, speed = 1.0;
        internal readonly List<PlayableNode> inputs = new List<PlayableNode>();
        internal readonly List<float> weights = new List<float>();
        internal AnimationClip clip;
        internal bool footIK = true, playableIK;
        internal RuntimeAnimatorController controller;
        internal AnimatorState layer;
        internal readonly Dictionary<int, float> layerWeights = new Dictionary<int, float>();
        internal Animator target;
        internal PlayableNode source;

        internal PlayableNode(PlayableGraph graph, int inputCount = 0)
        {
            this.graph = graph.state;
            this.graph.nodes.Add(this);
            Resize(inputCount);
        }

        internal bool Valid => graph != null && !graph.destroyed;

        internal void Resize(int count)
        {
            while (inputs.Count < count)
            {
                inputs.Add(null);
                weights.Add(0f);
            }
        }
    }

    public interface IPlayable
    {
        internal PlayableNode Node { get; }
    }

    public interface IPlayableOutput
    {
        internal PlayableNode Node { get; }
    }

    public struct PlayableGraph
    {
        internal GraphState state;

        public static PlayableGraph Create(string name) => new PlayableGraph { state = new GraphState { name = name } };
        public bool IsValid() => state != null && !state.destroyed;
        public void SetTimeUpdateMode(DirectorUpdateMode value) => state.mode = value;
        public void Play() => state.playing = true;

        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort)
            where U : struct, IPlayable where V : struct, IPlayable
        {
            PlayableNode to = destination.Node;
            to.Resize(destinationInputPort + 1);
            to.inputs[destinationInputPort] = source.Node;
            return true;
        }

        // Advances every playable's local time, and the controller playables' states, by deltaTime.
        public void Evaluate(float deltaTime)
        {
            foreach (PlayableNode node in state.nodes)
            {
                node.time += deltaTime * node.speed;
                node.layer?.Advance(node.controller, (float)(deltaTime * node.speed));
            }
        }

        public void Destroy() => state.destroyed = true;
    }

    public static class PlayableExtensions
    {
        public static bool IsValid<U>(this U playable) where U : struct, IPlayable => playable.Node != null && playable.Node.Valid;
        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable => playable.Node.time = value;
        public static void SetSpeed<U>(this U playable, double value) where U : struct, IPlayable => playable.Node.speed = value;

        public static void SetInputWeight<U>(this U playable, int inputIndex, float weight) where U : struct, IPlayable
        {
            playable.Node.Resize(inputIndex + 1);
            playable.Node.weights[inputIndex] = weight;
        }
    }

    public static class PlayableOutputExtensions
    {
        public static void SetSourcePlayable<U, V>(this U output, V value) where U : struct, IPlayableOutput where V : struct, IPlayable
        {
            output.Node.source = value.Node;
        }
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationClipPlayable : IPlayable
    {
        private PlayableNode node;
        PlayableNode IPlayable.Node => node;

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
        {
            return new AnimationClipPlayable { node = new PlayableNode(graph) { clip = clip } };
        }

        public void SetApplyFootIK(bool value) => node.footIK = value;
        public void SetApplyPlayableIK(bool value) => node.playableIK = value;
    }

    public struct AnimationMixerPlayable : IPlayable
    {
        private PlayableNode node;
        PlayableNode IPlayable.Node => node;

        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount)
        {
            return new AnimationMixerPlayable { node = new PlayableNode(graph, inputCount) };
        }
    }

    public struct AnimatorControllerPlayable : IPlayable
    {
        private PlayableNode node;
        PlayableNode IPlayable.Node => node;

        public static AnimatorControllerPlayable Create(PlayableGraph graph, RuntimeAnimatorController controller)
        {
            return new AnimatorControllerPlayable { node = new PlayableNode(graph) { controller = controller, layer = new AnimatorState() } };
        }

        public void SetFloat(int id, float value) => node.layer.Set(id, AnimatorControllerParameterType.Float, value);
        public void SetInteger(int id, int value) => node.layer.Set(id, AnimatorControllerParameterType.Int, value);
        public void SetBool(int id, bool value) => node.layer.Set(id, AnimatorControllerParameterType.Bool, value);
        public void SetLayerWeight(int layerIndex, float weight) => node.layerWeights[layerIndex] = weight;

        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            if (layer <= 0 && node.controller) node.layer.Play(node.controller, node.controller.StateOf(stateNameHash), normalizedTime);
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => layerIndex == 0 ? node.layer.Info(node.controller) : default;
    }

    public struct AnimationPlayableOutput : IPlayableOutput
    {
        private PlayableNode node;
        PlayableNode IPlayableOutput.Node => node;

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            return new AnimationPlayableOutput { node = new PlayableNode(graph) { target = target } };
        }
    }
}
