/*
 * Answers nearest-point and contact queries against the mesh surfaces under a transform. The
 * constructor copies every child MeshFilter's vertex and triangle arrays once. Each query then
 * transforms those vertices by the current localToWorld matrix and tests every triangle by brute
 * force. Moving or rotating the object is therefore picked up, but mesh edits made after
 * construction are not.
 */
using UnityEngine;

namespace Cinder
{
    public sealed class MineralContact
    {
        private readonly MeshFilter[] filters;

        private readonly Vector3[][]   vertices;

        private readonly int[][]       triangles;
        public MineralContact(Transform mineral)
        {
            filters  = mineral.GetComponentsInChildren<MeshFilter>();
            vertices  = new Vector3[filters.Length][];
            triangles = new int[filters.Length][];
            for (int i = 0; i < filters.Length; i++)
            {
                vertices[i]  = filters[i].sharedMesh.vertices;
                triangles[i] = filters[i].sharedMesh.triangles;
            }
        }

        public bool Touches(Vector3 point, float radius)
        {
            // Compares squared lengths, so no square root is taken; a radius of zero only touches
            // when the point lies on the surface.
            return (NearestPoint(point) - point).sqrMagnitude <= radius * radius;
        }

        public Vector3 NearestPoint(Vector3 point)
        {
            float best = float.PositiveInfinity;
            // This far-away sentinel is returned when no mesh is active, which makes Touches false
            // for any ordinary radius.
            var result = Vector3.one * 1e8f;
            for (int m = 0; m < filters.Length; m++)
            {
                // Inactive children are skipped, so hiding part of the object removes that part
                // from contact.
                if (!filters[m].gameObject.activeInHierarchy) continue;
                var local = filters[m].transform.localToWorldMatrix;
                var verts = vertices[m];
                var tris  = triangles[m];
                for (int t = 0; t < tris.Length; t += 3)
                {
                    var candidate = Closest(point, local.MultiplyPoint3x4(verts[tris[t]]),
                        local.MultiplyPoint3x4(verts[tris[t + 1]]),
                        local.MultiplyPoint3x4(verts[tris[t + 2]]));
                    float distance = (candidate - point).sqrMagnitude;
                    if (distance < best)
                    {
                        best   = distance;
                        result = candidate;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Finds the closest point on triangle abc to p by testing p against the vertex, edge and
        /// face regions in turn with dot products. A degenerate triangle, whose barycentric
        /// denominator is near zero, falls back to a.
        /// </summary>
        private static Vector3 Closest(Vector3 p,
            Vector3 a, Vector3 b, Vector3 c)
        {
            var ab = b - a; var ac = c - a; var ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0 && d2 <= 0) return a;

            var bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0 && d4 <= d3) return b;

            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0)
                return a + ab * (d1 / (d1 - d3));

            var cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0 && d5 <= d6) return c;

            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0)
                return a + ac * (d2 / (d2 - d6));

            float va = d3 * d6 - d5 * d4;
            if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0)
                return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));

            float denom = va + vb + vc;
            if (Mathf.Abs(denom) < 1e-12f) return a;
            return a + ab * (vb / denom) + ac * (vc / denom);        
        }
    }
}
