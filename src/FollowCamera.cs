using System;
using System.Collections.Generic;
using System.Diagnostics;
using Cinder.Flow;
using UnityEngine;

namespace Cinder
{
    /// Chase camera pinned behind the wyrm's head. It follows above the ash or below
    /// it, picking the side from how deep the head is, and eases the crossing so the
    /// camera does not sit inside the ground. Impacts add trauma shake, and optional
    /// cinematic shots frame eruptions that are predicted to land on prey.
    [DefaultExecutionOrder(200)]
    public sealed class FollowCamera : MonoBehaviour
    {
        [Header("Optional cinematic shots")]
        public bool EnableEruptionCinematics;
        [Tooltip("Keep the chase offset horizontal during a breach so ballistic pitch does not swing the camera underneath the body.")]
        public bool StabilizeBreachChase = true;
        [Min(0)] public float BreachChaseHeight = 4f;
        public float ForegroundRiseMeters => _foregroundOffset.y;

        private Vector3 _foregroundOffset;
        private SphereCollider[] _foregroundBodyColliders;
        private WyrmBody _cameraBody;
        // Friendly framing while an acquired resource returns, or when the traveller stops
        // for celebration/transfer.
        private float _resourceFrame01;
        private float _brineTurn01;
        private float _growthFramingScale;
        private float _growthFramingWeight;
        private bool _wasResourceGrowth;

        [Header("Body clearance")]
        public bool AvoidBodyClipping = true;
        [Min(0)] public float BodyClearancePadding = 0.08f;
        public float BodyCorrectionMeters { get; private set; }
        public bool BodyClearanceUnresolved { get; private set; }
        public float BodyClearanceCpuMilliseconds { get; private set; }
        public float RequiredBodyClearance { get; private set; }

        [Header("Foreground readability")]
        public bool AvoidForegroundObstruction = true;
        // Preferred vertical search range before trying a shorter boom or a side step. Metres, scaled with growth.
        [Tooltip("Preferred vertical search range before trying a shorter boom or a side step. Metres, scaled with growth.")]
        [Min(0)] public float ForegroundMaxRise = 6f;
        [Min(0)] public float ForegroundRecoveryMaxRise = 12f;
        [Min(0)] public float ForegroundRecoverySideStep = 8f;
        [Range(0f, 0.8f)] public float ForegroundRecoveryBoomFraction = 0.7f;
        [Min(0.05f)] public float ForegroundProbeRadius = 0.65f;
        [Range(0.1f, 0.8f)] public float ForegroundViewFraction = 0.6f;
        [Min(0.01f)] public float ForegroundRiseSeconds = 0.18f;
        [Min(0.01f)] public float ForegroundReturnSeconds = 0.8f;

        public bool ForegroundClearanceUnresolved { get; private set; }
        public float BrineFramingWeight => _brineTurn01;
        // Optional authored low chase shot. Defaults preserve the proven follow camera;
        // cinematics toggle only these offsets/FOV and keep the same mode intact.
        [Min(0)] public float ChaseHeightOffset;
        [Min(0)] public float ChaseBackOffset;
        [Min(0)] public float ChaseLookAheadOffset;
        // Blends the chase toward a fixed offset from the head, for authored dioramas.
        [Range(0, 1)] public float ChaseWorldWeight;
        public Vector3 ChaseWorldOffset;
        public Vector3 ChaseWorldLookOffset;
        // Optional authored narrative lens. The ordinary cameras preserve their
        // proven speed-based FOV. Zero disables the override.
        [Tooltip("Optional authored chase shot lens; zero keeps the normal speed-based lens."), Range(0, 100)]
        public float ChaseFovOverride;

        // --- tuning ---
        private const float BackBase = 9f;
        private const float BackSpeedScale = 6f;
        private const float UpBase = 4f;
        private const float UpSpeedScale = 2f;
        private const float LookAheadDistance = 4f;
        private const float PositionSmoothTime = 0.35f;
        private const float FovSmoothTime = 0.35f;
        private const float MaxRollDeg = 6f;
        private const float RollPerYawRate = 0.11f;
        private const float RollSmoothTime = 0.25f;
        internal const float TraumaDecayPerSecond = 1.2f;
        private const float SurfaceRumbleFloor = 0.2f;
        private const float ChargeRumbleFloor = 0.15f;
        private const float LiquidEntryTraumaKick = 0.6f;
        private const float LiquidSustainedTraumaPerSecond = 1f;
        internal const float PosShakeAmplitude = 0.6f;
        internal const float RotShakeAmplitudeDeg = 4f;
        internal const float NoiseFrequency = 18f;

        // Launch trajectory prediction: a cheap sampled test, run once per launch.
        private const float PredictedHitRadius = 12f;
        private const int ArcSampleCount = 6;
        private const float CinematicMinFireIntervalSeconds = 45f;

        // Cinematic shot timing / framing. See FollowCamera.ComputeCinematicShot.
        private const float CineBlendInSeconds = 0.7f;
        private const float CineBlendOutSeconds = 1f;
        private const float SideSweepDistance = 20f;
        private const float SideSweepHeightOffset = 5f;
        private const float SideSweepMaxOrbitDeg = 30f;
        private const float SideSweepOrbitRateDegPerSec = 15f;
        private const float FrontRevealAheadDistance = 22f;
        private const float FrontRevealHeight = 9f;

        // Approach-lead: when the wyrm is fast and heading at something edible within a 1.2s
        // lead, the chase camera drifts slightly back/up and widens FOV - building "something's
        // about to happen" anticipation before the breach. Speed must first cross 45% of
        // MaxSpeed so it never fires at crawl.
        private const float ApproachLeadSeconds = 1.2f;
        private const float ApproachRadius = 8f;
        private const float ApproachMinSpeed01 = 0.45f;
        private const float ApproachEaseInSeconds = 0.6f;  // 0->1 ramp while a threat is predicted
        private const float ApproachEaseOutSeconds = 1.2f; // 1->0 ramp once it clears (1/1.2 per second)
        private const float ApproachBackExtra = 3f;
        private const float ApproachUpExtra = 1.2f;
        private const float ApproachFovWidenDeg = 6f;

        // Ground worship: a low side-of-body three-quarter shot of the wyrm from near
        // the ground at the launch point.
        private const float GroundWorshipBackOffset = 6f;
        private const float GroundWorshipSideOffset = 4f;
        private const float GroundWorshipHeight = 1.4f;
        private const float GroundWorshipFovWidenDeg = 12f;
        private const float GroundWorshipFovWidenSeconds = 2.5f;

