/*
 * Spawns and runs a ground turret that builds its own body, aims a two-axis head at the player and
 * fires bursts of hit-tested shots. Spawn places the turret, reads per-stage fire rate and damage,
 * then calls Build, which creates either an imported model or primitive meshes, plus pivots, a
 * lamp, a tracer and a muzzle flash. FixedUpdate drives a four-state loop: Scan sweeps the head,
 * Track slews toward the player until it has stayed aligned long enough, Fire releases a timed
 * burst, and Cooldown sweeps again until a timer runs out. Once the attached Edible is consumed,
 * the turret shuts itself down.
 */
using UnityEngine;
namespace Cinder
{
    public sealed class RigTurret : MonoBehaviour
    {
        /// <summary>
        /// Head height is derived from these values. The head pivot sits at MastHeight + BaseHeight
        /// = 2.2 + 1.1 = 3.3 m above the root.
        /// </summary>
        private const float MastHeight = 2.2f, EmplacementOffsetMeters = 9f, BaseWidth = 1.6f, BaseHeight = 1.1f, BaseDepth = 1.6f;
        private const float MastRadius = 0.3f;
        private const int MastSides = 8;
        private const float HeadWidth = 1.1f, HeadHeight = 0.8f, HeadDepth = 1.3f;
        private const float BarrelRadius = 0.13f, BarrelLength = 1.9f;
        private const int BarrelSides = 8;
        private const float LampRadius = 0.16f;
        private const float AcquireRangeMeters = 70f, MaxElevationDeg = 25f, TrackSlewDegPerSecond = 60f, FireAlignmentToleranceDeg = 6f, TimeAlignedToFireSeconds = 1.2f;
        private const float ScanSweepAmplitudeDeg = 40f, ScanSweepPeriodSeconds = 7f, ScanChaseDegPerSecond = 30f;
        private const int BurstRoundCount = 3;
        private const float BurstDurationSeconds = 0.5f, ShotSpreadDeg = 2f, HitRadiusMeters = 2.5f, WoundSeconds = 4f, CooldownSeconds = 2.5f, TrackTraumaPerSecond = 0.05f;
        private const float TracerWidth = 0.05f, TracerVisibleSeconds = 0.08f;
        private const float MuzzleFlashBaseScale = 0.35f, MuzzleFlashPopScale = 1.6f, MuzzleFlashVisibleSeconds = 0.08f;
        /// <summary>
        /// ApproxVisualHeight sums to 2.2 + 1.1 + 0.8 = 4.1 m and is used as the target height when
        /// an imported model is instantiated.
        /// </summary>
        private const float EdibleMass = 4f, EdibleWater = 6f, EdibleRadius = 1.6f, FootprintRadius = 1.6f, SinkMargin = 0.3f, ApproxVisualHeight = MastHeight + BaseHeight + HeadHeight;
        /// <summary>
        /// LampOnColor has components above 1, so it reads as an HDR glow. It is also the base
        /// colour of the shared material used by the tracer and muzzle flash.
        /// </summary>
        private static readonly Color LampOffColor = new Color(0.12f, 0.02f, 0.02f), LampOnColor = new Color(3.2f, 0.15f, 0.1f);
        private MachineVoice _voice;
        /// <summary>
        /// Shared by every turret. _lampMaterialBuilt caches even a failed build, so a missing
        /// shader is looked up and logged only once.
        /// </summary>
        private static Material _lampMaterial;
        private static bool _lampMaterialBuilt;
        /// <summary>
        /// _fireRate divides both the alignment wait and the cooldown, so a higher rate shortens
        /// both. _acquireRange can only be lowered from 70 m by GuardPerimeter.
        /// </summary>
        private float _fireRate = 1f, _damage = 1f, _acquireRange = AcquireRangeMeters;
        private WyrmController _player; private FollowCamera _camera; private Edible _edible;
        private bool _hasModel;
        private Transform _headPivot, _barrelPivot, _muzzle;
        private MeshRenderer _lampRenderer;
        private MaterialPropertyBlock _lampBlock;
        private Transform _tracer; private MeshRenderer _tracerRenderer;
        private Transform _muzzleFlash; private MeshRenderer _muzzleFlashRenderer;
        private enum State { Scan, Track, Fire, Cooldown }
        /// <summary>
        /// _alignedTimer counts continuous seconds on target, and _traumaTickTimer collects time
        /// until the next whole second of camera shake. _burstTimer and _burstRoundsFired schedule
        /// the rounds within one burst.
        /// </summary>
        private State _state = State.Scan; private float _yawDeg, _pitchDeg, _alignedTimer, _traumaTickTimer, _cooldownTimer, _tracerTimer, _muzzleFlashTimer; private int _burstRoundsFired; private float _burstTimer;

