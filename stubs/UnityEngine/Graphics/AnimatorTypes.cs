// Stand-in for the Unity engine: AnimatorStateInfo, AnimatorClipInfo, AnimatorControllerParameter(+Type)
// and StateMachineBehaviour. No controller assets are read here, so an Animator has no state or clip to
// report: the infos stay empty.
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
        public int nameHash { get; internal set; }

        public AnimatorControllerParameterType type { get; set; }
    }

    public struct AnimatorStateInfo
    {
        public float normalizedTime { get; }

        /// <summary>The state's length in seconds.</summary>
        public float length { get; }
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; }
    }

    /// <summary>Script on an animator state: told when the state is entered, updated and left.</summary>
    public abstract class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
    }
}
