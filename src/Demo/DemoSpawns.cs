/*
 * Turns heading-relative spawn keys into world positions and spawned objects for demo beats.
 * Anchor rotates the wyrm's forward by the key's bearing, steps out the key's distance and drops
 * the point onto the ash surface; lake platforms instead snap to the nearest live lake that has no
 * platform. Spawn takes that anchor, or one the caller supplies, and dispatches on the kind. It
 * logs every failure, thrown exceptions included, through Fail and returns false. The same file
 * holds the key and keyframe data a DemoTrack is built from.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cinder.Demo
{
    /// Places what a beat puts in front of the wyrm. Every kind routes through its own Spawn method;
    /// DemoSpawns owns placement and parenting, nothing else.
    public static class DemoSpawns
    {
        /// <summary>
        /// A crawler crew is three machines at -6, 0 and +6 m along the wyrm's right axis.
        /// </summary>
        private const float CrawlerCrewSpacing = 6f;
        /// <summary>
        /// A convoy runs from the anchor to a point 120 m further along the heading.
        /// </summary>
        private const float ConvoyRunMeters = 120f;
        private const float FlyerPatrolRadius = 40f;
        private const float RivalTerritoryRadius = 120f;
        /// <summary>
        /// Rival scale is the player's stage scale times 1.05, capped at 1.6. A scale of 1.2 gives
        /// 1.26, while 1.6 gives 1.68 and is cut to 1.6.
        /// </summary>
        private const float RivalScaleOverPlayer = 1.05f;
        private const float RivalScaleCap = 1.6f;
        /// <summary>
        /// A platform within 5 m of a lake's center, measured flat, counts as belonging to that
        /// lake.
        /// </summary>
        private const float PlatformOwnershipRadius = 5f;

        public static Vector3 Anchor(SpawnKey key, WyrmController wyrm, ITerrain terrain)
        {
            // A null wyrm gives the zero vector; otherwise the key is measured from the head.
            if (wyrm == null) return Vector3.zero;
            return Anchor(key, wyrm, terrain, wyrm.HeadPosition);
        }

        public static Vector3 Anchor(SpawnKey key, WyrmController wyrm, ITerrain terrain, Vector3 origin)
        {
            if (wyrm == null) return Vector3.zero;

            DemoCamera.HeadingFrame(wyrm.HeadForward, out Vector3 forward, out Vector3 right);
            // Worked case: with the head at the origin facing +Z and a distance of 60, bearing 0
            // gives (0, y, 60) and bearing 90 gives (60, y, 0).
            Vector3 dir = Quaternion.Euler(0f, key.BearingDeg, 0f) * forward;
            Vector3 pos = origin + dir * key.DistanceMeters;
            // Without terrain the point keeps the origin's height.
            pos.y = terrain != null ? terrain.SampleAshSurface(pos.x, pos.z) : origin.y;

            // When no lake is buildable the computed point is returned, and Spawn then fails in
            // its LakePlatform case.
            if (key.Kind == SpawnKind.LakePlatform)
            {
                MetalLake lake = NearestBuildableLake(pos);
                if (lake != null) return lake.transform.position;
            }
            return pos;
        }

        /// <summary>
        /// The second overload lets a caller pass an anchor other than the one Anchor computes.
        /// </summary>
        public static bool Spawn(SpawnKey key, WyrmController wyrm, ITerrain terrain, Transform parent) =>
            Spawn(key, wyrm, terrain, parent, Anchor(key, wyrm, terrain));

        public static bool Spawn(SpawnKey key, WyrmController wyrm, ITerrain terrain, Transform parent, Vector3 anchor)
        {
            // Anchor tolerates null terrain but Spawn does not, since every kind passes terrain to
            // its spawner.
            if (wyrm == null || terrain == null)
            {
                Debug.LogWarning($"[Demo] spawn failed {key.Kind} (no wyrm or terrain)");
                return false;
            }

            // Without a parent the object named World is used; if none exists, root stays null and
            // is passed on as is.
            Transform root = parent != null ? parent : ResolveWorldRoot();
            DemoCamera.HeadingFrame(wyrm.HeadForward, out Vector3 forward, out Vector3 right);

            try
            {
                switch (key.Kind)
                {
                    case SpawnKind.CrawlerCrew:
                    {
                        bool ok = true;
                        // The &= runs all three spawns even after one fails. Each offset point is
                        // projected again because the surface height there can differ from the
                        // anchor's.
                        for (int i = -1; i <= 1; i++)
                            ok &= CompanyRig.Spawn(root, terrain, Project(terrain, anchor + right * (i * CrawlerCrewSpacing)), MachineType.Crawler, 0f) != null;
                        return ok || Fail(key, "one or more crawlers did not spawn");
                    }
                    case SpawnKind.Rig:
                        return CompanyRig.Spawn(root, terrain, anchor, MachineType.Rig, 0f) != null || Fail(key, "rig null");
                    case SpawnKind.Flyer:
                        return PatrolFlyer.Spawn(root, terrain, new Vector2(anchor.x, anchor.z), FlyerPatrolRadius, true) != null || Fail(key, "flyer null");
                    case SpawnKind.Convoy:
                        return Convoy.Spawn(root, terrain, anchor, Project(terrain, anchor + forward * ConvoyRunMeters)) != null || Fail(key, "convoy null");
                    case SpawnKind.Turrets:
                    {
                        // Both turrets are attempted at the same anchor, told apart by index 0 and
                        // 1, before the results are combined.
                        bool first  = RigTurret.Spawn(root, terrain, anchor, 0) != null;
                        bool second = RigTurret.Spawn(root, terrain, anchor, 1) != null;
                        return (first & second) || Fail(key, "turret emplacement null");
                    }
                    case SpawnKind.LakePlatform:
                    {
                        // The lake is searched again from the anchor; with an anchor from Anchor,
                        // this is the lake it snapped to. The message separates the case of no
                        // lakes from the case where every lake is taken.
                        MetalLake lake = NearestBuildableLake(anchor);
                        if (lake == null)
                            return Fail(key, MetalLake.Live == null || MetalLake.Live.Count == 0
                                ? "no live MetalLake to build on"
                                : "every live MetalLake already carries a platform");
                        return MetalLakePlatform.Spawn(root, terrain, lake) != null || Fail(key, "platform null");
                    }
                    case SpawnKind.RivalAtStage:
                    {
                        float[] scales = CinderConfig.StageBodyScale;
                        // Growth stage is clamped into StageBodyScale's range before indexing.
                        int stage = Mathf.Clamp(wyrm.GrowthStage, 0, scales.Length - 1);
                        float scale = Mathf.Min(scales[stage] * RivalScaleOverPlayer, RivalScaleCap);
                        return RivalWyrm.Spawn(root, terrain, new Vector2(anchor.x, anchor.z), RivalTerritoryRadius, scale, true) != null || Fail(key, "rival null");
                    }
                    default:
                        return Fail(key, "unhandled kind");
                }
            }
            catch (Exception ex)
            {
                // Any exception from a spawner becomes a logged failure instead of leaving this
                // method.
                return Fail(key, ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Always returns false, so it can follow || after a null check and become the result.
        /// </summary>
        private static bool Fail(SpawnKey key, string why)
        {
            Debug.LogWarning($"[Demo] spawn failed {key.Kind} (bearing {key.BearingDeg:0}deg, {key.DistanceMeters:0} m): {why}");
            return false;
        }

        /// <summary>
        /// Keeps x and z, replacing y with the ash surface height.
        /// </summary>
        private static Vector3 Project(ITerrain terrain, Vector3 p)
        {
            p.y = terrain.SampleAshSurface(p.x, p.z);
            return p;
        }

        /// <summary>
        /// Compares squared horizontal distance, skipping null lakes and lakes that already own a
        /// platform. The strict &lt; keeps the earlier lake on ties, and the result is null when no
        /// lake qualifies.
        /// </summary>
        private static MetalLake NearestBuildableLake(Vector3 xz)
        {
            IReadOnlyList<MetalLake> lakes = MetalLake.Live;
            if (lakes == null || lakes.Count == 0) return null;

            // Inactive platforms are left out, so they do not mark a lake as taken.
            MetalLakePlatform[] platforms = UnityEngine.Object.FindObjectsByType<MetalLakePlatform>(FindObjectsInactive.Exclude);
            MetalLake best = null;
            float bestSqr = float.MaxValue;
            for (int i = 0; i < lakes.Count; i++)
            {
                MetalLake lake = lakes[i];
                if (lake == null || HasPlatform(lake, platforms)) continue;
                Vector3 d = lake.transform.position - xz;
                d.y = 0f;
                float sqr = d.sqrMagnitude;
                if (sqr < bestSqr)
                {
                    bestSqr = sqr;
                    best = lake;
                }
            }
            return best;
        }

        private static bool HasPlatform(MetalLake lake, MetalLakePlatform[] platforms)
        {
            Vector3 center = lake.transform.position;
            for (int i = 0; i < platforms.Length; i++)
            {
                if (platforms[i] == null) continue;
                Vector3 d = platforms[i].transform.position - center;
                d.y = 0f;
                // The 5 m radius is compared as 25 in squared units.
                if (d.sqrMagnitude <= PlatformOwnershipRadius * PlatformOwnershipRadius) return true;
            }
            return false;
        }

        internal static Transform ResolveWorldRoot()
        {
            GameObject world = GameObject.Find("World");
            return world != null ? world.transform : null;
        }
    }

    public struct SpawnKey
    {
        public SpawnKind Kind;
        public float BearingDeg;        // heading-relative: 0 = dead ahead, +90 = wyrm's right, 180 = behind
        public float DistanceMeters;
    }

    public struct CameraKey
    {
        public bool Follow;
        public Vector3 Position;       // used when !Follow
        public Vector3 LookAt;         // used when !Follow
        public Vector3 FollowOffset;   // heading-relative: x = right, y = up, z = forward — used when Follow
        public float Fov;
        public float EaseSeconds;
    }

    /// <summary>
    /// A null Controls, Camera or Spawn means that key does not set it.
    /// </summary>
    public sealed class Keyframe
    {
        public float Time;
        public WyrmController.ScriptedControls? Controls;
        public CameraKey? Camera;
        public SpawnKey? Spawn;
        public string Log;
        public bool SteerToBarrier;
        public bool AnchorOnLastSpawn;
    }

    /// A scripted beat — the demo's replacement for a play-through. Every key is a time plus whichever things should
    /// change at that moment.
    public sealed class DemoTrack
    {
        public string Name;
        public float DurationSeconds;
        /// <summary>
        /// Keys stay in the order At was called; nothing here sorts them by Time.
        /// </summary>
        public readonly List<Keyframe> Keys = new List<Keyframe>(32);

        /// <summary>
        /// Appends one key and returns the same track, so calls can chain.
        /// </summary>
        public DemoTrack At(float t, WyrmController.ScriptedControls? c = null, CameraKey? cam = null,
                            SpawnKey? spawn = null, string log = null, bool steerToBarrier = false,
                            bool anchorOnLastSpawn = false)
        {
            Keys.Add(new Keyframe { Time = t, Controls = c, Camera = cam, Spawn = spawn, Log = log, SteerToBarrier = steerToBarrier, AnchorOnLastSpawn = anchorOnLastSpawn });
            return this;
        }
    }
}
