/*
 * Shared enums and the per-sample record used by wyrm contact checks. The enums cover depth layers
 * from deep to airborne, contact enter/stay/exit phases, sky presets and relative size bands.
 */
using UnityEngine;

namespace Cinder
{
    public enum DepthState
    {
        Deep,
        Shallow,
        Surface,
        Airborne
    }

    /// One sample of a wyrm body or head for contact checks.
    public struct WyrmContactSample
    {
        public Vector3 center;

        public Vector3 up;

        public float radius;

        public int ring;
    }

    public enum WyrmContactPhase
    {
        Enter,
        Stay,
        Exit
    }

    public enum SkyPreset
    {
        Overcast,
        Stormfront,
        BrokenCloud
    }

    public enum SizeBand
    {
        Outmatched,
        Parity,
        Dominant
    }
}
