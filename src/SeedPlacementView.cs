using System;
using System.Collections.Generic;
using Cinder.Flow;
using UnityEngine;
using UnityEngine.UI;

namespace Cinder
{
    /// <summary>
    /// The two-stage seeding view: a set of flat preview discs shown from an
    /// overhead camera.
    ///
    /// State machine: Stage.Soil (one concentrated disc or three scattered
    /// discs along the rotate axis; A/D rotate, W/S spread) → E → if willVest,
    /// Stage.Water (pool chain along its own axis; A/D rotate, W/S water share
    /// dial) → E → the single confirm. Without willVest the soil confirm is
    /// final and the water share is 0.
    ///
    /// This class only PREVIEWS and REPORTS: onConfirm receives the
    /// SeedingOutcome once, then the view destroys itself.
    ///
    /// Soil discs are tinted earth-green, water discs a faint blue-grey, so
    /// the two channels read as distinct patch families.
    /// </summary>
    public sealed class SeedPlacementView : MonoBehaviour
    {
        // ---- geometry ----

        private const float FlightHeight = 120f;
        /// <summary>
        /// Heavily smoothed flight: SmoothDamp approaches the overhead target over roughly this
        /// many seconds.
        /// </summary>
        private const float FlightSmoothTime = 1.1f;
        private const float LookSmoothRate = 3f;

        private const float RotateDegPerSec = 70f;
        private const float SpreadPerSec = 0.6f;
        private const float ScatterThreshold = 0.5f;

        // Concentrated = one carcass-centered disc
        // (spread01 >= ScatterThreshold flips Scattered)
        private const float ConcentratedRadius = 24f;
        // Scattered = 3 discs of this radius along the axis
        private const float ScatteredRadius = 10f;

        private const int DiscSegments = 28;
        /// <summary>
        /// This must be at least ScatteredDistances.Length. ApplyPreview shows only the first
        /// MaxPatches cells, and RecomputePatches adds one per distance.
        /// </summary>
        private const int MaxPatches = 3;

        // WATER STAGE — pool chain + water-share dial
        private const int MaxWaterPools = 4;          // pools at dial 1.0
        /// <summary>
        /// The chain step is 14 × 1.6 = 22.4 m, so neighbouring pools of radius 14 overlap.
        /// </summary>
        private const float WaterPoolRadius = 14f;    // meters — small per-pool footprint
        private const float WaterSharePerSec = 0.6f;  // dial slew
        private const float WaterChainSpacingFactor = 1.6f;  // × WaterPoolRadius

        // Wake splat added at the carcass when the view begins.
        private const float WakeSplatRadius = 40f;
        private const float WakeSplatStrength = 1f;

        // ---- hints ----
        private const string SoilHintText = "A/D rotate . W/S spread . E confirm soil";
        private const string WaterHintText = "A/D rotate pool chain . W/S dial water share . E confirm";

        // ---- state ----

        private Vector3 _carcassPos;
        private ITerrain _terrain;
        private Camera _cam;
        private Action<SeedingOutcome> _onConfirm;

        private Stage _stage;

        // LIVE PLACEMENT VALUES
        private bool _willVest;
        private float _directionDeg;
        private float _spread01;
        private float _waterDirectionDeg;
        private float _waterShare01;

        // Created lazily on entering Stage.Water — no water discs exist until then.
        private readonly GameObject[] _waterDiscs = new GameObject[MaxWaterPools];
        /// <summary>
        /// This guards BuildWaterPreviewDiscs so that entering the water stage more than once never
        /// duplicates the discs.
        /// </summary>
        private bool _waterDiscsBuilt;

        private Vector3 _camVelocity;  // SmoothDamp state
        private WakeSystem _wakeSystem;
        private readonly List<RunPersistence.SoilCell> _current = new List<RunPersistence.SoilCell>(MaxPatches);
        private readonly List<RunPersistence.WaterCell> _currentWater = new List<RunPersistence.WaterCell>(MaxWaterPools);

        // HINT HUD: text at screen bottom, built by BuildHintHud; only its
        // text changes at EnterWaterStage.
        private Text _hintText;
        private bool _confirmed;
        private readonly GameObject[] _discs = new GameObject[MaxPatches];

        private enum Stage
        {
            Soil,
            Water
        }

        /// <summary>
        /// Spawns the view, flies the camera to this carcass's overhead
        /// position, and begins the Soil stage. onConfirm fires ONCE with the
        /// SeedingOutcome at the final E.
        /// </summary>
        public static SeedPlacementView Begin(
            Vector3 carcassPos, ITerrain terrain, Camera cam,
            bool willVest, Action<SeedingOutcome> onConfirm)
        {
            var go = new GameObject("SeedPlacementView");
            var view = go.AddComponent<SeedPlacementView>();
            view.Init(carcassPos, terrain, cam, willVest, onConfirm);
            return view;
        }

