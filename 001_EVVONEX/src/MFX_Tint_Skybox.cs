/*
 * On state entry, tweens the color of the active terrain's skybox renderer over 0.5 seconds, from
 * its shared material's current color to tintColor. It stops quietly if there is no active UX,
 * terrain visual, skybox or renderer.
 */
using UnityEngine;

public class MFX_Tint_Skybox : StateMachineBehaviour
{
	public Color tintColor;

	private static int sColorId = -1;

	private GameObject skybox;
	private Renderer render;
	private Color original;

	/// <summary>
	/// Looks up the "_Color" shader property ID only once, and -1 means it has not been looked up
	/// yet.
	/// </summary>
	private static int cColorId {
		get {
			if (sColorId == -1) {
				sColorId = Shader.PropertyToID ("_Color");
			}
			return sColorId;
		}
	}

	public override void OnStateEnter( Animator animator, AnimatorStateInfo stateInfo, int layerIndex )
	{
		if (EVVONEX.Anvil.Anvil.ActiveUX == null || EVVONEX.Anvil.Anvil.ActiveUX.TerrainVisual == null) {
			return;
		}

		skybox = EVVONEX.Anvil.Anvil.ActiveUX.TerrainVisual.skybox;
		if (skybox == null) {
			return;
		}
		render = skybox.GetComponent<Renderer> ();
		if (render != null) {
			original = render.sharedMaterial.color;
			LeanTween.value (animator.gameObject, original, tintColor, 0.5f).setOnUpdate ((Color tint) => {
				// Reading Renderer.material gives the renderer its own material copy, so the
				// shared material keeps the color the tween started from.
				render.material.SetColor (cColorId, tint);
			});
		}
	}
}
