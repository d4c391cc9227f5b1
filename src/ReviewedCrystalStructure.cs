/*
 * Loads one of three crystal prefabs chosen by variant modulo 3 and instantiates its Mineral part
 * under a new root. It then places the root by offset, yaw and uniform scale and drops it to the
 * terrain height sampled under it. Every MeshRenderer gets its slot materials from a cache keyed
 * by part and slot, and a private mesh copy whose vertices are shifted onto the terrain. Mineral
 * meshes are split by RigidMineralOffsets into connected islands, each moved as one piece so its
 * lowest point meets the ground, while other meshes follow the terrain vertex by vertex relative
 * to the root's height.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Cinder
{
    // A habitat crystal built from the reviewed three-variant authoring pack.
    public static class ReviewedCrystalStructure
    {
        // Builds a crystal from the reviewed pack, seats it on the terrain and returns its root.
        public static Transform Build(Transform parent, int variant, Vector3 offset, float scale, float yaw, ITerrain terrain, List<Mesh> meshes, Dictionary<string, Material> crystalSurfaceMaterials, Func<Color, Material> Material)
        {
            // The variant wraps modulo 3 onto the letters A to C; for example variant 4 gives 4 %
            // 3 = 1, so the path is ResourceStructures/CrystalB and each part loads from
            // ResourceStructures/CrystalB-<part>.
            string resourcePath = "ResourceStructures/Crystal" + (char)('A' + variant % 3);
            Transform crystal = new GameObject("Crystal structure " + (char)('A' + variant % 3)).transform;
            crystal.SetParent(parent, false);
            foreach (string part in new[] { "Mineral" })
            {
                // Resources.Load returns null when no asset exists at the path, and that case is
                // turned into an exception so a missing part stops the build instead of yielding a
                // partial crystal.
                GameObject prefab = Resources.Load<GameObject>(resourcePath + "-" + part);
                if (prefab == null)
                {
                    throw new InvalidOperationException("Missing reviewed crystal structure: " + resourcePath + "-" + part);
                }

                // The instance is named after its part because the mineral test below looks it up
                // through crystal.Find("Mineral").
                Object.Instantiate(prefab, crystal).name = part;
            }

            // The reviewed asset anchors to shared origin, with surface detail on positive Y.
            crystal.localPosition = offset;
            crystal.localRotation = Quaternion.Euler(0f, yaw, 0f);
            crystal.localScale = Vector3.one * scale;
            // Rotation and scale are set before the world position is read and before any
            // TransformPoint below, so terrain sampling and vertex shifts see the final placement.
            Vector3 position = crystal.position;
            // Only the world Y is replaced by the terrain height, so any vertical part of offset
            // is discarded while X and Z keep the parent-relative placement.
            position.y = terrain.SampleAshSurface(position.x, position.z);
            crystal.position = position;
            foreach (MeshRenderer renderer in crystal.GetComponentsInChildren<MeshRenderer>())
            {
                Material[] materials = renderer.sharedMaterials;
                for (int index = 0; index < materials.Length; index++)
                {
                    bool host = false;
                    // The cache key is the part label plus the slot index, so the same slot on
                    // every crystal reuses one material; slot 0, for example, maps to Mineral0.
                    string key = (host ? "Host" : "Mineral") + index;
                    // A material is created through the Material callback only on the first miss
                    // for a key and is then stored in the caller's dictionary, so later crystals
                    // share it.
                    if (!crystalSurfaceMaterials.TryGetValue(key, out Material material))
                    {
                        material = Material(host ? new Color(0.12f, 0.14f, 0.13f) : new Color(0.48f, 0.61f, 0.6f));
                        material.SetFloat("_Smoothness", host ? 0.12f : 0.52f);
                        crystalSurfaceMaterials.Add(key, material);
                    }
                    materials[index] = material;
                }

                // The sharedMaterials getter hands back a copy of the array, so the edited array
                // has to be assigned back for the new materials to take effect.
                renderer.sharedMaterials = materials;

                // Each crystal carries a private copy of the mesh so deforming it does not
                // affect any other instance sharing the asset.
                MeshFilter meshFilter = renderer.GetComponent<MeshFilter>();
                Mesh instancedMesh = Object.Instantiate(meshFilter.sharedMesh);
                // Every copy is appended to the caller's meshes list, which keeps references to
                // the new meshes after this method returns.
                meshes.Add(instancedMesh);

                Vector3[] vertices = instancedMesh.vertices;
                // anchor is the ground height under the seated root; non-mineral vertices move by
                // how much the terrain under each of them differs from it.
                float anchor = terrain.SampleAshSurface(crystal.position.x, crystal.position.z);

                // Mineral islands move rigidly onto the terrain; other parts follow the
                // terrain height under each vertex.
                bool mineral = renderer.transform.IsChildOf(crystal.Find("Mineral"));
                // IsChildOf also returns true for the Mineral object itself, so a renderer sitting
                // directly on that object counts as mineral.
                float[] offsets = mineral ? RigidMineralOffsets(instancedMesh, meshFilter.transform, anchor, terrain) : null;
                for (int index = 0; index < vertices.Length; index++)
                {
                    Vector3 world = meshFilter.transform.TransformPoint(vertices[index]);
                    // Example: with anchor 10 and terrain 10.3 under a vertex, that vertex rises
                    // by 0.3 in world space; mineral vertices instead take their island's single
                    // offset.
                    world.y += mineral ? offsets[index] : terrain.SampleAshSurface(world.x, world.z) - anchor;
                    // The shift is applied in world space and converted back, so the mesh frame's
                    // rotation and scale do not distort the vertical movement.
                    vertices[index] = meshFilter.transform.InverseTransformPoint(world);
                }

                instancedMesh.vertices = vertices;
                // Normals and bounds are rebuilt because the vertices moved; stale bounds could
                // let the mesh be culled while it is still on screen.
                instancedMesh.RecalculateNormals();
                instancedMesh.RecalculateBounds();
                meshFilter.sharedMesh = instancedMesh;
            }

            return crystal;
        }

        // Per-vertex offsets that move each connected island as one rigid piece so its
        // lowest point sits on the terrain sampled under the island's centre.
        private static float[] RigidMineralOffsets(Mesh mesh, Transform frame, float anchor, ITerrain terrain)
        {
            Vector3[] vertices = mesh.vertices;
            // Union-find forest over vertex indices: each vertex starts as its own root, and Join
            // links two sets by pointing one root at the other.
            int[] parent = new int[vertices.Length];
            for (int index = 0; index < parent.Length; index++)
            {
                parent[index] = index;
            }

            int Find(int value)
            {
                while (parent[value] != value)
                {
                    // Path halving: each step points a node at its grandparent, which shortens
                    // later lookups along the same chain.
                    parent[value] = parent[parent[value]];
                    value = parent[value];
                }

                return value;
            }

            void Join(int a, int b)
            {
                parent[Find(a)] = Find(b);
            }

            // The asset has shared local vertices without shared triangle indices.
            var firstByPosition = new Dictionary<Vector3Int, int>();

            for (int index = 0; index < vertices.Length; index++)
            {
                Vector3 point = vertices[index];
                // Positions are quantised to 1/10000 of a unit so vertices that differ only by
                // float noise merge; for example x values 0.12341 and 0.12344 both round to 1234.
                var key = new Vector3Int(Mathf.RoundToInt(point.x * 10000f), Mathf.RoundToInt(point.y * 10000f), Mathf.RoundToInt(point.z * 10000f));
                if (firstByPosition.TryGetValue(key, out int first))
                {
                    Join(index, first);
                }
                else
                {
                    firstByPosition.Add(key, index);
                }
            }

            int[] triangles = mesh.triangles;
            // Each triangle joins its three corners, so after this loop every vertex reachable
            // through shared positions or shared triangles has the same root.
            for (int index = 0; index < triangles.Length; index += 3)
            {
                Join(triangles[index], triangles[index + 1]);
                Join(triangles[index], triangles[index + 2]);
            }

            var bounds = new Dictionary<int, Bounds>();
            for (int index = 0; index < vertices.Length; index++)
            {
                int component = Find(index);
                // Bounds are gathered in world space through frame so that min.y and the centre
                // line up with terrain coordinates.
                Vector3 world = frame.TransformPoint(vertices[index]);
                if (bounds.TryGetValue(component, out Bounds current))
                {
                    current.Encapsulate(world);
                    bounds[component] = current;
                }
                else
                {
                    // A zero-size box at the island's first vertex seeds its bounds, so
                    // Encapsulate grows from a real point rather than from the origin.
                    bounds.Add(component, new Bounds(world, Vector3.zero));
                }
            }

            var offsets = new Dictionary<int, float>();
            foreach (KeyValuePair<int, Bounds> entry in bounds)
            {
                Vector3 sample = entry.Value.center;
                // -0.08 embeds the island slightly into the terrain.
                float delta = terrain.SampleAshSurface(sample.x, sample.z) - entry.Value.min.y;
                offsets[entry.Key] = delta - 0.08f;
            }

            float[] result = new float[vertices.Length];
            for (int index = 0; index < result.Length; index++)
            {
                // Each vertex looks up its island's offset through its root, so every vertex of
                // one island moves by the same amount.
                result[index] = offsets[Find(index)];
            }

            return result;
        }
    }
}
