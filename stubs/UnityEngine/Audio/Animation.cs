// A stand-in for the Unity engine: Animator, AnimationClip and the playables the game drives (PlayableGraph,
// AnimationClipPlayable, AnimationPlayableOutput). Graphs and playables know only whether they are still valid;
// no pose is written, since clips hold no curves here.
using System;
using UnityEngine.Playables;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }

    public sealed class Animator : Behaviour
    {
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; } = AnimatorCullingMode.AlwaysAnimate;
    }

    public sealed class AnimationClip : Object
    {
        public AnimationClip() { }

        // A placeholder clip (the stand-in's Resources) has no curves and no length.
        public float length { get; }
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock = 0, GameTime = 1, UnscaledGameTime = 2, Manual = 3 }

    // The state behind a graph: whether it still exists.
    internal sealed class GraphData
    {
        internal bool valid = true;
    }

    internal sealed class PlayableData
    {
        internal GraphData graph;
        internal bool IsValid => graph != null && graph.valid;
    }

    public struct PlayableHandle
    {
        internal PlayableData data;
        public bool IsValid() => data != null && data.IsValid;
    }

    internal sealed class OutputData
    {
        internal GraphData graph;
    }

    public struct PlayableOutputHandle
    {
        internal OutputData data;
        public bool IsValid() => data != null && data.graph.valid;
    }

    public interface IPlayable { PlayableHandle GetHandle(); }
    public interface IPlayableOutput { PlayableOutputHandle GetHandle(); }

    public struct PlayableGraph
    {
        internal GraphData m_Data;

        public static PlayableGraph Create(string name) => new PlayableGraph { m_Data = new GraphData() };

        public bool IsValid() => m_Data != null && m_Data.valid;

        /// <summary>
        /// Play and Stop only check that the graph is valid here; in Unity they start and stop the
        /// graph advancing its playables.
        /// </summary>
        public void Play() => Check();
        public void Stop() => Check();

        public void Destroy()
        {
            Check();
            m_Data.valid = false;
        }

        /// <summary>
        /// The mode is ignored here, unlike Unity, where the graph then takes its time from the
        /// chosen clock.
        /// </summary>
        public void SetTimeUpdateMode(DirectorUpdateMode value) => Check();

        public void Evaluate() => Evaluate(0f);
        public void Evaluate(float deltaTime) => Check();

        void Check()
        {
            if (!IsValid()) throw new ArgumentException("The PlayableGraph is invalid; it is either null or has been destroyed.");
        }

        internal PlayableHandle AddPlayable()
        {
            Check();
            return new PlayableHandle { data = new PlayableData { graph = m_Data } };
        }
    }

    public static class PlayableExtensions
    {
        static void Check<U>(U playable) where U : struct, IPlayable
        {
            if (!playable.GetHandle().IsValid()) throw new InvalidOperationException("This playable is not valid.");
        }

        /// <summary>
        /// The time and speed values are dropped here, whereas Unity sets the playable's local time
        /// and its playback speed from them.
        /// </summary>
        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable => Check(playable);
        public static void SetSpeed<U>(this U playable, double value) where U : struct, IPlayable => Check(playable);
    }

    public static class PlayableOutputExtensions
    {
        public static void SetSourcePlayable<U, V>(this U output, V value) where U : struct, IPlayableOutput where V : struct, IPlayable
        {
            if (!output.GetHandle().IsValid()) throw new InvalidOperationException("This PlayableOutput is not valid.");
        }
    }
}

namespace UnityEngine.Animations
{
    public struct AnimationClipPlayable : IPlayable
    {
        readonly PlayableHandle m_Handle;
        AnimationClipPlayable(PlayableHandle handle) { m_Handle = handle; }

        /// <summary>
        /// The clip is ignored in this stub, while Unity's playable plays that clip.
        /// </summary>
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) => new AnimationClipPlayable(graph.AddPlayable());

        public PlayableHandle GetHandle() => m_Handle;
        public void SetApplyFootIK(bool value) { }
    }

    public struct AnimationPlayableOutput : IPlayableOutput
    {
        readonly PlayableOutputHandle m_Handle;

        AnimationPlayableOutput(PlayableOutputHandle handle) { m_Handle = handle; }

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            if (!graph.IsValid()) throw new ArgumentException("The PlayableGraph is invalid.");
            return new AnimationPlayableOutput(new PlayableOutputHandle { data = new OutputData { graph = graph.m_Data } });
        }

        public PlayableOutputHandle GetHandle() => m_Handle;
    }
}
