// A stand-in for the Unity engine: Camera (projection and view matrices, world-to-viewport points, Camera.main) and the
// stand-in renderer: once a frame, after LateUpdate, every enabled camera "renders" in depth order, which raises
// RenderPipelineManager.beginCameraRendering / endCameraRendering for it. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    [Flags] public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }

    public sealed class Camera : Behaviour
    {
        static readonly List<Camera> s_All = new List<Camera>();
        static readonly Plane[] s_Planes = new Plane[6];

        static Camera() { EngineHooks.Renders.Add(RenderAll); }

        public Camera() { s_All.Add(this); }
        protected internal override void OnCloned() => s_All.Add(this);

        float? m_Aspect;
        Matrix4x4? m_Projection, m_WorldToCamera;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public CameraType cameraType { get; set; } = CameraType.Game;
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        public int pixelWidth => Math.Max(1, (int)((targetTexture != null ? targetTexture.width : Screen.width) * rect.width));
        public int pixelHeight => Math.Max(1, (int)((targetTexture != null ? targetTexture.height : Screen.height) * rect.height));
        public float aspect { get => m_Aspect ?? (float)pixelWidth / pixelHeight; set => m_Aspect = value; }

        // OpenGL-style clip space, as Unity reports projectionMatrix.
        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (m_Projection.HasValue) return m_Projection.Value;
                if (!orthographic) return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
                float h = orthographicSize, w = h * aspect;
                return Matrix4x4.Ortho(-w, w, -h, h, nearClipPlane, farClipPlane);
            }
            set => m_Projection = value;
        }

        // Camera space looks down -z (the transform's forward flipped), without the transform's scale.
        public Matrix4x4 worldToCameraMatrix
        {
            get => m_WorldToCamera ?? Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            set => m_WorldToCamera = value;
        }

        // ---- point conversion: viewport (0..1 from the bottom left); z is the distance along the view ----
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var v = worldToCameraMatrix.MultiplyPoint3x4(position);
            var clip = projectionMatrix * new Vector4(v.x, v.y, v.z, 1f);
            float w = Mathf.Abs(clip.w) < 1e-20f ? 1e-20f : clip.w;
            return new Vector3((clip.x / w + 1f) * 0.5f, (clip.y / w + 1f) * 0.5f, -v.z);
        }

        // ---- the cameras ----
        static void Prune() => s_All.RemoveAll(c => c == null);

        public static Camera main
        {
            get
            {
                Prune();
                foreach (var c in s_All)
                    if (c.isActiveAndEnabled && c.gameObject.CompareTag("MainCamera")) return c;
                return null;
            }
        }
        public static Camera current { get; private set; }
        public static Camera[] allCameras
        {
            get
            {
                Prune();
                return s_All.FindAll(c => c.isActiveAndEnabled).ToArray();
            }
        }

        // Renders this camera now (the game's manual captures): the render events fire for it.
        public void Render() => RenderPipelineManager.RenderCamera(this);

        static void RenderAll()
        {
            var cams = allCameras;
            // Depth order, ties in creation order, as Unity sorts cameras.
            var order = new List<Camera>(cams);
            order.Sort((a, b) => a.depth != b.depth ? a.depth.CompareTo(b.depth) : Array.IndexOf(cams, a).CompareTo(Array.IndexOf(cams, b)));
            foreach (var c in order)
                if (c != null && c.isActiveAndEnabled) RenderPipelineManager.RenderCamera(c);
        }

        internal static void SetCurrent(Camera c) => current = c;

        // Whether a world box lies in some enabled camera's view volume (Renderer.isVisible).
        internal static bool AnySees(Bounds b)
        {
            foreach (var c in allCameras)
            {
                GeometryUtility.CalculateFrustumPlanes(c, s_Planes);
                if (GeometryUtility.TestPlanesAABB(s_Planes, b)) return true;
            }
            return false;
        }
    }
}

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        internal static void RenderCamera(Camera camera)
        {
            var previous = Camera.current;
            Camera.SetCurrent(camera);
            try
            {
                Raise(beginCameraRendering, camera);
                Raise(endCameraRendering, camera);
            }
            finally { Camera.SetCurrent(previous); }
        }

        // Each handler on its own: one that throws is logged and the others still run.
        static void Raise(Action<ScriptableRenderContext, Camera> handlers, Camera camera)
        {
            if (handlers == null) return;
            foreach (Action<ScriptableRenderContext, Camera> h in handlers.GetInvocationList())
            {
                try { h(new ScriptableRenderContext(), camera); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    public abstract class RenderPipeline
    {
        public struct StandardRequest
        {
            public RenderTexture destination { get; set; }
        }

        // The camera renders into the request's target: its render events fire; the target stays blank.
        public static void SubmitRenderRequest<RequestData>(Camera camera, RequestData data)
        {
            if (camera == null) throw new ArgumentNullException(nameof(camera));
            RenderPipelineManager.RenderCamera(camera);
        }
    }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        // The build's pipeline: URP, as the project ships.
        public static RenderPipelineAsset currentRenderPipeline => Universal.UniversalRenderPipeline.asset;
    }
}
