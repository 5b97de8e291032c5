/*
 * Pulses the _Color of the renderers under the animator's first child between fromRGB and toRGB
 * through one shared MaterialPropertyBlock, then sets them to white on exit. OnStateEnter must run
 * first, since it gathers the renderers and creates the block.
 */
using UnityEngine;

//Monobehaviours attached the the Animation StateMachine Monobehaviour.
//Allows stateful (i.e. over time/alpha/animation frame) attachments to animation.

public class MFXB_Color_Pulse : StateMachineBehaviour
{ 
	private Renderer[] renderers;
	private MaterialPropertyBlock matBlock;

	public Vector3 fromRGB;
	public Vector3 toRGB;
	
	[Range(0,5)]
	public float duration;
	
	private float life;
	private Color temp;

    //cache property IDs
    private static int sColorId = -1;
    private static int cColorId
    {
        get
        {
            if (sColorId == -1)
            {
                sColorId = Shader.PropertyToID("_Color");
            }
            return sColorId;
        }
    }
	
	override public void  OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
		// GetChild(0) needs the animator's object to have at least one child.
		Transform obj = animator.transform.GetChild(0);

		renderers = obj.gameObject.GetComponentsInChildren<Renderer>();
		matBlock = new MaterialPropertyBlock();

		life = stateInfo.normalizedTime;

	}
	
	/// <summary>
	/// life starts at the entry's normalized time and then grows in seconds. PingPong(life,
	/// duration/2) rises and falls between 0 and duration/2; dividing by duration and halving gives
	/// a factor from 0 to 0.25. For example, with duration 2 the factor peaks at 0.25 after one
	/// second and returns to 0 at two.
	/// </summary>
	override public void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {

		//Ping pongs the glow
		float glowLife = Mathf.PingPong(life, (duration*0.5f))/duration*0.5f;
		
		//Colour change function
		var r = Mathf.Lerp(fromRGB.x, toRGB.x, glowLife);
		var g = Mathf.Lerp(fromRGB.y, toRGB.y, glowLife);
		var b = Mathf.Lerp(fromRGB.z, toRGB.z, glowLife);
		temp = new Color(r, g, b);

		//set material property block colour
        matBlock.SetColor(cColorId, temp);
		//set renderer
		foreach (Renderer renderer in renderers) {
			renderer.SetPropertyBlock(matBlock);
		}
		
		life += Time.deltaTime;
	}
	
	override public void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {

		matBlock.SetColor(cColorId, new Color(1, 1, 1));
		foreach (Renderer renderer in renderers) {
			renderer.SetPropertyBlock(matBlock);
		}
	}
}
