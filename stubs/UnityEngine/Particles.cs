// Stand-in for UnityEngine: ParticleSystem keeping its main-module settings and the particles it emits. Each
// particle flies ballistically (start velocity, gravity times the gravity modifier) and dies after its lifetime of game
// time, worked out when read; the count is capped by maxParticles. Continuous (rate) emission is not run. Nothing is
// drawn; ParticleSystemRenderer keeps its settings and the particles' bounds.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1,
    }

    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1,
        Custom = 2,
    }

    public enum ParticleSystemRenderMode
    {
        Billboard = 0,
        Stretch = 1,
        HorizontalBillboard = 2,
        VerticalBillboard = 3,
        Mesh = 4,
        None = 5,
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;

        /// <summary>The box around the live particles of the system beside it (in world space).</summary>
        internal override bool TryWorldBounds(out Bounds b)
        {
            b = default;
            ParticleSystem ps = m_GameObject != null ? m_GameObject.GetComponent<ParticleSystem>() : null;
            return ps != null && ps.TryParticleBounds(out b);
        }
    }

    public class ParticleSystem : Component
    {
        /// <summary>
        /// This is fixed at the default downward pull, whereas Unity scales the gravity modifier by
        /// Physics.gravity, so changing Physics.gravity would move Unity's particles but not these.
        /// </summary>
        private static readonly Vector3 Gravity = new(0f, -9.81f, 0f);

        private struct Particle
        {
            internal Vector3 Position, Velocity;
            internal float Size, Lifetime, Born;
            internal Color Color;
        }

        private List<Particle> m_Particles = new();
        private System.Random m_Random;
        /// <summary>
        /// This starts true whatever playOnAwake says, and loop and playOnAwake are never read,
        /// whereas in Unity a system with playOnAwake off is not playing until Play is called.
        /// </summary>
        private bool m_Playing = true;

        // Main module (defaults as a new system has them).
        private bool m_Loop = true, m_PlayOnAwake = true;
        private int m_MaxParticles = 1000;
        private ParticleSystemSimulationSpace m_Space = ParticleSystemSimulationSpace.Local;
        private MinMaxCurve m_StartLifetime = new(5f), m_StartSize = new(1f), m_StartSpeed = new(5f), m_Gravity = new(0f);
        private MinMaxGradient m_StartColor = new(Color.white);
        private bool m_EmissionEnabled = true;

        public MainModule main { get { EnsureRenderer(); return new MainModule(this); } }
        public EmissionModule emission { get { EnsureRenderer(); return new EmissionModule(this); } }

        /// <summary>How many particles are alive now.</summary>
        public int particleCount
        {
            get
            {
                Prune();
                return m_Particles.Count;
            }
        }

        public bool isPlaying => m_Playing;

        public void Play()
        {
            EnsureRenderer();
            foreach (ParticleSystem ps in Family(true)) ps.m_Playing = true;
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);

        /// <summary>Stops emitting (and with StopEmittingAndClear removes the particles), here and in child systems if asked.</summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            EnsureRenderer();
            foreach (ParticleSystem ps in Family(withChildren))
            {
                ps.m_Playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.m_Particles.Clear();
            }
        }

        /// <summary>Removes every particle of this system and its child systems.</summary>
        public void Clear()
        {
            EnsureRenderer();
            foreach (ParticleSystem ps in Family(true)) ps.m_Particles.Clear();
        }

        /// <summary>
        /// Emits count particles now, each with the given overrides and the main module's start values for the rest; as
        /// many as fit under maxParticles.
        /// </summary>
        public void Emit(EmitParams emitParams, int count)
        {
            EnsureRenderer();
            Prune();
            // The generator is seeded from the instance ID, not from Unity's randomSeed and
            // useAutoRandomSeed settings.
            m_Random ??= new System.Random(GetInstanceID());
            Transform t = transform;
            for (int i = 0; i < count && m_Particles.Count < m_MaxParticles; i++)
            {
                float life = emitParams.m_HasLifetime ? emitParams.m_Lifetime : m_StartLifetime.Sample(m_Random);
                if (life <= 0f) continue;
                Vector3 position = emitParams.m_HasPosition ? emitParams.m_Position : Vector3.zero;
                // Without an override the velocity points along local forward, whereas Unity takes
                // the start direction from the shape module, which is a spreading cone by default.
                Vector3 velocity = emitParams.m_HasVelocity ? emitParams.m_Velocity : Vector3.forward * m_StartSpeed.Sample(m_Random);
                if (m_Space == ParticleSystemSimulationSpace.World && t != null)
                {
                    // Emit positions and velocities are in simulation space; local values follow the emitter.
                    if (!emitParams.m_HasPosition) position = t.position;
                    if (!emitParams.m_HasVelocity) velocity = t.rotation * velocity;
                }
                m_Particles.Add(new Particle
                {
                    Position = position,
                    Velocity = velocity,
                    Size = emitParams.m_HasSize ? emitParams.m_Size : m_StartSize.Sample(m_Random),
                    Lifetime = life,
                    Born = Time.time,
                    Color = emitParams.m_HasColor ? emitParams.m_Color : m_StartColor.Sample(m_Random),
                });
            }
        }

        /// <summary>Drops the particles whose lifetime has run out.</summary>
        private void Prune()
        {
            float now = Time.time;
            m_Particles.RemoveAll(p => now - p.Born >= p.Lifetime || now < p.Born);
        }

        internal bool TryParticleBounds(out Bounds b)
        {
            b = default;
            Prune();
            if (m_Particles.Count == 0) return false;
            float now = Time.time;
            Vector3 g = Gravity * m_Gravity.constant;
            Matrix4x4 toWorld = m_Space == ParticleSystemSimulationSpace.Local && transform != null ? transform.localToWorldMatrix : Matrix4x4.identity;
            bool any = false;
            foreach (Particle p in m_Particles)
            {
                float age = now - p.Born;
                Vector3 at = toWorld.MultiplyPoint3x4(p.Position + p.Velocity * age + g * (0.5f * age * age));
                var box = new Bounds(at, Vector3.one * p.Size);
                if (!any) { b = box; any = true; }
                else b.Encapsulate(box);
            }
            return any;
        }

        /// <summary>A particle system always comes with its renderer.</summary>
        private void EnsureRenderer()
        {
            if (m_GameObject != null && IsAlive(m_GameObject) && m_GameObject.GetComponent<ParticleSystemRenderer>() == null)
                m_GameObject.AddComponent<ParticleSystemRenderer>();
        }

        private IEnumerable<ParticleSystem> Family(bool withChildren)
        {
            if (!withChildren || m_GameObject == null) return new[] { this };
            return m_GameObject.GetComponentsInChildren<ParticleSystem>(true);
        }

        internal override void AfterInstantiate(Object original)
        {
            m_Particles = new List<Particle>(m_Particles);
            m_Random = null;
        }

        public struct MinMaxCurve
        {
            private float m_Min, m_Max;
            private bool m_TwoConstants;

            public MinMaxCurve(float constant) { m_Min = m_Max = constant; m_TwoConstants = false; }
            public MinMaxCurve(float min, float max) { m_Min = min; m_Max = max; m_TwoConstants = true; }

            internal float constant => m_Max;

            public static implicit operator MinMaxCurve(float constant) => new(constant);

            internal float Sample(System.Random random) =>
                m_TwoConstants ? m_Min + (m_Max - m_Min) * (float)random.NextDouble() : m_Max;
        }

        public struct MinMaxGradient
        {
            private Color m_Min, m_Max;
            private bool m_TwoColors;

            public MinMaxGradient(Color color) { m_Min = m_Max = color; m_TwoColors = false; }
            public MinMaxGradient(Color min, Color max) { m_Min = min; m_Max = max; m_TwoColors = true; }

            public static implicit operator MinMaxGradient(Color color) => new(color);

            internal Color Sample(System.Random random) =>
                m_TwoColors ? Color.Lerp(m_Min, m_Max, (float)random.NextDouble()) : m_Max;
        }

        /// <summary>Per-emit overrides; what is not set comes from the main module.</summary>
        public struct EmitParams
        {
            internal Vector3 m_Position, m_Velocity;
            internal float m_Size, m_Lifetime;
            internal Color m_Color;
            internal bool m_HasPosition, m_HasVelocity, m_HasSize, m_HasLifetime, m_HasColor;

            /// <summary>
            /// This is kept but never read, whereas in Unity, when it is set, the shape module's
            /// placement is applied to the emit position.
            /// </summary>
            public bool applyShapeToPosition { get; set; }
            public Vector3 position { get => m_Position; set { m_Position = value; m_HasPosition = true; } }
            public Vector3 velocity { get => m_Velocity; set { m_Velocity = value; m_HasVelocity = true; } }
            public float startSize { get => m_Size; set { m_Size = value; m_HasSize = true; } }
            public float startLifetime { get => m_Lifetime; set { m_Lifetime = value; m_HasLifetime = true; } }
            public Color32 startColor { get => m_Color; set { m_Color = value; m_HasColor = true; } }
        }

        /// <summary>A view of the system's main settings; setting through a copy changes the system.</summary>
        public struct MainModule
        {
            private readonly ParticleSystem m_System;

            internal MainModule(ParticleSystem system) { m_System = system; }

            public bool loop { get => m_System.m_Loop; set => m_System.m_Loop = value; }
            public bool playOnAwake { get => m_System.m_PlayOnAwake; set => m_System.m_PlayOnAwake = value; }
            public int maxParticles { get => m_System.m_MaxParticles; set => m_System.m_MaxParticles = Math.Max(0, value); }
            public ParticleSystemSimulationSpace simulationSpace { get => m_System.m_Space; set => m_System.m_Space = value; }
            public MinMaxCurve startLifetime { get => m_System.m_StartLifetime; set => m_System.m_StartLifetime = value; }
            public MinMaxCurve startSize { get => m_System.m_StartSize; set => m_System.m_StartSize = value; }
            public MinMaxCurve startSpeed { get => m_System.m_StartSpeed; set => m_System.m_StartSpeed = value; }
            public MinMaxCurve gravityModifier { get => m_System.m_Gravity; set => m_System.m_Gravity = value; }
            public MinMaxGradient startColor { get => m_System.m_StartColor; set => m_System.m_StartColor = value; }
        }

        /// <summary>A view of the system's emission settings; setting through a copy changes the system.</summary>
        public struct EmissionModule
        {
            private readonly ParticleSystem m_System;

            internal EmissionModule(ParticleSystem system) { m_System = system; }

            public bool enabled { get => m_System.m_EmissionEnabled; set => m_System.m_EmissionEnabled = value; }
        }
    }
}
