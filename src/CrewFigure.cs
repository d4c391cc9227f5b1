using System.Collections.Generic;
using UnityEngine;

namespace Cinder
{
    /// <summary>A walking crew member built from primitives (or a library model), spawned around drill rigs as
    /// wanderers and on convoy vehicles as riders. Crew flee a nearby wyrm and evacuate when their home machine
    /// is consumed.</summary>
    public sealed class CrewFigure : MonoBehaviour, ISenseContact
    {
        // ---- Tuning ----
        const float TotalHeight = 1.7f;
        /// <summary>
        /// Head sphere diameter is 0.26, so the torso capsule fills the remaining 1.44 of the 1.7
        /// total height.
        /// </summary>
        const float HeadRadius = 0.13f;
        const float TorsoRadius = 0.22f;
        const float BandRadiusPad = 0.04f; // band = torso radius + 0.04
        const float BandHeight = 0.12f;
        const int BandSides = 10;
        const float CrewMassYield = 1f;
        const float CrewWaterYield = 25f;
        const float CrewRadius = 1.2f;
        const float FootprintRadius = 0.35f;
        const float WanderRadius = 4f;
        const float WanderSpeed = 1.1f;
        const float WanderRepickMin = 2f;
        const float WanderRepickMax = 5f;
        const float WanderArriveRadius = 0.3f;
        const float FleeTriggerRadius = 60f;    // wyrm approaches when within
        /// <summary>
        /// Release radius sits 6 beyond the trigger radius, so a figure hovering near 60 does not
        /// toggle between fleeing and wandering every frame.
        /// </summary>
        const float FleeReleaseRadius = 66f;    // hysteresis
        const float FleeSpeed = 6f;             // fleeing speed
        const float FleeJitterDegrees = 30f;
        const float FleeJitterPeriod = 0.4f;
        /// <summary>
        /// Also the length of the sine cycle that the random jitter phase is drawn from in Init.
        /// </summary>
        const float EvacuateFleeSeconds = 10f;  // evacuation flee before despawn
        const float WyrmSearchInterval = 1f;    // throttled location lookup

        // Shared materials (no per-crew-figure allocation).
        static Material _workSuitMat;
        static Material _hiVisMat;
        static bool _materialsBuilt;

        // Identity / anchor / task.
        ITerrain _terrain;
        Vector3 _anchor;
        Vector3 _wanderTarget;
        Vector3 _homeLocalAnchor;
        float _nextWanderPickAt;
        Edible _homeMachine;
        Edible _selfEdible;

        // Riding.
        bool _riding;
        Vector3 _rideLocalOffset;

        // Wyrm awareness.
        WyrmController _wyrm;
        float _nextWyrmSearchAt;
        bool _fleeingWyrm;
        float _jitterPhase;
        bool _senseRegistered;

        // Evacuation.
        bool _evacuating;
        float _evacuateDespawnAt;

        /// <summary>ITerrain for the figure's ground; used to snap feet onto the surface.</summary>
        public ITerrain PresentationTerrain => _terrain;

        /// <summary>True when this figure is riding a vehicle and rides along in place.</summary>
        public bool IsRiding => _riding;

        /// <summary>The machine this crew belongs to, or null.</summary>
        public Edible HomeMachine => _homeMachine;

        /// <summary>The per-figure Edible (tiny yield).</summary>
        public Edible SelfEdible => _selfEdible;

        /// <summary>True while the figure is actively fleeing (evacuating or wyrm-fleeing).</summary>
        public bool Panicking => _evacuating || _fleeingWyrm;

        public CrewSiteVoice Group { get; internal set; }
        public int Voice { get; internal set; }

        // ---- Spawn API ----

        /// <summary>Spawns <paramref name="count"/> crew wanderers under <paramref name="parent"/> in a ring around
        /// <paramref name="center"/>; without a given home the nearest Edible becomes their home machine.</summary>
        public static void SpawnCrew(Transform parent, ITerrain terrain, Vector3 center,
                                     int count, Edible home = null)
        {
            if (home == null) home = FindNearestEdible(center);

            // Figures are collected so the whole ring can be handed to one CrewSiteVoice together.
            var figures = new System.Collections.Generic.List<CrewFigure>(count);
            for (int i = 0; i < count; i++)
            {
                // Ring of offsets around center so they don't stack.
                float ang = (i / (float)Mathf.Max(1, count)) * Mathf.PI * 2f + (center.x * 0.13f + center.z * 0.07f);
                // The ring radius grows by 0.6 per figure (1.5, 2.1, 2.7, ...), so figures never
                // land on the same spot even when angles repeat for large counts.
                Vector3 offset = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * (1.5f + i * 0.6f);
                var fig = SpawnOne(parent, terrain, center + offset, home, false, Vector3.zero);
                figures.Add(fig);
            }
            CrewSiteVoice.Attach(parent, home, figures);
        }

