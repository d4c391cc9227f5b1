/*
 * Describes one body segment, from ring center a to the next ring's center b, touching a world
 * collider, and scores how far a world point lies inside its rounded capsule. WyrmContactManifold
 * gathers these patches for one target.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cinder
{
    public struct WyrmContactPatch
    {
        public Vector3 a, b, up, point, normal, velocity;
        public float radius, closingSpeed;
        public Bounds bounds;
        public int ring;
        public float Weight(Vector3 world)
        {
            if (!bounds.Contains(world)) return 0f;
            Vector3 seg = b - a;
            float t = seg.sqrMagnitude > 1e-6f ? Mathf.Clamp01(Vector3.Dot(world - a, seg) / seg.sqrMagnitude) : 0f;
            Vector3 d = world - Vector3.Lerp(a, b, t); d += up * (Vector3.Dot(d, up) * (3f / 22f));
            // gap is how far the point lies inside radius + 0.08. For example, radius 1 at
            // distance 1 gives 0.08 / 0.45 ≈ 0.18, which SmoothStep turns into a weight of about
            // 0.08.
            float gap = radius + 0.08f - d.magnitude;
            return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(gap / Mathf.Max(0.1f, radius * 0.45f)));
        }
    }
    public sealed class WyrmContactManifold
    {
        public WyrmWorldContacts Source { get; internal set; }
        public Component Target { get; internal set; }
        public long Episode { get; internal set; }
        public WyrmContactPhase Phase { get; internal set; }
        public IReadOnlyList<WyrmContactPatch> Patches { get { return Points; } }
        internal readonly List<WyrmContactPatch> Points = new List<WyrmContactPatch>();
    }
}
