/*
 * Holds the tunables for tearing body segments off on heavy wounds, for regrowing them, and for
 * the speed and turn bonuses each lost segment gives. A single static instance is shared and
 * cached. ActiveOrDefaults loads it from Resources on first use and falls back to a default
 * instance. InvalidateCache clears it so the next call loads again.
 */
using UnityEngine;

namespace Cinder
{
    /// <summary>
    /// Segment severage + wound behaviour bank. Tunables only live here.
    /// Loaded from Resources/SegmentLossConfig.asset when present, otherwise an
    /// in-memory default instance is created.
    /// </summary>
    [CreateAssetMenu(fileName = "SegmentLossConfig", menuName = "Cinder/Segment Loss Config")]
    public sealed class SegmentLossConfig : ScriptableObject
    {
        [Header("Trigger")]
        [Tooltip("A wound burning at least this many life-clock seconds (AFTER the Hide damage scale) tears segments. Reference: a rival bite burns 45 s; turret/flyer chip damage should stay below this.")]
        public float heavyWoundSeconds = 20f;

        [Tooltip("Segments torn per qualifying heavy wound.")]
        public int segmentsPerHeavyWound = 1;

        [Header("Body")]
        [Tooltip("Body rings per segment (60 rings total; 3 = one visible hide band).")]
        public int ringsPerSegment = 3;

        [Tooltip("Cap on total segments lost in one life. 8 segments x 3 rings = 24 of 60 rings (40% of the body); the cap also protects the dorsal-fin span.")]
        public int maxSegmentsLost = 8;

        [Header("Regrowth")]
        [Tooltip("Mass eaten (Vitals.Mass units) to regrow one lost segment. 0 disables regrowth — losses last the life, rebirth restores the whole body. Left 0 by default because the right threshold needs a playtest read of typical per-life mass.")]
        public float regrowMassPerSegment;

        [Header("Shorter = faster (per segment lost)")]
        [Tooltip("Additive max-speed bonus per lost segment (0.03 = +3%; +24% at the 8-segment cap).")]
        public float speedBonusPerSegment = 0.03f;

        [Tooltip("Additive turn-rate bonus per lost segment (0.05 = +5%; +40% at the cap).")]
        public float turnBonusPerSegment = 0.05f;

        [Header("Shed fragments (F6 mutagen vector)")]
        [Tooltip("Seconds a shed fragment persists on the ash. 0 = for the rest of the life (settlers will want to find them; max one per lost segment).")]
        public float fragmentLifetimeSeconds = 0f;

        // Shared active instance.
        static SegmentLossConfig _active;

        /// <summary>Loaded asset, else an in-memory default instance — the system
        /// never dereferences a missing asset.</summary>
        public static SegmentLossConfig ActiveOrDefaults()
        {
            // Unity's overloaded null check also treats a destroyed asset as null, so a destroyed
            // cache reloads here instead of being returned.
            if (_active != null) return _active;
            _active = Resources.Load<SegmentLossConfig>("SegmentLossConfig");
            // A runtime instance takes the field initialisers: a 20 s wound threshold, 3 rings per
            // segment, an 8-segment cap and regrowth off.
            if (_active == null) _active = CreateInstance<SegmentLossConfig>();
            return _active;
        }

        /// <summary>
        /// The next ActiveOrDefaults call reloads from Resources. References that callers already
        /// hold still point at the old object.
        /// </summary>
        public static void InvalidateCache() => _active = null;
    }
}
