/*
 * Layers an underground look over the scene while the camera is below the ash surface. It drives
 * exponential fog and a solid clear colour graded by depth, a ceiling that re-renders the terrain
 * mesh with its own shader, two camera-following cylindrical veils, and a dust particle field that
 * streams against the head's motion. It also passes data on to child dressing and floor
 * components. Attach builds all of these once through Initialize; after that the caller must call
 * Tick each frame with the frame time, the submerged flag and the wyrm state. Tick first records
 * the scene's fog and camera settings as the above-ground targets, then eases every blend with
 * frame-rate independent smoothing and forwards the results to the children and to two global
 * shader floats.
 */
using UnityEngine;
using UnityEngine.Rendering;
namespace Cinder
{
    public sealed class SubsurfaceView : MonoBehaviour
    {
        /// <summary>
        /// Camera depth below the ash surface, in metres, over which the medium colour and the
        /// global depth value run from 0 to 1; depths outside this range clamp to the ends.
        /// </summary>
        private const float DepthGradeShallowMeters = 6f;
        private const float DepthGradeDeepMeters = 22f;

        [Range(0.005f, 0.045f)]
        [Tooltip("Underground exponential-squared fog. Default retains 52% terrain contrast at 45 metres.")]
        public float MediumFogDensity = 0.018f;

        /// <summary>
        /// Per-second rates for the smoothing in Tick: each frame closes 1 - exp(-rate * dt) of the
        /// remaining gap, so 1.2 closes about 70% in one second and 2.2 about 89%, whatever the
        /// frame rate.
        /// </summary>
        private const float FogLerpSpeed        = 1.2f;
        private const float CamSubmergedLerpSpeed = 2.2f;

        /// <summary>
        /// Both veils share one unit-radius cylinder mesh scaled in X and Z by these radii; the
        /// inner veil is more opaque and has finer bands than the outer one.
        /// </summary>
        private const float StrataInnerRadius   = 45f;
        private const float StrataOuterRadius   = 90f;
        private const float StrataHeight        = 240f;
        private const int   StrataSides         = 28;
        private const float StrataInnerAlpha    = 0.25f;
        private const float StrataOuterAlpha    = 0.15f;
        private const float StrataInnerBandPeriod = 6f;
        private const float StrataOuterBandPeriod = 10f;
        private const float StrataInnerNoiseScale = 0.14f;
        private const float StrataOuterNoiseScale = 0.09f;

        /// <summary>
        /// Fixed light direction written once into the ceiling material as _GlowDirWS when the
        /// ceiling is built.
        /// </summary>
        private const float SunElevationDeg = 55f;  
        private const float SunAzimuthDeg   = 150f;

        /// <summary>
        /// Box the motes spawn in, centred on the camera because Tick moves the emitter there each
        /// frame.
        /// </summary>
        private const float MoteEmitterSizeX    = 30f;
        private const float MoteEmitterSizeY    = 20f;
        private const float MoteEmitterSizeZ    = 30f;
        /// <summary>
        /// At the full rate with the average 2.5 s lifetime, about 550 motes would be alive at
        /// once, so the 500 cap can limit density at top speed.
        /// </summary>
        private const float MoteMaxEmissionRate = 220f;
        private const int   MoteMaxParticles    = 500;
        private const float MoteLifetimeMin     = 1.5f;
        private const float MoteLifetimeMax     = 3.5f;
        private const float MoteStartSizeMin    = 0.05f;
        private const float MoteStartSizeMax    = 0.18f;
        private const float MoteDimGreyMin      = 0.12f;
        private const float MoteDimGreyMax      = 0.24f;
        private const int   MoteTexSize         = 32;

        private Camera           _cam;
        private Transform        _camT;
        private ITerrain         _terrain;

        /// <summary>
        /// Set by the first Tick; the four fields after it hold the fog and camera settings that
        /// Tick eases back to whenever the camera is not submerged.
        /// </summary>
        private bool             _baselineCached;
        private float            _origFogDensity;
        private Color            _origFogColor;
        private Color            _origClearColor;
        private CameraClearFlags _origClearFlags;
        /// <summary>
        /// 0 above ground and 1 fully submerged, eased toward the flag; published as _CamSubmerged
        /// and used to keep the veils visible while they fade out.
        /// </summary>
        private float            _camSubmergedSmoothed;

