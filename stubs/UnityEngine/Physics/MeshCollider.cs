// A stand-in for the Unity engine: MeshCollider, the triangles of a mesh (taken when the mesh is assigned, as
// Unity cooks them then). A collider that was never given a mesh uses its MeshFilter's, as when Unity adds one.
namespace UnityEngine
{
    public sealed class MeshCollider : Collider
    {
        Mesh m_Mesh;
        MeshShape m_Cooked;
        bool m_Assigned;

        public Mesh sharedMesh
        {
            get { Resolve(); return m_Mesh; }
            set { m_Mesh = value; m_Cooked = MeshShape.Cook(value); m_Assigned = true; ShapeChanged(); }
        }

        void Resolve()
        {
            if (m_Assigned) return;
            var filter = GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh != null) sharedMesh = filter.sharedMesh;
        }

        internal override bool MakeShape(in Pose pose, out WorldShape shape)
        {
            Resolve();
            shape = default;
            if (m_Cooked == null || m_Cooked.TriangleCount == 0) return false;
            shape = WorldShape.ForMesh(m_Cooked, pose);
            return true;
        }
    }
}
