// A stand-in for the Unity engine: the physics scene: every collider and rigidbody, a grid that finds the
// colliders near a query, and the fixed step (rigidbodies move, then trigger enter/stay/exit messages go out).
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class PhysicsWorld
    {
        internal static readonly List<Collider> Colliders = new List<Collider>();
        internal static readonly List<Rigidbody> Bodies = new List<Rigidbody>();
        internal static readonly HashSet<long> Ignored = new HashSet<long>();
        static int s_NextId, s_Stamp;
        static bool s_Started;

        // Colliders sit in the grid cells (on x and z) that their bounds cover; one covering too many cells sits in
        // the large list. The grid is brought up to date with moved transforms each frame, each fixed step and at
        // Physics.SyncTransforms, as Unity syncs transforms into its physics scene at those points; new colliders
        // and changed shapes go in at once.
        const float Cell = 16f;
        const int MaxCells = 64, MaxQueryCells = 256;
        static readonly Dictionary<long, List<Collider>> s_Grid = new Dictionary<long, List<Collider>>();
        static readonly List<Collider> s_Large = new List<Collider>(), s_Dirty = new List<Collider>(), s_Near = new List<Collider>();
        static bool s_SyncAll = true;

        struct Pair { public Collider A, B; }
        static Dictionary<long, Pair> s_Touching = new Dictionary<long, Pair>(), s_Next = new Dictionary<long, Pair>();
        static readonly List<(string message, Pair pair)> s_Events = new List<(string, Pair)>();
        static readonly Dictionary<Collider, Rigidbody> s_BodyOf = new Dictionary<Collider, Rigidbody>();

        internal static void Start()
        {
            if (s_Started) return;
            s_Started = true;
            EngineHooks.FixedSteps.Add(Step);
            EngineHooks.Frames.Add((scaled, unscaled) => s_SyncAll = true);
        }

        internal static int Register(Collider c) { Colliders.Add(c); Dirty(c); return ++s_NextId; }

        internal static void Dirty(Collider c)
        {
            if (c.m_Dirty) return;
            c.m_Dirty = true; s_Dirty.Add(c);
        }

        internal static void SyncTransforms() => s_SyncAll = true;

        internal static long Key(Collider a, Collider b) =>
            a.m_Id < b.m_Id ? ((long)a.m_Id << 32) | (uint)b.m_Id : ((long)b.m_Id << 32) | (uint)a.m_Id;

        static long CellKey(int x, int z) => ((long)x << 32) | (uint)z;
        static int CellOf(float v) => (int)System.Math.Floor(System.Math.Clamp(v / Cell, -1e9f, 1e9f));

        static void Sync()
        {
            if (s_SyncAll)
            {
                s_SyncAll = false;
                int n = 0;
                for (int i = 0; i < Colliders.Count; i++)
                {
                    var c = Colliders[i];
                    if (!c) { Unplace(c); continue; }
                    Colliders[n++] = c;
                    c.CurrentShape(out _, out var remade);
                    if (remade || !c.m_Placed) Dirty(c);
                }
                Colliders.RemoveRange(n, Colliders.Count - n);
            }
            // Making a shape may mark its collider again (a MeshCollider taking its MeshFilter's mesh).
            for (int i = 0; i < s_Dirty.Count; i++) { var c = s_Dirty[i]; c.m_Dirty = false; Unplace(c); if (c) Place(c); }
            s_Dirty.Clear();
        }

        static void Place(Collider c)
        {
            if (!c.CurrentShape(out var s)) return;
            c.m_Placed = true;
            c.m_X0 = CellOf(s.Min.x); c.m_X1 = CellOf(s.Max.x); c.m_Z0 = CellOf(s.Min.z); c.m_Z1 = CellOf(s.Max.z);
            c.m_Large = (long)(c.m_X1 - c.m_X0 + 1) * (c.m_Z1 - c.m_Z0 + 1) > MaxCells;
            if (c.m_Large) { s_Large.Add(c); return; }
            for (int x = c.m_X0; x <= c.m_X1; x++)
                for (int z = c.m_Z0; z <= c.m_Z1; z++)
                {
                    if (!s_Grid.TryGetValue(CellKey(x, z), out var list)) s_Grid[CellKey(x, z)] = list = new List<Collider>();
                    list.Add(c);
                }
        }

        static void Unplace(Collider c)
        {
            if (!c.m_Placed) return;
            c.m_Placed = false;
            if (c.m_Large) { s_Large.Remove(c); return; }
            for (int x = c.m_X0; x <= c.m_X1; x++)
                for (int z = c.m_Z0; z <= c.m_Z1; z++)
                    if (s_Grid.TryGetValue(CellKey(x, z), out var list)) { list.Remove(c); if (list.Count == 0) s_Grid.Remove(CellKey(x, z)); }
        }

        // The colliders whose bounds may meet the world box min..max (the list is reused by the next call).
        internal static List<Collider> Near(Vector3 min, Vector3 max)
        {
            Sync();
            s_Near.Clear();
            int x0 = CellOf(min.x), x1 = CellOf(max.x), z0 = CellOf(min.z), z1 = CellOf(max.z);
            if ((long)(x1 - x0 + 1) * (z1 - z0 + 1) > MaxQueryCells) { s_Near.AddRange(Colliders); return s_Near; }
            int stamp = ++s_Stamp;
            foreach (var c in s_Large) { c.m_Stamp = stamp; s_Near.Add(c); }
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                    if (s_Grid.TryGetValue(CellKey(x, z), out var list))
                        foreach (var c in list)
                            if (c.m_Stamp != stamp) { c.m_Stamp = stamp; s_Near.Add(c); }
            return s_Near;
        }

        static void Step(float dt)
        {
            Bodies.RemoveAll(b => !b);
            foreach (var body in Bodies.ToArray())
                if (body && body.gameObject.activeInHierarchy) body.Integrate(dt);
            s_SyncAll = true;
            Triggers();
        }

        // A pair counts when at least one side is a trigger and at least one side has a Rigidbody; colliders of the
        // same Rigidbody never pair. Disabled, inactive or destroyed colliders leave without an exit message.
        static void Triggers()
        {
            s_BodyOf.Clear(); s_Next.Clear(); s_Events.Clear();
            foreach (var body in Bodies)
            {
                if (!body.gameObject.activeInHierarchy) continue;
                foreach (var c in body.GetComponentsInChildren<Collider>())
                    if (c.attachedRigidbody == body) s_BodyOf[c] = body;
            }
            foreach (var entry in s_BodyOf)
            {
                var a = entry.Key;
                if (!a.Live || !a.CurrentShape(out var sa)) continue;
                foreach (var b in Near(sa.Min, sa.Max))
                {
                    if (b == a || !(a.isTrigger || b.isTrigger) || (s_BodyOf.TryGetValue(b, out var other) && other == entry.Value)) continue;
                    long key = Key(a, b);
                    if (s_Next.ContainsKey(key) || Ignored.Contains(key) || !b.Live || !b.CurrentShape(out var sb)) continue;
                    if (Geometry.Overlap(sa, sb)) s_Next[key] = new Pair { A = a, B = b };
                }
            }
            foreach (var p in s_Next)
                s_Events.Add((s_Touching.ContainsKey(p.Key) ? "OnTriggerStay" : "OnTriggerEnter", p.Value));
            foreach (var p in s_Touching)
                if (!s_Next.ContainsKey(p.Key) && p.Value.A.Live && p.Value.B.Live) s_Events.Add(("OnTriggerExit", p.Value));
            (s_Touching, s_Next) = (s_Next, s_Touching);
            foreach (var e in s_Events)
            {
                Send(e.pair.A, e.pair.B, e.message);
                Send(e.pair.B, e.pair.A, e.message);
            }
        }

        // To the collider's object, and to its Rigidbody's object when that is another one.
        static void Send(Collider to, Collider other, string message)
        {
            if (!to || !other) return;
            var go = to.gameObject;
            go.SendMessage(message, other, SendMessageOptions.DontRequireReceiver);
            var body = to.attachedRigidbody;
            if (body != null && body.gameObject != go && to && other) body.gameObject.SendMessage(message, other, SendMessageOptions.DontRequireReceiver);
        }
    }
}