        private Transform      _ceilingT;
        private MeshRenderer   _ceilingRenderer;
        private Material       _ceilingMat;

        private Transform            _motesT;
        private ParticleSystem       _motes;
        private ParticleSystem.EmissionModule        _motesEmission;
        private ParticleSystem.VelocityOverLifetimeModule _motesVelocity;

        private Transform      _strataInnerT;
        private Transform      _strataOuterT;
        private MeshRenderer   _strataInnerRenderer;
        private MeshRenderer   _strataOuterRenderer;

        private UndergroundDressing _dressing;
        private BedrockFloorView    _floor;

        private float    _depth01Smoothed;
        /// <summary>
        /// Head position from the previous Tick, used for a finite-difference velocity;
        /// _havePrevHead stays false until the first Tick, so no velocity is computed against the
        /// zero vector.
        /// </summary>
        private Vector3  _prevHeadPos;
        private bool     _havePrevHead;

        /// <summary>
        /// Medium colour at 6 m depth and at 22 m or deeper; Tick blends between the two by depth.
        /// </summary>
        private static readonly Color MediumColorShallow =
            new Color(0.20f, 0.13f, 0.075f);
        private static readonly Color MediumColorDeep =
            new Color(0.100f, 0.090f, 0.100f);
        /// <summary>
        /// Property ids are cached once so the per-frame SetGlobalFloat calls skip the string
        /// lookup.
        /// </summary>
        private static readonly int CamSubmergedId      =
            Shader.PropertyToID("_CamSubmerged");
        private static readonly int UndergroundDepth01Id =
            Shader.PropertyToID("_UndergroundDepth01");

        /// <summary>
        /// Creates a standalone object; the ceiling, motes, veils and dressing are built as its
        /// children.
        /// </summary>
        public static SubsurfaceView Attach(Camera cam, ITerrain terrain)
        {
            var go = new GameObject("SubsurfaceView");
            var v  = go.AddComponent<SubsurfaceView>();
            v.Initialize(cam, terrain);
            return v;
        }

        /// <summary>
        /// The camera must not be null, since its transform is read at once. _terrain is assigned
        /// before the builds because the dressing and floor receive it.
        /// </summary>
        private void Initialize(Camera cam, ITerrain terrain)
        {
            _cam         = cam;
            _camT        = cam.transform;
            _terrain     = terrain;

            BuildCeiling();
            BuildMotes();
            BuildStrataVeils();
            BuildDressing();
            _floor = BedrockFloorView.Attach(transform, _terrain);
        }

