/*
 * On entering a state, chooses between real-time shadows and a child blob object named "Shadow".
 * When realTimeShadow is set, the blob is hidden and every mesh renderer casts shadows. Otherwise
 * the blob is shown with its own shadow casting and receiving turned off, and all collected mesh
 * renderers neither cast nor receive shadows.
 */
using UnityEngine;
using UnityEngine.Rendering;

public class MFXB_Shadow : StateMachineBehaviour
{
    [Tooltip("Message displayed at start of animation")]
    public bool realTimeShadow;

    //Private Variables
    private MeshRenderer[] renders;
    private Transform blobShadow;
    private MeshRenderer blobRender;

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        // By default GetComponentsInChildren skips inactive objects, so a blob that was hidden at
        // this point is missing from this list and is configured separately below.
        renders = animator.gameObject.GetComponentsInChildren<MeshRenderer>();
        blobShadow = animator.gameObject.transform.Find("Shadow");

        if (realTimeShadow)
        {
            if(blobShadow != null) { blobShadow.gameObject.SetActive(false); }
            // The real-time branch only turns casting on; receiveShadows is left at whatever it
            // was set to before.
            foreach (MeshRenderer renderer in renders) { renderer.shadowCastingMode = ShadowCastingMode.On; }
        }
        else
        {
            if(blobShadow != null)
            {
                blobShadow.gameObject.SetActive(true);
                blobRender = blobShadow.gameObject.GetComponent<MeshRenderer>();
                blobRender.shadowCastingMode = ShadowCastingMode.Off;
                blobRender.receiveShadows = false;
            }
            foreach (MeshRenderer renderer in renders)
            {
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
        }
    }
}
