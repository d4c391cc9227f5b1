/*
 * Applies one fixed outdoor look to the scene and keeps the objects it creates in static fields so
 * later calls reuse them. Apply resets fog to the surface values and has a SkyWeather, found or
 * created, apply its preset. It then switches ambient light to the skybox, fits the camera,
 * replaces active directional lights with a single owned sun and re-renders an owned sky-only
 * reflection probe. SetSky swaps in a runtime copy of a Resources sky material. The fog helpers
 * keep an optional override on top of baseline values taken from ScenarioDirector.Active.
 */
using Cinder.Flow;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Cinder
{
    /// Sets up the world's fog, sky material, sun light and global sky
    /// reflection probe.
    public static class AtmosphereController
    {
        /// <summary>
        /// Changes only when SetSky succeeds; Apply does not assign it.
        /// </summary>
        public static SkyPreset CurrentSky { get; private set; } = SkyPreset.Stormfront;

        const float FogDensity = 0.0016f, SunIntensity = 1.8f;
        const float SunElevationDeg = 22f, SunAzimuthDeg = 65f, AmbientIntensity = 0.78f;
        const float ReflectionProbeHeight = 12f;
        const int ReflectionProbeResolution = 128;
        static readonly Color FogColor = new Color(0.545f, 0.557f, 0.572f);
        static readonly Color ClearColor = new Color(0.74f, 0.75f, 0.78f);
        static readonly Color SunColor = new Color(0.94f, 0.95f, 0.99f);
        static readonly Color SkyHorizonTone = new Color(0.66f, 0.67f, 0.69f);
        static readonly Vector3 ReflectionProbeCenter = new Vector3(0f, ReflectionProbeHeight, 0f);
        static readonly Vector3 ReflectionProbeSize = new Vector3(2048f, 512f, 2048f);

        public static void Apply(Camera cam)
        {
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            // The flag is cleared before the two reads below so SurfaceFogDensity and
            // SurfaceFogColor return the shipped values, discarding any SetSurfaceFog override.
            fogOverridden = false;
            RenderSettings.fogDensity = SurfaceFogDensity;
            RenderSettings.fogColor = SurfaceFogColor;

            var weather = Object.FindFirstObjectByType<SkyWeather>();
            if (!weather)
                weather = new GameObject("SkyWeather").AddComponent<SkyWeather>();
            weather.ApplyPreset();
            // Ambient light comes from the sky.
            RenderSettings.ambientMode = AmbientMode.Skybox;
            RenderSettings.ambientIntensity = AmbientIntensity;
            // Recomputes environment lighting after the ambient mode and intensity change.
            DynamicGI.UpdateEnvironment();

            if (cam != null)
            {
                // The floor keeps the far plane at least 1 unit past the near plane: with a near
                // plane of 0.3 and a ViewDistance of 0 the result is 1.3.
                cam.farClipPlane = Mathf.Max(cam.nearClipPlane + 1f,
                    ScenarioDirector.Active.ViewDistance);
                cam.clearFlags = CameraClearFlags.Skybox;
                cam.backgroundColor = ClearColor;
            }

            // Replace any active directional lights with one owned sun.
            foreach (var other in Object.FindObjectsByType<Light>(FindObjectsInactive.Exclude))
                if (other.type == LightType.Directional)
                    other.gameObject.SetActive(false);
            // The loop above also switches off the owned sun if it was active, which is why it is
            // explicitly reactivated below.
            if (!ownedSun)
                ownedSun = new GameObject("Sun").AddComponent<Light>();
            var sun = ownedSun;
            var sunObject = sun.gameObject;
            sunObject.SetActive(true);
            sun.type = LightType.Directional;
            sun.color = SunColor;
            sun.intensity = SunIntensity;
            // Soft shadows follow the quality setting; with shadows disabled there the sun casts
            // none.
            sun.shadows = QualitySettings.shadows != ShadowQuality.Disable
                ? LightShadows.Soft : LightShadows.None;
            var lightData = sunObject.GetComponent<UniversalAdditionalLightData>();
            if (lightData == null) lightData = sunObject.AddComponent<UniversalAdditionalLightData>();
            // With pipeline settings off, URP uses the bias values set on the light itself, which
            // the next two lines provide.
            lightData.usePipelineSettings = false;
            sun.shadowBias = 2.5f;
            sun.shadowNormalBias = 1.8f;
            // Logs the biases as read back from the light so they can be compared with the values
            // just assigned.
            Debug.Log($"[Cinder] sun shadow bias read-back: depth={sun.shadowBias:0.###} " +
                $"normal={sun.shadowNormalBias:0.###} (intended 2.5/1.8)");
            sunObject.transform.rotation =
                Quaternion.Euler(SunElevationDeg, SunAzimuthDeg, 0);
            RenderSettings.sun = sun;

            if (!ownedProbe)
            {
                var probeObject = new GameObject("GlobalReflectionProbe");
                ownedProbe = probeObject.AddComponent<ReflectionProbe>();
            }
            var probe = ownedProbe;
            probe.gameObject.transform.position = ReflectionProbeCenter;
            probe.mode = ReflectionProbeMode.Realtime;
            // ViaScripting means the probe updates only on RenderProbe, which Apply and SetSky
            // call after changing the sky or lighting.
            probe.refreshMode = ReflectionProbeRefreshMode.ViaScripting;
            probe.timeSlicingMode = ReflectionProbeTimeSlicingMode.NoTimeSlicing;
            probe.resolution = ReflectionProbeResolution;
            // An empty culling mask renders no layers, so with a skybox clear only the sky reaches
            // the probe.
            probe.cullingMask = 0;  // sky-only reflections
            probe.clearFlags = ReflectionProbeClearFlags.Skybox;
            probe.boxProjection = false;
            probe.size = ReflectionProbeSize;
            probe.center = Vector3.zero;
            probe.RenderProbe();
        }

        static Material ownedSky;
        static Light ownedSun;
        static ReflectionProbe ownedProbe;
        public static ReflectionProbe SkyProbe => ownedProbe;
        /// Player-facing sky style, loaded as a material from Resources.
        public static bool SetSky(SkyPreset preset)
        {
            string path = preset switch
            {
                SkyPreset.Overcast => "Skies/Overcast",
                SkyPreset.Stormfront => "Skies/Stormfront",
                SkyPreset.BrokenCloud => "Skies/BrokenCloud",
                _ => null
            };
            var source = path != null ? Resources.Load<Material>(path) : null;
            // An unknown preset yields a null path and ends in the same failure as a missing asset
            // or an unsupported shader; the current sky then stays as it was.
            if (source == null || source.shader == null || !source.shader.isSupported)
            {
                Debug.LogError($"[Atmosphere] Missing or unsupported sky preset: {preset}");
                return false;
            }
            // Each call makes a fresh copy, and the old copy is destroyed only after the new one
            // is the skybox; outside play mode DestroyImmediate is used because Destroy is not
            // allowed there.
            var old = ownedSky;
            ownedSky = new Material(source) { name = "Runtime sky: " + preset };
            RenderSettings.skybox = ownedSky;
            CurrentSky = preset;
            if (old)
            {
                if (Application.isPlaying) Object.Destroy(old);
                else Object.DestroyImmediate(old);
            }
            // Refresh ambient lighting and the sky reflection for the new sky.
            DynamicGI.UpdateEnvironment();
            // The probe exists only once Apply has run.
            if (ownedProbe) ownedProbe.RenderProbe();
            return true;
        }

        static bool fogOverridden;
        static Color overrideFogColor;
        static float overrideFogDensity;
        /// <summary>
        /// FogHorizonBlend 0 gives FogColor and 1 gives SkyHorizonTone; at 0.5 the red channel is
        /// (0.545 + 0.66) / 2 = 0.6025.
        /// </summary>
        public static Color ShippedFogColor => Color.Lerp(FogColor, SkyHorizonTone,
            ScenarioDirector.Active.FogHorizonBlend);
        /// <summary>
        /// A scenario FogDensity of zero or below falls back to 0.0016.
        /// </summary>
        public static float ShippedFogDensity => ScenarioDirector.Active.FogDensity > 0
            ? ScenarioDirector.Active.FogDensity : FogDensity;
        public static Color SurfaceFogColor => fogOverridden ? overrideFogColor : ShippedFogColor;
        public static float SurfaceFogDensity => fogOverridden ? overrideFogDensity : ShippedFogDensity;
        /// An override stays in effect until ClearSurfaceFog or the next Apply,
        /// which both return to the shipped baseline.
        public static void SetSurfaceFog(float density, Color color)
        {
            // Writes RenderSettings at once and records the values so SurfaceFogColor and
            // SurfaceFogDensity report them until cleared.
            fogOverridden = true; overrideFogDensity = density; overrideFogColor = color;
            RenderSettings.fogDensity = density; RenderSettings.fogColor = color;
        }
        public static void ClearSurfaceFog()
        {
            fogOverridden = false;
            RenderSettings.fogDensity = ShippedFogDensity;
            RenderSettings.fogColor = ShippedFogColor;
        }

    }
}
