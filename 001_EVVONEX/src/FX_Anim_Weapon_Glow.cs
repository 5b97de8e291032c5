/*
 * Puts a glow material on the second renderer while an animator state plays. The material comes
 * from glowMat, or from MFX_Prefab.GetFXMaterial by key when glowMat is unassigned. When
 * inheritTextures is set, the weapon's main and spec textures can be carried over in a property
 * block. Each update drives edge and emission from the state's normalized time, and exit puts back
 * the saved material.
 */
using UnityEngine;

public class FX_Anim_Weapon_Glow : StateMachineBehaviour
{
    public Material glowMat;
    private Renderer[] renderer;
    private MaterialPropertyBlock weaponMatBlock;
    public string glowMatKey;
    public bool inheritTextures;
    public float startEdge, startEmission, endEdge, endEmission, duration;
    private float edge, emission, lifetime;
    private Texture diffuse, spec;

    // Original Material
    private Material originalWeaponMat;

    // Shader IDs
    private static int sMainTexId = -1;
    private static int sSpecGlossMapId = -1;
    private static int sEdgeId = -1;
    private static int sEmissionId = -1;

    private static int cMainTexId { get { return sMainTexId == -1 ? sMainTexId = Shader.PropertyToID("_MainTex") : sMainTexId; } }
    private static int cSpecGlossMapId { get { return sSpecGlossMapId == -1 ? sSpecGlossMapId = Shader.PropertyToID("_SpecGlossMap") : sSpecGlossMapId; } }
    private static int cEdgeId { get { return sEdgeId == -1 ? sEdgeId = Shader.PropertyToID("_Edge") : sEdgeId; } }
    private static int cEmissionId { get { return sEmissionId == -1 ? sEmissionId = Shader.PropertyToID("_Emission") : sEmissionId; } }

    // OnStateEnter is called when a transition starts and the state machine starts to evaluate this state
    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        // An empty key ends entry even when glowMat is assigned. The renderer field then stays as
        // it was (null on a first entry), and the update and exit guards check for that.
        if (string.IsNullOrEmpty(glowMatKey)) { return; }

        Material glow = glowMat != null ? glowMat : MFX_Prefab.GetFXMaterial(animator, glowMatKey);

        if (glow == null) { return; }

        renderer = animator.gameObject.GetComponentsInChildren<Renderer>();
        weaponMatBlock = new MaterialPropertyBlock();

        // Obtain Original
        if (renderer.Length > 1)
        {
            // Only index 1 is touched, so with a single renderer nothing is swapped and update and
            // exit do nothing.
            originalWeaponMat = renderer[1].material;

            if (inheritTextures)
            {
                diffuse = originalWeaponMat.GetTexture(cMainTexId);
                spec = originalWeaponMat.GetTexture(cSpecGlossMapId);
                weaponMatBlock.SetTexture(cMainTexId, diffuse);
                weaponMatBlock.SetTexture(cSpecGlossMapId, spec);
                renderer[1].SetPropertyBlock(weaponMatBlock);
            }

            renderer[1].material = glow;
        }

        lifetime = 0;
    }

    public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        // Normalized time counts state loops (0 at start, 1 after one full play) and keeps growing
        // on a looping state, so duration is a fraction of the clip, not seconds. For example,
        // with duration 0.5 and normalized time 0.25 the fraction is 0.5, and any time past 0.5
        // clamps to the end values.
        lifetime = stateInfo.normalizedTime;
        fadeOut();
    }

    private void fadeOut()
    {
        edge = Mathf.Lerp(startEdge, endEdge, lifetime / duration);
        emission = Mathf.Lerp(startEmission, endEmission, lifetime / duration);

        if (renderer != null && renderer.Length > 1)
        {
            weaponMatBlock.SetFloat(cEdgeId, edge);
            weaponMatBlock.SetFloat(cEmissionId, emission);
            renderer[1].SetPropertyBlock(weaponMatBlock);
        }

    }

    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        // The guard matches entry, so the material is only restored when entry collected two or
        // more renderers.
        if (renderer != null && renderer.Length > 1) { renderer[1].material = originalWeaponMat; }
    }
}
