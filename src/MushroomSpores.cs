/*
 * Spawns short spore bursts from registered fungus plants when the wyrm's head passes close by
 * near the surface. Attach creates a child object, scans the parent's mesh renderers for fungus
 * meshes and registers each as a site with its mesh height. Awake builds one world-space particle
 * system whose automatic emission is off, so particles appear only through Emit. Each frame, while
 * the wyrm is at Surface or Shallow depth, TryBurst walks the sites in list order. It emits a ring
 * of particles at each site's cap and gives that site its own cooldown.
 */
using System.Collections.Generic;
using UnityEngine;
using Unity.Profiling;

namespace Cinder
{
    // Sparse ash-mushroom spores at close range. One pooled particle system emits a burst when the
    // wyrm passes a fungus. Sources do not emit continuously, and each does not keep its own
    // particle system.
    public sealed class MushroomSpores : MonoBehaviour
    {
        public WyrmController Wyrm;
        [Range(2f, 25f)] public float TriggerRadius = 14f;
        [Min(1f)] public float Cooldown = 18f;
        [Range(8, 96)] public int ParticlesPerBurst = 64;
        /// <summary>
        /// TryBurst clamps this to 1..3, and ParticlesPerBurst to 8..96, so Inspector values
        /// outside the Range attributes still behave.
        /// </summary>
        [Range(1, 3)] public int MaxSitesPerTick = 2;
        public int BurstCount { get; private set; }
        public int LiveParticles => _particles != null ? _particles.particleCount : 0;

        private static readonly ProfilerMarker UpdateMarker = new ProfilerMarker("Cinder.MushroomSpores");
        private ParticleSystem _particles;
        private Material _material;
        private const int Capacity = 384;

        /// <summary>
        /// Next is the earliest time this site may burst again; it starts at negative infinity, so
        /// a new site can fire at once.
        /// </summary>
        private struct Site { public Transform Plant; public float Height; public float Next; }
        private readonly List<Site> _sites = new List<Site>();

        private void Awake() => BuildPool();

        public void AddSite(Transform plant, float height)
        {
            // Sites past 64 are dropped without notice, and the same plant added twice becomes two
            // separate sites.
            if (plant == null || _sites.Count >= 64) return;
            _sites.Add(new Site { Plant = plant, Height = height, Next = float.NegativeInfinity });
        }

        public static MushroomSpores Attach(Transform parent, WyrmController wyrm)
        {
            var go = new GameObject("MushroomSporeResponse"); go.transform.SetParent(parent, false);
            var fx = go.AddComponent<MushroomSpores>(); fx.Wyrm = wyrm;
            foreach (var r in parent.GetComponentsInChildren<MeshRenderer>())
            {
                if (!r.name.StartsWith("SpireFungus")) continue;
                var f = r.GetComponent<MeshFilter>();
                // Height is the unscaled mesh-bounds height; TryBurst passes it through
                // TransformPoint, which applies the plant's scale.
                if (f != null && f.sharedMesh != null) fx.AddSite(r.transform, f.sharedMesh.bounds.size.y);
            }
            return fx;
        }

