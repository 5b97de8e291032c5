/*
 * Renders a full-screen fog effect on the attached camera: each frame OnRenderImage pushes the
 * camera matrices and every fog field into a lazily created material, then blits the camera image
 * through it. The material uses a shader looked up by name, and it is created on first use of
 * FogMaterial. Update scrolls a UV offset for the height-fog detail textures. CopySettings and
 * TweenSettings move values between components and the nested serializable BossFogSettings, either
 * all at once or as timed LeanTween animations. Start disables the component on platforms without
 * image-effect or shader support.
 */
using System;
using System.Runtime;
using UnityEngine;

/// <summary>
/// Because of ExecuteInEditMode, Update and OnRenderImage also run in the editor, so the UV offset
/// scrolls and the fog renders without entering play mode.
/// </summary>
[ExecuteInEditMode]
[AddComponentMenu("Image Effects/Boss Fog")]
[RequireComponent(typeof(Camera))]
public class BossFog : MonoBehaviour
{
    // distance fog
    [Header("Fog by Distance")]
    [Range(0, 500.0f)]
	public float Distance = 10.0f;
	/// <summary>
	/// The Range attributes only bound inspector sliders; values assigned from code, for example by
	/// CopySettings or TweenSettings, are not clamped.
	/// </summary>
	[Range(0, 3.0f)]
    public float Density;
	public Color Color = new Color(1, 1, 1);

    [Header("Fog by Height")]
    public bool HeightFog;
    [Range(0, 1000)]
    public float Height = 10.0f;
    [Range(0, 2.0f)]
    public float HeightDensity;

    [Header( "Height Texture Detail" )]
    [Range( 0, 1 )][Tooltip( "Amount of Detail" )]
    public float Detail = 0.2f;
    public Color HeightColorA = new Color(1,1,1);
    public Color HeightColorB = new Color(1, 1, 1);
    public Texture2D TexA;
    public Texture2D TexB;
    [Range( -5, 5 )][Tooltip( "Texture translation speed" )]
    public float Speed = 0.1f;
    [Range( 0, 360 )][Tooltip( "In Degrees" )]
    public float Direction;
    [Range( 0.1f, 300.0f )][Tooltip( "Stretches the detail textures" )]
    public float Stretch = 80.0f;

    /// <summary>
    /// Accumulated scroll of the detail textures. Update keeps each component between -64 and 64
    /// while HeightFog is on, and OnRenderImage sends it to the shader as _UVOfs.
    /// </summary>
    protected Vector2 UVOfs;
    protected Shader m_FogShader;
    protected Material m_FogMaterial;
    /// <summary>
    /// This field is not shown in the inspector, so it only changes through CopySettings or
    /// TweenSettings from another source.
    /// </summary>
    private float HeightMax = 4096;
    /// <summary>
    /// Assigned in OnEnable. OnRenderImage reads it without a null check.
    /// </summary>
    protected Camera m_Camera;

    Matrix4x4 m_world_to_view;
    Matrix4x4 m_view_to_world;
    Matrix4x4 m_view_to_proj;

    /// <summary>
    /// The material is built from FogShader on first access. HideAndDontSave keeps it out of the
    /// hierarchy and out of saved scenes, so OnDestroy has to free it explicitly.
    /// </summary>
    public Material FogMaterial
    {
        get
        {
            if (m_FogMaterial == null)
            {
                m_FogMaterial = new Material( FogShader );
                m_FogMaterial.hideFlags = HideFlags.HideAndDontSave;
            }
            return m_FogMaterial;
        }
    }

    /// <summary>
    /// The lookup by name is cached once it succeeds. If Find returns null, the lookup runs again
    /// on the next access.
    /// </summary>
    public Shader FogShader
    {
        get
        {
            if (m_FogShader == null)
            {
                m_FogShader = Shader.Find( "Hidden/BossFog" );
            }
            return m_FogShader;
        }
    }

    /// <summary>
    /// All fields are assigned by reference or value. After this call, both components point at the
    /// same Material instance rather than at separate copies.
    /// </summary>
    public void CopySettings(BossFog other){
        Distance = other.Distance;
        Density = other.Density;
        Color = other.Color;

        // Height fog
        HeightFog = other.HeightFog;
        Height = other.Height;
        HeightDensity = other.HeightDensity;

        Detail = other.Detail;
        HeightColorA = other.HeightColorA;
        HeightColorB = other.HeightColorB;
        TexA = other.TexA;
        TexB = other.TexB;
        Speed = other.Speed;
        Direction = other.Direction;
        Stretch = other.Stretch;
        UVOfs = other.UVOfs;
        HeightMax = other.HeightMax;
        m_FogShader = other.m_FogShader;
        m_FogMaterial = other.m_FogMaterial;
    }