        /// <summary>
        /// The machine scale m comes from the saved run generation and stretches only the sideways
        /// offset between paired emplacements.
        /// </summary>
        public static RigTurret Spawn(Transform parent, ITerrain terrain, Vector3 rigSiteXZ, int emplacementIndex = -1)
        {
            float m = CinderConfig.MachineScale(RunPersistence.Data.generation);
            // Even indices go to +X and odd to -X, so paired emplacements flank the rig site at
            // the same Z. A negative index is a lone guard standing on the given point itself.
            float side = emplacementIndex < 0 ? 0f : emplacementIndex % 2 == 0 ? 1f : -1f;
            // For example, index 0 with m = 1 gives x = site.x + 9, and index 3 gives x = site.x -
            // 9.
            float x = rigSiteXZ.x + side * EmplacementOffsetMeters * m;
            float y = terrain.SampleAshSurface(x, rigSiteXZ.z);
            GameObject go = new GameObject("RigTurret"); go.transform.SetParent(parent, false); go.transform.position = new Vector3(x, y, rigSiteXZ.z);
            RigTurret t = go.AddComponent<RigTurret>();
            // The stage value indexes both tuning arrays, so it must fall inside their bounds.
            int stage = ScenarioDirector.EffectiveEnemyStage;
            t._fireRate = CinderConfig.TurretFireRateByStage[stage];
            t._damage = CinderConfig.TurretDamageByStage[stage];
            // Build must run before the voice is attached and the turret is settled, because it
            // creates the child objects and colliders those steps act on.
            t.Build();
            t._voice = MachineVoice.Attach(go.transform, MachineVoice.Kind.Turret);
            SurfaceAdhesion.Settle(go.transform, terrain, FootprintRadius, SinkMargin, alignToSlope: false);
            return t;
        }

        /// <summary>
        /// Also true when Build never attached an Edible, so a half-built turret counts as down.
        /// </summary>
        public bool Down => _edible == null || _edible.Consumed;

        /// <summary>Caps the acquisition range to the given guard radius.</summary>
        public void GuardPerimeter(float meters)
        {
            // For example, a 40 m perimeter gives 40 m, while a 100 m perimeter stays at 70 m.
            _acquireRange = Mathf.Min(AcquireRangeMeters, meters);
        }

        /// <summary>
        /// Either lookup can come back null here. FixedUpdate finds the player again later, and
        /// TickTrauma does the same for the camera.
        /// </summary>
        private void Awake() { _player = FindAnyObjectByType<WyrmController>(); _camera = FindAnyObjectByType<FollowCamera>(); }

        /// <summary>
        /// The order matters. BuildBase sets _hasModel, which the later builders check.
        /// BuildMastAndHead creates _headPivot, which the barrel and lamp parent to. BuildBarrel
        /// creates _muzzle, which FireRound reads.
        /// </summary>
        private void Build()
        {
            BuildBase(); BuildMastAndHead(); BuildBarrel(); BuildLamp(); BuildTracer(); BuildMuzzleFlash();
            _edible = gameObject.AddComponent<Edible>(); _edible.Init(EdibleMass, EdibleWater, EdibleRadius);
            _state = State.Scan; _yawDeg = 0f; _pitchDeg = 0f;
        }

