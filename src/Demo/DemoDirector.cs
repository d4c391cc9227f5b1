using System.Collections.Generic;
using UnityEngine;

namespace Cinder.Demo
{
    /// <summary>The demo track's timeline interpreter. Each track fires keyframes at their time
    /// offsets — scripted controls, live spawns, camera keys, barrier steers and log lines — and,
    /// once the track's duration has passed, releases the demo camera and restores the autopilot.
    /// </summary>
    public sealed class DemoDirector : MonoBehaviour
    {
        /// <summary>Barrier-steer sideways tolerance in meters: inside it, a target behind the
        /// wyrm turns it right rather than following the sign of the offset.</summary>
        const float SteerDeadzoneMeters = 0.5f;

        /// <summary>
        /// Set when the track's duration passes; the release of the camera and autopilot follows on
        /// the next Update.
        /// </summary>
        public bool Done;
        public float Elapsed;

        /// <summary>The rig's camera, or null when no demo camera could be installed.</summary>
        public Camera Camera;

        public int FiredKeys, SpawnsOk, SpawnsFailed;

        DemoTrack _track;
        WyrmController _wyrm;
        ITerrain _terrain;
        Transform _spawnParent;
        DemoCamera _cam;
        int _next;
        bool _released;
        bool _steering;
        Vector3 _steerTarget;
        Vector3 _lastAnchor;
        bool _hasLastAnchor;

        /// <summary>
        /// Returns null without touching the autopilot when the track or wyrm is missing. Sorts the
        /// track's keys in place, so callers see the reordered list.
        /// </summary>
        public static DemoDirector Begin(DemoTrack track, WyrmController wyrm,
                                         Camera mainCam, ITerrain terrain, Transform worldParent)
        {
            if (track == null || wyrm == null)
            {
                Debug.LogWarning("[Demo] director not started: " + (track == null ? "no track" : "no wyrm"));
                return null;
            }
            StableSortByTime(track.Keys);

            var go = new GameObject("DemoDirector");
            if (worldParent != null) go.transform.SetParent(worldParent, false);
            var d = go.AddComponent<DemoDirector>();
            d._track = track;
            d._wyrm = wyrm;
            d._terrain = terrain;
            // Spawn under the world root when one exists, else under the given parent.
            var ws = DemoSpawns.ResolveWorldRoot();
            d._spawnParent = ws != null ? ws : worldParent;

            // The demo track and the shipping player would fight over one wyrm: hold the autopilot
            // and seed an empty override, then author every frame.
            WyrmController.Autopilot = false;
            // An empty override from the first frame means the wyrm gets no input until a key
            // supplies controls.
            WyrmController.Scripted = new WyrmController.ScriptedControls();

            d._cam = DemoCamera.Create(mainCam, wyrm, terrain);
            d.Camera = d._cam != null ? d._cam.Cam : null;
            Debug.Log($"[Demo] track begin {track.Name} keys={track.Keys.Count} "
                + $"duration={track.DurationSeconds:0.0}s");
            return d;
        }

        void Update()
        {
            if (_track == null) return;

            // Release runs once, a frame after Done is set, and the director keeps existing but
            // does nothing afterwards.
            if (Done)
            {
                if (!_released)
                {
                    _released = true;
                    WyrmController.Autopilot = true;
                    if (_cam != null) _cam.Release();
                    Debug.Log("[Demo] track released " + _track.Name
                              + ": main camera and autopilot restored");
                }
                return;
            }

            float dt = Time.deltaTime;
            Elapsed += dt;
            var keys = _track.Keys;
            // Fires every key due by now in one frame, so a long frame can fire several keys
            // together in time order.
            while (_next < keys.Count && keys[_next].Time <= Elapsed)
            {
                Fire(keys[_next]);
                _next++;
            }
            // The barrier steer runs after the keys, so a key with controls that frame cancels it
            // before it overwrites them.
            if (_steering) ApplySteer();
            if (_cam != null) _cam.Tick(dt);

            if (Elapsed >= _track.DurationSeconds)
            {
                Done = true;
                // Clearing the override hands the wyrm back; the autopilot is only restored on the
                // following frame.
                WyrmController.Scripted = null;
                Debug.Log($"[Demo] track done {_track.Name} keys={FiredKeys} "
                          + $"spawns={SpawnsOk} failed={SpawnsFailed}");
            }
        }

