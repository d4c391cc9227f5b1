namespace Cinder
{
    using UnityEngine;

    /// <summary>Rover hazard queries: molten lakes and persistent open-water pools.</summary>
    public static class LiquidHazard
    {
        public enum Kind
        {
            None,
            MoltenMetal,
            OpenWater
        }

        /// <summary>True if world position is within the footprint of ANY molten metal lake or open water pool.</summary>
        public static bool InLiquid(Vector3 p)
        {
            return KindAt(p) != Kind.None;
        }

        public static Kind KindAt(Vector3 p)
        {
            // Lakes are checked first with a 4-unit margin, so a point near both a lake and a pool
            // reports MoltenMetal.
            if (MetalLake.PointInAnyLake(p, margin: 4f))
                return Kind.MoltenMetal;
            if (WaterPool.PointInAnyPool(p))
                return Kind.OpenWater;
            return Kind.None;
        }
    }
}
