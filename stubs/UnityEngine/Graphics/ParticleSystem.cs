// Stand-in for the Unity engine: ParticleSystem (+ MainModule, EmissionModule, ShapeModule,
// MinMaxCurve, MinMaxGradient), ParticleSystemRenderer, ParticleSystemShapeType,
// ParticleSystemStopBehavior. No particles are made; the system keeps its settings and its play
// state on the engine clock (Time.time): emitting while playing (it loops, as Unity's default),
// alive until the last particle's lifetime has passed.

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1,
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Hemisphere = 2,
        Cone = 4,
        Box = 5,
        Mesh = 6,
        Circle = 10,
        Edge = 12,
        MeshRenderer = 13,
        SkinnedMeshRenderer = 14,
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
    }

    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant)
            {
                this.constant = constant;
            }

            public float constant { get; set; }

            public static implicit operator MinMaxCurve(float constant)
            {
                return new MinMaxCurve(constant);
            }
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color)
            {
                this.color = color;
            }

            public Color color { get; set; }

            public static implicit operator MinMaxGradient(Color color)
            {
                return new MinMaxGradient(color);
            }
        }

        /// <summary>View on the system's main settings (a struct, as in Unity: writes go to the system).</summary>
        public struct MainModule
        {
            private readonly ParticleSystem mSystem;

            internal MainModule(ParticleSystem system)
            {
                mSystem = system;
            }

            public MinMaxCurve startSpeed
            {
                get { return mSystem.mStartSpeed; }
                set { mSystem.mStartSpeed = value; }
            }

            public MinMaxCurve startSize
            {
                get { return mSystem.mStartSize; }
                set { mSystem.mStartSize = value; }
            }

            public MinMaxGradient startColor
            {
                get { return mSystem.mStartColor; }
                set { mSystem.mStartColor = value; }
            }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem mSystem;

            internal EmissionModule(ParticleSystem system)
            {
                mSystem = system;
            }

            public bool enabled
            {
                get { return mSystem.mEmissionEnabled; }
                set { mSystem.mEmissionEnabled = value; }
            }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem mSystem;

            internal ShapeModule(ParticleSystem system)
            {
                mSystem = system;
            }

            public bool enabled
            {
                get { return mSystem.mShapeEnabled; }
                set { mSystem.mShapeEnabled = value; }
            }

            public ParticleSystemShapeType shapeType
            {
                get { return mSystem.mShapeType; }
                set { mSystem.mShapeType = value; }
            }

            public SkinnedMeshRenderer skinnedMeshRenderer
            {
                get { return mSystem.mShapeSkinnedMeshRenderer; }
                set { mSystem.mShapeSkinnedMeshRenderer = value; }
            }
        }

        private MinMaxCurve mStartSpeed = 5f;
        private MinMaxCurve mStartSize = 1f;
        private MinMaxGradient mStartColor = Color.white;
        private bool mEmissionEnabled = true;
        private bool mShapeEnabled = true;
        private ParticleSystemShapeType mShapeType = ParticleSystemShapeType.Cone;
        private SkinnedMeshRenderer mShapeSkinnedMeshRenderer;

        // Unity's default start lifetime: a particle lives 5 s after it is emitted.
        private const float kStartLifetime = 5f;

        private bool mPlaying;
        private bool mStateKnown;
        private float mEmitEnd = float.NegativeInfinity;

        public MainModule main => new MainModule(this);

        public EmissionModule emission => new EmissionModule(this);

        public ShapeModule shape => new ShapeModule(this);

        // A system plays on awake (Unity's default): it counts as started when first looked at.
        private void EnsureState()
        {
            if (mStateKnown)
                return;
            mStateKnown = true;
            mPlaying = gameObject.activeInHierarchy;
        }

        private ParticleSystem[] Systems(bool withChildren)
        {
            return withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        }

        public void Play(bool withChildren)
        {
            foreach (var ps in Systems(withChildren))
            {
                ps.mStateKnown = true;
                ps.mPlaying = true;
            }
        }

        public void Stop()
        {
            Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        public void Stop(bool withChildren)
        {
            Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        }

        /// <summary>Stops emitting; with StopEmitting the particles already out live on, else they go at once.</summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var ps in Systems(withChildren))
            {
                ps.EnsureState();
                ps.mEmitEnd = stopBehavior == ParticleSystemStopBehavior.StopEmitting && ps.mPlaying
                    ? Time.time
                    : float.NegativeInfinity;
                ps.mPlaying = false;
            }
        }

        public new bool IsAlive()
        {
            return IsAlive(true);
        }

        /// <summary>Alive while emitting or while the last particles emitted have lifetime left.</summary>
        public new bool IsAlive(bool withChildren)
        {
            foreach (var ps in Systems(withChildren))
            {
                ps.EnsureState();
                if (ps.mPlaying)
                    return true;
                // Unity answers from the particles it really has alive; this stub assumes emission
                // ran right up to the stop and that each particle lives a fixed 5 s. It reads the
                // emission flag as it is now, not as it was before the stop.
                if (ps.mEmissionEnabled && Time.time - ps.mEmitEnd < kStartLifetime)
                    return true;
            }
            return false;
        }
    }
}
