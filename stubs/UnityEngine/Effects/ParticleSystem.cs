// Stand-in for the Unity engine: particle systems, their write-through modules and renderer (values only, no simulation).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Box = 5, Circle = 10 }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        // Every module value lives here, keyed "module.property", so module structs write through and clones copy it.
        private Dictionary<string, object> values = new Dictionary<string, object>();
        private bool playing;
        private bool paused;
        private int count;

        internal T Get<T>(string module, T fallback, [CallerMemberName] string key = null) => values.TryGetValue(module + "." + key, out object v) ? (T)v : fallback;
        internal void Set<T>(string module, T value, [CallerMemberName] string key = null) => values[module + "." + key] = value;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);

        public bool isPlaying => playing;
        public bool isPaused => paused;
        public bool isStopped => !playing && !paused;
        /// <summary>
        /// This count changes only through Emit, Clear and Stop with StopEmittingAndClear; it never
        /// falls as particles reach the end of their lifetime, unlike Unity, where dead particles
        /// are removed from it.
        /// </summary>
        public int particleCount => count;

        private IEnumerable<ParticleSystem> Targets(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play() => Play(true);
        /// <summary>
        /// Play only sets the play flags; nothing is emitted or simulated, unlike Unity, where a
        /// playing system spawns particles from its emission settings each frame.
        /// </summary>
        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in Targets(withChildren))
            {
                ps.playing = true;
                ps.paused = false;
            }
        }

        public void Stop() => Stop(true);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem ps in Targets(withChildren))
            {
                ps.playing = false;
                ps.paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                {
                    ps.count = 0;
                }
            }
        }

        public void Pause(bool withChildren = true)
        {
            foreach (ParticleSystem ps in Targets(withChildren))
            {
                ps.paused = ps.playing || ps.paused;
                ps.playing = false;
            }
        }

        public void Clear(bool withChildren = true)
        {
            foreach (ParticleSystem ps in Targets(withChildren))
            {
                ps.count = 0;
            }
        }

        /// <summary>
        /// Emit only raises the counter, capped at main.maxParticles; unlike Unity, no particles
        /// are created with positions, velocities or lifetimes.
        /// </summary>
        public void Emit(int emitCount) => count = Math.Min(main.maxParticles, count + Math.Max(0, emitCount));

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float constant { get => constantMax; set => constantMax = value; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }

            public MinMaxCurve(float constant) => (mode, constantMin, constantMax) = (ParticleSystemCurveMode.Constant, constant, constant);
            public MinMaxCurve(float min, float max) => (mode, constantMin, constantMax) = (ParticleSystemCurveMode.TwoConstants, min, max);
            public MinMaxCurve(float multiplier, AnimationCurve curve) => (mode, curveMultiplier, this.curve) = (ParticleSystemCurveMode.Curve, multiplier, curve);

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Gradient gradient { get; set; }

            public MinMaxGradient(Color color) => (mode, colorMin, colorMax) = (ParticleSystemGradientMode.Color, color, color);
            public MinMaxGradient(Color min, Color max) => (mode, colorMin, colorMax) = (ParticleSystemGradientMode.TwoColors, min, max);
            public MinMaxGradient(Gradient gradient) => (mode, this.gradient) = (ParticleSystemGradientMode.Gradient, gradient);

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            public float time { get; set; }
            public short minCount { get; set; }
            public short maxCount { get; set; }

            public Burst(float time, short count) : this(time, count, count) { }
            public Burst(float time, short minCount, short maxCount) => (this.time, this.minCount, this.maxCount) = (time, minCount, maxCount);
        }

        public struct MainModule
        {
            private const string M = "main";
            private readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) => this.ps = ps;

            public float duration { get => ps.Get(M, 5f); set => ps.Set(M, value); }
            public bool loop { get => ps.Get(M, true); set => ps.Set(M, value); }
            public bool playOnAwake { get => ps.Get(M, true); set => ps.Set(M, value); }
            public MinMaxCurve startDelay { get => ps.Get(M, new MinMaxCurve(0f)); set => ps.Set(M, value); }
            public MinMaxCurve startLifetime { get => ps.Get(M, new MinMaxCurve(5f)); set => ps.Set(M, value); }
            public MinMaxCurve startSpeed { get => ps.Get(M, new MinMaxCurve(5f)); set => ps.Set(M, value); }
            public MinMaxCurve startSize { get => ps.Get(M, new MinMaxCurve(1f)); set => ps.Set(M, value); }
            public MinMaxCurve startRotation { get => ps.Get(M, new MinMaxCurve(0f)); set => ps.Set(M, value); }
            public MinMaxGradient startColor { get => ps.Get(M, new MinMaxGradient(Color.white)); set => ps.Set(M, value); }
            public MinMaxCurve gravityModifier { get => ps.Get(M, new MinMaxCurve(0f)); set => ps.Set(M, value); }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.Get(M, ParticleSystemSimulationSpace.Local); set => ps.Set(M, value); }
            public int maxParticles { get => ps.Get(M, 1000); set => ps.Set(M, value); }
        }

        public struct EmissionModule
        {
            private const string M = "emission";
            private readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) => this.ps = ps;

            public bool enabled { get => ps.Get(M, true); set => ps.Set(M, value); }
            public MinMaxCurve rateOverTime { get => ps.Get(M, new MinMaxCurve(10f)); set => ps.Set(M, value); }
            public void SetBursts(Burst[] bursts) => ps.Set(M, (Burst[])(bursts ?? Array.Empty<Burst>()).Clone(), "bursts");
        }

        public struct ShapeModule
        {
            private const string M = "shape";
            private readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) => this.ps = ps;

            public bool enabled { get => ps.Get(M, true); set => ps.Set(M, value); }
            public ParticleSystemShapeType shapeType { get => ps.Get(M, ParticleSystemShapeType.Cone); set => ps.Set(M, value); }
            public float radius { get => ps.Get(M, 1f); set => ps.Set(M, value); }
            public float angle { get => ps.Get(M, 25f); set => ps.Set(M, value); }
            public float length { get => ps.Get(M, 5f); set => ps.Set(M, value); }
            public float arc { get => ps.Get(M, 360f); set => ps.Set(M, value); }
            public Vector3 scale { get => ps.Get(M, Vector3.one); set => ps.Set(M, value); }
            public Vector3 rotation { get => ps.Get(M, Vector3.zero); set => ps.Set(M, value); }
        }

        public struct VelocityOverLifetimeModule
        {
            private const string M = "velocityOverLifetime";
            private readonly ParticleSystem ps;
            internal VelocityOverLifetimeModule(ParticleSystem ps) => this.ps = ps;

            public bool enabled { get => ps.Get(M, false); set => ps.Set(M, value); }
            public ParticleSystemSimulationSpace space { get => ps.Get(M, ParticleSystemSimulationSpace.Local); set => ps.Set(M, value); }
            public MinMaxCurve x { get => ps.Get(M, new MinMaxCurve(0f)); set => ps.Set(M, value); }
            public MinMaxCurve y { get => ps.Get(M, new MinMaxCurve(0f)); set => ps.Set(M, value); }
            public MinMaxCurve z { get => ps.Get(M, new MinMaxCurve(0f)); set => ps.Set(M, value); }
        }

        public struct ColorOverLifetimeModule
        {
            private const string M = "colorOverLifetime";
            private readonly ParticleSystem ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) => this.ps = ps;

            public bool enabled { get => ps.Get(M, false); set => ps.Set(M, value); }
            public MinMaxGradient color { get => ps.Get(M, new MinMaxGradient(Color.white)); set => ps.Set(M, value); }
        }

        public struct SizeOverLifetimeModule
        {
            private const string M = "sizeOverLifetime";
            private readonly ParticleSystem ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) => this.ps = ps;

            public bool enabled { get => ps.Get(M, false); set => ps.Set(M, value); }
            public MinMaxCurve size { get => ps.Get(M, new MinMaxCurve(1f)); set => ps.Set(M, value); }
        }

        public struct NoiseModule
        {
            private const string M = "noise";
            private readonly ParticleSystem ps;
            internal NoiseModule(ParticleSystem ps) => this.ps = ps;

            public bool enabled { get => ps.Get(M, false); set => ps.Set(M, value); }
            public MinMaxCurve strength { get => ps.Get(M, new MinMaxCurve(1f)); set => ps.Set(M, value); }
            public float frequency { get => ps.Get(M, 0.5f); set => ps.Set(M, value); }
            public MinMaxCurve scrollSpeed { get => ps.Get(M, new MinMaxCurve(0f)); set => ps.Set(M, value); }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float cameraVelocityScale { get; set; }
    }
}
