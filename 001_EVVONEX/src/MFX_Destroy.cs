using UnityEngine;

public class MFX_Destroy : StateMachineBehaviour {
  /// <summary>
  /// Destroy machine on state entry.
  /// </summary>
  public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
    if (animator == null) {
      return;
    }

    // Destroys the whole object that carries the animator, including this controller's own object.
    Destroy(animator.gameObject);
  }
}
