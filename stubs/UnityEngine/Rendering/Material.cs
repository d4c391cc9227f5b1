// A stand-in for the Unity engine: Shader (found by any name, stable property ids, global values), Material and
// MaterialPropertyBlock, which keep their properties by name and id, keywords and render queue. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
}

namespace UnityEngine
{
    [Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Found = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        static readonly List<string> s_Names = new List<string>();
        internal static readonly PropertyTable s_Globals = new PropertyTable();

        // The properties of Unity's URP shaders that the game asks about; a shader the stand-in does not know has only those set on a material.
        static readonly string[] s_UrpCommon = { "_BaseMap", "_BaseColor", "_Cutoff", "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull", "_MainTex" };
        static readonly string[] s_UrpLit = { "_Smoothness", "_Metallic", "_BumpScale", "_BumpMap", "_OcclusionStrength", "_OcclusionMap",
            "_EmissionColor", "_EmissionMap" };
        static readonly string[] s_UrpParticles = { "_BumpMap", "_EmissionColor", "_EmissionMap" };

        internal readonly HashSet<int> m_Declared = new HashSet<int>();

        Shader(string shaderName)
        {
            name = shaderName;
            if (!shaderName.StartsWith("Universal Render Pipeline/", StringComparison.Ordinal)) return;
            Declare(s_UrpCommon);
            if (shaderName.EndsWith("/Lit", StringComparison.Ordinal) || shaderName.EndsWith("/Simple Lit", StringComparison.Ordinal)) Declare(s_UrpLit);
            else if (shaderName.Contains("/Particles/")) Declare(s_UrpParticles);
        }

        void Declare(string[] names) { foreach (var n in names) m_Declared.Add(PropertyToID(n)); }

        /// <summary>
        /// Any name gives a shader in this stub, made on first request and reused after, unlike
        /// Unity, which returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (!s_Found.TryGetValue(name, out var s) || s == null) s_Found[name] = s = new Shader(name);
            return s;
        }

        /// <summary>
        /// Always true in this stub, whereas in Unity it depends on whether the shader can run on
        /// the current hardware.
        /// </summary>
        public bool isSupported => true;

        public static int PropertyToID(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (!s_Ids.TryGetValue(name, out int id)) { id = s_Names.Count + 1; s_Ids[name] = id; s_Names.Add(name); }
            return id;
        }

        public static void SetGlobalFloat(string name, float value) => s_Globals.Set(PropertyToID(name), value);
        public static void SetGlobalFloat(int nameID, float value) => s_Globals.Set(nameID, value);
        public static void SetGlobalColor(string name, Color value) => s_Globals.Set(PropertyToID(name), (Vector4)value);
        public static void SetGlobalColor(int nameID, Color value) => s_Globals.Set(nameID, (Vector4)value);
        public static void SetGlobalVector(string name, Vector4 value) => s_Globals.Set(PropertyToID(name), value);
        public static void SetGlobalVector(int nameID, Vector4 value) => s_Globals.Set(nameID, value);
        public static void SetGlobalTexture(string name, Texture value) => s_Globals.Set(PropertyToID(name), value);
        public static void SetGlobalTexture(int nameID, Texture value) => s_Globals.Set(nameID, value);
        public static void SetGlobalVectorArray(string name, Vector4[] values) => s_Globals.Set(PropertyToID(name), (Vector4[])values.Clone());

