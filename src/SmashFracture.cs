using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cinder
{
    // Smash-time fracture: component-labelled triangle chunks instead of a whole-mesh clone
    // per part. Each geometry mesh's triangles are sorted into chunks by the
    // (machine-root-space) BoxCollider volumes of the parts; triangles outside every box go
    // to the part with the nearest box. Purely cosmetic: no MeshColliders/Rigidbodies are
    // added for the chunks.
    public static class SmashFracture
    {
        // Chunk meshes are built once per (mesh asset x box layout) and cached for the
        // process. Destroyed cached meshes mark a set stale, and it rebuilds.
        private static readonly Dictionary<Mesh, Dictionary<string, ChunkSet>> _cache =
            new Dictionary<Mesh, Dictionary<string, ChunkSet>>();

        // Disabling skips all fracture work.
        public static bool Enabled = true;

        // Command-line opt-out of prewarming: -cinderNoPrewarm.
        public static readonly bool PrewarmEnabled =
            Array.IndexOf(System.Environment.GetCommandLineArgs(), "-cinderNoPrewarm") < 0;

        /// <summary>
        /// Split the machine's geometry into per-part triangle chunks and attach each chunk
        /// (reparented into its part, in part-local space) as a SmashFragment, then hide the
        /// source renderer.
        /// </summary>
        public static void Redistribute(Transform machineRoot, List<Transform> parts)
        {
            // Fewer than two parts leaves nothing to split between, so the machine keeps its whole
            // renderers untouched.
            if (!Enabled || machineRoot == null || parts == null || parts.Count < 2)
            {
                return;
            }

            List<Box> boxes = CollectBoxes(machineRoot, parts);

            // No BoxCollider-bearing part to assign triangles to.
            if (boxes.Count == 0)
            {
                return;
            }

            // Inactive children are included, but Splittable still rejects any renderer whose
            // component is disabled.
            MeshRenderer[] renderers = machineRoot.GetComponentsInChildren<MeshRenderer>(true);
            for (int r = 0; r < renderers.Length; r++)
            {
                MeshRenderer mr = renderers[r];
                if (!Splittable(mr, parts, out Mesh src))
                {
                    continue;
                }

                // Chunk index equals part index, so chunks[p] always belongs to parts[p]; a null
                // part still reserves its slot.
                Mesh[] chunks = GetOrBuildChunks(machineRoot, mr.transform, src, boxes, parts.Count);
                // The source renderer stays visible when no chunk could be attached, for example
                // when every chunk's part is null.
                if (chunks != null && AttachChunks(machineRoot, parts, chunks, mr.sharedMaterials, mr) > 0)
                {
                    // The chunks replace the source renderer.
                    mr.enabled = false;
                }
            }
        }

        /// <summary>
        /// Build and cache every renderer's chunk set now, so the smash moment only has to
        /// spawn and attach.
        /// </summary>
        public static void Prewarm(Transform machineRoot)
        {
            if (!Enabled || !PrewarmEnabled || machineRoot == null)
            {
                return;
            }

            // Prewarm derives parts from SmashDebris.PartsOf, so its cache key only matches
            // Redistribute when both see the same parts in the same order and pose.
            List<Transform> parts = SmashDebris.PartsOf(machineRoot);
            if (parts.Count < 2)
            {
                return;
            }

            List<Box> boxes = CollectBoxes(machineRoot, parts);
            if (boxes.Count == 0)
            {
                return;
            }

            MeshRenderer[] renderers = machineRoot.GetComponentsInChildren<MeshRenderer>(true);
            for (int r = 0; r < renderers.Length; r++)
            {
                if (Splittable(renderers[r], parts, out Mesh src))
                {
                    GetOrBuildChunks(machineRoot, renderers[r].transform, src, boxes, parts.Count);
                }
            }
        }

        /// <summary>
        /// Meshes must be CPU-readable, because BuildChunks reads vertices and triangles directly.
        /// </summary>
        private static bool Splittable(MeshRenderer mr, List<Transform> parts, out Mesh src)
        {
            src = null;
            if (mr == null || !mr.enabled)
            {
                return false;
            }

            // A part's own renderer is never split.
            if (IsClaimedPart(mr.transform, parts))
            {
                return false;
            }

            MeshFilter mf = mr.GetComponent<MeshFilter>();
            if (mf == null)
            {
                return false;
            }

            src = mf.sharedMesh;
            // A renderer with zero vertices or an unreadable mesh yields false, but src is still
            // set to whatever mesh the filter holds.
            return src != null && src.vertexCount > 0 && src.isReadable && src.subMeshCount >= 1;
        }

        private static bool IsClaimedPart(Transform t, List<Transform> parts)
        {
            for (int i = 0; i < parts.Count; i++)
            {
                if (parts[i] == t)
                {
                    return true;
                }
            }

            return false;
        }

        private static List<Box> CollectBoxes(Transform machineRoot, List<Transform> parts)
        {
            List<Box> boxes = new List<Box>(parts.Count);
            // All boxes share machine-root space, so a later root move or scale does not change
            // the key or the split.
            Matrix4x4 worldToRoot = machineRoot.worldToLocalMatrix;
            Vector3 rootScale = machineRoot.lossyScale;
            for (int p = 0; p < parts.Count; p++)
            {
                Transform part = parts[p];
                if (part == null)
                {
                    continue;
                }

                BoxCollider[] cols = part.GetComponents<BoxCollider>();
                Matrix4x4 partToRoot = worldToRoot * part.localToWorldMatrix;
                Vector3 partScale = part.lossyScale;
                // Box size is scaled by the part-to-root scale ratio; a near-zero root axis
                // divides by 1 instead, so the part's own scale is used unchanged.
                Vector3 ratio = new Vector3(SafeDiv(partScale.x, rootScale.x),
                                            SafeDiv(partScale.y, rootScale.y),
                                            SafeDiv(partScale.z, rootScale.z));
                // A part may have several BoxColliders; each becomes its own box carrying the same
                // part index.
                for (int c = 0; c < cols.Length; c++)
                {
                    BoxCollider bc = cols[c];
                    if (bc == null)
                    {
                        continue;
                    }

                    // Box rotation comes from the matrix and ignores shear, so boxes under
                    // non-uniformly scaled rotated parents are approximate.
                    boxes.Add(new Box
                    {
                        Center = partToRoot.MultiplyPoint3x4(bc.center),
                        HalfSize = Vector3.Scale(bc.size * 0.5f, ratio),
                        Rotation = partToRoot.rotation,
                        Part = p
                    });
                }
            }

            return boxes;
        }

        private static float SafeDiv(float a, float b)
        {
            // Divisors below 1e-6 in magnitude return the numerator, which avoids infinities when
            // a root axis is scaled to zero.
            return Mathf.Abs(b) < 1e-6f ? a : a / b;
        }

        // One source mesh's cached split for one box layout (keyed by a coarse fixed-point
        // signature of part indices, box centers and half sizes). A cached Mesh that Unity
        // has destroyed makes the set stale, so it rebuilds rather than handing the attach
        // loop nulls.
        private sealed class ChunkSet
        {
            public Mesh[] Meshes;
            // Which slots were non-null at build time.
            public bool[] Expected;

            public bool IsStale()
            {
                // Only slots that held a mesh at build time count; slots that were empty from the
                // start stay null without marking the set stale.
                for (int i = 0; i < Meshes.Length; i++)
                {
                    if (Expected[i] && Meshes[i] == null)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        private static Mesh[] GetOrBuildChunks(Transform machineRoot, Transform srcT, Mesh src,
            List<Box> boxes, int partCount)
        {
            // The outer key is the mesh asset, so every renderer sharing one mesh, placement under
            // the root and box layout reuses one chunk set.
            if (!_cache.TryGetValue(src, out Dictionary<string, ChunkSet> byGeo))
            {
                byGeo = new Dictionary<string, ChunkSet>();
                _cache[src] = byGeo;
            }

            // Two renderers sharing a mesh but placed differently under the root get separate
            // entries, because the key holds the renderer's root-space transform as well.
            Matrix4x4 srcToRoot = machineRoot.worldToLocalMatrix * srcT.localToWorldMatrix;
            string key = BuildKey(boxes) + "|" + srcToRoot.ToString("F2");
            if (byGeo.TryGetValue(key, out ChunkSet cached))
            {
                if (!cached.IsStale())
                {
                    return cached.Meshes;
                }

                // A stale set is dropped and rebuilt in full, including any of its chunks that are
                // still alive.
                byGeo.Remove(key);
            }

            Mesh[] chunks = BuildChunks(src, srcToRoot, boxes, partCount);
            bool[] expected = new bool[chunks.Length];
            for (int i = 0; i < chunks.Length; i++)
            {
                expected[i] = chunks[i] != null;
            }

            byGeo[key] = new ChunkSet { Meshes = chunks, Expected = expected };
            return chunks;
        }

        private static string BuildKey(List<Box> boxes)
        {
            StringBuilder sb = new StringBuilder(96);
            // Values are fixed-point at hundredths of a root unit: a center x of 1.234 becomes
            // 123, so boxes within about half a centimetre share a key.
            for (int i = 0; i < boxes.Count; i++)
            {
                Box b = boxes[i];
                sb.Append(b.Part).Append(':')
                  .Append(Mathf.RoundToInt(b.Center.x * 100f)).Append(',')
                  .Append(Mathf.RoundToInt(b.Center.y * 100f)).Append(',')
                  .Append(Mathf.RoundToInt(b.Center.z * 100f)).Append(',')
                  .Append(Mathf.RoundToInt(b.HalfSize.x * 100f)).Append(',')
                  .Append(Mathf.RoundToInt(b.HalfSize.y * 100f)).Append(',')
                  .Append(Mathf.RoundToInt(b.HalfSize.z * 100f)).Append(';');
            }

            return sb.ToString();
        }

        // Sort every triangle of the source mesh into its part's chunk (assignment by the
        // nearest part box to the triangle centroid; ties keep the first box), then build
        // one mesh per NON-EMPTY chunk — empty chunks stay null. Submeshes split per source
        // submesh, so each piece keeps its materials.
        private static Mesh[] BuildChunks(Mesh src, Matrix4x4 srcToRoot, List<Box> boxes, int partCount)
        {
            // Only position, normal, colour and uv0 are carried over; tangents, other UV channels
            // and skin weights are not copied into chunks.
            Vector3[] verts = src.vertices;
            Vector3[] normals = src.normals;
            Color[] colors = src.colors;
            Vector2[] uv = src.uv;
            int n = verts.Length;
            // An attribute counts only if its array length matches the vertex count; any other
            // length is treated as absent.
            bool hasNormals = normals != null && normals.Length == n;
            bool hasColors = colors != null && colors.Length == n;
            bool hasUv = uv != null && uv.Length == n;

            Vector3[] rootVerts = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                rootVerts[i] = srcToRoot.MultiplyPoint3x4(verts[i]);
            }

            Vector3[] rootNormals = null;
            if (hasNormals)
            {
                rootNormals = new Vector3[n];
                for (int i = 0; i < n; i++)
                {
                    // Normals are moved into root space with MultiplyVector and renormalised;
                    // under non-uniform scale this is an approximation, not the inverse-transpose.
                    rootNormals[i] = srcToRoot.MultiplyVector(normals[i]).normalized;
                }
            }

            int subMeshes = Mathf.Max(1, src.subMeshCount);

            // perPartSub[part][sub] = triangle-member source indices routed there.
            List<int>[][] perPartSub = new List<int>[partCount][];
            for (int p = 0; p < partCount; p++)
            {
                perPartSub[p] = new List<int>[subMeshes];
                for (int s = 0; s < subMeshes; s++)
                {
                    perPartSub[p][s] = new List<int>();
                }
            }

            for (int s = 0; s < subMeshes; s++)
            {
                int[] tris = src.GetTriangles(s);
                // The t + 2 bound skips a trailing partial triangle if the index count is not a
                // multiple of three.
                for (int t = 0; t + 2 < tris.Length; t += 3)
                {
                    int a = tris[t];
                    int b = tris[t + 1];
                    int c = tris[t + 2];
                    Vector3 centroid = (rootVerts[a] + rootVerts[b] + rootVerts[c]) * (1f / 3f);
                    // Each triangle goes to exactly one part by its centroid, so triangles
                    // spanning two boxes are never cut.
                    List<int>[] perSub = perPartSub[PartFor(centroid, boxes)];
                    List<int> bucket = perSub[s];
                    bucket.Add(a);
                    bucket.Add(b);
                    bucket.Add(c);
                }
            }

            Mesh[] result = new Mesh[partCount];
            for (int p = 0; p < partCount; p++)
            {
                int triCount = 0;
                for (int s = 0; s < subMeshes; s++)
                {
                    triCount += perPartSub[p][s].Count;
                }

                // A part that receives no triangles gets a null slot, which AttachChunks skips.
                if (triCount == 0)
                {
                    continue;
                }

                result[p] = BuildChunkMesh(perPartSub[p], subMeshes, n, rootVerts,
                    rootNormals, colors, uv, hasColors, hasUv,
                    src.name + "_chunk" + p);
            }

            return result;
        }

        // Compact per-submesh index lists into a standalone mesh with REMAPPED indices, so
        // vertices no triangle of this chunk uses are not copied along.
        private static Mesh BuildChunkMesh(List<int>[] perSubmesh, int subMeshes, int srcVertCount,
            Vector3[] verts, Vector3[] normals, Color[] colors, Vector2[] uv,
            bool hasColors, bool hasUv, string name)
        {
            // The remap table is sized to the full source vertex count, and -1 marks a vertex not
            // yet copied into this chunk.
            int[] remap = new int[srcVertCount];
            for (int i = 0; i < srcVertCount; i++)
            {
                remap[i] = -1;
            }

            List<Vector3> outVerts = new List<Vector3>(1024);
            List<Vector3> outNormals = normals != null ? new List<Vector3>(1024) : null;
            List<Color> outColors = hasColors ? new List<Color>(1024) : null;
            List<Vector2> outUv = hasUv ? new List<Vector2>(1024) : null;
            List<int>[] outTris = new List<int>[subMeshes];
            for (int s = 0; s < subMeshes; s++)
            {
                List<int> members = perSubmesh[s];
                List<int> remapped = new List<int>(members.Count);
                for (int i = 0; i < members.Count; i++)
                {
                    // A vertex shared by several submeshes of one chunk is copied once and its
                    // index reused across them.
                    int src = members[i];
                    int dst = remap[src];
                    if (dst < 0)
                    {
                        dst = outVerts.Count;
                        remap[src] = dst;
                        outVerts.Add(verts[src]);
                        outNormals?.Add(normals[src]);
                        outColors?.Add(colors[src]);
                        outUv?.Add(uv[src]);
                    }

                    remapped.Add(dst);
                }

                outTris[s] = remapped;
            }

            Mesh mesh = new Mesh { name = name };
            // 16-bit indices address at most 65535 vertices; switching above 65000 leaves a
            // margin.
            mesh.indexFormat = outVerts.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.SetVertices(outVerts);
            if (outNormals != null)
            {
                mesh.SetNormals(outNormals);
            }

            if (outColors != null)
            {
                mesh.SetColors(outColors);
            }

            if (outUv != null)
            {
                mesh.SetUVs(0, outUv);
            }

            mesh.subMeshCount = subMeshes;
            for (int s = 0; s < subMeshes; s++)
            {
                // Bounds are recalculated afterwards, so SetTriangles skips its own bounds pass.
                mesh.SetTriangles(outTris[s], s, false);
            }

            mesh.RecalculateBounds();
            if (outNormals == null)
            {
                // Normals are only computed when the source had none; this gives faceted shading
                // along the cut edges.
                mesh.RecalculateNormals();
            }

            return mesh;
        }

        private static int PartFor(Vector3 p, List<Box> boxes)
        {
            float best = float.MaxValue;
            // The fallback is the first box's part; it is returned only if no distance beats
            // float.MaxValue, for example if every distance is NaN.
            int bestPart = boxes[0].Part;
            for (int i = 0; i < boxes.Count; i++)
            {
                Box b = boxes[i];
                // The centroid is rotated into the box frame, so dx, dy and dz are signed
                // distances past each face.
                Vector3 local = Quaternion.Inverse(b.Rotation) * (p - b.Center);
                float dx = Mathf.Abs(local.x) - b.HalfSize.x;
                float dy = Mathf.Abs(local.y) - b.HalfSize.y;
                float dz = Mathf.Abs(local.z) - b.HalfSize.z;
                // The first box containing the point wins outright, even if a later overlapping
                // box also contains it.
                if (dx <= 0f && dy <= 0f && dz <= 0f)
                {
                    return b.Part;
                }

                float ox = Mathf.Max(dx, 0f);
                float oy = Mathf.Max(dy, 0f);
                float oz = Mathf.Max(dz, 0f);
                // This is the squared distance to the box surface; only the outside excess counts,
                // so a point 3 past x and 4 past y gives 25.
                float d2 = ox * ox + oy * oy + oz * oz;
                if (d2 < best)
                {
                    best = d2;
                    bestPart = b.Part;
                }
            }

            return bestPart;
        }

        // Reparent one GameObject per non-empty chunk into its part (part-local transform,
        // so the part's motion carries the fragment) and match the source renderer's
        // materials and shadow settings. Returns the count attached.
        private static int AttachChunks(Transform machineRoot, List<Transform> parts,
            Mesh[] chunks, Material[] materials, MeshRenderer template)
        {
            int attached = 0;
            // Both bounds are checked because the chunks array may be sized to a different part
            // count than the current list.
            for (int p = 0; p < parts.Count && p < chunks.Length; p++)
            {
                Mesh chunk = chunks[p];
                if (chunk == null)
                {
                    continue;
                }

                Transform anchor = parts[p];
                if (anchor == null)
                {
                    continue;
                }

                GameObject go = new GameObject("SmashFragment");
                Transform t = go.transform;
                t.SetParent(anchor, false);

                // parts[p]-space twin of this chunk's machine-root-space mesh.
                Matrix4x4 rootToPart = anchor.worldToLocalMatrix * machineRoot.localToWorldMatrix;
                t.localPosition = rootToPart.GetPosition();
                t.localRotation = rootToPart.rotation;
                // Scale taken from the matrix only approximates skewed hierarchies.
                t.localScale = rootToPart.lossyScale;

                go.AddComponent<MeshFilter>().sharedMesh = chunk;
                MeshRenderer mrOut = go.AddComponent<MeshRenderer>();
                // Materials are shared by index with the source submeshes, so chunk submesh s uses
                // the source's material s.
                mrOut.sharedMaterials = materials;
                mrOut.shadowCastingMode = template.shadowCastingMode;
                mrOut.receiveShadows = template.receiveShadows;
                ++attached;
            }

            return attached;
        }

        private struct Box
        {
            public Vector3 Center;
            public Vector3 HalfSize;
            public Quaternion Rotation;
            public int Part;
        }
    }
}
