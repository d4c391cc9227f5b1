using UnityEngine;

namespace Cinder
{
    /// <summary>
    /// Splats are painted into WakeRT over the square from RegionMinXZ, RegionSize wide.
    /// </summary>
    public interface IWakeSystem
    {
        /// Queue a wake impulse at worldPos (XZ used). Picked up next LateUpdate.
        void AddSplat(Vector3 worldPos, float radius, float strength);
        RenderTexture WakeRT { get; }
        Vector2 RegionMinXZ { get; }
        float RegionSize { get; }
    }
}
