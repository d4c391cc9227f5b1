using UnityEngine;

namespace Cinder
{
    // All the knobs for the "mesa and columns" cliff silhouette, in one
    // place so they can be tuned.
    //
    // Loaded from Resources on first use. If no asset is present, instance
    // defaults apply.
    [CreateAssetMenu(fileName = "MesaConfig", menuName = "Cinder/Mesa Config")]
    public sealed class MesaConfig : ScriptableObject
    {
        // ---- plateau geometry ----
        [Header("Footprint (per-cluster random range, metres)")]
        public float radiusMin = 45f;
        public float radiusMax = 90f;
        [Header("Plateau height (per-cluster random range, metres)")]
        public float topHeightMin = 35f;
        public float topHeightMax = 55f;
        [Header("Flank (cliff profile)")]
        [Tooltip("Wavelength of the ridged noise that warps the plateau edge, in metres. Smaller = busier, more broken edge outline.")]
        public float edgeNoisePeriod = 90f;
        [Tooltip("How much of the warped radial falloff must accumulate before ground becomes plateau. Larger = smaller top relative to the footprint.")]
        [Range(0.1f, 0.9f)] public float cliffThreshold = 0.42f;
        [Tooltip("Width of the 0→1 cliff transition band. Smaller = steeper, more vertical flank.")]
        [Range(0.01f, 0.4f)] public float cliffBand = 0.06f;

        // ---- columns ----
        [Header("Columns (per-cluster ranges)")]
        public int columnCountMin = 20;
        public int columnCountMax = 60;
        public float columnRadiusMin = 2.2f;
        public float columnRadiusMax = 4.5f;
        public float columnHeightMin = 7f;
        public float columnHeightMax = 18f;
        [Tooltip("How far into the footprint columns scatter, as a fraction of the cluster radius.")]
        [Range(0.2f, 1f)] public float columnSpread = 0.8f;

        [Header("Top flatness (column top-jitter range, metres — smaller = flatter plateau)")]
        public float topJitterMin = 8f;
        public float topJitterMax = 24f;

        // ---- Mesa Lab ----
        [Header("Mesa Lab")]
        [Tooltip("Seed for the single lab cluster. Different seeds sample different clusters from the ranges above, exactly as the game does.")]
        public int labSeed = 1;

        static MesaConfig _active;

        // Cached for the process lifetime so each landscape build does not
        // load the resource again.
        public static MesaConfig ActiveOrDefaults()
        {
            // Once loaded, edits to the asset are not seen until InvalidateCache is called.
            if (_active != null) return _active;
            _active = Resources.Load<MesaConfig>(nameof(MesaConfig));
            // Fallback has the field defaults above.
            if (_active == null) _active = CreateInstance<MesaConfig>();
            return _active;
        }

        // Drops the cached copy so the next call loads it again.
        public static void InvalidateCache() => _active = null;
    }
}
