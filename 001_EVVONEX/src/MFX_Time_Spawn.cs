/*
 * On state entry, chooses a prefab and a bone the same way the other spawners do and asks
 * MFX_Prefab.DelayedSpawn to spawn it after startTime. No reference to the spawned object is kept,
 * so nothing is cleaned up on state exit.
 */
using UnityEngine;

public class MFX_Time_Spawn : StateMachineBehaviour
{
	public GameObject fxPrefab;

	[Header("Prefab Instance")]
	public string fxPrefabKey;

	[Tooltip("Bone or null in hierarchy of character/building prefab (if bone doesn't exist it defaults to 'Origin')")]
	public Bone bone;

	public enum Bone
	{
		origin,
		chest,
		launch,
		weapon_trail,
		Health_Offset,
		left_weapon,
		right_weapon

	}

	[Header("Prefab Options")]
	[Tooltip("Make it child of the bone/null")]
	public bool parent = false;

	[Tooltip("Retain XYZ rotation of prefab")]
	public bool ignoreRotation;

	[Tooltip("Ignore Y axis position of bone")]
	public bool constrainToFloor = false;

	[Header("Time Options")]
	[Tooltip("Time to spawn")]
	public float startTime = 0f;

	override public void OnStateEnter( Animator animator, AnimatorStateInfo stateInfo, int layerIndex )
	{
		if (animator == null) {
			return;
		}
		GameObject fxToSpawn = (fxPrefab != null) ? fxPrefab : MFX_Prefab.GetFXPrefab (animator, fxPrefabKey);	
		if (fxToSpawn == null) {
			return;
		}
		GameObject spawnBone = null;
		switch (bone) {
		case Bone.origin:
			spawnBone = animator.gameObject;
			break;
		case Bone.Health_Offset:
			// Looks only among the direct children of the animator object's parent, with no deep
			// search.
			Transform healthBone = animator.gameObject.transform.parent.Find (bone.ToString ());
			if (healthBone != null) {
				spawnBone = healthBone.gameObject;
			} else {
				spawnBone = animator.gameObject;
			}
			break;
		default:
			// Only direct children of the animator object are checked; a deeper bone falls back to
			// the animator object.
			Transform tempBone = animator.gameObject.transform.Find (bone.ToString ());
			if (tempBone != null) {
				spawnBone = tempBone.gameObject;
			} else {
				spawnBone = animator.gameObject;
			}
			break;
		}
		MFX_Prefab.DelayedSpawn (startTime, fxToSpawn, spawnBone, parent, ignoreRotation, constrainToFloor);
	}
}
