// A stand-in for the Unity engine: Graphic, MaskableGraphic, VertexHelper and UIVertex. A graphic whose vertices are
// dirty is rebuilt once a frame (or by Rebuild) by calling its OnPopulateMesh with a working VertexHelper; nothing is
// drawn, so the built mesh is not kept.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public Vector4 uv0;

        public static UIVertex simpleVert => new UIVertex
        {
            position = Vector3.zero,
            color = new Color32(255, 255, 255, 255),
        };
    }
}

namespace UnityEngine.UI
{
    public enum CanvasUpdate { Prelayout = 0, Layout = 1, PostLayout = 2, PreRender = 3, LatePreRender = 4, MaxUpdateValue = 5 }

    // Only the vertex count is read back: the vertices are counted, the rest of them and the triangles are not kept.
    public class VertexHelper : IDisposable
    {
        int m_VertCount;

        public int currentVertCount => m_VertCount;

        public void Clear() => m_VertCount = 0;

        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) => m_VertCount++;

        public void AddVert(UIVertex v) => m_VertCount++;

        public void AddTriangle(int idx0, int idx1, int idx2) { }

        public void Dispose() => Clear();
    }

    [RequireComponent(typeof(RectTransform), typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        // Graphics waiting for a mesh rebuild; one that is inactive stays queued until it is active again.
        static readonly HashSet<Graphic> s_Dirty = new HashSet<Graphic>(ReferenceEqualityComparer.Instance);

        Color m_Color = Color.white;
        RectTransform m_RectTransform;

        protected Graphic() { CanvasUpdateLoop.Ensure(); s_Dirty.Add(this); }

        public virtual Color color
        {
            get => m_Color;
            set { if (m_Color != value) { m_Color = value; SetVerticesDirty(); } }
        }

        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => m_RectTransform != null ? m_RectTransform : (m_RectTransform = transform as RectTransform);

        public virtual void SetAllDirty() { SetLayoutDirty(); SetVerticesDirty(); SetMaterialDirty(); }
        public virtual void SetVerticesDirty() { s_Dirty.Add(this); }
        public virtual void SetMaterialDirty() { }
        public virtual void SetLayoutDirty() { }

        public virtual void Rebuild(CanvasUpdate update)
        {
            if (update != CanvasUpdate.PreRender) return;
            s_Dirty.Remove(this);
            using (var vh = new VertexHelper()) OnPopulateMesh(vh);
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

    public abstract class MaskableGraphic : Graphic { }
}
