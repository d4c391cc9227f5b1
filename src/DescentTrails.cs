/*
 * Runs a small pool of sky streaks and a one-off landing flash, all animated from Update. Init
 * builds four hidden LineRenderers and schedules automatic launches. Launch, Burst and
 * BurstOverRidge claim free pool slots by setting end points, a duration and a negative start
 * delay. Update then moves a fixed-length segment from From to To while fading it in and out.
 * Flash builds a camera-facing quad on first use, and Update also animates its growth, alpha and
 * ambient-light boost. Every random value comes from one shared xorshift state, so the order of
 * launches decides the sequence.
 */
using UnityEngine;

namespace Cinder
{
    // Mid-descent sky effect: each trail is a long thin white line that
    // fades in high in the sky, drifts down and forward across the descent
    // area, then fades out again.
    public sealed class DescentTrails : MonoBehaviour
    {
        /// <summary>
        /// The material tint uses this colour as is; the per-line vertex colours copy it and
        /// replace its alpha every frame.
        /// </summary>
        static readonly Color TrailColor = new Color(0.92f, 0.95f, 1f, 1f);
        /// <summary>
        /// Seconds between automatic launches, picked uniformly in this range after each one.
        /// </summary>
        const float IntervalMin = 20f, IntervalMax = 35f;
        /// <summary>
        /// Base trail lifetime, scaled per launch by a random 0.85–1.15 (0.85–1.05 for ridge
        /// bursts).
        /// </summary>
        const float TrailSeconds = 7f;
        /// <summary>
        /// Fixed world-space length of the drawn segment behind the moving head.
        /// </summary>
        const float TrailLength = 110f;
        /// <summary>
        /// Forward distance of an automatic trail's end point at distanceScale 1; its start sits at
        /// 55% of this.
        /// </summary>
        const float FarDistance = 900f;
        /// <summary>
        /// Start height of automatic trails before a random ±15% spread.
        /// </summary>
        const float SkyHeight = 620f;
        /// <summary>
        /// End height above the origin for automatic trails, and above groundY for ridge bursts.
        /// </summary>
        const float DropHeight = 40f;

        /// <summary>
        /// One pool slot. T counts up from a negative delay, and the slot frees itself once T
        /// reaches Seconds.
        /// </summary>
        sealed class Trail
        {
            public LineRenderer Line;
            public Vector3 From, To;
            public float T, Seconds;
            public bool Live;
        }
        /// <summary>
        /// Pool size caps how many trails run at once; a launch that finds no free slot is dropped.
        /// </summary>
        const int MaxTrails = 4;

        /// <summary>
        /// Set by Attach and cleared in OnDestroy only if it still points at this instance.
        /// </summary>
        public static DescentTrails Active { get; private set; }

        Material _mat;
        float _nextAt;
        /// <summary>
        /// Xorshift state; it must stay non-zero, since a zero state would make Next01 return 0
        /// forever.
        /// </summary>
        uint _rng;
        Vector3 _landingDir;
        readonly Trail[] _trails = new Trail[MaxTrails];

        /// <summary>
        /// Creates a child object with this component, initialises it at once and makes it the
        /// Active instance.
        /// </summary>
        public static DescentTrails Attach(Transform parent)
        {
            var go = new GameObject("DescentTrails");
            go.transform.SetParent(parent, false);
            var d = go.AddComponent<DescentTrails>();
            d.Init();
            DescentTrails.Active = d;
            return d;
        }

        /// <summary>
        /// The materials were created with HideAndDontSave, so they are not cleaned up with the
        /// object and must be destroyed here.
        /// </summary>
        void OnDestroy()
        {
            if (DescentTrails.Active == this) DescentTrails.Active = null;
            if (_mat != null) Destroy(_mat);
            if (_flashMat != null) Destroy(_flashMat);
        }

