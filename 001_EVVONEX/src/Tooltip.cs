using EVVONEX.Anvil;
using TMPro;
using UnityEngine;

/// <summary>
/// A pop-up with a title and a body, placed on screen next to the object it explains (a UI element,
/// or a world object seen through the active camera) and kept inside the screen. Showing fades and
/// scales it in, Hide fades and scales it out. The prefab sets the texts and the animation values.
/// </summary>
public class Tooltip : MonoBehaviour
{
    public TextMeshProUGUI Title;
    public TextMeshProUGUI Body;

    public float alphaStart = 0f;
    public float alphaEnd = 1f;
    public float scaleStart = 0.8f;
    public float scaleEnd = 1f;
    public float animationTime = 0.2f;

    /// <summary>
    /// Screen pixels between the tooltip and the object it points at.
    /// </summary>
    public float Margin = 10f;

    /// <summary>
    /// The object the tooltip explains; null while nothing is shown.
    /// </summary>
    [HideInInspector]
    public GameObject ObjectAttached;

    /// <summary>
    /// Camera of a world-space canvas the attached object is on; null for a screen-space UI
    /// element.
    /// </summary>
    [HideInInspector]
    public Camera WorldSpaceUICamera;

    /// <summary>
    /// The attached object is a world object (building, unit) seen through the game camera.
    /// </summary>
    [HideInInspector]
    public bool IsWorld;

    /// <summary>
    /// Place the tooltip beside the object instead of above or below it.
    /// </summary>
    [HideInInspector]
    public bool IsSide;

    /// <summary>
    /// Measure from the edges of the attached UI element rather than from its pivot.
    /// </summary>
    [HideInInspector]
    public bool AtExtents;

    [HideInInspector]
    public bool IsHiding;

    public void Show(string title, string body, GameObject objectToAttach, bool isWorld = false,
        TextAlignmentOptions alignment = TextAlignmentOptions.Center, bool isSide = false,
        Camera worldSpaceUICam = null, bool atExtents = false)
    {
        if (Title != null)
        {
            Title.text = title ?? string.Empty;
            Title.gameObject.SetActive(!string.IsNullOrEmpty(title));
        }
        if (Body != null)
        {
            Body.text = body ?? string.Empty;
            Body.alignment = alignment;
        }

        ObjectAttached = objectToAttach;
        IsWorld = isWorld;
        IsSide = isSide;
        WorldSpaceUICamera = worldSpaceUICam;
        AtExtents = atExtents;

        // Without a target the whole tooltip parent is hidden.
        if (ObjectAttached == null)
        {
            transform.parent.gameObject.SetActive(false);
            return;
        }

        transform.parent.gameObject.SetActive(true);
        gameObject.SetActive(true);

        gameObject.transform.position = IsSide ? GetClosestOnScreenPositionSide() : GetClosestOnScreenPosition();

        // Cancels any running hide tween so its completion cannot deactivate the tooltip just
        // shown.
        LeanTween.cancel(gameObject);
        CanvasGroup group = GetComponent<CanvasGroup>();
        if (group != null)
        {
            group.alpha = alphaStart;
            LeanTween.value(gameObject, a =>
            {
                group.alpha = a;
            }, alphaStart, alphaEnd, animationTime).setEase(LeanTweenType.easeInOutQuart);
        }
        transform.localScale = new Vector3(scaleStart, scaleStart, 1f);
        LeanTween.value(gameObject, a =>
        {
            transform.localScale = new Vector3(a, a, 1f);
        }, scaleStart, scaleEnd, animationTime).setEase(LeanTweenType.easeInOutQuart);
        IsHiding = false;
    }

    public void Hide()
    {
        // Inactive objects cannot run tweens, so hiding an already hidden tooltip is skipped.
        if (!gameObject.activeInHierarchy || IsHiding)
        {
            return;
        }

        IsHiding = true;
        LeanTween.cancel(gameObject);
        CanvasGroup group = GetComponent<CanvasGroup>();
        if (group != null)
        {
            LeanTween.value(gameObject, a =>
            {
                group.alpha = a;
            }, alphaEnd, alphaStart, animationTime).setEase(LeanTweenType.easeInOutQuart);
        }
        LeanTween.value(gameObject, a =>
        {
            transform.localScale = new Vector3(a, a, 1f);
        }, scaleEnd, scaleStart, animationTime).setEase(LeanTweenType.easeInOutQuart).setOnComplete(() =>
        {
            IsHiding = false;
            ObjectAttached = null;
            gameObject.SetActive(false);
        });
    }

