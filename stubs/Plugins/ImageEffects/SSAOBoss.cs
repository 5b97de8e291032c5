// Stand-in for the screen-space ambient occlusion image effect (SSAOBoss) that the camera prefabs
// carry. It holds its settings; nothing is drawn.
using UnityEngine;

/// <summary>
/// Ambient-occlusion post effect of a camera: its settings, which the game copies from one camera
/// to another.
/// </summary>
public class SSAOBoss : MonoBehaviour
{
    /// <summary>How many samples are taken per pixel.</summary>
    public int Samples = 8;

    /// <summary>Downsampling factor of the occlusion pass.</summary>
    public int Downsampling = 1;

    /// <summary>Radius of the sampled area.</summary>
    public float Radius = 0.125f;

    /// <summary>Strength of the occlusion.</summary>
    public float Intensity = 2f;

    /// <summary>Distance scale of the occlusion.</summary>
    public float Distance = 1f;

    /// <summary>Depth bias against self-occlusion.</summary>
    public float Bias = 0.1f;

    /// <summary>How much the scene's brightness lessens the occlusion.</summary>
    public float LumContribution = 0.5f;

    /// <summary>Colour of the occlusion.</summary>
    public Color OcclusionColor = Color.black;

    /// <summary>Distance beyond which no occlusion is applied.</summary>
    public float CutoffDistance = 150f;

    /// <summary>Length of the fade towards the cutoff distance.</summary>
    public float CutoffFalloff = 50f;

    /// <summary>Blur passes applied to the occlusion (0 for none).</summary>
    public int Blur;

    /// <summary>Whether the blur runs at the downsampled size.</summary>
    public bool BlurDownsampling;
}
