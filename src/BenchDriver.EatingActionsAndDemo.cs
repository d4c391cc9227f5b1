/*
 * Runs scripted wyrm benches one tick at a time: Setup methods place a target or record baseline
 * counters, and Run methods read shared fields such as _contactReceived, _benchTimer and the
 * BreachSeq/ReentrySeq baselines before ending the bench through Finish with a pass flag and a
 * reason. The hop bench steers at the target and erupts once the mouth sphere's measured clearance
 * closes inside a gap scaled by closing speed. The dive benches alternate timed dives with a
 * single eruption, restart on each ReentrySeq change and log the closest approach of each arc,
 * while the actions bench walks a timed phase machine. The demo bench adopts or starts a
 * DemoDirector and runs once-only checks on controls, cameras and CompanyRig counts at fixed bench
 * times. A render callback samples posed skinned-mesh vertices against their renderer bounds, and
 * WriteSettlerBounds unhooks it, judges the samples and writes them to JSON.
 */
using System;
using System.IO;
using System.Linq;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cinder
{
    public sealed partial class BenchDriver : MonoBehaviour
    {
        // ---- HOP PHASE: hops bring the mouth within bite range, then the catch comes normally -
        float MouthClearanceToTarget()
        {
            // Measures from the world centre of the mouth's sphere collider to the nearest solid
            // surface on the target, then subtracts the sphere radius, so the result is the gap
            // between the sphere's skin and the target.
            var mouth = _wyrm.GetComponentInChildren<WyrmMouth>();
            var mouthCollider = mouth != null ? mouth.GetComponent<SphereCollider>() : null;
            if (mouthCollider == null || _targetTransform == null)
            {
                // Infinity makes RunJumpEat's erupt test false and, through its guard, makes the
                // next closing-speed estimate zero.
                return Mathf.Infinity;
            }
            var mouthCenter = mouthCollider.transform.TransformPoint(mouthCollider.center);
            var closest = Mathf.Infinity;
            // Triggers and disabled colliders are skipped, so only colliders that can physically
            // block the mouth are measured.
            foreach (var collider in _targetTransform.GetComponentsInChildren<Collider>())
            {
                if (!collider.enabled || collider.isTrigger)
                {
                    continue;
                }
                // Collider.ClosestPoint returns the query point itself when it lies inside the
                // collider, so an overlap gives 0 here and a final result of minus the radius. If
                // every collider is skipped, closest stays Infinity and so does the result.
                closest = Mathf.Min(closest, Vector3.Distance(mouthCenter, collider.ClosestPoint(mouthCenter)));
            }
            // The radius is scaled by the x component of lossyScale only. Example: radius 0.5 at
            // scale 2, with the nearest surface 3 m from the centre, gives 3 - 1 = 2 m clearance.
            return closest - mouthCollider.radius * mouthCollider.transform.lossyScale.x;
        }

        /// <summary>
        /// One tick of the hop bench: ends on contact or timeout, otherwise writes throttle, erupt,
        /// rise and steer from horizontal distance and mouth clearance.
        /// </summary>
        void RunJumpEat(float dt)
        {
            // Settle until the stone actually stops swinging and bobbing (game start,
            // campaign handoff, or hop relaunch) before aiming or judging water gaps.
            if (Time.time < _jumpReadyAt)
            {
                // Returning here also skips the clearance update below, so _previousJumpClearance
                // still holds its value from before the settle.
                WyrmController.Scripted = new WyrmController.ScriptedControls { Rise = true };
                return;
            }

            // Contact passes only when the target was not swallowed; a swallow ends the bench as a
            // failure naming the target.
            if (_contactReceived)
            {
                Finish(!_contactSwallowed,
                    _contactSwallowed
                        ? $"target '{_contactName}' incorrectly swallowed despite its full machine size"
                        : $"target '{_contactName}' smashed on the hop, as expected");
                return;
            }

            // Timeout in seconds: campaign-clear gets 90 when scenarioIndex is 3 or
            // FirstContactSequence.Authored is set, else 45; l3-hub gets 75; every other bench
            // gets 30.
            var timeout = _benchId == "campaign-clear"
                ? RunPersistence.Data.scenarioIndex == 3 || FirstContactSequence.Authored ? 90f : 45f
                : _benchId == "l3-hub" ? 75f : 30f;
            // Campaign-clear is timed from when its current target started, so time spent on
            // earlier targets does not count against this one.
            var timedTarget = _benchId == "campaign-clear"
                ? _benchTimer - _campaignTargetStarted
                : _benchTimer;
            if (timedTarget > timeout)
            {
                Finish(false,
                    $"timeout after {timeout:0}s with no contact; " +
                    $"remaining {ScenarioDirector.PreyRemaining}");
                return;
            }

            // Without a target, float.MaxValue keeps keepGoing true and the telemetry prints -1
            // instead of the sentinel.
            var distance = _targetTransform != null
                ? FlatDistance(_wyrm.HeadPosition, _targetTransform.position)
                : float.MaxValue;

            var targetEdible = _targetTransform != null ? _targetTransform.GetComponent<Edible>() : null;
            // Grip reach is the growth stage's mouth radius plus the target's Edible radius, or
            // the mouth radius alone when the target has no Edible.
            var mouthGrip = CinderConfig.StageMouthRadius[_wyrm.GrowthStage]
                + (targetEdible != null ? targetEdible.EffectiveRadius : 0f);
            var biteDistance = mouthGrip + ContactTailSeconds;

            // Slow down a little before the bite distance is reached.
            var aimAhead = Mathf.Max(10f, biteDistance + 2f);

            // Erupt once the mouth clearance falls within one metre plus two frames of
            // the clearance's observed closing travel.
            var mouthClearance = MouthClearanceToTarget();
            var frameSpan = dt + Time.fixedDeltaTime; // two-frame guard
            // Closing speed is the drop in clearance per second, clamped at zero while the gap
            // widens. Example: clearance 5 last tick and 4 now with dt 0.02 gives 50 m/s; with
            // fixedDeltaTime 0.02 the frame span is 0.04, so launchGap is 1 + 50 * 0.04 = 3 and a
            // clearance of 4 does not erupt yet.
            var observedClosingSpeed = float.IsInfinity(_previousJumpClearance) || dt <= 0f
                ? 0f
                : Mathf.Max(0f, (_previousJumpClearance - mouthClearance) / dt);
            // Stored every tick after settling; if either side is Infinity the speed comes out 0,
            // through the guard above or through Max clamping negative infinity.
            _previousJumpClearance = mouthClearance;
            var launchGap = 1f + observedClosingSpeed * frameSpan;
            var erupt = mouthClearance <= launchGap;
            // Steering sign towards the target's position, or 0 with no target.
            var steering = _targetTransform != null
                ? SteerSignTowards(
                    _wyrm.HeadPosition,
                    _wyrm.HeadForward,
                    _targetTransform.position)
                : 0f;
            _telemetryTimer += dt;
            // Telemetry every 2 s for campaign-clear and every 0.2 s otherwise; the timer restarts
            // at 0, dropping any overshoot past the interval.
            if (_telemetryTimer >= (_benchId == "campaign-clear" ? 2f : 0.2f))
            {
                _telemetryTimer = 0f;
                LogInfo(
                    $"t={_benchTimer:0.0}s dist={(distance == float.MaxValue ? -1f : distance):0.0} " +
                    $"steer={steering:0} depth={_wyrm.Depth} surge={_wyrm.Surging} " +
                    $"erupt={erupt} hullGap={mouthClearance:0.00} " +
                    $"launchGap={launchGap:0.00} slowAt={aimAhead:0.0} head={_wyrm.HeadPosition} " +
                    $"targetAlive={_targetTransform != null} " +
                    $"target={(_targetTransform != null ? _targetTransform.position.ToString() : "none")} " +
                    $"crawl={_wyrm.Crawling} avoidance={_wyrm.ShallowAvoidance01:0.00} " +
                    $"life={_wyrm.LifeRemaining01:0.000}");
            }
            var airborne = _wyrm.Depth == DepthState.Airborne;
            // Comparing with last tick's state logs each takeoff and each landing once, on the
            // tick the depth state changes.
            if (airborne && !_wasAirborne)
            {
                LogInfo($"hop TAKEOFF at dist={distance:0.0}");
            }
            else if (!airborne && _wasAirborne)
            {
                LogInfo($"hop LANDED at dist={distance:0.0}");
            }
            _wasAirborne = airborne;
            // Rise is requested whenever the wyrm is below the surface, that is, neither at
            // Surface nor Airborne.
            var climbIn = _wyrm.Depth != DepthState.Surface && _wyrm.Depth != DepthState.Airborne;
            // Throttle stays on only while the horizontal distance exceeds max(14, aimAhead + 4).
            // Example: bite distance 3 gives aimAhead 10 and a 14 m cutoff; bite distance 12 gives
            // aimAhead 14 and an 18 m cutoff.
            var keepGoing = distance > Mathf.Max(14f, aimAhead + 4f);

            WyrmController.Scripted = new WyrmController.ScriptedControls
            {
                Throttle = keepGoing,
                Erupt = erupt,
                Rise = climbIn,
                Steer = steering
            };

        }

        /// <summary>
        /// Distance in the XZ plane only, so a wyrm deep below the target still reads as close.
        /// </summary>
        static float FlatDistance(Vector3 a, Vector3 b)
        {
            var dx = a.x - b.x;
            var dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        // ---- PURSUIT / DIAGNOSTICS: closest-approach telemetry across each arc ----
        void ResetArcDiagnostics()
        {
            // float.MaxValue marks an arc with no airborne sample yet; LogArcDiagnostics prints
            // nothing until a sample replaces it.
            _arcMinDist = float.MaxValue;
            _arcMinDistVSpeed = 0f;
            _arcMinDistJaw = 0f;
            _arcMinDistOpen = false;
        }

        // Once per tick while pursuing: latch the depth a surge STARTED at (so the
        // per-arc summary can say how deep the dive actually reached), log each new
        // launch as it is noticed, and track closest approach while airborne so the
        // summary can tell a clean trajectory miss from an edge skim.
        void TickArcDiagnostics()
        {
            var surging = _wyrm.Surging;
            // The depth is latched on the rising edge of Surging, so the value logged at launch is
            // where this surge began, not where the wyrm is now.
            if (surging && !_pursuitWasSurging)
            {
                _pursuitSurgeDepth = _wyrm.DepthMeters;
            }
            _pursuitWasSurging = surging;

            // A changed BreachSeq is treated as a new launch: the arc number advances and the
            // closest-approach record is cleared before this arc's airborne samples arrive.
            if (_wyrm.BreachSeq != _pursuitLastBreachSeq)
            {
                _pursuitLastBreachSeq = _wyrm.BreachSeq;
                _pursuitArc++;
                ResetArcDiagnostics();
                // Full 3D head-to-target distance, or -1 with no target.
                var headToTarget = _targetTransform != null
                    ? Vector3.Distance(_wyrm.HeadPosition, _targetTransform.position)
                    : -1f;
                LogInfo(
                    $"arc {_pursuitArc} launched: head-target dist={headToTarget:0.0} " +
                    $"surge-start depth={_pursuitSurgeDepth:0.0} " +
                    $"launch vspeed={_wyrm.VerticalSpeed:0.0} speed01={_wyrm.Speed01:0.00}");
            }

            // Only airborne ticks feed the record, so passes under the surface never count as near
            // misses.
            if (_wyrm.Depth == DepthState.Airborne && _targetTransform != null)
            {
                // Uses the mouth object found at setup; if none was found, the head position
                // stands in.
                var sphere = _pursuitMouth != null
                    ? Vector3.Distance(_pursuitMouth.transform.position, _targetTransform.position)
                    : Vector3.Distance(_wyrm.HeadPosition, _targetTransform.position);
                // Vertical speed, jaw opening and the mouth-open flag are captured on the same
                // tick as the new minimum, so the summary describes the instant of closest
                // approach.
                if (sphere < _arcMinDist)
                {
                    _arcMinDist = sphere;
                    _arcMinDistVSpeed = _wyrm.VerticalSpeed;
                    _arcMinDistJaw = _wyrm.JawOpen01;
                    _arcMinDistOpen = _pursuitMouth != null && _pursuitMouth.Open;
                }
            }
        }

        void LogArcDiagnostics()
        {
            if (_arcMinDist == float.MaxValue)
            {
                return;
            }
            LogInfo(
                $"arc {_pursuitArc} closest mouth-target={_arcMinDist:0.00}m at " +
                $"vspeed={_arcMinDistVSpeed:0.0} jaw={_arcMinDistJaw:0.00} mouthOpen={_arcMinDistOpen}");
        }

        // ---- DIVE-ERUPT-EAT / FLYER CATCH: dive, erupt at the target, judge the contact ----
        void SetupDiveEruptEat()
        {
            // A crawler rig is requested 45 m ahead; null means no usable site was found there.
            var rig = CompanyRig.Spawn(_worldRoot, _terrain, AheadXZ(45f), MachineType.Crawler, 0f);
            if (rig == null)
            {
                // Logs a 5 by 5 grid of terrain descriptions at offsets -24 to 24 in steps of 12
                // around the point JumpEatAheadDistance ahead, 25 lines in all, before failing.
                for (var offsetZ = -24; offsetZ <= 24; offsetZ += 12)
                {
                    for (var offsetX = -24; offsetX <= 24; offsetX += 12)
                    {
                        Debug.Log("[CarapaceSites] " + CarapaceTerrain.Describe(
                            _terrain,
                            AheadXZ(JumpEatAheadDistance) + new Vector3(offsetX, 0f, offsetZ),
                            1.4797508f));
                    }
                }
                Finish(false, "no cleared full-footprint crawler site near requested encounter");
                return;
            }
            // When VerifyCrawlerGround returns false, setup stops before the target, sequence
            // baselines and Consumed subscription are set.
            if (!VerifyCrawlerGround(rig))
            {
                return;
            }
            rig.gameObject.name = BenchTargetName;
            _targetTransform = rig.transform;
            // Current ReentrySeq and BreachSeq are recorded so only later reentries and launches
            // drive the dive cycle and the arc log.
            _lastReentrySeq = _wyrm.ReentrySeq;
            _divePhase = DivePhase.Diving;
            _diveCycleTimer = 0f;
            // The mouth is looked up once here; TickArcDiagnostics falls back to the head position
            // if none exists.
            _pursuitMouth = FindAnyObjectByType<WyrmMouth>();
            _pursuitLastBreachSeq = _wyrm.BreachSeq;
            ResetArcDiagnostics();
            // Subscribed last, after the target and dive state are ready.
            SubscribeConsumed();
        }

        void RunDiveEruptEat(float dt)
        {
            // Two-second dives with a 40 s limit on the whole bench.
            RunDiveEruptPursuit(dt, 2f, 40f,
                "full-size machine smashed on the airborne strike, as expected",
                "incorrectly swallowed on the airborne strike");
        }

        void SetupFlyerCatch()
        {
            var anchor = AheadXZ(FlyerAnchorAheadDistance);
            // Only X and Z of the anchor are passed to the flyer spawn.
            var anchorXZ = new Vector2(anchor.x, anchor.z);
            var flyer = PatrolFlyer.Spawn(_worldRoot, _terrain, anchorXZ, 18f);
            flyer.gameObject.name = BenchTargetName;
            _targetTransform = flyer.transform;
            _lastReentrySeq = _wyrm.ReentrySeq;
            _divePhase = DivePhase.Diving;
            _diveCycleTimer = 0f;
            _pursuitMouth = FindAnyObjectByType<WyrmMouth>();
            _pursuitLastBreachSeq = _wyrm.BreachSeq;
            ResetArcDiagnostics();
            SubscribeConsumed();
        }

        void RunFlyerCatch(float dt)
        {
            // Three-second dives with a 45 s limit on the whole bench.
            RunDiveEruptPursuit(dt, 3f, 45f,
                "full-size flyer smashed, as expected",
                "flyer incorrectly swallowed");
        }

        // Dive for diveSeconds, erupt once, then wait for the next reentry before diving again.
        void RunDiveEruptPursuit(float dt, float diveSeconds, float timeoutSeconds, string passDetail, string failureDetail)
        {
            // Contact is checked before the timeout, and the current arc's closest approach is
            // logged before Finish so the final arc is reported.
            if (_contactReceived)
            {
                LogArcDiagnostics();
                Finish(!_contactSwallowed,
                    !_contactSwallowed ? passDetail : $"target '{_contactName}' {failureDetail}");
                return;
            }
            TickArcDiagnostics();
            // _benchTimer counts from bench start, so the limit covers all dive cycles together.
            if (_benchTimer > timeoutSeconds)
            {
                Finish(false, $"timeout after {timeoutSeconds:0}s with no contact");
                return;
            }

            // With no target the aim point is 10 m along the head's forward direction.
            var aimPoint = _targetTransform != null
                ? _targetTransform.position
                : _wyrm.HeadPosition + _wyrm.HeadForward * 10f;
            var steering = SteerSignTowards(_wyrm.HeadPosition, _wyrm.HeadForward, aimPoint);
            var erupt = false;
            // Example: with diveSeconds 2 and dt 0.02 the timer reaches 2 after about 100 ticks,
            // which sets Erupt for that one tick.
            if (_divePhase == DivePhase.Diving)
            {
                _diveCycleTimer += dt;
                if (_diveCycleTimer >= diveSeconds)
                {
                    erupt = true;
                    // Waiting writes Dive false and Erupt false, so only one eruption is requested
                    // per dive cycle.
                    _divePhase = DivePhase.Waiting;
                }
            }
            else if (_wyrm.ReentrySeq != _lastReentrySeq)
            {
                _lastReentrySeq = _wyrm.ReentrySeq;
                LogArcDiagnostics();
                _diveCycleTimer = 0f;
                _divePhase = DivePhase.Diving;
            }

            WyrmController.Scripted = new WyrmController.ScriptedControls
            {
                Throttle = true,
                Steer = steering,
                Dive = _divePhase == DivePhase.Diving,
                Erupt = erupt
            };
        }

        // ---- ACTIONS: hard turns, thrash, charge, erupt, seek a rock, erupt again ----
        // A bounded state machine over time and BreachSeq/ReentrySeq edges.
        void SetupActions()
        {
            // The sequence baselines here are taken again right before each erupt phase, so
            // launches during the turns do not trip the erupt exit tests.
            _actionPhase = ActionPhase.HardLeft;
            _actionPhaseTimer = 0f;
            _actionLastBreachSeq = _wyrm.BreachSeq;
            _actionLastReentrySeq = _wyrm.ReentrySeq;
            LogInfo("choreography start: hard-left");
        }

        /// <summary>
        /// Zeroing the timer makes every phase measure only its own time from the next tick on.
        /// </summary>
        void EnterActionPhase(ActionPhase next, string info)
        {
            _actionPhase = next;
            _actionPhaseTimer = 0f;
            LogInfo(info);
        }

        void RunActions(float dt)
        {
            // Any exception from a phase ends the bench as a failure naming the phase instead of
            // escaping the tick.
            try
            {
                RunActionsInner(dt);
            }
            catch (Exception exception)
            {
                Finish(false, $"exception during choreography phase {_actionPhase}: {exception.Message}");
            }
        }

        void RunActionsInner(float dt)
        {
            // The timer advances before the switch, so a phase's first tick already sees one dt.
            _actionPhaseTimer += dt;
            switch (_actionPhase)
            {
                case ActionPhase.HardLeft:
                    WyrmController.Scripted = new WyrmController.ScriptedControls { Throttle = true, Steer = -1f };
                    if (_actionPhaseTimer >= 3f)
                    {
                        EnterActionPhase(ActionPhase.HardRight, "hard-right");
                    }
                    break;

                case ActionPhase.HardRight:
                    WyrmController.Scripted = new WyrmController.ScriptedControls { Throttle = true, Steer = 1f };
                    if (_actionPhaseTimer >= 3f)
                    {
                        EnterActionPhase(ActionPhase.Thrash, "thrash (2 Hz alternating steer)");
                    }
                    break;

                case ActionPhase.Thrash:
                    // 0.25s per half-period = 2 Hz alternation.
                    float thrashSteer = ((int)(_actionPhaseTimer / 0.25f) % 2 == 0) ? -1f : 1f;
                    WyrmController.Scripted = new WyrmController.ScriptedControls { Throttle = true, Steer = thrashSteer };
                    if (_actionPhaseTimer >= 4f)
                    {
                        EnterActionPhase(ActionPhase.ChargeRun, "charge-run");
                    }
                    break;

                case ActionPhase.ChargeRun:
                    WyrmController.Scripted = new WyrmController.ScriptedControls { Throttle = true, Steer = 0f };
                    if (_actionPhaseTimer >= 3f)
                    {
                        // Rebased at the moment Erupt1 starts so its BreachSeq test and
                        // WaitLanding1's ReentrySeq test react only to this launch and landing.
                        _actionLastBreachSeq = _wyrm.BreachSeq;
                        _actionLastReentrySeq = _wyrm.ReentrySeq;
                        EnterActionPhase(ActionPhase.Erupt1, "erupt");
                    }
                    break;

                case ActionPhase.Erupt1:
                    WyrmController.Scripted = new WyrmController.ScriptedControls { Throttle = true, Steer = 0f, Erupt = true };
                    // Exit on the first frame the launch has registered, not just after
                    // the full phase timer elapses.
                    if (_wyrm.BreachSeq != _actionLastBreachSeq || _actionPhaseTimer >= 1f)
                    {
                        EnterActionPhase(ActionPhase.WaitLanding1, "waiting for landing");
                    }
                    break;

                case ActionPhase.WaitLanding1:
                    WyrmController.Scripted = new WyrmController.ScriptedControls { Throttle = true, Steer = 0f };
                    // A landing ends the wait at once; otherwise it gives up after 5 s.
                    if (_wyrm.ReentrySeq != _actionLastReentrySeq || _actionPhaseTimer >= 5f)
                    {
                        EnterActionPhase(ActionPhase.SeekRock, "seeking nearest rock");
                    }
                    break;

                case ActionPhase.SeekRock:
                    // Nearest sampled point above elevation 0.25 within 200m of the head.
                    _rockFound = TryFindNearestRock(_terrain, _wyrm.HeadPosition, 200f, out _rockTarget);
                    LogInfo(_rockFound
                        ? $"rock found at ({_rockTarget.x:0.#}, {_rockTarget.z:0.#}); approaching"
                        : "no rock found nearby; skipping straight to second erupt");
                    EnterActionPhase(_rockFound ? ActionPhase.ApproachRock : ActionPhase.Erupt2,
                        _rockFound ? "approaching rock" : "second erupt");
                    // Rebased here too, because this path skips ApproachRock and goes straight to
                    // Erupt2.
                    if (!_rockFound)
                    {
                        _actionLastBreachSeq = _wyrm.BreachSeq;
                        _actionLastReentrySeq = _wyrm.ReentrySeq;
                    }
                    break;

                case ActionPhase.ApproachRock:
                    float approachSteer = SteerSignTowards(_wyrm.HeadPosition, _wyrm.HeadForward, _rockTarget);
                    WyrmController.Scripted = new WyrmController.ScriptedControls { Throttle = true, Steer = approachSteer };
                    // Crawling counts as reaching the rock and ends the choreography without the
                    // second erupt.
                    if (_wyrm.Crawling)
                    {
                        LogInfo("reached rock, crawling");
                        EnterActionPhase(ActionPhase.Complete, "choreography complete");
                    }
                    else if (_actionPhaseTimer >= 8f)
                    {
                        LogInfo("rock not reached in time; falling back to second erupt");
                        // Rebased before the fallback so Erupt2 and WaitLanding2 compare against
                        // the state at this point.
                        _actionLastBreachSeq = _wyrm.BreachSeq;
                        _actionLastReentrySeq = _wyrm.ReentrySeq;
                        EnterActionPhase(ActionPhase.Erupt2, "second erupt");
                    }
                    break;

                case ActionPhase.Erupt2:
                    WyrmController.Scripted = new WyrmController.ScriptedControls { Throttle = true, Steer = 0f, Erupt = true };
                    // Same first-frame BreachSeq exit as Erupt1 above.
                    if (_wyrm.BreachSeq != _actionLastBreachSeq || _actionPhaseTimer >= 1f)
                    {
                        EnterActionPhase(ActionPhase.WaitLanding2, "waiting for landing");
                    }
                    break;

                case ActionPhase.WaitLanding2:
                    WyrmController.Scripted = new WyrmController.ScriptedControls { Throttle = true, Steer = 0f };
                    if (_wyrm.ReentrySeq != _actionLastReentrySeq || _actionPhaseTimer >= 5f)
                    {
                        EnterActionPhase(ActionPhase.Complete, "choreography complete");
                    }
                    break;

                case ActionPhase.Complete:
                    // Complete calls Finish on every tick it is reached.
                    Finish(true, "choreography completed without exceptions");
                    break;
            }
        }

        // Deterministic nearest-rock search: rings at 1/10..10/10 of maxRadius (200m in
        // the caller), 16 directions each (every 22.5 degrees). "Rock" is any sampled
        // point whose SampleElevation01 reads above 0.25.
        // Returns false if no rock is found at all.
        static bool TryFindNearestRock(ITerrain terrain, Vector3 fromPos, float maxRadius, out Vector3 rockXZ)
        {
            // Example with maxRadius 200: ring 1 is at 20 m and ring 10 at 200 m, at most 160
            // samples. Direction 0 points along +Z and each step turns 22.5 degrees towards +X.
            // The first hit is returned, so the result is nearest only to the ring spacing, and
            // within a ring the lower direction index wins.
            const long ringSteps = 10;
            const int directions = 16;
            const float degreesPerStep = 360f / directions;
            for (long ring = 1; ring <= ringSteps; ring++)
            {
                float r = maxRadius * ring / (float)ringSteps;
                for (int dir = 0; dir < directions; dir++)
                {
                    float rad = dir * degreesPerStep * Mathf.Deg2Rad;
                    float x = fromPos.x + Mathf.Sin(rad) * r;
                    float z = fromPos.z + Mathf.Cos(rad) * r;
                    if (terrain.SampleElevation01(x, z) > 0.25f)
                    {
                        // Height is set to 0; only X and Z carry the hit.
                        rockXZ = new Vector3(x, 0f, z);
                        return true;
                    }
                }
            }
            rockXZ = Vector3.zero;
            return false;
        }

        // ---- DEMO TRACK: correctness oracle for the Gen 1 cold open ----
        // The director writes WyrmController.Scripted while the track runs; the oracle
        // checks the control handover, the camera handover and the crawler crew spawns.
        void SetupDemoTrack()
        {
            // Resolve the camera the renderer actually draws through: the one on the
            // "MainCamera" tag, not a camera found by name.
            var tagged = GameObject.FindGameObjectWithTag("MainCamera");
            // The tag lookup gives null when nothing is tagged, so a missing camera and a tagged
            // object without a Camera both fail below.
            _demoMainCam = tagged != null ? tagged.GetComponent<Camera>() : null;
            if (_demoMainCam == null)
            {
                Finish(false, "no GameObject tagged MainCamera carries a Camera — cannot verify the camera handover");
                return;
            }

            // Baseline for the crawler-spawn oracle: rigs that already exist before the
            // track starts must not count towards the crew.
            _demoRigBaseline = CountCompanyRigs();
            // A director may already be running; adopt it instead of starting a second one.
            _demoDirector = FindAnyObjectByType<Cinder.Demo.DemoDirector>();
            // An adopted director keeps its own elapsed time, which the early check compares
            // against bench time.
            if (_demoDirector != null)
            {
                LogInfo($"adopting the director CinderGame already started (t={_demoDirector.Elapsed:0.00}s)");
            }
            else
            {
                // Starts the gen1 track with the wyrm, the tagged main camera, terrain and world
                // root.
                _demoDirector = Cinder.Demo.DemoDirector.Begin(
                    Cinder.Demo.DemoTracks.Get("gen1"), _wyrm, _demoMainCam, _terrain, _worldRoot);
            }
            // Also catches Begin returning null when the track or wyrm is missing.
            if (_demoDirector == null)
            {
                Finish(false, "DemoDirector.Begin returned null (no track or no wyrm)");
                return;
            }
            LogInfo(
                $"gen1 track armed; CompanyRig baseline={_demoRigBaseline}, " +
                $"tagged main camera='{_demoMainCam.name}' (enabled={_demoMainCam.enabled})");
        }

        void RunDemoTrack(float dt)
        {
            // A destroyed director compares equal to null under Unity's object rules, which ends
            // the bench here.
            if (_demoDirector == null)
            {
                Finish(false, "director disappeared mid-run");
                return;
            }

            // Log on change so the timeline is shown to advance through the run.
            if (_demoDirector.FiredKeys != _demoLastFiredKeys)
            {
                // FiredKeys is compared with the last logged value, so each change is logged once.
                _demoLastFiredKeys = _demoDirector.FiredKeys;
                LogInfo(
                    $"keyframe {_demoLastFiredKeys} fired at track t={_demoDirector.Elapsed:0.00}s " +
                    $"(spawns ok={_demoDirector.SpawnsOk} failed={_demoDirector.SpawnsFailed})");
            }

            // Early check, once: the drive is actually overlaying control, the director
            // clock actually advanced, and the rendering view landed on the demo camera.
            if (!_demoEarlyAsserted && _benchTimer >= DemoTrackEarlyAssertSeconds)
            {
                // The flag is set before the checks so they run exactly once; each failing check
                // ends the bench through Finish.
                _demoEarlyAsserted = true;
                if (!WyrmController.Scripted.HasValue)
                {
                    Finish(false, "WyrmController.Scripted is null — the director never took the controls");
                    return;
                }
                // The director clock must have passed 3 s by DemoTrackEarlyAssertSeconds of bench
                // time.
                if (_demoDirector.Elapsed <= 3f)
                {
                    Finish(false,
                        $"director clock only reached {_demoDirector.Elapsed:0.00}s after {DemoTrackEarlyAssertSeconds:0.0}s of bench time");
                    return;
                }
                if (_demoDirector.Camera == null || !_demoDirector.Camera.enabled)
                {
                    Finish(false, "demo camera is missing or disabled");
                    return;
                }
                // The handover counts only when the tagged main camera is disabled and the demo
                // camera is enabled.
                if (_demoMainCam.enabled)
                {
                    Finish(false, $"main camera '{_demoMainCam.name}' is still enabled — the demo camera never took the frame");
                    return;
                }
                LogInfo("early checks pass: scripted controls live, director clock running, demo camera has the frame");
            }

            // Mid-track: at least three more CompanyRigs exist than the bench saw before
            // the track started.
            if (!_demoCrewAsserted && _benchTimer >= DemoTrackCrewAssertSeconds)
            {
                // Example: baseline 2 and a count of 4 is only +2, which is below 3 and fails; a
                // count of 5 passes.
                _demoCrewAsserted = true;
                int rigCount = CountCompanyRigs();
                if (rigCount - _demoRigBaseline < 3)
                {
                    Finish(false,
                        $"crawler crew missing: CompanyRig count {_demoRigBaseline} -> {rigCount} " +
                        $"(expected at least +{3})");
                    return;
                }
                LogInfo($"crew on stage: CompanyRig count {_demoRigBaseline} -> {rigCount}");
            }

            // Past the track's own length: the run passes.
            if (_benchTimer >= DemoTrackFinishSeconds)
            {
                Finish(true, $"keys={_demoDirector.FiredKeys} spawns={_demoDirector.SpawnsOk}");
            }
        }

        // Counts the active crawler convoy members (CompanyRig) in the scene.
        static int CountCompanyRigs() => FindObjectsByType<CompanyRig>(FindObjectsInactive.Exclude).Length;

        // Main-camera bounds samples: once per second for the first 8 seconds, every
        // skinned mesh is baked with its current pose and its vertices are converted
        // to world positions and checked against the renderer's bounds.
        void SampleSettlerBounds(ScriptableRenderContext context, Camera renderedCamera)
        {
            // Matches the RenderPipelineManager.endCameraRendering handler shape and runs only for
            // Camera.main, while the check is on, once the next sample time is due and before 8 s
            // of bench time.
            if (renderedCamera != Camera.main || !_checkSettlerBounds
                || _benchTimer < _nextBoundsSample || _benchTimer >= 8f)
            {
                return;
            }
            // The next sample is due one second after this frame, which allows at most eight
            // samples before the 8 s cutoff.
            _nextBoundsSample = _benchTimer + 1f;
            // One Mesh is reused for every renderer's bake and destroyed in finally even if a bake
            // throws.
            var baked = new Mesh();
            try
            {
                foreach (var renderer in _settlerRoot.GetComponentsInChildren<SkinnedMeshRenderer>())
                {
                    // World-space bounds are read before baking, so every vertex of this renderer
                    // is judged against the same box.
                    var reference = renderer.bounds;
                    // useScale false bakes without the renderer's scale, so TransformPoint applies
                    // it once when mapping the local vertices to world space.
                    renderer.BakeMesh(baked, false);
                    var vertices = baked.vertices;
                    _settlerBounds.rendererSamples++;
                    _settlerBounds.vertexSamples += vertices.Length;
                    // Set only when a vertex of this renderer beats the global maximum, so hand
                    // skinning runs only for renderers that raised it.
                    var worstIndex = 0;
                    var worstIndexSet = false;
                    for (var vertexIndex = 0; vertexIndex < vertices.Length; vertexIndex++)
                    {
                        var vertex = renderer.transform.TransformPoint(vertices[vertexIndex]);
                        // Bounds.ClosestPoint returns a contained point unchanged, so escape is 0
                        // inside the box and otherwise the distance outside it.
                        var escape = Vector3.Distance(vertex, reference.ClosestPoint(vertex));
                        // Viewport x and y in 0..1 are on screen and z is the distance in front of
                        // the camera in world units, compared with the clip planes.
                        var viewport = renderedCamera.WorldToViewportPoint(vertex);
                        // Track the global worst escape separately from the in-view-only
                        // maximum, so an off-screen escape cannot hide an on-screen one.
                        if (viewport.z > renderedCamera.nearClipPlane
                            && viewport.z < renderedCamera.farClipPlane
                            && viewport.x >= 0f && viewport.x <= 1f
                            && viewport.y >= 0f && viewport.y <= 1f)
                        {
                            _settlerBounds.maximumEscapeForInViewVertices = Mathf.Max(
                                _settlerBounds.maximumEscapeForInViewVertices, escape);
                        }
                        if (escape > _settlerBounds.maximumEscape)
                        {
                            _settlerBounds.maximumEscape = escape;
                            _settlerBounds.worstRenderer = renderer.name;
                            _settlerBounds.worstRendererVisible = renderer.isVisible;
                            _settlerBounds.worstWorldVertex = vertex;
                            _settlerBounds.worstBoundsCenter = reference.center;
                            _settlerBounds.worstBoundsSize = reference.size;
                            _settlerBounds.worstRootPosition = renderer.rootBone != null
                                ? renderer.rootBone.position : renderer.transform.position;
                            _settlerBounds.worstRendererPosition = renderer.transform.position;
                            _settlerBounds.worstRootBone = renderer.rootBone != null
                                ? renderer.rootBone.name : "null";
                            _settlerBounds.worstActor = renderer.GetComponentInParent<CrewFigure>()?.name
                                ?? renderer.GetComponentInParent<HookParty>()?.name ?? "unknown";
                            _settlerBounds.worstLocalBoundsCenter = renderer.localBounds.center;
                            _settlerBounds.worstLocalBoundsSize = renderer.localBounds.size;
                            _settlerBounds.worstMeshVertexCount = renderer.sharedMesh.vertexCount;
                            _settlerBounds.worstBakedVertexCount = vertices.Length;
                            worstIndex = vertexIndex;
                            worstIndexSet = true;
                        }
                        // The 0.002 m tolerance matches the pass threshold in WriteSettlerBounds;
                        // the renderer name is added for each escaping vertex.
                        if (escape > 0.002f)
                        {
                            _escapedSettlerRenderers.Add(renderer.name);
                        }
                    }

                    // Unity's CPU skinning convention: multiply the vertex by each bind
                    // pose, then the bone's current localToWorld. Only the worst vertex is
                    // skinned by hand, as a cross-check of the baked result.
                    if (worstIndexSet)
                    {
                        // A near-zero difference means the hand-skinned vertex agrees with the
                        // bake; the escape is recomputed from the hand-skinned position against
                        // the same bounds.
                        var manual = ManualSkinVertex(renderer, worstIndex);
                        _settlerBounds.worstManualVertex = manual;
                        _settlerBounds.worstManualBakeDifference =
                            Vector3.Distance(manual, _settlerBounds.worstWorldVertex);
                        _settlerBounds.worstManualEscape =
                            Vector3.Distance(manual, reference.ClosestPoint(manual));
                    }
                }
                // One pose sample is counted per frame that passed the gate, even when no skinned
                // renderers were found.
                _settlerBounds.poseSamples++;
            }
            finally
            {
                Destroy(baked);
            }
        }

        static Vector3 ManualSkinVertex(SkinnedMeshRenderer renderer, int index)
        {
            var mesh = renderer.sharedMesh;
            // Bone weights are stored flat, counts[i] entries per vertex, so the offset of a
            // vertex is the sum of earlier counts. Example: counts 2, 1, 4 and index 2 give source
            // 3 and read weights 3 to 6.
            var counts = mesh.GetBonesPerVertex();
            var weights = mesh.GetAllBoneWeights();
            var source = 0;
            for (var earlier = 0; earlier < index; earlier++)
            {
                source += counts[earlier];
            }
            // Unity's mesh.vertices and bindposes properties return new array copies, so each call
            // copies the whole vertex and bind-pose data.
            var local = mesh.vertices[index];
            var bind = mesh.bindposes;
            var bones = renderer.bones;
            var world = Vector3.zero;
            for (var weight = 0; weight < counts[index]; weight++)
            {
                var influence = weights[source + weight];
                // Each influence contributes its weight times the vertex moved by its bind pose
                // and then by the bone's current world matrix.
                world += influence.weight
                    * bones[influence.boneIndex].localToWorldMatrix.MultiplyPoint3x4(
                        bind[influence.boneIndex].MultiplyPoint3x4(local));
            }
            return world;
        }

        bool WriteSettlerBounds()
        {
            // With the check off this reports success without writing a file.
            if (!_checkSettlerBounds)
            {
                return true;
            }
            // Unhooked first so no sample lands while the results are summarised.
            RenderPipelineManager.endCameraRendering -= SampleSettlerBounds;
            // Names are sorted so the JSON lists them in a stable order.
            _settlerBounds.escapedRenderers = _escapedSettlerRenderers.OrderBy(name => name).ToArray();
            // Passing needs at least three pose samples, at least one renderer sampled, and a
            // worst escape within 0.002 m.
            _settlerBounds.passed = _settlerBounds.poseSamples >= 3
                && _settlerBounds.rendererSamples > 0
                // Not `<`: a vertex exactly on the bound is contained (closed interval).
                && _settlerBounds.maximumEscape <= 0.002f;
            // The path is relative to the process working directory, and File.WriteAllText throws
            // if the Proof folder does not exist.
            File.WriteAllText("Proof/bench-settler-bounds.json", JsonUtility.ToJson(_settlerBounds, true));
            LogInfo($"posed bounds: samples={_settlerBounds.poseSamples}, vertices={_settlerBounds.vertexSamples}, escape={_settlerBounds.maximumEscape:R}, passed={_settlerBounds.passed}");
            // The caller receives the same verdict that was written to the file.
            return _settlerBounds.passed;
        }
    }
}
