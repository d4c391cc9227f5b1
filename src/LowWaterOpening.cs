/*
 * Runs a scripted developer review of a river valley scene when the product name or a launch flag
 * asks for it. ConfigureBeforeWorld seeds the persisted run state, Attach creates the component,
 * and its Start coroutine waits for resource gathering before building the landscape and
 * establishment pieces. Each frame, Update feeds dig input into Tick, which advances the
 * excavation and a one-way chain of beats from Blocked to Complete, then eases the follow camera
 * toward beat-dependent targets. LateUpdate presents the visuals and hides HUD canvases once the
 * ending locks. Renderer depth-copy modes are changed in Start and restored in OnDestroy, and a
 * separate static lattice caches machine-ground samples per terrain generator.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Cinder.Flow;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Debug = UnityEngine.Debug;

namespace Cinder
{
    /// <summary>
    /// Developer-only low-water valley. Enter with the
    /// -cinderLowWaterReview launch argument.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public sealed class LowWaterOpening : MonoBehaviour
    {
        /// <summary>
        /// requested caches the Requested test, with null meaning not yet evaluated. ResetReview
        /// clears both statics at subsystem registration so they do not carry over between play
        /// sessions when domain reload is disabled.
        /// </summary>
        static bool? requested;
        public static LowWaterOpening Active { get; private set; }
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        public static void ResetReview() { requested = null; Active = null; }

        /// <summary>
        /// The product name and command line are read only on first access; later calls return the
        /// cached result until ResetReview runs.
        /// </summary>
        public static bool Requested => requested ??=
            Application.productName == "CINDER-low-water-macro"
            || Array.IndexOf(Environment.GetCommandLineArgs(),
                "-cinderLowWaterReview") >= 0;

        /// <summary>
        /// Not cached and independent of Requested, so each access scans the command-line arguments
        /// again.
        /// </summary>
        public static bool EndingReview =>
            Array.IndexOf(Environment.GetCommandLineArgs(),
            "-lowWaterEndingOnly") >= 0;
        public static Vector2 ReviewSpawn => EndingReview ? IntakeLook : Spawn;
        /// <summary>
        /// Declaration order is relied on: EndingLocked and the camera code compare beats with
        /// &gt;=, so reordering members changes which beats count as late.
        /// </summary>
        public enum Beat
        {
            Blocked,
            Following,
            HomeRecovery,
            Receding,
            IntakeFound,
            PipeTrail,
            BaseOverlook,
            Reveal,
            Complete
        }

        public LowWaterExcavation Excavation { get; } =
            new LowWaterExcavation();
        public LowWaterDigMotion DigMotion { get; } =
            new LowWaterDigMotion();
        /// <summary>
        /// Set by Enter, except for the ending checkpoint in Start, which jumps straight to
        /// IntakeFound without calling Enter.
        /// </summary>
        public Beat Phase { get; private set; }
        public bool OwnsWyrm(object owner) => wyrm == owner;
        public float Dig01 => Excavation.Connection01;
        public bool Excavating { get; private set; }
        /// <summary>
        /// Wall-clock cost of the mouth lookup plus DigMotion.Step in the latest Tick, measured
        /// with Stopwatch ticks converted to milliseconds.
        /// </summary>
        public double LastDigMilliseconds { get; private set; }
        public bool DigHeld { get; private set; }
        public Vector3 DigPosition { get; private set; }
        public float Flow01 { get; private set; }
        public float Retreat01 { get; private set; }
        public bool Ready { get; private set; }
        public bool ChannelOpen => Phase != Beat.Blocked;
        /// <summary>
        /// Index into BankRoute: it climbs during Following, and during Receding it counts down and
        /// can reach -1, after which ReturnShore points take over.
        /// </summary>
        public int RoutePoint { get; private set; }
        public float PhaseAge => age;
        public int PipePoint { get; private set; }
        /// <summary>
        /// Stays 0 for the first two seconds of Reveal, then eases up over revealSeconds; with
        /// revealSeconds 18, age 11 gives SmoothStep of 0.5, which is 0.5. Tick enters Complete at
        /// revealSeconds + 2, exactly where this ramp ends.
        /// </summary>
        public float Reveal01 =>
            Phase switch
            {
                Beat.Complete => 1,
                Beat.Reveal => Mathf.SmoothStep(0, 1,
                    Mathf.Clamp01((age - 2f) / revealSeconds)),
                _ => 0
            };
        public bool EndingLocked => Phase >= Beat.BaseOverlook;
        /// <summary>
        /// During Receding the goal walks back down BankRoute while RoutePoint is at least 0, then
        /// along ReturnShore, and falls through to IntakeLook once both are used up. IntakeFound
        /// also lands on the default. Every point is lifted to terrain height by At.
        /// </summary>
        public Vector3 Goal => Phase switch
        {
            Beat.Blocked => At(Excavation.SuggestedCut),
            Beat.Following => At(BankRoute[Mathf.Min(RoutePoint,
                BankRoute.Length - 1)]),
            Beat.HomeRecovery => At(BankRoute[^1]),
            Beat.Receding when RoutePoint >= 0 => At(BankRoute[
                Mathf.Min(RoutePoint, BankRoute.Length - 1)]),
            Beat.Receding when returnShorePoint < ReturnShore.Length =>
                At(ReturnShore[returnShorePoint]),
            Beat.PipeTrail => At(LowWaterEstablishment.Trail[
                Mathf.Min(PipePoint,
                LowWaterEstablishment.Trail.Length - 1)]),
            Beat.BaseOverlook or Beat.Reveal or Beat.Complete =>
                At(LowWaterEstablishment.Overlook),
            _ => At(IntakeLook),
        };
        /// <summary>
        /// While the dig is held in an open channel, the dig-motion text wins over the per-beat
        /// text. DigHeld is only true inside the excavation area, so holding F elsewhere shows the
        /// beat text. Reveal and Complete show an empty string.
        /// </summary>
        public string Hint => DigHeld && ChannelOpen
            ? DigMotion.Working
            ? "Widening the open channel · steer along its edge · release F to follow the river"
            : "Channel floor exposed · steer into an edge to widen it, or release F"
            : Phase switch
            {
                Beat.Blocked =>
                DigHeld
                    ? $"Digging the channel · {Dig01:P0} connected · keep cutting toward the lake"
                    : Excavation.RemovedVolume > 1
                        ? "Your cut remains. Hold F and steer upstream to join it to the lake"
                    : "Hold F to excavate the pale dam. Steer through it to cut a channel to the lake",
                Beat.Following =>
                "The river is running. Follow it around the ridge, toward home",
                Beat.HomeRecovery =>
                "The river runs beside the hollow. Home has water again",
                Beat.Receding =>
                "The river is falling. Return to the upper lake",
                Beat.IntakeFound =>
                "The intake is still pumping. Follow its pipe beyond the ridge",
                Beat.PipeTrail =>
                "Trace the water main · the buried section continues past the ochre access hatch",
                Beat.BaseOverlook =>
                "The pipe reaches a pumping station. Watch the basin beyond it",
                _ => ""
            };

        /// <summary>
        /// XZ positions on the ground plane; At lifts them to the sampled ash surface height.
        /// </summary>
        public static readonly Vector2 Source = new(-1242.5f, 703);
        public static readonly Vector2 LakeRadii = new(584, 765);
        public static readonly Vector2 Dam = new(-681, -55);
        public static readonly Vector2 HomePool = new(-275, -248);
        public static readonly Vector2 Intake = new(-800, 60);
        public static readonly Vector2 IntakeLook = new(-803, 44);
        public static readonly Vector2 Spawn = new(-649, -78);
        public static readonly Vector2 Forecourt = new(-288, -237);
        public static readonly Vector2 LakeNeck = new(-748, 65);
        /// <summary>
        /// BuildBankRoute reads only the x and z of the first ten entries.
        /// </summary>
        public static readonly Vector3[] Course = new[]
        {
            new(-698, 260, -35), new(-681, 258.6f, -55), new(-658, 245.5f, -75),
            new(-642, 242.8f, -92), new(-604, 232, -111), new(-588, 230.8f, -139),
            new(-551, 220.5f, -166), new(-527, 215.5f, -186), new(-485, 203.8f, -203),
            new(-447, 201.5f, -220), new(-412, 200.6f, -240), new(-393, 199.5f, -220),
            new(-365, 197.5f, -207), new(-335, 195, -208), new(-300, 193, -211),
            new(-265, 189, -208), new(-220, 177, -215), new(-175, 159, -224),
            new(-120, 140, -213), new(-65, 119, -220), new(-10, 99, -232),
            new(60, 79, -239), new(140, 60, -250), new(230, 46, -256),
            new Vector3(360, 41, -236), new(520, 39, -244)
        };
        /// <summary>
        /// Static field initialisers run in textual order, so this must stay below Course; moved
        /// above it, BuildBankRoute would read a null Course.
        /// </summary>
        public static readonly Vector2[] BankRoute = BuildBankRoute();
        public static readonly Vector2[] ReturnShore =
        {
            new(-758, 4), new(-830, 15)
        };

        /// <summary>
        /// SourceDepth also serves as the radius around Intake that the Receding beat checks.
        /// </summary>
        public const float SourceDatum = 260f, SourceDepth = 26f;
        public const float Drawdown = 7.1f;

        [SerializeField, Range(6f, 18f)] float digRadius = 10;
        [SerializeField, Range(.2f, 4f)] float digMetresPerSecond = 1.35f;
        [SerializeField, Range(1.6f, 3f)] float digStrokeSeconds = 2.2f;
        [SerializeField, Range(8f, 30f)] float revealSeconds = 18;
        /// <summary>
        /// The Min(1) bounds keep the age divisions in Tick well away from zero.
        /// </summary>
        [SerializeField, Min(1f)] float flowSeconds = 70;
        [SerializeField, Min(1f)] float breathingSeconds = 24;
        [SerializeField, Min(1f)] float recessionSeconds = 65;

        ITerrain terrain;
        WyrmController wyrm;
        LowWaterLandscape landscape;
        LowWaterEstablishment establishment;
        /// <summary>
        /// Original copyDepthMode for each renderer, so OnDestroy can put it back.
        /// ConfigureShorelineDepth must run only once per instance, because Add throws on a key
        /// already present.
        /// </summary>
        readonly Dictionary<UniversalRendererData, CopyDepthMode> depthModes = new();
        /// <summary>
        /// age counts seconds in the current beat and is reset by Enter. homeHold counts
        /// consecutive seconds spent near the forecourt.
        /// </summary>
        float age, homeHold;
        int returnShorePoint;

        /// <summary>
        /// Shifts each of the first ten course points sideways by the sampled channel width plus
        /// 24, tracing a path along one bank. The side vector rotates the heading a quarter turn,
        /// so a heading of (1, 0) gives an offset toward (0, 1). Fixed points leading toward home
        /// are then appended. Min(i + 1, ...) only matters if Course had ten or fewer points.
        /// </summary>
        static Vector2[] BuildBankRoute()
        {
            var visited = new List<Vector2>();
            for (int i = 0; i < 10; i++)
            {
                Vector2 p = new(Course[i].x, Course[i].z);
                Vector3 nextPoint = Course[Mathf.Min(i + 1,
                    Course.Length - 1)];
                Vector2 n = new Vector2(
                    nextPoint.x,
                    nextPoint.z) - p;
                Vector2 d = n.normalized,
                    side = new(-d.y, d.x);
                LowWaterLandscape.CourseSample(p, out var _, out var _,
                    out var width);
                visited.Add(p + side * (width
                    + 24));
            }
            // The last of these points is the HomeRecovery goal, taken as BankRoute[^1].
            visited.AddRange(new[]
            {
                new Vector2(-380, -137), new(-342, -140),
                new(-308, -154), new(-298, -183),
                new(-298, -208), new(-298, -237)
            });
            return visited.ToArray();
        }
        /// <summary>
        /// Does nothing unless requested. Otherwise it switches persistence to a temporary review
        /// and overwrites the progress fields, so the world is built from this seeded state.
        /// </summary>
        public static void ConfigureBeforeWorld()
        {
            if (!Requested) return;
            RunPersistence.BeginTemporaryReview("low-water");
            var d = RunPersistence.Data;
            d.campaignVersion = 1;
            d.scenarioIndex = 3;
            d.highestScenarioReached = 3;
            d.introSeen = true;
            d.nestDiscovered = true;
            d.nestSites.Clear();
            Vector2[] filled =
            {
                NestLevel.HomeXZ + new Vector2(-19, -10),
                NestLevel.HomeXZ + new Vector2(0, -25), HomePool
            };
            // The cast gives the three sites the first three GatheredMaterial values. Each one is
            // left emptied and fully grown, and the loop count matches the three filled positions.
            for (int i = 0; i < 3; i++)
                d.nestSites.Add(new RunPersistence.ResourceSiteState
                {
                    bedX = filled[i].x,
                    bedZ = filled[i].y,
                    cycle = new ResourceCycle
                    { kind = (GatheredMaterial)i,
                        remaining = 0, delivered = 10, growth = 1 }
                });
            WyrmController.Autopilot = false;
            WyrmController.Scripted = null;
            GameFlow.SkipScreens = true;
        }
        /// <summary>
        /// Passes the original height through untouched unless the review is requested.
        /// </summary>
        public static float ShapeGround(float x, float z, float original) =>
            !Requested ? original
            : LowWaterLandscape.ShapeGround(x, z, original);

        /// <summary>
        /// Start runs later as a coroutine, so the instance is published in Active before anything
        /// is built.
        /// </summary>
        public static void Attach(Transform parent, ITerrain terrain,
            WyrmController wyrm)
        {
            if (!Requested) return;
            GameObject g = new("Low Water — upper valley opening");
            g.transform.SetParent(parent);
            LowWaterOpening w = g.AddComponent<LowWaterOpening>();
            w.terrain = terrain; w.wyrm = wyrm;
            Active = w;
        }

        /// <summary>
        /// Yields one frame at a time until ResourceGathering.Active exists. basin ends up as the
        /// last Brine site, or null if there is none. Gathering and the nest level are switched off
        /// so they do not run alongside this scene.
        /// </summary>
        IEnumerator Start()
        {
            while (ResourceGathering.Active == null) yield return null;
            ResourceGathering g = ResourceGathering.Active;
            ResourceGathering.Site basin = null;
            foreach (var site in g.Sites)
                if (site.cycle.kind == GatheredMaterial.Brine) basin = site;
            g.enabled = false;
            NestLevel.Active.enabled = false;
            landscape = gameObject.AddComponent<LowWaterLandscape>();
            landscape.Build(terrain, basin, Excavation);
            establishment = gameObject.AddComponent<LowWaterEstablishment>();
            establishment.Build(terrain);
            // The ending checkpoint makes 180 digs stepping evenly from -15 to 38 along Point's
            // second argument, so the channel is already connected before play starts.
            if (EndingReview)
            {
                // Finish the cut, then start at the intake.
                for (int i = 0; i < 180; i++)
                    Excavation.Dig(LowWaterExcavation.Point(0,
                        Mathf.Lerp(-15, 38, i / 179f)), .25f, 10, 1.35f);
                Phase = Beat.IntakeFound;
                Flow01 = Retreat01 = 1;
                Debug.Log("[LowWater] ENDING CHECKPOINT: before controller "
                    + "traversal; earlier sequence excluded");
            }
            // Runs before Ready is set. Ready is the last step, and Update and LateUpdate do
            // nothing until it is true.
            ConfigureShorelineDepth();
            var follower = Camera.main.GetComponent<FollowCamera>();
            // Starting chase offsets; Update then eases from these toward its own targets.
            if (follower) { follower.ChaseHeightOffset = 80;
                follower.ChaseBackOffset = 150;
                follower.ChaseLookAheadOffset = 120; }
            Ready = true;
            Debug.Log("[LowWater] MACRO READY: upper valley lake, landslide "
                + "choke, river journey, isolated manual review.");
        }
        /// <summary>
        /// Requires terrain, which Attach assigns.
        /// </summary>
        public Vector3 At(Vector2 p) => new(p.x,
            terrain.SampleAshSurface(p.x, p.y), p.y);

        void ConfigureShorelineDepth()
        {
            Camera.main.GetUniversalAdditionalCameraData().requiresDepthTexture
                = true;
            foreach (ScriptableRendererData data in
                UniversalRenderPipeline.asset.rendererDataList)
                if (data is UniversalRendererData renderer)
                {
                    depthModes.Add(renderer, renderer.copyDepthMode);
                    renderer.copyDepthMode = CopyDepthMode.AfterOpaques;
                }
        }
        static Vector2 XZ(Vector3 p) => new(p.x, p.z);

        void Update()
        {
            if (!Ready || GameFlow.Current != GameFlow.State.Playing
                || GameFlow.RunInputBlocked) return;
            // Scripted controls, when present, replace the F key as the dig input.
            bool digButton = WyrmController.Scripted is {} controls
                ? controls.Gather : Input.GetKey(KeyCode.F);
            Tick(Time.deltaTime, wyrm.HeadPosition, digButton,
                wyrm.DepthMeters);
            var follower = Camera.main.GetComponent<FollowCamera>();
            if (follower)
            {
                // homeBlend is 0 within 80 of the forecourt and 1 beyond 250; at 165 it is 0.5. A
                // larger value raises and pulls back the camera.
                float distToForecourt = Vector2.Distance(XZ(wyrm.HeadPosition),
                    Forecourt);
                float homeBlend = Mathf.SmoothStep(0, 1,
                    Mathf.InverseLerp(80, 250, distToForecourt));
                if (Phase >= Beat.IntakeFound) homeBlend = 0;
                // While Blocked or digging, homeBlend follows distance from the dam instead, with
                // a floor of 0.12. digBlend goes from 1 within 65 of the dam to 0 beyond 180, and
                // at 1 it forces height 5, look-ahead 32 and back offset 40.
                if (Phase == Beat.Blocked || DigHeld)
                    homeBlend = Mathf.SmoothStep(0.12f, 1f,
                        Mathf.InverseLerp(65, 180,
                            Vector2.Distance(XZ(wyrm.HeadPosition), Dam)));
                float digBlend = (Phase == Beat.Blocked || DigHeld)
                        ? 1f - Mathf.SmoothStep(0, 1,
                            Mathf.InverseLerp(65, 180,
                                Vector2.Distance(XZ(wyrm.HeadPosition), Dam)))
                        : 0;
                float heightOffset = Mathf.Lerp(Mathf.Lerp(20, 120, homeBlend), 5, digBlend);
                float lookAhead = Mathf.Lerp(Mathf.Lerp(12, 80, homeBlend), 32, digBlend);
                float backOffset = Mathf.Lerp(Mathf.Lerp(45, 150, homeBlend), 40, digBlend);
                // MoveTowards caps the change per second (20 for height, 30 for back offset), so
                // target jumps ease in rather than snapping.
                follower.ChaseHeightOffset = Mathf.MoveTowards(
                    follower.ChaseHeightOffset, heightOffset, Time.deltaTime * 20f);
                follower.ChaseBackOffset = Mathf.MoveTowards(
                    follower.ChaseBackOffset, backOffset, Time.deltaTime * 30f);
                follower.ChaseLookAheadOffset = Mathf.MoveTowards(
                    follower.ChaseLookAheadOffset, lookAhead,
                    Time.deltaTime * 20f);
                // The world-anchored view is used only in Following after five seconds without
                // digging. At 0.25 per second, a full swing takes four seconds.
                float worldWeight = Phase == Beat.Following && age > 5
                        && !DigHeld
                    ? homeBlend : 0;
                follower.ChaseWorldWeight = Mathf.MoveTowards(
                    follower.ChaseWorldWeight, worldWeight,
                    Time.deltaTime * .25f);
                // Reset every frame, so these values hold unless the overlook branch below
                // replaces them.
                follower.ChaseWorldOffset = new(-170, 190, -230);
                follower.ChaseWorldLookOffset = new(20, 0, 20);
                follower.ChaseFovOverride = 0;
                // From BaseOverlook on, the look target slides from the station to the reveal aim
                // as Reveal01 grows. It is given as that world point minus the head position, and
                // the field of view widens from 27 to 58.
                if (Phase >= Beat.BaseOverlook)
                {
                    Vector3 wyrmHead = wyrm.HeadPosition;
                    float final = Reveal01;
                    Vector3 origin = At(
                        LowWaterEstablishment.Station)
                        + Vector3.up * 14f,
                        basin = At(LowWaterEstablishment.RevealAim)
                        + Vector3.up * 35f;
                    follower.ChaseWorldWeight = Mathf.MoveTowards(
                        follower.ChaseWorldWeight, 1,
                        Time.deltaTime * .5f);
                    follower.ChaseWorldOffset = Vector3.Lerp(
                        new(-38, 70, -35),
                        LowWaterEstablishment.RevealOffset, final);
                    follower.ChaseWorldLookOffset = Vector3.Lerp(
                        origin, basin, final) - wyrmHead;
                    follower.ChaseFovOverride = Mathf.Lerp(27, 58, final);
                }
            }
        }
        void LateUpdate()
        {
            if (!Ready || GameFlow.Current != GameFlow.State.Playing
                || GameFlow.RunInputBlocked) return;
            // Runs after Update, so the presentation calls see this frame's Tick.
            if (wyrm.Body.TryGetMouthCenter(out Vector3 mouth))
                DigMotion.BindMouth(mouth);
            landscape.Present(this, Excavating);
            establishment.Present(this, Time.deltaTime);
            // Searches for both HUDs every frame while locked, so canvases created later are
            // hidden too.
            if (EndingLocked)
            {
                var ring = FindAnyObjectByType<SenseRingHUD>();
                if (ring != null && ring.TryGetComponent<Canvas>(
                    out var canvas)) canvas.enabled = false;
                var vitals = FindAnyObjectByType<WyrmVitalsHUD>();
                if (vitals != null && vitals.TryGetComponent<Canvas>(
                    out var canvas2)) canvas2.enabled = false;
            }
        }

        /// <summary>
        /// Excavating and DigHeld are cleared first, so a non-positive dt leaves both false. Dig
        /// input only counts when the head is inside the excavation, depth is under 7, and the head
        /// is within 8 of the sampled ground.
        /// </summary>
        public void Tick(float dt, Vector3 head, bool digging,
            float depth)
        {
            Excavating = DigHeld = false;
            if (dt <= 0) return;
            age += dt;
            Vector2 p = XZ(head);
            bool water = Excavation.Contains(p) && depth < 7
                && Mathf.Abs(head.y - At(p).y) < 8;
            DigHeld = digging && water;
            DigPosition = head;
            LastDigMilliseconds = 0;
            long timestamp = Stopwatch.GetTimestamp();
            // The raised fallback survives only when there is no wyrm or body. TryGetMouthCenter
            // always assigns its out parameter, even when it returns false.
            Vector3 mouth = head + Vector3.up * 2;
            if (wyrm != null && wyrm.Body != null)
                wyrm.Body.TryGetMouthCenter(out mouth);
            DigMotion.Step(dt, DigHeld, head, mouth, Excavation,
                cell => At(cell).y, digRadius, digMetresPerSecond,
                digStrokeSeconds);
            Excavating = DigMotion.CutThisTick;
            LastDigMilliseconds = (Stopwatch.GetTimestamp() - timestamp)
                * 1000.0 / Stopwatch.Frequency;

            switch (Phase)
            {
                // The beat changes only once the excavation reports a connection, not when Dig01
                // reaches a set value.
                case Beat.Blocked:
                    if (Excavation.Connected) Enter(Beat.Following);
                    break;
                case Beat.Following:
                    // Flow01 ramps over flowSeconds of this beat; 35 of 70 seconds gives 0.5.
                    Flow01 = Mathf.Clamp01(age / flowSeconds);
                    // Can skip several close points in one tick, and it never advances past the
                    // last index.
                    while (RoutePoint < BankRoute.Length - 1
                        && Vector2.Distance(XZ(head),
                        BankRoute[RoutePoint]) < 20) RoutePoint++;
                    // The player must stay within 22 of the forecourt for four consecutive seconds
                    // after full flow; stepping out resets the count.
                    if (Flow01 >= 1f && Vector2.Distance(XZ(head), Forecourt) < 22)
                    { homeHold += dt; if (homeHold >= 4)
                        Enter(Beat.HomeRecovery); }
                    else homeHold = 0;
                    break;
                case Beat.HomeRecovery:
                    if (age >= breathingSeconds) Enter(Beat.Receding);
                    break;
                case Beat.Receding:
                    // Enter starts RoutePoint at the second-to-last point. Each point reached
                    // within 14 moves it down, and once it passes below 0, ReturnShore points are
                    // consumed in order.
                    Retreat01 = Mathf.Clamp01(age / recessionSeconds);
                    while (RoutePoint >= 0
                        && Vector2.Distance(XZ(head),
                        BankRoute[RoutePoint]) < 14) RoutePoint--;
                    while (RoutePoint < 0
                        && returnShorePoint < ReturnShore.Length
                        && Vector2.Distance(XZ(head),
                        ReturnShore[returnShorePoint]) < 14)
                        returnShorePoint++;
                    // With recessionSeconds 65, the intake can count only after about 46.8
                    // seconds, and the head must also be within SourceDepth of Intake at depth
                    // under 3.
                    if (Retreat01 > .72f
                        && Vector2.Distance(XZ(head), Intake) < SourceDepth
                        && depth < 3) Enter(Beat.IntakeFound);
                    break;
                // Covers IntakeFound and every later beat, and keeps nudging Retreat01 to 1 at the
                // same rate as the Receding ramp.
                default:
                    Retreat01 = Mathf.MoveTowards(Retreat01, 1,
                        dt / recessionSeconds);
                    if (Phase == Beat.IntakeFound && age >= 4f)
                        Enter(Beat.PipeTrail);
                    else if (Phase == Beat.PipeTrail)
                    {
                        // Scans forward from PipePoint. Any trail point within 24 moves PipePoint
                        // past it, so PipePoint only grows and tops out at Length - 1.
                        for (int i = PipePoint;
                            i < LowWaterEstablishment.Trail.Length - 1;
                            i++) if (Vector2.Distance(p,
                            LowWaterEstablishment.Trail[i]) < 24)
                                PipePoint = i + 1;
                        if (Vector2.Distance(p,
                            LowWaterEstablishment.Overlook) < 13
                            && depth < 3) Enter(Beat.BaseOverlook);
                    }
                    else if (Phase == Beat.BaseOverlook && age >= 5f)
                        Enter(Beat.Reveal);
                    else if (Phase == Beat.Reveal
                        && age >= revealSeconds + 2f)
                        Enter(Beat.Complete);
                    break;
            }
        }

        /// <summary>
        /// Resetting age makes every timed beat count from its own entry.
        /// </summary>
        void Enter(Beat beat)
        {
            Phase = beat;
            age = 0;
            // Disabling the wyrm controller at the overlook hands control to the camera sequence.
            if (beat == Beat.BaseOverlook && wyrm != null)
                wyrm.enabled = false;
            if (beat == Beat.Receding) RoutePoint = BankRoute.Length - 2;
            Debug.Log("[LowWater] " + beat);
        }

        /// <summary>
        /// Entries whose renderer data has been destroyed are skipped. Active is cleared only if it
        /// still refers to this instance.
        /// </summary>
        void OnDestroy()
        {
            foreach (var pair in depthModes)
                if (pair.Key != null) pair.Key.copyDepthMode = pair.Value;
            if (Active == this) Active = null;
        }
    }

    /// <summary>
    /// Cached machine-ground samples on a half-metre lattice, keyed per
    /// terrain generator.
    /// </summary>
    public static class MachineGroundLattice
    {
        public const float Spacing = .5f;
        /// <summary>
        /// Reaching this count clears the whole cache instead of evicting single entries.
        /// </summary>
        const int MaxEntries = 400000;
        static AshTerrainGenerator _owner;
        static readonly Dictionary<long, Vector3> _values = new(65536);

        /// <summary>
        /// Rounds x and z to the nearest half metre and keeps y, so 1.26 becomes 1.5.
        /// </summary>
        public static Vector3 Snap(Vector3 p) => new(
            Mathf.Round(p.x / Spacing) * Spacing, p.y,
            Mathf.Round(p.z / Spacing) * Spacing);

        /// <summary>
        /// A new generator, or a full cache, empties the dictionary before lookup. The value stored
        /// for a cell is sampled at the raw p of the first call that hits that cell, not at its
        /// snapped centre.
        /// </summary>
        public static Vector3 Sample(AshTerrainGenerator ash, Vector3 p)
        {
            if (!ReferenceEquals(ash, _owner) || _values.Count >= MaxEntries)
            {
                _values.Clear(); _owner = ash;
            }
            // The x index fills the high 32 bits. Casting the z index to uint stops a negative z
            // from sign-extending over them; x 3 and z -1 give (3 << 32) ^ 0xFFFFFFFF.
            long key = ((long)Mathf.RoundToInt(p.x / Spacing) << 32)
                ^ (uint)Mathf.RoundToInt(p.z / Spacing);
            if (_values.TryGetValue(key, out var value)) return value;
            ash.SampleMachineGround(p.x, p.z, out float x, out float y,
                out float z);
            value = new Vector3(x, y, z); _values[key] = value; return value;
        }
    }
}
