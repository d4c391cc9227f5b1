/*
 * Exercises RecentGroundDisturbance against a stub terrain whose ash depth, elevation and x-slope
 * can be changed between cases. Each failed expectation throws InvalidOperationException, and only
 * a full pass logs. Every shape is first checked at two scales over a rotated grid for finite,
 * bounded, contained displacement, a real depression and compaction within 0 to 1. Invalid inputs,
 * shallow ash, a plateau and a steep slope must then be refused for Bore, while Tracks must still
 * accept the slope.
 */
using System;
using UnityEngine;

namespace Cinder
{
    /// Standalone bounded checks for the shared recent-ground solver; no scene,
    /// wyrm, colony or render-time state is used or changed.
    public static class RecentGroundChecks
    {
        /// <summary>
        /// Rock is fixed at -10; ash depth and elevation come from fields, the surface rises only
        /// along x, and the bounds reach ±100 per axis around the origin.
        /// </summary>
        sealed class Ground : ITerrain
        {
            public float Depth = 10f, Elevation, Slope;
            public float SampleRockHeight(float x, float z) => -10f;
            public float SampleAshDepth(float x, float z) => Depth;
            public float SampleAshSurface(float x, float z) => x * Slope;
            public float SampleElevation01(float x, float z) => Elevation;
            public Bounds WorldBounds => new Bounds(Vector3.zero, Vector3.one * 200f);
            public Material AshMaterial => null;
        }

        public static void Verify()
        {
            var ground = new Ground();
            var heading = Quaternion.Euler(0f, 37f, 0f);
            // Always tests the Bore shape with the fixed 37-degree heading.
            Func<Vector3, float, bool> accept = (position, scale) =>
                RecentGroundDisturbance.TryCreate(ground,
                    RecentGroundDisturbance.Shape.Bore, position, heading, scale,
                    out _);
            foreach (var shape in (RecentGroundDisturbance.Shape[])Enum.GetValues(
                typeof(RecentGroundDisturbance.Shape)))
                foreach (float scale in new[] { 1f, 4.439f })
                {
                    if (!RecentGroundDisturbance.TryCreate(ground, shape,
                        Vector3.zero, heading, scale, out var disturbance))
                        throw new InvalidOperationException(
                            "Valid recent-ground profile rejected");
                    float minimum = 0;
                    // The grid spans ±5 local units in 0.13 steps, about 77 per axis, scaled and
                    // rotated by the heading so it samples the profile in its own frame.
                    for (float localX = -5f; localX <= 5f; localX += .13f)
                        for (float localZ = -5f; localZ <= 5f; localZ += .13f)
                        {
                            var local = new Vector3(localX * scale, 0,
                                localZ * scale);
                            var world = heading * local;
                            float delta = disturbance.Delta(world.x, world.z);
                            minimum = Mathf.Min(minimum, delta);
                            // At scale 4.439 the bound is 0.6 × 4.439 ≈ 2.66.
                            if (float.IsNaN(delta) || float.IsInfinity(delta)
                                || Mathf.Abs(delta) > .6f * scale)
                                throw new InvalidOperationException(
                                    "Unbounded recent-ground displacement");
                            // Past ±4.01 unscaled local units the ground must be exactly
                            // untouched.
                            if (Mathf.Abs(localX) >= 4.01f
                                || Mathf.Abs(localZ) >= 4.01f)
                            {
                                if (delta != 0f)
                                    throw new InvalidOperationException(
                                        "Recent-ground exterior changed");
                            }
                            if (disturbance.Compaction(world.x, world.z) < 0
                                || disturbance.Compaction(world.x, world.z) > 1)
                                throw new InvalidOperationException(
                                    "Invalid compaction mask");
                        }
                    // minimum starts at 0, so a profile that never dips fails; at scale 1 it must
                    // reach -0.02, at 4.439 about -0.089.
                    if (minimum > -.02f * scale)
                        throw new InvalidOperationException(
                            "Recent-ground depression missing");
                }
            // (99, 0, 99) lies inside the ±100 stub bounds yet must still be refused, as must a
            // NaN scale, scale 6 and a NaN position.
            if (accept(Vector3.zero, float.NaN) || accept(Vector3.zero, 6f)
                || accept(new Vector3(99f, 0f, 99f), 1f)
                || accept(new Vector3(float.NaN, 0f, 0f), 1f))
                throw new InvalidOperationException("Invalid recent-ground input accepted");

            // Depth and Elevation are each reset after their case; Slope stays set for the Tracks
            // check below.
            ground.Depth = .3f;
            if (accept(Vector3.zero, 1f))
                throw new InvalidOperationException("Recent-ground cut through shallow ash");
            ground.Depth = 10f;
            ground.Elevation = .5f;
            if (accept(Vector3.zero, 1f))
                throw new InvalidOperationException("Recent-ground plateau accepted");
            ground.Elevation = 0f;
            // 0.7 units of rise per unit of x; Bore must refuse it, while Tracks at scale 4.439
            // must accept the same slope.
            ground.Slope = .7f;
            if (accept(Vector3.zero, 1f))
                throw new InvalidOperationException("Seated bore accepted a steep local slope");
            if (!RecentGroundDisturbance.TryCreate(ground,
                RecentGroundDisturbance.Shape.Tracks, Vector3.zero, heading,
                4.439f, out _))
                throw new InvalidOperationException(
                    "Dune-following track incorrectly required a graded road");
            Debug.Log("[RecentGroundChecks] PASS finite bounded profiles, rotated unchanged "
                + "exterior, depressions, invalid inputs, shallow ash and plateau negatives");
        }
    }
}
