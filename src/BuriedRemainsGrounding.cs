/*
 * Bakes a copy of a mesh whose vertices are sunk into terrain rock and kept under a minimum depth
 * of ash, or returns null when the site can't hold it. Bake checks its inputs and picks a path.
 * Meshes whose names start with RuinStructure are lowered flat by BakeStructure; every other mesh
 * runs to completion through a BakeJob. A BakeJob first tilts the pose onto the rock slope found
 * by RestingRotation, then measures and lowers vertices in two passes, which Advance can spread
 * over several calls. Both paths cache terrain samples by exact XZ and fail when a position is
 * outside the terrain's world bounds or a sample is not finite.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Cinder
{
    public static partial class BuriedRemainsGrounding
    {
        /// <summary>
        /// Lowers the mesh as one block: each vertex's world y becomes the lowest rock sample minus
        /// burial, plus its local y times the pose's Y scale. Example: lowest rock 10, burial 1,
        /// local y 2 and scale 1.5 give y 12; ash at 13.5 leaves 1.5 of cover, which passes a cover
        /// of 1. Returns null when the rock spread exceeds maximumRelief, when a sample is off the
        /// terrain or not finite, or when any vertex has less than cover ash above it.
        /// </summary>
        public static Mesh BakeStructure(Mesh source, Transform pose, ITerrain terrain, float burial, float cover, float maximumRelief)
        {
            var vertices = source.vertices;
            // Rock height in x and ash surface in y, keyed by exact world XZ, so each position
            // queries the terrain once and only a first query can widen low and high.
            var samples = new Dictionary<Vector2, Vector2>();
            var world = terrain.WorldBounds;
            var low = float.PositiveInfinity;
            var high = float.NegativeInfinity;
            var valid = true;
            Vector2 Sample(Vector3 p)
            {
                if (p.x < world.min.x || p.x > world.max.x || p.z < world.min.z || p.z > world.max.z)
                    valid = false;
                var xz = new Vector2(p.x, p.z);
                if (!samples.TryGetValue(xz, out var sample))
                {
                    sample = new Vector2(terrain.SampleRockHeight(p.x, p.z), terrain.SampleAshSurface(p.x, p.z));
                    samples.Add(xz, sample);
                    if (!float.IsFinite(sample.x) || !float.IsFinite(sample.y)) valid = false;
                    low = Mathf.Min(low, sample.x);
                    high = Mathf.Max(high, sample.x);
                }
                return sample;
            }
            var bounds = source.bounds;
            // A 9 by 9 grid over the bounds' XZ at local height zero, so relief covers the
            // footprint even between sparse vertices.
            for (var ix = 0; ix <= 8; ix++)
            for (var iz = 0; iz <= 8; iz++)
                Sample(pose.TransformPoint(new Vector3(
                    Mathf.Lerp(bounds.min.x, bounds.max.x, ix / 8f), 0f,
                    Mathf.Lerp(bounds.min.z, bounds.max.z, iz / 8f))));
            foreach (var vertex in vertices) Sample(pose.TransformPoint(vertex));
            // Relief is the raw rock spread with no slope removed: with the 1.5 that Bake passes,
            // rock rising more than 1.5 anywhere across the footprint rejects the mesh.
            if (!valid || high - low > maximumRelief) return null;
            var surface = low - burial;
            for (var i = 0; i < vertices.Length; i++)
            {
                var placed = pose.TransformPoint(vertices[i]);
                // Only Y is replaced and X and Z stay as posed in the sampling loop above, so the
                // cover check reads cached samples.
                placed.y = surface + vertices[i].y * pose.lossyScale.y;
                if (Sample(placed).y - placed.y < cover) return null;
                // Converts back so the baked mesh stays in the pose's local space.
                vertices[i] = pose.InverseTransformPoint(placed);
            }
            // Working on a copy leaves the source mesh unchanged; only the copy's vertices and
            // bounds are replaced.
            var baked = Object.Instantiate(source);
            baked.name = source.name;
            baked.vertices = vertices;
            baked.RecalculateBounds();
            return baked;
        }

        /// <summary>
        /// Estimates the rock slope by central differences, span metres to each side of origin.
        /// Span is half the larger horizontal extent times scale.x, held to 2..8. Example: extent 6
        /// and scale 1 give span 3; rock 0.6 higher at +3 than at −3 in X gives slopeX 0.1 and a
        /// normal of about (−0.0995, 0.995, 0). The yaw is applied first, then tilted from up onto
        /// that normal.
        /// </summary>
        public static Quaternion RestingRotation(Bounds bounds, Vector3 origin, Quaternion yaw,
            Vector3 scale, ITerrain terrain, out Vector3 normal)
        {
            var span = Mathf.Clamp(Mathf.Max(bounds.extents.x, bounds.extents.z) * scale.x * 0.5f, 2f, 8f);
            var slopeX = (terrain.SampleRockHeight(origin.x + span, origin.z)
                - terrain.SampleRockHeight(origin.x - span, origin.z)) / (2f * span);
            var slopeZ = (terrain.SampleRockHeight(origin.x, origin.z + span)
                - terrain.SampleRockHeight(origin.x, origin.z - span)) / (2f * span);
            normal = new Vector3(-slopeX, 1f, -slopeZ).normalized;
            return Quaternion.FromToRotation(Vector3.up, normal) * yaw;
        }

        /// <summary>
        /// Returns null at once for a null mesh or terrain, or for a negative burial or cover; the
        /// int.MaxValue budget lets the job finish both passes in one Advance call.
        /// </summary>
        public static Mesh Bake(Mesh source, Transform pose, ITerrain terrain, float burial, float cover)
        {
            if (source == null || terrain == null || burial < 0f || cover < 0f) return null;
            // These meshes skip the tilt and per-group lowering and use a 1.5 relief limit instead
            // of the job's default of 2.
            if (source.name.StartsWith("RuinStructure"))
                return BakeStructure(source, pose, terrain, burial, cover, 1.5f);
            var job = new BakeJob(source, pose, terrain, burial, cover);
            job.Advance(int.MaxValue);
            return job.Result;
        }

        public sealed partial class BakeJob
        {
            private readonly Mesh source;
            private readonly ITerrain terrain;
            /// <summary>
            /// Tilted resting pose, while toLocal inverts the untilted pose, so baked vertices
            /// carry the tilt inside the pose's own local space.
            /// </summary>
            private readonly Matrix4x4 toWorld;
            private readonly Matrix4x4 toLocal;
            private readonly float burial;
            private readonly float cover;
            private readonly float maximumRelief;
            private readonly Vector3 origin;
            private readonly Vector3 normal;
            /// <summary>
            /// One entry per vertex; vertices in the same band share one group object and drop by
            /// the same amount.
            /// </summary>
            private readonly RestingGroup[] groups;
            private readonly Bounds bounds;
            private readonly Vector3[] vertices;
            /// <summary>
            /// Runs from 0 to twice the vertex count: the first count steps measure, and the rest
            /// place vertex cursor − count.
            /// </summary>
            private int cursor;
            private bool failed;
            /// <summary>
            /// Set once, so Result is built at most once and later Advance calls just return true.
            /// </summary>
            private bool complete;
            public Mesh Result { get; private set; }
            /// <summary>
            /// After the first pass, MinGap holds the smallest height above rock among the group's
            /// vertices.
            /// </summary>
            private sealed class RestingGroup
            {
                public float MinGap = float.PositiveInfinity;
                public float MaxGap = float.NegativeInfinity;
            }

            public BakeJob(Mesh source, Transform pose, ITerrain terrain, float burial, float cover, float maximumRelief = 2f)
            {
                this.source = source;
                this.terrain = terrain;
                this.burial = burial;
                this.cover = cover;
                this.maximumRelief = maximumRelief;
                origin = pose.position;
                var rotation = RestingRotation(source.bounds, pose.position, pose.rotation, pose.lossyScale, terrain, out normal);
                // A normal.y below 0.7071 means the rock tilts more than about 45 degrees.
                failed = !float.IsFinite(normal.y) || normal.y < 0.7071f;
                toWorld = Matrix4x4.TRS(pose.position, rotation, pose.lossyScale);
                toLocal = pose.worldToLocalMatrix;
                bounds = terrain.WorldBounds;
                vertices = source.vertices;
                var uvLayer = new List<Vector2>();
                source.GetUVs(3, uvLayer);
                var groupsByBand = new Dictionary<float, RestingGroup>();
                groups = new RestingGroup[vertices.Length];
                for (var i = 0; i < vertices.Length; ++i)
                {
                    // UV channel 3's x value names a vertex's band; if that channel's count
                    // differs from the vertex count, every vertex falls into band 0 and the mesh
                    // drops as one piece.
                    var band = uvLayer.Count == vertices.Length ? uvLayer[i].x : 0f;
                    if (!groupsByBand.TryGetValue(band, out var group))
                    {
                        group = new RestingGroup();
                        groupsByBand.Add(band, group);
                    }
                    groups[i] = group;
                }
            }

            /// <summary>
            /// Exact-XZ cache. The second pass changes only y, so it reads the first pass's samples
            /// and adds no relief entries; that is why relief is final once the first pass ends.
            /// </summary>
            private readonly Dictionary<Vector2, Vector2> samples = new Dictionary<Vector2, Vector2>();
            // Rock height under the vertices, measured off the resting plane through the origin.
            private float reliefLow = float.PositiveInfinity, reliefHigh = float.NegativeInfinity;

            /// <summary>
            /// Works through at most maxVertices vertices and returns true once the job is done,
            /// with Result set, or null on failure. The first pass measures every vertex's height
            /// above rock in the tilted pose; the second lowers each resting group until its lowest
            /// vertex is burial metres into rock. The job fails when the rock relief across the
            /// resting slope exceeds maximumRelief, a sample is off the terrain or not finite, or a
            /// vertex ends up under less than cover ash.
            /// </summary>
            public bool Advance(int maxVertices)
            {
                var count = vertices.Length;
                // Stops after maxVertices steps or on failure, and a zero or negative budget does
                // no work. With no vertices the loop never runs and the copy is made at once.
                for (var step = 0; step < maxVertices && !failed && cursor < 2 * count; step++, cursor++)
                {
                    var i = cursor % count;
                    var point = toWorld.MultiplyPoint3x4(vertices[i]);
                    if (cursor < count)
                    {
                        var gap = point.y - Sample(point).x;
                        groups[i].MinGap = Mathf.Min(groups[i].MinGap, gap);
                        continue;
                    }
                    // Relief is judged once, when every vertex has been sampled.
                    if (cursor == count && reliefHigh - reliefLow > maximumRelief) { failed = true; break; }
                    // Example: a group with MinGap 0.4 and burial 0.5 drops 0.9 for every member,
                    // so its lowest vertex ends 0.5 below rock and the group keeps its shape.
                    point.y -= groups[i].MinGap + burial;
                    // Cover is the ash surface minus the lowered height; one short vertex fails
                    // the whole job.
                    if (Sample(point).y - point.y < cover) failed = true;
                    else vertices[i] = toLocal.MultiplyPoint3x4(point);
                }
                // On failure Result stays null while Advance still returns true.
                if (!complete && (failed || cursor >= 2 * count))
                {
                    complete = true;
                    if (!failed)
                    {
                        // A copy, so the shared source mesh is left unchanged.
                        Result = Object.Instantiate(source);
                        Result.name = source.name;
                        Result.vertices = vertices;
                        // Normals are rebuilt because the tilt and the per-group drops change face
                        // orientation.
                        Result.RecalculateNormals();
                        Result.RecalculateBounds();
                    }
                }
                return complete;
            }

            /// <summary>Rock height and ash surface at the point's XZ, sampled once per position.</summary>
            private Vector2 Sample(Vector3 p)
            {
                // Leaving bounds marks failure but still samples, and the loop stops at its next
                // check of failed.
                if (p.x < bounds.min.x || p.x > bounds.max.x || p.z < bounds.min.z || p.z > bounds.max.z)
                    failed = true;
                var xz = new Vector2(p.x, p.z);
                if (!samples.TryGetValue(xz, out var sample))
                {
                    sample = new Vector2(terrain.SampleRockHeight(p.x, p.z), terrain.SampleAshSurface(p.x, p.z));
                    samples.Add(xz, sample);
                    if (!float.IsFinite(sample.x) || !float.IsFinite(sample.y)) failed = true;
                    // Height off the plane through the origin with the resting normal; only the
                    // spread between the lowest and highest counts, so the plane's own height drops out.
                    var offPlane = sample.x + (normal.x * (p.x - origin.x) + normal.z * (p.z - origin.z)) / normal.y;
                    reliefLow = Mathf.Min(reliefLow, offPlane);
                    reliefHigh = Mathf.Max(reliefHigh, offPlane);
                }
                return sample;
            }
        }
    }
}
