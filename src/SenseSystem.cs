using UnityEngine;

namespace Cinder
{
    /// <summary>
    /// What the wyrm hears through the ash: the nearest registered contacts (WorldRegistry) within
    /// sense range, each pulsing at its own period, as readings for the sense ring.
    /// </summary>
    public static class SenseSystem
    {
        public struct SenseReading
        {
            public Transform Target;
            /// <summary>0..1: loudness, faded with distance and pulsed at the contact's period.</summary>
            public float Bearing01Strength;
            /// <summary>The contact is overhead and within reach of an eruption from below.</summary>
            public bool StrikeCue;
            public Color Tint;
        }

        const float BaseRange = 220f;
        const float StrikeRadius = 9f;
        // Between pulses a contact still reads at this share of its strength.
        const float PulseFloor = 0.55f;
        const float PulseDecay = 3f;

        static readonly WorldRegistry.Contact[] _nearest = new WorldRegistry.Contact[16];

        /// <summary>Range after the level's and the legacy tree's scaling.</summary>
        static float Range => BaseRange * ScenarioDirector.Active.SenseRangeScale * TraitEffects.SenseRangeScale;

        /// <summary>Fills results nearest first and returns how many were written.</summary>
        public static int Tick(WyrmController wyrm, float time, SenseReading[] results)
        {
            if (wyrm == null || results == null || results.Length == 0) return 0;
            // In the terminal crawl only the spring calls; every other contact falls silent.
            Transform terminal = wyrm.TerminalSenseContact;
            if (terminal != null)
            {
                results[0] = new SenseReading { Target = terminal, Bearing01Strength = 1f, Tint = TintOf(terminal) };
                return 1;
            }
            Vector3 head = wyrm.HeadPosition;
            float range = Range;
            bool submerged = wyrm.Depth == DepthState.Deep || wyrm.Depth == DepthState.Shallow;
            int found = WorldRegistry.GetNearest(head, _nearest.Length, _nearest);
            int written = 0;
            for (int i = 0; i < found && written < results.Length; i++)
            {
                var c = _nearest[i];
                Vector3 offset = c.T.position - head;
                float distance = offset.magnitude;
                // Sorted nearest first, so the first contact out of range ends the search.
                if (distance > range) break;
                float falloff = 1f - distance / range;
                results[written++] = new SenseReading
                {
                    Target = c.T,
                    Bearing01Strength = Mathf.Clamp01(c.Loudness * falloff * Pulse(c, time)),
                    StrikeCue = submerged && offset.y > 0f && new Vector2(offset.x, offset.z).magnitude < StrikeRadius,
                    Tint = c.Tint,
                };
            }
            return written;
        }

        /// <summary>
        /// 1 on each beat, decaying toward PulseFloor until the next. Jitter shifts each beat by a
        /// stable per-contact, per-beat amount, so a jitter of 0 keeps a strict cadence.
        /// </summary>
        static float Pulse(WorldRegistry.Contact c, float time)
        {
            if (c.Period <= 0f) return 1f;
            float beats = time / c.Period;
            int beat = Mathf.FloorToInt(beats);
            float shift = c.Jitter * (AshTerrainGenerator.UniformHash01(c.T.GetHashCode(), beat) - 0.5f);
            float phase = Mathf.Repeat(beats - shift, 1f);
            return Mathf.Lerp(PulseFloor, 1f, Mathf.Exp(-PulseDecay * phase));
        }

        static Color TintOf(Transform t)
        {
            // The registered tint when the contact is known, white otherwise.
            return WorldRegistry.GetNearest(t.position, 1, _nearest) == 1 && _nearest[0].T == t ? _nearest[0].Tint : Color.white;
        }
    }
}
