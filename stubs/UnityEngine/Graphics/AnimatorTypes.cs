// Stand-in for the Unity engine: AnimatorStateInfo, AnimatorClipInfo, AnimatorControllerParameter(+Type),
// RuntimeAnimatorController (the states and parameters an Animator knows; filled by whoever builds it,
// as no controller assets are read here) and StateMachineBehaviour.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9,
    }

    public class AnimatorControllerParameter
    {
        private string mName = "";

        public string name
        {
            get { return mName; }
            set { mName = value ?? ""; }
        }

        // Set when only the hash of the name is known (a value set by id on an Animator).
        internal int? mHash;

        public int nameHash => mHash ?? Animator.StringToHash(mName);

        public AnimatorControllerParameterType type { get; set; }

        public float defaultFloat { get; set; }

        public int defaultInt { get; set; }

        public bool defaultBool { get; set; }
    }

    public struct AnimatorStateInfo
    {
        internal int mFullPathHash;
        internal int mShortNameHash;
        internal int mTagHash;
        internal float mNormalizedTime;
        internal float mLength;
        internal float mSpeed;
        internal bool mLoop;

        public int nameHash => mFullPathHash;
        public float normalizedTime => mNormalizedTime;
        public float length => mLength;
        public float speed => mSpeed;
        public bool loop => mLoop;
    }

    public struct AnimatorClipInfo
    {
        internal AnimationClip mClip;
        internal float mWeight;

        public AnimationClip clip => mClip;
        public float weight => mWeight;
    }

    /// <summary>One state of a controller layer.</summary>
    public sealed class AnimatorState
    {
        public string name = "";
        public string tag = "";
        public int layer;
        public float speed = 1f;
        public AnimationClip motion;
        public readonly List<StateMachineBehaviour> behaviours = new List<StateMachineBehaviour>();

        public int nameHash => Animator.StringToHash(name);

        public float length => motion != null ? motion.length : 1f;

        public bool loop => motion != null && (motion.wrapMode == WrapMode.Loop || motion.wrapMode == WrapMode.PingPong);
    }

    /// <summary>The controller an Animator runs: layers, states (the first state of a layer is its default) and parameters.</summary>
    public class RuntimeAnimatorController : Object
    {
        public readonly List<AnimatorControllerParameter> parameters = new List<AnimatorControllerParameter>();
        public readonly List<AnimatorState> states = new List<AnimatorState>();
        public int layerCount = 1;
    }

    /// <summary>Script on an animator state: told when the state is entered, updated and left.</summary>
    public abstract class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
    }
}
