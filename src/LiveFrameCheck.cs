/*
 * Command-line driven frame measurement. BenchBoot runs after the first scene load: it reads the
 * skip flags and can start a BenchDriver run. AttachIfRequested creates this component only when
 * -cinderFrameCheck is followed by a directory. Update then records each frame's unscaled time,
 * logs a summary every 5 s and schedules screenshots. Inside an optional window it hides
 * renderers, samples frame timings and render counters, keeps a binary profiler log for the first
 * 10 s, and writes budget.json. It quits at endAt.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Unity.Profiling;

namespace Cinder
{
    /// <summary>
    /// Measures a running game for a fixed number of seconds: logs frame times every five seconds, saves screenshots,
    /// and over an optional window records frame timings, render counters and a short profiler capture into
    /// budget.json.
    /// </summary>
    public sealed class LiveFrameCheck : MonoBehaviour
    {
        string dir;
        string profileFile;
        bool profiling;
        float shotEvery;
        float endAt;
        float nextShot;
        float nextReport;
        float started;
        /// <summary>
        /// -1 means no measurement window; it is reset to -1 once budget.json is written, so the
        /// window runs once.
        /// </summary>
        float windowStart = -1f;
        float windowLength;
        int shots;

        /// <summary>
        /// Holds frame times since the last 5 s report, while all keeps every frame of the run.
        /// </summary>
        readonly List<float> window = new(512);
        readonly List<float> all = new(8192);
        /// <summary>
        /// Single-slot array reused for each GetLatestTimings call to avoid allocating per frame.
        /// </summary>
        readonly FrameTiming[] timing = new FrameTiming[1];
        readonly List<double> cpuMain = new();
        readonly List<double> cpuRender = new();
        readonly List<double> gpu = new();
        readonly List<double> frame = new();
        /// <summary>
        /// Both dictionaries are keyed by CounterNames and filled together in AttachIfRequested.
        /// </summary>
        readonly Dictionary<string, List<long>> counters = new();
        readonly Dictionary<string, ProfilerRecorder> recorders = new();

        /// <summary>
        /// Render-category profiler counters sampled once per frame inside the window.
        /// </summary>
        static readonly string[] CounterNames =
        {
            "Batches Count",
            "SetPass Calls Count",
            "Draw Calls Count",
            "Triangles Count",
            "Vertices Count",
            "Shadow Casters Count",
            "Visible Skinned Meshes Count"
        };

        /// <summary>
        /// Name prefixes from -cinderHide; hidden makes sure the hiding pass runs once.
        /// </summary>
        string[] hide;
        bool hidden;

        /// <summary>Set when the player was launched with <c>-cinderFrameBench</c>.</summary>
        public static bool BenchInPlayer { get; private set; }

        void OnApplicationQuit()
        {
            // Restores the stashed save only when this process both ran a bench and did the
            // stashing.
            if (BenchInPlayer && SaveStash.StashedByThisProcess) SaveStash.Restore();
        }

        public static bool SkipForeground { get; private set; }
        public static bool SkipTreads { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void BenchBoot()
        {
            string[] args = Environment.GetCommandLineArgs();
            // These flags are read whether or not a bench is requested.
            SkipForeground = Array.IndexOf(args, "-cinderNoForeground") >= 0;
            SkipTreads = Array.IndexOf(args, "-cinderNoTreads") >= 0;
            int bench = Array.IndexOf(args, "-cinderFrameBench");
            // A flag that is the last argument has no value and is ignored.
            if (bench < 0 || bench + 1 >= args.Length) return;
            BenchInPlayer = true;
            BenchDriver.Begin(args[bench + 1]);
            Debug.Log($"[FrameCheck] bench {args[bench + 1]} driving the level");
        }

        public static void AttachIfRequested(Transform parent)
        {
            string[] args = Environment.GetCommandLineArgs();
            int index = Array.IndexOf(args, "-cinderFrameCheck");
            if (index < 0 || index + 1 >= args.Length) return;

            var check = new GameObject("Live frame check").AddComponent<LiveFrameCheck>();
            check.transform.SetParent(parent, false);
            check.dir = args[index + 1];
            check.shotEvery = Read(args, "-cinderFrameShotEvery", 10f);
            check.started = Time.realtimeSinceStartup;
            check.endAt = check.started + Read(args, "-cinderFrameSeconds", 60f);
            // The first screenshot and the first report both come 5 s after attach.
            check.nextShot = check.started + 5f;
            check.nextReport = check.started + 5f;
            int profile = Array.IndexOf(args, "-cinderFrameProfile");
            if (profile >= 0 && profile + 1 < args.Length) check.profileFile = args[profile + 1];
            int window = Array.IndexOf(args, "-cinderFrameWindow");
            if (window >= 0 && window + 1 < args.Length)
            {
                // For example "30,20" starts the window at 30 s and lasts 20 s, while "30" alone
                // gives a 60 s window; float.Parse throws on malformed text.
                string[] span = args[window + 1].Split(',');
                check.windowStart = float.Parse(span[0], CultureInfo.InvariantCulture);
                check.windowLength = span.Length > 1 ? float.Parse(span[1], CultureInfo.InvariantCulture) : 60f;
            }
            int hide = Array.IndexOf(args, "-cinderHide");
            if (hide >= 0 && hide + 1 < args.Length) check.hide = args[hide + 1].Split(',');

            Directory.CreateDirectory(check.dir);
            // Uncaps the frame rate so timings show real cost; Update re-applies this every frame.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1;
            foreach (string name in CounterNames)
            {
                // A capacity of 1 keeps only the latest value, which is all Sample reads.
                check.recorders[name] = ProfilerRecorder.StartNew(ProfilerCategory.Render, name, 1, ProfilerRecorderOptions.Default);
                check.counters[name] = new List<long>();
            }
            Debug.Log($"[FrameCheck] {SystemInfo.graphicsDeviceName} {Screen.width}x{Screen.height}, frames to {check.dir}");
        }

        /// <summary>
        /// Returns the fallback when the flag is absent, has no value, or does not parse as an
        /// invariant-culture float.
        /// </summary>
        static float Read(string[] args, string name, float fallback)
        {
            int index = Array.IndexOf(args, name);
            return index >= 0 && index + 1 < args.Length
                && float.TryParse(args[index + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
                    ? value : fallback;
        }

        void Update()
        {
            // Unscaled time, so pausing or slow motion does not distort the measurements.
            float ms = Time.unscaledDeltaTime * 1000f;
            window.Add(ms);
            all.Add(ms);
            float now = Time.realtimeSinceStartup;
            float elapsed = now - started;
            if (now >= nextReport)
            {
                Debug.Log("[FrameCheck] " + Summary(window, elapsed));
                window.Clear();
                nextReport = now + 5f;
            }
            if (now >= nextShot)
            {
                // For example shots = 3 at 42.7 s gives live-03-t043s.png, because the 000 format
                // rounds.
                StartCoroutine(Grab(Path.Combine(dir, $"live-{shots++:00}-t{elapsed:000}s.png")));
                // Counted from this frame, so the spacing between shots grows by up to one frame
                // each time.
                nextShot = now + shotEvery;
            }
            if (windowStart >= 0f)
            {
                // The hiding pass runs once, 3 s before the window opens.
                if (!hidden && hide != null && elapsed >= windowStart - 3f) { Hide(); hidden = true; }
                // Samples the half-open interval [windowStart, windowStart + windowLength).
                if (elapsed >= windowStart && elapsed < windowStart + windowLength) Sample(ms);
                // The profiler starts once at the window start with a 256 MiB memory cap, and the
                // next block stops it 10 s later.
                if (profileFile != null && !profiling && elapsed >= windowStart)
                {
                    Profiler.maxUsedMemory = 256 * 1024 * 1024;
                    Profiler.logFile = profileFile;
                    Profiler.enableBinaryLog = true;
                    Profiler.enabled = true;
                    profiling = true;
                }
                if (profiling && elapsed >= windowStart + 10f && Profiler.enabled)
                {
                    Profiler.enabled = false;
                    Profiler.enableBinaryLog = false;
                }
                // Needs at least one sampled frame; clearing windowStart turns off every window
                // step afterwards.
                if (elapsed >= windowStart + windowLength && frame.Count > 0)
                {
                    WriteBudget();
                    windowStart = -1f;
                }
            }
            // Re-applies the uncapped settings whenever something else has changed them.
            if (QualitySettings.vSyncCount != 0 || Application.targetFrameRate != -1)
            {
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = -1;
            }
            if (now >= endAt)
            {
                Debug.Log("[FrameCheck] TOTAL " + Summary(all, elapsed) + $"; {shots} frames saved");
                // Application.Quit is ignored in the editor, so disabling the component is what
                // ends the checks there.
                Application.Quit();
                enabled = false;
            }
        }

        /// <summary>
        /// The frame time is always recorded, but GPU and CPU timings only when FrameTimingManager
        /// returns one, so these lists can be shorter than frame.
        /// </summary>
        void Sample(float ms)
        {
            frame.Add(ms);
            FrameTimingManager.CaptureFrameTimings();
            if (FrameTimingManager.GetLatestTimings(1, timing) > 0)
            {
                cpuMain.Add(timing[0].cpuMainThreadFrameTime);
                cpuRender.Add(timing[0].cpuRenderThreadFrameTime);
                gpu.Add(timing[0].gpuFrameTime);
            }
            foreach (var pair in recorders)
                if (pair.Value.Valid) counters[pair.Key].Add(pair.Value.LastValue);
        }

        /// <summary>
        /// Walks each renderer and its ancestors and disables it if any of those names starts with
        /// a non-empty key. The break means each renderer is counted once.
        /// </summary>
        void Hide()
        {
            int hidden = 0;
            foreach (Renderer r in FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                for (Transform t = r.transform; t != null; t = t.parent)
                {
                    bool match = false;
                    foreach (string key in hide) if (key.Length > 0 && t.name.StartsWith(key)) { match = true; break; }
                    if (match) { r.enabled = false; hidden++; break; }
                }
            }
            Debug.Log($"[FrameCheck] hid {hidden} renderers under {string.Join(",", hide)}");
        }

        void WriteBudget()
        {
            List<double> milliseconds = frame.ConvertAll(x => (double)x);
            var json = new StringBuilder("{\n");
            // "seconds" is the requested window length, not the measured duration.
            json.Append($"  \"frames\": {frame.Count}, \"seconds\": {windowLength:F0},\n");
            json.Append($"  \"frameMs\": {Stats(milliseconds)},\n  \"cpuMainMs\": {Stats(cpuMain)},\n  \"cpuRenderMs\": {Stats(cpuRender)},\n  \"gpuMs\": {Stats(gpu)},\n");
            json.Append("  \"counters\": {");
            // True only for the first entry, so no leading comma is written.
            bool comma = true;
            foreach (var pair in counters)
            {
                List<double> value = pair.Value.ConvertAll(x => (double)x);
                json.Append((comma ? "" : ", ") + $"\"{pair.Key}\": {Stats(value)}");
                comma = false;
            }
            json.Append("}\n}\n");
            // Overwrites any earlier budget.json in the same directory.
            File.WriteAllText(Path.Combine(dir, "budget.json"), json.ToString());
            Debug.Log("[FrameCheck] budget written: " + json.ToString().Replace("\n", " "));
        }

        static IEnumerator Grab(string path)
        {
            // Inside the present, after the UI has been composited: a screenshot taken any earlier can still predate the overlay the player sees.
            yield return new WaitForEndOfFrame();
            var shot = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
            shot.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
            shot.Apply(false);
            File.WriteAllBytes(path, shot.EncodeToPNG());
            Destroy(shot);
        }

        void OnDestroy()
        {
            // ProfilerRecorder holds native resources, so each one is disposed here.
            foreach (var recorder in recorders.Values) recorder.Dispose();
        }

        /// <summary>
        /// The p95 index is (int)(count × 0.95), so 100 frames gives index 95; fps comes from the
        /// mean, so 16.7 ms shows as 60 fps.
        /// </summary>
        static string Summary(List<float> ms, float t)
        {
            if (ms.Count == 0) return "no frames";
            var sorted = new List<float>(ms);
            sorted.Sort();
            float mean = 0f;
            foreach (float v in ms) mean += v;
            mean /= ms.Count;
            return string.Format("t={0:F0}s frames={1} mean={2:F1}ms ({3:F0} fps) p95={4:F1}ms worst={5:F1}ms",
                t, ms.Count, mean, 1000f / mean, sorted[(int)(sorted.Count * 0.95f)], sorted[sorted.Count - 1]);
        }

        /// <summary>
        /// For an even count the median takes the upper middle value, so 4 values give index 2. An
        /// empty list returns the JSON literal null.
        /// </summary>
        internal static string Stats(List<double> v)
        {
            if (v.Count == 0) return "null";
            var sorted = new List<double>(v); sorted.Sort();
            double median = sorted[sorted.Count / 2];
            double p95 = sorted[(int)(sorted.Count * 0.95)];
            double worst = sorted[sorted.Count - 1];
            return "{\"median\": " + median.ToString("F2", CultureInfo.InvariantCulture) + ", \"p95\": " + p95.ToString("F2", CultureInfo.InvariantCulture) + ", \"max\": " + worst.ToString("F2", CultureInfo.InvariantCulture) + "}";
        }
    }
}
