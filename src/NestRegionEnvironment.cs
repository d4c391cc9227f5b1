using System.Collections.Generic;
using UnityEngine;

namespace Cinder
{
    /// <summary>
    /// The level-4 region around the ancestral hollow. Open ground is kept along the three routes
    /// from home to the sources, the discovery canyon, the Company haul road and around the lake;
    /// mountains rise between them (Relief: metres of rock above the ash plain of NestLevel.Surface,
    /// the canyon ridges of NestApproach included), and the ascents climb them on ramps.
    /// Build dresses the region with its habitat and mountain scrub.
    /// </summary>
    public static class NestRegionEnvironment
    {
        public const float PlayableHalfExtent = 490f;

        // The lake is the brine source, NestLevel's third source point.
        static readonly Vector2 LakeCenter = new Vector2(-130f, 270f);
        public static readonly Vector2 LakeRadii = new Vector2(48f, 36f);

        /// <summary>
        /// The Company haul road, from its camp by the north-eastern seams (index 0, at the region
        /// edge) down to the felt flats (last index, beside the felt source).
        /// </summary>
        public static readonly Vector2[] HaulRoute =
        {
            new Vector2(470f, 432f), new Vector2(432f, 402f), new Vector2(392f, 376f),
            new Vector2(352f, 352f), new Vector2(305f, 300f), new Vector2(248f, 246f),
            new Vector2(182f, 192f), new Vector2(112f, 146f), new Vector2(58f, 114f)
        };

        /// <summary>The three walking routes: home to the mineral and felt, on to the lake, and the
        /// shortcut from the lake back to the felt.</summary>
        static readonly Vector2[][] Routes =
        {
            new[] { new Vector2(-300f, -215f), new Vector2(-300f, -200f), new Vector2(-245f, -140f),
                new Vector2(-245f, -50f), new Vector2(-150f, -60f), new Vector2(-60f, 10f), new Vector2(30f, 100f) },
            new[] { new Vector2(-245f, -50f), new Vector2(-210f, 65f), new Vector2(-200f, 190f), new Vector2(-130f, 270f) },
            new[] { new Vector2(-130f, 270f), new Vector2(-60f, 245f), new Vector2(0f, 220f), new Vector2(30f, 100f) },
        };

        /// <summary>
        /// Climbs into the mountains: x, z and the height above the ash plain the path keeps there.
        /// </summary>
        public static readonly Vector3[][] Ascents =
        {
            // North of the lake onto the north-western massif.
            new[] { new Vector3(-118f, 0f, 318f), new Vector3(-150f, 30f, 372f), new Vector3(-215f, 72f, 410f),
                new Vector3(-290f, 108f, 398f), new Vector3(-340f, 124f, 362f) },
            // From the felt route south onto the central range.
            new[] { new Vector3(-70f, 0f, -20f), new Vector3(-40f, 28f, -110f), new Vector3(10f, 62f, -190f),
                new Vector3(85f, 100f, -245f), new Vector3(150f, 128f, -250f) },
            // From the haul road east onto the eastern shoulder.
            new[] { new Vector3(262f, 0f, 232f), new Vector3(318f, 30f, 186f), new Vector3(372f, 66f, 142f),
                new Vector3(410f, 96f, 112f), new Vector3(432f, 110f, 70f) },
        };

        // Ground that stays level with the plain: x, z and a radius (home, the sources, the
        // Company seams and the rival's range).
        static readonly Vector3[] OpenSites =
        {
            new Vector3(-300f, -260f, 110f), new Vector3(30f, 100f, 60f), new Vector3(-245f, -50f, 60f),
            new Vector3(348f, 384f, 45f), new Vector3(400f, 350f, 45f), new Vector3(-62f, 196f, 40f),
            new Vector3(165f, 80f, 70f), new Vector3(380f, 350f, 50f)
        };

        // Massifs: x, z, radius, peak height above the plain.
        static readonly Vector4[] Massifs =
        {
            new Vector4(-350f, 370f, 170f, 135f), new Vector4(110f, 400f, 120f, 120f),
            new Vector4(-40f, -300f, 150f, 120f), new Vector4(160f, -250f, 160f, 145f),
            new Vector4(340f, -330f, 150f, 130f), new Vector4(360f, -90f, 130f, 115f),
            new Vector4(420f, 110f, 110f, 118f), new Vector4(-150f, -175f, 70f, 70f),
            new Vector4(-40f, 110f, 60f, 55f)
        };

