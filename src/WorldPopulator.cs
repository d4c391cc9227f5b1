using System.Collections.Generic;
using UnityEngine;

namespace Cinder
{
    /// <summary>
    /// Seeded placement of the game world on top of the generated ash field: metal lakes,
    /// water pools, company rigs with lifter, convoy and water depot, steam vent fields, glass
    /// beds, crawler packs, rival and wild wyrms, settlements, barrier networks, flyers and
    /// turrets. Placement is deterministic from CinderConfig.Seed; sandbox runs also read and
    /// update RunPersistence (bed richness, soil cells, rival population).
    /// </summary>
    public static class WorldPopulator
    {
        const float RigSearchMinRadius = 150f, RigSearchMaxRadius = 450f, RigSearchStep = 6f;
        const float RigSeamDepthMin = 3f, RigSeamDepthMax = 8f;
        const int RigCount = 3;
        const int DefendedRigFootprintAttempts = 16;
        const float VentSearchMinRadius = 100f, VentSearchMaxRadius = 450f, VentSearchStep = 8f;
        const float VentBasinDepthMin = 18f; // deep ash
        const int VentFieldCount = 3;
        const int VentsPerFieldMin = 4, VentsPerFieldMax = 6;
        const float VentFieldScatterRadius = 14f; // member vents sit around the field center
        const float VentMinDepthForScatter = 12f;
        const string VentVoiceBank = "ambient/vents";
        const float VentVoiceMinDistance = 60f; // landmark lane spans 60-260
        const float VentVoiceMaxDistance = 260f;
        const float VentVoiceVolume = 0.5f;  // landmark lane: "half the ambient level"
        const int SiteSearchAttempts = 6;
        const float SiteMaxElevation01 = 0.15f; // "flat enough": crawlers glide over low gradients
        const float SiteSearchAngleStepDeg = 17f;
        const float SiteSearchJitterDeg = 50f;
        const int MetalLakeCount = 4; // first-class open water in real grandes crater floors
        const int WreckSiteCount = 2;
        const float WreckSiteSearchMinRadius = 150f, WreckSiteSearchMaxRadius = 400f, WreckSiteSearchStep = 8f;
        const float WreckSiteAshDepthMin = 1.5f;
        const float WaterDepotOffset = 60f;
        const int EmberVentFieldCount = 2; // converted to ember vents at runtime
        const float CrawlerSearchMinRadius = 100f, CrawlerSearchMaxRadius = 300f, CrawlerSearchStep = 6f;
        const float CrawlerAshDepthMin = 1.5f;
        const int CrawlerCountMin = 4, CrawlerCountMax = 6;
        const float ScoutSearchMinRadius = 70f, ScoutSearchMaxRadius = 110f; // perimeter scouts
        const float InvasionFanHalfAngleDeg = 70f; // invader fan half-angle
        const int AuthoredCrawlerFootprintAttempts = 16;
        const int CrawlerWildcatCountMin = 1, CrawlerWildcatCountMax = 2;
        const int CrawlerPerBedMin = 2, CrawlerPerBedMax = 3;
        const float CrawlerBedRingMin = 18f, CrawlerBedRingMax = 35f;
        const float RivalSearchMinRadius = 250f, RivalSearchMaxRadius = 450f, RivalSearchStep = 8f;
        const float RivalAshDepthMin = 1.5f; // needs a wide dig lane: it only swims
        const float RivalTerritoryRadius = 90f;
        const float RivalSearchBaseAngle = 300f;
        const int RivalSeedIndex = 700;
        const float SandboxRivalSearchMinRadius = 120f;
        const float SandboxRivalSearchMaxRadius = 450f;
        const float SandboxRivalSearchStep = 8f;
        const float SandboxRivalSearchBaseAngle = 200f; // spread well away from the rigs' 120/240/0 degrees
        const int SandboxRivalSeedIndexBase = 750;
        const float SandboxRivalTerritoryRadius = 90f;
        const int SandboxRivalCap = 3;
        const float SandboxRivalScaleMin = 0.8f, SandboxRivalScaleMax = 1.4f;
        const int SandboxRivalMatchGeneration = 3; // generation >= this matches the player's stage
        const int SandboxRivalStartPopulation = 3;
        const float WildWyrmSearchBaseAngle = 260f;
        const int WildWyrmSeedIndexBase = 850;
        const float WildWyrmTerritoryRadius = 90f;
        const float HuntFlyerRingRadius = 80f;
        const float HuntFlyerPatrolRadius = 50f;
        const int HuntFlyerSeedIndexBase = 780;
        const float BedSearchMinRadius = 120f, BedSearchMaxRadius = 350f, BedSearchStep = 6f;
        const float BedAshDepthMin = 4f, BedAshDepthMax = 10f;
        const int BedCount = 3;
        const int BedSeedBase = 500; // kept from the original search so bed sites stay stable
        const float BedPersistMatchRadius = 1f;
        const float DefaultBedRichness = 0.1f;
        // Rich beds get a nearby company rig; see RichBedRigOffsetMax.
        const float RichBedRichnessThreshold = 0.5f;
        const float RichBedRigOffsetMax = 30f;
        const float FlyerPatrolRadius = 70f;
        const int TurretsPerRig = 2;
        const int MetalLakePlatformMinGeneration = 2; // matters from the second death loop on
        const int SettlementCap = 3; // simultaneous villages in sandbox
        const float BarrierSearchMinRadius = 200f, BarrierSearchMaxRadius = 400f, BarrierSearchStep = 8f;
        const float BarrierSiteAshDepthMin = 1.5f;
        const int BarrierNetworkCount = 1;
        const int BarrierSeedBase = 600;
        const float SettlementOutskirtsSearchMinRadius = 220f, SettlementOutskirtsSearchMaxRadius = 420f, SettlementOutskirtsSearchStep = 8f;
        const float SettlementOutskirtsAshDepthMin = 1.5f;
        const float SettlementOutskirtsBaseAngle = 210f;
        const int SettlementOutskirtsSeedIndex = 900;
        const float SettlementOutskirtsPatchRadius = 24f;
        const float BedSettlementBiasSpreadDeg = 60f; // beds anchor along this arc around the outskirts bearing

