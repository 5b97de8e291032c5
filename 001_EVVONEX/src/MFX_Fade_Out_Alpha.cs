using UnityEngine;

/// <summary>
/// Fades out character material (character execution)
/// </summary>
public class MFX_Fade_Out_Alpha : StateMachineBehaviour
{
	/// <summary>
	/// Unlike the fade-out, the material is never swapped; only _TintColor alpha changes, so the
	/// current shader must expose it.
	/// </summary>
	private Renderer[] renderer;
	private MaterialPropertyBlock matBlock;
	private static int sColorId = -1;
	private static int cColorId { 
		get {
			if( sColorId == -1 ) { 
				sColorId = Shader.PropertyToID("_TintColor");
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
	private float elapsed;																			// Time since entering the state
	private Color color;

	public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		switch(renderType) {
			case RenderType.skinnedMesh:
				renderer = animator.gameObject.GetComponentsInChildren<SkinnedMeshRenderer>();
			break;
			case RenderType.mesh:
				renderer = animator.gameObject.GetComponentsInChildren<MeshRenderer>();
			break;
		}

		matBlock = new MaterialPropertyBlock();

		// Get textures to preserve color
		color = new Color(1f, 1f, 1f, 1f);
		lifetime = 0f;
		elapsed = 0f;
	}

	public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) 			// Fade out graphics once delay has passed
	{
		// Elapsed seconds since entry, so here delay really is in seconds.
		elapsed += Time.deltaTime;
		// Runs while lifetime <= duration, so the last step can land a frame past the end; Lerp
		// clamps alpha at 0.
		if( elapsed >= delay && lifetime <= duration ) {											// After delay, fade out new material
			fadeOut();
			lifetime += Time.deltaTime;
		}
	}

	private void fadeOut()																				// Fade out over time
	{
		// e.g. duration 2 and lifetime 1 gives alpha 0.5.
		float alpha = Mathf.Lerp(1f, 0f, lifetime / duration);
		color.a = alpha;
		matBlock.SetColor(cColorId, color);

		for( int i = 0; i < renderer.Length; i++ ) {
			renderer[i].SetPropertyBlock(matBlock);
		}
	}
}
