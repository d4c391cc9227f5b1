/*
 * Runs one scripted bench, chosen by a string id, against the live world. Begin builds the host
 * object, sets up per-process save files and synthetic save fixtures from command-line flags, and
 * decides whether GameFlow screens are skipped. Each frame, Update sends the "flow" bench straight
 * to RunFlowBench. Every other id waits in TickWaitForWorld until a wyrm and a built terrain mesh
 * exist, then is teleported, set up by SetupBench and run by RunCurrentBench while the stage is
 * Running. The two spiral searches and the combat and turn clearance trackers share _teleportXZ,
 * _forwardDir and a 0.6 clearance gate.
 */
using System;
using System.Diagnostics;
using System.IO;
using Cinder.Flow;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Cinder
{
    [DefaultExecutionOrder(-100)]
    public sealed partial class BenchDriver : MonoBehaviour
    {
        public bool Done { get; private set; }
        public bool Passed { get; private set; }
        /// <summary>
        /// The flow bench has no world-wait stage, so it counts as started at once; every other id
        /// counts once _stage is no longer the enum's default value.
        /// </summary>
        public bool HasStarted => _benchId == "flow" || _stage != default(Stage);
        /// <summary>
        /// For the flow bench this holds unscaled time capped at 0.25 s per frame; for other ids it
        /// holds scaled deltaTime summed while Running, and it is reset to zero on entering
        /// Running.
        /// </summary>
        public float ElapsedSeconds => _benchTimer;
        public static bool BenchActive { get; private set; }

        public static BenchDriver Begin(string benchId)
        {
            var go = new GameObject("BenchDriver-" + benchId);
            var driver = go.AddComponent<BenchDriver>();
            driver._benchId = benchId;
            // The camera-motion recorder is attached only when the flag is on the command line.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-cinderCameraMotion") >= 0)
                driver.gameObject.AddComponent<CameraMotionEvidence>().Init(driver, benchId);
            // The evolution transition is only honoured for campaign-clear and crystal-coil, and
            // only with the flag.
            driver._campaignTransition = (benchId == "campaign-clear" || benchId == "crystal-coil")
                && Array.IndexOf(Environment.GetCommandLineArgs(), "-cinderEvolutionTransition") >= 0;
            bool campaignL4 = benchId == "campaign-clear"
                && Array.IndexOf(Environment.GetCommandLineArgs(), "-cinderCampaignL4") >= 0;
            // These runs cross scene loads, so the host must survive them. In batch mode the save
            // goes to a file named with the process id, so parallel batch runs each write their
            // own file.
            if (driver._campaignTransition || campaignL4)
            {
                Object.DontDestroyOnLoad(go);
                if (Application.isBatchMode)
                {
                    Directory.CreateDirectory("Proof");
                    RunPersistence.UseIsolatedBatchSave(Path.Combine("Proof", "evolution-save-" + Process.GetCurrentProcess().Id + ".json"));
                }
            }
            // When crystal-coil also has the transition flag, this call runs after the
            // evolution-save call above.
            if (benchId == "crystal-coil" && Application.isBatchMode)
            {
                Directory.CreateDirectory("Proof");
                RunPersistence.UseIsolatedBatchSave(Path.Combine("Proof", "crystal-save-" + Process.GetCurrentProcess().Id + ".json"));
            }
            BenchActive = true;
            if (benchId == "crystal-coil" || benchId == "settler" || benchId == "l3-hub" || benchId == "campaign-scout"
                || benchId == "campaign-teaching" || benchId == "campaign-crash" || benchId == "campaign-clear")
            {
                // Stashing twice would overwrite the stashed real save, so an existing stash stops
                // the fixture with an exception.
                if (SaveStash.IsStashed)
                    throw new InvalidOperationException("Existing save recovery blocks campaign fixture");
                SaveStash.Stash();
                // Scenario choice: crystal-coil gives 1 with -cinderCoilL2 and 0 without; other
                // fixture ids give 3 when campaignL4 holds (campaign-clear plus -cinderCampaignL4)
                // and 2 otherwise, so settler gives 2.
                int scenario = benchId == "crystal-coil"
                    ? (Array.IndexOf(Environment.GetCommandLineArgs(), "-cinderCoilL2") >= 0 ? 1 : 0)
                    : (campaignL4 ? 3 : 2);
                SaveStash.WriteSynthetic(scenario, 1, true);
                // Writes are switched off before Load reads the synthetic save into
                // RunPersistence.Data, and the log line then shows which scenario index was
                // loaded.
                RunPersistence.SuppressWrites = true;
                RunPersistence.Load();
                UnityEngine.Debug.Log($"[CampaignFixture] scenario={RunPersistence.Data.scenarioIndex} stash={SaveStash.IsStashed} owned={SaveStash.StashedByThisProcess} path={SaveStash.SavePath}");
            }
            if (benchId == "flow")
            {
                Object.DontDestroyOnLoad(go);
                if (Application.isBatchMode)
                {
                    Directory.CreateDirectory("Proof");
                    RunPersistence.UseIsolatedBatchSave(Path.Combine("Proof", "flow-save-" + Process.GetCurrentProcess().Id + ".json"));
                }
                // Only the flow bench shows screens, forced on, with the intro marked as seen;
                // every other id skips them.
                GameFlow.SkipScreens = false;
                GameFlow.ScreensForcedOn = true;
                RunPersistence.SuppressWrites = true;
                RunPersistence.Data.introSeen = true;
            }
            else
            {
                GameFlow.SkipScreens = true;
            }
            return driver;
        }

        private void OnDestroy()
        {
            // Unhooks every subscription the benches may have made. Consumed is removed only when
            // _watchingConsumed records that it was added.
            RenderPipelineManager.endCameraRendering -= SampleSettlerBounds;
            if (_watchingConsumed)
                WyrmFeeding.Consumed -= OnConsumed;
            RestoreCombatConfig();
            if (_benchId == "growth" || _benchId == "mantle-growth")
            {
                // Growth benches get the wyrm and growth-reference components re-enabled when the
                // driver goes away.
                if (_wyrm != null) _wyrm.enabled = true;
                if (_growthReference != null) _growthReference.enabled = true;
            }
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            if (_benchId == "flow")
            {
                // Once the flow bench reaches Finished, its timer stops and it is no longer
                // driven.
                if (_stage == Stage.Finished) return;
                _benchTimer += Mathf.Min(Time.unscaledDeltaTime, 0.25f);
                RunFlowBench();
                return;
            }
            // Only WaitForWorld and Running do work here; any other stage leaves the frame idle.
            switch (_stage)
            {
                case Stage.WaitForWorld:
                    TickWaitForWorld();
                    return;
                case Stage.Running:
                    _benchTimer += dt;
                    _frames++;
                    // _dtMax keeps the worst frame time seen while Running.
                    if (dt > _dtMax) _dtMax = dt;
                    RunCurrentBench(dt);
                    return;
            }
        }

        /// <summary>
        /// Polled once per frame; the lookups repeat until both objects exist.
        /// </summary>
        private void TickWaitForWorld()
        {
            if (_wyrm == null) _wyrm = Object.FindAnyObjectByType<WyrmController>();
            if (_terrain == null)
            {
                var found = Object.FindAnyObjectByType<AshTerrainGenerator>();
                if (found != null) _terrain = found;
            }
            if (_wyrm == null || _terrain == null) return;
            // A generator with no mesh assigned yet is not ready, so setup waits for the next
            // frame.
            if (_terrain is AshTerrainGenerator ash && ash.GetComponent<MeshFilter>().sharedMesh == null) return;
            // Bench objects are spawned under the wyrm's parent, for example the Mantle rig and
            // the living-corridor layout.
            _worldRoot = _wyrm.transform.parent;
            // Campaign, crystal-coil and l3-hub benches start at the natural spawn; all other ids
            // are moved to a searched bench spot first.
            if (_benchId != "crystal-coil" && _benchId != "l3-hub" && _benchId != "campaign-scout"
                && _benchId != "campaign-teaching" && _benchId != "campaign-crash" && _benchId != "campaign-clear")
                TeleportToBenchSpot();
            SetupBench();
            // SetupBench fails unknown or unsupported benches through Finish, and this check keeps
            // them out of Running.
            if (Done) return;
            // The timer restarts so time spent waiting for the world is not counted in bench
            // timings.
            _benchTimer = 0f;
            _stage = Stage.Running;
            if (_benchId == "campaign-scout" || _benchId == "campaign-teaching" || _benchId == "campaign-crash" || _benchId == "campaign-clear")
            {
                LogInfo($"authored L{RunPersistence.Data.scenarioIndex + 1} ready at natural hatch {_wyrm.HeadPosition}");
                return;
            }
            if (_benchId == "crystal-coil")
            {
                LogInfo("crystal diagnostic world ready; placement policy is recorded by its selected fixture");
                return;
            }
            LogInfo($"world ready; wyrm teleported to ({_teleportXZ.x:0.#}, {_teleportXZ.y:0.#}), corridor heading ({_forwardDir.x:0.##}, {_forwardDir.z:0.##})");
        }

        /// <summary>
        /// Samples every 8 m from 8 m out to CorridorLength. Each sample needs at least 4 m of ash,
        /// elevation01 under 0.05 and no liquid. The start point itself is not sampled here;
        /// FindBenchSpot checks it with a 14 m ash limit.
        /// </summary>
        private static bool CorridorClear(ITerrain terrain, Vector2 spot, Vector3 heading)
        {
            for (float d = 8f; d <= CorridorLength; d += 8f)
            {
                float x = spot.x + heading.x * d, z = spot.y + heading.z * d;
                if (terrain.SampleAshDepth(x, z) < 4f) return false;
                if (terrain.SampleElevation01(x, z) >= 0.05f) return false;
                if (LiquidHazard.InLiquid(new Vector3(x, 0f, z))) return false;
            }
            return true;
        }

        /// <summary>
        /// Tries yaws 0, 30, 60 and so on, and keeps the first clear one. With x = sin and z = cos,
        /// yaw 0 points along +Z and yaw 90 along +X, the same convention Quaternion.Euler yaw
        /// uses. With no clear heading it reports false and Vector3.forward.
        /// </summary>
        private static bool TryFindClearHeading(ITerrain terrain, Vector2 spot, out float yawDeg, out Vector3 heading)
        {
            for (int k = 0; k < CorridorHeadingCandidates; k++)
            {
                float yaw = k * 30f;
                float rad = yaw * Mathf.Deg2Rad;
                var dir = new Vector3(Mathf.Sin(rad), 0f, Mathf.Cos(rad));
                if (CorridorClear(terrain, spot, dir))
                {
                    yawDeg = yaw;
                    heading = dir;
                    return true;
                }
            }
            yawDeg = 0f;
            heading = Vector3.forward;
            return false;
        }

        /// <summary>
        /// Walks a square spiral of grid cells out from the origin, TeleportSearchStep apart. The
        /// visited cells run (0,0), (1,0), (1,1), (0,1), (-1,1), (-1,0), (-1,-1), (0,-1), (1,-1),
        /// (2,-1), (2,0) and so on. The first cell with more than 14 m of ash, low elevation, no
        /// liquid and a clear heading wins.
        /// </summary>
        private static Vector2 FindBenchSpot(ITerrain terrain, out float yawDeg, out Vector3 heading)
        {
            int i = 0, j = 0, dx = 0, segment = -1;
            for (int t = 0; t < TeleportMaxRingSteps; t++)
            {
                float x = i * TeleportSearchStep, z = j * TeleportSearchStep;
                if (terrain.SampleAshDepth(x, z) > 14f && terrain.SampleElevation01(x, z) < 0.05f
                    && !LiquidHazard.InLiquid(new Vector3(x, 0f, z))
                    && TryFindClearHeading(terrain, new Vector2(x, z), out yawDeg, out heading))
                    return new Vector2(x, z);
                // Turns the walk at each spiral corner: i == j covers the (1,1) and (-1,-1)
                // corners, i == -j with i < 0 covers (-1,1), and i == 1 - j with i > 0 covers
                // (1,0) and (2,-1). At a corner (dx, segment) rotates to (-segment, dx).
                if (i == j || i < 0 && i == -j || i > 0 && i == 1 - j) { int tmp = dx; dx = -segment; segment = tmp; }
                i += dx; j += segment;
            }
            // With no cell found within TeleportMaxRingSteps, the origin and +Z are returned and
            // the teleport still happens there.
            yawDeg = 0f;
            heading = Vector3.forward;
            return Vector2.zero;
        }

        private void TeleportToBenchSpot()
        {
            _teleportXZ = FindBenchSpot(_terrain, out float yaw, out Vector3 heading);
            // For subsurface, the steep-slope flag replaces the spiral result, and TerrainRoute
            // replaces both, so the last branch that applies wins.
            if (_benchId == "subsurface" && Array.IndexOf(Environment.GetCommandLineArgs(), "-cinderUnderworldSteep") >= 0)
                _teleportXZ = FindUnderworldSlope(out yaw, out heading);
            if (_benchId == "subsurface" && TerrainRoute && _terrain is AshTerrainGenerator ash)
            {
                // The route start is the underworld channel's z and heading at x = -112.
                _teleportXZ = new Vector2(-112f, ash.Underworld.ChannelZ(-112f));
                yaw = ash.Underworld.HeadingYaw(-112f);
                heading = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            }
            float surface = _terrain.SampleAshSurface(_teleportXZ.x, _teleportXZ.y);
            // The wyrm is placed 10 m below the ash surface at the chosen spot.
            var spot = new Vector3(_teleportXZ.x, surface - 10f, _teleportXZ.y);
            BenchDriver.WyrmReflect.Teleport(_wyrm, spot, yaw, 10f);
            // _forwardDir is used later by AheadXZ, the surface setups and arena relocation.
            _forwardDir = heading;
        }

        /// <summary>
        /// Scans a 41 by 41 grid from -160 to 160 in 8 m steps. Only points with a rock slope
        /// steeper than tan 15° (about 0.268) count.
        /// </summary>
        private Vector2 FindUnderworldSlope(out float yawDeg, out Vector3 heading)
        {
            // bestSlope starts at the 15° threshold and rises with each accepted point, so a later
            // candidate must be steeper than the last one accepted.
            float bestSlope = Mathf.Tan(15f * Mathf.Deg2Rad);
            Vector2 bestStart = Vector2.zero, bestDir = Vector2.zero;
            for (int z = -160; z <= 160; z += 8)
            for (int x = -160; x <= 160; x += 8)
            {
                // Central differences over ±1 m, halved, give rise per metre. For example, heights
                // 10 and 9.4 on either side give 0.3, about 16.7°.
                var gradient = new Vector2(
                    (_terrain.SampleRockHeight(x + 1, z) - _terrain.SampleRockHeight(x - 1, z)) * 0.5f,
                    (_terrain.SampleRockHeight(x, z + 1) - _terrain.SampleRockHeight(x, z - 1)) * 0.5f);
                if (gradient.magnitude <= bestSlope) continue;
                // The gradient points uphill, so the corridor starts 40 m downhill of the steep
                // point and climbs through it.
                Vector2 dir = gradient.normalized;
                Vector2 start = new Vector2(x, z) - dir * 40f;
                bool covered = true;
                // Checks 31 samples, 4 m apart, over 120 m. Each needs at least 14 m of ash and no
                // liquid, or the candidate is dropped.
                for (float s = 0f; s <= 120f; s += 4f)
                {
                    Vector2 p = start + dir * s;
                    if (_terrain.SampleAshDepth(p.x, p.y) < 14f || LiquidHazard.InLiquid(new Vector3(p.x, 0f, p.y)))
                    {
                        covered = false;
                        break;
                    }
                }
                if (covered)
                {
                    bestSlope = gradient.magnitude;
                    bestStart = start;
                    bestDir = dir;
                }
            }
            if (bestDir == Vector2.zero)
                throw new InvalidOperationException("No buried 15-degree slope corridor found; steep coverage not established");
            heading = new Vector3(bestDir.x, 0f, bestDir.y);
            // Atan2(x, z) turns the heading back into a yaw in degrees, using the same convention
            // as TryFindClearHeading.
            yawDeg = Mathf.Atan2(heading.x, heading.z) * Mathf.Rad2Deg;
            LogInfo($"steep diagnostic corridor starts {bestStart}, heading {heading}, surveyed rock slope {Mathf.Atan(bestSlope) * Mathf.Rad2Deg:F2}deg at 40m; minimum sampled ash cover 14m over 120m");
            return bestStart;
        }

        private void SetupBench()
        {
            switch (_benchId)
            {
                case "crystal-coil": SetupCrystalCoil(); return;
                case "settler": SetupSettlers(); return;
                case "convoy-attack": SetupConvoyAttack(); return;
                case "campaign-clear":
                case "campaign-crash":
                case "campaign-scout":
                case "campaign-teaching":
                    SetupCampaignScout(); return;
                case "l3-hub": SetupLevelThreeHub(); return;
                case "mantle-transit": SetupTransit(); return;
                case "forward-hit": SetupForwardHit(); return;
                case "mantle":
                case "jump-eat":
                    SetupJumpEat(); return;
                case "dive-erupt-eat": SetupDiveEruptEat(); return;
                case "flyer-catch": SetupFlyerCatch(); return;
                case "actions": SetupActions(); return;
                case "living-corridor":
                    // The living corridor builds its own layout and start. A failed build fails
                    // the bench before Running.
                    if (!LivingCorridorLayout.Build(_worldRoot, _terrain, out Vector3 corridorStart, out Vector3 corridorHeading))
                    {
                        Finish(false, "no supported living corridor or pilot effects disabled");
                        return;
                    }
                    // The final argument is 0 here, whereas the searched spawn teleport passes 10.
                    BenchDriver.WyrmReflect.Teleport(_wyrm, corridorStart, Mathf.Atan2(corridorHeading.x, corridorHeading.z) * Mathf.Rad2Deg, 0f);
                    // Distance is measured from the corridor start on the XZ plane by
                    // RunLivingCorridor.
                    _groundSurfaceStart = _groundSurfacePrevious = corridorStart;
                    _groundSurfaceDistance = 0f;
                    return;
                case "ground-surface": SetupGroundSurface(); return;
                case "subsurface":
                {
                    _subsurfacePhase = 0;
                    string[] args = Environment.GetCommandLineArgs();
                    int stageArg = Array.IndexOf(args, "-cinderUnderworldStage");
                    // Without the flag, the wyrm keeps its current growth stage. A flag with a
                    // missing, non-integer or out-of-range value throws instead of running at a
                    // wrong stage.
                    if (stageArg < 0) return;
                    if (stageArg + 1 >= args.Length || !int.TryParse(args[stageArg + 1], out int stage)
                        || stage < 0 || stage >= CinderConfig.StageMassThresholds.Length)
                        throw new ArgumentException("Invalid -cinderUnderworldStage");
                    _wyrm.ForceStage(stage);
                    LogInfo($"forced underworld diagnostic growth stage {stage}");
                    return;
                }
                case "demo-track": SetupDemoTrack(); return;
                case "approach": SetupApproach(); return;
                case "audio": SetupAudio(); return;
                case "head-sheet": SetupHeadSheet(); return;
                case "wyrm-combat": SetupWyrmCombat(); return;
                case "wyrm-turns": SetupWyrmTurns(); return;
                case "mantle-growth":
                case "growth":
                    SetupGrowth(); return;
                default:
                    // An unknown id fails here, so no case for it is needed in RunCurrentBench.
                    Finish(false, "unknown bench id '" + _benchId + "'");
                    break;
            }
        }

        private void RunCurrentBench(float dt)
        {
            // The ids here match those in SetupBench; the campaign variants share one runner, as
            // do mantle and jump-eat, and growth and mantle-growth.
            switch (_benchId)
            {
                case "crystal-coil": RunCrystalCoil(dt); return;
                case "settler": RunSettlers(); return;
                case "convoy-attack": RunConvoyAttack(); return;
                case "campaign-clear":
                case "campaign-crash":
                case "campaign-scout":
                case "campaign-teaching":
                    RunCampaignScout(dt); return;
                case "l3-hub": RunLevelThreeHub(dt); return;
                case "mantle-transit": RunTransit(); return;
                case "forward-hit": RunForwardHit(dt); return;
                case "mantle":
                case "jump-eat":
                    RunJumpEat(dt); return;
                case "dive-erupt-eat": RunDiveEruptEat(dt); return;
                case "flyer-catch": RunFlyerCatch(dt); return;
                case "actions": RunActions(dt); return;
                case "living-corridor": RunLivingCorridor(); return;
                case "ground-surface": RunGroundSurface(); return;
                case "subsurface": RunSubsurface(dt); return;
                case "demo-track": RunDemoTrack(dt); return;
                case "approach": RunApproach(dt); return;
                case "audio": RunAudio(dt); return;
                case "head-sheet": RunHeadSheet(dt); return;
                case "wyrm-combat": RunWyrmCombat(dt); return;
                case "wyrm-turns": RunWyrmTurns(dt); return;
                case "mantle-growth":
                case "growth":
                    RunGrowth(); return;
            }
        }

        private void SetupGroundSurface()
        {
            Vector3 head = _wyrm.HeadPosition;
            // Lifts the head from its buried spawn depth to the ash surface and faces it along the
            // corridor heading.
            head.y = _terrain.SampleAshSurface(head.x, head.z);
            BenchDriver.WyrmReflect.Teleport(_wyrm, head, Mathf.Atan2(_forwardDir.x, _forwardDir.z) * Mathf.Rad2Deg, 0f);
            _groundSurfaceStart = _groundSurfacePrevious = head;
            _groundSurfaceDistance = 0f;
        }

        private void RunLivingCorridor()
        {
            // t is negative during the settle period. Steps taken then are not counted, and
            // throttle is pulsed only during the first 0.25 s after settling.
            float t = _benchTimer - HeadSheetSettleSeconds;
            WyrmController.Scripted = new WyrmController.ScriptedControls { Rise = true, Throttle = t >= 0f && t < 0.25f };
            Vector3 head = _wyrm.HeadPosition;
            if (t >= 0f)
                _groundSurfaceDistance += Vector2.Distance(new Vector2(head.x, head.z), new Vector2(_groundSurfacePrevious.x, _groundSurfacePrevious.z));
            // The previous position is updated even before settling, so the first counted step is
            // one frame of motion rather than a jump from the start point.
            _groundSurfacePrevious = head;
            if (t < 12f) return;
            var spores = Object.FindAnyObjectByType<MushroomSpores>();
            var lava = Object.FindAnyObjectByType<LavaSurfaceLife>();
            // At t = 12 s the bench passes only with more than JumpEatAheadDistance travelled, at
            // least two spore bursts and at least two lava events. A missing spore or lava object
            // fails it.
            bool ok = _groundSurfaceDistance > JumpEatAheadDistance
                      && spores != null && spores.BurstCount >= 2
                      && lava != null && lava.EventCount >= 2;
            Finish(ok, $"corridor distance {_groundSurfaceDistance:F2}m; spore bursts {spores?.BurstCount}; lava events {lava?.EventCount}; visual and performance review required");
        }

        private void RunGroundSurface()
        {
            float t = _benchTimer - HeadSheetSettleSeconds;
            // Steer schedule after settling: straight until 2 s, -0.5 until 4 s, +0.5 until 8 s,
            // -0.5 until 10 s, then straight.
            float steer = t < 2f ? 0f : t < 4f ? -0.5f : t < 8f ? 0.5f : t < 10f ? -0.5f : 0f;
            WyrmController.Scripted = new WyrmController.ScriptedControls { Rise = true, Throttle = t >= 0f && t < 0.25f, Steer = t < 0f ? 0f : steer };
            Vector3 head = _wyrm.HeadPosition;
            if (t >= 0f)
            {
                // Any frame after settling that is off the Surface depth state fails the route at
                // once.
                if (_wyrm.Depth != DepthState.Surface)
                {
                    Finish(false, $"surface route left Surface: {_wyrm.Depth}, depth {_wyrm.DepthMeters:F3}m");
                    return;
                }
                _groundSurfaceDistance += Vector2.Distance(new Vector2(head.x, head.z), new Vector2(_groundSurfacePrevious.x, _groundSurfacePrevious.z));
            }
            _groundSurfacePrevious = head;
            // At 11 s it passes when more than 5 m was covered on the XZ plane.
            if (t >= 11f)
                Finish(_groundSurfaceDistance > 5f, $"surface route distance {_groundSurfaceDistance:F2}m, start {_groundSurfaceStart}, end {head}; visual review required");
        }

        private void SetupTransit()
        {
            Vector3 head = _wyrm.HeadPosition;
            head.y = _terrain.SampleAshSurface(head.x, head.z);
            BenchDriver.WyrmReflect.Teleport(_wyrm, head, Mathf.Atan2(_forwardDir.x, _forwardDir.z) * Mathf.Rad2Deg, 0f);
            // Forces growth stage 0, then spawns a rig 20 m ahead along the corridor heading.
            _wyrm.ForceStage(0);
            var rig = CompanyRig.Spawn(_worldRoot, _terrain, AheadXZ(20f), MachineType.Rig, 0f);
            if (rig == null)
            {
                Finish(false, "no supported Mantle site");
                return;
            }
            rig.name = BenchTargetName;
            _transitDrive = rig.GetComponent<MantleDrive>();
            // _transitOrigin records the rig's starting position.
            _transitOrigin = rig.transform.position;
            // A missing drive or one that is not Ready fails setup, so Running is never entered.
            if (_transitDrive == null || !_transitDrive.Ready)
                Finish(false, "live Mantle drive absent");
        }

        private void SampleCombatBodies()
        {
            // dt is floored at AudioTextureGainMin, because LogClearanceDrop divides by it.
            float dt = Mathf.Max(Time.deltaTime, AudioTextureGainMin);
            var pb = _wyrm.Body;
            if (pb != null)
            {
                _combatPeakPlayer = Mathf.Max(_combatPeakPlayer, pb.Articulation.PeakDisplacement);
                float pc = MinRingClearance(pb, out int pci, out int pcj);
                // A drop is logged only when it sets a new minimum and is under the 0.6 gate, so
                // each line reports a worse value than the last.
                if (pc < _combatMinClearancePlayer && pc < 0.6f)
                    LogClearanceDrop("player", pc, pci, pcj, pb,
                        ref _combatPrevFwdPlayer, ref _combatPrevPosPlayer, dt);
                _combatMinClearancePlayer = Mathf.Min(_combatMinClearancePlayer, pc);
                // While clearance is under AudioDuckAttackWindow, up to 40 frames are traced per
                // body.
                if (pc < AudioDuckAttackWindow && _combatPlayerTraceFrames < 40)
                {
                    _combatPlayerTraceFrames++;
                    LogInfo($"player trace f={Time.frameCount} dt={Time.deltaTime:0.000} ts={Time.timeScale:0.00} pos={pb.transform.position:F3} fwd={pb.transform.forward:F2} speed={_wyrm.Speed01:0.00} crawl={_wyrm.Crawling} rev={_wyrm.Reversing} depth={_wyrm.Depth} samples {pb.DebugPathSamples(8)}");
                }
                // The previous forward and position are stored after logging, so LogClearanceDrop
                // compares against the last frame.
                _combatPrevFwdPlayer = pb.transform.forward;
                _combatPrevPosPlayer = pb.transform.position;
            }
            var rb = _combatRival != null ? _combatRival.Body : null;
            if (rb != null)
            {
                _combatPeakRival = Mathf.Max(_combatPeakRival, rb.Articulation.PeakDisplacement);
                float rc = MinRingClearance(rb, out int ri, out int rj);
                if (rc < _combatMinClearanceRival && rc < 0.6f)
                    LogClearanceDrop("rival", rc, ri, rj, rb,
                        ref _combatPrevFwdRival, ref _combatPrevPosRival, dt);
                if (rc < AudioDuckAttackWindow && _combatRivalTraceFrames < 40)
                {
                    _combatRivalTraceFrames++;
                    LogInfo($"rival trace f={Time.frameCount} dt={Time.deltaTime:0.000} pos={rb.transform.position:F2} fwd={rb.transform.forward:F2} state={_combatRival.DebugState} samples {rb.DebugPathSamples(8)}");
                }
                _combatMinClearanceRival = Mathf.Min(_combatMinClearanceRival, rc);
                _combatPrevFwdRival = rb.transform.forward;
                _combatPrevPosRival = rb.transform.position;
            }
        }

        private void LogClearanceDrop(string who, float c, int i, int j, WyrmBody body,
            ref Vector3 prevFwd, ref Vector3 prevPos, float dt)
        {
            var tr = body.transform;
            // A zero previous value means no earlier sample, and speed or yaw rate is then
            // reported as 0.
            float centerSpeed = prevPos == Vector3.zero ? 0f
                : Vector3.Distance(tr.position, prevPos) / dt;
            float yawRate = prevFwd == Vector3.zero ? 0f
                : Vector3.Angle(prevFwd, tr.forward) / dt;
            // Turn radius is speed over yaw rate in radians. For example, 6 m/s at 90°/s gives 6 /
            // 1.571, about 3.8 m; yaw rates at or below 0.001 give infinity.
            float turnRadius = yawRate > 1e-3f
                ? centerSpeed / (yawRate * Mathf.Deg2Rad) : float.PositiveInfinity;
            var offA = body.RingTerrainOffset(i);
            var offB = body.RingTerrainOffset(j);
            float dist = Vector3.Distance(body.RingCenter(i), body.RingCenter(j));
            // Removing each ring's terrain offset compares where the rings would sit on the path
            // with where basalt pushed them.
            float pathDist = Vector3.Distance(body.RingCenter(i) - offA, body.RingCenter(j) - offB);
            LogInfo($"clearance {who} {c:0.00} rings {i}-{j} at t={_benchTimer:0.00}s "
                + $"speed={centerSpeed:0.0}m/s yaw={yawRate:0}deg/s turnRadius={turnRadius:0.0}m "
                + $"dist={dist:0.00}m pathDist={pathDist:0.00}m "
                + $"basaltPush={offA.magnitude:0.00}/{offB.magnitude:0.00}m "
                + $"radii={body.RingRadius(i):0.00}+{body.RingRadius(j):0.00}");
        }

        private static float MinRingClearance(WyrmBody body, out int worstI, out int worstJ) => body.SelfClearance(out worstI, out worstJ);

        private void FinishCombat(string why)
        {
            // Both bodies must keep at least 0.6 self-clearance for the whole run.
            bool playerClear = _combatMinClearancePlayer >= 0.6f;
            bool rivalClear = _combatMinClearanceRival >= 0.6f;
            // A destroyed rival counts as both down and damaged.
            bool rivalDown = _combatRival == null;
            bool rivalDamaged = rivalDown || _combatRival.LifeFraction < _combatRivalLifeAtStart
                                          || _combatRival.SegmentsLost > 0;
            bool bothDisplaced = _combatPeakPlayer >= CombatMinPeakDisplacement
                         && _combatPeakRival >= CombatMinPeakDisplacement;
            // The rival must be hit at least once, and the player must be hit too unless the rival
            // is down. For example, 3 hits on the rival and 0 on the player with the rival alive
            // fails.
            bool ok = (_combatHitsOnRival > 0 && (_combatHitsOnPlayer > 0 || rivalDown))
                      && rivalDamaged && bothDisplaced && playerClear && rivalClear;
            string msg = $"{why}: hitsOnRival={_combatHitsOnRival} (last zone={_combatLastZoneOnRival} ring={_combatLastRingOnRival}) " +
                $"hitsOnPlayer={_combatHitsOnPlayer} " +
                $"rivalUnder={rivalDown} damageShown={rivalDamaged} " +
                $"peakPlayer={_combatPeakPlayer:0.00}m peakRival={_combatPeakRival:0.00}m " +
                $"minClearance player={_combatMinClearancePlayer:0.00} rival={_combatMinClearanceRival:0.00} " +
                $"(gate {0.6f}) coilSeen={_combatCoilSeen}";
            // Combat config is restored before Finish; OnDestroy restores it again.
            RestoreCombatConfig();
            Finish(ok, msg);
        }

        /// <summary>
        /// Uses the same spiral as FindBenchSpot, centred on the current spawn instead of the
        /// origin. It moves the wyrm 10 m below the surface at the first open arena and returns
        /// false with the wyrm left in place if none is found.
        /// </summary>
        private bool RelocateToOpenArena(float halfSize)
        {
            int i = 0, j = 0, dx = 0, segment = -1;
            for (int t = 0; t < TeleportMaxRingSteps; t++)
            {
                var c = new Vector2(_teleportXZ.x + i * TeleportSearchStep, _teleportXZ.y + j * TeleportSearchStep);
                if (OpenArena(c, halfSize))
                {
                    _teleportXZ = c;
                    float y = _terrain.SampleAshSurface(c.x, c.y);
                    BenchDriver.WyrmReflect.Teleport(_wyrm, new Vector3(c.x, y - 10f, c.y),
                        Mathf.Atan2(_forwardDir.x, _forwardDir.z) * Mathf.Rad2Deg, 10f);
                    LogInfo($"open arena {2f * halfSize:0}m at {c} after {t} steps");
                    return true;
                }
                if (i == j || i < 0 && i == -j || i > 0 && i == 1 - j) { int tmp = dx; dx = -segment; segment = tmp; }
                i += dx; j += segment;
            }
            LogInfo("no open arena found; staying at the validated spawn");
            return false;
        }

        /// <summary>
        /// Samples the centre, edges and corners of a square with half-width halfSize; each needs
        /// more than 14 m of ash and no liquid. For halfSize 60 that means points at ±60 m and a
        /// 120 m wide box.
        /// </summary>
        private bool OpenArena(Vector2 c, float halfSize)
        {
            for (int i = -1; i <= 1; i++)
            for (int j = -1; j <= 1; j++)
            {
                float x = c.x + i * halfSize, z = c.y + j * halfSize;
                if (_terrain.SampleAshDepth(x, z) <= 14f)
                    return false;
                if (LiquidHazard.InLiquid(new Vector3(x, 0f, z))) return false;
            }
            float cy = _terrain.SampleAshSurface(c.x, c.y);
            // The box reaches 8 m above and below a point 2 m under the ash surface and hits only
            // the basalt layer, ignoring triggers.
            return !Physics.CheckBox(new Vector3(c.x, cy - 2f, c.y),
                new Vector3(halfSize, 8f, halfSize), Quaternion.identity,
                1 << BasaltCollision.Layer, QueryTriggerInteraction.Ignore);
        }

        private void SetupWyrmTurns()
        {
            // The result is not checked, so the bench also runs at the validated spawn when no
            // arena is found.
            RelocateToOpenArena(60f);
            _wyrm.ForceStage(2);
            LogInfo($"stage {2}: body length {CinderConfig.BodyLengthAtScale(_wyrm.StageScale01):F1}m; steering script {40f:0}s");
        }

        /// <summary>
        /// Steer +1 runs from 4 to 12 s and -1 from 14 to 22 s. From 22 to 30 s it is -1 except at
        /// the start of each 3 s window, where it is +1 for ContactTailSeconds, and from 30 s on it
        /// is +1.
        /// </summary>
        private static float TurnsSteer(float t)
        {
            if (t < 4f) return 0f;
            if (t < 12f) return 1f;
            if (t < 14f) return 0f;
            if (t < 22f) return -1f;
            if (t<30 && !(Mathf.Repeat(t,3f)<ContactTailSeconds)) return -1f;
            return 1f;
        }

        private void RunWyrmTurns(float dt)
        {
            float t = _benchTimer;
            // Rise is requested whenever the wyrm is below the surface, keeping the turns at
            // surface depth.
            WyrmController.Scripted = new WyrmController.ScriptedControls { Throttle = true, Rise = _wyrm.Depth != DepthState.Surface, Steer = TurnsSteer(t) };
            var body = _wyrm.Body;
            // The first second is skipped before clearance is sampled.
            if (body != null && t > 1f)
            {
                float c = body.SelfClearance(out int ti, out int tj);
                if (c < _turnsMinClearance)
                {
                    _turnsMinClearance = c;
                    _turnsWorst = $"rings {ti}-{tj} at t={t:0.00}s steer={TurnsSteer(t):+0;-0;0} "
                                + $"push={body.RingTerrainOffset(ti).magnitude:0.00}/{body.RingTerrainOffset(tj).magnitude:0.00}m";
                    if (c < 0.6f) LogInfo($"clearance {c:0.00} {_turnsWorst}");
                }
            }
            if (t >= 40f)
            {
                // Scripted control is cleared at 40 s, and the bench passes when the lowest
                // self-clearance stayed at or above 0.6.
                WyrmController.Scripted = null;
                bool ok = _turnsMinClearance >= 0.6f;
                Finish(ok, $"min self-clearance {_turnsMinClearance:0.00} (gate {0.6f}) worst {_turnsWorst}");
            }
        }
    }
}
