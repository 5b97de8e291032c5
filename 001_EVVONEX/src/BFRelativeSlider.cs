/*
 * Slides a RectTransform between two anchored positions derived from where it sits. Whichever of
 * show or hide Showing names takes the current position, and the other lies OffsetPos away. Show
 * and Hide each cancel the running slide and tween from the current position, so a reversal
 * mid-slide continues smoothly.
 */
using UnityEngine;

public class BFRelativeSlider : MonoBehaviour
{
    public Vector2 OffsetPos {
        get {
            return _offsetPos;
        }
        // Recomputes both positions from the current one: hidden at (0,0) with an offset of
        // (100,0) gives a show position of (100,0).
        set {
            _offsetPos = value;
            ResetShowAndHide();
        }
    }
    private Vector2 _offsetPos;

    public LeanTweenType Tween = LeanTweenType.easeOutQuart;
    public float Delay = 0;
    public float Length = .5f;

    public bool Showing;

    private RectTransform _transform;

    private Vector2 _showPos;
    private Vector2 _hidePos;

    private int _tweenId = -1;
    
    private LTDescr _tween {
        get {
            return _tweenId != -1 ? LeanTween.description(_tweenId) : null;
        }
    }

    private void Awake() {
        _transform = GetComponent<RectTransform>();
        ResetShowAndHide();
    }

    public void ResetShowAndHide() {
        // Reached through the OffsetPos setter too, which can run before Awake caches the
        // transform.
        if(_transform == null) {
            _transform = GetComponent<RectTransform>();
        }
        if (Showing) {
            _showPos = _transform.anchoredPosition;
            _hidePos = _showPos - OffsetPos;
        } else {
            _hidePos = _transform.anchoredPosition;
            _showPos = _hidePos + OffsetPos;
        }

    }

    public void Show () {
        if (Showing) {
            return;
        }

        // Show reactivates an inactive object; Hide leaves it active.
        if (!gameObject.activeSelf) {
            gameObject.SetActive(true);
        }

        if (_tween != null) {
            _tween.cancel();
        }

        Vector2 from = _transform.anchoredPosition;

        _tweenId = LeanTween.value(
            gameObject,
            a => {
                _transform.anchoredPosition = a;
            },
            from,
            _showPos,
            Length
        ).setEase(Tween).setDelay(Delay).id;

        Showing = true;
    }

    public void Hide () {
        if (!Showing) {
            return;
        }

        if (_tween != null) {
            _tween.cancel();
        }

        Vector2 from = _transform.anchoredPosition;

        _tweenId = LeanTween.value(
            gameObject,
            a => {
                _transform.anchoredPosition = a;
            },
            from,
            _hidePos,
            Length
        ).setEase(Tween).setDelay(Delay).id;

        Showing = false;
    }
}
