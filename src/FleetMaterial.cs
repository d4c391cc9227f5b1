/*
 * Swaps the materials on whitelisted vehicle models for weathering-capable ones and feeds each
 * slot a per-renderer property block. The blocks carry a service age, the renderer's world scale
 * and a height ramp across the whole model. FleetMaterialSettings is loaded lazily from Resources
 * and supplies the coating texture, the three ages and the detail scales. Converted materials are
 * cached by source and shared across models. Attach adds or reuses the component and applies at
 * once; Start recomputes the age and reapplies, then LateUpdate reapplies for twelve frames before
 * disabling itself.
 */
using UnityEngine;

namespace Cinder
{
    /// <summary>Service ages and coating settings for fleet paint weathering.</summary>
    [CreateAssetMenu(menuName = "CINDER/Fleet Material Ages")]
    public sealed class FleetMaterialSettings : ScriptableObject
    {
        public Texture2D coating;
        /// <summary>
        /// AgeFor chooses among these three ages; wrecks are always veteran and the colony ship is
        /// always newer.
        /// </summary>
        [Range(0, 1)] public float newer = 0.28f;
        [Range(0, 1)] public float working = 0.65f;
        [Range(0, 1)] public float veteran = 0.95f;
        /// <summary>
        /// The base coating density; colony ship materials multiply it by shipDetailScale, so 0.5 ×
        /// 0.12 gives 0.06.
        /// </summary>
        [Min(0.01f)] public float tilesPerMetre = 0.5f;
        [Range(0, 1)] public float strength = 1;
        /// <summary>
        /// The legacy fields are written only to converted materials that expose
        /// _WeatherFreshPaint.
        /// </summary>
        public Color legacyFreshPaint = new Color(0.4f, 0.385f, 0.35f, 1);
        [Range(0, 1)] public float legacyPaintCoverage = 0.98f;
        [Min(0.01f)] public float legacyDetailScale = 1.5f;
        [Min(0.01f)] public float shipDetailScale = 0.12f;
    }

