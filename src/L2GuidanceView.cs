/*
 * Holds two scene components. L2GuidanceView builds a non-interactive overlay of three glyphs.
 * Each LateUpdate it decides from the lesson, the wyrm, the game state and the checklist whether
 * to show the overlay, then colours each glyph by bed completion and gathering progress.
 * LavaSurfaceLife, created through Attach with a wyrm, looks on a timer for the nearest lake
 * within reach. While the wyrm is shallow, it writes a disturbance into a four-slot ring buffer
 * and emits a burst of embers. The buffer and a strength value are pushed to shader globals every
 * frame, and the strength is zeroed on disable.
 */
using Cinder.Flow;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.UI;
using Text = UnityEngine.UI.Text;

namespace Cinder
{
    /// <summary>
    /// Garden guidance HUD: a row of three bed glyphs in the top-left corner, shown during play once
    /// the crossing is done and until the checklist is complete, while the wyrm is alive.
    /// </summary>
    public sealed class L2GuidanceView : MonoBehaviour
    {
        /// <summary>
        /// Glyph side length and the distance between glyph centres, leaving a 6-unit gap between
        /// neighbours.
        /// </summary>
        const float SymbolSize = 40f;
        const float SymbolSpacing = 46f;

        TeachingChecklist _lesson;
        IWyrmState _wyrm;
        Canvas _canvas;

        /// <summary>
        /// Set by Attach to the newest view and cleared only when that same view is destroyed.
        /// </summary>
        public static L2GuidanceView Active { get; private set; }
        void OnDestroy()
        {
            // Destroying an older view leaves a newer Active alone.
            if (Active == this) Active = null;
        }

        public bool Visible => _canvas != null
                               && _canvas.gameObject.activeSelf;
        /// <summary>
        /// Valid indices are 0 to 2; anything else throws IndexOutOfRangeException.
        /// </summary>
        public ResourceGlyph Step(int index) => _steps[index];

        public static void Attach(TeachingChecklist lesson, IWyrmState wyrm, Camera camera)
        {
            var guidanceObject = new GameObject("L2GuidanceView");
            // Parented to the lesson, so the view is destroyed with it.
            guidanceObject.transform.SetParent(lesson.transform, false);
            var guidance = guidanceObject.AddComponent<L2GuidanceView>();
            Active = guidance;
            guidance._lesson = lesson;
            guidance._wyrm = wyrm;
            // Build runs after the fields are set; Refresh later reads both them and _canvas.
            guidance.Build();
        }

        void Build()
        {
            _canvas = UiKit.CreateCanvas(transform, "L2GuidanceCanvas", 100);
            // The raycaster and glyph raycasting are switched off, so the HUD never catches
            // pointer input.
            _canvas.GetComponent<GraphicRaycaster>().enabled = false;
            for (int step = 0; step < _steps.Length; step++)
            {
                var action = new GameObject($"Garden step {step + 1}",
                    typeof(RectTransform), typeof(CanvasRenderer));
                action.transform.SetParent(_canvas.transform, false);
                _steps[step] = action.AddComponent<ResourceGlyph>();
                _steps[step].raycastTarget = false;
                // Anchored to the top-left corner, giving glyph centres at x = 48, 94 and 140,
                // each 48 down from the top.
                UiKit.Place(_steps[step].rectTransform, new Vector2(0, 1),
                    new Vector2(48 + step * SymbolSpacing, -48), Vector2.one * SymbolSize);
                _steps[step].rectTransform.pivot = new Vector2(0.5f, 0.5f);
            }
        }

        void LateUpdate() => Refresh();

