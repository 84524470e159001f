// Stand-in for Unity's ParticleSystem, its modules and ParticleSystemRenderer: settings are held, nothing is simulated or drawn.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Each module accessor returns a new struct pointing at the system's single Settings object.
    /// Writing through any copy of a module therefore changes the system at once. Play and Stop
    /// only set a state flag, on this system alone or on every ParticleSystem below it, inactive
    /// ones included. isPlaying reads that flag, and no particles ever exist. MinMaxCurve and
    /// MinMaxGradient keep the mode their constructor chose. Evaluate returns the constant, a lerp
    /// between two constants, or curve values scaled by the multiplier.
    /// </summary>
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemShapeType
    {
        Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, SingleSidedEdge = 12,
        MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20
    }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemSortMode { None = 0, Distance = 1, OldestInFront = 2, YoungestInFront = 3 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }

    public sealed class ParticleSystem : Component
    {
        /// <summary>All module settings, with Unity's defaults for a newly added system.</summary>
        [Serializable]
        internal sealed class Settings
        {
            public float duration = 5f;
            public bool loop = true;
            public bool playOnAwake = true;
            public MinMaxCurve startDelay = 0f;
            public MinMaxCurve startLifetime = 5f;
            public MinMaxCurve startSpeed = 5f;
            public MinMaxCurve startSize = 1f;
            public MinMaxCurve startRotation = 0f;
            public MinMaxGradient startColor = Color.white;
            public MinMaxCurve gravityModifier = 0f;
            public ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
            public int maxParticles = 1000;

            public bool emissionEnabled = true;
            public MinMaxCurve rateOverTime = 10f;
            public Burst[] bursts = new Burst[0];

            public bool shapeEnabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f;
            public float radiusThickness = 1f;
            public float angle = 25f;
            public Vector3 shapePosition = Vector3.zero;
            public Vector3 shapeRotation = Vector3.zero;
            public Vector3 shapeScale = Vector3.one;

            public bool colorOverLifetimeEnabled;
            public MinMaxGradient colorOverLifetime = Color.white;
            public bool sizeOverLifetimeEnabled;
            public MinMaxCurve sizeOverLifetime = 1f;
            public bool rotationOverLifetimeEnabled;
            public MinMaxCurve rotationZ = 0.7853982f;
            public bool velocityEnabled;
            public ParticleSystemSimulationSpace velocitySpace = ParticleSystemSimulationSpace.Local;
            public MinMaxCurve velocityX = 0f, velocityY = 0f, velocityZ = 0f, orbitalY = 0f;
            public bool limitVelocityEnabled;
            public MinMaxCurve limit = 1f;
            public float dampen;
        }

        private enum PlayState { Auto, Playing, Paused, Stopped }

        [SerializeField] private Settings m_Settings = new Settings();
        // Auto: never played or stopped explicitly, so it plays while active if playOnAwake (as Unity does).
        private PlayState m_State = PlayState.Auto;

        internal Settings S => m_Settings;

        internal override void OnAttached()
        {
            if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);

        public bool isPlaying => m_State == PlayState.Playing || (m_State == PlayState.Auto && m_Settings.playOnAwake && gameObject != null && gameObject.activeInHierarchy);

        public void Play() => Play(true);
        public void Play(bool withChildren) => ForEach(withChildren, ps => ps.m_State = PlayState.Playing);
        public void Stop() => Stop(true);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        /// <summary>
        /// stopBehavior is ignored in this stub: both behaviours only mark systems stopped, whereas
        /// in Unity StopEmittingAndClear also removes the live particles.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => ForEach(withChildren, ps => ps.m_State = PlayState.Stopped);
        public void Clear() => Clear(true);
        /// <summary>
        /// Empty in this stub, so withChildren has no effect; in Unity Clear removes all live
        /// particles from the system and, when asked, its children.
        /// </summary>
        public void Clear(bool withChildren) { }

        private void ForEach(bool withChildren, Action<ParticleSystem> action)
        {
            if (!withChildren) { action(this); return; }
            foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true)) action(ps);
        }

        public struct MainModule
        {
            private readonly ParticleSystem m_PS;
            private readonly Settings s;
            internal MainModule(ParticleSystem ps) { m_PS = ps; s = ps.S; }

            public float duration
            {
                get => s.duration;
                set
                {
                    if (m_PS.isPlaying)
                    {
                        Debug.LogWarning("Setting the duration while system is still playing is not supported.");
                        return;
                    }
                    s.duration = value;
                }
            }

            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public MinMaxCurve startDelay { get => s.startDelay; set => s.startDelay = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxCurve startRotation { get => s.startRotation; set => s.startRotation = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = Mathf.Max(0, value); }
        }

        public struct EmissionModule
        {
            private readonly Settings s;
            internal EmissionModule(ParticleSystem ps) => s = ps.S;

            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }

            public void SetBursts(Burst[] bursts) => SetBursts(bursts, bursts?.Length ?? 0);

            public void SetBursts(Burst[] bursts, int size)
            {
                var b = new Burst[Mathf.Max(0, size)];
                if (bursts != null) Array.Copy(bursts, b, Math.Min(b.Length, bursts.Length));
                s.bursts = b;
            }
        }

        public struct ShapeModule
        {
            private readonly Settings s;
            internal ShapeModule(ParticleSystem ps) => s = ps.S;

            public bool enabled { get => s.shapeEnabled; set => s.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float radius { get => s.radius; set => s.radius = value; }
            public float radiusThickness { get => s.radiusThickness; set => s.radiusThickness = value; }
            public float angle { get => s.angle; set => s.angle = value; }
            public Vector3 position { get => s.shapePosition; set => s.shapePosition = value; }
            public Vector3 rotation { get => s.shapeRotation; set => s.shapeRotation = value; }
            public Vector3 scale { get => s.shapeScale; set => s.shapeScale = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly Settings s;
            internal ColorOverLifetimeModule(ParticleSystem ps) => s = ps.S;

            public bool enabled { get => s.colorOverLifetimeEnabled; set => s.colorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => s.colorOverLifetime; set => s.colorOverLifetime = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly Settings s;
            internal SizeOverLifetimeModule(ParticleSystem ps) => s = ps.S;

            public bool enabled { get => s.sizeOverLifetimeEnabled; set => s.sizeOverLifetimeEnabled = value; }
            public MinMaxCurve size { get => s.sizeOverLifetime; set => s.sizeOverLifetime = value; }
        }

        public struct RotationOverLifetimeModule
        {
            private readonly Settings s;
            internal RotationOverLifetimeModule(ParticleSystem ps) => s = ps.S;

            public bool enabled { get => s.rotationOverLifetimeEnabled; set => s.rotationOverLifetimeEnabled = value; }
            public MinMaxCurve z { get => s.rotationZ; set => s.rotationZ = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly Settings s;
            internal VelocityOverLifetimeModule(ParticleSystem ps) => s = ps.S;

            public bool enabled { get => s.velocityEnabled; set => s.velocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => s.velocitySpace; set => s.velocitySpace = value; }
            public MinMaxCurve x { get => s.velocityX; set => s.velocityX = value; }
            public MinMaxCurve y { get => s.velocityY; set => s.velocityY = value; }
            public MinMaxCurve z { get => s.velocityZ; set => s.velocityZ = value; }
            public MinMaxCurve orbitalY { get => s.orbitalY; set => s.orbitalY = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            private readonly Settings s;
            internal LimitVelocityOverLifetimeModule(ParticleSystem ps) => s = ps.S;

            public bool enabled { get => s.limitVelocityEnabled; set => s.limitVelocityEnabled = value; }
            public MinMaxCurve limit { get => s.limit; set => s.limit = value; }
            public float dampen { get => s.dampen; set => s.dampen = value; }
        }

        [Serializable]
        public struct MinMaxCurve
        {
            [SerializeField] private ParticleSystemCurveMode m_Mode;
            [SerializeField] private float m_CurveMultiplier;
            [SerializeField] private AnimationCurve m_CurveMin;
            [SerializeField] private AnimationCurve m_CurveMax;
            [SerializeField] private float m_ConstantMin;
            [SerializeField] private float m_ConstantMax;

            public MinMaxCurve(float constant) : this()
            {
                m_Mode = ParticleSystemCurveMode.Constant;
                m_ConstantMax = constant;
            }

            public MinMaxCurve(float min, float max) : this()
            {
                m_Mode = ParticleSystemCurveMode.TwoConstants;
                m_ConstantMin = min;
                m_ConstantMax = max;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve) : this()
            {
                m_Mode = ParticleSystemCurveMode.Curve;
                m_CurveMultiplier = multiplier;
                m_CurveMax = curve;
            }

            public ParticleSystemCurveMode mode { get => m_Mode; set => m_Mode = value; }
            public float constant { get => m_ConstantMax; set => m_ConstantMax = value; }
            public float constantMin { get => m_ConstantMin; set => m_ConstantMin = value; }
            public float constantMax { get => m_ConstantMax; set => m_ConstantMax = value; }
            public AnimationCurve curve { get => m_CurveMax; set => m_CurveMax = value; }

            public float Evaluate(float time) => Evaluate(time, 1f);

            public float Evaluate(float time, float lerpFactor)
            {
                switch (m_Mode)
                {
                    case ParticleSystemCurveMode.Constant: return m_ConstantMax;
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(m_ConstantMin, m_ConstantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve: return (m_CurveMax?.Evaluate(time) ?? 0f) * m_CurveMultiplier;
                    default: return Mathf.Lerp(m_CurveMin?.Evaluate(time) ?? 0f, m_CurveMax?.Evaluate(time) ?? 0f, lerpFactor) * m_CurveMultiplier;
                }
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            [SerializeField] private ParticleSystemGradientMode m_Mode;
            [SerializeField] private Gradient m_GradientMax;
            [SerializeField] private Color m_ColorMin;
            [SerializeField] private Color m_ColorMax;

            public MinMaxGradient(Color color) : this()
            {
                m_Mode = ParticleSystemGradientMode.Color;
                m_ColorMax = color;
            }

            public MinMaxGradient(Color min, Color max) : this()
            {
                m_Mode = ParticleSystemGradientMode.TwoColors;
                m_ColorMin = min;
                m_ColorMax = max;
            }

            public MinMaxGradient(Gradient gradient) : this()
            {
                m_Mode = ParticleSystemGradientMode.Gradient;
                m_GradientMax = gradient;
            }

            public ParticleSystemGradientMode mode { get => m_Mode; set => m_Mode = value; }
            public Color color { get => m_ColorMax; set => m_ColorMax = value; }
            public Gradient gradient { get => m_GradientMax; set => m_GradientMax = value; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        [Serializable]
        public struct Burst
        {
            [SerializeField] private float m_Time;
            [SerializeField] private MinMaxCurve m_Count;

            public Burst(float time, short count) : this(time, new MinMaxCurve(count)) { }
            public Burst(float time, short minCount, short maxCount) : this(time, new MinMaxCurve(minCount, maxCount)) { }

            public Burst(float time, MinMaxCurve count) : this()
            {
                m_Time = time;
                m_Count = count;
            }

            public float time { get => m_Time; set => m_Time = value; }
            public MinMaxCurve count { get => m_Count; set => m_Count = value; }
            public short minCount { get => (short)m_Count.constantMin; set => m_Count.constantMin = value; }
            public short maxCount { get => (short)m_Count.constantMax; set => m_Count.constantMax = value; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        [SerializeField] private ParticleSystemRenderMode m_RenderMode = ParticleSystemRenderMode.Billboard;
        [SerializeField] private ParticleSystemSortMode m_SortMode = ParticleSystemSortMode.None;
        [SerializeField] private float m_LengthScale = 2f;
        [SerializeField] private float m_VelocityScale;

        public ParticleSystemRenderMode renderMode { get => m_RenderMode; set => m_RenderMode = value; }
        public ParticleSystemSortMode sortMode { get => m_SortMode; set => m_SortMode = value; }
        public float lengthScale { get => m_LengthScale; set => m_LengthScale = value; }
        public float velocityScale { get => m_VelocityScale; set => m_VelocityScale = value; }
    }
}
