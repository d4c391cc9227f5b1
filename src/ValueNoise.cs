using UnityEngine;

namespace Cinder
{
    /// <summary>
    /// Deterministic 2D value noise + fbm. Output ~[0,1]. Pure function of
    /// position+seed: identical results on every machine.
    /// </summary>
    public static class ValueNoise
    {
        // Integer-lattice hash -> [0,1).
        static float Hash(int x, int y, int seed)
        {
            // Wrapping integer overflow is intended here; the result depends only on the inputs.
            int h = x * 374761393 + y * 668265263 + seed * 1442695041;
            uint hu = (uint)((h ^ (int)((uint)h >> 13)) * 1274126177);
            // Keeps the low 24 bits, which a float stores exactly, and divides by 2^24 so the
            // result stays below 1.
            return ((hu ^ (hu >> 16)) & 0xFFFFFF) / 16777216f;
        }

        static float SmoothStep(float t)
        {
            return t * t * (3f - 2f * t);
        }

        public static float Sample(float x, float y, int seed)
        {
            // Floor, not a cast, so negative coordinates map to the cell below instead of toward
            // zero.
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            float v00 = Hash(x0, y0, seed);
            float v10 = Hash(x0 + 1, y0, seed);
            float v01 = Hash(x0, y0 + 1, seed);
            float v11 = Hash(x0 + 1, y0 + 1, seed);
            // Smoothed weights make the gradient zero at lattice points, so cell edges show no
            // creases.
            float sx = SmoothStep(fx), sy = SmoothStep(fy);
            return Mathf.Lerp(Mathf.Lerp(v00, v10, sx), Mathf.Lerp(v01, v11, sx), sy);
        }

        // Fractal brownian motion, normalized to ~[0,1].
        public static float Fbm(float x, float y, int seed, int octaves = 4, float lacunarity = 2f, float gain = 0.5f)
        {
            float sum = 0f, amp = 0.5f, freq = 1f, norm = 0f;
            for (int i = 0; i < octaves; i++)
            {
                // Each octave gets its own seed offset so layers are not the same pattern
                // rescaled.
                sum += amp * Sample(x * freq, y * freq, seed + i * 101);
                norm += amp;
                amp *= gain;
                freq *= lacunarity;
            }
            // Dividing by the summed amplitudes keeps the result in Sample's range for any octave
            // count; zero octaves divides 0 by 0.
            return sum / norm;
        }

        // Ridged variant: stacks squared (1 - abs(2n-1)) octaves so the output has
        // ridges whose crest sits at 1.0 along each octave's n = 0.5 contour.
        public static float Ridged(float x, float y, int seed, int octaves = 4)
        {
            float sum = 0f, amp = 0.5f, freq = 1f, norm = 0f;
            for (int i = 0; i < octaves; i++)
            {
                float n = Sample(x * freq, y * freq, seed + i * 131);
                n = 1f - Mathf.Abs(n * 2f - 1f);
                // Squaring sharpens the crests and flattens the valleys toward 0.
                sum += amp * n * n;
                norm += amp;
                amp *= 0.5f;
                freq *= 2f;
            }
            return sum / norm;
        }
    }
}
