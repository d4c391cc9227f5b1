using UnityEngine;

namespace Cinder
{
    /// <summary>
    /// A hostile patrol aircraft: it circles an altitude band around its anchor, investigates when the
    /// player is moving fast near the surface, then breaks into a strafing line across the player's
    /// predicted path. It is flimsy: an <see cref="Edible"/> when shot down.
    /// <para>Without an authored model the hull, rotors and amber navlight are built from primitives.</para>
    /// </summary>
    public sealed class PatrolFlyer : MonoBehaviour, ISenseContact
    {
        #region Aircraft constants

        // Hull box.
        private const float HullWidth = 1.4f;
        private const float HullHeight = 0.8f;
        private const float HullLength = 2.5f;

        // Rotors: a 10-sided disc about the rotor axis, one either side of the hull.
        private const float RotorRadius = 1.1f;
        private const float RotorThickness = 0.12f;
        private const int RotorSides = 10;
        private const float RotorSpinDegPerSec = 260f;

        // Amber navlight near the bow.
        private const float NavlightRadius = 0.12f;
        private const float NavlightBlinkPeriod = 1.1f;
        private const float NavlightBlinkOnFraction = 0.18f;

        // Movement.
        private const float PatrolSpeed = 14f;
        private const float InvestigateSpeed = 16f;
        private const float StrafeSpeed = 26f;
        private const float TurnRateDegPerSec = 90f;
        private const float ClimbDiveRate = 10f;
        private const float PatrolAltitudeMin = 18f;
        private const float PatrolAltitudeMax = 25f;
        private const float StrafeAltitude = 6f;

        // Rules.
        private const float InvestigateTriggerRange = 120f;
        private const float InvestigateSpeedThreshold = 0.35f;
        private const float InvestigateOrbitRadius = 30f;
        private const float InvestigateMaxSeconds = 6f;
        private const float StrafePredictLeadDistance = 18f;
        private const float StrafeLineLength = 120f;
        private const float StrafeHitRadius = 5f;
        private const float StrafeHitDamageSeconds = 8f;
        private const float CooldownSeconds = 8f;

        // Hunt variant.
        private const float HuntInvestigateTriggerRangeMultiplier = 1.6f;
        private const float HuntInvestigateSpeedThreshold = 0.15f;
        private const float HuntInvestigateMaxSecondsMultiplier = 0.25f;
        private const float HuntCooldownSecondsMultiplier = 0.4f;

        // Edible.
        private const float EdibleMass = 6f;
        private const float EdibleWater = 14f;
        private const float EdibleRadius = 2.2f;

        // Sense contact.
        private const float SenseContactPeriod = 0.25f;
        private const float SenseContactJitter = 0f;
        private const float SenseContactLoudness = 0.6f;

        private static Material _navlightMaterial;
        private static bool _navlightMaterialBuilt;
        private static readonly Color AmberNavlightColor = new Color(1.8f, 1.1f, 0.15f);

        #endregion

        private Vector2 _anchorXZ;
        private float _patrolRadius;
        private ITerrain _terrain;

        /// <summary>
        /// The hunt variant: the same airframe on hotter rules — a wider investigate trigger, a lower
        /// speed gate, a shorter loiter before it breaks, a much shorter cooldown, and a patrol centred
        /// on the player. With it false nothing changes.
        /// </summary>
        private bool _hunt;

        // Transform truth (the craft moves in terrain XZ and hovers a set altitude above the surface).
        private Vector3 _position;
        private Vector3 _forward = Vector3.forward;
        private float _yaw;
        private float _altitude;       // hull y above the terrain sample
        private float _patrolAltitude; // this craft's altitude within the 18-25 m band

        private State _state;
        private MachineVoice _voice;

        // State vars.
        private float _patrolAngleRad;
        private float _investigateOrbitAngleRad;
        private float _investigateTimer;
        private float _cooldownTimer;
        private Vector2 _strafeDirXZ;
        private float _strafeTraveled;

        // Cached externals (resolved once, lazily — never per frame).
        private WyrmController _player;
        private Edible _edible;

        // Visuals.
        private bool _hasModel;
        private Transform[] _rotors;
        private Renderer _navlight;

