// A stand-in for the Unity engine: Graphic, MaskableGraphic, VertexHelper and UIVertex. A graphic whose vertices are
// dirty is rebuilt once a frame (or by Canvas.ForceUpdateCanvases / Rebuild) by calling its OnPopulateMesh with a
// working VertexHelper; the built vertices and triangles are kept, nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0;
        public Vector4 uv1;
        public Vector4 uv2;
        public Vector4 uv3;

        public static UIVertex simpleVert => new UIVertex
        {
            position = Vector3.zero,
            normal = new Vector3(0f, 0f, -1f),
            tangent = new Vector4(1f, 0f, 0f, -1f),
            color = new Color32(255, 255, 255, 255),
        };
    }
}

namespace UnityEngine.UI
{
    public enum CanvasUpdate { Prelayout = 0, Layout = 1, PostLayout = 2, PreRender = 3, LatePreRender = 4, MaxUpdateValue = 5 }

    public class VertexHelper : IDisposable
    {
        readonly List<Vector3> m_Positions = new List<Vector3>();
        readonly List<Color32> m_Colors = new List<Color32>();
        readonly List<Vector4> m_Uv0 = new List<Vector4>();
        readonly List<Vector4> m_Uv1 = new List<Vector4>();
        readonly List<Vector3> m_Normals = new List<Vector3>();
        readonly List<Vector4> m_Tangents = new List<Vector4>();
        readonly List<int> m_Indices = new List<int>();

        public int currentVertCount => m_Positions.Count;
        public int currentIndexCount => m_Indices.Count;

        public void Clear()
        {
            m_Positions.Clear(); m_Colors.Clear(); m_Uv0.Clear(); m_Uv1.Clear();
            m_Normals.Clear(); m_Tangents.Clear(); m_Indices.Clear();
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0, Vector4 uv1, Vector3 normal, Vector4 tangent)
        {
            m_Positions.Add(position); m_Colors.Add(color); m_Uv0.Add(uv0); m_Uv1.Add(uv1);
            m_Normals.Add(normal); m_Tangents.Add(tangent);
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
            => AddVert(position, color, uv0, Vector4.zero, new Vector3(0f, 0f, -1f), new Vector4(1f, 0f, 0f, -1f));

        public void AddVert(Vector3 position, Color32 color, Vector2 uv0)
            => AddVert(position, color, new Vector4(uv0.x, uv0.y, 0f, 0f));

        public void AddVert(UIVertex v) => AddVert(v.position, v.color, v.uv0, v.uv1, v.normal, v.tangent);

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            m_Indices.Add(idx0); m_Indices.Add(idx1); m_Indices.Add(idx2);
        }

        public void PopulateUIVertex(ref UIVertex vertex, int i)
        {
            vertex.position = m_Positions[i]; vertex.color = m_Colors[i]; vertex.uv0 = m_Uv0[i]; vertex.uv1 = m_Uv1[i];
            vertex.normal = m_Normals[i]; vertex.tangent = m_Tangents[i];
        }

        internal Vector3[] Positions => m_Positions.ToArray();
        internal int[] Indices => m_Indices.ToArray();

        public void Dispose() => Clear();
    }

    [RequireComponent(typeof(RectTransform), typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        // Graphics waiting for a mesh rebuild; one that is inactive stays queued until it is active again.
        static readonly HashSet<Graphic> s_Dirty = new HashSet<Graphic>(ReferenceEqualityComparer.Instance);

        Color m_Color = Color.white;
        Material m_Material;
        RectTransform m_RectTransform;

        protected Graphic() { CanvasUpdateLoop.Ensure(); s_Dirty.Add(this); }

        public virtual Color color
        {
            get => m_Color;
            set { if (m_Color != value) { m_Color = value; SetVerticesDirty(); } }
        }

        public virtual bool raycastTarget { get; set; } = true;
        public virtual Material material { get => m_Material; set { m_Material = value; SetMaterialDirty(); } }
        public RectTransform rectTransform => m_RectTransform != null ? m_RectTransform : (m_RectTransform = transform as RectTransform);
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>();
        public Canvas canvas => GetComponentInParent<Canvas>();
        public int depth => -1;

        // The last mesh that OnPopulateMesh built.
        internal Vector3[] builtPositions = Array.Empty<Vector3>();
        internal int[] builtIndices = Array.Empty<int>();

        public virtual void SetAllDirty() { SetLayoutDirty(); SetVerticesDirty(); SetMaterialDirty(); }
        public virtual void SetVerticesDirty() { s_Dirty.Add(this); }
        public virtual void SetMaterialDirty() { }
        public virtual void SetLayoutDirty() { }

        public virtual void Rebuild(CanvasUpdate update)
        {
            if (update != CanvasUpdate.PreRender) return;
            s_Dirty.Remove(this);
            using (var vh = new VertexHelper())
            {
                OnPopulateMesh(vh);
                builtPositions = vh.Positions;
                builtIndices = vh.Indices;
            }
        }

        // The default mesh: one quad over the rect in the graphic's colour.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            var r = rectTransform != null ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f);
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        internal static void RebuildDirty()
        {
            if (s_Dirty.Count == 0) return;
            foreach (var g in new List<Graphic>(s_Dirty))
            {
                if (g == null) { s_Dirty.Remove(g); continue; }
                if (!g.IsActive()) continue;
                try { g.Rebuild(CanvasUpdate.PreRender); }
                catch (Exception e) { s_Dirty.Remove(g); Debug.LogException(e); }
            }
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }
}
