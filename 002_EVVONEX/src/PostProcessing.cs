/*
 * Applies a camera image effect that combines colour adjustment, vignette, optional bloom, blur
 * and depth of field in one final blit. In each OnRenderImage, PostHelper first builds
 * quarter-size blurred, bloom and reduced textures. The public settings and those textures are
 * then uploaded to a material made from fxShader, shader keywords are picked from the toggles, and
 * the source is blitted to the destination; if the camera, shader or material is missing, the
 * image is copied unchanged. Unity calls OnEnable, which finds or adds the BFCamera component,
 * before Start passes its camera to PostHelper.Init. Update clamps the settings and advances the
 * timed extra blur, while CopySettings and TweenSettings take settings from another source, at
 * once or over time through LeanTween.
 */
using UnityEngine;

public class PostProcessing : MonoBehaviour {
    /// <summary>
    /// postEnabled, bloomEnabled and dofEnabled only switch shader keywords in OnRenderImage.
    /// PostHelper still builds its blur and bloom buffers every frame whatever these are set to.
    /// </summary>
    [Header("Toggles")]
    public bool postEnabled = true, bloomEnabled = true;

    // Postprocessing settings
    [Header("Postprocessing Settings")]
    [Range(-3.0f, 3.0f)]
    public float blur;
    [Range(0, 10)]
    public float brightness = 1f;
    [Range(0f, 10f)]
    public float saturation = 1f;
    [Range(0f, 100f)]
    public float vSize;
    public Color vColor = Color.white;
    [Range(0f, 1f)]
    public float vOpacity;
    [Range(0f, 1f)]
    public float vSharpness;
    [Header("Bloom Settings")]
    [Range(0, 1.0f)]
    public float brightmaskThresh = 0.8f;
    [Range(0, 4)]
    public float brightmaskMul = 0.5f;
    /// <summary>
    /// Sigmas for the two blurred buffers PostHelper builds: bloomSigma blurs the bright mask and
    /// blurSigma blurs the plain downscaled copy.
    /// </summary>
    [Range(0.01f, 4.5f)]
    public float bloomSigma = 4f;
    [Range(0.01f, 4.5f)]
    public float blurSigma = 4f;

    /// <summary>
    /// One helper per component, created by the field initializer. Its buffers persist across
    /// frames.
    /// </summary>
    PostHelper postHelper = new PostHelper();

    /// <summary>
    /// Extra blur kept in the 0..1 range and combined with blur in OnRenderImage. Update moves it
    /// by programmaticBlurDirection spread over programmaticBlurTotalTime seconds, and resets it
    /// and the direction while the total time is zero.
    /// </summary>
    private float programmaticBlur;
    private float programmaticBlurTotalTime;
    private float programmaticBlurDirection;

    /// <summary>
    /// Also decides whether the camera's depth texture is requested, which OnRenderImage toggles to
    /// match.
    /// </summary>
    public bool dofEnabled = false;

    /// <summary>
    /// Distances in the 0..100 range are scaled by 0.01 when packed into the DOF parameters. Update
    /// keeps near at or below far and keeps focal between them.
    /// </summary>
    [Header("DOF Settings")]
    [Range(0f, 100f)]
    public float nearFocalPlaneDist;
    [Range(0f, 100f)]
    public float focalPlaneDist;
    [Range(0f, 100f)]
    public float farFocalPlaneDist;

    /// <summary>
    /// Camera component that the effect renders through.
    /// </summary>
    BFCamera m_Camera;

    /// <summary>
    /// True if the depth texture mode flag is enabled on the camera
    /// </summary>
    bool m_CameraHasDepthEnabled;

    public Shader fxShader;
    private Material fxMat;

