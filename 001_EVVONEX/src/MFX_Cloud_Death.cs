using UnityEngine;

/// <summary>
/// Fades the first child renderer's _Opacity from 1 to 0 over duration seconds, then removes the
/// unit.
/// </summary>
public class MFX_Cloud_Death : StateMachineBehaviour
{
    private Renderer renderer;
    private MaterialPropertyBlock matBlock;
    [Tooltip("In seconds")]
    [Range(0, 10)]
    public float duration;
    private float time, opacity;

    // Shader IDs
    private static int sOpacityId = -1;
    private static int cOpacityId { get { return sOpacityId == -1 ? sOpacityId = Shader.PropertyToID("_Opacity") : sOpacityId; } }

    // OnStateEnter is called when a transition starts and the state machine starts to evaluate this state
    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        // Only the first Renderer found is faded.
        renderer = animator.gameObject.GetComponentInChildren<Renderer>();
        matBlock = new MaterialPropertyBlock();
        time = 0;
    }

    // OnStateUpdate is called on each Update frame between OnStateEnter and OnStateExit callbacks

    public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        // With duration 0 the first update writes opacity via Lerp with a NaN ratio, and removal
        // happens on the next update.
        if (time <= duration)
        {
            fadeOut();
        }
        else
        {
            // Assumes the animator has a parent; the parent is hidden before this object is
            // destroyed.
            animator.transform.parent.gameObject.SetActive(false );
            Destroy(animator.gameObject);
        }

        // Counts up even after the removal branch runs, since Destroy takes effect at the end of
        // the frame.
        time += Time.deltaTime;
    }

    private void fadeOut()
    {
        opacity = Mathf.Lerp(1, 0, time / duration);

        matBlock.SetFloat(cOpacityId, opacity);

        if (renderer != null) { renderer.SetPropertyBlock(matBlock); }
    }
}