        /// <summary>
        /// Builds a playable patrol flyer as a child of <paramref name="parent"/> and returns it.
        /// </summary>
        public static PatrolFlyer Spawn(Transform parent, ITerrain terrain, Vector2 anchorXZ, float patrolRadius)
        {
            return Spawn(parent, terrain, anchorXZ, patrolRadius, false);
        }

        /// <summary>
        /// Hunt-aware spawn: <paramref name="hunt"/> true → the same airframe on the hotter intercept rules.
        /// </summary>
        public static PatrolFlyer Spawn(Transform parent, ITerrain terrain, Vector2 anchorXZ, float patrolRadius, bool hunt)
        {
            var go = new GameObject("PatrolFlyer");
            go.transform.SetParent(parent, false);

            var flyer = go.AddComponent<PatrolFlyer>();
            flyer._anchorXZ = anchorXZ;
            flyer._patrolRadius = patrolRadius;
            flyer._hunt = hunt;
            flyer.Init(terrain);
            flyer._voice = MachineVoice.Attach(go.transform, MachineVoice.Kind.Flyer);
            return flyer;
        }

        public Vector2 AnchorXZ { get { return _anchorXZ; } }
        public float PatrolRadius { get { return _patrolRadius; } }

        private void Init(ITerrain terrain)
        {
            _terrain = terrain;

            // Spread altitudes within the band per placement so co-located craft don't fly stacked.
            _patrolAltitude = Mathf.Lerp(PatrolAltitudeMin, PatrolAltitudeMax,
                Frac(_anchorXZ.x * 0.037f + _anchorXZ.y * 0.019f + 0.5f));
            _altitude = _patrolAltitude;

            // Start at the first patrol waypoint, hovering above terrain.
            Vector2 start = _anchorXZ + new Vector2(1f, 0f) * _patrolRadius;
            float h = terrain.SampleAshSurface(start.x, start.y);
            _position = new Vector3(start.x, h + _altitude, start.y);
            transform.position = _position;

            BuildVisuals();

            // Edible when shot down.
            _edible = gameObject.AddComponent<Edible>();
            _edible.Init(EdibleMass, EdibleWater, EdibleRadius, true);

            // Sense contact at the craft's hover position.
            WorldRegistry.Register(transform, SenseContactPeriod, SenseContactJitter, SenseContactLoudness, Color.white);
        }

        /// <summary>Drop the sense record; OnDestroy is the safety net.</summary>
        public void UnregisterSenseContact() { WorldRegistry.Unregister(transform); }
        private void OnDestroy() { UnregisterSenseContact(); }
        #region Movement + state update

        private void FixedUpdate()
        {
            // Consumed = shot down and absorbed: go still (do not fly away once dead).
            if (_edible != null && _edible.Consumed) return;

            float dt = Time.fixedDeltaTime;
            if (_cooldownTimer > 0f) _cooldownTimer -= dt;

            // ---- Player access (cached WyrmController) ----
            WyrmController player = CachedPlayer();
            Vector3 playerHeadPos = Vector3.zero;
            float distToPlayer = float.MaxValue;
            bool playerShallowOrSurface = false;
            bool playerDeep = false;
            float playerSpeed01 = 0f;
            if (player != null)
            {
                playerHeadPos = player.HeadPosition;
                distToPlayer = Vector3.Distance(_position, playerHeadPos);
                playerShallowOrSurface = player.Depth == DepthState.Shallow || player.Depth == DepthState.Surface;
                playerDeep = player.Depth == DepthState.Deep;
                playerSpeed01 = player.Speed01;
            }

            UpdateState(dt, player, playerHeadPos, distToPlayer, playerShallowOrSurface, playerDeep, playerSpeed01);
            UpdateMovement(dt, player, playerHeadPos);

            // The transform is written only from _position, so the craft's truth never depends on
            // what other code does to the transform.
            transform.position = _position;
            if (_forward.sqrMagnitude > 1e-8f)
                transform.rotation = Quaternion.LookRotation(_forward, Vector3.up);
        }

