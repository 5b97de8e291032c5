/*
 * On state entry, copies speed to the first FX_Rotate under the animator object; the value is not
 * restored when the state is left.
 */
using UnityEngine;

public class MFX_Turret : StateMachineBehaviour {

	public float speed;

	private FX_Rotate turret;

	override public void OnStateEnter( Animator animator, AnimatorStateInfo stateInfo, int layerIndex )
	{
		if (animator == null) {
			return;
		}
		turret = animator.gameObject.GetComponentInChildren<FX_Rotate> ();
		if (turret == null) {
			return;
		}
		turret.speed = speed;
	}
}
