/*
 * Rebuilds a square height-grid mesh so that grid cells near ground stamps are replaced by 16×16
 * fine cells, while the other cells keep their two coarse triangles. Cell selection runs first and
 * is capped. Triangles are then emitted, and new fine vertices are allocated after the coarse ones
 * and shared across neighbouring refined cells by their global fine coordinate. A second pass
 * fills positions, UVs, colours and a compaction channel in 4096-vertex chunks. Fine points on
 * refined-cell borders that face unrefined cells stay on the coarse triangle plane, so no cracks
 * open. The mesh is then replaced in place and diagnostics are logged.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Cinder {
public static class RecentGroundMesh {
    const int Subdivisions = 16;

    /// <summary>
    /// Expects mesh to hold an n×n row-major grid with vertex (x, z) at index z·n + x, spaced step
    /// apart from originX, originZ, and to carry colours and UV sets 0 and 1 for each vertex; with
    /// no stamps the mesh is left untouched.
    /// </summary>
    public static void Refine(AshTerrainGenerator terrain, Mesh mesh, IReadOnlyList<RecentGroundDisturbance> stamps,
        int n, float originX, float originZ, float step) {
        if (stamps.Count == 0) return;
        var stopwatch = Stopwatch.StartNew();
        var cells = new HashSet<int>();
        foreach (var stamp in stamps) {
            float radius = stamp.Radius + step;
            int minX = Mathf.Clamp(Mathf.FloorToInt((stamp.Center.x - radius - originX) / step), 0, n - 2);
            int maxX = Mathf.Clamp(Mathf.CeilToInt((stamp.Center.x + radius - originX) / step), 0, n - 2);
            int minZ = Mathf.Clamp(Mathf.FloorToInt((stamp.Center.z - radius - originZ) / step), 0, n - 2);
            int maxZ = Mathf.Clamp(Mathf.CeilToInt((stamp.Center.z + radius - originZ) / step), 0, n - 2);
            for (int z = minZ; z <= maxZ; z++)
            for (int x = minX; x <= maxX; x++) {
                float xx = originX + (x + 0.5f) * step, zz = originZ + (z + 0.5f) * step;
                // A cell is refined when its centre lies within 2.5 steps of a stamp's footprint,
                // which leaves room for the 1.5-step blend zone used below.
                if (stamp.DomainDistance(xx, zz) <= step * 2.5f) cells.Add(z * (n - 1) + x);
            }
        }
        // Each refined cell emits 512 fine triangles, so 3000 cells already mean about 1.5 million
        // triangles.
        if (cells.Count > 3000) throw new System.InvalidOperationException(
            "Recent terrain refinement exceeded bounded cell budget");

        var coarse = mesh.vertices; int coarseCount = coarse.Length;
        var uv0 = new List<Vector2>(); var uv1 = new List<Vector2>();
        mesh.GetUVs(0, uv0); mesh.GetUVs(1, uv1); var colors = mesh.colors;
        var shared = new Dictionary<long, int>();
        var tris = new List<int>();
        var owners = new List<(int x, int z, int i, int j, bool outer)>();
        bool Replaced(int x, int z) { return x >= 0 && z >= 0 && x < n - 1 && z < n - 1 && cells.Contains(z * (n - 1) + x); }
        int Sample(int x, int z, int i, int j) {
            int fineX = x * Subdivisions + i, fineZ = z * Subdivisions + j;
            if (fineX % Subdivisions == 0 && fineZ % Subdivisions == 0)
                return (fineZ / Subdivisions) * n + fineX / Subdivisions;
            // Fine coordinates key the shared vertices, so an edge point between two refined cells
            // is created once and both cells reuse its index.
            long key = ((long)fineZ << 32) | (uint)fineX;
            if (shared.TryGetValue(key, out int existing)) return existing;
            // A border point is outer when the neighbour across that edge is unrefined or off the
            // grid; such points must stay on the coarse plane to meet that neighbour's coarse
            // triangle.
            bool outer = i == 0 ? !Replaced(x - 1, z) : i == Subdivisions ? !Replaced(x + 1, z)
                       : j == 0 ? !Replaced(x, z - 1) : j == Subdivisions && !Replaced(x, z + 1);
            int identifier = coarseCount + owners.Count;
            owners.Add((x, z, i, j, outer));
            shared.Add(key, identifier);
            return identifier;
        }
        for (int z = 0; z < n - 1; z++) for (int x = 0; x < n - 1; x++) {
            if (!Replaced(x, z)) {
                int a = z * n + x, b = a + 1, c = a + n, d = c + 1;
                // The winding a, c, b / b, c, d splits each quad along the b–c diagonal, which is
                // the same split the fine-point interpolation below relies on.
                tris.Add(a); tris.Add(c); tris.Add(b); tris.Add(b); tris.Add(c); tris.Add(d);
                continue;
            }
            for (int j = 0; j < Subdivisions; j++) for (int i = 0; i < Subdivisions; i++) {
                int a = Sample(x, z, i, j), b = Sample(x, z, i + 1, j);
                int c = Sample(x, z, i, j + 1), d = Sample(x, z, i + 1, j + 1);
                tris.Add(a); tris.Add(c); tris.Add(b); tris.Add(b); tris.Add(c); tris.Add(d);
            }
        }
        int total = coarseCount + owners.Count;
        var vertices = new Vector3[total]; var newUv0 = new Vector2[total];
        var newUv1 = new Vector2[total]; var newColors = new Color[total]; var newDisturbance = new Vector2[total];
        System.Array.Copy(coarse, vertices, coarseCount); uv0.CopyTo(newUv0); uv1.CopyTo(newUv1); System.Array.Copy(colors, newColors, coarseCount);
        const int chunkSize = 4096;
        // Coarse height with the recent stamp offset removed, read from the original vertex array.
        float Ash(int index) {
            var v = coarse[index];
            return v.y - terrain.SampleRecentDelta(v.x, v.z);
        }
        terrain.SampleRows((total + chunkSize - 1) / chunkSize, chunk => {
            int begin = chunk * chunkSize, end = Mathf.Min(total, begin + chunkSize);
            for (int index = begin; index < end; index++) {
                if (index < coarseCount) {
                    // Base vertices keep their coarse terrain sample and only record
                    // the recent compaction.
                    var coarseVertex = coarse[index];
                    newDisturbance[index] = new Vector2(terrain.SampleRecentCompaction(
                        coarseVertex.x, coarseVertex.z), 0f);
                    continue;
                }
                var (x, z, i, j, outer) = owners[index - coarseCount];
                int cellX = x * Subdivisions + i, cellZ = z * Subdivisions + j;
                int a = z * n + x, b = a + 1, c = a + n, d = c + 1;
                float fx = i / (float)Subdivisions, fz = j / (float)Subdivisions;
                float xx = originX + cellX * step / Subdivisions, zz = originZ + cellZ * step / Subdivisions;
                float delta = terrain.SampleRecentDelta(xx, zz);
                // Interpolates on the coarse triangle that holds the point: fx + fz ≤ 1 uses
                // triangle a, b, c, otherwise b, c, d; for example, fx = 0.25, fz = 0.5 lies in
                // the first.
                float coarseY = fx + fz <= 1f
                    ? Ash(a) + (Ash(b) - Ash(a)) * fx + (Ash(c) - Ash(a)) * fz
                    : Ash(d) + (Ash(c) - Ash(d)) * (1f - fx) + (Ash(b) - Ash(d)) * (1f - fz);
                float patchDistance = float.MaxValue;
                foreach (var stamp in stamps) patchDistance = Mathf.Min(patchDistance, stamp.DomainDistance(xx, zz));
                // Outer points keep coarseY. Other points move fully to the sampled surface where
                // the footprint distance is at most 0.5 step, and not at all from 1.5 steps; at 1
                // step the weight is 0.5.
                float avoidTransition = outer ? 0f :
                    1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((patchDistance - 0.5f * step) / step));
                float h = avoidTransition <= 0f ? coarseY :
                    Mathf.Lerp(coarseY, terrain.SampleAshSurface(xx, zz), avoidTransition);
                vertices[index] = new Vector3(xx, h, zz);
                newUv0[index] = Vector2.Lerp(Vector2.Lerp(uv0[a], uv0[b], fx), Vector2.Lerp(uv0[c], uv0[d], fx), fz);
                Vector2 changedSurface = Vector2.Lerp(Vector2.Lerp(uv1[a], uv1[b], fx), Vector2.Lerp(uv1[c], uv1[d], fx), fz);
                // Only inner points where a stamp changes the height get uv1.x rewritten from the
                // unshaped ash depth, scaled by 1/30 and clamped.
                if (!outer && Mathf.Abs(delta) >= 1e-6f)
                    changedSurface.x = Mathf.Clamp01(terrain.SampleUnshapedAshDepth(xx, zz) / 30f);
                newUv1[index] = changedSurface;
                newColors[index] = Color.Lerp(Color.Lerp(colors[a], colors[b], fx), Color.Lerp(colors[c], colors[d], fx), fz);
                newDisturbance[index] = new Vector2(terrain.SampleRecentCompaction(xx, zz), 0f);
            }
        });
        float maxFineSlope = 0f; Vector3 worstA = default, worstB = default;
        for (int k = 0; k < tris.Count; k += 3) {
            Vector3 a = vertices[tris[k]], b = vertices[tris[k + 1]];
            float dist = Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));
            // Fine edges are step/16 long, or about 1.41 times that on a diagonal, while coarse
            // edges are at least one step, so only fine edges pass; each triangle's first edge is
            // the only one measured.
            if (dist > step * 0.2f || dist < 1e-5f) continue; // Fine edges only.
            float slope = Mathf.Abs(a.y - b.y) / dist;
            if (slope > maxFineSlope) { maxFineSlope = slope; worstA = a; worstB = b; }
        }
        UnityEngine.Debug.Log("[RecentGround geometry] max fine slope " + maxFineSlope.ToString("F4")
            + "; " + worstA.ToString("F5") + " -> " + worstB.ToString("F5")
            + "; direct queries " + terrain.SampleAshSurface(worstA.x, worstA.z).ToString("F5") + ", "
            + terrain.SampleAshSurface(worstB.x, worstB.z).ToString("F5"));
        mesh.SetVertices(vertices); mesh.SetUVs(0, newUv0); mesh.SetUVs(1, newUv1);
        // UV channel 2 carries the compaction value in x.
        mesh.SetUVs(2, newDisturbance); mesh.SetColors(newColors); mesh.SetTriangles(tris, 0);
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        UnityEngine.Debug.Log("[RecentGround] " + stamps.Count + " patches, " + cells.Count + " replaced cells, "
            + shared.Count + " additional vertices, " + (step / Subdivisions).ToString("F4") + "m fine spacing, "
            + stopwatch.ElapsedMilliseconds + " ms");
    }
}}
