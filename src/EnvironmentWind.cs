/*
 * Drives a global wind signal for shaders from a gust cycle. Each frame, Publish takes Strength
 * from a sine wave over GustPeriod, adds the distance travelled to a running total, and writes
 * direction, travel and strength into _CinderWind. On enable it widens the local bounds of child
 * renderers that use the Cinder/Flora shader, and on disable it restores them; if it is still the
 * active instance, it also switches the global flag off.
 */
using System.Collections.Generic;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cinder
{
    [DisallowMultipleComponent]
    public sealed class EnvironmentWind : MonoBehaviour
    {
        /// <summary>
        /// Horizontal direction as x and z; its length is about 1.
        /// </summary>
        public static readonly Vector2 Direction = new Vector2(0.9578f, 0.2874f);
        static readonly ProfilerMarker UpdateMarker = new ProfilerMarker("Cinder.EnvironmentWind");

        [Min(0f)] public float QuietStrength = 0.35f;
        [Range(0.5f, 3f)] public float GustStrength = 2.6f;
        [Min(2f)] public float GustPeriod = 12f;
        [Min(0f)] public float TransportSpeed = 1.8f;

        public static EnvironmentWind Active { get; private set; }
        public float Strength { get; private set; }
        public Vector3 Velocity =>
            new Vector3(Direction.x, 0f, Direction.y) *
            (TransportSpeed * Strength);

        float _travel;
        /// <summary>
        /// Bounds saved before expansion, so that OnDisable can restore them exactly.
        /// </summary>
        readonly Dictionary<Renderer, Bounds> _originalBounds =
            new Dictionary<Renderer, Bounds>();

        void OnEnable()
        {
            Active = this;
            var renderers = GetComponentsInChildren<MeshRenderer>();
            for (int i = 0; i < renderers.Length; i++)
            {
                var r = renderers[i];
                if (r.sharedMaterial == null ||
                    r.sharedMaterial.shader.name != "Cinder/Flora") continue;
                _originalBounds[r] = r.localBounds;
                var bounds = r.localBounds;
                bounds.Expand(0.75f);
                r.localBounds = bounds;
            }
            Publish(0f);
        }

        void Update()
        {
            using (UpdateMarker.Auto()) TickEffect();
        }

        void TickEffect()
        {
            Publish(Time.deltaTime);
        }

        void Publish(float dt)
        {
            float blend = 0.5f +
                0.5f * Mathf.Sin(Time.time * Mathf.PI * 2f /
                    Mathf.Max(2f, GustPeriod));
            // The fourth power keeps strength near quiet for most of the cycle. A blend of 0.5
            // gives 0.0625, which is a strength of about 0.49 with the defaults.
            float eased = blend * blend * blend * blend;
            Strength = Mathf.Lerp(
                Mathf.Clamp(QuietStrength, 0f, 3f),
                Mathf.Clamp(GustStrength, 0f, 3f),
                eased);
            // Travel adds speed times strength, so it advances more slowly in calm periods. The
            // Publish(0) call on enable leaves it unchanged.
            _travel += Mathf.Max(0f, dt) * TransportSpeed * Strength;
            Shader.SetGlobalVector("_CinderWind",
                new Vector4(Direction.x, Direction.y, _travel, Strength));
            Shader.SetGlobalFloat("_CinderWindEnabled", 1f);
        }

        void OnDisable()
        {
            foreach (var kvp in _originalBounds)
            {
                // Skips renderers that were destroyed while the component was enabled.
                if (kvp.Key != null) kvp.Key.localBounds = kvp.Value;
            }
            _originalBounds.Clear();

            // Only the active instance clears the shared shader globals.
            if (Active != this) return;
            Active = null;
            Shader.SetGlobalFloat("_CinderWindEnabled", 0f);
            Shader.SetGlobalVector("_CinderWind", Vector4.zero);
        }
    }
}