        private void BuildBase()
        {
            GameObject baseGo = new GameObject("Base");
            baseGo.transform.SetParent(transform, false);
            // The assignment inside the condition records whether the imported model succeeded.
            // When it does, only a box collider is added here, and the later builders skip their
            // primitive meshes but still create pivots and colliders.
            if (_hasModel = ModelLibrary.TryInstantiate("turret", baseGo.transform, ApproxVisualHeight, out _, true))
            {
                BoxCollider bCol = baseGo.AddComponent<BoxCollider>();
                bCol.center = new Vector3(0, BaseHeight / 2f, 0); bCol.size = new Vector3(BaseWidth, BaseHeight, BaseDepth);
                bCol.isTrigger = false;
                return;
            }

            // The box is centred half its height up, so its bottom rests on the root origin.
            Mesh baseMesh = PrimitiveMeshFactory.BuildBox(new Vector3(0, BaseHeight / 2f, 0), new Vector3(BaseWidth, BaseHeight, BaseDepth));
            baseGo.AddComponent<MeshFilter>().sharedMesh = baseMesh;
            MeshRenderer baseRend = baseGo.AddComponent<MeshRenderer>();
            if (WorldMaterials.CompanyPaint != null) baseRend.sharedMaterial = WorldMaterials.CompanyPaint;
            BoxCollider bColm = baseGo.AddComponent<BoxCollider>();
            bColm.center = new Vector3(0, BaseHeight / 2f, 0);
            bColm.size = new Vector3(BaseWidth, BaseHeight, BaseDepth);
            bColm.isTrigger = false;
        }

        private void BuildMastAndHead()
        {
            GameObject mastGo = new GameObject("Mast");
            mastGo.transform.SetParent(transform, false);
            mastGo.transform.localPosition = new Vector3(0f, MastHeight, 0f);
            if (!_hasModel)
            {
                Mesh mastMesh = PrimitiveMeshFactory.BuildCylinderY(MastRadius, MastHeight, MastSides);
                mastGo.AddComponent<MeshFilter>().sharedMesh = mastMesh;
                MeshRenderer mastRend = mastGo.AddComponent<MeshRenderer>();
                if (WorldMaterials.DarkMetal != null) mastRend.sharedMaterial = WorldMaterials.DarkMetal;
            }

            GameObject headGo = new GameObject("Head");
            headGo.transform.SetParent(transform, false);
            // The head pivot is a direct child of the root, not of the mast, so yawing it turns
            // only the head, barrel, muzzle and lamp.
            headGo.transform.localPosition = new Vector3(0f, MastHeight + BaseHeight, 0f);
            _headPivot = headGo.transform;

            GameObject headBody = new GameObject("HeadBody");
            headBody.transform.SetParent(_headPivot, false);
            if (!_hasModel)
            {
                Mesh headMesh = PrimitiveMeshFactory.BuildBox(Vector3.zero, new Vector3(HeadWidth, HeadHeight, HeadDepth));
                headBody.AddComponent<MeshFilter>().sharedMesh = headMesh;
                MeshRenderer headRend = headBody.AddComponent<MeshRenderer>();
                if (WorldMaterials.CompanyPaint != null) headRend.sharedMaterial = WorldMaterials.CompanyPaint;
            }
            // The head collider is added in both the model and primitive branches and turns with
            // the head pivot.
            BoxCollider headCol = headBody.AddComponent<BoxCollider>();
            headCol.center = Vector3.zero; headCol.size = new Vector3(HeadWidth, HeadHeight, HeadDepth);
            headCol.isTrigger = false;
        }

        private void BuildBarrel()
        {
            GameObject barrelPiv = new GameObject("BarrelPivot");
            barrelPiv.transform.SetParent(_headPivot, false);
            barrelPiv.transform.localPosition = new Vector3(0f, 0f, 0.39000002f);
            _barrelPivot = barrelPiv.transform;

            if (!_hasModel)
            {
                Mesh barrelMesh = PrimitiveMeshFactory.BuildCylinderY(BarrelRadius, BarrelLength, BarrelSides);
                GameObject barrel = new GameObject("Barrel");
                barrel.transform.SetParent(_barrelPivot, false);
                barrel.transform.localPosition = new Vector3(0f, 0f, BarrelLength / 2f);
                // Rotating 90° about X lays the Y-axis cylinder along the pivot's local +Z, which
                // is the forward axis used for aiming.
                barrel.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                barrel.AddComponent<MeshFilter>().sharedMesh = barrelMesh;
                MeshRenderer barrelRend = barrel.AddComponent<MeshRenderer>();
                if (WorldMaterials.DarkMetal != null) barrelRend.sharedMaterial = WorldMaterials.DarkMetal;
            }

            GameObject muzzleGo = new GameObject("Muzzle");
            muzzleGo.transform.SetParent(_barrelPivot, false);
            // The muzzle sits BarrelLength ahead along the pivot's +Z, so _muzzle.forward is the
            // firing direction in FireRound.
            muzzleGo.transform.localPosition = new Vector3(0f, 0f, BarrelLength);
            _muzzle = muzzleGo.transform;
        }