        void Init()
        {
            // Mixes the configured seed into a fixed constant; the fallback keeps the state
            // non-zero.
            _rng = (uint)(0x51ED27A3 ^ CinderConfig.Seed);
            if (_rng == 0) _rng = 0x51ED27A3;
            // Trails are laid out along a fixed 150° bearing.
            _landingDir = (Quaternion.Euler(0f, 150f, 0f) * Vector3.forward).normalized;

            // One additive material is shared by all four lines. It is null if the shader is
            // missing, and then the lines keep their default material.
            _mat = TransparentUnlit(TrailColor, additive: true);
            for (int i = 0; i < MaxTrails; i++)
            {
                var go = new GameObject("Trail" + i);
                go.transform.SetParent(transform, false);
                var lr = go.AddComponent<LineRenderer>();
                lr.positionCount = 2;
                // Positions are absolute, so moving the parent does not move the trails.
                lr.useWorldSpace = true;
                // Tapered line: wide at the tail, thin at the head.
                lr.widthCurve = AnimationCurve.Linear(0f, 5f, 1f, 0.5f);
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                if (_mat != null) lr.material = _mat;
                // Lines start hidden; Update enables each one only after its trail's delay has run
                // out.
                lr.enabled = false;
                _trails[i] = new Trail { Line = lr };
            }
            // The first automatic launch comes 6 s after initialisation.
            _nextAt = Time.time + 6f;

            // Every flash returns the ambient light to this value captured at init.
            _ambientBaseline = RenderSettings.ambientLight;
        }

        // Launches several trails in a row, each delayed a little more.
        public void Burst(int count, float distanceScale)
        {
            // Example: count 3 gives delays of 0, 0.35 and 0.7 s. When fewer slots are free, the
            // later launches are skipped.
            for (int i = 0; i < count; i++)
                Launch(distanceScale, delay: i * 0.35f);
        }

        // Launches trails spread sideways ahead of the eye, descending
        // from above toward the ground (or just above the eye).
        public void BurstOverRidge(Vector3 eye, Vector3 landingDir, int count,
            float? groundY = null)
        {
            // End height is 40 above the given ground, or 30 above the eye when no ground is
            // given.
            float dropY = groundY.HasValue ? groundY.Value + DropHeight : eye.y + 30f;
            landingDir.y = 0f;
            landingDir.Normalize();
            // Horizontal unit vector perpendicular to the flattened landing direction, used for
            // the sideways spread.
            Vector3 cross = Vector3.Cross(Vector3.up, landingDir);
            for (int i = 0; i < count; i++)
            {
                // Claims the first free slot; when none is left, the rest of the burst is
                // abandoned.
                Trail tr = null;
                for (int t = 0; t < MaxTrails; t++)
                    if (!_trails[t].Live)
                    {
                        tr = _trails[t];
                        break;
                    }
                if (tr == null) return; // all busy
                // Centres the trails on the view line at 95-unit spacing, plus a jitter between
                // -20 and 20. For example, count 3 gives -95, 0 and 95 before jitter.
                float c = (i - (count - 1) * 0.5f) * 95f + Mathf.Lerp(-20f, IntervalMin, Next01());
                // Each trail starts 500 ahead, 300 above the eye and 25% further out sideways, so
                // the trails converge slightly as they fall toward 430 ahead.
                tr.From = eye + landingDir * 500f + cross * (c * 1.25f) + Vector3.up * 300f;
                tr.To = eye + landingDir * 430f + cross * c;
                tr.To.y = dropY;
                // negative T = start delay
                tr.T = -i * 0.6f;
                tr.Seconds = TrailSeconds * Mathf.Lerp(0.85f, 1.05f, Next01());
                tr.Live = true;
            }
        }

        // ---- Landing flash ----
        // Brief bright radial flash, up to 1.2s, that also lifts the ambient
        // light and then settles it back to its baseline.
        Transform _flashQuad;
        Material _flashMat;
        float _flashT = -1f;
        Color _ambientBaseline;
        float _flashMaxSize = 140f;

