/*
 * Writes the configured messages to the log when the animator enters and leaves this state. A null
 * or empty message skips the log call, so either message can be left blank.
 */
using UnityEngine;

public class MFX_Test_State : StateMachineBehaviour
{
	[Tooltip("Message displayed at start of animation")]
	public string startMessage;

	[Tooltip("Message displayed at end of animation")]
	public string exitMessage;

	override public void OnStateEnter( Animator animator, AnimatorStateInfo stateInfo, int layerIndex )
	{
		if (!string.IsNullOrEmpty (startMessage)) {
			Debug.Log (startMessage);
		}
	}

	override public void OnStateExit( Animator animator, AnimatorStateInfo stateInfo, int layerIndex )
	{
		if (!string.IsNullOrEmpty (exitMessage)) {
			Debug.Log (exitMessage);
		}
	}
}
