using UnityEngine;

/// <summary>
/// Control an object glow over time (occupation script)
/// </summary>
public class MFX_Glow : StateMachineBehaviour
{
	private Renderer[] renderer;
	private MaterialPropertyBlock matBlock;
	public Material material;																		// Glow material to use
	public Color glowColor;																			// Glow color
	public float startEdge;																			// Starting edge value
	public float startEmission;																		// Starting emission value
	public float endEdge;																			// Edge value to fade to
	public float endEmission;																		// Emission value to fade to
	public float duration;																			// Duration of glow effect over time
	private float edge;																				// Current edge value
	private float emission;																			// Current emission value
	private float lifetime;																			// Current lifetime
	private Texture diff;																			// Diffuse in case it is in matBlock and we need to replace it
	private Texture bump;																			// Bump/normal in case it is in matBlock and we need to replace it
	private Texture spec;																			// Specualr in case it is in matBlock and we need to replace it
	private Material originalMat;																	// Original material before swap (We can revert back to this later)
	private static int sGlowId = -1;
	private static int sMainTexId = -1;
	private static int sSpecGlossMapId = -1;
	private static int sBumpMapId = -1;
	private static int sEdgeId = -1;
	private static int sEmissionId = -1;
	private static int cGlowId { 
		get {
			if( sGlowId == -1 ) { 
				sGlowId = Shader.PropertyToID("_Glow");
			}
			return sGlowId;
		} 
	}
	private static int cMainTexId { 
		get {
			if( sMainTexId == -1 ) { 
				sMainTexId = Shader.PropertyToID("_MainTex");
			}
			return sMainTexId;
		} 
	}
	private static int cSpecGlossMapId { 
		get {
			if( sSpecGlossMapId == -1 ) { 
				sSpecGlossMapId = Shader.PropertyToID("_SpecGlossMap");
			}
			return sSpecGlossMapId;
		} 
	}
	private static int cBumpMapId { 
		get {
			if( sBumpMapId == -1 ) { 
				sBumpMapId = Shader.PropertyToID("_BumpMap");
			}
			return sBumpMapId;
		} 
	}
	private static int cEdgeId { 
		get {
			if( sEdgeId == -1 ) { 
				sEdgeId = Shader.PropertyToID("_Edge");
			}
			return sEdgeId;
		} 
	}
	private static int cEmissionId { 
		get {
			if( sEmissionId == -1 ) { 
				sEmissionId = Shader.PropertyToID("_Emission");
			}
			return sEmissionId;
		} 
	}

	public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		// Only the first skinned mesh renderer is affected; a model with none throws at the next
		// line.
		renderer = animator.gameObject.GetComponentsInChildren<SkinnedMeshRenderer>();

		matBlock = new MaterialPropertyBlock();

		// Reading .material creates an instance; that instance is what gets restored on exit.
		originalMat = renderer[0].material;																// Get original material for reverting it back after effect
		diff = originalMat.GetTexture(cMainTexId);														// Get textures from original material
		bump = originalMat.GetTexture(cBumpMapId);
		spec = originalMat.GetTexture(cSpecGlossMapId);

		// Textures are copied into the block so the glow material renders with the model's own
		// maps.
		if( diff != null ) {																			// Set textures in new materialpropblock
			matBlock.SetTexture(cMainTexId, diff);
		}

		if( spec != null ) { 
			matBlock.SetTexture(cSpecGlossMapId, spec);
		}

		if( bump != null ) {
			matBlock.SetTexture(cBumpMapId, bump);
		}

		matBlock.SetColor(cGlowId, glowColor);															// Set glow color
		renderer[0].SetPropertyBlock(matBlock);															// Set the matBlock to new materialproperty (not sure if this is necessary but its a failsafe)
		// The block is set before the swap; blocks persist on the renderer across material
		// changes.
		renderer[0].material = material;																// Swap material to glow version
		lifetime = 0f;
	}

	public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		lifetime += Time.deltaTime;																		// Increase lifetime

		fadeOut();
	}

	private void fadeOut()																				// Fade out over time
	{
		// Progress past duration is clamped by Lerp, so values hold at the end ones; zero duration
		// gives NaN or infinity.
		edge = Mathf.Lerp(startEdge, endEdge, lifetime / duration);										// Interpolate edge over time
		emission = Mathf.Lerp(startEmission, endEmission, lifetime / duration);							// Interpolate emission over time

		matBlock.SetFloat(cEdgeId, edge);																// Set edge in matBlock
		matBlock.SetFloat(cEmissionId, emission);														// Set emission in matBlock

		renderer[0].SetPropertyBlock(matBlock);															// Set the matBlock to new materialproperty
	}

	public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		// Assumes OnStateEnter ran and found a renderer.
		renderer[0].material = originalMat;																// Revert material to original when exiting state
	}
}
