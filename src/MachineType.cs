using System;
using UnityEngine;

namespace Cinder
{
    /// <summary>
    /// The five machine roles. A crawler, cutter, hauler and survey crawler share the crawler
    /// body; the cutter, hauler and survey crawler also carry a tool drawn at <see cref="ToolSize"/>.
    /// A rig is a parked body with its own footprint and does not move.
    ///
    /// Every machine carries its <see cref="Footprint"/>, and <see cref="FootprintRadius"/> is a
    /// circular approximation of that same boundary.
    /// </summary>
    public sealed class MachineType
    {
        /// <summary>The default size of a working tool class, in world units.</summary>
        public const float HeavyToolSize = 3f;

        // The minimum ram speed shared by the three tool-carrying classes.
        private const float HeavyToolRamSpeed01 = 0.45f;

        /// <summary>Only the cutter and the survey crawler take this loop.</summary>
        private const string WorksiteBank = "machine/worksite_loop";

        public string Id { get; private set; }
        public Body Kind { get; private set; }

        /// <summary>Which authored model this reads. Null means this body has no authored class model.</summary>
        public string ModelKey { get; private set; }

        // How big it is drawn. Defaults to 1 for every type that does not scale; only the
        // initializer of a type that sizes replaces it.
        private Func<float> _size = () => 1f;

        /// <summary>What this body must clear of everything else.</summary>
        public ClearedMachineFootprint Footprint { get; private set; }

        /// <summary>The circular approximation of the same footprint, in world units.</summary>
        public float FootprintRadius { get; private set; }
        /// <summary>
        /// Evaluated on every read, so a tool class follows ToolSize while the others stay at 1.
        /// </summary>
        public float Size { get { return _size(); } }

        /// <summary>How this machine's work animation runs.</summary>
        public ToolCycle Cycle { get; private set; }

        /// <summary>Whether it moves on its own.</summary>
        public bool Mobile { get; private set; }

        /// <summary>The default crew a machine of this type carries.</summary>
        public int Crew { get; private set; }

        /// <summary>The minimum ram speed for using the heavy tool; zero for the crawler and the rig.</summary>
        public float MinimumRamSpeed01 { get; private set; }

        /// <summary>The visible plume from an operating machine.</summary>
        public Plume WorkPlume { get; private set; }

        /// <summary>Whether this class carries the survey drill.</summary>
        public bool SurveyDrill { get; private set; }

        /// <summary>Whether this class's cargo sheds ore as it goes. Only the hauler carries ore.</summary>
        public bool GlassCargo { get; private set; }

        /// <summary>The sound bank of this type's work loop; null when it has none.</summary>
        public string WorkBank { get; private set; }

        /// <summary>Which machine voice this body speaks: a crawler body is a walker, a rig is a rig.</summary>
        public MachineVoice.Kind Voice
        {
            // Any body that is not a crawler speaks as a rig, so a new Body value would fall to
            // the rig voice.
            get { return Kind == Body.Crawler ? MachineVoice.Kind.Walker : MachineVoice.Kind.Rig; }
        }

        /// <summary>
        /// Private so that the static instances below and in All are the only machine types.
        /// </summary>
        private MachineType()
        {
        }

        /// <summary>
        /// How big a working class's tool is drawn; one number for the cutter, the hauler and the
        /// survey crawler. It is 3 by default. In a batch-mode editor run, the command line
        /// argument <c>-cinderL3ArtScale &lt;s&gt;</c> overrides it for any s in (0, 4].
        /// Read at first use and cached for the process.
        /// </summary>
        public static float ToolSize
        {
            get
            {
                // The sentinel is -1 and any stored value is above zero, so after the first read
                // this returns at once and the command line is never parsed again.
                if (_toolSize > 0f) return _toolSize;
                // Set before the override check so that a missing, unparsable or out-of-range
                // argument still leaves the default of 3.
                _toolSize = HeavyToolSize;
                if (UnityEngine.Application.isEditor && UnityEngine.Application.isBatchMode)
                {
                    var args = System.Environment.GetCommandLineArgs();
                    int i = System.Array.IndexOf(args, "-cinderL3ArtScale");
                    // The bounds check keeps the index of the value in range when the flag is the
                    // last argument; parsing with the invariant culture reads "2.5" the same under
                    // any system locale.
                    if (i >= 0 && i + 1 < args.Length
                        && float.TryParse(args[i + 1], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var s)
                        && s > 0f && s <= 4f) _toolSize = s;
                }
                return _toolSize;
            }
        }
        /// <summary>
        /// Negative until first read; the property treats any value of zero or less as not yet
        /// read.
        /// </summary>
        private static float _toolSize = -1f;

