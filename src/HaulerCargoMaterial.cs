/*
 * Applies one shared glass material to a hauler model's cargo shards and gives each shard its own
 * shader data. The material and the parsed per-shard plane data are built on the first call and
 * kept in static fields for later calls. Each MeshRenderer named with the shard prefix gets the
 * material, no shadows, its mesh bounds and its plane list through a property block. The call
 * throws if the shader is missing, if a shard has no plane entry or more than 16 planes, or if the
 * shard count is not exactly 30.
 */
using System;
using UnityEngine;

namespace Cinder
{
    public static class HaulerCargoMaterial
    {
        /// <summary>
        /// Static caches shared by every call; both stay null until the first Apply fills them.
        /// </summary>
        static Material _material;
        static OpticalBoundaries _boundaries;

        public static void Apply(GameObject model)
        {
            if (_material == null)
            {
                var shader = Resources.Load<Shader>("Shaders/TransportGlass");
                if (shader == null) throw new InvalidOperationException("Missing cargo glass shader");
                _material = new Material(shader)
                {
                    name = "L3 harvested wyrmglass",
                    hideFlags = HideFlags.DontSave
                };
            }
            // The camera component is added at most once per model, even when Apply runs again on
            // it.
            if (model.GetComponent<TransportGlassCamera>() == null) model.AddComponent<TransportGlassCamera>();
            if (_boundaries == null)
            {
                _boundaries = JsonUtility.FromJson<OpticalBoundaries>(
                    Resources.Load<TextAsset>("LevelThreeCargoOptics").text);
            }
            int count = 0;
            // Passing true includes inactive children, so hidden shards are counted and set up
            // too.
            foreach (var renderer in model.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!renderer.name.StartsWith("HaulerLoadShard_", StringComparison.Ordinal)) continue;
                renderer.sharedMaterial = _material;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // Mesh bounds are in the mesh's local space, so the min and max corners written
                // below are local, not world, positions.
                var bounds = renderer.GetComponent<MeshFilter>().sharedMesh.bounds;
                var properties = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(properties);
                properties.SetVector("_BoundsMin", bounds.min);
                properties.SetVector("_BoundsMax", bounds.max);
                // Lookup is by exact renderer name, and the first matching entry wins.
                var fragment = Array.Find(_boundaries.fragments, f => f.name == renderer.name);
                if (fragment == null || fragment.planes.Length > 16)
                {
                    throw new InvalidOperationException("Missing cargo optical boundary: " + renderer.name);
                }
                // The array always has 16 slots, and unused slots stay zero; Unity fixes a
                // property array's size the first time it is set, so a shorter first array would
                // cap later ones.
                var planes = new Vector4[16];
                Array.Copy(fragment.planes, planes, fragment.planes.Length);
                properties.SetVectorArray("_Planes", planes);
                // The count tells the shader how many of the 16 slots hold real planes.
                properties.SetInt("_PlaneCount", fragment.planes.Length);
                renderer.SetPropertyBlock(properties);
                count++;
            }
            // This check runs only after every matching shard has already been changed.
            if (count != 30) throw new InvalidOperationException("Expected 30 hauler glass fragments, found " + count);
        }

        [Serializable] sealed class Fragment { public string name; public Vector4[] planes; }
        [Serializable] sealed class OpticalBoundaries
        {
            public string source_sha256;
            public Fragment[] fragments;
        }
    }
}