    /// <summary>
    /// This overload mirrors the one above, but it reads a stored BossFogSettings preset instead of
    /// a live component.
    /// </summary>
    public void CopySettings(BossFogSettings other)
    {
        Distance = other.Distance;
        Density = other.Density;
        Color = other.Color;

        // Height fog
        HeightFog = other.HeightFog;
        Height = other.Height;
        HeightDensity = other.HeightDensity;

        Detail = other.Detail;
        HeightColorA = other.HeightColorA;
        HeightColorB = other.HeightColorB;
        TexA = other.TexA;
        TexB = other.TexB;
        Speed = other.Speed;
        Direction = other.Direction;
        Stretch = other.Stretch;
        UVOfs = other.UVOfs;
        HeightMax = other.HeightMax;
        m_FogShader = other.m_FogShader;
        m_FogMaterial = other.m_FogMaterial;
    }

    /// <summary>
    /// Numeric and colour fields are animated linearly from their current values to the target's
    /// over time seconds, with the tweens attached to this gameObject. The end values are read from
    /// other when the call is made. UVOfs is neither tweened nor copied, so the scroll carries on
    /// from where it is.
    /// </summary>
    public void TweenSettings(BossFog other, float time)
    {
        LeanTween.value(gameObject, (float a) => { Distance = a; }, Distance, other.Distance, time);
        LeanTween.value(gameObject, (float a) => { Density = a; }, Density, other.Density, time);
        LeanTween.value(gameObject, (Color a) => { Color = a; }, Color, other.Color, time);

        // Booleans, textures, the shader and the material cannot be interpolated, so they switch
        // in a single step once the tweens finish. They are read from other at that moment, not
        // when TweenSettings was called.
        LeanTween.delayedCall(time, () =>
        {
            HeightFog = other.HeightFog;
            TexA = other.TexA;
            TexB = other.TexB;
            m_FogShader = other.m_FogShader;
            m_FogMaterial = other.m_FogMaterial;
        });

        LeanTween.value(gameObject, (float a) => { Height = a; }, Height, other.Height, time);
        LeanTween.value(gameObject, (float a) => { HeightDensity = a; }, HeightDensity, other.HeightDensity, time);
        LeanTween.value(gameObject, (float a) => { Detail = a; }, Detail, other.Detail, time);
        LeanTween.value(gameObject, (Color a) => { HeightColorA = a; }, HeightColorA, other.HeightColorA, time);
        LeanTween.value(gameObject, (Color a) => { HeightColorB = a; }, HeightColorB, other.HeightColorB, time);
        LeanTween.value(gameObject, (float a) => { Speed = a; }, Speed, other.Speed, time);
        // The angle is interpolated as a plain number. Tweening from 350 to 10 therefore sweeps
        // down through 180 instead of crossing 0.
        LeanTween.value(gameObject, (float a) => { Direction = a; }, Direction, other.Direction, time);
        LeanTween.value(gameObject, (float a) => { Stretch = a; }, Stretch, other.Stretch, time);
        LeanTween.value(gameObject, (float a) => { HeightMax = a; }, HeightMax, other.HeightMax, time);
    }

    public void TweenSettings(BossFogSettings other, float time)
    {
        LeanTween.value(gameObject, (float a) => { Distance = a; }, Distance, other.Distance, time);
        LeanTween.value(gameObject, (float a) => { Density = a; }, Density, other.Density, time);
        LeanTween.value(gameObject, (Color a) => { Color = a; }, Color, other.Color, time);

        LeanTween.delayedCall(time, () =>
        {
            HeightFog = other.HeightFog;
            TexA = other.TexA;
            TexB = other.TexB;
            m_FogShader = other.m_FogShader;
            m_FogMaterial = other.m_FogMaterial;
        });

        LeanTween.value(gameObject, (float a) => { Height = a; }, Height, other.Height, time);
        LeanTween.value(gameObject, (float a) => { HeightDensity = a; }, HeightDensity, other.HeightDensity, time);
        LeanTween.value(gameObject, (float a) => { Detail = a; }, Detail, other.Detail, time);
        LeanTween.value(gameObject, (Color a) => { HeightColorA = a; }, HeightColorA, other.HeightColorA, time);
        LeanTween.value(gameObject, (Color a) => { HeightColorB = a; }, HeightColorB, other.HeightColorB, time);
        LeanTween.value(gameObject, (float a) => { Speed = a; }, Speed, other.Speed, time);
        LeanTween.value(gameObject, (float a) => { Direction = a; }, Direction, other.Direction, time);
        LeanTween.value(gameObject, (float a) => { Stretch = a; }, Stretch, other.Stretch, time);
        LeanTween.value(gameObject, (float a) => { HeightMax = a; }, HeightMax, other.HeightMax, time);
    }

