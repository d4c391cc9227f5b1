using UnityEngine;

namespace Cinder
{
    // Seats a dragged bone on the rock beneath it. Finds the roll angle nearest the current
    // pose at which both end caps sit equally high above rock, sinks the bone by the
    // supplied burial, and accepts the pose only if every sampled surface point stays inside
    // the terrain bounds, no deeper than the burial (plus 3 cm) into rock and under at least
    // the given ash cover. Rejection restores the prior transform.
    public static class BoneBedrockSeating
    {
        /// <summary>
        /// vertices must end with the second cap's four corners, and its first four are the first
        /// cap. The roll axis is local Z, relative to the rotation on entry.
        /// </summary>
        public static bool TryFit(Transform t, Vector3[] vertices, int[] triangles,
            ITerrain terrain, float burial, float ashCover)
        {
            var initialPosition = t.position;
            var initialRotation = t.rotation;
            bool accepted = false;
            try
            {
                // Only rolls within ±80° are searched.
                const float low = -80f;
                const float high = 80f;
                float firstAngle = float.NaN;
                float previousAngle = low;
                float previousDifference = Difference(t, initialRotation, previousAngle, vertices, terrain);
                // Scan in 4° steps and bisect every sign change of the cap-gap difference;
                // keep the root closest to zero roll.
                for (float angle = -76f; angle <= high; angle += 4f)
                {
                    float difference = Difference(t, initialRotation, angle, vertices, terrain);
                    // A product ≤ 0 catches sign changes and exact zeros. A zero at a shared step
                    // can be found by two neighbouring brackets, which is harmless because the
                    // nearest is kept.
                    if (previousDifference * difference <= 0f)
                    {
                        float left = previousAngle, right = angle, leftValue = previousDifference;
                        // 18 halvings shrink a 4° bracket to about 1.5e-5°.
                        for (int i = 0; i < 18; i++)
                        {
                            float middle = (left + right) * 0.5f;
                            float middleValue = Difference(t, initialRotation, middle, vertices, terrain);
                            if (leftValue * middleValue <= 0f) right = middle;
                            else { left = middle; leftValue = middleValue; }
                        }
                        float candidate = (left + right) * 0.5f;
                        if (float.IsNaN(firstAngle) || Mathf.Abs(candidate) < Mathf.Abs(firstAngle))
                            firstAngle = candidate;
                    }
                    previousAngle = angle;
                    previousDifference = difference;
                }
                // With no balance angle the bone is rejected and restored by the finally block.
                if (float.IsNaN(firstAngle)) return false;

                t.rotation = initialRotation * Quaternion.AngleAxis(firstAngle, Vector3.forward);
                // This rechecks the chosen roll with a finer 20×20 grid than the 6×6 grid used in
                // the search.
                var gaps = CapGaps(t, vertices, terrain, 20);
                // Both caps must agree within 0.1 m.
                if (!float.IsFinite(gaps.x) || !float.IsFinite(gaps.y) || Mathf.Abs(gaps.x - gaps.y) > 0.1f)
                    return false;
                // Lower until both caps reach rock, then by the burial (at least 1 mm).
                t.position = initialPosition + Vector3.up * (-Mathf.Max(gaps.x, gaps.y) - Mathf.Max(0.001f, burial));
                var topographyBounds = terrain.WorldBounds;

                // Sample each triangle on a 4-step barycentric grid.
                var worldMatrix = t.localToWorldMatrix;
                for (int index = 0; index < triangles.Length; index += 3)
                {
                    var a = worldMatrix.MultiplyPoint3x4(vertices[triangles[index]]);
                    var b = worldMatrix.MultiplyPoint3x4(vertices[triangles[index + 1]]);
                    var c = worldMatrix.MultiplyPoint3x4(vertices[triangles[index + 2]]);
                    for (int row = 0; row <= 4; row++)
                    for (int column = 0; column <= 4 - row; column++)
                    {
                        // Points with row + column ≤ 4 give 15 samples per triangle, covering
                        // vertices, edges and the interior.
                        var point = a + (b - a) * (row / 4f) + (c - a) * (column / 4f);
                        if (point.x < topographyBounds.min.x || point.x > topographyBounds.max.x
                            || point.z < topographyBounds.min.z || point.z > topographyBounds.max.z)
                            return false;
                        float ashGap = terrain.SampleAshSurface(point.x, point.z) - point.y;
                        float rockGap = point.y - terrain.SampleRockHeight(point.x, point.z);
                        if (!float.IsFinite(ashGap) || !float.IsFinite(rockGap)
                            || ashGap < Mathf.Max(0f, ashCover)
                            || rockGap < -Mathf.Max(0.001f, burial) - 0.03f) return false;
                    }
                }
                accepted = true;
                return true;
            }
            finally { if (!accepted) t.SetPositionAndRotation(initialPosition, initialRotation); }
        }

        private static float Difference(Transform t, Quaternion yaw, float pitch, Vector3[] vertices,
            ITerrain terrain)
        {
            t.rotation = yaw * Quaternion.AngleAxis(pitch, Vector3.forward);
            var gaps = CapGaps(t, vertices, terrain, 6);
            return gaps.x - gaps.y;
        }

        public static Vector2 CapGaps(Transform t, Vector3[] vertices, ITerrain terrain, int subdivisions)
        {
            return new Vector2(CapGap(t, vertices, terrain, 0, subdivisions),
                CapGap(t, vertices, terrain, vertices.Length - 4, subdivisions));
        }

        /// <summary>
        /// Bilinear grid over the quad of vertices offset..offset+3, with corners ordered 0,1 along
        /// one edge and 3,2 along the opposite. Returns the lowest clearance above rock, which is
        /// negative when the cap is inside rock.
        /// </summary>
        private static float CapGap(Transform t, Vector3[] vertices, ITerrain terrain, int offset, int subdivisions)
        {
            float minimum = float.PositiveInfinity;
            var worldMatrix = t.localToWorldMatrix;
            for (int y = 0; y <= subdivisions; y++)
            for (int x = 0; x <= subdivisions; x++)
            {
                float tx = x / (float)subdivisions, ty = y / (float)subdivisions;
                var local = Vector3.Lerp(Vector3.Lerp(vertices[offset], vertices[offset + 1], tx),
                    Vector3.Lerp(vertices[offset + 3], vertices[offset + 2], tx), ty);
                var world = worldMatrix.MultiplyPoint3x4(local);
                minimum = Mathf.Min(minimum, world.y - terrain.SampleRockHeight(world.x, world.z));
            }
            return minimum;
        }
    }
}
