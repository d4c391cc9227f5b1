// A stand-in for the Unity engine: a MeshCollider's triangles as taken when its mesh is assigned (the way Unity
// cooks them), with a bounding volume hierarchy in mesh space to find the few triangles a query can touch.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    internal sealed class MeshShape
    {
        const int LeafSize = 8;
        // Colliders that share a mesh share its cooked data while the mesh's arrays stay the same.
        static readonly ConditionalWeakTable<Mesh, MeshShape> s_Cooked = new ConditionalWeakTable<Mesh, MeshShape>();

        internal readonly Vector3[] Vertices;
        internal readonly int[] Indices;
        internal readonly Vector3 Min, Max;
        float[] m_Bounds;   // per node: min x y z, max x y z
        int[] m_NodeStart, m_NodeCount, m_NodeRight, m_Order;
        int m_Nodes;
        int[] m_Stack = new int[64];

        MeshShape(Vector3[] vertices, int[] indices)
        {
            Vertices = vertices;
            int n = indices.Length / 3 * 3;
            for (int i = 0; i < n; i++) if ((uint)indices[i] >= (uint)vertices.Length) { n = 0; break; }
            Indices = n == indices.Length ? indices : new int[0];
            Min = Vector3.positiveInfinity; Max = Vector3.negativeInfinity;
            foreach (var i in Indices) { Min = Vector3.Min(Min, vertices[i]); Max = Vector3.Max(Max, vertices[i]); }
            if (Indices.Length == 0) Min = Max = Vector3.zero;
        }

        internal int TriangleCount => Indices.Length / 3;

        internal static MeshShape Cook(Mesh mesh)
        {
            if (mesh == null) return null;
            var v = mesh.vertices; var t = mesh.triangles;
            if (s_Cooked.TryGetValue(mesh, out var known) && Same(known.Vertices, v) && Same(known.Indices, t)) return known;
            var shape = new MeshShape(v, t);
            s_Cooked.AddOrUpdate(mesh, shape);
            return shape;
        }

        static bool Same<T>(T[] a, T[] b) where T : unmanaged =>
            MemoryMarshal.AsBytes(a.AsSpan()).SequenceEqual(MemoryMarshal.AsBytes(b.AsSpan()));

        // Triangles whose node bounds meet the box min..max (mesh space).
        internal void Query(Vector3 min, Vector3 max, List<int> found)
        {
            if (TriangleCount == 0) return;
            Build();
            var b = m_Bounds; int top = 0;
            m_Stack[top++] = 0;
            while (top > 0)
            {
                int i = m_Stack[--top], k = 6 * i;
                if (b[k] > max.x || b[k + 3] < min.x || b[k + 1] > max.y || b[k + 4] < min.y || b[k + 2] > max.z || b[k + 5] < min.z) continue;
                Visit(i, found, ref top);
            }
        }

        // Triangles whose node bounds, grown by e, meet the segment o..o+d (mesh space).
        internal void Query(Vector3 o, Vector3 d, Vector3 e, List<int> found)
        {
            if (TriangleCount == 0) return;
            Build();
            var b = m_Bounds; int top = 0;
            float ix = 1f / d.x, iy = 1f / d.y, iz = 1f / d.z;
            m_Stack[top++] = 0;
            while (top > 0)
            {
                int i = m_Stack[--top], k = 6 * i;
                if (!Slab(o.x, ix, b[k] - e.x, b[k + 3] + e.x, out var t0, out var t1)) continue;
                if (!Slab(o.y, iy, b[k + 1] - e.y, b[k + 4] + e.y, out var u0, out var u1)) continue;
                if (!Slab(o.z, iz, b[k + 2] - e.z, b[k + 5] + e.z, out var v0, out var v1)) continue;
                if (Math.Max(Math.Max(t0, u0), Math.Max(v0, 0f)) > Math.Min(Math.Min(t1, u1), Math.Min(v1, 1f))) continue;
                Visit(i, found, ref top);
            }
        }

        // The parameter range in which o + t d lies between lo and hi on one axis (inv = 1/d, infinite when d is 0).
        static bool Slab(float o, float inv, float lo, float hi, out float t0, out float t1)
        {
            if (float.IsInfinity(inv)) { t0 = float.NegativeInfinity; t1 = float.PositiveInfinity; return o >= lo && o <= hi; }
            t0 = (lo - o) * inv; t1 = (hi - o) * inv;
            if (t0 > t1) { var x = t0; t0 = t1; t1 = x; }
            return true;
        }

        void Visit(int i, List<int> found, ref int top)
        {
            if (m_NodeCount[i] > 0)
                for (int k = m_NodeStart[i], e = k + m_NodeCount[i]; k < e; k++) found.Add(m_Order[k]);
            else
            {
                if (top + 2 > m_Stack.Length) Array.Resize(ref m_Stack, m_Stack.Length * 2);
                m_Stack[top++] = i + 1; m_Stack[top++] = m_NodeRight[i];
            }
        }

        // Built on the first query.
        void Build()
        {
            if (m_Order != null) return;
            int n = TriangleCount;
            var centres = new Vector3[n];
            m_Order = new int[n];
            for (int i = 0; i < n; i++)
            {
                m_Order[i] = i;
                centres[i] = (Vertices[Indices[3 * i]] + Vertices[Indices[3 * i + 1]] + Vertices[Indices[3 * i + 2]]) / 3f;
            }
            int cap = Math.Max(1, 2 * (n / LeafSize + 1));
            m_Bounds = new float[6 * cap];
            m_NodeStart = new int[cap]; m_NodeCount = new int[cap]; m_NodeRight = new int[cap];
            m_Nodes = 0;
            BuildNode(0, n, centres);
        }

        int BuildNode(int start, int count, Vector3[] centres)
        {
            int node = m_Nodes++;
            if (node >= m_NodeCount.Length)
            {
                int size = m_NodeCount.Length * 2;
                Array.Resize(ref m_Bounds, 6 * size);
                Array.Resize(ref m_NodeStart, size); Array.Resize(ref m_NodeCount, size); Array.Resize(ref m_NodeRight, size);
            }
            Vector3 min = Vector3.positiveInfinity, max = Vector3.negativeInfinity, cmin = min, cmax = max;
            for (int k = start; k < start + count; k++)
            {
                int t = m_Order[k];
                for (int j = 0; j < 3; j++) { var v = Vertices[Indices[3 * t + j]]; min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
                cmin = Vector3.Min(cmin, centres[t]); cmax = Vector3.Max(cmax, centres[t]);
            }
            m_Bounds[6 * node] = min.x; m_Bounds[6 * node + 1] = min.y; m_Bounds[6 * node + 2] = min.z;
            m_Bounds[6 * node + 3] = max.x; m_Bounds[6 * node + 4] = max.y; m_Bounds[6 * node + 5] = max.z;
            if (count <= LeafSize) { m_NodeStart[node] = start; m_NodeCount[node] = count; return node; }
            // Split at the middle of the widest spread of centres (by count when they all sit on one side).
            var spread = cmax - cmin;
            int axis = spread.x >= spread.y && spread.x >= spread.z ? 0 : spread.y >= spread.z ? 1 : 2;
            float mid = (cmin[axis] + cmax[axis]) * 0.5f;
            int lo = start, hi = start + count - 1;
            while (lo <= hi)
            {
                if (centres[m_Order[lo]][axis] < mid) lo++;
                else { int x = m_Order[lo]; m_Order[lo] = m_Order[hi]; m_Order[hi] = x; hi--; }
            }
            int half = lo - start;
            if (half == 0 || half == count) half = count / 2;
            m_NodeCount[node] = 0;
            BuildNode(start, half, centres);
            // Taken first: the call may grow the arrays.
            int right = BuildNode(start + half, count - half, centres);
            m_NodeRight[node] = right;
            return node;
        }
    }
}
