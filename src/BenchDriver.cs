/*
 * Runs scripted benchmark scenarios for the wyrm and records measurements into report objects,
 * ending each run through Finish. SetupCrystalCoil checks save ownership and reads command-line
 * switches. It then either hands off to the first or second mission, or probes the ash around
 * every live glass bed and picks a bed and fixture mode before BeginCoilTrial places the wyrm.
 * RunCrystalCoil is then called each frame with dt. It forwards to the mission runners when their
 * reports exist; otherwise it sets scripted controls, samples every 0.1 s and advances trials
 * until it writes JSON and finishes. Fields such as _coilTrial, _coilBed, the reports and the
 * timers carry state between frames, so setup must run before the per-frame methods.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace Cinder
{
    public sealed partial class BenchDriver : MonoBehaviour
    {
        /// <summary>
        /// DetonationSeq of the current bed, captured when each trial begins. Samples and terminal
        /// records report the difference from it, and a pressure trial passes only if it is
        /// unchanged.
        /// </summary>
        int _coilStartDetonations;

        void SetupCrystalCoil()
        {
            // The run needs batch mode or LiveFrameCheck.BenchInPlayer, and in both cases a save
            // stashed by this process; otherwise it fails and reports the stash state.
            if ((!Application.isBatchMode && !LiveFrameCheck.BenchInPlayer) || !SaveStash.StashedByThisProcess)
            { Finish(false, $"Coil diagnostic requires isolated save ownership: batch={Application.isBatchMode}, stash={SaveStash.IsStashed}, owned={SaveStash.StashedByThisProcess}, path={SaveStash.SavePath}"); return; }
            string[] commandLine = Environment.GetCommandLineArgs();
            // The mission switches are checked before any bed probing. -cinderCoilFullLesson wins
            // when it is given together with a second-mission switch.
            if (Array.IndexOf(commandLine, "-cinderCoilFullLesson") >= 0)
            { SetupFirstMission(); return; }
            if (Array.IndexOf(commandLine, "-cinderSecondMission") >= 0 ||
                Array.IndexOf(commandLine, "-cinderResourcePresentation") >= 0)
            { SetupSecondMission(); return; }
            // The tracker supplies accepted work, turn angles and the eligibility flags copied
            // into every sample.
            _coilProbe = FindAnyObjectByType<CoilTracker>();
            // Start from the bed nearest the wyrm, then probe the ash around every live bed.
            float nearest = float.PositiveInfinity;
            // Null entries are skipped, and _coilBed ends on the bed with the smallest 3D distance
            // to the head. If no such bed or tracker exists, the check below fails the run.
            foreach (var bed in GlassBed.Live)
            {
                if (bed == null) continue;
                float d = Vector3.Distance(_wyrm.HeadPosition, bed.transform.position);
                if (d < nearest) { nearest = d; _coilBed = bed; }
            }
            if (_coilBed == null || _coilProbe == null) { Finish(false, "Authored L1 bed/tracker missing"); return; }
            // bedPosition is written again after the probe loop, because the clear-approach switch
            // can replace the chosen bed.
            _coilReport = new CoilProbeReport { bedPosition = _coilBed.transform.position, scenario = ScenarioDirector.Active.Index };
            float bestOpenSurface = -1f;
            // With this switch the bed with the highest swimFraction replaces the nearest one. The
            // comparison is strict, so on a tie the earlier bed in GlassBed.Live stays chosen.
            bool clearApproach = Array.IndexOf(commandLine, "-cinderCoilClearApproach") >= 0;
            foreach (var bed in GlassBed.Live)
            {
                if (bed == null) continue;
                Vector3 p = bed.transform.position;
                // The minimum starts at +infinity and the maximum surface at -infinity, so the
                // first grid sample replaces both.
                var probe = new BedProbe
                {
                    position = p,
                    centerAshDepth = _terrain.SampleAshDepth(p.x, p.z),
                    minimumAshDepth = float.PositiveInfinity,
                    maximumSurface = float.NegativeInfinity,
                };
                int cells = 0, swimmable = 0;
                // The grid has 4-unit steps and is cut to a disc of radius 24. That keeps 113 of
                // the 169 points, so cells is never zero.
                for (int dx = -24; dx <= 24; dx += 4)
                    for (int dz = -24; dz <= 24; dz += 4)
                    {
                        // Comparing squared distances avoids a square root. For example, dx=20 and
                        // dz=16 gives 656 > 576, so that corner is skipped.
                        if (dx * dx + dz * dz > 24 * 24) continue;
                        float depth = _terrain.SampleAshDepth(p.x + dx, p.z + dz);
                        probe.minimumAshDepth = Mathf.Min(probe.minimumAshDepth, depth);
                        probe.maximumSurface = Mathf.Max(probe.maximumSurface, _terrain.SampleAshSurface(p.x + dx, p.z + dz));
                        // Surface height is taken relative to the bed's y. The anchor distance is
                        // then the 3D distance from the bed to the ash surface at that point; for
                        // example dx=12, dz=16 and a surface offset of 0 gives 20.
                        float surface = _terrain.SampleAshSurface(p.x + dx, p.z + dz) - p.y;
                        probe.maximumAnchorDistance = Mathf.Max(probe.maximumAnchorDistance, Mathf.Sqrt(dx * dx + dz * dz + surface * surface));
                        probe.maximumElevation = Mathf.Max(probe.maximumElevation, _terrain.SampleElevation01(p.x + dx, p.z + dz));
                        ++cells;
                        // A point counts as swimmable when its ash depth is at least 2.
                        if (depth >= 2f) ++swimmable;
                    }
                probe.minimumAvoidanceHaloDepth = float.PositiveInfinity;
                // The second, wider disc of radius 48 keeps only the shallowest ash depth found
                // around the bed.
                for (int dx = -48; dx <= 48; dx += 4)
                    for (int dz = -48; dz <= 48; dz += 4)
                    {
                        if (dx * dx + dz * dz > 48 * 48) continue;
                        probe.minimumAvoidanceHaloDepth = Mathf.Min(probe.minimumAvoidanceHaloDepth, _terrain.SampleAshDepth(p.x + dx, p.z + dz));
                    }
                // With 113 cells, 90 swimmable points give a swimFraction of about 0.796.
                probe.swimFraction = swimmable / (float)cells;
                _coilReport.beds.Add(probe);
                if (clearApproach && probe.swimFraction > bestOpenSurface)
                { bestOpenSurface = probe.swimFraction; _coilBed = bed; }
            }
            // This re-records the position of whichever bed was finally chosen.
            _coilReport.bedPosition = _coilBed.transform.position;
            _coilAllBeds = Array.IndexOf(commandLine, "-cinderCoilAllBeds") >= 0;
            if (_coilAllBeds)
            {
                // The live list is copied in order, so trial i in this mode uses bed i.
                _coilBeds = new GlassBed[GlassBed.Live.Count];
                for (int i = 0; i < _coilBeds.Length; i++) _coilBeds[i] = GlassBed.Live[i];
                // The run fails unless exactly three live beds exist, and it returns before the
                // trial names are set.
                if (_coilBeds.Length != 3) { Finish(false, "All-bed trial requires three teaching beds"); return; }
                _coilReport.allBeds = true;
                _coilReport.scope = "Three live teaching beds; explicit near-bed placement at each, moderate hatchling controller inputs. No crossing or full-bloom/mission completion proof.";
                CoilTrials = new[] { "bed-0-moderate", "bed-1-moderate", "bed-2-moderate" };
            }
            // Pressure mode does not assign CoilTrials, so it runs the existing trial list and
            // later requires exactly three full-bloom trials.
            _coilPressure = Array.IndexOf(commandLine, "-cinderCoilPressure") >= 0;
            if (_coilPressure)
            {
                _coilReport.pressureFixture = true;
                _coilReport.scope = "Explicit L2 Coil3 goal and near-bed placements. Actual controller coil/rest work through three full blooms and evolution-choice handoff; excludes Crossing, travel between beds, and ordinary-player usability.";
                var l2 = FindAnyObjectByType<TeachingChecklist>();
                // The forced goal belongs to scenario index 1, so any other scenario fails here.
                if (l2 == null || ScenarioDirector.Active.Index != 1) { Finish(false, "L2 pressure handoff requires L2 checklist"); return; }
                const BindingFlags pressureBinding = BindingFlags.Instance | BindingFlags.NonPublic;
                System.Type goalType = typeof(TeachingChecklist).GetNestedType("GoalId", BindingFlags.NonPublic);
                // Reflection writes the private cursor before calling the private BeginGoal with
                // the Coil3 member of the nested GoalId enum. If a member name does not match,
                // GetField or GetMethod returns null and the following call throws.
                typeof(TeachingChecklist).GetField("_cursor", pressureBinding).SetValue(l2, 1);
                typeof(TeachingChecklist).GetMethod("BeginGoal", pressureBinding).Invoke(l2, new[] { Enum.Parse(goalType, "Coil3") });
            }
            // This block runs even when pressure mode is also on. In that case its scope text and
            // single-trial list replace the pressure settings.
            _coilLesson = Array.IndexOf(commandLine, "-cinderCoilLesson") >= 0;
            if (_coilLesson)
            {
                var checklist = FindAnyObjectByType<TeachingChecklist>();
                if (checklist == null) { Finish(false, "Missing teaching checklist"); return; }
                const BindingFlags lessonBinding = BindingFlags.Instance | BindingFlags.NonPublic;
                System.Type goalType = typeof(TeachingChecklist).GetNestedType("GoalId", BindingFlags.NonPublic);
                // The cursor is set to 4 and then goal Coil is begun, the same way as in the
                // pressure block.
                typeof(TeachingChecklist).GetField("_cursor", lessonBinding).SetValue(checklist, 4);
                typeof(TeachingChecklist).GetMethod("BeginGoal", lessonBinding).Invoke(checklist, new[] { Enum.Parse(goalType, "Coil") });
                _coilReport.lessonFixture = true;
                _coilReport.scope = "Explicit L1 final-goal and near-bed placement fixture. Actual controller work through lesson completion/arrival start; excludes earlier goals and ordinary-player usability.";
                CoilTrials = new[] { "lesson-hatchling" };
            }
            // The first trial starts at the current value of _coilTrial.
            BeginCoilTrial();
        }

        void BeginCoilTrial()
        {
            // In all-bed mode the bed follows the trial index. Otherwise every trial reuses the
            // bed chosen during setup.
            if (_coilAllBeds) _coilBed = _coilBeds[_coilTrial];
            // Stage 3 is forced only for trial index 2 outside all-bed mode; every other trial
            // uses stage 0.
            _wyrm.ForceStage(!_coilAllBeds && _coilTrial == 2 ? 3 : 0);
            // The start point is 12 units along +x from the bed and 1 unit below the ash surface
            // there.
            Vector3 p = _coilBed.transform.position + Vector3.right * 12f;
            p.y = _terrain.SampleAshSurface(p.x, p.z) - 1f;
            WyrmReflect.Teleport(_wyrm, p, 0f, 1f);
            _coilCooling = false;
            // The detonation and accepted-work baselines are taken here, so later counts cover
            // this trial only.
            _coilStartDetonations = _coilBed.DetonationSeq;
            _coilTrialTime = 0f;
            _coilNextSample = 0f;
            _coilWorkStart = _coilProbe.AcceptedWork;
            // These are the initial controls for the first frame; RunCrystalCoil replaces them on
            // every following frame.
            WyrmController.Scripted = new WyrmController.ScriptedControls
            { Rise = true, Throttle = true, Steer = -1f };
            LogInfo($"coil trial={CoilTrials[_coilTrial]}, bed={_coilBed.transform.position}, bloom={_coilBed.Bloom:R}; initial placement fixture only");
        }

        void RunCrystalCoil(float dt)
        {
            if (_firstMission != null) { RunFirstMission(dt); return; }
            if (_secondMission != null) { RunSecondMission(dt); return; }
            // This branch is reached only in pressure mode after the last trial. It releases all
            // controls and waits for the handoff to the evolution choice.
            if (_coilPressure && _coilTrial >= CoilTrials.Length)
            {
                WyrmController.Scripted = new WyrmController.ScriptedControls();
                _coilHandoffWait += dt;
                _coilReport.l2ChecklistComplete = TeachingChecklist.ChecklistComplete;
                var choice = FindAnyObjectByType<EvolutionChoiceView>();
                var choiceCanvas = choice != null ? choice.GetComponent<Canvas>() : null;
                _coilReport.evolutionChoiceVisible = choiceCanvas != null && choiceCanvas.isActiveAndEnabled;
                _coilReport.controllerFrozen = !_wyrm.enabled;
                bool handoffReady = _coilReport.l2ChecklistComplete && _coilReport.evolutionChoiceVisible && _coilReport.controllerFrozen;
                // The branch returns each frame until the checklist is complete, the choice canvas
                // is active and the wyrm is disabled. After 3 s of accumulated waiting it reports
                // whatever state it has.
                if (!handoffReady && _coilHandoffWait < 3f) return;
                WriteCoilReport();
                // Success needs three full-bloom trials and a completed handoff.
                Finish(_coilReport.fullBloomTrials == 3 && handoffReady,
                    "L2 final-goal handoff; explicit Crossing skip and near-bed placements");
                return;
            }
            _coilTrialTime += dt;
            // Only trial 0 outside all-bed and lesson modes holds the throttle constantly. The
            // other trials keep Speed01 inside the 0.48–0.52 band.
            bool initialFixture = !_coilAllBeds && !_coilLesson && _coilTrial == 0;
            if (_coilPressure)
            {
                // This uses hysteresis. Cooling starts at pressure 0.7 or above and stops at 0.3
                // or below; for example, a pressure falling from 0.7 to 0.4 keeps cooling on.
                if (_coilBed.Pressure >= 0.7f) _coilCooling = true;
                else if (_coilBed.Pressure <= 0.3f) _coilCooling = false;
            }
            WyrmController.Scripted = new WyrmController.ScriptedControls
            {
                Rise = true, Steer = -1f,
                Throttle = !_coilCooling && (initialFixture || _wyrm.Speed01 < 0.48f),
                Brake = _coilCooling || (!initialFixture && _wyrm.Speed01 > 0.52f),
            };
            if (_coilTrialTime >= _coilNextSample)
            {
                // The next sample time moves forward by a fixed 0.1 s rather than being reset from
                // the clock, so samples stay on a 0.1 s grid. At most one sample is taken per
                // frame, so long frames make the schedule fall behind and catch up later.
                _coilNextSample += 0.1f;
                // Work and detonations are reported as differences from the trial-start baselines.
                // Range is the 3D distance from head to bed, and tracked shows whether the tracker
                // is following this trial's bed.
                _coilReport.samples.Add(new CoilSample
                {
                    trial = CoilTrials[_coilTrial], time = _coilTrialTime,
                    hint = TeachingChecklist.CurrentGoalText,
                    shallowAvoidance = _wyrm.ShallowAvoidance01,
                    pressure = _coilBed.Pressure,
                    cooling = _coilCooling,
                    detonations = _coilBed.DetonationSeq - _coilStartDetonations,
                    depth = _wyrm.Depth.ToString(),
                    speed = _wyrm.Speed01,
                    turn = _coilProbe.TurnDegrees,
                    requiredTurn = _coilProbe.RequiredTurnDegrees,
                    range = Vector3.Distance(_wyrm.HeadPosition, _coilBed.transform.position),
                    bloom = _coilBed.Bloom,
                    work = _coilProbe.AcceptedWork - _coilWorkStart,
                    depthEligible = _coilProbe.DepthEligible,
                    speedEligible = _coilProbe.SpeedEligible,
                    turnEligible = _coilProbe.TurnEligible,
                    tracked = _coilProbe.TrackedBed == _coilBed,
                    coiling = _coilProbe.Coiling,
                    crawling = _wyrm.Crawling,
                });
            }
            // A pressure trial ends on full bloom, after 90 s, or on a new detonation, and it
            // records a terminal entry either way. Other trials end after a fixed 14 s.
            if (_coilPressure)
            {
                if (_coilBed.Bloom < 0.99f && _coilTrialTime < 90f && _coilBed.DetonationSeq == _coilStartDetonations) return;
                // A pass needs bloom of at least 0.99 within 90 s with no detonation during the
                // trial.
                bool passed = _coilTrialTime <= 90f && _coilBed.Bloom >= 0.99f
                    && _coilBed.DetonationSeq == _coilStartDetonations;
                if (passed) _coilReport.fullBloomTrials++;
                _coilReport.terminals.Add(new CoilTerminal
                {
                    trial = CoilTrials[_coilTrial], time = _coilTrialTime,
                    bloom = _coilBed.Bloom, pressure = _coilBed.Pressure,
                    work = _coilProbe.AcceptedWork - _coilWorkStart,
                    detonations = _coilBed.DetonationSeq - _coilStartDetonations,
                    passed = passed,
                });
            }
            else if (_coilTrialTime < 14f) return;
            LogInfo($"coil trial={CoilTrials[_coilTrial]} acceptedWork={_coilProbe.AcceptedWork - _coilWorkStart:R}, bloom={_coilBed.Bloom:R}");
            _coilTrial++;
            // When trials remain, the next one starts immediately. Pressure mode returns here so
            // that the handoff branch finishes the run on the next frame.
            if (_coilTrial < CoilTrials.Length) { BeginCoilTrial(); return; }
            if (_coilPressure) return;
            // Both flags stay false outside lesson mode.
            _coilReport.lessonWorkComplete = _coilLesson && TeachingChecklist.Progress01 >= 1f;
            _coilReport.arrivalStarted = _coilLesson && !_wyrm.enabled &&
                                         FindAnyObjectByType<VesselArrival>() != null;
            WriteCoilReport();
            // At 0.1 s spacing, one 14 s trial yields about 140 samples when frames are shorter
            // than 0.1 s, which clears the 120-sample floor.
            bool accepted = _coilReport.samples.Count >= 120 &&
                (!_coilPressure || _coilReport.fullBloomTrials == 3) &&
                (!_coilLesson || (_coilReport.lessonWorkComplete && _coilReport.arrivalStarted));
            Finish(accepted, "diagnostic recording complete; this is not a coiling usability pass");
        }

        void WriteCoilReport()
        {
            // The path is relative to the working directory, and each call overwrites the previous
            // report.
            Directory.CreateDirectory("Proof");
            File.WriteAllText("Proof/bench-crystal-coil-gates.json", JsonUtility.ToJson(_coilReport, true));
        }

        /// <summary>
        /// Returns true when it set this frame's controls or finished the run, and false to leave
        /// control to the caller. It acts only during the HaulRoad beat and only until the rival
        /// has been observed.
        /// </summary>
        private bool ObserveFirstContactRival()
        {
            FirstContactSequence sequence = FirstContactSequence.Active;
            if (_rivalObserved || sequence.Current != FirstContactSequence.Beat.HaulRoad)
            {
                return false;
            }
            Vector3 watchRoad = FirstContactSequence.Point("l3-road", _terrain);
            // A negative start time means the watch has not begun. It begins once the head is
            // within 95 flat units of the l3-road point, and the prey count is snapshotted at that
            // moment.
            if (_rivalWatchStarted < 0f)
            {
                if (FlatDistance(_wyrm.HeadPosition, watchRoad) > 95f)
                {
                    return false;
                }
                _rivalWatchStarted = _benchTimer;
                _rivalWatchRemaining = ScenarioDirector.PreyRemaining;
                LogInfo("Submerging to observe rival competition without advancing any goals");
            }
            // Only a drop in the remaining prey count counts as the rival taking supply prey.
            if (ScenarioDirector.PreyRemaining < _rivalWatchRemaining)
            {
                _rivalObserved = true;
                LogInfo("Rival physically cleared supply prey while player waited below");
                // Returning false hands control back in the same frame the observation is made.
                return false;
            }
            // The run fails if no prey disappears within 40 s of the watch starting.
            if (_benchTimer - _rivalWatchStarted > 40f)
            {
                Finish(false, "rival did not take nearby supply prey while player waited deep");
                return true;
            }
            // While waiting, the wyrm dives and brakes so it stays below the surface.
            WyrmController.Scripted = new WyrmController.ScriptedControls
            {
                Dive = true,
                Brake = true,
            };
            return true;
        }

        /// <summary>
        /// Drives the wyrm onto a raised target in phases. Phase 0 travels to a launch point, phase
        /// 1 dives to 16 m, and phase 2 charges and erupts; in the air it steers and may
        /// crash-dive. Returns true when it set the controls.
        /// </summary>
        private bool RunFirstContactShelf()
        {
            Transform target = _targetTransform;
            if (target == null)
            {
                return false;
            }
            float groundY = _terrain.SampleAshSurface(target.position.x, target.position.z);
            float surfaceY = _terrain.SampleAshSurface(_wyrm.HeadPosition.x, _wyrm.HeadPosition.z);
            if (_wyrm.Depth == DepthState.Airborne)
            {
                // If the wyrm is airborne before any launch sequence began, control is left to the
                // caller.
                if (_firstContactLaunchPhase == 0)
                {
                    return false;
                }
                // A crash dive is allowed within 52 flat units of the target, once the head is at
                // least crashDiveMinHeight above the ground at the target.
                bool crashDiveReady = FlatDistance(_wyrm.HeadPosition, target.position) < 52f
                             && _wyrm.HeadPosition.y - groundY >= ManeuverConfig.ActiveOrDefaults().crashDiveMinHeight;
                WyrmController.Scripted = new WyrmController.ScriptedControls
                {
                    Steer = SteerSignTowards(_wyrm.HeadPosition, _wyrm.HeadForward, target.position),
                    Dive = crashDiveReady,
                };
                return true;
            }
            // The sequence applies only when the target's ground is at least 8 above the ash
            // surface under the head. Otherwise the phase resets and control returns to the
            // caller.
            if (groundY - surfaceY < 8f)
            {
                _firstContactLaunchPhase = 0;
                return false;
            }
            // The launch point is fixed when the target changes. For example, with the target 100
            // units due +x of the head, the point lies 115 units behind the target, which is 15
            // units behind the head.
            if (_firstContactLaunchTarget != target)
            {
                _firstContactLaunchTarget = target;
                _firstContactLaunchPhase = 0;
                Vector3 approach = target.position - _wyrm.HeadPosition;
                approach.y = 0f;
                approach.Normalize();
                _firstContactLaunchPoint = target.position - approach * 115f;
            }
            float steer = SteerSignTowards(_wyrm.HeadPosition, _wyrm.HeadForward, target.position);

            // Phase 0 routes toward the launch point until the head is within 14 flat units, then
            // falls through to phase 1 in the same frame.
            if (_firstContactLaunchPhase == 0)
            {
                if (FlatDistance(_wyrm.HeadPosition, _firstContactLaunchPoint) > 14f)
                {
                    WyrmController.Scripted = CampaignRouteControls(_firstContactLaunchPoint);
                    return true;
                }
                _firstContactLaunchPhase = 1;
            }
            if (_firstContactLaunchPhase == 1)
            {
                WyrmController.Scripted = new WyrmController.ScriptedControls
                {
                    Dive = true,
                    Brake = true,
                    Steer = steer,
                };
                // Reaching 16 m depth moves the sequence to the final charge on the next call.
                if (_wyrm.DepthMeters >= 16f)
                {
                    _firstContactLaunchPhase = 2;
                }
                return true;
            }
            Vector3 direct = target.position - _wyrm.HeadPosition;
            direct.y = 0f;
            // A dot product above 0.92 means the heading is within about 23° of the flat direction
            // to the target. Throttle and eruption wait for that alignment, and eruption also
            // needs a distance under 80.
            bool aligned = Vector3.Dot(_wyrm.HeadForward, direct.normalized) > 0.92f;
            WyrmController.Scripted = new WyrmController.ScriptedControls
            {
                Throttle = aligned,
                Steer = steer,
                Erupt = aligned
                        && FlatDistance(_wyrm.HeadPosition, target.position) < 80f,
            };
            return true;
        }

        /// <summary>True while the evolution choice is shown in the first mission
        /// and no transition has begun yet.</summary>
        public bool FirstMissionEvolutionReady
        {
            get
            {
                return _firstMission != null && _firstMission.evolutionChoiceActive
                       && _missionTransitionAt < 0f;
            }
        }

        void SetupFirstMission()
        {
            _firstMission = new FirstMissionReport();
            // The ended-film count is taken as a baseline here, so filmPlayed later means at least
            // one film ended after setup.
            _missionFilmEnds = FirstContactAftermath.EndedCount;
            _firstMission.transitionRequested =
                Array.IndexOf(Environment.GetCommandLineArgs(), "-cinderFirstMissionTransition") >= 0;
            _airProbe = Array.IndexOf(Environment.GetCommandLineArgs(), "-cinderAirProbe") >= 0;
            if (_firstMission.transitionRequested)
            {
                // A transition run keeps this object across scene loads.
                DontDestroyOnLoad(gameObject);
                _firstMission.scope += " BODY choice is invoked through the view callback as an explicit fixture; isolated saved unlock/trait and level-selection reload are verified, not real key input.";
            }
            // The full route needs scenario index 0 and a teaching checklist.
            if (ScenarioDirector.Active.Index != 0 ||
                FindAnyObjectByType<TeachingChecklist>() == null)
            {
                EndFirstMission(false, "Original L1 checklist is missing");
                return;
            }
            LogInfo("Beginning full L1 route at original hatch; scripted inputs only");
        }

        void RunAirProbe()
        {
            if (!_airPlaced)
            {
                // Place the wyrm at the Colonnade spot and launch it downward.
                WyrmReflect.Teleport(_wyrm, ColonnadeSpot, 0f, 0f);
                // Launch applies a downward velocity of 5, and the timer restarts so the 10 s
                // limit counts from the drop.
                WyrmReflect.Launch(_wyrm, new Vector3(0f, -5f, 0f));
                _airPlaced = true;
                _benchTimer = 0f;
                LogInfo(string.Format("Colonnade probe: dropped at {0}; ash surface there {1:F2}", ColonnadeSpot,
                    _terrain.SampleAshSurface(ColonnadeSpot.x, ColonnadeSpot.z)));
            }
            // No input is given while the wyrm falls. The probe succeeds only if the wyrm leaves
            // the airborne state within 10 s.
            WyrmController.Scripted = new WyrmController.ScriptedControls();
            bool landed = _wyrm.Depth != DepthState.Airborne;
            if (landed || _benchTimer > 10f)
            {
                LogInfo(string.Format("Colonnade probe: t={0:F1} depth={1} crawling={2} at {3}", _benchTimer,
                    _wyrm.Depth, _wyrm.Crawling, _wyrm.HeadPosition));
                Finish(landed, string.Format("Colonnade probe: landed={0} after {1:F1} s at {2}",
                    landed, _benchTimer, _wyrm.HeadPosition));
            }
        }

        void RunFirstMission(float dt)
        {
            // The air probe takes priority over the route, and a pending transition takes priority
            // over everything else.
            if (_airProbe) { RunAirProbe(); return; }
            if (_missionTransitionAt >= 0f) { CheckFirstMissionTransition(); return; }
            string goal = TeachingChecklist.CurrentGoalText;
            int separator = goal.IndexOf(':');
            // The goal key is the text before the first colon. Any goal starting with Coil maps to
            // Coil, so "Feed: x" gives Feed and "Coil3 ..." gives Coil.
            string key = goal.StartsWith("Coil", StringComparison.Ordinal)
                ? "Coil"
                : (separator >= 0 ? goal.Substring(0, separator) : goal);
            // A key is appended whenever it differs from the previous one, so a goal that comes
            // back after another goal is listed twice.
            if (key != _missionGoal && !string.IsNullOrEmpty(key))
            {
                _missionGoal = key; _missionGoalStarted = _benchTimer;
                _firstMission.goals.Add(key);
                LogInfo($"L1 goal={key} at {_benchTimer:F1}s position={_wyrm.HeadPosition}");
            }
            if (_benchTimer >= _missionNextSample)
            {
                // Samples are scheduled from the current time, so they are at least 1 s apart.
                // Logs follow the same pattern at 10 s.
                _missionNextSample = _benchTimer + 1f;
                _firstMission.samples.Add(new FirstMissionSample
                {
                    time = _benchTimer, goal = goal, progress = TeachingChecklist.Progress01,
                    position = _wyrm.HeadPosition, speed = _wyrm.Speed01,
                    depth = _wyrm.DepthMeters, crawling = _wyrm.Crawling,
                });
            }
            if (_benchTimer >= _missionNextLog)
            {
                _missionNextLog = _benchTimer + 10f;
                LogInfo($"L1 route t={_benchTimer:F1} goal={key} progress={TeachingChecklist.Progress01:F3} position={_wyrm.HeadPosition}");
            }
            VesselArrival arrival = FindAnyObjectByType<VesselArrival>();
            if (!_firstMission.arrivalStarted && arrival != null)
            {
                _firstMission.arrivalStarted = true; _firstMission.arrivalStartedAt = _benchTimer;
            }
            _firstMission.checklistComplete = TeachingChecklist.ChecklistComplete;
            if (_firstMission.arrivalStarted)
            {
                // The route counts as ordered only if the first five recorded goals are exactly
                // Turn, Feed, Dive, Leap, Coil.
                bool orderedRoute = _firstMission.goals.Count >= 5;
                string[] expected = { "Turn", "Feed", "Dive", "Leap", "Coil" };
                for (int i = 0; i < 5 && orderedRoute; ++i)
                    orderedRoute = _firstMission.goals[i] == expected[i];
                _firstMission.arrivalElapsed = _benchTimer - _firstMission.arrivalStartedAt;
                _firstMission.arrivalRemoved = arrival == null;
                var choice = FindAnyObjectByType<EvolutionChoiceView>();
                var choiceCanvas = choice != null ? choice.GetComponent<Canvas>() : null;
                _firstMission.evolutionChoiceActive = choiceCanvas != null && choiceCanvas.isActiveAndEnabled;
                _firstMission.controllerFrozen = !_wyrm.enabled;
                // When an opening film is installed it must have played to its end
                // before the mission closes.
                bool filmConfigured = FirstContactAftermath.HasFilm(0);
                _firstMission.filmPlayed = FirstContactAftermath.EndedCount > _missionFilmEnds;
                bool arrivalEnded = _firstMission.checklistComplete && _firstMission.arrivalRemoved &&
                                    _firstMission.evolutionChoiceActive && _firstMission.controllerFrozen &&
                                    (!filmConfigured || _firstMission.filmPlayed);
                // While the film is playing, the run waits up to 180 s for the arrival to end;
                // otherwise it waits up to 45 s. Whatever the state, the run closes after that.
                if (!arrivalEnded && FirstContactAftermath.Playing && _firstMission.arrivalElapsed < 180f) return;
                if (!arrivalEnded && _firstMission.arrivalElapsed < 45f) return;
                // For a transition run, once every condition holds, the current choice view is
                // passed to the transition 1 s later.
                if (orderedRoute && arrivalEnded && _firstMission.arrivalElapsed >= 35f &&
                    _firstMission.transitionRequested)
                {
                    if (_missionChoiceReadyAt < 0f) _missionChoiceReadyAt = _benchTimer;
                    if (_benchTimer - _missionChoiceReadyAt >= 1f) BeginFirstMissionTransition(choice);
                    return;
                }
                // A pass also needs at least 35 s between the start of the arrival and the end of
                // the run.
                EndFirstMission(orderedRoute && arrivalEnded && _firstMission.arrivalElapsed >= 35f,
                    string.Format("Ordered L1 route and unskipped arrival: elapsed={0:F2}s, film={1}, victory canvas={2}; evolution selection excluded",
                    _firstMission.arrivalElapsed, !filmConfigured ? "none installed" :
                    (_firstMission.filmPlayed ? "played to end" : "DID NOT FINISH"),
                    _firstMission.evolutionChoiceActive));
                return;
            }
            // The time limit is 600 s when a garden marker exists and 300 s otherwise. Running out
            // of life also ends the run.
            if (_benchTimer > (LevelOverlay.ActiveMarker("garden") != null ? 600f : 300f) ||
                _wyrm.LifeRemaining01 <= 0f)
            {
                EndFirstMission(false, $"Route timed out or died at goal={key}, progress={TeachingChecklist.Progress01:F3}"); return;
            }
            if (string.IsNullOrEmpty(key))
            { WyrmController.Scripted = new WyrmController.ScriptedControls(); return; }
            WyrmController.ScriptedControls input = new WyrmController.ScriptedControls();
            // When the authored route is exhausted, RunAuthoredL1Route returns false and the
            // per-goal controls below take over.
            if (LevelOverlay.ActiveMarker("garden") != null && RunAuthoredL1Route(key, out input))
            {
                WyrmController.Scripted = input; return;
            }
            if (key == "Turn")
            { input.Throttle = _wyrm.Speed01 < 0.5f; input.Brake = _wyrm.Speed01 > 0.55f; input.Steer = 0.25f; }
            else if (key == "Dive")
            { input.Dive = true; input.Throttle = _wyrm.Speed01 < 0.4f; }
            else if (key == "Leap")
            {
                input.Rise = true; input.Throttle = _wyrm.Speed01 < 0.5f;
                // Eruption is pressed at most once every 3 s, and only when the wyrm is not
                // airborne.
                if (_benchTimer >= _missionEruptAt && _wyrm.Depth != DepthState.Airborne)
                { input.Erupt = true; _missionEruptAt = _benchTimer + 3f; }
            }
            else if (key == "Feed")
            {
                // The target is the nearest unconsumed edible under _worldRoot by flat distance.
                // It is kept until it is consumed, then a new one is chosen.
                if (_missionFood == null || _missionFood.Consumed)
                {
                    float best = float.PositiveInfinity;
                    foreach (var food in _worldRoot.GetComponentsInChildren<Edible>())
                    {
                        if (food.Consumed) continue;
                        float d = FlatDistance(_wyrm.HeadPosition, food.transform.position);
                        if (d < best) { best = d; _missionFood = food; }
                    }
                }
                if (_missionFood == null) { EndFirstMission(false, "No authored edible remains for Feed"); return; }
                input = MissionApproach(_missionFood.transform.position, 0.4f);
            }
            else if (key == "Coil")
            {
                if (!TeachingChecklist.HasGoalPosition)
                {
                    // While waiting for a marked target the wyrm brakes. After 1 s without one the
                    // mission ends, but this frame's brake input is still set.
                    if (_benchTimer - _missionGoalStarted > 1f) EndFirstMission(false, "Coil has no marked target after one second");
                    WyrmController.Scripted = new WyrmController.ScriptedControls { Brake = true }; return;
                }
                Vector3 target = TeachingChecklist.GoalWorldPosition;
                // Beyond 18 flat units the wyrm routes to the target. Closer in, it circles with
                // the same 0.48–0.52 speed band as the coil trials.
                if (FlatDistance(_wyrm.HeadPosition, target) > 18f) input = CampaignRouteControls(target);
                else input = new WyrmController.ScriptedControls
                { Rise = true, Steer = -1f, Throttle = _wyrm.Speed01 < 0.48f, Brake = _wyrm.Speed01 > 0.52f };
            }
            else { EndFirstMission(false, "Unrecognized live goal: " + goal); return; }
            WyrmController.Scripted = input;
        }

        bool RunAuthoredL1Route(string goal, out WyrmController.ScriptedControls input)
        {
            input = new WyrmController.ScriptedControls();
            // Returns false once all waypoints are done. It returns true whenever it set the input
            // or ended the mission.
            if (_authoredWaypoint >= _authoredRoute.Length) return false;
            string name = _authoredRoute[_authoredWaypoint];
            Vector2? marker = LevelOverlay.ActiveMarker(name); if (marker == null) { EndFirstMission(false, "Missing authored route marker " + name); return true; }
            // The marker's two components map to world x and z.
            Vector3 target = new Vector3(marker.Value.x, 0f, marker.Value.y);
            if (FlatDistance(_wyrm.HeadPosition, target) < 8f && _wyrm.Depth != DepthState.Airborne)
            { _authoredWaypoint++; LogInfo("L1 authored area reached " + name); return RunAuthoredL1Route(goal, out input); }
            input = MissionApproach(target, 0.45f);
            // Named waypoints override the approach: ridge and arcade-exit always dive, launch
            // dives within 32 units, and landing stops rising and erupts once.
            if (name == "ridge" || name == "arcade-exit") { input.Rise = false; input.Dive = true; }
            if (name == "launch" && FlatDistance(_wyrm.HeadPosition, target) < 32f)
            {
                input.Rise = false;
                input.Dive = true;
            }
            if (name == "landing")
            {
                input.Rise = false;
                if (!_authoredErupted && _wyrm.Depth != DepthState.Airborne)
                { input.Erupt = true; _authoredErupted = true; }
            }
            return true;
        }

        WyrmController.ScriptedControls MissionApproach(Vector3 target, float speed)
        {
            Vector3 direction = target - _wyrm.HeadPosition; direction.y = 0f;
            // This is the signed yaw angle around the up axis from the head's forward direction to
            // the flat direction toward the target.
            float signed = Vector3.SignedAngle(_wyrm.HeadForward, direction, Vector3.up);
            // The speed drops to 0.2 when the target is more than 65° off the heading.
            float desired = Mathf.Abs(signed) > 65f ? 0.2f : speed;
            // Steering is zero inside 4°, otherwise the angle divided by 25 and clamped, so 10°
            // gives 0.4 and 30° gives 1. A 0.02 dead band around the desired speed avoids pressing
            // throttle and brake together; a speed of 0.45 throttles below 0.43 and brakes above
            // 0.47.
            return new WyrmController.ScriptedControls
            {
                Rise = true, Steer = Mathf.Abs(signed) < 4f ? 0f : Mathf.Clamp(signed / 25f, -1f, 1f),
                Throttle = _wyrm.Speed01 < desired - 0.02f,
                Brake = _wyrm.Speed01 > desired + 0.02f,
            };
        }
    }
}
