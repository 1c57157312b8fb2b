// Stand-in for Unity's ParticleSystem, its module structs, MinMaxCurve/MinMaxGradient and ParticleSystemRenderer (see README): settings held, nothing simulated or drawn.
using System;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0 }
    public enum ParticleSystemStopAction { None = 0 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1 }
    public enum ParticleSystemRenderMode { Billboard = 0 }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Cone = 4
    }

    /// <summary>
    /// Module structs wrap the system (as in Unity), so `var main = ps.main; main.loop = true;`
    /// changes the system. No particles are simulated: Play, Stop and Clear do nothing.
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

            public bool Loop = true;
            public MinMaxCurve StartLifetime = 5f;
            public MinMaxCurve StartSpeed = 5f;
            public MinMaxCurve StartSize = 1f;
            public MinMaxGradient StartColor = Color.white;
            public ParticleSystemSimulationSpace SimulationSpace = ParticleSystemSimulationSpace.Local;
            public bool PlayOnAwake = true;
            public int MaxParticles = 1000;
            public ParticleSystemStopAction StopAction = ParticleSystemStopAction.None;

            public MinMaxCurve RateOverTime = 10f;
            public MinMaxCurve RateOverDistance = 0f;

            public ParticleSystemShapeType ShapeType = ParticleSystemShapeType.Cone;
            public float Radius = 1f;

            public bool SizeEnabled;
            public MinMaxCurve Size = 1f;
            public bool ColorEnabled;
            public MinMaxGradient ColorOverLifetime = new Gradient();
            public bool LightsEnabled;
        }

        [SerializeField] internal Settings S = new Settings();

        public void Play() { Play(true); }

        /// <summary>
        /// withChildren is ignored and nothing starts, whereas Unity's Play also plays child
        /// systems when it is true.
        /// </summary>
        public void Play(bool withChildren) { }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { }

        public void Clear() { Clear(true); }

        /// <summary>
        /// withChildren is ignored here, whereas Unity's Clear also clears child systems when it is
        /// true.
        /// </summary>
        public void Clear(bool withChildren) { }

        internal override void OnAttached()
        {
            base.OnAttached();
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
        public LightsModule lights => new LightsModule(this);

        public struct MainModule
        {
            private readonly ParticleSystem m_System;
            internal MainModule(ParticleSystem system) { m_System = system; }

            public bool loop { get { return m_System.S.Loop; } set { m_System.S.Loop = value; } }
            public MinMaxCurve startLifetime { get { return m_System.S.StartLifetime; } set { m_System.S.StartLifetime = value; } }
            public MinMaxCurve startSpeed { get { return m_System.S.StartSpeed; } set { m_System.S.StartSpeed = value; } }
            public MinMaxCurve startSize { get { return m_System.S.StartSize; } set { m_System.S.StartSize = value; } }
            public MinMaxGradient startColor { get { return m_System.S.StartColor; } set { m_System.S.StartColor = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return m_System.S.SimulationSpace; } set { m_System.S.SimulationSpace = value; } }
            public bool playOnAwake { get { return m_System.S.PlayOnAwake; } set { m_System.S.PlayOnAwake = value; } }
            public int maxParticles { get { return m_System.S.MaxParticles; } set { m_System.S.MaxParticles = Math.Max(0, value); } }
            public ParticleSystemStopAction stopAction { get { return m_System.S.StopAction; } set { m_System.S.StopAction = value; } }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem m_System;
            internal EmissionModule(ParticleSystem system) { m_System = system; }

            public MinMaxCurve rateOverTime { get { return m_System.S.RateOverTime; } set { m_System.S.RateOverTime = value; } }
            public MinMaxCurve rateOverDistance { get { return m_System.S.RateOverDistance; } set { m_System.S.RateOverDistance = value; } }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem m_System;
            internal ShapeModule(ParticleSystem system) { m_System = system; }

            public ParticleSystemShapeType shapeType { get { return m_System.S.ShapeType; } set { m_System.S.ShapeType = value; } }
            public float radius { get { return m_System.S.Radius; } set { m_System.S.Radius = value; } }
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

        public struct LightsModule
        {
            private readonly ParticleSystem m_System;
            internal LightsModule(ParticleSystem system) { m_System = system; }

            public bool enabled { get { return m_System.S.LightsEnabled; } set { m_System.S.LightsEnabled = value; } }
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
    }
}
