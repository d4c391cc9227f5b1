using UnityEngine;

namespace Cinder
{
    /// <summary>
    /// Owns the sky's weather: installs the current sky preset (AtmosphereController.CurrentSky).
    /// </summary>
    public sealed class SkyWeather : MonoBehaviour
    {
        /// <summary>
        /// Installs a fresh copy of the current preset; a missing sky asset keeps the sky that was
        /// there (SetSky logs it).
        /// </summary>
        public void ApplyPreset()
        {
            AtmosphereController.SetSky(AtmosphereController.CurrentSky);
        }
    }
}
