using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Cinder
{
    public static class PostStack
    {
        /// <summary>
        /// Shadows lift stays neutral (w=0), while highlights gain is pushed slightly toward red
        /// and away from blue for a warm top end.
        /// </summary>
        private static readonly Vector4 LiftNeutralShadows = new Vector4(1f, 1f, 1f, 0f);
        private static readonly Vector4 GainWarmHighlights = new Vector4(1.020f, 1.000f, 0.970f, 0.000f);
        private const float BloomThreshold   = 1.05f;
        private const float BloomIntensity   = 0.9f;
        private const float BloomScatter     = 0.6f;
        public const float PostExposureDefault = 0.05f;
        private const float PostExposure     = 0.05f;
        /// <summary>
        /// Saturation and contrast are offsets in the URP colour-adjustment range where 0 is
        /// unchanged.
        /// </summary>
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
        private const bool  UseMsaaFallback        = false;

        public static VolumeProfile Profile { get; private set; }

        public static void SetMotionBlur(float intensity, float clamp, MotionBlurQuality quality)
        {
            // Does nothing until a profile exists and holds a MotionBlur override; each call
            // overrides all three settings together.
            if (Profile == null || !Profile.TryGet(out MotionBlur blur)) return;
            blur.intensity.Override(intensity);
            blur.clamp.Override(clamp);
            blur.quality.Override(quality);
        }
    }
}
