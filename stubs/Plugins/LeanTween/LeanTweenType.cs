// Stand-in for the LeanTween plugin's easing kinds (LeanTweenType), the ones the game uses.

/// <summary>
/// The easing curve a tween follows from start to end. notUsed (the default of a field) eases
/// linearly.
/// </summary>
public enum LeanTweenType
{
    notUsed,
    linear,
    easeInQuad,
    easeOutQuad,
    easeInOutQuad,
    easeInQuart,
    easeOutQuart,
    easeInOutQuart,
    easeInSine,
    easeOutSine,
    easeInOutSine,
    easeInCirc,
    easeOutCirc,
    easeInOutCirc,
    easeInOutExpo,
    easeInBounce,
    easeOutBounce,
    easeInOutBounce,
    easeInBack,
    easeOutBack,
    easeInOutBack,
    easeInElastic,
    easeOutElastic,
    easeSpring,
}