    /// <summary>
    /// If image effects are unsupported, or the shader exists but cannot run, the component
    /// disables itself and OnRenderImage stops being called. A missing shader does not disable it;
    /// OnRenderImage then copies the image unchanged.
    /// </summary>
    void Start()
    {
        if (!SystemInfo.supportsImageEffects)
        {
            Debug.LogWarning( "Image Effects are not supported on this platform." );
            enabled = false;
            return;
        }

        if (FogShader != null && !FogShader.isSupported)
        {
            Debug.LogWarning( "Unsupported shader (BossFog)." );
            enabled = false;
            return;
        }

        // Each detail texture left empty falls back to the fognoise asset from a Resources folder.
        if( TexA == null )
        {
            TexA = Resources.Load<Texture2D>( "fognoise" );
        }
        if (TexB == null)
        {
            TexB = Resources.Load<Texture2D>("fognoise");
        }
    }

    void OnEnable()
    {
        m_Camera = GetComponent<Camera>();
    }

    void OnDestroy()
    {
        // Only the lazily created material is destroyed. DestroyImmediate is used because the
        // component also runs in edit mode.
        if (m_FogMaterial != null)
        {
            DestroyImmediate( m_FogMaterial );
        }
    }

    /// <summary>
    /// The result keeps the sign of x, unlike Mathf.Repeat on its own. For example, fmod(70, 64)
    /// gives 6 and fmod(-70, 64) gives -6.
    /// </summary>
    static float fmod( float x, float y )
    {
        if (x >= 0)
        {
            return Mathf.Repeat( x, y );
        }
        else
        {
            return -Mathf.Repeat( -x, y );
        }
    }

    void Update()
    {
        if( HeightFog )
        {
            // The angle becomes a unit vector with sine on x and cosine on y, so 0 degrees points
            // along +y and 90 degrees along +x.
            Vector2 dir = new Vector2( Mathf.Sin( Direction * Mathf.PI / 180.0f ), Mathf.Cos( Direction * Mathf.PI / 180.0f ) );
            // The offset grows by deltaTime times Speed times 0.01 each frame. With Speed 0.1 at
            // 50 fps, the step is 0.02 * 0.1 * 0.01 = 0.00002 UV units.
            UVOfs += Time.deltaTime * Speed * 0.01f * dir;
            // Wrapping at 64 keeps the offset small, so float precision holds up over long
            // sessions.
            UVOfs.x = fmod( UVOfs.x, 64 );
            UVOfs.y = fmod( UVOfs.y, 64 );
        }
    }
    /// <summary>
    /// ImageEffectOpaque runs the effect after opaque geometry and before transparent objects, so
    /// transparent objects are drawn over the fog.
    /// </summary>
    [ImageEffectOpaque]
    void OnRenderImage(RenderTexture source, RenderTexture destination) {
        if( FogShader == null )
        {
            Graphics.Blit( source, destination );
            return;
        }

        m_world_to_view = m_Camera.worldToCameraMatrix;
        m_view_to_world = m_Camera.cameraToWorldMatrix;
        m_view_to_proj = m_Camera.projectionMatrix;

        // The combined world-to-clip matrix and its inverse let the shader move between world
        // space and projection space. Both depend on the camera's current pose and projection, so
        // they are rebuilt every frame.
        FogMaterial.SetMatrix( "_WorldToProjection", m_view_to_proj * m_world_to_view );
        FogMaterial.SetMatrix( "_ProjectionToWorld", ( m_view_to_proj * m_world_to_view ).inverse );
        FogMaterial.SetMatrix( "_ViewToWorld", m_view_to_world );

        if( HeightFog ) {
            FogMaterial.EnableKeyword( "HEIGHT_ON" );
        }
        else {
            FogMaterial.DisableKeyword( "HEIGHT_ON" );
        }

        FogMaterial.SetFloat( "_Height", Height );
        // Both densities are scaled by 0.01 before being sent. The slider maximum of 3 for Density
        // reaches the shader as 0.03, and 2 for HeightDensity as 0.02.
        FogMaterial.SetFloat( "_HeightDensity", HeightDensity * 0.01f );
        FogMaterial.SetColor( "_HeightColorA", HeightColorA );
        FogMaterial.SetColor( "_HeightColorB", HeightColorB );
        FogMaterial.SetFloat( "_Detail", Detail );
        FogMaterial.SetFloat( "_HeightMax", HeightMax );
        FogMaterial.SetFloat( "_Distance", Distance );
        FogMaterial.SetFloat( "_Density", Density*0.01f );
        FogMaterial.SetColor( "_Color", Color );
        FogMaterial.SetTexture( "_TexA", TexA );
        FogMaterial.SetTexture( "_TexB", TexB );
        FogMaterial.SetVector( "_UVOfs", UVOfs );
        FogMaterial.SetFloat( "_Stretch", Stretch );
        FogMaterial.SetVector( "_CameraWorldPosition", m_Camera.transform.position );

        // The camera is asked to produce a depth texture so the shader can sample scene depth. The
        // flag is OR-ed in so other depth modes already requested are kept.
        m_Camera.depthTextureMode |= DepthTextureMode.Depth;

        // Pass 0 of the material runs over every pixel of source and writes the result into
        // destination.
        Graphics.Blit( source, destination, FogMaterial, 0 );
    }

