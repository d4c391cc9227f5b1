using System.Collections.Generic;
using UnityEngine;

namespace Cinder
{
    // A boulder-sized glowing disc of glass with a crystal field of slabs, prisms and needles.
    // Coil work raises its bloom and charges a pressure timer; when the timer is full it
    // detonates (burst, ring, flare, camera shake, bloom kick) and keeps half its bloom.
    // Bloom is persisted per bed position.
    public sealed class GlassBed : MonoBehaviour
    {
        private const float DiscRadius = 26f;                // boulder scale — HUGE
        private const int DiscSegments = 32;                 // "circular"
        private const float DiscYOffset = 0.15f;             // bed hovers a little above the ash
        private const float SinkMargin = 0.2f;               // a row into the ash, never clipped through it
        private const float BloomGainPerWork = 0.5f;         // richness added per unit of coil deposit (1 = full)
        private const float PressureDecayPerSecond = 0.02f;  // the charge eases off, so a single pouring never stalls
        private const float DetonationWakeRadius = 20f;      // metres around the bed the wake receives its splat
        private const float DetonationWakeStrength = 1f;     // wake splat strength on detonation
        private const float DetonationBloomRetainFraction = 0.5f; // Detonate keeps this fraction
        private const int DetonationGreyCount = 40;              // grey ash burst figure
        private const int DetonationAmberCount = 20;             // amber figure
        private const float DetonationBurstRadius = 6f;          // detonation radius 6 m
        private const float DetonationBurstLifetime = 4f;        // how long the burst object persists
        private const float PersistMatchRadius = 1f;
        private const float SaveIntervalSeconds = 5f;
        private const string VoiceBank = "ambient/glass";
        private const float VoiceMinDistance = 10f;
        private const float VoiceMaxDistance = 90f;
        private const float VoiceVolume = 0.3f;
        private const float GlowMin = 0.45f;
        private const float GlowMax = 3.2f;
        private const float AlphaMin = 0.04f;
        private const float AlphaMax = 0.18f;
        private const float CrystalDensityScaleMin = 0.6f;
        private const float CrystalDensityScaleMax = 1.4f;
        private const int SlabCountMin = 2;
        private const int SlabCountMax = 4;
        private const int SlabCountMid = 3;
        private const float SlabHeightMin = 4.5f;
        private const float SlabHeightMax = 9f;
        private const float SlabWidthMin = 2.2f;
        private const float SlabWidthMax = 3.6f;
        private const float SlabDepthFraction = 0.4f;
        private const float SlabTopTaper = 0.82f;
        private const float SlabTiltDegMin = 5f;
        private const float SlabTiltDegMax = 20f;
        private const float SlabCentreRadiusFraction = 0.22f;
        private const int PrismCountMin = 8;
        private const int PrismCountMax = 14;
        private const int PrismCountMid = 11;
        private const float PrismClusterMembersPerAnchor = 2.5f;
        private const float PrismClusterJitterRadius = 1.4f;
        private const float PrismHeightMin = 2.5f;
        private const float PrismHeightMax = 6f;
        private const float PrismRadiusFractionMin = 0.22f;
        private const float PrismRadiusFractionMax = 0.32f;
        private const float PrismApexHeightFraction = 0.35f;
        private const float PrismOutwardLeanDegMin = 10f;
        private const float PrismOutwardLeanDegMax = 30f;
        private const float PrismRingInnerFraction = 0.3f;
        private const float PrismRingOuterFraction = 0.65f;
        private const int NeedleSprayCountMin = 10;
        private const int NeedleSprayCountMax = 20;
        private const int NeedleSprayCountMid = 15;
        private const int NeedleSprayMinPerSpray = 3;
        private const int NeedleSprayMaxPerSpray = 5;
        private const float NeedleHeightMin = 0.8f;
        private const float NeedleHeightMax = 2.4f;
        private const float NeedleBaseHalfWidthFraction = 0.12f;
        private const float NeedleFanSpreadDegMax = 15f;
        private const float NeedleScatterInnerFraction = 0.65f;
        private const float NeedleScatterOuterFraction = 1f;
        private const float NeedleSprayJitterRadius = 0.4f;
        private const float NeedleMinAshDepth = 0.75f;
        private const float HabitYoungRichnessMax = 0.35f;
        private const float HabitAncientRichnessMin = 0.7f;
        private const float HabitYoungNeedleMul = 1.5f;
        private const float HabitYoungPrismCountMul = 0.6f;
        private const float HabitYoungHeightMul = 0.8f;
        private const float HabitYoungEmberPaleFraction = 0.25f;
        private const float HabitAncientSlabHeightMul = 1.25f;
        private const float HabitAncientPrismCountMul = 1.2f;
        private const float HabitAncientNeedleMul = 0.7f;
        private const float HabitAncientEmberDeepenFraction = 0.35f;
        private const float SlabCoreAmberFraction = 0.45f;
        private const float SlabGlowMin = 0.55f;
        private const float SlabGlowMax = 1.4f;
        private const float PrismGlowMin = 1.1f;
        private const float PrismGlowMax = 3.5200002f;
        private const float NeedleGlowMin = 0.16f;
        private const float NeedleGlowMax = 0.45f;
        private const float NeedlePaleFraction = 0.55f;
        private const float SlabAlpha = 0.92f;
        private const float PrismAlpha = 0.86f;
        private const float NeedleAlpha = 0.72f;
        private const float CrystalEmbedDepth = 0.7f;
        private const float CrystalRootChildY = 0.05f;
        private const float ExtractPersistSeconds = 60f;

        private static readonly Color AmberBase = new Color(1f, 0.55f, 0.15f);
        private static readonly Color HabitAncientEmberDeep = new Color(1f, 0.25f, 0.05f);
        private static readonly Color SlabSmokyBase = new Color(0.1f, 0.09f, 0.1f);
        private static readonly List<GlassBed> _live = new List<GlassBed>(8);

        private ITerrain _terrain;
        private static WakeSystem _wakeCached;               // lazy: FindAnyObjectByType once, not per Detonate

        // Camera reference for calling AddTrauma — lazy-cached.
        private static FollowCamera _cameraCached;
        // Bloom volume reference for calling TriggerBloomKick — lazy-cached.
        private static UnityEngine.Rendering.Universal.Bloom _bloomCached;
        private static float _bloomBaseIntensity = 0f;

        // Count of bloom-completion celebrations.
        public int BloomCelebrationSeq { get; private set; }

        // Stored bloom (0..1) and the pressure timer; when the pressure is full the bed detonates.
        public float Bloom { get; private set; }
        public float Pressure { get; private set; }
        // Total work the coil has accepted at this bed.
        public float AcceptedCoilWork { get; private set; }
        // Bumped on every detonation.
        public int DetonationSeq { get; private set; }
        // Registry of live beds.
        public static IReadOnlyList<GlassBed> Live => _live;

        private Vector2 _xz;
        private Vector2? _persistenceXZ;
        private Material _mat;
        private MeshRenderer _crystalRenderer;
        private Mesh _growthMesh;
        private Vector3[] _restCrystals;
        private Vector3[] _grownCrystals;
        private float[] _crystalGround;
        private float _visibleBloom;
        private float _growthTick;
        private bool _bloomCelebrated;
        private Material _matSlab;
        private Material _matPrism;
        private Material _matNeedle;
        private static Material _burstMaterial;
        private static bool _burstMaterialBuilt;
        private float _lastSaveTime = float.NegativeInfinity;
        private float _lastRenderedBloom = -1f;
        private float _habitPrismCountMul = 1f;
        private float _habitNeedleCountMul = 1f;
        private float _habitSlabHeightMul = 1f;
        private float _habitPrismHeightMul = 1f;
        private Color _habitEmberTint = AmberBase;
        private int _habitSlabCountOverride = -1;
        private float _lastExtractPersistTime = -999f;

        // Local Y of the ash surface under a bed-local XZ point, sunk by the crystal embed depth.
        private float CrystalGroundLocalY(float localX, float localZ)
        {
            if (_terrain == null) return 0f;
            var origin = transform.position;
            return _terrain.SampleAshSurface(origin.x + localX, origin.z + localZ) - CrystalEmbedDepth - origin.y - CrystalRootChildY;
        }

