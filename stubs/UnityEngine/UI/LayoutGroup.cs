// Stand-in for the Unity engine: UnityEngine.UI.LayoutGroup, HorizontalOrVerticalLayoutGroup,
// HorizontalLayoutGroup, VerticalLayoutGroup. A group lays out its active children in a row or
// column (padding, spacing, child size control, alignment on the cross axis) when the layout is
// rebuilt (LayoutRebuilder.ForceRebuildLayoutImmediate).
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Children are laid out only when LayoutRebuilder.ForceRebuildLayoutImmediate reaches the
    /// group, not whenever Unity would mark the layout dirty. Sizing reads preferred sizes alone:
    /// flexible sizes are ignored, and leftover space under force-expand is shared equally. When
    /// the row is too long, children keep their preferred sizes and overflow instead of shrinking
    /// toward their minimum sizes. Where force-expand is on but the group does not control the
    /// child's size, the leftover space widens the gaps between children rather than the slots they
    /// are aligned in.
    /// </summary>
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);

        public TextAnchor childAlignment { get; set; } = TextAnchor.UpperLeft;

        protected RectTransform rectTransform => transform as RectTransform;

        /// <summary>The active children that take part in the layout.</summary>
        protected List<RectTransform> rectChildren
        {
            get
            {
                var list = new List<RectTransform>();
                var t = transform;
                for (int i = 0; i < t.childCount; i++)
                {
                    var child = t.GetChild(i) as RectTransform;
                    if (child == null || !child.gameObject.activeInHierarchy)
                        continue;
                    var le = child.GetComponent<LayoutElement>();
                    if (le != null && le.enabled && le.ignoreLayout)
                        continue;
                    list.Add(child);
                }
                return list;
            }
        }

        /// <summary>The size the group wants along an axis (0 = horizontal, 1 = vertical).</summary>
        public abstract float GetPreferredSize(int axis);

        /// <summary>Places the children.</summary>
        public abstract void SetLayout();
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }

        public bool childForceExpandWidth { get; set; } = true;

        public bool childForceExpandHeight { get; set; } = true;

        public bool childControlWidth { get; set; } = true;

        public bool childControlHeight { get; set; } = true;

        protected abstract bool IsVertical { get; }

        private bool Controls(int axis)
        {
            return axis == 0 ? childControlWidth : childControlHeight;
        }

        private bool Expands(int axis)
        {
            return axis == 0 ? childForceExpandWidth : childForceExpandHeight;
        }

        private float ChildSize(RectTransform child, int axis)
        {
            return Controls(axis) ? LayoutRebuilder.GetPreferredSize(child, axis) : (axis == 0 ? child.rect.width : child.rect.height);
        }

        public override float GetPreferredSize(int axis)
        {
            var children = rectChildren;
            int main = IsVertical ? 1 : 0;
            float pad = axis == 0 ? padding.left + padding.right : padding.top + padding.bottom;
            float total = 0f;
            foreach (var c in children)
            {
                float s = ChildSize(c, axis);
                total = axis == main ? total + s : Mathf.Max(total, s);
            }
            if (axis == main && children.Count > 1)
                total += spacing * (children.Count - 1);
            return pad + total;
        }

        public override void SetLayout()
        {
            var rt = rectTransform;
            if (rt == null)
                return;
            var children = rectChildren;
            int main = IsVertical ? 1 : 0;
            int cross = 1 - main;
            Rect r = rt.rect;
            float mainAvail = (main == 0 ? r.width - padding.left - padding.right : r.height - padding.top - padding.bottom);
            float crossAvail = (cross == 0 ? r.width - padding.left - padding.right : r.height - padding.top - padding.bottom);

            var sizes = new float[children.Count];
            float used = 0f;
            for (int i = 0; i < children.Count; i++)
            {
                sizes[i] = ChildSize(children[i], main);
                used += sizes[i];
            }
            if (children.Count > 1)
                used += spacing * (children.Count - 1);
            float extra = mainAvail - used;
            float grow = 0f, gap = spacing;
            if (extra > 0f && Expands(main) && children.Count > 0)
            {
                if (Controls(main))
                    grow = extra / children.Count;
                else if (children.Count > 1)
                    gap += extra / (children.Count - 1);
                extra = 0f;
            }

            // Alignment along the main axis for the space left.
            int col = (int)childAlignment % 3, row = (int)childAlignment / 3;
            float mainAlign = main == 0 ? col * 0.5f : row * 0.5f;
            float crossAlign = cross == 0 ? col * 0.5f : row * 0.5f;
            float pos = (main == 0 ? padding.left : padding.top) + Mathf.Max(0f, extra) * mainAlign;

            for (int i = 0; i < children.Count; i++)
            {
                var c = children[i];
                float size = sizes[i] + grow;
                float crossSize = Controls(cross) && Expands(cross) ? crossAvail : ChildSize(c, cross);
                float crossInset = (cross == 0 ? padding.left : padding.top) + (crossAvail - crossSize) * crossAlign;
                if (main == 0)
                {
                    c.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, pos, size);
                    c.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, crossInset, crossSize);
                }
                else
                {
                    c.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, pos, size);
                    c.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, crossInset, crossSize);
                }
                pos += size + gap;
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected override bool IsVertical => false;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected override bool IsVertical => true;
    }
}
