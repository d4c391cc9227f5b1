/*
 * Spawns drifting ash sheets on the ash surface near the wyrm's head and keeps the living ones
 * pinned to that surface. Attach builds the host object and hands it the wyrm and terrain; Awake
 * sets up a particle system that only ever emits through explicit Emit calls. Each Update re-reads
 * the live particles, culls those that are too far away or over thin ash, and reseats the rest on
 * the surface. It then releases new sheets at a rate set by wind strength. Height lookups go
 * through a small first-in, first-out cache of terrain samples on a 2 m grid.
 */
using System.Collections.Generic;
using Unity.Profiling;
using UnityEngine;

namespace Cinder
{
    /// <summary>
    /// Wind-blown ash drifting over the ash surface around the wyrm's head.
    /// </summary>
    public sealed class WindborneAsh : MonoBehaviour
    {
        private ParticleSystem _particles;
        private Material _material;
        private WyrmController _wyrm;
        private ITerrain _terrain;
        [Range(2f, 30f)]
        public float SheetsPerSecond = 16f;
        [Range(1f, 4f)]
        public float Lifetime = 2.4f;
        private const int Capacity = 128;
        /// <summary>
        /// Reused every frame by GetParticles and SetParticles; its size matches maxParticles, so
        /// every live particle fits.
        /// </summary>
        private readonly ParticleSystem.Particle[] _buffer = new ParticleSystem.Particle[Capacity];
        /// <summary>
        /// Cached (ash top height, ash depth) per grid corner, keyed by corner index; _surfaceOrder
        /// records insertion order so the oldest entry can be evicted.
        /// </summary>
        private readonly Dictionary<Vector2Int, Vector2> _surface =
            new Dictionary<Vector2Int, Vector2>(512);
        private readonly Queue<Vector2Int> _surfaceOrder = new Queue<Vector2Int>(512);
        private static readonly ProfilerMarker UpdateMarker =
            new ProfilerMarker("Cinder.WindborneAsh");
        public int LiveParticles =>
            _particles != null ? _particles.particleCount : 0;
        private float _remainder;
        private int _serial;

        /// <summary>
        /// Grid index times 2 gives world metres, so key (3, -1) samples the terrain at x = 6, z =
        /// -2. Once 512 corners are cached, the oldest is dropped before a new one is added, which
        /// keeps memory fixed.
        /// </summary>
        private Vector2 Corner(Vector2Int key)
        {
            Vector2 surface;
            if (_surface.TryGetValue(key, out surface)) return surface;

            float x = key.x * 2f;
            float z = key.y * 2f;
            float ash = _terrain.SampleAshDepth(x, z);
            surface = new Vector2(_terrain.SampleRockHeight(x, z) + ash, ash);
            if (_surface.Count >= 512) _surface.Remove(_surfaceOrder.Dequeue());
            _surface.Add(key, surface);
            _surfaceOrder.Enqueue(key);
            return surface;
        }

        // (ash top height, ash depth), interpolated over a 2 m grid of cached samples.
        private Vector2 Surface(Vector3 point)
        {
            // Halving converts metres to grid units. For x = 5.2, x becomes 2.6, x0 = 2 and xt =
            // 0.6, so the result blends the corners at 4 m and 6 m, weighted 0.4 and 0.6.
            float x = point.x * 0.5f;
            float z = point.z * 0.5f;
            int x0 = Mathf.FloorToInt(x);
            int z0 = Mathf.FloorToInt(z);
            float xt = x - x0;
            float zt = z - z0;
            return Vector2.Lerp(
                Vector2.Lerp(Corner(new Vector2Int(x0, z0)), Corner(new Vector2Int(x0 + 1, z0)), xt),
                Vector2.Lerp(Corner(new Vector2Int(x0, z0 + 1)), Corner(new Vector2Int(x0 + 1, z0 + 1)), xt),
                zt);
        }

        /// <summary>
        /// AddComponent runs Awake before _wyrm and _terrain are assigned, so TickEffect checks
        /// both for null before using them.
        /// </summary>
        public static void Attach(Transform parent, WyrmController wyrm, ITerrain terrain)
        {
            GameObject host = new GameObject("WindborneAsh");
            host.transform.SetParent(parent, false);
            var ash = host.AddComponent<WindborneAsh>();
            ash._wyrm = wyrm;
            ash._terrain = terrain;
        }

