/*
 * Scatters sheltered foliage, fern-tree groves and leaf litter over the terrain, then batches
 * every instance into one combined mesh per 128-unit ground cell. Build attaches the component and
 * runs Populate, so TreeRoots, GroveCenters and UnderstoryPlants are filled by the time Build
 * returns. Populate samples hashed positions and filters them by clearance, slope, a wave mask,
 * relief and shelter. Accepted positions become groves with understory and litter, low colonies,
 * or both. Every mesh it creates goes into owned, and OnDestroy releases those meshes and the
 * material.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
namespace Cinder
{
    public sealed class NestHabitat:MonoBehaviour
    {
        /// <summary>
        /// Generation stops once both caps are reached or 18000 samples have been tried, whichever
        /// comes first.
        /// </summary>
        const int MaxGroves=24,MaxLowColonies=1200;
        Material material;
        public readonly List<Vector3>TreeRoots=new List<Vector3>();
        public readonly List<Vector3>GroveCenters=new List<Vector3>();
        /// <summary>
        /// Holds the template meshes, each grove's litter mesh and every combined chunk mesh, so
        /// that OnDestroy can free them all.
        /// </summary>
        readonly List<Mesh>owned=new List<Mesh>();
        /// <summary>
        /// Counts only the Patch placements that pass Clear; low-colony plants are not included.
        /// </summary>
        public int UnderstoryPlants{get;private set;}
        public static void Build(Transform parent,ITerrain terrain)
        {var go=new GameObject("Sheltered foliage and low mountain cover");go.transform.SetParent(parent,false);go.AddComponent<NestHabitat>().Populate(terrain);}
        void Populate(ITerrain terrain)
        {
            material=new Material(Shader.Find("Cinder/Flora")){name="Muted habitat foliage"};material.SetTexture("_SpireTex",Resources.Load<Texture2D>("Terrain/fungalcap_albedo_v1"));
            // The four templates are never rendered directly; they are copied into chunk meshes
            // through CombineInstance, so they stay owned for cleanup.
            var frond=ResourceForms.Frond(1);ResourceForms.DressFoliage(frond,new Color(.27f,.32f,.19f));owned.Add(frond);var rosette=ResourceForms.MarshGrass();ResourceForms.DressFoliage(rosette,new Color(.35f,.36f,.24f));owned.Add(rosette);var heavyFrond=ResourceForms.Frond(2);ResourceForms.DressFoliage(heavyFrond,new Color(.24f,.31f,.17f));owned.Add(heavyFrond);var trunk=Trunk();owned.Add(trunk);
            var chunks=new Dictionary<Vector2Int,List<CombineInstance>>();
            // Buckets an instance by floor(x/128) and floor(z/128); for example x=-10, z=130 lands
            // in cell (-1,1). The matrix carries the full position, so chunk objects need no
            // offset of their own.
            void Add(Mesh mesh,Vector3 p,Quaternion rotation,Vector3 scale)
            {var cell=new Vector2Int(Mathf.FloorToInt(p.x/128f),Mathf.FloorToInt(p.z/128f));if(!chunks.TryGetValue(cell,out var list)){list=new List<CombineInstance>();chunks.Add(cell,list);}list.Add(new CombineInstance{mesh=mesh,transform=Matrix4x4.TRS(p,rotation,scale)});}
            // Rejects protected areas, points within reach of roads, the approach route, home,
            // lakes, sources, ascents and the playable edge, and steep ground. The slope is a
            // central difference over 4 units: a 2-unit rise across x gives dx=.5, and .25 is
            // below .65², so the point passes.
            bool Clear(Vector2 p)
            {
                if(LowWaterLandscape.KeepClear(p)||NestRegionEnvironment.RoadDistance(p.x,p.y)<32f||NestRegionEnvironment.Distance(p,NestApproach.Route)<33f||Vector2.Distance(p,NestLevel.HomeXZ)<95f||NestRegionEnvironment.LakeRadius(p.x,p.y)<1.08f||NestLevel.NearSource(p,4f)||Mathf.Max(Mathf.Abs(p.x),Mathf.Abs(p.y))>NestRegionEnvironment.PlayableHalfExtent-4f)return false;
                foreach(var path in NestRegionEnvironment.Ascents){NestRegionEnvironment.AscentSample(p,path,out var d,out _);if(d<24f)return false;}
                var dx=(terrain.SampleAshSurface(p.x+2f,p.y)-terrain.SampleAshSurface(p.x-2f,p.y))/4f;var dz=(terrain.SampleAshSurface(p.x,p.y+2f)-terrain.SampleAshSurface(p.x,p.y-2f))/4f;return dx*dx+dz*dz<.65f*.65f;
            }
            // Patches are skipped silently when Clear fails. Seeds divisible by 3 use the rosette,
            // and only large patches with scale above .4 get the 1.5 height factor.
            void Patch(Vector2 p,int seed,bool large=false)
            {if(!Clear(p))return;float scale=Mathf.Lerp(.22f,.48f,Hash01(seed));Add(seed%3==0?rosette:frond,new Vector3(p.x,terrain.SampleAshSurface(p.x,p.y)-.08f,p.y),Quaternion.Euler(0,Hash01(seed+1)*360,0),new Vector3(2f,scale>.4f&large?1.5f:.65f,2f)*scale);UnderstoryPlants++;}
            int low=0,treeCount=0;
            for(int i=0;i<18000&&(low<MaxLowColonies||GroveCenters.Count<MaxGroves);i++)
            {
                // Hash indices i*5 and i*5+1 place the sample inside ±495 on both axes, so the
                // layout is the same on every run.
                float x=Mathf.Lerp(-495f,495f,Hash01(i*5));float z=Mathf.Lerp(-495f,495f,Hash01(i*5+1));Vector2 c=new Vector2(x,z);if(!Clear(c))continue;
                bool ascentRestricted=false;foreach(var p in NestRegionEnvironment.Ascents){NestRegionEnvironment.AscentSample(c,p,out var d,out _);if(d<24f)ascentRestricted=true;}if(ascentRestricted)continue;
                // The sine/cosine sum below .25 cuts the sampled area into wavy bands, leaving
                // open ground between vegetated strips.
                float groundY=terrain.SampleAshSurface(x,z);float dx=(terrain.SampleAshSurface(x+2,z)-terrain.SampleAshSurface(x-2,z))/4;float dz=(terrain.SampleAshSurface(x,z+2)-terrain.SampleAshSurface(x,z-2))/4;if(dx*dx+dz*dz>.65f*.65f||Mathf.Sin(x*.027f+Mathf.Sin(z*.023f)*2)+Mathf.Cos(z*.039f)<.25f)continue;
                float rise=NestRegionEnvironment.Relief(x,z);if(rise>125)continue;
                // Probes six directions at 60° steps, 42 units out, and counts the ground that
                // rises more than 12 units above this point; the count measures how enclosed the
                // spot is.
                int sheltered=0;for(int n=0;n<6;n++){float a=n*Mathf.PI/3;if(terrain.SampleAshSurface(x+Mathf.Cos(a)*42,z+Mathf.Sin(a)*42)>groundY+12)sheltered++;}
                // A grove also needs every existing grove centre to be at least 60 units away
                // horizontally, and only every third sample qualifies.
                bool groveCenter=sheltered>=2&&rise<70&&GroveCenters.Count<MaxGroves&&i%3==0;foreach(var g in GroveCenters)if(Vector2.Distance(c,new Vector2(g.x,g.z))<60f)groveCenter=false;
                if(groveCenter)
                {
                    // Places up to 11 trees on a golden-angle spiral (2.39996 rad) with up to .8
                    // rad of jitter, at radii 6–18. Any tree closer than 4.5 to an accepted tree
                    // is dropped; the centre c is always the first tree.
                    var trees=new List<Vector2>{c};for(int t=0;t<11;t++){float angle=t*2.39996f+Hash01(i+t)*.8f;float radius=Mathf.Lerp(6f,18f,Hash01(i*31+t));Vector2 p=c+new Vector2(Mathf.Cos(angle),Mathf.Sin(angle))*radius;if(!Clear(p))continue;bool crowded=false;foreach(var other in trees)if(Vector2.Distance(other,p)<4.5f)crowded=true;if(!crowded)trees.Add(p);}
                    // Fewer than four trees discards the grove entirely, but the same sample can
                    // still become a low colony below.
                    if(trees.Count>=4)
                    {
                        GroveCenters.Add(new Vector3(x,groundY,z));for(int t=0;t<trees.Count;t++)
                        {
                            // The trunk mesh is 4.4 tall, so the crown offset of 4.3*height keeps
                            // the fronds just under the tip at every scale. The root is sunk .2
                            // into the ground.
                            Vector2 p=trees[t];float height=Mathf.Lerp(.6f,1.65f,Hash01(i*17+t));Vector3 root=new Vector3(p.x,terrain.SampleAshSurface(p.x,p.y)-.2f,p.y);float heading=Hash01(i*19+t)*360;
                            Add(trunk,root,Quaternion.Euler(0,heading,0),Vector3.one*height);
                            // Fronds turn 137.5° apart in yaw, and their pitch cycles through 55°,
                            // 70° and 85°.
                            for(int frondNo=0;frondNo<7;frondNo++)Add(heavyFrond,root+Vector3.up*4.3f*height,Quaternion.Euler(0,heading+frondNo*137.5f,55+frondNo%3*15),Vector3.one*height*.8f);
                            TreeRoots.Add(root);treeCount++;
                            for(int k=0;k<12;k++){float angle=k*2.39996f+t;float radius=Mathf.Lerp(1.1f,5f,Hash01(i*47+t*13+k));Patch(p+new Vector2(Mathf.Cos(angle),Mathf.Sin(angle))*radius,i*91+t*13+k,true);}
                        }
                        // Taking the square root of the hash spreads the 130 patches evenly over a
                        // disc of radius 23; every fifth patch is large.
                        for(int k=0;k<130;k++){float angle=Hash01(i*251+k)*Mathf.PI*2,radius=Mathf.Sqrt(Hash01(i*277+k))*23;Patch(c+new Vector2(Mathf.Cos(angle),Mathf.Sin(angle))*radius,i*317+k,k%5==0);}
                        // Litter vertices are relative to the grove centre, so the instance is
                        // placed at that centre with no rotation and unit scale.
                        var debris=Litter(terrain,new Vector3(x,groundY,z),i,Clear);owned.Add(debris);Add(debris,new Vector3(x,groundY,z),Quaternion.identity,Vector3.one);
                    }
                }
                if(low<MaxLowColonies)
                {
                    // Each low colony has 2 to 4 plants, chosen by i%3.
                    int patches=2+i%3;
                    // These plants sit 2.2 units from the sample and are not checked by Clear
                    // themselves. Sheltered samples get taller fronds.
                    for(int k=0;k<patches;k++){float angle=k*2.4f+i;Vector2 p=new Vector2(x+Mathf.Cos(angle)*2.2f,z+Mathf.Sin(angle)*2.2f);float py=terrain.SampleAshSurface(p.x,p.y)-.08f;float scale=Mathf.Lerp(.18f,.4f,Hash01(i*5+2+k));bool rosetteKind=i%3==0;Add(rosetteKind?rosette:frond,new Vector3(p.x,py,p.y),Quaternion.Euler(0,Hash01(i*5+3+k)*360,0),rosetteKind?new Vector3(1.2f,.8f,1.2f)*scale:new Vector3(1.5f,sheltered>=2?1.3f:.55f,1.5f)*scale);}
                    low++;
                }
            }
            // 32-bit indices let a dense cell exceed 65535 vertices. Each chunk merges into a
            // single submesh with one shared material.
            foreach(var kv in chunks){var mesh=new Mesh{name="Habitat chunk "+kv.Key,indexFormat=IndexFormat.UInt32};mesh.CombineMeshes(kv.Value.ToArray(),true,true);mesh.RecalculateBounds();owned.Add(mesh);var chunk=new GameObject(mesh.name);chunk.transform.SetParent(transform,false);chunk.AddComponent<MeshFilter>().sharedMesh=mesh;chunk.AddComponent<MeshRenderer>().sharedMaterial=material;}
            Debug.Log($"[NestHabitat] {low} low colonies, {treeCount} trees in {GroveCenters.Count} groves, {UnderstoryPlants} understory plants, {chunks.Count} render chunks");
        }
        /// <summary>
        /// Tries 1400 quads within radius 22 and keeps each with probability Lerp(1,.25,r/22); for
        /// example r=11 gives .625, so litter thins toward the edge. Candidates that fail the
        /// supplied validity test are skipped.
        /// </summary>
        static Mesh Litter(ITerrain terrain,Vector3 center,int seed,System.Func<Vector2,bool>valid)
        {
            float Hash(int i)=>AshTerrainGenerator.UniformHash01(seed+98731,i);
            var verts=new List<Vector3>();var colors=new List<Color>();var uvs=new List<Vector2>();var tris=new List<int>();
            for(int i=0;i<1400;i++)
            {
                float angle=Hash(i*5)*Mathf.PI*2;float radius=Mathf.Sqrt(Hash(i*5+1))*22;Vector2 c=new Vector2(center.x+Mathf.Cos(angle)*radius,center.z+Mathf.Sin(angle)*radius);
                if(!valid.Invoke(c)||Hash(i*5+2)>Mathf.Lerp(1f,.25f,radius/22))continue;
                float heading=Hash(i*5+3)*Mathf.PI*2;float length=Mathf.Lerp(.12f,.55f,Hash(i*5+4));Vector2 forward=new Vector2(Mathf.Cos(heading),Mathf.Sin(heading))*length,side=new Vector2(-forward.y,forward.x)*.23f;int vertex=verts.Count;
                // The quad is a diamond, long along the heading and .23 as wide. Each corner is
                // raised .012 above the sampled ground so it does not sink into it.
                foreach(var offset in new Vector2[]{-forward,side,forward,-side})
                {Vector2 p=c+offset;verts.Add(new Vector3(p.x,terrain.SampleAshSurface(p.x,p.y)+.012f,p.y)-center);colors.Add(Color.Lerp(new Color(.12f,.115f,.08f,0),new Color(.2f,.18f,.12f,0),Hash(i)));uvs.Add(Vector2.zero);}
                tris.Add(vertex);tris.Add(vertex+1);tris.Add(vertex+2);tris.Add(vertex);tris.Add(vertex+2);tris.Add(vertex+3);
            }
            var mesh=new Mesh{name="Grounded grove leaf litter"};
            mesh.SetVertices(verts);mesh.SetColors(colors);mesh.SetUVs(0,uvs);mesh.SetTriangles(tris,0);mesh.RecalculateNormals();mesh.RecalculateBounds();return mesh;
        }

        /// <summary>
        /// Builds ten rings of seven vertices, narrowing from radius .5 to .16 over a height of
        /// 4.4. The x lean of .35*h² bends mostly near the top.
        /// </summary>
        static Mesh Trunk()
        {
            // A narrow arborescent trunk with a slight asymmetric lean reads as a
            // living fern tree, unlike a cylinder sprouting branches from the sky.
            const int rings=9,sides=7;
            var verts=new List<Vector3>();var colors=new List<Color>();var uvs=new List<Vector2>();var tris=new List<int>();
            for(int ring=0;ring<=rings;ring++)
            {
                float height=ring/(float)rings;
                float radius=Mathf.Lerp(.50f,.16f,height);
                for(int side=0;side<sides;side++)
                {
                    float angle=side*Mathf.PI*2/sides;
                    verts.Add(new Vector3(.35f*height*height+Mathf.Cos(angle)*radius,4.4f*height,Mathf.Sin(angle)*radius));
                    colors.Add(Color.Lerp(new Color(.12f,.13f,.10f,0),new Color(.25f,.24f,.17f,0),height));uvs.Add(Vector2.zero);
                    // Ring 0 only supplies vertices; each later ring stitches a quad strip down to
                    // the ring beneath it.
                    if(ring==0)continue;
                    // For example, ring 1 side 6 gives current 13, next 7 (wrapping to side 0) and
                    // below 6.
                    int current=ring*sides+side,next=ring*sides+(side+1)%sides,below=current-sides;
                    tris.Add(current);tris.Add(next);tris.Add(below);
                    tris.Add(next);tris.Add(next-sides);tris.Add(below);
                }
            }
            var mesh=new Mesh{name="Curved fern-tree stem"};
            mesh.SetVertices(verts);mesh.SetColors(colors);mesh.SetUVs(0,uvs);mesh.SetTriangles(tris,0);mesh.RecalculateNormals();mesh.RecalculateBounds();return mesh;
        }

        void OnDestroy()
        {
            // Destroy is only allowed in play mode, so edit-mode teardown uses DestroyImmediate.
            // The Unity null check skips assets that are already destroyed.
            foreach(var mesh in owned)if(mesh)if(Application.isPlaying)Destroy(mesh);else DestroyImmediate(mesh);
            if(material)if(Application.isPlaying)Destroy(material);else DestroyImmediate(material);
        }
        /// <summary>
        /// The fixed seed makes every placement hash repeatable between runs.
        /// </summary>
        internal static float Hash01(int i)=>AshTerrainGenerator.UniformHash01(130783,i);
    }
}
