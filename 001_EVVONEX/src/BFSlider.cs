/*
 * Tweens a RectTransform's anchored position between fixed ShowPos and HidePos, with separate
 * eases, an optional delay override and a callback when the slide ends. Each slide starts at the
 * opposite end point rather than the current position, so interrupting one jumps there first.
 * Awake snaps to the Showing position when PositionOnStart is set, and OnDestroy cancels the tween
 * by its stored id.
 */
using System;
using UnityEngine;

public class BFSlider : MonoBehaviour
{
    public LeanTweenType ShowTween = LeanTweenType.linear;
    public LeanTweenType HideTween = LeanTweenType.linear;
    public float Delay = 0;
    public float Length = .5f;
    public bool PositionOnStart = true;

    public Vector3 ShowPos;
    public Vector3 HidePos;

    public bool Showing;

    private RectTransform _transform;

    private int _tweenId = -1;

    //Get the current tween
    private LTDescr _tween {
        get {
            return _tweenId != -1 ? LeanTween.description(_tweenId) : null;
        }
    }

    private void Awake() {
        _transform = GetComponent<RectTransform>();
        if (PositionOnStart) {
            SetInitialPosition();
        }
    }

    public void SetInitialPosition () {
        if (this != null && _transform != null) {
            _transform.anchoredPosition = Showing ? ShowPos : HidePos;
        }
    }

    public void Show (Action callback = null, float delayOverride = -1) {
        // _transform is set in Awake, so a call made before it does nothing.
        if (Showing || _transform == null) {
            return;
        }

        if (_tween != null) {
            _tween.cancel();
        }

        // Any delayOverride of 0 or more replaces Delay; the default of -1 keeps it.
        float delay = delayOverride >= 0 ? delayOverride : Delay; 
        _tweenId = LeanTween.value(
            gameObject,
            a => {
                _transform.anchoredPosition = a;
            },
            HidePos,
            ShowPos,
            Length
        ).setEase(ShowTween).setDelay(delay).setOnComplete(()=>{
            if (callback != null) {
                callback();
            }
        }).id;

        Showing = true;
    }

    public void Hide (Action callback = null, float delayOverride = -1) {
        if (!Showing || _transform == null) {
            return;
        }

        if (_tween != null) {
            _tween.cancel();
        }

        float delay = delayOverride >= 0 ? delayOverride : Delay;
        _tweenId = LeanTween.value(
            gameObject,
            a => {
                _transform.anchoredPosition = a;
            },
            ShowPos,
            HidePos,
            Length
        ).setEase(HideTween).setDelay(delay).setOnComplete(()=>{
            if (callback != null) {
                callback();
            }
        }).id;

        Showing = false;
    }

    /// <summary>
    /// Stops the tween from writing to the transform of a destroyed object.
    /// </summary>
    private void OnDestroy () {
        LeanTween.cancel(gameObject, _tweenId);
    }
}
