// Stand-in for the LeanTween plugin's LTRect: the GUI rectangle a GUI tween animates. The game only
// passes a tween's ltRect back to LeanTween.cancel; no GUI tweens are made here, so it is null on
// every tween.
using UnityEngine;

/// <summary>
/// A rectangle that GUI tweens animate.
/// </summary>
public class LTRect
{
    /// <summary>The rectangle's current position and size.</summary>
    public Rect rect;
}
