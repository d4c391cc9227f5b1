/*
 * Sweeps spheres against colliders on one physics layer and pushes them back out of overlaps.
 * Attach puts a mesh collider on that layer. Move and ClipView cast along a path, stop Skin short
 * of the first hit, and finish with Depenetrate. Depenetrate and PenetrationDepth share the static
 * Overlaps buffer and a hidden trigger sphere, Probe, whose radius they set before each
 * ComputePenetration call.
 */
using UnityEngine;

namespace Cinder
{
    // Movement must sweep through the generated basalt, not merely snap out
    // after crossing it.
    public static class BasaltCollision
    {
        public const int Layer = 8;
        /// <summary>
        /// Only colliders on this layer are seen by the casts and overlap queries below.
        /// </summary>
        const int Mask = 1 << Layer;
        /// <summary>
        /// Gap kept between a resolved sphere and the surface, so a stop point rests just outside
        /// the collider and the next query does not begin in contact.
        /// </summary>
        const float Skin = 0.035f;
        /// <summary>
        /// Shared scratch buffer for non-allocating overlap queries. When it comes back full, the
        /// results may be truncated, so the query is repeated with an allocating call.
        /// </summary>
        static readonly Collider[] Overlaps = new Collider[64];
        static SphereCollider probe;

        /// <summary>
        /// Setting the layer puts the new mesh collider inside Mask, which every query here uses.
        /// </summary>
        public static void Attach(GameObject owner, Mesh mesh)
        {
            owner.layer = Layer;
            owner.AddComponent<MeshCollider>().sharedMesh = mesh;
        }

        static SphereCollider Probe
        {
            get
            {
                // The probe is created once on demand and parked far below the level.
                // SyncTransforms pushes that placement to the physics scene before any query runs.
                if (probe == null)
                {
                    var go = new GameObject("Basalt clearance query") { hideFlags = HideFlags.HideAndDontSave, layer = 2 };
                    probe = go.AddComponent<SphereCollider>();
                    probe.isTrigger = true;
                    go.transform.position = Vector3.down * 1000000;
                    Physics.SyncTransforms();
                }

                return probe;
            }
        }

        public static Vector3 Move(Vector3 from, Vector3 to, float radius)
        {
            // Any radius below 0.02 is raised to 0.02 before a query runs.
            radius = Mathf.Max(0.02f, radius);
            // The sweep starts outside any overlap because a sphere cast that begins inside a
            // collider does not report that collider.
            from = Depenetrate(from, radius);
            var remaining = to - from;
            var current = from;

            // At most four cast-and-slide passes. The loop also ends once less than a millimetre
            // of motion remains (squared length 0.000001).
            for (var pass = 0; pass < 4 && remaining.sqrMagnitude > 0.000001f; pass++)
            {
                var distance = remaining.magnitude;
                var direction = remaining / distance;
                // The cast reaches Skin past the target, so a surface just beyond the endpoint
                // still stops the sphere Skin short of it.
                if (!Physics.SphereCast(current, radius, direction, out var hit, distance + Skin, Mask, QueryTriggerInteraction.Ignore))
                {
                    current += remaining;
                    break;
                }

                // Example: with 2 m left and a hit at 1.5 m, travel is 1.465 and the remaining
                // 0.535 m is projected onto the hit plane for the next pass. The clamp stops a hit
                // closer than Skin from moving the sphere backwards.
                var travel = Mathf.Clamp(hit.distance - Skin, 0f, distance);
                current += direction * travel;
                // Slide the leftover motion along the contact plane.
                remaining = Vector3.ProjectOnPlane(remaining - direction * travel, hit.normal);
            }

            // Sliding can end close to a surface, so the result is pushed out once more.
            return Depenetrate(current, radius);
        }

        public static Vector3 ClipView(Vector3 origin, Vector3 desired, float radius)
        {
            origin = Depenetrate(origin, radius);
            var offset = desired - origin;
            var distance = offset.magnitude;
            // A near-zero offset skips the cast. Otherwise the view point is pulled back to Skin
            // before the first hit on the line from origin.
            if (distance > 0.0001f && Physics.SphereCast(origin, radius, offset / distance, out var hit,
                    distance + Skin, Mask, QueryTriggerInteraction.Ignore))
                desired = origin + (offset / distance) * Mathf.Clamp(hit.distance - Skin, 0f, distance);
            return Depenetrate(desired, radius);
        }

        public static float PenetrationDepth(Vector3 at, float radius)
        {
            var count = Physics.OverlapSphereNonAlloc(at, radius, Overlaps, Mask, QueryTriggerInteraction.Ignore);
            if (count == 0) return 0f;
            // The shared buffer is reused unless it filled up. In that case a full allocating
            // query replaces it and count follows its length.
            var found = count == Overlaps.Length
                ? Physics.OverlapSphere(at, radius, Mask, QueryTriggerInteraction.Ignore)
                : Overlaps;
            if (!ReferenceEquals(found, Overlaps)) count = found.Length;
            var player = Probe;
            player.radius = radius;
            var depth = 0f;
            for (var i = 0; i < count; i++)
            {
                var collider = found[i];
                if (collider == null ||
                    !Physics.ComputePenetration(player, at, Quaternion.identity,
                        collider, collider.transform.position, collider.transform.rotation, out _, out var distance))
                    continue;
                // Keeps the deepest single penetration, so overlaps with several colliders are not
                // summed.
                depth = Mathf.Max(depth, distance);
            }
            return depth;
        }

        public static Vector3 Depenetrate(Vector3 at, float radius)
        {
            // Up to four passes, since pushing out of one collider can move the sphere into
            // another.
            for (var pass = 0; pass < 4; pass++)
            {
                var count = Physics.OverlapSphereNonAlloc(at, radius, Overlaps, Mask, QueryTriggerInteraction.Ignore);
                if (count == 0)
                    break;
                var found = count == Overlaps.Length
                    ? Physics.OverlapSphere(at, radius, Mask, QueryTriggerInteraction.Ignore)
                    : Overlaps;
                if (!ReferenceEquals(found, Overlaps))
                    count = found.Length;
                var player = Probe;
                player.radius = radius;
                var moved = false;
                for (var i = 0; i < count; i++)
                {
                    var collider = found[i];
                    if (collider == null ||
                        !Physics.ComputePenetration(player, at, Quaternion.identity,
                            collider, collider.transform.position, collider.transform.rotation,
                            out var direction, out var distance) || distance <= 0f)
                        continue;
                    // The position changes inside the loop, so later colliders in the same pass
                    // are tested against the already-pushed point.
                    at += direction * (distance + Skin);
                    moved = true;
                }
                // A pass that found overlaps but moved nowhere ends the loop, since repeating it
                // would give the same result.
                if (!moved)
                    break;
            }

            return at;
        }
    }
}
