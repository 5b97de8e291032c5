using UnityEngine;

/// <summary>
/// Set any boolean to true/false from an animation state (can adjust delay and set to revert back if needed)
/// </summary>
public class MFX_Set_Boolean : StateMachineBehaviour
{
    /// <summary>
    /// Parameter to change
    /// </summary>
	public string parameter;

	public Value value;
	public enum Value
    {
		True,
		False
	}
	bool val;

	[Range(0, 100)]
	public float delay;
    public bool revertOnExit;

    float time;
    bool set;
    bool paramExists;

    /// <summary>
    /// If set to true, the animator found under the first child is used instead
    /// </summary>
	public bool child;
    Animator anim;

	public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        if (animator == null || string.IsNullOrEmpty(parameter))
            return;

		// delay is a percentage of the state: 25 fires at normalized time 0.25.
		time = delay * 0.01f;
		if (parameter != null) {
			switch (value) {
			case Value.True:
				val = true;
				break;
			case Value.False:
				val = false;
				break;
			}
		}
		set = false;

        if (child)
        {
            // GetChild throws when there are no children instead of returning null.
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
        if (animator == null || string.IsNullOrEmpty(parameter))
            return;

        if (!set && stateInfo.normalizedTime >= time)
        {
            anim.SetBool(parameter, val);
			set = true;
        }
	}

	public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        if (animator == null || string.IsNullOrEmpty(parameter))
            return;

        // Revert writes the opposite of val, not the value held before entry.
        if (revertOnExit)
        {
            if (val)
            {
                anim.SetBool(parameter, false);
            }
            else
            {
                anim.SetBool(parameter, true);
            }
        }
    }
}
