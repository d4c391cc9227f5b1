/*
 * Turns a string key into an instantiated model sized to a target height, or reports that none
 * exists. Prefabs load from Resources/Models/<key> and are cached, misses included. TryInstantiate
 * repairs unsupported materials and scales the copy so its renderer bounds reach the target height
 * in the parent's units. It then seats the model's bottom center on the parent origin and attaches
 * a ModelRefit that re-checks the size over later frames. TryInstantiateAuthored skips all of this
 * and scales by a fixed ratio.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cinder
{

    public static class ModelLibrary
    {

        private const string ResourcesPrefix = "Models/";

        /// <summary>
        /// Also holds null for keys that failed to load, so a missing model is never loaded twice.
        /// </summary>
        private static readonly Dictionary<string, GameObject> _cache =
            new Dictionary<string, GameObject>();

        private static readonly HashSet<string> _missLogged = new HashSet<string>();

        public static bool Has(string key)
        {
            return ResolvePrefab(key) != null;
        }

        /// <summary>
        /// Tries the authored settler first, adding SettlerLocomotion only in play mode; otherwise
        /// it falls back to the bounds-fitted crew model with weathering.
        /// </summary>
        public static bool TryInstantiateCrew(Transform parent, float targetHeight, out GameObject instance)
        {

            if (TryInstantiateAuthored("ash_settler",
                                       parent, targetHeight, 1.726066f, out instance))
            {
                if (Application.isPlaying)
                    instance.AddComponent<SettlerLocomotion>();
                return true;
            }
            return TryInstantiate("crew", parent, targetHeight, out instance, true);
        }

        public static bool TryInstantiateAuthored(string key, Transform parent, float targetHeight,
                                                  float sourceHeight, out GameObject instance)
        {
            instance = null;
            var prefab = ResolvePrefab(key);
            if (prefab == null)
                return false;
            instance = UnityEngine.Object.Instantiate(prefab, parent, false);
            instance.name = key;
            // Sets the scale to targetHeight / sourceHeight, replacing the prefab's own scale; no
            // bounds fitting, material repair or seating takes place.
            instance.transform.localScale = Vector3.one * (targetHeight / sourceHeight);
            FleetWeathering.Attach(instance, key);
            return true;
        }

        public static bool TryInstantiate(string key, Transform parent,
                                          float targetHeight, out GameObject instance,
                                          bool applyFleetWeather = true, bool onlyRenderer = false)
        {
            instance = null;
            var prefab = ResolvePrefab(key);
            if (prefab == null)
                return false;

            instance = UnityEngine.Object.Instantiate(prefab, parent, false);
            instance.name = key;
            // onlyRenderer: the caller brings its own collision, so the model's colliders go at
            // once, before anything (an Edible's collider snapshot, a physics query) can see them.
            if (onlyRenderer)
                foreach (var collider in instance.GetComponentsInChildren<Collider>(true))
                    UnityEngine.Object.DestroyImmediate(collider);
            RepairBrokenMaterials(instance);

            var raw = CombinedRendererBounds(instance);
            if (raw.size.y > 1e-5f)
            {
                // Renderer bounds are in world units while targetHeight is in the parent's units,
                // so the target is converted by the parent's world Y scale. A target of 3 under a
                // parent scaled 2, with a raw height of 1.5, gives fit 6 / 1.5 = 4. The bounds are
                // read again because seating needs the scaled box.
                float fit = targetHeight * Mathf.Max(parent.lossyScale.y, 1e-5f) / raw.size.y;
                instance.transform.localScale *= fit;
                raw = CombinedRendererBounds(instance);
            }
            else
            {
                Debug.LogWarning("[Cinder] ModelLibrary: imported model '" + key + "' has no Renderer " +
                                 "bounds to scale from (" + parent.name + "); instantiated at its " +
                                 "authored size and position.");
            }

            // Moves the bottom center of the bounds onto the parent's origin. A bottom center at
            // parent-local (0.2, -0.1, 0) shifts the instance by (-0.2, 0.1, 0).
            var sitPointWorld = new Vector3(raw.center.x, raw.min.y, raw.center.z);
            var heelOffsetLocal = parent.InverseTransformPoint(sitPointWorld);
            instance.transform.localPosition -= heelOffsetLocal;

            instance.AddComponent<ModelRefit>().Init(targetHeight, parent);

            if (applyFleetWeather)
                FleetWeathering.Attach(instance, key);
            return true;
        }

        public static void RepairMaterialsForEditor(GameObject instance)
        {
            RepairBrokenMaterials(instance);
            instance.GetComponent<ModelRefit>()?.ForceRefit();
        }

        /// <summary>
        /// Works per material slot, replacing any material that is null, has no shader, or uses a
        /// shader counted as broken. Slots without a base texture get the shared BakedMachine
        /// material when it loads. Other broken slots get a new material: on Cinder/BakedModel when
        /// untextured, or on URP Lit, carrying over the texture and base color.
        /// </summary>
        private static void RepairBrokenMaterials(GameObject instance)
        {
            Shader standinShader = null;
            var renderers = instance.GetComponentsInChildren<Renderer>(true);
            for (int r = 0; r < renderers.Length; r++)
            {
                // sharedMaterials returns a copy of the array, so edits only take effect when
                // written back below.
                var mats    = renderers[r].sharedMaterials;
                bool changed = false;
                for (int m = 0; m < mats.Length; m++)
                {
                    var mat = mats[m];

                    if (mat == null || mat.shader == null)
                    {
                        var bakedNull = SharedBakedMachineMaterial();
                        if (bakedNull != null)
                        {
                            mats[m] = bakedNull;
                            changed   = true;
                        }
                        continue;
                    }
                    string shaderName = mat.shader.name;
                    // A shader counts as broken when it is Unity's error shader, when it is
                    // unsupported here, or when its name starts with a glTF or Standard prefix.
                    bool broken =
                        shaderName == "Hidden/InternalErrorShader"
                        || !mat.shader.isSupported
                        || shaderName.StartsWith("glTF")
                        || shaderName.StartsWith("Shader Graphs/glTF")
                        || shaderName.StartsWith("Standard");
                    if (!broken)
                        continue;

                    Texture baseTexture =
                          mat.HasProperty("_BaseMap")          ? mat.GetTexture("_BaseMap")
                        : mat.HasProperty("baseColorTexture")  ? mat.GetTexture("baseColorTexture")
                        : mat.HasProperty("_MainTex")          ? mat.GetTexture("_MainTex")
                        : null;

                    if (baseTexture == null)
                    {
                        var baked = SharedBakedMachineMaterial();
                        if (baked != null)
                        {
                            mats[m] = baked;
                            changed   = true;
                            continue;
                        }
                    }

                    // Only untextured slots try the custom shader; textured slots always use URP
                    // Lit, which is looked up once per call and reused.
                    var targetShader = baseTexture == null
                        ? Shader.Find("Cinder/BakedModel") : null;
                    if (targetShader == null)
                    {
                        if (standinShader == null)
                            standinShader = Shader.Find("Universal Render Pipeline/Lit");
                        targetShader = standinShader;
                    }
                    // With no shader found, the method stops at once, leaving this renderer's
                    // pending changes and every later renderer as they were.
                    if (targetShader == null)
                        return;

                    var standin = new Material(targetShader)
                    {
                        name = mat.name + " (repaired)"
                    };
                    if (baseTexture != null)
                        standin.SetTexture("_BaseMap", baseTexture);

                    Color tint =
                          mat.HasProperty("_BaseColor")      ? mat.GetColor("_BaseColor")
                        : mat.HasProperty("baseColorFactor") ? mat.GetColor("baseColorFactor")
                        : Color.white;
                    standin.SetColor("_BaseColor", tint);
                    mats[m]  = standin;
                    changed    = true;
                }
                if (changed)
                    renderers[r].sharedMaterials = mats;
            }
        }

        private static Material SharedBakedMachineMaterial()
        {
            // Loaded lazily; a failed load stays null and is retried on the next call.
            if (_bakedMachineMat == null)
                _bakedMachineMat = Resources.Load<Material>(
                    "Materials/BakedMachine");
            return _bakedMachineMat;
        }
        private static Material _bakedMachineMat;

        /// <summary>
        /// Returns the union of the world-space bounds of the active renderers under go. With none,
        /// it returns zero-size bounds at the object's position, which the callers' size checks
        /// treat as nothing to scale.
        /// </summary>
        internal static Bounds CombinedRendererBounds(GameObject go)
        {
            var renderers = go.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0)
                return new Bounds(go.transform.position, Vector3.zero);
            var bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
                bounds.Encapsulate(renderers[i].bounds);
            return bounds;
        }

        private static GameObject ResolvePrefab(string key)
        {
            if (_cache.TryGetValue(key, out var cached))
                return cached;

            var prefab = Resources.Load<GameObject>(ResourcesPrefix + key);
            _cache[key] = prefab;
            if (prefab == null && _missLogged.Add(key))
                Debug.Log("[Cinder] ModelLibrary: no imported model for '" + key +
                          "' at Resources/" + ResourcesPrefix + key +
                          ".glb — using primitive fallback.");
            return prefab;
        }

        /// <summary>
        /// Corrects a fitted model whose renderer bounds change after instantiation. Each
        /// LateUpdate compares the bounds height with the target in world units. More than 5% off,
        /// it rescales and reseats the model as TryInstantiate does and resets the stable count. It
        /// removes itself after six consecutive in-tolerance frames, when a third correction would
        /// be needed, after 300 frames, or once the parent is gone.
        /// </summary>
        private sealed class ModelRefit : MonoBehaviour
        {
            private float     _targetHeight;
            private Transform _seatParent;
            private int       _frames;
            private int       _stableFrames;
            private int       _corrections;

            public void Init(float targetHeight, Transform seatParent)
            {
                _targetHeight = targetHeight;
                _seatParent   = seatParent;
            }
            /// <summary>
            /// Applies one immediate correction with the same 5% tolerance, not counted against the
            /// correction limit; it does nothing when the bounds are flat or the parent is gone.
            /// </summary>
            public void ForceRefit()
            {
                if (_seatParent == null) return;
                var bounds = CombinedRendererBounds(gameObject);
                float expected = _targetHeight
                    * Mathf.Max(_seatParent.lossyScale.y, 1e-5f);
                if (bounds.size.y <= 1e-4f) return;
                if (Mathf.Abs(bounds.size.y - expected) / expected
                    <= 0.05f) return;
                transform.localScale *= expected / bounds.size.y;
                bounds = CombinedRendererBounds(gameObject);
                var sitPoint = new Vector3(bounds.center.x, bounds.min.y,
                                           bounds.center.z);
                transform.localPosition -= _seatParent.InverseTransformPoint(
                    sitPoint);
            }

            private void LateUpdate()
            {
                _frames++;
                if (_seatParent == null)
                {
                    Destroy(this);
                    return;
                }

                var bounds = CombinedRendererBounds(gameObject);
                float expected = _targetHeight
                    * Mathf.Max(_seatParent.lossyScale.y, 1e-5f);
                if (bounds.size.y > 1e-4f)
                {
                    // Relative error against the expected height: bounds 3.3 tall against an
                    // expected 3 give 0.1, so the scale is multiplied by 3 / 3.3.
                    float error = Mathf.Abs(bounds.size.y - expected) / expected;
                    if (error > 0.05f)
                    {
                        // The third out-of-tolerance frame removes the component without applying
                        // a correction.
                        if (++_corrections > 2)
                        {

                            Destroy(this);
                            return;
                        }
                        transform.localScale *= expected / bounds.size.y;
                        bounds = CombinedRendererBounds(gameObject);
                        var sitPoint = new Vector3(bounds.center.x, bounds.min.y,
                                                   bounds.center.z);
                        transform.localPosition -=
                            _seatParent.InverseTransformPoint(sitPoint);
                        Debug.Log($"[Cinder] ModelRefit corrected '{name}' to world " +
                                  $"height {expected:F2} (async-import bounds had it " +
                                  $"{error * 100f:F0}% off)");
                        _stableFrames = 0;
                    }
                    else if (++_stableFrames > 5)
                    {
                        Destroy(this);
                    }
                }

                if (_frames > 300)
                    Destroy(this);
            }

        }
    }
}
