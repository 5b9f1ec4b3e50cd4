// Stand-in for UnityEngine.ParticleSystem (+ modules, MinMaxCurve, MinMaxGradient, Particle), ParticleSystemRenderer, ParticleCollisionEvent, ParticlePhysicsExtensions and the particle enums (Unity engine): no particles are simulated; the system's settings and its play/emit/stop lifecycle are.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemStopAction { None = 0, Disable = 1, Destroy = 2, Callback = 3 }
    public enum ParticleSystemShapeType
    {
        /// <summary>
        /// Unity's enum also has the obsolete shape values 1, 3, 7, 9 and 11, which this stub
        /// leaves unnamed, so casting one of those numbers here gives an enum value with no name.
        /// </summary>
        Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, SingleSidedEdge = 12,
        MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20
    }

    public partial struct ParticleCollisionEvent
    {
        internal Vector3 m_Intersection, m_Normal;
        internal Component m_Collider;
        public Vector3 intersection => m_Intersection;
        public Vector3 normal => m_Normal;
        public Component colliderComponent => m_Collider;
    }

    public static partial class ParticlePhysicsExtensions
    {
        /// <summary>No particles are simulated, so none collide: the list is emptied and 0 returned.</summary>
        public static int GetCollisionEvents(this ParticleSystem ps, GameObject go, List<ParticleCollisionEvent> collisionEvents)
        {
            if (go == null) throw new ArgumentNullException(nameof(go));
            collisionEvents.Clear();
            return 0;
        }
    }

    public partial class ParticleSystemRenderer : Renderer
    {
        public Material trailMaterial { get; set; }
    }

    /// <summary>Plays, emits and stops on the clock: a looping system emits until stopped, a one-shot for its duration;
    /// after emission ends it counts as playing until its particles' lifetime has passed, then takes its stop action
    /// (OnParticleSystemStopped for Callback).</summary>
    public sealed partial class ParticleSystem : Component
    {
        // ---------------------------------------------------------------- values
        /// <summary>A value that Unity lets vary by curve or at random; only the constant form is kept here.</summary>
        public partial struct MinMaxCurve
        {
            private float m_Constant;
            public MinMaxCurve(float constant) { m_Constant = constant; }
            public float constant { get => m_Constant; set => m_Constant = value; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        /// <summary>A colour, or a range between two colours.</summary>
        public partial struct MinMaxGradient
        {
            private Color m_ColorMin, m_ColorMax;
            /// <summary>
            /// In Unity, this constructor puts the colour in colorMax and sets colorMin to black,
            /// whereas this stub sets both colorMin and colorMax to the given colour.
            /// </summary>
            public MinMaxGradient(Color color) { m_ColorMin = color; m_ColorMax = color; }
            public Color colorMin { get => m_ColorMin; set => m_ColorMin = value; }
            public Color colorMax { get => m_ColorMax; set => m_ColorMax = value; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public partial struct Particle { }

        // ---------------------------------------------------------------- settings held on the system
        private float m_Duration = 5f;
        private bool m_Loop = true, m_Prewarm, m_PlayOnAwake = true;
        private MinMaxCurve m_StartDelay = 0f, m_StartLifetime = 5f, m_StartRotationY = 0f;
        private MinMaxGradient m_StartColor = Color.white;
        private float m_SimulationSpeed = 1f;
        private ParticleSystemStopAction m_StopAction;

        private bool m_EmissionEnabled = true;
        private MinMaxCurve m_RateOverTime = 10f;

        private ParticleSystemShapeType m_ShapeType = ParticleSystemShapeType.Cone;
        private Vector3 m_ShapePosition, m_ShapeRotation, m_ShapeScale = Vector3.one;
        private MeshRenderer m_ShapeMeshRenderer;
        private SkinnedMeshRenderer m_ShapeSkinnedMeshRenderer;

        private bool m_CollisionEnabled;
        private bool m_TriggerEnabled;
        private List<Component> m_TriggerColliders = new List<Component>();
        private List<ParticleSystem> m_SubEmitters = new List<ParticleSystem>();

        // ---------------------------------------------------------------- modules (write through to the system)
        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public CollisionModule collision => new CollisionModule(this);
        public TriggerModule trigger => new TriggerModule(this);
        public SubEmittersModule subEmitters => new SubEmittersModule(this);

        public partial struct MainModule
        {
            private readonly ParticleSystem m_PS;
            internal MainModule(ParticleSystem ps) { m_PS = ps; }
            public float duration { get => m_PS.m_Duration; set => m_PS.m_Duration = Math.Max(0.05f, value); }
            public bool loop { get => m_PS.m_Loop; set => m_PS.m_Loop = value; }
            public bool prewarm { get => m_PS.m_Prewarm; set => m_PS.m_Prewarm = value; }
            public bool playOnAwake { get => m_PS.m_PlayOnAwake; set => m_PS.m_PlayOnAwake = value; }
            public MinMaxCurve startDelay { get => m_PS.m_StartDelay; set => m_PS.m_StartDelay = value; }
            public MinMaxCurve startLifetime { get => m_PS.m_StartLifetime; set => m_PS.m_StartLifetime = value; }
            public MinMaxCurve startRotationY { get => m_PS.m_StartRotationY; set => m_PS.m_StartRotationY = value; }
            public MinMaxGradient startColor { get => m_PS.m_StartColor; set => m_PS.m_StartColor = value; }
            public float simulationSpeed { get => m_PS.m_SimulationSpeed; set => m_PS.m_SimulationSpeed = value; }
            public ParticleSystemStopAction stopAction { get => m_PS.m_StopAction; set => m_PS.m_StopAction = value; }
        }

        public partial struct EmissionModule
        {
            private readonly ParticleSystem m_PS;
            internal EmissionModule(ParticleSystem ps) { m_PS = ps; }
            public bool enabled { get => m_PS.m_EmissionEnabled; set => m_PS.m_EmissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => m_PS.m_RateOverTime; set => m_PS.m_RateOverTime = value; }
        }

        public partial struct ShapeModule
        {
            private readonly ParticleSystem m_PS;
            internal ShapeModule(ParticleSystem ps) { m_PS = ps; }
            public ParticleSystemShapeType shapeType { get => m_PS.m_ShapeType; set => m_PS.m_ShapeType = value; }
            public Vector3 position { get => m_PS.m_ShapePosition; set => m_PS.m_ShapePosition = value; }
            public Vector3 rotation { get => m_PS.m_ShapeRotation; set => m_PS.m_ShapeRotation = value; }
            public Vector3 scale { get => m_PS.m_ShapeScale; set => m_PS.m_ShapeScale = value; }
            public MeshRenderer meshRenderer { get => m_PS.m_ShapeMeshRenderer; set => m_PS.m_ShapeMeshRenderer = value; }
            public SkinnedMeshRenderer skinnedMeshRenderer { get => m_PS.m_ShapeSkinnedMeshRenderer; set => m_PS.m_ShapeSkinnedMeshRenderer = value; }
        }

        public partial struct CollisionModule
        {
            private readonly ParticleSystem m_PS;
            internal CollisionModule(ParticleSystem ps) { m_PS = ps; }
            public bool enabled { get => m_PS.m_CollisionEnabled; set => m_PS.m_CollisionEnabled = value; }
        }

        public partial struct TriggerModule
        {
            private readonly ParticleSystem m_PS;
            internal TriggerModule(ParticleSystem ps) { m_PS = ps; }
            public bool enabled { get => m_PS.m_TriggerEnabled; set => m_PS.m_TriggerEnabled = value; }
            public int colliderCount => m_PS.m_TriggerColliders.Count;
            public void AddCollider(Component collider) => m_PS.m_TriggerColliders.Add(collider);
            public void RemoveCollider(int index) => m_PS.m_TriggerColliders.RemoveAt(index);
        }

        public partial struct SubEmittersModule
        {
            private readonly ParticleSystem m_PS;
            internal SubEmittersModule(ParticleSystem ps) { m_PS = ps; }
            public int subEmittersCount => m_PS.m_SubEmitters.Count;
            public ParticleSystem GetSubEmitterSystem(int index) => m_PS.m_SubEmitters[index];
        }

        // ---------------------------------------------------------------- lifecycle
        private static readonly List<ParticleSystem> s_All = new List<ParticleSystem>();
        private bool m_Playing, m_Emitting, m_Paused, m_WasActive;
        private float m_Time, m_Delay, m_LastDeath;

        static ParticleSystem() { EngineLoop.AfterUpdate += TickAll; }
        public ParticleSystem() { lock (s_All) s_All.Add(this); }
        internal override void OnComponentDestroying() { lock (s_All) s_All.Remove(this); base.OnComponentDestroying(); }

        public bool isPlaying => m_Playing && !m_Paused;
        public bool isEmitting => m_Playing && m_Emitting;

        private IEnumerable<ParticleSystem> Systems(bool withChildren)
        {
            if (!withChildren || gameObject == null) { yield return this; yield break; }
            foreach (ParticleSystem ps in gameObject.GetComponentsInChildren<ParticleSystem>()) yield return ps;
        }

        public void Play() => Play(true);
        public void Play(bool withChildren) { foreach (ParticleSystem ps in Systems(withChildren)) ps.PlayOne(); }
        private void PlayOne()
        {
            if (m_Paused) { m_Paused = false; return; }
            if (m_Playing && m_Emitting) return;
            if (!m_Playing) { m_Time = m_Prewarm && m_Loop ? m_Duration : 0f; m_Delay = m_Prewarm ? 0f : m_StartDelay.constant; }
            m_Playing = true; m_Emitting = true;
            if (m_Prewarm && m_Loop) m_LastDeath = m_Time + m_StartLifetime.constant;
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                if (!ps.m_Playing && !ps.m_Paused) continue;
                ps.m_Emitting = false;
                ps.m_Paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.Finish();
            }
        }

        public void Pause() => Pause(true);
        public void Pause(bool withChildren) { foreach (ParticleSystem ps in Systems(withChildren)) if (ps.m_Playing) ps.m_Paused = true; }

        /// <summary>Removes the live particles: a system that no longer emits has nothing left and stops.</summary>
        public void Clear() => Clear(true);
        public void Clear(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                ps.m_LastDeath = ps.m_Time;
                if (ps.m_Playing && !ps.m_Emitting) ps.Finish();
            }
        }

        private void Advance(float dt)
        {
            if (m_Delay > 0f) { m_Delay -= dt; if (m_Delay > 0f) return; dt = -m_Delay; m_Delay = 0f; }
            float start = m_Time;
            m_Time += dt;
            if (m_Emitting)
            {
                float emitEnd = m_Loop ? m_Time : Math.Min(m_Time, m_Duration);
                if (m_EmissionEnabled && emitEnd >= start) m_LastDeath = Math.Max(m_LastDeath, emitEnd + m_StartLifetime.constant);
                if (!m_Loop && m_Time >= m_Duration) m_Emitting = false;
            }
            if (!m_Emitting && m_Time >= m_LastDeath) Finish();
        }

        private void Finish()
        {
            m_Playing = false; m_Emitting = false; m_Paused = false; m_LastDeath = 0f;
            if (gameObject == null) return;
            switch (m_StopAction)
            {
                case ParticleSystemStopAction.Disable: gameObject.SetActive(false); break;
                case ParticleSystemStopAction.Destroy: Destroy(gameObject); break;
                case ParticleSystemStopAction.Callback:
                    foreach (MonoBehaviour mb in gameObject.GetComponents<MonoBehaviour>())
                        if (Object.IsAlive(mb) && mb.isActiveAndEnabled) Messages.Invoke(mb, "OnParticleSystemStopped", null, false);
                    break;
            }
        }

        private static void TickAll()
        {
            ParticleSystem[] all;
            lock (s_All) all = s_All.ToArray();
            foreach (ParticleSystem ps in all)
            {
                if (!Object.IsAlive(ps) || ps.gameObject == null) continue;
                bool active = ps.gameObject.activeInHierarchy;
                if (active != ps.m_WasActive)
                {
                    ps.m_WasActive = active;
                    if (active) { if (ps.m_PlayOnAwake && !ps.m_Playing) ps.PlayOne(); }
                    else { ps.m_Playing = false; ps.m_Emitting = false; ps.m_Paused = false; ps.m_Time = 0f; ps.m_LastDeath = 0f; }
                }
                if (!active || !ps.m_Playing || ps.m_Paused) continue;
                ps.Advance(Time.deltaTime * ps.m_SimulationSpeed);
            }
        }
    }
}
