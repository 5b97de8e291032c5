/*
 * Shows and hides a CanvasGroup by tweening its alpha between HideOpacity and ShowOpacity with
 * LeanTween, and on show grows the scale from an offset back to one. Awake applies the start state
 * from Showing and adds ScaleFromOffset to the scale once. Hide fades only, while SetOut snaps
 * back to hidden at the offset scale so the next Show grows again. Interactivity switches at the
 * start of Show or Hide.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(CanvasGroup))]
public class BFFadeIn : MonoBehaviour
{
    public float Delay = 0;
    public float Length = .2f;

    public float ShowOpacity = 1;
    public float HideOpacity = 0;
    public Vector3 ScaleFromOffset;

    public CanvasGroup CanvasGroup;
    public bool Showing;


    /// <summary>
    /// Runs in the editor to fill CanvasGroup; Awake uses it without a null check.
    /// </summary>
    private void Reset() {
        CanvasGroup = GetComponent<CanvasGroup>();
    }

    void Awake () {
        CanvasGroup.alpha = Showing ? ShowOpacity : HideOpacity;
        ToggleInteractive(Showing);
        transform.localScale += ScaleFromOffset;
    }

    /// <summary>
    /// force replays the fade even when already showing. Any delay above -1, including 0, replaces
    /// Delay.
    /// </summary>
    public void Show(bool force = false, float delay = -1) {
        if ((!force && Showing) || this == null || gameObject == null || CanvasGroup == null) {
            return;
        }
        
        ToggleInteractive(true);

        if (Length > 0) {
            LeanTween.value(gameObject, a => {
                if (CanvasGroup != null) {
                    CanvasGroup.alpha = a;
                }
            }, HideOpacity, ShowOpacity, Length).setDelay(delay > -1 ? delay : Delay);
            // Runs 0.2 s longer than the fade and starts from the current scale: an offset of
            // (-0.2,-0.2,0) on a unit scale tweens from 0.8 to 1.
            LeanTween.value(gameObject, v => {
                transform.localScale = v;
            }, transform.localScale, Vector3.one, Length+.2f).setEase(LeanTweenType.easeOutQuart).setDelay(delay > -1 ? delay : Delay);
        } else {
            CanvasGroup.alpha = 1;
        }

        Showing = true;
    }
    public void Hide(bool force = false, float delay = -1) {
        if ((!force && !Showing) || this == null || gameObject == null || CanvasGroup == null) {
            return;
        }

        ToggleInteractive(false);

        if (Length > 0) {
            LeanTween.value(gameObject, a => {
                if (CanvasGroup != null) {
                    CanvasGroup.alpha = a;
                }
            }, ShowOpacity, HideOpacity, Length).setDelay(delay > -1 ? delay : Delay);
        } else {
            CanvasGroup.alpha = 0;
        }

        Showing = false;
    }
    public void SetOut() {
        if (this == null || gameObject == null || CanvasGroup == null) {
            return;
        }

        Showing = false;
        CanvasGroup.alpha = 0;
        transform.localScale = Vector3.one + ScaleFromOffset;
    }

    private void ToggleInteractive(bool interactive) {
        CanvasGroup.blocksRaycasts = interactive;
        CanvasGroup.interactable = interactive;
    }
}