        void Refresh()
        {
            // For a Unity object, the second test uses Unity's overloaded null check, so a
            // destroyed wyrm counts as gone. A WyrmController must also be enabled and have life
            // left; writing !(x <= 0) treats a NaN life as alive.
            bool resolved = _wyrm != null && (_wyrm is not UnityEngine.Object alive || alive != null)
                            && (_wyrm is not WyrmController wyrm
                                || (wyrm.enabled && !(wyrm.LifeRemaining01 <= 0f)));
            // All five conditions must hold. The canvas is toggled every frame, so the HUD
            // reappears as soon as they hold again.
            bool show = _lesson != null && resolved && GameFlow.Current == GameFlow.State.Playing
                        && !TeachingChecklist.ChecklistComplete && _lesson.CrossingComplete;
            _canvas.gameObject.SetActive(show);
            if (!show) return;

            var gathering = ResourceGathering.Active;
            for (int index = 0; index < _steps.Length; index++)
            {
                // Glyph i follows gathering site i; with no gathering or too few sites it shows
                // GatheredMaterial.None and zero progress.
                var kind = gathering != null && index < gathering.Sites.Count
                    ? gathering.Sites[index].cycle.kind
                    : GatheredMaterial.None;
                // Progress is deliveries out of 10, clamped: 4 delivered gives 0.4, and 12 gives
                // 1.
                float progress = gathering != null && index < gathering.Sites.Count
                    ? Mathf.Clamp01(gathering.Sites[index].cycle.delivered / 10f) : 0f;
                // With CompletedBedCount at 1, glyph 0 is done, glyph 1 is the active bed and
                // glyph 2 is pending; at 3, all are done.
                bool done = index < _lesson.CompletedBedCount;
                bool active = index == _lesson.CompletedBedCount;
                // Done glyphs take their material's tint pushed 45% toward white; the active glyph
                // is bone white at 0.6 alpha, and pending ones use 0.28 alpha.
                var tint = done ? Color.Lerp(TintOf(kind), Color.white, 0.45f)
                    : active ? new Color(0.96f, 0.94f, 0.89f, 0.6f) : Pending;
                // Only the active glyph passes its progress; done and pending glyphs pass 0.
                _steps[index].Set(kind, tint, done ? 0f : active ? progress : 0f, false, false);
                _steps[index].SetBearing(0f, false);
            }
        }

        // A completed bed's tint, keyed to the material that was put down.
        static Color TintOf(GatheredMaterial kind) => kind switch
        {
            GatheredMaterial.Felt => new Color(0.32f, 0.40f, 0.23f),
            GatheredMaterial.Crystal => new Color(0.24f, 0.43f, 0.48f),
            _ => new Color(0.11f, 0.25f, 0.28f),
        };

        /// <summary>
        /// The array length fixes the glyph count at three; Build fills it and Refresh walks it.
        /// </summary>
        readonly ResourceGlyph[] _steps = new ResourceGlyph[3];
        static readonly Color Pending = new(0.96f, 0.94f, 0.89f, 0.28f);
    }

    /// <summary>
    /// Drives the molten lakes' surface response through shared shader globals. While the wyrm is
    /// shallow near a lake, a strict four-slot event array records disturbances on the nearest one,
    /// each with a small burst of embers from a fixed-cap particle system.
    /// </summary>
    public sealed class LavaSurfaceLife : MonoBehaviour
    {
        /// <summary>
        /// Size of the ring buffer sent to the events global; only the four newest events are kept.
        /// </summary>
        const int EventSlots = 4;
        /// <summary>
        /// Cap on live ember particles, applied as maxParticles.
        /// </summary>
        const int ActiveBudget = 96;
        const string LavaEvents = "_CinderLavaEvents";
        const string LavaActivity = "_CinderLavaActivity";

        /// <summary>
        /// Seconds between checks; values under 0.5 are raised to 0.5 when used.
        /// </summary>
        [Range(0.5f, 8f)] public float EventInterval = 2.7f;
        /// <summary>
        /// Horizontal reach, compared squared, so 105 becomes 11025.
        /// </summary>
        [Range(40f, 160f)] public float ActiveDistance = 105f;
        [Range(0f, 1f)] public float SurfaceStrength = 1f;
        public WyrmController Wyrm;

        MetalLake[] _lakes;
        ParticleSystem _embers;
        Material _material;
        /// <summary>
        /// Time.time of the next check; because it starts at 0, the first Update checks at once.
        /// </summary>
        float _next;
        /// <summary>
        /// Next slot to overwrite; it wraps modulo 4, so the fifth event replaces the first.
        /// </summary>
        int _slot;
        readonly Vector4[] _events = new Vector4[EventSlots];

        /// <summary>
        /// Counts every event recorded and also sets the angle of the next event's offset.
        /// </summary>
        public int EventCount { get; private set; }
        public int LiveParticles => _embers != null ? _embers.particleCount : 0;

        public static LavaSurfaceLife Attach(Transform parent, WyrmController wyrm)
        {
            var lifeObject = new GameObject("LavaSurfaceActivity");
            lifeObject.transform.SetParent(parent, false);
            var life = lifeObject.AddComponent<LavaSurfaceLife>();
            life.Wyrm = wyrm; return life;
        }

