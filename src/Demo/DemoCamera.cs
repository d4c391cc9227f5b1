using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Cinder.Demo
{
    /// <summary>The demo track's own camera. It eases toward the latest camera key — a fixed shot
    /// or an offset that follows the wyrm's head — keeps itself above the ash surface, forces the
    /// surface fog look every frame, and adds a trauma-driven shake after landings.</summary>
    public sealed class DemoCamera : MonoBehaviour
    {
        const float MinHeightAboveSurface = 1.5f;
        const float RotationEaseGain = 2.5f;
        const float DefaultFov = 55f;
        const float DefaultNear = 0.3f;
        const float DefaultFar = 3000f;

        /// <summary>The dedicated camera the demo track drives. Disabled while released.</summary>
        public Camera Cam;

        WyrmController _wyrm;
        ITerrain _terrain;
        Camera _mainCam;
        FollowCamera _mainFollow;

        CameraKey _key;
        bool _hasKey;
        bool _snapNext;
        Vector3 _posVelocity;
        float _fovVelocity;

        /// <summary>Shake trauma: raised by landing impulses, decaying back to rest.</summary>
        float _trauma;
        int _lastSeenReentrySeq;

        /// <summary>The camera's position and rotation before shake.</summary>
        Vector3 _basePos;
        Quaternion _baseRot = Quaternion.identity;

        /// <summary>Builds the rig's own camera at the main camera's pose and look, then takes the
        /// frame: the main camera and its FollowCamera stay disabled until Release. The rig camera
        /// is not tagged MainCamera, so the main camera keeps its tag for the hand back.</summary>
        public static DemoCamera Create(Camera mainCam, WyrmController wyrm, ITerrain terrain)
        {
            var go = new GameObject("DemoCamera");
            var rig = go.AddComponent<DemoCamera>();
            rig.Cam = go.AddComponent<Camera>();
            rig.Cam.fieldOfView = DefaultFov;
            rig.Cam.nearClipPlane = DefaultNear;
            rig.Cam.farClipPlane = DefaultFar;
            // The game's grade (PostStack's global volume) applies to the demo frame too.
            rig.Cam.GetUniversalAdditionalCameraData().renderPostProcessing = true;
            rig._wyrm = wyrm;
            rig._terrain = terrain;
            rig._mainCam = mainCam;
            if (mainCam != null)
            {
                go.transform.SetPositionAndRotation(mainCam.transform.position, mainCam.transform.rotation);
                rig.Cam.clearFlags = mainCam.clearFlags;
                rig.Cam.backgroundColor = mainCam.backgroundColor;
                rig._mainFollow = mainCam.GetComponent<FollowCamera>();
                if (rig._mainFollow != null) rig._mainFollow.enabled = false;
                mainCam.enabled = false;
            }
            rig._basePos = go.transform.position;
            rig._baseRot = go.transform.rotation;
            return rig;
        }

        /// <summary>Disables the rig camera and hands control back to the main camera and its
        /// FollowCamera.</summary>
        public void Release()
        {
            // Each camera is null-checked so release still restores whatever is available.
            if (Cam != null) Cam.enabled = false;
            if (_mainFollow != null) _mainFollow.enabled = true;
            if (_mainCam != null) _mainCam.enabled = true;
            // Disabling the component only stops Unity messages; the director also stops calling
            // Tick after release.
            enabled = false;
        }

        /// <summary>Installs the latest key. A zero-ease key snaps.</summary>
        public void Apply(CameraKey key)
        {
            _key = key;
            _hasKey = true;
            // The snap is latched, so it takes effect on the next Tick even if a later key in the
            // same frame has an ease.
            if (key.EaseSeconds <= 0f) _snapNext = true;
        }

        /// <summary>Per-frame update (after the director has seen this frame's keys).</summary>
        public void Tick(float dt)
        {
            // Fog and trauma update even before any key arrives, so the look is forced from the
            // first frame.
            ForceSurfaceLook();
            UpdateTrauma(dt);
            if (!_hasKey || Cam == null) return;

            ResolveTarget(out var targetPos, out var lookPoint);
            targetPos = ClampAboveSurface(targetPos);
            // A key Fov of 1 or less means keep the current field of view.
            float targetFov = _key.Fov > 1f ? _key.Fov : Cam.fieldOfView;

            if (_snapNext || _key.EaseSeconds <= 0f)
            {
                _snapNext = false;
                _posVelocity = Vector3.zero;
                _fovVelocity = 0f;
                _basePos = targetPos;
                Cam.fieldOfView = targetFov;
                _baseRot = AimRotation(lookPoint, 1f);
            }
            else
            {
                var smoothed = Vector3.SmoothDamp(_basePos, targetPos, ref _posVelocity,
                    _key.EaseSeconds, Mathf.Infinity, dt);
                // Clamped again after smoothing because the eased path can dip below the surface
                // between two clamped targets.
                _basePos = ClampAboveSurface(smoothed);
                Cam.fieldOfView = Mathf.SmoothDamp(Cam.fieldOfView, targetFov, ref _fovVelocity,
                    _key.EaseSeconds, Mathf.Infinity, dt);
                // Frame-rate independent easing: with gain 2.5, a 1 s ease and a 0.02 s frame, t
                // is about 0.049 per frame.
                _baseRot = AimRotation(lookPoint, 1f - Mathf.Exp(-dt * RotationEaseGain / _key.EaseSeconds));
            }

            ApplyShake();
        }

        /// <summary>Decays trauma toward rest and converts fresh
        /// <see cref="WyrmController.ReentrySeq"/> landing impulses into stage-graded trauma.</summary>
        void UpdateTrauma(float dt)
        {
            if (_wyrm == null) return;
            if (_wyrm.ReentrySeq != _lastSeenReentrySeq)
            {
                _lastSeenReentrySeq = _wyrm.ReentrySeq;
                var arr = CinderConfig.StageLandingTrauma;
                // The growth stage is clamped into the table, so stages beyond its end reuse the
                // last entry.
                int si = Mathf.Clamp(_wyrm.GrowthStage, 0, arr.Length - 1);
                _trauma = Mathf.Clamp01(_trauma + arr[si]);
            }
            // Trauma decays at 1.2 per second, so a full value of 1 settles in under a second.
            _trauma = Mathf.Max(0f, _trauma - 1.2f * dt);
        }

        /// <summary>Adds a Perlin position and rotation jitter, scaled by the squared trauma, around
        /// the rest pose.</summary>
        void ApplyShake()
        {
            // Squaring keeps small trauma nearly still: trauma 0.5 gives a quarter of the full 0.6
            // m and 4 degree shake.
            float t2 = _trauma * _trauma;
            if (t2 <= 0f)
            {
                transform.SetPositionAndRotation(_basePos, _baseRot);
                return;
            }

            // Distinct offsets give each axis its own noise channel so the axes do not move in
            // step.
            float n = Time.time * 18f;
            Vector3 posOffset = new Vector3(
                (Mathf.PerlinNoise(n, 0f) - 0.5f) * 2f,
                (Mathf.PerlinNoise(n + 71f, 0f) - 0.5f) * 2f,
                (Mathf.PerlinNoise(n + 149f, 0f) - 0.5f) * 2f) * (0.6f * t2);

            float degrees = 4f * t2;
            Vector3 eulerOffset = new Vector3(
                (Mathf.PerlinNoise(n + 211f, 0f) - 0.5f) * 2f,
                (Mathf.PerlinNoise(n + 271f, 0f) - 0.5f) * 2f,
                (Mathf.PerlinNoise(n + 337f, 0f) - 0.5f) * 2f) * degrees;

            Quaternion jitter = Quaternion.Euler(eulerOffset.x, eulerOffset.y, eulerOffset.z);
            transform.SetPositionAndRotation(_basePos + posOffset, _baseRot * jitter);
        }

        void ResolveTarget(out Vector3 position, out Vector3 lookPoint)
        {
            if (_key.Follow)
            {
                if (_wyrm == null)
                {
                    // With no wyrm, a follow key holds the current pose.
                    position = _basePos;
                    lookPoint = _basePos + _baseRot * Vector3.forward;
                    return;
                }
                var head = _wyrm.HeadPosition;
                // Offsets are aligned with the wyrm's own heading (x starboard, z forward).
                DemoCamera.HeadingFrame(_wyrm.HeadForward, out var forward, out var right);
                var off = _key.FollowOffset;
                position = head + right * off.x
                           + Vector3.up * off.y
                           + forward * off.z;
                lookPoint = head;
                return;
            }
            position = _key.Position;
            lookPoint = _key.LookAt;
        }

        /// <summary>Eases from the resting rotation toward aiming at <paramref name="lookPoint"/>,
        /// so key changes glide instead of popping. t=1 aims hard.</summary>
        Quaternion AimRotation(Vector3 lookPoint, float t)
        {
            var to = lookPoint - _basePos;
            // A look point on top of the camera has no direction, so the previous rotation is
            // kept.
            if (to.sqrMagnitude < 1e-4f) return _baseRot;
            var aim = Quaternion.LookRotation(to.normalized, Vector3.up);
            return t >= 1f ? aim : Quaternion.Slerp(_baseRot, aim, Mathf.Clamp01(t));
        }

        /// <summary>World camera position clamped so the camera sits at least
        /// <see cref="MinHeightAboveSurface"/> above the ash surface.</summary>
        Vector3 ClampAboveSurface(Vector3 p)
        {
            if (_terrain == null) return p;
            float floor = _terrain.SampleAshSurface(p.x, p.z) + MinHeightAboveSurface;
            if (p.y < floor) p.y = floor;
            return p;
        }

        void ForceSurfaceLook()
        {
            RenderSettings.fogDensity = AtmosphereController.SurfaceFogDensity;
            RenderSettings.fogColor = AtmosphereController.SurfaceFogColor;
            // Global shader value cleared every frame so underwater effects never show through the
            // demo camera.
            Shader.SetGlobalFloat(CamSubmergedId, 0f); // the rig never renders as submerged
        }

        /// <summary>World-aligned view frame from the wyrm's heading: forward is the horizontal
        /// projection of the head forward (falls back to world +Z when it points straight up or
        /// down), right the matching Cross(Up, forward) side.</summary>
        internal static void HeadingFrame(Vector3 headForward, out Vector3 forward, out Vector3 right)
        {
            forward = new Vector3(headForward.x, 0f, headForward.z);
            forward = forward.sqrMagnitude > 1e-6f ? forward.normalized : Vector3.forward;
            // Cross(up, forward) gives the right-hand side in Unity's left-handed frame: forward
            // +Z yields right +X.
            right = Vector3.Cross(Vector3.up, forward);
        }

        static readonly int CamSubmergedId = Shader.PropertyToID("_CamSubmerged");
    }
}
