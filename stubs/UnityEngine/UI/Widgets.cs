// A stand-in for the Unity engine: the UI widgets (Text, Image, RawImage, Shadow, Outline, AspectRatioFitter), Font
// and the text enums. They keep their settings; nothing is drawn.
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum TextAnchor
    {
        UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5,
        LowerLeft = 6, LowerCenter = 7, LowerRight = 8
    }
    public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }
    public enum VerticalWrapMode { Truncate = 0, Overflow = 1 }

    public sealed class Font : Object
    {
        public Font() { }
    }
}

namespace UnityEngine.UI
{
    public class Text : MaskableGraphic
    {
        string m_Text = "";
        Font m_Font;
        int m_FontSize = 14;
        FontStyle m_FontStyle;
        TextAnchor m_Alignment;
        HorizontalWrapMode m_HorizontalOverflow;
        VerticalWrapMode m_VerticalOverflow;
        bool m_RichText = true;

        public virtual string text
        {
            get => m_Text;
            set { value ??= ""; if (m_Text != value) { m_Text = value; SetVerticesDirty(); } }
        }
        public Font font { get => m_Font; set { m_Font = value; SetAllDirty(); } }
        public int fontSize { get => m_FontSize; set { m_FontSize = value; SetVerticesDirty(); } }
        public FontStyle fontStyle { get => m_FontStyle; set { m_FontStyle = value; SetVerticesDirty(); } }
        public TextAnchor alignment { get => m_Alignment; set { m_Alignment = value; SetVerticesDirty(); } }
        public HorizontalWrapMode horizontalOverflow { get => m_HorizontalOverflow; set { m_HorizontalOverflow = value; SetVerticesDirty(); } }
        public VerticalWrapMode verticalOverflow { get => m_VerticalOverflow; set { m_VerticalOverflow = value; SetVerticesDirty(); } }
        public bool supportRichText { get => m_RichText; set { m_RichText = value; SetVerticesDirty(); } }

        // No glyphs are laid out without a font renderer.
        protected override void OnPopulateMesh(VertexHelper toFill) => toFill.Clear();
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }

        Sprite m_Sprite;
        Type m_Type;

        public Sprite sprite { get => m_Sprite; set { m_Sprite = value; SetAllDirty(); } }
        public Type type { get => m_Type; set { m_Type = value; SetVerticesDirty(); } }
        /// <summary>
        /// Any value is kept as given and nothing is marked dirty, unlike Unity, which clamps the
        /// multiplier to a small positive minimum and rebuilds the vertices.
        /// </summary>
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public class RawImage : MaskableGraphic
    {
        Texture m_Texture;

        public Texture texture { get => m_Texture; set { m_Texture = value; SetMaterialDirty(); } }
    }

    public abstract class BaseMeshEffect : UIBehaviour { }

    /// <summary>
    /// The effect settings are only stored and nothing here alters a graphic's mesh, whereas
    /// Unity's Shadow (and Outline) add offset copies of the graphic's vertices in the effect
    /// colour.
    /// </summary>
    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;
    }

    public class Outline : Shadow { }

    [RequireComponent(typeof(RectTransform))]
    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode { None = 0, WidthControlsHeight = 1, HeightControlsWidth = 2, FitInParent = 3, EnvelopeParent = 4 }

        static readonly System.Collections.Generic.List<AspectRatioFitter> s_All = new System.Collections.Generic.List<AspectRatioFitter>();

        AspectMode m_AspectMode;
        float m_AspectRatio = 1f;

        public AspectRatioFitter() { CanvasUpdateLoop.Ensure(); s_All.Add(this); }

        // Parents change size (a root canvas follows the screen), so the fit is redone with the canvases.
        internal static void UpdateAll()
        {
            s_All.RemoveAll(f => f == null);
            foreach (var f in s_All.ToArray()) if (f.isActiveAndEnabled) f.SetDirty();
        }

        public AspectMode aspectMode { get => m_AspectMode; set { m_AspectMode = value; SetDirty(); } }
        public float aspectRatio { get => m_AspectRatio; set { m_AspectRatio = value; SetDirty(); } }

        // Fits or envelops the parent rect at the aspect ratio, or sizes one side from the other.
        void SetDirty()
        {
            var rt = transform as RectTransform;
            if (rt == null || m_AspectRatio <= 0f) return;
            var r = rt.rect;
            var d = rt.sizeDelta;
            switch (m_AspectMode)
            {
                case AspectMode.WidthControlsHeight:
                    rt.sizeDelta = new Vector2(d.x, d.y + r.width / m_AspectRatio - r.height);
                    break;
                case AspectMode.HeightControlsWidth:
                    rt.sizeDelta = new Vector2(d.x + r.height * m_AspectRatio - r.width, d.y);
                    break;
                case AspectMode.FitInParent:
                case AspectMode.EnvelopeParent:
                    var parent = rt.parent as RectTransform;
                    if (parent == null) return;
                    var p = new Vector2(parent.rect.width, parent.rect.height);
                    bool byHeight = (p.y * m_AspectRatio < p.x) ^ (m_AspectMode == AspectMode.EnvelopeParent);
                    var want = byHeight ? new Vector2(p.y * m_AspectRatio, p.y) : new Vector2(p.x, p.x / m_AspectRatio);
                    rt.anchorMin = Vector2.zero;
                    rt.anchorMax = Vector2.one;
                    rt.anchoredPosition = Vector2.zero;
                    rt.sizeDelta = want - p;
                    break;
            }
        }
    }
}
