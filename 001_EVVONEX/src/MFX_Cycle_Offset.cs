using UnityEngine;

/// <summary>
/// Helper to offset variant cycling to prevent loops showing at the same time.
/// </summary>
public class MFX_Cycle_Offset : StateMachineBehaviour {
  //======================================================================
  // Static
  //======================================================================
  public static readonly int animId = BFAnimatorUtils.StringToHash("CycleOffset");

  /// <summary>
  /// Set random percentage offset when animation enters.
  /// </summary>
  public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
    // Each entry picks a new offset in 0..1, so units sharing this controller fall out of step
    // with each other.
    float offset = Random.Range(0.0f, 1.0f);
    // The controller needs a float parameter named "CycleOffset"; it is meant to drive the state's
    // cycle offset.
    animator.SetFloat(animId, offset);
  }
}
