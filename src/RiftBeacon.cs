using UnityEngine;

namespace Cinder
{
    // RIFT BEACON — a coded, unmistakable way to go DOWN.
    //
    // A cluster of four tall monoliths, all leaning, spread in a tight row around
    // the beacon's centre, crowned with a steady pillar of rising embers, and lit
    // by a warm point light that carries across the world.
    //
    // One per run, on the thermal rim, settled onto the ash surface. Spawned LIT
    // from the first frame.
    public sealed class RiftBeacon : MonoBehaviour
    {
        // On the thermal rim: a fixed fraction of the terrain half-size, clamped
        // inside the safe core radius.
        const float BearingFraction = 0.42f;   // of terrain.Size, along +Z
        const float RimBaseFraction = 0.88f;   // near the thermal rim

        // SLABS — four tall monoliths, all leaning.
        const int SlabCount = 4;
        const float SlabHeightMin = 30f, SlabHeightMax = 50f;
        const float SlabWidth = 5f, SlabThickness = 2.5f;
        const float SlabTiltDegMin = 8f, SlabTiltDegMax = 22f;
        const float SlabSpreadRadius = 14f;

        // LIGHT — the warm ember glow, visible across the world.
        const float LightRange = 150f;      // wider — visible from well across a near world
        const float LightIntensity = 6f;    // hot
        const float LightHeightFraction = 0.55f; // light high up the tallest slab

        // EMBER COLUMN — slow, steady, tall warm puffs rising off the spire.
        const float ColumnHeight = 80f;
        const float ColumnEmissionRate = 10f; // modest ambient count
        const float ColumnLifetime = 9f;      // long drift, slow fade
        const float ColumnSpeed = 9f;         // slow rise
        const float ColumnSizeMin = 3f, ColumnSizeMax = 7f; // substantial, cloud-like
        const int ColumnMaxParticles = 120;
        const float ColumnConeAngle = 6f;     // tight column axis
        const float ColumnConeRadius = 4f;    // base ring around the spire
        const int ColumnProceduralTexSize = 32;

        // Sense loop tuning — a slow, heavy thump.
        const float SensePeriod = 3f;        // ~seconds between thumps
        const float SenseJitter = 0f;       // a clock, not a heartbeat
        const float SenseLoudness = 0.4f;
        const float FootprintRadius = 2f;       // ambient footprint for this landmark
        const float SinkMargin = 0.4f;

        // Landmark voice: the rift bank's bed, diegetic and located — heard AS
        // you approach.
        const string VoiceBank = "ambient/rift";
        const float VoiceMinDistance = 30f;
        const float VoiceMaxDistance = 250f;
        const float VoiceVolume = 0.5f;

        // Deep amber-gold, clearly distinct from the cold wisp green / cyan / white.
        // Above bloom's 1.0 threshold — an emissive beacon in its own colour, not white.
        static readonly Color SlabEmissive = new Color(2.6f, 1.0f, 0.25f);
        // Warm orange glow for the point light.
        static readonly Color LightColor = new Color(1f, 0.55f, 0.2f);

        static Material _slabMaterial;
        static bool _slabMaterialBuilt;
        static Material _columnMaterial;
        static bool _columnMaterialBuilt;

