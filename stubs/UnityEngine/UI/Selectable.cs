// Stand-in for the Unity engine: UnityEngine.UI.Selectable, the base of interactive UI controls.
// Keeps the interactable flag (honouring parent CanvasGroups), the target graphic and the colour
// block; pointer events come from whoever sends them (no input device here).
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler
    {
        private bool mInteractable = true;
        private Graphic mTargetGraphic;

        public bool interactable
        {
            get { return mInteractable; }
            set { mInteractable = value; }
        }

        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;

        /// <summary>The graphic the control tints; when unset, a Graphic on the same object.</summary>
        public Graphic targetGraphic
        {
            get
            {
                if (mTargetGraphic == null && this != null)
                    mTargetGraphic = GetComponent<Graphic>();
                return mTargetGraphic;
            }
            set { mTargetGraphic = value; }
        }

        public Image image
        {
            get { return targetGraphic as Image; }
            set { targetGraphic = value; }
        }

        /// <summary>Interactable, and not switched off by an enclosing CanvasGroup.</summary>
        public virtual bool IsInteractable()
        {
            if (!mInteractable)
                return false;
            var groups = new List<CanvasGroup>();
            for (Transform t = transform; t != null; t = t.parent)
            {
                t.GetComponents(groups);
                bool stop = false;
                foreach (var g in groups)
                {
                    if (g.enabled && !g.interactable)
                        return false;
                    if (g.ignoreParentGroups)
                        stop = true;
                }
                if (stop)
                    break;
            }
            return true;
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData != null && eventData.button != PointerEventData.InputButton.Left)
                return;
            if (IsInteractable() && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
        }

        public virtual void OnPointerUp(PointerEventData eventData)
        {
        }

        public virtual void OnPointerEnter(PointerEventData eventData)
        {
        }

        public virtual void OnPointerExit(PointerEventData eventData)
        {
        }

        public virtual void Select()
        {
            if (EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(gameObject);
        }
    }
}