        // Terrain-aware chase altitude. Above ground, the ash surface plus a minimum
        // clearance is the floor; underground, the surface becomes a ceiling and the
        // rock layer below becomes the real floor, which lets the camera stay in the
        // cavern the wyrm is swimming in.
        private const float MinAshClearance = 1.5f;
        private const float AshClearanceApproachRate = 8f;

        // A dive must be a commitment, not a flicker. `DepthMeters` follows the oscillating
        // head height, so a single threshold would send the camera back above the ash for
        // a single frame. The gap between the two thresholds holds the camera underground
        // until it genuinely climbs back out.
        private const float SubmergedThresholdMeters = 4f;
        private const float SubmergedHysteresis = 1f;

        // Clearance kept above the rock floor while submerged.
        private const float RockFloorClearance = 1.5f;
        // Head room below the ash, so the camera never sits on the surface it is inside.
        private const float AshCeilingClearance = 1f;

        public bool CameraSubmerged => _cameraSubmerged;
        public float Approach01 => _approach01;
        public bool CinematicActive => _cinematicActive;

        private WyrmController _wyrm;
        private ITerrain _terrain;
        private Vector3 _stableAim;
        private Vector3 _aimVelocity;
        private bool _aimReady;
        private Camera _cam;
        private Vector3 _smoothPos;
        private Vector3 _posVelocity;
        private float _fovVelocity;
        private float _prevYaw;
        private float _currentRoll;
        private float _rollVelocity;
        private float _trauma;
        private bool _submergedCached;
        private float _terrainTransitionFromOffset;
        private const float TerrainTransitionSeconds = 0.8f;

        private bool _cameraSubmerged;

        // Hysteresis on the camera's own depth below the ash surface.
        private const float CameraSurfaceHysteresis = 0.15f;
        // Eases the clearance across an above/below-ground switch.
        private float _terrainTransition01 = 1f;

        // Change detectors for the felt punctuation beats.
        private int _lastSeenReentrySeq;
        private int _lastSeenBarrierCrossSeq;
        private int _lastSeenBiteSeq;
        private int _lastSeenEaten;
        private bool _initialized;
        private bool _wasInLiquid;

        private DepthState _prevDepth;
        private Vector3 _prevHead;
        private bool _awaitingLaunchSample;
        private float _lastCinematicFireTime = float.NegativeInfinity;

        // Cinematic shot state, seeded from the launch sample. _cineShot: 0 side-sweep,
        // 1 front-reveal, 2 ground-worship-track; _cineSide is +1 or -1, derived from the
        // eruption's BreachSeq for sweeps/ground worship - front-reveal ignores it.
        private bool _cinematicActive;
        private float _cineRawT;
        private int _cineShot;
        private float _cineSide;
        private float _approach01;
        private float _cineElapsed;

        // Captured at choose-shot time so later frames never re-read _wyrm.HeadForward,
        // which points away from the prey once in the air.
        private Vector3 _cineStartHead;
        private Vector3 _cineStartFwd;

        private SubsurfaceView _subsurfaceView;

        public void Init(WyrmController wyrm, AshTerrainGenerator terrain)
        {
            _wyrm = wyrm;
            _terrain = terrain;
            _cam = GetComponent<Camera>();

            Vector3 back = _wyrm.HeadForward * (BackBase * _wyrm.StageScale01 + ChaseBackOffset);
            Vector3 up = Vector3.up * (UpBase * _wyrm.StageScale01 + ChaseHeightOffset);
            _smoothPos = _wyrm.HeadPosition - back + up;
            transform.position = _smoothPos;

            _prevYaw = Mathf.Atan2(_wyrm.HeadForward.x, _wyrm.HeadForward.z) * Mathf.Rad2Deg;
            _submergedCached = _wyrm.DepthMeters > SubmergedThresholdMeters;
            _cameraSubmerged = _terrain.SampleAshSurface(transform.position.x, transform.position.z) - transform.position.y > CameraSurfaceHysteresis;
            _wasInLiquid = _wyrm.InLiquid;
            _lastSeenReentrySeq = _wyrm.ReentrySeq;
            _lastSeenBarrierCrossSeq = _wyrm.BarrierCrossSeq;
            _prevDepth = _wyrm.Depth;
            _prevHead = _wyrm.HeadPosition;
            _initialized = true;

            _subsurfaceView = SubsurfaceView.Attach(_cam, terrain);
        }

        /// Additive impact shake. Stacks with the idle/underground/liquid baselines.
        public void AddTrauma(float amount)
        {
            _trauma = Mathf.Clamp01(_trauma + amount);
        }

