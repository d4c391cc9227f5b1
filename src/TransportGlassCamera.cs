using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Cinder
{
    /// Forces the opaque colour copy and the depth texture the glass shader reads on game
    /// cameras while a glass user is enabled, and restores their previous settings afterwards.
    public sealed class TransportGlassCamera : MonoBehaviour
    {
        /// Two glass users must not undo each other's request on OnDisable.
        private static int users;
        private static readonly Dictionary<UniversalAdditionalCameraData, (bool color, bool depth)> Previous
            = new Dictionary<UniversalAdditionalCameraData, (bool, bool)>();

        private void OnEnable()
        {
            // Only the first enabled user subscribes, so Configure runs once per camera however
            // many users exist.
            if (users++ == 0) RenderPipelineManager.beginCameraRendering += Configure;
        }

        private void OnDisable()
        {
            // Settings are restored only when the last user goes away.
            if (--users != 0) return;
            RenderPipelineManager.beginCameraRendering -= Configure;
            foreach (var kv in Previous)
                if (kv.Key != null) { kv.Key.requiresColorTexture = kv.Value.color; kv.Key.requiresDepthTexture = kv.Value.depth; }
            Previous.Clear();
        }

        private static void Configure(ScriptableRenderContext context, Camera camera)
        {
            // Only game cameras are given the copies.
            if (camera.cameraType != CameraType.Game) return;
            var data = camera.GetComponent<UniversalAdditionalCameraData>();
            if (data == null) return;
            // Only the first value seen is kept, so the forced true is never saved as the setting
            // to restore.
            if (!Previous.ContainsKey(data))
                Previous[data] = (data.requiresColorTexture, data.requiresDepthTexture);
            data.requiresColorTexture = true;
            data.requiresDepthTexture = true;
        }
    }
}
