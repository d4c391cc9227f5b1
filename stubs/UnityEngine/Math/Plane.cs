// A stand-in for the Unity engine: Plane, a unit normal and the signed distance of the origin from the plane.
using System;

namespace UnityEngine
{
    public struct Plane : IFormattable
    {
        Vector3 m_Normal;
        float m_Distance;

        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }

        public override string ToString() => ToString(null, null);
        public string ToString(string format, IFormatProvider formatProvider) =>
            "(normal:" + m_Normal.ToString(format, formatProvider) + ", distance:" + MathFormat.F(m_Distance, format, formatProvider, "F2") + ")";
    }
}
