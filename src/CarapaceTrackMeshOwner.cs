/*
 * Destroys the assigned mesh along with this component, using Destroy in play mode and
 * DestroyImmediate in the editor, where ExecuteAlways makes OnDestroy run.
 */
using UnityEngine;

namespace Cinder
{
    /// <summary>Owns the immutable per-instance track visible asset.</summary>
    [ExecuteAlways]
    public sealed class CarapaceTrackMeshOwner : MonoBehaviour
    {
        public Mesh OwnedMesh { private get; set; }

        private void OnDestroy()
        {
            if (OwnedMesh == null) return;
            if (Application.isPlaying) Destroy(OwnedMesh);
            else DestroyImmediate(OwnedMesh);
        }
    }
}
