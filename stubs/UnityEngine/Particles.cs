// Stand-in for the Unity engine's particle system: the engine cannot be had here, and nothing is drawn.
// The system keeps its settings; each module struct (main, emission, shape, ...) writes through to the
// system it came from, as the engine's do. Emit and Clear keep a count of live particles.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Keeps the particle system's settings in one serialized object that each module struct reads
    /// and writes through, and tracks a particle count that only Emit, Clear and a clearing Stop
    /// change. Time never passes here, so particles never age or die, unlike Unity, where the count
    /// falls as lifetimes end.
    /// </summary>
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemAnimationType { WholeSheet, SingleRow }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        /// <summary>A value that is a constant, a random range, or a curve times a multiplier.</summary>
        [Serializable]
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; curveMultiplier = 0f; curve = null; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 0f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0f; curveMultiplier = multiplier; this.curve = curve; }
            public float constant => constantMax;
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;
            public MinMaxGradient(Color color) { this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { color = Color.white; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct EmitParams
        {
            public Vector3 position, velocity;
            public float startLifetime, startSize, rotation;
            public Color32 startColor;
        }

        /// <summary>The settings the modules read and write (serialized, so a copied system keeps them).</summary>
        [Serializable]
        internal class Settings
        {
            public float duration = 5f;
            public bool loop = true, playOnAwake = true;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation, gravityModifier;
            public MinMaxGradient startColor = Color.white;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace;
            public bool emission = true, shape = true, colorOverLifetime, sizeOverLifetime, limitVelocity, textureSheet;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f, angle = 25f, limit = 1f, dampen;
            public MinMaxGradient color = Color.white;
            public MinMaxCurve size = 1f, frameOverTime;
            public int numTilesX = 1, numTilesY = 1;
            public ParticleSystemAnimationType animation;
        }
        [SerializeField] internal Settings settings = new Settings();
        public int particleCount { get; private set; }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            // withChildren is ignored in this stub, unlike Unity, which stops child systems too. A
            // plain stop leaves the count where it is.
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) particleCount = 0;
        }
        public void Clear() => particleCount = 0;
        public void Emit(int count) => particleCount = Mathf.Min(settings.maxParticles, particleCount + count);
        /// <summary>
        /// The position, velocity, lifetime, size, rotation and colour in emitParams are dropped in
        /// this stub, unlike Unity, which gives each particle those values. Only the count is
        /// added, capped at maxParticles.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) => Emit(count);

        public struct MainModule
        {
            readonly ParticleSystem s; internal MainModule(ParticleSystem s) { this.s = s; }
            public float duration { get => s.settings.duration; set => s.settings.duration = value; }
            public bool loop { get => s.settings.loop; set => s.settings.loop = value; }
            public bool playOnAwake { get => s.settings.playOnAwake; set => s.settings.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => s.settings.startLifetime; set => s.settings.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.settings.startSpeed; set => s.settings.startSpeed = value; }
            public MinMaxCurve startSize { get => s.settings.startSize; set => s.settings.startSize = value; }
            public MinMaxCurve startRotation { get => s.settings.startRotation; set => s.settings.startRotation = value; }
            public MinMaxCurve gravityModifier { get => s.settings.gravityModifier; set => s.settings.gravityModifier = value; }
            public MinMaxGradient startColor { get => s.settings.startColor; set => s.settings.startColor = value; }
            public int maxParticles { get => s.settings.maxParticles; set => s.settings.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.settings.simulationSpace; set => s.settings.simulationSpace = value; }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem s; internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.settings.emission; set => s.settings.emission = value; }
        }
        public struct ShapeModule
        {
            readonly ParticleSystem s; internal ShapeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.settings.shape; set => s.settings.shape = value; }
            public ParticleSystemShapeType shapeType { get => s.settings.shapeType; set => s.settings.shapeType = value; }
            public float radius { get => s.settings.radius; set => s.settings.radius = value; }
            public float angle { get => s.settings.angle; set => s.settings.angle = value; }
        }
        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s; internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.settings.colorOverLifetime; set => s.settings.colorOverLifetime = value; }
            public MinMaxGradient color { get => s.settings.color; set => s.settings.color = value; }
        }
        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s; internal SizeOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.settings.sizeOverLifetime; set => s.settings.sizeOverLifetime = value; }
            public MinMaxCurve size { get => s.settings.size; set => s.settings.size = value; }
        }
        public struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem s; internal LimitVelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.settings.limitVelocity; set => s.settings.limitVelocity = value; }
            /// <summary>
            /// Only the constant, which is the max, is stored, unlike Unity, which keeps the whole
            /// MinMaxCurve: new MinMaxCurve(2, 6) reads back as 6.
            /// </summary>
            public MinMaxCurve limit { get => s.settings.limit; set => s.settings.limit = value.constant; }
            public float dampen { get => s.settings.dampen; set => s.settings.dampen = value; }
        }
        public struct TextureSheetAnimationModule
        {
            readonly ParticleSystem s; internal TextureSheetAnimationModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.settings.textureSheet; set => s.settings.textureSheet = value; }
            public int numTilesX { get => s.settings.numTilesX; set => s.settings.numTilesX = value; }
            public int numTilesY { get => s.settings.numTilesY; set => s.settings.numTilesY = value; }
            public ParticleSystemAnimationType animation { get => s.settings.animation; set => s.settings.animation = value; }
            public MinMaxCurve frameOverTime { get => s.settings.frameOverTime; set => s.settings.frameOverTime = value; }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public float velocityScale, lengthScale = 2f;
    }
}
