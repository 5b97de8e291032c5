using UnityEngine;

/// <summary>
/// Change the status of a bone from true to false or vice versa
/// </summary>
public class MFX_Set_Status : StateMachineBehaviour
{
    /// <summary>
    /// bones the object from which the script is looking for (set at default values that correspond)
    /// </summary>
    [Tooltip("Bone or null in hierarchy of character/building prefab (if bone doesn't exist it defaults to 'Origin')")]
    public Bone bone;

    public enum Bone { origin, chest, launch, weapon_trail, Health_Offset, left_weapon, right_weapon, squad, props };

    /// <summary>
    /// time to set bone status
    /// </summary>
    [Tooltip("Percentage of the current animation")]
    [Range(1, 100)]
    public float startTime;

    /// <summary>
    /// Set as activated or deactivated
    /// </summary>
    public SetStatus status;
    public enum SetStatus { Activate, Deactivate };

    float time;
    /// <summary>
    /// bone found by searching through the hierarchy
    /// </summary>
    GameObject thisBone;
    bool modified;

    /// <summary>
    /// The search starts at the animator's parent, so bones held by sibling objects are found too.
    /// </summary>
    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        time = startTime * 0.01f;
        modified = false;

        if (animator == null)
            return;

        // The enum name is the child name searched for, so enum members must match hierarchy names
        // exactly, case included.
        Transform bone = MFX_Prefab.FindDeepChild(animator.gameObject.transform.parent, this.bone.ToString());
        if (bone != null)
        {
            thisBone = bone.gameObject;
        }
        else
        {
            // thisBone keeps its previous value when no match is found, so an earlier state's bone
            // can still be toggled.
            return;
        }
    }

    public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        //Checks to see if the bone exists then setting it active/inactive during time set
        if (thisBone != null)
        {
            // Fires once per entry at the given percentage of the state.
            if (!modified && stateInfo.normalizedTime >= time)
            {
                switch (status)
                {
                    case SetStatus.Activate:
                        thisBone.SetActive(true);
                        break;
                    case SetStatus.Deactivate:
                        thisBone.SetActive(false);
                        break;
                }
                modified = true;
            }
        }
    }
}