        private void BuildPool()
        {
            _particles = gameObject.AddComponent<ParticleSystem>();
            _particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = _particles.main;
            // Looping with emission disabled keeps the system playing, so particles from Emit keep
            // simulating with no automatic emission. World space leaves them where they were
            // emitted.
            main.playOnAwake = false; main.loop = true; main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = Capacity; main.startLifetime = 4.5f; main.gravityModifier = 0.045f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.7f, 1.35f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.42f,0.29f,0.10f,0.72f), new Color(0.62f,0.49f,0.23f,0.56f));
            var em = _particles.emission; em.enabled = false;
            var shape = _particles.shape; shape.enabled = false;
            var col = _particles.colorOverLifetime; col.enabled = true;
            var grad = new Gradient();
            // Alpha rises from 0 to full by 8% of lifetime, falls to 0.6 at 45% and to 0 at death.
            // The white keys keep each particle's start color.
            grad.SetKeys(new[]{new GradientColorKey(Color.white,0f), new GradientColorKey(Color.white,1f)}, new[]{new GradientAlphaKey(0f,0f), new GradientAlphaKey(1f,0.08f), new GradientAlphaKey(0.6f,0.45f), new GradientAlphaKey(0f,1f)});
            col.color = grad;
            var size = _particles.sizeOverLifetime; size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f,0.7f), new Keyframe(0.25f,1.5f), new Keyframe(1f,2.1f)));
            var rend = GetComponent<ParticleSystemRenderer>();
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; rend.receiveShadows = false;
            _material = AshPartingParticles.BuildParticleMaterial(true); rend.sharedMaterial = _material;
            // A fixed seed offset from the shared config seed makes the random start sizes and
            // colors repeat from run to run.
            _particles.useAutoRandomSeed = false; _particles.randomSeed = (uint)(CinderConfig.Seed + 841);
            _particles.Play();
        }

        private void Update()
        {
            using (UpdateMarker.Auto()) TickEffect();
        }

        private void TickEffect()
        {
            if (Wyrm == null) return;
            if (Wyrm.Depth == DepthState.Surface || Wyrm.Depth == DepthState.Shallow)
                TryBurst(Wyrm.HeadPosition, Wyrm.Speed01, Wyrm.DepthMeters, Time.time);
        }

        public int TryBurst(Vector3 head, float speed, float depth, float now)
        {
            // This builds the pool lazily, so TryBurst can be called directly with no prior Awake.
            if (_particles == null) BuildPool();
            if (speed < 0.08f || depth > 3f) return 0;
            int emitted = 0;
            for (int i = 0; i < _sites.Count && emitted < Mathf.Clamp(MaxSitesPerTick, 1, 3); i++)
            {
                var s = _sites[i];
                if (s.Plant == null || now < s.Next) continue;
                var d = head - s.Plant.position;
                // Example with radius 14: dx 10 and dz 10 give 200 > 196, so the site is skipped
                // even though each axis is inside the radius.
                if (Mathf.Abs(d.y) > 8f || d.x*d.x + d.z*d.z > TriggerRadius*TriggerRadius) continue;
                int n = Mathf.Clamp(ParticlesPerBurst, 8, 96);
                // This breaks rather than continues. With 64 per burst and 330 live particles, 394
                // > 384, so no later site fires this tick. Their Next stays unchanged, so they
                // retry next tick.
                if (_particles.particleCount + n > Capacity) break;
                var cap = s.Plant.TransformPoint(Vector3.up * s.Height * 0.74f);
                var wind = EnvironmentWind.Active != null ? EnvironmentWind.Active.Velocity : new Vector3(0.8f,0,0.24f);
                for (int j = 0; j < n; j++)
                {
                    // A golden-ratio step spreads the angles evenly around the ring, and i offsets
                    // the ring's phase per site. For j=1, 0.618034·2π ≈ 3.88 rad.
                    float um = (j * 0.618034f + i * 0.137f) * Mathf.PI * 2f;
                    var radial = new Vector3(Mathf.Cos(um),0,Mathf.Sin(um));
                    var emit = new ParticleSystem.EmitParams
                    {
                        position = cap + radial * s.Height*0.08f,
                        velocity = radial * (0.6f + (j%7)*0.16f) + Vector3.up*(0.3f + (j%5)*0.12f) + wind*0.6f
                    };
                    _particles.Emit(emit, 1);
                }
                // Site is a struct, so the changed copy must be written back into the list. The
                // cooldown is never below 1 second.
                s.Next = now + Mathf.Max(1f, Cooldown); _sites[i] = s; emitted++; BurstCount++;
            }
            return emitted;
        }

        private void OnDestroy()
        {
            // This destroys the material built in BuildPool and its main texture. DestroyImmediate
            // is used outside play mode, where Destroy cannot be used.
            if (_material == null) return; var tex = _material.mainTexture;
            if (Application.isPlaying) { Destroy(tex); Destroy(_material); }
            else { DestroyImmediate(tex); DestroyImmediate(_material); }
        }
    }
}
