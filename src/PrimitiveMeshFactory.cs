/*
 * Builds small meshes in code: an axis-aligned box, a Y-axis cylinder with caps, and a quad in the
 * XY plane. Each method fills vertex and index arrays, passes them to a new Mesh as submesh 0, and
 * lets Unity derive normals from triangle winding, so vertex order decides which side faces out.
 */
using UnityEngine;

namespace Cinder
{
    public static class PrimitiveMeshFactory
    {
        public static Mesh BuildBox(Vector3 center, Vector3 size)
        {
            Vector3 h = size * 0.5f;

            Vector3 bfl = center + new Vector3(-h.x, -h.y, -h.z);
            Vector3 bfr = center + new Vector3(h.x, -h.y, -h.z);
            Vector3 bbr = center + new Vector3(h.x, -h.y, h.z);
            Vector3 bbl = center + new Vector3(-h.x, -h.y, h.z);

            Vector3 tfl = center + new Vector3(-h.x, h.y, -h.z);
            Vector3 tfr = center + new Vector3(h.x, h.y, -h.z);
            Vector3 tbr = center + new Vector3(h.x, h.y, h.z);
            Vector3 tbl = center + new Vector3(-h.x, h.y, h.z);

            // 24 vertices, four per face rather than eight shared corners, so RecalculateNormals
            // gives each face its own flat normal instead of averaging at the corners. Each face
            // runs clockwise when seen from outside, the side Unity renders, so the normals point
            // outward.
            Vector3[] vertices = new Vector3[]
            {
                bfl, bfr, bbr, bbl,
                tbl, tbr, tfr, tfl,
                bfl, tfl, tfr, bfr,
                bbr, tbr, tbl, bbl,
                bbl, tbl, tfl, bfl,
                bfr, tfr, tbr, bbr
            };

            int[] indices = new int[36];
            int i = 0;

            // Face f owns vertices 4f to 4f + 3 and splits into triangles (0, 1, 2) and (0, 2, 3)
            // of those; face 5 fills indices 30 to 35.
            for (int face = 0; face < 6; face++)
            {
                int v = face * 4;

                indices[i++] = v + 0;
                indices[i++] = v + 1;
                indices[i++] = v + 2;

                indices[i++] = v + 0;
                indices[i++] = v + 2;
                indices[i++] = v + 3;
            }

            Mesh mesh = new Mesh();
            mesh.SetVertices(vertices);
            mesh.SetTriangles(indices, 0);
            mesh.RecalculateNormals();

            return mesh;
        }

        public static Mesh BuildCylinderY(float radius, float height, int sides)
        {
            float h = height * 0.5f;
            // Bottom ring at 0 to sides − 1, top ring at sides to 2·sides − 1, then the two cap
            // centres; sides = 8 gives 18 vertices and 96 indices.
            Vector3[] vertices = new Vector3[sides * 2 + 2];

            for (int i = 0; i < sides; i++)
            {
                float angle = (i / (float)sides) * Mathf.PI * 2f;
                float x = Mathf.Cos(angle) * radius;
                float z = Mathf.Sin(angle) * radius;

                vertices[i] = new Vector3(x, -h, z);
                vertices[sides + i] = new Vector3(x, h, z);
            }

            int bottomCenter = sides * 2;
            int topCenter = sides * 2 + 1;

            // Rim vertices are shared by wall and cap triangles, so the recalculated normals at
            // the rim mix the side and cap directions.
            vertices[bottomCenter] = new Vector3(0, -h, 0);
            vertices[topCenter] = new Vector3(0, h, 0);

            // Two wall triangles, one bottom and one top per side: 12 indices per side.
            int indexCount = sides * 6 + sides * 3 + sides * 3;
            int[] indices = new int[indexCount];
            int index = 0;

            // Walls
            for (int i = 0; i < sides; i++)
            {
                int bottom0 = i;
                // The modulo closes the ring: with sides = 8, the last wall joins vertex 7 back to
                // vertex 0.
                int bottom1 = (i + 1) % sides;

                int top0 = sides + i;
                int top1 = sides + bottom1;

                // Seen from outside, each wall triangle runs clockwise, and the caps below do the
                // same when seen from below and from above.
                indices[index++] = bottom0;
                indices[index++] = top0;
                indices[index++] = bottom1;

                indices[index++] = bottom1;
                indices[index++] = top0;
                indices[index++] = top1;
            }

            // Bottom cap
            for (int i = 0; i < sides; i++)
            {
                int next = (i + 1) % sides;

                indices[index++] = bottomCenter;
                indices[index++] = i;
                indices[index++] = next;
            }

            // Top cap
            for (int i = 0; i < sides; i++)
            {
                int next = (i + 1) % sides;

                indices[index++] = topCenter;
                indices[index++] = sides + next;
                indices[index++] = sides + i;
            }

            Mesh mesh = new Mesh();
            mesh.SetVertices(vertices);
            mesh.SetTriangles(indices, 0);
            mesh.RecalculateNormals();

            return mesh;
        }

        public static Mesh BuildQuadXY(Vector2 size)
        {
            Vector2 h = size * 0.5f;

            Vector3[] vertices = new Vector3[]
            {
                new Vector3(-h.x, -h.y, 0),
                new Vector3(h.x, -h.y, 0),
                new Vector3(h.x, h.y, 0),
                new Vector3(-h.x, h.y, 0)
            };

            // UV corners follow the vertex order, mapping the whole texture once across the quad.
            Vector2[] uvs = new Vector2[]
            {
                new Vector2(0, 0),
                new Vector2(1, 0),
                new Vector2(1, 1),
                new Vector2(0, 1)
            };

            // Seen from −z these triangles run counterclockwise, so the rendered side and the
            // normal face +z.
            int[] indices = new int[]
            {
                0, 1, 2,
                0, 2, 3
            };

            Mesh mesh = new Mesh();
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(indices, 0);
            mesh.RecalculateNormals();

            return mesh;
        }
    }
}
