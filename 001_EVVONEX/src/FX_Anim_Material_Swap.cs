/*
 * Swaps an animated object's materials partway through a state and can restore them later.
 * OnStateEnter gathers the child renderers and clears the one-shot flags. OnStateUpdate compares
 * the state's normalized time with changeTime and revertTime and calls each action at most once
 * per entry. Reverting restores the materials recorded during the swap, so it relies on that swap
 * having happened earlier in the same entry.
 */
using UnityEngine;

public class FX_Anim_Material_Swap : StateMachineBehaviour {
	
	private Renderer[] renderer;
	private MaterialPropertyBlock matBlock;
	private MaterialPropertyBlock weaponMatBlock; 
		
	public Material newMaterial;
	public bool weapon;
	
	public float changeTime;
	public bool revert;
	public float revertTime;
	
	public bool inheritTextures;
	
	private Material[] swapArray; 
	private Material[] revertArray;
	
	private bool swapped;
	private bool reverted;
	private float lifetime;
	private Texture diffuse;
	private Texture spec;
	private Material originalMat;
	private Material originalWeaponMat;
	
	private static int sMainTexId = -1;
	private static int cMainTexId {
		get {
			if (sMainTexId == -1) {
				sMainTexId = Shader.PropertyToID("_MainTex");
			}
			return sMainTexId;
		}
	}
	private static int sSpecGlossMapId = -1;
	private static int cSpecGlossMapId {
		get {
			if (sSpecGlossMapId == -1) {
				sSpecGlossMapId = Shader.PropertyToID("_SpecGlossMap");
			}
			return sSpecGlossMapId;
		}
	}
	
	override public void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
		renderer = animator.gameObject.GetComponentsInChildren<Renderer>();

		matBlock = new MaterialPropertyBlock();
		weaponMatBlock = new MaterialPropertyBlock();
		
		// swapArray puts the new material first and the renderer's original material second, so
		// both draw on the mesh; revertArray holds only the original.
		swapArray = new Material[2];
		revertArray = new Material[1];
		
		swapped = false;
		reverted = false;
	}
	
	override public void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
		// With changeTime 0.2 and revertTime 0.8, the swap happens on the first update at or past
		// 20% of the state and the revert on the first update at or past 80%.
		if (!swapped && stateInfo.normalizedTime >= changeTime) {
			swapMaterials();
			swapped = true;
		}
		if (revert && !reverted && stateInfo.normalizedTime >= revertTime) {
			revertMaterials();
			// The reverted flag stops later repeats and is reset on each entry.
			reverted = true;
		}
	}
	
	void swapMaterials() {
		// Kept so revertMaterials can put it back.
		originalMat = renderer[0].material;
		if (inheritTextures) {
			diffuse = originalMat.GetTexture(cMainTexId);
			spec = originalMat.GetTexture(cSpecGlossMapId);
			// With inheritTextures set, the original material's diffuse and spec-gloss textures go
			// into a property block, so the new material draws with them.
			matBlock.SetTexture(cMainTexId, diffuse);
			matBlock.SetTexture(cSpecGlossMapId, spec);
			renderer[0].SetPropertyBlock(matBlock);
		}
		
		swapArray[0] = newMaterial;
		swapArray[1] = originalMat;
		
		renderer[0].materials = swapArray;
		
		// The second renderer counts as the weapon only when weapon is set and at least two
		// renderers exist. It reuses swapArray with its own original in slot 1.
		if (weapon && renderer.Length > 1) {
			originalWeaponMat = renderer[1].material;
			if (inheritTextures) {
				diffuse = originalWeaponMat.GetTexture(cMainTexId);
				spec = originalWeaponMat.GetTexture(cSpecGlossMapId);
				weaponMatBlock.SetTexture(cMainTexId, diffuse);
				weaponMatBlock.SetTexture(cSpecGlossMapId, spec);
				renderer[1].SetPropertyBlock(weaponMatBlock);
			}
			
			swapArray[1] = originalWeaponMat;
			renderer[1].materials = swapArray;
		}
	}
	
	void revertMaterials() {
		revertArray[0] = originalMat;
		renderer[0].materials = revertArray;
		
		if (weapon && renderer.Length > 1) {
			revertArray[0] = originalWeaponMat;
			renderer[1].materials = revertArray;
		}
	}
}
