/*
 * Drives an FX_Cerberus component from an animator state. Entry turns the startTime percentage
 * into a normalized-time threshold and finds the component. Update fires the selected action once
 * the state reaches that threshold. Exit runs the selected exit action. The flame prefab is
 * flameFX, or MFX_Prefab.GetFXPrefab by key when flameFX is unassigned. Without the component,
 * both callbacks do nothing.
 */
using UnityEngine;

public class MFX_Cerberus_Ctrl : StateMachineBehaviour
{
    public enum Action
    {
        activate_fire,
        deactivate_fire,
        train,
        flameTrow,
        finisherFlame
    }
    public enum ActionExit
    {
        nothing, activate_fire, deactivate_fire,
        deactivate_flameThrow
    }

    public GameObject flameFX;
    [Header("Cerberus FX Controller")]
    public string flameFXKey;
    [Tooltip("Select Action")]
    public Action action;
    [Tooltip("Select Action")]
    public ActionExit actionExit;

    [Header("Time Options")]
    [Tooltip("Percentage of the current animation")]
    [Range(1, 100)]
    public float startTime;
    private float time;
    private bool done;
    private FX_Cerberus cerberus;

    // OnStateEnter is called when a transition starts and the state machine starts to evaluate this state
    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        // The percentage becomes a normalized-time threshold: 25 becomes 0.25, a quarter into the
        // first play, and the 1 to 100 range maps to 0.01 through 1.0.
        time = startTime * 0.01f;
        // Resetting the flag lets the action fire again each time the state is re-entered.
        done = false;
        cerberus = animator.GetComponent<FX_Cerberus>();
    }

    // OnStateUpdate is called on each Update frame between OnStateEnter and OnStateExit callbacks
    public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        if (cerberus != null && !done)
        {
            // If the state exits before normalized time reaches the threshold, the entry action
            // never fires, but the exit action still runs.
            if (stateInfo.normalizedTime >= time)
            {
                switch (action)
                {
                    case Action.activate_fire:
                        cerberus.ActivateFireFX();
                        break;
                    case Action.deactivate_fire:
                        cerberus.DeactivateFireFX();
                        break;
                    // The train action activates the fire effect first and then starts the multi
                    // flame throw with the same prefab choice as the flame-throw action.
                    case Action.train:
                        cerberus.ActivateFireFX();
                        cerberus.MultiFlameThrow(flameFX != null ? flameFX : MFX_Prefab.GetFXPrefab(animator, flameFXKey));
                        break;
                    case Action.flameTrow:
                        cerberus.MultiFlameThrow(flameFX != null ? flameFX : MFX_Prefab.GetFXPrefab(animator, flameFXKey));
                        break;
                    case Action.finisherFlame:
                        cerberus.Finisher(flameFX != null ? flameFX : MFX_Prefab.GetFXPrefab(animator, flameFXKey));
                        break;
                }

                // The flag is set after whichever action ran, so on a looping state, where
                // normalized time stays past the threshold, the action still fires only once per
                // entry.
                done = true;
            }
        }
    }

    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        if (cerberus != null)
        {
            // The nothing value has no case, so the switch leaves the effects untouched.
            switch (actionExit)
            {
                case ActionExit.activate_fire:
                    cerberus.ActivateFireFX();
                    break;
                case ActionExit.deactivate_fire:
                    cerberus.DeactivateFireFX();
                    break;
                case ActionExit.deactivate_flameThrow:
                    // Ending the flame throw uses the same prefab choice as starting it, either
                    // flameFX or the keyed lookup.
                    cerberus.EndMultiFlameThrow(flameFX != null ? flameFX : MFX_Prefab.GetFXPrefab(animator, flameFXKey));
                    break;
            }
        }
    }
}