        public static Color GetGlobalColor(string name) => s_Globals.Get<Vector4>(PropertyToID(name));
        public static Vector4 GetGlobalVector(string name) => s_Globals.Get<Vector4>(PropertyToID(name));
        public static Texture GetGlobalTexture(int nameID) => s_Globals.Get<Texture>(nameID);
    }

    // Values by property id: floats (ints are kept as floats, as Unity does), vectors (colours too), textures, matrices, arrays.
    internal sealed class PropertyTable
    {
        internal Dictionary<int, object> m_Values = new Dictionary<int, object>();

        internal void Set(int id, object value) => m_Values[id] = value;
        internal bool Has(int id) => m_Values.ContainsKey(id);
        internal T Get<T>(int id) => m_Values.TryGetValue(id, out var v) && v is T t ? t : default;
        internal void CopyFrom(PropertyTable other) { foreach (var kv in other.m_Values) m_Values[kv.Key] = kv.Value; }
        internal PropertyTable Clone() { var t = new PropertyTable(); t.CopyFrom(this); return t; }
        internal int Count => m_Values.Count;
        internal void Clear() => m_Values.Clear();
    }

    public class Material : Object
    {
        Shader m_Shader;
        PropertyTable m_Props = new PropertyTable();
        List<string> m_Keywords = new List<string>();
        int m_RenderQueue = -1;

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader), "Value cannot be null.");
            m_Shader = shader;
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source), "Value cannot be null.");
            m_Shader = source.m_Shader;
            name = source.name;
            CopyAll(source);
        }

        void CopyAll(Material source)
        {
            m_Props = source.m_Props.Clone();
            m_Keywords = new List<string>(source.m_Keywords);
            m_RenderQueue = source.m_RenderQueue;
            enableInstancing = source.enableInstancing;
            doubleSidedGI = source.doubleSidedGI;
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        protected internal override void OnCloned()
        {
            m_Props = m_Props.Clone();
            m_Keywords = new List<string>(m_Keywords);
        }

        public Shader shader { get => m_Shader; set { if (value != null) m_Shader = value; } }
        public bool enableInstancing { get; set; }
        public bool doubleSidedGI { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        // -1 means the shader's own queue; the stand-in's shaders all sit in the geometry queue.
        public int renderQueue { get => m_RenderQueue >= 0 ? m_RenderQueue : (int)Rendering.RenderQueue.Geometry; set => m_RenderQueue = value; }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat == null) throw new ArgumentNullException(nameof(mat));
            m_Props.CopyFrom(mat.m_Props);
            m_Keywords = new List<string>(mat.m_Keywords);
        }

        // ---- keywords ----
        public string[] shaderKeywords { get => m_Keywords.ToArray(); set => m_Keywords = value == null ? new List<string>() : new List<string>(value); }
        public void EnableKeyword(string keyword) { if (!m_Keywords.Contains(keyword)) m_Keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);

        // ---- properties ----
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        /// <summary>
        /// Unlike Unity, which asks only the shader, this stub also counts any property already set
        /// on the material.
        /// </summary>
        public bool HasProperty(int nameID) => m_Props.Has(nameID) || (m_Shader != null && m_Shader.m_Declared.Contains(nameID));

        // The main colour and texture are _BaseColor/_BaseMap where the shader has them (URP), else _Color/_MainTex.
        string MainColorName => HasProperty("_BaseColor") ? "_BaseColor" : "_Color";
        string MainTextureName => HasProperty("_BaseMap") ? "_BaseMap" : "_MainTex";
        public Color color { get => GetColor(MainColorName); set => SetColor(MainColorName, value); }
        public Texture mainTexture { get => GetTexture(MainTextureName); set => SetTexture(MainTextureName, value); }

        public void SetFloat(string name, float value) => m_Props.Set(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => m_Props.Set(nameID, value);
        public void SetColor(string name, Color value) => m_Props.Set(Shader.PropertyToID(name), (Vector4)value);
        public void SetColor(int nameID, Color value) => m_Props.Set(nameID, (Vector4)value);
        public void SetVector(string name, Vector4 value) => m_Props.Set(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => m_Props.Set(nameID, value);
        public void SetTexture(string name, Texture value) => m_Props.Set(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => m_Props.Set(nameID, value);

        public float GetFloat(string name) => m_Props.Get<float>(Shader.PropertyToID(name));
        public Color GetColor(string name) => m_Props.Get<Vector4>(Shader.PropertyToID(name));
        public Vector4 GetVector(string name) => m_Props.Get<Vector4>(Shader.PropertyToID(name));
        public Texture GetTexture(string name) => m_Props.Get<Texture>(Shader.PropertyToID(name));

        // Scale and offset live in the texture's _ST vector (scale xy, offset zw), as in Unity.
        Vector4 GetST(string name) => m_Props.m_Values.TryGetValue(Shader.PropertyToID(name + "_ST"), out var v) ? (Vector4)v : new Vector4(1f, 1f, 0f, 0f);
        public Vector2 GetTextureScale(string name) { var st = GetST(name); return new Vector2(st.x, st.y); }
        public Vector2 GetTextureOffset(string name) { var st = GetST(name); return new Vector2(st.z, st.w); }
        public void SetTextureScale(string name, Vector2 value) { var st = GetST(name); m_Props.Set(Shader.PropertyToID(name + "_ST"), new Vector4(value.x, value.y, st.z, st.w)); }
        public void SetTextureOffset(string name, Vector2 value) { var st = GetST(name); m_Props.Set(Shader.PropertyToID(name + "_ST"), new Vector4(st.x, st.y, value.x, value.y)); }
    }

    public sealed class MaterialPropertyBlock
    {
        internal PropertyTable m_Props = new PropertyTable();

        public bool isEmpty => m_Props.Count == 0;
        public void Clear() => m_Props.Clear();

        public void SetFloat(string name, float value) => m_Props.Set(Shader.PropertyToID(name), value);
        public void SetInt(string name, int value) => m_Props.Set(Shader.PropertyToID(name), (float)value);
        public void SetColor(string name, Color value) => m_Props.Set(Shader.PropertyToID(name), (Vector4)value);
        public void SetColor(int nameID, Color value) => m_Props.Set(nameID, (Vector4)value);
        public void SetVector(string name, Vector4 value) => m_Props.Set(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => m_Props.Set(nameID, value);
        public void SetVectorArray(string name, Vector4[] values) => m_Props.Set(Shader.PropertyToID(name), (Vector4[])values.Clone());
    }
}
