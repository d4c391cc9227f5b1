/*
 * Builds one VolumeProfile with bloom, color adjustments, vignette, lift/gain and a MotionBlur
 * override. Attach puts the profile on the camera through a Volume and sets up URP post-processing
 * and TAA. Each Attach call makes a new profile and points Profile at it. SetMotionBlur edits
 * whichever profile Attach made last and does nothing before the first Attach.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Cinder
{
    public static class PostStack
    {
        /// <summary>
        /// Lift keeps neutral RGB with zero offset, so shadows are not shifted. Gain lifts red
        /// slightly and trims blue to warm the highlights.
        /// </summary>
        private static readonly Vector4 LiftNeutralShadows = new Vector4(1f, 1f, 1f, 0f);
        private static readonly Vector4 GainWarmHighlights = new Vector4(1.020f, 1.000f, 0.970f, 0.000f);
        private const float BloomThreshold   = 1.05f;
        private const float BloomIntensity   = 0.9f;
        private const float BloomScatter     = 0.6f;
        /// <summary>
        /// The public default equals the private value Attach uses, but the two are separate
        /// constants and must be changed together.
        /// </summary>
        public const float PostExposureDefault = 0.05f;
        private const float PostExposure     = 0.05f;
        private const float Saturation       = -3f;
        private const float Contrast         = 14f;
        private const float VignetteIntensity = 0.27f;
        private const float VignetteSmoothness= 0.42f;
        private const TemporalAAQuality TaaQuality = TemporalAAQuality.High;
        private const float TaaBaseBlendFactor     = 0.60f;
        private const float TaaVarianceClampScale  = 0.90f;
        private const float TaaJitterScale         = 0.75f;
        private const float TaaMipBias             = -0.5f;
        private const float TaaSharpening          = 0.30f;
        /// <summary>
        /// While this is false, MSAA is off and TAA is always set up. If it were true, Attach would
        /// return before writing any TAA settings.
        /// </summary>
        private const bool  UseMsaaFallback        = false;

        public static VolumeProfile Profile { get; private set; }

        /// <summary>
        /// Grades the camera through one global Volume and turns on its post-processing and TAA.
        /// Profile keeps the overrides others tune in play: ColorAdjustments (the eruption exposure
        /// pulse), Bloom (the glass-bed kick, found through the Volume) and MotionBlur
        /// (RealismLook), which starts at zero.
        /// </summary>
        public static void Attach(Camera cam)
        {
            Profile = ScriptableObject.CreateInstance<VolumeProfile>();
            var bloom = Profile.Add<Bloom>();
            bloom.threshold.Override(BloomThreshold);
            bloom.intensity.Override(BloomIntensity);
            bloom.scatter.Override(BloomScatter);
            var color = Profile.Add<ColorAdjustments>();
            color.postExposure.Override(PostExposure);
            color.saturation.Override(Saturation);
            color.contrast.Override(Contrast);
            var vignette = Profile.Add<Vignette>();
            vignette.intensity.Override(VignetteIntensity);
            vignette.smoothness.Override(VignetteSmoothness);
            var grade = Profile.Add<LiftGammaGain>();
            grade.lift.Override(LiftNeutralShadows);
            grade.gain.Override(GainWarmHighlights);
            // No parameters are overridden here, so motion blur keeps its defaults until
            // SetMotionBlur overrides them.
            Profile.Add<MotionBlur>();
            cam.gameObject.AddComponent<Volume>().sharedProfile = Profile;

            var data = cam.GetUniversalAdditionalCameraData();
            data.renderPostProcessing = true;
            // TAA and MSAA exclude each other: MSAA stays only as the fallback.
            cam.allowMSAA = UseMsaaFallback;
            if (UseMsaaFallback) return;
            data.antialiasing = AntialiasingMode.TemporalAntiAliasing;
            // All TAA fields are set on the local taa, which is stored back into the camera data
            // in one assignment at the end.
            var taa = data.taaSettings;
            taa.quality = TaaQuality;
            taa.baseBlendFactor = TaaBaseBlendFactor;
            taa.varianceClampScale = TaaVarianceClampScale;
            taa.jitterScale = TaaJitterScale;
            taa.mipBias = TaaMipBias;
            taa.contrastAdaptiveSharpening = TaaSharpening;
            data.taaSettings = taa;
        }

        public static void SetMotionBlur(float intensity, float clamp, MotionBlurQuality quality)
        {
            // This returns silently before Attach has run or if the profile holds no MotionBlur.
            if (Profile == null || !Profile.TryGet(out MotionBlur blur)) return;
            // Override both sets the value and marks the parameter as overridden, which lets the
            // Volume apply it.
            blur.intensity.Override(intensity);
            blur.clamp.Override(clamp);
            blur.quality.Override(quality);
        }
    }
}
