/*
 * Keeps ambient, reflection and skybox values and copies them into Unity's global RenderSettings.
 * This happens when ApplySettings is called, or every frame while UpdateWhileRunning is set.
 * Nothing is applied on start, so the scene's own settings stay in effect until one of those
 * happens.
 */
using UnityEngine;
using UnityEngine.Rendering;

public class SceneLightingSettings : MonoBehaviour
{
    public Color AmbientSkyColor;
    public Color AmbientEquatorColor;
    public Color AmbientGroundColor;
    public float AmbientIntensity;
    public AmbientMode AmbientMode;
	public SphericalHarmonicsL2 AmbientProbe;
	public Cubemap CustomReflection;
	public DefaultReflectionMode DefaultReflectionMode;
    public int ReflectionBounces;
	public float ReflectionIntensity;
    public Material Skybox;

	public bool UpdateWhileRunning;


	// Use this for initialization
	void Start ()
	{
	
	}
	
	// Update is called once per frame
	void Update ()
	{
	    // Applying every frame lets inspector edits show during play, at the cost of rewriting
	    // global settings each frame.
	    if(UpdateWhileRunning)
        {
            ApplySettings();
        }
	}

    /// <summary>
    /// Assigns all eleven fields as they stand, so an unset Skybox or CustomReflection and default
    /// colors replace the current scene values too.
    /// </summary>
    public void ApplySettings()
    {
        RenderSettings.ambientEquatorColor = AmbientEquatorColor;
        RenderSettings.ambientGroundColor = AmbientGroundColor;
        RenderSettings.ambientIntensity = AmbientIntensity;
        RenderSettings.ambientMode = AmbientMode;
        RenderSettings.ambientProbe = AmbientProbe;
        RenderSettings.ambientSkyColor = AmbientSkyColor;
        RenderSettings.customReflection = CustomReflection;
        RenderSettings.defaultReflectionMode = DefaultReflectionMode;
        RenderSettings.reflectionBounces = ReflectionBounces;
        RenderSettings.reflectionIntensity = ReflectionIntensity;
        RenderSettings.skybox = Skybox;
    }

}
