/*
 * Makes the glass's child renderers glow more strongly as the wyrm's head gets closer: each frame
 * it turns the head's distance into an emission intensity and pushes that colour through one
 * property block to every renderer.
 */
using UnityEngine;

namespace Cinder
{
    /// Ancient glass glows brighter as the wyrm's head comes near.
    public sealed class AncientGlassResponse : MonoBehaviour
    {
        public float responseRadius = 24f;
        public Color glow = new Color(.25f, .8f, .65f);
        Renderer[] _renderers;
        MaterialPropertyBlock _block;
        WyrmController _wyrm;

        void Start()
        {
            // Emission is driven through a shared property block.
            _renderers = GetComponentsInChildren<Renderer>();
            _block = new MaterialPropertyBlock();
        }

        void Update()
        {
            // The lookup repeats every frame until a wyrm exists, and the glass holds the idle .15
            // glow until then.
            if (_wyrm == null) _wyrm = Object.FindAnyObjectByType<WyrmController>();
            // Intensity runs from .15 at or beyond responseRadius up to 2 at zero distance. For
            // example, a head 12 m away with a radius of 24 gives t = .5 and an intensity of
            // 1.075.
            float intensity = _wyrm == null ? .15f : Mathf.Lerp(
                .15f, 2f, Mathf.Clamp01(1f - Vector3.Distance(_wyrm.HeadPosition, transform.position) / responseRadius));
            _block.SetColor("_EmissionColor", glow * intensity);
            foreach (Renderer renderer in _renderers)
                renderer.SetPropertyBlock(_block);
        }
    }
}
