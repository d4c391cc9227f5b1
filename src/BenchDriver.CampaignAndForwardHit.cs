/*
 * Runs scripted bench scenarios that drive the wyrm through WyrmController.Scripted and end with a
 * single pass or fail verdict. Each Setup method places or picks a target, renames it to
 * BenchTargetName and subscribes to consumption events. OnConsumed writes contact details into
 * shared fields, and the per-frame Run methods read them on later frames to set new controls or
 * reach a verdict. Campaign benches chain phases: a scout kill can lead into a settlement crash
 * trailer, and a whole level clear can lead into an evolution choice and a reload check. Finish is
 * the common exit and logs pacing statistics.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Cinder.Flow;
using UnityEngine;
using UnityEngine.UI;

namespace Cinder
{
    public sealed partial class BenchDriver : MonoBehaviour
    {
        /// <summary>
        /// Consumption event handler that turns a kill into shared fields: _contactReceived,
        /// _contactSwallowed and _contactName, plus crash details in the trailer phase. The Run
        /// methods read these fields on the next frame they execute.
        /// </summary>
        private void OnConsumed(string targetName, bool swallowed)
        {
            // Placed before the name filter below, because BladderSkid is not the renamed bench
            // target and would otherwise be dropped. It records the contact and whether the roster
            // count still equalled its starting value at that moment.
            if (_benchId == "l3-hub" && targetName == "BladderSkid")
            {
                _l3UtilityContact = true;
                _l3UtilityRosterUnchanged = ScenarioDirector.PreyRemaining == _l3InitialRoster;
            }
            // For these bench ids, any consumption other than the renamed target returns here and
            // leaves the contact fields untouched. Other benches accept whatever was consumed.
            if (_benchId == "settler" || _benchId == "l3-hub" || _benchId == "campaign-scout"
                || _benchId == "campaign-teaching" || _benchId == "campaign-crash"
                || _benchId == "campaign-clear")
            {
                if (targetName != BenchTargetName) return;
            }
            // Captures how the settlement was hit. _campaignCrashSeqSeen is resampled on every
            // approach frame in RunCampaignTrailer, so a larger CrashSeq here means a landing
            // happened since the last frame. For example, seen 4 and now 5 gives true.
            if (_benchId == "campaign-crash" && _campaignTrailerPhase)
            {
                _campaignTrailerCaughtByCrash = _wyrm.CrashDiving;
                _campaignTrailerCaughtOnCrashLanding = _wyrm.CrashSeq > _campaignCrashSeqSeen;
                // Walks the live call stack. If any frame is CrashImpact.Resolve, the consumption
                // was triggered from inside crash impact resolution and counts as a shockwave
                // kill. This flag is only ever set to true here.
                foreach (StackFrame frame in new StackTrace().GetFrames())
                {
                    MethodBase method = frame.GetMethod();
                    if (method?.DeclaringType == typeof(CrashImpact) && method.Name == "Resolve")
                        _campaignTrailerCaughtByShockwave = true;
                }
                // Snapshot of CrashSeq and time at contact. RunCampaignTrailer uses it to detect a
                // landing after the hit and to bound the two-second wait.
                _campaignCrashAtContact = _wyrm.CrashSeq;
                _campaignContactAt = _benchTimer;
                LogInfo($"trailer contact: committedDive={_wyrm.CrashDiving}, " +
                    $"committedShockwave={_campaignTrailerCaughtByShockwave}, " +
                    $"committedLanding={_campaignTrailerCaughtOnCrashLanding}, " +
                    $"crashSeq={_campaignCrashSeqSeen}->{_wyrm.CrashSeq}, depth={_wyrm.Depth}");
            }
            // Flags are set last, after the trailer details, so a Run method that sees
            // _contactReceived also sees that frame's crash capture.
            _contactReceived = true;
            _contactSwallowed = swallowed;
            _contactName = targetName;
        }

        /// <summary>
        /// Returns +1, -1 or 0 to steer toward the target on the flat XZ plane. right is up ×
        /// forward, so forward (0,0,1) gives right (1,0,0). A target at (3,0,1) gives dot 3 and
        /// returns +1. The dot product is not normalised, so the 0.5 threshold is in world units of
        /// sideways offset.
        /// </summary>
        private static float SteerSignTowards(Vector3 fromPos, Vector3 fromForward, Vector3 targetPos)
        {
            Vector3 toTarget = targetPos - fromPos;
            toTarget.y = 0f;
            // Degenerate cases return 0, meaning no steer: the target is directly above or below,
            // or the forward vector is vertical.
            if (toTarget.sqrMagnitude < 1e-6f) return 0f;
            Vector3 fwd = fromForward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 1e-6f) return 0f;
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            float dot = Vector3.Dot(toTarget, right);
            // A target almost straight behind gives no useful side sign, so commit to one turn direction.
            if (Mathf.Abs(dot) < 0.5f && Vector3.Dot(toTarget, fwd) < 0f) return 1f;
            // A target exactly ahead gives dot 0 and returns 0.
            return dot > 0f ? 1f : (dot < 0f ? -1f : 0f);
        }

        private void LogInfo(string detail)
        {
            // Every bench log line carries the same "[Bench] id" prefix as the PASS and FAIL lines
            // written by Finish.
            UnityEngine.Debug.Log($"[Bench] {_benchId} INFO {detail}");
        }

        /// <summary>
        /// Only the first call takes effect, because later calls return on Done. Run methods can
        /// therefore call Finish and fall through without changing the verdict. The method clears
        /// scripted input, and it removes OnConsumed only when _watchingConsumed says it was added.
        /// </summary>
        private void Finish(bool pass, string detail)
        {
            if (Done) return;
            Passed = pass;
            Done = true;
            _stage = Stage.Finished;
            WyrmController.Scripted = null;
            if (_watchingConsumed) { WyrmFeeding.Consumed -= OnConsumed; _watchingConsumed = false; }
            UnityEngine.Debug.Log($"[Bench] {_benchId} {(pass ? "PASS" : "FAIL")} {detail}");
            // Guards against division by zero when no frames were counted. For example, 12 s over
            // 600 frames logs an average of 20.0 ms.
            float avgDt = _frames > 0 ? _benchTimer / _frames : 0f;
            LogInfo($"pacing: t={_benchTimer:0.00}s frames={_frames} avg dt={avgDt * 1000f:0.0}ms max dt={_dtMax * 1000f:0.0}ms");
            // Authored head costs are logged only when some pose time was accumulated during the
            // run.
            if (WyrmAuthoredHead.PoseMs > 0)
            {
                LogInfo($"authored head cost: pose {WyrmAuthoredHead.PoseMs:0.0}ms over {WyrmAuthoredHead.PoseCalls} calls (colour upload {WyrmAuthoredHead.ColourMs:0.0}ms), camera {WyrmAuthoredHead.CameraMs:0.0}ms over {WyrmAuthoredHead.CameraQueries} queries");
            }
        }

        private void SetupForwardHit()
        {
            // Spawns a full-size Rig 45 units ahead. A null result means no valid placement was
            // found, and the bench fails at once.
            CompanyRig target = CompanyRig.Spawn(_worldRoot, _terrain, AheadXZ(45f), MachineType.Rig);
            if (target == null) { Finish(false, "no supported full-size rig placement for forward hit"); return; }
            target.gameObject.name = BenchTargetName;
            _targetTransform = target.transform;
            SubscribeConsumed();
        }

        /// <summary>
        /// Holds throttle every frame and rises whenever the wyrm is not at the surface. It passes
        /// only when the contact was a smash rather than a swallow, and it fails after 30 s of
        /// bench time with no contact.
        /// </summary>
        private void RunForwardHit(float dt)
        {
            // The verdict is about the surface lunge, so rise back to the surface whenever the wyrm is below it.
            bool travelling = _wyrm.Depth != DepthState.Surface;
            // A fresh ScriptedControls is built each frame, so any field not set here, such as
            // Steer, keeps its default.
            WyrmController.Scripted = new WyrmController.ScriptedControls
            {
                Throttle = true,
                Rise = travelling,
            };
            if (_contactReceived)
            {
                Finish(!_contactSwallowed, _contactSwallowed
                    ? $"target '{_contactName}' was swallowed on a ground ram (expected smash)"
                    : $"target '{_contactName}' smashed on head-on contact, as expected");
                return;
            }
            if (_benchTimer > 30f) Finish(false, $"timeout after {30f:0}s with no contact");
        }

        /// <summary>
        /// Checks that a spawned or authored machine sits correctly on the ground. Every failure
        /// path calls Finish(false) before returning false, so callers only need to return. It runs
        /// three checks in order: the footprint pose, the Mantle foot contacts, and agreement
        /// between the terrain mesh and the terrain queries.
        /// </summary>
        private bool VerifyCrawlerGround(CompanyRig crawler)
        {
            CarapacePresentation carapace = crawler.GetComponentInChildren<CarapacePresentation>();
            MantlePresentation mantle = crawler.GetComponentInChildren<MantlePresentation>();
            if (carapace == null && mantle == null)
            {
                Finish(false, "machine did not use authored presentation");
                return false;
            }
            // When both presentations exist, Mantle wins. It uses the static Mantle footprint,
            // while a carapace supplies its own.
            ClearedMachineFootprint footprint = mantle != null ? ClearedMachineFootprint.Mantle : carapace.Footprint;
            float scale = mantle != null ? mantle.WorldScale : carapace.WorldScale;
            if (!footprint.TryPose(_terrain, crawler.transform.position, crawler.transform.rotation, scale,
                out _, out _, false))
            {
                Finish(false, $"crawler footprint is unsupported: scale={scale}, rotation={crawler.transform.eulerAngles}; " +
                    CarapaceTerrain.Describe(_terrain, crawler.transform.position, scale));
                return false;
            }
            // For each Leg_ FootRoll_Geometry mesh, vertices within 0.003 of the Mantle's local y
            // = 0 plane count as sole contacts. worst is their largest vertical gap to the ash
            // surface. A foot counts when it has at least one contact vertex.
            if (mantle != null)
            {
                int feet = 0, contacts = 0;
                float worst = 0f;
                foreach (MeshFilter roll in mantle.GetComponentsInChildren<MeshFilter>())
                {
                    if (!roll.name.StartsWith("Leg_") || !roll.name.Contains("FootRoll_Geometry")) continue;
                    int rollContacts = 0;
                    foreach (Vector3 point in roll.sharedMesh.vertices)
                    {
                        Vector3 world = roll.transform.TransformPoint(point);
                        if (Mathf.Abs(mantle.transform.InverseTransformPoint(world).y) > 0.003f) continue;
                        worst = Mathf.Max(worst, Mathf.Abs(world.y - _terrain.SampleAshSurface(world.x, world.z)));
                        rollContacts++; contacts++;
                    }
                    if (rollContacts > 0) feet++;
                }
                // Exactly four feet and a gap of at most 0.22 are required. Four feet with a 0.1
                // gap passes, while three feet fails whatever the gap.
                if (feet != 4 || worst > 0.22f)
                {
                    Finish(false, $"Mantle actual feet unsupported: feet={feet}, contacts={contacts}, gap={worst}");
                    return false;
                }
                LogInfo($"Mantle actual-foot PASS: {feet} feet, {contacts} contact vertices, maximum terrain gap {worst:G4}m");
            }
            // Runs only for generated terrain. Mesh vertices inside a ±20 unit square around the
            // crawler must match SampleAshSurface within 0.001. UV channel 1 x must equal the
            // unshaped depth divided by 30 and clamped to 0..1, within 0.0001. A depth of 15
            // expects 0.5, and a depth of 45 clamps to 1.
            AshTerrainGenerator generatedTerrain = _terrain as AshTerrainGenerator;
            if (generatedTerrain != null)
            {
                Mesh terrainMesh = generatedTerrain.GetComponent<MeshFilter>().sharedMesh;
                if (terrainMesh == null) { Finish(false, "terrain mesh missing"); return false; }
                Vector3[] vertices = terrainMesh.vertices;
                var depthUVs = new List<Vector2>();
                // depthUVs is indexed with the same i as vertices in the loop below.
                terrainMesh.GetUVs(1, depthUVs);
                int checkedVertices = 0;
                float worstHeight = 0f, worstDepth = 0f;
                for (int i = 0; i < vertices.Length; i++)
                {
                    Vector3 v = vertices[i];
                    if (Mathf.Abs(v.x - crawler.transform.position.x) > 20f || Mathf.Abs(v.z - crawler.transform.position.z) > 20f) continue;
                    worstHeight = Mathf.Max(worstHeight, Mathf.Abs(v.y - _terrain.SampleAshSurface(v.x, v.z)));
                    worstDepth = Mathf.Max(worstDepth, Mathf.Abs(depthUVs[i].x - Mathf.Clamp01(generatedTerrain.SampleUnshapedAshDepth(v.x, v.z) / 30f)));
                    checkedVertices++;
                }
                // Zero checked vertices also fails, so a crawler outside the mesh cannot pass with
                // no vertices compared.
                if (checkedVertices == 0 || worstHeight > 0.001f || worstDepth > 0.0001f)
                {
                    Finish(false, $"grade mesh/query mismatch: vertices={checkedVertices}, height={worstHeight}, depth={worstDepth}");
                    return false;
                }
                LogInfo($"Authored machine ground PASS: {checkedVertices} mesh vertices, max height error {worstHeight:G4}, depth UV error {worstDepth:G4}");
            }
            return true;
        }

        private void SetupCampaignScout()
        {
            // The save must already be at scenario index 2, shown as L3. campaign-clear with the
            // -cinderCampaignL4 argument expects index 3, shown as L4.
            int expectedScenario = _benchId == "campaign-clear" &&
                Array.IndexOf(Environment.GetCommandLineArgs(), "-cinderCampaignL4") >= 0 ? 3 : 2;
            if (RunPersistence.Data.scenarioIndex != expectedScenario)
            {
                Finish(false, $"expected synthetic L{expectedScenario + 1} save");
                return;
            }
            // The L4 clear bench picks no scout here. RunCampaignClear finds a target on its first
            // frame, because _targetTransform is still null.
            if (expectedScenario == 3 && _benchId == "campaign-clear")
            {
                LogInfo("L4 original-spawn nest route; controller input only, no cargo or objective writes");
                return;
            }
            CompanyRig scout = null;
            int crawlers = 0;
            // Candidates are small rigs whose Edible is victory prey. The first one found becomes
            // the scout, and every candidate is counted.
            foreach (CompanyRig rig in _worldRoot.GetComponentsInChildren<CompanyRig>())
            {
                if (!rig.IsSmall || !rig.GetComponent<Edible>().VictoryPrey) continue;
                if (scout == null || (expectedScenario == 3 && _benchId == "campaign-clear" &&
                    FlatDistance(_wyrm.HeadPosition, rig.transform.position) <
                    FlatDistance(_wyrm.HeadPosition, scout.transform.position))) scout = rig;
                crawlers++;
            }
            // The counted crawlers must equal the active scenario's CrawlerCount, otherwise the
            // roster does not match.
            if (scout == null || crawlers != ScenarioDirector.Active.CrawlerCount)
            {
                Finish(false, $"authored roster has {crawlers} crawlers");
                return;
            }
            if (!VerifyCrawlerGround(scout)) return;
            scout.gameObject.name = BenchTargetName;
            _targetTransform = scout.transform;
            // Baseline for credit: the kill counts once PreyRemaining drops below this value.
            _campaignInitialRemaining = ScenarioDirector.PreyRemaining;
            // Delays the first jump by HeadSheetSettleSeconds after setup.
            _jumpReadyAt = Time.time + HeadSheetSettleSeconds;
            SubscribeConsumed();
            LogInfo($"actual scout at {scout.transform.position}, hatch distance {FlatDistance(_wyrm.HeadPosition, scout.transform.position):0.0}m, growth stage {_wyrm.GrowthStage}, roster {_campaignInitialRemaining}");
        }

        /// <summary>
        /// Dispatches by bench id and phase. Before contact, RunJumpEat drives the approach. After
        /// contact, campaign-crash switches to the settlement trailer, campaign-teaching waits for
        /// the crash teaching line, and the other ids finish on roster credit.
        /// </summary>
        private void RunCampaignScout(float dt)
        {
            if (_benchId == "campaign-clear")
            {
                RunCampaignClear(dt);
                return;
            }
            if (_campaignTrailerPhase)
            {
                RunCampaignTrailer(dt);
                return;
            }
            if (_contactReceived)
            {
                // Credit means the roster fell, for example from 5 remaining to 4.
                bool rosterCredited = ScenarioDirector.PreyRemaining < _campaignInitialRemaining;
                if (_benchId == "campaign-crash")
                {
                    if (!rosterCredited)
                    {
                        Finish(false, "scout kill was not credited");
                        return;
                    }
                    // Picks the nearest unconsumed victory prey under any Settlement, by flat
                    // distance from the head.
                    Edible nearestSettlement = null;
                    float nearestSettlementDistance = float.PositiveInfinity;
                    foreach (Settlement settlement in _worldRoot.GetComponentsInChildren<Settlement>())
                    {
                        foreach (Edible candidate in settlement.GetComponentsInChildren<Edible>())
                        {
                            if (!candidate.VictoryPrey || candidate.Consumed) continue;
                            float distance = FlatDistance(_wyrm.HeadPosition, candidate.transform.position);
                            if (distance < nearestSettlementDistance)
                            {
                                nearestSettlementDistance = distance;
                                nearestSettlement = candidate;
                            }
                        }
                    }
                    if (nearestSettlement == null)
                    {
                        Finish(false, "no authored settlement target remains");
                        return;
                    }
                    nearestSettlement.gameObject.name = BenchTargetName;
                    _targetTransform = nearestSettlement.transform;
                    // Enters the trailer phase and rebases its counters. Both CrashSeq baselines
                    // start from the current value, and the roster baseline is refreshed so the
                    // settlement kill is credited separately from the scout.
                    _campaignTrailerPhase = true;
                    _campaignCrashSeqSeen = _campaignCrashAtStart = _wyrm.CrashSeq;
                    _campaignInitialRemaining = ScenarioDirector.PreyRemaining;
                    _campaignTrailerStarted = _benchTimer;
                    // The approach budget grows with distance. A target 200 units away gets 30 +
                    // 20 = 50 s.
                    _campaignTrailerTimeout = 30f + nearestSettlementDistance / 10f;
                    // Reach is the mouth radius at the current growth stage plus the target's
                    // effective radius, and eruption starts 12 units beyond it. For example, mouth
                    // 3 plus radius 5 gives reach 8 and erupt at 20.
                    _campaignTrailerReach = CinderConfig.StageMouthRadius[_wyrm.GrowthStage]
                        + nearestSettlement.EffectiveRadius;
                    _campaignTrailerEruptAt = _campaignTrailerReach + 12f;
                    // Cleared so that the next contact, now matched against the renamed
                    // settlement, drives the trailer verdict.
                    _contactReceived = false;
                    LogInfo($"settlement target at {_targetTransform.position}, distance {nearestSettlementDistance:0.0}m, approach budget {_campaignTrailerTimeout:0}s, erupt at {_campaignTrailerEruptAt:0.0}m, crashSeq {_campaignCrashAtStart}");
                    return;
                }
                if (_benchId == "campaign-teaching")
                {
                    // Time is stamped on the first frame after contact. The bench passes once the
                    // kill is credited and the line contains CRASH DOWN in any case. It fails if
                    // that has not happened more than 2 s after contact.
                    if (_campaignContactAt < 0f) _campaignContactAt = _benchTimer;
                    string line;
                    // The line comes from the authored sequence hint when one is authored,
                    // otherwise from a TeachingLine UI Text. "<missing>" stands in when neither
                    // exists.
                    if (FirstContactSequence.Authored) line = FirstContactSequence.Active?.Hint ?? "<missing>";
                    else
                    {
                        Text active = GameObject.Find("TeachingLine")?.GetComponent<Text>();
                        line = active != null ? active.text : "<missing>";
                    }
                    if (rosterCredited && line.IndexOf("CRASH DOWN", StringComparison.OrdinalIgnoreCase) >= 0)
                        Finish(true, $"scout credited; teaching line: {line}");
                    else if (_benchTimer - _campaignContactAt > 2f)
                        Finish(false, $"first kill did not surface crash teaching; line: {line}");
                    else WyrmController.Scripted = new WyrmController.ScriptedControls(); // let teaching start
                    return;
                }
                // The remaining scout benches accept either a smash or a swallow. Only the roster
                // credit decides the verdict.
                Finish(rosterCredited, $"authored scout {(_contactSwallowed ? "swallowed" : "smashed")}; roster {_campaignInitialRemaining} -> {ScenarioDirector.PreyRemaining}");
                return;
            }
            RunJumpEat(dt);
        }

        /// <summary>Whole level through the real input and physics path: pursue the authored roster,
        /// leave through the exit when one is configured, then check the evolution choice and, when
        /// requested, the transition to the next level.</summary>
        private void RunCampaignClear(float dt)
        {
            // Once the transition has begun, each frame only waits for the reload and does nothing
            // else.
            if (_campaignTransitionStarted >= 0f) { CheckCampaignTransition(); return; }
            if (NestLevel.Active != null) { RunNestMission(dt); return; }
            // L4 and authored first-contact levels get a longer time budget.
            float clearLimit = RunPersistence.Data.scenarioIndex == 3
                || FirstContactSequence.Authored ? 600f : 240f;
            // The limit is measured in bench time since the start, not per target.
            if (_benchTimer > clearLimit)
            {
                Finish(false, $"mission pursuit exceeded {clearLimit} seconds");
                return;
            }
            // Victory with a configured exit not yet reached: steer toward the exit goal, which is
            // recomputed from the head position every frame. The 120 s limit counts from the first
            // frame of this phase.
            if (ScenarioDirector.VictoryReached && LevelExit.Configured && !LevelExit.Reached)
            {
                if (_campaignExitStarted < 0f)
                {
                    _campaignExitStarted = _benchTimer;
                    LogInfo($"roster cleared; leaving through {ScenarioDirector.Active.ExitLabel}");
                }
                if (_benchTimer - _campaignExitStarted > 120f)
                {
                    Finish(false, "exit not reached within 120 s of roster clear");
                    return;
                }
                WyrmController.Scripted = MissionApproach(LevelExit.Goal(_terrain,
                    _wyrm.HeadPosition), 0.7f);
                return;
            }
            // Victory with no exit pending: input goes idle. The bench passes when
            // EvolutionChoiceView exists and the wyrm component is disabled, or it starts the
            // transition when that was requested.
            if (ScenarioDirector.VictoryReached)
            {
                WyrmController.Scripted = new WyrmController.ScriptedControls();
                if (_campaignVictoryAt < 0f) _campaignVictoryAt = _benchTimer;
                GameObject panel = GameObject.Find("EvolutionChoiceView");
                if (panel != null && !_wyrm.enabled)
                {
                    if (_campaignTransition)
                    {
                        BeginCampaignTransition(panel);
                        return;
                    }
                    Finish(true, $"authored roster {_campaignInitialRemaining}->0; evolution choice visible, control frozen; stage {_wyrm.GrowthStage}");
                    return;
                }
                // The wait counts from the first victory frame. Authored first contact allows its
                // aftermath duration plus 5 s, and other levels allow 3 s.
                float evolutionObservationWindow = FirstContactSequence.Authored
                    ? FirstContactAftermath.Duration + 5f : 3f;
                if (_benchTimer - _campaignVictoryAt > evolutionObservationWindow)
                    Finish(false, "roster cleared but victory UI/control freeze missing");
                return;
            }
            // Retargets when there is no target, the target was consumed, or a contact just
            // arrived.
            Edible chosen = _targetTransform != null ? _targetTransform.GetComponent<Edible>() : null;
            if (chosen == null || chosen.Consumed || _contactReceived)
            {
                // Reacquire the nearest live authored prey while the roster remains incomplete.
                Edible nearest = null;
                float nearestDistance = float.PositiveInfinity;
                foreach (Edible candidate in _worldRoot.GetComponentsInChildren<Edible>())
                {
                    if (!candidate.VictoryPrey || candidate.Consumed) continue;
                    float distance = FlatDistance(_wyrm.HeadPosition, candidate.transform.position);
                    if (distance < nearestDistance) { nearestDistance = distance; nearest = candidate; }
                }
                if (nearest == null)
                {
                    Finish(false, $"no reachable roster objects but {ScenarioDirector.PreyRemaining} remain registered");
                    return;
                }
                // An active first-contact target overrides the nearest candidate, but the logged
                // distance is still the nearest candidate's.
                if (FirstContactSequence.Active != null
                    && FirstContactSequence.Active.Target != null) nearest = FirstContactSequence.Active.Target;
                // The original name is kept for the log before the object is renamed to the bench
                // target name.
                string preyName = nearest.name;
                nearest.gameObject.name = BenchTargetName;
                _targetTransform = nearest.transform;
                _contactReceived = false;
                // Resets the jump tracking for the new target. Unlike setup, the next jump is
                // allowed immediately.
                _previousJumpClearance = float.PositiveInfinity;
                _campaignTargetStarted = _benchTimer;
                _jumpReadyAt = Time.time;
                LogInfo($"next authored prey {preyName} at {nearest.transform.position}, distance {nearestDistance:0.0}m, remaining {ScenarioDirector.PreyRemaining}, growth {_wyrm.GrowthStage}");
            }
            if (_wyrm.LifeRemaining01 <= 0f)
            {
                Finish(false, $"wyrm died with {ScenarioDirector.PreyRemaining} prey remaining");
                return;
            }
            if (FirstContactSequence.Authored)
            {
                // Each of these returns true when it has taken over control for this frame.
                if (ObserveFirstContactRival() || RunFirstContactShelf()) return;
            }
            RunJumpEat(dt);
            // RunJumpEat may have called Finish. In that case, Scripted must not be overwritten.
            if (_stage == Stage.Finished) return;
            // Scripted is nullable, so the local is a copy and must be written back at the end.
            WyrmController.ScriptedControls controls = WyrmController.Scripted.Value;
            Vector3 toTargetNow = _targetTransform.position - _wyrm.HeadPosition;
            toTargetNow.y = 0f;
            // A dot product above 0.85 means the target is within about 32 degrees of the head's
            // heading.
            bool facingTarget = Vector3.Dot(_wyrm.HeadForward, toTargetNow.normalized) > 0.85f;
            // Throttle is only allowed while facing the target. Below speed 0.2 it is added even
            // when RunJumpEat did not request it.
            controls.Throttle = (controls.Throttle || _wyrm.Speed01 < 0.2f) && facingTarget;
            // While facing, braking applies only above the first threshold and within 28 units.
            // Away from the target, braking applies above the second threshold.
            controls.Brake = _wyrm.Speed01 > (facingTarget ? AudioDuckAttackWindow : CombatMinPeakDisplacement)
                && (!facingTarget || toTargetNow.magnitude < 28f);
            // Crew figures far ahead are approached at a held cruise speed. Throttle applies below
            // 0.65 and brake above 0.75.
            if (_targetTransform.GetComponent<CrewFigure>() != null && facingTarget && toTargetNow.magnitude > 8f)
            {
                controls.Throttle = _wyrm.Speed01 < 0.65f;
                controls.Brake = _wyrm.Speed01 > 0.75f;
            }
            // From L3 on, a target more than 35 units away replaces all the adjustments above with
            // the route controls.
            if (RunPersistence.Data.scenarioIndex >= 2 && toTargetNow.magnitude > 35f)
                controls = CampaignRouteControls(_targetTransform.position);
            // Vertical manoeuvres: erupt when facing a target more than 6 units above the head
            // within 22 units. Dive when airborne within 12 units with enough height for a crash
            // dive. Diving cancels rise.
            if (RunPersistence.Data.scenarioIndex == 3 || FirstContactSequence.Authored)
            {
                bool airborne = _wyrm.Depth == DepthState.Airborne;
                if (!airborne && facingTarget && toTargetNow.magnitude < 22f
                    && _targetTransform.position.y - _wyrm.HeadPosition.y > 6f) controls.Erupt = true;
                float baseHeight = _wyrm.HeadPosition.y - _terrain.SampleAshSurface(_wyrm.HeadPosition.x, _wyrm.HeadPosition.z);
                controls.Dive = airborne && toTargetNow.magnitude < 12f
                    && baseHeight >= ManeuverConfig.ActiveOrDefaults().crashDiveMinHeight;
                if (controls.Dive) controls.Rise = false;
            }
            WyrmController.Scripted = controls;
        }

        /// <summary>
        /// Real save writes are involved, so the transition needs batch mode and a save stash owned
        /// by this process. It records what CheckCampaignTransition compares against, then calls
        /// the view's private Choose("body") through reflection. SuppressWrites is lifted only for
        /// that call and restored in finally, even on failure.
        /// </summary>
        private void BeginCampaignTransition(GameObject choice)
        {
            if (!Application.isBatchMode || !SaveStash.StashedByThisProcess)
            {
                Finish(false, $"transition ownership unavailable: batch={Application.isBatchMode}, stash={SaveStash.IsStashed}, owner={SaveStash.StashedByThisProcess}");
                return;
            }
            _campaignPreviousWorld = UnityEngine.Object.FindAnyObjectByType<CinderGame>();
            _campaignPreviousTraits = RunPersistence.Data.traits.Count;
            _campaignNextScenario = RunPersistence.Data.scenarioIndex + 1;
            _campaignLeftByExit = LevelExit.Reached;
            // A value of zero or more sends later RunCampaignClear frames straight to
            // CheckCampaignTransition.
            _campaignTransitionStarted = _benchTimer;
            GameFlow.ScreensForcedOn = true;
            GameFlow.SkipScreens = false;
            LogInfo($"roster cleared; choosing BODY through evolution view at stage {_wyrm.GrowthStage}");
            bool previous = RunPersistence.SuppressWrites;
            try
            {
                RunPersistence.SuppressWrites = false;
                typeof(EvolutionChoiceView).GetMethod("Choose",
                    BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(choice.GetComponent<EvolutionChoiceView>(), new[] { (object)"body" });
            }
            catch (Exception error)
            {
                // GetBaseException unwraps the TargetInvocationException that reflection wraps
                // around the real error.
                Finish(false, "evolution choice failed: " + error.GetBaseException().Message);
            }
            finally { RunPersistence.SuppressWrites = previous; }
        }

        private void CheckCampaignTransition()
        {
            // A save is valid when it advanced to the next scenario, unlocked at least that far,
            // and gained exactly one trait, with "body" last. For example, 2 traits before and
            // next scenario 3 require scenarioIndex 3 and 3 traits ending in body.
            bool Valid(RunPersistence.SaveData data)
                => data != null && data.scenarioIndex == _campaignNextScenario
                && data.highestScenarioReached >= _campaignNextScenario
                && data.traits.Count == _campaignPreviousTraits + 1
                && data.traits[data.traits.Count - 1] == "body";
            CinderGame world = UnityEngine.Object.FindAnyObjectByType<CinderGame>();
            // After an exit, the next level must be playing. Otherwise the level selection view
            // must be showing.
            bool nextVisible = _campaignLeftByExit
                ? GameFlow.Current == GameFlow.State.Playing
                    && ScenarioDirector.Active.Index == _campaignNextScenario
                : GameFlow.Current == GameFlow.State.LevelSelect
                    && GameObject.Find("LevelSelectView") != null;
            // A CinderGame instance different from the recorded one shows that the world was
            // actually rebuilt.
            if (world != null && world != _campaignPreviousWorld && nextVisible)
            {
                // The file on disk and the reloaded in-memory data are checked separately, so both
                // the written save and the load path must agree.
                var durable = JsonUtility.FromJson<RunPersistence.SaveData>(File.ReadAllText(SaveStash.SavePath));
                RunPersistence.Load();
                bool passed = Valid(durable) && Valid(RunPersistence.Data);
                Finish(passed, $"evolution reload: new world, {(_campaignLeftByExit ? "next level playing after exit" : "level selection active")}, disk scenario={durable?.scenarioIndex}, unlock={durable?.highestScenarioReached}, traits={durable?.traits.Count}; natural roster {_campaignInitialRemaining}->0");
            }
            else if (_benchTimer - _campaignTransitionStarted > (_campaignLeftByExit ? 180f : ConvoyLeapAfter))
                Finish(false, $"evolution reload timed out in {GameFlow.Current}");
        }

        /// <summary>Approach the nearest settlement and crash down on it, then judge whether the kill
        /// came from the committed dive, its shockwave or its landing.</summary>
        private void RunCampaignTrailer(float dt)
        {
            if (_contactReceived)
            {
                bool rosterCredited = ScenarioDirector.PreyRemaining < _campaignInitialRemaining;
                bool newLanding = _wyrm.CrashSeq > _campaignCrashAtContact;
                // Waiting depends on CrashSeq moving past the value captured at contact.
                if (_campaignTrailerCaughtByCrash && !newLanding && _benchTimer - _campaignContactAt < 2f)
                {
                    // Caught mid-dive: idle for up to two seconds so the landing can register before judging.
                    WyrmController.Scripted = new WyrmController.ScriptedControls();
                    return;
                }
                // A shockwave kill counts only if a crash landed between the start of the trailer
                // and the contact.
                bool displacedGroup = _campaignTrailerCaughtByShockwave
                    && _campaignCrashAtContact > _campaignCrashAtStart;
                // Pass requires credit plus one cause: a dive hit followed by a landing, a
                // shockwave after a crash, or a hit on landing. For example, CrashSeq is 4 at
                // start, the hit comes mid-dive at 4, and a landing moves it to 5 within 2 s.
                Finish(rosterCredited
                    && ((_campaignTrailerCaughtByCrash && newLanding) || displacedGroup
                        || _campaignTrailerCaughtOnCrashLanding),
                    $"settlement credited={rosterCredited}, committed-dive-at-hit={_campaignTrailerCaughtByCrash}, committed-shockwave={displacedGroup}, committed-landing-hit={_campaignTrailerCaughtOnCrashLanding}, new-landing={newLanding}, crashSeq {_campaignCrashAtStart}->{_campaignCrashAtContact}->{_wyrm.CrashSeq}, roster {_campaignInitialRemaining}->{ScenarioDirector.PreyRemaining}");
                return;
            }
            // Resampled every approach frame so that OnConsumed can tell whether a landing
            // happened since the previous frame.
            _campaignCrashSeqSeen = _wyrm.CrashSeq;
            if (_benchTimer - _campaignTrailerStarted > _campaignTrailerTimeout)
            {
                Finish(false, "settlement crash approach timed out");
                return;
            }
            Vector3 head = _wyrm.HeadPosition;
            float distance = FlatDistance(head, _targetTransform.position);
            float clearance = head.y - _terrain.SampleAshSurface(head.x, head.z);
            bool airborne = _wyrm.Depth == DepthState.Airborne;
            Vector3 toTargetNow = _targetTransform.position - head;
            toTargetNow.y = 0f;
            // The heading threshold is the CombatStuckSeconds value as it stands.
            bool headingNow = Vector3.Dot(_wyrm.HeadForward, toTargetNow.normalized) > CombatStuckSeconds;
            ManeuverConfig maneuver = ManeuverConfig.ActiveOrDefaults();
            // Controls are rebuilt every frame. Dive needs enough clearance plus either being
            // within 60% of reach or already descending. A reach of 8 dives within 4.8 units.
            WyrmController.Scripted = new WyrmController.ScriptedControls
            {
                Steer = SteerSignTowards(head, _wyrm.HeadForward, _targetTransform.position),
                Throttle = distance > 35f && headingNow,
                Rise = !airborne && _wyrm.Depth != DepthState.Surface,
                Erupt = !airborne && headingNow && distance < _campaignTrailerEruptAt,
                Dive = airborne && clearance >= maneuver.crashDiveMinHeight
                    && (distance < _campaignTrailerReach * 0.6f || _wyrm.VerticalSpeed < 0f),
            };
            // Telemetry is logged at most every 0.5 s of accumulated frame time.
            _telemetryTimer += dt;
            if (_telemetryTimer > 0.5f)
            {
                _telemetryTimer = 0f;
                LogInfo($"settlement dist={distance:0.0} height={clearance:0.0} depth={_wyrm.Depth} crashSeq={_wyrm.CrashSeq}");
            }
        }

        /// <summary>
        /// Places the wyrm on the surface, spawns a target ahead, and verifies its ground contact
        /// before naming it and subscribing.
        /// </summary>
        private void SetupJumpEat()
        {
            // The mantle bench runs at growth stage 3.
            if (_benchId == "mantle") _wyrm.ForceStage(3);
            // Put the wyrm on the ash surface, facing the bench's forward direction.
            Vector3 wyrmBase = _wyrm.HeadPosition;
            wyrmBase.y = _terrain.SampleAshSurface(wyrmBase.x, wyrmBase.z);
            // Yaw comes from Atan2(x, z), so a forward direction of (1,0,0) gives 90 degrees.
            WyrmReflect.Teleport(_wyrm, wyrmBase, Mathf.Atan2(_forwardDir.x, _forwardDir.z) * Mathf.Rad2Deg, 0f);
            _jumpReadyAt = Time.time + HeadSheetSettleSeconds;
            // The mantle bench spawns a Rig, and every other bench spawns a Crawler.
            CompanyRig target = CompanyRig.Spawn(_worldRoot, _terrain,
                AheadXZ(JumpEatAheadDistance),
                _benchId == "mantle" ? MachineType.Rig : MachineType.Crawler);
            if (target == null)
            {
                // Before failing, logs a site description at grid offsets from -24 to 24 in both
                // axes around the requested point.
                for (int z = -24; z <= 24; z += CorridorHeadingCandidates)
                for (int x = -24; x <= 24; x += CorridorHeadingCandidates)
                    UnityEngine.Debug.Log("[CarapaceSites] " + CarapaceTerrain.Describe(_terrain,
                        AheadXZ(JumpEatAheadDistance) + new Vector3(x, 0f, z), 1.4797508f));
                Finish(false, "no cleared full-footprint crawler site near requested encounter");
                return;
            }
            // VerifyCrawlerGround has already called Finish on failure.
            if (!VerifyCrawlerGround(target)) return;
            target.gameObject.name = BenchTargetName;
            _targetTransform = target.transform;
            SubscribeConsumed();
            LogInfo($"crawler spawned at {target.transform.position} (requested {AheadXZ(JumpEatAheadDistance)})");
        }
    }
}
