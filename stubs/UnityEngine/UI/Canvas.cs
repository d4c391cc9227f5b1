// A stand-in for the Unity engine: Canvas, CanvasGroup, CanvasRenderer, CanvasScaler and GraphicRaycaster, and the
// per-frame UI update (root canvases sized to the screen, dirty graphics rebuilt). Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        internal static readonly List<Canvas> s_All = new List<Canvas>();

        public Canvas() { CanvasUpdateLoop.Ensure(); s_All.Add(this); }

        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }
        public float scaleFactor { get; set; } = 1f;

        // A root canvas has no enabled canvas above it.
        public bool isRootCanvas
        {
            get
            {
                for (var t = transform.parent; t != null; t = t.parent)
                    foreach (var c in t.GetComponents<Canvas>()) if (c.enabled) return false;
                return true;
            }
        }

        // A screen-space root canvas covers the screen: its size is the screen divided by its scale factor,
        // it is scaled by that factor and centred on the screen, as Unity drives it.
        internal void FitToScreen()
        {
            if (renderMode == RenderMode.WorldSpace || !isRootCanvas) return;
            var rt = transform as RectTransform;
            if (rt == null) return;
            float w = Screen.width, h = Screen.height;
            if (w <= 0f || h <= 0f) return;
            var scaler = GetComponent<CanvasScaler>();
            if (scaler != null && scaler.enabled) scaleFactor = scaler.ComputeScaleFactor(w, h);
            float s = scaleFactor > 0f ? scaleFactor : 1f;
            rt.sizeDelta = new Vector2(w / s, h / s);
            rt.localScale = new Vector3(s, s, s);
            rt.position = new Vector3(w * 0.5f, h * 0.5f, 0f);
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public sealed class CanvasRenderer : Component { }

    // Runs once a frame from the player loop (EngineHooks.Frames).
    internal static class CanvasUpdateLoop
    {
        static CanvasUpdateLoop() { EngineHooks.Frames.Add((dt, unscaledDt) => Run()); }

        internal static void Ensure() { }

        internal static void Run()
        {
            Canvas.s_All.RemoveAll(c => c == null);
            foreach (var c in Canvas.s_All.ToArray())
                if (c != null && c.isActiveAndEnabled) c.FitToScreen();
            AspectRatioFitter.UpdateAll();
            Graphic.RebuildDirty();
        }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;
        public float scaleFactor { get; set; } = 1f;
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; } = ScreenMatchMode.MatchWidthOrHeight;
        public float matchWidthOrHeight { get; set; }

        internal float ComputeScaleFactor(float screenWidth, float screenHeight)
        {
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize || referenceResolution.x <= 0f || referenceResolution.y <= 0f)
                return scaleFactor;
            float rw = screenWidth / referenceResolution.x, rh = screenHeight / referenceResolution.y;
            switch (screenMatchMode)
            {
                case ScreenMatchMode.Expand: return Math.Min(rw, rh);
                case ScreenMatchMode.Shrink: return Math.Max(rw, rh);
                default:
                    // Matching in log space: 0 follows the width, 1 the height, and the values between
                    // blend the two ratios evenly.
                    float t = Math.Clamp(matchWidthOrHeight, 0f, 1f);
                    float log = (1f - t) * MathF.Log2(rw) + t * MathF.Log2(rh);
                    return MathF.Pow(2f, log);
            }
        }
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : UIBehaviour { }
}
