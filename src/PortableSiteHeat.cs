/*
 * Computes a deterministic scalar field over the horizontal plane and uses it to veto sites. Hash
 * and Noise give smoothed value noise from the corners of the grid cell around a point, Ridge
 * folds that into crests, and Potential warps the coordinate before blending two ridge layers.
 * Clear tests Potential under a rotated rectangle.
 */
using UnityEngine;

namespace Cinder
{
    public static class PortableSiteHeat
    {
        private static float Fraction(float x)
        {
            return x - Mathf.Floor(x);
        }

        private static float Hash(Vector2 p)
        {
            p = new Vector2(Fraction(p.x * 123.34f), Fraction(p.y * 456.21f));
            float d = Vector2.Dot(p, p + Vector2.one * 45.32f);
            p += Vector2.one * d;
            return Fraction(p.x * p.y);
        }

        private static float Noise(Vector2 p)
        {
            Vector2 i = new Vector2(Mathf.Floor(p.x), Mathf.Floor(p.y));
            Vector2 f = p - i;
            // The cubic weights 3f² − 2f³ remove slope breaks at cell edges, and corner hashes in
            // [0, 1) keep the blended result in that range.
            Vector2 u = new Vector2(
                f.x * f.x * (3f - 2f * f.x),
                f.y * f.y * (3f - 2f * f.y)
            );
            return Mathf.Lerp(
                Mathf.Lerp(Hash(i), Hash(i + Vector2.right), u.x),
                Mathf.Lerp(Hash(i + Vector2.up), Hash(i + Vector2.one), u.x),
                u.y
            );
        }

        private static float Ridge(Vector2 p)
        {
            // Peaks at 1 where Noise is 0.5 and drops to 0 at either extreme.
            float n = 1f - Mathf.Abs(Noise(p) * 2f - 1f);
            return n * n;
        }

        public static float Potential(Vector2 p)
        {
            // 1. Warp the sampling coordinate
            Vector2 warp = new Vector2(
                Noise(p * 0.021f) - 0.5f,
                Noise(p * 0.021f + Vector2.one * 57.3f) - 0.5f
            ) * 34f;

            // Each axis moves by up to ±17 units, since Noise − 0.5 lies in [−0.5, 0.5) before
            // scaling by 34.
            p += warp;

            // 2. Procedural ridged elevation
            float elevA = Ridge(p / 52f);
            float elevB = Ridge(p / 52f * 2.7f + Vector2.one * 31.7f);

            // 3. Blend into a clamped [0, 1] potential
            return Mathf.Clamp01(
                elevA * 0.72f +
                elevB * 0.28f
            );
        }


        // Samples a grid of probe points around the center and rejects the
        // placement if any sample exceeds the heat threshold.
        public static bool Clear(Vector3 center, Quaternion heading)
        {
            // 15 × 9 points at unit spacing, 135 samples turned by the heading; the first one
            // above 0.7 ends the scan.
            for (int x = -7; x <= 7; x++)
            for (int z = -4; z <= 4; z++)
            {
                Vector3 worldPos = center + heading * new Vector3(x, 0f, z);

                if (Potential(new Vector2(worldPos.x, worldPos.z)) > 0.7f)
                    return false;
            }

            return true;
        }
    }
}
