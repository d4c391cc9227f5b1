using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine;

namespace Cinder
{
    /// Terrain's self occlusion from 4 m cells, so that the side of a ridge facing away
    /// from the sun lies in shadow and the side facing it lies in sun.
    public static class TerrainSunShadow
    {
        /// <summary>
        /// Cells are 4 m across a square of ±1500 m, so side is 3000 / 4 + 1 = 751 samples per row.
        /// </summary>
        private const float Cell = 4f, Extent = 1500f, MaxRay = 1800f, Penumbra = 0.02f;
        private static Texture2D map;
        private static readonly int MapId = Shader.PropertyToID("_CinderSunShadow");
        private static readonly int RectId = Shader.PropertyToID("_CinderSunShadowRect");
        private static Vector3 builtFor;

        public static bool Built => map != null;

        /// height samples world y and returns terrain height at (x, z). toSun is the
        /// direction towards the sun; the map is rebuilt when it turns by more than half a degree.
        public static void Apply(bool on, System.Func<float, float, float> height, Vector3 toSun)
        {
            // A null height function or a sun turned less than half a degree keeps the old map.
            if (on && height != null && (map == null || Vector3.Angle(builtFor, toSun) > 0.5f))
                Build(height, toSun);
            Shader.SetGlobalTexture(MapId, map != null ? map : Texture2D.whiteTexture);
            // A zero rect turns the lookup off in shaders; otherwise xy is the world corner and z
            // maps metres to 0..1 across 3000 m.
            Shader.SetGlobalVector(RectId, on && map != null
                ? new Vector4(-Extent, -Extent, 1f / (2f * Extent), 1f) : Vector4.zero);
        }

        private static void Build(System.Func<float, float, float> height, Vector3 toSun)
        {
            var clock = Stopwatch.StartNew();
            int side = Mathf.CeilToInt(2f * Extent / Cell) + 1;
            var h = new float[side * side];
            // The highest sample bounds every ray: once a ray climbs above it nothing further can
            // shade the cell.
            float top = float.MinValue;
            for (int z = 0; z < side; z++)
                for (int x = 0; x < side; x++)
                {
                    float y = height(-Extent + x * Cell, -Extent + z * Cell);
                    h[z * side + x] = y;
                    if (y > top) top = y;
                }

            float Sample(float wx, float wz)
            {
                float fx = (wx + Extent) / Cell, fz = (wz + Extent) / Cell;
                // Outside the sampled square the height is unknown, so the ray stops there and the
                // cell stays lit.
                if (fx < 0 || fz < 0 || fx >= side - 1 || fz >= side - 1) return float.MinValue;
                int u = (int)fx, v = (int)fz; float rx = fx - u, rz = fz - v;
                int i = v * side + u;
                return Mathf.Lerp(Mathf.Lerp(h[i], h[i + 1], rx), Mathf.Lerp(h[i + side], h[i + side + 1], rx), rz);
            }

            var light = new byte[side * side];
            var dir = toSun.normalized;
            Parallel.For(0, side, z =>
            {
                for (int x = 0; x < side; x++)
                {
                    float ox = -Extent + x * Cell, oz = -Extent + z * Cell;
                    // half a metre off the rock so its own triangles do not self test
                    float o = h[z * side + x] + 0.5f;
                    float k = 1f;
                    // Stepping by cell, twice the cell, then four times: the upper
                    // air would otherwise be covered at the bottom step's cost.
                    for (float t = Cell, step = Cell; t < MaxRay; t += step)
                    {
                        float y = o + dir.y * t;
                        if (y > top) break;
                        float g = Sample(ox + dir.x * t, oz + dir.z * t);
                        if (g == float.MinValue) break;
                        // Clearance above the ground, divided by a width growing 2 cm per metre of
                        // distance, gives a soft edge: at 500 m, 5 m of clearance adds 5/11 to one
                        // half.
                        k = Mathf.Min(k, Mathf.Clamp01(0.5f + (y - g) / (t * Penumbra + 1f)));
                        if (k <= 0f) break;
                        // The step widens only after the sample, so each band begins at the
                        // previous step size.
                        step = t < 200 ? Cell : t < 600 ? 2 * Cell : 4 * Cell;
                    }
                    // k stays in 0..1, so the byte spans 0..255 and the texture reads back as
                    // light, 1 meaning full sun.
                    light[z * side + x] = (byte)(k * 255f);
                }
            });

            // A rebuild replaces the old texture; destroying it first keeps turned suns from
            // leaking GPU memory.
            if (map != null) Object.Destroy(map);
            map = new Texture2D(side, side, TextureFormat.R8, false, true)
            { name = "Terrain sun shadow", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            map.SetPixelData(light, 0);
            // The pixel copy in memory is released once uploaded, since only shaders read it.
            map.Apply(false, true);
            builtFor = toSun;
            int dark = 0;
            foreach (var b in light) if (b < 128) dark++;
            UnityEngine.Debug.Log($"[TerrainSunShadow] {side}x{side} cells at {Cell} m, {dark * 100f / light.Length:F1}% in landform shade, {clock.ElapsedMilliseconds} ms");
        }
    }
}
