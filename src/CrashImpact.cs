/*
 * Each frame, compares the wyrm's crash and reentry counters with the last values seen to detect
 * new events. A crash smashes edibles within a radius that grows with impact speed, and adds
 * camera trauma. A landing at 10 m/s or more smashes edibles within a fixed 6 m radius. Both paths
 * splat the wake, pick live edibles by horizontal distance and vertical band, consume them and
 * credit a fraction of their mass and water to Vitals.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Cinder
{
    /// <summary>
    /// Standalone event watcher: on a crash, or a hard landing, the wyrm smashes every edible
    /// (not machine food, not airborne-only) within the impact radius and is credited for it.
    /// Not coupled to InteractionController — a plain MonoBehaviour ticked by the engine's Update
    /// alongside the other features.
    /// </summary>
    public sealed class CrashImpact : MonoBehaviour
    {
        private WyrmController _wyrm;
        private ITerrain _terrain;
        private FollowCamera _camera;
        private IWakeSystem _wake;
        private bool _refsCached;
        /// <summary>
        /// Last counter values seen; a different current value means a new event since the previous
        /// frame.
        /// </summary>
        private int _lastCrashSeq;
        private int _lastReentrySeq;

        private const float LandingSmashMinSpeed = 10f;
        private const float LandingSmashRadius = 6f;
        private const float LandingSmashWakeRadius = 8f;

        public static CrashImpact Attach(WyrmController wyrm, ITerrain terrain)
        {
            var go = new GameObject("CrashImpact");
            var c = go.AddComponent<CrashImpact>();
            c._wyrm = wyrm;
            c._terrain = terrain;
            // Grab the current stamps so nothing already resolved re-fires.
            c._lastCrashSeq = wyrm != null ? wyrm.CrashSeq : 0;
            c._lastReentrySeq = wyrm != null ? wyrm.ReentrySeq : 0;
            return c;
        }

        private void CacheRefs()
        {
            if (_refsCached) { return; }
            // Set before the lookups, so the search runs once; anything not found then stays null,
            // and the null checks below skip it.
            _refsCached = true;
            _camera = FindAnyObjectByType<FollowCamera>();
            _wake = FindAnyObjectByType<WakeSystem>();
        }

        private void Update()
        {
            if (_wyrm == null) { return; }
            CacheRefs();

            int seq = _wyrm.CrashSeq;
            bool crashed = seq != _lastCrashSeq;
            // Stored every frame, so each counter change fires at most once.
            _lastCrashSeq = seq;

            // A changed ReentrySeq marks a landing; the landing smash only fires when the
            // impact speed clears the minimum.
            int reentrySeq = _wyrm.ReentrySeq;
            bool reentered = reentrySeq != _lastReentrySeq;
            _lastReentrySeq = reentrySeq;

            // If both counters change in one frame, only the crash resolves; the landing change is
            // already recorded, so it does not fire later.
            if (crashed)
            {
                Resolve(_wyrm.CrashImpactPosition, _wyrm.CrashImpactSpeed);
            }
            else if (reentered && _wyrm.ReentryImpactSpeed >= LandingSmashMinSpeed)
            {
                ResolveLanding(_wyrm.ReentryImpactPosition, _wyrm.ReentryImpactSpeed);
            }
        }

        private void Resolve(Vector3 impact, float impactSpeed)
        {
            ManeuverConfig cfg = ManeuverConfig.ActiveOrDefaults();
            // For example, with a 10 m/s minimum, 30 m/s for the maximum radius and a 20 m/s
            // impact, smash is 0.5 and the radius falls midway between the minimum and maximum.
            float smash = Mathf.InverseLerp(cfg.crashMinImpactSpeed, cfg.crashSpeedForMaxRadius, impactSpeed);
            float radius = Mathf.Lerp(cfg.crashRadiusMin, cfg.crashRadiusMax, Mathf.Clamp01(smash));
            float r2 = radius * radius;

            _wake?.AddSplat(impact, cfg.crashWakeRadius, 1f);

            if (_camera != null)
            {
                // Trauma scales from 0.75x to 1.25x of the configured value; smash 0.5 gives
                // exactly 1x.
                _camera.AddTrauma(cfg.crashCameraTrauma * Mathf.Lerp(0.75f, 1.25f, Mathf.Clamp01(smash)));
            }

            int pushed = 0;
            IReadOnlyList<Edible> live = Edible.Live;
            // Walks from the end so that, if consuming removes an entry, indices not yet visited
            // stay valid.
            for (int i = live.Count - 1; i >= 0; i--)
            {
                Edible e = live[i];
                if (e == null || e.Consumed || e.IsMachineFood || e.RequiresAirborne) { continue; }
                Vector3 p = e.transform.position;
                float dx = p.x - impact.x, dz = p.z - impact.z;
                // Squared horizontal distance avoids a square root; together with the vertical
                // band check the catch zone is a cylinder.
                if (dx * dx + dz * dz > r2) { continue; }
                if (Mathf.Abs(p.y - impact.y) > cfg.crashVerticalBand) { continue; }

                // Yields, prey flag and name are read before ConsumeSmash so the credit and report
                // use the values from before the smash.
                float mass = e.MassYield;
                float water = e.WaterYield;
                bool victory = e.VictoryPrey;
                string targetName = e.name;
                e.ConsumeSmash(_terrain, e.EffectiveRadius);
                // For example, a mass yield of 4 with a credit fraction of 0.5 adds 2 mass; water
                // is also scaled by the trait feed multiplier.
                Vitals.Mass += mass * cfg.crashCreditFraction;
                Vitals.Water += water * cfg.crashCreditFraction * TraitEffects.FeedValueScale;
                Vitals.Eaten++;
                pushed++;
                // Report the kill through the feeding code.
                WyrmFeeding.ReportConsumedElsewhere(targetName, victory);
            }

            Debug.Log($"[Crash] impact={impactSpeed:0.0}m/s radius={radius:0.0} caught={pushed}");
        }

        private void ResolveLanding(Vector3 impact, float impactSpeed)
        {
            ManeuverConfig cfg = ManeuverConfig.ActiveOrDefaults();
            // The radius is fixed and does not depend on impact speed; only the vertical band and
            // the credit fraction come from the maneuver config.
            float r2 = LandingSmashRadius * LandingSmashRadius;
            // Splat at the belly touchdown spot.
            _wake?.AddSplat(impact, LandingSmashWakeRadius, 1f);

            int pushed = 0;
            IReadOnlyList<Edible> live = Edible.Live;
            for (int i = live.Count - 1; i >= 0; i--)
            {
                Edible e = live[i];
                if (e == null || e.Consumed || e.IsMachineFood || e.RequiresAirborne) { continue; }
                Vector3 p = e.transform.position;
                float dx = p.x - impact.x, dz = p.z - impact.z;
                if (dx * dx + dz * dz > r2) { continue; }
                if (Mathf.Abs(p.y - impact.y) > cfg.crashVerticalBand) { continue; }

                float mass = e.MassYield;
                float water = e.WaterYield;
                bool victory = e.VictoryPrey;
                string targetName = e.name;
                e.ConsumeSmash(_terrain, e.EffectiveRadius);
                Vitals.Mass += mass * cfg.crashCreditFraction;
                Vitals.Water += water * cfg.crashCreditFraction * TraitEffects.FeedValueScale;
                Vitals.Eaten++;
                pushed++;
                WyrmFeeding.ReportConsumedElsewhere(targetName, victory);
            }

            Debug.Log($"[Crash] landing impact={impactSpeed:0.0}m/s radius={LandingSmashRadius:0.0} caught={pushed}");
        }
    }
}
