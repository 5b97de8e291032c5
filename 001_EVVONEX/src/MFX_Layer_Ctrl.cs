using UnityEngine;

/// <summary>
/// Customize animator layer blending
/// </summary>
public class MFX_Layer_Ctrl : StateMachineBehaviour
{
	/// <summary>
	/// Enum values are used as layer indices, so order must match the animator's layer order: Base
	/// 0, Damage 1.
	/// </summary>
	public enum Layer
	{																								// Animation layers
		Base,
		Damage
	}
	public Layer layer;																				// Which layer should change
	public float setWeight;																			// Value of layer change
	public Layer layerB;																			// Another layer to change
	public float setWeightB;																		// Value of another layer change
	public bool revert;																				// Revert back to normal after animate?
	private float originalWeight;																	// Save original state of layer
	private float originalWeightB;																	// Save original state of another layer

	/// <summary>
	/// If layer and layerB are the same, the second set wins and its saved weight is already the
	/// changed one.
	/// </summary>
	public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		originalWeight = animator.GetLayerWeight((int)layer);										// Get original state of layer
		animator.SetLayerWeight((int)layer, setWeight);												// Change it to new value
		
		originalWeightB = animator.GetLayerWeight((int)layerB);										// Get original state of another layer
		animator.SetLayerWeight((int)layerB, setWeightB);											// Change it to new value
	}

	public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		// Without revert, the new weights persist after leaving the state.
		if( revert ) {
			animator.SetLayerWeight((int)layer, originalWeight);										// Revert back on exit
			animator.SetLayerWeight((int)layerB, originalWeightB);										// Revert another layer back on exit
		}
	}
}
