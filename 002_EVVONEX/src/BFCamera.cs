/*
 * Renders the attached camera into an offscreen texture whose size comes from a ratio of the
 * screen and optional caps. A hidden child camera that draws no objects then copies that texture
 * to the screen after everything else. In DeferredLighting mode, before each render a second
 * hidden camera copies the main one and draws normals and depth into smaller buffers. Each active
 * point light is then drawn as a scaled mesh into a light buffer, which is published as the global
 * _BFLightBuffer with the BF_DEFERRED_LIGHTING keyword until the main camera finishes. Depth
 * texture modes are reference counted so several callers can share them.
 */
using UnityEngine;
using UnityEngine.Rendering;
using System;
using System.Collections.Generic;

[RequireComponent(typeof(Camera))]
public class BFCamera : MonoBehaviour
{
    /// <summary>
    /// Default means the camera takes DefaultMode and all the static Default* ratio and size values
    /// instead of its own fields.
    /// </summary>
    public enum RenderMode
    {
        Default,
        Forward,
        DeferredLighting
    }
    
    #region Public Attributes
    
    public static RenderMode DefaultMode = RenderMode.DeferredLighting;
    public static float DefaultFrameBufferRenderRatio = 1.0f;
    public static float DefaultLightBufferRenderRatio = 1.0f;
    /// <summary>
    /// A value of 0 or less means no cap; the screen height is used as the limit instead.
    /// </summary>
    public static int DefaultMaxRenderTargetHeight;
    public static int DefaultMaxRenderTargetWidth;
    
    /// <summary>
    /// Scales the screen size of the offscreen target. It is ignored while Mode is Default. At 0
    /// the size clamps to 1 pixel.
    /// </summary>
    [Range(0,1)]
    public float FrameBufferRenderRatio = 1.0f;
    
    /// <summary>
    /// Multiplies on top of the frame ratio for the normals, depth and light buffers.
    /// </summary>
    [Range(0,1)]
    public float LightBufferRenderRatio = 1.0f;

    public RenderMode Mode;
    /// <summary>
    /// A value of 0 or less leaves the width uncapped; the same rule holds for the height.
    /// </summary>
    public int MaxRenderTargetWidth;
    public int MaxRenderTargetHeight;
    
    /// <summary>
    /// Used as a replacement shader keyed on the "RenderType" tag when drawing the normals pass.
    /// </summary>
    public Shader NormalsShader;
    /// <summary>
    /// The light material is built from this shader. While it is null the deferred pass is skipped.
    /// </summary>
    public Shader LightingShader;
    
    /// <summary>
    /// Placed at each light and scaled uniformly by its range.
    /// </summary>
    public Mesh PointLightMesh;
    /// <summary>
    /// The default of 1 selects only layer 0 for the normals pass.
    /// </summary>
    public LayerMask DeferredLightingCullingMask = 1;
    
    #endregion
    
    #region Private Attributes
    
    /// <summary>
    /// Requests are counted per mode. A count under 1, negative included, turns that flag off.
    /// </summary>
    private int _depthAndNormalsModeRefCount;
    private int _depthModeRefCount;
    /// <summary>
    /// Set on every count change so UpdateDepthTextureMode writes to the camera only after a
    /// change.
    /// </summary>
    private bool _isDepthTextureModeDirty = false;
    
    private Camera _camera;
    private Camera _deferredLightingCamera;
    private Camera _blitCamera;
    /// <summary>
    /// Belongs to _blitCamera and is dropped with it, so a new one is attached after the camera is
    /// recreated.
    /// </summary>
    private CommandBuffer _finalBlitCommands;
    private RenderTexture _renderTexture;
    private RenderTexture _lightBufferRenderTexture;
    private RenderTexture _depthBufferRenderTexture;
    private RenderTexture _normalBufferRenderTexture;
    private Material _lightBufferMaterial;
    
    #endregion
    
    #region Properties
    
    public Camera Camera
    {
        get { return _camera; }
    }
    
