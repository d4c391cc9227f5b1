// A stand-in for the Unity engine: Time. Each frame the unscaled clock advances by 1/60 s (or 1/captureFramerate)
// and the scaled clock by that times timeScale; realtimeSinceStartup follows the unscaled clock.
namespace UnityEngine
{
    public static class Time
    {
        internal const double FrameSeconds = 1.0 / 60.0;
        internal static double s_Time, s_UnscaledTime, s_FixedTime, s_DeltaTime, s_UnscaledDeltaTime;
        internal static bool s_InFixedStep;
        static float s_TimeScale = 1f, s_FixedDelta = 0.02f;
        const float MaxDelta = 1f / 3f;   // Unity's default maximumDeltaTime: the most a frame adds to the scaled clock

        internal static void Reset()
        {
            s_Time = s_UnscaledTime = s_FixedTime = s_DeltaTime = s_UnscaledDeltaTime = 0;
            s_InFixedStep = false; s_TimeScale = 1f; s_FixedDelta = 0.02f;
            frameCount = 0; captureFramerate = 0;
        }

        // One frame's advance of both clocks.
        internal static void Advance()
        {
            double dt = captureFramerate > 0 ? 1.0 / captureFramerate : FrameSeconds;
            frameCount++;
            s_UnscaledDeltaTime = dt;
            s_UnscaledTime += dt;
            s_DeltaTime = System.Math.Min(dt, MaxDelta) * s_TimeScale;
            s_Time += s_DeltaTime;
        }

        // Inside FixedUpdate, time and deltaTime are the fixed step's, as in Unity.
        public static float time => (float)timeAsDouble;
        public static double timeAsDouble => s_InFixedStep ? s_FixedTime : s_Time;
        public static float deltaTime => s_InFixedStep ? s_FixedDelta : (float)s_DeltaTime;
        public static float unscaledDeltaTime => (float)s_UnscaledDeltaTime;
        public static float fixedTime => (float)s_FixedTime;
        public static float fixedDeltaTime { get => s_FixedDelta; set => s_FixedDelta = System.Math.Max(0.0001f, value); }
        public static float timeScale
        {
            get => s_TimeScale;
            set
            {
                if (value < 0 || float.IsNaN(value)) { Debug.LogError("Time.timeScale is out of range."); return; }
                s_TimeScale = value;
            }
        }
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => (float)s_UnscaledTime;
        public static double realtimeSinceStartupAsDouble => s_UnscaledTime;
        public static int captureFramerate { get; set; }
    }
}
