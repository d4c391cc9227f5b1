/*
 * Finds a site for the field kit model near a centre point and builds it there. Candidates are
 * tried in order until one passes the heat, rig, shelter and utilities clearances and can be posed
 * on the terrain; the model then gets box colliders and edible salvage parts. Null comes back when
 * the model is unavailable, fails to load, or no candidate fits.
 */
using System.Linq;
using UnityEngine;

namespace Cinder
{
    /// <summary>Places the portable field kit at a clear site, with box collision and salvageable parts.</summary>
    public sealed class PortableFieldKit : MonoBehaviour
    {
        private const int Candidates = 384;
        public static PortableFieldKit Spawn(Transform parent,ITerrain terrain,Vector3 center)
        {
            if(!ModelLibrary.Has("l3_field_kit"))return null;
            for(int i=0;i<Candidates;i++)
            {
                // Golden-angle spiral; the integer division steps the radius 8 m every 48
                // candidates, from 16 m up to 72 m for the last one.
                float angle=i*2.39996320f, radius=16+i/48*8; Vector3 p=center+new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle))*radius;
                Quaternion rot=Quaternion.Euler(0,angle*Mathf.Rad2Deg,0);
                if(!PortableSiteHeat.Clear(p,rot))continue;
                // Rigs keep 8 m plus their scaled footprint radius clear, or 18 m when they have
                // no carapace presentation.
                if(CompanyRig.Live.Any(r=>r!=null&&Distance(r.transform.position,p)<8+(r.GetComponentInChildren<CarapacePresentation>() is CarapacePresentation cp ? cp.FootprintRadius*cp.WorldScale : 10)))continue;
                if(parent.GetComponentsInChildren<CapsuleShelter>().Any(s=>Distance(s.transform.position,p)<14))continue;
                if(parent.GetComponentsInChildren<PortableUtilities>().Any(s=>Distance(s.transform.position,p)<16))continue;
                // Pose on the footprint; if that fails, try preparing a work site once and pose again.
                if(!ClearedMachineFootprint.Utilities.TryPose(terrain,p,rot,1,out var finalPosition,out var finalRotation))
                {
                    var generator=terrain as AshTerrainGenerator;
                    // Only an ash terrain generator can prepare an 8 m work site before the second
                    // pose attempt.
                    if(generator==null||!generator.TryPrepareWorkSite(p,8)||!ClearedMachineFootprint.Utilities.TryPose(terrain,p,rot,1,out finalPosition,out finalRotation))continue;
                }
                var root=new GameObject("PortableFieldKit_Candidate"); root.transform.SetParent(parent,false);
                root.transform.SetPositionAndRotation(finalPosition,finalRotation);
                if(!ModelLibrary.TryInstantiateAuthored("l3_field_kit",root.transform,1,1,out var loaded))
                {
                    // A load failure ends the whole search rather than trying the next site.
                    UnityEngine.Object.Destroy(root);
                    return null;
                }
                var kit=root.AddComponent<PortableFieldKit>();
                LevelThreeFieldLight.Apply(loaded);
                // Each collider takes its mesh's local bounds, so it fits that renderer's own
                // transform.
                foreach(var r in loaded.GetComponentsInChildren<MeshRenderer>()){var b=r.GetComponent<MeshFilter>().sharedMesh.bounds;var box=r.gameObject.AddComponent<BoxCollider>();box.center=b.center;box.size=b.size;}
                // Salvageable parts: named components, two pipe assemblies, and the survey stakes.
                foreach(string name in new[]{"FieldHopperFrame","FieldLightTripod","FieldReelFrame","FieldCargoCase_0","FieldCargoCase_1","FieldBundledStakes"})
                    loaded.GetComponentsInChildren<Transform>().Single(t=>t.name==name).gameObject.AddComponent<Edible>().Init(8,0,1,false);
                for(int pipe=0;pipe<2;pipe++){
                    var assembly=new GameObject("FieldPipeAssembly_"+pipe);assembly.transform.SetParent(loaded.transform,false);
                    foreach(string prefix in new[]{"FieldPipeElbow_","FieldPipeStand_"})
                        loaded.GetComponentsInChildren<Transform>().Single(t=>t.name==prefix+pipe).SetParent(assembly.transform,true);
                    assembly.AddComponent<Edible>().Init(3,0,1,false);
                }
                // Geometry children are skipped so each stake becomes a single edible.
                foreach(var stake in loaded.GetComponentsInChildren<Transform>().Where(t=>t.name.StartsWith("FieldSurveyStake_")&&!t.name.EndsWith("_Geometry")))
                    stake.gameObject.AddComponent<Edible>().Init(.25f,0,1,false);
                return kit;
            }
            Debug.LogError("[L3 art] No supported site for portable field equipment");return null;
        }
        /// <summary>
        /// Clearances are measured in the XZ plane only, ignoring height.
        /// </summary>
        private static float Distance(Vector3 a,Vector3 b){return Vector2.Distance(new Vector2(a.x,a.z),new Vector2(b.x,b.z));}
    }
}
