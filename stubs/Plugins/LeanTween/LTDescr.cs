// Stand-in for the LeanTween plugin's tween description (LTDescr): one running tween, its target,
// start and end values, easing, delay, repeats and callbacks, with the fluent setters the game
// calls. LeanTween steps it each frame (see LeanTween.cs).
using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One tween. The setters return the tween itself so calls chain.
/// </summary>
public class LTDescr
{
    /// <summary>What a tween animates.</summary>
    internal enum Kind
    {
        DelayedCall,
        Value,
        ValueVector2,
        ValueVector3,
        ValueColor,
        Move,
        MoveY,
        MoveLocal,
        MoveLocalX,
        MoveLocalY,
        MoveLocalZ,
        MoveAnchored,
        Scale,
        Rotate,
        RotateLocal,
        RotateX,
        RotateAround,
        AlphaRenderers,
        AlphaGraphic,
        ColorGraphic,
    }

    /// <summary>The tween's id, unique for the run; LeanTween.description and cancel take it.</summary>
    public int id { get; private set; }

    /// <summary>True while the tween runs; false once it completed or was cancelled.</summary>
    public bool toggle;

    /// <summary>Called once when the tween completes (not when it is cancelled).</summary>
    public Action onComplete;

    /// <summary>Called once when the tween completes, with onCompleteParam.</summary>
    public Action<object> onCompleteObject;

    /// <summary>The argument handed to onCompleteObject.</summary>
    public object onCompleteParam;

    /// <summary>The GUI rectangle of a GUI tween; null, as no GUI tweens are made here.</summary>
    public LTRect ltRect;

    /// <summary>The object the tween belongs to; null for a delayed call.</summary>
    public GameObject gameObject { get; private set; }

    /// <summary>Seconds the tween runs (after its delay).</summary>
    public float time { get; private set; }

    /// <summary>Seconds still to wait before the tween starts.</summary>
    public float delay { get; private set; }

    /// <summary>Seconds the tween has run in its current play.</summary>
    public float passed { get; private set; }

    /// <summary>The easing curve.</summary>
    public LeanTweenType tweenType { get; private set; }

    /// <summary>Plays left: 1 plays once, a negative count repeats for ever.</summary>
    public int loopCount { get; private set; }

    internal Kind kind;
    internal Transform trans;
    internal RectTransform rectTrans;
    internal Vector3 from;
    internal Vector3 to;
    internal Vector3 axis;
    internal Color fromColor;
    internal Color toColor;
    internal bool started;
    internal bool hasFrom;
    internal bool destroyOnComplete;
    internal float appliedAngle;

    internal Action<float> onUpdateFloat;
    internal Action<Vector2> onUpdateVector2;
    internal Action<Vector3> onUpdateVector3;
    internal Action<Color> onUpdateColor;

    internal LTDescr(int id, Kind kind, GameObject gameObject, float time)
    {
        this.id = id;
        this.kind = kind;
        this.gameObject = gameObject;
        this.trans = gameObject != null ? gameObject.transform : null;
        this.time = time;
        this.toggle = true;
        this.loopCount = 1;
        this.tweenType = LeanTweenType.linear;
    }

    /// <summary>Sets the easing curve.</summary>
    public LTDescr setEase(LeanTweenType easeType)
    {
        tweenType = easeType;
        return this;
    }

    /// <summary>Waits this many seconds before the tween starts.</summary>
    public LTDescr setDelay(float delay)
    {
        this.delay = delay;
        return this;
    }

    /// <summary>Sets the callback run when the tween completes (replacing onComplete).</summary>
    public LTDescr setOnComplete(Action onComplete)
    {
        this.onComplete = onComplete;
        return this;
    }

    /// <summary>
    /// Sets the callback run with onCompleteParam when the tween completes. (The parameter with
    /// a default keeps a parameterless <c>delegate { }</c> bound to the Action overload.)
    /// </summary>
    public LTDescr setOnComplete(Action<object> onComplete, object onCompleteParam = null)
    {
        this.onCompleteObject = onComplete;
        this.onCompleteParam = onCompleteParam;
        return this;
    }

