/*
 * Benchmark steps for a batch-mode run, in three parts. The first-mission check makes the BODY
 * evolution choice, then waits for a new game root and an active level-select canvas. It then
 * compares the save on disk with the reloaded cache and records the result in a JSON proof file.
 * The level-three hub setup checks that the staged world has the agreed counts, terrain support
 * and no collider overlaps, then picks a target and places the wyrm on a clear approach. After
 * that, a per-frame runner scripts the approach, samples frame times and rewrites a hub report
 * until contact settles. A separate routing helper turns a nest goal into a cached waypoint chain
 * and returns the next waypoint the wyrm's head has not yet reached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Cinder.Flow;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Cinder
{
    public sealed partial class BenchDriver : MonoBehaviour
    {
        /// <summary>
        /// Captures the current world and trait count as the baseline that
        /// CheckFirstMissionTransition compares against, forces screens on, and invokes the
        /// non-public Choose with "body" through reflection.
        /// </summary>
        void BeginFirstMissionTransition(EvolutionChoiceView choice)
        {
            // Runs only in batch mode and only when this process stashed the save, so the real
            // save file is never written during the check.
            if (!Application.isBatchMode || !SaveStash.StashedByThisProcess) { EndFirstMission(false, "Missing isolated batch save ownership at choice"); return; }
            _missionPreviousWorld = FindAnyObjectByType<CinderGame>();
            _missionPreviousTraits = RunPersistence.Data.traits.Count;
            _missionTransitionAt = _benchTimer; GameFlow.SkipScreens = false; GameFlow.ScreensForcedOn = true;
            bool prior = RunPersistence.SuppressWrites;
            // SuppressWrites is lifted only around the Choose call so the choice persists, and the
            // finally block restores the prior value even if the call throws; GetBaseException
            // unwraps the TargetInvocationException raised by reflection.
            try { RunPersistence.SuppressWrites = false; typeof(EvolutionChoiceView).GetMethod("Choose", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(choice, new object[] { "body" }); }
            catch (Exception e) { EndFirstMission(false, "BODY callback failed: " + e.GetBaseException().Message); }
            finally { RunPersistence.SuppressWrites = prior; }
        }
        /// <summary>
        /// Polled after the choice: it succeeds once a different CinderGame exists and level select
        /// is showing, or fails after ConvoyLeapAfter seconds.
        /// </summary>
        void CheckFirstMissionTransition()
        {
            // A save is valid only if it sits on scenario 1 with at least scenario 1 unlocked and
            // holds exactly one more trait than before, the last being "body".
            bool Valid(RunPersistence.SaveData data) => data != null && data.scenarioIndex == 1 && data.highestScenarioReached >= 1 &&
                 data.traits.Count == _missionPreviousTraits + 1 && data.traits[data.traits.Count - 1] == "body";
            var current = FindAnyObjectByType<CinderGame>();
            // The comparison with the captured instance is what proves the game root was rebuilt
            // rather than reused.
            _firstMission.newWorld = current != null && current != _missionPreviousWorld;
            var levelObject = GameObject.Find("LevelSelectView");
            var canvas = levelObject != null ? levelObject.GetComponentInChildren<Canvas>() : null;
            _firstMission.levelSelectionActive = GameFlow.Current == GameFlow.State.LevelSelect && canvas != null && canvas.isActiveAndEnabled;
            if (_firstMission.newWorld && _firstMission.levelSelectionActive) {
                // The file is read directly so the disk copy is judged apart from the in-memory
                // data; RunPersistence.Load then refreshes the cache, which is judged separately.
                var disk = JsonUtility.FromJson<RunPersistence.SaveData>(File.ReadAllText(SaveStash.SavePath));
                _firstMission.diskValid = Valid(disk); RunPersistence.Load(); _firstMission.reloadValid = Valid(RunPersistence.Data);
                // The raw saved values are kept for the proof file; with no traits the saved trait
                // is recorded as an empty string instead of indexing.
                _firstMission.savedScenario = disk.scenarioIndex; _firstMission.savedUnlock = disk.highestScenarioReached; _firstMission.savedTraitCount = disk.traits.Count; _firstMission.savedTrait = disk.traits.Count>0 ? disk.traits[disk.traits.Count-1] : "";
                EndFirstMission(_firstMission.diskValid && _firstMission.reloadValid, "L1 BODY choice -> new game root and level selection; isolated disk/cache unlock and trait checked"); return;
            }
            // The timeout is measured from the choice time recorded in
            // BeginFirstMissionTransition, and the message names the flow state it got stuck in.
            if (_benchTimer - _missionTransitionAt > ConvoyLeapAfter) EndFirstMission(false, "L1 reload timed out in " + GameFlow.Current);
        }
        void EndFirstMission(bool passed, string reason)
        {
            // Writes the proof file before Finish, so a result is on disk for both pass and fail.
            _firstMission.passed = passed; _firstMission.reason = reason;
            Directory.CreateDirectory("Proof");
            File.WriteAllText("Proof/bench-crystal-coil-first-mission.json", JsonUtility.ToJson(_firstMission, true));
            Finish(passed, reason);
        }

        // Scoped level-three candidate hub: one required cutter site, one real
        // connected utility-module site, and four optional materials.
        void SetupLevelThreeHub()
        {
            // Each failing check below writes the report with passed false and then calls Finish,
            // so a partial report exists for every early exit.
            RecentGroundChecks.Verify();
            // SingleOrDefault yields null when no rig, or more than one rig, carries a cutter
            // presentation, and the null check below then fails the run.
            _l3Cutter = _worldRoot.GetComponentsInChildren<CompanyRig>().SingleOrDefault(r => r.GetComponentInChildren<CarapacePresentation>()?.IsCutter == true);
            _l3Utilities = _worldRoot.GetComponentInChildren<PortableUtilities>();
            _l3InitialRoster = ScenarioDirector.PreyTotal;
            _l3InitialUtilityCount = _l3Utilities != null ? _l3Utilities.GetComponentsInChildren<Edible>().Length : 0;
            if (_l3Cutter == null || _l3Utilities == null) { WriteLevelThreeReport(false); Finish(false, "candidate cutter or connected utility site could not be placed"); return; }
            // The roster must equal CorridorHeadingCandidates, and the utility site must hold
            // exactly four edibles, none of them counting as victory prey.
            if (_l3InitialRoster != CorridorHeadingCandidates || _l3Utilities.GetComponentsInChildren<Edible>().Length != 4 || _l3Utilities.GetComponentsInChildren<Edible>().Any(e => e.VictoryPrey)) { WriteLevelThreeReport(false); Finish(false, "candidate changed the agreed roster or utility assembly"); return; }
            // On a crawler-ground failure this writes the report and returns without calling
            // Finish here.
            if (!VerifyCrawlerGround(_l3Cutter)) { WriteLevelThreeReport(false); return; }
            var presentations = _worldRoot.GetComponentsInChildren<CarapacePresentation>();
            var shelters = _worldRoot.GetComponentsInChildren<CapsuleShelter>();
            var field = _worldRoot.GetComponentInChildren<PortableFieldKit>();
            // Every carapace must pose at its parent's transform, every shelter and the field kit
            // must pose on the terrain, and a missing field kit fails the check.
            _l3AllSupported = presentations.All(p => p.TryPose(_terrain, p.transform.parent.position, p.transform.parent.rotation, out _, out _)) &&
                shelters.All(p => ClearedMachineFootprint.Shelter.TryPose(_terrain, p.transform.position, p.transform.rotation, 1f, out _, out _)) &&
                                  field != null && ClearedMachineFootprint.Utilities.TryPose(_terrain, field.transform.position, field.transform.rotation, 1f, out _, out _);
            // Requires exactly three haulers, two survey machines and four shelters, and no
            // victory prey in the field kit.
            if (!_l3AllSupported || presentations.Count(p => p.IsHauler) != 3 || presentations.Count(p => p.IsSurvey) != 2 || shelters.Length != 4 || field.GetComponentsInChildren<Edible>().Any(e => e.VictoryPrey))
            { WriteLevelThreeReport(false); Finish(false, "expanded family counts or terrain support failed"); return; }

            // The ground check runs only when the terrain is an AshTerrainGenerator; other
            // terrains skip straight to the collider checks.
            if (_terrain is AshTerrainGenerator sampler)
            {
                var terrainMesh = sampler.GetComponent<MeshFilter>().sharedMesh;
                if (terrainMesh != null)
                    foreach (var local in terrainMesh.vertices) if (!(sampler.SampleRecentCompaction(local.x, local.z) < 0.02f))
                    {
                        sampler.SampleMachineGround(local.x, local.z, out var groundY, out _, out _);
                        _l3GroundVertices++;
                        _l3GroundQueryError = Mathf.Max(_l3GroundQueryError, Mathf.Abs(local.y - sampler.SampleAshSurface(local.x, local.z)), Mathf.Abs(local.y - groundY));
                    }
                // Passing needs exactly five recent-ground patches, at least 100 checked vertices
                // and a worst height error of no more than 0.001.
                if (sampler.RecentGround.Count != 5 || _l3GroundVertices < 100 || _l3GroundQueryError > 0.001f)
                { WriteLevelThreeReport(false); Finish(false, "recent ground mesh/query agreement failed"); return; }
            }
            // Syncs transforms so the penetration queries below see the positions the setup just
            // placed.
            Physics.SyncTransforms();
            var utilityBoxes = _l3Utilities.GetComponentsInChildren<BoxCollider>();
            var cutterBoxes = _worldRoot.GetComponentsInChildren<CompanyRig>().SelectMany(r => r.GetComponentsInChildren<BoxCollider>()).ToArray();
            foreach (var a in utilityBoxes) foreach (var b in cutterBoxes)
                if (Physics.ComputePenetration(a, a.transform.position, a.transform.rotation, b, b.transform.position, b.transform.rotation, out _, out float overlap) && overlap > 0.02f) _l3InitialUtilityOverlaps++;
            if (_l3InitialUtilityOverlaps > 0) { WriteLevelThreeReport(false); Finish(false, "utility modules intersect a populated machine"); return; }
            var scattered = _worldRoot.GetComponentInChildren<RecentGroundProps>();
            if (scattered == null || scattered.Parts != 7 || scattered.GetComponentsInChildren<Edible>().Any(e => e.VictoryPrey)) { WriteLevelThreeReport(false); Finish(false, "ground hardware count or optional-target contract failed"); return; }

            // Count collider penetrations between families: the machines, the shelters, the field
            // kit, the utility site and the scattered ground hardware.
            var physicalRoots = _worldRoot.GetComponentsInChildren<CompanyRig>().Select(r => r.gameObject).Concat(shelters.Select(p => p.gameObject))
                .Concat(new GameObject[]{ field.gameObject, _l3Utilities.gameObject, scattered.gameObject })
                .ToArray();
            var boxes = physicalRoots.Select(g => g.GetComponentsInChildren<BoxCollider>()).ToArray();
            // Only pairs i < j are tested, so each pair of roots is checked once and boxes under
            // the same root are never compared; the bounds test is a cheap filter before
            // ComputePenetration.
            for (int i = 0; i < boxes.Length; i++) for (int j = i + 1; j < boxes.Length; j++) foreach (var a in boxes[i]) foreach (var b in boxes[j])
                if (a.bounds.Intersects(b.bounds) && Physics.ComputePenetration(a, a.transform.position, a.transform.rotation, b, b.transform.position, b.transform.rotation, out _, out float overlap) && overlap > 0.02f) _l3CrossFamilyOverlaps++;
            if (_l3CrossFamilyOverlaps > 0) { WriteLevelThreeReport(false); Finish(false, "cross-family collider penetration"); return; }
            {
                // The -cinderL3Target argument overrides the target kind; without it
                // _l3InteractionKind keeps whatever value it already had.
                var args = Environment.GetCommandLineArgs(); int ti = Array.IndexOf(args, "-cinderL3Target");
                if (ti >= 0) _l3InteractionKind = args[ti + 1];
            }
            // "capsule" picks the first shelter's Edible, "field" picks the edible named
            // FieldHopperFrame, and any other value picks the cutter.
            _l3InteractionTarget = _l3InteractionKind == "capsule" ? shelters[0].GetComponent<Edible>() :
                                   _l3InteractionKind == "field" ? field.GetComponentsInChildren<Edible>().Single(e => e.name == "FieldHopperFrame") :
                                   _l3Cutter.GetComponent<Edible>();
            // The expected remaining roster drops by one only if the chosen target counts as
            // victory prey.
            _l3ExpectedRoster = _l3InitialRoster - (_l3InteractionTarget.VictoryPrey ? 1 : 0);
            // Renaming the target to BenchTargetName lets the contact check in RunLevelThreeHub
            // match it by name.
            _l3InteractionTarget.name = BenchTargetName; _targetTransform = _l3InteractionTarget.transform;
            // Try headings around the target until a spawn 60 m out sits on deep ash, out of liquid,
            // with a clear segment to the target.
            _forwardDir = _targetTransform.forward; bool found = false;
            // Stops at the first heading that passes, so the earliest clear heading wins.
            for (int i = 0; i < CorridorHeadingCandidates && !found; i++)
            {
                // Headings step by 30 degrees from 180; for example i = 0 gives trial (0, 0, -1),
                // which puts the spawn 60 m toward +z from the target, and i = 3 gives 270
                // degrees, 60 m toward +x.
                float heading = (i * 30f + 180f) * Mathf.Deg2Rad;
                var trial = new Vector3(Mathf.Sin(heading), 0, Mathf.Cos(heading)); var spawn = _targetTransform.position - trial * 60f;
                // Rejects spawns where the ash is shallower than 4, that are in liquid, or whose
                // segment to the target is blocked.
                if (_terrain.SampleAshDepth(spawn.x, spawn.z) < 4f || LiquidHazard.InLiquid(spawn) || !CampaignSegmentClear(spawn, _targetTransform.position)) continue;
                _forwardDir = trial; spawn.y = _terrain.SampleAshSurface(spawn.x, spawn.z); WyrmReflect.Teleport(_wyrm, spawn, i*30+180, 0); found = true;
            }
            if (!found) { WriteLevelThreeReport(false); Finish(false, "no sampled eruption approach to the candidate hub"); return; }
            _jumpReadyAt = Time.time + 5f;
            var profileArgs = Environment.GetCommandLineArgs(); int profileIndex = Array.IndexOf(profileArgs, "-cinderProfileSpike");
            if (profileIndex >= 0) _l3ProfilePath = profileArgs[profileIndex + 1];
            // Stores the current breach sequence so that only later breaches are counted, then
            // writes an initial not-passed report.
            _l3LastBreachSeq = _wyrm.BreachSeq; SubscribeConsumed(); WriteLevelThreeReport(false);
        }
        void RunLevelThreeHub(float dt)
        {
            // Profiling starts once, ContactTailSeconds + 6 seconds into the run, and only when
            // -cinderProfileSpike supplied a log path.
            if (_l3ProfilePath != null && !_l3Profiling && _benchTimer > ContactTailSeconds + 6f)
            {
                UnityEngine.Profiling.Profiler.logFile = _l3ProfilePath;
                UnityEngine.Profiling.Profiler.enableBinaryLog = true; UnityEngine.Profiling.Profiler.maxUsedMemory = 512 * 1024 * 1024; UnityEngine.Profiling.Profiler.enabled = true;
                _l3Profiling = true;
            }
            float frameMs = Time.unscaledDeltaTime * 1000f;
            // Baseline frame times are collected only between 2 and 8 seconds, while the wyrm is
            // only rising.
            if (_benchTimer > 2f && _benchTimer < 8f) _l3FrameTimes.Add(frameMs);
            WatchLevelThreeSpikes(frameMs);
            if (_benchTimer < 8f) { WyrmController.Scripted = new WyrmController.ScriptedControls { Rise = true }; return; }
            // Contact time is latched once, and the next four frames are watched for spikes
            // because WatchLevelThreeSpikes already ran this frame.
            if (_contactReceived && _l3ContactAt < 0) { _l3ContactAt = _benchTimer; _l3ContactWatch = 4; }
            // The verdict waits ContactTailSeconds after contact so the roster and consumption can
            // settle; passing needs the renamed target, the expected roster and a consumed target.
            if (_contactReceived && _benchTimer >= _l3ContactAt + ContactTailSeconds) {
                bool interactionPassed = _contactName == BenchTargetName && ScenarioDirector.PreyRemaining == _l3ExpectedRoster && _l3InteractionTarget.Consumed;
                if (_l3Profiling) { UnityEngine.Profiling.Profiler.enabled = false; UnityEngine.Profiling.Profiler.logFile = ""; }
                WriteLevelThreeReport(interactionPassed); Finish(interactionPassed, "candidate interaction contact and roster accounting; see scoped hub report"); return;
            }
            // Between contact and the verdict, empty scripted controls hold the wyrm idle.
            if (_contactReceived) { WyrmController.Scripted = new WyrmController.ScriptedControls(); return; }
            // After 74 seconds without contact, the not-passed report is rewritten every frame
            // while the approach goes on.
            if (_benchTimer > 74f) WriteLevelThreeReport(false);
            RunJumpEat(dt);
        }
        void WatchLevelThreeSpikes(float frameMs)
        {
            if (_benchTimer < 8f) return;
            _l3ActionFrames.Add(frameMs);
            if (frameMs > _l3ActionMaxMs) { _l3ActionMaxMs = frameMs; _l3ActionMaxAt = _benchTimer; }
            // A new breach sets the watch to 4, and the decrement on the next line counts the
            // current frame, so the breach frame and the three after it are covered.
            if (_wyrm.BreachSeq != _l3LastBreachSeq) { _l3LastBreachSeq = _wyrm.BreachSeq; _l3Breaches++; _l3BreachWatch = 4; }
            if (_l3BreachWatch > 0) { _l3BreachWatch--; _l3BreachMs = Mathf.Max(_l3BreachMs, frameMs); }
            if (_l3ContactWatch > 0) { _l3ContactWatch--; _l3ContactMs = Mathf.Max(_l3ContactMs, frameMs); }
        }
        void WriteLevelThreeReport(bool passed)
        {
            // Many fields are guarded against null because the report is also written from early
            // exits in setup.
            var crawlers = _worldRoot.GetComponentsInChildren<CompanyRig>().Where(r => r.IsSmall).ToArray();
            var cutter = _l3Cutter != null ? _l3Cutter.GetComponentInChildren<CarapacePresentation>() : null;
            // Percentiles come from sorted copies, so sample order does not matter; for example
            // 120 samples give the median at index 60 and the 95th percentile at index floor(114)
            // = 114.
            var frames = _l3FrameTimes.OrderBy(x => x).ToArray();
            var actionFrames = _l3ActionFrames.OrderBy(x => x).ToArray();
            var report = new LevelThreeReport
            {
                groundHardware = _worldRoot.GetComponentInChildren<RecentGroundProps>()?.Parts ?? 0,
                crossFamilyOverlaps = _l3CrossFamilyOverlaps,
                interactionTarget = _l3InteractionKind,
                targetConsumed = _l3InteractionTarget != null && _l3InteractionTarget.Consumed,
                allCandidateSupports = _l3AllSupported,
                groundCheckedVertices = _l3GroundVertices,
                groundQueryError = _l3GroundQueryError,
                recentGroundPatches = (_terrain as AshTerrainGenerator)?.RecentGround.Count ?? 0,
                fieldEquipment = _worldRoot.GetComponentsInChildren<PortableFieldKit>().Sum(k => k.GetComponentsInChildren<Edible>().Length),
                haulers = _worldRoot.GetComponentsInChildren<CarapacePresentation>().Count(p => p.IsHauler),
                drills = _worldRoot.GetComponentsInChildren<CarapacePresentation>().Count(p => p.IsSurvey),
                capsules = _worldRoot.GetComponentsInChildren<CapsuleShelter>().Length,
                passed = passed, sizeMultiplier = LevelThreeArtSettings.CutterScale,
                initialRoster = _l3InitialRoster, remainingRoster = ScenarioDirector.PreyRemaining,
                crawlers = crawlers.Length,
                shelters = _worldRoot.GetComponentsInChildren<Settlement>().SelectMany(s => s.GetComponentsInChildren<Edible>()).Count(e => e.VictoryPrey),
                fullRoster = _l3InitialRoster == CorridorHeadingCandidates, wyrmStage = _wyrm.GrowthStage,
                initialUtilityMachineOverlaps = _l3InitialUtilityOverlaps,
                initialUtilitySkids = _l3InitialUtilityCount,
                utilityContact = _l3UtilityContact,
                utilityRosterUnchanged = _l3UtilityRosterUnchanged,
                utilitySkids = _l3Utilities != null ? _l3Utilities.GetComponentsInChildren<Edible>().Length : 0,
                optionalUtilities = _l3Utilities != null ? _l3Utilities.GetComponentsInChildren<Edible>().Count(e => !e.VictoryPrey) : 0,
                cutterContact = _l3InteractionKind == "cutter" && _contactReceived, swallowed = _contactSwallowed,
                gpu = SystemInfo.graphicsDeviceName,
                cutterSourceScale = cutter != null ? cutter.WorldScale : 0,
                cutterPosition = _l3Cutter != null ? _l3Cutter.transform.position : default,
                utilityPosition = _l3Utilities != null ? _l3Utilities.transform.position : default,
                supportedCutter = cutter != null && cutter.TryPose(_terrain, _l3Cutter.transform.position, _l3Cutter.transform.rotation, out _, out _),
                supportedUtilities = _l3Utilities != null && ClearedMachineFootprint.Utilities.TryPose(_terrain, _l3Utilities.transform.position, _l3Utilities.transform.rotation, 1f, out _, out _),
                frameMedianMs = frames.Length > 0 ? frames[frames.Length / 2] : 0f,
                frame95Ms = frames.Length > 0 ? frames[Mathf.Min(frames.Length - 1, Mathf.FloorToInt(frames.Length * 0.95f))] : 0f,
                actionMedianMs = actionFrames.Length > 0 ? actionFrames[actionFrames.Length / 2] : 0f,
                actionMaxMs = _l3ActionMaxMs, actionMaxAtSeconds = _l3ActionMaxAt, breachFrameMs = _l3BreachMs, contactFrameMs = _l3ContactMs, breaches = _l3Breaches
            };
            Directory.CreateDirectory("Proof");
            // Each call overwrites the same file, so the last write before exit is the report that
            // remains.
            File.WriteAllText("Proof/bench-l3-hub-report.json", JsonUtility.ToJson(report, true));
        }

        /// <summary>
        /// Results are cached per journey key; the waypoint list is rebuilt only when the key
        /// changes, and otherwise the same path is walked.
        /// </summary>
        Vector3 NestRouteTarget(NestLevel home, ResourceGathering resources, Vector3 goal)
        {
            bool returning = resources.Returning || resources.CompletedCount == 3;
            // The goal is bucketed into 40 m cells; for example carry kind 2, outbound, with goal
            // (80, -120) gives 2 + 100*52 + 10000*47 = 475202. When returning, the goal terms drop
            // out and AudioStepResurface is added.
            int journeyKey = (int)resources.CarryKind + (returning ? AudioStepResurface : 0) + (resources.CompletedCount == 3 ? CombatAimRing : 0) +
                (returning ? 0 : 100 * (Mathf.RoundToInt(goal.x/40f)+50) + 10000 * (Mathf.RoundToInt(goal.z/40f)+50));
            if (journeyKey != _nestJourney) { _nestJourney = journeyKey; _nestWaypoint = 0;
                var runway = new List<Vector2> { NestLevel.HomeXZ + new Vector2(0, 45f), new Vector2(-300f,-200f), new Vector2(-245f,-140f), new Vector2(-245f,-50f) };
                var position = new Vector2(_wyrm.HeadPosition.x,_wyrm.HeadPosition.z);
                // A haul route is used when nothing is carried, or when returning from beyond x >
                // -100 and y > 60; brine gets its own detour, and other kinds keep only the base
                // runway.
                bool haul = resources.CarryKind == GatheredMaterial.None || (returning && position.x > -100f && position.y > 60f);
                if (haul) {
                    runway.AddRange(new[]{new Vector2(-150f,-60f), new Vector2(-60f,10f), new Vector2(30f,100f)});
                    // Appends HaulRoute in reverse down to index 3.
                    for (int i = NestRegionEnvironment.HaulRoute.Length-1;i>=3;i--) runway.Add(NestRegionEnvironment.HaulRoute[i]);
                } else if (resources.CarryKind == GatheredMaterial.Brine) runway.AddRange(new[]{new Vector2(-210f, 65f), new Vector2(-200f,190f), new Vector2(-130f,270f)});
                // When returning, the runway is cut at the point nearest the head and reversed, so
                // the path runs from near the head back to the home point at index 0.
                var destination = returning ? position : new Vector2(goal.x,goal.z);
                int nearest = 0; float best = float.PositiveInfinity;
                for (int i = 0; i < runway.Count; i++) { float distance = Vector2.Distance(runway[i], destination); if (distance < best) { best = distance; nearest = i; } }
                // Drops every point after the one nearest the destination, so the path ends there.
                runway.RemoveRange(nearest+1, runway.Count-nearest-1); if (returning) runway.Reverse();
                // An outbound haul starting near the lake toward a goal with x > 40 skips the
                // points before HaulRoute[8] and starts from three fixed lead-in points.
                if (!returning && haul && NestRegionEnvironment.LakeRadius(position.x,position.y)<3.2f && goal.x>40f) {
                    int homeIndex = runway.FindIndex(p => p == NestRegionEnvironment.HaulRoute[8]);
                    if (homeIndex >= 0) runway.RemoveRange(0,homeIndex);
                    runway.InsertRange(0,new[]{new Vector2(-60f,245f), new Vector2(0f,220f), new Vector2(30f,100f)});
                }
                _nestPath = runway.ToArray();
                float nearestHead = float.PositiveInfinity;
                // Starts at the path point nearest the head instead of at index 0, so a rebuilt
                // path does not send the wyrm backwards.
                for (int i = 0; i < _nestPath.Length; i++) { float distance = Vector2.Distance(position, _nestPath[i]); if (distance < nearestHead) { nearestHead = distance; _nestWaypoint = i; } }
            }
            while (_nestWaypoint < _nestPath.Length && FlatDistance(_wyrm.HeadPosition, NestLevel.At(_terrain, _nestPath[_nestWaypoint])) < TeleportSearchStep) _nestWaypoint++;
            // Once all waypoints are passed, the goal itself is returned.
            return _nestWaypoint < _nestPath.Length ? NestLevel.At(_terrain, _nestPath[_nestWaypoint]) : goal; }
    }
}
