/*
 * A hovering machine is spawned under a parent, placed at an altitude taken from the rig position
 * and scaled by the current generation's machine scale, then given a body, two downward thrusters,
 * a world registration and an Edible. Each frame while its Edible is not consumed, Update moves it
 * along a figure-eight around the hover centre and turns it to face its direction of travel. Once
 * consumed, Update switches to a death fall that spins and drops the machine until it meets the
 * sampled ash surface. At that point the body is handed to SmashDebris, an ember flare is spawned
 * and the object is destroyed, and OnDestroy removes the registration. Every lifter and the nested
 * watcher share one static terrain lookup.
 */
namespace Cinder
{
    using UnityEngine;

    /// <summary>Derelict hovering lifter that drifts above the ash. Once consumed it drops out of hover,
    /// tumbles down and smashes into debris on the ground.</summary>
    public sealed class Lifter : MonoBehaviour, ISenseContact
    {
        /// <summary>
        /// Box dimensions used both for the fallback mesh and for the collider, in local units
        /// before machine scale is applied.
        /// </summary>
        const float BodyLength = 5f;
        const float BodyHeight = 2f;
        const float BodyWidth = 3.5f;
        /// <summary>
        /// Hover altitude range in metres above the anchor, multiplied by the machine scale in
        /// Build.
        /// </summary>
        const float HoverHeightMin = 25f;
        const float HoverHeightMax = 40f;
        /// <summary>
        /// The X swing is ±10; the Z swing is ±3, because the code halves DriftRadiusZ, and runs at
        /// twice the frequency, so one figure-eight takes 26 seconds.
        /// </summary>
        const float DriftRadiusX = 10f;
        const float DriftRadiusZ = 6f;
        const float DriftPeriod = 26f;
        const float ThrusterSize = 0.9f;
        static readonly Color RegisterTint = Color.white;
        const float RegisterPeriod = 0.4f;
        const float RegisterJitter = 0f;
        const float RegisterLoudness = 0.7f;
        const float MassYield = 20f;
        const float WaterYield = 80f;
        const float Radius = 5f;
        /// <summary>Initial spin when knocked off hover (deg/sec); ramps up before impact.</summary>
        const float TumbleSpinInitialDegPerSec = 20f;
        /// <summary>
        /// Spin grows linearly: after 1 second of falling it is 20 + 260 = 280 deg/sec.
        /// </summary>
        const float TumbleSpinAccelDegPerSec2 = 260f;
        /// <summary>
        /// With no start velocity, a fall from 28.75 m reaches the ground in about
        /// sqrt(2·28.75/9.81) ≈ 2.4 seconds.
        /// </summary>
        const float FallGravity = 9.81f;
        static readonly Color EmberFlareColor = new Color(1.00f, 0.45f, 0.12f);
        const float EmberFlareIntensity = 6f;
        const float EmberFlareRange = 12f;
        const float EmberFlareLifetime = 0.35f;

        Vector3 _hoverCenter;
        float _phaseSeed;
        bool _hasModel;
        Edible _edible;
        Transform _bodyTransform;
        Transform[] _thrusterTransforms;
        bool _dying;
        bool _deathHandled;
        float _fallVelocityY;
        float _tumbleSpinDegPerSec;
        Vector3 _tumbleAxis;
        /// <summary>
        /// Shared by every lifter and by LifterImpactWatch, so only the first lookup searches the
        /// scene.
        /// </summary>
        static AshTerrainGenerator _terrainCached;

        public static Lifter Spawn(Transform parent, Transform rig)
        {
            var go = new GameObject("Lifter");
            go.transform.SetParent(parent, worldPositionStays: false);
            var lifter = go.AddComponent<Lifter>();
            lifter.Build(rig);
            return lifter;
        }

        void Build(Transform rig)
        {
            // A null rig anchors the lifter at the world origin.
            var anchor = rig != null ? rig.position : Vector3.zero;
            // Stable per-lifter hover altitude derived once at spawn within the min/max range.
            var heightT = Frac(anchor.x * 0.037f + anchor.z * 0.019f + 0.5f);
            float machineScale = CinderConfig.MachineScale(RunPersistence.Data.generation);
            float hoverAltitude = Mathf.Lerp(HoverHeightMin, HoverHeightMax, heightT) * machineScale;
            _hoverCenter = anchor + new Vector3(0f, hoverAltitude, 0f);
            // Offsets this lifter's drift phase and later sets its tumble axis in BeginDeathFall.
            _phaseSeed = anchor.x * 0.021f + anchor.z * 0.013f;
            transform.position = _hoverCenter;
            transform.localScale = Vector3.one * machineScale;

            BuildBody();
            BuildThrusters();
            // Paired with the Unregister call reached from OnDestroy.
            WorldRegistry.Register(transform, RegisterPeriod, RegisterJitter, RegisterLoudness, RegisterTint);
            _edible = gameObject.AddComponent<Edible>();
            _edible.Init(MassYield, WaterYield, Radius, requiresAirborne: true, plantFood: false);
        }