    /// <summary>
    /// Called every frame the tween runs: a float value tween passes its value, other tweens their
    /// eased ratio from 0 to 1.
    /// </summary>
    public LTDescr setOnUpdate(Action<float> onUpdate)
    {
        onUpdateFloat = onUpdate;
        return this;
    }

    /// <summary>Called every frame a colour value tween runs, with its colour.</summary>
    public LTDescr setOnUpdate(Action<Color> onUpdate)
    {
        onUpdateColor = onUpdate;
        return this;
    }

    /// <summary>Destroys the tween's object when the tween completes.</summary>
    public LTDescr setDestroyOnComplete(bool doesDestroy)
    {
        destroyOnComplete = doesDestroy;
        return this;
    }

    /// <summary>
    /// Loops by starting again from the start value each time the end is reached; without a
    /// repeat count it loops for ever.
    /// </summary>
    public LTDescr setLoopClamp()
    {
        if (loopCount == 1)
            loopCount = -1;
        return this;
    }

    /// <summary>Plays the tween this many times in all; a negative count repeats for ever.</summary>
    public LTDescr setRepeat(int repeat)
    {
        loopCount = repeat == 0 ? 1 : repeat;
        return this;
    }

    /// <summary>Stops the tween where it is, without calling onComplete.</summary>
    public void cancel()
    {
        LeanTween.Remove(this);
    }

    /// <summary>True when the tween needs an object and that object is gone.</summary>
    internal bool TargetLost
    {
        get
        {
            if (kind == Kind.DelayedCall)
                return false;
            // Unity's == null is true for a destroyed object.
            return gameObject == null || trans == null;
        }
    }

    /// <summary>Reads the start values of tweens that start from where the object is.</summary>
    internal void Begin()
    {
        started = true;
        appliedAngle = 0f;
        if (hasFrom)
            return;

        switch (kind)
        {
            case Kind.Move:
            case Kind.MoveY:
                from = trans.position;
                break;
            case Kind.MoveLocal:
            case Kind.MoveLocalX:
            case Kind.MoveLocalY:
            case Kind.MoveLocalZ:
                from = trans.localPosition;
                break;
            case Kind.MoveAnchored:
                from = rectTrans.anchoredPosition3D;
                break;
            case Kind.Scale:
                from = trans.localScale;
                break;
            case Kind.Rotate:
                from = trans.eulerAngles;
                to = from + ShortestTurn(from, to);
                break;
            case Kind.RotateLocal:
                from = trans.localEulerAngles;
                to = from + ShortestTurn(from, to);
                break;
            case Kind.RotateX:
                from = trans.eulerAngles;
                to = new Vector3(from.x + Mathf.DeltaAngle(from.x, to.x), from.y, from.z);
                break;
            case Kind.AlphaRenderers:
                {
                    Renderer renderer = gameObject.GetComponentInChildren<Renderer>();
                    from = new Vector3(renderer != null && renderer.material != null ? renderer.material.color.a : 1f, 0f, 0f);
                    break;
                }
            case Kind.AlphaGraphic:
                {
                    Graphic graphic = gameObject.GetComponent<Graphic>();
                    from = new Vector3(graphic != null ? graphic.color.a : 1f, 0f, 0f);
                    break;
                }
            case Kind.ColorGraphic:
                {
                    Graphic graphic = gameObject.GetComponent<Graphic>();
                    fromColor = graphic != null ? graphic.color : Color.white;
                    break;
                }
        }
        // A repeat starts again from the same start values.
        hasFrom = true;
    }

    static Vector3 ShortestTurn(Vector3 from, Vector3 to)
    {
        return new Vector3(Mathf.DeltaAngle(from.x, to.x), Mathf.DeltaAngle(from.y, to.y), Mathf.DeltaAngle(from.z, to.z));
    }

