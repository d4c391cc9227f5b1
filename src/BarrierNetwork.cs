/*
 * Builds and runs one barrier network. Spawn creates the root at the centre, and AddComponent's
 * Awake registers it in a static live list. Build then lays out the pylon ring and the off-centre
 * generator with its ember strips, mast, collider, Edible and voice. Each frame while Active,
 * Update pulses the strip colour through a shared property block and polls the generator's Edible.
 * Once that Edible is consumed or gone, Drop runs once: it swaps in dead materials, tilts the
 * mast, stops the voice, flashes and raises Dropped. OnDestroy unregisters the network.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cinder
{
    // One demolishable strongpoint: a ring of 12 steel pylons at R=70 around a generator
    // 0-20 m off centre. Eating the generator drops the whole network (no partial
    // states): pylon tips go dead, the generator's ember strips go dead, the mast tilts,
    // the generator voice stops and a brief flash marks the drop.
    public sealed class BarrierNetwork : MonoBehaviour
    {
        /// <summary>
        /// Public radius of the horizontal disc that Contains and FindContaining treat as inside
        /// the barrier.
        /// </summary>
        public const float BarrierRingRadius = 70f;
        private const int PylonCount = 12;
        private const float PylonWidth = 0.5f;
        private const float PylonHeight = 7f;
        private const float PylonSinkMargin = 0.3f;
        private const float GeneratorOffsetMax = 20f; // max XZ distance of the generator from the ring centre. Min is 0.
        private const float GeneratorTowerHeight = 7f;
        private const float GeneratorSinkMargin = 0.4f;
        private const float EmberStripWidth = 0.15f;
        private const float EmberStripHeight = 2.5f;
        private const float EmberStripDepth = 0.08f;
        private const float EmberStripInset = 0.02f;
        /// <summary>
        /// Multipliers applied to EmberSignatureColor, so the strips swing between 0.8x and 1.4x of
        /// it.
        /// </summary>
        private const float EmberPulseMin = 0.8f;
        private const float EmberPulseMax = 1.4f;
        private const float EmberPulseHz = 0.35f; // ~2.9 s slow breath.
        private const float DropMastTiltDegrees = 15f;
        private const float GeneratorMassYield = 25f;
        private const float GeneratorWaterYield = 150f;
        private const float GeneratorRadius = 5f;
        private const float DepthClampMetersConst = 1.5f; // float literal, not const Vector3 - Vector3 is not a valid const expression type.
        private const float DropFlashIntensity = 8f;
        private const float DropFlashRange = 25f;
        private const float DropFlashLifetime = 0.18f;
        private static readonly Vector3 GeneratorBaseSize = new Vector3(4f, 1f, 4f);
        private static readonly Vector3 GeneratorMidSize = new Vector3(2.5f, 3f, 2.5f);
        private static readonly Vector3 GeneratorMastSize = new Vector3(0.6f, 3f, 0.6f);
        private static readonly Color DropFlashColor = new Color(1.4f, 1.3f, 1.1f); // brief white flash for the generator-death punctuation.
        /// <summary>
        /// Holds every network that has run Awake, active or dropped; FindContaining filters by
        /// Active.
        /// </summary>
        private static readonly List<BarrierNetwork> _live = new List<BarrierNetwork>(4);
        /// <summary>
        /// Components above 1 make this an HDR colour; it is shared by the active tip material, the
        /// core strip material and the pulse.
        /// </summary>
        private static readonly Color EmberSignatureColor = new Color(1.8f, 0.65f, 0.15f);
        private static readonly Color EmberDeadColor = new Color(0.08f, 0.07f, 0.07f);
        private static Material _tipActiveMat;
        private static Material _tipDeadMat;
        /// <summary>
        /// These materials are built once and shared by every network. The flag is set before the
        /// shader lookup, so a missing shader is logged once and later networks keep null
        /// materials, leaving renderers on their default.
        /// </summary>
        private static bool _tipMatsBuilt;
        private static Material _emberCoreMat;
        private static bool _emberCoreMatBuilt;
        /// <summary>
        /// The ring centre in world XZ, with .y holding world Z; Spawn sets it before Build, which
        /// offsets everything from it.
        /// </summary>
        private Vector2 _centerXZ;
        private MeshRenderer[] _pylonTipRenderers;
        private Edible _generatorEdible;
        // Generator ember strips + pulse state (set in BuildGenerator).
        private MeshRenderer[] _emberStripRenderers;
        private MaterialPropertyBlock _emberBlock;
        private float _emberPulsePhase;
        private Transform _mastTransform;
        // Voice bank "ambient/barrier" runs on the generator child while the network
        // stands; Drop() stops it.
        private const string VoiceBank = "ambient/barrier";
        private const float VoiceMinDistance = 8f;
        private const float VoiceMaxDistance = 120f;
        private const float VoiceVolume = 0.6f;
        private LandmarkVoice _generatorVoice;
        public float DepthClampMeters { get => DepthClampMetersConst; }

        public static IReadOnlyList<BarrierNetwork> Live { get => _live; }

        /// <summary>
        /// Returns the first active network, in registration order, whose ring disc covers the
        /// point's XZ; height is ignored. Returns null when none match.
        /// </summary>
        public static BarrierNetwork FindContaining(Vector3 worldPos)
        {
            for (int i = 0; i < _live.Count; i++)
                if (_live[i].Active && _live[i].Contains(worldPos)) return _live[i];
            return null;
        }

        /// <summary>
        /// Uses URP Unlit and its _BaseColor property; HideAndDontSave keeps the materials out of
        /// the scene and out of saving.
        /// </summary>
        private static void EnsureTipMaterials()
        {
            if (_tipMatsBuilt) return;
            _tipMatsBuilt = true;
            var shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null)
            {
                Debug.LogError("[Cinder] URP Unlit shader not found; barrier pylon tip materials unavailable.");
                return;
            }
            _tipActiveMat = new Material(shader) { name = "BarrierPylonTipActive", hideFlags = HideFlags.HideAndDontSave };
            _tipActiveMat.SetColor("_BaseColor", EmberSignatureColor);
            _tipDeadMat = new Material(shader) { name = "BarrierPylonTipDead", hideFlags = HideFlags.HideAndDontSave };
            _tipDeadMat.SetColor("_BaseColor", EmberDeadColor);
        }

        private static void EnsureEmberCoreMaterial()
        {
            if (_emberCoreMatBuilt) return;
            _emberCoreMatBuilt = true;
            var shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null)
            {
                Debug.LogError("[Cinder] URP Unlit shader not found; barrier generator emitter core material unavailable.");
                return;
            }
            _emberCoreMat = new Material(shader) { name = "BarrierGeneratorEmberCore", hideFlags = HideFlags.HideAndDontSave };
            _emberCoreMat.SetColor("_BaseColor", EmberSignatureColor);
        }

        // Raised once when this network goes down.
        public event Action Dropped;

        /// <summary>
        /// AddComponent runs Awake, registering the network, before _centerXZ is assigned.
        /// _centerXZ must be set before Build, because every pylon and the generator are placed
        /// relative to it. seedIndex varies the generator offset and pulse phase between networks.
        /// </summary>
        public static BarrierNetwork Spawn(Transform parent, ITerrain terrain, Vector2 centerXZ, int seedIndex)
        {
            var go = new GameObject("BarrierNetwork");
            go.transform.SetParent(parent, false);
            // The root sits at Y 0; each child samples its own terrain height.
            go.transform.position = new Vector3(centerXZ.x, 0f, centerXZ.y);
            var net = go.AddComponent<BarrierNetwork>();
            net._centerXZ = centerXZ;
            net.Build(terrain, seedIndex);
            return net;
        }

        private void Awake()
        {
            _live.Add(this);
        }

        private void OnDestroy()
        {
            _live.Remove(this);
        }

        /// <summary>
        /// Materials are built first because pylon tips and ember strips take them at creation.
        /// </summary>
        private void Build(ITerrain terrain, int seedIndex)
        {
            EnsureTipMaterials();
            EnsureEmberCoreMaterial();
            BuildPylons(terrain, seedIndex);
            BuildGenerator(terrain, seedIndex);
        }

        private void BuildPylons(ITerrain terrain, int seedIndex)
        {
            _pylonTipRenderers = new MeshRenderer[PylonCount];
            Material shaft = WorldMaterials.DarkMetal;
            Mesh shaftMesh = PrimitiveMeshFactory.BuildBox(new Vector3(0f, PylonHeight * 0.5f, 0f), new Vector3(PylonWidth, PylonHeight, PylonWidth));
            Mesh tipMesh = PrimitiveMeshFactory.BuildBox(Vector3.zero, new Vector3(0.7f, 0.7f, 0.7f));
            for (int i = 0; i < PylonCount; i++)
            {
                // Pylons are 30° apart starting on +X; for example, i = 3 gives 90°, which places
                // that pylon at centre + (0, 70) in XZ.
                float angle = i * (360f / PylonCount) * Mathf.Deg2Rad;
                Vector2 xz = _centerXZ + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * BarrierRingRadius;
                var pylonGo = new GameObject("Pylon" + i);
                pylonGo.transform.SetParent(transform, false);
                // With no terrain, the pylon stands at Y 0 and is not settled below.
                pylonGo.transform.position = new Vector3(xz.x, terrain != null ? terrain.SampleAshSurface(xz.x, xz.y) : 0f, xz.y);
                pylonGo.AddComponent<MeshFilter>().sharedMesh = shaftMesh;
                var shaftRenderer = pylonGo.AddComponent<MeshRenderer>();
                shaftRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                shaftRenderer.receiveShadows = true;
                if (shaft != null) shaftRenderer.sharedMaterial = shaft;
                var tipGo = new GameObject("Tip");
                tipGo.transform.SetParent(pylonGo.transform, false);
                // The tip cube is centred on the shaft top at 7 m, so it spans 6.65 to 7.35 m and
                // half of it rises above the shaft.
                tipGo.transform.localPosition = new Vector3(0f, PylonHeight, 0f);
                tipGo.AddComponent<MeshFilter>().sharedMesh = tipMesh;
                var tipRenderer = tipGo.AddComponent<MeshRenderer>();
                tipRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                tipRenderer.receiveShadows = false;
                if (_tipActiveMat != null) tipRenderer.sharedMaterial = _tipActiveMat;
                // Kept so that Drop can swap each tip to the dead material.
                _pylonTipRenderers[i] = tipRenderer;
                if (terrain != null) SurfaceAdhesion.Settle(pylonGo.transform, terrain, PylonWidth, PylonSinkMargin, alignToSlope: false);
            }
        }

        private void BuildGenerator(ITerrain terrain, int seedIndex)
        {
            // Two noise samples pick a polar offset: angleNoise scales a full turn and distNoise
            // scales 20 m. For example, 0.25 and 0.5 put the generator 10 m from the centre along
            // +Z. The same centre, seed index and config seed always give the same spot.
            float angleNoise = ValueNoise.Sample(_centerXZ.x * 0.013f + seedIndex * 2.9f, _centerXZ.y * 0.011f, CinderConfig.Seed + seedIndex * 401);
            float distNoise = ValueNoise.Sample(_centerXZ.x * 0.019f + seedIndex * 1.7f, _centerXZ.y * 0.023f, CinderConfig.Seed + seedIndex * 613);
            float angle = angleNoise * Mathf.PI * 2f;
            float distance = distNoise * GeneratorOffsetMax;
            Vector2 genXZ = _centerXZ + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * distance;
            // Own-seed ember pulse phase so neighbouring generators don't pulse in sync.
            float phaseNoise = ValueNoise.Sample(_centerXZ.x * 0.031f + seedIndex * 3.3f, _centerXZ.y * 0.029f, CinderConfig.Seed + seedIndex * 907);
            // A phase in radians, added inside the sine in UpdateEmberPulse.
            _emberPulsePhase = phaseNoise * Mathf.PI * 2f;
            var genGo = new GameObject("BarrierGenerator");
            genGo.transform.SetParent(transform, false);
            float baseY = terrain != null ? terrain.SampleAshSurface(genXZ.x, genXZ.y) : 0f;
            genGo.transform.position = new Vector3(genXZ.x, baseY, genXZ.y);
            // The housing falls back to Dark Metal when Company Paint is null.
            var paint = WorldMaterials.CompanyPaint ?? WorldMaterials.DarkMetal;
            var dark = WorldMaterials.DarkMetal;

            // (a) 4x1x4 grounded base, Dark Metal.
            var baseGo = new GameObject("Base");
            baseGo.transform.SetParent(genGo.transform, false);
            baseGo.transform.localPosition = new Vector3(0f, GeneratorBaseSize.y * 0.5f, 0f);
            baseGo.AddComponent<MeshFilter>().sharedMesh = PrimitiveMeshFactory.BuildBox(Vector3.zero, GeneratorBaseSize);
            var baseRend = baseGo.AddComponent<MeshRenderer>();
            baseRend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            baseRend.receiveShadows = true;
            if (dark != null) baseRend.sharedMaterial = dark;
            // The base box spans local Y 0 to 1, so its top is at 1 m.
            float baseTopY = GeneratorBaseSize.y;

            // (b) 2.5x3x2.5 Company Paint housing sitting on the base, opaque.
            float midCenterY = baseTopY + GeneratorMidSize.y * 0.5f;
            var midGo = new GameObject("Housing");
            midGo.transform.SetParent(genGo.transform, false);
            midGo.transform.localPosition = new Vector3(0f, midCenterY, 0f);
            midGo.AddComponent<MeshFilter>().sharedMesh = PrimitiveMeshFactory.BuildBox(Vector3.zero, GeneratorMidSize);
            var midRend = midGo.AddComponent<MeshRenderer>();
            midRend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            midRend.receiveShadows = true;
            if (paint != null) midRend.sharedMaterial = paint;
            // The housing spans local Y 1 to 4.
            float midTopY = baseTopY + GeneratorMidSize.y;

            // (d) Dark Metal antenna mast centred over the housing top.
            float mastCenterY = midTopY;
            var mastGo = new GameObject("Mast");
            mastGo.transform.SetParent(genGo.transform, false);
            mastGo.transform.localPosition = new Vector3(0f, mastCenterY, 0f);
            mastGo.AddComponent<MeshFilter>().sharedMesh = PrimitiveMeshFactory.BuildBox(new Vector3(0f, GeneratorMastSize.y * 0.5f, 0f), GeneratorMastSize);
            var mastRend = mastGo.AddComponent<MeshRenderer>();
            mastRend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            mastRend.receiveShadows = true;
            if (dark != null) mastRend.sharedMaterial = dark;
            _mastTransform = mastGo.transform;

            // (c) Ember emitter core: 4 thin unlit ember strips wrapping the housing.
            //     Renderers/material survive Drop() (colour-flip, not deletion); only the
            //     update loop stops.
            Mesh stripMesh = PrimitiveMeshFactory.BuildBox(Vector3.zero, new Vector3(EmberStripWidth, EmberStripHeight, EmberStripDepth));
            _emberStripRenderers = new MeshRenderer[4];
            _emberBlock = new MaterialPropertyBlock();
            // Each strip sits 0.02 m outside a housing face: the half-width of 1.25 plus 0.02
            // gives 1.27.
            float halfW = GeneratorMidSize.x * 0.5f + EmberStripInset;
            float halfD = GeneratorMidSize.z * 0.5f + EmberStripInset;
            // Housing centre is at midCenterY (local). Strips wrap each vertical face of the
            // housing at the same height.
            float stripCenterY = midCenterY;
            // Strips 0 and 1 sit on the ±Z faces unrotated. Strips 2 and 3 sit on the ±X faces
            // turned 90°, so the strip's 0.08 m depth axis points out of those faces.
            AddEmberStrip(genGo.transform, stripMesh, new Vector3(0f, stripCenterY, halfD), 0f, 0);
            AddEmberStrip(genGo.transform, stripMesh, new Vector3(0f, stripCenterY, -halfD), 0f, 1);
            AddEmberStrip(genGo.transform, stripMesh, new Vector3(halfW, stripCenterY, 0f), 90f, 2);
            AddEmberStrip(genGo.transform, stripMesh, new Vector3(-halfW, stripCenterY, 0f), 90f, 3);

            // Gameplay collider on the base footprint, full tower height.
            var collider = genGo.AddComponent<BoxCollider>();
            // The collider spans Y 0 to 7 on the 4×4 base footprint, covering base, housing and
            // mast.
            collider.center = new Vector3(0f, GeneratorTowerHeight * 0.5f, 0f);
            collider.size = new Vector3(GeneratorBaseSize.x, GeneratorTowerHeight, GeneratorBaseSize.z);
            // Settle runs after every child and the collider exist, so the whole tower moves
            // together.
            SurfaceAdhesion.Settle(genGo.transform, terrain, GeneratorBaseSize.x * 0.5f, GeneratorSinkMargin, alignToSlope: false);
            // Update polls this Edible's Consumed flag; it is the only trigger for Drop.
            _generatorEdible = genGo.AddComponent<Edible>();
            _generatorEdible.Init(GeneratorMassYield, GeneratorWaterYield, GeneratorRadius, false, false);
            _generatorVoice = LandmarkVoice.Attach(genGo.transform, VoiceBank, VoiceMinDistance, VoiceMaxDistance, VoiceVolume);
        }

        /// <summary>
        /// index must be 0 to 3 to fit _emberStripRenderers.
        /// </summary>
        private void AddEmberStrip(Transform parent, Mesh stripMesh, Vector3 localPos, float yRotDegrees, int index)
        {
            var stripGo = new GameObject("EmberStrip" + index);
            stripGo.transform.SetParent(parent, false);
            stripGo.transform.localPosition = localPos;
            stripGo.transform.localRotation = Quaternion.Euler(0f, yRotDegrees, 0f);
            stripGo.AddComponent<MeshFilter>().sharedMesh = stripMesh;
            var rend = stripGo.AddComponent<MeshRenderer>();
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            if (_emberCoreMat != null) rend.sharedMaterial = _emberCoreMat;
            _emberStripRenderers[index] = rend;
        }

        private void Update()
        {
            // Once dropped, neither the pulse nor the poll runs again. A destroyed Edible counts
            // as consumed.
            if (!Active) return;
            UpdateEmberPulse();
            if (_generatorEdible == null || _generatorEdible.Consumed) Drop();
        }

        private void UpdateEmberPulse()
        {
            if (_emberStripRenderers == null || _emberBlock == null) return;
            // One cycle takes 1/0.35 ≈ 2.86 s. Worked values: a sine of 0 gives normalized 0.5 and
            // mult 1.1; a sine of 1 gives 1.4, and a sine of -1 gives 0.8.
            float s = Mathf.Sin(Time.time * EmberPulseHz * Mathf.PI * 2f + _emberPulsePhase);
            float normalized = s * 0.5f + 0.5f;
            float mult = Mathf.Lerp(EmberPulseMin, EmberPulseMax, normalized);
            // One block is shared by all four strips. Per-renderer blocks override _BaseColor
            // without creating material instances, so the shared core material is never changed.
            _emberBlock.SetColor("_BaseColor", EmberSignatureColor * mult);
            for (int i = 0; i < _emberStripRenderers.Length; i++)
            {
                var rend = _emberStripRenderers[i];
                if (rend != null) rend.SetPropertyBlock(_emberBlock);
            }
        }

        // Colour-flip only: every emitter mesh survives as a corpse.
        private void Drop()
        {
            // This guard makes Drop run once, so Dropped fires at most once.
            if (!Active) return;
            Active = false;
            for (int i = 0; i < _pylonTipRenderers.Length; i++)
            {
                var rend = _pylonTipRenderers[i];
                if (rend != null && _tipDeadMat != null) rend.sharedMaterial = _tipDeadMat;
            }
            if (_emberStripRenderers != null)
            {
                for (int i = 0; i < _emberStripRenderers.Length; i++)
                {
                    var rend = _emberStripRenderers[i];
                    if (rend == null) continue;
                    // Strips take the dead tip material. Clearing the block removes the last pulse
                    // colour, which would otherwise still override _BaseColor.
                    if (_tipDeadMat != null) rend.sharedMaterial = _tipDeadMat;
                    rend.SetPropertyBlock(null);
                }
            }
            // Sets an absolute 15° about local X, not a cumulative tilt.
            if (_mastTransform != null) _mastTransform.localRotation = Quaternion.Euler(DropMastTiltDegrees, 0f, 0f);
            if (_generatorVoice != null) _generatorVoice.Stop();
            // Brief white flash for the generator's death. Transient one-shot light.
            WorldMaterials.SpawnEmberFlare(_generatorEdible != null ? _generatorEdible.transform.position : transform.position,
                DropFlashColor, DropFlashIntensity, DropFlashRange, DropFlashLifetime);
            Dropped?.Invoke(); // subscribers react after the visuals go cold
        }

        // Horizontal distance from the barrier centre against the pylon ring radius.
        public bool Contains(Vector3 worldPos)
        {
            // _centerXZ.y is world Z. The squared comparison avoids a square root, and a point
            // exactly 70 m out counts as inside.
            float dx = worldPos.x - _centerXZ.x;
            float dz = worldPos.z - _centerXZ.y;
            return dx * dx + dz * dz <= BarrierRingRadius * BarrierRingRadius;
        }

        /// <summary>
        /// Starts true; only Drop sets it false, and nothing sets it back.
        /// </summary>
        public bool Active { get; private set; } = true;
    }
}
