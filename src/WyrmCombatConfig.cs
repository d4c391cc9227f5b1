/*
 * Holds every combat and articulation tuning value as a ScriptableObject. It also maps scale
 * ratios and body zones to the multipliers that WyrmCombat combines by multiplication.
 * ActiveOrDefaults loads the Resources asset on its first call and caches it in a static field, or
 * falls back to an in-memory instance with the field defaults. InvalidateCache clears that field
 * so the next call loads again. WyrmCombat reads the config once in Attach, so an already attached
 * component keeps the instance it got then.
 */
using UnityEngine;

namespace Cinder
{
    /// <summary>
    /// Single tuning source for the wyrm-versus-wyrm encounter layer, so every
    /// balance knob has one home.
    ///
    /// Loaded once from the Resources asset "WyrmCombatConfig". If the asset is
    /// missing, these field initializers are used. legacyDamageModel defaults to
    /// true; see its tooltip.
    /// </summary>
    [CreateAssetMenu(fileName = "WyrmCombatConfig", menuName = "Cinder/Wyrm Combat Config")]
    public sealed class WyrmCombatConfig : ScriptableObject
    {
        /// <summary>
        /// One cached instance is shared by every caller of ActiveOrDefaults.
        /// </summary>
        private static WyrmCombatConfig _active;

        public static WyrmCombatConfig ActiveOrDefaults()
        {
            // Unity's null comparison treats a destroyed cached instance as missing, which
            // triggers a reload.
            if (_active != null) return _active;
            _active = Resources.Load<WyrmCombatConfig>("WyrmCombatConfig");
            // The fallback instance is not an asset. Because it is cached, later calls do not
            // retry the load until InvalidateCache runs.
            if (_active == null) _active = CreateInstance<WyrmCombatConfig>();
            return _active;
        }

        /// <summary>Drops the cached config.</summary>
        public static void InvalidateCache() => _active = null;

        // ---- model ---------------------------------------------------------

        [Header("Model")]
        [Tooltip("TRUE keeps the shipped damage model exactly as it was (RivalWyrm's 45 s strike and sandbox SIZE WINS rams) and only adds the body reactions. FALSE routes every contact through WyrmCombat's zone/band verbs (ram, clash, bite, coil, crash) on both wyrms. Default true until the campaign benches are re-recorded against the new model (spec §9, decision 1).")]
        public bool legacyDamageModel = true;

        // ---- size bands ----------------------------------------------------

        [Header("Size bands (ratio = own scale / opponent scale)")]
        [Tooltip("Below this ratio the attacker is OUTMATCHED: halved damage, tail bites only tear, no coil.")]
        public float parityRatioMin = 0.85f;
        [Tooltip("Above this ratio the attacker is DOMINANT: x1.5 damage, coil allowed for the full duration.")]
        public float parityRatioMax = 1.15f;
        /// <summary>
        /// Returned by BandMul for Outmatched. It halves a ram, bite or crash burn before any zone
        /// multiplier.
        /// </summary>
        public float outmatchedDamageMul = 0.5f;
        /// <summary>
        /// Returned by BandMul for Dominant. For example, a trunk ram becomes 20 × 1.5 = 30 s.
        /// </summary>
        public float dominantDamageMul = 1.5f;
        [Tooltip("Extra life the OUTMATCHED wyrm burns on its own ram (ramming above your weight hurts you).")]
        public float outmatchedRamSelfCostSeconds = 8f;

        // ---- ram / clash ---------------------------------------------------

        [Header("Ram / clash")]
        [Tooltip("Head-to-ring contact radius factor: contact when head-to-ring distance < (headRadius + ringRadius) * this.")]
        public float contactRadiusFactor = 1.15f;
        /// <summary>
        /// This is the base that band and zone multiply. For example, an Outmatched head ram burns
        /// 20 × 0.5 × 0.5 = 5 s.
        /// </summary>
        [Tooltip("Life seconds a landed ram burns at parity on the trunk (zone multipliers apply).")]
        public float ramDamageSeconds = 20f;
        /// <summary>
        /// Also used as the crash cooldown. It is tracked separately per attacker and victim pair.
        /// </summary>
        [Tooltip("Seconds between rams landing on the same victim from the same attacker.")]
        public float ramCooldownSeconds = 1.5f;
        /// <summary>
        /// A clash burn is scaled by each side's own band only, never by zone.
        /// </summary>
        [Tooltip("Head-on clash (both heads ramming): mutual burn, larger knockback, no tear.")]
        public float clashDamageSeconds = 12f;
        /// <summary>
        /// Used at full strength for clash and crash, at 0.7 for rams, and at 0.5 for bites and the
        /// outmatched ram's self-cost.
        /// </summary>
        public float clashKnockbackSpeed = 14f;

        // ---- bite ----------------------------------------------------------