        private void UpdateState(float dt, WyrmController player, Vector3 playerHeadPos,
            float distToPlayer, bool playerShallowOrSurface, bool playerDeep, float playerSpeed01)
        {
            switch (_state)
            {
                case State.Patrol:
                    // A hunt has a wider trigger and a lower speed gate.
                    float investigateTrigger = _hunt ? InvestigateTriggerRange * HuntInvestigateTriggerRangeMultiplier : InvestigateTriggerRange;
                    float investigateSpeed = _hunt ? HuntInvestigateSpeedThreshold : InvestigateSpeedThreshold;
                    if (_cooldownTimer <= 0f && player != null && playerShallowOrSurface
                        && playerSpeed01 > investigateSpeed && distToPlayer <= investigateTrigger)
                    {
                        _state = State.Investigate;
                        _investigateTimer = 0f;
                        // Starting the orbit angle from the current yaw keeps the first orbit
                        // target roughly ahead of the craft rather than behind it.
                        _investigateOrbitAngleRad = _yaw * Mathf.Deg2Rad;
                    }
                    break;

                case State.Investigate:
                    // Losing the player or the player going deep abandons the investigation
                    // without starting a cooldown.
                    if (player == null || playerDeep)
                    {
                        _state = State.Patrol;
                    }
                    else
                    {
                        _investigateTimer += dt;
                        // A hunt loiters briefly, then commits to the strafing line.
                        float investigateMax = _hunt ? InvestigateMaxSeconds * HuntInvestigateMaxSecondsMultiplier : InvestigateMaxSeconds;
                        if (_investigateTimer >= investigateMax)
                            BeginStrafe(player, playerHeadPos);
                    }
                    break;

                case State.Strafe:
                    // For the entire strafe the craft can damage a shallow/surface wyrm it passes over.
                    if (player != null && playerShallowOrSurface)
                    {
                        Vector2 craftXZ = new Vector2(_position.x, _position.z);
                        Vector2 headXZ = new Vector2(playerHeadPos.x, playerHeadPos.z);
                        if (Vector2.Distance(craftXZ, headXZ) < StrafeHitRadius)
                        {
                            player.TakeWound(StrafeHitDamageSeconds, _position, "Wounded");
                        }
                    }

                    // The strafe ends by distance flown, not time: 120 m at 26 m/s takes about 4.6
                    // s.
                    if (_strafeTraveled >= StrafeLineLength)
                    {
                        _state = State.Patrol;
                        // Cooldown is 8 s, or 3.2 s on a hunt; Patrol cannot re-trigger until it
                        // runs out.
                        _cooldownTimer = _hunt ? CooldownSeconds * HuntCooldownSecondsMultiplier : CooldownSeconds;
                    }
                    break;
            }
        }

        private void BeginStrafe(WyrmController player, Vector3 playerHeadPos)
        {
            Vector2 lookDir = new Vector2(player.HeadForward.x, player.HeadForward.z);
            // A vertical or zero head direction has no usable XZ component, so world +Z stands in.
            if (lookDir.sqrMagnitude < 1e-6f) lookDir = Vector2.up;
            else lookDir = lookDir.normalized;

            // Aim the line ahead of the player's predicted path.
            Vector2 predicted = new Vector2(playerHeadPos.x, playerHeadPos.z) + lookDir * StrafePredictLeadDistance;
            Vector2 craftXZ = new Vector2(_position.x, _position.z);
            Vector2 toPredicted = predicted - craftXZ;
            // If the predicted point sits on top of the craft there is no direction to it, so the
            // player's heading is used instead.
            _strafeDirXZ = toPredicted.sqrMagnitude > 1e-6f ? toPredicted.normalized : lookDir;
            _strafeTraveled = 0f;
            _state = State.Strafe;
            if (_voice != null) _voice.OnStrafe();
        }
        #endregion

        #region Movement model + terrain hover

