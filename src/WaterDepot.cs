/*
 * Spawns a water plant on the terrain: a concrete pad, three tanks in a row joined by pipes, and a
 * crew, with the pad registered in WorldRegistry until the component is destroyed. Each tank
 * carries an Edible that yields only water; Update polls them and plays one mist burst at a tank
 * the first time its Edible reports Consumed. Materials and the mist texture are static and built
 * lazily on first use, so every depot shares them.
 */
using UnityEngine;

namespace Cinder {
    public sealed class WaterDepot : MonoBehaviour {
        private const float PadSize = 14f, PadHeight = 0.4f;
        private const float TankRadius = 2f, TankHeight = 6f;
        private const int TankSides = 16;
        private const float TankSpacing = 5f;
        private const int TankCount = 3;
        private const float PipeRadius = 0.22f;
        private const int PipeSides = 8;
        private const float PipeHeightFrac = 0.3f;
        /// <summary>
        /// Tank center height is 0.4 + 6 / 2 − 0.3 = 3.1, putting each base 0.3 below the pad top
        /// at 0.4; the edible radius of 2.6 reaches 0.6 beyond the tank wall.
        /// </summary>
        private const float TankMassYield = 0f, TankWaterYield = 180f, TankEdibleRadius = TankRadius + 0.6f, TankSinkMargin = 0.3f;
        /// <summary>
        /// These three values and the tint are handed straight to WorldRegistry.Register with the
        /// pad.
        /// </summary>
        private const float RegisterPeriod = 2f, RegisterJitter = 0f, RegisterLoudness = 0.6f;
        private const int MistParticleCount = 40;
        private const float MistBurstLifetime = 2.5f;
        private const int CrewCount = 2;

        /// <summary>
        /// Parallel arrays indexed by tank number; _mistFired keeps the burst to once per tank.
        /// </summary>
        private Edible[] _tankEdibles;
        private Transform[] _tankTransforms;
        private bool[] _mistFired;
        private Transform _pad;
        /// <summary>
        /// Shared by all depots; the built flag is set before the shader lookup, so a missing
        /// shader is logged once, the materials stay null and renderers keep their default
        /// material.
        /// </summary>
        private static Material _concreteMat, _tankMat;
        private static bool _paletteBuilt;
        private static Material _mistMaterial;
        private static bool _mistMaterialBuilt;
        private static readonly Color RegisterTint = new Color(0.4f, 0.8f, 1f);

        /// <summary>
        /// The root is parented with worldPositionStays false and then placed at the ash surface
        /// height under xz; Build runs before the crew spawns at the finished root position.
        /// </summary>
        public static WaterDepot Spawn(Transform parent, ITerrain terrain, Vector3 xz) {
            GameObject root = new GameObject("WaterDepot");
            root.transform.SetParent(parent, false);
            float groundY = terrain.SampleAshSurface(xz.x, xz.z);
            root.transform.position = new Vector3(xz.x, groundY, xz.z);
            WaterDepot depot = root.AddComponent<WaterDepot>();
            depot.Build();
            CrewFigure.SpawnCrew(parent, terrain, root.transform.position, CrewCount);
            return depot;
        }

        private void Build() {
            EnsurePalette();
            BuildPad();
            BuildTanksAndPipes();
            // Registration needs _pad, so it must follow BuildPad.
            WorldRegistry.Register(_pad, RegisterPeriod, RegisterJitter, RegisterLoudness, RegisterTint);
        }

        private static void EnsurePalette() {
            if (_paletteBuilt) return;
            _paletteBuilt = true;
            Shader litShader = Shader.Find("Universal Render Pipeline/Lit");
            if (litShader == null) {
                Debug.LogError("[Cinder] URP Lit shader not found; WaterDepot materials unavailable.");
                return;
            }
            _concreteMat = new Material(litShader) { name = "WaterDepotConcrete",
                hideFlags = HideFlags.HideAndDontSave };
            _concreteMat.SetColor("_BaseColor", new Color(0.5f, 0.5f, 0.52f));
            _concreteMat.SetFloat("_Smoothness", 0.2f);
            _tankMat = new Material(litShader) { name = "WaterDepotTank",
                hideFlags = HideFlags.HideAndDontSave };
            _tankMat.SetColor("_BaseColor", new Color(0.62f, 0.74f, 0.86f));
            _tankMat.SetFloat("_Smoothness", 0.65f);
            _tankMat.SetFloat("_Metallic", 0.4f);
        }

