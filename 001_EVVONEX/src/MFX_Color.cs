using UnityEngine;

/// <summary>
/// Modifies model material color based on tint color (modifies tints separately for each state, not a option for gradual change over time).
/// </summary>
public class MFX_Color : StateMachineBehaviour {
  //======================================================================
  // Static
  //======================================================================
  // INITIALIZE STATIC VARIABLES TO NULL VALUES TO PREVENT ERRORS
  private static int sColorId = -1;

  /// <summary>
  /// The property ID is looked up once on first use and cached; -1 marks it as not yet fetched.
  /// </summary>
  private static int cColorId {
    get {
      if (sColorId == -1) {
        sColorId = Shader.PropertyToID("_Color");
      }
      return sColorId;
    }
  }

  /// <summary>
  /// Defines color tint to use when entering state.
  /// </summary>
  public Color tint;

  private Renderer render;
  private MaterialPropertyBlock matBlock;

  /// <summary>
  /// Apply tint to renderer color for current state.
  /// </summary>
  public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
    if (animator == null) {
      return;
    }

    // Only the first skinned mesh under the animator is tinted, so separate weapon meshes keep
    // their colour.
    SkinnedMeshRenderer renderer = animator.gameObject.GetComponentInChildren<SkinnedMeshRenderer>();
    if (renderer == null) {
      return;
    }

    // A property block overrides the colour per renderer without creating a material copy, so
    // shared materials stay shared.
    matBlock = new MaterialPropertyBlock();
    render = renderer;

    matBlock.SetColor(cColorId, tint);
    render.SetPropertyBlock(matBlock);
  }

  /// <summary>
  /// Set tint to white when exiting state.
  /// </summary>
  public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
    // If enter found no skinned mesh, render stays unset and exit does nothing.
    if (animator == null || render == null) {
      return;
    }
    // White is used as the neutral tint, so the model returns to the material's own colour.
    matBlock.SetColor(cColorId, Color.white);
    render.SetPropertyBlock(matBlock);
  }

}
