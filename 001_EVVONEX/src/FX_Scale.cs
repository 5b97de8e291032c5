/*
 * Start sets this object to startScale. After delay it bounces to scaleTo over duration, and if
 * scaleBack is set it later shrinks to zero.
 */
using UnityEngine;

public class FX_Scale : MonoBehaviour
{
    public float delay;
    public Vector3 scaleTo;
    public Vector3 startScale = Vector3.zero;
    public float duration;
    public bool scaleBack;
    public float delayScaleBack;


    // Use this for initialization
    void Start()
    {
        gameObject.transform.localScale = startScale;
        LeanTween.delayedCall(delay, Scale);
    }

    void Scale()
    {
        if (gameObject == null) return;
        LeanTween.scale(gameObject, scaleTo, duration).setEase(LeanTweenType.easeInBounce);
        if (scaleBack)
        {
            // The shrink is timed from the Scale call, so it begins delayScaleBack seconds after
            // the grow ends. With duration 1 and delayScaleBack 2, it starts at 3 s.
            LeanTween.delayedCall(delayScaleBack + duration, (f) => {LeanTween.scale(gameObject, Vector3.zero, duration).setEase(LeanTweenType.easeInBounce);});
        }
    }
}
