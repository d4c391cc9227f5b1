/*
 * Shapes the low-water valley analytically and presents it: the static functions turn a point's
 * position into ground height, river width, depth, current and clearance masks, all measured
 * against the polyline LowWaterOpening.Course, the landslide axis and the dam seam. Build must run
 * once before Present; it registers every owned mesh and material, creates the lake and river
 * grids and the plug mesh, and records which of their vertices lie in the excavation field. Each
 * Present call reads the opening state, remeshes the plug and those vertices only when the
 * excavation revision changes, mirrors flying clods, and drives shader globals, audio and the home
 * pool from Retreat01. The static activeCut and PlugFill are shared with DynamicSurfaceDelta; they
 * are set in Build and BuildPlug and cleared in OnDestroy.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Cinder
{
    /// <summary>
    /// Builds and presents the low-water landscape: the source lake, spillway river, landslide,
    /// excavated outlet plug and company intake over the shared terrain.
    /// </summary>
    public sealed class LowWaterLandscape : MonoBehaviour
    {
        /// <summary>
        /// Landslide axis in the x,z plane; SlideMask and BuildLandslide measure from head to toe
        /// along it, and Present sends both ends to shaders as _CinderLowWaterSlide.
        /// </summary>
        public static readonly Vector2 SlideHead = new Vector2(-580,340), SlideToe = new Vector2(-730,-160);
        /// <summary>
        /// Static so the static DynamicSurfaceDelta can query the excavation; the most recent Build
        /// call sets it and OnDestroy sets it back to null.
        /// </summary>
        static LowWaterExcavation activeCut;
        ITerrain terrain; ResourceGathering.Site home;
        /// <summary>
        /// Every mesh and material this object creates and owns is added here so OnDestroy can
        /// destroy it; the shared stone mesh is added once in Build, and Stone passes own=false so
        /// it is not added again per instance.
        /// </summary>
        readonly List<Mesh> meshes = new List<Mesh>(); readonly List<Material> materials = new List<Material>();
        /// <summary>
        /// Fixed pools: index i of flyingEarth mirrors motion.Clods[i], so Clods must hold at least
        /// 192 entries; landedEarth is a 384-slot ring that reuses the oldest settled clast once
        /// full.
        /// </summary>
        readonly Transform[] flyingEarth = new Transform[192], landedEarth = new Transform[384];
        /// <summary>
        /// wasFlying keeps each clod's Active flag from the previous Present so a landing is seen
        /// as the change from true to false; lastLandedRevision starts at -1 so the first Present
        /// re-seats settled clasts.
        /// </summary>
        readonly bool[] wasFlying = new bool[192]; int lastLandedRevision=-1;
        /// <summary>
        /// Parallel lists: index i in all three refers to the same loose seam fragment, holding its
        /// transform, its resting position and the nine plan points that decide how far it sinks.
        /// </summary>
        readonly List<Transform> seamPieces=new List<Transform>(); readonly List<Vector3> seamStarts=new List<Vector3>(); readonly List<Vector2[]> seamSupports=new List<Vector2[]>();
        readonly List<Renderer> intakeRenderers=new List<Renderer>(); Texture breachTexture, shoreTexture, currentTexture;
        /// <summary>
        /// dustRemainder carries the fractional part of the digging emission rate between frames;
        /// landedCursor counts landings and is wrapped modulo the landed pool size.
        /// </summary>
        ParticleSystem breachDust; float dustRemainder; int landedCursor;
        /// <summary>
        /// spoilDepths is reused as the UV3 buffer on each remesh; cutRevision starts at -1 so the
        /// first PresentPlug remeshes unless the excavation already reports that revision.
        /// </summary>
        Material spoilMat; readonly List<Vector2> spoilDepths=new List<Vector2>(); int cutRevision=-1;
        LowWaterExcavation excavation;
        /// <summary>
        /// In riverGround and lakeGround the r channel holds the bed height the water shaders see;
        /// the Base arrays keep the unaltered bed so a remesh can set r to base plus the remaining
        /// seam without compounding earlier changes.
        /// </summary>
        Mesh riverMesh,lakeMesh; Color[] riverGround,lakeGround; float[] riverBaseGround,lakeBaseGround; Vector3[] riverVertices,lakeVertices;
        /// <summary>
        /// Indices of lake and river vertices inside LowWaterExcavation.InField; PresentPlug and
        /// the error checks touch only these vertices, not the whole grid.
        /// </summary>
        readonly List<int> cutLakeVertices=new List<int>(), cutWaterVertices=new List<int>();
        Transform lake, river, plug;
        /// <summary>
        /// plugBase is the 107 by 35 grid lying on the terrain; plugVertices is that grid raised by
        /// the seam thickness still present.
        /// </summary>
        Mesh plugMesh; Vector3[] plugBase, plugVertices;
        Material lakeMat, riverMat; AudioSource riverAudio, digAudio, intakeAudio;
        /// <summary>Lake radius measure derived from the distance to the basin shore.</summary>
        public static float LakeRadius(float x,float z){return 1f+LowWaterGisBasin.ShoreDistance(x,z)/100f;}
        /// <summary>Distance to the carefully flattened original river course, and the
        /// current's original-course progress for routing spillway discharge.</summary>
        public static void CourseSample(Vector2 p,out float distance,out float water,out float progress)
        {
            // Pass one finds the segment whose x,z projection is closest and takes its
            // interpolated water height and arc-length progress.
            distance=float.MaxValue;water=0;progress=0;
            float total=0;Vector3[] points=LowWaterOpening.Course;
            // Total 3D length of the course, so progress runs from 0 at the first point to 1 at
            // the last.
            for(int i=1;i<points.Length;i++)total+=Vector3.Distance(points[i-1],points[i]);
            float walked=0;
            for(int i=1;i<points.Length;i++)
            {
                Vector2 a=new Vector2(points[i-1].x,points[i-1].z),d=new Vector2(points[i].x-a.x,points[i].z-a.y);
                // Projection parameter clamped to the segment; for a=(0,0), d=(10,0) and p=(4,3),
                // t=0.4, the closest point is (4,0) and the distance is 3.
                float t=Mathf.Clamp01(Vector2.Dot(p-a,d)/d.sqrMagnitude);
                float dist=Vector2.Distance(p,a+d*t),segment=Vector3.Distance(points[i-1],points[i]);
                // Strict comparison keeps the earlier segment on ties; progress is walked length
                // plus the fraction of this segment, divided by the total.
                if(dist<distance){distance=dist;water=Mathf.Lerp(points[i-1].y,points[i].y,t);progress=(walked+t*segment)/total;}
                walked+=segment;
            }
            float weightSum=0,weightedWater=0,weightedProgress=0;walked=0;
            // Blend the nearest-segment water level and progress with a Gaussian-weighted
            // average over all segments so bends stay smooth; the blend fades out near
            // both ends of the course.
            for(int i=1;i<points.Length;i++)
            {
                Vector2 a=new Vector2(points[i-1].x,points[i-1].z),d=new Vector2(points[i].x-a.x,points[i].z-a.y);
                float t=Mathf.Clamp01(Vector2.Dot(p-a,d)/d.sqrMagnitude);
                // Squared offset from this segment, the same quantity pass one took the root of,
                // so no segment's offset is below distance squared.
                float off=(p-a-d*t).sqrMagnitude;
                float segment=Vector3.Distance(points[i-1],points[i]);
                // The weight is relative to the nearest segment, so the nearest gets exactly 1 and
                // weightSum is at least 1; a segment at offset 20 when the nearest is at 10 gets
                // exp((100-400)/450), about 0.51.
                float w=Mathf.Exp((distance*distance-off)/450f);
                weightSum+=w;weightedWater+=w*Mathf.Lerp(points[i-1].y,points[i].y,t);
                weightedProgress+=w*(walked+t*segment)/total;walked+=segment;
            }
            // localFlow is 0 at progress 0 and 1 and 1 between 0.07 and 0.93, so near both ends
            // the nearest-segment values pass through unchanged.
            float localFlow=Mathf.SmoothStep(0,1,Mathf.InverseLerp(0,0.07f,progress)) *
                            (1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(0.93f,1f,progress)));
            water=Mathf.Lerp(water,weightedWater/weightSum,localFlow);
            progress=Mathf.Lerp(progress,weightedProgress/weightSum,localFlow);
        }
        /// <summary>Local river wetted half-width for this arc position.</summary>
        public static float RiverHalfWidth(float t)
        {
            // Width depends on the x coordinate of the course point at fraction t: 70 where x is
            // at most -490, 14 where x is at least -330, plus a ripple of up to 2; at x=-410 the
            // smoothstep gives 0.5 and the width is about 42.
            float u=Along(t).x;
            return Mathf.Lerp(70,14,Mathf.SmoothStep(0,1,Mathf.InverseLerp(-490,-330,u)))+2f*Mathf.Sin(t*43f);
        }
        /// <summary>Local flowing depth below the course water surface.</summary>
        public static float RiverDepth(float t)
        {
            // Depth ramps from 3.5 where the course point's x is at most -420 to 1.4 where x is at
            // least -330.
            float u=Along(t).x;
            return Mathf.Lerp(3.5f,1.4f,Mathf.SmoothStep(0,1,Mathf.InverseLerp(-420,-330,u)));
        }
        /// <summary>Analytic surface flow: xy is the velocity along the course, z the course
        /// slope and w the distance from the course; speed follows depth and slope, clamped.</summary>
        public static Vector4 RiverCurrent(float progress,float depth,float distance)
        {
            // Central difference over 0.002 of progress each way; at the ends the clamp makes it
            // one-sided.
            Vector3 ahead=Along(Mathf.Min(1,progress+0.002f)),behind=Along(Mathf.Max(0,progress-0.002f)),tangent=ahead-behind;
            Vector2 course=new Vector2(tangent.x,tangent.z);float courseLength=course.magnitude;
            // A near-zero tangent or water of 0.025 or less gives no current at all.
            if(courseLength<1e-3f || depth<=0.025f)return Vector4.zero;
            Vector2 normal=course/courseLength;
            // Slope is height drop per horizontal length, floored at 1e-4 so flat or rising
            // stretches still get the minimum speed below rather than zero.
            float slope=Mathf.Max(1e-4f,(-tangent.y)/courseLength);
            // Manning's form with depth standing in for hydraulic radius and roughness 0.14; depth
            // 1 and slope 0.01 give 0.1/0.14, about 0.71, then clamped to 0.2..9.
            float speed=Mathf.Clamp(Mathf.Pow(depth,2f/3f)*Mathf.Sqrt(slope)/0.14f,0.2f,9f);
            // Full speed on the centreline, easing to 35 percent at the wetted half-width and
            // beyond, since SmoothStep clamps its ratio.
            speed*=Mathf.Lerp(1,0.35f,Mathf.SmoothStep(0,1,distance/RiverHalfWidth(progress)));
            return new Vector4(normal.x*speed,normal.y*speed,slope,distance);
        }
        /// <summary>Finite tunnel cover, open toward both portals and fully open under the fall.</summary>
        public static float CaveProtection(float x,float z)
        {
            // Product of three ramps: it rises between x=-369 and -360, falls between x=-234 and
            // -218, and falls between z=-240 and -232, so cover is full only for x in -360..-234
            // with z at most -240 and is zero outside x -369..-218 or above z -232.
            return Mathf.SmoothStep(0,1,Mathf.InverseLerp(-369,-360,x))*
                   (1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(-234,-218,x)))*
                   (1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(-240,-232,z)));
        }
        /// <summary>River domain = wetted half-width margin - cross-river distance, clamped by the source and outlet end planes; negative means outside.</summary>
        public static float RiverDomain(Vector2 p,float distance,float progress)
        {
            Vector3[] c=LowWaterOpening.Course;
            Vector2 sourceStart=new Vector2(c[0].x,c[0].z),secondPoint=new Vector2(c[1].x,c[1].z);
            // Direction of the first course segment, the inward normal of the source end plane.
            Vector2 sourceDirection=(secondPoint-sourceStart).normalized;
            Vector2 floorEnd=new Vector2(c[c.Length-1].x,c[c.Length-1].z),beforeEnd=new Vector2(c[c.Length-2].x,c[c.Length-2].z);
            // Direction of the last segment, so points beyond the final course point test
            // negative.
            Vector2 floorDirection=(floorEnd-beforeEnd).normalized;
            // Positive inside a channel 4 wider than the wetted half-width; half-width 14 at
            // distance 10 gives 8.
            float span=RiverHalfWidth(progress)+4f-distance;
            // The smallest of the three signed distances wins; the source plane is shifted 0.3
            // outward so the first point itself stays inside.
            return Mathf.Min(span,Mathf.Min(Vector2.Dot(p-sourceStart,sourceDirection)+0.3f,Vector2.Dot(floorEnd-p,floorDirection)));
        }
        /// <summary>Presentation-only mirror of the cut currently shaping the local shared heightfield.</summary>
        public static float PlugFill{get;private set;}
        /// <summary>
        /// A parabolic seam cap centred on the dam, reaching 105 across and 43 downstream but only
        /// 23 upstream; height is 11 times both falloffs times a ripple between 0.8 and 1.0, so
        /// a=0.5, d=0 gives 6.6 to 8.25.
        /// </summary>
        public static float SeamHeight(float x,float z)
        {
            Vector2 delta=new Vector2(x,z)-LowWaterOpening.Dam;
            float a=Vector2.Dot(delta,LowWaterExcavation.Across)/105f;
            // The downstream extent is chosen by the sign of d, making the cap asymmetric along
            // the flow.
            float d=Vector2.Dot(delta,LowWaterExcavation.Downstream);d/=d<0?23:43;
            // Outside the unit box both factors would already be zero or negative; the early
            // return skips the ripple sine.
            if(Mathf.Abs(a)>=1 || Mathf.Abs(d)>=1)return 0;
            return 11f*Mathf.Max(0,1-a*a)*Mathf.Max(0,1-d*d)*(0.9f+0.1f*Mathf.Sin(x*.075f+z*.041f));
        }
        public static float DynamicSurfaceDelta(float x,float z)
        {
            // Zero until BuildPlug has set PlugFill and the opening is requested; then the active
            // cut's remaining thickness, or the full seam when no cut is registered.
            return PlugFill > 0f && LowWaterOpening.Requested ? activeCut?.Remaining(new Vector2(x,z)) ?? SeamHeight(x,z) : 0;
        }
        // Mask of the landslide body below the pass, with progress along it from head to toe.
        public static float SlideMask(Vector2 p,out float progress)
        {
            Vector2 course=SlideToe-SlideHead;
            // Unclamped head-to-toe fraction, returned so callers can tell head, body and toe
            // apart even beyond the ends.
            progress=Vector2.Dot(p-SlideHead,course)/course.sqrMagnitude;
            float t=Mathf.Clamp01(progress);
            float offset=Vector2.Distance(p,SlideHead+course*t);
            // Half-width widens from 55 at the head to 135 at the toe, the same spread
            // BuildLandslide scatters fragments over.
            float halfWidth=Mathf.Lerp(55,135,t);
            // Full strength within 40 percent of the half-width, fading to zero at the edge, faded
            // in over the first 8 percent of progress and out between 0.9 and 1.05.
            return (1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(.4f,1,offset/halfWidth)))*
                   Mathf.SmoothStep(0,1,Mathf.InverseLerp(0,.08f,progress))*
                   (1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(.9f,1.05f,progress)));
        }
        static float SlideGround(float x,float z,float original)
        {
            float mask=SlideMask(new Vector2(x,z),out float progress);
            // The head is scooped by up to 12, fully to progress 0.05 and gone by 0.35.
            float depth=12*(1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(.05f,.35f,progress)));
            // Material piles up toward the toe by up to 16; at progress 0.5 the smoothstep is
            // about 0.57, adding about 9.1 times the mask.
            float accumulation=16*Mathf.SmoothStep(0,1,Mathf.InverseLerp(.2f,.75f,progress));
            return original+mask*(accumulation-depth);
        }
        // Shapes the basin, landslide, spillway course and lake lip into the original
        // ground inside the edit bounds, leaving the cave tunnel protected.
        public static float ShapeGround(float x,float z,float original)
        {
            // Outside the edit rectangle the original height returns untouched, so every shaping
            // below stays local.
            if(!InEditBounds(x,z))return original;
            // Basin shaping comes first and the slide is laid over it; the course and lip steps
            // then work from that result.
            float ground=SlideGround(x,z,LowWaterGisBasin.Ground(x,z,original));
            float r = LakeRadius(x,z);
            CourseSample(new Vector2(x, z),out float distance,out float courseWater,out float progress);
            // openness is 1 within 70 beyond the wetted width and 0 past 200 beyond it.
            float wet=RiverHalfWidth(progress),openness=1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(wet+70,wet+200,distance));
            // LakeRadius is 1 plus shore distance over 100, so openness is zero below shore
            // distance -3 and full from 18, leaving the lake floor out of the bank raise.
            float cover=1-CaveProtection(x,z); openness*=Mathf.SmoothStep(0,1,Mathf.InverseLerp(.97f,1.18f,r));
            // The product of two sines lies in -1..1, so the bank relief adds 0 to 5.
            float havenTerrain=2.5f*(1f+Mathf.Sin(x*.024f+z*.013f)*Mathf.Sin(z*.034f-x*.009f));
            // Only raises ground, toward 1.3 above the course water plus relief, and not where the
            // cave cover applies.
            ground=Mathf.Lerp(ground,Mathf.Max(ground,courseWater+1.3f+havenTerrain),openness*cover);
            if(distance<wet+45)
            {
                // A fully opened authored course with ordinary old river depth and low microrelief.
                float microflow=1.8f*Mathf.Pow(Mathf.Max(0,Mathf.Sin(x*.055f+z*.031f)*Mathf.Sin(z*.089f-x*.04f)),3);
                // Zero on the inner 15 percent of the width, full from 65 percent, so the centre
                // of the bed stays smooth.
                float flowing=Mathf.SmoothStep(0,1,Mathf.InverseLerp(.15f,.65f,distance/wet));
                // Bed sits the river depth below the water with a small ripple of up to 0.22 and
                // up to 1.8 of outer microrelief.
                float open=courseWater-RiverDepth(progress)+.22f*Mathf.Sin(x*.14f)*Mathf.Sin(z*.11f)+microflow*flowing;
                // Preserve the established permanent dry bank outside the shaped pass; use
                // the recovered channel when that bank protrudes into the old water course.
                float selected=Mathf.Lerp(open,Mathf.Max(courseWater+1.4f,ground),Mathf.SmoothStep(0,1,Mathf.InverseLerp(wet*.6f,wet,distance)));
                // Between the wetted width and 20 beyond it the channel blends back to the
                // surrounding ground; from there to wet+45 ground is left as it was.
                ground=Mathf.Lerp(selected,ground,Mathf.SmoothStep(0,1,Mathf.InverseLerp(wet,wet+20,distance)));
            }
            // The lip runs from the lake neck to the first course point; along is the clamped
            // fraction on that segment.
            Vector2 lipPoint=LowWaterOpening.LakeNeck,lipDirection=new Vector2(LowWaterOpening.Course[0].x,LowWaterOpening.Course[0].z)-LowWaterOpening.LakeNeck;
            float along=Mathf.Clamp01(Vector2.Dot(new Vector2(x,z)-lipPoint,lipDirection)/lipDirection.sqrMagnitude);
            float lipDistance=Vector2.Distance(new Vector2(x,z),lipPoint+lipDirection*along);
            // Within 60 of the lip ground is capped at 255.5, 4.5 below the 260 the lake grid is
            // built at, easing off by 100.
            if(lipDistance<100)ground=Mathf.Lerp(Mathf.Min(ground,255.5f),ground,Mathf.SmoothStep(0,1,Mathf.InverseLerp(60,100,lipDistance)));
            // Protection applies only beyond 4 to 18 past the wetted width, so the channel is
            // still carved through the tunnel while its cover returns to the original ground.
            float protect=CaveProtection(x,z)*Mathf.SmoothStep(0,1,Mathf.InverseLerp(wet+4f,wet+18f,distance));
            return Mathf.Lerp(ground,original,protect);
        }
        /// <summary>Whether the lake, course, bank route and establishment must stay clear at this point.</summary>
        public static bool KeepClear(Vector2 p)
        {
            // Nothing is reserved until the opening is requested.
            if(!LowWaterOpening.Requested)return false;
            CourseSample(p,out float distance,out _,out float progress);
            // Reserved near the establishment, within 18 of the bank route, where shore distance
            // is under 12 (LakeRadius below 1.12) or within 7 of the wetted width.
            return LowWaterEstablishment.KeepClear(p) || NestRegionEnvironment.Distance(p,LowWaterOpening.BankRoute)<18 ||
                   LakeRadius(p.x,p.y)<1.12f || distance<RiverHalfWidth(progress)+7;
        }
        /// <summary>Local visible depth support under the two continuous surfaces.</summary>
        public static float SupportDepth(float x,float z)
        {
            // No support until the opening is requested.
            if(!LowWaterOpening.Requested)return 0;
            CourseSample(new Vector2(x,z),out float distance,out _,out float progress);
            float lake=1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(5,35,LowWaterGisBasin.ShoreDistance(x,z)));
            float river=1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(RiverHalfWidth(progress)+20,RiverHalfWidth(progress)+45,distance));
            float bank=1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(20,40,LowWaterEstablishment.TrailDistance(new Vector2(x,z))));
            // Each falloff is 1 near its feature and 0 far away; the largest of the three sets a
            // depth of up to 24.
            return 24*Mathf.Max(lake,Mathf.Max(river,bank));
        }
        // Terrain edit bounds around the basin, cave and spillway.
        public static bool InEditBounds(float x,float z){return x>=-2140 && x<=780 && z>=-650 && z<=1780;}

        /// <summary>The most recent presentation-only remesh cost in milliseconds, for the harness's observability only.</summary>
        public double LastCutPresentationMilliseconds{get;private set;}

        /// <summary>
        /// Construction order matters: textures and materials first, then water grids, scenery and
        /// the plug, with the plug last because it makes DynamicSurfaceDelta live.
        /// </summary>
        public void Build(ITerrain ground,ResourceGathering.Site pool,LowWaterExcavation cut)
        {
            // Registers this excavation for the static surface query and publishes the shore
            // texture globally.
            terrain=ground;home=pool;excavation=cut;activeCut=cut;shoreTexture=LowWaterGisBasin.ShoreTexture();Shader.SetGlobalTexture("_CinderLowWaterShore",shoreTexture);
            // Keeps DynamicSurfaceDelta at zero while the plug mesh does not exist yet.
            PlugFill=0;
            // currentTexture must exist before Water is called because Water binds it; ashMat
            // copies rockMat's shader and texture and changes only colour and dust.
            currentTexture=CurrentDetail();rockMat=RockMaterial();ashMat=new Material(rockMat){name="Compacted slide matrix"};ashMat.SetColor("_BaseColor",new Color(.7f,.72f,.7f));ashMat.SetFloat("_AshDust",.65f);materials.Add(ashMat);
            metalMat=Lit("Weathered Company iron",new Color(.12f,.17f,.17f),.33f);bandMat=Lit("Faded Company ochre",new Color(.39f,.28f,.1f),.2f);
            // The shared stone mesh is registered once here, since Stone never registers it.
            stoneMesh=FracturedBlock();meshes.Add(stoneMesh);
            spoilMat=new Material(rockMat){name="Freshly turned damp earth"};spoilMat.SetColor("_BaseColor",new Color(.94f,.77f,.59f));spoilMat.SetFloat("_AshDust",.12f);materials.Add(spoilMat);
            lakeMat=Water("Upper valley lake",true);riverMat=Water("Spillway and home river",false);
            // The lake grid covers 1.14 times the lake radii at height 260 with 400 by 512 cells,
            // 401 by 513 vertices.
            lake=WaterGrid("Upper valley impoundment",LowWaterOpening.Source,LowWaterOpening.LakeRadii*1.14f,260,lakeMat,400,512,true);
            BuildRiver();
            // BuildLandslide and DressBanks use rockMat, ashMat and stoneMesh, BuildThrownEarth
            // uses spoilMat, and BuildPlug sets PlugFill to 1 at its end.
            BuildLandslide();BuildBreachDust();BuildThrownEarth();BuildIntake();DressBanks();BuildPlug();
            riverAudio=Loop("Water in the ravine",LowWaterOpening.Course[3],"SFX/ambient/water/water_00");
            digAudio=Loop("Soft seam giving way",At(LowWaterOpening.Dam),"SFX/world/ash_slide/ash_slide_00");
            intakeAudio=Loop("Water extraction",new Vector3(LowWaterOpening.Intake.x,254.5f,LowWaterOpening.Intake.y),"SFX/machine/rig_loop/rig_loop_00");
        }
        /// <summary>
        /// Lifts a plan point onto the shared ash surface.
        /// </summary>
        Vector3 At(Vector2 p){return new Vector3(p.x,terrain.SampleAshSurface(p.x,p.y),p.y);}
        Material Lit(string name,Color color,float gloss){Material m=new Material(Shader.Find("Universal Render Pipeline/Lit")){name=name};m.SetColor("_BaseColor",color);m.SetFloat("_Smoothness",gloss);materials.Add(m);return m;}
        Material rockMat;Material ashMat;Material metalMat;Material bandMat;Mesh stoneMesh;
        Material RockMaterial()
        {
            // Registered in materials so OnDestroy frees it along with the rest.
            Material m=new Material(Shader.Find("Cinder/ImpactRock")){name="Landslide local geology"};
            m.SetColor("_BaseColor",new Color(.38f,.42f,.43f));m.SetFloat("_AshDust",.18f);
            m.SetTexture("_RockDetail",Resources.Load<Texture2D>("Terrain/rockstrata_albedo"));
            materials.Add(m);return m;
        }
        /// <summary>
        /// Each water material starts with its front at 0; _Still is 1 only for the lake.
        /// </summary>
        Material Water(string name,bool still){Material m=new Material(Shader.Find("Cinder/LowWaterSurface")){name=name};m.SetFloat("_Still",still?1:0);m.SetFloat("_Front",0);m.SetFloat("_Strength",1);m.SetTexture("_CurrentDetail",currentTexture);materials.Add(m);return m;}
        static Texture2D CurrentDetail()
        {
            // One 128 by 128 tile; height is filled first because the slopes in the second pass
            // read neighbours.
            const int n=128;float[] height=new float[n*n];Color[] pixels=new Color[n*n];
            // Closed-form periodic fractal bands; no RNG, and seamless at every edge.
            float Periodic(float u,float v,float count)
            {
                // Blends four Perlin lookups offset by count along u and v, so the value at u=1
                // equals the value at u=0 and the same for v, which makes the tile repeat
                // seamlessly.
                float a=u*count,b=v*count;
                return Mathf.Lerp(Mathf.Lerp(Mathf.PerlinNoise(a+31,b+19),Mathf.PerlinNoise(a-count+31,b+19),u),
                    Mathf.Lerp(Mathf.PerlinNoise(a+31,b-count+19),Mathf.PerlinNoise(a-count+31,b-count+19),u),v);
            }
            for(int z=0;z<n;z++)for(int x=0;x<n;x++)
            {
                float u=x/(float)n,v=z/(float)n;
                // Three octaves with weights 0.58, 0.28 and 0.14, which sum to 1.
                height[z*n+x]=Periodic(u,v,6)*.58f+Periodic(u,v,15)*.28f+Periodic(u,v,37)*.14f;
            }
            for(int z=0;z<n;z++)for(int x=0;x<n;x++)
            {
                // Central differences whose neighbour indices wrap around, so slopes stay
                // continuous across the tile edges too.
                float dx=height[z*n+(x+1)%n]-height[z*n+(x+n-1)%n],
                      dz=height[((z+1)%n)*n+x]-height[((z+n-1)%n)*n+x];
                float phase=Periodic(x/(float)n,z/(float)n,11)*.7f+Periodic(x/(float)n,z/(float)n,29)*.3f;
                // Red and green hold x and z slope scaled by 3 around 0.5, blue a separate phase
                // field, alpha the height.
                pixels[z*n+x]=new Color(Mathf.Clamp01(.5f+dx*3),Mathf.Clamp01(.5f+dz*3),phase,height[z*n+x]);
            }
            // Mipmapped and linear rather than sRGB, because the channels are data rather than
            // colour.
            Texture2D t=new Texture2D(n,n,TextureFormat.RGBA32,true,true){name="River current derivatives and foam"};
            // Apply(true,false) rebuilds the mip chain and keeps the pixels readable.
            t.wrapMode=TextureWrapMode.Repeat;t.filterMode=FilterMode.Trilinear;t.anisoLevel=4;t.SetPixels(pixels);t.Apply(true,false);return t;
        }
        /// <summary>
        /// own=false is for meshes shared by many objects, so they are not registered again for
        /// destruction.
        /// </summary>
        Transform Form(string name,Mesh mesh,Material mat,bool own=true)
        {if(own)meshes.Add(mesh);GameObject g=new GameObject(name);g.transform.SetParent(transform,false);g.AddComponent<MeshFilter>().sharedMesh=mesh;g.AddComponent<MeshRenderer>().sharedMaterial=mat;return g.transform;}
        /// <summary>
        /// Rotation is a fixed function of seed; seed 3 gives Euler(2, 412.5, 0).
        /// </summary>
        Transform Stone(string name,Vector3 point,Vector3 scale,int seed,Material mat)
        {Transform t=Form(name,stoneMesh,mat,false);t.position=point;t.localScale=scale;t.rotation=Quaternion.Euler((seed*13)%37,seed*137.5f,(seed*7)%21);return t;}
        Transform WaterGrid(string name,Vector2 center,Vector2 radii,float y,Material mat,int nx,int nz,bool sourceLake=false)
        {
            List<Vector3> vertices=new List<Vector3>();List<Vector2> uvs=new List<Vector2>();List<Color> settings=new List<Color>();List<int> triangles=new List<int>();
            for(int z=0;z<=nz;z++)for(int x=0;x<=nx;x++)
            {
                // Grid spans the centre plus or minus the radii, with UV running 0 to 1 across it.
                float vx=center.x+(x/(float)nx*2-1)*radii.x,vz=center.y+(z/(float)nz*2-1)*radii.y;
                vertices.Add(new Vector3(vx,y,vz));uvs.Add(new Vector2(x/(float)nx,z/(float)nz));
                // Default depth is 1 minus the normalised elliptical radius; the 32 and 22 apply
                // only to grids that are not the source lake.
                float depth=1-new Vector2((vx-center.x)/(sourceLake?LowWaterOpening.LakeRadii.x:32),(vz-center.y)/(sourceLake?LowWaterOpening.LakeRadii.y:22)).magnitude;
                if(sourceLake)
                {
                    Vector2 lip=new Vector2(LowWaterOpening.Course[0].x,LowWaterOpening.Course[0].z),track=lip-LowWaterOpening.LakeNeck,p=new Vector2(vx,vz);
                    // column is 70 minus the distance to the neck-to-lip segment, keeping a deep
                    // corridor toward the outlet.
                    float along=Mathf.Clamp01(Vector2.Dot(p-LowWaterOpening.LakeNeck,track)/track.sqrMagnitude),column=70-Vector2.Distance(p,LowWaterOpening.LakeNeck+track*along);
                    Vector2 lipTangent=(new Vector2(LowWaterOpening.Course[1].x, LowWaterOpening.Course[1].z)-lip).normalized;
                    // rim drops below zero past the lip along the direction of the first course
                    // segment, cutting the lake off there.
                    float rim = 1-Vector2.Dot(p-lip,lipTangent);
                    // Depth is the larger of shore depth and corridor depth, limited by the rim.
                    depth=Mathf.Min(Mathf.Max(2.5f-LowWaterGisBasin.ShoreDistance(vx,vz),column),rim);
                }
                // Red is the ground height at build time, blue the depth; green stays zero.
                settings.Add(new Color(terrain.SampleAshSurface(vx,vz),0,depth,1));
                // Rows hold nx+1 vertices, so v-nx-2 is the lower-left corner, v-nx-1 lower-right
                // and v-1 upper-left of this quad.
                if(x>0&&z>0){int v=z*(nx+1)+x;triangles.AddRange(new[]{v-nx-2,v-1,v,v-nx-2,v,v-nx-1});}
            }
            // 32-bit indices are needed because the lake grid has 205,713 vertices, more than
            // 16-bit indices can address.
            Mesh mesh=new Mesh{name=name,indexFormat=UnityEngine.Rendering.IndexFormat.UInt32};mesh.SetVertices(vertices);mesh.SetUVs(0,uvs);mesh.SetColors(settings);mesh.SetTriangles(triangles,0);mesh.RecalculateNormals();
            // Keeps the lake arrays and its unaltered ground so PresentPlug can rewrite only the
            // vertices inside the cut field.
            if(sourceLake){lakeMesh=mesh;lakeGround=settings.ToArray();lakeVertices=vertices.ToArray();lakeBaseGround=new float[vertices.Count];
                for(int i=0;i<vertices.Count;i++){lakeBaseGround[i]=settings[i].r;if(LowWaterExcavation.InField(new Vector2(vertices[i].x,vertices[i].z)))cutLakeVertices.Add(i);}}
            return Form(name,mesh,mat);
        }
        public static Vector3 Along(float t)
        {
            // Arc-length lookup in 3D length; t is clamped to 0..1.
            Vector3[] p=LowWaterOpening.Course;float total=0;for(int i=1;i<p.Length;i++)total+=Vector3.Distance(p[i-1],p[i]);float left=Mathf.Clamp01(t)*total;
            // If rounding leaves length after the last segment the final course point is returned.
            for(int i=1;i<p.Length;i++){float d=Vector3.Distance(p[i-1],p[i]);if(left<=d)return Vector3.Lerp(p[i-1],p[i],left/d);left-=d;}return p[p.Length-1];
        }
        void BuildRiver()
        {
            // A grid over the course's bounding box, with margins for both wet and dry banks.
            Vector3[] c=LowWaterOpening.Course;
            float minX=float.MaxValue,minZ=float.MaxValue,maxX=float.MinValue,maxZ=float.MinValue;
            // The course's box widened by 120 on every side, wide enough for the widest wetted
            // width of about 72 plus bank margin.
            foreach(Vector3 p in c){minX=Mathf.Min(minX,p.x-120);maxX=Mathf.Max(maxX,p.x+120);minZ=Mathf.Min(minZ,p.z-120);maxZ=Mathf.Max(maxZ,p.z+120);}
            // Cells are about 2 units on a side.
            int nx=Mathf.CeilToInt((maxX-minX)/2),nz=Mathf.CeilToInt((maxZ-minZ)/2);
            List<Vector3> vertices=new List<Vector3>();List<Vector2> uvs=new List<Vector2>();List<Color> ground=new List<Color>();List<Vector4> currents=new List<Vector4>();List<int> triangles=new List<int>();
            for(int z=0;z<=nz;z++)for(int x=0;x<=nx;x++)
            {
                Vector2 p=new Vector2(Mathf.Lerp(minX,maxX,x/(float)nx),Mathf.Lerp(minZ,maxZ,z/(float)nz));
                CourseSample(p,out float distance,out float waterY,out float progress);
                // The surface sits at the sampled course water height.
                float r=waterY;
                float basinWidth=RiverDomain(p,distance,progress);
                // Core (unaltered) bed for the shader/sampler; only the presented river
                // bottom absorbs dig work.  Negative domain values mean unwatered.
                float coreBed=terrain.SampleAshSurface(p.x,p.y);
                // UV0.y carries progress so the shader can compare it with the front.
                vertices.Add(new Vector3(p.x,r,p.y));uvs.Add(new Vector2(.5f,progress));
                // Red is the core bed, green progress, blue the domain value the triangle filter
                // below reads.
                ground.Add(new Color(coreBed,progress,basinWidth,1));
                // Water depth is surface minus bed, so dry points get a zero current.
                currents.Add(RiverCurrent(progress,r-coreBed,distance));
                // A quad is kept if any of its four corners has a domain of at least zero, so the
                // surface reaches one cell past the wet boundary.
                if(x>0&&z>0){int v=z*(nx+1)+x;if(Mathf.Max(Mathf.Max(ground[v].b,ground[v-1].b),Mathf.Max(ground[v-nx-2].b,ground[v-nx-1].b))>=0)triangles.AddRange(new[]{v-nx-2,v-1,v,v-nx-2,v,v-nx-1});}
            }
            Mesh mesh=new Mesh{name="Shared-field river surface",indexFormat=UnityEngine.Rendering.IndexFormat.UInt32};mesh.SetVertices(vertices);mesh.SetUVs(0,uvs);mesh.SetUVs(1,currents);mesh.SetColors(ground);mesh.SetTriangles(triangles,0);mesh.RecalculateNormals();
            // The river surface object itself, which Present moves and shows or hides.
            river=Form("Old spillway — permanently open",mesh,riverMat);
            riverMesh=mesh;riverGround=ground.ToArray();riverVertices=vertices.ToArray();riverBaseGround=new float[vertices.Count];
            // Same bookkeeping as the lake: the base bed and the indices inside the excavation
            // field.
            for(int i=0;i<riverVertices.Length;i++){Vector3 v=riverVertices[i];riverBaseGround[i]=riverGround[i].r;if(LowWaterExcavation.InField(new Vector2(v.x,v.z)))cutWaterVertices.Add(i);}
        }
        static Mesh FracturedBlock()
        {
            // Bottom corners 0 to 3 and top corners 4 to 7 of an irregular slab around the origin.
            Vector3[] corners={new Vector3(-.9f,-.55f,-.8f),new Vector3(1,-.62f,-.7f),new Vector3(.8f,-.5f,.9f),new Vector3(-.85f,-.45f,.8f),
                               new Vector3(-.55f,.7f,-.6f),new Vector3(.7f,.45f,-.5f),new Vector3(.55f,.5f,.55f),new Vector3(-.6f,.9f,.6f)};
            List<Vector3> v=new List<Vector3>();List<int> triangles=new List<int>();
            void Tri(int ia,int ib,int ic)
            {
                Vector3 a=corners[ia],b=corners[ib],c=corners[ic];
                // Swaps two corners when the face normal points toward the origin, so every face
                // winds outward.
                if(Vector3.Dot(Vector3.Cross(b-a,c-a),(a+b+c)/3)<0){Vector3 t=b;b=c;c=t;}
                // Each triangle gets its own three vertices, so RecalculateNormals gives flat,
                // faceted shading.
                int i=v.Count;v.Add(a);v.Add(b);v.Add(c);triangles.Add(i);triangles.Add(i+1);triangles.Add(i+2);
            }
            void Face(int a,int i,int j,int d){Tri(a,i,j);Tri(a,j,d);}
            // Bottom, top and four sides, 12 triangles and 36 vertices in all.
            Face(0,1,2,3);Face(4,5,6,7);for(int i=0;i<4;i++)Face(i,(i+1)%4,(i+1)%4+4,i+4);
            Mesh m=new Mesh{name="Fractured landslide slab"};m.SetVertices(v);m.SetTriangles(triangles,0);m.RecalculateNormals();return m;
        }
        void BuildLandslide()
        {
            // Fixed seed, so the slide scatter comes out the same on each build.
            System.Random rng=new System.Random(531);Vector2 course=SlideToe-SlideHead,across=new Vector2(-course.y,course.x).normalized;
            for(int i=0;i<420;i++)
            {
                // Position along the head-to-toe axis with lateral spread over the same 55 to 135
                // half-width SlideMask uses.
                float t=(float)rng.NextDouble();Vector2 plan=Vector2.Lerp(SlideHead,SlideToe,t)+across*((float)(rng.NextDouble()*2-1)*Mathf.Lerp(55,135,t));
                // Every thirteenth fragment is enlarged by 1.8.
                float size=2+(float)rng.NextDouble()*7;if(i%13==0)size*=1.8f;
                CourseSample(plan,out float distance,out _,out float progress);
                float m=SlideMask(plan,out _);
                // Rejects weak slide mask and anything near the river, bank route, trail, pipe
                // route or more than 12 inside the shore.
                if(m<.2f || distance<RiverHalfWidth(progress)+size+12 || NestRegionEnvironment.Distance(plan,LowWaterOpening.BankRoute)<size+16 ||
                   LowWaterEstablishment.TrailDistance(plan)<size+14 || NestRegionEnvironment.Distance(plan,LowWaterEstablishment.PipeRoute)<size+7 || LowWaterGisBasin.ShoreDistance(plan.x,plan.y)<-12)continue;
                Transform t2=Stone("Embedded slide fragment",At(plan)+Vector3.up*size*.02f,new Vector3(size,size*.8f,size*1.25f),i,rockMat);
                // Only fragments larger than 5 get collision.
                if(size>5)BasaltCollision.Attach(t2.gameObject,stoneMesh);
            }
            // Sit only loose fragments where the shared seam equation is actually non-zero
            // in terms of its two intrinsic axes; a square scatter would rest many fragments on bare foundation.
            Vector2 forward=LowWaterExcavation.Across;
            for(int i=0;i<150;i++)
            {
                // Samples across from -97 to 97 and downstream from -20 to 40 around the dam,
                // inside the seam's extents.
                float width=(float)(rng.NextDouble()*194-97),depth=(float)(rng.NextDouble()*60-20);
                // Fragments are placed only where the seam is at least 1.5 thick.
                Vector2 plan=LowWaterOpening.Dam+forward*width+LowWaterExcavation.Downstream*depth;float h=SeamHeight(plan.x,plan.y);if(h<1.5f)continue;
                // The fragment's top is sunk 0.15 of its size into the seam surface.
                float size=1.5f+(float)rng.NextDouble()*4.5f;Vector3 start=At(plan)+Vector3.up*(h-size*.15f);
                Transform t=Stone("Loose fragment in compacted slide",start,new Vector3(size,size*.65f,size*1.1f),i,ashMat);
                seamPieces.Add(t);seamStarts.Add(start);
                Vector2[] supports=new Vector2[9];supports[0]=plan;
                // Eight ring points at radius 0.8 in the stone's local plane, taken through its
                // scale and rotation to world plan points.
                for(int k=0;k<8;k++){float a=k*Mathf.PI*.25f;Vector3 world=t.TransformPoint(new Vector3(Mathf.Cos(a)*.8f,0,Mathf.Sin(a)*.8f));supports[k+1]=new Vector2(world.x,world.z);}
                seamSupports.Add(supports);
            }
        }
        void BuildPlug()
        {
            // 107 by 35 vertices, indexed z*107+x, from the excavation's node grid.
            plugBase=new Vector3[107*35];plugVertices=new Vector3[plugBase.Length];List<int> triangles=new List<int>();
            for(int z=0;z<=34;z++)for(int x=0;x<=106;x++)
            {
                // The base sits 0.025 above the terrain, the offset PlugSurfaceError subtracts;
                // the first mesh carries the full seam height.
                Vector2 p=LowWaterExcavation.Node(x,z);int i=z*107+x;plugBase[i]=At(p)+Vector3.up*.025f;plugVertices[i]=plugBase[i]+Vector3.up*SeamHeight(p.x,p.y);
                if(x>0 && z>0)triangles.AddRange(new[]{i-107-1,i,i-1,i-107-1,i-107,i});
            }
            plugMesh=new Mesh{name="Locally excavated landslide matrix"};plugMesh.vertices=plugVertices;plugMesh.SetTriangles(triangles,0);plugMesh.RecalculateNormals();
            // The plug shares the terrain generator's baked surface data and ash material.
            AshTerrainGenerator generator=(AshTerrainGenerator)terrain;generator.BakeContinuationSurfaceData(plugMesh);
            // The plug uses a copy of the terrain's ash material with its spoil surface flag set.
            Material m=new Material(generator.AshMaterial){name="Local excavated ash and deposited earth"};m.SetFloat("_LowWaterSpoilSurface",1);materials.Add(m);
            // UV3 carries the deposited spoil depth per vertex; it starts empty.
            spoilDepths.Clear();for(int i=0;i<plugBase.Length;i++)spoilDepths.Add(Vector2.zero);plugMesh.SetUVs(3,spoilDepths);
            plug=Form("Soft outlet tongue — shared ash surface",plugMesh,m);
            // From here DynamicSurfaceDelta reports the cut or seam height.
            PlugFill=1;
        }
        // Presentation only: when the excavation revision changes, remesh the plug and
        // update the ground channel of the cut river and lake vertices.
        void PresentPlug()
        {
            // Reset first so the reading is zero on frames with no remesh.
            LastCutPresentationMilliseconds=0;
            // Remeshing runs only when the excavation revision has changed since the last one.
            if(cutRevision==excavation.Revision)return;
            cutRevision=excavation.Revision;
            Stopwatch timer=Stopwatch.StartNew();
            for(int i=0;i<plugBase.Length;i++)
            {
                Vector3 b=plugBase[i];
                // Remaining seam thickness above the base.
                plugVertices[i]=b+Vector3.up*excavation.Remaining(new Vector2(b.x,b.z));
            }
            plugMesh.vertices=plugVertices;
            // Deposited spoil depth per vertex, carried in UV3.
            spoilDepths.Clear();
            // Spoil depth goes in x of UV3; y is unused and set to zero.
            foreach(Vector3 b in plugBase)spoilDepths.Add(new Vector2(excavation.Deposited(new Vector2(b.x,b.z)),0));
            plugMesh.SetUVs(3,spoilDepths);
            plugMesh.RecalculateNormals();plugMesh.RecalculateBounds();
            foreach(int i in cutWaterVertices)
            {
                Vector3 v=riverVertices[i];
                // Core bed plus the remaining seam thickness.
                riverGround[i].r=riverBaseGround[i]+excavation.Remaining(new Vector2(v.x,v.z));
            }
            // Assigning the whole array back is what updates the mesh colours.
            riverMesh.colors=riverGround;
            foreach(int i in cutLakeVertices)
            {
                Vector3 v=lakeVertices[i];
                lakeGround[i].r=lakeBaseGround[i]+excavation.Remaining(new Vector2(v.x,v.z));
            }
            lakeMesh.colors=lakeGround;
            // Lower loose clasts with the removed seam and hide them once fully uncovered.
            for(int i=0;i<seamPieces.Count;i++)
            {
                Vector3 start=seamStarts[i];float maximum=0;
                foreach(Vector2 s in seamSupports[i])maximum=Mathf.Max(maximum,excavation.Removed(s));
                // Fraction of the fragment's height already removed beneath it, using a divisor of
                // at least 1 for small fragments.
                float height=seamPieces[i].localScale.y,uncovered=Mathf.Clamp01(maximum/Mathf.Max(1,height));
                // Sinks by the deepest removal under any support plus that fraction of its height,
                // and is hidden at 98 percent; a 2.6-tall piece with 1.3 removed drops 2.6.
                seamPieces[i].position=start+Vector3.down*(maximum+uncovered*height);seamPieces[i].gameObject.SetActive(uncovered<.98f);
            }
            // Stopwatch ticks converted to milliseconds.
            LastCutPresentationMilliseconds=timer.ElapsedTicks*1000/(double)Stopwatch.Frequency;
        }
        /// <summary>Worst current vertex height disagreement with the shared terrain.</summary>
        public float CutWaterSurfaceError()
        {
            float error=0;
            // Largest gap between a presented river bed and the current terrain sample at the same
            // point.
            foreach(int i in cutWaterVertices){Vector3 v=riverVertices[i];error=Mathf.Max(error,Mathf.Abs(riverGround[i].r-terrain.SampleAshSurface(v.x,v.z)));}
            foreach(int i in cutLakeVertices){Vector3 v=lakeVertices[i];error=Mathf.Max(error,Mathf.Abs(lakeGround[i].r-terrain.SampleAshSurface(v.x,v.z)));}
            return error;
        }
        /// <summary>Worst visible cut top-surface disagreement with the one shared terrain.</summary>
        public float PlugSurfaceError()
        {
            float error=0;
            // Before BuildPlug or after OnDestroy there is no plug to compare.
            if(PlugFill<=.001f)return error;
            // The 0.025 lift is removed before comparing with the terrain.
            foreach(Vector3 v in plugVertices)error=Mathf.Max(error,Mathf.Abs(v.y-.025f-terrain.SampleAshSurface(v.x,v.z)));
            return error;
        }
        void BuildBreachDust()
        {
            GameObject g=new GameObject("Collapsing ash seam plume");g.transform.SetParent(transform);g.transform.position=At(LowWaterOpening.Dam)+Vector3.up*4;
            // Emission rate is set to zero below; particles come only from explicit Emit calls in
            // Present and at clod landings.
            breachDust=g.AddComponent<ParticleSystem>();breachDust.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main=breachDust.main;
            main.playOnAwake=false;main.loop=true;main.startLifetime=new ParticleSystem.MinMaxCurve(.5f,1.2f);
            main.startSpeed=new ParticleSystem.MinMaxCurve(2,5);main.startSize=new ParticleSystem.MinMaxCurve(1.8f,4);
            main.startColor=new Color(.36f,.38f,.38f,.55f);
            main.maxParticles=260;main.simulationSpace=ParticleSystemSimulationSpace.World;
            main.gravityModifier=new ParticleSystem.MinMaxCurve(.1f);
            ParticleSystem.EmissionModule emission=breachDust.emission;emission.rateOverTime=0;
            ParticleSystem.ShapeModule shape=breachDust.shape;shape.shapeType=ParticleSystemShapeType.Box;shape.scale=new Vector3(7,1,7);
            shape.rotation=new Vector3(-90,0,-41);
            ParticleSystem.ColorOverLifetimeModule fade=breachDust.colorOverLifetime;fade.enabled=true;
            // Alpha fades in to full by 12 percent of each particle's life and out to zero at the
            // end.
            Gradient gradient=new Gradient();gradient.SetKeys(new[]{new GradientColorKey(Color.white,0),new GradientColorKey(Color.white,1)},new[]{new GradientAlphaKey(0,0),new GradientAlphaKey(1,.12f),new GradientAlphaKey(0,1)});
            fade.color=gradient;
            Material material=AshPartingParticles.BuildParticleMaterial(true);materials.Add(material);
            // The particle material's texture is kept so OnDestroy can destroy it.
            breachTexture=material.mainTexture;
            ParticleSystemRenderer r=breachDust.GetComponent<ParticleSystemRenderer>();r.sharedMaterial=material;
            r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;r.receiveShadows=false;
            // Fixed seed for repeatable particle randomness.
            breachDust.useAutoRandomSeed=false;breachDust.randomSeed=531;breachDust.Play();
        }
        void BuildThrownEarth()
        {
            // All thrown earth objects are created once, hidden and reused, so no objects are
            // created while digging.
            for(int i=0;i<flyingEarth.Length;i++){flyingEarth[i]=Stone("Thrown earth parcel",Vector3.zero,Vector3.one,i,spoilMat);flyingEarth[i].gameObject.SetActive(false);}
            for(int i=0;i<landedEarth.Length;i++){landedEarth[i]=Stone("Settled spoil clast",Vector3.zero,Vector3.one,i,spoilMat);landedEarth[i].gameObject.SetActive(false);}
        }
        void PresentThrownEarth(LowWaterDigMotion motion)
        {
            for(int i=0;i<flyingEarth.Length;i++)
            {
                // The pool shows a clod exactly while the motion marks it active.
                LowWaterDigMotion.Clod clod=motion.Clods[i];Transform t=flyingEarth[i];t.gameObject.SetActive(clod.Active);
                if(clod.Active)
                {
                    t.position=clod.Position;t.localScale=new Vector3(1,.7f,.85f)*clod.Size;
                    // Spin grows with age, offset per seed so clods tumble differently.
                    t.rotation=Quaternion.Euler(clod.Seed*71+clod.Age*160,clod.Seed*39+clod.Age*90,clod.Seed*21+clod.Age*110);
                }
                else if(wasFlying[i])
                {
                    // A landing takes the next ring slot, overwriting the oldest settled clast
                    // after 384 landings.
                    Transform land=landedEarth[landedCursor++%landedEarth.Length];
                    // Placed at the clod's landing point on the current terrain surface.
                    land.gameObject.SetActive(true);land.position=new Vector3(clod.Landing.x,terrain.SampleAshSurface(clod.Landing.x,clod.Landing.y),clod.Landing.y);
                    land.localScale=new Vector3(1,.22f,.85f)*clod.Size*.65f;land.rotation=Quaternion.Euler(0,clod.Seed*73,0);
                    // Three small puffs mark the landing.
                    breachDust.Emit(new ParticleSystem.EmitParams{position=land.position+Vector3.up*.4f,startSize=2.5f,startLifetime=.65f,velocity=Vector3.up*1.5f},3);
                }
                wasFlying[i]=clod.Active;
            }
            if(lastLandedRevision!=excavation.Revision)
            {
                // The cut changed, so the ground under settled clasts may have moved.
                lastLandedRevision=excavation.Revision;
                // Re-seat settled clasts on the terrain after each change to the cut.
                foreach(Transform t in landedEarth)if(t.gameObject.activeSelf)
                {
                    Vector3 p=t.position;p.y=terrain.SampleAshSurface(p.x,p.z);t.position=p;
                }
            }
        }
        Mesh TubeMesh(Vector3 a,Vector3 b,float radius,bool flange=false)
        {
            // Side and up span the ring's plane; an axis that is exactly vertical would make the
            // cross product zero.
            Vector3 axis=(b-a).normalized,side=Vector3.Cross(axis,Vector3.up).normalized,up=Vector3.Cross(side,axis);
            List<Vector3> v=new List<Vector3>();List<int> triangles=new List<int>();
            // Couplings of radius 3.35 get an inner radius of 3.015, just over the 3 bore they
            // wrap; the bore itself gets 2.82.
            float inner=radius>3.1f?3.015f:radius-.18f;
            for(int ring=0;ring<4;ring++)for(int slice=0;slice<48;slice++)
            {float angle=slice*Mathf.PI*2/48;v.Add((ring%2==0?a:b)+(side*Mathf.Cos(angle)+up*Mathf.Sin(angle))*(ring<2?radius:inner));}
            for(int slice=0;slice<48;slice++)
            {
                int n=(slice+1)%48,ro=48;
                // Each slice adds outer wall, inner wall, the end annulus at a and the end annulus
                // at b; flange changes only the mesh name.
                triangles.AddRange(new[]{slice,slice+ro,n,n,slice+ro,n+ro});
                triangles.AddRange(new[]{slice+2*ro,n+2*ro,slice+3*ro,n+2*ro,n+3*ro,slice+3*ro});
                triangles.AddRange(new[]{slice,n,slice+2*ro,n,n+2*ro,slice+2*ro});
                triangles.AddRange(new[]{slice+ro,slice+3*ro,n+ro,n+ro,slice+3*ro,n+3*ro});
            }
            Mesh m=new Mesh{name=flange?"Solid annular flange":"Thick open pipe shell"};m.SetVertices(v);m.SetTriangles(triangles,0);m.RecalculateNormals();return m;
        }
        void PipePart(string name,Vector3 a,Vector3 b,float radius,Material mat)
        {Transform t=Form(name,TubeMesh(a,b,radius),mat);intakeRenderers.Add(t.GetComponent<Renderer>());}

        // Six-metre company intake pipe from the lake to the bank, with bolted couplings,
        // trestle supports and an inlet grille.
        void BuildIntake()
        {
            // The inlet sits at 253.7, 6.3 below the full lake level, and the far end is 1.8 above
            // the bank point offset by (112,24).
            Vector3 inlet=new Vector3(LowWaterOpening.Intake.x,253.7f,LowWaterOpening.Intake.y),
                    end=At(LowWaterOpening.Intake+new Vector2(112,24))+Vector3.up*1.8f,
                    axis=(end-inlet).normalized,side=Vector3.Cross(axis,Vector3.up).normalized,up=Vector3.Cross(side,axis);
            // Radius 3 gives the six-metre bore.
            PipePart("Company intake — six metre bore",inlet,end,3,metalMat);
            for(int i=0;i<9;i++)
            {
                // Nine couplings including both ends; those at i 0, 3 and 6 use the ochre band
                // material.
                Vector3 p=Vector3.Lerp(inlet,end,i/8f);PipePart("Bolted coupling",p-axis*.35f,p+axis*.35f,3.35f,i%3==0?bandMat:metalMat);
                for(int b=0;b<8;b++)
                {
                    float angle=b*Mathf.PI*.25f;
                    // Studs ring the coupling at radius 3.2, between the bore's 3 and the
                    // coupling's 3.35.
                    Vector3 bolt=p+(side*Mathf.Cos(angle)+up*Mathf.Sin(angle))*3.2f;
                    Transform stud=Stone("Flange stud",bolt,Vector3.one*.25f,b,metalMat);intakeRenderers.Add(stud.GetComponent<Renderer>());
                }
            }
            // Horizontal pipe direction, so saddles and legs stay upright.
            Vector3 flat=Vector3.ProjectOnPlane(axis,Vector3.up).normalized;
            void Support(string name,Vector3 position,Vector3 scale,Material material)
            {
                GameObject p=GameObject.CreatePrimitive(PrimitiveType.Cube);p.name=name;p.transform.SetParent(transform);p.transform.position=position;
                // The primitive's collider is removed, so supports are visual only.
                p.transform.rotation=Quaternion.LookRotation(flat,Vector3.up);p.transform.localScale=scale;Destroy(p.GetComponent<Collider>());
                p.GetComponent<Renderer>().sharedMaterial=material;intakeRenderers.Add(p.GetComponent<Renderer>());
            }
            Vector3 lateral=Vector3.Cross(Vector3.up,flat);
            for(int i=2;i<8;i++)
            {
                // Supports start at the third ring point; top is the bottom of the pipe.
                Vector3 pipe=Vector3.Lerp(inlet,end,i/8f);float top=pipe.y-3;
                // No saddle where the pipe bottom is less than 0.8 above the ground.
                if(top<terrain.SampleAshSurface(pipe.x,pipe.z)+.8f)continue;
                Support("Pipe saddle",new Vector3(pipe.x,top-.35f,pipe.z),new Vector3(7,.7f,1.4f),metalMat);
                foreach(float sign in new[]{-1f,1f})
                {
                    // Legs rise from the ground to 0.7 below the pipe bottom, the underside of the
                    // 0.7-thick saddle centred 0.35 below it.
                    Vector3 foot=pipe+lateral*sign*2.4f;float ground=terrain.SampleAshSurface(foot.x,foot.z),height=top-.7f-ground;
                    if(height<=.1f)continue;
                    Support("Intake trestle leg",new Vector3(foot.x,ground+height*.5f,foot.z),new Vector3(.8f,height,.9f),metalMat);
                    Support("Embedded concrete footing",new Vector3(foot.x,ground+.1f,foot.z),new Vector3(2.6f,.6f,2.8f),ashMat);
                }
            }
            // Grille bars across the six-metre inlet.
            for(int i=-3;i<=3;i++)
            {
                // Bars 0.7 apart span a 2.8-radius circle (7.84 is 2.8 squared); each is the full
                // chord, so offset 2.1 gives a bar about 3.7 tall.
                float offset=i*.7f,height=Mathf.Sqrt(Mathf.Max(0,7.84f-offset*offset));
                GameObject g=GameObject.CreatePrimitive(PrimitiveType.Cube);g.name="Intake grille";g.transform.SetParent(transform);
                g.transform.position=inlet+side*offset+axis*.32f;g.transform.rotation=Quaternion.LookRotation(axis,up);
                g.transform.localScale=new Vector3(.16f,height*2,.16f);Destroy(g.GetComponent<Collider>());
                g.GetComponent<Renderer>().sharedMaterial=metalMat;intakeRenderers.Add(g.GetComponent<Renderer>());
            }
        }
        // Bedrock clusters around the lake shore and outcrops along the spillway banks.
        void DressBanks()
        {
            // Fixed seed for repeatable bank dressing.
            System.Random rng=new System.Random(985);
            for(int i=0;i<24;i++)
            {
                // A point on the lake ellipse defined by the lake radii.
                float a=(float)rng.NextDouble()*Mathf.PI*2;Vector2 p=LowWaterOpening.Source+new Vector2(Mathf.Cos(a)*LowWaterOpening.LakeRadii.x,Mathf.Sin(a)*LowWaterOpening.LakeRadii.y);
                for(int j=0;j<4;j++)
                {
                    Vector2 q=p+new Vector2((float)rng.NextDouble()*24-12,(float)rng.NextDouble()*24-12);
                    // Keeps stones within 18 of the shore, at x of -560 or less, and at least 65
                    // from the dam.
                    if(Mathf.Abs(LowWaterGisBasin.ShoreDistance(q.x,q.y))>18||q.x>-560||Vector2.Distance(q,LowWaterOpening.Dam)<65)continue;
                    float size=2+(float)rng.NextDouble()*7;Stone("Shore bedrock cluster",At(q)+Vector3.up*size*.2f,new Vector3(size,size*.65f,size*1.6f),i*7+j,rockMat);
                }
            }
            for(int i=0;i<7;i++)
            {
                // Seven stations at (i+0.25)/7 along the course.
                float t=(i+.25f)/7,half=RiverHalfWidth(t);Vector3 at=Along(t),tangent=Along(Mathf.Min(1,t+.01f))-Along(Mathf.Max(0,t-.01f));
                Vector3 outside=Vector3.Cross(Vector3.up,tangent.normalized);
                for(int j=0;j<3;j++)
                {
                    // Sides alternate with i and sit 4 to 14 beyond the wetted half-width,
                    // jittered up to 8 along the flow.
                    Vector3 p=at+outside*((i%2==0?1:-1)*(half+4+(float)rng.NextDouble()*10))+tangent.normalized*((float)rng.NextDouble()*16-8);
                    float size=1.5f+(float)rng.NextDouble()*3;if(NestRegionEnvironment.Distance(new Vector2(p.x,p.z),LowWaterOpening.BankRoute)<size+12)continue;
                    Stone("Spillway bedrock outcrop",At(new Vector2(p.x,p.z))+Vector3.up*size*.2f,new Vector3(size,size*.6f,size*1.7f),i*4+j,rockMat);
                }
            }
        }
        /// <summary>
        /// Starts silent; Present sets the volumes, and playback starts only if the clip loaded.
        /// </summary>
        AudioSource Loop(string name,Vector3 point,string key)
        {GameObject g=new GameObject(name);g.transform.SetParent(transform);g.transform.position=point;AudioSource s=g.AddComponent<AudioSource>();s.clip=Resources.Load<AudioClip>(key);s.loop=true;s.spatialBlend=1;s.minDistance=12;s.maxDistance=140;s.rolloffMode=AudioRolloffMode.Linear;s.volume=0;if(s.clip!=null)s.Play();return s;}

        /// <summary>Updates the landscape presentation for the current opening state.</summary>
        public void Present(LowWaterOpening opening,bool digging)
        {
            // fill runs 0 to 1 as the lake retreats and drives most of the values below.
            float fill=opening.Retreat01;
            PresentPlug();PresentThrownEarth(opening.DigMotion);
            if(digging)
            {
                Vector3 p=opening.DigPosition;breachDust.transform.position=new Vector3(p.x,terrain.SampleAshSurface(p.x,p.z)+.5f,p.z);
                // 48 particles per second with the fraction carried over; at 16 ms frames 0.768
                // accrues, so one or no particle is emitted per frame.
                dustRemainder+=Time.deltaTime*48;int count=Mathf.FloorToInt(dustRemainder);dustRemainder-=count;breachDust.Emit(count);digAudio.transform.position=breachDust.transform.position;
            }
            Shader.SetGlobalVector("_CinderLowWaterSlide",new Vector4(SlideHead.x,SlideHead.y,SlideToe.x,SlideToe.y));
            Shader.SetGlobalVector("_CinderLowWaterLake",new Vector4(LowWaterOpening.Source.x,LowWaterOpening.Source.y,LowWaterOpening.LakeRadii.x,LowWaterOpening.LakeRadii.y));
            // Lake level falls from 260 by 7.1 at full retreat, the same drop applied to the lake
            // transform below.
            Shader.SetGlobalVector("_CinderLowWaterLevels",new Vector4(260,260-7.1f*fill,1,0));
            lake.position=Vector3.down*7.1f*fill;
            lakeMat.SetFloat("_Front",1);lakeMat.SetFloat("_Strength",1);lakeMat.SetVector("_Intake",new Vector4(LowWaterOpening.Intake.x,LowWaterOpening.Intake.y,fill,0));
            // The dam's progress along the course, used as the river front's resting position.
            CourseSample(LowWaterOpening.Dam,out _, out _, out float damProgress);
            // The river is hidden once the lake has almost fully retreated.
            river.gameObject.SetActive(fill<.99f);
            // Until the channel opens, the river front holds at the dam's course progress.
            riverMat.SetFloat("_Front",Mathf.Max(opening.ChannelOpen?.08f:damProgress,opening.Flow01*1.08f));
            riverMat.SetFloat("_Held",opening.ChannelOpen?0:1);riverMat.SetFloat("_SourceLevel",260);
            // Strength fades with the retreat once open and is zero while held; the dry front
            // stays negative until fill passes about 0.115.
            riverMat.SetFloat("_Strength",opening.ChannelOpen?1-fill:0);riverMat.SetFloat("_DryFront",fill*1.3f-.15f);
            river.position=Vector3.down*fill*1.1f;
            // Intake parts show only once fill passes 0.36.
            foreach(Renderer r in intakeRenderers)r.enabled=fill>.36f;
            // The home catch pool is reused; its fill follows the flow and falls as the lake retreats.
            if(home?.returnedWaterSurface!=null)
            {
                // Ranges 0.4 to 1 with flow, reduced by up to 60 percent as the lake retreats;
                // flow 0.5 and fill 0.5 give 0.49.
                float returnFill=Mathf.Lerp(.4f,1,opening.Flow01)*(1-fill*.6f);
                home.returnedWaterSurface.gameObject.SetActive(true);home.returnedWaterSurface.localScale=Vector3.one;
                // The surface sits below the basin rim by basin depth times the empty fraction,
                // with 0.65 used when no basin is set.
                home.returnedWaterSurface.localPosition=Vector3.down*(home.returnedBasin?.BasinDepth??.65f)*(1-returnFill);
                home.returnedWater.SetFloat("_Fill",returnFill);
            }
            // Water sound follows flow and fades with the retreat; intake sound is on once fill
            // passes 0.2.
            riverAudio.volume=opening.ChannelOpen?.65f*opening.Flow01*(1-fill):0;digAudio.volume=digging?.5f:0;intakeAudio.volume=fill>.2f?.38f:0;
        }
        void OnDestroy()
        {
            // Clearing the statics returns DynamicSurfaceDelta to zero after this object is gone.
            PlugFill=0;activeCut=null;
            if(breachTexture!=null)Destroy(breachTexture);if(shoreTexture!=null)Destroy(shoreTexture);
            if(currentTexture!=null)Destroy(currentTexture);
            // Resets the globals this object set so shaders stop reading its shore and levels.
            Shader.SetGlobalTexture("_CinderLowWaterShore",null);
            Shader.SetGlobalVector("_CinderLowWaterLevels",Vector4.zero);
            // Frees every owned mesh and material registered during Build.
            foreach(Mesh m in meshes)Destroy(m);foreach(Material m in materials)Destroy(m);
        }
    }
}
