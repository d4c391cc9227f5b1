/*
 * Static helpers that check whether a machine footprint can sit on the terrain. TryPose and
 * TrySweep use the carapace footprint. TrySweepFootprint checks a straight move between two poses
 * by posing the footprint at evenly spaced steps, and fails at the first step that can't be posed.
 * Describe samples the ash surface under the carapace rectangle and returns a text summary of
 * slope, roughness, ash depth, elevation and liquid contact.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace Cinder
{
    public static class CarapaceTerrain
    {
        /// <summary>
        /// Carapace rectangle in unscaled metres: X from −HalfWidth to HalfWidth, Z from Rear to
        /// Front; Describe scales it.
        /// </summary>
        public const float HalfWidth = 2.165f;
        public const float Rear = -3f;
        public const float Front = 3.356f;
        public const float MaxSlopeDegrees = 12f;
        public const float MaxGroundResidual = .2f;
        public const float SweepStepMeters = .35f;
        public const float SweepStepDegrees = 2f;

        public static bool TryPose(ITerrain terrain, Vector3 point, Quaternion heading, float scale,
            out Vector3 position, out Quaternion rotation)
        {
            return ClearedMachineFootprint.Carapace.TryPose(terrain, point, heading, scale, out position, out rotation, false);
        }

        public static bool TrySweep(ITerrain terrain, Vector3 from, Vector3 to,
            Quaternion fromHeading, Quaternion toHeading, float scale,
            out Vector3 position, out Quaternion rotation)
        {
            return TrySweepFootprint(ClearedMachineFootprint.Carapace, terrain, from, to,
                fromHeading, toHeading, scale, out position, out rotation);
        }

        public static bool TrySweepFootprint(ClearedMachineFootprint footprint, ITerrain terrain,
            Vector3 from, Vector3 to, Quaternion fromHeading, Quaternion toHeading, float scale,
            out Vector3 position, out Quaternion rotation, bool startValidated = false, bool lattice = false)
        {
            position = from;
            rotation = fromHeading;
            // Only yaw is taken from the headings; footprint posing decides the tilt.
            var startYaw = Quaternion.Euler(0f, fromHeading.eulerAngles.y, 0f);
            var endYaw = Quaternion.Euler(0f, toHeading.eulerAngles.y, 0f);
            var distance = Vector2.Distance(new Vector2(from.x, from.z), new Vector2(to.x, to.z));
            // The step count follows whichever needs more steps, 0.35 m of XZ travel or 2 degrees
            // of yaw: 3 m and 30 degrees give 9 and 15, so 15 steps.
            var steps = Mathf.Max(1, Mathf.CeilToInt(distance / SweepStepMeters),
                Mathf.CeilToInt(Quaternion.Angle(startYaw, endYaw) / SweepStepDegrees));
            // More than 512 steps fails outright.
            if (steps > 512) return false;
            // startValidated skips t = 0 when the caller has already posed the start.
            var firstInterval = startValidated ? 1 : 0;
            for (var i = firstInterval; i <= steps; i++)
            {
                var t = i / (float)steps;
                if (!footprint.TryPose(terrain, Vector3.Lerp(from, to, t), Quaternion.Slerp(startYaw, endYaw, t), scale,
                    out var sampledPosition, out var sampledRotation, lattice))
                    return false;
                // Only the final pose is returned; on failure, position and rotation stay at from
                // and fromHeading.
                if (i == steps) { position = sampledPosition; rotation = sampledRotation; }
            }
            return true;
        }

        public static string Describe(ITerrain terrain, Vector3 point, float scale)
        {
            // One least-squares plane through the reaction points keeps slope independent of body yaw.
            float Height(float x, float z) => terrain.SampleAshSurface(point.x + x * scale, point.z + z * scale);
            var frontLeft = Height(-1.5f, 1.4f);
            var frontRight = Height(1.5f, 1.4f);
            var rearLeft = Height(-1.5f, -1.4f);
            var rearRight = Height(1.5f, -1.4f);
            var center = (frontLeft + frontRight + rearLeft + rearRight) * .25f;
            // Before scaling, the corners are 3 apart in X and 2.8 apart in Z, and each slope sums
            // two differences, so dividing by 6 and 5.6 gives rise per metre.
            var right = (frontRight + rearRight - frontLeft - rearLeft) / (6f * scale);
            var forward = (frontLeft + frontRight - rearLeft - rearRight) / (5.6f * scale);
            var residual = 0f;
            var minDepth = float.PositiveInfinity;
            // Starts at 0, so the reported elevation is never below 0.
            var maxElevation = 0f;
            var liquid = false;
            // A 13 by 19 grid over the whole rectangle; residual is the largest gap between the
            // surface and the corner plane.
            for (var ix = 0; ix <= 12; ix++) for (var iz = 0; iz <= 18; iz++)
            {
                var local = new Vector3(Mathf.Lerp(-HalfWidth, HalfWidth, ix / 12f) * scale, 0f,
                    Mathf.Lerp(Rear, Front, iz / 18f) * scale);
                residual = Mathf.Max(residual, Mathf.Abs(terrain.SampleAshSurface(point.x + local.x,
                    point.z + local.z) - center - right * local.x - forward * local.z));
                minDepth = Mathf.Min(minDepth, terrain.SampleAshDepth(point.x + local.x, point.z + local.z));
                maxElevation = Mathf.Max(maxElevation, terrain.SampleElevation01(
                    point.x + local.x, point.z + local.z));
                liquid |= LiquidHazard.InLiquid(point + local);
            }
            // Slope is the plane's steepest angle, the arctangent of the gradient magnitude.
            return $"site={point} slope={Mathf.Atan(Mathf.Sqrt(right * right + forward * forward)) * Mathf.Rad2Deg:0.00} residual={residual:0.00} minDepth={minDepth:0.00} elevation={maxElevation:0.00} liquid={liquid}";
        }
    }
}
