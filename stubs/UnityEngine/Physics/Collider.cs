// A stand-in for the Unity engine: Collider, the base of the physics shapes: enabled, trigger, bounds, closest point.
namespace UnityEngine
{
    public class Collider : Component
    {
        static bool s_WarnedClosest;
        static Collider() { PhysicsWorld.Start(); }

        internal int m_Id;
        bool m_Enabled = true, m_IsTrigger;
        // The world shape, kept while no transform from this object up to the root changes.
        internal WorldShape m_Shape;
        internal bool m_HasShape, m_ShapeValid;
        Transform[] m_Chain = new Transform[0];
        Vector3[] m_ChainPosition = new Vector3[0], m_ChainScale = new Vector3[0];
        Quaternion[] m_ChainRotation = new Quaternion[0];
        int m_Depth;
        // Where PhysicsWorld's grid holds it.
        internal bool m_Placed, m_Large, m_Dirty;
        internal int m_X0, m_X1, m_Z0, m_Z1, m_Stamp;

        public Collider() { m_Id = PhysicsWorld.Register(this); }

        // A copy made by Instantiate joins the physics scene as a collider of its own.
        protected internal override void OnCloned()
        {
            m_ShapeValid = m_Placed = m_Dirty = false; m_Chain = new Transform[0]; m_Depth = 0;
            m_Id = PhysicsWorld.Register(this);
        }

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get => m_IsTrigger; set => m_IsTrigger = value; }

        // The Rigidbody on this object or the nearest parent that has one.
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                {
                    var body = t.GetComponent<Rigidbody>();
                    if (body != null) return body;
                }
                return null;
            }
        }

        // World-space bounds; empty when the collider is disabled or its object inactive.
        public Bounds bounds => Live && CurrentShape(out var s) ? s.Bounds : new Bounds(Vector3.zero, Vector3.zero);

        // The point on the collider nearest to position (position itself when inside). Unity answers this only for
        // boxes, spheres, capsules and convex meshes; a concave mesh gives the position back with a warning.
        public Vector3 ClosestPoint(Vector3 position)
        {
            if (!CurrentShape(out var s)) return position;
            if (s.Kind == ShapeKind.Mesh)
            {
                if (!s_WarnedClosest) { s_WarnedClosest = true; Debug.LogWarning("Physics.ClosestPoint can only be used with a BoxCollider, SphereCollider, CapsuleCollider and a convex MeshCollider."); }
                return position;
            }
            return Geometry.Closest(s, position);
        }

        internal bool Live => m_Enabled && this && !(gameObject is null) && gameObject.activeInHierarchy;

        // The shape at the transform's current pose, made again only when a transform on the way up has changed
        // (or a shape property has); remade tells which.
        internal bool CurrentShape(out WorldShape shape) => CurrentShape(out shape, out _);
        internal bool CurrentShape(out WorldShape shape, out bool remade)
        {
            remade = !m_ShapeValid || Moved();
            if (remade)
            {
                m_HasShape = MakeShape(Pose.From(transform.localToWorldMatrix), out m_Shape);
                m_ShapeValid = true;
                m_Depth = 0;
                for (var t = transform; t != null; t = t.parent, m_Depth++)
                {
                    if (m_Depth == m_Chain.Length)
                    {
                        int n = m_Depth * 2 + 4;
                        System.Array.Resize(ref m_Chain, n); System.Array.Resize(ref m_ChainPosition, n);
                        System.Array.Resize(ref m_ChainRotation, n); System.Array.Resize(ref m_ChainScale, n);
                    }
                    m_Chain[m_Depth] = t; m_ChainPosition[m_Depth] = t.localPosition; m_ChainRotation[m_Depth] = t.localRotation; m_ChainScale[m_Depth] = t.localScale;
                }
            }
            shape = m_Shape;
            return m_HasShape;
        }

        bool Moved()
        {
            int i = 0;
            for (var t = transform; t != null; t = t.parent, i++)
            {
                if (i == m_Depth || !ReferenceEquals(m_Chain[i], t)) return true;
                Vector3 p = t.localPosition, s = t.localScale, p0 = m_ChainPosition[i], s0 = m_ChainScale[i];
                Quaternion r = t.localRotation, r0 = m_ChainRotation[i];
                if (p.x != p0.x || p.y != p0.y || p.z != p0.z || s.x != s0.x || s.y != s0.y || s.z != s0.z
                    || r.x != r0.x || r.y != r0.y || r.z != r0.z || r.w != r0.w) return true;
            }
            return i != m_Depth;
        }

        internal void ShapeChanged() { m_ShapeValid = false; PhysicsWorld.Dirty(this); }

        internal virtual bool MakeShape(in Pose pose, out WorldShape shape) { shape = default; return false; }
    }
}
