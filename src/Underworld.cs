/*
 * Holds two underworld pieces. The first is a terrain profile that bends a sine-shaped channel
 * through the map and answers membership, heading, skeleton-site and height-offset queries along
 * it. The second is a particle effect that follows the wyrm's head on the ash surface. The effect
 * builds its own particle system, material and texture when attached. Then each LateUpdate it
 * moves to the head, sets spray emission from speed and depth, switches to drifting side pairs
 * while a wind is active, and bursts once for each new re-entry count. When destroyed, it frees
 * the material and texture it made.
 */
using Unity.Profiling;
using UnityEngine;

namespace Cinder
{
    /// Terrain shaping for the underworld channel: a winding trough with basins and shelves.
    [System.Serializable]
    public sealed class UnderworldTerrainProfile
    {
        public bool Enabled = true;
        public Vector2 Center = Vector2.zero;
        [Range(0f, 20f)] public float BasinDepth = 8f;
        [Range(0f, 16f)] public float ShelfHeight = 10f;
        [Range(30f, 100f)] public float HalfWidth = 65f;
        [Range(100f, 220f)] public float HalfLength = 180f;

        /// <summary>
        /// The channel centre line is a sine of amplitude 14 around Center.y with wavelength 2π·58,
        /// about 364 m. At x = Center.x it sits exactly on Center.y.
        /// </summary>
        public float ChannelZ(float x) => Center.y + 14f * Mathf.Sin((x - Center.x) / 58f);

        /// <summary>
        /// 0.2413793 is 14/58, the slope factor of ChannelZ, so Atan2(1, dz/dx) is the Unity yaw of
        /// the centre line's tangent. It is 90° where the line runs parallel to X and about 76.4°
        /// at the steepest slope.
        /// </summary>
        public float HeadingYaw(float x) =>
            Mathf.Atan2(1f, 0.2413793f * Mathf.Cos((x - Center.x) / 58f)) * Mathf.Rad2Deg;

        /// <summary>
        /// Points across the channel, 90° less than the heading.
        /// </summary>
        public float StreetYaw(float x) => HeadingYaw(x) - 90f;

        /// <summary>
        /// A point is inside when it lies within HalfLength of Center.x along X and within
        /// HalfWidth of the centre line along Z. A disabled profile contains nothing.
        /// </summary>
        public bool Contains(float x, float z) =>
            Enabled &&
            Mathf.Abs(x - Center.x) < HalfLength &&
            Mathf.Abs(z - ChannelZ(x)) < HalfWidth;

        /// <summary>
        /// Puts the site at the cell centre and returns whether the cell keeps it. Only the X range
        /// and Enabled are tested here, so a cell whose centre X lies outside the run, or any cell
        /// when the profile is disabled, keeps its plain centre.
        /// </summary>
        public bool SkeletonSite(Vector2Int cell, float size, out Vector2 site)
        {
            site = new Vector2((cell.x + .5f) * size, (cell.y + .5f) * size);
            if (!Contains(site.x, ChannelZ(site.x)))
                return true;

            // Within the run, the cell on the channel's centre line snaps onto it.
            float channel = ChannelZ(site.x);
            // This is the cell row holding the centre line. For example, size 16 with the channel
            // at 37.5 gives row 2, whose site moves onto 37.5. Row 1's centre at 24 is 13.5 away
            // and is rejected, while row 3's centre at 56 is 18.5 away and is kept.
            int channelZ = Mathf.FloorToInt(channel / size);
            if (cell.y == channelZ)
            {
                site.y = channel;
                return true;
            }

            // Other cells are kept only at least one cell away from the centre line.
            return Mathf.Abs(site.y - channel) >= size;
        }

        /// <summary>
        /// A smoothed ramp from 0 to 1 between start and end, clamped to 0 before start and 1 after
        /// end; it is used for every blend below.
        /// </summary>
        static float Fade(float start, float end, float x) =>
            Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(start, end, x));

