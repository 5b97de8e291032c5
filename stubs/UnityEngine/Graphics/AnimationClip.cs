// Stand-in for the Unity engine: AnimationClip, AnimationEvent, WrapMode, AnimationBlendMode.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode
    {
        Default = 0,
        Once = 1,
        Clamp = 1,
        Loop = 2,
        PingPong = 4,
        ClampForever = 8,
    }

    public enum AnimationBlendMode
    {
        Blend = 0,
        Additive = 1,
    }

    public sealed class AnimationEvent
    {
        public string functionName { get; set; } = "";
        public float time { get; set; }
    }

    /// <summary>A clip: its length, wrap mode and events (no curves are kept).</summary>
    public sealed class AnimationClip : Object
    {
        private readonly List<AnimationEvent> mEvents = new List<AnimationEvent>();

        /// <summary>
        /// This length can be set here and defaults to one second; in Unity a clip's length is
        /// read-only and follows its curves.
        /// </summary>
        public float length { get; set; } = 1f;

        public WrapMode wrapMode { get; set; } = WrapMode.Default;

        public bool legacy { get; set; }

        public AnimationEvent[] events
        {
            get { return mEvents.ToArray(); }
            set
            {
                mEvents.Clear();
                if (value != null)
                    mEvents.AddRange(value);
                mEvents.Sort((a, b) => a.time.CompareTo(b.time));
            }
        }
    }
}
