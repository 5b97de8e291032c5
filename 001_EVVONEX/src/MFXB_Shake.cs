/*
 * Jitters the animator's object in local X and Z around the position recorded on entry. The shake
 * starts startTime seconds into the state, lasts duration seconds, and then the object is returned
 * to that position once.
 */
using UnityEngine;

public class MFXB_Shake : StateMachineBehaviour {

	public float startTime;
	public float duration;
	public float magnitude;
	protected Vector3 originalPos;

	private float lifetime;
	private bool backToPos;
	private float time;
	private Transform building;

	override public void  OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
		building = animator.gameObject.transform;
		originalPos = building.localPosition;
				
		lifetime = 0f;
		time = 0f;
		backToPos = false;
	}
	
	override public void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {

		time += Time.deltaTime;
		
		if (time >= startTime && lifetime <= duration) 
		{
			float percentComplete = lifetime / duration;
			// The damper stays at 1 for the first three quarters of the shake and then falls
			// linearly to 0. At 0.875 complete it is 1 - (3.5 - 3) = 0.5.
			float damper = 1.0f - Mathf.Clamp ( 4.0f * percentComplete - 3.0f, 0.0f, 1.0f);
			
			// Oscillate position in x and z
			float x = Random.value * 2.0f - 1.0f;
			float y = Random.value * 2.0f - 1.0f;
			x *= magnitude * damper;
			y *= magnitude * damper;
			
			
			//Function cannot be changed at runtime so hard coded axis (EVVONEX change?)
			building.localPosition = new Vector3(x + originalPos.x, originalPos.y, y + originalPos.z);
			lifetime += Time.deltaTime;
		}
		else if (lifetime > duration && !backToPos)
		{
			// Runs once, after lifetime passes duration, to remove the last random offset.
			building.localPosition = originalPos;
			backToPos = true;
		}		
	}
}
