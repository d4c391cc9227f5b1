using System.Collections.Generic;
using UnityEngine;

namespace Cinder
{
    // Optional imported prefabs, looked up under Resources/ by key. A key with no prefab yields
    // nothing, so callers keep their procedural build.
    public static class AssetRegistry
    {
        /// <summary>
        /// Keys double as Resources/ paths, so renaming a constant orphans any prefab stored under
        /// the old name.
        /// </summary>
        public const string Rig = "rig";
        public const string Crawler = "crawler";
        public const string Lifter = "lifter";
        public const string ConvoyVehicle = "convoy_vehicle";
        public const string DepotTank = "depot_tank";
        public const string WreckHulk = "wreck_hulk";
        public const string Human = "human";

        public const string FloraReed = "flora_reed";
        public const string FloraBulb = "flora_bulb";
        public const string FloraSpire = "flora_spire";

        public static bool Has(string key)
        {
            // Loads the prefab when missing, so a probe costs the same as a real lookup once;
            // later calls hit the cache.
            return Load(key) != null;
        }

        // Null when the key has no prefab — callers keep their procedural build as-is then.
        public static GameObject InstantiateOrNull(string key, Transform parent)
        {
            GameObject prefab = Load(key);
            if (prefab == null) return null;
            return Object.Instantiate(prefab, parent);
        }

        /// <summary>
        /// Never cleared, so a prefab added to Resources at runtime after a miss stays invisible
        /// for the session.
        /// </summary>
        private static readonly Dictionary<string, GameObject> _cache = new Dictionary<string, GameObject>();

        private static GameObject Load(string key)
        {
            if (_cache.TryGetValue(key, out GameObject cached)) return cached;
            GameObject prefab = Resources.Load<GameObject>(key);
            _cache[key] = prefab; // caches the miss too so a repeat lookup doesn't reload
            return prefab;
        }
    }
}