        /// <summary>
        /// Returns the height change at (x, z) for a spot whose original depth is given: terraces
        /// push it positive and basins push it negative. It is zero outside the channel, where the
        /// original depth is 12 or less, or within 70 of the point (256, 256).
        /// </summary>
        public float Offset(float x, float z, float originalDepth)
        {
            if (!Contains(x, z) || originalDepth <= 12f) return 0f;
            float spawnDistance = Vector2.Distance(new Vector2(x, z), new Vector2(256f, 256f));
            if (spawnDistance < 70f) return 0f;
            float along = x - Center.x;
            float lateral = z - ChannelZ(x);
            float separation = Mathf.Abs(lateral);
            // The envelope fades the whole effect out over the last 35 m of the run's length and
            // the last 20 m of its width, so the shaped area meets untouched terrain smoothly.
            float envelope = (1f - Fade(HalfLength - 35f, HalfLength, Mathf.Abs(along))) *
                             (1f - Fade(HalfWidth - 20f, HalfWidth, separation));
            // Framing is 1 within 12 of the centre line and 0 beyond 26, deepening a narrow strip
            // along the channel.
            float framing = 1f - Fade(12f, 26f, separation);
            float basin = 0f;
            // Three elliptical basins sit at along = −96, 0 and 96, with radii 35 along and 31
            // across. Each is at full strength inside 0.35 of its normalised radius and gone at 1,
            // and the strongest basin at the point wins.
            for (int i = -1; i <= 1; i++)
            {
                float dxn = (along - i * 96f) / 35f;
                float dzn = lateral / 31f;
                basin = Mathf.Max(basin,
                    1f - Fade(0.35f, 1f, Mathf.Sqrt(dxn * dxn + dzn * dzn)));
            }
            // Separation is wobbled by two sines along the run, so the shelf and lower-ground
            // bands below wander instead of running at a fixed distance from the line.
            float midline =
                separation + 2f * Mathf.Sin(along * 0.065f) + Mathf.Sin(along * 0.17f);
            // Lower ground is 1 while the wobbled separation stays below 34 and 0 beyond 39.
            float lowerGround = 1f - Fade(34f, 39f, midline);
            // The four weights sum to 1. On the centre line at a basin centre, lowerGround,
            // framing and basin are all 1 and the depth is the full BasinDepth. Out where all
            // three are 0, only 0.12 of BasinDepth remains.
            float basinDepth = (0.12f + 0.18f * lowerGround + 0.30f * framing + 0.40f * basin) * BasinDepth;
            // The shelf rises from 20 to 27 and falls from 43 to 51 in wobbled separation, giving
            // a raised band on each side of the channel.
            float shelf = Fade(20f, 27f, midline) * (1f - Fade(43f, 51f, midline));
            // A basin cuts the terrace height by up to 45%.
            float terraceRise = ShelfHeight * shelf * (1f - .45f * basin);
            // The offset fades in as the original depth goes from 12 to 24 and as the distance
            // from (256, 256) goes from 70 to 90. It is capped at originalDepth − 12, while
            // negative results pass the cap unchanged.
            return
                Mathf.Min(
                    (terraceRise - basinDepth) * envelope * Fade(12f, 24f, originalDepth) *
                    Fade(70f, 90f, spawnDistance),
                    Mathf.Max(0f, originalDepth - 12f)
                );
        }
    }

    /// Presentation-only ash parted by the wyrm's head.
    public sealed class AshPartingParticles : MonoBehaviour
    {
        /// <summary>
        /// This is the spray rate at full speed with a depth fraction of 1. TickEffect scales it by
        /// both values each frame.
        /// </summary>
        const float MaxEmissionRatePerSecond = 350f;

        // ---- Particle look: grey and soft ----
        const float StartSizeMin = .06f;
        const float StartSizeMax = .32f;
        const float LifetimeMin = .3f;
        const float LifetimeMax = .75f;
        const float GravityModifier = .6f;
        const float StartSpeedMin = 2f;
        const float StartSpeedMax = 5f;
        const float GreyMin = .28f;
        const float GreyMax = .42f;

        // Particle cap and re-entry burst size.
        const int MaxParticles = 600;
        const int ReentryBurstMin = 150;
        const int ReentryBurstMax = 250;

        const int ProceduralTexSize = 64;

        // Emission fades out over this depth below the ash surface.
        const float EmissionAshDepthRange = 3f;

        /// <summary>
        /// The drift settings apply only while a wind is active. DriftPairsPerSecond is clamped to
        /// 10..180 again in EmitDrift.
        /// </summary>
        [Range(10f, 180f)] public float DriftPairsPerSecond = 110f;
        [Range(.5f, 3f)] public float DriftLifetime = 2.1f;
        [Range(.2f, 1.2f)] public float DriftSize = .95f;

        /// <summary>
        /// Carries fractional drift pairs from frame to frame, never more than 1.
        /// </summary>
        float _driftRemainder;
        bool _driftMode;
        /// <summary>
        /// The last flat heading, used by EmitDrift to measure turn rate.
        /// </summary>
        Vector3 _previousForward;

        /// <summary>
        /// Reads 0 until the particle system has been built.
        /// </summary>
        public int LiveParticles => _particles != null ? _particles.particleCount : 0;

        WyrmController _wyrm;
        ITerrain _terrain;
        ParticleSystem _particles;
        /// <summary>
        /// The last re-entry count already handled. It is seeded from the wyrm at setup, so a
        /// re-entry that happened before attaching does not burst on the first frame.
        /// </summary>
        int _lastSeenReentrySeq;

        /// <summary>
        /// The new object is parented to the wyrm's parent rather than the wyrm, with its local
        /// transform left at identity. The wyrm is read here before Initialize, so this call needs
        /// a non-null wyrm.
        /// </summary>
        public static AshPartingParticles Attach(WyrmController wyrm, ITerrain terrain)
        {
            GameObject go = new GameObject("AshPartingParticles");
            go.transform.SetParent(wyrm.transform.parent, false);
            AshPartingParticles pp = go.AddComponent<AshPartingParticles>();
            pp.Initialize(wyrm, terrain);
            return pp;
        }

        void Initialize(WyrmController wyrm, ITerrain terrain)
        {
            _wyrm = wyrm;
            _terrain = terrain;
            _lastSeenReentrySeq = wyrm != null ? wyrm.ReentrySeq : 0;
            BuildParticleSystem();
        }

        void BuildParticleSystem()
        {
            _particles = gameObject.AddComponent<ParticleSystem>();

            var main = _particles.main;
            // World space so emitted ash stays behind as the head moves on.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // With Transform mode, the emitter velocity comes from how far TickEffect moves the
            // transform each frame, which is what inherit velocity reads.
            main.emitterVelocityMode = ParticleSystemEmitterVelocityMode.Transform;
            main.playOnAwake = false;
            main.loop = true;
            main.maxParticles = MaxParticles;
            main.startSize = new ParticleSystem.MinMaxCurve(StartSizeMin, StartSizeMax);
            main.startLifetime = new ParticleSystem.MinMaxCurve(LifetimeMin, LifetimeMax);
            main.startSpeed = new ParticleSystem.MinMaxCurve(StartSpeedMin, StartSpeedMax);
            main.gravityModifier = GravityModifier;
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(GreyMin, GreyMin, GreyMin, 1f),
                new Color(GreyMax, GreyMax, GreyMax, 1f));

            var emission = _particles.emission;
            emission.enabled = true;
            // The rate is driven per frame in TickEffect.
            emission.rateOverTime = 0f;

            var shape = _particles.shape;
            shape.enabled = true;
            // Cone opened 65 degrees and tilted upward at the head so the parted ash
            // sprays out to the sides.
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 65f;
            shape.radius = 1.6f;
            shape.radiusThickness = .2f;
            shape.rotation = new Vector3(-90f, 0f, 0f);

            // Particles take a quarter of the emitter's velocity at birth.
            var inheritVelocity = _particles.inheritVelocity;
            inheritVelocity.enabled = true;
            inheritVelocity.mode = ParticleSystemInheritVelocityMode.Initial;
            inheritVelocity.curve = new ParticleSystem.MinMaxCurve(.25f);

            // Alpha drops to zero over each particle's lifetime.
            var colorOverLifetime = _particles.colorOverLifetime;
            colorOverLifetime.enabled = true;
            var alphaKeys = new GradientAlphaKey[]
            {
                new GradientAlphaKey(1f, 0f),
                new GradientAlphaKey(0f, 1f),
            };
            var colorKeys = new GradientColorKey[]
            {
                new GradientColorKey(Color.white, 0f),
                new GradientColorKey(Color.white, 1f),
            };
            var gradient = new Gradient();
            gradient.SetKeys(colorKeys, alphaKeys);
            colorOverLifetime.color = new ParticleSystem.MinMaxGradient(gradient);

            var renderer = _particles.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // The irregular texture gives the spray ragged puffs rather than round dots.
            renderer.material = BuildParticleMaterial(irregular: true);

            // Fixed seed for reproducible visuals.
            _particles.useAutoRandomSeed = false;
            // A fixed seed keeps the random particle values the same from run to run for a given
            // CinderConfig.Seed.
            _particles.randomSeed = (uint)CinderConfig.Seed;
            _particles.Play();
        }

        /// <summary>
        /// Falls back to URP Unlit when the particle shader is missing and returns null when
        /// neither shader exists. Each call makes a new material with its own texture, and the
        /// caller owns both.
        /// </summary>
        internal static Material BuildParticleMaterial(bool irregular = false)
        {
            Shader shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (shader == null)
            {
                Debug.LogError(
                    "[Cinder] URP Particles/Unlit shader not found; particle visuals degraded.");
                shader = Shader.Find("Universal Render Pipeline/Unlit");
                if (shader == null) return null;
            }

            // HideAndDontSave keeps the material out of the hierarchy and out of saved scenes,
            // which is why OnDestroy destroys it by hand.
            var material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            // Transparent alpha blend, no depth write, double-sided.
            material.SetFloat("_Surface", 1f);
            material.SetFloat("_Blend", 0f);
            material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            material.SetFloat("_ZWrite", 0f);
            material.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            material.DisableKeyword("_ALPHATEST_ON");
            material.EnableKeyword("_ALPHABLEND_ON");
            material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;

            // A procedural soft radial dot as the particle texture.
            Texture2D tex = BuildSoftDotTexture(ProceduralTexSize, irregular);
            material.mainTexture = tex;
            material.SetTexture("_BaseMap", tex);
            material.SetColor("_BaseColor", Color.white);
            return material;
        }

        /// <summary>
        /// Builds a white texture whose alpha carries the shape, so the particle colour comes
        /// entirely from the start colour and gradient.
        /// </summary>
        static Texture2D BuildSoftDotTexture(int size, bool irregular)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, mipChain: false)
            {
                name = "AshPartingSoftDot"
            };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            // For 64 pixels the centre is 31.5, so radialDistance reaches 1 at the midpoint of
            // each edge and goes past 1 toward the corners.
            float centre = (size - 1) * .5f;
            float maxRadius = centre;
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dx = x - centre, dy = y - centre;
                    float radialDistance = Mathf.Sqrt(dx * dx + dy * dy) / maxRadius;
                    float edge = irregular
                        ? Mathf.PerlinNoise(x * .12f + 3.7f, y * .12f + 9.1f)
                        : .5f;
                    // Noise pushes the edge in and out so the dot reads as a ragged puff.
                    float distance = radialDistance + (edge - .5f) * .65f;
                    // With irregular off, edge is .5 and the offset is zero, so alpha goes from 1
                    // at the centre to 0 at radius 1. With it on, edge 1 pulls the rim in by .325
                    // at full alpha, and edge 0 pushes it out by .325 at a quarter alpha.
                    float t = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(distance));
                    float alpha = t * (irregular ? Mathf.Lerp(.25f, 1f, edge) : 1f);
                    byte a = (byte)Mathf.RoundToInt(alpha * 255f);
                    pixels[y * size + x] = new Color32(255, 255, 255, a);
                }

            tex.SetPixels32(pixels);
            // The texture is left CPU-readable after upload.
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            return tex;
        }

        /// <summary>
        /// Only the renderer's shared material and its main texture are freed. Destroy is used in
        /// play mode and DestroyImmediate in edit mode.
        /// </summary>
        void OnDestroy()
        {
            if (_particles == null) return;
            // The material and its texture were created here, so they are destroyed here.
            var renderer = _particles.GetComponent<ParticleSystemRenderer>();
            Material material = renderer.sharedMaterial;
            if (material == null) return;
            Texture tex = material.mainTexture;
            if (Application.isPlaying) { Destroy(tex); Destroy(material); }
            else { DestroyImmediate(tex); DestroyImmediate(material); }
        }

        /// <summary>
        /// Switches the particle settings between spray and drift, and returns early when already
        /// in the requested mode, so settings are rewritten only on a change. Drift uses longer
        /// lives, bigger translucent grey particles, less gravity, no inherited velocity, and
        /// growth from .55 to 1.5 times size over each particle's life.
        /// </summary>
        void ConfigureDrift(bool enabled)
        {
            if (_driftMode == enabled) return;
            _driftMode = enabled;
            var main = _particles.main;
            main.startLifetime = enabled
                ? new ParticleSystem.MinMaxCurve(DriftLifetime * .65f, DriftLifetime)
                : new ParticleSystem.MinMaxCurve(LifetimeMin, LifetimeMax);
            main.startSize = enabled
                ? new ParticleSystem.MinMaxCurve(DriftSize * .35f, DriftSize)
                : new ParticleSystem.MinMaxCurve(StartSizeMin, StartSizeMax);
            main.gravityModifier = enabled ? .22f : GravityModifier;
            main.startColor = enabled ? new ParticleSystem.MinMaxGradient(
                new Color(.32f, .32f, .31f, .34f), new Color(.46f, .45f, GreyMax, .22f)) :
                new ParticleSystem.MinMaxGradient(
                    new Color(GreyMin, GreyMin, GreyMin, 1f), new Color(GreyMax, GreyMax, GreyMax, 1f));
            var inherit = _particles.inheritVelocity; inherit.enabled = !enabled;
            var size = _particles.sizeOverLifetime;
            size.enabled = enabled;
            size.size = new ParticleSystem.MinMaxCurve(
                1f, AnimationCurve.Linear(0f, .55f, 1f, 1.5f));
        }

        /// <summary>
        /// Emits pairs of particles from two points behind the head, one on each side. Each
        /// particle is thrown outward toward its own side, and also upward, downwind and slightly
        /// backward.
        /// </summary>
        void EmitDrift(Vector3 forward, float depthFactor)
        {
            // The caller passes a normalised flat heading, so this skips only a zero heading.
            if (forward.sqrMagnitude < .5f) return;
            // Turn rate is in degrees per second and is zero when no previous heading is stored.
            // For example, 3° in a 1/60 s frame is 180°/s, which clamps to a full 1.4 boost.
            float turn = _previousForward.sqrMagnitude > .5f
                ? Vector3.Angle(_previousForward, forward) / Mathf.Max(.001f, Time.deltaTime)
                : 0f;
            // Intensity grows with the square root of speed and a little with turn rate.
            float intensity = Mathf.Sqrt(Mathf.Clamp01(_wyrm.Speed01)) * depthFactor *
                              (1f + Mathf.Clamp01(turn / 60f) * .4f);
            // For example, 110 pairs/s at intensity .5 over 1/60 s adds about .92. At most 12
            // pairs leave in a frame, and the leftover is capped at 1, so a long frame does not
            // build a backlog.
            _driftRemainder += Mathf.Clamp(DriftPairsPerSecond, 10f, 180f) * intensity * Time.deltaTime;
            int pairs = Mathf.Min(12, Mathf.FloorToInt(_driftRemainder));
            _driftRemainder = Mathf.Min(1f, _driftRemainder - pairs);
            if (pairs == 0) return;
            // Cross(up, forward) gives the heading's right side, so the left point sits at −side.
            Vector3 side = Vector3.Cross(Vector3.up, forward);
            float spacing = 1.6f * _wyrm.StageScale01;
            // EmitDrift is reached only while EnvironmentWind.Active is non-null, so reading it
            // here has a source.
            Vector3 wind = EnvironmentWind.Active.Velocity;
            // Both points sit 1.6 spacings behind and 1.3 spacings to each side of the emitter,
            // then get lifted .12 above the ash surface sampled at each point.
            Vector3 left = transform.position - forward * (spacing * 1.6f) - side * (spacing * 1.3f);
            Vector3 right = transform.position - forward * (spacing * 1.6f) + side * (spacing * 1.3f);
            left.y = _terrain.SampleAshSurface(left.x, left.z) + .12f;
            right.y = _terrain.SampleAshSurface(right.x, right.z) + .12f;
            for (int i = 0; i < pairs; i++)
            {
                // hand −1 uses the left point and throws its particle along −side; hand +1 does
                // the same for the right, so each pair is mirrored.
                for (int hand = -1; hand <= 1; hand += 2)
                {
                    Vector3 pos = hand < 0 ? left : right;
                    var emitParams = new ParticleSystem.EmitParams
                    {
                        position = pos, velocity = side * (hand * (1.4f + _wyrm.Speed01 * 1.4f))
                            + Vector3.up * 1.15f + wind * .35f - forward * .35f
                    };
                    _particles.Emit(emitParams, 1);
                }
            }
        }

        /// <summary>
        /// The profiler marker wraps each TickEffect call, so the effect's cost shows under its own
        /// label.
        /// </summary>
        static readonly ProfilerMarker UpdateMarker = new ProfilerMarker("Cinder.AshPartingParticles");

        void LateUpdate()
        {
        using (UpdateMarker.Auto())
        TickEffect();
        }

        /// <summary>
        /// Runs in LateUpdate, so it reads the head position after movement has resolved for the
        /// frame.
        /// </summary>
        void TickEffect()
        {
            if (_wyrm == null || _particles == null) return;

            Vector3 head = _wyrm.HeadPosition;
            float surfaceY = _terrain.SampleAshSurface(head.x, head.z);
            // The emitter sits on the ash surface below the head, not at the head's height.
            transform.position = new Vector3(head.x, surfaceY, head.z);

            // Face along the head's flat heading so a downward-looking head does not
            // tilt the effect into the terrain.
            Vector3 flat = Vector3.ProjectOnPlane(_wyrm.HeadForward, Vector3.up);
            if (flat.sqrMagnitude > .0001f)
                transform.rotation = Quaternion.LookRotation(flat, Vector3.up);

            var shape = _particles.shape;
            // The cone radius scales with StageScale01 and is 1.84 at a scale of 1.
            shape.radius = 1.6f * _wyrm.StageScale01 * 1.15f;

            DepthState depth = _wyrm.Depth;
            bool nearSurface = depth == DepthState.Surface || depth == DepthState.Shallow;
            // The fraction is 1 at the surface and 0 from 3 m down. For example, 1.5 m gives .5.
            float depthFraction = Mathf.Clamp01(1f - _wyrm.DepthMeters / EmissionAshDepthRange);

            var emission = _particles.emission;
            // While a wind is active, drifting pairs replace the continuous spray.
            bool windActive = EnvironmentWind.Active != null;
            ConfigureDrift(windActive);
            // For example, Speed01 .6 with a depth fraction of .5 gives 105 particles per second.
            emission.rateOverTime = !windActive && nearSurface
                ? _wyrm.Speed01 * MaxEmissionRatePerSecond * depthFraction
                : 0f;
            // Losing the wind or leaving the near-surface band clears the stored fraction, so
            // drift starts again from zero.
            if (windActive && nearSurface) EmitDrift(flat.normalized, depthFraction);
            else _driftRemainder = 0f;
            // The heading is stored every frame, even in spray mode, so the first drift frame
            // measures turn from the current heading.
            _previousForward = flat.normalized;

            // On re-entry, burst unless a landing plume already covers it.
            if (_wyrm.ReentrySeq != _lastSeenReentrySeq)
            {
                // However many re-entries happened since the last frame, any change in the count
                // gives at most one burst.
                _lastSeenReentrySeq = _wyrm.ReentrySeq;
                if (!WyrmPresence.OwnsLandingPlume(_wyrm))
                {
                    // Integer Random.Range excludes its upper bound, so the +1 makes the burst 150
                    // to 250 inclusive.
                    int burst = Random.Range(ReentryBurstMin, ReentryBurstMax + 1);
                    _particles.Emit(burst);
                }
            }

        }
    }
}
