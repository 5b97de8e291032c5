using UnityEngine;

//Simply turns off a renderer at a time in the animation
//Saves an extra animation
public class FX_Anim_Disable_Renderer : StateMachineBehaviour {
	
	private Renderer[] renderer;
		
	public bool weapon;
	public float delay;
	
	/// <summary>
	/// Collects renderers on entry so they can be hidden later in the state.
	/// </summary>
	override public void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
		renderer = animator.gameObject.GetComponentsInChildren<Renderer>();
	}
	
	override public void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
		// delay is in normalized state time, so 1 means one full loop.
		if (stateInfo.normalizedTime >= delay) {
			renderer[0].enabled = false;
			if (weapon) {
				// The second renderer is taken as the weapon and must exist when weapon is set.
				renderer[1].enabled = false;
			}
		}
	}
}
