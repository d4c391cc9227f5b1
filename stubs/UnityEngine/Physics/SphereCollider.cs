// A stand-in for the Unity engine: SphereCollider, a sphere whose radius scales with the largest axis of the object's scale.
namespace UnityEngine
{
    public sealed class SphereCollider : Collider
    {
        Vector3 m_Center;
        float m_Radius = 0.5f;

        public Vector3 center { get => m_Center; set { m_Center = value; ShapeChanged(); } }
        public float radius { get => m_Radius; set { m_Radius = value; ShapeChanged(); } }

        internal override bool MakeShape(in Pose pose, out WorldShape shape)
        {
            var c = pose.Point(m_Center);
            var s = WorldShape.Abs(pose.S);
            shape = WorldShape.Capsule(c, c, Mathf.Abs(m_Radius) * Mathf.Max(s.x, Mathf.Max(s.y, s.z)));
            return true;
        }
    }
}
