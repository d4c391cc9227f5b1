/*
 * Spawns a static wreck landmark. Spawn places a root on the ash surface, settles it when terrain
 * is given, builds the geometry, adds the site to a static live list and attaches an ambient
 * voice. Build derives a seed from the global seed and the spawn position, and that seed feeds
 * every ValueNoise sample shaping the hulk pose, the windows and the debris. The hulk is a library
 * model when one instantiates, and otherwise a box with glowing window quads; debris slabs are
 * always boxes. Both materials are built at most once per process and shared by every site.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Cinder
{
    /// <summary>
    /// A battle-exhausted wreck site landmark. A few displaced slabs of armour plating around a
    /// tilted-over hulk settled into the ash, with a warm glow in a couple of its "broken windows".
    /// Dead, charred, inert: no AI, no collider. Uses the library model when one is available,
    /// otherwise a procedural mesh + materials.
    /// </summary>
    public sealed class WreckSite : MonoBehaviour
    {
        private const float HulkLength = 6.5f, HulkHeight = 2.6f, HulkWidth = 4.2f;
        private const float HulkBuryDepth = 1.3f;
        private const float HulkTiltDegMin = 15f, HulkTiltDegMax = 35f;
        private static readonly Color ScorchedColor = new(0.08f, 0.07f, 0.065f);
        private static readonly Color WindowEmissive = new(0.9f, 0.35f, 0.12f);
        private const float ScorchedSmoothness = 0.2f;
        private const int WindowCount = 3;
        private const float WindowSize = 0.5f;
        private const int DebrisMin = 2, DebrisMax = 3;
        private const float DebrisScatterRadiusMin = 6f, DebrisScatterRadiusMax = 14f;
        private const float DebrisSizeMin = 0.6f, DebrisSizeMax = 1.6f;
        /// <summary>
        /// Footprint passed to SurfaceAdhesion.Settle when the root is seated on the terrain.
        /// </summary>
        private const float HulkFootprintRadius = 3.25f;
        static Material _scorchedMaterial;
        /// <summary>
        /// Kept separate from the material being null, so a missing shader is looked up and logged
        /// only once rather than on every spawn.
        /// </summary>
        static bool _scorchedMaterialBuilt;

        static Material _windowMaterial;
        static bool _windowMaterialBuilt;

        /// <summary>
        /// Each site is added after Build and removed in OnDestroy; Live exposes the list
        /// read-only.
        /// </summary>
        static readonly List<WreckSite> _live = new List<WreckSite>(8);

        const string VoiceBank = "ambient/wreck";
        const float VoiceMinDistance = 8f;
        const float VoiceMaxDistance = 100f;
        const float VoiceVolume = 0.6f;

        public static IReadOnlyList<WreckSite> Live => _live;

        void OnDestroy()
        {
            _live.Remove(this);
        }
        const float RootSinkMargin = 0.8f;

        public static WreckSite Spawn(Transform parent, ITerrain terrain, Vector2 xz)
        {
            var go = new GameObject("WreckSite");
            go.transform.SetParent(parent, false);
            // Without terrain the root sits at y = 0 and is not settled, and the debris later
            // falls back to the root's height.
            float ashY = terrain != null ? terrain.SampleAshSurface(xz.x, xz.y) : 0f;
            go.transform.position = new Vector3(xz.x, ashY, xz.y);
            if (terrain != null)
                SurfaceAdhesion.Settle(go.transform, terrain, HulkFootprintRadius, RootSinkMargin,
                    sinkOnly: true);
            var site = go.AddComponent<WreckSite>();
            site.Build(terrain, xz);
            _live.Add(site);
            LandmarkVoice.Attach(go.transform, VoiceBank, VoiceMinDistance, VoiceMaxDistance, VoiceVolume);
            return site;
        }

        void Build(ITerrain terrain, Vector2 xz)
        {
            // Position enters the seed as rounded multiples: xz (10, 2) adds 50 + 22. Distinct
            // positions can share a seed, since (2.2, 0) and (0, 1) both add 11.
            int seed = CinderConfig.Seed + Mathf.RoundToInt(xz.x * 5f) + Mathf.RoundToInt(xz.y * 11f);
            BuildHulk(seed);
            BuildDebris(terrain, xz, seed);
        }

        void BuildHulk(int seed)
        {
            float yawFrac = ValueNoise.Sample(0.4f, 0.6f, seed);
            float tiltFrac = ValueNoise.Sample(1.7f, 0.2f, seed);
            // Lerp clamps its fraction, so the tilt stays within 15–35 degrees whatever the noise
            // returns.
            float tiltDeg = Mathf.Lerp(HulkTiltDegMin, HulkTiltDegMax, tiltFrac);

            var hulkGo = new GameObject("Hulk");
            hulkGo.transform.SetParent(transform, false);
            hulkGo.transform.localPosition = new Vector3(0f, 0f, 0f);
            // Unity applies Z first, so the tilt tips the hulk's length (X) by tiltDeg before the
            // yaw turns it about up.
            hulkGo.transform.localRotation = Quaternion.Euler(0f, yawFrac * 360f, tiltDeg);

            var wreck = ModelLibrary.TryInstantiate("wreck", hulkGo.transform, HulkHeight, out _, onlyRenderer: true);
            // When a library model instantiates, the fallback box, the scorched material and the
            // windows are all skipped.
            if (!wreck)
            {
                var mesh = PrimitiveMeshFactory.BuildBox(Vector3.zero, new Vector3(HulkLength, HulkHeight, HulkWidth));
                var mf = hulkGo.AddComponent<MeshFilter>();
                mf.sharedMesh = mesh;
                var mr = hulkGo.AddComponent<MeshRenderer>();
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                mr.receiveShadows = true;
                var mat = BuildScorchedMaterial();
                // A null material leaves the renderer on Unity's default material rather than
                // failing.
                if (mat != null) mr.sharedMaterial = mat;
                BuildWindows(hulkGo.transform, seed);
            }
        }

        void BuildWindows(Transform hulkTransform, int seed)
        {
            var windowMat = BuildWindowMaterial();
            if (windowMat == null) return;

            // One quad mesh is shared by all windows on this hulk; each hulk builds its own.
            var quadMesh = PrimitiveMeshFactory.BuildQuadXY(new Vector2(WindowSize, WindowSize));
            for (int i = 0; i < WindowCount; i++)
            {
                float alongFrac = ValueNoise.Sample(i * 3.3f, 2.1f, seed + i * 71);
                // For a fraction in 0..1 the window lands within ±35% of the hulk length from
                // centre; 0.9 gives 0.4 × 6.5 × 0.7 = 1.82 m.
                float along = (alongFrac - 0.5f) * HulkLength * 0.7f;
                // Even indices go on the +Z side and odd ones on −Z, so three windows split two
                // and one.
                float side = (i % 2 == 0) ? 1f : -1f;

                var winGo = new GameObject("Window" + i);
                winGo.transform.SetParent(hulkTransform, false);
                winGo.transform.localPosition = new Vector3(along, 0.39f, side * (HulkWidth * 0.5f + 0.02f));
                // Points each quad's forward along its side's outward Z direction.
                winGo.transform.localRotation = Quaternion.LookRotation(side * Vector3.forward, Vector3.up);
                var mf = winGo.AddComponent<MeshFilter>();
                mf.sharedMesh = quadMesh;
                var mr = winGo.AddComponent<MeshRenderer>();
                mr.sharedMaterial = windowMat;
                // Don't cast shadows from a tiny quad.
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        void BuildDebris(ITerrain terrain, Vector2 xz, int seed)
        {
            int debrisRange = DebrisMax - DebrisMin + 1;
            // The count is DebrisMin plus Abs(seed + 911) mod 2, so two or three slabs; an odd sum
            // gives three.
            int debrisCount = DebrisMin + (Mathf.Abs(seed + 911) % debrisRange);

            var mat = BuildScorchedMaterial();
            for (int i = 0; i < debrisCount; i++)
            {
                float angleFrac = ValueNoise.Sample(i * 2.9f + 0.3f, 1.3f, seed + i * 53);
                float radiusFrac = ValueNoise.Sample(i * 1.7f + 1.1f, 0.9f, seed + i * 89);
                float angle = angleFrac * Mathf.PI * 2f;
                // The 6–14 m scatter ring lies outside the 3.25 m hulk footprint.
                float radius = Mathf.Lerp(DebrisScatterRadiusMin, DebrisScatterRadiusMax, radiusFrac);
                Vector2 offset = new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius);
                Vector2 pos = xz + offset;

                float ashY = terrain != null ? terrain.SampleAshSurface(pos.x, pos.y) : transform.position.y;

                float sizeFrac = ValueNoise.Sample(i * 4.7f + 2.3f, 1.9f, seed + i * 137);
                float size = Mathf.Lerp(DebrisSizeMin, DebrisSizeMax, sizeFrac);

                float yawFrac = ValueNoise.Sample(i * 5.9f + 3.1f, 0.7f, seed + i * 179);
                float tiltFrac = ValueNoise.Sample(i * 6.3f + 4.7f, 1.5f, seed + i * 211);

                var debrisGo = new GameObject("Debris" + i);
                debrisGo.transform.SetParent(transform, false);
                // Set in world space after parenting, this sinks each slab by 30% of its size
                // below the sampled ash, so a 1 m slab sits 0.3 m down.
                debrisGo.transform.position = new Vector3(pos.x, ashY - size * 0.3f, pos.y);
                // One tiltFrac drives both tilts, X within ±20° and Z within ±25° for fractions in
                // 0..1, so the two always lean together.
                debrisGo.transform.rotation = Quaternion.Euler((tiltFrac * 40f) - 20f, yawFrac * 360f, (tiltFrac - 0.5f) * 50f);

                // Each slab gets its own box mesh, 0.6–1.6 m on a side.
                var mesh = PrimitiveMeshFactory.BuildBox(Vector3.zero, Vector3.one * size);
                var mf = debrisGo.AddComponent<MeshFilter>();
                mf.sharedMesh = mesh;
                var mr = debrisGo.AddComponent<MeshRenderer>();
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                mr.receiveShadows = true;
                if (mat != null) mr.sharedMaterial = mat;
            }
        }

        static Material BuildScorchedMaterial()
        {
            if (_scorchedMaterialBuilt) return _scorchedMaterial;
            _scorchedMaterialBuilt = true;
            var shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null)
            {
                Debug.LogError("[Cinder] URP Lit shader not found; wreck site scorched material unavailable.");
                return null;
            }
            // HideAndDontSave keeps the shared material out of the hierarchy, scene saves and
            // asset unloads, so it outlives scene changes.
            var mat = new Material(shader) { name = "WreckScorched", hideFlags = HideFlags.HideAndDontSave };
            mat.SetColor("_BaseColor", ScorchedColor);
            mat.SetFloat("_Smoothness", ScorchedSmoothness);
            _scorchedMaterial = mat;
            return _scorchedMaterial;
        }

        static Material BuildWindowMaterial()
        {
            if (_windowMaterialBuilt) return _windowMaterial;
            _windowMaterialBuilt = true;
            var shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null)
            {
                Debug.LogError("[Cinder] URP Unlit shader not found; wreck site window material unavailable.");
                return null;
            }
            // Unlit so the warm glow reads the same from any angle, regardless of scene lighting.
            var mat = new Material(shader) { name = "WreckWindowEmissive", hideFlags = HideFlags.HideAndDontSave };
            // Only the base colour is set; with the Unlit shader that colour is the whole glow.
            mat.SetColor("_BaseColor", WindowEmissive);
            _windowMaterial = mat;
            return _windowMaterial;
        }
    }
}
