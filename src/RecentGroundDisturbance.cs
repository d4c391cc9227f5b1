/*
 * Models one yaw-rotated, uniformly scaled ground stamp in four shapes and answers, for any world
 * x,z, a height offset, a signed footprint distance and a compaction amount. TryCreate is the only
 * way to get an instance: it validates the inputs and samples the terrain across the footprint
 * before handing out a stamp. Every query maps the point into a local frame through the stored
 * inverse yaw and divides by Scale, so each shape is authored in a fixed box of about ±4 local
 * units. Compaction is derived from Delta, so only depressions count as compacted.
 */
using UnityEngine;

namespace Cinder {
public sealed class RecentGroundDisturbance {
    public enum Shape { Bore, Tracks, Scrape, Cracks }
    public readonly Shape Kind;
    public readonly Vector3 Center;
    public readonly Quaternion Heading;
    public readonly float Scale;
    /// <summary>
    /// Bounds Delta's square early-out; the local ±4 box under any yaw reaches at most 4·√2 ≈ 5.66
    /// from the centre, so 6 never cuts off a nonzero point.
    /// </summary>
    public float Radius => 6f * Scale;
    readonly Quaternion inverse;
    static readonly Vector2[] PlateSeeds = {
        new Vector2(-4.1876554f,-4.586546f), new Vector2(-2.888386f,-4.393035f), new Vector2(-1.0186663f,-3.9094832f), new Vector2(0.4139562f,-4.5494776f), new Vector2(1.4125824f,-4.6385636f), new Vector2(2.8382556f,-4.6760173f), new Vector2(4.044423f,-3.9094265f), new Vector2(-4.3867927f,-2.5224748f), new Vector2(-2.7039f,-2.61307f), new Vector2(-1.1358141f,-3.201649f), new Vector2(-0.4020897f,-2.540774f), new Vector2(1.7481349f,-3.2528934f), new Vector2(2.7516093f,-2.759166f), new Vector2(4.2780695f,-3.0643306f), new Vector2(-4.3069487f,-1.4920288f), new Vector2(-2.495449f,-1.8297973f), new Vector2(-1.347775f,-1.699493f), new Vector2(-0.4130478f,-1.8408303f), new Vector2(1.5093002f,-1.1692373f), new Vector2(3.1504965f,-1.678109f), new Vector2(4.7789145f,-1.3271482f), new Vector2(-3.9383137f,0.2113316f), new Vector2(-2.8444479f,0.3297698f), new Vector2(-1.3825237f,0.1089732f), new Vector2(-0.1916766f,-0.2766378f), new Vector2(1.4732724f,-0.0280328f), new Vector2(2.443137f,0.3552116f), new Vector2(4.342992f,-0.455657f), new Vector2(-4.058485f,1.1604753f), new Vector2(-3.091824f,1.565221f), new Vector2(-1.4290514f,1.3494195f), new Vector2(0.2091927f,1.4432116f), new Vector2(1.4443316f,1.3059688f), new Vector2(3.0539515f,1.7034281f), new Vector2(4.1428776f,1.6588182f), new Vector2(-4.4077964f,3.1401954f), new Vector2(-3.1177735f,3.0700033f), new Vector2(-1.7866889f,2.7758296f), new Vector2(-0.2422771f,2.4458756f), new Vector2(1.8875637f,3.0444906f), new Vector2(3.0877388f,2.6979127f), new Vector2(4.648746f,2.4949622f), new Vector2(-4.60789f,3.9283414f), new Vector2(-2.5383422f,3.9456449f), new Vector2(-1.2497979f,4.798609f), new Vector2(-0.3237405f,4.554512f), new Vector2(1.0299855f,4.1454663f), new Vector2(2.9068696f,3.9516432f), new Vector2(4.412395f,4.069684f)
    };