    /// <summary>
    /// Screen position for the tooltip's centre above the attached object, or below it when there
    /// is no room above, pushed sideways to stay on screen.
    /// </summary>
    public Vector3 GetClosestOnScreenPosition()
    {
        Vector2 size = GetOwnScreenSize();
        Vector2 targetHalf = GetAttachedScreenHalfSize();
        Vector3 target = GetAttachedScreenPosition();

        float above = target.y + targetHalf.y + Margin + size.y * 0.5f;
        float below = target.y - targetHalf.y - Margin - size.y * 0.5f;
        float y = (above + size.y * 0.5f <= Screen.height || below - size.y * 0.5f < 0f) ? above : below;

        return ClampToScreen(new Vector3(target.x, y, 0f), size);
    }

    /// <summary>
    /// Screen position for the tooltip's centre right of the attached object, or left of it when
    /// there is no room on the right, pushed up or down to stay on screen.
    /// </summary>
    public Vector3 GetClosestOnScreenPositionSide()
    {
        Vector2 size = GetOwnScreenSize();
        Vector2 targetHalf = GetAttachedScreenHalfSize();
        Vector3 target = GetAttachedScreenPosition();

        float right = target.x + targetHalf.x + Margin + size.x * 0.5f;
        float left = target.x - targetHalf.x - Margin - size.x * 0.5f;
        float x = (right + size.x * 0.5f <= Screen.width || left - size.x * 0.5f < 0f) ? right : left;

        return ClampToScreen(new Vector3(x, target.y, 0f), size);
    }

    private Vector3 ClampToScreen(Vector3 position, Vector2 size)
    {
        float halfW = Mathf.Min(size.x * 0.5f, Screen.width * 0.5f);
        float halfH = Mathf.Min(size.y * 0.5f, Screen.height * 0.5f);
        position.x = Mathf.Clamp(position.x, halfW, Screen.width - halfW);
        position.y = Mathf.Clamp(position.y, halfH, Screen.height - halfH);
        return position;
    }

    /// <summary>
    /// The tooltip's own size in screen pixels at its full scale.
    /// </summary>
    private Vector2 GetOwnScreenSize()
    {
        RectTransform rt = transform as RectTransform;
        if (rt == null)
        {
            return Vector2.zero;
        }

        Vector2 size = Vector2.Scale(rt.rect.size, rt.lossyScale);
        float current = transform.localScale.x;
        if (current > 0f && scaleEnd > 0f)
        {
            size *= scaleEnd / current;
        }
        return size;
    }

    /// <summary>
    /// Half the attached UI element's size in screen pixels when measuring from its edges; zero for
    /// world objects or when measuring from the pivot.
    /// </summary>
    private Vector2 GetAttachedScreenHalfSize()
    {
        if (!AtExtents || IsWorld || ObjectAttached == null)
        {
            return Vector2.zero;
        }

        RectTransform rt = ObjectAttached.transform as RectTransform;
        if (rt == null)
        {
            return Vector2.zero;
        }

        return Vector2.Scale(rt.rect.size, rt.lossyScale) * 0.5f;
    }

    /// <summary>
    /// Where the attached object is on screen, in pixels.
    /// </summary>
    private Vector3 GetAttachedScreenPosition()
    {
        if (ObjectAttached == null)
        {
            return new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        }

        Vector3 worldPosition = ObjectAttached.transform.position;

        if (WorldSpaceUICamera != null)
        {
            return UIHelpers.WorldToScreenPoint(WorldSpaceUICamera, worldPosition);
        }

        if (IsWorld)
        {
            Camera camera = null;
            if (Anvil.ActiveUX != null && Anvil.ActiveUX.TerrainVisual != null)
            {
                camera = Anvil.ActiveUX.TerrainVisual.ActiveCamera;
            }
            if (camera == null)
            {
                camera = Camera.main;
            }
            if (camera != null)
            {
                return UIHelpers.WorldToScreenPoint(camera, worldPosition);
            }
        }

        // A screen-space overlay element's position is already in screen pixels.
        return new Vector3(worldPosition.x, worldPosition.y, 0f);
    }
}