        private void Update()
        {
            if (!_initialized || _cam == null || _wyrm == null || _terrain == null) return;

            float dt = Time.deltaTime;
            Vector3 head = _wyrm.HeadPosition;
            Vector3 forward = _wyrm.HeadForward;
            float speed01 = _wyrm.Speed01;
            DepthState depth = _wyrm.Depth;

            // --- Eruption cinematics (off by default until EnableEruptionCinematics) ---
            // The airborne transition arms a one-frame wait for the launch sample; landing
            // before that sample clears the arm without firing.
            bool nowAirborne = depth == DepthState.Airborne;
            // Only the frame the wyrm leaves the ground arms the sample. The velocity is measured
            // one frame later, so both positions used are airborne ones.
            if (EnableEruptionCinematics && nowAirborne && _prevDepth != DepthState.Airborne)
            {
                _awaitingLaunchSample = true;
            }
            else if (_awaitingLaunchSample)
            {
                if (nowAirborne)
                {
                    // Differentiate position over dt for this one sample - position delta
                    // is cheap and exact enough for a single predictive check.
                    Vector3 velocity = head - _prevHead;
                    // dt is floored so a zero-length frame cannot divide by zero. The vertical
                    // speed is taken from the frame's position delta, not a physics velocity.
                    float verticalSpeed = velocity.y / Mathf.Max(dt, 0.0001f);
                    Vector3 horizontalVel = new Vector3(velocity.x, 0f, velocity.z) / Mathf.Max(dt, 0.0001f);
                    _awaitingLaunchSample = false;

                    if (IsPredictedHit(head, horizontalVel, verticalSpeed) && PassesRarityThrottle())
                    {
                        BeginCinematic(head, forward);
                    }
                }
                else
                {
                    _awaitingLaunchSample = false;
                }
            }
            // Turning cinematics off mid-shot cancels it; the blend then eases out rather than
            // snapping.
            if (!EnableEruptionCinematics)
            {
                _cinematicActive = false;
                _awaitingLaunchSample = false;
            }

            _prevDepth = depth;
            _prevHead = head;
            if (_cinematicActive) _cineElapsed += dt;

            // --- Trauma ---
            if (Vitals.Eaten != _lastSeenEaten)
            {
                _lastSeenEaten = Vitals.Eaten;
                AddTrauma(0.35f);
            }
            if (_wyrm.ReentrySeq != _lastSeenReentrySeq)
            {
                _lastSeenReentrySeq = _wyrm.ReentrySeq;
                AddTrauma(CinderConfig.StageLandingTrauma[_wyrm.GrowthStage]);
                // Landing ends any cinematic, so shots last only for the air phase.
                _cinematicActive = false;
            }
            if (_wyrm.BarrierCrossSeq != _lastSeenBarrierCrossSeq)
            {
                _lastSeenBarrierCrossSeq = _wyrm.BarrierCrossSeq;
                // Low impact: the hard clamp already shows the state change.
                AddTrauma(0.55f);
            }
            if (_wyrm.BiteSeq != _lastSeenBiteSeq)
            {
                _lastSeenBiteSeq = _wyrm.BiteSeq;
                // A single discrete felt hit.
                AddTrauma(0.8f);
            }

            // Only a running surface traveller hums - never when still.
            if (depth == DepthState.Surface && speed01 > 0.8f) _trauma = Mathf.Max(_trauma, SurfaceRumbleFloor);
            if (_wyrm.Charge01 > 0f) _trauma = Mathf.Max(_trauma, ChargeRumbleFloor * _wyrm.Charge01);

            bool inLiquid = _wyrm.InLiquid;
            if (inLiquid && !_wasInLiquid) AddTrauma(LiquidEntryTraumaKick);
            _wasInLiquid = inLiquid;
            // Liquid adds 1 per second against 1.2 per second decay, so a constant liquid stay
            // alone does not build up to full trauma.
            if (inLiquid) AddTrauma(LiquidSustainedTraumaPerSecond * dt);

            // Linear decay at 1.2 per second: a full 1.0 hit fades in about 0.83 s. The rumble
            // floors above are applied before decay, so the sustained level sits slightly below
            // each floor.
            _trauma = Mathf.Max(0f, _trauma - TraumaDecayPerSecond * dt);
            float stageScale = _wyrm.StageScale01;
            ResourceGathering resource = ResourceGathering.Active;
            bool resourceGrowth = resource != null && resource.Owner == _wyrm && resource.GrowthCelebrating;
            // On the first frame of a growth celebration, lock the current stage scale so the
            // framing does not grow with the body while it is shown.
            if (resourceGrowth && !_wasResourceGrowth) { _growthFramingScale = stageScale; _growthFramingWeight = 1f; }
            _wasResourceGrowth = resourceGrowth;
            bool growthFrame = resourceGrowth && speed01 < 0.02f && depth == DepthState.Surface && !_cinematicActive;
            // Reuses the approach ease-out rate, 1/1.2 per second, for both in and out.
            _growthFramingWeight = Mathf.MoveTowards(_growthFramingWeight, growthFrame ? 1f : 0f, dt / ApproachEaseOutSeconds);
            // Smoothstep 3w² - 2w³ gives ease-in and ease-out at both ends; the other *01 blends
            // use the same form.
            float growthFrame01 = _growthFramingWeight * _growthFramingWeight * (3f - 2f * _growthFramingWeight);
            float frameScale = Mathf.Lerp(stageScale, _growthFramingScale, growthFrame01);

            // --- Approach-lead ("threat predicted") ---
            // Only while the wyrm is actually moving fast: firing on an edible merely
            // sitting somewhere ahead would mean the camera pre-widens for a threat that
            // may never materialise. Suppressed airborne, where breach framing is already
            // dedicated.
            bool approaching = depth != DepthState.Airborne
                && speed01 >= ApproachMinSpeed01
                && EdibleOnPath(head, forward, speed01);
            // Eases in over 0.6 s and out over 1.2 s, so the lead builds quickly and relaxes
            // slowly.
            float approachStep = (approaching ? 1f / ApproachEaseInSeconds : 1f / ApproachEaseOutSeconds) * dt;
            _approach01 = Mathf.MoveTowards(_approach01, approaching ? 1f : 0f, approachStep);
            float approach01 = _approach01 * _approach01 * (3f - 2f * _approach01); // smoothstep

            // --- Breach-chase stabilization ---
            // While airborne the body pitches; using that full direction for the back
            // offset rides the camera up/down with the pitch. Hold the flat heading for
            // the chase offset through the whole air phase and add a growth-scaled height.
            Vector3 frameF = forward;
            if (StabilizeBreachChase && depth == DepthState.Airborne)
            {
                frameF = Vector3.ProjectOnPlane(forward, Vector3.up);
                // Straight up or down pitch leaves no flat heading, so the last frame's yaw is
                // used instead.
                if (frameF.sqrMagnitude < 1e-4f) frameF = Quaternion.Euler(0, _prevYaw, 0) * Vector3.forward;
                else frameF.Normalize();
            }
            // The back and up offsets add stage scale, speed, approach lead, authored offsets and,
            // while breaching, a growth-scaled height.
            Vector3 back = frameF * (BackBase * frameScale + BackSpeedScale * speed01 + ApproachBackExtra * approach01 + ChaseBackOffset);
            Vector3 up = Vector3.up * (UpBase * frameScale + UpSpeedScale * speed01 + ApproachUpExtra * approach01 + ChaseHeightOffset
                + (StabilizeBreachChase && depth == DepthState.Airborne ? BreachChaseHeight * frameScale : 0f));
            Vector3 goalPos = head - back + up;
            bool resourceFrame = resource != null && resource.Owner == _wyrm
                && (resource.Transferring || (resource.GrowthCelebrating && (resource.GrowthPulse < 0.4f || _wyrm.Speed01 < 0.02f)))
                && depth == DepthState.Surface
                && !_cinematicActive;
            // Brine return eases the same small reveal in between 24 m and 12 m from the
            // target.
            float resourceTransit = resource != null && resource.Owner == _wyrm && resource.HasTarget && resource.Returning
                && resource.CarryKind == GatheredMaterial.Brine && depth == DepthState.Surface && !_cinematicActive
                && !Cinder.Flow.GameFlow.RunInputBlocked
                ? Mathf.InverseLerp(24f, 12f, Vector3.Distance(head, resource.TargetPosition)) : 0f;
            float frame01Target = Mathf.Max(resourceFrame ? 1f : 0f, resourceTransit);
            _resourceFrame01 = Mathf.MoveTowards(_resourceFrame01, frame01Target, dt * 1.25f);
            float frame01 = _resourceFrame01 * _resourceFrame01 * (3f - 2f * _resourceFrame01);
            // Cross(up, forward) is the wyrm's right in Unity's left-handed space, so the reveal
            // offsets 8 m to the side and 5 m up, scaled by growth.
            Vector3 offset = Vector3.Cross(Vector3.up, forward).normalized * 8f + Vector3.up * 5f;
            goalPos += offset * frameScale * frame01;
            Vector3 lookAt = head + frameF * (LookAheadDistance + ChaseLookAheadOffset);
            // Applied after the resource reveal, so a full world weight replaces the reveal and
            // the offsets entirely.
            goalPos = Vector3.Lerp(goalPos, head + ChaseWorldOffset, ChaseWorldWeight);
            lookAt = Vector3.Lerp(lookAt, head + ChaseWorldLookOffset, ChaseWorldWeight);
            bool brineFrame = resource != null && resource.Owner == _wyrm
                && resource.CarryKind == GatheredMaterial.Brine
                && (resource.HasTarget && resource.Returning || resource.GrowthCelebrating)
                && depth == DepthState.Surface
                && !_cinematicActive
                && !GameFlow.RunInputBlocked;
            // Brine yaw follows the same frame target, so it turns only as far as the reveal
            // weight allows.
            _brineTurn01 = Mathf.MoveTowards(_brineTurn01, brineFrame ? frame01Target : 0f, dt / 1.2f);
            float brine01 = _brineTurn01 * _brineTurn01 * (3f - 2f * _brineTurn01);
            // Swing the chase up to 50 degrees around the mouth so the turn reads
            // without making travel disorienting.
            if (brine01 > 0f)
            {
                Vector3 mouth = head;
                if (_cameraBody != null && _cameraBody.TryGetMouthCenter(out Vector3 measuredMouth)) mouth = measuredMouth;
                Quaternion brineYaw = Quaternion.AngleAxis(-50f * brine01, Vector3.up);
                // Both the goal and the look point rotate about the mouth, so the mouth stays at
                // the same place in the frame while the view orbits.
                goalPos = mouth + brineYaw * (goalPos - mouth);
                lookAt = mouth + brineYaw * (lookAt - mouth);
            }

            // Whether the wyrm is underground or above it decides which side the camera
            // chases on, not just the speed - otherwise a still but submerged wyrm would
            // ride the chase camera on the ash above it.
            bool wasSubmerged = _submergedCached;
            // Two thresholds: with 4 m and 1 m hysteresis the camera goes under only past 5 m of
            // depth and comes back up only above 3 m, so head bobbing near 4 m cannot flip sides
            // each frame.
            _submergedCached = _submergedCached
                ? _wyrm.DepthMeters > SubmergedThresholdMeters - SubmergedHysteresis
                : _wyrm.DepthMeters > SubmergedThresholdMeters + SubmergedHysteresis;
            bool submerged = _submergedCached;
            // On a side switch, record the camera's current height relative to the ash so
            // ConstrainTerrain can ease from that offset to the new clearance instead of snapping
            // through the surface.
            if (wasSubmerged != submerged)
            {
                _terrainTransitionFromOffset = transform.position.y - _terrain.SampleAshSurface(transform.position.x, transform.position.z);
                _terrainTransition01 = 0f;
            }
            _terrainTransition01 = Mathf.MoveTowards(_terrainTransition01, 1f, dt / TerrainTransitionSeconds);

            // Sample the ash surface at the chase point's X/Z. Submerged, the surface
            // becomes a ceiling the camera must stay under, and the rock layer beneath it
            // becomes the floor.
            float ashSurface = _terrain.SampleAshSurface(goalPos.x, goalPos.z);
            if (!submerged)
            {
                goalPos.y = Mathf.Max(goalPos.y, ashSurface + MinAshClearance);
            }
            else
            {
                float rockFloor = _terrain.SampleRockHeight(goalPos.x, goalPos.z) + RockFloorClearance;
                float ashCeiling = ashSurface - AshCeilingClearance;
                // Where the rock floor climbs above the ceiling, ride the wyrm's own
                // head height through the span.
                goalPos.y = rockFloor <= ashCeiling
                    ? Mathf.Clamp(head.y + AshCeilingClearance, rockFloor, ashCeiling)
                    : head.y;
            }
            _smoothPos = Vector3.SmoothDamp(_smoothPos, goalPos, ref _posVelocity, submerged ? 0.5f : PositionSmoothTime);
            _smoothPos = ConstrainTerrain(_smoothPos, submerged);

            Vector3 goalAim = lookAt;
            if (!_aimReady) { _stableAim = goalAim; _aimReady = true; }
            _stableAim = Vector3.SmoothDamp(_stableAim, goalAim, ref _aimVelocity, submerged ? 0.22f : 0.16f);
            Vector3 idealDirection = _stableAim - _smoothPos;
            // If the aim sits on the camera, fall back to the wyrm's heading, then to the current
            // camera facing, so LookRotation gets a non-zero direction.
            if (idealDirection.sqrMagnitude < 1e-6f) idealDirection = forward.sqrMagnitude > 1e-6f ? forward : transform.forward;
            idealDirection.Normalize();

            // Roll from yaw-rate with its own slower smoothing pass - not the position
            // SmoothDamp above. Yaw is recomputed from the same forward vector;
            // Mathf.DeltaAngle handles the atan2 wrap. The roll axis is the ideal
            // direction, so the horizon remains stable all the way through the breach.
            float yaw = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
            // Yaw rate is signed degrees per second with wrap handled. Example: 90°/s gives -9.9°
            // of roll, clamped to ±6°.
            float yawRate = Mathf.DeltaAngle(_prevYaw, yaw) / Mathf.Max(dt, 0.0001f);
            _prevYaw = yaw;
            float goalRoll = Mathf.Clamp(-yawRate * RollPerYawRate, -MaxRollDeg, MaxRollDeg);
            _currentRoll = Mathf.SmoothDampAngle(_currentRoll, goalRoll, ref _rollVelocity, RollSmoothTime);

            Vector3 upHint = Quaternion.AngleAxis(_currentRoll, idealDirection) * Vector3.up;
            Quaternion rot = Quaternion.LookRotation(idealDirection, upHint);

            // Approach-lead widens FOV by a few degrees; ground worship additionally eases
            // in its own deeper widen over GroundWorshipFovWidenSeconds (see ComputeCinematicShot's
            // ground-worship branch). The 0.35s SmoothDamp already softens the applied change.
            float goalFov = Mathf.Lerp(58f, 74f, speed01) + ApproachFovWidenDeg * approach01;
            // The override bypasses the speed and approach widening and is limited to the range 15
            // to 100.
            if (ChaseFovOverride > 0f) goalFov = Mathf.Clamp(ChaseFovOverride, 15f, 100f);

            // Cinematic blend ramps smoothly in/out so resuming the ordinary follow
            // camera never snaps. Rate = 1/CineBlend(In|Out)Seconds.
            float cineTarget = _cinematicActive ? 1f : 0f;
            // Blends in over 0.7 s and out over 1 s.
            float cineRate = cineTarget > _cineRawT ? 1f / CineBlendInSeconds : 1f / CineBlendOutSeconds;
            _cineRawT = Mathf.MoveTowards(_cineRawT, cineTarget, cineRate * dt);
            float cineT = _cineRawT * _cineRawT * (3f - 2f * _cineRawT); // smoothstep

            Vector3 finalPos = _smoothPos;
            Quaternion finalRot = rot;
            float finalFov = goalFov;

            if (cineT > 0f)
            {
                ComputeCinematicShot(head, forward, stageScale, out Vector3 cinePos, out Vector3 cineLookAt, out float cineFov);
                Vector3 cineForward = cineLookAt - cinePos;
                // If the shot's camera lands on its target, keep the chase rotation so
                // LookRotation never receives zero.
                Quaternion cineRot = cineForward.sqrMagnitude > 1e-6f
                    ? Quaternion.LookRotation(cineForward.normalized, Vector3.up)
                    : rot;

                finalPos = Vector3.Lerp(_smoothPos, cinePos, cineT);
                finalRot = Quaternion.Slerp(rot, cineRot, cineT);
                finalFov = Mathf.Lerp(goalFov, cineFov, cineT);
            }

            // Smoothed continuous Perlin noise per axis keeps shake feeling deliberate.
            // Shake is damped well below normal while submerged: the ash muffles
            // everything.
            float amp = _trauma * _trauma * (_submergedCached ? 0.12f : 0.5f);
            // Each axis reads the same Perlin row at a different offset so the axes move
            // independently; the result is rescaled from [0,1] to [-1,1].
            float t = Time.time * NoiseFrequency;
            Vector3 posNoise = new Vector3(
                (Mathf.PerlinNoise(t + 0f, 0f) - 0.5f) * 2f,
                (Mathf.PerlinNoise(t + 71f, 0f) - 0.5f) * 2f,
                (Mathf.PerlinNoise(t + 149f, 0f) - 0.5f) * 2f) * (PosShakeAmplitude * amp);
            transform.position = finalPos + posNoise;

            float rotAmp = RotShakeAmplitudeDeg * amp;
            Vector3 rotNoise = new Vector3(
                (Mathf.PerlinNoise(t + 211f, 0f) - 0.5f) * 2f,
                (Mathf.PerlinNoise(t + 271f, 0f) - 0.5f) * 2f,
                (Mathf.PerlinNoise(t + 337f, 0f) - 0.5f) * 2f) * rotAmp;
            transform.rotation = finalRot * Quaternion.Euler(rotNoise.x, rotNoise.y, rotNoise.z);

            _cam.fieldOfView = Mathf.SmoothDamp(_cam.fieldOfView, finalFov, ref _fovVelocity, FovSmoothTime);
        }

