using UnityEngine;

namespace Cinder
{
    // Level exit state: the exit opens once the scenario's objective is complete and is reached
    // when the head comes close to the far end of the authored exit path.
    public static class LevelExit
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Reset();

        public static void Reset()
        {
            Open = false;
            Reached = false;
        }

        public static bool Open { get; private set; }
        public static bool Reached { get; private set; }

        private static ScenarioDef Def => ScenarioDirector.Active;

        public static bool Configured => Def.ExitPath != null && Def.ExitPath.Length >= 2;

        // Shortest planar distance from `p` to the authored exit path. `along01` is arc-length
        // progress of the nearest point along the same path, normalized to 0..1.
        public static float Distance(Vector2 p, out float along01)
        {
            var path = Def.ExitPath;
            along01 = 0f;
            if (path == null || path.Length < 2) return float.PositiveInfinity;
            float best = float.PositiveInfinity, total = 0f, run = 0f, bestRun = 0f;
            for (int i = 1; i < path.Length; i++) total += Vector2.Distance(path[i - 1], path[i]);
            for (int i = 1; i < path.Length; i++)
            {
                var a = path[i - 1];
                var seg = path[i] - a;
                // The 0.0001 floor guards against zero-length segments from duplicate points; t
                // clamps onto the segment.
                float t = Mathf.Clamp01(Vector2.Dot(p - a, seg) / Mathf.Max(seg.sqrMagnitude, .0001f));
                float d = Vector2.Distance(p, a + seg * t);
                if (d < best) { best = d; bestRun = run + seg.magnitude * t; }
                run += seg.magnitude;
            }
            // A path of zero total length reports progress 0.
            along01 = total > 0f ? bestRun / total : 0f;
            return best;
        }

        // Smooth 0..1 weight of how close (x, z) lies to the exit corridor.
        public static float Corridor01(float x, float z)
        {
            if (!Configured) return 0f;
            float distance = Distance(new Vector2(x, z), out _);
            float halfWidth = Def.ExitWidth * .5f;
            // Weight is 1 within 0.6 of the half-width and 0 beyond 1.6 of it. Example: width 20
            // gives full weight within 6 m and none past 16 m.
            return 1f - Mathf.SmoothStep(0f, 1f,
                Mathf.InverseLerp(halfWidth * .6f, halfWidth * 1.6f, distance));
        }

        // The first path point more than 30 m of path ahead of the head's nearest point (or the
        // path's end), placed on the ash surface.
        public static Vector3 Goal(ITerrain terrain, Vector3 head)
        {
            // Assumes a configured path; unlike Distance, a null or one-point path is not guarded
            // here.
            var path = Def.ExitPath;
            Distance(new Vector2(head.x,head.z),out float baseAlong);
            float total=0f; for(int i=1;i<path.Length;i++) total+=Vector2.Distance(path[i-1],path[i]);
            float d=0f;
            Vector2 target=path[path.Length-1];
            for(int i=1;i<path.Length;i++){
                d+=Vector2.Distance(path[i-1],path[i]);
                // 30 m is turned into a fraction of path length. Example: on a 300 m path the
                // target is 0.1 ahead of the head's progress.
                if(d/total>baseAlong+30f/Mathf.Max(total,1f)){target=path[i];break;}
            }
            float y=terrain!=null?terrain.SampleAshSurface(target.x,target.y):head.y;
            return new Vector3(target.x, y, target.y);
        }

        // Called once per frame with the scenario's objective state and the head position.
        public static void Tick(bool objectiveComplete, Vector3 head)
        {
            // Once reached it stays reached until Reset; later ticks do nothing.
            if (!Configured || Reached) return;
            if (objectiveComplete && !Open) { Open = true; Debug.Log("[LevelExit] Objective complete — exit open"); }
            if (!Open) return;
            // The exit counts as reached only within one full exit width of the path and in its
            // last 8%.
            if (Distance(new Vector2(head.x, head.z), out float along) < Def.ExitWidth
                && along >= .92f)
            {
                Reached = true;
                Debug.Log("[LevelExit] Exit reached");
            }
        }

        public static string Hint => Open && !Reached ? Def.ExitHint : null;
    }
}
