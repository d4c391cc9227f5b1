using UnityEngine;

namespace Cinder
{
    /// <summary>
    /// Patrolling machine set‑piece: a convoy of 3–5 tracked vehicles shuttling back and forth
    /// along a fixed route between two sites. Each vehicle is Edible, carries its own machine
    /// voice and a rider, and hugs the ground as it drives.
    /// <para>
    /// ORGANIZATION: each vehicle follows the one ahead at a fixed gap (a simple follow‑the‑leader
    /// chain), the leader riding back and forth between the route's two ends. Each vehicle uses a
    /// library model when one is available, else a combined box mesh of a chassis and two tracks,
    /// and always gets matching BoxColliders. Ground hugging and patrol motion are kept in `Update`.
    /// </para>
    /// </summary>
    public sealed class Convoy : MonoBehaviour
    {
        // Per-vehicle chassis dimensions (metres, baseline generation).
        private const float VehicleLength = 3.2f;
        private const float VehicleHeight = 1.4f;
        private const float VehicleWidth = 1.8f;

        // Track/wheel underside for visual realism: two strip tracks under the chassis.
        private const float TrackWidth = 0.4f;
        private const float TrackHeight = 0.5f;

        // Convoy geometry/behaviour.
        private const float VehicleSpacing = 4.5f;      // gap between one vehicle and the next.
        private const float PatrolSpeed = 4f;           // metres per second along the route.
        private const float TurnSlerpPerSecond = 3f;    // heading turn rate (slerp factor per s).
        private const float WaypointArriveRadius = 3f;  // distance at which a route end is reached.
        private const int VehicleCountMin = 3;          // per convoy.
        private const int VehicleCountMax = 5;          // per convoy.

        // Per-vehicle Edible tuning.
        private const float VehicleMassYield = 4f;
        private const float VehicleWaterYield = 45f;
        private const float VehicleEdibleRadius = 2.2f; // the vehicle's own bite radius.
        private const float VehicleFootprintRadius = 1.5f; // sample spacing so the long hull conforms.

        // World registry entry for the leading vehicle.
        private const float RegisterPeriod = 0.8f;
        private const float RegisterJitter = 0f;
        private const float RegisterLoudness = 0.8f;     // loudness 0..1.

        // Resolved terrain sampler.
        private ITerrain _terrain;

        // Vehicles in chain order, leader first.
        private Vehicle[] _vehicles;

        // Both ends of the patrol route (on the ground plane).
        private Vector3 _pointA;
        private Vector3 _pointB;
        private bool _headingToB;

        // The vehicle currently registered with the world registry.
        private Transform _registeredLeader;

        // Time until which the horn is on cooldown.
        private float _hornUntil = -99f;

        /// <summary>Returns true when the horn cooldown has cleared (i.e. the caller may play
        /// it now) and starts a new cooldown.</summary>
        public bool TryHorn(float cooldown)
        {
            if (Time.time < _hornUntil) return false;
            _hornUntil = Time.time + cooldown;
            return true;
        }

        // Cached from CinderConfig at Build: generation scale, applied to vehicle spacing,
        // footprint radius and vehicle scale.
        private float _machineScale = 1f;

        /// <summary>Spawn the convoy under the shared feature parent.</summary>
        public static Convoy Spawn(Transform parent, ITerrain terrain, Vector3 siteA, Vector3 siteB)
        {
            GameObject go = new GameObject("Convoy");
            go.transform.SetParent(parent, false);
            Convoy c = go.AddComponent<Convoy>();
            c.Build(terrain, siteA, siteB);
            return c;
        }

        private void Build(ITerrain terrain, Vector3 siteA, Vector3 siteB)
        {
            _terrain = terrain;
            _machineScale = CinderConfig.MachineScale(RunPersistence.Data.generation);

            // The route is the deterministic A↔B line on the ground plane.
            _pointA = new Vector3(siteA.x, 0f, siteA.z);
            _pointB = new Vector3(siteB.x, 0f, siteB.z);
            _headingToB = true;

            int pool = VehicleCountMax - VehicleCountMin + 1;
            // The route endpoints and the run seed together pick the convoy size, so the same two
            // sites in the same run always give the same count; Abs keeps the modulo result
            // non-negative.
            int seedHash = Mathf.Abs(Mathf.RoundToInt(siteA.x * 3.1f + siteA.z * 7.7f + siteB.x * 1.3f + siteB.z * 5.9f) + CinderConfig.Seed);
            // pool is 3 (3..5 inclusive), so a seedHash of 7 gives 3 + 7 % 3 = 4 vehicles.
            int count = VehicleCountMin + (seedHash % pool);

            // The convoy vehicles lie in a straight line along the route, leader at the leading
            // end. `dir` is the unit direction of travel (B − A, ground‑plane).
            Vector3 dir = _pointB - _pointA;
            dir.y = 0f;
            // If both sites share the same ground position, B − A has no direction, so the convoy
            // falls back to world forward instead of normalizing a zero vector.
            dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.forward;

            _vehicles = new Vehicle[count];
            for (int i = 0; i < count; i++)
            {
                // Vehicles are laid out behind point A, opposite the direction of travel; with
                // spacing 4.5 and scale 1, vehicle 2 starts 9 m behind A.
                Vector3 startXZ = _pointA - dir * (i * VehicleSpacing * _machineScale);
                _vehicles[i] = BuildVehicle(startXZ, dir, i);
            }
        }

