/*
 * Shakes the animator object's parent in X and Z around the position it had on state entry. The
 * shake starts once startTime has passed and runs for duration seconds, then the parent is put
 * back once.
 */
using UnityEngine;
 
public class MFX_Unit_Shake : StateMachineBehaviour {
	public float startTime;
	public float duration;    
	public float magnitude;  
	protected Vector3 originalPos;
	private float lifetime = 0f;
	private bool backToPos = false;
	private float time = 0f;

	private Transform unit;
 
	public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
		unit = animator.gameObject.transform.parent;

		originalPos = unit.localPosition;
		lifetime = 0f;
		time = 0f;
		backToPos = false;
	}

	public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
		time += Time.deltaTime;
		// time counts seconds since entry; lifetime counts only seconds spent shaking, so the
		// shake window runs from startTime to startTime + duration.
		if (time >= startTime && lifetime <= duration) {
			float percentComplete = lifetime / duration;
			// The shake is at full strength for the first 75% and then fades linearly; at 87.5%
			// the result is 1 − clamp(3.5 − 3) = 0.5.
			float power = 1f - Mathf.Clamp (4f * percentComplete - 3f, 0, 1);

			float Xs = Random.value * 2f - 1f;
			float Zs = Random.value * 2f - 1f;
			Xs *= magnitude * power;
			Zs *= magnitude * power;

			// Y is kept at its original value, so the unit moves only horizontally.
			unit.localPosition = new Vector3 (Xs + originalPos.x, originalPos.y, Zs + originalPos.z);
			lifetime += Time.deltaTime;
		} else if (lifetime > duration && !backToPos) {
			unit.localPosition = originalPos;
			backToPos = true;
		}
	}
}
