using UnityEngine;
using UnityEngine.UI;

namespace Cinder
{
    /// Procedural arc segment for cooldown rings and gauges. The mesh is generated
    /// straight into the canvas vertex stream, with a feathered edge on both
    /// sides of the stroke for anti-aliasing.
    public sealed class ArcGraphic : MaskableGraphic
    {
        /// <summary>
        /// Segment count is sweep/6 rounded up, never below 4. A 90° arc gets 15 segments; a full
        /// circle gets 60.
        /// </summary>
        const float DegPerSegment = 6f;
        const int MinSegments = 4;
        // 2 px apron fading to transparent feathers each edge of the stroke.
        const float FeatherWidth = 2f;

        float _centerAngleDeg;
        float _sweepDeg = 90f;
        float _radius = 100f;
        float _thickness = 6f;
        float _apexRise;

        /// Clockwise from straight up, in degrees.
        public float CenterAngleDeg
        {
            get => _centerAngleDeg;
            set { if (!Mathf.Approximately(_centerAngleDeg, value)) { _centerAngleDeg = value; SetVerticesDirty(); } }
        }

        public float SweepDeg
        {
            get => _sweepDeg;
            set
            {
                // Sweep is kept in 0..360, so an arc never wraps over itself.
                float clamped = Mathf.Clamp(value, 0f, 360f);
                if (!Mathf.Approximately(_sweepDeg, clamped)) { _sweepDeg = clamped; SetVerticesDirty(); }
            }
        }

        public float Radius
        {
            get => _radius;
            set { if (!Mathf.Approximately(_radius, value)) { _radius = value; SetVerticesDirty(); } }
        }

        public float Thickness
        {
            get => _thickness;
            set { if (!Mathf.Approximately(_thickness, value)) { _thickness = value; SetVerticesDirty(); } }
        }

        /// The outer edge rises by this many pixels at mid-arc, tapering to
        /// nothing at both ends.
        public float ApexRise
        {
            get => _apexRise;
            set { if (!Mathf.Approximately(_apexRise, value)) { _apexRise = value; SetVerticesDirty(); } }
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            // Nothing is drawn for a near-zero sweep, no thickness or a fully transparent colour.
            if (_sweepDeg <= 0.01f || _thickness <= 0f || color.a <= 0f)
                return;

            int segments = Mathf.Max(MinSegments, Mathf.CeilToInt(_sweepDeg / DegPerSegment));
            float half = _thickness * 0.5f;
            // Four rings per step: transparent inner edge, solid inner rim,
            // solid outer rim and transparent outer edge.
            float solid = Mathf.Max(0f, _radius - half - FeatherWidth);
            float innerRim = Mathf.Max(0f, _radius - half);
            float outerRim = _radius + half;
            float outer = _radius + half + FeatherWidth;
            Color32 solidColour = color;
            // Keeps the RGB values at zero alpha so blending toward the feather does not darken
            // the edge.
            Color32 clear = new Color(color.r, color.g, color.b, 0f);
            // The arc is centred on CenterAngleDeg. Sin for x and cos for y make 0° point up and
            // angles increase clockwise.
            float first = _centerAngleDeg - _sweepDeg * 0.5f;
            float step = _sweepDeg / segments;

            UIVertex vert = UIVertex.simpleVert;
            vert.uv0 = Vector4.zero;
            for (int i = 0; i <= segments; i++)
            {
                float az = (first + step * i) * Mathf.Deg2Rad;
                Vector2 d = new Vector2(Mathf.Sin(az), Mathf.Cos(az));
                // Tent profile: 0 at both ends and full ApexRise at the middle step. It lifts only
                // the two outer rings.
                float rise = _apexRise
                    * (1f - Mathf.Abs((float)i / segments - 0.5f) * 2f);
                vert.color = clear;
                vert.position = (Vector3)(d * solid);
                vh.AddVert(vert);
                vert.color = solidColour;
                vert.position = (Vector3)(d * innerRim);
                vh.AddVert(vert);
                vert.color = solidColour;
                vert.position = (Vector3)(d * (outerRim + rise));
                vh.AddVert(vert);
                vert.color = clear;
                vert.position = (Vector3)(d * (outer + rise));
                vh.AddVert(vert);
            }
            const int ring = 4;
            // Vertex index is step·4 + ring. Each step joins to the next with 3 quads, 6 triangles
            // in all.
            for (int i = 0; i < segments; i++)
            {
                int a0 = i * ring, b0 = (i + 1) * ring;
                for (int j = 0; j < ring - 1; j++)
                {
                    int a = a0 + j, a1 = a0 + j + 1, b = b0 + j, b1 = b0 + j + 1;
                    vh.AddTriangle(a, b, b1);
                    vh.AddTriangle(a, b1, a1);
                }
            }
        }

        /// Creates a centred arc under the parent that ignores UI raycasts. The
        /// layout never moves with the sweep; only the drawn angle does.
        public static ArcGraphic Create(Transform parent, string name, float radius, float thickness, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            // Slack around the stroke for the feather.
            rt.sizeDelta = Vector2.one * ((radius + thickness) * 2f + 8f);
            var arc = go.AddComponent<ArcGraphic>();
            // Fields are set directly so no vertex rebuild is requested before the component is
            // set up.
            arc._radius = radius;
            arc._thickness = thickness;
            arc.color = color;
            arc.raycastTarget = false;
            return arc;
        }
    }
}
