/*
 * Holds the player's realism settings as one shared asset and pushes them into rendering, and
 * draws a procedural HUD glyph for gathered materials. RealismLook.Apply sets motion blur, surface
 * fog, the haze and air-light shader globals, ground cover visibility and landform sun shadows,
 * and Withdraw undoes these. The haze tone starts as a fallback colour until a hidden
 * HorizonReader object reads four side faces of the sky probe through AsyncGPUReadback, stores the
 * measured horizon and calls Apply again with the last requested candidate. ResourceGlyph rebuilds
 * its UI mesh from plain triangles whenever a setter marks its vertices dirty: a backing disc, a
 * shape chosen by material kind, then an optional bracket, bearing chevron and progress arc.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace Cinder
{
    /// <summary>The player's lookdev levers, kept where a button press can change them
    /// and a rebuild can re-apply them.</summary>
    [CreateAssetMenu(menuName = "CINDER/Realism Look")]
    public sealed class RealismLook : ScriptableObject
    {
        /// <summary>
        /// The one instance that Settings hands out. It is filled lazily on first access.
        /// </summary>
        static RealismLook cached;

        /// <summary>One switch for the motion blur, distance haze and ground cover
        /// in normal play. Off keeps the shipped grade; the -cinderRealismOff command
        /// line switch turns it off as well.</summary>
        [Tooltip("Apply this look in normal play, every level. Off keeps the shipped grade.")]
        public bool applyInGameplay;

        [Header("Motion blur (camera only)")]
        [Range(0f, 1f)] public float motionBlurIntensity = 0.5f;
        [Tooltip("Longest blur as a fraction of screen size.")]
        [Range(0f, 0.2f)] public float motionBlurClamp = 0.05f;
        public MotionBlurQuality motionBlurQuality = MotionBlurQuality.Medium;

        // Surface fog as a multiple of each level's own shipped density.
        [Header("Haze (exponential-squared distance fog), every level")]
        [Range(0.5f, 4f)]
        [Tooltip("Surface fog as a multiple of each level's own shipped density (1.1 gives Level 1 0.00176)")]
        public float fogDensityScale = 1.1f;
        // Fallback for when the sky probe has not yet been sampled.
        [Tooltip("Keep below the sky horizon value so far ridges stay silhouetted.")]
        public Color fallbackFogColor = new Color(0.545f, 0.557f, 0.572f);

        [Header("Ground cover, every level")]
        public bool groundCover = true;
        [Tooltip("Scales every layer's instances per square metre.")]
        [Range(0f, 2f)] public float groundCoverDensity = 1f;
        [Tooltip("Beyond this distance no ground cover is drawn.")]
        [Range(40f, 400f)] public float groundCoverDrawDistance = 180f;
        [Tooltip("Inside this distance every instance is drawn; thins out to the draw distance.")]
        [Range(5f, 200f)] public float groundCoverFullDensityDistance = 60f;
        [Tooltip("Only tiles nearer than this cast shadows.")]
        [Range(0f, 200f)] public float groundCoverShadowDistance = 70f;
        // How strongly the far terrain blends toward the ground cover's colour
        // where the cover thins out.
        [Range(0f, 1f)]
        [Tooltip("Where the instanced cover thins out, tint the terrain toward the cover's colour by its coverage, so covered ground reads the same near and far")]
        public float groundCoverFarTint = 1f;

        [Tooltip("Draw every tree at every distance (fog fades them). Off restores the old thinning beyond 150 m, kept to measure pop-in against")]
        public bool treesAlwaysDrawn = true;

        // The sun's shadow for landform geometry, from a world-fixed heightfield
        // depth map instead of the camera-fitted shadow map.
        [Tooltip("Landform shadows from a world-fixed heightfield sun map instead of the camera-fitted shadow map, which dropped distant ridges as the camera passed them")]
        public bool landformSunShadow = true;

        public Color pebbleColor = new Color(0.36f, 0.34f, 0.31f);
        public Color screeColor = new Color(0.30f, 0.29f, 0.28f);
        public Color tuftColor = new Color(0.33f, 0.35f, 0.22f);
        public Color cushionColor = new Color(0.27f, 0.31f, 0.19f);
        public Color canopyColor = new Color(0.21f, 0.25f, 0.21f);
        public Color barkColor = new Color(0.58f, 0.56f, 0.51f);
        public Color deadwoodColor = new Color(0.72f, 0.70f, 0.66f);

        // Fade distant ground to the horizon colour the sky actually renders
        // (read back from the sky's reflection probe) instead of fixed constants.
        [Header("Distance tone")]
        [Tooltip("Fade distant ground toward the horizon colour the sky actually renders (read back from the sky probe) instead of fixed constants")]
        public bool skyMatchedHaze = true;
        // Fog and haze tone as a share of the measured horizon: below 1 keeps far
        // ridges a touch darker than the sky behind them.
        [Range(0.6f, 1.1f)]
        [Tooltip("Fog and haze tone as a share of the measured horizon; below 1 keeps far ridges a touch darker than the sky")]
        public float hazeToHorizon = 0.92f;

        /// <summary>The shader globals the look writes; Withdraw clears them and
        /// Withdrawn checks that they are clear.</summary>
        public static readonly string[] Globals =
        {
            "_CinderHazeHorizonTone", "_CinderHazeFloorTone",
            "_CinderAirHaze", "_CinderAirLight",
            "_CinderCoverRect", "_CinderTrampleRect", "_CinderSunShadowRect"
        };

        /// <summary>
        /// Cached property IDs used by Apply. Withdraw and Withdrawn work through the name strings
        /// in Globals instead.
        /// </summary>
        static readonly int HazeHorizonId = Shader.PropertyToID("_CinderHazeHorizonTone");
        static readonly int HazeFloorId = Shader.PropertyToID("_CinderHazeFloorTone");

        static readonly int AirHazeId = Shader.PropertyToID("_CinderAirHaze");
        static readonly int AirLightId = Shader.PropertyToID("_CinderAirLight");

        /// <summary>
        /// When set, Active is true whatever applyInGameplay and the command line say.
        /// </summary>
        public static bool ForceForCapture { get; set; }

        public static Vector2[] KeepClear { get; set; }

        /// <summary>
        /// Loads the asset named RealismLook from Resources. If there is none, it creates a bare
        /// instance with the field defaults, which means applyInGameplay is false. Unity's object
        /// truth test also reloads the asset if the cached one has been destroyed.
        /// </summary>
        public static RealismLook Settings
        {
            get
            {
                if (!cached)
                {
                    cached = Resources.Load<RealismLook>("RealismLook");
                }
                if (!cached)
                {
                    cached = CreateInstance<RealismLook>();
                }
                return cached;
            }
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this reads as ForceForCapture || (applyInGameplay
        /// &amp;&amp; !OffByCommandLine). A forced capture therefore ignores the command-line
        /// switch.
        /// </summary>
        public static bool Active => ForceForCapture || Settings.applyInGameplay && !OffByCommandLine;

        /// <summary>
        /// Scans the process arguments again on every call, with no caching.
        /// </summary>
        static bool OffByCommandLine =>
            Array.IndexOf(Environment.GetCommandLineArgs(), "-cinderRealismOff") >= 0;

        /// <summary>Applies the look, or the shipped grade when candidate is false.</summary>
        public static void Apply(bool candidate)
        {
            RealismLook look = Settings;
            // Recorded before any work so that HorizonReader.Done can replay the same request once
            // the horizon arrives.
            lastApplied = candidate;
            // When candidate is false the intensity is zero, but the clamp and quality are still
            // passed through.
            PostStack.SetMotionBlur(
                candidate ? look.motionBlurIntensity : 0f,
                look.motionBlurClamp, look.motionBlurQuality);
            // Until the horizon has been measured the fallback colour stands in.
            if (candidate && look.skyMatchedHaze && horizon == null)
            {
                // This only starts an asynchronous read, so horizon is still null for the rest of
                // this call. This pass uses fallbackFogColor and the later re-apply swaps in the
                // measured tone.
                MeasureHorizon();
            }
            bool skyMatched = candidate && look.skyMatchedHaze && horizon != null;
            // Example: a horizon of (0.70, 0.72, 0.75) times 0.92 gives a tone of (0.644, 0.662,
            // 0.690).
            Color tone = skyMatched
                ? horizon.Value * look.hazeToHorizon
                : look.fallbackFogColor;
            // Color times float also scales alpha. Alpha is reset to 1 so that Withdrawn, which
            // tests alpha above 0.5, sees the globals as written.
            tone.a = 1f;
            if (candidate)
            {
                // The density is relative to the level's shipped value. With the default scale of
                // 1.1, the fog is 10% thicker than shipped.
                AtmosphereController.SetSurfaceFog(
                    AtmosphereController.ShippedFogDensity * look.fogDensityScale, tone);
            }
            else
            {
                AtmosphereController.ClearSurfaceFog();
            }
            // The floor tone is darker and keeps more blue. Example: a tone of (0.5, 0.5, 0.5)
            // gives (0.275, 0.295, 0.33).
            Color floorTone = new Color(tone.r * 0.55f, tone.g * 0.59f, tone.b * 0.66f, 1f);
            // Without a sky-matched tone, including while the look is active but unmeasured, these
            // globals are written as clear (alpha 0).
            Shader.SetGlobalColor(HazeHorizonId, skyMatched ? tone : Color.clear);
            Shader.SetGlobalColor(HazeFloorId, skyMatched ? floorTone : Color.clear);
            // Aerial perspective tone: distant visible geometry carries more horizon
            // light.
            Color airLight = new Color(
                Mathf.Min(1f, tone.r * 1.2f), Mathf.Min(1f, tone.g * 1.2f),
                Mathf.Min(1f, tone.b * 1.18f), 1f);
            Shader.SetGlobalColor(AirHazeId, skyMatched ? tone : Color.clear);
            Shader.SetGlobalColor(AirLightId, skyMatched ? airLight : Color.clear);
            GroundCover.SetVisible(candidate && look.groundCover);
            ApplyLandformShadow(candidate && look.landformSunShadow);
        }

        /// <summary>Removes the motion blur, clears the shader globals and hides the
        /// ground cover and landform shadows.</summary>
        public static void Withdraw()
        {
            RealismLook look = Settings;
            // Intensity zero turns the blur off. The clamp and quality are passed through
            // unchanged.
            PostStack.SetMotionBlur(0f, look.motionBlurClamp, look.motionBlurQuality);
            foreach (string name in Globals)
            {
                // Names ending in Rect hold vectors and the rest hold colours. Zeroing either one
                // leaves w or alpha at 0, which Withdrawn reads as clear.
                if (name.EndsWith("Rect"))
                {
                    Shader.SetGlobalVector(name, Vector4.zero);
                }
                else
                {
                    Shader.SetGlobalColor(name, Color.clear);
                }
            }
            TerrainSunShadow.Apply(false, null, Vector3.up);
            // Hands normal shadow casting back to every landform renderer cached by
            // ApplyLandformShadow. Entries whose renderer has been destroyed compare equal to null
            // and are skipped.
            if (landform != null)
            {
                foreach (Renderer r in landform)
                {
                    if (r != null)
                    {
                        r.shadowCastingMode = ShadowCastingMode.On;
                    }
                }
            }
            GroundCover.SetVisible(false);
            // Dropping both caches forces the next ApplyLandformShadow to rescan the scene.
            landform = null;
            landformTerrain = null;
        }

        /// <summary>
        /// Returns true only when every global in Globals has alpha (or w) at most 0.5. A colour
        /// set by Apply with alpha 1 makes it false.
        /// </summary>
        public static bool Withdrawn()
        {
            foreach (string name in Globals)
            {
                float alpha = name.EndsWith("Rect")
                    ? Shader.GetGlobalVector(name).w
                    : Shader.GetGlobalColor(name).a;
                if (alpha > 0.5f)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Renderers that receive landform shadows, cached together with the terrain they were
        /// collected for.
        /// </summary>
        static Renderer[] landform;
        static AshTerrainGenerator landformTerrain;

        /// <summary>
        /// Returns without touching anything when there is no terrain or no RenderSettings.sun. In
        /// that case renderer shadow modes stay as they were.
        /// </summary>
        static void ApplyLandformShadow(bool on)
        {
            AshTerrainGenerator terrain = FindAnyObjectByType<AshTerrainGenerator>();
            Light sun = RenderSettings.sun;
            if (terrain == null || sun == null)
            {
                return;
            }
            if (on)
            {
                // The heightfield map is built from LandHeight, with the light direction pointing
                // toward the sun (the opposite of its forward vector).
                TerrainSunShadow.Apply(true, (x, z) => LandHeight(terrain, x, z), -sun.transform.forward);
            }
            else
            {
                TerrainSunShadow.Apply(false, null, Vector3.up);
            }
            // Rescans only on first use or when the terrain instance changes. A renderer is
            // collected if it shares the ash material or its name starts with "Distant terrain".
            if (landform == null || landformTerrain != terrain)
            {
                List<Renderer> list = new List<Renderer>();
                foreach (MeshRenderer r in FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
                {
                    if (r.sharedMaterial == terrain.AshMaterial ||
                        r.name.StartsWith("Distant terrain"))
                    {
                        list.Add(r);
                    }
                }
                landform = list.ToArray();
                landformTerrain = terrain;
            }
            foreach (Renderer r in landform)
            {
                if (r != null)
                {
                    // Camera shadows are turned off only when the heightfield map reports Built.
                    // Otherwise the landform keeps casting into the regular shadow map.
                    r.shadowCastingMode = on && TerrainSunShadow.Built
                        ? ShadowCastingMode.Off
                        : ShadowCastingMode.On;
                }
            }
        }

        /// <summary>
        /// Height sampler for the sun map. The inner branch covers the square |x|, |z| &lt;= 512,
        /// and also every point when no NestLevel is active. In that second case the position is
        /// clamped to the square's edge.
        /// </summary>
        static float LandHeight(AshTerrainGenerator terrain, float x, float z)
        {
            if (Mathf.Max(Mathf.Abs(x), Mathf.Abs(z)) <= 512f || NestLevel.Active == null)
            {
                // Inside the surface patch: the ground cover's surface where it has
                // one, the ash surface otherwise.
                float px = Mathf.Clamp(x, -512f, 512f);
                // The clamp only changes the input when NestLevel.Active is null and the point
                // lies outside the square.
                float pz = Mathf.Clamp(z, -512f, 512f);
                float visible = GroundCover.Active != null
                    ? GroundCover.Active.SampleSurface(px, pz)
                    : float.NaN;
                // A NaN from the ground cover means it has no surface there, so the ash surface
                // answers instead.
                return float.IsNaN(visible) ? terrain.SampleAshSurface(px, pz) : visible;
            }
            // Outside the patch: the GIS height, offset by the difference at the
            // patch edge, with the offset fading out a short way beyond it.
            Vector2 direction = new Vector2(x, z);
            // The Chebyshev distance exceeds 512 here, so distance is positive and the division
            // below is safe.
            float distance = direction.magnitude;
            Vector2 unit = direction / distance;
            // Dividing by the larger unit component gives the distance along this ray to the 512
            // square's edge. Example: along (1, 1) the scale is 0.7071, patch is 724.1 and
            // patchFull is 2121.3.
            float scale = Mathf.Max(Mathf.Abs(unit.x), Mathf.Abs(unit.y));
            float patch = 512f / scale;
            float patchFull = 1500f / scale;
            Vector2 anchor = unit * patch;
            // The mismatch between the ash surface and the GIS height at the point where the ray
            // leaves the patch.
            float offset = terrain.SampleAshSurface(anchor.x, anchor.y) -
                NestGisTerrain.Height(anchor.x, anchor.y);
            // Multiplying fade by 5 removes the offset within one fifth of the patch-to-patchFull
            // span. Example on the x axis: at x = 600, fade is 88/988 = 0.089, times 5 gives
            // 0.445, and smoothstep gives 0.418, so 58% of the offset remains. By about x = 710
            // none remains.
            float fade = Mathf.Clamp01((distance - patch) / (patchFull - patch));
            return NestGisTerrain.Height(x, z) + offset * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(fade * 5f)));
        }

        /// <summary>Measured from the sky's reflection probe, and null until it has
        /// been read.</summary>
        public static Color? MeasuredHorizon => horizon;
        /// <summary>
        /// Stays null until a read succeeds. Nothing here resets it afterwards, so the first
        /// measurement is kept.
        /// </summary>
        static Color? horizon;
        /// <summary>
        /// Prevents a second reader from starting while one is still running. Done clears it.
        /// </summary>
        static bool measuring;

        /// <summary>
        /// Without a sky probe nothing is started and horizon stays null. Every later Apply that
        /// wants sky matching tries again.
        /// </summary>
        static void MeasureHorizon()
        {
            if (measuring || AtmosphereController.SkyProbe == null)
            {
                return;
            }
            measuring = true;
            // HideAndDontSave keeps the reader hidden from the hierarchy and out of saved scenes.
            GameObject owner = new GameObject("Sky horizon reader")
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            owner.AddComponent<HorizonReader>();
        }

        sealed class HorizonReader : MonoBehaviour
        {
            // The four side faces of the probe cubemap.
            static readonly int[] Faces = { 0, 1, 4, 5 };
            /// <summary>
            /// Decremented before the test, so the first three Updates return and the read starts
            /// on the fourth.
            /// </summary>
            int wait = 4;
            /// <summary>
            /// Counts the readback requests still outstanding. Update does nothing while any
            /// remain.
            /// </summary>
            int pending;
            Vector4 sum;

            void Update()
            {
                if (--wait > 0 || pending > 0)
                {
                    return;
                }
                ReflectionProbe probe = AtmosphereController.SkyProbe;
                RenderTexture target = probe != null ? probe.realtimeTexture : null;
                if (target == null)
                {
                    Done(null);
                    return;
                }
                // Read each face at a low mip and average the rows around the
                // horizon line.
                int mip = Mathf.Max(0, target.mipmapCount - 5);
                int size = Mathf.Max(4, target.width >> mip);
                pending = Faces.Length;
                // Stops further Updates once the requests are issued. The readback callbacks still
                // run.
                enabled = false;
                foreach (int face in Faces)
                {
                    AsyncGPUReadback.Request(target, mip, 0, size, 0, size, face, 1, TextureFormat.RGBAFloat, request =>
                    {
                        if (!request.hasError)
                        {
                            NativeArray<Color> data = request.GetData<Color>();
                            // Example: with a size of 16, rows 6 and 7 form one pair and rows 8
                            // and 9 the other.
                            int up = size / 2;
                            // The two rows above the middle and the two below it
                            // are averaged apart; the brighter pair counts.
                            static Color RowMean(NativeArray<Color> samples, int size, int y)
                            {
                                Color chroma = Color.black;
                                for (int x = 0; x < size; x++)
                                {
                                    chroma += samples[y * size + x];
                                }
                                return chroma / size;
                            }
                            Color sky = (RowMean(data, size, up - 1) + RowMean(data, size, up - 2)) * 0.5f;
                            Color haze = (RowMean(data, size, up) + RowMean(data, size, up + 1)) * 0.5f;
                            // Each face contributes whichever pair is brighter by grayscale. A
                            // request with an error adds nothing but still counts down.
                            sum += (Vector4)(sky.grayscale > haze.grayscale ? sky : haze);
                        }
                        // The last callback to finish triggers Done exactly once, dividing the sum
                        // by the four faces.
                        if (--pending == 0)
                        {
                            Done(sum / Faces.Length);
                        }
                    });
                }
            }

            /// <summary>
            /// Clears the guard, stores the horizon with alpha 1, re-applies the last request so
            /// the fog and globals take the measured tone, and then destroys the reader object.
            /// </summary>
            void Done(Vector4? value)
            {
                measuring = false;
                if (value != null)
                {
                    horizon = new Color(value.Value.x, value.Value.y, value.Value.z, 1f);
                    Debug.Log($"[RealismLook] sky horizon measured {horizon} from the sky probe");
                    // horizon is non-null now, so this Apply does not start another measurement.
                    Apply(lastApplied);
                }
                else
                {
                    Debug.LogWarning("[RealismLook] sky probe unavailable; distance tone keeps fallbackFogColor");
                }
                Destroy(gameObject);
            }
        }

        /// <summary>Whatever candidate Apply last asked for, kept so the look can be
        /// re-applied once the horizon has been measured.</summary>
        static bool lastApplied;
    }

    /// <summary>A gathered-material glyph, drawn procedurally.</summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class ResourceGlyph : MaskableGraphic
    {
        /// <summary>
        /// Drawing state read by OnPopulateMesh. Setters change it and then mark the vertices dirty
        /// to request a rebuild.
        /// </summary>
        GatheredMaterial kind;
        float progress;
        bool working;
        bool returning;
        bool waypoint;

        public GatheredMaterial Kind => kind;
        public bool Waypoint => waypoint;
        public bool Returning => returning;

        /// <summary>
        /// Clears waypoint mode and clamps fill to 0..1. deposit turns on the bracket drawn under
        /// the body.
        /// </summary>
        public void Set(GatheredMaterial material, Color tint, float fill, bool active, bool deposit = false)
        {
            waypoint = false;
            kind = material;
            returning = deposit;
            color = tint;
            progress = Mathf.Clamp01(fill);
            working = active;
            SetVerticesDirty();
        }

        /// <summary>A waypoint: a hollow diamond with a small filled centre.</summary>
        public void SetWaypoint(Color tint)
        {
            // kind is left unchanged, but the waypoint branch is checked first when drawing, so
            // the kind shape is not drawn.
            waypoint = true;
            returning = false;
            progress = 0f;
            working = false;
            color = tint;
            SetVerticesDirty();
        }

        float bearingDeg;
        bool chevron;

        /// <summary>Bearing: a chevron drawn just outside the glyph's circle.</summary>
        public void SetBearing(float degrees, bool show = true)
        {
            // Skips the mesh rebuild when nothing has changed. Angles are compared with
            // Mathf.Approximately.
            if (Mathf.Approximately(bearingDeg, degrees) && chevron == show)
            {
                return;
            }
            bearingDeg = degrees;
            chevron = show;
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            // Shapes are laid out in a 36-unit design box. Example: a 72×54 rect gives a scale of
            // 1.5. The chevron reaches radius 25, beyond the box.
            float scale = Mathf.Min(rectTransform.rect.width, rectTransform.rect.height) / 36f;

            void Triangle(Vector2 a, Vector2 x, Vector2 y, Color tint)
            {
                a *= scale; x *= scale; y *= scale;
                // The VertexHelper accumulates vertices across calls, so each triangle indexes
                // from the current count.
                int start = vh.currentVertCount;
                vh.AddVert(a, tint, Vector2.zero);
                vh.AddVert(x, tint, Vector2.zero);
                vh.AddVert(y, tint, Vector2.zero);
                vh.AddTriangle(start, start + 1, start + 2);
            }

            // Every mark is drawn as a quad of its own width.
            void Line(Vector2 a, Vector2 at, float width, Color tint)
            {
                // The quad extends width to each side of the segment, so the stroke is twice width
                // thick. If the two points coincide, normalized gives zero and the quad collapses.
                Vector2 along = (at - a).normalized * width;
                Vector2 side = new Vector2(-along.y, along.x);
                Triangle(a - side, at - side, at + side, tint);
                Triangle(a - side, at + side, a + side, tint);
            }

            // A near-black backing disc, drawn first.
            Color backing = new Color(0.03f, 0.03f, 0.025f, color.a * 0.45f);
            const int backingSegments = 24;
            for (int i = 0; i < backingSegments; i++)
            {
                // Sin for x and cos for y put angle 0 at the top, with angles increasing
                // clockwise. The arc and chevron use the same convention.
                float a = i * Mathf.PI * 2f / backingSegments;
                float b = (i + 1) * Mathf.PI * 2f / backingSegments;
                Triangle(Vector2.zero,
                    new Vector2(Mathf.Sin(a), Mathf.Cos(a)) * 14f,
                    new Vector2(Mathf.Sin(b), Mathf.Cos(b)) * 14f, backing);
            }

            if (waypoint)
            {
                // A diamond of radius 9 traced edge by edge, wrapping from the last point back to
                // the first.
                Vector2[] points =
                {
                    new Vector2(0f, 9f), new Vector2(9f, 0f), new Vector2(0f, -9f), new Vector2(-9f, 0f)
                };
                for (int i = 0; i < 4; i++)
                {
                    Line(points[i], points[(i + 1) % 4], 1.2f, color);
                }
                // A small filled diamond in the centre.
                Triangle(new Vector2(0f, 3f), new Vector2(3f, 0f), new Vector2(0f, -3f), color);
                Triangle(new Vector2(0f, 3f), new Vector2(0f, -3f), new Vector2(-3f, 0f), color);
            }
            else if (kind == GatheredMaterial.Felt)
            {
                // A short stem with a fan of leaves on both sides.
                Line(new Vector2(-2f, -8f), new Vector2(2f, 9f), 0.8f, color);
                // Four pairs of leaves with origins at -5, -1.6, 1.8 and 5.2. Their reach narrows
                // from 6 to 4.05 going up.
                for (int i = 0; i < 4; i++)
                {
                    for (int side = -1; side <= 1; side += 2)
                    {
                        float origin = -5f + i * 3.4f;
                        Triangle(new Vector2(0f, origin - 1f), new Vector2(side * (6f - i * 0.65f), origin + 4f),
                            new Vector2(1f, origin + 2f), color);
                    }
                }
            }
            else if (kind != GatheredMaterial.None)
            {
                // A six-sided oval, or a smooth shell shape for the other kinds. None draws only the
                // backing disc, an empty glyph.
                int segments = kind == GatheredMaterial.Crystal ? 6 : 24;

                Vector2 Point(int index)
                {
                    float angle = index * Mathf.PI * 2f / segments;
                    if (kind == GatheredMaterial.Crystal)
                    {
                        return new Vector2(Mathf.Sin(angle) * 6f, Mathf.Cos(angle) * 10f);
                    }
                    // The half-width is scaled by (1 - 0.45 cos). Example: near the top, cos = 1
                    // gives 0.55 of 7, and near the bottom it gives 1.45 of 7, so the shape is
                    // wide below and narrow above.
                    return new Vector2(Mathf.Sin(angle) * 7f * (1f - 0.45f * Mathf.Cos(angle)), Mathf.Cos(angle) * 10f);
                }

                for (int i = 0; i < segments; i++)
                {
                    Triangle(Vector2.zero, Point(i), Point((i + 1) % segments), color);
                }
            }

            if (returning)
            {
                // An open bracket below the body.
                Line(new Vector2(-12f, -8f), new Vector2(-8f, -13f), 1.3f, color);
                Line(new Vector2(-8f, -13f), new Vector2(8f, -13f), 1.3f, color);
                Line(new Vector2(8f, -13f), new Vector2(12f, -8f), 1.3f, color);
            }

            if (chevron)
            {
                // The chevron's arms run from radius 19 out to the tip at radius 25, 5.5 units to
                // each side. A bearing of 0 points up and 90 points right.
                float a = bearingDeg * Mathf.Deg2Rad;
                Vector2 dir = new Vector2(Mathf.Sin(a), Mathf.Cos(a));
                Vector2 side = new Vector2(-dir.y, dir.x);
                Vector2 tip = dir * 25f;
                Vector2 inner = dir * 19f;
                Line(inner + side * 5.5f, tip, 1.3f, color);
                Line(tip, inner - side * 5.5f, 1.3f, color);
            }

            // Nothing more is drawn when there is no progress and no gathering in progress.
            if (progress <= 0f && !working)
            {
                return;
            }
            // Gathering progress arc, drawn out from the glyph outline.
            const int arcSegments = 32;
            for (int i = 0; i < arcSegments; i++)
            {
                float a = i * Mathf.PI * 2f / arcSegments;
                float b = (i + 1) * Mathf.PI * 2f / arcSegments;
                Color arc = color;
                // A segment is lit when its starting fraction is below progress. Example: progress
                // 0.5 lights segments 0–15 at 0.95 alpha while working, 0.65 otherwise, and the
                // rest at 0.18.
                arc.a *= i / (float)arcSegments < progress ? (working ? 0.95f : 0.65f) : 0.18f;
                Line(new Vector2(Mathf.Sin(a), Mathf.Cos(a)) * 16f,
                    new Vector2(Mathf.Sin(b), Mathf.Cos(b)) * 16f, 1f, arc);
            }
        }
    }
}
