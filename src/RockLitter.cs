using System.Collections.Generic;
using UnityEngine;

namespace Cinder
{
    /// <summary>
    /// Loose stone between the set pieces: a dense layer of small stones and a sparse one of
    /// half-buried boulders over the whole field, kept out of the calderas, lakes, pools and the
    /// level overlay's excluded ground. CharredWood.Scatter is its sibling.
    /// </summary>
    public static class RockLitter
    {
        // Distinct from every other scatter family's seed offset.
        private const int RockLitterSeedOffset = 83000;
        private const int StoneForms = 6;
        private const float CalderaRejectRadius = 45f * 1.15f;
        private const float LakeMargin = 8f;

        // Holds the stone meshes and material for as long as the litter exists.
        private sealed class RockLitterAssets : MonoBehaviour
        {
            public readonly List<Mesh> Meshes = new List<Mesh>();
            public Material Material;

            private void OnDestroy()
            {
                foreach (var mesh in Meshes) if (mesh != null) Destroy(mesh);
                if (Material != null) Destroy(Material);
            }
        }

        public static void Scatter(Transform parent, ITerrain terrain)
        {
            if (terrain == null) return;
            var shader = Shader.Find("Cinder/ImpactRock");
            if (shader == null)
            {
                Debug.LogError("[Cinder] Shader 'Cinder/ImpactRock' not found; rock litter left unbuilt.");
                return;
            }
            var root = new GameObject("RockLitter");
            root.transform.SetParent(parent, false);
            var assets = root.AddComponent<RockLitterAssets>();
            assets.Material = new Material(shader) { name = "Rock litter" };
            assets.Material.SetFloat("_AshDust", 0.5f);
            var forms = new Mesh[StoneForms];
            for (int i = 0; i < forms.Length; i++)
            {
                forms[i] = ScatterForms.Boulder(300 + i, i % 3 == 0 ? 1.4f : 1.05f, i % 2 == 0 ? 0.6f : 0.8f);
                assets.Meshes.Add(forms[i]);
            }

            var ash = terrain as AshTerrainGenerator;
            Bounds b = terrain.WorldBounds;
            // Kept 16 m inside the world edge, where the ground rises into the rim.
            var area = Rect.MinMaxRect(b.min.x + 16f, b.min.z + 16f, b.max.x - 16f, b.max.z - 16f);
            System.Func<Vector2, bool> keepClear = p => InsideCaldera(ash, p) ||
                MetalLake.PointInAnyLake(new Vector3(p.x, 0f, p.y), LakeMargin) ||
                WaterPool.PointInAnyPool(new Vector3(p.x, 0f, p.y)) ||
                LevelOverlay.ExcludesDressingPoint(p.x, p.y) ||
                terrain.SampleElevation01(p.x, p.y) > 0.25f;
            int seed = CinderConfig.Seed + RockLitterSeedOffset;

            ScatterLayer.Build(root.transform, terrain, area, new ScatterLayer.Rule
            {
                name = "Loose stones", variants = forms, material = assets.Material,
                spacing = 7f, maxSlope = 0.9f, minAsh = 0.2f,
                scale = new Vector2(0.22f, 0.75f), heightJitter = 0.3f,
                patchScale = 55f, patchThreshold = 0.42f,
                sink = 0.15f, maxTilt = 25f, alignToGround = 0.6f,
                cullDistance = 160f, chunkSize = 64,
                exclude = keepClear, seed = seed + 1
            });
            ScatterLayer.Build(root.transform, terrain, area, new ScatterLayer.Rule
            {
                name = "Scattered boulders", variants = forms, material = assets.Material,
                spacing = 28f, maxSlope = 0.6f, minAsh = 0.5f,
                scale = new Vector2(0.9f, 2.6f), heightJitter = 0.35f,
                patchScale = 120f, patchThreshold = 0.5f,
                sink = 0.3f, maxTilt = 14f, alignToGround = 0.4f,
                cullDistance = 600f, chunkSize = 128, castShadows = true,
                exclude = keepClear, seed = seed + 2
            });
        }

        private static bool InsideCaldera(AshTerrainGenerator ash, Vector2 p)
        {
            // Terrains that are not an AshTerrainGenerator expose no calderas.
            if (ash == null) return false;
            var sites = ash.CalderaSites;
            for (int i = 0; i < sites.Count; i++)
                if ((p - sites[i].XZ).sqrMagnitude <= CalderaRejectRadius * CalderaRejectRadius) return true;
            return false;
        }
    }
}
