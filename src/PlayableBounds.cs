using UnityEngine;

namespace Cinder
{
	// Square playable area centred on the origin. Edge01 rises from 0 to 1 over
	// the last WarnDistance metres before the edge.
	public static class PlayableBounds
	{
		const float WarnDistance = 40f;

		public static float HalfExtent { get; private set; }
		public static string EdgeHint { get; private set; }

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		static void Reset() => Clear();
		public static void Set(float halfExtent, string hint) { HalfExtent = halfExtent; EdgeHint = hint; }
		public static void Clear() { HalfExtent = 0f; EdgeHint = null; }

		public static float Edge01(Vector3 position)
		{
			// No bounds set gives 0 everywhere, so nothing warns.
			if (HalfExtent <= 0f) return 0f;
			// Chebyshev distance to the square edge. It goes negative outside, which clamps to
			// full warning.
			var distance = HalfExtent - Mathf.Max(Mathf.Abs(position.x), Mathf.Abs(position.z));
			return 1f - Mathf.Clamp01(distance / WarnDistance);
		}

		public static bool NearEdge(Vector3 position) => Edge01(position) > 0f;
	}
}
