// Stand-in for the Unity engine: UnityEngine.EventSystems.EventSystem. Holds the selection and the
// drag threshold; there is no pointer input on this machine, so it raises no events by itself.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> sSystems = new List<EventSystem>();
        private GameObject mSelected;

        /// <summary>The most recently enabled event system.</summary>
        public static EventSystem current => sSystems.Count > 0 ? sSystems[sSystems.Count - 1] : null;

        public int pixelDragThreshold { get; set; } = 10;

        public void SetSelectedGameObject(GameObject selected)
        {
            mSelected = selected;
        }

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            mSelected = selected;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            sSystems.Remove(this);
            sSystems.Add(this);
        }

        protected override void OnDisable()
        {
            sSystems.Remove(this);
            base.OnDisable();
        }
    }
}