        /// <summary>Spawns one rider child of <paramref name="parent"/>, carried by <paramref name="vehicle"/>.</summary>
        public static void SpawnRider(Transform parent, ITerrain terrain, Transform vehicle,
                                      Edible vehicleEdible, Vector3 localOffset)
        {
            // Without a vehicle there is no ride offset to resolve, so no rider is spawned and no
            // voice group is attached.
            if (vehicle == null) return;
            Vector3 worldStart = vehicle.TransformPoint(localOffset);
            var fig = SpawnOne(parent, terrain, worldStart, vehicleEdible, true, localOffset);
            CrewSiteVoice.Attach(parent, vehicleEdible, new[] { fig });
        }

        /// <summary>The real per-figure build+init seam.</summary>
        static CrewFigure SpawnOne(Transform parent, ITerrain terrain, Vector3 spawnXZ,
                                   Edible homeMachine, bool riding, Vector3 rideLocalOffset)
        {
            // Must run before BuildBody, which reads the shared static materials.
            EnsureMaterials();

            var go = new GameObject("CrewFigure");
            go.transform.SetParent(parent, false);
            // Prefer terrain sample for the initial Y; fall back to caller's Y.
            float surfaceY = terrain != null
                ? SurfaceAdhesion.SettledHeight(terrain, spawnXZ.x, spawnXZ.z, FootprintRadius)
                : spawnXZ.y;
            // The anchor passed to Init is this settled position, not the caller's raw spawn
            // point.
            go.transform.position = new Vector3(spawnXZ.x, surfaceY, spawnXZ.z);

            BuildBody(go.transform);

            // Per-figure Edible FIRST so its Awake() registers & sizes the collider.
            var selfEdible = go.AddComponent<Edible>();
            selfEdible.Init(CrewMassYield, CrewWaterYield, CrewRadius, requiresAirborne: false, plantFood: false);
            selfEdible.VictoryPrey = false;

            // CrewFigure.Init reads the Edible's VictoryPrey when registering the sense contact,
            // so the Edible must be set up first.
            var fig = go.AddComponent<CrewFigure>();
            fig.Init(terrain, go.transform.position, homeMachine, riding, rideLocalOffset, selfEdible);
            return fig;
        }

        /// <summary>Finds the nearest Edible to <paramref name="from"/> by reading world positions directly (no extra component).</summary>
        static Edible FindNearestEdible(Vector3 from)
        {
            var live = Edible.Live;
            Edible best = null;
            // With no live Edible this returns null, and the crew spawn without a home machine.
            float bestSq = float.MaxValue;
            for (int i = 0; i < live.Count; i++)
            {
                var e = live[i];
                if (e == null) continue;
                float sq = (e.transform.position - from).sqrMagnitude;
                if (sq < bestSq) { bestSq = sq; best = e; }
            }
            return best;
        }

        static void BuildBody(Transform root)
        {
            // This comes to 1.7 - 0.26 = 1.44, the top of the torso where the head sphere rests.
            const float shoulder = TotalHeight - HeadRadius * 2f; // y position of head center base

            // Try the library character model first; it brings its own body, so the procedural
            // head and hi-vis band below are only built when no model resolves.
            bool modelled = ModelLibrary.TryInstantiateCrew(root, TotalHeight, out GameObject model);

            // Torso (always built).
            var torsoGo = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            torsoGo.name = "Torso";
            torsoGo.transform.SetParent(root, false);
            torsoGo.transform.localPosition = new Vector3(0f, shoulder * 0.5f, 0f);
            // Capsule default mesh is radius 0.5 / height 2; scale to spec.
            torsoGo.transform.localScale = new Vector3(TorsoRadius * 2f, shoulder * 0.5f, TorsoRadius * 2f);
            // When a model displays, strip the primitive's MeshRenderer/MeshFilter so the torso
            // is not drawn on top of the model; otherwise give it the work suit material.
            if (modelled)
            {
                // Destroy is deferred and only allowed in play mode; edit-mode building needs
                // DestroyImmediate.
                if (Application.isPlaying) { Destroy(torsoGo.GetComponent<MeshRenderer>()); Destroy(torsoGo.GetComponent<MeshFilter>()); }
                else                       { Object.DestroyImmediate(torsoGo.GetComponent<MeshRenderer>()); Object.DestroyImmediate(torsoGo.GetComponent<MeshFilter>()); }
            }
            else
            {
                torsoGo.GetComponent<MeshRenderer>().sharedMaterial = _workSuitMat;
            }

            // Head and hi-vis band are part of the procedural fallback only.
            if (!modelled)
            {
                // Head
                var headGo = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                headGo.name = "Head";
                Object.Destroy(headGo.GetComponent<Collider>());
                headGo.transform.SetParent(root, false);
                headGo.transform.localPosition = new Vector3(0f, shoulder + HeadRadius, 0f);
                headGo.transform.localScale = Vector3.one * (HeadRadius * 2f);
                headGo.GetComponent<MeshRenderer>().sharedMaterial = _workSuitMat;

                // Hi-vis band just outside the torso.
                float bandRadius = TorsoRadius + BandRadiusPad;
                var bandMesh = PrimitiveMeshFactory.BuildCylinderY(bandRadius, BandHeight, BandSides);
                var bandGo = new GameObject("HiVisBand");
                bandGo.transform.SetParent(root, false);
                // Height 0.62 of the shoulder line puts the band at about 0.89, on the upper
                // torso.
                bandGo.transform.localPosition = new Vector3(0f, shoulder * 0.62f, 0f);
                var bandMf = bandGo.AddComponent<MeshFilter>();
                bandMf.sharedMesh = bandMesh;
                var bandMr = bandGo.AddComponent<MeshRenderer>();
                bandMr.sharedMaterial = _hiVisMat;
            }
        }

