/*
 * Drives scripted bench runs by writing WyrmController.Scripted each frame: a steering routine for
 * the nest level, a setup routine for a second mission that reads command-line flags and can stage
 * fixtures, and two probes that test reversing out of a stuck spot and being bitten by a rival.
 * The run methods share _benchTimer, _wyrm and _terrain with the rest of the class. Each one ends
 * the run through Finish or EndSecondMission and returns at once. The probes reset _benchTimer
 * when they place the wyrm, so their phase times count from that moment.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Profiling;
using UnityEngine.Rendering;

namespace Cinder
{
    public sealed partial class BenchDriver : MonoBehaviour
    {
        /// <summary>
        /// Checks run in a fixed order each frame: failure, missing gathering, progress log,
        /// victory, trace, undiscovered approach, route target, stall detour, then final approach.
        /// Earlier branches return before later ones set controls.
        /// </summary>
        void RunNestMission(float dt)
        {
            var nest = NestLevel.Active;
            var gathering = ResourceGathering.Active;
            // The run fails after 900 s of bench time or once life reaches zero. This is tested
            // before anything else, so a dead or timed-out wyrm is never steered.
            if (_benchTimer > 900f || _wyrm.LifeRemaining01 <= 0f)
            {
                Finish(false, "Nest route failed before home completion");
                return;
            }
            // Without an active ResourceGathering the wyrm brakes and waits, because gathering is
            // dereferenced on every later step.
            if (gathering == null)
            {
                WyrmController.Scripted = new WyrmController.ScriptedControls { Brake = true };
                return;
            }
            // _nestLastCount holds the last logged count, so a line is logged only on the frame
            // the completed count changes.
            if (_nestLastCount != gathering.CompletedCount)
            {
                _nestLastCount = gathering.CompletedCount;
                LogInfo("Nest functions " + _nestLastCount + "/3 at " + _benchTimer.ToString("F1") + "s");
            }
            // After victory the wyrm keeps braking every frame. The run ends only once an
            // EvolutionChoiceView object exists and the wyrm component is disabled. With
            // _campaignTransition set, that object is handed to BeginCampaignTransition instead of
            // finishing.
            if (NestLevel.VictoryReached)
            {
                WyrmController.Scripted = new WyrmController.ScriptedControls { Brake = true };
                var choice = GameObject.Find("EvolutionChoiceView");
                if (choice != null && !_wyrm.enabled)
                {
                    if (_campaignTransition)
                        BeginCampaignTransition(choice);
                    else Finish(true, "Nest resources delivered, home settled, evolution visible and controller frozen");
                }
                return;
            }
            var goal = nest.GoalPosition;
            // A trace is written every 10 s of bench time. The null-conditional on _nestPath lets
            // the trace run before any path exists.
            if (_benchTimer >= _nestNextTrace)
            {
                _nestNextTrace = _benchTimer + 10f;
                LogInfo($"nest trace head=({_wyrm.HeadPosition.x:F0},{_wyrm.HeadPosition.z:F0}) depth={_wyrm.Depth} " +
                        $"returning={gathering.Returning} interact={gathering.CanInteract} " +
                        $"target={gathering.TargetName}@({goal.x:F0},{goal.z:F0}) cargo='{gathering.CargoSummary}' " +
                        $"life={_wyrm.LifeRemaining01:F2} waypoint={_nestWaypoint}/{_nestPath?.Length ?? 0}");
            }
            // Until the nest is discovered, the wyrm heads straight for the goal. It passes
            // HeadSheetHalfOpen to MissionApproach beyond 28 m, and 0.18 within 28 m.
            if (!nest.Discovered)
            {
                var ash = MissionApproach(goal, FlatDistance(_wyrm.HeadPosition, goal) > 28f ? HeadSheetHalfOpen : 0.18f);
                WyrmController.Scripted = ash;
                return;
            }
            goal = NestRouteTarget(nest, gathering, goal);
            // The redirect applies only while returning or after all three deliveries, with the
            // waypoints used up. The head must also be past that point's z and more than 16 m to
            // either side of it. Example: with the point at x=100, a head at x=120 (20 > 16) is
            // sent to the point, while x=110 keeps the route goal.
            var largeWorldHome = NestLevel.At(_terrain, NestLevel.HomeXZ + new Vector2(0f, 30f));
            if ((gathering.Returning || gathering.CompletedCount == 3) && _nestWaypoint >= _nestPath.Length
                && _wyrm.HeadPosition.z > largeWorldHome.z && Mathf.Abs(_wyrm.HeadPosition.x - largeWorldHome.x) > 16f)
                goal = largeWorldHome;
            // Every 6 s the head is compared with the previous sample. Less than 6 m of flat
            // movement, with no transfer, fewer than three deliveries and no active detour, counts
            // as a stall. The sample is refreshed whether or not a detour starts.
            if (_benchTimer >= _nestStallCheck)
            {
                if (!gathering.Transferring && gathering.CompletedCount < 3 && FlatDistance(_wyrm.HeadPosition, _nestStallPos) < 6f
                    && _benchTimer >= _nestDetourUntil)
                {
                    // The cross product gives a horizontal perpendicular to the heading. Its sign
                    // comes from _nestDetourSide, which flips on each stall so successive detours
                    // alternate sides. The detour point lies JumpEatAheadDistance behind the head
                    // and 45 m to that side, and it is held for 5 s.
                    var left = Vector3.Cross(Vector3.up, _wyrm.HeadForward).normalized * _nestDetourSide;
                    _nestDetourSide = -_nestDetourSide;
                    _nestDetour = _wyrm.HeadPosition - _wyrm.HeadForward * JumpEatAheadDistance + left * 45f;
                    _nestDetourUntil = _benchTimer + 5f;
                    LogInfo($"nest stall at ({_wyrm.HeadPosition.x:F0},{_wyrm.HeadPosition.z:F0}); detouring");
                }
                _nestStallPos = _wyrm.HeadPosition;
                _nestStallCheck = _benchTimer + 6f;
            }
            // While a detour is active, all goal logic below is skipped.
            if (_benchTimer < _nestDetourUntil)
            {
                WyrmController.Scripted = MissionApproach(_nestDetour, 0.5f);
                return;
            }
            float distance = FlatDistance(_wyrm.HeadPosition, goal);
            // The MissionApproach argument is chosen in this order: 0.12 while gathering, 0.65
            // beyond 30 m, 0.04 after all three deliveries, 0.18 while returning, else 0.35.
            // Example: at 40 m after three deliveries the distance test wins, giving 0.65.
            var controls = MissionApproach(goal, gathering.GatheringNow ? 0.12f : distance > 30f ? 0.65f : gathering.CompletedCount == 3 ? 0.04f : gathering.Returning ? 0.18f : 0.35f);
            // After three deliveries, Gather is pressed only within ConvoyLeapAfter of the goal.
            // Before that, it is pressed only when returning and the gathering reports it can
            // interact.
            controls.Gather = gathering.CompletedCount == 3 ? distance < ConvoyLeapAfter : gathering.Returning && gathering.CanInteract;
            // Near the survey site while its guard is up, depth is held in a band. The wyrm dives
            // below 13 m and rises above 16 m; between the two, neither is set.
            if (nest.Survey != null && !nest.Survey.GuardDown
                && Vector2.Distance(new Vector2(_wyrm.HeadPosition.x, _wyrm.HeadPosition.z), NestSurvey.SiteXZ)
                   < FlyerAnchorAheadDistance)
            {
                controls.Dive = _wyrm.DepthMeters < 13f;
                controls.Rise = _wyrm.DepthMeters > 16f;
            }
            // This runs last so it overrides the throttle and steer chosen above. The wyrm brakes
            // straight during a transfer or within 12 m of the goal after three deliveries.
            if (gathering.Transferring || (gathering.CompletedCount == 3 && distance < 12f))
            {
                controls.Throttle = false;
                controls.Brake = true;
                controls.Steer = 0f;
            }
            WyrmController.Scripted = controls;
        }

        /// <summary>
        /// The setup checks for scenario index 1 with a TeachingChecklist and exactly three glass
        /// beds before any flag is read. A failure calls EndSecondMission and returns, so no
        /// fixture is staged.
        /// </summary>
        void SetupSecondMission()
        {
            _secondMission = new SecondMissionReport();
            // This default scope is overwritten by either fixture below.
            if (ResourceGathering.Active != null)
                _secondMission.scope = "Original-spawn L2 Crossing and three gather/deposit cycles using controller inputs. No teleports or resource/growth writes. Synthetic isolated save; excludes physical keyboard and human usability.";
            if (ScenarioDirector.Active.Index != 1 || FindAnyObjectByType<TeachingChecklist>() == null)
            {
                EndSecondMission(false, "Original L2 checklist missing");
                return;
            }
            // Each bed's current DetonationSeq is stored as a baseline keyed by the bed. Null
            // entries are skipped and do not count toward the required three.
            foreach (var bed in GlassBed.Live)
                if (bed != null) _secondDetonations.Add(bed, bed.DetonationSeq);
            if (_secondDetonations.Count != 3)
            {
                EndSecondMission(false, "Expected three teaching beds");
                return;
            }
            // A flag is detected only by an exact match of a whole command-line argument.
            _stuckProbe = Array.IndexOf(Environment.GetCommandLineArgs(), "-cinderStuckProbe") >= 0;
            _biteProbe = Array.IndexOf(Environment.GetCommandLineArgs(), "-cinderBiteProbe") >= 0;
            _resourcePresentation = Array.IndexOf(Environment.GetCommandLineArgs(), "-cinderResourcePresentation") >= 0;
            var arguments = Environment.GetCommandLineArgs();
            // The motion hold is ignored when the presentation flag is also present.
            _resourceMotionHold = !_resourcePresentation && Array.IndexOf(arguments, "-cinderResourceMotion") >= 0;
            if (_resourceMotionHold)
                _secondMission.scope += " Motion capture holds Gather plus forward throttle through each four-second growth celebration before resuming the route.";
            // Through reflection, the checklist cursor is set to 1 and the Coil3 goal is begun.
            // Each non-brine site then has Gather and Deposit called with 10 and is counted.
            // CompletedCount is written through its non-public setter to that count, so the wyrm
            // only needs the brine delivery.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-cinderRestEnding") >= 0 && ResourceGathering.Active != null)
            {
                _secondMission.scope = "Rest-ending fixture: crystal and felt marked delivered, start beside the brine pool, third delivery through the controller, then the Rest ending to the evolution choice. Excludes the crossing and the first two deliveries.";
                var checklist = FindAnyObjectByType<TeachingChecklist>();
                const BindingFlags bindFlags = BindingFlags.NonPublic | BindingFlags.Instance;
                var goalType = typeof(TeachingChecklist).GetNestedType("GoalId", BindingFlags.NonPublic);
                typeof(TeachingChecklist).GetField("_cursor", bindFlags).SetValue(checklist, 1);
                typeof(TeachingChecklist).GetMethod("BeginGoal", bindFlags).Invoke(checklist, new[] { Enum.Parse(goalType, "Coil3") });
                var resources = ResourceGathering.Active;
                int preDelivered = 0;
                foreach (var site in resources.Sites)
                {
                    if (site.cycle.kind == GatheredMaterial.Brine)
                    {
                        var away = (site.bed.transform.position - site.sourcePosition); away.y = 0;
                        away.Normalize();
                        // The away vector points from the source toward its bed. The spot sits 40
                        // m on the far side of the source, and the heading faces along away,
                        // through the pool toward the bed.
                        Vector3 spot = site.sourcePosition - away * 40f;
                        // The wyrm is placed 1 m below the ash surface.
                        spot.y = _terrain.SampleAshSurface(spot.x, spot.z) - 1f;
                        WyrmReflect.Teleport(_wyrm, spot, Mathf.Atan2(away.x, away.z) * Mathf.Rad2Deg, 1f);
                    }
                    else
                    {
                        site.cycle.Gather(10f); site.cycle.Deposit(10f);
                        preDelivered++;
                    }
                }
                typeof(ResourceGathering).GetProperty("CompletedCount").GetSetMethod(true)
                    .Invoke(resources, new object[] { preDelivered });
                _secondMission.crossingComplete = true;
                _secondSawCrossing = true;
                LogInfo($"Rest-ending fixture: {preDelivered} deliveries pre-marked; starting beside the brine pool");
            }
            // The same checklist setup is repeated, but the wyrm starts 5 m from the pool and
            // nothing is pre-delivered. If both fixture flags are given, this scope and teleport
            // replace the rest-ending ones.
            if (_resourcePresentation)
            {
                _secondMission.scope = "Brine presentation fixture: explicit near-pool start and L2 final-goal selection. Controller-driven intake/return, growth and3.5s forward exit. Samples owner-mesh camera clearance during brine framing/exit; excludes arbitrary obstacles, live input/comfort, Crossing, other families and menu entry.";
                var checklist = FindAnyObjectByType<TeachingChecklist>();
                const BindingFlags bindFlags = BindingFlags.NonPublic | BindingFlags.Instance;
                var goalType = typeof(TeachingChecklist).GetNestedType("GoalId", BindingFlags.NonPublic);
                typeof(TeachingChecklist).GetField("_cursor", bindFlags).SetValue(checklist, 1);
                typeof(TeachingChecklist).GetMethod("BeginGoal", bindFlags).Invoke(checklist, new[] { Enum.Parse(goalType, "Coil3") });
                foreach (var site in ResourceGathering.Active.Sites)
                    if (site.cycle.kind == GatheredMaterial.Brine)
                    {
                        var away = (site.bed.transform.position - site.sourcePosition); away.y = 0; away.Normalize();
                        Vector3 spot = site.sourcePosition - away * 5f;
                        spot.y = _terrain.SampleAshSurface(spot.x, spot.z) - 1f;
                        WyrmReflect.Teleport(_wyrm, spot, Mathf.Atan2(away.x, away.z) * Mathf.Rad2Deg, 1f);
                    }
            }
            LogInfo(_secondMission.scope);
        }

        /// <summary>
        /// On the first call the wyrm is placed at StuckSpot facing the brine source and the timer
        /// is reset. It then throttles with Rise for 3 s and reverses until 8 s. The probe passes
        /// if the reverse phase moved it at least 3 m.
        /// </summary>
        void RunStuckProbe()
        {
            var resources = ResourceGathering.Active;
            if (!_stuckPlaced)
            {
                // If no brine site exists, brine stays at the origin and the wyrm faces toward it.
                Vector3 brine = Vector3.zero;
                foreach (var site in resources.Sites)
                    if (site.cycle.kind == GatheredMaterial.Brine)
                        brine = site.sourcePosition;
                var toward = (brine - StuckSpot); toward.y = 0; toward.Normalize();
                Vector3 spot = StuckSpot; spot.y = _terrain.SampleAshSurface(spot.x, spot.z) - 0.5f;
                WyrmReflect.Teleport(_wyrm, spot, Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg, 0.5f);
                _stuckPlaced = true;
                _stuckStart = _wyrm.HeadPosition;
                _benchTimer = 0f;
                LogInfo($"Stuck probe: placed at {spot} heading {Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg:F0} deg toward brine {brine}; ashDepth={_terrain.SampleAshDepth(spot.x, spot.z):F2}");
            }
            if (_benchTimer < 3f)
            {
                // Phase one: press straight toward the pool.
                WyrmController.Scripted = new WyrmController.ScriptedControls { Throttle = true, Rise = true };
                return;
            }
            if (_benchTimer < 8f)
            {
                // Vector3.zero marks the forward-phase end position as not yet recorded, so it is
                // captured on the first reversing frame.
                if (_stuckAfterForward == Vector3.zero)
                {
                    _stuckAfterForward = _wyrm.HeadPosition;
                    LogInfo($"Stuck probe: forward phase moved {FlatDistance(_stuckStart, _stuckAfterForward):F2} m; crawling={_wyrm.Crawling} depth={_wyrm.Depth} speed01={_wyrm.Speed01:F2}");
                }
                WyrmController.Scripted = new WyrmController.ScriptedControls { Reverse = true };
                return;
            }
            // Example: 3.4 m of flat movement during reversing passes, 2.9 m fails.
            float retreated = FlatDistance(_stuckAfterForward, _wyrm.HeadPosition);
            LogInfo($"Stuck probe: reverse phase moved {retreated:F2} m; reversing={_wyrm.Reversing} crawling={_wyrm.Crawling} depth={_wyrm.Depth} at {_wyrm.HeadPosition}");
            Finish(retreated >= 3f, $"Stuck probe: forward {FlatDistance(_stuckStart, _stuckAfterForward):F2} m, reverse {retreated:F2} m");
        }

        /// <summary>
        /// The wyrm is placed outside the Scarred Wyrm's territory and flown toward its centre
        /// until BiteSeq changes. It then holds empty controls and passes after more than 6 s.
        /// </summary>
        void RunBiteProbe()
        {
            if (!_bitePlaced)
            {
                RivalWyrm scar = null;
                // If several rivals have the Scarred role, the last one enumerated is used.
                foreach (var rival in FindObjectsByType<RivalWyrm>(FindObjectsSortMode.None))
                    if (rival.Role == RivalWyrm.WildRole.Scarred) scar = rival;
                if (scar == null)
                {
                    Finish(false, "Bite probe: no Scarred Wyrm in this world");
                    return;
                }
                Vector3 centre = new Vector3(scar.TerritoryCenter.x, 0, scar.TerritoryCenter.y);
                var start = _wyrm.HeadPosition;
                var toScar = (centre - start); toScar.y = 0; toScar.Normalize();
                Vector3 spot = Vector3.zero;
                bool found = false;
                // Prefer open ground, walking inward from beyond the territory to no closer than
                // 50 m from its centre.
                for (float radius = scar.TerritoryRadius + 40f; radius >= 50f && !found; radius -= 20f)
                {
                    // Radii run from TerritoryRadius + 40 down in 20 m steps while at least 50 m.
                    // For radius 100 that is 140, 120, 100, 80 and 60. At each radius, 24
                    // directions 15° apart are tried, starting on the wyrm's own side of the
                    // centre.
                    for (int k = 0; k < 24 && !found; k++)
                    {
                        var dir = (Quaternion.Euler(0, k * 15f, 0) * -toScar);
                        var candidate = centre + dir * radius;
                        candidate.y = _terrain.SampleAshSurface(candidate.x, candidate.z) - 0.5f;
                        bool open = true;
                        // Every sample on the line toward the centre needs deep ash, low
                        // elevation and no basalt within 8 m.
                        for (float t = 0f; t <= radius && open; t += 6f)
                        {
                            // Samples are taken every 6 m from the candidate back toward the
                            // centre.
                            var sample = candidate - dir * t;
                            sample.y = _terrain.SampleAshSurface(sample.x, sample.z) - 0.5f;
                            if (_terrain.SampleAshDepth(sample.x, sample.z) < 3f
                                || _terrain.SampleElevation01(sample.x, sample.z) > CombatMinPeakDisplacement
                                || BasaltCollision.PenetrationDepth(sample, 8f) > 0f)
                                open = false;
                        }
                        if (open)
                        {
                            spot = candidate;
                            // The reversed direction makes the teleport face the territory centre.
                            toScar = -dir;
                            found = true;
                        }
                    }
                }
                if (!found)
                {
                    // Fallback: just outside the territory, needing only deep ash and no basalt.
                    for (int k = 0; k < 24 && !found; k++)
                    {
                        var dir = (Quaternion.Euler(0, k * 15f, 0) * -toScar);
                        // The basalt check here uses a 3 m radius instead of 8 m, and elevation is
                        // not tested.
                        var candidate = centre + dir * (scar.TerritoryRadius + 20f);
                        candidate.y = _terrain.SampleAshSurface(candidate.x, candidate.z) - 0.5f;
                        if (_terrain.SampleAshDepth(candidate.x, candidate.z) >= 3f
                            && BasaltCollision.PenetrationDepth(candidate, 3f) <= 0f)
                        {
                            spot = candidate;
                            toScar = -dir;
                            found = true;
                        }
                    }
                }
                if (!found) { Finish(false, "Bite probe: no clear start around the Scarred Wyrm"); return; }
                WyrmReflect.Teleport(_wyrm, spot, Mathf.Atan2(toScar.x, toScar.z) * Mathf.Rad2Deg, 0.5f);
                // The target is the centre raised to its ash surface height.
                _biteTarget = centre; _biteTarget.y = _terrain.SampleAshSurface(centre.x, centre.z);
                _bitePlaced = true;
                _benchTimer = 0f;
                // Any change from this baseline BiteSeq counts as a bite.
                _biteSeqStart = _wyrm.BiteSeq;
                LogInfo($"Bite probe: placed at {spot}, {scar.TerritoryRadius + 20f:F0} m from the Scarred Wyrm's territory centre {centre}");
            }
            // A negative _biteAt means no bite has been seen yet.
            if (_biteAt < 0f)
            {
                if (_wyrm.BiteSeq != _biteSeqStart)
                {
                    _biteAt = _benchTimer;
                    LogInfo($"Bite probe: bitten at t={_benchTimer:F1} cause='{_wyrm.LastDamageCause}' life={_wyrm.LifeRemaining01:F2}");
                }
                else if (_benchTimer > 90f) { Finish(false, "Bite probe: never bitten in 90 s"); return; }
                var flight = CampaignRouteControls(_biteTarget);
                flight.Rise = true;
                // Speed is kept near 0.55–0.6: throttle below 0.55, brake above 0.6, coast in
                // between.
                flight.Throttle = _wyrm.Speed01 < 0.55f;
                flight.Brake = _wyrm.Speed01 > 0.6f;
                WyrmController.Scripted = flight;
                return;
            }
            // After the bite, empty controls are written every frame, and success waits until more
            // than 6 s have passed.
            WyrmController.Scripted = new WyrmController.ScriptedControls();
            if (_benchTimer - _biteAt > 6f)
            {
                Finish(true, $"Bite probe: bitten at {_biteAt:F1} s, held six seconds after");
                return;
            }
        }
    }
}
