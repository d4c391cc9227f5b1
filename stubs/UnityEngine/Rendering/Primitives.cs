// A stand-in for the Unity engine: GameObject.CreatePrimitive, the built-in shapes (cube 1 m, sphere radius 0.5,
// capsule height 2 radius 0.5, cylinder height 2 radius 0.5, plane 10 x 10, quad 1 x 1) with a MeshFilter, a
// MeshRenderer using the pipeline's default material, and the collider Unity gives each.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class GameObject
    {
        static readonly Dictionary<PrimitiveType, Mesh> s_PrimitiveMeshes = new Dictionary<PrimitiveType, Mesh>();
        static Material s_DefaultMaterial;

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            if (!s_PrimitiveMeshes.TryGetValue(type, out var mesh) || mesh == null)
                s_PrimitiveMeshes[type] = mesh = Primitives.Build(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            if (s_DefaultMaterial == null) s_DefaultMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Lit" };
            go.AddComponent<MeshRenderer>().sharedMaterial = s_DefaultMaterial;
            switch (type)
            {
                case PrimitiveType.Cube: { var c = go.AddComponent<BoxCollider>(); c.center = Vector3.zero; c.size = Vector3.one; break; }
                case PrimitiveType.Sphere: { var c = go.AddComponent<SphereCollider>(); c.center = Vector3.zero; c.radius = 0.5f; break; }
                // Unity's cylinder gets a capsule collider, like the capsule.
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return go;
        }
    }

    internal static class Primitives
    {
        internal static Mesh Build(PrimitiveType type)
        {
            var b = new Builder();
            switch (type)
            {
                case PrimitiveType.Cube: Cube(b); break;
                case PrimitiveType.Sphere: Lathe(b, 24, 16, t => 0.5f * Mathf.Sin(t * Mathf.PI), t => -0.5f * Mathf.Cos(t * Mathf.PI)); break;
                case PrimitiveType.Capsule: Capsule(b); break;
                case PrimitiveType.Cylinder: Cylinder(b); break;
                case PrimitiveType.Plane: Grid(b, 10, 10f); break;
                case PrimitiveType.Quad: Quad(b); break;
            }
            var m = b.ToMesh();
            m.name = type.ToString();
            return m;
        }

        sealed class Builder
        {
            public readonly List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
            public readonly List<Vector2> uv = new List<Vector2>();
            public readonly List<int> t = new List<int>();
            public int Add(Vector3 p, Vector3 normal, Vector2 u) { v.Add(p); n.Add(normal); uv.Add(u); return v.Count - 1; }
            public void Quad(int a, int b, int c, int d) { t.Add(a); t.Add(b); t.Add(c); t.Add(a); t.Add(c); t.Add(d); }
            public Mesh ToMesh()
            {
                var m = new Mesh();
                m.SetVertices(v); m.SetNormals(n); m.SetUVs(0, uv); m.SetTriangles(t, 0);
                m.RecalculateTangents();
                return m;
            }
        }

        // Six faces of four vertices each; triangles wind clockwise seen from outside, as Unity's front faces do.
        static void Cube(Builder b)
        {
            var normals = new[] { Vector3.forward, Vector3.back, Vector3.up, Vector3.down, Vector3.right, Vector3.left };
            foreach (var nrm in normals)
            {
                var up = Mathf.Abs(nrm.y) > 0.5f ? Vector3.forward : Vector3.up;
                var right = Vector3.Cross(nrm, up);
                var c = nrm * 0.5f;
                int i0 = b.Add(c - right * 0.5f - up * 0.5f, nrm, new Vector2(0f, 0f));
                int i1 = b.Add(c - right * 0.5f + up * 0.5f, nrm, new Vector2(0f, 1f));
                int i2 = b.Add(c + right * 0.5f + up * 0.5f, nrm, new Vector2(1f, 1f));
                int i3 = b.Add(c + right * 0.5f - up * 0.5f, nrm, new Vector2(1f, 0f));
                b.Quad(i0, i1, i2, i3);
            }
        }

        // A surface of revolution about +y: radius(t) and height(t) for t from 0 (bottom) to 1 (top).
        static void Lathe(Builder b, int sides, int rings, Func<float, float> radius, Func<float, float> height, float v0 = 0f, float v1 = 1f, Builder into = null)
        {
            int start = b.v.Count;
            for (int r = 0; r <= rings; r++)
            {
                float t = (float)r / rings;
                float rad = radius(t), y = height(t);
                // The normal of a lathe surface: perpendicular to the profile's tangent in the (radius, height) plane.
                float dt = 1e-3f;
                float t0 = Mathf.Max(0f, t - dt), t1 = Mathf.Min(1f, t + dt);
                float dr = radius(t1) - radius(t0), dy = height(t1) - height(t0);
                for (int s = 0; s <= sides; s++)
                {
                    float a = 2f * Mathf.PI * s / sides;
                    var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    var nrm = (dir * dy - Vector3.up * dr).normalized;
                    if (nrm.sqrMagnitude < 0.5f) nrm = y > 0f ? Vector3.up : Vector3.down;
                    b.Add(dir * rad + Vector3.up * y, nrm, new Vector2(1f - (float)s / sides, Mathf.Lerp(v0, v1, t)));
                }
            }
            for (int r = 0; r < rings; r++)
                for (int s = 0; s < sides; s++)
                {
                    int a = start + r * (sides + 1) + s, c = a + sides + 1;
                    b.Quad(a, c, c + 1, a + 1);
                }
        }

        static void Capsule(Builder b)
        {
            // Bottom hemisphere (centre y = -0.5), a straight band, top hemisphere (centre y = +0.5).
            Lathe(b, 24, 16, t =>
            {
                if (t < 0.4f) return 0.5f * Mathf.Sin(t / 0.4f * Mathf.PI * 0.5f);
                if (t > 0.6f) return 0.5f * Mathf.Cos((t - 0.6f) / 0.4f * Mathf.PI * 0.5f);
                return 0.5f;
            }, t =>
            {
                if (t < 0.4f) return -0.5f - 0.5f * Mathf.Cos(t / 0.4f * Mathf.PI * 0.5f);
                if (t > 0.6f) return 0.5f + 0.5f * Mathf.Sin((t - 0.6f) / 0.4f * Mathf.PI * 0.5f);
                return Mathf.Lerp(-0.5f, 0.5f, (t - 0.4f) / 0.2f);
            });
        }

        static void Cylinder(Builder b)
        {
            const int sides = 20;
            Lathe(b, sides, 1, t => 0.5f, t => Mathf.Lerp(-1f, 1f, t));
            foreach (float y in new[] { 1f, -1f })
            {
                var nrm = new Vector3(0f, y, 0f);
                int centre = b.Add(nrm, nrm, new Vector2(0.5f, 0.5f));
                int first = b.v.Count;
                for (int s = 0; s <= sides; s++)
                {
                    float a = 2f * Mathf.PI * s / sides;
                    b.Add(new Vector3(Mathf.Cos(a) * 0.5f, y, Mathf.Sin(a) * 0.5f), nrm, new Vector2(0.5f + Mathf.Cos(a) * 0.5f, 0.5f + Mathf.Sin(a) * 0.5f));
                }
                for (int s = 0; s < sides; s++)
                {
                    // The top cap is seen from above, the bottom from below.
                    b.t.Add(centre);
                    if (y > 0f) { b.t.Add(first + s + 1); b.t.Add(first + s); }
                    else { b.t.Add(first + s); b.t.Add(first + s + 1); }
                }
            }
        }

        // The plane: size x size metres in XZ facing +y, cells x cells quads.
        static void Grid(Builder b, int cells, float size)
        {
            for (int z = 0; z <= cells; z++)
                for (int x = 0; x <= cells; x++)
                    b.Add(new Vector3((0.5f - (float)x / cells) * size, 0f, (0.5f - (float)z / cells) * size), Vector3.up, new Vector2((float)x / cells, (float)z / cells));
            for (int z = 0; z < cells; z++)
                for (int x = 0; x < cells; x++)
                {
                    int a = z * (cells + 1) + x, c = a + cells + 1;
                    b.Quad(a, c, c + 1, a + 1);
                }
        }

        // The quad: 1 x 1 in XY, facing -z (seen by a camera looking down +z).
        static void Quad(Builder b)
        {
            int a = b.Add(new Vector3(-0.5f, -0.5f, 0f), Vector3.back, new Vector2(0f, 0f));
            int c = b.Add(new Vector3(0.5f, -0.5f, 0f), Vector3.back, new Vector2(1f, 0f));
            int d = b.Add(new Vector3(-0.5f, 0.5f, 0f), Vector3.back, new Vector2(0f, 1f));
            int e = b.Add(new Vector3(0.5f, 0.5f, 0f), Vector3.back, new Vector2(1f, 1f));
            b.Quad(a, d, e, c);
        }
    }
}
