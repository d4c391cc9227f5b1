namespace Cinder
{
    using UnityEngine;
    using System;
    using System.Collections;

    /// <summary>
    /// The rest arrival. Control is taken from the Wyrm, the HUD fades, and the
    /// camera pulls back from the Wyrm to a wide view of the garden clearing.
    /// Scripted, then it ends.
    /// </summary>
    public sealed class RestScene : MonoBehaviour
    {
        const float ControlHandoffSeconds = 2.5f;
        const float CameraPullSeconds = 10f;
        const float SkywardAt = 7f, SkywardSeconds = 4f;
        const float TrailsAt = 9.5f, FlashAt = 14.5f, HeadLiftAt = 15.2f;
        const float TotalDuration = 20f;
        const float FinalPitchDeg = 2f;
        const float FinalFov = 55f;
        const float FlashDistance = 230f;

        Camera _cam;
        ITerrain _terrain;
        WyrmController _controller;
        Action _onDone;
        RivalWyrm _companion;
        bool _finished, _skipAll, _released;

        bool _trailsSent, _flashed, _lifted;
        // Hold the skip key from boot and it would skip the scene on first
        // frame; require a release first, then a hold.
        bool _skipReleased;
        float _skipHeld;
        FollowCamera _followCam;
        bool _followCamWasEnabled;
        Vector3 _camOrigPos;
        // _anchor is the Wyrm's head when the scene begins; _endAnchor is the
        // clearing's centre. The framing moves from one to the other across
        // the pull.
        Vector3 _anchor, _endAnchor;
        Vector3 _landingDir;
        Vector3 _viewDir;
        float _gardenEdge;
        bool _viewFound;
        float _finalPitch = FinalPitchDeg;
        Vector3? _poolCenter;
        Quaternion _camOrigRot;
        float _camOrigFov;
        float _startYaw, _endYaw, _startDistance, _endDistance, _startHeight, _endHeight;

        float _t;

        /// <summary>
        /// Creates its own GameObject and starts at once. If Begin throws, Finish(false) restores
        /// the camera and HUDs and then rethrows, so the caller never gets a half-started scene and
        /// onDone is not called.
        /// </summary>
        public static RestScene Play(Camera cam, ITerrain terrain, WyrmController controller, Action onDone)
        {
            var go = new GameObject("RestScene");
            var rest = go.AddComponent<RestScene>();
            try
            {
                rest.Begin(cam, terrain, controller, onDone);
            }
            catch
            {
                rest.Finish(false);
                throw;
            }
            return rest;
        }

        public bool IsDone => _finished;

        void Begin(Camera cam, ITerrain terrain, WyrmController controller, Action onDone)
        {
            _cam = cam != null ? cam : Camera.main;
            _terrain = terrain;
            _controller = controller;
            _onDone = onDone;
            // Checked only after the fields are stored, so the Finish(false) in Play still sees
            // the controller and callback while it cleans up.
            if (_cam == null) throw new InvalidOperationException("Rest scene needs a camera");

            // Freeze the orbit camera's own update (it would fight the scripted
            // pose).
            _followCam = _cam.GetComponent<FollowCamera>();
            if (_followCam != null)
            {
                _followCamWasEnabled = _followCam.enabled;
                _followCam.enabled = false;
            }
            _camOrigPos = _cam.transform.position;
            _camOrigRot = _cam.transform.rotation;
            _camOrigFov = _cam.fieldOfView;

            // HUD fades out across the first seconds of the pull. CanvasGroup
            // created for HUDs that lack one; their previous visibility is
            // remembered and restored.
            foreach (var hud in new MonoBehaviour[]
                { UnityEngine.Object.FindAnyObjectByType<SenseRingHUD>(), UnityEngine.Object.FindAnyObjectByType<WyrmVitalsHUD>() })
            {
                if (hud == null) continue;
                var cg = hud.GetComponent<CanvasGroup>();
                bool created = cg == null;
                if (cg == null) cg = hud.gameObject.AddComponent<CanvasGroup>();
                // Stores the alpha each HUD had before the scene, so the fade scales it rather
                // than forcing it to 1. The flag marks a CanvasGroup this scene added, which
                // Finish removes again.
                _hudFades.Add((cg, cg.alpha, created));
            }

            var anchor = _controller != null ? _controller.HeadPosition : _camOrigPos;
            _anchor = anchor;
            _endAnchor = anchor;
            // The landing bearing is fixed at yaw 150 degrees. It is the centre of the bearing
            // search and the fallback view direction when nothing else is found.
            _landingDir = Quaternion.Euler(0f, 150f, 0f) * Vector3.forward;
            _viewDir = _landingDir;

            // Frame the clearing around its own centre: back along the landing
            // bearing, far enough out, high enough to look down the rows and take
            // in the bed and the washed garden together.
            float reach = 42f, height = 22f;
            Vector3? plotCenter = null, poolCenter = null;
            float plotR = 0f, poolR = 0f;
            if (ResourceGathering.Active != null)
            {
                foreach (var site in ResourceGathering.Active.Sites)
                {
                    if (!site.landscape) continue;
                    if (site.cycle.kind == GatheredMaterial.Brine && site.returnedBasin != null)
                    {
                        poolCenter = site.returnedBasin.Center;
                        poolR = Mathf.Max(site.bedRadii.x, site.bedRadii.y);
                        _poolCenter = poolCenter;
                    }
                    else if (site.cycle.kind == GatheredMaterial.Felt)
                    {
                        plotCenter = site.bed.transform.position;
                        plotR = Mathf.Max(site.bedRadii.x, site.bedRadii.y);
                    }
                }
            }
            if (plotCenter.HasValue && poolCenter.HasValue)
            {
                // Aim at the clearing: back off far enough that the clearing
                // spans the lens at its widest, then search bearings for one
                // from which the eye can see every target over the terrain.
                _endAnchor = Vector3.Lerp(plotCenter.Value, poolCenter.Value, 0.5f);
                // When the camera reports no aspect ratio, 16:9 is used.
                float aspect = _cam.aspect > 0f ? _cam.aspect : 16f / 9f;
                // Works out the horizontal half-angle from a 27.5 degree vertical half-angle,
                // which is half of the 55 degree final FOV. At 16:9, atan(tan 27.5 deg × 1.778) is
                // about 42.8 degrees.
                float halfV = Mathf.Atan(Mathf.Tan(FinalFov * 0.5f * Mathf.Deg2Rad) * aspect) * Mathf.Rad2Deg;
                float clearingHalf = Vector3.Distance(plotCenter.Value, poolCenter.Value) * 0.5f
                                     + Mathf.Max(plotR, poolR) * 0.6f;
                _gardenEdge = Mathf.Min(plotR, poolR) * 0.6f;
                // Backs off until the clearing's half-width fills the horizontal half-angle less a
                // 10 degree margin, with 60 as the floor. With a clearingHalf of 40 and a halfV of
                // 42.8, 40 / tan 32.8 deg gives a reach of about 62.
                reach = Mathf.Max(60f, clearingHalf / Mathf.Tan((halfV - 10f) * Mathf.Deg2Rad));
                float reachFull = reach;
                // Hold the reach where the bearing search comes back clear, and
                // back off only when no bearing holds it.
                foreach (float s in new[] { 1f, 0.8f, 0.65f })
                {
                    reach = reachFull * s;
                    height = reach * 0.3f;
                    _viewDir = ChooseView(_endAnchor, plotCenter.Value, poolCenter.Value, reach, halfV, ref height);
                    if (_viewFound) break;
                }
                // Aim at the clearing's rim rather than its surface: the beds are
                // cut into the ash.
                height += Mathf.Max(plotCenter.Value.y, poolCenter.Value.y) - _endAnchor.y;
                float up = Mathf.Atan2(height, reach) * Mathf.Rad2Deg;
                // Puts the clearing at 40% of the half-height below the frame centre instead of
                // dead centre. The pitch is the elevation angle minus that offset, and it never
                // goes below 2 degrees.
                float down = Mathf.Atan(0.4f * Mathf.Tan(FinalFov * 0.5f * Mathf.Deg2Rad)) * Mathf.Rad2Deg;
                _finalPitch = Mathf.Max(FinalPitchDeg, up - down);
                Debug.Log($"[RestScene] garden view bearing={Mathf.Atan2(_viewDir.x, _viewDir.z) * Mathf.Rad2Deg:F0} " +
                          $"found={_viewFound} reach={reach:F0} height={height:F0} pitch={_finalPitch:F1} anchor={_endAnchor}");
            }
            else if (poolCenter.HasValue)
            {
                reach = Mathf.Max(reach, poolR * 1.25f);
                height = Mathf.Max(height, poolR * 0.6f);
            }

            // The companion lifts its head when the framing reaches it.
            foreach (var rival in UnityEngine.Object.FindObjectsByType<RivalWyrm>(
                FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (rival.Role == RivalWyrm.WildRole.Companion) { _companion = rival; break; }
            }
            if (_companion != null)
                _companion.BeginRest(anchor + _viewDir * 14f + Vector3.Cross(Vector3.up, _viewDir) * 6f,
                                     anchor + _viewDir * 70f);

            var flat = _camOrigPos - anchor;
            _startHeight = flat.y;
            flat.y = 0f;
            _startDistance = Mathf.Max(4f, flat.magnitude);
            float headBearing = Mathf.Atan2(_viewDir.x, _viewDir.z) * Mathf.Rad2Deg;
            // If the camera sits directly above the head, there is no horizontal offset to read a
            // yaw from. In that case the start falls back to the end yaw, behind the Wyrm.
            _startYaw = flat.sqrMagnitude > 0.001f ? Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg
                                                   : headBearing + 180f;
            _endYaw = headBearing + 180f; // camera behind the Wyrm, nose forward in the shot
            _endDistance = reach;
            _endHeight = height;

            StartCoroutine(Run());
        }

        IEnumerator Run()
        {
            while (!Step(Time.deltaTime)) yield return null;
        }

        bool Step(float dt)
        {
            if (_finished) return true;
            // Checked before the skip input is read, so a skip that completes on this frame ends
            // the scene on the next Step.
            if (_t >= TotalDuration || _skipAll) { Finish(); return true; }

            // Hold E 0.75 s to skip everything. A key already held when the
            // scene starts must be released first.
            if (!Input.GetKey(KeyCode.E)) { _skipReleased = true; _skipHeld = 0f; }
            else if (_skipReleased && _t > 1f) _skipHeld += dt;
            if (_skipHeld >= 0.75f) _skipAll = true;

            Tick(_t);
            _t += dt;
            return false;
        }

        /// <summary>
        /// The bearing the settled shot looks down. Bearings within 60 degrees
        /// either side of the landing bearing are tried; a bearing is kept only
        /// when both targets sit inside the lens and some eye height sees every
        /// target. Small turns and low eyes score best, and metal lakes near
        /// the frame edge cost score.
        /// </summary>
        Vector3 ChooseView(Vector3 center, Vector3 plot, Vector3 pool,
                           float reach, float halfH, ref float height)
        {
            var bearing = _landingDir;
            float best = float.NegativeInfinity;
            float bestHeight = height;
            _viewFound = false;
            // Tries 25 bearings in 5 degree steps across ±60 degrees. The 150 here must match the
            // landing bearing set in Begin.
            for (float turn = -60f; turn <= 60f; turn += 5f)
            {
                var dir = Quaternion.Euler(0f, 150f + turn, 0f) * Vector3.forward;
                var eye = center - dir * reach;
                float Bearing(Vector3 p)
                {
                    var d = p - eye;
                    d.y = 0f;
                    return UnityEngine.Mathf.Abs(Vector3.SignedAngle(dir, d, Vector3.up));
                }
                float plotB = Bearing(plot), poolB = Bearing(pool);
                // Both targets must sit inside the lens with a margin.
                if (plotB > halfH - 8f || poolB > halfH - 8f)
                    continue;
                // Headroom for every target plus rim samples either side and
                // in front of each.
                var side = Vector3.Cross(Vector3.up, dir) * _gardenEdge;
                float headroom = ClearHeight(
                    eye,
                    new[] { plot, pool, plot + side, plot - side, pool + side, pool - side,
                            plot - dir * _gardenEdge, pool - dir * _gardenEdge },
                    height, reach);
                if (headroom < 0f) continue; // no height on this bearing clears both targets
                // The second term is always zero or negative because headroom never falls below
                // height. Each extra metre of eye height costs 0.4, and each degree of turn costs
                // 0.5.
                float score = -Mathf.Abs(turn) * 0.5f - (headroom - height) * 0.4f; // prefer small turns and low eyes
                // A metal lake near the edge of the frame costs score.
                foreach (var lake in MetalLake.Live)
                {
                    if (lake == null) continue;
                    Vector3 wp = lake.transform.position - eye;
                    wp.y = 0f;
                    if (wp.magnitude > 600f) continue; // only lakes near the clearing
                    float lakeB = Bearing(lake.transform.position);
                    // A lake within 10 degrees outside the half-angle, or anywhere inside it,
                    // costs 2 points per degree it sits inside that widened edge.
                    if (lakeB < halfH + 10f) score -= (halfH + 10f - lakeB) * 2f;
                }
                // Only bearings that pass both the lens and headroom checks reach this point. If
                // none does, the landing bearing is returned with the incoming height, and
                // _viewFound stays false.
                if (score > best)
                {
                    best = score;
                    bearing = dir;
                    bestHeight = headroom;
                    _viewFound = true;
                }
            }
            height = bestHeight;
            return bearing;
        }

        /// <summary>
        /// The lowest eye height, from <paramref name="height"/> up, above
        /// <paramref name="eyeXZ"/> from which the settled shot sees every
        /// target over the ash surface and past basalt. Returns -1 when none
        /// in range sees every target.
        /// </summary>
        float ClearHeight(Vector3 eyeXZ, Vector3[] targets, float height, float reach)
        {
            // With no terrain to test against, every bearing is treated as clear at the starting
            // height.
            if (_terrain == null)
                return height;
            const float pad = 6f, standingClear = 4f;
            // Heights count from the higher of the two clearing rims.
            float rim = Mathf.Max(targets[0].y, targets[1].y);
            // Climbs in 6 metre steps up to 90% of the reach. A start height above that returns -1
            // straight away.
            for (float h = height; h <= reach * 0.9f; h += pad)
            {
                float eyeY = _terrain.SampleAshSurface(eyeXZ.x, eyeXZ.z);
                if (rim + h < eyeY + 6f) continue; // eye nearly at ground level
                // A layer mask for layer 8 only. Every basalt check below uses it.
                int basaltMask = 256;
                var eye = new Vector3(eyeXZ.x, rim + h, eyeXZ.z);
                if (Physics.CheckSphere(eye, standingClear, basaltMask))
                    continue;
                // Ground and basalt must fall away in front of the eye toward
                // the first target.
                var away = targets[0] - eye;
                away.y = 0f;
                away.Normalize();
                bool wildClear = true;
                for (float t = 8f; t <= 40f && wildClear; t += 8f)
                {
                    var p = eye + away * t;
                    float y = _terrain.SampleAshSurface(p.x, p.z);
                    // Over the 8 to 40 metre samples, the ground must sit at least 10 metres below
                    // the eye, plus 15% of the distance. Basalt is tested over that same drop.
                    if (y > eye.y - 10f - t * 0.15f || Physics.Raycast(new Vector3(p.x, eye.y, p.z), Vector3.down, 10f + t * 0.15f, basaltMask))
                        wildClear = false;
                }
                if (!wildClear) continue;
                bool Sees(Vector3 target)
                {
                    const float sampleSpacing = 0.5f;
                    // Look at a point just above the ground at the target.
                    target.y = _terrain.SampleAshSurface(target.x, target.z) + 1.5f;
                    // Basalt in the line of sight blocks the target.
                    if (Physics.Linecast(eye, target, basaltMask))
                        return false;
                    for (int i = 1; i < 32; i++)
                    {
                        var p = Vector3.Lerp(eye, target, i / 32f);
                        // The sight line must clear the ash by half a metre at all 31 interior
                        // samples. Grazing the ground counts as blocked.
                        if (_terrain.SampleAshSurface(p.x, p.z) > p.y - sampleSpacing)
                            return false;
                    }
                    return true;
                }
                int hits = 0;
                foreach (var target in targets)
                    if (Sees(target)) hits++;
                if (hits == targets.Length)
                    return h;
            }
            return -1f;
        }

        Vector3 EyeAt(float pull)
        {
            float yaw = Mathf.LerpAngle(_startYaw, _endYaw, pull) * Mathf.Deg2Rad;
            float dist = Mathf.Lerp(_startDistance, _endDistance, pull);
            float height = Mathf.Lerp(_startHeight, _endHeight, pull);
            // The eye circles the Wyrm as the clearing comes into view, settling
            // behind it in the final bearing, and its foothold moves to the
            // clearing on the way.
            var eye = Vector3.Lerp(_anchor, _endAnchor, pull)
                      + new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw)) * dist
                      + Vector3.up * height;
            if (_terrain != null)
                eye.y = Mathf.Max(eye.y, _terrain.SampleAshSurface(eye.x, eye.z) + 3f);
            return eye;
        }

        void Tick(float t)
        {
            // The ground closes over the gathering beds as presentation.
            ResourceGathering.Active?.AdvanceClosingGrowth(Mathf.SmoothStep(0f, 1f,
                Mathf.InverseLerp(3f, 13f, t)));

            if (_controller != null && !_released)
            {
                // For the first 2.5 s the Wyrm is braked through scripted input. After that,
                // scripting is cleared, the controller is switched off, and it stays off.
                if (t < ControlHandoffSeconds)
                    WyrmController.Scripted = new WyrmController.ScriptedControls { Brake = true };
                else
                {
                    WyrmController.Scripted = null;
                    _controller.enabled = false;
                    _released = true;
                }
            }

            float pull = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / CameraPullSeconds));
            // The HUDs fade fully over the first 2 s, which is faster than the 10 s pull.
            foreach (var (cg, vis, _) in _hudFades)
                if (cg != null) cg.alpha = vis * (1f - Mathf.Clamp01(t / 2f));

            var eye = EyeAt(pull);

            // The Wyrm's head, drawn toward the companion while it shows and
            // toward the clearing as the pull completes.
            Vector3 head = _controller != null ? _controller.HeadPosition : _anchor;
            if (_companion != null && !_companion.Hidden)
                head = Vector3.Lerp(head, _companion.transform.position, 0.35f);
            head = Vector3.Lerp(head, _endAnchor, 0.5f * pull); // settle on the clearing

            var target = Quaternion.LookRotation(((head + Vector3.up * 1.5f) - eye).normalized, Vector3.up);

            // Final framing: along the view bearing, pitched by the final pitch.
            var right = Vector3.Cross(Vector3.up, _viewDir).normalized;
            var final = Quaternion.LookRotation(Quaternion.AngleAxis(_finalPitch, right) * _viewDir, Vector3.up);
            // The turn toward the final bearing runs from 7 s to 11 s. The camera position
            // completes its pull at 10 s.
            float ramp = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - SkywardAt) / SkywardSeconds));
            var aim = Quaternion.Slerp(target, final, ramp);
            _cam.transform.position = eye;
            // Blends from the starting rotation by the pull itself, so the first frame keeps the
            // camera's own view.
            _cam.transform.rotation = Quaternion.Slerp(_camOrigRot, aim, pull);
            _cam.fieldOfView = Mathf.Lerp(_camOrigFov, FinalFov, pull);

            var trails = DescentTrails.Active;
            var endEye = EyeAt(1f);
            // Each one-shot event fires once, on the first Tick at or after its time. A large
            // frame step still fires it, only late.
            if (t >= TrailsAt && !_trailsSent)
            {
                _trailsSent = true;
                var ridgePoint = endEye + _viewDir * 430f;
                trails?.BurstOverRidge(endEye, _viewDir, 3, _terrain?.SampleAshSurface(ridgePoint.x, ridgePoint.z));
            }
            if (t >= FlashAt && !_flashed)
            {
                _flashed = true;
                // The flash sits 230 metres past the clearing along the view line and 30 metres
                // above the ash there.
                var sun = endEye + _viewDir * (Vector3.Distance(endEye, _endAnchor) + FlashDistance);
                sun.y = (_terrain != null ? _terrain.SampleAshSurface(sun.x, sun.z) : endEye.y) + 30f;
                trails?.Flash(sun, 90f);
            }
            if (t >= HeadLiftAt && !_lifted)
            {
                _lifted = true;
                _companion?.LiftHead();
            }
        }

        void OnDestroy() => Finish(false);

        void Finish(bool invokeCallback = true)
        {
            // Finish can be reached from Play's catch block, from Step, and from OnDestroy. The
            // flag makes the second and later calls do nothing.
            if (_finished) return;
            _finished = true;
            if (_controller != null)
            {
                if (!_released) WyrmController.Scripted = null;
                // Stays disabled after the scene.
                _controller.enabled = false;
            }
            // Settle the camera on the framing's final pose when the rest has
            // played out. An interrupted scene puts the camera back as it began
            // and hands it back to the orbit camera.
            if (_cam != null && invokeCallback && _controller != null)
            {
                // Re-fires any one-shot event that has not yet run, and applies the final pose.
                Tick(TotalDuration); // final frame lands at full weight
            }
            else if (_cam != null)
            {
                _cam.transform.position = _camOrigPos;
                _cam.transform.rotation = _camOrigRot;
                _cam.fieldOfView = _camOrigFov;
                if (_followCam != null) _followCam.enabled = _followCamWasEnabled;
            }
            foreach (var (cg, vis, created) in _hudFades)
            {
                if (cg == null) continue;
                cg.alpha = vis;
                if (created) Destroy(cg);
            }
            _hudFades.Clear();
            // Copied to a local before the object is destroyed. The callback is invoked last,
            // after the camera and HUDs have been put back.
            var done = _onDone;
            if (Application.isPlaying) Destroy(gameObject);   // safe during OnDestroy unload
            else DestroyImmediate(gameObject);                 // EditMode tests
            if (invokeCallback) done?.Invoke();
        }
        readonly System.Collections.Generic.List<(CanvasGroup, float, bool)> _hudFades = new();
    }
}
