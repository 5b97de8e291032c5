/*
 * Holds the settings for a glow effect on an animator's renderers: a glow material, start and end
 * edge and emission values, a duration, and flags for copying textures and for including a second
 * weapon renderer. Its state callbacks have empty bodies.
 */
using UnityEngine;

public class FX_Anim_Material_Glow : StateMachineBehaviour {
	
	public Material glowMat;
	
	private Renderer[] renderer;
	private MaterialPropertyBlock matBlock;
	private MaterialPropertyBlock weaponMatBlock;
	public string glowMatKey;
	public bool inheritTextures;
	public bool weapon;
	
	public float startEdge;
	public float startEmission;
	public float endEdge;
	public float endEmission;
	
	public float duration;
	
	private float edge;
	private float emission;
	private float lifetime;
	private Texture diffuse;
	private Texture spec;
	private Material originalMat;
	private Material originalWeaponMat;
	
	/// <summary>
	/// Each static getter resolves its shader property name with Shader.PropertyToID on first read
	/// and caches the ID in its static field. The value -1 marks an ID not yet resolved, and the
	/// cache is shared by every instance.
	/// </summary>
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
	private static int sEdgeId = -1;
	private static int cEdgeId {
		get {
			if (sEdgeId == -1) {
				sEdgeId = Shader.PropertyToID("_Edge");
			}
			return sEdgeId;
		}
	}
	private static int sEmissionId = -1;
	private static int cEmissionId {
		get {
			if (sEmissionId == -1) {
				sEmissionId = Shader.PropertyToID("_Emission");
			}
			return sEmissionId;
		}
	}
	
	override public void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
	}
	
	override public void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
	}	
	
	void fadeOut() {
	}
	
	override public void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
	}
}
