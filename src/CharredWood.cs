/*
 * Scatters charred-wood dressing over the ash terrain in two passes: procedural stem clusters,
 * each merged into one mesh, and imported hero models (standing trunks, fallen logs and bark
 * debris). Scatter builds the stem material and a root object carrying a CharredWoodMaterials
 * component, which owns every runtime material and combined mesh. It then runs the stem pass
 * before the hero pass. Both passes find sites with FindSiteInDepthBand, which marches rays out
 * from the world origin at per-item angles. It accepts the first point that lies in an ash-depth
 * band, is low, is not excluded by the level overlay and is outside every caldera rejection
 * circle. Every random draw comes from CinderConfig.Seed plus CharredWoodSeedOffset and a per-item
 * index, fed to ValueNoise.Sample or UniformHash01.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cinder
{
    public static class CharredWood
    {
        // Distinct from every other Scatter family's offset.
        private const int CharredWoodSeedOffset = 97000;

        /// <summary>
        /// Site search: each of the 6 attempts turns its ray a further 17° plus a jitter of (noise
        /// − 0.5) × 50°, then steps the radius 6 m at a time, never going past 480 m.
        /// </summary>
        private const int SiteSearchAttempts = 6;
        private const float SiteSearchAngleStepDeg = 17f;
        private const float SiteSearchJitterDeg = 50f;
        private const float SiteSearchMinRadius = 20f;
        private const float SiteSearchMaxRadius = 480f;
        private const float SiteSearchStep = 6f;
        private const float SiteMaxElevation01 = 0.15f; // openly exposed flat/low, like claw stones
        /// <summary>
        /// Multiplied by 45 in InsideAnyCalderaReject, this gives a 56.25 m rejection radius around
        /// each caldera site.
        /// </summary>
        private const float CalderaRejectFraction = 1.25f;
        private const float OpenAshMinDepth = 1.05f; // stem clusters: any ash at all, surface or hollows

        // A cluster is many thin broken stems falling over each other.
        private const int StemClusterCount = 140;
        /// <summary>
        /// Stem count is inclusive at both ends: 25 − 8 + 1 = 18 possible counts, chosen by a
        /// modulo in BuildStemCluster.
        /// </summary>
        private const int StemsPerClusterMin = 8;
        private const int StemsPerClusterMax = 25;
        private const float StemClusterScatterRadiusMin = 3.0f;
        private const float StemClusterScatterRadiusMax = 7.0f;
        private const float StemClusterRadiusDrawMin = 25f; // clusters fan outward only
        private const float StemClusterRadiusDrawMax = 460f; // keep the whole cluster inside usable terrain

        /// <summary>
        /// First-choice ash-depth band for cluster centers, [1, 6). FindStemClusterSite falls back
        /// to [OpenAshMinDepth, 31) when no point in this band is found.
        /// </summary>
        private const float StemCharAdjacentDepthMin = 1.0f;
        private const float StemCharAdjacentDepthMax = 6.0f;

        private const float StemHeightMin = 0.6f;
        private const float StemHeightMax = 3.2f;
        /// <summary>
        /// Height range used instead of StemHeightMin..Max when a stem is snapped. Snapped stems
        /// also never get branches.
        /// </summary>
        private const float StemSnappedHeightMin = 0.3f;
        private const float StemSnappedHeightMax = 0.7f;
        /// <summary>
        /// A stem is snapped when its snap noise falls below this value.
        /// </summary>
        private const float StemSnappedFraction = 0.15f;
        private const float StemBaseRadiusMin = 0.030f;
        private const float StemBaseRadiusMax = 0.090f;
        private const int StemSidesMin = 5;
        private const int StemSidesMax = 7;
        private const float StemLeanMaxDeg = 14f;
        /// <summary>
        /// Places the neck ring at 85% of a part's height. BuildStemCluster also uses it as the low
        /// end (0.85..1.15) of each stem's colour multiplier.
        /// </summary>
        private const float StemNeckHeightFraction = 0.85f;
        /// <summary>
        /// Neck radius = base radius × 0.22. For example, a 0.06 m base gives a 0.0132 m neck.
        /// </summary>
        private const float StemTipRadiusFactor = 0.22f;
        /// <summary>
        /// The apex is pushed sideways by up to 35% of the neck radius, so the tip does not sit on
        /// the axis.
        /// </summary>
        private const float StemTipJagFactor = 0.35f;

        private const float StemFootprintMin = 0.15f; // host is a deliberately tiny radius, per rotation rule

        // Per stem branches (0–2, only on unsnapped stems)
        private const float BranchMinAngleDeg = 30f;
        private const float BranchMaxAngleDeg = 60f;
        private const float BranchMinHeightFrac = 0.40f;
        private const float BranchMaxHeightFrac = 0.75f;
        private const float BranchLengthFactorMin = 0.25f;
        private const float BranchLengthFactorMax = 0.45f;
        private const float BranchBaseRadiusFactor = 0.55f;
        private const int BranchSidesMax = 5;

        private const float StemValueJitter = 0.15f;

        // Sink margin (settle convention: pieces may clip ~0.1–0.25 m into the ground)
        private const float StemSinkMin = 0.10f;
        private const float StemSinkMax = 0.25f;

        // Hero pieces — imported models loaded from Resources under ModelsResourcesRoot.
        private const string DeadTreeTrunkKey = "Charred/dead_tree_trunk/dead_tree_trunk_2k";
        private const string DeadTreeTrunk02Key = "Charred/dead_tree_trunk_02/dead_tree_trunk_02_2k";
        private const string DryBranchesKey = "Charred/dry_branches_medium_01/dry_branches_medium_01_2k";
        private const string ModelsResourcesRoot = "Models/";

        // 12 standing trunks, 12 fallen logs (the first 4 alternate between the two dead-tree trunks,
        // the rest use dry_branches_medium_01) and 12 bark-debris pieces.
        private const int StandingTrunkCount = 12;
        private const int FallenLogCount = 12;
        private const int BarkDebrisCount = 12;
        private const int FallenLogHeavyScanCap = 4; // fallen logs 0..3 use the dead-tree trunks

        private const float StandingScaleMin = 1.2f;
        private const float StandingScaleMax = 2.2f;
        private const float FallenLogScaleMin = 0.9f;
        private const float FallenLogScaleMax = 1.3f;
        private const float BarkDebrisScaleMin = 0.7f;
        private const float BarkDebrisScaleMax = 1.1f;
        /// <summary>
        /// If the largest axis of a hero instance's combined bounds is below 0.05 m,
        /// SeatHeroInstance leaves the carrier where Settle put it.
        /// </summary>
        private const float SeatingDegenerateExtentMax = 0.05f;

        private const float HeroSinkMin = 0.15f;
        private const float HeroSinkMax = 0.35f;
        private const float HeroShallowAshDepthMin = 0.8f; // standing trunks: ash at all, not full open-ash depth
        private const float HeroShallowAshDepthMax = 4f;
        private const float HeroAnywhereAshDepthMin = 1.5f; // fallen wood: any ash
        /// <summary>
        /// Footprint radii handed to SurfaceAdhesion.Settle for the hero carriers.
        /// </summary>
        private const float StandingTrunkFootprintRadius = 1.0f;
        private const float FallenFootprintRadius = 0.6f;

        /// <summary>
        /// Both ramp colours have alpha 0. Multiplying by the brightness factor and ClampColor both
        /// preserve that alpha, so every stem vertex colour carries alpha 0.
        /// </summary>
        private static readonly Color CharcoalBase = new Color(0.035f, 0.030f, 0.028f, 0f);
        private static readonly Color AshDustTip = new Color(0.30f, 0.29f, 0.28f, 0f);

        // Standing trunks cycle through these keys.
        private static readonly string[] StandingTrunkKeys = new string[]
        {
            "Charred/dead_quiver_trunk/dead_quiver_trunk_2k"
        };

        // Bark-debris pieces cycle through these keys.
        private static readonly string[] BarkDebrisKeys = new string[]
        {
            "Charred/dead_quiver_branch_01/dead_quiver_branch_01_2k",
            "Charred/dead_quiver_branch_02/dead_quiver_branch_02_2k",
            "Charred/dry_branches_medium_01/dry_branches_medium_01_2k"
        };

        /// <summary>
        /// Written to _BaseColor on each URP Lit tint material, where it darkens the reused albedo.
        /// </summary>
        private static readonly Color HeroCharTint = new Color(0.22f, 0.20f, 0.19f);

        private const float HeroSmoothness = 0.10f;

        // Per-kind seed index bases kept disjoint (StandingTrunk 2000–2011, FallenLog 2200–2211,
        // BarkDebris 2500–2511).
        private const int StandingTrunkSeedIndexBase = 2000;
        /// <summary>
        /// These bases become the seedIndex for site search. They keep hero angle jitter seeds
        /// apart from those of the stem clusters, which use indices 0..139.
        /// </summary>
        private const int FallenLogSeedIndexBase = 2200;
        private const int BarkDebrisSeedIndexBase = 2500;

        // Which imported fallen-log model a given spawn index uses: even indices below
        // FallenLogHeavyScanCap use DeadTreeTrunkKey, odd ones DeadTreeTrunk02Key, the rest DryBranchesKey.
        private static string FallenLogKeyForIndex(int i)
        {
            // Traced: i=0 and i=2 give DeadTreeTrunkKey, i=1 and i=3 give DeadTreeTrunk02Key, and
            // i=4..11 give DryBranchesKey.
            if (i >= FallenLogHeavyScanCap) return DryBranchesKey;
            return (i % 2 == 0) ? DeadTreeTrunkKey : DeadTreeTrunk02Key;
        }

        // Runtime-allocated materials/meshes (the stem material, the combined cluster meshes and every
        // charred-hero tint) are owned by this holder component and destroyed with it, so they are not
        // leaked across Play-mode enter/exit.
        private sealed class CharredWoodMaterials : MonoBehaviour
        {
            /// <summary>
            /// Materials and meshes registered through Track. They are destroyed in OnDestroy.
            /// </summary>
            private readonly List<Material> _owned = new List<Material>();
            private readonly List<Mesh> _ownedMeshes = new List<Mesh>();
            /// <summary>
            /// Tint materials keyed by model key. The cache lives on the holder, so each Scatter
            /// call builds its own set.
            /// </summary>
            public readonly Dictionary<string, Material> TintCache = new Dictionary<string, Material>();

            public void Track(Material m)
            {
                // Null entries are ignored, so callers may pass an unbuilt material.
                if (m != null) _owned.Add(m);
            }

            public void Track(Mesh m)
            {
                if (m != null) _ownedMeshes.Add(m);
            }

            /// <summary>
            /// Unity's overloaded null check skips objects that were already destroyed elsewhere.
            /// </summary>
            private void OnDestroy()
            {
                for (int i = 0; i < _owned.Count; i++)
                    if (_owned[i] != null) Destroy(_owned[i]);
                for (int i = 0; i < _ownedMeshes.Count; i++)
                    if (_ownedMeshes[i] != null) Destroy(_ownedMeshes[i]);
            }
        }

        /// <summary>
        /// Entry point. It returns with nothing created when terrain is null or the Cinder/Flora
        /// shader is missing. Each successful call adds a new "CharredWood" root under parent.
        /// </summary>
        public static void Scatter(Transform parent, ITerrain terrain)
        {
            if (terrain == null) return;
            Material mat = BuildStemMaterial();
            if (mat == null) return;

            GameObject root = new GameObject("CharredWood");
            root.transform.SetParent(parent, false);
            // The holder is attached before any stem or hero work begins. This way the stem
            // material and every later mesh and tint can be tracked and freed with the root.
            CharredWoodMaterials holder = root.AddComponent<CharredWoodMaterials>();
            holder.Track(mat);
            ScatterStemClusters(root.transform, terrain, mat, holder);
            ScatterHeroPieces(root.transform, terrain, holder);
        }

        // Stem material on the Cinder/Flora shader; EmberColor is set black so the stems never glow.
        private static Material BuildStemMaterial()
        {
            // Shader.Find returns null when the shader cannot be found. That null makes Scatter
            // abandon both passes.
            Shader shader = Shader.Find("Cinder/Flora");
            if (shader == null)
            {
                Debug.LogError("[Cinder] Shader 'Cinder/Flora' not found; charred stems left unbuilt.");
                return null;
            }
            Material mat = new Material(shader)
            {
                name = "CharredStemMat",
                hideFlags = HideFlags.HideAndDontSave
            };
            // Black ember colour on the Flora shader.
            mat.SetColor("_EmberColor", Color.black);
            return mat;
        }

        // Stem clusters: combine a tight radial band of stems (below) into one combined mesh each.
        private static void ScatterStemClusters(Transform parent, ITerrain terrain, Material mat, CharredWoodMaterials holder)
        {
            // When terrain is not an AshTerrainGenerator, ash is null and InsideAnyCalderaReject
            // never rejects.
            var ash = terrain as AshTerrainGenerator;
            for (int c = 0; c < StemClusterCount; c++)
            {
                // Clusters are spread evenly by angle, 360/140 ≈ 2.57° apart and offset by 5°.
                // Cluster 0 sits at 5° and cluster 1 at about 7.57°.
                float centerAngle = c * 360f / StemClusterCount + 5f;
                int centerIndex = c;
                // Clusters with no acceptable site are skipped, so fewer than 140 may be built.
                if (FindStemClusterSite(terrain, ash, centerAngle, centerIndex, out Vector3 xz))
                    BuildStemCluster(parent, terrain, xz, c, mat, holder);
            }
        }

        /// <summary>
        /// Draws one start radius per cluster between 25 and 460 m. It searches depth [1, 6) first
        /// and falls back to [1.05, 31). The wrap radius is 25, so the march covers 25..480 once.
        /// For example, starting at 300 it climbs to 480, then wraps to 31 and continues outward.
        /// </summary>
        private static bool FindStemClusterSite(ITerrain terrain, AshTerrainGenerator ash, float angleDeg, int seedIndex, out Vector3 xz)
        {
            // One center-site seed per cluster, then each local stem jitters around it (BuildStemCluster).
            int seed = CinderConfig.Seed + CharredWoodSeedOffset + seedIndex * 353;
            float stemDepthRadius = Mathf.Lerp(StemClusterRadiusDrawMin, StemClusterRadiusDrawMax, UniformHash01(seed, 811));
            if (FindSiteInDepthBand(terrain, ash, angleDeg, seedIndex, StemCharAdjacentDepthMin, StemCharAdjacentDepthMax, stemDepthRadius, StemClusterRadiusDrawMin, out xz))
                return true;

            return FindSiteInDepthBand(terrain, ash, angleDeg, seedIndex, OpenAshMinDepth, 31f, stemDepthRadius, StemClusterRadiusDrawMin, out xz);
        }

        private static void BuildStemCluster(Transform parent, ITerrain terrain, Vector3 center, int clusterIndex, Material mat, CharredWoodMaterials holder)
        {
            // Stem heights are stored relative to this centre height, because the combined mesh's
            // object is placed at it.
            float centerY = terrain.SampleAshSurface(center.x, center.z);
            // Uses a different multiplier (977) than the site seed (353), so the stem layout draws
            // from separate seeds.
            int clusterSeed = CinderConfig.Seed + CharredWoodSeedOffset + clusterIndex * 977;

            int stemSpan = StemsPerClusterMax - StemsPerClusterMin + 1;
            // Example: clusterSeed + 613 = 1000 gives 1000 % 18 = 10, so 18 stems.
            int stemCount = StemsPerClusterMin + Mathf.Abs(clusterSeed + 613) % stemSpan;

            // Per-cluster scatter radius, drawn once from the site center (world-space, absolute seeds).
            float radiusNoise = ValueNoise.Sample(clusterIndex * 8.3f, 2.7f, clusterSeed + 331);
            float scatterRadius = Mathf.Lerp(StemClusterScatterRadiusMin, StemClusterScatterRadiusMax, radiusNoise);

            var combines = new CombineInstance[stemCount];
            for (int i = 0; i < stemCount; i++)
            {
                // Per-stem seed. Each property below then reads noise with its own seed offset and
                // its own sample coordinates.
                int s = clusterSeed + i * 1301;
                float angleNoise = ValueNoise.Sample(i * 2.3f, clusterIndex * 3.7f, s + 53);
                float distNoise = ValueNoise.Sample(i * 1.7f, clusterIndex * 5.1f, s + 89);
                float heightNoise = ValueNoise.Sample(i * 4.1f, clusterIndex * 1.3f, s + 131);
                float thicknessNoise = ValueNoise.Sample(i * 0.9f, clusterIndex * 4.4f, s + 233);
                float leanNoise = ValueNoise.Sample(i * 3.3f, clusterIndex * 2.9f, s + 167);
                float lean2Noise = ValueNoise.Sample(i * 6.7f, clusterIndex * 1.1f, s + 401);
                float yaw2Noise = ValueNoise.Sample(i * 5.7f, clusterIndex * 0.7f, s + 199);
                float sidesNoise = ValueNoise.Sample(i * 1.1f, clusterIndex * 6.3f, s + 251);
                float snapNoise = ValueNoise.Sample(i * 2.9f, clusterIndex * 0.3f, s + 311);
                float colorNoise = ValueNoise.Sample(i * 3.7f, clusterIndex * 5.9f, s + 449);
                float sinkNoise = ValueNoise.Sample(i * 4.9f, clusterIndex * 2.1f, s + 523);

                // Polar offset from the cluster centre: angleNoise picks the direction, and
                // distNoise scales scatterRadius.
                float a = angleNoise * Mathf.PI * 2f;
                float r = distNoise * scatterRadius;
                float offX = Mathf.Cos(a) * r;
                float offZ = Mathf.Sin(a) * r;

                float siteX = center.x + offX;
                float siteZ = center.z + offZ;

                bool kept = snapNoise >= StemSnappedFraction;
                float trunkHeight = kept
                    ? Mathf.Lerp(StemHeightMin, StemHeightMax, heightNoise)
                    : Mathf.Lerp(StemSnappedHeightMin, StemSnappedHeightMax, heightNoise);
                float baseRadius = Mathf.Lerp(StemBaseRadiusMin, StemBaseRadiusMax, thicknessNoise);
                // With noise in 0..1, rounding noise × 2 yields 5, 6 or 7 sides.
                int sides = StemSidesMin + Mathf.RoundToInt(sidesNoise * 2f);
                float leanDeg = leanNoise * StemLeanMaxDeg;
                float lean2Angle = lean2Noise * 360f;
                // The lean axis is the X axis yawed by lean2Angle. trunkRotation applies yaw2
                // first, then tilts by leanDeg about that horizontal axis.
                Vector3 lean2Axis = Quaternion.Euler(0f, lean2Angle, 0f) * Vector3.right;
                float yaw2 = yaw2Noise * 360f;
                // Stems lean up to ~14°: a straight 2 m cylinder reads as a sign pole.
                Quaternion trunkRotation = Quaternion.AngleAxis(leanDeg, lean2Axis)
                                           * Quaternion.Euler(0f, yaw2, 0f);

                // Colour multiplier in 0.85..1.15 scales both the charcoal base and the ash tip.
                // ClampColor keeps the channels within 0..1.
                float charHueNoise = Mathf.Lerp(StemNeckHeightFraction, 1.15f, colorNoise);
                Color baseCol = ClampColor(CharcoalBase * charHueNoise);
                Color tipCol = ClampColor(AshDustTip * charHueNoise);

                bool allowBranchesInCluster = kept;
                float partSink = Mathf.Lerp(StemSinkMin, StemSinkMax, sinkNoise);
                // The footprint is never smaller than 0.15 m, even for the thinnest stem.
                float footprintRadius = Mathf.Max(baseRadius, StemFootprintMin);
                Quaternion partRoll;
                // SettledInstance returns a settled height and the rotation partRoll. Subtracting
                // centerY makes the height local to the cluster object. trunkRotation reaches the
                // stem only through this call, since the matrix below uses partRoll.
                float localLift = SurfaceAdhesion.SettledInstance(terrain, siteX, siteZ, footprintRadius, partSink, true, trunkRotation, out partRoll) - centerY;
                // Each stem gets a temporary mesh of its own, seeded s + 619 for branch count and
                // tip jag.
                combines[i].mesh = BuildStemMesh(trunkHeight, baseRadius, sides, allowBranchesInCluster, s + 619, baseCol, tipCol);
                combines[i].transform = Matrix4x4.TRS(new Vector3(offX, localLift, offZ), partRoll, Vector3.one);
            }

            var combined = new Mesh { name = "CharredStemCluster" + clusterIndex };
            // Merges all stems into one submesh and applies their matrices. A stem has at most 16
            // trunk vertices plus two 12-vertex branches, so 25 stems stay under 1,000 vertices,
            // well inside a new Mesh's 16-bit index range.
            combined.CombineMeshes(combines, true, true);
            // Stem meshes carry no normals, so the combined mesh computes them here. Vertices
            // shared between faces get smoothed normals.
            combined.RecalculateNormals();
            combined.RecalculateBounds();
            // The combined mesh holds its own copy of the geometry, so the per-stem temporaries
            // are released here.
            for (int i = 0; i < combines.Length; i++) Object.Destroy(combines[i].mesh);
            holder.Track(combined);

            var go = new GameObject("CharredStemCluster" + clusterIndex);
            go.transform.SetParent(parent, false);
            // Set after SetParent(parent, false), so this is a world position. It matches the
            // centerY that the stem lifts were measured against.
            go.transform.position = new Vector3(center.x, centerY, center.z);
            go.AddComponent<MeshFilter>().sharedMesh = combined;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = mat;
            renderer.shadowCastingMode = ShadowCastingMode.On;
            renderer.receiveShadows = true;
        }

        // -------------------------------- stem mesh --------------------------------

        private static Mesh BuildStemMesh(float trunkHeight, float baseRadius, int sides, bool includeBranches,
            int seed, Color baseColor, Color tipColor)
        {
            var verts = new List<Vector3>(32);
            var colors = new List<Color>(32);
            var uvs = new List<Vector2>(32);
            var tris = new List<int>(96);

            // Trunk: base ring at y=0 → neck ring → apex.
            AppendTaperedPart(verts, colors, uvs, tris, Vector3.zero, Quaternion.identity,
                trunkHeight, baseRadius, StemTipRadiusFactor, sides, trunkHeight, baseColor, tipColor, seed);

            if (includeBranches)
            {
                // n = min(2, floor(h × 3)): h below 1/3 gives 0 branches, below 2/3 gives 1,
                // otherwise 2.
                int n = Mathf.Min(2, Mathf.FloorToInt(UniformHash01(seed, 71) * 3f)); // 0, 1, or 2 branches
                for (int b = 0; b < n; b++)
                {
                    int bs = seed + b * 811 + 907;
                    float hNoise = ValueNoise.Sample(b * 3.1f, 0.4f, bs + 17);
                    float aNoise = ValueNoise.Sample(b * 1.7f, 1.1f, bs + 31);
                    float yNoise = ValueNoise.Sample(b * 2.3f, 2.2f, bs + 47);
                    float lenNoise = ValueNoise.Sample(b * 4.1f, 0.9f, bs + 59);

                    float jHeight = Mathf.Lerp(BranchMinHeightFrac, BranchMaxHeightFrac, hNoise);
                    float parentY = trunkHeight * jHeight;
                    // Radius of the trunk at the joint, interpolated linearly from base to base ×
                    // 0.22. For example, base 0.06 at jHeight 0.5 gives 0.0366.
                    float parentBase = Mathf.Lerp(baseRadius, baseRadius * StemTipRadiusFactor, jHeight); // tapers along the trunk's own taper

                    float jLenFactor = Mathf.Lerp(BranchLengthFactorMin, BranchLengthFactorMax, lenNoise);
                    float localTotalHeight = trunkHeight * jLenFactor;
                    // Continuing that example, 0.0366 × 0.55 = 0.0201 m, which is above the 0.009
                    // m floor.
                    float branchBase = Mathf.Max(parentBase * BranchBaseRadiusFactor, StemBaseRadiusMin * 0.30f);

                    float branchAngle = Mathf.Lerp(BranchMinAngleDeg, BranchMaxAngleDeg, aNoise);
                    float yawDeg = yNoise * 360f;
                    Vector3 outward = Quaternion.Euler(0f, yawDeg, 0f) * Vector3.right;
                    // Tilts the branch's local up axis by branchAngle away from vertical, about a
                    // horizontal axis yawed by yawDeg.
                    Quaternion bRot = Quaternion.AngleAxis(branchAngle, outward);

                    Vector3 origin = new Vector3(0f, parentY, 0f);

                    // Per-branch sides capped to BranchSidesMax.
                    int useSides = Mathf.Min(sides, BranchSidesMax);
                    // Branch colours use trunkHeight as the reference, so a branch's colour
                    // depends on how high its vertices sit on the trunk.
                    AppendTaperedPart(verts, colors, uvs, tris, origin, bRot,
                        localTotalHeight, branchBase, StemTipRadiusFactor, useSides,
                        trunkHeight, baseColor, tipColor, bs);
                }
            }

            var mesh = new Mesh { name = "CharredStem" };
            // Only positions, colours, zero UVs and triangles are set. Normals come later from the
            // cluster's RecalculateNormals.
            mesh.SetVertices(verts);
            mesh.SetColors(colors);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            return mesh;
        }

        // A part is a cylinder frustum from base radius at y=0 to tip radius at y=partHeight,
        // expressed in local space, then transformed by (rotation, origin-translation). Vertex color is
        // set from the transformed vertex height over colorRefHeight (the trunk height), so branches
        // follow the same base → tip ramp as their trunk.
        private static void AppendTaperedPart(List<Vector3> verts, List<Color> colors, List<Vector2> uvs, List<int> tris,
            Vector3 origin, Quaternion rotation, float partHeight, float baseRadius, float tipRadiusFactor, int sides,
            float colorRefHeight, Color baseColor, Color tipColor, int seed)
        {
            // Neck ring at 85% of part height. The apex is offset sideways by a hashed angle and a
            // distance of up to 0.35 × neck radius, giving a crooked broken tip.
            float neckY = partHeight * StemNeckHeightFraction;
            float neckRadius = baseRadius * tipRadiusFactor;
            float jagAngle = UniformHash01(seed, 883) * Mathf.PI * 2f;
            float jagOffset = neckRadius * StemTipJagFactor * UniformHash01(seed, 911);
            Vector3 tipLocal = new Vector3(Mathf.Cos(jagAngle) * jagOffset, partHeight, Mathf.Sin(jagAngle) * jagOffset);

            // Vertex layout per part: base centre, base ring, neck ring, apex. That is 2 × sides +
            // 2 vertices and 3 × sides triangles; six sides give 14 vertices and 18 triangles.
            int baseCenterIdx = verts.Count;
            AddVert(verts, colors, uvs, origin, rotation, Vector3.zero, colorRefHeight, baseColor, tipColor);

            int baseRingStart = verts.Count;
            for (int i = 0; i < sides; i++)
            {
                // Ring vertex i sits at angle i/sides × 2π, so the neck and base rings line up
                // index for index.
                float ang = (i / (float)sides) * Mathf.PI * 2f;
                Vector3 ringLocal = new Vector3(Mathf.Cos(ang) * baseRadius, 0f, Mathf.Sin(ang) * baseRadius);
                AddVert(verts, colors, uvs, origin, rotation, ringLocal, colorRefHeight, baseColor, tipColor);
            }

            int neckRingStart = verts.Count;
            for (int i = 0; i < sides; i++)
            {
                float ang = (i / (float)sides) * Mathf.PI * 2f;
                Vector3 ringLocal = new Vector3(Mathf.Cos(ang) * neckRadius, neckY, Mathf.Sin(ang) * neckRadius);
                AddVert(verts, colors, uvs, origin, rotation, ringLocal, colorRefHeight, baseColor, tipColor);
            }

            int tipIdx = verts.Count;
            AddVert(verts, colors, uvs, origin, rotation, tipLocal, colorRefHeight, baseColor, tipColor);

            // Base cap, side quads between base and neck ring, then the tip fan.
            for (int i = 0; i < sides; i++)
            {
                int a = baseRingStart + i;
                int nxt = baseRingStart + ((i + 1) % sides);
                // The cap winding makes the cross-product normal point down, away from the part.
                tris.Add(baseCenterIdx);
                tris.Add(a);
                tris.Add(nxt);
            }
            for (int i = 0; i < sides; i++)
            {
                int a0 = baseRingStart + i;
                int a1 = baseRingStart + ((i + 1) % sides);
                int b0 = neckRingStart + i;
                int b1 = neckRingStart + ((i + 1) % sides);
                // Each side quad is split into two triangles whose normals point outward from the
                // axis.
                tris.Add(a0);
                tris.Add(b0);
                tris.Add(a1);
                tris.Add(a1);
                tris.Add(b0);
                tris.Add(b1);
            }
            for (int i = 0; i < sides; i++)
            {
                int a = neckRingStart + i;
                int nxt = neckRingStart + ((i + 1) % sides);
                // The tip fan is wound so each normal points outward and up.
                tris.Add(tipIdx);
                tris.Add(nxt);
                tris.Add(a);
            }
        }

        // Vertex color blends base → tip by the vertex height relative to colorRefHeight, not the shared
        // terrain gradient: a stem is its own burned object.
        private static void AddVert(List<Vector3> verts, List<Color> colors, List<Vector2> uvs,
            Vector3 origin, Quaternion rotation, Vector3 local, float colorRefHeight, Color baseColor, Color tipColor)
        {
            // The position is rotated and then offset by origin, which puts branches in the
            // trunk's local space.
            Vector3 world = origin + rotation * local;
            verts.Add(world);
            // Example: a vertex at y = 1.6 on a 3.2 m stem gives t = 0.5, cubed to 0.125, so it is
            // 12.5% of the way to the tip colour. Heights above the reference clamp to 1.
            float t = colorRefHeight > 0.0001f ? Mathf.Clamp01(world.y / colorRefHeight) : 0f;
            // Pow3 concentrates the ash-dust tint near the top of the mesh, so the base stays charcoal.
            t = t * t * t;
            colors.Add(Color.Lerp(baseColor, tipColor, t));
            // All UVs are zero.
            uvs.Add(Vector2.zero);
        }

        private static Color ClampColor(Color c)
        {
            // Alpha passes through unclamped.
            return new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b), c.a);
        }

        // -------------------------------- hero pieces --------------------------------

        private static void ScatterHeroPieces(Transform parent, ITerrain terrain, CharredWoodMaterials holder)
        {
            var ash = terrain as AshTerrainGenerator;
            // The prefab cache and warning set are local to one hero pass, so each Scatter call
            // reloads the models.
            var cache = new Dictionary<string, GameObject>();
            var warned = new HashSet<string>();

            // Standing trunks (12, cycle the standing-trunk keys): shallow ash first.
            for (int t = 0; t < StandingTrunkCount; t++)
            {
                // StandingTrunkKeys holds a single entry, so all 12 standing trunks use the same
                // model.
                string key = StandingTrunkKeys[t % StandingTrunkKeys.Length];
                GameObject prefab = GetOrLoadHeroPrefab(cache, warned, key);
                // Missing models skip the item without consuming anything, so the other indices
                // keep their angles and seeds.
                if (prefab == null) continue;

                // Trunks sit 30° apart, starting at 12°.
                float centerAngle = t * 360f / StandingTrunkCount + 12f;
                int seedIndex = StandingTrunkSeedIndexBase + t;
                if (!FindStandingTrunkSite(terrain, ash, centerAngle, seedIndex, out Vector3 xz)) continue;

                // The 10000, 12000 and 15000 offsets plus index × 619 give each hero kind its own
                // instance seeds. Scale, yaw and sink read hash indices 41, 67 and 89.
                int instanceSeed = CinderConfig.Seed + CharredWoodSeedOffset + 10000 + t * 619;
                float scale = Mathf.Lerp(StandingScaleMin, StandingScaleMax, UniformHash01(instanceSeed, 41));
                float yawDeg = UniformHash01(instanceSeed, 67) * 360f;
                float sinkMargin = Mathf.Lerp(HeroSinkMin, HeroSinkMax, UniformHash01(instanceSeed, 89));
                SpawnStandingTrunk(parent, terrain, prefab, key, new Vector2(xz.x, xz.z), scale, yawDeg, sinkMargin, holder);
            }

            // 12 fallen logs (4 dead-tree trunks alternating, 8 dry branches from indices 4–11),
            // anywhere-depth ash.
            for (int f = 0; f < FallenLogCount; f++)
            {
                // Fallen-log angles are 30° apart, starting at 3°.
                string key = FallenLogKeyForIndex(f);
                GameObject prefab = GetOrLoadHeroPrefab(cache, warned, key);
                if (prefab == null) continue;

                float centerAngle = f * 360f / FallenLogCount + 3f;
                int seedIndex = FallenLogSeedIndexBase + f;
                if (!FindFallenSite(terrain, ash, centerAngle, seedIndex, out Vector3 xz)) continue;

                int instanceSeed = CinderConfig.Seed + CharredWoodSeedOffset + 12000 + f * 619;
                SpawnFallenPieceFromSeed(parent, terrain, prefab, key, xz,
                    FallenLogScaleMin, FallenLogScaleMax, instanceSeed, false, holder, "FallenLog" + f);
            }

            // 12 bark-debris pieces (cycle the bark-debris keys): the smallest scatter, shadows off.
            for (int b = 0; b < BarkDebrisCount; b++)
            {
                // Three keys over 12 pieces: each key is used four times, in turn.
                string key = BarkDebrisKeys[b % BarkDebrisKeys.Length];
                GameObject prefab = GetOrLoadHeroPrefab(cache, warned, key);
                if (prefab == null) continue;

                float centerAngle = b * 360f / BarkDebrisCount + 9f;
                int seedIndex = BarkDebrisSeedIndexBase + b;
                if (!FindFallenSite(terrain, ash, centerAngle, seedIndex, out Vector3 xz)) continue;

                int instanceSeed = CinderConfig.Seed + CharredWoodSeedOffset + 15000 + b * 619;
                SpawnFallenPieceFromSeed(parent, terrain, prefab, key, xz,
                    BarkDebrisScaleMin, BarkDebrisScaleMax, instanceSeed, true, holder, "BarkDebris" + b);
            }
        }

        private static GameObject GetOrLoadHeroPrefab(Dictionary<string, GameObject> cache, HashSet<string> warned, string key)
        {
            // Null results are cached as well, so a missing model is loaded and warned about only
            // once per pass.
            if (cache.TryGetValue(key, out GameObject cached)) return cached;
            GameObject loaded = Resources.Load<GameObject>(ModelsResourcesRoot + key);
            cache[key] = loaded;
            if (loaded == null && warned.Add(key))
                Debug.LogWarning($"[Cinder] CharredWood: no imported model for '{key}'; skipping every spawn of it this pass.");
            return loaded;
        }

        private static bool FindStandingTrunkSite(ITerrain terrain, AshTerrainGenerator ash, float angleDeg, int seedIndex, out Vector3 xz)
        {
            // Tries the shallow band [0.8, 4) first, then [1.5, 31). The default march runs from
            // 20 m, reaching at most 476 m, and never wraps.
            if (FindSiteInDepthBand(terrain, ash, angleDeg, seedIndex, HeroShallowAshDepthMin, HeroShallowAshDepthMax, out xz))
                return true;
            return FindSiteInDepthBand(terrain, ash, angleDeg, seedIndex, HeroAnywhereAshDepthMin, 31f, out xz);
        }

        private static bool FindFallenSite(ITerrain terrain, AshTerrainGenerator ash, float angleDeg, int seedIndex, out Vector3 xz)
        {
            // Fallen logs and bark debris go straight to the [1.5, 31) band.
            return FindSiteInDepthBand(terrain, ash, angleDeg, seedIndex, HeroAnywhereAshDepthMin, 31f, out xz);
        }

        private static void SpawnStandingTrunk(Transform parent, ITerrain terrain, GameObject prefab, string key,
            Vector2 xz, float scale, float yawDeg, float sinkMargin, CharredWoodMaterials holder)
        {
            var carrier = new GameObject("CharredStandingTrunk");
            carrier.transform.SetParent(parent, false);
            // The carrier starts on the ash surface at the site. Settle then moves it, and its
            // resulting y is read back as surfaceY.
            carrier.transform.position = new Vector3(xz.x, terrain.SampleAshSurface(xz.x, xz.y), xz.y);
            carrier.transform.rotation = Quaternion.Euler(0f, yawDeg, 0f);
            SurfaceAdhesion.Settle(carrier.transform, terrain, StandingTrunkFootprintRadius, sinkMargin, true);
            float surfaceY = carrier.transform.position.y;

            GameObject instance = InstantiateHeroModel(prefab, key, carrier.transform, scale);
            ApplyCharTint(instance, key, holder);
            // Without clamping, the sink equals sinkMargin, so the target becomes surfaceY +
            // sinkMargin − sinkMargin. The model's lowest bound therefore lands at the settled
            // surfaceY.
            SeatHeroInstance(carrier.transform, instance, surfaceY + sinkMargin, sinkMargin, clampSinkToThickness: false);
        }

        private static void SpawnFallenPieceFromSeed(Transform parent, ITerrain terrain, GameObject prefab, string key,
            Vector3 xz, float scaleMin, float scaleMax, int seed, bool disableShadows, CharredWoodMaterials holder, string debugLabel)
        {
            // Scale, yaw and sink come from hash indices 41, 67 and 113 of this piece's seed.
            float scale = Mathf.Lerp(scaleMin, scaleMax, UniformHash01(seed, 41));
            float yawDeg = UniformHash01(seed, 67) * 360f;
            float sinkMargin = Mathf.Lerp(HeroSinkMin, HeroSinkMax, UniformHash01(seed, 113));
            SpawnFallenPiece(parent, terrain, prefab, key, new Vector2(xz.x, xz.z), scale, yawDeg, sinkMargin, disableShadows, holder, debugLabel);
        }

        private static void SpawnFallenPiece(Transform parent, ITerrain terrain, GameObject prefab, string key,
            Vector2 xz, float scale, float yawDeg, float sinkMargin, bool disableShadows, CharredWoodMaterials holder, string debugLabel)
        {
            var carrier = new GameObject("Charred" + debugLabel);
            carrier.transform.SetParent(parent, false);
            carrier.transform.position = new Vector3(xz.x, terrain.SampleAshSurface(xz.x, xz.y), xz.y);
            carrier.transform.rotation = Quaternion.Euler(0f, yawDeg, 0f);
            // Passes false where standing trunks pass true to Settle, with a 0.6 m footprint
            // instead of 1.0 m.
            SurfaceAdhesion.Settle(carrier.transform, terrain, FallenFootprintRadius, sinkMargin, false);
            float surfaceY = carrier.transform.position.y;

            GameObject instance = InstantiateHeroModel(prefab, key, carrier.transform, scale);
            // Shadows are turned off before tinting, on every child renderer, including inactive
            // ones.
            if (disableShadows) SetShadowsOff(instance);
            ApplyCharTint(instance, key, holder);
            // The added sink is clamped by the piece's real thickness so thin pieces don't get buried.
            SeatHeroInstance(carrier.transform, instance, surfaceY + sinkMargin, sinkMargin, clampSinkToThickness: true);
        }

        private static void SetShadowsOff(GameObject instance)
        {
            foreach (Renderer r in instance.GetComponentsInChildren<Renderer>(true))
                r.shadowCastingMode = ShadowCastingMode.Off;
        }

        private static GameObject InstantiateHeroModel(GameObject prefab, string key, Transform carrier, float scale)
        {
            // Instantiated directly under the carrier. The name becomes the model key, and the
            // scale is uniform.
            GameObject instance = Object.Instantiate(prefab, carrier);
            instance.name = key;
            instance.transform.localScale = Vector3.one * scale;
            return instance;
        }

        private static void SeatHeroInstance(Transform carrier, GameObject instance, float surfaceY, float sinkMargin, bool clampSinkToThickness)
        {
            Bounds aggBounds = ModelLibrary.CombinedRendererBounds(instance);
            // Bounds of almost no size give no usable lowest point, so seating is skipped.
            if (Mathf.Max(aggBounds.size.x, Mathf.Max(aggBounds.size.y, aggBounds.size.z)) < SeatingDegenerateExtentMax) return;

            float sink = sinkMargin;
            if (clampSinkToThickness)
            {
                // Half of the piece's thinnest cross extent; the sink is limited to half of that.
                float minExtent = 0.5f * Mathf.Min(aggBounds.size.y, Mathf.Max(aggBounds.size.x, aggBounds.size.z));
                // Example: sinkMargin 0.3 and bounds of 1.0 × 0.2 × 0.8. minExtent = 0.5 ×
                // min(0.2, 1.0) = 0.1, so sink = min(0.3, 0.05) = 0.05, and the bottom lands at
                // surfaceY + 0.25.
                sink = Mathf.Min(sinkMargin, 0.5f * minExtent);
            }
            Vector3 carrierPos = carrier.position;
            // Moves the carrier by the gap between the target height and the instance's lowest
            // bound. This assumes the bounds are in the same world space as surfaceY.
            carrierPos.y += surfaceY - sink - aggBounds.min.y;
            carrier.position = carrierPos;
        }

        private static void ApplyCharTint(GameObject instance, string key, CharredWoodMaterials holder)
        {
            // When no tint can be built, the instance keeps its imported materials.
            Material tint = GetOrBuildCharTintMaterial(key, instance, holder);
            if (tint == null) return;
            Renderer[] renderers = instance.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
                renderers[i].sharedMaterial = tint;
        }

        // One shared "<Key>_Charred" material per distinct key, built on demand from the first
        // instance's own material textures.
        private static Material GetOrBuildCharTintMaterial(string key, GameObject representativeInstance, CharredWoodMaterials holder)
        {
            // Cached per holder, so all instances of one key share a single material.
            if (holder.TintCache.TryGetValue(key, out Material cached)) return cached;

            var renderers = representativeInstance.GetComponentsInChildren<Renderer>(true);
            // Only the first renderer's material is used as the texture source.
            Material fromInstance = renderers.Length > 0 ? renderers[0].sharedMaterial : null;

            Shader shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null)
            {
                Debug.LogError($"[Cinder] URP Lit shader not found; charred hero tint left unbuilt for '{key}'.");
                return null;
            }
            var mat = new Material(shader)
            {
                name = key + "_Charred",
                hideFlags = HideFlags.HideAndDontSave
            };

            // Texture names are tried first as URP properties, then as
            // baseColorTexture/normalTexture. Either may be missing, leaving that slot unset.
            if (fromInstance != null)
            {
                // Reuse the imported albedo and normal map; the base color tint darkens them to char.
                Texture baseMap = fromInstance.HasProperty("_BaseMap") ? fromInstance.GetTexture("_BaseMap")
                    : fromInstance.HasProperty("baseColorTexture") ? fromInstance.GetTexture("baseColorTexture")
                    : null;
                if (baseMap != null) mat.SetTexture("_BaseMap", baseMap);

                Texture bumpMap = fromInstance.HasProperty("_BumpMap") ? fromInstance.GetTexture("_BumpMap")
                    : fromInstance.HasProperty("normalTexture") ? fromInstance.GetTexture("normalTexture")
                    : null;
                if (bumpMap != null)
                {
                    mat.SetTexture("_BumpMap", bumpMap);
                    // URP Lit samples _BumpMap only when the _NORMALMAP keyword is enabled.
                    mat.EnableKeyword("_NORMALMAP");
                }
            }

            mat.SetColor("_BaseColor", HeroCharTint);
            if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", HeroSmoothness);
            // Cached before return so later instances reuse it. It is also tracked so the holder
            // destroys it.
            holder.TintCache[key] = mat;
            holder.Track(mat);
            return mat;
        }

        private static bool FindSiteInDepthBand(ITerrain terrain, AshTerrainGenerator ash, float angleDeg, int seedIndex, float depthMin, float depthMax, out Vector3 xz)
        {
            // Default march: start and wrap radius are both 20 m, so the range is 460 and the wrap
            // never triggers.
            return FindSiteInDepthBand(terrain, ash, angleDeg, seedIndex, depthMin, depthMax,
                SiteSearchMinRadius, SiteSearchMinRadius, out xz);
        }

        private static bool FindSiteInDepthBand(ITerrain terrain, AshTerrainGenerator ash, float angleDeg, int seedIndex,
            float depthMin, float depthMax, float marchStartRadius, float marchWrapLowRadius, out Vector3 xz)
        {
            // Each attempt marches outward along a jittered ray in raw world XZ. The march starts at
            // marchStartRadius (so fans spread OUTWARD from center) and, past SiteSearchMaxRadius, wraps
            // back to marchWrapLowRadius and keeps marching, taking every SiteSearchStep-th radius.
            float range = SiteSearchMaxRadius - marchWrapLowRadius;

            // Attempt k turns the base angle by 17k°. Six attempts reach 85° beyond it, before
            // jitter.
            for (int attempt = 0; attempt < SiteSearchAttempts; attempt++)
            {
                float jitter = (ValueNoise.Sample(seedIndex * 7.1f + attempt * 3.3f, attempt * 1.1f,
                               CinderConfig.Seed + CharredWoodSeedOffset + seedIndex * 353 + attempt * 61) - 0.5f) * SiteSearchJitterDeg;
                float angle = (angleDeg + attempt * SiteSearchAngleStepDeg + jitter) * Mathf.Deg2Rad;
                var dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));

                for (float raw = 0f; raw <= range; raw += SiteSearchStep)
                {
                    float radius = marchStartRadius + raw;
                    // Example with a start of 300 and a wrap low of 25 (range 455): raw 186 gives
                    // 486, which wraps to 31.
                    if (radius > SiteSearchMaxRadius) radius -= range; // wrap to its low radius, then keep marching outward

                    // Rays start at the world origin, so site positions are absolute world XZ.
                    float x = dir.x * radius;
                    float z = dir.y * radius;

                    // Points excluded by the level overlay are skipped.
                    if (LevelOverlay.ExcludesDressingPoint(x, z)) continue;

                    float depth = terrain.SampleAshDepth(x, z);
                    // The depth band is half-open: depthMin is accepted, depthMax is rejected.
                    if (depth < depthMin || depth >= depthMax) continue;
                    if (terrain.SampleElevation01(x, z) > SiteMaxElevation01) continue;
                    if (InsideAnyCalderaReject(ash, x, z)) continue;

                    // Y is left at zero. Callers sample the surface height themselves.
                    xz = new Vector3(x, 0f, z);
                    return true;
                }
            }
            // The out value is zeroed when every attempt fails, and callers skip the item.
            xz = default;
            return false;
        }

        private static bool InsideAnyCalderaReject(AshTerrainGenerator ash, float x, float z)
        {
            if (ash == null) return false;
            IReadOnlyList<AshTerrainGenerator.CalderaSite> sites = ash.CalderaSites;
            // With no caldera sites, nothing is rejected.
            if (sites.Count == 0) return false;

            // 45 × 1.25 = 56.25 m radius, compared squared (about 3164) to avoid a square root.
            float calderaRadius = 45f * CalderaRejectFraction;
            float calderaRadiusSq = calderaRadius * calderaRadius;
            for (int i = 0; i < sites.Count; i++)
            {
                float dx = x - sites[i].XZ.x;
                float dz = z - sites[i].XZ.y;
                // The boundary is inclusive: a point exactly 56.25 m away is rejected.
                if (dx * dx + dz * dz <= calderaRadiusSq) return true;
            }
            return false;
        }

        private static float UniformHash01(int seed, int index)
        {
            // Delegates to the terrain generator's hash, so both pieces of code share one hash
            // function.
            return AshTerrainGenerator.UniformHash01(seed, index);
        }
    }
}
