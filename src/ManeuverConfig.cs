/*
 * Holds designer tuning for crash down, air steering, the breach launch, hull damage, dents and
 * recoil, and tracked suspension, plus two formulas that read only these fields. ActiveOrDefaults
 * resolves one shared instance lazily. It uses the Resources asset named "ManeuverConfig" if there
 * is one, and otherwise a runtime instance that carries the field initialisers as defaults. That
 * instance stays cached in a static field, so swapping assets only takes effect after
 * InvalidateCache clears it.
 */
using UnityEngine;

namespace Cinder
{
    /// <summary>
    /// Designer-tunable body for crash down, the air arc and the breach charge.
    /// Lookup order: the Resources asset, otherwise a plain defaults instance. The result is
    /// cached until <see cref="InvalidateCache"/> is called.
    ///
    /// `airSteerDegPerSec`, `crashDiveSpeed` and `crashDiveHorizontalRetain` are new tunables;
    /// their defaults here are initial guesses, pending a feel pass.
    /// </summary>
    [CreateAssetMenu(fileName = "ManeuverConfig", menuName = "Cinder/Maneuver Config")]
    public sealed class ManeuverConfig : ScriptableObject
    {
        [Header("Air control (NEW — tuning guess)")]
        [Tooltip("Degrees per second the airborne arc's horizontal velocity can yaw under A/D. Body trait and segmentation agility multiply on top. 0 disables air control.")]
        public float airSteerDegPerSec = 45f;

        [Header("Breach launch charge (existing operator tune, now Inspector-dialable)")]
        [Tooltip("Vertical-impulse multiplier for a surface-press hop (launch depth ~0).")]
        public float breachImpulseAtSurface = 0.45f;
        [Tooltip("Vertical-impulse multiplier for a full-depth eruption. Apex height goes with the SQUARE of the impulse (operator tune 2026-08-24 halved the old 2.2x).")]
        public float breachImpulseAtFullDepth = 1.1f;

        [Header("Crash down — dive commit (NEW — tuning guesses)")]
        [Tooltip("Maximum redirected downward speed (m/s). Existing momentum limits the actual speed; 0 disables crash down.")]
        public float crashDiveSpeed = 34f;
        [Tooltip("Fraction of horizontal velocity kept through the dive commit. 0 = straight down; 1 = the arc just accelerates downward.")]
        [Range(0f, 1f)]
        public float crashDiveHorizontalRetain = 0.35f;
        [Tooltip("Minimum height (m) above the ash surface at which a dive may be committed — stops a slam being armed on the way out of a hop.")]
        public float crashDiveMinHeight = 6f;

        [Header("Crash down — impact")]
        [Tooltip("Impact speed (m/s) below which a dive landing does nothing. Guards against a slam committed too low to matter.")]
        public float crashMinImpactSpeed = 18f;
        [Tooltip("AOE radius (m) at crashMinImpactSpeed.")]
        public float crashRadiusMin = 9f;
        [Tooltip("AOE radius (m) at crashSpeedForMaxRadius and above.")]
        public float crashRadiusMax = 22f;
        [Tooltip("Impact speed (m/s) at which the AOE reaches crashRadiusMax.")]
        public float crashSpeedForMaxRadius = 55f;
        [Tooltip("Vertical half-band (m) around the impact height a machine must sit within to be caught — keeps a slam from swatting an airborne lifter or a mesa-top rig.")]
        public float crashVerticalBand = 14f;
        [Tooltip("Fraction of a caught machine's mass/water credited. Below the 0.35 mouth-smash fraction on purpose: a crash is area denial, not a meal.")]
        [Range(0f, 1f)]
        public float crashCreditFraction = 0.15f;
        [Tooltip("Camera trauma added on a crash that lands (scaled up slightly by impact speed).")]
        public float crashCameraTrauma = 0.85f;
        [Tooltip("Wake splat radius (m) stamped at the impact point as the shockwave read.")]
        public float crashWakeRadius = 16f;

        [Header("Momentum combat prototype")]
        [Min(1f)] public float eruptionFullSpeed = 22f;
        [Min(0f)] public float stationaryHopSpeed = 2f;
        [Min(1f)] public float hullHitPoints = 130f;
        [Min(0f)] public float hullHealthPerMetre = 3f;
        [Min(0f)] public float hullMinimumImpactSpeed = 8f;
        [Min(0f)] public float hullMinimumSpeedPerMetre = 0.35f;
        [Min(0f)] public float hullDamagePerSpeedSquared = 0.14f;
        [Min(0.1f)] public float hullHitCooldown = 1f;
        [Min(0f)] public float hullCollisionWound = 8f;