        public static RiftBeacon Spawn(Transform parent, ITerrain terrain)
        {
            var go = new GameObject("RiftBeacon");
            go.transform.SetParent(parent, false);

            Vector2 bearing = ComputeBearingXZ();
            // Without terrain the beacon sits at Y = 0 and the settle step below is skipped.
            float groundY = terrain != null ? terrain.SampleAshSurface(bearing.x, bearing.y) : 0f;
            go.transform.position = new Vector3(bearing.x, groundY, bearing.y);
            // Face the slabs toward world centre so the structure reads as
            // "pointing at the world's middle".
            go.transform.rotation = Quaternion.LookRotation(
                -new Vector3(bearing.x, 0f, bearing.y).normalized, Vector3.up);

            if (terrain != null)
                SurfaceAdhesion.Settle(go.transform, terrain, footprintRadius: FootprintRadius,
                    sinkMargin: SinkMargin, alignToSlope: false);

            // The component is added only after the transform is placed and settled, so Build
            // parents its children to the final pose.
            var beacon = go.AddComponent<RiftBeacon>();
            beacon.Build();

            // Rift landmark voice: the structure itself, breathing/thrumming,
            // heard AS you approach. Diegetic and located.
            LandmarkVoice.Attach(go.transform, VoiceBank,
                minDistance: VoiceMinDistance,
                maxDistance: VoiceMaxDistance,
                volume: VoiceVolume);

            return beacon;
        }

        // Fixed bearing for the beacon: the rim radius clamped to the safe core
        // radius, placed along +Z.
        static Vector2 ComputeBearingXZ()
        {
            // The terrain half-size is held here rather than read from the terrain. The safe
            // radius is BearingFraction of the full size. With 512 * 0.88 = 450.56 clamped to
            // 430.08, the beacon always lands at (0, 430.08) in parent space.
            float half = 512f;
            float safeMax = half * 2f * BearingFraction;
            // Rim radius before the clamp; the clamped value is the distance from centre along +Z.
            float radius = half * RimBaseFraction;
            float rTarget = Mathf.Min(safeMax, radius);
            return new Vector2(0f, rTarget);
        }

        void Build()
        {
            // --- Tall leaning slabs ---
            float tallestHeight = BuildSlabs();

            // --- Warm ember glow, high up ---
            BuildLight(tallestHeight);

            // --- Ember column rising up ---
            BuildEmberColumn();

            // Register the beacon with the world registry so fauna keep clear.
            WorldRegistry.Register(transform, SensePeriod, SenseJitter, SenseLoudness);
        }

        float BuildSlabs()
        {
            var slabMat = BuildSlabMaterial();
            float tallestHeight = 0f;

            for (int i = 0; i < SlabCount; i++)
            {
                // Normalised slot position from 0 to 1. It needs SlabCount of at least 2, since 1
                // would divide zero by zero and give NaN.
                float t = i / (float)(SlabCount - 1);

                // Per-slab height and tilt lock once (deterministic for the seed).
                float heightSeed = ValueNoise.Sample(i * 4.1f, 0.3f, CinderConfig.Seed + i * 197);
                float slabHeight = Mathf.Lerp(SlabHeightMin, SlabHeightMax, heightSeed);
                // The tallest slab sets the light height. With heights between 30 and 50, the
                // light sits between 16.5 and 27.5 units up.
                tallestHeight = Mathf.Max(tallestHeight, slabHeight);

                float tiltSeed = ValueNoise.Sample(i * 2.7f, 1.1f, CinderConfig.Seed + i * 331);
                float tiltDeg = Mathf.Lerp(SlabTiltDegMin, SlabTiltDegMax, tiltSeed);
                // Alternate tilt direction so the row looks like teeth, not a lean-all.
                float leanTowardOutside = (i % 2 == 0) ? 1f : -1f;

                // Spread along X around the tower center.
                float xOffset = (t - 0.5f) * SlabSpreadRadius * 2f;

                var slabGo = new GameObject("Slab" + i);
                slabGo.transform.SetParent(transform, false);
                slabGo.transform.localPosition = new Vector3(xOffset, 0f, 0f);
                // The tilt is a Z rotation about the base pivot, because the mesh below is baked
                // with its bottom at local Y = 0. Rotating a centred box would sink half the slab
                // below the ground.
                slabGo.transform.localRotation = Quaternion.Euler(0f, 0f, leanTowardOutside * tiltDeg);

                // Bake the box's origin up so its bottom sits on local Y = 0.
                var slabMesh = PrimitiveMeshFactory.BuildBox(
                    new Vector3(0f, slabHeight * 0.5f, 0f),
                    new Vector3(SlabThickness, slabHeight, SlabWidth));
                var mf = slabGo.AddComponent<MeshFilter>();
                mf.sharedMesh = slabMesh;

                var mr = slabGo.AddComponent<MeshRenderer>();
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                mr.receiveShadows = false;
                // When the shader is missing the slab keeps the renderer's default material rather
                // than failing the spawn.
                if (slabMat != null) mr.sharedMaterial = slabMat;
            }

            return tallestHeight;
        }

