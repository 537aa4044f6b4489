// Stand-in for Unity's particle system: it keeps its settings and its play state; no particles
// are simulated. The module structs write through to their system, as in Unity.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Settings and play state are held for code that drives particle systems: each module property
    /// wraps the system's single private data object for that module in a new struct, so later
    /// reads see earlier writes. Play, Stop and Simulate change only isPlaying and time.
    /// </summary>
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5 }
    public enum ParticleSystemNoiseQuality { Low, Medium, High }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }
    public enum ParticleSystemSortMode { None, Distance, OldestInFront, YoungestInFront }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys { get; }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
    }

    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        /// <summary>
        /// A new gradient here has no keys, while Unity's new Gradient starts with two white,
        /// opaque keys.
        /// </summary>
        public GradientColorKey[] colorKeys { get; private set; } = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys { get; private set; } = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
    }

    public class ParticleSystem : Component
    {
        /// <summary>
        /// Starts as playing whatever playOnAwake says; in Unity a system with playOnAwake off is
        /// not playing until Play is called.
        /// </summary>
        public bool isPlaying { get; private set; } = true;
        public float time { get; private set; }

        /// <summary>
        /// withChildren is ignored by Play, Stop and Simulate here, while Unity also applies these
        /// calls to child systems when it is true.
        /// </summary>
        public void Play(bool withChildren) => isPlaying = true;
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior)
        {
            isPlaying = false;
            if (behavior == ParticleSystemStopBehavior.StopEmittingAndClear) time = 0f;
        }
        // Advances the system's clock; the system is left paused, as Unity leaves it.
        public void Simulate(float t, bool withChildren, bool restart)
        {
            time = (restart ? 0f : time) + t;
            isPlaying = false;
        }

        readonly MainData mainData = new MainData();
        readonly EmissionData emissionData = new EmissionData();
        readonly ShapeData shapeData = new ShapeData();
        readonly ForceData forceData = new ForceData();
        readonly SizeData sizeData = new SizeData();
        readonly ColorData colorData = new ColorData();
        readonly NoiseData noiseData = new NoiseData();
        public MainModule main => new MainModule(mainData);
        public EmissionModule emission => new EmissionModule(emissionData);
        public ShapeModule shape => new ShapeModule(shapeData);
        public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule(forceData);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(sizeData);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(colorData);
        public NoiseModule noise => new NoiseModule(noiseData);

        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; curveMultiplier = 0; curve = null; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 0; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0; curveMultiplier = multiplier; this.curve = curve; }
            public float constant => constantMax;
        }

        public struct MinMaxGradient
        {
            public Color color; public Gradient gradient;
            public MinMaxGradient(Color color) { this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { color = Color.white; this.gradient = gradient; }
        }

        class MainData
        {
            public bool playOnAwake = true, loop = true;
            public float duration = 5f;
            /// <summary>
            /// These start at zero here, and startColor at transparent black, while Unity's
            /// defaults are a lifetime of 5, a speed of 5, a size of 1 and white.
            /// </summary>
            public MinMaxCurve startLifetime, startSpeed, startSize, startRotation;
            public MinMaxGradient startColor;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode;
            public int maxParticles = 1000;
        }
        public struct MainModule
        {
            readonly MainData d;
            internal MainModule(object d) { this.d = (MainData)d; }
            public bool playOnAwake { get => d.playOnAwake; set => d.playOnAwake = value; }
            public bool loop { get => d.loop; set => d.loop = value; }
            public float duration { get => d.duration; set => d.duration = value; }
            public MinMaxCurve startLifetime { get => d.startLifetime; set => d.startLifetime = value; }
            public MinMaxCurve startSpeed { get => d.startSpeed; set => d.startSpeed = value; }
            public MinMaxCurve startSize { get => d.startSize; set => d.startSize = value; }
            public MinMaxCurve startRotation { get => d.startRotation; set => d.startRotation = value; }
            public MinMaxGradient startColor { get => d.startColor; set => d.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => d.simulationSpace; set => d.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => d.scalingMode; set => d.scalingMode = value; }
            public int maxParticles { get => d.maxParticles; set => d.maxParticles = value; }
        }

        class EmissionData { public bool enabled = true; public MinMaxCurve rateOverTime = new MinMaxCurve(10f); }
        public struct EmissionModule
        {
            readonly EmissionData d;
            internal EmissionModule(object d) { this.d = (EmissionData)d; }
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve rateOverTime { get => d.rateOverTime; set => d.rateOverTime = value; }
        }

        class ShapeData { public bool enabled = true; public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone; public float angle = 25f, radius = 1f; public Vector3 rotation; }
        public struct ShapeModule
        {
            readonly ShapeData d;
            internal ShapeModule(object d) { this.d = (ShapeData)d; }
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public ParticleSystemShapeType shapeType { get => d.shapeType; set => d.shapeType = value; }
            public float angle { get => d.angle; set => d.angle = value; }
            public float radius { get => d.radius; set => d.radius = value; }
            public Vector3 rotation { get => d.rotation; set => d.rotation = value; }
        }

        class ForceData { public bool enabled; public ParticleSystemSimulationSpace space; public MinMaxCurve x, y, z; }
        public struct ForceOverLifetimeModule
        {
            readonly ForceData d;
            internal ForceOverLifetimeModule(object d) { this.d = (ForceData)d; }
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public ParticleSystemSimulationSpace space { get => d.space; set => d.space = value; }
            public MinMaxCurve x { get => d.x; set => d.x = value; }
            public MinMaxCurve y { get => d.y; set => d.y = value; }
            public MinMaxCurve z { get => d.z; set => d.z = value; }
        }

        class SizeData { public bool enabled; public MinMaxCurve size = new MinMaxCurve(1f); }
        public struct SizeOverLifetimeModule
        {
            readonly SizeData d;
            internal SizeOverLifetimeModule(object d) { this.d = (SizeData)d; }
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve size { get => d.size; set => d.size = value; }
        }

        class ColorData { public bool enabled; public MinMaxGradient color = new MinMaxGradient(Color.white); }
        public struct ColorOverLifetimeModule
        {
            readonly ColorData d;
            internal ColorOverLifetimeModule(object d) { this.d = (ColorData)d; }
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxGradient color { get => d.color; set => d.color = value; }
        }

        class NoiseData { public bool enabled, damping = true; public MinMaxCurve strength = new MinMaxCurve(1f), scrollSpeed; public float frequency = 0.5f; public ParticleSystemNoiseQuality quality = ParticleSystemNoiseQuality.High; }
        public struct NoiseModule
        {
            readonly NoiseData d;
            internal NoiseModule(object d) { this.d = (NoiseData)d; }
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve strength { get => d.strength; set => d.strength = value; }
            public float frequency { get => d.frequency; set => d.frequency = value; }
            public MinMaxCurve scrollSpeed { get => d.scrollSpeed; set => d.scrollSpeed = value; }
            public bool damping { get => d.damping; set => d.damping = value; }
            public ParticleSystemNoiseQuality quality { get => d.quality; set => d.quality = value; }
        }
    }
}
