/*
 * Builds a shelter mesh from a stored binary list of vertices and triangles, lifts each vertex
 * onto the terrain around a given mouth point, and colours the vertices from a separate baked
 * file. It then gives the shelter a copied rock material and collision. Enabled lets a
 * command-line switch turn this path off. The component holds the mesh and material it created so
 * that OnDestroy can free them.
 */
using System;
using System.IO;
using UnityEngine;

namespace Cinder
{
    /// <summary>
    /// The Grand Arch rebuilt as the survey shelter: its stored mesh is seated at the
    /// machine's excavation mouth on the ash surface, with its baked visibility as vertex colours.
    /// </summary>
    public sealed class NestSurveyCave : MonoBehaviour
    {
        /// <summary>
        /// True unless the exact argument -cinderLegacyNest is on the command line.
        /// </summary>
        public static bool Enabled =>
            Array.IndexOf(Environment.GetCommandLineArgs(), "-cinderLegacyNest") < 0;

        public static void Build(Transform parent, Vector3 mouth, ITerrain terrain)
        {
            var reference = Resources.Load<TextAsset>("Terrain/Level4/grandarch-gameplay");
            if (reference == null) throw new InvalidOperationException("Missing Grand Arch gameplay mesh");
            var go = new GameObject("Grand Arch survey shelter — adapted entrance");
            go.transform.SetParent(parent, false);
            go.transform.position = mouth;
            var shelter = go.AddComponent<NestSurveyCave>();
            using (var reader = new BinaryReader(new MemoryStream(reference.bytes)))
            {
                // The layout read here is: vertex count, triangle count, three floats per vertex,
                // then three indices per triangle.
                int vertexCount = reader.ReadInt32(), triangleCount = reader.ReadInt32();
                var vertices = new Vector3[vertexCount];
                for (int i = 0; i < vertexCount; i++)
                {
                    var point = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    // Seat each stored point relative to the ash surface beneath it,
                    // keeping its height above the mouth.
                    point.y += terrain.SampleAshSurface(mouth.x + point.x, mouth.z + point.z) - mouth.y;
                    vertices[i] = point;
                }
                var triangles = new int[triangleCount * 3];
                for (int i = 0; i < triangles.Length; i++) triangles[i] = reader.ReadInt32();
                // 32-bit indices allow meshes with more than 65535 vertices.
                shelter.mesh = new Mesh { name = "Grand Arch fitted survey", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                shelter.mesh.vertices = vertices;
                shelter.mesh.triangles = triangles;
                shelter.mesh.RecalculateNormals();
                shelter.mesh.RecalculateBounds();

                var lightingReference = Resources.Load<TextAsset>("Terrain/Level4/grandarch-lighting");
                if (lightingReference == null) throw new InvalidOperationException("Missing cave visibility bake");
                using (var lightingReader = new BinaryReader(new MemoryStream(lightingReference.bytes)))
                {
                    // The bake must hold exactly one RGB colour per mesh vertex, so its count
                    // header is checked before any colour is read.
                    if (lightingReader.ReadInt32() != vertexCount)
                        throw new InvalidOperationException("Cave visibility bake does not match mesh");
                    var colors = new Color[vertexCount];
                    for (int i = 0; i < vertexCount; i++)
                        colors[i] = new Color(lightingReader.ReadSingle(), lightingReader.ReadSingle(), lightingReader.ReadSingle(), 1f);
                    shelter.mesh.colors = colors;
                }
                var sourceMaterial = Resources.Load<Material>("Materials/NestSurveyRock");
                if (sourceMaterial == null) throw new InvalidOperationException("Missing cave rock material");
                // Copied so that setting _PortalPosition leaves the loaded material untouched; the
                // copy is owned here and destroyed in OnDestroy.
                shelter.material = new Material(sourceMaterial) { name = "Survey shelter scanned rock" };
                shelter.material.SetVector("_PortalPosition", mouth + new Vector3(0f, 15f, 16f));
                go.AddComponent<MeshFilter>().sharedMesh = shelter.mesh;
                go.AddComponent<MeshRenderer>().sharedMaterial = shelter.material;
                BasaltCollision.Attach(go, shelter.mesh);
            }
        }

        Mesh mesh;
        Material material;

        private void OnDestroy()
        {
            if (mesh != null)
            {
                // Destroy is only allowed in play mode, so edit mode uses DestroyImmediate.
                if (Application.isPlaying) Destroy(mesh);
                else DestroyImmediate(mesh);
            }
            if (material != null)
            {
                if (Application.isPlaying) Destroy(material);
                else DestroyImmediate(material);
            }
        }
    }
}
