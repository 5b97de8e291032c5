/*
 * Slides and fades a UI element in or out with LeanTween, and can spin it. ShowFx or SetFx must
 * run first, because they cache the RectTransform and CanvasGroup that HideFx and Update need.
 * Each call returns early while the object is inactive.
 */
using UnityEngine;

public class FX_ScreenFx : MonoBehaviour
{
    public Vector3 showPosition;
    public Vector3 hidePosition;
    private RectTransform rect;
    private CanvasGroup canvas;

    public bool rotation;

    public void ShowFx(float showTime = 1)
    {
        if (gameObject == null || !gameObject.activeInHierarchy) return;
        // The cast throws unless this object has a RectTransform, so the component belongs on a UI
        // element.
        rect = (RectTransform) gameObject.transform;
        canvas = rect.GetComponent<CanvasGroup>();
        LeanTween.move(rect, showPosition, showTime).setEase(LeanTweenType.easeOutQuart);
        // Alpha reaches 1 at 80% of showTime. With showTime 1 the element is fully opaque at 0.8 s
        // and keeps moving until 1 s.
        LeanTween.value(rect.gameObject, 0, 1, showTime * 0.8f).setOnUpdate(
            (float opacity) =>
            {
                if (gameObject == null || canvas == null) return;
                canvas.alpha = opacity;
            });
    }

    public void SetFx()
    {
        if (gameObject == null || !gameObject.activeInHierarchy) return;
        rect = (RectTransform) gameObject.transform;
        canvas = rect.GetComponent<CanvasGroup>();
        if (rect != null)
        {
            rect.localPosition = showPosition;
        }
        if (canvas != null)
        {
            canvas.alpha = 1f;
        }
    }

    public void HideFx(float hideTime)
    {
        if (gameObject == null || !gameObject.activeInHierarchy || rect == null) return;
        LeanTween.move(rect, hidePosition, hideTime).setEase(LeanTweenType.easeOutQuart);
        LeanTween.value(rect.gameObject, 1, 0, hideTime * 0.8f).setOnUpdate(
            (float opacity) =>
            {
                if (gameObject == null || canvas == null) return;
                canvas.alpha = opacity;
            });
    }


    void Update()
    {
        if (rotation == false) return;
        if (gameObject == null || !gameObject.activeInHierarchy || rect==null) return;
        // 5/2 gives 2.5 degrees per second about Z. It uses unscaled time, so it keeps turning
        // when the time scale is zero.
        rect.Rotate(new Vector3(0, 0, 5f/2) * Time.unscaledDeltaTime);
    }
}
