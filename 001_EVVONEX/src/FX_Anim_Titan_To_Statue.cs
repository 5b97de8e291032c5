/*
 * Runs the reverse of the statue blend. On entry it saves each renderer's first material, copies
 * that material's textures into a property block under their own names, and assigns the supplied
 * material. Each update then lerps edge, emission and transition over duration seconds. There is
 * no exit callback, so the supplied material remains after the state ends.
 */
using UnityEngine;

public class FX_Anim_Titan_To_Statue : StateMachineBehaviour
{
    //Bulk
    private Renderer[] renderer;
    private MaterialPropertyBlock matBlock, weaponMatBlock;
    public Material material;
    public bool weapon;
    public float startEdge, startEmission, endEdge, endEmission, duration;
    private float lifetime;

    //Private
    private Material originalMat, originalWeaponMat;
    private Texture diffuse, spec, bump;
    private float edge, emission, transAmount;

    // Shader IDs
    private static int sMainTexId = -1;
    private static int sSpecGlossMapId = -1;
    private static int sBumpMapId = -1;
    private static int sEdgeId = -1;
    private static int sEmissionId = -1;
    private static int sTransitionId = -1;

    private static int cMainTexId { get { return sMainTexId == -1 ? sMainTexId = Shader.PropertyToID("_MainTex") : sMainTexId; } }
    private static int cSpecGlossMapId { get { return sSpecGlossMapId == -1 ? sSpecGlossMapId = Shader.PropertyToID("_SpecGlossMap") : sSpecGlossMapId; } }
    private static int cBumpMapId { get { return sBumpMapId == -1 ? sBumpMapId = Shader.PropertyToID("_BumpMap") : sBumpMapId; } }
    private static int cEdgeId { get { return sEdgeId == -1 ? sEdgeId = Shader.PropertyToID("_Edge") : sEdgeId; } }
    private static int cEmissionId { get { return sEmissionId == -1 ? sEmissionId = Shader.PropertyToID("_Emission") : sEmissionId; } }
    private static int cTransitionId { get { return sTransitionId == -1 ? sTransitionId = Shader.PropertyToID("_Transition") : sTransitionId; } }

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        renderer = animator.gameObject.GetComponentsInChildren<Renderer>();
        matBlock = new MaterialPropertyBlock();
        weaponMatBlock = new MaterialPropertyBlock();

        // Unlike the other transitions, this reads the first material slot through
        // renderer.material rather than slot 1.
        originalMat = renderer[0].material;
        diffuse = originalMat.GetTexture(cMainTexId);
        spec = originalMat.GetTexture(cSpecGlossMapId);
        bump = originalMat.GetTexture(cBumpMapId);
        matBlock.SetTexture(cMainTexId, diffuse);
        matBlock.SetTexture(cSpecGlossMapId, spec);
        // The block is set before the material swap; it belongs to the renderer, so it still
        // applies once the material is replaced on the next line.
        renderer[0].SetPropertyBlock(matBlock);
        renderer[0].material = material;

        if (weapon && renderer.Length > 1)
        {
            originalWeaponMat = renderer[1].material;

            weaponMatBlock.SetTexture(cMainTexId, originalWeaponMat.GetTexture(cMainTexId));
            weaponMatBlock.SetTexture(cSpecGlossMapId, originalWeaponMat.GetTexture(cSpecGlossMapId));
            weaponMatBlock.SetTexture(cBumpMapId, originalWeaponMat.GetTexture(cBumpMapId));
            renderer[1].SetPropertyBlock(weaponMatBlock);
            renderer[1].material = material;
        }

        lifetime = 0;
    }

    public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        // Updates stop once lifetime passes duration. Mathf.Lerp clamps the final fraction, so the
        // last written values sit at the end values.
        if (lifetime <= duration)
        {
            lifetime += Time.deltaTime;
            transition();
        }
    }

    private void transition()
    {
        edge = Mathf.Lerp(startEdge, endEdge, lifetime / duration);
        emission = Mathf.Lerp(startEmission, endEmission, lifetime / duration);
        transAmount = Mathf.Lerp(0, 1, lifetime / duration);

        matBlock.SetFloat(cEdgeId, edge);
        matBlock.SetFloat(cEmissionId, emission);
        // The body textures, including the bump map that entry read but did not set, are written
        // to the body block on every frame. The weapon block keeps the textures it received on
        // entry and only gets new floats.
        matBlock.SetTexture(cMainTexId, diffuse);
        matBlock.SetTexture(cSpecGlossMapId, spec);
        matBlock.SetTexture(cBumpMapId, bump);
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
}
