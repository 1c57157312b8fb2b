// Stand-in for Unity's ParticleSystem, its module structs, MinMaxCurve/MinMaxGradient and ParticleSystemRenderer (see README): settings held, play state tracked on the simulated clock, nothing drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemStopAction { None = 0, Disable = 1, Destroy = 2, Callback = 3 }
    public enum ParticleSystemCullingMode { Automatic = 0, PauseAndCatchup = 1, Pause = 2, AlwaysSimulate = 3 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemSortMode { None = 0, Distance = 1, OldestInFront = 2, YoungestInFront = 3, Depth = 4 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1, Local = 2, Facing = 3, Velocity = 4 }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Hemisphere = 2,
        Cone = 4,
        Box = 5,
        Mesh = 6,
        ConeVolume = 8,
        Circle = 10,
        SingleSidedEdge = 12,
        MeshRenderer = 13,
        SkinnedMeshRenderer = 14,
        BoxShell = 15,
        BoxEdge = 16,
        Donut = 17,
        Rectangle = 18,
        Sprite = 19,
        SpriteRenderer = 20
    }

    /// <summary>
    /// Module structs wrap the system (as in Unity), so `var main = ps.main; main.loop = true;`
    /// changes the system. Play state: playing from Play until Stop, or until duration plus the
    /// longest start lifetime has passed for a non-looping system. Emit adds particles that live
    /// for the start lifetime; Clear removes them.
    /// </summary>
    public sealed class ParticleSystem : Component
    {
        // All settings live in one struct field the module structs write through (copied by value on Instantiate).
        [Serializable]
        internal struct Settings
        {
            public Settings()
            {
            }

            public float Duration = 5f;
            public bool Loop = true;
            public MinMaxCurve StartLifetime = 5f;
            public MinMaxCurve StartSpeed = 5f;
            public MinMaxCurve StartSize = 1f;
            public MinMaxGradient StartColor = Color.white;
            public float SimulationSpeed = 1f;
            public bool UseUnscaledTime;
            public ParticleSystemSimulationSpace SimulationSpace = ParticleSystemSimulationSpace.Local;
            public bool PlayOnAwake = true;
            public int MaxParticles = 1000;
            public ParticleSystemStopAction StopAction = ParticleSystemStopAction.None;
            public ParticleSystemCullingMode CullingMode = ParticleSystemCullingMode.Automatic;

            public bool EmissionEnabled = true;
            public MinMaxCurve RateOverTime = 10f;
            public MinMaxCurve RateOverDistance = 0f;
            public Burst[] Bursts = new Burst[0];

            public bool ShapeEnabled = true;
            public ParticleSystemShapeType ShapeType = ParticleSystemShapeType.Cone;
            public float Radius = 1f;
            public float Angle = 25f;
            public float Arc = 360f;
            public Vector3 ShapePosition;
            public Vector3 ShapeRotation;
            public Vector3 ShapeScale = Vector3.one;
            public Mesh ShapeMesh;

            public bool SizeEnabled;
            public MinMaxCurve Size = 1f;
            public bool ColorEnabled;
            public MinMaxGradient ColorOverLifetime = new Gradient();
            public bool NoiseEnabled;
            public MinMaxCurve NoiseStrength = 1f;
            public float NoiseFrequency = 0.5f;
            public bool LightsEnabled;
            public Light LightPrefab;
            public float LightsRatio;
            public bool TrailsEnabled;
            public float TrailsRatio = 1f;
            public MinMaxCurve TrailsLifetime = 1f;
            public bool CollisionEnabled;
        }

        [SerializeField] internal Settings S = new Settings();

        private bool m_Playing;
        private bool m_Paused;
        private bool m_Emitting;
        private float m_PlayStart;
        private float m_PausedElapsed;
        private readonly List<float> m_ParticleDeaths = new List<float>();

        private float Now => S.UseUnscaledTime ? Time.unscaledTime : Time.time;

        private float Elapsed => m_Paused ? m_PausedElapsed : (Now - m_PlayStart) * S.SimulationSpeed;

        private void Settle()
        {
            if (m_Paused)
            {
                return;
            }
            float now = Now;
            m_ParticleDeaths.RemoveAll(d => d <= now);
            if (m_Playing && !S.Loop && Elapsed >= S.Duration + S.StartLifetime.MaxValue)
            {
                m_Playing = false;
                m_Emitting = false;
            }
            if (m_Emitting && !S.Loop && Elapsed >= S.Duration)
            {
                m_Emitting = false;
            }
        }

        public bool isPlaying { get { Settle(); return m_Playing && !m_Paused; } }

        public float time
        {
            get
            {
                Settle();
                if (!m_Playing && !m_Paused)
                {
                    return 0f;
                }
                float t = Math.Max(0f, Elapsed);
                return S.Loop && S.Duration > 0f ? t % S.Duration : Math.Min(t, S.Duration);
            }
            set
            {
                m_PlayStart = Now - value / Math.Max(1e-6f, S.SimulationSpeed);
                m_PausedElapsed = value;
            }
        }

        private List<ParticleSystem> Targets(bool withChildren)
        {
            var list = new List<ParticleSystem>();
            if (withChildren)
            {
                list.AddRange(GetComponentsInChildren<ParticleSystem>(true));
                if (!list.Contains(this)) list.Insert(0, this);
            }
            else
            {
                list.Add(this);
            }
            return list;
        }

        public void Play() { Play(true); }

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in Targets(withChildren)) ps.PlaySelf();
        }

        private void PlaySelf()
        {
            if (m_Paused)
            {
                m_PlayStart = Now - m_PausedElapsed / Math.Max(1e-6f, S.SimulationSpeed);
                m_Paused = false;
                return;
            }
            Settle();
            if (m_Playing)
            {
                return;
            }
            m_Playing = true;
            m_Emitting = true;
            m_PlayStart = Now;
        }

        public void Stop() { Stop(true, ParticleSystemStopBehavior.StopEmitting); }
        public void Stop(bool withChildren) { Stop(withChildren, ParticleSystemStopBehavior.StopEmitting); }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in Targets(withChildren))
            {
                ps.m_Playing = false;
                ps.m_Paused = false;
                ps.m_Emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                {
                    ps.m_ParticleDeaths.Clear();
                }
            }
        }

        public void Pause() { Pause(true); }

        public void Pause(bool withChildren)
        {
            foreach (ParticleSystem ps in Targets(withChildren))
            {
                ps.Settle();
                if (ps.m_Playing && !ps.m_Paused)
                {
                    ps.m_PausedElapsed = ps.Elapsed;
                    ps.m_Paused = true;
                }
            }
        }

        public void Clear() { Clear(true); }

        public void Clear(bool withChildren)
        {
            foreach (ParticleSystem ps in Targets(withChildren)) ps.m_ParticleDeaths.Clear();
        }

        public void Emit(int count)
        {
            Settle();
            float death = Now + S.StartLifetime.MaxValue;
            for (int i = 0; i < count && m_ParticleDeaths.Count < S.MaxParticles; i++)
            {
                m_ParticleDeaths.Add(death);
            }
        }

        public void Simulate(float t) { Simulate(t, true, true); }
        public void Simulate(float t, bool withChildren) { Simulate(t, withChildren, true); }
        public void Simulate(float t, bool withChildren, bool restart) { Simulate(t, withChildren, restart, true); }

        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            foreach (ParticleSystem ps in Targets(withChildren))
            {
                if (restart || (!ps.m_Playing && !ps.m_Paused))
                {
                    ps.m_ParticleDeaths.Clear();
                    ps.m_PausedElapsed = 0f;
                }
                ps.m_Playing = true;
                ps.m_Emitting = true;
                ps.m_Paused = true;
                ps.m_PausedElapsed += t;
            }
        }

        // playOnAwake: a system starts when it becomes live, like Unity.
        internal override void OnAttached()
        {
            base.OnAttached();
            if (S.PlayOnAwake && gameObject != null && !gameObject.IsPrefabAsset && gameObject.activeInHierarchy)
            {
                PlaySelf();
            }
            if (gameObject != null && GetComponent<ParticleSystemRenderer>() == null)
            {
                gameObject.AddComponent<ParticleSystemRenderer>();
            }
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public LightsModule lights => new LightsModule(this);
        public TrailModule trails => new TrailModule(this);
        public CollisionModule collision => new CollisionModule(this);

        public struct MainModule
        {
            private readonly ParticleSystem m_System;
            internal MainModule(ParticleSystem system) { m_System = system; }

            public float duration { get { return m_System.S.Duration; } set { m_System.S.Duration = Math.Max(0.05f, value); } }
            public bool loop { get { return m_System.S.Loop; } set { m_System.S.Loop = value; } }
            public MinMaxCurve startLifetime { get { return m_System.S.StartLifetime; } set { m_System.S.StartLifetime = value; } }
            public MinMaxCurve startSpeed { get { return m_System.S.StartSpeed; } set { m_System.S.StartSpeed = value; } }
            public MinMaxCurve startSize { get { return m_System.S.StartSize; } set { m_System.S.StartSize = value; } }
            public MinMaxGradient startColor { get { return m_System.S.StartColor; } set { m_System.S.StartColor = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return m_System.S.SimulationSpace; } set { m_System.S.SimulationSpace = value; } }
            public bool playOnAwake { get { return m_System.S.PlayOnAwake; } set { m_System.S.PlayOnAwake = value; } }
            public int maxParticles { get { return m_System.S.MaxParticles; } set { m_System.S.MaxParticles = Math.Max(0, value); } }
            public ParticleSystemStopAction stopAction { get { return m_System.S.StopAction; } set { m_System.S.StopAction = value; } }
            public ParticleSystemCullingMode cullingMode { get { return m_System.S.CullingMode; } set { m_System.S.CullingMode = value; } }
        }

        public struct Burst
        {
            public float time;
            public MinMaxCurve count;
            public int cycleCount;
            public float repeatInterval;
            public float probability;

            public Burst(float time, short count) : this(time, (float)count) { }

            public Burst(float time, float count)
            {
                this.time = time;
                this.count = count;
                cycleCount = 1;
                repeatInterval = 0.01f;
                probability = 1f;
            }

            public Burst(float time, MinMaxCurve count)
            {
                this.time = time;
                this.count = count;
                cycleCount = 1;
                repeatInterval = 0.01f;
                probability = 1f;
            }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem m_System;
            internal EmissionModule(ParticleSystem system) { m_System = system; }

            public bool enabled { get { return m_System.S.EmissionEnabled; } set { m_System.S.EmissionEnabled = value; } }
            public MinMaxCurve rateOverTime { get { return m_System.S.RateOverTime; } set { m_System.S.RateOverTime = value; } }
            public MinMaxCurve rateOverDistance { get { return m_System.S.RateOverDistance; } set { m_System.S.RateOverDistance = value; } }
            public int burstCount
            {
                get { return m_System.S.Bursts.Length; }
                set
                {
                    var bursts = new Burst[Math.Max(0, value)];
                    for (int i = 0; i < bursts.Length; i++) bursts[i] = i < m_System.S.Bursts.Length ? m_System.S.Bursts[i] : new Burst(0f, 30f);
                    m_System.S.Bursts = bursts;
                }
            }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem m_System;
            internal ShapeModule(ParticleSystem system) { m_System = system; }

            public bool enabled { get { return m_System.S.ShapeEnabled; } set { m_System.S.ShapeEnabled = value; } }
            public ParticleSystemShapeType shapeType { get { return m_System.S.ShapeType; } set { m_System.S.ShapeType = value; } }
            public float radius { get { return m_System.S.Radius; } set { m_System.S.Radius = value; } }
            public float angle { get { return m_System.S.Angle; } set { m_System.S.Angle = value; } }
            public float arc { get { return m_System.S.Arc; } set { m_System.S.Arc = value; } }
            public Vector3 position { get { return m_System.S.ShapePosition; } set { m_System.S.ShapePosition = value; } }
            public Vector3 rotation { get { return m_System.S.ShapeRotation; } set { m_System.S.ShapeRotation = value; } }
            public Vector3 scale { get { return m_System.S.ShapeScale; } set { m_System.S.ShapeScale = value; } }
            public Mesh mesh { get { return m_System.S.ShapeMesh; } set { m_System.S.ShapeMesh = value; } }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem m_System;
            internal SizeOverLifetimeModule(ParticleSystem system) { m_System = system; }

            public bool enabled { get { return m_System.S.SizeEnabled; } set { m_System.S.SizeEnabled = value; } }
            public MinMaxCurve size { get { return m_System.S.Size; } set { m_System.S.Size = value; } }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem m_System;
            internal ColorOverLifetimeModule(ParticleSystem system) { m_System = system; }

            public bool enabled { get { return m_System.S.ColorEnabled; } set { m_System.S.ColorEnabled = value; } }
            public MinMaxGradient color { get { return m_System.S.ColorOverLifetime; } set { m_System.S.ColorOverLifetime = value; } }
        }

        public struct NoiseModule
        {
            private readonly ParticleSystem m_System;
            internal NoiseModule(ParticleSystem system) { m_System = system; }

            public bool enabled { get { return m_System.S.NoiseEnabled; } set { m_System.S.NoiseEnabled = value; } }
            public MinMaxCurve strength { get { return m_System.S.NoiseStrength; } set { m_System.S.NoiseStrength = value; } }
            public float frequency { get { return m_System.S.NoiseFrequency; } set { m_System.S.NoiseFrequency = value; } }
        }

        public struct LightsModule
        {
            private readonly ParticleSystem m_System;
            internal LightsModule(ParticleSystem system) { m_System = system; }

            public bool enabled { get { return m_System.S.LightsEnabled; } set { m_System.S.LightsEnabled = value; } }
            public Light light { get { return m_System.S.LightPrefab; } set { m_System.S.LightPrefab = value; } }
            public float ratio { get { return m_System.S.LightsRatio; } set { m_System.S.LightsRatio = Mathf.Clamp01(value); } }
        }

        public struct TrailModule
        {
            private readonly ParticleSystem m_System;
            internal TrailModule(ParticleSystem system) { m_System = system; }

            public bool enabled { get { return m_System.S.TrailsEnabled; } set { m_System.S.TrailsEnabled = value; } }
            public float ratio { get { return m_System.S.TrailsRatio; } set { m_System.S.TrailsRatio = Mathf.Clamp01(value); } }
            public MinMaxCurve lifetime { get { return m_System.S.TrailsLifetime; } set { m_System.S.TrailsLifetime = value; } }
        }

        public struct CollisionModule
        {
            private readonly ParticleSystem m_System;
            internal CollisionModule(ParticleSystem system) { m_System = system; }

            public bool enabled { get { return m_System.S.CollisionEnabled; } set { m_System.S.CollisionEnabled = value; } }
        }

        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin;
            public float constantMax;
            public float curveMultiplier;
            public AnimationCurve curveMin;
            public AnimationCurve curveMax;

            public MinMaxCurve(float constant)
            {
                mode = ParticleSystemCurveMode.Constant;
                constantMin = 0f;
                constantMax = constant;
                curveMultiplier = 1f;
                curveMin = null;
                curveMax = null;
            }

            public MinMaxCurve(float min, float max)
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constantMin = min;
                constantMax = max;
                curveMultiplier = 1f;
                curveMin = null;
                curveMax = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                mode = ParticleSystemCurveMode.Curve;
                constantMin = 0f;
                constantMax = 0f;
                curveMultiplier = multiplier;
                curveMin = null;
                curveMax = curve;
            }

            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max)
            {
                mode = ParticleSystemCurveMode.TwoCurves;
                constantMin = 0f;
                constantMax = 0f;
                curveMultiplier = multiplier;
                curveMin = min;
                curveMax = max;
            }

            public float constant
            {
                get { return constantMax; }
                set { constantMax = value; }
            }

            public AnimationCurve curve
            {
                get { return curveMax; }
                set { curveMax = value; }
            }

            /// <summary>time is 0..1 through the particle's life; lerpFactor picks between min and max.</summary>
            public float Evaluate(float time) { return Evaluate(time, 1f); }

            public float Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.Constant:
                        return constantMax;
                    case ParticleSystemCurveMode.TwoConstants:
                        return Mathf.Lerp(constantMin, constantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve:
                        return (curveMax != null ? curveMax.Evaluate(time) : 0f) * curveMultiplier;
                    default:
                        float a = curveMin != null ? curveMin.Evaluate(time) : 0f;
                        float b = curveMax != null ? curveMax.Evaluate(time) : 0f;
                        return Mathf.Lerp(a, b, lerpFactor) * curveMultiplier;
                }
            }

            internal float MaxValue
            {
                get
                {
                    switch (mode)
                    {
                        case ParticleSystemCurveMode.Constant:
                            return constantMax;
                        case ParticleSystemCurveMode.TwoConstants:
                            return Math.Max(constantMin, constantMax);
                        default:
                            float max = 0f;
                            foreach (AnimationCurve c in new[] { curveMin, curveMax })
                            {
                                if (c == null) continue;
                                foreach (Keyframe k in c.keys) max = Math.Max(max, k.value);
                            }
                            return max * curveMultiplier;
                    }
                }
            }

            public static implicit operator MinMaxCurve(float constant)
            {
                return new MinMaxCurve(constant);
            }
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin;
            public Color colorMax;
            public Gradient gradientMin;
            public Gradient gradientMax;

            public MinMaxGradient(Color color)
            {
                mode = ParticleSystemGradientMode.Color;
                colorMin = new Color(0f, 0f, 0f, 0f);
                colorMax = color;
                gradientMin = null;
                gradientMax = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                mode = ParticleSystemGradientMode.Gradient;
                colorMin = new Color(0f, 0f, 0f, 0f);
                colorMax = new Color(0f, 0f, 0f, 0f);
                gradientMin = null;
                gradientMax = gradient;
            }

            public MinMaxGradient(Color min, Color max)
            {
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = min;
                colorMax = max;
                gradientMin = null;
                gradientMax = null;
            }

            public MinMaxGradient(Gradient min, Gradient max)
            {
                mode = ParticleSystemGradientMode.TwoGradients;
                colorMin = new Color(0f, 0f, 0f, 0f);
                colorMax = new Color(0f, 0f, 0f, 0f);
                gradientMin = min;
                gradientMax = max;
            }

            public Color color
            {
                get { return colorMax; }
                set { colorMax = value; }
            }

            public Gradient gradient
            {
                get { return gradientMax; }
                set { gradientMax = value; }
            }

            public Color Evaluate(float time) { return Evaluate(time, 1f); }

            public Color Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemGradientMode.Color:
                        return colorMax;
                    case ParticleSystemGradientMode.TwoColors:
                        return Color.Lerp(colorMin, colorMax, lerpFactor);
                    case ParticleSystemGradientMode.Gradient:
                    case ParticleSystemGradientMode.RandomColor:
                        return gradientMax != null ? gradientMax.Evaluate(time) : Color.white;
                    default:
                        Color a = gradientMin != null ? gradientMin.Evaluate(time) : Color.white;
                        Color b = gradientMax != null ? gradientMax.Evaluate(time) : Color.white;
                        return Color.Lerp(a, b, lerpFactor);
                }
            }

            public static implicit operator MinMaxGradient(Color color)
            {
                return new MinMaxGradient(color);
            }

            public static implicit operator MinMaxGradient(Gradient gradient)
            {
                return new MinMaxGradient(gradient);
            }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode = ParticleSystemRenderMode.Billboard;
        public ParticleSystemSortMode sortMode = ParticleSystemSortMode.None;
        public ParticleSystemRenderSpace alignment = ParticleSystemRenderSpace.View;
        public Vector3 pivot;
        public Mesh mesh;
    }
}