    /// <summary>
    /// Disables the component when image effects are unsupported or no usable shader is found. A
    /// null fxShader first falls back to a lookup by shader name. It reads m_Camera, which OnEnable
    /// has already set.
    /// </summary>
    void Start()
    {
        if (!SystemInfo.supportsImageEffects)
        {
            enabled = false; return;
        }
        postHelper.Init(m_Camera.Camera);
        if (fxShader == null)
        {
            fxShader = Shader.Find("MiviTo/FX/Camera Postprocessing");
        }
        if (!fxShader || !fxShader.isSupported)
        {
            enabled = false;
        }
    }

    /// <summary>
    /// Reuses a BFCamera already on this object or adds one. The depth flag starts cleared,
    /// matching the state OnDisable leaves behind.
    /// </summary>
    void OnEnable()
    {
        if (m_Camera == null)
        {
            m_Camera = GetComponent<BFCamera>();
            if (m_Camera == null) m_Camera = gameObject.AddComponent<BFCamera>();
            m_CameraHasDepthEnabled = false;
        }
    }

    /// <summary>
    /// Destroys the material and withdraws the depth texture request if this component made one.
    /// fxMat is not reassigned, but Unity's null comparison treats a destroyed material as null, so
    /// the material getter builds a fresh one. Clearing m_Camera makes the next OnEnable look the
    /// camera up again.
    /// </summary>
    void OnDisable()
    {
        if (fxMat)
        {
            DestroyImmediate(fxMat);
        }

        if (m_Camera != null)
        {
            if (m_CameraHasDepthEnabled)
            {
                m_Camera.DisableDepthTextureMode(DepthTextureMode.Depth);
                m_CameraHasDepthEnabled = false;
            }
            m_Camera = null;
        }
    }

    /// <summary>
    /// Property IDs are cached in statics shared by all instances, with -1 as the not-yet-looked-up
    /// value.
    /// </summary>
    static int s_Brightness = -1;
    static int c_Brightness
    {
        get
        {
            if (s_Brightness == -1)
            {
                s_Brightness = Shader.PropertyToID("_Brightness");
            }
            return s_Brightness;
        }
    }

    static int s_Saturation = -1;
    static int c_Saturation
    {
        get
        {
            if (s_Saturation == -1)
            {
                s_Saturation = Shader.PropertyToID("_Saturation");
            }
            return s_Saturation;
        }
    }

    static int s_Blur = -1;
    static int c_Blur
    {
        get
        {
            if (s_Blur == -1)
            {
                s_Blur = Shader.PropertyToID("_Blur");
            }
            return s_Blur;
        }
    }

    static int s_VignetteSize = -1;
    static int c_VignetteSize
    {
        get
        {
            if (s_VignetteSize == -1)
            {
                s_VignetteSize = Shader.PropertyToID("_vSize");
            }
            return s_VignetteSize;
        }
    }

    static int s_VignetteColor = -1;
    static int c_VignetteColor
    {
        get
        {
            if (s_VignetteColor == -1)
            {
                s_VignetteColor = Shader.PropertyToID("_vColor");
            }
            return s_VignetteColor;
        }
    }

    static int s_VignetteOpacity = -1;
    static int c_VignetteOpacity
    {
        get
        {
            if (s_VignetteOpacity == -1)
            {
                s_VignetteOpacity = Shader.PropertyToID("_vOpacity");
            }
            return s_VignetteOpacity;
        }
    }

    static int s_VignetteSharpness = -1;
    static int c_VignetteSharpness
    {
        get
        {
            if (s_VignetteSharpness == -1)
            {
                s_VignetteSharpness = Shader.PropertyToID("_vSharpness");
            }
            return s_VignetteSharpness;
        }
    }

    static int s_DOFParams = -1;
    static int c_DOFParams
    {
        get
        {
            if (s_DOFParams == -1)
            {
                s_DOFParams = Shader.PropertyToID("_DOFParams");
            }
            return s_DOFParams;
        }
    }

    static int sBlurTexture = -1;
    static int cBlurTexture
    {
        get
        {
            if (sBlurTexture == -1)
            {
                sBlurTexture = Shader.PropertyToID("BlurTexture");
            }
            return sBlurTexture;
        }
    }