        // Clamp a chase point to the legal surface side and height. Used on the smoothed
        // position and again on the camera position after any clip or body push.
        private Vector3 ConstrainTerrain(Vector3 position, bool submerged)
        {
            float surface = _terrain.SampleAshSurface(position.x, position.z);
            float clearance = submerged ? -AshCeilingClearance : MinAshClearance;
            // During the 0.8 s transition the clearance is blended from the recorded offset.
            // Example: leaving the ground from 3 m under the ash, the clearance eases from -3 to
            // +1.5 rather than jumping at once.
            if (_terrainTransition01 < 1f)
                clearance = Mathf.Lerp(_terrainTransitionFromOffset, clearance, Mathf.SmoothStep(0f, 1f, _terrainTransition01));
            if (!submerged)
            {
                position.y = Mathf.Max(position.y, surface + clearance);
            }
            else
            {
                float rockFloor = _terrain.SampleRockHeight(position.x, position.z) + RockFloorClearance;
                float ashCeiling = surface + clearance;
                // Rock above the ceiling at a crest: the rock floor wins.
                position.y = rockFloor <= ashCeiling
                    ? Mathf.Clamp(position.y, rockFloor, ashCeiling)
                    : rockFloor;
            }
            return position;
        }

        private void LateUpdate()
        {
            if (!_initialized || _cam == null || _wyrm == null || _terrain == null) return;

            long clearanceStarted = Stopwatch.GetTimestamp();
            BodyCorrectionMeters = 0f;
            BodyClearanceUnresolved = false;
            if (_cameraBody == null) _cameraBody = _wyrm.GetComponentInChildren<WyrmBody>();

            // Radius of a sphere holding the near-plane corners: sqrt(near^2 + h^2 (1 +
            // aspect^2)), where h is the near half-height. Example: near 0.3, FOV 60, aspect 16/9
            // gives h ~0.173 and a radius ~0.41, plus a 0.05 margin.
            float nearHalfHeight = _cam.nearClipPlane * Mathf.Tan(_cam.fieldOfView * Mathf.Deg2Rad * 0.5f);
            float safeRadius = Mathf.Sqrt(_cam.nearClipPlane * _cam.nearClipPlane
                + nearHalfHeight * nearHalfHeight * (1f + _cam.aspect * _cam.aspect)) + 0.05f;
            Vector3 desired = transform.position;
            Vector3 lookTarget = _aimReady ? _stableAim : _wyrm.HeadPosition + _wyrm.HeadForward * (LookAheadDistance + ChaseLookAheadOffset);
            // Once the foreground solve moves the camera, the lens re-centres on the same
            // look target immediately so the offset never leaves the traveller off centre.
            Vector3 resolved = ResolveForeground(desired, lookTarget, Time.deltaTime);
            // When the foreground solve shifts the camera, rotate by the change in direction
            // toward the same look target so the traveller stays centred.
            if ((resolved - desired).sqrMagnitude > 1e-6f)
            {
                Vector3 fallback = lookTarget - desired;
                Vector3 target = lookTarget - resolved;
                if (fallback.sqrMagnitude > 1e-4f && target.sqrMagnitude > 1e-4f)
                    transform.rotation = Quaternion.FromToRotation(fallback, target) * transform.rotation;
            }
            desired = resolved;
            transform.position = ConstrainTerrain(BasaltCollision.ClipView(_wyrm.HeadPosition, desired, safeRadius), _submergedCached);

            if (AvoidBodyClipping && _cameraBody != null)
            {
                Vector3 beforeBody = transform.position;
                Vector3 corrected = beforeBody;
                float nearHalfHeightForBody = _cam.nearClipPlane * Mathf.Tan(_cam.fieldOfView * Mathf.Deg2Rad * 0.5f);
                float requiredRadius = Mathf.Sqrt(_cam.nearClipPlane * _cam.nearClipPlane
                    + nearHalfHeightForBody * nearHalfHeightForBody * (1f + _cam.aspect * _cam.aspect)) + Mathf.Max(0f, BodyClearancePadding);
                RequiredBodyClearance = requiredRadius;
                // At most six push passes. Each push is followed by terrain and basalt clamps that
                // can move the point back toward the body, so it iterates; if it still fails,
                // BodyClearanceUnresolved stays true and the last point is kept.
                for (int i = 0; i < 6; i++)
                {
                    if (!_cameraBody.NearestCameraSurface(corrected, out Vector3 closest, out Vector3 normal)) break;
                    Vector3 offset = corrected - closest;
                    float distance = offset.magnitude;
                    bool insideCore = _cameraBody.CameraInsideCore(corrected);
                    if (!insideCore && distance >= requiredRadius)
                    {
                        BodyClearanceUnresolved = false;
                        break;
                    }
                    BodyClearanceUnresolved = true;
                    Vector3 push = insideCore || distance < 0.00001f ? normal : offset / distance;
                    // Inside the core the push goes along the surface normal by radius plus depth,
                    // so the camera ends outside the surface rather than just at it; outside, it
                    // moves out to the required radius with 2 mm extra so the next pass's >= test
                    // succeeds.
                    corrected += push * (insideCore ? requiredRadius + distance : requiredRadius - distance + 0.002f);
                    corrected = ConstrainTerrain(corrected, _submergedCached);
                    corrected = ConstrainTerrain(BasaltCollision.ClipView(_wyrm.HeadPosition, corrected, safeRadius), _submergedCached);
                }
                // Re-test the final point because the last pass may have exited the loop after a
                // push without checking it.
                if (BodyClearanceUnresolved && _cameraBody.NearestCameraSurface(corrected, out Vector3 finalClosest, out _))
                    BodyClearanceUnresolved = (corrected - finalClosest).magnitude < requiredRadius || _cameraBody.CameraInsideCore(corrected);
                transform.position = corrected;
                BodyCorrectionMeters = Vector3.Distance(beforeBody, corrected);
            }

            // Compare against the foreground-resolved point, not the Update position, so only clip
            // and body pushes feed back into the spring; the foreground offset is applied fresh
            // each frame from its own state.
            Vector3 positionCorrection = transform.position - desired;
            if (positionCorrection.sqrMagnitude > 1e-6f)
            {
                // Drop the spring's velocity along the correction so it cannot push back into the body.
                _smoothPos += positionCorrection;
                // Remove the spring velocity component along the push. Without this, SmoothDamp
                // keeps its momentum toward the blocked point and drags the camera back into the
                // body or rock next frame.
                _posVelocity -= Vector3.Dot(_posVelocity, positionCorrection.normalized) * positionCorrection.normalized;
                // Outside cinematics, re-aim at the same look target from the corrected position.
                if (_cineRawT == 0f)
                {
                    Vector3 fallback = lookTarget - desired;
                    Vector3 target = lookTarget - transform.position;
                    if (fallback.sqrMagnitude > 1e-4f && target.sqrMagnitude > 1e-4f)
                        transform.rotation = Quaternion.FromToRotation(fallback, target) * transform.rotation;
                }
            }
            ForegroundClearanceUnresolved = AvoidForegroundObstruction && !_submergedCached && _cineRawT == 0f
                && ForegroundBlocked(transform.position, lookTarget);
            BodyClearanceCpuMilliseconds = (float)((Stopwatch.GetTimestamp() - clearanceStarted) * 1000.0 / Stopwatch.Frequency);

            // Hysteresis keeps a camera skimming the surface from flickering the subsurface view.
            float surfaceClearance = _terrain.SampleAshSurface(transform.position.x, transform.position.z) - transform.position.y;
            _cameraSubmerged = _cameraSubmerged ? surfaceClearance > -CameraSurfaceHysteresis : surfaceClearance > CameraSurfaceHysteresis;

            _subsurfaceView.Tick(Time.deltaTime, _cameraSubmerged, _wyrm);
        }

