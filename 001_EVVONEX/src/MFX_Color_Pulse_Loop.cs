using UnityEngine;

/// <summary>
/// Loops color pulse over time, helper for FX to have a smooth endless loop.
/// </summary>
public class MFX_Color_Pulse_Loop : StateMachineBehaviour {

  //======================================================================
  // Static
  //======================================================================
  // INITIALIZE STATIC VARIABLES TO NULL VALUES TO PREVENT ERRORS
  private static int sColorId = -1;

  private static int cColorId {
    get {
      if (sColorId == -1) {
        sColorId = Shader.PropertyToID("_Color");
      }
      return sColorId;
    }
  }

  private Renderer[] renderers;
  private MaterialPropertyBlock matBlock;
  [Tooltip("RGB values from 0 to 1")]
  [ContextMenuItem("Burned", "BurnedValues")]
  public Vector3 fromRGB;
  [Tooltip("RGB values from 0 to 1")]
  [ContextMenuItem("Burned", "BurnedValues")]
  public Vector3 toRGB;
  [Tooltip("Time to complete RGB loop")]
  [Range(0, 5)]
  public float loopLength;

  private float life;
  private Color temp;
  [Tooltip("Fade out weapon (only necessary if weapon has a separate mesh renderer)")]
  public bool weapon;

  /// <summary>
  /// Retrieves renderer component for FX on enter.
  /// </summary>
  public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
    renderers = animator.gameObject.GetComponentsInChildren<Renderer>();
    matBlock = new MaterialPropertyBlock();
    // Loop time starts at the state's normalized time, but from then on it grows in seconds, not
    // in clip fractions.
    life = stateInfo.normalizedTime;
  }

  /// <summary>
  /// Adjusts color over the duration of the animation.
  /// </summary>
  public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {

    // Same scaling as the single pulse: the blend peaks at 0.25, reached when life equals
    // loopLength/2. With loopLength 2 and life 1, the blend is 1 / 2 * 0.5 = 0.25.
    float percentLoop = Mathf.PingPong(life, loopLength * 0.50f) / loopLength * 0.50f;

    float tintR = Mathf.Lerp(fromRGB.x, toRGB.x, percentLoop);
    float tintG = Mathf.Lerp(fromRGB.y, toRGB.y, percentLoop);
    float tintB = Mathf.Lerp(fromRGB.z, toRGB.z, percentLoop);

    temp = new Color(tintR, tintG, tintB);

    matBlock.SetColor(cColorId, temp);
    // Only the first renderer found is tinted; the order is the hierarchy order returned by
    // GetComponentsInChildren.
    renderers[0].SetPropertyBlock(matBlock);
    if (weapon) {
      // With weapon set, the hierarchy must hold at least two renderers, and the second one found
      // is treated as the weapon.
      renderers[1].SetPropertyBlock(matBlock);
    }

    // Advances by real frame time, so the loop speed does not depend on the clip length or the
    // animator speed.
    life += Time.deltaTime;
  }

  /// <summary>
  /// Sets color back to white.
  /// </summary>
  public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
    // Restores white on the same renderers that were tinted during update.
    matBlock.SetColor(cColorId, new Color(1, 1, 1));
    renderers[0].SetPropertyBlock(matBlock);
    if (weapon) {
      renderers[1].SetPropertyBlock(matBlock);
    }
  }

  //======================================================================
  // Custom Menu Items
  //======================================================================
  private void BurnedValues() {
    fromRGB = new Vector3(0.3f, 0.3f, 0.3f);
    toRGB = new Vector3(0.0f, 0.0f, 0.0f);
  }
}
