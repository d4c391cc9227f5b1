using UnityEngine;

namespace Cinder
{
    /// <summary>Level Three's production field is a compact modeled slice, not a clone of the Level One/Two
    /// terrain assets. Disables the scene's terrain instances and their colliders before the first Start,
    /// along with this object's own light.</summary>
    [DefaultExecutionOrder(-10000)]
    public sealed class LevelAuthoringScene : MonoBehaviour
    {
        /// <summary>
        /// The execution order of -10000 makes this run before other scripts' Awake and Start, so
        /// nothing can collide with or sample the terrain first.
        /// </summary>
        void Awake()
        {
            foreach (var terrain in UnityEngine.Object.FindObjectsByType<Terrain>(FindObjectsSortMode.None))
            {
                terrain.enabled = false;
                var collider = terrain.GetComponent<Collider>();
                // Terrain colliders sit on the same object as the terrain and are switched off
                // separately, because disabling the Terrain component leaves them active.
                if (collider != null) collider.enabled = false;
            }
            var sunlight = GetComponent<Light>();
            if (sunlight != null) sunlight.enabled = false;
        }
    }
}
