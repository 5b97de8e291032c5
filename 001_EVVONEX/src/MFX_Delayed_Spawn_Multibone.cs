using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Delays the spawn of prefab FX in every child bone within a named bone in a hierarchy, after an elapsed time in the animation, with multiple configuration options.
/// </summary>
public class MFX_Delayed_Spawn_Multibone : StateMachineBehaviour {

  public enum Bone {
    chest,
    launch,
    weapon_trail
  }

  public enum OnExit {
    keep,
    deactivate,
    destroy
  }

  //======================================================================
  // Prefab Instance
  //======================================================================
  [Header("Prefab Instance")]
  [Tooltip("Prefab to instance")]
  public GameObject fxPrefab;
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

  /// <summary>
  /// Used internally to store boness (as there may be one or more).
  /// </summary>
  private List<GameObject> thisBones;
  private GameObject fxInstance;

  //======================================================================
  // Time Options
  //======================================================================
  [Header("Time Options")]
  [Tooltip("Percentage of the current animation")]
  [Range(1, 100)]
  public float startTime;

  private float time;
  private bool spawned;
  private Transform[] children;

  /// <summary>
  /// Iterates over all States to find every target bone, set quaternion identity and parent the prefab to child bones.
  /// </summary>
  public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
    time = startTime * 0.01f;
    spawned = false;

    string boneString = bone.ToString();
    thisBones = new List<GameObject>();

    // Includes inactive objects, so bones under hidden parents still receive effects.
    children = animator.GetComponentsInChildren<Transform>(true);
    foreach(Transform child in children) {
      // Substring match: every object whose name contains the bone name is a target.
      if(child.gameObject.name.Contains(boneString)) thisBones.Add(child.gameObject);
    }
  }

  /// <summary>
  /// Iterates over all States to find every child bone and instance/parent / set position prefab to child bones when target animation time is reached.
  /// </summary>
  public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
    if (!spawned && (stateInfo.normalizedTime >= time)) {
      for (int i=0; i < thisBones.Count; i++){

        // fxPrefab must be assigned here, because this class has no key fallback.
        Transform prefab = thisBones[i].transform.Find(fxPrefab.name + "(Clone)");

        // With uniqueFX, any bone that already holds an instance reuses it; only bones without one
        // get a new spawn.
        if (uniqueFX && prefab != null){
          fxInstance = prefab.gameObject;
          fxInstance.SetActive(true);
        } else {
          // fxInstance keeps only the last instance handled, so it does not track every spawned
          // copy.
          fxInstance = MFX_Prefab.Spawn(fxPrefab, thisBones[i], parent, ignoreRotation, constrainToFloor);
        }
      }
      // Spawning happens once per entry, across all matched bones together.
      spawned = true;
    }
  }

  public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
  }
}