        private void BuildPad() {
            GameObject root = new GameObject("Pad");
            root.transform.SetParent(transform, false);
            // Bottom at ground level, top at +y 0.4.
            root.transform.localPosition = new Vector3(0f, 0.2f, 0f);
            Mesh mesh = PrimitiveMeshFactory.BuildBox(Vector3.zero,
                new Vector3(PadSize, PadHeight, PadSize));
            root.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = root.AddComponent<MeshRenderer>();
            if (_concreteMat != null) mr.sharedMaterial = _concreteMat;
            BoxCollider col = root.AddComponent<BoxCollider>();
            col.center = Vector3.zero;
            col.size = new Vector3(PadSize, PadHeight, PadSize);
            _pad = root.transform;
        }

        private void BuildTanksAndPipes() {
            _tankEdibles = new Edible[TankCount];
            _tankTransforms = new Transform[TankCount];
            _mistFired = new bool[TankCount];

            // Centers the row on the depot: with 3 tanks spaced 5 apart, firstX is -5 and the
            // tanks sit at -5, 0 and 5.
            float firstX = -(TankCount - 1) * TankSpacing * 0.5f;
            for (int i = 0; i < TankCount; i++) {
                float x = firstX + i * TankSpacing;
                GameObject t = new GameObject("Tank" + i);
                t.transform.SetParent(transform, false);
                // Sink the tank base into the pad so the ash never shows in the gap.
                t.transform.localPosition = new Vector3(
                    x, PadHeight + TankHeight * 0.5f - TankSinkMargin, 0f);
                GameObject tankModel;
                // A library model is used when available; only on failure is a procedural cylinder
                // built, and the box collider and Edible are added in both cases.
                if (!ModelLibrary.TryInstantiate("depot_tank", t.transform, TankHeight,
                        out tankModel)) {
                    Mesh cm = PrimitiveMeshFactory.BuildCylinderY(TankRadius, TankHeight, TankSides);
                    t.AddComponent<MeshFilter>().sharedMesh = cm;
                    MeshRenderer mr = t.AddComponent<MeshRenderer>();
                    if (_tankMat != null) mr.sharedMaterial = _tankMat;
                }
                BoxCollider col = t.AddComponent<BoxCollider>();
                col.center = Vector3.zero;
                // The collider is the cylinder's bounding box, 4 × 6 × 4.
                col.size = new Vector3(TankRadius * 2f, TankHeight, TankRadius * 2f);
                Edible e = t.AddComponent<Edible>();
                e.Init(TankMassYield, TankWaterYield, TankEdibleRadius,
                    requiresAirborne: false, plantFood: false);
                _tankEdibles[i] = e;
                _tankTransforms[i] = t.transform;
            }
            // Pipes join neighbouring tanks only, giving two segments for three tanks.
            for (int i = 0; i < TankCount - 1; i++)
                BuildPipeSegment(_tankTransforms[i].localPosition,
                    _tankTransforms[i + 1].localPosition);
        }


        private void BuildPipeSegment(Vector3 fromLocal, Vector3 toLocal) {
            // Ties all three tanks into one plant rather than three stumps.
            Vector3 mid = (fromLocal + toLocal) * 0.5f;
            // Pipes run at 0.4 + 6 × 0.3 = 2.2 above the root and span center to center, 5 long,
            // so their ends sit inside the tanks of radius 2.
            mid.y = PadHeight + TankHeight * PipeHeightFrac;
            float length = Vector3.Distance(fromLocal, toLocal);
            GameObject p = new GameObject("Pipe");
            p.transform.SetParent(transform, false);
            p.transform.localPosition = mid;
            // Cylinder's long axis is Y; turn it onto X so it runs between the tanks.
            p.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            Mesh cm = PrimitiveMeshFactory.BuildCylinderY(PipeRadius, length, PipeSides);
            p.AddComponent<MeshFilter>().sharedMesh = cm;
            MeshRenderer mr = p.AddComponent<MeshRenderer>();
            // When DarkMetal is null the renderer keeps its default material.
            Material dm = WorldMaterials.DarkMetal;
            if (dm != null) mr.sharedMaterial = dm;
        }

        private void Update() {
            // The arrays are null until Build runs.
            if (_tankEdibles == null) return;
            for (int i = 0; i < _tankEdibles.Length; i++) {
                Edible e = _tankEdibles[i];
                if (e == null || !e.Consumed || _mistFired[i]) continue;
                _mistFired[i] = true;
                SpawnWaterMistBurst(_tankTransforms[i].position);
            }
        }

