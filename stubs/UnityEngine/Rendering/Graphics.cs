// A stand-in for the Unity engine: draw and blit calls (Graphics, GL), which record nothing since nothing is drawn,
// and AsyncGPUReadback, whose requests complete on the next frame with the stand-in renderer's blank (black) image.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct RenderParams
    {
        public RenderParams(Material mat)
        {
            material = mat;
            camera = null;
            layer = 0;
            receiveShadows = true;
            shadowCastingMode = ShadowCastingMode.On;
            worldBounds = new Bounds(Vector3.zero, Vector3.zero);
            matProps = null;
        }
        public Material material { get; set; }
        public Camera camera { get; set; }
        public int layer { get; set; }
        public bool receiveShadows { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public Bounds worldBounds { get; set; }
        public MaterialPropertyBlock matProps { get; set; }
    }

    public static class Graphics
    {
        public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, T[] instanceData,
            int instanceCount = -1, int startInstance = 0) where T : unmanaged
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (rparams.material == null) throw new ArgumentNullException("rparams.material");
        }
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1)
        {
            if (mat == null) throw new ArgumentNullException(nameof(mat));
        }
    }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f) { }
    }
}

namespace UnityEngine.Rendering
{
    public struct AsyncGPUReadbackRequest
    {
        internal byte[] m_Data;

        public bool hasError => m_Data == null;

        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (m_Data == null) throw new InvalidOperationException("Cannot access the data as it is not available.");
            return new NativeArray<T>(MemoryMarshal.Cast<byte, T>(m_Data).ToArray(), Allocator.Temp);
        }
    }

    public static class AsyncGPUReadback
    {
        static readonly List<Action> s_Pending = new List<Action>();

        static AsyncGPUReadback()
        {
            EngineHooks.Frames.Add((dt, unscaled) =>
            {
                if (s_Pending.Count == 0) return;
                var now = s_Pending.ToArray();
                s_Pending.Clear();
                foreach (var a in now)
                {
                    try { a(); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            });
        }

        // The texture region as the renderer left it: the stand-in's blank frame, opaque black, in dstFormat.
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, int x, int width, int y, int height, int z, int depth,
            TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback = null)
        {
            // mipIndex and the x, y and z offsets are ignored, and the data is filled at once, so
            // the returned request can be read straight away. In Unity, a request has no data
            // until the readback has finished.
            if (src == null) throw new ArgumentNullException(nameof(src));
            int n = Math.Max(0, width) * Math.Max(0, height) * Math.Max(0, depth);
            byte[] black = Blank(dstFormat);
            AsyncGPUReadbackRequest r = default;
            if (black != null)
            {
                r.m_Data = new byte[n * black.Length];
                for (int i = 0; i < n; i++) Buffer.BlockCopy(black, 0, r.m_Data, i * black.Length, black.Length);
            }
            if (callback != null) s_Pending.Add(() => callback(r));
            return r;
        }

        static byte[] Blank(TextureFormat f)
        {
            byte[] one = BitConverter.GetBytes(1f);
            switch (f)
            {
                case TextureFormat.RGBA32: return new byte[] { 0, 0, 0, 255 };
                case TextureFormat.ARGB32: return new byte[] { 255, 0, 0, 0 };
                case TextureFormat.RGB24: return new byte[] { 0, 0, 0 };
                case TextureFormat.R8: return new byte[] { 0 };
                case TextureFormat.RFloat: return new byte[4];
                case TextureFormat.RGBAFloat: { var b = new byte[16]; Buffer.BlockCopy(one, 0, b, 12, 4); return b; }
                default: return null; // a format the stand-in does not produce: the request reports an error
            }
        }
    }
}
