// A stand-in for the Unity engine: the Universal Render Pipeline's settings objects (pipeline asset, renderer data,
// per-camera and per-light data) and the Volume framework (profiles, components, parameters), all kept as data.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    // Nothing renders the post effects, so a parameter keeps its value only: whether it overrides is not kept.
    public class VolumeParameter<T>
    {
        protected T m_Value;
        public VolumeParameter(T value, bool overrideState = false) { m_Value = value; }
        public virtual T value { get => m_Value; set => m_Value = value; }
        public void Override(T x) { value = x; }
    }

    public class FloatParameter : VolumeParameter<float> { public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { } }
    public class MinFloatParameter : FloatParameter
    {
        public float min;
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }
        public override float value { get => m_Value; set => m_Value = Mathf.Max(value, min); }
    }
    public class ClampedFloatParameter : FloatParameter
    {
        public float min, max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override float value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); }
    }
    public class Vector4Parameter : VolumeParameter<Vector4> { public Vector4Parameter(Vector4 value, bool overrideState = false) : base(value, overrideState) { } }

    public class VolumeComponent : ScriptableObject { }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent => (T)Add(typeof(T), overrides);
        /// <summary>
        /// The overrides argument is ignored, so the new component's parameters are left as they
        /// are; in Unity, true sets every parameter's override state.
        /// </summary>
        public VolumeComponent Add(Type type, bool overrides = false)
        {
            if (Has(type)) throw new InvalidOperationException("Component already exists in the volume");
            var c = (VolumeComponent)CreateInstance(type);
            components.Add(c);
            return c;
        }
        public bool Has(Type type) => components.Exists(c => c != null && c.GetType() == type);
        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (var c in components)
                if (c != null && c.GetType() == typeof(T)) { component = (T)c; return true; }
            component = null;
            return false;
        }
    }

    public class Volume : MonoBehaviour
    {
        public VolumeProfile sharedProfile;
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum CopyDepthMode { AfterOpaques = 0, AfterTransparents = 1, ForcePrepass = 2 }
    public enum TemporalAAQuality { VeryLow = 0, Low = 1, Medium = 2, High = 3, VeryHigh = 4 }
    public enum MotionBlurQuality { Low = 0, Medium = 1, High = 2 }
    public enum AntialiasingMode { None = 0, FastApproximateAntialiasing = 1, SubpixelMorphologicalAntiAliasing = 2, TemporalAntiAliasing = 3 }

    public class ScriptableRendererData : ScriptableObject { }

    public class UniversalRendererData : ScriptableRendererData
    {
        public CopyDepthMode copyDepthMode { get; set; } = CopyDepthMode.AfterTransparents;
    }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        ScriptableRendererData[] m_Renderers;

        public float shadowDistance { get; set; } = 50f;

        // One renderer, as a new URP asset is made.
        public ScriptableRendererData[] rendererDataList => m_Renderers ??= new ScriptableRendererData[] { CreateInstance<UniversalRendererData>() };
    }

    public sealed class UniversalRenderPipeline
    {
        static UniversalRenderPipelineAsset s_Asset;
        // The pipeline asset the build ships with (made on first use).
        public static UniversalRenderPipelineAsset asset
        {
            get
            {
                // Unlike URP, where this reads the active pipeline asset from the graphics
                // settings and can be null, this getter never returns null.
                if (s_Asset == null) { s_Asset = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>(); s_Asset.name = "UniversalRenderPipelineAsset"; }
                return s_Asset;
            }
        }
    }

    public static class TemporalAA
    {
        public struct Settings
        {
            public TemporalAAQuality quality { get; set; }
            public float baseBlendFactor { get; set; }
            public float jitterScale { get; set; }
            public float mipBias { get; set; }
            public float varianceClampScale { get; set; }
            public float contrastAdaptiveSharpening { get; set; }

            public static Settings Create() => new Settings
            {
                quality = TemporalAAQuality.High, baseBlendFactor = 0.875f, jitterScale = 1f, mipBias = 0f,
                varianceClampScale = 0.9f, contrastAdaptiveSharpening = 0f
            };
        }
    }

    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        TemporalAA.Settings m_Taa = TemporalAA.Settings.Create();

        public bool requiresColorTexture { get; set; }
        public bool requiresDepthTexture { get; set; }
        public bool renderPostProcessing { get; set; }
        public AntialiasingMode antialiasing { get; set; }
        public ref TemporalAA.Settings taaSettings => ref m_Taa;
    }

    public static class CameraExtensions
    {
        // The camera's URP data, added when it has none, as URP does.
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var data = camera.GetComponent<UniversalAdditionalCameraData>();
            return data != null ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }

    public sealed class UniversalAdditionalLightData : MonoBehaviour
    {
        public bool usePipelineSettings { get; set; } = true;
    }

    // ---- post-processing volume components, with URP's defaults ----
    public sealed class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold = new MinFloatParameter(0.9f, 0f);
        public MinFloatParameter intensity = new MinFloatParameter(0f, 0f);
        public ClampedFloatParameter scatter = new ClampedFloatParameter(0.7f, 0f, 1f);
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed class Vignette : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter smoothness = new ClampedFloatParameter(0.2f, 0.01f, 1f);
    }

    public sealed class LiftGammaGain : VolumeComponent
    {
        public Vector4Parameter lift = new Vector4Parameter(new Vector4(1f, 1f, 1f, 0f));
        public Vector4Parameter gain = new Vector4Parameter(new Vector4(1f, 1f, 1f, 0f));
    }

    public sealed class MotionBlurQualityParameter : VolumeParameter<MotionBlurQuality>
    {
        public MotionBlurQualityParameter(MotionBlurQuality value, bool overrideState = false) : base(value, overrideState) { }
    }
    public sealed class MotionBlur : VolumeComponent
    {
        public MotionBlurQualityParameter quality = new MotionBlurQualityParameter(MotionBlurQuality.Low);
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter clamp = new ClampedFloatParameter(0.05f, 0f, 0.2f);
    }
}
