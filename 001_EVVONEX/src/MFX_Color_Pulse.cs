using UnityEngine;

/// <summary>
/// Pulses desired color to model material over time (even when tint returns to 0, multi-pings over time). Desired for having few assets (just a few materials for all characters).
/// </summary>
public class MFX_Color_Pulse : StateMachineBehaviour {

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

  private Renderer renderer;
  private MaterialPropertyBlock matBlock;
  [Tooltip("RGB values from 0 to 1")]
  [ContextMenuItem("Hit", "HitValues")]
  public Vector3 RGB;
  [Tooltip("Percentage of the current animation")]
  [Range(0, 100)]
  public float duration;

  /// <summary>
  /// Retrieves renderer component for FX on enter.
  /// </summary>
  public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
    renderer = animator.gameObject.GetComponentInChildren<Renderer>();
    matBlock = new MaterialPropertyBlock();
  }

  /// <summary>
  /// Adjusts color over the duration of the animation.
  /// </summary>
  public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
    // normalizedTime is a fraction of the clip (1 = one play), while duration is limited to
    // 0..100; with duration 50 the pulse runs over the first half of the clip.
    float window = duration / 100f;
    if (stateInfo.normalizedTime <= window) {
      // PingPong rises to window/2 and falls back, and the result is divided by window and
      // then multiplied by 0.5, giving a peak of 0.25. Example: duration 100, time 0.5 gives 0.5 / 1
      // * 0.5 = 0.25, so the tint moves only a quarter of the way from 0.9 toward RGB.
      float percentLoop = Mathf.PingPong(stateInfo.normalizedTime, window * 0.50f) / window * 0.50f;

      // Every channel starts from 0.9 rather than 1, so even a zero blend leaves the model a
      // little darker than white.
      float tintR = Mathf.Lerp(0.9f, RGB.x, percentLoop);
      float tintG = Mathf.Lerp(0.9f, RGB.y, percentLoop);
      float tintB = Mathf.Lerp(0.9f, RGB.z, percentLoop);
      matBlock.SetColor(cColorId, new Color(tintR, tintG, tintB));
      renderer.SetPropertyBlock(matBlock);
    }
  }

  /// <summary>
  /// Sets color back to white.
  /// </summary>
  public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
    // Exit assumes enter ran and found a renderer; it resets the colour to white whether or not
    // the pulse window was reached.
    matBlock.SetColor(cColorId, new Color(1, 1, 1));
    renderer.SetPropertyBlock(matBlock);
  }

  //======================================================================
  // Custom Menu Items
  //======================================================================
  private void HitValues() {
    // Channels above 1 give an over-bright flash; red is pushed far higher than the others.
    RGB = new Vector3(25, 1.1f, 1.1f);
  }
}