        public void Tick(float dt, bool submerged, IWyrmState wyrm)
        {
            // The baseline is captured on the first Tick rather than in Initialize, so fog or
            // camera changes made between Attach and the first frame become the above-ground
            // target.
            if (!_baselineCached)
            {
                _origFogDensity  = RenderSettings.fogDensity;
                _origFogColor    = RenderSettings.fogColor;
                _origClearColor  = _cam != null ? _cam.backgroundColor : Color.black;
                _origClearFlags  = _cam != null ? _cam.clearFlags      : CameraClearFlags.Skybox;
                _baselineCached = true;
            }

            // Example: at 60 fps, dt = 0.0167 gives tFog ≈ 0.020 and tSubmerg ≈ 0.036 of the
            // remaining gap per frame.
            float tFog     = 1f - Mathf.Exp(-FogLerpSpeed   * dt);
            float tSubmerg = 1f - Mathf.Exp(-CamSubmergedLerpSpeed * dt);

            _camSubmergedSmoothed = Mathf.Lerp(
                _camSubmergedSmoothed,
                submerged ? 1f : 0f,
                tSubmerg);
            Shader.SetGlobalFloat(CamSubmergedId, _camSubmergedSmoothed);

            float tDepth = 1f - Mathf.Exp(-FogLerpSpeed * dt);
            // Positive when the camera is below the ash surface at its own X and Z; above the
            // surface the value is negative and depth01 clamps to 0.
            float camRelBedY =
                _terrain.SampleAshSurface(_camT.position.x, _camT.position.z)
                - _camT.position.y;
            // Example: 14 m below the surface gives (14 - 6) / (22 - 6) = 0.5; 3 m gives 0 and 30
            // m gives 1.
            float depth01 =
                Mathf.InverseLerp(DepthGradeShallowMeters, DepthGradeDeepMeters, camRelBedY);
            _depth01Smoothed = Mathf.Lerp(_depth01Smoothed, depth01, tDepth);
            Shader.SetGlobalFloat(UndergroundDepth01Id, _depth01Smoothed);
            // The graded colour uses the unsmoothed depth01; the fog and clear-colour lerps below
            // supply the easing.
            Color graded = Color.Lerp(MediumColorShallow, MediumColorDeep,
                                      depth01);

            // Above ground the fog eases back to the cached baseline instead of snapping, so
            // surfacing fades the underground fog out.
            float   targetFogDensity = submerged ? MediumFogDensity : _origFogDensity;
            Color   targetFogColor   = submerged ? graded  : _origFogColor;

            RenderSettings.fogDensity = Mathf.Lerp(RenderSettings.fogDensity, targetFogDensity, tFog);
            RenderSettings.fogColor   = Color.Lerp(RenderSettings.fogColor,   targetFogColor,   tFog);

            if (_cam != null)
            {
                // The clear mode switches at once while the background colour is eased, so on
                // surfacing the original flags return immediately while the colour is still
                // blending back.
                _cam.clearFlags = submerged ? CameraClearFlags.SolidColor : _origClearFlags;
                Color targetClear = submerged ? graded : _origClearColor;
                _cam.backgroundColor = Color.Lerp(_cam.backgroundColor, targetClear, tFog);
            }

            Vector3 camPos = _camT.position;

            if (_ceilingRenderer != null)
            {
                // Rebound every frame, so the ceiling follows the terrain mesh, transform and wake
                // texture as they change; it shows only while submerged and when binding
                // succeeded.
                bool hasTerrainCeiling = BindTerrainCeiling();
                _ceilingRenderer.enabled = submerged && hasTerrainCeiling;
            }

            Vector3 headNow = wyrm.HeadPosition;
            // Finite difference of the head position: a 0.5 m move over dt = 0.02 gives 25 m/s
            // along that axis. The first Tick and near-zero dt give zero, avoiding a jump or a
            // division blow-up.
            Vector3 headVel = (_havePrevHead && dt > 1e-5f)
                ? (headNow - _prevHeadPos) / dt
                : Vector3.zero;
            _prevHeadPos = headNow;
            _havePrevHead = true;

            if (_motes != null)
            {
                // The emitter follows the camera, but particles simulate in world space, so motes
                // already spawned stay where they are as the camera moves.
                _motesT.position = camPos;

                bool underground = submerged;
                // The rate scales with the wyrm's speed: Speed01 = 0.5 gives 110 motes per second.
                // Above ground emission stops and existing motes live out their lifetime.
                _motesEmission.rateOverTime = underground
                    ? MoteMaxEmissionRate * wyrm.Speed01
                    : 0f;

                // Motes drift opposite to the head's motion, so they stream past the viewer while
                // the wyrm moves and hang still when it stops.
                Vector3 vAdv = -headVel;
                _motesVelocity.x = new ParticleSystem.MinMaxCurve(vAdv.x);
                _motesVelocity.y = new ParticleSystem.MinMaxCurve(vAdv.y);
                _motesVelocity.z = new ParticleSystem.MinMaxCurve(vAdv.z);
            }

            // After surfacing the veils stay on until the smoothed blend drops below 0.02, about
            // 1.8 s at rate 2.2 when starting from 1.
            bool strataShow = submerged || _camSubmergedSmoothed > 0.02f;
            if (_strataInnerRenderer != null)
            {
                _strataInnerRenderer.enabled = strataShow;
                _strataOuterRenderer.enabled = strataShow;
                if (strataShow)
                {
                    // Centred on the camera horizontally but pinned at Y = 0, so the veils'
                    // vertical extent stays fixed in the world.
                    _strataInnerT.position = new Vector3(camPos.x, 0f, camPos.z);
                    _strataOuterT.position = new Vector3(camPos.x, 0f, camPos.z);
                }
            }

            if (_dressing != null)
            {
                _dressing.Tick(submerged, _camSubmergedSmoothed, camPos);
            }

            if (_floor != null && _floor.isActiveAndEnabled)
            {
                _floor.Tick(submerged, camPos);
            }
        }