        void Fire(Keyframe key)
        {
            FiredKeys++;
            if (key.Controls.HasValue)
            {
                WyrmController.Scripted = key.Controls;
                _steering = false;
            }
            // Anchors to the last successful non-chained spawn when asked; otherwise, or before
            // any spawn, to the wyrm's head.
            var anchor = key.AnchorOnLastSpawn && _hasLastAnchor
                ? _lastAnchor
                : (_wyrm != null ? _wyrm.HeadPosition : Vector3.zero);
            var spawnPos = anchor;
            if (key.Spawn.HasValue)
            {
                spawnPos = DemoSpawns.Anchor(key.Spawn.Value, _wyrm, _terrain, anchor);
                if (DemoSpawns.Spawn(key.Spawn.Value, _wyrm, _terrain, _spawnParent, spawnPos))
                {
                    SpawnsOk++;
                    // Chained spawns do not move the anchor, so several keys can place things
                    // around one earlier spawn.
                    if (!key.AnchorOnLastSpawn)
                    {
                        _lastAnchor = spawnPos;
                        _hasLastAnchor = true;
                    }
                }
                else SpawnsFailed++;
            }
            // A camera key uses the spawn position when the key spawned, else the anchor, as the
            // origin of its offsets.
            if (key.Camera.HasValue && _cam != null) _cam.Apply(Resolve(key.Camera.Value, spawnPos));
            if (key.SteerToBarrier) BeginBarrierSeek();
            if (!string.IsNullOrEmpty(key.Log)) Debug.Log("[Demo] " + key.Log);
        }

        CameraKey Resolve(CameraKey key, Vector3 anchor)
        {
            // Follow keys are resolved every frame by the camera; fixed keys are converted here
            // once from heading-relative offsets to world points.
            if (key.Follow || _wyrm == null) return key;
            DemoCamera.HeadingFrame(_wyrm.HeadForward, out var forward, out var right);
            // Offsets are x right, y up, z forward of the wyrm's flattened heading; (2,3,-5) sits
            // 2 m right, 3 m up and 5 m behind.
            key.Position = anchor + right * key.Position.x + Vector3.up * key.Position.y + forward * key.Position.z;
            key.LookAt = anchor + right * key.LookAt.x + Vector3.up * key.LookAt.y + forward * key.LookAt.z;
            return key;
        }

        void BeginBarrierSeek()
        {
            // The active network nearest the wyrm's current position.
            var nets = BarrierNetwork.Live;
            BarrierNetwork best = null;
            float bestSq = float.MaxValue;
            Vector3 from = _wyrm != null ? _wyrm.HeadPosition : Vector3.zero;
            for (int i = 0; nets != null && i < nets.Count; i++)
            {
                var n = nets[i];
                if (n == null || !n.Active) continue;
                // Distance is measured on the ground plane, so height differences do not change
                // which network is nearest.
                var flat = n.transform.position - from;
                flat.y = 0f;
                float sq = flat.sqrMagnitude;
                if (sq < bestSq) { bestSq = sq; best = n; }
            }
            if (best == null)
            {
                Debug.Log("[Demo] no live barrier network; skipping the barrier steer");
                return;
            }
            // The target is captured once; if the network moves later, the steer keeps aiming at
            // its old position.
            _steering = true;
            _steerTarget = best.transform.position;
            Debug.Log($"[Demo] steering toward barrier at ({_steerTarget.x:0.#}, {_steerTarget.z:0.#})");
        }

        void ApplySteer()
        {
            if (_wyrm == null) return;
            // A fresh override each frame replaces any controls a key set earlier.
            WyrmController.Scripted = new WyrmController.ScriptedControls
            {
                Throttle = true, // the steer keeps cruising
                Steer = SteerSignTowards(_wyrm.HeadPosition, _wyrm.HeadForward, _steerTarget),
            };
        }

        /// <summary>The signed steer (+1 = turn right, -1 = turn left) toward
        /// <paramref name="targetPos"/>: the side of the heading the target lies on, turning right
        /// when the target sits nearly dead astern.</summary>
        static float SteerSignTowards(Vector3 fromPos, Vector3 fromForward, Vector3 targetPos)
        {
            Vector3 to = targetPos - fromPos;
            to.y = 0f;
            // Returns no steer when the target is within 1 mm horizontally of the head.
            if (to.sqrMagnitude < 1e-6f) return 0f;
            DemoCamera.HeadingFrame(fromForward, out var forward, out var right);
            float along = Vector3.Dot(to, right);
            // Without the deadzone a target almost directly behind would flip the sign each frame
            // as small sideways drift crossed zero.
            if (Mathf.Abs(along) < SteerDeadzoneMeters && Vector3.Dot(to, forward) < 0f)
            {
                // Target dead astern: pick a side.
                return 1f;
            }
            if (along > 0f) return 1f;
            if (along < 0f) return -1f;
            return 0f;
        }

        /// <summary>Insertion sort keyed on Time: stable (ties keep authored order) and nearly
        /// free on already-sorted tracks.</summary>
        static void StableSortByTime(List<Keyframe> keys)
        {
            // Sorts in place; ties keep their authored order, so keys sharing a time fire in the
            // order written.
            for (int i = 1; i < keys.Count; i++)
            {
                var cur = keys[i];
                int j = i - 1;
                while (j >= 0 && keys[j].Time > cur.Time) { keys[j + 1] = keys[j]; j--; }
                keys[j + 1] = cur;
            }
        }
    }
}