        public static GlassBed Spawn(Transform parent, ITerrain terrain, Vector2 xz, float richness, Vector2? persistenceXZ = null)
        {
            var go = new GameObject("GlassBed");
            go.transform.SetParent(parent, false);
            go.transform.position = new Vector3(xz.x, 0f, xz.y);
            // Initial placement: settle the disc into the local ash so it doesn't float.
            go.transform.position = new Vector3(xz.x, SampleAnchorHeight(terrain, xz), xz.y);
            var bed = go.AddComponent<GlassBed>();
            bed._persistenceXZ = persistenceXZ;
            bed._terrain = terrain;
            bed.Build(xz, richness);
            LandmarkVoice.Attach(go.transform, VoiceBank, VoiceMinDistance, VoiceMaxDistance, VoiceVolume);
            return bed;
        }

        public static float SampleAnchorHeight(ITerrain terrain, Vector2 xz)
        {
            return SurfaceAdhesion.SettledHeight(terrain, xz.x, xz.y, DiscRadius) - SinkMargin + DiscYOffset;
        }

        // Editor and test playback must release generated assets immediately; Destroy() defers
        // until end-of-frame, so outside play mode DestroyImmediate is used.
        private static void DestroyTemporary(Object value)
        {
            if (Application.isPlaying) Object.Destroy(value);
            else Object.DestroyImmediate(value);
        }

        private void Awake() => _live.Add(this);

        private void OnDestroy()
        {
            _live.Remove(this);
            if (_growthMesh != null) DestroyTemporary(_growthMesh);
            if (_mat != null) DestroyTemporary(_mat);
            if (_matSlab != null) DestroyTemporary(_matSlab);
            if (_matPrism != null) DestroyTemporary(_matPrism);
            if (_matNeedle != null) DestroyTemporary(_matNeedle);
        }

        private void Build(Vector2 xz, float richness)
        {
            _xz = xz;
            Bloom = Mathf.Clamp01(richness);
            Pressure = 0f;

            // visual: a flat disc lying on the ground
            var mesh = BuildDiscMesh(DiscRadius, DiscSegments);
            var mf = gameObject.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = gameObject.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            _mat = BuildBedMaterial();
            if (_mat != null) mr.sharedMaterial = _mat;

            BuildCrystalField(xz);

            ApplyVisual();
        }

        // The crystalline growth field: slabs, prisms and needles, generated once at Build from
        // the coordinate hash and combined into one mesh with three submeshes (one material per zone).
        private void BuildCrystalField(Vector2 xz)
        {
            // The seed mixes the run seed with the bed's rounded XZ, so a bed at the same spot
            // always grows the same field. For example, xz (10, 4) adds 50 + 44 = 94 to
            // CinderConfig.Seed.
            int seed = CinderConfig.Seed + Mathf.RoundToInt(xz.x * 5.0f) + Mathf.RoundToInt(xz.y * 11.0f);
            // Density scales every zone count. It runs 0.6 at bloom 0, 1.0 at bloom 0.5 and 1.4 at
            // bloom 1.
            float density = Mathf.Lerp(CrystalDensityScaleMin, CrystalDensityScaleMax, Bloom);
            // This must run before the three Build calls, because they read the _habit* fields it
            // sets.
            ApplyHabit(Bloom);

            var slabParts = new List<CombineInstance>(4);
            var prismParts = new List<CombineInstance>(PrismCountMax);
            var needleParts = new List<CombineInstance>(NeedleSprayCountMax * NeedleSprayMaxPerSpray);
            // Each zone offsets its per-piece seed differently (slabs +0, prisms +100000, needles
            // +200000), so the zones do not share noise draws.
            BuildSlabs(seed, density, slabParts);
            BuildPrisms(seed, density, prismParts);
            BuildNeedles(seed, density, needleParts);

            // Bake each zone to its own mesh so the three zones draw with three materials.
            Mesh slabsMesh = CombineParts(slabParts, "GlassBedSlabs");
            Mesh prismsMesh = CombineParts(prismParts, "GlassBedPrisms");
            Mesh needlesMesh = CombineParts(needleParts, "GlassBedNeedles");

            // One combined vertex stream, one submesh per zone.
            var growthMesh = new Mesh { name = "GlassBedCrystals" };
            // The order here (slabs, prisms, needles) sets the submesh index order. It has to
            // match the sharedMaterials order assigned below.
            var growthInstances = new[]
            {
                new CombineInstance { mesh = slabsMesh, transform = Matrix4x4.identity },
                new CombineInstance { mesh = prismsMesh, transform = Matrix4x4.identity },
                new CombineInstance { mesh = needlesMesh, transform = Matrix4x4.identity }
            };
            // mergeSubMeshes is false, so each zone keeps its own submesh. useMatrices is true,
            // but the identity transforms leave the vertices where they are.
            growthMesh.CombineMeshes(growthInstances, false, true);
            // The zone meshes are only inputs to the combine. The combined mesh is the one that is
            // kept and freed in OnDestroy.
            DestroyTemporary(slabsMesh);
            DestroyTemporary(prismsMesh);
            DestroyTemporary(needlesMesh);

            var crystalsGo = new GameObject("GlassBedCrystals");
            crystalsGo.transform.SetParent(transform, false);
            // The child sits CrystalRootChildY above the bed origin. CrystalGroundLocalY subtracts
            // the same amount, so crystal roots still land at ash height minus the embed depth.
            crystalsGo.transform.localPosition = new Vector3(0f, CrystalRootChildY, 0f);
            var growthMeshFilter = crystalsGo.AddComponent<MeshFilter>();
            growthMeshFilter.sharedMesh = growthMesh;

            _growthMesh = growthMesh;
            // These are the rest positions, captured once. Growth always rescales from them, so
            // repeated updates never compound.
            _restCrystals = growthMesh.vertices;
            _grownCrystals = (Vector3[])_restCrystals.Clone();
            _crystalGround = new float[_restCrystals.Length];
            for (int i = 0; i < _restCrystals.Length; i++)
            {
                float ground = CrystalGroundLocalY(_restCrystals[i].x, _restCrystals[i].z);
                // The ground reference is clamped to the vertex's own rest height. This keeps
                // (rest - ground) at zero or above, so growth only stretches crystals upward and
                // never flips a vertex below its ground.
                _crystalGround[i] = Mathf.Min(ground, _restCrystals[i].y);
            }
            _visibleBloom = Bloom;
            // A bed that is built already full counts as celebrated, so it never fires the mint
            // ring on spawn or reload.
            _bloomCelebrated = Bloom >= 0.99f;
            // _lastRenderedBloom starts at -1, so this first call always writes the grown
            // vertices.
            UpdateGrowthGeometry();

            _crystalRenderer = crystalsGo.AddComponent<MeshRenderer>();
            _crystalRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            _crystalRenderer.receiveShadows = true;
            _matSlab = BuildCrystalMaterial("GlassBedSlabMat");
            _matPrism = BuildCrystalMaterial("GlassBedPrismMat");
            _matNeedle = BuildCrystalMaterial("GlassBedNeedleMat");
            // Material slot i draws submesh i: 0 = slab, 1 = prism, 2 = needle. A null material
            // from a failed shader lookup leaves that zone without a material.
            _crystalRenderer.sharedMaterials = new[] { _matSlab, _matPrism, _matNeedle };
        }

