/*
 * Scatters copies of a rule's meshes over a rectangle of terrain, and placement is repeatable for
 * the same rule, area and terrain because every random choice comes from a seeded hash. Populate
 * walks a jittered grid and drops cells by patch noise, density, the exclude test, ash depth and
 * slope. It groups the remaining instances into square world chunks. Instanced, collider-less
 * rules keep shuffled per-variant matrix arrays per chunk, which Draw renders from the pipeline's
 * per-camera callback with a distance fade. Other rules merge each chunk into one owned mesh with
 * a renderer and an LOD cull, and OnDestroy removes the callback and frees those meshes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cinder
{
    /// <summary>
    /// Deterministic optional layer over the baked terrain: conditional scatter by slope + ash depth, combined
    /// into <see cref="Chunk"/> batches that are culled by distance.
    /// </summary>
    public sealed class ScatterLayer : MonoBehaviour
    {
        /// <summary>One scatter type's placement rule.</summary>
        public sealed class Rule
        {
            public string name = "Scatter";
            public Mesh[] variants;            // instance variants (>=1)
            public Material material;
            /// <summary>
            /// Example: a 100 m wide area with 6 m spacing gives 17 columns, with one candidate per
            /// cell, jittered within that cell.
            /// </summary>
            public float spacing = 6f;         // base jitter-grid spacing, m
            /// <summary>
            /// Compared against the rise over run of the ash surface, not an angle: 0.6 means 0.6 m
            /// of rise per metre.
            /// </summary>
            public float maxSlope = 0.6f;      // slope band, terrain-normal-derived
            public float minSlope = 0f;
            /// <summary>
            /// Inclusive band for terrain.SampleAshDepth at the candidate point.
            /// </summary>
            public float minAsh = -1f;
            public float maxAsh = 1e6f;
            /// <summary>
            /// The threshold gets a per-cell offset of up to ±0.04, so patch edges are ragged.
            /// </summary>
            public float patchThreshold = 0f;  // >0: patchy cover - patch-noise voids below this
            public float patchScale = 60f;     //   patch wavelength, m
            /// <summary>
            /// x and y are the low and high ends of the scale, which is interpolated per instance
            /// by a hash.
            /// </summary>
            public Vector2 scale = Vector2.one;   // uniform scale range per instance
            /// <summary>
            /// Example: 0.25 gives a vertical stretch between 0.75 and 1.25.
            /// </summary>
            public float heightJitter = 0.25f;    // y-stretch jitter 1-j..1+j
            /// <summary>
            /// Random tilt about the local x axis, up to this many degrees either way, applied
            /// after ground alignment.
            /// </summary>
            public float maxTilt = 6f;            // degrees
            public float alignToGround = 0f;      // 0 = upright, 1 = normal-aligned
            public float sink = 0.05f;            // sunk by up to sink·scale (buries base silhouette)
            public bool castShadows;
            public bool collide;
            /// <summary>Extra exclusion predicate (world x,z -> skip) so the caller can keep fish off pool edges etc.</summary>
            public Func<Vector2, bool> exclude;
            /// <summary>Multiplier 0..1 over (x,z) — clustering field etc.</summary>
            public Func<Vector2, float> density;
            /// <summary>Chunk render distance, m (0 = no culling, always drawn).</summary>
            public float cullDistance = 250f;
            /// <summary>
            /// Chunk keys use floor division, so with the default 64, x = -10 falls in chunk -1 and
            /// x = 63.9 in chunk 0.
            /// </summary>
            public int chunkSize = 64;         // world chunk size, m
            /// <summary>Batched GPU-instanced draw (<c>Graphics.RenderMeshInstanced</c>) with a frustum test:
            /// the combined chunk meshes cost their full vertex+shadow load even off-camera.
            /// Instanced collider-less rules take this path; colliders keep the combined meshes.</summary>
            public bool instanced = true;
            /// <summary>
            /// The same seed and inputs give the same layout. The shuffle uses this seed offset by
            /// 991.
            /// </summary>
            public int seed = 1;               // varying integer seed
        }

        /// <summary>
        /// Merged chunk meshes created in Populate and destroyed by this layer in OnDestroy.
        /// </summary>
        readonly List<Mesh> _owned = new List<Mesh>();
        /// <summary>
        /// Chunks for the instanced path only. The list stays empty on the merged-mesh path.
        /// </summary>
        readonly List<Chunk> _chunks = new List<Chunk>();
        /// <summary>
        /// Reused for each camera's frustum planes in Draw.
        /// </summary>
        readonly Plane[] _planes = new Plane[6];
        /// <summary>
        /// Records whether Draw is subscribed, so OnDestroy unsubscribes only when needed.
        /// </summary>
        bool _drawing;

        public int Placed { get; private set; }   // instances placed (sample-count sanity)

        /// <summary>
        /// Read by Draw for the material, meshes and distances.
        /// </summary>
        public Rule Source { get; private set; }

        /// <summary>
        /// Source is assigned before Populate because the instanced path subscribes Draw, which
        /// reads it.
        /// </summary>
        public static ScatterLayer Build(Transform parent, ITerrain terrain, Rect area, Rule rule)
        {
            var go = new GameObject(rule.name);
            go.transform.SetParent(parent, false);
            var layer = go.AddComponent<ScatterLayer>();
            layer.Source = rule;
            layer.Populate(terrain, area, rule);
            return layer;
        }

        /// <summary>
        /// Every random choice goes through this hash, keyed by seed and index, and this is what
        /// makes placement repeatable.
        /// </summary>
        static float Hash(int seed, int i) => AshTerrainGenerator.UniformHash01(seed, i);

        /// <summary>
        /// Hash indices per cell are i*7 plus 0 to 6 for x and z jitter, patch offset, density,
        /// scale, height and tilt. Yaw uses i*11 and the variant uses i*13.
        /// </summary>
        void Populate(ITerrain terrain, Rect area, Rule rule)
        {
            // Without meshes or a material, nothing is placed and Placed stays 0.
            if (rule.variants == null || rule.variants.Length == 0 || rule.material == null) return;
            // Chunk key -> instances.
            var byChunk = new Dictionary<Vector2Int, List<CombineInstance>>();
            // Kept in step with byChunk, holding one variant index per CombineInstance at the same
            // position, for the instanced path.
            var variantByChunk = new Dictionary<Vector2Int, List<int>>();

            // Ceiling rounding covers the whole area. With jitter, the last column can land up to
            // one spacing past the edge, for example just under 102 m into a 100 m area at 6 m
            // spacing.
            int cols = Mathf.CeilToInt(area.width / rule.spacing);
            int rows = Mathf.CeilToInt(area.height / rule.spacing);

            for (int row = 0; row < rows; row++)
            for (int col = 0; col < cols; col++)
            {
                int i = row * cols + col;
                float jx = (col + Hash(rule.seed, i * 7 + 0)) * rule.spacing;
                float jz = (row + Hash(rule.seed, i * 7 + 1)) * rule.spacing;
                float x = area.xMin + jx, z = area.yMin + jz;

                // A cell is skipped when the fractal noise at patch scale falls below the jittered
                // threshold.
                if (rule.patchThreshold > 0f
                    && ValueNoise.Fbm(x / rule.patchScale, z / rule.patchScale, rule.seed) < rule.patchThreshold + (Hash(rule.seed, i * 7 + 2) - 0.5f) * 0.08f)
                    continue; // patch void
                // A cell survives only when its hash is at or below the density at that point, so
                // lower density leaves fewer instances.
                if (rule.density != null && Hash(rule.seed, i * 7 + 3) > rule.density(new Vector2(x, z)))
                    continue; // clustering / thinning
                if (rule.exclude != null && rule.exclude(new Vector2(x, z))) continue;

                float ash = terrain.SampleAshDepth(x, z);
                if (ash < rule.minAsh || ash > rule.maxAsh) continue;

                // Local slope from central differences of the surface (±1.5 m step).
                float dx = (terrain.SampleAshSurface(x + 1.5f, z) - terrain.SampleAshSurface(x - 1.5f, z)) / 3f;
                float dz = (terrain.SampleAshSurface(x, z + 1.5f) - terrain.SampleAshSurface(x, z - 1.5f)) / 3f;
                // Gradient magnitude. Example: a surface rising 0.9 m across the 3 m x span and
                // flat in z gives dx 0.3 and a slope of 0.3.
                float slope = Mathf.Sqrt(dx * dx + dz * dz);
                if (slope < rule.minSlope || slope > rule.maxSlope) continue;

                float scale = Mathf.Lerp(rule.scale.x, rule.scale.y, Hash(rule.seed, i * 7 + 4));
                float heightScale = 1f + (Hash(rule.seed, i * 7 + 5) - 0.5f) * 2f * rule.heightJitter;
                // (-dx, 1, -dz) is the upward normal of the height field, and alignToGround blends
                // from straight up towards it.
                var normal = Vector3.Slerp(Vector3.up, new Vector3(-dx, 1f, -dz).normalized, rule.alignToGround);
                // Ground alignment is applied first, then a tilt about x and a full random yaw
                // about y.
                var rot = Quaternion.FromToRotation(Vector3.up, normal)
                    * Quaternion.Euler((Hash(rule.seed, i * 7 + 6) - 0.5f) * 2f * rule.maxTilt, Hash(rule.seed, i * 11) * 360f, 0f);

                // Example: sink 0.05 at scale 2 lowers the base 0.1 m below the surface.
                var pos = new Vector3(x, terrain.SampleAshSurface(x, z) - rule.sink * scale, z);
                var key = new Vector2Int(Mathf.FloorToInt(x / rule.chunkSize), Mathf.FloorToInt(z / rule.chunkSize));
                if (!byChunk.TryGetValue(key, out var list))
                {
                    list = new List<CombineInstance>();
                    byChunk.Add(key, list);
                    variantByChunk.Add(key, new List<int>());
                }
                // Min keeps the index in range if the hash times the variant count reaches the
                // count.
                int variant = Mathf.Min(rule.variants.Length - 1, (int)(Hash(rule.seed, i * 13) * rule.variants.Length));
                list.Add(new CombineInstance
                {
                    mesh = rule.variants[variant],
                    transform = Matrix4x4.TRS(pos, rot, new Vector3(scale, scale * heightScale, scale))
                });
                variantByChunk[key].Add(variant);
                Placed++;
            }

            // A colliding rule always takes the merged path, even when instanced is set, because
            // BasaltCollision is given a merged mesh.
            if (rule.instanced && !rule.collide)
            {
                // RenderMeshInstanced needs instancing enabled on the material.
                rule.material.enableInstancing = true;
                foreach (var kv in byChunk)
                {
                    var variants = variantByChunk[kv.Key];
                    var matrices = new List<Matrix4x4>[rule.variants.Length];
                    var first = kv.Value[0].transform;
                    // The bounds start at the first instance's translation and grow around each
                    // instance.
                    var bounds = new Bounds(first.GetColumn(3), Vector3.zero);
                    for (int i = 0; i < kv.Value.Count; i++)
                    {
                        var m = kv.Value[i].transform;
                        int v = variants[i];
                        (matrices[v] ??= new List<Matrix4x4>()).Add(m);
                        var mb = rule.variants[v].bounds;
                        // A cube whose side is the mesh bounds' diagonal times the scale vector's
                        // length, centred on the transformed centre, encloses the instance under
                        // any rotation.
                        float maxScale = m.lossyScale.magnitude;
                        bounds.Encapsulate(new Bounds(m.MultiplyPoint3x4(mb.center), Vector3.one * mb.size.magnitude * maxScale));
                    }
                    var chunk = new Chunk { bounds = bounds, byVariant = new Matrix4x4[matrices.Length][] };
                    for (int v = 0; v < matrices.Length; v++)
                    {
                        if (matrices[v] == null) continue;
                        var arr = matrices[v].ToArray();
                        // Fisher-Yates mixes the order so a cull truncation keeps an area-uniform field (prefix property).
                        for (int i = arr.Length - 1; i > 0; i--) { int j = (int)(Hash(rule.seed + 991, i + v * 7919 + kv.Key.x * 131 + kv.Key.y * 17) * (i + 1)); (arr[i], arr[j]) = (arr[j], arr[i]); }
                        chunk.byVariant[v] = arr;
                    }
                    _chunks.Add(chunk);
                }
                // Draw runs for every camera the pipeline renders, from now until OnDestroy.
                RenderPipelineManager.beginCameraRendering += Draw;
                _drawing = true;
                Debug.Log($"[Scatter] {rule.name}: {Placed} placed in {byChunk.Count} instanced chunks");
                return;
            }

            // Tangent of half the main camera's vertical field of view, or of 30° when there is no
            // main camera. It turns cullDistance into an LOD screen height.
            float f = Mathf.Tan(0.5f * Mathf.Deg2Rad * (Camera.main != null ? Camera.main.fieldOfView : 60f));
            foreach (var kv in byChunk)
            {
                // 32-bit indices let a merged chunk exceed 65535 vertices.
                var combined = new Mesh { name = rule.name + " " + kv.Key, indexFormat = IndexFormat.UInt32 };
                // All instances merge into one submesh, drawn with the rule's single material.
                combined.CombineMeshes(kv.Value.ToArray(), mergeSubMeshes: true, useMatrices: true);
                combined.RecalculateBounds();
                _owned.Add(combined);

                var go = new GameObject(combined.name);
                go.transform.SetParent(transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = combined;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = rule.material;
                mr.shadowCastingMode = rule.castShadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
                if (rule.collide) BasaltCollision.Attach(go, combined);
                if (rule.cullDistance > 0f)
                {
                    var lod = go.AddComponent<LODGroup>();
                    float h = Mathf.Max(combined.bounds.size.x, combined.bounds.size.y, combined.bounds.size.z);
                    // Screen height below which the single LOD is culled. Example: a 64 m chunk
                    // with a 250 m cull and a 60° field of view gives 64 / (500 × 0.577) ≈ 0.22,
                    // clamped to 0.0005..0.99.
                    lod.SetLODs(new[] { new LOD(Mathf.Clamp(h / (2f * rule.cullDistance * f), 0.0005f, 0.99f), new[] { mr }) });
                    // Sets the size the LOD group measures, matching the h used in the threshold.
                    lod.size = h;
                }
            }
            Debug.Log($"[Scatter] {rule.name}: {Placed} placed in {byChunk.Count} chunks");
        }

        /// <summary>
        /// Called by the render pipeline for each camera. It draws every chunk within cull distance
        /// and inside the frustum, with an instance count that fades with distance.
        /// </summary>
        void Draw(ScriptableRenderContext context, Camera camera)
        {
            // this == null catches a destroyed component whose handler is still subscribed.
            if (this == null || !isActiveAndEnabled) return;
            if (camera.cameraType == CameraType.SceneView) return;   // edit-view cameras are skipped
            if (camera.cameraType == CameraType.Preview) return;     // ...and so is every asset thumbnail
            var rule = Source;
            var cameraPos = camera.transform.position;
            GeometryUtility.CalculateFrustumPlanes(camera, _planes);
            float cull = rule.cullDistance > 0f ? rule.cullDistance : float.PositiveInfinity;
            var rp = new RenderParams(rule.material)
            {
                camera = camera, layer = gameObject.layer,
                receiveShadows = true,
                shadowCastingMode = rule.castShadows ? ShadowCastingMode.On : ShadowCastingMode.Off
            };
            foreach (var c in _chunks)
            {
                // SqrDistance is zero inside the bounds, so the chunk holding the camera is at
                // distance 0.
                float dist = Mathf.Sqrt(c.bounds.SqrDistance(cameraPos));
                if (dist > cull) continue;
                if (!GeometryUtility.TestPlanesAABB(_planes, c.bounds)) continue;
                // CPU distance fade: full to 60% of range, then a prefix of the pre-shuffled list — so density
                // reaches zero AT the cull radius and no whole chunk pops in.
                float keep = float.IsInfinity(cull) ? 1f
                    : 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(cull * 0.6f, cull, dist));
                // rp is reused across chunks, so its world bounds are set again for each chunk.
                rp.worldBounds = c.bounds;
                for (int v = 0; v < c.byVariant.Length; v++)
                {
                    var m = c.byVariant[v];
                    if (m == null) continue;
                    // Example with a 250 m cull: keep is 1 up to 150 m, 0.5 at 200 m and 0 at 250
                    // m. At 0.5 with 101 matrices, the ceiling gives the first 51 of the shuffled
                    // array.
                    int count = Mathf.CeilToInt(m.Length * keep);
                    // Only submesh 0 of each variant is drawn.
                    if (count > 0) Graphics.RenderMeshInstanced(rp, rule.variants[v], 0, m, count);
                }
            }
        }

        /// <summary>
        /// The handler is removed first so Draw no longer runs for this layer. DestroyImmediate is
        /// used outside play mode, where Destroy is not allowed.
        /// </summary>
        void OnDestroy()
        {
            if (_drawing) { RenderPipelineManager.beginCameraRendering -= Draw; _drawing = false; }
            foreach (var m in _owned)
                if (m != null)
                {
                    if (Application.isPlaying) Destroy(m);
                    else DestroyImmediate(m);
                }
        }

        /// <summary>
        /// One chunk on the instanced path: its enclosing bounds and, per variant index, the
        /// shuffled matrices, or null when that variant has no instances here.
        /// </summary>
        sealed class Chunk { public Bounds bounds; public Matrix4x4[][] byVariant; }
    }
}
