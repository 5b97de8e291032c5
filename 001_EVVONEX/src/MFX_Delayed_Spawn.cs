/*
 * Spawns or reuses an FX prefab on a chosen bone once the state passes a set fraction of its clip,
 * then keeps, deactivates or destroys it on exit. OnStateEnter resolves the bone and resets the
 * timer, OnStateUpdate does the one-time spawn and stores it in fxInstance, and OnStateExit acts
 * on that instance. The prefab is fxPrefab or, when unassigned, the one MFX_Prefab.GetFXPrefab
 * returns for fxPrefabKey.
 */
using UnityEngine;

/// <summary>
/// Delays the spawn of prefab FX in a named bone in a hierarchy, after an elapsed time in the animation, with multiple configuration options.
/// </summary>
public class MFX_Delayed_Spawn : StateMachineBehaviour {

  public enum Bone {
    origin,
    chest,
    launch,
    weapon_trail,
    Health_Offset,
    left_weapon,
    right_weapon
  }

  public enum OnExit {
    keep,
    deactivate,
    destroy
  }

  //======================================================================
  // Prefab Instance
  //======================================================================
  public GameObject fxPrefab;
  [Header("Prefab Instance")]
  public string fxPrefabKey;
  [Tooltip("Bone or null in hierarchy of character/building prefab (if bone doesn't exist it defaults to 'Origin')")]
  public Bone bone;

  //======================================================================
  // Prefab Options
  //======================================================================
  [Header("Prefab Options")]
  [Tooltip("Make it child of the bone/null")]
  public bool parent;
  [Tooltip("Don't spawn if FX prefab already exists in bone")]
  public bool uniqueFX;
  [Tooltip("Retain XYZ rotation of prefab")]
  public bool ignoreRotation;
  [Tooltip("Ignore Y axis position of bone")]
  public bool constrainToFloor;
  [Tooltip("On machine state exit Keep prefab (self managing or continuous FX), Destroy (one-off FX) or Deactivate (repeated use FX)")]
  public OnExit onExit;

  //======================================================================
  // Time Options
  //======================================================================
  [Header("Time Options")]
  [Tooltip("Percentage of the current animation")]
  [Range(1, 100)]
  public float startTime;

  /// <summary>
  /// Character bone to instance FX on.
  /// </summary>
  private GameObject thisBone;

  private GameObject fxInstance;
  /// <summary>
  /// Fraction of the clip at which the spawn fires; startTime 25 gives 0.25, so the spawn happens
  /// on the first update where normalizedTime reaches 0.25.
  /// </summary>
  private float time;
  /// <summary>
  /// Cleared on each entry and set after the first attempt, so the spawn runs at most once per
  /// entry even when normalizedTime grows past 1 in a looping state.
  /// </summary>
  private bool spawned;

  /// <summary>
  /// Initialize data on state entry..
  /// </summary>
  public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
    if (animator.gameObject == null) {
      return;
    }

    time = startTime * 0.01f;
    spawned = false;

    switch (bone) {
      case Bone.origin:
        thisBone = animator.gameObject;
        break;
      case Bone.Health_Offset:
        // Health_Offset is looked up among the siblings of the animator object, under its parent,
        // rather than beneath it; if it is not there, the animator object is used.
        Transform health = animator.gameObject.transform.parent.Find(bone.ToString());
        if (health != null) {
          thisBone = health.gameObject;
        } else {
          thisBone = animator.gameObject;
        }
        break;
      default:
        Transform boneTransform = animator.gameObject.transform.Find(bone.ToString());
        if (boneTransform != null) {
          thisBone = boneTransform.gameObject;
        } else {
          thisBone = animator.gameObject;
        }
        break;
    }
  }

  /// <summary>
  /// Load and parents / sets position prefab to target bone when target animation time is reached.
  /// </summary>
  public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
    if (!spawned && (stateInfo.normalizedTime >= time)) {

      GameObject fxPrefab1 = fxPrefab != null ? fxPrefab : MFX_Prefab.GetFXPrefab(animator, fxPrefabKey);

      if (fxPrefab1 != null) {
        // Unity names instantiated copies with the prefab name plus "(Clone)", so this finds an
        // earlier spawn that is a direct child of the bone.
        Transform prefab = thisBone.transform.Find(fxPrefab1.name + "(Clone)");

        if (prefab != null && uniqueFX) {
          fxInstance = prefab.gameObject;
          fxInstance.SetActive(true);
        } else {
          fxInstance = MFX_Prefab.Spawn(fxPrefab1, thisBone, parent, ignoreRotation, constrainToFloor);
        }
      }
      // Set even when no prefab was found, so a missing key is not retried for the rest of this
      // entry.
      spawned = true;
    }
  }

  /// <summary>
  /// Keep/deactivate/destroy on state exit.
  /// </summary>
  public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
    if (fxInstance != null) {
      // The keep option has no case and leaves the instance in place; deactivate lets a later
      // uniqueFX lookup reactivate it.
      switch(onExit){
        case OnExit.deactivate:
          fxInstance.SetActive(false);
          break;
        case OnExit.destroy:
          Destroy(fxInstance);
          break;
      }
    }
  }
}
