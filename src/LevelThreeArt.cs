using UnityEngine;

namespace Cinder
{
    /// <summary>Persisted toggle for the production-scale artist source. Disabling this asset
    /// returns Level Three to its original placeholder scene.</summary>
    [CreateAssetMenu(menuName = "CINDER/Level Three Art Candidate")]
    public sealed class LevelThreeArtSettings : ScriptableObject
    {
        public bool enableCandidate;
        static LevelThreeArtSettings _settings;
        static bool _loaded;

        /// <summary>Command-line artifact tooling can exercise both generations without rewriting the manual switch.</summary>
        static float _batchScale;

        static void Load()
        {
            // The flag is set before loading, so a missing asset or bad arguments are never
            // retried.
            if (_loaded) return;
            _loaded = true;
            _settings = Resources.Load<LevelThreeArtSettings>("LevelThreeArtSettings");
            // The command-line scale is read only by the editor running in batch mode; players and
            // the interactive editor always keep it at 0.
            if (!Application.isEditor || !Application.isBatchMode) return;
            string[] args = System.Environment.GetCommandLineArgs();
            int index = System.Array.IndexOf(args, "-cinderL3ArtScale");
            // Only a value above 0 and at most 4 is accepted, and it is parsed with the invariant
            // culture so a decimal point works in any locale.
            if (index >= 0 && index + 1 < args.Length &&
                float.TryParse(args[index + 1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float scale) &&
                scale > 0f && scale <= 4f)
                _batchScale = scale;
        }

        public static bool Active
        {
            get
            {
                Load();
                // Any accepted batch scale switches the candidate on for scenario index 2,
                // whatever the asset's own toggle says.
                return ScenarioDirector.Active.Index == 2 && (_batchScale > 0f || (_settings != null && _settings.enableCandidate));
            }
        }

        /// <summary>Model-native cutter teeth, independent of which level calls the machine.</summary>
        public static float CutterScale => MachineType.ToolSize;
    }

    /// <summary>Configures the three field work lights of a Level Three model; any other light count is rejected.</summary>
    public static class LevelThreeFieldLight
    {
        public static void Apply(GameObject model)
        {
            Light[] found = model.GetComponentsInChildren<Light>(true);
            // The throw happens before any light is changed, so a wrong count leaves every light
            // untouched.
            if (found.Length != 3) throw new System.InvalidOperationException("Expected three field work lights");
            foreach (Light point in found)
            {
                // Dividing a 120 total by 4π gives about 9.55 per light.
                point.intensity = 120f / (4f * Mathf.PI);
                // Range follows the model's vertical world scale; at scale 2 the range is 20.
                point.range = 10f * model.transform.lossyScale.y;
                point.shadows = LightShadows.None;
                point.renderMode = LightRenderMode.ForcePixel;
            }
        }
    }

    /// <summary>Moves the capsule interior and its windows onto a dedicated layer that only the single interior
    /// light reaches, and gives the windows an amber glazing material.</summary>
    public static class LevelThreeShelterLight
    {
        public const int InteriorLayer = 9;

        static Material glazing;
        static Material Glazing()
        {
            // One shared material is cached for every model, and DontSave keeps it from being
            // written into the scene.
            if (glazing != null) return glazing;
            Shader shader = Resources.Load<Shader>("Shaders/CapsuleGlazing");
            if (shader == null) throw new System.InvalidOperationException("Missing capsule glazing shader");
            glazing = new Material(shader) { name = "L3 amber laminated glazing", hideFlags = HideFlags.DontSave };
            return glazing;
        }

        public static void Apply(GameObject model)
        {
            if (model.GetComponent<TransportGlassCamera>() == null) model.AddComponent<TransportGlassCamera>();
            Light[] lights = model.GetComponentsInChildren<Light>(true);
            if (lights.Length != 1) throw new System.InvalidOperationException("Expected one capsule interior light");
            Light interior = lights[0];
            interior.range = 4f * model.transform.lossyScale.y;
            interior.intensity = 45f / (4f * Mathf.PI);
            // The interior light reaches only layer 9, so it lights just the renderers moved onto
            // that layer below.
            interior.cullingMask = 1 << InteriorLayer;
            interior.shadows = LightShadows.None;
            foreach (MeshRenderer renderer in model.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (renderer.name == "ShelterInterior_Geometry" || renderer.name.StartsWith("ShelterWindow_"))
                {
                    renderer.gameObject.layer = InteriorLayer;
                    // Only the windows get the glazing, while the interior geometry keeps its own
                    // material.
                    if (renderer.name.StartsWith("ShelterWindow_")) renderer.sharedMaterial = Glazing();
                }
            }
            interior.shadowBias = 0.02f;
            interior.shadowNormalBias = 0.05f;
            interior.renderMode = LightRenderMode.ForcePixel;
        }
    }
}
