/*
 * Fades a CanvasGroup between HideOpacity and ShowOpacity, keeping the id of its running tween so
 * each new fade cancels the last one. The group is cached in Awake and the start alpha from
 * Showing is applied in Start, so a Showing value set before Start is honoured. Show switches
 * interactivity at once, while Hide switches it only when its fade ends. SetShowing and SetHidden
 * snap alpha to 1 or 0 without touching the tween or interactivity.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(CanvasGroup))]
public class BFFader : MonoBehaviour
{
    public float Delay = 0;
    public float Length = .5f;

    public float ShowOpacity = 1;
    public float HideOpacity = 0;

    public bool Showing = false;

    private CanvasGroup _canvasGroup;

    private int _tweenId = -1;

    private void Awake () {
        _canvasGroup = GetComponent<CanvasGroup>();
    }

    void Start () {
        _canvasGroup.alpha = Showing ? ShowOpacity : HideOpacity;
        ToggleInteractive(Showing);
    }

    /// <summary>
    /// interactiveOverride lets a shown group stay non-interactive.
    /// </summary>
    public void Show (bool interactiveOverride = true) {
        if (Showing || this == null || gameObject == null || _canvasGroup == null) {
            return;
        }

        ToggleInteractive(interactiveOverride);

        if (Length > 0)
        {
            // Cancelling here stops a half-finished opposite fade from overwriting alpha.
            if (_tweenId != -1)
            {
                LTDescr t = LeanTween.description(_tweenId);
                if(t != null)
                    t.cancel();
            }
            _tweenId = LeanTween.value(gameObject, a => {
                if (_canvasGroup != null) {
                    _canvasGroup.alpha = a;
                }
            }, HideOpacity, ShowOpacity, Length).setDelay(Delay).id;
        } else {
            _canvasGroup.alpha = 1;
        }

        Showing = true;
    }   

    public void SetShowing()
    {
        Showing = true;
        if (_canvasGroup != null)
        {
            _canvasGroup.alpha = 1;
        }
    }

    public void Hide (bool interactiveOverride = false) {
        if (!Showing || this == null || gameObject == null || _canvasGroup == null) {
            return;
        }
        if (Length > 0) {
            if (_tweenId != -1)
            {
                LTDescr t = LeanTween.description(_tweenId);
                if (t != null)
                    t.cancel();
            }
            // interactiveOverride is applied only on completion, so the group stays clickable
            // while it fades out.
            _tweenId = LeanTween.value(gameObject, a => {
                if (_canvasGroup != null) {
                    _canvasGroup.alpha = a;
                }
            }, ShowOpacity, HideOpacity, Length).setDelay(Delay).setOnComplete(()=>{
                ToggleInteractive(interactiveOverride);
            }).id;
        } else {
            _canvasGroup.alpha = 0;
            ToggleInteractive(interactiveOverride);
        }

        Showing = false;
    }

    public void SetHidden()
    {        
        Showing = false;
        if (_canvasGroup != null)
        {
            _canvasGroup.alpha = 0;
        }        
    }

    private void ToggleInteractive (bool interactive) {
        _canvasGroup.blocksRaycasts = interactive;
        _canvasGroup.interactable = interactive;
    }
}