        void BuildLight(float tallestSlabHeight)
        {
            var lightGo = new GameObject("EmberGlow");
            lightGo.transform.SetParent(transform, false);
            lightGo.transform.localPosition = new Vector3(0f, tallestSlabHeight * LightHeightFraction, 0f);
            var light = lightGo.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = LightColor;
            light.intensity = LightIntensity;
            light.range = LightRange;
            light.shadows = LightShadows.None; // cost: it's a fixed beacon, not a foreground torch
        }

        // EMBER COLUMN — a continuous slow upward stream of large soft puffs
        // rising out of the spire.
        void BuildEmberColumn()
        {
            var mat = GetOrBuildColumnMaterial();
            // Without any usable shader the beacon has no ember column at all, while the slabs and
            // light are still built.
            if (mat == null) return;

            var colGo = new GameObject("EmberColumn");
            colGo.transform.SetParent(transform, false);
            // Emitter's +Z points world-up.
            colGo.transform.rotation = Quaternion.LookRotation(Vector3.up, Vector3.forward);

            var ps = colGo.AddComponent<ParticleSystem>();

            // Main module.
            var main = ps.main;
            // World-space simulation keeps puffs that have already been emitted in place if the
            // beacon is moved.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.playOnAwake = true;
            main.loop = true;
            // At 10 per second with lives up to about 10.35 s, roughly 104 puffs are alive at
            // once, which stays under the cap of 120.
            main.maxParticles = ColumnMaxParticles;
            // A plus or minus 15% spread around the base values: lifetime runs 7.65–10.35 s and
            // speed 7.65–10.35, so puffs top out at roughly 80–107 units, near ColumnHeight.
            main.startLifetime = new ParticleSystem.MinMaxCurve(ColumnLifetime * 0.85f, ColumnLifetime * 1.15f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(ColumnSpeed * 0.85f, ColumnSpeed * 1.15f);
            main.startSize = new ParticleSystem.MinMaxCurve(ColumnSizeMin, ColumnSizeMax);
            main.gravityModifier = 0f;
            // Tint range from a bright HDR orange to a muted, fainter grey-brown.
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1.4f, 0.55f, 0.2f, 0.55f),
                new Color(0.5f, 0.45f, 0.42f, 0.4f));

            // Emission: steady ambient rate (no burst).
            var em = ps.emission;
            em.enabled = true;
            em.rateOverTime = ColumnEmissionRate;

            // Shape: a narrow cone pointed along the emitter's local +Z, which the
            // LookRotation above turns to world-up.
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = ColumnConeAngle;
            shape.radius = ColumnConeRadius;

            // Size over lifetime: the clouds swell slowly.
            var sol = ps.sizeOverLifetime;
            sol.enabled = true;
            // This is a multiplier on the start size, so a 3–7 puff grows from 2.1–4.9 at birth to
            // 7.8–18.2 at death.
            sol.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.Linear(0f, 0.7f, 1f, 2.6f));

            // Color over lifetime: alpha fades in quickly, then fades out.
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var alphaKeys = new[] {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(0.7f, 0.1f),
                new GradientAlphaKey(0f, 1f),
            };
            var colorKeys = new[] {
                new GradientColorKey(Color.white, 0f),
                new GradientColorKey(Color.white, 1f),
            };
            var grad = new Gradient();
            grad.SetKeys(colorKeys, alphaKeys);
            col.color = new ParticleSystem.MinMaxGradient(grad);