    RecentGroundDisturbance(Shape kind, Vector3 center, Quaternion heading, float scale) {
        Kind = kind; Center = center; Heading = heading; inverse = Quaternion.Inverse(heading); Scale = scale;
    }
    static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
    /// <summary>
    /// Leaves stamp null and returns false on the first failed check; scale must lie in [1, 5].
    /// </summary>
    public static bool TryCreate(ITerrain ground, Shape kind, Vector3 point, Quaternion heading, float scale,
        out RecentGroundDisturbance stamp) {
        stamp = null;
        if (ground == null || !System.Enum.IsDefined(typeof(Shape), kind) || !Finite(scale) || scale < 1f ||
            scale > 5f || !Finite(point.x) || !Finite(point.z) || !Finite(heading.eulerAngles.y)) return false;
        var candidate = new RecentGroundDisturbance(kind, point, Quaternion.Euler(0f, heading.eulerAngles.y, 0f), scale);
        Bounds bounds = ground.WorldBounds;
        // Samples 21 points per axis, from local −4.1 up to about 3.9 in 0.4 steps, each rotated
        // and scaled into world space.
        for (float u = -4.1f; u <= 4.11f; u += 0.4f) for (float v = -4.1f; v <= 4.11f; v += 0.4f) {
            var q = point + candidate.Heading * new Vector3(u * scale, 0f, v * scale);
            float ash = ground.SampleAshDepth(q.x, q.z), surface = ground.SampleAshSurface(q.x, q.z);
            // A sample fails on non-finite ash, ash depth below 1 + 0.4·scale (1.8 at scale 2),
            // normalised elevation above 0.15, or a position outside the terrain's x,z bounds; one
            // failure rejects the whole stamp.
            if (!Finite(ash) || !Finite(surface) || ash < 1f + 0.4f * scale || ground.SampleElevation01(q.x, q.z) > 0.15f ||
                q.x < bounds.min.x || q.x > bounds.max.x || q.z < bounds.min.z || q.z > bounds.max.z) return false;
        }
        // Tracks skip this flatness test; other shapes test the ash surface gradient on a coarser
        // 0.8 grid, and only at points inside their own footprint.
        if (kind != Shape.Tracks) for (float u = -4f; u <= 4f; u += 0.8f)
            for (float v = -4f; v <= 4f; v += 0.8f) {
                var q = point + candidate.Heading * new Vector3(u * scale, 0f, v * scale);
                if (candidate.DomainDistance(q.x, q.z) > 0f) continue;
                // The differences span 0.4 world units, so the 0.18 limit below corresponds to a
                // slope of about 0.45.
                float sx = ground.SampleAshSurface(q.x + 0.2f, q.z) - ground.SampleAshSurface(q.x - 0.2f, q.z);
                float sz = ground.SampleAshSurface(q.x, q.z + 0.2f) - ground.SampleAshSurface(q.x, q.z - 0.2f);
                if (!Finite(sx) || !Finite(sz) || Mathf.Sqrt(sx * sx + sz * sz) > 0.18f) return false;
            }
        stamp = candidate;
        return true;
    }
    /// <summary>
    /// Computes (1 − v²/r²)², which is 1 at v = 0 and 0 from |v| ≥ radius; Bump(0.3, 0.6) ≈ 0.56.
    /// </summary>
    static float Bump(float value, float radius) {
        float t = Mathf.Max(0f, 1f - (value * value) / (radius * radius));
        return t * t;
    }
    static float Box(float value, float half, float feather) {
        return Bump(Mathf.Max(0f, Mathf.Abs(value) - half), feather);
    }
    static float Mod(float value, float period) {
        return value - Mathf.Floor(value / period) * period;
    }
    public float Delta(float x, float z) {
        if (Mathf.Abs(x - Center.x) > Radius || Mathf.Abs(z - Center.z) > Radius) return 0f;
        Vector3 local = (inverse * new Vector3(x - Center.x, 0f, z - Center.z)) / Scale;
        // Negating the local axes mirrors each shape through its centre, which decides the side of
        // one-sided features such as the Scrape berm; points past local ±4 contribute nothing.
        x = -local.x; z = -local.z; if (Mathf.Abs(x) >= 4f || Mathf.Abs(z) >= 4f) return 0f;
        float d;
        if (Kind == Shape.Bore) {
            float r = Mathf.Sqrt(x * x + z * z);
            // Pit 0.28 deep at the centre and gone by r = 0.6, inside a rim peaking at r = 0.85
            // whose height varies between 0.165 and 0.435 over three lobes.
            d = -0.28f * Bump(r, 0.6f) +
                0.30f * Bump(r - 0.85f, 0.55f) * (1f + 0.45f * Mathf.Sin(Mathf.Atan2(z, x) * 3f));
        } else if (Kind == Shape.Tracks) {
            float side = x >= 0f ? 1f : -1f;
            float offset = x - side * (1.45f + 0.045f * Mathf.Sin(z * 0.70f));
            // Cuts z into 0.22-long segments starting at −3.6; across is the centred position
            // within a segment (−0.11 to 0.11), and the segment number seeds the per-segment width
            // and erosion.
            float segment = Mathf.Floor((z + 3.6f) / 0.22f);
            float across = Mod(z + 3.6f, 0.22f) - 0.11f;
            float width = 0.390f + 0.018f * Mathf.Sin(segment * 1.73f + side);
            float depthOrder = Box(offset, width, 0.07f);
            float band = Box(across + 0.008f * Mathf.Sin(offset * 15f + segment), 0.024f, 0.022f)
                       * Box(offset, width - 0.025f, 0.03f);
            float erode = 0.92f + 0.08f * Mathf.Sin(segment * 2.13f + side);
            float rim = 0.028f * Bump(Mathf.Abs(offset) - 0.48f, 0.16f) *
                        (0.65f + 0.35f * Mathf.Sin(z * 4.30f + side));
            // A trough 0.09 deep with 0.016 grooves and a small rim, at full strength for |z| ≤
            // 2.7 and faded to zero by |z| = 3.75, so the tracks taper off.
            d = (-0.090f * depthOrder - 0.016f * band * erode + rim) *
                Bump(Mathf.Max(0f, Mathf.Abs(z) - 2.7f), 1.05f);
        } else if (Kind == Shape.Scrape) {
            float xw = 2.35f + 0.08f * Mathf.Sin(z * 2.10f) + 0.04f * Mathf.Sin(z * 6.70f);
            float zw = 2.85f + 0.13f * Mathf.Sin(x * 2.70f) + 0.05f * Mathf.Sin(x * 7.10f);
            float patch = Box(x, xw, 0.12f) * Box(z, zw, 0.12f);
            float a = 0.009f * Bump(Mod(z + 0.1f * Mathf.Sin(x * 2.1f) + 0.035f * Mathf.Sin(x * 11f), 0.29f) - 0.145f, 0.06f);
            float b = 0.005f * Bump(Mod(x + 0.045f * Mathf.Sin(z * 2.1f), 0.37f) - 0.185f, 0.05f) * Bump(z + 0.5f * Mathf.Sin(x * 4f), 1.6f);
            float scraped = (-0.055f + 0.007f * Mathf.Sin(x * 1.7f + z * 0.8f) - a - b) * patch;
            float berm = 0.055f * Bump(z - zw - 0.11f, 0.2f) * Bump(x, 2.45f) * (0.65f + 0.35f * Mathf.Sin(x * 7.2f));
            d = scraped + berm;
        } else {
            // Deterministic broken plate: local seam distance shapes two flanking slabs.
            float best = float.MaxValue, next = float.MaxValue; Vector2 seed = default; Vector2 second = default;
            foreach (var s in PlateSeeds) {
                float q = (new Vector2(x, z) - s).sqrMagnitude;
                if (q < best) { next = best; second = seed; best = q; seed = s; }
                else if (q < next) { next = q; second = s; }
            }
            // (d2² − d1²) / (2·|s1 − s2|) is the distance to the bisector between the two nearest
            // seeds, so seam is 0 on the edge between their cells.
            float seam = (next - best) / (2f * Vector2.Distance(seed, second));
            float width = 0.090f + 0.025f * Mathf.Sin(seed.x * 3f + seed.y * 7f);
            d = (-0.20f * Bump(seam, width) + 0.025f * Bump(seam - 0.18f, 0.14f) * Mathf.Sin(seed.x + seed.y)) *
                Bump(Mathf.Sqrt(x * x + z * z), 3.8f);
        }
        return d * Scale;
    }
    /// <summary>
    /// Negative inside and positive outside, in world units: Tracks use two bands of half-width 1
    /// about x = ±1.45 up to |z| 3.8, Scrape a 3.2 × 4 half-extent box, Bore a circle of 1.5 and
    /// Cracks one of 3.8. Every test is symmetric, so Delta's mirroring makes no difference here.
    /// </summary>
    public float DomainDistance(float x, float z) {
        Vector3 local = (inverse * new Vector3(x - Center.x, 0f, z - Center.z)) / Scale;
        float value;
        if (Kind == Shape.Tracks) value = Mathf.Max(Mathf.Abs(Mathf.Abs(local.x) - 1.45f) - 1f, Mathf.Abs(local.z) - 3.8f);
        else if (Kind == Shape.Scrape) value = Mathf.Max(Mathf.Abs(local.x) - 3.2f, Mathf.Abs(local.z) - 4f);
        else value = new Vector2(local.x, local.z).magnitude - (Kind == Shape.Bore ? 1.5f : 3.8f);
        return value * Scale;
    }
    /// <summary>
    /// Divides the depth by 0.18 local units and clamps to [0, 1]: raised points give 0, and the
    /// Bore centre at −0.28 gives 1.
    /// </summary>
    public float Compaction(float x, float z) { return Mathf.Clamp01(-Delta(x, z) / (0.18f * Scale)); }
}}
