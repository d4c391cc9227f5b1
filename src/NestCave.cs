using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cinder
{
    /// <summary>
    /// The procedural home cave (the -cinderLegacyNest shelter): a rock dome over a chamber that
    /// opens north toward the canyon route, with home 18 m inside. BuildRockMesh is the shared
    /// isosurface mesher for carved rock (the canyon passage uses it too).
    /// </summary>
    public sealed class NestCave : MonoBehaviour
    {
        // Chamber centre relative to the mouth; home (NestLevel.Home) sits 18 m south of it.
        static readonly Vector3 ChamberCenter = new Vector3(0f, -4f, -22f);
        static readonly Vector3 OuterRadii = new Vector3(46f, 30f, 50f);
        static readonly Vector3 InnerRadii = new Vector3(31f, 19f, 35f);
        const float MouthRadius = 12f, MouthHeight = 6f;
        const float BuriedDepth = 3f;
        const float Cell = 2.5f;

        Mesh mesh;
        Material material;

        public static void Build(Transform parent, Vector3 mouth, ITerrain terrain)
        {
            var go = new GameObject("Ancestral cave — sheltered hollow");
            go.transform.SetParent(parent, false);
            go.transform.position = mouth;
            var cave = go.AddComponent<NestCave>();
            cave.mesh = BuildRockMesh(p =>
            {
                // Rock is the shell between the outer dome and the chamber, cut by the mouth
                // tunnel, and it stops a few metres under the ash so the wyrm can pass beneath.
                float floor = terrain.SampleAshSurface(mouth.x + p.x, mouth.z + p.z) - mouth.y;
                float outer = -Ellipsoid(p - ChamberCenter, OuterRadii);
                float chamber = Ellipsoid(p - ChamberCenter, InnerRadii);
                float shell = Mathf.Min(outer, chamber);
                if (p.z > ChamberCenter.z)
                {
                    float tunnel = new Vector2(p.x, p.y - floor - MouthHeight).magnitude - MouthRadius;
                    shell = Mathf.Min(shell, tunnel);
                }
                float grain = 1.2f * Mathf.Sin(p.x * 0.21f + p.y * 0.13f) * Mathf.Sin(p.z * 0.17f - p.y * 0.09f);
                return Mathf.Min(shell + grain, p.y - floor + BuriedDepth);
            }, new Vector3(-52f, -10f, -80f), 42, 22, 58, Cell);
            cave.mesh.name = "Ancestral cave rock";
            cave.material = new Material(Shader.Find("Cinder/ImpactRock")) { name = "Cave weathered basalt", color = Color.white };
            cave.material.SetTexture("_RockDetail", Resources.Load<Texture2D>("Terrain/rockstrata_albedo"));
            go.AddComponent<MeshFilter>().sharedMesh = cave.mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = cave.material;
            BasaltCollision.Attach(go, cave.mesh);
            Debug.Log($"[Nest] Legacy cave built: {cave.mesh.vertexCount} vertices");
        }

        // Approximate signed distance to an ellipsoid surface: negative inside, in metres.
        static float Ellipsoid(Vector3 q, Vector3 radii)
        {
            float k = new Vector3(q.x / radii.x, q.y / radii.y, q.z / radii.z).magnitude;
            return (k - 1f) * Mathf.Min(radii.x, Mathf.Min(radii.y, radii.z));
        }

        /// <summary>
        /// Surface-nets isosurface of solid(p) = 0 over an nx×ny×nz grid of cells (origin at the
        /// first corner, in the caller's local space): rock where solid is positive. Samples on the
        /// grid boundary count as empty, so the surface closes at the box. Normals point out of the
        /// rock; indices are 32-bit.
        /// </summary>
        public static Mesh BuildRockMesh(Func<Vector3, float> solid, Vector3 origin, int nx, int ny, int nz, float cell)
        {
            int sx = nx + 1, sy = ny + 1, sz = nz + 1;
            var field = new float[sx * sy * sz];
            int S(int x, int y, int z) => (z * sy + y) * sx + x;
            for (int z = 0; z < sz; z++)
                for (int y = 0; y < sy; y++)
                    for (int x = 0; x < sx; x++)
                    {
                        float v = solid(origin + new Vector3(x, y, z) * cell);
                        bool boundary = x == 0 || y == 0 || z == 0 || x == nx || y == ny || z == nz;
                        // A NaN counts as empty too.
                        field[S(x, y, z)] = boundary || !(v > 0f) ? Mathf.Min(float.IsNaN(v) ? -1f : v, -1e-4f) : v;
                    }

            // One vertex per cell that the surface crosses, at the mean of its edge crossings.
            var cellVertex = new int[nx * ny * nz];
            int C(int x, int y, int z) => (z * ny + y) * nx + x;
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var corner = new float[8];
            for (int z = 0; z < nz; z++)
                for (int y = 0; y < ny; y++)
                    for (int x = 0; x < nx; x++)
                    {
                        int inside = 0;
                        for (int c = 0; c < 8; c++)
                        {
                            corner[c] = field[S(x + (c & 1), y + ((c >> 1) & 1), z + ((c >> 2) & 1))];
                            if (corner[c] > 0f) inside++;
                        }
                        if (inside == 0 || inside == 8) { cellVertex[C(x, y, z)] = -1; continue; }
                        Vector3 sum = Vector3.zero; int crossings = 0;
                        for (int c = 0; c < 8; c++)
                            for (int axis = 0; axis < 3; axis++)
                            {
                                int other = c | (1 << axis);
                                if (other == c) continue;
                                float a = corner[c], b = corner[other];
                                if ((a > 0f) == (b > 0f)) continue;
                                float t = a / (a - b);
                                Vector3 pa = new Vector3(c & 1, (c >> 1) & 1, (c >> 2) & 1);
                                Vector3 pb = new Vector3(other & 1, (other >> 1) & 1, (other >> 2) & 1);
                                sum += Vector3.Lerp(pa, pb, t); crossings++;
                            }
                        Vector3 local = sum / crossings;
                        cellVertex[C(x, y, z)] = vertices.Count;
                        vertices.Add(origin + (new Vector3(x, y, z) + local) * cell);
                        // The field rises into the rock, so its negative gradient points out.
                        Vector3 gradient = new Vector3(
                            corner[1] - corner[0] + corner[3] - corner[2] + corner[5] - corner[4] + corner[7] - corner[6],
                            corner[2] - corner[0] + corner[3] - corner[1] + corner[6] - corner[4] + corner[7] - corner[5],
                            corner[4] - corner[0] + corner[5] - corner[1] + corner[6] - corner[2] + corner[7] - corner[3]);
                        normals.Add(gradient.sqrMagnitude > 1e-12f ? -gradient.normalized : Vector3.up);
                    }

            // One quad per sign-changing grid edge, joining the four cells around it. The cell
            // order around each axis faces +axis; it is reversed when the rock lies on the + side.
            var triangles = new List<int>();
            void Quad(int a, int b, int c, int d, bool flip)
            {
                if (a < 0 || b < 0 || c < 0 || d < 0) return;
                if (flip) { int swap = b; b = d; d = swap; }
                triangles.Add(a); triangles.Add(b); triangles.Add(c);
                triangles.Add(a); triangles.Add(c); triangles.Add(d);
            }
            for (int z = 1; z < nz; z++)
                for (int y = 1; y < ny; y++)
                    for (int x = 0; x < nx; x++)
                    {
                        bool a = field[S(x, y, z)] > 0f;
                        if (a == field[S(x + 1, y, z)] > 0f) continue;
                        Quad(cellVertex[C(x, y - 1, z - 1)], cellVertex[C(x, y, z - 1)], cellVertex[C(x, y, z)], cellVertex[C(x, y - 1, z)], !a);
                    }
            for (int z = 1; z < nz; z++)
                for (int y = 0; y < ny; y++)
                    for (int x = 1; x < nx; x++)
                    {
                        bool a = field[S(x, y, z)] > 0f;
                        if (a == field[S(x, y + 1, z)] > 0f) continue;
                        Quad(cellVertex[C(x - 1, y, z - 1)], cellVertex[C(x - 1, y, z)], cellVertex[C(x, y, z)], cellVertex[C(x, y, z - 1)], !a);
                    }
            for (int z = 0; z < nz; z++)
                for (int y = 1; y < ny; y++)
                    for (int x = 1; x < nx; x++)
                    {
                        bool a = field[S(x, y, z)] > 0f;
                        if (a == field[S(x, y, z + 1)] > 0f) continue;
                        Quad(cellVertex[C(x - 1, y - 1, z)], cellVertex[C(x, y - 1, z)], cellVertex[C(x, y, z)], cellVertex[C(x - 1, y, z)], !a);
                    }

            var mesh = new Mesh { name = "Isosurface rock", indexFormat = IndexFormat.UInt32 };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        void OnDestroy()
        {
            // The mesh and material belong to this cave; edit mode needs DestroyImmediate.
            if (mesh != null) { if (Application.isPlaying) Destroy(mesh); else DestroyImmediate(mesh); }
            if (material != null) { if (Application.isPlaying) Destroy(material); else DestroyImmediate(material); }
        }
    }
}
