/*
 * On state entry, passes the animator's object to MFX_Prefab.MoveRotate with a rotation, a Y
 * offset and a separate duration for each, in seconds from 0 to 5.
 */
using UnityEngine;

public class MFXB_MoveRotate : StateMachineBehaviour {

	/// <summary>
	/// Move/Rotate over time
	/// </summary>
	[Header("Move/Rotate over time")]
	public float rotate;
	[Tooltip("In seconds"), Range(0, 5)]
	public float rotateTime;

	public float moveY;
	[Tooltip("In seconds"), Range(0, 5)]
	public float moveTime;

	override public void  OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
		if (animator.gameObject == null)
			return;
		
		MFX_Prefab.MoveRotate(animator.gameObject, rotate, rotateTime, moveY, moveTime);
	}
}
