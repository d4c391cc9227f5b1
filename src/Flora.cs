/*
 * Builds all procedural vegetation for a Cinder level: reed clusters, ember-bulb clusters and
 * spire fungi. Each is a mesh generated on the fly, given one shared flora material, and placed on
 * the ash terrain. Scatter first creates the material and a "Flora" root, then runs three
 * ring-shaped site searches around the origin and adds extra clusters at authored "ambient-patch"
 * markers. Every random choice comes from ValueNoise or UniformHash01 seeded from
 * CinderConfig.Seed plus fixed offsets, so the same seed rebuilds the same layout. Per-item meshes
 * are merged into one mesh per cluster and the temporary pieces are destroyed, and colours are
 * pulled toward a ground tint sampled from the terrain's region accent.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Cinder
{
    public static class Flora
    {
        /// <summary>
        /// FloraEdibleRadius sets both the edible sphere collider and Edible.Init's radius, and it
        /// is also the 1.2 upper bound of the reed-width, lobe-width and lobe-angle factors below,
        /// so changing it changes plant shapes too.
        /// </summary>
        const float FloraEdibleMass = 2f;
        const float FloraEdibleWater = 8f;
        const float FloraEdibleRadius = 1.2f;
        /// <summary>
        /// Added to CinderConfig.Seed in every seed derived here; ember bulbs add a further 40000
        /// and spires 80000, so the three kinds draw from separate seed ranges.
        /// </summary>
        const int FloraSeedOffset = 90000;

        /// <summary>
        /// Each site search tries up to six rays. Every retry turns 17° further and adds a noise
        /// jitter centred on zero and scaled by 50°.
        /// </summary>
        const int SiteSearchAttempts = 6;
        const float SiteSearchAngleStepDeg = 17f;
        const float SiteSearchJitterDeg = 50f;
        // Minimum ash depth (metres) for any probed site to count as "open".
        const float OpenAshMinDepth = 1.05f;

        /// <summary>
        /// Reed clusters use 5..12 reeds, or 18..30 on mound clusters. Their probe rays run from 20
        /// m to 480 m in 6 m steps, which is 77 probes per ray.
        /// </summary>
        const int ReedClusterCount = 60;
        const int ReedsPerClusterMin = 5;
        const int ReedsPerClusterMax = 12;
        const float ReedSearchMinRadius = 20f;
        const float ReedSearchMaxRadius = 480f;
        const float ReedSearchStep = 6f;
        const float ReedClusterScatterRadius = 1.25f;
        const float ReedHeightMin = 0.45f;
        const float ReedHeightMax = 1.15f;
        const float ReedWidthBase = 0.13f;
        const float ReedLeanMaxDeg = 12f;
        const float ReedFootprintRadius = 0.1f;
        const float ReedSinkMargin = 0.1f;

        /// <summary>
        /// Sulfur-accent bulb sites need 12 m of ash. If no such site is found, the fallback search
        /// accepts 6 m.
        /// </summary>
        const int EmberBulbClusterCount = 25;
        const int BulbsPerClusterMin = 2;
        const int BulbsPerClusterMax = 4;
        const float EmberBulbClusterScatterRadius = 3f;
        const float EmberBulbSearchMinRadius = 40f;
        const float EmberBulbSearchMaxRadius = 460f;
        const float EmberBulbSearchStep = 8f;
        const float EmberBulbMinAshDepth = 12f;
        const float EmberBulbFallbackMinAshDepth = 6f;
        const float EmberBulbHeightMin = 0.4f;
        const float EmberBulbHeightMax = 0.9f;
        const float BulbFootprintRadius = 0.25f;
        const float BulbSinkMargin = 0.1f;

        /// <summary>
        /// Twelve spires at 4..8 m tall. The base radius is 9% of the height, so a 6 m spire has a
        /// 0.54 m base.
        /// </summary>
        const int SpireCount = 12;
        const float SpireSearchMinRadius = 60f;
        const float SpireSearchMaxRadius = 420f;
        const float SpireSearchStep = 8f;
        const float SpireMinAshDepth = 6f;
        const float SpireHeightMin = 4f;
        const float SpireHeightMax = 8f;
        const int SpireSides = 12;
        const int SpireRings = 12;
        const float SpireBaseRadiusFactor = 0.09f;
        const float SpireSinkMargin = 0.1f;
        /// <summary>
        /// Scales for the per-vertex sway weight written to uv0.x. Reeds use weight × v, bulbs
        /// clamp to 0.15, and the top of the spire stalk reaches 0.35.
        /// </summary>
        const float ReedSwayWeight = 1f;
        const float BulbSwayMax = 0.15f;
        const float SpireSwayMax = 0.35f;
        /// <summary>
        /// Fraction of the ground tint blended into plant colours by TintRGB. 0.22 means 78% of the
        /// plant's own colour is kept.
        /// </summary>
        public const float GroundTintStrength = 0.22f;

        /// <summary>
        /// Alpha stays 0 on every non-ember colour. Only EmberCoreColor carries 0.75 alpha, which
        /// each lobe then scales by its emberFactor.
        /// </summary>
        static readonly Color ReedBaseColor = new Color(0.28f, 0.27f, 0.24f, 0f);
        static readonly Color ReedRustTipColor = new Color(0.48f, 0.33f, 0.24f, 0f);
        static readonly Color HuskColor = new Color(0.14f, 0.10f, 0.08f, 0f);
        static readonly Color EmberCoreColor = new Color(0.9f, 0.42f, 0.16f, 0.75f);
        static readonly Color EmberEmissiveColor = new Color(0.85f, 0.24f, 0.06f);
        static readonly Color SpireCreamColor = new Color(0.34f, 0.33f, 0.30f, 0f);
        static readonly Color SpireGillColor = new Color(0.27f, 0.26f, 0.245f, 0f);

        // Ground variation for vegetation meshes. Keep these colors muted so each
        // mineral accent remains detectable without replacing the charred-black substrate.
        static readonly Color NeutralAshTint = new Color(0.205f, 0.211f, 0.222f);
        static readonly Color RustGroundTint = new Color(0.30f, 0.25f, 0.22f);
        static readonly Color CopperGroundTint = new Color(0.26f, 0.28f, 0.28f);
        static readonly Color SulfurGroundTint = new Color(0.30f, 0.285f, 0.245f);
        /// <summary>
        /// Indexed directly by region accent value: 0 neutral, 1 rust, 2 copper, 3 sulfur.
        /// BuildReedCluster tests accent 1 and FindEmberBulbSite tests accent 3 against this order.
        /// </summary>
        static readonly Color[] GroundTintByAccent = new Color[]
        {
            NeutralAshTint, RustGroundTint, CopperGroundTint, SulfurGroundTint
        };

        /// <summary>
        /// Only AshTerrainGenerator exposes region accents; any other ITerrain gets the neutral
        /// tint. The accent must lie in 0..3 because it indexes the four-entry array directly.
        /// </summary>
        static Color SampleGroundTintAccent(ITerrain terrain, float x, float z)
        {
            AshTerrainGenerator ash = terrain as AshTerrainGenerator;
            if (ash == null)
            {
                return NeutralAshTint;
            }

            int accent = ash.SampleRegionAccent(x, z);
            return GroundTintByAccent[accent];
        }

        /// <summary>
        /// Public entry point for other systems that want the same accent-based ground colour the
        /// flora uses.
        /// </summary>
        public static Color SampleGroundTint(ITerrain terrain, float x, float z)
        {
            return SampleGroundTintAccent(terrain, x, z);
        }

        /// <summary>
        /// Both profile tables need exactly SpireRings + 1 = 13 entries, because BuildSpireMesh
        /// reads index 0..rings. Heights are fractions of the spire height, and radii are multiples
        /// of the base radius, widest at index 8 (1.75).
        /// </summary>
        static readonly float[] SpireProfileHeight = new float[]
        {
            0f, 0.08f, 0.20f, 0.36f, 0.52f, 0.65f, 0.70f, 0.72f, 0.77f, 0.86f, 0.94f, 0.985f, 1f
        };
        static readonly float[] SpireProfileRadius = new float[]
        {
            1f, 0.82f, 0.58f, 0.44f, 0.40f, 0.43f, 0.62f, 1.55f, 1.75f, 1.55f, 1.12f, 0.58f, 0.15f
        };

        /// <summary>
        /// Lerps only RGB and keeps the source alpha, so ember core alpha survives tinting.
        /// Example: reed base r 0.28 toward neutral 0.205 at 0.22 gives 0.28 − 0.075 × 0.22 ≈
        /// 0.2635.
        /// </summary>
        static Color TintRGB(Color c, Color tint, float t)
        {
            return new Color(
                Mathf.Lerp(c.r, tint.r, t),
                Mathf.Lerp(c.g, tint.g, t),
                Mathf.Lerp(c.b, tint.b, t),
                c.a);
        }

        /// <summary>
        /// A null terrain or a missing shader leaves the scene untouched; no root is created in
        /// either case. Each call builds its own material.
        /// </summary>
        public static void Scatter(Transform parent, ITerrain terrain)
        {
            if (terrain == null) return;

            Material mat = BuildFloraMaterial();
            if (mat == null) return;

            GameObject root = new GameObject("Flora");
            root.transform.SetParent(parent, false);

            // Reeds, bulbs and spires each run an independent search with their own seed indices,
            // so the order of these three calls does not change where each kind lands.
            ScatterReedClusters(root.transform, terrain, mat);
            ScatterEmberBulbClusters(root.transform, terrain, mat);
            ScatterSpires(root.transform, terrain, mat);

            // Authored patches take cluster indices from 20000 upward, apart from the 0-based
            // scattered indices and the 10000-based authored bulbs, so their seeds differ.
            int authoredOffset = 20000;
            foreach (var authored in LevelOverlay.ActiveFeatures(LevelOverlay.Kind.Marker))
            {
                // Only markers named exactly "ambient-patch" are decorated; other marker features
                // are skipped.
                if (authored.name != "ambient-patch") continue;

                Vector3 xz = new Vector3(authored.xz.x, 0f, authored.xz.y);
                BuildReedCluster(root.transform, terrain, terrain as AshTerrainGenerator, xz,
                    authoredOffset, mat);
                // The index decides the extras. 20000 % 3 = 2, so the first patch has no spire,
                // but 20000 % 5 = 0 gives it bulbs. 20001 % 3 = 0 gives the second patch a spire,
                // and its reeds also use the mound layout, which keys on the same % 3 test.
                if (authoredOffset % 3 == 0)
                    BuildSpire(root.transform, terrain, xz + new Vector3(4f, 0f, 2f), authoredOffset, mat);
                if (authoredOffset % 5 == 0)
                    BuildEmberBulbCluster(root.transform, terrain, xz + new Vector3(-3f, 0f, 3f),
                        authoredOffset, mat);
                authoredOffset++;
            }
        }

        /// <summary>
        /// Object.Destroy is not allowed outside play mode, so edit-time generation must use
        /// DestroyImmediate for the temporary meshes.
        /// </summary>
        static void DestroyTemporary(Object value)
        {
            if (Application.isPlaying) Object.Destroy(value);
            else Object.DestroyImmediate(value);
        }

        // Places ember-bulb clusters at authored points.
        public static void SpawnAuthoredEmberBulbs(Transform parent, ITerrain terrain,
            IEnumerable<Vector2> points)
        {
            if (terrain == null) return;
            Material mat = BuildFloraMaterial();
            if (mat == null) return;

            // Starts at 10000 so these clusters get seeds and names apart from the scattered
            // clusters 0..24.
            int index = 10000;
            foreach (Vector2 xz in points)
                BuildEmberBulbCluster(parent, terrain, new Vector3(xz.x, 0f, xz.y), index++, mat);
        }
        /// <summary>
        /// Places up to 480 mound-style reed clusters on moderate-relief mountain ground and
        /// returns the material they share; it returns null, placing nothing, when the shader is
        /// missing.
        /// </summary>
        public static Material ScatterMountainScrub(Transform parent, ITerrain terrain)
        {
            Material mat = BuildFloraMaterial();
            if (mat == null) return null;
            int placed = 0;
            // Stops at 480 placements or 24000 candidates, whichever comes first, so sparse
            // terrain simply ends with fewer clusters.
            for (int attempt = 0; attempt < 24000 && placed < 480; attempt++)
            {
                // Positions come from a fixed hash seed, 91731, not CinderConfig.Seed. Even and
                // odd hash indices give x and z within ±495 m.
                float x = Mathf.Lerp(-495f, 495f, UniformHash01(91731, attempt * 2));
                float z = Mathf.Lerp(-495f, 495f, UniformHash01(91731, attempt * 2 + 1));
                float relief = NestRegionEnvironment.Relief(x, z);
                // Rejects kept-clear spots, relief outside 16..112, points within 45 m of a road,
                // and points where the sine/cosine band pattern falls below 0.65. The band test
                // thins the scrub into patches.
                if (LowWaterLandscape.KeepClear(new Vector2(x, z)) || relief < 16f || relief > 112f ||
                    NestRegionEnvironment.RoadDistance(x, z) < 45f ||
                    Mathf.Sin(x * 0.036f + Mathf.Sin(z * 0.024f) * 2f) + Mathf.Cos(z * 0.047f) < 0.65f) continue;
                // Central differences across 4 m give the ash-surface slope along x and z.
                float dX = (terrain.SampleAshSurface(x + 2f, z) - terrain.SampleAshSurface(x - 2f, z)) / 4f;
                float dZ = (terrain.SampleAshSurface(x, z + 2f) - terrain.SampleAshSurface(x, z - 2f)) / 4f;
                // 0.3025 is 0.55², so the squared-gradient test keeps slopes up to 0.55 rise per
                // metre, about 29°.
                if (dX * dX + dZ * dZ > 0.3025f) continue;
                bool nearAscent = false;
                // Every ascent is checked; being within 23 m of any one rejects the point.
                foreach (Vector3[] ascent in NestRegionEnvironment.Ascents)
                {
                    NestRegionEnvironment.AscentSample(new Vector2(x, z), ascent, out float distance, out float _);
                    if (distance < 23f) nearAscent = true;
                }
                if (nearAscent) continue;
                // attempt × 3 is always a multiple of 3, so every scrub cluster takes the mound
                // branch in BuildReedCluster: 18..30 reeds, 1.4..2.5 m tall.
                BuildReedCluster(parent, terrain, terrain as AshTerrainGenerator, new Vector3(x, 0f, z),
                    attempt * 3, mat);
                placed++;
            }
            Debug.Log("[NestEnvironment] Mountain scrub clusters: " + placed);
            return mat;
        }

        /// <summary>
        /// Creates a fresh material on each call. Callers share the result across all the clusters
        /// they build.
        /// </summary>
        static Material BuildFloraMaterial()
        {
            Shader shader = Shader.Find("Cinder/Flora");
            if (shader == null)
            {
                Debug.LogError("[Cinder] Shader 'Cinder/Flora' not found; flora left unbuilt.");
                return null;
            }
            // HideAndDontSave keeps the runtime material out of the hierarchy and out of saved
            // scenes.
            Material mat = new Material(shader)
            {
                name = "FloraMat",
                hideFlags = HideFlags.HideAndDontSave
            };
            // Only the emissive colour and the spire texture are set here; per-plant colour comes
            // from vertex colours.
            mat.SetColor("_EmberColor", EmberEmissiveColor);
            Texture2D fungalCap = Resources.Load<Texture2D>("Terrain/fungalcap_albedo_v1");
            mat.SetTexture("_SpireTex", fungalCap);
            return mat;
        }

        /// <summary>
        /// Runs only when the active scenario enables edible flora. The sphere sits at the cluster
        /// origin, the centre's surface point. Spires never call this.
        /// </summary>
        static void AttachFloraEdible(GameObject clusterGo)
        {
            if (!ScenarioDirector.Active.FloraEdible) return;

            SphereCollider col = clusterGo.AddComponent<SphereCollider>();
            col.center = Vector3.zero;
            col.radius = FloraEdibleRadius;

            Edible edible = clusterGo.AddComponent<Edible>();
            edible.Init(FloraEdibleMass, FloraEdibleWater, FloraEdibleRadius, false, true);
        }

        /// <summary>
        /// 60 clusters at 6° spacing cover the full 360°. A cluster whose ray search finds no open
        /// ash is just skipped.
        /// </summary>
        static void ScatterReedClusters(Transform parent, ITerrain terrain, Material mat)
        {
            AshTerrainGenerator ash = terrain as AshTerrainGenerator;

            for (int c = 0; c < ReedClusterCount; c++)
            {
                float angleDeg = 6f * c;
                // Seed indices 0..59 here, 60..84 for bulbs and 85..96 for spires, so each search
                // jitters its rays differently.
                int seedIndex = c;

                if (!FindOpenAshSite(terrain, angleDeg, seedIndex,
                    ReedSearchMinRadius, ReedSearchMaxRadius, ReedSearchStep, OpenAshMinDepth,
                    out Vector3 center))
                    continue;

                BuildReedCluster(parent, terrain, ash, center, c, mat);
            }
        }

        /// <summary>
        /// Builds one cluster as a single merged mesh. Reed offsets are local to a GameObject
        /// placed at the centre's ash surface, and the result is registered as edible when the
        /// scenario allows.
        /// </summary>
        static void BuildReedCluster(Transform parent, ITerrain terrain,
            AshTerrainGenerator ash, Vector3 center, int clusterIndex, Material mat)
        {
            float surfaceY = terrain.SampleAshSurface(center.x, center.z);
            // Each index × 977 gives a distinct cluster seed; the same index always reproduces the
            // same cluster.
            int clusterSeed = CinderConfig.Seed + FloraSeedOffset + clusterIndex * 977;

            int reedSpread = ReedsPerClusterMax - ReedsPerClusterMin + 1;
            bool reedAuthoredMound = clusterIndex % 3 == 0;
            // Mound clusters (index divisible by 3) get 18 + (|seed + 613| mod 13) = 18..30 reeds;
            // others get 5 + (mod 8) = 5..12.
            int reedCount = reedAuthoredMound
                ? 18 + Mathf.Abs(clusterSeed + 613) % 13
                : ReedsPerClusterMin + Mathf.Abs(clusterSeed + 613) % reedSpread;

            // Rust-accent ground (accent 1) swaps the tip colour to the rust tint. The base colour
            // always starts from ReedBaseColor.
            bool fossiliferousKhaki = ash != null && ash.SampleRegionAccent(center.x, center.z) == 1;
            Color reedBase = fossiliferousKhaki ? ReedRustTipColor : ReedBaseColor;
            Color groundTint = SampleGroundTintAccent(terrain, center.x, center.z);
            Color tintedReedBase = TintRGB(ReedBaseColor, groundTint, GroundTintStrength);
            Color tintedReedTip = TintRGB(reedBase, groundTint, GroundTintStrength);
            // Mound clusters replace the tinted colours with fixed ones; the red channel of the
            // base reads BulbSwayMax's 0.15 and the tip's green EmberBulbHeightMin's 0.4. Both are
            // then scaled below, so ground tint does not affect them.
            if (reedAuthoredMound)
            {
                tintedReedBase = new Color(BulbSwayMax, 0.200f, 0.190f, 0f);
                tintedReedTip = fossiliferousKhaki ? ReedRustTipColor :
                    new Color(0.360f, EmberBulbHeightMin, 0.340f, 0f);
                // Green ×0.8 and blue ×0.52, e.g. base (0.15, 0.20, 0.19) becomes (0.15, 0.16,
                // 0.0988).
                tintedReedBase = new Color(tintedReedBase.r, tintedReedBase.g * 0.80f,
                    tintedReedBase.b * 0.52f, tintedReedBase.a);
                tintedReedTip = new Color(tintedReedTip.r, tintedReedTip.g * 0.80f,
                    tintedReedTip.b * 0.52f, tintedReedTip.a);
            }

            CombineInstance[] combines = new CombineInstance[reedCount];
            for (int i = 0; i < reedCount; i++)
            {
                // Six noise streams with different coordinate strides and seed multipliers, so
                // appearance, spread, height, lean, yaw and shape vary independently per reed.
                float nAppear = ValueNoise.Sample(i * 2.3f, clusterIndex * 3.7f, clusterSeed + i * 53);
                float nSpread = ValueNoise.Sample(i * 1.7f, clusterIndex * 5.1f, clusterSeed + i * 89);
                float nHeight = ValueNoise.Sample(i * 4.1f, clusterIndex * 1.3f, clusterSeed + i * 131);
                float nLean = ValueNoise.Sample(i * 3.3f, clusterIndex * 2.9f, clusterSeed + i * 167);
                float nYaw = ValueNoise.Sample(i * 5.7f, clusterIndex * 0.7f, clusterSeed + i * 199);
                float nShape = ValueNoise.Sample(i * 0.9f, clusterIndex * 4.4f, clusterSeed + i * 233);

                float appearAngle = nAppear * Mathf.PI * 2f;
                // Polar scatter: radius up to 1.25 m, or 3.8 m on mounds, where z is also squashed
                // by 0.6 into a 3.8 × 2.28 m ellipse.
                float spreadRadius = nSpread *
                    (reedAuthoredMound ? 3.8f : ReedClusterScatterRadius);
                float lx = Mathf.Cos(appearAngle) * spreadRadius;
                float lz = Mathf.Sin(appearAngle) * spreadRadius * (reedAuthoredMound ? 0.600f : 1f);

                float worldX = center.x + lx;
                float worldZ = center.z + lz;

                float heightBase = reedAuthoredMound
                    ? Mathf.Lerp(1.4f, 2.5f, nHeight)
                    : Mathf.Lerp(ReedHeightMin, ReedHeightMax, nHeight);
                // Mound reeds shorten toward the rim: at nSpread 1 the height is ×0.4, so a 2.0 m
                // reed at the edge becomes 0.8 m.
                if (reedAuthoredMound) heightBase *= 1f - 0.6f * nSpread * nSpread;
                // Width is 0.13 m (0.32 m on mounds) times 0.8..1.2.
                float width = (reedAuthoredMound ? 0.32f : ReedWidthBase) *
                    Mathf.Lerp(0.8f, FloraEdibleRadius, nShape);

                // Tilt about X spans ±12° when the noise spans 0..1; yaw covers the full circle.
                float leanMag = (nLean - 0.5f) * 2f * ReedLeanMaxDeg;
                float yaw = nYaw * 360f;
                Quaternion localRot = Quaternion.Euler(leanMag, yaw, 0f);

                float worldRayWidth = 0.100f;
                // The settled height returned for the reed's own ground point minus the cluster's
                // surface height becomes the reed's local y, so reeds follow uneven ground under a
                // single cluster transform. settledRot replaces localRot for the reed.
                float sinkReed = SurfaceAdhesion.SettledInstance(terrain, worldX, worldZ,
                    worldRayWidth, 0.100f, true, localRot, out Quaternion settledRot) - surfaceY;

                // The hash phase varies blade heights and leans inside the reed and also seeds the
                // shader's sway phase in uv0.y.
                Mesh reedMesh = BuildReedBladeMesh(width, heightBase, tintedReedBase, tintedReedTip,
                    UniformHash01(clusterSeed + clusterIndex * 7919, i * 293));

                Matrix4x4 m = Matrix4x4.TRS(new Vector3(lx, sinkReed, lz), settledRot, Vector3.one);
                combines[i].mesh = reedMesh;
                combines[i].transform = m;
            }

            Mesh clusterMesh = new Mesh { name = "AshreedCluster" + clusterIndex };
            // Merged into one submesh with the per-reed matrices applied, giving a single draw for
            // the cluster.
            clusterMesh.CombineMeshes(combines, true, true);
            // Blade meshes are built without normals, so they are computed once on the merged
            // mesh.
            clusterMesh.RecalculateNormals();
            clusterMesh.RecalculateBounds();

            // The per-reed meshes are only inputs to CombineMeshes and are freed right after.
            for (int i = 0; i < combines.Length; i++)
                DestroyTemporary(combines[i].mesh);

            GameObject go = new GameObject("AshreedCluster" + clusterIndex);
            go.transform.SetParent(parent, false);
            go.transform.position = new Vector3(center.x, surfaceY, center.z);

            MeshFilter mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = clusterMesh;

            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            mr.receiveShadows = false;

            AttachFloraEdible(go);
        }

        /// <summary>
        /// Builds one reed as three ribbon blades 120° apart. Each has 7 rings of 3 vertices, 63
        /// vertices in all and 216 triangle indices. There are no normals; the caller computes them
        /// after merging.
        /// </summary>
        static Mesh BuildReedBladeMesh(float width, float height,
            Color baseColor, Color tipColor, float phase01)
        {
            const int bladeCount = 3;
            const int heightSegments = 6;
            const int sides = 3;
            const int verticesPerBlade = (heightSegments + 1) * sides;
            Vector3[] vertices = new Vector3[bladeCount * verticesPerBlade];
            Color[] colors = new Color[vertices.Length];
            Vector2[] uvs = new Vector2[vertices.Length];
            Vector4[] uv1 = new Vector4[vertices.Length];
            // 3 blades × 6 segments × 2 bands × 6 indices = 216.
            int[] triangles = new int[bladeCount * heightSegments * (sides - 1) * 6];

            for (int blade = 0; blade < bladeCount; blade++)
            {
                // Offsetting the phase by 0.37 per blade gives the three blades heights of
                // 65%..100% of the reed height.
                float bladeHeight = height * Mathf.Lerp(0.65f, 1f,
                    Mathf.Repeat(phase01 + blade * 0.37f, 1f));
                // Horizontal lean at the tip is 35%..70% of the blade's own height and grows with
                // v², so the root stays upright.
                float bladeLean = bladeHeight * Mathf.Lerp(0.35f, 0.70f,
                    Mathf.Repeat(phase01 + blade * 0.23f, 1f));
                Quaternion bladeYaw = Quaternion.Euler(0f, blade * 120f, 0f);

                for (int ring = 0; ring <= heightSegments; ring++)
                {
                    float v = ring / (float)heightSegments;
                    // Width narrows toward the tip, and the sine term pinches both ends. At v = 0
                    // the half-width is 0.18 of width/2; at v = 0.5 it is about 0.52 of width/2.
                    float radius = width * 0.5f * Mathf.Lerp(1f, 0.04f, v);
                    radius *= 0.18f + 0.82f * Mathf.Sin(Mathf.PI * v);
                    // This curve peaks near v ≈ 0.72 at about 0.82 × bladeHeight and drops to
                    // about 0.60 at v = 1, so the tip droops below its highest point.
                    float profileHeight = (v - 0.65f * v * v * v) * 1.7175f;
                    Vector3 center = new Vector3(bladeLean * v * v, bladeHeight * profileHeight, 0f);
                    // Ribbon tangent: vertical at the root, recurving toward the tip.
                    Vector3 tangent = new Vector3(2f * bladeLean * v,
                        bladeHeight * 1.7175f * (1f - 1.95f * v * v), 0f).normalized;
                    // Perpendicular to the tangent in the blade's XY plane; the middle vertex
                    // pushes out along it to give the ribbon a fold.
                    Vector3 side = new Vector3(-tangent.y, tangent.x, 0f);
                    int firstVertex = blade * verticesPerBlade + ring * sides;

                    // Back, side and forward points form a three-point cross-section. Each is
                    // rotated by the blade's yaw after being placed in blade space.
                    vertices[firstVertex] = bladeYaw * (center + Vector3.back * radius);
                    vertices[firstVertex + 1] = bladeYaw * (center + side * radius * 0.55f);
                    vertices[firstVertex + 2] = bladeYaw * (center + Vector3.forward * radius);
                    for (int corner = 0; corner < sides; corner++)
                    {
                        colors[firstVertex + corner] = Color.Lerp(baseColor, tipColor, v);
                        // uv0.x rises from 0 at the root to ReedSwayWeight at the tip, so the root
                        // stays anchored; uv0.y carries the reed's phase.
                        uvs[firstVertex + corner] = new Vector2(ReedSwayWeight * v, phase01);
                        // uv1 holds the across-ribbon coordinate 0, 0.5 or 1, height v, the tag
                        // value 1 (spire vertices use 2), and the blade's own phase.
                        uv1[firstVertex + corner] = new Vector4(corner * 0.5f, v, 1f,
                            Mathf.Repeat(phase01 + blade * 0.37f, 1f));
                    }

                    // The top ring only closes the previous segment and starts no new one.
                    if (ring == heightSegments) continue;
                    int indexBase = (blade * heightSegments + ring) * (sides - 1) * 6;
                    for (int band = 0; band < sides - 1; band++)
                    {
                        // Only bands 0–1 and 1–2 are filled, with no band from vertex 2 back to 0,
                        // so the cross-section stays an open V.
                        int triangle = indexBase + band * 6;
                        int lower = firstVertex + band;
                        triangles[triangle] = lower;
                        triangles[triangle + 1] = lower + 1;
                        triangles[triangle + 2] = lower + sides + 1;
                        triangles[triangle + 3] = lower;
                        triangles[triangle + 4] = lower + sides + 1;
                        triangles[triangle + 5] = lower + sides;
                    }
                }
            }

            Mesh mesh = new Mesh();
            mesh.SetVertices(vertices);
            mesh.SetColors(colors);
            mesh.SetUVs(0, uvs);
            mesh.SetUVs(1, uv1);
            mesh.SetTriangles(triangles, 0);
            return mesh;
        }

        /// <summary>
        /// 25 clusters at 14.4° spacing cover 360°, offset 15° from the reed rays.
        /// </summary>
        static void ScatterEmberBulbClusters(Transform parent, ITerrain terrain, Material mat)
        {
            for (int c = 0; c < EmberBulbClusterCount; c++)
            {
                float angleDeg = 14.4f * c + 15f;
                int seedIndex = ReedClusterCount + c;
                if (!FindEmberBulbSite(terrain, angleDeg, seedIndex, out Vector3 center)) continue;

                BuildEmberBulbCluster(parent, terrain, center, c, mat);
            }
        }

        /// <summary>
        /// First looks on AshTerrainGenerator terrain for deep ash (12 m) on sulfur ground, accent
        /// 3. If no ray succeeds, or the terrain has no accents, it falls back to an ordinary
        /// open-ash search at 6 m depth.
        /// </summary>
        static bool FindEmberBulbSite(ITerrain terrain, float angleDeg, int seedIndex, out Vector3 xz)
        {
            AshTerrainGenerator ash = terrain as AshTerrainGenerator;

            if (ash != null)
            {
                for (int a = 0; a < SiteSearchAttempts; a++)
                {
                    // Uses different hash strides (6.3, 401, 71) than FindOpenAshSite, so the
                    // fallback search probes different rays from this pass.
                    float jitter = (ValueNoise.Sample(seedIndex * 6.3f + a * 2.9f, a * 1.7f,
                        CinderConfig.Seed + FloraSeedOffset + seedIndex * 401 + a * 71) - 0.5f)
                        * SiteSearchJitterDeg;
                    float appearRad = (angleDeg + a * SiteSearchAngleStepDeg + jitter) *
                        Mathf.Deg2Rad;
                    Vector2 dir = new Vector2(Mathf.Cos(appearRad), Mathf.Sin(appearRad));

                    for (float r = EmberBulbSearchMinRadius; r <= EmberBulbSearchMaxRadius;
                        r += EmberBulbSearchStep)
                    {
                        float x = dir.x * r;
                        float z = dir.y * r;
                        // A point must pass depth, overlay exclusion and accent in that order; the
                        // first passing point along a ray wins, which favours the inner end of the
                        // ray.
                        if (terrain.SampleAshDepth(x, z) < EmberBulbMinAshDepth) continue;
                        if (LevelOverlay.ExcludesDressingPoint(x, z)) continue;
                        // Only sulfur-accent ground hosts ember bulbs on this pass.
                        if (ash.SampleRegionAccent(x, z) != 3) continue;
                        xz = new Vector3(x, 0f, z);
                        return true;
                    }
                }
            }

            return FindOpenAshSite(terrain, angleDeg, seedIndex,
                EmberBulbSearchMinRadius, EmberBulbSearchMaxRadius, EmberBulbSearchStep,
                EmberBulbFallbackMinAshDepth, out xz);
        }

        /// <summary>
        /// Builds one cluster of 2..4 bulbs merged into a single mesh, placed and made edible the
        /// same way as a reed cluster.
        /// </summary>
        static void BuildEmberBulbCluster(Transform parent, ITerrain terrain,
            Vector3 center, int clusterIndex, Material mat)
        {
            float surfaceY = terrain.SampleAshSurface(center.x, center.z);
            // The extra 40000 separates bulb seeds from reed seeds that share the same cluster
            // index.
            int clusterSeed = CinderConfig.Seed + FloraSeedOffset + 40000 + clusterIndex * 811;

            int bulbSpread = BulbsPerClusterMax - BulbsPerClusterMin + 1;
            int bulbCount = BulbsPerClusterMin + Mathf.Abs(clusterSeed + 271) % bulbSpread;

            Color groundTint = SampleGroundTintAccent(terrain, center.x, center.z);
            Color tintedHusk = TintRGB(HuskColor, groundTint, GroundTintStrength);
            // TintRGB keeps the core's 0.75 alpha while only its RGB moves toward the ground.
            Color tintedCore = TintRGB(EmberCoreColor, groundTint, GroundTintStrength);

            CombineInstance[] combines = new CombineInstance[bulbCount];
            for (int b = 0; b < bulbCount; b++)
            {
                float nAngle = ValueNoise.Sample(b * 2.9f, clusterIndex * 4.3f, clusterSeed + b * 61);
                float nRadius = ValueNoise.Sample(b * 1.3f, clusterIndex * 6.1f, clusterSeed + b * 97);
                float nSize = ValueNoise.Sample(b * 3.7f, clusterIndex * 2.2f, clusterSeed + b * 139);
                float nEmber = ValueNoise.Sample(b * 5.1f, clusterIndex * 1.6f, clusterSeed + b * 173);

                float angle = nAngle * Mathf.PI * 2f;
                // Bulbs spread over a disc up to 3 m around the centre.
                float radius = nRadius * EmberBulbClusterScatterRadius;
                float dx = Mathf.Cos(angle) * radius;
                float dz = Mathf.Sin(angle) * radius;
                float bx = center.x + dx;
                float bz = center.z + dz;

                float size = Mathf.Lerp(EmberBulbHeightMin, EmberBulbHeightMax, nSize);
                float yaw = nEmber * 360f;
                Quaternion yawRot = Quaternion.Euler(0f, yaw, 0f);

                // Settling uses a 0.25 m footprint and 0.1 m margin; as with reeds, subtracting
                // surfaceY gives a local offset from the cluster root.
                float sinkBulb = SurfaceAdhesion.SettledInstance(terrain, bx, bz,
                    BulbFootprintRadius, BulbSinkMargin, true, yawRot,
                    out Quaternion settledRot) - surfaceY;
                float phase01 = UniformHash01(clusterSeed + clusterIndex * 7919, b * 283 + 11);

                // The cluster seed plus the bulb index drives the bulb's lobe count, tilt and lobe
                // shapes.
                combines[b].mesh = BuildEmberBulbMesh(size, clusterSeed, b,
                    tintedHusk, tintedCore, phase01);
                combines[b].transform = Matrix4x4.TRS(new Vector3(dx, sinkBulb, dz), settledRot, Vector3.one);
            }

            Mesh clusterMesh = new Mesh { name = "EmberBulbCluster" + clusterIndex };
            clusterMesh.CombineMeshes(combines, true, true);
            clusterMesh.RecalculateNormals();
            clusterMesh.RecalculateBounds();

            for (int i = 0; i < combines.Length; i++)
                DestroyTemporary(combines[i].mesh);

            GameObject go = new GameObject("EmberBulbCluster" + clusterIndex);
            go.transform.SetParent(parent, false);
            go.transform.position = new Vector3(center.x, surfaceY, center.z);

            MeshFilter mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = clusterMesh;

            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            mr.receiveShadows = false;

            AttachFloraEdible(go);
        }

        /// <summary>
        /// Builds one bulb from 2 or 3 lobes set around a small ring. All lobes share one random
        /// tilt and a sink of 12% of size that pushes their bases below ground.
        /// </summary>
        static Mesh BuildEmberBulbMesh(float size, int seed, int bulbIndex,
            Color huskColor, Color coreColorBase, float sway01)
        {
            int bulbSeed = seed + bulbIndex * 1301;
            // lobeSpread is 2, so lobeCount is 2 + (|bulbSeed + 449| mod 2), either 2 or 3.
            int lobeSpread = 3 - 2 + 1;
            int lobeCount = 2 + Mathf.Abs(bulbSeed + 449) % lobeSpread;

            // Tilts 5°..15° about a horizontal axis pointing in a random yaw direction.
            float tiltAmount = Mathf.Lerp(5f, 15f, ValueNoise.Sample(bulbIndex * 2.1f, EmberBulbHeightMin, bulbSeed + 11));
            float tiltAngle = ValueNoise.Sample(bulbIndex * 1.3f, 0.8f, bulbSeed + 23) * 360f;
            Vector3 tiltAxis = (Quaternion.Euler(0f, tiltAngle, 0f) * Vector3.right);
            Quaternion tilt = Quaternion.AngleAxis(tiltAmount, tiltAxis);

            float sink = size * 0.12f;

            // Capacities match a lobe's exact size: 20 vertices (2 + 8 husk, 2 + 8 core) and 96
            // indices (32 triangles).
            List<Vector3> verts = new List<Vector3>(lobeCount * 20);
            List<Color> colors = new List<Color>(lobeCount * 20);
            List<Vector2> uvs = new List<Vector2>(lobeCount * 20);
            List<int> tris = new List<int>(lobeCount * 96);

            for (int lb = 0; lb < lobeCount; lb++)
            {
                int lobeSeed = bulbSeed + lb * 577;
                float nAngle = ValueNoise.Sample(lb * 3.3f, bulbIndex * 1.1f, lobeSeed + 31);
                float nRadius = ValueNoise.Sample(lb * 4.7f, bulbIndex * 2.3f, lobeSeed + 53);
                float nAspect = ValueNoise.Sample(lb * 1.9f, bulbIndex * 3.7f, lobeSeed + 79);
                float nPinch = ValueNoise.Sample(lb * 2.7f, bulbIndex * 0.6f, lobeSeed + 101);
                float nSize = ValueNoise.Sample(lb * 5.3f, bulbIndex * 1.9f, lobeSeed + 127);
                float nApex = ValueNoise.Sample(lb * 0.7f, bulbIndex * 4.1f, lobeSeed + 149);

                // Lobes are spaced evenly and each shifted by up to ±0.6 rad, about ±34°, when the
                // noise spans 0..1.
                float angle = (lb / (float)lobeCount) * Mathf.PI * 2f + (nAngle - 0.5f) * FloraEdibleRadius;
                float ringRadius = size * Mathf.Lerp(0.12f, 0.30f, nRadius);
                Vector3 offset = new Vector3(Mathf.Cos(angle) * ringRadius, 0f, Mathf.Sin(angle) * ringRadius);

                // Two-lobe bulbs get 1.15× taller lobes. Example: size 0.6 at mid noise gives 0.6
                // × 0.7 × 1.15 ≈ 0.48.
                float lobeHeightScale = lobeCount == 2 ? ReedHeightMax : 1f;
                float lobeHeight = size * Mathf.Lerp(0.55f, 0.85f, nSize) * lobeHeightScale;
                float lobeWidth = Mathf.Lerp(0.8f, FloraEdibleRadius, nAspect);
                // The pinch is passed as the lobe's Y scale, so 0.7..1 flattens lobes vertically.
                float lobeApexPinch = Mathf.Lerp(0.7f, 1f, nPinch);
                float emberFactor = Mathf.Lerp(0.7f, 1.3f, nApex);

                BuildEmberBulbLobe(verts, colors, uvs, tris,
                    lobeHeight, lobeWidth, lobeApexPinch, emberFactor, offset, tilt, sink,
                    lobeSeed, huskColor, coreColorBase, sway01);
            }

            Mesh bulbMesh = new Mesh { name = "EmberBulb" };
            bulbMesh.SetVertices(verts);
            bulbMesh.SetColors(colors);
            bulbMesh.SetUVs(0, uvs);
            bulbMesh.SetTriangles(tris, 0);
            return bulbMesh;
        }

        /// <summary>
        /// Builds a lobe in local space and appends it to the shared lists. The husk is an
        /// eight-sided double pyramid, and inside it a smaller, rotated eight-sided core pokes out
        /// of the top. Vertices are then jittered, scaled, tilted, offset and sunk.
        /// </summary>
        static void BuildEmberBulbLobe(List<Vector3> verts, List<Color> colors,
            List<Vector2> uvs, List<int> tris,
            float size, float scaleXZ, float scaleY, float emberFactor,
            Vector3 offset, Quaternion tilt, float sink, int lobeSeed,
            Color huskColor, Color coreColorBase, float sway01)
        {
            const int octSides = 8;
            // The husk's widest ring sits at 30% of size with half-size radius; its tip is at 78%.
            float baseRadius = size * 0.5f;
            float baseY = size * 0.3f;
            float apexY = size * 0.78f;

            List<Vector3> lobeVerts = new List<Vector3>(20);
            List<Color> lobeColors = new List<Color>(20);
            List<Vector2> lobeUvs = new List<Vector2>(20);
            List<int> lobeTris = new List<int>(96);

            // Equals coreApexY before scaling, so SwayW reaches its full 0.15 exactly at the core
            // tip and 0 at the base.
            float coreApexYForWeight = size * 0.78f * ReedHeightMax;

            // Weights are taken from unscaled y before jitter and scaling, so they describe the
            // nominal shape.
            float SwayW(float ib)
            {
                if (coreApexYForWeight <= 0.0001f) return 0f;
                return Mathf.Clamp01(ib / coreApexYForWeight) * BulbSwayMax;
            }

            int huskBottom = lobeVerts.Count;
            lobeVerts.Add(Vector3.zero);
            lobeColors.Add(huskColor);
            lobeUvs.Add(new Vector2(SwayW(0f), sway01));

            int huskTop = lobeVerts.Count;
            lobeVerts.Add(new Vector3(0f, apexY, 0f));
            lobeColors.Add(huskColor);
            lobeUvs.Add(new Vector2(SwayW(apexY), sway01));

            int huskRingStart = lobeVerts.Count;
            for (int i = 0; i < octSides; i++)
            {
                float a = i / (float)octSides * Mathf.PI * 2f;
                lobeVerts.Add(new Vector3(Mathf.Cos(a) * baseRadius, baseY, Mathf.Sin(a) * baseRadius));
                lobeColors.Add(huskColor);
                lobeUvs.Add(new Vector2(SwayW(baseY), sway01));
            }

            // Bottom and top fans use opposite index order so both halves face outward.
            for (int i = 0; i < octSides; i++)
            {
                int curr = huskRingStart + i;
                int next = huskRingStart + ((i + 1) % octSides);
                lobeTris.Add(huskBottom);
                lobeTris.Add(curr);
                lobeTris.Add(next);
                lobeTris.Add(huskTop);
                lobeTris.Add(next);
                lobeTris.Add(curr);
            }

            float coreRadius = size * 0.2f;
            float coreBottomY = apexY * 0.45f;
            float coreRingY = apexY * 0.8f;
            // The core tip is 1.15 × apexY, e.g. 0.897 × size against the husk's 0.78 × size, so
            // it sticks out above the husk.
            float coreApexY = apexY * ReedHeightMax;
            // Only alpha is scaled: 0.75 × 0.7..1.3 gives 0.525..0.975.
            Color coreColor = new Color(coreColorBase.r, coreColorBase.g, coreColorBase.b, coreColorBase.a * emberFactor);

            int coreBottom = lobeVerts.Count;
            lobeVerts.Add(new Vector3(0f, coreBottomY, 0f));
            lobeColors.Add(coreColor);
            lobeUvs.Add(new Vector2(SwayW(coreBottomY), sway01));

            int coreTop = lobeVerts.Count;
            lobeVerts.Add(new Vector3(0f, coreApexY, 0f));
            lobeColors.Add(coreColor);
            lobeUvs.Add(new Vector2(SwayW(coreApexY), sway01));

            int coreRingStart = lobeVerts.Count;
            for (int i = 0; i < octSides; i++)
            {
                // Turning the core ring 0.3 rad keeps its edges off the husk's ring edges.
                float a = i / (float)octSides * Mathf.PI * 2f + 0.3f;
                lobeVerts.Add(new Vector3(Mathf.Cos(a) * coreRadius, coreRingY, Mathf.Sin(a) * coreRadius));
                lobeColors.Add(coreColor);
                lobeUvs.Add(new Vector2(SwayW(coreRingY), sway01));
            }

            for (int i = 0; i < octSides; i++)
            {
                int curr = coreRingStart + i;
                int next = coreRingStart + ((i + 1) % octSides);
                lobeTris.Add(coreBottom);
                lobeTris.Add(curr);
                lobeTris.Add(next);
                lobeTris.Add(coreTop);
                lobeTris.Add(next);
                lobeTris.Add(curr);
            }

            // Seeded radial jitter per vertex, then the lobe's own scaling.
            for (int i = 0; i < lobeVerts.Count; i++)
            {
                Vector3 v = lobeVerts[i];
                // Bump is up to ±8% of size when the noise spans 0..1.
                float bump = (ValueNoise.Sample(i * 1.31f + lobeSeed * 0.003f, lobeSeed * 0.017f, lobeSeed + i * 17) - 0.5f) * 2f *
                    (size * 0.08f);
                Vector2 radial = new Vector2(v.x, v.z);
                float rLen = radial.magnitude;
                // On-axis vertices have no radial direction, so their bump moves them vertically
                // instead.
                if (rLen > 0.0001f)
                {
                    Vector2 n = radial / rLen;
                    v.x += n.x * bump;
                    v.z += n.y * bump;
                }
                else
                {
                    v.y += bump;
                }

                // Scaling comes after jitter, so the bumps stretch with the lobe.
                v.x *= scaleXZ;
                v.z *= scaleXZ;
                v.y *= scaleY;

                lobeVerts[i] = v;
            }

            // Lobe-local indices start at 0 and must be shifted by the vertices already in the
            // shared list.
            int start = verts.Count;
            for (int i = 0; i < lobeVerts.Count; i++)
            {
                // Rotation happens about the lobe's own base before the ring offset, so each lobe
                // tilts in place; the sink is applied last in bulb space.
                Vector3 world = tilt * lobeVerts[i] + offset;
                world.y -= sink;
                verts.Add(world);
                colors.Add(lobeColors[i]);
                uvs.Add(lobeUvs[i]);
            }
            for (int i = 0; i < lobeTris.Count; i++)
                tris.Add(start + lobeTris[i]);
        }

        /// <summary>
        /// 12 spires at 30° spacing cover 360°, offset 8°. A spire whose search finds no site is
        /// skipped.
        /// </summary>
        static void ScatterSpires(Transform parent, ITerrain terrain, Material mat)
        {
            for (int s = 0; s < SpireCount; s++)
            {
                float angleDeg = 30f * s + 8f;
                int seedIndex = ReedClusterCount + EmberBulbClusterCount + s;
                if (!FindOpenAshSite(terrain, angleDeg, seedIndex,
                    SpireSearchMinRadius, SpireSearchMaxRadius, SpireSearchStep,
                    SpireMinAshDepth, out Vector3 xz)) continue;

                BuildSpire(parent, terrain, xz, s, mat);
            }
        }

        /// <summary>
        /// Builds and places a single spire; unlike reeds and bulbs it gets no edible collider.
        /// </summary>
        static void BuildSpire(Transform parent, ITerrain terrain,
            Vector3 xz, int index, Material mat)
        {
            // The extra 80000 keeps spire seeds apart from reed and bulb seeds.
            int seed = CinderConfig.Seed + FloraSeedOffset + 80000 + index * 941;

            // Height is 4..8 m; nSway below is used only as the spire's yaw.
            float nHeight = ValueNoise.Sample(index * 3.1f, EmberBulbHeightMax, seed + 37);
            float height = Mathf.Lerp(SpireHeightMin, SpireHeightMax, nHeight);

            float nSway = ValueNoise.Sample(index * 1.9f, 1.7f, seed + 71);

            Color groundTint = SampleGroundTintAccent(terrain, xz.x, xz.z);
            Color tintedCream = TintRGB(SpireCreamColor, groundTint, GroundTintStrength);
            Color tintedGill = TintRGB(SpireGillColor, groundTint, GroundTintStrength);

            float phase01 = UniformHash01(seed + 149, index * 431);
            // The mesh is built in local space before the GameObject exists; placement and
            // settling only move the transform.
            Mesh spireMesh = BuildSpireMesh(height, index, seed,
                tintedCream, tintedGill, phase01);

            GameObject go = new GameObject("SpireFungus" + index);
            go.transform.SetParent(parent, false);
            float surfaceY = terrain.SampleAshSurface(xz.x, xz.z);
            go.transform.position = new Vector3(xz.x, surfaceY, xz.z);
            go.transform.rotation = Quaternion.Euler(0f, nSway * 360f, 0f);

            float baseRadius = height * SpireBaseRadiusFactor;
            // Settling uses the same base radius the mesh uses, e.g. 0.54 m for a 6 m spire.
            SurfaceAdhesion.Settle(go.transform, terrain, baseRadius, 0.1f, true);

            MeshFilter mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = spireMesh;

            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            mr.receiveShadows = false;
        }

        /// <summary>
        /// Builds a closed 12-sided spire of 13 rings with a bottom centre vertex and a raised top
        /// cap. The default path takes its profile from the two tables; legacyProfile keeps the
        /// procedural stalk and gill profile instead.
        /// </summary>
        static Mesh BuildSpireMesh(float height, int spireIndex, int seed,
            Color creamColor, Color gillColor, float sway01, bool legacyProfile = false)
        {
            int sides = SpireSides;
            int rings = SpireRings;
            int capVertex;

            // bulbSwayWeight is 0.15 × base radius, e.g. 0.081 m for a 6 m spire. It is used as
            // the legacy top radius and as the height of the cap above the last ring.
            float baseRadius = height * SpireBaseRadiusFactor;
            float stalkSwayWeight = SpireSwayMax;
            float bulbSwayWeight = baseRadius * BulbSwayMax;

            float[] ringHeights = new float[rings + 1];
            float[] ringRadii = new float[rings + 1];

            for (int i = 0; i <= rings; i++)
            {
                float f = (float)i / rings;
                float jitter = ValueNoise.Sample(i * 1.7f, spireIndex * 0.5f, seed + i * 53);
                float siderJitter = Mathf.Lerp(0.92f, 1.08f, jitter);

                ringHeights[i] = height * f;

                // Legacy path: the stalk narrows to 42% by 65% height, a Gaussian bump peaks at
                // 80% height, and the last 12% blends toward bulbSwayWeight.
                float stalkR = Mathf.Lerp(baseRadius, baseRadius * 0.42f, Mathf.SmoothStep(0f, 1f, f / 0.65f));
                float gillBump = baseRadius * 0.85f * Mathf.Exp(-Mathf.Pow((f - 0.80f) / 0.14f, 2f));
                float profileR = stalkR + gillBump;

                ringRadii[i] = Mathf.Lerp(profileR, bulbSwayWeight, Mathf.SmoothStep(0f, 1f, (f - 0.88f) / 0.12f)) *
                    siderJitter;

                // The default path overwrites the legacy values. Example for 6 m: ring 8 sits at
                // 4.62 m with radius 0.54 × 1.75 ≈ 0.945 m before the ±8% jitter.
                if (!legacyProfile)
                {
                    ringHeights[i] = height * SpireProfileHeight[i];
                    ringRadii[i] = baseRadius * SpireProfileRadius[i] * siderJitter;
                }
            }

            // 1 base + 12 × 13 ring + 1 cap = 158 vertices.
            List<Vector3> verts = new List<Vector3>(1 + sides * (rings + 1) + 1);
            List<Color> colors = new List<Color>(verts.Capacity);
            List<Vector2> uvs = new List<Vector2>(verts.Capacity);
            List<Vector4> uv1 = new List<Vector4>(verts.Capacity);
            List<int> tris = new List<int>();

            int baseVertex = verts.Count;
            verts.Add(Vector3.zero);
            colors.Add(creamColor);
            uvs.Add(new Vector2(0f, sway01));
            uv1.Add(new Vector4(0.5f, 0.5f, 2f, 0f));

            int[] ringVertexIdx = new int[rings + 1];
            for (int i = 0; i <= rings; i++)
            {
                // Ring 8 is the widest table ring (1.75); only it takes the gill colour.
                Color rc = (i == 8) ? gillColor : creamColor;
                float stalkProfileT = ringHeights[i] / height;
                // Sway grows linearly with height to 0.35 at the top ring.
                float sway = stalkProfileT * stalkSwayWeight;

                ringVertexIdx[i] = verts.Count;
                for (int j = 0; j < sides; j++)
                {
                    float a = j / (float)sides * Mathf.PI * 2f;
                    verts.Add(new Vector3(Mathf.Cos(a) * ringRadii[i], ringHeights[i], Mathf.Sin(a) * ringRadii[i]));
                    colors.Add(rc);
                    uvs.Add(new Vector2(sway, sway01));
                    // uv1.xy is a top-down planar mapping that divides by 4 × base radius, so the
                    // widest 1.75 ring stays within 0.5 ± 0.4375. uv1.w is the normalised height.
                    uv1.Add(
                        new Vector4(
                            0.5f + Mathf.Cos(a) * ringRadii[i] / (height * SpireBaseRadiusFactor * 4f),
                            0.5f + Mathf.Sin(a) * ringRadii[i] / (height * SpireBaseRadiusFactor * 4f),
                            2f,
                            ringHeights[i] / height
                        )
                    );
                }
            }

            capVertex = verts.Count;
            // The cap vertex sits bulbSwayWeight above the top ring and carries the full stalk
            // sway.
            verts.Add(new Vector3(0f, height + bulbSwayWeight, 0f));
            colors.Add(creamColor);
            uvs.Add(new Vector2(stalkSwayWeight, sway01));
            uv1.Add(new Vector4(0.5f, 0.5f, 2f, 1f));

            // The bottom fan closes the base around the centre vertex.
            for (int j = 0; j < sides; j++)
            {
                int v0 = ringVertexIdx[0] + j;
                int v1 = ringVertexIdx[0] + ((j + 1) % sides);
                tris.Add(baseVertex);
                tris.Add(v0);
                tris.Add(v1);
            }

            // Two triangles per quad between consecutive rings; the modulo wraps the last side to
            // the first.
            for (int i = 0; i < rings; i++)
            {
                for (int j = 0; j < sides; j++)
                {
                    int r0 = ringVertexIdx[i] + j;
                    int r1 = ringVertexIdx[i] + ((j + 1) % sides);
                    int r2 = ringVertexIdx[i + 1] + j;
                    int r3 = ringVertexIdx[i + 1] + ((j + 1) % sides);

                    tris.Add(r0);
                    tris.Add(r2);
                    tris.Add(r1);
                    tris.Add(r1);
                    tris.Add(r2);
                    tris.Add(r3);
                }
            }

            // The cap fan uses the reverse order of the base fan so it faces upward.
            int topRing = ringVertexIdx[rings];
            for (int j = 0; j < sides; j++)
            {
                int v0 = topRing + j;
                int v1 = topRing + ((j + 1) % sides);
                tris.Add(capVertex);
                tris.Add(v1);
                tris.Add(v0);
            }

            Mesh mesh = new Mesh { name = "SpireFungus" };
            mesh.SetVertices(verts);
            mesh.SetColors(colors);
            mesh.SetUVs(0, uvs);
            mesh.SetUVs(1, uv1);
            mesh.SetTriangles(tris, 0);
            // Normals are recalculated here because the spire is used directly, with no later
            // merge.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        // Probes candidate sites along jittered rays outward from the origin until one
        // has at least `minAshDepth` of ash and is not excluded by the level overlay.
        // Returns false when nothing qualifies inside the probe range; the caller skips
        // that decoration. Shared by the reed, ember-bulb, and spire scatterers.
        static bool FindOpenAshSite(ITerrain terrain, float angleDeg, int seedIndex,
            float minRadius, float maxRadius, float step, float minAshDepth, out Vector3 xz)
        {
            for (int a = 0; a < SiteSearchAttempts; a++)
            {
                // Jitter derives from the seed index and attempt, so a given scatter slot probes
                // the same rays every run.
                float jitter = (ValueNoise.Sample(seedIndex * 7.1f + a * 3.3f, a * 1.1f,
                    CinderConfig.Seed + FloraSeedOffset + seedIndex * 353 + a * 61) - 0.5f)
                    * SiteSearchJitterDeg;
                float appearRad = (angleDeg + a * SiteSearchAngleStepDeg + jitter) * Mathf.Deg2Rad;
                Vector2 dir = new Vector2(Mathf.Cos(appearRad), Mathf.Sin(appearRad));

                // Spire rays probe 60..420 m in 8 m steps, 46 points; the first acceptable point
                // from the inner end is returned.
                for (float r = minRadius; r <= maxRadius; r += step)
                {
                    float x = dir.x * r;
                    float z = dir.y * r;
                    if (terrain.SampleAshDepth(x, z) >= minAshDepth &&
                        !LevelOverlay.ExcludesDressingPoint(x, z))
                    {
                        xz = new Vector3(x, 0f, z);
                        return true;
                    }
                }
            }

            // The out value must still be assigned when no site is found; callers skip on false
            // and never read it.
            xz = default;
            return false;
        }

        /// <summary>
        /// Forwards to the terrain generator's hash so flora and terrain share one hashing scheme.
        /// </summary>
        static float UniformHash01(int seed, int index)
        {
            return AshTerrainGenerator.UniformHash01(seed, index);
        }
    }
}
