using UnityEngine;
using System;
using System.Collections.Generic;

[RequireComponent(typeof(Light))]
public partial class BFLight : MonoBehaviour
{
    /// <summary>
    /// Static registries. Enabling a light adds it, and disabling it removes it. Only point lights
    /// go into ActivePointLights, which the camera uses for its light pass.
    /// </summary>
    public static bool EnableFastLighting = false;
    public static List<BFLight> Lights = new List<BFLight>();
    public static List<BFLight> ActivePointLights = new List<BFLight>();
    public static Dictionary<string, BFLight> LightsByName = new Dictionary<string, BFLight>();

    public Color TintMultiply = Color.white;
    public Color TintAdd = Color.black;

    public bool AffectEnvironment;

    [HideInInspector]
    public Light Light;

    [HideInInspector]
    public LightType LightType;

    [HideInInspector]
    public Transform Transform;

    [HideInInspector]
    public LayerMask CullingMask;

    [HideInInspector]
    public float Intensity;

    [HideInInspector]
    public float Range;

    [HideInInspector]
    public Color Color;

    /// <summary>
    /// Works on a copy because SetActive(false) fires OnDisable, which removes the light from
    /// Lights during the loop. Tints are reset to neutral first.
    /// </summary>
    public static void DisableAllLights()
    {
        var lightList = new List<BFLight>(Lights);

        for (int i = 0; i < lightList.Count; i++)
        {
            var light = lightList[i];
            if (light != null && light.gameObject != null)
            {
                light.TintAdd = Color.black;
                light.TintMultiply = Color.white;
                light.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Writes the cached values back to the Light component.
    /// </summary>
    public void ApplyLightSettings()
    {
        if (Light != null)
        {
            Light.intensity = Intensity;
            Light.range = Range;
            Light.color = Color;
        }
    }
    
    /// <summary>
    /// Returns the two points where lines from the origin touch the circle at p with radius r. p
    /// must lie outside the circle, or b2 goes negative. Example: p=(0,5), r=3 gives (2.4,3.2) and
    /// (-2.4,3.2).
    /// </summary>
    private static void GetAABBIntersection(Vector2 p, float r, out float x0, out float y0,
        out float x1, out float y1)
    {
        float d2 = r * r;
        float D2 = p.sqrMagnitude;
        float b2 = D2 - d2;
        float b = Mathf.Sqrt(b2);
        float D = Mathf.Sqrt(D2);
        float cos_a = r / D;
        float sin_a = b / D;
        Vector2 Z = p / D;
        
        x0 = (Z.x * sin_a + Z.y * cos_a) * b;
        y0 = (Z.y * sin_a - Z.x * cos_a) * b;
        
        x1 = (Z.x * sin_a - Z.y * cos_a) * b;
        y1 = (Z.y * sin_a + Z.x * cos_a) * b;
    }

    /// <summary>
    /// The two camera-space points where the horizontal sight lines from the camera touch the
    /// sphere at lightPos (camera space) with radius r, in the x/z plane at the light's height.
    /// p0 is the one further left on screen, p1 the one further right (the camera looks down -z).
    /// </summary>
    private static void GetHorizontalViewAABBIntersection(Vector3 lightPos, float r, out Vector3 p0, out Vector3 p1)
    {
        float x0, z0, x1, z1;
        GetAABBIntersection(new Vector2(lightPos.x, lightPos.z), r, out x0, out z0, out x1, out z1);

        p0 = new Vector3(x0, lightPos.y, z0);
        p1 = new Vector3(x1, lightPos.y, z1);

        // Screen x grows with x / -z; compared without dividing.
        if (x0 * -z1 > x1 * -z0)
        {
            Vector3 swap = p0;
            p0 = p1;
            p1 = swap;
        }
    }

    /// <summary>
    /// The two camera-space points where the vertical sight lines from the camera touch the
    /// sphere at lightPos (camera space) with radius r, in the y/z plane at the light's x.
    /// p0 is the lower one on screen, p1 the upper one.
    /// </summary>
    private static void GetVerticalViewAABBIntersection(Vector3 lightPos, float r, out Vector3 p0, out Vector3 p1)
    {
        float y0, z0, y1, z1;
        GetAABBIntersection(new Vector2(lightPos.y, lightPos.z), r, out y0, out z0, out y1, out z1);

        p0 = new Vector3(lightPos.x, y0, z0);
        p1 = new Vector3(lightPos.x, y1, z1);

        // Screen y grows with y / -z (upwards); compared without dividing.
        if (y0 * -z1 > y1 * -z0)
        {
            Vector3 swap = p0;
            p0 = p1;
            p1 = swap;
        }
    }

    /// <summary>
    /// Builds a screen rectangle from the light sphere's horizontal and vertical extents in camera
    /// space.
    /// </summary>
    public static Rect CalculateScreenAABB(Camera camera, Light light)
    {
        Vector3 lightPos = camera.worldToCameraMatrix.MultiplyPoint3x4(light.transform.position);
        
        Vector3 p0, p1, p2, p3;
        GetHorizontalViewAABBIntersection(lightPos, light.range, out p0, out p1);
        GetVerticalViewAABBIntersection(lightPos, light.range, out p2, out p3);
        
        Vector3 sp0 = camera.WorldToScreenPoint(camera.cameraToWorldMatrix.MultiplyPoint3x4(p0));
        Vector3 sp1 = camera.WorldToScreenPoint(camera.cameraToWorldMatrix.MultiplyPoint3x4(p1));
        Vector3 sp2 = camera.WorldToScreenPoint(camera.cameraToWorldMatrix.MultiplyPoint3x4(p2));
        Vector3 sp3 = camera.WorldToScreenPoint(camera.cameraToWorldMatrix.MultiplyPoint3x4(p3));
        
        return new Rect(sp0.x, sp2.y, sp1.x - sp0.x, sp3.y - sp2.y);
    }

    private void Awake()
    {
        this.Light = this.GetComponent<Light>();
        this.Transform = this.transform;
        // Names are the key here. A later light with the same name replaces the earlier entry.
        LightsByName[gameObject.name] = this;
    }

    private void OnEnable()
    {
        this.CullingMask = Light.cullingMask;
        // The type is captured when the light is enabled. Changing Light.type while enabled does
        // not move the light between the lists.
        this.LightType = Light.type;
        Lights.Add(this);
        
        if (this.LightType == LightType.Point)
        {
            ActivePointLights.Add(this);
        }

        // Snapshots the component's settings so ApplyLightSettings can restore them later.
        this.Range = Light.range;
        this.Intensity = Light.intensity;
        this.Color = Light.color;
    }

    private void OnDisable()
    {
        Lights.Remove(this);
        ActivePointLights.Remove(this);
    }

    private void OnDestroy()
    {
        LightsByName.Remove(gameObject.name);
    }
}
