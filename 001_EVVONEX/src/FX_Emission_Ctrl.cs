/*
 * Pulses emission on every mesh or skinned mesh renderer below this object. For each renderer,
 * Start enables _EMISSION on its material instance and, if startEmission is set, tweens the
 * emission colour from startColor to black. When that finishes it turns emission off, or, with
 * endEmission, waits delayBetweenEmissions and tweens from black to endColor. With fadeOut it then
 * makes the material alpha-blended, fades it to clear and deactivates the renderer's GameObject.
 * Colours go through one property block per renderer.
 */
using UnityEngine;

public class FX_Emission_Ctrl : MonoBehaviour
{
    public enum RenderType { mesh, skinnedMesh }
    public RenderType renderType;
    Renderer[] renders;

    public bool startEmission;
    public float startDuration;
    public Color startColor;

    public float delayBetweenEmissions;

    public bool endEmission;
    public float endDuration;
    public Color endColor;
    public bool fadeOut;
    public float fadeTime;

	// Use this for initialization
	void Start ()
    {
        if (gameObject == null)
            return;

        switch(renderType)
        {
            case RenderType.mesh:
                renders = gameObject.GetComponentsInChildren<MeshRenderer>();
                break;

            case RenderType.skinnedMesh:
                renders = gameObject.GetComponentsInChildren<SkinnedMeshRenderer>();
                break;
        }

        // foreach gives each iteration its own render variable, so every closure below drives only
        // its own renderer and block.
        foreach (var render in renders)
        {
            var matBlock = new MaterialPropertyBlock();
            int emissionId = Shader.PropertyToID("_EmissionColor");
            // Renderer.material returns this renderer's own material instance, so keyword and
            // blend changes don't touch other renderers sharing the asset.
            render.material.EnableKeyword("_EMISSION");
            var originalColor = Color.black;

            // endEmission and fadeOut only act through this chain, so without startEmission they
            // have no effect and _EMISSION just stays enabled.
            if (startEmission)
            {
                if (gameObject == null)
                    return;
                LeanTween.value(gameObject, startColor, originalColor, startDuration).setOnUpdate(
                (Color emission) => {
                    // Unity's == treats a destroyed renderer as null, so callbacks that arrive
                    // after destruction do nothing.
                    if (matBlock == null || render == null)
                        return;
                    matBlock.SetColor(emissionId, emission);
                    render.SetPropertyBlock(matBlock);
                }).setOnComplete(
                () => {
                    if (render == null)
                        return;

                    if (!endEmission)
                    {
                        render.material.DisableKeyword("_EMISSION");
                    }
                    else
                    {
                        render.material.DisableKeyword("_EMISSION");
                        // The wait begins when the start tween completes; for example,
                        // startDuration 1 and delay 0.5 start the end glow 1.5 s after Start.
                        LeanTween.delayedCall(delayBetweenEmissions, (object f) => {
                            if (gameObject == null)
                                return;
                            render.material.EnableKeyword("_EMISSION");
                            LeanTween.value(gameObject, originalColor, endColor, endDuration).setOnUpdate(
                            (Color emission) => {
                                if (matBlock == null || render == null)
                                    return;
                                matBlock.SetColor(emissionId, emission);
                                render.SetPropertyBlock(matBlock);
                            }).setOnComplete(
                            () => {
                                if (fadeOut)
                                {
                                    if (render != null)
                                    {
                                        int metallicId = Shader.PropertyToID("_Metallic");
                                        int colorId = Shader.PropertyToID("_Color");
                                        var clear = Color.clear;
                                        // These settings make the material alpha-blended, with no
                                        // depth writes and render queue 3000 (transparent), so the
                                        // falling alpha becomes visible.
                                        render.material.SetFloat("_Mode", 2);
                                        render.material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                                        render.material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                                        render.material.SetInt("_ZWrite", 0);
                                        render.material.DisableKeyword("_ALPHATEST_ON");
                                        render.material.EnableKeyword("_ALPHABLEND_ON");
                                        render.material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                                        render.material.renderQueue = 3000;
                                        // This tween is tied to the renderer's own GameObject,
                                        // unlike the earlier tweens, which are tied to this
                                        // object.
                                        LeanTween.value(render.gameObject, endColor, clear, fadeTime).setOnUpdate(
                                        (Color fade) => {
                                            if (matBlock == null || render == null)
                                                return;
                                            // Metallic follows alpha, so it falls to 0 along with
                                            // the colour; the same faded colour drives both
                                            // emission and _Color.
                                            matBlock.SetFloat(metallicId, fade.a);
                                            matBlock.SetColor(emissionId, fade);
                                            matBlock.SetColor(colorId, fade);
                                            render.SetPropertyBlock(matBlock);
                                        }).setOnComplete(
                                        () => {
                                            // Deactivates the renderer's own GameObject, which may
                                            // be a child, once it is fully clear.
                                            if (render != null)
                                                render.gameObject.SetActive(false);
                                        });
                                        render.material.DisableKeyword("_EMISSION");
                                    }
                                }
                            });
                        });
                    }
                });
            }
        }
	}
}
