// A stand-in for the Unity engine: GeometryUtility, view frustum planes and the box-against-planes test.
namespace UnityEngine
{
    public static class GeometryUtility
    {
        // The camera's world-to-clip matrix, as Unity documents it.
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes) =>
            CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix, planes);

        // Left, right, bottom, top, near, far; normals point into the frustum. Each plane is a sum or
        // difference of the clip matrix's last row and one of its other rows (-w <= x, y, z <= w).
        public static void CalculateFrustumPlanes(Matrix4x4 m, Plane[] planes)
        {
            if (planes == null) throw new System.ArgumentNullException(nameof(planes));
            if (planes.Length != 6) throw new System.ArgumentException("Planes array must be of length 6.", nameof(planes));
            Vector4 w = m.GetRow(3);
            planes[0] = FromRow(w + m.GetRow(0));
            planes[1] = FromRow(w - m.GetRow(0));
            planes[2] = FromRow(w + m.GetRow(1));
            planes[3] = FromRow(w - m.GetRow(1));
            planes[4] = FromRow(w + m.GetRow(2));
            planes[5] = FromRow(w - m.GetRow(2));
        }

        static Plane FromRow(Vector4 row)
        {
            var n = new Vector3(row.x, row.y, row.z);
            float length = n.magnitude;
            if (length < 1e-20f) return new Plane { normal = Vector3.zero, distance = row.w };
            return new Plane { normal = n / length, distance = row.w / length };
        }

        // False only when the whole box lies behind one of the planes.
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 c = bounds.center, e = bounds.extents;
            for (int i = 0; i < planes.Length; i++)
            {
                Vector3 n = planes[i].normal;
                float reach = System.MathF.Abs(n.x) * e.x + System.MathF.Abs(n.y) * e.y + System.MathF.Abs(n.z) * e.z;
                if (Vector3.Dot(n, c) + planes[i].distance + reach < 0f) return false;
            }
            return true;
        }
    }
}
