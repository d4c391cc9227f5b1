/*
 * Runs two scripted bench scenarios frame by frame, each driving the player wyrm through
 * `WyrmController.Scripted` and ending through `Finish`. `RunSecondMission` checks the authored
 * resource markers against the runtime gathering sites, then keeps counters for rest-camera
 * motion, bed completion, detonations and camera clearance. Each frame it picks controls from the
 * probe, growth, crossing, gathering or glass-bed state, samples once a second, and ends through
 * `EndSecondMission`, which writes the result JSON before finishing. The combat scenario needs
 * `SetupWyrmCombat` first: it spawns a held rival, turns the legacy damage model off and
 * subscribes `OnCombatHit`. `RunWyrmCombat` then steers an intercept each frame, and
 * `RestoreCombatConfig` undoes the subscription and the config change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Cinder
{
    public sealed partial class BenchDriver : MonoBehaviour
    {
        /// <summary>
        /// Later branches depend on counters built up earlier in the same call, so the order of the
        /// steps matters: verification, then tracking, then pass checks, then control choice, then
        /// sampling. Controls start as a plain brake, and the first matching branch replaces them.
        /// </summary>
        private void RunSecondMission(float dt)
        {
            // A probe mode takes over the whole frame, and none of the mission tracking below
            // runs.
            if (_biteProbe) { RunBiteProbe(); return; }
            if (_stuckProbe) { RunStuckProbe(); return; }
            // A negative value means no transition has begun. Once `BeginCampaignTransition` has
            // run, every later frame only polls the transition.
            if (_campaignTransitionStarted >= 0f) { CheckCampaignTransition(); return; }
            // A `resource-source-0` marker shows the level has authored sources. Verification runs
            // only while the verified count is still zero, so after one successful pass over the
            // sites it does not repeat.
            Vector2? firstSource = LevelOverlay.ActiveMarker("resource-source-0");
            if (firstSource.HasValue && ResourceGathering.Active != null &&
                _secondMission.authoredSourcesVerified == 0)
            {
                _secondMission.overlayHash = LevelOverlay.Active.bakeHash;
                foreach (ResourceGathering.Site site in ResourceGathering.Active.Sites)
                {
                    // The marker is looked up by the integer value of the site's material kind. It
                    // is compared in the XZ plane with the runtime source, so a source more than
                    // `ApproachSettled` away fails at once.
                    Vector2? marker = LevelOverlay.ActiveMarker("resource-source-" + (int)site.cycle.kind);
                    if (!marker.HasValue ||
                        Vector2.Distance(marker.Value, new Vector2(site.sourcePosition.x, site.sourcePosition.z)) > ApproachSettled)
                    {
                        EndSecondMission(false, "Runtime source differs from authored marker");
                        return;
                    }
                    if (site.landscape)
                    {
                        // Landscape sites must keep their footprints: the x radius of the source
                        // and the bed must be at least `HeadSheetFov`, and the y radius at least
                        // 28.
                        if (site.sourceRadii.x < HeadSheetFov || site.bedRadii.x < HeadSheetFov ||
                            site.sourceRadii.y < 28f || site.bedRadii.y < 28f)
                        {
                            EndSecondMission(false, "Resource habitat footprint regressed");
                            return;
                        }
                        // Brine sites also need both basin objects, and each basin's radii must
                        // match its site radii to within 0.01.
                        if (site.cycle.kind == GatheredMaterial.Brine &&
                            (site.sourceBasin == null || site.returnedBasin == null ||
                             Vector2.Distance(site.sourceBasin.Radii, site.sourceRadii) > 0.01f ||
                             Vector2.Distance(site.returnedBasin.Radii, site.bedRadii) > 0.01f))
                        {
                            EndSecondMission(false, "Resource water shrank below authored habitat size");
                            return;
                        }
                        // Each landscape site adds two habitats, its source and its return bed.
                        // The footprint strings record diameters, so radii of (30, 28) are logged
                        // as (60, 56).
                        _secondMission.landscapeHabitatsVerified += 2;
                        _secondMission.habitatFootprints.Add(string.Format(
                            "{0}: source {1} m; return {2} m",
                            site.cycle.kind, site.sourceRadii * 2f, site.bedRadii * 2f));
                    }
                    _secondMission.authoredSourcesVerified++;
                }
            }
            // Copied every frame so the saved record shows how far along the crossing route the
            // driver got.
            _secondMission.authoredRoutePoints = _secondRoutePoint;
            // `restSeen` latches: once any `RestScene` has existed it stays true, even after the
            // scene is gone.
            if (FindAnyObjectByType<RestScene>() != null)
            {
                _secondMission.restSeen = true;
            }
            if (_secondMission.restSeen && Camera.main != null)
            {
                Vector3 eye = Camera.main.transform.position;
                // On the first tracked frame there is no previous eye yet, so only the position is
                // stored. After that the largest frame-to-frame camera jump is kept.
                if (_secondRestTracking)
                {
                    _secondMission.restMaxCameraStep = Mathf.Max(
                        _secondMission.restMaxCameraStep, Vector3.Distance(eye, _secondRestEye));
                }
                // Height is measured above the ash surface under the camera, not above world zero.
                _secondMission.restMinCameraHeight = Mathf.Min(
                    _secondMission.restMinCameraHeight,
                    eye.y - _terrain.SampleAshSurface(eye.x, eye.z));
                _secondRestEye = eye;
                _secondRestTracking = true;
            }
            // A bed counts as completed once its bloom reaches 0.99.
            foreach (KeyValuePair<GlassBed, int> detonation in _secondDetonations)
            {
                if (detonation.Key != null && detonation.Key.Bloom >= 0.99f)
                    _secondCompleted.Add(detonation.Key);
            }
            _secondMission.completedBeds = _secondCompleted.Count;
            // The total is rebuilt from zero each frame. Each value in the dictionary is the bed's
            // starting `DetonationSeq`, so a bed that started at 2 and now reads 3 adds 1.
            _secondMission.detonations = 0;
            foreach (KeyValuePair<GlassBed, int> detonation in _secondDetonations)
            {
                if (detonation.Key != null)
                    _secondMission.detonations += detonation.Key.DetonationSeq - detonation.Value;
            }
            ResourceGathering gather = ResourceGathering.Active;
            TeachingChecklist checklist = FindAnyObjectByType<TeachingChecklist>();
            if (gather != null)
            {
                // When gathering is active, its `CompletedCount` replaces the bloom-based count.
                // The beds of finished cycles are still added to `_secondCompleted` for the
                // handoff check.
                _secondMission.completedBeds = gather.CompletedCount;
                foreach (ResourceGathering.Site site in gather.Sites)
                {
                    if (site.cycle.Complete)
                        _secondCompleted.Add(site.bed);
                }
            }
            // Clearance is sampled only after the first two seconds of a presentation run. It
            // applies while brine framing has any weight or the camera exit phase has begun.
            if (_resourcePresentation && _benchTimer > 2f)
            {
                FollowCamera camera = FindAnyObjectByType<FollowCamera>();
                WyrmBody body = _wyrm.GetComponent<WyrmBody>();
                if (camera != null && body != null &&
                    (camera.BrineFramingWeight > 0f || _resourceCameraExitStart >= 0f))
                {
                    Vector3 surface;
                    Vector3 normal;
                    // Without a nearest body surface, clearance cannot be judged, so the run fails
                    // instead of sampling.
                    if (!body.NearestCameraSurface(
                            camera.transform.position, out surface, out normal))
                    {
                        EndSecondMission(false, "Missing camera body surface data");
                        return;
                    }
                    float skin = Vector3.Distance(camera.transform.position, surface);
                    bool inside = body.CameraInsideCore(camera.transform.position);
                    // There is a 5 mm tolerance. With a required clearance of 1.0, a skin of 0.996
                    // passes (0.996 + 0.005 = 1.001), while 0.99 counts as a failure (0.995).
                    if (inside || camera.BodyClearanceUnresolved ||
                        skin + 0.005f < camera.RequiredBodyClearance)
                        _secondMission.cameraClearanceFailures++;
                    _secondMission.cameraFinalWeight = camera.BrineFramingWeight;
                    _secondMission.cameraSamples.Add(new ResourceCameraSample {
                        time = _benchTimer,
                        weight = camera.BrineFramingWeight,
                        clearance = skin,
                        required = camera.RequiredBodyClearance,
                        inside = inside,
                        unresolved = camera.BodyClearanceUnresolved,
                        position = camera.transform.position,
                        rotation = camera.transform.rotation,
                    });
                }
            }

            // Presentation runs end after the first completed site once its celebration is over.
            // From that moment the wyrm throttles and rises for 3.5 s so the camera can leave
            // brine framing, and only then is the result judged.
            if (_resourcePresentation && gather != null && gather.CompletedCount == 1 &&
                !gather.GrowthCelebrating)
            {
                if (_resourceCameraExitStart < 0f)
                    _resourceCameraExitStart = _benchTimer;
                _secondMission.cameraExitSeconds = _benchTimer - _resourceCameraExitStart;
                if (_secondMission.cameraExitSeconds < 3.5f)
                {
                    WyrmController.Scripted = new WyrmController.ScriptedControls {
                        Throttle = true, Rise = true,
                    };
                    return;
                }
                // To pass, the held speed during growth must be above 0.02 and no more than 1,
                // reverse and release must both have been seen, and at least one camera sample
                // must exist. There must also be no clearance failures, and the framing weight
                // must have dropped below 0.01.
                bool ok = _secondMission.growthHeldMaxSpeed > 0.02f &&
                          _secondMission.growthHeldMaxSpeed <= 1f &&
                          _secondMission.growthReverseSeen && _secondMission.growthReleaseSeen &&
                          _secondMission.cameraSamples.Count > 0 &&
                          _secondMission.cameraClearanceFailures == 0 &&
                          _secondMission.cameraFinalWeight < 0.01f;
                EndSecondMission(ok,
                    "Brine growth controls: held speed=" + _secondMission.growthHeldMaxSpeed +
                    ", reverse=" + _secondMission.growthReverseSeen +
                    ", release=" + _secondMission.growthReleaseSeen +
                    ", camera exit weight=" + _secondMission.cameraFinalWeight +
                    ", clearance failures=" + _secondMission.cameraClearanceFailures);
                return;
            }

            // A null goal becomes empty text, so every prefix test below fails instead of
            // throwing.
            string goal = TeachingChecklist.CurrentGoalText ?? "";
            bool crossing = goal.StartsWith("Cross", StringComparison.Ordinal);
            if (crossing) _secondSawCrossing = true;
            // A Coil or Beds goal, or the checklist's own flag, counts as the end of the crossing
            // only if a Cross goal was seen first. The time is recorded only once.
            if (((checklist != null && checklist.CrossingComplete) ||
                 goal.StartsWith("Coil", StringComparison.Ordinal) ||
                 goal.StartsWith("Beds", StringComparison.Ordinal)) &&
                _secondSawCrossing && !_secondMission.crossingComplete)
            {
                _secondMission.crossingComplete = true;
                _secondMission.crossingAt = _benchTimer;
                LogInfo($"L2 Crossing completed at {_benchTimer:F1}s");
            }
            _secondMission.checklistComplete = TeachingChecklist.ChecklistComplete;
            // The handoff counts only when the evolution choice canvas is active and the player
            // controller is disabled, that is, frozen behind the choice.
            if (_secondMission.checklistComplete)
            {
                EvolutionChoiceView view = FindAnyObjectByType<EvolutionChoiceView>();
                Canvas canvas = view != null ? view.GetComponent<Canvas>() : null;
                _secondMission.evolutionChoiceActive =
                    canvas != null && canvas.isActiveAndEnabled;
                _secondMission.controllerFrozen = !_wyrm.enabled;
                if (_secondMission.evolutionChoiceActive && _secondMission.controllerFrozen)
                {
                    // The base pass needs a finished crossing, three completed beds and no
                    // detonations. Levels with authored markers also need all three sources
                    // verified, a rest scene, and no rest-camera jump of 4 or more. Motion-hold
                    // runs also need held growth in three distinct cycles.
                    bool ok = _secondMission.crossingComplete &&
                              _secondCompleted.Count == 3 &&
                              _secondMission.detonations == 0;
                    if (LevelOverlay.ActiveMarker("resource-source-0").HasValue)
                        ok &= _secondMission.authoredSourcesVerified == 3 &&
                              _secondMission.restSeen &&
                              _secondMission.restMaxCameraStep < 4f;
                    if (_resourceMotionHold)
                        ok &= _secondMission.heldGrowthCycles.Count == 3 &&
                              _secondMission.growthHeldMaxSpeed > 0.02f &&
                              _secondMission.growthHeldMaxSpeed <= 1f;
                    // When a campaign transition follows, the passing record is written here and
                    // the run does not finish. `view` cannot be null here, because an active
                    // canvas could only come from it.
                    if (ok && _campaignTransition)
                    {
                        _secondMission.passed = true;
                        _secondMission.reason =
                            "L2 natural checklist handoff; disk transition verified separately in bench log";
                        Directory.CreateDirectory("Proof");
                        File.WriteAllText("Proof/bench-crystal-coil-second-mission.json",
                                          JsonUtility.ToJson(_secondMission, true));
                        BeginCampaignTransition(view.gameObject);
                        return;
                    }
                    EndSecondMission(ok, "L2 natural checklist handoff");
                    return;
                }
            }
            // Until a branch below changes them, the target is the checklist goal and the control
            // is a brake.
            Vector3 target = TeachingChecklist.GoalWorldPosition;
            var controls = new WyrmController.ScriptedControls { Brake = true };
            // The growth pulse is split into three phases. Below 0.25 the wyrm gathers with
            // throttle, and speed is recorded only after 0.125. From 0.25 to 0.75 it gathers in
            // reverse. From 0.75 it releases with throttle. For example, a pulse of 0.5 drives the
            // reverse phase.
            if (_resourcePresentation && gather != null && gather.GrowthCelebrating)
            {
                float pulse = gather.GrowthPulse;
                const BindingFlags flags =
                    BindingFlags.Instance | BindingFlags.NonPublic;
                // Reads the controller's private `_throttle01` and `_currentSpeed` by reflection
                // so every celebration frame logs the raw throttle and speed.
                _secondMission.growthControls.Add($"pulse={pulse:F3} throttle={typeof(WyrmController).GetField("_throttle01", flags).GetValue(_wyrm)} speed={typeof(WyrmController).GetField("_currentSpeed", flags).GetValue(_wyrm)} reversing={_wyrm.Reversing} ridden={_wyrm.Ridden} surge={_wyrm.Surging} depth={_wyrm.Depth}");
                if (pulse < 0.25f)
                {
                    controls = new WyrmController.ScriptedControls {
                        Gather = true, Throttle = true, Rise = true,
                    };
                    if (pulse > 0.125f)
                        _secondMission.growthHeldMaxSpeed = Mathf.Max(_secondMission.growthHeldMaxSpeed, _wyrm.Speed01);
                }
                else if (pulse < 0.75f)
                {
                    controls = new WyrmController.ScriptedControls {
                        Gather = true, Reverse = true, Rise = true,
                    };
                    // These flags are ORed, so a single frame showing the expected behaviour is
                    // enough to set them for the rest of the run.
                    _secondMission.growthReverseSeen |= _wyrm.Reversing;
                }
                else
                {
                    controls = new WyrmController.ScriptedControls {
                        Throttle = true, Rise = true,
                    };
                    _secondMission.growthReleaseSeen |= !_wyrm.Reversing && _wyrm.Speed01 > 0.02f;
                }
            }
            else if (_resourceMotionHold && gather != null && gather.GrowthCelebrating)
            {
                // In motion-hold runs the wyrm keeps gathering with throttle for the whole
                // celebration. Each cycle's `CompletedCount` is stored once, and the handoff needs
                // three of them.
                controls = new WyrmController.ScriptedControls {
                    Gather = true, Throttle = true, Rise = true,
                };
                if (gather.GrowthPulse > 0.125f)
                {
                    _secondMission.growthHeldMaxSpeed =
                        Mathf.Max(_secondMission.growthHeldMaxSpeed, _wyrm.Speed01);
                    if (!_secondMission.heldGrowthCycles.Contains(gather.CompletedCount))
                        _secondMission.heldGrowthCycles.Add(gather.CompletedCount);
                }
            }
            else if (crossing && TeachingChecklist.HasGoalPosition)
            {
                // Crossing markers are followed in index order, and the index moves on within 18
                // m. If no marker exists for the current index, the target stays at the checklist
                // goal.
                Vector2? marker = LevelOverlay.ActiveMarker("crossing-route-" + _secondRoutePoint);
                if (marker.HasValue)
                {
                    target = new Vector3(marker.Value.x, 0f, marker.Value.y);
                    target.y = _terrain.SampleAshSurface(target.x, target.z);
                    if (FlatDistance(_wyrm.HeadPosition, target) < 18f) _secondRoutePoint++;
                }
                // Within 30 m of the target, `MissionApproach` takes over from route controls for
                // a slower final approach.
                controls = FlatDistance(_wyrm.HeadPosition, target) < 30f
                    ? MissionApproach(target, 0.35f)
                    : CampaignRouteControls(target);
            }
            else if (gather != null && (_secondMission.crossingComplete || _resourcePresentation) &&
                     !_secondMission.checklistComplete)
            {
                target = gather.TargetPosition;
                float distance = FlatDistance(_wyrm.HeadPosition, target);
                // Inside 22 m the approach factor is `AudioDuckAttackWindow` while returning and
                // 0.7 otherwise.
                controls = distance <= 22f
                    ? MissionApproach(target, gather.Returning ? AudioDuckAttackWindow : 0.7f)
                    : CampaignRouteControls(target);
                // Near a crystal source, steering and speed are set by hand. Steer is the heading
                // error divided by 20, so 10° gives 0.5. The target speed is 0.05 when more than
                // 35° off, 0.12 within 4 m, and 0.30 otherwise. A ±0.01 deadband stops throttle
                // and brake from fighting each other.
                if (!gather.Returning && gather.CarryKind == GatheredMaterial.Crystal && distance < 22f)
                {
                    Vector3 toSource = target - _wyrm.HeadPosition;
                    toSource.y = 0f;
                    float heading = Vector3.SignedAngle(_wyrm.HeadForward, toSource, Vector3.up);
                    float hold = Mathf.Abs(heading) > 35f ? 0.05f : distance < 4f ? 0.12f : 0.30f;
                    controls.Steer = Mathf.Clamp(heading / 20f, -1f, 1f);
                    controls.Throttle = _wyrm.Speed01 < hold - 0.01f;
                    controls.Brake = _wyrm.Speed01 > hold + 0.01f;
                }
                else if (gather.GatheringNow && gather.CarryKind == GatheredMaterial.Brine)
                {
                    controls = new WyrmController.ScriptedControls { Brake = true };
                }
                // At the return edge with brine, the wyrm only brakes. The edge hold counts once
                // it is transferring below 0.05 speed.
                if (gather.Returning && gather.CanInteract &&
                    gather.CarryKind == GatheredMaterial.Brine)
                {
                    controls = new WyrmController.ScriptedControls { Brake = true };
                    _secondMission.waterHeldAtEdge |=
                        gather.Transferring && _wyrm.Speed01 < 0.05f;
                }
                // Rise is forced for every gathering control. Gather is pressed only when
                // returning and the site allows interaction.
                controls.Rise = true;
                controls.Gather = gather.Returning && gather.CanInteract;
            }
            else if (_secondMission.crossingComplete && !_secondMission.checklistComplete)
            {
                // A new bed is chosen when there is none or the current one has completed: the
                // nearest live bed that is not yet completed. Orbit and cooling reset with each
                // new choice.
                if (_secondBed == null || _secondCompleted.Contains(_secondBed))
                {
                    _secondBed = null;
                    float best = float.PositiveInfinity;
                    foreach (GlassBed bed in GlassBed.Live)
                    {
                        if (bed == null || _secondCompleted.Contains(bed)) continue;
                        float distance = FlatDistance(_wyrm.HeadPosition, bed.transform.position);
                        if (distance < best) { best = distance; _secondBed = bed; }
                    }
                    _secondCooling = false;
                    _secondOrbit = false;
                }
                if (_secondBed != null)
                {
                    target = _secondBed.transform.position;
                    float distance = FlatDistance(_wyrm.HeadPosition, target);
                    // Hysteresis: orbiting starts within 18 m and stops beyond 35 m. Between those
                    // distances the previous state holds.
                    if (distance <= 18f) _secondOrbit = true;
                    else if (distance >= 35f) _secondOrbit = false;
                    if (!_secondOrbit)
                        controls = CampaignRouteControls(target);
                    else
                    {
                    // Cooling starts at pressure 0.7 and ends at 0.30. While orbiting with full
                    // negative steer, speed is held between 0.48 and 0.52, and the wyrm brakes
                    // while cooling.
                    if (_secondBed.Pressure >= 0.7f) _secondCooling = true;
                    else if (_secondBed.Pressure <= 0.30f) _secondCooling = false;
                    controls = new WyrmController.ScriptedControls {
                        Rise = true, Steer = -1f,
                        Throttle = !_secondCooling && _wyrm.Speed01 < 0.48f,
                        Brake = _secondCooling || _wyrm.Speed01 > 0.52f,
                    };
                    }
                }
            }
            // Published every frame, so a frame that ended in an earlier branch leaves the
            // controls from the previous frame in place.
            WyrmController.Scripted = controls;
            // Samples are kept at one-second intervals, and the target distance is measured flat.
            if (_benchTimer >= _secondNextSample)
            {
                _secondNextSample = _benchTimer + 1f;
                _secondMission.samples.Add(new SecondMissionSample {
                    time = _benchTimer, goal = goal, position = _wyrm.HeadPosition,
                    target = target, targetDistance = FlatDistance(_wyrm.HeadPosition, target),
                    carried = gather != null ? gather.CarriedFraction : 0f,
                    completed = gather != null ? gather.CompletedCount : 0,
                    resource = gather != null ? gather.TargetName : "",
                    bodyScale = _wyrm.StageScale01, progress = TeachingChecklist.Progress01,
                    life = _wyrm.LifeRemaining01, speed = _wyrm.Speed01,
                    crawling = _wyrm.Crawling, cooling = _secondCooling,
                    bloom = _secondBed != null ? _secondBed.Bloom : 0f,
                    pressure = _secondBed != null ? _secondBed.Pressure : 0f,
                });
            }
            if (_benchTimer >= _secondNextLog)
            {
                // The route log repeats every `ConvoyLeapAfter` seconds of bench time.
                _secondNextLog = _benchTimer + ConvoyLeapAfter;
                LogInfo($"L2 route t={_benchTimer:F1} goal={goal} distance={FlatDistance(_wyrm.HeadPosition, target):F1} life={_wyrm.LifeRemaining01:F3} beds={_secondCompleted.Count}");
            }
            // The run fails after 600 s, on death, or on any detonation counted above.
            if (_benchTimer > 600f || _wyrm.LifeRemaining01 <= 0f || _secondMission.detonations > 0)
                EndSecondMission(false, "L2 route timed out, died or detonated; inspect retained samples");
        }

        /// <summary>
        /// Writes the full mission record to `Proof` under the working directory, replacing any
        /// earlier file, and then finishes the bench with the same result.
        /// </summary>
        private void EndSecondMission(bool passed, string reason)
        {
            _secondMission.passed = passed;
            _secondMission.reason = reason;
            Directory.CreateDirectory("Proof");
            File.WriteAllText("Proof/bench-crystal-coil-second-mission.json",
                              JsonUtility.ToJson(_secondMission, true));
            Finish(passed, reason);
        }

        /// <summary>
        /// Reads the process command line on every access. The `-cinderCombatSurface` flag switches
        /// the depth target.
        /// </summary>
        private static bool CombatAtSurface =>
            Array.IndexOf(Environment.GetCommandLineArgs(), "-cinderCombatSurface") >= 0;

        /// <summary>
        /// Must run before `RunWyrmCombat`. It sets the rival, the hit subscription and the config
        /// flags that `RestoreCombatConfig` later undoes.
        /// </summary>
        private void SetupWyrmCombat()
        {
            RelocateToOpenArena(60f);
            WyrmCombatConfig cfg = WyrmCombatConfig.ActiveOrDefaults();
            // The original flag is saved and the flip is marked, so that restoring later puts back
            // the value that was there before the run.
            _combatRestoreLegacy = cfg.legacyDamageModel;
            _combatConfigFlipped = true;
            cfg.legacyDamageModel = false;
            // The rival's scale matches the player's current growth stage.
            float rivalScale = CinderConfig.StageBodyScale[_wyrm.GrowthStage];
            // `side` is the forward direction turned a right angle in the XZ plane. The rival
            // spawns 40 m ahead and 12 m to that side, with an 18 m territory.
            Vector3 side = new Vector3(_forwardDir.z, 0f, -_forwardDir.x);
            Vector3 spawnPoint = AheadXZ(40f) + side * 12f;
            _combatRival = RivalWyrm.Spawn(_worldRoot, _terrain,
                new Vector2(spawnPoint.x, spawnPoint.z), 18f,
                rivalScale, true);
            if (_combatRival == null) { Finish(false, "rival spawn failed"); return; }
            _combatRival.name = BenchTargetName;
            // The rival is held until the player first hits it or 12 s have passed.
            _combatRival.BenchHold = true;
            // Every other rival is disabled so that only the bench target can trade hits with the
            // player.
            foreach (RivalWyrm ambient in UnityEngine.Object.FindObjectsByType<RivalWyrm>(
                         FindObjectsSortMode.None))
            {
                if (ambient == _combatRival) continue;
                ambient.gameObject.SetActive(false);
                LogInfo("disabled ambient rival " + ambient.name);
            }
            // Baseline used later to tell whether the rival actually lost life.
            _combatRivalLifeAtStart = _combatRival.LifeFraction;
            _targetTransform = _combatRival.transform;
            WyrmCombat.HitLanded += OnCombatHit;
            _watchingCombat = true;
            LogInfo($"parity rival at {spawnPoint} scale={rivalScale:0.00} territory={18f}m; legacyDamageModel=false for this run");
        }

        /// <summary>
        /// Hits are sorted by reference: player against bench rival, bench rival against player, or
        /// anything else, which is only logged.
        /// </summary>
        private void OnCombatHit(CombatHit hit)
        {
            bool playerHitRival = hit.Attacker is WyrmController && ReferenceEquals(hit.Victim, _combatRival);
            bool rivalHitPlayer = hit.Victim is WyrmController && ReferenceEquals(hit.Attacker, _combatRival);
            if (playerHitRival)
            {
                // The first player hit releases a held rival and provokes it, so it starts
                // fighting back at once.
                if (_combatRival != null && _combatRival.BenchHold)
                {
                    _combatRival.BenchHold = false;
                    _combatRival.BenchProvoke(200f);
                    LogInfo("first contact landed: rival released");
                }
                _combatHitsOnRival++;
                _combatLastZoneOnRival = hit.Zone;
                _combatLastRingOnRival = hit.Ring;
            }
            else if (rivalHitPlayer) _combatHitsOnPlayer++;
            LogInfo($"hit {hit.Verb} {(playerHitRival ? "player->rival" : rivalHitPlayer ? "rival->player" : "other (ignored)")} zone={hit.Zone} ring={hit.Ring} burn={hit.LifeSeconds:0.0}s tear={hit.SegmentsTorn}");
        }

        private void RunWyrmCombat(float dt)
        {
            // A destroyed or missing rival ends the test immediately.
            if (_combatRival == null) { FinishCombat("rival went under"); return; }
            if (_combatRival.BenchHold && _benchTimer > 12f)
            {
                _combatRival.BenchHold = false;
                _combatRival.BenchProvoke(200f);
                LogInfo($"hold expired at {_benchTimer:0.0}s: rival released");
            }
            // In surface mode the wyrm rises until it reaches the surface. Otherwise it rises only
            // to leave the deep state.
            bool wantAbove = (CombatAtSurface ? _wyrm.Depth != DepthState.Surface
                                              : _wyrm.Depth == DepthState.Deep);
            // After the player has landed a hit and before being hit back, the aim shifts 8 m
            // across the rival's heading, to the side away from the player, so the player sweeps
            // past. Otherwise the aim is a body ring, clamped to the last live ring.
            bool sweep = _combatHitsOnRival > 0 && _combatHitsOnPlayer == 0;
            Vector3 aim = _combatRival.HeadPosition;
            WyrmBody rivalBody = _combatRival.Body;
            if (rivalBody != null && !sweep)
            {
                aim = rivalBody.RingCenter(Mathf.Min(CombatAimRing, rivalBody.LiveBodyRings - 1));
            }
            else if (sweep)
            {
                Vector3 rv = _combatRival.transform.forward;
                rv.y = 0f;
                Vector3 lane = new Vector3(rv.z, 0f, -rv.x).normalized;
                if (Vector3.Dot(_wyrm.HeadPosition - aim, lane) < 0f) lane = -lane;
                aim -= lane * 8f;
            }
            // Intercept, not pursuit: lead the rival by the time our head needs
            // to get there, from its smoothed velocity.
            Vector3 rHead = _combatRival.HeadPosition;
            // A zero previous head means there is no history yet. The rival's velocity is an
            // exponential average that takes 20% of each new frame difference.
            if (_combatRivalPrevHead != Vector3.zero && dt > 1e-4f)
                _combatRivalVelocity = Vector3.Lerp(
                    _combatRivalVelocity, (rHead - _combatRivalPrevHead) / dt, 0.2f);
            _combatRivalPrevHead = rHead;
            float chaseDist = Vector3.Distance(_wyrm.HeadPosition, aim);
            // Lead time is the distance divided by the larger of `Speed01` × 20 and 5, clamped to
            // `CombatMaxLeadSeconds`. At 30 m and `Speed01` 0.5 this gives 3 s. At `Speed01` 0.1
            // the floor of 5 applies and it gives 6 s.
            float lead = Mathf.Clamp(chaseDist / Mathf.Max(_wyrm.Speed01 * 20f, 5f),
                                     0f, CombatMaxLeadSeconds);
            aim += new Vector3(_combatRivalVelocity.x, 0f, _combatRivalVelocity.z) * lead;

            Vector3 toAim = aim - _wyrm.HeadPosition;
            toAim.y = 0f;
            Vector3 fwd = _wyrm.HeadForward;
            fwd.y = 0f;
            // The angle is unsigned and measured flat. It falls back to 0 when either vector is
            // too short to give a direction.
            float offDeg = toAim.sqrMagnitude > 1e-4f && fwd.sqrMagnitude > 1e-4f
                ? Vector3.Angle(fwd, toAim) : 0f;
            // Travel speed smoothed: per-frame distance delta is noise.
            Vector3 hp = _wyrm.HeadPosition;
            // Smoothed the same way as the rival's velocity, from the head's real movement.
            if (_combatPrevPlayerHead != Vector3.zero && dt > 1e-4f)
                _combatPlayerSpeed = Mathf.Lerp(_combatPlayerSpeed,
                    Vector3.Distance(hp, _combatPrevPlayerHead) / dt, 0.2f);
            _combatPrevPlayerHead = hp;
            // The turn rate is 55°/s, scaled by stage and cut by up to 60% at full speed. At stage
            // scale 1 and `Speed01` 0.5 it is 38.5°/s, about 0.67 rad/s.
            float maxRateRad = 55f * CinderConfig.StageTurnScale[_wyrm.GrowthStage]
                               * (1f - 0.6f * _wyrm.Speed01) * Mathf.Deg2Rad;
            // Minimum turn radius is speed divided by turn rate, in radians per second.
            float rMin = maxRateRad > 1e-4f ? _combatPlayerSpeed / maxRateRad : 0f;
            // The aim counts as reachable without circling if it is within 90° and at least the
            // turning chord away, 2·r·sin(off), times `CombatReachMargin`. At r ≈ 15 m and 30°
            // off, the chord is about 15 m.
            bool inArc = offDeg < 90f && chaseDist >= 2f * rMin * Mathf.Sin(offDeg * Mathf.Deg2Rad) * CombatReachMargin;
            // When the aim is out of reach, the wyrm brakes to tighten its turn, but it always
            // throttles below 6 m/s so it does not stall.
            bool wantThrottle = sweep ? _combatPlayerSpeed < 6f
                : inArc || _combatPlayerSpeed < 6f;
            // Within 4° of the aim, steer is zeroed so the wyrm does not wobble from side to side.
            float aimSteer = offDeg < 4f ? 0f : SteerSignTowards(_wyrm.HeadPosition, _wyrm.HeadForward, aim);
            // The stuck timer grows only while the wyrm wants throttle but is slower than 1 m/s.
            // After `CombatStuckSeconds` it reverses for one second.
            _combatStuckTimer = wantThrottle && _combatPlayerSpeed < 1f && _combatBackOffTimer <= 0f
                ? _combatStuckTimer + dt : 0f;
            if (_combatStuckTimer > CombatStuckSeconds) { _combatBackOffTimer = 1f; _combatStuckTimer = 0f; }
            bool backOff = _combatBackOffTimer > 0f;
            if (backOff) _combatBackOffTimer -= dt;
            // When reversing with no steer, steer is forced to 1 so the back-off also turns the
            // wyrm.
            WyrmController.Scripted = new WyrmController.ScriptedControls {
                Throttle = wantThrottle && !backOff,
                Brake = !wantThrottle && !backOff,
                Reverse = backOff,
                Rise = wantAbove,
                Steer = backOff && aimSteer == 0f ? 1f : aimSteer,
            };
            SampleCombatBodies();
            WyrmCombat own = _wyrm.GetComponent<WyrmCombat>();
            // The first hold in either direction is logged once.
            if (own != null && (own.Holding != null || own.HeldBy != null) && !_combatCoilSeen)
            {
                _combatCoilSeen = true;
                LogInfo($"coil observed: holding={own.Holding != null} held={own.HeldBy != null} at t={_benchTimer:0.0}s");
            }

            _combatTelemetryTimer += dt;
            // Telemetry is logged every two seconds of accumulated frame time.
            if (_combatTelemetryTimer >= 2f)
            {
                _combatTelemetryTimer = 0f;
                LogInfo($"t={_benchTimer:0.0}s dist={Vector3.Distance(_wyrm.HeadPosition, _combatRival.HeadPosition):0.0}m"
                        + $" depth={_wyrm.Depth} charge={_wyrm.Charge01:0.00} jaw={_wyrm.JawOpen01:0.00}"
                        + $" hitsOnRival={_combatHitsOnRival} hitsOnPlayer={_combatHitsOnPlayer}"
                        + $" rivalLife={_combatRival.LifeFraction:0.00} rivalSeg={_combatRival.SegmentsLost}"
                        + $" peakP={_combatPeakPlayer:0.00} peakR={_combatPeakRival:0.00}"
                        + $" | chase off={offDeg:0}deg aimDist={chaseDist:0.0} R={rMin:0.0} v={_combatPlayerSpeed:0.0} reach={inArc} steer={WyrmController.Scripted?.Steer:0} speed01={_wyrm.Speed01:0.00} alive={_wyrm.IsAlive} crawl={_wyrm.Crawling} rival={_combatRival.DebugState} rivalV={_combatRivalVelocity.magnitude:0.0}");
            }
            // The exchange counts only if hits went both ways, the rival lost life or segments,
            // and both peak displacements reached `CombatMinPeakDisplacement`.
            bool rivalTouched = _combatRival.LifeFraction < _combatRivalLifeAtStart || _combatRival.SegmentsLost > 0;
            if (_combatHitsOnRival > 0 && _combatHitsOnPlayer > 0
                && rivalTouched
                && _combatPeakPlayer >= CombatMinPeakDisplacement && _combatPeakRival >= CombatMinPeakDisplacement)
            {
                FinishCombat("exchange complete");
                return;
            }
            // Without a completed exchange the test finishes after 60 s.
            if (_benchTimer > 60f) FinishCombat($"timeout after {60f:0}s");
        }

        /// <summary>
        /// Each undo runs only if its flag is set and then clears it, so a repeated call changes
        /// nothing.
        /// </summary>
        private void RestoreCombatConfig()
        {
            if (_watchingCombat)
            {
                WyrmCombat.HitLanded -= OnCombatHit;
                _watchingCombat = false;
            }
            if (_combatConfigFlipped)
            {
                WyrmCombatConfig.ActiveOrDefaults().legacyDamageModel = _combatRestoreLegacy;
                _combatConfigFlipped = false;
            }
        }
    }
}