    static int sBloomTexture = -1;
    static int cBloomTexture
    {
        get
        {
            if (sBloomTexture == -1)
            {
                sBloomTexture = Shader.PropertyToID("BloomTexture");
            }
            return sBloomTexture;
        }
    }

    static int sReductTexture = -1;
    static int cReductTexture
    {
        get
        {
            if (sReductTexture == -1)
            {
                sReductTexture = Shader.PropertyToID("ReductTexture");
            }
            return sReductTexture;
        }
    }

    /// <summary>
    /// Unity calls this after the camera renders; the result of every step here ends in destTex.
    /// </summary>
    public void OnRenderImage(RenderTexture sourceTex, RenderTexture destTex)
    {
        // The depth texture is requested only while DOF is on. m_CameraHasDepthEnabled makes each
        // enable or disable call happen once per change rather than every frame.
        if (dofEnabled && !m_CameraHasDepthEnabled)
        {
            m_Camera.EnableDepthTextureMode(DepthTextureMode.Depth);
            m_CameraHasDepthEnabled = true;
        }
        else if (!dofEnabled && m_CameraHasDepthEnabled)
        {
            m_Camera.DisableDepthTextureMode(DepthTextureMode.Depth);
            m_CameraHasDepthEnabled = false;
        }

        if (destTex != null) destTex.DiscardContents();

        // The order of these checks matters: the material getter runs only after fxShader is
        // confirmed, so a material is never built from a null shader.
        if (!m_Camera || !fxShader || !material)
        {
            Graphics.Blit(sourceTex, destTex);
            return;
        }

        if (fxShader != null)
        {
            // Builds the blur, bloom and reduced buffers bound to the material below, using this
            // frame's bloom and blur settings.
            postHelper.Render(sourceTex, brightmaskThresh, brightmaskMul, blurSigma, bloomSigma);
            
            // set up material properties
            material.SetFloat(c_Brightness, brightness);
            material.SetFloat(c_Saturation, saturation);
            
            // Combines the two blurs like independent opacities. With blur 0.5 and
            // programmaticBlur 0.5, b = 1 - 0.5 * 0.5 = 0.75. With programmaticBlur 0 the result
            // is just blur, and with 1 it is 1.
            var b = 1f - ((1f - blur) * (1f - programmaticBlur));
            material.SetFloat(c_Blur, b);
            material.SetFloat(c_VignetteSize, vSize);
            material.SetColor(c_VignetteColor, vColor);
            material.SetFloat(c_VignetteOpacity, vOpacity);
            material.SetFloat(c_VignetteSharpness, vSharpness);
    
            // CoC params
            var dofParams = new Vector4(
                focalPlaneDist * 0.01f,
                1.0f / (focalPlaneDist * 0.01f - nearFocalPlaneDist * 0.01f),
                1.0f / (farFocalPlaneDist * 0.01f - focalPlaneDist * 0.01f),
                0
            );
            // In dofParams, x is the focal distance times 0.01, and y and z are the reciprocals of
            // the scaled near and far spans. For example, near 20, focal 50 and far 80 give (0.5,
            // 3.33, 3.33, 0).
            material.SetVector(c_DOFParams, dofParams);
            
            // The three-slot array is reused each frame. A disabled feature gets a placeholder
            // string in its slot instead of its keyword.
            mOnRenderImageKeywords[0] = dofEnabled ? "DOF_ON" : "__";
            mOnRenderImageKeywords[1] = postEnabled ? "POST_ON" : "__";
            mOnRenderImageKeywords[2] = bloomEnabled ? "BLOOM_ON" : "__ ";

            material.shaderKeywords = mOnRenderImageKeywords;
            // Binds PostHelper's persistent buffers, which its Render call above has just written.
            material.SetTexture(cBlurTexture, postHelper.m_Blur4Buf);
            material.SetTexture(cBloomTexture, postHelper.m_BrightmaskBlur4Buf);
            material.SetTexture(cReductTexture, postHelper.m_Reduct4Buf);
            Graphics.Blit(sourceTex, destTex, material);
        }
        else
        {
            Graphics.Blit(sourceTex, destTex);
        }
    }

