/*
 * Starts an emission color change from startColor to endColor over duration seconds on the
 * renderers picked by the renderer selector when the state is entered. The color work itself is
 * done by MFX_Prefab.Emission for a single renderer or by MFX_Prefab.MultiEmission for a set.
 */
using UnityEngine;

/// <summary>
/// Change static property color of a machine's renderer(s) over time.
/// </summary>
public class MFX_Emission : StateMachineBehaviour {
  //======================================================================
  // Keywords (enums)
  //======================================================================
  public enum Renderer {
    /// <summary>
    /// Inside this class Renderer names this enum and hides UnityEngine.Renderer, so the field
    /// renderer holds a selection, not a component.
    /// </summary>
    mesh,
    meshes,
    character,
    weapon,
    skinnedMeshes
  }

  [ContextMenuItem("Character Summon Preset", "SummonValues")]
  [Tooltip("Renderer type selection: Mesh = 1st mesh in hierarchy. Meshes = All meshes in hierarchy. " +
             "Character = 1st skinned mesh in hierarchy. Weapon = 2nd skinned mesh in hierarchy. " +
             "SkinnedMeshes = All skinned meshes.")]
  public Renderer renderer;

  //======================================================================
  // Choose Colors & Time
  //======================================================================
  public Color startColor;

  public Color endColor;

  [Tooltip("In seconds")] public float duration;

  //======================================================================
  // Refresh Color on Fade
  //======================================================================
  public bool fadeOut;

  /// <summary>
  /// fadeOut, fadeDuration and deactivateOnFade reach only the meshes and skinnedMeshes cases; the
  /// single-renderer cases pass 0 instead.
  /// </summary>
  public float fadeDuration;
  public bool deactivateOnFade;

  public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
    switch (renderer) {
      case Renderer.mesh:
        MeshRenderer thisMesh = animator.gameObject.GetComponentInChildren<MeshRenderer>();
        if (thisMesh != null) {
          MFX_Prefab.Emission(thisMesh, startColor, endColor, duration, 0);
        }
        break;
      case Renderer.meshes:
        MeshRenderer[] meshes = animator.gameObject.GetComponentsInChildren<MeshRenderer>();
        if (meshes != null) {
          MFX_Prefab.MultiEmission(meshes, startColor, endColor, duration, fadeOut, fadeDuration, deactivateOnFade);
        }
        break;
      case Renderer.character:
        SkinnedMeshRenderer character = animator.gameObject.GetComponentInChildren<SkinnedMeshRenderer>();
        if (character != null) {
          MFX_Prefab.Emission(character, startColor, endColor, duration, 0);
        }
        break;
      case Renderer.weapon:
        SkinnedMeshRenderer[] machinesArray = animator.gameObject.GetComponentsInChildren<SkinnedMeshRenderer>();
        // Weapon is the second SkinnedMeshRenderer in hierarchy order, so a model with fewer than
        // two gets no change.
        if (machinesArray.Length > 1) {
          MFX_Prefab.Emission(machinesArray[1], startColor, endColor, duration, 0);
        }
        break;
      case Renderer.skinnedMeshes:
        SkinnedMeshRenderer[] skinnedMeshes = animator.gameObject.GetComponentsInChildren<SkinnedMeshRenderer>();
        if (skinnedMeshes != null) {
          MFX_Prefab.MultiEmission(skinnedMeshes, startColor, endColor, duration, fadeOut, fadeDuration,
            deactivateOnFade);
        }
        break;
    }
  }

  //======================================================================
  // Custom Menu Items
  //======================================================================
  private void SummonValues() {
    renderer = Renderer.skinnedMeshes;
    // Channels are given on a 0 to 255 scale and divided by 255 into the 0 to 1 range of Color,
    // for example 240 becomes about 0.94; the Vector4 converts to Color implicitly.
    startColor = new Vector4(255, 240, 118, 255) / 255.0f;
    // A zero Vector4 gives black with zero alpha as the end color.
    endColor = Vector4.zero;
    duration = 0.5f;
  }
}
