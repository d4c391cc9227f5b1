/*
 * Drives a wyrm's head each physics step. It takes input from the keyboard, a scripted harness, a
 * rider or a built-in autopilot and turns it into throttle, yaw and a target depth below the ash
 * surface. It then moves the head through ash, air or a terminal ascent and resolves the result
 * against basalt and terrain. Update only latches erupt and crash-dive presses into armed flags,
 * and FixedUpdate consumes them once before running life, growth, movement, depth band, contacts,
 * exertion, jaw, wake and liquid updates in a fixed order. Wounds, coil crushes and segment bites
 * feed a 600 s life clock and shed tail segments that regrow with eaten mass.
 */
using System;
using System.Collections.Generic;
using Cinder.Flow;
using UnityEngine;

namespace Cinder
{
    /// <summary>
    /// The explicit ICombatant.ReceiveHit near the end forwards to the public ReceiveHit, so
    /// interface callers and direct callers take the same damage path.
    /// </summary>
    public sealed class WyrmController : MonoBehaviour, IWyrmState, IWyrmBodyDriver, ICombatant
    {
        // --- tuning ---
        const float ThrottleRatePerSecond = 0.8f;
        /// <summary>
        /// Base rate, in m/s², at which _currentSpeed moves toward its target speed. UpdateSwim
        /// raises it by up to 80 % with Charge01 and multiplies it by reverseBrakingMultiplier
        /// while reversing against forward motion.
        /// </summary>
        const float AccelMetersPerSecond2 = 4.905f;
        /// <summary>
        /// At full cruise CruiseSpeedScale is 1.35, so a 26 m/s deep-ash top speed becomes about
        /// 35.1 m/s before the stage and segment scales apply.
        /// </summary>
        const float StraightCruiseBonus = 0.35f;
        /// <summary>
        /// Cruise builds from 0 to 1 over 1.5 s of qualifying input. StartBreach and StartCrawlHop
        /// also reuse this 1.5 s as the breach cooldown.
        /// </summary>
        const float StraightCruiseBuildSeconds = 1.5f;
        /// <summary>
        /// Cruise bleeds from 1 back to 0 over 0.35 s once any cruise condition fails.
        /// </summary>
        const float StraightCruiseBleedSeconds = 0.35f;
        /// <summary>
        /// Horizontal distance to this wyrm's gathering target below which straight cruise cannot
        /// build.
        /// </summary>
        const float CruiseResourceClearance = 40f;
        /// <summary>
        /// Straight-cruise ramp from 0 to 1. UpdateSwim also zeroes it when the head stalls against
        /// an obstacle.
        /// </summary>
        float _straightCruise01;
        /// <summary>
        /// Avoidance blend per second, so shallow avoidance reaches full strength 0.2 s after a
        /// shallow patch is seen ahead.
        /// </summary>
        const float AvoidBlendRate = 5f;
        const float AvoidProbeAheadDist = 12f;
        /// <summary>
        /// The side probes for shallow and liquid avoidance sit 35° left and right of the flat
        /// heading.
        /// </summary>
        const float AvoidProbeAngleDeg = 35f;
        /// <summary>
        /// Breaches and crawl hops launch along the heading tilted up by this pitch.
        /// </summary>
        const float BreachPitchDeg = 32f;
        const float ExertionSmoothRate = 3f;
        /// <summary>
        /// For this long after a landing or a rock escape, the exertion target stays at 1.
        /// </summary>
        const float ExertionBreachGraceSeconds = 2f;
        const float WakeStampDistance = 3f;
        const float WakeRadiusInBodyRadii = 2f;
        /// <summary>
        /// Grid spacing of FindSpawnXZ's spiral, and the ash depth a spawn cell must exceed.
        /// </summary>
        const float SpawnSearchStep = 24f;
        const float SpawnMinAshDepth = 12f;
        /// <summary>
        /// The band change needs the depth to pass a boundary by this margin; UpdateDepthState
        /// traces the resulting thresholds.
        /// </summary>
        const float DepthHysteresis = 0.75f;
        const float StageScaleSmoothTime = 2f;
        /// <summary>
        /// The jaw opens at 12 per second, taking about 0.08 s from closed to fully open. It closes
        /// at 3 per second, taking about 0.33 s.
        /// </summary>
        const float JawOpenAttackRate = 12f;
        const float JawOpenReleaseRate = 3f;
        const float JawHoldAfterReentrySeconds = 0.4f;
        /// <summary>
        /// Food and rival proximity is rescanned every 0.25 s, within 25 m, and only while Speed01
        /// exceeds 0.5.
        /// </summary>
        const float JawEdibleCheckInterval = 0.25f;
        const float JawEdibleCheckRadius = 25f;
        const float JawEdibleSpeedThreshold = 0.5f;
        /// <summary>
        /// While submerged in a liquid hazard, the depth target and the actual depth both move
        /// toward 0.3 m at 24 m/s, effectively locking the head near the top.
        /// </summary>
        const float LiquidDepthLockRate = 24f;
        /// <summary>
        /// Speed multiplier while in liquid; for example, a 20 m/s shallow cap drops to 17 m/s.
        /// </summary>
        const float LiquidSpeedPenalty = 0.85f;
        const float LiquidAvoidBlendRate = 5f;
        /// <summary>
        /// The liquid probe looks ahead by speed × 1.75 s but never less than 10 m, so at 20 m/s it
        /// samples 35 m ahead.
        /// </summary>
        const float LiquidAvoidProbeSeconds = 1.75f;
        const float LiquidAvoidProbeMinDist = 10f;
        /// <summary>
        /// Crawling starts below 0.6 m of ash and ends only above 1.0 m, which keeps the state from
        /// flickering on a boundary.
        /// </summary>
        const float CrawlAshDepthEnter = 0.6f;
        const float CrawlAshDepthExitMargin = 0.4f;
        /// <summary>
        /// Crawling caps max speed at 16 × 0.2 = 3.2 m/s. The same constant is also the depth below
        /// the ash surface at which landings and rock escapes set the head.
        /// </summary>
        const float CrawlSpeedCapFraction = 0.2f;
        /// <summary>
        /// Sideways push in m/s² that slides an airborne head off a rock top instead of letting it
        /// perch there.
        /// </summary>
        const float RockSlideAccel = 6f;
        /// <summary>
        /// An airborne head that barely moves for this long is relocated by EscapeRock.
        /// </summary>
        const float RockRestEscapeSeconds = 0.75f;
        /// <summary>
        /// Counts seconds of airborne rest; FixedUpdate resets it on any real motion, and
        /// EscapeRock resets it on a relocation attempt.
        /// </summary>
        float _rockRestTimer;
        /// <summary>
        /// The crawl slide speed is clamp01(slope × 3) × 4 m/s. A rock slope of 0.2 therefore
        /// slides the head at 2.4 m/s.
        /// </summary>
        const float CrawlSlideMaxSpeed = 4f;
        const float CrawlSlideSlopeGain = 3f;
        /// <summary>
        /// The terminal ascent rises at 6 m/s and ends at 0.15 m, so a head starting 12 m down
        /// reaches the crawl phase in about 2 s.
        /// </summary>
        const float ScriptedAscentRate = 6f;
        const float ScriptedAscentDoneDepth = 0.15f;
        /// <summary>
        /// Inside an active barrier, any depth beyond its clamp is forced up at 6 m/s. Entering
        /// more than 1 m below the clamp costs one segment.
        /// </summary>
        const float BarrierForcedRiseRate = 6f;
        const float BarrierDeepCrossExtraMeters = 1f;
        const int BarrierForceCrossSegmentCost = 1;
        /// <summary>
        /// After any wound or segment bite, further wounds and bites are ignored for 0.8 s.
        /// </summary>
        const float WoundImmunitySeconds = 0.8f;
        const float WoundKnockbackSpeed = 8f;
        /// <summary>
        /// A rival wound knocks back at 8 × 2.5 = 20 m/s, which deep ash damps to 8 m/s.
        /// </summary>
        const float BiteKnockbackMultiplier = 2.5f;
        /// <summary>
        /// The pain rear lifts the shown head up to 4 m (scaled by body size) and pitches it 40°
        /// nose-up over 1.4 s. Only the transform moves, not _position.
        /// </summary>
        const float PainRearSeconds = 1.4f;
        const float PainRearMeters = 4f;
        const float PainRearPitchDeg = 40f;
        /// <summary>
        /// Counts down the pain rear. While it is above zero, IsBiting stays false.
        /// </summary>
        float _painTimer;
        const float WoundKnockbackDeepDamping = 0.4f;
        /// <summary>
        /// Knockback velocity loses 14 m/s each second, so an 8 m/s wound push fades out in about
        /// 0.57 s.
        /// </summary>
        const float KnockbackDecayRate = 14f;

        ITerrain _terrain;
        IWakeSystem _wake;
        /// <summary>
        /// Authoritative head position. The transform shows it plus any pain-rear lift.
        /// </summary>
        Vector3 _position;
        /// <summary>
        /// Heading in degrees: 0 points along +Z and 90 along +X, so increasing yaw turns right.
        /// </summary>
        float _yaw;
        float _throttle01;
        /// <summary>
        /// Signed commanded forward speed in the ash, which is negative while reversing.
        /// UpdateAirborne sets it from horizontal landing speed.
        /// </summary>
        float _currentSpeed;
        float _avoidBlend;
        float _avoidLiquidBlend;
        /// <summary>
        /// World velocity used while airborne. On the ground it is used only to project out
        /// collision corrections.
        /// </summary>
        Vector3 _velocity;
        float _postBreachGraceTimer;
        float _jawHoldTimer;
        Vector3 _knockbackVelocity;
        float _woundImmunityTimer;
        /// <summary>
        /// Latched by Update on an erupt press and consumed once per FixedUpdate, so a press
        /// between physics steps is not lost.
        /// </summary>
        bool _eruptToggleArmed;
        /// <summary>
        /// The previous scripted Erupt value, kept so a held scripted erupt arms only once per
        /// press.
        /// </summary>
        bool _scriptedEruptHeld;
        /// <summary>
        /// While positive, TryStartSurge and StartCrawlHop refuse to start.
        /// </summary>
        float _breachCooldown;
        TerminalState _terminalState;
        Transform _springTransform;

        // Set by a test or script harness; while set it replaces keyboard input.
        public static ScriptedControls? Scripted;

        /// <summary>
        /// Phase clock, phase index and steering-curve offset, plus the control flags that
        /// UpdateAutopilot writes each step. FixedUpdate clears the flags whenever a rider or a
        /// script drives instead.
        /// </summary>
        float _apPhaseTime;
        int _apPhase;
        float _apSteerSeed;
        bool _apThrottleUp, _apLeft, _apRight, _apDive, _apRise, _apErupted;
        /// <summary>
        /// When set, the keyboard erupt is ignored and the autopilot flags are cleared. While no
        /// terminal sequence runs, UpdateSwim also ramps throttle up on its own and turns toward
        /// the SetRiddenSteer direction.
        /// </summary>
        public bool Ridden;
        /// <summary>
        /// Distance travelled since the last wake splat, measured only while the head is at the
        /// surface or in the shallow band.
        /// </summary>
        Vector3 _lastWakeStampPos;
        float _distSinceLastWakeStamp;
        /// <summary>
        /// Set by ForceStage. It removes the scenario's starting-stage floor and the carried
        /// resource cycles from growth.
        /// </summary>
        bool _explicitStageFixture;
        /// <summary>
        /// Cached result of the throttled food and rival scan, reused between rescans.
        /// </summary>
        float _jawEdibleCheckTimer;
        bool _jawEdibleNearby;
        /// <summary>
        /// Depth at which the current surge began. StartBreach divides it by 28 m to scale the
        /// eruption impulse.
        /// </summary>
        float _surgeStartDepth;
        /// <summary>
        /// Armed by an airborne dive press in Update and consumed once by UpdateAirborne.
        /// </summary>
        bool _crashDiveArmed;
        bool _scriptedDiveHeld;
        /// <summary>
        /// Body scale that UpdateStageScale eases StageScale01 toward.
        /// </summary>
        float _growthTargetScale;
        /// <summary>
        /// Multiplier from completed resource cycles, ranging from 1 to 1.36.
        /// </summary>
        float _resourceGrowthScale = 1f;
        /// <summary>
        /// Invoked once per overlapping machine-food collider on each physics step, so a lingering
        /// contact fires every step.
        /// </summary>
        public Action<Collider> HullContact;
        /// <summary>
        /// Speed when the surge began. The eruption impulse uses the smaller of this and the launch
        /// speed.
        /// </summary>
        float _surgeApproachSpeed;
        ManeuverConfig _maneuverConfig;
        WyrmCombatConfig _combatConfig;
        WyrmBody _body;
        SegmentLossConfig _segConfig;
        /// <summary>
        /// Vitals.Mass at the last segment loss or regrow step. Regrowth counts mass gained past
        /// this mark.
        /// </summary>
        float _massAtRegrowMark;

