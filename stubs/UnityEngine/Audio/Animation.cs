// A stand-in for the Unity engine: Animator, AnimationClip and the playables the game drives (PlayableGraph,
// AnimationClipPlayable, AnimationPlayableOutput). Graphs keep their playables' time and speed, advance them on
// Evaluate (or each frame unless the update mode is Manual); no pose is written, since clips hold no curves here.
using System;
using System.Collections.Generic;
using UnityEngine.Playables;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }

    public sealed class Animator : Behaviour
    {
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; } = AnimatorCullingMode.AlwaysAnimate;
        public float speed { get; set; } = 1f;
    }

    public sealed class AnimationClip : Object
    {
        public AnimationClip() { }

        // Set by the stand-in's Resources from the placeholder's description.
        public float length { get; internal set; }
        public float frameRate { get; set; } = 60f;
        public bool legacy { get; set; }
        public bool empty => length <= 0f;
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock = 0, GameTime = 1, UnscaledGameTime = 2, Manual = 3 }
    public enum PlayState { Paused = 0, Playing = 1 }

    // The state behind a graph: its playables, and whether it still exists.
    internal sealed class GraphData
    {
        internal static readonly List<GraphData> s_Playing = new List<GraphData>();
        static GraphData()
        {
            EngineHooks.Frames.Add((dt, unscaledDt) =>
            {
                foreach (var g in s_Playing.ToArray())
                {
                    if (g.mode == DirectorUpdateMode.Manual) continue;
                    g.Advance(g.mode == DirectorUpdateMode.GameTime ? dt : unscaledDt);
                }
            });
        }

        internal string name;
        internal bool valid = true, playing;
        internal DirectorUpdateMode mode = DirectorUpdateMode.GameTime;
        internal readonly List<PlayableData> playables = new List<PlayableData>();
        internal int outputCount;

        internal void Advance(double dt)
        {
            foreach (var p in playables) if (p.playing) p.time += dt * p.speed;
        }
    }

    internal sealed class PlayableData
    {
        internal GraphData graph;
        internal double time, speed = 1.0, duration = double.MaxValue;
        internal bool playing = true;
        internal AnimationClip clip;
        internal bool applyFootIK = true;
        internal bool IsValid => graph != null && graph.valid;
    }

    public struct PlayableHandle
    {
        internal PlayableData data;
        public bool IsValid() => data != null && data.IsValid;
        public static PlayableHandle Null => default;
    }

    internal sealed class OutputData
    {
        internal GraphData graph;
        internal string name;
        internal PlayableData source;
    }

    public struct PlayableOutputHandle
    {
        internal OutputData data;
        public bool IsValid() => data != null && data.graph.valid;
    }

    public interface IPlayable { PlayableHandle GetHandle(); }
    public interface IPlayableOutput { PlayableOutputHandle GetHandle(); }

    public struct Playable : IPlayable
    {
        readonly PlayableHandle m_Handle;
        internal Playable(PlayableHandle handle) { m_Handle = handle; }
        public PlayableHandle GetHandle() => m_Handle;
        public static Playable Null => default;
    }

    public struct PlayableGraph
    {
        internal GraphData m_Data;

        public static PlayableGraph Create() => Create(null);
        public static PlayableGraph Create(string name) => new PlayableGraph { m_Data = new GraphData { name = name } };

        public bool IsValid() => m_Data != null && m_Data.valid;
        public bool IsPlaying() => IsValid() && m_Data.playing;
        public string GetEditorName() => m_Data?.name;
        public int GetPlayableCount() => IsValid() ? m_Data.playables.Count : 0;
        public int GetOutputCount() => IsValid() ? m_Data.outputCount : 0;

        public void Play()
        {
            Check();
            if (m_Data.playing) return;
            m_Data.playing = true;
            GraphData.s_Playing.Add(m_Data);
        }

        public void Stop()
        {
            Check();
            m_Data.playing = false;
            GraphData.s_Playing.Remove(m_Data);
        }

        public void Destroy()
        {
            Check();
            m_Data.valid = false;
            m_Data.playing = false;
            GraphData.s_Playing.Remove(m_Data);
        }

        public void SetTimeUpdateMode(DirectorUpdateMode value) { Check(); m_Data.mode = value; }
        public DirectorUpdateMode GetTimeUpdateMode() { Check(); return m_Data.mode; }

        public void Evaluate() => Evaluate(0f);
        public void Evaluate(float deltaTime) { Check(); m_Data.Advance(deltaTime); }

        void Check()
        {
            if (!IsValid()) throw new ArgumentException("The PlayableGraph is invalid; it is either null or has been destroyed.");
        }

        internal PlayableHandle AddPlayable(AnimationClip clip)
        {
            Check();
            var p = new PlayableData { graph = m_Data, clip = clip, duration = clip != null ? clip.length : double.MaxValue };
            m_Data.playables.Add(p);
            return new PlayableHandle { data = p };
        }
    }

    public static class PlayableExtensions
    {
        static PlayableData Data<U>(U playable) where U : struct, IPlayable
        {
            var h = playable.GetHandle();
            if (!h.IsValid()) throw new InvalidOperationException("This playable is not valid.");
            return h.data;
        }

        public static bool IsValid<U>(this U playable) where U : struct, IPlayable => playable.GetHandle().IsValid();
        public static void Destroy<U>(this U playable) where U : struct, IPlayable
        {
            var d = Data(playable);
            d.graph.playables.Remove(d);
            d.graph = null;
        }
        public static PlayableGraph GetGraph<U>(this U playable) where U : struct, IPlayable => new PlayableGraph { m_Data = Data(playable).graph };
        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable => Data(playable).time = value;
        public static double GetTime<U>(this U playable) where U : struct, IPlayable => Data(playable).time;
        public static void SetSpeed<U>(this U playable, double value) where U : struct, IPlayable => Data(playable).speed = value;
        public static double GetSpeed<U>(this U playable) where U : struct, IPlayable => Data(playable).speed;
        public static void SetDuration<U>(this U playable, double value) where U : struct, IPlayable => Data(playable).duration = value;
        public static double GetDuration<U>(this U playable) where U : struct, IPlayable => Data(playable).duration;
        public static void Play<U>(this U playable) where U : struct, IPlayable => Data(playable).playing = true;
        public static void Pause<U>(this U playable) where U : struct, IPlayable => Data(playable).playing = false;
        public static PlayState GetPlayState<U>(this U playable) where U : struct, IPlayable
            => Data(playable).playing ? PlayState.Playing : PlayState.Paused;
    }

    public static class PlayableOutputExtensions
    {
        public static bool IsOutputValid<U>(this U output) where U : struct, IPlayableOutput => output.GetHandle().IsValid();

        public static void SetSourcePlayable<U, V>(this U output, V value) where U : struct, IPlayableOutput where V : struct, IPlayable
        {
            var h = output.GetHandle();
            if (!h.IsValid()) throw new InvalidOperationException("This PlayableOutput is not valid.");
            h.data.source = value.GetHandle().data;
        }

        public static Playable GetSourcePlayable<U>(this U output) where U : struct, IPlayableOutput
            => new Playable(new PlayableHandle { data = output.GetHandle().data?.source });
    }
}