        /// <summary>
        /// Returns the camera position raised or offset so debris and the body do not block the
        /// near part of the view. The offset eases in quickly (ForegroundRiseSeconds) and back
        /// slowly (ForegroundReturnSeconds), and is zeroed whenever the check is skipped, submerged
        /// or in a cinematic.
        /// </summary>
        private Vector3 ResolveForeground(Vector3 position, Vector3 lookTarget, float deltaTime)
        {
            if (LiveFrameCheck.SkipForeground)
            {
                _foregroundOffset = Vector3.zero;
                return position;
            }
            // Cinematic shots own their framing; yielding here also leaves no stale bias
            // in the camera's spring state.
            if (!AvoidForegroundObstruction || _submergedCached || _cineRawT != 0f)
            {
                _foregroundOffset = Vector3.zero;
                return position;
            }
            float scale = _wyrm.StageScale01;
            // Rise limits scale with growth; the preferred rise never exceeds the recovery limit.
            float maxRise = Mathf.Max(0f, ForegroundRecoveryMaxRise) * scale;
            float preferredRise = Mathf.Min(Mathf.Max(0f, ForegroundMaxRise) * scale, maxRise);
            Vector3 selectedOffset = Vector3.zero;
            // Seven evenly spaced rises from 0 to the preferred limit; the lowest clear one wins.
            // If none is clear the loop leaves the full preferred rise in place for the test
            // below.
            for (int i = 0; i <= 6; i++)
            {
                selectedOffset = Vector3.up * (preferredRise * i / 6f);
                if (!ForegroundBlocked(position + selectedOffset, lookTarget)) break;
            }
            // When the preferred rise cannot clear the view, search rising, shortening the
            // boom and stepping beside the axis. The cost makes the least disruptive clear
            // point near the current offset win when several candidates are clear.
            if (ForegroundBlocked(position + selectedOffset, lookTarget))
            {
                Vector3 toward = lookTarget - position; toward.y = 0f;
                float horizontalDistance = toward.magnitude;
                toward = horizontalDistance > 0.001f ? toward / horizontalDistance : Vector3.forward;
                Vector3 side = Vector3.Cross(Vector3.up, toward);
                // The boom shortens by at most the given fraction of the horizontal distance and
                // never within 4 m × scale of the target, so the camera cannot close onto the
                // head.
                float maxBoom = Mathf.Min(horizontalDistance * Mathf.Clamp(ForegroundRecoveryBoomFraction, 0f, 0.8f),
                    Mathf.Max(0f, horizontalDistance - 4f * scale));
                float maxStep = Mathf.Max(0f, ForegroundRecoverySideStep) * scale;
                float bestCost = float.PositiveInfinity;
                for (int rise = 0; rise <= 4; rise++)
                for (int boom = 0; boom <= 3; boom++)
                for (int step = -2; step <= 2; step++)
                {
                    Vector3 candidate = Vector3.up * (maxRise * rise / 4f) + toward * (maxBoom * boom / 3f) + side * (maxStep * step / 2f);
                    // The cost prefers small offsets overall and, at 0.2 weight, candidates near
                    // the current offset, so the solve does not jump between equally clear points
                    // frame to frame. If every candidate is blocked, the earlier blocked rise is
                    // kept.
                    float cost = candidate.sqrMagnitude + 0.2f * (candidate - _foregroundOffset).sqrMagnitude;
                    if (cost >= bestCost || ForegroundBlocked(position + candidate, lookTarget)) continue;
                    bestCost = cost; selectedOffset = candidate;
                }
            }
            float targetSeconds = selectedOffset.sqrMagnitude > _foregroundOffset.sqrMagnitude
                ? ForegroundRiseSeconds : ForegroundReturnSeconds;
            // Frame-rate-independent exponential ease: 1 - exp(-dt/τ). Example: τ 0.18 s at 60 fps
            // moves about 9% of the gap per frame.
            _foregroundOffset = Vector3.Lerp(_foregroundOffset, selectedOffset,
                1f - Mathf.Exp(-deltaTime / Mathf.Max(0.01f, targetSeconds)));
            return position + _foregroundOffset;
        }

