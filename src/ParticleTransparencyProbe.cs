/*
 * Runs a self-test of the ash particle material when the command line carries
 * -cinderParticleProbe; Bootstrap's SpawnGame skips the normal game in that case. Start builds an
 * orthographic camera and a particle system using AshPartingParticles.BuildParticleMaterial. It
 * then renders three phases: no particle, a particle at full alpha, and one at zero alpha. Each
 * frame is read back and written as a PNG under persistentDataPath, and its center and corner
 * pixels are compared with the empty frame. The player then quits with exit code 0 on pass and 1
 * on fail.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cinder
{
    public sealed class ParticleTransparencyProbe : MonoBehaviour
    {
        public static bool Enabled => Array.IndexOf(Environment.GetCommandLineArgs(), "-cinderParticleProbe") >= 0;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            if (Enabled)
                new GameObject(nameof(ParticleTransparencyProbe)).AddComponent<ParticleTransparencyProbe>();
        }

        private IEnumerator Start()
        {
            Application.runInBackground = true;
            var camera = new GameObject("ProbeCamera").AddComponent<Camera>();
            camera.transform.position = new Vector3(0f, 0f, -5f);
            camera.orthographic = true;
            camera.orthographicSize = 2f;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(.05f, .10f, .20f, 1f);
            camera.allowHDR = false;
            camera.allowMSAA = false;

            var ps = new GameObject("ProbeParticle").AddComponent<ParticleSystem>();
            // The system is stopped and cleared, with emission and playOnAwake off, so only the
            // explicit Emit calls put particles on screen. The 100 s lifetime keeps an emitted
            // particle alive through its frame.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.playOnAwake = false;
            main.startSpeed = 0f;
            main.startLifetime = 100f;
            var emission = ps.emission;
            emission.enabled = false;
            var renderer = ps.GetComponent<ParticleSystemRenderer>();
            var probeIrregular = Array.IndexOf(Environment.GetCommandLineArgs(),
                "-cinderParticleProbeIrregular") >= 0;
            var ashParticle = AshPartingParticles.BuildParticleMaterial(probeIrregular);
            renderer.sharedMaterial = ashParticle;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            Debug.Log($"[ParticleProbe] shader={ashParticle.shader.name} " +
                $"keywords={string.Join(",", ashParticle.shaderKeywords)} " +
                $"surface={ashParticle.GetFloat("_Surface")} src={ashParticle.GetFloat("_SrcBlend")} " +
                $"dst={ashParticle.GetFloat("_DstBlend")}");

            yield return null;
            var target = new RenderTexture(256, 256, 24, RenderTextureFormat.ARGB32);
            target.Create();
            var pixels = new Texture2D(256, 256, TextureFormat.RGBA32, false);
            var output = Path.Combine(Application.persistentDataPath,
                probeIrregular ? "particle-probe-ash" : "particle-probe-landing");
            Directory.CreateDirectory(output);
            var background = Color.black;
            var passed = true;
            // Phase 0 draws nothing, and its center pixel becomes the background. Phase 1 emits
            // alpha 1, and phase 2 emits alpha 0.
            for (int phase = 0; phase < 3; phase++)
            {
                ps.Clear();
                if (phase > 0)
                {
                    ps.Emit(new ParticleSystem.EmitParams
                    {
                        position = Vector3.zero,
                        startSize = 2f,
                        startLifetime = 100f,
                        startColor = new Color(1f, 1f, 1f, phase == 1 ? 1f : 0f)
                    }, 1);
                }
                // A 10 ms step advances the particle with children, without restarting, on a fixed
                // step. The yield then lets a frame pass before rendering.
                ps.Simulate(.010f, true, false, true);
                yield return null;
                var request = new RenderPipeline.StandardRequest { destination = target };
                RenderPipeline.SubmitRenderRequest(camera, request);
                // ReadPixels reads the active render texture, so the target is made active for the
                // read and the previous one is put back.
                var previousActive = RenderTexture.active;
                RenderTexture.active = target;
                pixels.ReadPixels(new Rect(0, 0, 256, 256), 0, 0);
                pixels.Apply();
                RenderTexture.active = previousActive;
                File.WriteAllBytes(Path.Combine(output, $"phase-{phase}.png"), pixels.EncodeToPNG());
                // Orthographic size 2 over 256 pixels gives 64 pixels per unit, so the size-2
                // particle at the origin covers pixels 64 to 192. (70, 70) lies inside that square
                // but about 82 pixels from the center, outside its inscribed circle.
                var center = pixels.GetPixel(128, 128);
                var corner = pixels.GetPixel(70, 70);
                if (phase == 0) background = center;
                var centerDelta = Distance(center, background);
                var cornerDelta = Distance(corner, background);
                // Phase 1 passes when the center moves by over 0.5 while the corner stays under
                // 0.03. Phase 2 needs both under 0.03.
                if (phase == 1)
                    passed &= centerDelta > .5f && cornerDelta < .03f;
                if (phase == 2)
                    passed &= centerDelta < .03f && cornerDelta < .03f;
                Debug.Log($"[ParticleProbe] phase={phase} centerDelta={centerDelta:F4} cornerDelta={cornerDelta:F4}");
            }
            Debug.Log($"[ParticleProbe] {(passed ? "PASS" : "FAIL")} output={output}");
            Application.Quit(passed ? 0 : 1);
        }

        /// <summary>
        /// Sum of absolute RGB differences, ranging 0 to 3; alpha is ignored.
        /// </summary>
        private static float Distance(Color a, Color b)
            => Mathf.Abs(a.r-b.r)+Mathf.Abs(a.g-b.g)+Mathf.Abs(a.b-b.b);
    }
}
