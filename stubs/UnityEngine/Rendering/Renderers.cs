// A stand-in for the Unity engine: MeshFilter and the renderers (mesh, skinned, line). They keep their materials,
// property blocks and settings as data and report bounds in world space; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
}

namespace UnityEngine
{
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] m_Materials = new Material[0];
        List<Material> m_Instances = new List<Material>();
        PropertyTable m_Block;
        Dictionary<int, PropertyTable> m_BlocksPerMaterial = new Dictionary<int, PropertyTable>();
        Bounds? m_LocalBounds;

        // Renderers are not Behaviours in Unity: enabled is their own.
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        protected internal override void OnCloned()
        {
            m_Instances = new List<Material>();
            m_Block = m_Block?.Clone();
            var blocks = new Dictionary<int, PropertyTable>();
            foreach (var kv in m_BlocksPerMaterial) blocks[kv.Key] = kv.Value.Clone();
            m_BlocksPerMaterial = blocks;
        }

        // ---- bounds ----
        // The renderer's geometry in its own space (the mesh's bounds for a mesh renderer).
        internal virtual Bounds GeometryBounds => new Bounds(Vector3.zero, Vector3.zero);
        internal virtual Matrix4x4 BoundsMatrix => transform.localToWorldMatrix;

        public Bounds localBounds { get => m_LocalBounds ?? GeometryBounds; set => m_LocalBounds = value; }

        // The local box's eight corners through the local-to-world matrix, boxed again in world space.
        public virtual Bounds bounds => Transformed(localBounds, BoundsMatrix);

        internal static Bounds Transformed(Bounds b, Matrix4x4 m)
        {
            Vector3 c = b.center, e = b.extents;
            var first = m.MultiplyPoint3x4(c - e);
            var result = new Bounds(first, Vector3.zero);
            for (int i = 1; i < 8; i++)
                result.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
            return result;
        }

        // Seen by an enabled camera's view volume (the stand-in renderer culls, it does not draw).
        public bool isVisible => enabled && gameObject.activeInHierarchy && Camera.AnySees(bounds);

        // ---- materials ----
        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = value == null ? new Material[0] : (Material[])value.Clone(); }

        // Reading .material gives this renderer its own copy of the shared material, once, as Unity does.
        public Material material
        {
            get => m_Materials.Length > 0 ? Instance(0) : null;
            set => sharedMaterial = value;
        }

        Material Instance(int i)
        {
            var m = m_Materials[i];
            if (m == null || m_Instances.Contains(m)) return m;
            var copy = new Material(m) { name = m.name + " (Instance)" };
            m_Instances.Add(copy);
            m_Materials[i] = copy;
            return copy;
        }

        // ---- property blocks (copied in and out, as Unity does) ----
        public void SetPropertyBlock(MaterialPropertyBlock properties) => m_Block = properties?.m_Props.Clone();
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) m_BlocksPerMaterial.Remove(materialIndex);
            else m_BlocksPerMaterial[materialIndex] = properties.m_Props.Clone();
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            if (m_Block != null) dest.m_Props.CopyFrom(m_Block);
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex)
        {
            dest.Clear();
            if (m_BlocksPerMaterial.TryGetValue(materialIndex, out var t)) dest.m_Props.CopyFrom(t);
        }
    }

    public sealed class MeshRenderer : Renderer
    {
        internal override Bounds GeometryBounds
        {
            get
            {
                var f = GetComponent<MeshFilter>();
                var m = f != null ? f.sharedMesh : null;
                return m != null ? m.bounds : new Bounds(Vector3.zero, Vector3.zero);
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        Transform[] m_Bones = new Transform[0];

        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get => (Transform[])m_Bones.Clone(); set => m_Bones = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }

        internal override Bounds GeometryBounds => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        // Unity places a skinned renderer's box on its root bone.
        internal override Matrix4x4 BoundsMatrix => (rootBone != null ? rootBone : transform).localToWorldMatrix;

        // A mesh here has no blend shapes (Mesh): there is no weight to keep.
        public void SetBlendShapeWeight(int index, float value) { }

        // The current pose into mesh: a mesh here has no bone weights (Mesh), so the pose is the shared mesh as it is.
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (sharedMesh == null) mesh.Clear();
            else mesh.CopyFrom(sharedMesh);
        }
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] m_Positions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get => widthCurve.Evaluate(0f) * widthMultiplier; set => SetWidths(value, endWidth); }
        public float endWidth { get => widthCurve.Evaluate(1f) * widthMultiplier; set => SetWidths(startWidth, value); }
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Linear(0f, 1f, 1f, 1f);

        void SetWidths(float start, float end)
        {
            widthMultiplier = 1f;
            widthCurve = AnimationCurve.Linear(0f, start, 1f, end);
        }

        public int positionCount
        {
            get => m_Positions.Length;
            set => Array.Resize(ref m_Positions, Math.Max(0, value));
        }
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_Positions.Length) { Debug.LogError("LineRenderer.SetPosition index out of bounds!"); return; }
            m_Positions[index] = position;
        }

        // The points boxed and grown by half the widest width; in world space when useWorldSpace is on.
        Bounds PointsBox()
        {
            if (m_Positions.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
            var b = new Bounds(m_Positions[0], Vector3.zero);
            foreach (var p in m_Positions) b.Encapsulate(p);
            b.Expand(Mathf.Max(startWidth, endWidth));
            return b;
        }
        internal override Bounds GeometryBounds => useWorldSpace ? new Bounds(Vector3.zero, Vector3.zero) : PointsBox();
        public override Bounds bounds => useWorldSpace ? (m_Positions.Length == 0 ? new Bounds(transform.position, Vector3.zero) : PointsBox()) : base.bounds;
    }
}