    public RenderMode CurrentMode
    {
        // For example, Mode Default with DefaultMode DeferredLighting yields DeferredLighting.
        get { return this.Mode == RenderMode.Default ? DefaultMode : this.Mode; }
    }
    
    /// <summary>
    /// These getters test Mode, not a separate flag, so only a camera whose Mode is Default uses
    /// the static ratios and caps.
    /// </summary>
    public float CurrentFrameBufferRenderRatio
    {
        get { return this.Mode == RenderMode.Default ? DefaultFrameBufferRenderRatio : FrameBufferRenderRatio; }
    }
    
    public float CurrentLightBufferRenderRatio
    {
        get { return this.Mode == RenderMode.Default ? DefaultLightBufferRenderRatio : LightBufferRenderRatio; }
    }

    public int CurrentMaxRenderTargetWidth
    {
        get { return this.Mode == RenderMode.Default ? DefaultMaxRenderTargetWidth : MaxRenderTargetWidth; }
    }

    public int CurrentMaxRenderTargetHeight
    {
        get { return this.Mode == RenderMode.Default ? DefaultMaxRenderTargetHeight : MaxRenderTargetHeight; }
    }
    
    #endregion
    
    #region Methods

    /// <summary>
    /// Each call is meant to be matched by a DisableDepthTextureMode call with the same mode. Other
    /// modes change no count.
    /// </summary>
    public void EnableDepthTextureMode(DepthTextureMode mode)
    {
        switch (mode)
        {
            case DepthTextureMode.Depth:
                _depthModeRefCount++;
                _isDepthTextureModeDirty = true;
                break;
            case DepthTextureMode.DepthNormals:
                _depthAndNormalsModeRefCount++;
                _isDepthTextureModeDirty = true;
                break;
        }
        
        // Applies the change at once if Awake has run; otherwise the next LateUpdate applies it.
        this.UpdateDepthTextureMode();
    }
    
    public void DisableDepthTextureMode(DepthTextureMode mode)
    {
        switch (mode)
        {
            case DepthTextureMode.Depth:
                _depthModeRefCount--;
                _isDepthTextureModeDirty = true;
                break;
            case DepthTextureMode.DepthNormals:
                _depthAndNormalsModeRefCount--;
                _isDepthTextureModeDirty = true;
                break;
        }
        
        this.UpdateDepthTextureMode();
    }
    
    #endregion
    
    #region Unity Messages
    
    private void Awake()
    {
        _camera = this.GetComponent<Camera>();
    }
    
    private void OnDisable()
    {
        // Releasing the blit texture also clears _camera.targetTexture, so the camera draws to the
        // screen again. LateUpdate rebuilds everything if the component is re-enabled.
        this.ReleaseBlitCamera();
        this.ReleaseDeferredLightingCamera();
    }

    private void LateUpdate()
    {
        // Runs every frame, so a new screen size resizes the target before the next render.
        this.UpdateDepthTextureMode();
        this.UpdateBlitCamera();
    }
    
    private void OnPreRender()
    {
        if (this.CurrentMode == RenderMode.DeferredLighting)
        {
            this.OnPreRenderDeferredLighting();
        }
    }
    
    private void OnPostRender()
    {
        if (this.CurrentMode == RenderMode.DeferredLighting)
        {
            this.OnPostRenderDeferredLighting();
        }
    }
    
    #endregion
    
    #region Private Methods
    
    private void UpdateDepthTextureMode()
    {
        // Each flag is set or cleared on its own, so depth texture bits owned by no counter are
        // kept.
        if (_camera != null && _isDepthTextureModeDirty)
        {
            if (_depthAndNormalsModeRefCount < 1)
            {
                _camera.depthTextureMode &= ~DepthTextureMode.DepthNormals;
            }
            else
            {
                _camera.depthTextureMode |= DepthTextureMode.DepthNormals;
            }
            
            if (_depthModeRefCount < 1)
            {
                _camera.depthTextureMode &= ~DepthTextureMode.Depth;
            }
            else
            {
                _camera.depthTextureMode |= DepthTextureMode.Depth;
            }
            
            _isDepthTextureModeDirty = false;
        }
    }
    