        public override string ToString()
        {
            return Id;
        }

        /// <summary>
        /// The machine's body: a crawler stands on legs and may steer; a rig is a different
        /// model that does not move.
        /// </summary>
        public enum Body
        {
            Crawler,
            Rig
        }

        /// <summary>A machine's work plume: none, an exhaust cloud, or cut dust.</summary>
        public enum Plume
        {
            None,
            Exhaust,
            CutDust
        }

        /// <summary>How a body's work animation runs. The crawler folds; each tool class has its own cycle.</summary>
        public enum ToolCycle
        {
            Fold,
            Cutter,
            Hauler,
            Survey
        }

        /// <summary>The crawler: no tool of its own — the harvester folds instead.</summary>
        public static readonly MachineType Crawler = new MachineType
        {
            Id = "crawler",
            Kind = Body.Crawler,
            ModelKey = "carapace",
            Footprint = ClearedMachineFootprint.Carapace,
            FootprintRadius = 4f,
            Cycle = ToolCycle.Fold,
            Mobile = true,
            WorkPlume = Plume.Exhaust
        };

        /// <summary>
        /// Cutter, hauler and survey crawler draw their tool at ToolSize and need at least
        /// HeavyToolRamSpeed01 to use it.
        /// </summary>
        public static readonly MachineType Cutter = new MachineType
        {
            Id = "cutter",
            Kind = Body.Crawler,
            ModelKey = "l3_cutter",
            Footprint = ClearedMachineFootprint.Cutter,
            FootprintRadius = 7.2f,
            _size = () => ToolSize,
            Cycle = ToolCycle.Cutter,
            Mobile = true,
            Crew = 1,
            MinimumRamSpeed01 = HeavyToolRamSpeed01,
            WorkPlume = Plume.CutDust,
            WorkBank = WorksiteBank
        };

        public static readonly MachineType Hauler = new MachineType
        {
            Id = "hauler",
            Kind = Body.Crawler,
            ModelKey = "l3_hauler",
            Footprint = ClearedMachineFootprint.Hauler,
            FootprintRadius = 7.5f,
            _size = () => ToolSize,
            Cycle = ToolCycle.Hauler,
            Mobile = true,
            Crew = 1,
            MinimumRamSpeed01 = HeavyToolRamSpeed01,
            WorkPlume = Plume.Exhaust,
            // The one ore carrier.
            GlassCargo = true
        };

        public static readonly MachineType Survey = new MachineType
        {
            Id = "survey",
            Kind = Body.Crawler,
            ModelKey = "l3_survey",
            Footprint = ClearedMachineFootprint.Survey,
            FootprintRadius = 5f,
            _size = () => ToolSize,
            Cycle = ToolCycle.Survey,
            Mobile = false,
            Crew = 2,
            MinimumRamSpeed01 = HeavyToolRamSpeed01,
            WorkPlume = Plume.Exhaust,
            SurveyDrill = true,
            WorkBank = WorksiteBank
        };

        /// <summary>
        /// The rig sets no ModelKey, Cycle, tool size or plume, so it keeps null, Fold, 1 and None.
        /// </summary>
        public static readonly MachineType Rig = new MachineType
        {
            Id = "rig",
            Kind = Body.Rig,
            FootprintRadius = 5.2f,
            Footprint = ClearedMachineFootprint.Mantle,
            Mobile = false,
            Crew = 3,
            WorkBank = "ambient/settlement"
        };

        /// <summary>All five machine types.</summary>
        public static readonly MachineType[] All =
        {
            Crawler, Cutter, Hauler, Survey, Rig
        };
    }

    /// <summary>One body's work plume: a single particle source above and behind the machine's
    /// centre, drifting on a slow world-space wind. Exhaust and cut dust share the look; cut dust
    /// emits more densely. It stops once its owner is gone or consumed.</summary>
    public sealed class MachineWorkPlume : MonoBehaviour
    {
        private Edible owner;
        private ParticleSystem plume;
        private Material material;

