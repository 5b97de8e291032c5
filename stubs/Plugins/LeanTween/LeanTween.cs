// Stand-in for the LeanTween plugin: the static calls that start, find and cancel tweens, and the
// component that steps them. On the first tween a hidden object carrying this component is made;
// its Update, run by the engine's frame loop, advances every tween by Time.deltaTime, sets what
// the tween animates, calls onUpdate and, at the end, onComplete.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Tweens values and transforms over time on the engine's frames.
/// </summary>
public class LeanTween : MonoBehaviour
{
    static readonly List<LTDescr> sTweens = new List<LTDescr>();
    static GameObject sHost;
    static int sNextId = 1;

    void Awake()
    {
        if (sHost == null)
            sHost = gameObject;
    }

    void Update()
    {
        if (gameObject != sHost)
            return;
        Step(Time.deltaTime);
    }

    /// <summary>
    /// Advances every running tween by dt seconds. A tween whose object was destroyed is dropped
    /// without its callbacks; a tween started during the step first moves on the next step.
    /// </summary>
    static void Step(float dt)
    {
        LTDescr[] running = sTweens.ToArray();
        for (int i = 0; i < running.Length; ++i)
        {
            LTDescr tween = running[i];
            if (!tween.toggle)
                continue;
            if (tween.TargetLost)
            {
                Remove(tween);
                continue;
            }

            bool finished;
            try
            {
                finished = tween.Advance(dt);
            }
            catch (Exception e)
            {
                // As a throwing Update would in the engine: log it, drop the tween, go on.
                Debug.LogException(e);
                Remove(tween);
                continue;
            }

            if (finished && tween.toggle)
            {
                Remove(tween);
                try
                {
                    tween.Complete();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }

    static void EnsureHost()
    {
        if (sHost != null)
            return;
        var host = new GameObject("~LeanTween");
        sHost = host;
        host.AddComponent<LeanTween>();
        DontDestroyOnLoad(host);
    }

    static LTDescr Add(LTDescr.Kind kind, GameObject gameObject, float time)
    {
        EnsureHost();
        var tween = new LTDescr(sNextId++, kind, gameObject, time);
        sTweens.Add(tween);
        return tween;
    }

    internal static void Remove(LTDescr tween)
    {
        tween.toggle = false;
        sTweens.Remove(tween);
    }

    // ---- value tweens ----

    /// <summary>Tweens a float from one value to another; setOnUpdate receives it.</summary>
    public static LTDescr value(GameObject gameObject, float from, float to, float time)
    {
        LTDescr tween = Add(LTDescr.Kind.Value, gameObject, time);
        tween.from = new Vector3(from, 0f, 0f);
        tween.to = new Vector3(to, 0f, 0f);
        tween.hasFrom = true;
        return tween;
    }

    /// <summary>Tweens a colour from one value to another; setOnUpdate receives it.</summary>
    public static LTDescr value(GameObject gameObject, Color from, Color to, float time)
    {
        LTDescr tween = Add(LTDescr.Kind.ValueColor, gameObject, time);
        tween.fromColor = from;
        tween.toColor = to;
        tween.hasFrom = true;
        return tween;
    }

    /// <summary>Tweens a float, handing each value to callOnUpdate.</summary>
    public static LTDescr value(GameObject gameObject, Action<float> callOnUpdate, float from, float to, float time)
    {
        LTDescr tween = value(gameObject, from, to, time);
        tween.onUpdateFloat = callOnUpdate;
        return tween;
    }

    /// <summary>Tweens a Vector2, handing each value to callOnUpdate.</summary>
    public static LTDescr value(GameObject gameObject, Action<Vector2> callOnUpdate, Vector2 from, Vector2 to, float time)
    {
        LTDescr tween = Add(LTDescr.Kind.ValueVector2, gameObject, time);
        tween.from = new Vector3(from.x, from.y, 0f);
        tween.to = new Vector3(to.x, to.y, 0f);
        tween.hasFrom = true;
        tween.onUpdateVector2 = callOnUpdate;
        return tween;
    }

    /// <summary>Tweens a Vector3, handing each value to callOnUpdate.</summary>
    public static LTDescr value(GameObject gameObject, Action<Vector3> callOnUpdate, Vector3 from, Vector3 to, float time)
    {
        LTDescr tween = Add(LTDescr.Kind.ValueVector3, gameObject, time);
        tween.from = from;
        tween.to = to;
        tween.hasFrom = true;
        tween.onUpdateVector3 = callOnUpdate;
        return tween;
    }

    /// <summary>Tweens a colour, handing each value to callOnUpdate.</summary>
    public static LTDescr value(GameObject gameObject, Action<Color> callOnUpdate, Color from, Color to, float time)
    {
        LTDescr tween = value(gameObject, from, to, time);
        tween.onUpdateColor = callOnUpdate;
        return tween;
    }

    // ---- transform tweens (they start from where the object is once any delay has passed) ----

    static LTDescr To(LTDescr.Kind kind, GameObject gameObject, Vector3 to, float time)
    {
        LTDescr tween = Add(kind, gameObject, time);
        tween.to = to;
        return tween;
    }

    /// <summary>Moves the object to a world position.</summary>
    public static LTDescr move(GameObject gameObject, Vector3 to, float time)
    {
        return To(LTDescr.Kind.Move, gameObject, to, time);
    }

    /// <summary>Moves a UI element to an anchored position.</summary>
    public static LTDescr move(RectTransform rectTrans, Vector3 to, float time)
    {
        LTDescr tween = To(LTDescr.Kind.MoveAnchored, rectTrans.gameObject, to, time);
        tween.rectTrans = rectTrans;
        return tween;
    }

    /// <summary>Moves the object to a world height.</summary>
    public static LTDescr moveY(GameObject gameObject, float to, float time)
    {
        return To(LTDescr.Kind.MoveY, gameObject, new Vector3(0f, to, 0f), time);
    }

    /// <summary>Moves the object to a position in its parent's space.</summary>
    public static LTDescr moveLocal(GameObject gameObject, Vector3 to, float time)
    {
        return To(LTDescr.Kind.MoveLocal, gameObject, to, time);
    }

    /// <summary>Moves the object's local x.</summary>
    public static LTDescr moveLocalX(GameObject gameObject, float to, float time)
    {
        return To(LTDescr.Kind.MoveLocalX, gameObject, new Vector3(to, 0f, 0f), time);
    }

    /// <summary>Moves the object's local y.</summary>
    public static LTDescr moveLocalY(GameObject gameObject, float to, float time)
    {
        return To(LTDescr.Kind.MoveLocalY, gameObject, new Vector3(0f, to, 0f), time);
    }

    /// <summary>Moves the object's local z.</summary>
    public static LTDescr moveLocalZ(GameObject gameObject, float to, float time)
    {
        return To(LTDescr.Kind.MoveLocalZ, gameObject, new Vector3(0f, 0f, to), time);
    }

    /// <summary>Scales the object to a local scale.</summary>
    public static LTDescr scale(GameObject gameObject, Vector3 to, float time)
    {
        return To(LTDescr.Kind.Scale, gameObject, to, time);
    }

    /// <summary>Scales a UI element to a local scale.</summary>
    public static LTDescr scale(RectTransform rectTrans, Vector3 to, float time)
    {
        LTDescr tween = To(LTDescr.Kind.Scale, rectTrans.gameObject, to, time);
        tween.rectTrans = rectTrans;
        return tween;
    }

    /// <summary>Turns the object to world Euler angles, each the short way round.</summary>
    public static LTDescr rotate(GameObject gameObject, Vector3 to, float time)
    {
        return To(LTDescr.Kind.Rotate, gameObject, to, time);
    }

    /// <summary>Turns the object to local Euler angles, each the short way round.</summary>
    public static LTDescr rotateLocal(GameObject gameObject, Vector3 to, float time)
    {
        return To(LTDescr.Kind.RotateLocal, gameObject, to, time);
    }

    /// <summary>Turns the object's x angle, the short way round.</summary>
    public static LTDescr rotateX(GameObject gameObject, float to, float time)
    {
        return To(LTDescr.Kind.RotateX, gameObject, new Vector3(to, 0f, 0f), time);
    }

    /// <summary>
    /// Turns the object by add degrees about a world axis through its own position; any angle,
    /// more than a half turn too.
    /// </summary>
    public static LTDescr rotateAround(GameObject gameObject, Vector3 axis, float add, float time)
    {
        LTDescr tween = To(LTDescr.Kind.RotateAround, gameObject, new Vector3(add, 0f, 0f), time);
        tween.axis = axis;
        tween.from = Vector3.zero;
        tween.hasFrom = true;
        return tween;
    }

    /// <summary>Fades the alpha of the materials of the object's renderers (children too).</summary>
    public static LTDescr alpha(GameObject gameObject, float to, float time)
    {
        return To(LTDescr.Kind.AlphaRenderers, gameObject, new Vector3(to, 0f, 0f), time);
    }

    /// <summary>Fades the alpha of a UI element's graphic.</summary>
    public static LTDescr alpha(RectTransform rectTrans, float to, float time)
    {
        LTDescr tween = To(LTDescr.Kind.AlphaGraphic, rectTrans.gameObject, new Vector3(to, 0f, 0f), time);
        tween.rectTrans = rectTrans;
        return tween;
    }

    /// <summary>Tweens the colour of a UI element's graphic.</summary>
    public static LTDescr color(RectTransform rectTrans, Color to, float time)
    {
        LTDescr tween = Add(LTDescr.Kind.ColorGraphic, rectTrans.gameObject, time);
        tween.rectTrans = rectTrans;
        tween.toColor = to;
        return tween;
    }

    // ---- delayed calls ----

    /// <summary>Calls callback once delayTime seconds have passed.</summary>
    public static LTDescr delayedCall(float delayTime, Action callback)
    {
        return Add(LTDescr.Kind.DelayedCall, null, delayTime).setOnComplete(callback);
    }

    /// <summary>Calls callback (with null) once delayTime seconds have passed.</summary>
    public static LTDescr delayedCall(float delayTime, Action<object> callback)
    {
        return Add(LTDescr.Kind.DelayedCall, null, delayTime).setOnComplete(callback);
    }

    // ---- finding and cancelling ----

    /// <summary>The running tween with this id; null once it completed or was cancelled.</summary>
    public static LTDescr description(int uniqueId)
    {
        for (int i = 0; i < sTweens.Count; ++i)
        {
            if (sTweens[i].id == uniqueId)
                return sTweens[i];
        }
        return null;
    }

    /// <summary>True while a tween on the object runs (delayed ones included).</summary>
    public static bool isTweening(GameObject gameObject)
    {
        if (gameObject == null)
            return false;
        for (int i = 0; i < sTweens.Count; ++i)
        {
            if (ReferenceEquals(sTweens[i].gameObject, gameObject))
                return true;
        }
        return false;
    }

    /// <summary>True while the tween with this id runs.</summary>
    public static bool isTweening(int uniqueId)
    {
        return description(uniqueId) != null;
    }

    /// <summary>Stops every tween on the object, without their completion callbacks.</summary>
    public static void cancel(GameObject gameObject)
    {
        if (ReferenceEquals(gameObject, null))
            return;
        for (int i = sTweens.Count - 1; i >= 0; --i)
        {
            if (ReferenceEquals(sTweens[i].gameObject, gameObject))
                Remove(sTweens[i]);
        }
    }

    /// <summary>Stops the tween with this id if it belongs to the object.</summary>
    public static void cancel(GameObject gameObject, int uniqueId)
    {
        LTDescr tween = description(uniqueId);
        if (tween != null && ReferenceEquals(tween.gameObject, gameObject))
            Remove(tween);
    }

    /// <summary>Stops the tween with this id, without its completion callback.</summary>
    public static void cancel(int uniqueId)
    {
        LTDescr tween = description(uniqueId);
        if (tween != null)
            Remove(tween);
    }

    /// <summary>Stops the tween with this id if it animates this GUI rectangle.</summary>
    public static void cancel(LTRect ltRect, int uniqueId)
    {
        LTDescr tween = description(uniqueId);
        if (tween != null && ReferenceEquals(tween.ltRect, ltRect))
            Remove(tween);
    }

    /// <summary>Stops every tween, without their completion callbacks.</summary>
    public static void cancelAll()
    {
        cancelAll(false);
    }

    /// <summary>Stops every tween; with callComplete their completion callbacks run.</summary>
    public static void cancelAll(bool callComplete)
    {
        LTDescr[] running = sTweens.ToArray();
        for (int i = 0; i < running.Length; ++i)
            Remove(running[i]);
        if (!callComplete)
            return;
        for (int i = 0; i < running.Length; ++i)
        {
            try
            {
                running[i].Complete();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }

    // ---- easing ----

    /// <summary>The eased ratio for ratio t (0..1) under an easing curve.</summary>
    internal static float Ease(LeanTweenType type, float t)
    {
        const float back = 1.70158f;
        switch (type)
        {
            case LeanTweenType.easeInQuad:
                return t * t;
            case LeanTweenType.easeOutQuad:
                return t * (2f - t);
            case LeanTweenType.easeInOutQuad:
                return t < 0.5f ? 2f * t * t : 1f - 2f * (1f - t) * (1f - t);
            case LeanTweenType.easeInQuart:
                return t * t * t * t;
            case LeanTweenType.easeOutQuart:
                {
                    float u = 1f - t;
                    return 1f - u * u * u * u;
                }
            case LeanTweenType.easeInOutQuart:
                {
                    if (t < 0.5f)
                        return 8f * t * t * t * t;
                    float u = 1f - t;
                    return 1f - 8f * u * u * u * u;
                }
            case LeanTweenType.easeInSine:
                return 1f - Mathf.Cos(t * Mathf.PI * 0.5f);
            case LeanTweenType.easeOutSine:
                return Mathf.Sin(t * Mathf.PI * 0.5f);
            case LeanTweenType.easeInOutSine:
                return 0.5f * (1f - Mathf.Cos(t * Mathf.PI));
            case LeanTweenType.easeInCirc:
                return 1f - Mathf.Sqrt(1f - t * t);
            case LeanTweenType.easeOutCirc:
                return Mathf.Sqrt(1f - (1f - t) * (1f - t));
            case LeanTweenType.easeInOutCirc:
                return t < 0.5f
                    ? 0.5f * (1f - Mathf.Sqrt(1f - 4f * t * t))
                    : 0.5f * (1f + Mathf.Sqrt(1f - (2f * t - 2f) * (2f * t - 2f)));
            case LeanTweenType.easeInOutExpo:
                if (t <= 0f)
                    return 0f;
                if (t >= 1f)
                    return 1f;
                return t < 0.5f
                    ? 0.5f * Mathf.Pow(2f, 20f * t - 10f)
                    : 1f - 0.5f * Mathf.Pow(2f, -20f * t + 10f);
            case LeanTweenType.easeInBounce:
                return 1f - BounceOut(1f - t);
            case LeanTweenType.easeOutBounce:
                return BounceOut(t);
            case LeanTweenType.easeInOutBounce:
                return t < 0.5f ? 0.5f * (1f - BounceOut(1f - 2f * t)) : 0.5f * (1f + BounceOut(2f * t - 1f));
            case LeanTweenType.easeInBack:
                return t * t * ((back + 1f) * t - back);
            case LeanTweenType.easeOutBack:
                {
                    float u = t - 1f;
                    return 1f + u * u * ((back + 1f) * u + back);
                }
            case LeanTweenType.easeInOutBack:
                {
                    const float s = back * 1.525f;
                    if (t < 0.5f)
                    {
                        float u = 2f * t;
                        return 0.5f * u * u * ((s + 1f) * u - s);
                    }
                    float v = 2f * t - 2f;
                    return 0.5f * (v * v * ((s + 1f) * v + s) + 2f);
                }
            case LeanTweenType.easeInElastic:
                if (t <= 0f || t >= 1f)
                    return t <= 0f ? 0f : 1f;
                return -Mathf.Pow(2f, 10f * (t - 1f)) * Mathf.Sin((t - 1.075f) * (2f * Mathf.PI) / 0.3f);
            case LeanTweenType.easeOutElastic:
                if (t <= 0f || t >= 1f)
                    return t <= 0f ? 0f : 1f;
                return Mathf.Pow(2f, -10f * t) * Mathf.Sin((t - 0.075f) * (2f * Mathf.PI) / 0.3f) + 1f;
            case LeanTweenType.easeSpring:
                // A damped overshoot that settles on 1.
                return (Mathf.Sin(t * Mathf.PI * (0.2f + 2.5f * t * t * t)) * Mathf.Pow(1f - t, 2.2f) + t) * (1f + 1.2f * (1f - t));
            default:
                return t;
        }
    }

    static float BounceOut(float t)
    {
        if (t < 1f / 2.75f)
            return 7.5625f * t * t;
        if (t < 2f / 2.75f)
        {
            t -= 1.5f / 2.75f;
            return 7.5625f * t * t + 0.75f;
        }
        if (t < 2.5f / 2.75f)
        {
            t -= 2.25f / 2.75f;
            return 7.5625f * t * t + 0.9375f;
        }
        t -= 2.625f / 2.75f;
        return 7.5625f * t * t + 0.984375f;
    }
}
