// A stand-in for the Unity engine: BoxCollider, an oriented box (centre and size in the object's space).
namespace UnityEngine
{
    public sealed class BoxCollider : Collider
    {
        Vector3 m_Center, m_Size = Vector3.one;

        public Vector3 center { get => m_Center; set { m_Center = value; ShapeChanged(); } }
        public Vector3 size { get => m_Size; set { m_Size = value; ShapeChanged(); } }

        internal override bool MakeShape(in Pose pose, out WorldShape shape)
        {
            shape = WorldShape.Box(pose.Point(m_Center), pose.X, pose.Y, pose.Z, WorldShape.Abs(Vector3.Scale(m_Size, pose.S)) * 0.5f);
            return true;
        }
    }
}