    /// <summary>
    /// Advances the tween by dt seconds and applies its value. Returns true when it reached its
    /// end for the last time.
    /// </summary>
    internal bool Advance(float dt)
    {
        if (delay > 0f)
        {
            delay -= dt;
            if (delay > 0f)
                return false;
            // The part of the frame left after the delay counts towards the tween.
            dt = -delay;
            delay = 0f;
        }

        if (!started)
            Begin();

        passed += dt;
        float ratio = time > 0f ? Mathf.Clamp01(passed / time) : 1f;
        Apply(LeanTween.Ease(tweenType, ratio));

        if (ratio < 1f)
            return false;

        if (loopCount < 0 || loopCount > 1)
        {
            if (loopCount > 1)
                loopCount--;
            passed = 0f;
            appliedAngle = 0f;
            return false;
        }
        return true;
    }

    void Apply(float eased)
    {
        float value = from.x + (to.x - from.x) * eased;
        Vector3 vector = from + (to - from) * eased;
        switch (kind)
        {
            case Kind.DelayedCall:
                break;
            case Kind.Value:
                if (onUpdateFloat != null)
                    onUpdateFloat(value);
                return;
            case Kind.ValueVector2:
                if (onUpdateVector2 != null)
                    onUpdateVector2(new Vector2(vector.x, vector.y));
                break;
            case Kind.ValueVector3:
                if (onUpdateVector3 != null)
                    onUpdateVector3(vector);
                break;
            case Kind.ValueColor:
                {
                    Color color = Color.LerpUnclamped(fromColor, toColor, eased);
                    if (onUpdateColor != null)
                        onUpdateColor(color);
                    break;
                }
            case Kind.Move:
                trans.position = vector;
                break;
            case Kind.MoveY:
                {
                    Vector3 position = trans.position;
                    position.y = vector.y;
                    trans.position = position;
                    break;
                }
            case Kind.MoveLocal:
                trans.localPosition = vector;
                break;
            case Kind.MoveLocalX:
            case Kind.MoveLocalY:
            case Kind.MoveLocalZ:
                {
                    Vector3 position = trans.localPosition;
                    if (kind == Kind.MoveLocalX)
                        position.x = vector.x;
                    else if (kind == Kind.MoveLocalY)
                        position.y = vector.y;
                    else
                        position.z = vector.z;
                    trans.localPosition = position;
                    break;
                }
            case Kind.MoveAnchored:
                rectTrans.anchoredPosition3D = vector;
                break;
            case Kind.Scale:
                trans.localScale = vector;
                break;
            case Kind.Rotate:
                trans.eulerAngles = vector;
                break;
            case Kind.RotateLocal:
                trans.localEulerAngles = vector;
                break;
            case Kind.RotateX:
                {
                    Vector3 angles = trans.eulerAngles;
                    angles.x = vector.x;
                    trans.eulerAngles = angles;
                    break;
                }
            case Kind.RotateAround:
                {
                    // Turns by the part of the angle not applied yet, about the axis through the
                    // object's own position.
                    float angle = to.x * eased;
                    trans.rotation = Quaternion.AngleAxis(angle - appliedAngle, axis) * trans.rotation;
                    appliedAngle = angle;
                    break;
                }
            case Kind.AlphaRenderers:
                foreach (Renderer renderer in gameObject.GetComponentsInChildren<Renderer>())
                {
                    if (renderer.material == null)
                        continue;
                    Color color = renderer.material.color;
                    color.a = value;
                    renderer.material.color = color;
                }
                break;
            case Kind.AlphaGraphic:
                {
                    Graphic graphic = gameObject.GetComponent<Graphic>();
                    if (graphic != null)
                    {
                        Color color = graphic.color;
                        color.a = value;
                        graphic.color = color;
                    }
                    break;
                }
            case Kind.ColorGraphic:
                {
                    Graphic graphic = gameObject.GetComponent<Graphic>();
                    if (graphic != null)
                        graphic.color = Color.LerpUnclamped(fromColor, toColor, eased);
                    break;
                }
        }

        if (onUpdateFloat != null)
            onUpdateFloat(eased);
    }

    /// <summary>Runs the completion callbacks and, if asked, destroys the object.</summary>
    internal void Complete()
    {
        if (onComplete != null)
            onComplete();
        if (onCompleteObject != null)
            onCompleteObject(onCompleteParam);
        if (destroyOnComplete && gameObject != null)
            UnityEngine.Object.Destroy(gameObject);
    }
}
