using UnityEngine;

namespace Cinder
{
    /// <summary>
    /// Designer-tunable wyrm-life knobs, inspector-editable through a CINDER/Wyrm
    /// Growth asset at Assets/Resources/WyrmGrowth. Absent asset behaves as the constructor
    /// defaults below (no magic numbers outside this asset).
    /// </summary>
    [CreateAssetMenu(menuName = "CINDER/Wyrm Growth")]
    public sealed class WyrmGrowthConfig : ScriptableObject
    {
        static WyrmGrowthConfig _current;

        [Tooltip("Hatchling, runner, wyrm, old wyrm. Multipliers of the 44.25m body path. Maximum 1.9 keeps the complete body inside retained path history.")]
        [SerializeField] float[] lengthFactors = { 0.28f, 0.58f, 1.0f, 1.6f };

        /// <summary>Stage length/width multipliers from the shared growth authority.</summary>
        public float[] LengthFactors => lengthFactors;

        [Header("Neck path transition")]
        [Tooltip("Turn room in body radii. Shared by visible neck and body collider centers.")]
        [SerializeField, Range(2f, 6f)] float neckTurnRadii = 4f;

        /// <summary>Bridge-radius multiplier around a 90-degree corner.</summary>
        public float NeckTurnRadii => neckTurnRadii;

        [Tooltip("Tangent-handle multiplier for a 90-degree bend; straight paths use 1.")]
        [SerializeField, Range(1f, 1.75f)] float bentNeckHandle = 1.5f;

        /// <summary>Geometry-dependent tangent multiplier for bent transition arcs.</summary>
        public float BentNeckHandle => bentNeckHandle;

        /// <summary>Shared growth values, in the same pattern as WyrmHeadConfig.Current.</summary>
        public static WyrmGrowthConfig Current
        {
            get
            {
                // A destroyed asset compares equal to null under Unity's overloaded operator, so
                // the lookup runs again after a domain or scene teardown.
                if (_current == null)
                {
                    _current = Resources.Load<WyrmGrowthConfig>("WyrmGrowth");
                    if (_current == null)
                    {
                        // Fallback instance carries the field initialisers as defaults; DontSave
                        // keeps it out of scenes and assets.
                        _current = CreateInstance<WyrmGrowthConfig>();
                        _current.hideFlags = HideFlags.DontSave;
                    }
                }
                return _current;
            }
        }

        void OnValidate()
        {
            // NaN fails every comparison, so it is replaced before clamping; the fallback matches
            // the field default.
            neckTurnRadii = Mathf.Clamp(float.IsNaN(neckTurnRadii) ? 4f : neckTurnRadii, 2f, 6f);
            bentNeckHandle = Mathf.Clamp(float.IsNaN(bentNeckHandle) ? 1.5f : bentNeckHandle, 1f, 1.75f);
            // Exactly four stages are expected; any other length resets to the defaults rather
            // than padding.
            if (lengthFactors == null || lengthFactors.Length != 4)
                lengthFactors = new[] { 0.28f, 0.58f, 1f, 1.6f };
            // Each factor is clamped to at least the previous stage's, so stages never shrink, and
            // to at most 1.9.
            for (int i = 0; i < 4; i++)
                lengthFactors[i] = Mathf.Clamp(float.IsNaN(lengthFactors[i]) ? 0.1f : lengthFactors[i], i == 0 ? 0.1f : lengthFactors[i - 1], 1.9f);
        }
    }
}
