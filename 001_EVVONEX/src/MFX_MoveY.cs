using UnityEngine;

public class MFX_MoveY : StateMachineBehaviour
{
	public float moveY;																				// Y axis to move to over time
	[Tooltip("In seconds")]
	[Range(0f, 5f)]
	public float moveTime = 0f;																		// Time to move over
	public float delay;																				// Delay before moving
	
	public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		// Requires a parent transform; the parent, not the animated object, moves.
		GameObject parent = animator.gameObject.transform.parent.gameObject;
		// moveY is an absolute Y target, not an offset.
		LeanTween.delayedCall(delay, (f) => {															// Start delay
			if( animator != null ) {																	// Check if gameobject still exists
				LeanTween.moveY(parent, moveY, moveTime);													// Move gameobject over time
			}
		});
	}		
}