    #region Blit Camera
    
    /// <summary>
    /// The blit camera is created lazily and then reused. The render target size is checked every
    /// call.
    /// </summary>
    private void UpdateBlitCamera()
    {
        if (_blitCamera == null)
        {
            GameObject blitCameraObject = new GameObject("BlitCamera");
            // The helper object is hidden in the hierarchy and is never saved with the scene.
            blitCameraObject.hideFlags = HideFlags.HideAndDontSave;
            blitCameraObject.transform.SetParent(this.transform, false);
            
            _blitCamera = blitCameraObject.AddComponent<Camera>();
            _blitCamera.useOcclusionCulling = false;
            // With no culling mask the blit camera only clears to black and runs its command
            // buffer.
            _blitCamera.cullingMask = 0;
            _blitCamera.clearFlags = CameraClearFlags.Color;
            _blitCamera.backgroundColor = Color.black;
        }
        
        this.UpdateBlitRenderTexture();
    }
    
    private void ReleaseBlitCamera()
    {
        if (_blitCamera != null)
        {
            GameObject.DestroyImmediate(_blitCamera.gameObject);
            _blitCamera = null;
            _finalBlitCommands = null;
        }
        
        this.ReleaseBlitRenderTexture();
    }
    
    private void UpdateBlitRenderTexture()
    {
        float ratio = this.CurrentFrameBufferRenderRatio;
        int maxWidth = this.CurrentMaxRenderTargetWidth;
        int maxHeight = this.CurrentMaxRenderTargetHeight;
        // For example, a 1920x1080 screen with ratio 0.5 and no caps gives 960x540. A width cap of
        // 800 gives 800x540, because each axis is clamped on its own.
        int width = Mathf.Clamp((int)(Screen.width * ratio), 1, maxWidth > 0 ? maxWidth : Screen.width);
        int height = Mathf.Clamp((int)(Screen.height * ratio), 1, maxHeight > 0 ? maxHeight : Screen.height);
        
        // The texture is rebuilt only when the size changes. It carries a 24-bit depth buffer for
        // the main camera.
        if (_renderTexture == null || _renderTexture.width != width || _renderTexture.height != height)
        {
            this.ReleaseBlitRenderTexture();
            _renderTexture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
            _renderTexture.Create();
            // The command buffer holds a reference to the old texture, so it must be re-recorded.
            this.UpdateBlitCameraCommandBuffer();
        }
        
        // Assigned every call so the main camera keeps rendering offscreen.
        _camera.targetTexture = _renderTexture;
    }
    
    private void ReleaseBlitRenderTexture()
    {
        if (_renderTexture != null)
        {
            _renderTexture.Release();
            _renderTexture = null;
            _camera.targetTexture = null;
        }
    }
    
    /// <summary>
    /// Attaches the buffer once, at AfterEverything, and afterwards only clears and re-records it.
    /// </summary>
    private void UpdateBlitCameraCommandBuffer()
    {
        if (_finalBlitCommands == null)
        {
            _finalBlitCommands = new CommandBuffer();
            _blitCamera.AddCommandBuffer(CameraEvent.AfterEverything, _finalBlitCommands);
        }
        else
        {
            _finalBlitCommands.Clear();
        }
        
        if (_renderTexture != null)
        {
            // Resets the target before blitting to the blit camera's own target, which is the
            // screen since it has no targetTexture.
            _finalBlitCommands.SetRenderTarget((Texture)null);
            _finalBlitCommands.Blit(_renderTexture, BuiltinRenderTextureType.CameraTarget);
        }
    }
    
    #endregion
    
    #region Deferred Lighting Rendering
    
