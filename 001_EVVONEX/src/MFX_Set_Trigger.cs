using UnityEngine;

/// <summary>
/// Set a trigger (for use mainly for animator params)
/// </summary>
public class MFX_Set_Trigger : StateMachineBehaviour
{
    /// <summary>
    /// Parameter to change
    /// </summary>
	public string parameter;

	[Range(0, 100)]
	public float delay;

    float time;
    bool set;
    bool paramExists;

    /// <summary>
    /// If set to true, the prefab requires child with animator active to work
    /// </summary>
	public bool child;
    Animator anim;

	public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        if (animator == null || string.IsNullOrEmpty(parameter))
            return;

		time = delay * 0.01f;
		set = false;

        // Falls back to this animator when there is no child, unlike MFX_Set_Boolean.
        if (child && animator.transform.childCount > 0)
        {
            Transform childTransform = animator.transform.GetChild(0);
            if (childTransform == null)
                return;

            anim = childTransform.gameObject.GetComponentInChildren<Animator>();
        }
        else
        {
            anim = animator;
        }
    }

	public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        if (animator == null || string.IsNullOrEmpty(parameter) || anim == null)
            return;

        if (!set && stateInfo.normalizedTime >= time)
        {
			// The trigger is treated as used even when the animator is inactive, so it is not
			// retried later.
			if (anim.isActiveAndEnabled) {
				anim.SetTrigger(parameter);
			}
			set = true;
        }
	}
}
