using UnityEngine;

/// <summary>
/// Spawns an effect prefab on a named child bone on state enter and keeps, hides or destroys it on
/// state exit.
/// </summary>
public class MFXB_Start_Spawn : StateMachineBehaviour {
	//Option for retaining instance after Animator exits State
	public enum OnExit { keep, deactivate, destroy };
	//Spawn FX prefab on specified Bone
	//If Bone is null uses 'Origin'
	public enum Bone { origin, Health_Offset, launch, squad }; 

	public GameObject fxPrefab;


	/// <summary>
	/// Prefab Instance
	/// </summary>
	[Tooltip("Name of FX field to use for the spawned prefab"), Header("Prefab Instance")]
	public string fxPrefabKey;
	[Tooltip("Bone or null in hierarchy of building prefab (if bone doesn't exist it defaults to 'Origin')")]
	public Bone bone;

	/// <summary>
	/// Prefab Options
	/// </summary>
	[Tooltip("Transform it to child of bone/null"), Header("Prefab Options")]
	public bool parent;
	[Tooltip("Don't instantiate if FX prefab already exists in bone")]
	public bool uniqueFX;
	[Tooltip("Retain original XYZ rotation of prefab")]
	public bool ignoreRotation;
	[Tooltip("Ignore Y axis position of bone")]
	public bool constrainToFloor;
	[Tooltip("On machine state exit Keep prefab (self managing or continuous FX), Destroy (one-off FX) or Deactivate (repeated use FX)")]	
	public OnExit onExit;

	//Set the base GameObject - where this StateMachineBehaviour is attached
	private GameObject thisBone;
	//Record FX game object returned when spawned
	private GameObject fxInstance;

	
	override public void  OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
		if (animator.gameObject == null)
			return;

        // An assigned prefab wins over the keyed lookup.
        GameObject prefab = fxPrefab != null
            ? fxPrefab
            : MFX_Prefab.GetFXPrefab(animator, fxPrefabKey);

        if (prefab == null)
			return;

		//Sets the attached Bone to spawn on
		//Uses parent GameObject if none/null/unknown passed
		switch (bone) {
			case Bone.origin:
				thisBone = animator.gameObject;
				break;
			case Bone.Health_Offset:
				// A bone missing from the direct children falls back to the animator's object;
				// Find is not recursive.
				var temp = animator.gameObject.transform.Find(bone.ToString());
				if (temp != null) {
					thisBone = temp.gameObject;
				} else {
					thisBone = animator.gameObject;
				}
				break;
			default:
				var temp2 = animator.gameObject.transform.Find(bone.ToString());
				if (temp2 != null){
					thisBone = temp2.gameObject;
				} else {
					thisBone = animator.gameObject;
				}
				break;
		}

		//Check name of prefab with whats attached to the bone gameObject
		var existing = thisBone.transform.Find(prefab.name + "(Clone)");
		//If we only need to update, turn the FX gameObject on
		if (existing != null && uniqueFX) {
			fxInstance = existing.gameObject;
			fxInstance.SetActive(true);
		}
		//Else - instantiate our FX prefab
		else {
			fxInstance = MFX_Prefab.Spawn(prefab, thisBone, parent, ignoreRotation, constrainToFloor);
		}
	}

	/// <summary>
	/// Only the last spawned instance is tracked; keep leaves it in the scene unmanaged.
	/// </summary>
	override public void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
		if (fxInstance != null) {
			switch (onExit) {
				case OnExit.deactivate:
					fxInstance.SetActive(false);
					break;
				case OnExit.destroy:
					Destroy(fxInstance);
					break;
				default:
					break;
			}
		}
	}
}
