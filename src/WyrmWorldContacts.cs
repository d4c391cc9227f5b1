/*
 * Turns the wyrm body's ring samples into capsule segments and finds world colliders they overlap
 * or swept through since the previous call. It then groups the resulting patches into one manifold
 * per owning component. Manifolds persist in _active: a new owner gets Enter and a fresh episode,
 * later calls report Stay, and an owner with no patches, a destroyed target or disabling this
 * sensor gets Exit before removal. Velocities pair each sample with the same list index from the
 * previous call, so sample order must stay stable.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cinder
{
    [DefaultExecutionOrder(200)]
    public sealed class WyrmWorldContacts : MonoBehaviour
    {
        readonly List<WyrmContactSample> _samples = new List<WyrmContactSample>();
        /// <summary>
        /// Copy of the last call's samples, paired by index for velocity and sweeps.
        /// </summary>
        readonly List<WyrmContactSample> _previous = new List<WyrmContactSample>();
        readonly Dictionary<Component, WyrmContactManifold> _active = new Dictionary<Component, WyrmContactManifold>();
        /// <summary>
        /// Rebuilt on every Sample call; it also decides which cached normals and poses survive.
        /// </summary>
        readonly Dictionary<Collider, Component> _owners = new Dictionary<Collider, Component>();
        readonly Dictionary<Collider, Vector3> _normals = new Dictionary<Collider, Vector3>();
        /// <summary>
        /// World matrix of each touched collider at the end of the last call, used to estimate how
        /// colliders without a Rigidbody moved.
        /// </summary>
        readonly Dictionary<Collider, Matrix4x4> _poses = new Dictionary<Collider, Matrix4x4>();
        readonly List<Component> _ended = new List<Component>();
        readonly List<WyrmContactManifold> _dispatch = new List<WyrmContactManifold>();
        readonly List<Collider> _staleColliders = new List<Collider>();
        Collider[] _overlaps = new Collider[32];
        RaycastHit[] _sweeps = new RaycastHit[32];
        /// <summary>
        /// _episode is static, so episode numbers are unique across all sensors.
        /// </summary>
        WyrmController _controller; WyrmBody _body; float _dt, _lastFixedTime; static long _episode;
        public WyrmController Controller { get { return _controller; } }
        public ITerrain Terrain { get; set; }
        public event Action<WyrmContactManifold> Contact;
        public int PatchCount { get; private set; }
        public bool Ready { get { return _previous.Count > 0; } }

        /// <summary>
        /// Reuses an existing sensor on the controller and rebinds its body and terrain on every
        /// call.
        /// </summary>
        public static WyrmWorldContacts Ensure(WyrmController controller)
        {
            WyrmWorldContacts sensor = controller.GetComponent<WyrmWorldContacts>();
            if (sensor == null) sensor = controller.gameObject.AddComponent<WyrmWorldContacts>();
            sensor._controller = controller; sensor._body = controller.Body; sensor.Terrain = controller.ContactTerrain;
            return sensor;
        }
        public void Bind(WyrmBody body, ITerrain terrain)
        {
            _body = body; Terrain = terrain;
        }
        void LateUpdate()
        {
            float dt = Time.deltaTime;
            if (_controller != null)
            {
                // With a controller, velocity is divided by the time since the last fixed step it
                // moved over. If no fixed step ran this frame, the frame delta is kept. The frame
                // delta still becomes _dt for collider motion.
                float fixedDt = Time.fixedTime - _lastFixedTime;
                if (fixedDt > 0f) dt = fixedDt;
                _lastFixedTime = Time.fixedTime;
            }
            Step(dt, Time.deltaTime);
        }
        public void Step(float dt, float targetDt = 0f)
        {
            if (_body == null) return;
            _samples.Clear();
            for (int r = 0; r < _body.LiveBodyRings; r++)
            {
                WyrmContactSample sample;
                // Failed rings are skipped, which shifts later indices; continuity holds only
                // while the count matches.
                if (_body.TryContactSample(r, out sample)) _samples.Add(sample);
            }
            Sample(_samples, dt, targetDt);
        }
        /// Deterministic edge path shared by the live body and regression targets. Samples must be ordered
        /// along the body and in the same local order supplied to the previous call.
        public void Sample(IReadOnlyList<WyrmContactSample> samples, float dt, float targetDt = 0f)
        {
            PatchCount = 0;
            // Returns before dispatch, so no manifold changes phase or exits this frame.
            if (dt <= 0f || samples.Count == 0) return;
            _dt = targetDt > 0f ? targetDt : dt;
            _owners.Clear();
            // Manifolds are kept but emptied, so an owner missed this call ends with zero points
            // and exits.
            foreach (var manifold in _active.Values) manifold.Points.Clear();
            bool continuous = _previous.Count == samples.Count; Physics.SyncTransforms();
            for (int i = 0; i < samples.Count; i++)
            {
                WyrmContactSample sample = samples[i], next = samples[Mathf.Min(i + 1, samples.Count - 1)];
                // Pairs with the previous sample only if the radius barely changed. Radius 1
                // allows 0.15; radius 0.1 allows 0.02.
                bool sameSample = continuous && Mathf.Abs(sample.radius - _previous[i].radius) <= Mathf.Max(0.02f, sample.radius * 0.15f);
                Vector3 velocity = sameSample ? (sample.center - _previous[i].center) / dt : Vector3.zero;
                if (_controller != null) velocity = Vector3.ClampMagnitude(velocity, _controller.ImpactSpeed);
                if (continuous && Vector3.Distance(sample.center, _previous[i].center) > 30f) continue;
                var patch = new WyrmContactPatch { a = sample.center, b = next.center,
                    up = sample.up.normalized, radius = Mathf.Max(sample.radius, next.radius),
                    velocity = velocity, ring = sample.ring };
                patch.bounds = new Bounds((patch.a + patch.b) * 0.5f, Vector3.zero); patch.bounds.Encapsulate(patch.a);
                // Bounds grow by radius + 0.08 on each side, the same reach Weight accepts.
                patch.bounds.Encapsulate(patch.b); patch.bounds.Expand((patch.radius + 0.08f) * 2f);
                int count;
                // NonAlloc results stop at the buffer length, so a full buffer is doubled and the
                // query repeated. Triggers are ignored and all layers are tested.
                while ((count = Physics.OverlapCapsuleNonAlloc(patch.a, patch.b, patch.radius, _overlaps, -1,
                    QueryTriggerInteraction.Ignore)) == _overlaps.Length)
                    Array.Resize(ref _overlaps, _overlaps.Length * 2);
                for (int k = 0; k < count; k++)
                {
                    Collider collider = _overlaps[k];
                    Component owner;
                    if (!Owner(collider, out owner)) continue;
                    Vector3 q = collider.ClosestPoint((patch.a + patch.b) * 0.5f), p = (patch.a + patch.b) * 0.5f;
                    // Alternating closest points between segment and collider three times
                    // approximates the nearest pair.
                    for (int iter = 0; iter < 3; iter++)
                    {
                        Vector3 segment = patch.b - patch.a; float t = segment.sqrMagnitude > 1e-6f ? Mathf.Clamp01(Vector3.Dot(q - patch.a, segment) / segment.sqrMagnitude) : 0f;
                        p = Vector3.Lerp(patch.a, patch.b, t); q = collider.ClosestPoint(p);
                    }
                    if (patch.Weight(q) <= 0f) continue;
                    // The normal points from the collider toward the body axis. When the two
                    // coincide, it falls back to the previous center's direction, then the cached
                    // normal, then reverse velocity, then up.
                    Vector3 normal = p - q;
                    if (normal.sqrMagnitude < 1e-6f && continuous)
                    {
                        Vector3 movedPoint = _previous[i].center; normal = movedPoint - collider.ClosestPoint(movedPoint);
                    }
                    if (normal.sqrMagnitude < 1e-6f && _normals.TryGetValue(collider, out Vector3 cached)) normal = cached;
                    if (normal.sqrMagnitude < 1e-6f) normal = velocity.sqrMagnitude > 0.001f ? -velocity : Vector3.up;
                    Add(owner, collider, patch, q, normal.normalized);
                }
                // The sweep finds colliders crossed between the previous and current centers, so
                // it needs a paired, moving sample.
                if (!sameSample || velocity.sqrMagnitude < 0.001f) continue;
                Vector3 move = sample.center - _previous[i].center;
                while ((count = Physics.SphereCastNonAlloc(_previous[i].center, sample.radius * 0.88f,
                    move.normalized, _sweeps, move.magnitude, -1, QueryTriggerInteraction.Ignore))
                    == _sweeps.Length) Array.Resize(ref _sweeps, _sweeps.Length * 2);
                for (int k = 0; k < count; k++)
                {
                    RaycastHit hit = _sweeps[k];
                    // Zero-distance hits overlap the cast start and are left to the overlap pass.
                    if (hit.distance <= 0.0001f) continue; Component owner;
                    if (!Owner(hit.collider, out owner)) continue;
                    var translated = patch;
                    // Shifts the patch to the hit position. For example, a 2 m move with a hit at
                    // 0.5 m gives back = -1.5 m, which is 0.5 m past the previous center.
                    Vector3 back = -move + move.normalized * hit.distance;
                    translated.a += back; translated.b += back; translated.bounds.center += back;
                    Add(owner, hit.collider, translated, hit.point, hit.normal);
                }
            }
            _ended.Clear();
            _dispatch.Clear();
            // Copied because receivers run inside the loop.
            foreach (var manifold in _active.Values) _dispatch.Add(manifold);
            foreach (var manifold in _dispatch)
            {
                // A destroyed target exits through Contact only, with no receiver call.
                if (manifold.Target == null)
                {
                    manifold.Phase = WyrmContactPhase.Exit; Contact?.Invoke(manifold); _ended.Add(manifold.Target);
                    continue;
                }
                if (manifold.Points.Count == 0) { manifold.Phase = WyrmContactPhase.Exit; _ended.Add(manifold.Target); }
                else PatchCount += manifold.Points.Count;
                var receiver = manifold.Target as IWyrmContactReceiver;
                if (receiver != null) receiver.OnWyrmContact(manifold);
                // If a receiver disabled this sensor, OnDisable already raised Exit and cleared
                // _active, so dispatch stops.
                if (!isActiveAndEnabled) return;
                // Set after dispatch, so a new manifold is seen once as Enter, then as Stay.
                Contact?.Invoke(manifold); manifold.Phase = WyrmContactPhase.Stay;
            }
            foreach (var component in _ended) _active.Remove(component);
            _previous.Clear();
            // Copied so callers, like Step with _samples, can reuse their list.
            for (int i = 0; i < samples.Count; i++) _previous.Add(samples[i]);
            _staleColliders.Clear();
            foreach (Collider collider in _normals.Keys) if (!_owners.ContainsKey(collider)) _staleColliders.Add(collider);
            foreach (Collider collider in _staleColliders) _normals.Remove(collider);
            _poses.Clear();
            // Poses are snapshotted so the next call can measure how each touched collider moved.
            foreach (Collider collider in _owners.Keys)
                if (collider != null) _poses[collider] = collider.transform.localToWorldMatrix;
        }
        bool Owner(Collider collider, out Component owner)
        {
            owner = null; if (collider == null || collider.transform.IsChildOf(transform) || collider.GetComponentInParent<WyrmBody>() != null) return false;
            if (_owners.TryGetValue(collider, out owner)) return true;
            // The nearest IWyrmContactReceiver upward owns the collider, else its Rigidbody, else
            // the collider itself. Colliders on one body therefore share a manifold.
            foreach (var behaviour in collider.GetComponentsInParent<MonoBehaviour>())
                if (behaviour is IWyrmContactReceiver) { owner = behaviour; break; }
            if (owner == null) owner = collider.attachedRigidbody != null ? (Component)collider.attachedRigidbody : collider;
            _owners[collider] = owner; return true;
        }
        void Add(Component owner, Collider collider, WyrmContactPatch patch, Vector3 point, Vector3 normal)
        {
            WyrmContactManifold manifold;
            if (!_active.TryGetValue(owner, out manifold))
                _active[owner] = manifold = new WyrmContactManifold { Source = this, Target = owner, Episode = ++_episode, Phase = WyrmContactPhase.Enter };
            patch.point = point; patch.normal = normal; _normals[collider] = normal;
            // Makes velocity relative: subtract the Rigidbody's point velocity or, without one,
            // the point's displacement from the last pose divided by _dt.
            if (collider.attachedRigidbody != null) patch.velocity -= collider.attachedRigidbody.GetPointVelocity(point);
            else { Matrix4x4 previous; if (_poses.TryGetValue(collider, out previous))
                patch.velocity -= (point - previous.MultiplyPoint3x4(collider.transform.InverseTransformPoint(point))) / _dt; }
            // Counts approach only. The normal faces the body, so velocity (0,-5,0) against normal
            // up gives 5.
            patch.closingSpeed = Mathf.Max(0f, -Vector3.Dot(patch.velocity, normal));
            // One patch per ring per owner: the faster-closing one wins. The whole patch is
            // replaced when the normals differ by over 60 degrees; otherwise only the contact
            // fields are.
            for (int i = 0; i < manifold.Points.Count; i++) if (manifold.Points[i].ring == patch.ring)
            {
                var stored = manifold.Points[i];
                if (patch.closingSpeed > stored.closingSpeed)
                {
                    if (Vector3.Dot(stored.normal, patch.normal) < 0.5f) stored = patch;
                    stored.closingSpeed = patch.closingSpeed; stored.velocity = patch.velocity; stored.normal = patch.normal; stored.point = patch.point;
                    manifold.Points[i] = stored;
                }
                return;
            }
            manifold.Points.Add(patch);
        }
        void OnDisable()
        {
            // Sends Exit with no points to every manifold, then drops all history so re-enabling
            // starts without continuity.
            foreach (var manifold in _active.Values)
            {
                manifold.Points.Clear(); manifold.Phase = WyrmContactPhase.Exit;
                if (manifold.Target != null && manifold.Target is IWyrmContactReceiver)
                    ((IWyrmContactReceiver)manifold.Target).OnWyrmContact(manifold);
                Contact?.Invoke(manifold);
            }
            _active.Clear(); _previous.Clear(); _normals.Clear(); _poses.Clear();
        }
    }
}
