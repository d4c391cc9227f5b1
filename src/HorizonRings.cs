/*
 * Builds two ring meshes around a square area, each with a lowered skirt row at its inner edge.
 * One is a near continuation whose radius runs from the inner square to an outer square. The other
 * is a far range band that runs from the inner square out to a circle. Both lay out vertices as
 * rings of sides+1 columns, which Grid stitches into quads and Finish turns into a 32-bit-index
 * mesh. HazedRock makes a material for them from a named shader.
 */
using UnityEngine;

namespace Cinder
{
	// Open-map continuation meshes around the playable square, with a skirt
	// below their inner boundary. The inner boundary is square so it meets the
	// terrain edge without exposing its corners.
	public static class HorizonRings
	{
		[System.Serializable]
		public struct FarSettings
		{
			public float outerRadius;
			public float rangeHeight;
			public float rangeScale;
			public int seed;
		}

		// Ray distance to the inscribed square. This intentionally uses the
		// larger axis component: the near edge remains tangent to the real
		// inner square, while the outer edge is also square.
		static float SquareRadius(Vector2 direction, float half)
		{
			// Example: half 100 gives 100 along an axis and about 141 on the diagonal, where the
			// ray meets the square's corner.
			return half / Mathf.Max(Mathf.Abs(direction.x), Mathf.Abs(direction.y));
		}

		/// <summary>
		/// With the defaults, 122 rows of 769 vertices give 93,818 vertices.
		/// </summary>
		public static Mesh ContextRing(float innerHalf, float outerHalf,
			System.Func<float, float, float> height,
			System.Func<float, float, float> edgeOffset,
			int sides = 768, int rows = 120, float skirt = 12f)
		{
			var v = new System.Collections.Generic.List<Vector3>();
			var t = new System.Collections.Generic.List<int>();
			// Row -1 repeats the inner edge, lowered by the skirt, to hide the
			// seam with the terrain.
			for (var r = -1; r <= rows; r++)
				for (var s = 0; s <= sides; s++)
				{
					// Column sides repeats column 0's angle at a full turn, closing the ring with
					// the duplicated vertices that Grid's stride expects.
					var angle = (float)s / sides * Mathf.PI * 2f;
					var n = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
					var innerRadius = SquareRadius(n, innerHalf);
					var outerRadius = SquareRadius(n, outerHalf);
					// The 1.7 power packs rows toward the inner edge. Rows -1 and 0 both get u =
					// 0, so the skirt lies directly below the first row.
					var u = Mathf.Pow((float)Mathf.Max(0, r) / rows, 1.7f);
					var xz = n * Mathf.Lerp(innerRadius, outerRadius, u);
					var innerPoint = n * innerRadius;
					// The edge offset is full at the inner edge and fades to zero by u = 0.2.
					// Example: rows 120 and r = 12 give u ≈ 0.02 and a weight of about 0.97.
					var edge = edgeOffset(innerPoint.x, innerPoint.y) *
						(1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(u * 5f)));
					var y = height(xz.x, xz.y) + edge - (r < 0 ? skirt : 0f);
					v.Add(new Vector3(xz.x, y, xz.y));
				}
			Grid(t, rows + 1, sides);
			return Finish("Distant region continuation", v, t);
		}

		public static Mesh FarRange(float innerHalf, System.Func<float, float, float> edgeHeight,
			FarSettings far, int sides = 384, int rows = 64, float skirt = 30f)
		{
			var v = new System.Collections.Generic.List<Vector3>();
			var t = new System.Collections.Generic.List<int>();
			for (var r = -1; r <= rows; r++)
				for (var s = 0; s <= sides; s++)
				{
					var angle = (float)s / sides * Mathf.PI * 2f;
					var n = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
					var innerRadius = SquareRadius(n, innerHalf);
					// Rows -1 and 0 sit on the inner square, and the 1.35 exponent spaces rows
					// less tightly than ContextRing's 1.7 does.
					var u = Mathf.Pow((float)Mathf.Max(0, r) / rows, 1.35f);
					var xz = n * Mathf.Lerp(innerRadius, far.outerRadius, u);
					var innerPoint = n * innerRadius;
					var edge = edgeHeight(innerPoint.x, innerPoint.y);
					// Span is held at 1 or more, so an outer radius at or inside the square does
					// not divide by zero. When the outer radius exceeds the inner by at least 1,
					// t01 equals u.
					var span = Mathf.Max(1f, far.outerRadius - innerRadius);
					var t01 = (xz.magnitude - innerRadius) / span;
					var ridge = ValueNoise.Ridged(xz.x / far.rangeScale, xz.y / far.rangeScale,
						far.seed, 5);
					var broad = ValueNoise.Fbm(xz.x / (far.rangeScale * 3.1f), xz.y / (far.rangeScale * 3.1f),
						far.seed + 17, 3, 2.0f, 0.5f);
					// The envelope is zero at the inner edge, so row 0 starts at edgeHeight. The
					// two ramp weights total 1, and the last 15% is lowered by up to a quarter.
					// Example: t01 = 0.5 gives 0.55 + 0.648 × 0.45 ≈ 0.84 of rangeHeight.
					var ranges = far.rangeHeight *
						(Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 0.35f, t01)) * 0.55f
							+ Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.2f, 0.7f, t01)) * 0.45f) *
						(1f - 0.25f * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.85f, 1f, t01)));
					var y = edge + ranges * (ridge * 0.75f + broad * 0.5f - 0.2f) - (r < 0 ? skirt : 0f);
					v.Add(new Vector3(xz.x, y, xz.y));
				}
			Grid(t, rows + 1, sides);
			return Finish("Far mountain ranges", v, t);
		}

		static void Grid(System.Collections.Generic.List<int> t, int rows, int sides)
		{
			// rows counts quad bands, one fewer than vertex rings. Each quad between ring r and
			// ring r+1 is split into two triangles using the sides+1 stride.
			for (var r = 0; r < rows; r++)
				for (var s = 0; s < sides; s++)
				{
					var i = r * (sides + 1) + s;
					t.Add(i); t.Add(i + 1); t.Add(i + sides + 1);
					t.Add(i + 1); t.Add(i + sides + 2); t.Add(i + sides + 1);
				}
		}

		static Mesh Finish(string name, System.Collections.Generic.List<Vector3> v, System.Collections.Generic.List<int> t)
		{
			// UInt32: the rings exceed 65535 vertices.
			var mesh = new Mesh { name = name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
			mesh.SetVertices(v); mesh.SetTriangles(t, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds();
			return mesh;
		}

		/// <summary>
		/// Property names must match the Cinder/ImpactRock shader. tint scales a grey base colour
		/// with alpha 1.
		/// </summary>
		public static Material HazedRock(string name, float knee, float farHazeRate, float ashDust,
			float tint = 1f)
		{
			var material = new Material(Shader.Find("Cinder/ImpactRock")) { name = name };
			material.SetColor("_BaseColor", new Color(tint, tint, tint, 1f));
			material.SetFloat("_HazeKnee", knee);
			material.SetFloat("_FarHazeRate", farHazeRate);
			material.SetFloat("_AshDust", ashDust);
			return material;
		}
	}
}
