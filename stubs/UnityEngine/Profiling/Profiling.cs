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
    public enum NativeArrayOptions { UninitializedMemory = 0, ClearMemory = 1 }

    // Backed by a managed array; Dispose releases it, after which IsCreated is false.
    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        T[] m_Array;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            m_Array = new T[length];
        }

        public NativeArray(T[] array, Allocator allocator)
        {
            if (array == null) throw new ArgumentNullException(nameof(array));
            m_Array = (T[])array.Clone();
        }

        public NativeArray(NativeArray<T> array, Allocator allocator) : this(array.ToArray(), allocator) { }

        public int Length => m_Array?.Length ?? 0;
        public bool IsCreated => m_Array != null;

        public T this[int index]
        {
            get => Checked()[index];
            set => Checked()[index] = value;
        }

        T[] Checked() => m_Array ?? throw new ObjectDisposedException("The NativeArray has been deallocated, it is not allowed to access it");

        public T[] ToArray() => (T[])Checked().Clone();
        public void CopyFrom(T[] array) => Array.Copy(array, Checked(), Length);
        public void CopyTo(T[] array) => Array.Copy(Checked(), array, Length);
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
        public static ProfilerCategory Scripts => new ProfilerCategory("Scripts");
        public static ProfilerCategory Memory => new ProfilerCategory("Memory");
        public static ProfilerCategory Internal => new ProfilerCategory("Internal");
        public static ProfilerCategory Audio => new ProfilerCategory("Audio");
        public static ProfilerCategory Physics => new ProfilerCategory("Physics");
    }

    public struct ProfilerMarker
    {
        readonly string m_Name;

        public ProfilerMarker(string name) { m_Name = name; }
        public ProfilerMarker(ProfilerCategory category, string name) { m_Name = name; }

        public void Begin() { }
        public void End() { }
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

    // The counters that parts of the stand-in publish each frame (e.g. the renderer's "Draw Calls Count").
    // A recorder is valid only for a counter that some part publishes.
    internal static class ProfilerCounters
    {
        internal static readonly Dictionary<string, long> Values = new Dictionary<string, long>();
        internal static void Set(string name, long value) => Values[name] = value;
    }

    public struct ProfilerRecorder : IDisposable
    {
        sealed class State { internal string name; internal bool running, disposed; }
        State m_State;

        public ProfilerRecorder(ProfilerCategory category, string statName, int capacity = 1,
            ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
        {
            m_State = new State { name = statName, running = (options & ProfilerRecorderOptions.StartImmediately) != 0 };
        }

        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1,
            ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
            => new ProfilerRecorder(category, statName, capacity, options | ProfilerRecorderOptions.StartImmediately);

        public bool Valid => m_State != null && !m_State.disposed && ProfilerCounters.Values.ContainsKey(m_State.name);
        public bool IsRunning => Valid && m_State.running;
        public long LastValue => IsRunning && ProfilerCounters.Values.TryGetValue(m_State.name, out var v) ? v : 0;
        public long CurrentValue => LastValue;
        public int Count => IsRunning ? 1 : 0;

        public void Start() { if (m_State != null) m_State.running = true; }
        public void Stop() { if (m_State != null) m_State.running = false; }
        public void Reset() { }
        public void Dispose() { if (m_State != null) { m_State.disposed = true; m_State.running = false; } }
    }
}

namespace UnityEngine.Profiling
{
    // No capture is written: the settings are kept, and memory figures come from the .NET heap.
    public static class Profiler
    {
        public static bool supported => false;
        public static bool enabled { get; set; }
        public static bool enableBinaryLog { get; set; }
        public static string logFile { get; set; } = "";
        public static int maxUsedMemory { get; set; } = 16 * 1024 * 1024;

        public static void BeginSample(string name) { }
        public static void EndSample() { }
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetTotalReservedMemoryLong() => GC.GetGCMemoryInfo().HeapSizeBytes;
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
        public static long GetMonoHeapSizeLong() => GC.GetGCMemoryInfo().HeapSizeBytes;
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
        public ulong frameStartTimestamp;
        public uint syncInterval;
        public float heightScale;
        public float widthScale;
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

        public static bool IsFeatureEnabled() => true;

        public static void CaptureFrameTimings()
        {
            if (!s_HaveFrame) return;
            s_HaveFrame = false;
            s_Captured.Insert(0, new FrameTiming
            {
                cpuFrameTime = s_LastFrameMs,
                cpuMainThreadFrameTime = s_LastFrameMs,
                frameStartTimestamp = (ulong)Stopwatch.GetTimestamp(),
                heightScale = 1f,
                widthScale = 1f,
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

        public static ulong GetCpuTimerFrequency() => (ulong)Stopwatch.Frequency;
        public static ulong GetGpuTimerFrequency() => 0;
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }
}