        private void Init(Vector3 carcassPos, ITerrain terrain, Camera cam,
            bool willVest, Action<SeedingOutcome> onConfirm)
        {
            _carcassPos = carcassPos;
            _terrain = terrain;
            _cam = cam;
            _willVest = willVest;
            _onConfirm = onConfirm;
            // This may find no WakeSystem, and the ?. then skips the splat.
            _wakeSystem = UnityEngine.Object.FindAnyObjectByType<WakeSystem>();
            _wakeSystem?.AddSplat(_carcassPos, WakeSplatRadius, WakeSplatStrength);

            // The discs must exist before ApplyPreview, which indexes _discs directly.
            BuildPreviewDiscs();
            RecomputePatches();
            ApplyPreview();

            // HUD — mounted as a child of this view's own GameObject, so it
            // goes away with the view.
            BuildHintHud();
            SetHint(SoilHintText);
        }

        private void BuildPreviewDiscs()
        {
            var mat = BuildPreviewMaterial();
            var mesh = BuildUnitDisc(DiscSegments);
            for (int i = 0; i < MaxPatches; i++)
            {
                var go = new GameObject("SeedPreviewDisc" + i);
                go.transform.SetParent(transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = go.AddComponent<MeshRenderer>();
                if (mat != null) mr.sharedMaterial = mat;
                go.SetActive(false);
                _discs[i] = go;
            }
        }

        // WATER discs — coloured differently from soil. Separate material +
        // separate GameObject array.
        private void BuildWaterPreviewDiscs()
        {
            if (_waterDiscsBuilt)
                return;

            _waterDiscsBuilt = true;
            var mat = BuildWaterPreviewMaterial();
            var mesh = BuildUnitDisc(DiscSegments);
            for (int i = 0; i < MaxWaterPools; i++)
            {
                var go = new GameObject("WaterPreviewDisc" + i);
                go.transform.SetParent(transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = go.AddComponent<MeshRenderer>();
                if (mat != null) mr.sharedMaterial = mat;
                go.SetActive(false);
                _waterDiscs[i] = go;
            }
        }

        private static Material BuildPreviewMaterial()
        {
            // Shader.Find returns null if this shader is not in the build. Callers then leave the
            // renderer on its default material.
            var sh = Shader.Find("Universal Render Pipeline/Unlit");
            if (sh == null)
            {
                Debug.LogError("[Cinder] URP Unlit shader not found; seed placement preview will be invisible.");
                return null;
            }

            var mat = new Material(sh)
            {
                name = "SeedPreviewMat",
                hideFlags = HideFlags.HideAndDontSave
            };

            // Transparent + double-sided: the disc reads as a translucent
            // stencil over the ground, not an opaque decal.
            mat.SetFloat("_Surface", 1f); // Transparent
            // These are URP Lit/Unlit property names and keywords. Setting _Surface alone does not
            // switch the blend state, so all of them are set together.
            mat.SetFloat("_Blend", 0f);
            mat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            mat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            mat.SetFloat("_ZWrite", 0f);
            // Culling is off, so the winding of BuildUnitDisc never hides the disc from above.
            mat.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
            mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            mat.DisableKeyword("_ALPHATEST_ON");
            mat.EnableKeyword("_ALPHABLEND_ON");
            mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;

            // Soil tint; alpha 0.35 keeps the terrain legible underneath.
            mat.SetColor("_BaseColor", new Color(0.42f, 0.5f, 0.38f, 0.35f));
            return mat;
        }

        // WATER channel — same translucent render language as the soil
        // stencil above, bluer tint.
        private static Material BuildWaterPreviewMaterial()
        {
            var sh = Shader.Find("Universal Render Pipeline/Unlit");
            if (sh == null)
            {
                Debug.LogError("[Cinder] URP Unlit shader not found; water seeding preview will be invisible.");
                return null;
            }

            var mat = new Material(sh)
            {
                name = "WaterPreviewMat",
                hideFlags = HideFlags.HideAndDontSave
            };

            // Transparent + double-sided: the disc reads as a translucent
            // WATER stencil over the ground, not an opaque decal.
            mat.SetFloat("_Surface", 1f); // Transparent
            mat.SetFloat("_Blend", 0f);
            mat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            mat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            mat.SetFloat("_ZWrite", 0f);
            mat.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
            mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            mat.DisableKeyword("_ALPHATEST_ON");
            mat.EnableKeyword("_ALPHABLEND_ON");
            mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;

            // A dusty blue-grey at the same 0.35 alpha as the soil disc.
            mat.SetColor("_BaseColor", new Color(0.35f, 0.55f, 0.75f, 0.35f));
            return mat;
        }

        private static Mesh BuildUnitDisc(int segments)
        {
            var verts = new Vector3[segments + 1];
            // This is a triangle fan around vertex 0 with radius 1, so the transform scale equals
            // the world radius.
            verts[0] = Vector3.zero;
            for (int i = 0; i < segments; i++)
            {
                float a = i / (float)segments * Mathf.PI * 2f;
                verts[i + 1] = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            }
            var tris = new int[segments * 3];
            int ti = 0;
            for (int i = 0; i < segments; i++)
            {
                int a = i + 1;
                // The modulo wraps the last triangle back to rim vertex 1.
                int b = (i + 1) % segments + 1;
                tris[ti++] = 0; tris[ti++] = b; tris[ti++] = a;
            }

            var mesh = new Mesh { name = "SeedPreviewDisc" };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        // ---- hint HUD ---------------------------------------------------

        private void BuildHintHud()
        {
            var canvasGo = new GameObject("SeedPlacementHintHUD");
            canvasGo.transform.SetParent(transform, false);
            var canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            var scaler = canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // Scales evenly between width and height against a 1080p reference.
            scaler.matchWidthOrHeight = 0.5f;
            canvasGo.AddComponent<GraphicRaycaster>();

            var textGo = new GameObject("HintText", typeof(RectTransform));
            textGo.transform.SetParent(canvasGo.transform, false);
            _hintText = textGo.AddComponent<Text>();
            _hintText.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            _hintText.fontSize = 22;
            _hintText.alignment = TextAnchor.MiddleCenter;
            _hintText.color = new Color(1f, 1f, 1f, 0.85f);
            _hintText.horizontalOverflow = HorizontalWrapMode.Overflow;
            _hintText.verticalOverflow = VerticalWrapMode.Overflow;

            var rt = (RectTransform)textGo.transform;
            rt.anchorMin = new Vector2(0.5f, 0f);
            rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.anchoredPosition = new Vector2(0f, 80f);
            rt.sizeDelta = new Vector2(1200f, 60f);
        }

        private void SetHint(string text)
        {
            if (_hintText != null)
                _hintText.text = text;
        }

        // ---- per-frame --------------------------------------------------

        private void Update()
        {
            // While input is blocked the camera flight pauses too, since the early return skips
            // UpdateCameraFlight.
            if (GameFlow.RunInputBlocked)
                return;

            // Destroy takes effect only at the end of the frame. This flag stops a second E press
            // from firing onConfirm again before then.
            if (_confirmed)
                return;

            float dt = Time.deltaTime;
            UpdateCameraFlight(dt);

            switch (_stage)
            {
                case Stage.Soil:
                    UpdateSoilInput(dt);
                    // E is read after this frame's rotate/spread input has been applied, so the
                    // confirmed cells include it.
                    if (Input.GetKeyDown(KeyCode.E))
                    {
                        if (_willVest)
                            EnterWaterStage();
                        else
                            ConfirmNoWater();
                    }
                    break;

                case Stage.Water:
                    UpdateWaterInput(dt);
                    if (Input.GetKeyDown(KeyCode.E))
                        ConfirmWithWater();
                    break;
            }
        }

        private void UpdateCameraFlight(float dt)
        {
            if (_cam == null)
                return;

            Vector3 target = _carcassPos + Vector3.up * FlightHeight;
            _cam.transform.position = Vector3.SmoothDamp(
                _cam.transform.position, target, ref _camVelocity, FlightSmoothTime);

            Quaternion down = Quaternion.LookRotation(Vector3.down, Vector3.forward);
            // Frame-rate independent easing: alpha = 1 - e^(-3·dt), about 0.049 at 60 fps and
            // 0.095 at 30 fps.
            float lookAlpha = 1f - Mathf.Exp(-LookSmoothRate * dt);
            _cam.transform.rotation = Quaternion.Slerp(_cam.transform.rotation, down, lookAlpha);
        }

        private void UpdateSoilInput(float dt)
        {
            bool changed = false;
            if (Input.GetKey(KeyCode.A)) { _directionDeg -= RotateDegPerSec * dt; changed = true; }
            if (Input.GetKey(KeyCode.D)) { _directionDeg += RotateDegPerSec * dt; changed = true; }
            if (Input.GetKey(KeyCode.W))
            {
                float before = _spread01;
                // changed is set only when the clamped value actually moves, so holding W at 1
                // does not rebuild the patches every frame.
                _spread01 = Mathf.Clamp01(_spread01 + SpreadPerSec * dt);
                if (_spread01 != before) changed = true;
            }
            if (Input.GetKey(KeyCode.S))
            {
                float before = _spread01;
                _spread01 = Mathf.Clamp01(_spread01 - SpreadPerSec * dt);
                if (_spread01 != before) changed = true;
            }

            if (!changed)
                return;

            RecomputePatches();
            ApplyPreview();
        }

        private void UpdateWaterInput(float dt)
        {
            bool changed = false;
            if (Input.GetKey(KeyCode.A)) { _waterDirectionDeg -= RotateDegPerSec * dt; changed = true; }
            if (Input.GetKey(KeyCode.D)) { _waterDirectionDeg += RotateDegPerSec * dt; changed = true; }
            if (Input.GetKey(KeyCode.W))
            {
                float before = _waterShare01;
                _waterShare01 = Mathf.Clamp01(_waterShare01 + WaterSharePerSec * dt);
                if (_waterShare01 != before) changed = true;
            }
            if (Input.GetKey(KeyCode.S))
            {
                float before = _waterShare01;
                _waterShare01 = Mathf.Clamp01(_waterShare01 - WaterSharePerSec * dt);
                if (_waterShare01 != before) changed = true;
            }

            if (!changed)
                return;

            RecomputeWaterPools();
            ApplyWaterPreview();
        }

        /// <summary>True before generation 12: until then, placed cells are
        /// kept clear of the final bowl at (256, 256).</summary>
        private static bool ReserveActive => RunPersistence.Data.generation < 12;

        /// <summary>
        /// Moves p radially out to the bowl edge plus cellRadius. For example, p = (270, y, 256)
        /// with cellRadius 10 gives minD 60 and d 14, so p is pushed to (316, y, 256). y is kept.
        /// </summary>
        private static Vector3 KeepClearOfFinalBowl(Vector3 p, float cellRadius)
        {
            if (!ReserveActive) return p;
            const float bowlX = 256f;
            const float bowlZ = 256f;
            const float buffer = 50f;  // circle-circle clearance around the final bowl
            float dx = p.x - bowlX;
            float dz = p.z - bowlZ;
            float minD = buffer + cellRadius;
            float d = Mathf.Sqrt(dx * dx + dz * dz);
            if (d >= minD)
                return p;
            // Degenerate (dead center): push straight along +x.
            Vector2 dir = d > 0.0001f ? new Vector2(dx, dz) / d : new Vector2(1f, 0f);
            return new Vector3(
                bowlX + dir.x * minD,
                p.y,
                bowlZ + dir.y * minD);
        }

        private bool Scattered => _spread01 >= ScatterThreshold;

        // The soil footprint FROM THE CARCASS: Concentrated = the one disc's
        // radius; Scattered = the farthest disc's center plus its radius.
        // Water pool 1 is chained off this edge.
        private float SoilFootprintRadius
        {
            get
            {
                if (!Scattered)
                    return ConcentratedRadius;
                // Scattered gives 55 + 10 = 65 m, concentrated gives 24 m. This relies on the last
                // distance being the largest.
                return ScatteredDistances[ScatteredDistances.Length - 1] + ScatteredRadius;  // farthest outward offset + disc radius
            }
        }

        private void RecomputePatches()
        {
            _current.Clear();

            // RotateDirection picks the AXIS for the scattered discs.
            float dirRad = _directionDeg * Mathf.Deg2Rad;
            // 0° points along +z and 90° along +x, with A/D turning the axis around the carcass.
            Vector3 axis = new Vector3(Mathf.Sin(dirRad), 0f, Mathf.Cos(dirRad));

            if (Scattered)
            {
                for (int i = 0; i < ScatteredDistances.Length; i++)
                {
                    Vector3 p = _carcassPos + axis * ScatteredDistances[i];
                    // Each disc is pushed clear on its own, so near the bowl the pushed discs can
                    // bunch or overlap.
                    p = KeepClearOfFinalBowl(p, ScatteredRadius);
                    _current.Add(new RunPersistence.SoilCell { x = p.x, z = p.z, radius = ScatteredRadius });
                }
                return;
            }

            Vector3 center = KeepClearOfFinalBowl(_carcassPos, ConcentratedRadius);
            _current.Add(new RunPersistence.SoilCell { x = center.x, z = center.z, radius = ConcentratedRadius });
        }

        // ---- water — pool chain + water-share dial ----------------------

        // Pool count is monotone in the share and never zero for share > 0.
        private int WaterPoolCount()
        {
            if (_waterShare01 <= 0f)
                return 0;
            // Count = ceil(share × 4): 0.01 gives 1, 0.3 gives 2, 0.75 gives 3, 1.0 gives 4.
            return Mathf.Clamp(Mathf.CeilToInt(_waterShare01 * MaxWaterPools), 1, MaxWaterPools);
        }

        // Pool chain along the water axis: pool 1 center = carcass + axis *
        // (soil footprint + pool radius), every next pool one
        // WaterPoolRadius * WaterChainSpacingFactor step further.
        private void RecomputeWaterPools()
        {
            _currentWater.Clear();
            int count = WaterPoolCount();
            if (count == 0)
                return;

            float dirRad = _waterDirectionDeg * Mathf.Deg2Rad;
            Vector3 axis = new Vector3(Mathf.Sin(dirRad), 0f, Mathf.Cos(dirRad));

            // Example: scattered soil gives a first pool at 65 + 14 = 79 m, then 101.4, 123.8 and
            // 146.2 m. Concentrated soil starts at 24 + 14 = 38 m.
            float firstOffset = SoilFootprintRadius + WaterPoolRadius;
            float spacing = WaterPoolRadius * WaterChainSpacingFactor;

            for (int i = 0; i < count; i++)
            {
                Vector3 p = _carcassPos + axis * (firstOffset + i * spacing);
                p = KeepClearOfFinalBowl(p, WaterPoolRadius);
                _currentWater.Add(new RunPersistence.WaterCell { x = p.x, z = p.z, radius = WaterPoolRadius });
            }
        }

        private void ApplyPreview()
        {
            for (int i = 0; i < MaxPatches; i++)
            {
                if (i >= _current.Count)
                {
                    _discs[i].SetActive(false);
                    continue;
                }

                var p = _current[i];
                float h = _terrain.SampleAshSurface(p.x, p.z);
                // The disc sits 0.15 m above the sampled surface so the ground does not swallow
                // it.
                _discs[i].transform.position = new Vector3(p.x, h + 0.15f, p.z);
                // A y scale of 1 has no effect on the flat disc.
                _discs[i].transform.localScale = new Vector3(p.radius, 1f, p.radius);
                _discs[i].SetActive(true);
            }
        }

        private void ApplyWaterPreview()
        {
            for (int i = 0; i < MaxWaterPools; i++)
            {
                if (i >= _currentWater.Count)
                {
                    _waterDiscs[i].SetActive(false);
                    continue;
                }

                var p = _currentWater[i];
                float h = _terrain.SampleAshSurface(p.x, p.z);
                _waterDiscs[i].transform.position = new Vector3(p.x, h + 0.15f, p.z);
                _waterDiscs[i].transform.localScale = new Vector3(p.radius, 1f, p.radius);
                _waterDiscs[i].SetActive(true);
            }
        }

        private void EnterWaterStage()
        {
            _stage = Stage.Water;
            // Seed water direction from the soil axis so the chain STARTS
            // pointing where the soil went; RotateDirection only moves it
            // from there.
            _waterDirectionDeg = _directionDeg;
            // The discs are built before ApplyWaterPreview, which indexes _waterDiscs directly.
            BuildWaterPreviewDiscs();
            RecomputeWaterPools();
            ApplyWaterPreview();
            SetHint(WaterHintText);
        }

        // ---- confirm — two paths, same fire-once contract ---------------

        private void ConfirmNoWater()
        {
            // The flag is set before the callback, so Update stays inert for the rest of this
            // frame even if the callback throws.
            _confirmed = true;
            var outcome = new SeedingOutcome
            {
                Soil = new List<RunPersistence.SoilCell>(_current),
                WaterShare01 = 0f
            };
            _onConfirm?.Invoke(outcome);
            Destroy(gameObject);
        }

        private void ConfirmWithWater()
        {
            _confirmed = true;
            var outcome = new SeedingOutcome
            {
                Soil = new List<RunPersistence.SoilCell>(_current),
                Water = new List<RunPersistence.WaterCell>(_currentWater),
                WaterShare01 = _waterShare01
            };
            _onConfirm?.Invoke(outcome);
            Destroy(gameObject);
        }

        // SOIL-STAGE SCATTER DISTANCES FROM CARCASS — fixed, one per disc.
        private static readonly float[] ScatteredDistances = { 15f, 35f, 55f };
    }
}
