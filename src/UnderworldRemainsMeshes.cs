/*
 * Builds procedural bone-field and ruin meshes by accumulating tubes and boxes in a private
 * Builder and baking them into one mesh. Carcass builds each figure in its own Builder and appends
 * it to the caller's as a single transformed block. Skeleton places several figures plus scattered
 * bones, and Structure lays out walls, a gateway and props. Only Skeleton writes the per-piece
 * group ids into UV channel 3.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cinder
{
    public static class UnderworldRemainsMeshes
    {
        /// <summary>
        /// Four parallel lists: vertices, colors and restingGroups grow together so one index names
        /// one vertex, and triangles hold absolute indices into them.
        /// </summary>
        private sealed class Builder
        {
            private readonly List<Vector3> vertices = new List<Vector3>();
            private readonly List<int> triangles = new List<int>();
            private readonly List<Color> colors = new List<Color>();
            private readonly List<Vector2> restingGroups = new List<Vector2>();
            /// <summary>
            /// Sweeps a seven-sided ring along the points and caps both ends; every vertex stores
            /// start, the vertex count when the tube began, as its group id.
            /// </summary>
            public void Tube(Vector3[] points, float radius, Color color)
            {
                int start = vertices.Count;
                for (int i = 0; i < points.Length; i++)
                {
                    var dir = (points[Mathf.Min(i + 1, points.Length - 1)] - points[Mathf.Max(0, i - 1)]).normalized;
                    // Swaps world up for world right when the direction is within about 26 degrees
                    // of vertical, where the cross product would become unstable.
                    var side = Vector3.Cross(dir, Mathf.Abs(dir.y) > 0.9f ? Vector3.right : Vector3.up).normalized;
                    var up = Vector3.Cross(side, dir).normalized;
                    float t = i / (float)(points.Length - 1);
                    // The radius is 0.72 of radius at both ends and rises to full at the middle,
                    // where t = 0.5 gives sin(π/2) = 1.
                    float r = radius * (0.72f + 0.28f * Mathf.Sin(t * Mathf.PI));
                    for (int s = 0; s < 7; s++)
                    {
                        float a = s * Mathf.PI * 2f / 7;
                        vertices.Add(points[i] + r * (side * Mathf.Cos(a) + up * Mathf.Sin(a)));
                        colors.Add(color);
                        restingGroups.Add(new Vector2(start, 0f));
                    }
                    if (i != 0)
                    {
                        // a is the first vertex of the previous ring and b of this one; each side
                        // becomes two triangles, and (s + 1) % 7 wraps the last side back to
                        // vertex 0.
                        int a = start + (i - 1) * 7, b = a + 7;
                        for (int s = 0; s < 7; s++)
                        {
                            int n = (s + 1) % 7;
                            triangles.Add(a + s); triangles.Add(b + s); triangles.Add(a + n);
                            triangles.Add(a + n); triangles.Add(b + s); triangles.Add(b + n);
                        }
                    }
                }
                // Fans five triangles from vertex 0 of the first ring, and five with opposite
                // winding from e, vertex 0 of the last ring, since the two caps face opposite
                // ways.
                for (int s = 1; s < 6; s++) { triangles.Add(start); triangles.Add(start + s + 1); triangles.Add(start + s); int e = vertices.Count - 7; triangles.Add(e); triangles.Add(e + s); triangles.Add(e + s + 1); }
            }
            public void Box(Vector3 center, Vector3 size, float yaw = 0f)
            {
                var mesh = PrimitiveMeshFactory.BuildBox(Vector3.zero, size);
                Append(mesh, Matrix4x4.TRS(center, Quaternion.Euler(0, yaw, 0), Vector3.one));
                Object.DestroyImmediate(mesh);
            }
            public void Append(Mesh mesh, Matrix4x4 matrix)
            {
                // offset rebases the source indices onto the end of the lists and becomes the
                // group id of every appended vertex; only positions and triangles are read, and
                // colors are set to white.
                int offset = vertices.Count;
                foreach (var v in mesh.vertices) { vertices.Add(matrix.MultiplyPoint3x4(v)); colors.Add(Color.white); restingGroups.Add(new Vector2(offset, 0f)); }
                foreach (int t in mesh.triangles) triangles.Add(offset + t);
            }
            public Mesh Mesh(string name, bool independentRestingGroups = false)
            {
                var m = new Mesh { name = name, indexFormat = IndexFormat.UInt32 };
                m.SetVertices(vertices); m.SetTriangles(triangles, 0); m.SetColors(colors);
                if (independentRestingGroups) m.SetUVs(3, restingGroups);
                m.RecalculateNormals(); m.RecalculateBounds();
                return m;
            }
        }

        private static Vector3 P(float x, float y, float z) => new Vector3(x, y, z);
        private static void Bone(Builder b, Vector3 a, Vector3 c, float r)
        {
            // Lifts the midpoint by 0.4 of the radius, e.g. 0.08 for r = 0.2; the extra points sit
            // 18% from each end, where the index-based taper already gives about 0.92 of the
            // radius.
            var elbow = (a + c) * 0.5f + Vector3.up * r * 0.4f;
            b.Tube(new[] { a, Vector3.Lerp(a, elbow, 0.18f), elbow, Vector3.Lerp(elbow, c, 0.82f), c }, r, Color.white);
        }
        /// <summary>
        /// Builds one figure along local z, then appends it scaled, turned by yaw about Y and moved
        /// to offset, so it forms one group in b; variant 1 widens the ribs and adds a tube pair
        /// near the front.
        /// </summary>
        private static void Carcass(Builder b, Vector3 offset, float scale, float yaw, int variant)
        {
            var local = new Builder();
            float cageWidth = variant == 1 ? 1.65f : 1.25f;
            // Spine and ribcage: long spine, curved ribs, tail.
            for (int i = 0; i < 18; i++)
            {
                float z = -4.3f + i * .48f;
                float sway = .16f * Mathf.Sin(i * .29f);
                // Eighteen vertebrae 0.48 apart span z from -4.3 to 3.86; the first 13 are thicker
                // and carry an upright spur.
                Bone(local, P(sway, .33f, z - .18f), P(sway, .33f, z + .18f), i < 13 ? .22f : .15f);
                Bone(local, P(sway - .32f, .27f, z), P(sway + .32f, .27f, z), .105f);
                if (i < 13) Bone(local, P(sway, .36f, z), P(sway, .68f, z - .1f), .085f);
            }
            for (int rib = 0; rib < 10; rib++)
                for (int side = -1; side <= 1; side += 2)
                {
                    float z = -2.9f + rib * .52f;
                    // Width follows a sine over the rib index: rib 0 gets about 0.73 of cageWidth,
                    // rib 5 the full width, rib 9 about 0.82.
                    float width = cageWidth * (.64f + .36f * Mathf.Sin((rib + 1) * Mathf.PI / 12f));
                    // With a = k / 8, five points only reach a = 0.5, so these two ribs stop at
                    // the top of their arch.
                    int count = (rib == 2 && side == 1) || (rib == 7 && side == -1) ? 5 : 9;
                    var pts = new Vector3[count];
                    for (int k = 0; k < count; k++)
                    {
                        float a = k / 8f;
                        pts[k] = P(side * width * Mathf.Sin(a * Mathf.PI * .63f), .34f + 1.35f * Mathf.Sin(a * Mathf.PI) - .27f * a, z + .18f * a);
                    }
                    local.Tube(pts, .105f * (1f - .25f * rib / 10f), Color.white);
                }
            local.Tube(new[] { P(0, .38f, 2.9f), P(-.8f, .55f, 3.05f), P(-.95f, .3f, 3.65f), P(0, .28f, 3.5f), P(.95f, .3f, 3.65f), P(.8f, .55f, 3.05f), P(0, .38f, 2.9f) }, .18f, Color.white);
            for (int s = -1; s <= 1; s += 2)
            {
                // Separate hips and shoulders are rooted in the spine.
                Bone(local, P(s * .75f, .33f, 3.25f), P(s * 2.05f, .24f, 3.8f), .2f);
                Bone(local, P(s * 2.05f, .24f, 3.8f), P(s * 2.8f, .18f, 2.65f), .13f);
                Bone(local, P(s * .2f, .4f, -2.65f), P(s * 1.85f, .23f, -3.2f), .17f);
                Bone(local, P(s * 1.85f, .23f, -3.2f), P(s * 2.3f, .15f, -4.3f), .11f);
                for (int t = 0; t < 3; t++) Bone(local, P(s * 2.3f, .13f, -4.3f), P(s * (2.12f + t * .18f), .09f, -4.8f), .045f);
            }
            for (int s = -1; s <= 1; s += 2)
            {
                local.Tube(new[] { P(0, .42f, -4.15f), P(s * .7f, .75f, -4.65f), P(s * .8f, .95f, -5.25f), P(s * .6f, .57f, -5.9f), P(s * .28f, .35f, -7f), P(0, .3f, -7.15f) }, .16f, Color.white);
                local.Tube(new[] { P(s * .66f, .65f, -4.65f), P(s * .85f, .28f, -5.15f), P(s * .59f, .17f, -5.85f), P(s * .23f, .12f, -7.05f) }, .13f, Color.white);
                Bone(local, P(s * .58f, .57f, -5.9f), P(0f, .93f, -5.6f), .12f);
                for (int f = 0; f < 6; f++)
                {
                    float z = -5.65f - f * .21f; float x = s * Mathf.Lerp(.6f, .25f, f / 5f);
                    Bone(local, P(x, .35f, z), P(x, .18f, z - .025f), .05f);
                }
                if (variant == 1) local.Tube(new[] { P(s * .6f, .8f, -4.7f), P(s * 1.05f, 1.3f, -4.35f), P(s * 1.15f, 1.65f, -3.8f) }, .15f, Color.white);
            }
            Bone(local, P(0, .45f, -4.25f), P(0, .93f, -5.6f), .17f);
            Bone(local, P(0, .93f, -5.6f), P(0, .4f, -6.9f), .12f);
            for (int t = 0; t < 9; t++) Bone(local, P(.12f * t, .2f, 4.05f + t * .42f), P(.12f * (t + 1), .18f, 4.4f + t * .42f), .12f * (1f - t * .075f));
            var mesh = local.Mesh("CarcassSource");
            b.Append(mesh, Matrix4x4.TRS(offset + (scale < .5f ? Vector3.up * .1f : Vector3.zero), Quaternion.Euler(0, yaw, 0), Vector3.one * scale));
            Object.DestroyImmediate(mesh);
        }
        /// <summary>
        /// Variants 0 and 1 center one large figure among four small ones; any other value uses one
        /// fixed layout of nine small figures. Only the central figure takes the given variant.
        /// </summary>
        public static Mesh Skeleton(int variant)
        {
            var b = new Builder();
            if (variant < 2)
            {
                Carcass(b, Vector3.zero, variant == 0 ? 1.8f : 2.3f, variant == 0 ? 0 : 12, variant);
                Carcass(b, P(7, 0, 3), .22f, 65, 0);
                Carcass(b, P(-6, 0, -5), .28f, -35, 1);
                Carcass(b, P(-7, 0, 5), .2f, 95, 0);
                Carcass(b, P(6, 0, -8), .18f, -60, 1);
            }
            else
            {
                Carcass(b, P(-3, 0, 0), .35f, -32, 0);
                Carcass(b, P(3, 0, -3), .24f, 70, 1);
                Carcass(b, P(2, 0, 5), .45f, 22, 0);
                Carcass(b, P(-6, 0, 6), .18f, 130, 1);
                Carcass(b, P(6, 0, 4), .2f, -60, 0);
                Carcass(b, P(-5, 0, -5), .22f, 35, 1);
                Carcass(b, P(-1, 0, -6), .18f, -65, 0);
                Carcass(b, P(6, 0, -4), .23f, 15, 0);
                Carcass(b, P(0, 0, 1), .17f, 110, 1);
            }
            for (int i = 0; i < 22; i++)
            {
                // Each loose bone turns 2.39996 radians past the last so they spread around the
                // center, at distances cycling from 3 to 9.9 every 7; i = 0 runs from (3, 0.14, 0)
                // toward (3.45, 0.17, 0.25).
                float a = i * 2.39996f, d = 3f + i % 7 * 1.15f;
                var p = P(Mathf.Cos(a) * d, .14f, Mathf.Sin(a) * d);
                Bone(b, p, p + P(.45f + i % 4 * .23f, .03f, .25f), .07f + i % 3 * .02f);
            }
            return b.Mesh("Skeleton" + variant, independentRestingGroups: true);
        }
        /// <summary>
        /// Rows 0 and 2 are walls of 9 boxes along x at z -3.5 and 3.5; rows 1 and 3 hold 7 along z
        /// at x -4.5 and 4.5.
        /// </summary>
        public static Mesh Structure(int variant)
        {
            var b = new Builder();
            for (int row = 0; row < 4; row++)
            {
                int count = row % 2 == 0 ? 9 : 7;
                for (int i = 0; i < count; i++)
                {
                    // Each column peaks at 5 boxes at index (row + 2 × variant) % count and loses
                    // one per step away, never below 1; row 1, variant 0 gives 5 at i = 1 and 2 at
                    // i = 4. Row 0 columns 3 to 5 stay empty, opening x -1 to 1 between the
                    // pillars at ±1.75.
                    int height = row == 0 && i >= 3 && i <= 5 ? 0 : Mathf.Max(1, 5 - Mathf.Abs(i - ((row + variant * 2) % count)));
                    if (row == 2 && variant == 1) height = 1;
                    for (int h = 0; h < height; h++)
                    {
                        float lateral = i - count * .5f + .5f;
                        var p = row % 2 == 0 ? P(lateral, .38f + h * .68f, row == 0 ? -3.5f : 3.5f) : P(row == 1 ? -4.5f : 4.5f, .38f + h * .68f, lateral);
                        b.Box(p, row % 2 == 0 ? P(.98f, .66f, .78f) : P(.78f, .66f, .98f));
                    }
                }
            }
            for (int side = -1; side <= 1; side += 2)
            {
                b.Box(P(side * 1.75f, 1.5f, -3.5f), P(.6f, 3f, .9f));
                b.Box(P(side * 1.75f, .18f, -3.5f), new Vector3(1f, .4f, 1.2f));
            }
            b.Box(P(0, 3.05f, -3.5f), P(4.15f, .55f, .85f));
            for (int f = 0; f < 5; f++) b.Box(P(-.5f, .32f, f - 1.5f), P(.65f, .68f, .97f));
            // Variants other than 0 and 1 take the final else branch.
            if (variant == 0)
                for (int f = 0; f < 4; f++) { b.Box(P(-3.8f + f * .95f, .36f, 1f), P(.94f, .74f, .6f)); if (f < 2) b.Box(P(-3.8f + f * .95f, 1.02f, 1f), P(.94f, .58f, .6f)); }
            else if (variant == 1)
                for (int m = 0; m < 3; m++) { b.Box(P(-2.8f, .16f, m * 2 - 2), P(1.1f, .38f, 1.1f)); b.Box(P(-2.8f, .8f + m * .35f, m * 2 - 2), P(.65f, 1.3f + m * .7f, .65f)); }
            else { b.Box(P(1.8f, .22f, 2.35f), P(4.1f, .5f, 1.1f)); b.Box(P(1.8f, .55f, 2.75f), P(4.1f, .3f, .5f)); b.Box(P(-2.7f, .26f, 2.7f), P(2.5f, .58f, .8f)); }
            for (int c = 0; c < 3; c++)
            {
                b.Box(P(2.8f, .15f, c * 2 - 2), P(1.1f, .35f, 1.1f));
                var cylinder = PrimitiveMeshFactory.BuildCylinderY(.35f, .8f + c * .45f, 8);
                b.Append(cylinder, Matrix4x4.Translate(P(2.8f, .35f + (.8f + c * .45f) * .5f, c * 2 - 2)));
                Object.DestroyImmediate(cylinder);
            }
            b.Box(P(1, .2f, 1), P(3.2f, .5f, .75f), -28f);
            // Seventeen rubble boxes use the same stepped angle shifted by variant radians, at
            // distances 3.8 to 5.66, each yawed 37 degrees more than the last.
            for (int i = 0; i < 17; i++) { float a = i * 2.39996f + variant, d = 3.8f + i % 4 * .62f; b.Box(P(Mathf.Cos(a) * d, .14f, Mathf.Sin(a) * d), P(.7f + i % 3 * .15f, .35f, .55f), i * 37); }
            return b.Mesh("RuinStructure" + variant);
        }
    }
}
