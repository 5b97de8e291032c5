using UnityEngine;

/// <summary>
/// Spawns overlapping rubble pieces on state enter.
/// </summary>
public class MFXB_Rubble_Spawn : StateMachineBehaviour {

	public GameObject rubblePrefab;

	/// <summary>
	/// Prefab Instance
	/// </summary>
	[Header("Prefab Instance")]
	public string rubblePrefabKey;

    /// <summary>
    /// Rubble Options
    /// </summary>
    [Header("Rubble Options")]
    [Tooltip("Number of overlapping rubble geometry"), Range(1, 5)]
    public int number;
    [Tooltip("Time to translate in Y")]
    public float time;
    //Randomizes position on XZ axis between first and second values
    public Vector2 positionRange;
    //Randomizes scale between first and second values
    public Vector2 scaleRange;

    override public void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
		if (animator.gameObject == null)
			return;

        // An assigned prefab wins over the keyed lookup.
        GameObject prefab = rubblePrefab != null
            ? rubblePrefab
            : MFX_Prefab.GetFXPrefab(animator, rubblePrefabKey);

        // Nothing spawns when neither the field nor the key gives a prefab.
        if (prefab == null)
			return;

        MFX_Prefab.spawnRubble(prefab, number, time, positionRange, scaleRange, animator);
    }
}