        /// <summary>
        /// Creates the ceiling with an empty MeshFilter that BindTerrainCeiling fills later. If the
        /// shader is missing, _ceilingMat stays null, BindTerrainCeiling returns false, and the
        /// ceiling is never enabled.
        /// </summary>
        private void BuildCeiling()
        {
            var go = new GameObject("AshCeiling");
            go.transform.SetParent(transform, false);
            _ceilingT = go.transform;

            go.AddComponent<MeshFilter>();
            _ceilingRenderer = go.AddComponent<MeshRenderer>();
            _ceilingRenderer.shadowCastingMode    = ShadowCastingMode.Off;
            _ceilingRenderer.receiveShadows       = false;
            _ceilingRenderer.lightProbeUsage      = LightProbeUsage.Off;
            _ceilingRenderer.reflectionProbeUsage = ReflectionProbeUsage.Off;

            var shader = Shader.Find("Cinder/AshCeiling");
            if (shader != null)
            {
                _ceilingMat = new Material(shader)
                {
                    hideFlags = HideFlags.HideAndDontSave
                };
                // Euler(55, 150, 0) tilts forward 55 degrees downward and turns it 150 degrees
                // around Y; negating the result gives a vector pointing up toward that light.
                Vector3 sunDir =
                    -(Quaternion.Euler(SunElevationDeg, SunAzimuthDeg, 0f)
                      * Vector3.forward);
                _ceilingMat.SetVector("_GlowDirWS",
                    new Vector4(sunDir.x, sunDir.y, sunDir.z, 0f));
                _ceilingRenderer.sharedMaterial = _ceilingMat;
            }
            else
            {
                Debug.LogError("[Cinder] Cinder/AshCeiling shader not found; ash ceiling disabled.");
            }

            // Hidden until Tick finds a submerged camera and a bound terrain mesh.
            _ceilingRenderer.enabled = false;
        }

        /// <summary>
        /// Returns true only when the terrain is an AshTerrainGenerator that has a mesh and the
        /// ceiling material exists. It then copies that mesh and its world position, rotation and
        /// lossy scale onto the ceiling.
        /// </summary>
        private bool BindTerrainCeiling()
        {
            if (!(_terrain is AshTerrainGenerator generator))
                return false;

            var terrainFilter = generator.GetComponent<MeshFilter>();
            if (terrainFilter == null || terrainFilter.sharedMesh == null || _ceilingMat == null)
                return false;

            _ceilingT.GetComponent<MeshFilter>().sharedMesh = terrainFilter.sharedMesh;
            _ceilingT.SetPositionAndRotation(
                terrainFilter.transform.position,
                terrainFilter.transform.rotation);
            _ceilingT.localScale = terrainFilter.transform.lossyScale;

            // Copies _WakeRT and _WakeRegion so the ceiling reads the same texture and region as
            // the terrain; without a terrain material, the values set earlier remain.
            var terrainMat = generator.AshMaterial;
            if (terrainMat != null)
            {
                _ceilingMat.SetTexture("_WakeRT", terrainMat.GetTexture("_WakeRT"));
                _ceilingMat.SetVector("_WakeRegion", terrainMat.GetVector("_WakeRegion"));
            }
            return true;
        }

