/*
 * Holds the game's shared tunables: world and terrain sizes, the seed, the wyrm's body geometry,
 * movement speeds, timers and per-stage curves. Per-stage tables are indexed by growth stage 0 to
 * 3, and ClampStage keeps a stage inside that range. StageLerp reads any such table at a
 * continuous body scale, using StageBodyScale as its breakpoints. BodyLengthAtScale builds on
 * StageLerp to size the spine. MachineScale maps a generation number onto its own table with the
 * same clamping at both ends.
 */
using UnityEngine;

namespace Cinder
{
    public static class CinderConfig
    {
        public const float WorldSize = 1024f;
        public const int TerrainVertsPerSide = 1025;
        public const int ErosionGridVertsPerSide = 513;
        public const float MaxAshDepth = 30f;
        public const float RimHeight = 90f;

        /// <summary>
        /// Unlike the constants this is a writable static. CinderGame passes it to
        /// AshTerrainGenerator.Build, so any change must be made before the world is built.
        /// </summary>
        public static int Seed = 20260823;

        public const float BodyRadius = 1.6f;
        public const int BodyRings = 60;
        public const int RingVerts = 16;
        public const float RingSpacing = 0.75f;

        public const float SpeedDeep = 26f;
        public const float SpeedShallow = 20f;
        public const float SpeedSurface = 16f;
        public const float TurnRateDegPerSec = 55f;
        public const float DiveRate = 6f;
        public const float BreachLaunchSpeed = 14f;

        public const float LifeSeconds = 600f;
        public const int FinalGeneration = 12;
        public const float FinalBowlCenterX = 256f;
        public const float FinalBowlCenterZ = 256f;
        public const float FinalBowlRadius = 50f;

        public const float LiquidDrainSecondsToKill = 12f;
        public const float LiquidSurfaceLockDepth = 0.3f;
        public const float MoltenEntryWoundSeconds = 12f;
        public const float MoltenHazardDepth = 4f;

        public const float LandingBearingDeg = 150f;
        public const float SilhouetteRidgeMinScale = 0.95f;
        public const float SilhouetteMandibleMinScale = 1.2f;
        public const float PresenceLandingSpeed = -6f;
        public const float PresencePlumeRadiusPerScale = 6f;

        public const float EruptPulseExposure = 0.35f;
        public const float EruptPulseSeconds = 0.25f;

        public const int EscalationHuntStageGeneration = 3;
        public const int EscalationHuntMinStage = 2;
        public const float RivalMatchFactor = 1.05f;

        public const int WakeRTSize = 1024;
        public const float WakeDecayPerSecond = 0.35f;
        public const float WakeMaxDisplacement = 0.6f;

        public const float FovMin = 58f;
        public const float FovMax = 74f;

        /// <summary>
        /// Every per-stage table has four entries. StageBodyScale doubles as StageLerp's
        /// breakpoints and must stay ascending, or the segment search picks the wrong pair.
        /// </summary>
        public static readonly float[] StageMassThresholds = { 0f, 20f, 60f, 140f };
        public static readonly float[] StageBodyScale = { 0.55f, 0.8f, 1.0f, 1.35f };
        public static readonly float[] StageSpeedScale = { 1.1f, 1.05f, 1.0f, 0.88f };
        public static readonly float[] StageTurnScale = { 1.3f, 1.1f, 1.0f, 0.7f };
        public static readonly float[] StageFinScale = { 0.6f, 0.9f, 1.0f, 1.4f };
        public static readonly float[] StageSpineScale = { 0f, 0.5f, 1f, 1.5f };
        public static readonly float[] StageLandingTrauma = { 0.1f, 0.25f, 0.45f, 0.7f };
        public static readonly float[] StageWakeScale = { 0.7f, 1.0f, 1.2f, 1.6f };

        public static readonly float[] MachineScaleByGeneration = { 1.0f, 1.25f, 1.6f };

        // Shared policy curves — same indexing as StageBodyScale (index = stage).
        public static readonly float[] TurretFireRateByStage = { 0.6f, 0.8f, 1.0f, 1.3f };
        public static readonly float[] TurretDamageByStage = { 0.7f, 0.85f, 1.0f, 1.25f };
        public static readonly int[] FlyerCountByStage = { 1, 2, 3, 4 };
        public static readonly float[] StageMouthRadius = { 4.5f, 5.4f, 6.3f, 8.8f };

        /// <summary>
        /// Read from WyrmGrowthConfig.Current on every access, so a length taken through
        /// BodyLengthAtScale follows whatever that holds at the time. The array must have at least
        /// four entries for StageLerp.
        /// </summary>
        public static float[] StageLengthScale => WyrmGrowthConfig.Current.LengthFactors;

        // Full spine length (ring count minus one, times ring spacing) scaled by the stage curve.
        public static float BodyLengthAtScale(float bodyScale)
        {
            // With a stage factor of 1.0 this is 59 × 0.75 = 44.25.
            return (BodyRings - 1) * RingSpacing * StageLerp(StageLengthScale, bodyScale);
        }

        // Generation 1 is the first entry; out-of-range generations clamp to the ends.
        public static float MachineScale(int generation)
        {
            // Generation 1 gives 1.0, 2 gives 1.25, and 3 or above gives 1.6. Generation 0 or
            // below also gives 1.0.
            return MachineScaleByGeneration[ClampIndex(generation - 1, MachineScaleByGeneration.Length)];
        }

        public static int ClampStage(int stage)
        {
            return ClampIndex(stage, StageBodyScale.Length);
        }

        private static int ClampIndex(int i, int length)
        {
            if (i < 0) return 0;
            return i < length ? i : length - 1;
        }

        // Reads a per-stage table at a body scale, interpolating linearly between the
        // StageBodyScale breakpoints and holding the end values outside them.
        public static float StageLerp(float[] table, float stageScale01)
        {
            // The table needs at least as many entries as StageBodyScale, since the end cases
            // index table[last] directly.
            int last = StageBodyScale.Length - 1;
            if (stageScale01 <= StageBodyScale[0]) return table[0];
            if (stageScale01 >= StageBodyScale[last]) return table[last];
            for (int i = 0; i < last; i++)
            {
                float lo = StageBodyScale[i];
                float hi = StageBodyScale[i + 1];
                if (stageScale01 > hi) continue;
                // Example: a scale of 0.9 skips the 0.55–0.8 segment and lands in 0.8–1.0 with t =
                // 0.5, so it reads StageSpeedScale as 1.025. Equal breakpoints would give t = 1
                // instead of dividing by zero.
                float t = hi > lo ? (stageScale01 - lo) / (hi - lo) : 1f;
                return Mathf.LerpUnclamped(table[i], table[i + 1], t);
            }
            return table[last];
        }
    }
}
