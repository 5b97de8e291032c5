using UnityEngine;

/// <summary>
/// This is used for footsteps
/// </summary>

public class MFX_Play_Sounds : StateMachineBehaviour
{
	[Tooltip("Name of sounds")]
	public string[] sounds;																			// Sounds names
	[Tooltip("Percentage of the current animation")]
	[Range(1, 100)]
	public float startTime = 0;																		// Percentage of the current animation (not the length just percentage so 25% will be 25% of the total time in the current animation
	[Tooltip("If animation loops it plays the sound just once")]
	public bool playOnce;																			// If animation loops only play the sound once
	private float time;																				// Time of playback
	private bool played;																			// Has sound been played

	public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		// Percent becomes a loop fraction, e.g. 10 gives 0.1.
		time = startTime * 0.01f;																	// Convert to percentage
		played = false;
	}
	
	public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		// All listed sounds fire together at the same point in each loop.
		if( !played && stateInfo.normalizedTime % 1 >= time ) {										// When time is equal to start time
			PlaySounds();
			played = true;
		} else if( !playOnce && played && stateInfo.normalizedTime % 1 <= time ) {					// Reset played state on loop
			played = false;
		}
	}


	private void PlaySounds()																		// Play sounds by name
	{
		for( int i = 0; i < sounds.Length; i++ ) {
			// Null entries are skipped; empty strings are still passed on.
			if( sounds[i] != null ) {
				BFAudioManager.PlaySound(sounds[i]);
			}
		}
	}
}
