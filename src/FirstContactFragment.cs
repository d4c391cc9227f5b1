/*
 * Spawns a small glowing scale fragment. Create builds a rippled, slightly arched plate mesh, a
 * double-sided lit material and an orange point light on a new object. Update then pulses the
 * light and emission together, and OnDestroy frees the mesh and material the component made.
 */
using UnityEngine;
namespace Cinder
{
    // A shed plate as provenance, not a gift: a broken scale is hard even when ash has filed its edge.
    public sealed class FirstContactFragment : MonoBehaviour
    {
        Mesh mesh; Material material; Light glow;
        public static void Create(Transform parent, Vector3 position)
        {
            var go = new GameObject("Shed wyrm plate");
            go.transform.SetParent(parent, false);
            go.transform.position = position;
            go.transform.rotation = Quaternion.Euler(8f, 30f, 5f);
            var fragment = go.AddComponent<FirstContactFragment>();
            // A 13 by 9 vertex grid gives 117 vertices, indexed y*13+x; 12 by 8 quads of two
            // triangles need 576 indices.
            var v = new Vector3[117]; var uv = new Vector2[v.Length]; var tri = new int[12*8*6];
            for (int y = 0; y <= 8; y++) for (int x = 0; x <= 12; x++)
            {
                float u=x/12f,t=y/8f,curve=1f+.07f*Mathf.Sin(x*4.3f+y*1.8f);
                // The plate spans about 0.7 by 0.45 units, scaled by up to 7% through curve, with
                // a 0.06 arch along its length plus a small ripple.
                v[y*13+x]=new Vector3((u-.5f)*.7f*curve,.06f*Mathf.Sin(u*Mathf.PI)+.015f*Mathf.Sin(x*3+y*2),(t-.5f)*.45f*curve); uv[y*13+x]=new Vector2(u,t);
                if (x<12 && y<8) { int i=(y*12+x)*6, a=y*13+x; tri[i]=a;tri[i+1]=a+13;tri[i+2]=a+1;tri[i+3]=a+1;tri[i+4]=a+13;tri[i+5]=a+14; }
            }
            fragment.mesh = new Mesh { name = "Torn skin plate", vertices = v, triangles = tri, uv = uv };
            fragment.mesh.RecalculateNormals(); fragment.mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = fragment.mesh;
            fragment.material = new Material(Shader.Find("Universal Render Pipeline/Lit")) { color = new Color(0.065f, 0.05f, 0.04f) };
            // A _Cull of 0 draws both faces, and the emission keyword lets Update's _EmissionColor
            // show.
            fragment.material.SetFloat("_Cull",0f); fragment.material.SetFloat("_Smoothness",.4f); fragment.material.EnableKeyword("_EMISSION");
            go.AddComponent<MeshRenderer>().sharedMaterial = fragment.material;
            fragment.glow = go.AddComponent<Light>(); fragment.glow.color=new Color(1,.4f,.07f); fragment.glow.range=3;
        }
        void Update()
        {
            // The pulse swings between 0.38 and 0.62 about every 3.5 seconds of scaled time.
            float pulse = 0.5f + 0.12f*Mathf.Sin(Time.time*1.8f); glow.intensity=pulse;
            material.SetColor("_EmissionColor", new Color(.24f,.075f,.008f)*pulse);
        }
        void OnDestroy() { if (mesh) Destroy(mesh); if (material) Destroy(material); }
    }
}
