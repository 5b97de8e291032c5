using UnityEngine;

/// <summary>
/// Disables Light after a desired percentage of an animation (typically at the end).
/// </summary>
public class MFX_Deactivate_Light : StateMachineBehaviour {
  //======================================================================
  // Time Options
  //======================================================================
  [Tooltip("Percentage of the current animation")]
  [Range(1, 100)]
  public float startTime;

  private float time;

  private Light thisLight;

  private bool modified;

  /// <summary>
  /// Set time, modfied, thisLight,
  /// </summary>
  public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
    // Converts the 1..100 percentage to normalized time; for example 80 becomes 0.8.
    time = startTime * 0.01f;
    modified = false;
    // Only the first light under the animator is affected; with no light, update does nothing.
    thisLight = animator.gameObject.GetComponentInChildren<Light>();
  }

  /// <summary>
  /// Turn off light on when time passed.
  /// </summary>
  public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
    if (thisLight != null && !modified && stateInfo.normalizedTime >= time) {
      // Range and intensity are zeroed instead of disabling the component, and they are not
      // restored on exit.
      thisLight.range = 0;
      thisLight.intensity = 0;
      // Latches so the light is zeroed once per entry, even when the state loops past the
      // threshold again.
      modified = true;
    }
  }
}
