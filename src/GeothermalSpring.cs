/*
 * Builds and runs the warm-water landmark that ends a run. Spawn picks a fixed XZ beyond the
 * volcano centre, samples the ash height and calls Init, which builds a sunken water disc, an
 * additive glow ribbon, a sloped shore ring, a steam column and a point light, then registers the
 * site with the world registry and the wyrm. The disc, ribbon and shore all read one jittered
 * radius array, so their edges line up. Each frame Update pulses the pool colour and checks
 * whether the grounded wyrm head is inside the pool circle, ending the run only once. The
 * rim-glow, shore and steam materials are cached statically and shared, while each pool gets its
 * own material because Update recolours it.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Cinder
{
    /// <summary>
    /// A natural pool of warm water, the end-of-run landmark. <c>Spawn</c> places it on the
    /// ash surface 50 units out from the volcano centre and settles the geometry onto the
    /// terrain via <see cref="SurfaceAdhesion"/>. The wyrm reaching it ends the run through
    /// <see cref="RunFlow.ReachEnding"/>. The pool uses the shared
    /// <c>Cinder/ResourceWater</c> surface and is registered in the world registry with a
    /// warm sense cue. A dark shore and a warm-glow ribbon frame it, and a steam column
    /// plus a point light mark it from a distance.
    /// </summary>
    public sealed class GeothermalSpring : MonoBehaviour
    {
        /// <summary>
        /// Nominal pool radius. It scales the jittered rim radii and is also the fixed radius of
        /// the contact test, so one change affects both the look and the trigger.
        /// </summary>
        private const float PoolRadius = 16f;
        private const float RimNoiseRatio = 0.15f; // fraction of PoolRadius the organic rim shifts by
        private const int RingSegments = 20;
        /// <summary>
        /// The basin floor sits this far below the host origin. The disc, the ribbon lift, the
        /// inner edge of the shore and the water shader's _BasinDepth all use it.
        /// </summary>
        private const float SinkDepth = 1f;
        private const float ShoreWidth = 1.5f; // horizontal depth of the dark shore ring
        private const float RimGlowWidthRatio = 0.12f; // fraction of the radius the ribbon covers
        private const float RimGlowWidthMin = 0.4f;
        private const float RimGlowLift = 0.02f; // how far above the surface the ribbon floats

        private const float RippleAmplitude = 0.1f;
        private const float RippleSpeed = 0.35f;

        private const float SteamEmissionRate = 5f;
        private const float SteamLifetimeMin = 5f;
        private const float SteamLifetimeMax = 8f;
        private const float SteamStartSpeedMin = 1.6f;
        private const float SteamStartSpeedMax = 2.4f;
        private const float SteamStartSizeMin = 2f;
        private const float SteamStartSizeMax = 4.5f;
        private const int SteamMaxParticles = 60;
        private const int SteamProceduralTexSize = 32;
        private const float SteamConeAngle = 10f;
        private const float SteamConeRadius = 8f;

        private const float GlowLightRange = 40f;
        private const float GlowLightIntensity = 2.2f;
        private const float GlowLightHeight = 3f;

        private const float SensePeriod = 2.4f;
        private const float SenseJitter = 0.1f;
        private const float SenseLoudness = 0.6f;

        /// <summary>
        /// Passed to SurfaceAdhesion.Settle along with SinkMargin. This radius matches PoolRadius.
        /// </summary>
        private const float FootprintRadius = 16f;
        private const float SinkMargin = 0.4f;

        private WyrmController _wyrm;
        /// <summary>
        /// Spawn XZ, kept separately from the transform so the contact test and the rim noise seed
        /// do not move when Settle adjusts the host.
        /// </summary>
        private Vector2 _xz;
        /// <summary>
        /// Ripple phase taken from the position, so different springs pulse out of step. At the
        /// default site, 291.36 * 0.054 ≈ 15.73, and mod 2π that is ≈ 3.17 rad.
        /// </summary>
        private float _phaseSeed;
        private Material _poolMat;
        /// <summary>
        /// Latches after the first contact so RunFlow.ReachEnding is called once per spring.
        /// </summary>
        private bool _triggered;

        // The spring-bubble voice, anchored at this site.
        private const string VoiceBank = "ambient/spring";
        private const float VoiceMinDistance = 8f;
        private const float VoiceMaxDistance = 90f; // wide, so the site reads from a distance
        private const float VoiceVolume = 0.7f;

        /// <summary>
        /// World XZ of the spring: 50 units beyond the volcano centre, along the direction
        /// from the world origin to that centre.
        /// </summary>
        public static Vector2 ComputeRimXZ()
        {
            // The centre is the constant (256, 256). It normalises to about (0.707, 0.707), so the
            // spring lands at about (291.36, 291.36).
            Vector2 center = new Vector2(256f, 256f);
            // Guards against normalising a zero vector. A centre at the origin would fall back to
            // pushing the spring out along +X.
            Vector2 dir = center.sqrMagnitude > 1e-6f ? center.normalized : new Vector2(1f, 0f);
            return center + dir * 50f;
        }

        /// <summary>
        /// Creates the landmark under <paramref name="parent"/> at <see cref="ComputeRimXZ"/>,
        /// settles the basin onto the terrain via <see cref="SurfaceAdhesion.Settle"/>,
        /// attaches its ambient voice and registers the run-ending site with the wyrm.
        /// </summary>
        public static GeothermalSpring Spawn(Transform parent, ITerrain terrain, WyrmController wyrm)
        {
            var host = new GameObject("GeothermalSpring");
            // Passing false keeps local values, and the next lines set the world position
            // directly.
            host.transform.SetParent(parent, false);

            Vector2 xz = ComputeRimXZ();
            // With no terrain the spring sits at height 0, and the Settle step below is skipped.
            float groundY = terrain != null ? terrain.SampleAshSurface(xz.x, xz.y) : 0f;
            host.transform.position = new Vector3(xz.x, groundY, xz.y);

            var spring = host.AddComponent<GeothermalSpring>();
            // Init runs before Settle, so every child mesh, light and particle system already
            // exists and moves with the host when Settle adjusts it.
            spring.Init(wyrm, xz);

            if (terrain != null)
            {
                SurfaceAdhesion.Settle(host.transform, terrain, FootprintRadius, SinkMargin);
            }

            LandmarkVoice.Attach(host.transform, VoiceBank, VoiceMinDistance, VoiceMaxDistance,
                VoiceVolume);

            return spring;
        }

        private void Init(WyrmController wyrm, Vector2 xz)
        {
            _wyrm = wyrm;
            _xz = xz;
            // The modulo keeps the seed inside one sine period. The result feeds the Update
            // ripple.
            _phaseSeed = (xz.x * 0.023f + xz.y * 0.031f) % (Mathf.PI * 2f);

            Build();
            // Registered with the spring's transform. OnDestroy removes it with the same
            // transform, so the two calls must stay paired.
            WorldRegistry.Register(transform, SensePeriod, SenseJitter, SenseLoudness, SenseTint);

            // The null-conditional call lets a spring be spawned without a wyrm. In that case
            // CheckContact also returns early every frame.
            wyrm?.NotifyGeothermalSpring(transform);
        }

        /// <summary>
        /// Base colour of the pool surface, modulated by the ripple in <c>Update</c>.
        /// </summary>
        private static readonly Color SpringBase = new Color(0.5f, 0.32f, 0.18f);

        /// <summary>
        /// Warm pale-amber colour of the additive rim-glow ribbon.
        /// </summary>
        private static readonly Color RimAccentColor = new Color(1.0f, 0.82f, 0.55f, 0.4f);

        private void Build()
        {
            // One radius array is shared by the disc, the glow ribbon and the shore, so the water
            // edge, glow and shore meet at the same jittered rim.
            float[] radii = BuildRimRadii(_xz);

            // Surface disc.
            Mesh discMesh = BuildSurfaceDiscMesh(radii);
            var surfaceHost = new GameObject("SpringSurface");
            surfaceHost.transform.SetParent(transform, false);
            var surfaceMf = surfaceHost.AddComponent<MeshFilter>();
            surfaceMf.sharedMesh = discMesh;
            var surfaceMr = surfaceHost.AddComponent<MeshRenderer>();
            // The water and the ribbon neither cast nor receive shadows. The shore below receives
            // shadows and keeps its renderer's default shadow casting.
            surfaceMr.shadowCastingMode = ShadowCastingMode.Off;
            surfaceMr.receiveShadows = false;

            _poolMat = BuildPoolMaterial();
            // When no shader is found the renderer keeps its default material. Update also skips
            // the ripple because _poolMat stays null.
            if (_poolMat != null) surfaceMr.sharedMaterial = _poolMat;

            // Warm pale-amber rim-glow ribbon.
            Mesh rimGlowMesh = BuildRimGlowMesh(radii);
            var rimGlowHost = new GameObject("RimGlow");
            rimGlowHost.transform.SetParent(transform, false);
            var rimGlowMf = rimGlowHost.AddComponent<MeshFilter>();
            rimGlowMf.sharedMesh = rimGlowMesh;
            var rimGlowMr = rimGlowHost.AddComponent<MeshRenderer>();
            rimGlowMr.shadowCastingMode = ShadowCastingMode.Off;
            rimGlowMr.receiveShadows = false;

            Material rimGlowMat = BuildRimGlowMaterial();
            if (rimGlowMat != null) rimGlowMr.sharedMaterial = rimGlowMat;

            // Dark spring-side shore ring.
            Mesh shoreMesh = BuildShoreMesh(radii);
            var shoreHost = new GameObject("WarmShore");
            shoreHost.transform.SetParent(transform, false);
            var shoreMf = shoreHost.AddComponent<MeshFilter>();
            shoreMf.sharedMesh = shoreMesh;
            var shoreMr = shoreHost.AddComponent<MeshRenderer>();
            shoreMr.receiveShadows = true;

            Material shoreMat = BuildShoreMaterial();
            if (shoreMat != null) shoreMr.sharedMaterial = shoreMat;

            BuildSteamColumn();
            BuildGlowLight();
        }

        private static readonly Color ShoreColor = new Color(0.14f, 0.1f, 0.07f);

        /// <summary>
        /// Per-vertex rim radii jittered by <see cref="ValueNoise"/> so the pool edge reads
        /// as organic rather than a perfect ring.
        /// </summary>
        private float[] BuildRimRadii(Vector2 xz)
        {
            // Holds one entry more than the segment count. The last index wraps to noise input 0,
            // so radii[RingSegments] equals radii[0] and the ring meshes close without a seam.
            var radii = new float[RingSegments + 1];
            int noiseSeed = CinderConfig.Seed + Mathf.RoundToInt(xz.x * 3f) + Mathf.RoundToInt(xz.y * 7f) + 5000;
            for (int i = 0; i <= RingSegments; i++)
            {
                // Samples five noise units around the ring at a fixed second coordinate. The seed
                // mixes the config seed with the rounded position, so each site has its own stable
                // outline.
                float noise = ValueNoise.Sample((i % RingSegments) / (float)RingSegments * 5f, 0.5f, noiseSeed);
                // Maps noise around 0.5 to a factor of 1 ± 0.15. For noise from 0 to 1 the radius
                // spans 13.6 to 18.4.
                radii[i] = PoolRadius * (1f + (noise - 0.5f) * 2f * RimNoiseRatio);
            }
            return radii;
        }

        private static Mesh BuildSurfaceDiscMesh(float[] radii)
        {
            int rs = RingSegments;
            // Vertex 0 is the centre, followed by one vertex per segment. The disc reads only
            // radii[0..RingSegments-1] because it closes through the modulo below.
            var positions = new Vector3[rs + 1];
            positions[0] = new Vector3(0f, -SinkDepth, 0f);
            for (int i = 0; i < rs; i++)
            {
                float t = i / (float)rs;
                float angle = t * Mathf.PI * 2f;
                float r = radii[i];
                positions[i + 1] = new Vector3(Mathf.Cos(angle) * r, -SinkDepth, Mathf.Sin(angle) * r);
            }

            var triangles = new int[rs * 3];
            int tri = 0;
            for (int i = 0; i < rs; i++)
            {
                // The last triangle wraps back to ring vertex 1. Ordering each triangle centre,
                // next, current makes it wind clockwise when seen from above, which Unity treats
                // as the front face.
                int next = (i + 1) % RingSegments;
                triangles[tri++] = 0;
                triangles[tri++] = next + 1;
                triangles[tri++] = i + 1;
            }

            var mesh = new Mesh { name = "GeothermalSpringDisc" };
            mesh.SetVertices(positions);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private Mesh BuildRimGlowMesh(float[] radii)
        {
            int rs = RingSegments;
            // Uses the larger of 0.4 and 16 * 0.12, so the ribbon is 1.92 wide at the current
            // radius.
            float ribbonWidth = Mathf.Max(RimGlowWidthMin, PoolRadius * RimGlowWidthRatio);
            // Sits 0.02 above the disc at -0.98, so the transparent ribbon draws over the water
            // instead of sharing its depth.
            float liftY = -SinkDepth + RimGlowLift;

            // Two rows of RingSegments+1 vertices, inner first and outer second. Index i of the
            // inner row pairs with index RingSegments+1+i of the outer row.
            var positions = new Vector3[(rs + 1) * 2];
            for (int i = 0; i <= rs; i++)
            {
                // The last vertex reuses angle 0. Together with the duplicated last radius, it
                // closes the ring without a modulo in the triangle loop.
                int wrapped = i % RingSegments;
                float t = wrapped / (float)rs;
                float angle = t * Mathf.PI * 2f;
                float outer = radii[i];
                // Clamped at 0, so a very wide ribbon collapses inward to the centre instead of
                // crossing it.
                float inner = Mathf.Max(0f, outer - ribbonWidth);
                positions[i] = new Vector3(Mathf.Cos(angle) * inner, liftY, Mathf.Sin(angle) * inner);
                positions[(rs + 1) + i] = new Vector3(Mathf.Cos(angle) * outer, liftY, Mathf.Sin(angle) * outer);
            }

            var triangles = new int[rs * 6];
            int triIdx = 0;
            for (int i = 0; i < rs; i++)
            {
                // Each segment is a quad split into two triangles: inner-current, outer-next,
                // outer-current and inner-current, inner-next, outer-next.
                int i0 = i, i1 = i + 1;
                int o0 = (rs + 1) + i, o1 = (rs + 1) + i + 1;
                triangles[triIdx++] = i0;
                triangles[triIdx++] = o1;
                triangles[triIdx++] = o0;
                triangles[triIdx++] = i0;
                triangles[triIdx++] = i1;
                triangles[triIdx++] = o1;
            }

            var mesh = new Mesh { name = "GeothermalSpringRimGlow" };
            mesh.SetVertices(positions);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Dark, opaque spring-side shore ring - slopes from the basin floor at the rim up
        /// to ground level <see cref="ShoreWidth"/> further out.
        /// </summary>
        private static Mesh BuildShoreMesh(float[] radii)
        {
            int rs = RingSegments;
            var positions = new Vector3[(rs + 1) * 2];
            for (int i = 0; i <= rs; i++)
            {
                int wrapped = i % RingSegments;
                float t = wrapped / (float)rs;
                float angle = t * Mathf.PI * 2f;
                float inner = radii[i];
                // The outer edge lies ShoreWidth beyond the jittered rim at host height 0. The
                // inner edge sits at the basin floor, so each quad slopes up by SinkDepth over 1.5
                // units.
                float outer = inner + ShoreWidth;
                positions[i] = new Vector3(Mathf.Cos(angle) * inner, -SinkDepth, Mathf.Sin(angle) * inner);
                positions[(rs + 1) + i] = new Vector3(Mathf.Cos(angle) * outer, 0f, Mathf.Sin(angle) * outer);
            }

            var triangles = new int[rs * 6];
            int triIdx = 0;
            for (int i = 0; i < rs; i++)
            {
                int i0 = i, i1 = i + 1;
                int o0 = (rs + 1) + i, o1 = (rs + 1) + i + 1;
                triangles[triIdx++] = i0;
                triangles[triIdx++] = o1;
                triangles[triIdx++] = o0;
                triangles[triIdx++] = i0;
                triangles[triIdx++] = i1;
                triangles[triIdx++] = o1;
            }

            var mesh = new Mesh { name = "GeothermalSpringShore" };
            mesh.SetVertices(positions);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private void Update()
        {
            if (_poolMat != null)
            {
                // Oscillates the colour factor between 0.9 and 1.1. At speed 0.35 one full cycle
                // takes about 18 seconds.
                float ripple = 1f + Mathf.Sin(Time.time * RippleSpeed + _phaseSeed) * RippleAmplitude;
                // Writes to this instance's own material. The shared cached materials are never
                // changed per frame.
                _poolMat.SetColor("_BaseColor", SpringBase * ripple);
            }

            CheckContact();
        }

        /// <summary>
        /// Ends the run once, when the wyrm's head is within the pool radius and the wyrm
        /// is not airborne.
        /// </summary>
        private void CheckContact()
        {
            // Returns early once the run has ended or when no wyrm was given. An airborne wyrm can
            // pass over the pool without triggering the ending.
            if (_triggered || _wyrm == null) return;
            if (_wyrm.Depth == DepthState.Airborne) return;

            Vector3 head = _wyrm.HeadPosition;
            float dx = head.x - _xz.x;
            float dz = head.z - _xz.y;
            // Compares squared XZ distance against 16² = 256 from the spawn point, ignoring height
            // and the jittered rim. An offset of (10, 10) gives 200 and triggers, while (12, 12)
            // gives 288 and does not.
            if (dx * dx + dz * dz > PoolRadius * PoolRadius) return;

            // Set before the ending call, so the ending cannot fire a second time from later
            // frames.
            _triggered = true;
            RunFlow.ReachEnding();
        }

        private static Material BuildPoolMaterial()
        {
            // Falls back to URP Unlit when the custom water shader is missing. The fallback still
            // takes _BaseColor, so the ripple keeps working.
            Shader shader = Shader.Find("Cinder/ResourceWater")
                            ?? Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null)
            {
                Debug.LogError("[Cinder] Water shader not found; geothermal spring material unavailable.");
                return null;
            }

            // Built fresh for every spring and not cached, because Update recolours it per
            // instance. HideAndDontSave keeps it out of the hierarchy and out of saved scenes.
            var mat = new Material(shader)
            {
                name = "GeothermalSpringSurface",
                hideFlags = HideFlags.HideAndDontSave
            };
            mat.SetColor("_BaseColor", SpringBase);

            // Only the water shader exposes these properties; the fallback shader skips them.
            if (mat.HasProperty("_Shape"))
            {
                mat.SetFloat("_Shape", 1f);
                mat.SetFloat("_Pool", 1f);
                mat.SetFloat("_Fill", 1f);
                mat.SetFloat("_BasinDepth", SinkDepth);
                mat.SetFloat("_Gloss", 0.8f);
                // A cull value of 0 draws both faces of the disc.
                mat.SetFloat("_Cull", 0f);
            }
            return mat;
        }

        private static Material _rimGlowMaterial;
        private static bool _rimGlowMaterialBuilt;

        private static Material BuildRimGlowMaterial()
        {
            // The built flag is set even when the lookup fails, so a missing shader is logged
            // once. Later calls then return the cached null, and that spring's ribbon keeps its
            // default material.
            if (_rimGlowMaterialBuilt) return _rimGlowMaterial;
            _rimGlowMaterialBuilt = true;

            Shader urpUnlit = Shader.Find("Universal Render Pipeline/Unlit");
            if (urpUnlit == null)
            {
                Debug.LogError("[Cinder] URP Unlit shader not found; geothermal spring rim glow unavailable.");
                return null;
            }

            var mat = new Material(urpUnlit)
            {
                name = "GeothermalSpringRimGlow",
                hideFlags = HideFlags.HideAndDontSave
            };
            mat.SetColor("_BaseColor", RimAccentColor);
            // URP Unlit carries no emission - additive transparency provides the glow.
            mat.SetFloat("_Surface", 1f);
            mat.SetFloat("_Blend", 2f);
            mat.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            mat.SetFloat("_DstBlend", (float)BlendMode.One);
            // Depth writes are off, so the ribbon does not hide the water or steam drawn after it.
            mat.SetFloat("_ZWrite", 0f);
            mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            mat.DisableKeyword("_ALPHATEST_ON");
            mat.EnableKeyword("_ALPHABLEND_ON");
            // Queue 3000 places it in the transparent range, so it draws after the opaque shore
            // and terrain.
            mat.renderQueue = 3000;
            _rimGlowMaterial = mat;
            return _rimGlowMaterial;
        }

        private static Material _shoreMaterial;
        private static bool _shoreMaterialBuilt;

        private static Material BuildShoreMaterial()
        {
            // Cached like the rim-glow material: one shared Lit material for every shore, and a
            // missing shader is logged only once.
            if (_shoreMaterialBuilt) return _shoreMaterial;
            _shoreMaterialBuilt = true;

            Shader urpLit = Shader.Find("Universal Render Pipeline/Lit");
            if (urpLit == null)
            {
                Debug.LogError("[Cinder] URP Lit shader not found; geothermal spring shore unavailable.");
                return null;
            }

            var mat = new Material(urpLit)
            {
                name = "GeothermalSpringShore",
                hideFlags = HideFlags.HideAndDontSave
            };
            mat.SetColor("_BaseColor", ShoreColor);
            mat.SetFloat("_Smoothness", 0.3f);
            _shoreMaterial = mat;
            return _shoreMaterial;
        }

        /// <summary>
        /// The warm steam column - a world-space <see cref="ParticleSystem"/> emitting from
        /// a narrow upward cone, with puffs that grow and fade over their lifetime.
        /// </summary>
        private void BuildSteamColumn()
        {
            Material steamMat = GetOrBuildSteamMaterial();
            if (steamMat == null) return;

            var hostObject = new GameObject("Steam");
            hostObject.transform.SetParent(transform, false);
            // Turns the local +Z axis to world up. The cone shape emits along local +Z, so the
            // column rises.
            hostObject.transform.rotation = Quaternion.LookRotation(Vector3.up, Vector3.forward);

            var ps = hostObject.AddComponent<ParticleSystem>();

            var main = ps.main;
            // World simulation keeps released puffs in place if the host moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.playOnAwake = true;
            main.loop = true;
            // At 5 puffs per second and at most 8 seconds of life, about 40 puffs are alive at
            // once, which stays under the cap of 60.
            main.maxParticles = SteamMaxParticles;
            main.startLifetime = new ParticleSystem.MinMaxCurve(SteamLifetimeMin, SteamLifetimeMax);
            main.startSpeed = new ParticleSystem.MinMaxCurve(SteamStartSpeedMin, SteamStartSpeedMax);
            main.startSize = new ParticleSystem.MinMaxCurve(
                SteamStartSizeMin, SteamStartSizeMax);
            main.gravityModifier = 0f;
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.95f, 0.85f, 0.75f, 0.45f),
                new Color(1f, 0.92f, 0.82f, 0.65f));

            var emission = ps.emission;
            emission.enabled = true;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(SteamEmissionRate);

            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = SteamConeAngle;
            // Emits from an 8-unit base, half the pool radius, with a 10° spread.
            shape.radius = SteamConeRadius;

            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Multiplies the start size from 0.6 to 2.2 over each puff's life. A puff starting at
            // size 2 grows from 1.2 to 4.4.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 2.2f));

            var colOverLife = ps.colorOverLifetime;
            colOverLife.enabled = true;
            // Puffs fade in to 0.6 alpha by 15% of their life, then fade out to zero. This
            // multiplies the start colour's own 0.45 to 0.65 alpha.
            var alphaKeys = new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(0.6f, 0.15f),
                new GradientAlphaKey(0f, 1f)
            };
            var colorKeys = new[]
            {
                new GradientColorKey(Color.white, 0f),
                new GradientColorKey(Color.white, 1f)
            };
            var fadeGradient = new Gradient();
            fadeGradient.SetKeys(colorKeys, alphaKeys);
            colOverLife.color = new ParticleSystem.MinMaxGradient(fadeGradient);

            ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.material = steamMat;
        }

        private void BuildGlowLight()
        {
            var lightObject = new GameObject("WarmGlow");
            lightObject.transform.SetParent(transform, false);
            // Placed 3 units above the host origin, with a 40-unit range that reaches well beyond
            // the 16-unit pool.
            lightObject.transform.localPosition = new Vector3(0f, GlowLightHeight, 0f);

            Light light = lightObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = GlowLightColor;
            light.intensity = GlowLightIntensity;
            light.range = GlowLightRange;
            light.shadows = LightShadows.None;
        }

        private static readonly Color GlowLightColor = new Color(1f, 0.75f, 0.5f);

        private static Material _steamMaterial;
        private static bool _steamMaterialBuilt;

        private static Material GetOrBuildSteamMaterial()
        {
            // The flag is set before the lookup, so a failure on both shaders is cached as null.
            // BuildSteamColumn then skips the steam entirely.
            if (_steamMaterialBuilt) return _steamMaterial;
            _steamMaterialBuilt = true;

            Shader shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (shader == null)
            {
                Debug.LogError("[Cinder] URP Particles/Unlit shader not found; geothermal spring steam degraded.");
                // If the particle shader is missing, the error is logged and plain URP Unlit is
                // tried before giving up.
                shader = Shader.Find("Universal Render Pipeline/Unlit");
                if (shader == null) return null;
            }

            var mat = new Material(shader)
            {
                hideFlags = HideFlags.HideAndDontSave,
                name = "GeothermalSpringSteamMat"
            };
            // Uses standard alpha blending, unlike the additive rim glow. Culling is off so the
            // billboards show from both sides, and depth writes are off so overlapping puffs
            // layer.
            mat.SetFloat("_Surface", 1f);
            mat.SetFloat("_Blend", 0f);
            mat.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            mat.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
            mat.SetFloat("_ZWrite", 0f);
            mat.SetFloat("_Cull", (float)CullMode.Off);
            mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            mat.DisableKeyword("_ALPHATEST_ON");
            mat.EnableKeyword("_ALPHABLEND_ON");
            mat.renderQueue = 3000;

            Texture2D tex = BuildSoftPuffTexture(SteamProceduralTexSize);
            // The puff texture is assigned both as mainTexture and as _BaseMap, the property URP
            // shaders sample.
            mat.mainTexture = tex;
            mat.SetTexture("_BaseMap", tex);
            mat.SetColor("_BaseColor", Color.white);

            _steamMaterial = mat;
            return _steamMaterial;
        }

        private static Texture2D BuildSoftPuffTexture(int size)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                name = "GeothermalSpringSoftPuff"
            };

            // The centre is at (size-1)/2, 15.5 for 32 pixels. Distance is normalised by that
            // value, so the alpha reaches zero at the edge midpoints and stays zero in the
            // corners.
            float center = (size - 1) * 0.5f;
            float maxDist = center;
            var pixels = new Color32[size * size];

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - center;
                    float dy = y - center;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy) / maxDist;
                    float u = Mathf.Clamp01(dist);
                    // Alpha falls off as (1 - u) raised to 1.6. At half the radius that is about
                    // 0.33, stored as byte 84, and the centre is about 255.
                    float alpha = Mathf.Pow(1f - u, SteamStartSpeedMin);
                    byte a = (byte)Mathf.RoundToInt(alpha * 255f);
                    pixels[y * size + x] = new Color32(255, 255, 255, a);
                }
            }

            tex.SetPixels32(pixels);
            // Mipmaps are not recalculated, and the pixel data stays readable on the CPU.
            tex.Apply(false, false);
            return tex;
        }

        private void OnDestroy()
        {
            // Removes the entry that Init registered, so the registry holds no stale transform
            // after the spring is destroyed.
            WorldRegistry.Unregister(transform);
        }

        private static readonly Color SenseTint = new Color(1f, 0.8f, 0.55f);
    }
}
