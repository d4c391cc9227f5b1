using UnityEngine;

namespace Cinder
{
    /// <summary>
    /// Designer-tunable knobs for the authored-head and skin-ageing work,
    /// inspector-editable through a CINDER/Wyrm Head asset placed at Assets/Resources/WyrmHead.
    /// Absent asset behaves as the constructor defaults below (no magic numbers outside this asset).
    /// </summary>
    [CreateAssetMenu(menuName = "CINDER/Wyrm Head")]
    public sealed class WyrmHeadConfig : ScriptableObject
    {
        static WyrmHeadConfig _current;

        [Tooltip("Use the authored head GLB (Resources/Models/wyrm_head) in place of the code-built prow, jaw, teeth, throat, tendrils and mandibles. Off restores the procedural head.")]
        [SerializeField] bool useAuthoredHead = true;

        /// <summary>Whether WyrmBody should try the authored head before building the procedural one.</summary>
        public bool UseAuthoredHead => useAuthoredHead;

        [Header("Placement")]
        [Tooltip("Snout distance ahead of the neck seam at stage-2 scale (metres). The neck lands on the body ring this far behind the old snout, so the wyrm keeps its length and mouth reach.")]
        [SerializeField, Range(2f, 5f)] float headLength = 3.74f;
        [Tooltip("Lateral radius of the head's neck seam at stage-2 scale (metres); the head scales so this matches the seam ring.")]
        [SerializeField, Range(1f, 2.5f)] float seamRadius = 1.664f;
        [Tooltip("Extra scale on the head so the 16-sided body ring stays hidden inside the head's smooth neck.")]
        [SerializeField, Range(0.9f, 1.15f)] float seamScale = 1.01f;

        /// <summary>Snout distance ahead of the seam (metres at stage-2 scale).</summary>
        public float HeadLength => headLength;
        /// <summary>Seam-ring radius (metres at stage-2 scale).</summary>
        public float SeamRadius => seamRadius;
        /// <summary>Extra seam overrun factor.</summary>
        public float SeamScale => seamScale;

        [Header("Jaw")]
        [Tooltip("Time (s) in the jaw_open clip where the mouth is fully open; JawOpen01 maps 0..1 onto 0..this.")]
        [SerializeField, Min(0.01f)] float jawOpenClipTime = 0.4583f;

        /// <summary>jaw_open clip time at full open.</summary>
        public float JawOpenClipTime => jawOpenClipTime;

        [Header("Mouth look")]
        [SerializeField] Color mouthTint = new Color(0.16f, 0.025f, 0.015f);
        [SerializeField, Range(0f, 1f)] float mouthSmoothness = 0.45f;
        [SerializeField] Color toothTint = new Color(0.55f, 0.46f, 0.34f);
        [SerializeField, Range(0f, 1f)] float toothSmoothness = 0.55f;

        /// <summary>Mouth interior emission colour (self-lit photo register).</summary>
        public Color MouthTint => mouthTint;
        /// <summary>Mouth interior smoothness.</summary>
        public float MouthSmoothness => mouthSmoothness;
        /// <summary>Tooth emission colour.</summary>
        public Color ToothTint => toothTint;
        /// <summary>Tooth smoothness.</summary>
        public float ToothSmoothness => toothSmoothness;

        [Tooltip("Mouth centre in head space at stage-2 scale (x right, y up, z forward from the neck), used for feeding and camera reads.")]
        [SerializeField] Vector3 mouthPoint = new Vector3(0f, -0.05f, 3.3f);

        /// <summary>Mouth centre in head space at stage-2 scale.</summary>
        public Vector3 MouthPoint => mouthPoint;

        [Header("Skin age (WyrmHide scale field)")]
        [Tooltip("Scales spread from the snout down the body as the wyrm grows. Off: today's glassy hide everywhere.")]
        [SerializeField] bool skinAgeing = true;
        [Tooltip("Scaled length from the snout for the youngest wyrm (metres).")]
        [SerializeField, Range(0f, 10f)] float scaledAtHatch = 1.3f;
        [Tooltip("How late in life scales cover the body: scaled length = start + age^this x body length x overrun.")]
        [SerializeField, Range(0.5f, 4f)] float coverageExponent = 2.2f;
        [Tooltip("Scaled length at full age, as a multiple of body length (above 1 reaches the tail tip).")]
        [SerializeField, Range(0.5f, 1.5f)] float coverageOverrun = 1.15f;
        [Tooltip("Width of the scaled region's soft edge: this plus a quarter of the scaled length (metres).")]
        [SerializeField, Range(0.5f, 10f)] float edgeSoftness = 3f;
        [Tooltip("Scale tiles per metre of skin.")]
        [SerializeField, Range(1f, 8f)] float scaleTilesPerMetre = 3.2f;
        [Tooltip("Depth of the scale relief (metres) for an old wyrm; young scales are 60% of this.")]
        [SerializeField, Range(0f, 0.25f)] float scaleRelief = 0.08f;
        [Tooltip("Gloss left on scaled hide, as a fraction of the glassy unscaled hide's.")]
        [SerializeField, Range(0f, 1f)] float scaledGloss = 0.35f;

        /// <summary>Whether the hide ages (scale field wired).</summary>
        public bool SkinAgeing => skinAgeing;
        /// <summary>Scaled length (metres from the snout) at a body age01, once past hatch; negative = unscaled.</summary>
        public float ScaledLength(float age01, float bodyLength)
        {
            // A large negative length reads as unscaled everywhere, including the soft edge beyond
            // it.
            if (!skinAgeing) return -1000f;
            // Example with defaults: age01 0.5 and a 44.25 m body gives 1.3 + 0.5^2.2 x 44.25 x
            // 1.15, about 12.2 m.
            return scaledAtHatch
                 + Mathf.Pow(Mathf.Clamp01(age01), coverageExponent) * bodyLength * coverageOverrun;
        }
        /// <summary>Soft edge width (metres) at a scaled length.</summary>
        public float ScaledEdge(float scaledLength) => edgeSoftness + 0.25f * Mathf.Max(0f, scaledLength);
        /// <summary>Scale tiles per metre of skin.</summary>
        public float ScaleTilesPerMetre => scaleTilesPerMetre;
        /// <summary>Scale-relief depth (metres) for an old wyrm.</summary>
        public float ScaleRelief => scaleRelief;
        /// <summary>Gloss factor applied to scaled skin.</summary>
        public float ScaledGloss => scaledGloss;

        /// <summary>Shared head values, in the same pattern as WyrmGrowthConfig.Current.</summary>
        public static WyrmHeadConfig Current
        {
            get
            {
                // Same lazy load and fallback as WyrmGrowthConfig.Current; one shared instance per
                // domain.
                if (_current == null)
                {
                    _current = Resources.Load<WyrmHeadConfig>("WyrmHead");
                    if (_current == null)
                    {
                        _current = CreateInstance<WyrmHeadConfig>();
                        _current.hideFlags = HideFlags.DontSave;
                    }
                }
                return _current;
            }
        }
    }
}