        public static void Populate(Transform parent, ITerrain terrain)
        {
            if (terrain == null) return;
            // The roster is reset before anything spawns, so wyrms from a previous run do not
            // carry over.
            ScenarioDirector.ResetRoster(); // rebuild this run's wyrm roster
            var root = new GameObject("World");
            root.transform.SetParent(parent, false);
            ScenarioDef scenario = ScenarioDirector.Active;
            // Scenario index 3 is built entirely by NestLevel and skips every placement below.
            if (scenario.Index == 3)
            {
                NestLevel.Populate(root.transform, terrain);
                return;
            }
            // Metal lakes are first-class open water: they need no soil and no bank, so they
            // sit in the grandes craters BEFORE the scattered-pool loop and are pushed as
            // lake globals for later placement.
            PlaceMetalLakes(root.transform, terrain);
            PlaceWaterPools(root.transform, terrain); // water first: it is free terrain, not an ore site
            // Authored point features from the level overlay.
            AuthoredFeatures.Place(LevelOverlay.Active, terrain, root.transform);
            // An authored first-contact sequence replaces the rest of the population.
            if (FirstContactSequence.Authored) { FirstContactSequence.Populate(root.transform, terrain); return; }
            Vector3 outskirtsSite = Vector3.zero;
            // The outskirts site is resolved before the beds, so the beds can bias toward its
            // bearing.
            bool hasOutskirtsSite = !scenario.Sandbox && scenario.SettlementOutskirts
                && FindSettlementOutskirtsSite(terrain, out outskirtsSite);
            Vector3[] activityRigSites = PlaceRigsAndLifter(root.transform, terrain);
            PlaceVentFields(root.transform, terrain);
            RockLitter.Scatter(root.transform, terrain); // loose stone between the hard set pieces
            CharredWood.Scatter(root.transform, terrain); // charred dead trunks across the field
            Vector3[] bedSites = PlaceGlassBeds(root.transform, terrain,
                hasOutskirtsSite ? (float?)BearingFromOriginDeg(outskirtsSite) : null);
            PlaceCrawlers(root.transform, terrain, bedSites);
            // The wyrm spawners run after the beds and crawlers, each with its own seed indices
            // (700, 750+, 850+), so adding a wyrm does not shift the other searches.
            PlaceRival(root.transform, terrain);
            PlaceWildWyrms(root.transform, terrain);
            PlaceSandboxRivals(root.transform, terrain);
            PlaceCompanyForRichBeds(root.transform, terrain);
            PlaceActivity(root.transform, terrain, activityRigSites);
            PlaceMetalLakePlatform(root.transform, terrain);
            PlaceSettlements(root.transform, terrain);
            if (hasOutskirtsSite) SpawnSettlementOutskirts(root.transform, terrain, outskirtsSite);
            PlaceBarrierNetworks(root.transform, terrain);
            PlaceFlyers(root.transform, terrain, activityRigSites);
            PlaceTurrets(root.transform, terrain, activityRigSites);
            PlaceHuntFlyers(root.transform, terrain);
            PlaceGeothermalSpring(root.transform, terrain);
            PlaceRiders(root.transform, terrain);
            // Only the first rig carrying a cutter presentation gets the portable kit, because of
            // the break.
            if (LevelThreeArtSettings.Active)
                foreach (var rig in root.GetComponentsInChildren<CompanyRig>())
                    if (rig.GetComponentInChildren<CarapacePresentation>()?.IsCutter == true)
                    {
                        PortableUtilities.Spawn(root.transform, terrain, rig);
                        PortableFieldKit.Spawn(root.transform, terrain, rig.transform.position);
                        if (terrain is AshTerrainGenerator art)
                            RecentGroundSites.Queue(root.transform, art);
                        break;
                    }
        }

        /// <summary>
        /// This is a mathematical bearing: 0 degrees on +X, increasing toward +Z. It matches the
        /// angle convention FindDepthRangeSite uses.
        /// </summary>
        static float BearingFromOriginDeg(Vector3 xz) =>
            Mathf.Atan2(xz.z, xz.x) * Mathf.Rad2Deg;

        static void PlaceGeothermalSpring(Transform parent, ITerrain terrain)
        {
            if (!ScenarioDirector.Active.Sandbox) return;
            if (RunPersistence.Data.generation < 12) return;
            WyrmController player = Object.FindAnyObjectByType<WyrmController>();
            GeothermalSpring.Spawn(parent, terrain, player);
        }

        static void PlaceRiders(Transform parent, ITerrain terrain)
        {
            WyrmController player = Object.FindAnyObjectByType<WyrmController>();
            if (player == null) return;
            RiderSystem.Attach(parent, player);
            HookParty.AttachSpawner(parent, terrain, player);
        }

        // Patrol flyers: the scenario's effective flyer count, each patrolling around a
        // placed rig. Flyer f prefers rig f modulo the rig count and falls back to the first
        // placed rig; with no placed rig none spawn.
        static void PlaceFlyers(Transform parent, ITerrain terrain, Vector3[] rigSites)
        {
            if (!ScenarioDirector.Active.Flyers) return;
            if (rigSites == null || rigSites.Length == 0) return;
            int flyerCount = ScenarioDirector.EffectiveFlyerCount;
            for (int f = 0; f < flyerCount; f++)
            {
                Vector3 anchor = ResolveFlyerAnchor(rigSites, f % rigSites.Length);
                // This is unreachable when at least one rig was placed, because ResolveFlyerAnchor
                // then always returns a site.
                if (anchor == Vector3.zero) break; // no rigs at all: nothing to protect
                PatrolFlyer.Spawn(parent, terrain, new Vector2(anchor.x, anchor.z), FlyerPatrolRadius);
            }
        }

        /// <summary>
        /// The rig site for a flyer: its preferred rig if that one was placed, else the
        /// first placed rig, else zero when no rig was placed at all — the caller breaks
        /// on that.
        /// </summary>
        static Vector3 ResolveFlyerAnchor(Vector3[] rigSites, int preferredIndex)
        {
            if (preferredIndex < rigSites.Length && rigSites[preferredIndex] != Vector3.zero)
                return rigSites[preferredIndex];
            for (int r = 0; r < rigSites.Length; r++)
                if (rigSites[r] != Vector3.zero) return rigSites[r];
            return Vector3.zero;
        }

        // Rig defenses: two rail turrets per placed rig, gated on the scenario's RigDefenses.
        static void PlaceTurrets(Transform parent, ITerrain terrain, Vector3[] rigSites)
        {
            if (!ScenarioDirector.Active.RigDefenses) return;
            for (int r = 0; r < rigSites.Length; r++)
            {
                if (rigSites[r] == Vector3.zero) continue; // this rig has no site
                for (int t = 0; t < TurretsPerRig; t++) RigTurret.Spawn(parent, terrain, rigSites[r], t);
            }
        }

        static void PlaceRival(Transform parent, ITerrain terrain)
        {
            // Rival wyrm: a territorial second wyrm, placed only when the scenario asks for it.
            ScenarioDef scenario = ScenarioDirector.Active;
            if (!scenario.SpawnRival) return;
            // Outskirts scenarios pull the rival in to 150..220 m on the outskirts bearing. Other
            // scenarios search 250..450 m from 300 degrees.
            float rivalAngle = scenario.SettlementOutskirts ? SettlementOutskirtsBaseAngle : RivalSearchBaseAngle;
            float rivalMinRadius = scenario.SettlementOutskirts ? 150f : RivalSearchMinRadius;
            float rivalMaxRadius = scenario.SettlementOutskirts ? SettlementOutskirtsSearchMinRadius : RivalSearchMaxRadius;
            if (!FindDepthRangeSite(terrain, rivalAngle, RivalSeedIndex, rivalMinRadius, rivalMaxRadius,
                    RivalSearchStep, RivalAshDepthMin, BedAshDepthMax + 21f,
                    out Vector3 rivalSite)) return;
            RivalWyrm.Spawn(parent, terrain, new Vector2(rivalSite.x, rivalSite.z), RivalTerritoryRadius);
        }

