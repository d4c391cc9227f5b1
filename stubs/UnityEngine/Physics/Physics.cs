// A stand-in for the Unity engine: Physics, the scene queries (rays, sphere casts, overlaps, penetration) against
// the colliders' real shapes, with layer masks and trigger handling; RaycastHit and QueryTriggerInteraction.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        internal Vector3 m_Point, m_Normal;
        internal float m_Distance;
        internal Collider m_Collider;

        public Vector3 point => m_Point;
        public Vector3 normal => m_Normal;
        public float distance => m_Distance;
        public Collider collider => m_Collider;
    }

    public static class Physics
    {
        // Every layer but Ignore Raycast (2), and every layer: Unity's default masks.
        const int DefaultRaycastLayers = ~(1 << 2), AllLayers = ~0;
        static readonly List<Collider> s_Found = new List<Collider>();
        static readonly List<RaycastHit> s_Hits = new List<RaycastHit>();
        // Casts longer than this are cut short (a cast of infinite length has no end to sweep to).
        const float MaxCast = 1e7f;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        // Moved transforms reach the physics scene.
        public static void SyncTransforms() => PhysicsWorld.SyncTransforms();

        // The pair no longer meets in trigger contacts (queries still see both).
        public static void IgnoreCollision(Collider collider1, Collider collider2)
        {
            if (collider1 && collider2) PhysicsWorld.Ignored.Add(PhysicsWorld.Key(collider1, collider2));
        }

        // ---- rays and sphere casts ----

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, out _, null);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(start, 0f, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction, out _, null);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, Mathf.Max(0f, radius), direction, maxDistance, layerMask, queryTriggerInteraction, out hitInfo, null);

        // Every collider the sphere meets along the way, one hit each (those touching at the start at distance 0).
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            s_Hits.Clear();
            Cast(origin, Mathf.Max(0f, radius), direction, maxDistance, layerMask, queryTriggerInteraction, out _, s_Hits);
            // Hits come back sorted nearest first here; Unity gives the results of
            // SphereCastNonAlloc in no set order.
            s_Hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            int n = Mathf.Min(s_Hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = s_Hits[i];
            return n;
        }

        static bool Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction qti,
            out RaycastHit closest, List<RaycastHit> all)
        {
            closest = default;
            float length = direction.magnitude;
            if (length < 1e-12f || !(maxDistance >= 0f)) return false;
            var d = direction / length;
            float reach = Mathf.Min(maxDistance, MaxCast);
            var sweep = WorldShape.Capsule(origin, origin + d * reach, radius);
            bool found = false;
            foreach (var c in PhysicsWorld.Near(sweep.Min, sweep.Max))
            {
                if (!Candidate(c, layerMask, qti, out var s) || !Geometry.AabbOverlap(sweep, s)) continue;
                if (!Geometry.Sweep(s, origin, d, radius, reach, out var t, out var point, out var normal)) continue;
                var hit = new RaycastHit { m_Point = point, m_Normal = normal, m_Distance = t, m_Collider = c };
                all?.Add(hit);
                if (!found || t < closest.m_Distance) { closest = hit; found = true; }
            }
            return found;
        }

        // ---- overlaps ----

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Overlap(WorldShape.Capsule(position, position, radius), layerMask, queryTriggerInteraction, int.MaxValue);
            return s_Found.ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Overlap(WorldShape.Capsule(position, position, radius), layerMask, queryTriggerInteraction, results.Length), results);

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Overlap(WorldShape.Capsule(point0, point1, radius), layerMask, queryTriggerInteraction, results.Length), results);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(WorldShape.Capsule(position, position, radius), layerMask, queryTriggerInteraction, 1) > 0;

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(WorldShape.Box(center, orientation * Vector3.right, orientation * Vector3.up, orientation * Vector3.forward, WorldShape.Abs(halfExtents)), layerMask, queryTriggerInteraction, 1) > 0;

        static int Overlap(in WorldShape query, int layerMask, QueryTriggerInteraction qti, int max)
        {
            s_Found.Clear();
            foreach (var c in PhysicsWorld.Near(query.Min, query.Max))
            {
                if (s_Found.Count >= max) break;
                if (Candidate(c, layerMask, qti, out var s) && Geometry.Overlap(query, s)) s_Found.Add(c);
            }
            return s_Found.Count;
        }

        static int Fill(int count, Collider[] results)
        {
            for (int i = 0; i < count; i++) results[i] = s_Found[i];
            return count;
        }

        static bool Candidate(Collider c, int layerMask, QueryTriggerInteraction qti, out WorldShape shape)
        {
            shape = default;
            var go = c.gameObject;
            if (go is null || (layerMask & (1 << go.layer)) == 0 || !c.Live) return false;
            if (c.isTrigger && (qti == QueryTriggerInteraction.Ignore || (qti == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers))) return false;
            return c.CurrentShape(out shape);
        }

        // ---- penetration ----

        // The direction and distance that move colliderA (at positionA, rotationA) out of colliderB (at its pose),
        // each with its own object's scale.
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero; distance = 0f;
            if (!colliderA || !colliderB) return false;
            if (!colliderA.MakeShape(Pose.From(positionA, rotationA, colliderA.transform.lossyScale), out var a)) return false;
            if (!colliderB.MakeShape(Pose.From(positionB, rotationB, colliderB.transform.lossyScale), out var b)) return false;
            return Geometry.Penetration(a, b, out direction, out distance);
        }
    }
}