        const int ReliefSeed = 40431;
        const float OpenClear = 40f, OpenFull = 160f;
        const float AscentCore = 12f, AscentFull = 40f;

        /// <summary>Shortest distance from p to the polyline.</summary>
        public static float Distance(Vector2 p, Vector2[] polyline)
        {
            if (polyline == null || polyline.Length == 0) return float.PositiveInfinity;
            return Mathf.Sqrt(DistanceSq(p.x, p.y, polyline));
        }

        public static float RoadDistance(float x, float z) => Mathf.Sqrt(DistanceSq(x, z, HaulRoute));

        /// <summary>Elliptical radius about the lake: below 1 inside, 1 on the shore.</summary>
        public static float LakeRadius(float x, float z)
        {
            float u = (x - LakeCenter.x) / LakeRadii.x, v = (z - LakeCenter.y) / LakeRadii.y;
            return Mathf.Sqrt(u * u + v * v);
        }

        /// <summary>
        /// Horizontal distance from p to the ascent path, and the path's height above the plain at
        /// its nearest point.
        /// </summary>
        public static void AscentSample(Vector2 p, Vector3[] path, out float distance, out float height)
        {
            float best = float.PositiveInfinity; height = 0f;
            for (int i = 1; i < path.Length; i++)
            {
                Vector3 a = path[i - 1], b = path[i];
                float d = SegmentSq(p.x, p.y, a.x, a.z, b.x, b.z, out float t);
                if (d < best) { best = d; height = a.y + (b.y - a.y) * t; }
            }
            distance = Mathf.Sqrt(best);
        }

        /// <summary>Metres of rock above the ash plain: mountains cut back from the open ground,
        /// ramped along the ascents, and the canyon ridges.</summary>
        public static float Relief(float x, float z)
        {
            float ridge = NestApproach.Ridge(x, z);
            // Terrain samples this once per vertex, so open ground returns before any noise.
            float openDistance = OpenDistance(x, z);
            if (openDistance <= OpenClear) return ridge;
            float open = Mathf.SmoothStep(0f, 1f, (openDistance - OpenClear) / (OpenFull - OpenClear));
            float relief = Mountains(x, z) * open;
            for (int i = 0; i < Ascents.Length; i++)
            {
                // Paths whose bounds lie beyond the corridor are skipped unsampled.
                Vector4 box = AscentBounds[i];
                if (x < box.x || x > box.y || z < box.z || z > box.w) continue;
                AscentSample(new Vector2(x, z), Ascents[i], out float d, out float height);
                // Inside the corridor the rock is cut down to the path, so the climb is a ramp.
                if (d < AscentFull)
                    relief = Mathf.Lerp(Mathf.Min(relief, height), relief, Mathf.SmoothStep(0f, 1f, (d - AscentCore) / (AscentFull - AscentCore)));
            }
            return relief > ridge ? relief : ridge;
        }

        // Every segment of the open lanes (road, canyon route, walking routes) as ax, az, bx, bz,
        // and each ascent's bounds widened by its corridor (min x, max x, min z, max z).
        static readonly float[] OpenSegments = Segments(HaulRoute, NestApproach.Route, Routes[0], Routes[1], Routes[2]);
        static readonly Vector4[] AscentBounds = Bounds(Ascents, AscentFull);

        static float[] Segments(params Vector2[][] lines)
        {
            var list = new List<float>();
            foreach (var line in lines)
                for (int i = 1; i < line.Length; i++) list.AddRange(new[] { line[i - 1].x, line[i - 1].y, line[i].x, line[i].y });
            return list.ToArray();
        }

        static Vector4[] Bounds(Vector3[][] paths, float pad)
        {
            var boxes = new Vector4[paths.Length];
            for (int i = 0; i < paths.Length; i++)
            {
                var box = new Vector4(float.MaxValue, float.MinValue, float.MaxValue, float.MinValue);
                foreach (var p in paths[i])
                    box = new Vector4(Mathf.Min(box.x, p.x - pad), Mathf.Max(box.y, p.x + pad), Mathf.Min(box.z, p.z - pad), Mathf.Max(box.w, p.z + pad));
                boxes[i] = box;
            }
            return boxes;
        }