        /// <summary>
        /// Sandbox-only: place up to the rolled rival population (capped). From
        /// SandboxRivalMatchGeneration on at least one rival is placed, and the first one
        /// matches the player's stage body scale (clamped); the others get a seeded scale.
        /// Each slot searches from its own bearing, 120 degrees apart; a slot without a
        /// site is skipped.
        /// </summary>
        static void PlaceSandboxRivals(Transform parent, ITerrain terrain)
        {
            if (!ScenarioDirector.Active.Sandbox) return;
            // Population is 3 at generation 1 and 2 at generation 2, and 0 from generation 4 on.
            // Generation 3 and later are still lifted to 1 by the match rule.
            int cap = Mathf.Min(SandboxRivalCap, ComputeSandboxRivalPopulation());
            bool matchRun = RunPersistence.Data.generation >= SandboxRivalMatchGeneration;
            if (matchRun) cap = Mathf.Max(cap, 1); // a matched run always gets its counterpart
            for (int slot = 0; slot < cap; slot++)
            {
                // Slot bearings are 200, 320 and 440 (that is, 80) degrees.
                float baseAngle = SandboxRivalSearchBaseAngle + 120f * slot;
                int seedIndex = SandboxRivalSeedIndexBase + slot;
                if (!FindDepthRangeSite(terrain, baseAngle, seedIndex, SandboxRivalSearchMinRadius,
                        SandboxRivalSearchMaxRadius, SandboxRivalSearchStep, RivalAshDepthMin,
                        BedAshDepthMax + 21f, out Vector3 site)) continue;
                float scale;
                if (matchRun && slot == 0)
                {
                    int stage = CinderConfig.ClampStage(ScenarioDirector.PlayerStageHint);
                    // Matched rivals are 5% larger than the player's stage body scale, capped at
                    // 1.6.
                    scale = Mathf.Min(CinderConfig.StageBodyScale[stage] * 1.05f, 1.6f);
                    Debug.Log($"[Populator] rival matched stage={stage} scale={scale:0.00}");
                }
                else
                {
                    float t = ValueNoise.Sample(slot * 2.9f + 1.1f, 0.9f,
                        CinderConfig.Seed + seedIndex * 47);
                    scale = Mathf.Lerp(SandboxRivalScaleMin, SandboxRivalScaleMax, t);
                }
                RivalWyrm.Spawn(parent, terrain, new Vector2(site.x, site.z), RivalTerritoryRadius, scale, sandbox: true);
            }
        }

        // Wild wyrms along the player's crossing: a companion ahead, a scarred wyrm on the
        // route, a large background wyrm off to one side and a territorial one off the other.
        // Authored WyrmSite markers override a role's site and territory radius. When the
        // scenario's WildWyrmCount <= 0 the whole spawn block is skipped.
        static void PlaceWildWyrms(Transform parent, ITerrain terrain)
        {
            int count = ScenarioDirector.Active.WildWyrmCount;
            if (count <= 0) return;
            WyrmController player = Object.FindAnyObjectByType<WyrmController>();
            Vector3 head = player != null ? player.HeadPosition : Vector3.zero;
            Vector3 target = TeachingChecklist.ResolveCrossingTarget(terrain, head);
            Vector2 source = new Vector2(head.x, head.z);
            Vector2 lead = new Vector2(target.x, target.z) - source;
            float leadLength = lead.magnitude;
            // If the crossing target sits on the head, forward defaults to +Z, so the roles still
            // get distinct offsets.
            if (leadLength < 1f) { lead = Vector2.up; leadLength = 1f; }
            lead /= leadLength;
            // side is lead turned 90 degrees counter-clockwise. Background goes to this side and
            // Territorial to the opposite.
            Vector2 side = new Vector2(-lead.y, lead.x);
            float bodyScale = CinderConfig.StageBodyScale[CinderConfig.ClampStage(ScenarioDirector.PlayerStageHint)];
            var roles = new[]
            {
                RivalWyrm.WildRole.Companion,
                RivalWyrm.WildRole.Scarred,
                RivalWyrm.WildRole.Background,
                RivalWyrm.WildRole.Territorial,
            };
            var overlayByRole = new Dictionary<RivalWyrm.WildRole, LevelOverlay.Entry>();
            foreach (var marker in LevelOverlay.ActiveFeatures(LevelOverlay.Kind.WyrmSite))
                overlayByRole[marker.role] = marker;
            for (int index = 0; index < Mathf.Min(count, roles.Length); index++)
            {
                Vector2 site; float territoryRadius = RivalTerritoryRadius;
                if (overlayByRole.TryGetValue(roles[index], out var authored))
                { site = authored.xz; territoryRadius = Mathf.Max(20f, authored.radius); }
                else
                {
                    Vector2 want;
                    switch (roles[index])
                    {
                        // The companion is placed 110 m ahead and 30 m to the side. Both values
                        // reuse the scout and rich-bed constants.
                        case RivalWyrm.WildRole.Companion: want = source + lead * ScoutSearchMaxRadius + side * RichBedRigOffsetMax; break;
                        case RivalWyrm.WildRole.Scarred: want = source + lead * (leadLength * 0.65f); break;
                        case RivalWyrm.WildRole.Background: want = source + lead * (leadLength * 0.35f) + side * 260f; break;
                        default: want = source + lead * (leadLength * 0.5f) - side * 300f; break;
                    }
                    // A swimmable route site is required; no site means no wyrm for this role.
                    if (!FindRouteSite(terrain, want, RivalAshDepthMin, out site))
                    {
                        Debug.LogWarning($"[Population] Wild wyrm {roles[index]} has no swimmable site near {want} (seed {CinderConfig.Seed})");
                        continue;
                    }
                }
                switch (roles[index])
                {
                    case RivalWyrm.WildRole.Companion: RivalWyrm.SpawnCompanion(parent, terrain, site,
                        LevelOverlay.ActiveMarker("pass") ?? source + lead * (leadLength * 0.65f),
                        bodyScale); break;
                    case RivalWyrm.WildRole.Scarred: RivalWyrm.SpawnScarred(parent, terrain, site, territoryRadius); break;
                    // A large mature background wyrm.
                    case RivalWyrm.WildRole.Background: RivalWyrm.Spawn(parent, terrain, site, territoryRadius, bodyScale * 0.9f, sandbox: false, tandem: true); break;
                    default: RivalWyrm.Spawn(parent, terrain, site, territoryRadius, 1.1f, sandbox: false, tandem: false); break;
                }
            }
        }

