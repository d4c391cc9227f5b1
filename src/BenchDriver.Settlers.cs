/*
 * Runs a two-phase actor bench. SetupSettlers puts the wyrm on the ash surface and spawns ground
 * crew, a convoy with riders and a hook party around the forward path. It records their start
 * positions and holds the wyrm with a brake. RunSettlers reads _benchTimer on each call: it
 * samples leg angles and sole gaps until 8 seconds, then once builds a SettlerReport, writes it as
 * JSON under Proof and ends the bench if a gate fails, then steers the wyrm at the first ground
 * crew member until a feeding contact or 60 seconds. The class also holds state and report types
 * for other scenarios, plus a reflection helper that rewrites the wyrm controller's private motion
 * state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace Cinder
{
    public sealed partial class BenchDriver : MonoBehaviour
    {
        /// <summary>
        /// Must run before RunSettlers, which reads every array, dictionary and transform captured
        /// here. Spawn order matters for the crew lists below.
        /// </summary>
        void SetupSettlers()
        {
            // Bounds sampling is opt-in from the command line. With the flag set,
            // SampleSettlerBounds runs after each camera finishes rendering.
            _checkSettlerBounds =
                Environment.GetCommandLineArgs().Contains("-cinderSettlerBounds");
            if (_checkSettlerBounds)
                UnityEngine.Rendering.RenderPipelineManager.endCameraRendering +=
                    SampleSettlerBounds;

            // Keeps the head's XZ but snaps Y to the ash surface. Yaw comes from Atan2(x, z), the
            // inverse of the (sin, 0, cos) forward built in Teleport: forward (0,0,1) gives 0
            // degrees and (1,0,0) gives 90.
            Vector3 spawn = _wyrm.HeadPosition;
            spawn.y = _terrain.SampleAshSurface(spawn.x, spawn.z);
            WyrmReflect.Teleport(_wyrm, spawn,
                Mathf.Atan2(_forwardDir.x, _forwardDir.z) * Mathf.Rad2Deg, 0f);
            _wyrm.ForceStage(0);

            _settlerRoot = new GameObject("SettlerBench");
            _settlerRoot.transform.SetParent(_worldRoot, false);
            CrewFigure.SpawnCrew(_settlerRoot.transform, _terrain, AheadXZ(ConvoyLeapAfter), 2);
            // Read before the convoy is spawned, so riders are not in this array. A rider present
            // in both arrays would make the ToDictionary below throw on a duplicate key.
            _settlerGround = _settlerRoot.GetComponentsInChildren<CrewFigure>();
            // Cross(up, forward) is horizontal and perpendicular to the forward direction. With
            // forward (0,0,1) it is (1,0,0), so side is (12,0,0): the convoy goes 12 units to one
            // side and the hook party, which subtracts it, 12 units to the other.
            Vector3 side = Vector3.Cross(Vector3.up, _forwardDir) * 12f;
            Convoy convoy = Convoy.Spawn(_settlerRoot.transform, _terrain,
                AheadXZ(JumpEatAheadDistance) + side, AheadXZ(FlyerAnchorAheadDistance) + side);
            _settlerRiders = convoy.GetComponentsInChildren<CrewFigure>();
            _checkedHookParty = HookParty.Spawn(_settlerRoot.transform, _terrain, _wyrm, AheadXZ(35f) - side);
            // Snapshot indexed like HookParty.Settlers; RunSettlers compares index i against index
            // i, so the order of Settlers has to stay the same between setup and the check.
            _hookStartPositions = _checkedHookParty.Settlers.Select(t => t.position).ToArray();
            // Start positions for every ground crew member and rider, later used for
            // maximumMovement. Hook settlers are tracked separately through _hookStartPositions.
            _settlerStarts = _settlerGround.Concat(_settlerRiders).ToDictionary(c => c, c => c.transform.position);
            // Indexing [0] needs SpawnCrew to have produced at least one figure; an empty array
            // throws here. This also keeps the Max over _settlerStarts in RunSettlers non-empty.
            _targetTransform = _settlerGround[0].transform;
            _targetTransform.name = BenchTargetName;
            SubscribeConsumed();
            // Brake holds the wyrm still while the actors settle. The controls stay like this
            // until RunSettlers replaces them after 8 seconds.
            WyrmController.Scripted = new WyrmController.ScriptedControls { Brake = true };
        }

        void RunSettlers()
        {
            // Samples only in the 1 to 8 second window and at most every 0.12 s. A sample at 1.05
            // pushes the next one to 1.17 or later, whatever the frame rate.
            if (_benchTimer > 1f && _benchTimer < 8f && _benchTimer >= _nextMotionSample)
            {
                // Capture a brief actual stride, then sample the same authored sole
                // vertices used to prove the work pose. Movement passing neither
                // certifies the walk nor replaces the observed human mission gate.
                _nextMotionSample = _benchTimer + .12f;
                // Queried again on each sample so that locomotion components present at that
                // moment are included. Setting MeasureCost is repeated harmlessly, and it feeds
                // the MeasuredFrames and MeasuredTicks totals read at 8 seconds.
                var legsNow = _settlerRoot.GetComponentsInChildren<SettlerLocomotion>();
                foreach (var leg in legsNow)
                    leg.MeasureCost = true;
                // Carried and free actors are kept apart because the gate demands opposite
                // results: free leg angles must exceed 10 at some sample and carried ones must
                // stay below .01.
                foreach (var c in legsNow)
                    if (c.Carried)
                        _carriedExcursion = Mathf.Max(_carriedExcursion, Mathf.Abs(c.LastLegAngle));
                    else
                        _motionExcursion = Mathf.Max(_motionExcursion, Mathf.Abs(c.LastLegAngle));
                foreach (var crew in _settlerGround)
                    foreach (var r in crew.GetComponentsInChildren<SkinnedMeshRenderer>()
                        .Where(r => r.name.StartsWith("WorkSole")))
                    {
                        // A temporary mesh for each sole renderer on each sample. It is destroyed
                        // at the end of the loop so repeated sampling does not pile up meshes;
                        // Object.Destroy takes effect later in the frame, after the vertices were
                        // read.
                        var mesh = new Mesh();
                        r.BakeMesh(mesh, false);
                        foreach (var vertex in mesh.vertices)
                        {
                            var world = r.transform.TransformPoint(vertex);
                            // Gap is vertex height minus ash height at the same XZ, so a negative
                            // value means the sole sinks into the ash. The gate allows down to
                            // -0.02. With no WorkSole vertices the value stays at positive
                            // infinity and passes.
                            _minimumSoleGap = Mathf.Min(_minimumSoleGap,
                                world.y - _terrain.SampleAshSurface(world.x, world.z));
                        }
                        UnityEngine.Object.Destroy(mesh);
                    }
            }
            // One-shot check: _settlerChecked is set further down, so later calls skip straight to
            // the chase.
            if (!_settlerChecked && _benchTimer >= 8f)
            {
                // Private CrewFigure fields read by reflection. If either field is renamed,
                // GetField returns null and the GetValue calls below throw.
                const BindingFlags privateState = BindingFlags.Instance | BindingFlags.NonPublic;
                var machine = typeof(CrewFigure).GetField(
                    "_homeMachine", privateState);
                var localOffset = typeof(CrewFigure).GetField(
                    "_rideLocalOffset", privateState);
                SettlerReport report = new SettlerReport {
                    groundCrew = _settlerGround.Length,
                    riders = _settlerRiders.Length,
                    // HookSettlers is the authored Settler visual root; its
                    // HookParty script intentionally lives on that child.
                    hookSettlers = _settlerRoot.GetComponentInChildren<HookParty>()
                        .transform.childCount,
                    sampledAt = _benchTimer
                };
                foreach (CrewFigure crew in _settlerGround)
                {
                    Vector3 position = crew.transform.position;
                    // Ground error is the absolute height difference from
                    // SurfaceAdhesion.SettledHeight with the .35 argument, taken as the worst
                    // value over all ground crew.
                    report.maximumGroundError = Mathf.Max(report.maximumGroundError, Mathf.Abs(
                        position.y - SurfaceAdhesion.SettledHeight(
                            _terrain, position.x, position.z, .35f)));
                    // Each crew member must have exactly one collider in its hierarchy. This
                    // failure returns before any report file is written.
                    if (crew.GetComponentsInChildren<Collider>().Length != 1)
                    {
                        Finish(false, "crew collider count changed");
                        return;
                    }
                }
                foreach (CrewFigure rider in _settlerRiders)
                {
                    // A rider's expected position is its anchor machine's TransformPoint of the
                    // stored local offset. Rider error is the largest distance between that point
                    // and where the rider actually is.
                    var anchor = (Edible)machine.GetValue(rider);
                    var offset = (Vector3)localOffset.GetValue(rider);
                    report.maximumRiderError = Mathf.Max(report.maximumRiderError,
                        Vector3.Distance(rider.transform.position,
                            anchor.transform.TransformPoint(offset)));
                }
                var legs = _settlerRoot.GetComponentsInChildren<SettlerLocomotion>();
                report.measuredMotionFrames = legs.Sum(m => m.MeasuredFrames);
                // Max on an empty sequence throws, so no locomotion components gives 0 here; the
                // mean below likewise falls back to 0 when no frames were measured.
                report.solePointsPerActor = legs.Length > 0 ? legs.Max(m => m.SolePointCount) : 0;
                // Stopwatch ticks become milliseconds through Stopwatch.Frequency. For example,
                // 2,000,000 ticks at a frequency of 10,000,000 is 200 ms, and over 400 measured
                // frames that is 0.5 ms per actor frame.
                report.meanMotionMillisecondsPerActor = report.measuredMotionFrames > 0
                    ? legs.Sum(m => (double)m.MeasuredTicks) * 1000.0
                        / Stopwatch.Frequency / report.measuredMotionFrames
                    : 0;
                report.maximumMovement = _settlerStarts.Max(
                    pair => (pair.Key.transform.position - pair.Value).magnitude);
                // Each published actor is expected to carry one transform with this exact name.
                // With 2 ground crew, 3 riders and 4 hook settlers, publishedVisuals needs exactly
                // 9 matches.
                report.authoredModels = _settlerRoot.GetComponentsInChildren<Transform>()
                    .Count(t => t.name == "AuthoredRuntimeAssetInstance");
                report.publishedVisuals = report.authoredModels
                    == report.groundCrew + report.riders + report.hookSettlers;
                Vector3 hookCentroid = Vector3.zero;
                // A single pass builds the hook centroid and the worst horizontal drift. Y is
                // zeroed so that height changes from terrain following do not count as
                // displacement.
                for (int i = 0; i < _hookStartPositions.Length; i++)
                {
                    Vector3 settler = _checkedHookParty.Settlers[i].position;
                    hookCentroid += settler;
                    Vector3 drift = settler - _hookStartPositions[i];
                    drift.y = 0f;
                    report.maximumHookDisplacement = Mathf.Max(
                        report.maximumHookDisplacement, drift.magnitude);
                }
                // The centroid is the plain average of the current settler positions, including
                // their height.
                hookCentroid /= _hookStartPositions.Length;
                // Contact error is how far the hook party's own transform sits from the centroid
                // of its settlers; the gate needs it under .002.
                report.hookContactError = Vector3.Distance(
                    _checkedHookParty.transform.position, hookCentroid);
                // The allowed hook drift grows by 2.2 for each second of bench time. At the 8
                // second check it is 17.6 plus 3.2 times ApproachSettled.
                report.hookDisplacementLimit =
                    2.2f * (_benchTimer + ApproachSettled) + ApproachSettled;
                report.motionExcursion = _motionExcursion;
                report.carriedExcursion = _carriedExcursion;
                report.minimumSoleGap = _minimumSoleGap;
                // Creates the output folder before any write below; this does nothing if the
                // folder already exists.
                Directory.CreateDirectory("Proof");
                // WriteSettlerBounds comes first in the && chain, so it always runs before any
                // later condition can short-circuit; its result is also part of the verdict.
                report.passed =
                    WriteSettlerBounds()
                    && report.maximumHookDisplacement
                        <= report.hookDisplacementLimit
                    && report.hookContactError < .002f
                    && _motionExcursion > 10f && _carriedExcursion < .01f
                    && _minimumSoleGap >= -.02f
                    && report.publishedVisuals
                    && report.maximumGroundError < .02f && report.maximumRiderError < .02f
                    && report.maximumMovement > 1f;
                // Written whether the gates passed or failed, so a failed run still leaves its
                // numbers on disk.
                File.WriteAllText("Proof/bench-settler-actors.json",
                    JsonUtility.ToJson(report, true));
                _settlerChecked = true;
                if (!report.passed)
                {
                    Finish(false, "live actor placement/visual gate failed; see actors report");
                    return;
                }
                // R format keeps round-trip precision, so the logged errors match the exact float
                // values.
                LogInfo($"actors={report.authoredModels}, " +
                    $"groundError={report.maximumGroundError:R}, " +
                    $"riderError={report.maximumRiderError:R}, " +
                    $"moved={report.maximumMovement:R}");
            }
            // Until 8 seconds nothing else happens and the brake set up earlier stays active.
            if (_benchTimer < 8f) return;
            // Contact flags are set outside this method. A contact passes only when it was
            // swallowed; a smash fails the run.
            if (_contactReceived)
            {
                Finish(_contactSwallowed,
                    "authored crew contact: " +
                    (_contactSwallowed ? "swallowed" : "unexpected smash"));
                return;
            }
            // Unity's == null is also true for a destroyed object, so this catches the target
            // being removed without a feeding event.
            if (_targetTransform == null)
            {
                Finish(false, "crew target disappeared without feeding event");
                return;
            }
            // Rebuilt on every call so the steer sign follows the current head pose. Rise stays on
            // until the depth state reaches Surface.
            WyrmController.Scripted = new WyrmController.ScriptedControls
            {
                Rise = _wyrm.Depth != DepthState.Surface,
                Throttle = true,
                Steer = SteerSignTowards(_wyrm.HeadPosition,
                    _wyrm.HeadForward, _targetTransform.position)
            };
            // Sixty seconds of total bench time, counted from the same timer as the 8 second
            // check, so the chase gets about 52 seconds.
            if (_benchTimer > 60f) Finish(false, "authored crew chase timed out");
        }
        readonly List<Vector3> _campaignPath = new();
        float _pinnedSince = -1f;
        float _reverseUntil = -1f;
        float _convoyHuntEnded = -1f;
        string[] CoilTrials = { "hatchling-full-throttle", "hatchling-moderate", "adult-moderate" };
        float _rivalWatchStarted = -1f;
        float _missionChoiceReadyAt = -1f;
        float _missionTransitionAt = -1f;
        readonly string[] _authoredRoute = {
            "trail-1", "trail-2", "trail-3", "trail-4", "trail-5", "ridge-entry",
            "ridge", "arcade-exit", "vent-entry", "launch", "landing", "garden"
        };
        string _l3InteractionKind = "cutter";
        readonly List<float> _l3FrameTimes = new();
        readonly List<float> _l3ActionFrames = new();
        float _l3ContactAt = -1f;
        int _nestLastCount = -1;
        int _nestJourney = -1;
        float _nestDetourSide = 1f;
        readonly HashSet<GlassBed> _secondCompleted = new();
        readonly Dictionary<GlassBed, int> _secondDetonations = new();
        float _resourceCameraExitStart = -1f;
        float _biteAt = -1f;
        float _combatMinClearancePlayer = float.PositiveInfinity;
        float _combatMinClearanceRival = float.PositiveInfinity;
        float _turnsMinClearance = float.PositiveInfinity;
        string _turnsWorst = "";
        float _previousJumpClearance = float.PositiveInfinity;
        /// <summary>
        /// Drives both the wyrm's yaw and the side offsets in SetupSettlers; the default (0,0,1)
        /// means yaw 0 and side offsets along +X or -X.
        /// </summary>
        Vector3 _forwardDir = Vector3.forward;

        static readonly Vector3 ColonnadeSpot = new Vector3(-53.2f, 58f, 79.4f);
        static readonly Vector3 StuckSpot = new Vector3(-75.25f, 0f, -83.45f);

        /// <summary>
        /// Like the other nested report classes, this holds public fields on a Serializable class,
        /// which is what JsonUtility writes; lists of such classes are written as nested arrays.
        /// </summary>
        [Serializable] class CoilSample
        {
            public string trial;
            public string depth; public string hint; public int detonations;
            public float pressure; public float shallowAvoidance; public bool cooling;
            public float time; public float speed; public float turn;
            public float requiredTurn; public float range; public float bloom; public float work;
            public bool depthEligible; public bool speedEligible; public bool turnEligible;
            public bool tracked; public bool coiling; public bool crawling;
        }

        [Serializable] class BedProbe
        {
            public Vector3 position;
            public float minimumAvoidanceHaloDepth;
            public float centerAshDepth; public float minimumAshDepth;
            public float maximumSurface; public float maximumAnchorDistance;
            public float maximumElevation; public float swimFraction;
        }

        [Serializable] class CoilTerminal
        {
            public string trial; public float time; public float bloom; public float pressure;
            public float work; public int detonations; public bool passed;
        }

        [Serializable] class CoilProbeReport
        {
            public Vector3 bedPosition; public int scenario; public int fullBloomTrials;
            public bool pressureFixture;
            public bool l2ChecklistComplete; public bool evolutionChoiceVisible;
            public bool controllerFrozen;
            public bool allBeds; public bool lessonFixture;
            public bool lessonWorkComplete; public bool arrivalStarted;
            /// <summary>
            /// Field initializers like this give every serialized report its scope text unless code
            /// overwrites it.
            /// </summary>
            public string scope = "Three controller-input diagnostic trials at an authored L1 bed. Initial teleports and adult stage fixture are explicit. Does not complete or bypass the teaching checklist, prove ordinary-player usability, or measure all beds/seeds.";
            public List<CoilTerminal> terminals = new();
            public List<CoilSample> samples = new();
            public List<BedProbe> beds = new();
        }

        [Serializable] class FirstMissionSample
        {
            public float time; public float progress; public float speed; public float depth;
            public Vector3 position; public string goal; public bool crawling;
        }

        [Serializable] class FirstMissionReport
        {
            public bool passed; public bool arrivalStarted; public bool checklistComplete;
            public bool arrivalRemoved; public bool evolutionChoiceActive;
            public bool controllerFrozen;
            public bool filmPlayed; public float arrivalStartedAt; public float arrivalElapsed;
            public bool transitionRequested; public bool newWorld;
            public bool levelSelectionActive; public bool diskValid;
            public bool reloadValid;
            public int savedScenario; public int savedUnlock;
            public int savedTraitCount; public string savedTrait;
            public string reason;
            public string scope = "Assisted L1 route from original hatch using only scripted controller inputs. No teleports, goal/progress writes, stage changes or additional prey. Excludes startup menus, keyboard delivery and human usability.";
            public List<string> goals = new();
            public List<FirstMissionSample> samples = new();
        }

        [Serializable] sealed class LevelThreeReport
        {
            public string interactionTarget;
            public bool targetConsumed; public bool passed;
            public bool fullRoster;
            public bool supportedCutter; public bool supportedUtilities;
            public bool cutterContact; public bool swallowed;
            public int groundHardware; public int crossFamilyOverlaps;
            public int initialUtilityMachineOverlaps;
            public int recentGroundPatches; public int groundCheckedVertices;
            public int fieldEquipment;
            public int haulers; public int drills; public int capsules;
            public bool allCandidateSupports;
            public float groundQueryError;
            public int crawlers; public int shelters; public int utilitySkids;
            public int optionalUtilities; public int initialUtilitySkids;
            public int initialRoster;
            public int remainingRoster;
            public int wyrmStage;
            public bool utilityContact; public bool utilityRosterUnchanged;
            public float sizeMultiplier; public float cutterSourceScale;
            public float frameMedianMs; public float frame95Ms;
            public float actionMedianMs; public float actionMaxMs;
            public float actionMaxAtSeconds;
            public float breachFrameMs; public float contactFrameMs;
            public int breaches;
            public Vector3 cutterPosition;
            public Vector3 utilityPosition;
            public string gpu;
            public string scope = "Actual L3 candidate population, candidate support queries, recent ground render/query agreement and the named interaction target. Teleported approach using the existing controller and FollowCamera; not an original-hatch mission route. Frame times include batch pacing and periodic captures, not a population performance certification. Other targets and full mission routing are not inferred from this contact.";
        }

        [Serializable] class SecondMissionSample
        {
            public float time; public float progress; public float life; public float speed;
            public float targetDistance; public float bloom; public float pressure;
            public float carried; public float bodyScale; public int completed; public string resource;
            public Vector3 position; public Vector3 target; public string goal;
            public bool crawling; public bool cooling;
        }

        [Serializable] class ResourceCameraSample
        {
            public float time;
            public float weight;
            public float clearance;
            public float required;
            public Vector3 position;
            public Quaternion rotation;
            public bool inside;
            public bool unresolved;
        }

        [Serializable] class SecondMissionReport
        {
            public bool passed; public bool crossingComplete;
            public bool checklistComplete;
            public bool evolutionChoiceActive;
            public bool controllerFrozen;
            public string reason; public int completedBeds; public int detonations;
            public float crossingAt; public string overlayHash;
            public int authoredSourcesVerified; public int authoredRoutePoints;
            public int landscapeHabitatsVerified;
            public bool restSeen;
            public bool waterHeldAtEdge;
            public float restMaxCameraStep;
            public float growthHeldMaxSpeed;
            public bool growthReverseSeen, growthReleaseSeen;
            public float cameraExitSeconds;
            public float cameraFinalWeight;
            public int cameraClearanceFailures;
            public string scope = "Original-spawn L2 controller route through Crossing and three beds. Isolated synthetic L2 save; no teleports, forced growth, goal/bloom writes or additional food. Excludes startup menus, physical input and human usability.";
            public List<string> habitatFootprints = new();
            /// <summary>
            /// Starts at float.MaxValue so that the first height compared against it is lower and
            /// replaces it.
            /// </summary>
            public float restMinCameraHeight = float.MaxValue;
            public List<ResourceCameraSample> cameraSamples = new();
            public List<int> heldGrowthCycles = new();
            public List<string> growthControls = new();
            public List<SecondMissionSample> samples = new();
        }

        /// <summary>
        /// Caches FieldInfo handles for private WyrmController fields once, when the static class
        /// is first used. A renamed field leaves its handle null, so the first SetValue on it
        /// throws.
        /// </summary>
        static class WyrmReflect
        {
            const BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic;
            static readonly System.Reflection.FieldInfo Position = typeof(WyrmController).GetField("_position", Flags);
            static readonly System.Reflection.FieldInfo Forward = typeof(WyrmController).GetField("_forward", Flags);
            static readonly System.Reflection.FieldInfo Yaw = typeof(WyrmController).GetField("_yaw", Flags);
            static readonly System.Reflection.FieldInfo CurrentDepth = typeof(WyrmController).GetField("_currentDepthBelowSurface", Flags);
            static readonly System.Reflection.FieldInfo TargetDepth = typeof(WyrmController).GetField("_targetDepthBelowSurface", Flags);
            static readonly System.Reflection.FieldInfo CurrentSpeed = typeof(WyrmController).GetField("_currentSpeed", Flags);
            static readonly System.Reflection.FieldInfo Throttle01 = typeof(WyrmController).GetField("_throttle01", Flags);
            static readonly System.Reflection.FieldInfo Airborne = typeof(WyrmController).GetField("_airborne", Flags);
            static readonly System.Reflection.FieldInfo Velocity = typeof(WyrmController).GetField("_velocity", Flags);
            static readonly System.Reflection.FieldInfo DepthStateField = typeof(WyrmController).GetField("_depthState", Flags);

            /// <summary>
            /// Overwrites position, heading, depth and motion state together. Current and target
            /// depth get the same value, and speed, throttle and velocity are zeroed, so the wyrm
            /// starts the next frame at rest. The transform is moved as well so it matches the
            /// private state right away.
            /// </summary>
            public static void Teleport(WyrmController wyrm, Vector3 position, float yawDeg, float depthBelowSurface)
            {
                float yawRad = yawDeg * Mathf.Deg2Rad;
                // Yaw is measured from +Z toward +X: 0 degrees gives (0,0,1) and 90 gives (1,0,0),
                // matching the Atan2(x, z) used in SetupSettlers.
                Vector3 fwd = new Vector3(Mathf.Sin(yawRad), 0f, Mathf.Cos(yawRad));
                Position.SetValue(wyrm, position);
                Forward.SetValue(wyrm, fwd);
                Yaw.SetValue(wyrm, yawDeg);
                CurrentDepth.SetValue(wyrm, depthBelowSurface);
                TargetDepth.SetValue(wyrm, depthBelowSurface);
                CurrentSpeed.SetValue(wyrm, 0f);
                Throttle01.SetValue(wyrm, 0f);
                Airborne.SetValue(wyrm, false);
                Velocity.SetValue(wyrm, Vector3.zero);
                DepthStateField.SetValue(wyrm, DepthState.Deep);
                wyrm.transform.SetPositionAndRotation(position, Quaternion.LookRotation(fwd, Vector3.up));
            }

            /// <summary>
            /// Changes only the flight state and velocity; position and heading keep whatever
            /// values they had.
            /// </summary>
            public static void Launch(WyrmController wyrm, Vector3 velocity)
            {
                Airborne.SetValue(wyrm, true);
                Velocity.SetValue(wyrm, velocity);
                DepthStateField.SetValue(wyrm, DepthState.Airborne);
            }
        }
        static readonly string[] HeadSheetAngles = { "front", "threequarter", "side" };
        static readonly string[] HeadSheetPoses = { "closed", "half", "open" };
        static readonly string[] AudioBanksToReport = {
            "wyrm/growl", "wyrm/roar", "wyrm/idle", "wyrm/cough", "wyrm/snarl",
            "wyrm/breath_slow", "wyrm/breath_pant", "machine/walker_loop",
            "machine/flyer_loop", "ambient/wind", "ambient/deep", "ambient/lava",
            "ambient/vents", "ambient/glass", "ambient/settlement",
            "ambient/rift", "ambient/barrier", "ambient/water", "ambient/spring",
            "ambient/village", "ambient/wreck", "world/far_rumble",
            "world/rockfall", "world/ash_slide", "world/gust_whistle",
            "world/metal_groan"
        };

        int _lastTransitPhase = -1;
        int _growthStage = -1;
        int _audioSwapBed = -1;
        float _approachContactTime = -1f;
        float _campaignContactAt = -1f;
        float _campaignTransitionStarted = -1f;
        float _campaignVictoryAt = -1f;
        float _campaignExitStarted = -1f;
        /// <summary>
        /// A single instance that is filled in place; readonly prevents replacing it, not changing
        /// its fields.
        /// </summary>
        readonly SettlerBoundsReport _settlerBounds = new();
        /// <summary>
        /// A set, so a renderer name is recorded only once however many samples catch it.
        /// </summary>
        readonly HashSet<string> _escapedSettlerRenderers = new();
        float _nextBoundsSample = 1f;
        /// <summary>
        /// Positive infinity as the start value means the first sole sample in RunSettlers always
        /// replaces it.
        /// </summary>
        float _minimumSoleGap = float.PositiveInfinity;

        /// <summary>
        /// Bounds report kept in _settlerBounds; samplingPhase and scope are fixed text written
        /// with the numbers.
        /// </summary>
        [Serializable]
        sealed class SettlerBoundsReport
        {
            public int poseSamples;
            public int rendererSamples;
            public int vertexSamples;
            public float maximumEscape;
            public float maximumEscapeForInViewVertices;
            public bool worstRendererVisible;
            public string worstRootBone;
            public string worstActor;
            public Vector3 worstRendererPosition;
            public Vector3 worstLocalBoundsCenter;
            public Vector3 worstLocalBoundsSize;
            public Vector3 worstManualVertex;
            public float worstManualBakeDifference;
            public float worstManualEscape;
            public int worstMeshVertexCount;
            public int worstBakedVertexCount;
            public string worstRenderer;
            public Vector3 worstWorldVertex;
            public Vector3 worstBoundsCenter;
            public Vector3 worstBoundsSize;
            public Vector3 worstRootPosition;
            public string[] escapedRenderers;
            public bool passed;
            public string samplingPhase = "After main-camera rendering";
            public string scope = "Sampled live deformed vertices against renderer world AABBs, with 2 mm allowance. Does not establish all-pose containment or visible frustum-edge behavior. BakeMesh is diagnostic CPU work, not a runtime solution.";
        }

        /// <summary>
        /// Filled once in RunSettlers at the 8 second check and written to
        /// Proof/bench-settler-actors.json. passed combines WriteSettlerBounds with the placement,
        /// motion, hook and visual-count gates.
        /// </summary>
        [Serializable]
        class SettlerReport
        {
            public int groundCrew;
            public int riders;
            public int hookSettlers;
            public int authoredModels;
            public int solePointsPerActor;
            public int measuredMotionFrames;
            public double meanMotionMillisecondsPerActor;
            public float maximumGroundError;
            public float maximumRiderError;
            public float maximumMovement;
            public float sampledAt;
            public bool publishedVisuals;
            public bool passed;
            public float motionExcursion;
            public float carriedExcursion;
            public float minimumSoleGap;
            public float maximumHookDisplacement;
            public float hookDisplacementLimit;
            public float hookContactError;
            public string scope = "Scripted spawns on actual generated terrain; grounding/attachment and movement sample. Population performance, organic animation and natural mission completion unqualified.";
        }
    }
}
