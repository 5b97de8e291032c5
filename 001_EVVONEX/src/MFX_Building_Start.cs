using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Places one random decoration under each sized slot of the building's Props child.
/// </summary>
public class MFX_Building_Start : StateMachineBehaviour {

	public GameObject[] smallDeco;
	public GameObject[] mediumDeco;
	public GameObject[] largeDeco;

	//Record all the FX gameObjects spawned by this statemachine.
	private List<GameObject> props;

	override public void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {

		// Only creates the props list on start
		if (props == null) {
			props = new List<GameObject>();
			SetProps(animator);
		}
	}

	/// <summary>
	/// Sets the prop geometry.
	/// Retains record of GameObject instance spawned to destroy on state exit
	/// </summary>
	/// <param name="anim">Animator component.</param>
	public void SetProps(Animator anim){
		//Parent to attach prop geometry
		Transform objProps = MFX_Prefab.FindDeepChild(anim.transform.parent,"Props");
		//Prevent if parent bone doesn't exist i.e. building prefab doesn't have a Props child bone!
		if (objProps != null) {
			//Temp GameObject
			GameObject qq = null;
			//Counter
			int i = 0;
			for (int j = 0; j < objProps.childCount; j ++){
				qq = null;
				//Work out whether is property size
				//Randomly instantiate decoration prefab from arrays and parent to respective transform bone
				if (objProps.GetChild(j).name.Contains("sm") && smallDeco.Length > 0) {
					//Random array index
					i = Random.Range(0, smallDeco.Length);
					if (smallDeco[i] != null) {
						//Instantiate prefab
						qq = Instantiate(smallDeco[i]);
					}
				} else if (objProps.GetChild(j).name.Contains("med") && mediumDeco.Length > 0) {
					i = Random.Range(0, mediumDeco.Length);
					if (mediumDeco[i] != null) {
						qq = Instantiate(mediumDeco[i]);
					}
				} else if (objProps.GetChild(j).name.Contains("lrg") && largeDeco.Length > 0) {
					i = Random.Range(0, largeDeco.Length);
					if (largeDeco[i] != null) {
						qq = Instantiate(largeDeco[i]);
					}
				} else {
					// Slots with no size match, or whose array is empty, are skipped.
					continue;
				}

				// Null array entries leave that slot empty instead of retrying.
				if (qq == null) {
					continue;
				}

				//Set GameObect in hierarchy...
				props.Add(qq);

				// Parented to the slot and centred on it; rotation and scale are left as
				// instantiated.
				qq.transform.parent = objProps.GetChild(j).transform;
				qq.transform.localPosition = Vector3.zero;
			}
		}
	}
}
