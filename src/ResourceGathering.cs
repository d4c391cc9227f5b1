/*
 * Runs the material-gathering loop in scenarios 1 and 3. Attach adds it to the scene. At start-up
 * it places three sources beside glass beds or nest alcoves, restores each site's ResourceCycle
 * from run persistence, and builds each site's source and delivery scenery. Each frame, Update
 * feeds Tick, which picks a target site and moves material between source, hold and home through
 * the cycle's Gather and Deposit calls. Tick also publishes the hint, target and carry properties
 * that other systems read; TickMixed replaces that single-family loop with one shared hold in
 * scenario 3. LateUpdate then steps the pool surfaces and redraws the body coat, the moving motes
 * and the poured water from the transfer endpoints Tick left behind. Every mesh and material
 * created here is recorded and destroyed in OnDestroy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using SR = UnityEngine.Rendering.ShadowCastingMode;
using Cinder.Flow;

namespace Cinder
{
    /// <summary>The gathering loop: the wyrm takes water, felt and mineral from three sources and returns
    /// each to its home site, which grows as material arrives. It also draws the carried material on the
    /// body, the moving pieces, and the water poured from the mouth.</summary>
    [DefaultExecutionOrder(100)]
    public sealed class ResourceGathering : MonoBehaviour
    {
        /// <summary>
        /// Set only after a build yields all three sites, and cleared in OnDestroy when this
        /// instance is still the active one; other systems reach the running gathering through it.
        /// </summary>
        public static ResourceGathering Active { get; private set; }
        /// <summary>
        /// The body coat's share of a full load, 0 to 1. It rises toward CarriedFraction at
        /// 1/coatingBuildSeconds per second, is capped at CarriedFraction so it drops at once when
        /// the hold empties, and resets to 0 whenever the carried family changes.
        /// </summary>
        public float VisibleCoating { get; private set; }
        /// <summary>
        /// This load-time hook empties the static queue before a scene loads, so specs queued in an
        /// earlier play session are not carried into the next one when statics survive between
        /// sessions.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetPendingSources() { pendingSources.Clear(); }
        /// <summary>
        /// BuildSpots reads these specs only in mixed-cargo mode, matching each to a site by
        /// material kind. Nothing here removes a spec after use; the queue is emptied only by
        /// ClearSources or the load-time reset.
        /// </summary>
        static readonly List<SourceSpec> pendingSources = new List<SourceSpec>();
        /// <summary>Queue placed sources for the next site build.</summary>
        public struct SourceSpec { public GatheredMaterial kind; public Vector2 xz; public Vector2 radii; public float weight; public string label; public bool contested; }
        /// <summary>
        /// Specs take effect only if queued before the sites are built in Start, because BuildSpots
        /// reads the queue only during that build.
        /// </summary>
        public static void AddSource(SourceSpec spec) { pendingSources.Add(spec); }
        public static void ClearSources() { pendingSources.Clear(); }
        /// <summary>
        /// In mixed mode this is the one limit shared by all families, while each site still counts
        /// a full load of its own family as 10. With the default of 20 the body can hold two full
        /// families, or parts of all three.
        /// </summary>
        [SerializeField, Tooltip("Mixed-cargo mode: total material of all families carried at once (one family needs 10).")]
        [Min(1f)] float mixedCargoCapacity = 20f;
        /// <summary>
        /// In mixed mode NearReceiver tests this plain planar distance to the bed, replacing both
        /// the pool-edge test and interactionRadius.
        /// </summary>
        [SerializeField, Tooltip("Mixed-cargo mode: unload reach around each receiver, metres. Covers a home whose receivers sit apart.")]
        [Min(1f)] float mixedUnloadReach = 45f;
        /// <summary>
        /// Scenario index 3 is the same index that InitializeSites treats as the nest, so mixed
        /// cargo and the nest layout always go together.
        /// </summary>
        public bool MixedCargo => ScenarioDirector.Active.Index == 3;
        public float CargoCapacity => mixedCargoCapacity;
        /// <summary>
        /// In mixed mode TickMixed compares this sum against mixedCargoCapacity, so it is the
        /// shared cargo; in single mode only one site ever holds cargo at a time.
        /// </summary>
        public float TotalCarried { get { float t = 0f; foreach (var s in sites) t += s.cycle.carried; return t; } }
        public float Carried(GatheredMaterial kind)
        {
            // Only the first site of the given kind counts; the method returns 0 when no site of
            // that kind was built.
            foreach (var s in sites) if (s.cycle.kind == kind) return s.cycle.carried;
            return 0f;
        }
        /// <summary>What the body is carrying in every hold at once; empty when nothing is carried.</summary>
        public string CargoSummary
        {
            get
            {
                var parts = new List<string>();
                // Holds at or under 0.05 are left out, so a nearly empty hold does not show as
                // "felt 0" after rounding.
                foreach (var s in sites) if (s.cycle.carried > 0.05f) parts.Add(Label(s.cycle.kind) + " " + Mathf.RoundToInt(s.cycle.carried));
                // Example: 7.4 felt and 3 water with the default capacity give "Carrying felt 7 ·
                // water 3  (10 / 20)". The method returns an empty string when no hold passes the
                // 0.05 filter.
                return parts.Count > 0 ? "Carrying " + string.Join(" · ", parts) + "  (" + Mathf.RoundToInt(TotalCarried) + " / " + Mathf.RoundToInt(mixedCargoCapacity) + ")" : "";
            }
        }
        /// <summary>
        /// Any kind other than Felt and Crystal, Brine included, is labelled "water".
        /// </summary>
        public static string Label(GatheredMaterial kind) { return kind == GatheredMaterial.Felt ? "felt" : kind == GatheredMaterial.Crystal ? "mineral" : "water"; }
        /// <summary>Everything the body could usefully gather right now, for the region radar: the unspent
        /// source spots only, each with its remaining stock.</summary>
        public void CollectRadarSources(List<RadarSource> output)
        {
            // The caller's list is cleared first so it can be reused each frame; while the nest is
            // undiscovered the radar gets an empty list.
            output.Clear();
            if (NestLevel.Active != null && !NestLevel.Active.Discovered) return;
            foreach (var site in sites)
            {
                // A completed site offers nothing, even if some of its placed spots still report
                // stock.
                if (site.cycle.Complete) continue;
                for (int i = 0; i < site.spots.Count; i++)
                {
                    float stock = site.cycle.SourceStock(i);
                    if (stock <= 0.001f) continue;
                    // stock01 compares what is left with the spot's share of a 10-unit load.
                    // Example: weight 0.4 and stock 2 give 2 / 4 = 0.5. The 0.01 floor only guards
                    // the division, since a zero-weight spot has no stock and was skipped above.
                    output.Add(new RadarSource(site.spots[i].center, site.cycle.kind,
                                               Color.Lerp(Tint(site.cycle.kind), Color.white, 0.35f), site.spots[i].contested,
                                               Mathf.Clamp01(stock / Mathf.Max(0.01f, 10f * site.spots[i].weight))));
                }
            }
        }
        /// <summary>
        /// An immutable snapshot per spot, so the radar can hold the list without seeing later
        /// changes to sites.
        /// </summary>
        public readonly struct RadarSource
        {
            public readonly Vector3 position; public readonly GatheredMaterial kind; public readonly Color tint;
            public readonly bool contested; public readonly float stock01;
            public RadarSource(Vector3 position, GatheredMaterial kind, Color tint, bool contested, float stock01)
            {
                this.position = position; this.kind = kind; this.tint = tint; this.contested = contested; this.stock01 = stock01;
            }
        }
        /// <summary>
        /// All state for one material family: its persisted cycle, the built source and delivery
        /// objects, and per-piece records that RefreshSite uses to show progress. InitializeSites
        /// fills it through BuildSpots and BuildSite.
        /// </summary>
        public sealed class Site
        {
            /// <summary>
            /// The progress record (carried, remaining, delivered, growth and per-piece wear or
            /// stock). It is either the cycle restored from persistence or a new one that is also
            /// added to the persisted list.
            /// </summary>
            public ResourceCycle cycle;
            public Material sourceWater;
            public Material returnedWater;
            public Transform sourceWaterSurface;
            public Transform returnedWaterSurface;
            public ResourceBasin sourceBasin;
            public ResourceBasin returnedBasin;
            /// <summary>
            /// The two surface simulations exist only for non-nest water sites whose basins were
            /// prepared; UpdateWater steps them.
            /// </summary>
            public PoolSurface sourceSurfacePhysics;
            public PoolSurface returnedSurfacePhysics;
            public GlassBed bed;
            /// <summary>
            /// source is the root at the source position; crown is its child holding the
            /// collectible pieces; result is the delivery root at the bed, holding what grows.
            /// </summary>
            public Transform source;
            public Transform crown;
            public Transform result;
            public Vector3 sourcePosition;
            public Vector2 sourceRadii;
            public Vector2 bedRadii;
            /// <summary>
            /// Set when an overlay marker supplies source radii. It switches the reach and home
            /// tests to elliptical footprints and selects the larger scenery counts.
            /// </summary>
            public bool landscape;
            /// <summary>
            /// Set for the nest's felt and mineral alcoves, which use the alcove footprint without
            /// counting as landscape.
            /// </summary>
            public bool wideSource;
            /// <summary>
            /// Parallel by index with crystals and with cycle.crystalStocks and crystalShattered; a
            /// shatter replaces the matching crystals entry.
            /// </summary>
            public readonly List<CrystalScatter> crystalPatches = new List<CrystalScatter>();
            /// <summary>
            /// Maps each frond to its rest rotation; the sway in Tick multiplies onto this value
            /// instead of accumulating.
            /// </summary>
            public readonly Dictionary<Transform, Quaternion> plants = new Dictionary<Transform, Quaternion>();
            public readonly Dictionary<Transform, float> plantMotion = new Dictionary<Transform, float>();
            /// <summary>
            /// World positions, one per fibre mat, parallel with cycle.fiberWear; grazing within 7
            /// m of a root wears that mat.
            /// </summary>
            public readonly List<Vector3> fiberRoots = new List<Vector3>();
            public readonly List<MineralContact> crystals = new List<MineralContact>();
            public readonly List<Transform> deposits = new List<Transform>();
            public readonly List<SourceSpot> spots = new List<SourceSpot>();
            /// <summary>
            /// Authored scales of the crown's children; RefreshSite restores from them each time,
            /// so repeated refreshes never compound.
            /// </summary>
            public readonly Dictionary<Transform, Vector3> sourceScales = new Dictionary<Transform, Vector3>();
            /// <summary>
            /// Membership set used by RefreshSite to reveal felt strands and nest lining by count
            /// instead of scaling them.
            /// </summary>
            public readonly HashSet<Transform> rootedFibers = new HashSet<Transform>();
            public readonly Dictionary<Transform, Vector3> resultScales = new Dictionary<Transform, Vector3>();
        }
        /// <summary>
        /// Spot 0 is always the site's main source; further spots come from queued specs. weight is
        /// the spot's share of the site's 10-unit stock.
        /// </summary>
        public sealed class SourceSpot
        {
            public Vector3 center;
            public Vector2 radii;
            public string label;
            public bool contested;
            public float weight;
            public readonly Dictionary<Transform, Vector3> visuals = new Dictionary<Transform, Vector3>();
        }
        /// <summary>
        /// Besides being the crystal contact margin, the same 2.5 serves as the plant sway blend
        /// rate and as the width of the felt scatter.
        /// </summary>
        const float CrystalReach = 2.5f;
        /// <summary>
        /// A water carrier is brought to a standstill this many metres from the receiving pool's
        /// water edge.
        /// </summary>
        const float PourStopDistance = 2f;
        /// <summary>
        /// Times StageScale01, this is the wyrm's footprint in the reach tests; it also sets the
        /// splash radius sent to the shaders and several presentation scales.
        /// </summary>
        const float ImpactFootprintRadius = 1.6f;
        /// <summary>
        /// Head position from the previous LateUpdate; UpdateWater derives head speed from it once
        /// waterHeadReady is set.
        /// </summary>
        Vector3 previousWaterHead;
        bool waterHeadReady;
        /// <summary>
        /// Outside landscape and water cases, the wyrm counts as beside home within this planar
        /// distance of the bed.
        /// </summary>
        [SerializeField, Min(1f)] float interactionRadius = 22f;
        [SerializeField, Min(0.1f)] float gatherPerSecond = 1.5f;
        [SerializeField, Min(0.1f)] float depositPerSecond = 2.5f;
        /// <summary>Water moves more slowly than the other families.</summary>
        [SerializeField, Min(0.1f)] float waterPerSecond = 1f;
        [SerializeField, Range(.8f,1.9f)] float poolDepth=1.8f;
        /// <summary>
        /// How many full loads the source pool stands for, which controls how far its level drops
        /// per load; see SourceWaterFraction.
        /// </summary>
        [SerializeField,Min(2f)] float sourcePoolLoads=4f;
        /// <summary>
        /// The receiving pool's fill before any water is delivered.
        /// </summary>
        [SerializeField,Range(.1f,.5f)] float receivingPoolReserve=.5f;
        [SerializeField,Min(1f)] float coatingBuildSeconds=5f;
        WyrmController wyrm;
        ITerrain terrain;
        /// <summary>
        /// A clock advanced only inside Tick; it drives the frond sway and the felt scatter
        /// pattern, so both freeze while gathering is gated off.
        /// </summary>
        float interactionTime;
        /// <summary>
        /// Seconds left to show the growth message; nonzero only after a site completes in the nest
        /// or in mixed mode.
        /// </summary>
        float growthNotice;
        /// <summary>
        /// Countdown before a pending save is written; each new change that arrives while no save
        /// is pending sets it to 2 s.
        /// </summary>
        float saveDelay;
        /// <summary>
        /// Dust picked up by travel and washed off by gathering, 0 to 1; fed to the skin as the
        /// first component of SkinFeedback.
        /// </summary>
        float travelDust;
        float directionalWarmth;
        float guidanceVisibility;
        Vector3 previousTravelPosition;
        bool travelReady;
        bool dirty;
        AudioSource growthVoice;
        /// <summary>
        /// True only on a frame where material actually moved from a source into the hold.
        /// </summary>
        bool gatheringNow;
        Transform gardenSoil;
        Material soilMaterial;
        Texture2D soilTexture;
        Mesh depositMineralMesh;
        Mesh crystalMesh;
        Mesh transferMineralMesh;
        Mesh frostMesh;
        Mesh fiberMesh;
        Mesh transferFiberMesh;
        Mesh carryFiberMesh;
        Mesh marshMesh;
        /// <summary>
        /// The site and spot picked on the previous frame, kept for the hysteresis that stops the
        /// target from flickering.
        /// </summary>
        Site selectedSite;
        int selectedSpot;
        /// <summary>
        /// Mixed mode only: once set, the load is headed home and unloading starts by itself near a
        /// receiver, until the hold is empty.
        /// </summary>
        bool homeLatched;
        /// <summary>
        /// Latches unloading. In single mode it stays set until the target hold is empty; in mixed
        /// mode it is cleared whenever no receiver is in reach or the wyrm leaves the surface.
        /// </summary>
        bool depositActive;
        /// <summary>
        /// Endpoints of the visible transfer. Tick sets them, then UpdatePresentation moves them to
        /// the mouth or body surface and UpdateGush moves the landing point.
        /// </summary>
        Vector3 transferFrom;
        Vector3 transferTo;
        Material transferMaterial;
        Mesh dropMesh;
        Mesh gushMesh;
        Transform gush;
        ParticleSystem impactSpray;
        ParticleSystem flowSpray;
        float flowEmission;
        float gushAge;
        float impactWet;
        Vector3 impactSite;
        bool gushWasActive;
        /// <summary>
        /// Rest vertices of the frost and fibre coat meshes, copied once and reused for every coat
        /// patch.
        /// </summary>
        Vector3[] frostTemplate;
        Vector3[] fiberTemplate;
        Material coatingMaterial;
        WyrmBody body;
        /// <summary>
        /// At most three sites, one per accepted bed, in bed order; index n holds the family whose
        /// enum value is n.
        /// </summary>
        readonly List<Site> sites = new List<Site>();
        /// <summary>
        /// Every mesh and material created here is recorded in these lists so OnDestroy can destroy
        /// it.
        /// </summary>
        readonly List<Mesh> meshes = new List<Mesh>();
        readonly Mesh[] frondMeshes = new Mesh[3];
        readonly Mesh[] mineralFrondMeshes = new Mesh[3];
        readonly List<Material> materials = new List<Material>();
        readonly List<Transform> motes = new List<Transform>();
        /// <summary>
        /// 25 rings of 13 vertices (12 sides plus a seam duplicate) give 325, then index 325 is the
        /// mouth cap and 326 the landing cap.
        /// </summary>
        readonly Vector3[] gushVertices = new Vector3[327];
        readonly List<Vector3> gushNormals = new List<Vector3>(327);
        /// <summary>
        /// Fixed seed, so the falling-water particle pattern repeats the same way from run to run.
        /// </summary>
        readonly System.Random flowRandom = new System.Random(8823);
        /// <summary>
        /// Parallel lists with one entry per coat patch (36 once built); each patch has its own
        /// mesh, vertex, normal and binding arrays.
        /// </summary>
        readonly List<Transform> coating = new List<Transform>();
        readonly List<Mesh> coatingMeshes = new List<Mesh>();
        readonly List<Vector3[]> coatingVertices = new List<Vector3[]>();
        readonly List<Vector3[]> coatingNormals = new List<Vector3[]>();
        readonly List<WyrmBody.ResourceSurfaceBinding[]> coatingBindings = new List<WyrmBody.ResourceSurfaceBinding[]>();
        /// <summary>
        /// The VisibleCoating value each patch was last bound at; -1 forces a fresh binding.
        /// </summary>
        readonly List<float> coatingBindingLoads = new List<float>();
        /// <summary>
        /// An impossible kind, so the first non-water carry always builds the coat meshes.
        /// </summary>
        GatheredMaterial coatingKind = (GatheredMaterial)(-1);
        /// <summary>
        /// Material cache handed to the crystal builder, so crystals with the same surface share
        /// one material.
        /// </summary>
        readonly Dictionary<string, Material> crystalSurfaceMaterials = new Dictionary<string, Material>();
        readonly Dictionary<string, Material> shoreMaterials = new Dictionary<string, Material>();
        static readonly Color DrySoil = new Color(.3f, .23f, .16f);
        static readonly Color WetSoil = new Color(.17f, .13f, .09f);
        public IReadOnlyList<Site> Sites => sites;
        /// <summary>
        /// Skin feedback: x is travel dust; y is the carried fraction for water and the visible
        /// coat otherwise; z is the heading warmth; w is guidance visibility.
        /// </summary>
        public Vector4 SkinFeedback => new Vector4(travelDust, CarryKind == GatheredMaterial.Brine ? CarriedFraction : VisibleCoating, directionalWarmth, guidanceVisibility);
        public int CompletedCount { get; private set; }
        public bool GrowthCelebrating => false;
        /// <summary>
        /// 1 only while unloading felt or mineral; water and gathering never shake.
        /// </summary>
        public float ShakeWeight => !Transferring || gatheringNow || CarryKind == GatheredMaterial.Brine ? 0f : 1f;
        public float GrowthPulse => -1f;
        public string Hint { get; private set; }
        public string TargetName { get; private set; }
        public Vector3 TargetPosition { get; private set; }
        public bool HasTarget { get; private set; }
        public float CarriedFraction { get; private set; }
        public GatheredMaterial CarryKind { get; private set; }
        public Color GuidanceTint => Color.Lerp(Tint(CarryKind), Color.white, 0.45f);
        /// <summary>
        /// True only on a frame where Gather, GatherFrom or Deposit returned a positive amount.
        /// </summary>
        public bool Transferring { get; private set; }
        public IWyrmState Owner => wyrm;
        /// <summary>
        /// True while water is being drunk or poured; UpdateGush further requires that nothing is
        /// being gathered, so only pouring draws the gush.
        /// </summary>
        public bool MouthWorking => Transferring && CarryKind == GatheredMaterial.Brine;
        public bool GatheringNow => gatheringNow;
        /// <summary>
        /// True when a gather or unload can happen this frame at the surface; the F prompt depends
        /// on it.
        /// </summary>
        public bool CanInteract { get; private set; }
        /// <summary>
        /// Single mode: carrying and either full or the source is exhausted. Mixed mode: carrying
        /// and latched for home.
        /// </summary>
        public bool Returning { get; private set; }
        /// <summary>Slows the returning wyrm as it nears the receiver; a water carrier stops at the pool's edge.</summary>
        public float ApproachSpeedScale
        {
            get
            {
                // The scale applies only while returning in single mode; mixed mode never slows
                // the wyrm.
                if (!Returning || wyrm == null || MixedCargo) return 1f;
                if (selectedSite != null && selectedSite.cycle.kind == GatheredMaterial.Brine && selectedSite.returnedBasin != null)
                {
                    // While pouring, the wyrm is held still so the stream stays on the pool.
                    if (depositActive) return 0f;
                    // The distance is measured to the water edge at the pool's current fill, so
                    // the stopping point moves as the pool fills.
                    float distance = selectedSite.returnedBasin.DistanceToWater(wyrm.HeadPosition.x, wyrm.HeadPosition.z, ReturnedWaterFraction(selectedSite));
                    if (distance <= PourStopDistance) return 0f;
                    // Example: 15 m from the edge gives InverseLerp 0.5, SmoothStep 0.5 and a
                    // speed scale of 0.575. At 28 m or more it reaches 1; inside 2 m it is 0.
                    return Mathf.Lerp(.15f, 1f, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(PourStopDistance, 28f, distance)));
                }
                // Other families slow from 1 at 42 m to 0.2 at 18 m from the target. Example: 30 m
                // gives 0.5, then SmoothStep 0.5, then 0.6.
                return Mathf.Lerp(.2f, 1f, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(18f, 42f, PlanarDistance(wyrm.HeadPosition, TargetPosition))));
            }
        }
        public float TargetProgress { get; private set; }
        public Transform GardenSoil => gardenSoil;
        /// <summary>
        /// Creates the gathering only for scenarios 1 and 3. Start does not run outside play mode,
        /// so in that case the sites are built at once.
        /// </summary>
        public static void Attach(Transform parent, WyrmController actor, ITerrain terrain)
        {
            if (ScenarioDirector.Active.Index != 1 && ScenarioDirector.Active.Index != 3) return;
            var go = new GameObject("Resource gathering"); go.transform.SetParent(parent, false);
            var gathering = go.AddComponent<ResourceGathering>();
            // Shader globals from any earlier gathering are zeroed before this one sets its own.
            ClearWetGround(); gathering.wyrm=actor; gathering.terrain=terrain;
            if(!Application.isPlaying)gathering.InitializeSites();
        }
        void Start() { InitializeSites(); }
        void InitializeSites()
        {
            // Transforms are synced first so the CheckSphere obstruction tests below see where
            // objects currently are.
            Physics.SyncTransforms(); var gathering=this;var actor=wyrm;
            bool nest = ScenarioDirector.Active.Index == 3;
            // The nest and the field keep separate persisted lists. A copy is worked on, and new
            // entries added to it are written back only once all three sites are built.
            var saved = nest ? RunPersistence.Data.nestSites : RunPersistence.Data.resourceSites; if(saved==null)saved=new List<RunPersistence.ResourceSiteState>();
            var savedSites = new List<RunPersistence.ResourceSiteState>(saved); int occurrence = 0;
            foreach (var bed in GlassBed.Live)
            {
                // occurrence counts accepted sites, so beds after the third are ignored, and a
                // rejected bed lets the next bed try the same family.
                if (bed == null || occurrence >= 3) continue;
                Vector3 source = bed.transform.position;
                // In the nest the three sources are the three alcoves.
                if (nest) source = NestLevel.Source(terrain, occurrence);
                // Nest alcove positions are accepted as given; field positions must pass the
                // marker or search tests below.
                bool accepted=nest;
                Vector3 original=source;
                float bestSlope=Mathf.Infinity;
                // A marker named for this occurrence replaces the search outright; if it fails the
                // tests, the bed is skipped and no search is tried.
                Vector2? marker=nest?null:LevelOverlay.ActiveMarker("resource-source-"+occurrence);
                if (marker!=null)
                {
                    source=new Vector3(marker.Value.x,0f,marker.Value.y);
                    source.y=terrain.SampleAshSurface(source.x,source.z);
                    // A position is usable when it has at least the avoidance ash depth, lies
                    // outside liquid, and has no collider on layer mask 256 within 5 m of a point
                    // 2 m above it.
                    accepted=terrain.SampleAshDepth(source.x,source.z)>=WyrmController.MinimumAvoidanceAshDepth
                        &&!LiquidHazard.InLiquid(source)&&!Physics.CheckSphere(source+Vector3.up*2f,5f,256);
                    if(!accepted)Debug.LogError("[Resources] Authored source is obstructed: "+occurrence);
                }
                // With no marker and outside the nest, all 32 candidates are tested and the
                // flattest usable one wins; the loop does not stop at the first success.
                for (int attempt=0;!nest&&marker==null&&attempt<32;attempt++)
                {
                    float angle=attempt*137.5f*Mathf.Deg2Rad;
                    // Candidates spiral around the bed by the golden angle, at radii cycling
                    // through 28, 33, 38 and 43 m (28 + (attempt % 4) × 5).
                    Vector3 candidate=original+new Vector3(Mathf.Cos(angle),0f,Mathf.Sin(angle))*(28f+attempt%4*5f);
                    if(terrain.SampleAshDepth(candidate.x,candidate.z)<WyrmController.MinimumAvoidanceAshDepth)continue;
                    candidate.y=terrain.SampleAshSurface(candidate.x,candidate.z);
                    if(LiquidHazard.InLiquid(candidate)||Physics.CheckSphere(candidate+Vector3.up*2f,5f,256))continue;
                    float lowest=candidate.y,highest=candidate.y;bool flat=true;
                    for(int sample=0;sample<GushSides;sample++)
                    {
                        // GushSides is 12 here, so a = sample × π/6 samples twelve points every
                        // 30° on a 12 m circle.
                        float a=sample*Mathf.PI/(GushSides/2);
                        Vector3 boundary=candidate+new Vector3(Mathf.Cos(a)*12f,0f,Mathf.Sin(a)*12f);
                        boundary.y=terrain.SampleAshSurface(boundary.x,boundary.z);
                        if(LiquidHazard.InLiquid(boundary)||terrain.SampleAshDepth(boundary.x,boundary.z)
                           <WyrmController.MinimumAvoidanceAshDepth||Physics.CheckSphere(boundary+Vector3.up*2f,2f,256)){flat=false;break;}
                        lowest=Mathf.Min(lowest,boundary.y);highest=Mathf.Max(highest,boundary.y);
                    }
                    // Only a strictly flatter candidate replaces the current pick, so ties keep
                    // the earlier one.
                    if(!flat||highest-lowest>=bestSlope)continue;
                    bestSlope=highest-lowest;source=candidate;accepted=true;
                }
                // A rejected bed is skipped without advancing occurrence, so the next bed takes
                // this family.
                if (!accepted)
                {
                    Debug.LogWarning("[Resources] No safe source beside " + bed.name); continue;
                }
                // The family is cast from occurrence, so the n-th accepted bed gets the
                // GatheredMaterial with enum value n.
                Site site = new Site { bed = bed, sourcePosition = source, cycle = new ResourceCycle { kind = (GatheredMaterial)occurrence } };
                // In the nest the felt and mineral sources take the alcove's own footprint.
                if (nest && site.cycle.kind != GatheredMaterial.Brine)
                {
                    // Nest felt and mineral take the alcove's footprint from
                    // NestLevel.SourceRadii, indexed by the same occurrence.
                    site.sourceRadii = NestLevel.SourceRadii[occurrence];
                    site.wideSource = true;
                }
                // A marker with positive source radii overrides the footprint and marks the site
                // as landscape, switching it to elliptical tests and larger scenery.
                foreach(var entry in LevelOverlay.ActiveFeatures(LevelOverlay.Kind.Marker))if(entry.name=="resource-source-"+occurrence&&entry.resourceRadii.x>0f)
                {site.sourceRadii=entry.resourceRadii;site.landscape=true;}
                // The bed footprint is taken from an overlay glass bed within 0.1 m of the
                // position the search started from.
                foreach(var marked in LevelOverlay.ActiveFeatures(LevelOverlay.Kind.GlassBed))if(Vector2.Distance(marked.xz,new Vector2(original.x,original.z))<.1f)site.bedRadii=marked.resourceRadii;
                // A saved entry matches by family and by bed position within 0.1 m on x and z, so
                // moving a bed starts that site afresh.
                var found = savedSites.Find(entry => entry.cycle != null && entry.cycle.kind == site.cycle.kind && Mathf.Abs(entry.bedX - bed.transform.position.x) < .1f && Mathf.Abs(entry.bedZ - bed.transform.position.z) < .1f);
                if (found != null) site.cycle = found.cycle; else savedSites.Add(new RunPersistence.ResourceSiteState { bedX = bed.transform.position.x, bedZ = bed.transform.position.z, cycle = site.cycle });
                // Spots are built first because BuildSpots calls PrepareSources on the cycle;
                // RefreshSite comes last because it reads the spots and the scales both builds
                // recorded.
                gathering.BuildSpots(site); gathering.sites.Add(site); gathering.BuildSite(site);
                // Restored completed sites count toward CompletedCount at once, so growth and
                // hints resume where the run left off.
                gathering.RefreshSite(site); if (site.cycle.Complete) gathering.CompletedCount++;
                // occurrence advances only for a built site; rejected beds leave it for the next
                // bed.
                occurrence++;
            }
            // Anything short of three sites disables this component and destroys its object,
            // leaving Active unset and the persisted lists untouched.
            if (sites.Count != 3) { Debug.LogWarning("[Resources] Incomplete source placement; retaining the legacy three-bed objective"); enabled = false; Dispose(gameObject); return; }
            // Only now are the merged saved entries written back and Active published. Outside the
            // nest, the body then gets growth for each site that is both complete and fully grown
            // (growth of at least 0.999).
            if (nest) RunPersistence.Data.nestSites = savedSites; else RunPersistence.Data.resourceSites = savedSites; Active = gathering;
            // Persistence never regresses a site: a field that begins with already-completed, fully grown
            // resources restores the body's growth at once.
            if (!nest)
                actor.ApplyResourceGrowth(sites.FindAll(site => site.cycle.growth >= .999f && site.cycle.Complete).Count);
        }
        /// <summary>
        /// A pending save is written when the app is paused, and the flag is cleared so the same
        /// save is not repeated.
        /// </summary>
        void OnApplicationPause(bool paused) { if (paused && dirty) { RunPersistence.Save(); dirty = false; } }
        void OnApplicationQuit() { if (dirty) RunPersistence.Save(); }
        /// <summary>
        /// Pending progress is saved before teardown; the soil texture, shader globals and owned
        /// assets are released after it.
        /// </summary>
        void OnDestroy()
        {
            if (dirty) RunPersistence.Save();
            if (soilTexture != null) Dispose(soilTexture);
            if (Active == this) { Active = null; ClearWetGround(); }
            // Materials and meshes the gathering created for its own renderers.
            foreach (var material in materials) if (material != null) Dispose(material);
            foreach (var mesh in meshes) if (mesh != null) Dispose(mesh);
        }
        /// <summary>
        /// Zeroed globals leave the ground shaders showing no wet source, return, state or impact.
        /// </summary>
        static void ClearWetGround()
        { Shader.SetGlobalVector("_CinderBrineSource",Vector4.zero);Shader.SetGlobalVector("_CinderBrineReturn",Vector4.zero);Shader.SetGlobalVector("_CinderBrineState",Vector4.zero);Shader.SetGlobalVector("_CinderBrineImpact",Vector4.zero); }
        /// <summary>
        /// Packs a basin as (centre x, centre z, radius x, radius z); a missing basin gives zero,
        /// which ClearWetGround also uses.
        /// </summary>
        static Vector4 BasinFootprint(ResourceBasin basin)=>basin==null?Vector4.zero:new Vector4(basin.Center.x,basin.Center.z,basin.Radii.x,basin.Radii.y);
        static Color Tint(GatheredMaterial kind)
        {
            return kind == GatheredMaterial.Felt ? new Color(.32f, .4f, .23f) : kind == GatheredMaterial.Crystal ? new Color(.24f, .43f, .48f) : new Color(.11f, .25f, .28f);
        }
        /// <summary>
        /// Destroy defers to the end of the frame in play mode; edit mode needs DestroyImmediate.
        /// </summary>
        static void Dispose(UnityEngine.Object value)
        {
            if (Application.isPlaying) UnityEngine.Object.Destroy(value); else UnityEngine.Object.DestroyImmediate(value);
        }
        /// <summary>
        /// Builds a render-only primitive: the collider that CreatePrimitive adds is destroyed so
        /// the piece never blocks the wyrm.
        /// </summary>
        static Transform Shape(Transform parent, string name, PrimitiveType primitive, Vector3 position, Vector3 scale, Material material)
        {
            var shape = GameObject.CreatePrimitive(primitive); shape.name = name;
            shape.transform.SetParent(parent, false); shape.transform.localPosition = position; shape.transform.localScale = scale;
            Dispose(shape.GetComponent<Collider>());
            shape.GetComponent<Renderer>().sharedMaterial = material;
            return shape.transform;
        }
        /// <summary>
        /// Builds the shared garden bed once for a landscape garden site. It uses alpha blending
        /// with no depth write at queue 3002 so it draws over the terrain, and casts no shadow.
        /// </summary>
        void BuildGardenSoil(Vector3 center, Vector2 radii)
        {
            soilTexture = ResourceForms.FurrowedSoil(128, 6);
            soilMaterial = new Material(Shader.Find("Cinder/ResourceCoating")); materials.Add(soilMaterial);
            soilMaterial.SetTexture("_CoatingMap", soilTexture);
            soilMaterial.SetColor("_BaseColor", DrySoil);
            soilMaterial.SetFloat("_Relief", .05f);
            soilMaterial.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha); soilMaterial.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha); soilMaterial.SetFloat("_ZWrite", 0f);
            soilMaterial.renderQueue = 3002;
            var mesh = ResourceForms.PlantingBed(terrain, center, radii, 7f, GushRings, 72); meshes.Add(mesh);
            gardenSoil = Form(transform, "Garden planting bed", mesh, Vector3.zero, Vector3.one, soilMaterial);
            gardenSoil.position = center;
            gardenSoil.GetComponent<MeshRenderer>().shadowCastingMode = SR.Off;
        }
        /// <summary>
        /// Darkens and crusts the garden soil from the water and mineral sites' deliveries; it does
        /// nothing when no garden soil was built.
        /// </summary>
        void RefreshGarden()
        {
            if (soilMaterial == null) return;
            float mineral = 0f, water = 0f;
            foreach (var site in sites)
            {
                // Each family counts fully once 10 units are delivered; felt does not change the
                // soil.
                float delivered = Mathf.Clamp01(site.cycle.delivered / 10f);
                if (site.cycle.kind == GatheredMaterial.Crystal) mineral = delivered;
                else if (site.cycle.kind == GatheredMaterial.Brine) water = delivered;
            }
            // The bed darkens as water arrives and takes a mineral crust as mineral arrives.
            soilMaterial.SetColor("_BaseColor", Color.Lerp(DrySoil, WetSoil, Mathf.SmoothStep(0f, 1f, water)));
            // Example: 5 units of mineral delivered gives 0.5, so _Mineral is 0.5 × 1.6 = 0.8.
            soilMaterial.SetFloat("_Mineral", mineral * ImpactFootprintRadius);
        }
        void Update()
        {
            // Any stop in play clears the transfer flags, so no motes or gush linger while the
            // game is paused or blocked.
            if (wyrm == null || !wyrm.enabled || wyrm.LifeRemaining01 <= 0f || GameFlow.Current != GameFlow.State.Playing || GameFlow.RunInputBlocked || wyrm.TerminalSequenceActive) { ClearTransfer(); return; }
            if (travelReady)
            {
                // Dust builds at 0.006 per metre of head travel. Example: 5 m adds 0.03. Jumps of
                // 10 m or more, and airborne travel, add nothing.
                float displacement = Vector3.Distance(previousTravelPosition, wyrm.HeadPosition);
                if (displacement < 10f && wyrm.Depth != DepthState.Airborne) travelDust = Mathf.Clamp01(travelDust + displacement * 0.006f);
            }
            previousTravelPosition = wyrm.HeadPosition;
            // The first frame only records a position, so the first displacement is not measured
            // from the origin.
            travelReady = true;
            // A scripted gather overrides the keyboard; otherwise only the frame F is pressed
            // counts as an interaction.
            Tick(Time.deltaTime, WyrmController.Scripted.HasValue ? WyrmController.Scripted.Value.Gather : Input.GetKeyDown(KeyCode.F));
            // Skin guidance: warms while the head points at the target (gently up, faster down) and
            // shows only while there is a target at the surface.
            var toTarget = TargetPosition - wyrm.HeadPosition; toTarget.y = 0f;
            var headForward = wyrm.HeadForward; headForward.y = 0f;
            // With no horizontal offset to the target, the heading counts as fully aligned.
            float alignment = toTarget.sqrMagnitude > 0.01f ? Vector3.Dot(headForward.normalized, toTarget.normalized) : 1f;
            // Warmth rises smoothly as the heading's cosine to the target goes from 0.6 to 0.95.
            // Example: 0.775 is halfway, giving 0.5.
            float warmth = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.6f, 0.95f, alignment));
            // Warmth moves toward that value at 1.3 per second.
            directionalWarmth = Mathf.MoveTowards(directionalWarmth, warmth, Time.deltaTime * 1.3f);
            // Guidance fades in or out at 2 per second, and only while a target exists and the
            // wyrm is at the surface.
            guidanceVisibility = Mathf.MoveTowards(guidanceVisibility, HasTarget && wyrm.Depth == DepthState.Surface ? 1f : 0f, Time.deltaTime * 2f);
        }
        /// <summary>
        /// Resetting these three flags hides all transfer visuals and the F prompt until a later
        /// Tick sets them again.
        /// </summary>
        void ClearTransfer() { Transferring = false; gatheringNow = false; CanInteract = false; }
        public void Tick(float dt, bool interact)
        {
            // Every tick starts with the flags cleared, so any early return below leaves nothing
            // transferring.
            ClearTransfer();
            if (NestLevel.Active != null && !NestLevel.Active.Discovered) { HasTarget = false; return; }
            // Outside the nest, gathering opens once the teaching crossing is complete.
            var actorFlow = TeachingChecklist.Active;
            // Outside scenario 3, a missing checklist blocks gathering in play mode but allows it
            // in edit mode.
            if (ScenarioDirector.Active.Index != 3 && !(actorFlow != null ? actorFlow.CrossingComplete : !Application.isPlaying)) return;
            if (wyrm == null || !wyrm.enabled || wyrm.LifeRemaining01 <= 0f || wyrm.TerminalSequenceActive) return;
            // A zero, negative or non-finite step would corrupt the cycle amounts and the sway
            // clock, so the tick is skipped.
            if (dt <= 0f || !float.IsFinite(dt)) return;
            // Progress is saved shortly after it changes rather than every frame.
            if (dirty&&(saveDelay-=dt)<=0f){RunPersistence.Save();dirty=false;}
            interactionTime += dt;
            // Crystal patches animate every tick toward their current share of remaining stock,
            // whichever site is targeted.
            foreach (Site plantSite in sites)
                for (int patch = 0; patch < plantSite.crystalPatches.Count; patch++)
                    plantSite.crystalPatches[patch].Tick(dt, plantSite.cycle.CrystalFraction(patch));
            foreach (Site plantSite in sites)
            {
                foreach (var plant in plantSite.plants)
                {
                    // Sway strength falls linearly from 1 at the head to 0 at 7 m.
                    float falloff = 1f - Mathf.Clamp01(PlanarDistance(plant.Key.position, wyrm.HeadPosition) / 7f);
                    // Fronds sway only while the wyrm is at the surface and the site still has
                    // stock, a hold with room and no return under way.
                    float raw = wyrm.Depth == DepthState.Surface && plantSite.cycle.remaining > 0.001f && plantSite.cycle.carried < 9.999f && !Returning ? falloff : 0f;
                    // The blend moves toward that target at CrystalReach (2.5) per second, so sway
                    // eases in and out instead of snapping.
                    float blend = Mathf.MoveTowards(plantSite.plantMotion[plant.Key], raw, dt * CrystalReach); plantSite.plantMotion[plant.Key] = blend;
                    float phase = plant.Key.position.x * 0.7f + plant.Key.position.z * 1.3f;
                    // The sway adds up to 14° and 11° of wobble at 19 and 23 rad/s. A phase taken
                    // from position keeps neighbouring fronds out of step.
                    plant.Key.localRotation = plant.Value * Quaternion.Euler(Mathf.Sin(interactionTime * 19f + phase) * blend * 14f, 0f, Mathf.Sin(interactionTime * 23f + phase) * blend * 11f);
                }
            }
            // Transferring is cleared again so only a positive move later in this tick can set it.
            growthNotice = Mathf.Max(0f, growthNotice - dt); Transferring = false;
            // Mixed mode takes over from here and the single-family logic below is skipped.
            if (MixedCargo) { TickMixed(dt, interact); return; }
            Site target = null; float bestSource = float.PositiveInfinity;
            // A site already being carried always wins; otherwise the nearest unfinished source. An
            // authored first source forces the first unfinished site.
            bool forcedFirst=LevelOverlay.ActiveMarker("resource-source-0").HasValue;
            foreach (Site site in sites)
            {
                if (site.cycle.Complete) continue;
                // With an authored first source, sites are taken strictly in list order: the first
                // unfinished one is the target, whatever the distances.
                if(forcedFirst){target=site;break;}
                float distance = Vector3.Distance(wyrm.HeadPosition, site.sourcePosition);
                // A site already holding cargo is taken at once, so a partly filled load is never
                // abandoned for a nearer source.
                if (site.cycle.carried > 0f) { target = site; break; }
                if (distance < bestSource) { bestSource = distance; target = site; }
            }
            // Hysteresis while nothing is carried, so the target does not flicker between two sources.
            if (!forcedFirst && target != null && target.cycle.carried <= 0f && selectedSite != null && !selectedSite.cycle.Complete
                && Vector3.Distance(wyrm.HeadPosition, selectedSite.sourcePosition) < bestSource * 1.2f)
                target = selectedSite;
            // Remembered for next frame's hysteresis. Example: with the nearest source at 50 m, a
            // previous pick at 58 m (under 60) is kept.
            selectedSite = target; HasTarget = target != null; CanInteract = false;
            // With every site complete there is no target; the hint shows growth, the nest prompt
            // or the resting message, and the carried fraction drops to 0.
            if (target == null) { Hint = growthNotice > 0f ? "Growth " + CompletedCount + " — your body is growing" : ScenarioDirector.Active.Index == 3 ? "Return to the cave and settle — press F" : "Three deposits — rest to let them grow"; CarriedFraction = 0f; return; }
            // A full single-family load is 10 units; the 9.999 threshold absorbs float drift. An
            // empty hold clears the unload latch.
            bool hasForm = target.cycle.carried > 0f; if (!hasForm) depositActive = false; bool full = target.cycle.carried >= 9.999f;
            // Example: 6 units carried from an exhausted source means returning even though the
            // hold is not full.
            Returning = hasForm && (full || target.cycle.remaining <= 0.001f);
            // Example: StageScale01 of 0.5 gives a 0.8 m footprint.
            float sphere = ImpactFootprintRadius * wyrm.StageScale01;
            // Landscape sources use a normalized elliptical distance, inside when under 1; others
            // use a 12 m circle around the source.
            bool inSource = target.landscape ? HabitatRadius(wyrm.HeadPosition, target.sourcePosition, target.sourceRadii) < 1f : PlanarDistance(wyrm.HeadPosition, target.sourcePosition) < 12f;
            int cluster = -1; Vector3 sourcePoint = target.sourcePosition;
            if (target.cycle.kind == GatheredMaterial.Crystal)
            {
                // A crystal is in reach only when its nearest point touches the wyrm's footprint.
                float bestCrystal=float.PositiveInfinity;
                // A crystal is in reach when its nearest point is within footprint + 2.5 m.
                // Example: scale 1 gives 4.1 m, compared against squared distances as 16.81.
                float contact=sphere+CrystalReach;
                for(int residue=0;residue<target.crystals.Count;residue++)
                {
                    if(target.cycle.crystalStocks[residue]<=.001f)continue;
                    Vector3 point=target.crystals[residue].NearestPoint(wyrm.HeadPosition);
                    float distance=(point-wyrm.HeadPosition).sqrMagnitude;
                    if(distance<bestCrystal)
                    {
                        bestCrystal=distance;sourcePoint=point;
                        // The cluster is tested only against the nearest crystal that still has
                        // stock. The target point follows that crystal even when it is out of
                        // reach.
                        cluster=distance<=contact*contact?residue:-1;
                    }
                }
                inSource=cluster>=0;
            }
            else if(target.cycle.kind==GatheredMaterial.Brine&&target.sourceBasin!=null)inSource=target.sourceBasin.DistanceToRim(wyrm.HeadPosition.x,wyrm.HeadPosition.z)<sphere;
            bool surface = wyrm.Depth == DepthState.Surface;
            // Gathering needs room in the hold, stock at the source and no unloading under way, so
            // an unload cannot be interrupted by a nearby source.
            bool nearGather = inSource && !full && !depositActive && target.cycle.remaining > 0.001f;
            // The first surface contact with an unbroken crystal breaks it; the cycle flag makes
            // that persist, and BuildSite re-breaks it on resume.
            if (nearGather && surface && cluster >= 0 && !target.cycle.crystalShattered[cluster])
            {
                target.cycle.crystalShattered[cluster] = true;
                target.crystalPatches[cluster].Shatter(false);
                // The contact shape is replaced because a broken crystal presents a different
                // shape for later reach tests.
                target.crystals[cluster] = target.crystalPatches[cluster].Contact;
                dirty = true; saveDelay = 2f;
            }
            // Landscape homes use the bed's ellipse with an 8% margin (under 1.08); others use
            // interactionRadius.
            bool nearHome = target.landscape
                ? HabitatRadius(wyrm.HeadPosition, target.bed.transform.position, target.bedRadii) < 1.08f
                : PlanarDistance(wyrm.HeadPosition, target.bed.transform.position) < interactionRadius;
            // For water, home means within 3.5 m of the receiving pool's water edge at its current
            // fill.
            if(target.cycle.kind==GatheredMaterial.Brine&&target.returnedBasin!=null)nearHome=target.returnedBasin.DistanceToWater(wyrm.HeadPosition.x,wyrm.HeadPosition.z,ReturnedWaterFraction(target))<3.5f;
            nearHome&=hasForm; // an empty-handed wyrm is not "beside" the cargo, whatever its position
            // While gathering, the target is the chosen source point (the nearest crystal surface
            // for mineral); while returning, it is the bed.
            TargetPosition = !Returning ? sourcePoint : target.bed.transform.position;
            TargetName = !Returning ? target.cycle.kind + " source" : ScenarioDirector.Active.Index == 3 ? "Nest" : "Garden";
            CanInteract = (nearHome || nearGather) && surface;
            // Progress shows the hold filling toward 10 on the way out and delivery toward 10 on
            // the way home.
            TargetProgress = Returning ? target.cycle.delivered / 10f : target.cycle.carried / 10f;
            bool water = target.cycle.kind == GatheredMaterial.Brine;
            // Water unloads by itself only when the wyrm has slowed below 0.25 of full speed, so
            // the pour starts at the pool edge; other families need no slowdown.
            bool steady = !water || wyrm.Speed01 < 0.25f;
            Hint = !surface ? "Rise near the surface to gather and return material" : nearHome
                ? depositActive ? water ? "Pouring water into the pool" : "Working material into the soil"
                : Returning ? water ? "Settling at the water's edge" : "Working material into the soil"
                : "Press F to empty your load here" : nearGather ? water ? "Drinking — filling gradually" : "Gathering " + target.cycle.kind : Returning ? ScenarioDirector.Active.Index == 3 ? "Carry the material home" : "Bring it to the garden" : hasForm
                ? "Swim through " + target.cycle.kind + " to fill the load — or bring it home"
                : "Swim through " + target.cycle.kind + " to gather";
            if (growthNotice > 0f) Hint = ScenarioDirector.Active.Index == 3 ? "Your home is growing — " + CompletedCount + " / 3" : "Growth " + CompletedCount + " — your body is growing";
            // Unloading latches on F, or by itself once a returning wyrm is beside home and
            // steady; it then continues each frame until the hold is empty.
            if (nearHome && surface && (interact || (Returning && steady))) depositActive = true;
            if (surface && (nearGather || (nearHome && depositActive)))
            {
                // Example: depositing 10 felt at 2.5 per second takes 4 s; gathering it at 1.5 per
                // second takes about 6.7 s.
                float rate = water ? waterPerSecond : nearGather ? gatherPerSecond : depositPerSecond;
                // Mineral draws from the specific crystal in contact; the other families draw from
                // the pooled stock.
                float moved = nearGather
                    ? target.cycle.kind == GatheredMaterial.Crystal ? target.cycle.GatherCrystal(cluster, dt * rate) : target.cycle.Gather(dt * rate)
                    : target.cycle.Deposit(dt * rate);
                Transferring = moved > 0;
                gatheringNow=nearGather;
                // Each unit of felt drawn wears every mat rooted within 7 m by 0.15, capped at 1;
                // RefreshSite fades worn mats.
                if(nearGather&&moved>0&&target.cycle.kind==GatheredMaterial.Felt)for(int rooted=0;rooted<target.fiberRoots.Count;rooted++)
                    if(PlanarDistance(target.fiberRoots[rooted],wyrm.HeadPosition)<7f)
                        target.cycle.fiberWear[rooted]=Mathf.Clamp01(target.cycle.fiberWear[rooted]+moved*.15f);
                transferFrom = nearGather ? sourcePoint : wyrm.HeadPosition;
                transferTo = nearGather ? wyrm.HeadPosition : target.bed.transform.position;
                if (!nearGather && moved > 0 && target.cycle.kind != GatheredMaterial.Brine)
                {
                    // Unloaded felt and mineral land 3 m behind the head, 6 cm above the ash.
                    Vector3 deposit = wyrm.HeadPosition - wyrm.HeadForward * 3f; deposit.y = terrain.SampleAshSurface(deposit.x, deposit.z) + 0.06f;
                    transferTo = deposit;
                    // The two marks sit one footprint plus 1.1 m to each side. Example: at scale 1
                    // that is 2.7 m left and right.
                    Vector3 side = Vector3.Cross(Vector3.up, wyrm.HeadForward).normalized * (ImpactFootprintRadius * wyrm.StageScale01 + 1.1f);
                    for (int i = 0; i < 2; i++)
                    {
                        int direction = i == 0 ? -1 : 1;
                        Vector3 half = deposit + side * direction;
                        if (target.cycle.kind == GatheredMaterial.Felt)
                        {
                            float spread = interactionTime * 31.7f + i * 17.1f;
                            // Felt is flung a further 1.5 to 4 m outward and up to 4 m forward or
                            // back, and the pattern shifts with interactionTime.
                            half += side.normalized * direction * (1.5f + CrystalReach * (.5f + .5f * Mathf.Sin(spread * 2.3f))) + wyrm.HeadForward * (Mathf.Sin(spread) * 4f);
                        }
                        half.y = terrain.SampleAshSurface(half.x, half.z) + 0.06f;
                        // Each mark receives half the moved amount, so the marks together record
                        // the full deposit.
                        target.cycle.MarkDeposit(half, moved * .5f);
                    }
                }
                if (target.cycle.kind == GatheredMaterial.Brine)
                {
                    if (gatheringNow && target.sourceBasin != null)
                    {
                        // A negative disturbance lowers the surface where the wyrm drinks, in
                        // proportion to the amount drawn.
                        target.sourceSurfacePhysics?.Disturb(wyrm.HeadPosition, -moved * .9f, 4f);
                        // The visible draw starts on the simulated surface: the still level for
                        // the current fill plus the local ripple, plus 2.5 cm.
                        transferFrom = new Vector3(wyrm.HeadPosition.x, target.sourceBasin.WaterHeight(SourceWaterFraction(target)) + (target.sourceSurfacePhysics?.Sample(wyrm.HeadPosition) ?? 0f) + .025f, wyrm.HeadPosition.z);
                    }
                    if (!gatheringNow && target.returnedBasin != null)
                        transferTo = new Vector3(target.returnedBasin.Center.x, target.returnedBasin.WaterHeight(ReturnedWaterFraction(target)) + 0.025f, target.returnedBasin.Center.z);
                }
                // Gathering washes dust off at a tenth of the amount moved. Example: a full
                // 10-unit load clears all of it.
                if (moved > 0 && gatheringNow) travelDust = Mathf.Max(0f, travelDust - moved / 10f);
                // Only the first change schedules a save; later changes do not push the 2 s
                // deadline back.
                if (moved > 0 && !dirty) { dirty = true; saveDelay = 2f; }
                // Completion is counted on the tick that finishes the site.
                if (target.cycle.Complete)
                {
                    CompletedCount++;
                    travelDust = 0f;
                    // Only the nest shows a growth message after completion; in the field the
                    // notice stays at zero.
                    growthNotice = ScenarioDirector.Active.Index == 3 ? 4f : 0f;
                    if (Application.isPlaying)
                    {
                        // The growth voice is added on first use and reused afterwards.
                        if (growthVoice == null) { growthVoice = gameObject.AddComponent<AudioSource>(); growthVoice.playOnAwake = false; growthVoice.spatialBlend = 0; growthVoice.volume = .45f; }
                        SoundBank.Play(growthVoice, "wyrm/chuff", 0f, 1f, .85f);
                    }
                }
            }
            // Only the target site is refreshed here; other sites change only through their own
            // ticks or AdvanceClosingGrowth.
            RefreshSite(target);
            CarriedFraction = target.cycle.carried / 10f;
            // The coat restarts from nothing when the carried family changes, so one family's coat
            // never shows as another.
            if (CarryKind != target.cycle.kind) VisibleCoating = 0f;
            CarryKind = target.cycle.kind;
            // Example: coatingBuildSeconds 5 and a full hold take 5 s to coat fully; if the hold
            // drops to 0.3, the coat drops to 0.3 at once.
            VisibleCoating = Mathf.Min(CarriedFraction, Mathf.MoveTowards(VisibleCoating, CarriedFraction, dt / coatingBuildSeconds));
        }
        /// <summary>
        /// Horizontal distance only; height differences are ignored by every reach test that uses
        /// it.
        /// </summary>
        static float PlanarDistance(Vector3 a, Vector3 b) { return new Vector2(a.x - b.x, a.z - b.z).magnitude; }
        /// <summary>Mixed-cargo mode: every in-reach spot fills the shared hold at once (up to the declared
        /// capacity), and a hold unloads when the body is beside its receiver.</summary>
        void TickMixed(float dt, bool interact)
        {
            // The head position and surface state are read once and shared by the unload, gather
            // and targeting passes below.
            Vector3 head = wyrm.HeadPosition; bool surface = wyrm.Depth == DepthState.Surface;
            float total = TotalCarried;
            Site filling = null; int fillingSpot = -1; bool gatherNow = false;
            float moved = 0f;
            bool hasReach = false;
            Site nearest = null; float nearestDistance = float.PositiveInfinity;
            // Finds the nearest bed in unload reach whose site still has cargo and is not yet
            // complete.
            foreach (var site in sites)
            {
                if (site.cycle.carried <= .001f || site.cycle.Complete || !NearReceiver(site, head)) continue;
                float distance = PlanarDistance(head, site.bed.transform.position);
                if (distance < nearestDistance) { nearestDistance = distance; nearest = site; }
            }
            // Unloading starts on the player's request, or on its own once the load is latched for home.
            if (nearest != null && surface)
            {
                // Unloading starts on F or by itself once latched for home, and stays set across
                // frames while a receiver remains in reach at the surface.
                if(interact||homeLatched)depositActive=true;
            }
            // Losing the receiver or diving stops an unload, unlike single mode, where the latch
            // holds until the hold is empty.
            if (nearest == null || !surface) depositActive = false;
            if (depositActive)
            {
                // Only one site unloads per frame: the nearest. Water uses its own slower rate.
                moved = nearest.cycle.Deposit(dt * (nearest.cycle.kind == GatheredMaterial.Brine ? waterPerSecond : depositPerSecond));
                filling = nearest;
                if (moved > 0 && nearest.cycle.kind != GatheredMaterial.Brine)
                {
                    Vector3 mark = head - wyrm.HeadForward * 3f;
                    mark.y = terrain.SampleAshSurface(mark.x, mark.z) + 0.06f;
                    // Each mixed-mode deposit is recorded as one mark, 3 m behind the head, with
                    // the full amount.
                    nearest.cycle.MarkDeposit(mark, moved);
                }
            }
            else
            foreach (var site in sites)
            {
                // This pass runs only when nothing is unloading. Every in-reach spot of every
                // unfinished site fills the shared hold in the same frame.
                if (site.cycle.Complete) continue;
                for (int i = 0; i < site.spots.Count; i++)
                {
                    // A spot with no stock or outside reach is skipped before the reach flag is
                    // set.
                    if (site.cycle.SourceStock(i) <= .001f || !InSpot(site, i, head)) continue;
                    // Reach is noted even when the hold is full or the wyrm is below the surface,
                    // so the hint can report a full hold.
                    hasReach = true;
                    // Room is recomputed per spot from the running total. Example: capacity 20
                    // with 19.5 carried limits the next draw to 0.5.
                    float capacity = mixedCargoCapacity - total;
                    if (!surface || capacity <= .001f) continue;
                    float taken = site.cycle.GatherFrom(i, Mathf.Min(capacity, dt * (site.cycle.kind == GatheredMaterial.Brine ? waterPerSecond : gatherPerSecond)));
                    if (taken <= 0) continue;
                    total += taken; moved += taken;
                    filling = site; fillingSpot = i; gatherNow = true;
                    // Only the main felt spot has rooted mats, so only draws from spot 0 wear
                    // them.
                    if (site.cycle.kind == GatheredMaterial.Felt && i == 0)
                        for (int rooted = 0; rooted < site.fiberRoots.Count; rooted++)
                            if (PlanarDistance(site.fiberRoots[rooted], head) < 7f)
                                site.cycle.fiberWear[rooted] = Mathf.Clamp01(site.cycle.fiberWear[rooted] + taken * .15f);
                }
            }
            // When several spots feed in one frame, filling and fillingSpot name the last one that
            // gave anything.
            Transferring = moved > 0;
            gatheringNow = gatherNow && moved > 0;
            if (filling != null)
            {
                // The main spot draws from the site's source position; placed spots draw from
                // their own centres.
                transferFrom = gatherNow ? fillingSpot == 0 ? filling.sourcePosition : filling.spots[fillingSpot].center : head;
                transferTo = gatherNow ? head : filling.bed.transform.position;
                if (filling.cycle.kind == GatheredMaterial.Brine)
                {
                    // Only the main water spot has a basin to draw the surface down; placed water
                    // spots draw from their centres.
                    if (gatherNow && fillingSpot == 0 && filling.sourceBasin != null)
                    {
                        filling.sourceSurfacePhysics?.Disturb(head, -moved * .9f, 4f);
                        transferFrom = new Vector3(head.x, filling.sourceBasin.WaterHeight(SourceWaterFraction(filling)) + .025f, head.z);
                    }
                    if (!gatherNow && filling.returnedBasin != null)
                        transferTo = new Vector3(filling.returnedBasin.Center.x, filling.returnedBasin.WaterHeight(ReturnedWaterFraction(filling)) + 0.025f, filling.returnedBasin.Center.z);
                }
                if (moved > 0 && gatherNow) travelDust = Mathf.Max(0f, travelDust - moved / 10f);
                if (moved > 0 && !dirty) { dirty = true; saveDelay = 2f; }
                // Completion is checked only after an unload, since gathering cannot complete a
                // site.
                if (!gatherNow && filling.cycle.Complete)
                {
                    CompletedCount++; travelDust = 0f; growthNotice = 4f;
                    if (Application.isPlaying)
                    {
                        if (growthVoice == null) { growthVoice = gameObject.AddComponent<AudioSource>(); growthVoice.playOnAwake = false; growthVoice.spatialBlend = 0; growthVoice.volume = .45f; }
                        SoundBank.Play(growthVoice, "wyrm/chuff", 0f, 1f, .85f);
                    }
                }
            }
            // The next gathering target is the nearest spot with stock left, preferring the current one.
            Site target = null; int spot = -1; float best = float.PositiveInfinity;
            foreach (var site in sites)
            {
                if (site.cycle.Complete || site.cycle.remaining <= .001f) continue;
                for (int i = 0; i < site.spots.Count; i++)
                {
                    if (site.cycle.SourceStock(i) <= .001f) continue;
                    float distance = PlanarDistance(head, site.spots[i].center);
                    // Dividing the current spot's distance by 1.2 keeps it unless another is about
                    // 17% closer. Example: the current spot at 60 m counts as 50 m.
                    if (site == selectedSite && i == selectedSpot) distance /= 1.2f; // no flicker at the boundary
                    if (distance < best) { best = distance; target = site; spot = i; }
                }
            }
            // The chosen gathering target becomes the selection that the next frame's hysteresis
            // keeps.
            selectedSite = target; selectedSpot = spot;
            bool hasCargo = total > .001f;
            // The latch clears only when the hold is empty. It sets when unloading begins, when
            // the hold reaches capacity, or when no spot with stock remains.
            if (!hasCargo) homeLatched = false;
            else if (depositActive || total >= mixedCargoCapacity - .001f || target == null) homeLatched = true;
            // Without the latch, a partly filled hold still counts as gathering, so the target
            // stays the next source.
            Returning = hasCargo && homeLatched;
            Site home = null; float nearestHome = float.PositiveInfinity;
            // Home is the nearest bed of any site holding cargo, whatever its distance, so a
            // far-off load still has a target.
            foreach (var site in sites)
            {
                if (site.cycle.carried <= .001f) continue;
                float distance = PlanarDistance(head, site.bed.transform.position);
                if (distance < nearestHome) { nearestHome = distance; home = site; }
            }
            // A site being filled or emptied this frame wins; after it comes home when returning,
            // otherwise the next source.
            var actionTarget = filling ?? (Returning ? home : target);
            HasTarget = actionTarget != null;
            // With no action target, nothing is left to gather or carry.
            if (actionTarget == null) { CanInteract = false; CarriedFraction = 0f; Hint = growthNotice > 0f ? "Your home is growing" : "Return to the cave and settle — press F"; return; }
            // Placed spots point at their own centre; the main spot points at the site's source
            // position.
            TargetPosition = Returning ? actionTarget.bed.transform.position : actionTarget == target && spot > 0 ? target.spots[spot].center : actionTarget.sourcePosition;
            // Only placed spots can be contested; the main source never is.
            bool contestedClaim = !Returning && actionTarget == target && spot > 0 && target.spots[spot].contested;
            TargetName = Returning ? "Home" : contestedClaim ? target.spots[spot].label : Label(actionTarget.cycle.kind) + " source";
            TargetProgress = Returning ? actionTarget.cycle.delivered / 10f : actionTarget.cycle.carried / 10f;
            // The F prompt appears while gathering or while any receiver is in reach at the
            // surface.
            CanInteract = surface && (gatheringNow || nearest != null);
            Hint = !surface ? "Rise near the surface to gather and return material"
                : depositActive ? actionTarget.cycle.kind == GatheredMaterial.Brine ? "Pouring carried water" : "Shaking " + Label(actionTarget.cycle.kind) + " into the nest"
                : nearest != null ? "Press F to unload at home"
                : gatheringNow ? "Gathering " + Label(actionTarget.cycle.kind) + (total >= mixedCargoCapacity - .001f ? " — full" : "")
                : hasReach && total >= mixedCargoCapacity - .001f ? "Carrying all you can — return home"
                : contestedClaim ? "The Company is working this " + Label(actionTarget.cycle.kind) + " — take it from them"
                : Returning ? "Bring it home"
                : hasCargo ? "Gather " + Label(actionTarget.cycle.kind) + " next, or bring your load home" : "Swim through " + Label(actionTarget.cycle.kind) + " to gather";
            // The growth message overrides every other hint while it lasts.
            if (growthNotice > 0f) Hint = "Your home is growing";
            // Every site is refreshed each frame in mixed mode, since one frame can draw from
            // several sites.
            foreach (var site in sites) RefreshSite(site);
            // The carry readout and the coat follow the action target, so with a mixed hold they
            // show that one family's share.
            CarriedFraction = actionTarget.cycle.carried / 10f;
            if (CarryKind != actionTarget.cycle.kind) VisibleCoating = 0f;
            CarryKind = actionTarget.cycle.kind;
            VisibleCoating = Mathf.Min(CarriedFraction, Mathf.MoveTowards(VisibleCoating, CarriedFraction, dt / coatingBuildSeconds));
        }
        /// <summary>
        /// Each full load taken lowers the source by 1/sourcePoolLoads. Example: with 4 loads,
        /// remaining 10 gives 1 and remaining 0 gives 1 − 10/40 = 0.75.
        /// </summary>
        public float SourceWaterFraction(Site site)=>1f-(10f-site.cycle.remaining)/(10f*sourcePoolLoads);
        /// <summary>
        /// The receiving pool starts at the reserve and rises by the source's lost share, scaled by
        /// source volume over receiving volume (radii product × depth). Example: reserve 0.5, 10
        /// delivered, 4 loads and equal basins give 0.75. The ratio is 1 when either basin is
        /// missing.
        /// </summary>
        public float ReturnedWaterFraction(Site site)=>receivingPoolReserve+site.cycle.delivered/10f/sourcePoolLoads*(site.sourceBasin!=null&&site.returnedBasin!=null?site.sourceBasin.Radii.x*site.sourceBasin.Radii.y*site.sourceBasin.BasinDepth/(site.returnedBasin.Radii.x*site.returnedBasin.Radii.y*site.returnedBasin.BasinDepth):1f);
        void UpdateWater(float dt)
        {
            // Head speed is capped at 12 m/s and is zero on the first frame, so a spawn jump does
            // not make a splash.
            if(wyrm==null||dt<=0f)return;float speed=waterHeadReady?Mathf.Min(12f,PlanarDistance(wyrm.HeadPosition,previousWaterHead)/dt):0f;previousWaterHead=wyrm.HeadPosition;waterHeadReady=true;
            // Only water sites with a simulated source pool are stepped; the receiving surface is
            // updated alongside it.
            foreach(var site in sites)if(site.sourceSurfacePhysics!=null)
            {
                // Volumes are set before each step so the simulated surface settles at the level
                // SourceWaterFraction and ReturnedWaterFraction give.
                site.sourceSurfacePhysics.SetVolume(SourceWaterFraction(site));site.returnedSurfacePhysics?.SetVolume(ReturnedWaterFraction(site));
                foreach(var surface in new[]{site.sourceSurfacePhysics,site.returnedSurfacePhysics})if(surface!=null)
                {
                    // A wyrm moving at the surface stirs both pools, more strongly the faster it
                    // moves. Example: 10 m/s adds 1.2 × dt within 3.5 m.
                    if(wyrm.Depth==DepthState.Surface&&speed>0)surface.Disturb(wyrm.HeadPosition,dt*speed*.12f,3.5f);
                    surface.Step(dt);
                }
            }
        }
        /// <summary>
        /// Makes a water material with a fixed dark base colour and adds it to the owned list;
        /// callers set the fill-dependent properties afterwards.
        /// </summary>
        Material WaterMaterial(Color color)
        {
            var mat=new Material(Shader.Find("Cinder/ResourceWater"));materials.Add(mat);
            mat.SetColor("_BaseColor",new Color(.075f,.13f,.14f));mat.SetFloat("_Cutoff",.01f);mat.SetFloat("_BasinDepth",.65f);
            return mat;
        }
        /// <summary>
        /// Prepares a basin in the ash terrain and builds the water mesh over it. prepared stays
        /// null when the terrain cannot shape basins or rejects every size.
        /// </summary>
        Transform WaterPatch(Transform parent,string name,Vector3 center,float x,float z,Material mat,out ResourceBasin prepared,bool exactSize=false,float depth=.65f)
        {
            prepared=null;float? measuredSurface=null;
            if(terrain is AshTerrainGenerator ashTerrain)
            {
                // Try the full footprint first, then progressively smaller ones the terrain accepts.
                foreach(float candidate in exactSize?new[]{1f}:new[]{1f,.8f,.6f,.5f})
                {Vector2 measured=new Vector2(Mathf.Max(2f,x*candidate),Mathf.Max(2f,z*candidate));
                // Tries the full footprint, then 80%, 60% and 50% of it, each side at least 2 m;
                // the first accepted size is kept along with its measured water level.
                if(ashTerrain.TryPrepareResourceBasin(center,measured,out ResourceBasin basin,depth))
                {x=measured.x;z=measured.y;measuredSurface=basin.WaterY;prepared=basin;break;}}
                // Authored exact sizes may not shrink, so a rejected footprint is an error instead
                // of a smaller pool.
                if(!measuredSurface.HasValue&&exactSize)throw new System.InvalidOperationException("Authored resource basin footprint rejected at "+center);
                if(!measuredSurface.HasValue)
                    Debug.LogWarning("[Resources] Basin rejected at " + center + "; terrain-bound review fallback remains");
            }
            mat.SetFloat("_BasinDepth",depth);
            // The mesh resolution is 64 over a prepared basin and 32 otherwise; the pool surface
            // physics works on this same mesh.
            var mesh=ResourceForms.WetPatch(terrain,center,x,z,measuredSurface,prepared!=null?64:32);meshes.Add(mesh);
            return Form(parent,name,mesh,Vector3.zero,Vector3.one,mat);
        }
        /// <summary>
        /// Builds a mesh holder with no collider, so built scenery never blocks movement.
        /// </summary>
        Transform Form(Transform parent,string name,Mesh mesh,Vector3 position,Vector3 scale,Material material)
        {
            var holder=new GameObject(name);holder.transform.SetParent(parent,false);holder.transform.localPosition=position;holder.transform.localScale=scale;
            holder.AddComponent<MeshFilter>().sharedMesh=mesh;holder.AddComponent<MeshRenderer>().sharedMaterial=material;return holder.transform;
        }
        /// <summary>
        /// Owned URP Lit material with culling off, so thin shapes show from both sides.
        /// </summary>
        Material Material(Color color)
        {
            var mat=new Material(Shader.Find("Universal Render Pipeline/Lit")){color=color};mat.SetFloat("_Cull",0);materials.Add(mat);return mat;
        }
        /// <summary>
        /// Emits falling-water particles along the pour each frame; the system is created lazily on
        /// first use with emission and shape disabled, so only manual Emit calls add particles.
        /// </summary>
        void UpdateFlowSpray(Vector3 mouth,Vector3 landing,Vector3 right)
        {
            float Range(float lo,float hi)=>Mathf.Lerp(lo,hi,(float)flowRandom.NextDouble());
            if(flowSpray==null)
            {
                var holder=new GameObject("Aerated falling water");holder.transform.SetParent(transform,false);
                // The new system is stopped and cleared at once, so it starts empty and only runs
                // once Play is called below.
                flowSpray=holder.AddComponent<ParticleSystem>();flowSpray.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
                flowSpray.useAutoRandomSeed=false;flowSpray.randomSeed=8823;
                var main=flowSpray.main;main.playOnAwake=false;main.loop=true;main.simulationSpace=ParticleSystemSimulationSpace.World;
                main.maxParticles=200;main.gravityModifier=1f;main.startSpeed=0f;
                var emission=flowSpray.emission;emission.enabled=false;
                var shape=flowSpray.shape;shape.enabled=false;
                var fade=flowSpray.colorOverLifetime;fade.enabled=true;
                var gradient=new Gradient();
                gradient.SetKeys(new[]{new GradientColorKey(Color.white,0f),new GradientColorKey(Color.white,1f)},
                    new[]{new GradientAlphaKey(.35f,0f),new GradientAlphaKey(1f,.15f),new GradientAlphaKey(.6f,.8f),new GradientAlphaKey(0f,1f)});
                fade.color=gradient;
                var renderer=flowSpray.GetComponent<ParticleSystemRenderer>();
                renderer.renderMode=ParticleSystemRenderMode.Stretch;renderer.velocityScale=.008f;renderer.lengthScale=1f;renderer.cameraVelocityScale=0f;
                renderer.shadowCastingMode=SR.Off;
                var material=new Material(Shader.Find("Cinder/ResourceSpray"));materials.Add(material);renderer.sharedMaterial=material;
            }
            if(!flowSpray.isPlaying)flowSpray.Play();
            // An accumulator turns 220 particles per second into whole emits, capped at 40 per
            // frame. Example: at 60 fps, 3.67 a frame emits 3 and carries 0.67 forward.
            flowEmission=Mathf.Min(flowEmission+Time.deltaTime*220f,40f);int count=Mathf.FloorToInt(flowEmission);flowEmission-=count;
            for(int emitted=0;emitted<count;emitted++)
            {
                // Each particle starts 55% to 98% of the way along the pour and lives 0.18 to 0.34
                // s.
                float fraction=Range(.55f,.98f),lifetime=Range(.18f,.34f),angle=Range(0f,Mathf.PI*2f),arc=Range(.15f,1.1f);
                // A free ballistic path from the mouth to a point around the landing.
                Vector3 source=Vector3.Lerp(mouth,landing,fraction);source.y=Mathf.Lerp(mouth.y,landing.y,fraction*fraction);
                Vector3 origin=source+right*Range(-.5f,.5f)+Vector3.up*Range(-.2f,.25f);
                Vector3 target=landing+new Vector3(Mathf.Cos(angle),0f,Mathf.Sin(angle))*arc;
                // Velocity solves p(t) = o + v·t + ½·g·t² for p(lifetime) = target, giving v =
                // (target − o)/t − ½·g·t. With gravity modifier 1, each drop lands on its target
                // ring point.
                var particle=new ParticleSystem.EmitParams
                {
                    position=origin,velocity=(target-origin)/lifetime-Physics.gravity*(lifetime*.5f),
                    startLifetime=lifetime,startSize=Range(.12f,.3f),
                    startColor=Color.Lerp(new Color(.55f,.64f,.64f,.45f),new Color(.82f,.88f,.87f,.85f),Range(0f,1f))
                };
                flowSpray.Emit(particle,1);
            }
        }
        /// <summary>
        /// Splash at the landing point: created lazily as a 70° cone emitting 190 particles a
        /// second. It is moved to the landing point each call and restarted if stopped.
        /// </summary>
        void UpdateImpactSpray(Vector3 landing)
        {
            if(impactSpray==null)
            {
                var holder=new GameObject("Water impact spray");holder.transform.SetParent(transform,false);
                impactSpray=holder.AddComponent<ParticleSystem>();impactSpray.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
                impactSpray.useAutoRandomSeed=false;impactSpray.randomSeed=7139;
                var main=impactSpray.main;main.playOnAwake=false;main.loop=true;main.simulationSpace=ParticleSystemSimulationSpace.World;
                main.maxParticles=200;main.startLifetime=new ParticleSystem.MinMaxCurve(.35f,.7f);main.startSpeed=new ParticleSystem.MinMaxCurve(1.2f,3.2f);
                main.gravityModifier=1f;main.startSize=new ParticleSystem.MinMaxCurve(.14f,.34f);
                main.startColor=new ParticleSystem.MinMaxGradient(new Color(.66f,.72f,.71f,.7f),new Color(.88f,.91f,.9f,.92f));
                var emission=impactSpray.emission;emission.rateOverTime=190f;
                var shape=impactSpray.shape;shape.shapeType=ParticleSystemShapeType.Cone;shape.angle=70f;shape.radius=.7f;
                var radial=impactSpray.sizeOverLifetime;radial.enabled=true;
                radial.size=new ParticleSystem.MinMaxCurve(1f,new AnimationCurve(new Keyframe(0,.5f),new Keyframe(.2f,1f),new Keyframe(1,0)));
                var renderer=impactSpray.GetComponent<ParticleSystemRenderer>();
                renderer.renderMode=ParticleSystemRenderMode.Stretch;renderer.velocityScale=.08f;renderer.lengthScale=1.4f;renderer.cameraVelocityScale=0f;
                renderer.shadowCastingMode=SR.Off;
                var material=new Material(Shader.Find("Cinder/ResourceSpray"));materials.Add(material);renderer.sharedMaterial=material;
            }
            impactSpray.transform.position=landing+Vector3.up*.04f;
            // The cone faces along local forward, so turning forward to up makes the splash rise.
            impactSpray.transform.rotation=Quaternion.FromToRotation(Vector3.forward,Vector3.up);
            if(!impactSpray.isPlaying)impactSpray.Play();
        }
        void UpdateGush()
        {
            // The poured water is drawn only while water actually leaves the mouth.
            bool active=MouthWorking&&!gatheringNow&&!GameFlow.RunInputBlocked;
            // gushAge restarts from 0 each time a pour begins and counts up while it continues.
            gushAge=active?gushWasActive?gushAge+Time.deltaTime:0f:0f;gushWasActive=active;
            if(!active)
            {
                flowEmission=0f;
                // After a pour stops, the wet ground fades out over 6 s.
                impactWet=Mathf.Max(0f,impactWet-Time.deltaTime/6f);
                // Blocked input clears what is airborne; an ordinary stop lets the drops land.
                if(flowSpray!=null)
                    if(GameFlow.RunInputBlocked)flowSpray.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
                    else if(flowSpray.isPlaying)flowSpray.Stop(true,ParticleSystemStopBehavior.StopEmitting);
            }
            if(!active&&impactSpray!=null)
                if(GameFlow.RunInputBlocked)impactSpray.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
                else if(impactSpray.isEmitting)impactSpray.Stop(true,ParticleSystemStopBehavior.StopEmitting);
            // The gush mesh and material are built on the first pour and kept for reuse.
            if(gush==null&&active)
            {
                // Dynamic storage is allocated once for all rings.
                gushMesh=new Mesh{name="Heavy water return"};gushMesh.MarkDynamic();meshes.Add(gushMesh);
                var triangles=new List<int>();
                var gush_uv=new Vector2[gushVertices.Length];
                // UVs run around each ring (0 to 1 across 12 sides plus the seam copy) and along
                // the stream from ring 0 to ring 24.
                for(int ring=0;ring<=GushRings;ring++)for(int side=0;side<=GushSides;side++)gush_uv[ring*GushStride+side]=new Vector2(side/(float)GushSides,ring/(float)GushRings);
                gush_uv[GushCap]=Vector2.zero;gush_uv[326]=Vector2.up;
                for(int ring=0;ring<GushRings;ring++)for(int side=0;side<GushSides;side++)
                {
                    // Each quad between rings a and a + 13 becomes two triangles.
                    int a=ring*GushStride+side,b=a+1;
                    triangles.Add(a);triangles.Add(b);triangles.Add(a+GushStride);
                    triangles.Add(b);triangles.Add(b+GushStride);triangles.Add(a+GushStride);
                }
                // Both ends are closed with fans: one from the mouth cap 325 over ring 0, one from
                // the landing cap 326 over the last ring, which starts at 24 × 13 = 312.
                for(int side=0;side<GushSides;side++)
                {triangles.Add(GushCap);triangles.Add(side+1);triangles.Add(side);
                 triangles.Add(326);triangles.Add(312+side);triangles.Add(312+side+1);}
                gushMesh.vertices=gushVertices;gushMesh.uv=gush_uv;gushMesh.SetTriangles(triangles,0);
                var waterMaterial=WaterMaterial(Color.white);waterMaterial.SetFloat("_Pool",0f);waterMaterial.SetFloat("_Cull",(float)CullMode.Back);
                gush=Form(transform,"Heavy water gush",gushMesh,Vector3.zero,Vector3.one,waterMaterial);
            }
            // The gush object is hidden between pours, and nothing is recomputed while it is
            // hidden.
            if(gush==null)return;gush.gameObject.SetActive(active);if(!active)return;
            // Land at most 3 m ahead, or in a receiving pool the path crosses within the gush's reach.
            Vector3 chordToward=transferTo-transferFrom;chordToward.y=0f;Vector3 landingPlanar=transferFrom+Vector3.ClampMagnitude(chordToward,3f);
            // A pour with no horizontal offset aims straight along world forward.
            Vector3 chordDirection=chordToward.sqrMagnitude>1e-3f?chordToward.normalized:Vector3.forward;
            foreach(var reached in sites)if(reached.returnedBasin!=null&&reached.cycle.kind==GatheredMaterial.Brine)
            {
                float filled=ReturnedWaterFraction(reached);
                // The path is probed every 0.25 m from 1.5 m out to GushReach (5 m); the first
                // point inside a receiving pool at its current level becomes the landing.
                for(float lateral=1.5f;lateral<=GushReach;lateral+=.25f)
                {
                    Vector3 sample=transferFrom+chordDirection*lateral;
                    if(!reached.returnedBasin.Submerged(sample.x,sample.z,ResourceBasin.LevelForVolume(filled)))continue;
                    landingPlanar=sample;break;
                }
            }
            // The landing sits 10 cm above the ash, or 5 cm above the water when it falls in a
            // receiving pool.
            Vector3 landing=landingPlanar;landing.y=terrain.SampleAshSurface(landing.x,landing.z)+.1f;
            foreach(var receiving in sites)if(receiving.returnedBasin!=null&&receiving.cycle.kind==GatheredMaterial.Brine&&
               receiving.returnedBasin.Submerged(landing.x,landing.z,ResourceBasin.LevelForVolume(ReturnedWaterFraction(receiving))))
            {
                landing.y=Mathf.Max(landing.y,receiving.returnedBasin.WaterHeight(ReturnedWaterFraction(receiving))+.05f);
                // Ripples and the shader impact begin only after 0.4 s, once the stream has
                // reached the landing.
                if(gushAge>=.4f)receiving.returnedSurfacePhysics?.Disturb(landing,Time.deltaTime*.7f,3f);
                if(gushAge>=.4f)receiving.returnedWater.SetVector("_Impact",new Vector4(landing.x,landing.z,Time.time,1f));
            }
            // Later motes and next frame's gush start from this corrected landing instead of the
            // pool centre Tick aimed at.
            transferTo=landing;
            // Ground wetness rises over 1.5 s of pouring and falls over 6 s after; it feeds the
            // wet-state shader global.
            if(gushAge>=.4f){impactSite=landing;impactWet=Mathf.Min(1f,impactWet+Time.deltaTime/1.5f);}
            if(gushAge>=.4f)UpdateImpactSpray(landing);
            else if(impactSpray!=null&&impactSpray.isEmitting)impactSpray.Stop(true,ParticleSystemStopBehavior.StopEmitting);
            Vector3 chord=landing-transferFrom;chord.y=0f;float length=chord.magnitude;
            Vector3 direction=length>1e-3f?chord/length:Vector3.forward;
            Vector3 right=Vector3.Cross(Vector3.up,direction).normalized;
            UpdateFlowSpray(transferFrom,landing,right);
            // Cubic curve controls: the first lies 22% along the chord at mouth height, the second
            // above the landing by 18% of the length, clamped to 0.3 to 0.7 m. Example: a 3 m pour
            // lifts it 0.54 m.
            Vector3 control1=transferFrom+direction*(length*.22f),control2=landing+Vector3.up*Mathf.Clamp(length*.18f,.3f,.7f);
            for(int ring=0;ring<=GushRings;ring++)
            {
                // Cubic Bezier position at u for ring u × 24.
                float u=ring/(float)GushRings,v=1f-u;Vector3 center=v*v*v*transferFrom+3f*v*v*u*control1+3f*v*u*u*control2+u*u*u*landing;
                // The derivative of that Bezier gives the stream direction at this ring.
                Vector3 velocity=3*v*v*(control1-transferFrom)+6*v*u*(control2-control1)+3*u*u*(landing-control2);
                // The second axis of the cross-section is perpendicular to both the stream
                // direction and the side axis, so each ring stays square to the flow.
                Vector3 tangent=Vector3.Cross(velocity.normalized,right).normalized;Vector3 horizontal=right;
                // The stream grows out of the mouth and thins with the remaining load.
                float grow=Mathf.SmoothStep(0f,1f,(gushAge-.4f*u)/.16f);
                // Ring u appears once gushAge passes 0.4u and reaches full size 0.16 s later, so
                // the front reaches the landing at 0.56 s. flow uses seconds of pour left (carried
                // / rate): full while more than 0.22 s remain. Example: 0.1 s left gives
                // SmoothStep(0.45), about 0.43.
                float flow=Mathf.SmoothStep(0f,1f,CarriedFraction*10f/Mathf.Max(.1f,waterPerSecond)/.22f);
                // The 0.01 floor keeps the rings from collapsing to a point, which would spoil the
                // normals.
                float lowFlow=Mathf.Max(.01f,grow*flow);
                // The radius widens from 0.22 at the mouth to 0.32 at the landing, with a 12%
                // travelling ripple.
                float thickness=Mathf.Lerp(.22f,.32f,Mathf.Sqrt(u))*
                    (1f+.12f*Mathf.Sin(u*11f-Time.time*9f))*lowFlow;
                for(int side=0;side<GushSides;side++)
                {
                    float angle=side*Mathf.PI*2f/GushSides;
                    // Two travelling harmonics of the angle swirl the cross-section.
                    float circulation=.22f*Mathf.Sin(angle*2f+u*9f-Time.time*6f)+.16f*
                        Mathf.Sin(angle*3f-u*17f+Time.time*11f);
                    float taper=.18f*u*u*Mathf.Sin(angle*5f+u*31f-Time.time*19f);
                    // Swirl is damped to 35% near the mouth; a fifth-harmonic flutter grows toward
                    // the landing.
                    float section=1f+Mathf.Lerp(.35f,1f,u)*circulation+taper;
                    // The section widens 35% sideways and flattens 25% along the perpendicular
                    // toward the landing, and is stored in this object's local space.
                    gushVertices[ring*GushStride+side]=base.transform.InverseTransformPoint(center+
                        (horizontal*Mathf.Cos(angle)*(1f+u*.35f)+
                        tangent*Mathf.Sin(angle)*(1f-u*.25f))*thickness*section);
                }
                // The seam copy of side 0 closes the ring for the UV wrap.
                gushVertices[ring*GushStride+GushSides]=gushVertices[ring*GushStride];
            }
            gushVertices[GushCap]=base.transform.InverseTransformPoint(transferFrom);
            gushVertices[326]=base.transform.InverseTransformPoint(landing);
            // Vertices are assigned before recalculating, so the normals match this frame's shape.
            gushMesh.vertices=gushVertices;gushMesh.RecalculateNormals();
            // The seam duplicates share a position; average their normals so the seam does not show.
            gushMesh.GetNormals(gushNormals);
            for(int ring=0;ring<=GushRings;ring++)
            {
                int first=ring*GushStride,second=first+GushSides;
                // Averaging the pair gives both copies one normal, so lighting is continuous
                // across the UV seam.
                Vector3 joined=(gushNormals[first]+gushNormals[second]).normalized;
                gushNormals[first]=joined;gushNormals[second]=joined;
            }
            gushMesh.SetNormals(gushNormals);gushMesh.RecalculateBounds();
        }
        /// <summary>
        /// Water surfaces are simulated only during play; presentation still runs, so visuals keep
        /// following state while paused.
        /// </summary>
        void LateUpdate()
        {
            if(GameFlow.Current==GameFlow.State.Playing)UpdateWater(Time.deltaTime);
            UpdatePresentation();
        }
        void UpdatePresentation()
        {
            // Nothing is drawn until a wyrm is attached.
            if(wyrm==null)return;
            // The 14 motes and their shared material are built on first use; the sphere mesh is
            // kept as the water drop shape.
            if(transferMaterial==null)
            {
                transferMaterial=Material(Color.white);
                for(int i=0;i<14;i++)motes.Add(Shape(base.transform,"Moving resource",PrimitiveType.Sphere,Vector3.zero,Vector3.one*.35f,transferMaterial));
                dropMesh=motes[0].GetComponent<MeshFilter>().sharedMesh;
            }
            // 36 coat patches are built once, each with an empty binding and a load of −1 so the
            // first use binds it.
            if(coatingMaterial==null)
            {
                coatingMaterial=new Material(Shader.Find("Cinder/ResourceCoating"));materials.Add(coatingMaterial);
                // The templates are copied from meshes BuildSite made, so this needs at least one
                // site built first.
                body=wyrm.GetComponent<WyrmBody>();frostTemplate=frostMesh.vertices;fiberTemplate=carryFiberMesh.vertices;
                for(int patch=0;patch<36;patch++)
                {
                    // Each patch owns its own dynamic mesh so several can be rebuilt in one frame.
                    var mesh=new Mesh{name="Surface-bound resource coat"};mesh.MarkDynamic();meshes.Add(mesh);coatingMeshes.Add(mesh);
                    coating.Add(Form(base.transform,"Carried mineral or fiber",mesh,Vector3.zero,Vector3.one,coatingMaterial));
                    coating[patch].GetComponent<Renderer>().shadowCastingMode=SR.Off;
                    coatingVertices.Add(null);coatingNormals.Add(null);coatingBindings.Add(null);coatingBindingLoads.Add(-1f);
                }
            }
            // Felt shows white and mineral a warm grey; _Mineral switches the shader between the
            // two.
            coatingMaterial.color=CarryKind==GatheredMaterial.Felt?Color.white:new Color(.82f,.82f,.78f);
            coatingMaterial.SetFloat("_Mineral",CarryKind==GatheredMaterial.Crystal?1f:0f);
            // The coat meshes are rebuilt only on a switch between felt and mineral; water leaves
            // the previous coat in place, hidden.
            if(coatingKind!=CarryKind&&CarryKind!=GatheredMaterial.Brine)
            {
                bool fiber=CarryKind==GatheredMaterial.Felt;
                coatingMaterial.SetTexture("_CoatingMap",Resources.Load<Texture2D>("ResourceStructures/"+(fiber?"FeltCurves":"MineralFrost")));
                coatingMaterial.SetFloat("_SrcBlend",(float)BlendMode.SrcAlpha);coatingMaterial.SetFloat("_DstBlend",(float)BlendMode.OneMinusSrcAlpha);coatingMaterial.SetFloat("_ZWrite",0f);
                coatingMaterial.renderQueue=3005;
                var mesh=fiber?carryFiberMesh:frostMesh;
                // Both coat families share the triangles of their template mesh; only vertices
                // move per frame.
                var source=CarryKind==GatheredMaterial.Felt?fiberTemplate:frostTemplate;var triangles=mesh.triangles;
                // Every patch gets its own vertex arrays.
                for(int index=0;index<coating.Count;index++)
                {
                    coatingVertices[index]=new Vector3[source.Length];coatingNormals[index]=new Vector3[source.Length];
                    // New binding arrays start at load −1, so every patch binds again after a
                    // family switch.
                    coatingBindings[index]=new WyrmBody.ResourceSurfaceBinding[source.Length];coatingBindingLoads[index]=-1f;
                    coatingMeshes[index].Clear();coatingMeshes[index].vertices=coatingVertices[index];
                    coatingMeshes[index].triangles=triangles;
                    // uv and colors are fresh copies of the template's arrays, so mirroring one
                    // patch does not touch the others.
                    var uv=mesh.uv;var colors=mesh.colors;
                    if(!fiber)
                    {
                        // A deterministic per-patch brightness, and every third patch mirrored.
                        float red=Mathf.Lerp(.65f,1f,Mathf.Repeat(Mathf.Sin(index*12.9898f+3.1f)*437.585f,1f));
                        for(int pixel=0;pixel<uv.Length;pixel++)
                        {
                            if(index%3==1)uv[pixel].x=1-uv[pixel].x;
                            // Example: index 1 is mirrored in U, as are indices 4, 7 and so on.
                            colors[pixel]*=new Color(red,red,red,1f);
                        }
                    }
                    coatingMeshes[index].uv=uv;coatingMeshes[index].colors=colors;
                }
                coatingKind=CarryKind;
            }
            // The coat is bound to the body's surface and carried into this object's local space.
            var worldToLocal=transform.worldToLocalMatrix;
            // Carries body-local surface points into this object's local space, where the coat
            // meshes live.
            var sourceToWorld=body!=null?worldToLocal*body.transform.localToWorldMatrix:Matrix4x4.identity;
            var sourceBasis=body!=null?body.transform.rotation:Quaternion.identity;
            // Rotates body-space surface normals into this object's frame, for lighting.
            var inverseNormals=Matrix4x4.Rotate(Quaternion.Inverse(transform.rotation)*sourceBasis);
            // The offset direction for pushing vertices off the surface, in this object's frame.
            var outputNormals=worldToLocal*Matrix4x4.Rotate(sourceBasis);
            for(int index=0;index<coating.Count;index++)
            {
                // ceil(VisibleCoating × 36) patches show. Example: 0.49 gives 17.64, so 18
                // patches, and the 18th is scaled by SmoothStep(0.08, 1, 0.64).
                bool active=CarryKind!=GatheredMaterial.Brine&&index<Mathf.CeilToInt(VisibleCoating*coating.Count)&&body!=null;
                coating[index].gameObject.SetActive(active);
                if(active)
                {
                    var source=CarryKind==GatheredMaterial.Felt?fiberTemplate:frostTemplate;
                    // Patches grow from 15% to full size as the coat builds.
                    float fraction=Mathf.Lerp(.15f,1f,VisibleCoating);
                    float dimension=(CarryKind==GatheredMaterial.Felt?1.1f:1.45f)*fraction;
                    bool crystal=CarryKind==GatheredMaterial.Crystal;
                    // A per-patch pseudo-random value from a sine hash, fixed for each index,
                    // varies crystal size and placement.
                    float detail=Mathf.Repeat(Mathf.Sin(index*7.13f+1.7f)*319.71f,1f);
                    if(crystal)dimension*=Mathf.Lerp(.72f,1.2f,detail);
                    float amplitude=crystal?(detail-.5f)*.9f:0f;
                    float off=crystal?Mathf.Sin(index*4.17f)*.8f:0f;
                    // Mineral patches step 2.5 along the first surface coordinate every three
                    // patches, with ±1.5 side offsets and up to ±0.45 and ±0.8 of jitter.
                    float rootAngle=5f+index/3*CrystalReach+amplitude;
                    float rootOffset=(index%3-1)*1.5f+off;
                    if(!crystal)
                    {
                        // Felt: three marks per row along the trunk.
                        int side=index/3,orientation=index%3;
                        // Felt rows step 3.1 along the trunk; the middle mark of each row shifts
                        // half a step (1.55) and sits at side offset 0.
                        rootAngle=5f+side*3.1f+(orientation==2?1.55f:0f);
                        rootOffset=orientation switch{0=>-1.5f,1=>1.5f,_=>0f};
                        // Felt marks grow from 0.85 to 1.6 with the coat, ignoring the 15% to 100%
                        // growth above.
                        dimension=Mathf.Lerp(.85f,ImpactFootprintRadius,Mathf.SmoothStep(0f,1f,VisibleCoating));
                    }
                    // The last visible mark fades in with its fractional share of the load.
                    dimension*=Mathf.SmoothStep(.08f,1f,Mathf.Clamp01(VisibleCoating*coating.Count-index));
                    // Patches turn by the golden angle in radians, so neighbouring patches never
                    // share an orientation.
                    float angle=index*2.39996f;
                    float cos=Mathf.Cos(angle),sin=Mathf.Sin(angle);
                    // A patch is rebound only when its load differs from the load it was last
                    // bound at; otherwise the stored bindings are reused and only resampled.
                    bool bind=coatingBindingLoads[index]!=VisibleCoating;
                    for(int vertex=0;vertex<source.Length;vertex++)
                    {
                        Vector3 unit=source[vertex];
                        // Only planar yaw is applied to the patch.
                        Vector3 local=new Vector3(unit.x*cos-unit.z*sin,unit.y,unit.x*sin+unit.z*cos);
                        // Rebinding is expensive; it happens only when the carried load changes.
                        if(bind)coatingBindings[index][vertex]=WyrmBody.BindResourceSurface(rootAngle+local.z*dimension,
                            rootOffset+local.x*dimension);
                        // Each vertex is resampled from its binding every frame, so the coat
                        // follows the moving body.
                        body.TryGetResourceSurfaceLocal(coatingBindings[index][vertex],
                            out Vector3 refreshed,out Vector3 fit);
                        // Vertices are lifted along the surface normal by 5.5 cm plus 18 cm per
                        // unit of template height, scaled with the body's stage.
                        coatingVertices[index][vertex]=sourceToWorld.MultiplyPoint3x4(refreshed)+
                            outputNormals.MultiplyVector(fit*((.055f+unit.y*.18f)*wyrm.StageScale01));
                        coatingNormals[index][vertex]=inverseNormals.MultiplyVector(fit);
                    }
                    // Bounds are recomputed each frame because the mesh follows the body.
                    coatingMeshes[index].vertices=coatingVertices[index];
                    coatingMeshes[index].normals=coatingNormals[index];
                    coatingMeshes[index].RecalculateBounds();
                    // The load bound at is stored so the next frame can skip rebinding while the
                    // load holds.
                    coatingBindingLoads[index]=VisibleCoating;
                }
            }
            // Water moves through the mouth.
            if (MouthWorking && body != null && body.TryGetMouthCenter(out Vector3 mouth))
            {
                // Water's end at the body is the mouth: the destination while drinking, the origin
                // while pouring.
                if (gatheringNow) transferTo = mouth; else transferFrom = mouth;
            }
            // Felt and mineral move through the body's surface behind the head.
            if (Transferring && CarryKind != GatheredMaterial.Brine && body != null
                && body.TryGetResourceSurface(6f, 1.25f, out Vector3 tailSurface, out Vector3 tailUp))
            {
                // Felt and mineral join the body 10 cm off the surface point sampled by
                // TryGetResourceSurface(6, 1.25), scaled with the stage.
                Vector3 surfacePoint = tailSurface + tailUp * .1f * wyrm.StageScale01;
                if (gatheringNow) transferTo = surfacePoint; else transferFrom = surfacePoint;
            }
            // Motes take the family's colour, and water motes are glossy.
            transferMaterial.color = CarryKind == GatheredMaterial.Felt ? new Color(.57f, .55f, .42f) : CarryKind == GatheredMaterial.Crystal ? new Color(.72f, .74f, .69f) : Tint(CarryKind);
            transferMaterial.SetFloat("_Smoothness", CarryKind == GatheredMaterial.Brine ? .92f : .24f);
            UpdateGush();
            for (int i = 0; i < motes.Count; i++)
            {
                // Felt shows only 8 of the 14 motes, and their phases are spread over 8.
                int active = CarryKind == GatheredMaterial.Felt ? 8 : motes.Count;
                // Water motes show only while drinking; the poured stream is drawn by the gush
                // instead.
                motes[i].gameObject.SetActive(i < active && Transferring && !GameFlow.RunInputBlocked && (CarryKind != GatheredMaterial.Brine || gatheringNow));
                motes[i].GetComponent<MeshFilter>().sharedMesh = CarryKind == GatheredMaterial.Crystal ? transferMineralMesh : CarryKind == GatheredMaterial.Felt ? transferFiberMesh : dropMesh;
                motes[i].GetComponent<Renderer>().shadowCastingMode = CarryKind == GatheredMaterial.Crystal ? SR.Off : SR.On;
                // Each mote runs a looping path about every 0.91 s, staggered by i/active so the
                // stream is even.
                float life = Mathf.Repeat(Time.time * 1.1f + (float)i / active, 1f);
                // Motes fan out 0.3 m for water, 1.2 m for felt and 2 m for mineral, on the source
                // side when gathering and the landing side when unloading.
                Vector3 lateral = new Vector3(Mathf.Sin(i * 7.3f), 0f, Mathf.Cos(i * 4.1f)) * (CarryKind == GatheredMaterial.Brine ? .3f : CarryKind == GatheredMaterial.Felt ? 1.2f : 2f);
                Vector3 from = transferFrom + (gatheringNow ? lateral : Vector3.zero), to = transferTo + (gatheringNow ? Vector3.zero : lateral);
                if (!gatheringNow && CarryKind != GatheredMaterial.Brine)
                {
                    // Deposited pieces land beside the body, clear of its footprint.
                    to = transferTo + Vector3.Cross(Vector3.up, wyrm.HeadForward).normalized * (i % 2 == 0 ? -1f : 1f) *
                        (ImpactFootprintRadius * wyrm.StageScale01 + 1.1f) + lateral * .2f;
                    if (CarryKind == GatheredMaterial.Felt)
                    {
                        // Felt motes scatter a further 1.5 to 4 m out and ±4 m along the heading,
                        // matching the felt deposit marks.
                        to += Vector3.Cross(Vector3.up, wyrm.HeadForward).normalized * (i % 2 == 0 ? -1f : 1f) * (1.5f + CrystalReach * (.5f + .5f * Mathf.Sin(i * 7.7f))) + wyrm.HeadForward * Mathf.Sin(i * 3.7f) * 4f;
                    }
                    to.y = terrain.SampleAshSurface(to.x, to.z) + 0.1f;
                }
                // A half-sine arc lifts each mote up to 0.35 m when gathering and 0.12 m when
                // unloading.
                motes[i].position = Vector3.Lerp(from, to, life) + Vector3.up * (Mathf.Sin(life * Mathf.PI) * (gatheringNow ? .35f : .12f));
                // While pouring, the pieces become small drops splashing out of the landing point.
                if(MouthWorking&&!gatheringNow)
                {
                    // Golden-angle spacing spreads the drops evenly around the landing.
                    float angle=i*2.39996f;
                    // Example: miniature runs 0 to 0.5, so drops travel up to 1.5 m out and peak
                    // 0.31 m high at miniature 0.25.
                    float miniature=Mathf.Repeat(Time.time*1.8f+i*.19f,1f)*.5f;
                    motes[i].position=transferTo+new Vector3(Mathf.Cos(angle)*miniature*3f,
                        Mathf.Max(0f,2.45f*miniature-4.9f*miniature*miniature),Mathf.Sin(angle)*miniature*3f);
                }
                motes[i].rotation = Quaternion.Euler(i * 71 + Time.time * 60f, i * 37, 0f);
                // Water motes are 0.25 while drinking; felt 0.1; mineral 0.35 to 0.45 by index.
                motes[i].localScale = Vector3.one * (CarryKind == GatheredMaterial.Brine ? !gatheringNow ? .15f : .25f : CarryKind == GatheredMaterial.Felt ? .1f : .35f + i % 5 * .025f);
                if (MouthWorking && !gatheringNow)
                {   // Slightly elongated along the flight direction so the arc reads as drops.
                    float angle=i*2.39996f;float life2=Mathf.Repeat(Time.time*1.8f+i*.19f,1f);float miniature=life2*.5f;
                    Vector3 velocity=new Vector3(Mathf.Cos(angle)*3f,2.45f-9.8f*miniature,Mathf.Sin(angle)*3f);
                    motes[i].rotation=Quaternion.FromToRotation(Vector3.up,velocity.normalized);
                    // Drops shrink to 35% over their life.
                    motes[i].localScale=new Vector3(.055f,.16f,.055f)*Mathf.Lerp(1f,.35f,life2);
                }
            }
        }
        /// <summary>Places a reviewed crystal structure.</summary>
        Transform CrystalStructure(Transform parent,int variant,Vector3 offset,float scale,float yaw)
        {return ReviewedCrystalStructure.Build(parent,variant,offset,scale,yaw,terrain,meshes,
            crystalSurfaceMaterials,Material);}
        /// <summary>
        /// Needs a child named "Mineral"; its height scales with amount, and it hides at or below
        /// 0.001 so an empty crystal shows nothing.
        /// </summary>
        static void CrystalAmount(Transform root,float amount)
        {
            var mineral=root.Find("Mineral");
            if(mineral==null)throw new InvalidOperationException("Crystal structure has no separate mineral geometry");
            mineral.gameObject.SetActive(amount>.001f);mineral.localScale=new Vector3(1,Mathf.Max(.001f,amount),1);
        }
        /// <summary>A belt of grounded stones around a basin rim, combined into one mesh.</summary>
        Mesh shoreStoneMesh;
        /// <summary>
        /// Builds all the rim stones as one mesh with one shared material, created once and cached
        /// under "stone"; nothing is built without a prepared basin.
        /// </summary>
        void ShoreStones(Transform parent,ResourceBasin basin,int count,int seed)
        {
            if(basin==null)return;
            if(shoreStoneMesh==null){shoreStoneMesh=ResourceForms.ShoreStone();meshes.Add(shoreStoneMesh);}
            if(!shoreMaterials.TryGetValue("stone",out Material stone)){stone=Material(new Color(.16f,.17f,.15f));stone.SetFloat("_Smoothness",.3f);shoreMaterials.Add("stone",stone);}
            // The seeded random makes the same seed give the same stones on every build.
            var r=new System.Random(seed);float Range(float lo,float hi)=>Mathf.Lerp(lo,hi,(float)r.NextDouble());
            // One combined mesh with one shared material; every vertex is grounded on the terrain.
            var baseline=shoreStoneMesh.vertices;var faces=shoreStoneMesh.triangles;
            var stones=new List<Vector3>();var indices=new List<int>();
            for(int i=0;i<count;i++)
            {
                // Beyond 40 stones the angles follow the golden angle all round the rim; with
                // fewer, they gather in three jittered bands at 0.3, 2.45 and 4.6 rad.
                float a=count>40?i*2.399963f:i%3*2.15f+.3f+Range(-.4f,.4f);
                // Stones sit on a slightly wavy rim, 93% to 113% of the basin radii.
                float outward=(1f+.045f*Mathf.Sin(a*7f)+.025f*Mathf.Sin(a*13f))*Range(.93f,1.13f);
                Vector3 p=basin.Center+new Vector3(Mathf.Cos(a)*basin.Radii.x*outward,0f,
                    Mathf.Sin(a)*basin.Radii.y*outward);
                float width=Range(.2f,.65f),height=Range(.18f,.38f);
                var size=new Vector3(width,height,width*Range(.65f,1.25f));
                var rotation=Quaternion.Euler(0f,Range(0f,360f),0f);
                // Own vertex block per stone; triangle indices continue across blocks.
                int baseIndex=stones.Count;
                foreach(var corner in baseline)
                {
                    var offsetV=rotation*Vector3.Scale(corner,size);
                    var world=p+offsetV;
                    // Every vertex is placed on the ash at its own spot, so stones follow a
                    // sloping rim, lifted by 5% of their height.
                    world.y=terrain.SampleAshSurface(world.x,world.z)+offsetV.y+height*.05f;
                    stones.Add(parent.InverseTransformPoint(world));
                }
                // Indices are offset by the stone's first vertex so blocks never share vertices.
                foreach(int index in faces)indices.Add(baseIndex+index);
            }
            var mesh=new Mesh{name="Grounded shoreline stone clusters"};
            // The mesh is recorded for disposal before it is used.
            mesh.SetVertices(stones);mesh.SetTriangles(indices,0);mesh.RecalculateNormals();mesh.RecalculateBounds();meshes.Add(mesh);
            Form(parent,"Shoreline stones",mesh,Vector3.zero,Vector3.one,stone);
        }
        /// <summary>
        /// Places shore plant instances around a rim, taking the prefabs from Resources; a missing
        /// prefab is an error.
        /// </summary>
        void ShorePlants(Transform parent,Vector2 radii,int count,int seed)
        {
            var random=new System.Random(seed);float Range(float lo,float hi)=>Mathf.Lerp(lo,hi,(float)random.NextDouble());
            // The reviewed shore plants, alternating around the rim.
            string[] taxa={"Sedge","Rush","Rosette"};
            for(int i=0;i<count;i++)
            {
                int band=i%3;
                // The family cycles per band and round. Example: i 0, 1, 2 give Sedge, Rush,
                // Rosette; i 3, 4, 5 give Rush, Rosette, Sedge.
                string taxon=taxa[(i/3+band)%3];
                var prefab=Resources.Load<GameObject>("ResourceStructures/Shore"+taxon);
                if(prefab==null)throw new InvalidOperationException("Missing reviewed shore plant: "+taxon);
                var plant=UnityEngine.Object.Instantiate(prefab,parent).transform;plant.name="Marsh reeds "+taxon;
                // As with the stones, more than 40 plants spread all round by the golden angle;
                // fewer gather in three bands.
                float angle = count > 40 ? i * 2.399963f : band * 2.15f + .3f + Range(-.32f, .32f);
                float outward=Range(.94f,1.13f);
                // Every fourth plant is moved 0.58 rad round and 16% inward to break up the ring.
                if(i%4==0){angle+=.58f;outward-=.16f;}
                plant.localPosition=new Vector3(Mathf.Cos(angle)*radii.x*outward,0f,Mathf.Sin(angle)*radii.y*outward);
                plant.localRotation=Quaternion.Euler(0f,Range(0f,360f),0f);
                // Large plantings scale the plants up 1.7 times.
                float sizeX=Range(1.2f,2f)*(count>40?1.7f:1f),sizeY=Range(1.1f,2.2f)*(count>40?1.7f:1f);
                plant.localScale=new Vector3(sizeX,sizeY,sizeX);
                // Plants are sunk 1.5 cm into the ash so no gap shows under their bases.
                var position=plant.position;position.y=terrain.SampleAshSurface(position.x,position.z)-.015f;plant.position=position;
                // Leaf and seed material slots share one material each.
                foreach(var renderer in plant.GetComponentsInChildren<MeshRenderer>())
                {
                    var materials=renderer.sharedMaterials;
                    for(int slot=0;slot<materials.Length;slot++)
                    {
                        // Slots are sorted by name: any containing "seed" share one seed material,
                        // all others one leaf material.
                        bool isSeed=materials[slot]!=null&&materials[slot].name.ToLowerInvariant().Contains("seed");
                        string key=isSeed?"seed":"leaf";
                        if(!shoreMaterials.TryGetValue(key,out Material cached))
                        {
                            cached=Material(isSeed?new Color(.23f,.15f,.075f):new Color(.25f,.34f,.14f));
                            cached.SetFloat("_Smoothness",.18f);shoreMaterials.Add(key,cached);
                        }
                        materials[slot]=cached;
                    }
                    renderer.sharedMaterials=materials;
                }
            }
        }
        /// <summary>Ground-following fibre strands around each grown plant of the felt deposition; each
        /// plant gets eight strands, the first reaching to its nearest neighbour when that is close.</summary>
        void RootedFelt(Site site)
        {
            // Strands are grown from the result's children present at this moment, so RootedFelt
            // runs after the fronds and buds are placed.
            var plantedRoots=new System.Collections.Generic.List<Vector3>();
            foreach(Transform root in site.result) plantedRoots.Add(root.position);
            var material = new Material(Shader.Find("Cinder/ResourceCoating")); materials.Add(material);
            material.color = new Color(.38f, .36f, .24f);
            // Fixed seed: the strand layout is the same on every build.
            var random=new System.Random(5719);float Range(float lo,float hi)=>Mathf.Lerp(lo,hi,(float)random.NextDouble());
            // Each root gets its own strand mesh, one more entry in rootedFibers.
            for(int p=0;p<plantedRoots.Count;p++)
            {
                var root=plantedRoots[p];
                // Finds the nearest other root; with a single root the strand falls back to a
                // random target.
                Vector3 neighbour=root;float best=float.PositiveInfinity;
                for(int other=0;other<plantedRoots.Count;other++)
                    if(other!=p){float sqr=(plantedRoots[other]-root).sqrMagnitude;if(sqr<best){best=sqr;neighbour=plantedRoots[other];}}
                var points=new List<Vector3>();var faces=new List<int>();var colors=new List<Color>();
                for(int radial=0;radial<8;radial++)
                {
                    float angle=Range(0f,Mathf.PI*2f);float radius=Range(.4f,1.05f);
                    // The first strand bridges to the neighbour when it is within 3 m (squared
                    // distance under 9).
                    Vector3 midpoint=radial==0&&best<9f?neighbour:root+new Vector3(Mathf.Cos(angle),0f,Mathf.Sin(angle))*radius;
                    var toward=midpoint-root;toward.y=0f;var side=Vector3.Cross(toward.normalized,Vector3.up);
                    // Each strand is a single curled filament that tapers at both ends.
                    float fold=Range(-.24f,.24f);float phase=Range(0f,6.28f);
                    // Each strand is 0.9 to 2.4 cm wide with a brightness of 0.7 to 1.15.
                    float width=Range(.009f,.024f);float brightness=Range(.7f,1.15f);
                    // 17 cross-sections of 2 edge vertices each, sampled at t = 0 to 1 along the
                    // strand.
                    for(int section=0;section<=16;section++)
                    {
                        float t=section/16f;
                        // The strand bows sideways with a sine envelope, which is zero at both
                        // ends so the ends stay on their points.
                        Vector3 center=Vector3.Lerp(root,midpoint,t)+side*(Mathf.Sin(t*Mathf.PI)*(fold+.065f*Mathf.Sin(t*9f+phase)));
                        // Width tapers to 20% at the ends.
                        float thickness=width*(.2f+.8f*Mathf.Sin(t*Mathf.PI));
                        int first=points.Count;
                        for(int edge=-1;edge<=1;edge+=2)
                        {
                            Vector3 bound=center+side*(edge*thickness);
                            // Each edge vertex lies 2.5 cm above the ash at its own position.
                            bound.y=terrain.SampleAshSurface(bound.x,bound.z)+.025f;
                            points.Add(site.result.InverseTransformPoint(bound));
                            colors.Add(new Color(brightness,brightness,brightness,1f));
                        }
                        if(section>0)
                        {
                            // Each new section closes a quad with the previous one.
                            faces.Add(first-2);faces.Add(first-1);faces.Add(first);
                            faces.Add(first-1);faces.Add(first+1);faces.Add(first);
                        }
                    }
                }
                var mesh = new Mesh{name="Ground-following frond root fibers"};mesh.SetVertices(points);mesh.SetTriangles(faces,0);mesh.SetColors(colors);mesh.RecalculateNormals();mesh.RecalculateBounds();meshes.Add(mesh);
                var fibres = Form(site.result, "Rooted felt fibers", mesh, Vector3.zero, Vector3.one, material);
                fibres.GetComponent<MeshRenderer>().shadowCastingMode = SR.Off;
                site.rootedFibers.Add(fibres);
            }
        }
        /// <summary>The nest's felt deposition: a grid of terrain-conforming felt lining patches, revealed
        /// as material is delivered.</summary>
        void BuildNestLining(Site site)
        {
            // Shared alpha-blended felt material, drawn without depth write in the transparent
            // range.
            var material = new Material(Shader.Find("Cinder/ResourceCoating")); materials.Add(material);
            material.SetTexture("_CoatingMap",Resources.Load<Texture2D>("ResourceStructures/FeltWeb"));
            material.color = new Color(.62f, .6f, .49f); material.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha); material.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha); material.SetFloat("_ZWrite", 0); material.renderQueue = 3005;
            // GushRings (24) patches in rows of six give a 6 × 4 grid.
            for (int i = 0; i < GushRings; i++)
            {
                var source = ResourceForms.CoatingSurface(false); meshes.Add(source);
                var points = source.vertices;
                // Patches are 4 m apart, centred: x offsets run −10 to 10 m and z offsets −6 to 6
                // m.
                var offset = new Vector3((i % 6 - 2.5f) * 4f, 0, (i / 6 - 1.5f) * 4f); // six per row
                for (int p = 0; p < points.Length; p++)
                {
                    var point = points[p] * 1.8f + offset;
                    // Heights are sampled at world positions and stored relative to the result, 6
                    // cm above the ash.
                    point.y = terrain.SampleAshSurface(site.result.position.x + point.x, site.result.position.z + point.z) - site.result.position.y + .06f;
                    points[p] = point;
                }
                source.vertices = points; source.RecalculateNormals(); source.RecalculateBounds();
                var plane = Form(site.result, "Nest felt lining", source, Vector3.zero, Vector3.one, material);
                site.rootedFibers.Add(plane);
            }
        }
        /// <summary>
        /// 12 sides with a stride of 13 (12 plus the seam copy) and 24 rings; the cap index 325 is
        /// 25 × 13. These counts are reused elsewhere as plain counts.
        /// </summary>
        const int GushSides=12,GushStride=13,GushCap=325,GushRings=24;
        /// <summary>
        /// Farthest reach along the pour at which a receiving pool is searched for a landing.
        /// </summary>
        public const float GushReach = 5f;
        /// <summary>A golden-angle spiral point inside an elliptical habitat.</summary>
        static Vector3 HabitatPoint(int i, int count, Vector2 radii)
        {
            // Golden angle in radians.
            float angle = i * 2.399963f;
            // A square-root radius spreads points evenly over the area, with a small wobble around
            // 86% of the radii.
            float outward = Mathf.Sqrt((i + .5f) / count) * (.86f + .08f * Mathf.Sin(i * 4.7f));
            return new Vector3(Mathf.Cos(angle) * outward * radii.x, 0, Mathf.Sin(angle) * outward * radii.y);
        }
        /// <summary>
        /// Scatters points inside 91% of an ellipse, each kept apart from earlier ones; a fixed
        /// seed repeats the layout.
        /// </summary>
        static Vector3[] SourcePoints(int count, Vector2 radii, int seed)
        {
            var random=new System.Random(seed);var points=new Vector3[count];
            // Example: radii 8, 8 and 15 points give sqrt(64/15) × 0.65 ≈ 1.34 m between points.
            float minimumSpacing=Mathf.Sqrt(radii.x*radii.y/count)*.65f;
            for(int i=0;i<count;i++)
            {
                Vector3 candidate=Vector3.zero;
                // Separated points, retried a bounded number of times.
                for(int attempt=0;attempt<80;attempt++)
                {
                    // The square root of a uniform random gives points uniform over the disc.
                    float angle=(float)random.NextDouble()*Mathf.PI*2,outward=Mathf.Sqrt((float)random.NextDouble())*.91f;
                    candidate=new Vector3(Mathf.Cos(angle)*outward*radii.x,0,Mathf.Sin(angle)*outward*radii.y);
                    bool clear=true;
                    for(int prior=0;prior<i;prior++)if((candidate-points[prior]).sqrMagnitude<minimumSpacing*minimumSpacing){clear=false;break;}
                    if(clear)break;
                }
                // After 80 failed tries the last candidate is kept even if it is close to another
                // point.
                points[i]=candidate;
            }
            return points;
        }
        /// <summary>
        /// Distance scaled by the radii: 1 on the ellipse, below 1 inside.
        /// </summary>
        static float HabitatRadius(Vector3 point,Vector3 center,Vector2 radii)
        {return new Vector2((point.x-center.x)/radii.x,(point.z-center.z)/radii.y).magnitude;}
        /// <summary>
        /// Rebuilds the site's spots and splits its 10-unit stock among them by weight.
        /// </summary>
        void BuildSpots(Site site)
        {
            site.spots.Clear();
            // The main spot defaults to a 12 m circle when the site has no footprint of its own.
            site.spots.Add(new SourceSpot{center=site.sourcePosition,
                radii=site.sourceRadii.x>0?site.sourceRadii:new Vector2(12f,12f),
                label=Label(site.cycle.kind)+" source"});
            float spent=0;
            // Placed spots exist only in mixed mode, one per queued spec of this site's family.
            if(MixedCargo)foreach(var spec in pendingSources)
            {
                if(spec.kind!=site.cycle.kind)continue;
                Vector3 center=new Vector3(spec.xz.x,terrain.SampleAshSurface(spec.xz.x,spec.xz.y),spec.xz.y);
                var spot=new SourceSpot{center=center,radii=spec.radii,
                    label=spec.label,contested=spec.contested,weight=Mathf.Clamp01(spec.weight)};
                site.spots.Add(spot);spent+=spot.weight;
                // A placed mineral spot shows its own cluster of crystals, shrinking as its stock drains.
                var marks=new GameObject(spec.label).transform;
                marks.SetParent(base.transform,false);
                if(spec.kind==GatheredMaterial.Crystal)
                {
                    // One crystal per 2.2 m of x radius, clamped to 4 to 9. Example: radius 13
                    // gives 6.
                    int count=Mathf.Clamp(Mathf.RoundToInt(spec.radii.x/2.2f),4,9);
                    for(int i=0;i<count;i++)
                    {
                        // Crystals spread over the inner 75% of the spot by the golden spiral.
                        Vector3 mark=spot.center+HabitatPoint(i,count,spec.radii*.75f);
                        // Height is left at 0 here; CrystalStructure receives this as a local
                        // offset.
                        mark.y=0f;
                        var crystal=CrystalStructure(marks,(i*7+spot.label.Length)%3,mark,ImpactFootprintRadius+i%3*.45f,i*71+spec.xz.x);
                        spot.visuals.Add(crystal,crystal.localScale);
                    }
                }
            }
            // The main spot keeps what placed spots leave, and never less than 0. Example: two
            // placed spots of 0.3 leave the main 0.4.
            site.spots[0].weight=Mathf.Max(0f,1f-spent);
            var weights=new float[site.spots.Count];
            for(int i=0;i<weights.Length;i++)weights[i]=site.spots[i].weight;
            // The cycle splits its stock by these weights; SourceStock(i) then reports each spot.
            site.cycle.PrepareSources(weights);
        }
        /// <summary>
        /// Tests mixed-mode reach for one spot, with the body's footprint added to the spot's
        /// radii.
        /// </summary>
        bool InSpot(Site site,int index,Vector3 head)
        {
            float sphere=ImpactFootprintRadius*wyrm.StageScale01;
            // The main water spot uses its basin rim instead of an ellipse.
            if(index==0&&site.cycle.kind==GatheredMaterial.Brine&&site.sourceBasin!=null)
                return site.sourceBasin.DistanceToRim(head.x,head.z)<sphere;
            var spot=site.spots[index];
            return HabitatRadius(head,spot.center,spot.radii+Vector2.one*sphere)<1f;
        }
        /// <summary>
        /// Tests whether a site's home is in reach for unloading.
        /// </summary>
        bool NearReceiver(Site site,Vector3 head)
        {
            if(MixedCargo)
                return PlanarDistance(head,site.bed.transform.position)<mixedUnloadReach;
            if(site.cycle.kind==GatheredMaterial.Brine&&site.returnedBasin!=null)
                return site.returnedBasin.DistanceToWater(head.x,head.z,ReturnedWaterFraction(site))<3.5f;
            return PlanarDistance(head,site.bed.transform.position)<interactionRadius;
        }
        void BuildSite(Site site)
        {
            // Shared meshes are built with the first site and reused by the others.
            if(crystalMesh==null)
            {
                depositMineralMesh=ResourceForms.MineralDeposit();meshes.Add(depositMineralMesh);
                crystalMesh=ResourceForms.Crystal();transferMineralMesh=ResourceForms.MineralFlake();meshes.Add(transferMineralMesh);
                frostMesh=ResourceForms.CoatingSurface(false);meshes.Add(frostMesh);
                carryFiberMesh=ResourceForms.CoatingSurface(true);meshes.Add(carryFiberMesh);
                fiberMesh=ResourceForms.FiberWeb(70);transferFiberMesh=ResourceForms.FiberWeb(GushSides);meshes.Add(transferFiberMesh);marshMesh=ResourceForms.MarshGrass();
                for(int variant=0;variant<frondMeshes.Length;variant++){var frond=ResourceForms.Frond(variant);ResourceForms.DressFoliage(frond,new Color(.3f,.37f,.17f));frondMeshes[variant]=frond;meshes.Add(frond);}
                ResourceForms.DressFoliage(marshMesh,new Color(.36f,.39f,.2f));
                meshes.Add(crystalMesh);meshes.Add(fiberMesh);meshes.Add(marshMesh);
            }
            // The source root sits at the chosen source position; the crown beneath it holds the
            // collectible pieces whose scales are recorded.
            var origin = new GameObject(site.cycle.kind + " source").transform; origin.SetParent(base.transform, false); origin.position = site.sourcePosition; site.source = origin;
            // One Lit material per site, passed to the crystal scatters as their flake material.
            var mat = Material(site.cycle.kind == GatheredMaterial.Crystal ? new Color(.53f, .62f, .6f) : new Color(.61f, .6f, .48f));
            mat.SetFloat("_Smoothness", site.cycle.kind == GatheredMaterial.Brine ? .92f : .24f);
            site.crown = new GameObject("Collectible material").transform; site.crown.SetParent(origin, false);
            if (site.cycle.kind == GatheredMaterial.Brine)
            {
                site.sourceWater=WaterMaterial(Tint(site.cycle.kind));
                if(ScenarioDirector.Active.Index==3)site.sourceWater.SetFloat("_BroadWater",1f);
                // The nest lake uses the region's lake radii at the default depth; field water
                // uses its footprint (or 12 × 9) at poolDepth and must fit exactly when landscape.
                if(ScenarioDirector.Active.Index==3)
                {Vector2 radii=ScenarioDirector.Active.Index==3?NestRegionEnvironment.LakeRadii:new Vector2(12,9);site.sourceWaterSurface=WaterPatch(site.crown,"Shallow drinkable pool",site.sourcePosition,radii.x,radii.y,site.sourceWater,out site.sourceBasin);}
                else
                site.sourceWaterSurface=WaterPatch(site.crown,"Deep conserved source pool",site.sourcePosition,site.landscape?site.sourceRadii.x:12,site.landscape?site.sourceRadii.y:9,site.sourceWater,out site.sourceBasin,site.landscape,poolDepth);
            }
            else if (site.cycle.kind == GatheredMaterial.Felt)
            {
                // Discrete fibre mats with fronds standing among them.
                bool broad = site.landscape || site.wideSource;
                // Mat counts are 120 for landscape, 72 for broad and 9 compact; the frond count is
                // 15 compact and otherwise equal to the mat count.
                int count = site.landscape ? 120 : broad ? 72 : 9;
                int rootedCount=site.landscape?120:broad?72:15;
                Vector3[] sourcePoints=SourcePoints(rootedCount,broad?site.sourceRadii:new Vector2(8,8),7307);
                Vector3 SourceFrondRoot(int plant)=>sourcePoints[plant];
                // Wear is reset when the mat count differs from the saved one, so saved wear never
                // indexes the wrong mat.
                if(site.cycle.fiberWear==null||site.cycle.fiberWear.Length!=count)site.cycle.fiberWear=new float[count];
                var rootedMaterial=new Material(Shader.Find("Cinder/ResourceCoating"));materials.Add(rootedMaterial);
                rootedMaterial.SetTexture("_CoatingMap",Resources.Load<Texture2D>("ResourceStructures/FeltWeb"));
                rootedMaterial.color=new Color(.62f,.6f,.47f);rootedMaterial.SetFloat("_SrcBlend",(float)BlendMode.SrcAlpha);rootedMaterial.SetFloat("_DstBlend",(float)BlendMode.OneMinusSrcAlpha);rootedMaterial.SetFloat("_ZWrite",0);rootedMaterial.renderQueue=3005;
                for(int i=0;i<count;i++)
                {
                    // Mat i and frond i share a root, so each frond stands on its mat.
                    float angle=i*2.39996f;Vector3 root=SourceFrondRoot(i);
                    site.fiberRoots.Add(origin.position+root);
                    // Each mat is a rotated, terrain-conforming patch.
                    var mesh=ResourceForms.CoatingSurface(false);meshes.Add(mesh);
                    var baseV=mesh.vertices;
                    for(int index=0;index<baseV.Length;index++)
                    {
                        // Mats are scaled 3.6 for broad sources and 0.8 for compact, and turned by
                        // the golden angle.
                        var rotated=baseV[index]*(broad?3.6f:.8f);rotated=new Vector3(rotated.x*Mathf.Cos(angle)-rotated.z*Mathf.Sin(angle),0,rotated.x*Mathf.Sin(angle)+rotated.z*Mathf.Cos(angle))+root;
                        // Mat heights follow the ash 3.5 cm above it, stored relative to the
                        // source root.
                        rotated.y=terrain.SampleAshSurface(origin.position.x+rotated.x,origin.position.z+rotated.z)-origin.position.y+.035f;
                        baseV[index]=rotated;
                    }
                    mesh.vertices=baseV;mesh.RecalculateNormals();mesh.RecalculateBounds();
                    Form(site.crown,"Collectible fiber mat",mesh,Vector3.zero,Vector3.one,rootedMaterial);
                }
                var frondMat=new Material(Shader.Find("Cinder/Flora"));materials.Add(frondMat);
                for(int i=0;i<rootedCount;i++)
                {
                    // Fronds are 0.35 to 0.75 tall, 3.4 times that on broad sources.
                    float height=(.35f+.4f*(.5f+.5f*Mathf.Sin(i*3.7f))) * (broad?3.4f:1f);
                    var shoot=Form(site.source,"Fiber-bed frond",frondMeshes[i%frondMeshes.Length],SourceFrondRoot(i),
                        new Vector3(broad?1.8f:.65f,height,broad?1.8f:.65f),frondMat);
                    // A slight lean about two axes so neighbouring shoots differ.
                    shoot.localRotation=Quaternion.Euler(Mathf.Sin(i*2.1f)*12f,i*137,Mathf.Cos(i*4.3f)*15f);
                    // Each frond is dropped onto the ash after its rotation is set.
                    var p=shoot.position;p.y=terrain.SampleAshSurface(p.x,p.z);shoot.position=p;
                    // Sway starts at rest.
                    site.plants.Add(shoot,shoot.localRotation);site.plantMotion.Add(shoot,0f);
                }
            }
            else
            {
                // Crystal sources get 18 crystals on landscape, 12 on wide nest alcoves and 3
                // compact.
                int count = site.landscape ? 18 : site.wideSource ? GushSides : 3;
                for (int i = 0; i < count; i++)
                {
                    // Wide sources scatter crystals over the footprint; compact ones ring the centre.
                    float angle = i * 2.4f; bool wide=site.landscape||site.wideSource;
                    // Wide sources use the seeded scatter; compact sources place three crystals
                    // 5.5 m out, 2.4 rad apart.
                    Vector3 offset = wide ? SourcePoints(count,site.sourceRadii,4217)[i]
                        : new Vector3(Mathf.Cos(angle) * 5.5f, 0, Mathf.Sin(angle) * 5.5f);
                    var crystal = CrystalStructure(site.crown, i, offset, wide?4.2f+i%4*.7f:2f+i*.25f,i*113);
                    var root = new GameObject("Scattered source crystal").transform; root.SetParent(site.source, false);
                    // Each crystal gets a scatter object whose contact shape is kept in crystals,
                    // at the same index, for the reach test.
                    var scatter = new CrystalScatter(crystal, root, transferMineralMesh, mat, terrain, wide?5.5f:2.8f, 4217+i);
                    site.crystalPatches.Add(scatter);
                    site.crystals.Add(scatter.Contact);
                }
            }
            // Felt and water beds are hidden and made non-solid; mineral beds keep their
            // colliders.
            if (site.cycle.kind != GatheredMaterial.Crystal)
                foreach (var renderer in site.bed.GetComponentsInChildren<Renderer>()) renderer.enabled = false;
            if (site.cycle.kind != GatheredMaterial.Crystal)
                foreach (var collider in site.bed.GetComponentsInChildren<Collider>()) collider.enabled = false;
            // Delivered growth hangs under result, placed at the bed.
            site.result = new GameObject(site.cycle.kind + " deposition").transform; site.result.SetParent(base.transform, false);
            site.result.position = site.bed.transform.position;
            // Only landscape sites in scenario 1 are gardens, and the first one builds the shared
            // garden soil.
            bool garden = site.landscape && ScenarioDirector.Active.Index == 1;
            if (garden && gardenSoil == null) BuildGardenSoil(site.bed.transform.position, site.bedRadii);
            if (site.cycle.kind == GatheredMaterial.Crystal)
            {
                // The delivered mineral grows as crystal structures around the bed.
                foreach (var renderer in site.bed.GetComponentsInChildren<Renderer>()) renderer.enabled = false;
                // Mineral grows 30 structures in a garden, 24 on other landscape and 6 compact.
                int count = garden ? 30 : site.landscape ? GushRings : 6;
                for (int i = 0; i < count; i++)
                {
                    float angle = i * 2.39996f;
                    // Compact mineral spirals outward from 2.8 m.
                    float radius = 2.8f + Mathf.Sqrt(i / 6f) * 3.4f;
                    Vector3 offset = site.landscape ? HabitatPoint(i, count, garden ? site.bedRadii * .9f : site.bedRadii)
                        : new Vector3(Mathf.Cos(angle) * radius, 0, Mathf.Sin(angle) * radius);
                    // Garden crystals are 1 to 1.84 in scale; other landscape crystals 3.2 to 5.6;
                    // compact ones 0.75 to 1.11.
                    float scale = garden ? 1f + i % 4 * .28f : site.landscape ? 3.2f + i % 5 * .6f : .75f + i % 3 * .18f;
                    CrystalStructure(site.result, i, offset, scale, i * 137);
                }
            }
            if (site.cycle.kind == GatheredMaterial.Brine)
            {
                site.returnedWater=WaterMaterial(Tint(site.cycle.kind));
                site.returnedWaterSurface=WaterPatch(site.result,"Returned water",site.result.position,
                    site.landscape?site.bedRadii.x:13,site.landscape?site.bedRadii.y:9,site.returnedWater,out site.returnedBasin,
                    site.landscape,poolDepth);
                // Rim plants follow the prepared basin's radii, or a default ellipse when none was
                // prepared.
                ShorePlants(site.result,site.returnedBasin?.Radii??new Vector2(13,9),site.landscape?180:36,149);
                ShoreStones(site.result,site.returnedBasin,site.landscape?128:32,617);
                // Source rims get 64 plants in the nest, 140 on landscape and 12 otherwise.
                ShorePlants(site.source,site.sourceBasin?.Radii??new Vector2(4,3),
                    ScenarioDirector.Active.Index==3?64:site.landscape?140:GushSides,317);
                ShoreStones(site.source,site.sourceBasin,site.landscape?100:16,929);
            }
            else if (site.cycle.kind == GatheredMaterial.Felt && ScenarioDirector.Active.Index == 3) BuildNestLining(site);
            else if (site.cycle.kind == GatheredMaterial.Felt)
            {
                // Unfurling fronds grow from the delivered felt; in the garden every third frond is
                // mineral-tinted and every fourth carries a small crystal bud.
                var fernMat=new Material(Shader.Find("Cinder/Flora"));materials.Add(fernMat);
                // Fixed seed: the frond layout is the same on every build.
                var fernRandom=new System.Random(7301);
                float FernRange(float from,float to)=>Mathf.Lerp(from,to,(float)fernRandom.NextDouble());
                Material budMat=null;
                if(garden)
                {
                    budMat=Material(new Color(.5f,.64f,.62f));budMat.SetFloat("_Smoothness",.6f);
                    for(int i=0;i<mineralFrondMeshes.Length;i++)
                    {
                        var mineral=ResourceForms.Frond(i);ResourceForms.DressFoliage(mineral,new Color(.27f,.4f,.36f));mineralFrondMeshes[i]=mineral;meshes.Add(mineral);
                    }
                }
                // 160 fronds on landscape, otherwise 24.
                for(int i=0;i<(site.landscape?160:GushRings);i++)
                {
                    // Compact fronds fall in five angular bands, 2.4 to 5.7 m out.
                    float angle=i%5*2.4f+FernRange(-.28f,.28f), radius=FernRange(2.4f,5.7f),
                        width=FernRange(.5f,1.5f)*(site.landscape?2.8f:1),depth=FernRange(.65f,1.1f)*(site.landscape?2.8f:1);
                    // In a garden every third frond uses the mineral-tinted mesh.
                    var mesh=(garden&&i%3==0?mineralFrondMeshes:frondMeshes)[i%frondMeshes.Length];
                    // Landscape fronds spread across the bed footprint by the golden spiral.
                    Vector3 offset=site.landscape?HabitatPoint(i,160,site.bedRadii):new Vector3(Mathf.Cos(angle)*radius,0,Mathf.Sin(angle)*radius);
                    var blade=Form(site.result,"Unfurling frond",mesh,offset,new Vector3(depth,width,depth),fernMat);
                    blade.localRotation=Quaternion.Euler(FernRange(-12f,12f),FernRange(0f,360f),FernRange(-15f,15f));
                    var p=blade.position;p.y=terrain.SampleAshSurface(p.x,p.z);blade.position=p;
                    // In a garden every fourth frond carries a crystal bud, set off to one side
                    // and sunk 10 cm into the ash.
                    if(garden&&i%4==0)
                    {
                        float budAngle=FernRange(0f,360f)*Mathf.Deg2Rad;
                        var bud=Form(site.result,"Crystal bud",crystalMesh,offset+new Vector3(Mathf.Cos(budAngle),0f,Mathf.Sin(budAngle))*depth*.35f,
                            new Vector3(.32f,.55f,.32f)*depth*FernRange(.6f,1f),budMat);
                        bud.localRotation=Quaternion.Euler(FernRange(-18f,18f),FernRange(0f,360f),FernRange(-18f,18f));
                        var budPosition=bud.position;budPosition.y=terrain.SampleAshSurface(budPosition.x,budPosition.z)-.1f;bud.position=budPosition;
                    }
                }
            }
            // Pool surface simulation is set up only for water outside the nest, and only on pools
            // whose basins were prepared.
            if (site.cycle.kind == GatheredMaterial.Brine && ScenarioDirector.Active.Index!=3)
            {
                if(site.sourceBasin!=null)site.sourceSurfacePhysics=new PoolSurface(site.sourceBasin,
                    site.sourceWaterSurface.GetComponent<MeshFilter>().sharedMesh);
                if(site.returnedBasin!=null)site.returnedSurfacePhysics=new PoolSurface(site.returnedBasin,
                    site.returnedWaterSurface.GetComponent<MeshFilter>().sharedMesh);
                if(site.sourceWater!=null)site.sourceWater.SetFloat("_PhysicalSurface",1f);
                if(site.returnedWater!=null)site.returnedWater.SetFloat("_PhysicalSurface",1f);
            }
            // Rooted strands run after the fronds and buds are placed, since RootedFelt roots them
            // on the result's children.
            if(site.cycle.kind==GatheredMaterial.Felt&&ScenarioDirector.Active.Index!=3)RootedFelt(site);
            if (site.crystals.Count > 0)
            {
                // Per-crystal stock is prepared to match the crystals just built.
                site.cycle.PrepareCrystals(site.crystals.Count);
                // A crystal that was already broken or drawn from stays broken on resume.
                for (int i = 0; i < site.crystalPatches.Count; i++)
                    if (site.cycle.crystalShattered[i]
                        || site.cycle.crystalStocks[i] < site.cycle.CrystalShare - .001f)
                    {
                        // A crystal marked broken, or holding less than its full share, is broken
                        // again at once on resume.
                        site.cycle.crystalShattered[i] = true;
                        site.crystalPatches[i].Shatter(true);
                        site.crystals[i] = site.crystalPatches[i].Contact;
                    }
            }
            // Scales are recorded after every child is created, so RefreshSite always scales from
            // the built size.
            foreach (Transform child in site.crown) site.sourceScales.Add(child, child.localScale);
            // Stones are left out of resultScales, so RefreshSite never hides or scales them.
            foreach (Transform child in site.result)
                // The shoreline stones are fixed framing and never grow.
                if(child.name!="Shoreline stones")site.resultScales.Add(child,child.localScale);
        }
        /// <summary>
        /// Shows a site's progress on its source pieces, placed spots, delivered growth and water
        /// levels, and updates the shader globals.
        /// </summary>
        void RefreshSite(Site target)
        {
            // Remaining stock as a share of a full 10-unit load.
            float fraction = Mathf.Clamp01(target.cycle.remaining / 10f);
            bool nestWater = ScenarioDirector.Active.Index == 3 && target.cycle.kind == GatheredMaterial.Brine;
            // The nest source pool barely drains: from 100% down to 94% when empty.
            float nestFill = nestWater ? .94f + .06f * fraction : fraction;
            int i = 0;
            foreach (var child in target.sourceScales)
            {
                if (target.cycle.kind == GatheredMaterial.Crystal)
                {
                    child.Key.gameObject.SetActive(true);
                    child.Key.localScale = child.Value;
                    // In mixed mode the main spot's stock fills its crystals in order. Example:
                    // stock01 0.5 over 12 crystals shows the first 6 in full and the rest empty.
                    float amount = MixedCargo && target.spots.Count > 0
                        ? Mathf.Clamp01(target.cycle.SourceStock(0) / Mathf.Max(.01f, 10f * target.spots[0].weight) * target.sourceScales.Count - i)
                        : target.cycle.CrystalFraction(i);
                    // A zero step applies the amount without advancing the crystal animation.
                    target.crystalPatches[i].Tick(0f, amount);
                    i++;
                }
                else
                {
                    bool felt = target.cycle.kind == GatheredMaterial.Felt;
                    // In the nest, felt mats show in proportion to remaining stock; water always
                    // shows; other pieces show while any stock is left.
                    if (ScenarioDirector.Active.Index == 3)
                        child.Key.gameObject.SetActive(nestWater || (felt ? i++ < Mathf.CeilToInt(fraction * target.sourceScales.Count) : fraction > .001f));
                    else
                    {
                        // In the field, felt and water pieces always show; other pieces hide once
                        // the source is spent.
                        child.Key.gameObject.SetActive(felt || target.cycle.kind == GatheredMaterial.Brine || fraction > .001f);
                        if (felt)
                        {
                            // Worn mats fade where the wyrm has grazed them.
                            var renderer = child.Key.GetComponent<Renderer>();
                            var block = new MaterialPropertyBlock();
                            // Worn mats fade to 70% opacity at full wear; i follows the mat order,
                            // which matches fiberWear.
                            block.SetColor("_BaseColor", new Color(.62f, .6f, .47f, 1f - .3f * target.cycle.fiberWear[i++]));
                            renderer.SetPropertyBlock(block);
                        }
                    }
                    child.Key.localScale = child.Value;
                }
            }
            // Placed spots show their crystals by the same fill-in-order rule, shrinking each
            // partly drained crystal to as little as 35%.
            for(int spot=1;spot<target.spots.Count;spot++)
            {
                var spec=target.spots[spot];
                float stock=Mathf.Clamp01(target.cycle.SourceStock(spot)/Mathf.Max(.01f,10f*spec.weight));
                int index=0;
                foreach(var visual in spec.visuals)
                {
                    float visible=Mathf.Clamp01(stock*spec.visuals.Count-index++);
                    visual.Key.gameObject.SetActive(visible>.001f);
                    visual.Key.localScale=visual.Value*Mathf.Lerp(.35f,1f,visible);
                }
            }
            // Delivery as a share of a full 10-unit load.
            float delivered = Mathf.Clamp01(target.cycle.delivered / 10f);
            // Outside the nest, growth also gates the visuals: delivery shows only as far as the
            // site has grown.
            float presentation=delivered*(ScenarioDirector.Active.Index==3?1f:target.cycle.growth);
            RefreshDeposits(target);
            int planted=0;
            foreach (var child in target.resultScales)
            {
                if (target.rootedFibers.Contains(child.Key))
                {
                    // Rooted strands and nest lining appear one by one as presentation rises.
                    // Example: 0.5 with 24 patches shows 12.
                    child.Key.gameObject.SetActive(planted++ < Mathf.CeilToInt(presentation * target.rootedFibers.Count));
                    child.Key.localScale = child.Value;
                }
                else if (target.cycle.kind == GatheredMaterial.Crystal)
                {
                    child.Key.gameObject.SetActive(true);
                    // Crystal structures stay visible while their mineral part rises with
                    // presentation.
                    child.Key.localScale=child.Value;CrystalAmount(child.Key,presentation);
                }
                else
                {
                    // Rim reeds come in during the second half of growth; returned water follows its fill.
                    float reference=child.Key.name.StartsWith("Marsh reeds") ? Mathf.Clamp01((presentation-.5f)*2f)
                        : target.cycle.kind==GatheredMaterial.Brine ? ReturnedWaterFraction(target)
                        : presentation;
                    // Felt fronds take their own timing below, in place of any value set above.
                    if (target.cycle.kind == GatheredMaterial.Felt)
                    {
                        // Inner fronds lead, outer ones follow.
                        var local=child.Key.localPosition;
                        // A frond's delay grows with its distance from the centre, up to 0.35 at
                        // the edge.
                        float innerRadius=Mathf.Clamp01(target.landscape?HabitatRadius(local,Vector3.zero,target.bedRadii):new Vector2(local.x,local.z).magnitude/6f)*.35f;
                        // Example: an edge frond with delay 0.35 starts at presentation 0.35 and
                        // is full at 1.
                        float shifted=Mathf.Clamp01((presentation-innerRadius)/(1-innerRadius));
                        reference=Mathf.SmoothStep(0f,1f,shifted);
                    }
                    child.Key.gameObject.SetActive(reference>.001f);
                    // Growing pieces scale height by the progress and width by its square root;
                    // water pieces keep their size and only show or hide.
                    bool vertical=target.cycle.kind==GatheredMaterial.Felt||target.cycle.kind==GatheredMaterial.Crystal||
                        child.Key.name.StartsWith("Marsh reeds");
                    child.Key.localScale=Vector3.Scale(child.Value,vertical?new Vector3(Mathf.Sqrt(reference),reference,Mathf.Sqrt(reference)):Vector3.one);
                }
            }
            // The water globals describe the site refreshed last; only the water site sets them.
            if (target.cycle.kind == GatheredMaterial.Brine)
            {
                Shader.SetGlobalVector("_CinderBrineSource", BasinFootprint(target.sourceBasin));
                Shader.SetGlobalVector("_CinderBrineReturn", BasinFootprint(target.returnedBasin));
                // The state vector is: source basin present, delivery share, ground wetness, and
                // an unused zero.
                Shader.SetGlobalVector("_CinderBrineState", new Vector4(target.sourceBasin != null ? 1f : 0f, delivered, impactWet, 0f));
                Shader.SetGlobalVector("_CinderBrineImpact", new Vector4(impactSite.x, impactSite.z, ImpactFootprintRadius, 0f));
            }
            if (ScenarioDirector.Active.Index == 3)
            {
                // Nest pools sink their surface up to 0.65 m as they empty.
                if (target.sourceBasin != null) target.sourceWaterSurface.localPosition = Vector3.down * .65f * (1f - nestFill);
                if (target.returnedBasin != null) target.returnedWaterSurface.localPosition = Vector3.down * .65f * (1f - presentation);
                if (target.sourceWater != null) target.sourceWater.SetFloat("_Fill", nestFill);
                if (target.returnedWater != null) target.returnedWater.SetFloat("_Fill", presentation);
                if (target.sourceWater != null) target.sourceWater.SetFloat("_Cutoff", Mathf.Max(.01f, 1f - Mathf.Sqrt(nestFill)));
                if (target.returnedWater != null) target.returnedWater.SetFloat("_Cutoff", Mathf.Max(.01f, 1f - Mathf.Sqrt(presentation)));
            }
            else
            {
                // Volumes are turned into surface levels; other families use stock and delivery
                // shares.
                float sourceLevel = ResourceBasin.LevelForVolume(target.cycle.kind == GatheredMaterial.Brine ? SourceWaterFraction(target) : fraction);
                float returnedLevel = ResourceBasin.LevelForVolume(target.cycle.kind == GatheredMaterial.Brine ? ReturnedWaterFraction(target) : delivered);
                // A surface sits below the basin rim by depth × (1 − level).
                if (target.sourceBasin != null) target.sourceWaterSurface.localPosition = Vector3.down * target.sourceBasin.BasinDepth * (1f - sourceLevel);
                if (target.returnedBasin != null) target.returnedWaterSurface.localPosition = Vector3.down * target.returnedBasin.BasinDepth * (1f - returnedLevel);
                if (target.sourceWater != null)
                {
                    target.sourceWater.SetFloat("_Fill", sourceLevel);
                    // The water datum sits 2.5 cm above the still level, matching the transfer
                    // height used in Tick.
                    target.sourceWater.SetFloat("_WaterDatum", target.sourceBasin == null ? target.sourcePosition.y
                        : target.sourceBasin.WaterHeight(SourceWaterFraction(target)) + .025f);
                }
                if (target.returnedWater != null)
                {
                    target.returnedWater.SetFloat("_Fill", returnedLevel);
                    target.returnedWater.SetFloat("_WaterDatum", target.returnedBasin == null ? target.bed.transform.position.y
                        : target.returnedBasin.WaterHeight(ReturnedWaterFraction(target)) + .025f);
                }
                if (target.sourceWater != null) target.sourceWater.SetFloat("_Cutoff", Mathf.Max(.01f, 1f - Mathf.Sqrt(sourceLevel)));
                if (target.returnedWater != null) target.returnedWater.SetFloat("_Cutoff", Mathf.Max(.01f, 1f - Mathf.Sqrt(returnedLevel)));
            }
            // Mineral beds bloom with delivered growth.
            if (target.cycle.kind == GatheredMaterial.Crystal) target.bed.ApplyResourceBloom(presentation);
            RefreshGarden();
        }
        /// <summary>
        /// Raises every site's growth to the given progress and never lowers it; the growth and
        /// save happen only once progress reaches 1.
        /// </summary>
        public void AdvanceClosingGrowth(float progress)
        {
            progress=Mathf.Clamp01(progress);bool advanced=false;
            foreach(var site in sites)
            {
                // advanced records whether any site actually grew this call.
                advanced|=site.cycle.growth<progress;site.cycle.growth=Mathf.Max(site.cycle.growth,progress);
                RefreshSite(site);
            }
            // At full growth with any change, the body gets its growth and the run is saved right
            // away.
            if(progress>=1&&advanced){wyrm.ApplyResourceGrowth(CompletedCount);RunPersistence.Save();}
        }
        /// <summary>
        /// Keeps one holder per recorded deposit mark; water leaves no marks.
        /// </summary>
        void RefreshDeposits(Site site)
        {
            if (site.cycle.kind == GatheredMaterial.Brine || site.cycle.deposits == null) return;
            // Holders are added as the cycle records new marks and are never removed.
            while (site.deposits.Count < site.cycle.deposits.Count)
            {
                var mat = Material(site.cycle.kind == GatheredMaterial.Crystal ? new Color(.58f, .67f, .65f) : new Color(.56f, .52f, .34f));
                site.deposits.Add(Form(transform, "Grounded loose " + site.cycle.kind, site.cycle.kind == GatheredMaterial.Crystal ? depositMineralMesh : fiberMesh,
                    Vector3.zero, Vector3.one, mat));
            }
            for (int i = 0; i < site.deposits.Count; i++)
            {
                var mark = site.cycle.deposits[i]; var holder = site.deposits[i];
                // Example: an amount of 4 gives a 2.8 m wide, 1.1 m tall mound.
                holder.position = mark.position; float size = Mathf.Sqrt(mark.amount) * 1.4f;
                holder.localScale = new Vector3(size, .7f + mark.amount * .1f, size);
                // Marks hide once the site is fully grown, when the growth has taken over from the
                // loose material.
                holder.gameObject.SetActive(mark.amount > 0 && site.cycle.growth < .999f);
            }
        }
        /// <summary>
        /// Disabling stops the pour and hides all motes, so nothing is left mid-air when the
        /// component is turned off.
        /// </summary>
        void OnDisable()
        {
            gushAge=0f;gushWasActive=false;
            if(gush!=null)gush.gameObject.SetActive(false);
            foreach (var holder in motes) if (holder != null) holder.gameObject.SetActive(false);
            if(flowSpray!=null)flowSpray.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
            Transferring=false;
            if(impactSpray!=null)impactSpray.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }
}
