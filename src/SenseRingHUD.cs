/*
 * Builds a screen-space overlay HUD centred on the screen and refreshes it each frame. It shows
 * sense contacts as arcs at their screen bearing, a liquid-hazard ring, coil bloom and pressure
 * meters near a glass bed, a prey progress arc, an objective marker with a distance label,
 * resource radar arcs, a depth word, nest cargo and home glyphs, and one prioritised hint line.
 * Create builds every element once through Build. Update then reads global game state and drives
 * each element in a fixed order, and skips all of it while paused or during the first-contact
 * aftermath. Eat and victory events start short flare timers that Update decays and that several
 * arcs read to brighten and thicken. All ring placement goes through ComputeBearingDeg, which
 * turns a world point into a clockwise angle measured from the top of the screen.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace Cinder
{
    /// <summary>
    /// A MonoBehaviour that owns every HUD graphic it builds. Create stores the most recently
    /// created instance in the static _instance.
    /// </summary>
    public sealed class SenseRingHUD : MonoBehaviour
    {
        /// <summary>
        /// Contact arcs sit 430 reference pixels from the centre. Their sweep grows with reading
        /// strength from 6° up to 26°, or up to 10° at the surface. ApexRise is passed straight to
        /// ArcGraphic.
        /// </summary>
        const float ContactRingRadius = 430f;
        const float ContactBaseThickness = 3.5f;
        const float ContactApexRise = 4f;
        const float ContactSweepMinDeg = 6f;
        const float ContactSweepMaxDeg = 26f;
        // Surface radar is a bearing aid, not an orientation gimmick: a target
        // ahead must fit entirely within the arc even with a low-angle camera.
        const float SurfaceContactSweepMaxDeg = 10f;
        /// <summary>
        /// The contact alpha before rhythm modulation runs from 0.25 at zero strength to 0.70 at
        /// full strength.
        /// </summary>
        const float ContactAlphaMin = 0.25f;
        const float ContactAlphaMax = 0.70f;
		/// <summary>
		/// Thresholds for ClassifyRhythm. A colour spread under 0.12 reads as Machine.
		/// Blue-dominant tints split into Depot when red is below 0.5, and Convoy otherwise.
		/// Red-dominant tints with green below 0.4 read as Threat.
		/// </summary>
		const float RhythmClassifySatThreshold = 0.12f;
		const float RhythmClassifyDepotRedMax = 0.5f;
		const float RhythmClassifyThreatGreenMax = 0.4f;
        /// <summary>
        /// Each contact slot's oscillation is shifted by 0.37 s times its slot index. Two contacts
        /// of the same rhythm in different slots therefore pulse out of step.
        /// </summary>
        const float SlotPhaseOffsetSeconds = 0.37f;
        /// <summary>
        /// Machine contacts pulse at 1.1 Hz in both alpha (factor 0.75..1) and thickness (3..4.5).
        /// Bed contacts pulse slowly at 0.4 Hz in alpha only (factor 0.4..1).
        /// </summary>
        const float MachineHz = 1.1f;
        const float MachineAlphaMin = 0.75f;
        const float MachineThicknessMin = 3f;
        const float MachineThicknessMax = 4.5f;
        const float BedHz = 0.4f;
        const float BedAlphaMin = 0.4f;
        /// <summary>
        /// The convoy rhythm is a double tap inside a 1.6 s cycle. Each tap is 10% of the cycle
        /// wide (0.16 s) and centred at 6% and 24%, which puts the peaks at 0.096 s and 0.384 s.
        /// </summary>
        const float ConvoyCycleSeconds = 1.6f;
        const float ConvoyTapWidthFrac = 0.1f;
        const float ConvoyTap1CenterFrac = 0.06f;
        const float ConvoyTap2CenterFrac = 0.24f;
        const float ConvoyAlphaMin = 0.35f;
        /// <summary>
        /// Depot contacts breathe at 0.2 Hz with a shallow alpha dip (0.85..1). Threat contacts
        /// beat at 2.2 Hz with a squared pulse, and their thickness rises by up to 0.6.
        /// </summary>
        const float DepotHz = 0.2f;
        const float DepotAlphaMin = 0.85f;
        /// <summary>
        /// A strike cue overrides rhythm and tint: a white arc at twice the base thickness that
        /// flickers at 8 Hz between alpha 0.55 and 1.
        /// </summary>
        const float StrikeCueThicknessScale = 2f;
        const float StrikeCueFlareHz = 8f;
        const float StrikeCueFlareAlphaMin = 0.55f;
        const float ThreatHz = 2.2f;
        const float ThreatAlphaMin = 0.80f;
        const float ThreatThicknessBias = 0.6f;
        static readonly Color StrikeCueColor = Color.white;
        /// <summary>
        /// An eat flare lasts 0.35 s and adds up to 0.6 alpha and 3 thickness, scaled by its
        /// remaining fraction. The victory flare reuses this duration, but its fraction is doubled,
        /// so it starts at strength 2.
        /// </summary>
        const float EatFlareDuration = 0.35f;
        const float EatFlareAlphaBoost = 0.6f;
        const float EatFlareThicknessBoost = 3f;
        const float VictoryFlareStrengthMul = 2f;
        /// <summary>
        /// The progress arc sits inside the contact ring, centred at the top (0°), and reaches a
        /// full 90° sweep when every prey is consumed.
        /// </summary>
        const float ProgressArcRadius = 380f;
        const float ProgressArcThickness = 3f;
        const float ProgressArcApexRise = 5f;
        const float ProgressArcCenterAngleDeg = 0f;
        const float ProgressArcMaxSweepDeg = 90f;
        const float ProgressArcAlpha = 0.5f;
        const float ProgressArcNearDoneAlpha = 0.95f;
        /// <summary>
        /// Near-done applies when 1 to 3 prey remain. Contact arcs then gain a 1.5 Hz shimmer that
        /// adds between 0.15 and 0.30 alpha.
        /// </summary>
        const int NearDoneRemainingThreshold = 3;
        const float NearDoneShimmerHz = 1.5f;
        const float NearDoneAlphaFloorBoost = 0.15f;
        const float NearDoneShimmerAmplitude = 0.15f;
        /// <summary>
        /// The near-done hint is the prefix, the remaining count and the suffix, for example the
        /// prefix followed by "2 remain".
        /// </summary>
        const string NearDoneHintPrefix = "the basin is nearly empty — ";
        const string NearDoneHintSuffix = " remain";
        static readonly Color ProgressArcColor = new Color(0.9f, 0.88f, 0.82f);

        /// <summary>
        /// Four 70° arcs centred at 0°, 90°, 180° and 270° together cover 280° of the 445 px ring,
        /// leaving four 20° gaps. While in liquid their alpha pulses at 2.5 Hz between 0.35 and 1.
        /// </summary>
        const float LiquidPerimeterRadius = 445f;
        const float LiquidPerimeterThickness = 8f;
        const float LiquidPerimeterSweepDeg = 70f;
        const float LiquidPerimeterHz = 2.5f;
        const float LiquidPerimeterAlphaMin = 0.35f;
        const float LiquidPerimeterAlphaMax = 1.00f;
        static readonly Color LiquidPerimeterMoltenColor = new Color(1f, 0.45f, 0.10f);
        static readonly Color LiquidPerimeterWaterColor  = new Color(0.30f, 0.55f, 0.85f);
        static readonly float[] LiquidPerimeterBearingsDeg = { 0f, 90f, 180f, 270f };

        /// <summary>
        /// Both coil meters are centred at 55°, with the bloom arc outside (430) and the pressure
        /// arc inside (416). Each sweeps up to 50°. A bed counts only within 40 m, and the search
        /// runs at most every 0.5 s.
        /// </summary>
        const float CoilMeterAngleDeg = 55f;
        const float CoilBloomRadius = 430f;
        const float CoilPressureRadius = 416f;
        const float CoilArcThickness = 6f;
        const float CoilMeterMaxSweepDeg = 50f;
        const float CoilMeterMaxBedRange = 40f;
        const float CoilBedQueryInterval = 0.5f;
        /// <summary>
        /// Pressure above 0.7 starts shifting the meter from white toward red. The same value also
        /// gates the pressure hint.
        /// </summary>
        const float PressureRedThreshold = 0.7f;
        /// <summary>
        /// The pressure pulse rate rises linearly from 0.5 Hz at no pressure to 2.5 Hz at full
        /// pressure.
        /// </summary>
        const float CoilPressureBaseHz = 0.5f;
        const float CoilPressureHzPerPressure01 = 2f;
        const float CoilPressureAlphaMin = 0.55f;
        const float CoilPressureAlphaMax = 1f;
        static readonly Color BloomFillColor          = new Color(0.88f, 0.48f, 0.17f, 0.9f);
        static readonly Color PressureFillColorLow    = new Color(1f, 1f, 1f, 0.9f);
        static readonly Color PressureFillColorHigh   = new Color(0.95f, 0.15f, 0.10f, 0.95f);

        /// <summary>
        /// Contextual hints are re-evaluated at most once per second. The tutorial hint applies for
        /// the first 20 s after the HUD is built, and the ram hint from 25 s onward while nothing
        /// has been eaten.
        /// </summary>
        const float HintEvalInterval = 1f;
        const int HintFontSize = 20;
        const float TutorialHintSeconds = 20f;
        const float RamHintDelaySeconds = 25f;
        const string TutorialHintText =
            "W throttle · A/D steer · Space/Ctrl dive · Shift rise · E erupt";
        const string RamHintText =
            "heavy hulls resist head-on hits — build speed, erupt (E), smash down (S)";
        const string CoilHintText =
            "coil the amber bed: stay shallow, keep speed moderate, keep turning";
        const string PressureHintText =
            "pressure — clear the blast ring or feed it to the edge";
        const string MoltenMetalHintText = "MOLTEN METAL — IT BURNS — GET OUT";
        const string OpenWaterHintText = "OPEN WATER — IT DROWNS — GET OUT";
        /// <summary>
        /// A static override set from outside this class. When non-empty it takes the hint line,
        /// unless the liquid, level-exit, edge, first-contact or tutorial-panel cases apply first.
        /// </summary>
        public static string ChecklistHintOverride;
        static readonly Color HintColor = new Color(1f, 1f, 1f, 0.9f);
        static readonly Color GoalArcColor = new Color(0.78f, 0.88f, 1f);

        /// <summary>
        /// A pulse style chosen from a contact's tint by ClassifyRhythm. Each kind gets its own
        /// modulation in UpdateContactArc.
        /// </summary>
        enum RhythmKind
        {
            Machine,
            Bed,
            Convoy,
            Depot,
            Threat,
        }

        WyrmController _wyrm;
        Camera _cam;
        Canvas _canvas;
        RectTransform _arcRoot;
        Text _depthText;
        /// <summary>
        /// Parallel three-slot arrays. SenseSystem.Tick fills _senseReadings and returns how many
        /// entries are valid, which is stored in _senseCount.
        /// </summary>
        readonly ArcGraphic[] _contactArcs = new ArcGraphic[3];
        readonly SenseSystem.SenseReading[] _senseReadings = new SenseSystem.SenseReading[3];
        /// <summary>
        /// One arc per entry in LiquidPerimeterBearingsDeg; both hold four.
        /// </summary>
        readonly ArcGraphic[] _liquidPerimeterArcs = new ArcGraphic[4];
        Text _hintText;
        Text _objectiveControls;
        Text _nestCargo;
        /// <summary>
        /// One glyph per gathering site, for up to three sites, laid out along the bottom of the
        /// screen.
        /// </summary>
        readonly ResourceGlyph[] _homeRequirements = new ResourceGlyph[3];
        // Out-of-range sentinel so the first frame always writes the depth word.
        DepthState _lastDepthShown = (DepthState)(-1);
        float _nextHintEvalTime;
        /// <summary>
        /// Set whenever a priority branch writes the hint line. The next normal evaluation clears
        /// it and re-evaluates at once instead of waiting out the 1 s throttle.
        /// </summary>
        bool _priorityHintShown;
        /// <summary>
        /// The last first-contact hint seen and the time its 8 s display window ends.
        /// </summary>
        string _beatHint;
        float _beatHintUntil;
        const float BeatHintSeconds = 8f;
        /// <summary>
        /// Mirrors the text last written, so most branches only touch the Text component when the
        /// string changes.
        /// </summary>
        string _lastHintShown = "";
        float _hudStartTime;
        /// <summary>
        /// The growth stage at build time, or at the last ResetSpawnHintBaseline call. Once the
        /// stage differs, contextual hints stop for good.
        /// </summary>
        int _initialGrowthStageForHints;
        bool _hintsSuppressedForever;
        int _lastEatenSeen;
        /// <summary>
        /// The flare timers use -1 as idle. A positive value counts down in Update.
        /// </summary>
        float _eatFlareTimer = -1f;
        int _senseCount;

        ArcGraphic _progressArc;
        bool _progressArcVisible;

        float _victoryFlareTimer = -1f;
        bool _victoryReachedSeen;
        /// <summary>
        /// The int.MinValue sentinel guarantees that the first near-done count is formatted.
        /// </summary>
        int _lastNearDoneRemainingFormatted = int.MinValue;
        string _cachedNearDoneHintText = "";

        CoilTracker _coilTracker;
        /// <summary>
        /// Ensures FindAnyObjectByType runs only once, even when no CoilTracker exists.
        /// </summary>
        bool _coilTrackerLookupDone;
        GlassBed _nearestBed;
        float _nextBedQueryTime;
        bool _coilMetersVisible;
        ArcGraphic _bloomArc;
        ArcGraphic _pressureArc;

        /// <summary>
        /// A was-visible/dismissed pair for each contextual hint, advanced by Advance.
        /// </summary>
        bool _hintTutorialWasVisible;
        bool _hintTutorialDismissed;
        bool _hintRamWasVisible;
        bool _hintRamDismissed;
        bool _hintCoilWasVisible;
        bool _hintCoilDismissed;
        bool _hintPressureWasVisible;
        bool _hintPressureDismissed;
        static SenseRingHUD _instance;
        public const float GoalArcRadius = 446f;
        const float ObjectiveSymbolSize = 64f;
        const float ObjectiveLabelInset = 46f;
        /// <summary>
        /// Within 25 m horizontally of the goal, the distance label is hidden.
        /// </summary>
        const float ObjectiveArrivalMeters = 25f;
        ResourceGlyph _objective;
        Text _objectiveDistance;
        readonly ArcGraphic[] _resourceArcs = new ArcGraphic[ResourceArcSlots];
        /// <summary>
        /// A list reused every frame and refilled by CollectRadarSources, or cleared when there is
        /// no matching gathering.
        /// </summary>
        readonly System.Collections.Generic.List<ResourceGathering.RadarSource> _radarSources = new System.Collections.Generic.List<ResourceGathering.RadarSource>();
        const int ResourceArcSlots = 8;
        const float ResourceArcRadius = 408f;
        const float ResourceArcThickness = 4.5f;
        /// <summary>
        /// Sources at or beyond 700 m horizontally read as closeness 0.
        /// </summary>
        const float ResourceArcFarMetres = 700f;

        /// <summary>
        /// Re-captures the current growth stage as the baseline for the hint suppression check. It
        /// does not undo _hintsSuppressedForever once that flag is set.
        /// </summary>
        public void ResetSpawnHintBaseline() { _initialGrowthStageForHints = _wyrm.GrowthStage; }

        /// <summary>
        /// Creates the HUD object under the parent and builds all graphics. It also creates a
        /// TeachingSequencer under the same parent.
        /// </summary>
        public static SenseRingHUD Create(Transform parent, WyrmController wyrm, Camera cam)
        {
            var go = new GameObject("SenseRingHUD");
            go.transform.SetParent(parent, false);
            var ring = go.AddComponent<SenseRingHUD>();
            ring.Build(wyrm, cam);
            _instance = ring;
            TeachingSequencer.Create(parent, wyrm);
            return ring;
        }

        /// <summary>
        /// Vitals.Reset runs before Eaten is sampled, so the eat-flare baseline is the post-reset
        /// count and no flare fires on the first frame. The elements are built as siblings in this
        /// order, and later siblings draw over earlier ones.
        /// </summary>
        void Build(WyrmController wyrm, Camera cam)
        {
            _wyrm = wyrm;
            _cam = cam;
            Vitals.Reset();
            _lastEatenSeen = Vitals.Eaten;

            _canvas = gameObject.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;

            // CanvasScaler keeps the ring at a constant CSS-pixel radius — without it
            // ScreenSpaceOverlay is 1:1 with device pixels and the ring balloons on
            // HiDPI displays (a 430 px radius becomes ~1181 device px on a Retina Mac).
            var scaler = gameObject.AddComponent<CanvasScaler>();
            // With a 1920×1080 reference and a 0.5 match, the scale is the geometric blend of the
            // width and height ratios. At 3840×2160 both ratios are 2, so a 430 px radius becomes
            // 860 device pixels.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;

            gameObject.AddComponent<GraphicRaycaster>();

            var canvasRect = (RectTransform)transform;
            _hudStartTime = Time.time;
            _initialGrowthStageForHints = _wyrm.GrowthStage;

            _arcRoot = BuildArcRoot(canvasRect);
            BuildDepthWord(canvasRect);
            BuildContactRing(_arcRoot);
            BuildLiquidPerimeter(_arcRoot);
            BuildCoilMeters(_arcRoot);
            BuildProgressArc(_arcRoot);
            BuildGoalArc(_arcRoot);
            BuildResourceArcs(_arcRoot);
            BuildHintLine(canvasRect);
        }

        /// <summary>
        /// Set by UpdateGoalArc each frame. ObjectiveLabel returns the distance text only while
        /// that label is active, and an empty string otherwise.
        /// </summary>
        public bool ObjectiveVisible { get; private set; }
        public Vector3 ObjectiveTarget { get; private set; }
        public string ObjectiveLabel => _objectiveDistance != null && _objectiveDistance.gameObject.activeSelf ? _objectiveDistance.text : "";
        public ResourceGlyph ObjectiveSymbol => _objective;
		/// <summary>
		/// Drives the cargo line and the home requirement glyphs. Both need a discovered nest, no
		/// victory, an active gathering, a living enabled wyrm, Playing state and unblocked input.
		/// </summary>
		private void UpdateNestIndicators(NestLevel nest)
		{
			var gathering = ResourceGathering.Active;
			bool visible = nest != null && nest.Discovered && !NestLevel.VictoryReached
			               && gathering != null && _wyrm.enabled && _wyrm.LifeRemaining01 > 0f
			               && Cinder.Flow.GameFlow.Current == Cinder.Flow.GameFlow.State.Playing
			               && !Cinder.Flow.GameFlow.RunInputBlocked;
			// Because visible is tested first, gathering is never dereferenced here when it is
			// null.
			_nestCargo.gameObject.SetActive(visible && gathering.TotalCarried > 0.001f);
			if (_nestCargo.gameObject.activeSelf)
				_nestCargo.text = $"Cargo  {Mathf.RoundToInt(gathering.TotalCarried)} / {Mathf.RoundToInt(gathering.CargoCapacity)}";

			// Visibility comes from the nest as a function of head position. It scales every
			// glyph's alpha, and zero hides them all.
			float visibility = visible ? nest.HomeIndicatorVisibility(_wyrm.HeadPosition) : 0f;
			for (int i = 0; i < _homeRequirements.Length; i++)
			{
				var glyph = _homeRequirements[i];
				bool order = visibility > 0f && gathering != null && i < gathering.Sites.Count;
				glyph.gameObject.SetActive(order);
				if (order)
				{
					var cycle = gathering.Sites[i].cycle;
					// Fill is the delivered count over 10, clamped. For 4 delivered, fill is 0.4
					// and alpha is visibility × lerp(0.45, 0.85, 0.4) = visibility × 0.61.
					float remaining = Mathf.Clamp01(cycle.delivered / 10f);
					Color tint = new Color(0.96f, 0.94f, 0.89f, visibility * Mathf.Lerp(0.45f, 0.85f, remaining));
					glyph.Set(cycle.kind, tint, remaining, false, true);
				}
			}
		} 

		/// <summary>
		/// Resource arcs start clear with zero sweep. A zero sweep is how UpdateResourceArcs hides
		/// unused slots.
		/// </summary>
		private void BuildResourceArcs(RectTransform arcRoot)
        {
            for (int i = 0; i < ResourceArcSlots; i++)
            {
                var arc = ArcGraphic.Create(arcRoot, "ResourceArc" + i, ResourceArcRadius, ResourceArcThickness, Color.clear);
                arc.SweepDeg = 0f;
                arc.ApexRise = 2f;
                _resourceArcs[i] = arc;
            }
        }

        /// <summary>
        /// Fills radar sources only when the active gathering belongs to this wyrm. It then sorts
        /// them by squared 3D distance to the head, so the nearest eight take the eight slots.
        /// Slots beyond the source count get zero sweep.
        /// </summary>
        void UpdateResourceArcs(float t)
        {
            var gathering = ResourceGathering.Active;
            if (gathering != null && gathering.Owner == _wyrm) gathering.CollectRadarSources(_radarSources);
            else _radarSources.Clear();
            var head = _wyrm.HeadPosition;
            _radarSources.Sort((a, b) => {
                var da = (a.position - head).sqrMagnitude;
                return da.CompareTo((b.position - head).sqrMagnitude);
            });
            for (int i = 0; i < ResourceArcSlots; i++)
            {
                var arc = _resourceArcs[i];
                if (i >= _radarSources.Count) { arc.SweepDeg = 0f; continue; }
                var source = _radarSources[i];
                // Closeness is measured on the horizontal plane only, so height
                // differences don't change how near a source reads.
                var toSource = source.position - head;
                toSource.y = 0f;
                // At 350 m horizontally, closeness is 0.5. That gives a sweep of lerp(3.5, 13,
                // 0.25) ≈ 5.9°, a thickness of lerp(3.15, 6.3, 0.5) ≈ 4.7, and base alpha 0.625.
                // The squared term keeps far arcs narrow until close.
                float closeness = 1f - Mathf.Clamp01(toSource.magnitude / ResourceArcFarMetres);
                // Contested sources pulse at the threat rate between 0.1 and 1 (0.55 ± 0.45).
                // Uncontested sources stay at 1.
                float pulse = source.contested ? 0.55f + 0.45f * Mathf.Sin(t * ThreatHz * Mathf.PI * 2f) : 1f;
                arc.CenterAngleDeg = ComputeBearingDeg(_cam, source.position);
                arc.SweepDeg = Mathf.Lerp(ContactBaseThickness, 13f, closeness * closeness);
                arc.Thickness = Mathf.Lerp(ResourceArcThickness * 0.7f, ResourceArcThickness * 1.4f, closeness);
                // A contested source's tint is pulled 35% toward orange.
                Color tint = source.contested ? Color.Lerp(source.tint, new Color(1f, 0.55f, 0.25f), 0.35f) : source.tint;
                // Final alpha is the closeness alpha times the pulse times a stock factor. The
                // stock factor runs from 0.6 when empty to 1 when full.
                arc.color = new Color(tint.r, tint.g, tint.b, Mathf.Lerp(0.35f, 0.9f, closeness) * pulse * Mathf.Lerp(0.6f, 1f, source.stock01));
            }
        } 

		/// <summary>
		/// Builds a 64 px objective glyph and a 120×28 distance label, both centred on the arc root
		/// and both hidden until UpdateGoalArc shows them.
		/// </summary>
		private void BuildGoalArc(RectTransform arcRoot)
        {
            var go = new GameObject("Objective", typeof(RectTransform), typeof(CanvasRenderer));
            go.transform.SetParent(arcRoot, false);
            _objective = go.AddComponent<ResourceGlyph>();
            _objective.raycastTarget = false;
            _objective.rectTransform.pivot = _objective.rectTransform.anchorMin = _objective.rectTransform.anchorMax = new Vector2(.5f, .5f);
            _objective.rectTransform.sizeDelta = Vector2.one * ObjectiveSymbolSize;
            var distanceRect = CreateUIObject("ObjectiveDistance", arcRoot);
            distanceRect.pivot = distanceRect.anchorMin = distanceRect.anchorMax = new Vector2(.5f, .5f);
            distanceRect.sizeDelta = new Vector2(120f, 28f);
            _objectiveDistance = distanceRect.gameObject.AddComponent<Text>();
            _objectiveDistance.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            _objectiveDistance.fontSize = 21;
			_objectiveDistance.fontStyle = FontStyle.Bold;
            _objectiveDistance.alignment = TextAnchor.MiddleCenter;
            _objectiveDistance.color = new Color(1f, 1f, 1f, 0.95f);
            _objectiveDistance.raycastTarget = false; // The shadow gives it enough contrast over busy cliffs.
			var shadow = distanceRect.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.65f); // An edge keeps the number readable against bright cliffs.
			shadow.effectDistance = new Vector2(1.5f, -2f);
            var outline = distanceRect.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0.025f, 0.022f, 0.018f, .9f);
            outline.effectDistance = new Vector2(1.2f, -1.2f);
            go.SetActive(false); distanceRect.gameObject.SetActive(false);
        }

        /// <summary>
        /// Shows the marker when the wyrm is alive, the state is Playing, the checklist is not
        /// complete, and at least one goal source exists. These sources are a carrying tutorial, a
        /// nest run, an unconsumed first-contact target, an open unreached exit, or a checklist
        /// goal position.
        /// </summary>
        void UpdateGoalArc(float t)
        {
            if (_objective == null) return;
            bool alive = _wyrm.enabled && _wyrm.LifeRemaining01 > 0f;
            var gathering = ResourceGathering.Active;
            var checklist = TeachingChecklist.Active;
            bool carryingTutorial = gathering != null && gathering.Owner == _wyrm && gathering.HasTarget && checklist != null && checklist.CrossingComplete;
            bool nestRun = NestLevel.Active != null;
			var firstContact = FirstContactSequence.Active;
			bool firstContactRun = firstContact != null && firstContact.Target != null && !firstContact.Target.Consumed;
			bool exitRun = LevelExit.Open && !LevelExit.Reached;
			bool visible = alive && Cinder.Flow.GameFlow.Current == Cinder.Flow.GameFlow.State.Playing
			               && !TeachingChecklist.ChecklistComplete && (carryingTutorial || nestRun || firstContactRun || exitRun || TeachingChecklist.HasGoalPosition);
            ObjectiveVisible = visible;
            _objective.gameObject.SetActive(visible);
            if (!visible) { _objectiveDistance.gameObject.SetActive(false); return; }
            Vector3 goal;
            // A carrying tutorial uses the gathering's own target and glyph state, except while
            // the exit is open. Otherwise the goal is chosen in the order exit, nest,
            // first-contact target, checklist position, shown with the plain waypoint glyph.
            if (carryingTutorial && !exitRun)
            {
                goal = gathering.TargetPosition;
                _objective.Set(gathering.CarryKind, gathering.GuidanceTint, gathering.CarriedFraction, gathering.Transferring, gathering.Returning);
            }
            else
            {
				goal = exitRun ? LevelExit.Goal(null, _wyrm.HeadPosition) : nestRun ? NestLevel.Active.GoalPosition : firstContactRun ? firstContact.Target.transform.position : TeachingChecklist.GoalWorldPosition;
                _objective.SetWaypoint(GoalArcColor);
            }
            ObjectiveTarget = goal;
            float bearing = ComputeBearingDeg(_cam, goal);
            // Converts the clockwise bearing into a screen direction: 0° gives (0,1) at the top
            // and 90° gives (1,0) at the right.
            var dir = new Vector2(Mathf.Sin(bearing * Mathf.Deg2Rad), Mathf.Cos(bearing * Mathf.Deg2Rad));
            _objective.rectTransform.anchoredPosition = dir * GoalArcRadius;
            _objective.SetBearing(bearing, true);
            var flat = goal - _wyrm.HeadPosition; flat.y = 0f;
            float distance = flat.magnitude;
            // Arrival is either under 25 m of horizontal distance or, while carrying in the
            // tutorial, the gathering reporting that it can interact. Either case hides the label.
            bool arrived = distance < ObjectiveArrivalMeters || (carryingTutorial && gathering.CanInteract);
            _objectiveDistance.gameObject.SetActive(!arrived);
            if (arrived) return;
            // Distances of 100 m or more round to the nearest 10, and shorter ones to the nearest
            // 5. For example, 137 m shows "140 m" and 43 m shows "45 m".
            int rounded = distance >= 100f ? Mathf.RoundToInt(distance / 10f) * 10 : Mathf.RoundToInt(distance / 5f) * 5;
            _objectiveDistance.text = rounded + " m";
            // The label sits 46 px inside the glyph, at radius 400, along the same direction.
            _objectiveDistance.rectTransform.anchoredPosition = dir * (GoalArcRadius - ObjectiveLabelInset);
        }

        RectTransform BuildArcRoot(RectTransform canvasRect)
        {
            var root = CreateUIObject("ArcRoot", canvasRect);
            // Stretch-stretch with offsets 0..0 makes anchoredPosition (0,0) the canvas
            // center, so child graphics live in center-relative coordinates.
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.offsetMin = Vector2.zero;
            root.offsetMax = Vector2.zero;
            root.pivot = new Vector2(0.5f, 0.5f);
            return root;
        }

        /// <summary>
        /// A depth word pinned 20 px from the bottom-left corner. Overflow is enabled so the text
        /// is never clipped by its 320×40 box.
        /// </summary>
        void BuildDepthWord(RectTransform canvasRect)
        {
            var go = CreateUIObject("DepthWord", canvasRect);
            var text = go.gameObject.AddComponent<Text>();
            text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.fontSize = 22;
            text.alignment = TextAnchor.LowerLeft;
            text.color = new Color(1f, 1f, 1f, 0.85f);
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;

            SetAnchor(go, new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(0f, 0f));
            go.anchoredPosition = new Vector2(20f, 20f);
            go.sizeDelta = new Vector2(320f, 40f);
            _depthText = text;
        }

        /// <summary>
        /// Contact arcs start fully transparent with zero sweep. UpdateContactArc sets every
        /// property each frame that a reading exists.
        /// </summary>
        void BuildContactRing(RectTransform arcRoot)
        {
            for (int i = 0; i < _contactArcs.Length; i++)
            {
                var arc = ArcGraphic.Create(arcRoot, "Contact" + i,
                    ContactRingRadius, ContactBaseThickness, new Color(1f, 1f, 1f, 0f));
                arc.SweepDeg = 0f;
                arc.ApexRise = ContactApexRise;
                _contactArcs[i] = arc;
            }
        }

        void Update()
        {
            // While paused or during the aftermath, the canvas is disabled and nothing below runs.
            // The flare timers therefore freeze rather than decay.
            bool show = Cinder.Flow.GameFlow.Current != Cinder.Flow.GameFlow.State.Paused && !FirstContactAftermath.Playing;
            if (_canvas != null) _canvas.enabled = show;
            if (!show) return;
            if (_wyrm == null || _cam == null) return;

            var nest = NestLevel.Active;
            // Objective controls appear only when the nest allows switching and the wyrm is alive,
            // in Playing state, with input not blocked. The unload line is appended to the nest's
            // own hint.
            bool controlsVisible = nest != null && nest.CanSwitchObjective && _wyrm.enabled && _wyrm.LifeRemaining01 > 0f
                                   && Cinder.Flow.GameFlow.Current == Cinder.Flow.GameFlow.State.Playing
                                   && !Cinder.Flow.GameFlow.RunInputBlocked;
            _objectiveControls.gameObject.SetActive(controlsVisible);
            if (controlsVisible)
                _objectiveControls.text = nest.ObjectiveControlHint + "\nF  Unload at home";
            UpdateNestIndicators(nest);

            var depth = _wyrm.Depth;
            // The depth text is rewritten only when the depth state changes.
            if (depth != _lastDepthShown)
            {
                _lastDepthShown = depth;
                _depthText.text = DepthLabel(depth);
            }

            // The eat check runs before flareU is computed, so a new eat flares on this same
            // frame.
            CheckEatenChange();
            float t = Time.time;
            Vector3 head = _wyrm.HeadPosition;
            _senseCount = SenseSystem.Tick(_wyrm, t, _senseReadings);
            CheckVictoryFlare();

            // Both flares become a strength from 0 upward. An eat flare starts at 1, and a victory
            // flare starts at 2 and is still 1 after 0.175 s. The stronger of the two drives the
            // contact arcs.
            float eatFlareU = _eatFlareTimer > 0f ? _eatFlareTimer / EatFlareDuration : 0f;
            float victoryFlareU = _victoryFlareTimer > 0f ? _victoryFlareTimer / EatFlareDuration * VictoryFlareStrengthMul : 0f;
            float flareU = Mathf.Max(eatFlareU, victoryFlareU);

            bool nearDone = IsNearDone();
            // The shimmer runs from 0 to 1 at 1.5 Hz while near done. The alpha boost rides on it,
            // from 0.15 to 0.30.
            float nearDoneShimmer01 = nearDone ? 0.5f + 0.5f * Mathf.Sin(t * NearDoneShimmerHz * Mathf.PI * 2f) : 0f;
            float nearDoneAlphaBoost = nearDone ? NearDoneAlphaFloorBoost + NearDoneShimmerAmplitude * nearDoneShimmer01 : 0f;

            for (int i = 0; i < _contactArcs.Length; i++)
            {
                // A slot is drawn only within the returned count and with a live target; otherwise
                // it is hidden.
                if (i < _senseCount && _senseReadings[i].Target != null)
                    UpdateContactArc(i, _senseReadings[i], t, flareU, nearDoneAlphaBoost);
                else
                    HideContactArc(i);
            }

            // The timers decay after the contact arcs have read them. On reaching zero they snap
            // to -1, so the > 0 checks go idle.
            if (_eatFlareTimer > 0f)
            {
                _eatFlareTimer -= Time.deltaTime;
                if (_eatFlareTimer <= 0f) _eatFlareTimer = -1f;
            }
            if (_victoryFlareTimer > 0f)
            {
                _victoryFlareTimer -= Time.deltaTime;
                if (_victoryFlareTimer <= 0f) _victoryFlareTimer = -1f;
            }

            // The remaining elements update after the flare decay. The progress arc therefore uses
            // the victory strength computed before the decay.
            UpdateLiquidPerimeter(t);
            UpdateCoilMeters(t, head);
            UpdateProgressArc(nearDone, nearDoneShimmer01, victoryFlareU);
            UpdateGoalArc(t);
            UpdateResourceArcs(t);
            UpdateHintLine(t);
        }

        /// <summary>
        /// True only in scenarios won by clearing the roster, with a non-zero prey total and 1 to 3
        /// prey left. At 0 remaining it turns false, so the shimmer and near-done hint stop at the
        /// clear.
        /// </summary>
        bool IsNearDone()
        {
            if (!ScenarioDirector.Active.VictoryOnRosterClear) return false;
            if (ScenarioDirector.PreyTotal <= 0) return false;
            int remaining = ScenarioDirector.PreyRemaining;
            return remaining >= 1 && remaining <= NearDoneRemainingThreshold;
        }

        /// <summary>
        /// Edge-triggered: the victory flare starts once when VictoryReached turns true. If
        /// VictoryReached later turns false, the latch clears, so a later victory flares again.
        /// </summary>
        void CheckVictoryFlare()
        {
            if (ScenarioDirector.VictoryReached)
            {
                if (!_victoryReachedSeen)
                {
                    _victoryReachedSeen = true;
                    _victoryFlareTimer = EatFlareDuration;
                }
            }
            else
            {
                _victoryReachedSeen = false;
            }
        }

        /// <summary>
        /// Shown only in roster-clear scenarios with prey, and SetActive is called only on a
        /// change. Sweep is the consumed fraction of 90°, so 7 of 20 gives 31.5°. Near done, alpha
        /// shimmers between 0.5 and 0.95. The victory flare adds alpha (clamped to 1) and up to 6
        /// extra thickness at strength 2.
        /// </summary>
        void UpdateProgressArc(bool nearDoneActive, float nearDoneShimmer01, float victoryFlareU)
        {
            bool shouldShow = ScenarioDirector.Active.VictoryOnRosterClear && ScenarioDirector.PreyTotal > 0;
            if (!shouldShow)
            {
                if (_progressArcVisible)
                {
                    _progressArcVisible = false;
                    _progressArc.gameObject.SetActive(false);
                }
                return;
            }
            if (!_progressArcVisible)
            {
                _progressArcVisible = true;
                _progressArc.gameObject.SetActive(true);
            }
            float fraction = Mathf.Clamp01((float)ScenarioDirector.PreyConsumed / ScenarioDirector.PreyTotal);
            _progressArc.SweepDeg = ProgressArcMaxSweepDeg * fraction;
            float alpha = nearDoneActive
                ? Mathf.Lerp(ProgressArcAlpha, ProgressArcNearDoneAlpha, nearDoneShimmer01)
                : ProgressArcAlpha;
            float thickness = ProgressArcThickness;
            if (victoryFlareU > 0f)
            {
                alpha = Mathf.Clamp01(alpha + EatFlareAlphaBoost * victoryFlareU);
                thickness += EatFlareThicknessBoost * victoryFlareU;
            }
            _progressArc.Thickness = thickness;
            _progressArc.color = new Color(ProgressArcColor.r, ProgressArcColor.g, ProgressArcColor.b, alpha);
        }

        /// <summary>
        /// Built at the top of the screen and hidden until UpdateProgressArc finds a roster-clear
        /// scenario.
        /// </summary>
        void BuildProgressArc(RectTransform arcRoot)
        {
            _progressArc = ArcGraphic.Create(arcRoot, "ProgressArc", ProgressArcRadius, ProgressArcThickness, ProgressArcColor);
            _progressArc.CenterAngleDeg = ProgressArcCenterAngleDeg;
            _progressArc.SweepDeg = 0f;
            _progressArc.ApexRise = ProgressArcApexRise;
            _progressArc.gameObject.SetActive(false);
        }

        /// <summary>
        /// Any change in the eaten count, up or down, restarts the eat flare at its full 0.35 s.
        /// </summary>
        void CheckEatenChange()
        {
            if (Vitals.Eaten == _lastEatenSeen) return;
            _lastEatenSeen = Vitals.Eaten;
            _eatFlareTimer = EatFlareDuration;
        }

        /// <summary>
        /// The coil meters stay hidden when no CoilTracker exists or resource gathering is active.
        /// The nearest bed is re-queried every 0.5 s and held between queries. Bloom sets the outer
        /// sweep. The tracker's pressure sets the inner sweep, its colour and its pulse rate.
        /// </summary>
        void UpdateCoilMeters(float t, Vector3 head)
        {
            if (!_coilTrackerLookupDone)
            {
                _coilTrackerLookupDone = true;
                _coilTracker = FindAnyObjectByType<CoilTracker>();
            }
            // Resource play owns its guidance: a bed wake can't muddy the delivery ring.
            if (_coilTracker == null || ResourceGathering.Active != null)
            {
                SetCoilMetersVisible(false);
                return;
            }
            if (t >= _nextBedQueryTime)
            {
                _nextBedQueryTime = t + CoilBedQueryInterval;
                _nearestBed = FindNearestBed(head, CoilMeterMaxBedRange);
            }
            if (_nearestBed == null)
            {
                SetCoilMetersVisible(false);
                return;
            }
            SetCoilMetersVisible(true);
            float bloom01 = Mathf.Clamp01(_nearestBed.Bloom);
            _bloomArc.SweepDeg = CoilMeterMaxSweepDeg * bloom01;
            float pressure01 = Mathf.Clamp01(_coilTracker.NearestBedPressure);
            _pressureArc.SweepDeg = CoilMeterMaxSweepDeg * pressure01;
            // The colour shift starts at 0.7. At pressure 0.85, the colour is halfway between
            // white and red, and the pulse rate is 0.5 + 2 × 0.85 = 2.2 Hz.
            float pressureLerp = Mathf.InverseLerp(PressureRedThreshold, 1f, pressure01);
            Color pressureColor = Color.Lerp(PressureFillColorLow, PressureFillColorHigh, pressureLerp);
            float hz = CoilPressureBaseHz + CoilPressureHzPerPressure01 * pressure01;
            float pulse = 0.5f + 0.5f * Mathf.Sin(t * hz * Mathf.PI * 2f);
            // The pulse alpha runs from 0.55 to 1, scaled by the blended colour's own alpha (0.9
            // to 0.95).
            float alpha = Mathf.Lerp(CoilPressureAlphaMin, CoilPressureAlphaMax, pulse) * pressureColor.a;
            _pressureArc.color = new Color(pressureColor.r, pressureColor.g, pressureColor.b, alpha);
        }

        /// <summary>
        /// SetActive is called only on a real change. The cached flag must match the objects'
        /// actual state for this to hold.
        /// </summary>
        void SetCoilMetersVisible(bool visible)
        {
            if (visible == _coilMetersVisible) return;
            _coilMetersVisible = visible;
            _bloomArc.gameObject.SetActive(visible);
            _pressureArc.gameObject.SetActive(visible);
        }

        /// <summary>
        /// The search starts at range squared, so beds beyond 40 m never qualify. Using &lt;= means
        /// a bed exactly at range counts, and on equal distances the later list entry wins. Null
        /// entries are skipped, and the result is null when nothing is in range.
        /// </summary>
        static GlassBed FindNearestBed(Vector3 from, float maxRange)
        {
            var beds = GlassBed.Live;
            GlassBed best = null;
            float bestSqr = maxRange * maxRange;
            for (int i = 0; i < beds.Count; i++)
            {
                var bed = beds[i];
                if (bed == null) continue;
                float sqr = (bed.transform.position - from).sqrMagnitude;
                if (sqr <= bestSqr)
                {
                    bestSqr = sqr;
                    best = bed;
                }
            }
            return best;
        }

        /// <summary>
        /// Both meters start hidden with zero sweep at the shared 55° bearing. Bloom is drawn in
        /// amber and pressure starts white.
        /// </summary>
        void BuildCoilMeters(RectTransform arcRoot)
        {
            _bloomArc = ArcGraphic.Create(arcRoot, "BloomArc", CoilBloomRadius, CoilArcThickness, BloomFillColor);
            _bloomArc.CenterAngleDeg = CoilMeterAngleDeg;
            _bloomArc.SweepDeg = 0f;
            _bloomArc.gameObject.SetActive(false);
            _pressureArc = ArcGraphic.Create(arcRoot, "PressureArc", CoilPressureRadius, CoilArcThickness, PressureFillColorLow);
            _pressureArc.CenterAngleDeg = CoilMeterAngleDeg;
            _pressureArc.SweepDeg = 0f;
            _pressureArc.gameObject.SetActive(false);
        }

        void BuildHintLine(RectTransform canvasRect)
        {
            var go = CreateUIObject("HintLine", canvasRect);
            var text = go.gameObject.AddComponent<Text>();
            text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            // LowWaterOpening.Requested is read once here. It selects a larger font, a wider box
            // and a higher baseline for the whole life of the HUD.
            bool largeHint = LowWaterOpening.Requested;
            text.fontSize = largeHint ? 28 : HintFontSize;
            text.alignment = TextAnchor.LowerCenter;
            text.color = HintColor;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;

            SetAnchor(go, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f));
            go.anchoredPosition = new Vector2(0f, largeHint ? 28f : 20f);
            go.sizeDelta = new Vector2(largeHint ? 1400f : 900f, 40f);

            var outline = go.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0.025f, 0.022f, 0.018f, 0.80f);
            outline.effectDistance = largeHint ? new Vector2(2f, -2f) : new Vector2(1f, -1f);
            outline.useGraphicAlpha = true;

            _hintText = text;

            // Mixed objective ownership gets plain notation. Keep these cues separate from the huge fort
            // marker so nothing reads as letters printed onto the wyrm or surrounding sand.
            var cap = CreateUIObject("ObjectiveControls", canvasRect);
            SetAnchor(cap, Vector2.zero, Vector2.zero, Vector2.zero);
            // The objective controls sit at (24, 64) and the cargo line at (24, 126), both from
            // the bottom-left corner and both hidden until Update enables them.
            cap.anchoredPosition = new Vector2(24f, 64f);
            cap.sizeDelta = new Vector2(560f, 54f);
            _objectiveControls = cap.gameObject.AddComponent<Text>();
            _objectiveControls.font = text.font; _objectiveControls.fontSize = 18;
            _objectiveControls.alignment = TextAnchor.LowerLeft; _objectiveControls.color = HintColor; _objectiveControls.raycastTarget = false;
            var capOutline = cap.gameObject.AddComponent<Outline>();
            capOutline.effectColor = new Color(0.025f, 0.022f, 0.018f, .8f); capOutline.effectDistance = new Vector2(1f, -1f);
            cap.gameObject.SetActive(false);
            var cargo = CreateUIObject("NestCargo", canvasRect);
            SetAnchor(cargo, Vector2.zero, Vector2.zero, Vector2.zero);
            cargo.anchoredPosition = new Vector2(24f, 126f);
            cargo.sizeDelta = new Vector2(200f, 24f);
            _nestCargo = cargo.gameObject.AddComponent<Text>();
            _nestCargo.font = text.font; _nestCargo.fontSize = 16;
            _nestCargo.alignment = TextAnchor.LowerLeft;
            _nestCargo.color = new Color(0.96f, 0.94f, 0.89f, 0.65f);
            _nestCargo.raycastTarget = false;
            var cargoOutline = cargo.gameObject.AddComponent<Outline>();
            cargoOutline.effectColor = new Color(0.025f, 0.022f, 0.018f, 0.8f);
            cargoOutline.effectDistance = new Vector2(1f, -1f);
            cargo.gameObject.SetActive(false);
			// Three 44 px glyphs centred along the bottom at x = -54, 0 and 54, 94 px up, with a
			// fixed upward bearing, all hidden until UpdateNestIndicators uses them.
			for (int i = 0; i < _homeRequirements.Length; i++) { var rect = CreateUIObject("HomeRequirement" + i, canvasRect); SetAnchor(rect, new Vector2(0.5f,0),new Vector2(.5f,0),new Vector2(.5f,.5f)); rect.anchoredPosition = new Vector2((i-1)*54f, 94f); rect.sizeDelta = Vector2.one*44f; _homeRequirements[i]=rect.gameObject.AddComponent<ResourceGlyph>(); _homeRequirements[i].raycastTarget=false; _homeRequirements[i].SetBearing(0f,false); rect.gameObject.SetActive(false); }
        }

        // Re-evaluate the top-line hint at most at HintEvalInterval (1Hz) and only
        // write to the Text component when the string actually changes.
        void UpdateHintLine(float t)
        {
            // Hint line is for active play only — the pause menu and the aftermath hold
            // the screen clean.
            if (Cinder.Flow.GameFlow.Current != Cinder.Flow.GameFlow.State.Playing)
            {
                _hintText.text = "";
                _lastHintShown = "";
                return;
            }

			// Any grounded molten-metal or open-water contact is survival data and wins the line.
			if (_wyrm.InLiquid)
            {
                _priorityHintShown = true;
                string hazardHint = _wyrm.LiquidKind == LiquidHazard.Kind.MoltenMetal
                    ? MoltenMetalHintText : OpenWaterHintText;
                if (hazardHint != _lastHintShown)
                {
                    _lastHintShown = hazardHint;
                    _hintText.text = hazardHint;
                }
                return;
            }

            // The level exit hint is written every frame without the change check. It outranks
            // everything except liquid contact.
            if (!string.IsNullOrEmpty(LevelExit.Hint))
            {
                _priorityHintShown = true; _lastHintShown = LevelExit.Hint; _hintText.text = _lastHintShown; return;
            }

			// Visible boundaries remain live even if a reset beat has a temporary hint.
			if (PlayableBounds.NearEdge(_wyrm.HeadPosition) && !string.IsNullOrEmpty(PlayableBounds.EdgeHint))
            {
                // The edge hint applies only while the head is near a playable boundary and a hint
                // string exists.
                _priorityHintShown = true; _lastHintShown = PlayableBounds.EdgeHint; _hintText.text = _lastHintShown; return;
            }

            // The first-contact sequence's transient guidance. An 8 s hold windows the
            // beat's hint; between holds the line goes quiet.
            if (FirstContactSequence.Active != null)
            {
                // A null hint counts as empty. A new string restarts the 8 s window, so a hint
                // first seen at t = 30 shows until t = 38. The same string after that stays blank
                // until the hint changes.
                string h = FirstContactSequence.Active.Hint ?? "";
                if (h != _beatHint) { _beatHint = h; _beatHintUntil = t + BeatHintSeconds; }
                _hintText.text = t < _beatHintUntil ? h : "";
                _lastHintShown = _hintText.text;
                return;
            }

            // Clearing here does not set _priorityHintShown, so the throttle timer stays as it
            // was.
            if (TeachingChecklist.TutorialPanelVisible)
            {
                // The tutorial panel's own hint supersedes the corner HUD — this lane is not ours.
                _hintText.text = "";
                _lastHintShown = "";
                return;
            }

            // The override is written only when it differs from the last shown text. It marks the
            // line as priority-held.
            if (!string.IsNullOrEmpty(ChecklistHintOverride))
            {
                _priorityHintShown = true;
                if (ChecklistHintOverride != _lastHintShown)
                {
                    _lastHintShown = ChecklistHintOverride;
                    _hintText.text = ChecklistHintOverride;
                }
                return;
            }

            // LEVEL 2 — BUILDER. Its hint lane is owned by the nest verb prompt alone: tutorial /
            // RAM / coil / pressure hints are guidance the revealed level hasn't earned.
            // (The grounded-liquid warning above still wins.)
            if (NestLevel.Active != null)
            {
                // The nest's hint is written every frame and marked as priority-held.
                _priorityHintShown = true;
                _lastHintShown = NestLevel.Active.Hint;
                _hintText.text = _lastHintShown;
                return;
            }

            // LEVEL 3 — BRITTLE PIN. Until the checklist completes the line stays quiet;
            // afterwards the suppression yields back to the normal hint stack.
            if (TeachingChecklist.Active != null && ScenarioDirector.Active.Index == 1 && !TeachingChecklist.ChecklistComplete)
            {
                // The text is cleared only if something is showing, then the method returns before
                // the throttle and contextual hints run.
                if (_lastHintShown != "") { _lastHintShown = ""; _hintText.text = ""; }
                return;
            }

            // After any priority branch has held the line, this lets the normal stack take over on
            // this same frame.
            if (_priorityHintShown)
            {
                _priorityHintShown = false;
                _nextHintEvalTime = t;
            }

            if (t < _nextHintEvalTime) return;
            _nextHintEvalTime = t + HintEvalInterval;

            // The near-done row beats every other hint, including the suppression below.
            if (IsNearDone())
            {
                // The hint string is rebuilt only when the remaining count changes, so no new
                // string is built on frames where it stays the same.
                int remaining = ScenarioDirector.PreyRemaining;
                if (remaining != _lastNearDoneRemainingFormatted)
                {
                    _lastNearDoneRemainingFormatted = remaining;
                    _cachedNearDoneHintText = NearDoneHintPrefix + remaining.ToString() + NearDoneHintSuffix;
                }
                if (_cachedNearDoneHintText != _lastHintShown)
                {
                    _lastHintShown = _cachedNearDoneHintText;
                    _hintText.text = _cachedNearDoneHintText;
                }
                return;
            }

            // Once the wyrm grows, contextual hints about early-game controls go silent
            // for the arena lifetime — forward-referencing teaching does not reset.
            if (!_hintsSuppressedForever
                && _wyrm.GrowthStage != _initialGrowthStageForHints)
            {
                _hintsSuppressedForever = true;
            }

            string next = "";
            // Each contextual hint shows while its condition holds and is dismissed for good
            // once the condition lapses.
            if (!_hintsSuppressedForever)
            {
                // Elapsed time runs from HUD build time; ResetSpawnHintBaseline does not reset it.
                float elapsedSinceStart = t - _hudStartTime;
                bool bedReachable = _nearestBed != null;
                bool alreadyCoiling = _coilTracker != null && _coilTracker.Coiling;
                float nearestPressure = _coilTracker != null ? _coilTracker.NearestBedPressure : 0f;

                bool tutorialCondition = elapsedSinceStart < TutorialHintSeconds;
                bool ramCondition = elapsedSinceStart >= RamHintDelaySeconds && Vitals.Eaten == 0;
                bool coilCondition = bedReachable && !alreadyCoiling;
                bool pressureCondition = nearestPressure > PressureRedThreshold;

                // All four hints advance on every evaluation, even when a higher one is showing. A
                // lower hint whose condition rises and falls while hidden is therefore dismissed
                // without ever being displayed.
                bool showTutorial  = Advance(tutorialCondition, ref _hintTutorialWasVisible, ref _hintTutorialDismissed);
                bool showRam       = Advance(ramCondition,       ref _hintRamWasVisible,       ref _hintRamDismissed);
                bool showCoil      = Advance(coilCondition,      ref _hintCoilWasVisible,      ref _hintCoilDismissed);
                bool showPressure  = Advance(pressureCondition,  ref _hintPressureWasVisible,  ref _hintPressureDismissed);

                // Priority order: tutorial, ram, coil, pressure. Only one can show at a time.
                if      (showTutorial)  next = TutorialHintText;
                else if (showRam)       next = RamHintText;
                else if (showCoil)      next = CoilHintText;
                else if (showPressure)  next = PressureHintText;
            }

            // When nothing qualifies, next is empty, and this clears the line.
            if (next != _lastHintShown)
            {
                _lastHintShown = next;
                _hintText.text = next;
            }
        }

        /// <summary>
        /// Once dismissed, a hint never returns. A condition that was false from the start does not
        /// dismiss it; only a true-to-false transition does. For example, the ram hint dismisses as
        /// soon as something is eaten after it appeared.
        /// </summary>
        static bool Advance(bool condition, ref bool wasVisible, ref bool dismissed)
        {
            if (dismissed) return false;
            if (!condition)
            {
                if (wasVisible) dismissed = true;
                wasVisible = false;
                return false;
            }
            wasVisible = true;
            return true;
        }

        /// <summary>
        /// Maps one reading onto its slot's arc. Strength sets sweep and base alpha; for example,
        /// 0.5 underground gives 16° and 0.475. A strike cue replaces the rhythm with a white
        /// flicker, so strength then affects only the sweep.
        /// </summary>
        void UpdateContactArc(int slot, SenseSystem.SenseReading reading, float t, float flareU, float nearDoneAlphaBoost)
        {
            ArcGraphic arc = _contactArcs[slot];
            float bearing = ComputeBearingDeg(_cam, reading.Target.position);
            float strength = Mathf.Clamp01(reading.Bearing01Strength);

            // At the surface or airborne, the maximum sweep drops from 26° to 10°.
            bool surface = _wyrm.Depth == DepthState.Surface || _wyrm.Depth == DepthState.Airborne;
            float sweep = Mathf.Lerp(ContactSweepMinDeg, surface ? SurfaceContactSweepMaxDeg : ContactSweepMaxDeg, strength);
            float baseAlpha = Mathf.Lerp(ContactAlphaMin, ContactAlphaMax, strength);
            float thickness = ContactBaseThickness;

            float modulatedAlpha;
            Color tint;

            if (reading.StrikeCue)
            {
                float flareOsc = 0.5f + 0.5f * Mathf.Sin(t * StrikeCueFlareHz * Mathf.PI * 2f);
                modulatedAlpha = Mathf.Lerp(StrikeCueFlareAlphaMin, 1f, flareOsc);
                tint = StrikeCueColor;
                thickness = ContactBaseThickness * StrikeCueThicknessScale;
            }
            else
            {
                var rhythm = ClassifyRhythm(reading.Tint);
                float slotPhase = slot * SlotPhaseOffsetSeconds;
                float rhythmAlphaFactor;
                if (rhythm == RhythmKind.Machine)
                {
                    float osc = 0.5f + 0.5f * Mathf.Sin((t + slotPhase) * MachineHz * Mathf.PI * 2f);
                    rhythmAlphaFactor = Mathf.Lerp(MachineAlphaMin, 1f, osc);
                    thickness = Mathf.Lerp(MachineThicknessMin, MachineThicknessMax, osc);
                }
                else if (rhythm == RhythmKind.Bed)
                {
                    float osc = 0.5f + 0.5f * Mathf.Sin((t + slotPhase) * BedHz * Mathf.PI * 2f);
                    rhythmAlphaFactor = Mathf.Lerp(BedAlphaMin, 1f, osc);
                }
                else if (rhythm == RhythmKind.Convoy)
                {
                    float wave = ConvoyWave01(t + slotPhase);
                    rhythmAlphaFactor = Mathf.Lerp(ConvoyAlphaMin, 1f, wave);
                }
                else if (rhythm == RhythmKind.Depot)
                {
                    float osc = 0.5f + 0.5f * Mathf.Sin((t + slotPhase) * DepotHz * Mathf.PI * 2f);
                    rhythmAlphaFactor = Mathf.Lerp(DepotAlphaMin, 1f, osc);
                }
                else
                {
                    float osc = 0.5f + 0.5f * Mathf.Sin((t + slotPhase) * ThreatHz * Mathf.PI * 2f);
                    // Squaring the oscillation sharpens the threat beat into brief peaks, with
                    // thickness rising from 3.5 to 4.1.
                    float pulse = osc * osc;
                    rhythmAlphaFactor = Mathf.Lerp(ThreatAlphaMin, 1f, pulse);
                    thickness += ThreatThicknessBias * pulse;
                }
                modulatedAlpha = baseAlpha * rhythmAlphaFactor;
                tint = reading.Tint;
            }

            // The flare and near-done boosts are added on top and clamped. A fresh victory flare
            // adds 1.2 alpha, which saturates any contact, and 6 thickness.
            float alpha = Mathf.Clamp01(modulatedAlpha + EatFlareAlphaBoost * flareU + nearDoneAlphaBoost);
            thickness += EatFlareThicknessBoost * flareU;

            arc.CenterAngleDeg = bearing;
            arc.SweepDeg = sweep;
            arc.Thickness = thickness;
            arc.color = new Color(tint.r, tint.g, tint.b, alpha);
        }

        /// <summary>
        /// Hiding only zeroes the sweep; the arc object stays active.
        /// </summary>
        void HideContactArc(int slot) { _contactArcs[slot].SweepDeg = 0f; }

        // Translate a world-space point into a compass bearing in degrees, 0° = top
        // of the screen, increasing clockwise.
        public static float ComputeBearingDeg(Camera cam, Vector3 worldPos)
        {
            var vp = cam.WorldToViewportPoint(worldPos);
            float dx = vp.x - 0.5f;
            float dy = vp.y - 0.5f;
            if (vp.z < 0f) { dx = -dx; dy = -dy; }	// behind the viewer → forward-equivalent bearing
			if (dx * dx + dy * dy < 1e-8f)
            {
                // The target sits at the screen center, so the bearing is degenerate:
                // point straight up.
                dx = 0f; dy = 1f;
            }
            // Atan2(dx, dy) measures from the top and increases clockwise, giving results from
            // -180° to 180°. A point at viewport (0.8, 0.5) gives 90°, and a point on the left
            // gives -90°.
            return Mathf.Atan2(dx, dy) * Mathf.Rad2Deg;
        }

        static void SetAnchor(RectTransform rt, Vector2 min, Vector2 max, Vector2 pivot)
        {
            rt.anchorMin = min;
            rt.anchorMax = max;
            rt.pivot     = pivot;
        }

        /// <summary>
        /// The new object is parented without keeping its world position, so its RectTransform is
        /// laid out in the parent's local space.
        /// </summary>
        static RectTransform CreateUIObject(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        /// <summary>
        /// The perimeter arcs stay active with a fixed sweep. UpdateLiquidPerimeter shows or hides
        /// them through alpha alone.
        /// </summary>
        void BuildLiquidPerimeter(RectTransform arcRoot)
        {
            for (int i = 0; i < LiquidPerimeterBearingsDeg.Length; i++)
            {
                var arc = ArcGraphic.Create(arcRoot, "LiquidPerimeter" + i,
                    LiquidPerimeterRadius, LiquidPerimeterThickness, new Color(0f, 0f, 0f, 0f));
                arc.CenterAngleDeg = LiquidPerimeterBearingsDeg[i];
                arc.SweepDeg = LiquidPerimeterSweepDeg;
                _liquidPerimeterArcs[i] = arc;
            }
        }

        void UpdateLiquidPerimeter(float t)
        {
            float normalizedAlpha = 0f;
            // Outside liquid, the default colour has zero alpha, so all four arcs are written
            // fully transparent every frame.
            Color customColor = default;
            if (_wyrm.InLiquid)
            {
                customColor = _wyrm.LiquidKind == LiquidHazard.Kind.MoltenMetal
                    ? LiquidPerimeterMoltenColor
                    : LiquidPerimeterWaterColor;
                float pulse = 0.5f + 0.5f * Mathf.Sin(t * LiquidPerimeterHz * Mathf.PI * 2f);
                normalizedAlpha = Mathf.Lerp(LiquidPerimeterAlphaMin, LiquidPerimeterAlphaMax, pulse);
            }
            var perimeterColor = new Color(customColor.r, customColor.g, customColor.b, normalizedAlpha);
            for (int i = 0; i < _liquidPerimeterArcs.Length; i++)
                _liquidPerimeterArcs[i].color = perimeterColor;
        }

        /// <summary>
        /// Spread = max − min. (0.5, 0.5, 0.55) has spread 0.05 and gives Machine. (0.3, 0.4, 0.9)
        /// is blue-dominant with red below 0.5 and gives Depot. (0.9, 0.2, 0.1) is red-dominant
        /// with green below 0.4 and gives Threat. (0.9, 0.6, 0.2) gives Bed.
        /// </summary>
        static RhythmKind ClassifyRhythm(Color tint)
        {
            float r = tint.r, g = tint.g, b = tint.b;
            float max = Mathf.Max(r, Mathf.Max(g, b));
            float min = Mathf.Min(r, Mathf.Min(g, b));
            if (max - min < RhythmClassifySatThreshold) return RhythmKind.Machine;
            if (b > r && b > g)
            {
                return r < RhythmClassifyDepotRedMax ? RhythmKind.Depot : RhythmKind.Convoy;
            }
            if (r > g && r > b && g < RhythmClassifyThreatGreenMax) return RhythmKind.Threat;
            return RhythmKind.Bed;
        }

        /// <summary>
        /// Wraps time into the 1.6 s cycle and takes the higher of two cosine taps, so the result
        /// is 0 between taps and peaks at 1 at each tap centre.
        /// </summary>
        static float ConvoyWave01(float t)
        {
            float phase = Mathf.Repeat(t / ConvoyCycleSeconds, 1f);
            float a = CosineBump01(phase, ConvoyTap1CenterFrac, ConvoyTapWidthFrac);
            float b = CosineBump01(phase, ConvoyTap2CenterFrac, ConvoyTapWidthFrac);
            return Mathf.Max(a, b);
        }

        /// <summary>
        /// Distance is measured around the unit circle, so a bump near 0 wraps past 1. With centre
        /// 0.06 and width 0.1, phase 0.085 gives dx 0.025, normalized 0.5, and a value of 0.5.
        /// Phase 0.98 gives dx 0.08 and a value of 0.
        /// </summary>
        static float CosineBump01(float phase01, float centerFrac, float widthFrac)
        {
            float halfWidth = widthFrac * 0.5f;
            float dx = Mathf.Abs(phase01 - centerFrac);
            dx = Mathf.Min(dx, 1f - dx);
            if (dx >= halfWidth) return 0f;
            float normalized = dx / halfWidth;
            return 0.5f + 0.5f * Mathf.Cos(normalized * Mathf.PI);
        }

        /// <summary>
        /// Unlisted states produce an empty label.
        /// </summary>
        static string DepthLabel(DepthState d)
        {
            switch (d)
            {
                case DepthState.Deep:    return "DEEP";
                case DepthState.Shallow: return "SHALLOW";
                case DepthState.Surface: return "SURFACE";
                case DepthState.Airborne: return "AIRBORNE";
                default: return "";
            }
        }
    }
}
