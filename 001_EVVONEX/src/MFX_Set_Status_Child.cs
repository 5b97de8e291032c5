/*
 * Activates or deactivates the first child of a named bone once an animation state reaches a set
 * percentage of its progress.
 */
using UnityEngine;

/// <summary>
/// Use this script instead for the first child of a specific bone
/// </summary>
public class MFX_Set_Status_Child : StateMachineBehaviour
{
    [Tooltip("Bone or null in hierarchy of character/building prefab (if bone doesn't exist it defaults to 'Origin')")]
    public Bone bone;

    public enum Bone { origin, chest, launch, weapon_trail, Health_Offset, left_weapon, right_weapon, squad, props };

    [Tooltip("Percentage of the current animation")]
    [Range(1, 100)]
    public float startTime;
    float time;

    public SetStatus status;
    public enum SetStatus { Activate, Deactivate };

    GameObject thisBone;
    GameObject thisObject;
    bool modified;

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        time = startTime * 0.01f;
        modified = false;

        if (animator == null)
            return;

        // The enum value's name is the object name searched for, starting from the animator's
        // parent. Names in the hierarchy must therefore match the enum spelling exactly.
        Transform bone = MFX_Prefab.FindDeepChild(animator.gameObject.transform.parent, this.bone.ToString());
        if (bone != null)
        {
            thisBone = bone.gameObject;
        }
        else
        {
            return;
        }
        // A bone with no children leaves thisObject unset, and OnStateUpdate then does nothing.
        if (thisBone.transform.childCount > 0)
            thisObject = thisBone.transform.GetChild(0).gameObject;
    }

    public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        //Checks to see if the bone exists then setting it active/inactive during time set
        if (thisObject != null)
        {
            // modified is reset on each entry, so the switch happens at most once per entry. A
            // startTime of 25 fires at normalized time 0.25.
            if (!modified && stateInfo.normalizedTime >= time)
            {
                switch (status)
                {
                    case SetStatus.Activate:
                        thisObject.SetActive(true);
                        break;
                    case SetStatus.Deactivate:
                        thisObject.SetActive(false);
                        break;
                }
                modified = true;
            }
        }
    }
}