            // Renderer: alpha-blended billboards with the procedural soft circle.
            var rend = ps.GetComponent<ParticleSystemRenderer>();
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            rend.material = mat;
        }

        // ── Materials ────────────────────────────────────────────────────────

        // The URP/Unlit emissive directly. Emits a constant colour regardless of
        // scene light.
        static Material BuildSlabMaterial()
        {
            // Each built flag is set before creation is attempted, so a failed shader lookup is
            // not retried. Every later beacon then gets the same null.
            if (_slabMaterialBuilt) return _slabMaterial;
            _slabMaterialBuilt = true;

            Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null)
            {
                Debug.LogError("[Cinder] URP Unlit shader not found; rift beacon slab material unavailable.");
                return null;
            }

            _slabMaterial = new Material(shader)
            {
                name = "RiftBeaconSlab",
                hideFlags = HideFlags.HideAndDontSave,
            };
            _slabMaterial.SetColor("_BaseColor", SlabEmissive);
            return _slabMaterial;
        }

        // Ember-column material: transparent, alpha-blended soft puffs.
        static Material GetOrBuildColumnMaterial()
        {
            if (_columnMaterialBuilt) return _columnMaterial;
            _columnMaterialBuilt = true;

            // The URP particle shader; fall back to URP Unlit only if it's missing.
            Shader shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (shader == null)
            {
                Debug.LogError("[Cinder] URP Particles/Unlit shader not found; rift beacon ember column degraded.");
                shader = Shader.Find("Universal Render Pipeline/Unlit");
                if (shader == null) return null;
            }

            var mat = new Material(shader)
            {
                hideFlags = HideFlags.HideAndDontSave,
                name = "RiftBeaconColumnMat",
            };

            // Transparent + alpha blend (SrcAlpha OneMinusSrcAlpha), no depth
            // write, no culling.
            mat.SetFloat("_Surface", 1f);          // Transparent
            // URP reads these properties only through the keywords and render queue set below.
            // Setting floats alone would leave the material opaque.
            mat.SetFloat("_Blend", 0f);            // Alpha blend
            mat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            mat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            mat.SetFloat("_ZWrite", 0f);
            mat.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
            mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            mat.DisableKeyword("_ALPHATEST_ON");
            mat.EnableKeyword("_ALPHABLEND_ON");
            mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;

            // Procedural soft-puff texture — lets the colour tint do the work.
            Texture2D tex = BuildSoftPuffTexture(ColumnProceduralTexSize);
            mat.mainTexture = tex;
            mat.SetTexture("_BaseMap", tex);
            mat.SetColor("_BaseColor", Color.white);

            _columnMaterial = mat;
            return _columnMaterial;
        }

        // Soft circle with radially falling alpha, alpha=0 at the edge. The shader
        // tints it with the particle's colour.
        static Texture2D BuildSoftPuffTexture(int size)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "RiftBeaconSoftPuff",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            // Centre at (size-1)/2 makes the pixel grid symmetric. With size 32 that is 15.5, so
            // corner pixels reach r > 1 and are clamped to alpha 0.
            float centre = (size - 1) * 0.5f;
            float maxR = centre;
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - centre;
                    float dy = y - centre;
                    float r = Mathf.Sqrt(dx * dx + dy * dy) / maxR;
                    // Soft falloff — pow(1-r, 1.6) gives a puffy edge, not a hard ring.
                    byte a = (byte)Mathf.RoundToInt(Mathf.Pow(1f - Mathf.Clamp01(r), 1.6f) * 255f);
                    pixels[y * size + x] = new Color32(255, 255, 255, a);
                }
            }
            tex.SetPixels32(pixels);
            // Uploads the texture without mipmaps and keeps it readable on the CPU.
            tex.Apply(false, false);
            return tex;
        }

        void OnDestroy()
        {
            WorldRegistry.Unregister(transform);
        }
    }
}
