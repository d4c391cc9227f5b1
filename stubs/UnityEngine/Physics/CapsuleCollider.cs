// A stand-in for the Unity engine: CapsuleCollider, a capsule along one local axis (0 X, 1 Y, 2 Z).
namespace UnityEngine
{
    public sealed class CapsuleCollider : Collider
    {
        // The game sets none of these: a capsule keeps Unity's default shape (CreatePrimitive's capsule and cylinder).
        Vector3 m_Center;
        float m_Radius = 0.5f, m_Height = 2f;
        int m_Direction = 1;

        internal override bool MakeShape(in Pose pose, out WorldShape shape)
        {
            var c = pose.Point(m_Center);
            var s = WorldShape.Abs(pose.S);
            int axis = Mathf.Clamp(m_Direction, 0, 2);
            // The radius scales with the larger of the two other axes, the height with the capsule's own axis.
            float r = Mathf.Abs(m_Radius) * Mathf.Max(s[(axis + 1) % 3], s[(axis + 2) % 3]);
            float half = Mathf.Max(0f, Mathf.Abs(m_Height) * s[axis] * 0.5f - r);
            var dir = axis == 0 ? pose.X : axis == 1 ? pose.Y : pose.Z;
            shape = WorldShape.Capsule(c - dir * half, c + dir * half, r);
            return true;
        }
    }
}