        void Awake()
        {
            // Lakes are gathered once here; lakes created later are not seen.
            _lakes = FindObjectsByType<MetalLake>(FindObjectsSortMode.None);
            // Empty slots hold a time of -1000 and a weight of 0, whereas recorded events hold x,
            // z, time and 1.
            for (int i = 0; i < EventSlots; i++) _events[i] = new Vector4(0, 0, -1000f, 0);
            _embers = gameObject.AddComponent<ParticleSystem>();
            // The system is stopped and cleared before its modules are configured, and only
            // started again at the end of Awake.
            _embers.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = _embers.main;
            main.playOnAwake = false; main.loop = true; main.maxParticles = ActiveBudget;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.4f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.32f);
            main.gravityModifier = 0.65f;
            // Colour components above 1 give HDR ember colours.
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(2.4f, 0.45f, 0.055f, 1f), new Color(3.2f, 1.3f, 0.15f, 1f));
            // Emission is off, so the only particles are the ones passed to Emit in TickEffect.
            var emission = _embers.emission; emission.enabled = false;
            var shape = _embers.shape; shape.enabled = false; // Positions are supplied directly.
            var fade = _embers.colorOverLifetime; fade.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(new[] {
                    new GradientColorKey(Color.white, 0),
                    new GradientColorKey(new Color(0.3f, 0.12f, 0.03f), 1)
                }, new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(0, 1) });
            fade.color = gradient;
            var renderer = _embers.GetComponent<ParticleSystemRenderer>();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _material = AshPartingParticles.BuildParticleMaterial(true);
            renderer.sharedMaterial = _material;
            // A fixed seed derived from CinderConfig.Seed makes the ember randomness repeat for
            // the same seed.
            _embers.useAutoRandomSeed = false; _embers.randomSeed = (uint)(CinderConfig.Seed + 742);
            _embers.Play();
        }

        void Update()
        {
            using var profilerScope = UpdateMarker.Auto();
            TickEffect();
        }

        void TickEffect()
        {
            // Without a wyrm no globals are written, so the shader keeps whatever values were last
            // set.
            if (Wyrm == null) return;
            float now = Time.time;
            if (now >= _next)
            {
                _next = now + Mathf.Max(0.5f, EventInterval);
                // Starting the best distance at the squared reach means only lakes nearer than
                // ActiveDistance on the XZ plane qualify.
                MetalLake nearest = null; float nearestDistance = ActiveDistance * ActiveDistance;
                foreach (var lake in _lakes)
                {
                    if (lake == null) continue;
                    var offset = lake.transform.position - Wyrm.HeadPosition; offset.y = 0f;
                    if (offset.sqrMagnitude < nearestDistance)
                    { nearest = lake; nearestDistance = offset.sqrMagnitude; }
                }
                // The nearest lake receives the disturbance while the wyrm is shallow; the material simulates it.
                if (nearest != null && Wyrm.DepthMeters < 4f)
                {
                    // Multiples of the golden angle (about 137.5 degrees) spread successive events
                    // around the spot, so positions do not repeat soon.
                    float phi = EventCount * 2.39996f;
                    var baseDir = Wyrm.HeadPosition - nearest.transform.position; baseDir.y = 0f;
                    // The event sits 18 units from the lake centre toward the head, jittered by 4.
                    // If the head is directly over the centre, the direction normalizes to zero
                    // and only the jitter remains.
                    var p = nearest.transform.position + baseDir.normalized * 18f
                            + new Vector3(Mathf.Cos(phi), 0f, Mathf.Sin(phi)) * 4f;
                    p.y = nearest.MeltSurfaceY + 0.12f;
                    _events[_slot] = new Vector4(p.x, p.z, now, 1f); _slot = (_slot + 1) % EventSlots;
                    EventCount++;
                    // Ten embers per event, fanned out by the same angle and each rising faster
                    // than the last: vertical speed runs from 2.2 up to 4.0.
                    for (int i = 0; i < 10; i++)
                    {
                        float angle = i * 2.39996f;
                        _embers.Emit(new ParticleSystem.EmitParams
                        {
                            position = p,
                            velocity = new Vector3(Mathf.Cos(angle) * 1.4f, 2.2f + i * 0.2f, Mathf.Sin(angle) * 1.4f)
                        }, 1);
                    }
                }
            }
            // Uploaded every frame, even when no new event was recorded.
            Shader.SetGlobalVectorArray(LavaEvents, _events);
            Shader.SetGlobalFloat(LavaActivity, SurfaceStrength);
        }

        /// <summary>
        /// Activity is set to 0 whenever the component is disabled; TickEffect sets it again on the
        /// next Update after re-enabling.
        /// </summary>
        void OnDisable() => Shader.SetGlobalFloat(LavaActivity, 0f);

        void OnDestroy()
        {
            if (_material == null) return;
            // The material's main texture is destroyed along with it, using Destroy at runtime and
            // DestroyImmediate outside play mode.
            var lutTex = _material.mainTexture;
            if (Application.isPlaying)
            { Destroy(lutTex); Destroy(_material); }
            else
            { DestroyImmediate(lutTex); DestroyImmediate(_material); }
        }
        static readonly ProfilerMarker UpdateMarker = new("Cinder.LavaSurfaceLife");
    }
}