        /// <summary>
        /// Sets up a looping, world-space system that emits nothing until Tick raises the rate.
        /// With zero start speed and gravity, the velocity-over-lifetime values written in Tick are
        /// the motes' only motion.
        /// </summary>
        private void BuildMotes()
        {
            var go = new GameObject("SubsurfaceMotes");
            go.transform.SetParent(transform, false);
            _motesT = go.transform;

            _motes = go.AddComponent<ParticleSystem>();

            var main = _motes.main;
            main.simulationSpace  = ParticleSystemSimulationSpace.World;
            main.playOnAwake      = false;
            main.loop             = true;
            main.maxParticles     = MoteMaxParticles;
            main.startSize        = new ParticleSystem.MinMaxCurve(
                MoteStartSizeMin, MoteStartSizeMax);
            main.startLifetime    = new ParticleSystem.MinMaxCurve(
                MoteLifetimeMin, MoteLifetimeMax);
            main.startSpeed       = new ParticleSystem.MinMaxCurve(0f);
            main.gravityModifier  = new ParticleSystem.MinMaxCurve(0f);
            // Random dim greys with a warm tilt, blue being 90% of red: for example 0.12, 0.114,
            // 0.108 at the dark end.
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(MoteDimGreyMin, MoteDimGreyMin * 0.95f, MoteDimGreyMin * 0.90f, 1f),
                new Color(MoteDimGreyMax, MoteDimGreyMax * 0.95f, MoteDimGreyMax * 0.90f, 1f));

            _motesEmission = _motes.emission;
            _motesEmission.enabled       = true;
            _motesEmission.rateOverTime  = new ParticleSystem.MinMaxCurve(0f);

            var shape = _motes.shape;
            shape.enabled   = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale     = new Vector3(
                MoteEmitterSizeX, MoteEmitterSizeY, MoteEmitterSizeZ);

            _motesVelocity = _motes.velocityOverLifetime;
            _motesVelocity.enabled = true;
            _motesVelocity.space   = ParticleSystemSimulationSpace.World;

            _motesVelocity.x = new ParticleSystem.MinMaxCurve(0f);
            _motesVelocity.y = new ParticleSystem.MinMaxCurve(0f);
            _motesVelocity.z = new ParticleSystem.MinMaxCurve(0f);

            var col = _motes.colorOverLifetime;
            col.enabled = true;
            // Alpha fades in over the first 15% of each lifetime and out over the last 15%, so
            // motes neither pop in nor out; the white colour keys leave the start colour
            // unchanged.
            var alphaKeys = new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(1f, 0.15f),
                new GradientAlphaKey(1f, 0.85f),
                new GradientAlphaKey(0f, 1f),
            };
            var colorKeys = new[]
            {
                new GradientColorKey(Color.white, 0f),
                new GradientColorKey(Color.white, 1f),
            };
            var grad = new Gradient();
            grad.SetKeys(colorKeys, alphaKeys);
            col.color = new ParticleSystem.MinMaxGradient(grad);

            var rend = _motes.GetComponent<ParticleSystemRenderer>();
            rend.renderMode            = ParticleSystemRenderMode.Billboard;
            rend.shadowCastingMode     = ShadowCastingMode.Off;
            rend.receiveShadows        = false;
            // Receives null when neither URP shader is found.
            rend.material              = BuildMoteMaterial();

