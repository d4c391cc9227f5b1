/*
 * One digging stroke and a pool of thrown clods are simulated against a LowWaterExcavation field.
 * Step splits each frame into substeps of at most 1/30 s. In each substep it moves airborne clods,
 * starts a stroke if digging is held over material, advances Phase from 0 to 1 over
 * secondsPerStroke, digs during the cut window and throws the carried volume once Phase passes
 * ThrowAt. Throw launches 12 clods along parabolic arcs to a landing area on alternating sides,
 * and each clod deposits its volume on landing. Jaw, PoseOffset and ApplyPose turn Phase into a
 * visual pose, and BindMouth re-anchors clods that are still waiting for a mouth position.
 */
namespace Cinder
{
    using System;
    using UnityEngine;

    public sealed class LowWaterDigMotion
    {
        /// <summary>
        /// A reusable pool slot that holds one clod's flight from Start to End, the volume it
        /// carries and where it lands.
        /// </summary>
        public sealed class Clod
        {
            public bool Active, NeedsMouth;
            public Vector3 Start, End, Position;
            public Vector2 Landing;
            public float Age, Duration, Arc, Volume, Size, Radius;
            public int Seed;
        }

        /// <summary>
        /// Throw needs 12 free slots, so at most 16 full throws can be in flight at once.
        /// </summary>
        public const int Capacity = 192;
        public float Phase { get; private set; }
        public bool Working { get; private set; }
        public bool CutThisTick { get; private set; }
        public int Side { get; private set; } = 1;
        public int StrokeCount { get; private set; }
        public int ThrowCount { get; private set; }
        public int LandedCount { get; private set; }
        public float CarriedVolume { get; private set; }
        public float AirborneVolume { get; private set; }
        public float PeakAirborneVolume { get; private set; }
        /// <summary>
        /// Opens from 0.08 to 0.46 twice per stroke, once around the cut and once around the throw.
        /// </summary>
        public float Jaw => Working ? Mathf.Lerp(0.08f, 0.46f, Mathf.Max(Pulse(Phase, .02f, .22f, .44f), Pulse(Phase, .53f, .63f, .86f))) : 0;
        public Vector3 ThrowDirection => new Vector3(LowWaterExcavation.Across.x, 0, LowWaterExcavation.Across.y) * Side;
        public readonly Clod[] Clods = new Clod[Capacity];
        /// <summary>
        /// Phase fractions: digging happens in [0.18, 0.48], and the throw happens when Phase
        /// crosses 0.62.
        /// </summary>
        public const float CutStart = .18f, CutEnd = .48f, ThrowAt = .62f;
        public LowWaterDigMotion() { for (int i = 0; i < Capacity; i++) Clods[i] = new Clod(); }
        /// <summary>
        /// Rises smoothly from 0 at a to 1 at b, then falls back to 0 at c; for example Pulse(0.3,
        /// 0.02, 0.3, 0.51) = 1.
        /// </summary>
        static float Pulse(float t,float a,float b,float c) => t < b ? Mathf.SmoothStep(0,1,Mathf.InverseLerp(a,b,t)) : 1 - Mathf.SmoothStep(0,1,Mathf.InverseLerp(b,c,t));
        public Vector3 PoseOffset(int ring,float scale,Vector3 forward) { if (!Working) return Vector3.zero;
            // Ring 0 gets the full offset, which fades smoothly to none at ring 16 and beyond.
            float affected=1-Mathf.SmoothStep(0,1,ring/16f), down=Pulse(Phase,.02f,.3f,.51f), throwPulse=Pulse(Phase,.44f,.66f,.98f);
            return affected*scale*(forward*(1.8f*down-1.1f*throwPulse)+Vector3.up*(-1.5f*down+4.5f*throwPulse)+ThrowDirection*(4.5f*throwPulse)); }
        public void ApplyPose(int ring,float scale,ref Vector3 centre,ref Vector3 forward,ref Vector3 up,ref Vector3 right) {
            if (!Working) return; float affected=1-Mathf.SmoothStep(0,1,ring/16f),down=Pulse(Phase,.02f,.3f,.51f),throwPulse=Pulse(Phase,.44f,.66f,.98f);
            centre += PoseOffset(ring,scale,forward);
            // The frame is pitched about right, then yawed toward ThrowDirection, then
            // re-orthonormalized so that the axes stay perpendicular.
            var q=Quaternion.AngleAxis((25*down-38*throwPulse)*affected,right); forward=q*forward; up=q*up;
            q=Quaternion.FromToRotation(forward,(forward+ThrowDirection*(.65f*throwPulse*affected)).normalized); forward=q*forward; up=q*up;
            right=Vector3.Cross(up,forward).normalized; up=Vector3.Cross(forward,right).normalized; }
        public void Step(float dt,bool held,Vector3 contact,Vector3 mouth,LowWaterExcavation field,Func<Vector2,float> ground,float radius,float rate,float secondsPerStroke) {
            // Substeps keep Phase steps and clod arcs small even when dt is large.
            CutThisTick=false; while (dt>1e-5f){float sub=Mathf.Min(dt,1/30f);dt-=sub;AdvanceClods(sub,field);
                // Odd stroke numbers throw to Side 1 and even ones to −1, so the first stroke goes
                // to +Across.
                if (!Working&&held&&field.HasMaterial(new Vector2(contact.x,contact.z),radius)){Working=true;Phase=0;StrokeCount++;Side=StrokeCount%2==0?-1:1;}
                if (!Working) continue;float next=Mathf.Min(1,Phase+sub/secondsPerStroke);
                // The overlap of this substep's Phase interval with the cut window; over a whole
                // stroke the overlaps add up to 0.3.
                float cut=Mathf.Max(0,Mathf.Min(next,CutEnd)-Mathf.Max(Phase,CutStart));
                // The time argument passed to Dig adds up to secondsPerStroke over the full cut
                // window.
                if (held&&cut>0&&field.Dig(new Vector2(contact.x,contact.z),cut*secondsPerStroke/(CutEnd-CutStart),radius,rate)){CutThisTick=true;CarriedVolume+=field.LastRemovedVolume;}
                // Fires once per stroke; if Throw finds too few free clods, CarriedVolume stays
                // and waits for a later stroke.
                if (Phase<ThrowAt&&next>=ThrowAt&&CarriedVolume>.001f) Throw(contact,mouth,field,ground);
                Phase=next;if (Phase>=.99999f){Phase=0;Working=false;}
            }PeakAirborneVolume=Mathf.Max(PeakAirborneVolume,AirborneVolume); }
        void Throw(Vector3 contact,Vector3 mouth,LowWaterExcavation field,Func<Vector2,float> ground){
            int free=0;foreach (var c in Clods) if (!c.Active) free++;if (free<12) return;
            var local=LowWaterExcavation.Coordinates(new Vector2(contact.x,contact.z));
            // The landing centre sits 32–82 units out on the throw side, with its other coordinate
            // clamped to [−10, 30].
            Vector2 centre=new Vector2(Side*Mathf.Clamp(Mathf.Abs(local.x)+30,32,82),Mathf.Clamp(local.y,-10,30));
            int n=0;float each=CarriedVolume/12;
            // Successive clods step by the golden angle (≈2.4 rad) on a slowly widening spiral,
            // and each throw rotates the spiral by 0.71 rad.
            foreach (var c in Clods) if (!c.Active){float angle=n*2.399963f+ThrowCount*.71f,r=3+n*.38f;
                c.Landing=LowWaterExcavation.Point(centre.x+Mathf.Cos(angle)*r,Mathf.Clamp(centre.y+Mathf.Sin(angle)*r,-12,32));
                c.Active=true;c.NeedsMouth=true;c.Age=0;c.Seed=ThrowCount*17+n;c.Start=mouth+Vector3.up*.5f;
                c.End=new Vector3(c.Landing.x,ground(c.Landing),c.Landing.y);c.Duration=1.1f+n*.025f;c.Arc=7+n*.22f;c.Volume=each;
                // Size follows the cube root of the volume; the deposit radius grows with material
                // already deposited at the landing point, clamped to 7–16.
                c.Size=Mathf.Clamp(Mathf.Pow(each,.333333f)*.72f,.45f,2.8f);c.Radius=Mathf.Clamp(7+field.Deposited(c.Landing)*.9f,7,16);
                c.Position=c.Start;n++;if (n==12) break;}
            AirborneVolume+=CarriedVolume;CarriedVolume=0;ThrowCount++;
        }
        /// <summary>
        /// Moves the launch point to the current mouth and recomputes the position at the clod's
        /// present age.
        /// </summary>
        public void BindMouth(Vector3 mouth){foreach(var c in Clods) if (c.Active&&c.NeedsMouth){c.NeedsMouth=false;c.Start=mouth+Vector3.up*.2f;float p=Mathf.Clamp01(c.Age/c.Duration);c.Position=Vector3.Lerp(c.Start,c.End,p)+Vector3.up*(4*c.Arc*p*(1-p));}}
        void AdvanceClods(float dt,LowWaterExcavation field){foreach(var c in Clods) if (c.Active){c.Age+=dt;float p=Mathf.Clamp01(c.Age/c.Duration);
                    // The arc height is 4·Arc·p·(1−p), which peaks at Arc when p = 0.5; for
                    // example, 7 units for the first clod.
                    c.Position=Vector3.Lerp(c.Start,c.End,p)+Vector3.up*(4*c.Arc*p*(1-p));if (p>=1){field.Deposit(c.Landing,c.Volume,c.Radius);AirborneVolume-=c.Volume;c.Active=false;LandedCount++;}}AirborneVolume=Mathf.Max(0,AirborneVolume);}
    }
}
