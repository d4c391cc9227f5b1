using UnityEngine;

namespace Cinder
{
    /// <summary>
    /// Moves the scene's AudioListener to the wyrm's head, oriented with the
    /// camera, and disables the camera's own listener while it lives.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public sealed class HeadListener : MonoBehaviour
    {
        // The listener sits this far above the head.
        private const float HeadHeight = 0.5f;
        /// <summary>The reference camera distance.</summary>
        public const float ReferenceCameraDistance = 18f;

        /// <summary>
        /// Gain trim for a source by its minDistance: min(1, minDistance / 18).
        /// </summary>
        public static float SelfTrim(float minDistance) => Mathf.Min(1f, minDistance / ReferenceCameraDistance);

        /// <summary>
        /// Creates the head listener under `parent`, following `wyrm`'s head
        /// with `camera`'s rotation.
        /// </summary>
        public static GameObject Attach(Transform parent, Camera camera, IWyrmState wyrm)
        {
            var head = new GameObject("Head listener");
            head.transform.SetParent(parent, false);
            var listener = head.AddComponent<HeadListener>();
            listener._camera = camera;
            listener._wyrm = wyrm;
            // The camera's own listener is disabled so only the head's is
            // live; OnDestroy turns it back on.
            listener._cameraListener = camera != null ? camera.GetComponent<AudioListener>() : null;
            // Disabling the camera listener before adding the new one keeps two listeners from
            // being enabled at once.
            if (listener._cameraListener != null) listener._cameraListener.enabled = false;
            head.AddComponent<AudioListener>();
            // Placed right away so the listener is at the head before its first LateUpdate.
            listener.Follow();
            return head;
        }

        private IWyrmState _wyrm;
        private Camera _camera;
        private AudioListener _cameraListener;

        // Follows late so the head pose is final for the frame.
        private void LateUpdate() => Follow();

        private void Follow()
        {
            // Without a wyrm or camera the listener stays where it was last put.
            if (_wyrm == null || _camera == null) return;
            transform.SetPositionAndRotation(_wyrm.HeadPosition + Vector3.up * HeadHeight,
                _camera.transform.rotation);
        }

        private void OnDestroy()
        {
            // Re-enables the camera listener, even if it had been off before Attach.
            if (_cameraListener != null) _cameraListener.enabled = true;
        }
    }
}
