/*
 * Pops a transform in with a scale tween from StartSize to LandSize plus a random tilt that swings
 * out and back, and shrinks and tilts it out on hide. Show and Hide each start LeanTween value
 * tweens on this GameObject and drive an optional BFFader on the same object alongside them. Awake
 * caches that fader and can preset the start scale, so the object stays at StartSize until Show
 * runs.
 */
using UnityEngine;
using System;

public class BF3DSlam : MonoBehaviour {

    public Vector3 StartSize;
    public Vector3 LandSize = Vector3.one;
    public float Delay;
    public float SlamTime = 0.3f;
    public Vector2 WobbleMin = new Vector2(-30f, -30f);
    public Vector2 WobbleMax = new Vector2(30f, 30f);
    public bool SetOnAwake = true;



    BFFader _fader;

	void Awake () {
        _fader = GetComponent<BFFader>();
        if (SetOnAwake)
        {
            transform.localScale = StartSize;
        }
	}

    public void Show(Action callback = null)
    {
        if (_fader != null)
            _fader.Show(true);

        // Activation happens inside the step callback, so it waits for Delay rather than happening
        // at the moment Show is called.
        LeanTween.value(gameObject, (Vector3 a) => {
            if (!gameObject.activeInHierarchy)
            {
                gameObject.SetActive(true);
            }
            transform.localScale = a;
        }, StartSize, LandSize, SlamTime).setDelay(Delay).setEase(LeanTweenType.easeOutBack).setOnComplete(callback);

        Vector3 offset = GetOffsets();
        LeanTween.value(gameObject, (Vector3 r) => {
            transform.eulerAngles = r;
        }, Vector3.zero, offset, 0.2f).setDelay(0.05f).setEase(LeanTweenType.easeInBack).setOnComplete(() => {
            LeanTween.value(gameObject, (Vector3 r) => {
                transform.eulerAngles = r;
            }, offset, Vector3.zero, 0.3f).setEase(LeanTweenType.easeOutBack);
        });
    }

    public void Hide()
    {
        Hide(Vector3.zero);
    }

    public void Hide(Vector3 hiddenSize)
    {
        if (_fader != null)
            _fader.Hide(false);

        LeanTween.value(gameObject, (Vector3 a) => {
            transform.localScale = a;
        }, LandSize, hiddenSize, 0.3f).setEase(LeanTweenType.easeInBack).setDelay(Delay);

        LeanTween.value(gameObject, (Vector3 r) => {
            transform.eulerAngles = r;
        }, Vector3.one, GetOffsets(), 0.5f).setEase(LeanTweenType.easeOutBack);
    }

    Vector3 GetOffsets()
    {
        float x = UnityEngine.Random.Range(WobbleMin.x, WobbleMax.x);
        float relX = x / 2;
        x = x > 0 ?
            Math.Max(relX, x) :
            Math.Min(-relX, x);

        float y = UnityEngine.Random.Range(WobbleMin.y, WobbleMax.y);
        float relY = y / 2;
        y = y > 0 ?
            Math.Max(relY, y) :
            Math.Min(-relY, y);

        return new Vector3(x, y, 0);
    }

}
