using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Cinder
{
    /// <summary>
    /// The wyrm's remaining ambient, non-collider reactions:
    ///
    /// - Ash plume: a ground eruption at the impact patch on re-entry and ordinary emphatic
    ///   landings. This component only spawns particles and never queries or mutates terrain
    ///   collision.
    /// - Stage-3 breach: a single bounded photo-only bloom beat after a short airborne surge.
    /// </summary>
    public sealed class WyrmPresence : MonoBehaviour
    {
        // Eruption plume tunables.
        const float PlumeParticlesPerMetreRadius = 40f;
        /// <summary>
        /// Per-landing burst is radius x 40, clamped to 40..600; a 6 m radius gives 240 particles.
        /// </summary>
        const int PlumeParticlesMin = 40;
        const int PlumeParticlesMax = 600;
        /// <summary>
        /// Live cap lets about two full bursts overlap.
        /// </summary>
        const int PlumeMaxLive = 1200;
        const float PlumeStartSizeMin = 0.8f, PlumeStartSizeMax = 2.6f;
        const float PlumeLifetimeMin = 1.2f, PlumeLifetimeMax = 2.4f;
        const float PlumeStartSpeedMin = 2f, PlumeStartSpeedMax = 7f;
        const float PlumeGravityModifier = 0.25f;
        const float PlumeConeAngle = 60f;
        const float PlumeGreyMin = 0.50f, PlumeGreyMax = 0.62f;
        const float PlumeSizeGrowth = 2.2f;

        // Landing debounce (ignore another landing reaction while one is in flight).
        const float LandingDebounceSeconds = 0.2f;

        // Breach pulse: "a short airborne surge" before the beat.
        const float EruptSurgeWindowSeconds = 0.5f;

        WyrmController _wyrm;
        ITerrain _terrain;
        ParticleSystem _plume;
        int _lastReentrySeq;
        int _lastBreachSeq;
        bool _wasAirborne;

        /// <summary>
        /// Starts at infinity so a breach before any surge does not count as surged.
        /// </summary>
        float _sinceSurging = Mathf.Infinity;
        float _landingDebounce;
        float _pulseRemaining;
        bool _pulseActive;

        /// <summary>
        /// Static, so only the most recently attached presence owns the plume across all wyrms.
        /// </summary>
        static WyrmController s_plumeOwner;

        /// <summary>The plume reaction is singleton presentation state; when another wyrm owns
        /// it, this mechanism yields before altering ash/particle behaviour.</summary>
        public static bool OwnsLandingPlume(WyrmController wyrm)
        {
            return wyrm != null && s_plumeOwner == wyrm;
        }

        public static WyrmPresence Attach(WyrmController wyrm, Camera cam, ITerrain terrain)
        {
            var go = new GameObject("WyrmPresence");
            var wp = go.AddComponent<WyrmPresence>();
            wp._wyrm = wyrm;
            wp._terrain = terrain;
            // Sequence counters start at the wyrm's current values so events before attach do not
            // fire.
            wp._lastReentrySeq = wyrm != null ? wyrm.ReentrySeq : 0;
            wp._lastBreachSeq = wyrm != null ? wyrm.BreachSeq : 0;
            wp._wasAirborne = wyrm != null && wyrm.Depth == DepthState.Airborne;
            wp.BuildPlume();
            // A later Attach takes ownership from an earlier one.
            s_plumeOwner = wyrm;
            return wp;
        }

        void OnDestroy()
        {
            // Clears ownership only if this instance still holds it, so a newer owner is not
            // dropped.
            if (s_plumeOwner == _wyrm) s_plumeOwner = null;
        }

        void BuildPlume()
        {
            // One world-space emitter; particles are emitted in bursts on landing.
            _plume = gameObject.AddComponent<ParticleSystem>();
            var main = _plume.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.playOnAwake = false;
            // Looping with zero rate keeps the system playing so Emit bursts simulate without a
            // restart.
            main.loop = true;
            main.maxParticles = PlumeMaxLive;
            main.startSize = new ParticleSystem.MinMaxCurve(PlumeStartSizeMin, PlumeStartSizeMax);
            main.startLifetime = new ParticleSystem.MinMaxCurve(PlumeLifetimeMin, PlumeLifetimeMax);
            main.startSpeed = new ParticleSystem.MinMaxCurve(PlumeStartSpeedMin, PlumeStartSpeedMax);
            main.gravityModifier = PlumeGravityModifier;
            // Per-particle grey between the two plume shades.
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(PlumeGreyMin, PlumeGreyMin, PlumeGreyMin, 1f),
                new Color(PlumeGreyMax, PlumeGreyMax, PlumeGreyMax, 1f));

            var emission = _plume.emission;
            emission.enabled = true;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);  // burst-driven

            var shape = _plume.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = PlumeConeAngle;
            shape.radius = 6f;

            // Cone axis is local +Z: aim local +Z up for the upward eruption.
            transform.rotation = Quaternion.Euler(-90f, 0f, 0f);

            var sol = _plume.sizeOverLifetime;
            sol.enabled = true;
            sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, PlumeSizeGrowth));

            var col = _plume.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(Color.white, 1f),
                },
                new[] {
                    new GradientAlphaKey(0.9f, 0f),
                    new GradientAlphaKey(0.6f, 0.3f),
                    new GradientAlphaKey(0f, 1f),
                }
            );
            col.color = new ParticleSystem.MinMaxGradient(grad);

            var psr = _plume.GetComponent<ParticleSystemRenderer>();
            psr.renderMode = ParticleSystemRenderMode.Billboard;
            psr.shadowCastingMode = ShadowCastingMode.Off;
            psr.receiveShadows = false;
            // Shared ash particle material.
            psr.material = AshPartingParticles.BuildParticleMaterial(irregular: false);

            // Fixed seed from the shared config gives repeatable plume randomness.
            _plume.useAutoRandomSeed = false;
            _plume.randomSeed = (uint)CinderConfig.Seed;
            _plume.Play();
        }

        void Update()
        {
            if (_wyrm == null) return;
            float dt = Time.deltaTime;

            // Re-entry or a hard ordinary touchdown kicks up the plume.
            int reentry = _wyrm.ReentrySeq;
            // Compares against the last seen counter, so several re-entries in one frame yield one
            // plume.
            bool reentered = reentry != _lastReentrySeq;
            _lastReentrySeq = reentry;
            bool airborne = _wyrm.Depth == DepthState.Airborne;
            // Hard landing means leaving Airborne this frame while falling faster than 6 m/s.
            bool hardImpact = _wasAirborne && !airborne && _wyrm.VerticalSpeed < -6f;
            _wasAirborne = airborne;

            if (_landingDebounce > 0f) _landingDebounce -= dt;
            // The debounce swallows a landing within 0.2 s of the last one; it is not queued.
            if ((reentered || hardImpact) && _landingDebounce <= 0f)
            {
                _landingDebounce = LandingDebounceSeconds;
                OnLanding(reentered);
            }

            // Breach pulse: a stage-3 breach within the surge window starts the bloom beat.
            _sinceSurging = _wyrm.Surging ? 0f : _sinceSurging + dt;
            int breach = _wyrm.BreachSeq;
            if (breach != _lastBreachSeq)
            {
                _lastBreachSeq = breach;
                bool surged = _sinceSurging <= EruptSurgeWindowSeconds;
                // Only stage 3 with a surge within the last 0.5 s pulses; other breaches just
                // advance the counter.
                if (_wyrm.GrowthStage == 3 && surged)
                {
                    _pulseActive = true;
                    // Pulse length reuses the gravity constant's value, 0.25 s; TickPulse divides
                    // by the same constant, keeping t within 0..1.
                    _pulseRemaining = PlumeGravityModifier;
                }
            }

            if (_pulseActive) TickPulse(dt);
        }

        void OnLanding(bool reentered)
        {
            // Re-entry uses the reported impact point as is; routine landings snap height to the
            // ash surface below the head.
            Vector3 at = reentered ? _wyrm.ReentryImpactPosition : _wyrm.HeadPosition;
            if (!reentered && _terrain != null)
            {
                // Routine landing: kick the plume at the terrain surface below the head.
                at.y = _terrain.SampleAshSurface(at.x, at.z);
            }
            // 6 m at full stage scale; EmitPlume floors the cone radius at 0.5 m.
            float radius = 6f * _wyrm.StageScale01;
            EmitPlume(at, radius);
        }

        void EmitPlume(Vector3 at, float radius)
        {
            if (_plume == null) return;
            // Moving the emitter itself places the burst, since particles live in world space.
            transform.position = at;
            var shape = _plume.shape;
            shape.radius = Mathf.Max(0.5f, radius);
            int count = Mathf.Clamp(Mathf.RoundToInt(radius * PlumeParticlesPerMetreRadius),
                PlumeParticlesMin, PlumeParticlesMax);
            _plume.Emit(count);
        }

        void TickPulse(float dt)
        {
            var profile = PostStack.Profile;
            // Without a profile or ColorAdjustments the pulse ends at once and touches nothing.
            if (profile == null || !profile.TryGet(out ColorAdjustments ca)) { _pulseActive = false; return; }

            float t = Mathf.Clamp01(_pulseRemaining / PlumeGravityModifier);
            // Exposure eases from 0.4 down toward 0.05 on t squared; halfway through it is about
            // 0.14.
            ca.postExposure.value = 0.05f + 0.35f * (t * t);

            _pulseRemaining -= dt;
            if (_pulseRemaining <= 0f)
            {
                _pulseActive = false;
                // Ends on the 0.05 base so no bloom stays behind.
                ca.postExposure.value = 0.05f;
            }
        }

        void OnDisable()
        {
            // A pulse cut short by disabling still restores base exposure.
            if (_pulseActive)
            {
                _pulseActive = false;
                var profile = PostStack.Profile;
                if (profile != null && profile.TryGet(out ColorAdjustments ca))
                    ca.postExposure.value = 0.05f;
            }
        }
    }
}
