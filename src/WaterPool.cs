/*
 * Builds and tracks circular water pools set into the terrain. Spawn places a pool on the ash
 * surface and registers it. Build then creates four children: a sunken surface disc, a rim accent
 * ring, a sloped shore ring and a mist particle emitter. The disc, ring and shore all follow one
 * noisy rim profile. A static registry of live pools and their radii, kept in step by Awake,
 * SetRadius and OnDestroy, answers PointInAnyPool queries. Update pulses the colour of each pool's
 * own surface material, while the rim, shore and mist materials are built once and shared by all
 * pools.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Cinder;

namespace Cinder
{
    public sealed class WaterPool : MonoBehaviour
    {
        /// <summary>
        /// Read-only view of the registry; an entry can be a destroyed pool that still tests equal
        /// to null, so callers should skip nulls as PointInAnyPool does.
        /// </summary>
        public static IReadOnlyList<WaterPool> Live => _live;

        private const float RimNoiseRatio    = 0.15f;
        /// <summary>
        /// Number of angular steps around the rim; every mesh and the rim radius array are sized
        /// from this.
        /// </summary>
        private const int   RingSegments     = 20;
        /// <summary>
        /// The surface sits this far below the pool origin, and the shore slopes up from that depth
        /// to ground level.
        /// </summary>
        private const float SinkDepth        = 1f;
        private const float ShoreWidth       = 1.5f;
        private const float RimGlowWidthRatio = 0.12f;
        private const float RimGlowWidthMin  = 0.4f;
        private const float RimGlowLift      = 0.02f;
        private const float RippleAmplitude  = 0.12f;
        private const float RippleSpeed      = 0.45f;
        private const float MistEmissionRate = 2.5f;
        private const float MistLifetimeMin  = 4f;
        private const float MistLifetimeMax  = 7f;
        private const float MistSpeedMin     = 0.08f;
        private const float MistSpeedMax     = 0.22f;
        private const float MistSizeMin      = 1.2f;
        private const float MistSizeMax      = 2.4f;
        private const int   MistMaxParticles = 20;
        private const int   MistProceduralTexSize = 24;

        private float _radius = 1f;
        private Vector2 _xz;
        private float _phaseSeed;
        private Material _poolMat;
        /// <summary>
        /// Meshes created by this instance and destroyed with it in OnDestroy.
        /// </summary>
        private readonly List<Mesh> _meshes = new List<Mesh>(3);

        private static readonly Color WaterBase      = new Color(0.06f, 0.1f, 0.14f);
        private static readonly Color RimAccentColor = new Color(0.55f, 0.85f, 1f, 0.35f);
        private static readonly Color ShoreColor     = new Color(0.05f, 0.055f, 0.06f);
        private static readonly Color MistColorLo    = new Color(0.75f, 0.85f, 0.92f, 0.08f);
        private static readonly Color MistColorHi    = new Color(0.85f, 0.92f, 0.97f, 0.16f);

        private const string VoiceBank = "ambient/water";
        private const float VoiceMinDistance = 5f;
        private const float VoiceMaxDistance = 60f;
        private const float VoiceVolume = 0.5f;

        /// <summary>
        /// Shared materials cached across all pools; each flag records that a build was attempted,
        /// so a failed build is not retried and its null is returned from then on.
        /// </summary>
        private static Material _rimGlowMaterial;
        private static bool _rimGlowMaterialBuilt;
        private static Material _shoreMaterial;
        private static bool _shoreMaterialBuilt;
        private static Material _mistMaterial;
        private static bool _mistMaterialBuilt;

        /// <summary>
        /// Parallel to _live: index i holds the radius of _live[i], so both lists must be added to
        /// and removed from at the same index.
        /// </summary>
        private static readonly List<WaterPool> _live = new List<WaterPool>(8);
        private static readonly List<float> _liveRadius = new List<float>(8);

        /// <summary>
        /// Order matters here: AddComponent runs Awake, which registers the pool with the default
        /// radius of 1. SetRadius then finds it and overwrites that radius. Build must come after
        /// both, because it reads _xz and _radius.
        /// </summary>
        public static WaterPool Spawn(Transform parent, ITerrain terrain, RunPersistence.WaterCell cell)
        {
            var go = new GameObject("WaterPool");
            // Parenting without keeping world position, then setting a world position, puts the
            // pool origin exactly on the sampled ash surface.
            go.transform.SetParent(parent, false);
            float surface = terrain.SampleAshSurface(cell.x, cell.z);
            go.transform.position = new Vector3(cell.x, surface, cell.z);
            var wp = go.AddComponent<WaterPool>();
            wp._xz = new Vector2(cell.x, cell.z);
            wp.SetRadius(cell.radius);
            wp.Build();
            // Adds the looping ambient water sound, using this class's bank name, distance range
            // and volume constants.
            LandmarkVoice.Attach(go.transform, VoiceBank, VoiceMinDistance, VoiceMaxDistance, VoiceVolume);
            return wp;
        }

        /// <summary>
        /// Tests only the horizontal XZ distance to each pool centre against its clamped nominal
        /// radius, ignoring height. For a pool at (10, 4) with radius 3, point (12, y, 6) gives 2²
        /// + 2² = 8 ≤ 9 and returns true. The drawn rim can sit up to 15% inside or outside this
        /// circle.
        /// </summary>
        public static bool PointInAnyPool(Vector3 p)
        {
            for (int i = 0; i < _live.Count; i++)
            {
                var wp = _live[i];
                if (wp == null) continue;
                var d = new Vector2(p.x - wp._xz.x, p.z - wp._xz.y);
                float lr = _liveRadius[i];
                if (d.sqrMagnitude <= lr * lr) return true;
            }
            return false;
        }

        /// <summary>
        /// Radii below 1 are raised to 1, so 0.4 becomes 1. The registry update finds nothing if
        /// the pool is not yet registered.
        /// </summary>
        private void SetRadius(float radius)
        {
            _radius = Mathf.Max(1f, radius);
            int i = _live.IndexOf(this);
            if (i >= 0) _liveRadius[i] = _radius;
        }

        // Register in Awake (not in Build) so that every pool appears in the
        // registry as soon as the component is added; SetRadius then updates
        // the stored radius.
        private void Awake()
        {
            _live.Add(this);
            _liveRadius.Add(_radius);
        }

        /// <summary>
        /// Unregisters by shared index so both parallel lists stay aligned. It then frees only what
        /// this instance owns, its pool material and meshes, and leaves the static shared materials
        /// alive.
        /// </summary>
        private void OnDestroy()
        {
            int i = _live.IndexOf(this);
            if (i >= 0)
            {
                _live.RemoveAt(i);
                _liveRadius.RemoveAt(i);
            }
            if (_poolMat != null) Destroy(_poolMat);
            for (int m = 0; m < _meshes.Count; m++)
                if (_meshes[m] != null) Destroy(_meshes[m]);
            _meshes.Clear();
        }

        private void Build()
        {
            // Per-pool phase for the Update shimmer, so that neighbouring pools do not pulse in
            // unison. At (100, 200) it is 2.3 + 6.2 = 8.5, and 8.5 % 6.2832 ≈ 2.217. Negative
            // coordinates give a negative phase, which the sine handles the same way.
            _phaseSeed = (_xz.x * 0.023f + _xz.y * 0.031f) % 6.2831855f;

            // Rim radii computed once — shared by surface, halo, and shore meshes
            // so ±RimNoiseRatio noise matches across all three exactly.
            float[] rimRadii = BuildRimRadii(_xz);

            // 1) Surface disc — dark water plane at y − SinkDepth
            var discMesh = BuildSurfaceDiscMesh(rimRadii);
            _meshes.Add(discMesh);
            var discGo = new GameObject("WaterSurface");
            discGo.transform.SetParent(transform, false);
            discGo.AddComponent<MeshFilter>().sharedMesh = discMesh;
            var discR = discGo.AddComponent<MeshRenderer>();
            discR.shadowCastingMode = ShadowCastingMode.Off;
            discR.receiveShadows = false;
            _poolMat = BuildPoolMaterial();
            if (_poolMat != null) discR.sharedMaterial = _poolMat;

            // 2) Rim halo — thin accent ring hugging the rim just inside the edge
            var glowMesh = BuildRimGlowMesh(rimRadii);
            _meshes.Add(glowMesh);
            var glowGo = new GameObject("RimGlow");
            glowGo.transform.SetParent(transform, false);
            glowGo.AddComponent<MeshFilter>().sharedMesh = glowMesh;
            var glowR = glowGo.AddComponent<MeshRenderer>();
            glowR.shadowCastingMode = ShadowCastingMode.Off;
            glowR.receiveShadows = false;
            var glowMat = BuildRimGlowMaterial();
            if (glowMat != null) glowR.sharedMaterial = glowMat;

            // 3) Wet-ash shore ring — dark lip outside the rim
            var shoreMesh = BuildShoreMesh(rimRadii);
            _meshes.Add(shoreMesh);
            var shoreGo = new GameObject("WetAshShore");
            shoreGo.transform.SetParent(transform, false);
            shoreGo.AddComponent<MeshFilter>().sharedMesh = shoreMesh;
            var shoreR = shoreGo.AddComponent<MeshRenderer>();
            shoreR.receiveShadows = true;
            var shoreMat = BuildShoreMaterial();
            if (shoreMat != null) shoreR.sharedMaterial = shoreMat;

            // 4) Vapour/steam mist from the surface
            BuildMist();
        }

        /// <summary>
        /// Returns RingSegments + 1 radii. Index RingSegments samples the same noise input as index
        /// 0 (i % RingSegments), so the last entry repeats the first and the seam closes. The noise
        /// input runs from 0 to 4.75 along one axis. A sample of 0.5 leaves the radius unchanged,
        /// and a sample of 0.8 scales it by 1 + 0.3 × 0.3 = 1.09, so radius 4 becomes 4.36.
        /// </summary>
        private float[] BuildRimRadii(Vector2 xz)
        {
            var radii = new float[RingSegments + 1];
            // The seed mixes the global seed with the rounded position, so each pool location gets
            // a stable rim shape. At (10, 4) it adds 30 + 28 = 58.
            int seed = CinderConfig.Seed + Mathf.RoundToInt(xz.x * 3f) + Mathf.RoundToInt(xz.y * 7f);
            for (int i = 0; i <= RingSegments; i++)
            {
                float noise = ValueNoise.Sample((i % RingSegments) / (float)RingSegments * 5f, 0.5f, seed);
                radii[i] = _radius * (1f + (noise - 0.5f) * 2f * RimNoiseRatio);
            }
            return radii;
        }

        // Full flat circle at y − SinkDepth.
        private static Mesh BuildSurfaceDiscMesh(float[] radii)
        {
            // Uses one centre vertex plus one vertex per segment. Only radii[0..seg−1] are read,
            // because the fan wraps back to vertex 1 instead of using a duplicate seam vertex.
            int seg = RingSegments;
            var v = new Vector3[seg + 1];
            v[0] = new Vector3(0f, -SinkDepth, 0f);

            for (int i = 0; i < seg; i++)
            {
                float t = (i / (float)seg) * Mathf.PI * 2f;
                float r = radii[i];
                v[i + 1] = new Vector3(Mathf.Cos(t) * r, -SinkDepth, Mathf.Sin(t) * r);
            }

            var tris = new int[seg * 3];
            int ti = 0;
            for (int i = 0; i < seg; i++)
            {
                int a = i + 1;
                int b = ((i + 1) % seg) + 1;
                // The order centre, next, current gives clockwise winding seen from above, which
                // Unity treats as front-facing, so the disc faces up. b wraps to 1 on the last
                // segment.
                tris[ti++] = 0; tris[ti++] = b; tris[ti++] = a;
            }

            var mesh = new Mesh { name = "WaterPoolDisc" };
            mesh.SetVertices(v);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        // Annulus just above the surface disc, inside the rim edge — the accent
        // that visually defines the pool's circular boundary.
        private Mesh BuildRimGlowMesh(float[] radii)
        {
            // Uses seg + 1 vertex pairs, with the last pair at the same angle and radius as the
            // first, closing the strip without index wrap-around.
            int seg = RingSegments;
            // The stroke width grows with pool size but never falls below 0.4. Radius 2 gives
            // max(0.4, 0.24) = 0.4, and radius 10 gives 1.2.
            float glowWidth = Mathf.Max(RimGlowWidthMin, _radius * RimGlowWidthRatio);
            // Sits 0.02 above the surface disc so the stroke is drawn on top of the water instead
            // of coinciding with it.
            float yLift = -SinkDepth + RimGlowLift;

            // Inner ring pulled glowWidth toward centre so we get a hollow stroke
            // rather than a filled disc that would obscure the centre.
            var v = new Vector3[(seg + 1) * 2];
            for (int i = 0; i <= seg; i++)
            {
                float t = ((i % seg) / (float)seg) * Mathf.PI * 2f;
                float r = radii[i];
                // Clamped so that a stroke wider than the local radius collapses to the centre
                // instead of crossing over it.
                float innerR = Mathf.Max(0f, r - glowWidth);
                v[i] = new Vector3(Mathf.Cos(t) * innerR, yLift, Mathf.Sin(t) * innerR);
                v[seg + 1 + i] = new Vector3(Mathf.Cos(t) * r, yLift, Mathf.Sin(t) * r);
            }

            var tris = new int[seg * 6];
            int ti = 0;
            for (int i = 0; i < seg; i++)
            {
                int oa = i;
                int ob = i + 1;
                int ia = seg + 1 + i;
                int ib = seg + 1 + i + 1;
                tris[ti++] = oa; tris[ti++] = ib; tris[ti++] = ia;
                tris[ti++] = oa; tris[ti++] = ob; tris[ti++] = ib;
            }

            var mesh = new Mesh { name = "WaterPoolRimGlow" };
            mesh.SetVertices(v);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        // Shore mesh: sloped annulus from the rim (radius r, y = −SinkDepth)
        // up to radius r + ShoreWidth at y = 0.
        private static Mesh BuildShoreMesh(float[] radii)
        {
            // The inner edge follows the noisy rim at the water depth, and the outer edge sits
            // ShoreWidth further out at ground height. At rim radius 4 the shore rises 1 unit over
            // 1.5, reaching radius 5.5.
            int seg = RingSegments;
            var v = new Vector3[(seg + 1) * 2];

            for (int i = 0; i <= seg; i++)
            {
                float t = ((i % seg) / (float)seg) * Mathf.PI * 2f;
                float r = radii[i];
                float outerR = r + ShoreWidth;

                v[i]            = new Vector3(Mathf.Cos(t) * r,      -SinkDepth, Mathf.Sin(t) * r);
                v[seg + 1 + i]  = new Vector3(Mathf.Cos(t) * outerR,  0f,         Mathf.Sin(t) * outerR);
            }

            var tris = new int[seg * 6];
            int ti = 0;
            for (int i = 0; i < seg; i++)
            {
                int ia = i;
                int ib = i + 1;
                int oa = seg + 1 + i;
                int ob = seg + 1 + i + 1;
                tris[ti++] = ia; tris[ti++] = ob; tris[ti++] = oa;
                tris[ti++] = ia; tris[ti++] = ib; tris[ti++] = ob;
            }

            var mesh = new Mesh { name = "WaterPoolShore" };
            mesh.SetVertices(v);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Brightness swings between 0.88 and 1.12 times WaterBase with a period of 2π / 0.45 ≈ 14
        /// s. This per-frame change is why each pool owns its own surface material instead of
        /// sharing a cached one.
        /// </summary>
        private void Update()
        {
            if (_poolMat == null) return;
            float shimmer = 1f + Mathf.Sin(Time.time * RippleSpeed + _phaseSeed) * RippleAmplitude;
            // Multiplying a Color by a float scales alpha too, so the alpha of 1 swings along with
            // the RGB channels.
            _poolMat.SetColor("_BaseColor", WaterBase * shimmer);
        }

        /// <summary>
        /// Not cached, because Update animates each result independently and OnDestroy destroys it.
        /// It prefers the project's water shader and falls back to URP Unlit. The extra properties
        /// are set only when the chosen shader exposes _Shape, so the fallback just gets a base
        /// colour.
        /// </summary>
        private static Material BuildPoolMaterial()
        {
            var sh = Shader.Find("Cinder/ResourceWater") ?? Shader.Find("Universal Render Pipeline/Unlit");
            if (sh == null)
            {
                Debug.LogError("[Cinder] Water shader not found; water pool material unavailable.");
                return null;
            }

            var m = new Material(sh)
            {
                name      = "WaterPoolSurface",
                hideFlags = HideFlags.HideAndDontSave,
            };
            m.SetColor("_BaseColor", WaterBase);
            if (m.HasProperty("_Shape"))
            {
                m.SetFloat("_Shape",      1f);
                m.SetFloat("_Pool",       1f);
                m.SetFloat("_Fill",       1f);
                m.SetFloat("_BasinDepth", 1f);
                m.SetFloat("_Gloss",      1f);
                m.SetFloat("_Cull",       0f);
            }
            return m;
        }

        /// <summary>
        /// Built at most once and shared by every pool. A null result, from a missing shader,
        /// leaves the rim ring with the renderer's default material.
        /// </summary>
        private static Material BuildRimGlowMaterial()
        {
            if (_rimGlowMaterialBuilt) return _rimGlowMaterial;
            _rimGlowMaterialBuilt = true;

            var sh = Shader.Find("Universal Render Pipeline/Unlit");
            if (sh == null)
            {
                Debug.LogError("[Cinder] URP Unlit shader not found; water pool rim glow material unavailable.");
                return null;
            }

            var m = new Material(sh)
            {
                name      = "WaterPoolRimGlow",
                hideFlags = HideFlags.HideAndDontSave,
            };
            m.SetColor("_BaseColor", RimAccentColor);
            m.SetFloat("_Surface", 1f);           // Transparent
            m.SetFloat("_Blend",   2f);           // Additive
            m.SetFloat("_SrcBlend", 5f);
            m.SetFloat("_DstBlend", 1f);
            m.SetFloat("_ZWrite",   0f);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.DisableKeyword("_ALPHATEST_ON");
            m.EnableKeyword("_ALPHABLEND_ON");
            m.renderQueue = (int)RenderQueue.Transparent;
            _rimGlowMaterial = m;
            return _rimGlowMaterial;
        }

        /// <summary>
        /// Shared across all pools, like the rim material. It uses the lit shader with moderate
        /// smoothness so the dark shore reacts to scene lighting, unlike the unlit rim and water.
        /// </summary>
        private static Material BuildShoreMaterial()
        {
            if (_shoreMaterialBuilt) return _shoreMaterial;
            _shoreMaterialBuilt = true;

            var sh = Shader.Find("Universal Render Pipeline/Lit");
            if (sh == null)
            {
                Debug.LogError("[Cinder] URP Lit shader not found; water pool shore material unavailable.");
                return null;
            }

            var m = new Material(sh)
            {
                name      = "WaterPoolWetAsh",
                hideFlags = HideFlags.HideAndDontSave,
            };
            m.SetColor("_BaseColor", ShoreColor);
            m.SetFloat("_Smoothness", 0.35f);
            _shoreMaterial = m;
            return _shoreMaterial;
        }

        /// <summary>
        /// Skips the mist entirely when no material can be built. The emitter sits at the pool
        /// origin on ground level, not at the sunken water surface.
        /// </summary>
        private void BuildMist()
        {
            var mat = GetOrBuildMistMaterial();
            if (mat == null) return;

            var go = new GameObject("Mist");
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();

            var main = ps.main;
            // World simulation space means particles already emitted stay where they were released
            // rather than following the pool transform.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.playOnAwake     = true;
            main.loop            = true;
            // At 2.5 particles per second and a 4–7 s lifetime, a steady state holds about 10–17.5
            // particles, under this cap of 20.
            main.maxParticles    = MistMaxParticles;
            main.startLifetime   = new ParticleSystem.MinMaxCurve(MistLifetimeMin, MistLifetimeMax);
            main.startSpeed      = new ParticleSystem.MinMaxCurve(MistSpeedMin, MistSpeedMax);
            main.startSize       = new ParticleSystem.MinMaxCurve(MistSizeMin, MistSizeMax);
            main.gravityModifier = 0f;
            main.startColor      = new ParticleSystem.MinMaxGradient(MistColorLo, MistColorHi);

            var emission = ps.emission;
            emission.enabled  = true;
            emission.rateOverTime = MistEmissionRate;

            var shape = ps.shape;
            shape.enabled    = true;
            shape.shapeType  = ParticleSystemShapeType.Circle;
            // Emission covers 80% of the pool radius with a floor of 1. Radius 4 gives 3.2, and
            // radius 1 gives 1.
            shape.radius     = Mathf.Max(1f, _radius * 0.8f);
            // Turns the circle emitter about X so it lies in the pool's horizontal plane.
            shape.rotation   = new Vector3(-90f, 0f, 0f);

            // Soft fade-in / fade-out alpha envelope via colour-over-lifetime.
            var col = ps.colorOverLifetime;
            col.enabled = true;
            // Alpha ramps from 0 to full over the first 20% of a particle's life, then fades to 0
            // at death. The white colour keys leave RGB from the start colour unchanged, so only
            // the fade applies on top of the 0.08–0.16 start alpha.
            var alphaKeys = new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(1f, 0.2f),
                new GradientAlphaKey(0f, 1f),
            };
            var colorKeys = new[]
            {
                new GradientColorKey(Color.white, 0f),
                new GradientColorKey(Color.white, 1f),
            };
            var grad = new Gradient();
            grad.SetKeys(colorKeys, alphaKeys);
            col.color = new ParticleSystem.MinMaxGradient(grad);

            var rend = ps.GetComponent<ParticleSystemRenderer>();
            rend.renderMode        = ParticleSystemRenderMode.Billboard;
            rend.shadowCastingMode = ShadowCastingMode.Off;
            rend.receiveShadows    = false;
            rend.material          = mat;
        }

        /// <summary>
        /// The built flag is set before the shader lookup, so a missing shader logs once and every
        /// later call returns the cached null.
        /// </summary>
        private static Material GetOrBuildMistMaterial()
        {
            if (_mistMaterialBuilt) return _mistMaterial;
            _mistMaterialBuilt = true;

            var sh = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (sh == null)
            {
                // The error is logged even when the plain Unlit fallback below is then found.
                Debug.LogError("[Cinder] URP Particles/Unlit shader not found; water pool mist degraded.");
                sh = Shader.Find("Universal Render Pipeline/Unlit");
                if (sh == null) return null;
            }

            var m = new Material(sh)
            {
                hideFlags = HideFlags.HideAndDontSave,
                name      = "WaterPoolMistMat",
            };
            m.SetFloat("_Surface", 1f);           // Transparent
            m.SetFloat("_Blend",   0f);           // Alpha blend
            m.SetFloat("_SrcBlend", 5f);
            m.SetFloat("_DstBlend", 10f);
            m.SetFloat("_ZWrite",   0f);
            m.SetFloat("_Cull",     0f);          // Two-sided
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.DisableKeyword("_ALPHATEST_ON");
            m.EnableKeyword("_ALPHABLEND_ON");
            m.renderQueue = (int)RenderQueue.Transparent;

            // The generated texture is assigned both as mainTexture and as _BaseMap so either
            // property name the shader samples gets it.
            var tex = BuildSoftDotTexture(MistProceduralTexSize);
            m.mainTexture = tex;
            m.SetTexture("_BaseMap", tex);
            m.SetColor("_BaseColor", Color.white);

            _mistMaterial = m;
            return _mistMaterial;
        }

        // Square RGBA soft circular dot — alpha radial falloff, RGB = 255.
        // Particles/Unlit's _BaseMap·_BaseColor supplies RGB; alpha carries fade.
        private static Texture2D BuildSoftDotTexture(int size)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name     = "WaterPoolMistDot",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            // Distance is normalised so the edge midpoints sit at 1. For size 24, half is 11.5.
            // Corners lie beyond 1 and clamp to alpha 0, and a pixel at distance 0.5 gets 1 −
            // SmoothStep = 0.5, stored as alpha 128.
            float half = (size - 1) * 0.5f;
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - half, dy = y - half;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy) / half;
                    float a = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(dist));
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            }
            tex.SetPixels32(pixels);
            // Uploads without generating mipmaps, matching the mip-less texture created above, and
            // keeps the pixel data readable.
            tex.Apply(false, false);
            return tex;
        }
    }
}
