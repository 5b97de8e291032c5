/*
 * Builds three quarter-resolution textures from a camera image on each Render call: a plain
 * downscaled copy, a blurred copy and a blurred bright-area copy. Init stores the camera and
 * creates the material from the hidden shader. Render then calls Resize, which recreates the
 * persistent buffers when the quarter size changes, and runs a chain of blits through fixed shader
 * passes. Before each blur it uploads sample weights and offsets through SetBlurSamples. The three
 * public buffers outlive Render and are read by other code as textures, and Deinit releases them.
 */
using System;
using UnityEngine;

public sealed class PostHelper
{
    /// <summary>
    /// Set only by Init. Resize does nothing while this is null, so Init must run before the first
    /// Render.
    /// </summary>
    Camera m_Camera = null;
    Shader m_Shader = null;
    Material m_Material = null;

    /// <summary>
    /// Persistent quarter-size targets, each (width + 3) / 4 by (height + 3) / 4 of the source.
    /// They stay valid between frames until Resize or Deinit releases them.
    /// </summary>
    public RenderTexture m_Reduct4Buf = null;
    public RenderTexture m_Blur4Buf = null;
    public RenderTexture m_BrightmaskBlur4Buf = null;

    /// <summary>
    /// Looked up by name on first access and cached. It stays null if the shader cannot be found,
    /// and Render checks for that.
    /// </summary>
    public Shader PostHelperShader
    {
        get
        {
            if (m_Shader == null)
            {
                m_Shader = Shader.Find("Hidden/PostHelper");
            }
            return m_Shader;
        }
    }

    /// <summary>
    /// Created on first access with HideAndDontSave, so it is neither shown in the hierarchy nor
    /// saved with the scene. Every pass that Render runs shares this one material.
    /// </summary>
    public Material PostHelperMaterial
    {
        get
        {
            if (m_Material == null)
            {
                m_Material = new Material(PostHelperShader);
                m_Material.hideFlags = HideFlags.HideAndDontSave;
            }

            return m_Material;
        }
    }

    public void Init(Camera cam)
    {
        m_Camera = cam;

        // Same creation as the PostHelperMaterial getter, done here so the material exists before
        // the first frame.
        if (m_Material == null)
        {
            m_Material = new Material(PostHelperShader);
            m_Material.hideFlags = HideFlags.HideAndDontSave;
        }
    }