    /// <summary>
    /// The camera, material and buffers are updated first, so they exist even when the early
    /// returns skip drawing. On those returns the keyword stays off.
    /// </summary>
    private void OnPreRenderDeferredLighting()
    {
        this.UpdateDeferredLightingCamera();
        
        if (_lightBufferMaterial == null || NormalsShader == null || LightingShader == null)
        {
            return;
        }
        
        List<BFLight> lights = BFLight.ActivePointLights;

        if (lights == null || lights.Count == 0)
        {
            return;
        }
        
        RenderTexture depthBuffer = _depthBufferRenderTexture;
        RenderTexture normalBuffer = _normalBufferRenderTexture;
        RenderTexture lightBuffer = _lightBufferRenderTexture;
        
        // Normals go to the color buffer, and the scene depth lands in the depth texture that the
        // light pass reuses.
        _deferredLightingCamera.SetTargetBuffers(normalBuffer.colorBuffer, depthBuffer.depthBuffer);
        // Following Unity's replacement rules, only objects whose RenderType tag matches a
        // subshader of NormalsShader are drawn.
        _deferredLightingCamera.RenderWithShader(NormalsShader, "RenderType");
        
        DrawPointLights(lights, _deferredLightingCamera, lightBuffer, depthBuffer, normalBuffer, 
            _lightBufferMaterial, PointLightMesh);
        
        Shader.SetGlobalTexture("_BFLightBuffer", lightBuffer);
        Shader.EnableKeyword("BF_DEFERRED_LIGHTING");
    }
    
    private void OnPostRenderDeferredLighting()
    {
        // Undoes the globals after this camera renders, so later cameras do not see the light
        // buffer or keyword.
        Shader.SetGlobalTexture("_BFLightBuffer", null);
        Shader.DisableKeyword("BF_DEFERRED_LIGHTING");
    }
    
    #endregion
    
    #region Deferred Lighting Camera

    /// <summary>
    /// The object stays inactive so Unity never renders this camera on its own; it draws only
    /// through RenderWithShader.
    /// </summary>
    private void UpdateDeferredLightingCamera()
    {
        if (_deferredLightingCamera == null)
        {
            GameObject deferredLightingCameraObject = new GameObject("DeferredCamera");
            deferredLightingCameraObject.hideFlags = HideFlags.HideAndDontSave;
            deferredLightingCameraObject.transform.SetParent(this.transform, false);
            deferredLightingCameraObject.SetActive(false);
            
            _deferredLightingCamera = deferredLightingCameraObject.AddComponent<Camera>();
        }

        if (_lightBufferMaterial == null && LightingShader != null)
        {
            _lightBufferMaterial = new Material(LightingShader);
        }
        
        // Copied every frame so the view and projection follow the main camera. The settings below
        // then override the copied ones.
        _deferredLightingCamera.CopyFrom(_camera);
        _deferredLightingCamera.renderingPath = RenderingPath.Forward;
        _deferredLightingCamera.clearFlags = CameraClearFlags.Color;
        _deferredLightingCamera.backgroundColor = Color.black;
        _deferredLightingCamera.useOcclusionCulling = false;
        _deferredLightingCamera.opaqueSortMode = OpaqueSortMode.NoDistanceSort;
        _deferredLightingCamera.cullingMask = this.DeferredLightingCullingMask;
        
        // Resizes the buffers to the current screen before any drawing uses them.
        this.UpdateDeferredLightingRenderTextures();
    }

    private void ReleaseDeferredLightingCamera()
    {
        if (_deferredLightingCamera != null)
        {
            GameObject.DestroyImmediate(_deferredLightingCamera.gameObject);
            _deferredLightingCamera = null;
        }

        // The material is destroyed with the camera and rebuilt lazily from LightingShader.
        if (_lightBufferMaterial != null)
        {
            GameObject.DestroyImmediate(_lightBufferMaterial);
            _lightBufferMaterial = null;
        }
    }