        /// <summary>
        /// True if debris bounds or a solid body sphere, both enlarged by the probe radius, lie
        /// along the first ForegroundViewFraction of the ray to the look target. A camera almost on
        /// the target is never reported blocked.
        /// </summary>
        private bool ForegroundBlocked(Vector3 position, Vector3 lookTarget)
        {
            Vector3 throughView = lookTarget - position;
            float distance = throughView.magnitude * Mathf.Clamp(ForegroundViewFraction, 0.1f, 0.8f);
            if (distance < 0.01f) return false;
            float radius = Mathf.Max(0.05f, ForegroundProbeRadius);
            IReadOnlyList<SmashDebris> debris = SmashDebris.Live;
            Ray ray = new Ray(position, throughView.normalized);
            // Debris is tested against its cached renderer bounds: one allocation-free box
            // that also sees thin foreground pieces mesh colliders can miss.
            for (int i = 0; i < debris.Count; i++)
            {
                SmashDebris piece = debris[i];
                if (piece == null || !piece.gameObject.activeInHierarchy) continue;
                Bounds bounds = piece.VisualBounds;
                bounds.Expand(radius * 2f);
                // Containment is checked separately because IntersectRay from a point inside the
                // box does not report the nearer blocking distance that this check needs.
                if (bounds.Contains(position) || bounds.IntersectRay(ray, out float boundHit) && boundHit <= distance) return true;
            }
            // Body colliders are cached on first use, so colliders added to the wyrm later are not
            // seen.
            if (_foregroundBodyColliders == null) _foregroundBodyColliders = _wyrm.GetComponentsInChildren<SphereCollider>();
            Vector3 direction = throughView.normalized;
            for (int i = 0; i < _foregroundBodyColliders.Length; i++)
            {
                SphereCollider collider = _foregroundBodyColliders[i];
                if (collider == null || !collider.enabled || collider.isTrigger || !collider.gameObject.activeInHierarchy) continue;
                Vector3 centre = collider.transform.TransformPoint(collider.center);
                Vector3 scale = collider.transform.lossyScale;
                // Uses the largest absolute axis of lossyScale, in the same way Unity scales a
                // sphere collider under non-uniform scale.
                float scaledRadius = collider.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
                // Closest point on the probe segment to the sphere centre, clamped to [0,
                // distance]. That makes this a capsule-against-sphere test.
                float along = Mathf.Clamp(Vector3.Dot(centre - position, direction), 0f, distance);
                if ((centre - (position + direction * along)).sqrMagnitude <= (scaledRadius + radius) * (scaledRadius + radius)) return true;
            }
            return false;
        }

