// Stand-in for the Unity engine: UnityEngine.UI.ScrollRect. The normalized positions are computed
// from where the content rectangle lies against the viewport (both in the viewport's space) and
// setting them moves the content; changes invoke onValueChanged. No drag input here.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Nothing moves the content on its own: velocity is stored but never applied, and there is no
    /// elasticity, inertia or clamping. A drag shifts the content by the raw pointer delta, which
    /// is not converted into local space. onValueChanged fires at once on each change, where Unity
    /// reports the change in its late update. When the content is smaller than the view, the
    /// normalized position here is a signed ratio of the gap, while Unity returns 0 or 1.
    /// </summary>
    public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        [Serializable]
        public class ScrollRectEvent : UnityEvent<Vector2>
        {
        }

        private RectTransform mViewport;

        public RectTransform content { get; set; }

        public bool horizontal { get; set; } = true;

        public bool vertical { get; set; } = true;

        public Vector2 velocity { get; set; }

        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();

        public RectTransform viewport
        {
            get { return mViewport; }
            set { mViewport = value; }
        }

        private RectTransform ViewRect => mViewport != null ? mViewport : transform as RectTransform;

        // Content's min corner and size, and the view's min corner and size, along one axis, in the view's space.
        private bool Extents(int axis, out float contentMin, out float contentSize, out float viewMin, out float viewSize)
        {
            contentMin = contentSize = viewMin = viewSize = 0f;
            var view = ViewRect;
            if (content == null || view == null)
                return false;
            Rect vr = view.rect;
            Rect cr = content.rect;
            Vector3 pos = view.InverseTransformPoint(content.position);
            if (axis == 0)
            {
                contentMin = pos.x + cr.x;
                contentSize = cr.width;
                viewMin = vr.x;
                viewSize = vr.width;
            }
            else
            {
                contentMin = pos.y + cr.y;
                contentSize = cr.height;
                viewMin = vr.y;
                viewSize = vr.height;
            }
            return true;
        }

        private float GetNormalized(int axis)
        {
            float cMin, cSize, vMin, vSize;
            if (!Extents(axis, out cMin, out cSize, out vMin, out vSize))
                return 0f;
            float hidden = cSize - vSize;
            if (Math.Abs(hidden) < 1e-4f)
                return vMin > cMin ? 1f : 0f;
            return (vMin - cMin) / hidden;
        }

        private void SetNormalized(int axis, float value)
        {
            float cMin, cSize, vMin, vSize;
            if (!Extents(axis, out cMin, out cSize, out vMin, out vSize))
                return;
            float hidden = cSize - vSize;
            float wantedMin = vMin - value * hidden;
            float delta = wantedMin - cMin;
            if (Math.Abs(delta) < 1e-4f)
                return;
            Vector3 lp = content.localPosition;
            if (axis == 0)
                lp.x += delta;
            else
                lp.y += delta;
            content.localPosition = lp;
            onValueChanged.Invoke(normalizedPosition);
        }

        public float horizontalNormalizedPosition
        {
            get { return GetNormalized(0); }
            set { SetNormalized(0, value); }
        }

        public float verticalNormalizedPosition
        {
            get { return GetNormalized(1); }
            set { SetNormalized(1, value); }
        }

        public Vector2 normalizedPosition
        {
            get { return new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition); }
            set
            {
                horizontalNormalizedPosition = value.x;
                verticalNormalizedPosition = value.y;
            }
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            velocity = Vector2.zero;
        }

        /// <summary>Moves the content by the drag delta along the enabled axes.</summary>
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (content == null || eventData == null)
                return;
            Vector3 lp = content.localPosition;
            if (horizontal)
                lp.x += eventData.delta.x;
            if (vertical)
                lp.y += eventData.delta.y;
            content.localPosition = lp;
            onValueChanged.Invoke(normalizedPosition);
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
        }
    }
}
