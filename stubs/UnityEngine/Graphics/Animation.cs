// Stand-in for the Unity engine: the legacy Animation component and AnimationState. Clips are
// played on the engine clock (Time.time): a state is playing until its clip's length has passed,
// unless it loops. Nothing is posed.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Serializable]
    public sealed class AnimationState
    {
        // Copied field by field when the Animation is cloned (the owner then maps to the clone).
        internal Animation Owner;
        private float mTime;
        private float mTimeSetAt;
        private bool mEnabled;

        private AnimationState()
        {
        }

        internal AnimationState(Animation owner, AnimationClip clip, string name)
        {
            Owner = owner;
            this.clip = clip;
            this.name = name;
            wrapMode = clip != null ? clip.wrapMode : WrapMode.Default;
        }

        public AnimationClip clip { get; private set; }

        public string name { get; set; }

        public float speed { get; set; } = 1f;

        public float weight { get; set; }

        public int layer { get; set; }

        public WrapMode wrapMode { get; set; }

        public AnimationBlendMode blendMode { get; set; }

        public float length => clip != null ? clip.length : 0f;

        public bool enabled
        {
            get { return mEnabled; }
            set
            {
                if (value != mEnabled)
                {
                    float now = time; // freeze (or restart) the clock at the current play time
                    time = now;
                }
                mEnabled = value;
            }
        }

        /// <summary>The play time, running on with Time.time while the state is enabled.</summary>
        public float time
        {
            get { return mEnabled ? mTime + (Time.time - mTimeSetAt) * speed : mTime; }
            set
            {
                mTime = value;
                mTimeSetAt = Time.time;
            }
        }

        /// <summary>Still playing: enabled and, unless it loops, not past the clip's end.</summary>
        internal bool IsPlaying
        {
            get
            {
                if (!mEnabled)
                    return false;
                var wrap = wrapMode == WrapMode.Default ? Owner.wrapMode : wrapMode;
                if (wrap == WrapMode.Loop || wrap == WrapMode.PingPong || wrap == WrapMode.ClampForever)
                    return true;
                if (time < length)
                    return true;
                enabled = false;
                return false;
            }
        }

        public static implicit operator bool(AnimationState state)
        {
            return state != null;
        }
    }

    public sealed class Animation : Behaviour
    {
        private List<AnimationState> mStates = new List<AnimationState>();

        public WrapMode wrapMode { get; set; } = WrapMode.Default;

        public AnimationState this[string name]
        {
            get
            {
                foreach (var s in mStates)
                {
                    if (s.name == name)
                        return s;
                }
                return null;
            }
        }

        public bool isPlaying
        {
            get
            {
                foreach (var s in mStates)
                {
                    if (s.IsPlaying)
                        return true;
                }
                return false;
            }
        }

        public AnimationClip GetClip(string name)
        {
            var s = this[name];
            return s != null ? s.clip : null;
        }

        /// <summary>Starts the named state from 0 and stops the others on its layer.</summary>
        public bool Play(string animation)
        {
            var target = this[animation];
            if (target == null)
                return false;
            foreach (var s in mStates)
            {
                if (s != target && s.layer == target.layer)
                    s.enabled = false;
            }
            target.time = 0f;
            target.weight = 1f;
            target.enabled = true;
            return true;
        }

        /// <summary>Fades are not blended here: the named state plays at once, the others on its layer stop.</summary>
        public void CrossFade(string animation, float fadeLength = 0.3f)
        {
            var target = this[animation];
            if (target == null)
                return;
            foreach (var s in mStates)
            {
                if (s != target && s.layer == target.layer)
                    s.enabled = false;
            }
            if (!target.enabled)
                target.time = 0f;
            target.weight = 1f;
            target.enabled = true;
        }
    }
}