        private void SpawnWaterMistBurst(Vector3 worldPos) {
            Material matRef = GetOrBuildMistMaterial();
            GameObject burstObj = new GameObject("WaterMistBurst");
            // Parented with worldPositionStays so the burst is destroyed along with the depot,
            // while the world simulation space below leaves emitted particles where they spawn.
            burstObj.transform.SetParent(transform, true);
            burstObj.transform.position = worldPos;

            ParticleSystem ps = burstObj.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.playOnAwake = false;
            main.loop = false;
            main.maxParticles = MistParticleCount;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(3f, 8f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.4f, 1.1f);
            main.gravityModifier = 0.3f;
            main.startColor = new Color(0.55f, 0.68f, 0.78f, 0.8f);

            var emission = ps.emission;
            emission.enabled = true;
            // With a zero rate over time and looping off, the only particles are the 40 from the
            // explicit Emit after Play.
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);

            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 1.2f;

            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            // White throughout, while alpha fades from 1 to 0 over each particle's life.
            grad.SetKeys(
                new GradientColorKey[] {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(Color.white, 1f)
                },
                new GradientAlphaKey[] {
                    new GradientAlphaKey(1f, 0f),
                    new GradientAlphaKey(0f, 1f)
                });
            col.color = new ParticleSystem.MinMaxGradient(grad);

            var renderer = burstObj.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            if (matRef != null) renderer.material = matRef;

            ps.Play();
            ps.Emit(MistParticleCount);
            // The object is removed after 2.5 s, longer than the 1.2 s maximum particle lifetime,
            // so no visible particle is cut off.
            Destroy(burstObj, MistBurstLifetime);
        }

        /// <summary>
        /// Falls back to URP Unlit when the particle shader is missing and returns null if neither
        /// exists; the flag is set first, so later calls return the cached material or null without
        /// searching again.
        /// </summary>
        private static Material GetOrBuildMistMaterial() {
            if (_mistMaterialBuilt) return _mistMaterial;
            _mistMaterialBuilt = true;
            Shader shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (shader == null) {
                Debug.LogError("[Cinder] URP Particles/Unlit shader not found for water depot mist; falling back to Unlit.");
                shader = Shader.Find("Universal Render Pipeline/Unlit");
                if (shader == null) return null;
            }
            Material mat = new Material(shader) {
                hideFlags = HideFlags.HideAndDontSave,
                name = "WaterMistMat"
            };
            // Configures the URP transparent surface: source-alpha blending over the destination,
            // no depth writes so overlapping puffs don't hide each other, and culling off; the
            // keywords and render queue are set to match.
            mat.SetFloat("_Surface", 1f);
            mat.SetFloat("_Blend", 0f);
            mat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            mat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            mat.SetFloat("_ZWrite", 0f);
            mat.SetFloat("_Cull", 0f);
            mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            mat.DisableKeyword("_ALPHATEST_ON");
            mat.EnableKeyword("_ALPHABLEND_ON");
            mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;

            Texture2D tex = BuildSoftPuffTexture(32);
            mat.mainTexture = tex;
            mat.SetTexture("_BaseMap", tex);
            mat.SetColor("_BaseColor", Color.white);
            _mistMaterial = mat;
            return _mistMaterial;
        }

        /// <summary>
        /// Builds a white square whose alpha falls from the center as (1 − r)^1.6, with r the
        /// distance divided by the half-width. For size 32, cx is 15.5: pixel (15, 15) has r ≈
        /// 0.046 and alpha 237, while edge and corner pixels reach r ≥ 1 and alpha 0.
        /// </summary>
        private static Texture2D BuildSoftPuffTexture(int size) {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false) {
                name = "WaterMistSoftPuff"
            };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            float cx = (size - 1) * 0.5f;
            float cy = (size - 1) * 0.5f;
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++) {
                for (int x = 0; x < size; x++) {
                    float dx = x - cx;
                    float dy = y - cy;
                    float r = Mathf.Sqrt(dx * dx + dy * dy) / cx;
                    float a = Mathf.Pow(1f - Mathf.Clamp01(r), 1.6f);
                    byte pxA = (byte)Mathf.RoundToInt(a * 255f);
                    pixels[y * size + x] = new Color32(255, 255, 255, pxA);
                }
            }
            tex.SetPixels32(pixels);
            // The texture stays readable on the CPU and has no mipmaps, matching the constructor's
            // false flag.
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            return tex;
        }

        /// <summary>
        /// Removes the pad registration made in Build; skipped when the pad was never built.
        /// </summary>
        private void OnDestroy() {
            if (_pad != null) WorldRegistry.Unregister(_pad);
        }
    }
}
