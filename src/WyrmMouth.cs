/*
 * Keeps a kinematic trigger sphere ahead of the wyrm's head, sizes it from the growth stage, and
 * enables it only while the jaw is past half open. Anything entering it is reported through
 * OnMouthContact. Attach creates the component under the controller. Init also builds a separate
 * kinematic root with six solid spheres, and WyrmBody writes their positions every LateUpdate.
 */
using UnityEngine;

namespace Cinder
{
    [DefaultExecutionOrder(100)]
    public sealed class WyrmMouth : MonoBehaviour
    {
        const float MouthRadiusFactor  = 2.2f;
        const float MouthForwardOffset = 1.5f;
        const float JawOpenThreshold   = 0.5f;
        /// <summary>
        /// Passed together with the stride below to WyrmBody.WriteBodyColliderPositions, which
        /// places these spheres.
        /// </summary>
        const int BodyColliderCount = 6;
        const int BodyColliderRingStride = 10;

        Rigidbody    _mouthRigidbody;
        SphereCollider _mouthCollider;
        WyrmController _controller;
        WyrmBody _body;
        Transform _collidersRoot;
        readonly SphereCollider[] _bodyColliders = new SphereCollider[BodyColliderCount];

        public System.Action<Collider> OnMouthContact;

        public bool Open
        {
            // False while no controller is bound, so the trigger stays off before Init.
            get => _controller != null && _controller.JawOpen01 > JawOpenThreshold;
        }

        public float SwallowApertureRadius => _controller == null ? 0f : WyrmBody.SwallowApertureRadius(_controller.StageScale01, _controller.JawOpen01);

        /// <summary>
        /// Use this rather than AddComponent, because Init is private and sets every reference and
        /// collider.
        /// </summary>
        public static WyrmMouth Attach(WyrmController controller, WyrmBody body)
        {
            var go = new GameObject("WyrmMouth");
            go.transform.SetParent(controller.transform, false);
            var wm = go.AddComponent<WyrmMouth>();
            wm.Init(controller, body);
            return wm;
        }

        void Init(WyrmController controller, WyrmBody body)
        {
            _controller = controller;
            _body = body;

            // A kinematic body lets this trigger raise OnTriggerEnter even against colliders that
            // have no Rigidbody, while LateUpdate moves it directly.
            _mouthRigidbody = gameObject.AddComponent<Rigidbody>();
            _mouthRigidbody.isKinematic = true;
            _mouthRigidbody.useGravity = false;

            _mouthCollider = gameObject.AddComponent<SphereCollider>();
            _mouthCollider.isTrigger = true;
            _mouthCollider.enabled = false;

            _collidersRoot = new GameObject("WyrmColliders").transform;
            _collidersRoot.SetParent(controller.transform, false);

            // The root hangs under the controller, not the mouth, so the body spheres ignore the
            // mouth offset. Its kinematic body makes the spheres one moving compound collider.
            var rootRb = _collidersRoot.gameObject.AddComponent<Rigidbody>();
            rootRb.isKinematic = true;
            rootRb.useGravity = false;

            for (int i = 0; i < BodyColliderCount; i++)
            {
                var child = new GameObject("BodyCollider" + i);
                child.transform.SetParent(_collidersRoot, false);
                var sc = child.AddComponent<SphereCollider>();
                sc.isTrigger = false;
                _bodyColliders[i] = sc;
            }
        }

        void LateUpdate()
        {
            if (_controller == null) return;

            Vector3 head = _controller.HeadPosition;
            Vector3 fwd  = _controller.HeadForward;

            transform.position = head + fwd * MouthForwardOffset;

            int stage = _controller.GrowthStage;
            // The stage's base mouth radius, scaled by StageScale01 relative to that stage's base
            // scale. At exactly StageBodyScale[stage] the radius equals StageMouthRadius[stage].
            _mouthCollider.radius = CinderConfig.StageMouthRadius[stage]
                                  * (_controller.StageScale01 / CinderConfig.StageBodyScale[stage]);
            // Contacts are only reported while the mouth is open.
            _mouthCollider.enabled = Open;

            if (_body != null)
                _body.WriteBodyColliderPositions(_bodyColliders, BodyColliderRingStride);
        }

        void OnTriggerEnter(Collider other)
        {
            OnMouthContact?.Invoke(other);
        }

        void OnDrawGizmosSelected()
        {
            // Before Init there is no collider, so the gizmo falls back to MouthRadiusFactor.
            float r = _mouthCollider != null ? _mouthCollider.radius : MouthRadiusFactor;
            Gizmos.color = Open ? new Color(1f, 0.3f, 0.1f, 0.6f) : new Color(0.4f, 0.4f, 0.4f, 0.35f);
            Gizmos.DrawWireSphere(transform.position, r);
        }
    }
}
