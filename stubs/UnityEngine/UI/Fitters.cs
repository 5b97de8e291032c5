// Stand-in for the Unity engine: UnityEngine.UI.ContentSizeFitter and AspectRatioFitter.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// ContentSizeFitter sizes its rect only when a layout rebuild calls SetLayout, and
    /// AspectRatioFitter only when its mode or ratio is set or it is enabled, whereas Unity's
    /// fitters also react to rect size changes. For FitInParent and EnvelopeParent this stub
    /// anchors the rect at the parent's centre with an absolute size, where Unity stretches the
    /// anchors across the parent and sets a size delta.
    /// </summary>
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode
        {
            Unconstrained = 0,
            MinSize = 1,
            PreferredSize = 2,
        }

        public FitMode horizontalFit { get; set; } = FitMode.Unconstrained;

        public FitMode verticalFit { get; set; } = FitMode.Unconstrained;

        /// <summary>Sizes the rect to its content's min or preferred size on the fitted axes.</summary>
        public virtual void SetLayout()
        {
            var rt = transform as RectTransform;
            if (rt == null)
                return;
            Fit(rt, 0, horizontalFit);
            Fit(rt, 1, verticalFit);
        }

        private static void Fit(RectTransform rt, int axis, FitMode mode)
        {
            if (mode == FitMode.Unconstrained)
                return;
            float size = mode == FitMode.MinSize ? LayoutRebuilder.GetMinSize(rt, axis) : LayoutRebuilder.GetPreferredSize(rt, axis);
            rt.SetSizeWithCurrentAnchors(axis == 0 ? RectTransform.Axis.Horizontal : RectTransform.Axis.Vertical, size);
        }
    }

    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode
        {
            None = 0,
            WidthControlsHeight = 1,
            HeightControlsWidth = 2,
            FitInParent = 3,
            EnvelopeParent = 4,
        }

        private AspectMode mMode;
        private float mRatio = 1f;

        public AspectMode aspectMode
        {
            get { return mMode; }
            set { mMode = value; UpdateRect(); }
        }

        public float aspectRatio
        {
            get { return mRatio; }
            set { mRatio = value; UpdateRect(); }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            UpdateRect();
        }

        /// <summary>Sizes the rect to keep the aspect ratio, as the mode says.</summary>
        private void UpdateRect()
        {
            if (this == null || !isActiveAndEnabled || mRatio <= 0f)
                return;
            var rt = transform as RectTransform;
            if (rt == null)
                return;
            Rect r = rt.rect;
            switch (mMode)
            {
                case AspectMode.WidthControlsHeight:
                    rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, r.width / mRatio);
                    break;
                case AspectMode.HeightControlsWidth:
                    rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, r.height * mRatio);
                    break;
                case AspectMode.FitInParent:
                case AspectMode.EnvelopeParent:
                {
                    var parent = rt.parent as RectTransform;
                    if (parent == null)
                        return;
                    Rect p = parent.rect;
                    float w = p.width, h = p.height;
                    bool widthLimited = (h * mRatio < w) == (mMode == AspectMode.FitInParent);
                    if (widthLimited)
                        w = h * mRatio;
                    else
                        h = w / mRatio;
                    rt.anchorMin = new Vector2(0.5f, 0.5f);
                    rt.anchorMax = new Vector2(0.5f, 0.5f);
                    rt.anchoredPosition = Vector2.zero;
                    rt.sizeDelta = new Vector2(w, h);
                    break;
                }
            }
        }
    }
}
