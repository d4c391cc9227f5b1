/*
 * Builds the canyon that follows a fixed XZ route toward the nest. Ridge gives a height field that
 * is zero within 25 units of the route and rises into walls inside a bounded rectangle, and
 * AshDepth turns that height into ash depth. Build attaches the component, and BuildGeometry then
 * makes two grids: a coarse one for collision only and a finer one for rendering only, both kept
 * where Ridge is at least 20. It finishes with a carved rock passage between route points 4 and 5.
 * The meshes, materials and 3D grain texture are held in fields and released in OnDestroy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cinder
{
    public sealed class NestApproach : MonoBehaviour
    {
        private readonly List<Mesh> meshes = new();
        private Material material;
        private Material passageMaterial;
        private Texture3D passageGrain;
        /// <summary>
        /// Route waypoints in world XZ; the last point lies 18 units toward negative z from the
        /// home point.
        /// </summary>
        public static readonly Vector2[] Route =
        {
            new(-410f,105f), new(-440f,35f), new(-365f,-30f), new(-420f,-100f),
            new(-405f,-135f), new(-350f,-180f), new(-300f,-200f), NestLevel.HomeXZ + new Vector2(0f,-18f)
        };
        public static float Ridge(float x, float z)
        {
            // Distance inside the rectangle x -505..-310, z -190..170, measured to its nearest
            // side: (-400, 0) is 90 from the near x side, so its margin is 90.
            float margin = Mathf.Min(Mathf.Min(x + 505f, -310f - x), Mathf.Min(z + 190f, 170f - z));
            if (margin <= 0f) return 0f;
            Vector2 p = new(x, z); float nearest = float.PositiveInfinity;
            // Point-to-segment distance: t is clamped to 0..1 so the projection stays on each leg,
            // and nearest becomes the minimum over all seven legs.
            for (int i = 1; i < Route.Length; ++i) {
                Vector2 a = Route[i-1], d = Route[i] - a;
                float t = Mathf.Clamp01(Vector2.Dot(p - a, d) / d.sqrMagnitude);
                nearest = Mathf.Min(nearest, Vector2.Distance(p, a + d * t));
            }
            // Zero within 25 units of the route and 1 from 100 units out, smoothed in between.
            float unobstructed = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(25f, 100f, nearest));
            // The walls fall to zero over the last 34 units before the rectangle edge.
            float edge = Mathf.SmoothStep(0f, 1f, margin / 34f);
            // A Gaussian bump that peaks at 38 at (-346, -87), with widths of 30 in x and 38 in z.
            float chamber = 38f * Mathf.Exp(-Mathf.Pow((x + 346f) / 30f, 2f) - Mathf.Pow((z + 87f) / 38f, 2f));
            // Returns the larger of two terms: walls of 85 plus two sine ripples (51 to 119 before
            // scaling), or the chamber, which fades in between 25 and 42 units from the route.
            return Mathf.Max(unobstructed * edge * (85f + 22f*Mathf.Sin(z*.025f) + 12f*Mathf.Sin(x*.032f + z*.047f)), chamber * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(25f, 42f, nearest)) * edge);
        }
        public static float AshDepth(float x, float z)
        {
            // Ash is 24 deep where Ridge is 0 and thins smoothly to none where Ridge reaches 30.
            return 24f * (1f - Mathf.SmoothStep(0f, 1f, Ridge(x,z) / 30f));
        }
        public static float StartYaw
        {
            // Gives degrees about Y with 0 facing +Z, because Atan2 is given x before y.
            get { Vector2 d = Route[1] - Route[0]; return Mathf.Atan2(d.x, d.y) * Mathf.Rad2Deg; }
        }
        public static void Build(Transform parent, ITerrain terrain)
        {
            var root = new GameObject("Shelter discovery canyon");
            root.transform.SetParent(parent, false);
            root.AddComponent<NestApproach>().BuildGeometry(terrain);
        }
        private void BuildGeometry(ITerrain terrain)
        {
            material = new Material(Shader.Find("Cinder/ImpactRock")) {
                name = "Discovery jointed sandstone",
                color = Color.white
            };
            material.SetTexture("_RockDetail", Resources.Load<Texture2D>("Terrain/rockstrata_albedo"));
            var v = new List<Vector3>(); var u = new List<Vector2>(); var t = new List<int>();
            // A 66 by 121 grid at 3-unit spacing covers Ridge's rectangle exactly, sampled at rock
            // height.
            for (int j = 0; j <= 120; ++j)
                for (int i = 0; i <= 65; ++i)
                {
                    float x = -505f + i * 3f, z = -190f + j * 3f;
                    v.Add(new Vector3(x, terrain.SampleRockHeight(x,z), z));
                    u.Add(new Vector2(x, z) / 8f);
                }
            for (int j = 0; j < 120; ++j)
                for (int i = 0; i < 65; ++i)
                {
                    // The row stride is 66 vertices. A quad is kept only where Ridge at the cell
                    // centre (offset 1.5) is at least 20, so the canyon floor gets no collision
                    // from this mesh.
                    int a = j*66 + i;
                    if (Ridge(v[a].x + 1.5f, v[a].z + 1.5f) < 20f) continue;
                    Quad(t, a, a+65+1, a+65+2, a+1);
                }
            AddMesh("Exposed canyon collision", v,u,t,false,true);
            BuildCliffSurface(terrain);
            BuildPassage(terrain);
        }


        private void BuildCliffSurface(ITerrain terrain)
        {
            var v = new List<Vector3>(); var u = new List<Vector2>(); var t = new List<int>();
            // A 1-unit grid of 196 by 361 vertices, lifted 0.04 above the ash surface and kept by
            // the same Ridge cutoff tested at the cell centre.
            for (int j = 0; j <= 360; ++j)
                for (int i = 0; i <= 195; ++i) {
                    float x = -505 + i, z = -190 + j;
                    v.Add(new Vector3(x, terrain.SampleAshSurface(x,z) + 0.04f, z));
                    u.Add(new Vector2(x,z) / 8f);
                }
            for (int j = 0; j < 360; ++j)
                for (int i = 0; i < 195; ++i) {
                    int a = j*196 + i;
                    if (Ridge(v[a].x + .5f, v[a].z + .5f) >= 20f) Quad(t, a+1,a,a+195+1,a+195+2);
                }
            // Rendered without a collider; collision comes from the coarser grid.
            AddMesh("Exposed canyon surface", v,u,t, true, false);
        }
        private void BuildPassage(ITerrain terrain)
        {
            // The passage is centred between route points 4 and 5; local z runs along that leg and
            // local x across it.
            Vector2 a = Route[4], b = Route[5], mid = (a + b) * .5f, d = (b - a).normalized;
            Vector3 anchor = new Vector3(mid.x, terrain.SampleAshSurface(mid.x, mid.y), mid.y);
            Mesh mesh = NestCave.BuildRockMesh(p => {
                // The ellipsoidal envelope reaches 49 at local x -11, z 0 and shrinks to zero at x
                // -98 or 76 and at z ±77. Sine roughness fades in over the first 12 units of
                // radius.
                float radius = 49f * Mathf.Pow(Mathf.Clamp01(1f - Mathf.Pow((p.x+11f)/87f,2f) - Mathf.Pow(p.z/77f,2f)), .65f);
                radius += (1.3f*Mathf.Sin(p.x*.14f + p.z*.06f) + Mathf.Sin(p.z*.20f)) * Mathf.SmoothStep(0f,1f,radius/12f);
                // Local (x, z) maps to world XZ through d and its perpendicular; rel is the height
                // above the ash surface at that point, measured from the anchor.
                Vector2 w = mid + d * p.z + new Vector2(d.y, -d.x) * p.x;
                float floor = terrain.SampleAshSurface(w.x,w.y) - anchor.y;
                float rel = p.y - floor;
                // Takes the smallest of three bounds: the radius above ground, 10 below ground,
                // and radius minus 0.6.
                float value = Mathf.Min(Mathf.Min(radius - rel, rel + 10f), radius - 0.6f);
                float drift = NestRegionEnvironment.Distance(w, Route);
                // The sill is 22 on the route and reaches 0 at 29 away. Inside that width and
                // height capillary is positive, so the field there comes out negative.
                float sill = 22f * Mathf.Pow(Mathf.Clamp01(1f - Mathf.Pow(drift/29f,4f)),.25f);
                float capillary = Mathf.Min(29f - drift, sill - rel);
                float cavity = Mathf.Min(value, -capillary);
                // When the opening is requested, points within the river's half width plus 45 of
                // the course also get a negative value.
                if (LowWaterOpening.Requested) {
                    LowWaterLandscape.CourseSample(w, out float distance, out _, out float progress);
                    float wetHalfWidth = LowWaterLandscape.RiverHalfWidth(progress);
                    float openHalfWidth = wetHalfWidth + 45f - distance;
                    cavity = Mathf.Min(cavity, -openHalfWidth);
                }
                return cavity;
            }, new Vector3(-104f,-12f,-82f), 76, 28, 60, 2.75f);
            meshes.Add(mesh);
            var root = new GameObject("Eroded fin passage — open at both ends");
            root.transform.SetParent(transform, false);
            root.transform.position = anchor;
            root.transform.rotation = Quaternion.Euler(0f, Mathf.Atan2(d.x,d.y) * Mathf.Rad2Deg, 0f);
            Material source = Resources.Load<Material>("Materials/NestArchSandstone");
            // Throws instead of rendering with missing assets.
            if (source == null) throw new InvalidOperationException("Missing arch sandstone material");
            passageMaterial = new Material(source) {
                name = "Warm fine-grained arch sandstone"
            };
            TextAsset grain = Resources.Load<TextAsset>("Terrain/SecondaryArch/grain");
            if (grain == null) throw new InvalidOperationException("Missing authored arch grain");
            byte[] bytes = grain.bytes;
            // The grain file starts with a 4-byte ASCII tag, followed by an int32 resolution at
            // byte 4, floats at bytes 8 and 12, and then two-byte RG16 texels from byte 16. At
            // resolution 128 the file must be exactly 16 + 128³ × 2 = 4,194,320 bytes.
            if (bytes.Length < 16 || System.Text.Encoding.ASCII.GetString(bytes, 0, 4) != "CSN1")
                throw new InvalidOperationException("Invalid arch grain header");
            int resolution = BitConverter.ToInt32(bytes, 4);
            if (resolution != 128 || bytes.Length != 16 + resolution*resolution*resolution*2)
                throw new InvalidOperationException("Invalid arch grain dimensions");
            passageGrain = new Texture3D(resolution, resolution, resolution, TextureFormat.RG16, true) {
                name = "Authored sandstone grain", wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Trilinear
            };
            // The texel data begins after the 16-byte header; Apply builds mips and drops the CPU
            // copy.
            passageGrain.SetPixelData(bytes, 0, 16);
            passageGrain.Apply(true, true);
            passageMaterial.SetTexture("_GrainVolume", passageGrain);
            passageMaterial.SetFloat("_VolumeFrequency", BitConverter.ToSingle(bytes, 8));
            passageMaterial.SetFloat("_VolumeSpan", BitConverter.ToSingle(bytes, 12));
            passageMaterial.SetFloat("_VolumeSize", resolution);
            root.AddComponent<MeshFilter>().sharedMesh = mesh;
            root.AddComponent<MeshRenderer>().sharedMaterial = passageMaterial;
            // The collider is built from the same mesh the renderer draws.
            BasaltCollision.Attach(root, mesh);
        }
        /// <summary>
        /// Splits four corners given in order into the triangles a-b-c and a-c-d.
        /// </summary>
        private static void Quad(List<int> t,int a,int b,int c,int d) { t.Add(a); t.Add(b); t.Add(c); t.Add(a); t.Add(c); t.Add(d); }
        /// <summary>
        /// Builds a welded mesh only to get smooth normals, then rebuilds it unwelded with per-face
        /// UVs; render and collide choose which components the child gets.
        /// </summary>
        private void AddMesh(string label,List<Vector3> vertices,List<Vector2> uv,List<int> triangles,bool render,bool collide = true)
        {
            // 32-bit indices are needed because the surface grid alone has 70,756 vertices, more
            // than 16-bit indices can address.
            var m = new Mesh { name = label, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            m.SetVertices(vertices); m.SetTriangles(triangles,0); m.SetUVs(0,uv);
            m.RecalculateNormals();
            Vector3[] smooth = m.normals;
            // Unweld every triangle so each face gets a planar UV projection along its dominant
            // axis, while keeping the smooth normals of the welded mesh.
            var flatVertices=new List<Vector3>(); var flatNormals=new List<Vector3>();
            var flatUv=new List<Vector2>(); var flatTriangles=new List<int>();
            for(int i=0;i<triangles.Count;i+=3)
            {
                // The dominant axis of the face normal picks the projection: XZ when y dominates,
                // otherwise ZY when x beats z, else XY, all divided by 8.
                var face=Vector3.Cross(vertices[triangles[i+1]]-vertices[triangles[i]],vertices[triangles[i+2]]-vertices[triangles[i]]).normalized;
                for(int j=0;j<3;++j)
                {
                    int index=triangles[i+j]; Vector3 vertex=vertices[index];
                    flatVertices.Add(vertex); flatNormals.Add(smooth[index]);
                    // Each corner becomes its own vertex, so the indices simply count upward.
                    flatTriangles.Add(flatTriangles.Count);
                    flatUv.Add(Mathf.Abs(face.y) > Mathf.Abs(face.x) && Mathf.Abs(face.y) > Mathf.Abs(face.z)
                        ? new Vector2(vertex.x, vertex.z)/8f
                        : Mathf.Abs(face.x) > Mathf.Abs(face.z) ? new Vector2(vertex.z, vertex.y)/8f : new Vector2(vertex.x, vertex.y)/8f);
                }
            }
            // The welded data is replaced; each corner keeps the smooth normal of its original
            // vertex.
            m.Clear(); m.SetVertices(flatVertices); m.SetNormals(flatNormals); m.SetTriangles(flatTriangles,0); m.SetUVs(0,flatUv);
            m.RecalculateTangents(); m.RecalculateBounds(); meshes.Add(m);
            var root=new GameObject(label); root.transform.SetParent(transform,false);
            if(collide) BasaltCollision.Attach(root,m);
            if(render) { root.AddComponent<MeshFilter>().sharedMesh=m; root.AddComponent<MeshRenderer>().sharedMaterial=material; }
        }
        /// <summary>
        /// Releases everything created here, including the passage mesh, which was added to meshes.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var mesh in meshes)
                if (mesh != null)
                {
                    if (Application.isPlaying) Destroy(mesh); else DestroyImmediate(mesh);
                }
            if (material != null)
            {
                if (Application.isPlaying) Destroy(material); else DestroyImmediate(material);
            }
            if (passageMaterial != null)
            {
                if (Application.isPlaying) Destroy(passageMaterial); else DestroyImmediate(passageMaterial);
            }
            if (passageGrain != null)
            {
                if (Application.isPlaying) Destroy(passageGrain); else DestroyImmediate(passageGrain);
            }
        }
    }
}
