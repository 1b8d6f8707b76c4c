// Plain stand-in for Unity's ParticleSystem: modules are views over the system's own settings; particles are stored and aged per frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone, Box, Circle }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemCullingMode { Automatic, PauseAndCatchup, Pause, AlwaysSimulate }
    public enum ParticleSystemCollisionType { Planes, World }
    public enum ParticleSystemCollisionMode { Collision3D, Collision2D }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }

    public partial class ParticleSystem : Component
    {
        private static readonly List<ParticleSystem> s_all = new List<ParticleSystem>();

        /// <summary>All module settings of one system (copied with the system by Instantiate).</summary>
        [Serializable]
        public partial class Settings
        {
            public ParticleSystemSimulationSpace simulationSpace;
            public Transform customSimulationSpace;
            public int maxParticles = 1000;
            public bool playOnAwake = true, loop = true, startSize3D;
            public float duration = 5f, simulationSpeed = 1f;
            public MinMaxCurve startDelay = 0f, startSpeed = 5f, gravityModifier = 0f, startLifetime = 5f;
            public MinMaxCurve startSize = 1f, startSizeX = 1f, startSizeY = 1f, startSizeZ = 1f;
            public MinMaxGradient startColor = new MinMaxGradient(Color.white);
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public ParticleSystemCullingMode cullingMode;
            public bool emissionEnabled = true;
            public MinMaxCurve rateOverTime = 10f;
            public bool shapeEnabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public Vector3 shapePosition, shapeScale = Vector3.one;
            public bool sizeOverLifetimeEnabled, colorOverLifetimeEnabled, forceOverLifetimeEnabled, limitVelocityEnabled;
            public bool velocityEnabled;
            public ParticleSystemSimulationSpace velocitySpace;
            public MinMaxCurve velocityX = 0f, velocityY = 0f, velocityZ = 0f;
            public bool collisionEnabled, sendCollisionMessages;
            public ParticleSystemCollisionType collisionType;
            public ParticleSystemCollisionMode collisionMode;
            public LayerMask collidesWith = -1;
            public MinMaxCurve lifetimeLoss = 0f, bounce = 1f;
        }

        private Settings m_settings = new Settings();
        private List<Particle> m_particles = new List<Particle>();
        private bool m_playing, m_emitting;
        private float m_time, m_emitAccumulator;

        internal override void OnAwakeInternal()
        {
            s_all.Add(this);
            if (m_settings.playOnAwake) Play(false);
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public CollisionModule collision => new CollisionModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);

        public int particleCount => m_particles.Count;
        public bool isPlaying => m_playing;
        public float time => m_time;

        public void Play(bool withChildren = true)
        {
            m_playing = m_emitting = true;
            if (withChildren) foreach (ParticleSystem child in ChildSystems()) child.Play(false);
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            m_emitting = false;
            m_playing = false;
            m_time = 0f;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) m_particles.Clear();
            if (withChildren) foreach (ParticleSystem child in ChildSystems()) child.Stop(false, stopBehavior);
        }

        public void Clear(bool withChildren = true)
        {
            m_particles.Clear();
            if (withChildren) foreach (ParticleSystem child in ChildSystems()) child.Clear(false);
        }

        private IEnumerable<ParticleSystem> ChildSystems()
        {
            foreach (ParticleSystem system in GetComponentsInChildren<ParticleSystem>(true))
                if (system != this) yield return system;
        }

        public void Emit(int count)
        {
            // Particles get zero velocity here, so startSpeed and the shape's direction are
            // ignored, while Unity launches them at the start speed along the shape.
            for (int i = 0; i < count; i++) AddParticle(ShapePosition(), Vector3.zero, false, default);
        }

        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count; i++)
            {
                Vector3 position = emitParams.applyShapeToPosition ? emitParams.position + ShapePosition() : emitParams.position;
                AddParticle(position, emitParams.velocity, true, emitParams);
            }
        }

        private Vector3 ShapePosition()
        {
            Vector3 local = m_settings.shapePosition;
            // Only a Box shape scatters the position; every other shape emits from the shape
            // position itself, while Unity spreads particles over the sphere, cone, circle and so
            // on.
            if (m_settings.shapeEnabled && m_settings.shapeType == ParticleSystemShapeType.Box)
                local += Vector3.Scale(m_settings.shapeScale, new Vector3(Random.value - 0.5f, Random.value - 0.5f, Random.value - 0.5f));
            // Custom space is handled as Local here, so customSimulationSpace is never read.
            return m_settings.simulationSpace == ParticleSystemSimulationSpace.World ? transform.TransformPoint(local) : local;
        }

        private void AddParticle(Vector3 position, Vector3 velocity, bool fromParams, EmitParams emitParams)
        {
            if (m_particles.Count >= m_settings.maxParticles) return;
            // Lifetime and size come from MinMaxCurve.constant, which gives the midpoint for two
            // constants (min 2, max 4 gives 3), while Unity picks a random value between them for
            // each particle.
            float lifetime = fromParams && emitParams.m_startLifetimeSet ? emitParams.startLifetime : m_settings.startLifetime.constant;
            m_particles.Add(new Particle
            {
                position = position,
                velocity = velocity,
                startLifetime = lifetime,
                remainingLifetime = lifetime,
                startSize = fromParams && emitParams.m_startSizeSet ? emitParams.startSize : m_settings.startSize.constant,
                startColor = fromParams && emitParams.m_startColorSet ? emitParams.startColor : (Color32)m_settings.startColor.color,
            });
        }

        public int GetParticles(Particle[] particles) => GetParticles(particles, particles.Length);

        public int GetParticles(Particle[] particles, int size)
        {
            int count = Math.Min(Math.Min(size, particles.Length), m_particles.Count);
            m_particles.CopyTo(0, particles, 0, count);
            return count;
        }

        /// <summary>Replaces the particles with the first <paramref name="size"/> given, dropping those whose remainingLifetime is below 0.</summary>
        public void SetParticles(Particle[] particles, int size)
        {
            m_particles.Clear();
            for (int i = 0; i < size && i < particles.Length; i++)
                if (particles[i].remainingLifetime >= 0f && m_particles.Count < m_settings.maxParticles) m_particles.Add(particles[i]);
        }

        public void SetParticles(Particle[] particles) => SetParticles(particles, particles.Length);

        internal static void SimulateAll(float dt)
        {
            s_all.RemoveAll(s => s.m_destroyed);
            foreach (ParticleSystem system in s_all.ToArray())
                if (!system.m_destroyed && system.gameObject.activeInHierarchy) system.Simulate(dt * system.m_settings.simulationSpeed);
        }

        private void Simulate(float dt)
        {
            Vector3 extra = m_settings.velocityEnabled
                ? new Vector3(m_settings.velocityX.constant, m_settings.velocityY.constant, m_settings.velocityZ.constant)
                : Vector3.zero;
            for (int i = m_particles.Count - 1; i >= 0; i--)
            {
                Particle p = m_particles[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) { m_particles.RemoveAt(i); continue; }
                // Only the velocity-over-lifetime constants are added, whatever velocitySpace
                // says; gravityModifier, force, limit velocity and collision are never applied,
                // while Unity applies them.
                p.position += (p.velocity + extra) * dt;
                m_particles[i] = p;
            }
            if (!m_playing) return;
            // startDelay is ignored here: emission starts on the first frame, while Unity waits
            // for the delay before emitting.
            m_time += dt;
            if (!m_settings.loop && m_time >= m_settings.duration) m_emitting = false;
            if (!m_emitting || !m_settings.emissionEnabled) return;
            m_emitAccumulator += m_settings.rateOverTime.constant * dt;
            int count = (int)m_emitAccumulator;
            m_emitAccumulator -= count;
            Emit(count);
        }

        public partial struct Particle
        {
            public Vector3 position, velocity;
            public float remainingLifetime, startLifetime, startSize;
            public Color32 startColor;
            /// <summary>
            /// Gives the start size unchanged even when sizeOverLifetime is enabled, while Unity
            /// scales it by that module's curve.
            /// </summary>
            public float GetCurrentSize(ParticleSystem system) => startSize;
        }

        public partial struct EmitParams
        {
            internal bool m_startLifetimeSet, m_startSizeSet, m_startColorSet;
            private float m_startLifetime, m_startSize;
            private Color32 m_startColor;
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public bool applyShapeToPosition { get; set; }
            public float startLifetime { get => m_startLifetime; set { m_startLifetime = value; m_startLifetimeSet = true; } }
            public float startSize { get => m_startSize; set { m_startSize = value; m_startSizeSet = true; } }
            public Color32 startColor { get => m_startColor; set { m_startColor = value; m_startColorSet = true; } }
        }

        [Serializable]
        public partial struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax;
            public float curveMultiplier;
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = curveMultiplier = constant; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = max; }
            /// <summary>The constant (the middle of two constants).</summary>
            public float constant
            {
                get => mode == ParticleSystemCurveMode.TwoConstants ? (constantMin + constantMax) * 0.5f : constantMax;
                set { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = curveMultiplier = value; }
            }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            internal MinMaxCurve Scaled(float factor) { MinMaxCurve c = this; c.constantMin *= factor; c.constantMax *= factor; c.curveMultiplier *= factor; return c; }
        }

        [Serializable]
        public partial struct MinMaxGradient
        {
            public Color color, colorMin, colorMax;
            public MinMaxGradient(Color color) { this.color = colorMin = colorMax = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public partial struct MainModule
        {
            private readonly ParticleSystem m_system;
            internal MainModule(ParticleSystem system) { m_system = system; }
            private Settings S => m_system.m_settings;
            public ParticleSystemSimulationSpace simulationSpace { get => S.simulationSpace; set => S.simulationSpace = value; }
            public Transform customSimulationSpace { get => S.customSimulationSpace; set => S.customSimulationSpace = value; }
            public int maxParticles { get => S.maxParticles; set => S.maxParticles = value; }
            public bool playOnAwake { get => S.playOnAwake; set => S.playOnAwake = value; }
            public bool loop { get => S.loop; set => S.loop = value; }
            public float duration { get => S.duration; set => S.duration = value; }
            public float simulationSpeed { get => S.simulationSpeed; set => S.simulationSpeed = value; }
            public MinMaxCurve startDelay { get => S.startDelay; set => S.startDelay = value; }
            public MinMaxCurve startSpeed { get => S.startSpeed; set => S.startSpeed = value; }
            public MinMaxCurve gravityModifier { get => S.gravityModifier; set => S.gravityModifier = value; }
            public MinMaxCurve startLifetime { get => S.startLifetime; set => S.startLifetime = value; }
            public bool startSize3D { get => S.startSize3D; set => S.startSize3D = value; }
            public MinMaxCurve startSize { get => S.startSize; set => S.startSize = value; }
            public float startSizeMultiplier { get => S.startSize.curveMultiplier; set => S.startSize = S.startSize.Scaled(Ratio(value, S.startSize.curveMultiplier)); }
            public float startSizeXMultiplier { get => S.startSizeX.curveMultiplier; set => S.startSizeX = S.startSizeX.Scaled(Ratio(value, S.startSizeX.curveMultiplier)); }
            public float startSizeYMultiplier { get => S.startSizeY.curveMultiplier; set => S.startSizeY = S.startSizeY.Scaled(Ratio(value, S.startSizeY.curveMultiplier)); }
            public float startSizeZMultiplier { get => S.startSizeZ.curveMultiplier; set => S.startSizeZ = S.startSizeZ.Scaled(Ratio(value, S.startSizeZ.curveMultiplier)); }
            public MinMaxGradient startColor { get => S.startColor; set => S.startColor = value; }
            public ParticleSystemScalingMode scalingMode { get => S.scalingMode; set => S.scalingMode = value; }
            public ParticleSystemCullingMode cullingMode { get => S.cullingMode; set => S.cullingMode = value; }
            /// <summary>
            /// When the current multiplier is 0 the ratio is 0. Setting a multiplier then leaves
            /// the curve at 0 (startSizeMultiplier = 2 on a size of 0 stays 0), while in Unity,
            /// setting the multiplier of a constant curve sets the constant to it.
            /// </summary>
            internal static float Ratio(float value, float current) => current == 0f ? 0f : value / current;
        }

        public partial struct EmissionModule
        {
            private readonly ParticleSystem m_system;
            internal EmissionModule(ParticleSystem system) { m_system = system; }
            public bool enabled { get => m_system.m_settings.emissionEnabled; set => m_system.m_settings.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => m_system.m_settings.rateOverTime; set => m_system.m_settings.rateOverTime = value; }
            public float rateOverTimeMultiplier
            {
                get => m_system.m_settings.rateOverTime.curveMultiplier;
                set => m_system.m_settings.rateOverTime = m_system.m_settings.rateOverTime.Scaled(MainModule.Ratio(value, m_system.m_settings.rateOverTime.curveMultiplier));
            }
        }

        public partial struct ShapeModule
        {
            private readonly ParticleSystem m_system;
            internal ShapeModule(ParticleSystem system) { m_system = system; }
            public bool enabled { get => m_system.m_settings.shapeEnabled; set => m_system.m_settings.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => m_system.m_settings.shapeType; set => m_system.m_settings.shapeType = value; }
            public Vector3 position { get => m_system.m_settings.shapePosition; set => m_system.m_settings.shapePosition = value; }
            public Vector3 scale { get => m_system.m_settings.shapeScale; set => m_system.m_settings.shapeScale = value; }
        }

        public partial struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem m_system;
            internal VelocityOverLifetimeModule(ParticleSystem system) { m_system = system; }
            public bool enabled { get => m_system.m_settings.velocityEnabled; set => m_system.m_settings.velocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => m_system.m_settings.velocitySpace; set => m_system.m_settings.velocitySpace = value; }
            public MinMaxCurve x { get => m_system.m_settings.velocityX; set => m_system.m_settings.velocityX = value; }
            public MinMaxCurve y { get => m_system.m_settings.velocityY; set => m_system.m_settings.velocityY = value; }
            public MinMaxCurve z { get => m_system.m_settings.velocityZ; set => m_system.m_settings.velocityZ = value; }
        }

        public partial struct CollisionModule
        {
            /// <summary>
            /// These settings are only stored: Simulate never tests particles against colliders and
            /// no collision messages are sent, while Unity bounces particles and can send
            /// OnParticleCollision.
            /// </summary>
            private readonly ParticleSystem m_system;
            internal CollisionModule(ParticleSystem system) { m_system = system; }
            private Settings S => m_system.m_settings;
            public bool enabled { get => S.collisionEnabled; set => S.collisionEnabled = value; }
            public ParticleSystemCollisionType type { get => S.collisionType; set => S.collisionType = value; }
            public ParticleSystemCollisionMode mode { get => S.collisionMode; set => S.collisionMode = value; }
            public LayerMask collidesWith { get => S.collidesWith; set => S.collidesWith = value; }
            public MinMaxCurve lifetimeLoss { get => S.lifetimeLoss; set => S.lifetimeLoss = value; }
            public MinMaxCurve bounce { get => S.bounce; set => S.bounce = value; }
            public bool sendCollisionMessages { get => S.sendCollisionMessages; set => S.sendCollisionMessages = value; }
        }

        public partial struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem m_system;
            internal SizeOverLifetimeModule(ParticleSystem system) { m_system = system; }
            public bool enabled { get => m_system.m_settings.sizeOverLifetimeEnabled; set => m_system.m_settings.sizeOverLifetimeEnabled = value; }
        }

        public partial struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem m_system;
            internal ColorOverLifetimeModule(ParticleSystem system) { m_system = system; }
            public bool enabled { get => m_system.m_settings.colorOverLifetimeEnabled; set => m_system.m_settings.colorOverLifetimeEnabled = value; }
        }

        public partial struct ForceOverLifetimeModule
        {
            private readonly ParticleSystem m_system;
            internal ForceOverLifetimeModule(ParticleSystem system) { m_system = system; }
            public bool enabled { get => m_system.m_settings.forceOverLifetimeEnabled; set => m_system.m_settings.forceOverLifetimeEnabled = value; }
        }

        public partial struct LimitVelocityOverLifetimeModule
        {
            private readonly ParticleSystem m_system;
            internal LimitVelocityOverLifetimeModule(ParticleSystem system) { m_system = system; }
            public bool enabled { get => m_system.m_settings.limitVelocityEnabled; set => m_system.m_settings.limitVelocityEnabled = value; }
        }
    }

    public partial class ParticleSystemRenderer : Renderer { }
}
