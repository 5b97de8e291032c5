using UnityEngine;

/// <summary>
/// Swap character material (used for execution animation only)
/// </summary>

public class MFX_Mat_Swap : StateMachineBehaviour
{
	public Material newMaterial;																	// Material to swap to
	public string newMaterialKey;
	private Material[] oldMaterials;																// Original materials
	private SkinnedMeshRenderer renderer;															// Object mesh
	public bool revertOnExit;																		// Should material revert back to original on exit?

	public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		if( animator.gameObject == null ) {
			return;
		}

		// An inspector material wins over the keyed lookup; if neither exists nothing is swapped
		// and exit finds nothing to restore.
		Material mat = ( newMaterial != null ) ? newMaterial : MFX_Prefab.GetFXMaterial(animator, newMaterialKey);
		if( mat == null ) {
			return;
		}

		renderer = animator.gameObject.GetComponentInChildren<SkinnedMeshRenderer>();					// Get mesh
		
		if( renderer == null ) {
			return;
		}
		
		// Reading .materials returns instanced copies; they are kept so exit can put them back.
		oldMaterials = renderer.materials;																// Save original materials
		Material[] newMaterials = new Material[oldMaterials.Length];
		
		// Every slot gets the same material so multi-material meshes change fully.
		for( int i = 0; i < newMaterials.Length; i++ ) {												// Swap materials
			newMaterials[i] = mat;
		}
		
		renderer.materials = newMaterials;
	}

	public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		if( !revertOnExit ) {
			return;
		}

		// Skipped when enter bailed out early and never stored materials or a renderer.
		if( animator.gameObject == null || oldMaterials == null || renderer == null ) {
			return;
		}

		renderer.materials = oldMaterials;																// Revert materials (only if revertOnExit is set to true)
	}
}
