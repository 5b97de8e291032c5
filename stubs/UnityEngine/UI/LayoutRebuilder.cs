// Stand-in for the Unity engine: UnityEngine.UI.LayoutRebuilder. Rebuilding a layout root sizes its
// content size fitters and lays out its layout groups, children first (their preferred sizes feed
// their parents').
namespace UnityEngine.UI
{
    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null)
                return;
            Rebuild(layoutRoot);
        }

        private static void Rebuild(RectTransform rt)
        {
            for (int i = 0; i < rt.childCount; i++)
            {
                var child = rt.GetChild(i) as RectTransform;
                if (child != null && child.gameObject.activeInHierarchy)
                    Rebuild(child);
            }
            var fitter = rt.GetComponent<ContentSizeFitter>();
            if (fitter != null && fitter.enabled)
                fitter.SetLayout();
            var group = rt.GetComponent<LayoutGroup>();
            if (group != null && group.enabled)
                group.SetLayout();
        }

        /// <summary>The preferred size of a rect along an axis (0 = horizontal, 1 = vertical):
        /// its LayoutElement's, else its layout group's, else its text's, else 0.</summary>
        internal static float GetPreferredSize(RectTransform rt, int axis)
        {
            var le = rt.GetComponent<LayoutElement>();
            if (le != null && le.enabled)
            {
                float p = axis == 0 ? le.preferredWidth : le.preferredHeight;
                float m = axis == 0 ? le.minWidth : le.minHeight;
                if (p >= 0f || m >= 0f)
                    return Mathf.Max(p, m);
            }
            var group = rt.GetComponent<LayoutGroup>();
            if (group != null && group.enabled)
                return group.GetPreferredSize(axis);
            var text = rt.GetComponent<Text>();
            if (text != null && text.enabled)
                return axis == 0 ? text.preferredWidth : text.preferredHeight;
            var image = rt.GetComponent<Image>();
            if (image != null && image.enabled && image.sprite != null)
                return axis == 0 ? image.sprite.rect.width : image.sprite.rect.height;
            return 0f;
        }

        internal static float GetMinSize(RectTransform rt, int axis)
        {
            var le = rt.GetComponent<LayoutElement>();
            if (le != null && le.enabled)
                return Mathf.Max(0f, axis == 0 ? le.minWidth : le.minHeight);
            return 0f;
        }
    }
}
