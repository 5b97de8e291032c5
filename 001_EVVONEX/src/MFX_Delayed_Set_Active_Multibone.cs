using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Allow you to disable/enable every child of a named bone in a hierarchy after an elapsed time in the animation.
/// </summary>
public class MFX_Delayed_Set_Active_Multibone : StateMachineBehaviour {

  public enum Bone {
    chest,
    launch,
    weapon_trail
  }

  public enum SetStatus {
    Activate,
    Deactivate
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
  public SetStatus status;

  //======================================================================
  // Time Options
  //======================================================================
  [Header("Time Options")]
  [Tooltip("Percentage of the current animation")]
  [Range(1, 100)]
  public float startTime;

  /// <summary>
  /// Used internally to store boness (as there may be one or more).
  /// </summary>
  private List<GameObject> thisBones;

  private GameObject fxInstance;
  private float time;
  private bool set;
  private Transform[] children;

  /// <summary>
  /// When animation state is entered it gets all the necessary data from the Inspector and prepares time and significant variables.
  /// </summary>
  public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
    // Percentage to normalized time: 50 means halfway through the first play of the clip.
    time = startTime * 0.01f;
    set = false;

    string boneString = bone.ToString();
    thisBones = new List<GameObject>();

    // true includes inactive objects, so bones under hidden parents are still matched.
    children = animator.GetComponentsInChildren<Transform>(true);
    foreach(Transform child in children) {
      // Matches by substring, so every object whose name contains the bone name counts, for
      // example several "launch" objects.
      if(child.gameObject.name.Contains(boneString)) thisBones.Add(child.gameObject);
    }

  }

  /// <summary>
  /// Iterates over all States to find every child bone and
  /// set state to enable/disable target prefab before/when target time is reached.
  /// </summary>
  public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
    if (!set && (stateInfo.normalizedTime >= time)) {

      // An assigned prefab reference takes precedence; otherwise the prefab is looked up by key.
      GameObject fxPrefab1 = fxPrefab != null ? fxPrefab : MFX_Prefab.GetFXPrefab(animator, fxPrefabKey);

      if (fxPrefab1 != null) {
        for (int i=0; i < thisBones.Count; i++){
          // Only direct children of each matched bone are searched, by the name Unity gives an
          // instance, the prefab name plus "(Clone)".
          Transform child = thisBones[i].transform.Find(fxPrefab1.name + "(Clone)");
  
          if (child != null){
            switch(status){
            case SetStatus.Activate:
              child.gameObject.SetActive(true);
              break;
            case SetStatus.Deactivate:
              child.gameObject.SetActive(false);
                        break;
            }
          }
        }
      }
      // Marked done even when no prefab resolved, so the lookup runs at most once per state entry.
      set = true;
    }
  }
}