        /// <summary>
        /// Ranges from 1 to 1.35 and multiplies swim max speed.
        /// </summary>
        public float CruiseSpeedScale => 1f + StraightCruiseBonus * _straightCruise01;
        /// <summary>
        /// Ash shallower than 3.2 m at the head or along the probes ahead triggers shallow
        /// avoidance.
        /// </summary>
        public static float MinimumAvoidanceAshDepth => 3.2f;
        public float ShallowAvoidance01 => _avoidBlend;

        // Last resort when an airborne head rests wedged in rock: search rings
        // around it for clear, deep-enough ash and land there.
        void EscapeRock()
        {
            // The rest timer is cleared even if no landing is found, so the search repeats only
            // after another 0.75 s of rest.
            _rockRestTimer = 0f;
            Vector3 landing = Vector3.zero;
            bool found = false;
            // Rings lie at 3, 6, 9, 12 and 15 m with twelve points 30° apart on each, nearest ring
            // first. The landing is therefore the first clear point on the smallest ring that has
            // one.
            for (float radius = 3f; radius <= 15f && !found; radius += 3f)
            {
                for (int i = 0; i < 12 && !found; i++)
                {
                    float angle = i * Mathf.PI * 2f / 12f;
                    float x = _position.x + Mathf.Cos(angle) * radius;
                    float z = _position.z + Mathf.Sin(angle) * radius;
                    // Points with less than 1 m of ash are skipped.
                    if (_terrain.SampleAshDepth(x, z) < 1f) continue;
                    // The candidate sits 0.2 m below the ash surface, the same depth a normal
                    // landing uses.
                    Vector3 candidate = new(x, _terrain.SampleAshSurface(x, z) - CrawlSpeedCapFraction, z);
                    // Candidates whose body sphere would overlap basalt at the current scaled
                    // radius are rejected.
                    if (BasaltCollision.PenetrationDepth(candidate, ScaledBodyRadius) > 0f) continue;
                    landing = candidate;
                    found = true;
                }
            }
            // If no point qualifies, the head stays where it is.
            if (!found) return;

            Debug.Log($"[Wyrm] wedged airborne at {_position}; landing on clear ash at {landing}");
            // This mirrors UpdateAirborne's touchdown bookkeeping. ReentrySeq and the landing time
            // advance, but the impact speed is reported as zero and no wake splat or crash is
            // recorded.
            _position = landing;
            _forward = YawToForward(_yaw);
            _velocity = Vector3.zero;
            _airborne = false;
            CrashDiving = false;
            ReentrySeq++;
            _lastHullLandingTime = Time.time;
            ReentryImpactSpeed = 0f;
            ReentryImpactPosition = landing;
            _currentSpeed = 0f;
            _currentDepthBelowSurface = CrawlSpeedCapFraction;
            // Keeps the swim target at least 1 m deep so the head settles into the ash rather than
            // hovering at the surface.
            _targetDepthBelowSurface = Mathf.Max(_targetDepthBelowSurface, 1f);
            _postBreachGraceTimer = ExertionBreachGraceSeconds;
        }

        /// <summary>
        /// Incremented on each rival-wyrm wound and each segment bite.
        /// </summary>
        public int BiteSeq { get; private set; }

