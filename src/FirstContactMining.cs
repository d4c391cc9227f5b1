/*
 * Turns a glass bed into a worked mining site. It hides the bed's renderers and places fourteen
 * crystal structures, breaking the first ten into rubble and trimming four of those into stumps.
 * It then sinks tilted crystals as an exposed vein and lays thin strip meshes on the ash as
 * excavation scars. The component keeps every mesh and material it creates in its lists and
 * destroys them with itself.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Cinder
{
    public sealed class FirstContactMining : MonoBehaviour
    {
        /// <summary>
        /// The Material factory also adds to these lists any material the crystal builder makes
        /// through it.
        /// </summary>
        readonly List<Mesh> meshes = new();
        readonly List<Material> materials = new();
        readonly Dictionary<string, Material> surfaces = new();
        public static void Build(GlassBed bed, ITerrain terrain)
        {
            foreach (var renderer in bed.GetComponentsInChildren<Renderer>()) renderer.enabled = false;
            var mining = bed.gameObject.AddComponent<FirstContactMining>();
            var mineral = ResourceForms.MineralFlake(); mining.meshes.Add(mineral);
            var rubble = mining.Material(new Color(.53f,.62f,.6f));
            for (int i=0;i<14;i++)
            {
                bool cut=i<10;
                // The first six stand at x -6 or 2 with z -30, -6 and 18 per pair; the rest
                // alternate x -16 and 4, stepping z by 20 per pair from -30 to 30.
                var p = i<6 ? new Vector3(-6+i%2*8,0,-30+i/2*24) : new Vector3((i%2==0?-16:4),0,-30+(i-6)/2*20);
                // Size cycles 3.2, 3.8, 4.4, 5.0 with i, and i*113 gives each structure its own
                // seed.
                var crystal = ReviewedCrystalStructure.Build(bed.transform, i, p, 3.2f+i%4*.6f, i*113, terrain, mining.meshes, mining.surfaces, mining.Material);
                if (cut)
                {
                    var scatter = new GameObject("Mined crystal rubble").transform; scatter.SetParent(bed.transform,false);
                    var c = new CrystalScatter(crystal,scatter,mineral,rubble,terrain,5.5f,4217+i); c.Shatter(true); c.Tick(0,.15f);
                    // Only cut indices 6 to 9 become stumps; 10 to 13 stay whole.
                    if (i >= 6) mining.CutStumps(crystal,terrain);
                }
            }
            mining.ExposedVein(terrain);
            var substrate = new Material(terrain.AshMaterial){name="Excavated substrate"}; mining.materials.Add(substrate);
            mining.Scar(terrain, bed.transform.position, new Vector2(-14,-46), new Vector2(-14,43), 1.8f, substrate);
            mining.Scar(terrain, bed.transform.position, new Vector2(5,-46), new Vector2(5,43), 1.8f, substrate);
            mining.Scar(terrain, bed.transform.position, new Vector2(-5,-42), new Vector2(-5,40), 5.5f, substrate);
            // Side is the route's left-hand perpendicular, so the loop lays two rows of 1.3-unit
            // scars 16 units apart.
            var start = new Vector2(35,-25); var end = new Vector2(130,-65); var travel=(end-start).normalized; var side=new Vector2(-travel.y,travel.x);
            for (int i=0;i<29;i++)for(int s=-1;s<=1;s+=2)
            {
                var p=Vector2.Lerp(start,end,i/28f)+side*s*8;
                mining.Scar(terrain,bed.transform.position,p-travel*.65f,p+travel*.65f,2.2f,substrate);
            }
            mining.Scar(terrain,bed.transform.position,new Vector2(-35,30),new Vector2(-6,35),3.5f,substrate);
        }
        // The lower crystal bodies stay as irregular mineral stumps after the visible cap is
        // collected; clipping them flatly into the worked surface made the discard read synthetic.
        void CutStumps(Transform crystal, ITerrain terrain)
        {
            // A child named Mineral must exist; it is re-enabled so the stump shows.
            var mineral = crystal.Find("Mineral"); mineral.gameObject.SetActive(true);
            foreach (var filter in mineral.GetComponentsInChildren<MeshFilter>())
            {
                var mesh=filter.sharedMesh; var vertices=mesh.vertices;
                for(int i=0;i<vertices.Length;i++)
                {
                    var world=filter.transform.TransformPoint(vertices[i]);
                    // Clamping in world space respects the filter's transform: a vertex more than
                    // 0.7 above the ash at its x,z drops to that height, and lower vertices are
                    // kept.
                    world.y=Mathf.Min(world.y,terrain.SampleAshSurface(world.x,world.z)+.7f);
                    vertices[i]=filter.transform.InverseTransformPoint(world);
                }
                mesh.vertices=vertices; mesh.RecalculateNormals(); mesh.RecalculateBounds();
            }
        }
        void ExposedVein(ITerrain terrain)
        {
            for(int i=12;i<18;i++)
            {
                int side=i%2==0?-1:1;
                // i/2 gives 6, 6, 7, 7, 8, 8, so pairs share z 17, 25.5 and 34, split to x -16 and
                // 4.
                var position=new Vector3(-6+side*10,0,-34+i/2*8.5f);
                var crystal = ReviewedCrystalStructure.Build(transform,2,position,4.4f+i%3*.45f,i*137,terrain,meshes,surfaces,Material);
                crystal.localRotation=Quaternion.Euler(0,i*137,side*68);
                // With the 68 degree tilt, this 3-unit drop leaves the crystals half buried.
                crystal.position-=Vector3.up*3;
                crystal.name="Mineral exposed in quarry wall";
            }
        }
        Material Material(Color color)
        {
            var material=new Material(Shader.Find("Universal Render Pipeline/Lit"));
            material.color=color; material.SetFloat("_Cull",0); material.EnableKeyword("_EMISSION"); materials.Add(material); return material;
        }
        void Scar(ITerrain terrain,Vector3 center,Vector2 a,Vector2 b,float width,Material material)
        {
            const int files=45;
            var verts=new Vector3[files*2]; var tris=new int[(files-1)*6]; var traveled=new Vector2[verts.Length];
            var age=new Vector2[verts.Length]; var color=new Color[verts.Length];
            // Width is the offset to each side of the centre line, so the full strip is twice as
            // wide.
            var side=new Vector2(-(b-a).y,(b-a).x).normalized;
            for(int i=0;i<files;i++)
            {
                float t=i/(files-1f);
                // Taper is zero at both ends and reaches full width once t is 0.1 from either end,
                // with an 18% wobble; at t=0.05 it is 0.5 before the wobble.
                float taper=Mathf.SmoothStep(0,1,Mathf.Min(t,1-t)*10)*(1+.18f*Mathf.Sin(i*2.3f));
                for(int edge=0;edge<2;edge++)
                {
                    var world=Vector2.Lerp(a,b,t)+side*width*taper*(edge==0?-1:1);
                    var p=new Vector3(center.x+world.x,0,center.z+world.y);
                    // Lifting 0.06 above the sampled ash keeps the strip just over the terrain.
                    p.y=terrain.SampleAshSurface(p.x,p.z)+.06f;
                    verts[i*2+edge]=transform.InverseTransformPoint(p);
                    traveled[i*2+edge]=new Vector2(.025f,0); age[i*2+edge]=new Vector2(.8f,0);
                }
                if(i!=files-1)
                {
                    int q=i*2, tri=i*6;
                    // Each pair of edge rows forms one quad, 44 quads and 264 indices in all.
                    tris[tri]=q;tris[tri+1]=q+1;tris[tri+2]=q+2;tris[tri+3]=q+1;tris[tri+4]=q+3;tris[tri+5]=q+2;
                }
            }
            var mesh=new Mesh{name="Excavated seam",vertices=verts,triangles=tris,uv2=traveled,uv3=age,colors=color}; mesh.RecalculateNormals();
            meshes.Add(mesh);
            var channel=new GameObject("Stripped mining ground"); channel.transform.SetParent(transform,false);
            channel.AddComponent<MeshFilter>().sharedMesh=mesh; channel.AddComponent<MeshRenderer>().sharedMaterial=material;
        }
        void OnDestroy()
        {
            foreach(var mesh in meshes) Dispose(mesh);
            foreach(var material in materials) Dispose(material);
        }
        static void Dispose(Object value)
        {
            // Destroy is used in play mode; outside it, DestroyImmediate is needed.
            if(Application.isPlaying) Object.Destroy(value);
            else Object.DestroyImmediate(value);
        }
    }
}
