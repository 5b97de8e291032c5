using UnityEngine;
using EVVONEX.Anvil;

/// <summary>
/// Plays a spell light effect on start, driving the terrain light animator and the local omni light
/// animator by spell ID, or tweening the omni light directly when it has no animator.
/// </summary>
public class FX_Spell_Light_Ctrl : MonoBehaviour {
	public int spellID;																		// Set from Spell struct to trigger animation

	public Light omniLight;
	public Color lightColor;
	[Range(0, 8)]
	public float maxIntensity;
	public float duration;

	private Light rLight;																	// The terrian light object to control
	private Animator rAnim;
	private Animator omniAnim;

	// Use this for initialization
	void Start() {
		// Null check that only passes in battle mode, where the terrain visual exists
		var mode = EVVONEX.Anvil.Anvil.ActiveUX as EVVONEX.UX.RTS.RTSBattleModeUX;
		// Outside battle mode there is no terrain light to drive, so the omni light is left
		// untouched as well.
		if (mode == null)
			return;

		if (mode.TerrainVisual == null)
			return;

		// Access the appropriate terrain object for this summoning location
		rLight = EVVONEX.Anvil.Anvil.ActiveUX.TerrainVisual.ActiveLight;
		if (rLight != null) {
			// Access the animator on the terrain object
			rAnim = rLight.GetComponent<Animator>();
			if (rAnim != null) {
				// Check against invalid IDs
				if (spellID > 0) {
					// Trigger the animation on its animator
					rAnim.SetInteger("Spell", spellID);
					rAnim.SetTrigger("StartSpell");
					// The Spell integer is cleared half a second later so the animator does not
					// re-enter the spell state.
					LeanTween.delayedCall(0.5f, Reset);									// Reset the ID & trigger so the animator doesn't loop
				}
			}

		}

		if (omniLight != null) {
			omniAnim = omniLight.GetComponent<Animator>();
			// The omni animator gets the ID even when it is zero or negative, unlike the terrain
			// animator.
			if (omniAnim != null) {
				omniAnim.SetInteger("Spell", spellID);
				// Reset clears both animators, so the earlier of the two delayed calls also clears
				// the terrain ID.
				LeanTween.delayedCall(0.1f, Reset);
			} else 
				animLight();		// Tween the light directly if there is no light animator

		}
	}

	private void Reset() {
		if (rAnim != null) {
			rAnim.SetInteger("Spell", 0);
		}
		if (omniAnim != null) {
			omniAnim.SetInteger("Spell", 0);
		}
	}

	private void animLight() {
		omniLight.color = lightColor;
		// Fades up to maxIntensity over half the duration, then back to zero over the other half;
		// a duration of 2 gives 1 second each way.
		LeanTween.value(omniLight.gameObject, (float a) => { omniLight.intensity = a; }, 0, maxIntensity, duration * 0.5f)
			.setOnComplete( () => {	LeanTween.value(omniLight.gameObject, (float a) => { omniLight.intensity = a; }, maxIntensity, 0, duration * 0.5f); });
	}
}
