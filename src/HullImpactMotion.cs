/*
 * Adds a damped spring offset on top of whatever pose the hull's transform already holds. Receive
 * turns an impact into linear and angular velocity. LateUpdate strips last frame's offset,
 * integrates the spring in fixed substeps and writes the new offset back. It remembers that offset
 * so the next Update, LateUpdate or OnDisable can subtract exactly that amount. Because of the
 * early execution order, Update clears the offset before default-order scripts run, so they see
 * and place the base pose.
 */
using UnityEngine;

namespace Cinder
{
    /// <summary>Momentum-carrying vehicle body above a compliant suspension. The wheels still place the hull by raycast; this layer rides that
    /// transform and lets only a second-order, clamped spring answer impacts.</summary>
    [DefaultExecutionOrder(-100)]
    public sealed class HullImpactMotion : MonoBehaviour
    {
        Vector3 displacement, velocity, angles, angularVelocity, appliedPosition;
        Quaternion appliedRotation = Quaternion.identity;
        public float PeakDisplacement { get; private set; }
        public float PeakAngle { get; private set; }

        public void Receive(float speed, Vector3 direction, Vector3 point)
        {
            ManeuverConfig config = ManeuverConfig.ActiveOrDefaults();
            float severity = Mathf.Clamp01(speed / config.suspensionFullSpeed);
            velocity += direction.normalized * (config.hullRecoilImpulse * severity);
            Vector3 torqueAxis = Vector3.Cross(point - transform.position, direction);
            // A short lever arm, or a push along the lever arm, gives a near-zero cross product,
            // so the hull rocks about its own right axis instead.
            if (torqueAxis.sqrMagnitude < 0.1f) torqueAxis = transform.right;
            angularVelocity += torqueAxis.normalized * (config.hullRockImpulse * severity);
        }

        void Update() { ClearPose(); }

        void ClearPose()
        {
            transform.position -= appliedPosition;
            appliedPosition = Vector3.zero;
            transform.rotation = Quaternion.Inverse(appliedRotation) * transform.rotation;
            appliedRotation = Quaternion.identity;
        }

        void LateUpdate()
        {
            ClearPose();
            ManeuverConfig config = ManeuverConfig.ActiveOrDefaults();
            // Frame time is capped at 0.25 s and cut into steps of at most 1/120 s, so a 0.05 s
            // frame runs six steps.
            float remaining = Mathf.Min(Time.deltaTime, 0.25f);
            const float maximumStep = 1f / 120f;
            const float dampingRatio = 0.5f;
            float angular = Mathf.PI * 2f * config.hullRecoilFrequency;
            while (remaining > 0f)
            {
                float step = Mathf.Min(remaining, maximumStep);
                remaining -= step;
                velocity += (-(angular * angular) * displacement - 2f * dampingRatio * angular * velocity) * step;
                displacement += velocity * step;
                displacement = Vector3.ClampMagnitude(displacement, config.hullRecoilTravel);
                // The hull may rise but never sink below its base, and downward speed is dropped
                // at that floor.
                if (displacement.y < 0f) { displacement.y = 0f; velocity.y = Mathf.Max(0f, velocity.y); }

                angularVelocity += (-(angular * angular) * angles - 2f * dampingRatio * angular * angularVelocity) * step;
                angles = Vector3.ClampMagnitude(angles + angularVelocity * step, config.hullRockDegrees);
            }

            appliedPosition = displacement;
            appliedRotation = Quaternion.Euler(angles);
            transform.position += appliedPosition;
            transform.rotation = appliedRotation * transform.rotation;
            PeakDisplacement = Mathf.Max(PeakDisplacement, displacement.magnitude);
            PeakAngle = Mathf.Max(PeakAngle, angles.magnitude);
        }

        void OnDisable() { ClearPose(); }
    }
}