        /// <summary>
        /// Rings of 12 samples every 12 m out to 120 m around want, keeping 20 m off the
        /// world edge; the first point with enough ash, low elevation, outside every lake and
        /// authored exclusion wins. Returns false rather than manufacturing a site.
        /// </summary>
        static bool FindRouteSite(ITerrain terrain, Vector2 want,
            float minAshDepth, out Vector2 site)
        {
            Bounds bounds = terrain.WorldBounds;
            for (float delta = 0f; delta <= 120f; delta += 12f)
            {
                // Ring 0 is the wanted point itself. After that come 12 samples per ring at
                // 12..120 m, or 121 samples in total.
                int samples = delta <= 0f ? 1 : 12;
                for (int sample = 0; sample < samples; sample++)
                {
                    float angle = sample * Mathf.PI * 2f / samples;
                    float x = want.x + Mathf.Cos(angle) * delta;
                    float z = want.y + Mathf.Sin(angle) * delta;
                    if (x < bounds.min.x + 20f || x > bounds.max.x - 20f ||
                        z < bounds.min.z + 20f || z > bounds.max.z - 20f) continue;
                    if (terrain.SampleAshDepth(x, z) < minAshDepth ||
                        terrain.SampleElevation01(x, z) > SiteMaxElevation01 ||
                        MetalLake.PointInAnyLake(new Vector3(x, 0f, z)) ||
                        LevelOverlay.ExcludesPoint(x, z)) continue;
                    site = new Vector2(x, z); return true;
                }
            }
            // site is set to want on failure, but callers skip the role instead.
            site = want; return false;
        }

        /// <summary>
        /// The rolled rival population for this Sandbox run: the start population minus
        /// (generation - 1), floored at zero. Stored in RunPersistence.Data.rivalPopulation.
        /// </summary>
        static int ComputeSandboxRivalPopulation()
        {
            // This writes the rolled population back into persistence every time sandbox rivals
            // are placed.
            int population = Mathf.Max(0, SandboxRivalStartPopulation - (RunPersistence.Data.generation - 1));
            RunPersistence.Data.rivalPopulation = population;
            return population;
        }

        // Hunt flyers: the scenario's count, each on a seeded bearing of a ring around the origin.
        static void PlaceHuntFlyers(Transform parent, ITerrain terrain)
        {
            int count = ScenarioDirector.Active.HuntFlyerCount;
            for (int i = 0; i < count; i++)
            {
                float angle = ValueNoise.Sample(i * 4.1f + 0.7f, 2.3f,
                    CinderConfig.Seed + HuntFlyerSeedIndexBase + i * 113) * Mathf.PI * 2f;
                Vector2 site = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * HuntFlyerRingRadius;
                PatrolFlyer.Spawn(parent, terrain, site, HuntFlyerPatrolRadius, hunt: true);
            }
        }

        static void PlaceWaterPools(Transform parent, ITerrain terrain)
        {
            var pools = RunPersistence.Data.waterPools;
            for (int i = 0; i < pools.Count; i++)
                WaterPool.Spawn(parent, terrain, pools[i]);
        }

        // Three company rigs on seam-depth ash, 120 degrees apart, and one Lifter at the
        // first placed rig. Returns the placed rig sites the activity, flyer and turret
        // placement keys off (Vector3.zero where a rig could not be placed).
        static Vector3[] PlaceRigsAndLifter(Transform parent, ITerrain terrain)
        {
            var rigSites = new Vector3[RigCount];
            // Without company presence all slots stay zero, so every placement keyed on rigs skips
            // itself.
            if (!ScenarioDirector.Active.CompanyPresence) return rigSites; // DustPlain: no company workforce
            Transform firstRig = null;
            for (int i = 0; i < RigCount; i++)
            {
                float angle = 120f * i;
                CompanyRig rig = null;
                if (FindDepthRangeSite(terrain, angle, i,
                        RigSearchMinRadius, RigSearchMaxRadius, RigSearchStep,
                        RigSeamDepthMin, RigSeamDepthMax, out Vector3 rigSeamXZ))
                    rig = CompanyRig.Spawn(parent, terrain, rigSeamXZ, MachineType.Rig);
                if (rig == null && !ScenarioDirector.Active.Sandbox
                    && ScenarioDirector.Active.RigDefenses)
                {
                    // Defended rigs retry over deeper ash, trying a bounded number of
                    // candidates at least 24 m apart until one spawns.
                    var attemptedCenters = new List<Vector3>();
                    // This second search reuses the rig's bearing and seed index but widens the
                    // depth window to BedAshDepthMax + 21 (31 m). The spawn happens inside the
                    // callback, so the outer result is ignored and rig is read afterwards.
                    FindDepthRangeSite(terrain, angle, i,
                        RigSearchMinRadius, RigSearchMaxRadius, RigSearchStep,
                        RigSeamDepthMin, BedAshDepthMax + 21f, out _, candidate =>
                        {
                            // At most DefendedRigFootprintAttempts (16) candidates reach
                            // CompanyRig.Spawn. After that every candidate is refused, and the
                            // search runs out without another spawn.
                            if (attemptedCenters.Count >= DefendedRigFootprintAttempts)
                                return false;
                            for (int index = 0; index < attemptedCenters.Count; index++)
                            {
                                Vector3 delta = candidate - attemptedCenters[index];
                                // This compares squared distances, so candidates closer than 24 m
                                // to an earlier try are rejected without calling Spawn again.
                                if (delta.sqrMagnitude < 24f * 24f) return false;
                            }
                            attemptedCenters.Add(candidate);
                            rig = CompanyRig.Spawn(parent, terrain, candidate, MachineType.Rig);
                            return rig != null;
                        });
                    if (rig == null)
                        Debug.LogError($"[Population] Defended rig {i + 1}/{RigCount} has no supported site (seed {CinderConfig.Seed})");
                }
                // A rig with no site leaves Vector3.zero in its slot. Activity, flyer and turret
                // placement treat zero as "no rig", so the array keeps all RigCount slots and each
                // index stays tied to its bearing.
                if (rig != null) rigSites[i] = rig.transform.position;
                if (firstRig == null && rig != null) firstRig = rig.transform;
            }
            // The lifter goes to the first rig that actually spawned, which is not necessarily
            // slot 0.
            if (firstRig != null) Lifter.Spawn(parent, firstRig);
            return rigSites;
        }

