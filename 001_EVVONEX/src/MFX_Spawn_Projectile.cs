/*
 * Once per entry, when the state's normalized time reaches startTime percent, calls
 * SpawnProjectile(0) on the object's BFAnimationListener.
 */
using UnityEngine;

/// <summary>
/// spawn a projectile from at a designated point in an animation
/// </summary>
public class MFX_Spawn_Projectile: StateMachineBehaviour
{
    [Range(1f, 100f)]
    public float startTime;
    private float time;
	bool spawned;


    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        time = startTime * 0.01f;
		spawned = false;

        if (animator == null)
            return;
    }

    public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {

		// spawned is reset on entry, so the call happens at most once per entry. A startTime of 50
		// fires halfway through.
		if (!spawned && stateInfo.normalizedTime >= time) {
			animator.gameObject.FindComponent<BFAnimationListener> ().SpawnProjectile(0);
			spawned = true;
		}
    }
}