        private void UpdateMovement(float dt, WyrmController player, Vector3 playerHeadPos)
        {
            Vector2 craftXZ = new Vector2(_position.x, _position.z);
            Vector2 targetXZ;
            float speedMps, targetAltitude;
            bool forceTurn = false;

            switch (_state)
            {
                case State.Patrol:
                    // A hunt orbits the player's position; the normal flyer orbits its fixed anchor.
                    Vector2 orbitCenter = (_hunt && player != null)
                        ? new Vector2(playerHeadPos.x, playerHeadPos.z) : _anchorXZ;
                    // Dividing speed by radius turns 14 m/s into an angular rate; the clamp to 1
                    // keeps a tiny or zero radius from spinning the target. At a 70 m radius the
                    // angle advances 0.2 rad/s.
                    _patrolAngleRad += (PatrolSpeed / Mathf.Max(1f, _patrolRadius)) * dt;
                    targetXZ = orbitCenter + new Vector2(Mathf.Cos(_patrolAngleRad), Mathf.Sin(_patrolAngleRad)) * _patrolRadius;
                    speedMps = PatrolSpeed;
                    targetAltitude = _patrolAltitude;
                    break;

                case State.Investigate:
                    // With 16 m/s on a 30 m orbit this is about 0.53 rad/s, so a 6 s loiter sweeps
                    // roughly half a circle.
                    float investigateAngularSpeed = InvestigateSpeed / InvestigateOrbitRadius;
                    _investigateOrbitAngleRad += investigateAngularSpeed * dt;
                    targetXZ = new Vector2(playerHeadPos.x, playerHeadPos.z)
                        + new Vector2(Mathf.Cos(_investigateOrbitAngleRad), Mathf.Sin(_investigateOrbitAngleRad)) * InvestigateOrbitRadius;
                    speedMps = InvestigateSpeed;
                    targetAltitude = _patrolAltitude;
                    break;

                default: // State.Strafe
                    // The target is pushed a full line length ahead so it never arrives and the
                    // heading stays fixed on the strafe direction.
                    targetXZ = craftXZ + _strafeDirXZ * StrafeLineLength;
                    speedMps = StrafeSpeed;
                    targetAltitude = StrafeAltitude;
                    forceTurn = true; // snap the heading onto the line rather than crawl into it
                    break;
            }

            // Yaw toward the target.
            Vector2 toTarget = targetXZ - craftXZ;
            if (toTarget.sqrMagnitude > 1e-6f)
            {
                // Atan2(x, z) measures yaw from +Z toward +X, matching YawToForward's (sin, 0,
                // cos).
                float desiredYaw = Mathf.Atan2(toTarget.x, toTarget.y) * Mathf.Rad2Deg;
                _yaw = forceTurn
                    ? desiredYaw
                    : Mathf.MoveTowardsAngle(_yaw, desiredYaw, TurnRateDegPerSec * dt);
            }
            _forward = YawToForward(_yaw);

            // Advance along the heading at the state's speed (XZ only; Y is owned by the hover model).
            Vector2 headXZ = new Vector2(_forward.x, _forward.z);
            Vector2 nextXZ = craftXZ + headXZ * speedMps * dt;
            _position.x = nextXZ.x;
            _position.z = nextXZ.y;

            // Climb/dive toward the state's altitude target.
            _altitude = Mathf.MoveTowards(_altitude, targetAltitude, ClimbDiveRate * dt);

            // Re-snap the hull to terrain + altitude after moving, then accrue strafe progress.
            float terrainY = _terrain.SampleAshSurface(_position.x, _position.z);
            _position.y = terrainY + _altitude;

            if (_state == State.Strafe)
                _strafeTraveled += speedMps * dt;
        }

        #endregion

        #region Helpers

        private WyrmController CachedPlayer()
        {
            // Unity's null check also treats a destroyed player as null, so the search runs again
            // after the player is destroyed.
            if (_player == null) _player = Object.FindAnyObjectByType<WyrmController>();
            return _player;
        }
        #endregion

        #region Visuals

        private void BuildVisuals()
        {
            BuildHull();
            // An authored model carries its own look, so the primitive rotors and navlight are
            // built only for the box hull.
            if (_hasModel) return;
            BuildRotors();
            BuildNavlight();
        }