    public void Resize(RenderTexture source)
    {
        if (m_Camera == null || source == null)
        {
            return;
        }

        // Rounds up so that odd sizes still cover every source pixel: a 1921-pixel-wide source
        // gives (1921 + 3) / 4 = 481, while 1920 gives exactly 480.
        int nW = (source.width + 3) / 4;
        int nH = (source.height + 3) / 4;
        // A matching size keeps the existing buffers and their contents. Buffers are rebuilt only
        // when the source dimensions change enough to alter the quarter size.
        if (m_Reduct4Buf && nW == m_Reduct4Buf.width
            && nH == m_Reduct4Buf.height)
        {
            return;
        }

        // Each old buffer is released before its field is replaced, which frees the GPU memory of
        // the previous size. The implicit bool of a UnityEngine.Object is false for null and for
        // destroyed objects.
        if (m_Reduct4Buf)
        {
            m_Reduct4Buf.Release();
        }

        if (m_Blur4Buf)
        {
            m_Blur4Buf.Release();
        }
        if (m_BrightmaskBlur4Buf)
        {
            m_BrightmaskBlur4Buf.Release();
        }

        // All three share one size, no depth buffer, 8-bit ARGB and sRGB read/write. This lets the
        // blur passes bounce between them and the same-sized temporary RT1 in Render.
        m_Reduct4Buf = new RenderTexture(nW, nH, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        m_Reduct4Buf.Create();
        m_Blur4Buf = new RenderTexture(nW, nH, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        m_Blur4Buf.Create();
        m_BrightmaskBlur4Buf = new RenderTexture(nW, nH, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        m_BrightmaskBlur4Buf.Create();
    }

    public void Deinit()
    {
        if (m_Material != null)
        {
            m_Material = null;
        }

        if (m_Reduct4Buf)
        {
            m_Reduct4Buf.Release();
            m_Reduct4Buf = null;
        }
        if (m_Blur4Buf)
        {
            m_Blur4Buf.Release();
            m_Blur4Buf = null;
        }
        if (m_BrightmaskBlur4Buf)
        {
            m_BrightmaskBlur4Buf.Release();
            m_BrightmaskBlur4Buf = null;
        }
    }

    /// <summary>
    /// Shader property IDs are resolved once per process and cached in statics, with -1 meaning
    /// "not yet looked up". Every c-prefixed getter in this class uses the same pattern.
    /// </summary>
    static int sHBlurWeights0 = -1;
    static int cHBlurWeights0
    {
        get
        {
            if (sHBlurWeights0 == -1)
            {
                sHBlurWeights0 = Shader.PropertyToID("HBlurWeights0");
            }
            return sHBlurWeights0;
        }
    }
    static int sHBlurWeights1 = -1;
    static int cHBlurWeights1
    {
        get
        {
            if (sHBlurWeights1 == -1)
            {
                sHBlurWeights1 = Shader.PropertyToID("HBlurWeights1");
            }
            return sHBlurWeights1;
        }
    }
    static int sHBlurWeights2 = -1;
    static int cHBlurWeights2
    {
        get
        {
            if (sHBlurWeights2 == -1)
            {
                sHBlurWeights2 = Shader.PropertyToID("HBlurWeights2");
            }
            return sHBlurWeights2;
        }
    }

    static int sVBlurWeights0 = -1;
    static int cVBlurWeights0
    {
        get
        {
            if (sVBlurWeights0 == -1)
            {
                sVBlurWeights0 = Shader.PropertyToID("VBlurWeights0");
            }
            return sVBlurWeights0;
        }
    }
    static int sVBlurWeights1 = -1;
    static int cVBlurWeights1
    {
        get
        {
            if (sVBlurWeights1 == -1)
            {
                sVBlurWeights1 = Shader.PropertyToID("VBlurWeights1");
            }
            return sVBlurWeights1;
        }
    }
    static int sVBlurWeights2 = -1;
    static int cVBlurWeights2
    {
        get
        {
            if (sVBlurWeights2 == -1)
            {
                sVBlurWeights2 = Shader.PropertyToID("VBlurWeights2");
            }
            return sVBlurWeights2;
        }
    }

    static int sHBlurOffsets0 = -1;
    static int cHBlurOffsets0
    {
        get
        {
            if (sHBlurOffsets0 == -1)
            {
                sHBlurOffsets0 = Shader.PropertyToID("HBlurOffsets0");
            }
            return sHBlurOffsets0;
        }
    }
    static int sHBlurOffsets1 = -1;
    static int cHBlurOffsets1
    {
        get
        {
            if (sHBlurOffsets1 == -1)
            {
                sHBlurOffsets1 = Shader.PropertyToID("HBlurOffsets1");
            }
            return sHBlurOffsets1;
        }
    }
    static int sHBlurOffsets2 = -1;
    static int cHBlurOffsets2
    {
        get
        {
            if (sHBlurOffsets2 == -1)
            {
                sHBlurOffsets2 = Shader.PropertyToID("HBlurOffsets2");
            }
            return sHBlurOffsets2;
        }
    }

    static int sVBlurOffsets0 = -1;
    static int cVBlurOffsets0
    {
        get
        {
            if (sVBlurOffsets0 == -1)
            {
                sVBlurOffsets0 = Shader.PropertyToID("VBlurOffsets0");
            }
            return sVBlurOffsets0;
        }
    }
    static int sVBlurOffsets1 = -1;
    static int cVBlurOffsets1
    {
        get
        {
            if (sVBlurOffsets1 == -1)
            {
                sVBlurOffsets1 = Shader.PropertyToID("VBlurOffsets1");
            }
            return sVBlurOffsets1;
        }
    }
    static int sVBlurOffsets2 = -1;
    static int cVBlurOffsets2
    {
        get
        {
            if (sVBlurOffsets2 == -1)
            {
                sVBlurOffsets2 = Shader.PropertyToID("VBlurOffsets2");
            }
            return sVBlurOffsets2;
        }
    }

    /// <summary>
    /// Scratch arrays reused on every call. All 32 entries are handed to the sample computation,
    /// but only the first 12 of each reach the shader.
    /// </summary>
    Vector4[] mSetBlurSamplesWeights = new Vector4[32];
    Vector4[] mSetBlurSamplesHorz = new Vector4[32];
    Vector4[] mSetBlurSamplesVert = new Vector4[32];
    /// <summary>
    /// Computes blur samples for the given sigma at the quarter-buffer resolution and uploads
    /// twelve weights and offsets per direction, packed four to a Vector4. It reads the size of
    /// m_Reduct4Buf, so Resize must have created that buffer first.
    /// </summary>
    void SetBlurSamples(float sigma)
    {
        Vector4[] weights = mSetBlurSamplesWeights;
        Vector4[] offsetH = mSetBlurSamplesHorz;
        Vector4[] offsetV = mSetBlurSamplesVert;
        // Clearing first means any slot the computation leaves unwritten holds zero rather than a
        // value from the previous sigma.
        Array.Clear(weights, 0, weights.Length);
        Array.Clear(offsetH, 0, offsetH.Length);
        Array.Clear(offsetV, 0, offsetV.Length);
        BlurHelper.ComputeBilinearBloomSamples(sigma, 1f, weights, offsetH, offsetV,
            32u, (uint)m_Reduct4Buf.width, (uint)m_Reduct4Buf.height);

        // The same x weights go to both directions. Slots 0-3, 4-7 and 8-11 fill the three vectors
        // in order.
        PostHelperMaterial.SetVector(cHBlurWeights0, new Vector4(weights[0].x, weights[1].x, weights[2].x, weights[3].x));
        PostHelperMaterial.SetVector(cHBlurWeights1, new Vector4(weights[4].x, weights[5].x, weights[6].x, weights[7].x));
        PostHelperMaterial.SetVector(cHBlurWeights2, new Vector4(weights[8].x, weights[9].x, weights[10].x, weights[11].x));
        PostHelperMaterial.SetVector(cVBlurWeights0, new Vector4(weights[0].x, weights[1].x, weights[2].x, weights[3].x));
        PostHelperMaterial.SetVector(cVBlurWeights1, new Vector4(weights[4].x, weights[5].x, weights[6].x, weights[7].x));
        PostHelperMaterial.SetVector(cVBlurWeights2, new Vector4(weights[8].x, weights[9].x, weights[10].x, weights[11].x));

        // Horizontal offsets come from the x component of their array, and vertical offsets from
        // the y component of theirs.
        PostHelperMaterial.SetVector(cHBlurOffsets0, new Vector4(offsetH[0].x, offsetH[1].x, offsetH[2].x, offsetH[3].x));
        PostHelperMaterial.SetVector(cHBlurOffsets1, new Vector4(offsetH[4].x, offsetH[5].x, offsetH[6].x, offsetH[7].x));
        PostHelperMaterial.SetVector(cHBlurOffsets2, new Vector4(offsetH[8].x, offsetH[9].x, offsetH[10].x, offsetH[11].x));
        PostHelperMaterial.SetVector(cVBlurOffsets0, new Vector4(offsetV[0].y, offsetV[1].y, offsetV[2].y, offsetV[3].y));
        PostHelperMaterial.SetVector(cVBlurOffsets1, new Vector4(offsetV[4].y, offsetV[5].y, offsetV[6].y, offsetV[7].y));
        PostHelperMaterial.SetVector(cVBlurOffsets2, new Vector4(offsetV[8].y, offsetV[9].y, offsetV[10].y, offsetV[11].y));
    }

    static int sBrightmaskParams = -1;
    static int cBrightmaskParams
    {
        get
        {
            if (sBrightmaskParams == -1)
            {
                sBrightmaskParams = Shader.PropertyToID("BrightmaskParams");
            }
            return sBrightmaskParams;
        }
    }


    /// <summary>
    /// Runs the full downsample, blur and bright-mask chain and returns true. It returns false
    /// without drawing if the material or shader is unavailable. blurSigma and bloomSigma set the
    /// blur width of the two blurred buffers, and brightmaskThresh and brightmaskMul go to the
    /// bright-mask pass.
    /// </summary>
    public bool Render(RenderTexture source, float brightmaskThresh, float brightmaskMul, float blurSigma, float bloomSigma)
    {
        if (PostHelperMaterial == null || PostHelperShader == null)
        {
            return false;
        }

        Resize(source);

        // RT0 is half size, computed as (w + 1) / 2, and RT1 matches the quarter buffers. The
        // reduction therefore goes source to half to quarter through pass 1 twice, and each
        // two-step blur bounces through RT1. For a 1920x1080 source, RT0 is 960x540 and RT1 is
        // 480x270.
        RenderTexture RT0 = RenderTexture.GetTemporary((source.width + 1) / 2, (source.height + 1) / 2, 0, RenderTextureFormat.ARGB32);
        RenderTexture RT1 = RenderTexture.GetTemporary((source.width + 3) / 4, (source.height + 3) / 4, 0, RenderTextureFormat.ARGB32);

        // DiscardContents before each blit tells Unity the target's previous contents are not
        // needed.
        RT0.DiscardContents();
        Graphics.Blit(source, RT0, PostHelperMaterial, 1);

        m_Reduct4Buf.DiscardContents();
        Graphics.Blit(RT0, m_Reduct4Buf, PostHelperMaterial, 1);

        // The blur samples must be on the material before passes 2 and 3 read them. Passes 2 then
        // 3 take m_Reduct4Buf through RT1 into m_Blur4Buf.
        SetBlurSamples(blurSigma);
        RT1.DiscardContents();
        Graphics.Blit(m_Reduct4Buf, RT1, PostHelperMaterial, 2);
        m_Blur4Buf.DiscardContents();
        Graphics.Blit(RT1, m_Blur4Buf, PostHelperMaterial, 3);

        // Uploaded before pass 4, so the material holds the bloom sigma's samples plus the
        // threshold and multiplier. Pass 4 writes the bright mask from the quarter copy, then
        // passes 2 and 3 blur it through RT1 back into the same buffer.
        SetBlurSamples(bloomSigma);
        PostHelperMaterial.SetVector(cBrightmaskParams, new Vector4(brightmaskThresh, brightmaskMul, 0f, 0f));
        m_BrightmaskBlur4Buf.DiscardContents();
        Graphics.Blit(m_Reduct4Buf, m_BrightmaskBlur4Buf, PostHelperMaterial, 4);
        RT1.DiscardContents();
        Graphics.Blit(m_BrightmaskBlur4Buf, RT1, PostHelperMaterial, 2);
        m_BrightmaskBlur4Buf.DiscardContents();
        Graphics.Blit(RT1, m_BrightmaskBlur4Buf, PostHelperMaterial, 3);

        // Only the temporaries go back to the pool. The results stay in the three member buffers
        // for the caller to bind.
        RenderTexture.ReleaseTemporary(RT0);
        RenderTexture.ReleaseTemporary(RT1);
        return true;
    }
}
