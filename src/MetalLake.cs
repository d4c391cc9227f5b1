using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cinder
{
    /// <summary>
    /// A lake of molten metal in a caldera floor. The transform sits at the lake centre,
    /// MeltBelowOrigin above the melt; the melt fills the crater to just under its lowest rim
    /// point. Lakes scald on entry (LiquidHazard) and are pushed to shaders as lake globals.
    /// </summary>
    public sealed class MetalLake : MonoBehaviour
    {
        public static IReadOnlyList<MetalLake> Live => _live;
        static readonly List<MetalLake> _live = new List<MetalLake>(8);

        const float Radius = 37.5f;
        const float ShoreWidth = 6f;
        const float MeltBelowOrigin = 1.5f;
        const float MeltMinAboveFloor = 0.4f;
        const float MeltBelowRim = 0.6f;
        const float RimNoiseRatio = 0.08f;
        const int RingSegments = 48;
        const int MaxGlobalLakes = 8;

        const string VoiceBank = "ambient/lava";
        const float VoiceMinDistance = 12f;
        const float VoiceMaxDistance = 140f;
        const float VoiceVolume = 0.6f;

        const string LakesGlobal = "_CinderMetalLakes";
        const string LakeCountGlobal = "_CinderMetalLakeCount";

        static readonly Color MeltColor = new Color(1f, 0.42f, 0.08f);
        static readonly Color MeltGlow = new Color(3.2f, 1.1f, 0.18f);
        static readonly Color CrustColor = new Color(0.07f, 0.055f, 0.05f);
        static readonly Color LightColor = new Color(1f, 0.5f, 0.18f);
        const float GlowPulseSpeed = 0.6f, GlowPulseAmount = 0.12f;

        static readonly Vector4[] _globals = new Vector4[MaxGlobalLakes];

        /// <summary>World height of the melt surface.</summary>
        public float MeltSurfaceY { get; private set; }

        Vector2 _xz;
        float _phase;
        Material _meltMaterial, _crustMaterial;
        readonly List<Mesh> _meshes = new List<Mesh>();

        public static MetalLake Spawn(Transform parent, ITerrain terrain, Vector2 xz, float floorY)
        {
            // The melt rises to just under the lowest point of the ground on the lake's rim, and
            // never lower than a little above the crater floor.
            float rimLow = float.PositiveInfinity;
            for (int i = 0; i < RingSegments; i++)
            {
                float a = i * Mathf.PI * 2f / RingSegments;
                rimLow = Mathf.Min(rimLow, terrain.SampleAshSurface(xz.x + Mathf.Cos(a) * Radius, xz.y + Mathf.Sin(a) * Radius));
            }
            float melt = Mathf.Max(floorY + MeltMinAboveFloor, rimLow - MeltBelowRim);

            var go = new GameObject("MetalLake");
            go.transform.SetParent(parent, false);
            go.transform.position = new Vector3(xz.x, melt + MeltBelowOrigin, xz.y);
            var lake = go.AddComponent<MetalLake>();
            lake._xz = xz;
            lake.MeltSurfaceY = melt;
            lake.Build(terrain);
            LandmarkVoice.Attach(go.transform, VoiceBank, VoiceMinDistance, VoiceMaxDistance, VoiceVolume);
            return lake;
        }

        /// <summary>Horizontal test against each lake's radius plus the margin.</summary>
        public static bool PointInAnyLake(Vector3 p, float margin = 0f)
        {
            for (int i = 0; i < _live.Count; i++)
            {
                var lake = _live[i];
                if (lake == null) continue;
                float dx = p.x - lake._xz.x, dz = p.z - lake._xz.y, r = Radius + margin;
                if (dx * dx + dz * dz <= r * r) return true;
            }
            return false;
        }

        /// <summary>Centre of the horizontally nearest lake; p itself when there is none.</summary>
        public static Vector3 NearestLakeCenter(Vector3 p)
        {
            Vector3 best = p; float bestSq = float.PositiveInfinity;
            foreach (var lake in _live)
            {
                if (lake == null) continue;
                Vector3 c = lake.transform.position;
                float sq = (c.x - p.x) * (c.x - p.x) + (c.z - p.z) * (c.z - p.z);
                if (sq < bestSq) { bestSq = sq; best = c; }
            }
            return best;
        }

        /// <summary>Zeroes the shader lake list before a world places its lakes.</summary>
        public static void ClearLakeGlobals()
        {
            for (int i = 0; i < _globals.Length; i++) _globals[i] = Vector4.zero;
            Shader.SetGlobalVectorArray(LakesGlobal, _globals);
            Shader.SetGlobalFloat(LakeCountGlobal, 0f);
        }

        /// <summary>Publishes the live lakes to shaders: x, z, radius and melt height each.</summary>
        public static void PushLakeGlobals()
        {
            int n = 0;
            foreach (var lake in _live)
            {
                if (lake == null || n >= MaxGlobalLakes) continue;
                _globals[n++] = new Vector4(lake._xz.x, lake._xz.y, Radius, lake.MeltSurfaceY);
            }
            for (int i = n; i < _globals.Length; i++) _globals[i] = Vector4.zero;
            Shader.SetGlobalVectorArray(LakesGlobal, _globals);
            Shader.SetGlobalFloat(LakeCountGlobal, n);
        }

        // Registered in Awake so the lake counts for placement as soon as it exists.
        void Awake() => _live.Add(this);

        void OnDestroy()
        {
            _live.Remove(this);
            foreach (var mesh in _meshes) if (mesh != null) Destroy(mesh);
            if (_meltMaterial != null) Destroy(_meltMaterial);
            if (_crustMaterial != null) Destroy(_crustMaterial);
        }

        void Build(ITerrain terrain)
        {
            _phase = (_xz.x * 0.019f + _xz.y * 0.027f) % 6.2831855f;
            // One rim shape, shared by the melt and its crust so they meet without a gap.
            var radii = new float[RingSegments];
            int seed = CinderConfig.Seed + Mathf.RoundToInt(_xz.x * 5f) + Mathf.RoundToInt(_xz.y * 11f);
            for (int i = 0; i < RingSegments; i++)
                radii[i] = Radius * (1f + (ValueNoise.Sample(i / (float)RingSegments * 7f, 0.5f, seed) - 0.5f) * 2f * RimNoiseRatio);
            float meltLocal = MeltSurfaceY - transform.position.y;

            _meltMaterial = new Material(Shader.Find("Cinder/MoltenMetal") ?? Shader.Find("Universal Render Pipeline/Unlit")) { name = "Molten metal" };
            _meltMaterial.SetColor("_BaseColor", MeltColor);
            _meltMaterial.SetColor("_EmissionColor", MeltGlow);
            _meltMaterial.EnableKeyword("_EMISSION");
            AddPart("Melt", MeltDisc(radii, meltLocal), _meltMaterial, false);

            _crustMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Cooled lake crust" };
            _crustMaterial.SetColor("_BaseColor", CrustColor);
            _crustMaterial.SetFloat("_Smoothness", 0.2f);
            AddPart("Crust shore", Shore(terrain, radii, meltLocal), _crustMaterial, true);

            var glow = new GameObject("Melt glow");
            glow.transform.SetParent(transform, false);
            glow.transform.localPosition = new Vector3(0f, meltLocal + 6f, 0f);
            var light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = LightColor;
            light.intensity = 2.5f;
            light.range = Radius * 2.2f;
            light.shadows = LightShadows.None;
        }

        void AddPart(string name, Mesh mesh, Material material, bool shadows)
        {
            _meshes.Add(mesh);
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            r.receiveShadows = shadows;
        }

        // A flat fan at the melt height, facing up.
        static Mesh MeltDisc(float[] radii, float y)
        {
            int seg = radii.Length;
            var v = new List<Vector3> { new Vector3(0f, y, 0f) };
            var t = new List<int>();
            for (int i = 0; i < seg; i++)
            {
                float a = i * Mathf.PI * 2f / seg;
                v.Add(new Vector3(Mathf.Cos(a) * radii[i], y, Mathf.Sin(a) * radii[i]));
                t.Add(0); t.Add(1 + (i + 1) % seg); t.Add(1 + i);
            }
            return Finish("MetalLakeMelt", v, t);
        }

        // The crust from the melt's edge up to the ground ShoreWidth beyond it, so the lake meets
        // the crater wall whatever its slope.
        Mesh Shore(ITerrain terrain, float[] radii, float meltLocal)
        {
            int seg = radii.Length;
            var v = new List<Vector3>();
            var t = new List<int>();
            Vector3 o = transform.position;
            for (int i = 0; i < seg; i++)
            {
                float a = i * Mathf.PI * 2f / seg, c = Mathf.Cos(a), s = Mathf.Sin(a);
                float outer = radii[i] + ShoreWidth;
                float ground = terrain.SampleAshSurface(o.x + c * outer, o.z + s * outer) - o.y;
                v.Add(new Vector3(c * radii[i], meltLocal + 0.02f, s * radii[i]));
                v.Add(new Vector3(c * outer, Mathf.Max(ground, meltLocal + 0.3f), s * outer));
                int i0 = 2 * i, i1 = 2 * ((i + 1) % seg);
                t.Add(i0); t.Add(i1 + 1); t.Add(i0 + 1);
                t.Add(i0); t.Add(i1); t.Add(i1 + 1);
            }
            return Finish("MetalLakeCrust", v, t);
        }

        static Mesh Finish(string name, List<Vector3> v, List<int> t)
        {
            var mesh = new Mesh { name = name };
            mesh.SetVertices(v);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        void Update()
        {
            if (_meltMaterial == null) return;
            // Each lake's glow breathes slowly, out of step with its neighbours.
            float pulse = 1f + Mathf.Sin(Time.time * GlowPulseSpeed + _phase) * GlowPulseAmount;
            _meltMaterial.SetColor("_EmissionColor", MeltGlow * pulse);
        }
    }
}