        // Three vent fields on deep-ash basins, 120 degrees apart; a few vents each around
        // the field center, plus a landmark voice node per field.
        static void PlaceVentFields(Transform parent, ITerrain terrain)
        {
            for (int f = 0; f < VentFieldCount; f++)
            {
                // Field bearings are 60, 180 and 300 degrees, halfway between the rig bearings of
                // 0, 120 and 240.
                float angle = 120f * f + 60f;
                if (!FindDepthRangeSite(terrain, angle, 3 + f,
                        VentSearchMinRadius, VentSearchMaxRadius, VentSearchStep,
                        VentBasinDepthMin, BedAshDepthMax + 21f, out Vector3 ventCenter)) continue;
                int ventCountRange = VentsPerFieldMax - VentsPerFieldMin + 1;
                // There are 4..6 vents per field. The seed is offset by 977 per field.
                int ventsInField = VentsPerFieldMin + Mathf.Abs(CinderConfig.Seed + f * 977) % ventCountRange;
                bool emberField = f < EmberVentFieldCount; // converted to ember vents at runtime
                for (int v = 0; v < ventsInField; v++)
                {
                    // jitter around the field location, clamped onto the basin so every
                    // vent keeps the ash it exhales
                    float ja = ValueNoise.Sample(f * 5.3f + v * 1.9f, 0.7f, CinderConfig.Seed + f * 131 + v * 37) * Mathf.PI * 2f;
                    float jr = ValueNoise.Sample(f * 2.1f + v * 3.3f, 1.9f, CinderConfig.Seed + f * 191 + v * 53);
                    // The square root makes the scatter uniform over the disc's area. Without it,
                    // vents would crowd the center.
                    float radius = Mathf.Sqrt(jr) * VentFieldScatterRadius;
                    Vector3 p = ventCenter + new Vector3(Mathf.Cos(ja) * radius, 0f, Mathf.Sin(ja) * radius);
                    if (terrain.SampleAshDepth(p.x, p.z) < VentMinDepthForScatter)
                        p = ventCenter;
                    SteamVent.Spawn(parent, terrain, p, emberField);
                }
                // Field node on the ash surface at the field center, carrying the field's
                // landmark voice (range 60-260).
                var fieldNode = new GameObject("VentField" + f);
                fieldNode.transform.SetParent(parent, false);
                fieldNode.transform.position = new Vector3(ventCenter.x,
                    terrain.SampleAshSurface(ventCenter.x, ventCenter.z), ventCenter.z);
                LandmarkVoice.Attach(fieldNode.transform, VentVoiceBank,
                    VentVoiceMinDistance, VentVoiceMaxDistance, VentVoiceVolume);
            }
        }

        // One metal lake recessed in each grande's crater floor: the terrain generator
        // owns the crater geometry and emits the sites.
        static void PlaceMetalLakes(Transform parent, ITerrain terrain)
        {
            MetalLake.ClearLakeGlobals();
            var ash = terrain as AshTerrainGenerator;
            var sites = ash != null ? ash.CalderaSites : null;
            if (sites == null || sites.Count == 0)
            {
                // Loud, not silent: crater floors with no liquid would be a surprise.
                Debug.LogWarning("[Cinder] No CalderaSites from terrain; placing zero metal lakes.");
            }
            else
            {
                for (int i = 0; i < sites.Count; i++)
                {
                    var site = sites[i];
                    MetalLake.Spawn(parent, terrain, site.XZ, site.FloorY);
                }
            }
            MetalLake.PushLakeGlobals();
        }

        // One extinct rift beacon, two wreck sites, a convoy between rigs 1 and 2, and a
        // water depot near rig 1.
        static void PlaceActivity(Transform parent, ITerrain terrain, Vector3[] rigSites)
        {
            ScenarioDef scenario = ScenarioDirector.Active;
            // Scenario 2 outside sandbox gets wrecks but no convoy or depot.
            bool firstContactWorld = !scenario.Sandbox && scenario.Index == 2;
            RiftBeacon.Spawn(parent, terrain);
            if (scenario.CompanyPresence) // wrecks are a company encounter
                for (int s = 0; s < WreckSiteCount; s++)
                {
                    float angle = 180f * s + 80f;
                    if (!FindDepthRangeSite(terrain, angle, 16 + s,
                            WreckSiteSearchMinRadius, WreckSiteSearchMaxRadius, WreckSiteSearchStep,
                            WreckSiteAshDepthMin, BedAshDepthMax + 21f, out Vector3 wreckXZ)) continue;
                    WreckSite.Spawn(parent, terrain, new Vector2(wreckXZ.x, wreckXZ.z));
                }
            if (!scenario.CompanyPresence || firstContactWorld) return; // no convoy/depot layer
            if (rigSites[0] != Vector3.zero && rigSites[1] != Vector3.zero)
                Convoy.Spawn(parent, terrain, rigSites[0], rigSites[1]);
            if (rigSites[0] != Vector3.zero)
            {
                // deterministic offset (seeded, not FindAnyObjectByType order)
                Vector3 rig1 = rigSites[0];
                // The depot's angle comes from the seed and the rig's position, so it does not
                // depend on scene object order.
                float ja = ValueNoise.Sample(rig1.x * 0.021f, rig1.z * 0.017f, CinderConfig.Seed + 9001) * Mathf.PI * 2f;
                Vector3 p = rig1 + new Vector3(Mathf.Cos(ja) * WaterDepotOffset, 0f, Mathf.Sin(ja) * WaterDepotOffset);
                WaterDepot.Spawn(parent, terrain, p);
            }
        }

        // The metal lake platform: sandbox-only, with company presence, from generation
        // MetalLakePlatformMinGeneration on, at the first live lake.
        static void PlaceMetalLakePlatform(Transform parent, ITerrain terrain)
        {
            if (!ScenarioDirector.Active.Sandbox) return; // persistence never ships in the demo
            if (!ScenarioDirector.Active.CompanyPresence) return; // DustPlain: no rigs to keep
            if (RunPersistence.Data.generation < MetalLakePlatformMinGeneration) return;
            var lakes = MetalLake.Live;
            if (lakes.Count == 0) return;
            MetalLakePlatform.Spawn(parent, terrain, lakes[0]);
        }

        // The remembered villages: sandbox-only, with company presence. Up to SettlementCap
        // villages, each on the largest soil cell not yet taken.
        static void PlaceSettlements(Transform parent, ITerrain terrain)
        {
            if (!ScenarioDirector.Active.Sandbox) return; // persistence never ships in the demo
            if (!ScenarioDirector.Active.CompanyPresence) return;
            var cells = RunPersistence.Data.soil;
            if (cells.Count == 0) return;
            int toSpawn = Mathf.Min(SettlementCap, cells.Count);
            var spawned = new bool[cells.Count];
            for (int m = 0; m < toSpawn; m++)
            {
                int pick = -1;
                float best = -1f;
                for (int i = 0; i < cells.Count; i++)
                    if (!spawned[i] && cells[i].radius > best)
                    { best = cells[i].radius; pick = i; }
                if (pick < 0) break;
                spawned[pick] = true;
                Settlement.Spawn(parent, terrain, cells[pick]);
            }
        }

        /// <summary>
        /// The settlement outskirts site: a seeded search from the outskirts bearing.
        /// </summary>
        static bool FindSettlementOutskirtsSite(ITerrain terrain, out Vector3 xz) =>
            FindDepthRangeSite(terrain,
                SettlementOutskirtsBaseAngle, SettlementOutskirtsSeedIndex,
                SettlementOutskirtsSearchMinRadius, SettlementOutskirtsSearchMaxRadius,
                SettlementOutskirtsSearchStep, SettlementOutskirtsAshDepthMin,
                BedAshDepthMax + 21f, out xz);

        /// <summary>
        /// Spawns a settlement on a soil cell synthesized at the outskirts site; nothing is
        /// read from or written to the persisted soil cells.
        /// </summary>
        static void SpawnSettlementOutskirts(Transform parent, ITerrain terrain, Vector3 site)
        {
            var cell = new RunPersistence.SoilCell
            {
                x = site.x, z = site.z, radius = SettlementOutskirtsPatchRadius
            };
            Settlement.Spawn(parent, terrain, cell);
        }