        private void BuildLamp()
        {
            Mesh lampMesh = PrimitiveMeshFactory.BuildBox(Vector3.zero, Vector3.one * 0.32f);
            GameObject lampGo = new GameObject("Lamp");
            lampGo.transform.SetParent(_headPivot, false);
            // The lamp is lifted half the head height plus half its own 0.32 m size, so it sits on
            // top of the head.
            lampGo.transform.localPosition = new Vector3(0f, HeadHeight / 2f + 0.16f, 0f);
            lampGo.AddComponent<MeshFilter>().sharedMesh = lampMesh;
            _lampRenderer = lampGo.AddComponent<MeshRenderer>();
            Material lampMat = GetOrBuildLampMaterial();
            if (lampMat != null) _lampRenderer.sharedMaterial = lampMat;
            _lampRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _lampBlock = new MaterialPropertyBlock();
            // The lamp starts dark through a property block, which leaves the shared material at
            // its on colour for the tracer and flash.
            SetLampColor(LampOffColor);
        }

        private void BuildTracer()
        {
            // The box spans z = 0 to 1, so scaling z by a length stretches the tracer forward from
            // its position by exactly that length.
            Mesh tracerMesh = PrimitiveMeshFactory.BuildBox(new Vector3(0f, 0f, 0.5f), new Vector3(1f, 1f, 1f));
            GameObject tracerGo = new GameObject("Tracer");
            // The tracer has no parent, so it stays in world space. OnDestroy removes it
            // explicitly because it is not a child of the turret.
            tracerGo.transform.SetParent(null, false);
            tracerGo.AddComponent<MeshFilter>().sharedMesh = tracerMesh;
            _tracerRenderer = tracerGo.AddComponent<MeshRenderer>();
            Material lampMat = GetOrBuildLampMaterial();
            if (lampMat != null) _tracerRenderer.sharedMaterial = lampMat;
            _tracerRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _tracerRenderer.enabled = false;
            _tracer = tracerGo.transform;
        }

        private void BuildMuzzleFlash()
        {
            Mesh quadMesh = PrimitiveMeshFactory.BuildQuadXY(Vector2.one);
            GameObject flashGo = new GameObject("MuzzleFlash");
            flashGo.transform.SetParent(null, false);
            flashGo.AddComponent<MeshFilter>().sharedMesh = quadMesh;
            _muzzleFlashRenderer = flashGo.AddComponent<MeshRenderer>();
            Material lampMat = GetOrBuildLampMaterial();
            if (lampMat != null) _muzzleFlashRenderer.sharedMaterial = lampMat;
            _muzzleFlashRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _muzzleFlashRenderer.enabled = false;
            _muzzleFlash = flashGo.transform;
        }

        private static Material GetOrBuildLampMaterial()
        {
            if (_lampMaterialBuilt) return _lampMaterial;
            // The flag is set before the shader lookup, so a failure returns null from every later
            // call without trying again.
            _lampMaterialBuilt = true;
            Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null)
            {
                Debug.LogError("[Cinder] URP Unlit shader not found; RigTurret lamp/tracer/muzzle-flash material unavailable.");
                return null;
            }
            _lampMaterial = new Material(shader) { name = "RigTurretLamp", hideFlags = HideFlags.HideAndDontSave };
            _lampMaterial.SetColor("_BaseColor", LampOnColor);
            return _lampMaterial;
        }

        private void SetLampColor(Color c)
        {
            // SetLampColor can be called before BuildLamp or after a failed build, and it does
            // nothing in that case.
            if (_lampRenderer == null || _lampBlock == null) return;
            _lampBlock.SetColor("_BaseColor", c);
            _lampRenderer.SetPropertyBlock(_lampBlock);
        }

