/*
 * Drives the bench's scripted checks: the follow camera's ease during a feeding approach, the lava
 * bed's 3D emitter at the nearest metal lake, and a step-by-step walk of the game flow for
 * scenarios 0 to 3. Shared fields carry state between calls: _benchTimer is the clock, and
 * _flowStep with _flowStepStarted selects the current flow step and times it out. Several checks
 * call private game methods through reflection, so the real code path runs instead of a copy. Each
 * failed check passes false and a message to Finish, then returns or breaks out of its step.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Cinder.Flow;

namespace Cinder
{
    public sealed partial class BenchDriver : MonoBehaviour
    {
        /// <summary>
        /// Steps distance along the X and Z parts of _forwardDir from _teleportXZ, with Y set to
        /// zero. Those parts are used as they are, without renormalizing, so the offset equals
        /// distance only when _forwardDir is horizontal and unit length. For example, forward
        /// (0,0,1), teleport (10,20) and distance 5 give (10, 0, 25).
        /// </summary>
        private Vector3 AheadXZ(float distance)
        {
            var ahead = new Vector2(_forwardDir.x, _forwardDir.z) * distance;
            return new Vector3(_teleportXZ.x + ahead.x, 0f, _teleportXZ.y + ahead.y);
        }

        /// <summary>
        /// The _watchingConsumed flag makes repeat calls do nothing, so OnConsumed is added to
        /// WyrmFeeding.Consumed at most once.
        /// </summary>
        private void SubscribeConsumed()
        {
            if (_watchingConsumed) return;
            _watchingConsumed = true;
            WyrmFeeding.Consumed += OnConsumed;
        }

        /// <summary>
        /// Finds the live MetalLake nearest the listener and checks that its AudioLavaBank
        /// LandmarkVoice fits the bank's state. If the bank has no clips, the voice must not have
        /// built a source. If it has clips, the source must exist, be playing, be fully 3D and sit
        /// within 1 m of the lake's center. Returns true only on a pass, and every false return has
        /// already reported through Finish.
        /// </summary>
        private bool AudioCheckLakeEmitter()
        {
            var listener = AmbientBudget.Instance;
            // The AmbientBudget instance's position stands in for the listener; without one, the
            // wyrm's head position is used.
            Vector3 listenerPosition = listener != null ? listener.transform.position : _wyrm.HeadPosition;
            MetalLake nearest = null;
            float nearestDistance = float.MaxValue;
            var lakes = MetalLake.Live;
            for (int i = 0; i < lakes.Count; i++)
            {
                // Entries that compare equal to null are skipped, so an empty list or an all-null
                // list leaves nearest null.
                if (lakes[i] == null) continue;
                float d = Vector3.Distance(listenerPosition, lakes[i].transform.position);
                if (d < nearestDistance) { nearestDistance = d; nearest = lakes[i]; }
            }
            if (nearest == null)
            {
                Finish(false, "no live MetalLake for the emitter check");
                return false;
            }

            var voice = nearest.GetComponentInChildren<LandmarkVoice>();
            // A lake with no LandmarkVoice child fails here, and so does one whose voice plays
            // some other bank.
            if (voice == null || voice.Bank != AudioLavaBank)
            {
                Finish(false, $"nearest MetalLake ({nearestDistance:0} m) carries no {AudioLavaBank} LandmarkVoice");
                return false;
            }
            // Whether the bank exists decides which of the two outcomes is checked.
            if (!SoundBank.Exists(AudioLavaBank))
            {
                // Empty bank: the voice stays dormant, no source is ever built.
                if (voice.Source != null)
                {
                    Finish(false, "the lake's LandmarkVoice built a source for missing bank " + AudioLavaBank);
                    return false;
                }
                LogInfo("lake emitter present, inert (" + AudioLavaBank + " has no clips)");
                return true;
            }

            var lavaSource = voice.Source;
            if (lavaSource == null || !voice.Playing)
            {
                Finish(false, "the lake's " + AudioLavaBank + " bed has clips but its source is " +
                       (lavaSource == null ? "missing" : "not playing"));
                return false;
            }
            // A spatialBlend of 1 is fully 3D in Unity; any lower value mixes in 2D sound that
            // ignores distance.
            if (lavaSource.spatialBlend < 1f)
            {
                Finish(false, $"the lake's emitter is not fully 3D (spatialBlend {lavaSource.spatialBlend:0.00})");
                return false;
            }
            // The distance is taken from the source to the lake's center, with a tolerance of 1 m.
            var lakeDistance = Vector3.Distance(lavaSource.transform.position, nearest.transform.position);
            if (lakeDistance > 1f)
            {
                Finish(false, $"the lake's emitter sits {lakeDistance:0.0} m from the lake (max {1f})");
                return false;
            }
            LogInfo($"lake emitter: {AudioLavaBank} 3D at the lake, min {voice.MinDistance:0} m / max {voice.MaxDistance:0} m, " +
                    $"volume {voice.Volume:0.00} × ambient {voice.AmbientGain:0.00}, listener {nearestDistance:0} m out");
            return true;
        }

        /// <summary>Parks the wyrm 57 m east of the first live lake, just under the ash surface.</summary>
        private void AudioParkBesideLake()
        {
            // Indexes the first entry with no count check, so this needs at least one live lake
            // and does not skip null entries.
            var lake = MetalLake.Live[0];
            var lakePosition = lake.transform.position;
            // 57 m to the lake's center, about 12 m outside its rim.
            const float lakeOffset = 57f;
            // The wyrm goes on the lake's +X side; the 57 m offset is measured from the lake's center.
            float parkX = lakePosition.x + lakeOffset, parkZ = lakePosition.z;
            // The height comes from the ash surface at the parked X and Z, and the wyrm is placed
            // 2 m below it.
            float surfaceY = _terrain.SampleAshSurface(parkX, parkZ);
            Vector3 parked = new Vector3(parkX, surfaceY - 2f, parkZ);
            WyrmReflect.Teleport(_wyrm, parked, 90f, 2f);
            // The log subtracts a fixed 45 from the 57 m offset, so it always prints 12.
            LogInfo($"parked {lakeOffset - 45f:0} m outside lake rim at ({parkX:0}, {parkZ:0})");
        }

        /// <summary>
        /// Moves to the next audio step, restarts that step's clock at the current bench time and
        /// clears _audioHold.
        /// </summary>
        private void AudioAdvance()
        {
            _audioStep++;
            _audioStepStart = _benchTimer;
            _audioHold = 0f;
        }

        /// <summary>
        /// SetupForwardHit runs before the camera lookup. If Camera.main has no FollowCamera, the
        /// bench fails here and RunApproach returns at once from then on.
        /// </summary>
        private void SetupApproach()
        {
            SetupForwardHit();
            var main = Camera.main;
            _follow = main != null ? main.GetComponent<FollowCamera>() : null;
            if (_follow == null) Finish(false, "no FollowCamera on Camera.main");
        }

        /// <summary>
        /// Each frame it records the highest Approach01 and whether the cinematic ever ran. Before
        /// contact, it holds Throttle and waits up to 30 s. After contact, it passes only if
        /// Approach01 falls below ApproachSettled with a peak of at least 0.9, no cinematic and an
        /// ease of 4 s or less. It fails if the ease is still unsettled after 5 s. For example,
        /// contact at t=12 and settling at t=15 give eased 3, a pass if the peak was 0.95; settling
        /// at t=16.5 gives 4.5, which is reported as a fail.
        /// </summary>
        private void RunApproach(float dt)
        {
            if (_follow == null) return;
            float approach = _follow.Approach01;
            if (approach > _approachPeak) _approachPeak = approach;
            if (_follow.CinematicActive) _approachCinematicFired = true;

            if (!_contactReceived)
            {
                // Rise is held only while the wyrm's depth is anything other than Surface;
                // Throttle is held throughout.
                bool submerged = _wyrm.Depth != DepthState.Surface;
                WyrmController.Scripted = new WyrmController.ScriptedControls { Throttle = true, Rise = submerged };
                if (_benchTimer > 30f)
                    Finish(false, $"timeout after 30s with no contact (approach peak {_approachPeak:0.00})");
                return;
            }

            // A negative _approachContactTime marks contact as not yet recorded, so this block
            // runs on the first frame after contact only.
            if (_approachContactTime < 0f)
            {
                // At the first contact all scripted input drops: the wyrm pauses until the bench exits.
                _approachContactTime = _benchTimer;
                WyrmController.Scripted = default(WyrmController.ScriptedControls);
                LogInfo($"contact at t={_benchTimer:0.00}s, approach peak {_approachPeak:0.00}");
            }

            // The number of seconds since first contact, checked against the 4 s pass limit and
            // the 5 s give-up limit.
            float eased = _benchTimer - _approachContactTime;
            if (approach < ApproachSettled)
            {
                bool peakOk = _approachPeak >= 0.9f && !_approachCinematicFired && eased <= 4f;
                Finish(peakOk, $"peak {_approachPeak:0.00} (min 0.9), cinematic fired {_approachCinematicFired}, eased out in {eased:0.00}s (max 4)");
            }
            else if (eased > 5f)
            {
                Finish(false, $"ease never settled: Approach01 still {approach:0.00} {eased:0.00}s after contact (peak {_approachPeak:0.00})");
            }
        }

        /// <summary>Runs one gathering update with the gather input held and reports whether the save data stayed unchanged.</summary>
        private bool ProbeResourceInputBlocked()
        {
            // With no active gathering, this returns false, which both callers treat as a failed
            // check.
            ResourceGathering active = ResourceGathering.Active;
            if (active == null) return false;
            // The whole save data is serialized before and after, so any field the update writes
            // shows up as a changed string.
            string before = JsonUtility.ToJson(RunPersistence.Data);
            var previousScripted = WyrmController.Scripted;
            try
            {
                WyrmController.Scripted = new WyrmController.ScriptedControls { Gather = true };
                // Update is called directly so that one gathering frame runs right now, in the
                // same frame as the pause or resume. If the method is not found, GetMethod returns
                // null and the Invoke throws.
                var update = typeof(ResourceGathering).GetMethod("Update", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                update.Invoke(active, null);
                return before == JsonUtility.ToJson(RunPersistence.Data);
            }
            finally { WyrmController.Scripted = previousScripted; }
        }

        /// <summary>
        /// Builds a partial cargo state by actually running the gathering. The wyrm is teleported
        /// to the first site's source and ticked for 1 s, then to the site's bed and ticked for 0.4
        /// s. The private depth field is set to Surface after each teleport, so both ticks run at
        /// the surface. The site's cycle must end with exactly 2 carried and 2 delivered, within
        /// 0.001, or it throws. Its JSON is kept so that the retry step and the Continue step can
        /// compare against it.
        /// </summary>
        private void SeedFlowResourceCargo()
        {
            var active = ResourceGathering.Active;
            var wyrm = UnityEngine.Object.FindAnyObjectByType<WyrmController>();
            var site = active.Sites[0];
            var depthField = typeof(WyrmController).GetField("_depthState", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            WyrmReflect.Teleport(wyrm, site.sourcePosition, 0f, 0f);
            depthField.SetValue(wyrm, DepthState.Surface);
            active.Tick(1f, true);
            WyrmReflect.Teleport(wyrm, site.bed.transform.position, 0f, 0f);
            depthField.SetValue(wyrm, DepthState.Surface);
            active.Tick(0.4f, true);
            if (Mathf.Abs(site.cycle.carried - 2f) > 0.001f || Mathf.Abs(site.cycle.delivered - 2f) > 0.001f)
                throw new InvalidOperationException("Resource save fixture did not create partial cargo and delivery");
            _flowResourceSnapshot = JsonUtility.ToJson(site.cycle);
            LogInfo("L2 save fixture: actual transfers produced 2 carried, 2 delivered, 6 remaining; explicit near-site positioning");
        }

        /// <summary>
        /// The flow state machine is advanced once per call. It runs steps 0 to 9 in order, then
        /// 10, which loops back to step 2 for the next scenario until scenario 3 passes. For
        /// scenario 1 only, step 9 detours once through step 11, which then sets _flowStep to
        /// AudioStepResurface.
        /// </summary>
        private void RunFlowBench()
        {
            var flow = GameFlow.Instance;
            var state = GameFlow.Current;
            // Until GameFlow exists, the bench waits, and it fails once the total bench time
            // passes 20 s.
            if (flow == null) { if (_benchTimer > 20f) Finish(false, "GameFlow never appeared"); return; }
            // Each step gets 20 s from _flowStepStarted, which Advance and every direct step
            // assignment reset.
            if (_benchTimer - _flowStepStarted > 20f)
            { Finish(false, $"step {_flowStep} timed out in state {state}"); return; }
            switch (_flowStep)
            {
                case 0:
                    // The boot step accepts either the trailer or the menu and keeps waiting in
                    // any other state.
                    if (state == GameFlow.State.Trailer || state == GameFlow.State.Menu)
                    { LogInfo($"boot state {state}"); flow.ShowMenu(); Advance(); }
                    break;
                case 1:
                    if (Expect(state, GameFlow.State.Menu)) { flow.ShowLevelSelect(); Advance(); }
                    break;
                // Checks that a locked row does nothing and that the scenario's own row has no
                // uGUI navigation. It then presses the row by pointer, by submit and through
                // StartLevel, and expects Loading with the LoadingCanvas shown and no
                // WyrmController yet built in this same frame.
                case 2:
                {
                    if (!Expect(state, GameFlow.State.LevelSelect)) break;
                    // Headless-only deterministic setup.
                    if (Application.isBatchMode)
                    { RunPersistence.Data.highestScenarioReached = 3; RunPersistence.Data.traits.Add("jaw"); }
                    // The choice counter is reset per scenario, because steps 4 and 5 count
                    // evolution callbacks against zero and one.
                    _flowChoiceCount = 0;
                    flow.ShowLevelSelect();
                    var rowButtons = FindAnyObjectByType<LevelSelectView>().GetComponentsInChildren<Button>();
                    // Array.Find returns null if no row has this name, and the click on the next
                    // line would then throw.
                    Button locked = Array.Find(rowButtons, b => b.name == "Level8");
                    PointerEventData bench = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
                    locked.OnPointerClick(bench);
                    if (GameFlow.Current != GameFlow.State.LevelSelect)
                    { Finish(false, "locked row activated the previously highlighted level"); break; }
                    int benchRow = LevelLadder.RowForScenario(_flowScenario);
                    Button unlocked = Array.Find(rowButtons, b => b.name == "Level" + benchRow);
                    if (unlocked.navigation.mode != Navigation.Mode.None)
                    { Finish(false, "uGUI keyboard navigation competes with MenuList"); break; }
                    // The Stopwatch only feeds the log line; no limit is checked against it.
                    var activationClock = Stopwatch.StartNew();
                    unlocked.OnPointerClick(bench);
                    activationClock.Stop();
                    LogInfo($"L{_flowScenario + 1} pointer start returned after {activationClock.Elapsed.TotalSeconds:F3}s wall time");
                    // The row's second committed input must not replay during loading.
                    unlocked.OnSubmit(new BaseEventData(EventSystem.current));
                    // StartLevel is a third activation in the same frame. Step 3 requires exactly
                    // one WyrmController, so an extra world built by any of the three would fail
                    // there.
                    flow.StartLevel(_flowScenario);
                    if (GameFlow.Current != GameFlow.State.Loading || GameObject.Find("LoadingCanvas") == null)
                    { Finish(false, "pointer start did not present loading before world construction"); break; }
                    if (FindObjectsByType<WyrmController>(FindObjectsSortMode.None).Length != 0)
                    { Finish(false, "world construction blocked the activation frame"); break; }
                    Advance();
                    break;
                }
                case 3:
                    // While the state is still Loading, the step waits. Once loading ends, the
                    // count of exactly one wyrm is checked before the Playing state.
                    if (state != GameFlow.State.Loading)
                    {
                        if (FindObjectsByType<WyrmController>(FindObjectsSortMode.None).Length != 1)
                        { Finish(false, "duplicate activation constructed more than one player/world"); break; }
                        if (!Expect(state, GameFlow.State.Playing)) break;
                        if (FindAnyObjectByType<WyrmController>() == null) break;
                        if (RunPersistence.Data.scenarioIndex != _flowScenario)
                        { Finish(false, $"scenarioIndex {RunPersistence.Data.scenarioIndex} after StartLevel({_flowScenario})"); break; }
                        // The prey count at the start is the baseline for the roster checks in
                        // step 5 and in FreshFlowObjectives.
                        _flowInitialPrey = ScenarioDirector.PreyRemaining;
                        LogInfo($"L{_flowScenario + 1} ordinary start; roster {_flowInitialPrey}");
                        if (WyrmController.Autopilot)
                        { Finish(false, "normal level start retained attract-mode autopilot"); break; }
                        // The cargo is seeded before pausing, so the paused input probe has a
                        // nonzero ledger to protect.
                        if (_flowScenario == 1) SeedFlowResourceCargo();
                        flow.TogglePause();
                        Advance();
                    }
                    break;
                case 4:
                    // Step 4 runs in the paused frame. The same frame then resumes, so the second
                    // Choose and the second resource probe test the resume frame itself. The
                    // counter must stay at 0 through both.
                    if (Expect(state, GameFlow.State.Paused))
                    {
                        if (Time.timeScale != 0f)
                        { Finish(false, $"timeScale {Time.timeScale} while paused"); break; }
                        if (_flowScenario == 1 && !ProbeResourceInputBlocked())
                        { Finish(false, "Paused F changed resource ledger"); break; }
                        // The callback only increments _flowChoiceCount, which lets each Choose
                        // call be counted.
                        _flowChoiceProbe = EvolutionChoiceView.Show(_ => _flowChoiceCount++);
                        ProbeEvolutionChoice();
                        if (_flowChoiceCount != 0)
                        { Finish(false, "paused evolution consumed a choice"); break; }
                        flow.TogglePause();
                        ProbeEvolutionChoice();
                        if (_flowChoiceCount != 0)
                        { Finish(false, "resume-frame evolution consumed a choice"); break; }
                        if (_flowScenario == 1 && !ProbeResourceInputBlocked())
                        { Finish(false, "Resume-frame F changed resource ledger"); break; }
                        Advance();
                    }
                    break;
                case 5:
                    // On the next Playing frame, two Choose calls must fire the callback exactly
                    // once in total.
                    if (Expect(state, GameFlow.State.Playing))
                    {
                        if (Time.timeScale != 1f)
                        { Finish(false, $"timeScale {Time.timeScale} after resume"); break; }
                        ProbeEvolutionChoice();
                        ProbeEvolutionChoice();
                        if (_flowChoiceCount != 1)
                        { Finish(false, $"unpaused evolution callback count {_flowChoiceCount}, expected exactly one"); break; }
                        LogInfo("evolution ignores paused/resume frame; later choice fires exactly once");
                        // The world object and the save JSON are captured here, so step 8 can
                        // prove the retry built a new world and left the save unchanged.
                        _flowPreviousWorld = FindAnyObjectByType<CinderGame>();
                        _flowRetrySave = JsonUtility.ToJson(RunPersistence.Data);
                        if (_flowScenario == 0)
                        {
                            var checklist = FindAnyObjectByType<TeachingChecklist>();
                            typeof(TeachingChecklist).GetMethod("CompleteCurrentGoal",
                                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                                .Invoke(checklist, null);
                            // One completion must move the checklist to the "Dive:" goal. Two more
                            // completions and an Update must then reach "Feed:" with a goal
                            // position.
                            if (!TeachingChecklist.CurrentGoalText.StartsWith("Dive:"))
                            { Finish(false, "fixture did not advance checklist before death"); break; }
                            var teaching = FindAnyObjectByType<TeachingChecklist>();
                            var complete = typeof(TeachingChecklist).GetMethod("CompleteCurrentGoal",
                                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                            complete.Invoke(teaching, null);
                            complete.Invoke(teaching, null);
                            var update = typeof(TeachingChecklist).GetMethod("Update",
                                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                            update.Invoke(teaching, null);
                            if (!TeachingChecklist.HasGoalPosition || !TeachingChecklist.CurrentGoalText.StartsWith("Feed:"))
                            { Finish(false, "food lesson has no objective destination"); break; }
                            Edible goalEdible = null;
                            // The loop does not break, so if several clusters lie within 0.01 of
                            // the goal, the last one in Edible.Live is used.
                            foreach (var edible in Edible.Live)
                            {
                                if (edible != null && !edible.Consumed
                                    && (edible.name.StartsWith("AshreedCluster") || edible.name.StartsWith("EmberBulbCluster"))
                                    && Vector3.Distance(edible.transform.position, TeachingChecklist.GoalWorldPosition) < 0.01f)
                                    goalEdible = edible;
                            }
                            if (goalEdible == null) { Finish(false, "food marker does not point to edible flora"); break; }
                            var goalPosition = goalEdible.transform.position;
                            goalEdible.ConsumeSwallow(FindAnyObjectByType<WyrmController>().HeadPosition);
                            update.Invoke(teaching, null);
                            // After the goal flora is eaten and Update runs, a goal position must
                            // still exist and must have moved at least 0.01 away.
                            if (!TeachingChecklist.HasGoalPosition || Vector3.Distance(goalPosition, TeachingChecklist.GoalWorldPosition) < 0.01f)
                            { Finish(false, "food marker did not leave consumed flora"); break; }
                            LogInfo("food guidance points to real flora and retargets after consumption");
                        }
                        else if (_flowScenario == 1)
                        {
                            var checklist = FindAnyObjectByType<TeachingChecklist>();
                            typeof(TeachingChecklist).GetMethod("CompleteCurrentGoal",
                                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                                .Invoke(checklist, null);
                            if (!checklist.CrossingComplete)
                            { Finish(false, "L2 fixture did not complete crossing"); break; }
                        }
                        else
                        {
                            Edible prey = null;
                            foreach (var edible in Edible.Live)
                                if (edible != null && edible.VictoryPrey && !edible.Consumed) { prey = edible; break; }
                            if (prey == null) { Finish(false, "combat retry fixture has no prey"); break; }
                            prey.ConsumeSwallow(FindAnyObjectByType<WyrmController>().HeadPosition);
                            ScenarioDirector.ReportPreyConsumed();
                            if (ScenarioDirector.PreyRemaining >= _flowInitialPrey)
                            { Finish(false, "combat fixture did not reduce roster"); break; }
                            // The save is captured again after the prey is consumed, so step 8
                            // compares against the state that includes this kill.
                            _flowRetrySave = JsonUtility.ToJson(RunPersistence.Data);
                        }
                        // Death goes through the runner's own method rather than a re-implemented one.
                        typeof(RunFlow).GetMethod("BeginDeath",
                            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                            .Invoke(FindAnyObjectByType<RunFlow>(), null);
                        Advance();
                    }
                    break;
                case 6:
                    // Step 6 dismisses the summary while paused and again in the resume frame.
                    // Both times the reload target must stay Boot and the world object must stay
                    // the same.
                    if (GameObject.Find("RunSummaryHUD") == null)
                    { Finish(false, "death summary missing"); break; }
                    flow.TogglePause();
                    ProbeSummaryDismissal();
                    if (GameFlow.ReloadTarget != GameFlow.State.Boot || FindAnyObjectByType<CinderGame>() != _flowPreviousWorld)
                    { Finish(false, "paused summary initiated reload"); break; }
                    flow.TogglePause();
                    ProbeSummaryDismissal();
                    if (GameFlow.ReloadTarget != GameFlow.State.Boot || FindAnyObjectByType<CinderGame>() != _flowPreviousWorld)
                    { Finish(false, "resume-frame summary initiated reload"); break; }
                    Advance();
                    break;
                case 7:
                    // On a later unpaused frame, the dismissal is expected to start the retry
                    // reload, which step 8 then checks.
                    ProbeSummaryDismissal();
                    LogInfo("summary ignores paused/resume frame; later dismissal retries");
                    Advance();
                    break;
                case 8:
                    // Step 8 waits until a CinderGame other than the captured one exists and a
                    // wyrm is present.
                    if (Expect(state, GameFlow.State.Playing))
                    {
                        var newWorld = FindAnyObjectByType<CinderGame>();
                        var wyrm = FindAnyObjectByType<WyrmController>();
                        if (newWorld != null && newWorld != _flowPreviousWorld && wyrm != null)
                        {
                            // A fresh retry needs an enabled wyrm above 99% life, the same
                            // scenario index, reset objectives and no summary HUD.
                            bool fresh = wyrm.enabled && wyrm.LifeRemaining01 > .99f
                                && RunPersistence.Data.scenarioIndex == _flowScenario
                                && FreshFlowObjectives()
                                && GameObject.Find("RunSummaryHUD") == null;
                            bool unchanged = JsonUtility.ToJson(RunPersistence.Data) == _flowRetrySave;
                            if (!fresh || !unchanged)
                            { Finish(false, $"retry fresh={fresh} savePreserved={unchanged}"); break; }
                            if (_flowScenario == 1 && (ResourceGathering.Active == null || JsonUtility.ToJson(ResourceGathering.Active.Sites[0].cycle) != _flowResourceSnapshot))
                            { Finish(false, "Death/retry lost partial cargo or delivery"); break; }
                            LogInfo($"L{_flowScenario + 1} retry rebuilt world in Playing; fresh objectives/life and unchanged save");
                            // ProbeExitSave reports its own failure and leaves the flow reloading
                            // to Menu, which step 9 expects.
                            if (!ProbeExitSave(flow)) break;
                            Advance();
                        }
                    }
                    break;
                case 9:
                    if (Expect(state, GameFlow.State.Menu))
                    {
                        // The menu must come back with a timeScale of 1 and with audio not paused.
                        if (Time.timeScale != 1f || AudioListener.pause) { Finish(false, "menu reload left pause active"); break; }
                        if (Application.isBatchMode)
                        {
                            // Throwaway profile only: a menu-only flush must leave the existing profile bytes untouched.
                            string memorySave = File.ReadAllText(SaveStash.SavePath);
                            bool oldSuppression = RunPersistence.SuppressWrites;
                            try
                            {
                                File.WriteAllText(SaveStash.SavePath, "unreadable profile retained for recovery");
                                RunPersistence.SuppressWrites = false;
                                GameFlow.FlushActiveRunSave();
                                // The flush runs with writes allowed, yet the unreadable marker
                                // text must still be on disk afterward.
                                if (File.ReadAllText(SaveStash.SavePath) != "unreadable profile retained for recovery")
                                { Finish(false, "menu-only flush overwrote existing profile bytes"); break; }
                                LogInfo("menu-only flush preserves existing profile bytes");
                            }
                            finally
                            {
                                RunPersistence.SuppressWrites = oldSuppression;
                                File.WriteAllText(SaveStash.SavePath, memorySave);
                            }
                        }
                        // The flag limits the Continue detour to one visit per bench run.
                        if (_flowScenario == 1 && !_flowResourceContinueChecked)
                        {
                            // Fresh-launch equivalent: load from disk, then commit one real Continue.
                            RunPersistence.Load();
                            // Row0 is the first menu row, and its label must begin with "Continue"
                            // after the save is reloaded from disk.
                            var continueButton = Array.Find(FindAnyObjectByType<MainMenuView>().GetComponentsInChildren<Button>(), b => b.name == "Row0");
                            if (continueButton == null || !continueButton.GetComponentInChildren<Text>().text.StartsWith("Continue"))
                            { Finish(false, "Saved resource run has no Continue action"); break; }
                            continueButton.OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
                            _flowStep = 11;
                            _flowStepStarted = _benchTimer;
                            break;
                        }
                        flow.ReloadInto(GameFlow.State.LevelSelect);
                        Advance();
                    }
                    break;
                case 11:
                    // Step 11 waits out Loading, then compares the loaded site's cycle JSON with
                    // the snapshot taken when the cargo was seeded.
                    if (state != GameFlow.State.Loading && Expect(state, GameFlow.State.Playing))
                    {
                        var active = ResourceGathering.Active;
                        if (active == null || JsonUtility.ToJson(active.Sites[0].cycle) != _flowResourceSnapshot)
                        { Finish(false, "Continue failed to reconstruct partial resource ledger from disk"); break; }
                        _flowResourceContinueChecked = true;
                        LogInfo("Continue pointer action loaded disk cargo: 2 carried, 2 delivered, 6 remaining");
                        flow.ReloadInto(GameFlow.State.LevelSelect);
                        // Setting the step directly restarts the 20 s timeout for the step that
                        // follows.
                        _flowStep = AudioStepResurface;
                        _flowStepStarted = _benchTimer;
                    }
                    break;
                case 10:
                    // The LevelSelectView object must exist as well as the state, so the view is
                    // built before the next scenario begins.
                    if (Expect(state, GameFlow.State.LevelSelect) && GameObject.Find("LevelSelectView") != null)
                    {
                        if (_flowScenario < 3)
                        { _flowScenario++; _flowStep = 2; _flowStepStarted = _benchTimer; }
                        else Finish(true,
                            "L1-L4: menu -> level select -> play -> pause/resume -> death/retry -> fresh same level -> menu/ladder reload");
                    }
                    break;
            }
        }

        /// <summary>
        /// Defines what a fresh objective state means for each scenario. Scenario 0 needs an
        /// incomplete checklist on the "Turn:" goal. Scenario 1 needs no crossing, no completed
        /// beds and the L2 guidance view. Every other scenario needs no victory and the full
        /// starting roster, and that roster must be above zero.
        /// </summary>
        private bool FreshFlowObjectives()
        {
            if (_flowScenario == 0) return !TeachingChecklist.ChecklistComplete && TeachingChecklist.CurrentGoalText.StartsWith("Turn:");
            if (_flowScenario == 1)
            {
                var checklist = FindAnyObjectByType<TeachingChecklist>();
                return checklist != null && !checklist.CrossingComplete && checklist.CompletedBedCount == 0 && !TeachingChecklist.ChecklistComplete
                    && FindAnyObjectByType<L2GuidanceView>() != null;
            }
            return !ScenarioDirector.VictoryReached && ScenarioDirector.PreyRemaining == _flowInitialPrey && _flowInitialPrey > 0;
        }

        /// <summary>
        /// The disk check runs only in batch mode, against a save file named for this process's id.
        /// It saves a bed bloom of 0.21 and then sets 0.31 without saving, so the save data and the
        /// file differ. It then leaves the level and requires the file text to equal the pending
        /// JSON. Outside batch mode it only leaves to the menu and returns true.
        /// </summary>
        private bool ProbeExitSave(GameFlow flow)
        {
            string saveName = "flow-save-" + Process.GetCurrentProcess().Id + ".json";
            if (!Application.isBatchMode)
            { LogInfo("exit-save disk probe skipped outside isolated batch run"); flow.TogglePause(); flow.ReloadInto(GameFlow.State.Menu); return true; }
            if (Path.GetFileName(SaveStash.SavePath) != saveName)
            { Finish(false, "exit-save probe requires its isolated batch path"); return false; }
            var bed = FindAnyObjectByType<GlassBed>();
            if (bed == null)
            { Finish(false, "exit-save probe has no crystal bed"); return false; }

            // Write suppression is turned off for the probe and restored in the finally block on
            // every return path.
            bool oldSuppression = RunPersistence.SuppressWrites;
            try
            {
                RunPersistence.SuppressWrites = false;
                var set = typeof(GlassBed).GetMethod("SetBloom",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                set.Invoke(bed, new object[] { 0.21f, true });
                RunPersistence.Save();
                set.Invoke(bed, new object[] { 0.31f, true });
                string pending = JsonUtility.ToJson(RunPersistence.Data);
                // The file must differ from the pending JSON here; otherwise the later equality
                // would not prove that leaving the level wrote anything.
                if (File.ReadAllText(SaveStash.SavePath) == pending)
                { Finish(false, "exit-save probe did not create a pending bed change"); return false; }

                // Both branches toggle pause before reloading into the menu.
                flow.TogglePause();
                flow.ReloadInto(GameFlow.State.Menu);
                if (File.ReadAllText(SaveStash.SavePath) != pending)
                { Finish(false, "leaving level lost pending crystal-bed change"); return false; }
                LogInfo("leaving level flushed pending crystal-bed change to isolated save");
                return true;
            }
            finally { RunPersistence.SuppressWrites = oldSuppression; }
        }

        /// <summary>
        /// Calls the private Choose on the view opened in step 4, always with "body", so
        /// _flowChoiceProbe must have been set first.
        /// </summary>
        private void ProbeEvolutionChoice()
        {
            typeof(EvolutionChoiceView).GetMethod("Choose",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(_flowChoiceProbe, new object[] { "body" });
        }

        /// <summary>
        /// Calls the private summary dismissal on the first RunFlow found, the same handler a
        /// player's dismissal would reach.
        /// </summary>
        private void ProbeSummaryDismissal()
        {
            typeof(RunFlow).GetMethod("OnSummaryDismissed",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(FindAnyObjectByType<RunFlow>(), null);
        }

        /// <summary>
        /// Moves to the next step and restarts the 20 s step timeout.
        /// </summary>
        private void Advance() { _flowStep++; _flowStepStarted = _benchTimer; }

        /// <summary>
        /// This is a plain equality test and reports nothing. On a mismatch the caller waits, and
        /// only the step timeout ends the wait.
        /// </summary>
        private bool Expect(GameFlow.State actual, GameFlow.State expected)
        {
            if (actual == expected) return true;
            return false;
        }
    }
}