        // Habit gradient: young beds run fewer slabs, shorter and paler with more needles;
        // ancient beds run more, taller slabs with a deeper ember. Recomputed at each build.
        private void ApplyHabit(float richness)
        {
            // Richness below 0.35 is young and above 0.7 is ancient. The values 0.35 to 0.7
            // inclusive take the neutral multipliers.
            if (richness < HabitYoungRichnessMax)
            {
                // The young and ancient branches fix the slab count outright, so density no longer
                // affects slabs there.
                _habitSlabCountOverride = SlabCountMin;
                _habitPrismCountMul = HabitYoungPrismCountMul;
                _habitNeedleCountMul = HabitYoungNeedleMul;
                _habitSlabHeightMul = HabitYoungHeightMul;
                _habitPrismHeightMul = HabitYoungHeightMul;
                _habitEmberTint = Color.Lerp(AmberBase, Color.white, HabitYoungEmberPaleFraction);
            }
            else if (richness > HabitAncientRichnessMin)
            {
                _habitSlabCountOverride = SlabCountMax;
                _habitPrismCountMul = HabitAncientPrismCountMul;
                _habitNeedleCountMul = HabitAncientNeedleMul;
                _habitSlabHeightMul = HabitAncientSlabHeightMul;
                _habitPrismHeightMul = 1.0f;
                _habitEmberTint = Color.Lerp(AmberBase, HabitAncientEmberDeep, HabitAncientEmberDeepenFraction);
            }
            else
            {
                // -1 means no override, so BuildSlabs falls back to scaling the count by density.
                _habitSlabCountOverride = -1;
                _habitPrismCountMul = 1.0f;
                _habitNeedleCountMul = 1.0f;
                _habitSlabHeightMul = 1.0f;
                _habitPrismHeightMul = 1.0f;
                _habitEmberTint = AmberBase;
            }
        }

        // Combines per-instance piece meshes into one mesh; CombineMeshes clones the submeshes,
        // so the source piece meshes are destroyed as soon as the zone mesh exists.
        private static Mesh CombineParts(List<CombineInstance> parts, string name)
        {
            var mesh = new Mesh { name = name };
            // An empty zone still returns a valid mesh with no vertices, so the three-way combine
            // always has three inputs and the submesh indices stay aligned.
            if (parts.Count > 0)
            {
                var instances = parts.ToArray();
                mesh.CombineMeshes(instances, true, true);
                // Each piece mesh is freed right after the combine. The CombineInstance list must
                // not be reused afterwards.
                for (int i = 0; i < instances.Length; i++) DestroyTemporary(instances[i].mesh);
            }
            else
            {
                mesh.SetVertices(new List<Vector3>());
                mesh.SetTriangles(new List<int>(), 0);
            }
            return mesh;
        }

        private static int ScaleCount(int mid, float density, int min, int max)
        {
            // Example: mid 11 at density 1.4 gives 15.4, which rounds to 15 and clamps to 14. Mid
            // 3 at density 0.6 gives 1.8, which rounds to 2.
            return Mathf.Clamp(Mathf.RoundToInt(mid * density), min, max);
        }

        // Deterministic 0..1 draw from a 32-bit seed.
        private static float Frac01(int seed) => (Mathf.Abs(seed) % 10000) / 10000.0f;

        // SLAB: 2–4 faceted slabs near the centre, each with its own position, height, width and
        // a 5–20° tilt on a random bearing, so neighbours lean in different directions.
        private void BuildSlabs(int seed, float density, List<CombineInstance> parts)
        {
            // The habit override bypasses ScaleCount, so young beds always get 2 slabs and ancient
            // beds always get 4, whatever the density.
            int count = _habitSlabCountOverride >= 0
                ? _habitSlabCountOverride
                : ScaleCount(SlabCountMid, density, SlabCountMin, SlabCountMax);  // 2–4 spans
            for (int i = 0; i < count; i++)
            {
                // The 7919 stride gives each slab index its own seed. The six ValueNoise draws
                // below also differ by coordinates and offsets, so they vary independently.
                int s = seed + i * 7919;
                float r1 = ValueNoise.Sample(i * 2.9f + 20.0f, 1.1f, s + 523);
                float r2 = ValueNoise.Sample(i * 3.7f + 10.0f, 0.3f, s + 401);
                float r3 = ValueNoise.Sample(i * 4.3f + 30.0f, 0.7f, s + 613);
                float r4 = ValueNoise.Sample(i * 5.1f + 40.0f, 1.9f, s + 701);
                float r5 = ValueNoise.Sample(i * 6.3f + 50.0f, 2.3f, s + 809);
                float r6 = ValueNoise.Sample(i * 7.1f + 60.0f, 0.5f, s + 907);

                float angle = r1 * Mathf.PI * 2.0f;
                // Slab centres stay within 0.22 × 26 = 5.72 m of the disc centre.
                float dist = DiscRadius * SlabCentreRadiusFraction * r2;
                var centre = new Vector3(Mathf.Cos(angle) * dist, 0f, Mathf.Sin(angle) * dist);
                centre.y = CrystalGroundLocalY(centre.x, centre.z);
                float height = Mathf.Lerp(SlabHeightMin, SlabHeightMax, r3) * _habitSlabHeightMul;
                float width = Mathf.Lerp(SlabWidthMin, SlabWidthMax, r4);
                // Depth is 40 % of width. For example, a 3 m wide slab is 1.2 m deep.
                float depth = width * SlabDepthFraction;
                // The tilt: ~5–20° on a per-slab random bearing.
                float tiltDeg = Mathf.Lerp(SlabTiltDegMin, SlabTiltDegMax, r5);
                float tiltAngle = r6 * Mathf.PI * 2.0f;
                var tiltAxis = new Vector3(Mathf.Cos(tiltAngle), 0f, Mathf.Sin(tiltAngle));
                var rot = Quaternion.AngleAxis(tiltDeg, tiltAxis);
                // The slab shape seed is a value in 0..99999 derived from the per-slab seed.
                // BuildSlabMesh uses it for chip, shear and lean.
                int facetSeed = Mathf.RoundToInt(Frac01(s + 1009) * 100000f);
                Mesh slab = BuildSlabMesh(width, depth, height, SlabTopTaper, facetSeed);
                parts.Add(new CombineInstance { mesh = slab, transform = Matrix4x4.TRS(centre, rot, Vector3.one) });
            }
        }

        // PRISM — CLUSTER (not a perfect ring): anchors with satellite crystals, ~11 prisms (8–14).
        // The hex body is fractured per facet, each prism leans slightly outward, and every prism
        // ends in an offset apex.
        private void BuildPrisms(int seed, float density, List<CombineInstance> parts)
        {
            // The habit multiplier applies before density scaling. Example: a young bed gives
            // round(11 × 0.6) = 7, and at density 0.6 that is round(4.2) = 4, which clamps up to
            // 8.
            int prismCount = ScaleCount(Mathf.RoundToInt(PrismCountMid * _habitPrismCountMul), density, PrismCountMin, PrismCountMax);  // 8–14, ~11
            // ~2.5 members per anchor.
            int anchorCount = Mathf.Max(1, Mathf.CeilToInt(prismCount / PrismClusterMembersPerAnchor));
            for (int m = 0; m < prismCount; m++)
            {
                int s = seed + m * 7919 + 100000;
                // Prisms are dealt to anchors round-robin. With 11 prisms and 5 anchors, the
                // groups hold 3, 2, 2, 2, 2.
                int group = m % anchorCount;
                // Each anchor owns a deterministic bearing and a ring fraction (0.30–0.65 R).
                float ga1 = ValueNoise.Sample(group * 3.1f + 5.0f, 0.4f, seed + group * 523);
                float ga2 = ValueNoise.Sample(group * 2.3f + 6.0f, 1.6f, seed + group * 811);
                float groupAngle = ga1 * Mathf.PI * 2.0f;
                // Anchors sit 0.3 × 26 = 7.8 m to 0.65 × 26 = 16.9 m from the centre.
                float groupDist = Mathf.Lerp(PrismRingInnerFraction, PrismRingOuterFraction, ga2) * DiscRadius;
                var groupOffset = new Vector2(Mathf.Cos(groupAngle), Mathf.Sin(groupAngle)) * groupDist;
                float jr = ValueNoise.Sample(m * 4.7f + 2.6f, 0.9f, s + 131);
                float ja = ValueNoise.Sample(m * 5.9f + 3.8f, 1.7f, s + 179);
                float jitterAngle = jr * Mathf.PI * 2.0f;
                // Members scatter up to 1.4 m around their anchor.
                float jitterDist = PrismClusterJitterRadius * ja;
                var jitter = new Vector2(Mathf.Cos(jitterAngle), Mathf.Sin(jitterAngle)) * jitterDist;
                var offset = groupOffset + jitter;
                var position = new Vector3(offset.x, CrystalGroundLocalY(offset.x, offset.y), offset.y);

                float hr = ValueNoise.Sample(m * 3.9f + 1.1f, 1.1f, s + 337);
                float rr = ValueNoise.Sample(m * 2.1f + 0.6f, 0.6f, s + 47);
                float tr = ValueNoise.Sample(m * 6.1f + 4.2f, 2.1f, s + 233);
                float height = Mathf.Lerp(PrismHeightMin, PrismHeightMax, hr) * _habitPrismHeightMul;
                // Radius is 22–32 % of the full height. For example, a 5 m prism is 1.1–1.6 m
                // wide.
                float radius = height * Mathf.Lerp(PrismRadiusFractionMin, PrismRadiusFractionMax, rr);
                // The body (0.65) plus the apex (0.35) add up to the full height.
                float bodyHeight = height * 0.65f;
                float apexHeight = height * PrismApexHeightFraction;
                float leanDeg = Mathf.Lerp(PrismOutwardLeanDegMin, PrismOutwardLeanDegMax, tr);
                // The heading comes from the prism's own position, so the lean points away from
                // the disc centre.
                float heading = Mathf.Atan2(offset.y, offset.x);
                var lean = new Vector3(Mathf.Cos(heading), 0f, Mathf.Sin(heading));
                // Rotating by a positive angle about up × outward tips the prism's top outward, by
                // 10–30°.
                var leanRot = Quaternion.AngleAxis(leanDeg, Vector3.Cross(Vector3.up, lean));
                int aSeed = Mathf.RoundToInt(Frac01(s + 907) * 100000f);
                Mesh prism = BuildHexPrismMesh(radius, bodyHeight, apexHeight, aSeed);
                parts.Add(new CombineInstance { mesh = prism, transform = Matrix4x4.TRS(position, leanRot, Vector3.one) });
            }
        }

