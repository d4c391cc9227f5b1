/*
 * Keeps a square ring of 16 m chunks around the camera and fills them a few vertices at a time.
 * Tick recenters the ring when the camera's chunk or the radius changes, then spends a vertex
 * budget on the nearest unfinished chunk. When that chunk's last vertex is sampled, Publish turns
 * its arrays into a mesh and a hidden renderer. SetVisible then shows or hides every published
 * chunk at the end of each Tick. CreateMesh is separate: it drops an existing mesh onto the rock
 * surface using the same rule for which triangles to keep.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cinder
{
    /// <summary>
    /// Chunked rock floor streamed around the camera. Each chunk samples the
    /// terrain's rock height and ash depth vertex by vertex, within a per-Tick
    /// budget. Once a chunk is fully sampled, its mesh is built from the
    /// triangles that touch ash-covered vertices only. Chunks are rendered
    /// while the viewer is submerged and stay hidden otherwise.
    /// </summary>
    public sealed class BedrockFloorView : MonoBehaviour
    {
        public bool ShowFloor = true;
        public Material FloorMaterial;
        [Range(1, 8)]
        [Tooltip("16m chunks around the camera; rebuild applies changes.")]
        public int RadiusInChunks = 5;
        [Range(32, 1024)]
        [Tooltip("Maximum vertices sampled per Tick, including while above ash.")]
        public int VerticesPerFrame = 768;

        /// <summary>
        /// Quads per chunk edge; Side is one more because a 16-quad row needs 17 vertices, so each
        /// chunk holds 17 × 17 = 289 vertices.
        /// </summary>
        public const int ChunkSize = 16;
        const int Side = ChunkSize + 1;

        ITerrain _terrain;
        readonly Dictionary<Vector2Int, Chunk> _chunks = new Dictionary<Vector2Int, Chunk>();
        readonly List<Vector2Int> _departed = new List<Vector2Int>();
        /// <summary>
        /// The chunk currently being sampled; it is kept across Ticks until finished, even if a
        /// closer chunk appears.
        /// </summary>
        Chunk _building;
        Vector2Int _center;
        /// <summary>
        /// False until the first recenter and again after Rebuild, so the next Tick repopulates the
        /// ring.
        /// </summary>
        bool _hasCenter;
        int _radius;

        /// <summary>Vertices sampled this Tick; capped by VerticesPerFrame.</summary>
        public int LastSampledVertices { get; private set; }
        public int ResidentChunks => _chunks.Count;
        /// <summary>
        /// Counts chunks whose mesh is not yet built, including ones not yet started.
        /// </summary>
        public int PendingChunks
        {
            get
            {
                var pending = 0;
                foreach (var chunk in _chunks.Values) if (chunk.Mesh == null) pending++;
                return pending;
            }
        }
        public int ResidentTriangles
        {
            get
            {
                var triangles = 0;
                // Index count of submesh 0 divided by three, so a chunk that kept every cell
                // reports 16 × 16 × 2 = 512 triangles.
                foreach (var chunk in _chunks.Values) if (chunk.Mesh != null) triangles += (int)chunk.Mesh.GetIndexCount(0) / 3;
                return triangles;
            }
        }

        sealed class Chunk
        {
            public Vector2Int Cell;
            public GameObject Object;
            public MeshRenderer Renderer;
            public Mesh Mesh;
            /// <summary>
            /// Sampling state. It exists only between the first NextChunk pick and Publish, which
            /// nulls these arrays and clears Heights.
            /// </summary>
            public Vector3[] Vertices;       // local, Y world
            public Vector3[] Normals;
            public Vector2[] UV;             // x = world height
            public bool[] Buried;
            /// <summary>
            /// Index of the next vertex to sample, in the range 0 to 289; reaching 289 means the
            /// chunk is complete.
            /// </summary>
            public int Next;
            /// <summary>
            /// Per-chunk cache of rock heights by integer world coordinate, so neighbouring
            /// vertices share samples for their normals.
            /// </summary>
            public readonly Dictionary<Vector2Int, float> Heights = new Dictionary<Vector2Int, float>();
        }

        public static BedrockFloorView Attach(Transform parent, ITerrain terrain)
        {
            var go = new GameObject("BedrockFloor");
            go.transform.SetParent(parent, false);
            var view = go.AddComponent<BedrockFloorView>();
            view._terrain = terrain;
            // Resources.Load returns null for a missing asset, and Tick then keeps the floor
            // hidden.
            view.FloorMaterial = Resources.Load<Material>("Materials/BasaltRockMat");
            return view;
        }

        public void Tick(bool submerged) { Tick(submerged, transform.position); }
        public void Tick(bool submerged, Vector3 cameraPosition)
        {
            LastSampledVertices = 0;
            if (_terrain == null) return;
            // Chunk objects are placed in world coordinates under this transform, so it is pinned
            // to identity every Tick.
            transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            transform.localScale = Vector3.one;
            if (!ShowFloor || FloorMaterial == null) { SetVisible(false); return; }

            // FloorToInt rounds toward negative infinity, so camera x = -5 gives chunk -1, not 0.
            var center = new Vector2Int(Mathf.FloorToInt(cameraPosition.x / ChunkSize),
                                        Mathf.FloorToInt(cameraPosition.z / ChunkSize));
            var radius = Mathf.Clamp(RadiusInChunks, 1, 8);
            if (!_hasCenter || center != _center || radius != _radius)
                UpdateResidency(center, radius);

            var budget = Mathf.Clamp(VerticesPerFrame, 32, 1024);
            // The budget is shared across chunks: after one chunk is published, the loop starts
            // the next in the same Tick and stops early only when none are pending.
            while (LastSampledVertices < budget)
            {
                if (_building == null) _building = NextChunk(cameraPosition);
                if (_building == null) break;
                SampleVertex(_building);
                LastSampledVertices++;
                if (_building.Next == Side * Side)
                {
                    Publish(_building);
                    _building = null;
                }
            }
            // Runs after sampling so a chunk published this Tick takes the current submerged state
            // at once.
            SetVisible(submerged);
        }

        void UpdateResidency(Vector2Int center, int radius)
        {
            _center = center;
            _radius = radius;
            _hasCenter = true;
            _departed.Clear();
            // A chunk leaves when it is more than radius chunks away on either axis, so the ring
            // is square.
            foreach (var pair in _chunks)
                if (Mathf.Abs(pair.Key.x - center.x) > radius || Mathf.Abs(pair.Key.y - center.y) > radius)
                    _departed.Add(pair.Key);
            foreach (var cell in _departed)
            {
                var chunk = _chunks[cell];
                // If the half-sampled chunk is evicted, it is dropped so NextChunk does not resume
                // on a released chunk.
                if (ReferenceEquals(_building, chunk)) _building = null;
                Release(chunk);
                _chunks.Remove(cell);
            }

            var bounds = _terrain.WorldBounds;
            for (var cz = center.y - radius; cz <= center.y + radius; cz++)
                for (var cx = center.x - radius; cx <= center.x + radius; cx++)
                {
                    var cell = new Vector2Int(cx, cz);
                    // Only cells lying wholly inside the terrain bounds are added, so the ring can
                    // hold fewer than (2r+1)² chunks near edges; a radius of 5 allows at most 121.
                    if (!_chunks.ContainsKey(cell) && cx * ChunkSize >= bounds.min.x && (cx + 1) * ChunkSize <= bounds.max.x &&
                        cz * ChunkSize >= bounds.min.z && (cz + 1) * ChunkSize <= bounds.max.z)
                        _chunks.Add(cell, new Chunk { Cell = cell });
                }
        }

        Chunk NextChunk(Vector3 at)
        {
            Chunk best = null;
            var bestDistance = float.PositiveInfinity;
            foreach (var chunk in _chunks.Values)
            {
                if (chunk.Mesh != null) continue;
                // Distance is measured from the chunk's center to the camera in XZ and squared,
                // which ranks chunks the same way; on a tie the first chunk found wins.
                var origin = new Vector2((chunk.Cell.x + 0.5f) * ChunkSize, (chunk.Cell.y + 0.5f) * ChunkSize);
                var distance = (origin - new Vector2(at.x, at.z)).sqrMagnitude;
                if (distance < bestDistance) { best = chunk; bestDistance = distance; }
            }
            // Arrays are allocated once per chunk, on the first pick.
            if (best != null && best.Vertices == null)
            {
                best.Vertices = new Vector3[Side * Side];
                best.Normals = new Vector3[Side * Side];
                best.UV = new Vector2[Side * Side];
                best.Buried = new bool[Side * Side];
            }
            return best;
        }

        float Height(Chunk c, int x, int z)
        {
            var key = new Vector2Int(x, z);
            // Coordinates one step outside the chunk are also cached here, because the normal
            // needs them.
            if (!c.Heights.TryGetValue(key, out var height)) { height = _terrain.SampleRockHeight(x, z); c.Heights.Add(key, height); }
            return height;
        }

        void SampleVertex(Chunk c)
        {
            var index = c.Next++;
            // Row-major order: index 20 gives lx = 20 % 17 = 3 and lz = 20 / 17 = 1.
            var lx = index % Side;
            var lz = index / Side;
            var x = c.Cell.x * ChunkSize + lx;
            var z = c.Cell.y * ChunkSize + lz;
            var y = Height(c, x, z);
            // X and Z are local to the chunk origin set in Publish, while Y is already the world
            // height.
            c.Vertices[index] = new Vector3(lx, y, lz);
            c.UV[index] = new Vector2(y, 0f);
            // A vertex counts as buried when ash depth there exceeds 0.001.
            c.Buried[index] = _terrain.SampleAshDepth(x, z) > 0.001f;
            var dHdX = Height(c, x + 1, z) - Height(c, x - 1, z);
            var dHdZ = Height(c, x, z + 1) - Height(c, x, z - 1);
            // Central differences span two units, so the 2 in Y matches that spacing; a slope of 1
            // along X gives dHdX = 2 and a normal of about (-0.707, 0.707, 0).
            c.Normals[index] = new Vector3(-dHdX, 2f, -dHdZ).normalized;
        }

        void Publish(Chunk c)
        {
            var triangles = new List<int>(ChunkSize * ChunkSize * 6);
            for (var z = 0; z < ChunkSize; z++)
                for (var x = 0; x < ChunkSize; x++)
                {
                    var i00 = z * Side + x;
                    var i10 = i00 + Side;
                    // Each cell is split into two triangles on the diagonal from i10 to i00 + 1,
                    // and each triangle is kept if any of its three corners is buried.
                    var leftEmitted = c.Buried[i00] || c.Buried[i10] || c.Buried[i00 + 1];
                    if (leftEmitted) { triangles.Add(i00); triangles.Add(i10); triangles.Add(i00 + 1); }
                    if (c.Buried[i00 + 1] || c.Buried[i10] || c.Buried[i10 + 1])
                    { triangles.Add(i00 + 1); triangles.Add(i10); triangles.Add(i10 + 1); }
                }
            c.Mesh = new Mesh { name = $"BedrockChunk_{c.Cell.x}_{c.Cell.y}" };
            c.Mesh.vertices = c.Vertices;
            c.Mesh.normals = c.Normals;
            c.Mesh.uv = c.UV;
            c.Mesh.SetTriangles(triangles, 0);
            c.Mesh.RecalculateBounds();
            c.Object = new GameObject(c.Mesh.name);
            c.Object.transform.SetParent(transform, false);
            c.Object.transform.position = new Vector3(c.Cell.x * ChunkSize, 0f, c.Cell.y * ChunkSize);
            c.Object.AddComponent<MeshFilter>().sharedMesh = c.Mesh;
            c.Renderer = c.Object.AddComponent<MeshRenderer>();
            c.Renderer.sharedMaterial = FloorMaterial;
            c.Renderer.shadowCastingMode = ShadowCastingMode.Off;
            c.Renderer.receiveShadows = true;
            // Starts disabled; SetVisible decides visibility in the same Tick.
            c.Renderer.enabled = false;
            // Only the Mesh is kept after publishing, so sampling memory is freed.
            c.Vertices = null; c.Normals = null; c.UV = null; c.Buried = null; c.Heights.Clear();
        }

        void SetVisible(bool visible)
        {
            // Chunks not yet published have no renderer and are skipped.
            foreach (var c in _chunks.Values) if (c.Renderer != null)
            {
                // Late material changes must reach the renderers before visibility
                // changes, including while this ring is resident but hidden.
                c.Renderer.sharedMaterial = FloorMaterial;
                c.Renderer.enabled = visible;
            }
        }
        static void Release(Chunk c)
        {
            if (c.Renderer != null) c.Renderer.enabled = false;
            // Destroy is deferred and intended for play mode; in the editor outside play mode,
            // DestroyImmediate is needed.
            if (Application.isPlaying)
            {
                if (c.Mesh != null) Destroy(c.Mesh);
                if (c.Object != null) Destroy(c.Object);
            }
            else
            {
                if (c.Mesh != null) DestroyImmediate(c.Mesh);
                if (c.Object != null) DestroyImmediate(c.Object);
            }
        }

        [ContextMenu("Rebuild Bedrock Floor")]
        public void Rebuild()
        {
            // Releases every chunk and resets the sampling state; the next Tick with a camera
            // rebuilds the ring from scratch.
            foreach (var chunk in _chunks.Values) Release(chunk);
            _chunks.Clear();
            _building = null;
            _hasCenter = false;
        }

        void OnDisable() => SetVisible(false);
        void OnDestroy() => Rebuild();

        /// <summary>
        /// Moves each vertex of the source mesh vertically onto the rock height beneath it, in
        /// world space, then returns it to the source's local space.
        /// </summary>
        internal static Mesh CreateMesh(Mesh source, Transform sourceTransform, ITerrain terrain)
        {
            var vertices = source.vertices;
            var uv = new Vector2[vertices.Length];
            var buried = new bool[vertices.Length];
            for (var i = 0; i < vertices.Length; i++)
            {
                var world = sourceTransform.TransformPoint(vertices[i]);
                var delivered = world.y;
                world.y = terrain.SampleRockHeight(world.x, world.z);
                // Buried means the vertex originally sat more than 0.001 above the rock, which is
                // the same threshold the chunks use for ash depth.
                buried[i] = delivered - world.y > 0.001f;
                vertices[i] = sourceTransform.InverseTransformPoint(world);
                uv[i] = new Vector2(world.y, 0f);
            }

            // The source's index format is copied so meshes with more than 65535 vertices still
            // index correctly.
            var mesh = new Mesh { name = "BedrockFloor", indexFormat = source.indexFormat };
            mesh.vertices = vertices;
            var sourceTriangles = source.triangles;
            var collapsedTriangles = new List<int>(sourceTriangles.Length);
            for (var i = 0; i < sourceTriangles.Length; i += 3)
            {
                var a = sourceTriangles[i];
                var b = sourceTriangles[i + 1];
                var c = sourceTriangles[i + 2];
                // Same rule as Publish: a triangle is kept if any one of its corners is buried,
                // and unused vertices stay in the vertex array.
                if (buried[a] || buried[b] || buried[c])
                {
                    collapsedTriangles.Add(a);
                    collapsedTriangles.Add(b);
                    collapsedTriangles.Add(c);
                }
            }
            mesh.SetTriangles(collapsedTriangles, 0);
            mesh.uv = uv;
            // Normals are recomputed from the kept triangles rather than sampled from height
            // differences as the chunks do.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
