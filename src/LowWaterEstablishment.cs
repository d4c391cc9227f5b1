/*
 * Builds a colony scene at runtime on an ash terrain and then drives its ending. Build stores the
 * terrain, creates the base materials and runs the station, pipeline, works and end-card builders
 * in that order; the works builder goes on to the settlement, the motor pool and the landed ship.
 * Authored models come from ModelLibrary and a missing key throws, while plinths, roads, aprons
 * and piles are meshes shaped from terrain samples, and small box parts are batched per material
 * until FlushSettlement merges them. Present must run each frame after Build to move the haulers,
 * thin the fog, fade in the end card and handle replay, and OnDestroy restores the fog and
 * destroys every recorded material and mesh. The static trail, pipe route and keep-clear test
 * describe the layout without needing an instance.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Cinder.Flow;

namespace Cinder
{
/// <summary>
/// The Level 5 continuation: pumping station, service pipeline, works,
/// settlement, motor pool and landed ship seated on the ash terrain.
/// </summary>
public sealed class LowWaterEstablishment : MonoBehaviour
{
    /// <summary>
    /// Ground-plane waypoints of the service trail, with x as world x and y as world z.
    /// TrailDistance, MakePipeRoute, the trail road and the route markers all read it.
    /// </summary>
    public static readonly Vector2[] Trail = new Vector2[]
    {
        new Vector2(-726, 86), new Vector2(-706,140), new Vector2(-680,195), new Vector2(-650,255), new Vector2(-620,300), new Vector2(-610,370),
        new Vector2(-635,450), new Vector2(-655,535), new Vector2(-660,635), new Vector2(-640,735), new Vector2(-585,825), new Vector2(-500,915),
        new Vector2(-400,1000), new Vector2(-280,1060), new Vector2(-150,1120), new Vector2(0,1170), new Vector2(145,1185), new Vector2(280,1205),
            new Vector2(390,1250), new Vector2(475,1300), new Vector2(550,1340), new Vector2(620,1360), new Vector2(710,1435), new Vector2(785,1470)
    };
    /// <summary>
    /// The overlook is simply the last trail point, (785, 1470), so adding or removing waypoints
    /// moves it.
    /// </summary>
    public static Vector2 Overlook { get { return Trail[Trail.Length - 1]; } }
    public static readonly Vector2 Station = new Vector2(845,1505);
    public static readonly Vector2 Works = new Vector2(625,1565);
    /// <summary>
    /// Static initialisers run in textual order, and MakePipeRoute reads both Trail and Station.
    /// Moving this field above either of them would make it see a null Trail or a zero Station.
    /// </summary>
    public static readonly Vector2[] PipeRoute = MakePipeRoute();
    public static readonly Vector2 MotorPool = new Vector2(930,1750);
    public static readonly Vector2 LandingSite = new Vector2(1430,1850);
    public static readonly Vector2 RevealAim = new Vector2(1050,1750);
    public static readonly Vector3 RevealOffset = new Vector3(0,170,-130);
    /// <summary>
    /// RevealAimHeight is also the western margin of the motor-pool apron in BuildYardApron, so
    /// changing it moves that apron.
    /// </summary>
    public const float RevealAimHeight = 35; public const float RevealFov = 58;
    public static readonly Vector2 CampCenter = new Vector2(1085,1700);

    /// <summary>
    /// The pipe route is the trail shifted sideways, plus a fixed start point and two fixed points
    /// at the station end. It holds Trail.Length + 2 points, 26 for the current trail.
    /// </summary>
    static Vector2[] MakePipeRoute()
    {
        Vector2[] route = new Vector2[Trail.Length + 2]; route[0] = new Vector2(-688,84);
        for (int i = 1; i < Trail.Length; i++)
        {
            // The tangent at each point is the difference between its two neighbours, clamped to
            // the last point at the end, and the pipe sits 27 units to its right (the tangent
            // turned clockwise). For i = 1, Trail[2] - Trail[0] = (46, 109), which normalises to
            // about (0.389, 0.921). That gives an offset of (24.9, -10.5) and route[1] ≈ (-681.1,
            // 129.5).
            Vector2 along = (Trail[Mathf.Min(i + 1, Trail.Length - 1)] - Trail[i - 1]).normalized;
            route[i] = Trail[i] + new Vector2(along.y, -along.x) * 27;
        }
        route[Trail.Length] = new Vector2(818,1477);
        // The final point lies 17 units from Station along (sin 3.054326, cos 3.054326) ≈ (0.087,
        // -0.996), so it is almost straight toward -z from the station.
        route[Trail.Length + 1] = Station + new Vector2(Mathf.Sin(3.054326f), Mathf.Cos(3.054326f)) * 17;
        return route;
    }

    /// <summary>
    /// Returns the distance from p to the trail as computed by NestRegionEnvironment.Distance, but
    /// only inside a box around the trail. Outside the box it returns 10000, so any threshold a
    /// caller tests fails without walking the polyline.
    /// </summary>
    public static float TrailDistance(Vector2 p)
    {
        return p.x >= -800 && p.x <= 860 && p.y >= 0 && p.y <= 1560
            ? NestRegionEnvironment.Distance(p, Trail) : 10000;
    }
    public static bool KeepClear(Vector2 p)
    {
        // True when p falls in any of four zones. These are: within 24 of the trail; within 10 of
        // the pipe route, tested only inside the trail-area box; inside the rectangle x 570–1150,
        // z 1450–1830 around the works and camp; or within 145 of the landing site.
        return TrailDistance(p) < 24 || (p.x > -740 && p.x < 870 && p.y > 20 && p.y < 1560 &&
            NestRegionEnvironment.Distance(p, PipeRoute) < 10) ||
            (p.x > 570 && p.x < 1150 && p.y > 1450 && p.y < 1830) ||
            Vector2.Distance(p, LandingSite) < 145;
    }

    /// <summary>
    /// Every runtime material and mesh is recorded here so OnDestroy can destroy them. Unity does
    /// not free such assets when the GameObjects that use them are destroyed.
    /// </summary>
    readonly List<Material> materials = new List<Material>(); readonly List<Mesh> meshes = new List<Mesh>();
    /// <summary>
    /// Each hauler keeps its transform, its ground-plane route and a phase offset that Present adds
    /// to the shared clock.
    /// </summary>
    readonly List<(Transform t, Vector2[] route, float p)> haulers = new List<(Transform, Vector2[], float)>();
    /// <summary>
    /// terrain is set by Build and read by the builders. originalFog is captured in Build so that
    /// Present can blend from it and OnDestroy can restore it. clock accumulates Present's dt.
    /// concrete starts as a flat material but is replaced by an authored copy during the first
    /// Building call.
    /// </summary>
    ITerrain terrain; Material steel, ochre, concrete, road; CanvasGroup endCard; float clock, originalFog;
    /// <summary>
    /// PipeSpanCount and PipeLength are summed by BuildPipeline: one count per tube span plus that
    /// span's 3D length.
    /// </summary>
    public int PipeSpanCount { get; private set; }
    /// <summary>
    /// BuildingCount and AuthoredBuildings are both incremented once per Building call, so they
    /// stay equal in this code.
    /// </summary>
    public int BuildingCount { get; private set; }
    public float PipeLength { get; private set; }
    public int AuthoredBuildings { get; private set; }
    /// <summary>
    /// World position of the pump inlet, set in BuildStation from the pump's transform.
    /// BuildPipeline ends its last span exactly here, so the station must be built first.
    /// </summary>
    Vector3 stationInlet;
    /// <summary>
    /// Set once the authored aggregate has been found, so only the first Building call scans the
    /// model's materials.
    /// </summary>
    bool foundationMaterialResolved;

    /// <summary>
    /// Lifts a ground-plane point onto the ash surface: x stays x, y becomes world z, and the
    /// height comes from the terrain. It needs the terrain that Build stores.
    /// </summary>
    public Vector3 Ground(Vector2 p) { return new Vector3(p.x,terrain.SampleAshSurface(p.x,p.y),p.y); }

    /// <summary>
    /// The order matters. BuildStation sets stationInlet and swaps concrete for the authored
    /// aggregate before the pipeline's saddles and chamber use it. BuildWorks, which also builds
    /// the settlement, motor pool and ship, needs the four base materials to exist already.
    /// </summary>
    public void Build(ITerrain ground)
    {
        // The fog density is read before anything changes it, so it is the value Present blends
        // away from and OnDestroy puts back.
        terrain = ground; originalFog = RenderSettings.fogDensity;
        steel = Mat("Weathered pipe iron", new Color(.16f,.20f,.21f), .6f);
        ochre = Mat("Company service ochre", new Color(.45f,.27f,.07f), .2f);
        concrete = Mat("Ash concrete", new Color(.30f,.30f,.27f), 0);
        road = Mat("Compacted service ground", new Color(.23f,.215f,.19f), 0);
        BuildStation(); BuildPipeline(); BuildWorks(); BuildEndCard();
    }
    Material Mat(string name, Color color, float metallic)
    {
        // Creates a URP Lit material with the given base colour and metallic value and a fixed
        // smoothness of 0.25, and records it for destruction.
        Material m = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name, enableInstancing = true };
        m.SetColor("_BaseColor", color); m.SetFloat("_Metallic", metallic); m.SetFloat("_Smoothness", .25f);
        materials.Add(m); return m;
    }
    Transform Box(string name, Vector3 p, Vector3 size, Material material, bool solid = false)
    {
        // Places a unit cube primitive under this object and scales it to size. A solid box goes
        // on layer 8 and keeps its collider; any other box loses its collider, which Destroy
        // removes at the end of the frame.
        GameObject o = GameObject.CreatePrimitive(PrimitiveType.Cube); o.name = name; o.transform.SetParent(transform);
        o.transform.position = p; o.transform.localScale = size;
        o.GetComponent<Renderer>().sharedMaterial = material;
        if (solid) o.layer = 8; else Destroy(o.GetComponent<Collider>()); return o.transform;
    }
    void Beam(string name, Vector3 a, Vector3 b, float width, Material material)
    {
        // A beam is a box whose height is the a–b distance, centred at the midpoint and turned so
        // its up axis points from a to b. width sets both thin sides.
        Transform t = Box(name, (a + b) / 2, new Vector3(width,Vector3.Distance(a,b),width), material);
        t.up = (b-a).normalized;
    }
    void Tube(string name, Vector3 a, Vector3 b, float radius, Material material, bool solid = false)
    {
        // Segments shorter than 1 cm are skipped because their direction is too short to orient
        // the cylinder.
        if (Vector3.Distance(a,b) < .01f) return;
        GameObject o = GameObject.CreatePrimitive(PrimitiveType.Cylinder); o.name = name; o.transform.SetParent(transform);
        o.transform.position = (a + b) / 2; o.transform.up = (b-a).normalized;
        // Unity's cylinder primitive is 2 units tall with radius 0.5. So the y scale is half the
        // length, and the x and z scales are twice the radius.
        o.transform.localScale = new Vector3(radius*2, Vector3.Distance(a,b)/2, radius*2);
        o.GetComponent<Renderer>().sharedMaterial = material;
        if (solid) o.layer = 8; else Destroy(o.GetComponent<Collider>());
    }
    /// <summary>Instantiates the fully authored component; there is no
    /// procedural fallback when an asset lookup fails.</summary>
    Transform Building(string key, Vector2 position, float width, float length, float height, float yaw = 0, float? sharedSeat = null)
    {
        // Places one authored structure and sizes its footprint and collider from the model's
        // renderers. It seats the structure on the highest ground under that footprint unless
        // sharedSeat supplies the height. width, length and height are only minimums, because the
        // measured model can only enlarge them.
        Quaternion rotation = Quaternion.Euler(0,yaw,0);
        GameObject o = new GameObject("Colony / " + key); o.transform.SetParent(transform);
        // The root is placed at height 0 first, so the renderer corners measured below are
        // relative to its base.
        o.transform.SetPositionAndRotation(new Vector3(position.x,0,position.y), rotation);
        if (!ModelLibrary.TryInstantiateAuthored(key, o.transform, 1, 1, out GameObject authoredInstance))
            throw new System.InvalidOperationException("Missing authored colony structure: " + key);
        // On the first call, the renderers are searched for a material whose name starts with
        // "Foundation aggregate". A copy of it becomes concrete, which later plinths, saddles,
        // piles, feet and the apron use. If none is found, the build throws.
        if (!foundationMaterialResolved)
        {
            foreach (Renderer renderer in authoredInstance.GetComponentsInChildren<Renderer>())
                foreach (Material material in renderer.sharedMaterials)
                    if (material != null && material.name.StartsWith("Foundation aggregate"))
                    { concrete = new Material(material) { name = "Colony foundation / authored aggregate" }; materials.Add(concrete); foundationMaterialResolved = true; break; }
            if (!foundationMaterialResolved) throw new System.InvalidOperationException("Authored colony aggregate material missing");
        }
        // The footprint starts as the requested width by length, centred on the root, and grows to
        // enclose every renderer.
        Bounds local = new Bounds(Vector3.zero, new Vector3(width,0,length));
        foreach (Renderer renderer in authoredInstance.GetComponentsInChildren<Renderer>())
        {
            Bounds b = renderer.localBounds;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick the minus or plus extent on x, y and z, so the eight
                // values of i visit the eight corners of the renderer's local box. For i = 5
                // (binary 101), the corner is (+x, -y, +z).
                Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                // Each corner goes from renderer space to world space and back into the root's
                // rotated space, so the footprint stays aligned with the building's own axes. The
                // highest corner sets height, and the flattened corner widens the footprint.
                Vector3 local3 = o.transform.InverseTransformPoint(renderer.transform.TransformPoint(corner));
                height = Mathf.Max(height, local3.y); local3.y = 0; local.Encapsulate(local3);
            }
        }
        // A 0.2 margin is added on each side, and width and length are then replaced by the
        // measured size. localCenter can sit off the root's origin when the model is not centred
        // on it.
        local.Expand(new Vector3(.4f,0,.4f));
        width = local.size.x; length = local.size.z;
        Vector3 localCenter = local.center;
        // The footprint corners, edge midpoints and centre are sampled and the
        // seat takes the highest ground among them.
        float max = float.MinValue;
        for (int sx = -1; sx <= 1; sx++)
        for (int sz = -1; sz <= 1; sz++)
        {
            // The offsets are rotated by the yaw, so the nine samples land on the real footprint
            // as it lies on the ground.
            Vector3 c = rotation * (localCenter + new Vector3(sx * width / 2f, 0, sz * length / 2f));
            max = Mathf.Max(max,Ground(position + new Vector2(c.x, c.z)).y);
        }
        // A shared module receives one terrain-derived seat datum, so interior
        // thresholds and floors step without embedding or jacking the geometry.
        float seat = max + .35f; if (sharedSeat.HasValue) seat = sharedSeat.Value;
        // The root must reach its seat before Foundation runs, because Foundation reads the
        // footprint edges through this transform to find the plinth top.
        o.transform.position = new Vector3(position.x,seat,position.y);
        if (key == "l3_shelter") LevelThreeShelterLight.Apply(authoredInstance);
        // Only self-seated buildings get a plinth and ramp. Vehicle bays get an access ramp 7 wide
        // and 20 long; all other buildings get 3 by 14.
        if (!sharedSeat.HasValue) Foundation(o.transform, width, length, seat, localCenter,
            key == "l5_vehicle_bay" ? 7 : 3, key == "l5_vehicle_bay" ? 20 : 14);
        // The single box collider spans the footprint from the root's base up to the tallest
        // renderer corner. It goes on layer 8, the same as solid primitives.
        BoxCollider body = o.AddComponent<BoxCollider>();
        body.center = localCenter + new Vector3(0,height / 2,0);
        body.size = new Vector3(width,height, length);
        o.layer = 8; BuildingCount++; AuthoredBuildings++; return o.transform;
    }
    /// <summary>
    /// Builds one terrain-seated plinth and grounded utilitarian access
    /// ramp directly from authored local geometry and supplied ground.
    /// </summary>
    void Foundation(Transform building, float width, float length, float seat, Vector3 localCenter,
        float accessWidth = 3, float rampLength = 14)
    {
        // Each footprint edge is cut into pieces of at most 2 units. Every piece adds seven
        // vertices: the centre and two top-edge points for a flat top fan, then copies of those
        // edge points and their ground points for a vertical skirt. The copies give the skirt its
        // own normals, so top and side meet at a hard edge.
        List<Vector3> v = new List<Vector3>(); List<int> t = new List<int>();
        Vector3[] edges = { new Vector3(-width/2,0,-length/2), new Vector3(width/2,0,-length/2),
            new Vector3(width/2,0,length/2), new Vector3(-width/2,0,length/2) };
        for (int i = 0; i < 4; i++) edges[i] += localCenter;
        // The root already sits at seat height, so the centre and every edge point lie on the
        // plinth top.
        Vector3 center = building.TransformPoint(localCenter);
        float height = 0;
        for (int i = 0; i < 4; i++)
        {
            Vector3 a = building.TransformPoint(edges[i]), b = building.TransformPoint(edges[(i + 1) % 4]);
            // A 12-unit edge gives 6 pieces of 2 units, and a 0.5-unit edge still gives one piece.
            int subdivisions = Mathf.CeilToInt(Vector3.Distance(a,b) / 2);
            for (int s = 0; s < subdivisions; s++)
            {
                Vector3 p = Vector3.Lerp(a,b,s / (float)subdivisions), q = Vector3.Lerp(a,b,(s + 1) / (float)subdivisions);
                Vector3 fp = p, fq = q;
                // Skirt bottoms go 0.2 below the sampled ash so the plinth never shows a gap at
                // the ground line.
                fp.y = terrain.SampleAshSurface(p.x,p.z) - .2f;
                fq.y = terrain.SampleAshSurface(q.x,q.z) - .2f;
                // height tracks the deepest drop from the seat to a skirt bottom and only feeds
                // the log line at the end.
                height = Mathf.Max(height,seat - Mathf.Min(fp.y,fq.y));
                // Per piece, base is the centre, base+1 is p, base+2 is q, base+3 and base+4 are
                // the skirt copies of p and q, base+5 is fp and base+6 is fq. The triangles are
                // (centre, q, p), (p, q, fq) and (p, fq, fp).
                int baseIndex = v.Count, a1 = v.Count + 2, a2 = v.Count + 3, b1 = v.Count + 4, b2 = v.Count + 6;
                v.AddRange(new[]{center,p,q,p,q,fp,fq});
                t.AddRange(new[]{baseIndex,a1,baseIndex + 1,a2,b1,b2,a2,b2,baseIndex + 5});
            }
        }
        // A building whose name ends in l3_shelter gets a 5-unit ramp whatever rampLength says.
        float rampLen = building.name.EndsWith("l3_shelter") ? 5 : rampLength, halfAccess = accessWidth / 2;
        // The ramp starts at the middle of the footprint's local +z edge at seat height and ends
        // rampLen further out, lowered to 0.12 above the ash there.
        Vector3 gt = building.TransformPoint(localCenter + new Vector3(0,0,length/2));
        Vector3 ramp = building.TransformPoint(localCenter + new Vector3(0,0,length/2 + rampLen));
        ramp.y = terrain.SampleAshSurface(ramp.x,ramp.z) + .12f;
        // side is half the access width along the building's right axis, which gives the ramp its
        // two edges.
        Vector3 side = building.right * halfAccess;
        int gi = v.Count;
        v.AddRange(new[]{gt - side,gt + side,ramp - side,ramp + side});
        t.AddRange(new[]{gi,gi + 2,gi + 1,gi + 1,gi + 2,gi + 3});
        // Each ramp side gets a skirt of seven strips down to 0.2 below the ash. The winding is
        // swapped between the two sides so they face opposite ways.
        foreach (float dir in new float[]{-1,1})
            for (int s = 0; s < 7; s++)
            {
                Vector3 p = Vector3.Lerp(gt,ramp,s / 7f) + side * dir, q = Vector3.Lerp(gt,ramp,(s + 1) / 7f) + side * dir;
                Vector3 fp = p, fq = q;
                fp.y = terrain.SampleAshSurface(p.x,p.z) - .2f;
                fq.y = terrain.SampleAshSurface(q.x,q.z) - .2f;
                int ri = v.Count; v.AddRange(new[]{p,q,fp,fq});
                if (dir < 0) t.AddRange(new[]{ri,ri + 2,ri + 1,ri + 1,ri + 2,ri + 3});
                else           t.AddRange(new[]{ri,ri + 1,ri + 2,ri + 1,ri + 3,ri + 2});
            }
        Mesh mesh = new Mesh { name = "Terrain-seated colony foundation and access" };
        mesh.SetVertices(v); mesh.SetTriangles(t,0); mesh.RecalculateNormals();
        // UVs are projected from the plane the normal mostly faces: x–z for tops, z–y for faces
        // turned along x, and x–y otherwise. The 0.2 scale repeats the texture every 5 units.
        List<Vector2> uvs = new List<Vector2>(); Vector3[] normals = mesh.normals;
        for (int i = 0; i < v.Count; i++)
        {
            Vector3 p = v[i], n = normals[i];
            Vector2 plane = Mathf.Abs(n.y) > .7f ? new Vector2(p.x,p.z)
                : Mathf.Abs(n.x) > .7f ? new Vector2(p.z,p.y) : new Vector2(p.x,p.y);
            uvs.Add(plane * .2f);
        }
        mesh.SetUVs(0,uvs); mesh.RecalculateTangents(); meshes.Add(mesh);
        // The plinth gets a MeshCollider on layer 8, the same layer as the building colliders.
        GameObject foot = new GameObject(mesh.name,typeof(MeshFilter),typeof(MeshRenderer),typeof(MeshCollider));
        foot.transform.SetParent(transform); foot.GetComponent<MeshFilter>().sharedMesh = mesh;
        foot.GetComponent<MeshRenderer>().sharedMaterial = concrete; foot.GetComponent<MeshCollider>().sharedMesh = mesh;
        foot.layer = 8;
        Debug.Log($"[LowWaterColony] {building.name} foundation maximum {height:F2}m at {building.position}");
    }
    void BuildStation()
    {
        // The pump is the first Building call of the whole build, so it resolves the authored
        // concrete. Its inlet, 5 up and 17 along its local z, is stored for the pipeline.
        Transform pump = Building("l5_pump", Station, 32, 40, 13, 175);
        stationInlet = pump.TransformPoint(new Vector3(0,5,17));
        Building("l5_power", new Vector2(900,1480), 16, 17, 7.8f, 205);
        for (int i = 0; i < 3; i++)
        {
            // Three tanks stand 45 units toward -x of the station, 17 apart in z at offsets -5, 12
            // and 29.
            Vector2 p = Station + new Vector2(-45,-5 + i*17);
            Transform tank = Building("l5_tank", p, 11, 14, 15.2f);
            // Each tank is piped in two legs. The first runs from a point on the pump to a
            // junction at pump height + 2, on the line z = Station.y + 24 and at the tank outlet's
            // x. The second runs on to the outlet, 1.5 up on the tank's local +z face.
            Vector3 o = tank.TransformPoint(new Vector3(0,1.5f,6.2f)), j = new Vector3(o.x, pump.position.y + 2, Station.y + 24);
            Tube("Tank distribution header", pump.position + new Vector3(-10,2,14), j, .55f, steel);
            Tube("Tank connected feed", j, o, .55f, steel);
        }
        // A straight road 8 wide and 120 long runs 30 units toward -z of the station.
        Road(new[]{Station + new Vector2(-35,-30), Station + new Vector2(85,-30)}, 8);
    }
    /// <summary>Water main along the pipe route on saddles, dipping at the
    /// inspection chamber and rising into the station inlet.</summary>
    void BuildPipeline()
    {
        // Each route leg is split into spans of at most 12 units. Consecutive spans share
        // endpoints and ground samples, so the main is continuous. For example, a 30-unit leg
        // gives ceil(30/12) = 3 spans of 10.
        for (int i = 1; i < PipeRoute.Length; i++)
        {
            Vector2 a = PipeRoute[i-1], b = PipeRoute[i];
            int n = Mathf.CeilToInt(Vector2.Distance(a,b) / 12);
            for (int s = 0; s < n; s++)
            {
                Vector2 p = Vector2.Lerp(a,b,s / (float)n), q = Vector2.Lerp(a,b,(s + 1f) / n);
                // Leg 7, which ends at the inspection chamber, sags along a half sine: it is 4
                // units lower at its middle and not lowered at its ends.
                float dipP = i == 7 ? Mathf.Sin(s / (float)n * Mathf.PI) * 4 : 0;
                float dipQ = i == 7 ? Mathf.Sin((s + 1f) / n * Mathf.PI) * 4 : 0;
                // The main rides 4.2 above the ash; only the very first point of the route starts
                // at 1.8.
                Vector3 start = Ground(p) + Vector3.up * (i == 1 && s == 0 ? 1.8f : 4.2f - dipP);
                Vector3 end = Ground(q) + Vector3.up * (4.2f - dipQ);
                // The last leg ignores the terrain. It slopes linearly from 4.2 above the ground
                // at its start to the inlet height, and its final point is set exactly on
                // stationInlet.
                if (i == PipeRoute.Length - 1)
                {
                    float level = Ground(a).y + 4.2f;
                    start.y = Mathf.Lerp(level,stationInlet.y,s / (float)n);
                    end.y = Mathf.Lerp(level,stationInlet.y,(s + 1f) / n);
                    if (s == n - 1) end = stationInlet;
                }
                // Spans are solid tubes of radius 3 on layer 8, and each one adds to the span
                // count and the total length.
                Tube("Connected six metre water main", start, end, 3, steel, true);
                PipeSpanCount++; PipeLength += Vector3.Distance(start,end);
                Vector3 along = (end - start).normalized;
                // A coupling collar 0.48 long sits at each span start; every fourth one is ochre.
                Tube("Bolted pipe coupling", start - along * .24f, start + along * .24f, 3.2f, s % 4 == 0 ? ochre : steel);
                // A saddle goes under every other span start, except where the sag has lowered the
                // pipe by 1 or more.
                if (s % 2 == 0 && dipP < 1)
                    Box("Pipe support saddle", Ground(p) + Vector3.up * .65f, new Vector3(7,1.5f,2), concrete, true);
            }
        }
        Road(Trail, 6);
        // Markers go on trail points 1, 4, 7 and so on up to 22, each 8 units toward -x of its
        // point.
        for (int i = 1; i < Trail.Length - 1; i += 3)
        {
            Vector3 marker = Ground(Trail[i] + new Vector2(-8,0));
            Beam("Service marker", marker, marker + Vector3.up * 3, .18f, steel);
            Box("Ochre route marker", marker + Vector3.up * 2.5f, new Vector3(1.2f,.6f,.12f), ochre);
        }
        // The chamber sits at route point 7, which is the end of the sagged leg.
        Vector3 chamber = Ground(PipeRoute[7]);
        Box("Buried main inspection chamber", chamber + Vector3.up * .6f, new Vector3(8,1.2f,5), concrete, true);
        Tube("Inspection hatch", chamber + Vector3.up * 1.2f, chamber + Vector3.up * 1.45f, 1.8f, ochre);
    }
    float Seat(Vector2 center, float width, float length)
    {
        // Samples a 5 by 9 grid over an axis-aligned width by length rectangle centred on center,
        // and returns the highest ground plus 0.28. For 5.7 by 8.6, the samples fall every 1.425
        // in x and every 1.075 in z.
        float high = float.MinValue;
        for (int x = 0; x <= 4; x++)
        for (int z = 0; z <= 8; z++)
            high = Mathf.Max(high,Ground(center + new Vector2((x / 4f - .5f) * width,(z / 8f - .5f) * length)).y);
        return high + .28f;
    }
    Transform CampProp(string key, Vector2 p, float yaw = 0, float? seat = null)
    {
        // Cargo props use a square footprint of 3.4, the commons 8.4, and every other key 7.5.
        float extent = key=="l5_cargo" ? 3.4f : key=="l5_commons" ? 8.4f : 7.5f;
        // Without a given seat, the prop finds its own seat and gets a deck of its footprint size
        // laid along z. When a seat is given, the caller has already built the base.
        float level = seat ?? Seat(p,extent,extent);
        if (seat == null) Walkway(new Vector3(p.x,level,p.y - extent / 2),new Vector3(p.x,level,p.y + extent / 2),extent,false);
        Transform root = new GameObject("Camp / " + key).transform; root.SetParent(transform);
        // The 0.02 lift keeps the prop's base just above its deck.
        root.SetPositionAndRotation(new Vector3(p.x,level + .02f,p.y),Quaternion.Euler(0,yaw,0));
        if (!ModelLibrary.TryInstantiateAuthored(key,root,1,1,out _))
            throw new System.InvalidOperationException("Missing authored camp prop: " + key);
        CampPropCount++;
        return root;
    }
    /// <summary>Two rows of four huts face their common house across a
    /// continuous 3 m deck; each hut has a walkway to the shared deck.</summary>
    void Court(Vector2 center)
    {
        // Four shared entry points lie on the court's centre line at z offsets -16.5, -5.5, 5.5
        // and 16.5, each seated on its own small patch of ground.
        Vector3[] commonEntries = new Vector3[4];
        for (int r = 0; r < commonEntries.Length; r++)
        {
            Vector2 c = center + new Vector2(0,-16.5f + r * 11);
            commonEntries[r] = new Vector3(c.x,Seat(c,3,3.4f),c.y);
        }
        // side -1 builds the -x row and side +1 the +x row. Each row's deck centre line runs 8.65
        // from the court centre, and its huts are centred 9.5 out.
        foreach (int side in new[]{-1,1})
        {
            Vector2 deck = center + new Vector2(side * 8.65f,0);
            Vector3 previous = Vector3.zero;
            for (int row = 0; row < 4; row++)
            {
                Vector2 c = center + new Vector2(side * 9.5f,-16.5f + row * 11);
                // Huts on the -x side are turned 180 so that both rows face the centre.
                float yaw = side<0 ? 180 : 0;
                Vector2 seat = new Vector2(deck.x,c.y);
                // Each hut's 8.6-long deck is seated independently. The 2.4 gap to the previous
                // row's deck is bridged by a walkway, which becomes stairs if the two heights
                // differ enough.
                float y = Seat(seat,5.7f,8.6f);
                Vector3 back = new Vector3(deck.x,y,c.y - 4.3f), front = new Vector3(deck.x,y,c.y + 4.3f);
                Walkway(back,front,5.7f,false); if (row > 0) Walkway(previous,back,2.2f,false); previous = front;
                // The hut takes the deck height as its shared seat, so it gets no plinth and
                // stands directly on the deck.
                Transform hut = Building("l3_shelter",c,3.2f,7,3.5f,yaw,y + .02f);
                Vector3 door = hut.TransformPoint(new Vector3(-3.3f,0,.72f));
                // A cross walk runs from the deck's inner edge, 2.85 in from its centre line, to
                // 1.5 from the court centre at that entry's height. It lies at the z of the hut
                // door.
                Vector3 commonThreshold = new Vector3(deck.x - side * 5.7f / 2f,y,door.z);
                Vector3 sharedDoor = new Vector3(center.x + side * 3f / 2f,commonEntries[row].y,door.z);
                Walkway(commonThreshold,sharedDoor,1.55f,false);
                ConnectedHomes++;
            }
            CampProp("l5_cargo",deck + new Vector2(0,24),side<0?15:-12);
        }
        // The central spine starts on the ground 24 before the court centre and passes each entry
        // over a 3.4-long deck. It then ends on the ground 27 past the centre.
        Vector3 path = Pedestrian(center + new Vector2(0,-24));
        foreach (Vector3 door in commonEntries)
        {
            Vector3 first = door - Vector3.forward * 1.7f, second = door + Vector3.forward * 1.7f;
            Walkway(path,first,3,false); Walkway(first,second,3,false); path = second;
        }
        Walkway(path,Pedestrian(center + new Vector2(0,27)),3,false);
        // The common house sits on its own dais 33 past the centre and is reached from that same
        // ground point.
        Vector2 common = center + new Vector2(0,33);
        float daisY = Seat(common,8,8);
        Walkway(new Vector3(common.x,daisY,common.y - 4.2f),new Vector3(common.x,daisY,common.y + 4.2f),8.4f,false);
        CampProp("l5_commons",common,0,daisY + .02f);
        Walkway(Pedestrian(center + new Vector2(0,27)),new Vector3(common.x,daisY,common.y - 4.2f),2.4f,false);
    }
    void BuildSettlement()
    {
        // deck and canvasFrame must exist before any walkway is built, because Part keys its
        // batches by material. BuildLogistics relies on them being set here.
        deck = Mat("Ash worn galvanized walkway", new Color(.34f,.36f,.32f), .65f);
        canvasFrame = Mat("Camp deck phosphate frame", new Color(.11f,.14f,.13f), .65f);
        Court(new Vector2(1055,1660)); Court(new Vector2(1060,1720)); Court(new Vector2(1105,1688));
        GroundWalk(new[]{new Vector2(1088,1600),new Vector2(1088,1650),new Vector2(1090,1705),new Vector2(1090,1765)},3.2f);
        GroundWalk(new[]{new Vector2(1055,1636),new Vector2(1088,1636)},2.6f);
        GroundWalk(new[]{new Vector2(1060,1696),new Vector2(1090,1696)},2.6f);
        GroundWalk(new[]{new Vector2(1105,1664),new Vector2(1089,1664)},2.6f);
        GroundWalk(new[]{new Vector2(1030,1763),new Vector2(1030,1742),new Vector2(1060,1742)},2.6f);
        GroundWalk(new[]{new Vector2(1090,1742),new Vector2(1140,1742)},2.2f);
        // Each tent gets a seated deck, a short walkway down to the ground 5 before it, and a
        // ground walk from there across to the spine at x 1088.
        foreach (Vector2 p in new[]{new Vector2(1046,1608),new Vector2(1065,1610),new Vector2(1110,1637),new Vector2(1125,1643)})
        {
            float y = Seat(p,7.5f,7); Walkway(new Vector3(p.x,y,p.y - 3.4f),new Vector3(p.x,y,p.y + 3.4f),7.5f,false);
            CampProp("l5_tent",p,0,y + .02f);
            Walkway(new Vector3(p.x,y,p.y - 3.4f),Pedestrian(p + new Vector2(0,-5)),1.8f,false);
            GroundWalk(new[]{p + new Vector2(0,-5), new Vector2(1088,p.y - 5)},1.8f);
        }
        foreach (Vector2 p in new[]{new Vector2(849,1590),new Vector2(858,1593),new Vector2(974,1572),new Vector2(984,1572),new Vector2(1006,1686),new Vector2(1015,1688),new Vector2(1040,1758)})
            CampProp("l5_cargo",p,15);
        GroundWalk(new[]{new Vector2(867,1534),new Vector2(898,1550),new Vector2(920,1605),new Vector2(1016,1610),new Vector2(1088,1610)},2.8f);
        GroundWalk(new[]{new Vector2(847,1593),new Vector2(920,1605)},2.4f);
        GroundWalk(new[]{new Vector2(1008,1660),new Vector2(1017,1660),new Vector2(1017,1610)},2.4f);
        // Utility posts stand every 25 units from z 1610 to 1760, seven in all, each with a light
        // and a cabinet. The thin walk at x 1094 is the tray along them.
        for (int z = 1610; z <= 1760; z += 25)
        {
            Vector3 post = Ground(new Vector2(1092, z));
            Member(post,post + Vector3.up * 4.8f,.10f,canvasFrame);
            Part("Shielded camp worklight",post + Vector3.up * 4.7f,new Vector3(.65f,.18f,.32f),ochre,Quaternion.identity);
            Part("Service junction cabinet",post + new Vector3(.5f,.6f,0),new Vector3(.65f,1.1f,.4f),deck,Quaternion.identity);
        }
        GroundWalk(new[]{new Vector2(1094,1610),new Vector2(1094,1760)},.36f);
        // Flushing here turns everything Part has batched so far into combined meshes.
        FlushSettlement();
        Debug.Log($"[LowWaterColony] intentional settlement: {ConnectedHomes} connected homes, {CampPropCount} authored field props, {WalkwayLength:F1}m pedestrian decks and utility tray");
    }
    // The settlement is its own modular colony: each shelter has an entry
    // deck, service walkway and grounded props rather than tents pasted in rows.
    public int ConnectedHomes { get; private set; }
    /// <summary>
    /// Box parts waiting to be merged, grouped by material until FlushSettlement.
    /// </summary>
    readonly Dictionary<Material, List<CombineInstance>> settlementParts = new Dictionary<Material, List<CombineInstance>>();
    /// <summary>
    /// settlementCube is the built-in cube mesh shared by every batched part.
    /// </summary>
    Mesh settlementCube; Material deck, canvasFrame;
    public int CampPropCount { get; private set; }
    /// <summary>
    /// WalkwayLength sums the 3D span of every Walkway call, including those made by GroundWalk and
    /// CampProp.
    /// </summary>
    public float WalkwayLength { get; private set; }
    void Part(string name, Vector3 p, Vector3 size, Material mat, Quaternion rotation)
    {
        // The built-in cube mesh is borrowed from a temporary primitive, and then the GameObject
        // is destroyed. The mesh is shared and stays usable.
        if (settlementCube == null) { GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube); settlementCube = cube.GetComponent<MeshFilter>().sharedMesh; Destroy(cube); }
        if (!settlementParts.TryGetValue(mat, out List<CombineInstance> list)) settlementParts[mat] = list = new List<CombineInstance>();
        // Each part is only a transform of the unit cube, scaled to size by the TRS matrix, so no
        // GameObject is created per part.
        list.Add(new CombineInstance { mesh = settlementCube, transform = Matrix4x4.TRS(p, rotation, size) });
    }
    void Member(Vector3 a, Vector3 b, float width, Material mat)
    {
        // Members shorter than 1 cm are skipped, because FromToRotation needs a usable direction.
        if ((b - a).sqrMagnitude < .0001f) return;
        Quaternion rotation = Quaternion.FromToRotation(Vector3.up, b - a);
        // The bar is a cube stretched to the a–b length along its rotated up axis, with width on
        // the two thin sides.
        Part("Deck frame", (a + b) / 2, new Vector3(width, Vector3.Distance(a,b), width), mat, rotation);
    }
    void FlushSettlement()
    {
        foreach (KeyValuePair<Material,List<CombineInstance>> pair in settlementParts)
        {
            // One combined mesh is built per material. 32-bit indices lift the 65,535-vertex limit
            // on the merged cubes. The resulting objects have renderers but no colliders.
            Mesh m = new Mesh{ name = "Settlement / " + pair.Key.name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            m.CombineMeshes(pair.Value.ToArray(), true, true); meshes.Add(m);
            GameObject o = new GameObject(m.name,typeof(MeshFilter),typeof(MeshRenderer)); o.transform.SetParent(transform);
            o.GetComponent<MeshFilter>().sharedMesh = m; o.GetComponent<MeshRenderer>().sharedMaterial = pair.Key;
        }
        // Clearing lets a later flush emit only the parts added after this one.
        settlementParts.Clear();
    }
    /// <summary>Deck cassette, edge stringers and local grounded supports.
    /// Steep runs are built as graded stairs by the caller.</summary>
    void DeckPanel(Vector3 a, Vector3 b, float width, bool posts = true, float thickness = .17f)
    {
        // cross is horizontal and perpendicular to the run, so the stringers and posts sit at the
        // deck's side edges even on a slope.
        Vector3 axis = (b - a).normalized, cross = Vector3.Cross(Vector3.up, axis).normalized;
        Quaternion rot = Quaternion.LookRotation(axis); float length = Vector3.Distance(a,b);
        // The cassette is pushed down by half its thickness so its top face lies on the a–b line.
        Part("Nonslip deck cassette", (a + b) / 2 - (rot * Vector3.up) * (thickness / 2),
            new Vector3(width,thickness,length),deck,rot);
        foreach (float side in new[]{-1f,1f})
        {
            Vector3 offset = cross * (width / 2 - .08f) * side;
            Member(a + offset - Vector3.up * .18f,b + offset - Vector3.up * .18f,.13f,canvasFrame);
            // The foot position is on the ash under the a end of each side; posts are only placed
            // at that end.
            Vector3 start = a + offset; start.y = terrain.SampleAshSurface(start.x,start.z) - .1f;
            if (posts)
            {
                Member(start,a + offset - Vector3.up * .1f,.13f,canvasFrame);
                Part("Grounded deck foot",start + Vector3.up * .05f,new Vector3(.45f,.1f,.45f),concrete,Quaternion.identity);
                // When a stands more than 1 unit above the ash, a brace runs from just above the
                // foot to the far end's stringer.
                if (a.y - start.y > 1)
                {
                    Vector3 stairStart = b + offset - Vector3.up * .18f;
                    Member(start + Vector3.up * .25f,stairStart,.08f,canvasFrame);
                }
            }
        }
    }
    /// <summary>Utility-service handrails with posts every 1.8 m; the mid
    /// rail and kick rail sit visibly lower than the top rail.</summary>
    void FlightRails(Vector3 a, Vector3 b, float width)
    {
        Vector3 axis = (b-a).normalized, cross = Vector3.Cross(Vector3.up,axis).normalized;
        // Posts are spaced at most 1.8 apart, including both ends. A 5-unit flight gives n = 3 and
        // posts at 0, 1.67, 3.33 and 5.
        int n = Mathf.Max(1,Mathf.CeilToInt(Vector3.Distance(a,b) / 1.8f));
        foreach (float side in new[]{-1f,1f})
        {
            Vector3 o = cross * (width / 2 - .08f) * side;
            // The top rail sits 1.05 above the deck line, the mid rail 0.52, and the thicker kick
            // rail 0.18 below.
            Member(a + o + Vector3.up * 1.05f,b + o + Vector3.up * 1.05f,.055f,ochre);
            Member(a + o + Vector3.up * .52f,b + o + Vector3.up * .52f,.045f,canvasFrame);
            Member(a + o - Vector3.up * .18f,b + o - Vector3.up * .18f,.16f,canvasFrame);
            for (int i = 0; i <= n; i++)
            {
                Vector3 post = Vector3.Lerp(a,b,i / (float)n) + o;
                Member(post - Vector3.up * .18f,post + Vector3.up * 1.05f,.055f,canvasFrame);
            }
        }
    }
    void Walkway(Vector3 a, Vector3 b, float width = 2.4f, bool rails = false)
    {
        // Panels are at most 2.5 long. A run counts as stairs when its rise exceeds 12% of its
        // span, and then it gets enough panels for steps of at most 0.17. A 4-unit span rising 1
        // gives max(2, ceil(1/0.17)) = 6 steps of about 0.167.
        float span = Vector3.Distance(a,b); int panels = Mathf.Max(1,Mathf.CeilToInt(span / 2.5f));
        WalkwayLength += span;
        bool stairs = Mathf.Abs(b.y - a.y) > span * .12f;
        if (stairs) panels = Mathf.Max(panels, Mathf.CeilToInt(Mathf.Abs(b.y - a.y) / .17f));
        for (int i = 0; i < panels; i++)
        {
            Vector3 p = Vector3.Lerp(a,b,i / (float)panels), q = Vector3.Lerp(a,b,(i + 1) / (float)panels);
            // The rise is measured before the panel is flattened, so it equals one step's height.
            float raise = stairs ? Mathf.Abs(q.y - p.y) : 0;
            // Each step panel is flattened to the higher of its two ends and thickened by the
            // rise, so it fills down to the step below.
            if (stairs) { float tread = Mathf.Max(p.y,q.y); p.y = q.y = tread; }
            // Stair runs keep posts only on every sixth step and the last one; flat runs keep them
            // on every panel.
            DeckPanel(p,q,width,!stairs || i % 6 == 0 || i == panels - 1, .17f + raise);
        }
        // Stairs wider than 1 always get handrails, even when rails is false.
        if (rails || (stairs && width > 1)) FlightRails(a,b,width);
    }
    /// <summary>
    /// Deck height for ground-level walks: 0.38 above the ash.
    /// </summary>
    Vector3 Pedestrian(Vector2 p) { return Ground(p) + Vector3.up * .38f; }
    /// <summary>Grounded access over terrain; no full-height trestle
    /// framing makes service decks look suspended over the ash field.</summary>
    void GroundWalk(Vector2[] path, float width = 2.4f)
    {
        for (int i = 1; i < path.Length; i++)
        {
            // Each path leg is cut into pieces of at most 4 units, and each piece is its own
            // walkway between ground-following points. The walk therefore follows the terrain, and
            // any piece steeper than 12% becomes a short stair.
            int n = Mathf.CeilToInt(Vector2.Distance(path[i-1],path[i]) / 4);
            for (int s = 0; s < n; s++)
                Walkway(Pedestrian(Vector2.Lerp(path[i-1],path[i],s / (float)n)),
                    Pedestrian(Vector2.Lerp(path[i-1],path[i],(s+1f) / n)),width,false);
        }
    }

    void BuildWorks()
    {
        // The two processing plants share a key and size but are turned -45 and 75.
        Building("l5_processing", Works,34,56,28,-45);
        Building("l5_processing", new Vector2(625,1630),34,56,28,75);
        Building("l5_freight", new Vector2(855,1560),32,42,14,-15);
        Building("l5_freight", new Vector2(995,1660),32,42,14,90);
        Building("l5_power", new Vector2(665,1610),16,17,8,30);
        Building("l5_freight",new Vector2(980,1540),32,42,14,175);
        for (int i = 0; i < 4; i++) Building("l5_tank", new Vector2(660+i*13,1515),11,14,15.2f);
        Conveyor(new Vector2(601,1624),new Vector2(605,1585));
        Conveyor(new Vector2(625,1542),new Vector2(668,1515));
        Road(new[]{Station + new Vector2(-45,-30),new Vector2(730,1505),new Vector2(680,1510),new Vector2(670,1565),new Vector2(670,1650)},9);
        Road(new[]{new Vector2(570,1600),new Vector2(695,1600)},8);
        // Settled low-water stockpile yard.
        for (int i = 0; i < 6; i++)
            Stockpile(new Vector2(550+i%3*28,1530+i/3*36),10,6+i%2*2);
        Building("l5_power", new Vector2(1140,1765),16,17,8,180);
        Building("l5_freight", new Vector2(1030,1790),32,42,14,180);
        Road(new[]{Station + new Vector2(20,-30), new Vector2(980,1505), new Vector2(1025,1590), new Vector2(1025,1725), new Vector2(1010,1755)},7);
        Road(new[]{new Vector2(830,1590),new Vector2(965,1590),new Vector2(1025,1590)},9);
        // BuildSettlement must come before BuildLogistics, because it creates the deck materials
        // that the logistics walkways batch under.
        BuildSettlement();
        BuildLogistics();
        // The two haulers start their shared cycle at different phases so they are not in step.
        AddHauler(new[]{new Vector2(800,1475),new Vector2(730,1505),new Vector2(680,1510)}, .1f);
        AddHauler(new[]{new Vector2(980,1505),new Vector2(1025,1590),new Vector2(1025,1715)}, .55f);
    }
    void AddHauler(Vector2[] route, float phase)
    {
        // Only the hauler's model is placed here; Present sets its position and heading every
        // frame.
        Transform b = new GameObject("Colony service hauler").transform; b.SetParent(transform);
        if (!ModelLibrary.TryInstantiateAuthored("l3_hauler",b,1,1,out _))
            throw new System.InvalidOperationException("Missing authored colony hauler");
        haulers.Add((b, route, phase));
    }
    void Road(Vector2[] route, float width, float offset = 0)
    {
        List<Vector3> v = new List<Vector3>(); List<int> t = new List<int>();
        // The cast requires the terrain passed to Build to be an AshTerrainGenerator; any other
        // ITerrain throws InvalidCastException here.
        AshTerrainGenerator surface = (AshTerrainGenerator)terrain;
        for (int i = 1; i < route.Length; i++)
        {
            // Each segment gets its own frame: x across the road, z along it, with the origin at
            // the segment midpoint shifted sideways by offset.
            Vector2 a = route[i-1], b = route[i], along = (b-a).normalized, across = new Vector2(-along.y,along.x);
            float length = Vector2.Distance(a,b);
            Vector2 center = (a+b) * .5f + across * offset;
            // Only the terrain triangles under this segment are visited.
            Bounds query = new Bounds(new Vector3(center.x,0,center.y), Vector3.zero);
            // The query box encloses the four corners of this segment's strip.
            foreach (Vector2 q in new[]{a - across * width / 2, a + across * width / 2, b - across * width / 2, b + across * width / 2})
                query.Encapsulate(new Vector3(q.x,0,q.y));
            Vector3 LocalPoint(Vector3 point)
            {
                // Maps a world point into the segment frame. It keeps the world height as y, so
                // the clipped road keeps the terrain's exact surface.
                Vector2 d = new Vector2(point.x,point.z) - center;
                return new Vector3(Vector2.Dot(d,across),point.y,Vector2.Dot(d,along));
            }
            surface.VisitSurfaceTriangles(query, (p,q,r) =>
            {
                var outline = new List<Vector3> { LocalPoint(p), LocalPoint(q), LocalPoint(r) };
                // Four clip passes cut each terrain triangle to the rectangle |x| ≤ width/2, |z| ≤
                // length/2. A triangle fully outside ends up empty and adds nothing.
                outline = Clip(outline,0,-width / 2,true);
                outline = Clip(outline,0,width / 2,false);
                outline = Clip(outline,2,-length / 2,true);
                outline = Clip(outline,2,length / 2,false);
                // The clipped convex polygon is fanned from its first vertex. Near-zero-area
                // triangles from slivers or collinear points are dropped.
                for (int j = 1; j < outline.Count - 1; j++)
                {
                    if (Vector3.Cross(outline[j] - outline[0],outline[j + 1] - outline[0]).sqrMagnitude < 1e-10f) continue;
                    foreach (Vector3 x in new[]{ outline[0], outline[j], outline[j + 1] })
                    {
                        Vector2 plane = center + across * x.x + along * x.z;
                        // Vertices are not shared between triangles, and each is lifted 0.12 above
                        // the terrain to stay visible over it.
                        t.Add(v.Count); v.Add(new Vector3(plane.x,x.y + .12f,plane.y));
                    }
                }
            });
        }
        Mesh mesh = new Mesh { name = "Terrain-conforming service track", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        mesh.SetVertices(v);mesh.SetTriangles(t,0);mesh.RecalculateNormals();meshes.Add(mesh);
        GameObject o = new GameObject(mesh.name,typeof(MeshFilter),typeof(MeshRenderer)); o.transform.SetParent(transform);
        o.GetComponent<MeshFilter>().sharedMesh = mesh; o.GetComponent<MeshRenderer>().sharedMaterial = road;
    }
    static List<Vector3> Clip(List<Vector3> polygon, int axis, float boundary, bool above)
    {
        // One pass of polygon clipping against the plane coordinate[axis] = boundary. above keeps
        // the side at or over the boundary, and false keeps the side at or under it. An empty
        // polygon returns empty, and points on the boundary are kept.
        var output = new List<Vector3>();
        if (polygon.Count == 0) return output;
        Vector3 previous = polygon[polygon.Count - 1];
        float previousInside = (previous[axis] - boundary) * (above ? 1 : -1);
        foreach (Vector3 current in polygon)
        {
            float inside = (current[axis] - boundary) * (above ? 1 : -1);
            if ((inside >= 0) != (previousInside >= 0))
                output.Add(Vector3.Lerp(previous,current,previousInside / (previousInside - inside)));
            if (inside >= 0) output.Add(current);
            previous = current; previousInside = inside;
        }
        return output;
    }

    void Stockpile(Vector2 p, float radius, float height)
    {
        List<Vector3> v = new List<Vector3>(); List<int> t = new List<int>();
        // The apex stands height above the ground at the centre.
        v.Add(Ground(p) + Vector3.up * height);
        // Indices 0 to 32 give 33 rim points at 0.2 above the ash, with the last repeating the
        // first so the fan closes.
        for (int i = 0; i <= 32; i++)
        {
            float a = i * Mathf.PI / 16;
            v.Add(Ground(p + new Vector2(Mathf.Cos(a),Mathf.Sin(a)) * radius) + Vector3.up * .2f);
        }
        // Each of the 32 triangles joins the apex to two neighbouring rim points. The base stays
        // open and no collider is added.
        for (int i = 1; i <= 32; i++) t.AddRange(new[]{0,i + 1,i});
        Mesh m = new Mesh { name = "Graded aggregate pile" };
        m.SetVertices(v); m.SetTriangles(t,0); m.RecalculateNormals(); meshes.Add(m);
        GameObject o = new GameObject(m.name,typeof(MeshFilter),typeof(MeshRenderer)); o.transform.SetParent(transform);
        o.GetComponent<MeshFilter>().sharedMesh = m; o.GetComponent<Renderer>().sharedMaterial = concrete;
    }

    void Conveyor(Vector2 a, Vector2 b)
    {
        // Both ends of the bed ride 12 above their own ground, so the conveyor follows the overall
        // slope between them.
        Vector3 top = Ground(a) + Vector3.up * 12, bottom = Ground(b) + Vector3.up * 12;
        Beam("Covered conveyor bed", top, bottom, 2.8f, steel);
        // across is horizontal and perpendicular to the run, 1.8 long, and sets where the side
        // members sit.
        Vector3 across = Vector3.Cross((bottom - top).normalized,Vector3.up).normalized * 1.8f;
        // Stations are at most 5 apart and include both ends, with a hoop 2 above the bed at each
        // one.
        int n = Mathf.CeilToInt(Vector2.Distance(a,b)/5);
        for (int i = 0; i <= n; i++)
        {
            Vector3 p = Vector3.Lerp(top,bottom,i/(float)n);
            Beam("Conveyor hoop", p - across + Vector3.up * 2,
                p + across + Vector3.up * 2,.1f,steel);
            // Diagonal trusses run from each station's bed edge up to the next hoop, so the last
            // station has none.
            if (i < n)
            {
                Vector3 q = Vector3.Lerp(top,bottom,(i+1f)/n);
                foreach (float side in new[]{-1f,1f}) Beam("Conveyor truss", p + across*side,
                    q + across*side + Vector3.up * 2,.12f,ochre);
            }
            // Trestles reach down to the ash at every fourth station, starting at the first.
            if (i % 4 == 0)
            {
                foreach (float side in new[]{-1f,1f})
                {
                    Vector3 foot = p + across * side;
                    foot.y = terrain.SampleAshSurface(foot.x,foot.z);
                    Beam("Conveyor trestle", foot,p + across * side,.18f,steel);
                }
            }
        }
        foreach (float side in new[]{-1f,1f}) Beam("Conveyor top chord", top + across * side + Vector3.up * 2,
            bottom + across * side + Vector3.up * 2,.14f,steel);
    }
    public int StoredVehicles { get; private set; }
    public int VehicleBays { get; private set; }
    public Transform LandedShip { get; private set; }

    /// <summary>Parks an already-authored vehicle in a bay or on a stand.</summary>
    void ParkVehicle(string key, Vector3 position, float yaw)
    {
        Transform anchor = new GameObject("Stored vehicle / " + key).transform;
        anchor.SetParent(transform);
        anchor.SetPositionAndRotation(position, Quaternion.Euler(0,yaw,0));
        // ModelLibrary must supply the key; a missing vehicle throws.
        if (!ModelLibrary.TryInstantiateAuthored(key,anchor,1,1,out GameObject model))
            throw new System.InvalidOperationException("Missing authored stored vehicle: " + key);
        // Parked vehicles carry no cargo load and stay still.
        foreach (Transform child in model.GetComponentsInChildren<Transform>(true))
            if (child.name == "HaulerCargoLoad") child.gameObject.SetActive(false);
        // Disabling the animators keeps parked vehicles still.
        foreach (Animator animator in model.GetComponentsInChildren<Animator>()) animator.enabled = false;
        StoredVehicles++;
    }
    /// <summary>Painted bay edge markings.</summary>
    void VehicleMarkings(Vector3 p, Quaternion rotation)
    {
        // Two stripes, 6.6 apart and 10.5 long, sit 0.023 above p. They go through Part, so they
        // only appear after the next FlushSettlement.
        foreach (float side in new[]{-1f,1f})
            Part("Vehicle bay edge marking", p + rotation * new Vector3(side * 3.3f,.023f,0),
                new Vector3(.12f,.025f,10.5f),ochre,rotation);
    }
    /// <summary>
    /// Seat heights of the five bays and four stands, filled in BuildLogistics before the apron
    /// reads them through YardHeight.
    /// </summary>
    float[] baySeats, standSeats;
    float RowSeat(float x, float[] seats, float spacing, float halfPad)
    {
        // Converts x into a fractional slot index across a row of seats centred on MotorPool.x.
        // For five bays 11 apart, slot centres fall at offsets -22, -11, 0, 11 and 22, giving
        // stations 0 to 4.
        float station = (x - MotorPool.x) / spacing + (seats.Length - 1) * .5f;
        // The segment is clamped so x beyond either end uses the outer pair, and the clamped
        // InverseLerp then holds the end seat.
        int segment = Mathf.Clamp(Mathf.FloorToInt(station),0,seats.Length - 2);
        // Within halfPad of a slot centre the height stays flat at that seat, and it ramps only in
        // the middle part between slots. For bays, the ramp is 0.5 wide: at offset 5.5 the station
        // is 2.5, t = 0.5, and the result is the mean of seats 2 and 3.
        float t = Mathf.InverseLerp(segment + halfPad/spacing,segment + 1 - halfPad/spacing,station);
        return Mathf.Lerp(seats[segment],seats[segment + 1],t);
    }
    float YardHeight(float x, float z)
    {
        float bay = RowSeat(x,baySeats,11,5.25f), stand = RowSeat(x,standSeats,13,4.5f);
        float natural = terrain.SampleAshSurface(x,z) + .14f;
        // The height comes in bands by z, measured back from MotorPool.y. Within 8.6 it is the bay
        // row. From 8.6 to 32.6 it blends from stand to bay height. From 32.6 to 45.4 it is the
        // stand row, and from 45.4 to 60 it blends out to the natural ground.
        float v = z >= MotorPool.y - 8.6f ? bay
            : z >= MotorPool.y - 32.6f ? Mathf.Lerp(stand,bay,Mathf.InverseLerp(MotorPool.y - 32.6f,MotorPool.y - 8.6f,z))
            : z >= MotorPool.y - 45.4f ? stand
            : Mathf.Lerp(natural,stand,Mathf.InverseLerp(MotorPool.y - 60,MotorPool.y - 45.4f,z));
        // edge peaks at 1 halfway between the rows, 20.6 back, and falls to 0 at 12 on either
        // side. There the surface is pulled toward a straight cross slope from the first bay's
        // seat to the last bay's seat.
        float edge = 1 - Mathf.Abs(z - (MotorPool.y - 20.6f)) / 12;
        float end = Mathf.Lerp(baySeats[0],baySeats[4],Mathf.InverseLerp(MotorPool.x - 22,MotorPool.x + 22,x));
        v = Mathf.Lerp(v,end,Mathf.Clamp01(edge));
        // The result never falls below the ground plus 0.14, so the apron never sinks into the
        // ash.
        return Mathf.Max(natural,v);
    }
    void BuildYardApron()
    {
        List<Vector3> v = new List<Vector3>(); List<int> t = new List<int>(); List<Vector2> uvs = new List<Vector2>();
        // A skirt quad runs from two top vertices down to 0.2 below the ash. It copies the
        // vertices so the skirt gets its own normals. Its UVs use x + z across and the height
        // down, unscaled.
        void Wall(int top, int bottom)
        {
            Vector3 a = v[top], b = v[bottom], fa = a, fb = b;
            fa.y = terrain.SampleAshSurface(a.x,a.z) - .2f;
            fb.y = terrain.SampleAshSurface(b.x,b.z) - .2f;
            int i = v.Count; v.AddRange(new[]{a,b,fa,fb});
            uvs.AddRange(new[]{new Vector2(a.x+a.z,a.y),new Vector2(b.x+b.z,b.y),new Vector2(a.x+a.z,fa.y),new Vector2(b.x+b.z,fb.y)});
            t.AddRange(new[]{i,i+2,i+1,i+1,i+2,i+3});
        }
        // Continuous 70x70 aggregate apron with skirts down to the ash.
        float minX = MotorPool.x - RevealAimHeight, minZ = MotorPool.y - 60;
        // minX is MotorPool.x minus RevealAimHeight (35) and minZ is 60 back from MotorPool.y, so
        // the grid covers 70 by 70 at 1-unit spacing with 71 × 71 vertices.
        for (int z = 0; z <= 70; z++)
        for (int x = 0; x <= 70; x++)
        {
            Vector3 p = new Vector3(minX + x,YardHeight(minX + x,minZ + z),minZ + z);
            v.Add(p); uvs.Add(new Vector2(p.x,p.z) * .2f);
        }
        for (int z = 0; z < 70; z++) for (int x = 0; x < 70; x++)
        {
            // Vertex (x, z) has index z × 71 + x, and each cell gets two triangles.
            int i = z * 71 + x; t.AddRange(new[]{i,i+71,i+1,i+1,i+71,i+72});
        }
        // The skirt edges are ordered per border so that all four skirts wind the same way round
        // the apron.
        for (int x = 0; x < 70; x++) { Wall(x + 1,x); Wall(70 * 71 + x,70 * 71 + x + 1); }
        for (int z = 0; z < 70; z++) { Wall(z * 71,(z + 1) * 71); Wall((z + 1) * 71 + 70,z * 71 + 70); }
        Mesh m = new Mesh { name = "Motor pool / continuous retained turning apron" };
        m.SetVertices(v); m.SetTriangles(t,0); m.SetUVs(0,uvs); m.RecalculateNormals(); m.RecalculateTangents(); meshes.Add(m);
        GameObject o = new GameObject(m.name,typeof(MeshFilter),typeof(MeshRenderer),typeof(MeshCollider));
        o.transform.SetParent(transform); o.layer = 8;
        o.GetComponent<MeshFilter>().sharedMesh = m; o.GetComponent<MeshRenderer>().sharedMaterial = concrete;
        o.GetComponent<MeshCollider>().sharedMesh = m;
    }
    void BuildLogistics()
    {
        // Seats are sampled before the apron and the buildings, since both read them.
        baySeats = new float[5]; standSeats = new float[4];
        for (int i = 0; i < 5; i++) baySeats[i] = Seat(MotorPool + new Vector2((i-2)* 11,0),10.5f,17.2f);
        for (int i = 0; i < 4; i++) standSeats[i] = Seat(MotorPool + new Vector2((i-1.5f) * 13,-39),9.0f,12.8f);
        BuildYardApron();
        for (int i = 0; i < 5; i++)
        {
            Vector2 p = MotorPool + new Vector2((i-2) * 11,0);
            // Bays take their precomputed seat as a shared seat, so they get no plinth and stand
            // on the apron.
            Transform bay = Building("l5_vehicle_bay",p,9.8f,16.4f,8.7f,180,baySeats[i]);
            VehicleBays++;
            VehicleMarkings(bay.position,bay.rotation);
            // The centre bay is left empty, bay 4 holds a survey vehicle, and the rest hold
            // haulers, so four vehicles are parked in bays.
            if (i != 2) ParkVehicle(i==4 ? "l3_survey" : "l3_hauler",bay.position + new Vector3(0,.03f,-1.8f),180);
        }
        for (int i = 0; i < 4; i++)
        {
            // Four stands sit 39 in front of the bays and 13 apart, at offsets -19.5, -6.5, 6.5
            // and 19.5. Each gets a marking and a vehicle, the first a survey vehicle, bringing
            // StoredVehicles to 8.
            Vector2 p = MotorPool + new Vector2((i-1.5f) * 13,-39);
            Transform stand = new GameObject("Colony vehicle stand").transform;
            stand.SetParent(transform); stand.SetPositionAndRotation(new Vector3(p.x,standSeats[i],p.y),Quaternion.Euler(0,180,0));
            VehicleMarkings(stand.position,stand.rotation);
            ParkVehicle(i==0 ? "l3_survey" : "l3_hauler",stand.position + Vector3.up * .03f,180);
        }
        // Garage row entry and a graded service approach.
        Road(new[]{new Vector2(930,1690),new Vector2(986,1690),new Vector2(1025,1700)},18);
        Road(new[]{new Vector2(930,1690),new Vector2(930,1670),new Vector2(1025,1670)},14);
        // A raised authored foot deck over ash, not a full-height walkway floor.
        GroundWalk(new[]{new Vector2(959,1755),new Vector2(1000,1755),new Vector2(1010,1755)},2.4f);
        CampProp("l5_cargo",new Vector2(966,1753),180);
        CampProp("l5_cargo",new Vector2(980,1753),180);
        BuildLandedShip();
        // This flush emits the markings, walkways and ship feet batched since the settlement
        // flush.
        FlushSettlement();
        Debug.Log($"[LowWaterLogistics] {VehicleBays} open vehicle bays; {StoredVehicles} stored vehicles; landed ark 190m long, original hull at uniform 2x scale");
    }
    void BuildLandedShip()
    {
        // The ship is turned 120 degrees about the vertical axis, and all ground sampling and feet
        // below use this same rotation.
        Quaternion rot = Quaternion.Euler(0,120,0);
        Transform ark = new GameObject("Landed colony ark").transform; ark.SetParent(transform); LandedShip = ark;
        float padMax = float.MinValue;
        // The ship is seated above the highest ground sampled under its hull.
        for (int ax = -35; ax <= 35; ax += 7)
        for (int az = -80; az <= 95; az += 7)
        {
            Vector3 local = rot * new Vector3(ax,0,az);
            padMax = Mathf.Max(padMax,Ground(LandingSite + new Vector2(local.x,local.z)).y);
        }
        // The hull origin is placed 18 above the highest sampled ground.
        ark.SetPositionAndRotation(new Vector3(LandingSite.x,padMax + 18,LandingSite.y),rot);
        if (!ModelLibrary.TryInstantiateAuthored("colony_ship",ark,2,1,out GameObject authoredArk))
            throw new System.InvalidOperationException("Missing authored colony ship");
        // Materials named for the engine cores are replaced by copies with emission removed and a
        // dark base colour. The copies are recorded for destruction, and the array is reassigned
        // only for renderers that changed.
        foreach (Renderer renderer in authoredArk.GetComponentsInChildren<Renderer>())
        {
            Material[] patched = renderer.sharedMaterials; bool changed = false;
            for (int i = 0; i < patched.Length; i++)
                if (patched[i] != null && (patched[i].name.StartsWith("Engine cores") || patched[i].name.Contains("Recessed blue core")))
                {
                    Material cold = new Material(patched[i]) { name = "Landed ship / cold engine throat" };
                    if (cold.HasProperty("_EmissionColor")) cold.SetColor("_EmissionColor", Color.black);
                    if (cold.HasProperty("_BaseColor")) cold.SetColor("_BaseColor", new Color(.045f,.055f,.065f));
                    if (cold.HasProperty("emissiveFactor")) cold.SetColor("emissiveFactor", Color.black);
                    cold.DisableKeyword("_EMISSION"); materials.Add(cold); patched[i] = cold; changed = true;
                }
            if (changed) renderer.sharedMaterials = patched;
        }
        Vector3 axis = rot * Vector3.forward;
        // A road strip 216 long and 134 wide runs under the ship along its forward axis.
        Road(new[]{LandingSite - new Vector2(axis.x,axis.z)*108, LandingSite + new Vector2(axis.x,axis.z)*108},134);
        // Grounded berth feet under the landing gear, at the ship's 2x scale.
        foreach (float sideSign in new[]{-1f,1f})
            foreach (Vector3 footCenter in new[]{new Vector3(sideSign*8.3f,-8.2f,34),new Vector3(sideSign*8.3f,-8.2f,-20),new Vector3(sideSign*5.7f,-8.2f,-33)})
            {
                // Foot positions are doubled from the listed local offsets. Each foot's block
                // reaches from the shoe down to 0.3 below the lowest ash under the corners of an 8
                // by 10 pad.
                Vector3 shoe = ark.TransformPoint(footCenter * 2), fp = shoe;
                float soil = shoe.y;
                foreach (float stepX in new[]{-4f,4f})
                        foreach (float stepZ in new[]{-5f,5f})
                            { Vector3 q = shoe + rot * new Vector3(stepX,0,stepZ); soil = Mathf.Min(soil,terrain.SampleAshSurface(q.x,q.z) - .3f); }
                // The block is centred halfway between shoe and soil, with its height equal to the
                // gap. If the ground is above the shoe, soil stays at the shoe height and the
                // block has zero height.
                Part("Ark landing-foot foundation",new Vector3(fp.x,(shoe.y + soil) * .5f,fp.z),
                    new Vector3(8,shoe.y - soil,10),concrete,rot);
            }
        Road(new[]{new Vector2(1010,1755),new Vector2(1160,1790),new Vector2(1285,1790),new Vector2(1375,1800)},18);
        Building("l5_power",new Vector2(1335,1785),16,17,8,180);
        CampProp("l5_cargo", new Vector2(1356,1790),120);
        // Exposed service umbilical from a short feeder deck up to the ship.
        Vector3 deckEnd = Ground(new Vector2(1344,1790)) + Vector3.up*1.1f;
        Vector3 shipEnd = ark.TransformPoint(new Vector3(-18,-5,15));
        // The umbilical is L-shaped: level at deck height to a point under the ship connection,
        // then straight up to it.
        Vector3 corner = new Vector3(shipEnd.x,deckEnd.y,shipEnd.z);
        Tube("Parked ship service umbilical",deckEnd,corner,.18f,steel);
        Tube("Parked ship service riser",corner,shipEnd,.18f,steel);
    }
    void BuildEndCard()
    {
        GameObject canvas = new GameObject("Low Water completion", typeof(Canvas),typeof(CanvasScaler),typeof(CanvasGroup));
        canvas.transform.SetParent(transform);
        // Sort order 90 draws the card over overlay canvases with lower orders.
        Canvas c = canvas.GetComponent<Canvas>(); c.renderMode = RenderMode.ScreenSpaceOverlay; c.sortingOrder = 90;
        canvas.GetComponent<CanvasScaler>().uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        canvas.GetComponent<CanvasScaler>().referenceResolution = new Vector2(1280,720);
        // The card starts fully transparent and blocks no clicks until Present fades it in.
        endCard = canvas.GetComponent<CanvasGroup>(); endCard.alpha = 0; endCard.blocksRaycasts = false;
        GameObject o = new GameObject("The establishment",typeof(RectTransform),typeof(Text),typeof(Outline));
        o.transform.SetParent(canvas.transform,false);
        Text text = o.GetComponent<Text>(); text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        text.fontSize = 27; text.alignment = TextAnchor.LowerCenter; text.color = new Color(.96f,.91f,.80f);
        text.text = "LOW WATER\nTHE ESTABLISHMENT\n<size=17>End of Level 5  ·  R to replay</size>";
        // The text fills a band 10%–90% across and 6%–25% up the screen, anchored to its lower
        // centre.
        RectTransform rt = (RectTransform)o.transform; rt.anchorMin = new Vector2(.10f,.06f); rt.anchorMax = new Vector2(.90f,.25f);
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        o.GetComponent<Outline>().effectColor = new Color(0,0,0,.9f); o.GetComponent<Outline>().effectDistance = new Vector2(2,-2);
    }
    public void Present(LowWaterOpening opening, float dt)
    {
        clock += dt;
        // Service haulers shuttle back and forth along their routes.
        foreach ((Transform t, Vector2[] route, float p) in haulers)
        {
            // Each hauler's progress ping-pongs between 0 and 1 over its route at 0.007 per clock
            // unit, so one leg of the trip takes about 143 units. For a 3-point route, value 0.55
            // gives station 1.1, which is 10% of the way from point 1 to point 2.
            float value = clock * .007f + p, station = Mathf.PingPong(value,1) * (route.Length - 1);
            // i is capped so that route[i + 1] stays valid when the station reaches the final
            // point.
            int i = Mathf.Min(route.Length - 2,(int)station);
            Vector2 horizontal = Vector2.Lerp(route[i],route[i + 1],station - i);
            t.position = Ground(horizontal);
            // In the second half of each cycle of 2, the ping-pong runs backward, so the heading
            // is flipped.
            Vector2 movement = route[i + 1] - route[i]; if (Mathf.Repeat(value,2) > 1) movement = -movement;
            t.rotation = Quaternion.LookRotation(new Vector3(movement.x,0,movement.y));
        }
        // During Reveal and Complete the fog thins from its original density toward 0.00025 as
        // Reveal01 rises; in every other phase it is held at the original.
        RenderSettings.fogDensity = opening.Phase == LowWaterOpening.Beat.Reveal || opening.Phase == LowWaterOpening.Beat.Complete
            ? Mathf.Lerp(originalFog,.00025f,opening.Reveal01) : originalFog;
        // The end card fades in over the first 2 units of phase age in Complete.
        endCard.alpha = opening.Phase == LowWaterOpening.Beat.Complete ? Mathf.Clamp01(opening.PhaseAge / 2) : 0;
        // R reloads into Playing only while Complete is the current phase.
        if (opening.Phase == LowWaterOpening.Beat.Complete && Input.GetKeyDown(KeyCode.R))
            GameFlow.Instance.ReloadInto(GameFlow.State.Playing);
    }
    void OnDestroy()
    {
        // Fog density is a global render setting that Present changes, so it is restored before
        // the owned materials and meshes are destroyed.
        RenderSettings.fogDensity = originalFog;
        foreach (Material m in materials) Destroy(m);
        foreach (Mesh m in meshes) Destroy(m);
    }
}
}
