/*
 * Fits a gently sloped plane to the ash surface around a point, checks that flattening the ground
 * onto it stays within limits, and then serves adjusted surface heights. TryCreate handles a
 * circle and TryCreateFootprint a yawed rectangle. Both fit the plane from a 5×5 sample grid,
 * reject slopes over 12 degrees, and test whole-metre cells within the feathered outline before
 * returning a site. Surface then blends each queried height toward the plane with the same
 * weighting those checks used.
 */
using UnityEngine;

namespace Cinder
{
	// A levelled platform blended into the surrounding terrain surface.
	public sealed class PreparedWorkSite
	{
		public const float Feather = 6f;
		public const float MaxCutFill = 2f;

		public Vector3 Center { get; private set; }
		public float Radius { get; private set; }
		public float OuterRadius => Radius + Feather;
		float _slopeX;
		float _slopeZ;
		Vector2 _halfExtents;
		Quaternion _inverseHeading;
		bool _rectangular;

		float EdgeDistance(float dx, float dz) {
			// For a circle, this is the signed distance to the rim, negative inside. For a
			// rectangle, it is the distance outside the box in its unrotated frame, and 0 anywhere
			// inside.
			if (!_rectangular) return Mathf.Sqrt(dx * dx + dz * dz) - Radius;
			var local = _inverseHeading * new Vector3(dx, 0f, dz);
			return new Vector2(Mathf.Max(0f, Mathf.Abs(local.x) - _halfExtents.x),
				Mathf.Max(0f, Mathf.Abs(local.z) - _halfExtents.y)).magnitude;
		}

		// Blends toward the fitted plane within Feather metres of the edge,
		// limited to MaxCutFill up or down.
		public float Surface(float x, float z, float original) {
			var dx = x - Center.x; var dz = z - Center.z;
			var edge = EdgeDistance(dx, dz);
			if (edge >= Feather) return original;
			var t = Mathf.Clamp01(edge / Feather);
			// The weight is 1 inside the outline and falls by smoothstep to 0 at Feather. Example:
			// 3 m out gives t = 0.5 and weight 0.5.
			var weight = 1f - t * t * (3f - 2f * t);
			var platform = Center.y + _slopeX * dx + _slopeZ * dz;
			// The change is clamped, so even a distant plane moves ground by at most MaxCutFill.
			return original + Mathf.Clamp((platform - original) * weight, -MaxCutFill, MaxCutFill);
		}

		public static bool TryCreate(ITerrain terrain, Vector3 center, float radius, out PreparedWorkSite site) {
			site = null;
			// Radii outside 6 to 30 m are refused.
			if (terrain == null || radius < 6f || radius > 30f) return false;
			// Least-squares plane over the small local apron.
			float sum = 0, xx = 0, zz = 0, xs = 0, zs = 0;
			for (var gx = -2; gx <= 2; gx++) for (var gz = -2; gz <= 2; gz++) {
				// Samples lie at ±0.4 and ±0.8 of the radius, for example -8, -4, 0, 4 and 8 m for
				// radius 10. Because the grid is symmetric, the mean gives the plane height and
				// each slope is Σ d·s / Σ d² on its own.
				var dx = gx * radius * 0.4f; var dz = gz * radius * 0.4f;
				var s = terrain.SampleAshSurface(center.x + dx, center.z + dz);
				if (!Finite(s)) return false;
				sum += s; xx += dx * dx; zz += dz * dz; xs += dx * s; zs += dz * s;
			}
			var candidate = new PreparedWorkSite { Center = new Vector3(center.x, sum / 25f, center.z),
				Radius = radius, _slopeX = xs / xx, _slopeZ = zs / zz };
			// 12° corresponds to a gradient of about 0.21.
			if (Mathf.Atan(Mathf.Sqrt(candidate._slopeX * candidate._slopeX +
				candidate._slopeZ * candidate._slopeZ)) * Mathf.Rad2Deg > 12f) return false;
			var bounds = terrain.WorldBounds;
			var span = Mathf.CeilToInt(candidate.OuterRadius);
			for (var gx = -span; gx <= span; gx++) for (var gz = -span; gz <= span; gz++) {
				// Only cells inside the outer disc are tested, at integer offsets from the centre.
				if (gx * gx + gz * gz > candidate.OuterRadius * candidate.OuterRadius) continue;
				var p = center + new Vector3(gx, 0f, gz);
				if (p.x < bounds.min.x || p.x > bounds.max.x || p.z < bounds.min.z || p.z > bounds.max.z
					|| LiquidHazard.InLiquid(p) || terrain.SampleElevation01(p.x, p.z) > 0.15f) return false;
				var original = terrain.SampleAshSurface(p.x, p.z);
				var floor = terrain.SampleRockHeight(p.x, p.z);
				var platform = candidate.Center.y + candidate._slopeX * gx + candidate._slopeZ * gz;
				var d = Mathf.Sqrt(gx * gx + gz * gz);
				var t = Mathf.Clamp01((d - radius) / Feather);
				var w = 1f - t * t * (3f - 2f * t);
				var applied = (platform - original) * w;
				// Rejects cut or fill over MaxCutFill, and any cell whose ash layer over rock is
				// under 1 m before or after levelling.
				if (!Finite(original) || !Finite(floor) || Mathf.Abs(applied) > MaxCutFill
					|| original - floor < 1f || original + applied - floor < 1f) return false;
			}
			site = candidate;
			return true;
		}