        // NEEDLE SPRAY: 10–20 spray roots on the outer band of the disc (0.65–1.0 R), each a burst
        // of three to five small tilted needles jittered around the root. A root over shallow ash
        // grows no spray.
        private void BuildNeedles(int seed, float density, List<CombineInstance> parts)
        {
            // The habit multiplier scales the mid value first. An ancient bed gives round(15 ×
            // 0.7) = 11 before density, and the result is then clamped to 10–20.
            int sprayCount = ScaleCount(Mathf.RoundToInt(NeedleSprayCountMid * _habitNeedleCountMul), density, NeedleSprayCountMin, NeedleSprayCountMax);

            for (int g = 0; g < sprayCount; g++)
            {
                // Per-spray deterministic root: a bearing, a band and a burst size.
                int gs = seed + g * 7919 + 200000;
                float bearing = ValueNoise.Sample(g * 2.7f + 7.0f, 0.5f, gs + 401);
                float bFrac = ValueNoise.Sample(g * 3.3f + 8.0f, 1.3f, gs + 613);
                float fan = ValueNoise.Sample(g * 1.9f + 9.0f, 0.8f, gs + 811);
                float bAngle = bearing * Mathf.PI * 2.0f;
                // Spray roots fall between 0.65 × 26 = 16.9 m and the 26 m rim.
                float centreDist = Mathf.Lerp(NeedleScatterInnerFraction, NeedleScatterOuterFraction, bFrac) * DiscRadius;
                var centre = new Vector2(Mathf.Cos(bAngle), Mathf.Sin(bAngle)) * centreDist;
                if (_terrain != null)
                {
                    var xz = transform.position;
                    // A root over ash shallower than 0.75 m is skipped outright, so the final
                    // spray count can be lower than sprayCount. Without a terrain, every root
                    // grows.
                    if (_terrain.SampleAshDepth(xz.x + centre.x, xz.z + centre.y) < NeedleMinAshDepth) continue;
                }

                int sprayRange = NeedleSprayMaxPerSpray - NeedleSprayMinPerSpray + 1;
                // This gives 3–5 needles. fan = 1 would give floor(3) = 3, but the Min caps it at
                // 2, so the count stays 5 and never reaches 6.
                int k = NeedleSprayMinPerSpray + Mathf.Min(sprayRange - 1, Mathf.FloorToInt(fan * sprayRange));
                for (int j = 0; j < k; j++)
                {
                    // The per-needle seed uses stride 613 within the spray's seed.
                    int s = gs + j * 613;
                    float o1 = ValueNoise.Sample(j * 4.1f + 1.4f, 0.6f, s + 71);
                    float o2 = ValueNoise.Sample(j * 5.3f + 2.2f, 1.4f, s + 113);
                    float o3 = ValueNoise.Sample(j * 3.1f + 0.7f, 0.9f, s + 191);
                    float o4 = ValueNoise.Sample(j * 6.7f + 3.6f, 1.9f, s + 257);
                    float o5 = ValueNoise.Sample(j * 7.9f + 5.1f, 0.4f, s + 337);

                    float jitterAngle = o1 * Mathf.PI * 2.0f;
                    float jitterDist = NeedleSprayJitterRadius * o2;
                    var point = centre + new Vector2(Mathf.Cos(jitterAngle), Mathf.Sin(jitterAngle)) * jitterDist;
                    // Each needle's root is resampled at its jittered point, so needles in one
                    // spray can sit at different heights.
                    var position = new Vector3(point.x, CrystalGroundLocalY(point.x, point.y), point.y);

                    float height = Mathf.Lerp(NeedleHeightMin, NeedleHeightMax, o3);
                    float baseHalfWidth = height * NeedleBaseHalfWidthFraction;
                    // The tilt is 0–15° on a random bearing.
                    float tiltDeg = o4 * NeedleFanSpreadDegMax;
                    float tiltAngle = o5 * Mathf.PI * 2.0f;
                    var tiltAxis = new Vector3(Mathf.Cos(tiltAngle), 0f, Mathf.Sin(tiltAngle));
                    var rot = Quaternion.AngleAxis(tiltDeg, tiltAxis);
                    Mesh needle = BuildNeedleMesh(baseHalfWidth, height);
                    parts.Add(new CombineInstance { mesh = needle, transform = Matrix4x4.TRS(position, rot, Vector3.one) });
                }
            }
        }

        // CRYSTAL MATERIAL. With the "Cinder/Wyrmglass" shader the zone colours are driven through
        // _BaseColor/_EmberColor/_Glow. Fallback ("Universal Render Pipeline/Unlit"): transparent
        // unlit, coloured through _BaseColor.
        private static Material BuildCrystalMaterial(string name)
        {
            var shader = Shader.Find("Cinder/Wyrmglass");
            // The Wyrmglass material is returned with no blend setup. Its zone colours come later
            // through ApplyCrystalZone.
            if (shader != null)
            {
                var wyrmglass = new Material(shader) { name = name, hideFlags = HideFlags.HideAndDontSave };
                return wyrmglass;
            }

            Debug.LogWarning("[Cinder] Cinder/Wyrmglass not found; crystal field falls back to URP Unlit.");
            var fallbackShader = Shader.Find("Universal Render Pipeline/Unlit");
            if (fallbackShader == null)
            {
                Debug.LogError("[Cinder] URP Unlit shader not found; glass bed crystal material unavailable.");
                // A null return leaves that submesh without a material. ApplyCrystalZone ignores
                // null.
                return null;
            }

            var mat = new Material(fallbackShader) { name = name, hideFlags = HideFlags.HideAndDontSave };
            mat.SetFloat("_Surface", 1f);
            mat.SetFloat("_Blend", 0f);
            mat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            mat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            mat.SetFloat("_ZWrite", 0f);
            mat.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
            mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            mat.DisableKeyword("_ALPHATEST_ON");
            mat.EnableKeyword("_ALPHABLEND_ON");
            mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            return mat;
        }

        // Per-zone colour state: body colour, ember colour and glow for the Wyrmglass shader, or a
        // combined colour with the fallback's alpha.
        private static void ApplyCrystalZone(Material mat, Color body, Color ember, float glow, float fallbackAlpha)
        {
            if (mat == null) return;
            // The presence of _Glow is what marks the Wyrmglass material. Any other shader takes
            // the fallback colour path.
            if (mat.HasProperty("_Glow"))
            {
                mat.SetColor("_BaseColor", body);
                mat.SetColor("_EmberColor", ember);
                mat.SetFloat("_Glow", glow);
            }
            else
            {
                // Without a glow channel, the ember is folded into one base colour at half weight,
                // and the zone's fixed alpha replaces it.
                var emission = body + ember * glow * 0.5f;
                emission.a = fallbackAlpha;
                mat.SetColor("_BaseColor", emission);
            }
        }