namespace UnityEngine.Animations
{
    public struct AnimationClipPlayable : IPlayable
    {
        readonly PlayableHandle m_Handle;
        AnimationClipPlayable(PlayableHandle handle) { m_Handle = handle; }

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) => new AnimationClipPlayable(graph.AddPlayable(clip));

        public PlayableHandle GetHandle() => m_Handle;
        public AnimationClip GetAnimationClip() => m_Handle.IsValid() ? m_Handle.data.clip : null;
        public bool GetApplyFootIK() => m_Handle.IsValid() && m_Handle.data.applyFootIK;
        public void SetApplyFootIK(bool value) { if (m_Handle.IsValid()) m_Handle.data.applyFootIK = value; }

        public static implicit operator Playable(AnimationClipPlayable playable) => new Playable(playable.m_Handle);
    }

    public struct AnimationPlayableOutput : IPlayableOutput
    {
        readonly PlayableOutputHandle m_Handle;
        readonly Animator m_Target;

        AnimationPlayableOutput(PlayableOutputHandle handle, Animator target) { m_Handle = handle; m_Target = target; }

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            if (!graph.IsValid()) throw new ArgumentException("The PlayableGraph is invalid.");
            graph.m_Data.outputCount++;
            return new AnimationPlayableOutput(new PlayableOutputHandle { data = new OutputData { graph = graph.m_Data, name = name } }, target);
        }

        public PlayableOutputHandle GetHandle() => m_Handle;
        public Animator GetTarget() => m_Target;
    }
}
