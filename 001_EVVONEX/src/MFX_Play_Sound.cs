using UnityEngine;

/// <summary>
/// Play Sound
/// </summary>

public class MFX_Play_Sound : StateMachineBehaviour
{
	[Tooltip("Name of sound")]
	public string sound;																			// Sound name
	[Tooltip("Percentage of the current animation")]
	[Range(1, 100)]
	public float startTime = 0;																		// Percentage of the current animation (not the length just percentage so 25% will be 25% of the total time in the current animation
	[Tooltip("If animation loops it plays the sound just once")]
	public bool playOnce;																			// If animation loops only play the sound once
	private float time;																				// Time of playback
	private bool played;																			// Has sound been played

	public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		// Percent becomes a loop fraction, e.g. 50 gives 0.5.
		time = startTime * 0.01f;																	// Convert to percentage
		played = false;
	}
	
	public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		// Position within the current loop is used, so looping clips can retrigger.
		if( stateInfo.normalizedTime % 1 >= time && !played ) {										// When time is equal to start time
			PlaySound();
			played = true;
		} else if( !playOnce && played && stateInfo.normalizedTime % 1 <= time ) {					// Reset played state on loop
			played = false;
		}
	}

	private void PlaySound()																		// Play sound by name and parent to specific object (used to play surface specific impacts)
	{
		BFAudioManager.PlaySound(sound);
	}
}