        public void UnregisterSenseContact()
        {
            WorldRegistry.Unregister(transform);
        }

        static float Frac(float v) => v - Mathf.Floor(v);

        void BuildBody()
        {
            var bodyObj = new GameObject("Body");
            bodyObj.transform.SetParent(transform, worldPositionStays: false);
            // The collider added below is the same whether the model or the fallback box is used.
            _hasModel = ModelLibrary.TryInstantiate("lifter", bodyObj.transform, 2f, out _);

            if (!_hasModel)
            {
                var mesh = PrimitiveMeshFactory.BuildBox(Vector3.zero, new Vector3(BodyLength, BodyHeight, BodyWidth));
                bodyObj.AddComponent<MeshFilter>().sharedMesh = mesh;

                var mr = bodyObj.AddComponent<MeshRenderer>();
                var dark = WorldMaterials.DarkMetal;
                var paint = WorldMaterials.CompanyPaint;
                if (dark != null) mr.sharedMaterial = dark;
                else if (paint != null) mr.sharedMaterial = paint;
            }

            // _bodyTransform keeps this child so that HandleGroundImpact can find the collider and
            // watcher again.
            var col = bodyObj.AddComponent<BoxCollider>();
            col.center = Vector3.zero;
            col.size = new Vector3(BodyLength, BodyHeight, BodyWidth);

            // Cache for the death fall.
            _bodyTransform = bodyObj.transform;
            bodyObj.AddComponent<LifterImpactWatch>();
        }

        void BuildThrusters()
        {
            var emissiveMat = WorldMaterials.FloodlightEmissive;
            // Without the emissive material no thrusters are built, and _thrusterTransforms stays
            // null; BeginDeathFall checks for that.
            if (emissiveMat == null) return;

            var thrusterMesh = PrimitiveMeshFactory.BuildQuadXY(new Vector2(ThrusterSize, ThrusterSize));
            _thrusterTransforms = new Transform[2];

            for (int i = 0; i < 2; i++)
            {
                var go = new GameObject("Thruster" + i);
                go.transform.SetParent(transform, worldPositionStays: false);
                float zSide = i == 0 ? 1f : -1f;
                // The thrusters sit 0.02 below the hull underside (y = −1.02), at z = ±3.5·0.28 =
                // ±0.98.
                go.transform.localPosition = new Vector3(0f, -BodyHeight * 0.5f - 0.02f, zSide * BodyWidth * 0.28f);
                // Tilts the XY quad 90° about X so that it lies flat under the hull.
                go.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                go.AddComponent<MeshFilter>().sharedMesh = thrusterMesh;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = emissiveMat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _thrusterTransforms[i] = go.transform;
            }
        }

        void Update()
        {
            // Once consumed, the lifter drops out of hover and tumbles to the ground.
            if (_edible != null && _edible.Consumed)
            {
                UpdateDeathFall(Time.deltaTime);
                return;
            }

            // Angular speed is 2π/26 rad/sec, so the drift repeats every DriftPeriod seconds.
            float phase = Time.time * (Mathf.PI * 2f / DriftPeriod) + _phaseSeed;
            float offsetX = Mathf.Sin(phase) * DriftRadiusX;
            float offsetZ = Mathf.Sin(phase * 2f) * DriftRadiusZ * 0.5f;

            transform.position = _hoverCenter + new Vector3(offsetX, 0f, offsetZ);

            // Yaw tracks travel direction so the lifter visibly aims where it's heading.
            Vector3 velocity = new Vector3(Mathf.Cos(phase) * DriftRadiusX, 0f, Mathf.Cos(phase * 2f) * DriftRadiusZ);
            if (velocity.sqrMagnitude > 1e-6f)
                transform.rotation = Quaternion.LookRotation(velocity.normalized, Vector3.up);
        }

        void UpdateDeathFall(float dt)
        {
            // After impact this stops any further fall steps before Destroy takes effect at the
            // end of the frame.
            if (_deathHandled) return;

            // The first consumed frame sets up the fall exactly once.
            if (!_dying)
                BeginDeathFall();

            _tumbleSpinDegPerSec += TumbleSpinAccelDegPerSec2 * dt;
            transform.Rotate(_tumbleAxis, _tumbleSpinDegPerSec * dt, Space.World);

            // Velocity is updated before position, so the first frame already moves down by g·dt².
            _fallVelocityY -= FallGravity * dt;
            transform.position += new Vector3(0f, _fallVelocityY * dt, 0f);

            var terrain = GetTerrain();
            // With no terrain in the scene, the ground is taken to be y = 0.
            float groundY = terrain != null ? terrain.SampleAshSurface(transform.position.x, transform.position.z) : 0f;
            if (transform.position.y <= groundY)
                HandleGroundImpact(groundY, terrain);
        }

