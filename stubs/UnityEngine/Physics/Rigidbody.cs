// A stand-in for the Unity engine: Rigidbody. A non-kinematic body falls under gravity and moves with its
// velocities each fixed step (no collision response: there is no dynamics solver).
namespace UnityEngine
{
    public sealed class Rigidbody : Component
    {
        static Rigidbody() { PhysicsWorld.Start(); }

        public Rigidbody() { PhysicsWorld.Bodies.Add(this); }
        protected internal override void OnCloned() => PhysicsWorld.Bodies.Add(this);

        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        // Unity's default cap on the spin rate (radians per second).
        const float MaxAngularVelocity = 7f;

        public Vector3 position { get => transform.position; set => transform.position = value; }

        // Velocity of a world point moving with the body (spin taken about the body's origin).
        public Vector3 GetPointVelocity(Vector3 worldPoint) => linearVelocity + Vector3.Cross(angularVelocity, worldPoint - position);

        internal void Integrate(float dt)
        {
            if (isKinematic) return;
            var v = linearVelocity;
            if (useGravity) v += Physics.gravity * dt;
            linearVelocity = v;
            var t = transform;
            if (v.sqrMagnitude > 0f) t.position += v * dt;
            var w = Vector3.ClampMagnitude(angularVelocity, MaxAngularVelocity);
            angularVelocity = w;
            float speed = w.magnitude;
            if (speed > 1e-6f) t.rotation = Quaternion.AngleAxis(speed * dt * Mathf.Rad2Deg, w / speed) * t.rotation;
        }
    }
}
