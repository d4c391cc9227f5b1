/*
 * Stages a 36-second arrival cutscene driven by one elapsed-time value. Play creates a host
 * object, and Begin saves and takes over the camera, follow camera and HUD fade. BuildScene then
 * places the portal quad, the vessel and a four-point Bezier flight path, and a coroutine starts.
 * Each frame RunSequence polls a hold-E skip and calls TickCamera, TickWormhole, TickVessel and
 * TickWorld with the same t. TickWorld also scripts the optional WyrmController through the static
 * WyrmController.Scripted, and fires the boom, dust and fog ramp once. Finish runs at most once,
 * from the end of the sequence, SkipNow, a failed Begin or OnDestroy; it undoes or hands off every
 * change and destroys the created assets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Cinder
{
    /// <summary>
    /// Arrival cinematic. A wormhole opens in the sky and the colonist vessel flies
    /// through it. The vessel lands out of sight, followed by a boom, a dust column
    /// and thicker ash. With a <see cref="WyrmController"/>, the drive is held braked
    /// and then reacts to the boom before control is handed back.
    /// </summary>
    public sealed class VesselArrival : MonoBehaviour
    {
        /// <summary>
        /// All timeline values are seconds on the sequence's own clock t, which starts at 0 when
        /// RunSequence starts and advances by Time.deltaTime each frame.
        /// </summary>
        private const float ControlHandoffSeconds = 3f, CameraEnterSeconds = 4f;
        private const float WormholeOpenStart = 2f, WormholeOpenDuration = 4f;
        private const float VesselEmergeStart = 7f, VesselFlightEnd = 27f;
        private const float WormholeCloseStart = 16f, WormholeCloseDuration = 2f;
        private const float BoomAt = 28.5f;
        /// <summary>
        /// The reaction rises from 29 s to 31.5 s, and the voice call fires at 30.5 s. It then
        /// brakes until 33.5 s, when the scripted controls are cleared.
        /// </summary>
        private const float ReactionStart = 29f, ReactionCallAt = 30.5f, ReactionSinkAt = 31.5f, ReactionEnd = 33.5f;
        private const float CameraLeaveStart = 33.5f, CameraLeaveSeconds = 2.5f;
        /// <summary>
        /// The RunSequence loop runs while t is below this value, so Finish follows at about 36 s
        /// unless a skip ends it earlier.
        /// </summary>
        private const float TotalDuration = 36f;
        /// <summary>
        /// VantageDistanceFromOrigin is also reused in BuildScene as a height and offset on the
        /// flight path, not only as the vantage radius.
        /// </summary>
        private const float VantageDistanceFromOrigin = 40f, VantageEyeHeight = 1.2f, VantagePitchDeg = 18f;
        private const float VantageDriftMeters = 0.5f, VantageDriftPeriodSeconds = 9f;
        private const float WormholeAzimuthDeg = 150f, WormholeElevationDeg = 20f;
        private const float WormholeDistance = 450f, WormholeQuadSize = 210f;
        /// <summary>
        /// These are exponents on the open and close curves; see TickWormhole for worked values.
        /// </summary>
        private const float WormholeOpenEase = 2f, WormholeCloseEase = 1.4f;
        private const float VesselBankDeg = 6f, VesselNoseUpDeg = 7f;
        private const float BoomShakeMeters = 0.05f, BoomShakeSeconds = 1.6f;
        /// <summary>
        /// This factor scales fog density after the boom, and BuildScene also uses it as the
        /// sideways weight of the vessel's exit direction.
        /// </summary>
        private const float AshThickenFogScale = 1.35f;
        /// <summary>
        /// Written to every vessel material's _FogScale property in ArrivalMaterial.
        /// </summary>
        private const float ShipFogShare = 0.45f;
        private const float AshThickenSeconds = 5f;

        public static VesselArrival Play(Camera cam, ITerrain terrain, Action onDone)
        {
            // Same as the full overload with no drive, so TickWorld never scripts controls and the
            // camera leaves at the end.
            return Play(cam, terrain, null, onDone);
        }

        /// <summary>
        /// <paramref name="controller"/> is the drive that reacts to the landing.
        /// Passing <see langword="null"/> stages the arrival without that reaction.
        /// </summary>
        public static VesselArrival Play(
            Camera cam, ITerrain terrain, WyrmController controller, Action onDone)
        {
            // The host GameObject parents the wormhole, vessel, boom and dust, so destroying it in
            // Finish removes them all.
            var go = new GameObject("VesselArrival");
            var arrival = go.AddComponent<VesselArrival>();
            arrival._controller = controller;
            // Begin can throw, for example from BuildVessel when the model or shader is missing.
            // Finish without the callback then undoes the partial setup and destroys the host
            // before the exception is rethrown.
            try { arrival.Begin(cam, terrain, onDone); }
            catch { arrival.Finish(invokeCallback: false); throw; }
            return arrival;
        }

        public bool IsDone => _finished;

        /// <summary>
        /// Ends the sequence at once and invokes the callback. A second call, or a call after the
        /// natural end, returns at the _finished check.
        /// </summary>
        public void SkipNow()
        {
            if (_finished) return;
            _skipAll = true;
            // The coroutine is stopped first, so no tick runs after Finish has restored the camera
            // and fog.
            StopAllCoroutines();
            Finish();
        }

        // ------------------------------------------------------------------

        Camera _cam;
        VesselArrivalCameraSettings _cameraSettings;
        ITerrain _terrain;
        WyrmController _controller;
        Action _onDone;
        /// <summary>
        /// _finished guards Finish so its cleanup and the callback happen at most once. _skipAll
        /// ends the RunSequence loop.
        /// </summary>
        bool _skipAll, _finished;

        /// <summary>
        /// _portalNormal is a unit vector from the portal centre toward the vantage anchor. Both
        /// values are fixed in BuildScene and handed to each vessel material.
        /// </summary>
        Vector3 _portalNormal, _portalPosition;
        Quaternion _vantageRotation;
        /// <summary>
        /// _skipReleased becomes true once E is seen up, so a key already held when the sequence
        /// starts does not count toward the skip.
        /// </summary>
        bool _skipReleased;
        float _skipHeld;
        /// <summary>
        /// True only when Begin created the camera; Finish then destroys it instead of restoring
        /// it.
        /// </summary>
        bool _ownsCamera;
        FollowCamera _followCam;
        bool _followCamWasEnabled;
        /// <summary>
        /// Original camera pose and FOV. TickCamera blends from them, and Finish restores them when
        /// there is no drive to take over.
        /// </summary>
        Vector3 _camOrigPos;
        Quaternion _camOrigRot;
        float _camOrigFov;
        Material _wormholeMat;
        Mesh _portalMesh;
        /// <summary>
        /// Every runtime material created here, both vessel reveal copies and the dust material, is
        /// kept here so Finish can destroy it.
        /// </summary>
        readonly List<Material> _shipMaterials = new();
        CanvasGroup _hudFade;
        float _hudAlpha;
        /// <summary>
        /// True when Begin had to add the CanvasGroup itself, so Finish removes it again.
        /// </summary>
        bool _ownsHudGroup;
        Transform _wormholeQuad;
        Transform _vesselRoot;
        /// <summary>
        /// Control points of the cubic Bezier flight path, shared by TickVessel and the camera's
        /// aim in TickCamera.
        /// </summary>
        Vector3 _p0, _p1, _p2, _p3;
        Vector3 _vantageAnchor;
        Vector3 _landingPoint;
        /// <summary>
        /// Set once the initial brake hold ends at 3 s, so that hand-off runs only once.
        /// </summary>
        bool _controllerReleased;

        bool _boomPlayed;
        bool _called;
        bool _reactionDone;
        ParticleSystem _dust;
        AudioSource _boomSource;
        /// <summary>
        /// A value of -1 means the fog baseline has not been captured yet. It becomes the live
        /// density at the boom, and from then on fog is ramped and finally set from it.
        /// </summary>
        float _fogBaseline = -1f;

        void Begin(Camera cam, ITerrain terrain, Action onDone)
        {
            _terrain = terrain;
            // The settings asset may be missing. Every read of _cameraSettings falls back to a
            // default, such as pullback 28, lift 16, FOV 56 and tracking blend 5 s.
            _cameraSettings = Resources.Load<VesselArrivalCameraSettings>("ArrivalCamera");
            _onDone = onDone;

            _cam = cam;
            // With no camera supplied, a new one tagged MainCamera with an AudioListener is
            // created and given the atmosphere setup.
            if (_cam == null)
            {
                var camGo = new GameObject("VesselArrivalCamera") { tag = "MainCamera" };
                _cam = camGo.AddComponent<Camera>();
                camGo.AddComponent<AudioListener>();
                _ownsCamera = true;
                AtmosphereController.Apply(_cam);
            }
            else
            {
                _followCam = _cam.GetComponent<FollowCamera>();
                if (_followCam != null)
                {
                    _followCamWasEnabled = _followCam.enabled;
                    // The follow camera is disabled so it does not overwrite the pose TickCamera
                    // writes each frame; its prior enabled state is kept for Finish.
                    _followCam.enabled = false;
                }
            }
            // For a created camera these are its default pose at the world origin, so the entry
            // blend starts from there.
            _camOrigPos = _cam.transform.position;
            _camOrigRot = _cam.transform.rotation;
            _camOrigFov = _cam.fieldOfView;

            var hud = FindAnyObjectByType<SenseRingHUD>();
            if (hud != null)
            {
                _hudFade = hud.GetComponent<CanvasGroup>();
                // An existing CanvasGroup is reused. Otherwise one is added, and its starting
                // alpha is saved so Finish can put it back.
                _ownsHudGroup = _hudFade == null;
                if (_ownsHudGroup) _hudFade = hud.gameObject.AddComponent<CanvasGroup>();
                _hudAlpha = _hudFade.alpha;
            }

            // The scene must exist before the coroutine starts, because the first tick at t = 0
            // reads the path points and the vessel root.
            BuildScene();
            StartCoroutine(RunSequence());
        }

        // ---- scene staging --------------------------------------------

        void BuildScene()
        {
            // The vantage point sits about 40 m from the colony origin, on the
            // lowest open ground that FindVantageSpot finds.
            var anchor = FindVantageSpot();
            // Without terrain, the floor is taken as y = 0.
            float anchorFloor = _terrain != null ? _terrain.SampleAshSurface(anchor.x, anchor.z) : 0f;
            _vantageAnchor = new Vector3(anchor.x, anchorFloor + VantageEyeHeight, anchor.z);
            if (!_ownsCamera)
            {
                // The existing camera is already staged. Frame the portal from a
                // pullback behind and above it, and keep the eye above the ash.
                Vector3 arrivalDirection = Quaternion.Euler(0f, WormholeAzimuthDeg, 0f) * Vector3.back;
                // With default settings, the anchor moves 28 m from the camera horizontally away
                // from the portal's azimuth and 16 m up. It is then clamped to at least 2 m above
                // the ash surface.
                _vantageAnchor = _camOrigPos +
                    arrivalDirection * (_cameraSettings != null ? _cameraSettings.pullback : 28f) +
                    Vector3.up * (_cameraSettings != null ? _cameraSettings.lift : 16f);
                if (_terrain != null)
                    _vantageAnchor.y = Mathf.Max(
                        _vantageAnchor.y,
                        _terrain.SampleAshSurface(_vantageAnchor.x, _vantageAnchor.z) + 2.0f);
            }
            // A negative X angle tilts the view up, so the resting gaze looks 18 degrees above the
            // horizon toward azimuth 150.
            _vantageRotation = Quaternion.Euler(-VantagePitchDeg, WormholeAzimuthDeg, 0f);

            var windowDirection = Quaternion.Euler(-WormholeElevationDeg, WormholeAzimuthDeg, 0f) * Vector3.forward;
            // At 450 m and 20 degrees of elevation, the portal centre is about 154 m above the
            // anchor and about 423 m out horizontally.
            Vector3 portalCenter = _vantageAnchor + windowDirection.normalized * WormholeDistance;
            _portalPosition = portalCenter;
            // The normal is taken after any pullback, so the portal always faces the vantage the
            // camera actually uses.
            _portalNormal = (_vantageAnchor - portalCenter).normalized;

            // The portal is a quad placed along the window direction.
            // It is turned to face the camera.
            var wormholeGo = new GameObject("Wormhole");
            wormholeGo.transform.SetParent(transform, false);
            wormholeGo.transform.position = portalCenter;
            var wf = wormholeGo.AddComponent<MeshFilter>();
            // A 210 m square, sized by the mesh factory.
            _portalMesh = PrimitiveMeshFactory.BuildQuadXY(
                new Vector2(WormholeQuadSize, WormholeQuadSize));
            wf.sharedMesh = _portalMesh;
            var wr = wormholeGo.AddComponent<MeshRenderer>();
            wr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            wr.receiveShadows = false;
            var shader = Shader.Find("Cinder/Wormhole");
            if (shader != null)
            {
                // HideAndDontSave keeps this material out of the scene, so Finish destroys it
                // explicitly.
                _wormholeMat = new Material(shader) { name = "WormholeArrival", hideFlags = HideFlags.HideAndDontSave };
                // Starts closed; TickWormhole drives _Open from here.
                _wormholeMat.SetFloat("_Open", 0f);
                wr.material = _wormholeMat;
            }
            else
            {
                // There is no fallback material, so the portal stays unshaded.
                Debug.LogError("[VesselArrival] Cinder/Wormhole shader not found; the portal will render invisible/pink.");
            }
            _wormholeQuad = wormholeGo.transform;

            // The vessel's path runs from just behind the portal, out through it,
            // and down to a point past the vantage.
            Vector3 portalOrientation = (_portalNormal + Vector3.Cross(Vector3.up, _portalNormal) * AshThickenFogScale).normalized;
            Vector3 approachDirection = new Vector3(portalOrientation.x, 0f, portalOrientation.z).normalized;
            // This heading has the portal's azimuth and no pitch, so it points horizontally from
            // the vantage toward the portal.
            Vector3 descentHeading = (Quaternion.Euler(0f, WormholeAzimuthDeg, 0f) * Vector3.forward).normalized;
            float eyeFloorY = _vantageAnchor.y - VantageEyeHeight;
            // P0 starts 85 m behind the portal plane and P1 lies 220 m in front of it, so the path
            // crosses the portal early in the flight.
            _p0 = portalCenter - portalOrientation * 85f;
            _p1 = portalCenter + portalOrientation * 220f;
            _p2 = portalCenter + approachDirection * WormholeDistance + descentHeading * VantageDistanceFromOrigin +
                  Vector3.down * 55f;
            // The path ends 40 m above the vantage floor, far out along the approach and heading.
            // The vessel is therefore still airborne when its flight progress reaches 1.
            _p3 = new Vector3(portalCenter.x, eyeFloorY + VantageDistanceFromOrigin, portalCenter.z) +
                  approachDirection * 800f + descentHeading * 180f;
            // The dust column point sits on the floor height, 120 m back along the heading from
            // the path's end.
            _landingPoint = new Vector3(_p3.x, eyeFloorY, _p3.z) - descentHeading * 120f;

            // Parented to the host, as a sibling of the wormhole, so destroying the host removes
            // it.
            _vesselRoot = BuildVessel(wormholeGo.transform.parent);
            _vesselRoot.position = _p0;
            // Kept hidden until TickVessel reveals it at 7 s.
            _vesselRoot.gameObject.SetActive(false);
        }

        Vector3 FindVantageSpot()
        {
            // Use the lowest open ground within reach of the colony origin. The
            // search starts at 330 deg and tries each 45 deg step.
            Vector3 best = Quaternion.Euler(0f, 330f, 0f) * Vector3.forward * VantageDistanceFromOrigin;
            // Without terrain, the spot at 330 degrees and 40 m on the y = 0 plane is used.
            if (_terrain == null) return best;
            Vector3 spot = best;
            float bestElevation = _terrain.SampleElevation01(best.x, best.z);
            // The search stops as soon as the best elevation is 0.15 or lower, and only a strictly
            // lower candidate replaces it. For example, if the 330-degree spot samples 0.1, the
            // loop never runs. The candidates are 0, 45 and so on up to 315 degrees, so 330 itself
            // is not retested.
            for (int i = 0; i < 8 && bestElevation > 0.15f; i++)
            {
                float yaw = 45f * i;
                var candidate = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * VantageDistanceFromOrigin;
                float elevation = _terrain.SampleElevation01(candidate.x, candidate.z);
                if (elevation < bestElevation) { spot = candidate; bestElevation = elevation; }
            }
            return spot;
        }

        public static bool HasAuthoredFinish(GameObject model)
        {
            // Returns true when any renderer, including inactive ones, has a material with a
            // non-null baseColorTexture.
            foreach (var materialObject in model.GetComponentsInChildren<Renderer>(true))
            foreach (var material in materialObject.sharedMaterials)
                if (material != null && material.HasProperty("baseColorTexture") &&
                    material.GetTexture("baseColorTexture") != null) return true;
            return false;
        }

        public static Material ArrivalMaterial(Material source, Shader shader, bool authoredFinish)
        {
            // Builds a new material on the given shader and maps either glTF-style names or
            // underscore-prefixed names onto the shader's properties, with fallbacks of gray,
            // black and 0.5.
            var material = new Material(shader) { name = source.name + " Arrival" };
            void Copy(string from, string to)
            {
                if (source.HasProperty(from) && source.GetTexture(from) != null) material.SetTexture(to, source.GetTexture(from));
            }
            // The presence of baseColorFactor alone decides that the source uses glTF naming.
            bool glTF = source.HasProperty("baseColorFactor");
            Color baseColor = glTF ? source.GetColor("baseColorFactor") :
                source.HasProperty("_BaseColor") ? source.GetColor("_BaseColor") : Color.gray;
            Color glow = source.HasProperty("emissiveFactor") ? source.GetColor("emissiveFactor") :
                source.HasProperty("_EmissionColor") ? source.GetColor("_EmissionColor") : Color.black;
            material.SetColor("_BaseColor", baseColor);
            material.SetFloat("_Metallic", source.HasProperty("metallicFactor")
                ? source.GetFloat("metallicFactor") : source.HasProperty("_Metallic") ? source.GetFloat("_Metallic") : 0.5f);
            // glTF roughness is turned into smoothness as 1 - r, so a roughness of 0.3 becomes a
            // smoothness of 0.7.
            material.SetFloat("_Smoothness", source.HasProperty("roughnessFactor")
                ? 1f - source.GetFloat("roughnessFactor") : source.HasProperty("_Smoothness") ? source.GetFloat("_Smoothness") : 0.5f);
            material.SetColor("_EmissionColor", glow);
            string baseTextureName = glTF ? "baseColorTexture" : "_BaseMap";
            var baseTexture = source.HasProperty(baseTextureName) ? source.GetTexture(baseTextureName) : null;
            if (baseTexture != null)
            {
                material.SetTexture("_BaseMap", baseTexture);
                // The tiling and offset follow the source texture property, so UVs map the same
                // way.
                material.SetTextureScale("_BaseMap", source.GetTextureScale(baseTextureName));
                material.SetTextureOffset("_BaseMap", source.GetTextureOffset(baseTextureName));
            }
            if (glTF)
            {
                // These extra maps are copied only for glTF sources, and Copy skips any property
                // that is absent or holds no texture.
                Copy("metallicRoughnessTexture", "_ORMMap");
                Copy("normalTexture", "_NormalMap");
                Copy("occlusionTexture", "_OcclusionMap");
                Copy("emissiveTexture", "_EmissionMap");
                if (source.HasProperty("normalTexture_scale"))
                    material.SetFloat("_NormalScale", source.GetFloat("normalTexture_scale"));
                if (source.HasProperty("occlusionTexture_strength"))
                    material.SetFloat("_OcclusionStrength", source.GetFloat("occlusionTexture_strength"));
            }
            // The same flag is set on every material of the model, since the caller computes it
            // once.
            material.SetFloat("_AuthoredFinish", authoredFinish ? 1f : 0f);
            material.SetFloat("_FogScale", ShipFogShare);
            return material;
        }

        Transform BuildVessel(Transform parent)
        {
            // Each vessel material gets a reveal copy that knows where the portal is.
            var vesselAsset = Resources.Load<GameObject>("Models/colony_ship");
            // Both throws propagate to Play, which finishes without the callback and rethrows.
            if (vesselAsset == null)
                throw new InvalidOperationException("Authored colony_ship model missing");
            var vesselGo = UnityEngine.Object.Instantiate(vesselAsset, parent, false);
            vesselGo.name = "ColonistVessel";
            var revealShader = Shader.Find("Cinder/ColonyShip");
            if (revealShader == null)
                throw new InvalidOperationException("ColonyShip reveal shader missing");
            bool authoredFinish = HasAuthoredFinish(vesselGo);
            foreach (var meshRenderer in vesselGo.GetComponentsInChildren<MeshRenderer>())
            {
                // sharedMaterials returns an array copy, so the edited array must be assigned back
                // for the swap to take effect.
                var materials = meshRenderer.sharedMaterials;
                for (int m = 0; m < materials.Length; m++)
                {
                    var revealMaterial = ArrivalMaterial(materials[m], revealShader, authoredFinish);
                    // Set once, because the portal does not move after BuildScene.
                    revealMaterial.SetVector("_PortalPosition", _portalPosition);
                    revealMaterial.SetVector("_PortalNormal", _portalNormal);
                    materials[m] = revealMaterial;
                    // Tracked so Finish can destroy these instanced materials along with the
                    // others.
                    _shipMaterials.Add(revealMaterial);
                }
                meshRenderer.sharedMaterials = materials;
            }
            FleetWeathering.Attach(vesselGo, "colony_ship");
            return vesselGo.transform;
        }

        // ---- the 36 s sequence -----------------------------------------

        IEnumerator RunSequence()
        {
            // A local clock starting at 0. It advances after the ticks, so the first frame renders
            // the t = 0 pose.
            float t = 0f;
            while (t < TotalDuration && !_skipAll)
            {
                // A skip needs E to be seen up at least once, and holding counts only after t = 1
                // s. Any release resets the hold, and 0.75 s of continuous hold ends the loop
                // after this frame.
                if (!Input.GetKey(KeyCode.E))
                {
                    _skipReleased = true;
                    _skipHeld = 0f;
                }
                else if (_skipReleased && t > 1f)
                    _skipHeld += Time.deltaTime;
                if (_skipHeld >= 0.75f)
                    _skipAll = true;

                // All four ticks read the same t in this order each frame.
                TickCamera(t);
                TickWormhole(t);
                TickVessel(t);
                TickWorld(t);

                t += Time.deltaTime;
                yield return null;
            }
            // Reached on timeout or on a skip, and both invoke the callback.
            Finish();
        }

        void TickCamera(float t)
        {
            // With a live drive, the camera does not leave at the end. The drive's
            // chase camera takes over from the final pose.
            float enter = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / CameraEnterSeconds));
            float scenic = _controller != null
                ? 0f
                : Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - CameraLeaveStart) / CameraLeaveSeconds));
            float blend = enter * (1f - scenic);
            // The HUD fades out as the camera enters, because the alpha follows the entry ramp.
            if (_hudFade != null) _hudFade.alpha = _hudAlpha * (1f - enter);
            // A long, slow drift of half a metre, not a handheld tremor.
            Vector3 drift = _vantageRotation * Vector3.right *
                (Mathf.Sin(t / VantageDriftPeriodSeconds * Mathf.PI * 2f) * VantageDriftMeters);
            // The boom causes a brief, decaying shake, after which the steady eye returns.
            float sinceBoom = t - BoomAt;
            // The shake lasts from 28.5 to 30.1 s with an amplitude of 0.05 m times decay squared.
            // For example, 0.8 s after the boom the decay is 0.5, giving 0.0125 m.
            if (sinceBoom > 0f && sinceBoom < BoomShakeSeconds)
            {
                float decay = 1f - sinceBoom / BoomShakeSeconds;
                drift += new Vector3(
                    Mathf.Sin(t * 47f), Mathf.Sin(t * 61f + 1f), 0f) * (BoomShakeMeters * decay * decay);
            }
            // Ramps from 29 to 31 s.
            float reaction = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - ReactionStart) / 2f));
            var position = _vantageAnchor;
            var rotation = _vantageRotation;
            if (t >= VesselEmergeStart)
            {
                // The gaze follows the vessel along its path. It blends in from
                // the vantage rotation.
                float aim = Mathf.Clamp01((t - VesselEmergeStart) / WormholeElevationDeg);
                float descend = 1f - Mathf.Pow(1f - aim, BoomShakeSeconds);
                var vesselPos = CubicBezier(_p0, _p1, _p2, _p3, descend);
                float track = Mathf.SmoothStep(
                    0f, 1f, Mathf.Clamp01((t - VesselEmergeStart) / (_cameraSettings != null ? _cameraSettings.trackingBlendSeconds : 5f)));
                rotation = Quaternion.Slerp(_vantageRotation,
                    Quaternion.LookRotation(vesselPos - _vantageAnchor), track);
            }
            // During the reaction, the camera slides to 6 m behind and 1.5 m above the vantage and
            // turns toward a point 1.5 m above the drive's head. The length check prevents a
            // LookRotation of a near-zero vector.
            if (_controller != null && reaction > 0f)
            {
                Vector3 head = _controller.HeadPosition;
                var before = _vantageAnchor + _vantageRotation * Vector3.back * 6f + Vector3.up * 1.5f;
                Vector3 toHead = head + Vector3.up * 1.5f - before;
                if (toHead.sqrMagnitude > 0.001f)
                {
                    rotation = Quaternion.Slerp(rotation, Quaternion.LookRotation(toHead.normalized, Vector3.up), reaction);
                    position = Vector3.Lerp(_vantageAnchor, before, reaction);
                }
            }
            // Everything blends from the original pose by the same blend weight, and the eye is
            // kept at least 2 m above the ash while the staged pose has any weight.
            var camPos = Vector3.Lerp(_camOrigPos, position + drift, blend);
            if (_terrain != null && blend > 0f)
                camPos.y = Mathf.Max(camPos.y, _terrain.SampleAshSurface(camPos.x, camPos.z) + 2.0f);
            _cam.transform.position = camPos;
            _cam.transform.rotation = Quaternion.Slerp(_camOrigRot, rotation, blend);
            _cam.fieldOfView = Mathf.Lerp(_camOrigFov, _cameraSettings != null ? _cameraSettings.fieldOfView : 56f, blend);
        }

        void TickWormhole(float t)
        {
            // Without the shader, no material exists and the portal is not animated.
            if (_wormholeMat == null) return;
            // The wormhole opens from 2 to 6 s, holds open, and seals from 16 to 18 s.
            float v;
            if (t < WormholeOpenStart) v = 0f;
            else if (t < WormholeOpenStart + WormholeOpenDuration)
            {
                float p = Mathf.Clamp01((t - WormholeOpenStart) / WormholeOpenDuration);
                // Opening example: at t = 4, p = 0.5 and v = 1 - 0.5^2 = 0.75.
                v = 1f - Mathf.Pow(1f - p, WormholeOpenEase); // ease out
            }
            else if (t < WormholeCloseStart) v = 1f;
            else if (t < WormholeCloseStart + WormholeCloseDuration)
            {
                float p = Mathf.Clamp01((t - WormholeCloseStart) / WormholeCloseDuration);
                // Sealing example: at t = 17, p = 0.5 and v = 1 - 0.5^1.4, which is about 0.62.
                v = 1f - Mathf.Pow(p, WormholeCloseEase); // ease in on the seal
            }
            else v = 0f;
            _wormholeMat.SetFloat("_Open", v);

            // Keep the quad facing back at the camera.
            if (_wormholeQuad != null)
                _wormholeQuad.rotation = Quaternion.LookRotation(-_portalNormal, Vector3.up);
        }

        void TickVessel(float t)
        {
            // The vessel is hidden before 7 s.
            if (_vesselRoot == null) return;
            // The vessel stays hidden until its flight begins, then switches on.
            if (t < VesselEmergeStart)
            {
                _vesselRoot.gameObject.SetActive(false);
                return;
            }
            if (!_vesselRoot.gameObject.activeSelf) _vesselRoot.gameObject.SetActive(true);

            // Progress runs from 7 s to 27 s, dividing by 20, and is eased with exponent 1.6. At t
            // = 12, u = 0.25 and v is about 0.37, so the flight starts fast and slows.
            float u = Mathf.Clamp01((t - VesselEmergeStart) / WormholeElevationDeg);
            float v = 1f - Mathf.Pow(1f - u, BoomShakeSeconds);
            var pos = CubicBezier(_p0, _p1, _p2, _p3, v);
            var tangent = CubicBezierTangent(_p0, _p1, _p2, _p3, v);
            _vesselRoot.position = pos;
            // Scale is reset every frame, so the vessel always shows at its authored size.
            _vesselRoot.localScale = Vector3.one;

            var forward = tangent.normalized;
            var heading = Quaternion.LookRotation(forward, Vector3.up);
            // The nose lifts up to 7 degrees as v goes from 0.15 to 0.45. The bank follows
            // sin(v*pi), so it peaks at 6 degrees at mid-flight and is zero at both ends.
            float pitch = VesselNoseUpDeg *
                          Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((v - 0.15f) / 0.3f));
            _vesselRoot.rotation = heading * Quaternion.Euler(-pitch, 0f,
                -VesselBankDeg * Mathf.Sin(v * Mathf.PI));
        }

        void TickWorld(float t)
        {
            // Hold the drive braked for the first 3 s, then release and disable it.
            if (_controller != null && !_controllerReleased)
            {
                // This is a static assignment, so it affects whatever reads
                // WyrmController.Scripted. After 3 s the controller stays disabled until the
                // reaction at 29 s.
                if (t < ControlHandoffSeconds)
                    WyrmController.Scripted = new WyrmController.ScriptedControls { Brake = true };
                else
                {
                    WyrmController.Scripted = null;
                    _controller.enabled = false;
                    _controllerReleased = true;
                }
            }

            // Runs once at 28.5 s. The dust column needs terrain for its ground height, and the
            // fog baseline is captured at this moment.
            if (t >= BoomAt && !_boomPlayed)
            {
                _boomPlayed = true;
                PlayBoom();
                if (_terrain != null) BuildDustColumn();
                _fogBaseline = RenderSettings.fogDensity;
            }
            if (_fogBaseline >= 0f)
            {
                // Fog ramps from 1x to 1.35x over 5 s. For example, a baseline of 0.02 reaches
                // 0.027 at 33.5 s.
                float ramp = Mathf.Clamp01((t - BoomAt) / AshThickenSeconds);
                RenderSettings.fogDensity = _fogBaseline * Mathf.Lerp(1f, AshThickenFogScale, ramp);
            }

            // The drive reacts to the boom: it rises first, then dives while braking.
            // After that, control is handed back.
            if (_controller != null && t >= ReactionStart && !_reactionDone)
            {
                if (!_controller.enabled) _controller.enabled = true;
                // The drive rises until 31.5 s, then brakes, diving only until 31.65 s, which is a
                // 0.15 s dive.
                if (t < ReactionSinkAt)
                    WyrmController.Scripted = new WyrmController.ScriptedControls { Rise = true };
                else
                    WyrmController.Scripted = new WyrmController.ScriptedControls
                    {
                        Dive = t < 31.65f,
                        Brake = true,
                    };

                if (t >= ReactionCallAt && !_called)
                {
                    _called = true;
                    // Fires once; when Find returns null the call is skipped.
                    WyrmVoice.Find(_controller)?.AnxiousCall();
                }
                // At 33.5 s the controls are cleared and the controller is disabled. _reactionDone
                // keeps this block from running again.
                if (t >= ReactionEnd)
                {
                    WyrmController.Scripted = null;
                    _controller.enabled = false;
                    _reactionDone = true;
                }
            }
        }

        void PlayBoom()
        {
            var go = new GameObject("ArrivalBoom");
            go.transform.SetParent(transform, false);
            _boomSource = go.AddComponent<AudioSource>();
            // A spatialBlend of 0 makes the sound 2D, so its level does not depend on the
            // listener's distance from the host.
            _boomSource.spatialBlend = 0f;
            _boomSource.playOnAwake = false;
            if (SoundBank.Play(_boomSource, "world/far_rumble", 0f, 1f, 0.7f) == null)
                Debug.Log("[VesselArrival] no world/far_rumble clip; the landing boom is silent");
        }

        void BuildDustColumn()
        {
            var go = new GameObject("LandingDust");
            go.transform.SetParent(transform, false);
            // Anchored on the ash surface under the landing point.
            float groundY = _terrain.SampleAshSurface(_landingPoint.x, _landingPoint.z);
            go.transform.position = new Vector3(_landingPoint.x, groundY, _landingPoint.z);
            _dust = go.AddComponent<ParticleSystem>();
            var main = _dust.main;
            // A single 6 s burst at 16 per second emits about 96 particles, which is under the 120
            // cap. Each lives 9 s, so the column lasts about 15 s, and world simulation space
            // keeps particles in place.
            main.loop = false;
            main.duration = 6f;
            main.startLifetime = 9f;
            main.startSpeed = new ParticleSystem.MinMaxCurve(14f, 22f);
            main.startSize = new ParticleSystem.MinMaxCurve(40f, 90f);
            main.startColor = new Color(0.42f, 0.40f, 0.38f, 0.55f);
            main.maxParticles = 120;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = _dust.emission;
            emission.rateOverTime = 16f;
            var shape = _dust.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 8f;
            shape.radius = 18f;
            var colorOverLifetime = _dust.colorOverLifetime;
            colorOverLifetime.enabled = true;
            var grad = new Gradient();
            // The alpha fades in by 15% of each particle's life, stays at 0.7 at 60%, and is gone
            // at the end. Meanwhile the size grows from 0.6 to 1.8 times the start size.
            grad.SetKeys(
                new GradientColorKey[] { new(Color.white, 0f), new(Color.white, 1f) },
                new GradientAlphaKey[]
                {
                    new(0f, 0f), new(1f, 0.15f), new(0.7f, 0.6f), new(0f, 1f)
                });
            colorOverLifetime.color = grad;
            var sizeOverLifetime = _dust.sizeOverLifetime;
            sizeOverLifetime.enabled = true;
            sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.Linear(0f, 0.6f, 1f, 1.8f));
            var psr = go.GetComponent<ParticleSystemRenderer>();
            var m = DescentTrails.TransparentUnlit(Color.white, false);
            // Added to the same list so Finish destroys the dust material too.
            if (m != null) { psr.material = m; _shipMaterials.Add(m); }
            _dust.Play();
        }

        // ---- math ---------------------------------------------------------

        static Vector3 CubicBezier(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            // Bernstein form. At t = 0.5 the weights are 0.125, 0.375, 0.375 and 0.125.
            float u = 1f - t;
            return u * u * u * p0 + 3f * u * u * t * p1 + 3f * u * t * t * p2 + t * t * t * p3;
        }

        static Vector3 CubicBezierTangent(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            float u = 1f - t;
            // The derivative of the curve, used only for the vessel's facing, so its length does
            // not matter.
            return 3f * u * u * (p1 - p0) + 6f * u * t * (p2 - p1) + 3f * t * t * (p3 - p2);
        }

        /// <summary>
        /// Covers the host being destroyed from outside, without the callback. When Finish destroys
        /// the host itself, this call returns at the _finished guard.
        /// </summary>
        void OnDestroy() => Finish(invokeCallback: false);

        void Finish(bool invokeCallback = true)
        {
            if (_finished) return;
            _finished = true;

            if (_controller != null)
            {
                // Release any scripted controls that are still held.
                if (!_reactionDone || !_controllerReleased)
                    WyrmController.Scripted = null;
                _controller.enabled = false;
            }

            // Fog ends at the full 1.35x once the boom has happened, even if a skip cut the ramp
            // short.
            if (_fogBaseline >= 0f)
                RenderSettings.fogDensity = _fogBaseline * AshThickenFogScale;

            // Three outcomes follow. A created camera is destroyed. A drive with the callback gets
            // the t = 36 pose, where the reaction is complete and the drift is sin(8*pi) = 0, and
            // the follow camera stays disabled. Otherwise the original pose and the follow
            // camera's enabled state are restored.
            if (_ownsCamera)
            {
                if (_cam != null) Destroy(_cam.gameObject);
            }
            else if (_cam != null && invokeCallback && _controller != null)
            {
                // A live drive takes over from the sequence's final camera pose.
                TickCamera(CameraLeaveStart + CameraLeaveSeconds);
            }
            else if (_cam != null)
            {
                _cam.transform.position = _camOrigPos;
                _cam.transform.rotation = _camOrigRot;
                _cam.fieldOfView = _camOrigFov;
                if (_followCam != null) _followCam.enabled = _followCamWasEnabled;
            }
            if (_hudFade != null)
            {
                // The original HUD alpha is restored, and a CanvasGroup this class added is
                // removed.
                _hudFade.alpha = _hudAlpha;
                if (_ownsHudGroup) Destroy(_hudFade);
            }

            // These assets belong only to this sequence, and destroying them here keeps repeated
            // plays from accumulating materials and meshes.
            if (_portalMesh != null) Destroy(_portalMesh);
            if (_wormholeMat != null) Destroy(_wormholeMat);
            foreach (var m in _shipMaterials) Destroy(m);
            // The callback is read into a local and invoked last. Destroy is deferred to the end
            // of the frame, so the host still exists while the callback runs.
            var done = _onDone;
            Destroy(gameObject);
            if (invokeCallback) done?.Invoke();
        }
    }
}