        public static void Attach(CompanyRig machine, MachineType.Plume kind)
        {
            if (kind == MachineType.Plume.None) return;
            bool dust = kind == MachineType.Plume.CutDust;
            // Adds a new component on each call; attaching twice gives the machine two plumes.
            var host = machine.gameObject.AddComponent<MachineWorkPlume>();
            // May be null; Update then stops the plume on its first frame.
            host.owner = machine.GetComponent<Edible>();
            // The source sits above the machine, scaled with its presentation.
            var cp = machine.GetComponentInChildren<CarapacePresentation>();
            float settledScale = cp != null ? cp.WorldScale : 1f;
            var go = new GameObject(dust ? "Cut dust" : "Exhaust");
            go.transform.SetParent(machine.transform, false);
            // Offsets scale with the presentation: at a world scale of 2 the source sits 7 units
            // up and 4 back.
            go.transform.localPosition = new Vector3(0f, 3.5f * settledScale, -2f * settledScale);
            // Tilted -90 degrees about x so the cone, which emits along local z, points up.
            go.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            host.plume = go.AddComponent<ParticleSystem>();
            // Stopped and cleared first, because main-module settings are set while the system is
            // stopped, and Play below starts it with the new values.
            host.plume.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = host.plume.main;
            main.loop = true;
            // World space leaves released particles behind as the machine moves instead of
            // dragging them along.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(4f, 8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1f, 2.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(2f, 4f);
            // A subtle grey-brown plume; cut dust has the higher emission rate.
            main.maxParticles = 150;
            main.startColor = new Color(0.24f, 0.22f, 0.19f, 0.3f);
            var emission = host.plume.emission;
            // Particles live 4 to 8 seconds, so steady state is about 48 to 96 particles for dust
            // and 20 to 40 for exhaust, within the cap of 150.
            emission.rateOverTime = dust ? 12 : 5;
            var shape = host.plume.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 16f;
            shape.radius = 0.4f;
            var velocity = host.plume.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = 1.3f;
            velocity.z = 0.5f;
            var size = host.plume.sizeOverLifetime;
            size.enabled = true;
            // Size grows linearly from 0.4 to 3 times the start size over each particle's life.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.4f, 1f, 3f));
            var fade = host.plume.colorOverLifetime;
            fade.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) });
            fade.color = gradient;
            // The component owns this material and destroys it in OnDestroy.
            host.material = AshPartingParticles.BuildParticleMaterial(true);
            host.plume.GetComponent<ParticleSystemRenderer>().sharedMaterial = host.material;
            host.plume.Play();
        }

        private void Update()
        {
            // Once the owner is gone or consumed, stop emitting.
            if (owner == null || owner.Consumed)
            {
                if (plume != null) plume.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                // Disabling ends the checks once stopped; particles already emitted finish their
                // lives.
                enabled = false;
            }
        }

        private void OnDestroy()
        {
            // The material was built for this plume alone, and destroying the GameObject does not
            // free it.
            if (material != null) Destroy(material);
        }
    }

    /// <summary>
    /// Drives the four-legged rig: it harvests in place, then checks the ground ahead, folds,
    /// shifts its weight, crawls one stride leg by leg, settles and unfolds again.
    /// </summary>
    public sealed class MantleDrive : MonoBehaviour
    {
        public enum Phase
        {
            /// <summary>Harvesting in place; nothing moves.</summary>
            Work,
            Fold,
            Shift,
            Crawl,
            Settle,
            Unfold
        }

        /// <summary>
        /// One stride, in model units, before _scale.
        /// </summary>
        private const float Stride = 0.5f;
        private const float Lift = 0.18f;

        // Phase durations, in seconds.
        [SerializeField, Min(1f)]
        private int harvestCycles = 3;
        [SerializeField, Min(1f)]
        private float harvestSeconds = 6f;
        [SerializeField, Min(.2f)]
        private float foldSeconds = 2f;
        [SerializeField, Min(.2f)]
        private float transferSeconds = 1f;
        [SerializeField, Min(4f)]
        private float crawlSeconds = 10f;
        public Phase CurrentPhase { get; private set; }
        public int CompletedStrides { get; private set; }
        public MantleLegRig Legs { get; private set; }
        public bool Ready => Legs != null;
        public bool SupportBlocked { get; private set; }
        public string LastSupportFailure { get; private set; }
        MantlePresentation _model; ITerrain _terrain;
        Vector3 _origin; Quaternion _heading; float _elapsed, _scale; int _planSample;
        readonly Vector3[] _feet = new Vector3[MantleLegRig.LegCount], _targets = new Vector3[MantleLegRig.LegCount];

        public bool Initialize(MantlePresentation model, ITerrain terrain, float initialWorkPhase = 0f)
        {
            _model = model; _terrain = terrain;
            model.Tick(0f);
            // On a failed bind Legs stays null, so Ready is false and Tick does nothing.
            if (!MantleLegRig.TryBind(model.transform, out var legs)) return false;
            Legs = legs; _scale = model.WorldScale; CurrentPhase = Phase.Work;
            // Start partway through the work cycle.
            _elapsed = Mathf.Repeat(initialWorkPhase, 1f) * harvestCycles * harvestSeconds;
            _model.SetHarvestPhase(_elapsed / harvestSeconds);
            return true;
        }

        Vector3 Offset(int foot)
        {
            Vector3 rest = Legs.RestSoleLocal(foot);
            // Moves the body away from the foot's quadrant, 0.28 sideways and 0.2 along, toward
            // the other three feet.
            return new Vector3(-Mathf.Sign(rest.x) * .28f, 0f, -Mathf.Sign(rest.z) * .2f);
        }

        Vector3 CrawlOffset(float time) // Body offset over the four foot lifts, time in [0, 4].
        {
            int active = Mathf.Min(3, Mathf.FloorToInt(time));
            float local = time - active, rise = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(local / .2f));
            // Body moves a quarter stride per lift; in the first 0.2 of each lift it slides from
            // the previous foot's offset to the current one, so at time 0 it blends from
            // Offset(3), where Shift ended.
            return Vector3.forward * (Stride * time / 4f) + Vector3.Lerp(Offset((active + 3) % 4), Offset(active), rise);
        }

        bool Supported(Vector3 point)
        {
            var footprint = ClearedMachineFootprint.Mantle;
            // Checks that the whole footprint would seat at this point with this heading; the pose
            // and tilt tests then allow only 0.02 units of drift and 0.15 degrees of tilt.
            if (!footprint.TryPose(_terrain, point, _heading, _scale, out var pose, out var poseRotation, false))
            { LastSupportFailure = "full footprint pose rejected"; return false; }
            if (Vector3.Distance(pose, point) > .02f || Vector3.Angle(poseRotation * Vector3.up, _heading * Vector3.up) > .15f)
            { LastSupportFailure = $"seat delta {Vector3.Distance(pose, point):F4}m, tilt delta {Vector3.Angle(poseRotation * Vector3.up, _heading * Vector3.up):F4}deg"; return false; }
            // Ground is sampled on a grid of about 0.25 world units covering the footprint's width
            // and length, edges included.
            int width = Mathf.CeilToInt(2f * footprint.HalfWidth * _scale / .25f);
            int length = Mathf.CeilToInt((footprint.Front - footprint.Rear) * _scale / .25f);
            for (int x = 0; x <= width; x++) for (int z = 0; z <= length; z++)
            {
                float side = Mathf.Lerp(-footprint.HalfWidth, footprint.HalfWidth, x / (float)width);
                float along = Mathf.Lerp(footprint.Rear, footprint.Front, z / (float)length);
                Vector3 p = point + _heading * (new Vector3(side, 0f, along) * _scale);
                float floor = _terrain.SampleAshSurface(p.x, p.z);
                // NaN or infinite ground also fails, so holes or unloaded terrain block the step.
                if (float.IsNaN(floor) || float.IsInfinity(floor) || Mathf.Abs(floor - p.y) > .02f)
                { LastSupportFailure = $"ground residual {floor - p.y:F4}m at {p:F3}"; return false; }
            }
            LastSupportFailure = null;
            return true;
        }

        void PlanStep()
        {
            // Origin and heading are caught once, at the first sample, and fixed for the whole
            // stride.
            if (_planSample == 0) { _origin = transform.position; _heading = transform.rotation; }
            // Samples 1 to 41 cover crawl time 0 to 4 in steps of 0.1, and sample 42 is the
            // settled pose one stride ahead; one sample is checked per Tick.
            Vector3 local = _planSample == 0 ? Vector3.zero : _planSample == 42 ? Vector3.forward * Stride : CrawlOffset((_planSample - 1) / 10f);
            SupportBlocked = !Supported(_origin + _heading * (local * _scale));
            // A failed sample resets planning and the work timer, so the rig harvests another full
            // cycle before trying again.
            if (SupportBlocked) { _planSample = 0; _elapsed = 0f; return; }
            if (++_planSample <= 42) return;
            // Feet are recorded only once every sample passed; later phases offset targets from
            // these.
            for (int f = 0; f < MantleLegRig.LegCount; f++) _feet[f] = Legs.SoleWorld(f);
            _planSample = 0; _elapsed = 0f; CurrentPhase = Phase.Fold;
        }

        /// <summary>Advance the current phase by a clamped time step.</summary>
        public void Tick(float deltaTime)
        {
            if (!Ready || deltaTime <= 0f) return;
            float previousElapsed = _elapsed;
            // Shift and Settle use transferSeconds, Crawl crawlSeconds, Fold and Unfold
            // foldSeconds.
            float length = CurrentPhase == Phase.Work ? harvestSeconds * harvestCycles : CurrentPhase == Phase.Fold || CurrentPhase == Phase.Unfold ? foldSeconds : CurrentPhase == Phase.Crawl ? crawlSeconds : transferSeconds;
            // Each step advances at most 0.1 s, so a long frame cannot skip over support checks.
            _elapsed = Mathf.Min(length, _elapsed + Mathf.Min(deltaTime, .1f));
            float t = Mathf.Clamp01(_elapsed / length);
            // Harvest phase counts whole cycles: 9 s into 6 s cycles is 1.5.
            if (CurrentPhase == Phase.Work) _model.SetHarvestPhase(_elapsed / harvestSeconds);
            else if (CurrentPhase == Phase.Fold) _model.SetFold(t);
            else if (CurrentPhase == Phase.Unfold) _model.SetFold(1f - t);
            else
            {
                // Targets restart from the planned feet each tick so offsets never accumulate.
                for (int f = 0; f < MantleLegRig.LegCount; f++) _targets[f] = _feet[f];
                Vector3 local;
                if (CurrentPhase == Phase.Shift) local = Offset(3) * Mathf.SmoothStep(0f, 1f, t);
                else if (CurrentPhase == Phase.Settle)
                {
                    local = Vector3.forward * Stride + Offset(3) * (1f - Mathf.SmoothStep(0f, 1f, t));
                    for (int f = 0; f < MantleLegRig.LegCount; f++) _targets[f] += _heading * (Vector3.forward * (Stride * _scale));
                }
                else
                {
                    float stride = 4f * t; int active = Mathf.Min(3, Mathf.FloorToInt(stride));
                    // A foot waits the first 0.2 of its slot while the body shifts, then lifts
                    // over the next 0.6 and rests for the last 0.2.
                    float rise = Mathf.Clamp01((stride - active - .2f) / .6f);
                    local = CrawlOffset(stride);
                    for (int f = 0; f < MantleLegRig.LegCount; f++)
                        if (f < active) _targets[f] += _heading * (Vector3.forward * (Stride * _scale));
                        else if (f == active) _targets[f] += _heading * (new Vector3(0f, Lift * Mathf.Pow(Mathf.Sin(Mathf.PI * rise), 2f), Stride * Mathf.SmoothStep(0f, 1f, rise)) * _scale);
                }
                Vector3 origin = _origin + _heading * (local * _scale);
                SupportBlocked = !Supported(origin);
                // The clock rewinds so the phase retries this pose next tick instead of moving
                // past it.
                if (SupportBlocked) { _elapsed = previousElapsed; return; }
                // Legs are solved with the body folded, as during the walking phases.
                _model.SetFold(1f);
                Vector3 oldPosition = transform.position;
                transform.position = origin;
                if (!Legs.TrySetFeet(_targets))
                {
                    transform.position = oldPosition;
                    Debug.LogError("[MantleDrive] Planned leg pose became unreachable; holding position.");
                    enabled = false; return;
                }
            }
            // Work ends in PlanStep, which only leaves Work once all 43 samples pass.
            if (_elapsed < length) return;
            if (CurrentPhase == Phase.Work) { PlanStep(); return; }
            _elapsed = 0f;
            if (CurrentPhase == Phase.Unfold) { CurrentPhase = Phase.Work; CompletedStrides++; }
            else CurrentPhase = CurrentPhase + 1;
        }
    }
}