        [Header("Bite")]
        [Tooltip("Head-to-ring reach for a bite, metres at scale 1 (scales with the attacker).")]
        public float biteRange = 4.5f;
        /// <summary>
        /// Used as-is for neck bites, without neckZoneMul.
        /// </summary>
        [Tooltip("Neck bite burn (the weak spot). Equals the historical 45 s rival strike.")]
        public float biteNeckDamageSeconds = 45f;
        /// <summary>
        /// Also the base for head bites, scaled by headZoneMul, and for tail bites, scaled by
        /// tailZoneMul.
        /// </summary>
        public float biteTrunkDamageSeconds = 20f;
        [Tooltip("Segments torn from the victim by a tail bite (no life burn).")]
        public int biteTailSegments = 1;
        /// <summary>
        /// Counted per attacker and victim pair, and consumed only when a bite reaches.
        /// </summary>
        public float biteCooldownSeconds = 2.5f;

        // ---- coil (grapple) ------------------------------------------------

        [Header("Coil (grapple)")]
        [Tooltip("Head must stay within this many metres (x own scale) of the victim's trunk centroid while the coil predicates hold.")]
        public float coilRange = 14f;
        /// <summary>
        /// Compared with the summed absolute yaw change in the turn buffer, which spans about 2 s.
        /// </summary>
        [Tooltip("Sustained turn (degrees over the last 2 s) that counts as coiling around the victim; mirrors CoilTracker's hatchling turn threshold.")]
        public float coilTurnDegrees = 200f;
        /// <summary>
        /// The predicates and the turn threshold must hold without a break for this long.
        /// </summary>
        [Tooltip("Seconds the predicates must hold before the grapple engages.")]
        public float coilEngageSeconds = 1.5f;
        /// <summary>
        /// Multiplied by BandMul and delivered as whole seconds. At parity, 4 per second gives one
        /// 1 s hit every quarter second.
        /// </summary>
        public float coilDamagePerSecond = 4f;
        [Tooltip("Seconds between segment tears while coiled (0 = never tears).")]
        public float coilTearIntervalSeconds = 3f;
        /// <summary>
        /// Outmatched wyrms can never hold, so the 0.6 factor applies only at parity: 4.8 s by
        /// default.
        /// </summary>
        [Tooltip("Hold duration at DOMINANT band; parity holds x0.6 of this.")]
        public float coilMaxSeconds = 8f;
        [Tooltip("Depth (metres below the surface) the coiled victim is held above — it cannot dive to Deep.")]
        public float coilLockDepth = 3f;
        /// <summary>
        /// Used only when an eruption breaks a hold, not when a hold times out or loses its
        /// predicates.
        /// </summary>
        [Tooltip("Coiler's ripple impulse when the victim erupts out of the hold.")]
        public float coilBreakImpulse01 = 0.8f;

        // ---- crash ---------------------------------------------------------

        [Header("Crash (erupt and land on the opponent)")]
        public float crashDamageSeconds = 30f;
        /// <summary>
        /// One more segment is added when the attacker is Dominant.
        /// </summary>
        [Tooltip("Segments torn when the landing point is on the victim's TAIL zone.")]
        public int crashTailSegments = 1;
        /// <summary>
        /// The ring radius is multiplied by this factor, and the attacker's head radius is then
        /// added on top.
        /// </summary>
        [Tooltip("Landing point to ring distance factor (x the victim ring radius) that counts as landing on it.")]
        public float crashLandingRadiusFactor = 2f;

        // ---- zone multipliers ----------------------------------------------

        [Header("Zone damage multipliers")]
        public float headZoneMul = 0.5f;
        /// <summary>
        /// For example, a parity ram on the neck burns 20 × 1.25 = 25 s.
        /// </summary>
        public float neckZoneMul = 1.25f;
        [Tooltip("Tail hits tear instead of burning; this scales any residual burn (0 = pure tear).")]
        public float tailZoneMul = 0f;
        /// <summary>
        /// Used for the trunk and for any zone without its own case in ZoneMul.
        /// </summary>
        public float trunkZoneMul = 1f;

        /// <summary>
        /// Any zone not listed explicitly falls through to the trunk multiplier.
        /// </summary>
        public float ZoneMul(BodyZone zone)
        {
            switch (zone)
            {
                case BodyZone.Head: return headZoneMul;
                case BodyZone.Neck: return neckZoneMul;
                case BodyZone.Tail: return tailZoneMul;
                default:           return trunkZoneMul;
            }
        }

        /// <summary>
        /// A near-zero opponent scale counts as parity. Both bounds are inclusive parity: a ratio
        /// of exactly 0.85 or 1.15 is Parity, and 1.2 is Dominant.
        /// </summary>
        public SizeBand BandFor(float ownScale, float otherScale)
        {
            float ratio = otherScale > 0.0001f ? ownScale / otherScale : 1f;
            if (ratio < parityRatioMin) return SizeBand.Outmatched;
            if (ratio > parityRatioMax) return SizeBand.Dominant;
            return SizeBand.Parity;
        }