    string[] mOnRenderImageKeywords = new string[3];
    /// <summary>
    /// Built on first access from fxShader and hidden from the hierarchy and from scene saving.
    /// OnRenderImage reaches it only after confirming fxShader is non-null.
    /// </summary>
    Material material
    {
        get
        {
            if (fxMat == null)
            {
                fxMat = new Material(fxShader);
                fxMat.hideFlags = HideFlags.HideAndDontSave;
            }
            return fxMat;
        }
    }

    /// <summary>
    /// Clamps the settings every frame, so values set from code or by tweens are pulled back into
    /// range before the next render.
    /// </summary>
    void Update()
    {
        brightness = Mathf.Clamp(brightness, 0f, 10f);
        saturation = Mathf.Clamp(saturation, 0f, 10f);
        vSize = Mathf.Clamp(vSize, 0f, 100f);
        vOpacity = Mathf.Clamp(vOpacity, 0f, 1f);
        vSharpness = Mathf.Clamp(vSharpness, 0f, 1f);
        // Near is capped at far first, so the following clamp always has min <= max, and focal
        // then lies between the two.
        nearFocalPlaneDist = Mathf.Min(nearFocalPlaneDist, farFocalPlaneDist);
        focalPlaneDist = Mathf.Clamp(focalPlaneDist, nearFocalPlaneDist, farFocalPlaneDist);

        if (programmaticBlurTotalTime == 0)
        {
            programmaticBlur = 0;
            programmaticBlurDirection = 0;
        }
        else
        {
            // Moves by direction * (deltaTime / totalTime). With a total time of 2 and direction
            // 1, a 0.5 s frame adds 0.25, and a full rise from 0 to 1 takes 2 s. The result is
            // clamped to 0..1.
            programmaticBlur += programmaticBlurDirection * (Time.deltaTime / programmaticBlurTotalTime);
            if (programmaticBlur < 0)
            {
                programmaticBlur = 0;
            }
            else if (programmaticBlur > 1)
            {
                programmaticBlur = 1;
            }
        }
    }

    /// <summary>
    /// Copies every toggle and tunable at once. It leaves the programmatic blur state alone and
    /// does not stop tweens already running.
    /// </summary>
    public void CopySettings(PostProcessing other)
    {
        postEnabled = other.postEnabled;
        bloomEnabled = other.bloomEnabled;
        dofEnabled = other.dofEnabled;
        blur = other.blur;
        brightness = other.brightness;
        saturation = other.saturation;
        vSize = other.vSize;
        vColor = other.vColor;
        vOpacity = other.vOpacity;
        vSharpness = other.vSharpness;
        brightmaskThresh = other.brightmaskThresh;
        brightmaskMul = other.brightmaskMul;
        bloomSigma = other.bloomSigma;
        blurSigma = other.blurSigma;
        nearFocalPlaneDist = other.nearFocalPlaneDist;
        focalPlaneDist = other.focalPlaneDist;
        farFocalPlaneDist = other.farFocalPlaneDist;
    }

    /// <summary>
    /// Copies the same fields as the other overload, read from a PostProcesssingSettings object.
    /// </summary>
    public void CopySettings(PostProcesssingSettings other)
    {
        postEnabled = other.postEnabled;
        brightness = other.brightness;
        saturation = other.saturation;
        blur = other.blur;
        vSize = other.vSize;
        vColor = other.vColor;
        vOpacity = other.vOpacity;
        vSharpness = other.vSharpness;
        bloomEnabled = other.bloomEnabled;
        brightmaskThresh = other.brightmaskThresh;
        brightmaskMul = other.brightmaskMul;
        bloomSigma = other.bloomSigma;
        blurSigma = other.blurSigma;
        dofEnabled = other.dofEnabled;
        nearFocalPlaneDist = other.nearFocalPlaneDist;
        focalPlaneDist = other.focalPlaneDist;
        farFocalPlaneDist = other.farFocalPlaneDist;
    }