        private Vehicle BuildVehicle(Vector3 startXZ, Vector3 facing, int index)
        {
            GameObject go = new GameObject("ConvoyVehicle" + index);
            go.transform.SetParent(transform, false);

            // Ground height is sampled over a footprint scaled with the vehicle, so a larger
            // generation scale samples a wider patch under the hull.
            float gy = SurfaceAdhesion.SettledHeight(_terrain, startXZ.x, startXZ.z, VehicleFootprintRadius * _machineScale);
            go.transform.position = new Vector3(startXZ.x, gy, startXZ.z);
            go.transform.rotation = Quaternion.LookRotation(facing, Vector3.up);
            go.transform.localScale = Vector3.one * _machineScale;

            // Build directly in vehicle-model space.
            BuildVehicleGeometry(go.transform);

            Edible e = go.AddComponent<Edible>();
            e.Init(VehicleMassYield, VehicleWaterYield, VehicleEdibleRadius, false, false);

            // Per-vehicle machine voice.
            MachineVoice voice = MachineVoice.Attach(go.transform, MachineVoice.Kind.Convoy);

            // The rider is parented under the convoy root, not the vehicle, and is given the
            // vehicle transform and its Edible to follow.
            CrewFigure.SpawnRider(transform, _terrain, go.transform, e, RiderLocalOffset);

            return new Vehicle { T = go.transform, Edible = e, Voice = voice };
        }

        /// <summary>
        /// Rider height in vehicle-local space, just above the 1.4 m chassis top.
        /// </summary>
        private static readonly Vector3 RiderLocalOffset = new Vector3(0f, 1.43f, 0f);

        private static readonly Color RegisterTint = new Color(0.6f, 0.8f, 1f);

        private static void BuildVehicleGeometry(Transform vehicleRoot)
        {
            GameObject body = new GameObject("Body");
            body.transform.SetParent(vehicleRoot, false);

            GameObject bundled;
            // The library model replaces only the visuals; the box colliders below are added in
            // both branches and keep the fallback box dimensions.
            if (!ModelLibrary.TryInstantiate("convoy_truck", body.transform, VehicleHeight, out bundled))
            {
                CombineInstance[] parts = new CombineInstance[3];

                parts[0].mesh = PrimitiveMeshFactory.BuildBox(new Vector3(0f, VehicleHeight * 0.5f, 0f), new Vector3(VehicleLength, VehicleHeight, VehicleWidth));
                parts[0].transform = Matrix4x4.identity;

                // Left track
                parts[1].mesh = PrimitiveMeshFactory.BuildBox(Vector3.zero, new Vector3(VehicleLength * 0.95f, TrackHeight, TrackWidth));
                // Tracks sit under the chassis edges at ±half the chassis width, so each track
                // straddles the side wall.
                parts[1].transform = Matrix4x4.TRS(new Vector3(0f, TrackHeight * 0.5f, VehicleWidth * 0.5f), Quaternion.identity, Vector3.one);

                // Right track
                parts[2].mesh = PrimitiveMeshFactory.BuildBox(Vector3.zero, new Vector3(VehicleLength * 0.95f, TrackHeight, TrackWidth));
                parts[2].transform = Matrix4x4.TRS(new Vector3(0f, TrackHeight * 0.5f, -(VehicleWidth * 0.5f)), Quaternion.identity, Vector3.one);

                var combined = new Mesh { name = "ConvoyVehicle" };
                // The three boxes are merged into one mesh and one submesh so a single material
                // covers chassis and tracks.
                combined.CombineMeshes(parts, mergeSubMeshes: true, useMatrices: true);
                combined.RecalculateBounds();
                for (int i = 0; i < parts.Length; i++)
                {
                    // The part meshes were only inputs to CombineMeshes; destroying them here
                    // avoids leaking three meshes per vehicle.
                    Destroy(parts[i].mesh);
                }

                var mf = body.AddComponent<MeshFilter>();
                mf.sharedMesh = combined;
                var mr = body.AddComponent<MeshRenderer>();
                var bodyMat = WorldMaterials.CompanyPaint;
                var fallback = WorldMaterials.DarkMetal;
                // Body paint is preferred; dark metal is used only if it is missing, and with
                // neither the renderer keeps no material.
                if (bodyMat != null) mr.sharedMaterial = bodyMat;
                else if (fallback != null) mr.sharedMaterial = fallback;
            }

            // Colliders matching the chassis and both tracks.
            var bodyCol = body.AddComponent<BoxCollider>();
            bodyCol.center = new Vector3(0f, VehicleHeight * 0.5f, 0f);
            bodyCol.size = new Vector3(VehicleLength, VehicleHeight, VehicleWidth);

            var trackCol = body.AddComponent<BoxCollider>();
            trackCol.center = new Vector3(0f, TrackHeight * 0.5f, VehicleWidth * 0.5f);
            trackCol.size = new Vector3(VehicleLength * 0.95f, TrackHeight, TrackWidth);

            var trackCol2 = body.AddComponent<BoxCollider>();
            trackCol2.center = new Vector3(0f, TrackHeight * 0.5f, -(VehicleWidth * 0.5f));
            trackCol2.size = new Vector3(VehicleLength * 0.95f, TrackHeight, TrackWidth);
        }

