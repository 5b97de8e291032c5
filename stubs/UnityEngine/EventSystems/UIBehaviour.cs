// Stand-in for the Unity engine: UnityEngine.EventSystems.UIBehaviour, base of the UI components.
// Its messages are protected virtual so UI classes (and the project's) override them; the engine's
// frame loop calls them like any MonoBehaviour message.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }

        /// <summary>True when the component is enabled and its GameObject active in the hierarchy.</summary>
        public virtual bool IsActive()
        {
            return isActiveAndEnabled;
        }
    }
}
