/*
 * Only in battle mode with a BattleOverlay on top, activates the child of the overlay's ScreenFx
 * that matches the spell and plays its particles on state entry. On state exit it stops those
 * particles.
 */
using EVVONEX.Anvil;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.UX;
using EVVONEX.UX.RTS;



using UnityEngine;

public class MFX_UI_ScreenFx : StateMachineBehaviour {
	public GameObject screenFx;
	public Spell spell;

	private Transform fxParent;
	private ParticleSystem fx;

	/// <summary>
	/// The enum values index ScreenFx children by order: Zeus_Thunderbolt is 0, Hades_Undead is 1,
	/// Blizzard is 2.
	/// </summary>
	public enum Spell {
		Zeus_Thunderbolt,
		Hades_Undead,
		Blizzard

	}

	override public void OnStateEnter (Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
		if (animator == null) {
			return;
		}

		RTSBattleModeUX activeBattleUX = Anvil.ActiveUX as RTSBattleModeUX;
		if (activeBattleUX == null) {
			return;
		}

		if (UIManager.Instance.GetTopDialog<BattleOverlay> () == null) {
			return;
		}

		screenFx = UIManager.Instance.GetTopDialog<BattleOverlay> ().ScreenFx;

		// Blizzard (2), for example, needs at least three children, otherwise nothing is shown.
		if (screenFx.transform.childCount <= ((int)spell)) {
			return;
		}

		fxParent = screenFx.transform.GetChild ((int)spell);
		fx = fxParent.GetComponentInChildren<ParticleSystem> ();

		fxParent.gameObject.SetActive (true);
		if (fx != null) {
			fx.Play (true);
		}
	}

	override public void OnStateExit (Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
		if (animator == null) {
			return;
		}
		if (fx != null) {
			// Only the particles are stopped, and fxParent stays active.
			fx.Stop (true);
		}
	}
}