        // Barrier networks: sandbox-only, with company presence, from generation 2 on.
        static void PlaceBarrierNetworks(Transform parent, ITerrain terrain)
        {
            if (!ScenarioDirector.Active.Sandbox) return;
            if (!ScenarioDirector.Active.CompanyPresence) return;
            if (RunPersistence.Data.generation < 2) return;
            for (int index = 0; index < BarrierNetworkCount; index++)
            {
                // For index 0 the bearing is 340 degrees. Each further network adds a full turn,
                // which is the same bearing, so only the seed index separates them.
                float angle = 360f * index + 340f;
                int seedIndex = BarrierSeedBase + index;
                if (!FindDepthRangeSite(terrain, angle, seedIndex,
                        BarrierSearchMinRadius, BarrierSearchMaxRadius, BarrierSearchStep,
                        BarrierSiteAshDepthMin, BedAshDepthMax + 21f,
                        out Vector3 siteXZ)) continue;
                BarrierNetwork.Spawn(parent, terrain, new Vector2(siteXZ.x, siteXZ.z), seedIndex);
            }
        }

        // Crawlers, gated on CompanyPresence. Outside Sandbox the scenario's authored count
        // is placed around the origin (or toward the settlement outskirts); in Sandbox a
        // seeded pack throngs around the placed glass beds and the rest are wildcats.
        static void PlaceCrawlers(Transform parent, ITerrain terrain, Vector3[] bedSites)
        {
            if (!ScenarioDirector.Active.CompanyPresence) return; // Act 1: no pre-existing machines
            int i;
            ScenarioDef scenario = ScenarioDirector.Active;
            if (!scenario.Sandbox)
            {
                int authoredCrawlerCount = scenario.CrawlerCount;
                int authoredDenominator = System.Math.Max(1, authoredCrawlerCount);
                for (i = 0; i < authoredCrawlerCount; i++)
                {
                    // The count is floored at 1 to avoid dividing by zero. With 4 crawlers the
                    // bearings are 30, 120, 210 and 300 degrees (RichBedRigOffsetMax is reused as
                    // the 30 degree offset).
                    float baseAngle = 360f / authoredDenominator * i + RichBedRigOffsetMax;
                    float authoredMinRadius = CrawlerSearchMinRadius, authoredMaxRadius = CrawlerSearchMaxRadius;
                    int seedIndex = 6 + i;
                    if (scenario.SettlementOutskirts)
                    {
                        if (i == 0)
                        {
                            // The first crawler is a close scout.
                            baseAngle = 390f;
                            authoredMinRadius = ScoutSearchMinRadius;
                            authoredMaxRadius = ScoutSearchMaxRadius;
                        }
                        else if (authoredCrawlerCount > 2)
                        {
                            // The others fan out +/-70 degrees around the outskirts bearing.
                            int parkedIndex = i - 1;
                            // This spreads crawlers 1..n-1 evenly across -70..+70 degrees. With 4
                            // crawlers, progress is 0, 0.5 and 1, giving -70, 0 and +70. The n > 2
                            // guard keeps the divisor above zero.
                            float progress = (float)parkedIndex / (authoredCrawlerCount - 2);
                            baseAngle = SettlementOutskirtsBaseAngle + Mathf.Lerp(-InvasionFanHalfAngleDeg, InvasionFanHalfAngleDeg, progress);
                        }
                        else
                        {
                            baseAngle = SettlementOutskirtsBaseAngle;
                        }
                    }
                    // With LevelThreeArtSettings active, types go by index: 0 and 3 Survey, 1
                    // Cutter, 2, 4 and 5 Hauler, 6 and above Crawler.
                    MachineType type = !LevelThreeArtSettings.Active ? MachineType.Crawler
                        : i == 1 ? MachineType.Cutter
                        : i == 0 || i == 3 ? MachineType.Survey
                        : i == 2 || i == 4 || i == 5 ? MachineType.Hauler
                        : MachineType.Crawler;
                    CompanyRig crawler = null;
                    // Candidates must keep a 24 m gap from every one already tried.
                    var attemptedCenters = new List<Vector3>();
                    // The spawn happens inside the accept callback, so crawler is non-null exactly
                    // when this search returns true. The else branch depends on that.
                    if (!FindDepthRangeSite(terrain, baseAngle, seedIndex,
                            authoredMinRadius, authoredMaxRadius, CrawlerSearchStep,
                            CrawlerAshDepthMin, BedAshDepthMax + 21f, out Vector3 crawlerSiteXZ,
                            candidate =>
                            {
                                // This caps authored crawlers at AuthoredCrawlerFootprintAttempts
                                // (16) spawn tries each. Once the cap is hit, the rest of the walk
                                // only refuses candidates.
                                if (attemptedCenters.Count >= AuthoredCrawlerFootprintAttempts)
                                    return false;
                                for (int index = 0; index < attemptedCenters.Count; index++)
                                {
                                    Vector3 delta = candidate - attemptedCenters[index];
                                    if (delta.sqrMagnitude < 24f * 24f)
                                        return false;
                                }
                                attemptedCenters.Add(candidate);
                                crawler = CompanyRig.Spawn(parent, terrain, candidate, type,
                                    type == MachineType.Hauler ? baseAngle : 0f);
                                return crawler != null;
                            }))
                        Debug.LogWarning($"[Population] Authored crawler {i + 1}/{authoredCrawlerCount} has no supported site (seed {CinderConfig.Seed})");
                    else
                        crawler.GetComponent<Edible>().VictoryPrey = true; // authored crawlers are one-bite prey
                }
                return;
            }
            int packRange = CrawlerCountMax - CrawlerCountMin + 1;
            // Mathf.Abs keeps the modulo non-negative for negative seeds, so the count stays in
            // 4..6. The same pattern bounds the wildcats to 1..2 and the per-bed throng to 2..3.
            int crawlerCount = CrawlerCountMin + Mathf.Abs(CinderConfig.Seed + 4021) % packRange;
            int wildcatRange = CrawlerWildcatCountMax - CrawlerWildcatCountMin + 1;
            int crawlerWildcatCount = CrawlerWildcatCountMin + Mathf.Abs(CinderConfig.Seed + 4099) % wildcatRange;
            // Wildcats never exceed the pack size, so perBedCount cannot go negative.
            crawlerWildcatCount = Mathf.Min(crawlerWildcatCount, crawlerCount);
            int perBedCount = crawlerCount - crawlerWildcatCount;
            int bedThrongSpawned = 0;
            for (i = 0; i < bedSites.Length && perBedCount > 0; i++)
            {
                // Every placed bed gets its own crawlers idling on their claim.
                if (bedSites[i] == Vector3.zero) continue;
                int perBedRange = CrawlerPerBedMax - CrawlerPerBedMin + 1;
                int thronging = CrawlerPerBedMin + Mathf.Abs(CinderConfig.Seed + 4151 + i * 613) % perBedRange;
                thronging = Mathf.Min(thronging, perBedCount);
                for (int t = 0; t < thronging; t++)
                {
                    // deterministic offset on a ring around the bed site, facing the bed;
                    // skipped where the ash is too shallow or the ground too high
                    int seedIndex = 6 + bedThrongSpawned;
                    bedThrongSpawned++;
                    float ja = ValueNoise.Sample(i * 3.7f + t * 1.3f, 2.1f,
                        CinderConfig.Seed + seedIndex * 419) * Mathf.PI * 2f;
                    float jr = ValueNoise.Sample(i * 1.9f + t * 2.7f, 0.5f,
                        CinderConfig.Seed + seedIndex * 523);
                    float ring = Mathf.Lerp(CrawlerBedRingMin, CrawlerBedRingMax, jr);
                    Vector3 p = bedSites[i] + new Vector3(Mathf.Cos(ja) * ring, 0f, Mathf.Sin(ja) * ring);
                    // A skipped throng member is not replaced, but it still counts against
                    // perBedCount. Actual spawns can therefore fall below crawlerCount.
                    if (terrain.SampleAshDepth(p.x, p.z) < CrawlerAshDepthMin ||
                        terrain.SampleElevation01(p.x, p.z) > SiteMaxElevation01) continue;
                    Vector3 facingToBed = bedSites[i] - p;
                    CompanyRig.Spawn(parent, terrain, p, MachineType.Crawler,
                        Mathf.Atan2(facingToBed.x, facingToBed.z) * Mathf.Rad2Deg);
                }
                perBedCount -= thronging;
            }
            for (i = 0; i < crawlerWildcatCount; i++)
            {
                // Wildcats use the normal depth-window search; one that finds no site is dropped.
                float baseAngle = 360f / Mathf.Max(1, crawlerWildcatCount) * i + RichBedRigOffsetMax;
                int seedIndex = 6 + bedThrongSpawned;
                bedThrongSpawned++;
                if (!FindDepthRangeSite(terrain, baseAngle,
                        seedIndex, CrawlerSearchMinRadius, CrawlerSearchMaxRadius, CrawlerSearchStep,
                        CrawlerAshDepthMin, BedAshDepthMax + 21f, out Vector3 crawlerSiteXZ)) continue;
                CompanyRig.Spawn(parent, terrain, crawlerSiteXZ, MachineType.Crawler);
            }
        }