        private void FixedUpdate()
        {
            // HardStop disables the component, so this branch runs at most once after the Edible
            // is consumed.
            if (_edible != null && _edible.Consumed) { HardStop(); return; }
            if (_player == null) { _player = FindAnyObjectByType<WyrmController>(); if (_player == null) return; }
            float dt = Time.fixedDeltaTime;
            // Visual timers tick before the state update, so a flash shown this step starts
            // shrinking on the next step.
            TickTransientVisuals(dt);
            switch (_state)
            {
                case State.Scan: UpdateScan(dt); break;
                case State.Track: UpdateTrack(dt); break;
                case State.Fire: UpdateFire(dt); break;
                case State.Cooldown: UpdateCooldown(dt); break;
            }
        }

        private Vector3 HeadWorldPosition => _headPivot != null ? _headPivot.position : transform.position;

        /// <summary>
        /// Returns the angle above the horizontal from the head to the player. The horizontal
        /// distance is floored at 0.01 m to avoid dividing by zero, so a player directly overhead
        /// reads close to 90° and fails WithinElevation.
        /// </summary>
        private float ElevationToPlayerDeg()
        {
            Vector3 d = _player.HeadPosition - HeadWorldPosition;
            float horiz = new Vector2(d.x, d.z).magnitude;
            return Mathf.Atan2(d.y, Mathf.Max(0.01f, horiz)) * Mathf.Rad2Deg;
        }

        private float DesiredYawDeg()
        {
            Vector3 d = _player.HeadPosition - HeadWorldPosition; d.y = 0f;
            // Atan2(x, z) measures yaw from +Z toward +X. For example, a player due +X gives 90°.
            return Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        }

        private float DistanceToPlayer() => Vector3.Distance(_player.HeadPosition, HeadWorldPosition);

        private bool PlayerExposed() => _player.Depth == DepthState.Surface || _player.Depth == DepthState.Shallow;
        private bool WithinElevation() => ElevationToPlayerDeg() <= MaxElevationDeg;
        /// <summary>
        /// All three conditions must hold: the player is at the surface or shallow depth, within
        /// _acquireRange of the head, and no more than 25° above it.
        /// </summary>
        private bool CanAcquire() => PlayerExposed() && DistanceToPlayer() <= _acquireRange && WithinElevation();

        private void UpdateScan(float dt)
        {
            SetLampColor(LampOffColor);
            // The sweep target swings ±40° over 7 s. Its peak speed is 40 × 2π / 7 ≈ 35.9°/s,
            // which is faster than the 30°/s chase, so the head lags slightly as it crosses the
            // centre.
            float sweepRad = (Time.time * Mathf.PI * 2f) / ScanSweepPeriodSeconds;
            float sweepDeg = ScanSweepAmplitudeDeg * Mathf.Sin(sweepRad);
            _yawDeg = Mathf.MoveTowardsAngle(_yawDeg, sweepDeg, ScanChaseDegPerSecond * dt);
            _pitchDeg = Mathf.MoveTowards(_pitchDeg, 0f, ScanChaseDegPerSecond * dt);
            ApplyHeadPose();

            // Both timers are reset on acquisition, so the alignment delay and the camera shake
            // count from the moment tracking starts.
            if (CanAcquire()) { _state = State.Track; _alignedTimer = 0f; _traumaTickTimer = 0f; }
        }

        private void UpdateTrack(float dt)
        {
            // Losing the target at any point returns the turret to Scan and clears progress toward
            // firing.
            if (!CanAcquire()) { _state = State.Scan; _alignedTimer = 0f; return; }
            SetLampColor(LampOnColor);
            SlewToward(dt);
            TickTrauma(dt);

            float err = AlignmentErrorDeg();
            // Alignment must be continuous. Any step outside the 6° tolerance resets the timer to
            // zero.
            if (err <= FireAlignmentToleranceDeg)
            {
                _alignedTimer += dt;
                // For example, with _fireRate 1.5 the turret must stay aligned for 1.2 / 1.5 = 0.8
                // s before it fires.
                if (_alignedTimer >= TimeAlignedToFireSeconds / _fireRate) { _state = State.Fire; _burstRoundsFired = 0; _burstTimer = 0f; }
            }
            else
            {
                _alignedTimer = 0f;
            }
        }

