/*
 * Drives a procedural walk cycle for a settler rig and supplies ground-spawned visual effects for
 * shed hide and smashed machines. SettlerLocomotion caches named bones, leg lengths and sole
 * geometry once in Start. Each LateUpdate it resets the bones to their rest pose, derives gait
 * from how far the parent moved, swings legs and arms, and uses two-bone IK to lift each foot
 * above the ash terrain. ShedFragment scatters a few collider-less cubes on the ground and removes
 * itself after a lifetime. SmashDebris turns machine parts or broken mesh patches into rigidbodies
 * that fly apart, are held above the terrain, and are frozen after a time or when too many are
 * live.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Cinder
{
    /// <summary>
    /// Execution order 100 runs this after default-order scripts, so the parent's position for this
    /// frame is already final when movement is measured.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public sealed class SettlerLocomotion : MonoBehaviour
    {
        [Range(0.5f, 3f)] public float WalkStride = 1.25f;
        [Range(1f, 4f)] public float RunStride = 2.5f;
        [Range(0f, 40f)] public float LegSwing = 25f;
        [Range(0f, 90f)] public float KneeLift = 70f;
        [Range(0f, 35f)] public float ArmSwing = 18f;
        [Range(0f, 50f)] public float RestArmDrop = 35f;

        /// <summary>
        /// Maps bone names to transforms. When several children share a name, the first one found
        /// is kept.
        /// </summary>
        private readonly Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
        /// <summary>
        /// Holds the local rotation of each required bone. Restore writes these back every frame.
        /// </summary>
        private readonly Dictionary<Transform, Quaternion> rest = new Dictionary<Transform, Quaternion>();
        /// <summary>
        /// Sole vertices for each side, index 0 left and 1 right, as offsets from the foot pivot.
        /// They are scaled to world size and expressed in actor-relative orientation.
        /// </summary>
        private readonly Vector3[][] solePoints = new Vector3[2][];
        /// <summary>
        /// The sole vertices reduced to the lowest point for each distinct XZ position.
        /// </summary>
        private readonly Vector3[][] uprightSupport = new Vector3[2][];
        private readonly Quaternion[] footRest = new Quaternion[2];
        private readonly float[] upperLength = new float[2], lowerLength = new float[2];
        private readonly Transform[] thighs = new Transform[2], calves = new Transform[2], feet = new Transform[2], upperArms = new Transform[2], lowerArms = new Transform[2];
        /// <summary>
        /// The XZ bounding box of the support points, used to bilinearly interpolate four terrain
        /// samples.
        /// </summary>
        private readonly Vector2[] soleMin = new Vector2[2], soleMax = new Vector2[2];
        /// <summary>
        /// Each support point's XZ position normalized to 0..1 within the sole box, with its height
        /// kept in z.
        /// </summary>
        private readonly Vector3[][] soleUV = new Vector3[2][];

        private Transform actor;
        private Transform hips;
        private Vector3 previous;
        private Vector3 hipRest;
        private float legLength;
        private CrewFigure crew;
        private HookParty party;
        private bool ready;
        private ITerrain terrain;

        /// <summary>
        /// When true, LateUpdate adds its Stopwatch ticks and a frame count. MeasuredTicks /
        /// MeasuredFrames / Stopwatch.Frequency gives average seconds per frame.
        /// </summary>
        public bool MeasureCost { get; set; }
        public long MeasuredTicks { get; private set; }
        public int MeasuredFrames { get; private set; }
        /// <summary>
        /// Returns 0 for a side whose support points were not built.
        /// </summary>
        public int SolePointCount => (uprightSupport[0]?.Length ?? 0) + (uprightSupport[1]?.Length ?? 0);
        public float ObservedSpeed { get; private set; }
        public float Phase { get; private set; }
        public bool Carried { get; private set; }
        public float LastLegAngle { get; private set; }

        /// <summary>
        /// Runs once. Any missing bone or sole geometry disables the component and returns before
        /// ready is set, so LateUpdate never poses a half-initialized rig.
        /// </summary>
        private void Start()
        {
            actor = transform.parent;
            foreach (Transform bone in GetComponentsInChildren<Transform>()) if (!bones.ContainsKey(bone.name)) bones.Add(bone.name, bone);
            string[] required = {"pelvis", "thigh_l", "thigh_r", "calf_l", "calf_r", "foot_l", "foot_r", "upperarm_l", "upperarm_r", "lowerarm_l", "lowerarm_r"};
            foreach (string name in required)
            {
                // Disabling here fires OnDisable, but ready is still false, so the partly filled
                // rest table is not applied.
                if (!bones.TryGetValue(name, out Transform bone)) { Debug.LogError("[SettlerMotion] Missing bone " + name, this); enabled = false; return; }
                rest.Add(bone, bone.localRotation);
            }
            hips = bones["pelvis"];
            hipRest = hips.localPosition;
            // The total leg length is measured on the left leg only. It is used for the hip drop.
            legLength = Vector3.Distance(bones["thigh_l"].position, bones["calf_l"].position) + Vector3.Distance(bones["calf_l"].position, bones["foot_l"].position);
            crew = GetComponentInParent<CrewFigure>();
            party = GetComponentInParent<HookParty>();
            // A CrewFigure parent takes precedence over a HookParty parent. Without either,
            // terrain is null and the feet are not grounded.
            terrain = crew != null ? crew.PresentationTerrain : party != null ? party.PresentationTerrain : null;
            for (int side = 0; side < 2; side++)
            {
                string suffix = side == 0 ? "l" : "r";
                Transform foot = bones["foot_" + suffix];
                // Stores the foot's world rotation relative to the actor. LateUpdate reapplies it
                // so the foot keeps its rest orientation whatever the IK does to the leg.
                footRest[side] = Quaternion.Inverse(actor.rotation) * foot.rotation;
                upperLength[side] = Vector3.Distance(bones["thigh_" + suffix].position, bones["calf_" + suffix].position);
                lowerLength[side] = Vector3.Distance(bones["calf_" + suffix].position, foot.position);
                List<Vector3> points = new List<Vector3>();
                foreach (SkinnedMeshRenderer renderer in GetComponentsInChildren<SkinnedMeshRenderer>())
                {
                    // Only skinned renderers named WorkSole_l or WorkSole_r supply the sole. Each
                    // baked vertex is moved into the foot's local space.
                    if (renderer.name != "WorkSole_" + suffix) continue;
                    Mesh baked = new Mesh();
                    renderer.BakeMesh(baked, false);
                    foreach (Vector3 vertex in baked.vertices) points.Add(foot.InverseTransformPoint(renderer.transform.TransformPoint(vertex)));
                    Destroy(baked);
                }
                if (points.Count == 0) { Debug.LogError("[SettlerMotion] Missing sole geometry", this); enabled = false; return; }
                // Scales by the foot's world scale, then rotates into actor-relative orientation.
                // These offsets can then be placed with just actor.rotation.
                for (int i = 0; i < points.Count; i++) points[i] = footRest[side] * Vector3.Scale(points[i], foot.lossyScale);
                solePoints[side] = points.ToArray();
                List<Vector3> perimeter = new List<Vector3>();
                foreach (Vector3 point in points)
                {
                    // Vertices whose X and Z match within 1e-6 are treated as one column, and only
                    // the lowest one is kept. Only those points can touch the ground when the
                    // actor is upright.
                    int existing = perimeter.FindIndex(p => Mathf.Abs(p.x - point.x) < 0.000001f && Mathf.Abs(p.z - point.z) < 0.000001f);
                    if (existing < 0) perimeter.Add(point);
                    else if (point.y < perimeter[existing].y) perimeter[existing] = point;
                }
                uprightSupport[side] = perimeter.ToArray();
                soleMin[side] = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
                soleMax[side] = -soleMin[side];
                foreach (Vector3 point in uprightSupport[side]) { soleMin[side] = Vector2.Min(soleMin[side], new Vector2(point.x, point.z)); soleMax[side] = Vector2.Max(soleMax[side], new Vector2(point.x, point.z)); }
                // Clamps the extent so a flat or single-point sole does not divide by zero below.
                Vector2 extent = Vector2.Max(soleMax[side] - soleMin[side], new Vector2(0.0001f, 0.0001f));
                soleUV[side] = new Vector3[uprightSupport[side].Length];
                // Example: x = 0.05 in a box from -0.05 to 0.15 gives u = 0.1 / 0.2 = 0.5.
                for (int i = 0; i < soleUV[side].Length; i++) soleUV[side][i] = new Vector3((uprightSupport[side][i].x - soleMin[side].x) / extent.x, (uprightSupport[side][i].z - soleMin[side].y) / extent.y, uprightSupport[side][i].y);
                thighs[side] = bones["thigh_" + suffix]; calves[side] = bones["calf_" + suffix]; feet[side] = foot;
                upperArms[side] = bones["upperarm_" + suffix]; lowerArms[side] = bones["lowerarm_" + suffix];
            }
            // Seeds the previous position so the first frame measures no jump.
            previous = actor.position;
            ready = true;
        }

        /// <summary>
        /// Bones are turned relative to their current rotation, so they must be reset before each
        /// frame's pose. Otherwise the turns would accumulate. Null bones are skipped.
        /// </summary>
        private void Restore()
        {
            foreach (KeyValuePair<Transform, Quaternion> item in rest) if (item.Key != null) item.Key.localRotation = item.Value;
            if (hips != null) hips.localPosition = hipRest;
        }

        /// <summary>
        /// Order per frame: measure movement, smooth speed, advance phase, reset the pose, apply
        /// the swing rotations, then ground each foot.
        /// </summary>
        private void LateUpdate()
        {
            if (!ready) return;
            float dt = Time.deltaTime;
            // A paused frame with zero delta time is skipped. This avoids a divide by dt and
            // leaves the pose unchanged.
            if (dt <= 0f) return;
            long measureStart = MeasureCost ? Stopwatch.GetTimestamp() : 0L;
            // Only horizontal movement counts, so walking up or down a slope does not change the
            // gait speed.
            Vector3 movement = actor.position - previous; movement.y = 0f; previous = actor.position;
            Carried = (crew != null && crew.IsRiding) || (party != null && party.IsHooked);
            float distance = movement.magnitude;
            // A horizontal jump of more than 3 units in one frame, such as a teleport, or being
            // carried, counts as zero speed.
            float measured = Carried || distance > 3f ? 0f : distance / dt;
            // Frame-rate independent smoothing. At dt = 1/60 the blend factor is 1 - e^-0.2 ≈ 0.18
            // per frame.
            ObservedSpeed = Mathf.Lerp(ObservedSpeed, measured, 1f - Mathf.Exp(-dt * 12f));
            // The gait reaches full amplitude at 0.8 speed. For example, 0.4 gives half swing.
            float locomotionAmount = Carried ? 0f : Mathf.Clamp01(ObservedSpeed / 0.8f);
            // Speed 1 or below uses WalkStride and 6 or above uses RunStride. At 3.5 the defaults
            // give 1.875.
            float stride = Mathf.Lerp(WalkStride, RunStride, Mathf.InverseLerp(1f, 6f, ObservedSpeed));
            // One full 2π cycle per stride length travelled. For example, 0.05 moved with a 1.25
            // stride advances 0.04 of a cycle, about 0.25 rad.
            if (!Carried && distance < 3f) Phase = Mathf.Repeat(Phase + distance / stride * Mathf.PI * 2f, Mathf.PI * 2f);

            Restore();
            float swing = Mathf.Sin(Phase) * locomotionAmount;
            LastLegAngle = swing * LegSwing;
            Vector3 across = actor.right, forward = actor.forward;
            // Lowers the hips so a swung leg of fixed length still reaches the ground. At a full
            // 25° swing, cos is 0.906 and the drop is about 0.094 × legLength.
            float drop = legLength * (1f - Mathf.Cos(LastLegAngle * Mathf.Deg2Rad));
            hips.position -= actor.up * drop;
            for (int side = 0; side < 2; side++)
            {
                // The left leg uses +swing and the right uses -swing, so the legs and arms
                // alternate.
                float sign = side == 0 ? 1f : -1f, value = swing * sign;
                Turn(thighs[side], across, -value * LegSwing);
                // The knee bends only on the half cycle where this side's value is positive. It
                // never bends backwards.
                Turn(calves[side], across, Mathf.Max(0f, value) * KneeLift);
                // The rest drop is mirrored per side about the forward axis. The arm swing has the
                // opposite sign to the thigh on the same side.
                Turn(upperArms[side], forward, sign * RestArmDrop); Turn(upperArms[side], across, value * ArmSwing);
                // The elbows bend from 12° when standing to 35° at full locomotion.
                Turn(lowerArms[side], across, -Mathf.Lerp(12f, 35f, locomotionAmount));

                Transform foot = feet[side];
                Quaternion desired = actor.rotation * footRest[side];
                // A carried actor or one without terrain keeps the pure swing pose.
                if (!Carried && terrain != null)
                {
                    Vector3 target = foot.position;
                    // Samples the terrain at a sole offset rotated into world space around the
                    // foot's current position.
                    float Ground(float cx, float cz)
                    {
                        Vector3 offset = actor.rotation * new Vector3(cx, 0f, cz);
                        return terrain.SampleAshSurface(target.x + offset.x, target.z + offset.z);
                    }
                    float contact = float.NegativeInfinity;
                    // The four-corner shortcut assumes no tilt. Any tilted actor falls back to
                    // sampling under every sole point.
                    bool upright = Vector3.Dot(actor.up, Vector3.up) > 0.999999f;
                    if (upright)
                    {
                        // Four terrain samples at the corners of the sole's box are reused for all
                        // support points. The alternative is one sample per point.
                        float nearMin = Ground(soleMin[side].x, soleMin[side].y), nearMax = Ground(soleMax[side].x, soleMin[side].y);
                        float farMin = Ground(soleMin[side].x, soleMax[side].y), farMax = Ground(soleMax[side].x, soleMax[side].y);
                        foreach (Vector3 uv in soleUV[side])
                        {
                            float near = Mathf.Lerp(nearMin, nearMax, uv.x), far = Mathf.Lerp(farMin, farMax, uv.x);
                            float terrainHeight = Mathf.Lerp(near, far, uv.y);
                            // For each point, finds the pivot height that puts it 0.01 above the
                            // interpolated ground. The highest requirement over all points wins.
                            contact = Mathf.Max(contact, terrainHeight - uv.z + 0.01f);
                        }
                    }
                    else foreach (Vector3 local in solePoints[side])
                    {
                        // Samples the terrain under each rotated sole vertex and subtracts that
                        // vertex's height below the pivot.
                        Vector3 offset = actor.rotation * local;
                        contact = Mathf.Max(contact, terrain.SampleAshSurface(target.x + offset.x, target.z + offset.z) - offset.y + 0.01f);
                    }
                    // Feet are only raised to meet the ground, never pulled down below the swing
                    // pose.
                    target.y = Mathf.Max(target.y, contact);
                    // Bends the thigh and calf so the foot pivot reaches the raised target.
                    SolveLeg(thighs[side], calves[side], foot, target, upperLength[side], lowerLength[side]);
                }
                // Applied after the IK so the foot's orientation is independent of the leg
                // rotations.
                foot.rotation = desired;
            }
            // Frames that return early are not counted in the measurement.
            if (MeasureCost) { MeasuredTicks += Stopwatch.GetTimestamp() - measureStart; MeasuredFrames++; }
        }

        /// <summary>
        /// Analytic two-bone IK. It places the knee in the triangle formed by the hip, the target
        /// and the two bone lengths, then aims each bone at its joint.
        /// </summary>
        private void SolveLeg(Transform thigh, Transform calf, Transform foot, Vector3 target, float upper, float lower)
        {
            Vector3 hip = thigh.position;
            Vector3 delta = target - hip;
            // Clamps the reach into the open range where a triangle exists. This keeps the square
            // root below non-negative. An out-of-reach target is met as closely as the clamped
            // distance allows.
            float distance = Mathf.Clamp(delta.magnitude, Mathf.Abs(upper - lower) + 0.001f, upper + lower - 0.001f);
            Vector3 axis = delta.normalized;
            // The knee bends toward the actor's forward direction. When forward is nearly parallel
            // to the leg axis, the actor's right is used instead.
            Vector3 pole = Vector3.ProjectOnPlane(actor.forward, axis).normalized;
            if (pole.sqrMagnitude < 0.01f) pole = Vector3.ProjectOnPlane(actor.right, axis).normalized;
            // The distance from the hip along the axis to the point under the knee. For example,
            // upper = lower = 0.5 and distance = 0.8 give along = 0.4 and a knee offset of √(0.25
            // − 0.16) = 0.3.
            float along = (upper * upper - lower * lower + distance * distance) / (2f * distance);
            Vector3 knee = hip + axis * along + pole * Mathf.Sqrt(Mathf.Max(0f, upper * upper - along * along));
            // Rotates the thigh so the calf's current position swings onto the computed knee.
            thigh.rotation = Quaternion.FromToRotation(calf.position - hip, knee - hip) * thigh.rotation;
            Vector3 ankle = hip + axis * distance;
            // The ankle lies on the hip-to-target axis at the clamped distance. The calf is turned
            // so the foot pivot lands there.
            calf.rotation = Quaternion.FromToRotation(foot.position - calf.position, ankle - calf.position) * calf.rotation;
        }

        /// <summary>
        /// Prepends a world-space rotation, so successive turns on one bone stack in call order.
        /// </summary>
        private static void Turn(Transform bone, Vector3 axis, float angle) { bone.rotation = Quaternion.AngleAxis(angle, axis) * bone.rotation; }
        /// <summary>
        /// Puts the bones back in their rest pose when disabled after a successful Start.
        /// </summary>
        private void OnDisable() { if (ready) Restore(); }
    }

    /// <summary>
    /// Leaves a ground-hugging cluster of dark, faintly glowing cubes at a world position and keeps
    /// a static list of the live ones.
    /// </summary>
    public sealed class ShedFragment : MonoBehaviour
    {
        private const int ChunkCount = 3;
        private const float ChunkBaseSize = 0.9f;
        private const float ScatterRadius = 1.6f;

        /// <summary>
        /// Entries are added by Spawn and removed in OnDestroy.
        /// </summary>
        public static readonly List<ShedFragment> All = new List<ShedFragment>();
        private static readonly Color HideColor = new Color(0.07f, 0.06f, 0.08f);
        private static readonly Color EmberEmission = new Color(0.55f, 0.16f, 0.04f);

        private float _lifetime;
        private float _age;

        /// <summary>
        /// Places the holder on the terrain under the given point. Without terrain it keeps the
        /// point's own height.
        /// </summary>
        public static ShedFragment Spawn(Vector3 tailWorldPos, float scale, ITerrain terrain, float lifetimeSeconds)
        {
            GameObject holder = new GameObject("ShedFragment");
            float ground = terrain != null ? terrain.SampleAshSurface(tailWorldPos.x, tailWorldPos.z) : tailWorldPos.y;
            holder.transform.position = new Vector3(tailWorldPos.x, ground, tailWorldPos.z);
            ShedFragment fragment = holder.AddComponent<ShedFragment>();
            // A lifetime of zero or less never expires; see Update. The scale is floored at 0.3 so
            // chunks stay visible.
            fragment._lifetime = Mathf.Max(0f, lifetimeSeconds);
            fragment.BuildChunks(Mathf.Max(0.3f, scale), terrain);
            All.Add(fragment);
            return fragment;
        }
        /// <summary>
        /// All chunks share one new material. OnDestroy releases it.
        /// </summary>
        private void BuildChunks(float scale, ITerrain terrain)
        {
            Material hide = CreateHideMaterial();
            for (int i = 0; i < ChunkCount; i++)
            {
                GameObject chunk = GameObject.CreatePrimitive(PrimitiveType.Cube);
                chunk.name = "Chunk" + i;
                chunk.transform.SetParent(transform, false);
                Destroy(chunk.GetComponent<Collider>());
                // The chunks are spaced a third of a circle apart, then jittered by up to ±0.5
                // rad.
                float angle = (float)i / ChunkCount * Mathf.PI * 2f + Random.Range(-0.5f, 0.5f);
                float radius = Random.Range(0.3f, ScatterRadius) * scale;
                Vector3 offset = new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                // Offsets are computed from the holder's origin and then converted to world space,
                // so scatter stays local around the fragment instead of flinging outward from world zero.
                Vector3 chunkPos = transform.position + offset;
                // Each chunk sits on the terrain under its own scattered point, not at the
                // holder's height.
                if (terrain != null) chunkPos.y = terrain.SampleAshSurface(chunkPos.x, chunkPos.z);
                float chunkSize = ChunkBaseSize * scale * Random.Range(0.55f, 1f);
                // Lifts the chunk by 18% of its size so it is not buried at the ground height.
                chunk.transform.position = chunkPos + Vector3.up * (chunkSize * 0.18f);
                chunk.transform.rotation = Random.rotation;
                chunk.transform.localScale = new Vector3(chunkSize, chunkSize * 0.45f, chunkSize * Random.Range(0.6f, ChunkBaseSize));
                chunk.GetComponent<Renderer>().sharedMaterial = hide;
            }
        }
        /// <summary>
        /// Uses the URP Lit shader with emission enabled, at 35% of the ember colour.
        /// </summary>
        private static Material CreateHideMaterial()
        {
            Material m = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "ShedHide" };
            m.SetColor("_BaseColor", HideColor);
            m.SetFloat("_Smoothness", 0.65f);
            m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", EmberEmission * 0.35f);
            return m;
        }
        /// <summary>
        /// Counts real time while active and destroys the whole holder, chunks included, once the
        /// age reaches the lifetime.
        /// </summary>
        private void Update()
        {
            if (_lifetime <= 0f) return;
            _age += Time.deltaTime;
            if (_age >= _lifetime) Destroy(gameObject);
        }
        /// <summary>
        /// The chunks share one material, so destroying the first child renderer's material frees
        /// it for all of them.
        /// </summary>
        private void OnDestroy()
        {
            All.Remove(this);
            Renderer r = GetComponentInChildren<Renderer>();
            if (r != null && r.sharedMaterial != null) Destroy(r.sharedMaterial);
        }
    }

    /// <summary>
    /// Simulates a detached fragment as a rigidbody, holds it above the ash terrain, and freezes it
    /// once it has tumbled long enough. A static list caps how many are simulating.
    /// </summary>
    public sealed class SmashDebris : MonoBehaviour
    {
        private const float MinImpulseSpeed = 8f;
        private const float MaxImpulseSpeed = 16f;
        private const float UpwardBias = 0.35f;
        private const float MaxAngularSpeed = 6f;
        private const float SeparationPush = 0.15f;
        private const float MinPartMass = 0.5f;
        private const float MassPerCubicMetre = 45f;
        private const int MaxLiveDebris = 40;

        /// <summary>
        /// The minimum time since spawn before a grounded piece is frozen.
        /// </summary>
        [SerializeField, Min(0.1f)] private float tumbleSeconds = 6f;
        /// <summary>
        /// The exponential damping rate for horizontal and angular velocity while touching the
        /// ground.
        /// </summary>
        [SerializeField, Min(0f)] private float groundDrag = 4f;

        /// <summary>
        /// Registry of spawned debris. Destroyed entries are pruned when Live is read.
        /// </summary>
        private static readonly List<SmashDebris> _live = new List<SmashDebris>(MaxLiveDebris);

        public bool Settled => _settling;
        /// <summary>
        /// Removes destroyed objects first, so callers only see live components.
        /// </summary>
        public static IReadOnlyList<SmashDebris> Live { get { _live.RemoveAll(part => part == null); return _live; } }
        public Bounds VisualBounds
        {
            get
            {
                // In play mode the cached value is reused when the piece is settled and no longer
                // moves, or when it was already computed this frame.
                if (Application.isPlaying && _boundsCached && (_settling || _boundsFrame == Time.frameCount)) return _cachedBounds;
                Bounds bounds = new Bounds(transform.position, Vector3.zero);
                // This flag marks the first enabled renderer. With none, the result is a zero-size
                // box at the transform position.
                bool any = true;
                if (_renderers != null) foreach (Renderer renderer in _renderers)
                {
                    if (renderer == null || !renderer.enabled) continue;
                    if (any) { bounds = renderer.bounds; any = false; } else bounds.Encapsulate(renderer.bounds);
                }
                _cachedBounds = bounds; _boundsFrame = Time.frameCount; _boundsCached = true;
                return bounds;
            }
        }

        private ITerrain _terrain;
        private Rigidbody _rb;
        private float _spawnTime;
        private Renderer[] _renderers;
        private Collider[] _colliders;
        private bool _settling;
        private int _boundsFrame = -1;
        private Bounds _cachedBounds;
        private bool _boundsCached;
        private Mesh _ownedMesh;

        /// <summary>
        /// Each transform with at least one BoxCollider, inactive ones included, becomes one part.
        /// The HashSet drops transforms that carry several colliders.
        /// </summary>
        public static List<Transform> PartsOf(Transform machineRoot)
        {
            BoxCollider[] colliders = machineRoot.GetComponentsInChildren<BoxCollider>(true);
            HashSet<Transform> seen = new HashSet<Transform>();
            List<Transform> parts = new List<Transform>(colliders.Length);
            foreach (BoxCollider collider in colliders) if (collider != null && seen.Add(collider.transform)) parts.Add(collider.transform);
            return parts;
        }

        /// <summary>Breaks a machine into its box-collider parts, detaches each one and turns it into a rigidbody
        /// that flies away from the machine's position.</summary>
        public static void Explode(Transform machineRoot, float radius, ITerrain terrain)
        {
            // The parts are collected before SmashFracture.Redistribute runs, and that list is
            // what gets detached.
            if (machineRoot == null) return;
            Vector3 center = machineRoot.position;
            // Parts move to the hierarchy's top object, or to the scene root when the machine
            // itself is the top.
            Transform originalParent = machineRoot.root != machineRoot ? machineRoot.root : null;
            List<Transform> partsBefore = PartsOf(machineRoot);
            // True when the root itself carries a BoxCollider, meaning it becomes debris itself
            // instead of being hidden.
            bool rootHadRigidBody = partsBefore.Contains(machineRoot);
            SmashFracture.Redistribute(machineRoot, partsBefore);
            for (int i = 0; i < partsBefore.Count; i++)
            {
                Transform part = partsBefore[i];
                Vector3 oldPosition = part.position;
                Renderer partRenderer = part.GetComponent<Renderer>();
                BoxCollider partCollider = part.GetComponent<BoxCollider>();
                // The size comes from the world renderer bounds, else the collider size times
                // world scale, else a unit cube.
                Vector3 size = partRenderer != null ? partRenderer.bounds.size : partCollider != null ? Vector3.Scale(partCollider.size, part.lossyScale) : Vector3.one;
                part.SetParent(originalParent, true);
                Vector3 output = oldPosition - center;
                // A part within 0.1 of the centre has no usable direction, so it gets a random
                // one.
                output = output.sqrMagnitude > 0.01f ? output.normalized : Random.onUnitSphere;
                // Pushes parts apart by 15% of the radius, floored at 0.1. For example, radius 2
                // moves each part 0.3 along its direction.
                part.position = oldPosition + output * (Mathf.Max(0.1f, radius) * SeparationPush);
                Rigidbody rb = part.gameObject.AddComponent<Rigidbody>();
                // For example, a 1 × 0.5 × 0.4 part has 0.2 m³ volume and gets a mass of 9.
                float volume = Mathf.Max(0.02f, Mathf.Abs(size.x * size.y * size.z));
                rb.mass = Mathf.Max(MinPartMass, volume * MassPerCubicMetre);
                float impulse = Random.Range(MinImpulseSpeed, MaxImpulseSpeed);
                // The part flies outward at 8 to 16, plus an upward component of 35% of that
                // speed.
                rb.linearVelocity = output * impulse + Vector3.up * (impulse * UpwardBias);
                rb.angularVelocity = Random.insideUnitSphere * MaxAngularSpeed;
                SmashDebris debris = part.gameObject.AddComponent<SmashDebris>();
                debris.Init(rb, terrain);
            }
            // Hides the emptied root unless it was itself turned into debris.
            if (!rootHadRigidBody) machineRoot.gameObject.SetActive(false);
        }

        /// <summary>
        /// Spawns a rigidbody showing a broken-off mesh piece in the source's place. It takes
        /// ownership of the given mesh and destroys it with the patch.
        /// </summary>
        public static void SpawnPatch(MeshRenderer source, Mesh mesh, Vector3 hit, Vector3 direction, ITerrain terrain, bool outward = false)
        {
            GameObject patch = new GameObject("Broken " + source.name);
            Edible edible = source.GetComponentInParent<Edible>();
            Transform origin = edible != null ? edible.transform : source.transform;
            // Parents the patch to the top of the hierarchy of the edible owner, or of the source,
            // so it is not removed along with the broken object.
            patch.transform.SetParent(origin.root != origin ? origin.root : null, false);
            patch.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            patch.transform.localScale = source.transform.lossyScale;
            patch.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = patch.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = source.sharedMaterials;
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            // Copies the renderer-wide property block, then each non-empty per-submesh block, so
            // per-instance colours carry over.
            source.GetPropertyBlock(block);
            renderer.SetPropertyBlock(block);
            for (int subMesh = 0; subMesh < source.sharedMaterials.Length; subMesh++)
            {
                block.Clear(); source.GetPropertyBlock(block, subMesh);
                if (!block.isEmpty) renderer.SetPropertyBlock(block, subMesh);
            }
            // The collider is sized from the mesh bounds, with a floor of 0.04 per axis for very
            // thin pieces.
            BoxCollider collider = patch.AddComponent<BoxCollider>(); collider.center = mesh.bounds.center; collider.size = Vector3.Max(mesh.bounds.size, Vector3.one * 0.04f);
            Rigidbody body = patch.AddComponent<Rigidbody>();
            // Outward patches fly along the direction at 12. Otherwise they fall back against it
            // at 3. Both get a small upward pop and spin.
            body.linearVelocity = (outward ? direction * 12f : -direction * 3f) + Vector3.up * 3f; body.angularVelocity = Random.insideUnitSphere * 3f;
            // Stops the patch from colliding with the object it broke from.
            foreach (Collider other in origin.GetComponentsInChildren<Collider>()) Physics.IgnoreCollision(collider, other);
            SmashDebris debris = patch.AddComponent<SmashDebris>();
            debris._ownedMesh = mesh;
            debris.Init(body, terrain);
        }

        /// <summary>
        /// Must run right after the component is added. It caches the renderers and colliders and
        /// registers the piece.
        /// </summary>
        private void Init(Rigidbody rb, ITerrain terrain)
        {
            _rb = rb;
            _terrain = terrain;
            _spawnTime = Time.time;
            _renderers = GetComponentsInChildren<Renderer>();
            _colliders = GetComponentsInChildren<Collider>();
            int unsettled = 0;
            // With 40 unsettled pieces already, the earliest registered unsettled one is frozen.
            // For example, 40 live pieces become 39, and adding this one makes 40 again.
            foreach (SmashDebris part in _live) if (part != null && !part.Settled) unsettled++;
            if (unsettled >= MaxLiveDebris)
                foreach (SmashDebris part in _live) if (part != null && !part.Settled) { part.Settle(); break; }
            _live.Add(this);
        }

        /// <summary>
        /// Only moving pieces with terrain are processed. Pieces without terrain fall purely under
        /// physics.
        /// </summary>
        private void FixedUpdate()
        {
            if (_settling || _rb == null || _terrain == null) return;
            // The physics step may have moved the body, so the cached bounds are stale.
            _boundsCached = false;
            Bounds bounds = VisualBounds;
            float ground = _terrain.SampleAshSurface(bounds.center.x, bounds.center.z);
            // A piece counts as grounded when the bottom of its bounds is within 0.03 of the
            // terrain under its bounds centre.
            if (bounds.min.y <= ground + 0.03f)
            {
                // Lift onto terrain using the renderer bounds, not the transform origin, then damp sliding and spin.
                Vector3 p = _rb.position;
                // Lifts the body only by the penetration depth. It never lowers it.
                p.y += Mathf.Max(0f, ground - bounds.min.y);
                _rb.position = p;
                _boundsCached = false;
                Vector3 v = _rb.linearVelocity;
                // With the default drag of 4 and a fixed step of 0.02 s, each step keeps about 92%
                // of horizontal and angular speed.
                float drag = Mathf.Exp(-groundDrag * Time.fixedDeltaTime);
                // Cancels downward velocity only, so bounces upward survive.
                _rb.linearVelocity = new Vector3(v.x * drag, Mathf.Max(0f, v.y), v.z * drag);
                _rb.angularVelocity *= drag;
                // Freezing is checked only while grounded, so a piece still in the air keeps
                // falling past tumbleSeconds.
                if (Time.time - _spawnTime >= tumbleSeconds) Settle();
            }
        }

        /// <summary>
        /// Runs at most once. It freezes the body, snaps its bounds' bottom onto the terrain,
        /// disables its colliders and stops FixedUpdate.
        /// </summary>
        private void Settle()
        {
            if (_settling) return;
            _settling = true;
            if (_rb != null)
            {
                _rb.linearVelocity = Vector3.zero; _rb.angularVelocity = Vector3.zero; _rb.isKinematic = true;
            }
            if (_terrain != null)
            {
                Bounds bounds = VisualBounds; float ground = _terrain.SampleAshSurface(bounds.center.x, bounds.center.z);
                // Moves the piece by the gap between its bounds' bottom and the terrain, which can
                // also lower a floating piece.
                transform.position += Vector3.up * (ground - bounds.min.y);
            }
            _boundsCached = false;
            // Disables the colliders once the piece is frozen.
            foreach (Collider collider in _colliders) if (collider != null) collider.enabled = false;
            enabled = false;
        }

        /// <summary>
        /// Unregisters the piece and frees an owned mesh. DestroyImmediate is used outside play
        /// mode, where deferred Destroy is not allowed.
        /// </summary>
        private void OnDestroy()
        {
            _live.Remove(this);
            if (_ownedMesh != null) { if (Application.isPlaying) Destroy(_ownedMesh); else DestroyImmediate(_ownedMesh); }
        }
    }
}
