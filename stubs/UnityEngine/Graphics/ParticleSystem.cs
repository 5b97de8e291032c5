// Stand-in for the Unity engine: ParticleSystem (+ MainModule, EmissionModule, ShapeModule,
// MinMaxCurve, MinMaxGradient), ParticleSystemRenderer, ParticleSystemShapeType,
// ParticleSystemStopBehavior. No particles are made; the system keeps its settings and its play
// state on the engine clock (Time.time): emitting while playing (for its duration unless looping),
// alive until the last particle's lifetime has passed.
using System;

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

            public float duration
            {
                get { return mSystem.mDuration; }
                set { mSystem.mDuration = value; }
            }

            public bool loop
            {
                get { return mSystem.mLoop; }
                set { mSystem.mLoop = value; }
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

            public float radius
            {
                get { return mSystem.mShapeRadius; }
                set { mSystem.mShapeRadius = value; }
            }

            public SkinnedMeshRenderer skinnedMeshRenderer
            {
                get { return mSystem.mShapeSkinnedMeshRenderer; }
                set { mSystem.mShapeSkinnedMeshRenderer = value; }
            }
        }

        private float mDuration = 5f;
        private bool mLoop = true;
        private bool mPlayOnAwake = true;
        private MinMaxCurve mStartLifetime = 5f;
        private MinMaxCurve mStartSpeed = 5f;
        private MinMaxCurve mStartSize = 1f;
        private MinMaxCurve mStartDelay = 0f;
        private MinMaxGradient mStartColor = Color.white;
        private float mSimulationSpeed = 1f;
        private bool mEmissionEnabled = true;
        private bool mShapeEnabled = true;
        private ParticleSystemShapeType mShapeType = ParticleSystemShapeType.Cone;
        private float mShapeRadius = 1f;
        private SkinnedMeshRenderer mShapeSkinnedMeshRenderer;

        private enum PlayState
        {
            Stopped,
            Playing,
            Paused,
        }

        private PlayState mState;
        private bool mStateKnown;
        private float mPlayStart;
        private float mEmitEnd = float.NegativeInfinity;

        public MainModule main => new MainModule(this);

        public EmissionModule emission => new EmissionModule(this);

        public ShapeModule shape => new ShapeModule(this);

        // A system that plays on awake counts as started when first looked at.
        private void EnsureState()
        {
            if (mStateKnown)
                return;
            mStateKnown = true;
            if (mPlayOnAwake && gameObject.activeInHierarchy)
            {
                mState = PlayState.Playing;
                mPlayStart = Time.time;
            }
        }

        private float Now => Time.time;

        private bool Emitting
        {
            get
            {
                EnsureState();
                if (mState != PlayState.Playing)
                    return false;
                if (mLoop)
                    return true;
                return (Now - mPlayStart) * mSimulationSpeed < mStartDelay.constant + mDuration;
            }
        }

        // When the last particle was (or is being) emitted.
        private float LastEmitTime
        {
            get
            {
                EnsureState();
                if (mState == PlayState.Playing)
                    return Emitting ? Now : mPlayStart + (mStartDelay.constant + mDuration) / Math.Max(1e-6f, mSimulationSpeed);
                if (mState == PlayState.Paused)
                    return Now;
                return mEmitEnd;
            }
        }

        public bool isPlaying
        {
            get
            {
                EnsureState();
                return mState == PlayState.Playing && IsAlive(false);
            }
        }

        public bool isPaused
        {
            get
            {
                EnsureState();
                return mState == PlayState.Paused;
            }
        }

        public float time
        {
            get
            {
                EnsureState();
                return mState == PlayState.Stopped ? 0f : (Now - mPlayStart) * mSimulationSpeed;
            }
        }

        private ParticleSystem[] Systems(bool withChildren)
        {
            return withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        }

        public void Play()
        {
            Play(true);
        }

        public void Play(bool withChildren)
        {
            foreach (var ps in Systems(withChildren))
            {
                ps.mStateKnown = true;
                if (ps.mState != PlayState.Playing)
                    ps.mPlayStart = Time.time;
                ps.mState = PlayState.Playing;
            }
        }

        public void Pause(bool withChildren = true)
        {
            foreach (var ps in Systems(withChildren))
            {
                ps.mStateKnown = true;
                ps.mState = PlayState.Paused;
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
                ps.mEmitEnd = stopBehavior == ParticleSystemStopBehavior.StopEmitting && ps.mState == PlayState.Playing
                    ? ps.LastEmitTime
                    : float.NegativeInfinity;
                ps.mState = PlayState.Stopped;
            }
        }

        public void Clear(bool withChildren = true)
        {
            foreach (var ps in Systems(withChildren))
                ps.mEmitEnd = float.NegativeInfinity;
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
                if (ps.mState == PlayState.Paused)
                    return true;
                if (ps.Emitting)
                    return true;
                float life = ps.mStartLifetime.constant / Math.Max(1e-6f, ps.mSimulationSpeed);
                if (ps.mEmissionEnabled && Time.time - ps.LastEmitTime < life)
                    return true;
            }
            return false;
        }
    }
}
