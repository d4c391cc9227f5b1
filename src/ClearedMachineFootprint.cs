/*
 * Seats a machine on ash terrain at a point, heading and scale, and decides whether the ground
 * there can hold it. TrySeat samples surface height under four scaled support points and fits a
 * tilted plane through them. It rejects tilts past MaxSlopeDegrees and returns a yaw-only pose
 * raised to the plane. TryPose then walks a grid over the whole footprint. Each sample must be
 * inside the world bounds and out of liquid, with enough depth, low relief, and a height close to
 * that plane. The static instances hold each chassis's local dimensions, which every check
 * multiplies by scale.
 */
using UnityEngine;
namespace Cinder
{
public sealed class ClearedMachineFootprint
{
    private readonly float SupportX, SupportRear, SupportFront, SurfaceOffset;
    public float HalfWidth { get; } public float Rear { get; } public float Front { get; }
   /// <summary>
   /// Argument order is HalfWidth, Rear, Front, SupportX, SupportRear, SupportFront, SurfaceOffset,
   /// all in unscaled local units.
   /// </summary>
   private ClearedMachineFootprint(float w, float rr, float ff,float sx,float sr,float sf,float o){HalfWidth=w;Rear=rr;Front=ff;SupportX=sx;SupportRear=sr;SupportFront=sf;SurfaceOffset=o;}
   // Max ground residual from fitted center+tilt plane: must be ≤MaxGroundResidual.
public const float MaxSlopeDegrees = 12f;
/// <summary>
/// Compared against world heights directly, so it does not grow with scale.
/// </summary>
public const float MaxGroundResidual = 0.20f;
private const float SampleSpacing = 0.5f;
   public bool TrySeat(ITerrain terrain, Vector3 point, Quaternion heading, float scale, out Vector3 position, out Quaternion rotation) => TrySeat(terrain, point, heading, scale, out position, out rotation, out _, out _, out _);
   private bool TrySeat(ITerrain terrain, Vector3 point, Quaternion heading, float scale, out Vector3 position, out Quaternion rotation, out float center, out float dx, out float dz)
   {
       position = point; rotation = heading; center=dx=dz=0f;
       if(terrain==null||!Finite(scale)||scale<=0f||!Finite(point.x)||!Finite(point.z)) return false;
       var yaw=Quaternion.Euler(0f,heading.eulerAngles.y,0f);
       // Only the yaw of the heading rotates the scaled local offset, so any pitch or roll in the
       // heading never moves the sample points.
       System.Func<float,float,float> h=(x,z)=>terrain.SampleAshSurface(point.x+(yaw*new Vector3(x*scale,0f,z*scale)).x,point.z+(yaw*new Vector3(x*scale,0f,z*scale)).z);
       float Hl=h(-SupportX,SupportFront),Hr=h(SupportX,SupportFront),Tl=h(-SupportX,SupportRear),Tr=h(SupportX,SupportRear);
// dx is right-minus-left height over the 2·SupportX·scale width, dz is front-minus-rear over the
// support length. The four-point mean sits at local z (SupportFront+SupportRear)/2, so center is
// shifted back to the origin. For Hauler that midpoint is −1.8, so center gains 1.8·dz·scale.
center=(Hl+Hr+Tl+Tr)*0.25f; dx=(Hr+Tr-Hl-Tl)/(4f*SupportX*scale); dz=(Hl+Hr-Tl-Tr)/(2f*(SupportFront-SupportRear)*scale); center=center-dz*(SupportFront+SupportRear)*0.5f*scale;
       // Equal SupportFront and SupportRear would divide by zero; the resulting non-finite values
       // fail here.
       if(!Finite(center)||!Finite(dx)||!Finite(dz))return false;
       var normal=yaw*new Vector3(-dx,1f,-dz).normalized;
       if(Vector3.Angle(normal,Vector3.up)>MaxSlopeDegrees)return false;
       // Keeps the heading's forward direction but lays it onto the fitted plane, so the output
       // pitch and roll come only from terrain.
       rotation=Quaternion.LookRotation(Vector3.ProjectOnPlane(yaw*Vector3.forward,normal),normal);
       position=new Vector3(point.x,center+SurfaceOffset*scale,point.z); return true;
   }
   public bool TryPose(ITerrain terrain, Vector3 point, Quaternion heading, float scale, out Vector3 position, out Quaternion rotation, bool lattice=false)
   {
       float center,dx,dz;if(!TrySeat(terrain,point,heading,scale,out position,out rotation,out center,out dx,out dz))return false;
       var yaw=Quaternion.Euler(0f,heading.eulerAngles.y,0f);var inv=Quaternion.Inverse(yaw);
       var grid=lattice?terrain as AshTerrainGenerator:null;var bounds=terrain.WorldBounds;
       // For Carapace at scale 1, nx = ceil(8.66) = 9 and nz = ceil(12.712) = 13, giving a 10 × 14
       // grid of samples.
       int nx=Mathf.CeilToInt(2f*HalfWidth*scale/SampleSpacing),nz=Mathf.CeilToInt((Front-Rear)*scale/SampleSpacing);
       bool SupportedSample(int ix,int iz)
       {
           float x=Mathf.Lerp(-HalfWidth,HalfWidth,ix/(float)nx)*scale,z=Mathf.Lerp(Rear,Front,iz/(float)nz)*scale;
           // After snapping, x and z are recomputed from the snapped point so the residual test
           // compares plane and ground at the same spot.
           Vector3 q=point+yaw*new Vector3(x,0f,z);if(grid!=null){q=MachineGroundLattice.Snap(q);var local=inv*(q-point);x=local.x;z=local.z;}
           if(q.x<bounds.min.x||q.x>bounds.max.x||q.z<bounds.min.z||q.z>bounds.max.z||LiquidHazard.InLiquid(q))return false;
           float hh,depth,relief;if(grid!=null){var m=MachineGroundLattice.Sample(grid,q);hh=m.x;depth=m.y;relief=m.z;}else if(terrain is AshTerrainGenerator g){g.SampleMachineGround(q.x,q.z,out hh,out depth,out relief);}else{hh=terrain.SampleAshSurface(q.x,q.z);depth=terrain.SampleAshDepth(q.x,q.z);relief=terrain.SampleElevation01(q.x,q.z);}
           return Finite(hh)&&Finite(depth)&&Finite(relief)&&depth>=1f&&relief<=0.15f&&Mathf.Abs(hh-(center+dx*x+dz*z))<=MaxGroundResidual;
       }
       // Footprints larger than 129 × 193 samples are refused rather than sampled.
       if(nx>128||nz>192)return false;
       // Every chassis class clears pooled liquid and its complete graded hull, rather than only the centreline and corners.
       if(this==Cutter||this==Hauler||this==Survey){for(int i=0;i<=nx;i++)if(!SupportedSample(i,0)||!SupportedSample(i,nz))return false;for(int j=1;j<nz;j++)if(!SupportedSample(0,j)||!SupportedSample(nx,j))return false;for(int i=1;i<nx;i++)for(int j=1;j<nz;j++)if(!SupportedSample(i,j))return false;}
       else{for(int i=0;i<=nx;i++)for(int j=0;j<=nz;j++)if(!SupportedSample(i,j))return false;}
       return true;
   }
    static bool Finite(float value){return !float.IsNaN(value)&&!float.IsInfinity(value);}
    public static readonly ClearedMachineFootprint Carapace=new(2.165f,-3.0f,3.356f,1.5f,-1.4f,1.4f,0.01f);
    public static readonly ClearedMachineFootprint Cutter=new(2.65f,-3.25f,7.15f,1.5f,-1.4f,1.4f,0.01f);
    public static readonly ClearedMachineFootprint Hauler=new(2.65f,-6.4f,3.25f,1.5f,-5.0f,1.4f,0.01f);
    public static readonly ClearedMachineFootprint Survey=new(3.25f,-4.5f,4.0f,2.55f,-1.5f,1.5f,0.01f);
    public static readonly ClearedMachineFootprint Shelter=new(4.9f,-3.6f,3.6f,1.25f,-2.8f,2.8f,0.01f);
    public static readonly ClearedMachineFootprint Utilities=new(6.0f,-3.5f,3.5f,2.0f,-1.3f,1.3f,0.0f);
    public static readonly ClearedMachineFootprint Mantle=new(3.04f,-2.83f,4.10f,1.981f,-1.378f,1.298f,0.0f);
}
}
