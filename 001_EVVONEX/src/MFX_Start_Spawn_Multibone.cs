/*
 * Works like the single-bone spawner, but scans only the direct children of the animator object.
 * Each active child whose name contains the bone name gets an effect, so children named "launch_L"
 * and "launch_R" would each get one. A clone is reused only when it is a direct child of that bone
 * and uniqueFX is set.
 */
using UnityEngine;
using System.Collections.Generic;

public class MFX_Start_Spawn_Multibone : StateMachineBehaviour
{

	public GameObject fxPrefab;

	[Header("Prefab Instance")]
	public string fxPrefabKey;

	[Tooltip("Bone or null in hierarchy of character/building prefab (if bone doesn't exist it defaults to 'Origin')")]
	public Bone bone;

	public enum Bone
	{
		launch,
		weapon_trail
	}

	[Header("Prefab Options")]
	[Tooltip("Transform it to child of bone/null")]
	public bool parent = false;

	[Tooltip("Don't instantiate if FX prefab already exists in bone")]
	public bool uniqueFX = false;

	[Tooltip("Retain original XYZ rotation of prefab")]
	public bool ignoreRotation;

	[Tooltip("Ignore Y axis position of bone")]
	public bool constrainToFloor = false;

	[Tooltip("On machine state exit Keep prefab (self managing or continuous FX), Destroy (one-off FX) or Deactivate (repeated use FX)")]
	public OnExit onExit = OnExit.keep;

	public enum OnExit
	{
		keep,
		deactivate,
		destroy
	}


	private GameObject thisBone;
	private GameObject fxInstance;
	private List<GameObject> instances = new List<GameObject>();
		

	public override void OnStateEnter( Animator animator, AnimatorStateInfo stateInfo, int layerIndex )
	{
		if (animator.gameObject == null) {
			return;
		}
		GameObject fxToSpawn = (fxPrefab != null) ? fxPrefab : MFX_Prefab.GetFXPrefab (animator, fxPrefabKey);	
		if (fxToSpawn == null) {
			return;
		}
		string boneName = bone.ToString();
		Transform parentTransform = animator.gameObject.transform;
		// Only immediate children are checked; deeper descendants are never matched.
		for (int index = 0; index < parentTransform.childCount; index++) {
			Transform child = parentTransform.GetChild (index);
			if (child.name.Contains (boneName) && child.gameObject.activeSelf) {
				thisBone = child.gameObject;
				// Transform.Find with a plain name looks only at the bone's direct children,
				// unlike the deep search in MFX_Start_Spawn.
				Transform checkChild = thisBone.transform.Find (fxToSpawn.name + "(Clone)");
				if (checkChild != null && uniqueFX) {
					fxInstance = checkChild.gameObject;
					fxInstance.SetActive (true);
				} else {
					fxInstance = MFX_Prefab.Spawn (fxToSpawn, thisBone, parent, ignoreRotation, constrainToFloor);					
				}
			}
			instances.Add (fxInstance);
		}
	}
}
