/*
 * Holds serializable post-processing parameters for colour effects, vignette, bloom and depth of
 * field, editable in the Unity Inspector.
 */
using UnityEngine;

[System.Serializable]
public class PostProcesssingSettings
{
	public Shader fxShader;
    public bool postEnabled;
    public bool bloomEnabled;
    public bool dofEnabled;

    // FX
    [Range(-3.0f, 3.0f)]
    public float blur;
    /// <summary>
    /// Range only limits the Inspector slider; values assigned from code are not clamped.
    /// </summary>
    [Range(0.0f, 10.0f)]  public float brightness = 1.0f;
    [Range(0.0f, 10.0f)]  public float saturation = 1.0f;

    // Vignette
    [Range(0.0f, 100.0f)] public float vSize = 0.0f;
    public Color vColor = new Color(1.0f, 1.0f, 1.0f);
    [Range(0.0f, 1.0f)]   public float vOpacity = 0.0f;
    [Range(0.0f, 1.0f)]   public float vSharpness = 0.0f;

    // Bloom
    [Range(0.0f, 1.0f)]   public float brightmaskThresh = 0.8f;
    [Range(0.0f, 4.0f)]   public float brightmaskMul = 0.5f;
    [Range(0.01f, 4.50f)] public float bloomSigma = 4.0f;
    [Range(0.01f, 4.50f)] public float blurSigma = 4f;

	// Depth of field
	[Range(0.0f, 1.0f)]   public float nearFocalPlaneDist = 0.0f;
	[Range(0.0f, 1.0f)]   public float focalPlaneDist = 0.0f;
	[Range(0.0f, 1.0f)]   public float farFocalPlaneDist = 0.0f;

	/// <summary>
	/// Copies every field from a PostProcessing object except fxShader, which keeps its current
	/// value; a null argument throws NullReferenceException on the first read.
	/// </summary>
	public void CopySettings(PostProcessing other){
		this.postEnabled = other.postEnabled;
		this.bloomEnabled = other.bloomEnabled;
        this.dofEnabled = other.dofEnabled;
		this.blur = other.blur;
		this.brightness = other.brightness;
		this.saturation = other.saturation;
		this.vSize = other.vSize;
		this.vColor = other.vColor;
		this.vOpacity = other.vOpacity;
		this.vSharpness = other.vSharpness;
		this.brightmaskThresh = other.brightmaskThresh;
		this.brightmaskMul = other.brightmaskMul;
		this.bloomSigma = other.bloomSigma;
        this.blurSigma = other.blurSigma;
		this.nearFocalPlaneDist = other.nearFocalPlaneDist;
        this.focalPlaneDist = other.focalPlaneDist;
        this.farFocalPlaneDist = other.farFocalPlaneDist;
	}
}
