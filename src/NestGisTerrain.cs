using UnityEngine;

namespace Cinder
{
    /// <summary>
    /// Level-4 ground beyond the ±512 m playable patch, out to ±1500 m: the ranges that close the
    /// view around the hollow. World height in metres; RealismLook blends it onto the patch edge.
    /// </summary>
    public static class NestGisTerrain
    {
        const float Patch = 512f, Reach = 1500f;
        const int Seed = 61357;

        public static float Height(float x, float z)
        {
            // Past the patch the plain keeps the height of the patch rim, then climbs into ridged
            // ranges that are highest at the far edge of the view.
            float px = Mathf.Clamp(x, -Patch, Patch), pz = Mathf.Clamp(z, -Patch, Patch);
            float rim = NestLevel.Surface(px, pz);
            float out01 = Mathf.InverseLerp(Patch, Reach, Mathf.Max(Mathf.Abs(x), Mathf.Abs(z)));
            float rise = Mathf.SmoothStep(0f, 1f, out01);
            float ranges = ValueNoise.Ridged(x / 460f, z / 460f, Seed, 5);
            float foothills = ValueNoise.Fbm(x / 170f, z / 170f, Seed + 7, 4);
            return rim + rise * (140f + 560f * ranges) + Mathf.Sqrt(out01) * 45f * foothills;
        }
    }
}
