using UnityEngine;

/// <summary>
/// Holds the light settings; entry and exit currently take no action.
/// </summary>
public class MFX_CloudLight : StateMachineBehaviour
{
    public bool on, revertOnExit;
    private Light cloudLight;

    // OnStateEnter is called when a transition starts and the state machine starts to evaluate this state
    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
    }

    // OnStateExit is called when a transition ends and the state machine finishes evaluating this state

    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
    }
}
