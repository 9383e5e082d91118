// Stand-in for Unity's Playables API (UnityEngine.Playables and UnityEngine.Animations): graphs,
// playables and outputs. No pose is evaluated, so only what can be read back is kept: whether a
// graph is destroyed, and the state a controller playable plays (Play, Evaluate,
// GetCurrentAnimatorStateInfo). Times, speeds, weights, IK flags, parameters and connections have
// no reader here and are not kept.
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode
    {
        Manual
    }

    internal sealed class GraphState
    {
        internal bool destroyed;
        internal readonly List<PlayableNode> nodes = new List<PlayableNode>();
    }

    // A playable in its graph; a controller playable also has its controller and played state.
    internal sealed class PlayableNode
    {
        internal readonly GraphState graph;
        internal RuntimeAnimatorController controller;
        internal AnimatorState layer;

        internal PlayableNode(PlayableGraph graph)
        {
            this.graph = graph.state;
            this.graph.nodes.Add(this);
        }
    }

    public interface IPlayable
    {
        internal PlayableNode Node { get; }
    }

    public interface IPlayableOutput
    {
    }

    public struct PlayableGraph
    {
        internal GraphState state;

        public static PlayableGraph Create(string name) => new PlayableGraph { state = new GraphState() };
        public bool IsValid() => state != null && !state.destroyed;

        public void SetTimeUpdateMode(DirectorUpdateMode value)
        {
        }

        public void Play()
        {
        }

        // True when both playables belong to this graph.
        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort)
            where U : struct, IPlayable where V : struct, IPlayable
        {
            return source.Node.graph == state && destination.Node.graph == state;
        }

        // Advances the controller playables' played states by deltaTime.
        public void Evaluate(float deltaTime)
        {
            // Every controller playable in the graph advances, whether or not it is connected to
            // an output; Unity evaluates only what the outputs reach.
            foreach (PlayableNode node in state.nodes) node.layer?.Advance(node.controller, deltaTime);
        }

        public void Destroy() => state.destroyed = true;
    }

    public static class PlayableExtensions
    {
        public static bool IsValid<U>(this U playable) where U : struct, IPlayable => playable.Node != null && !playable.Node.graph.destroyed;

        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable
        {
        }

        public static void SetSpeed<U>(this U playable, double value) where U : struct, IPlayable
        {
        }

        public static void SetInputWeight<U>(this U playable, int inputIndex, float weight) where U : struct, IPlayable
        {
        }
    }

    public static class PlayableOutputExtensions
    {
        public static void SetSourcePlayable<U, V>(this U output, V value) where U : struct, IPlayableOutput where V : struct, IPlayable
        {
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
            return new AnimationClipPlayable { node = new PlayableNode(graph) };
        }

        public void SetApplyFootIK(bool value)
        {
        }

        public void SetApplyPlayableIK(bool value)
        {
        }
    }

    public struct AnimationMixerPlayable : IPlayable
    {
        private PlayableNode node;
        PlayableNode IPlayable.Node => node;

        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount)
        {
            return new AnimationMixerPlayable { node = new PlayableNode(graph) };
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

        public void SetFloat(int id, float value)
        {
        }

        public void SetInteger(int id, int value)
        {
        }

        public void SetBool(int id, bool value)
        {
        }

        public void SetLayerWeight(int layerIndex, float weight)
        {
        }

        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            node.layer.Play(node.controller, node.controller.StateOf(stateNameHash), normalizedTime);
        }

        /// <summary>
        /// The layer index is ignored, so every layer reads the one kept state.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => node.layer.Info();
    }

    public struct AnimationPlayableOutput : IPlayableOutput
    {
        /// <summary>
        /// This returns a default output that keeps neither the graph nor the target; in Unity the
        /// output is valid and drives the Animator.
        /// </summary>
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) => default;
    }
}
