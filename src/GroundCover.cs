using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Cinder
{
    /// Ground scatter (stones, grass tufts, cushions and trees) drawn with GPU instancing, batched
    /// per 64 m tile and per mesh variant.
    /// Plants stand on the surface sampled on the CPU, so they rest on the terrain, not through it.
    /// Turning the camera re-submits the same matrices. The wind lives in the shader; nothing
    /// re-uploads.
    public sealed partial class GroundCover : MonoBehaviour
    {
        /// <summary>
        /// With the 512 m half extent used for levels, 1024 / 64 gives 16 tiles per side, so 256
        /// tiles. Each tile is the unit for culling and distance fading.
        /// </summary>
        const float TileSize = 64f;

        /// Spacing of the slope/drainage/hollow grid and of the far tint, in metres.
        const float MaskCell = 4f;

        // Public counters let the in-game verifier check draw-call/instance budgets and reuse names.
        public int[] Counts { get; private set; }
        public string[] LayerNames { get; private set; }
        public int LastDrawCalls { get; private set; }
        public int LastDrawnInstances { get; private set; }

        /// <summary>
        /// Blocks with more instances are split into consecutive calls, each with a start offset
        /// into the same array.
        /// </summary>
        const int MaxPerDraw = 1023; // instancing limit per call
        /// <summary>
        /// This one constant sets several things at once: how far a stone sinks (as a fraction of
        /// its size), the footprint radius of a low plant in the far tint, the pop fade band, and
        /// some mesh proportions. Changing it moves all of them.
        /// </summary>
        const float GrowBand = 0.35f;
        /// <summary>
        /// Only the most recently populated cover is active. OnDestroy clears it only if it still
        /// points at the object being destroyed.
        /// </summary>
        static GroundCover active;
        /// <summary>
        /// Static, so hiding applies to every instance and survives rebuilds.
        /// </summary>
        static bool visible = true;
        static readonly int CoverDistanceId = Shader.PropertyToID("_CinderCoverDistance");

        ITerrain terrain;
        MaterialPropertyBlock[] layerProps;
        Layer[] layers;
        Material material;

        public static GroundCover Active => active;

        /// Master visibility for scatter. Hiding also clears the tint and trample rects, so the
        /// terrain shader stops reading them.
        public static void SetVisible(bool on)
        {
            visible = on;
            if (active != null)
                active.PublishTint();
        }

        public static bool Visible => visible;

        /// Terrain rules that were valid for an earlier zone must not leak into the next build.
        static readonly List<Func<Vector2, bool>> exclusions = new List<Func<Vector2, bool>>();

        /// Clears every registered keep-out rule before a rebuild.
        public static void ResetExclusions() => exclusions.Clear();

        /// Registers another keep-out rule.
        public static void AddExclusion(Func<Vector2, bool> excluded)
        {
            // Null rules are dropped, so the worker-thread callback never has to check for them.
            if (excluded != null) exclusions.Add(excluded);
        }

        /// Builds the level's ground cover on the generated terrain, keeping it off shallow ash, hot
        /// ground near sites (on lava levels), company machines, liquid and every registered exclusion.
        public static GroundCover BuildForLevel(Transform parent, AshTerrainGenerator terrain)
        {
            // The level counts as lava when there is no ash material, or when its _ImpactGeology
            // is below 0.5. Only lava levels keep cover off hot ground.
            bool lava = terrain.AshMaterial == null || terrain.AshMaterial.GetFloat("_ImpactGeology") < 0.5f;
            var machines = new List<Vector3>();
            foreach (var c in CompanyRig.Live)
            {
                if (c == null) continue;
                // Base keep-out radius is 6 m for small rigs and 9 m otherwise. Any child renderer
                // with a wider horizontal extent widens it.
                float r = c.IsSmall ? 6f : 9f;
                foreach (var rendererInShip in c.GetComponentsInChildren<Renderer>())
                    r = Mathf.Max(r, Mathf.Max(rendererInShip.bounds.extents.x, rendererInShip.bounds.extents.z));
                // Packed as (x, z, radius): y holds the world z, and z holds the radius plus a 2 m
                // margin.
                machines.Add(new Vector3(c.transform.position.x, c.transform.position.z, r + 2f));
            }
            // The callback below may run on the terrain generator's worker threads, so capture the
            // registered rules here on the main thread.
            var registered = exclusions.ToArray();
            // Liquid checks touch Unity APIs, so they run on the main thread after sampling.
            mainThreadExclusion = delegate(Vector2 p)
            { return LiquidHazard.InLiquid(new Vector3(p.x, terrain.SampleAshSurface(p.x, p.y), p.y)); };
            // A 512 m half extent covers a 1024 m square centred on the origin.
            return Build(parent, terrain, 512f, delegate(Vector2 p)
            {
                // Ash shallower than 0.3 m stays bare.
                if (terrain.SampleAshDepth(p.x, p.y) < 0.3f) return true;
                if (lava && PortableSiteHeat.Potential(p) > 0.62f) return true;
                foreach (var m in machines)
                    if ((p.x - m.x) * (p.x - m.x) + (p.y - m.y) * (p.y - m.y) < m.z * m.z) return true;
                // Uses the snapshot taken above, so rules added or reset during the build have no
                // effect on it.
                foreach (var e in registered) if (e(p)) return true;
                return false;
            });
        }

        /// Creates and populates an instanced-cover object under the given parent.
        public static GroundCover Build(Transform parent, ITerrain terrain, float halfExtent, Func<Vector2, bool> excluded)
        {
            // The game object is parented without keeping world position, so cover sits in the
            // parent's local space.
            var go = new GameObject("Ground cover (instanced)");
            go.transform.SetParent(parent, false);
            var cover = go.AddComponent<GroundCover>();
            // Populate fills masks, tiles, tint and trample, and then marks this cover active.
            cover.Populate(terrain, halfExtent, excluded);
            return cover;
        }

        readonly List<Mesh> owned = new List<Mesh>();
        readonly List<Tile> tiles = new List<Tile>();
        readonly Plane[] planes = new Plane[6];

        void Populate(ITerrain terrain, float halfExtent, Func<Vector2, bool> excluded)
        {
            // Kept for falling trees and for the trample fallback when the sample grid has no
            // height.
            this.terrain = terrain;
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            RealismLook look = RealismLook.Settings;
            // Instancing must be enabled on the material for RenderMeshInstanced to batch.
            material = new Material(Shader.Find("Cinder/Flora"))
                { name = "Ground cover (instanced)", enableInstancing = true };

            // The surface grid must exist before BuildMasks, because the masks read it through
            // SampleSurface.
            SampleField(terrain, halfExtent, excluded);
            BuildMasks(terrain, halfExtent);
            layers = BuildLayers(look);
            // Layer order is significant: PublishTint reads layer 2 as the tuft layer.
            LayerNames = Array.ConvertAll(layers, l => l.name);
            Counts = new int[layers.Length];

            // Rounded up, so the last tiles may reach past the field edge. Points placed there
            // still resolve through the clamped grid lookups.
            int tilesPerSide = Mathf.CeilToInt(halfExtent * 2f / TileSize);
            // Per layer, per variant: reusable lists that are cleared at the start of every tile.
            var lists = new List<Matrix4x4>[layers.Length][];
            for (int li = 0; li < layers.Length; li++)
            {
                lists[li] = new List<Matrix4x4>[layers[li].variants.Length];
                for (int v = 0; v < lists[li].Length; v++) lists[li][v] = new List<Matrix4x4>();
            }

            // Low plants deposit their footprint area and colour into a coarse grid, which becomes
            // the far tint below.
            int maskSide = Mathf.CeilToInt(halfExtent * 2f / MaskCell);
            // One cell per 4 m: 1024 / 4 gives a 256 by 256 tint.
            var cover = new float[maskSide * maskSide];
            var colorSum = new Color[maskSide * maskSide];
            var mean = new Color[layers.Length][];
            for (int l = 0; l < layers.Length; l++)
            {
                mean[l] = new Color[layers[l].variants.Length];
                // A variant's mean vertex colour stands for all its instances in the far tint.
                for (int v = 0; v < mean[l].Length; v++) mean[l][v] = MeanColor(layers[l].variants[v]);
            }
            // This slot counter runs across all tiles and layers. Adding or removing candidates
            // anywhere shifts the hashes of every later slot.
            int index = 0;
            for (int tz = 0; tz < tilesPerSide; tz++)
            {
                for (int tx = 0; tx < tilesPerSide; tx++)
                {
                    float minX = -halfExtent + tx * TileSize, minZ = -halfExtent + tz * TileSize;
                    // Starting inverted lets the check after the layer loop detect a tile with no
                    // instances.
                    float lowest = float.MaxValue, highest = float.MinValue;
                    float spread = 2f; // upright things lean out of their own bounds
                    for (int li = 0; li < layers.Length; li++)
                    {
                        var layer = layers[li];
                        foreach (var block in lists[li]) block.Clear();
                        // For example, tufts at density 1: 4.6 × 64 × 64 is about 18842 candidates
                        // per tile, before habitat and exclusion.
                        int wanted = Mathf.RoundToInt(layer.perSquareMetre * look.groundCoverDensity
                                                      * TileSize * TileSize);
                        for (int i = 0; i < wanted; i++)
                        {
                            // The slot index feeds every hash, so each layer reproduces exactly.
                            int slot = ++index;
                            // Each slot uses distinct multiples and offsets, so position,
                            // acceptance, size and turn come from separate hash streams.
                            float x = minX + Hash(li, slot * 4) * TileSize;
                            float z = minZ + Hash(li, slot * 4 + 1) * TileSize;

                            Sample(x, z, out float slope, out float wet, out float hollow, out Vector3 normal);
                            float habitat = layer.habitat(slope, wet, hollow);
                            // Clumping breaks the habitat into patches.
                            habitat *= Clump(layer, li, x, z);
                            // A habitat of 0 never accepts a point. A habitat of 1 or more always
                            // passes this test.
                            if (Hash(li, slot * 4 + 2) >= habitat) continue;
                            var at = new Vector2(x, z);
                            // The exclusion grid is sampled every 2 m and read at the nearest
                            // sample, so keep-out edges are accurate to about 1 m.
                            if (Blocked(x, z)) continue;
                            // Only layers with a positive clearance pay for the polyline distance
                            // test.
                            if (layer.clearance > 0f && NearKeepClear(at, layer.clearance)) continue;

                            // Scale and turn use independent hashes.
                            float size = Mathf.Lerp(layer.size.x, layer.size.y,
                                                    Hash(li, slot * 4 + 3) * Hash(li, slot * 7 + 5));
                            // Read from the CPU surface grid, so the base follows the same ground
                            // the plant is drawn on.
                            float sank = SampleSurface(x, z);
                            var yaw = Quaternion.Euler(0f, Hash(li, slot * 5 + 7) * 360f, 0f);
                            Quaternion rotation;
                            if (layer.stone)
                            {
                                // Tilted onto the surface normal, turned, then sunk so only part
                                // of the stone shows above the ground.
                                var tilt = Quaternion.Euler((Hash(li, slot * 3 + 11) - 0.5f) * 30f, 0f,
                                                            (Hash(li, slot * 3 + 13) - 0.5f) * 30f);
                                rotation = Quaternion.FromToRotation(Vector3.up, normal) * yaw * tilt;
                                // For example, a 0.3 m stone sinks 0.105 m.
                                sank -= size * GrowBand;
                            }
                            else if (layer.upright)
                            {
                                // Trees stand vertical whatever the slope, sunk a little.
                                rotation = yaw;
                                // An 18–34 m tree sinks 0.36–0.68 m, which hides the trunk base on
                                // sloping ground.
                                sank -= size * 0.02f;
                            }
                            else
                            {
                                // Low plants follow the slope only partly and sit slightly sunk.
                                rotation = Quaternion.FromToRotation(Vector3.up,
                                    Vector3.Slerp(Vector3.up, normal, 0.3f)) * yaw;
                                // A fixed sink, independent of size.
                                sank -= 0.04f;
                            }
                            // Height skewed towards the short end of the layer's range.
                            float height = Mathf.Lerp(layer.heightRange.x, layer.heightRange.y,
                                Mathf.Pow(Hash(li, slot * 9 + 17), 1.7f));
                            // Width and depth share the size. Height is size times the skewed
                            // factor.
                            var scale = new Vector3(size, size * height, size);
                            // Weighted when the layer has weights, uniform otherwise.
                            int variant = Pick(layer, Hash(li, slot * 11 + 19));
                            lists[li][variant].Add(Matrix4x4.TRS(
                                new Vector3(x, sank, z), rotation, scale));
                            // Only low plants contribute to the far tint.
                            if (!layer.stone && !layer.upright)
                            {
                                // Clamped, so points on the outer edge fall into the last cell
                                // rather than outside the array.
                                int gx = Mathf.Clamp((int)((x + halfExtent) / MaskCell), 0, maskSide - 1);
                                int gz = Mathf.Clamp((int)((z + halfExtent) / MaskCell), 0, maskSide - 1);
                                // Footprint disc radius is 0.35 × size. A size-1 tuft adds π ×
                                // 0.35² ≈ 0.385 m².
                                float area = Mathf.PI * GrowBand * size * GrowBand * size;
                                cover[gz * maskSide + gx] += area;
                                // The colour is weighted by area, so BuildTint can divide by the
                                // summed area to get the mean.
                                colorSum[gz * maskSide + gx] += mean[li][variant] * area;
                            }
                            lowest = Mathf.Min(lowest, sank - size);
                            // The top allows 2.5 × the scaled height, which keeps plant tips and
                            // sway inside the bounds.
                            highest = Mathf.Max(highest, sank + size * height * 2.5f);
                            // Tree crowns overhang the tile, so the bounds grow sideways by half
                            // the largest tree size. Low cover keeps 2 m.
                            if (layer.upright) spread = Mathf.Max(spread, size * 0.5f);
                        }
                    }
                    // True only when no layer placed anything, because the extremes are still at
                    // their starting values.
                    if (lowest > highest) continue; // no cover on this tile

                    // The horizontal footprint grows by the spread on every side. The height gets
                    // an extra 2 m margin.
                    var tile = new Tile
                    {
                        bounds = new Bounds(
                            new Vector3(minX + TileSize * 0.5f, (lowest + highest) * 0.5f,
                                        minZ + TileSize * 0.5f),
                            new Vector3(TileSize + spread * 2f, highest - lowest + 2f,
                                        TileSize + spread * 2f)),
                        instances = new Matrix4x4[layers.Length][][],
                    };
                    for (int li = 0; li < layers.Length; li++)
                    {
                        tile.instances[li] = new Matrix4x4[lists[li].Length][];
                        for (int v = 0; v < lists[li].Length; v++)
                        {
                            // Copied out, because the lists are cleared and reused by the next
                            // tile.
                            var block = lists[li][v].ToArray();
                            // Sorted by rank, so the prefix drawn at any distance fade is always
                            // the same set of plants.
                            SortByRank(block);
                            tile.instances[li][v] = block;
                            // Counts add up over all tiles, per layer.
                            Counts[li] += block.Length;
                            if (layers[li].upright)
                            {
                                // If more than one layer were upright, the last one would win, and
                                // every tree's tile and variant refer to it.
                                treeLayer = li;
                                // Remember each tree so it can be toppled later.
                                for (int i = 0; i < block.Length; i++)
                                    trees.Add(new Tree
                                    {
                                        tile = tiles.Count, variant = v, index = i,
                                        position = block[i].GetColumn(3),
                                        height = block[i].GetColumn(1).magnitude,
                                    });
                            }
                        }
                    }
                    // The tile is added only after every tree of the tile has been recorded with
                    // this index.
                    tiles.Add(tile);
                }
            }

            // The masks are only needed while placing.
            heights = slope = wetness = hollow = null;

            // Tint and trample both call PublishTint. The trample texture does not exist until
            // BuildTrample has run.
            BuildTint(cover, colorSum, maskSide, halfExtent);
            // Both pop sample and trample read the finished tiles, so they come after the loop.
            BuildTrample(halfExtent);
            BuildPopSample();
            // Set last, so SetVisible never publishes for a half-built cover.
            active = this;

            var summary = new System.Text.StringBuilder();
            for (int i = 0; i < layers.Length; i++)
                summary.Append(string.Format(" {0}={1}", layers[i].name, Counts[i]));
            Debug.Log(string.Format("[GroundCover] {0} tiles,{1} in {2} ms",
                                    tiles.Count, summary, stopwatch.ElapsedMilliseconds));
        }

        // Far tint: one colour per mask cell, alpha is coverage.
        Texture2D tint;
        Vector4 tintRect;

        /// Converts the coverage grid into the far tint: RGB is the coverage-weighted mean colour,
        /// alpha the coverage.
        void BuildTint(float[] cover, Color[] color, int side, float halfExtent)
        {
            var pixels = new Color32[side * side];
            for (int i = 0; i < pixels.Length; i++)
            {
                // Coverage saturates when the footprints in a cell add up to 16 m², which is the
                // full 4 × 4 m cell.
                float coverage = Mathf.Clamp01(cover[i] / 16f);
                // Empty cells are black with zero alpha, so the shader adds no tint there.
                Color average = cover[i] > 0f ? color[i] / cover[i] : Color.black;
                average *= 0.85f;          // crown shadow, still a colour the decal can multiply by
                average.a = coverage;
                pixels[i] = average;
            }
            tint = new Texture2D(side, side, TextureFormat.RGBA32, false, false)
                { name = "Ground cover far tint", wrapMode = TextureWrapMode.Clamp,
                  filterMode = FilterMode.Bilinear };
            tint.SetPixels32(pixels);
            // The second argument makes the texture unreadable afterwards, so its CPU copy is
            // released.
            tint.Apply(false, true);
            // Maps world x,z to 0..1 as (p − min) × 1/1024 for the 512 m half extent.
            tintRect = new Vector4(-halfExtent, -halfExtent, 1f / (halfExtent * 2f), 1f);
            PublishTint();
        }

        /// Publishes the far tint, its fade distances and the trample field to the terrain shader.
        void PublishTint()
        {
            RealismLook look = RealismLook.Settings;
            // The fade follows the tuft layer's distance scale.
            float scale = layers != null ? layers[2].distanceScale : 1f;
            // A black texture stands in when there is none.
            Shader.SetGlobalTexture("_CinderCoverTint", tint != null ? tint : Texture2D.blackTexture);
            // A zero rect is what hides the tint. The texture stays bound.
            Shader.SetGlobalVector("_CinderCoverRect", visible && tint != null ? tintRect : Vector4.zero);
            Shader.SetGlobalVector("_CinderCoverFade", new Vector4(look.groundCoverFullDensityDistance * scale,
                                                                    look.groundCoverDrawDistance * scale, look.groundCoverFarTint, 0f));
            Shader.SetGlobalTexture("_CinderTrample", trample != null ? trample : Texture2D.blackTexture);
            // The trample is hidden together with the scatter.
            Shader.SetGlobalVector("_CinderTrampleRect", visible && trample != null ? trampleRect : Vector4.zero);
        }

        static Color MeanColor(Mesh mesh)
        {
            Color[] colors = mesh.colors;
            // Meshes without vertex colours count as mid grey.
            if (colors.Length == 0) return Color.grey;
            Color sum = Color.clear;
            foreach (var c in colors) sum += c;
            return sum / colors.Length;
        }

        // ------------------ sampling --------------------------------------------

        /// Surface heights and exclusion flags, sampled once per level on regular grids.
        float[] surface;
        bool[] blocked;
        int surfaceSide, blockedSide;
        float fieldMin;
        const float SurfaceCell = 1f, BlockCell = 2f;

        /// Fills the surface and exclusion grids from the terrain and the exclusion callback.
        void SampleField(ITerrain terrain, float halfExtent, Func<Vector2, bool> excluded)
        {
            System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
            fieldMin = -halfExtent;
            // The +1 puts samples on both edges: 1025 per side at 1 m for a 512 m half extent.
            surfaceSide = Mathf.CeilToInt(halfExtent * 2f / SurfaceCell) + 1;
            // 513 per side at 2 m.
            blockedSide = Mathf.CeilToInt(halfExtent * 2f / BlockCell) + 1;
            surface = new float[surfaceSide * surfaceSide];
            blocked = new bool[blockedSide * blockedSide];
            float min = fieldMin;
            int sSide = surfaceSide, bSide = blockedSide;

            // The ash generator samples whole rows at once.
            if (terrain is AshTerrainGenerator indexer)
            {
                // Rows may be filled on worker threads. Each call writes only its own row z.
                indexer.SampleRows(sSide, z =>
                {
                    for (int x = 0; x < sSide; x++)
                        surface[z * sSide + x] = terrain.SampleAshSurface(min + x * SurfaceCell, min + z * SurfaceCell);
                });
                indexer.SampleRows(bSide, z =>
                {
                    // Only the thread-safe rule runs here. Unity-bound checks come after the rows.
                    if (excluded != null)
                        for (int x = 0; x < bSide; x++)
                            blocked[z * bSide + x] = excluded(new Vector2(min + x * BlockCell, min + z * BlockCell));
                });
            }
            else
            {
                for (int z = 0; z < sSide; z++) for (int x = 0; x < sSide; x++)
                    surface[z * sSide + x] = terrain.SampleAshSurface(min + x * SurfaceCell, min + z * SurfaceCell);
                if (excluded != null)
                    for (int z = 0; z < bSide; z++) for (int x = 0; x < bSide; x++)
                        blocked[z * bSide + x] = excluded(new Vector2(min + x * BlockCell, min + z * BlockCell));
            }

            // Checks that touch Unity APIs run here, on the main thread.
            var callback = mainThreadExclusion;
            // Cleared before use, so a static callback from one build can never run in a later
            // one.
            mainThreadExclusion = null;
            if (callback != null)
                for (int z = 0; z < bSide; z++) for (int x = 0; x < bSide; x++)
                    if (!blocked[z * bSide + x] && callback(new Vector2(min + x * BlockCell, min + z * BlockCell)))
                        blocked[z * bSide + x] = true;
            Debug.Log(string.Format("[GroundCover] sampled {0}x{1} surface and {2}x{3} exclusion cells in {4} ms",
                sSide, sSide, bSide, bSide, stopwatch.ElapsedMilliseconds));
        }
        static Func<Vector2, bool> mainThreadExclusion;

        /// Bilinear height from the sampled surface grid; NaN outside it or before sampling.
        public float SampleSurface(float x, float z)
        {
            if (surface == null) return float.NaN;
            float u = (x - fieldMin) / SurfaceCell, v = (z - fieldMin) / SurfaceCell;
            // The edges themselves are inside the grid; anything beyond returns NaN.
            if (u < 0f || v < 0f || u > surfaceSide - 1 || v > surfaceSide - 1) return float.NaN;
            // Clamped to the second-to-last cell, so a point exactly on the far edge interpolates
            // that cell with a fraction of 1.
            int i = Mathf.Min((int)u, surfaceSide - 2), j = Mathf.Min((int)v, surfaceSide - 2);
            float fu = u - i, fv = v - j;
            int k = j * surfaceSide + i;
            return Mathf.Lerp(Mathf.Lerp(surface[k], surface[k + 1], fu),
                              Mathf.Lerp(surface[k + surfaceSide], surface[k + surfaceSide + 1], fu), fv);
        }

        bool Blocked(float x, float z)
        {
            // Nearest sample rather than interpolation, clamped to the grid edge.
            int i = Mathf.Clamp(Mathf.RoundToInt((x - fieldMin) / BlockCell), 0, blockedSide - 1);
            int j = Mathf.Clamp(Mathf.RoundToInt((z - fieldMin) / BlockCell), 0, blockedSide - 1);
            return blocked[j * blockedSide + i];
        }

        // Vegetation decisions sample slope, how much ground drains into a point, and how low the
        // point sits. All three are grids built once per level from the sampled surface, then only
        // read with bilinear lookups.
        float[] heights, slope, wetness, hollow;
        int gridSide;
        float gridMin;

        void BuildMasks(ITerrain terrain, float halfExtent)
        {
            // Starting one cell outside the field gives every field point neighbours for the
            // differences below.
            gridMin = -halfExtent - MaskCell; // one spare row so the derivative never reads out of range
            // With a 512 m half extent: (1024 + 8) / 4 + 1 = 259 cells per side.
            gridSide = Mathf.CeilToInt((halfExtent * 2f + MaskCell * 2f) / MaskCell) + 1;
            int side = gridSide;
            int cells = side * side;
            heights = new float[cells];
            for (int j = 0; j < side; j++)
                for (int i = 0; i < side; i++)
                    heights[j * side + i] = SampleSurface(Mathf.Clamp(gridMin + i * MaskCell, -halfExtent, halfExtent),
                                                          Mathf.Clamp(gridMin + j * MaskCell, -halfExtent, halfExtent));

            slope = new float[cells];
            hollow = new float[cells];
            for (int j = 0; j < side; j++)
                for (int i = 0; i < side; i++)
                {
                    // At the grid edge the difference falls back to one side, with a run of one
                    // cell.
                    int west = Mathf.Max(0, i - 1), east = Mathf.Min(side - 1, i + 1);
                    int south = Mathf.Max(0, j - 1), north = Mathf.Min(side - 1, j + 1);
                    // Slope from central differences: rise over run.
                    float dx = (heights[j * side + east] - heights[j * side + west]) / ((east - west) * MaskCell);
                    // A rise of 4 m over the 8 m between neighbours gives a slope of 0.5.
                    float dz = (heights[north * side + i] - heights[south * side + i]) / ((north - south) * MaskCell);
                    slope[j * side + i] = Mathf.Sqrt(dx * dx + dz * dz);
                    // Hollow: how far the eight neighbours three cells out sit above this point on
                    // average, so the base of a small bump does not look like a pit.
                    float higher = 0f;
                    int counted = 0;
                    for (int oy = -3; oy <= 3; oy += 3)
                        for (int ox = -3; ox <= 3; ox += 3)
                            if (ox != 0 || oy != 0)
                            {
                                int u = Mathf.Clamp(i + ox, 0, side - 1);
                                int v = Mathf.Clamp(j + oy, 0, side - 1);
                                higher += heights[v * side + u];
                                ++counted;
                            }
                    // The neighbours are averaged minus the point itself, and halved. A point 2 m
                    // below its ring scores 1; a point above it scores 0.
                    hollow[j * side + i] = Mathf.Clamp01((higher / counted - heights[j * side + i]) / 2f);
                }

            // Drainage: order the cells highest-first, then let each drain into its steepest
            // downslope neighbour. Accumulating that way is O(n log n) once, instead of an uphill
            // search per instance.
            var order = new int[cells];
            for (int I = 0; I < cells; I++) order[I] = I;
            // Sorting a clone keeps heights intact. The sort is ascending, so walking from the end
            // handles the highest cells first.
            Array.Sort((float[])heights.Clone(), order);
            var area = new float[cells];
            for (int I = 0; I < cells; I++) area[I] = 1f;
            for (int I = cells - 1; I >= 0; --I)
            {
                int cell = order[I];
                int i = cell % side, j = cell / side;
                int into = -1; float best = 0f;
                for (int oy = -1; oy <= 1; oy++)
                    for (int ox = -1; ox <= 1; ox++)
                    {
                        if (ox == 0 && oy == 0) continue;
                        int u = i + ox, v = j + oy;
                        if (u < 0 || v < 0 || u >= side || v >= side) continue;
                        // Diagonal drops are divided by √2, so they are compared per metre of run.
                        float drop = (heights[cell] - heights[v * side + u]) / (ox != 0 && oy != 0 ? 1.41421f : 1f);
                        // Only a strictly positive drop drains. Flat cells and pits keep their
                        // area.
                        if (drop > best) { best = drop; into = v * side + u; }
                    }
                // Every uphill donor has already been visited, so the area passed on is complete.
                if (into >= 0) area[into] += area[cell];
            }
            wetness = new float[cells];
            for (int k = 0; k < cells; k++)
                // log so a broad flat flood and a steep narrow trickle sit on the same scale.
                wetness[k] = Mathf.Log(area[k] * MaskCell / Mathf.Max(slope[k], 0.02f));
            // Normalise over the whole level to 0..1 so `habitat` thresholds mean the same thing
            // everywhere.
            var sorted = (float[])wetness.Clone();
            Array.Sort(sorted);
            // The 20th and 97th percentiles: the lowest fifth maps to 0 and the top 3% to 1.
            float low = sorted[(int)(cells * 0.2f)], high = sorted[(int)(cells * 0.97f)];
            for (int k = 0; k < cells; k++)
                wetness[k] = Mathf.Clamp01((wetness[k] - low) / Mathf.Max(high - low, 1e-3f));
        }

        void Sample(float x, float z, out float s, out float w, out float h, out Vector3 normal)
        {
            float gx = (x - gridMin) / MaskCell, gz = (z - gridMin) / MaskCell;
            // Clamped so that a, b, c and d are always valid. Points outside the grid take edge
            // values.
            int i = Mathf.Clamp((int)gx, 0, gridSide - 2), j = Mathf.Clamp((int)gz, 0, gridSide - 2);
            float fx = Mathf.Clamp01(gx - i), fz = Mathf.Clamp01(gz - j);
            int a = j * gridSide + i, b = a + 1, c = a + gridSide, d = c + 1;
            float Lerp2(float[] m)
                => Mathf.Lerp(Mathf.Lerp(m[a], m[b], fx), Mathf.Lerp(m[c], m[d], fx), fz);
            s = Lerp2(slope);
            w = Lerp2(wetness);
            h = Lerp2(hollow);
            // Both height differences are per metre across the cell. The normal leans away from
            // rising ground.
            float ex = Mathf.Lerp(heights[b] - heights[a], heights[d] - heights[c], fz) / MaskCell;
            float ez = Mathf.Lerp(heights[c] - heights[a], heights[d] - heights[b], fx) / MaskCell;
            normal = new Vector3(-ex, 1f, -ez).normalized;
        }

        static float Clump(Layer layer, int index, float x, float z)  // irregular big-scale coverage
        {
            // The layer index shifts the noise, so layers clump in different places.
            float broad = Mathf.PerlinNoise(x / layer.clumpScale + 31.7f * index,
                                            z / layer.clumpScale + 17.3f * index);
            float fine = Mathf.PerlinNoise(x / (layer.clumpScale * 0.23f) + 5.1f * index,
                                           z / (layer.clumpScale * 0.23f) + 9.7f * index);
            // Noise below clump.x gives 0 and noise above clump.y gives 1, with a smooth step
            // between.
            return Smooth(layer.clump.x, layer.clump.y, broad * 0.8f + fine * 0.2f);
        }

        // ------------------ choosing -------------------------------------------

        static int Pick(Layer layer, float t)
        {
            int n = layer.variants.Length;
            // Without weights the choice is uniform. The modulo keeps t = 1 in range.
            if (layer.weights == null) return (int)(t * n) % n;
            float total = 0f;
            foreach (var w in layer.weights) total += w;
            // Weights need not sum to 1: t is scaled to their total.
            t *= total;
            for (int i = 0; i < n; i++)
            {
                t -= layer.weights[i];
                if (t <= 0f) return i;
            }
            // Reached only when float rounding leaves a tiny remainder.
            return n - 1;
        }

        static bool NearKeepClear(Vector2 p, float radius)
        {
            var keep = RealismLook.KeepClear;
            if (keep == null) return false;
            // KeepClear is a polyline made of consecutive points. Fewer than two points tests
            // nothing.
            for (int i = 1; i < keep.Length; i++)
            {
                Vector2 a = keep[i - 1], b = keep[i] - a;
                // A repeated point is treated as a zero-length segment, so the distance is
                // measured to that point.
                float t = b.sqrMagnitude > 0f ? Mathf.Clamp01(Vector2.Dot(p - a, b) / b.sqrMagnitude) : 0f;
                if ((a + b * t - p).sqrMagnitude < radius * radius) return true;
            }
            return false;
        }

        static float Smooth(float a, float b, float t)
        {
            return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(a, b, t));
        }

        static float Hash(int layer, int index)
        {
            return AshTerrainGenerator.UniformHash01(912367 + layer * 104729, index);
        }

        /// A point's position in the fill order, a pure function of its position quantised to
        /// 1/8 m. Instance arrays are sorted by it, so "the first N drawn" are always the same
        /// plants, and the shader and the pop sample derive the same rank from (x,z).
        public static float Rank(float x, float z)
        {
            // Floor rather than a truncating cast, so negative coordinates quantise to the same
            // 1/8 m steps. The offset keeps the product positive for positions within ±12.5 km.
            int qx = (int)System.Math.Floor(x * 8) + 100000;
            int qz = (int)System.Math.Floor(z * 8) + 100000;
            // unchecked: the multiplications are meant to wrap.
            uint h = unchecked((uint)qx * 73856093u ^ (uint)qz * 19349663u);
            h = (h ^ 61u) ^ (h >> 16);
            h *= 9u;
            h ^= h >> 4;
            h *= 668265261u;
            h ^= h >> 15;
            // The low 24 bits divided by 2^24 give [0, 1) with every value exact in a float.
            return (float)(h & 0xFFFFFF) / 16777216f;
        }

        static void SortByRank(Matrix4x4[] array)
        {
            // Ranks are computed once into a key array, then the pair is sorted together.
            var rank = new float[array.Length];
            for (int i = 0; i < array.Length; i++)
                rank[i] = Rank(array[i].m03, array[i].m23);
            // Sorts the keys and reorders the matrices with them in one pass.
            Array.Sort(rank, array);
        }

        static void Shuffle(Matrix4x4[] array, int seed)
        {
            for (int i = array.Length - 1; i > 0; i--)
            {
                int j = (int)(AshTerrainGenerator.UniformHash01(seed, i) * (i + 1));
                (array[i], array[j]) = (array[j], array[i]);
            }
        }

        // ------------------ drawing ---------------------------------------------

        void OnEnable()
        {
            RenderPipelineManager.beginCameraRendering += Submit;
        }

        void OnDisable()
        {
            RenderPipelineManager.beginCameraRendering -= Submit;
        }

        void Submit(ScriptableRenderContext context, Camera camera)
        {
            if (!visible || layers == null || material == null) return;
            // Only game and scene cameras draw cover.
            if (camera.cameraType != CameraType.Game && camera.cameraType != CameraType.SceneView) return;
            // Cameras that do not render this object's layer skip all tiles.
            if ((camera.cullingMask & 1 << gameObject.layer) == 0) return;

            RealismLook look = RealismLook.Settings;
            GeometryUtility.CalculateFrustumPlanes(camera, planes);
            Vector3 eye = camera.transform.position;
            int calls = 0, drawn = 0;
            float reach = 0f;
            foreach (var layer in layers)
                reach = Mathf.Max(reach, layer.always ? 1e6f : layer.distanceScale);
            // Prefers the pipeline's shadow distance, with the look setting as the fallback.
            float shadowDistance = UniversalRenderPipeline.asset != null
                ? UniversalRenderPipeline.asset.shadowDistance : look.groundCoverShadowDistance;
            // Must come before RecordPopTile in the loop, since it clears the tiles recorded in
            // the previous frame.
            BeginPopFrame(camera);
            Light sun = RenderSettings.sun;
            Vector3 sunDirection = sun != null ? sun.transform.forward : Vector3.down;
            // Tiles outside the view can still throw shadows into it: stretch them along the sun.
            float stretch = 1f / Mathf.Max(0.1f, -sunDirection.y);
            Vector3 shadowReach = sunDirection * stretch;

            for (int t = 0; t < tiles.Count; t++)
            {
                var tile = tiles[t];
                float distance = Mathf.Sqrt(tile.bounds.SqrDistance(eye));
                if (distance > look.groundCoverDrawDistance * reach) continue;
                if (!GeometryUtility.TestPlanesAABB(planes, tile.bounds))
                {
                    if (distance > shadowDistance) continue;
                    Bounds cast = tile.bounds;
                    // A copy of the box is moved along the sun by its own height times the
                    // stretch, so tiles behind the view can still cast shadows into it.
                    cast.Encapsulate(new Bounds(tile.bounds.center + shadowReach * tile.bounds.size.y, tile.bounds.size));
                    if (!GeometryUtility.TestPlanesAABB(planes, cast)) continue;
                }
                var renderParams = new RenderParams(material)
                {
                    worldBounds = tile.bounds, camera = camera, layer = gameObject.layer, receiveShadows = true,
                };
                for (int li = 0; li < layers.Length; li++)
                {
                    var layer = layers[li];
                    float far = layer.always ? 1e6f : look.groundCoverDrawDistance * layer.distanceScale;
                    // full stays at least 1 m short of far, so Keep never divides a zero range.
                    float full = layer.always ? 999999f
                        : Mathf.Min(look.groundCoverFullDensityDistance * layer.distanceScale, far - 1f);
                    // Each layer has its own far limit, inside the tile reach.
                    if (distance >= far) continue;
                    float keep = Keep(distance, full, far);
                    float shadowRange = layer.always ? shadowDistance : look.groundCoverShadowDistance;
                    renderParams.shadowCastingMode = layer.castShadows && distance < shadowRange
                        ? ShadowCastingMode.On : ShadowCastingMode.Off;
                    // One property block per layer, created lazily and reused every frame.
                    if (layerProps == null) layerProps = new MaterialPropertyBlock[layers.Length];
                    if (layerProps[li] == null) layerProps[li] = new MaterialPropertyBlock();
                    // The vector holds full, far, 1 and the shadow range, with 0 when the layer
                    // casts no shadows.
                    layerProps[li].SetVector(CoverDistanceId, new Vector4(full, far, 1f,
                        layer.castShadows ? (layer.always ? 1e6f : shadowRange) : 0f));
                    renderParams.matProps = layerProps[li];
                    // Recorded with the same full, far and keep values used for drawing, so the
                    // pop check agrees with what was submitted.
                    RecordPopTile(t, li, full, far, keep);
                    for (int v = 0; v < layer.variants.Length; v++)
                    {
                        var block = tile.instances[li][v];
                        // Arrays are rank-sorted, so thinning with distance keeps a prefix.
                        int count = Mathf.CeilToInt(block.Length * keep);
                        for (int start = 0; start < count; start += MaxPerDraw)
                        {
                            Graphics.RenderMeshInstanced(renderParams, layer.variants[v], 0, block,
                                                         Mathf.Min(MaxPerDraw, count - start), start);
                            calls++;
                        }
                        drawn += count;
                    }
                }
            }
            LastDrawCalls = calls;
            LastDrawnInstances = drawn;
            EndPopFrame(camera);
        }

        /// Share of a tile's instances kept at a distance: all inside `full`, thinning towards `far`.
        static float Keep(float distance, float full, float far)
        {
            if (distance <= full) return 1f;
            // Halfway between full and far keeps 0.5^1.5 ≈ 35%, and nothing at far.
            return Mathf.Pow(1f - Mathf.InverseLerp(full, far, distance), 1.5f);
        }

        void OnDestroy()
        {
            void Release(UnityEngine.Object resource)
            {
                if (resource == null) return;
                // Destroy is deferred and works only in play mode. In the editor the resources are
                // released at once.
                if (Application.isPlaying) Destroy(resource);
                else DestroyImmediate(resource);
            }

            if (active == this)
            {
                active = null;
                // Only the active cover clears the tint rect, so a newer cover's tint survives the
                // destruction of an older one.
                Shader.SetGlobalVector("_CinderCoverRect", Vector4.zero);
            }
            Release(tint);
            Release(trample);
            // The trample rect is cleared whichever cover is active.
            Shader.SetGlobalVector("_CinderTrampleRect", Vector4.zero);
            foreach (var mesh in owned) Release(mesh);
            Release(material);
        }

        // ------------------ layers ----------------------------------------------

        Layer[] BuildLayers(RealismLook look)
        {
            // Every generated mesh is recorded so that OnDestroy can release it.
            Mesh Own(Mesh m) { owned.Add(m); return m; }

            // Two drier, greyer shades of the tuft colour.
            Color tuftRange_a = Color.Lerp(look.tuftColor, new Color(0.42f, 0.38f, 0.27f), 0.55f);
            Color tuftRange_b = Color.Lerp(look.tuftColor, new Color(0.46f, 0.43f, 0.37f), 0.85f);

            return new[]
            {
                // Pebbles and hand-sized stones: the same class, more of them.
                new Layer
                {
                    name = "pebbles", stone = true, castShadows = true,
                    variants = new[] { Own(Stone(1, look.pebbleColor)), Own(Stone(2, look.pebbleColor * 1.12f)),
                                       Own(Stone(3, look.screeColor)) },
                    perSquareMetre = 0.6f, clumpScale = 9f, size = new Vector2(0.08f, 0.32f),
                    distanceScale = 0.6f,
                    // Across the whole surface, fewer where it is wet. Steep slopes cap it.
                    habitat = (s, w, h) => (0.25f + 0.75f * Smooth(0.2f, 0.6f, s))
                                         * (1f - 0.7f * w) * (1f - Smooth(1.2f, 1.6f, s)),
                },
                // Scree reads differently: bigger, and only where the ash is steep.
                new Layer
                {
                    name = "scree", stone = true, castShadows = true,
                    variants = new[] { Own(Stone(4, look.screeColor)), Own(Stone(5, look.screeColor * 1.15f)) },
                    perSquareMetre = 0.07f, clumpScale = 22f, size = new Vector2(0.3f, 0.95f),
                    distanceScale = 1f,
                    habitat = (s, w, h) => Smooth(0.45f, 0.9f, s) * (1f - Smooth(1.4f, 1.9f, s))
                                         * (1f - 0.5f * w),
                },
                new Layer
                {
                    name = "tufts", castShadows = true,
                    variants = new[] { Own(Tuft(6, 14, 0.45f, look.tuftColor)),
                                       Own(Tuft(7, 12, 0.4f, tuftRange_a)),
                                       Own(Tuft(10, 10, 0.36f, tuftRange_b)),
                                       Own(Tuft(11, 7, 0.85f, tuftRange_a)) },
                    weights = new[] { 0.42f, 0.3f, 0.18f, 0.1f },
                    perSquareMetre = 4.6f, clumpScale = 18f, size = new Vector2(0.8f, 1.9f),
                    distanceScale = 0.9f,
                    heightRange = new Vector2(0.55f, 1.9f),
                    clump = new Vector2(0.12f, 0.55f),
                    // Common everywhere, more so on wet and hollow ground; steep slopes stay bare.
                    habitat = (s, w, h) => Mathf.Clamp01(Smooth(0.15f, 0.6f, w) * 0.6f
                                           + h * 0.4f + 0.55f)
                                         * (1f - Smooth(0.55f, 1f, s)),
                },
                // Low cushions read smaller and more rounded than tussocks.
                new Layer
                {
                    name = "cushions", castShadows = true,
                    variants = new[] { Own(Tuft(8, 26, 0.16f, look.cushionColor)),
                                       Own(Tuft(9, 20, 0.2f, look.cushionColor * 1.08f)) },
                    perSquareMetre = 0.3f, clumpScale = 28f, size = new Vector2(0.8f, 2f),
                    distanceScale = 1f,
                    heightRange = new Vector2(0.6f, 1.4f),
                    // Gentle slopes only, favouring hollows and wet ground.
                    habitat = (s, w, h) => Smooth(0.08f, 0.3f, s) * (1f - Smooth(0.65f, 0.95f, s))
                                           * (GrowBand + 0.65f * Mathf.Max(h, w * 0.6f)),
                },
                // Sparse trees on gentle, wet or hollow ground, kept apart from the keep-clear path.
                new Layer
                {
                    name = "trees", castShadows = true, upright = true,
                    always = look.treesAlwaysDrawn,
                    variants = new[] { Own(Eucalypt(12, look.barkColor, look.canopyColor, 0.1f)),
                                       Own(Eucalypt(13, look.barkColor, look.canopyColor * 0.92f, 0.2f)),
                                       Own(Eucalypt(15, look.barkColor * 0.95f, look.canopyColor * 1.05f, 0.3f)),
                                       Own(DeadEucalypt(14, look.deadwoodColor)) },
                    weights = new[] { 0.3f, 0.25f, 0.2f, 0.25f },
                    perSquareMetre = 0.0026f, clumpScale = 110f,
                    size = new Vector2(18f, 34f), distanceScale = look.treesAlwaysDrawn ? 12f : 2.5f,
                    heightRange = new Vector2(0.9f, 1.15f), clump = new Vector2(0.3f, 0.68f),
                    clearance = 6f,
                    habitat = (s, w, h) => Mathf.Clamp01(Smooth(0.1f, 0.55f, w) + h * 0.5f + 0.15f)
                                         * (1f - Smooth(0.18f, 0.42f, s)),
                },
            };
        }

        sealed class Layer
        {
            public string name;
            public Mesh[] variants;
            public float perSquareMetre;
            public float clumpScale;
            public Vector2 size;
            public float distanceScale;
            public bool stone;
            public bool upright;
            public bool castShadows;
            public bool always;
            public float[] weights;
            public float clearance;
            public Func<float, float, float, float> habitat;
            /// <summary>
            /// Default height factor range for layers that do not set one.
            /// </summary>
            public Vector2 heightRange = new Vector2(0.75f, 1.2f);
            /// <summary>
            /// Default clump thresholds.
            /// </summary>
            public Vector2 clump = new Vector2(0.32f, 0.68f);
        }

        sealed class Tile
        {
            public Bounds bounds;
            public Matrix4x4[][][] instances; // [layer][variant][instance]
        }

        // ------------------ meshes ----------------------------------------------

        /// A stone from a subdivided icosahedron, pushed out by random noise and flattened, so no
        /// two are alike and none stands up like a needle.
        static Mesh Stone(int seed, Color color)
        {
            // Seeded, so a given seed always gives the same stone.
            var rng = new System.Random(5501 + seed * 131);
            float R() => (float)rng.NextDouble();
            float phi = (1f + Mathf.Sqrt(5f)) / 2f;
            var basis = new List<Vector3>
            {
                new Vector3(-1, phi, 0), new Vector3(1, phi, 0), new Vector3(-1, -phi, 0), new Vector3(1, -phi, 0),
                new Vector3(0, -1, phi), new Vector3(0, 1, phi), new Vector3(0, -1, -phi), new Vector3(0, 1, -phi),
                new Vector3(phi, 0, -1), new Vector3(phi, 0, 1), new Vector3(-phi, 0, -1), new Vector3(-phi, 0, 1),
            };
            int[] faces =
            {
                0, 11, 5, 0, 5, 1, 0, 1, 7, 0, 7, 10, 0, 10, 11, 1, 5, 9, 5, 11, 4, 11, 10, 2,
                10, 7, 6, 7, 1, 8, 3, 9, 4, 3, 4, 2, 3, 2, 6, 3, 6, 8, 3, 8, 9, 4, 9, 5, 2, 4, 11, 6, 2, 10,
                8, 6, 7, 9, 8, 1,
            };
            // One level of subdivision: twelve points is too angular and shows the construction.
            var midpoints = new Dictionary<long, int>();
            int Mid(int a, int b)
            {
                // The key is ordered, so edges ab and ba share one midpoint and the surface stays
                // closed.
                long key = ((long)Mathf.Min(a, b) << 32) | (uint)Mathf.Max(a, b);
                if (midpoints.TryGetValue(key, out int found)) return found;
                basis.Add((basis[a] + basis[b]) * 0.5f);
                midpoints.Add(key, basis.Count - 1);
                return basis.Count - 1;
            }
            var subdivided = new List<int>();
            for (int i = 0; i < faces.Length; i += 3)
            {
                int a = faces[i], b = faces[i + 1], c = faces[i + 2];
                int ab = Mid(a, b), bc = Mid(b, c), ca = Mid(c, a);
                // Each face splits into four, so 20 faces become 80.
                subdivided.AddRange(new[] { a, ab, ca, b, bc, ab, c, ca, bc, ab, bc, ca });
            }
            // Irregular: every point pushed differently and then flattened.
            var stretch = new Vector3(Mathf.Lerp(0.8f, 1.25f, R()), Mathf.Lerp(0.45f, 0.7f, R()),
                                      Mathf.Lerp(0.75f, 1.15f, R()));
            for (int i = 0; i < basis.Count; i++)
            {
                // Floor the underside: pull anything below the sink line most of the way back up,
                // so no lump pokes out below the ground.
                Vector3 p = basis[i].normalized * Mathf.Lerp(0.82f, 1.12f, R());
                p = Vector3.Scale(p, stretch) * 0.5f;
                // Points below −0.12 are pulled back up, leaving 15% of their depth past the line.
                if (p.y < -0.12f) p.y = -0.12f - (p.y + 0.12f) * 0.15f;
                basis[i] = p;
            }
            var vertices = new List<Vector3>();
            var colors = new List<Color>();
            var triangles = new List<int>();
            for (int i = 0; i < subdivided.Count; i += 3)
            {
                // Each face gets its own shade, as river rock does - a face, not a vertex, is the
                // shading unit, so this is nearly free and reads as weathering rather than noise.
                float shade = Mathf.Lerp(0.82f, 1.12f, R());
                for (int k = 0; k < 3; k++)
                {
                    Vector3 p = basis[subdivided[i + k]];
                    vertices.Add(p);
                    // Darker towards the base, up to the GrowBand height.
                    Color c = color * shade * Mathf.Lerp(0.7f, 1.05f, Mathf.InverseLerp(-0.12f, GrowBand, p.y));
                    // All generated vertex colours have alpha 0, in tufts and boughs too.
                    c.a = 0f;
                    colors.Add(c);
                    triangles.Add(vertices.Count - 1);
                }
            }
            var mesh = new Mesh { name = "Ground cover stone " + seed };
            mesh.SetVertices(vertices);
            mesh.SetColors(colors);
            mesh.SetTriangles(triangles, 0);
            // Placeholder sway: a stone does not move, but the shader reads UV streams 0 and 1.
            mesh.SetUVs(0, new Vector2[vertices.Count]);
            mesh.SetUVs(1, new Vector4[vertices.Count]);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// A grass tuft: tapered blades spread around a golden-angle spiral, bowing outwards.
        static Mesh Tuft(int seed, int blades, float height, Color color)
        {
            var rng = new System.Random(7703 + seed * 389);
            float R() => (float)rng.NextDouble();
            var vertices = new List<Vector3>();
            var colors = new List<Color>();
            var sway = new List<Vector2>();
            var leaf = new List<Vector4>();
            var triangles = new List<int>();
            float golden = R();

            for (int blade = 0; blade < blades; blade++)
            {
                // Golden-angle placement spreads the blades with even gaps; a random heading can
                // pile two together and leave a bald patch.
                float heading = blade * 2.39996f + R() * 0.6f;
                var outward = new Vector3(Mathf.Cos(heading), 0f, Mathf.Sin(heading));
                var across = Vector3.Cross(Vector3.up, outward);

                // Blade roots lie within 0.18 of the centre.
                var start = outward * R() * 0.18f;
                float length = height * Mathf.Lerp(0.6f, 1.15f, R());
                float lean = Mathf.Lerp(0.25f, 0.8f, R());
                // Narrow blades; short tufts get wider ones.
                float width = Mathf.Lerp(0.018f, 0.032f, R()) * (height < 0.25f ? 1.8f : 1f);
                // Per-blade brightness variation.
                float brown = R();
                for (int s = 0; s <= 4; s++)
                {
                    float t = s / 4f;
                    // The blade bows further out the higher it gets.
                    float bow = lean * length * t * t;
                    var center = start + outward * bow + Vector3.up * length * t;
                    // Tapered towards the tip.
                    float half = width * (1f - t * 0.85f);
                    int root = vertices.Count;
                    vertices.Add(center - across * half);
                    vertices.Add(center + across * half);
                    for (int side = 0; side < 2; side++)
                    {
                        Color shade = Color.Lerp(color * 0.55f, color * 1.2f, t)
                                      * Mathf.Lerp(0.9f, 1.1f, brown);
                        shade.a = 0f;
                        colors.Add(shade);
                        // The sway weight grows as t²: 0 at the root and 0.16 at the tip. The
                        // random y value is shared by the whole tuft.
                        sway.Add(new Vector2(t * t * 0.16f, golden));
                        // (side, height, leaf flag, variation) - even verts are one side of the blade.
                        leaf.Add(new Vector4(side, t, 1f, brown * 0.6f));
                    }
                    // Two triangles join this ring pair to the pair below.
                    if (s > 0)
                    {
                        triangles.Add(root - 2);
                        triangles.Add(root - 1);
                        triangles.Add(root);
                        triangles.Add(root - 1);
                        triangles.Add(root + 1);
                        triangles.Add(root);
                    }
                }
            }
            var mesh = new Mesh { name = "Ground cover tuft " + seed };
            mesh.SetVertices(vertices);
            mesh.SetColors(colors);
            mesh.SetTriangles(triangles, 0);
            mesh.SetUVs(0, sway);
            mesh.SetUVs(1, leaf);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            var bounds = mesh.bounds;
            // Expanded by 0.3 so that swaying tips are not culled at the mesh bounds.
            bounds.Expand(0.3f);
            mesh.bounds = bounds;
            return mesh;
        }

        /// A eucalypt: a two-part trunk, four or five boughs around the circle with jittered
        /// angles and lengths, two or three twigs per bough, and needle sprays on the twigs,
        /// thinned by `sparse`.
        static Mesh Eucalypt(int seed, Color bark, Color leaves, float sparse)
        {
            var rng = new System.Random(6217 + seed * 811);
            float R() => (float)rng.NextDouble();
            var m = new Builder(seed);
            Color heart = Color.Lerp(bark, new Color(0.3f, 0.27f, 0.24f), 0.7f);
            var lean = new Vector3(R() - 0.5f, 0f, R() - 0.5f) * 0.08f;
            float height = Mathf.Lerp(0.38f, 0.5f, R());
            // Two trunk segments. The fork is the start of the second one.
            var fork = m.Bough(Vector3.zero, Vector3.up * height * 0.3f + lean * 0.3f,
                               0.038f, 0.031f, heart, Color.Lerp(heart, bark, 0.5f), 0f, 0f);
            var second = m.Bough(fork, Vector3.up * height + lean,
                                 0.031f, 0.022f, Color.Lerp(heart, bark, 0.5f), bark, 0f, 0.3f * R() - 0.15f);
            int boughs = 4 + (int)(R() * 2f);
            float rotation = R() * 6.283f;
            for (int i = 0; i < boughs; i++)
            {
                // Boughs are spread evenly around the circle, each jittered by up to ±0.3 rad.
                float angle = rotation + i * 6.283f / boughs + (R() - 0.5f) * 0.6f;
                float reach = Mathf.Lerp(0.55f, 1f, R());
                var outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                // reach is the angle in radians from vertical: 0.55–1 rad tilts the bough 31–57°.
                var direction = (outward * Mathf.Sin(reach) + Vector3.up * Mathf.Cos(reach)).normalized;
                var tip = m.Bough(second, second + direction * Mathf.Lerp(0.25f, GrowBand, R()),
                                  0.017f, 0.009f, bark, bark * 1.04f, 0.015f, R() - 0.5f);
                int twigs = 2 + (int)(R() * 2f);
                for (int t = 0; t < twigs; t++)
                {
                    var spread = (Quaternion.AngleAxis(Mathf.Lerp(-55f, 55f, (t + R() * 0.6f) / twigs),
                                                      Vector3.up) * (outward + Vector3.up * Mathf.Lerp(0.2f, 0.6f, R())))
                                 .normalized;
                    var up = m.Bough(tip, tip + spread * Mathf.Lerp(0.13f, 0.2f, R()),
                                     0.008f, 0.004f, bark * 1.04f, bark * 1.08f, 0.03f, R() - 0.5f);
                    // sparse is the chance that a foliage whorl is skipped.
                    if (R() >= sparse) Foliage(m, rng, Vector3.Lerp(tip, up, 0.55f) + Vector3.up * 0.02f, leaves);
                    for (int side = 0; side < 2; side++)
                    {
                        var twig = (Quaternion.AngleAxis((side == 0 ? -1 : 1) * Mathf.Lerp(20f, 50f, R()), Vector3.up)
                                    * (spread + Vector3.up * 0.15f)).normalized;
                        var end = m.Bough(up, up + twig * Mathf.Lerp(0.07f, 0.12f, R()),
                                          0.004f, 0.0015f, bark * 1.08f, bark * 1.1f, 0.05f, 0f);
                        if (R() >= sparse) Foliage(m, rng, end, leaves);
                    }
                }
            }
            return m.Finish("Ground cover eucalypt " + seed);
        }

        /// A whorl of needle sprays around one point, radiating out and down.
        static void Foliage(Builder m, System.Random rng, Vector3 at, Color leaves)
        {
            float R() => (float)rng.NextDouble();
            int needles = 14 + (int)(R() * 6f);
            var crown = leaves * Mathf.Lerp(0.85f, 1.1f, R());
            for (int i = 0; i < needles; i++)
            {
                float angle = R() * 6.283f;
                var direction = new Vector3(Mathf.Cos(angle), Mathf.Lerp(-0.75f, 0.25f, R()),
                                            Mathf.Sin(angle));
                var offset = new Vector3((R() - 0.5f) * 0.1f, (R() - 0.5f) * 0.035f, (R() - 0.5f) * 0.1f);
                m.Spray(at + offset, direction, Mathf.Lerp(0.045f, 0.075f, R()), 0.019f, 0.6f,
                        crown * Mathf.Lerp(0.88f, 1.08f, R()), 1f);
            }
        }

        /// A dead eucalypt: pale wood, broken limbs and no foliage at all.
        static Mesh DeadEucalypt(int seed, Color wood)
        {
            var rng = new System.Random(3307 + seed * 421);
            float R() => (float)rng.NextDouble();
            var m = new Builder(seed);
            var lean = new Vector3(R() - 0.5f, 0f, R() - 0.5f) * 0.14f;
            float height = Mathf.Lerp(0.45f, 0.6f, R());
            var fork = m.Bough(Vector3.zero, Vector3.up * height + lean,
                               0.03f, 0.018f, wood * 0.8f, wood, 0f, 0.3f * R() - 0.15f);
            int broken = 2 + (int)(R() * 3f);
            for (int i = 0; i < broken; i++)
            {
                // Broken off part-way up: the stub is the point, not the branch it once was.
                float angle = R() * 6.283f;
                float reach = Mathf.Lerp(GrowBand, 0.85f, R());
                var outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                var direction = (outward * Mathf.Sin(reach) + Vector3.up * Mathf.Cos(reach)).normalized;
                bool snag = R() < 0.4f; // some limbs gone entirely, leaving one stub
                var tip = m.Bough(fork, fork + direction * Mathf.Lerp(0.24f, 0.34f, R())
                                       * (snag ? 0.45f : 1f),
                                  0.015f, snag ? 0.011f : 0.006f, wood, wood * 1.05f, 0f, R() - 0.5f);
                if (snag) continue;
                var up = (direction + new Vector3(R() - 0.5f, 0.2f, R() - 0.5f)).normalized;
                m.Bough(tip, tip + up * Mathf.Lerp(0.08f, 0.16f, R()),
                        0.006f, 0.002f, wood, wood * 1.08f, 0f, R() - 0.5f);
            }
            return m.Finish("Ground cover dead eucalypt " + seed);
        }

        /// Accumulates tube (bough) and spray geometry into one mesh.
        sealed class Builder
        {
            readonly int noise;
            /// <summary>
            /// The seed offsets the bark noise, so each tree's pattern differs.
            /// </summary>
            public Builder(int seed = 0) { noise = seed * 7919; }
            readonly List<Vector3> vertices = new List<Vector3>();
            readonly List<Color> colors = new List<Color>();
            readonly List<Vector2> sway = new List<Vector2>();
            readonly List<Vector4> leaf = new List<Vector4>();
            readonly List<int> indices = new List<int>();

            void Add(Vector3 p, Color c, float weight, Vector4 l)
            {
                // Alpha 0 is kept for every vertex, as elsewhere.
                c.a = 0f;
                vertices.Add(p); colors.Add(c); sway.Add(new Vector2(weight, 0.37f)); leaf.Add(l);
            }

            public Vector3 Bough(Vector3 from, Vector3 to, float r0, float r1, Color c0, Color c1,
                                 float swayWeight, float bend)
            {
                const int corners = 7, segments = 4;
                var along = to - from;
                float length = along.magnitude;
                var forward = along / Mathf.Max(length, 1e-5f);
                var down = forward;
                // Falls back to the right axis when the bough is near vertical, so the cross
                // product is never degenerate.
                var side = Vector3.Cross(down, Mathf.Abs(down.y) < 0.95f ? Vector3.up : Vector3.right).normalized;
                var side2 = Vector3.Cross(forward, side);
                int first = vertices.Count;
                for (int s = 0; s <= segments; s++)
                {
                    float t = s / (float)segments;
                    float radius = Mathf.Lerp(r0, r1, t);
                    var center = from + along * t + side * (bend * length * Mathf.Sin(t * Mathf.PI) * 0.12f);
                    // corners + 1 vertices per ring: the last one repeats the first to close the
                    // seam.
                    for (int c = 0; c <= corners; c++)
                    {
                        float a = c * 6.283f / corners;
                        var offset = (side * Mathf.Cos(a) + side2 * Mathf.Sin(a)) * radius;
                        // Per-vertex brightness noise; the hue stays the bark's own.
                        float bark = AshTerrainGenerator.UniformHash01(noise + first,
                                                                       s * 31 + c * 7);
                        Add(center + offset, Color.Lerp(c0, c1, t) * Mathf.Lerp(0.82f, 1.12f, bark),
                            swayWeight * t, Vector4.zero);
                    }
                }
                for (int s = 0; s < segments; s++)
                    for (int c = 0; c < corners; c++)
                    {
                        int i = first + s * (corners + 1) + c;
                        // One quad per face; each ring repeats its first corner to close the seam.
                        indices.Add(i); indices.Add(i + corners + 1); indices.Add(i + 1);
                        indices.Add(i + 1); indices.Add(i + corners + 1); indices.Add(i + corners + 2);
                    }
                // Returns the end point so calls can chain bough onto bough.
                return to;
            }

            public void Spray(Vector3 root, Vector3 direction, float length, float width, float droop, Color color, float swayAt, bool leaf = true)
            {
                direction.Normalize();
                var across = Vector3.Cross(Vector3.up, direction);
                // Near-vertical sprays fall back to the right axis.
                if (across.sqrMagnitude < 1e-4f) across = Vector3.right;
                across.Normalize();
                var flat = Vector3.Cross(direction, across).normalized;
                // Two crossed planes: from any heading one of them shows the whisk's width.
                foreach (var plane in new[] { across, flat })
                {
                    int first = vertices.Count;
                    for (int s = 0; s <= 3; s++)
                    {
                        float t = s / 3f;
                        var center = root + direction * length * t + Vector3.down * droop * length * t * t;
                        float half = width * (1f - t * 0.7f);
                        var tint = Color.Lerp(color * 0.7f, color * 1.1f, t);
                        // swayAt sets a base sway for the whole spray, and t adds more towards the
                        // tip.
                        float weight = swayAt * swayAt * 0.05f + t * 0.03f;
                        Add(center - plane * half, tint, weight, new Vector4(0, t, leaf ? 1 : 0, t * 0.5f));
                        Add(center + plane * half, tint, weight, new Vector4(1, t, leaf ? 1 : 0, t * 0.5f));
                        if (s == 0) continue;
                        int i = first + s * 2;
                        indices.Add(i - 2); indices.Add(i - 1); indices.Add(i);
                        indices.Add(i - 1); indices.Add(i + 1); indices.Add(i);
                    }
                }
            }

            public Mesh Finish(string name)
            {
                var mesh = new Mesh { name = name };
                mesh.SetVertices(vertices);
                mesh.SetColors(colors);
                mesh.SetTriangles(indices, 0);
                mesh.SetUVs(0, sway);
                mesh.SetUVs(1, leaf);
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                var bounds = mesh.bounds;
                // A smaller margin than the tuft's 0.3.
                bounds.Expand(0.1f);
                mesh.bounds = bounds;
                return mesh;
            }
        }
    }
}