        static void EnsureMaterials()
        {
            if (_materialsBuilt) return;
            // Set before the shader lookup, so a missing shader logs once and later calls leave
            // both materials null instead of retrying.
            _materialsBuilt = true;

            var shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null)
            {
                Debug.LogError("[Cinder] URP Lit shader not found; crew figure materials unavailable.");
                return;
            }

            // Work suit: dark grey-black.
            _workSuitMat = new Material(shader) { name = "CrewWorkSuit", hideFlags = HideFlags.HideAndDontSave };
            _workSuitMat.SetColor("_BaseColor", new Color(0.10f, 0.10f, 0.11f));
            _workSuitMat.SetFloat("_Smoothness", 0.25f);

            // Hi-vis band: bright HDR orange so bloom picks it up.
            _hiVisMat = new Material(shader) { name = "CrewHiVis", hideFlags = HideFlags.HideAndDontSave };
            // Red above 1 is an HDR value, so the band glows under bloom.
            _hiVisMat.SetColor("_BaseColor", new Color(1.4f, 0.55f, 0.05f));
            _hiVisMat.SetFloat("_Smoothness", 0.3f);
        }

        // ---- Init (called from SpawnOne) ----

        void Init(ITerrain terrain, Vector3 anchor, Edible homeMachine,
                  bool riding, Vector3 rideLocalOffset, Edible selfEdible)
        {
            _terrain = terrain;
            _anchor = anchor;
            _wanderTarget = anchor;
            _homeMachine = homeMachine;
            if (homeMachine != null)
                _homeLocalAnchor = homeMachine.transform.InverseTransformPoint(anchor);
            _riding = riding;
            _rideLocalOffset = rideLocalOffset;
            _selfEdible = selfEdible;
            // A random phase keeps fleeing figures from weaving in step with each other.
            _jitterPhase = UnityEngine.Random.value * EvacuateFleeSeconds;
            // OnEnable runs inside AddComponent before Init has set _selfEdible, so registration
            // is retried here.
            RegisterSenseContact();
        }

        void OnEnable() { RegisterSenseContact(); }
        void OnDisable() { UnregisterSenseContact(); }
        void OnDestroy() { UnregisterSenseContact(); }

        void RegisterSenseContact()
        {
            // Only live victory-prey figures become sense contacts; the flag prevents registering
            // the same transform twice.
            if (_senseRegistered || !isActiveAndEnabled
                || _selfEdible == null || !_selfEdible.VictoryPrey || _selfEdible.Consumed) return;
            WorldRegistry.Register(transform, 1.6f, 0f, 0.5f, Color.white);
            _senseRegistered = true;
        }

        public void UnregisterSenseContact()
        {
            if (!_senseRegistered) return;
            WorldRegistry.Unregister(transform);
            _senseRegistered = false;
        }

        void CacheWyrm()
        {
            if (_wyrm != null) return;
            if (Time.time < _nextWyrmSearchAt) return;
            _nextWyrmSearchAt = Time.time + WyrmSearchInterval;
            // Searched at most once per second until found, then cached.
            _wyrm = FindAnyObjectByType<WyrmController>();
        }

