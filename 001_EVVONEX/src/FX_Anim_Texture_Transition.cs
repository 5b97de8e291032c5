/*
 * Performs the body and weapon material swap and blend as one animator state behaviour. Entry only
 * gathers the renderers, saves the slot-1 materials and resets the flags. The first update that
 * falls within duration assigns the supplied material. Every update until lifetime passes duration
 * re-reads the original textures and writes them, together with the lerped edge, emission and
 * transition values, into each renderer's property block. Exit assigns the saved materials back.
 */
using UnityEngine;

/// <summary>
/// Same body and weapon swap as the statue transition, but the swap is delayed to the first update
/// and the window is checked against the seconds since the state was entered.
/// </summary>
public class FX_Anim_Texture_Transition : StateMachineBehaviour
{
    //Bulk
    private Renderer[] renderer;
    private MaterialPropertyBlock matBlock, weaponMatBlock;
    public Material material;
    public bool weapon;
    public float startEdge, startEmission, endEdge, endEmission, duration;
    private float lifetime;

    //Private
    private Material[] swapArray;
    private bool swapped;
    private Material originalMat, originalWeaponMat;
    private Texture diffuse, spec, bump;
    private float edge, emission, transAmount;

    // Shader IDs
    private static int sMainTexId = -1;
    private static int sSpecGlossMapId = -1;
    private static int sToTexId = -1;
    private static int sEdgeId = -1;
    private static int sBumpMapId = -1;
    private static int sEmissionId = -1;
    private static int sTransitionId = -1;

    private static int cMainTexId { get { return sMainTexId == -1 ? sMainTexId = Shader.PropertyToID("_MainTex") : sMainTexId; } }
    private static int cSpecGlossMapId { get { return sSpecGlossMapId == -1 ? sSpecGlossMapId = Shader.PropertyToID("_SpecGlossMap") : sSpecGlossMapId; } }
    private static int cToTexId { get { return sToTexId == -1 ? sToTexId = Shader.PropertyToID("_ToTex") : sToTexId; } }
    private static int cEdgeId { get { return sEdgeId == -1 ? sEdgeId = Shader.PropertyToID("_Edge") : sEdgeId; } }
    private static int cBumpMapId { get { return sBumpMapId == -1 ? sBumpMapId = Shader.PropertyToID("_BumpMap") : sBumpMapId; } }
    private static int cEmissionId { get { return sEmissionId == -1 ? sEmissionId = Shader.PropertyToID("_Emission") : sEmissionId; } }
    private static int cTransitionId { get { return sTransitionId == -1 ? sTransitionId = Shader.PropertyToID("_Transition") : sTransitionId; } }

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        renderer = animator.gameObject.GetComponentsInChildren<Renderer>();
        matBlock = new MaterialPropertyBlock();
        weaponMatBlock = new MaterialPropertyBlock();
        swapArray = new Material[1];

        // As with the statue transition, the body renderer needs at least two material slots for
        // this read.
        originalMat = renderer[0].materials[1];
        if(weapon && renderer.Length > 1) { originalWeaponMat = renderer[1].materials[1]; }

        // Clearing the flag makes each new entry into the state perform the swap again.
        swapped = false;
        lifetime = 0;
    }

    public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        // duration is compared with lifetime in seconds, the same unit the blend below divides by.
        if (lifetime <= duration)
        {
            // If duration is negative, the window check above fails on the first update, so no
            // swap happens. Exit still writes the saved materials.
            if (!swapped)
            {
                swapArray[0] = material;
                renderer[0].materials = swapArray;
                if (weapon && renderer.Length > 1)
                {
                    renderer[1].materials = swapArray;
                }
                swapped = true;
            }
            lifetime += Time.deltaTime;
            transition();
        }
    }

    /// <summary>
    /// The original textures are read again every frame rather than cached on entry. The fraction
    /// works as in the statue version: duration 4 and lifetime 1 give 0.25, and Mathf.Lerp clamps
    /// anything past 1.
    /// </summary>
    private void transition()
    {
        edge = Mathf.Lerp(startEdge, endEdge, lifetime / duration);
        emission = Mathf.Lerp(startEmission, endEmission, lifetime / duration);
        diffuse = originalMat.GetTexture(cMainTexId);
        spec = originalMat.GetTexture(cSpecGlossMapId);
        bump = originalMat.GetTexture(cBumpMapId);

        
        transAmount = Mathf.Lerp(0, 1, lifetime/duration);

        matBlock.SetFloat(cEdgeId, edge);
        matBlock.SetFloat(cEmissionId, emission);
        matBlock.SetTexture(cToTexId, diffuse);
        // Spec and bump are written under the material's own _SpecGlossMap and _BumpMap names
        // rather than _To names, so on this renderer they override the swapped material's maps of
        // the same name.
        matBlock.SetTexture(cSpecGlossMapId, spec);
        matBlock.SetTexture(cBumpMapId, bump);
        matBlock.SetFloat(cTransitionId, transAmount);
        renderer[0].SetPropertyBlock(matBlock);

        if (weapon && renderer.Length > 1)
        {
            // The weapon block receives only the diffuse and spec textures; no bump map is written
            // for it.
            diffuse = originalWeaponMat.GetTexture(cMainTexId);
            spec = originalWeaponMat.GetTexture(cSpecGlossMapId);
            weaponMatBlock.SetTexture(cToTexId, diffuse);
            weaponMatBlock.SetTexture(cSpecGlossMapId, spec);
            weaponMatBlock.SetFloat(cEdgeId, edge);
            weaponMatBlock.SetFloat(cEmissionId, emission);
            weaponMatBlock.SetFloat(cTransitionId, transAmount);
            renderer[1].SetPropertyBlock(weaponMatBlock);
        }

    }

    // OnStateExit is called when a transition ends and the state machine finishes evaluating this state
    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        // The shared one-element array is refilled and reassigned, so each renderer ends with just
        // its saved material.
        swapArray[0] = originalMat;
        renderer[0].materials = swapArray;

        if (weapon && renderer.Length > 1)
        {
            swapArray[0] = originalWeaponMat;
            renderer[1].materials = swapArray;
        }
    }
}
