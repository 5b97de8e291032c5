/*
 * Swaps a character's body renderer, and optionally its weapon renderer, to one transition
 * material when an animator state begins, then animates that material's blend toward the
 * character's original textures. On entry the textures from the original material's second slot
 * are copied into a property block as the _ToTex, _ToSpec and _ToBump targets. Each update adds
 * frame time to a seconds counter and writes lerped edge, emission and transition values into the
 * same blocks. On exit the saved material is put back. OnStateEnter must run first, because it
 * creates the renderer list, blocks and swap array that the other callbacks read.
 */
using UnityEngine;
using UnityEngine.Rendering;

public class FX_Anim_Statue_To_Titan : StateMachineBehaviour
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
    private static int sBumpMapId = -1;
    private static int sToTexId = -1;
    private static int sToSpecId = -1;
    private static int sToBumpId = -1;
    private static int sEdgeId = -1;
    private static int sEmissionId = -1;
    private static int sTransitionId = -1;

    /// <summary>
    /// A value of -1 marks an id not yet looked up, so the first read calls Shader.PropertyToID and
    /// stores the result in the static field, where every instance of this behaviour shares it.
    /// </summary>
    private static int cMainTexId { get { return sMainTexId == -1 ? sMainTexId = Shader.PropertyToID("_MainTex") : sMainTexId; } }
    private static int cSpecGlossMapId { get { return sSpecGlossMapId == -1 ? sSpecGlossMapId = Shader.PropertyToID("_SpecGlossMap") : sSpecGlossMapId; } }
    private static int cBumpMapId { get { return sBumpMapId == -1 ? sBumpMapId = Shader.PropertyToID("_BumpMap") : sBumpMapId; } }
    private static int cToTexId { get { return sToTexId == -1 ? sToTexId = Shader.PropertyToID("_ToTex") : sToTexId; } }
    private static int cToSpecId { get { return sToSpecId == -1 ? sToSpecId = Shader.PropertyToID("_ToSpec") : sToSpecId; } }
    private static int cToBumpId { get { return sToBumpId == -1 ? sToBumpId = Shader.PropertyToID("_ToBump") : sToBumpId; } }

    private static int cEdgeId { get { return sEdgeId == -1 ? sEdgeId = Shader.PropertyToID("_Edge") : sEdgeId; } }
    private static int cEmissionId { get { return sEmissionId == -1 ? sEmissionId = Shader.PropertyToID("_Emission") : sEmissionId; } }
    private static int cTransitionId { get { return sTransitionId == -1 ? sTransitionId = Shader.PropertyToID("_Transition") : sTransitionId; } }

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        // Index 0 is treated as the body and index 1 as the weapon, so the child hierarchy order
        // decides which renderer gets which role; at least one renderer is required.
        renderer = animator.gameObject.GetComponentsInChildren<Renderer>();
        matBlock = new MaterialPropertyBlock();
        weaponMatBlock = new MaterialPropertyBlock();
        swapArray = new Material[1];

        // Reading slot 1 requires the body renderer to have at least two material slots, otherwise
        // the index throws.
        originalMat = renderer[0].materials[1];
        if (weapon && renderer.Length > 1) { originalWeaponMat = renderer[1].materials[1]; }

        swapArray[0] = material;
        // Assigning a one-element array leaves the renderer with a single material slot; the same
        // array is reused for the weapon below.
        renderer[0].materials = swapArray;

        diffuse = originalMat.GetTexture(cMainTexId);
        spec = originalMat.GetTexture(cSpecGlossMapId);
        bump = originalMat.GetTexture(cBumpMapId);
        // The original textures go into the _To properties so the transition material has
        // something to blend toward while its own maps stay in place.
        matBlock.SetTexture(cToTexId, diffuse);
        matBlock.SetTexture(cToSpecId, spec);
        matBlock.SetTexture(cToBumpId, bump);
        renderer[0].SetPropertyBlock(matBlock);

        if (weapon && renderer.Length > 1)
        {
            renderer[1].materials = swapArray;

            diffuse = originalWeaponMat.GetTexture(cMainTexId);
            spec = originalWeaponMat.GetTexture(cSpecGlossMapId);
            bump = originalWeaponMat.GetTexture(cBumpMapId);
            weaponMatBlock.SetTexture(cToTexId, diffuse);
            weaponMatBlock.SetTexture(cToSpecId, spec);
            weaponMatBlock.SetTexture(cToBumpId, bump);
            renderer[1].SetPropertyBlock(weaponMatBlock);
        }

        // Resetting here restarts the blend from zero each time the state is re-entered.
        lifetime = 0;
    }

    public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        // Stops once lifetime passes duration; lifetime advances before the blend, so the last
        // written blend reaches 1.
        if(lifetime <= duration)
        {
            lifetime += Time.deltaTime;
            transition();
        }
    }

    /// <summary>
    /// The blend fraction is lifetime over duration, and Mathf.Lerp clamps it to 0..1. For example,
    /// with duration 2 and lifetime 0.5 the fraction is 0.25, so edge from 0 to 1 becomes 0.25.
    /// With duration 0 the first fraction is infinite and clamps to 1, so the blend jumps straight
    /// to the end values.
    /// </summary>
    private void transition()
    {
        edge = Mathf.Lerp(startEdge, endEdge, lifetime / duration);
        emission = Mathf.Lerp(startEmission, endEmission, lifetime / duration);
        transAmount = Mathf.Lerp(0, 1, lifetime/duration);

        matBlock.SetFloat(cEdgeId,edge);
        matBlock.SetFloat(cEmissionId,emission);
        matBlock.SetFloat(cTransitionId, transAmount);
        renderer[0].SetPropertyBlock(matBlock);

        if (weapon && renderer.Length > 1)
        {
            weaponMatBlock.SetFloat(cEdgeId, edge);
            weaponMatBlock.SetFloat(cEmissionId, emission);
            weaponMatBlock.SetFloat(cTransitionId, transAmount);
            renderer[1].SetPropertyBlock(weaponMatBlock);
        }

    }

    // OnStateExit is called when a transition ends and the state machine finishes evaluating this state
    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        // The shared one-element array is refilled with the saved slot-1 material, so each
        // renderer ends with that single material.
        swapArray[0] = originalMat;
        renderer[0].materials = swapArray;

        if (weapon && renderer.Length > 1)
        {
            swapArray[0] = originalWeaponMat;
            renderer[1].materials = swapArray;
        }
    }
}