        void Update()
        {
            // Consumed → stop ticking.
            if (_selfEdible != null && _selfEdible.Consumed) return;

            CacheWyrm();

            // Riding: follow the vehicle each frame; stop all locomotion.
            if (_riding)
            {
                if (_homeMachine != null && !_homeMachine.Consumed)
                {
                    // A rider takes the vehicle's pose every frame and skips ground snapping and
                    // all flee logic.
                    transform.position = _homeMachine.transform.TransformPoint(_rideLocalOffset);
                    transform.rotation = _homeMachine.transform.rotation;
                    return;
                }
                // Vehicle gone → drop off and start wandering from the current spot.
                _riding = false;
                // A rider's home is the vehicle itself, so once dropped off it still goes on to
                // evacuate from it below.
                _anchor = transform.position;
            }

            // Home machine consumed → start evacuating.
            if (!_evacuating && _homeMachine != null && _homeMachine.Consumed)
            {
                _evacuating = true;
                // The evacuation timer starts only once, because the _evacuating check stops it
                // being reset.
                _evacuateDespawnAt = Time.time + EvacuateFleeSeconds;
            }
            if (_evacuating && Time.time >= _evacuateDespawnAt)
            {
                // Victory-prey figures are kept alive after evacuation so they can still be found
                // and eaten.
                if (_selfEdible != null && _selfEdible.VictoryPrey)
                {
                    // Victory-prey survivors stay but return to ordinary
                    // wander/flee behaviour instead of despawning.
                    _evacuating = false;
                    _homeMachine = null;
                    // Clearing the home stops re-evacuation and FollowHomeAnchor, and the new
                    // anchor starts wandering from where the figure stopped.
                    _anchor = transform.position;
                    _wanderTarget = _anchor;
                    _nextWanderPickAt = Time.time;
                }
                else
                {
                    gameObject.SetActive(false);
                    return;
                }
            }

            // Wyrm awareness — uses the cached WyrmController reference (already throttled lookup).
            Vector3 pos = transform.position;
            Vector3 wyrmHead = Vector3.zero;
            if (_wyrm != null)
            {
                wyrmHead = _wyrm.HeadPosition;
                // Distance is measured on the XZ plane only, so the wyrm's head height does not
                // matter.
                float d = Vector3.Distance(new Vector3(pos.x, 0f, pos.z), new Vector3(wyrmHead.x, 0f, wyrmHead.z));
                // Already fleeing figures stop only beyond 66; calm ones start below 60.
                _fleeingWyrm = _fleeingWyrm ? d < FleeReleaseRadius : d < FleeTriggerRadius;
            }
            else
            {
                _fleeingWyrm = false;
            }

            // Evacuation and wyrm-fleeing share the same flee locomotion: evacuation
            // streams away from the abandoned machine, wyrm-flee streams away from the
            // wyrm's head.
            if (_evacuating || _fleeingWyrm)
            {
                Vector3 threat = _fleeingWyrm
                    ? wyrmHead
                    : (_homeMachine != null ? _homeMachine.transform.position : pos);
                FleeStep(pos, threat, Time.deltaTime);
            }
            else
            {
                WanderStep(pos, Time.deltaTime);
            }
        }

        void FleeStep(Vector3 pos, Vector3 awayFrom, float dt)
        {
            Vector3 fleeDir = pos - awayFrom;
            fleeDir.y = 0f;
            // When standing almost on the threat there is no usable direction, so a random one is
            // taken to avoid normalizing a zero vector.
            if (fleeDir.sqrMagnitude < 0.01f)
                fleeDir = new Vector3(UnityEngine.Random.value - 0.5f, 0f, UnityEngine.Random.value - 0.5f);
            fleeDir.Normalize();

            _jitterPhase += dt / FleeJitterPeriod;
            // The path swings ±30 degrees over one 0.4 s period.
            float jitter = Mathf.Sin(_jitterPhase * Mathf.PI * 2f) * FleeJitterDegrees;
            fleeDir = Quaternion.Euler(0f, jitter, 0f) * fleeDir;

            Vector3 newXZ = new Vector3(pos.x + fleeDir.x * FleeSpeed * dt, 0f, pos.z + fleeDir.z * FleeSpeed * dt);
            SnapAndOrient(newXZ, fleeDir);
        }

        /// If this worker's home machine has moved, re-anchor the wander and its target on the same local
        /// offset in world space — keeps workers clustered at their (mobile) workplace.
        void FollowHomeAnchor()
        {
            if (_riding || _evacuating || _homeMachine == null || _homeMachine.Consumed) return;
            Vector3 newAnchor = _homeMachine.transform.TransformPoint(_homeLocalAnchor);
            // Shift the wander target with the anchor so workers don't drift toward a stale target.
            _wanderTarget += newAnchor - _anchor;
            _anchor = newAnchor;
        }

