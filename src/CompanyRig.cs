/*
 * Spawns, builds and runs company machines: small crawlers and large rigs standing on ash terrain.
 * Spawn walks a spiral of candidate sites until one is free of other live machines and the
 * footprint can be posed there, clearing ground if needed. It then builds the visuals, settles the
 * object on the surface and adds it to the static live list. Each frame Update times TickMachine,
 * which animates the housing and boom and runs the mantle drive. For small machines it also drives
 * roaming or fleeing from the Wyrm's head, the engine voice, and timed glass-bed extraction with a
 * floodlight pulse; movement sleeps while the Wyrm is far away.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Cinder.Flow;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cinder
{
    public sealed class CompanyRig : MonoBehaviour, ISenseContact
    {
        const float BaseLength = 14f, BaseHeight = 6f, BaseWidth = 8f, TreadRadius = 1.4f;
        const int TreadSides = 12;
        const float HousingLength = 6f, HousingHeight = 3.5f, HousingWidth = 5f, HousingRestY = 4.75f;
        const float HousingBobAmplitude = 0.08f, HousingBobPeriod = 4.2f;
        const float BoomLength = 9f, BoomThickness = 0.8f, BoomRestPitchDeg = -20f, BoomSweepDegrees = 18f, BoomSweepPeriod = 11f;
        const float FloodlightWidth = 1.4f, FloodlightHeight = 0.9f;
        const int FloodlightCount = 3;
        /// <summary>
        /// RegisterPeriod and its loudness feed WorldRegistry.Register in Build; small machines use
        /// the slower, quieter pair below.
        /// </summary>
        const float RegisterPeriod = 1.1f, RegisterJitter = 0f, RegisterLoudness = 1f;
        const float SmallScale = 0.5f, SmallRegisterPeriod = 1.6f, SmallRegisterLoudness = 0.5f;
        /// <summary>
        /// Yields and radius passed to Edible.Init for large rigs; RigRadius is half the
        /// placeholder hull length, so 7.
        /// </summary>
        const float RigMassYield = 25f, RigWaterYield = 120f, RigRadius = BaseLength * 0.5f;
        const float SmallMassYield = 6f, SmallWaterYield = 15f, SmallRadius = TreadRadius * 2.5f;
        const float RigSinkMargin = 0.5f;
        const float SmallSinkMargin = 0.3f;
        /// <summary>
        /// Non-carapace crawlers roam 6 to RoamRadius metres from home; carapace crawlers use a
        /// fixed 3 to 7 metre ring instead.
        /// </summary>
        const float RoamRadius = 28f, RoamSpeed = 1.6f, RoamArriveRadius = 2.5f;
        /// <summary>
        /// Flee uses hysteresis: it starts when the Wyrm head comes within 55 m horizontally and
        /// ends only once it is 65 m or more away, so a Wyrm hovering near 60 m does not toggle the
        /// state every frame.
        /// </summary>
        const float FleeSpeed = 6.5f, FleeTriggerRadius = 55f, FleeReleaseRadius = 65f, FleeJitter = 0.35f;
        const float RoamTurnSlerp = 1.8f, FleeTurnSlerp = 4.5f;
        const float WyrmSearchInterval = 1f;
        const float ApproxVisualHeight = 9.5f;   // target world-Y before machine scaling
        /// <summary>
        /// A crawler extracts from a bed within 40 m, once every 6 seconds, removing 0.006 bloom
        /// per extraction.
        /// </summary>
        const float QuarryRange = 40f, QuarryTickSeconds = 6f;
        const float QuarryBloomPerTick = 0.006f;
        const float QuarryPulseDuration = 1.5f;

        MachineType _type = MachineType.Crawler;
        float _sourceScaleMultiplier = 1f;

        Transform _housing;
        Transform _boomPivot;
        /// <summary>
        /// Product of the generation scale and the type size; multiplies every distance derived
        /// from the placeholder dimensions.
        /// </summary>
        float _machineScale = 1f;
        /// <summary>
        /// Per-machine phase from world position, added to Time.time so machines at different spots
        /// do not bob, sweep or jitter in step.
        /// </summary>
        float _phaseSeed;
        /// <summary>
        /// Last movement-active result, fed back into MovementActive so it can widen the radius
        /// while active.
        /// </summary>
        bool _nearMovement = true;
        /// <summary>
        /// Movement resumes when the Wyrm head comes within the resume distance and, once active,
        /// stops only beyond the larger sleep distance.
        /// </summary>
        [SerializeField, Min(40f)] float movementResumeDistance = 160f, movementSleepDistance = 200f;
        bool _small;
        bool _hasModel;
        CarapacePresentation _carapace;
        LandmarkVoice _workBed;
        MantlePresentation _mantle;
        MantleDrive _mantleDrive;
        bool _crawlerMoving;
        /// <summary>
        /// _workUntil holds a carapace crawler in place until that time; _blockedRetryAt delays the
        /// next drive attempt after a failed seat or sweep.
        /// </summary>
        float _workUntil, _blockedRetryAt;
        /// <summary>
        /// Last position and yaw where the carapace footprint sweep succeeded; dense sweeps start
        /// from here rather than from the current pose.
        /// </summary>
        bool _checkpointValid;
        Vector3 _checkpointPosition;
        float _checkpointYaw;
        /// <summary>
        /// Shared by every instance: at most this many dense sweeps run per frame across all
        /// crawlers, and the counter resets when the frame number changes.
        /// </summary>
        const int DensePosesPerFrame = 1;
        static int _densePoseFrame = -1;
        static int _densePosesThisFrame;
        static readonly Color RegisterTint = Color.white;
        /// <summary>
        /// Components above 1 make the pulse brighter than the base floodlight color at full
        /// strength.
        /// </summary>
        static readonly Color QuarryPulseColor = new Color(3.4f, 1.1f, 0.25f);

        Edible _edible;
        /// <summary>Terrain the machine stands on.</summary>
        ITerrain _terrain;
        Vector3 _homeXZ;
        /// <summary>
        /// Two-stop route; _supplyStop indexes the stop currently being walked to.
        /// </summary>
        Vector3[] _supplyRoute;
        int _supplyStop;
        /// <summary>Roam destination currently being walked to.</summary>
        Vector3 _waypoint;
        bool _hasWaypoint;
        /// <summary>
        /// Advances once per waypoint attempt, so each attempt reads a fresh pair of hash values
        /// for the same home seed.
        /// </summary>
        int _waypointIndex;
        WyrmController _wyrm;
        /// <summary>
        /// Earliest time of the next Wyrm lookup; both ShouldSimulateMovement and
        /// UpdateCrawlerDrive share it, so the lookup runs at most once per second.
        /// </summary>
        float _nextWyrmSearchAt;
        bool _fleeing;

        /// <summary>Floodlight meshes owned by this crawler. Material remains shared; only mutable state is per renderer.</summary>
        List<MeshRenderer> _floodlightRenderers;
        /// <summary>
        /// Created only for small machines in Build; ApplyQuarryPulse does nothing while it is
        /// null.
        /// </summary>
        MaterialPropertyBlock _floodlightBlock;
        /// <summary>
        /// Color read from the shared material, used as the lerp start so the pulse fades back to
        /// it.
        /// </summary>
        Color _floodlightBaseColor;

        GlassBed _quarryBed;
        bool _quarryPhaseInit;
        float _nextQuarryTickTime;
        /// <summary>
        /// Seconds left in the current floodlight pulse, counting down from QuarryPulseDuration to
        /// zero.
        /// </summary>
        float _quarryPulseRemaining;

        const string CampVoiceBank = "ambient/settlement";
        const float CampVoiceMinDistance = 20f, CampVoiceMaxDistance = 260f, CampVoiceVolume = 0.30f;
        const float ToolBedMinDistance = 6f, ToolBedMaxDistance = 90f, ToolBedVolume = 0.45f;
        const float ToolCrewOffset = 18f;
        MachineVoice _voice;
        Vector3 _voiceLastPos;
        float _voiceLastYaw;
        /// <summary>
        /// Turn state for the voice, switched on above 25 deg/s and off below 10 deg/s so the turn
        /// cue fires once per turn.
        /// </summary>
        bool _voiceTurning;
        const float VoiceTurnOnsetDegPerSec = 25f, VoiceTurnReleaseDegPerSec = 10f;

        /// <summary>
        /// Distance on the XZ plane only; height differences from terrain do not count.
        /// </summary>
        static float HorizontalDistance(Vector3 a, Vector3 b) { return Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z)); }

        /// <summary>Set this crawler's supply route. It then ping-pongs along [a, b],
        /// overriding the roam loop. <paramref name="reverse"/> flips which end it heads for first,
        /// so a pair of crawlers shuttle opposite directions instead of converging.</summary>
        public void SetSupplyRoute(Vector3 a, Vector3 b, bool reverse)
        {
            // Stops alternate on arrival only in the carapace branch of UpdateCrawlerDrive.
            _supplyRoute = new[] { a, b };
            // With reverse false the first target is b (index 1); with reverse true it is a (index
            // 0).
            _supplyStop = reverse ? 0 : 1;
            _waypoint = _supplyRoute[_supplyStop];
            _hasWaypoint = true;
        }

        /// <summary>
        /// Every spawned machine is added at the end of Spawn and removed in OnDestroy;
        /// CrawlerSiteOccupied reads it to keep new sites apart.
        /// </summary>
        public static IReadOnlyList<CompanyRig> Live => _live;

        public bool IsSmall => _small;

        public MachineType Type => _type;

        public Edible Edible => _edible;

        static readonly List<CompanyRig> _live = new List<CompanyRig>(32);

        /// <summary>Spawn a company machine at <paramref name="xz"/> (snapped to ash surface). The site
        /// search keeps <paramref name="spacing"/> metres of extra ground between it and any other machine.</summary>
        public static CompanyRig Spawn(Transform parent, ITerrain terrain, Vector3 xz, MachineType type, float headingDegrees = 0f, float spacing = 0f)
        {
            // A null type fails before anything is created; a non-positive, NaN or infinite size
            // fails next.
            if (type == null) throw new ArgumentNullException(nameof(type));
            float sourceScale = type.Size;
            if (sourceScale <= 0f || float.IsNaN(sourceScale) || float.IsInfinity(sourceScale))
                throw new ArgumentOutOfRangeException(nameof(type), "Invalid machine size " + sourceScale);
            bool small = type.Kind == MachineType.Body.Crawler;
            // Small types other than the default crawler need their own model; without it no
            // machine is spawned and null is returned.
            if (small && type != MachineType.Crawler && !ModelLibrary.Has(type.ModelKey)) return null;
            Quaternion heading = Quaternion.Euler(0f, headingDegrees, 0f);
            // The site search runs only when the matching model exists; otherwise the machine is
            // placed straight at xz and settled later.
            if ((small && ModelLibrary.Has(type.ModelKey)) || (!small && ModelLibrary.Has("mantle")))
            {
                ClearedMachineFootprint footprint = type.Footprint;
                float footprintScale = type.FootprintRadius;
                // World scale of the footprint, used for both spacing and posing. Example: size 1,
                // small, a generation scale of 1 and an unscaled parent give 1 * 0.5 * 1 * 9.5 /
                // 3.21, about 1.48.
                float scale = sourceScale * (small ? 0.5f : 1f) * CinderConfig.MachineScale(RunPersistence.Data.generation)
                              * ApproxVisualHeight / (small ? 3.21f : 6.44f)
                              * (parent != null ? parent.lossyScale.y : 1f);
                bool clear = false;
                Vector3 origin = xz;
                // Spiral search of 129 points: radius grows with the square root of n/128 while
                // the angle steps by a fixed amount, so points spread out by area. n = 0 tests the
                // origin itself, n = 32 lies 18 m out and n = 128 lies 36 m out.
                for (int n = 0; n < 129; n++)
                {
                    float radius = 36f * Mathf.Sqrt(n / 128f), angle = n * 2.39996323f;
                    Vector3 candidate = origin + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                    if (CrawlerSiteOccupied(candidate, scale, footprintScale, spacing)) continue;
                    // The pose may move and tilt the candidate; the adjusted position and rotation
                    // replace xz and heading for the build below.
                    if (!footprint.TryPose(terrain, candidate, heading, scale, out Vector3 adjusted,
                                           out Quaternion adjustedRotation, lattice: false))
                        continue;
                    xz = adjusted;
                    heading = adjustedRotation;
                    clear = true;
                    break;
                }
                // Second, coarser pass of 33 points that asks an ash generator to prepare ground
                // before posing; only runs when the first pass found nothing and the terrain
                // supports clearing.
                if (!clear && terrain is AshTerrainGenerator clearingGround)
                {
                    // Small machines larger than size 1 reserve a rectangle aligned with the
                    // heading; all others reserve a circle around the candidate.
                    bool rotate = small && sourceScale > 1f;
                    for (int n = 0; n < 33; n++)
                    {
                        float radius = 36f * Mathf.Sqrt(n / 32f), angle = n * 2.39996323f;
                        Vector3 candidate = origin + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                        if (CrawlerSiteOccupied(candidate, scale, footprintScale, spacing)) continue;
                        // Half the footprint length in footprint units. Example: Front 4 and Rear
                        // -3 give 3.5, and the rectangle centre moves 0.5 * scale forward along
                        // the heading.
                        float reserveScale = (footprint.Front - footprint.Rear) * 0.5f;
                        Vector3 reservationCenter = rotate
                            ? candidate + heading * Vector3.forward * ((footprint.Front + footprint.Rear) * 0.5f * scale)
                            : candidate;
                        // Circle radius is 8 m plus the scaled footprint radius; in the rotated
                        // case it is the larger of that value capped at 30 and the scaled
                        // half-diagonal plus 2.
                        float reservationRadius = rotate
                            ? Mathf.Max(Mathf.Min(30f, 8f + footprintScale * scale),
                                        Mathf.Sqrt(footprint.HalfWidth * footprint.HalfWidth + reserveScale * reserveScale) * scale + 2f)
                            : 8f + footprintScale * scale;
                        bool cleared = rotate
                            ? clearingGround.TryPrepareMachineFootprint(reservationCenter,
                                new Vector2(footprint.HalfWidth * scale + 1f, reserveScale * scale + 1f), heading)
                            : clearingGround.TryPrepareWorkSite(reservationCenter, reservationRadius);
                        // The candidate is skipped when clearing fails or the cleared ground still
                        // cannot hold the footprint.
                        if (!cleared || !footprint.TryPose(terrain, candidate, heading, scale,
                                                           out Vector3 adjusted, out Quaternion adjustedRotation,
                                                           lattice: false))
                            continue;
                        xz = adjusted;
                        heading = adjustedRotation;
                        clear = true;
                        break;
                    }
                }
                // With no site after both passes no object is created, and null is returned with a
                // warning.
                if (!clear)
                {
                    UnityEngine.Debug.LogWarning($"[Company machine] No cleared full-footprint site for {type} near {origin}");
                    return null;
                }
            }
            var go = new GameObject(small ? "CompanyCrawler" : "CompanyRig");
            go.transform.SetParent(parent, false);
            // Starts on the sampled ash surface; the settle step below replaces this pose.
            float groundY = terrain.SampleAshSurface(xz.x, xz.z);
            go.transform.position = new Vector3(xz.x, groundY, xz.z);
            go.transform.rotation = heading;
            var rig = go.AddComponent<CompanyRig>();
            rig._type = type;
            rig._sourceScaleMultiplier = sourceScale;
            rig._terrain = terrain;
            rig._homeXZ = go.transform.position;
            // Build sets _machineScale, so the sizes derived next must come after it.
            rig.Build();
            float footHalfLength = (small ? 3.5f : 7f) * rig._machineScale;
            float tireRadius = (small ? SmallSinkMargin : RigSinkMargin) * rig._machineScale;
            // Settle order: carapace pose if one succeeds, else the mantle footprint pose, else
            // generic surface adhesion using the half-length and sink margin computed above.
            if (rig._carapace != null
                && rig._carapace.TryPose(terrain, xz, heading, out Vector3 settledPosition, out Quaternion settledRotation,
                                         lattice: false))
                go.transform.SetPositionAndRotation(settledPosition, settledRotation);
            else if (rig._mantle != null)
            {
                // A mantle that cannot be posed at its final scale is destroyed and Spawn returns
                // null, so callers must handle null even after the site search succeeded.
                if (!ClearedMachineFootprint.Mantle.TryPose(terrain, xz, heading, rig._mantle.WorldScale,
                                                            out Vector3 mantleSeat, out Quaternion mantleTilt,
                                                            lattice: false))
                {
                    Destroy(go);
                    return null;
                }
                go.transform.SetPositionAndRotation(mantleSeat, mantleTilt);
            }
            else
                SurfaceAdhesion.Settle(go.transform, terrain, footHalfLength, tireRadius, small);

            if (rig._mantle != null)
            {
                rig._mantleDrive = go.AddComponent<MantleDrive>();
                // Gait phase in [0, 1) from position, so neighbouring mantles do not step in
                // unison; failure is logged but the rig is still returned.
                if (!rig._mantleDrive.Initialize(rig._mantle, terrain,
                                                 Mathf.Repeat(go.transform.position.x * 0.017f + go.transform.position.z * 0.031f,
                                                              1f)))
                    UnityEngine.Debug.LogError("[Mantle] Walking rig failed to initialize");
            }
            if (type.Crew > 0)
            {
                // Small machines put their crew 18 m to the machine's right; large ones put it at
                // the machine position.
                Vector3 crewXZ = small ? go.transform.position + go.transform.right * ToolCrewOffset
                                       : go.transform.position;
                CrewFigure.SpawnCrew(parent, terrain, crewXZ, type.Crew, rig._edible);
            }
            rig._edible.MinimumRamSpeed01 = type.MinimumRamSpeed01;
            rig._voice = MachineVoice.Attach(go.transform, type.Voice);
            // Small machines get a short-range tool bed; large ones get a camp bed audible from 20
            // to 260 m.
            if (type.WorkBank != null)
                rig._workBed = small
                    ? LandmarkVoice.Attach(go.transform, type.WorkBank, ToolBedMinDistance, ToolBedMaxDistance, ToolBedVolume)
                    : LandmarkVoice.Attach(go.transform, type.WorkBank, CampVoiceMinDistance, CampVoiceMaxDistance, CampVoiceVolume);
            MachineWorkPlume.Attach(rig, type.WorkPlume);
            if (type.SurveyDrill)
                SurveyDrillContact.Attach(rig, terrain);
            // Seed the voice tracker with the spawn pose so the first TickVoice does not read the
            // whole spawn offset as motion.
            rig._voiceLastPos = go.transform.position;
            rig._voiceLastYaw = go.transform.eulerAngles.y;
            // Added last, so failed spawns never appear in the live list.
            _live.Add(rig);
            return rig;
        }

        /// <summary>
        /// True when any live, uneaten machine is closer horizontally than the new footprint radius
        /// times its scale plus the other machine's radius plus spacing. Example: radius 4, scale
        /// 1.5, another placeholder machine at scale 1 and spacing 2 give 6 + 7 + 2 = 15 m.
        /// </summary>
        static bool CrawlerSiteOccupied(Vector3 point, float sourceScale, float footprintRadius = 4f, float spacing = 0f)
        {
            foreach (var rig in _live)
            {
                if (rig == null || (rig._edible != null && rig._edible.Consumed)) continue;
                // The other machine's radius depends on its shape: scaled carapace footprint, 5.2
                // times the mantle scale, or 7 times the machine scale for placeholders.
                float otherRadius = rig._carapace != null ? rig._carapace.FootprintRadius * rig._carapace.WorldScale
                    : rig._mantle != null ? 5.2f * rig._mantle.WorldScale : 7f * rig._machineScale;
                Vector3 offset = rig.transform.position - point;
                offset.y = 0f;
                if (offset.magnitude < footprintRadius * sourceScale + otherRadius + spacing) return true;
            }
            return false;
        }

        /// <summary>
        /// Sets scale and phase, then builds the body, the housing and boom only for placeholder or
        /// generic-model machines, and lights matching the body. It then registers the sensed
        /// contact and adds the Edible that Spawn and CrawlerSiteOccupied read.
        /// </summary>
        void Build()
        {
            _small = _type.Kind == MachineType.Body.Crawler;
            _machineScale = CinderConfig.MachineScale(RunPersistence.Data.generation) * _sourceScaleMultiplier;
            // Small machines get an extra 0.5 factor on top of the machine scale.
            transform.localScale = Vector3.one * ((_small ? SmallScale : 1f) * _machineScale);
            // C# remainder keeps the sign of the input, so negative coordinates give a negative
            // phase; every use only needs it to vary with position.
            _phaseSeed = (transform.position.x * 0.017f + transform.position.z * 0.031f) % (2f * Mathf.PI);

            BuildBase();
            if (_carapace == null && _mantle == null)
            {
                BuildHousing();
                BuildBoom();
            }
            if (_mantle != null)
                BuildMantleFloodlights();
            else if (_carapace != null)
                BuildCarapaceFloodlights();
            else
                BuildFloodlights();

            float period = _small ? SmallRegisterPeriod : RegisterPeriod;   // slower, deeper when small
            float loud = _small ? SmallRegisterLoudness : RegisterLoudness;
            WorldRegistry.Register(transform, period, RegisterJitter, loud, RegisterTint);

            _edible = gameObject.AddComponent<Edible>();
            _edible.Init(_small ? SmallMassYield : RigMassYield, _small ? SmallWaterYield : RigWaterYield,
                         _small ? SmallRadius : RigRadius, false, false);
            // Only small machines get a property block, so only they can show the quarry pulse.
            if (_small) _floodlightBlock = new MaterialPropertyBlock();
            // A new carapace crawler first works in place for 6 to 6.75 seconds before its first
            // roam.
            if (_carapace != null) _workUntil = Time.time + 6f + Mathf.Repeat(_phaseSeed, .75f);
        }

        public void UnregisterSenseContact() => WorldRegistry.Unregister(transform);

        /// <summary>
        /// Tries in order a carapace model (small), a mantle model (large), a generic model, and
        /// finally a combined placeholder mesh; only the last two reach the box collider at the
        /// end.
        /// </summary>
        void BuildBase()
        {
            var baseGo = new GameObject("Base");
            baseGo.transform.SetParent(transform, false);

            if (_small && CarapacePresentation.TryCreate(_type, baseGo.transform, ApproxVisualHeight, out _carapace))
            {
                _hasModel = true;
                return;
            }
            if (!_small && MantlePresentation.TryCreate(baseGo.transform, ApproxVisualHeight, out _mantle))
            {
                _hasModel = true;
                return;
            }
            // onlyRenderer asks the library for the renderer part of the model; the discard drops
            // the returned instance.
            _hasModel = ModelLibrary.TryInstantiate(_small ? "crawler" : "rig", baseGo.transform,
                                                    ApproxVisualHeight, out _, onlyRenderer: true);
            if (!_hasModel)
            {
                // Three-piece combine placeholder: box body + two exposed axle cylinders offset in Z.
                // No track band — the exposed axles read as clearly mechanical.
                var combine = new CombineInstance[3];
                combine[0].mesh = PrimitiveMeshFactory.BuildBox(new Vector3(0f, BaseHeight * 0.5f, 0f), new Vector3(BaseLength, BaseHeight, BaseWidth));
                combine[0].transform = Matrix4x4.identity;
                // Cylinders are Y-axis by construction; rotate 90° about Z so they lie along X.
                Quaternion axleRot = Quaternion.Euler(0f, 0f, 90f);  // Y → X
                combine[1].mesh = PrimitiveMeshFactory.BuildCylinderY(TreadRadius, 12.88f, TreadSides);
                combine[1].transform = Matrix4x4.TRS(new Vector3(0f, TreadRadius, 3.8f), axleRot, Vector3.one);
                combine[2].mesh = PrimitiveMeshFactory.BuildCylinderY(TreadRadius, 12.88f, TreadSides);
                combine[2].transform = Matrix4x4.TRS(new Vector3(0f, TreadRadius, -3.8f), axleRot, Vector3.one);

                var combined = new Mesh { name = "CompanyRigBase" };
                combined.CombineMeshes(combine, mergeSubMeshes: true, useMatrices: true);
                combined.RecalculateBounds();
                // Combined mesh now holds its own copy of the vertex data, so the three temporary
                // meshes are destroyed to avoid leaking them.
                for (int i = 0; i < combine.Length; i++) UnityEngine.Object.Destroy(combine[i].mesh);

                var baseMeshFilter = baseGo.AddComponent<MeshFilter>();
                baseMeshFilter.sharedMesh = combined;
                var baseRenderer = baseGo.AddComponent<MeshRenderer>();
                AssignBodyMaterials(baseRenderer);
            }

            // BoxCollider covering the body.
            var baseCol = baseGo.AddComponent<BoxCollider>();
            // Collider uses the placeholder dimensions even when a generic model is shown; the
            // transform scale sizes it in the world.
            baseCol.center = new Vector3(0f, BaseHeight * 0.5f, 0f);
            baseCol.size = new Vector3(BaseLength, BaseHeight, BaseWidth);
        }

        /// <summary>
        /// Built only for non-carapace, non-mantle machines; TickMachine bobs it and BuildBoom and
        /// BuildFloodlights parent to it, so it must exist before them.
        /// </summary>
        void BuildHousing()
        {
            // Housing child transform; base is separate so bob can animate housing freely.
            var housingGo = new GameObject("Housing");
            housingGo.transform.SetParent(transform, false);
            // Offset along the hull rather than centred over it.
            housingGo.transform.localPosition = new Vector3(-1.68f, HousingRestY, 0f);

            // Placeholder box housing.
            if (!_hasModel)
            {
                var housingMesh = PrimitiveMeshFactory.BuildBox(Vector3.zero, new Vector3(HousingLength, HousingHeight, HousingWidth));
                var housingMeshFilter = housingGo.AddComponent<MeshFilter>();
                housingMeshFilter.sharedMesh = housingMesh;
                var housingRenderer = housingGo.AddComponent<MeshRenderer>();
                AssignBodyMaterials(housingRenderer);
            }

            // Collider matches the placeholder housing box.
            var housingCol = housingGo.AddComponent<BoxCollider>();
            housingCol.center = Vector3.zero;
            housingCol.size = new Vector3(HousingLength, HousingHeight, HousingWidth);

            // Non-null _housing is what enables the bob in TickMachine.
            _housing = housingGo.transform;
        }

        void BuildBoom()
        {
            // Boom pivot at housing's arm end (local X 3.0, Y 0.875).
            // Pivot anchors the arm where it leaves the housing; it swings in
            // pitch (rotation about local Z) across the angular range [-BoomSweepDegrees,
            // +BoomSweepDegrees] around the rest angle BoomRestPitchDeg.
            var pivotGo = new GameObject("BoomPivot");
            pivotGo.transform.SetParent(_housing, false);
            pivotGo.transform.localPosition = new Vector3(3f, 0.875f, 0f);
            // Rest pitch is set here so the first frame matches the sweep centre; TickMachine then
            // overwrites localRotation every frame.
            pivotGo.transform.localRotation = Quaternion.Euler(0f, 0f, BoomRestPitchDeg);

            // Placeholder beam in WorldMaterials.DarkMetal.
            var boomGo = new GameObject("Boom");
            boomGo.transform.SetParent(pivotGo.transform, false);
            // Beam extends along +X from pivot origin (box built centred at half-length along X).
            if (!_hasModel)
            {
                var boomMesh = PrimitiveMeshFactory.BuildBox(new Vector3(BoomLength * 0.5f, 0f, 0f), new Vector3(BoomLength, BoomThickness, BoomThickness));
                var boomMeshFilter = boomGo.AddComponent<MeshFilter>();
                boomMeshFilter.sharedMesh = boomMesh;
                var boomRenderer = boomGo.AddComponent<MeshRenderer>();
                var darkMetal = WorldMaterials.DarkMetal;
                if (darkMetal != null) boomRenderer.sharedMaterial = darkMetal;
            }

            // BoxCollider on boom sized to its mesh.
            var boomCol = boomGo.AddComponent<BoxCollider>();
            boomCol.center = new Vector3(BoomLength * 0.5f, 0f, 0f);
            boomCol.size = new Vector3(BoomLength, BoomThickness, BoomThickness);

            // Non-null _boomPivot is what enables the sweep in TickMachine.
            _boomPivot = pivotGo.transform;
        }

        /// <summary>
        /// Three lamp quads parented to the carapace model and collected for the quarry pulse;
        /// nothing is built if the emissive material is missing.
        /// </summary>
        void BuildCarapaceFloodlights()
        {
            // Work-light cluster on the front of the carapace hull.
            var material = WorldMaterials.FloodlightEmissive;
            if (material == null) return;
            _floodlightBaseColor = material.GetColor("_BaseColor");
            _floodlightRenderers = new List<MeshRenderer>(FloodlightCount);
            Mesh lensMesh = PrimitiveMeshFactory.BuildQuadXY(new Vector2(0.058f, 0.038f));
            float[] offsets = { -0.72f, 0f, 0.72f };
            for (int n = 0; n < offsets.Length; n++)
            {
                var go = new GameObject("CarapaceWorkLamp");
                go.transform.SetParent(_carapace.transform, false);
                // Lamp positions follow a parabola across the hull: with offset 0.72 the fraction
                // is 0.6, so the outer lamps sit at y 1.371 and z 2.859 while the centre lamp sits
                // at 1.38 and 3.014.
                float lateralFraction = offsets[n] / 1.2f;
                go.transform.localPosition = new Vector3(offsets[n],
                    1.38f - 0.025f * lateralFraction * lateralFraction,
                    3.014f - 0.43f * lateralFraction * lateralFraction);
                go.AddComponent<MeshFilter>().sharedMesh = lensMesh;
                var renderer = go.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                _floodlightRenderers.Add(renderer);
            }
        }

        void BuildMantleFloodlights()
        {
            // The Mantle intake lens is the machine's sole forward work light.
            var material = WorldMaterials.FloodlightEmissive;
            // Missing emissive material means no lamps; the lamps here are not added to
            // _floodlightRenderers.
            if (material == null) return;
            Mesh lensMesh = PrimitiveMeshFactory.BuildQuadXY(new Vector2(0.055f, 0.04f));
            float[] offsets = { -0.25f, 0f, 0.25f };
            for (int n = 0; n < offsets.Length; n++)
            {
                var go = new GameObject("MantleWorkLamp");
                go.transform.SetParent(_mantle.transform, false);
                go.transform.localPosition = new Vector3(offsets[n], 2.52f, 2.337f);
                go.AddComponent<MeshFilter>().sharedMesh = lensMesh;
                var renderer = go.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
            }
        }

        /// <summary>
        /// Placeholder light bar on the housing front, collected for the quarry pulse; relies on
        /// BuildHousing having set _housing.
        /// </summary>
        void BuildFloodlights()
        {
            var material = WorldMaterials.FloodlightEmissive;
            if (material == null) return;

            // Retain the base color so the quarry pulse tints only this crawler's floodlights.
            _floodlightBaseColor = material.GetColor("_BaseColor");
            _floodlightRenderers = new List<MeshRenderer>(FloodlightCount);

            // One quad mesh (XY plane). Share it across all floodlight GameObjects.
            Mesh floodlightQuadMesh = PrimitiveMeshFactory.BuildQuadXY(new Vector2(FloodlightWidth, FloodlightHeight));

            for (int i = 0; i < FloodlightCount; i++)
            {
                var go = new GameObject($"Floodlight{i}");
                go.transform.SetParent(_housing, false);
                // Lamp index to lateral slot: 0 gives 0, 1 gives +1.75 and 2 gives -1.75 (5 *
                // 0.35).
                float zOffset = (i == 1 ? 1f : (i == 0 ? 0f : -1f)) * HousingWidth * 0.35f;
                go.transform.localPosition = new Vector3(3.05f, HousingHeight * 0.2f, zOffset);
                go.transform.localRotation = Quaternion.Euler(70f, 0f, 0f); 

                var meshFilter = go.AddComponent<MeshFilter>();
                meshFilter.sharedMesh = floodlightQuadMesh;

                var meshRenderer = go.AddComponent<MeshRenderer>();
                meshRenderer.sharedMaterial = material;
                meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _floodlightRenderers.Add(meshRenderer);
            }
        }

        /// <summary>
        /// Prefers company paint, falls back to dark metal, and leaves the renderer's material
        /// untouched if both are null.
        /// </summary>
        void AssignBodyMaterials(MeshRenderer mr)
        {
            var paint = WorldMaterials.CompanyPaint;
            var metal = WorldMaterials.DarkMetal;

            if (paint != null)
            {
                mr.sharedMaterial = paint;
            }
            else if (metal != null)
            {
                mr.sharedMaterial = metal;
            }
        }

        /// <summary>
        /// Runs the machine tick directly, or times it when performance capture is on and adds the
        /// milliseconds to the company total and to the crawler or harvester bucket.
        /// </summary>
        void Update()
        {
            if (!MacPerformanceCapture.Enabled)
            {
                TickMachine();
                return;
            }
            long start = Stopwatch.GetTimestamp();
            // finally keeps the timing sample even if the tick throws.
            try
            {
                TickMachine();
            }
            finally
            {
                // Stopwatch ticks converted to milliseconds: ticks * 1000 / ticks-per-second.
                double elapsed = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
                MacPerformanceCapture.CompanyMilliseconds += elapsed;
                if (_small) MacPerformanceCapture.CrawlerMilliseconds += elapsed;
                else MacPerformanceCapture.HarvesterMilliseconds += elapsed;
            }
        }

        void TickMachine()
        {
            // An eaten machine only silences its work bed; bob, sweep, driving and quarrying all
            // stop.
            if (_edible != null && _edible.Consumed)
            {
                StopWork();
                return;           // inert once eaten
            }

            bool simulateMovement = ShouldSimulateMovement();
            float t = Time.time + _phaseSeed;

            // A ready drive walks the mantle only while it is enabled and near the Wyrm; otherwise
            // the mantle plays its in-place animation from the phased time.
            if (_mantleDrive != null && _mantleDrive.Ready)
            {
                if (_mantleDrive.enabled && simulateMovement) _mantleDrive.Tick(Time.deltaTime);
            }
            else if (_mantle != null)
                _mantle.Tick(t);

            // Housing bob: sinusoidal amplitude on Y, period constant.
            if (_housing != null)
            {
                float bobAmplitude = HousingBobAmplitude;  // ±0.08 units
                float bobPeriod = HousingBobPeriod;
                // Bob of ±0.08 with a 4.2-second period, offset per machine by _phaseSeed.
                float bobY = Mathf.Sin(t * (2f * Mathf.PI / bobPeriod)) * bobAmplitude;
                var housingLocalPos = _housing.localPosition;
                housingLocalPos.y = HousingRestY + bobY;  // rest height + bob
                _housing.localPosition = housingLocalPos;
            }

            // Boom pivot sweep: sinusoidal rotation about local Z.
            if (_boomPivot != null)
            {
                float sweepPeriod = BoomSweepPeriod;
                // Pitch swings ±18 degrees around the -20 degree rest, so from -38 to -2 over an
                // 11-second period.
                float pitchOffset = Mathf.Sin(t * (2f * Mathf.PI / sweepPeriod)) * BoomSweepDegrees;
                _boomPivot.localRotation = Quaternion.Euler(0f, 0f, BoomRestPitchDeg + pitchOffset);
            }
            
            if (_small)
            {
                // Reset each frame; only a successful carapace step in UpdateCrawlerDrive sets it
                // true again.
                _crawlerMoving = false;
                if (simulateMovement) UpdateCrawlerDrive();
                else _fleeing = false;
                if (_fleeing) StopWork();
                if (_carapace != null) _carapace.SetTravel(_fleeing || _crawlerMoving, Time.deltaTime);
                TickVoice();
            }

            // Quarrying runs while not fleeing and, for carapace crawlers, only while stopped;
            // otherwise a pulse already under way keeps fading so the lights return to base.
            if (_small && !_fleeing && (_carapace == null || !_crawlerMoving))
            {
                UpdateQuarry();
            }
            else if (_small && _quarryPulseRemaining > 0f)
            {
                _quarryPulseRemaining = Mathf.Max(0f, _quarryPulseRemaining - Time.deltaTime);
                ApplyQuarryPulse(_quarryPulseRemaining / QuarryPulseDuration);
            }
        }

        /// <summary>
        /// Stops and drops the work bed once; later calls return at the null check.
        /// </summary>
        void StopWork()
        {
            if (_workBed == null) return;
            _workBed.Stop();
            _workBed = null;
        }

        /// <summary>
        /// Decides whether this machine simulates movement this frame: always when whole-world
        /// capture is on or no Wyrm exists, otherwise by horizontal distance from the Wyrm head
        /// with hysteresis.
        /// </summary>
        bool ShouldSimulateMovement()
        {
            if (MacPerformanceCapture.Enabled && MacPerformanceCapture.WholeWorldMovement) return true;
            if (_wyrm == null && Time.time >= _nextWyrmSearchAt)
            {
                _nextWyrmSearchAt = Time.time + WyrmSearchInterval;
                _wyrm = UnityEngine.Object.FindAnyObjectByType<WyrmController>();
            }
            if (_wyrm == null) return true;
            Vector3 offset = transform.position - _wyrm.HeadPosition; offset.y = 0f;
            // Balanced graphics halve both distances, for example 160/200 become 80/100.
            float fidelity = GamePreferences.BalancedGraphics ? 0.5f : 1f;
            _nearMovement = MovementActive(_nearMovement, offset.sqrMagnitude,
                movementResumeDistance * fidelity, movementSleepDistance * fidelity);
            return _nearMovement;
        }

        /// <summary>
        /// While active the radius is the larger of the two distances; while inactive it is the
        /// resume distance. With 160 and 200, an active machine stays on up to 200 m and a sleeping
        /// one wakes only at 160 m. Compares squared values to avoid a square root.
        /// </summary>
        internal static bool MovementActive(bool active, float distanceSquared, float resume, float sleep)
        {
            float radius = active ? Mathf.Max(resume, sleep) : resume;
            return distanceSquared <= radius * radius;
        }

        /// <summary>Roam near the station; flee opposite the Wyrm when it comes within a shell.</summary>
        void UpdateCrawlerDrive()
        {
            if (_terrain == null) return;
            if (_wyrm == null && Time.time >= _nextWyrmSearchAt)
            {
                // Level load order unknown; re-probe at 1 Hz until the Wyrm spawns.
                _nextWyrmSearchAt = Time.time + WyrmSearchInterval;
                _wyrm = UnityEngine.Object.FindAnyObjectByType<WyrmController>();
            }
            if (!_type.Mobile)
            {
                _carapace?.SetTravel(false, Time.deltaTime);
                return;
            }
            // After a failed carapace step the crawler does nothing until the retry time, even if
            // the Wyrm approaches.
            if (_carapace != null && Time.time < _blockedRetryAt) return;
            Vector3 pos = transform.position;
            Vector3 wyrmPos = Vector3.zero;
            if (_wyrm != null)
            {
                wyrmPos = _wyrm.HeadPosition;
                float wyrmDistance = Vector2.Distance(new Vector2(pos.x, pos.z), new Vector2(wyrmPos.x, wyrmPos.z));
                // Horizontal distance only; the Wyrm head's height does not matter.
                _fleeing = _fleeing ? wyrmDistance < FleeReleaseRadius : wyrmDistance < FleeTriggerRadius;
            }
            else _fleeing = false;

            // Carapace crawlers that are not fleeing first finish their work pause, then on
            // reaching a waypoint clear it, flip supply stop (1 becomes 0 and back) when a route
            // is set, and pause 6 seconds.
            if (_carapace != null && !_fleeing)
            {
                if (Time.time < _workUntil) return;
                if (_hasWaypoint
                    && Vector2.Distance(new Vector2(pos.x, pos.z), new Vector2(_waypoint.x, _waypoint.z))
                    < RoamArriveRadius)
                {
                    _hasWaypoint = false;
                    if (_supplyRoute != null)
                    {
                        _supplyStop = 1 - _supplyStop;
                        _waypoint = _supplyRoute[_supplyStop];
                        _hasWaypoint = true;
                    }
                    _workUntil = Time.time + 6f;
                    return;
                }
            }

            Vector3 moveDir;
            float speed, turnRate;
            if (_fleeing)
            {
                Vector3 away = pos - wyrmPos;
                away.y = 0f;
                // If the crawler sits on the Wyrm's XZ position, flee along its current facing
                // instead of a zero vector.
                if (away.sqrMagnitude < 0.01f) away = transform.forward;
                away.Normalize();
                // Jitter perpendicular so it doesn't run in a dead line.
                Vector3 side = new Vector3(-away.z, 0f, away.x);
                // Side-to-side weave of up to ±0.35 of the away direction, phased per crawler.
                Vector3 choice = away + side * (Mathf.Sin(Time.time * 5.3f + _phaseSeed) * FleeJitter);
                moveDir = choice.normalized;
                float here = _terrain.SampleAshSurface(pos.x, pos.z);
                bool openGround = false;
                // Tries the jittered direction, then 50 degrees left and right; a probe 6 m ahead
                // is rejected when ash there is under 1 deep or its surface is more than 4 m above
                // or below here.
                for (int candidate = 0; candidate < 3; candidate++)
                {
                    Vector3 probe = candidate == 0 ? moveDir
                        : Quaternion.Euler(0f, candidate == 1 ? 50f : -50f, 0f) * moveDir;
                    Vector3 probePoint = pos + probe * 6f;
                    if (_terrain.SampleAshDepth(probePoint.x, probePoint.z) < 1f
                        || Mathf.Abs(_terrain.SampleAshSurface(probePoint.x, probePoint.z) - here) > 4f)
                        continue;
                    moveDir = probe;
                    openGround = true;
                    break;
                }
                // All three probes blocked: the crawler stays put this frame rather than moving
                // onto bad ground.
                if (!openGround) return;
                speed = FleeSpeed;
                turnRate = FleeTurnSlerp;
            }
            else
            {
                // Picks a new waypoint when none is set or the current one is within 2.5 m.
                if (!_hasWaypoint
                    || Vector2.Distance(new Vector2(pos.x, pos.z), new Vector2(_waypoint.x, _waypoint.z))
                       < RoamArriveRadius)
                {
                    // Deterministic waypoint sequence: hash of home + waypoint index.
                    int seed = (int)(_homeXZ.x * 73.1f) ^ (int)(_homeXZ.z * 131.7f) << 8;
                    _hasWaypoint = false;
                    float herePosition = _terrain.SampleAshSurface(pos.x, pos.z);
                    // A few tries — a waypoint may land on a precipice or in clean ash.
                    for (int attempt = 0; attempt < 4; attempt++)
                    {
                        // Attempt i reads hash indices 2i+1 and 2i+2 for angle and radius, so the
                        // same home and index always give the same waypoint.
                        float unitAngle = AshTerrainGenerator.UniformHash01(seed, _waypointIndex * 2 + 1);
                        float unitRadius = AshTerrainGenerator.UniformHash01(seed, _waypointIndex * 2 + 2);
                        _waypointIndex++;
                        float angle = unitAngle * Mathf.PI * 2f;
                        float radiusTarget = _carapace != null
                            ? Mathf.Lerp(3f, 7f, unitRadius)
                            : Mathf.Lerp(6f, RoamRadius, unitRadius);
                        Vector3 candidate = new Vector3(
                            _homeXZ.x + Mathf.Cos(angle) * radiusTarget, 0f,
                            _homeXZ.z + Mathf.Sin(angle) * radiusTarget);
                        // Same ash depth and 4 m height rules as the flee probes.
                        if (_terrain.SampleAshDepth(candidate.x, candidate.z) < 1f
                            || Mathf.Abs(_terrain.SampleAshSurface(candidate.x, candidate.z) - herePosition) > 4f) continue;
                        if (_carapace != null)
                        {
                            Quaternion candidateOrientation = Quaternion.LookRotation(candidate - pos, Vector3.up);
                            // Carapace waypoints must also hold the footprint, either by a full
                            // sweep from here or by a lattice pose at the target facing it.
                            if (!(MacPerformanceCapture.LegacyRouteProbes
                                ? _carapace.TrySweep(_terrain, pos, candidate, transform.rotation,
                                                      candidateOrientation, out Vector3 _, out Quaternion _,
                                                      startValidated: false, lattice: false)
                                : _carapace.TryPose(_terrain, candidate, candidateOrientation,
                                                     out Vector3 _, out Quaternion _, lattice: true)))
                                continue;
                        }
                        _waypoint = candidate;
                        _hasWaypoint = true;
                        break;
                    }
                    // After four failed attempts there is no waypoint; carapace crawlers rest 0.75
                    // to 1.5 seconds before trying again.
                    if (!_hasWaypoint)
                    {
                        // No roam given — stand and rest a bit rather than spin.
                        if (_carapace != null && !MacPerformanceCapture.LegacyRouteProbes)
                            _workUntil = Time.time + .75f + Mathf.Repeat(_phaseSeed, .75f);
                        return;
                    }
                }
                Vector3 toWaypoint = _waypoint - pos;
                toWaypoint.y = 0f;
                if (toWaypoint.sqrMagnitude < 0.01f) return;
                moveDir = toWaypoint.normalized;
                speed = RoamSpeed;
                turnRate = RoamTurnSlerp;
            }

            // Heading + walk-forward, sampling the surface as it goes.
            Quaternion targetRot = Quaternion.LookRotation(moveDir, Vector3.up);
            // Carapace steps cap the frame time at 1/30 s, so a slow frame cannot leap past what a
            // sweep checks. Example: at 10 fps a flee step is 6.5 * 0.0333, about 0.22 m, instead
            // of 0.65 m.
            float driveDelta = _carapace != null && !MacPerformanceCapture.LegacyRouteProbes
                ? Mathf.Min(Time.deltaTime, 1f / 30f) : Time.deltaTime;
            Quaternion newRot = Quaternion.Slerp(transform.rotation, targetRot, turnRate * driveDelta);
            bool carapaceOrientation = _carapace != null && !MacPerformanceCapture.LegacyRouteProbes;
            if (carapaceOrientation)
            {
                // Carapace yaw turns at most 2 degrees per frame, and pitch and roll are dropped
                // because the seat or sweep sets the tilt.
                float yaw = Mathf.MoveTowardsAngle(transform.eulerAngles.y, newRot.eulerAngles.y, 2f);
                newRot = Quaternion.Euler(0f, yaw, 0f);
            }
            // Flatten the forward vector before stepping.
            Vector3 forward = newRot * Vector3.forward;
            forward.y = 0f;
            Vector3 newPos = pos + forward.normalized * (speed * driveDelta);

            if (_carapace != null)
            {
                if (carapaceOrientation)
                {
                    // Checkpoint is refreshed to the current pose once the crawler has drifted
                    // more than 0.7 m from it.
                    if (!_checkpointValid || HorizontalDistance(pos, _checkpointPosition) > 0.7f)
                    {
                        _checkpointValid = true;
                        _checkpointPosition = pos;
                        _checkpointYaw = transform.eulerAngles.y;
                    }
                }
                // A full sweep is due once the new position is 0.35 m or more from the checkpoint
                // or the yaw differs by 2 degrees or more; smaller moves only re-seat.
                bool denseStepDue = !carapaceOrientation ||
                                    HorizontalDistance(newPos, _checkpointPosition) >= 0.35f ||
                                    Mathf.Abs(Mathf.DeltaAngle(newRot.eulerAngles.y, _checkpointYaw)) >= 2f;
                if (denseStepDue && carapaceOrientation)
                {
                    if (_densePoseFrame != Time.frameCount)
                    {
                        _densePoseFrame = Time.frameCount;
                        _densePosesThisFrame = 0;
                    }
                    // Over the shared per-frame budget, this crawler skips its step and retries
                    // next frame.
                    if (_densePosesThisFrame >= DensePosesPerFrame) return;
                    _densePosesThisFrame++;
                }
                // Small steps only re-seat; checkpoint steps sweep the full footprint from the last checkpoint.
                Vector3 seatedPosition;
                Quaternion seatedRotation;
                // Three cases: small step re-seats at the new pose, a dense step sweeps from the
                // checkpoint with lattice checks, and the legacy path sweeps from the current
                // pose.
                if (!(!denseStepDue
                    ? _carapace.TrySeat(_terrain, newPos, newRot, out seatedPosition, out seatedRotation)
                    : carapaceOrientation
                    ? _carapace.TrySweep(_terrain, _checkpointPosition, newPos,
                                         Quaternion.Euler(0f, _checkpointYaw, 0f), newRot,
                                         out seatedPosition, out seatedRotation,
                                         startValidated: true, lattice: true)
                    : _carapace.TrySweep(_terrain, pos, newPos, transform.rotation, newRot,
                                         out seatedPosition, out seatedRotation,
                                         startValidated: false, lattice: false)))
                {
                    // On failure the route and checkpoint are dropped, driving waits 0.5 s, and
                    // outside the legacy probe mode the crawler also rests 0.75 to 1.5 s before
                    // picking a new waypoint.
                    _checkpointValid = false;
                    _hasWaypoint = false;
                    if (_carapace != null) _blockedRetryAt = Time.time + 0.5f;
                    if (!MacPerformanceCapture.LegacyRouteProbes)
                        _workUntil = Time.time + .75f + Mathf.Repeat(_phaseSeed, .75f);
                    return;
                }
                // A passed sweep makes the new pose the checkpoint, so later small steps are
                // measured from here.
                if (denseStepDue)
                {
                    _checkpointValid = true;
                    _checkpointPosition = newPos;
                    _checkpointYaw = newRot.eulerAngles.y;
                }
                transform.SetPositionAndRotation(seatedPosition, seatedRotation);
                _crawlerMoving = true;
                return;
            }

            // Snap to ash surface.
            transform.SetPositionAndRotation(newPos, newRot);
            // Machines with no carapace move freely and are then pressed onto the surface. The
            // fixed 3.5 is the small-machine half-length.
            SurfaceAdhesion.Settle(transform, _terrain, 3.5f * _machineScale, SmallSinkMargin * _machineScale, alignToSlope: true);
        }
        /// <summary>Work the glass bed nearest the crawler while it is out of the Wyrm's flee range.
        /// GlassBed handles the empty cases internally.
        /// </summary>
        void UpdateQuarry()
        {
            // Schedules the first extraction once, at a position-derived fraction of the 6-second
            // period after the first call.
            if (!_quarryPhaseInit)
            {
                _quarryPhaseInit = true;
                // First tick lands inside this crawler's own one-period window, never immediately
                // at spawn, so beds do not all extract on the first frame of play.
                // Deterministic from world position + seed.
                float phase = ValueNoise.Sample(
                    transform.position.x * 0.083f, transform.position.z * 0.071f,
                    CinderConfig.Seed + 4271);
                _nextQuarryTickTime = Time.time + (phase * QuarryTickSeconds);
            }

            // Re-resolve when the current bed is gone or out of range.
            if (_quarryBed == null
                || (_quarryBed.transform.position - transform.position).sqrMagnitude > (QuarryRange * QuarryRange))
            {
                _quarryBed = FindNearestBedInRange();
            }

            if (_quarryBed != null && Time.time >= _nextQuarryTickTime)
            {
                _quarryBed.ExtractBloom(QuarryBloomPerTick);
                // Next tick is one period after the last scheduled one, but never earlier than
                // now. Example: after a long gap the next time becomes now, fires once more on the
                // next frame, then steps by 6 seconds, so missed ticks are not all replayed.
                _nextQuarryTickTime = Mathf.Max(_nextQuarryTickTime + QuarryTickSeconds, Time.time);
                // Each extraction restarts the pulse at full strength.
                _quarryPulseRemaining = QuarryPulseDuration;
            }

            if (_quarryPulseRemaining > 0f)
            {
                _quarryPulseRemaining = Mathf.Max(0f, _quarryPulseRemaining - Time.deltaTime);
                ApplyQuarryPulse(_quarryPulseRemaining / QuarryPulseDuration);
            }
        }

        /// <summary>
        /// Returns the closest live bed within 40 m, or null when none is in range. The limit
        /// starts at the range squared, and equal distances let the later bed win.
        /// </summary>
        GlassBed FindNearestBedInRange()
        {
            GlassBed nearest = null;
            float nearestSqrDist = QuarryRange * QuarryRange;
            var beds = GlassBed.Live;
            for (int i = 0; i < beds.Count; i++)
            {
                GlassBed bed = beds[i];
                if (bed == null) continue;
                float sqrDist = (bed.transform.position - transform.position).sqrMagnitude;
                if (sqrDist > nearestSqrDist) continue;
                nearestSqrDist = sqrDist;
                nearest = bed;
            }
            return nearest;
        }

        static readonly int FloodlightBaseColorId = Shader.PropertyToID("_BaseColor");

        /// <summary>
        /// frac runs from 1 at the start of a pulse down to 0. Above 0 the lamps get a per-renderer
        /// color lerped toward the pulse color; at 0 the block is cleared so they draw the shared
        /// material again.
        /// </summary>
        void ApplyQuarryPulse(float frac)
        {
            if (_floodlightRenderers == null || _floodlightBlock == null) return;

            if (frac > 0f)
            {
                Color pulsed = Color.Lerp(_floodlightBaseColor, QuarryPulseColor, frac);
                _floodlightBlock.SetColor(FloodlightBaseColorId, pulsed);
                for (int i = 0; i < _floodlightRenderers.Count; i++)
                    if (_floodlightRenderers[i] != null)
                        _floodlightRenderers[i].SetPropertyBlock(_floodlightBlock);
            }
            else
            {
                // Pulse finished — revert to shared material by clearing the property block.
                for (int i = 0; i < _floodlightRenderers.Count; i++)
                    if (_floodlightRenderers[i] != null)
                        _floodlightRenderers[i].SetPropertyBlock(null);
            }
        }

        /// <summary>
        /// Feeds the voice a drive level of horizontal speed over FleeSpeed, so roaming at 1.6 m/s
        /// gives about 0.25 and full flee gives 1. It also triggers a turn cue once when yaw speed
        /// passes 25 deg/s, re-arming below 10 deg/s.
        /// </summary>
        void TickVoice()
        {
            if (_voice == null) return;
            // A zero frame time would divide by zero in both rates, so it skips the update.
            float dt = Time.deltaTime; if (dt <= 0f) return;
            Vector3 pos = transform.position;
            Vector3 flat = pos - _voiceLastPos; flat.y = 0f;
            _voiceLastPos = pos;
            _voice.SetDrive(flat.magnitude / dt / FleeSpeed);
            float yaw = transform.eulerAngles.y;
            float turnRate = Mathf.Abs(Mathf.DeltaAngle(_voiceLastYaw, yaw)) / dt;
            _voiceLastYaw = yaw;
            if (!_voiceTurning && turnRate > VoiceTurnOnsetDegPerSec) { _voiceTurning = true; _voice.OnTurn(); }
            else if (_voiceTurning && turnRate < VoiceTurnReleaseDegPerSec) _voiceTurning = false;
        }

        /// <summary>
        /// Removes the machine from the live list and the sensing registry so spacing checks and
        /// sensing no longer see it.
        /// </summary>
        void OnDestroy()
        {
            _live.Remove(this);
            UnregisterSenseContact();
            _quarryBed = null;
        }
    }
}