    private void UpdateDeferredLightingRenderTextures()
    {
        // For example, frame ratio 0.5 and light ratio 0.5 on 1920x1080 give 0.25, so 480x270. A
        // width cap of 1280 becomes 640 here.
        float ratio = this.CurrentFrameBufferRenderRatio * this.CurrentLightBufferRenderRatio;
        int maxWidth = (int)(this.CurrentMaxRenderTargetWidth * this.CurrentLightBufferRenderRatio);
        int maxHeight = (int)(this.CurrentMaxRenderTargetHeight * this.CurrentLightBufferRenderRatio);
        int width = Mathf.Clamp((int)(Screen.width * ratio), 1, maxWidth > 0 ? maxWidth : Screen.width);
        int height = Mathf.Clamp((int)(Screen.height * ratio), 1, maxHeight > 0 ? maxHeight : Screen.height);
        
        // All three buffers are created together at one size, so checking the light buffer alone
        // is enough.
        if (_lightBufferRenderTexture == null || _lightBufferRenderTexture.width != width || _lightBufferRenderTexture.height != height)
        {
            this.ReleaseDeferredLightingRenderTextures();
            
            _lightBufferRenderTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
            _lightBufferRenderTexture.Create();
        
            _depthBufferRenderTexture = new RenderTexture(width, height, 8, RenderTextureFormat.Depth);
            _depthBufferRenderTexture.Create();
        
            _normalBufferRenderTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
            _normalBufferRenderTexture.Create();
        }
    }

    private void ReleaseDeferredLightingRenderTextures()
    {
        // The three textures exist or are null together, so the light buffer guards all of them.
        if (_lightBufferRenderTexture != null)
        {
            _lightBufferRenderTexture.Release();
            _lightBufferRenderTexture = null;
            
            _depthBufferRenderTexture.Release();
            _depthBufferRenderTexture = null;
            
            _normalBufferRenderTexture.Release();
            _normalBufferRenderTexture = null;
        }
    }
    
    #endregion
    
    #region Lighting Draw Call
    
    /// <summary>
    /// Draws every light additively into one buffer, using the camera only for its view and
    /// projection matrices.
    /// </summary>
    private static void DrawPointLights(List<BFLight> lights, Camera camera, 
        RenderTexture lightBuffer, RenderTexture depthBuffer, RenderTexture normalBuffer,
        Material material, Mesh mesh)
    {
        lightBuffer.DiscardContents();

        // The lighting shader reads the normals-pass results under these global names.
        Shader.SetGlobalTexture("_CameraDepthTexture", depthBuffer);
        Shader.SetGlobalTexture("_CameraNormalsTexture", normalBuffer);
        
        // The depth from the normals pass stays bound while the light meshes draw.
        Graphics.SetRenderTarget(lightBuffer.colorBuffer, depthBuffer.depthBuffer);
        
        // Clears only the color, to white, and keeps the scene depth.
        GL.Clear(false, true, Color.white);
        GL.PushMatrix();
        // DrawMeshNow uses the GL matrices, so they are loaded from the helper camera and restored
        // by PopMatrix.
        GL.LoadProjectionMatrix(camera.projectionMatrix);
        GL.LoadIdentity();
        GL.MultMatrix(camera.worldToCameraMatrix);

        for (int i = 0; i < lights.Count; i++)
        {
            Light l = lights[i].Light;
            Vector3 lightPosition = l.transform.position;
            
            Vector4 lightColor = new Vector4();
            
            // The color is premultiplied by intensity, and w stays 0.
            lightColor.x = l.color.r * l.intensity;
            lightColor.y = l.color.g * l.intensity;
            lightColor.z = l.color.b * l.intensity;
            
            material.SetVector("_BFLightColor", lightColor);
            // w carries 1/range²; for example, range 4 gives 0.0625.
            material.SetVector("_BFLightPosition", new Vector4(lightPosition.x, lightPosition.y, lightPosition.z,
                1.0f / (l.range * l.range)));
            // SetPass must run after the vectors are set, or the draw would use the previous
            // light's values.
            material.SetPass(0);
            
            Graphics.DrawMeshNow(mesh, Matrix4x4.TRS(l.transform.position, Quaternion.identity,
                Vector3.one * l.range));
        }

        GL.PopMatrix();
    }
    
    #endregion
    
    #endregion
}