    /// <summary>
    /// Draws the matrix as four GUI labels, one row per label and 20 pixels apart, with each row
    /// indexed as x[row, column].
    /// </summary>
    void print_matrix( float tx, float ty, Matrix4x4 x )
    {
        GUI.Label( new Rect( tx, ty, 500, 500 ), x[0,0] + " " + x[0,1] + " " + x[0,2] + " " + x[0,3] );
        GUI.Label( new Rect( tx, ty + 20, 500, 500 ), x[1, 0] + " " + x[1, 1] + " " + x[1, 2] + " " + x[1, 3] );
        GUI.Label( new Rect( tx, ty + 40, 500, 500 ), x[2, 0] + " " + x[2, 1] + " " + x[2, 2] + " " + x[2, 3] );
        GUI.Label( new Rect( tx, ty + 60, 500, 500 ), x[3, 0] + " " + x[3, 1] + " " + x[3, 2] + " " + x[3, 3] );

    }
    void OnGUI()
    {
    }

    /// <summary>
    /// A plain serializable copy of BossFog's tunable fields, so fog presets can be stored in the
    /// inspector and applied through CopySettings or TweenSettings. Its FogShader and FogMaterial
    /// getters repeat the lazy creation used by BossFog.
    /// </summary>
    [Serializable]
    public class BossFogSettings
    {
        // distance fog
        [Range(0, 500.0f)]
        public float Distance = 10.0f;
        [Range(0, 3.0f)]
        public float Density;
        public Color Color = new Color(1, 1, 1);

        public bool HeightFog;
        [Range(0, 1000)]
        public float Height = 10.0f;
        [Range(0, 2.0f)]
        public float HeightDensity;

        [Range(0, 1)]
        public float Detail = 0.2f;
        public Color HeightColorA = new Color(1, 1, 1);
        public Color HeightColorB = new Color(1, 1, 1);
        public Texture2D TexA;
        public Texture2D TexB;
        [Range(-5, 5)]
        public float Speed = 0.1f;
        [Range(0, 360)]
        public float Direction;
        [Range(0.1f, 300.0f)]
        public float Stretch = 80.0f;

        public Vector2 UVOfs;
        public Shader m_FogShader;
        public Material m_FogMaterial;
        public Camera m_Camera;
        /// <summary>
        /// HeightMax is public here, unlike in BossFog, so a preset can carry a value the
        /// component's inspector does not show.
        /// </summary>
        public float HeightMax = 4096;

        public Material FogMaterial
        {
            get
            {
                if (m_FogMaterial == null)
                {
                    m_FogMaterial = new Material(FogShader);
                    m_FogMaterial.hideFlags = HideFlags.HideAndDontSave;
                }
                return m_FogMaterial;
            }
        }

        public Shader FogShader
        {
            get
            {
                if (m_FogShader == null)
                {
                    m_FogShader = Shader.Find("Hidden/BossFog");
                }
                return m_FogShader;
            }
        }
        /// <summary>
        /// Captures a live component's current state into this preset. The nested class can read
        /// BossFog's private HeightMax. The material reference is shared, not duplicated.
        /// </summary>
        public void CopySettings(BossFog other)
        {
            Distance = other.Distance;
            Density = other.Density;
            Color = other.Color;

            // Height fog
            HeightFog = other.HeightFog;
            Height = other.Height;
            HeightDensity = other.HeightDensity;

            Detail = other.Detail;
            HeightColorA = other.HeightColorA;
            HeightColorB = other.HeightColorB;
            TexA = other.TexA;
            TexB = other.TexB;
            Speed = other.Speed;
            Direction = other.Direction;
            Stretch = other.Stretch;
            UVOfs = other.UVOfs;
            HeightMax = other.HeightMax;
            m_FogShader = other.m_FogShader;
            m_FogMaterial = other.m_FogMaterial;
        }
    }
}