        /// <summary>
        /// Lists every movement, dive and rise key that UpdateSwim reads, so holding any of them
        /// counts as taking manual control.
        /// </summary>
        static bool ManualControlKey() =>
            Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.A) ||
            Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.D) ||
            Input.GetKey(KeyCode.UpArrow) || Input.GetKey(KeyCode.DownArrow) ||
            Input.GetKey(KeyCode.LeftArrow) || Input.GetKey(KeyCode.RightArrow) ||
            Input.GetKey(KeyCode.Space) || Input.GetKey(KeyCode.LeftControl) ||
            Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.LeftShift) ||
            Input.GetKey(KeyCode.RightShift);

        /// <summary>
        /// Cycles through three phases of 10, 6 and 14 s, holding full throttle throughout. Phase 0
        /// dives, phase 1 holds depth, and phase 2 rises and tries one surge.
        /// </summary>
        void UpdateAutopilot(float dt)
        {
            // Any manual control key reclaims the wyrm from the autopilot — the governor
            // never fights the hand.
            if (Autopilot && ManualControlKey()) Autopilot = false;
            // The flags are cleared before the Autopilot check, so a disengaged autopilot leaves
            // no stale input behind.
            _apThrottleUp = _apLeft = _apRight = _apDive = _apRise = false;
            if (!Autopilot) return;

            // Because Autopilot is static, one manual key press disengages it for every wyrm.
            _apPhaseTime += dt;
            float phaseLen = _apPhase == 0 ? 10f : _apPhase == 1 ? 6f : 14f;
            if (_apPhaseTime > phaseLen)
            {
                _apPhaseTime = 0f;
                _apPhase = (_apPhase + 1) % 3;
                // Shifting the seed changes the steering curve for the next phase.
                _apSteerSeed += 1.7f;
                _apErupted = false;
            }
            _apThrottleUp = true;
            // This sine has a period of about 57 s (2π / 0.11). Values within ±0.25 steer neither
            // way, so the wyrm runs straight for part of each swing.
            float steer = Mathf.Sin(Time.time * 0.11f + _apSteerSeed);
            if (steer > 0.25f) _apRight = true; else if (steer < -0.25f) _apLeft = true;
            if (_apPhase == 0) _apDive = true; // plunge toward the deep
            else if (_apPhase == 2)
            {
                _apRise = true;
                // _apErupted limits the autopilot to one surge attempt per rise phase, even when
                // TryStartSurge refuses because of cooldown or flight.
                if (!_apErupted) { TryStartSurge(); _apErupted = true; }
            }
        }

        // --- public interface ---
        public Vector3 HeadPosition => _position;
        /// <summary>
        /// Reads the transform, so it includes the pain-rear pitch, unlike the internal _forward.
        /// </summary>
        public Vector3 HeadForward => transform.forward;
        /// <summary>
        /// Set twice in UpdateSwim; the final value is measured ground speed divided by max speed.
        /// </summary>
        public float Speed01 { get; private set; }
        public DepthState Depth => _depthState;

        // -- atmosphere: read-only signals for fog/post-processing --
        public float DepthMeters { get; private set; }
        /// <summary>
        /// Meaningful while airborne. On the ground _velocity is not integrated.
        /// </summary>
        public float VerticalSpeed => _velocity.y;
        /// <summary>
        /// The 0.1 m/s dead band keeps tiny negative speeds from reading as reversing.
        /// </summary>
        public bool Reversing => _currentSpeed < -0.1f;
        public UnityEngine.Vector3 LastDamageOrigin { get; private set; }
        public float Exertion01 { get; private set; }
        public int BreachSeq { get; private set; }
        public int ReentrySeq { get; private set; }
        /// <summary>
        /// True for two fixed steps after a landing or rock escape. The landing time starts at
        /// negative infinity, so it is false before the first landing.
        /// </summary>
        public bool JustLanded => Time.time - _lastHullLandingTime <= Time.fixedDeltaTime * 2f;

        // Fires once per committed full-dive crash landing (CrashDiving +
        // landing). Distinct from ReentrySeq, which counts every landing.
        public int CrashSeq { get; private set; }
        /// <summary>
        /// Downward speed at a crash landing, recorded only when it reaches crashMinImpactSpeed.
        /// </summary>
        public float CrashImpactSpeed { get; private set; }
        public UnityEngine.Vector3 CrashImpactPosition { get; private set; }
        /// <summary>
        /// Set by a committed dive in flight and cleared on every landing or rock escape.
        /// </summary>
        public bool CrashDiving { get; private set; }
        /// <summary>
        /// Downward component of velocity at the last landing, never negative.
        /// </summary>
        public float ReentryImpactSpeed { get; private set; }
        public UnityEngine.Vector3 ReentryImpactPosition { get; private set; }

        // -- atmosphere: wound feedback signals --
        public int WoundSeq { get; private set; }

        // Incremented each time the hull pushes through a crossable (one-way)
        // barrier deeper than it allows and pays a segment for the crossing.
        public int BarrierCrossSeq { get; private set; }

        // True while the head is wedged into a pocket too shallow to swim —
        // see UpdateCrawlState below. Recomputed each tick from terrain.
        public bool Crawling { get; private set; }

        // True while the head is actually submerged in a liquid hazard volume
        // (see LiquidHazard). Drives the life drain in UpdateLife.
        public bool InLiquid { get; private set; }
        /// <summary>
        /// None while the head is airborne or outside every hazard volume.
        /// </summary>
        public LiquidHazard.Kind LiquidKind { get; private set; }

        // --- growth ---
        public int GrowthStage { get; private set; }
        /// <summary>
        /// Eased toward _growthTargetScale by SmoothDamp; Init, InitializeSpawnGrowth and
        /// ForceStage snap it directly.
        /// </summary>
        public float StageScale01 { get; private set; } // smoothed body scale
        /// <summary>
        /// Collision radius, 1.6 m at scale 1. It is used for basalt sweeps, the rock-skin height,
        /// hull overlaps and wake spacing.
        /// </summary>
        private float ScaledBodyRadius => 1.6f * StageScale01;

        // --- Core controls state ---
        public bool Surging { get; private set; }
        /// <summary>
        /// Rises at 5 per second while throttle input is held and the head is grounded, and falls
        /// at 2 per second otherwise. It boosts acceleration and pulls the depth goal up.
        /// </summary>
        public float Charge01 { get; private set; }
        /// <summary>
        /// Jaw openness from 0 to 1, driven by UpdateJaw.
        /// </summary>
        public float JawOpen01 { get; private set; }
        private UnityEngine.Vector3 _forward = UnityEngine.Vector3.forward;
        /// <summary>
        /// Fraction of the commanded speed actually achieved over the ground in the last swim step.
        /// Launches multiply their speed by it, then reset it to 1.
        /// </summary>
        private float _swimContactFraction = 1f;
        /// <summary>
        /// Applied to acceleration only while reversing input meets forward motion, so the wyrm
        /// stops faster than it speeds up.
        /// </summary>
        [SerializeField, Min(1)] private float reverseBrakingMultiplier = 2.0f;
        /// <summary>
        /// Last avoidance turn side, where -1 turns left and +1 turns right. It persists while the
        /// side probes are too close to call.
        /// </summary>
        private float _avoidSide = -1f;
        private UnityEngine.Vector3 _riddenSteerDir = UnityEngine.Vector3.forward;
        public void SetRiddenSteer(UnityEngine.Vector3 worldDir)
        {
            // Near-zero directions are ignored, so the last valid ridden heading is kept.
            if (worldDir.sqrMagnitude > 1e-6f) _riddenSteerDir = worldDir;
        }

        // --- terminal sequence ---
        public bool TerminalSequenceActive => _terminalState != TerminalState.None;
        public bool TerminalCrawlActive => _terminalState == TerminalState.Crawl;
        /// <summary>
        /// Set to the latest spring transform when the terminal crawl begins.
        /// </summary>
        public Transform TerminalSenseContact { get; private set; }

        public void NotifyGeothermalSpring(Transform spring)
        {
            _springTransform = spring;
        }

        /// <summary>
        /// True only in a sandbox scenario from generation 12 onward; only then does exhausted life
        /// start the terminal sequence.
        /// </summary>
        static bool FinalGenerationActive =>
            ScenarioDirector.Active.Sandbox && RunPersistence.Data.generation >= 12;

        /// <summary>
        /// Init runs before the body is added, so the controller already has terrain, position and
        /// stage when WyrmBody.Init receives it. _body is assigned only after that.
        /// </summary>
        public static WyrmController Spawn(Transform parent, AshTerrainGenerator terrain, WakeSystem wake)
        {
            GameObject go = new GameObject("Wyrm");
            go.transform.SetParent(parent, false);
            WyrmController controller = go.AddComponent<WyrmController>();
            controller.Init(terrain, wake);
            WyrmBody body = go.AddComponent<WyrmBody>();
            body.Init(controller, terrain);
            controller._body = body;
            WyrmWorldContacts.Ensure(controller);
            WyrmMouth.Attach(controller, body);
            WyrmCombat.Attach(go, controller);
            return controller;
        }

        void Init(ITerrain terrain, IWakeSystem wake)
        {
            _terrain = terrain;
            _wake = wake;
            // Configs are captured once here and not reloaded later.
            _segConfig = SegmentLossConfig.ActiveOrDefaults();
            _maneuverConfig = ManeuverConfig.ActiveOrDefaults();
            _combatConfig = WyrmCombatConfig.ActiveOrDefaults();

            Vector2 spawnXZ = FindSpawnXZ(_terrain);
            float ashY = _terrain.SampleAshSurface(spawnXZ.x, spawnXZ.y);
            // The scenario's spawn depth is applied to both the current and target depth, so the
            // head starts settled.
            _targetDepthBelowSurface = ScenarioDirector.Active.SpawnDepth;
            _currentDepthBelowSurface = _targetDepthBelowSurface;
            _position = new Vector3(spawnXZ.x, ashY - _currentDepthBelowSurface, spawnXZ.y);
            // Scenario index 3 uses the nest approach heading until the nest has been discovered.
            _yaw = ScenarioDirector.Active.Index == 3 && !NestLevel.SavedDiscovery
                ? NestApproach.StartYaw
                : ScenarioDirector.Active.SpawnHeadingDeg;
            // A requested low-water opening overrides both the spot and the depth, placing the
            // head exactly at the ash surface.
            if (LowWaterOpening.Requested)
            {
                spawnXZ = LowWaterOpening.ReviewSpawn;
                _position = new Vector3(spawnXZ.x, terrain.SampleAshSurface(spawnXZ.x, spawnXZ.y), spawnXZ.y);
                _targetDepthBelowSurface = 0f;
                _currentDepthBelowSurface = 0f;
                _yaw = LowWaterOpening.EndingReview ? 65f : 304f;
            }
            _forward = YawToForward(_yaw);
            // Starting the wake tracker at the spawn point keeps the first step from counting the
            // jump from the origin.
            _lastWakeStampPos = _position;
            transform.SetPositionAndRotation(_position, Quaternion.LookRotation(_forward, Vector3.up));
            // The depth band and stage are set before StageScale01 so the body starts at its
            // stage's full scale instead of easing up from zero.
            UpdateDepthState();
            UpdateGrowthStage();
            StageScale01 = CinderConfig.StageBodyScale[GrowthStage];
        }

        // Outward square spiral from the origin until a point with deep enough
        // ash that the level overlay doesn't exclude.
        static Vector2 FindSpawnXZ(ITerrain terrain)
        {
            // Scenario index 3 and any "hatch" overlay marker bypass the search entirely.
            if (ScenarioDirector.Active.Index == 3) return NestLevel.SpawnXZ;
            Vector2? marker = LevelOverlay.ActiveMarker("hatch");
            if (marker.HasValue) return marker.Value;

            // Walks integer cells in a square spiral: (0,0), (1,0), (1,1), (0,1), (-1,1), (-1,0),
            // (-1,-1), (0,-1), (1,-1), (2,-1) and so on. It turns at the diagonal conditions
            // below, so each ring is covered before the next.
            int x = 0, z = 0, dx = 0, dz = -1;
            // 4096 cells cover roughly a 64 × 64 block, which is about ±768 m at 24 m spacing.
            for (int i = 0; i < 4096; i++)
            {
                float px = x * SpawnSearchStep;
                float pz = z * SpawnSearchStep;
                if (terrain.SampleAshDepth(px, pz) > SpawnMinAshDepth && !LevelOverlay.ExcludesPoint(px, pz))
                    return new Vector2(px, pz);
                if (x == z || (x < 0 && x == -z) || (x > 0 && x == 1 - z))
                {
                    int turn = dx;
                    dx = -dz;
                    dz = turn;
                }
                x += dx;
                z += dz;
            }
            // If nothing qualifies, the spawn falls back to the origin.
            return Vector2.zero;
        }

        void Update()
        {
            // While input is blocked, pending presses are discarded so they cannot fire when play
            // resumes.
            if (GameFlow.RunInputBlocked)
            {
                _eruptToggleArmed = false;
                _crashDiveArmed = false;
                return;
            }
            // Keyboard and mouse erupt count only when the wyrm is neither ridden nor scripted.
            if (!Ridden && !Scripted.HasValue &&
                (Input.GetKeyDown(KeyCode.E) || Input.GetMouseButtonDown(0)))
                _eruptToggleArmed = true;

            if (Scripted.HasValue)
            {
                bool erupt = Scripted.Value.Erupt;
                // Edge detection: a scripted erupt arms only on the step it turns on.
                if (erupt && !_scriptedEruptHeld) _eruptToggleArmed = true;
                _scriptedEruptHeld = erupt;
            }
            else
            {
                _scriptedEruptHeld = false;
            }

            // Crash-dive presses are collected only in flight, without a rider and outside the
            // terminal sequence.
            if (_airborne && !Ridden && _terminalState == TerminalState.None)
            {
                if (Scripted.HasValue)
                {
                    bool dive = Scripted.Value.Dive;
                    if (dive && !_scriptedDiveHeld) _crashDiveArmed = true;
                    _scriptedDiveHeld = dive;
                    // In scripted mode the keyboard dive check is skipped.
                    return;
                }
                if (Input.GetKeyDown(KeyCode.S) || Input.GetKeyDown(KeyCode.DownArrow))
                    _crashDiveArmed = true;
            }
            else
            {
                // Clearing the held flag on the ground means a Dive held from before launch counts
                // as a new press on the first airborne frame.
                _scriptedDiveHeld = false;
            }
        }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            // Life and the terminal sequence are evaluated before movement, so a wyrm whose life
            // ran out this step already moves under terminal rules.
            UpdateLife(dt);
            UpdateTerminalSequence();
            UpdateGrowthStage();
            UpdateStageScale(dt);
            // A rider or script supplies its own input, so the autopilot flags are cleared rather
            // than computed.
            if (Ridden)
                _apThrottleUp = _apLeft = _apRight = _apDive = _apRise = false;
            else if (Scripted.HasValue)
                _apThrottleUp = _apLeft = _apRight = _apDive = _apRise = false;
            else
                UpdateAutopilot(dt);

            if (_breachCooldown > 0f) _breachCooldown -= dt;
            if (_woundImmunityTimer > 0f) _woundImmunityTimer -= dt;

            UpdateCrawlState();
            // One erupt press either hops out of a crawl, cancels an active surge, or starts a new
            // one.
            if (_eruptToggleArmed)
            {
                if (Crawling) StartCrawlHop();
                else if (Surging) CancelSurge();
                else TryStartSurge();
                _eruptToggleArmed = false;
            }
            // Holding S or Down cancels a surge on any step. The key state is read directly even
            // while a script drives.
            if (Surging && (Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow)))
                CancelSurge();

            Vector3 previous = _position;
            // Captured before the update runs, so the step on which a flight lands is still swept
            // against basalt here. Swimming resolves its own collisions inside UpdateSwim.
            bool sweepMove = _airborne || _terminalState == TerminalState.ScriptedAscent;
            if (_terminalState == TerminalState.ScriptedAscent) UpdateScriptedAscent(dt);
            else if (_airborne) UpdateAirborne(dt);
            else UpdateSwim(dt);

            Vector3 resolved = sweepMove ? BasaltCollision.Move(previous, _position, ScaledBodyRadius) : _position;
            Vector3 correction = resolved - _position;
            // When the sweep pushed the head out, the velocity component into the surface is
            // removed so it does not keep driving into the rock.
            if (correction.sqrMagnitude > 1e-6f)
            {
                Vector3 normal = correction.normalized;
                if (Vector3.Dot(_velocity, normal) < 0f)
                    _velocity = Vector3.ProjectOnPlane(_velocity, normal);
                _position = resolved;
                // Resting on a rock top while airborne: slide off rather than perch.
                if (_airborne && normal.y > 0.5f && _velocity.y <= 0.5f)
                {
                    Vector3 slideDir = new(_velocity.x, 0f, _velocity.z);
                    // Below 1 m/s of horizontal speed the slide follows the heading, and falls
                    // back to world forward if the heading is vertical.
                    if (slideDir.sqrMagnitude < 1f) slideDir = new Vector3(_forward.x, 0f, _forward.z);
                    if (slideDir.sqrMagnitude < 0.0001f) slideDir = Vector3.forward;
                    _velocity += slideDir.normalized * (RockSlideAccel * dt);
                }
            }
            // A move of less than 0.1 m/s (0.01·dt² on the squared step) counts as resting.
            if (_airborne && (_position - previous).sqrMagnitude < 0.01f * dt * dt)
                _rockRestTimer += dt;
            else
                _rockRestTimer = 0f;
            if (_airborne && _rockRestTimer >= RockRestEscapeSeconds) EscapeRock();

            // A surge becomes a breach on the step the head reaches the ash surface.
            if (Surging && !_airborne && _currentDepthBelowSurface <= 0f) StartBreach();

            // These run after movement so they read the resolved position.
            UpdateDepthState();
            CheckHullContacts();
            UpdateExertion(dt);
            UpdateJaw(dt);
            UpdateWake();
            UpdateLiquidExposure();

            // Keeps the previous rotation if the heading is degenerate.
            Quaternion rotation = _forward.sqrMagnitude > 1e-8f
                ? Quaternion.LookRotation(_forward, Vector3.up)
                : transform.rotation;
            Vector3 shownPosition = _position;
            // rear = sin(progress × π), which rises to 1 at 0.7 s and falls back to 0 at 1.4 s. At
            // the peak the shown head is 4 m × scale higher and pitched 40° nose-up.
            if (_painTimer > 0f)
            {
                _painTimer -= dt;
                float rear = Mathf.Sin(Mathf.Clamp01(1f - _painTimer / PainRearSeconds) * Mathf.PI);
                shownPosition += Vector3.up * (PainRearMeters * StageScale01 * rear);
                rotation *= Quaternion.Euler(-PainRearPitchDeg * rear, 0f, 0f);
            }
            transform.SetPositionAndRotation(shownPosition, rotation);
        }

        void UpdateLife(float dt)
        {
            // One life second passes per second only in scenarios with a life clock.
            if (ScenarioDirector.Active.LifeClock) _lifeElapsed += dt;
            // Liquid burns 50 life seconds per second at DamageScale 1, so the 600 s span lasts 12
            // s submerged even without a life clock.
            if (InLiquid) _lifeElapsed += dt * 50f * TraitEffects.DamageScale;
            LifeRemaining01 = Mathf.Clamp01(1f - _lifeElapsed / 600f);
        }

        void UpdateTerminalSequence()
        {
            // Starts only on the ground, with life exhausted, in the final generation.
            if (_terminalState == TerminalState.None)
            {
                if (_airborne || LifeRemaining01 > 0f || !FinalGenerationActive) return;
                // A buried head (deep or shallow band) first rises to the surface; a head already
                // at the surface goes straight to the crawl.
                bool buried = _depthState == DepthState.Deep || _depthState == DepthState.Shallow;
                _terminalState = buried ? TerminalState.ScriptedAscent : TerminalState.Crawl;
                BeginTerminalTransition();
                return;
            }
            // The ascent hands over to the crawl once the head is within 0.15 m of the surface.
            if (_terminalState == TerminalState.ScriptedAscent &&
                _currentDepthBelowSurface <= ScriptedAscentDoneDepth)
            {
                _terminalState = TerminalState.Crawl;
                BeginTerminalTransition();
            }
        }

        void BeginTerminalTransition()
        {
            Surging = false;
            // Autopilot is static, so this disengages it for every wyrm.
            Autopilot = false;
            // The spring reported through NotifyGeothermalSpring becomes the crawl's only sensed
            // contact.
            if (_terminalState == TerminalState.Crawl)
                TerminalSenseContact = _springTransform;
        }

        void UpdateScriptedAscent(float dt)
        {
            // Speed is pinned to zero, so only the depth changes during the ascent.
            _currentSpeed = 0f;
            Speed01 = 0f;
            _currentDepthBelowSurface = Mathf.MoveTowards(_currentDepthBelowSurface, 0f, ScriptedAscentRate * dt);
            _targetDepthBelowSurface = _currentDepthBelowSurface;
            float rockY = _terrain.SampleRockHeight(_position.x, _position.z);
            float ashY = _terrain.SampleAshSurface(_position.x, _position.z);
            // Kept between the rock skin and the ash surface while rising.
            _position.y = Mathf.Clamp(ashY - _currentDepthBelowSurface, rockY + ScaledBodyRadius, ashY);
        }

        /// <summary>
        /// Teleports the head to the given XZ position at a depth below the ash surface; position.y
        /// is ignored. It also stops all motion and sets the depth band directly from the
        /// thresholds, without hysteresis.
        /// </summary>
        public void PlaceAt(Vector3 position, float yawDeg, float depthBelowSurface)
        {
            _yaw = yawDeg;
            _forward = YawToForward(_yaw);
            float ashY = _terrain.SampleAshSurface(position.x, position.z);
            _position = new Vector3(position.x, ashY - depthBelowSurface, position.z);
            _currentDepthBelowSurface = depthBelowSurface;
            _targetDepthBelowSurface = depthBelowSurface;
            _currentSpeed = 0f;
            _throttle01 = 0f;
            _airborne = false;
            _velocity = Vector3.zero;
            _knockbackVelocity = Vector3.zero;
            // Depths above 8 m are Deep, 2 to 8 m are Shallow, and below 2 m is Surface.
            _depthState = depthBelowSurface > 8f ? DepthState.Deep
                : depthBelowSurface >= 2f ? DepthState.Shallow
                : DepthState.Surface;
            transform.SetPositionAndRotation(_position, Quaternion.LookRotation(_forward, Vector3.up));
        }

        /// <summary>
        /// Starts at -1 so the first UpdateGrowthStage always runs.
        /// </summary>
        int _lastEatenForGrowthStage = -1;

        void UpdateGrowthStage()
        {
            // Growth is re-evaluated only when the eaten count changes.
            if (Vitals.Eaten == _lastEatenForGrowthStage) return;
            _lastEatenForGrowthStage = Vitals.Eaten;
            // Segment regrowth is checked first, on the same eaten-count change.
            TryRegrowSegments();
            RecomputeGrowthStage();
        }

        // Threshold comparison over Vitals.Mass → GrowthStage/_growthTargetScale
        // (see CinderConfig.StageBodyScale).
        public void RecomputeGrowthStage()
        {
            // natural ends as the last index whose mass threshold Vitals.Mass meets, and 0 if none
            // is met.
            float[] thresholds = CinderConfig.StageMassThresholds;
            int natural = 0;
            for (int i = 0; i < thresholds.Length; i++)
            {
                if (Vitals.Mass >= thresholds[i]) natural = i;
            }
            // The scenario's starting stage acts as a floor unless ForceStage set a fixture.
            int stage = Mathf.Max(natural, _explicitStageFixture ? 0 : ScenarioDirector.StartingGrowthStage);
            _growthTargetScale = CinderConfig.StageBodyScale[stage] * _resourceGrowthScale;
            GrowthStage = stage;
            // Resource growth can lift the reported stage. For example, with stage scales 1.0 and
            // 1.3, stage 0 with three completed cycles targets 1.36 and is reported as stage 1.
            for (int i = 0; i < CinderConfig.StageBodyScale.Length; i++)
            {
                if (_growthTargetScale >= CinderConfig.StageBodyScale[i]) GrowthStage = Mathf.Max(GrowthStage, i);
            }
        }
        public void InitializeSpawnGrowth()
        {
            // Scenario spawn carries only the starting size; a later act can
            // honestly inherit discovered cycles without fabricating food.
            RecomputeGrowthStage();
            // Only scenario indices 1 through 3 carry cycles from persistence, and only cycles
            // that are complete with growth of at least 0.999.
            int carried = 0;
            if (!_explicitStageFixture && ScenarioDirector.Active.Index >= 1 &&
                ScenarioDirector.Active.Index <= 3 && RunPersistence.Data.resourceSites != null)
            {
                foreach (RunPersistence.ResourceSiteState cycle in RunPersistence.Data.resourceSites)
                    if (cycle.cycle != null && cycle.cycle.Complete && cycle.cycle.growth >= .999f) carried++;
            }
            ApplyResourceGrowth(carried);
            // The scale snaps to the target instead of easing, so the spawned body starts at its
            // carried size.
            StageScale01 = _growthTargetScale;
            _stageScaleVelocity = 0f;
        }
        /// <summary>
        /// Resets resource growth, marks a fixture, and sets Mass to the clamped stage's threshold
        /// so the natural stage matches. It then snaps the visible scale.
        /// </summary>
        public void ForceStage(int stage)
        {
            _resourceGrowthScale = 1f;
            _explicitStageFixture = true;
            stage = Mathf.Clamp(stage, 0, CinderConfig.StageMassThresholds.Length - 1);
            Vitals.Mass = CinderConfig.StageMassThresholds[stage];
            RecomputeGrowthStage();
            StageScale01 = CinderConfig.StageBodyScale[GrowthStage];
            _stageScaleVelocity = 0f;
        }

        public void ApplyResourceGrowth(int completedCycles)
        {
            // Each completed cycle adds 12 % up to three cycles, so the multiplier runs from 1 to
            // 1.36.
            _resourceGrowthScale = 1f + Mathf.Clamp(completedCycles, 0, 3) * .12f;
            RecomputeGrowthStage();
        }

        // SmoothDamp rather than MoveTowards, so each growth step eases in and
        // out instead of ramping and stopping abruptly.
        float _stageScaleVelocity;
        void UpdateStageScale(float dt)
        {
            float target = _growthTargetScale;
            // A 2 s smooth time with no speed cap and the fixed step as delta time.
            StageScale01 = Mathf.SmoothDamp(StageScale01, target, ref _stageScaleVelocity,
                StageScaleSmoothTime, float.PositiveInfinity, dt);
        }

        void TryStartSurge()
        {
            // A surge cannot start in flight, during another surge, under cooldown or during the
            // terminal sequence.
            if (_airborne || Surging || _breachCooldown > 0f || TerminalSequenceActive) return;
            StartSurge();
        }

        // Overlap check against machine food the body is pressing into.
        readonly Collider[] _hullContacts = new Collider[64];
        void CheckHullContacts()
        {
            // Tests all layers and ignores triggers. At most 64 colliders are seen per step.
            int count = Physics.OverlapSphereNonAlloc(_position, ScaledBodyRadius, _hullContacts, ~0,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Edible edible = Edible.FromCollider(_hullContacts[i]);
                // Only unconsumed machine food raises HullContact.
                if (edible == null || edible.Consumed || !edible.IsMachineFood) continue;
                HullContact?.Invoke(_hullContacts[i]);
            }
        }

        /// <summary>
        /// While airborne this is the full velocity magnitude; on the ground it is the unsigned
        /// swim speed. HitHull scales hull damage from it.
        /// </summary>
        public float ImpactSpeed =>
            _airborne ? _velocity.magnitude : Mathf.Abs(_currentSpeed);

        // --- internal state ---
        float _targetDepthBelowSurface;
        /// <summary>
        /// Current and target depth below the ash surface in metres. UpdateSwim moves the current
        /// depth toward a goal derived from the target.
        /// </summary>
        float _currentDepthBelowSurface;
        DepthState _depthState;
        bool _airborne;

        void StartSurge()
        {
            // Records the speed and depth the surge starts from. A target of 0 then drives the
            // head up at the surge rate until StartBreach fires.
            _surgeApproachSpeed = Mathf.Abs(_currentSpeed);
            Surging = true;
            _surgeStartDepth = _currentDepthBelowSurface;
            _targetDepthBelowSurface = 0f;
        }

        void CancelSurge()
        {
            Surging = false;
        }

        void StartBreach()
        {
            Surging = false;
            // A 1.5 s cooldown, shared with the crawl hop.
            _breachCooldown = StraightCruiseBuildSeconds; // can't immediately re-trigger
            float ashY = _terrain.SampleAshSurface(_position.x, _position.z);
            // Lifts the head 5 cm above the ash so the first airborne step does not count as a
            // landing.
            _position.y = ashY + 0.05f;
            _currentDepthBelowSurface = 0f;
            _targetDepthBelowSurface = 0f;
            _airborne = true;
            // Erupt along the nose, not straight up: the approach vector is
            // tilted up by a fixed pitch about the body's right axis, then a
            // separate vertical impulse scaled by surge depth is added.
            Vector3 horizontalRight = Vector3.Cross(Vector3.up, _forward);
            Vector3 launchDir = Quaternion.AngleAxis(-BreachPitchDeg, horizontalRight) * _forward;
            // Launch speed is scaled by how much of the last swim speed was actually achieved; 20
            // m/s at a 0.5 contact fraction launches at 10 m/s.
            _currentSpeed = Mathf.Abs(_currentSpeed) * _swimContactFraction;
            _swimContactFraction = 1f;
            _velocity = launchDir.normalized * _currentSpeed;
            // A surge that began 14 m down gives 0.5; one that began 28 m or deeper gives 1.
            float surgeDepth01 = Mathf.Clamp01(_surgeStartDepth / 28f);
            // The impulse uses the smaller of approach and launch speed, so a surge started while
            // nearly stopped gets a small impulse.
            _velocity.y += _maneuverConfig.EruptionImpulse(Mathf.Min(_surgeApproachSpeed, _currentSpeed), surgeDepth01);
            _forward = _velocity.sqrMagnitude > 1e-8f ? _velocity.normalized : _forward;
            CrashDiving = false;
            // Any dive press armed before the launch is discarded.
            _crashDiveArmed = false;
            BreachSeq++;
        }

        void UpdateAirborne(float dt)
        {
            // Mid-air steering: A/D (or scripted steer) rotate the horizontal
            // velocity at a capped rate. The autopilot does not steer in the air.
            float steer = 0f;
            // A script steers in flight even with the autopilot on; keyboard steering only applies
            // with the autopilot off.
            if (Scripted.HasValue)
            {
                steer = Mathf.Clamp(Scripted.Value.Steer, -1f, 1f);
            }
            else if (!Autopilot)
            {
                if (Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow)) steer -= 1f;
                if (Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow)) steer += 1f;
            }
            // With airSteerDegPerSec at zero, air steering is disabled entirely.
            if (steer != 0f && _maneuverConfig.airSteerDegPerSec > 0f)
            {
                // Same TraitEffects.TurnRateScale as ground steering.
                float r = _maneuverConfig.airSteerDegPerSec * TraitEffects.TurnRateScale * SegmentTurnScale;
                // Walk only the horizontal component around Vertical; keep vertical_speed.
                Vector3 hv = new(_velocity.x, 0f, _velocity.z);
                if (hv.sqrMagnitude > 1e-6f)
                {
                    // Rotating only the horizontal part keeps the vertical speed unchanged.
                    hv = Quaternion.AngleAxis(steer * r * dt, Vector3.up) * hv;
                    _velocity = new Vector3(hv.x, _velocity.y, hv.z);
                }
            }
            // A confirmed full dive: vertical speed snaps to the capped crash
            // value and horizontal speed is cut to the retained fraction.
            if (_crashDiveArmed)
            {
                _crashDiveArmed = false;
                float crashAshY = _terrain.SampleAshSurface(_position.x, _position.z);
                // A dive commits only once per flight, with a positive crash speed, and at least
                // crashDiveMinHeight above the ash.
                if (!CrashDiving && _maneuverConfig.crashDiveSpeed > 0f &&
                    _position.y - crashAshY >= _maneuverConfig.crashDiveMinHeight)
                {
                    // Horizontal velocity is cut to the retain fraction and the rest of the speed
                    // points straight down, capped at crashDiveSpeed. For (8, 6, 0) with retain
                    // 0.5: horizontal becomes (4, 0, 0) and vertical becomes -min(√84 ≈ 9.17,
                    // crashDiveSpeed).
                    Vector3 preservedVelocity = new(_velocity.x, 0,
                        _velocity.z);
                    preservedVelocity *= _maneuverConfig.crashDiveHorizontalRetain;
                    float verticalMagnitude = Mathf.Sqrt(Mathf.Max(0f,
                        _velocity.sqrMagnitude - preservedVelocity.sqrMagnitude));
                    _velocity = new Vector3(preservedVelocity.x,
                        -Mathf.Min(verticalMagnitude, _maneuverConfig.crashDiveSpeed),
                        preservedVelocity.z);
                    CrashDiving = true;
                }
            }

            // Gravity is applied before the move, so each step uses the updated velocity.
            _velocity += Physics.gravity * dt;
            _position += _velocity * dt;
            // The heading follows velocity only above 0.1 m/s, which keeps it stable at the top of
            // an arc.
            if (_velocity.sqrMagnitude > 0.01f)
                _forward = _velocity.normalized;

            float ashY = _terrain.SampleAshSurface(_position.x, _position.z);
            // The rock height plus the body radius gives the lowest the head's centre may go.
            float rockY = _terrain.SampleRockHeight(_position.x, _position.z) + ScaledBodyRadius;

            // Landing: when the hull drops to the ash surface, or when it is
            // down on the rock skin with no upward velocity.
            if (_position.y <= ashY || (_position.y <= rockY + 0.05f && _velocity.y <= 0f))
            {
                // Landed.
                _airborne = false;
                // The impact point and wake splat are placed at ash surface height, directly under
                // the head.
                Vector3 impactPos = _position;
                impactPos.y = ashY;
                _wake.AddSplat(impactPos, 8f, 1f);
        ReentrySeq++;
        _lastHullLandingTime = Time.time;
        // Only the downward component counts as impact speed.
        ReentryImpactSpeed = Mathf.Max(0f, -_velocity.y);
        ReentryImpactPosition = impactPos;
        if (CrashDiving)
        {
            // A crash is recorded only at or above crashMinImpactSpeed. CrashDiving clears on
            // every landing either way.
            float crashImpactSpeed = Mathf.Max(0f, -_velocity.y);
            if (crashImpactSpeed >= _maneuverConfig.crashMinImpactSpeed)
            {
                CrashImpactSpeed = crashImpactSpeed;
                CrashImpactPosition = impactPos;
                CrashSeq++;
            }
            CrashDiving = false;
        }

        // Hold the jaw open briefly after touching down.
        _jawHoldTimer = JawHoldAfterReentrySeconds;

                // Project horizontal velocity onto the XZ plane and set yaw from heading
                Vector3 horizontalVel = new(_velocity.x, 0f, _velocity.z);
                // Horizontal landing speed carries into the swim, capped at 26 m/s, the deep-ash
                // top speed.
                _currentSpeed = Mathf.Min(horizontalVel.magnitude, 26f);
                if (horizontalVel.sqrMagnitude > 1e-6f)
                    _yaw = Mathf.Atan2(horizontalVel.x, horizontalVel.z) * Mathf.Rad2Deg;
                _forward = YawToForward(_yaw);

                // Settle into the appropriate depth band
                _currentDepthBelowSurface = CrawlSpeedCapFraction;
                _targetDepthBelowSurface = Mathf.Max(_targetDepthBelowSurface, 1f);

                // Post-breach grace period so exertion stays high briefly
                _postBreachGraceTimer = ExertionBreachGraceSeconds;

                // Position: clamp vertically so the hull is above ash and not inside rock
                _position.y = Mathf.Max(rockY, ashY - _currentDepthBelowSurface);
            }
        }

        void UpdateSwim(float dt)
        {
            // A dead wyrm outside the terminal crawl loses throttle and steering, and its depth
            // target drifts up toward the surface.
            bool alive = LifeRemaining01 > 0f;
            // The final generation's terminal crawl still takes throttle and steering: the spent
            // wyrm has to crawl to the spring, the one contact its senses still show.
            bool controllable = alive || TerminalCrawlActive;
            // A rider drives only before the terminal sequence; after that, keyboard, script or
            // autopilot input applies.
            bool ridden = Ridden && _terminalState == TerminalState.None;
            bool scripted = Scripted.HasValue;
            // With no script every control reads as false or zero, so the scripted branches below
            // see no input.
            ScriptedControls controls = Scripted.GetValueOrDefault();

            // Throttle
            if (controllable)
            {
                if (ridden)
                {
                    // Throttle moves at 0.8 per second, taking 1.25 s from zero to full.
                    _throttle01 = Mathf.Clamp01(_throttle01 + ThrottleRatePerSecond * dt);
                }
                else if (scripted)
                {
                    if (controls.Throttle)
                        _throttle01 = Mathf.Clamp01(_throttle01 + ThrottleRatePerSecond * dt);
                    if (controls.Brake || controls.Reverse)
                        _throttle01 = Mathf.Clamp01(_throttle01 - ThrottleRatePerSecond * dt);
                }
                else
                {
                    if (_apThrottleUp || Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow))
                        _throttle01 = Mathf.Clamp01(_throttle01 + ThrottleRatePerSecond * dt);
                    if (Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow))
                        _throttle01 = Mathf.Clamp01(_throttle01 - ThrottleRatePerSecond * dt);
                }
            }
            else
            {
                // When not controllable, throttle drops to zero at once.
                _throttle01 = 0f;
            }

            // Charging follows throttle input even when no throttle can be applied, but Charge01
            // only rises on the ground.
            bool charging = !ridden && (scripted
                ? controls.Throttle
                : _apThrottleUp || Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow));
            // Charge01 rises at 5 per second (full in 0.2 s) while charging and falls at 2 per
            // second (empty in 0.5 s) otherwise.
            Charge01 = Mathf.MoveTowards(Charge01, charging && !_airborne ? 1f : 0f, (charging ? 5f : 2f) * dt);

            // Unlike manualSteer below, this includes the autopilot's steering flags, so autopilot
            // turns also block cruise.
            bool steering = scripted
                ? controls.Steer != 0f
                : _apLeft || _apRight ||
                  Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow) ||
                  Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow);

            // Straight cruise: a held full throttle without steering slowly
            // builds a speed bonus, unless a gathering target is close.
            ResourceGathering gathering = ResourceGathering.Active;
            // Cruise is suppressed only within 40 m of this wyrm's own gathering target.
            bool nearResource = gathering != null && gathering.Owner == this && gathering.HasTarget &&
                Vector2.Distance(new Vector2(_position.x, _position.z),
                    new Vector2(gathering.TargetPosition.x, gathering.TargetPosition.z)) < CruiseResourceClearance;
            // Cruise needs a scenario that allows it, life, no rider, no surge, no near target, no
            // steering, throttle above 0.9, and no crawl.
            bool cruising = ScenarioDirector.Active.StraightCruise && alive && !ridden && !Surging &&
                !nearResource && !steering && _throttle01 > 0.9f && !Crawling && !TerminalCrawlActive;
            _straightCruise01 = Mathf.MoveTowards(_straightCruise01, cruising ? 1f : 0f,
                dt / (cruising ? StraightCruiseBuildSeconds : StraightCruiseBleedSeconds));

            // The band top speed (26 deep, 20 shallow, 16 surface) is scaled by stage, lost
            // segments and cruise. The caps below can only lower it.
            float maxSpeed = MaxSpeedFor(_depthState) * CinderConfig.StageSpeedScale[GrowthStage] *
                SegmentSpeedScale * CruiseSpeedScale;
            if (InLiquid) maxSpeed *= LiquidSpeedPenalty;
            // A held dig caps speed at 5 m/s.
            if (LowWaterOpening.Active != null && LowWaterOpening.Active.DigHeld)
                maxSpeed = Mathf.Min(maxSpeed, 5f);
            if (Crawling || TerminalCrawlActive)
                maxSpeed = Mathf.Min(maxSpeed, 16f * CrawlSpeedCapFraction);

            // Reverse input never counts while surging or ridden.
            bool reversing = controllable && !ridden && !Surging && (scripted
                ? controls.Reverse
                : Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow));
            // With throttle still above 0.01, reverse brakes toward zero first. Once throttle is
            // gone it backs up at 35 % of max, for example -7 m/s in shallow ash.
            float targetSpeed = reversing
                ? (_throttle01 <= 0.01f ? -maxSpeed * 0.35f : 0f)
                : _throttle01 * maxSpeed;
            // This wyrm's gathering slows only forward travel, not reversing or surging.
            if (!reversing && !Surging && gathering != null && gathering.Owner == this)
                targetSpeed *= gathering.ApproachSpeedScale;
            // At full charge and braking from forward motion with the default multiplier of 2,
            // speed changes at 4.905 × 1.8 × 2 ≈ 17.7 m/s².
            _currentSpeed = Mathf.MoveTowards(_currentSpeed, targetSpeed,
                AccelMetersPerSecond2 * (1f + 0.8f * Charge01) *
                (reversing && _currentSpeed > 0f ? reverseBrakingMultiplier : 1f) * dt);
            // This provisional value uses the commanded speed. It sets the turn-rate falloff and
            // is replaced by measured ground speed at the end.
            float speed01 = Mathf.Clamp01(Mathf.Abs(_currentSpeed) * _swimContactFraction / maxSpeed);
            Speed01 = speed01;

            // Steering
            float turnRate = 55f * CinderConfig.StageTurnScale[GrowthStage] * TraitEffects.TurnRateScale *
                SegmentTurnScale * (1f - 0.6f * speed01);
            if (controllable)
            {
                if (ridden)
                {
                    // The ridden heading turns toward the rider's direction at the normal turn
                    // rate, without overshoot.
                    float riddenYaw = Mathf.Atan2(_riddenSteerDir.x, _riddenSteerDir.z) * Mathf.Rad2Deg;
                    _yaw = Mathf.MoveTowardsAngle(_yaw, riddenYaw, turnRate * dt);
                }
                else if (scripted)
                {
                    if (controls.Steer < 0f) _yaw -= turnRate * dt;
                    else if (controls.Steer > 0f) _yaw += turnRate * dt;
                }
                else
                {
                    // Keyboard and autopilot inputs both apply, so opposite inputs cancel out.
                    if (_apLeft || Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow))
                        _yaw -= turnRate * dt;
                    if (_apRight || Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow))
                        _yaw += turnRate * dt;
                }
            }
            Vector3 forwardFlat = YawToForward(_yaw);

            // Excludes the autopilot's flags, so autopilot turns still get shallow avoidance.
            bool manualSteer = controllable && !ridden && (scripted
                ? controls.Steer != 0f
                : Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow) ||
                  Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow));
            // Crawling or reversing under manual control drops shallow avoidance at once. The
            // autopilot and a rider keep it.
            bool skipShallowAvoidance = (Crawling || reversing || Reversing) && !Autopilot && !ridden;
            if (skipShallowAvoidance)
                _avoidBlend = 0f;
            else if (manualSteer)
                _avoidBlend = Mathf.MoveTowards(_avoidBlend, 0f, AvoidBlendRate * dt);
            else
                SteerAwayFromShallows(dt, turnRate, ref forwardFlat);
            // Always called, but SteerAwayFromLiquid returns early unless the autopilot drives.
            SteerAwayFromLiquid(dt, turnRate, ref forwardFlat);

            // Depth
            if (InLiquid && !Surging)
            {
                // In liquid the dive and rise controls are ignored and the target is pulled to 0.3
                // m.
                _targetDepthBelowSurface = Mathf.MoveTowards(_targetDepthBelowSurface, 0.3f, LiquidDepthLockRate * dt);
            }
            else if (alive && !Surging)
            {
                if (scripted)
                {
                    // Dive and rise move the target at 6 m/s × DiveRateScale, kept between 0 and
                    // 28 m.
                    if (controls.Dive)
                        _targetDepthBelowSurface = Mathf.Min(_targetDepthBelowSurface + 6f * TraitEffects.DiveRateScale * dt, 28f);
                    if (controls.Rise)
                        _targetDepthBelowSurface = Mathf.Max(_targetDepthBelowSurface - 6f * TraitEffects.DiveRateScale * dt, 0f);
                }
                else if (!ridden)
                {
                    if (_apDive || Input.GetKey(KeyCode.Space) ||
                        Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                        _targetDepthBelowSurface = Mathf.Min(_targetDepthBelowSurface + 6f * TraitEffects.DiveRateScale * dt, 28f);
                    if (_apRise || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                        _targetDepthBelowSurface = Mathf.Max(_targetDepthBelowSurface - 6f * TraitEffects.DiveRateScale * dt, 0f);
                }
            }
            else if (!alive)
            {
                // A dead wyrm's target drifts toward the surface at 1.8 m/s.
                _targetDepthBelowSurface = Mathf.MoveTowards(_targetDepthBelowSurface, 0f, 6f * 0.3f * dt);
            }
            // A coil lock caps the target at coilLockDepth unless the wyrm is surging.
            if (_coilLocked && !Surging)
                _targetDepthBelowSurface = Mathf.Min(_targetDepthBelowSurface, _combatConfig.coilLockDepth);

            // Surging moves depth at 18 m/s × DiveRateScale, liquid at 24 m/s, and normal swimming
            // at 6 m/s × DiveRateScale.
            float depthRate = Surging ? 18f * TraitEffects.DiveRateScale
                : InLiquid ? LiquidDepthLockRate
                : 6f * TraitEffects.DiveRateScale;
            // Charge can lift the goal up to 3.5 m above the target but not above min(target,
            // 0.9). A 10 m target at full charge gives 6.5 m; a 0.5 m target stays at 0.5 m.
            float depthGoal = InLiquid && !Surging
                ? 0.3f
                : Mathf.Max(Mathf.Min(_targetDepthBelowSurface, 0.9f), _targetDepthBelowSurface - 3.5f * Charge01);
            _currentDepthBelowSurface = Mathf.MoveTowards(_currentDepthBelowSurface, depthGoal, depthRate * dt);
            // Runs after the depth move so the barrier's clamp has the last word this step.
            ApplyBarrierConstraint(dt);

            // Move, then resolve against rock and terrain
            Vector3 start = _position;
            // Knockback is added on top of swim motion and then decays toward zero.
            _position += (forwardFlat * _currentSpeed + _knockbackVelocity) * dt;
            _knockbackVelocity = Vector3.MoveTowards(_knockbackVelocity, Vector3.zero, KnockbackDecayRate * dt);
            ApplyCrawlSlide(dt);
            Vector3 moved = _position;
            // The basalt sweep runs before and after the terrain clamp. The clamp's horizontal
            // nudge could otherwise push the head into rock.
            _position = BasaltCollision.Move(start, moved, ScaledBodyRadius);
            Vector3 beforeClamp = _position;
            ClampToTerrain(dt, ref forwardFlat);
            _position = BasaltCollision.Move(beforeClamp, _position, ScaledBodyRadius);

            // Speed actually achieved over the ground this step
            Vector3 travelled = _position - start;
            travelled.y = 0f;
            float groundSpeed = travelled.magnitude / Mathf.Max(dt, 0.0001f);
            // Commanding 10 m/s but moving 0.1 m in a 0.02 s step is 5 m/s over the ground, a
            // fraction of 0.5.
            _swimContactFraction = Mathf.Clamp01(groundSpeed / Mathf.Max(Mathf.Abs(_currentSpeed), 0.001f));
            // Under 5 % of the commanded speed counts as a stall, so speed and cruise are dropped
            // instead of pushing against the wall.
            if (_swimContactFraction < 0.05f)
            {
                _currentSpeed = 0f;
                _straightCruise01 = 0f;
            }
            // The public Speed01 reflects actual ground speed, so pushing against a wall reads
            // low.
            Speed01 = Mathf.Clamp01(groundSpeed / Mathf.Max(maxSpeed, 0.001f));
            _forward = forwardFlat;
        }

        /// <summary>
        /// Tracks whether the previous step was already inside a barrier, so the crossing cost is
        /// paid once per entry.
        /// </summary>
        bool _wasInsideBarrier;
        void ApplyBarrierConstraint(float dt)
        {
            // Terminal sequences ignore barriers and reset the entry tracking.
            if (TerminalSequenceActive)
            {
                _wasInsideBarrier = false;
                return;
            }
            BarrierNetwork barrier = BarrierNetwork.FindContaining(_position);
            if (barrier == null || !barrier.Active)
            {
                _wasInsideBarrier = false;
                return;
            }
            // Entering more than 1 m below the barrier's clamp costs a segment. With a 4 m clamp,
            // entry at 5.5 m pays and entry at 4.8 m does not.
            if (!_wasInsideBarrier && _currentDepthBelowSurface >
                barrier.DepthClampMeters + BarrierDeepCrossExtraMeters)
            {
                LoseSegments(BarrierForceCrossSegmentCost);
                BarrierCrossSeq++;
            }
            _wasInsideBarrier = true;
            // Inside the barrier the target is capped at the clamp, and any excess depth rises at
            // 6 m/s.
            _targetDepthBelowSurface = Mathf.Min(_targetDepthBelowSurface, barrier.DepthClampMeters);
            if (_currentDepthBelowSurface > barrier.DepthClampMeters)
                _currentDepthBelowSurface = Mathf.MoveTowards(_currentDepthBelowSurface,
                    barrier.DepthClampMeters, BarrierForcedRiseRate * dt);
        }

        // Probe-ahead avoidance: sample here, near and far ahead; if any is
        // shallower than MinimumAvoidanceAshDepth, turn toward the side with
        // more ash depth. _avoidSide keeps its last choice until the side
        // probes clearly differ again.
        void SteerAwayFromShallows(float dt, float turnRate, ref Vector3 forwardFlat)
        {
            // Probe distances scale with speed above floors of 8 m and 20 m. At 20 m/s they sit 16
            // m and 40 m ahead.
            float probeNear = Mathf.Max(_currentSpeed * 0.8f, 8f);
            float probeFar  = Mathf.Max(_currentSpeed * 2f,   20f);
            float floor = MinimumAvoidanceAshDepth;
            Vector3 nearSample = _position + forwardFlat * probeNear;
            Vector3 farSample  = _position + forwardFlat * probeFar;

            bool shouldAvoid =
                _terrain.SampleAshDepth(_position.x, _position.z) < floor ||
                _terrain.SampleAshDepth(nearSample.x, nearSample.z) < floor ||
                _terrain.SampleAshDepth(farSample.x,  farSample.z)  < floor;

            // When the way ahead is clear, the blend fades out. Turning continues until it reaches
            // zero, so the wyrm eases out of the turn.
            if (!shouldAvoid)
            {
                _avoidBlend = Mathf.MoveTowards(_avoidBlend, 0f, AvoidBlendRate * dt);
                if (_avoidBlend <= 0f) return;
            }
            else
            {
                _avoidBlend = Mathf.MoveTowards(_avoidBlend, 1f, AvoidBlendRate * dt);
            }

            Vector3 left = Quaternion.Euler(0f, -AvoidProbeAngleDeg, 0f) * forwardFlat;
            Vector3 right = Quaternion.Euler(0f, AvoidProbeAngleDeg, 0f) * forwardFlat;
            Vector3 leftSample = _position + left * AvoidProbeAheadDist;
            Vector3 rightSample = _position + right * AvoidProbeAheadDist;
            float leftDepth = _terrain.SampleAshDepth(leftSample.x, leftSample.z);
            float rightDepth = _terrain.SampleAshDepth(rightSample.x, rightSample.z);
            // Side depths within 1 m of each other are re-probed at 30 m (12 m × 2.5).
            if (Mathf.Abs(leftDepth - rightDepth) < 1f)
            {
                // Too close to call: probe further out.
                leftSample = _position + left * AvoidProbeAheadDist * 2.5f;
                rightSample = _position + right * AvoidProbeAheadDist * 2.5f;
                leftDepth = _terrain.SampleAshDepth(leftSample.x, leftSample.z);
                rightDepth = _terrain.SampleAshDepth(rightSample.x, rightSample.z);
            }
            // The side changes only when the probes differ by at least 1 m; otherwise the last
            // choice stands.
            if (Mathf.Abs(leftDepth - rightDepth) >= 1f)
                _avoidSide = leftDepth > rightDepth ? -1f : 1f;
            // The turn is scaled by the blend, so avoidance ramps in at 5 per second rather than
            // snapping.
            _yaw += _avoidSide * turnRate * _avoidBlend * dt;
            forwardFlat = YawToForward(_yaw);
        }

        void SteerAwayFromLiquid(float dt, float turnRate, ref Vector3 forwardFlat)
        {
            // _avoidLiquidBlend is zeroed so avoidance starts from nothing if the autopilot
            // re-engages.
            if (!Autopilot)
            {
                // Manual play keeps the control it already has: only the
                // autopilot is steered out of molten rock.
                _avoidLiquidBlend = 0f;
                return;
            }
            // Same sideways-probe shape as SteerAwayFromShallows, but against
            // LiquidHazard's registry instead of ash depth.
            float horizontalSpeed = Mathf.Max(_currentSpeed, 0f);
            float probeDistance = Mathf.Max(horizontalSpeed * LiquidAvoidProbeSeconds,
                LiquidAvoidProbeMinDist);
            Vector3 currentOverLiquid = _position + forwardFlat * probeDistance;
            if (!LiquidHazard.InLiquid(currentOverLiquid))
            {
                _avoidLiquidBlend = Mathf.MoveTowards(_avoidLiquidBlend, 0f, LiquidAvoidBlendRate * dt);
                if (_avoidLiquidBlend <= 0f) return;
            }
            else
            {
                _avoidLiquidBlend = Mathf.MoveTowards(_avoidLiquidBlend, 1f, LiquidAvoidBlendRate * dt);
            }

            Vector3 left = Quaternion.Euler(0f, -AvoidProbeAngleDeg, 0f) * forwardFlat;
            Vector3 right = Quaternion.Euler(0f, AvoidProbeAngleDeg, 0f) * forwardFlat;
            Vector3 nearLeft = _position + left * probeDistance;
            Vector3 nearRight = _position + right * probeDistance;
            bool leftSafe = !LiquidHazard.InLiquid(nearLeft);
            bool rightSafe = !LiquidHazard.InLiquid(nearRight);
            // Turns right only when the right probe is clear and the left is not. Every other
            // case, both clear or both in liquid, turns left.
            float sign = rightSafe && !leftSafe ? 1f : -1f;
            _yaw += sign * turnRate * _avoidLiquidBlend * dt;
            forwardFlat = YawToForward(_yaw);
        }

        /// <summary>
        /// Horizontal push-out first, then a vertical clamp. Neither step reads dt, and forwardFlat
        /// is only read, not changed.
        /// </summary>
        void ClampToTerrain(float dt, ref Vector3 forwardFlat)
        {
            float radius = ScaledBodyRadius;

            // Horizontal constraint: if XZ is inside rock margin, push back out
            float ashDepthHere = _terrain.SampleAshDepth(_position.x, _position.z);
            // Only acts when the ash here is thinner than the body radius, meaning the rock
            // beneath is within reach.
            if (ashDepthHere < radius)
            {
                // Approximate rock-clear direction from local gradient channels.
                float dRx = _terrain.SampleAshDepth(_position.x + 1f, _position.z) -
                             _terrain.SampleAshDepth(_position.x - 1f, _position.z);
                float dRz = _terrain.SampleAshDepth(_position.x, _position.z + 1f) -
                             _terrain.SampleAshDepth(_position.x, _position.z - 1f);
                Vector3 clearDir = new(dRx, 0f, dRz);
                if (clearDir.sqrMagnitude > 1e-6f)
                    clearDir = clearDir.normalized;
                else
                {
                    // Fallback: use gradient of rock height (rock is high where we are)
                    float dRkx = _terrain.SampleRockHeight(_position.x + 1f, _position.z) -
                                  _terrain.SampleRockHeight(_position.x - 1f, _position.z);
                    float dRkz = _terrain.SampleRockHeight(_position.x, _position.z + 1f) -
                                  _terrain.SampleRockHeight(_position.x, _position.z - 1f);
                    // The fallback points away from rising rock, and as a last resort straight
                    // back along the heading.
                    Vector3 rockDir = new(-dRkx, 0f, -dRkz);
                    clearDir = rockDir.sqrMagnitude > 1e-6f
                        ? rockDir.normalized
                        : -forwardFlat;
                }
                // Kill inward velocity component — slide along the wall instead of stopping
                float inwardSpeed = Vector3.Dot(forwardFlat * _currentSpeed, -clearDir);
                if (inwardSpeed > 0f)
                    _position += clearDir * inwardSpeed * dt;
                // Also apply a positional nudge (clamped to what was travelled this frame)
                float nudge = Mathf.Min(radius - ashDepthHere + 0.05f, Mathf.Abs(_currentSpeed) * dt * 0.5f);
                _position += clearDir * nudge;
            }

            // Vertical constraint
            float rockHere = _terrain.SampleRockHeight(_position.x, _position.z);
            float ashSurface = _terrain.SampleAshSurface(_position.x, _position.z);
            float ashClampFloor = ashSurface;
            float rockClampCeil = rockHere + radius;

            // Keeps the head at its depth below the ash, but never below the rock skin and never
            // above the ash surface unless the rock skin itself is higher.
            _position.y = Mathf.Clamp(
                ashClampFloor - _currentDepthBelowSurface,
                rockClampCeil,
                Mathf.Max(rockClampCeil, ashSurface));
        }

        // --- crawl ---
        // The head crawls while the ash under it is too thin to swim in.
        void UpdateCrawlState()
        {
            // Airborne heads never count as crawling.
            if (_airborne)
            {
                Crawling = false;
                return;
            }
            float ashDepth = _terrain.SampleAshDepth(_position.x, _position.z);
            if (Crawling)
            {
                // Only release once the pocket is clearly deeper than the
                // entry threshold, so the state doesn't flicker.
                if (ashDepth > CrawlAshDepthEnter + CrawlAshDepthExitMargin)
                    Crawling = false;
            }
            else if (ashDepth < CrawlAshDepthEnter)
            {
                Crawling = true;
            }
        }

        // While crawling, the head slides down the rock slope it rests on.
        void ApplyCrawlSlide(float dt)
        {
            // The slide applies only while crawling.
            if (!Crawling) return;
            // Central differences over 2 m, halved, give the rock rise per metre.
            float rockX = _terrain.SampleRockHeight(_position.x + 1f, _position.z) -
                          _terrain.SampleRockHeight(_position.x - 1f, _position.z);
            float rockZ = _terrain.SampleRockHeight(_position.x, _position.z + 1f) -
                          _terrain.SampleRockHeight(_position.x, _position.z - 1f);
            float slope = Mathf.Sqrt(rockX * rockX + rockZ * rockZ) / 2f;
            if (slope < 1e-4f) return;
            Vector3 downhill = new Vector3(-rockX, 0f, -rockZ).normalized;
            // A slope of 0.5 clamps to full, giving 4 m/s. Full throttle while moving forward
            // keeps 30 % of that, 1.2 m/s.
            float slide = Mathf.Clamp01(slope * CrawlSlideSlopeGain) * CrawlSlideMaxSpeed;
            // Throttle still has a pull against the slide.
            if (_currentSpeed > 0f) slide *= 1f - 0.7f * _throttle01;
            _position += downhill * slide * dt;
        }

        // Erupt while crawling hops out of the pocket instead of surging.
        void StartCrawlHop()
        {
            // Unlike a surge, the hop starts immediately from the crawl and gets no depth bonus
            // (surge depth 0 in the impulse).
            if (_airborne || _breachCooldown > 0f || TerminalSequenceActive) return; // can't hop while one's already in flight
            Surging = false;
            _breachCooldown = StraightCruiseBuildSeconds;
            _airborne = true;
            // Same tilted launch orientation as StartBreach (see there) -
            // a crawling head launches at whatever speed it already carries.
            Vector3 horizontalRight = Vector3.Cross(Vector3.up, _forward);
            Vector3 launchDir = Quaternion.AngleAxis(-BreachPitchDeg, horizontalRight) * _forward;
            _currentSpeed = Mathf.Abs(_currentSpeed) * _swimContactFraction;
            _swimContactFraction = 1f;
            _velocity = launchDir.normalized * _currentSpeed;
            _velocity.y += _maneuverConfig.EruptionImpulse(_currentSpeed, 0f);
            _forward = _velocity.sqrMagnitude > 1e-8f ? _velocity.normalized : _forward;
            BreachSeq++;
        }

        public void HitHull(Collider hull)
        {
            // The push direction is away from the collider's closest point, then away from its
            // bounds centre, then backward along the heading.
            Vector3 closest = hull.ClosestPoint(_position);
            Vector3 away = _position - closest;
            if (away.sqrMagnitude < 1e-4f) away = _position - hull.bounds.center;
            if (away.sqrMagnitude < 1e-4f) away = -_forward;
            // The push equals the overlap. With radius 1.6 and the closest point 1.0 m away, the
            // head moves out 0.6 m.
            float push = Mathf.Max(0f, ScaledBodyRadius -
                Vector3.Distance(_position, closest));
            // The wound overload runs first. It may also push the head half a radius away from the
            // centre; the overlap push then follows regardless of immunity.
            HitHull(hull.bounds.center);
            _position += away.normalized * push;
            _currentSpeed = 0f;
            _throttle01 = 0f;
        }

        /// <summary>
        /// Applies a hull wound scaled by impact speed, stops the swim, and shoves the head away
        /// from the given point.
        /// </summary>
        public void HitHull(Vector3 from)
        {
            float speed = ImpactSpeed;
            // Impacts below 2 m/s, or during wound immunity, do nothing.
            if (speed < 2f || _woundImmunityTimer > 0f) return;
            // The wound scales by speed / 15, clamped to 0.25–2. At 30 m/s it is twice
            // hullCollisionWound; at 3 m/s it is a quarter.
            TakeWound(_maneuverConfig.hullCollisionWound * Mathf.Clamp(speed / 15f, 0.25f, 2f), from,
                "Hit a heavy hull");
            _currentSpeed = 0f;
            _throttle01 = 0f;
            Charge01 = 0f;
            Vector3 pushAway = _position - from;
            pushAway.y = 0f;
            if (pushAway.sqrMagnitude > 0.001f)
            {
                _position += pushAway.normalized * ScaledBodyRadius * 0.5f;
            }
            if (_airborne)
            {
                // In flight the head bounces away at 30 % of impact speed, capped at 8 m/s.
                _velocity = (_position - from).normalized * Mathf.Min(speed * 0.3f, 8f);
            }
        }

        // --- wound / damage ---
        public string LastDamageCause { get; private set; } = "Life exhausted";
        /// <summary>
        /// Derived from _lifeElapsed over the 600 s span. 1 is full life and 0 is exhausted.
        /// </summary>
        public float LifeRemaining01 { get; private set; } = 1f;

        // Elapsed life in seconds; counts up toward the 600 s life span.
        float _lifeElapsed;
        /// <summary>
        /// Starts at negative infinity so JustLanded is false before the first landing.
        /// </summary>
        float _lastHullLandingTime = float.NegativeInfinity;

        // The same immunity window applies to every wound path, so a single
        // contact cannot stack one wound per physics frame.
        public void TakeWound(float seconds, UnityEngine.Vector3 from, string cause = "Wounded")
        {
            // If Wound refuses because of immunity or the terminal sequence, no combat reaction is
            // sent.
            if (!Wound(seconds, from, 0f, autoTear: true, cause, out float scaledSeconds)) return;
            // The reaction is bite-shaped on neck ring 5. Its impulse is clamp01(seconds / 45 +
            // 0.35), so a 12 s wound gives about 0.62.
            CombatHit reaction = new CombatHit
            {
                Verb = CombatVerb.Bite,
                Zone = BodyZone.Neck,
                Ring = 5,
                LifeSeconds = scaledSeconds,
                From = from,
                Impulse01 = Mathf.Clamp01(scaledSeconds / 45f + 0.35f)
            };
            WyrmCombat.React(_body, in reaction, StageScale01, _position);
        }

        /// <summary>
        /// The shared wound core. It checks the terminal sequence and immunity in that order, then
        /// starts a new immunity window before applying life loss and knockback. It returns false
        /// when nothing was applied.
        /// </summary>
        bool Wound(float seconds, UnityEngine.Vector3 from, float knockbackSpeed,
            bool autoTear, string cause, out float scaledSeconds)
        {
            scaledSeconds = 0f;
            if (TerminalSequenceActive) return false;
            if (_woundImmunityTimer > 0f) return false;

            _woundImmunityTimer = WoundImmunitySeconds;
            LastDamageCause = cause;
            LastDamageOrigin = from;

            // Wound seconds are scaled by the trait damage scale before they count against the 600
            // s span.
            scaledSeconds = seconds * TraitEffects.DamageScale;
            _lifeElapsed += scaledSeconds;
            LifeRemaining01 = UnityEngine.Mathf.Clamp01(1f - _lifeElapsed / 600f);
            // Knockback is horizontal and away from the source. A source directly above or below
            // pushes backward along the heading.
            Vector3 bounceDir = _position - from; bounceDir.y = 0f;
            bounceDir = bounceDir.sqrMagnitude > 1e-6f ? bounceDir.normalized : -_forward;
            float bounceSpeed = WoundKnockbackSpeed;
            // Wounds from a rival wyrm knock harder and trigger the pain rear.
            if (cause != null && cause.IndexOf("wyrm", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                bounceSpeed *= BiteKnockbackMultiplier;
                _currentSpeed = 0f;
                _throttle01 = 0f;
                Charge01 = 0f;
                BiteSeq++;
                _painTimer = PainRearSeconds;
                _jawHoldTimer = Mathf.Max(_jawHoldTimer, PainRearSeconds);
            }
            // The larger of the base bounce and the hit's own knockback is used, then damped in
            // deep ash. A 20 m/s rival bounce against a 12 m/s hit gives 20, or 8 deep.
            bounceSpeed = Mathf.Max(bounceSpeed, knockbackSpeed) *
                (_depthState == DepthState.Deep ? WoundKnockbackDeepDamping : 1f);
            _knockbackVelocity = bounceDir * bounceSpeed;

            WoundSeq++;
            // Only TakeWound auto-tears. ReceiveHit tears its stated segment count itself.
            if (!autoTear) return true;
            // A heavy enough wound also tears segments loose.
            if (scaledSeconds >= _segConfig.heavyWoundSeconds)
                LoseSegments(_segConfig.segmentsPerHeavyWound);
            return true;
        }
        public WyrmBody Body => _body;
        public ITerrain ContactTerrain => _terrain;
        public float CombatScale => StageScale01;
        /// <summary>
        /// Counts as ramming while surging, with charge at half or more, in flight, or during a
        /// crash dive.
        /// </summary>
        public bool IsRamming => Surging || Charge01 >= 0.5f ||
            _depthState == DepthState.Airborne || CrashDiving;
        /// <summary>
        /// The pain rear suppresses biting even with the jaw open.
        /// </summary>
        public bool IsBiting => JawOpen01 > 0.5f && _painTimer <= 0f;
        public bool IsErupting => Surging || _airborne;
        /// <summary>
        /// Requires both remaining life and no terminal sequence; CanFight requires only the
        /// latter.
        /// </summary>
        public bool IsAlive => LifeRemaining01 > 0f && _terminalState == TerminalState.None;
        public bool CanFight => _terminalState == TerminalState.None;
        public bool CoilLocked => _coilLocked;
        /// <summary>
        /// The lock is read by UpdateSwim to cap the depth target.
        /// </summary>
        public void SetCoilLock(bool held) => _coilLocked = held;
        bool _coilLocked;

        /// <summary>
        /// Routes a combat hit by verb. Coil drains life directly, other damaging verbs go through
        /// Wound, and pure segment hits go through TakeSegmentBite. Only the coil and Wound paths
        /// forward a reaction.
        /// </summary>
        public void ReceiveHit(in CombatHit hit)
        {
            if (TerminalSequenceActive) return;
            // The first rival contact of the teaching run always tears a segment.
            if (hit.Attacker is RivalWyrm && TeachingChecklist.FirstContactTearArmed)
            {
                // The teaching tear is consumed only if the bite actually lands; during immunity
                // it stays armed.
                if (TakeSegmentBite(hit.From)) TeachingChecklist.ConsumeFirstContactTear();
                return;
            }
            float drained = 0f;
            if (hit.Verb == CombatVerb.Coil)
            {
                // A coil drains scaled life without checking or setting the immunity timer and
                // without knockback, so it can land on consecutive steps.
                drained = hit.LifeSeconds * TraitEffects.DamageScale;
                if (drained > 0f)
                {
                    _lifeElapsed += drained;
                    LifeRemaining01 = Mathf.Clamp01(1f - _lifeElapsed / 600f);
                }
                LastDamageCause = "Crushed in a rival's coil";
                LastDamageOrigin = hit.From;
                // A coil with torn segments also counts as a wound.
                if (hit.SegmentsTorn > 0)
                {
                    WoundSeq++;
                    LoseSegments(hit.SegmentsTorn);
                }
            }
            else if (hit.LifeSeconds > 0f)
            {
                // Immunity or the terminal sequence ends the hit here, with no segment loss and no
                // reaction.
                if (!Wound(hit.LifeSeconds, hit.From, hit.KnockbackSpeed,
                        autoTear: false, CauseFor(hit.Verb), out drained)) return;
                if (hit.SegmentsTorn > 0) LoseSegments(hit.SegmentsTorn);
            }
            else if (hit.SegmentsTorn > 0)
            {
                // The bite tears the first segment, and any further segments are torn directly.
                if (!TakeSegmentBite(hit.From)) return;
                if (hit.SegmentsTorn > 1) LoseSegments(hit.SegmentsTorn - 1);
                return;
            }
            else
            {
                return;
            }
            // The forwarded reaction reports the scaled life actually drained, not the hit's raw
            // value.
            var reaction = hit;
            reaction.LifeSeconds = drained;
            WyrmCombat.React(_body, in reaction, StageScale01, _position);
        }

        /// <summary>
        /// Every verb maps to a cause containing "wyrm", which is what Wound uses to apply the
        /// rival knockback and pain rear.
        /// </summary>
        static string CauseFor(CombatVerb verb) => verb switch
        {
            CombatVerb.Bite => "Bitten by a rival wyrm",
            CombatVerb.Clash => "Clashed heads with a rival wyrm",
            CombatVerb.Crash => "Crushed under a rival wyrm",
            _ => "Rammed by a rival wyrm",
        };

        // A bite that costs no life still tears one segment loose, under the
        // same wound immunity window as any other wound.
        public bool TakeSegmentBite(UnityEngine.Vector3 from)
        {
            // Shares the terminal-sequence and immunity gates with Wound.
            if (TerminalSequenceActive) return false;
            if (_woundImmunityTimer > 0f) return false;

            _woundImmunityTimer = WoundImmunitySeconds;

            Vector3 bounceDir = _position - from; bounceDir.y = 0f;
            bounceDir = bounceDir.sqrMagnitude > 1e-6f ? bounceDir.normalized : -_forward;
            // Knockback is 20 m/s, or 8 m/s in deep ash.
            float bounceSpeed = WoundKnockbackSpeed
                * (_depthState == DepthState.Deep ? WoundKnockbackDeepDamping : 1f)
                * BiteKnockbackMultiplier;
            _knockbackVelocity = bounceDir * bounceSpeed;
            _currentSpeed = 0f;
            _throttle01 = 0f;
            Charge01 = 0f;
            BiteSeq++;
            _painTimer = PainRearSeconds;
            _jawHoldTimer = Mathf.Max(_jawHoldTimer, PainRearSeconds);
            LastDamageCause = "Territorial bite";
            LastDamageOrigin = from;

            WoundSeq++;
            LoseSegments(1);
            // The reaction lands on the tail, at ring 36 or one ring before the last live ring,
            // whichever is higher.
            CombatHit reaction = new CombatHit
            {
                Verb = CombatVerb.Bite,
                Zone = BodyZone.Tail,
                Ring = Mathf.Max(36, _body != null ? _body.LiveBodyRings - 1 : 36),
                SegmentsTorn = 1,
                From = from,
                Impulse01 = 0.7f
            };
            WyrmCombat.React(_body, in reaction, StageScale01, _position);
            return true;
        }

        // Count of body segments shed through LoseSegments, and the speed and
        // turn bonus the lighter body gets from them.
        public int SegmentsLost { get; private set; }
        /// <summary>
        /// Counts every segment shed and never decreases, unlike SegmentsLost, which regrowth
        /// lowers.
        /// </summary>
        public int SegmentLossSeq { get; private set; }
        /// <summary>
        /// Each lost segment removes at least one ring.
        /// </summary>
        public int BodyRingsLost => SegmentsLost * Mathf.Max(1, _segConfig.ringsPerSegment);
        /// <summary>
        /// Linear bonuses on speed and turn rate per lost segment, both reversed by regrowth.
        /// </summary>
        public float SegmentSpeedScale =>
            1f + _segConfig.speedBonusPerSegment * SegmentsLost;
        public float SegmentTurnScale =>
            1f + _segConfig.turnBonusPerSegment * SegmentsLost;

        public void LoseSegments(int count)
        {
            // Non-positive counts and the terminal sequence shed nothing.
            if (count <= 0 || TerminalSequenceActive) return;
            int cap = Mathf.Max(0, _segConfig.maxSegmentsLost);
            // Loss is capped at maxSegmentsLost. With a cap of 4 and 3 already lost, a loss of 2
            // applies only 1.
            int applied = Mathf.Min(count, cap - SegmentsLost);
            if (applied <= 0) return;

            // Every fragment in a batch spawns at the tail position taken before the loop.
            Vector3 tearOrigin = _body != null ? _body.TailWorldPosition : _position;
            for (int i = 0; i < applied; i++)
            {
                SegmentsLost++;
                SegmentLossSeq++;
                // Torn from the live tail.
                ShedFragment.Spawn(tearOrigin, StageScale01, _terrain,
                    _segConfig.fragmentLifetimeSeconds);
            }
            // Resets the regrow mark to the current mass, so regrowth counts only mass eaten after
            // the latest loss.
            _massAtRegrowMark = Vitals.Mass;
        }

        // Reverses LoseSegments once comfortably fed since the loss.
        void TryRegrowSegments()
        {
            // Regrowth is disabled when the per-segment mass is zero or below.
            float regrowMass = _segConfig.regrowMassPerSegment;
            if (regrowMass <= 0f || SegmentsLost <= 0) return;

            // Each regrowMass gained past the mark restores one segment. With 10 per segment and
            // 25 gained, two return and the mark advances 20.
            while (SegmentsLost > 0 && Vitals.Mass - _massAtRegrowMark >= regrowMass)
            {
                SegmentsLost--;
                _massAtRegrowMark += regrowMass;
            }
        }

        // --- Hazard exposure ---
        // fraction: 0.0–1.0, advances life clock by fraction × the 600 s life span
        public void ShortenLife(float fraction)
        {
            // Zero and negative fractions are ignored.
            if (fraction <= 0f) return;
            // Capped at the full span. A fraction of 0.1 costs 60 s of life.
            _lifeElapsed = Mathf.Min(
                _lifeElapsed + fraction * 600f,
                600f);
            LifeRemaining01 = Mathf.Clamp01(1f - _lifeElapsed / 600f);
        }

        void UpdateDepthState()
        {
            float ashSurface = _terrain.SampleAshSurface(_position.x, _position.z);
            float depthBelowSurface = ashSurface - _position.y;
            // Written before the airborne check, so it reads negative while the head is above the
            // surface.
            DepthMeters = depthBelowSurface;

            if (_airborne)
            {
                _depthState = DepthState.Airborne;
                return;
            }

            // Hysteresis so a boundary-hovering depth doesn't flicker the band:
            // the deep band starts at 8 m, the shallow band at 2 m, and only a
            // crossing by DepthHysteresis past a boundary moves the state.
            switch (_depthState)
            {
                // Deep holds until the depth drops to 7.25 m or less.
                case DepthState.Deep:
                    _depthState = depthBelowSurface > 8f - DepthHysteresis ? DepthState.Deep : DepthState.Shallow;
                    break;
                case DepthState.Shallow:
                    // Shallow moves to Deep above 8.75 m and to Surface below 1.25 m. A depth of
                    // 7.5 m therefore stays Shallow from Shallow but stays Deep from Deep.
                    if (depthBelowSurface > 8f + DepthHysteresis)
                        _depthState = DepthState.Deep;
                    else if (depthBelowSurface < 2f - DepthHysteresis)
                        _depthState = DepthState.Surface;
                    break;
                default:
                    // Surface, and any state after a landing, becomes Surface below 2.75 m and
                    // Shallow otherwise.
                    _depthState = depthBelowSurface < 2f + DepthHysteresis ? DepthState.Surface : DepthState.Shallow;
                    break;
            }
        }

        void UpdateExertion(float dt)
        {
            if (_postBreachGraceTimer > 0f) _postBreachGraceTimer -= dt;

            // Deep cruising counts for 60 % of Speed01. The airborne band contributes nothing
            // here.
            float depthTarget = _depthState switch
            {
                DepthState.Shallow => Speed01,
                DepthState.Surface => Speed01,
                // Deep ash cruise is a lower-intensity posture.
                DepthState.Deep => Speed01 * 0.6f,
                _ => 0f,
            };
            // Flight and the post-landing grace both target full exertion.
            float surgeTarget = (_airborne || _postBreachGraceTimer > 0f) ? 1f : 0f;
            // Any movement keeps a small floor of exertion.
            float swimRiseTarget = Speed01 > 0.02f ? 0.3f : 0f;
            // The target is the largest contributor. Exertion moves toward it at 3 per second, so
            // 0 to 1 takes about 0.33 s.
            float target = Mathf.Max(depthTarget,
                Mathf.Max(surgeTarget, swimRiseTarget));
            Exertion01 = Mathf.MoveTowards(Exertion01, target, ExertionSmoothRate * dt);
        }

        // The jaw opens while charging, surging, airborne, just after landing,
        // or when moving fast near food or a rival.
        void UpdateJaw(float dt)
        {
            // Re-scan for nearby food at a reduced rate, not every frame.
            _jawEdibleCheckTimer -= dt;
            // The scan result persists until the next rescan, and a rescan below the speed
            // threshold clears it.
            if (_jawEdibleCheckTimer <= 0f)
            {
                _jawEdibleCheckTimer = JawEdibleCheckInterval;
                _jawEdibleNearby = false;
                if (Speed01 > JawEdibleSpeedThreshold)
                {
                    // Squared distance against a squared threshold.
            IReadOnlyList<Edible> food = Edible.Live;
                    // Food is compared by squared distance.
                    float sqr = JawEdibleCheckRadius * JawEdibleCheckRadius;
                    for (int i = 0; i < food.Count; i++)
                    {
                        Edible edible = food[i];
                        if (edible == null || edible.Consumed) continue;
                        if ((edible.transform.position - _position).sqrMagnitude
                            <= sqr) { _jawEdibleNearby = true; break; }
                    }
                    // Another wyrm counts the same way.
                    if (!_jawEdibleNearby)
                    {
                        // Rivals count when their nearest body ring is within 25 m. The scan skips
                        // this wyrm, rivals that cannot fight, and rivals without a body.
                        List<WyrmCombat> rivals = WyrmCombat.Live;
                        for (int i = 0; i < rivals.Count; i++)
                        {
                            WyrmCombat r = rivals[i];
                            if (r == null || r.Self == null || r.Self == this ||
                                !r.Self.CanFight || r.Self.Body == null) continue;
                            // NearestRing reports whether a ring was found, along with its
                            // distance.
                            if (r.Self.Body.NearestRing(_position, out _, out float d)
                                && d <= JawEdibleCheckRadius)
                            { _jawEdibleNearby = true; break; }
                        }
                    }
                }
            }

            if (_jawHoldTimer > 0f) _jawHoldTimer -= dt;

            // The jaw never opens for biting during the terminal sequence.
            bool biteReady = !TerminalSequenceActive &&
                (Surging || _depthState == DepthState.Airborne || _jawHoldTimer > 0f ||
                 (Speed01 > JawEdibleSpeedThreshold && _jawEdibleNearby) ||
                 Charge01 > 0.05f);
            // Gathering and digging work the jaw partly open.
            ResourceGathering gathering = ResourceGathering.Active;
            bool gatheringWorksJaw = gathering != null && gathering.Owner == this && gathering.MouthWorking;
            LowWaterOpening opening = LowWaterOpening.Active;
            bool digging = opening != null && opening.OwnsWyrm(this) && opening.DigMotion.Working;
            // Biting fully opens the jaw; otherwise digging sets its own opening, gathering holds
            // it at 0.4, and it closes when none applies.
            float jawOpenTarget = biteReady ? 1f : digging ? opening.DigMotion.Jaw : gatheringWorksJaw ? 0.4f : 0f;
            // Attack fast, release slow.
            float jawRate = jawOpenTarget > JawOpen01
                ? JawOpenAttackRate : JawOpenReleaseRate;
            // Opens at 12 per second and closes at 3 per second.
            JawOpen01 = Mathf.MoveTowards(JawOpen01, jawOpenTarget, jawRate * dt);
        }

        void UpdateLiquidExposure()
        {
            // An airborne head is treated as outside every liquid.
            LiquidHazard.Kind kind = _airborne ? LiquidHazard.Kind.None
                : LiquidHazard.KindAt(_position);
            bool wasInLiquid = InLiquid;
            // Set before the next step's UpdateLife and UpdateSwim read it.
            InLiquid = kind != LiquidHazard.Kind.None;
            LiquidKind = kind;
            // Molten metal also scalds once on entry.
            if (InLiquid && !wasInLiquid && kind == LiquidHazard.Kind.MoltenMetal)
            {
                // Molten metal scalds once per entry, but the 12 s wound is still subject to wound
                // immunity.
                TakeWound(12f, MetalLake.NearestLakeCenter(_position), "Scalded at a molten lake");
            }
        }

        void UpdateWake()
        {
            // Wake is stamped only at the surface or in the shallow band. Elsewhere the tracker
            // resets, so distance covered there is not counted on return.
            if (_airborne || (_depthState != DepthState.Surface && _depthState != DepthState.Shallow))
            {
                _lastWakeStampPos = _position;
                _distSinceLastWakeStamp = 0f;
                return;
            }

            _distSinceLastWakeStamp += Vector3.Distance(_position, _lastWakeStampPos);
            _lastWakeStampPos = _position;

            // Spacing is the smaller of 3 m and the body radius, which is 1.6 m at scale 1.
            float stampSpacing = Mathf.Min(WakeStampDistance, ScaledBodyRadius);
            if (_distSinceLastWakeStamp < stampSpacing)
                return;

            // The remainder carries over, but at most one splat is stamped per step.
            _distSinceLastWakeStamp %= stampSpacing;

            // A nearly stationary head consumes the distance but stamps nothing.
            if (Speed01 <= 0.02f)
                return;

            // The splat radius is twice the body radius, with strength set by Speed01.
            _wake.AddSplat(_position, ScaledBodyRadius * WakeRadiusInBodyRadii, Speed01);
        }

        /// <summary>
        /// Top speeds per band: 26 deep, 20 shallow, and 16 for surface and airborne.
        /// </summary>
        static float MaxSpeedFor(DepthState s) => s switch
        {
            DepthState.Deep    => 26f,
            DepthState.Shallow => 20f,
            _                  => 16f,  // Surface and Airborne
        };

        /// <summary>
        /// Yaw 0 gives +Z and yaw 90 gives +X, always flat.
        /// </summary>
        static Vector3 YawToForward(float yawDeg)
        {
            float rad = yawDeg * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(rad), 0f, Mathf.Cos(rad));
        }

        /// <summary>
        /// Static and on by default, so it applies to every wyrm. Manual keys and the terminal
        /// transition switch it off.
        /// </summary>
        public static bool Autopilot = true;

        // Input for one physics step when a script drives the wyrm.
        public struct ScriptedControls
        {
            /// <summary>
            /// UpdateSwim reads these flags each physics step. Dive is also edge-detected in
            /// flight, and Erupt is edge-detected in Update.
            /// </summary>
            public bool Throttle, Gather, Brake, Reverse;
            public float Steer;
            public bool Dive, Rise, Erupt;
        }

        void ICombatant.ReceiveHit(in CombatHit hit) => ReceiveHit(in hit);

        /// <summary>
        /// Runs None → ScriptedAscent → Crawl for a buried head, or None → Crawl directly at the
        /// surface. Nothing shown returns it to None.
        /// </summary>
        enum TerminalState
        {
            None,
            ScriptedAscent,
            Crawl,
        }
    }
}
