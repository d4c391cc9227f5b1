/*
 * Runs an unattended capture when launched with -wyrmPerformance and an output folder. Arm checks
 * the arguments once after the first scene loads and creates a persistent host. The host's Start
 * coroutine waits for the menu, starts a level, waits for play and then moves the wyrm through
 * scripted controls. It runs five Measure phases, changing shadow configuration and frame pacing
 * between them. Each phase waits for focus, takes screenshots, samples 12 seconds of frame times
 * and rewrites result.json, so a partial report survives an early exit. Exit codes separate
 * success, timeout and lost focus.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Cinder.Flow;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Cinder
{
    /// Standalone macOS performance/visual evidence. Run with -wyrmPerformance
    /// followed by an output folder. Normal-play medians use the default shipping
    /// pacing. A second balanced phase uses explicit unpaced settings and must not
    /// be treated as normal-play FPS. A final travel phase measures while the
    /// wyrm moves under scripted controls.
    public sealed class MacPerformanceCapture : MonoBehaviour
    {
        internal static bool LegacyRouteProbes;
        internal static bool WholeWorldMovement;
        /// <summary>
        /// Set true only by Arm, once the flag and its folder argument are present.
        /// </summary>
        internal static bool Enabled { get; private set; }
        /// <summary>
        /// Running totals in milliseconds that this class only reads; Measure takes their growth
        /// over a phase and divides it by that phase's frame count.
        /// </summary>
        internal static double CompanyMilliseconds;
        internal static double CrawlerMilliseconds;
        internal static double HarvesterMilliseconds;
        static string _output;

        /// <summary>
        /// One entry of result.json per measured phase; JsonUtility serialises its public fields.
        /// </summary>
        [Serializable] sealed class Phase
        {
            public string name;
            public int width, height, frames;
            public bool playing, foregroundValid;
            public int unfocusedFrames, vSyncCount, targetFrameRate;
            public float travelMetres;
            public long terrainCacheHits;
            public double medianMs, p95Ms, meanMs, gpuMeanMs, cpuMeanMs;
            public double companyMsPerFrame, crawlerMsPerFrame, harvesterMsPerFrame;
            public int timingSamples;
        }
        [Serializable] sealed class Report
        {
            public string device, version;
            public string scope = "Stationary L3 hatch; phases with foregroundValid=false are invalid; diagnostic toggles, not normal-play FPS acceptance";
            public List<Phase> phases = new List<Phase>();
        }

        /// <summary>
        /// Runs once after the first scene loads; without the flag, or with the flag as the last
        /// argument, nothing is armed.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Arm()
        {
            var args = Environment.GetCommandLineArgs();
            int index = Array.IndexOf(args, "-wyrmPerformance");
            if (index < 0 || index + 1 >= args.Length) return;
            _output = Path.GetFullPath(args[index + 1]);
            Directory.CreateDirectory(_output);
            Enabled = true;
            // Keeps frames running while unfocused so Measure can count unfocused frames instead
            // of stalling.
            Application.runInBackground = true;
            RunPersistence.SuppressWrites = true;
            GameFlow.ReloadTarget = GameFlow.State.Menu;
            var hostObject = new GameObject("Standalone performance capture");
            // The host must survive the level load started from Start.
            DontDestroyOnLoad(hostObject);
            hostObject.AddComponent<MacPerformanceCapture>();
        }

        IEnumerator Start()
        {
            // One deadline covers both waits below, so reaching the menu and then Playing share
            // 120 real seconds; either timeout quits with exit code 1.
            double timeout = Time.realtimeSinceStartupAsDouble + 120;
            while (GameFlow.Instance == null || GameFlow.Current != GameFlow.State.Menu)
            {
                if (Time.realtimeSinceStartupAsDouble > timeout)
                {
                    Debug.LogError("[MacPerformance] Menu timeout");
                    Application.Quit(1);
                    yield break;
                }
                yield return null;
            }
            GameFlow.Instance.StartLevel(2);
            while (GameFlow.Current != GameFlow.State.Playing)
            {
                if (Time.realtimeSinceStartupAsDouble > timeout)
                {
                    Debug.LogError("[MacPerformance] World timeout");
                    Application.Quit(1);
                    yield break;
                }
                yield return null;
            }
            GameFlow.Instance.enabled = false;
            WyrmController.Scripted = new WyrmController.ScriptedControls { Rise = true };
            // Rise from the seated hatch, then brake to a stop before sampling.
            yield return new WaitForSecondsRealtime(8);
            WyrmController.Scripted = new WyrmController.ScriptedControls { Brake = true };
            yield return new WaitForSecondsRealtime(3);

            int width = Screen.width, height = Screen.height;
            bool fullScreen = Screen.fullScreen;
            // The follow camera stays off for the stationary phases and is re-enabled only for
            // travel.
            var followCamera = FindFirstObjectByType<FollowCamera>();
            if (followCamera != null) followCamera.enabled = false;
            // Shipped pacing is saved here so the repeat and travel phases can restore it after
            // the unpaced and high runs change it.
            int shippedVSync = QualitySettings.vSyncCount;
            int shippedFrameRate = Application.targetFrameRate;
            var report = new Report { device = SystemInfo.graphicsDeviceName, version = Application.unityVersion };
            var pipeline = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            // Phases are labelled by this flag: true for the balanced runs, false for high.
            GamePreferences.ConfigureShadows(pipeline, true);
            yield return Measure(report, "balanced-shipped-pacing");
            // vSync 0 with targetFrameRate -1 removes frame pacing, which is why this phase is
            // labelled diagnostic.
            QualitySettings.vSyncCount = 0; Application.targetFrameRate = -1;
            yield return Measure(report, "balanced-unpaced-diagnostic");
            QualitySettings.vSyncCount = shippedVSync; Application.targetFrameRate = shippedFrameRate;
            GamePreferences.ConfigureShadows(pipeline, false);
            // The high phase always uses vSync 1, whatever the shipped vSync count was.
            QualitySettings.vSyncCount = 1; Application.targetFrameRate = -1;
            yield return Measure(report, "high");
            // Restore Balanced with shipped pacing for the repeat and travel phases.
            GamePreferences.ConfigureShadows(pipeline, true);
            QualitySettings.vSyncCount = shippedVSync; Application.targetFrameRate = shippedFrameRate;
            yield return Measure(report, "balanced-repeat");
            if (followCamera != null) followCamera.enabled = true;
            // Travel keeps shipped pacing and balanced shadows from the repeat phase while the
            // wyrm throttles, rises and steers slightly.
            WyrmController.Scripted = new WyrmController.ScriptedControls
            {
                Throttle = true, Rise = true, Steer = 0.12f
            };
            yield return Measure(report, "balanced-travel");
            GamePreferences.ApplyGraphics();
            File.WriteAllText(Path.Combine(_output, "result.json"), JsonUtility.ToJson(report, true));
            Debug.Log("[MacPerformance] Complete: " + _output);
            // Exit code 0 marks a complete run; Start quits with 1 on a timeout and Measure with 2
            // on lost focus.
            Application.Quit(0);
        }

        IEnumerator Measure(Report report, string name)
        {
            // Waits up to 60 real seconds for focus; if it never comes, the phase is recorded as a
            // stub with foregroundValid false, and the partial report is written before quitting.
            double focusDeadline = Time.realtimeSinceStartupAsDouble + 60;
            while (!Application.isFocused && Time.realtimeSinceStartupAsDouble < focusDeadline)
                yield return null;
            if (!Application.isFocused)
            {
                report.phases.Add(new Phase { name = name, foregroundValid = false, unfocusedFrames = 1 });
                File.WriteAllText(Path.Combine(_output, "result.json"), JsonUtility.ToJson(report, true));
                Debug.LogError("[MacPerformance] Foreground focus required; capture rejected.");
                Application.Quit(2);
                yield break;
            }
            // The pauses let the new settings settle, and the start screenshot's extra camera
            // render falls before the sampling window.
            yield return new WaitForSecondsRealtime(4f);
            Capture(Path.Combine(_output, name + ".png"));
            yield return new WaitForSecondsRealtime(2f);
            var samples = new List<double>();
            var timings = new FrameTiming[1];
            var phase = new Phase
            {
                name = name, width = Screen.width, height = Screen.height,
                playing = GameFlow.Current == GameFlow.State.Playing,
                foregroundValid = Application.isFocused,
                vSyncCount = QualitySettings.vSyncCount,
                targetFrameRate = Application.targetFrameRate
            };
            var terrain = FindFirstObjectByType<AshTerrainGenerator>();
            long cacheStart = terrain != null ? terrain.SampleCacheHits : 0;
            var wyrm = FindFirstObjectByType<WyrmController>();
            var previousPosition = wyrm != null ? wyrm.HeadPosition : Vector3.zero;
            // start also seeds previous, so the first sample is the time from here to the first
            // resumed frame.
            double start = Time.realtimeSinceStartupAsDouble, previous = start, sum = 0;
            double companyStart = CompanyMilliseconds, crawlerStart = CrawlerMilliseconds, harvesterStart = HarvesterMilliseconds;
            // The condition holds on entry, so at least one sample is taken and the divisions by
            // samples.Count below never see zero; at 60 fps the 12 seconds give about 720 samples.
            while (Time.realtimeSinceStartupAsDouble - start < 12)
            {
                // Timings are captured before each yield and read back after it, once per sampled
                // frame.
                FrameTimingManager.CaptureFrameTimings();
                yield return null;
                if (!Application.isFocused)
                {
                    // Any unfocused frame marks the whole phase invalid, but sampling continues.
                    phase.unfocusedFrames++;
                    phase.foregroundValid = false;
                }
                // playing stays true only if every sampled frame was in the Playing state.
                phase.playing &= GameFlow.Current == GameFlow.State.Playing;
                if (wyrm != null)
                {
                    phase.travelMetres += Vector3.Distance(previousPosition, wyrm.HeadPosition);
                    previousPosition = wyrm.HeadPosition;
                }
                double now = Time.realtimeSinceStartupAsDouble;
                // Wall-clock milliseconds between two resumptions of the coroutine, i.e. one
                // frame.
                double elapsed = (now - previous) * 1000;
                previous = now;
                samples.Add(elapsed); sum += elapsed;
                // Frames with no GPU time reported are left out of both the GPU and CPU means, so
                // on a device that reports none both means stay 0.
                if (FrameTimingManager.GetLatestTimings(1, timings) > 0 && timings[0].gpuFrameTime > 0)
                {
                    phase.gpuMeanMs += timings[0].gpuFrameTime;
                    phase.cpuMeanMs += timings[0].cpuFrameTime;
                    phase.timingSamples++;
                }
            }
            samples.Sort();
            // Counter growth during the window divided by the same frame count gives a per-frame
            // cost.
            phase.crawlerMsPerFrame = (CrawlerMilliseconds - crawlerStart) / samples.Count;
            phase.harvesterMsPerFrame = (HarvesterMilliseconds - harvesterStart) / samples.Count;
            phase.companyMsPerFrame = (CompanyMilliseconds - companyStart) / samples.Count;
            phase.frames = samples.Count;
            phase.meanMs = sum / samples.Count;
            // The median takes the upper middle element for an even count; p95 uses index
            // (int)(Count * 0.95) capped to the last element, so 720 samples give index 684.
            phase.medianMs = samples[samples.Count / 2];
            phase.p95Ms = samples[Mathf.Min(samples.Count - 1, (int)(samples.Count * 0.95f))];
            if (phase.timingSamples > 0) { phase.gpuMeanMs /= phase.timingSamples; phase.cpuMeanMs /= phase.timingSamples; }
            phase.terrainCacheHits = terrain != null ? terrain.SampleCacheHits - cacheStart : 0;
            Capture(Path.Combine(_output, name + "-end.png"));
            report.phases.Add(phase);
            File.WriteAllText(Path.Combine(_output, "result.json"), JsonUtility.ToJson(report, true));
            Debug.Log("[MacPerformance] " + JsonUtility.ToJson(phase));
        }

        void Capture(string path)
        {
            // Without a main camera the screenshot is skipped silently.
            var camera = Camera.main;
            if (camera == null) return;
            var target = new RenderTexture(Screen.width, Screen.height, 24);
            var previousTarget = camera.targetTexture;
            var previousRenderTexture = RenderTexture.active;
            var image = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
            try
            {
                // Renders the main camera once into a screen-sized target with a 24-bit depth
                // buffer and reads it back as RGB24, independent of what is on screen.
                camera.targetTexture = target;
                camera.Render();
                RenderTexture.active = target;
                image.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
                image.Apply();
                File.WriteAllBytes(path, image.EncodeToPNG());
            }
            finally
            {
                // Restores the camera target and the active render texture even if rendering or
                // the write throws, then frees both temporary objects.
                camera.targetTexture = previousTarget;
                RenderTexture.active = previousRenderTexture;
                target.Release(); Destroy(target); Destroy(image);
            }
        }
    }

}
