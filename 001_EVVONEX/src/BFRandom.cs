using UnityEngine;

/// <summary>
/// This script generates a random number between Min and Max and passes that value to an ANimator parameter.
/// </summary>
public class BFRandom : StateMachineBehaviour
{
    public int Min = 0;
    public int Max = 10;
    public static readonly int cAnimIdRandom = BFAnimatorUtils.StringToHash("Random");

    /// <summary>
    /// Random.Range with int arguments excludes the top value, so the +1 makes Max inclusive. For
    /// example, 0 and 10 give 0 through 10.
    /// </summary>
    override public void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        int rand = Random.Range(Min, Max + 1);
        animator.SetInteger(cAnimIdRandom, rand);
    }
}
