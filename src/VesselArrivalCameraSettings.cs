using UnityEngine;

namespace Cinder
{
    /// <summary>
    /// Where the vessel's arrival camera watches from.
    /// </summary>
    [CreateAssetMenu(menuName = "CINDER/Arrival Camera Settings")]
    public sealed class VesselArrivalCameraSettings : ScriptableObject
    {
        /// <summary>Metres behind the approach line the camera starts from.</summary>
        [Min(0f)]
        public float pullback = 28f;

        /// <summary>Metres the camera is lifted.</summary>
        [Min(2f)]
        public float lift = 16f;

        /// <summary>Field of view, in degrees.</summary>
        [Range(35f, 80f)]
        public float fieldOfView = 56f;

        /// <summary>Seconds the look takes to hand over to the flight.</summary>
        [Min(0.1f)]
        public float trackingBlendSeconds = 5f;
    }
}