        // Raises the bloom to the given fraction; never lowers it.
        public void ApplyResourceBloom(float fraction)
        {
            // Max keeps the stored bloom from dropping. A fraction at or below the current bloom
            // changes nothing and persists nothing.
            SetBloom(Mathf.Max(Bloom, Mathf.Clamp01(fraction)), persist: true);
        }

        // Work poured into the bed raises the bloom and charges the pressure timer. Reaching full
        // bloom fires a one-time celebration ring; full pressure detonates the bed.
        public void AddCoilWork(float w)
        {
            // Zero or negative work is ignored, so it can neither lower the bloom nor touch the
            // pressure.
            if (w <= 0f) return;
            AcceptedCoilWork += w;
            // Each unit of work adds 0.5 bloom, so a bed goes from 0 to full with 2 units.
            SetBloom(Bloom + w * BloomGainPerWork, persist: true);
            // The tutorial scenario charges pressure more slowly.
            Pressure = Mathf.Clamp01(Pressure + w * (ScenarioDirector.Active.Index == 1
                ? 0.2f
                : 1f));

            // Bloom completion: one celebration ring.
            if (Bloom >= 0.99f && !_bloomCelebrated)
            {
                // The flag is never cleared on this instance, so the celebration fires at most
                // once per bed, even after detonation halves the bloom and it refills.
                _bloomCelebrated = true;
                BloomCelebrationSeq++;
                SpawnDetonationRing(true);
                // The 3 s boost is on a 10 s scale in ApplyGlowColor, so it starts at progress
                // 0.3, which is about a 1.23× glow.
                _afterglowRemainingSeconds = 3f;
                var celebClip = Resources.Load<AudioClip>("SFX/ambient/glass/glass_00");
                if (celebClip != null) AudioSource.PlayClipAtPoint(celebClip, transform.position, 0.65f);
            }

            // Detonate zeroes the pressure, so one detonation fires per fill.
            if (Pressure >= 1f) Detonate();
        }

        // EXTRACT: pull stored bloom out of the bed.
        public void ExtractBloom(float amount)
        {
            if (amount <= 0f) return;
            // Save to disk at most once per ExtractPersistSeconds rather than on every extract. The
            // richness change and the in-memory record still update immediately; only the disk
            // save is rate-limited.
            bool persistNow = Time.time - _lastExtractPersistTime >= ExtractPersistSeconds;
            if (persistNow) _lastExtractPersistTime = Time.time;
            float savedAt = _lastSaveTime;
            if (!persistNow) _lastSaveTime = Time.time;
            // SetBloom clamps at 0, so extracting more than is stored leaves the bloom at 0.
            SetBloom(Bloom - amount, persist: true);
            if (!persistNow) _lastSaveTime = savedAt;
        }

        // OVERLOAD: burst, wake splat, flare, ring, camera shake and bloom kick; the bed keeps half
        // its bloom and glows brighter for a while afterwards.
        private void Detonate()
        {
            SpawnDetonationBurst();

            // Surface wake at the bed position at the moment of detonation.
            var wake = GetWakeSystem();
            if (wake != null) wake.AddSplat(transform.position, DetonationWakeRadius, DetonationWakeStrength);

            Pressure = 0f;
            // SetBloom persists by default, so the halved bloom reaches the run data. For example,
            // 0.8 becomes 0.4.
            SetBloom(Bloom * DetonationBloomRetainFraction); // retains half
            DetonationSeq++;
            WorldMaterials.SpawnEmberFlare(transform.position, DetonationFlashColor,
                DetonationFlashIntensity, DetonationFlashRange, DetonationFlashLifetime);
            SpawnDetonationRing(false);

            // Screen shake on detonation.
            TriggerDetonationCameraShake();

            // Bloom Kick: push URP Bloom intensity up then back down.
            TriggerBloomKick();

            // This restarts the full 10 s afterglow, replacing any afterglow still running from a
            // celebration.
            _afterglowRemainingSeconds = DetonationAfterglowSeconds;
        }

        private void TriggerDetonationCameraShake()
        {
            var cam = GetFollowCamera();
            if (cam != null)
            {
                cam.AddTrauma(DetonationFxTrauma);
            }
        }

        private static FollowCamera GetFollowCamera()
        {
            // Unity's null check also catches a destroyed camera, so the lookup runs again after a
            // scene change.
            if (_cameraCached == null)
                _cameraCached = Object.FindAnyObjectByType<FollowCamera>();
            return _cameraCached;
        }

        // The bloom kick: drives the URP Bloom override's intensity up and eases it back to its
        // base through a small host object.
        private void TriggerBloomKick()
        {
            var bloom = GetBloom();
            if (bloom == null) return;
            // Each kick gets its own host, which destroys itself when its duration ends.
            var kickGo = new GameObject("GlassBedBloomKick") { hideFlags = HideFlags.DontSave };
            var kicker = kickGo.AddComponent<BloomKick>();
            // The kick always eases back to the base captured on the first lookup, not to the
            // current intensity.
            kicker.Init(bloom, _bloomBaseIntensity, BloomKickAmount, BloomKickDuration);
        }

        // Bloom volume find: lazy, remembers the base intensity.
        private static UnityEngine.Rendering.Universal.Bloom GetBloom()
        {
            if (_bloomCached == null)
            {
                var volume = Object.FindAnyObjectByType<UnityEngine.Rendering.Volume>();
                if (volume != null && volume.sharedProfile != null &&
                    volume.sharedProfile.TryGet<UnityEngine.Rendering.Universal.Bloom>(out var bloom))
                {
                    _bloomCached = bloom;
                    // The base intensity is read once, together with the cached override.
                    _bloomBaseIntensity = bloom.intensity.value;
                }
            }
            return _bloomCached;
        }