        void WanderStep(Vector3 pos, float dt)
        {
            FollowHomeAnchor();
            Vector2 pos2 = new Vector2(pos.x, pos.z);
            Vector2 target2 = new Vector2(_wanderTarget.x, _wanderTarget.z);

            // A new target is picked on timeout as well as on arrival, so a figure that cannot
            // reach its target still gets a new one.
            if (Time.time >= _nextWanderPickAt || (pos2 - target2).sqrMagnitude < WanderArriveRadius * WanderArriveRadius)
            {
                _nextWanderPickAt = Time.time + UnityEngine.Random.Range(WanderRepickMin, WanderRepickMax);
                Vector2 offset = UnityEngine.Random.insideUnitCircle * WanderRadius;
                _wanderTarget = _anchor + new Vector3(offset.x, 0f, offset.y);
            }

            Vector3 start = new Vector3(pos.x, 0f, pos.z);
            Vector3 dest = new Vector3(_wanderTarget.x, 0f, _wanderTarget.z);
            Vector3 newXZ = Vector3.MoveTowards(start, dest, WanderSpeed * dt);
            Vector3 delta = newXZ - start;
            Vector3 facing = delta.sqrMagnitude > 1e-6f ? delta.normalized : transform.forward;
            SnapAndOrient(newXZ, facing);
        }

        bool TryGroundStep(Vector3 start, Vector3 destination, out Vector3 settled)
        {
            // Callers must ensure _terrain is non-null; SnapAndOrient checks this before calling.
            Bounds bounds = _terrain.WorldBounds;
            destination.x = Mathf.Clamp(destination.x, bounds.min.x + FootprintRadius, bounds.max.x - FootprintRadius);
            destination.z = Mathf.Clamp(destination.z, bounds.min.z + FootprintRadius, bounds.max.z - FootprintRadius);
            float distance = Vector2.Distance(new Vector2(start.x, start.z), new Vector2(destination.x, destination.z));
            // Samples are taken about every 0.5 along the step, with at least one even for a
            // zero-length step.
            int samples = Mathf.Max(1, Mathf.CeilToInt(distance / 0.5f));
            float y = SurfaceAdhesion.SettledHeight(_terrain, start.x, start.z, FootprintRadius);
            settled = new Vector3(start.x, y, start.z);
            // The allowed rise per sample is the segment length times tan of the slope. For
            // example, 0.5 × tan 45° gives about 0.5; the small epsilon lets flat zero-length
            // steps pass.
            float allowed = distance / samples * Mathf.Tan(Mathf.Clamp(maxWalkSlopeDegrees, 0f, 60f) * Mathf.Deg2Rad) + 0.001f;
            for (int i = 1; i <= samples; i++)
            {
                Vector3 point = Vector3.Lerp(start, destination, i / (float)samples);
                float sampled = SurfaceAdhesion.SettledHeight(_terrain, point.x, point.z, FootprintRadius);
                // Any single segment that is too steep rejects the whole step and leaves settled
                // at the start.
                if (Mathf.Abs(sampled - y) > allowed) return false;
                y = sampled;
            }
            settled = new Vector3(destination.x, y, destination.z);
            return true;
        }

        void SnapAndOrient(Vector3 xz, Vector3 facing)
        {
            Vector3 current = transform.position;
            if (_terrain != null)
            {
                Vector3 settled;
                // If the direct step is too steep, four detour angles are tried in order; if all
                // fail, settled stays at the start height and the figure holds its place this
                // frame.
                if (!TryGroundStep(current, xz, out settled))
                {
                    Vector3 direct = xz - current;
                    direct.y = 0f;
                    foreach (float angle in GroundDetourAngles)
                    {
                        Vector3 d = Quaternion.Euler(0f, angle, 0f) * direct;
                        Vector3 candidate;
                        if (TryGroundStep(current, current + d, out candidate))
                        {
                            settled = candidate;
                            facing = d.normalized;
                            break;
                        }
                    }
                }
                transform.position = settled;
            }
            else
                transform.position = xz;
            if (facing.sqrMagnitude > 1e-6f)
                transform.rotation = Quaternion.LookRotation(facing, Vector3.up);
        }
        static readonly float[] GroundDetourAngles = { 45f, -45f, 90f, -90f };
        [SerializeField, Range(0f, 60f)] float maxWalkSlopeDegrees = 45f;
    }
}
