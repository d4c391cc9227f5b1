using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Cinder
{
    /// <summary>
    /// Procedural forms for surviving mineral deposits and ferns. These shapes stand where the burned basin
    /// still remembers particular materials: resistant crystalline loads, scattered shore stones, cold
    /// mineral bloom, and pockets of moisture-fed ferns.
    /// </summary>
    public static class ResourceForms
    {
        static void Triangle(List<int> indices, int a, int b, int c, bool twoSided = false)
        {
            indices.Add(a); indices.Add(b); indices.Add(c);
        }

        static Mesh Finish(string name, List<Vector3> vertices, List<int> indices)
        {
            Mesh mesh = new Mesh { name = name };
            mesh.SetVertices(vertices);
            // Normals and bounds are computed from the triangles, so they must be set first.
            mesh.SetTriangles(indices, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Loose crystal growing outward from basalt. Unlike the planted bloom below, it keeps a steep,
        /// faceted silhouette designed to stand freely instead of flattening against ash.
        /// </summary>
        public static Mesh Crystal()
        {
            List<Vector3> v = new List<Vector3>(); List<int> t = new List<int>();
            for (int i = 0; i < 6; i++)
            {
                float a = i * Mathf.PI / 3f, b = (i + 1) * Mathf.PI / 3f;
                Vector3 p = new Vector3(Mathf.Cos(a) * .5f, 0, Mathf.Sin(a) * .5f), q = new Vector3(Mathf.Cos(b) * .5f, 0, Mathf.Sin(b) * .5f);
                // The side quads and caps do not share vertices, which keeps hard normals on each
                // of the six facets.
                int s = v.Count; v.Add(p); v.Add(q); v.Add(q + Vector3.up * .7f); v.Add(p + Vector3.up * .7f);
                Triangle(t, s, s + 2, s + 1); Triangle(t, s, s + 3, s + 2);
                // Every cap triangle meets at a tip pushed 0.08 along X, so the crown leans
                // slightly.
                s = v.Count; v.Add(p + Vector3.up * .7f); v.Add(q + Vector3.up * .7f); v.Add(new Vector3(.08f, 1, 0));
                Triangle(t, s, s + 2, s + 1);
            }
            return Finish("Loose mineral crown", v, t);
        }

        /// <summary>
        /// A perfect faceted cleavage fragment: sharp angular edges instead of a smooth stone-like prism.
        /// </summary>
        public static Mesh MineralFlake()
        {
            List<Vector3> v = new List<Vector3>(); List<int> t = new List<int>();
            // Every face gets its own three vertices, so RecalculateNormals shades each facet flat
            // and the edges stay sharp.
            void Face(Vector3 a, Vector3 b, Vector3 c)
            {
                int s = v.Count; v.Add(a); v.Add(b); v.Add(c); Triangle(t, s, s + 1, s + 2);
            }
            Vector3[] ring = new Vector3[7];
            for (int i = 0; i < ring.Length; i++)
            {
                float angle = i * Mathf.PI * 2f / ring.Length;
                // The radius stays within 0.26..0.50, and Z is squashed to 70%. The rim is a
                // lopsided oval and its edge is 0.024 thick.
                float radius = .38f + .12f * Mathf.Sin(i * 2.7f + .6f);
                ring[i] = new Vector3(Mathf.Cos(angle) * radius, 0, Mathf.Sin(angle) * radius * .7f);
            }
            for (int i = 0; i < ring.Length; i++)
            {
                Vector3 a = ring[i], b = ring[(i + 1) % ring.Length];
                // The top and bottom apexes sit off-centre and at different heights, so the two
                // faces are not mirror images.
                Face(new Vector3(.04f, .06f, -.02f), b + Vector3.up * .012f, a + Vector3.up * .012f);
                Face(new Vector3(-.03f, -.04f, .01f), a - Vector3.up * .012f, b - Vector3.up * .012f);
                Face(a + Vector3.up * .012f, b + Vector3.up * .012f, b - Vector3.up * .012f);
                Face(a + Vector3.up * .012f, b - Vector3.up * .012f, a - Vector3.up * .012f);
            }
            return Finish("Loose mineral cleavage flake", v, t);
        }

        /// <summary>
        /// Collectable loose mineral: dozens of separate cleaved fragments rather than a welded crystal
        /// group.
        /// </summary>
        public static Mesh MineralDeposit()
        {
            Mesh flake = MineralFlake();
            CombineInstance[] parts = new CombineInstance[36];
            for (int i = 0; i < parts.Length; i++)
            {
                // 2.399963 rad is the golden angle. With the square-root radius, the 36 fragments
                // spread evenly over the disc, from about 0.14 out to 1.19.
                float angle = i * 2.399963f, radial = Mathf.Sqrt((i + .5f) / parts.Length) * 1.2f;
                parts[i] = new CombineInstance {
                    mesh = flake,
                    transform = Matrix4x4.TRS(new Vector3(Mathf.Cos(angle) * radial, .08f + (1 - radial / 1.2f) * .22f, Mathf.Sin(angle) * radial),
                        Quaternion.Euler(Mathf.Sin(i * 3.1f) * 20f, i * 137, Mathf.Cos(i * 2.7f) * 15f), Vector3.one * (.6f + (i % 4) * .18f))
                };
            }
            Mesh deposit = new Mesh { name = "Loose deposited mineral fragments" };
            // Merges into one submesh and applies each transform. The deposit then holds its own
            // geometry, so the source flake can be destroyed.
            deposit.CombineMeshes(parts, true, true);
            // Destroy is deferred and only allowed in play mode. Edit-mode builds need
            // DestroyImmediate.
            if (Application.isPlaying) Object.Destroy(flake); else Object.DestroyImmediate(flake);
            return deposit;
        }

        /// <summary>
        /// Irregular water-worn stone from the edge of the basin: no repeated straight faces or perfect seam
        /// rings, so placed groups read as natural shore debris rather than factory rubble.
        /// </summary>
        public static Mesh ShoreStone()
        {
            // Vertex layout: 0 is the bottom pole, 1..24 are three rings of 8, and 25 is the top
            // pole. The triangle indices below depend on this order.
            List<Vector3> v = new List<Vector3> { Vector3.down * .65f }; List<int> t = new List<int>();
            for (int ring = 1; ring <= 3; ring++)
            {
                // The rings sit at -45°, 0° and +45° latitude. Each radius is jittered by up to
                // ±9%.
                float y = -Mathf.PI / 2 + ring * Mathf.PI / 4;
                for (int i = 0; i < 8; i++)
                {
                    float a = i * Mathf.PI / 4, radius = Mathf.Cos(y) * (1 + .09f * Mathf.Sin(i * 4.7f + ring * 2.1f));
                    v.Add(new Vector3(Mathf.Cos(a) * radius, Mathf.Sin(y) * .65f, Mathf.Sin(a) * radius));
                }
            }
            v.Add(Vector3.up * .65f);
            for (int i = 0; i < 8; i++)
            {
                int n = (i + 1) % 8; Triangle(t, 0, 1 + i, 1 + n);
                // 17 is the first vertex of the third ring, next to the top pole at 25.
                Triangle(t, 25, 17 + n, 17 + i);
                for (int ring = 0; ring < 2; ring++)
                {
                    int a = 1 + ring * 8 + i, b = 1 + ring * 8 + n;
                    Triangle(t, a, a + 8, b); Triangle(t, b, a + 8, b + 8);
                }
            }
            return Finish("Water-worn bank stone", v, t);
        }

        /// <summary>
        /// Pale mineral growth threading across the dark basalt shelf. Thin, low branches reveal the
        /// material underneath instead of forming a separate opaque boulder.
        /// </summary>
        public static Mesh FrostPatch()
        {
            List<Vector3> v = new List<Vector3>(); List<int> t = new List<int>();
            for (int stem = 0; stem < 65; stem++)
            {
                // 65 stems form 13 rings of 5. The radius grows as stem/65*0.85, up to about 0.84,
                // and Z is squashed to 70%.
                float ringAngle = (stem % 5) * Mathf.PI * 2 / 5 + .12f * Mathf.Sin(stem), radius = stem / 5f / 13f * .85f;
                Vector3 center = new Vector3(Mathf.Cos(ringAngle) * radius, .012f + Mathf.Sin(stem * 13.1f) * .009f, Mathf.Sin(ringAngle) * radius * .7f);
                // Each stem is a six-triangle fan whose hub sits 0.025 above its rim. Size cycles
                // through four steps, 0.032 to 0.065.
                float size = .032f + (stem % 4) * .011f; int stemStart = v.Count; v.Add(center + Vector3.up * .025f);
                for (int side = 0; side < 6; side++)
                {
                    float angle = ringAngle + side * Mathf.PI / 3;
                    v.Add(center + new Vector3(Mathf.Cos(angle) * size, 0, Mathf.Sin(angle) * size * .7f));
                }
                for (int side = 0; side < 6; side++) Triangle(t, stemStart, stemStart + 1 + (side + 1) % 6, stemStart + 1 + (side));
            }
            return Finish("Branching mineral frost", v, t);
        }

        /// <summary>Dress any frond or basin plant by height: vertex colours, sway UVs and widened bounds.</summary>
        public static void DressFoliage(Mesh mesh, Color baseColor)
        {
            Vector3[] vertices = mesh.vertices;
            Color[] colors = new Color[vertices.Length]; Vector2[] uv1 = new Vector2[vertices.Length];
            List<Vector4> uv2 = new List<Vector4>();
            for (int i = 0; i < vertices.Length; i++)
            {
                // Height is measured from y = 0 to the top of the mesh's current bounds. If the
                // top is at or below 0, InverseLerp returns 0 for every vertex.
                Vector3 v = vertices[i]; float height = Mathf.InverseLerp(0, mesh.bounds.max.y, v.y);
                // Colour runs from 52% of the base at the root to 125% at the tip. Alpha is set to
                // 0 for every vertex.
                colors[i] = Color.Lerp(baseColor * .52f, baseColor * 1.25f, height); colors[i].a = 0;
                uv1[i] = new Vector2(height * height * .16f, .37f);
                uv2.Add(new Vector4(Mathf.Repeat(v.x * .7f, 1), height, 1, .35f));
            }
            mesh.colors = colors; mesh.uv = uv1; mesh.SetUVs(1, uv2);
            // The bounds are read and widened only after the loop, which used the original top.
            // The extra 0.6 keeps swaying tips inside the culling volume.
            Bounds bounds = mesh.bounds; bounds.Expand(.6f); mesh.bounds = bounds;
        }

        /// <summary>
        /// A smooth swept marsh frond: a leaning stem that curls over at its tip, with pairs of side
        /// leaflets along its length.
        /// </summary>
        public static Mesh Frond(int variant = 0)
        {
            // The seed depends only on variant. Range calls draw from it in a fixed order, so
            // adding or reordering a call reshapes every variant.
            System.Random random = new System.Random(8117 + variant * 97);
            float Range(float lo, float hi) { return Mathf.Lerp(lo, hi, (float)random.NextDouble()); }
            float leanX = Range(-.65f, .65f), leanZ = Range(.35f, .95f);
            Vector3 Stem(float by)
            {
                // The stem rises to 4.4 at by = 1. Lean grows with the square of by, so the base
                // stays upright.
                return new Vector3(leanX * by * by + .12f * Mathf.Sin(by * Mathf.PI), 4.4f * by, leanZ * by * by);
            }
            List<Vector3> v = new List<Vector3>(); List<int> t = new List<int>();
            float bend = Range(.35f, .6f);
            const int segments = 64;
            for (int i = 0; i <= segments; i++)
            {
                float k = i / (float)segments;
                // Past 80% of the length, the tip turns 1.45π around a circle of radius `bend` and
                // curls back over.
                Vector3 point = k < .8f ? Stem(k) : Stem(.8f) + new Vector3(0,
                    Mathf.Sin((k - .8f) / .2f * Mathf.PI * 1.45f) * bend,
                    (1 - Mathf.Cos((k - .8f) / .2f * Mathf.PI * 1.45f)) * bend);
                for (int side = 0; side < 5; side++)
                {
                    float angle = side * Mathf.PI * 2 / 5f;
                    v.Add(point + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * (.055f - .025f * k));
                    if (i == 0) continue;
                    // These indices assume the stem loop adds the first vertices, 5 per ring. Ring
                    // i starts at i*5.
                    int a = i * 5 + side, b = i * 5 + (side + 1) % 5;
                    Triangle(t, a, b, a - 5); Triangle(t, b, b - 5, a - 5);
                }
            }
            // There are at least 6 leaves, so leaves - 1 is never zero. Leaflets run along the
            // stem from about 0.13 to 0.71.
            int leaves = 6 + variant % 3;
            for (int i = 0; i < leaves; i++)
            {
                for (int side = -1; side <= 1; side += 2)
                {
                    float along = .13f + i * (.56f / (leaves - 1)) + (side > 0 ? .025f : 0) + Range(-.012f, .012f);
                    Vector3 root = Stem(along);
                    const int pieces = 10;
                    float reach = Mathf.Sin(along * Mathf.PI) * Range(1.15f, 1.7f),
                          lift = Range(.32f, .67f), droop = Range(.2f, .55f), width = Range(.16f, .26f);
                    Quaternion fan = Quaternion.AngleAxis(Range(-24f, 24f), Vector3.up);
                    for (int p = 0; p <= pieces; p++)
                    {
                        float f = p / (float)pieces;
                        Vector3 center = root + fan * new Vector3(side * reach * f,
                            lift * Mathf.Sin(f * Mathf.PI * .85f) - f * f * droop, -f * f * .4f);
                        float half = Mathf.Sin(f * Mathf.PI) * width;
                        Vector3 across = fan * new Vector3(0, Mathf.Sin(f * 4 + i) * half * .4f, half);
                        int s = v.Count;
                        v.Add(center - across); v.Add(center + across);
                        // Each step adds two vertices and joins them to the previous pair into a
                        // quad.
                        if (p > 0) { Triangle(t, s - 2, s - 1, s); Triangle(t, s - 1, s + 1, s); }
                    }
                }
            }
            return Finish("Curled upright frond " + variant, v, t);
        }

        /// <summary>
        /// A water surface over a rectangular patch centred on `center`: it follows the ash surface of
        /// `terrain` when `waterY` is null, or lies flat at `waterY` for a level basin.
        /// `resolution` x `resolution` cells, with UVs spanning the patch.
        /// </summary>
        public static Mesh WetPatch(ITerrain terrain, Vector3 center, float radiusX, float radiusZ,
            float? waterY = null, int resolution = 32)
        {
            List<Vector3> v = new List<Vector3>(); List<Vector2> uv = new List<Vector2>(); List<int> t = new List<int>();
            // Level basins reach slightly past their nominal extent; ground-bound water keeps it exactly.
            float g = waterY != null ? 1.075f : 1f;
            for (int row = 0; row <= resolution; row++) for (int column = 0; column <= resolution; column++)
            {
                float n = .5f + (column / (float)resolution - .5f) * g, n2 = .5f + (row / (float)resolution - .5f) * g;
                // terrain is only sampled when waterY is null, because ?? skips its right side
                // otherwise. Heights are stored relative to center.y and lifted 0.025.
                float lx = (n - .5f) * radiusX * 2, lz = (n2 - .5f) * radiusZ * 2; v.Add(new Vector3(lx, (waterY ?? terrain.SampleAshSurface(center.x + lx, center.z + lz)) - center.y + .025f, lz)); uv.Add(new Vector2(n, n2));
                if (column == 0 || row == 0) continue;
                // Vertices are stored row by row, resolution + 1 per row. i - resolution - 2 is
                // the vertex one row back and one column back.
                int i = row * (resolution + 1) + column; Triangle(t, i - resolution - 2, i - 1, i); Triangle(t, i - resolution - 2, i, i - resolution - 1);
            }
            Mesh mesh = Finish(waterY != null ? "Level basin water" : "Terrain-bound water", v, t); mesh.SetUVs(0, uv); return mesh;
        }

        /// <summary>
        /// A clump of individually bent blades rising from the marsh mud: no trunk, canopy or
        /// directional fan, only slim blades with staggered heights and lean.
        /// </summary>
        public static Mesh MarshGrass()
        {
            List<Vector3> v = new List<Vector3>(); List<int> t = new List<int>();
            const int clumps = 9, segments = 8;
            for (int clump = 0; clump < clumps; clump++)
            {
                float angle = clump * 2.39996f;
                Vector3 outward = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                Vector3 across = Vector3.Cross(outward, Vector3.up);
                for (int i = 0; i <= segments; i++)
                {
                    float k = i / (float)segments;
                    // Blades bow sideways by up to 0.92. Heights cycle 1.7, 2.05, 2.4 by clump.
                    Vector3 centre = across * (.12f + k * k * .8f) + Vector3.up * (k * (1.7f + clump % 3 * .35f));
                    // Width tapers to zero at the tip. The 0.05 offset keeps the base from being
                    // zero-width.
                    float half = Mathf.Sin((k * .95f + .05f) * Mathf.PI) * .13f;
                    int s = v.Count;
                    v.Add(centre - outward * half); v.Add(centre + outward * half);
                    if (i > 0) { Triangle(t, s - 2, s - 1, s); Triangle(t, s - 1, s + 1, s); }
                }
            }
            return Finish("Marsh blade cluster", v, t);
        }

        /// <summary>
        /// Build one cell's coating: a flat 4 x 4 grid of 16 x 16 quads with UVs spanning 0..1 and white
        /// vertex colours. `raisedFibers` adds a few slim arched ribbons standing above the grid, with UV
        /// (-1, 0) and their own tinted vertex colours.
        /// </summary>
        public static Mesh CoatingSurface(bool raisedFibers = false)
        {
            List<Vector3> v = new List<Vector3>(); List<int> t = new List<int>(); List<Vector2> uv = new List<Vector2>();
            for (int i = 0; i <= 16; i++) for (int j = 0; j <= 16; j++) { Vector2 a = new Vector2(j / 16f, i / 16f); v.Add(new Vector3((a.x - .5f) * 4, 0, (a.y - .5f) * 4)); uv.Add(a); }
            // The grid has 17 vertices per row, so j = i + 17 is the same column one row up.
            for (int z = 0; z < 16; z++) for (int x = 0; x < 16; x++) { int i = z * 17 + x, j = i + 16 + 1; Triangle(t, i, j, i + 1); Triangle(t, i + 1, j, j + 1); }
            // colors, uv and v must stay the same length. Every ribbon vertex below adds one entry
            // to each.
            List<Color> colors = new List<Color>(); for (int i = 0; i < v.Count; i++) colors.Add(Color.white);
            if (raisedFibers)
            {
                // A handful of slim ribbons, each along its own direction, standing above the flat
                // grid: height follows a sine arch and the width tapers towards both ends.
                const int ridges = 8, spans = 7;
                for (int ridge = 0; ridge < ridges; ridge++)
                {
                    float angle = ridge * 2.39996f;
                    Vector3 outward = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                    Vector3 across = new Vector3(-outward.z, 0, outward.x);
                    Vector3 origin = across * (Mathf.Sin(ridge * 3.7f) * .8f);
                    float length = .45f + .3f * (.5f + .5f * Mathf.Sin(ridge * 8.1f));
                    int start = v.Count;
                    for (int span = 0; span <= spans; span++)
                    {
                        float f = span / (float)spans, arch = Mathf.Sin(f * Mathf.PI);
                        Vector3 centre = origin + outward * ((f - .5f) * length * 2)
                            + across * (Mathf.Sin(f * 5f + ridge) * .18f);
                        centre.y = arch * (.18f + .3f * (.5f + .5f * Mathf.Cos(ridge * 2.3f)));
                        float half = (.012f + .009f * (ridge % 3)) * (.25f + .75f * arch);
                        for (int side = 0; side < 2; side++)
                        {
                            v.Add(centre + across * (side == 0 ? -half : half));
                            // (-1, 0) lies outside the grid's 0..1 UV range, which sets ribbon
                            // vertices apart from the grid.
                            uv.Add(new Vector2(-1, 0));
                            colors.Add(Color.Lerp(new Color(.43f, .39f, .29f), new Color(.76f, .73f, .61f),
                                .5f + .5f * Mathf.Sin(ridge * 1.9f)));
                        }
                        if (span == 0) continue;
                        // start plus two vertices per span addresses the pair before this one.
                        int k = start + (span - 1) * 2;
                        Triangle(t, k, k + 2, k + 1); Triangle(t, k + 1, k + 2, k + 3);
                    }
                }
            }
            Mesh mesh = Finish("Conforming resource surface", v, t); mesh.SetUVs(0, uv); mesh.SetColors(colors); return mesh;
        }

        /// <summary>
        /// A matted layer of crossing fiber strands: each strand runs low over the ground on a
        /// meandering path and arches up in the middle, so the crossing strands read as felt from
        /// every angle.
        /// </summary>
        public static Mesh FiberWeb(int strands = 70)
        {
            List<Vector3> v = new List<Vector3>(); List<int> t = new List<int>();
            for (int strand = 0; strand < strands; strand++)
            {
                float angle = strand * 2.39996f;
                Vector3 outward = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)),
                        across = Vector3.Cross(outward, Vector3.up);
                float sweep = Mathf.Sin(strand * 8.3f) * 1.5f;    // crossing bands weave, never one straight spoke
                for (int i = 0; i <= 10; i++)
                {
                    float f = i / 10f;
                    // Strands run 5 units end to end, centred on the origin. Their ends sit at
                    // 0.07 and their middles arch up to 0.17..0.27.
                    Vector3 centre = outward * ((f - .5f) * 5f) + across * (sweep + Mathf.Sin(f * 5 + strand) * .55f);
                    centre.y = .07f + Mathf.Sin(f * Mathf.PI) * (.1f + strand % 3 * .05f);
                    int s = v.Count; float half = .004f + Mathf.Sin(f * Mathf.PI) * .022f;
                    v.Add(centre - across * half); v.Add(centre + across * half);
                    if (i > 0) { Triangle(t, s - 2, s - 1, s, true); Triangle(t, s - 1, s + 1, s, true); }
                }
            }
            return Finish("Loose interwoven felt", v, t);
        }

        /// <summary>
        /// One garden cell's planting bed: a disc of `rings` x `spokes` vertices following the ash
        /// surface of `terrain`, with radii.x along X and radii.y along Z. Its rim is distorted by two
        /// sine waves so it follows neither a circle nor an even ellipse, and its vertex alpha fades out
        /// towards that rim. UVs are world-fixed at `tileMeters` per tile, so a tiled
        /// <see cref="FurrowedSoil(int, int)"/> texture stays continuous between neighbouring beds.
        /// </summary>
        public static Mesh PlantingBed(ITerrain terrain, Vector3 center, Vector2 radii, float tileMeters = 7f, int rings = 24, int spokes = 72)
        {
            List<Vector3> v = new List<Vector3>(); List<Vector2> uv0 = new List<Vector2>(); List<Color> colors = new List<Color>(); List<int> t = new List<int>();
            // Vertex 0 is the centre hub. Its UV is zero and its alpha is full.
            v.Add(new Vector3(0, terrain.SampleAshSurface(center.x, center.z) - center.y + .05f, 0)); uv0.Add(Vector2.zero); colors.Add(Color.white);
            for (int ring = 1; ring <= rings; ring++)
            {
                for (int spoke = 0; spoke < spokes; spoke++)
                {
                    float angle = spoke * Mathf.PI * 2 / spokes;
                    // Two deterministic waves keep the rim from being a plain circle.
                    float distort = 1.06f + .07f * Mathf.Sin(angle * 3 + .7f) + .04f * Mathf.Sin(angle * 7 + 2.1f);
                    // The outer ring reaches exactly `distort`, so the rim radius itself varies by
                    // angle.
                    float f = ring / (float)rings * distort;
                    Vector3 p = new Vector3(Mathf.Cos(angle) * radii.x * f, 0, Mathf.Sin(angle) * radii.y * f);
                    p.y = terrain.SampleAshSurface(center.x + p.x, center.z + p.z) - center.y + .05f;  // every vertex follows the ground
                    v.Add(p); uv0.Add(new Vector2((center.x + p.x) / tileMeters, (center.z + p.z) / tileMeters));
                    // Alpha falls from 1 at 78% of the local rim radius to 0 on the outer ring.
                    colors.Add(new Color(1, 1, 1, 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.78f * distort, distort, f))));
                    // The last spoke wraps to the first vertex of the same ring.
                    int i = v.Count - 1, next = spoke == spokes - 1 ? i - spoke : i + 1;
                    // The first ring fans from the hub. Later rings form quads with the ring
                    // inside, which starts `spokes` vertices earlier.
                    if (ring == 1) Triangle(t, 0, next, i);
                    else { Triangle(t, i - spokes, next - spokes, i); Triangle(t, next - spokes, next, i); }
                }
            }
            Mesh mesh = Finish("Garden planting bed", v, t); mesh.SetUVs(0, uv0); mesh.SetColors(colors); return mesh;
        }

        /// <summary>
        /// A seamlessly tileable texture of ploughed soil: wrapped value noise gives coarse lighter
        /// clods, a slightly wobbling cosine gives `furrows` parallel furrows, and a scatter of small
        /// crumbs brightens it further. Tinted one loamy earth hue (`.92, .84, .74`).
        /// </summary>
        public static Texture2D FurrowedSoil(int size = 128, int furrows = 6)
        {
            float Hash(int x, int y, int seed)
            {
                // Multiplies wrap under unchecked. The final unsigned value divided by 2^32 lands
                // in [0, 1).
                unchecked { int h = x * 374761393 + y * 668265263 + seed * 1442695041; h = (h ^ (int)((uint)h >> 13)) * 1274126177; return (uint)(h ^ (int)((uint)h >> 16)) / 4294967296f; }
            }
            float Noise(float x, float y, int period, int seed)
            {
                // Wraps lattice coordinates into 0..period-1, including negative ones, so cell
                // period samples cell 0 again.
                int W(int z) { return ((z % period) + period) % period; }
                int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
                float fx = x - x0, fy = y - y0; fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy);
                float v00 = Hash(W(x0), W(y0), seed), v10 = Hash(W(x0 + 1), W(y0), seed), v01 = Hash(W(x0), W(y0 + 1), seed), v11 = Hash(W(x0 + 1), W(y0 + 1), seed);
                return Mathf.Lerp(Mathf.Lerp(v00, v10, fx), Mathf.Lerp(v01, v11, fx), fy);
            }
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = "Garden furrowed soil", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
            Color[] pixels = new Color[size * size];
            for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
            {
                float u = x / (float)size, w = y / (float)size;
                // Each octave's period equals its frequency multiplier, so u from 0 to 1 covers
                // exactly one period and the texture tiles. Changing one number without the other
                // breaks the seam.
                float clods = Noise(u * 8, w * 8, 8, 11) * .5f + Noise(u * 16, w * 16, 16, 23) * .3f + Noise(u * 32, w * 32, 32, 37) * .2f;
                float crumbs = Mathf.SmoothStep(.55f, .8f, Noise(u * 12, w * 12, 12, 51));
                // A little wavelength wobble keeps it from reading as a straight laser line.
                float furrow = .5f + .5f * Mathf.Cos((w + .04f * Mathf.Sin(u * Mathf.PI * 4)) * Mathf.PI * 2 * furrows);
                // Clods give 0.55..1 and furrows 0.72..1.06, plus up to 0.12 from crumbs. The peak
                // is about 1.18, so bright channels clamp when stored as RGBA32.
                float value = Mathf.Lerp(.55f, 1f, clods) * Mathf.Lerp(.72f, 1.06f, furrow) + crumbs * .12f;
                pixels[y * size + x] = new Color(value * .92f, value * .84f, value * .74f, 1);
            }
            // Regenerates the mip chain that was requested in the constructor and keeps the pixels
            // readable.
            tex.SetPixels(pixels); tex.Apply(true, false); return tex;
        }
    }
}
