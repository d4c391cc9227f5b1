/*
 * Simulates ripples on a pool as a 65-by-65 node height field spanning 2.15 times the basin radii.
 * SetVolume marks wet nodes from the fill level, Disturb pushes velocity into them, and Step
 * advances the waves in substeps before writing heights onto an optional mesh whose vertex i
 * follows node i. Each change ends in Conserve, which zeroes mean height and velocity and caps
 * heights by local depth.
 */
using System;
using UnityEngine;

namespace Cinder
{
    /// <summary>64x64 shallow-water grid; every interior edge applies one equal and opposite force.</summary>
    public sealed class PoolSurface
    {
        public const int Resolution = 64; private const int N = 65; private readonly ResourceBasin basin; private readonly Mesh mesh;
        private readonly float[] height = new float[N*N], velocity = new float[N*N], depth = new float[N*N], acceleration = new float[N*N];
        private readonly Vector3[] positions = new Vector3[N*N], rest, vertices;
        private readonly float dx,dz;
        public float MaxDisplacement { get; private set; } public float DisplacementVolume { get; private set; }
        public PoolSurface(ResourceBasin basin,Mesh mesh=null){this.basin=basin;this.mesh=mesh;dx=basin.Radii.x*2.15f/Resolution;dz=basin.Radii.y*2.15f/Resolution;
            for(int z=0;z<N;z++)for(int x=0;x<N;x++)positions[z*N+x]=basin.Center+new Vector3((x-Resolution/2)*dx,0,(z-Resolution/2)*dz);
            if(mesh!=null){rest=mesh.vertices;vertices=new Vector3[rest.Length];mesh.MarkDynamic();}}
        /// <summary>
        /// Depth is how far the fill level sits above the basin profile; nodes under 2.5 cm count
        /// as dry, their waves are cleared, and only wet nodes move.
        /// </summary>
        public void SetVolume(float fraction){float lvl=ResourceBasin.LevelForVolume(fraction);for(int i=0;i<depth.Length;i++){Vector3 p=positions[i];float r=basin.Radius01(p.x,p.z);depth[i]=Mathf.Max(0,basin.BasinDepth*(ResourceBasin.Profile(r)-(1-lvl)));if(depth[i]<.025f){depth[i]=0;height[i]=velocity[i]=0;}}}
        public void Disturb(Vector3 point,float impulse,float radius=4)
        {
            if(!float.IsFinite(impulse))return;
            for(int i=0;i<height.Length;i++)if(depth[i]!=0)
            {
                // The kernel (1-q)e^-q lifts nodes within the radius and pushes the ring out to
                // twice the radius the other way; the clamp fades the push in water shallower than
                // 0.3.
                float q=new Vector2(point.x-positions[i].x,point.z-positions[i].z).sqrMagnitude/(radius*radius);
                if(!(q>4))velocity[i]+=impulse*(1-q)*Mathf.Exp(-q)*Mathf.Clamp01(depth[i]/.3f);
            }
            Conserve();
        }
        /// <summary>
        /// Adding to one node and subtracting the same amount from its neighbour keeps the summed
        /// acceleration at zero.
        /// </summary>
        private void Edge(int a,int b,float spacing){if(depth[a]==0||depth[b]==0)return;float f=9.81f*(depth[a]+depth[b])*.5f*(height[b]-height[a])/(spacing*spacing);acceleration[a]+=f;acceleration[b]-=f;}
        public void Step(float dt)
        {
            if(!float.IsFinite(dt)||dt<=0)return;
            // Substeps are capped at 0.3 of the time a wave of speed sqrt(g·depth) needs to cross
            // one cell, and at 1/60 s; frames longer than 0.1 s are cut short.
            float remaining=Mathf.Min(dt,.1f), stable=.3f*Mathf.Min(dx,dz)/Mathf.Sqrt(9.81f*basin.BasinDepth);
            while(remaining>0)
            {
                float step=Mathf.Min(remaining,Mathf.Min(stable,1f/60));remaining-=step;
                Array.Clear(acceleration,0,acceleration.Length);
                for(int z=0;z<N;z++)for(int x=0;x<N;x++)
                {
                    // Only the right and forward neighbours are visited, so each interior edge is
                    // applied once.
                    int i=z*N+x;if(x<Resolution)Edge(i,i+1,dx);if(z<Resolution)Edge(i,i+N,dz);
                }
                for(int i=0;i<height.Length;i++)if(depth[i]>0)
                {
                    velocity[i]=(velocity[i]+acceleration[i]*step)*Mathf.Exp(-1.1f*step);
                    height[i]+=velocity[i]*step;
                }
                Conserve();
            }
            MaxDisplacement=0;DisplacementVolume=0;
            for(int i=0;i<height.Length;i++){MaxDisplacement=Mathf.Max(MaxDisplacement,Mathf.Abs(height[i]));DisplacementVolume+=height[i]*dx*dz;}
            if(mesh==null)return;
            for(int i=0;i<vertices.Length;i++)vertices[i]=rest[i]+Vector3.up*height[i];
            mesh.vertices=vertices;mesh.RecalculateNormals();mesh.RecalculateBounds();
        }
        private void Conserve(){float sum=0,vel=0;int n=0;for(int i=0;i<height.Length;i++)if(depth[i]>0){sum+=height[i];vel+=velocity[i];n++;}
            // Example: a node 0.2 deep allows 0.09, so a height of 0.18 there scales the whole
            // field by 0.5.
            if(n==0)return;sum/=n;vel/=n;float scale=1;for(int i=0;i<height.Length;i++)if(depth[i]>0){height[i]-=sum;velocity[i]-=vel;float allowed=Mathf.Min(.22f,depth[i]*.45f);scale=Mathf.Min(scale,allowed/Mathf.Max(allowed,Mathf.Abs(height[i])));}
            if(scale<1)for(int i=0;i<height.Length;i++){height[i]*=scale;velocity[i]*=scale;}}
        public float Sample(Vector3 point)
        {   float lx=(point.x-basin.Center.x)/dx+Resolution/2,lz=(point.z-basin.Center.z)/dz+Resolution/2;
            if(lx<0||lz<0||lx>=Resolution||lz>=Resolution)return 0;int x=Mathf.FloorToInt(lx),z=Mathf.FloorToInt(lz),i=z*N+x;
            return Mathf.Lerp(Mathf.Lerp(height[i],height[i+1],lx-x),Mathf.Lerp(height[i+N],height[i+N+1],lx-x),lz-z);
        }
    }
}