        /// <summary>
        /// Turns t to face targetXZ on the horizontal plane; no-op when the target is
        /// (almost) at t's position.
        /// </summary>
        static void FaceHorizontal(Transform t, Vector3 targetXZ)
        {
            Vector3 d = targetXZ - t.position; d.y = 0f;
            if (d.sqrMagnitude < 0.0001f) return;
            t.rotation = Quaternion.LookRotation(d.normalized, Vector3.up);
        }

        /// <summary>
        /// Glass beds: authored beds first, then seeded searches up to BedCount. Returns each
        /// bed's site (Vector3.zero on a placement failure) for the crawler packs.
        /// </summary>
        static Vector3[] PlaceGlassBeds(Transform parent, ITerrain terrain, float? biasBearingDeg = null)
        {
            var beds = new Vector3[BedCount];
            var placed = new List<Vector3>();
            // Scenarios 0 and 1 are the first-contact worlds. Their beds must pass the approach
            // check and keep a 52 m spacing.
            bool firstContactBed = ScenarioDirector.Active.Index == 0
                || ScenarioDirector.Active.Index == 1;

            // Authored GlassBed features first, in file order.
            int ownedBedFeatures = 0;
            foreach (var bed in LevelOverlay.ActiveFeatures(LevelOverlay.Kind.GlassBed))
            {
                // At most BedCount authored beds are kept. They fill slots 0.. in file order, and
                // the seeded search only fills the remaining slots.
                if (ownedBedFeatures >= BedCount)
                {
                    Debug.LogWarning("[Population] more authored glass beds than BedCount; extra ignored");
                    break;
                }
                // Authored value as the fallback; a nearby persisted bed still OVERRIDES it.
                var persisted = FindPersistedBed(bed.xz.x, bed.xz.y);
                float richness = persisted != null ? persisted.richness : bed.richness;
                GlassBed.Spawn(parent, terrain, bed.xz, richness, bed.xz);
                Vector3 bedSite = new Vector3(bed.xz.x, 0f, bed.xz.y);
                placed.Add(bedSite);
                beds[ownedBedFeatures++] = bedSite;
            }

            // First-contact beds must be approachable and stay at least 52 m from every
            // bed already placed.
            System.Func<Vector3, bool> beachWorthy = point =>
            {
                if (!TeachingBedApproach(terrain, point)) return false;
                foreach (var other in placed)
                    if ((point - other).sqrMagnitude < 52f * 52f) return false;
                return true;
            };
            // Slot index i fixes the bearing and seed (BedSeedBase + i), so a given slot lands on
            // the same site across runs with the same seed.
            for (int i = ownedBedFeatures; i < BedCount; i++)
            {
                float angle;
                if (biasBearingDeg.HasValue)
                {
                    // Beds anchor along the outskirts arc (-60/0/+60 across the three indices).
                    float t = i / 2f;
                    angle = Mathf.Lerp(biasBearingDeg.Value - BedSettlementBiasSpreadDeg,
                        biasBearingDeg.Value + BedSettlementBiasSpreadDeg, t);
                }
                else
                    angle = 120f * i + 20f;
                int seedIndex = BedSeedBase + i;
                bool found = FindDepthRangeSite(terrain, angle, seedIndex,
                    BedSearchMinRadius, BedSearchMaxRadius, BedSearchStep,
                    BedAshDepthMin, BedAshDepthMax, out Vector3 siteXZ, firstContactBed ? beachWorthy : null);
                // The fallback sweeps twelve bearings 30 degrees apart out to 460.8 m with no
                // upper depth limit. The 52 m spacing and approach check still apply.
                if (!found && firstContactBed)
                    for (int shift = 0; shift < 360 && !found; shift += 30)
                        found = FindDepthRangeSite(terrain, angle + shift, seedIndex,
                            BedSearchMinRadius, Mathf.Min(600f, 460.8f),
                            BedSearchStep, BedAshDepthMin, float.PositiveInfinity, out siteXZ, beachWorthy);
                if (!found)
                {
                    if (firstContactBed)
                        Debug.LogWarning($"[TeachingBed] no usable site for bed {i}");
                    continue;
                }
                placed.Add(siteXZ);
                beds[i] = siteXZ;
                var site = new Vector2(siteXZ.x, siteXZ.z);
                Vector2? legacySite = null;
                // The legacy site comes from the same search without the approach filter, so beds
                // persisted under that site keep their saved richness.
                if (firstContactBed && FindDepthRangeSite(terrain, angle, seedIndex,
                        BedSearchMinRadius, BedSearchMaxRadius, BedSearchStep,
                        BedAshDepthMin, BedAshDepthMax, out Vector3 postFixSite))
                    legacySite = new Vector2(postFixSite.x, postFixSite.z);
                // Persisted state is looked up at the live site first, then at the legacy site,
                // and otherwise keyed to the live site.
                Vector2 persistSite = ResolveBedPersistence(site, legacySite);
                float richness = FindPersistedBedRichness(persistSite.x, persistSite.y);
                GlassBed.Spawn(parent, terrain, site, richness, persistSite);
            }
            return beds;
        }