    /// <summary>
    /// Booleans switch immediately. The numbers and the vignette colour run from their current
    /// values to other's over time seconds, through LeanTween.value callbacks tied to this object.
    /// A time of zero falls back to CopySettings.
    /// </summary>
    public void TweenSettings(PostProcessing other, float time)
    {
        if (time == 0)
        {
            CopySettings(other);
            return;
        }
        var go = gameObject;
        postEnabled = other.postEnabled;
        bloomEnabled = other.bloomEnabled;
        dofEnabled = other.dofEnabled;
        LeanTween.value(go, a => blur = a, blur, other.blur, time);
        LeanTween.value(go, a => brightness = a, brightness, other.brightness, time);
        LeanTween.value(go, a => saturation = a, saturation, other.saturation, time);
        LeanTween.value(go, a => vSize = a, vSize, other.vSize, time);
        LeanTween.value(go, a => vColor = a, vColor, other.vColor, time);
        LeanTween.value(go, a => vOpacity = a, vOpacity, other.vOpacity, time);
        LeanTween.value(go, a => vSharpness = a, vSharpness, other.vSharpness, time);
        LeanTween.value(go, a => brightmaskThresh = a, brightmaskThresh, other.brightmaskThresh, time);
        LeanTween.value(go, a => brightmaskMul = a, brightmaskMul, other.brightmaskMul, time);
        LeanTween.value(go, a => bloomSigma = a, bloomSigma, other.bloomSigma, time);
        LeanTween.value(go, a => blurSigma = a, blurSigma, other.blurSigma, time);
        LeanTween.value(go, a => nearFocalPlaneDist = a, nearFocalPlaneDist, other.nearFocalPlaneDist, time);
        LeanTween.value(go, a => focalPlaneDist = a, focalPlaneDist, other.focalPlaneDist, time);
        LeanTween.value(go, a => farFocalPlaneDist = a, farFocalPlaneDist, other.farFocalPlaneDist, time);
    }

    /// <summary>
    /// Mirrors the PostProcessing overload, taking its target values from a PostProcesssingSettings
    /// object.
    /// </summary>
    public void TweenSettings(PostProcesssingSettings other, float time)
    {
        if (time == 0)
        {
            CopySettings(other);
            return;
        }
        var go = gameObject;
        postEnabled = other.postEnabled;
        bloomEnabled = other.bloomEnabled;
        dofEnabled = other.dofEnabled;
        LeanTween.value(go, a => blur = a, blur, other.blur, time);
        LeanTween.value(go, a => brightness = a, brightness, other.brightness, time);
        LeanTween.value(go, a => saturation = a, saturation, other.saturation, time);
        LeanTween.value(go, a => vSize = a, vSize, other.vSize, time);
        LeanTween.value(go, a => vColor = a, vColor, other.vColor, time);
        LeanTween.value(go, a => vOpacity = a, vOpacity, other.vOpacity, time);
        LeanTween.value(go, a => vSharpness = a, vSharpness, other.vSharpness, time);
        LeanTween.value(go, a => brightmaskThresh = a, brightmaskThresh, other.brightmaskThresh, time);
        LeanTween.value(go, a => brightmaskMul = a, brightmaskMul, other.brightmaskMul, time);
        LeanTween.value(go, a => bloomSigma = a, bloomSigma, other.bloomSigma, time);
        LeanTween.value(go, a => blurSigma = a, blurSigma, other.blurSigma, time);
        LeanTween.value(go, a => nearFocalPlaneDist = a, nearFocalPlaneDist, other.nearFocalPlaneDist, time);
        LeanTween.value(go, a => focalPlaneDist = a, focalPlaneDist, other.focalPlaneDist, time);
        LeanTween.value(go, a => farFocalPlaneDist = a, farFocalPlaneDist, other.farFocalPlaneDist, time);
    }
}
