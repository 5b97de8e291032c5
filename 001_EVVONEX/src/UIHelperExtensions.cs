using EVVONEX.PELMEVEL.RTS.ProtoData;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Helpers on transforms, rect transforms, scroll rects and UI components used by the dialogs
/// and effects.
/// </summary>
public static class UIHelperExtensions
{
    /// <summary>
    /// Returns the child of parent called name, or null. Only direct children are looked at unless
    /// recursive is set; then the whole hierarchy below parent is searched (MFX_Prefab.FindDeepChild:
    /// direct children first, then depth-first). Inactive children are found too.
    /// </summary>
    public static GameObject Find(this Transform parent, string name, bool recursive = false)
    {
        if (parent == null || name == null)
        {
            return null;
        }

        Transform found = recursive ? parent.FindDeepChild(name) : parent.Find(name);
        return found != null ? found.gameObject : null;
    }

    /// <summary>
    /// Sets the anchors to one of the presets (a corner, an edge middle, the centre, or a stretch
    /// along an edge, an axis or both), then moves the rect by the offsets. With no offsets the
    /// anchored position is kept as it is.
    /// </summary>
    public static void SetAnchor(this RectTransform rect, ProtoDialog.AnchorPresets anchor, float offsetX = 0f, float offsetY = 0f)
    {
        Vector2 min;
        Vector2 max;
        switch (anchor)
        {
            case ProtoDialog.AnchorPresets.TopLeft: min = max = new Vector2(0f, 1f); break;
            case ProtoDialog.AnchorPresets.TopCenter: min = max = new Vector2(0.5f, 1f); break;
            case ProtoDialog.AnchorPresets.TopRight: min = max = new Vector2(1f, 1f); break;
            case ProtoDialog.AnchorPresets.MiddleLeft: min = max = new Vector2(0f, 0.5f); break;
            case ProtoDialog.AnchorPresets.MiddleCenter: min = max = new Vector2(0.5f, 0.5f); break;
            case ProtoDialog.AnchorPresets.MiddleRight: min = max = new Vector2(1f, 0.5f); break;
            case ProtoDialog.AnchorPresets.BottomLeft: min = max = new Vector2(0f, 0f); break;
            case ProtoDialog.AnchorPresets.BottonCenter: min = max = new Vector2(0.5f, 0f); break;
            case ProtoDialog.AnchorPresets.BottomRight: min = max = new Vector2(1f, 0f); break;
            case ProtoDialog.AnchorPresets.BottomStretch: min = new Vector2(0f, 0f); max = new Vector2(1f, 0f); break;
            case ProtoDialog.AnchorPresets.VertStretchLeft: min = new Vector2(0f, 0f); max = new Vector2(0f, 1f); break;
            case ProtoDialog.AnchorPresets.VertStretchRight: min = new Vector2(1f, 0f); max = new Vector2(1f, 1f); break;
            case ProtoDialog.AnchorPresets.VertStretchCenter: min = new Vector2(0.5f, 0f); max = new Vector2(0.5f, 1f); break;
            case ProtoDialog.AnchorPresets.HorStretchTop: min = new Vector2(0f, 1f); max = new Vector2(1f, 1f); break;
            case ProtoDialog.AnchorPresets.HorStretchMiddle: min = new Vector2(0f, 0.5f); max = new Vector2(1f, 0.5f); break;
            case ProtoDialog.AnchorPresets.HorStretchBottom: min = new Vector2(0f, 0f); max = new Vector2(1f, 0f); break;
            case ProtoDialog.AnchorPresets.StretchAll: min = new Vector2(0f, 0f); max = new Vector2(1f, 1f); break;
            default: return;
        }

        rect.anchorMin = min;
        rect.anchorMax = max;
        if (offsetX != 0f || offsetY != 0f)
        {
            rect.anchoredPosition += new Vector2(offsetX, offsetY);
        }
    }

    /// <summary>
    /// Sets the pivot to a corner, an edge middle or the centre of the rect.
    /// </summary>
    public static void SetPivot(this RectTransform rect, ProtoDialog.PivotPresets pivot)
    {
        switch (pivot)
        {
            case ProtoDialog.PivotPresets.TopLeft: rect.pivot = new Vector2(0f, 1f); break;
            case ProtoDialog.PivotPresets.TopCenter: rect.pivot = new Vector2(0.5f, 1f); break;
            case ProtoDialog.PivotPresets.TopRight: rect.pivot = new Vector2(1f, 1f); break;
            case ProtoDialog.PivotPresets.MiddleLeft: rect.pivot = new Vector2(0f, 0.5f); break;
            case ProtoDialog.PivotPresets.MiddleCenter: rect.pivot = new Vector2(0.5f, 0.5f); break;
            case ProtoDialog.PivotPresets.MiddleRight: rect.pivot = new Vector2(1f, 0.5f); break;
            case ProtoDialog.PivotPresets.BottomLeft: rect.pivot = new Vector2(0f, 0f); break;
            case ProtoDialog.PivotPresets.BottomCenter: rect.pivot = new Vector2(0.5f, 0f); break;
            case ProtoDialog.PivotPresets.BottomRight: rect.pivot = new Vector2(1f, 0f); break;
        }
    }

    /// <summary>
    /// The normalized scroll position (0..1 on each axis, y = 0 at the bottom) that brings the
    /// centre of target, a rect inside the scroll content, to the centre of the view, as far as
    /// the content allows. On an axis where the content fits in the view the current position is
    /// returned.
    /// </summary>
    public static Vector2 GetTargetNormalizedPosition(this ScrollRect scroll, RectTransform target)
    {
        Vector2 result = new Vector2(scroll.horizontalNormalizedPosition, scroll.verticalNormalizedPosition);
        RectTransform content = scroll.content;
        if (content == null || target == null)
        {
            return result;
        }

        RectTransform view = scroll.viewport != null ? scroll.viewport : scroll.transform as RectTransform;
        if (view == null)
        {
            return result;
        }

        Rect contentRect = content.rect;
        Rect viewRect = view.rect;
        // The target's centre in the content's own space, measured from the content's corner.
        Vector3 targetCentre = target.TransformPoint(target.rect.center);
        Vector3 local = content.InverseTransformPoint(targetCentre);
        float fromLeft = local.x - contentRect.xMin;
        float fromBottom = local.y - contentRect.yMin;

        float spareWidth = contentRect.width - viewRect.width;
        if (spareWidth > 0f)
        {
            result.x = Mathf.Clamp01((fromLeft - viewRect.width * 0.5f) / spareWidth);
        }

        float spareHeight = contentRect.height - viewRect.height;
        if (spareHeight > 0f)
        {
            result.y = Mathf.Clamp01((fromBottom - viewRect.height * 0.5f) / spareHeight);
        }

        return result;
    }

    /// <summary>
    /// Makes the component's object show a tooltip with the given title and text while it is
    /// pressed (a BFTooltip, added when the object has none).
    /// </summary>
    public static BFTooltip AddTooltip(this Component component, string title, string text)
    {
        BFTooltip tooltip = component.GetComponent<BFTooltip>();
        if (tooltip == null)
        {
            tooltip = component.gameObject.AddComponent<BFTooltip>();
        }

        tooltip.Setup(new BFTooltip.SetupState
        {
            Title = title,
            Subtitle = text
        });
        return tooltip;
    }
}
