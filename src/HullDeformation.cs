/*
 * Dents and tears a renderer's mesh at runtime. The first hit swaps the shared mesh for a private,
 * subdivided copy. Each impact then pushes vertices away from their rest positions and adds to
 * per-vertex damage. Single impacts come in through Strike, which finds the nearest triangle point
 * under a hierarchy, applies a smoothstep-falloff dent and recalculates all normals. Dragged body
 * contacts come in through StrikeBody, which uses a spatial hash of rest vertices, counts only the
 * rise over each contact episode's peak dose, and reshades just the affected triangles. Triangles
 * whose three vertices all reach the break damage are removed and grouped into fragment meshes for
 * SmashDebris; for body contacts this tear waits for EndContact, EndAllContacts or a rate-limited
 * exit flush.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cinder
{
    /// <summary>Local panel crush: a runtime mesh instance whose vertices are dented by impacts and contacts.</summary>
    public sealed class HullDeformation : MonoBehaviour
    {
        /// <summary>
        /// Per contact episode, the highest weighted dose each vertex has received so far; each
        /// array is sized to the prepared vertex count and is dropped by EndContact or
        /// EndAllContacts.
        /// </summary>
        private readonly Dictionary<long, float[]> _contactDose = new();
        /// <summary>
        /// Vertices whose normals and tangents are being rebuilt in the current
        /// UpdateContactSurface pass, each listed once.
        /// </summary>
        private readonly List<int> _shadeVertices = new();
        /// <summary>
        /// Vertices changed in the current body step; FinishDamage reuses the list for vertices of
        /// broken triangles before a flush reshade.
        /// </summary>
        private readonly List<int> _touched = new();
        /// <summary>
        /// Spatial hash from local-space cell to the indices of the rest vertices inside it, built
        /// once in Prepare with cells one world radius wide.
        /// </summary>
        private readonly Dictionary<Vector3Int, List<int>> _vertexCells = new();
        /// <summary>
        /// Cumulative milliseconds spent in Prepare, in body weighting, and in uploading and
        /// reshading; shared by all instances and only ever added to here.
        /// </summary>
        public static double PrepareMs, WeightMs, FinishMs;
        private Mesh _mesh;
        /// <summary>
        /// Undeformed vertex positions of the prepared mesh; a dent is always stored as the offset
        /// of _vertices from these.
        /// </summary>
        private Vector3[] _rest;
        /// <summary>
        /// Accumulated damage per vertex across all impacts; it is never reduced, so a vertex past
        /// the break damage stays past it.
        /// </summary>
        private float[] _damage;
        /// <summary>
        /// _pendingTear is set when a body step lifts any vertex across the break damage;
        /// _contactOutward records whether any step since the last flush came with an exit
        /// direction.
        /// </summary>
        private bool _pendingTear, _contactOutward;
        /// <summary>
        /// Earliest Time.time at which StrikeBody may flush a tear again during an exit contact;
        /// each such flush moves it 0.12 s ahead.
        /// </summary>
        private float _nextExitTear;
        private ITerrain _contactTerrain;
        private Vector3 _contactDirection;
        /// <summary>
        /// _stepPush holds, per vertex, the push direction of the strongest patch seen in the
        /// current step.
        /// </summary>
        private Vector3[] _vertices, _stepPush;
        private Vector3[] _restNormals, _surfaceNormals;
        private Vector3[] _normalSums;
        private Vector3[] _tangentSums;
        private Vector3[] _bitangentSums;
        private Vector4[] _surfaceTangents;
        private Vector2[] _uv;
        private int[] _surfaceTriangles;
        private bool[] _moved, _shadeDirty;
        /// <summary>
        /// Strongest weight per vertex within one ApplyBody call; nonzero only for vertices in
        /// _touched, and reset to zero as each is consumed.
        /// </summary>
        private float[] _stepDose;
        private Vector3 _cellSize;
        /// <summary>
        /// Smallest and largest occupied cell, used to clip each patch's cell range so empty space
        /// is not iterated.
        /// </summary>
        private Vector3Int _cellMin, _cellMax;

        public int DentedVertices { get; private set; }
        public int BrokenTriangles { get; private set; }
        /// <summary>
        /// World position of the latest impact or damaged vertex, reused as the debris origin when
        /// a deferred tear flushes.
        /// </summary>
        public Vector3 LastContact { get; private set; }

        /// <summary>
        /// Returns false when no enabled renderer under root has a readable mesh; otherwise it
        /// dents the one holding the nearest surface point. A near-zero direction becomes the
        /// vector from that point to the renderer's bounds center, and if that is also near zero,
        /// straight down.
        /// </summary>
        public static bool Strike(Transform root, Vector3 query, Vector3 direction, float damage, ITerrain terrain)
        {
            MeshRenderer best = null;
            var closest = query;
            var bestDistSq = float.PositiveInfinity;
            // Renderers whose bounds are already farther than the best triangle found so far are
            // skipped, so the triangle scan runs only where it could win.
            foreach (var rend in root.GetComponentsInChildren<MeshRenderer>())
            {
                var m = rend.GetComponent<MeshFilter>();
                if (!rend.enabled || m == null || m.sharedMesh == null || !m.sharedMesh.isReadable
                    || (rend.bounds.ClosestPoint(query) - query).sqrMagnitude > bestDistSq) continue;

                Mesh mesh = m.sharedMesh;
                var v = mesh.vertices;
                var t = mesh.triangles;
                // Each triangle is tested in world space, so rotation and nonuniform scale of
                // every renderer are honoured.
                for (var i = 0; i < t.Length; i += 3)
                {
                    Vector3 a = rend.transform.TransformPoint(v[t[i]]);
                    Vector3 b = rend.transform.TransformPoint(v[t[i + 1]]);
                    Vector3 c = rend.transform.TransformPoint(v[t[i + 2]]);
                    var p = Closest(query, a, b, c);
                    float d = (p - query).sqrMagnitude;
                    if (d < bestDistSq) { bestDistSq = d; best = rend; closest = p; }
                }
            }
            if (best == null) return false;
            var deformation = best.GetComponent<HullDeformation>();
            // The component is added on demand, so any renderer with a readable mesh can be dented
            // without setup.
            if (deformation == null) deformation = best.gameObject.AddComponent<HullDeformation>();
            if (direction.sqrMagnitude < .001f) direction = best.bounds.center - closest;
            if (direction.sqrMagnitude < .001f) direction = Vector3.down;
            deformation.Apply(closest, direction.normalized, damage, terrain);
            return true;
        }

        /// <summary>Forget every contact's dose and flush any pending tear.</summary>
        public void EndAllContacts()
        { _contactDose.Clear(); FlushTear(); }

        /// <summary>Close the episode's contact-local dose; a pending tear flushes once no contact remains.</summary>
        public void EndContact(long episode)
        {
            _contactDose.Remove(episode);
            if (_contactDose.Count == 0) FlushTear();
        }

        private void FlushTear()
        {
            // Nothing is torn before the first Prepare or when no body step has crossed the break
            // damage.
            if (!_pendingTear || _mesh == null) return;
            _pendingTear = false;
            // Flush mode keeps the incrementally maintained DentedVertices count and reshades only
            // around removed triangles instead of recalculating the whole mesh.
            FinishDamage(_vertices, LastContact, _contactDirection, _contactTerrain, true, _contactOutward);
            _contactOutward = false;
        }

        /// <summary>Damage every deformable panel touched by one dragged wyrm segment. Each contact instance owns dose for the current overlap only.</summary>
        public static void StrikeBody(Transform root, IReadOnlyList<WyrmContactPatch> patches,
            long episode, float damage, ITerrain terrain,
            Vector3 exitDirection = default, Vector3 exitOrigin = default)
        {
            // Zero patches or non-positive damage leave every mesh untouched, including the
            // one-time Prepare.
            if (patches.Count == 0 || damage <= 0f) return;
            foreach (var r in root.GetComponentsInChildren<MeshRenderer>())
            {
                var filter = r.GetComponent<MeshFilter>();
                if (!r.enabled || filter == null || filter.sharedMesh == null || !filter.sharedMesh.isReadable) continue;
                bool touches = false;
                float minimumRadius = float.PositiveInfinity;
                foreach (var patch in patches)
                {
                    Vector3 center = (patch.a + patch.b) * .5f;
                    // A patch reaches a renderer when the renderer's bounds come within the
                    // capsule radius plus half the segment length plus 0.08 of the segment
                    // midpoint, a sphere that encloses the whole capsule.
                    float reach = patch.radius + (patch.b - patch.a).magnitude * .5f + .08f;
                    if ((r.bounds.ClosestPoint(center) - center).sqrMagnitude <= reach * reach) { touches = true; minimumRadius = Mathf.Min(minimumRadius, patch.radius); }
                }
                if (!touches) continue;
                var deformation = r.GetComponent<HullDeformation>();
                if (deformation == null) deformation = r.gameObject.AddComponent<HullDeformation>();
                var stopwatch = Stopwatch.StartNew();
                // The smallest touching radius, floored at 0.4, sets subdivision and cell size,
                // but only on the first call; later calls keep the grid already built.
                deformation.Prepare(Mathf.Max(.4f, minimumRadius));
                PrepareMs += stopwatch.Elapsed.TotalMilliseconds;
                deformation.ApplyBody(patches, episode, damage, terrain, exitDirection, exitOrigin);
                // During an exit contact a pending tear is flushed at once instead of waiting for
                // EndContact, at most once per 0.12 s per panel.
                if (exitDirection.sqrMagnitude > 0f && Time.time >= deformation._nextExitTear && deformation._pendingTear)
                { deformation.FlushTear(); deformation._nextExitTear = Time.time + .12f; }
            }
        }

        /// <summary>
        /// Maps a local-space point to its hash cell; negative coordinates floor downward, so cell
        /// -1 covers the range from minus one cell size up to zero.
        /// </summary>
        private Vector3Int Cell(Vector3 p) => new(Mathf.FloorToInt(p.x / _cellSize.x), Mathf.FloorToInt(p.y / _cellSize.y), Mathf.FloorToInt(p.z / _cellSize.z));

        private void ApplyBody(IReadOnlyList<WyrmContactPatch> patches, long episode, float damage, ITerrain terrain,
            Vector3 exitDirection, Vector3 exitOrigin)
        {
            ManeuverConfig tuning = ManeuverConfig.ActiveOrDefaults();
            // A new episode starts with zero dose on every vertex, so its first step applies its
            // full weight.
            if (!_contactDose.TryGetValue(episode, out var contactDose)) _contactDose[episode] = contactDose = new float[_rest.Length];
            var weighting = Stopwatch.StartNew();
            Matrix4x4 toWorld = transform.localToWorldMatrix, fromWorld = transform.worldToLocalMatrix;
            _touched.Clear();
            for (int p = 0; p < patches.Count; p++)
            {
                var patch = patches[p];
                var patchBounds = patch.bounds;
                // The patch's world bounds become local bounds by transforming all eight corners,
                // which stays conservative under rotation and scale.
                Bounds localBounds = new(fromWorld.MultiplyPoint3x4(patchBounds.center), Vector3.zero);
                for (int corner = 0; corner < 8; corner++)
                    localBounds.Encapsulate(fromWorld.MultiplyPoint3x4(patchBounds.center + Vector3.Scale(patchBounds.extents,
                        new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1))));
                // Cells are clamped to the mesh's occupied range, so a huge patch costs no more
                // than the mesh's own grid.
                Vector3Int minimum = Vector3Int.Max(Cell(localBounds.min), _cellMin), maximum = Vector3Int.Min(Cell(localBounds.max), _cellMax);
                for (int x = minimum.x; x <= maximum.x; x++) for (int y = minimum.y; y <= maximum.y; y++) for (int z = minimum.z; z <= maximum.z; z++)
                {
                    if (!_vertexCells.TryGetValue(new Vector3Int(x, y, z), out var sourceVertices)) continue;
                    for (int slot = 0; slot < sourceVertices.Count; slot++)
                    {
                        int index = sourceVertices[slot];
                        // Weights are evaluated at rest positions, so a vertex's weight does not
                        // shift as it is pushed in.
                        Vector3 worldVertex = toWorld.MultiplyPoint3x4(_rest[index]);
                        bool throughEntry = exitDirection.sqrMagnitude > 0f;
                        // For exit contacts, only vertices whose world-space rest normal has a dot
                        // product of at least 0.55 with the exit direction, and that lie at least
                        // 0.75 beyond exitOrigin along it, are affected.
                        if (throughEntry && (Vector3.Dot(fromWorld.transpose.MultiplyVector(_restNormals[index]).normalized, exitDirection) < .55f ||
                            Vector3.Dot(worldVertex - exitOrigin, exitDirection) < .75f)) continue;
                        if (throughEntry)
                        {
                            Vector3 axis = patch.b - patch.a;
                            float along = axis.sqrMagnitude > .000001f ? Mathf.Clamp01(Vector3.Dot(worldVertex - patch.a, axis) / axis.sqrMagnitude) : 0f;
                            // Exit damage is further limited to a slab around the closest point on
                            // the patch segment: the offset along the exit direction must stay
                            // within radius over hullExitRadiusScale plus 0.08.
                            if (Mathf.Abs(Vector3.Dot(worldVertex - Vector3.Lerp(patch.a, patch.b, along), exitDirection)) > patch.radius / tuning.hullExitRadiusScale + .08f) continue;
                        }
                        float weight = patch.Weight(worldVertex) * damage;
                        // Only weights above both this episode's earlier peak and this step's best
                        // so far count, so overlapping patches take the maximum and an unchanged
                        // contact adds nothing.
                        if (weight <= contactDose[index] + .0001f || weight <= _stepDose[index]) continue;
                        // A zero step dose marks the vertex's first hit this step, which keeps
                        // _touched free of duplicates.
                        if (_stepDose[index] == 0f) _touched.Add(index);
                        _stepDose[index] = weight;
                        _stepPush[index] = throughEntry ? exitDirection : -patch.normal;
                        LastContact = worldVertex;
                    }
                }
            }
            var push = Vector3.down;
            foreach (int vertex in _touched)
            {
                // Only the rise over the episode's peak becomes damage. Example: peak 0.3 and step
                // weight 0.5 give delta 0.2 and a new peak of 0.5; a later step weight of 0.4 was
                // already skipped above.
                float delta = _stepDose[vertex] - contactDose[vertex];
                contactDose[vertex] = _stepDose[vertex];
                _stepDose[vertex] = 0f;
                // Crossing the break damage only flags the tear here; triangles are removed later
                // in FlushTear.
                if (_damage[vertex] < tuning.hullLocalBreakDamage && _damage[vertex] + delta >= tuning.hullLocalBreakDamage) _pendingTear = true;
                _damage[vertex] += delta; push = _stepPush[vertex];
                bool wasDented = (_vertices[vertex] - _rest[vertex]).sqrMagnitude > .000001f;
                // The existing world-space offset grows along the push by hullDentDepth times
                // delta over the break damage. Example: a delta of half the break damage adds half
                // a dent depth along a unit push.
                Vector3 target = toWorld.MultiplyVector(_vertices[vertex] - _rest[vertex]) + push * (tuning.hullDentDepth * delta / tuning.hullLocalBreakDamage);
                // The total offset is capped at 2.5 dent depths in world space before converting
                // back to local space.
                _vertices[vertex] = _rest[vertex] + fromWorld.MultiplyVector(Vector3.ClampMagnitude(target, tuning.hullDentDepth * 2.5f));
                bool isDented = (_vertices[vertex] - _rest[vertex]).sqrMagnitude > .000001f;
                // DentedVertices is kept incrementally here, unlike the full recount FinishDamage
                // does for single impacts.
                if (isDented != wasDented) DentedVertices += isDented ? 1 : -1;
            }
            WeightMs += weighting.Elapsed.TotalMilliseconds;
            // With no vertex changed, the mesh is neither uploaded nor reshaded.
            if (_touched.Count == 0) return;
            weighting.Restart(); _mesh.vertices = _vertices;
            // The push of the last processed vertex becomes the tear direction for the next flush;
            // the outward flag stays set until that flush clears it.
            _contactTerrain = terrain; _contactDirection = push; _contactOutward |= exitDirection.sqrMagnitude > 0f;
            UpdateContactSurface();
            FinishMs += weighting.Elapsed.TotalMilliseconds;
        }

        private void UpdateContactSurface()
        {
            // _moved flags the changed vertices for the triangle scan and is cleared at the end so
            // the next call starts clean.
            foreach (int vertex in _touched) _moved[vertex] = true;
            _shadeVertices.Clear();
            for (int i = 0; i < _surfaceTriangles.Length; i += 3)
            {
                int a = _surfaceTriangles[i], b = _surfaceTriangles[i + 1], c = _surfaceTriangles[i + 2];
                // Any triangle touching a moved vertex dirties all three corners, so the reshaded
                // set is the moved vertices plus their one-ring neighbours.
                if (_moved[a] || _moved[b] || _moved[c]) { Shade(a); Shade(b); Shade(c); }
            }
            // Tangents are rebuilt only when both tangents and UVs exist for every vertex.
            bool hasTangents = _surfaceTangents.Length == _vertices.Length && _uv.Length == _vertices.Length;
            for (int i = 0; i < _surfaceTriangles.Length; i += 3)
            {
                int a = _surfaceTriangles[i], b = _surfaceTriangles[i + 1], c = _surfaceTriangles[i + 2];
                // A triangle contributes when any corner is dirty; Accumulate adds it only to
                // dirty corners, which therefore receive sums from every adjacent triangle.
                if (!_shadeDirty[a] && !_shadeDirty[b] && !_shadeDirty[c]) continue;
                Vector3 edgeOne = _vertices[b] - _vertices[a], edgeTwo = _vertices[c] - _vertices[a];
                // The unnormalized cross product weights each face's contribution by its area.
                Vector3 normal = Vector3.Cross(edgeOne, edgeTwo), tangent = Vector3.zero, bitangent = Vector3.zero;
                if (hasTangents)
                {
                    Vector2 deltaOne = _uv[b] - _uv[a], deltaTwo = _uv[c] - _uv[a];
                    float determinant = deltaOne.x * deltaTwo.y - deltaOne.y * deltaTwo.x;
                    // Triangles with degenerate UVs add zero tangent and bitangent instead of
                    // dividing by a near-zero determinant.
                    if (Mathf.Abs(determinant) > 1e-12f)
                    {
                        tangent = (edgeOne * deltaTwo.y - edgeTwo * deltaOne.y) / determinant;
                        bitangent = (edgeTwo * deltaOne.x - edgeOne * deltaTwo.x) / determinant;
                    }
                }
                Accumulate(a, normal, tangent, bitangent); Accumulate(b, normal, tangent, bitangent); Accumulate(c, normal, tangent, bitangent);
            }
            foreach (int vertex in _shadeVertices)
            {
                Vector3 normal = _normalSums[vertex].normalized; _surfaceNormals[vertex] = normal;
                if (hasTangents)
                {
                    // The tangent is made orthogonal to the new normal before normalizing; w
                    // records handedness by comparing cross(normal, tangent) with the accumulated
                    // bitangent.
                    Vector3 tangent = _tangentSums[vertex] - normal * Vector3.Dot(normal, _tangentSums[vertex]);
                    Vector3 tangentUnit = tangent.normalized;
                    _surfaceTangents[vertex] = new Vector4(tangentUnit.x, tangentUnit.y, tangentUnit.z,
                        Vector3.Dot(Vector3.Cross(normal, tangentUnit), _bitangentSums[vertex]) < 0f ? -1 : 1);
                }
                // Clearing flags and sums here keeps the per-vertex scratch arrays at zero for the
                // next pass.
                _shadeDirty[vertex] = false; _normalSums[vertex] = _tangentSums[vertex] = _bitangentSums[vertex] = default;
            }
            foreach (int vertex in _touched) _moved[vertex] = false;
            // Vertices outside the dirty set keep the normals and tangents they already had in the
            // uploaded arrays.
            _mesh.normals = _surfaceNormals; if (hasTangents) _mesh.tangents = _surfaceTangents; _mesh.RecalculateBounds();
        }

        /// <summary>
        /// Adds a vertex to the reshade list once, however many triangles share it.
        /// </summary>
        private void Shade(int i) { if (_shadeDirty[i]) return; _shadeDirty[i] = true; _shadeVertices.Add(i); }
        private void Accumulate(int i, Vector3 n, Vector3 t, Vector3 b)
        { if (!_shadeDirty[i]) return; _normalSums[i] += n; _tangentSums[i] += t; _bitangentSums[i] += b; }

        /// <summary>
        /// Runs once per component: the first radius passed fixes subdivision and hash cell size
        /// for the component's lifetime.
        /// </summary>
        private void Prepare(float radius)
        {
            if (_mesh != null) return;
            // Detach from the shared mesh before subdividing.
            _mesh = Instantiate(GetComponent<MeshFilter>().sharedMesh); _mesh.name += " (impact instance)";
            // Up to four passes, each splitting triangles with an edge longer than 0.7 of the
            // radius. The vertex cap is checked only before a pass, so one pass can exceed 40,000,
            // and passes stop as soon as nothing splits.
            for (int pass = 0; pass < 4 && _mesh.vertexCount < 40_000; pass++)
                if (!Subdivide(radius * .7f)) break;
            // The filter now renders the private copy, so dents never alter the shared mesh.
            GetComponent<MeshFilter>().sharedMesh = _mesh;
            _rest = _mesh.vertices; _vertices = (Vector3[])_rest.Clone(); _damage = new float[_rest.Length]; _stepDose = new float[_rest.Length]; _stepPush = new Vector3[_rest.Length];
            _surfaceNormals = _mesh.normals; _surfaceTangents = _mesh.tangents; _uv = _mesh.uv;
            // When the mesh lacks one normal per vertex, a zeroed array of matching length is used
            // so every per-vertex array has the same length.
            if (_surfaceNormals.Length != _rest.Length) _surfaceNormals = new Vector3[_rest.Length];
            // Rest normals are copied before any reshading, so exit filtering in ApplyBody always
            // tests the undeformed orientation.
            _restNormals = (Vector3[])_surfaceNormals.Clone();
            _normalSums = new Vector3[_rest.Length]; _tangentSums = new Vector3[_rest.Length]; _bitangentSums = new Vector3[_rest.Length];
            _moved = new bool[_rest.Length]; _shadeDirty = new bool[_rest.Length];
            _surfaceTriangles = _mesh.triangles;
            Vector3 scale = transform.lossyScale;
            // Cell size is the world radius expressed in local units per axis. Example: radius 0.5
            // and lossy scale (2, 1, 0.5) give local cells of 0.25, 0.5 and 1.
            _cellSize = new Vector3(radius / Mathf.Max(.0001f, Mathf.Abs(scale.x)), radius / Mathf.Max(.0001f, Mathf.Abs(scale.y)), radius / Mathf.Max(.0001f, Mathf.Abs(scale.z)));
            // The cell range starts at the first vertex's cell, so the mesh needs at least one
            // vertex.
            _cellMin = _cellMax = Cell(_rest[0]);
            for (int vertex = 0; vertex < _rest.Length; vertex++)
            {
                var cell = Cell(_rest[vertex]);
                _cellMin = Vector3Int.Min(_cellMin, cell); _cellMax = Vector3Int.Max(_cellMax, cell);
                if (!_vertexCells.TryGetValue(cell, out var indices)) _vertexCells[cell] = indices = new List<int>();
                indices.Add(vertex);
            }
        }

        /// <summary>
        /// Strength scales both depth and radius: adapt is damage over break damage, clamped to
        /// 0.1–2. Example: damage of twice the break damage gives adapt 2, a dent depth of twice
        /// hullDentDepth, and a radius of hullDentRadius times sqrt(1.5), about 1.22 times.
        /// </summary>
        private void Apply(Vector3 contact, Vector3 direction, float damage, ITerrain terrain)
        {
            ManeuverConfig tuning = ManeuverConfig.ActiveOrDefaults();
            float adapt = Mathf.Clamp(damage / tuning.hullLocalBreakDamage, .1f, 2f);
            float radius = tuning.hullDentRadius * Mathf.Sqrt(Mathf.Clamp(adapt, .5f, 1.5f));
            Prepare(radius);
            LastContact = contact; var vertices = _vertices; float displacement = tuning.hullDentDepth * adapt;
            for (int i = 0; i < vertices.Length; i++)
            {
                // Distance is measured from the current, already dented position, so repeated hits
                // follow the deformed surface.
                float distance = Vector3.Distance(transform.TransformPoint(vertices[i]), contact);
                if (distance >= radius) continue;
                // Smoothstep falloff: t is 1 at the contact and 0 at the radius, with zero slope
                // at both ends. Example: halfway out, t is 0.5, so the vertex gains half the
                // damage and half the displacement.
                float t = 1f - distance / radius; t = t * t * (3f - 2f * t); _damage[i] += damage * t;
                Vector3 target = transform.TransformVector(vertices[i] - _rest[i]) + direction * (displacement * t);
                target = Vector3.ClampMagnitude(target, tuning.hullDentDepth * 2.5f);
                vertices[i] = _rest[i] + transform.InverseTransformVector(target);
            }
            _mesh.vertices = vertices;
            // Single impacts break triangles at once rather than waiting for a contact to end.
            FinishDamage(vertices, contact, direction, terrain);
        }

        /// <summary>
        /// contactFlush selects the incremental path used by FlushTear; outward is only passed on
        /// to the debris spawner.
        /// </summary>
        private void FinishDamage(Vector3[] vertices, Vector3 contact, Vector3 direction, ITerrain terrain,
            bool contactFlush = false, bool outward = false)
        {
            ManeuverConfig tuning = ManeuverConfig.ActiveOrDefaults();
            // Outside a flush, DentedVertices is recounted from every offset longer than 0.001
            // local units.
            if (!contactFlush) { DentedVertices = 0; for (int i = 0; i < vertices.Length; i++) if ((vertices[i] - _rest[i]).sqrMagnitude > .000001f) DentedVertices++; }
            var broken = new List<int>[_mesh.subMeshCount]; int brokenTriangles = 0;
            for (int submesh = 0; submesh < _mesh.subMeshCount; submesh++)
            {
                var kept = new List<int>(); broken[submesh] = new List<int>(); var indices = _mesh.GetTriangles(submesh);
                for (int i = 0; i < indices.Length; i += 3)
                {
                    int a = indices[i], b = indices[i + 1], c = indices[i + 2];
                    // A triangle fails only when all three of its vertices have reached the break
                    // damage; one weaker corner keeps it.
                    bool failed = Mathf.Min(_damage[a], Mathf.Min(_damage[b], _damage[c])) >= tuning.hullLocalBreakDamage;
                    var target = failed ? broken[submesh] : kept;
                    target.Add(a); target.Add(b); target.Add(c);
                    if (failed) brokenTriangles++;
                }
                // Submeshes with nothing broken are not rewritten.
                if (broken[submesh].Count > 0) _mesh.SetTriangles(kept, submesh, false);
            }
            // The reshade triangle list is refreshed so removed triangles no longer contribute
            // normals.
            if (brokenTriangles > 0) _surfaceTriangles = _mesh.triangles;
            if (contactFlush)
            {
                _touched.Clear();
                // Vertices of removed triangles are collected once each, using _moved as a
                // temporary mark that is cleared again before UpdateContactSurface sets it for its
                // own scan.
                foreach (var slots in broken) foreach (int vertex in slots)
                    if (!_moved[vertex]) { _moved[vertex] = true; _touched.Add(vertex); }
                foreach (int vertex in _touched) _moved[vertex] = false;
                if (_touched.Count > 0) UpdateContactSurface();
            }
            else
            {
                // Single impacts recalculate every normal, and tangents when UVs cover every
                // vertex, then recache both arrays for later incremental passes.
                _mesh.RecalculateBounds(); _mesh.RecalculateNormals(); if (_mesh.uv.Length == _mesh.vertexCount) _mesh.RecalculateTangents(); _surfaceNormals = _mesh.normals; _surfaceTangents = _mesh.tangents;
            }
            if (brokenTriangles > 0)
            {
                var patches = new Dictionary<Vector3Int, List<int>[]>();
                Matrix4x4 toWorld = transform.localToWorldMatrix;
                for (int submesh = 0; submesh < broken.Length; submesh++) for (int i = 0; i < broken[submesh].Count; i += 3)
                {
                    int a = broken[submesh][i], b = broken[submesh][i + 1], c = broken[submesh][i + 2];
                    // Broken triangles are grouped by the world-space 4-unit cell holding their
                    // centroid, so a wide tear spawns several fragments instead of one.
                    var key = Vector3Int.FloorToInt(toWorld.MultiplyPoint3x4((vertices[a] + vertices[b] + vertices[c]) / 3f) / 4f);
                    if (!patches.TryGetValue(key, out var slots))
                    {
                        // Each group keeps one triangle list per submesh, so fragment submesh
                        // indices match the source mesh.
                        patches[key] = slots = new List<int>[broken.Length];
                        for (int s = 0; s < slots.Length; s++) slots[s] = new List<int>();
                    }
                    slots[submesh].Add(a); slots[submesh].Add(b); slots[submesh].Add(c);
                }
                var sourceColors = _mesh.colors;
                foreach (var slots in patches.Values)
                {
                    var patch = CreatePatch(slots, sourceColors); patch.name = "Impact fragment";
                    patch.RecalculateNormals(); if (patch.uv.Length == patch.vertexCount) patch.RecalculateTangents();
                    // Each fragment goes to SmashDebris with this renderer, the contact point and
                    // direction, the terrain and the outward flag.
                    SmashDebris.SpawnPatch(GetComponent<MeshRenderer>(), patch, contact, direction, terrain, outward);
                }
                BrokenTriangles += brokenTriangles;
            }
        }

        /// <summary>Split every triangle whose longest world-space edge exceeds maxEdge into four; returns false when nothing was split.</summary>
        private bool Subdivide(float maxEdge)
        {
            var vertices = new List<Vector3>(_mesh.vertices); var normals = new List<Vector3>(_mesh.normals);
            var uv = new List<Vector2>(_mesh.uv); var colors = new List<Color>(_mesh.colors); var tangents = new List<Vector4>(_mesh.tangents);
            // Each attribute is carried along only when it has one entry per vertex.
            bool hasN = normals.Count == vertices.Count, hasUv = uv.Count == vertices.Count;
            bool hasC = colors.Count == vertices.Count, hasT = tangents.Count == vertices.Count;
            var slots = new List<int>[_mesh.subMeshCount]; var midpoints = new Dictionary<ulong, int>();
            int Mid(int a, int b)
            {
                // The key orders the two indices, so both triangles sharing an edge reuse the same
                // midpoint vertex.
                ulong key = ((ulong)(uint)Mathf.Min(a, b) << 32) | (uint)Mathf.Max(a, b);
                if (midpoints.TryGetValue(key, out int value)) return value;
                value = vertices.Count; midpoints[key] = value; vertices.Add((vertices[a] + vertices[b]) * .5f);
                // Midpoint normals are renormalized; tangents are averaged as they are, including
                // their w.
                if (hasN) normals.Add((normals[a] + normals[b]).normalized);
                if (hasUv) uv.Add((uv[a] + uv[b]) * .5f);
                if (hasC) colors.Add((colors[a] + colors[b]) * .5f);
                if (hasT) tangents.Add((tangents[a] + tangents[b]) * .5f);
                return value;
            }
            Matrix4x4 toWorld = transform.localToWorldMatrix; bool split = false;
            for (int submesh = 0; submesh < slots.Length; submesh++)
            {
                slots[submesh] = new List<int>(); int[] triangles = _mesh.GetTriangles(submesh);
                for (int i = 0; i < triangles.Length; i += 3)
                {
                    int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                    // Edge lengths are measured in world space, so the threshold matches the world
                    // dent radius whatever the scale.
                    float edge = Mathf.Max(toWorld.MultiplyVector(vertices[a] - vertices[b]).magnitude,
                        Mathf.Max(toWorld.MultiplyVector(vertices[b] - vertices[c]).magnitude, toWorld.MultiplyVector(vertices[c] - vertices[a]).magnitude));
                    if (edge <= maxEdge) { slots[submesh].Add(a); slots[submesh].Add(b); slots[submesh].Add(c); continue; }
                    int ab = Mid(a, b), bc = Mid(b, c), ca = Mid(c, a); split = true;
                    // Three corner triangles plus the middle one, each keeping the original
                    // winding order.
                    slots[submesh].AddRange(new[] { a, ab, ca, ab, b, bc, ca, bc, c, ab, bc, ca });
                }
            }
            if (!split) return false;
            // 32-bit indices let the grown mesh pass 65,535 vertices.
            _mesh.Clear(); _mesh.indexFormat = IndexFormat.UInt32; _mesh.SetVertices(vertices);
            if (hasN) _mesh.SetNormals(normals); if (hasUv) _mesh.SetUVs(0, uv); if (hasC) _mesh.SetColors(colors); if (hasT) _mesh.SetTangents(tangents);
            _mesh.subMeshCount = slots.Length;
            for (int i = 0; i < slots.Length; i++) _mesh.SetTriangles(slots[i], i);
            return true;
        }

        /// <summary>
        /// Builds a standalone mesh from broken triangle indices, compacting vertices through a
        /// remap so each source vertex is copied once with its current dented position and cached
        /// shading attributes.
        /// </summary>
        private Mesh CreatePatch(List<int>[] sourceSlots, Color[] colors)
        {
            Vector3[] sourceVertices = _vertices, sourceNormals = _surfaceNormals; Vector2[] sourceUvs = _uv; Vector4[] sourceTangents = _surfaceTangents; var mesh = new Mesh();
            var remap = new Dictionary<int, int>(); var vertices = new List<Vector3>(); var normals = new List<Vector3>();
            var uvs = new List<Vector2>(); var vertexColors = new List<Color>(); var meshTangents = new List<Vector4>(); var slots = new int[sourceSlots.Length][];
            for (int submesh = 0; submesh < slots.Length; submesh++)
            {
                slots[submesh] = sourceSlots[submesh].ToArray();
                for (int slot = 0; slot < slots[submesh].Length; slot++)
                {
                    int source = slots[submesh][slot];
                    if (!remap.TryGetValue(source, out int target))
                    {
                        target = vertices.Count; remap[source] = target; vertices.Add(sourceVertices[source]);
                        // Attributes are copied only when their source array matches the vertex
                        // count; otherwise the fragment omits them.
                        if (sourceNormals.Length == sourceVertices.Length) normals.Add(sourceNormals[source]);
                        if (sourceUvs.Length == sourceVertices.Length) uvs.Add(sourceUvs[source]);
                        if (colors.Length == sourceVertices.Length) vertexColors.Add(colors[source]);
                        if (sourceTangents.Length == sourceVertices.Length) meshTangents.Add(sourceTangents[source]);
                    }
                    slots[submesh][slot] = target;
                }
            }
            mesh.Clear(); mesh.indexFormat = IndexFormat.UInt32; mesh.SetVertices(vertices);
            if (normals.Count > 0) mesh.SetNormals(normals); if (uvs.Count > 0) mesh.SetUVs(0, uvs); if (vertexColors.Count > 0) mesh.SetColors(vertexColors); if (meshTangents.Count > 0) mesh.SetTangents(meshTangents);
            mesh.subMeshCount = slots.Length;
            // Submeshes with no broken triangles get empty triangle lists, so submesh indices
            // still match the source mesh.
            for (int submesh = 0; submesh < slots.Length; submesh++) mesh.SetTriangles(slots[submesh], submesh);
            mesh.RecalculateBounds(); return mesh;
        }

        /// <summary>
        /// Returns the point of triangle abc closest to p by testing the vertex regions, then the
        /// edge regions, then the interior, all with dot products; the interior case blends by the
        /// barycentric weights vb and vc over their sum.
        /// </summary>
        private static Vector3 Closest(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0 && d2 <= 0) return a;
            Vector3 bp = p - b; float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0 && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2; if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c; float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0 && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6; if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4; if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / (d4 - d3 + d5 - d6));
            float denominator = va + vb + vc;
            // A triangle with near-zero area that reaches this point falls back to vertex a.
            if (Mathf.Abs(denominator) < 1e-12f) return a;
            return a + ab * (vb / denominator) + ac * (vc / denominator);
        }

        /// <summary>
        /// Destroys the instanced mesh along with the component, using DestroyImmediate outside
        /// play mode, where Destroy cannot be used.
        /// </summary>
        private void OnDestroy()
        { if (_mesh != null) { if (Application.isPlaying) Destroy(_mesh); else DestroyImmediate(_mesh); } }
    }

}