        static bool TeachingBedApproach(ITerrain terrain, Vector3 center)
        {
            float anchorY = GlassBed.SampleAnchorHeight(terrain, new Vector2(center.x, center.z));
            for (int x = -24; x <= 24; x += 4)
                for (int z = -24; z <= 24; z += 4)
                {
                    // Inner disc of radius 24 m on a 4 m grid. Every sample needs swimmable ash
                    // and low elevation, and must lie within 35 m of the bed anchor in 3D, which
                    // limits how steep the surface can be.
                    if (x * x + z * z > 24 * 24) continue;
                    if (terrain.SampleAshDepth(center.x + x, center.z + z)
                            < WyrmController.MinimumAvoidanceAshDepth ||
                        terrain.SampleElevation01(center.x + x, center.z + z) > SiteMaxElevation01)
                        return false;
                    float dy = terrain.SampleAshSurface(center.x + x, center.z + z) - anchorY;
                    if (x * x + z * z + dy * dy > 35f * 35f) return false;
                }
            // The ring between 24 m and 48 m must stay on swimmable ash.
            for (int x = -48; x <= 48; x += 4)
                for (int z = -48; z <= 48; z += 4)
                {
                    int d2 = x * x + z * z;
                    // Only the annulus between 24 m and 48 m is checked here, because the inner
                    // disc was already tested.
                    if (d2 > 48 * 48 || d2 <= 24 * 24) continue;
                    if (terrain.SampleAshDepth(center.x + x, center.z + z) <
                        WyrmController.MinimumAvoidanceAshDepth) return false;
                }
            return true;
        }

        static Vector2 ResolveBedPersistence(Vector2 site, Vector2? legacySite)
        {
            if (FindPersistedBed(site.x, site.y) != null || !legacySite.HasValue) return site;
            Vector2 legacy = legacySite.Value;
            return FindPersistedBed(legacy.x, legacy.y) != null ? legacy : site;
        }

        static float FindPersistedBedRichness(float x, float z) =>
            FindPersistedBed(x, z)?.richness ?? DefaultBedRichness;

        static RunPersistence.BedState FindPersistedBed(float x, float z)
        {
            var persisted = RunPersistence.Data.beds;
            float persistedMatchRadiusSq = BedPersistMatchRadius * BedPersistMatchRadius;
            for (int i = 0; i < persisted.Count; i++)
            {
                var bed = persisted[i];
                float dx = bed.x - x, dz = bed.z - z;
                if (dx * dx + dz * dz <= persistedMatchRadiusSq) return bed;
            }
            return null;
        }

        /// <summary>
        /// Rich persisted beds (richness &gt; RichBedRichnessThreshold) get a company rig
        /// standing beside them, within RichBedRigOffsetMax of the bed, deterministic from
        /// the seed and the bed's own persisted xz.
        /// </summary>
        static void PlaceCompanyForRichBeds(Transform parent, ITerrain terrain)
        {
            if (!ScenarioDirector.Active.CompanyPresence) return; // richness is a company-node stat
            var beds = RunPersistence.Data.beds;
            for (int i = 0; i < beds.Count; i++)
            {
                var bed = beds[i];
                // Only richness strictly above 0.5 qualifies.
                if (bed.richness <= RichBedRichnessThreshold) continue;
                float o1 = ValueNoise.Sample(bed.x * 0.013f + i * 2.7f, bed.z * 0.017f, CinderConfig.Seed + i * 673);
                float o2 = ValueNoise.Sample(bed.x * 0.019f + i * 1.3f, bed.z * 0.011f, CinderConfig.Seed + i * 811);
                float angle = o1 * Mathf.PI * 2f;
                float radius = o2 * RichBedRigOffsetMax;
                // The offset angle and radius are seeded per bed index and position. A rig can end
                // up anywhere from 0 to 30 m from its bed.
                Vector3 p = new Vector3(bed.x + Mathf.Cos(angle) * radius, 0f, bed.z + Mathf.Sin(angle) * radius);
                CompanyRig.Spawn(parent, terrain, p, MachineType.Rig);
            }
        }

        /// <summary>
        /// Bounded site search shared by the spawners: SiteSearchAttempts bearings from
        /// angleDeg (each stepped and jittered deterministically), each walked outward within
        /// [minRadius,maxRadius] at the given step, accepting the first point whose ash depth
        /// falls in [depthMin,depthMax), whose elevation is at most SiteMaxElevation01, that
        /// no authored zone excludes and that acceptSite (when given) accepts.
        /// </summary>
        static bool FindDepthRangeSite(ITerrain terrain, float angleDeg, int seedIndex,
            float minRadius, float maxRadius, float step,
            float depthMin, float depthMax, out Vector3 xz,
            System.Func<Vector3, bool> acceptSite = null)
        {
            // Up to SiteSearchAttempts (6) bearings; each walks every step from minRadius to
            // maxRadius inclusive, so a 150..450 search at step 6 samples 51 radii per bearing.
            // Points are taken relative to the world origin, not the player.
            for (int attempt = 0; attempt < SiteSearchAttempts; attempt++)
            {
                // jitter the bearing per attempt so a ruled-out sector never repeats
                float j = (ValueNoise.Sample(seedIndex * 7.1f + attempt * 3.3f, attempt * 1.1f,
                    CinderConfig.Seed + seedIndex * 353 + attempt * 61) - 0.5f) * SiteSearchJitterDeg;
                // Attempt k turns the bearing k * 17 degrees plus a seeded jitter in [-25, +25),
                // so six attempts spread over roughly 85 degrees, plus or minus the jitter.
                float angle = (angleDeg + attempt * SiteSearchAngleStepDeg + j) * Mathf.Deg2Rad;
                var dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                for (float r = minRadius; r <= maxRadius; r += step)
                {
                    float px = dir.x * r, pz = dir.y * r;
                    float d = terrain.SampleAshDepth(px, pz);
                    // The depth window is half-open: depthMin is accepted, depthMax is not.
                    // Callers that pass float.PositiveInfinity as depthMax accept any depth at or
                    // above depthMin.
                    if (d >= depthMin && d < depthMax && terrain.SampleElevation01(px, pz) <= SiteMaxElevation01 &&
                        !LevelOverlay.ExcludesPoint(px, pz))
                    {
                        var candidate = new Vector3(px, 0f, pz);
                        // acceptSite may have side effects, such as spawning a rig. A false return
                        // moves the walk on to the next radius instead of ending the search.
                        if (acceptSite == null || acceptSite(candidate))
                        {
                            xz = candidate;
                            return true;
                        }
                    }
                }
            }
            // On failure xz is Vector3.zero. Callers store that as their "not placed" marker in
            // the site arrays.
            xz = default;
            return false;
        }
    }
}