    public sealed class FleetWeathering : MonoBehaviour
    {
        /// <summary>
        /// Only these model keys are touched; Attach and Apply return early for any other key.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<string> Keys = new()
        { "carapace", "mantle", "l3_cutter", "l3_hauler", "l3_survey", "l3_survey_transport", "crawler", "rig", "lifter", "convoy_truck", "flyer", "colony_ship", "wreck" };
        /// <summary>
        /// Maps each source to its converted copy and each copy to itself, so a second Apply on an
        /// already converted model reuses the same material.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<Material, Material> Materials = new();
        static FleetMaterialSettings settings;
        public static FleetMaterialSettings Settings => settings != null ? settings : settings = Resources.Load<FleetMaterialSettings>("VehicleMaterials/FleetMaterialSettings");
        public static bool Supports(string key) => Keys.Contains(key);
        /// <summary>
        /// Deterministic: an FNV-1a hash of the key's characters, then of x and z rounded to
        /// quarter units, taken mod 3 picks the age. The same key at the same spot always gets the
        /// same age.
        /// </summary>
        public static float AgeFor(string key, Vector3 position)
        {
            var s = Settings; if (s == null) return 0;
            if (key == "wreck") return s.veteran;
            if (key == "colony_ship") return s.newer;
            uint hash = 2166136261u; foreach (char c in key) hash = (hash ^ c) * 16777619u;
            hash = (hash ^ (uint)Mathf.RoundToInt(position.x * 4)) * 16777619u;
            hash = (hash ^ (uint)Mathf.RoundToInt(position.z * 4)) * 16777619u;
            return (hash % 3) switch { 0 => s.newer, 1 => s.working, _ => s.veteran };
        }
        public static void Attach(GameObject model, string key)
        {
            if (!Supports(key) || Settings == null) return;
            var weathering = model.GetComponent<FleetWeathering>();
            if (weathering == null) weathering = model.AddComponent<FleetWeathering>();
            weathering.modelKey = key;
            weathering.serviceAge = AgeFor(key, model.transform.position);
            weathering.Refresh();
        }
        /// <summary>
        /// Recomputes the age from the position at Start, replacing the value Attach wrote if the
        /// model has moved.
        /// </summary>
        void Start() { serviceAge = AgeFor(modelKey, transform.position); Refresh(); }
        public string modelKey;
        [Range(0, 1)] public float serviceAge;
        int settlingFrames;
        void LateUpdate()
        {
            // With the counter running from 0 to 11, Refresh runs twelve times before the
            // component disables itself, so materials or renderers changed in those frames are
            // still converted.
            if (settlingFrames++ < 12) Refresh();
            else enabled = false;
        }
        public void Refresh() => Apply(gameObject, modelKey, serviceAge);
        static Texture Tex(Material m, string name) => m.HasProperty(name) ? m.GetTexture(name) : null;
        static float Number(Material m, string name, float fallback) => m.HasProperty(name) ? m.GetFloat(name) : fallback;
        static Color ColorValue(Material m, string name, Color fallback) => m.HasProperty(name) ? m.GetColor(name) : fallback;
        /// <summary>
        /// Counts as transparent if the render queue is 3000 or higher, _Surface is positive, or
        /// the glTF base alpha is below 0.99; such materials are left as they are.
        /// </summary>
        static bool Transparent(Material m) => m.renderQueue >= 3000 || Number(m, "_Surface", 0) > 0 || ColorValue(m, "baseColorFactor", Color.white).a < 0.99f;
        static Material Convert(Material source)
        {
            // Null, transparent and already-converted materials pass through, as do shaders other
            // than the ones listed below. Colony ship materials are edited in place, baked models
            // are copied, and glTF or URP Lit materials are remapped onto a new FleetPaint
            // material.
            if (source == null || Transparent(source)) return source;
            if (source.shader.name == "Cinder/FleetPaint") return source;
            if (source.shader.name == "Cinder/ColonyShip")
            {
                // Weathered in place, with the ship's finer coating scale.
                source.SetTexture("_WeatherMap", Settings.coating);
                source.SetFloat("_WeatherDensity", Settings.tilesPerMetre * Settings.shipDetailScale);
                source.SetFloat("_WeatherStrength", Settings.strength);
                return source;
            }
            // A cached copy that has since been destroyed reads as null, falls through and is
            // rebuilt.
            if (Materials.TryGetValue(source, out var existing) && existing != null) return existing;
            Material converted;
            if (source.shader.name == "Cinder/BakedModel") converted = new Material(source);
            else if (source.HasProperty("baseColorFactor") || source.shader.name == "Universal Render Pipeline/Lit")
            {
                converted = new Material(Shader.Find("Cinder/FleetPaint"));
                bool gltf = source.HasProperty("baseColorFactor");
                converted.SetColor("_BaseColor", ColorValue(source, gltf ? "baseColorFactor" : "_BaseColor", Color.white));
                var albedo = Tex(source, gltf ? "baseColorTexture" : "_BaseMap");
                if (albedo != null) { converted.SetTexture("_BaseMap", albedo); converted.SetTextureScale("_BaseMap", source.GetTextureScale(gltf ? "baseColorTexture" : "_BaseMap")); converted.SetTextureOffset("_BaseMap", source.GetTextureOffset(gltf ? "baseColorTexture" : "_BaseMap")); }
                converted.SetFloat("_Metallic", Number(source, gltf ? "metallicFactor" : "_Metallic", 0));
                // URP has no roughness, so it becomes one minus smoothness: the default 0.3 gives
                // 0.7.
                converted.SetFloat("_Roughness", gltf ? Number(source, "roughnessFactor", 1) : 1 - Number(source, "_Smoothness", .3f));
                if (gltf && Tex(source, "metallicRoughnessTexture") != null) converted.SetTexture("_ORMMap", Tex(source, "metallicRoughnessTexture"));
                var normal = Tex(source, gltf ? "normalTexture" : "_BumpMap"); if (normal != null) converted.SetTexture("_NormalMap", normal);
                converted.SetFloat("_NormalScale", Number(source, gltf ? "normalTexture_scale" : "_BumpScale", 1));
                var occlusion = Tex(source, gltf ? "occlusionTexture" : "_OcclusionMap"); if (occlusion != null) converted.SetTexture("_OcclusionMap", occlusion);
                converted.SetFloat("_OcclusionStrength", Number(source, gltf ? "occlusionStrength" : "_OcclusionStrength", 1));
                var emission = Tex(source, gltf ? "emissiveTexture" : "_EmissionMap"); if (emission != null) converted.SetTexture("_EmissionMap", emission);
                converted.SetColor("_EmissionColor", ColorValue(source, gltf ? "emissiveFactor" : "_EmissionColor", Color.black));
                // Prefers _Cull, then cullMode, then 2.
                converted.SetFloat("_Cull", Number(source, "_Cull", Number(source, "cullMode", 2)));
            }
            else return source;
            converted.name = source.name + " / Fleet wear";
            converted.SetTexture("_WeatherMap", Settings.coating);
            converted.SetFloat("_WeatherDensity", Settings.tilesPerMetre);
            converted.SetFloat("_WeatherStrength", Settings.strength);
            if (converted.HasProperty("_WeatherFreshPaint"))
            {
                converted.SetColor("_WeatherFreshPaint", Settings.legacyFreshPaint);
                converted.SetFloat("_WeatherPaintCoverage", Settings.legacyPaintCoverage);
                converted.SetFloat("_WeatherLegacyScale", Settings.legacyDetailScale);
            }
            Materials[source] = converted; Materials[converted] = converted;
            return converted;
        }
        public static int Apply(GameObject model, string key, float age)
        {
            // Returns the number of material slots given weathering blocks, or 0 when the key,
            // settings or coating is missing.
            if (!Supports(key) || Settings == null || Settings.coating == null) return 0;
            int count = 0; var block = new MaterialPropertyBlock();
            var renderers = model.GetComponentsInChildren<Renderer>(true);
            float bodyBottom = float.PositiveInfinity, bodyTop = float.NegativeInfinity;
            // The first pass takes the model-space heights of all eight local-bounds corners of
            // every renderer, including inactive ones, to find the body's lowest and highest
            // points.
            foreach (var subject in renderers)
            {
                var bounds = subject.localBounds;
                var toModel = model.transform.worldToLocalMatrix * subject.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i choose the sign of the x, y and z extents.
                    var corner = bounds.center + Vector3.Scale(bounds.extents,
                        new Vector3(i % 2 == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    float height = toModel.MultiplyPoint3x4(corner).y;
                    bodyBottom = Mathf.Min(bodyBottom, height); bodyTop = Mathf.Max(bodyTop, height);
                }
            }
            foreach (var subject in renderers)
            {
                var materials = subject.sharedMaterials; bool changed = false;
                for (int slot = 0; slot < materials.Length; slot++)
                {
                    var converted = Convert(materials[slot]); if (converted == null) continue;
                    if (converted.HasProperty("_WeatherAge"))
                    {
                        changed |= converted != materials[slot]; materials[slot] = converted;
                        // Reads the slot's existing block first, so other per-slot values survive
                        // alongside the weather ones.
                        subject.GetPropertyBlock(block, slot);
                        block.SetFloat("_WeatherAge", age);
                        var s = subject.transform.lossyScale;
                        block.SetVector("_WeatherScale", new Vector4(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z), 0));
                        var toModel = model.transform.worldToLocalMatrix * subject.transform.localToWorldMatrix;
                        // Row 1 of the renderer-to-model matrix gives model-space height as a dot
                        // product with (x, y, z, 1); scaling and offsetting it maps the bottom to
                        // 0 and the top to 1. With bottom −0.5 and top 1.5, a point at 0.5 gives
                        // 0.5.
                        var bodyHeight = toModel.GetRow(1) / Mathf.Max(bodyTop - bodyBottom, .001f);
                        bodyHeight.w -= bodyBottom / Mathf.Max(bodyTop - bodyBottom, .001f);
                        block.SetVector("_WeatherBodyHeight", bodyHeight);
                        subject.SetPropertyBlock(block, slot);
                        block.Clear(); count++;
                    }
                }
                // sharedMaterials returns a copy of the array, so the edited array is assigned
                // back only when a slot actually changed.
                if (changed) subject.sharedMaterials = materials;
            }
            return count;
        }
    }
}
