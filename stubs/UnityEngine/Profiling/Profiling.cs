// A stand-in for the Unity engine: profiling and diagnostics (ProfilerMarker, ProfilerRecorder, Profiler, FrameTiming,
// FrameTimingManager, Gizmos) and Unity.Collections.NativeArray. Frame timings are the player loop's own measured
// frame times; there is no GPU and no render thread, so those read 0. Gizmos draw nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }

    // Backed by a managed array; Dispose releases it, after which it can no longer be read.
    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        T[] m_Array;

        public NativeArray(T[] array, Allocator allocator)
        {
            if (array == null) throw new ArgumentNullException(nameof(array));
            m_Array = (T[])array.Clone();
        }

        public T this[int index]
        {
            get => Checked()[index];
            set => Checked()[index] = value;
        }

        T[] Checked() => m_Array ?? throw new ObjectDisposedException("The NativeArray has been deallocated, it is not allowed to access it");

        public void Dispose() { Checked(); m_Array = null; }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Checked()).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Unity.Profiling
{
    public readonly struct ProfilerCategory
    {
        readonly string m_Name;
        public ProfilerCategory(string categoryName) { m_Name = categoryName; }
        public string Name => m_Name ?? "";
        public override string ToString() => Name;

        public static ProfilerCategory Render => new ProfilerCategory("Render");
    }

    public struct ProfilerMarker
    {
        public ProfilerMarker(string name) { }

        public void Begin() { }
        public AutoScope Auto() => new AutoScope(this);

        public readonly struct AutoScope : IDisposable
        {
            internal AutoScope(ProfilerMarker marker) { marker.Begin(); }
            public void Dispose() { }
        }
    }

    [Flags]
    public enum ProfilerRecorderOptions
    {
        None = 0, StartImmediately = 1, KeepAliveDuringDomainReload = 2, CollectOnlyOnCurrentThread = 4,
        WrapAroundWhenCapacityReached = 8, SumAllSamplesInFrame = 16, GpuRecorder = 64,
        Default = WrapAroundWhenCapacityReached | SumAllSamplesInFrame | StartImmediately
    }

    // No part of the stand-in publishes a counter (the renderer draws nothing), so no recorder is valid: its value is 0.
    public struct ProfilerRecorder : IDisposable
    {
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1,
            ProfilerRecorderOptions options = ProfilerRecorderOptions.Default) => default;

        public bool Valid => false;
        public long LastValue => 0;

        public void Dispose() { }
    }
}

namespace UnityEngine.Profiling
{
    // No capture is written: the settings are kept.
    public static class Profiler
    {
        public static bool enabled { get; set; }
        public static bool enableBinaryLog { get; set; }
        public static string logFile { get; set; } = "";
        public static int maxUsedMemory { get; set; } = 16 * 1024 * 1024;
    }
}

namespace UnityEngine
{
    public struct FrameTiming
    {
        public double cpuFrameTime;
        public double cpuMainThreadFrameTime;
        public double cpuRenderThreadFrameTime;
        public double gpuFrameTime;
    }

    // The frame time is the wall-clock time between two passes of the player loop, measured by the loop itself.
    public static class FrameTimingManager
    {
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        static double s_LastFrameAt = -1, s_LastFrameMs;
        static bool s_HaveFrame;
        static readonly List<FrameTiming> s_Captured = new List<FrameTiming>();
        const int Keep = 64;

        static FrameTimingManager() { EngineHooks.Frames.Add((dt, unscaledDt) => OnFrame()); }

        static void OnFrame()
        {
            double now = s_Clock.Elapsed.TotalMilliseconds;
            if (s_LastFrameAt >= 0) { s_LastFrameMs = now - s_LastFrameAt; s_HaveFrame = true; }
            s_LastFrameAt = now;
        }

        public static void CaptureFrameTimings()
        {
            if (!s_HaveFrame) return;
            s_HaveFrame = false;
            s_Captured.Insert(0, new FrameTiming
            {
                cpuFrameTime = s_LastFrameMs,
                cpuMainThreadFrameTime = s_LastFrameMs,
            });
            if (s_Captured.Count > Keep) s_Captured.RemoveAt(Keep);
        }

        // Newest first, as many as were captured, asked for and fit.
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings)
        {
            if (timings == null) return 0;
            int n = (int)Math.Min(Math.Min(numFrames, (uint)timings.Length), (uint)s_Captured.Count);
            for (int i = 0; i < n; i++) timings[i] = s_Captured[i];
            return (uint)n;
        }
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }
}
