/*
 * Shapes an elliptical water basin into terrain and answers fill-level queries for it, alongside a
 * small fixed-capacity value cache. ResourceBasin.TryCreate sets one water table at the mean rim
 * height. It accepts the basin only if every shaped column near it stays above rock and within the
 * change limit, and, inside the rim, at or below that table. Surface, Submerged and the distance
 * queries share Radius01, a normalised radius with an angular wobble. Volume and level convert
 * through a fixed increasing curve, which LevelForVolume inverts by bisection.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Cinder {
    public sealed class ResourceBasin {
        public const float MaxChange = 2f;
        public Vector3 Center { get; private set; }
        public Vector2 Radii { get; private set; }
        public const float Depth = 0.65f, Shelf = 2f;
        public float WaterY { get { return Center.y; } }
        public float BasinDepth { get; private set; } = Depth;
        /// <summary>
        /// Maps level 0..1 to volume 0..1 and increases throughout; level 0.5 gives about 0.207.
        /// </summary>
        public static float VolumeForLevel(float level) {
            float f = Mathf.Clamp01(level);
            return 3f * f - 2f + 2f * Mathf.Pow(1f - f, 1.5f);
        }
        public static float LevelForVolume(float volume) {
            volume = Mathf.Clamp01(volume);
            if (volume <= 0f || volume >= 1f) return volume;
            float lo = 0f, hi = 1f;
            // 24 halvings narrow the search interval to 2⁻²⁴.
            for (int i = 0; i < 24; i++) {
                float mid = 0.5f * (lo + hi);
                if (VolumeForLevel(mid) < volume) lo = mid; else hi = mid;
            }
            return 0.5f * (lo + hi);
        }
        public float WaterHeight(float volume) { return WaterY - BasinDepth * (1f - LevelForVolume(volume)); }
        /// <summary>
        /// The factor 1.4 covers the 1.3 blend limit even where the wobble stretches the rim by up
        /// to 7%: 1.3 × 1.07 ≈ 1.39.
        /// </summary>
        public float OuterRadius { get { return Mathf.Max(Radii.x, Radii.y) * 1.4f; } }
        public float Radius01(float x, float z) {
            float dx = (x - Center.x) / Radii.x, dz = (z - Center.z) / Radii.y;
            float angle = Mathf.Atan2(dz, dx);
            // Ranges from 0.93 to 1.07, so the shoreline wavers around r = 1.
            float runningCurve = 1f + 0.045f * Mathf.Sin(angle * 7f) + 0.025f * Mathf.Sin(angle * 13f);
            return Mathf.Sqrt(dx * dx + dz * dz) / runningCurve;
        }
        public static bool TryCreate(ITerrain terrain, Vector3 center, Vector2 radii, out ResourceBasin basin,
            float depth = Depth) {
            basin = null;
            if (!Finite(depth) || depth <= 0f || depth > Shelf ||
                terrain == null || !Finite(center.x) || !Finite(center.z) || !Finite(radii.x) || !Finite(radii.y) ||
                radii.x < 2f || radii.y < 2f || radii.x > 64f || radii.y > 64f) return false;
            // The basin holds one shared water table at the average height of its rim.
            float rimMean = 0f;
            for (int a = 0; a < 16; a++) {
                float angle = a * Mathf.PI / 8f;
                float y = terrain.SampleAshSurface(center.x + Mathf.Cos(angle) * radii.x,
                    center.z + Mathf.Sin(angle) * radii.y);
                if (!Finite(y)) return false;
                rimMean += y;
            }
            // The y of the passed centre is not used; Center.y, and so WaterY, come from the rim
            // mean.
            var candidate = new ResourceBasin { Center = new Vector3(center.x, rimMean / 16f, center.z),
                Radii = radii, BasinDepth = depth };
            int reach = Mathf.CeilToInt(candidate.OuterRadius);
            Bounds bounds = terrain.WorldBounds;
            // Checks each integer world offset within reach whose normalised radius is below 1.3,
            // the zone that Surface changes.
            for (int dz = -reach; dz <= reach; dz++) for (int dx = -reach; dx <= reach; dx++) {
                float x = center.x + dx, z = center.z + dz;
                float r = candidate.Radius01(x, z);
                if (r >= 1.3f) continue;
                if (x < bounds.min.x || x > bounds.max.x || z < bounds.min.z || z > bounds.max.z) return false;
                float original = terrain.SampleAshSurface(x, z);
                float rock = terrain.SampleRockHeight(x, z);
                float shaped = candidate.Surface(x, z, original);
                // Rejects a column when the shaped ash would lie within 1 of rock, or when the
                // change comes within 0.001 of the ±MaxChange clamp.
                if (!Finite(original) || !Finite(rock) || shaped - rock < 1f ||
                    Mathf.Abs(shaped - original) >= MaxChange - 0.001f) {
                    if (Mathf.Max(radii.x,radii.y) > 16f)
                        Debug.Log("[ResourceBasin] Large basin rejected at " + x + "," + z + ": original=" +
                            original + ", shaped=" + shaped + ", rock=" + rock + ", r=" + r);
                    return false;
                }
                // The level is deliberately shared. Inside rim, every finite column must be
                // at or below that table so no separate section floats above its neighbours.
                if (r < 1f && shaped > candidate.WaterY + 0.0005f) return false;
            }
            basin = candidate;
            return true;
        }
        /// <summary>
        /// Computes (1 − r²)², which is 1 at the centre and 0 from the rim outward.
        /// </summary>
        public static float Profile(float r) { return Mathf.Pow(Mathf.Max(0f, 1f - r * r), 2f); }
        public static float WaterRadius01(float fill) {
            // Solves Profile(r) = 1 − fill for r, so it matches Submerged; fill 0.75 gives √0.5 ≈
            // 0.71.
            return Mathf.Sqrt(Mathf.Max(0f,1f-Mathf.Pow(1f-Mathf.Clamp01(fill),0.5f)));
        }
        public bool Submerged(float x, float z, float fill) { return Profile(Radius01(x, z)) >= 1f - Mathf.Clamp01(fill); }
        public float DistanceToRim(float x, float z) {
            return Mathf.Max(0f, Radius01(x, z) - 1f) * Mathf.Min(Radii.x, Radii.y);
        }
        public float DistanceToWater(float x, float z, float volume) {
            float r = Radius01(x,z);
            if (r < 1e-5f) return 0f;
            Vector2 delta = new Vector2(x - Center.x, z - Center.z);
            // Scales the world offset by the fraction that lies beyond the shoreline radius;
            // points inside the shoreline return 0.
            return delta.magnitude * Mathf.Max(0f,1f-WaterRadius01(LevelForVolume(volume))/r);
        }
        public float Surface(float x, float z, float original) {
            float r = Radius01(x, z);
            if (r >= 1.3f) return original;
            // The basin floor equals WaterY at r = 1 and sits BasinDepth lower at the centre; from
            // r = 1 to 1.3 it blends smoothly back to the original height.
            float basin = WaterY - BasinDepth * Profile(r);
            float blend = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(1f, 1.3f, r));
            float preserved = Mathf.Lerp(basin, original, blend);
            return original + Mathf.Clamp(preserved - original, -MaxChange, MaxChange);
        }
        static bool Finite(float x) { return !float.IsNaN(x) && !float.IsInfinity(x); }
    }
    /// <summary>
    /// Cache keyed on exact coordinates that evicts in insertion order once full; Hits counts
    /// successful lookups and is not reset by Clear.
    /// </summary>
    public sealed class TerrainValueCache {
        readonly int _capacity;
        readonly Dictionary<Vector2, float> _values;
        readonly Queue<Vector2> _order;
        public long Hits { get; private set; }
        public int Count { get { return _values.Count; } }
        public TerrainValueCache(int capacity) {
            _capacity = Mathf.Max(1, capacity);
            _values = new Dictionary<Vector2, float>(_capacity);
            _order = new Queue<Vector2>(_capacity);
        }
        public bool TryGet(float x, float z, out float value) {
            bool found = _values.TryGetValue(new Vector2(x, z), out value);
            if (found) Hits++;
            return found;
        }
        public void Store(float x, float z, float value) {
            var key = new Vector2(x, z);
            // Overwriting a value keeps the key's original queue position, so eviction still
            // follows the key's first insertion.
            if (_values.ContainsKey(key)) { _values[key] = value; return; }
            if (_values.Count >= _capacity) _values.Remove(_order.Dequeue());
            _values.Add(key, value); _order.Enqueue(key);
        }
        public void Clear() { _values.Clear(); _order.Clear(); }
    }
}
