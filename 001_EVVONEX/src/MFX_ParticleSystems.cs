using UnityEngine;

/// <summary>
/// Change particle playback [destroy, stop, etc][Used for disabling construction particle (particle are child objects of Regenerate object)]
/// </summary>

public class MFX_ParticleSystems : StateMachineBehaviour
{
	public enum Action
	{																								// What should the particles play should do
		Destroy,																					// Destroy particle object
		Stop,																						// Stop particle object
		StopNClear,																					// Stop and clear particle object
		Pause,																						// Pause object
		Play																						// Play particle object
	}
	public Action action;

	public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		// Only Destroy and Stop are handled; StopNClear, Pause and Play do nothing.
		switch(action) {
			case Action.Destroy:
				DestroyParticles(animator);
			break;

			case Action.Stop:
				StopParticles(animator);
			break;
		}
	}

	private void DestroyParticles(Animator anim)
	{
		// Only direct children are checked, by name substring "FX_", case-sensitive.
		foreach( Transform child in anim.gameObject.transform ) {
			if( child.name.Contains("FX_") ) {														// Destroy any system that contains FX! (oh the horror) [*insert virtual hate mark]
				Object.Destroy(child.gameObject);
			}
		}
	}

	private void StopParticles(Animator anim)
	{
		ParticleSystem[] psystems = anim.GetComponentsInChildren<ParticleSystem>();
		foreach( ParticleSystem p in psystems ) {
			// Emission stops but live particles finish naturally; true includes child systems.
			p.Stop(true, ParticleSystemStopBehavior.StopEmitting);										// Stop emitting
		}
	}
}
