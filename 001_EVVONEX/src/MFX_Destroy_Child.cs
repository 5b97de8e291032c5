using UnityEngine;

/// <summary>
/// Destroys first child object of a named bone in a hierarchy, after an elapsed time in the animation.
/// </summary>
public class MFX_Destroy_Child : StateMachineBehaviour {

  public enum AttachBone {
    chest,
    launch,
    left_weapon,
    right_weapon,
    weapon_impact,
    weapon_trail
  }

  [Header("Destroy first child of bone/null")]
  [Tooltip("Bone or null in hierarchy of character/building prefab (if bone doesn't exist it defaults to 'Origin')")]
  public AttachBone attachBone;

  [Tooltip("Percentage of the current animation")]
  [Range(1, 100)]
  public float startTime;

  // Time with respect to the animation.
  private float time;

  // Target bone in hierarchy whose first child is destroyed
  // (if does not exist, defaults to origin).
  private GameObject bone;

  /// <summary>
  /// First child object.
  /// </summary>
  private GameObject thisObject;

  /// <summary>
  /// Already destroyed indicator.
  /// </summary>
  private bool destroyed;

  /// <summary>
  /// Find target bone and first child for destruction.
  /// </summary>
  public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
    // Defines at which point of the animation it'll happen.
    time = startTime * 0.01f;

    destroyed = false;

    // The bone is searched through the full hierarchy, unlike the direct-child lookup used in
    // MFX_Delayed_Spawn.
    Transform targetBone = MFX_Prefab.FindDeepChild(animator.gameObject.transform, attachBone.ToString());
    if (targetBone != null) {
      bone = targetBone.gameObject;
    } else {
      bone = animator.gameObject;
    }

    // If child object of target bone has it, save its reference.
    if (bone.transform.childCount > 0) {
      // The child is captured at entry time. Objects added to the bone later are not seen, and
      // with no child the reference from an earlier entry is kept.
      thisObject = bone.transform.GetChild(0).gameObject;
    }
  }

  /// <summary>
  /// Destroy target child bone object when animation reaches a desired point.
  /// </summary>
  public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
    // Unity's null check also treats an already destroyed object as null, so a child removed
    // elsewhere is skipped.
    if (thisObject != null && !destroyed && (stateInfo.normalizedTime >= time)) {
      Destroy(thisObject);
      destroyed = true;
    }
  }
}