        /// <summary>
        /// Parity and any unlisted band give 1.
        /// </summary>
        public float BandMul(SizeBand band)
        {
            switch (band)
            {
                case SizeBand.Outmatched: return outmatchedDamageMul;
                case SizeBand.Dominant: return dominantDamageMul;
                default: return 1f;
            }
        }

        // ---- rival vitals (symmetric with the player) ----------------------

        [Header("Rival vitals (symmetric with the player)")]
        [Tooltip("Rival life clock, seconds at scale 1 (x scale). Burned by the same verbs.")]
        public float rivalLifeSeconds = 240f;
        [Tooltip("Rival segments lost before it goes under (independent of life).")]
        public int rivalMaxSegmentsLost = 6;
        [Tooltip("Seconds a beaten rival takes to sink (the 'goes under' channel) before it is removed.")]
        public float underSeconds = 4f;
        /// <summary>
        /// For example, a rival of scale 2 would credit 80.
        /// </summary>
        [Tooltip("One-time Vitals.Mass credit per unit rival scale on a kill (spec: 40 x scale, no water).")]
        public float rivalKillMassBonus = 40f;

        // ---- rival AI ------------------------------------------------------

        [Header("Rival AI")]
        [Tooltip("Seconds a rival verb shows its wind-up tell before its contact opens.")]
        public float tellSeconds = 0.6f;
        [Tooltip("Rival speed multiplier while ramming.")]
        public float rivalRamSpeedMul = 1.5f;
        [Tooltip("Wounds (life fraction burned) below which an OUTMATCHED rival flees toward its territory edge.")]
        public float fleeLifeFraction = 0.35f;

        // ---- articulation / FX tables --------------------------------------

        [Header("Articulation: ripple")]
        [Tooltip("Peak lateral displacement at impulse 1, metres at scale 1.")]
        public float rippleAmplitude = 0.9f;
        /// <summary>
        /// Distances in the ripple fields are counted in rings, not metres.
        /// </summary>
        public float rippleSpeedRingsPerSec = 40f;
        public float rippleWavelengthRings = 8f;
        [Tooltip("Exponential decay per second of the wave envelope.")]
        public float rippleDecay = 2.2f;
        [Tooltip("Vertical component as a fraction of the lateral one.")]
        public float rippleVerticalFraction = 0.5f;

        [Header("Articulation: flinch / lunge")]
        [Tooltip("Head-region displacement away from the attacker at strength 1, metres at scale 1.")]
        public float flinchAmplitude = 1.2f;
        /// <summary>
        /// The flinch rise and fall times total 0.85 s by default.
        /// </summary>
        public float flinchAttackSeconds = 0.25f;
        public float flinchReleaseSeconds = 0.6f;
        [Tooltip("Neck extension on a lunge wind-up, metres at scale 1.")]
        public float lungeExtend = 0.8f;
        /// <summary>
        /// The lunge wind-up and snap times total 0.5 s by default.
        /// </summary>
        public float lungeWindupSeconds = 0.35f;
        public float lungeSnapSeconds = 0.15f;

        [Header("Articulation: coil / thrash / tear / under")]
        [Tooltip("Helix turns the coiling rings (4..24) wrap around the victim's trunk axis.")]
        public float coilTurns = 1.25f;
        /// <summary>
        /// Values of 2 or more keep loops apart, per the tooltip. The default 2.4 leaves a gap of
        /// 0.4 radii.
        /// </summary>
        [Tooltip("Helix advance along the axis per turn, in victim radii (>= 2 keeps successive loops from touching).")]
        public float coilPitchRadii = 2.4f;
        [Tooltip("Maximum displacement a coiled ring may take from its path frame, in body radii (x scale).")]
        public float coilMaxReachRadii = 6f;
        /// <summary>
        /// At 2.2 Hz, one thrash cycle lasts about 0.45 s.
        /// </summary>
        public float thrashHz = 2.2f;
        [Tooltip("Tail flail amplitude while coiled, in body radii (x scale).")]
        public float thrashAmplitudeRadii = 0.8f;
        /// <summary>
        /// The time for the thrash to build to full amplitude.
        /// </summary>
        public float thrashRampSeconds = 3f;
        [Tooltip("Stump whip amplitude on a tear, metres at scale 1.")]
        public float tearAmplitude = 0.7f;
        /// <summary>
        /// The duration of the stump whip after a tear.
        /// </summary>
        public float tearSeconds = 0.4f;
        /// <summary>
        /// Used with underSeconds and underSinkMeters while a beaten rival goes under.
        /// </summary>
        [Tooltip("Head pitch-down while going under, degrees.")]
        public float underPitchDeg = 35f;
        [Tooltip("Sink depth at Under = 1, metres at scale 1.")]
        public float underSinkMeters = 6f;
    }
}
