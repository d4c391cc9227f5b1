/*
 * Builds and hands out shared URP materials for world props, spawns short-lived point-light
 * flares, and binds terrain and rock textures from Resources into material and global shader
 * properties. The three material properties build their materials lazily on first access through
 * one guarded method, so callers never construct them directly. Each flare spawn creates its own
 * light, an optional unlit box and a nested fader component that dims and shrinks them and then
 * destroys the object. Terrain setup writes into a caller-supplied material, while the rock column
 * globals are bound once before the first scene loads.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Cinder
{
    public static class WorldMaterials
    {
        static Material _companyPaint;
        static Material _darkMetal;
        static Material _floodlightEmissive;
        /// <summary>
        /// _built flips to true before any shader lookup, so a missing shader is reported once and
        /// never retried, and the matching material then stays null.
        /// </summary>
        static bool _built;

        /// <summary>
        /// Each getter triggers the one-time build and may return null when its shader was not
        /// found.
        /// </summary>
        public static Material CompanyPaint { get { EnsureBuilt(); return _companyPaint; } }
        public static Material DarkMetal { get { EnsureBuilt(); return _darkMetal; } }
        public static Material FloodlightEmissive { get { EnsureBuilt(); return _floodlightEmissive; } }

        static void EnsureBuilt()
        {
            if (_built) return;
            _built = true;

            var lit = Shader.Find("Universal Render Pipeline/Lit");
            if (lit == null)
            {
                Debug.LogError("[Cinder] URP Lit shader not found; World rig/lifter body materials unavailable.");
            }
            else
            {
                _companyPaint = new Material(lit) { name = "CompanyPaint", hideFlags = HideFlags.HideAndDontSave };
                _companyPaint.SetColor("_BaseColor", new Color(0.20f, 0.22f, 0.20f));
                _companyPaint.SetFloat("_Smoothness", 0.35f);

                _darkMetal = new Material(lit) { name = "DarkMetal", hideFlags = HideFlags.HideAndDontSave };
                _darkMetal.SetColor("_BaseColor", new Color(0.12f, 0.12f, 0.12f));
                _darkMetal.SetFloat("_Smoothness", 0.5f);
            }

            // The unlit lookup is independent of the lit one, so the two body materials can exist
            // without the emissive one and the reverse.
            var unlit = Shader.Find("Universal Render Pipeline/Unlit");
            if (unlit == null)
            {
                Debug.LogError("[Cinder] URP Unlit shader not found; floodlight/thruster emissive material unavailable.");
                return;
            }
            _floodlightEmissive = new Material(unlit) { name = "FloodlightEmissive", hideFlags = HideFlags.HideAndDontSave };
            // Components above 1 make this an HDR colour brighter than plain white.
            _floodlightEmissive.SetColor("_BaseColor", new Color(1.6f, 1.25f, 0.65f));
        }

        /// <summary>
        /// Creates a shadowless point light at worldPos that dims to nothing over lifetimeSeconds
        /// and then destroys itself, so the caller keeps no reference. Lifetime is floored at 0.05
        /// s, which keeps the fader's division by lifetime away from zero or negative spans.
        /// </summary>
        public static void SpawnEmberFlare(Vector3 worldPos, Color color, float intensity, float range, float lifetimeSeconds)
        {
            var go = new GameObject("EmberFlare") { hideFlags = HideFlags.DontSave };
            go.transform.position = worldPos;
            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.intensity = intensity;
            light.range = range;
            light.shadows = LightShadows.None;

            MeshRenderer flashRenderer = null;
            // Without the URP Unlit shader only the light is spawned, and the fader receives a
            // null renderer.
            var unlit = Shader.Find("Universal Render Pipeline/Unlit");
            if (unlit != null)
            {
                var flash = new GameObject("FlashCore");
                flash.transform.SetParent(go.transform, false);
                // Box size tracks the light range with a floor: range 10 gives 0.6, while range 2
                // gives 0.12, which is raised to 0.2.
                flash.transform.localScale = Vector3.one * Mathf.Max(0.2f, range * 0.06f);
                flash.AddComponent<MeshFilter>().sharedMesh = PrimitiveMeshFactory.BuildBox(Vector3.zero, Vector3.one);
                flashRenderer = flash.AddComponent<MeshRenderer>();
                flashRenderer.shadowCastingMode = ShadowCastingMode.Off;
                flashRenderer.receiveShadows = false;
                // Each flare gets its own material instance, which FadingFlare.OnDestroy destroys.
                var mat = new Material(unlit) { hideFlags = HideFlags.HideAndDontSave, name = "EmberFlareFlash" };
                mat.SetColor("_BaseColor", color * 1.5f);
                flashRenderer.material = mat;
            }

            var fader = go.AddComponent<FadingFlare>();
            fader.Init(light, flashRenderer, Mathf.Max(0.05f, lifetimeSeconds));
        }

        /// <summary>
        /// Init is called right after AddComponent, before the first Update, and supplies the
        /// lifetime that Update divides by.
        /// </summary>
        sealed class FadingFlare : MonoBehaviour
        {
            Light _light;
            MeshRenderer _flashRenderer;
            float _lifetimeSeconds;
            float _age;
            float _startIntensity;
            Vector3 _startScale;

            public void Init(Light light, MeshRenderer flashRenderer, float lifetimeSeconds)
            {
                _light = light;
                _flashRenderer = flashRenderer;
                _lifetimeSeconds = lifetimeSeconds;
                // Starting values are captured once so Update scales from them instead of
                // compounding frame by frame.
                _startIntensity = light != null ? light.intensity : 0.0f;
                _startScale = flashRenderer != null ? flashRenderer.transform.localScale : Vector3.one;
            }

            void Update()
            {
                _age += Time.deltaTime;
                // Light intensity falls with the square of the remaining fraction while the box
                // shrinks linearly: with a lifetime of 0.5 s at age 0.25 s, remaining is 0.5, so
                // intensity is a quarter of its start and scale is half.
                float remaining = 1.0f - Mathf.Clamp01(_age / _lifetimeSeconds);
                float curve = remaining * remaining;

                if (_light != null)
                {
                    _light.intensity = _startIntensity * curve;
                }
                if (_flashRenderer != null)
                {
                    _flashRenderer.transform.localScale = _startScale * remaining;
                }

                // The clamp above has already set intensity and scale to zero on the frame the
                // object is destroyed.
                if (_age >= _lifetimeSeconds)
                {
                    Destroy(gameObject);
                }
            }

            void OnDestroy()
            {
                if (_flashRenderer != null && _flashRenderer.material != null)
                {
                    Destroy(_flashRenderer.material);
                }
            }
        }

        /// <summary>
        /// Each entry names a texture stem under Resources/Terrain and the material properties its
        /// maps go to, and scale is written to the tiling property. A null rough or height name, as
        /// for ruinstone, skips loading that map.
        /// </summary>
        static readonly (string stem, string albedoName, string normalName, string roughName, string heightName, string tilingName, float scale)[] TerrainSets =
        {
            ("ash", "_AshAlbedo", "_AshNormal", "_AshRoughMap", "_AshHeightMap", "_AshTiling", 1.0f / 6.0f),
            ("rockstrata", "_RockAlbedo", "_RockNormal", "_RockRoughMap", "_RockHeightMap", "_RockTiling", 1.0f / 7.0f),
            ("ruinstone", "_RuinAlbedo", "_RuinNormal", null, null, "_RuinTiling", 0.25f),
            ("soilcrust", "_SoilAlbedo", "_SoilNormal", "_SoilRoughMap", "_SoilHeightMap", "_SoilTiling", 0.2f),
            ("substrate", "_SubstrateAlbedo", "_SubstrateNormal", "_SubstrateRoughMap", "_SubstrateHeightMap", "_SubstrateTiling", 0.2f),
            ("char", "_CharAlbedo", "_CharNormal", "_CharRoughMap", "_CharHeightMap", "_CharTiling", 0.16f)
        };

        const float AshAlbedoMean = 0.42f;
        const float CharAlbedoMean = 0.33f;
        const float SootAlbedoMean = 0.31f;

        /// <summary>
        /// Fills the given terrain material from Resources, leaving a property untouched when its
        /// texture is missing, apart from the strength flags set at the end. A null material does
        /// nothing.
        /// </summary>
        public static void ApplyTerrainTextures(Material ashMaterial)
        {
            if (ashMaterial == null) return;

            var ashLoaded = false;
            foreach (var set in TerrainSets)
            {
                // Tiling is written even when the set's textures are absent.
                ashMaterial.SetFloat(set.tilingName, set.scale);

                var albedo = Resources.Load<Texture2D>("Terrain/" + set.stem + "_albedo");
                var normal = Resources.Load<Texture2D>("Terrain/" + set.stem + "_normal");
                if (albedo != null) ashMaterial.SetTexture(set.albedoName, albedo);
                if (normal != null) ashMaterial.SetTexture(set.normalName, normal);
                if (set.roughName != null)
                {
                    var rough = Resources.Load<Texture2D>("Terrain/" + set.stem + "_roughness");
                    if (rough != null) ashMaterial.SetTexture(set.roughName, rough);
                }
                if (set.heightName != null)
                {
                    var height = Resources.Load<Texture2D>("Terrain/" + set.stem + "_height");
                    if (height != null) ashMaterial.SetTexture(set.heightName, height);
                }

                // Only the ash albedo decides _TextureStrength below: it is 1 when that texture
                // loaded and 0 otherwise.
                if (set.stem == "ash") ashLoaded = albedo != null;
            }

            // Mountain rock layer.
            var rockAlbedo = Resources.Load<Texture2D>("Terrain/MountainReview/approved_albedo");
            // This runs after the loop, so when both textures load they replace the rockstrata
            // albedo and normal on _RockAlbedo and _RockNormal. If either is missing, the
            // rockstrata ones stay.
            var rockNormal = Resources.Load<Texture2D>("Terrain/MountainReview/dark_rock_02_normal");
            if (rockAlbedo != null && rockNormal != null)
            {
                ashMaterial.SetTexture("_RockAlbedo", rockAlbedo);
                ashMaterial.SetTexture("_RockNormal", rockNormal);
                ashMaterial.SetFloat("_RockJointStrength", 0.15f);
            }

            // Ambient-occlusion maps are bound for these three stems only.
            var aoMaps = new[] { ("ash", "_AshAOMap"), ("char", "_CharAOMap"), ("soilcrust", "_SoilAOMap") };
            foreach (var (stem, aoName) in aoMaps)
            {
                var ao = Resources.Load<Texture2D>("Terrain/" + stem + "_ao");
                if (ao != null) ashMaterial.SetTexture(aoName, ao);
            }

            ashMaterial.SetFloat("_TextureStrength", ashLoaded ? 1.0f : 0.0f);
            // The mean albedo constants are sent whether or not their textures loaded.
            ashMaterial.SetFloat("_AshTexMean", AshAlbedoMean);
            ashMaterial.SetFloat("_CharTexMean", CharAlbedoMean);

            var soot = Resources.Load<Texture2D>("Terrain/soot_albedo");
            if (soot != null) ashMaterial.SetTexture("_SootAlbedo", soot);
            ashMaterial.SetFloat("_SootTexMean", SootAlbedoMean);

            // The char albedo is loaded a second time here. If it is absent, char and scorch
            // strengths are zeroed; otherwise they keep whatever values the material already had.
            if (Resources.Load<Texture2D>("Terrain/char_albedo") == null)
            {
                ashMaterial.SetFloat("_CharStrength", 0.0f);
                ashMaterial.SetFloat("_ScorchStrength", 0.0f);
            }
        }

        /// <summary>
        /// Unity calls this once before the first scene loads, so the rock column globals are set
        /// before scene objects render. It does not touch the per-material terrain properties.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void BindRockColumnGlobals()
        {
            var rockStrataAlbedo = Resources.Load<Texture2D>("Terrain/rockstrata_albedo");
            var rockStrataNormal = Resources.Load<Texture2D>("Terrain/rockstrata_normal");
            var rockStrataRough = Resources.Load<Texture2D>("Terrain/rockstrata_roughness");

            // The global rock tiling equals the rockstrata scale in TerrainSets.
            Shader.SetGlobalFloat("_RockTiling", 1.0f / 7.0f);
            Shader.SetGlobalFloat("_RockDetailTiling", 1.0f / 0.9f);

            if (rockStrataNormal != null) Shader.SetGlobalTexture("_RockNormal", rockStrataNormal);
            // Each strength global is 1 when its texture loaded and 0 otherwise, and a missing
            // texture leaves its global texture unset.
            Shader.SetGlobalFloat("_RockNormalStrength", rockStrataNormal != null ? 1.0f : 0.0f);

            if (rockStrataRough != null) Shader.SetGlobalTexture("_RockRoughness", rockStrataRough);
            Shader.SetGlobalFloat("_RockRoughnessStrength", rockStrataRough != null ? 1.0f : 0.0f);

            if (rockStrataAlbedo != null)
            {
                Shader.SetGlobalTexture("_RockAlbedo", rockStrataAlbedo);
                Shader.SetGlobalFloat("_RockTextureStrength", 1.0f);
            }
            else
            {
                Shader.SetGlobalFloat("_RockTextureStrength", 0.0f);
            }
        }
    }
}