        private void UpdateFire(float dt)
        {
            // Once a burst has started, only elevation is checked, so the burst continues while
            // the player is in range.
            if (!WithinElevation()) { _state = State.Scan; _alignedTimer = 0f; return; }
            SetLampColor(LampOnColor);
            SlewToward(dt);

            _burstTimer += dt;
            // Rounds are spaced 0.5 / (3 − 1) = 0.25 s apart and fire at 0, 0.25 and 0.5 s. The
            // first round fires on the first Fire step because 0 × interval is 0.
            float interval = BurstDurationSeconds / (BurstRoundCount - 1);
            // The loop catches up: a long step can release more than one round at once, but never
            // more than BurstRoundCount in total.
            while (_burstRoundsFired < BurstRoundCount && _burstTimer >= _burstRoundsFired * interval)
            {
                FireRound(); _burstRoundsFired++;
            }
            // For example, with _fireRate 2 the cooldown lasts 2.5 / 2 = 1.25 s.
            if (_burstRoundsFired >= BurstRoundCount) { _state = State.Cooldown; _cooldownTimer = CooldownSeconds / _fireRate; }
        }

        /// <summary>
        /// This state sweeps like Scan but never checks for acquisition, so the turret cannot
        /// re-engage until the timer expires.
        /// </summary>
        private void UpdateCooldown(float dt)
        {
            SetLampColor(LampOffColor);
            float sweepRad = (Time.time * Mathf.PI * 2f) / ScanSweepPeriodSeconds;
            float sweepDeg = ScanSweepAmplitudeDeg * Mathf.Sin(sweepRad);
            _yawDeg = Mathf.MoveTowardsAngle(_yawDeg, sweepDeg, ScanChaseDegPerSecond * dt);
            _pitchDeg = Mathf.MoveTowards(_pitchDeg, 0f, ScanChaseDegPerSecond * dt);
            ApplyHeadPose();

            _cooldownTimer -= dt;
            if (_cooldownTimer <= 0f) _state = State.Scan;
        }

        private void SlewToward(float dt)
        {
            float desiredYaw = DesiredYawDeg();
            // Pitch is clamped to ±25°. Aim and AlignmentErrorDeg use the same clamp, so a target
            // outside the limit can still count as aligned at the clamped angle.
            float desiredPitch = Mathf.Clamp(ElevationToPlayerDeg(), -MaxElevationDeg, MaxElevationDeg);
            _yawDeg = Mathf.MoveTowardsAngle(_yawDeg, desiredYaw, TrackSlewDegPerSecond * dt);
            _pitchDeg = Mathf.MoveTowardsAngle(_pitchDeg, desiredPitch, TrackSlewDegPerSecond * dt);
            ApplyHeadPose();
        }

        private float AlignmentErrorDeg()
        {
            float yawErr = Mathf.DeltaAngle(_yawDeg, DesiredYawDeg());
            float pitchErr = Mathf.DeltaAngle(_pitchDeg, Mathf.Clamp(ElevationToPlayerDeg(), -MaxElevationDeg, MaxElevationDeg));
            // Yaw and pitch errors are combined as a vector length. For example, 4° of yaw and 3°
            // of pitch give 5°, which is within the 6° tolerance.
            return Mathf.Sqrt(yawErr * yawErr + pitchErr * pitchErr);
        }

        private void ApplyHeadPose()
        {
            if (_headPivot != null) _headPivot.localRotation = Quaternion.Euler(0f, _yawDeg, 0f);
            // The pitch is negated because in Unity a positive X rotation tips the forward axis
            // downward. A positive elevation therefore raises the barrel.
            if (_barrelPivot != null) _barrelPivot.localRotation = Quaternion.Euler(-_pitchDeg, 0f, 0f);
        }

        private void TickTrauma(float dt)
        {
            _traumaTickTimer += dt;
            // Trauma is added once for each full second of tracking, not every step.
            if (_traumaTickTimer < 1f) return;
            _traumaTickTimer -= 1f;
            if (_camera == null) _camera = FindAnyObjectByType<FollowCamera>();
            if (_camera != null) _camera.AddTrauma(TrackTraumaPerSecond);
        }

