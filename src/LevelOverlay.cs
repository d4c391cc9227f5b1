/*
 * Holds a baked square grid of rock heights, ash surface heights and a blend mask, plus a list of
 * placed features. Where the mask is painted, the grid is blended into procedural terrain values.
 * A static Active overlay, set through Activate, backs the static lookups, which give no exclusion
 * and no features when none is active. RecomputeBounds has to run after the mask is filled, since
 * Excludes, BlendRock and BlendAshDepth test hasAuthoredGround and maskBounds before sampling.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Cinder
{
	[CreateAssetMenu(menuName = "CINDER/Level Overlay", fileName = "LevelOverlay")]
	public sealed class LevelOverlay : ScriptableObject
	{
		[System.Serializable]
		public sealed class Entry
		{
			public Kind kind;
			public Vector2 xz;
			public float yaw;
			public float radius = 12f;
			public Vector2 resourceRadii;
			public float richness;
			public int count = 3;
			public int goalIndex;
			public float lakeLength = 120f;
			public float lakeNeckWidth;    // waist width where the two lobes meet

			// Polar radius about the lake centre, relative to yaw: two equal
			// circular lobes along the long axis, meeting at a waist
			// lakeNeckWidth wide.
			public float LakeRadius(float angle)
			{
				// The lobes are circles of radius lobeRadius, centred centerOffset on either side
				// of the centre, sized so the tips reach half and the waist is lakeNeckWidth wide.
				// Example: length 120 and neck 40 give offset 26.67 and lobe 33.33, so 60 along
				// yaw and 20 across. Taking the larger of length and neck keeps the offset from
				// going negative.
				var length = Mathf.Max(lakeLength, lakeNeckWidth);
				var half = length * 0.5f;
				var centerOffset = (half * half - lakeNeckWidth * lakeNeckWidth * 0.25f) / (2f * half);
				var lobeRadius = half - centerOffset;
				var relative = angle - yaw * Mathf.Deg2Rad;
				return centerOffset * Mathf.Abs(Mathf.Cos(relative)) +
					Mathf.Sqrt(Mathf.Max(0f, lobeRadius * lobeRadius - centerOffset * centerOffset * Mathf.Sin(relative) * Mathf.Sin(relative)));
			}
			public RivalWyrm.WildRole role;
			public string name;
			public GameObject prefab;
		}

		public enum Kind
		{
			EmberBulb,
			GlassBed,
			LakeSite,
			BasaltColumnCluster,
			Ruin,
			Mural,
			Checkpoint,
			WyrmSite,
			Marker,
			SteamVent
		}

		/// <summary>
		/// A point counts as excluded when its mask value is above this.
		/// </summary>
		public const float ExcludeThreshold = 0.5f;
		public float worldSize = 1024f;
		public float sampleSpacing = 2f;
		/// <summary>
		/// With the defaults, 513 samples 2 m apart span exactly 1024 m, from -512 to +512 on each
		/// axis.
		/// </summary>
		public int samplesPerSide = 513;
		/// <summary>
		/// Row-major grids of samplesPerSide squared values, indexed z * samplesPerSide + x.
		/// </summary>
		public float[] rock;
		public float[] ashSurface;
		public float[] mask;
		public Rect maskBounds;
		public bool hasAuthoredGround;
		public List<Entry> features = new List<Entry>();
		public string sourceScene;
		public string bakeHash;

		public IEnumerable<Entry> Features(Kind kind)
		{
			for (var i = 0; i < features.Count; i++)
				if (features[i].kind == kind)
					yield return features[i];
		}

		/// <summary>
		/// Returns the first Marker entry whose name matches, or null when none does.
		/// </summary>
		public Vector2? Marker(string markerName)
		{
			for (var i = 0; i < features.Count; i++)
				if (features[i].kind == Kind.Marker && features[i].name == markerName)
					return features[i].xz;
			return null;
		}

		/// <summary>
		/// Returns the Checkpoint whose goalIndex equals the number of completed goals, or null.
		/// </summary>
		public Entry Checkpoint(int goalsComplete)
		{
			for (var i = 0; i < features.Count; i++)
				if (features[i].kind == Kind.Checkpoint && features[i].goalIndex == goalsComplete)
					return features[i];
			return null;
		}

		public static Vector2? ActiveMarker(string markerName) => Active != null ? Active.Marker(markerName) : null;

		public static IEnumerable<Entry> ActiveFeatures(Kind kind) =>
			Active != null ? Active.Features(kind) : System.Array.Empty<Entry>();

		public static LevelOverlay Active { get; private set; }

		/// <summary>
		/// An overlay with neither authored ground nor features is not kept, so the static helpers
		/// then behave as if none were set.
		/// </summary>
		public static void Activate(LevelOverlay overlay) =>
			Active = overlay != null && (overlay.hasAuthoredGround || overlay.features.Count > 0) ? overlay : null;

		public static bool ExcludesPoint(float x, float z) => Active != null && Active.Excludes(x, z);

		public static bool ExcludesDressingPoint(float x, float z)
		{
			if (Active == null || !Active.Excludes(x, z)) return false;
			// Without an ambient-dressing marker, every excluded point also excludes dressing.
			// With one, only excluded points near a feature's resource ellipse do. Example: radii
			// (10, 20) and an offset of (12, 0) give 1.2, inside the 1.55 limit.
			if (!Active.Marker("ambient-dressing").HasValue)
				return true;
			foreach (var entry in Active.features)
			{
				if (entry.resourceRadii.x <= 0f || entry.resourceRadii.y <= 0f) continue;
				var local = new Vector2((x - entry.xz.x) / entry.resourceRadii.x,
					(z - entry.xz.y) / entry.resourceRadii.y);
				if (local.magnitude < 1.55f)
					return true;
			}
			return false;
		}

		public bool Excludes(float x, float z) => hasAuthoredGround && InBounds(x, z) && Mask(x, z) > ExcludeThreshold;

		public float BlendRock(float x, float z, float proceduralRock)
		{
			if (!hasAuthoredGround || !InBounds(x, z)) return proceduralRock;
			var strength = Mask(x, z);
			if (strength <= 0f)
				return proceduralRock;
			return Mathf.Lerp(proceduralRock, Sample(rock, x, z), strength);
		}

		public float BlendAshDepth(float x, float z, float proceduralRock, float blendedRock,
			float proceduralDepth)
		{
			if (!hasAuthoredGround || !InBounds(x, z)) return proceduralDepth;
			var strength = Mask(x, z);
			if (strength <= 0f)
				return proceduralDepth;
			// Blends surface heights rather than depths, then measures depth above the
			// already-blended rock. Example: procedural rock 10, depth 2, authored surface 15 and
			// strength 0.5 give 13.5, which over blended rock 11 is 2.5.
			var blendedSurface = Mathf.Lerp(proceduralRock + proceduralDepth, Sample(ashSurface, x, z), strength);
			return Mathf.Max(0f, blendedSurface - blendedRock);
		}

		public float Mask(float x, float z)
		{
			return Sample(mask, x, z);
		}

		bool InBounds(float x, float z)
		{
			return x >= maskBounds.xMin && x <= maskBounds.xMax && z >= maskBounds.yMin && z <= maskBounds.yMax;
		}

		public float Sample(float[] map, float x, float z)
		{
			// A missing or short grid reads as 0, so an unset mask blends nothing.
			if (map == null || map.Length < samplesPerSide * samplesPerSide) return 0f;
			var half = worldSize * 0.5f;
			// Clamping below samplesPerSide - 1 keeps ix + 1 and iz + 1 inside the grid. With the
			// defaults, x = 512 gives fx = 511.999 and ix = 511.
			var fx = Mathf.Clamp((x + half) / sampleSpacing, 0f, samplesPerSide - 1.001f);
			var fz = Mathf.Clamp((z + half) / sampleSpacing, 0f, samplesPerSide - 1.001f);
			var ix = (int)fx;
			var iz = (int)fz;
			var u = fx - ix;
			var v = fz - iz;
			var n = samplesPerSide;
			var h00 = map[iz * n + ix];
			var h10 = map[iz * n + ix + 1];
			var h01 = map[(iz + 1) * n + ix];
			var h11 = map[(iz + 1) * n + ix + 1];
			return Mathf.Lerp(Mathf.Lerp(h00, h10, u), Mathf.Lerp(h01, h11, u), v);
		}

		public void RecomputeBounds()
		{
			hasAuthoredGround = false;
			var minX = int.MaxValue;
			var minZ = int.MaxValue;
			var maxX = -1;
			var maxZ = -1;
			// Finds the index box of all positive mask samples. A null mask leaves
			// hasAuthoredGround false.
			if (mask != null)
				for (var z = 0; z < samplesPerSide; z++)
					for (var x = 0; x < samplesPerSide; x++)
						if (mask[z * samplesPerSide + x] > 0f)
						{
							hasAuthoredGround = true;
							if (x < minX) minX = x;
							if (x > maxX) maxX = x;
							if (z < minZ) minZ = z;
							if (z > maxZ) maxZ = z;
						}

			if (!hasAuthoredGround)
			{
				maskBounds = Rect.zero;
				return;
			}
			// Keep one neutral sample on every side of the painted footprint so
			// the bilinear blend fades out to the procedural terrain inside the
			// bounds.
			var half = worldSize * 0.5f;
			// Example: minX 10 with the defaults gives left = 9 × 2 - 512 = -494.
			var left = (minX - 1) * sampleSpacing - half;
			var right = (maxX + 1) * sampleSpacing - half;
			var bottom = (minZ - 1) * sampleSpacing - half;
			var top = (maxZ + 1) * sampleSpacing - half;
			maskBounds = Rect.MinMaxRect(left, bottom, right, top);
		}

		public void Allocate()
		{
			// Replaces all three grids with zeros and clears the painted state. The overlay then
			// has no authored ground until the mask is filled and RecomputeBounds runs.
			var count = samplesPerSide * samplesPerSide;
			rock = new float[count];
			ashSurface = new float[count];
			mask = new float[count];
			hasAuthoredGround = false;
			maskBounds = Rect.zero;
		}

		public Vector2 SamplePosition(int ix, int iz)
		{
			var half = worldSize * 0.5f;
			// Inverse of Sample's index mapping: turns a grid index into world x and z.
			return new Vector2(ix * sampleSpacing - half, iz * sampleSpacing - half);
		}
	}
}
