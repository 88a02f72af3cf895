// Stand-in for the Unity engine (particles): a ParticleSystem keeps its module settings and a
// count of particles emitted; nothing is simulated or drawn. The modules are classes here (Unity's
// are struct handles onto the system), so a module read into a local still changes its system.
namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemRenderMode { Billboard = 0, HorizontalBillboard = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Circle = 10, MeshRenderer = 13 }
    public enum ParticleSystemMeshShapeType { Vertex = 0, Triangle = 2 }
    public enum ParticleSystemShapeMultiModeValue { Random = 0 }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        private bool _emitting;

        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();

        public bool isEmitting => _emitting;
        public int particleCount { get; private set; }

        public void Play() { Play(true); }
        /// <summary>
        /// withChildren is ignored here; in Unity, passing true also plays the system's child
        /// particle systems.
        /// </summary>
        public void Play(bool withChildren) { _emitting = true; }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            _emitting = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) particleCount = 0;
        }

        public void Clear(bool withChildren) { particleCount = 0; }

        /// <summary>Emitted particles are only counted; with no simulation they live until cleared.</summary>
        public void Emit(EmitParams emitParams, int count) { particleCount += count; }

        /// <summary>
        /// withChildren is ignored here; in Unity, passing true also counts child systems that are
        /// still alive.
        /// </summary>
        public bool IsAlive(bool withChildren) { return _emitting || particleCount > 0; }

        // Curves and gradients only feed the simulation, which does not run here: nothing is kept.
        public struct MinMaxCurve
        {
            public MinMaxCurve(float multiplier, AnimationCurve curve) { }

            public static implicit operator MinMaxCurve(float constant) { return default; }
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Gradient gradient) { }

            public static implicit operator MinMaxGradient(Color color) { return default; }
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public bool applyShapeToPosition { get; set; }
        }

        public sealed class MainModule
        {
            public bool loop { get; set; } = true;
            public bool playOnAwake { get; set; } = true;
            /// <summary>
            /// Emit does not stop at this limit here, so particleCount can grow past 1000; Unity
            /// keeps no more than maxParticles live particles.
            /// </summary>
            public int maxParticles { get; set; } = 1000;
            public MinMaxCurve startLifetime { get; set; }
            public MinMaxCurve startSpeed { get; set; }
            public MinMaxCurve startSize { get; set; }
            public MinMaxCurve gravityModifier { get; set; }
            public MinMaxGradient startColor { get; set; }
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
        }

        public sealed class EmissionModule
        {
            public MinMaxCurve rateOverTime { get; set; }
        }

        public sealed class ShapeModule
        {
            public bool enabled { get; set; } = true;
            public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
            public float radius { get; set; } = 1f;
            public float radiusThickness { get; set; } = 1f;
            public float arc { get; set; } = 360f;
            public ParticleSystemShapeMultiModeValue arcMode { get; set; }
            public Vector3 rotation { get; set; }
            public bool alignToDirection { get; set; }
            public float normalOffset { get; set; }
            public MeshRenderer meshRenderer { get; set; }
            public ParticleSystemMeshShapeType meshShapeType { get; set; }
        }

        public sealed class ColorOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; }
        }

        public sealed class SizeOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve size { get; set; }
        }
    }
}
