/*
 * On state entry, stops every particle system under the animator object; Stop(true) also stops
 * each system's child systems.
 */
using UnityEngine;

public class MFX_Stop_Emission : StateMachineBehaviour
{
	private Material originalMat;

	override public void OnStateEnter( Animator animator, AnimatorStateInfo stateInfo, int layerIndex )
	{
		ParticleSystem[] particles = animator.gameObject.GetComponentsInChildren<ParticleSystem> ();
		foreach (ParticleSystem particle in particles) {
			particle.Stop (true);
		}
	}
}
