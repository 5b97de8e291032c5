/*
 * On state entry, rearranges the materials of the first renderer under the animator. The statue
 * look uses two slots, the statue material then the creature's own material; the titan look uses
 * one slot, the creature's own material only.
 */
using UnityEngine;

public class MFX_Titan_Mat : StateMachineBehaviour
{

	private Renderer renderer;
	private Material mythMaterial;
	private Material[] toStatue = new Material[2];
	private Material[] toTitan = new Material[1];
	public Visual visual;
	public Material statueMaterial;

	public enum Visual
	{
		statue,
		titan
	}

	public override void OnStateEnter( Animator animator, AnimatorStateInfo stateInfo, int layerIndex )
	{
		renderer = animator.gameObject.GetComponentInChildren<Renderer> ();

		Material firstMat = renderer.materials [0];

		// Instance material names gain a suffix such as " (Instance)", so a name containment test
		// is used. If the statue look is already applied, the creature's material is taken from
		// slot 1 instead.
		if (!firstMat.name.Contains (statueMaterial.name)) {
			mythMaterial = renderer.materials [0];
		} else {
			// With only one material that is the statue, mythMaterial keeps whatever value it held
			// from an earlier entry.
			if (renderer.materials.Length > 1) {
				mythMaterial = renderer.materials [1];
			}
		}

		switch (visual) {
		case Visual.statue:
			toStatue [0] = statueMaterial;
			toStatue [1] = mythMaterial;
			renderer.materials = toStatue;
			break;
		case Visual.titan:
			toTitan [0] = mythMaterial;
			renderer.materials = toTitan;
			break;		
		}
	}

}
