/*
 * Places objects on terrain from ash-surface samples over a footprint: the centre plus four
 * cardinal taps, and four diagonal taps when the radius is at least 4. The lowest sample minus a
 * sink margin becomes the height. When slope alignment is requested, the cardinal differences give
 * a surface normal whose tilt is capped at 25° and which is combined with the base rotation's
 * heading. Settle applies this to a transform, SettledInstance returns it for callers without one,
 * and SettledHeight returns the bare minimum with no margin.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Cinder
{
    public static class SurfaceAdhesion
    {
        /// <summary>
        /// Diagonal taps sit at radius × 0.7 × 1/√2 on each axis, e.g. radius 4 gives about 1.98
        /// per axis, or 2.8 from the centre.
        /// </summary>
        private const float DiagonalFootprintThreshold = 4f;
        private const float DiagonalRadiusFraction = 0.7f;
        private const float InvSqrt2 = 0.70710677f;
        private const float MaxTiltDegrees = 25f;

        /// <summary>
        /// Only Y changes, which keeps the caller's X and Z; rotation changes only when
        /// alignToSlope is set. With sinkOnly the settled height can lower the transform but never
        /// raise it.
        /// </summary>
        public static void Settle(Transform t, ITerrain terrain, float footprintRadius, float sinkMargin, bool alignToSlope = false, bool sinkOnly = false)
        {
            if (t == null || terrain == null)
            {
                return;
            }

            Vector3 original = t.position;
            float settledY = ComputeSettled(terrain, original.x, original.z, footprintRadius, sinkMargin, alignToSlope, t.rotation, out Quaternion settledRotation);
            // With sinkOnly, a settled height above the current Y is ignored.
            t.position = new Vector3(original.x, sinkOnly ? Mathf.Min(original.y, settledY) : settledY, original.z);
            if (alignToSlope)
            {
                t.rotation = settledRotation;
            }
        }

        public static float SettledHeight(ITerrain terrain, float x, float z, float footprintRadius)
        {
            if (terrain == null)
            {
                return 0f;
            }

            // Unlike Settle, no sink margin is subtracted, and a missing terrain yields 0.
            return SampleFootprintMin(terrain, x, z, footprintRadius, out _, out _, out _, out _);
        }

        // Settled height and slope-aligned rotation for a single instance at a world position.
        public static float SettledInstance(ITerrain terrain, float worldX, float worldZ, float footprintRadius, float sinkMargin, bool alignToSlope, Quaternion baseRotation, out Quaternion rotation)
        {
            return ComputeSettled(terrain, worldX, worldZ, footprintRadius, sinkMargin, alignToSlope, baseRotation, out rotation);
        }

        private static float ComputeSettled(ITerrain terrain, float x, float z, float footprintRadius, float sinkMargin, bool alignToSlope, Quaternion baseRotation, out Quaternion rotation)
        {
            float footprintMinimum = SampleFootprintMin(terrain, x, z, footprintRadius,
                out float northY, out float southY, out float eastY, out float westY);

            // Without alignment the caller's rotation is handed back unchanged.
            rotation = baseRotation;

            if (alignToSlope)
            {
                // Central differences over a 2r span; on flat ground Cross((0,0,2r),(2r,0,0)) =
                // (0,4r²,0), which points straight up.
                Vector3 dzTangent = new Vector3(0f, northY - southY, 2f * footprintRadius);
                Vector3 dxTangent = new Vector3(2f * footprintRadius, eastY - westY, 0f);
                Vector3 normal = Vector3.Cross(dzTangent, dxTangent).normalized;
                // A zero footprint radius makes both tangents zero, so the normal falls back to
                // up.
                if (normal.sqrMagnitude < 1e-8f)
                {
                    normal = Vector3.up;
                }
                if (normal.y < 0f)
                {
                    normal = -normal;
                }

                normal = ClampTiltFromUp(normal, MaxTiltDegrees);

                // Only the heading of the base rotation is kept; if its forward is vertical, world
                // forward is used so LookRotation gets a valid direction.
                Vector3 fwd = baseRotation * Vector3.forward;
                Vector3 flatFwd = Vector3.ProjectOnPlane(fwd, Vector3.up);
                if (flatFwd.sqrMagnitude < 1e-6f)
                {
                    flatFwd = Vector3.forward;
                }

                Quaternion yawOnly = Quaternion.LookRotation(flatFwd.normalized, Vector3.up);
                // The tilt is applied after the yaw, so the object turns first and then leans with
                // the slope.
                Quaternion tilt = Quaternion.FromToRotation(Vector3.up, normal);
                rotation = tilt * yawOnly;
            }

            // The margin is subtracted from the lowest sample, so the object sinks below every
            // tap.
            return footprintMinimum - sinkMargin;
        }

        private static float SampleFootprintMin(ITerrain terrain, float x, float z, float footprintRadius,
            out float northY, out float southY, out float eastY, out float westY)
        {
            float groundY = terrain.SampleAshSurface(x, z);

            northY = terrain.SampleAshSurface(x, z + footprintRadius);
            southY = terrain.SampleAshSurface(x, z - footprintRadius);
            eastY = terrain.SampleAshSurface(x + footprintRadius, z);
            westY = terrain.SampleAshSurface(x - footprintRadius, z);

            float footprintMinimum = Mathf.Min(groundY, Mathf.Min(Mathf.Min(northY, southY), Mathf.Min(eastY, westY)));
            if (footprintRadius >= DiagonalFootprintThreshold)
            {
                float diagRadius = footprintRadius * DiagonalRadiusFraction * InvSqrt2;
                float northEastY = terrain.SampleAshSurface(x + diagRadius, z + diagRadius);
                float northWestY = terrain.SampleAshSurface(x - diagRadius, z + diagRadius);
                float southEastY = terrain.SampleAshSurface(x + diagRadius, z - diagRadius);
                float southWestY = terrain.SampleAshSurface(x - diagRadius, z - diagRadius);
                footprintMinimum = Mathf.Min(footprintMinimum, Mathf.Min(Mathf.Min(northEastY, northWestY), Mathf.Min(southEastY, southWestY)));
            }

            return footprintMinimum;
        }

        // Limit the normal's tilt away from straight up to maxDeg.
        private static Vector3 ClampTiltFromUp(Vector3 normal, float maxDeg)
        {
            float angle = Vector3.Angle(Vector3.up, normal);
            if (angle <= maxDeg || angle < 0.0001f)
            {
                return normal;
            }

            // Slerping by maxDeg/angle lands exactly on the limit, e.g. a 50° normal is scaled by
            // 0.5 to 25°.
            return Vector3.Slerp(Vector3.up, normal, maxDeg / angle);
        }
    }
}