        // Detonation ring: a flat band on the disc base growing from 2 m to 34 m while its colour
        // fades from hot to cool. A mint variant marks the bloom-completion celebration.
        private void SpawnDetonationRing(bool celebration = false)
        {
            var shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null) return;
            var go = new GameObject(celebration ? "GlassBedBloomPulse" : "GlassBedDetonationRing");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(0f, CrystalRootChildY, 0f);
            // A scale of 2 matches the ring's 2 m start radius, so the first frame does not pop.
            go.transform.localScale = new Vector3(2.0f, 1f, 2.0f);
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = GetOrBuildRingMesh();
            var mr = go.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            var mat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, name = "GlassBedRingMat" };
            mat.SetFloat("_Surface", 1.0f);
            mat.SetFloat("_Blend", 0.0f);
            mat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            mat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            mat.SetFloat("_ZWrite", 0f);
            mat.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
            mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            mat.DisableKeyword("_ALPHATEST_ON");
            mat.EnableKeyword("_ALPHABLEND_ON");
            mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            mr.material = mat;
            // The cool colour has alpha 0, so the ring fades out completely by the time it is
            // destroyed.
            var coolColor = AmberBase * Mathf.Lerp(GlowMin, GlowMax, Bloom);
            coolColor.a = 0f;
            Color hotColor = celebration ? new Color(0.7f, 1.0f, 0.85f, 0.65f) : DetonationRingHotColor;
            if (celebration)
            {
                coolColor = new Color(0.45f, 0.65f, 0.5f, 0.0f);
            }
            mat.SetColor("_BaseColor", hotColor);
            var expander = go.AddComponent<RingExpand>();
            // The detonation ring grows from 2 to 34 m over 1.2 s. The celebration ring covers the
            // same sizes over 3 s.
            expander.Init(mr, mat, DetonationRingStartRadius, DetonationRingEndRadius,
                celebration ? 3.0f : DetonationRingDuration, hotColor, coolColor);
        }

        // One reused ground band: r 0.88..1.0 over 40 segments, lying flat in XZ;
        // scaled per frame, never rebuilt.
        private static Mesh _ringMesh;
        private const float DetonationRingInnerRadiusFrac = 0.88f;
        private const int DetonationRingSegments = 40;
        private const float DetonationRingStartRadius = 2.0f;
        private const float DetonationRingEndRadius = 34f;
        private const float DetonationRingDuration = 1.2f;

        // Ground band mesh for the detonation ring: inner radius 0.88, outer radius 1, 40 segments,
        // lying flat in XZ (y = 0).
        private static Mesh GetOrBuildRingMesh()
        {
            if (_ringMesh != null) return _ringMesh;
            int segments = DetonationRingSegments;
            float innerR = DetonationRingInnerRadiusFrac;
            var verts = new Vector3[segments * 2];
            for (int i = 0; i < segments; i++)
            {
                // Example: segment 10 of 40 is at θ = π/2.
                float theta = (float)i / segments * Mathf.PI * 2f;
                float cx = Mathf.Cos(theta);
                float cz = Mathf.Sin(theta);
                verts[i] = new Vector3(cx * innerR, 0f, cz * innerR); // inner ring
                verts[segments + i] = new Vector3(cx, 0f, cz);          // outer ring
            }
            // Quads: two triangles per segment.
            var tris = new int[segments * 2 * 3];
            int ti = 0;
            for (int i = 0; i < segments; i++)
            {
                int iInner = i;
                // The last segment wraps back to vertex 0 to close the band.
                int iNext = (i + 1) % segments;
                int iOuter = segments + i;
                int iOuterNext = segments + iNext;
                // Triangle 1: inner[i] → outer[next] → outer[i]
                tris[ti++] = iInner;
                tris[ti++] = iOuterNext;
                tris[ti++] = iOuter;
                // Triangle 2: inner[i] → inner[next] → outer[next]
                tris[ti++] = iInner;
                tris[ti++] = iNext;
                tris[ti++] = iOuterNext;
            }
            var mesh = new Mesh { name = "GlassBedDetonationRing" };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            _ringMesh = mesh;
            return _ringMesh;
        }

        private static readonly Color DetonationFlashColor = new Color(1.6f, 1.55f, 1.4f);
        private const float DetonationFlashIntensity = 14f;
        private const float DetonationFlashRange = 40f;
        private const float DetonationFlashLifetime = 0.2f;

        private static readonly Color DetonationRingHotColor = new Color(2.2f, 2.0f, 1.6f, 1f);
        private const float DetonationAfterglowSeconds = 10f;
        private const float DetonationAfterglowGlowBoost = 2.5f;
        private const float DetonationFxTrauma = 0.5f;

        // Bloom Kick: overload detonation nudges the URP Bloom intensity up and back down.
        private const float BloomKickAmount = 1.1f;
        private const float BloomKickDuration = 0.25f;
        private sealed class BloomKick : UnityEngine.MonoBehaviour
        {
            private UnityEngine.Rendering.Universal.Bloom _bloom;
            private float _baseIntensity;
            private float _kickIntensity;
            private float _duration;
            private float _age;
            public void Init(UnityEngine.Rendering.Universal.Bloom bloom, float baseIntensity, float kickIntensity, float duration)
            {
                _bloom = bloom;
                _baseIntensity = baseIntensity;
                _kickIntensity = kickIntensity;
                // The duration is floored at 0.05 s so the age / duration division stays finite.
                _duration = Mathf.Max(CrystalRootChildY, duration);
            }
            private void Update()
            {
                _age += Time.deltaTime;
                float t = Mathf.Clamp01(_age / _duration);
                // Example: halfway through, t = 0.5 gives a pulse of 0.25, so the intensity is
                // base + 1.1 × 0.25.
                float pulse = (1f - t) * (1f - t); // 1 → 0, ease-out
                if (_bloom != null) _bloom.intensity.value = _baseIntensity + _kickIntensity * pulse;
                if (t >= 1f)
                {
                    // The last frame writes the exact base, so no leftover of the kick remains.
                    if (_bloom != null) _bloom.intensity.value = _baseIntensity;
                    Object.Destroy(gameObject);
                }
            }
        }

        // Grows the ring from its start to its end radius with an ease-out while the colour fades
        // from hot to cool, then destroys itself and its material.
        private sealed class RingExpand : UnityEngine.MonoBehaviour
        {
            private MeshRenderer _mr;
            private Material _mat;
            private float _startRadius;
            private float _endRadius;
            private float _duration;
            private float _age;
            private Color _hotColor;
            private Color _coolColor;
            public void Init(MeshRenderer mr, Material mat, float startRadius, float endRadius,
                float duration, Color hotColor, Color coolColor)
            {
                _mr = mr;
                _mat = mat;
                _startRadius = startRadius;
                _endRadius = endRadius;
                _duration = Mathf.Max(CrystalRootChildY, duration);
                _hotColor = hotColor;
                _coolColor = coolColor;
            }
            private void Update()
            {
                _age += Time.deltaTime;
                float t = Mathf.Clamp01(_age / _duration);
                // Example: at t = 0.5 the radius is already 75 % of the way, which for a
                // detonation ring is 2 + 32 × 0.75 = 26 m.
                float eased = 1f - (1f - t) * (1f - t); // ease-out
                float r = Mathf.Lerp(_startRadius, _endRadius, eased);
                transform.localScale = new Vector3(r, 1f, r);
                if (_mat != null) _mat.SetColor("_BaseColor", Color.Lerp(_hotColor, _coolColor, t));
                if (t >= 1f) Object.Destroy(gameObject);
            }
            private void OnDestroy()
            {
                // The ring material is created per ring, so it is freed here. The shared ring mesh
                // is left alone.
                if (_mat != null) DestroyTemporary(_mat);
            }
        }

        // Persistence lives in RunPersistence.BedState (richness + spawn XZ).

        private void SetBloom(float newBloom, bool persist = true)
        {
            float clamped = Mathf.Clamp01(newBloom);
            // An unchanged clamped value returns early, with no visual update and no persist. For
            // example, raising a bed that is already at 1 does nothing.
            if (clamped == Bloom) return;
            Bloom = clamped;
            ApplyVisual();
            if (persist) PersistBloomState();
        }

        // Seconds left of the post-detonation glow boost.
        private float _afterglowRemainingSeconds;

        private void ApplyGlowColor()
        {
            // The afterglow boost fades quadratically with the remaining afterglow time.
            float afterglowProgress = Mathf.Clamp01(_afterglowRemainingSeconds / DetonationAfterglowSeconds);
            // The boost is 3.5× right after detonation, 1 + 2.5 × 0.25 = 1.625× at half time, and
            // 1× once the afterglow ends.
            float detonationBoost = 1f + DetonationAfterglowGlowBoost * afterglowProgress * afterglowProgress;
            // Body alpha rides the bloom.
            float bodyAlpha = Mathf.Lerp(AlphaMin, AlphaMax, Bloom);
            if (_mat != null)
            {
                float glowIntensity = Mathf.Lerp(GlowMin, GlowMax, Bloom) * detonationBoost;
                var emission = AmberBase * glowIntensity;
                emission.a = bodyAlpha;
                _mat.SetColor("_BaseColor", emission);
            }
            // The crystals read the target Bloom, not _visibleBloom, so their colour changes
            // immediately while their height eases.
            ApplyCrystalZone(_matSlab, new Color(0.048f, 0.046f, 0.056f), _habitEmberTint,
                Mathf.Lerp(SlabGlowMin, SlabGlowMax, Bloom) * detonationBoost, SlabAlpha);
            ApplyCrystalZone(_matPrism, new Color(0.28f, 0.16f, 0.07f), _habitEmberTint,
                Mathf.Lerp(PrismGlowMin, PrismGlowMax, Bloom) * detonationBoost, PrismAlpha);
            ApplyCrystalZone(_matNeedle, new Color(0.42f, 0.40f, 0.36f), Color.Lerp(_habitEmberTint, Color.white, NeedlePaleFraction),
                Mathf.Lerp(NeedleGlowMin, NeedleGlowMax, Bloom) * detonationBoost, NeedleAlpha);
        }

        private void ApplyVisual()
        {
            ApplyGlowColor();
        }

        // Records this bed's bloom in the run data (matched by position) and saves at most once
        // per SaveIntervalSeconds.
        private void PersistBloomState()
        {
            var beds = RunPersistence.Data.beds;
            // The persistence key prefers the XZ the bed was given at spawn over its build XZ.
            Vector2 xz = _persistenceXZ ?? _xz;
            // The first stored bed within PersistMatchRadius (1 m) is updated, and otherwise a new
            // entry is appended.
            float matchRadiusSq = PersistMatchRadius * PersistMatchRadius;
            RunPersistence.BedState existing = null;
            for (int i = 0; i < beds.Count; i++)
            {
                var b = beds[i];
                float dx = b.x - xz.x;
                float dz = b.z - xz.y;
                if (dx * dx + dz * dz <= matchRadiusSq)
                {
                    existing = b;
                    break;
                }
            }
            if (existing != null)
            {
                existing.richness = Bloom;
            }
            else
            {
                beds.Add(new RunPersistence.BedState { x = xz.x, z = xz.y, richness = Bloom });
            }

            // The in-memory record updates every call, but the disk save happens at most every 5
            // s. A change inside that window waits for a later call to save.
            if (Time.time - _lastSaveTime >= SaveIntervalSeconds)
            {
                RunPersistence.Save();
                _lastSaveTime = Time.time;
            }
        }

        // Raises the crystals above their ground according to the visible bloom; skipped when the
        // visible bloom has barely changed.
        private void UpdateGrowthGeometry()
        {
            // Changes under 0.0005 skip the vertex rewrite and normal recalculation.
            if (_growthMesh == null || Mathf.Abs(_visibleBloom - _lastRenderedBloom) < 0.0005f) return;
            _lastRenderedBloom = _visibleBloom;
            // Crystals stand at 45 % of their rest height at bloom 0, 90 % at bloom 0.5 and 135 %
            // at bloom 1.
            float growth = Mathf.Lerp(0.45f, 1.35f, _visibleBloom);
            for (int i = 0; i < _restCrystals.Length; i++)
            {
                _grownCrystals[i] = _restCrystals[i];
                _grownCrystals[i].y = _crystalGround[i] +
                    (_restCrystals[i].y - _crystalGround[i]) * growth;
            }
            _growthMesh.vertices = _grownCrystals;
            _growthMesh.RecalculateNormals();
            _growthMesh.RecalculateBounds();
        }

        private void Update()
        {
            // The visible bloom moves at 0.4 per second, so going from 0 to 1 takes 2.5 s.
            _visibleBloom = Mathf.MoveTowards(_visibleBloom, Bloom,
                Time.deltaTime * 0.4f);
            _growthTick += Time.deltaTime;
            // The geometry updates at most 10 times a second, which bounds the cost of the vertex
            // rewrite.
            if (_growthTick >= 0.1f)
            {
                _growthTick = 0f;
                UpdateGrowthGeometry();
            }

            // Pressure leaks off when the player stops pouring.
            if (Pressure > 0f)
            {
                // The pressure drains at 0.02 per second, so a full charge empties in 50 s without
                // work.
                Pressure = Mathf.Max(0f, Pressure - PressureDecayPerSecond * Time.deltaTime);
            }

            if (_afterglowRemainingSeconds > 0f)
            {
                _afterglowRemainingSeconds = Mathf.Max(0f, _afterglowRemainingSeconds - Time.deltaTime);
                // The glow is reapplied only while an afterglow is running. On its last frame it
                // writes the 1× value.
                ApplyGlowColor();
            }
        }

        private static WakeSystem GetWakeSystem()
        {
            if (_wakeCached == null)
                _wakeCached = Object.FindAnyObjectByType<WakeSystem>();
            return _wakeCached;
        }

        // The detonation burst itself — 40 grey + 20 amber particles.
        private void SpawnDetonationBurst()
        {
            var mat = GetOrBuildBurstMaterial();
            var go = new GameObject("GlassBedBlast");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = Vector3.zero;
            var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.playOnAwake = false;
            main.loop = false;
            // The cap of 60 fits the 40 grey and 20 amber particles exactly.
            main.maxParticles = 60;

            main.startLifetime = new ParticleSystem.MinMaxCurve(1.0f, 2.2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(6f, 18f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.4f, 1.6f);
            main.gravityModifier = 0.6f;

            // Grey body colour via startColor (alpha faded by color-over-lifetime)
            main.startColor = new Color(0.55f, 0.55f, 0.58f, 1f);
            var em = ps.emission;
            em.enabled = true;
            // With a rate of zero, only the explicit Emit calls below produce particles.
            em.rateOverTime = new ParticleSystem.MinMaxCurve(0f); // no continuous emission
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            // The grey ash spawns within the 6 m detonation radius.
            shape.radius = DetonationBurstRadius;
            var colorOverLife = ps.colorOverLifetime;
            colorOverLife.enabled = true;
            // Color-over-lifetime fade.
            var alphaKeys = new GradientAlphaKey[]
            {
                new GradientAlphaKey(1.0f, 0f),
                new GradientAlphaKey(0.0f, 1f)
            };
            var colorKeys = new GradientColorKey[]
            {
                new GradientColorKey(Color.white, 0f),
                new GradientColorKey(Color.white, 1f)
            };
            var gradient = new Gradient();
            gradient.SetKeys(colorKeys, alphaKeys);
            colorOverLife.color = new ParticleSystem.MinMaxGradient(gradient);
            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            if (mat != null) renderer.material = mat;

            // Grey burst first, then amber particles emitted one by one with their own colour.
            ps.Play();
            ps.Emit(DetonationGreyCount); // grey ash

            // Amber figure.
            var amberEmitParams = new ParticleSystem.EmitParams
            {
                startColor = new Color(1.8f, 0.95f, 0.35f, 1f),
                startLifetime = 1.4f
            };
            for (int i = 0; i < DetonationAmberCount; i++)
            {
                // Amber particles get an explicit velocity of 14 m/s in a random direction plus 6
                // m/s upward, so they spray high.
                amberEmitParams.velocity = Random.onUnitSphere * 14f + Vector3.up * 6f;
                ps.Emit(amberEmitParams, 1);
            }

            // The 4 s lifetime is longer than the 2.2 s maximum particle life, so no particle is
            // cut off.
            Object.Destroy(go, DetonationBurstLifetime);
        }

        // URP/Particles/Unlit billboard dot on a shared material.
        private static Material GetOrBuildBurstMaterial()
        {
            // The built flag is set before the lookup, so a failed shader search is not retried on
            // every detonation and the burst keeps a null material.
            if (_burstMaterialBuilt) return _burstMaterial;
            _burstMaterialBuilt = true;
            var shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (shader == null)
            {
                Debug.LogError("[Cinder] URP Particles/Unlit shader not found; glass bed blast visuals degraded.");
                shader = Shader.Find("Universal Render Pipeline/Unlit");
                if (shader == null) return null;
            }
            var mat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, name = "GlassBedBlastMat" };
            mat.SetFloat("_Surface", 1.0f);
            mat.SetFloat("_Blend", 0.0f);
            mat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            mat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            mat.SetFloat("_ZWrite", 0f);
            mat.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
            mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            mat.DisableKeyword("_ALPHATEST_ON");
            mat.EnableKeyword("_ALPHABLEND_ON");
            mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            // The dot texture is 32 × 32, because it reuses DiscSegments as its size.
            var dotTex = BuildDotTexture(DiscSegments);
            mat.mainTexture = dotTex;
            mat.SetTexture("_BaseMap", dotTex); // Particles/Unlit reads _BaseMap
            mat.SetColor("_BaseColor", Color.white); // per-particle startColor provides real colour
            _burstMaterial = mat;
            return _burstMaterial;
        }

        // Soft radial white dot texture.
        private static Texture2D BuildDotTexture(int size)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "GlassBedBlastDot" };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            // Example: for size 32 the centre is 15.5. The radius is normalised so that 1 lands on
            // the edge midpoints and the corners clamp to alpha 0.
            float centre = (size - 1) * 0.5f;
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - centre, dy = y - centre;
                    float radius = Mathf.Sqrt(dx * dx + dy * dy) / centre;
                    float a = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(radius));
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply(false, false);
            return tex;
        }

        private static Material BuildBedMaterial()
        {
            var shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null)
            {
                Debug.LogError("[Cinder] URP Unlit shader not found; glass bed material unavailable.");
                return null;
            }
            var mat = new Material(shader) { name = "GlassBedAmber", hideFlags = HideFlags.HideAndDontSave };
            mat.SetFloat("_Surface", 1.0f);
            mat.SetFloat("_Blend", 0.0f);
            mat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            mat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            mat.SetFloat("_ZWrite", 0f);
            mat.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
            mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            mat.DisableKeyword("_ALPHATEST_ON");
            mat.EnableKeyword("_ALPHABLEND_ON");
            mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            return mat;
        }

        private static Mesh BuildDiscMesh(float radius, int segments)
        {
            var verts = new Vector3[segments + 1];
            verts[0] = Vector3.zero;
            for (int i = 0; i < segments; i++)
            {
                float angle = (float)i / segments * Mathf.PI * 2f;
                verts[i + 1] = new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
            }
            var tris = new int[segments * 3];
            int ti = 0;
            for (int i = 0; i < segments; i++)
            {
                // The last triangle wraps back to the first rim vertex.
                int next = (i + 1) % segments;
                tris[ti++] = 0; // centre
                tris[ti++] = next + 1; // winding so the disc (lying on XZ, normal +Y) renders from above
                tris[ti++] = i + 1;
            }
            var mesh = new Mesh { name = "GlassBedDisc" };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        // Faceted slab: chipped-corner octagonal profile, tapering body and a sheared, leaning
        // crown. FLAT-SHADED on purpose — each face has its own vertices.
        private static Mesh BuildSlabMesh(float width, float depth, float height, float topTaper, int crownSeed)
        {
            float hw = width * 0.5f, hd = depth * 0.5f;
            // Each slab owns its chipped-corner size and random crown shear.
            float chip = Mathf.Min(width, depth) * Mathf.Lerp(0.12f, 0.22f, Frac01(crownSeed + 211));
            var profile = new Vector2[]
            {
                new Vector2(-hw + chip, -hd), new Vector2(hw - chip, -hd),
                new Vector2(hw, -hd + chip),  new Vector2(hw, hd - chip),
                new Vector2(hw - chip, hd),   new Vector2(-hw + chip, hd),
                new Vector2(-hw, hd - chip),  new Vector2(-hw, -hd + chip)
            };
            // Three rings: base, body taper at 80 % height, then a narrower crown ring that is
            // sheared sideways and leans with the profile's x.
            var r = new Vector3[3, 8];
            float shear = Mathf.Lerp(-0.08f, 0.08f, Frac01(crownSeed + 419)) * width;
            // The crown height shifts by up to ±0.3 × x across the top, which tilts the crown.
            float leanSign = Mathf.Lerp(-0.3f, 0.3f, Frac01(crownSeed + 977));
            for (int i = 0; i < 8; i++)
            {
                Vector2 p = profile[i];
                r[0, i] = new Vector3(p.x, 0f, p.y);
                r[1, i] = new Vector3(p.x * topTaper, height * 0.8f, p.y * topTaper);
                // The crown ring is 0.68 of the tapered ring, which is about 56 % of the base
                // footprint with the 0.82 taper.
                r[2, i] = new Vector3(p.x * topTaper * 0.68f + shear, height + p.x * leanSign, p.y * topTaper * 0.68f);
            }
            var verts = new List<Vector3>();
            var tris = new List<int>();
            void Face(Vector3 a, Vector3 b, Vector3 c)
            {
                int i = verts.Count;
                verts.Add(a); verts.Add(b); verts.Add(c);
                tris.Add(i); tris.Add(i + 1); tris.Add(i + 2);
            }
            // Side faces between the ring bands, each with its own vertices.
            for (int band = 0; band < 2; band++)
            {
                for (int i = 0; i < 8; i++)
                {
                    int j = (i + 1) % 8;
                    // Two triangles per quad, each with its own vertices, so RecalculateNormals
                    // gives flat facets.
                    Face(r[band, i], r[band + 1, i], r[band + 1, j]);
                    Face(r[band, i], r[band + 1, j], r[band, j]);
                }
            }
            // Caps: flat base and the offset crown.
            var crown = new Vector3(shear, height, 0f);
            for (int i = 0; i < 8; i++)
            {
                int j = (i + 1) % 8;
                Face(Vector3.zero, r[0, i], r[0, j]);
                Face(crown, r[2, j], r[2, i]);
            }
            var mesh = new Mesh { name = "GlassBedSlab" };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            return mesh;
        }

        // A hexagonal prism with ±5 % fractured facets, an offset apex joined to each body facet
        // by its own triangle, and a base cap. FLAT-SHADED.
        private static Mesh BuildHexPrismMesh(float radius, float bodyHeight, float apexHeight, int facetSeed)
        {
            var r0 = new Vector3[6];
            var r1 = new Vector3[6];
            for (int i = 0; i < 6; i++)
            {
                float angle = i / 6.0f * Mathf.PI * 2.0f;
                // Per-facet radius fracture.
                float rr = 1.0f + 0.1f * (Frac01(facetSeed + i * 733) - 0.5f);
                float effRadius = radius * rr;
                r0[i] = new Vector3(Mathf.Cos(angle) * effRadius, 0f, Mathf.Sin(angle) * effRadius);
                r1[i] = new Vector3(Mathf.Cos(angle) * effRadius, bodyHeight, Mathf.Sin(angle) * effRadius);
            }
            var verts = new List<Vector3>(42);
            var tris = new List<int>(54);
            for (int i = 0; i < 6; i++)
            {
                int j = (i + 1) % 6;
                int vi = verts.Count;
                verts.Add(r0[i]); verts.Add(r1[i]); verts.Add(r0[j]); verts.Add(r1[j]);
                tris.Add(vi); tris.Add(vi + 1); tris.Add(vi + 2);
                tris.Add(vi + 2); tris.Add(vi + 1); tris.Add(vi + 3);
            }
            // Apex: a lateral offset (±9 % of the radius) so it doesn't point dead centre.
            float dx = radius * 0.18f * (Frac01(facetSeed + 4111) - 0.5f);
            float dz = radius * 0.18f * (Frac01(facetSeed + 5279) - 0.5f);
            var apex = new Vector3(dx, bodyHeight + apexHeight, dz);
            // One triangle per body facet toward the offset apex.
            for (int i = 0; i < 6; i++)
            {
                int j = (i + 1) % 6;
                int vi = verts.Count;
                verts.Add(r1[i]); verts.Add(apex); verts.Add(r1[j]);
                tris.Add(vi); tris.Add(vi + 1); tris.Add(vi + 2);
            }
            // Base cap (underside).
            int bi = verts.Count;
            for (int i = 0; i < 6; i++) verts.Add(r0[i]);
            // Four fan triangles from vertex 0 cover the hexagon.
            for (int i = 1; i < 5; i++) { tris.Add(bi); tris.Add(bi + i); tris.Add(bi + i + 1); }
            var mesh = new Mesh { name = "GlassBedPrism" };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            return mesh;
        }

        // A narrow four-sided needle from a small square base up to a sharp point. FLAT-SHADED.
        private static Mesh BuildNeedleMesh(float baseHalfWidth, float height)
        {
            float a = baseHalfWidth;
            var apex = new Vector3(0f, height, 0f);
            var v0 = new Vector3(-a, 0f, -a);
            var v1 = new Vector3(a, 0f, -a);
            var v2 = new Vector3(a, 0f, a);
            var v3 = new Vector3(-a, 0f, a);
            // Four triangular facets + a square base.
            var verts = new[] { v0, v1, v2, v3, v0, apex, v1, v1, apex, v2, v2, apex, v3, v3, apex, v0 };
            //                        base 0..3 | side0 apex at 5 | side1 at 8 | side2 at 11 | side3 at 14
            int[] t = { 0, 1, 2, 0, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15 };
            var mesh = new Mesh { name = "GlassBedNeedle" };
            mesh.SetVertices(verts);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateNormals();
            return mesh;
        }
    }
}