        [Header("Local hull deformation")]
        [Min(0.1f)] public float hullDentRadius = 3f;
        [Min(0.01f)] public float hullDentDepth = 0.8f;
        [Min(1f)] public float hullLocalBreakDamage = 70f;

        [Header("Hull recoil and exit rupture")]
        [Min(1f)] public float hullExitRadiusScale = 2.4f;
        [Min(1f)] public float hullExitDamageScale = 8f;
        [Min(0f)] public float hullRecoilImpulse = 20.8f;
        [Min(0f)] public float hullRecoilTravel = 2.2f;
        [Min(0.1f)] public float hullRecoilFrequency = 1.1f;
        [Min(0f)] public float hullRockImpulse = 143f;
        [Min(0f)] public float hullRockDegrees = 12f;

        [Header("Tracked vehicle suspension")]
        [Tooltip("Maximum body compression in authored model metres; track pods stay seated.")]
        [Min(0f)] public float suspensionTravel = 0.16f;
        [Min(0.1f)] public float suspensionFrequency = 2f;
        [Range(0.1f, 2f)] public float suspensionDamping = 0.55f;
        [Min(0f)] public float suspensionImpulse = 18f;
        [Min(1f)] public float suspensionFullSpeed = 24f;

        /// <summary>
        /// Shared by every caller of ActiveOrDefaults; null means not yet resolved, or invalidated.
        /// </summary>
        static ManeuverConfig _active;

        /// <summary>
        /// Launch speed: lerps from the stationary hop speed to a depth-scaled eruption speed by
        /// how close <paramref name="approachSpeed"/> (the current horizontal speed) comes to
        /// <see cref="eruptionFullSpeed"/>.
        /// </summary>
        public float EruptionImpulse(float approachSpeed, float depth01)
        {
            // Absolute speed over eruptionFullSpeed (divisor floored at 1), clamped to 0..1, so
            // reversing counts like advancing and any speed at or above full gives 1. With the
            // default 22, an approach of 11 gives 0.5.
            float approachNormalized = Mathf.Clamp01(Mathf.Abs(approachSpeed)
                / Mathf.Max(1f, eruptionFullSpeed));
            // The depth lerp picks a multiplier between the surface and full-depth values, 14
            // times that is the top speed, and the approach fraction blends up to it from
            // stationaryHopSpeed. With defaults at depth 1 and approach 0.5: 14 × 1.1 = 15.4, then
            // Lerp(2, 15.4, 0.5) = 8.7. At depth 0 the top is 6.3.
            float launchSpeed = Mathf.Lerp(stationaryHopSpeed, 14f
                * Mathf.Lerp(breachImpulseAtSurface, breachImpulseAtFullDepth, Mathf.Clamp01(depth01)),
                approachNormalized);
            return launchSpeed;
        }

        public float HullDamage(float speed, float radius)
        {
            // The threshold rises with radius: with defaults a radius of 3 needs 8 + 0.35 × 3 =
            // 9.05.
            float minimumSpeed = hullMinimumImpactSpeed + hullMinimumSpeedPerMetre * radius;
            // Damage scales with the excess of squared speed over the squared threshold and is 0
            // at or below the threshold. Speed 20 at radius 3 gives (400 − 81.9) × 0.14 ≈ 44.5.
            return Mathf.Max(0f, speed * speed - minimumSpeed * minimumSpeed)
                * hullDamagePerSpeedSquared;
        }

        /// <summary>
        /// The resolved tuning: the Resources asset, else a defaults-only instance. Cached until
        /// <see cref="InvalidateCache"/>.
        /// </summary>
        public static ManeuverConfig ActiveOrDefaults()
        {
            // Unity's null check also treats a destroyed instance as missing, so that case falls
            // through to a fresh lookup.
            if (_active != null) return _active;
            _active = Resources.Load<ManeuverConfig>("ManeuverConfig");
            // When no asset is found, this defaults instance is cached too, so later calls don't
            // retry Resources until the cache is cleared.
            if (_active == null) _active = CreateInstance<ManeuverConfig>();
            return _active;
        }

        /// <summary>
        /// Only forces the next ActiveOrDefaults call to resolve again; references already handed
        /// out keep pointing at the old instance.
        /// </summary>
        public static void InvalidateCache() => _active = null;
    }
}