        // Record the eruption's own sample as the shot's start and pick the shot and side
        // from BreachSeq. The captured pose is held locally (_cineStartHead) so the shot
        // is never re-derived from the wyrm's live forward vector.
        private void BeginCinematic(Vector3 head, Vector3 fwd)
        {
            _cinematicActive = true;
            _lastCinematicFireTime = Time.time;
            _cineElapsed = 0;
            _cineStartHead = head;
            // Frozen at the launch sample; the sweep and ground worship shots orient from it.
            _cineStartFwd = fwd.sqrMagnitude > 1e-6f ? fwd.normalized : Vector3.forward;
            int seq = _wyrm.BreachSeq;
            // Double modulo keeps the shot 0..2 even for negative BreachSeq. The side flips every
            // three breaches; since integer division truncates toward zero, negative sequences map
            // in a different pattern.
            _cineShot = ((seq % 3) + 3) % 3;
            _cineSide = (seq / 3 % 2 == 0) ? 1f : -1f;
        }

        // Is anything edible inside a reachable lead volume along the current heading?
        // Straight-line test: max range grows with speed over ApproachLeadSeconds, lateral
        // well = ApproachRadius. Squared distances throughout.
        private static bool EdibleOnPath(Vector3 head, Vector3 fwd, float speed01)
        {
            if (fwd.sqrMagnitude < 1e-6f) return false;
            Vector3 forward = fwd.normalized;
            // Range is speed01 × 26 × 1.2 s, floored at 1 m. Example: at speed01 0.5 it looks 15.6
            // m ahead within an 8 m lateral radius.
            float maxRange = Mathf.Max(1f, 26f * speed01 * ApproachLeadSeconds);
            float lateral2 = ApproachRadius * ApproachRadius;
            IReadOnlyList<Edible> targets = Edible.Live;
            for (int i = 0; i < targets.Count; i++)
            {
                Edible target = targets[i];
                // Targets that can be eaten only in the air are left out because approach lead is
                // for ground travel.
                if (target == null || target.Consumed || target.RequiresAirborne) continue;
                Vector3 toTarget = target.transform.position - head;
                float along = Vector3.Dot(toTarget, forward);
                if (along <= 0f || along > maxRange) continue;
                if ((toTarget - forward * along).sqrMagnitude > lateral2) continue;
                return true;
            }
            return false;
        }

