using UnityEngine;

/// <summary>
/// Destroys first level children of desired type object when animation is entered.
/// </summary>
public class MFX_Destroy_FX : StateMachineBehaviour {
  /// <summary>
  /// Destroy first level "FX_" children with prefix initials on state entry.
  /// </summary>
  public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
    // Only direct children are checked, and any name containing "FX_", not just names starting
    // with it, is destroyed.
    foreach (Transform child in animator.gameObject.transform) {
      if(child.name.Contains("FX_")){
        Destroy(child.gameObject);
      }
    }
  }
}
