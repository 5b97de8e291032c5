/*
 * On state entry, searches the animator's hierarchy for a child named "wheels". On every state
 * update while the animator is active, it spins that child about its local X axis by rotation
 * degrees, so the speed follows the frame rate.
 */
using UnityEngine;

public class MFX_Wheels : StateMachineBehaviour {

	public float rotation;

	bool hasWheels;
	private Transform wheels;

	public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex){
		if (animator == null || !animator.isActiveAndEnabled) {
			return;
		}

		Transform tempBone = MFX_Prefab.FindDeepChild (animator.transform, "wheels");
		if (tempBone != null) {
			hasWheels = true;
			wheels = tempBone;
		}
	}



	public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {

		if (hasWheels && animator.isActiveAndEnabled) {
			if (wheels == null) {
				return;
			}
			// The rotation is a fixed amount each update, not scaled by Time.deltaTime.
			wheels.Rotate (Vector3.right, rotation);
		}
	}

}
