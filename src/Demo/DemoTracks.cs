/*
 * Builds the fixed scripted tracks for the gen1, gen2 and gen3 beats, each 14 s long, by chaining
 * DemoTrack.At calls. Get builds a fresh track on each call; any other name, intro included, logs
 * a warning and plays gen1. Helper methods build the camera and spawn keys. A default passed for a
 * nullable parameter is null, the same as leaving that part of the key unset.
 */
using UnityEngine;

namespace Cinder.Demo
{
    /// One scripted beat per story clip.
    public static class DemoTracks
    {
        /// <summary>
        /// All three tracks last 14 s, and their last keys fall at 11 or 12 s.
        /// </summary>
        public const float BeatSeconds = 14f;
        /// <summary>
        /// Turret spawn distance, 5 m beyond the 40 m used for the gen3 lake platform key.
        /// </summary>
        private const float LakeShoreMeters = 45f;

        public static DemoTrack Get(string name)
        {
            switch (name)
            {
                // gen1 runs throttle and rise from 0 s, dives at 6 s and releases the dive at 7.5
                // s. Erupt is held from 8.0 to 8.3 s, then a crawler crew appears at bearing 20°
                // and 60 m at 11 s.
                case "gen1": return Gen1JustYou();
                // gen2 puts a flyer 80 m dead ahead at 0 s and holds erupt from 4.0 to 4.3 s. A
                // rig appears 25 m ahead at 6 s, and steer-to-barrier starts at 11 s.
                case "gen2": return Gen2YouFight();
                // gen3 has two keys at 0 s: the platform 40 m ahead, then turrets with
                // anchorOnLastSpawn. It dives from 1 to 3 s, holds erupt from 3.5 to 3.8 s, and
                // spawns a rival 60 m directly behind at 8 s.
                case "gen3": return Gen3BigAndScary();
            }
            Debug.LogWarning($"[Demo] no track named '{name}' — playing gen1");
            return Gen1JustYou();
        }

        // --- gen1 — "Just You": the hatchling surfaces, dives, erupts, then a crawler crew crests the ridge.
        private static DemoTrack Gen1JustYou() => new DemoTrack { Name = "gen1", DurationSeconds = BeatSeconds }
            .At(0f,
                new WyrmController.ScriptedControls { Throttle = true, Rise = true },
                Follow(0f, 6f, -14f, 60f, 0f),
                default, "gen1 begin — hatchling surfaces")
            .At(3.0f,
                null,
                Follow(9f, 2f, -4f, 50f, 1.2f))
            .At(6.0f,
                new WyrmController.ScriptedControls { Throttle = true, Dive = true },
                null, default, "dive")
            .At(7.5f,
                new WyrmController.ScriptedControls { Throttle = true })
            .At(8.0f,
                new WyrmController.ScriptedControls { Throttle = true, Erupt = true },
                Follow(0f, 3f, 18f, 55f, 0.8f))
            .At(8.3f,
                new WyrmController.ScriptedControls { Throttle = true })
            .At(11.0f,
                null,
                Pose(0f, 4f, -25f, new Vector3(0f, 1f, 0f), 45f, 1.5f),
                Spawn(SpawnKind.CrawlerCrew, 20f, 60f), "crew crests the ridge");

        // --- gen2 — "You Fight": a hunter overhead, an eruption, a rig in the fall line, then steer to the barrier.
        private static DemoTrack Gen2YouFight() => new DemoTrack { Name = "gen2", DurationSeconds = BeatSeconds }
            .At(0f,
                new WyrmController.ScriptedControls { Throttle = true, Rise = true },
                Follow(0f, 5f, -13f, 60f, 0f),
                Spawn(SpawnKind.Flyer, 0f, 80f), "gen2 begin — hunter overhead")
            .At(4.0f,
                new WyrmController.ScriptedControls { Throttle = true, Erupt = true },
                Follow(10f, 7f, -10f, 55f, 1f))
            .At(4.3f,
                new WyrmController.ScriptedControls { Throttle = true })
            .At(6.0f,
                default,
                default,
                Spawn(SpawnKind.Rig, 0f, 25f), "rig in the fall line")
            .At(9.0f,
                null,
                Follow(6f, 1.5f, -6f, 50f, 1f))
            .At(11.0f,
                null, null, default, "barrier ahead", steerToBarrier: true);

        // --- gen3 — "Big and Scary": a platform on the lake with turrets on its shore, a dive under the lake,
        // an eruption, then a rival its own size behind.
        private static DemoTrack Gen3BigAndScary() => new DemoTrack { Name = "gen3", DurationSeconds = BeatSeconds }
            .At(0f,
                new WyrmController.ScriptedControls { Throttle = true },
                Follow(0f, 7f, -16f, 60f, 0f),
                Spawn(SpawnKind.LakePlatform, 0f, 40f), "gen3 begin — platform on the lake")
            .At(0f,
                default,
                default,
                Spawn(SpawnKind.Turrets, 0f, LakeShoreMeters),   // on the lake's near shore
                    anchorOnLastSpawn: true)
            .At(1.0f,
                new WyrmController.ScriptedControls { Throttle = true, Dive = true },
                null, default, "going under the lake")
            .At(3.0f,
                new WyrmController.ScriptedControls { Throttle = true })
            .At(3.5f,
                new WyrmController.ScriptedControls { Throttle = true, Erupt = true },
                Pose(28f, 3f, 10f, new Vector3(0f, 6f, 0f), 55f, 1.2f),
                anchorOnLastSpawn: true)
            .At(3.8f,
                new WyrmController.ScriptedControls { Throttle = true })
            .At(8.0f,
                default,
                default,
                Spawn(SpawnKind.RivalAtStage, 180f, 60f), "something its own size")
            .At(9.0f,
                null, Pose(45f, 6f, -30f, new Vector3(0f, 2f, -30f), 40f, 1.5f))
            .At(12.0f,
                null, null, default, "two silhouettes");

        /// <summary>
        /// Builds controls from named flags, all off and steer 0 unless given.
        /// </summary>
        private static WyrmController.ScriptedControls Ctl(bool throttle = false, float steer = 0f, bool dive = false, bool rise = false, bool erupt = false) =>
            new WyrmController.ScriptedControls { Throttle = throttle, Steer = steer, Dive = dive, Rise = rise, Erupt = erupt };

        /// <summary>
        /// Offsets are right, up and forward from the heading: Follow(0f, 6f, -14f, 60f, 0f) sits 6
        /// m up and 14 m behind, with a 60° field of view and zero ease.
        /// </summary>
        private static CameraKey Follow(float right, float up, float forward, float fov, float ease) =>
            new CameraKey { Follow = true, FollowOffset = new Vector3(right, up, forward), Fov = fov, EaseSeconds = ease };

        /// <summary>
        /// Sets a fixed camera: the right, up and forward numbers go straight into Position's x, y
        /// and z, alongside an explicit LookAt.
        /// </summary>
        private static CameraKey Pose(float right, float up, float forward, Vector3 lookAt, float fov, float ease) =>
            new CameraKey { Follow = false, Position = new Vector3(right, up, forward), LookAt = lookAt, Fov = fov, EaseSeconds = ease };

        /// <summary>
        /// Bearing is in degrees from the heading, and distance is in meters.
        /// </summary>
        private static SpawnKey Spawn(SpawnKind kind, float bearingDeg, float distance) =>
            new SpawnKey { Kind = kind, BearingDeg = bearingDeg, DistanceMeters = distance };
    }
}
