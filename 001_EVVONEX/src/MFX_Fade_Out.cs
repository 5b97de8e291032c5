using UnityEngine;
using EVVONEX.UX.RTS;
using EVVONEX.Anvil;

/// <summary>
/// Fades out character material (character execution)
/// </summary>

public class MFX_Fade_Out : StateMachineBehaviour
{
	public Material material;																		// Material to use while fading
	public string materialKey;
	private Renderer[] renderer;
	private MaterialPropertyBlock matBlock;
	private MaterialPropertyBlock weaponMatBlock;													// Weapon material
	private static int sMainTexId = -1;
	private static int sColorId = -1;
	private static int cMainTexId { 
		get {
			if( sMainTexId == -1 ) { 
				sMainTexId = Shader.PropertyToID("_MainTex");
			}
			return sMainTexId;
		} 
	}
	private static int cColorId { 
		get {
			if( sColorId == -1 ) { 
				sColorId = Shader.PropertyToID("_Color");
			}
			return sColorId;
		} 
	}
	public enum RenderType
    {
		skinnedMesh,																				// Mesh is a skinned mesh renderer
		mesh																						// Mesh is a normal renderer
	}
	public RenderType renderType;
	[Tooltip("In seconds (is independent of the animation's normalized time)")]
	public float delay;																				// When should fade out start
	[Tooltip("In seconds (is independent of the animation's normalized time)")]
	public float duration;																			// How long should fade out last
	private float lifetime;
	private Texture[] diffuse;
	private Color color;
	private Material oldMaterial;
	private Material newMaterial;
	private RTSBaseObjectUX ux = null;
	
	public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		// An inspector-assigned material wins; the keyed lookup is only a fallback, and if neither
		// yields one the whole effect stays inert.
		newMaterial = ( material != null ) ? material : MFX_Prefab.GetFXMaterial(animator, materialKey);
		if( newMaterial == null ) {
			return;
		}

		// Only the chosen renderer kind is collected, so a model mixing skinned and plain meshes
		// fades only part of itself.
		switch(renderType) {
			case RenderType.skinnedMesh:
				renderer = animator.gameObject.GetComponentsInChildren<SkinnedMeshRenderer>();
			break;
			case RenderType.mesh:
				renderer = animator.gameObject.GetComponentsInChildren<MeshRenderer>();
			break;
		}

		matBlock = new MaterialPropertyBlock();

		ux = RTSBaseObjectUX.GetFromAnimator(animator);

		// Get textures to preserve color
		color = new Color(1f, 1f, 1f, 1f);
		diffuse = new Texture[renderer.Length];

		// Each renderer's own main texture is copied into the shared block so the swapped fade
		// material still shows the original diffuse.
		for( int i = 0; i < renderer.Length; i++ ) {
			// Reading .material gives this renderer its own material instance.
			matBlock.Clear();
			oldMaterial = renderer[i].material;
			diffuse[i] = oldMaterial.GetTexture(cMainTexId);

			if( diffuse[i] != null ) {
				matBlock.SetTexture(cMainTexId, diffuse[i]);
			}

			renderer[i].SetPropertyBlock(matBlock);
		}

		lifetime = 0f;
	}

	/// <summary>
	/// Runs every frame; the fade and the shadow step are checked independently.
	/// </summary>
	public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) 			// Fade out graphics once delay has passed
	{
		if( newMaterial == null ) {
			return;
		}

		// delay is compared with the state's elapsed time in seconds, as the tooltip says.
		if( stateInfo.normalizedTime * stateInfo.length >= delay && lifetime <= duration ) {			// After delay, fade out new material
			RTSBaseObjectVisual view = animator.GetComponentInParent<RTSBaseObjectVisual>();
			if (view != null )
			{
				// This local shadows the field ux; only its DoSuppressFadeOut flag is read here.
				RTSBattleObjectUX ux =  view.UXObject as RTSBattleObjectUX;
				if (ux != null && ux.DoSuppressFadeOut )
				{
					return;
				}
			}
			for( int i = 0; i < renderer.Length; i++ ) {
				// The material is reassigned every frame the fade runs, not once.
				renderer[i].material = newMaterial;
			}
			
			fadeOut();
			lifetime += Time.deltaTime;
		}

		// The fade runs from delay to delay + duration, so the shadow step waits for its end.
		if( stateInfo.normalizedTime * stateInfo.length >= delay + duration && renderer.Length > 0 && renderer[0] != null ) {		// When fade out animaiton is complete
			// A blob shadow is removed if present; otherwise only the first renderer stops casting
			// a shadow.
			if( ux != null && ux.BlobShadow != null )
				ux.DestroyBlobShadow();
			else
				renderer[0].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		}
	}

	private void fadeOut()																				// Fade out over time
	{
		// lifetime/duration is clamped by Lerp, e.g. 0.25s of a 1s fade gives alpha 0.75; a zero
		// duration divides to NaN or infinity.
		float alpha = Mathf.Lerp(1f, 0f, lifetime / duration);
		color.a = alpha;
		matBlock.SetColor(cColorId, color);

		for( int i = 0; i < renderer.Length; i++ ) {
			renderer[i].GetPropertyBlock(matBlock);
			matBlock.SetColor(cColorId, color);
			renderer[i].SetPropertyBlock(matBlock);
		}
	}
}