        private void Awake()
        {
            // Emission and shape are turned off further down, so particles come only from the Emit
            // calls in TickEffect. World simulation space keeps already-emitted sheets in place
            // when the parent moves.
            _particles = gameObject.AddComponent<ParticleSystem>();
            _particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = _particles.main;
            main.playOnAwake = false;
            main.loop = true;
            main.maxParticles = Capacity;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = Lifetime;
            main.startSize = new ParticleSystem.MinMaxCurve(1.1f, 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.42f, 0.4f, 0.36f, 0.42f),
                new Color(0.6f, 0.58f, 0.53f, 0.3f));
            var emission = _particles.emission;
            emission.enabled = false;
            var shape = _particles.shape;
            shape.enabled = false;
            var colorOverLifetime = _particles.colorOverLifetime;
            colorOverLifetime.enabled = true;
            var gradient = new Gradient();
            // Alpha fades in over the first 15% of a particle's life, eases to 0.65 by the
            // midpoint and reaches zero at the end, so sheets neither pop in nor pop out.
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f),
                    new GradientAlphaKey(0.65f, 0.5f), new GradientAlphaKey(0f, 1f) });
            colorOverLifetime.color = gradient;

            var renderer = _particles.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.lengthScale = 2f;
            renderer.velocityScale = 0.12f;
            renderer.cameraVelocityScale = 0f;
            // Ash neither casts nor receives shadows.
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // This component owns the material and releases it, together with its main texture, in
            // OnDestroy.
            _material = AshPartingParticles.BuildParticleMaterial(true);
            renderer.sharedMaterial = _material;
            // A fixed seed keeps the effect deterministic.
            _particles.useAutoRandomSeed = false;
            _particles.randomSeed = (uint)(CinderConfig.Seed + 947);
            _particles.Play();
        }

        private void Update()
        {
            using (var auto = UpdateMarker.Auto()) TickEffect();
        }

        private void TickEffect()
        {
            // Wind is read on every frame because EnvironmentWind.Active can change or become
            // null.
            if (_wyrm == null || _terrain == null || EnvironmentWind.Active == null) return;
            var wind = EnvironmentWind.Active;
            var drift = wind.Velocity * 2.2f;
            Vector3 flowHorizontal = new Vector3(EnvironmentWind.Direction.x, 0f,
                EnvironmentWind.Direction.y);
            Vector3 across = Vector3.Cross(Vector3.up, flowHorizontal);
            Vector3 bank = _wyrm.HeadPosition;
            int live = _particles.GetParticles(_buffer);
            for (int i = 0; i < live; i++)
            {
                var particle = _buffer[i];
                var point = particle.position;
                var surface = Surface(point);
                // A particle is killed when it lies more than 45 m from the head (squared distance
                // is compared) or when the ash under it is thinner than 0.5 m. Every other
                // particle is lifted to 0.55 m above the ash top and given the current wind drift.
                if ((point - bank).sqrMagnitude > 45f * 45f || surface.y < 0.5f)
                {
                    _buffer[i].remainingLifetime = 0f;
                    continue;
                }
                point.y = surface.x + 0.55f;
                _buffer[i].position = point;
                _buffer[i].velocity = drift;
            }
            _particles.SetParticles(_buffer, live);

            // While the wyrm is more than 3 m deep, no new sheets appear and the carried fraction
            // is cleared, though existing sheets keep being updated above.
            if (_wyrm.DepthMeters > 3f)
            {
                _remainder = 0f;
                return;
            }
            // Fractional emissions carry over between frames. At 16 per second, wind strength 0.5
            // and 0.02 s frames, 0.16 is added per frame, so about one sheet appears every seventh
            // frame. At most 8 are emitted per frame, and the carry is capped at 1.
            _remainder += Mathf.Clamp(SheetsPerSecond, 2f, 30f) * wind.Strength * Time.deltaTime;
            int emits = Mathf.Min(8, Mathf.FloorToInt(_remainder));
            _remainder = Mathf.Min(1f, _remainder - emits);
            for (int emit = 0; emit < emits; emit++)
            {
                int n = ++_serial;
                // Stepping fractional parts of the serial spreads spawn points evenly without a
                // random generator. Along ranges from -22 to 22 m across the wind, and back from
                // -14 to 6 m along it, both around a point 10 m ahead of the head.
                float along = Mathf.Repeat(n * 0.618034f, 1f) * 44f - 22f;
                float back = Mathf.Repeat(_serial * 0.414214f, 1f) * 20f - 14f;
                var point = bank + _wyrm.HeadForward * 10f + across * along + flowHorizontal * back;
                var surface = Surface(point);
                if (surface.y < 0.5f) continue;
                point.y = surface.x + 0.55f;
                _particles.Emit(new ParticleSystem.EmitParams
                {
                    position = point, velocity = drift,
                    startLifetime = Mathf.Clamp(Lifetime, 1f, 4f),
                }, 1);
            }
        }

        private void OnDestroy()
        {
            if (_material == null) return;
            // Destroy is deferred and only valid in play mode, so edit mode uses DestroyImmediate
            // instead.
            if (Application.isPlaying)
            {
                Destroy(_material.mainTexture);
                Destroy(_material);
            }
            else
            {
                DestroyImmediate(_material.mainTexture);
                DestroyImmediate(_material);
            }
        }
    }
}
