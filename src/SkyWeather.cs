using UnityEngine;

namespace Cinder
{
    /// <summary>
    /// Owns the sky's weather: installs the current sky preset (AtmosphereController.CurrentSky)
    /// and turns the cloud layer slowly so the sky is never a still picture.
    /// </summary>
    public sealed class SkyWeather : MonoBehaviour
    {
        [Range(0f, 2f)] public float cloudDriftDegreesPerSecond = 0.35f;

        float _rotation;

        /// <summary>
        /// Installs a fresh copy of the current preset; a missing sky asset keeps the sky that was
        /// there (SetSky logs it).
        /// </summary>
        public void ApplyPreset()
        {
            if (AtmosphereController.SetSky(AtmosphereController.CurrentSky)) _rotation = 0f;
        }

        void Update()
        {
            var sky = RenderSettings.skybox;
            if (sky == null || !sky.HasProperty("_Rotation")) return;
            _rotation = Mathf.Repeat(_rotation + cloudDriftDegreesPerSecond * Time.deltaTime, 360f);
            sky.SetFloat("_Rotation", _rotation);
        }
    }
}