        private void FireRound()
        {
            if (_muzzle == null) return;
            Vector3 origin = _muzzle.position;
            Vector3 nominal = _muzzle.forward;
            float spreadYaw = Random.Range(-ShotSpreadDeg, ShotSpreadDeg);
            float spreadPitch = Random.Range(-ShotSpreadDeg, ShotSpreadDeg);
            // Each axis is offset by up to ±2°. Yaw turns about world up, and pitch turns about
            // the muzzle's right axis.
            Quaternion spread = Quaternion.AngleAxis(spreadYaw, Vector3.up) * Quaternion.AngleAxis(spreadPitch, _muzzle.right);
            Vector3 dir = spread * nominal;
            dir = dir.normalized;

            Vector3 toTarget = _player.HeadPosition - origin;
            // This projects the player onto the shot ray. A negative projection is clamped to 0,
            // so a target behind the muzzle is measured from the muzzle itself.
            float along = Mathf.Max(0f, Vector3.Dot(toTarget, dir));
            Vector3 closestOnRay = origin + dir * along;
            // A hit means the player's head lies within 2.5 m of the ray and the player is
            // exposed. For example, at 30 m a full 2° of spread drifts about 30 × tan 2° ≈ 1.05 m,
            // which is still inside the radius.
            if (Vector3.Distance(closestOnRay, _player.HeadPosition) <= HitRadiusMeters && PlayerExposed())
            {
                // Wound time scales with the stage damage multiplier. For example, damage 1.5
                // gives 4 × 1.5 = 6 s.
                _player.TakeWound(WoundSeconds * _damage, origin, "Wounded");
            }

            // The tracer reaches the player's projected distance but is kept between 2 m and 80 m,
            // so a miss still shows a visible streak.
            float tracerLen = Mathf.Clamp(along, 2f, AcquireRangeMeters + 10f);
            ShowTracer(origin, dir, tracerLen);
            if (_voice != null) _voice.OnFire();

            ShowMuzzleFlash(origin, dir);
        }

        private void ShowTracer(Vector3 origin, Vector3 dir, float length)
        {
            if (_tracer == null) return;
            _tracer.position = origin;
            _tracer.rotation = Quaternion.LookRotation(dir, Vector3.up);
            _tracer.localScale = new Vector3(TracerWidth, TracerWidth, length);
            _tracerRenderer.enabled = true;
            _tracerTimer = TracerVisibleSeconds;
        }

        private void ShowMuzzleFlash(Vector3 origin, Vector3 dir)
        {
            if (_muzzleFlash == null) return;
            _muzzleFlash.position = origin;
            _muzzleFlash.rotation = Quaternion.LookRotation(dir, Vector3.up);
            // The flash appears at full pop size, and TickTransientVisuals shrinks it over its
            // lifetime.
            _muzzleFlash.localScale = Vector3.one * MuzzleFlashPopScale;
            _muzzleFlashRenderer.enabled = true;
            _muzzleFlashTimer = MuzzleFlashVisibleSeconds;
        }

        private void TickTransientVisuals(float dt)
        {
            if (_tracerTimer > 0f) { _tracerTimer -= dt; if (_tracerTimer <= 0f && _tracerRenderer != null) _tracerRenderer.enabled = false; }
            if (_muzzleFlashTimer > 0f)
            {
                _muzzleFlashTimer -= dt;
                if (_muzzleFlashTimer <= 0f && _muzzleFlashRenderer != null) _muzzleFlashRenderer.enabled = false;
                else if (_muzzle != null && _muzzleFlash != null)
                {
                    // t rises from 0 to 1 as the timer runs down, so the scale shrinks from 1.6 to
                    // 0.35. For example, halfway (0.04 s left) gives 0.975.
                    float t = 1f - Mathf.Clamp01(_muzzleFlashTimer / MuzzleFlashVisibleSeconds);
                    float scale = Mathf.Lerp(MuzzleFlashPopScale, MuzzleFlashBaseScale, t);
                    _muzzleFlash.localScale = Vector3.one * scale;
                }
            }
        }

        private void HardStop()
        {
            // Disabling the component stops FixedUpdate, so the turret freezes in its current pose
            // with the lamp dark and no effects showing.
            enabled = false;
            SetLampColor(LampOffColor);
            if (_tracerRenderer != null) _tracerRenderer.enabled = false;
            if (_muzzleFlashRenderer != null) _muzzleFlashRenderer.enabled = false;
        }

        private void OnDestroy()
        {
            // The tracer and flash objects live outside the turret hierarchy, so they have to be
            // destroyed here or they would be left behind in the scene.
            if (_tracer != null) Destroy(_tracer.gameObject);
            if (_muzzleFlash != null) Destroy(_muzzleFlash.gameObject);
        }
    }
}
