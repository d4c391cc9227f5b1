/*
 * Seats a dressing mesh on the terrain rock by moving its transform only vertically. It runs three
 * checks in sequence: the spread of its bottom vertices, a 9x9 grid over its footprint, and points
 * sampled across every triangle. The first failing check returns false, and the finally block puts
 * the transform back.
 */
using UnityEngine;

namespace Cinder
{
    public static class DressingGrounding
    {
        /// <summary>Sinks the model so its base sits on the rock, buried by <paramref name="burial"/>. Fails and restores
        /// the position when the base is too uneven, floats above the rock, or any sampled surface point lies outside the
        /// terrain, too deep in rock, or less than <paramref name="ashCover"/> below the ash surface.</summary>
        public static bool TrySeat(Transform t, Mesh mesh, ITerrain terrain, float burial, float supportTolerance, float ashCover)
        {
            Vector3 original = t.position;
            // The flag is set only on full success, so early returns and exceptions both restore
            // the original position.
            bool committed = false;
            try
            {
                Bounds terrainBounds = terrain.WorldBounds;
                var vertices = mesh.vertices;
                const float eps = 0.01f;
                float minLocalY = mesh.bounds.min.y;
                float minOffset = float.PositiveInfinity, maxOffset = float.NegativeInfinity;
                foreach (var vertex in vertices)
                {
                    // Only vertices within 0.01 of the mesh's lowest local Y count as the base.
                    if (vertex.y > minLocalY + eps) continue;
                    Vector3 world = t.TransformPoint(vertex);
                    float offset = world.y - terrain.SampleRockHeight(world.x, world.z);
                    minOffset = Mathf.Min(minOffset, offset);
                    maxOffset = Mathf.Max(maxOffset, offset);
                }
                // Infinite bounds mean no base vertex was sampled, which counts as a failure.
                if (!float.IsFinite(minOffset) || !float.IsFinite(maxOffset) || maxOffset - minOffset > supportTolerance) return false;
                // With base offsets from 0.3 to 0.5 and burial 0.1, the model drops by 0.6,
                // leaving the base between 0.1 and 0.3 into the rock.
                t.position = original + Vector3.up * (-maxOffset - burial);

                Bounds b = mesh.bounds;
                for (int i = 0; i <= 8; i++) for (int j = 0; j <= 8; j++)
                {
                    Vector3 world = t.TransformPoint(new Vector3(Mathf.Lerp(b.min.x, b.max.x, i / 8f), minLocalY, Mathf.Lerp(b.min.z, b.max.z, j / 8f)));
                    float offset = world.y - terrain.SampleRockHeight(world.x, world.z);
                    // A footprint point more than 0.02 above rock means part of the base hangs
                    // over a dip.
                    if (!float.IsFinite(offset) || offset > 0.02f || offset < -burial - supportTolerance) return false;
                }

                int[] tris = mesh.triangles;
                for (int tri = 0; tri < tris.Length; tri += 3)
                {
                    Vector3 a = t.TransformPoint(vertices[tris[tri]]);
                    Vector3 x = t.TransformPoint(vertices[tris[tri + 1]]);
                    Vector3 y = t.TransformPoint(vertices[tris[tri + 2]]);
                    // The loop takes 15 barycentric points per triangle (i + j <= 4), including
                    // the corners and edges.
                    for (int i = 0; i <= 4; i++) for (int j = 0; j <= 4 - i; j++)
                    {
                        Vector3 w = a + (x - a) * (i / 4f) + (y - a) * (j / 4f);
                        if (w.x < terrainBounds.min.x || w.x > terrainBounds.max.x || w.z < terrainBounds.min.z || w.z > terrainBounds.max.z) return false;
                        float buried = w.y - terrain.SampleRockHeight(w.x, w.z), residue = terrain.SampleAshSurface(w.x, w.z) - w.y;
                        if (!float.IsFinite(buried) || !float.IsFinite(residue) || buried < -burial - supportTolerance || residue < ashCover) return false;
                    }
                }
                committed = true;
                return true;
            }
            finally { if (!committed) t.position = original; }
        }
    }
}
