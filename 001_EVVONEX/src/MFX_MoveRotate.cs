using UnityEngine;

/// <summary>
/// Move & rotate an object over time [Used for building construction]
/// </summary>

public class MFX_MoveRotate : StateMachineBehaviour
{
	[Header("Move/Rotate over time")]
	public float rotate;																			// Amount to rotate over time
	[Tooltip("In seconds")]
	[Range(0f, 5f)]
	public float rotateTime = 0f;																	// Rotation speed
	public float moveY;																				// Move on Y axis over time
	[Tooltip("In seconds")]
	[Range(0f, 5f)]
	public float moveTime = 0f;																		// Move speed
	public float delay;																				// When to start moving/rotating

	public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		// Throws if the animator has no parent; the parent is the object moved.
		GameObject parent = animator.gameObject.transform.parent.gameObject;
		// The check runs after the delay because the object may be destroyed meanwhile.
		LeanTween.delayedCall(delay, (f) => {															// Start delay
			if( animator != null ) {															// Check if gameobject still exists
				MFX_Prefab.MoveRotate(parent, rotate, rotateTime, moveY, moveTime);						// Move/Rotate parent gameObject (if we move/rotate the child we'll have more fun)
			}
		});
	}
}