            // Started explicitly because playOnAwake is off.
            _motes.Play();
        }

        /// <summary>
        /// If the shader is missing, no veils are created and the renderer fields stay null, which
        /// Tick checks before touching them.
        /// </summary>
        private void BuildStrataVeils()
        {
            var shader = Shader.Find("Cinder/StrataVeil");
            if (shader == null)
            {
                Debug.LogError("[Cinder] Cinder/StrataVeil shader not found; strata veils disabled.");
                return;
            }

            var cylinderMesh = PrimitiveMeshFactory.BuildCylinderY(
                1f, StrataHeight, StrataSides);

            _strataInnerT = BuildStrataLayer(
                cylinderMesh, shader,
                StrataInnerRadius, StrataInnerAlpha,
                StrataInnerBandPeriod, StrataInnerNoiseScale,
                out _strataInnerRenderer);

            _strataOuterT = BuildStrataLayer(
                cylinderMesh, shader,
                StrataOuterRadius, StrataOuterAlpha,
                StrataOuterBandPeriod, StrataOuterNoiseScale,
                out _strataOuterRenderer);
        }

        /// <summary>
        /// Builds one veil layer with its own material carrying its alpha, band period and noise
        /// scale. It starts disabled until Tick positions and shows it.
        /// </summary>
        private Transform BuildStrataLayer(
            Mesh unitCylinder, Shader shader,
            float radius, float alpha,
            float bandPeriod, float noiseScale,
            out MeshRenderer renderer)
        {
            var go = new GameObject("StrataVeil_r" + radius);
            go.transform.SetParent(transform, false);
            go.transform.position   = Vector3.zero;
            // Only X and Z are scaled: a radius of 45 makes the unit cylinder 45 m wide in radius
            // while its 240 m height stays unchanged.
            go.transform.localScale = new Vector3(radius, 1f, radius);

            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = unitCylinder;

            renderer = go.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode    = ShadowCastingMode.Off;
            renderer.receiveShadows       = false;
            renderer.lightProbeUsage      = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;

            var mat = new Material(shader)
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            mat.SetFloat("_BaseAlpha",   alpha);
            mat.SetFloat("_BandPeriod",  bandPeriod);
            mat.SetFloat("_NoiseScale",  noiseScale);

            renderer.sharedMaterial = mat;
            renderer.enabled        = false;

            return go.transform;
        }

        private void BuildDressing()
        {
            var go = new GameObject("UndergroundDressing");
            go.transform.SetParent(transform, false);
            _dressing = go.AddComponent<UndergroundDressing>();
            _dressing.Init(_terrain);
        }

        /// <summary>
        /// Prefers the URP particle unlit shader and falls back to URP Unlit; returns null if
        /// neither exists.
        /// </summary>
        private static Material BuildMoteMaterial()
        {
            var shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (shader == null)
            {
                Debug.LogError("[Cinder] URP Particles/Unlit shader not found; mote visuals degraded.");
                shader = Shader.Find("Universal Render Pipeline/Unlit");
                if (shader == null) return null;
            }

            {
                var m = new Material(shader)
                {
                    hideFlags = HideFlags.HideAndDontSave
                };
                // Sets up alpha-blended transparency: _Surface 1 selects transparent, _Blend 0
                // selects alpha blending, depth writes are off, _Cull 0 draws both faces, and the
                // queue moves to Transparent.
                m.SetFloat("_Surface",  1f);
                m.SetFloat("_Blend",    0f);
                m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                m.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                m.SetFloat("_ZWrite",   0f);
                m.SetFloat("_Cull",     0f);
                m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                m.DisableKeyword("_ALPHATEST_ON");
                m.EnableKeyword("_ALPHABLEND_ON");
                m.renderQueue = (int)RenderQueue.Transparent;

                // The dot goes into both mainTexture and _BaseMap, so whichever slot the chosen
                // shader reads picks it up.
                var softTex = BuildSoftDotTexture(MoteTexSize);
                m.mainTexture = softTex;
                m.SetTexture("_BaseMap", softTex);
                m.SetColor("_BaseColor", Color.white);

                return m;
            }
        }

        /// <summary>
        /// Builds a white texture whose alpha falls from near 1 at the centre to 0 at radius (size
        /// - 1) / 2 along a smoothstep curve; corners beyond that radius are fully clear.
        /// </summary>
        private static Texture2D BuildSoftDotTexture(int size)
        {
            var tex  = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name       = "SubsurfaceMoteSoftDot",
                wrapMode   = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };

            // For size 32 the centre is 15.5, between pixels, so the four central pixels share the
            // highest alpha, about 0.994.
            float cx = (size - 1) * 0.5f;
            float cy = (size - 1) * 0.5f;
            float maxR = cx;
            var px = new Color32[size * size];
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float dx = x - cx;
                float dy = y - cy;
                // Example: pixel (8, 15) lies 7.52 from the centre, so r ≈ 0.485, smoothstep gives
                // 0.478, alpha ≈ 0.522, and the stored byte is 133.
                float r  = Mathf.Sqrt(dx * dx + dy * dy) / maxR;
                float a  = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(r));
                byte  b  = (byte)Mathf.RoundToInt(a * 255f);
                px[y * size + x] = new Color32(255, 255, 255, b);
            }
            tex.SetPixels32(px);
            // No mipmaps are generated, matching the constructor's mip flag, and the pixels stay
            // readable on the CPU.
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            return tex;
        }
    }
}
