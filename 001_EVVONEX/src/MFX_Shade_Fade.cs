/*
 * Fades the first renderer under the animator in or out over a number of seconds by tweening three
 * shader properties, _SpecCol, _Emission and _Trans, through a property block. OnStateEnter reads
 * the end values from the renderer's material and applies the start values. Each OnStateUpdate
 * then advances the fade by frame time until duration has passed.
 */
using UnityEngine;

public class MFX_Shade_Fade : StateMachineBehaviour
{
    Renderer[] renderer;
    MaterialPropertyBlock matBlock;

    /// <summary>
    /// determine if object should fade out or in
    /// </summary>
    public Action action;

    public enum Action { summon, death };

    /// <summary>
    /// time in seconds to fade (could also be run on a timer)
    /// </summary>
    [Tooltip("Time in seconds")]
    [Range(0, 3)]
    public float duration;
    float lifetime;

    /// <summary>
    /// Cache the following parameters for starting values
    /// </summary>
    Color sSpec;
    float sEmission;
    float sTrans;

    /// <summary>
    /// Cache the following parameters for ending values
    /// </summary>
    Color eSpec;
    float eEmission;
    float eTrans;

    /// <summary>
    /// storing original material assigned to object
    /// </summary>
    Material originalMat;
    /// <summary>
    /// Each property ID is looked up on first use and then cached, with -1 marking an ID not yet
    /// looked up.
    /// </summary>
    static int sSpecColId = -1;
    static int cSpecColId
    {
        get
        {
            if (sSpecColId == -1)
            {
                sSpecColId = Shader.PropertyToID("_SpecCol");
            }
            return sSpecColId;
        }
    }

    static int sEmissionId = -1;
    static int cEmissionId
    {
        get
        {
            if (sEmissionId == -1)
            {
                sEmissionId = Shader.PropertyToID("_Emission");
            }
            return sEmissionId;
        }
    }

    static int sTransId = -1;
    static int cTransId
    {
        get
        {
            if (sTransId == -1)
            {
                sTransId = Shader.PropertyToID("_Trans");
            }
            return sTransId;
        }
    }

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        renderer = animator.gameObject.GetComponentsInChildren<Renderer>();
        matBlock = new MaterialPropertyBlock();
        // Only the first renderer found is read and faded, so other renderers under the animator
        // keep their look.
        originalMat = renderer[0].material;

        lifetime = 0;

        switch (action)
        {
            // Summon starts black, unlit and with _Trans at 1, and ends at the material's own
            // values. Death runs the same three values the other way.
            case Action.summon:
                sSpec = new Color(0, 0, 0, 0);
                eSpec = originalMat.GetColor(cSpecColId);
                sEmission = 0;
                eEmission = originalMat.GetFloat(cEmissionId);
                sTrans = 1;
                eTrans = originalMat.GetFloat(cTransId);
                matBlock.SetColor(cSpecColId, sSpec);
                matBlock.SetFloat(cEmissionId, sEmission);
                matBlock.SetFloat(cTransId, sTrans);
                // The start values are applied at once so the first frame does not show the
                // material's own look.
                renderer[0].SetPropertyBlock(matBlock);
                break;
            case Action.death:
                sSpec = originalMat.GetColor(cSpecColId);
                eSpec = new Color(0, 0, 0, 0);
                sEmission = originalMat.GetFloat(cEmissionId);
                eEmission = 0;
                sTrans = originalMat.GetFloat(cTransId);
                eTrans = 1;
                matBlock.SetColor(cSpecColId, sSpec);
                matBlock.SetFloat(cEmissionId, sEmission);
                matBlock.SetFloat(cTransId, sTrans);
                renderer[0].SetPropertyBlock(matBlock);
                break;
        }
    }

    public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        // Steps by frame time, so the last frame lerps at val past 1, which the lerps clamp to the
        // end values.
        if (lifetime <= duration)
        {
            lifetime += Time.deltaTime;
            Fade();
        }
    }

    void Fade()
    {
        // val is the fraction of the fade done. With duration 2 and lifetime 0.5, val is 0.25, so
        // summon's _Trans is a quarter of the way from 1 to the material's value. A duration of 0
        // jumps straight to the end values.
        float val = duration > 0 ? lifetime / duration : 1f;

        Color lerpColor = Color.Lerp(sSpec, eSpec, val);
        float lerpEmission = Mathf.Lerp(sEmission, eEmission, val);
        float lerpTrans = Mathf.Lerp(sTrans, eTrans, val);

        matBlock.SetColor(cSpecColId, lerpColor);
        matBlock.SetFloat(cEmissionId, lerpEmission);
        matBlock.SetFloat(cTransId, lerpTrans);

        renderer[0].SetPropertyBlock(matBlock);
    }
}