        // Soft radial white disc with alpha falling off toward the edge.
        static Texture2D SoftDisc()
        {
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false)
                { hideFlags = HideFlags.HideAndDontSave };
            t.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // Maps the pixel centre to -0.5..0.5. r is 0 in the middle and 1 at the edge
                    // midpoints, so the corners (r about 1.41) come out fully transparent.
                    float ux = (x + 0.5f) / 64f - 0.5f, uy = (y + 0.5f) / 64f - 0.5f;
                    float r = Mathf.Sqrt(ux * ux + uy * uy) * 2f;
                    // The exponent 1.8 softens the falloff: r 0.5 gives an alpha of about 0.29.
                    float a = Mathf.Pow(Mathf.Clamp01(1f - r), 1.8f);
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            // Uploads without mipmaps and drops the CPU-side copy, so the pixels cannot be read
            // back afterwards.
            t.Apply(false, true);
            return t;
        }

        // Transparent URP Unlit material, additive or alpha-blended.
        public static Material TransparentUnlit(Color color, bool additive)
        {
            // Returns null when the shader is unavailable; both callers check for null before
            // assigning the material.
            var sh = Shader.Find("Universal Render Pipeline/Unlit");
            if (sh == null) { Debug.LogError("[DescentTrails] URP Unlit shader not found"); return null; }
            var m = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
            // Transparent surface type; the matching blend factors, depth writes and keywords are
            // set explicitly alongside it.
            m.SetFloat("_Surface", 1);
            m.SetFloat("_Blend", additive ? 2f : 0f);   // URP Unlit Blend mode: Additive (=2) / Alpha (=0)
            m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            m.SetFloat("_DstBlend", additive ? (float)UnityEngine.Rendering.BlendMode.One
                                             : (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            // With no depth writes, overlapping transparent pieces blend. With culling off, a line
            // or quad shows from either side.
            m.SetFloat("_ZWrite", 0f); m.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT"); m.DisableKeyword("_ALPHATEST_ON"); m.EnableKeyword("_ALPHABLEND_ON");
            m.SetColor("_BaseColor", color); m.renderQueue = 3000;
            return m;
        }

        void Update()
        {
            float now = Time.time;
            // An automatic launch uses full distance and no delay, then schedules the next one
            // 20–35 s later.
            if (now >= _nextAt)
            {
                Launch(1f, 0f);
                _nextAt = now + Mathf.Lerp(IntervalMin, IntervalMax, Next01());
            }

            float dt = Time.deltaTime;
            for (int i = 0; i < MaxTrails; i++)
            {
                var tr = _trails[i];
                if (!tr.Live) continue;
                tr.T += dt;
                // The trail is still in its start delay, so it stays hidden.
                if (tr.T < 0f) continue;
                float u = tr.T / tr.Seconds;
                // Lifetime is over: free the slot and hide the line.
                if (u >= 1f) { tr.Live = false; tr.Line.enabled = false; continue; }
                if (!tr.Line.enabled) tr.Line.enabled = true;
                Vector3 head = Vector3.Lerp(tr.From, tr.To, u);
                Vector3 dir = (tr.To - tr.From).normalized;
                // Index 0 is the tail, TrailLength behind the head along the travel direction, so
                // the width curve's wide end and startColor apply to the tail.
                tr.Line.SetPosition(0, head - dir * TrailLength);
                tr.Line.SetPosition(1, head);
                // Fades in over the first sixth of life and out over the last quarter. For
                // example, u 0.1 gives 0.6, u 0.5 gives 1 and u 0.9 gives 0.4.
                float a = Mathf.Min(1f, Mathf.Min(u * 6f, (1f - u) * 4f));
                Color c = TrailColor;
                c.a = a;
                // tail is 4x dimmer than the head
                tr.Line.startColor = c * 0.25f;
                tr.Line.endColor = c;
            }

            // ---- landing flash (up to 1.2s) ----
            if (_flashT >= 0f && _flashQuad != null)
            {
                _flashT += dt;
                // A negative _flashT means no flash is running; u runs from 0 to 1 over 1.2 s.
                float u = _flashT / 1.2f;
                if (u >= 1f)
                {
                    _flashT = -1f;
                    _flashQuad.gameObject.SetActive(false);
                    RenderSettings.ambientLight = _ambientBaseline;
                }
                else
                {
                    // ease-out expand, billboarded toward the main camera
                    float grow = 0.5f;
                    // Square-root easing grows fast, then slows. At u 0.5 it is about 71% of the
                    // way, which is about 101 units with the default 140.
                    float scale = Mathf.Lerp(8f, _flashMaxSize, Mathf.Pow(u, grow));
                    _flashQuad.localScale = Vector3.one * scale;
                    Camera cam = Camera.main;
                    if (cam != null)
                        _flashQuad.rotation = Quaternion.LookRotation(
                            _flashQuad.position - cam.transform.position, Vector3.up);
                    // Alpha ramps up over the first 15%, then falls linearly to 0. For example, u
                    // 0.575 gives 0.5.
                    float a = u < 0.15f ? (u / 0.15f)
                                        : 1f - (u - 0.15f) / 0.85f;
                    if (_flashMat != null)
                        _flashMat.SetColor("_BaseColor", new Color(1f, 0.97f, 0.9f, a));
                    // At peak alpha the ambient light moves 35% of the way toward white.
                    RenderSettings.ambientLight = Color.Lerp(
                        _ambientBaseline, Color.white, a * 0.35f);
                }
            }
        }

        /// <summary>One bright radial flash around `near`, ~1.2s, using an
        /// additive soft disc; the ambient light is lifted during the flash
        /// and restored afterwards.</summary>
        public void Flash(Vector3 near, float maxSize = 140f)
        {
            // Calling this again while a flash runs restarts it at the new position and size.
            _flashMaxSize = maxSize;
            // The quad and its material are built on the first call and reused after that.
            if (_flashQuad == null)
            {
                var go = new GameObject("LandingFlash");
                go.transform.SetParent(transform, false);
                var mf = go.AddComponent<MeshFilter>();
                mf.sharedMesh = PrimitiveMeshFactory.BuildQuadXY(new Vector2(1f, 1f));
                var mr = go.AddComponent<MeshRenderer>();
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _flashMat = TransparentUnlit(Color.white, additive: true);
                if (_flashMat != null)
                {
                    // drawn after the regular transparent queue
                    _flashMat.renderQueue = 3001;
                    // Soft radial set as the material's own _BaseMap.
                    _flashMat.SetTexture("_BaseMap", SoftDisc());
                    mr.material = _flashMat;
                }
                _flashQuad = go.transform;
            }
            _flashQuad.position = near;
            _flashQuad.gameObject.SetActive(true);
            _flashT = 0f;
        }

        /// <summary>
        /// Automatic trails are placed around the world origin along the fixed bearing, not around
        /// this object or the camera.
        /// </summary>
        void Launch(float distanceScale, float delay)
        {
            Trail tr = null;
            for (int i = 0; i < MaxTrails; i++)
                if (!_trails[i].Live)
                {
                    tr = _trails[i];
                    break;
                }
            if (tr == null) return; // all busy: skip this one, no burst

            Vector3 cross = Vector3.Cross(Vector3.up, _landingDir);
            // Sideways offset of the end point, between -260 and 260. The start is 1.6 times
            // further out, so the trails drift inward as they fall.
            float c = Mathf.Lerp(-260f, 260f, Next01());
            // Example at distanceScale 1: the trail starts 495 ahead at about 527 to 713 high and
            // ends 900 ahead at a height of 40.
            float d = FarDistance * distanceScale;
            tr.From = _landingDir * (d * 0.55f) + cross * (c * 1.6f)
                      + Vector3.up * (SkyHeight * Mathf.Lerp(0.85f, 1.15f, Next01()));
            tr.To = _landingDir * d + cross * c + Vector3.up * DropHeight;
            // A negative T keeps the trail hidden until Update has added up delay seconds.
            tr.T = -delay;
            tr.Seconds = TrailSeconds * Mathf.Lerp(0.85f, 1.15f, Next01());
            tr.Live = true;
        }

        float Next01()
        {
            // Xorshift32 step with shifts 13, 17 and 5; the result is scaled by 2^-32 into the
            // 0..1 range.
            uint s = _rng; s ^= s << 13; s ^= s >> 17; s ^= s << 5; _rng = s;
            return s * (1f / 4294967296f);
        }
    }
}
