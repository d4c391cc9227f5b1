/*
 * Keeps a fading wake map over a 1024-unit square centred on the world origin. Callers queue
 * splats in world space. LateUpdate fades the whole map into a scratch target, draws up to 64
 * queued splats into it, and copies the result back to the displayed target. The queue is a fixed
 * ring buffer, so splats past its capacity are dropped and splats past the per-frame limit wait
 * for later frames. WakeRT, RegionMinXZ and RegionSize give readers what they need to map world
 * X/Z onto the texture.
 */
using UnityEngine;

namespace Cinder
{
    /// GPU wake field: a fixed, recycled 1024^2 RenderTexture whose texels decay
    /// continuously. Splats are queued and drawn once in LateUpdate, after all
    /// movement has resolved.
    public sealed class WakeSystem : MonoBehaviour, IWakeSystem
    {
        /// <summary>
        /// When 256 splats are waiting, AddSplat drops new ones; LateUpdate drains at most 64 per
        /// frame.
        /// </summary>
        const int QueueCapacity = 256;
        const int MaxSplatsPerFrame = 64;

        static readonly int DecayId = Shader.PropertyToID("_Decay");
        static readonly int SplatCenterId = Shader.PropertyToID("_SplatCenter");
        static readonly int SplatRadiusId = Shader.PropertyToID("_SplatRadius");
        static readonly int SplatStrengthId = Shader.PropertyToID("_SplatStrength");

        struct PendingSplat
        {
            public Vector2 Uv;
            public float RadiusUv;
            public float Strength;
        }

        RenderTexture _display;
        RenderTexture _scratch;
        Material _wakeMat;
        Vector2 _regionMin;
        float _regionSize;

        readonly PendingSplat[] _queue = new PendingSplat[QueueCapacity];
        int _queueHead;
        int _queueCount;

        public RenderTexture WakeRT => _display;
        public Vector2 RegionMinXZ => _regionMin;
        public float RegionSize => _regionSize;

        public static WakeSystem Create(Transform parent, AshTerrainGenerator terrain)
        {
            var go = new GameObject("WakeSystem");
            go.transform.SetParent(parent, false);
            var system = go.AddComponent<WakeSystem>();
            system.Initialize(terrain);
            return system;
        }

        void Initialize(ITerrain terrain)
        {
            _regionSize = 1024f;
            // The region runs from −512 to 512 on X and Z, one world unit per texel.
            _regionMin = new Vector2(-_regionSize * .5f, -_regionSize * .5f);

            // Two fixed 1024^2 targets, reused in place and never reallocated.
            _display = CreateWakeRT("WakeRT_Display");
            _scratch = CreateWakeRT("WakeRT_Scratch");

            // If the shader is missing, the material stays null and LateUpdate does nothing,
            // leaving both targets blank.
            var shader = Shader.Find("Hidden/Cinder/WakeSplat");
            if (shader == null)
            {
                Debug.LogError(
                    "[Cinder] WakeSplat shader not found. Ensure Assets/Cinder/Shaders/WakeSplat.shader is in the project.");
                return;
            }
            // Runtime-only material, destroyed explicitly in OnDestroy.
            _wakeMat = new Material(shader)
            {
                hideFlags = HideFlags.HideAndDontSave
            };
        }

        static RenderTexture CreateWakeRT(string name)
        {
            // Single-channel float target; Clamp makes samples outside 0..1 read the edge texels.
            var rt = new RenderTexture(1024, 1024, 0,
                                       RenderTextureFormat.RFloat)
            {
                name = name,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                // Explicitly non-mipmapped.
                useMipMap = false,
                autoGenerateMips = false,
            };
            rt.Create();
            // Blank from frame zero; decay only ever multiplies an existing texel.
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = rt;
            GL.Clear(false, true, Color.clear);
            // The previous active target is restored so other rendering is not left drawing into
            // the wake map.
            RenderTexture.active = prev;
            return rt;
        }

        /// <summary>
        /// Converts world X/Z to UV within the region, so x = 0, z = 256 gives (.5, .75). Points
        /// outside the region give UVs outside 0..1 and are still queued. The radius becomes a UV
        /// fraction that is never below 1e-4.
        /// </summary>
        public void AddSplat(Vector3 worldPos, float radius, float strength)
        {
            if (_queueCount >= QueueCapacity) return;
            float u = (worldPos.x - _regionMin.x) / _regionSize;
            float v = (worldPos.z - _regionMin.y) / _regionSize;
            // The tail index wraps past the end of the array, so the buffer reuses freed slots
            // ahead of the head.
            int tail = (_queueHead + _queueCount) % QueueCapacity;
            _queue[tail] = new PendingSplat
            {
                Uv = new Vector2(u, v),
                RadiusUv = Mathf.Max(radius / _regionSize, 1e-4f),
                Strength = strength,
            };
            _queueCount++;
        }

        // Runs after every Update, so queued splats reflect resolved movement.
        void LateUpdate()
        {
            if (_wakeMat == null || _display == null || _scratch == null) return;

            // Decay every texel toward zero.
            float decayFactor = Mathf.Exp(-0.35f * Time.deltaTime);
            _wakeMat.SetFloat(DecayId, decayFactor);
            // Pass 0 copies the display into scratch, multiplied by the decay factor.
            Graphics.Blit(_display, _scratch, _wakeMat, 0);

            // Draw queued splats.
            int processed = 0;
            while (_queueCount > 0 && processed < MaxSplatsPerFrame)
            {
                PendingSplat s = _queue[_queueHead];
                _queueHead = (_queueHead + 1) % QueueCapacity;
                _queueCount--;
                processed++;

                _wakeMat.SetVector(SplatCenterId, s.Uv);
                _wakeMat.SetFloat(SplatRadiusId, s.RadiusUv);
                _wakeMat.SetFloat(SplatStrengthId, s.Strength);
                // With a null source, pass 1 draws the splat into scratch from its properties
                // alone; how it combines with the texels already there is decided by the shader.
                Graphics.Blit(null, _scratch, _wakeMat, 1);
            }
            // A decay of 1 turns pass 0 into a plain copy back to the display, so the map fades
            // only once per frame.
            _wakeMat.SetFloat(DecayId, 1f);
            Graphics.Blit(_scratch, _display, _wakeMat, 0);
        }

        void OnDestroy()
        {
            ReleaseRT(ref _display);
            ReleaseRT(ref _scratch);
            if (_wakeMat != null) Destroy(_wakeMat);
        }

        /// <summary>
        /// Releases the GPU memory, destroys the object and nulls the field, so a second call does
        /// nothing.
        /// </summary>
        static void ReleaseRT(ref RenderTexture rt)
        {
            if (rt == null) return;
            rt.Release();
            Destroy(rt);
            rt = null;
        }
    }
}
