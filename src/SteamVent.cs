/*
 * Spawns looping steam columns as world-space particle systems and keeps every live vent in a
 * static list that each vent leaves when it is destroyed. Spawn places the new object at the
 * sampled ground height, runs Build to set up the particle system and its material, registers the
 * vent, and then lowers it with SurfaceAdhesion.Settle. Ember vents use a warm start colour and
 * add a child cylinder whose unlit material is built once and shared. Each Build call creates its
 * own steam material and puff texture.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Cinder
{
    // Steam vents: a looping particle steam column rising from the ground, settled onto
    // the terrain. Ember vents tint the steam warm and add a glowing nub at the base.
    // The steam neither casts nor receives shadows.
    public sealed class SteamVent : MonoBehaviour
    {
        /// <summary>
        /// At 6 particles per second and 6–9 s lifetimes, about 36–54 particles are alive at steady
        /// state, which stays under MaxParticles.
        /// </summary>
        private const float EmissionRatePerSecond = 6f;
        private const float LifetimeMin = 6f;
        private const float LifetimeMax = 9f;
        private const float StartSpeedMin = 2.2f;
        private const float StartSpeedMax = 3.2f;
        private const float StartSizeMin = 2.5f;
        private const float StartSizeMax = 5.5f;
        /// <summary>
        /// These greys become the RGB of the plain start colours, with alpha 0.50 at GreyMin and
        /// 0.70 at GreyMax.
        /// </summary>
        private const float GreyMin = 0.55f;
        private const float GreyMax = 0.7f;
        private const int MaxParticles = 80;
        /// <summary>
        /// Width and height in pixels of the square puff texture.
        /// </summary>
        private const int ProceduralTexSize = 32;

        /// <summary>
        /// The cone angle is in degrees and the radius in world units.
        /// </summary>
        private const float ConeAngle = 8f;
        private const float ConeRadius = 1.2f;
        /// <summary>
        /// Passed to BuildCylinderY as radius, height and side count.
        /// </summary>
        private const float EmberNubRadius = 0.5f;
        private const float EmberNubHeight = 0.7f;
        private const int EmberNubSides = 8;

        // Footprint radius the settle samples terrain with (center plus four cardinal taps,
        // minimum used; SurfaceAdhesion).
        private const float FootprintRadius = 1.2f;

        // How far the vent sits below the lowest footprint sample.
        private const float SinkMargin = 0.6f;

        private bool _ember;
        /// <summary>
        /// Shared across all ember vents; the flag below is what marks a build attempt, so a
        /// missing shader yields null on every later call without retrying.
        /// </summary>
        private static Material _emberNubMaterial;
        private static bool _emberNubMaterialBuilt;
        /// <summary>
        /// Spawn adds to this list and OnDestroy removes from it, so Live only lists vents that
        /// have not been destroyed.
        /// </summary>
        private static readonly List<SteamVent> _live = new List<SteamVent>(64);
        public static System.Collections.Generic.IReadOnlyList<SteamVent> Live { get { return _live; } }

        private void OnDestroy()
        {
            _live.Remove(this);
        }

        /// <summary>
        /// Spawn a vent parented under <paramref name="parent"/> at world-space
        /// <paramref name="xz"/>, settled onto the terrain with the sink margin
        /// (SurfaceAdhesion.Settle).
        /// </summary>
        public static SteamVent Spawn(Transform parent, ITerrain terrain, Vector3 xz, bool ember = false)
        {
            GameObject go = new GameObject(ember ? "SteamVentEmber" : "SteamVent");
            go.transform.SetParent(parent, false);

            // This is only the first placement; Settle below overwrites Y from a five-tap
            // footprint.
            float groundY = terrain.SampleAshSurface(xz.x, xz.z);
            go.transform.position = new Vector3(xz.x, groundY, xz.z);

            SteamVent vent = go.AddComponent<SteamVent>();
            // Build runs before registration and settling, so the particle system already exists
            // when the vent enters Live.
            vent.Build(ember);

            _live.Add(vent);

            // alignToSlope is false, so the upward emitter rotation from Build survives; Y becomes
            // the footprint minimum minus 0.6, e.g. taps of 10, 10.4, 9.8, 10.1 and 10.2 give 9.2.
            // A radius of 1.2 is below the diagonal threshold, so no diagonal taps are sampled.
            SurfaceAdhesion.Settle(go.transform, terrain, FootprintRadius, SinkMargin, false);

            return vent;
        }

        private void Build(bool ember)
        {
            _ember = ember;

            // Point the emitter's +Z straight up.
            transform.rotation = Quaternion.LookRotation(Vector3.up, Vector3.forward);

            // Adding a ParticleSystem also adds the ParticleSystemRenderer that is fetched further
            // down.
            ParticleSystem ps = gameObject.AddComponent<ParticleSystem>();

            ParticleSystem.MainModule main = ps.main;
            // World simulation keeps emitted puffs where they were released even if the vent's
            // transform moves later.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.playOnAwake = true;
            main.loop = true;
            main.maxParticles = MaxParticles;
            // Two-constant curves pick a random value between min and max for each particle.
            main.startLifetime = new ParticleSystem.MinMaxCurve(LifetimeMin, LifetimeMax);
            main.startSpeed = new ParticleSystem.MinMaxCurve(StartSpeedMin, StartSpeedMax);
            main.startSize = new ParticleSystem.MinMaxCurve(StartSizeMin, StartSizeMax);
            // With no gravity, the rise comes only from the start speed along the cone.
            main.gravityModifier = 0f;
            // Two colours give each particle a random start colour between them; the alpha range
            // is 0.50–0.70 in both variants.
            main.startColor = _ember
                ? new ParticleSystem.MinMaxGradient(EmberGreyMin, EmberGreyMax)
                : new ParticleSystem.MinMaxGradient(
                    new Color(GreyMin, GreyMin, GreyMin, 0.50f),
                    new Color(GreyMax, GreyMax, GreyMax, 0.70f));

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.enabled = true;
            emission.rateOverTime = EmissionRatePerSecond;

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;

            // Narrow cone along the emitter's +Z, which points up, so the steam rises.
            shape.angle = ConeAngle;
            shape.radius = ConeRadius;

            ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
            size.enabled = true;
            // Start size is multiplied by a curve from 0.6 to 2.4 over the particle's life, e.g. a
            // 5.5 particle grows from 3.3 to 13.2.
            size.size = new ParticleSystem.MinMaxCurve(
                1f,
                AnimationCurve.Linear(0f, 0.6f, 1f, 2.4f));

            ParticleSystem.ColorOverLifetimeModule color = ps.colorOverLifetime;
            color.enabled = true;
            // Alpha fades in to 0.6 at 15% of life and back to 0 at death; it multiplies the start
            // alpha, so a 0.70 particle peaks at 0.42.
            GradientAlphaKey[] alphaKeys =
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(0.6f, 0.15f),
                new GradientAlphaKey(0f, 1f)
            };
            // White colour keys leave the tint entirely to the start colour.
            GradientColorKey[] colorKeys =
            {
                new GradientColorKey(Color.white, 0f),
                new GradientColorKey(Color.white, 1f)
            };
            Gradient gradient = new Gradient();
            gradient.SetKeys(colorKeys, alphaKeys);
            color.color = new ParticleSystem.MinMaxGradient(gradient);

            ParticleSystemRenderer psr = GetComponent<ParticleSystemRenderer>();
            psr.renderMode = ParticleSystemRenderMode.Billboard;
            psr.shadowCastingMode = ShadowCastingMode.Off;
            psr.receiveShadows = false;
            // BuildSteamMaterial returns null when neither URP shader is found, and that null is
            // assigned here.
            psr.material = BuildSteamMaterial();

            ps.Play();

            // Ember vents get a glowing nub as a separate child object.
            if (_ember)
            {
                BuildEmberNub();
            }
        }

        private void BuildEmberNub()
        {
            // Without the shared material no nub object is created at all.
            Material emberMaterial = BuildEmberNubMaterial();
            if (emberMaterial == null)
            {
                return;
            }

            GameObject nub = new GameObject("EmberNub");
            nub.transform.SetParent(transform, false);
            // The inverse of the vent's world rotation cancels its upward-pointing emitter
            // rotation, so the nub's world rotation is identity and its cylinder Y axis points
            // world up.
            nub.transform.localRotation = Quaternion.Inverse(transform.rotation) * Quaternion.identity;
            // The offset is rotated the same way, so it moves along world up; 0.35 is half of
            // EmberNubHeight.
            nub.transform.localPosition = Quaternion.Inverse(transform.rotation) *
                                          new Vector3(0f, 0.35f, 0f);

            // Each ember vent builds its own cylinder mesh.
            Mesh nubMesh = PrimitiveMeshFactory.BuildCylinderY(EmberNubRadius, EmberNubHeight, EmberNubSides);
            nub.AddComponent<MeshFilter>().sharedMesh = nubMesh;

            MeshRenderer nubRenderer = nub.AddComponent<MeshRenderer>();
            nubRenderer.shadowCastingMode = ShadowCastingMode.Off;
            nubRenderer.receiveShadows = false;
            nubRenderer.sharedMaterial = emberMaterial;
        }

        // Transparent, alpha-blended, double-sided URP particle material with a procedural
        // soft puff texture; falls back to URP Unlit.
        private static Material BuildSteamMaterial()
        {
            // The particle shader is tried first; plain URP Unlit is the fallback, and the method
            // gives up with null if both are missing.
            Shader shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (shader == null)
            {
                Debug.LogError("[Cinder] URP Particles/Unlit shader not found for steam vents; falling back to Unlit.");
                shader = Shader.Find("Universal Render Pipeline/Unlit");
                if (shader == null)
                {
                    Debug.LogError("[Cinder] URP Unlit shader not found either; steam vent left without a material.");
                    return null;
                }
            }

            Material mat = new Material(shader)
            {
                hideFlags = HideFlags.HideAndDontSave,
                name = "SteamVentMat"
            };

            // _Surface 1 selects transparent, _Blend 0 selects alpha blending, and the blend
            // factors give standard SrcAlpha/OneMinusSrcAlpha blending; depth writes are off and
            // culling is off, so both faces draw.
            mat.SetFloat("_Surface", 1f);
            mat.SetFloat("_Blend", 0f);
            mat.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            mat.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
            mat.SetFloat("_ZWrite", 0f);
            mat.SetFloat("_Cull", (float)CullMode.Off);
            // The keywords are set by hand to match the float properties above, because only
            // setting properties does not switch the shader variant.
            mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            mat.DisableKeyword("_ALPHATEST_ON");
            mat.EnableKeyword("_ALPHABLEND_ON");
            // The material is placed in the transparent queue so it draws after opaque geometry.
            mat.renderQueue = (int)RenderQueue.Transparent;

            // The texture is assigned both as mainTexture and as URP's _BaseMap, with a white base
            // colour so the texture alpha shapes each puff.
            Texture2D puff = BuildSoftPuffTexture(ProceduralTexSize);
            mat.mainTexture = puff;
            mat.SetTexture("_BaseMap", puff);
            mat.SetColor("_BaseColor", Color.white);

            return mat;
        }

        private static Material BuildEmberNubMaterial()
        {
            if (_emberNubMaterialBuilt)
            {
                return _emberNubMaterial;
            }
            // The flag is set before the shader lookup, so a failed lookup is not retried.
            _emberNubMaterialBuilt = true;

            Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null)
            {
                Debug.LogError("[Cinder] URP Unlit shader not found; ember vent rock nub material unavailable.");
                return null;
            }

            Material mat = new Material(shader)
            {
                name = "SteamVentEmberNub",
                hideFlags = HideFlags.HideAndDontSave
            };

            // Flat glowing colour.
            mat.SetColor("_BaseColor", EmberNubEmissive);
            _emberNubMaterial = mat;
            return _emberNubMaterial;
        }

        // Soft puff: radial alpha falloff so the billboards read as continuous steam with
        // no visible quad edge.
        private static Texture2D BuildSoftPuffTexture(int size)
        {
            // Clamp keeps the transparent border from wrapping into the opposite edge; no mip
            // chain is created.
            Texture2D puff = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "SteamVentSoftPuff",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };

            // For size 32, half is 15.5, the exact centre between the two middle pixels.
            float half = (size - 1) * 0.5f;
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - half;
                    float dy = y - half;
                    // r is 0 at the centre and 1 at the edge midpoints; corners exceed 1 and clamp
                    // to alpha 0.
                    float r = Mathf.Sqrt(dx * dx + dy * dy) / half;
                    // Power falloff to feather the edges — no hard disc.
                    float a = Mathf.Pow(1f - Mathf.Clamp01(r), 1.6f);
                    // For example, r = 0.5 gives 0.5^1.6 ≈ 0.33, which rounds to alpha 84.
                    byte alpha = (byte)Mathf.RoundToInt(a * 255f);
                    // RGB stays white, so the particle start colour sets the tint.
                    pixels[y * size + x] = new Color32(255, 255, 255, alpha);
                }
            }

            puff.SetPixels32(pixels);
            // Uploads the pixels without generating mipmaps and keeps the texture readable.
            puff.Apply(false, false);
            return puff;
        }

        // Warm steam tint for ember vents.
        private static readonly Color EmberGreyMin = new Color(0.75f, 0.42f, 0.22f, 0.50f);
        /// <summary>
        /// The warm tints keep the same 0.50–0.70 alpha range as the grey steam.
        /// </summary>
        private static readonly Color EmberGreyMax = new Color(0.90f, 0.55f, 0.30f, 0.70f);
        // HDR colour so the nub glows.
        private static readonly Color EmberNubEmissive = new Color(1.4f, 0.55f, 0.15f);
    }
}
