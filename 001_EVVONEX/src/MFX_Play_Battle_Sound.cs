using UnityEngine;
using EVVONEX.UX.RTS;
using EVVONEX.Anvil;

/// <summary>
/// Play Sound [Battle Sound]
/// </summary>

public class MFX_Play_Battle_Sound : StateMachineBehaviour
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
	private GameObject obj;																			// Object reference (used to play surface specific impacts)

	public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		// Percent becomes a fraction of one loop, e.g. 25 gives 0.25.
		time = startTime * 0.01f;																	// Convert to percentage
		played = false;
		// Kept so the sound is placed on this animator's object.
		obj = animator.gameObject;
	}
	
	public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		// normalizedTime % 1 is the position within the current loop, so this fires once per loop.
		if( stateInfo.normalizedTime % 1 >= time && !played ) {										// When time is equal to start time
			PlaySoundBattle();
			played = true;
		} else if( !playOnce && played && stateInfo.normalizedTime % 1 <= time ) {					// Reset played state on loop
			played = false;
		}
	}

	private void PlaySoundBattle()																	// Play sound by name and parent to specific object (used to play surface specific impacts)
	{
		// Sounds play only while the active UX is battle mode; elsewhere this is silent.
		if (Anvil.ActiveUX is RTSBattleModeUX)
			BFAudioManager.PlayCompositeSound(sound, obj.transform);
	}
}
