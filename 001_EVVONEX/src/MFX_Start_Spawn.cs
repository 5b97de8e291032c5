/*
 * On state entry, takes the fxPrefab field or, if it is empty, the prefab that
 * MFX_Prefab.GetFXPrefab finds by key. It then resolves the named bone, falling back to the
 * animator's own object, and either reactivates an existing clone (when uniqueFX is set) or spawns
 * a new one. The instance is kept in fxInstance so that OnStateExit can deactivate or destroy it
 * according to onExit.
 */
using UnityEngine;

public class MFX_Start_Spawn : StateMachineBehaviour
{

	public GameObject fxPrefab;

	[Header("Prefab Instance")]
	[Tooltip("Name of FX field to use for the spawned prefab")]
	public string fxPrefabKey;

	[Tooltip("Bone or null in hierarchy of character/building prefab (if bone doesn't exist it defaults to 'Origin')")]
	public Bone bone;

	/// <summary>
	/// Each member name, other than origin, is the literal child name searched for through
	/// ToString, so renaming a member changes which object is found.
	/// </summary>
	public enum Bone
	{
		origin,
		chest,
		launch,
		weapon_trail,
		Health_Offset,
		left_weapon,
		right_weapon,
		squad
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
	/// <summary>
	/// Holds the instance from the most recent entry, and OnStateExit acts on it.
	/// </summary>
	private GameObject fxInstance;
		

	public override void OnStateEnter( Animator animator, AnimatorStateInfo stateInfo, int layerIndex )
	{
		if (animator.gameObject == null) {
			return;
		}
		GameObject fxToSpawn = (fxPrefab != null) ? fxPrefab : MFX_Prefab.GetFXPrefab (animator, fxPrefabKey);	
		if (fxToSpawn == null) {
			return;
		}	
		switch (bone) {
		case Bone.origin:
			thisBone = animator.gameObject;
			break;
		// Health_Offset is searched for under the animator object's parent rather than under the
		// animator object itself.
		case Bone.Health_Offset:
			Transform targetParent = animator.gameObject.transform.parent;
			Transform targetBone = MFX_Prefab.FindDeepChild (targetParent, bone.ToString ());
			if (targetBone != null) {
				thisBone = targetBone.gameObject;
			} else {
				thisBone = animator.gameObject;
			}
			break;
		default:
			Transform thisTrans = MFX_Prefab.FindDeepChild (animator.gameObject.transform, bone.ToString ());
			if (thisTrans != null) {
				thisBone = thisTrans.gameObject;
			} else {
				thisBone = animator.gameObject;
			}
			break;
		}	
		// "(Clone)" is the suffix Unity adds to instantiated copies; the found child is reused
		// only when uniqueFX is true.
		Transform checkChild = MFX_Prefab.FindDeepChild (thisBone.transform, fxToSpawn.name + "(Clone)");
		if (checkChild != null && uniqueFX) {
			fxInstance = checkChild.gameObject;
			fxInstance.SetActive (true);
		} else {
			fxInstance = MFX_Prefab.Spawn (fxToSpawn, thisBone, parent, ignoreRotation, constrainToFloor);
		}
	}

	public override void OnStateExit( Animator animator, AnimatorStateInfo stateInfo, int layerIndex )
	{
		if (fxInstance != null) {
			// OnExit.keep has no case, so the instance is left exactly as it is.
			switch (onExit) {
			case OnExit.deactivate:
				fxInstance.SetActive (false);
				break;
			case OnExit.destroy:
				Destroy (fxInstance);
				break;
			}
		}
	}
}