        private void BuildHull()
        {
            // The hull child carries the authored model, or a primitive box when none is available.
            var hullGo = new GameObject("Hull");
            hullGo.transform.SetParent(transform, false);
            _hasModel = ModelLibrary.TryInstantiate("flyer", hullGo.transform, HullHeight, out _);
            if (!_hasModel)
            {
                var hullMesh = PrimitiveMeshFactory.BuildBox(Vector3.zero, new Vector3(HullWidth, HullHeight, HullLength));
                hullGo.AddComponent<MeshFilter>().sharedMesh = hullMesh;
                var hullRenderer = hullGo.AddComponent<MeshRenderer>();
                var paint = WorldMaterials.CompanyPaint;
                var darkMetal = WorldMaterials.DarkMetal;
                if (paint != null) hullRenderer.sharedMaterial = paint;
                else if (darkMetal != null) hullRenderer.sharedMaterial = darkMetal;
            }

            // Hitmask: hull only, sized to the hull.
            var hullCollider = hullGo.AddComponent<BoxCollider>();
            hullCollider.center = Vector3.zero;
            hullCollider.size = new Vector3(HullWidth, HullHeight, HullLength);
        }

        private void BuildRotors()
        {
            var disc = WorldMaterials.DarkMetal;
            Mesh blade = PrimitiveMeshFactory.BuildCylinderY(RotorRadius, RotorThickness, RotorSides);

            _rotors = new Transform[2];
            for (int i = 0; i < 2; i++)
            {
                var rotorGo = new GameObject("Rotor" + i);
                rotorGo.transform.SetParent(transform, false);
                // One rotor either side of the hull, slightly above it.
                rotorGo.transform.localPosition = new Vector3(i == 0 ? 1.305f : -1.305f, 0.12f, 0f);

                var filter = rotorGo.AddComponent<MeshFilter>();
                filter.sharedMesh = blade;
                var renderer = rotorGo.AddComponent<MeshRenderer>();
                if (disc != null) renderer.sharedMaterial = disc;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _rotors[i] = rotorGo.transform;
            }
        }

        private void BuildNavlight()
        {
            Material amber = GetOrBuildNavlightMaterial();

            // A sphere near the bow (local +Z).
            GameObject navGo = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            navGo.name = "Navlight";
            navGo.transform.SetParent(transform, false);
            navGo.transform.localPosition = new Vector3(0f, 0f, 1.25f);
            navGo.transform.localScale = Vector3.one * (NavlightRadius * 2f);
            var navCollider = navGo.GetComponent<Collider>();
            // The primitive sphere's collider is removed so only the hull box is hit.
            if (navCollider != null) Object.Destroy(navCollider);

            Renderer r = navGo.GetComponent<Renderer>();
            if (amber != null) r.sharedMaterial = amber;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _navlight = r;
        }

        /// <summary>URP Unlit material for the navlight, pushed HDR via _BaseColor.</summary>
        private static Material GetOrBuildNavlightMaterial()
        {
            if (_navlightMaterialBuilt) return _navlightMaterial;
            // Marked built before the lookup so a missing shader is reported once and later calls
            // return null without retrying.
            _navlightMaterialBuilt = true;

            Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null)
            {
                Debug.LogError("[Cinder] URP Unlit shader not found; PatrolFlyer navlight material unavailable.");
                return null;
            }

            var mat = new Material(shader)
            {
                name = "FlyerNavlight",
                hideFlags = HideFlags.HideAndDontSave
            };
            // Pushed for HDR/bloom headroom.
            mat.SetColor("_BaseColor", AmberNavlightColor);

            _navlightMaterial = mat;
            return _navlightMaterial;
        }

        private void Update()
        {
            // Rotor spin.
            if (_rotors != null)
                for (int i = 0; i < _rotors.Length; i++)
                    _rotors[i].Rotate(0f, RotorSpinDegPerSec * Time.deltaTime, 0f, Space.Self);

            // Amber navlight blink.
            if (_navlight != null)
            {
                // With a 1.1 s period and 0.18 on-fraction the light shows for about 0.2 s per
                // cycle.
                float phase = Time.time % NavlightBlinkPeriod;
                _navlight.enabled = phase < NavlightBlinkPeriod * NavlightBlinkOnFraction;
            }
        }
        #endregion

        #region Math helpers

        private static float Frac(float v) => v - Mathf.Floor(v);

        private static Vector3 YawToForward(float yawDeg)
        {
            float r = yawDeg * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(r), 0f, Mathf.Cos(r));
        }
        #endregion

        private enum State { Patrol, Investigate, Strafe }
    }
}
