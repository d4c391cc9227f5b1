using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace Cinder
{
    /// <summary>
    /// The ground every level stands on: rock under a drift of ash, sampled as pure functions of
    /// world XZ and shown as one heightfield mesh. The grid is CinderConfig's world centred on the
    /// origin (TerrainVertsPerSide per side); the low-water review widens it to three worlds per
    /// side at the same vertex count. Surface = rock + ash depth everywhere, and every mesh vertex
    /// sits at SampleAshSurface of its own XZ, so anything placed by sampling sits on what is drawn.
    /// Edits (work sites, machine footprints, resource basins, recent ground marks) apply to every
    /// later sample at once and are written back into the mesh.
    /// </summary>
    public sealed class AshTerrainGenerator : MonoBehaviour, ITerrain
    {
        /// <summary>A crater floor that holds one metal lake: its centre and the floor's ash height.</summary>
        public struct CalderaSite
        {
            public Vector2 XZ;
            public float FloorY;
        }

        // ---- the ash plain ----
        const float PlainLevel = 0f;          // ash plain height on the procedural levels
        const float DuneAmplitude = 0.85f;    // ± metres of the ash swell on the plain
        const float DuneScale = 70f;          // swell wavelength along x; z is 0.7 of it
        const float AshDrapeSoftness = 0.6f;  // how gently the ash thins to a dusting over rock
        // ---- the basin floor under the ash (the erosion grid) ----
        const float FloorNoiseScale = 300f;
        const float OutcropNoiseScale = 190f;
        const float OutcropZoneScale = 520f;
        const float RimWidth = 80f;           // the rim rises over the last 80 m to each edge
        const float RimNoiseScale = 150f;
        const float PassFloorDepth = 20f;     // rock under a carved exit pass sits this far down
        const float SpawnClearRadius = 160f;  // open deep ash around the hatch (or the origin)
        const float SpawnClearDepth = 22f;
        const int ErosionIterations = 24;
        const float ErosionTalusSlope = 0.84f; // tan 40°: steeper rock sheds onto its neighbours
        const float ErosionRate = 0.12f;       // four neighbours × 0.12 stays under half a step
        // ---- calderas: the grandes' crater floors, each a pit that holds one metal lake ----
        const int CalderaCount = 4;            // WorldPopulator's MetalLakeCount
        const float CalderaFloorRadius = 28f;  // flat floor under the melt
        const float CalderaRimRadius = 45f;    // the lake's rim (~45 m, BenchDriver's audio park)
        const float CalderaOuterRadius = 70f;  // the rim's lip has eased back into the plain
        const float CalderaRimLift = 3.5f;     // a low lip: ash 52 m out stays level (LivingCorridorLayout)
        const float CalderaFloorDrop = 9f;     // floor below the ash plain
        const float CalderaFloorAsh = 1.5f;
        const float CalderaClearRadius = 130f; // no outcrop or mesa breaks the ash around a lake
        const float CalderaRingMin = 230f, CalderaRingMax = 370f, CalderaSpacing = 300f;
        const float CalderaSulfurRadius = 120f;
        // ---- the sandbox's final bowl (CinderConfig.FinalBowl*) ----
        const float FinalBowlCrestLift = 14f, FinalBowlDepth = 6f, FinalBowlApron = 3f;
        // ---- mesas (MesaConfig) ----
        const float MesaRingMin = 170f, MesaRingMax = 420f;
        const float MesaGap = 20f;            // open ash kept between a mesa's foot and its neighbours
        const float MesaApronFraction = 0.45f; // talus foot as a fraction of the full rise
        // ---- region accents (Flora's ground tints) ----
        const float AccentScale = 260f;
        // ---- bookkeeping ----
        const int PlacementAttempts = 64;
        const int CacheCapacity = 65536;
        const int RecentCellBudget = 3000;     // RecentGroundMesh.Refine's cell budget

        static readonly float[] OutcropHeightByScenario = { 42f, 56f, 58f, 0f, 62f };
        static readonly int[] MesaCountByScenario = { 2, 3, 3, 0, 3 };

        sealed class Mesa
        {
            public Vector2 Center;
            public float Radius, Top, Jitter;
            public int Seed;
            public Vector4[] Columns; // x, z, radius, top above the plain
        }

        struct Edit
        {
            public Vector2 Center;
            public float Reach;
            public PreparedWorkSite Site;
            public ResourceBasin Basin;
        }

        int _seed, _scenario;
        bool _nest, _sandbox, _lowWater;
        int _n;
        float _half, _step, _origin;
        LevelOverlay _overlay;
        MesaConfig _mesaConfig;
        Vector2 _hatch;
        float[] _field, _plain;
        int _fieldSide;
        float _fieldStep;
        Vector2[] _craters = new Vector2[0];
        Mesa[] _mesas = new Mesa[0];
        readonly List<CalderaSite> _calderaSites = new List<CalderaSite>();

        float[] _baseRock, _baseSurface;
        bool _latticeReady;
        Vector3[] _vertices, _normals;
        Vector2[] _uv0, _uv1, _uv2;
        Color[] _colors;
        int[] _triangles;
        Mesh _mesh;
        bool _refined;
        readonly List<Mesh> _distantMeshes = new List<Mesh>();
        readonly List<Material> _distantMaterials = new List<Material>();

        // Copied on every add, so worker threads always read a complete array.
        Edit[] _edits = new Edit[0];
        readonly List<RecentGroundDisturbance> _recent = new List<RecentGroundDisturbance>();

        // Base (unedited) columns off the mesh lattice, keyed by exact XZ. Both caches store and
        // evict the same keys in the same order, under one lock.
        readonly object _cacheLock = new object();
        readonly TerrainValueCache _rockCache = new TerrainValueCache(CacheCapacity);
        readonly TerrainValueCache _surfaceCache = new TerrainValueCache(CacheCapacity);

        public Material AshMaterial { get; private set; }
        public Bounds WorldBounds { get; private set; }
        public UnderworldTerrainProfile Underworld { get; private set; }
        public IReadOnlyList<CalderaSite> CalderaSites => _calderaSites;
        public IReadOnlyList<RecentGroundDisturbance> RecentGround => _recent;
        /// <summary>Why TryAddRecentGround refused, counted by reason; callers clear it per shape.</summary>
        public Dictionary<string, int> RecentGroundRejections { get; } = new Dictionary<string, int>();
        public long SampleCacheHits { get { lock (_cacheLock) return _surfaceCache.Hits; } }

        /// <summary>
        /// Builds the terrain for the active scenario under parent, mesh included, before it
        /// returns. With erode set, the basin floor is relaxed by thermal erosion on
        /// CinderConfig's erosion grid, which softens the outcrop crests.
        /// </summary>
        public static AshTerrainGenerator Build(Transform parent, int seed, bool erode)
        {
            var go = new GameObject("AshTerrain");
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            var terrain = go.AddComponent<AshTerrainGenerator>();
            terrain.Generate(seed, erode);
            return terrain;
        }

        /// <summary>A stable hash of (seed, index) in [0, 1), shared by everything seeded off the terrain.</summary>
        public static float UniformHash01(int seed, int index)
        {
            unchecked
            {
                uint h = (uint)seed * 0x9E3779B1u + (uint)index * 0x85EBCA77u + 0x165667B1u;
                h ^= h >> 15; h *= 0x2C1B3C6Du;
                h ^= h >> 12; h *= 0x297A2D39u;
                h ^= h >> 15;
                // The top 24 bits fit a float exactly, so the result stays below 1.
                return (h >> 8) / 16777216f;
            }
        }

        void Generate(int seed, bool erode)
        {
            var timer = Stopwatch.StartNew();
            ScenarioDef scenario = ScenarioDirector.Active;
            _scenario = scenario.Index;
            // Each level draws its own ground from the run's seed.
            _seed = seed + 1009 * _scenario;
            _nest = scenario.Index == 3;
            _sandbox = scenario.Sandbox;
            _lowWater = LowWaterOpening.Requested;
            // The overlay is activated here even when the scenario has none, so a previous level's
            // overlay never outlives it. A missing resource leaves the procedural ground.
            LevelOverlay.Activate(string.IsNullOrEmpty(scenario.OverlayResource)
                ? null : Resources.Load<LevelOverlay>(scenario.OverlayResource));
            _overlay = LevelOverlay.Active != null && LevelOverlay.Active.hasAuthoredGround ? LevelOverlay.Active : null;
            _hatch = LevelOverlay.ActiveMarker("hatch") ?? Vector2.zero;
            _mesaConfig = MesaConfig.ActiveOrDefaults();

            _n = CinderConfig.TerrainVertsPerSide;
            // The low-water valley reaches from the lake at x -1800 to the outlet at x 520, so the
            // review grid spans three worlds per side at a third of the resolution.
            _half = CinderConfig.WorldSize * (_lowWater ? 1.5f : 0.5f);
            _step = 2f * _half / (_n - 1);
            _origin = -_half;
            if (_lowWater)
            {
                // The survey grids load on first use; loading them here keeps Resources off the
                // worker threads.
                LowWaterOpening.ShapeGround(LowWaterOpening.Source.x, LowWaterOpening.Source.y, 0f);
                LowWaterOpening.ShapeGround(LowWaterOpening.Spawn.x, LowWaterOpening.Spawn.y, 0f);
                LowWaterLandscape.SupportDepth(LowWaterOpening.Spawn.x, LowWaterOpening.Spawn.y);
            }
            // The underworld channel lies under the procedural plains; the nest and the valley
            // have their own ground below.
            Underworld = _nest || _lowWater ? null : new UnderworldTerrainProfile();

            if (!_nest)
            {
                PlaceFeatures();
                BuildField(erode);
            }
            BuildLattice();
            foreach (var c in _craters)
                _calderaSites.Add(new CalderaSite { XZ = c, FloorY = SampleAshSurface(c.x, c.y) });

            AshMaterial = new Material(Shader.Find("Cinder/AshTerrain")) { name = "Ash terrain" };
            WorldMaterials.ApplyTerrainTextures(AshMaterial);
            // The procedural levels hold molten metal lakes; the nest is sandstone and water.
            AshMaterial.SetFloat("_ImpactGeology", _nest ? 1f : 0f);
            AshMaterial.SetFloat("_MaxAshDepth", CinderConfig.MaxAshDepth);
            AshMaterial.SetFloat("_RimHeight", CinderConfig.RimHeight);
            AshMaterial.SetFloat("_WorldHalfExtent", _half);
            GetComponent<MeshRenderer>().sharedMaterial = AshMaterial;

            BuildMesh();
            BuildDistantTerrain(scenario);
            Debug.Log($"[Terrain] scenario {_scenario}{(_lowWater ? " (low-water valley)" : "")}: {_n}x{_n} vertices at " +
                $"{_step:0.##} m, {_calderaSites.Count} calderas, {_mesas.Length} mesas, overlay " +
                $"{(LevelOverlay.Active != null ? scenario.OverlayResource : "none")}, built in {timer.ElapsedMilliseconds} ms");
        }

        // ---------------------------------------------------------------- sampling

        /// <summary>Runs row(0..count-1) on worker threads and returns when all are done.</summary>
        public void SampleRows(int count, Action<int> row)
        {
            if (count <= 0) return;
            Parallel.For(0, count, row);
        }

        public float SampleAshSurface(float x, float z)
        {
            Base(x, z, out _, out float surface);
            return Shaped(x, z, surface) + Dynamic(x, z);
        }

        public float SampleRockHeight(float x, float z)
        {
            Base(x, z, out float rock, out float surface);
            return Mathf.Min(Carved(x, z, rock, surface), Shaped(x, z, surface) + Dynamic(x, z));
        }

        public float SampleAshDepth(float x, float z)
        {
            Base(x, z, out float rock, out float surface);
            float shaped = Shaped(x, z, surface) + Dynamic(x, z);
            return shaped - Mathf.Min(Carved(x, z, rock, surface), shaped);
        }

        /// <summary>
        /// Relief as height above the ash plain over CinderConfig.RimHeight: 0 on the plain and in
        /// hollows, above 0.15 on plateaus and crests, 1 on the rim.
        /// </summary>
        public float SampleElevation01(float x, float z) => Relief01(x, z, SampleAshSurface(x, z));

        /// <summary>The surface, ash depth and relief of one point from a single base lookup.</summary>
        public void SampleMachineGround(float x, float z, out float height, out float ashDepth, out float relief)
        {
            Base(x, z, out float rock, out float surface);
            height = Shaped(x, z, surface) + Dynamic(x, z);
            ashDepth = height - Mathf.Min(Carved(x, z, rock, surface), height);
            relief = Relief01(x, z, height);
        }

        /// <summary>Ash depth over the rock as generated, before the underworld channel reshapes it.</summary>
        public float SampleUnshapedAshDepth(float x, float z)
        {
            Base(x, z, out float rock, out float surface);
            return Mathf.Max(0f, Shaped(x, z, surface) + Dynamic(x, z) - rock);
        }

        /// <summary>Summed height change of the recent ground marks at this point.</summary>
        public float SampleRecentDelta(float x, float z)
        {
            float delta = 0f;
            for (int i = 0; i < _recent.Count; i++) delta += _recent[i].Delta(x, z);
            return delta;
        }

        /// <summary>Strongest compaction of any recent ground mark here, 0 to 1.</summary>
        public float SampleRecentCompaction(float x, float z)
        {
            float compaction = 0f;
            for (int i = 0; i < _recent.Count; i++) compaction = Mathf.Max(compaction, _recent[i].Compaction(x, z));
            return compaction;
        }

        /// <summary>
        /// 0 neutral ash, 1 rust (fossiliferous khaki), 2 copper, 3 sulfur; the crater aprons are
        /// always sulfur.
        /// </summary>
        public int SampleRegionAccent(float x, float z)
        {
            for (int i = 0; i < _craters.Length; i++)
                if ((new Vector2(x, z) - _craters[i]).sqrMagnitude < CalderaSulfurRadius * CalderaSulfurRadius) return 3;
            float region = ValueNoise.Fbm(x / AccentScale, z / AccentScale, _seed + 41, 2);
            if (region < 0.46f) return 0;
            // The nest's sandstone only ever reads as khaki.
            if (_nest) return 1;
            float mineral = ValueNoise.Sample(x / (AccentScale * 1.3f), z / (AccentScale * 1.3f), _seed + 43);
            return mineral < 0.36f ? 1 : mineral < 0.68f ? 2 : 3;
        }

        float Relief01(float x, float z, float surface)
        {
            float plain = _nest ? NestLevel.Surface(x, z) : PlainLevel;
            return Mathf.Clamp01((surface - plain) / CinderConfig.RimHeight);
        }

        float Dynamic(float x, float z) => _lowWater ? LowWaterLandscape.DynamicSurfaceDelta(x, z) : 0f;

        // Rock after the underworld channel: basins and shelves cut into rock under deep ash,
        // never leaving less than 12 m of ash (UnderworldTerrainProfile.Offset).
        float Carved(float x, float z, float rock, float surface) =>
            Underworld != null ? rock + Underworld.Offset(x, z, surface - rock) : rock;

        // The base surface with the edits applied in the order they were made, then the recent
        // ground marks on top.
        float Shaped(float x, float z, float surface)
        {
            var edits = _edits;
            for (int i = 0; i < edits.Length; i++)
            {
                var e = edits[i];
                float dx = x - e.Center.x, dz = z - e.Center.y;
                if (dx * dx + dz * dz >= e.Reach * e.Reach) continue;
                surface = e.Site != null ? e.Site.Surface(x, z, surface) : e.Basin.Surface(x, z, surface);
            }
            for (int i = 0; i < _recent.Count; i++) surface += _recent[i].Delta(x, z);
            return surface;
        }

        void Base(float x, float z, out float rock, out float surface)
        {
            if (Lattice(x, z, out int k)) { rock = _baseRock[k]; surface = _baseSurface[k]; return; }
            // A point that is not finite has no ground; callers test the result with their Finite checks.
            if (float.IsNaN(x) || float.IsInfinity(x) || float.IsNaN(z) || float.IsInfinity(z)) { rock = surface = float.NaN; return; }
            lock (_cacheLock)
                if (_surfaceCache.TryGet(x, z, out surface) && _rockCache.TryGet(x, z, out rock)) return;
            Column(x, z, out rock, out surface);
            lock (_cacheLock) { _surfaceCache.Store(x, z, surface); _rockCache.Store(x, z, rock); }
        }

        bool Lattice(float x, float z, out int index)
        {
            index = 0;
            if (!_latticeReady) return false;
            float fx = (x - _origin) / _step, fz = (z - _origin) / _step;
            if (!(fx >= 0f && fz >= 0f && fx <= _n - 1 && fz <= _n - 1)) return false;
            int i = (int)fx, j = (int)fz;
            if (i != fx || j != fz) return false;
            index = j * _n + i;
            return true;
        }

        // ---------------------------------------------------------------- the ground as generated

        void Column(float x, float z, out float rock, out float surface)
        {
            if (_nest)
            {
                // The nest region: the ash plain NestLevel stands on, the discovery canyon's ridges
                // and the region's relief, both in metres above the plain. Ash is 24 m deep on open
                // ground and thins to nothing by 30 m of rise (NestApproach.AshDepth).
                float relief = NestRegionEnvironment.Relief(x, z);
                float rise = Mathf.Max(NestApproach.Ridge(x, z), relief);
                float depth = Mathf.Min(NestApproach.AshDepth(x, z), 24f * (1f - Mathf.SmoothStep(0f, 1f, relief / 30f)));
                surface = NestLevel.Surface(x, z) + rise;
                rock = surface - depth;
            }
            else
            {
                float plain = Grid(_plain, x, z);
                rock = Grid(_field, x, z);
                for (int i = 0; i < _mesas.Length; i++) rock = MesaRock(_mesas[i], x, z, rock);
                surface = rock + AshOver(plain - rock);
                if (_sandbox) FinalBowl(x, z, ref rock, ref surface);
                for (int i = 0; i < _craters.Length; i++) Crater(_craters[i], x, z, ref rock, ref surface);
            }
            if (_overlay != null)
            {
                // Authored ground wins where the overlay's mask is painted.
                float blended = _overlay.BlendRock(x, z, rock);
                float depth = _overlay.BlendAshDepth(x, z, rock, blended, surface - rock);
                rock = blended;
                surface = blended + depth;
            }
            if (_lowWater && LowWaterLandscape.InEditBounds(x, z))
            {
                surface = LowWaterOpening.ShapeGround(x, z, surface);
                // The lake and river need ash under them to dig; elsewhere the rock only has to
                // stay under the reshaped surface.
                rock = Mathf.Min(rock, surface - LowWaterLandscape.SupportDepth(x, z));
            }
            rock = Mathf.Min(rock, surface);
        }

        // Ash fills to the plain and drapes thinly over rock that rises above it, never deeper
        // than MaxAshDepth.
        static float AshOver(float belowPlain)
        {
            float t = belowPlain / AshDrapeSoftness;
            float depth = t > 20f ? belowPlain : AshDrapeSoftness * Mathf.Log(1f + Mathf.Exp(Mathf.Max(t, -20f)));
            return Mathf.Min(depth, CinderConfig.MaxAshDepth);
        }

        // Bilinear read of one of the erosion-grid fields.
        float Grid(float[] field, float x, float z)
        {
            int m = _fieldSide;
            float fx = Mathf.Clamp((x - _origin) / _fieldStep, 0f, m - 1.001f);
            float fz = Mathf.Clamp((z - _origin) / _fieldStep, 0f, m - 1.001f);
            int ix = (int)fx, iz = (int)fz;
            float u = fx - ix, v = fz - iz;
            int k = iz * m + ix;
            return Mathf.Lerp(Mathf.Lerp(field[k], field[k + 1], u), Mathf.Lerp(field[k + m], field[k + m + 1], u), v);
        }

        // The basin floor before any set piece: deep ash over an undulating floor, ridged outcrops
        // in some zones, open ground around the hatch, the lakes and the sandbox's final bowl, and
        // the rim rising to RimHeight at the edges except where the level's exit pass cuts it.
        float FieldValue(float x, float z, float outcropHeight, bool pass)
        {
            float floor = PlainLevel - CinderConfig.MaxAshDepth *
                Mathf.Lerp(0.35f, 1f, ValueNoise.Fbm(x / FloorNoiseScale, z / FloorNoiseScale, _seed + 11, 4));
            float open = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(SpawnClearRadius * 0.6f, SpawnClearRadius,
                Vector2.Distance(new Vector2(x, z), _hatch)));
            // The ash stays unbroken around each lake and all through the final bowl.
            foreach (var c in _craters)
                open = Mathf.Min(open, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(CalderaClearRadius * 0.7f, CalderaClearRadius,
                    Vector2.Distance(new Vector2(x, z), c))));
            if (_sandbox)
                open = Mathf.Min(open, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(CinderConfig.FinalBowlRadius * 1.5f,
                    CinderConfig.FinalBowlRadius * FinalBowlApron, Vector2.Distance(new Vector2(x, z),
                    new Vector2(CinderConfig.FinalBowlCenterX, CinderConfig.FinalBowlCenterZ)))));
            floor = Mathf.Min(floor, Mathf.Lerp(PlainLevel - SpawnClearDepth, floor, open));
            float ridge = ValueNoise.Ridged(x / OutcropNoiseScale, z / OutcropNoiseScale, _seed + 23, 4);
            float zone = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.42f, 0.68f,
                ValueNoise.Fbm(x / OutcropZoneScale, z / OutcropZoneScale, _seed + 29, 3)));
            float ground = floor + outcropHeight * zone * ridge * ridge * open;
            float rimTop = PlainLevel + CinderConfig.RimHeight *
                (0.8f + 0.4f * ValueNoise.Fbm(x / RimNoiseScale, z / RimNoiseScale, _seed + 37, 3));
            if (pass)
            {
                float corridor = LevelExit.Corridor01(x, z);
                ground = Mathf.Lerp(ground, Mathf.Min(ground, PlainLevel - PassFloorDepth), corridor);
                rimTop = Mathf.Lerp(rimTop, PlainLevel - PassFloorDepth, corridor);
            }
            float rim = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(_half - RimWidth, _half, Mathf.Max(Mathf.Abs(x), Mathf.Abs(z))));
            return Mathf.Lerp(ground, Mathf.Max(ground, rimTop), rim);
        }

        void BuildField(bool erode)
        {
            int m = CinderConfig.ErosionGridVertsPerSide;
            float cell = 2f * _half / (m - 1);
            var field = new float[m * m];
            var plain = new float[m * m];
            float outcropHeight = OutcropHeightByScenario[Mathf.Clamp(_scenario, 0, OutcropHeightByScenario.Length - 1)];
            bool pass = LevelExit.Configured;
            SampleRows(m, j =>
            {
                float z = _origin + j * cell;
                for (int i = 0; i < m; i++)
                {
                    float x = _origin + i * cell;
                    field[j * m + i] = FieldValue(x, z, outcropHeight, pass);
                    // The ash plain's swell, tens of metres long, reads the same from the grid.
                    plain[j * m + i] = PlainLevel + DuneAmplitude * 2f *
                        (ValueNoise.Fbm(x / DuneScale, z / (DuneScale * 0.7f), _seed + 31, 3) - 0.5f);
                }
            });
            if (erode) Erode(field, m, cell);
            _field = field;
            _plain = plain;
            _fieldSide = m;
            _fieldStep = cell;
        }

        // Thermal erosion: wherever a neighbour differs by more than the talus slope, the excess
        // moves downhill. Every exchange is counted once from each side, so rock is conserved.
        void Erode(float[] h, int m, float cell)
        {
            float talus = ErosionTalusSlope * cell;
            var next = new float[h.Length];
            for (int iteration = 0; iteration < ErosionIterations; iteration++)
            {
                SampleRows(m, z =>
                {
                    for (int x = 0; x < m; x++)
                    {
                        int k = z * m + x;
                        // Edge cells compare with themselves where a neighbour is missing.
                        float height = h[k];
                        float left = h[x > 0 ? k - 1 : k] - height, right = h[x < m - 1 ? k + 1 : k] - height;
                        float down = h[z > 0 ? k - m : k] - height, up = h[z < m - 1 ? k + m : k] - height;
                        next[k] = height + ErosionRate * (Excess(left, talus) + Excess(right, talus) + Excess(down, talus) + Excess(up, talus));
                    }
                });
                Array.Copy(next, h, h.Length);
            }
        }

        static float Excess(float rise, float talus) => rise > talus ? rise - talus : rise < -talus ? rise + talus : 0f;

        // Mesa and columns: a plateau whose edge is warped by ridged noise, a talus foot, and
        // basalt columns that make up the plateau top or stand alone around it (MesaConfig).
        float MesaRock(Mesa mesa, float x, float z, float rock)
        {
            float dx = x - mesa.Center.x, dz = z - mesa.Center.y;
            float reach = mesa.Radius * 1.3f;
            if (dx * dx + dz * dz >= reach * reach) return rock;
            var config = _mesaConfig;
            float d = Mathf.Sqrt(dx * dx + dz * dz);
            float warp = (ValueNoise.Ridged(x / config.edgeNoisePeriod, z / config.edgeNoisePeriod, mesa.Seed, 3) - 0.5f) * 0.5f;
            float f = 1f - d / mesa.Radius + warp;
            float plateau = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(config.cliffThreshold, config.cliffThreshold + config.cliffBand, f));
            float apron = MesaApronFraction * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, config.cliffThreshold, f));
            // The profile starts buried under the deepest ash, so the foot meets the floor without
            // a step; the plateau base sits a jitter range below the tallest columns.
            float buried = PlainLevel - CinderConfig.MaxAshDepth;
            rock = Mathf.Max(rock, buried + (mesa.Top - mesa.Jitter - buried) * Mathf.Max(plateau, apron));
            foreach (var c in mesa.Columns)
            {
                float cx = x - c.x, cz = z - c.y;
                if (cx * cx + cz * cz < c.z * c.z) rock = Mathf.Max(rock, PlainLevel + c.w);
            }
            return rock;
        }

        // A grande's crater floor: a pit whose flat floor holds a metal lake, walls rising to a low
        // lip at the lake's rim, and the lip easing back into the ash plain beyond it.
        static void Crater(Vector2 center, float x, float z, ref float rock, ref float surface)
        {
            float dx = x - center.x, dz = z - center.y, d2 = dx * dx + dz * dz;
            if (d2 >= CalderaOuterRadius * CalderaOuterRadius) return;
            float d = Mathf.Sqrt(d2);
            if (d >= CalderaRimRadius)
            {
                float lift = CalderaRimLift * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(CalderaRimRadius, CalderaOuterRadius, d)));
                rock += lift;
                surface += lift;
                return;
            }
            // Inside the rim the surface runs from the floor up to the lip over the ash here, and
            // the ash thins from its depth at the lip to the floor's.
            float t = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(CalderaFloorRadius, CalderaRimRadius, d));
            float depth = Mathf.Lerp(CalderaFloorAsh, surface - rock, t);
            surface = Mathf.Lerp(PlainLevel - CalderaFloorDrop, surface + CalderaRimLift, t);
            rock = surface - depth;
        }

        // The sandbox's final bowl at CinderConfig.FinalBowlCenter: a low cone whose crest ring
        // at FinalBowlRadius carries the geothermal spring, with an ash bowl inside. Rock and ash
        // rise together, so the ash keeps its depth.
        static void FinalBowl(float x, float z, ref float rock, ref float surface)
        {
            float d = Vector2.Distance(new Vector2(x, z), new Vector2(CinderConfig.FinalBowlCenterX, CinderConfig.FinalBowlCenterZ));
            float r = CinderConfig.FinalBowlRadius;
            if (d >= r * FinalBowlApron) return;
            float lift = d < r
                ? Mathf.Lerp(-FinalBowlDepth, FinalBowlCrestLift, Mathf.SmoothStep(0f, 1f, d / r))
                : FinalBowlCrestLift * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(r, r * FinalBowlApron, d)));
            rock += lift;
            surface += lift;
        }

        // Seeded, deterministic placement of the calderas and mesas: clear of the hatch, the
        // final bowl, the exit pass and each other. An overlay's lake sites replace the calderas.
        void PlaceFeatures()
        {
            var craters = new List<Vector2>();
            var taken = new List<Vector3>(); // x, z, reach
            if (LevelOverlay.Active != null)
                foreach (var lake in LevelOverlay.Active.Features(LevelOverlay.Kind.LakeSite)) craters.Add(lake.xz);
            if (craters.Count == 0)
            {
                float baseAngle = UniformHash01(_seed + 401, 0) * 360f;
                for (int c = 0; c < CalderaCount; c++)
                    for (int a = 0; a < PlacementAttempts; a++)
                    {
                        int index = c * PlacementAttempts + a;
                        // Attempts fan ±45° about the site's quarter of the circle.
                        float angle = (baseAngle + c * 360f / CalderaCount + (UniformHash01(_seed + 403, index) - 0.5f) * 90f) * Mathf.Deg2Rad;
                        float radius = Mathf.Lerp(CalderaRingMin, CalderaRingMax, UniformHash01(_seed + 409, index));
                        var p = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
                        if (!FeatureClear(p, CalderaOuterRadius, CalderaClearRadius, taken, CalderaSpacing - 2f * CalderaClearRadius)) continue;
                        craters.Add(p);
                        taken.Add(new Vector3(p.x, p.y, CalderaClearRadius));
                        break;
                    }
            }
            else
                foreach (var c in craters) taken.Add(new Vector3(c.x, c.y, CalderaClearRadius));
            _craters = craters.ToArray();

            var mesas = new List<Mesa>();
            var config = _mesaConfig;
            int count = MesaCountByScenario[Mathf.Clamp(_scenario, 0, MesaCountByScenario.Length - 1)];
            for (int m = 0; m < count; m++)
            {
                int seed = _seed + 503 + m * 7919;
                float radius = Mathf.Lerp(config.radiusMin, config.radiusMax, UniformHash01(seed, 0));
                for (int a = 0; a < PlacementAttempts; a++)
                {
                    float angle = UniformHash01(seed, 10 + a * 2) * Mathf.PI * 2f;
                    float ring = Mathf.Lerp(MesaRingMin, MesaRingMax, UniformHash01(seed, 11 + a * 2));
                    var p = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * ring;
                    if (!FeatureClear(p, radius * 1.3f, radius * 1.3f, taken, MesaGap)) continue;
                    mesas.Add(BuildMesa(seed, p, radius));
                    taken.Add(new Vector3(p.x, p.y, radius * 1.3f));
                    break;
                }
            }
            _mesas = mesas.ToArray();
        }

        // footprint: the ground the feature reshapes; reach: the ground it keeps to itself.
        bool FeatureClear(Vector2 p, float footprint, float reach, List<Vector3> taken, float gap)
        {
            if (Vector2.Distance(p, _hatch) < SpawnClearRadius + footprint) return false;
            if (Mathf.Max(Mathf.Abs(p.x), Mathf.Abs(p.y)) > _half - RimWidth * 0.5f) return false;
            if (_sandbox && Vector2.Distance(p, new Vector2(CinderConfig.FinalBowlCenterX, CinderConfig.FinalBowlCenterZ))
                < CinderConfig.FinalBowlRadius * FinalBowlApron + reach) return false;
            if (LevelExit.Configured && LevelExit.Distance(p, out _) < reach + ScenarioDirector.Active.ExitWidth) return false;
            foreach (var t in taken)
                if (Vector2.Distance(p, new Vector2(t.x, t.y)) < t.z + reach + gap) return false;
            return true;
        }

        Mesa BuildMesa(int seed, Vector2 center, float radius)
        {
            var config = _mesaConfig;
            var mesa = new Mesa
            {
                Center = center,
                Radius = radius,
                Seed = seed,
                Top = Mathf.Lerp(config.topHeightMin, config.topHeightMax, UniformHash01(seed, 1)),
                Jitter = Mathf.Lerp(config.topJitterMin, config.topJitterMax, UniformHash01(seed, 2))
            };
            int count = Mathf.RoundToInt(Mathf.Lerp(config.columnCountMin, config.columnCountMax, UniformHash01(seed, 3)));
            mesa.Columns = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                int h = 100 + i * 5;
                float angle = UniformHash01(seed, h) * Mathf.PI * 2f;
                float distance = radius * config.columnSpread * Mathf.Sqrt(UniformHash01(seed, h + 1));
                float columnRadius = Mathf.Lerp(config.columnRadiusMin, config.columnRadiusMax, UniformHash01(seed, h + 2));
                // Columns on the plateau make up its top, each short of the full height by up to
                // the jitter; columns off it stand free at their own height.
                bool onPlateau = 1f - distance / radius > config.cliffThreshold;
                float top = onPlateau
                    ? mesa.Top - mesa.Jitter * UniformHash01(seed, h + 3)
                    : Mathf.Lerp(config.columnHeightMin, config.columnHeightMax, UniformHash01(seed, h + 3));
                mesa.Columns[i] = new Vector4(center.x + Mathf.Cos(angle) * distance, center.y + Mathf.Sin(angle) * distance,
                    columnRadius, top);
            }
            return mesa;
        }

        void BuildLattice()
        {
            int n = _n;
            var rock = new float[n * n];
            var surface = new float[n * n];
            SampleRows(n, j =>
            {
                float z = _origin + j * _step;
                for (int i = 0; i < n; i++) Column(_origin + i * _step, z, out rock[j * n + i], out surface[j * n + i]);
            });
            _baseRock = rock;
            _baseSurface = surface;
            _latticeReady = true;
            float low = float.MaxValue, high = float.MinValue;
            for (int k = 0; k < rock.Length; k++) { low = Mathf.Min(low, rock[k]); high = Mathf.Max(high, surface[k]); }
            // The underworld may cut up to its basin depth below the rock as generated.
            low -= Underworld != null ? Underworld.BasinDepth : 0f;
            WorldBounds = new Bounds(new Vector3(0f, (low + high) * 0.5f, 0f), new Vector3(2f * _half, high - low, 2f * _half));
        }

        // ---------------------------------------------------------------- the mesh

        void BuildMesh()
        {
            int n = _n, count = n * n;
            _vertices = new Vector3[count];
            _normals = new Vector3[count];
            _uv0 = new Vector2[count];
            _uv1 = new Vector2[count];
            _uv2 = new Vector2[count];
            _colors = new Color[count];
            SampleRows(n, j =>
            {
                for (int i = 0; i < n; i++)
                {
                    int k = j * n + i;
                    Vertex(k);
                    float x = _vertices[k].x, z = _vertices[k].z;
                    _uv0[k] = Uv0(x, z);
                    _colors[k] = SurfaceColor(x, z);
                }
            });
            RecalculateNormals(0, n - 1, 0, n - 1);
            _triangles = new int[(n - 1) * (n - 1) * 6];
            SampleRows(n - 1, z =>
            {
                // The same split as RecentGroundMesh.Refine: (a, c, b) and (b, c, d).
                for (int x = 0; x < n - 1; x++)
                {
                    int a = z * n + x, t = (z * (n - 1) + x) * 6;
                    _triangles[t] = a; _triangles[t + 1] = a + n; _triangles[t + 2] = a + 1;
                    _triangles[t + 3] = a + 1; _triangles[t + 4] = a + n; _triangles[t + 5] = a + n + 1;
                }
            });
            _mesh = new Mesh { name = "Ash terrain", indexFormat = IndexFormat.UInt32 };
            _mesh.MarkDynamic();
            UploadMesh();
            GetComponent<MeshFilter>().sharedMesh = _mesh;
        }

        // Vertex k of the lattice at the current (edited) surface, without the low-water cut's
        // presentation-only delta, which its own plug mesh shows.
        void Vertex(int k)
        {
            int i = k % _n, j = k / _n;
            float x = _origin + i * _step, z = _origin + j * _step;
            float surface = Shaped(x, z, _baseSurface[k]);
            _vertices[k] = new Vector3(x, surface, z);
            _uv1[k] = new Vector2(Mathf.Clamp01(Mathf.Max(0f, surface - _baseRock[k]) / CinderConfig.MaxAshDepth), Relief01(x, z, surface));
            _uv2[k] = new Vector2(SampleRecentCompaction(x, z), 0f);
        }

        Vector2 Uv0(float x, float z) => new Vector2((x - _origin) / (2f * _half), (z - _origin) / (2f * _half));

        // r: region accent / 3, g: excavated soil (RunPersistence.SoilMask), b: scorch near the
        // crater floors, a: unused.
        Color SurfaceColor(float x, float z)
        {
            float scorch = 0f;
            for (int i = 0; i < _craters.Length; i++)
                scorch = Mathf.Max(scorch, 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(CalderaRimRadius, CalderaOuterRadius,
                    Vector2.Distance(new Vector2(x, z), _craters[i]))));
            return new Color(SampleRegionAccent(x, z) / 3f, RunPersistence.SoilMask(x, z), scorch, 1f);
        }

        void RecalculateNormals(int i0, int i1, int j0, int j1)
        {
            int n = _n;
            SampleRows(j1 - j0 + 1, row =>
            {
                int j = j0 + row;
                for (int i = i0; i <= i1; i++)
                {
                    float left = _vertices[j * n + Mathf.Max(i - 1, 0)].y, right = _vertices[j * n + Mathf.Min(i + 1, n - 1)].y;
                    float down = _vertices[Mathf.Max(j - 1, 0) * n + i].y, up = _vertices[Mathf.Min(j + 1, n - 1) * n + i].y;
                    _normals[j * n + i] = new Vector3(left - right, 2f * _step, down - up).normalized;
                }
            });
        }

        void UploadMesh()
        {
            _mesh.Clear();
            _mesh.indexFormat = IndexFormat.UInt32;
            _mesh.SetVertices(_vertices);
            _mesh.SetNormals(_normals);
            _mesh.SetUVs(0, _uv0);
            _mesh.SetUVs(1, _uv1);
            _mesh.SetUVs(2, _uv2);
            _mesh.SetColors(_colors);
            _mesh.SetTriangles(_triangles, 0);
            _mesh.RecalculateBounds();
            _refined = _recent.Count > 0;
            if (_refined) RecentGroundMesh.Refine(this, _mesh, _recent, _n, _origin, _origin, _step);
        }

        /// <summary>Writes the recent ground marks into the mesh: the grid again, then the fine cells around each mark.</summary>
        public void RefreshRecentGroundMesh()
        {
            if (_mesh == null) return;
            SampleRows(_n, j => { for (int i = 0; i < _n; i++) Vertex(j * _n + i); });
            RecalculateNormals(0, _n - 1, 0, _n - 1);
            UploadMesh();
        }

        // Rewrites the vertices an edit can reach. A refined mesh has extra vertices, so it is
        // rebuilt whole.
        void Reshape(Vector2 center, float reach)
        {
            if (_mesh == null) return;
            int i0 = Mathf.Clamp(Mathf.FloorToInt((center.x - reach - _origin) / _step) - 1, 0, _n - 1);
            int i1 = Mathf.Clamp(Mathf.CeilToInt((center.x + reach - _origin) / _step) + 1, 0, _n - 1);
            int j0 = Mathf.Clamp(Mathf.FloorToInt((center.y - reach - _origin) / _step) - 1, 0, _n - 1);
            int j1 = Mathf.Clamp(Mathf.CeilToInt((center.y + reach - _origin) / _step) + 1, 0, _n - 1);
            for (int j = j0; j <= j1; j++) for (int i = i0; i <= i1; i++) Vertex(j * _n + i);
            RecalculateNormals(Mathf.Max(i0 - 1, 0), Mathf.Min(i1 + 1, _n - 1), Mathf.Max(j0 - 1, 0), Mathf.Min(j1 + 1, _n - 1));
            if (_refined) { UploadMesh(); return; }
            _mesh.SetVertices(_vertices);
            _mesh.SetNormals(_normals);
            _mesh.SetUVs(1, _uv1);
            _mesh.RecalculateBounds();
        }

        /// <summary>
        /// Fills a mesh that continues the ash surface (same UV0/UV1/UV2 and colours as the
        /// terrain's vertices), so it shades as the terrain does. Vertices are read in world space.
        /// </summary>
        public void BakeContinuationSurfaceData(Mesh mesh)
        {
            if (mesh == null) return;
            var vertices = mesh.vertices;
            int count = vertices.Length;
            var uv0 = new Vector2[count];
            var uv1 = new Vector2[count];
            var uv2 = new Vector2[count];
            var colors = new Color[count];
            SampleRows(count, k =>
            {
                var v = vertices[k];
                SampleMachineGround(v.x, v.z, out _, out _, out float relief);
                uv0[k] = Uv0(v.x, v.z);
                uv1[k] = new Vector2(Mathf.Clamp01(SampleUnshapedAshDepth(v.x, v.z) / CinderConfig.MaxAshDepth), relief);
                uv2[k] = new Vector2(SampleRecentCompaction(v.x, v.z), 0f);
                colors[k] = SurfaceColor(v.x, v.z);
            });
            mesh.SetUVs(0, uv0);
            mesh.SetUVs(1, uv1);
            mesh.SetUVs(2, uv2);
            mesh.SetColors(colors);
        }

        /// <summary>Visits the terrain's grid triangles whose cells overlap the query's XZ, wound as the mesh is.</summary>
        public void VisitSurfaceTriangles(Bounds query, Action<Vector3, Vector3, Vector3> visit)
        {
            if (_vertices == null || visit == null) return;
            int i0 = Mathf.Clamp(Mathf.FloorToInt((query.min.x - _origin) / _step), 0, _n - 2);
            int i1 = Mathf.Clamp(Mathf.FloorToInt((query.max.x - _origin) / _step), 0, _n - 2);
            int j0 = Mathf.Clamp(Mathf.FloorToInt((query.min.z - _origin) / _step), 0, _n - 2);
            int j1 = Mathf.Clamp(Mathf.FloorToInt((query.max.z - _origin) / _step), 0, _n - 2);
            for (int j = j0; j <= j1; j++)
                for (int i = i0; i <= i1; i++)
                {
                    int a = j * _n + i;
                    Vector3 va = _vertices[a], vb = _vertices[a + 1], vc = _vertices[a + _n], vd = _vertices[a + _n + 1];
                    visit(va, vc, vb);
                    visit(vb, vc, vd);
                }
        }

        // ---------------------------------------------------------------- edits

        /// <summary>Levels a round platform (PreparedWorkSite) into the ash; false leaves the ground untouched.</summary>
        public bool TryPrepareWorkSite(Vector3 center, float radius)
        {
            if (!PreparedWorkSite.TryCreate(this, center, radius, out var site)) return false;
            AddEdit(new Edit { Center = new Vector2(site.Center.x, site.Center.z), Reach = site.OuterRadius + 1f, Site = site });
            return true;
        }

        /// <summary>Levels a rotated rectangle under a machine (PreparedWorkSite footprint).</summary>
        public bool TryPrepareMachineFootprint(Vector3 center, Vector2 halfExtents, Quaternion heading)
        {
            if (!PreparedWorkSite.TryCreateFootprint(this, center, halfExtents, heading, out var site)) return false;
            AddEdit(new Edit { Center = new Vector2(site.Center.x, site.Center.z), Reach = site.OuterRadius + 1f, Site = site });
            return true;
        }

        /// <summary>Presses a shallow water basin into the ash (ResourceBasin).</summary>
        public bool TryPrepareResourceBasin(Vector3 center, Vector2 radii, out ResourceBasin basin, float depth = ResourceBasin.Depth)
        {
            if (!ResourceBasin.TryCreate(this, center, radii, out basin, depth)) return false;
            AddEdit(new Edit { Center = new Vector2(basin.Center.x, basin.Center.z), Reach = basin.OuterRadius + 1f, Basin = basin });
            return true;
        }

        void AddEdit(Edit edit)
        {
            var edits = new Edit[_edits.Length + 1];
            Array.Copy(_edits, edits, _edits.Length);
            edits[_edits.Length] = edit;
            _edits = edits;
            Reshape(edit.Center, edit.Reach);
        }

        /// <summary>
        /// Adds a recent ground mark (RecentGroundDisturbance) that later samples see at once;
        /// RefreshRecentGroundMesh writes it into the mesh. Refusals are counted by reason.
        /// </summary>
        public bool TryAddRecentGround(RecentGroundDisturbance.Shape shape, Vector3 center, Quaternion heading, float scale)
        {
            string reason = null;
            if (!RecentGroundDisturbance.TryCreate(this, shape, center, heading, scale, out var stamp))
                reason = RecentRejection(center, heading, scale);
            else
            {
                foreach (var other in _recent)
                    if (Vector2.Distance(new Vector2(other.Center.x, other.Center.z), new Vector2(center.x, center.z)) < other.Radius + stamp.Radius)
                        reason = "overlap";
                if (reason == null)
                {
                    var cells = new HashSet<int>();
                    foreach (var other in _recent) RefineCells(other, cells);
                    RefineCells(stamp, cells);
                    if (cells.Count > RecentCellBudget) reason = "budget";
                }
            }
            if (reason != null)
            {
                RecentGroundRejections.TryGetValue(reason, out int seen);
                RecentGroundRejections[reason] = seen + 1;
                return false;
            }
            _recent.Add(stamp);
            return true;
        }

        // The first of TryCreate's tests that fails, by name.
        string RecentRejection(Vector3 point, Quaternion heading, float scale)
        {
            if (float.IsNaN(scale) || float.IsInfinity(scale) || scale < 1f || scale > 5f ||
                float.IsNaN(point.x) || float.IsInfinity(point.x) || float.IsNaN(point.z) || float.IsInfinity(point.z)) return "invalid";
            var yaw = Quaternion.Euler(0f, heading.eulerAngles.y, 0f);
            var bounds = WorldBounds;
            for (float u = -4.1f; u <= 4.11f; u += 0.4f) for (float v = -4.1f; v <= 4.11f; v += 0.4f)
            {
                var q = point + yaw * new Vector3(u * scale, 0f, v * scale);
                if (q.x < bounds.min.x || q.x > bounds.max.x || q.z < bounds.min.z || q.z > bounds.max.z) return "bounds";
                SampleMachineGround(q.x, q.z, out _, out float ash, out float relief);
                if (ash < 1f + 0.4f * scale) return "shallow";
                if (relief > 0.15f) return "relief";
            }
            return "slope";
        }

        // The grid cells RecentGroundMesh.Refine replaces for a mark.
        void RefineCells(RecentGroundDisturbance stamp, HashSet<int> cells)
        {
            int n = _n;
            float radius = stamp.Radius + _step;
            int minX = Mathf.Clamp(Mathf.FloorToInt((stamp.Center.x - radius - _origin) / _step), 0, n - 2);
            int maxX = Mathf.Clamp(Mathf.CeilToInt((stamp.Center.x + radius - _origin) / _step), 0, n - 2);
            int minZ = Mathf.Clamp(Mathf.FloorToInt((stamp.Center.z - radius - _origin) / _step), 0, n - 2);
            int maxZ = Mathf.Clamp(Mathf.CeilToInt((stamp.Center.z + radius - _origin) / _step), 0, n - 2);
            for (int z = minZ; z <= maxZ; z++)
                for (int x = minX; x <= maxX; x++)
                    if (stamp.DomainDistance(_origin + (x + 0.5f) * _step, _origin + (z + 0.5f) * _step) <= _step * 2.5f)
                        cells.Add(z * (n - 1) + x);
        }

        // ---------------------------------------------------------------- the distant terrain

        // Continuation meshes around the playable square, named "Distant terrain …" so the
        // landform shadow finds them: the nest's GIS region (and the low-water review's wider
        // survey) out to its edge, then far ranges out to the scenario's view distance.
        void BuildDistantTerrain(ScenarioDef scenario)
        {
            float view = Mathf.Max(scenario.ViewDistance, _half * 1.6f);
            Func<float, float, float> edge = (x, z) => SampleAshSurface(Mathf.Clamp(x, -_half, _half), Mathf.Clamp(z, -_half, _half));
            float farInner = _half;
            Func<float, float, float> farEdge = edge;
            try
            {
                if (_lowWater)
                {
                    const float SurveyHalf = 3000f;
                    Func<float, float, float> context = (x, z) => LowWaterOpening.ShapeGround(x, z, LowWaterGisBasin.ContextHeight(x, z));
                    AddDistant("Distant terrain — surveyed valley", HorizonRings.ContextRing(_half, SurveyHalf, context,
                        (x, z) => edge(x, z) - context(x, z)), HorizonRings.HazedRock("Distant terrain valley rock", 900f, 0.00035f, 0.55f));
                    farInner = SurveyHalf;
                    farEdge = LowWaterGisBasin.ContextHeight;
                }
                else if (_nest)
                {
                    const float RegionHalf = 1500f;
                    AddDistant("Distant terrain — region continuation", HorizonRings.ContextRing(_half, RegionHalf, NestGisTerrain.Height,
                        (x, z) => edge(x, z) - NestGisTerrain.Height(x, z)), HorizonRings.HazedRock("Distant terrain region rock", 700f, 0.0004f, 0.5f));
                    farInner = RegionHalf;
                    farEdge = NestGisTerrain.Height;
                }
            }
            catch (Exception e)
            {
                // The continuation is dressing: without its survey data the level still plays.
                Debug.LogWarning("[Terrain] distant region continuation skipped: " + e.Message);
            }
            try
            {
                var far = new HorizonRings.FarSettings
                {
                    outerRadius = Mathf.Max(view, farInner * 1.6f),
                    rangeHeight = _nest || _lowWater ? 420f : 160f,
                    rangeScale = _nest || _lowWater ? 1800f : 380f,
                    seed = _seed + 4099
                };
                AddDistant("Distant terrain — far ranges", HorizonRings.FarRange(farInner, farEdge, far),
                    HorizonRings.HazedRock("Distant terrain far rock", 450f, 0.0011f, 0.6f, 0.9f));
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Terrain] far ranges skipped: " + e.Message);
            }
        }

        void AddDistant(string name, Mesh mesh, Material material)
        {
            _distantMeshes.Add(mesh);
            _distantMaterials.Add(material);
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        void OnDestroy()
        {
            if (_mesh != null) Destroy(_mesh);
            if (AshMaterial != null) Destroy(AshMaterial);
            foreach (var mesh in _distantMeshes) if (mesh != null) Destroy(mesh);
            foreach (var material in _distantMaterials) if (material != null) Destroy(material);
        }
    }
}