        // ---- Patrol motion ------------------------------------------------------------------

        private void Update()
        {
            if (_terrain == null || _vehicles == null)
            {
                return;
            }

            // Drive the chain from the front (leader) down so each follower reads its already‑
            // moved ahead neighbour this frame. Skip any consumed vehicle; the next live one
            // follows the last live one ahead of it.
            Transform ahead = null;
            Transform leader = null;
            for (int i = 0; i < _vehicles.Length; i++)
            {
                Vehicle v = _vehicles[i];
                // A consumed vehicle is skipped, so if the leader is eaten the first live follower
                // becomes leader and drives the route itself.
                if (v.Edible != null && v.Edible.Consumed)
                {
                    continue;
                }
                if (v.Voice != null)
                {
                    v.Voice.SetDrive(1f);
                }
                if (leader == null)
                {
                    leader = v.T;
                    // Only the first live vehicle steers toward the route ends; the others chase
                    // the spot one spacing behind the vehicle ahead.
                    UpdateLeader(v.T);
                }
                else
                {
                    UpdateFollower(v.T, ahead);
                }
                ahead = v.T;
            }

            // One registration tracks the current leader.
            UpdateSenseRegistration(leader);
        }

        /// <summary>Registers the leader with the world registry (tint, loudness 0.8),
        /// re-registering only when the leader changes.</summary>
        private void UpdateSenseRegistration(Transform leaderT)
        {
            // Compares by reference, so registration only changes when a different vehicle takes
            // the lead.
            if (leaderT == _registeredLeader) return;
            if (_registeredLeader != null) WorldRegistry.Unregister(_registeredLeader);
            _registeredLeader = leaderT;
            if (leaderT != null) WorldRegistry.Register(leaderT, RegisterPeriod, RegisterJitter, RegisterLoudness, RegisterTint);
        }

        private void OnDestroy()
        {
            if (_registeredLeader != null) WorldRegistry.Unregister(_registeredLeader);
        }

        private void UpdateLeader(Transform t)
        {
            Vector3 target = _headingToB ? _pointB : _pointA;
            Vector3 current = t.position;
            Vector3 fromXZ = new Vector3(current.x, 0f, current.z);
            // Motion is on the ground plane only; the height comes from the terrain in
            // MoveAndOrient.
            Vector3 next = Vector3.MoveTowards(fromXZ, target, PatrolSpeed * Time.deltaTime);

            MoveAndOrient(t, fromXZ, next);

            // Reaching the far end: turn back toward the other end.
            if (Vector3.Distance(next, target) < WaypointArriveRadius)
            {
                _headingToB = !_headingToB;
            }
        }

        private void UpdateFollower(Transform t, Transform ahead)
        {
            // The anchor uses the ahead vehicle's facing, so a follower trails behind it even
            // while it turns at a route end.
            Vector3 anchor = ahead.position - ahead.forward * (VehicleSpacing * _machineScale);
            Vector3 current = t.position;
            Vector3 fromXZ = new Vector3(current.x, 0f, current.z);
            Vector3 toXZ = new Vector3(anchor.x, 0f, anchor.z);
            // Followers are capped at the same patrol speed, so one that falls behind closes the
            // gap only while the leader turns or slows.
            Vector3 next = Vector3.MoveTowards(fromXZ, toXZ, PatrolSpeed * Time.deltaTime);
            MoveAndOrient(t, fromXZ, next);
        }

        private void MoveAndOrient(Transform t, Vector3 fromXZ, Vector3 toXZ)
        {
            float gy = SurfaceAdhesion.SettledHeight(_terrain, toXZ.x, toXZ.z, VehicleFootprintRadius * _machineScale);
            t.position = new Vector3(toXZ.x, gy, toXZ.z);

            Vector3 heading = toXZ - fromXZ;
            // With no horizontal movement this frame the heading is left unchanged, which avoids
            // LookRotation on a zero vector.
            if (heading.sqrMagnitude > 1e-6f)
            {
                Quaternion want = Quaternion.LookRotation(heading.normalized, Vector3.up);
                // Slerp by rate × deltaTime approaches the wanted heading over frames; at 60 fps
                // each frame covers about 5% of the remaining angle.
                t.rotation = Quaternion.Slerp(t.rotation, want, TurnSlerpPerSecond * Time.deltaTime);
            }
        }

        private sealed class Vehicle
        {
            public Transform T;
            public Edible Edible;
            public MachineVoice Voice;
        }
    }
}