        // Distance to the nearest ground that must stay open, exact below OpenFull; past it only
        // "at least OpenFull" matters, so far segments are skipped on their bounds alone.
        static float OpenDistance(float x, float z)
        {
            float best = OpenFull * OpenFull;
            var seg = OpenSegments;
            for (int i = 0; i < seg.Length; i += 4)
            {
                float ax = seg[i], az = seg[i + 1], bx = seg[i + 2], bz = seg[i + 3];
                float ox = x < ax && x < bx ? (ax < bx ? ax : bx) - x : x > ax && x > bx ? x - (ax > bx ? ax : bx) : 0f;
                float oz = z < az && z < bz ? (az < bz ? az : bz) - z : z > az && z > bz ? z - (az > bz ? az : bz) : 0f;
                if (ox * ox + oz * oz >= best) continue;
                float d = SegmentSq(x, z, ax, az, bx, bz, out _);
                if (d < best) best = d;
            }
            float distance = Mathf.Sqrt(best);
            float lake = (LakeRadius(x, z) - 1f) * LakeRadii.y;
            if (lake < distance) distance = lake;
            foreach (var site in OpenSites)
            {
                float dx = x - site.x, dz = z - site.y, reach = site.z + distance;
                if (dx * dx + dz * dz < reach * reach) distance = Mathf.Sqrt(dx * dx + dz * dz) - site.z;
            }
            return distance;
        }

        static float DistanceSq(float x, float z, Vector2[] polyline)
        {
            float best = (x - polyline[0].x) * (x - polyline[0].x) + (z - polyline[0].y) * (z - polyline[0].y);
            for (int i = 1; i < polyline.Length; i++)
            {
                float d = SegmentSq(x, z, polyline[i - 1].x, polyline[i - 1].y, polyline[i].x, polyline[i].y, out _);
                if (d < best) best = d;
            }
            return best;
        }

        // Squared distance from (x, z) to the segment a-b, and how far along it the nearest point is.
        static float SegmentSq(float x, float z, float ax, float az, float bx, float bz, out float t)
        {
            float dx = bx - ax, dz = bz - az, len = dx * dx + dz * dz;
            t = len > 0f ? Mathf.Clamp01(((x - ax) * dx + (z - az) * dz) / len) : 0f;
            float ex = x - (ax + dx * t), ez = z - (az + dz * t);
            return ex * ex + ez * ez;
        }

        // The massifs and the ridge that closes the region at its edge.
        static float Mountains(float x, float z)
        {
            float shape = 0f;
            foreach (var m in Massifs)
            {
                float dx = x - m.x, dz = z - m.y, r2 = (dx * dx + dz * dz) / (m.z * m.z);
                if (r2 < 1f) shape = Mathf.Max(shape, m.w * Mathf.Pow(1f - r2, 0.8f));
            }
            float edge = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(430f, 505f, Mathf.Max(Mathf.Abs(x), Mathf.Abs(z))));
            shape = Mathf.Max(shape, edge * 120f);
            if (shape <= 0f) return 0f;
            // Crests break the domes into ridges and saddles.
            return shape * (0.65f + 0.5f * ValueNoise.Ridged(x / 150f, z / 150f, ReliefSeed, 4));
        }

        /// <summary>Dresses the region: sheltered habitat and mountain scrub.</summary>
        public static void Build(Transform parent, ITerrain terrain)
        {
            var root = new GameObject("Nest region environment");
            root.transform.SetParent(parent, false);
            var owner = root.AddComponent<Owner>();
            NestHabitat.Build(root.transform, terrain);
            owner.Materials.Add(Flora.ScatterMountainScrub(root.transform, terrain));
            Debug.Log($"[NestEnvironment] Region built: {Routes.Length} routes, haul road of {HaulRoute.Length} points, {Ascents.Length} ascents, lake {LakeRadii.x * 2f:0}×{LakeRadii.y * 2f:0} m");
        }

        // Frees what Build made with the region.
        sealed class Owner : MonoBehaviour
        {
            public readonly List<Material> Materials = new List<Material>();

            void OnDestroy()
            {
                foreach (var material in Materials) if (material != null) Destroy(material);
            }
        }
    }
}
