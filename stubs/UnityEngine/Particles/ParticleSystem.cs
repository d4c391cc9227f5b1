// A stand-in for the Unity engine: ParticleSystem with its modules (structs that write through to their system, as in
// Unity), MinMaxCurve/MinMaxGradient, Emit/GetParticles/SetParticles, and a plain simulation: each frame a playing
// system emits at its rate, particles move with their velocity and gravity and die at the end of their lifetime.
// Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemStopAction { None = 0, Disable = 1, Destroy = 2, Callback = 3 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, Edge = 12, Rectangle = 18 }
    public enum ParticleSystemEmitterVelocityMode { Transform = 0, Rigidbody = 1, Custom = 2 }
    public enum ParticleSystemInheritVelocityMode { Initial = 0, Current = 1 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        // ---- value types ----
        public struct MinMaxCurve
        {
            ParticleSystemCurveMode m_Mode;
            float m_ConstantMin, m_ConstantMax, m_CurveMultiplier;
            AnimationCurve m_CurveMax;

            public MinMaxCurve(float constant) : this() { m_Mode = ParticleSystemCurveMode.Constant; m_ConstantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { m_Mode = ParticleSystemCurveMode.TwoConstants; m_ConstantMin = min; m_ConstantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { m_Mode = ParticleSystemCurveMode.Curve; m_CurveMultiplier = multiplier; m_CurveMax = curve; }

            public float Evaluate(float time, float lerpFactor)
            {
                switch (m_Mode)
                {
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(m_ConstantMin, m_ConstantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve: return m_CurveMax != null ? m_CurveMax.Evaluate(time) * m_CurveMultiplier : 0f;
                    default: return m_ConstantMax;
                }
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            ParticleSystemGradientMode m_Mode;
            Color m_ColorMin, m_ColorMax;
            Gradient m_GradientMax;

            public MinMaxGradient(Color color) : this() { m_Mode = ParticleSystemGradientMode.Color; m_ColorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { m_Mode = ParticleSystemGradientMode.TwoColors; m_ColorMin = min; m_ColorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { m_Mode = ParticleSystemGradientMode.Gradient; m_GradientMax = gradient; }

            public Color Evaluate(float time, float lerpFactor)
            {
                switch (m_Mode)
                {
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(m_ColorMin, m_ColorMax, lerpFactor);
                    case ParticleSystemGradientMode.Gradient:
                    case ParticleSystemGradientMode.RandomColor: return m_GradientMax != null ? m_GradientMax.Evaluate(time) : Color.white;
                    default: return m_ColorMax;
                }
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public uint randomSeed { get; set; }
        }

        // Each value set here replaces the one the system would pick; unset ones come from the main module and shape.
        public struct EmitParams
        {
            Vector3? m_Position, m_Velocity;
            float? m_StartLifetime, m_StartSize;
            Color32? m_StartColor;

            public Vector3 position { get => m_Position ?? Vector3.zero; set => m_Position = value; }
            public Vector3 velocity { get => m_Velocity ?? Vector3.zero; set => m_Velocity = value; }
            public float startLifetime { get => m_StartLifetime ?? 0f; set => m_StartLifetime = value; }
            public float startSize { get => m_StartSize ?? 0f; set => m_StartSize = value; }
            public Color32 startColor { get => m_StartColor ?? new Color32(255, 255, 255, 255); set => m_StartColor = value; }
            public bool applyShapeToPosition { get; set; }

            internal Vector3? Position => m_Position;
            internal Vector3? Velocity => m_Velocity;
            internal float? Lifetime => m_StartLifetime;
            internal float? Size => m_StartSize;
            internal Color32? Colour => m_StartColor;
        }

        // ---- module settings (classes so the module structs write through; copied for an Instantiate'd system) ----
        abstract class ModuleData { internal ModuleData Clone() => (ModuleData)MemberwiseClone(); }
        sealed class MainData : ModuleData
        {
            public float duration = 5f; public bool loop = true, playOnAwake = true, startRotation3D;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
            public ParticleSystemEmitterVelocityMode emitterVelocityMode = ParticleSystemEmitterVelocityMode.Rigidbody;
            public ParticleSystemStopAction stopAction;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, gravityModifier = 0f,
                startRotationX = 0f, startRotationY = 0f, startRotationZ = 0f;
            public MinMaxGradient startColor = Color.white;
        }
        sealed class EmissionData : ModuleData { public bool enabled = true; public MinMaxCurve rateOverTime = 10f; }
        sealed class ShapeData : ModuleData
        {
            public bool enabled = true; public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float angle = 25f, radius = 1f, radiusThickness = 1f;
            public Vector3 rotation, scale = Vector3.one;
        }
        /// <summary>
        /// This module and the size, velocity, rotation and inherit-velocity modules below only
        /// store and return their settings. The simulation never reads them, and it never reads the
        /// main module's start rotations or emitter velocity mode either. In Unity, each enabled
        /// module changes the particles over their lifetime.
        /// </summary>
        sealed class ColorData : ModuleData { public bool enabled; public MinMaxGradient color = Color.white; }
        sealed class SizeData : ModuleData { public bool enabled; public MinMaxCurve size = new MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f)); }
        sealed class VelocityData : ModuleData { public bool enabled; public ParticleSystemSimulationSpace space = ParticleSystemSimulationSpace.Local; public MinMaxCurve x = 0f, y = 0f, z = 0f; }
        sealed class RotationData : ModuleData { public bool enabled, separateAxes; public MinMaxCurve x = 0f, y = 0f, z = 0.7853982f; }
        sealed class InheritData : ModuleData { public bool enabled; public ParticleSystemInheritVelocityMode mode = ParticleSystemInheritVelocityMode.Initial; public MinMaxCurve curve = 0f; }

        MainData m_Main = new MainData();
        EmissionData m_Emission = new EmissionData();
        ShapeData m_Shape = new ShapeData();
        ColorData m_Color = new ColorData();
        SizeData m_Size = new SizeData();
        VelocityData m_Velocity = new VelocityData();
        RotationData m_Rotation = new RotationData();
        InheritData m_Inherit = new InheritData();

        public struct MainModule
        {
            readonly ParticleSystem s; internal MainModule(ParticleSystem s) { this.s = s; }
            MainData d => s.m_Main;
            public float duration { get => d.duration; set => d.duration = value; }
            public bool loop { get => d.loop; set => d.loop = value; }
            public bool playOnAwake { get => d.playOnAwake; set => d.playOnAwake = value; }
            public int maxParticles { get => d.maxParticles; set => d.maxParticles = Math.Max(0, value); }
            public ParticleSystemSimulationSpace simulationSpace { get => d.simulationSpace; set => d.simulationSpace = value; }
            public ParticleSystemEmitterVelocityMode emitterVelocityMode { get => d.emitterVelocityMode; set => d.emitterVelocityMode = value; }
            public ParticleSystemStopAction stopAction { get => d.stopAction; set => d.stopAction = value; }
            public MinMaxCurve startLifetime { get => d.startLifetime; set => d.startLifetime = value; }
            public MinMaxCurve startSpeed { get => d.startSpeed; set => d.startSpeed = value; }
            public MinMaxCurve startSize { get => d.startSize; set => d.startSize = value; }
            public MinMaxCurve gravityModifier { get => d.gravityModifier; set => d.gravityModifier = value; }
            public MinMaxGradient startColor { get => d.startColor; set => d.startColor = value; }
            public bool startRotation3D { get => d.startRotation3D; set => d.startRotation3D = value; }
            public MinMaxCurve startRotationX { get => d.startRotationX; set => d.startRotationX = value; }
            public MinMaxCurve startRotationY { get => d.startRotationY; set => d.startRotationY = value; }
            public MinMaxCurve startRotationZ { get => d.startRotationZ; set => d.startRotationZ = value; }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem s; internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_Emission.enabled; set => s.m_Emission.enabled = value; }
            public MinMaxCurve rateOverTime { get => s.m_Emission.rateOverTime; set => s.m_Emission.rateOverTime = value; }
        }
        public struct ShapeModule
        {
            readonly ParticleSystem s; internal ShapeModule(ParticleSystem s) { this.s = s; }
            ShapeData d => s.m_Shape;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public ParticleSystemShapeType shapeType { get => d.shapeType; set => d.shapeType = value; }
            public float angle { get => d.angle; set => d.angle = value; }
            public float radius { get => d.radius; set => d.radius = value; }
            public float radiusThickness { get => d.radiusThickness; set => d.radiusThickness = value; }
            public Vector3 rotation { get => d.rotation; set => d.rotation = value; }
            public Vector3 scale { get => d.scale; set => d.scale = value; }
        }
        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s; internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_Color.enabled; set => s.m_Color.enabled = value; }
            public MinMaxGradient color { get => s.m_Color.color; set => s.m_Color.color = value; }
        }
        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s; internal SizeOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_Size.enabled; set => s.m_Size.enabled = value; }
            public MinMaxCurve size { get => s.m_Size.size; set => s.m_Size.size = value; }
        }
        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem s; internal VelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }
            VelocityData d => s.m_Velocity;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public ParticleSystemSimulationSpace space { get => d.space; set => d.space = value; }
            public MinMaxCurve x { get => d.x; set => d.x = value; }
            public MinMaxCurve y { get => d.y; set => d.y = value; }
            public MinMaxCurve z { get => d.z; set => d.z = value; }
        }
        public struct RotationOverLifetimeModule
        {
            readonly ParticleSystem s; internal RotationOverLifetimeModule(ParticleSystem s) { this.s = s; }
            RotationData d => s.m_Rotation;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public bool separateAxes { get => d.separateAxes; set => d.separateAxes = value; }
            public MinMaxCurve x { get => d.x; set => d.x = value; }
            public MinMaxCurve y { get => d.y; set => d.y = value; }
            public MinMaxCurve z { get => d.z; set => d.z = value; }
        }
        public struct InheritVelocityModule
        {
            readonly ParticleSystem s; internal InheritVelocityModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_Inherit.enabled; set => s.m_Inherit.enabled = value; }
            public ParticleSystemInheritVelocityMode mode { get => s.m_Inherit.mode; set => s.m_Inherit.mode = value; }
            public MinMaxCurve curve { get => s.m_Inherit.curve; set => s.m_Inherit.curve = value; }
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public InheritVelocityModule inheritVelocity => new InheritVelocityModule(this);

        // ---- state ----
        enum State { Stopped, Playing, Paused }
        static readonly List<ParticleSystem> s_Live = new List<ParticleSystem>();
        static uint s_AutoSeed = 1;

        State m_State;
        bool m_Emitting;
        float m_Time, m_EmitCarry;
        List<Particle> m_Particles = new List<Particle>();
        System.Random m_Random;
        uint m_Seed;

        static ParticleSystem() { EngineHooks.Frames.Add((dt, unscaled) => StepAll(dt)); }
        public ParticleSystem() { s_Live.Add(this); }

        protected internal override void OnCloned()
        {
            s_Live.Add(this);
            m_Main = Copy(m_Main); m_Emission = Copy(m_Emission); m_Shape = Copy(m_Shape); m_Color = Copy(m_Color);
            m_Size = Copy(m_Size); m_Velocity = Copy(m_Velocity); m_Rotation = Copy(m_Rotation); m_Inherit = Copy(m_Inherit);
            m_Particles = new List<Particle>(m_Particles);
            m_Random = null;
        }
        static T Copy<T>(T data) where T : ModuleData => (T)data.Clone();

        // Unity starts a system with playOnAwake as soon as it wakes.
        void Awake() { if (m_Main.playOnAwake) Play(false); }

        public bool useAutoRandomSeed { get; set; } = true;
        public uint randomSeed { get => m_Seed; set { m_Seed = value; m_Random = null; } }
        /// <summary>
        /// With the automatic seed, the generator is made once and kept across Play calls. It is
        /// made again only when randomSeed is set or the system is cloned. Unity, with an automatic
        /// seed, gives a different result each time the system is played.
        /// </summary>
        System.Random Rng => m_Random ??= new System.Random(unchecked((int)(useAutoRandomSeed ? s_AutoSeed++ * 2654435761u : m_Seed)));
        float Rand() => (float)Rng.NextDouble();

        public int particleCount => m_Particles.Count;
        public bool isPlaying => m_State == State.Playing && (m_Emitting || m_Particles.Count > 0);
        public bool isEmitting => m_State == State.Playing && m_Emitting;
        public bool isPaused => m_State == State.Paused;

        IEnumerable<ParticleSystem> Targets(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (var ps in Targets(withChildren))
            {
                if (!ps.isPlaying && !ps.isPaused) { ps.m_Time = 0f; ps.m_EmitCarry = 0f; }
                ps.m_State = State.Playing;
                ps.m_Emitting = true;
            }
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var ps in Targets(withChildren))
            {
                ps.m_Emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear || ps.m_State == State.Paused)
                {
                    if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.m_Particles.Clear();
                    ps.m_State = State.Stopped;
                }
            }
        }

        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { foreach (var ps in Targets(withChildren)) ps.m_Particles.Clear(); }

        // Fast-forwards by t seconds, then leaves the system paused, as Unity does.
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            foreach (var ps in Targets(withChildren))
            {
                if (restart) { ps.m_Particles.Clear(); ps.m_Time = 0f; ps.m_EmitCarry = 0f; ps.m_Emitting = true; }
                // fixedTimeStep is ignored, and the whole span t is taken as one Advance step. In
                // Unity, when fixedTimeStep is true, the span is stepped in Time.fixedDeltaTime
                // increments.
                ps.Advance(t);
                ps.m_State = State.Paused;
            }
        }

        // ---- emission ----
        public void Emit(int count)
        {
            for (int i = 0; i < count && m_Particles.Count < m_Main.maxParticles; i++) m_Particles.Add(NewParticle());
            Wake();
        }

        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count && m_Particles.Count < m_Main.maxParticles; i++)
            {
                var p = NewParticle();
                if (emitParams.Position.HasValue) p.position = emitParams.applyShapeToPosition ? p.position + emitParams.Position.Value : emitParams.Position.Value;
                if (emitParams.Velocity.HasValue) p.velocity = emitParams.Velocity.Value;
                if (emitParams.Lifetime.HasValue) { p.startLifetime = emitParams.Lifetime.Value; p.remainingLifetime = p.startLifetime; }
                if (emitParams.Size.HasValue) p.startSize = emitParams.Size.Value;
                if (emitParams.Colour.HasValue) p.startColor = emitParams.Colour.Value;
                m_Particles.Add(p);
            }
            Wake();
        }

        // Emitted particles live on (they age and move) even when the system was not playing.
        void Wake() { if (m_State == State.Stopped) { m_State = State.Playing; m_Emitting = false; } }

        // A particle from the main module and the shape: position in the simulation space, velocity along the shape.
        Particle NewParticle()
        {
            float t = m_Main.duration > 0f ? m_Time / m_Main.duration : 0f;
            var p = new Particle();
            p.startLifetime = p.remainingLifetime = Mathf.Max(0f, m_Main.startLifetime.Evaluate(t, Rand()));
            p.startSize = m_Main.startSize.Evaluate(t, Rand());
            p.startColor = m_Main.startColor.Evaluate(t, Rand());
            p.randomSeed = (uint)Rng.Next();
            Vector3 offset = Vector3.zero, dir = Vector3.forward;
            if (m_Shape.enabled)
            {
                var sh = m_Shape;
                var onSphere = UnitVector();
                // Mesh, Edge and Rectangle match no case here, so their particles start at the
                // center and head forward. ConeVolume is handled like Cone, starting from the base
                // circle. Unity spreads these over the mesh, the line, the rectangle or the cone's
                // volume.
                switch (sh.shapeType)
                {
                    case ParticleSystemShapeType.Sphere: dir = onSphere; offset = onSphere * sh.radius * Mathf.Lerp(1f, Rand(), sh.radiusThickness); break;
                    case ParticleSystemShapeType.Hemisphere:
                        dir = onSphere.z < 0f ? new Vector3(onSphere.x, onSphere.y, -onSphere.z) : onSphere;
                        offset = dir * sh.radius * Mathf.Lerp(1f, Rand(), sh.radiusThickness); break;
                    case ParticleSystemShapeType.Box:
                        offset = Vector3.Scale(new Vector3(Rand() - 0.5f, Rand() - 0.5f, Rand() - 0.5f), sh.scale); break;
                    case ParticleSystemShapeType.Cone:
                    case ParticleSystemShapeType.ConeVolume:
                    case ParticleSystemShapeType.Circle:
                    {
                        float a = Rand() * 360f * Mathf.Deg2Rad, r = sh.radius * Mathf.Lerp(1f, Mathf.Sqrt(Rand()), sh.radiusThickness);
                        var ring = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                        offset = ring * r;
                        // A cone's particles lean out by the angle in proportion to how far out they start.
                        dir = sh.shapeType == ParticleSystemShapeType.Circle ? ring
                            : (Vector3.forward + ring * Mathf.Tan(sh.angle * Mathf.Deg2Rad) * (sh.radius > 0f ? r / sh.radius : 1f)).normalized;
                        break;
                    }
                }
                var shapeRot = Quaternion.Euler(sh.rotation);
                offset = shapeRot * offset;
                dir = shapeRot * dir;
            }
            var v = dir * m_Main.startSpeed.Evaluate(t, Rand());
            // Custom is handled like Local here, relative to this system's own transform. Unity
            // simulates it relative to a separately chosen custom transform.
            if (m_Main.simulationSpace == ParticleSystemSimulationSpace.World)
            {
                p.position = transform.TransformPoint(offset);
                p.velocity = transform.TransformDirection(v);
            }
            else { p.position = offset; p.velocity = v; }
            return p;
        }

        Vector3 UnitVector()
        {
            float z = Rand() * 2f - 1f, a = Rand() * 2f * Mathf.PI, r = Mathf.Sqrt(Mathf.Max(0f, 1f - z * z));
            return new Vector3(r * Mathf.Cos(a), r * Mathf.Sin(a), z);
        }

        // ---- particles ----
        public int GetParticles(Particle[] particles) => GetParticles(particles, particles.Length, 0);
        public int GetParticles(Particle[] particles, int size, int offset)
        {
            int n = Math.Max(0, Math.Min(Math.Min(size, particles.Length), m_Particles.Count - offset));
            for (int i = 0; i < n; i++) particles[i] = m_Particles[offset + i];
            return n;
        }

        // The system's particles become the first size given; any whose lifetime is up are removed, as Unity does.
        public void SetParticles(Particle[] particles, int size) => SetParticles(particles, size, 0);
        public void SetParticles(Particle[] particles, int size, int offset)
        {
            var list = new List<Particle>();
            for (int i = 0; i < size && i < particles.Length && list.Count < m_Main.maxParticles; i++)
                if (particles[i].remainingLifetime > 0f) list.Add(particles[i]);
            if (offset > 0) list.InsertRange(0, m_Particles.GetRange(0, Math.Min(offset, m_Particles.Count)));
            m_Particles = list;
        }

        // ---- the per-frame simulation ----
        static void StepAll(float dt)
        {
            s_Live.RemoveAll(ps => ps == null);
            foreach (var ps in s_Live.ToArray())
                if (ps != null && ps.m_State == State.Playing && ps.gameObject.activeInHierarchy) ps.Advance(dt);
        }

        void Advance(float dt)
        {
            if (dt <= 0f) return;
            var gravity = Physics.gravity;
            for (int i = m_Particles.Count - 1; i >= 0; i--)
            {
                var p = m_Particles[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) { m_Particles.RemoveAt(i); continue; }
                // With a lerp factor fixed at 0.5, a two-constant gravity modifier always gives
                // the midpoint, the same for every particle. Unity picks a value between the two
                // constants for each particle.
                float g = m_Main.gravityModifier.Evaluate(m_Main.duration > 0f ? m_Time / m_Main.duration : 0f, 0.5f);
                var gv = m_Main.simulationSpace == ParticleSystemSimulationSpace.World ? gravity : transform.InverseTransformDirection(gravity);
                p.velocity += gv * (g * dt);
                p.position += p.velocity * dt;
                m_Particles[i] = p;
            }
            if (m_Emitting && m_Emission.enabled)
            {
                float t = m_Main.duration > 0f ? m_Time / m_Main.duration : 0f;
                m_EmitCarry += Mathf.Max(0f, m_Emission.rateOverTime.Evaluate(t, Rand())) * dt;
                int n = (int)m_EmitCarry;
                m_EmitCarry -= n;
                for (int i = 0; i < n && m_Particles.Count < m_Main.maxParticles; i++) m_Particles.Add(NewParticle());
            }
            m_Time += dt;
            if (m_Main.duration > 0f && m_Time >= m_Main.duration)
            {
                if (m_Main.loop) m_Time %= m_Main.duration;
                else { m_Time = m_Main.duration; m_Emitting = false; }
            }
            if (!m_Emitting && m_Particles.Count == 0 && m_State == State.Playing)
            {
                // Of the stop actions, only Destroy is acted on here. Unity also deactivates the
                // object for Disable and sends OnParticleSystemStopped for Callback; this stub
                // does neither.
                m_State = State.Stopped;
                // A system that stops by itself takes its object with it when told to.
                if (m_Main.stopAction == ParticleSystemStopAction.Destroy) Destroy(gameObject);
            }
        }

        // Box of the live particles (each grown by half its size), in world space.
        internal Bounds ParticleBounds()
        {
            if (m_Particles.Count == 0) return new Bounds(transform.position, Vector3.zero);
            bool world = m_Main.simulationSpace == ParticleSystemSimulationSpace.World;
            Bounds b = default;
            for (int i = 0; i < m_Particles.Count; i++)
            {
                var p = m_Particles[i];
                var pos = world ? p.position : transform.TransformPoint(p.position);
                var half = Vector3.one * (p.startSize * 0.5f);
                var pb = new Bounds(pos, half * 2f);
                if (i == 0) b = pb; else b.Encapsulate(pb);
            }
            return b;
        }
    }

    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public Mesh mesh { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float cameraVelocityScale { get; set; }

        public override Bounds bounds
        {
            get
            {
                var ps = GetComponent<ParticleSystem>();
                return ps != null ? ps.ParticleBounds() : new Bounds(transform.position, Vector3.zero);
            }
        }
    }
}
