/*
 * Runs a per-level tutorial checklist. Each frame, Update first asks UpdateTutorialPanel whether a
 * menu or L1's opening controls card has the turn. If not, it ticks the current goal for a 0–1
 * progress value, feeds the stall timer, and advances the cursor once progress reaches 1.
 * BeginGoal resets the state of the goal it starts, and CompleteCurrentGoal saves a resume
 * checkpoint before calling it. After the last goal, AllGoalsComplete plays the level's ending and
 * then sets ChecklistComplete. Results go out through static properties and
 * SenseRingHUD.ChecklistHintOverride for HUD code to read, so Attach must run after
 * ScenarioDirector.Active is set, because Init reads its Index.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Cinder.Flow;

namespace Cinder
{
    /// <summary>The teaching checklist for the first two levels: an ordered list of goals
    /// scored from simulation events and driven by IWyrmState. L1 opens with a controls card;
    /// completing a level's goals plays that level's finale. A saved checkpoint resumes the
    /// checklist mid-way.</summary>
    public sealed class TeachingChecklist : MonoBehaviour
    {
        /// <summary>True while the tutorial's centre card is on screen.</summary>
        public static bool TutorialPanelVisible { get; private set; }

        /// <summary>
        /// Built only by BuildTutorialPanel, so this stays null in L2, in a level resumed from a
        /// checkpoint, and outside play mode. UpdateTutorialPanel and UpdateHintLine both branch on
        /// that null.
        /// </summary>
        private Canvas _tutorialCanvas;
        private CanvasGroup _cardGroup;
        private Image _cardPanel;
        private Text _tutorialTitle, _tutorialInstruction;

        // Step title shows for CardSeconds, fades over CardFadeSeconds.
        private const float CardSeconds = 6f, CardFadeSeconds = 0.5f;
        /// <summary>
        /// The title the card was last timed for; a different StepTitle restarts the CardSeconds
        /// timer.
        /// </summary>
        private string _cardTitle;
        /// <summary>
        /// Time.time at which the card finishes fading out. Starting at -1 makes the computed alpha
        /// 0 until the first title arrives.
        /// </summary>
        private float _cardUntil = -1f;
        private bool _cardForStall;           // card shows the live hint line too
        /// <summary>
        /// Horizontal head-to-target distance when the crossing goal began. StallSignal divides by
        /// it to turn distance into a 0–1 value.
        /// </summary>
        private float _crossingStartDistance;

        // L1's opening controls card: movement keys tried (bit per key), then the ascend step.
        private int _movementKeys;
        /// <summary>
        /// 0 while the movement keys are being tried, 1 once all four have been pressed and the
        /// ascend step is showing.
        /// </summary>
        private int _controlsStage;
        private bool _showBasicControls;
        /// <summary>
        /// Latched: one press of E, or Shift held on any frame, keeps this true until the surface
        /// is reached.
        /// </summary>
        private bool _ascendPressed;

        /// <summary>
        /// Goals are scored in list order; the enum's own order is not used.
        /// </summary>
        private enum GoalId { Turn, Dive, Leap, Feed, Coil, Crossing, Coil3 }

        // L1 and L2 are two separate ordered goal lists. L1 feeds where its trail ends, right after
        // the first swim; L2 goes from the crossing straight to its beds.
        private static readonly GoalId[] L1Goals = { GoalId.Turn, GoalId.Feed, GoalId.Dive, GoalId.Leap, GoalId.Coil };
        /// <summary>
        /// Init chooses this list when the scenario index is 1. CrossingComplete and
        /// CompleteCurrentGoal treat cursor 1, Coil3, as the point past the crossing.
        /// </summary>
        private static readonly GoalId[] L2Goals = { GoalId.Crossing, GoalId.Coil3 };

        // Each text opens with its goal's key ("Dive: …"), as the live texts the goals tick do.
        private static readonly Dictionary<GoalId, string> GoalText = new()
        {
            [GoalId.Turn] = "Turn: swim along the ash",
            [GoalId.Dive] = $"Dive: {DiveDepthMeters:F0} m below the surface — hold Space or Ctrl",
            [GoalId.Leap] = "Leap: hold Shift at depth; release near the surface to erupt",
            [GoalId.Feed] = "Feed: find three nearby plants and swim into each — keep moving from wild food to wild food",
            [GoalId.Coil] = "Coil: circle the glass bed near the surface — hold A or D along its loop",
            [GoalId.Crossing] = "Cross: reach the far shore",
            [GoalId.Coil3] = "Reach each glass-bed site and bring it to visible growth — complete all three",
        };

        /// <summary>
        /// Builds the bottom-centre card: a translucent panel holding a title label and an
        /// instruction label, both with a drop shadow. The basics flag chooses whether the controls
        /// card runs before the first goal.
        /// </summary>
        private void BuildTutorialPanel(bool basics)
        {
            _showBasicControls = basics;
            _tutorialCanvas = UiKit.CreateCanvas(transform, "Tutorial controls", 150);
            // With the raycaster off, the card takes no pointer input, so it cannot block clicks
            // meant for anything behind it.
            _tutorialCanvas.GetComponent<GraphicRaycaster>().enabled = false;
            // The CanvasGroup's alpha is what UpdateTutorialPanel fades; the labels themselves are
            // never faded.
            _cardGroup = _tutorialCanvas.gameObject.AddComponent<CanvasGroup>();
            var panel = UiKit.FullscreenImage(_tutorialCanvas.transform, "Control card",
                new Color(0.12f, 0.115f, 0.1f, 0.52f));
            _cardPanel = panel;
            panel.sprite = null; panel.type = Image.Type.Sliced; panel.pixelsPerUnitMultiplier = 0.35f;
            // This is the two-line layout. UpdateTutorialPanel re-places the panel every frame it
            // is shown, shrinking it when there is no instruction line.
            UiKit.Place(panel.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 95f), new Vector2(860f, 190f));
            _tutorialTitle = UiKit.Label(panel.transform, "Action", "", 32, TextAnchor.MiddleCenter, UiKit.BoneWhite);
            UiKit.Place(_tutorialTitle.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, 42f), new Vector2(800f, 50f));
            _tutorialInstruction = UiKit.Label(panel.transform, "Controls", "", 27, TextAnchor.MiddleCenter, UiKit.BoneWhite);
            foreach (var text in new[] { _tutorialTitle, _tutorialInstruction })
            {
                var shadow = text.gameObject.AddComponent<Shadow>();
                shadow.effectColor = new Color(0.035f, 0.03f, 0.025f, 0.8f);
                shadow.effectDistance = new Vector2(0f, -1.5f);
            }
            UiKit.Place(_tutorialInstruction.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, -22f), new Vector2(800f, 90f));
        }

        /// <summary>
        /// Seconds without measurable progress before a stall is flagged in L1. L2 waits longer
        /// because its gathering work moves the stall signal more slowly.
        /// </summary>
        private const float StallHintSeconds = 12f;
        private const float L2StallHintSeconds = 20f;
        private float _stallTimer;
        /// <summary>
        /// The highest stall signal seen since the goal began. Only a value above this counts as
        /// new progress.
        /// </summary>
        private float _lastStallProgress;
        private bool _stalled;

        /// <summary>
        /// Returns true when the goal must not tick this frame: while a menu or blocked input hides
        /// the card, or while the controls card is running. Returns false while the step card is
        /// merely showing or fading, so goals keep scoring underneath it.
        /// </summary>
        private bool UpdateTutorialPanel()
        {
            // Bits follow the keys array below (W=0, A=1, S=2, D=3). A key already pressed is
            // tinted and ticked.
            string Key(int i, string name) => (_movementKeys & (1 << i)) != 0 ? $"<color=#EDB973>{name} ✓</color>" : name;
            if (_tutorialCanvas == null) return false;
            // A pause/options menu must own the feedback space; restore the tutorial after it closes.
            bool overlay = GameFlow.Current != GameFlow.State.Playing || GameFlow.RunInputBlocked || ChecklistComplete;
            // The canvas is hidden, not destroyed, so the card comes back by itself once play
            // resumes.
            if (overlay) { _tutorialCanvas.gameObject.SetActive(false); TutorialPanelVisible = false; return true; }
            // When WyrmController.Scripted has a value, the controls card is dropped and the
            // current goal begins at once.
            if (_showBasicControls && WyrmController.Scripted.HasValue)
            {
                _showBasicControls = false;
                BeginGoal(_goals[_cursor]);
            }
            if (_showBasicControls)
            {
                _tutorialCanvas.gameObject.SetActive(true);
                TutorialPanelVisible = true;
                _cardGroup.alpha = 1f;
                // While the controls card runs, guidance markers, goal text and the hint override
                // are all blanked. BeginGoal puts the goal text back when the card ends.
                HasGoalPosition = false;
                CurrentGoalText = "";
                SenseRingHUD.ChecklistHintOverride = null;

                // The four keys can be pressed in any order and each only needs to be pressed
                // once. For example, W then D sets bits 0 and 3, which gives 9.
                if (_controlsStage == 0)
                {
                    var keys = new[] { KeyCode.W, KeyCode.A, KeyCode.S, KeyCode.D };
                    for (int i = 0; i < keys.Length; i++)
                        if (Input.GetKeyDown(keys[i])) _movementKeys |= 1 << i;
                    _tutorialTitle.text = "Try each movement key";
                    _tutorialInstruction.text =
                        Key(0, "W — forward") + "    " + Key(2, "S — reverse") + "\n" + Key(1, "A — turn left") + "    " + Key(3, "D — turn right");
                    // 15 is all four bits set, so the ascend step starts on the next frame.
                    if (_movementKeys == 15) _controlsStage = 1;
                    return true;
                }

                _ascendPressed |= Input.GetKeyDown(KeyCode.E) || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                _tutorialTitle.text = "Reach the surface";
                _tutorialInstruction.text = "Press E to erupt upward\nHold Shift for a gentle rise";
                // Both conditions must hold together: an ascend input at some point, and the wyrm
                // now at the surface or in the air. Surfacing without ever pressing the keys does
                // not end the card.
                bool ready = _wyrm.Depth == DepthState.Surface || _wyrm.Depth == DepthState.Airborne;
                if (!_ascendPressed || !ready) return true;
                _showBasicControls = false;
                // BeginGoal runs again here because the card blanked CurrentGoalText and the hint
                // override. It also resets the goal's state from where the wyrm is now.
                BeginGoal(_goals[_cursor]);
            }

            // The centre card shows each new step's title, and the live hint line when the player stalls.
            string title = StepTitle();
            // A new step title restarts the timer and shows the title alone.
            if (title != _cardTitle) { _cardTitle = title; _cardUntil = Time.time + CardSeconds; _cardForStall = false; }
            // A stall waits until any card still showing has finished. It then reopens the card
            // with the live hint line and clears the stall, so the next hint needs another full
            // stall period.
            if (_stalled && Time.time >= _cardUntil) { _cardUntil = Time.time + CardSeconds; _cardForStall = true; _stalled = false; _stallTimer = 0f; }
            float remaining = _cardUntil - Time.time;
            // The first factor fades the card out over its last half second and the second fades
            // it in over its first. With CardSeconds 6: at 5.75 s remaining alpha is 0.5, at 3 s
            // it is 1, and at 0.25 s it is 0.5.
            float alpha = Mathf.Clamp01(remaining / CardFadeSeconds) * Mathf.Clamp01((CardSeconds - remaining) / CardFadeSeconds);
            bool show = alpha > 0.001f;
            _cardGroup.alpha = alpha;
            if (_tutorialCanvas.gameObject.activeSelf != show) _tutorialCanvas.gameObject.SetActive(show);
            TutorialPanelVisible = show;
            if (!show) return false;
            _tutorialTitle.text = title;
            // On a stall card the instruction line mirrors the goal's live text as it updates; on
            // a step card it stays empty.
            _tutorialInstruction.text = _cardForStall ? CurrentGoalText : "";
            bool lines = _tutorialInstruction.text.Length > 0;
            // With a hint line the panel is 860×190 at height 95. With a title alone it shrinks to
            // 560×76 at height 70, and the title is recentred to match.
            UiKit.Place(_cardPanel.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, lines ? 95 : 70), new Vector2(lines ? 860 : 560, lines ? 190 : 76));
            UiKit.Place(_tutorialTitle.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, lines ? 42 : 0), new Vector2(lines ? 800 : 520, 50));
            return false;
        }

        /// <summary>
        /// A short imperative for the card. During Coil3, when ResourceGathering is active, the
        /// title follows its carry state instead of the goal.
        /// </summary>
        private string StepTitle()
        {
            var goal = _goals[_cursor];
            if (goal == GoalId.Coil3 && ResourceGathering.Active != null)
            {
                var gathering = ResourceGathering.Active;
                // No target means the gathering loop has nothing to do right now, so the card asks
                // the player to wait.
                if (!gathering.HasTarget) return "Rest — the garden is growing";
                if (gathering.Returning) return gathering.CarryKind == GatheredMaterial.Brine ? "Pour the water into the garden pool" : "Bring it to the garden";
                return gathering.CarryKind == GatheredMaterial.Crystal ? "Gather crystal" : gathering.CarryKind == GatheredMaterial.Felt ? "Gather fiber" : "Drink from the far pool";
            }
            return goal switch
            {
                GoalId.Turn => "Swim across the ash",
                GoalId.Dive => "Dive under the ridge",
                GoalId.Leap => "Erupt into the open",
                GoalId.Feed => "Swim through the ember bulbs",
                GoalId.Coil => "Circle the glass bed",
                GoalId.Crossing => "Cross the basin",
                _ => "Gather, return, grow",
            };
        }

        /// <summary>
        /// Returns the value UpdateStall watches for movement. In L1 this is the goal progress
        /// itself. In L2 it is a measure that also moves when goal progress does not.
        /// </summary>
        private float StallSignal()
        {
            // L2's visible task work can be spread between distance, gathering and growth; reward any of those motions.
            if (_goals != L2Goals) return Progress01;
            if (_goals[_cursor] == GoalId.Crossing)
            {
                Vector3 head = _wyrm.HeadPosition; head.y = 0f;
                Vector3 target = _crossingTarget; target.y = 0f;
                // Grows as the wyrm closes on the crossing target. The Max(1, …) guards against a
                // start distance of zero.
                return 1f - Vector3.Distance(head, target) / Mathf.Max(1f, _crossingStartDistance);
            }
            var active = ResourceGathering.Active;
            if (active == null) return Progress01;
            float work = 0f;
            // Delivered material counts twice as much as carried. For example, carried 2 and
            // delivered 1 across the sites gives 4, so the signal is 0.4.
            foreach (var site in active.Sites) work += site.cycle.carried + 2f * site.cycle.delivered;
            return work / 10f;
        }

        private void UpdateStall(float progress)
        {
            // Any rise above the best value so far clears the stall and restarts the timer.
            // Falling back, such as swimming away from the target, never clears it.
            if (progress > _lastStallProgress + 0.0001f) { _stallTimer = 0f; _stalled = false; }
            else
            {
                _stallTimer += Time.deltaTime;
                if (_stallTimer >= (_goals == L2Goals ? L2StallHintSeconds : StallHintSeconds)) _stalled = true;
            }
            // The best value is kept as a high-water mark, so a stall is only cleared by beating
            // it.
            _lastStallProgress = Mathf.Max(_lastStallProgress, progress);
        }

        /// <summary>The live checklist component, set by Attach; null between levels.</summary>
        public static TeachingChecklist Active { get; private set; }

        /// <summary>True once L2's first goal, the crossing, is complete.</summary>
        public bool CrossingComplete => _goals == L2Goals && _cursor > 0;

        /// <summary>L2's glass beds, a snapshot taken at level start and sorted by x then z.</summary>
        public IReadOnlyList<GlassBed> GuidanceBeds => _guidanceBeds;
        /// <summary>
        /// The bed the coil guidance is currently steering toward, or null.
        /// </summary>
        public GlassBed GuidanceBed => _coilTarget;
        /// <summary>
        /// ResourceGathering's count takes precedence whenever it is active; otherwise the count is
        /// of beds that reached full bloom.
        /// </summary>
        public int CompletedBedCount => ResourceGathering.Active != null
            ? ResourceGathering.Active.CompletedCount
            : _coil3Reached.Count;
        public bool BedComplete(GlassBed bed) => bed != null && _coil3Reached.Contains(bed);
        /// <summary>
        /// A 1-based position in the sorted snapshot; a bed that is not in the snapshot gives 0.
        /// </summary>
        public int BedNumber(GlassBed bed) => _guidanceBeds.IndexOf(bed) + 1;
        /// <summary>
        /// Each bed's AcceptedCoilWork at the moment the Coil goal began, so work done earlier does
        /// not count.
        /// </summary>
        private readonly Dictionary<GlassBed, float> _coilBaseline = new();

        /// <summary>
        /// The live line the current goal rewrites every tick, also used for stall cards and the
        /// hint override.
        /// </summary>
        public static string CurrentGoalText { get; private set; }
        public static float Progress01 { get; private set; }
        public static bool ChecklistComplete { get; private set; }
        /// <summary>Active continuation guidance shown by GuidanceMarkerView. The pale
        /// marker is ground-level; a separate coloured arrow carries depth/surface meaning.</summary>
        public static bool HasGoalPosition { get; private set; }
        public static Vector3 GoalWorldPosition { get; private set; }
        /// <summary>The current coil/gathering action, for the guidance caption.</summary>
        public string GuidanceAction { get; private set; } = "";

        // The guided tear: armed at L2's start. The director consumes it once spawned
        // (ConsumeFirstContactTear), which shows the tear hint for TearHintSeconds.
        private static bool _firstContactTearArmed;
        /// <summary>
        /// Time.time until which UpdateHintLine shows TearHintText. Init sets it to -1 so no hint
        /// shows at level start.
        /// </summary>
        private static float _tearHintUntil;
        private const float TearHintSeconds = 7f;
        private const string TearHintText = "Torn — a segment is gone. Shorter is faster. Read the red ring; route around";

        public static bool FirstContactTearArmed => _firstContactTearArmed;
        /// <summary>
        /// Disarms the guided tear and starts the hint window. The hint then takes precedence over
        /// every other hint line for TearHintSeconds.
        /// </summary>
        public static void ConsumeFirstContactTear()
        {
            _firstContactTearArmed = false;
            _tearHintUntil = Time.time + TearHintSeconds;
        }

        /// <summary>The crossing goal's target: the level's crossing marker when it has one,
        /// otherwise the open bearing at a fixed distance whose line crosses the most lakes.</summary>
        public static Vector3 ResolveCrossingTarget(ITerrain terrain, Vector3 from)
        {
            // A configured crossing marker is used authoritatively instead of the lake-counting fallback.
            if (LevelOverlay.ActiveMarker("crossing") is Vector2 configured)
            {
                // The marker is a 2D point (x, z); its height is taken from the ash surface when
                // terrain is available.
                var configuredPoint = new Vector3(configured.x, 0f, configured.y);
                if (terrain != null) configuredPoint.y = terrain.SampleAshSurface(configuredPoint.x, configuredPoint.z);
                return configuredPoint;
            }

            // Candidates sit at this distance from the world origin along each bearing. The from
            // position only affects the lake count.
            float distance = 358.4f;
            Vector3 best = default; int bestScore = int.MinValue;
            for (int spoke = 0; spoke < 8; spoke++)
            {
                // Eight spokes at 45° intervals, starting from the default bearing of 315°.
                float bearing = CrossingBearingDeg + spoke * 45f;
                var candidate = SampleCrossingPoint(terrain, bearing, distance, out bool open);
                if (!open) continue;
                // Each lake crossed is worth 4 points, and each spoke step away from the default
                // bearing costs 1, up to 4 at the opposite spoke. For example, spoke 0 crossing
                // one lake scores 4, while spoke 2 crossing two lakes scores 8 − 2 = 6 and wins.
                // Ties keep the earlier spoke.
                int score = LakesOnLine(from, candidate) * 4 - Mathf.Min(spoke, 8 - spoke);
                if (score > bestScore) { bestScore = score; best = candidate; }
            }
            // No open bearing: fall back to the best sample around the default bearing.
            if (bestScore == int.MinValue)
            {
                // When no spoke is open, the default bearing's sample is used as it is. That is
                // the lowest-elevation point SampleCrossingPoint found near that bearing.
                best = SampleCrossingPoint(terrain, CrossingBearingDeg, distance, out _);
            }
            // Only the height changes here; x and z come from the chosen sample.
            if (terrain != null) best.y = terrain.SampleAshSurface(best.x, best.z);
            return best;
        }

        /// <summary>
        /// Counts live lakes whose centres lie within 45 m of the straight line from a to b. Lakes
        /// within CrossingHoldRadius of either end are skipped, so lakes next to the start or
        /// target do not count.
        /// </summary>
        private static int LakesOnLine(Vector3 a, Vector3 b)
        {
            var start = new Vector2(a.x, a.z);
            var delta = new Vector2(b.x, b.z) - start;
            float length = delta.magnitude;
            // A segment under 1 m has no usable direction, so it counts no lakes.
            if (length < 1f) return 0;
            delta /= length;
            int count = 0;
            foreach (var lake in MetalLake.Live)
            {
                if (lake == null) continue;
                var position = lake.transform.position;
                var to = new Vector2(position.x, position.z) - start;
                float along = Vector2.Dot(to, delta);
                // along is the lake's projection onto the unit direction, in metres from a.
                if (along < CrossingHoldRadius || along > length - CrossingHoldRadius) continue;
                // The 2D cross product with the unit direction is the lake's perpendicular
                // distance from the line.
                if (Mathf.Abs(to.x * delta.y - to.y * delta.x) <= 45f) count++;
            }
            return count;
        }

        /// <summary>
        /// A point counts as open when it is low (elevation01 ≤ 0.15) and has at least 2 m of ash.
        /// When the point on the bearing is not open, bearings from −32° to +28° in 4° steps are
        /// tried, stopping at the first open one.
        /// </summary>
        private static Vector3 SampleCrossingPoint(ITerrain terrain, float bearing, float distance, out bool open)
        {
            // Rotating forward by the bearing about y gives (sin θ, 0, cos θ), so 0° points along
            // +z and 90° along +x.
            Vector3 candidate = Quaternion.Euler(0f, bearing, 0f) * Vector3.forward * distance;
            open = true;
            if (terrain == null) return candidate;
            float elevation = terrain.SampleElevation01(candidate.x, candidate.z);
            float depth = terrain.SampleAshDepth(candidate.x, candidate.z);
            if (elevation <= CrossingMaxElevation01 && depth >= CrossingMinAshDepth) return candidate;
            Vector3 best = candidate;
            float bestElevation = elevation;
            open = false;
            for (int offset = -8; offset < 8 && !open; offset++)
            {
                float adjusted = bearing + offset * 4f;
                var nearby = Quaternion.Euler(0f, adjusted, 0f) * Vector3.forward * distance;
                float nearbyElevation = terrain.SampleElevation01(nearby.x, nearby.z);
                float nearbyDepth = terrain.SampleAshDepth(nearby.x, nearby.z);
                // If no nearby bearing is open, best tracks whichever nearby sample had the lowest
                // elevation, and open stays false.
                if (nearbyElevation <= CrossingMaxElevation01 && nearbyDepth >= CrossingMinAshDepth) { best = nearby; open = true; }
                else if (nearbyElevation < bestElevation) { bestElevation = nearbyElevation; best = nearby; }
            }
            return best;
        }

        private IWyrmState _wyrm;
        private ITerrain _terrain;
        private Camera _cam;
        /// <summary>
        /// Found once in Init and may be null; all uses check for that.
        /// </summary>
        private CoilTracker _coilTracker;
        private GlassBed _coilTarget;
        // The L2 guidance snapshot (a copy of GlassBed.Live taken in Init, beds sorted
        // by position.x then z). The sort is only a stable presentation order, never an
        // identity: beds are keyed, counted and reported by object identity.
        private readonly List<GlassBed> _guidanceBeds = new();

        // The ordered goal list for this level, and a flag for whether the
        // checklist is active at all (it is excised from any other level).
        private GoalId[] _goals;
        /// <summary>
        /// Index into _goals. It can equal _goals.Length only at the moment CompleteCurrentGoal
        /// finishes the last goal.
        /// </summary>
        private int _cursor;
        private bool _active;
        // Beds reached by identity during Coil3.
        private readonly HashSet<GlassBed> _coil3Reached = new();

        // Per-goal accumulators.
        private Vector3 _lastHeadXZ;
        private bool _havePrevHeadXZ;
        private float _turnAccumMeters;

        /// <summary>
        /// Seconds spent continuously at or below the dive depth; it resets as soon as the wyrm
        /// rises above it.
        /// </summary>
        private float _diveHoldTimer;
        // A pale pull toward ash that actually clears the wyrm's own required cover.
        private Vector3 _diveTarget;
        private bool _haveDiveTarget;
        /// <summary>
        /// Time.time before which no new dive-target search runs, so the ring search happens at
        /// most every 2 s.
        /// </summary>
        private float _nextDiveSearch;

        /// <summary>
        /// The previous frame's airborne state, so a leap is detected on the frame the wyrm becomes
        /// airborne.
        /// </summary>
        private bool _prevAirborne, _leapTriggered;

        // Feed: three meals from live Edibles.
        private const int FeedGoalCount = 3;
        /// <summary>
        /// Incremented for every WyrmFeeding.Consumed event while the level is active, whichever
        /// goal is current.
        /// </summary>
        private int _feedCount;
        private Edible _feedTarget;
        /// <summary>
        /// Only set after subscribing, so OnDestroy unsubscribes only when Init got that far.
        /// </summary>
        private bool _subscribedToFeeding;

        // Coil: local circling work on one lesson bed.
        private const float CoilWorkGoal = 0.3f;
        /// <summary>
        /// Resolved once in Init for L2, from the head position before any checkpoint placement
        /// moves the wyrm.
        /// </summary>
        private Vector3 _crossingTarget;
        private float _crossingHoldTimer;
        // Crossing: hold within CrossingHoldRadius of the target for CrossingHoldSeconds.
        private const float CrossingDistanceFraction = 0.7f;
        private const float CrossingBearingDeg = 315f;
        private const float CrossingHoldRadius = 40f;
        private const float CrossingHoldSeconds = 2f;
        private const float CrossingMinAshDepth = 2f;
        private const float CrossingMaxElevation01 = 0.15f;

        /// <summary>
        /// The depth passed to PlaceAt when restoring a checkpoint.
        /// </summary>
        private const float CheckpointRestoreDepth = 3f;
        private const float TurnDistanceMeters = 150f;
        private const float DiveDepthMeters = 8f;
        private const float DiveHoldSeconds = 3f;

        /// <summary>
        /// Creates a new host object, initialises the checklist on it, and only then publishes it
        /// as Active.
        /// </summary>
        public static TeachingChecklist Attach(IWyrmState wyrm, ITerrain terrain, Camera cam)
        {
            var host = new GameObject("TeachingChecklist");
            var checklist = host.AddComponent<TeachingChecklist>();
            checklist.Init(wyrm, terrain, cam);
            Active = checklist;
            return checklist;
        }

        /// <summary>
        /// Order matters here. The goal list comes first, then the checkpoint cursor, then
        /// BeginGoal, then the card, because the card's basics flag depends on whether a checkpoint
        /// was restored.
        /// </summary>
        private void Init(IWyrmState wyrm, ITerrain terrain, Camera cam)
        {
            _wyrm = wyrm;
            _terrain = terrain;
            _cam = cam;
            _coilTracker = FindAnyObjectByType<CoilTracker>();
            ChecklistComplete = false;
            CurrentGoalText = "";
            Progress01 = 0f;

            int scenario = ScenarioDirector.Active.Index;
            // L1 and L2 each have their own goal list; any other level keeps the checklist out of play.
            _goals = scenario == 0 ? L1Goals : scenario == 1 ? L2Goals : null;
            // Any scenario index other than 0 or 1 leaves _goals null. Init then returns early,
            // and Update does nothing for the life of the object.
            _active = _goals != null;
            _cursor = 0;
            // The guided tear is armed only for L2.
            _firstContactTearArmed = scenario == 1;
            SenseRingHUD.ChecklistHintOverride = null;
            HasGoalPosition = false;
            // Cleared on every level, including the early return below, so a tear hint left over
            // from the previous level cannot appear.
            _tearHintUntil = -1f;
            if (!_active) return;

            // The subscription happens only for active levels, and OnDestroy removes it.
            WyrmFeeding.Consumed += OnConsumed;
            _subscribedToFeeding = true;
            if (scenario == 1) _crossingTarget = ResolveCrossingTarget(_terrain, _wyrm.HeadPosition);
            bool restoredCheckpoint = false;
            if (RunPersistence.TryGetCheckpoint(scenario,
                out int savedCursor, out var savedPosition, out float savedYaw))
            {
                // The clamp keeps the saved index inside the list, so a checkpoint saved at the
                // last index resumes the last goal.
                _cursor = Mathf.Clamp(savedCursor, 0, _goals.Length - 1);
                // A checkpoint marker authored for this goal index overrides the saved position
                // and yaw; its height comes from the ash surface when terrain is available.
                var marker = LevelOverlay.Active?.Checkpoint(_cursor);
                if (marker != null)
                {
                    savedPosition = new Vector3(marker.xz.x, _terrain != null
                        ? _terrain.SampleAshSurface(marker.xz.x, marker.xz.y)
                        : savedPosition.y, marker.xz.y);
                    savedYaw = marker.yaw;
                }
                // Placement goes through WyrmController only when the wyrm is a component that has
                // one. Otherwise restoredCheckpoint is still set, so the controls card is still
                // skipped.
                var controller = (_wyrm as Component)?.GetComponent<WyrmController>();
                if (controller != null)
                    controller.PlaceAt(savedPosition, savedYaw, CheckpointRestoreDepth);
                restoredCheckpoint = true;
                Debug.Log($"[TeachingChecklist] resumed at checkpoint goal {_cursor} {savedPosition}");
            }
            BeginGoal(_goals[_cursor]);
            // The controls card appears only on a fresh L1 start. Outside play mode no panel is
            // built at all.
            if (Application.isPlaying) BuildTutorialPanel(scenario == 0 && !restoredCheckpoint);

            // L2's guidance beds are snapshotted at level start, sorted by x then z.
            if (scenario == 1)
            {
                _guidanceBeds.Clear();
                // Null entries are skipped, so the snapshot holds only live beds.
                foreach (var bed in GlassBed.Live) if (bed != null) _guidanceBeds.Add(bed);
                _guidanceBeds.Sort((a, b) =>
                {
                    int cX = a.transform.position.x.CompareTo(b.transform.position.x);
                    return cX != 0 ? cX : a.transform.position.z.CompareTo(b.transform.position.z);
                });
                // L2's bed guidance view gets this checklist, the wyrm and the camera.
                L2GuidanceView.Attach(this, _wyrm, _cam);
            }
        }

        private void OnDestroy()
        {
            TutorialPanelVisible = false;
            if (Active == this) Active = null;
            // The handler is removed so the static event does not keep a destroyed checklist alive
            // or call into it.
            if (_subscribedToFeeding) WyrmFeeding.Consumed -= OnConsumed;
        }

        /// <summary>
        /// Both parameters are ignored: every consumption event counts as one meal.
        /// </summary>
        private void OnConsumed(string targetName, bool swallowed) => _feedCount++;

        /// <summary>
        /// Each frame: first the card, then the goal tick, then the published progress, then the
        /// stall check, and finally either completion or the hint line.
        /// </summary>
        private void Update()
        {
            if (!_active || _wyrm == null) return;
            // Past the last goal the card is forced hidden and nothing else runs.
            if (_cursor >= _goals.Length) { if (_tutorialCanvas != null) _tutorialCanvas.gameObject.SetActive(false); TutorialPanelVisible = false; return; }

            if (UpdateTutorialPanel()) return;

            float progress = TickGoal(_goals[_cursor]);
            // Only the published value is clamped. Completion tests the raw value, which can
            // exceed 1, for example when more meals are eaten than needed.
            Progress01 = Mathf.Clamp01(progress);
            // The stall is fed after the tick, so it sees this frame's text and position.
            UpdateStall(StallSignal());

            if (progress >= 1f) { CompleteCurrentGoal(); return; }

            UpdateHintLine();
        }

        // The tear hint wins while it lasts. While L1's tutorial card exists, or L1 is not
        // stalled, the line is left to SenseRingHUD (null); otherwise it shows the current goal.
        private void UpdateHintLine()
        {
            // L1 normally leaves the hint line to SenseRingHUD. A fresh L1 start does so for the
            // whole level, because the card exists; a resumed L1 shows the goal text only while
            // stalled.
            bool tearHint = Time.time < _tearHintUntil;
            // L2 never builds the card, so outside the tear window L2 always shows the live goal
            // text.
            bool legacyTutorial = _tutorialCanvas != null
                || (_goals == L1Goals && !_stalled);
            SenseRingHUD.ChecklistHintOverride = tearHint ? TearHintText
                : legacyTutorial
                    ? null
                    : CurrentGoalText;
        }

        /// <summary>
        /// Sets the goal's text, clears progress and the stall state, and resets the state for the
        /// goal being started. The Tick methods expect that state to begin here.
        /// </summary>
        private void BeginGoal(GoalId goal)
        {
            CurrentGoalText = GoalText[goal];
            // L1's opening asks one primitive question at a time, with no duplicate task HUD.
            SenseRingHUD.ChecklistHintOverride = _goals == L1Goals ? null : CurrentGoalText;
            Progress01 = 0f;
            // Every goal starts with a fresh stall timer and a zero high-water mark.
            _stallTimer = _lastStallProgress = 0f; _stalled = false;

            switch (goal)
            {
                case GoalId.Turn: _havePrevHeadXZ = false; _turnAccumMeters = 0f; break;
                case GoalId.Dive: _diveHoldTimer = 0f; _haveDiveTarget = false; _nextDiveSearch = 0f; break;
                // Taking the current airborne state here means a wyrm that is already in the air
                // when the goal begins must land and leave the surface again to score.
                case GoalId.Leap: _prevAirborne = _wyrm.Depth == DepthState.Airborne; _leapTriggered = false; break;
                // Meals are reset only when the level has no trail-end marker. With a marker,
                // meals eaten during earlier goals still count toward Feed.
                case GoalId.Feed: if (!LevelOverlay.ActiveMarker("trail-end").HasValue) _feedCount = 0; _feedTarget = null; break;
                case GoalId.Coil:
                    _coilTarget = null;
                    _coilBaseline.Clear();
                    // Beds that appear later have no baseline; TickCoil gives them 0.
                    foreach (var bed in GlassBed.Live) if (bed != null) _coilBaseline[bed] = bed.AcceptedCoilWork;
                    break;
                case GoalId.Crossing:
                    _crossingHoldTimer = 0f;
                    // A distance of zero, when the head is already on the target, is handled by
                    // the Max in StallSignal.
                    _crossingStartDistance = Vector2.Distance(
                        new Vector2(_wyrm.HeadPosition.x, _wyrm.HeadPosition.z),
                        new Vector2(_crossingTarget.x, _crossingTarget.z));
                    HasGoalPosition = true; GoalWorldPosition = _crossingTarget;
                    break;
                case GoalId.Coil3: _coilTarget = null; _coil3Reached.Clear(); break;
            }
            // Every goal except Crossing starts with no marker; its Tick method sets one when it
            // has a target.
            if (goal != GoalId.Crossing) HasGoalPosition = false;
        }

        /// <summary>Advances to the next goal, saving a checkpoint where the level allows it;
        /// after the last goal the level's completion runs.</summary>
        private void CompleteCurrentGoal()
        {
            // The cursor moves before the save, so the checkpoint stores the next goal's index and
            // a resume starts at the goal not yet done.
            _cursor++;
            if (_cursor >= _goals.Length)
            {
                AllGoalsComplete();
                return;
            }

            // In L2 only the move into Coil3 is saved, so a checkpoint there skips the crossing.
            if (_goals == L1Goals || (_goals == L2Goals && _cursor == 1)) // L1 saves every step; L2 saves only on reaching its second goal
            {
                Vector3 pos = _wyrm.HeadPosition;
                Vector3 fwd = _wyrm.HeadForward;
                fwd.y = 0f;
                // Yaw is measured from +z toward +x: a forward of (1, 0, 0) gives 90°. A forward
                // that is close to vertical falls back to 0.
                float yaw = fwd.sqrMagnitude > 1e-4f ? Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg : 0f;
                RunPersistence.SaveCheckpoint(ScenarioDirector.Active.Index,
                    _cursor, pos, yaw);
            }
            // The next goal begins on the same frame, so its first tick comes in the next Update.
            BeginGoal(_goals[_cursor]);
        }

        /// <returns>Goal progress 0–1 for the current goal, sampled every Update.</returns>
        private float TickGoal(GoalId goal) => goal switch
        {
            GoalId.Turn => TickTurn(),
            GoalId.Dive => TickDive(),
            GoalId.Leap => TickLeap(),
            GoalId.Feed => TickFeed(),
            GoalId.Coil => TickCoil(),
            GoalId.Crossing => TickCrossing(),
            GoalId.Coil3 => TickCoil3(),
            _ => 0f,
        };

        /// <summary>Feed — swallow FeedGoalCount edible plants, guided to the nearest one.</summary>
        private float TickFeed()
        {
            // The target is kept until it is consumed or destroyed, and then the nearest remaining
            // plant is chosen. This stops the marker from jumping between plants that are nearly
            // the same distance away.
            Vector3 head = _wyrm.HeadPosition;
            if (_feedTarget == null || _feedTarget.Consumed)
            {
                _feedTarget = null;
                float best = float.PositiveInfinity;
                foreach (var edible in Edible.Live)
                {
                    if (edible == null || edible.Consumed || !edible.IsPlantFood) continue;
                    var to = edible.transform.position - head;
                    // Squared horizontal distance is enough for the comparison; height is ignored.
                    float d = to.x * to.x + to.z * to.z;
                    if (d < best) { best = d; _feedTarget = edible; }
                }
            }
            // Null when no unconsumed plant food exists; the text then says so and no marker
            // shows.
            HasGoalPosition = _feedTarget != null;
            string direction;
            if (!HasGoalPosition) direction = "no edible plant available";
            else
            {
                GoalWorldPosition = _feedTarget.transform.position;
                Vector3 delta = GoalWorldPosition - head;
                int meters = Mathf.RoundToInt(Mathf.Sqrt(delta.x * delta.x + delta.z * delta.z));
                direction = (_wyrm.Depth == DepthState.Deep || _wyrm.Depth == DepthState.Shallow)
                    ? "hold Shift to surface; follow the pale marker"
                    : "swim through the marked bulb or reeds";
                direction += $" — {meters} m";
            }
            CurrentGoalText = $"Feed: {_feedCount}/{FeedGoalCount} — {direction}";
            // For example, 2 meals give 0.67. A third meal reaches 1 and completes the goal.
            return _feedCount / (float)FeedGoalCount;
        }

        private float TickTurn()
        {
            Vector3 head = _wyrm.HeadPosition;
            head.y = 0f;
            // The first tick only records a position, so the goal measures distance from where it
            // began.
            if (_havePrevHeadXZ) _turnAccumMeters += Vector3.Distance(head, _lastHeadXZ);
            _lastHeadXZ = head;
            _havePrevHeadXZ = true;
            // Path length, not displacement: swimming in circles counts as well. For example, 75 m
            // travelled gives 0.5.
            return _turnAccumMeters / TurnDistanceMeters;
        }

        private float TickDive()
        {
            // Rising above the dive depth even for one frame restarts the 3 s hold.
            if (_wyrm.DepthMeters >= DiveDepthMeters) _diveHoldTimer += Time.deltaTime;
            else _diveHoldTimer = 0f;

            Vector3 head = _wyrm.HeadPosition;
            // Uses the controller's stage scale when available; otherwise the growth stage indexes
            // StageBodyScale, clamped into range.
            float wyrmScale = _wyrm is WyrmController w ? w.StageScale01 : CinderConfig.StageBodyScale[Mathf.Clamp(_wyrm.GrowthStage, 0, CinderConfig.StageBodyScale.Length - 1)];

            // The ash must cover the dive depth plus the body. At scale 1 that is 8 + 1.6 = 9.6 m,
            // so ash under 10.1 m counts as too shallow, and the search asks for 10.6 m.
            float bodyRadius = 1.6f * wyrmScale, requiredDepth = DiveDepthMeters + bodyRadius;
            float ashHere = _terrain != null ? _terrain.SampleAshDepth(head.x, head.z) : float.PositiveInfinity;
            // With no terrain, the ash depth is infinite, so the wyrm is never too shallow and no
            // search runs.
            bool tooShallow = ashHere < requiredDepth + 0.5f;
            // Search only when the cover here falls short and no target is remembered.
            if (tooShallow && !_haveDiveTarget && Time.time >= _nextDiveSearch)
            {
                _nextDiveSearch = Time.time + 2f;
                _haveDiveTarget = FindDiveTarget(head, requiredDepth + 1f, out _diveTarget);
            }
            HasGoalPosition = tooShallow && _haveDiveTarget;
            if (HasGoalPosition) GoalWorldPosition = _diveTarget;
            // A remembered target is dropped once the ash here is deep enough, so a later shallow
            // patch triggers a fresh search.
            if (!tooShallow) _haveDiveTarget = false;

            string depth = $"{Mathf.Max(0f, _wyrm.DepthMeters):F1}/{DiveDepthMeters:F0} m";
            if (tooShallow)
            {
                int meters = Mathf.RoundToInt(Vector2.Distance(
                    new Vector2(head.x, head.z), new Vector2(_diveTarget.x, _diveTarget.z)));
                CurrentGoalText = "Dive: " + depth + " — bedrock limits depth here; " + (HasGoalPosition
                    ? $"follow the pale marker to deeper ash — {meters} m"
                    : "move toward deeper ash");
            }
            else CurrentGoalText = $"Dive: {depth} — hold Space or Ctrl; stay below {DiveDepthMeters:F0} m for {DiveHoldSeconds:F0} s ({Mathf.Min(_diveHoldTimer, DiveHoldSeconds):F1}/{DiveHoldSeconds:F0} s)";
            // Progress reaches 1 after DiveHoldSeconds continuously at depth.
            return _diveHoldTimer / DiveHoldSeconds;
        }

        /// <summary>Samples rings every 16 m out to 256 m, at 24 bearings 15° apart, for the first
        /// position whose 3×3 neighbourhood satisfies the wyrm's cover requirement. A terrain-less
        /// test host has no honest dive surface.</summary>
        private bool FindDiveTarget(Vector3 head, float requiredCover, out Vector3 target)
        {
            // On failure the target is left at the head position.
            target = head;
            if (_terrain == null) return false;
            var bounds = _terrain.WorldBounds;
            // The sample grid spacing, and the margin kept from the world bounds so that the whole
            // 3×3 grid stays inside them.
            const float Inset = 24f;
            // Rings are tried from nearest to farthest, so the first match is the closest
            // deep-enough spot found.
            for (float ring = 16f; ring <= 256f; ring += 16f)
                for (int i = 0; i < 24; i++)
                {
                    // π/12 is 15°, so 24 steps go all the way round, starting along +x.
                    float angle = i * Mathf.PI / 12f;
                    float wx = head.x + Mathf.Cos(angle) * ring, wz = head.z + Mathf.Sin(angle) * ring;
                    if (wx - Inset < bounds.min.x || wx + Inset > bounds.max.x
                        || wz - Inset < bounds.min.z || wz + Inset > bounds.max.z) continue;
                    bool uniform = true;
                    // The break only leaves the inner loop; uniform being false then ends the
                    // outer loop.
                    for (int y = -1; y <= 1 && uniform; y++)
                        for (int x = -1; x <= 1; x++)
                            if (_terrain.SampleAshDepth(wx + x * Inset, wz + y * Inset) < requiredCover) { uniform = false; break; }
                    if (uniform)
                    {
                        // The target is placed at dive depth below the ash surface, so the marker
                        // shows where to dive, not just where to swim.
                        target = new Vector3(wx, _terrain.SampleAshSurface(wx, wz) - DiveDepthMeters, wz);
                        return true;
                    }
                }
            return false;
        }

        private float TickLeap()
        {
            bool airborne = _wyrm.Depth == DepthState.Airborne;
            // Only the change into Airborne counts, and once set the goal is complete whatever
            // happens next.
            if (airborne && !_prevAirborne) _leapTriggered = true;
            _prevAirborne = airborne;
            return _leapTriggered ? 1f : 0f;
        }

        /// <summary>Coil work accepted by a lesson bed since the goal began (per-bed baseline
        /// subtracted); the best single bed counts.</summary>
        private float TickCoil()
        {
            // Work from different beds is not added together. One bed must gain CoilWorkGoal, 0.3,
            // on its own; a gain of 0.15 gives 0.5.
            float best = 0f;
            foreach (var bed in GlassBed.Live)
            {
                if (bed == null || !IsLessonBed(bed)) continue;
                // A bed seen for the first time mid-goal gets a baseline of 0, so all of its
                // accepted work counts.
                if (!_coilBaseline.TryGetValue(bed, out float baseline)) { baseline = 0f; _coilBaseline[bed] = 0f; }
                float gain = bed.AcceptedCoilWork - baseline;
                if (gain > best) best = gain;
            }
            float progress = best / CoilWorkGoal;
            UpdateCoilGuidance(progress);
            return progress;
        }

        /// <summary>In L1, only the bed within 2 m of the garden marker counts; in other levels,
        /// or without a marker, every bed does.</summary>
        private bool IsLessonBed(GlassBed bed)
        {
            // A garden marker is looked up only in L1. With no marker, every bed counts as a
            // lesson bed.
            var gardenBed = ScenarioDirector.Active.Index == 0
                ? LevelOverlay.ActiveMarker("garden")
                : null;
            return gardenBed is not Vector2 point ||
                Vector2.Distance(new Vector2(bed.transform.position.x, bed.transform.position.z), point) < 2f;
        }

        /// <summary>
        /// Picks the bed to guide toward and writes the marker, GuidanceAction and CurrentGoalText.
        /// fullBloom switches to Coil3's rules: beds already reached are skipped, and the speed
        /// advice uses Coil3's range.
        /// </summary>
        private void UpdateCoilGuidance(float progress, bool fullBloom = false)
        {
            if (_wyrm == null) return;
            // With every bed reached, guidance is taken down and the text announces completion.
            if (fullBloom && _coil3Reached.Count >= Coil3BedCount)
            {
                HasGoalPosition = false;
                CurrentGoalText = "Glass beds 3/3 complete";
                GuidanceAction = "Three beds complete — choose your evolution";
                return;
            }
            Vector3 head = _wyrm.HeadPosition;
            // The coil tracker's bed wins; otherwise keep the current target until it is reached
            // or out of range, then take the nearest open lesson bed.
            if (_coilTracker != null && _coilTracker.TrackedBed != null && IsLessonBed(_coilTracker.TrackedBed)
                && (!fullBloom || !_coil3Reached.Contains(_coilTracker.TrackedBed)))
                _coilTarget = _coilTracker.TrackedBed;
            else
            {
                // The current target is replaced when it is gone, already reached during Coil3, or
                // more than 40 m from the head.
                bool needsTarget = _coilTarget == null
                    || (fullBloom && _coil3Reached.Contains(_coilTarget))
                    || Vector3.Distance(head, _coilTarget.transform.position) > CrossingHoldRadius;
                if (needsTarget)
                {
                    _coilTarget = null;
                    float best = float.PositiveInfinity;
                    foreach (var bed in GlassBed.Live)
                    {
                        if (bed == null || !IsLessonBed(bed)) continue;
                        if (fullBloom && _coil3Reached.Contains(bed)) continue;
                        float d = Vector3.Distance(head, bed.transform.position);
                        if (d < best) { best = d; _coilTarget = bed; }
                    }
                }
            }
            // With no lesson bed available at all, the marker is hidden and the text says so.
            HasGoalPosition = _coilTarget != null;
            if (!HasGoalPosition) { CurrentGoalText = "Coil: no glass bed available"; GuidanceAction = "No glass bed available"; return; }
            GoalWorldPosition = _coilTarget.transform.position;

            // Progress can exceed 1 during Coil, so it is clamped before being shown as a
            // percentage.
            int pct = Mathf.RoundToInt(Mathf.Clamp01(progress) * 100f);
            float distance = Vector3.Distance(head, GoalWorldPosition);
            string action;
            // Checks run in order and the first match wins. Distance comes first, then tracking,
            // footing and depth, then speed, then active coiling. L1's coil wants Speed01 between
            // 0.45 and 0.6; Coil3 accepts anything from 0.12 to 0.95.
            if (distance > CrossingHoldRadius)
                action = $"follow the pale marker to glass — {Mathf.RoundToInt(distance / 5f) * 5} m";
            else if (_coilTracker != null && _coilTracker.TrackedBed != _coilTarget)
                action = "move closer to the marked bed";
            else if (_wyrm is WyrmController crawler && crawler.Crawling) action = "move off rock into ash beside the bed";
            else if (_wyrm.Depth == DepthState.Airborne) action = "land in the ash beside the bed";
            else if (_wyrm.Depth != DepthState.Shallow && _wyrm.Depth != DepthState.Surface) action = "hold Shift to rise near the surface";
            else if (fullBloom && _wyrm.Speed01 < 0.12f) action = "Move forward and circle the glass";
            else if (fullBloom && _wyrm.Speed01 >= 0.95f) action = "Ease off your charge and keep circling";
            else if (!fullBloom && _wyrm.Speed01 > 0.6f) action = "Tap S to slow, then circle the glass";
            else if (!fullBloom && _wyrm.Speed01 < 0.45f) action = "Hold W briefly, then circle the glass";
            else if (_coilTracker != null && _coilTracker.Coiling && _coilTracker.TrackedBed == _coilTarget) action = "The glass is growing — keep circling";
            else action = "Circle the glass near the surface — hold A or D";

            GuidanceAction = action;
            // Coil3 text reports beds reached and the target's bloom and pressure; Coil reports
            // the best bed's progress.
            CurrentGoalText = fullBloom
                ? $"Beds {_coil3Reached.Count}/3 — bloom {Mathf.RoundToInt(_coilTarget.Bloom * 100f)}%, pressure {Mathf.RoundToInt(_coilTarget.Pressure * 100f)}%: {action}"
                : $"Coil — best bed {pct}%: {action}";
        }

        /// <summary>
        /// Scores holding position near the target, not just touching it. Leaving the 40 m radius
        /// resets the hold timer.
        /// </summary>
        private float TickCrossing()
        {
            Vector3 head = _wyrm.HeadPosition; head.y = 0f;
            Vector3 target = _crossingTarget; target.y = 0f;
            float distance = Vector3.Distance(head, target);
            if (distance <= CrossingHoldRadius) _crossingHoldTimer += Time.deltaTime;
            else _crossingHoldTimer = 0f;

            // Rounded to the nearest 10 m; for example, 123 m shows as 120 m.
            int meters = Mathf.Max(0, Mathf.RoundToInt(distance / 10f) * 10);
            CurrentGoalText = distance <= CrossingHoldRadius
                ? "Cross: hold here — the far basin"
                : $"{GoalText[GoalId.Crossing]} — {meters} m";
            // Two seconds inside the radius gives 1 and completes the goal.
            return _crossingHoldTimer / CrossingHoldSeconds;
        }

        // L2's last goal: three glass beds brought to full bloom. Ends the level.
        private const int Coil3BedCount = 3;
        /// <summary>
        /// Bloom counts as full from 0.99, so a bed does not have to reach exactly 1.
        /// </summary>
        private const float Coil3BloomThreshold = 0.99f;

        /// <summary>
        /// Returns the fraction of three beds completed. It only reaches 1 once ResourceGathering's
        /// three completions have finished their growth celebration, or once three beds reach full
        /// bloom.
        /// </summary>
        private float TickCoil3()
        {
            // ResourceGathering's resource → build → pour/drink → growth-beat loop owns
            // completion entirely when present; the bloom scan below is only the fallback.
            if (ResourceGathering.Active != null)
            {
                var active = ResourceGathering.Active;
                HasGoalPosition = active.HasTarget;
                GoalWorldPosition = active.TargetPosition;
                GuidanceAction = active.Hint;
                string carried = active.CarryKind == GatheredMaterial.Brine ? "Water" : active.CarryKind.ToString();
                CurrentGoalText = active.Hint + (active.CarriedFraction > 0.001f
                    ? "\n" + carried + " carried: "
                        + Mathf.RoundToInt(active.CarriedFraction * 100f) + "%"
                    : "");
                // While the third completion is still celebrating, progress is held at 0.99 so the
                // goal cannot end mid-celebration. When the celebration ends, 3/3 gives 1.
                return active.CompletedCount < 3 || !active.GrowthCelebrating
                    ? active.CompletedCount / 3f : Coil3BloomThreshold;
            }

            // Beds are counted by identity, so several beds stacked at one spot each count.
            var live = GlassBed.Live;
            // The reached set only grows, so a bed whose bloom later falls still counts.
            for (int i = 0; i < live.Count; i++) if (live[i] != null && live[i].Bloom >= Coil3BloomThreshold) _coil3Reached.Add(live[i]);
            // More than three beds can bloom, so the value can pass 1; Update clamps only the
            // published copy.
            float progress = _coil3Reached.Count / (float)Coil3BedCount;
            UpdateCoilGuidance(progress, fullBloom: true);
            return progress;
        }

        /// <summary>
        /// Clears all guidance and deactivates the checklist, then runs the level's ending.
        /// ChecklistComplete is set only when that ending reports it has finished, or straight away
        /// when the ending cannot run.
        /// </summary>
        private void AllGoalsComplete()
        {
            CurrentGoalText = "";
            Progress01 = 1f;
            SenseRingHUD.ChecklistHintOverride = null;
            HasGoalPosition = false;
            _active = false;
            if (_tutorialCanvas != null) _tutorialCanvas.gameObject.SetActive(false);
            TutorialPanelVisible = false;

            // When the scenario does not end on the checklist, ChecklistComplete stays false and
            // no ending runs.
            if (!ScenarioDirector.Active.VictoryOnChecklist) return;

            // The controller is disabled whenever the ending cannot play, so the wyrm is held
            // still while the level ends.
            var controller = (_wyrm as MonoBehaviour)?.GetComponent<WyrmController>();
            // L1 ends with the vessel's arrival.
            if (ScenarioDirector.Active.Index == 0) try
            {
                // A null return means no cinematic started, so the callback will never fire;
                // completion is set here instead.
                if (VesselArrival.Play(_cam, _terrain, controller,
                        () => ChecklistComplete = true) == null)
                {
                    // Fail open — never strand the player frozen with no ending.
                    if (controller != null) controller.enabled = false;
                    ChecklistComplete = true;
                }
            }
            catch (Exception e)
            {
                // If the cinematic throws, it is logged, and the level still completes with the
                // controller disabled.
                Debug.LogWarning($"[TeachingChecklist] L1 finale cinematic failed ({e.Message}); ending the level directly.");
                if (controller != null) controller.enabled = false;
                ChecklistComplete = true;
            }
            else if (ScenarioDirector.Active.Index == 1) try
            {
                // L2 ends with its rest scene.
                if (RestScene.Play(_cam, _terrain, controller,
                        () => ChecklistComplete = true) == null)
                {
                    // As with L1: no rest scene started, so the level completes here.
                    if (controller != null) controller.enabled = false;
                    ChecklistComplete = true;
                }
            }
            catch (Exception e)
            {
                // If the rest scene throws, it is logged, and the level still completes.
                Debug.LogWarning($"[TeachingChecklist] L2 rest scene failed ({e.Message}); ending the level directly.");
                if (controller != null) controller.enabled = false;
                ChecklistComplete = true;
            }
            else ChecklistComplete = true;
        }
    }
}
