/*
 * Turns all skinned or plain mesh renderers under the animator on or off once an animation state
 * reaches a set point. The unit's blob shadow is switched with them, or, when there is none, the
 * first renderer's shadow casting. OnStateEnter gathers the renderers and the unit UX, and
 * setRenderers applies the change, called either from a LeanTween delay or from OnStateUpdate.
 */
using UnityEngine;
using EVVONEX.UX.RTS;

/// <summary>
/// Script to support enabling/disabling renderer at any point of an animation.
/// For skinned meshes (characters), mesh (buildings) or both
/// </summary>
public class MFX_Renderer : StateMachineBehaviour
{
    Renderer[] renderer;

    public RenderType renderType;
    public enum RenderType
    {
        skinnedMesh,
        mesh
    }

    //Enable/Disable the renderer
    public Set set;
    public enum Set
    {
        activate,
        deactivate
    }

    bool enabled;
    [Header("Time Options")]
    [Tooltip("Percentage of the current animation")]
    [Range(1, 100)]
    public float startTime;
    public bool inSeconds;
    float time;
    bool mod;

    RTSBaseObjectUX ux;
    Animator anim;

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        if (animator == null)
            return;

        anim = animator;

        // startTime is a percentage while normalizedTime runs from 0 to 1 per loop, so 40 becomes
        // 0.4 and the switch fires once the state is 40% through. Resetting mod lets it fire once
        // per entry.
        time = startTime * 0.01f;
        mod = false;

        switch (renderType)
        {
            case RenderType.skinnedMesh:
                // Passing true includes renderers on inactive children, so objects that are hidden
                // now can still be switched on.
                renderer = animator.gameObject.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                break;
            case RenderType.mesh:
                renderer = animator.gameObject.GetComponentsInChildren<MeshRenderer>(true);
                break;
        }
        ux = RTSBaseObjectUX.GetFromAnimator(animator);
        if (inSeconds)
        {
            // In seconds mode, startTime is used as a delay in seconds and OnStateUpdate does
            // nothing.
            LeanTween.delayedCall(startTime, setRenderers);
        }
    }

    public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        if (!inSeconds && animator.gameObject != null)
        {
            //once the current animation exceeds (or is equal to) the time set the renderers to deactivate/see bool;
            if (!mod && stateInfo.normalizedTime >= time)
            {
                setRenderers();
                mod = true;
            }
        }
    }

    public void setRenderers()
    {
        if (anim == null)
            return;

        switch (set)
        {
            case Set.activate:
                enabled = true;
                // When the UX has a blob shadow, it stands in for the renderer's own shadow.
                // Otherwise only the first renderer's shadow casting is switched.
                if (ux != null && ux.BlobShadow != null)
                {
                    ux.BlobShadow.SetActive(true);
                }
                else
                {
                    renderer[0].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                }
                break;
            case Set.deactivate:
                enabled = false;
                if (ux != null && ux.BlobShadow != null)
                {
                    ux.BlobShadow.SetActive(false);
                }
                else
                {
                    renderer[0].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
                break;
        }


        foreach (Renderer rend in renderer)
        {
            rend.enabled = enabled;
        }
    }
}
