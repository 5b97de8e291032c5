using EVVONEX.UX.RTS;
using UnityEngine;

/// <summary>
/// Disintegrates material over an specified time when state is entered.
/// </summary>
public class MFX_Disintegrate : StateMachineBehaviour {
  //======================================================================
  // Static
  //======================================================================
  // INITIALIZE STATIC VARIABLES TO NULL VALUES TO PREVENT ERRORS
  private static int sMainTexId = -1;

  private static int cMainTexId {
    get {
      if (sMainTexId == -1) {
        sMainTexId = Shader.PropertyToID("_MainTex");
      }
      return sMainTexId;
    }
  }

  // INITIALIZE STATIC VARIABLES TO NULL VALUES TO PREVENT ERRORS
  private static int sDissolveId = -1;

  private static int cDissolveId {
    get {
      if (sDissolveId == -1) {
        sDissolveId = Shader.PropertyToID("_Dissolve");
      }
      return sDissolveId;
    }
  }

  /// <summary>
  /// Material to inherit from any character to have disintegration with its texture.
  /// </summary>
  public Material material;

  private Renderer renderer;
  private MaterialPropertyBlock matBlock;

  /// <summary>
  /// Name of asset in FX library, to be fetch when spawned, to allow to
  /// keep the same component through different tiers of building or characters.
  /// </summary>
  public string materialKey;

  /// <summary>
  /// Select if material will be used for more than one character or character tier.
  /// </summary>
  [Tooltip("Select if material will be used for more than one character or character tier")]
  public bool inheritTextures;

  /// <summary>
  /// Time before the dissolution starts.
  /// </summary>
  [Tooltip("In seconds (is independent of the animation's normalized time)")]
  public float delay;

  /// <summary>
  /// Time until the asset disappears.
  /// </summary>
  [Tooltip("In seconds (is independent of the animation's normalized time)")]
  public float duration;

  /// <summary>
  /// Dissolve quantity.
  /// </summary>
  private float dissolve;

  /// <summary>
  /// material of character to have disintegration with its texture.
  /// </summary>
  private Material originalMat;

  /// <summary>
  /// RTS Machine UX component reference, handle shadows and avatars.
  /// </summary>
  private RTSBaseObjectUX ux;

  // Animator
  private Animator anim;

  /// <summary>
  /// Fetch all the necessary components.
  /// </summary>
  public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
    if (animator == null) {
      return;
    }

    // An assigned material takes precedence over the key lookup; if neither resolves, nothing
    // happens and the model stays as it was.
    Material material1 = material != null ? material : MFX_Prefab.GetFXMaterial(animator, materialKey);

    if (material1 == null) {
      return;
    }

    anim = animator;
    // Only the first renderer under the animator dissolves.
    renderer = animator.gameObject.GetComponentInChildren<Renderer>();
    matBlock = new MaterialPropertyBlock();
    ux = RTSBaseObjectUX.GetFromAnimator(animator);
    // Reading renderer.material gives this renderer its own material instance, which is then
    // replaced below.
    originalMat = renderer.material;

    if (inheritTextures) {
      // When the original material has no main texture, the method returns before swapping the
      // material, so no dissolve happens.
      Texture texture = originalMat.GetTexture(cMainTexId);
      if (texture == null) {
        return;
      }
      // The character's texture is passed through the property block, so one dissolve material can
      // serve many characters.
      matBlock.SetTexture(cMainTexId, texture);
      renderer.SetPropertyBlock(matBlock);
    }

    renderer.material = material1;

    // The delay is measured in seconds through LeanTween, independent of the state, so the
    // dissolve continues after the state exits.
    LeanTween.delayedCall(delay, Disintegrate);
  }

  /// <summary>
  /// Disable shadows and start dissolution, hiding the renderer once its finished.
  /// </summary>
  private void Disintegrate() {
    // Guards against the animator having been destroyed during the delay.
    if (anim == null) {
      return;
    }

    // A blob shadow is removed when present; otherwise real-time shadow casting is turned off.
    if (ux != null && ux.BlobShadow != null) {
      ux.DestroyBlobShadow();
    } else {
      renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }

    // The dissolve value runs from 0 to 1 over duration seconds. It is tied to the object so
    // LeanTween can track it with that object.
    LeanTween.value(anim.gameObject, 0, 1, duration).setOnUpdate((float dissolve) => {
      if (anim == null) {
        return;
      }
      matBlock.SetFloat(cDissolveId, dissolve);
      renderer.SetPropertyBlock(matBlock);
    }).setOnComplete(() => {
      if (renderer == null) {
        return;
      }

      // The renderer is hidden when the dissolve ends; the object itself is not destroyed.
      renderer.enabled = false;
    });
  }
}
