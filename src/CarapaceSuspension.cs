/*
 * Adds a damped spring to a machine body. Receive turns downward contact energy into velocity.
 * Step integrates compression within 0..1, lowers the body by the matching distance and raises
 * each pod by the same world distance, so pods hold their place while the body sinks. Offsets are
 * tracked so ClearPose can undo them: Step clears before applying, and OnDisable clears so none
 * are left behind. Initialize must run first to find the pods; with none, Receive does nothing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Cinder
{
    /// <summary>Oscillating impact response: rectified contacts only excite it.</summary>
    public sealed class CarapaceSuspension : MonoBehaviour
    {
        public float Compression01 { get { return _compression; } }
        public float CompressionMetres { get; private set; }
        public int PodCount { get { return _pods.Count; } }
        private readonly List<Transform> _pods = new List<Transform>();
        private readonly List<Vector3> _podOffsets = new List<Vector3>();
        private Vector3 _bodyOffset;
        private float _compression;
        private float _velocity;

        public void Initialize()
        {
            foreach (var transform in GetComponentsInChildren<Transform>())
                if (transform.name.StartsWith("Pod_") && !transform.name.EndsWith("_Geometry"))
                {
                    _pods.Add(transform);
                    _podOffsets.Add(Vector3.zero);
                }
        }

        public void Receive(float speed, Vector3 direction)
        {
            // The code accepts only downward contact energy.
            if (_pods.Count == 0 || direction.sqrMagnitude < .001f || direction.normalized.y > -.7f) return;
            var config = ManeuverConfig.ActiveOrDefaults();
            // The impulse scales with speed up to suspensionFullSpeed, so half that speed adds
            // half an impulse; velocity is capped at 1.5 impulses so repeated hits can't build it
            // up without bound.
            _velocity = Mathf.Min(config.suspensionImpulse * 1.5f, _velocity + config.suspensionImpulse *
                Mathf.Clamp01(speed / config.suspensionFullSpeed));
        }

        public void ClearPose()
        {
            transform.localPosition -= _bodyOffset;
            _bodyOffset = Vector3.zero;
            for (var i = 0; i < _pods.Count; i++)
            {
                if (_pods[i] != null) _pods[i].localPosition -= _podOffsets[i];
                _podOffsets[i] = Vector3.zero;
            }
        }

        public void Step(float dt)
        {
            ClearPose();
            var config = ManeuverConfig.ActiveOrDefaults();
            // Frames over 0.25 s are cut, so a call runs at most 30 substeps of 1/120 s.
            var frameTime = Mathf.Clamp(dt, 0f, .25f);
            var omega = 2f * Mathf.PI * config.suspensionFrequency;
            while (frameTime > 0f)
            {
                var step = Mathf.Min(frameTime, 1f / 120f);
                // Velocity is updated first, and compression then uses the new velocity.
                _velocity += (-omega * omega * _compression - 2f * config.suspensionDamping * omega *
                    _velocity) * step;
                _compression += _velocity * step;
                // At either limit, velocity pushing further out is dropped, which keeps
                // compression within 0..1.
                if (_compression >= 1f) { _compression = 1f; _velocity = Mathf.Min(0f, _velocity); }
                if (_compression <= 0f) { _compression = 0f; _velocity = Mathf.Max(0f, _velocity); }
                frameTime -= step;
            }
            // Snaps tiny motion to exact rest so the spring settles.
            if (_compression < .00001f && Mathf.Abs(_velocity) < .001f)
            {
                _compression = 0f;
                _velocity = 0f;
            }
            CompressionMetres = _compression * config.suspensionTravel * Mathf.Abs(transform.lossyScale.y);
            var drop = Vector3.down * CompressionMetres;
            // Converted to parent space so the drop points straight down in world space, whatever
            // the parent's rotation and scale.
            _bodyOffset = transform.parent != null ? transform.parent.InverseTransformVector(drop) : drop;
            transform.localPosition += _bodyOffset;
            for (var i = 0; i < _pods.Count; i++)
            {
                var pod = _pods[i];
                if (pod == null) continue;
                // Pods get the opposite world offset, so they stay put while the body drops.
                _podOffsets[i] = pod.parent.InverseTransformVector(-drop);
                pod.localPosition += _podOffsets[i];
            }
        }

        private void OnDisable()
        {
            ClearPose();
        }
    }
}