        void BeginDeathFall()
        {
            _dying = true;
            // Disabling the Edible happens before the fall, together with hiding the thrusters.
            if (_edible != null)
                _edible.enabled = false;

            if (_thrusterTransforms != null)
            {
                for (int i = 0; i < _thrusterTransforms.Length; i++)
                {
                    if (_thrusterTransforms[i] != null)
                        _thrusterTransforms[i].gameObject.SetActive(false);
                }
            }

            // Per-unit tumble axis derived from the phase seed.
            float axisX = Frac(_phaseSeed * 3.1f) * 2f - 1f;
            float axisZ = Frac(_phaseSeed * 7.7f + 0.5f) * 2f - 1f;
            // The fixed 0.15 Y component keeps the vector non-zero, so normalizing is always
            // defined even when both X and Z are 0.
            _tumbleAxis = new Vector3(axisX, 0.15f, axisZ).normalized;

            _tumbleSpinDegPerSec = TumbleSpinInitialDegPerSec;
            _fallVelocityY = 0f;
        }

        void HandleGroundImpact(float groundY, ITerrain terrain)
        {
            _deathHandled = true;
            var pos = transform.position;
            // Snapping to the ground removes any overshoot left by the last frame step.
            pos.y = groundY;
            transform.position = pos;

            // Break the hull body into debris.
            if (_bodyTransform != null)
            {
                var watch = _bodyTransform.GetComponent<LifterImpactWatch>();
                // The watcher is disabled and the collider re-enabled before the body is passed to
                // SmashDebris.
                if (watch != null) watch.enabled = false;
                var bodyCol = _bodyTransform.GetComponent<BoxCollider>();
                if (bodyCol != null) bodyCol.enabled = true;
                SmashDebris.Explode(_bodyTransform, Radius, terrain);
            }

            WorldMaterials.SpawnEmberFlare(pos, EmberFlareColor, EmberFlareIntensity, EmberFlareRange, EmberFlareLifetime);
            // Destroying the object triggers OnDestroy, which removes the WorldRegistry entry.
            Destroy(gameObject);
        }

        static ITerrain GetTerrain()
        {
            // Unity's null check also treats a destroyed generator as null, so the lookup runs
            // again in that case.
            if (_terrainCached == null)
            {
                _terrainCached = FindAnyObjectByType<AshTerrainGenerator>();
            }
            return _terrainCached;
        }

        void OnDestroy()
        {
            UnregisterSenseContact();
        }

        /// <summary>Spins up the body's tumble while it falls and flares an ember once it reaches
        /// the ash surface.</summary>
        sealed class LifterImpactWatch : MonoBehaviour
        {
            /// <summary>
            /// At a 0.02 s fixed step this adds about 0.077 rad/sec per step, up to a cap of about
            /// 12.6 rad/sec.
            /// </summary>
            const float SpinAccelRadPerSec2 = 220f * Mathf.Deg2Rad;
            const float MaxSpinRadPerSec = 720f * Mathf.Deg2Rad;
            const float GroundEpsilon = 0.15f;

            Rigidbody _rb;
            bool _landed;

            void FixedUpdate()
            {
                // Only one flare is spawned per watcher, because _landed is never cleared.
                if (_landed) return;
                if (_rb == null)
                {
                    // Until the body has a Rigidbody, each physics step only looks for one and
                    // then returns.
                    _rb = GetComponent<Rigidbody>();
                    if (_rb == null) return;
                }

                Vector3 spin = _rb.angularVelocity;
                float speed = spin.magnitude;
                // Only an existing spin is sped up, along its current axis; a body at rest is left
                // alone.
                if (speed > 0.001f && speed < MaxSpinRadPerSec)
                {
                    float newSpeed = speed + SpinAccelRadPerSec2 * Time.fixedDeltaTime;
                    _rb.angularVelocity = spin.normalized * Mathf.Min(newSpeed, MaxSpinRadPerSec);
                }

                var terrain = GetTerrain();
                if (terrain == null) return;
                Vector3 pos = _rb.position;
                float groundY = terrain.SampleAshSurface(pos.x, pos.z);
                // A 0.15 margin counts a body resting just above the surface as landed.
                if (pos.y <= groundY + GroundEpsilon)
                {
                    _landed = true;
                    WorldMaterials.SpawnEmberFlare(pos, EmberFlareColor, EmberFlareIntensity, EmberFlareRange, EmberFlareLifetime);
                }
            }
        }
    }
}
