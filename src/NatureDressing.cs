/*
 * Generates ground dressing for a rectangular area from procedural meshes alone. Build creates a
 * child object, and Populate makes two materials, the tuft, boulder and tor meshes and a baked
 * ground-cover texture, then registers six ScatterLayer rules that place those meshes over the
 * terrain. The cover bake uses the same patch scales and seed offsets as the meadow and shrub
 * layers (seed + 1 and seed + 2), so the painted cover lines up with where grass and heath are
 * scattered. The cover texture and every material and mesh created here are tracked and released
 * in OnDestroy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cinder
{
    /// <summary>
    /// Grass, shrubs, wildflowers, boulders, scree and tors, all generated here and in
    /// ScatterLayer/ScatterForms so the scene ships without modelled assets, plus a baked
    /// ground-cover texture published to the shaders.
    /// </summary>
    public sealed class NatureDressing : MonoBehaviour
    {
        /// <summary>
        /// Property IDs for the global cover texture and its world rectangle, cached once so
        /// BakeCover and OnDestroy can set and compare them without string lookups.
        /// </summary>
        private static readonly int CoverId = Shader.PropertyToID("_CinderGroundCover");
        private static readonly int CoverRectId = Shader.PropertyToID("_CinderGroundCoverRect");
        private Texture2D _cover;
        /// <summary>
        /// Every mesh created here, including each stone inside every tor, so OnDestroy can release
        /// them; Own appends to it.
        /// </summary>
        private readonly List<Mesh> _owned = new List<Mesh>();
        private readonly List<Material> _materials = new List<Material>();
        /// <summary>
        /// One entry per rule, in the order Populate adds them.
        /// </summary>
        public readonly List<ScatterLayer> Layers = new List<ScatterLayer>();

        /// <summary>
        /// BakeCover samples noise at these same scales, so changing a scale moves both the
        /// scattered plants and the cover texture.
        /// </summary>
        private const float MeadowPatchScale = 70f;
        private const float MeadowThreshold = 0.40f;
        private const float HeathPatchScale = 55f;
        private const float HeathThreshold = 0.47f;

        /// <summary>
        /// Inputs for one dressing pass; area is in world XZ, with the Rect's y standing for world
        /// z. keepClear excludes points from the cover bake and every layer except tors, which use
        /// keepClearOfRock instead.
        /// </summary>
        public sealed class Settings
        {
            public Rect area;
            public float density = 1f;
            public int seed = 7717;
            public Func<Vector2, bool> keepClear;
            public Func<Vector2, bool> keepClearOfRock;
        }

        /// <summary>
        /// SetParent with worldPositionStays false keeps the new object's local transform, and the
        /// component is fully populated before it is returned.
        /// </summary>
        public static NatureDressing Build(Transform parent, ITerrain terrain, Settings settings)
        {
            var go = new GameObject("Natural ground dressing");
            go.transform.SetParent(parent, false);
            var dressing = go.AddComponent<NatureDressing>();
            dressing.Populate(terrain, settings);
            return dressing;
        }

        private Mesh Own(Mesh mesh)
        {
            _owned.Add(mesh);
            return mesh;
        }

        private void Populate(ITerrain terrain, Settings s)
        {
            // Each rule is built against this transform, the terrain and the area, and appended to
            // Layers in call order.
            void Layer(ScatterLayer.Rule rule) => Layers.Add(ScatterLayer.Build(transform, terrain, s.area, rule));

            var flora = new Material(Shader.Find("Cinder/Flora")) { name = "Open-country foliage" };
            flora.SetTexture("_SpireTex", Resources.Load<Texture2D>("Terrain/fungalcap_albedo_v1"));
            var pebbles = new Material(Shader.Find("Cinder/ImpactRock")) { name = "Open-country rock" };
            pebbles.SetFloat("_AshDust", 0.35f);
            _materials.Add(flora);
            _materials.Add(pebbles);

            // Density becomes a spacing multiplier by inverse square root, so instances per area
            // scale with density: density 4 gives 0.5 and density 1 gives 1. The 0.05 floor caps
            // the multiplier near 4.47 and avoids dividing by zero. Tors use a fixed 52 spacing
            // and ignore density.
            float spacing = 1f / Mathf.Sqrt(Mathf.Max(0.05f, s.density));
            // Every form passes through Own so that OnDestroy frees it.
            var grassForms = new[]
            {
                Own(ScatterForms.Tuft(0, 13, 0.70f, 0.045f, 0.9f, new Color(0.31f, 0.40f, 0.17f))),
                Own(ScatterForms.Tuft(1, 15, 0.90f, 0.040f, 1.1f, new Color(0.38f, 0.42f, 0.19f))),
                Own(ScatterForms.Tuft(2, 11, 0.55f, 0.050f, 0.8f, new Color(0.47f, 0.44f, 0.24f))),
                Own(ScatterForms.Tuft(3, 14, 0.80f, 0.045f, 1.0f, new Color(0.26f, 0.37f, 0.18f))),
                Own(ScatterForms.Tuft(4, 18, 0.45f, 0.050f, 1.3f, new Color(0.34f, 0.39f, 0.20f))),
            };
            var shrubForms = new[]
            {
                Own(ScatterForms.Tuft(10, 14, 1.50f, 0.22f, 1.4f, new Color(0.22f, 0.31f, 0.16f))),
                Own(ScatterForms.Tuft(11, 12, 1.20f, 0.26f, 1.6f, new Color(0.30f, 0.33f, 0.17f))),
                Own(ScatterForms.Tuft(12, 16, 1.70f, 0.20f, 1.2f, new Color(0.42f, 0.31f, 0.18f))),
            };
            var flowerForms = new[]
            {
                Own(ScatterForms.Tuft(20, 6, 0.55f, 0.07f, 0.5f, new Color(0.58f, 0.47f, 0.66f))),
                Own(ScatterForms.Tuft(21, 6, 0.50f, 0.08f, 0.5f, new Color(0.74f, 0.64f, 0.28f))),
                Own(ScatterForms.Tuft(22, 7, 0.45f, 0.07f, 0.45f, new Color(0.78f, 0.76f, 0.66f))),
            };
            // The five boulders alternate the second Boulder argument between 1.3 for even indices
            // and 1.0 for odd ones; both the boulder fields and the scree draw from this array.
            var rockForms = new Mesh[5];
            for (int i = 0; i < rockForms.Length; i++)
            {
                rockForms[i] = Own(ScatterForms.Boulder(i, i % 2 == 0 ? 1.3f : 1.0f, 0.7f));
            }

            // TorStack also registers each of its component stones with Own.
            var torForms = new Mesh[4];
            for (int i = 0; i < torForms.Length; i++)
            {
                torForms[i] = Own(TorStack(i));
            }

            // Bakes the cover and publishes it as global shader properties before any layer is
            // added.
            BakeCover(terrain, s);

            // Grass and flowers need minAsh 0.5, the same cutoff BakeCover uses. Grass shares
            // MeadowPatchScale and seed + 1 with the cover's red channel.
            Layer(new ScatterLayer.Rule
            {
                name = "Meadow grass", variants = grassForms, material = flora,
                spacing = 2.4f * spacing, maxSlope = 0.55f, minAsh = 0.5f,
                scale = new Vector2(0.8f, 1.6f), heightJitter = 0.3f,
                patchScale = MeadowPatchScale, patchThreshold = MeadowThreshold,
                sink = 0.04f, maxTilt = 10f, cullDistance = 200f, chunkSize = 64,
                exclude = s.keepClear, seed = s.seed + 1
            });
            // Shrubs pair with the cover's green channel through HeathPatchScale and seed + 2, and
            // unlike grass they set no minimum ash depth.
            Layer(new ScatterLayer.Rule
            {
                name = "Upland shrubs", variants = shrubForms, material = flora,
                spacing = 8.5f * spacing, maxSlope = 0.7f,
                scale = new Vector2(0.8f, 1.9f), heightJitter = 0.25f,
                patchScale = HeathPatchScale, patchThreshold = HeathThreshold,
                sink = 0.06f, maxTilt = 8f, cullDistance = 380f, chunkSize = 96, castShadows = true,
                exclude = s.keepClear, seed = s.seed + 2
            });
            Layer(new ScatterLayer.Rule
            {
                name = "Meadow flowers", variants = flowerForms, material = flora,
                spacing = 5.5f * spacing, maxSlope = 0.40f, minAsh = 0.5f,
                scale = new Vector2(0.8f, 1.3f), patchScale = 40f, patchThreshold = 0.60f,
                sink = 0.02f, maxTilt = 12f, cullDistance = 150f, chunkSize = 64,
                exclude = s.keepClear, seed = s.seed + 3
            });
            // Boulder fields and scree share rockForms and the rock material.
            Layer(new ScatterLayer.Rule
            {
                name = "Boulder fields", variants = rockForms, material = pebbles,
                spacing = 10f * spacing, maxSlope = 0.55f,
                scale = new Vector2(0.9f, 2.8f), heightJitter = 0.35f,
                patchScale = 90f, patchThreshold = 0.55f,
                sink = 0.25f, maxTilt = 18f, alignToGround = 0.5f,
                cullDistance = 750f, chunkSize = 128, castShadows = true,
                exclude = s.keepClear, seed = s.seed + 4
            });
            // Scree only appears on slopes from 0.35 to 1.3 with ash no deeper than 7, and it
            // aligns more closely to the ground.
            Layer(new ScatterLayer.Rule
            {
                name = "Scree", variants = rockForms, material = pebbles,
                spacing = 4.5f * spacing, minSlope = 0.35f, maxSlope = 1.3f, maxAsh = 7f,
                scale = new Vector2(0.35f, 1.1f), heightJitter = 0.3f,
                patchScale = 45f, patchThreshold = 0.38f,
                sink = 0.2f, maxTilt = 25f, alignToGround = 0.8f,
                cullDistance = 320f, chunkSize = 96,
                exclude = s.keepClear, seed = s.seed + 5
            });
            // Tors: nested-boulder stacks that read as real outcroppings, with real colliders.
            Layer(new ScatterLayer.Rule
            {
                name = "Tors and crags", variants = torForms, material = pebbles,
                spacing = 52f, minSlope = 0.18f, maxSlope = 1.2f, maxAsh = 12f,
                scale = new Vector2(3.5f, 7.5f), heightJitter = 0.45f,
                patchScale = 160f, patchThreshold = 0.42f,
                sink = 0.5f, maxTilt = 6f, cullDistance = 0f, chunkSize = 256,
                castShadows = true, collide = true,
                exclude = s.keepClearOfRock, seed = s.seed + 6
            });
        }

        /// <summary>
        /// Bake the ground cover from the same patch noise the meadow and shrub layers use.
        /// R = meadow, G = heath; shallow ash and kept-clear ground stay empty.
        /// </summary>
        private void BakeCover(ITerrain terrain, Settings s)
        {
            // 512 by 512 samples span the area; each pixel holds the meadow weight in R and the
            // heath weight in G.
            const int res = 512;
            // A new Color32 array is all zeros, so a skipped pixel stays zero in every channel,
            // alpha included.
            var pixels = new Color32[res * res];
            for (int y = 0; y < res; y++)
            {
                for (int x = 0; x < res; x++)
                {
                    // Samples are taken at pixel centres: for an area 512 wide starting at 0, x =
                    // 0 maps to 0.5 and x = 511 to 511.5.
                    float wx = s.area.xMin + (x + 0.5f) * s.area.width / res;
                    float wz = s.area.yMin + (y + 0.5f) * s.area.height / res;
                    var p = new Vector2(wx, wz);
                    // Where the ash is shallower than 0.5, or the ground is kept clear, the pixel
                    // stays empty.
                    if (terrain.SampleAshDepth(wx, wz) < 0.5f ||
                        (s.keepClear != null && s.keepClear(p)))
                    {
                        continue;
                    }
                    // Central differences over 4 world units give the x and z derivatives of the
                    // ash surface, and grad is their magnitude: a rise of 2 across the span gives
                    // 0.5.
                    float slope = (terrain.SampleAshSurface(wx + 2f, wz) - terrain.SampleAshSurface(wx - 2f, wz)) / 4f;
                    float cz = (terrain.SampleAshSurface(wx, wz + 2f) - terrain.SampleAshSurface(wx, wz - 2f)) / 4f;
                    float grad = Mathf.Sqrt(slope * slope + cz * cz);
                    // fBm noise at the meadow layer's scale and seed goes through a smoothed 0.36
                    // to 0.50 ramp, then fades as grad rises from 0.40 to 0.60. Noise of 0.43 on
                    // flat ground gives 0.5, which writes byte 127.
                    float meadow = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.36f, 0.50f,
                               ValueNoise.Fbm(wx / MeadowPatchScale, wz / MeadowPatchScale, s.seed + 1, 3, 2f, 0.5f))) *
                           (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(MeadowThreshold, 0.60f, grad)));
                    // Heath is built the same way with its own scale, seed + 2 and a 0.43 to 0.57
                    // ramp. Its slope fade runs from 0.60 to 0.80, so heath survives on steeper
                    // ground than meadow.
                    float heath = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.43f, 0.57f,
                              ValueNoise.Fbm(wx / HeathPatchScale, wz / HeathPatchScale, s.seed + 2, 3, 2f, 0.5f))) *
                          (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.60f, 0.80f, grad)));
                    pixels[y * res + x] = new Color32((byte)(meadow * 255f), (byte)(heath * 255f), 0, 255);
                }
            }
            // The texture is linear rather than sRGB and has a mip chain; clamp wrapping keeps
            // edge pixels from bleeding across to the opposite side.
            _cover = new Texture2D(res, res, TextureFormat.RGBA32, true, true)
            {
                name = "Ground cover", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear
            };
            _cover.SetPixels32(pixels);
            // Generates mips, uploads the texture and drops the CPU copy, so its pixels can no
            // longer be read back.
            _cover.Apply(true, true);
            Shader.SetGlobalTexture(CoverId, _cover);
            // The rect is published in the same xMin, zMin, width, height order the pixels were
            // sampled in.
            Shader.SetGlobalVector(CoverRectId, new Vector4(s.area.xMin, s.area.yMin, s.area.width, s.area.height));
        }

        /// <summary>
        /// A small cairn of nested weathered boulders — spread base first, smallest on top.
        /// </summary>
        private Mesh TorStack(int seed)
        {
            // The generator is seeded from the tor index, so each shape repeats exactly between
            // runs; every Range call draws from it, so the call order below fixes the shape.
            var r = new System.Random(4441 + seed * 19);
            float Range(float lo, float hi) => Mathf.Lerp(lo, hi, (float)r.NextDouble());
            var parts = new List<CombineInstance>();
            float h = 0f;
            // Each tor has three to five stones: seeds 0 to 3 give 3, 4, 5 and 3.
            int count = 3 + seed % 3;
            for (int i = 0; i < count; i++)
            {
                var shape = Own(ScatterForms.Boulder(100 + seed * 7 + i, Range(1.0f, 1.6f), Range(0.75f, 1.1f)));
                // Width falls from 1.1 at the base toward 0.55 at the top and is then jittered;
                // with three stones the unjittered factors are 1.1, about 0.92 and about 0.73.
                float w = Mathf.Lerp(1.1f, 0.55f, (float)i / count) * Range(0.85f, 1.1f);
                parts.Add(new CombineInstance
                {
                    mesh = shape,
                    transform = Matrix4x4.TRS(new Vector3(Range(-0.35f, 0.35f), h, Range(-0.35f, 0.35f)),
                        Quaternion.Euler(Range(-8f, 8f), Range(0f, 360f), Range(-8f, 8f)),
                        new Vector3(w, w * Range(0.8f, 1.25f), w))
                });
                // The next stone starts at 62% of this stone's width, so stones overlap; a width
                // of 1.0 raises the next base by 0.62.
                h += w * 0.62f;
            }
            var mesh = new Mesh { name = "Tor " + seed };
            // All stones merge into one submesh with their transforms applied, while the per-stone
            // meshes stay owned until OnDestroy.
            mesh.CombineMeshes(parts.ToArray(), true);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// DestroyImmediate is used outside play mode, where Destroy is not allowed. The global
        /// rect is zeroed only while this instance's texture is still the published one, so another
        /// dressing's rect is not cleared.
        /// </summary>
        private void OnDestroy()
        {
            if (_cover != null)
            {
                if (Shader.GetGlobalTexture(CoverId) == _cover)
                {
                    Shader.SetGlobalVector(CoverRectId, Vector4.zero);
                }
                if (Application.isPlaying)
                {
                    Destroy(_cover);
                }
                else
                {
                    DestroyImmediate(_cover);
                }
            }
            foreach (var mesh in _owned)
            {
                if (mesh != null)
                {
                    if (Application.isPlaying)
                    {
                        Destroy(mesh);
                    }
                    else
                    {
                        DestroyImmediate(mesh);
                    }
                }
            }
            foreach (var material in _materials)
            {
                if (material != null)
                {
                    if (Application.isPlaying)
                    {
                        Destroy(material);
                    }
                    else
                    {
                        DestroyImmediate(material);
                    }
                }
            }
        }
    }
}
