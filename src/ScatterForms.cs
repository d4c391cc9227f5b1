/*
 * Builds two kinds of prop mesh from seeded System.Random streams, so the same variant or seed
 * always gives the same shape. Tuft sweeps a ribbon strip upward for each blade and passes the
 * finished mesh to ResourceForms.DressFoliage for colour. Boulder lays out a grid of dome rings,
 * caps the top ring with a fan to an apex, and emits each triangle with its own three vertices.
 * Both hand their vertex and index lists to Finish to become a Mesh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cinder
{
    /// <summary>
    /// Procedural 3D cover props: wind-bent grass TUFTS (cross-ribbon blades)
    /// and heavy BOULDERS (vertex-displaced jittered domes). Tufts are dressed
    /// with the plant's colour through ResourceForms.DressFoliage.
    /// </summary>
    public static class ScatterForms
    {
        /// <summary>
        /// Triangles are set before RecalculateNormals because normals are computed from the
        /// triangle list.
        /// </summary>
        private static Mesh Finish(string name, List<Vector3> v, List<int> t)
        {
            Mesh m = new Mesh { name = name };
            m.SetVertices(v);
            m.SetTriangles(t, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>Tufted grass: a bundle of tapered blade ribbons,
        /// curved and leaning differently per blade. variant varies the seed.</summary>
        public static Mesh Tuft(int variant, int blades, float height, float width,
                                float spread, Color color)
        {
            List<Vector3> v = new List<Vector3>();
            List<int> t = new List<int>();
            System.Random r = new System.Random(5113 + variant * 71);
            float Range(float lo, float hi) { return Mathf.Lerp(lo, hi, (float)r.NextDouble()); }

            for (int b = 0; b < blades; b++)
            {
                // 2.39996 rad is the golden angle (about 137.5°), so successive blades fan out
                // without lining up.
                float phi = b * 2.39996f + Range(-0.3f, 0.3f);
                Vector3 lean = new Vector3(Mathf.Cos(phi), 0f, Mathf.Sin(phi));
                // Ribbon width runs along lean, and the blade bends along side, which is
                // horizontal and perpendicular to lean.
                Vector3 side = Vector3.Cross(lean, Vector3.up);
                float h = height * Range(0.65f, 1.15f);
                float curve = Range(0.25f, 0.8f) * spread;
                Vector3 baseOff = side * Range(0f, 0.15f) * spread;
                const int seg = 3;
                for (int k = 0; k <= seg; k++)
                {
                    float u = k / (float)seg;
                    // The u*u term makes the bend grow toward the tip: a third of the way up the
                    // offset is curve/9, and at the top it is the full curve.
                    Vector3 c = baseOff + side * (u * u * curve) + Vector3.up * (u * h);
                    // The sine tapers the blade. At u=0 it gives sin(0.1π) ≈ 0.31·width, at u=1/3
                    // about 0.95·width, and at u=1 it gives sin(π)=0, so the tip pinches to a
                    // point.
                    float w = Mathf.Sin((u * 0.9f + 0.1f) * Mathf.PI) * width;
                    int idx = v.Count;
                    v.Add(c - lean * w);
                    v.Add(c + lean * w);
                    if (k > 0)
                    {
                        // Each row adds two vertices, so idx-2 and idx-1 are the previous row's
                        // pair. These two triangles form the quad between the two rows.
                        t.Add(idx - 2); t.Add(idx - 1); t.Add(idx);
                        t.Add(idx - 1); t.Add(idx + 1); t.Add(idx);
                    }
                }
            }
            Mesh m = Finish("Tuft " + variant, v, t);
            // Dressed-plant colour on the finished mesh.
            ResourceForms.DressFoliage(m, color);
            return m;
        }

        /// <summary>Heavy stone: a jittered low dome (radial noise) flattened
        /// and elongated.</summary>
        public static Mesh Boulder(int seed, float elongation = 1f, float flatten = 0.7f)
        {
            System.Random r = new System.Random(9001 + seed * 37);
            float Range(float lo, float hi) { return Mathf.Lerp(lo, hi, (float)r.NextDouble()); }
            const int segs = 7, rings = 4;
            List<Vector3> b = new List<Vector3>();
            float[] rad = new float[segs];
            for (int i = 0; i < segs; i++) rad[i] = Range(0.72f, 1.18f);
            float twist = Range(0f, 1f);
            for (int ring = 0; ring <= rings; ring++)
            {
                // Ring 0 sits at pit = -0.35π, giving y ≈ (-0.891 + 0.35)·flatten ≈ -0.54·flatten.
                float pit = Mathf.Lerp(-0.35f, 0.5f, ring / (float)rings) * Mathf.PI;
                for (int i = 0; i < segs; i++)
                {
                    // The twist shifts each ring by twist·ring·0.3 of a segment, so the columns
                    // spiral slightly.
                    float phi = (i + twist * ring * 0.3f) / segs * Mathf.PI * 2f;
                    float rr = Mathf.Cos(pit) * rad[i] * Range(0.88f, 1.08f);
                    // Raised offset: the base ring dips below y=0.
                    b.Add(new Vector3(Mathf.Cos(phi) * rr * elongation,
                        (Mathf.Sin(pit) + 0.35f) * flatten, Mathf.Sin(phi) * rr));
                }
            }
            var v = new List<Vector3>();
            var t = new List<int>();
            Vector3 apex = new Vector3(Range(-0.15f, 0.15f),
                (0.85f + Range(-0.05f, 0.08f)) * flatten, Range(-0.15f, 0.15f));
            for (int ring = 0; ring < rings; ring++)
                for (int i = 0; i < segs; i++)
                {
                    // The % segs wraps bb back to index 0, closing the ring seam. a + segs is the
                    // same column one ring up.
                    int a = ring * segs + i, bb = ring * segs + (i + 1) % segs;
                    Tri(b[a], b[a + segs], b[bb]);
                    Tri(b[bb], b[a + segs], b[bb + segs]);
                }
            for (int i = 0; i < segs; i++)
                Tri(b[(rings) * segs + i], apex, b[(rings) * segs + (i + 1) % segs]);
            return Finish("Boulder " + seed, v, t);

            // No vertex is shared between triangles, so RecalculateNormals gives flat, faceted
            // shading.
            void Tri(Vector3 a, Vector3 bb, Vector3 c)
            {
                int i = v.Count;
                v.Add(a); v.Add(bb); v.Add(c);
                t.Add(i); t.Add(i + 1); t.Add(i + 2);
            }
        }
    }
}