		public static bool TryCreateFootprint(ITerrain terrain, Vector3 center, Vector2 halfExtents,
			Quaternion heading, out PreparedWorkSite site) {
			site = null;
			// Only the yaw of heading is used. Half extents must be at least 3 m, and the half
			// diagonal at most 40 m.
			if (terrain == null || !Finite(center.x) || !Finite(center.z) || !Finite(heading.eulerAngles.y) ||
				!Finite(halfExtents.x) || !Finite(halfExtents.y) || halfExtents.x < 3f || halfExtents.y < 3f ||
				halfExtents.magnitude > 40f) return false;
			var yaw = Quaternion.Euler(0f, heading.eulerAngles.y, 0f);
			float sum = 0, xx = 0, zz = 0, xs = 0, zs = 0;
			for (var gx = -2; gx <= 2; gx++) for (var gz = -2; gz <= 2; gz++) {
				// The fit is done in the rectangle's own frame, where the grid is symmetric along
				// each local axis.
				var local = new Vector3(gx * halfExtents.x * 0.4f, 0f, gz * halfExtents.y * 0.4f);
				var world = yaw * local;
				var s = terrain.SampleAshSurface(center.x + world.x, center.z + world.z);
				if (!Finite(s)) return false;
				sum += s; xx += local.x * local.x; zz += local.z * local.z;
				xs += local.x * s; zs += local.z * s;
			}
			// The local gradient is rotated back by yaw to give world slopes. The stored inverse
			// yaw lets EdgeDistance map world offsets into the local frame.
			var slope = yaw * new Vector3(xs / xx, 0f, zs / zz);
			// Radius is the half diagonal, so OuterRadius and the scan span reach the corners plus
			// the feather.
			var candidate = new PreparedWorkSite { Center = new Vector3(center.x, sum / 25f, center.z), Radius = halfExtents.magnitude,
				_halfExtents = halfExtents, _inverseHeading = Quaternion.Inverse(yaw), _rectangular = true, _slopeX = slope.x, _slopeZ = slope.z };
			if (Mathf.Atan(slope.magnitude) * Mathf.Rad2Deg > 12f) return false;
			var bounds = terrain.WorldBounds;
			var span = Mathf.CeilToInt(candidate.OuterRadius);
			for (var gx = -span; gx <= span; gx++) for (var gz = -span; gz <= span; gz++) {
				// Cells Feather or more outside the box are skipped, matching where Surface leaves
				// ground unchanged.
				if (candidate.EdgeDistance(gx, gz) >= Feather) continue;
				var p = center + new Vector3(gx, 0f, gz);
				if (p.x < bounds.min.x || p.x > bounds.max.x || p.z < bounds.min.z || p.z > bounds.max.z
					|| LiquidHazard.InLiquid(p) || terrain.SampleElevation01(p.x, p.z) > 0.15f) return false;
				var original = terrain.SampleAshSurface(p.x, p.z);
				var floor = terrain.SampleRockHeight(p.x, p.z);
				var t = Mathf.Clamp01(candidate.EdgeDistance(gx, gz) / Feather);
				var weight = 1f - t * t * (3f - 2f * t);
				var applied = (candidate.Center.y + slope.x * gx + slope.z * gz - original) * weight;
				if (!Finite(original) || !Finite(floor) || Mathf.Abs(applied) > MaxCutFill ||
					original - floor < 1f || original + applied - floor < 1f) return false;
			}
			site = candidate;
			return true;
		}

		/// <summary>
		/// Rejects NaN and both infinities.
		/// </summary>
		static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
	}
}
