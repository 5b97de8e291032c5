using UnityEngine;

/// <summary>
/// Set int to a specific value or increment by value
/// </summary>
public class MFX_Set_Int : StateMachineBehaviour
{
    /// <summary>
    /// Parameter to change
    /// </summary>
    public string parameter;

    /// <summary>
    /// should the int be added to, or have the value set
    /// </summary>
    public bool add;

    /// <summary>
    /// int to set
    /// </summary>
    public int value;

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
        // Applied once on entry; add mode accumulates across entries, e.g. value 1 over three
        // entries raises the int by 3.
        if (parameter != null && animator != null)
        {
            int paramId = Animator.StringToHash(parameter);
            // Missing parameters, or a disabled animator, are skipped silently.
            if (animator.HasParameter(paramId))
            {
                if (add)
                {
                    int temp = animator.GetInteger(paramId) + value;
                    animator.SetInteger(paramId, temp);
                }
                else
                {
                    animator.SetInteger(paramId, value);
                }
            }
        }
    }
}