        // Launch-trajectory hit test from a single velocity sample: walks ballistic samples
        // forward using Physics.gravity.y as the gravity magnitude. The parabola's full air
        // time is 2 * v.y / g and sample i sits at i / (ArcSampleCount + 1) of that span.
        private static bool IsPredictedHit(Vector3 launchPos, Vector3 horizontalVel, float verticalSpeed)
        {
            float gravity = -Physics.gravity.y;
            // A downward or flat launch, or a zero or upward gravity, gives no arc and never
            // predicts a hit.
            if (gravity <= 0f || verticalSpeed <= 0.01f) return false;
            // Total air time assumes landing at launch height. Example: 10 m/s up with g 9.81
            // gives about 2.04 s, sampled at sevenths, that is 0.29 s apart.
            float airTimeTotal = 2f * verticalSpeed / gravity;
            if (airTimeTotal <= 0f) return false;

            IReadOnlyList<Edible> targets = Edible.Live;
            float radius2 = PredictedHitRadius * PredictedHitRadius;
            for (int i = 1; i <= ArcSampleCount; i++)
            {
                float t = airTimeTotal * i / (ArcSampleCount + 1);
                Vector3 pos = launchPos + horizontalVel * t
                    + Vector3.up * (verticalSpeed * t - 0.5f * gravity * t * t);
                for (int j = 0; j < targets.Count; j++)
                {
                    Edible target = targets[j];
                    if (target == null || target.Consumed) continue;
                    if ((target.transform.position - pos).sqrMagnitude <= radius2) return true;
                }
            }
            return false;
        }

        private bool PassesRarityThrottle()
        {
            // At most one shot per 45 s; past that, the hash bit lets about half the breach
            // sequences through, so the choice is fixed for a given BreachSeq.
            if (Time.time - _lastCinematicFireTime < CinematicMinFireIntervalSeconds) return false;
            return (Hash(_wyrm.BreachSeq) & 1) == 0;
        }

        // Xorshift-multiply integer mix; only the low bit decides the rarity gate.
        private static uint Hash(int x)
        {
            unchecked
            {
                uint h = (uint)x;
                h ^= h >> 16;
                h *= 0x7feb352d;
                h ^= h >> 15;
                h *= 0x846ca68b;
                h ^= h >> 16;
                return h;
            }
        }

        // Per-shot framing math, run from Update after the wyrm's pose is read.
        private void ComputeCinematicShot(Vector3 head, Vector3 fwd, float stageScale, out Vector3 cinePos, out Vector3 cineLookAt, out float cineFov)
        {
            int shot = _cineShot;
            switch (shot)
            {
                case 0: // side sweep: camera orbits slowly from the flank, looking at the body's middle
                    {
                        // Unity's Vector3.Cross is left-handed, so Cross(up, fwd) is the right vector.
                        Vector3 right = Vector3.Cross(Vector3.up, _cineStartFwd);
                        Vector3 orbit = right.normalized * _cineSide;
                        // The orbit grows 15° a second and stops at 30°, after 2 s.
                        float orbitDegrees = Mathf.Min(_cineElapsed * SideSweepOrbitRateDegPerSec, SideSweepMaxOrbitDeg);
                        Quaternion rot = Quaternion.AngleAxis(orbitDegrees, Vector3.up);
                        // The shot centres on half a body length behind the live head, and the
                        // distance is at least 0.7 of a body length so long bodies fit in the
                        // frame.
                        Vector3 target = head - fwd * (CinderConfig.BodyLengthAtScale(stageScale) * 0.5f);
                        float distance = Mathf.Max(SideSweepDistance * stageScale, CinderConfig.BodyLengthAtScale(stageScale) * 0.7f);
                        cinePos = target + (rot * orbit) * distance + Vector3.up * (SideSweepHeightOffset * stageScale);
                        cineLookAt = target;
                        cineFov = 58f;
                        break;
                    }
                case 1: // front reveal: head-on, camera leads the frozen launch heading
                    {
                        // Placed from the frozen launch head and heading, so the camera waits
                        // ahead on the arc while it tracks the live head.
                        cinePos = _cineStartHead + _cineStartFwd * FrontRevealAheadDistance
                            + Vector3.up * FrontRevealHeight;
                        cineLookAt = head;
                        cineFov = 58f;
                        break;
                    }
                default: // case 2 - ground worship track
                    {
                        // Ground height is sampled at the launch point, not the live head, so the
                        // shot stays at launch height.
                        float groundY = _terrain.SampleAshSurface(_cineStartHead.x, _cineStartHead.z);
                        // Low camera behind and beside the launch point, on the side picked
                        // at shot start, widening its lens over time.
                        Vector3 leftHandR = Vector3.Cross(Vector3.up, _cineStartFwd);
                        Vector3 side = leftHandR.normalized * _cineSide;
                        Vector3 trackPos2D = _cineStartHead - _cineStartFwd * GroundWorshipBackOffset
                            + side * GroundWorshipSideOffset;
                        cinePos = new Vector3(trackPos2D.x, groundY + GroundWorshipHeight, trackPos2D.z);
                        cineLookAt = head;
                        float widenT = Mathf.Clamp01(_cineElapsed / GroundWorshipFovWidenSeconds);
                        cineFov = 58f + GroundWorshipFovWidenDeg * widenT;
                        break;
                    }
            }
        }
    }
}
