/*
 * Holds fog, ambient, background and skybox values. When the component is enabled and
 * useCurrentRenderSettings is false, it copies them into Unity's global RenderSettings and the
 * main camera's background. ExecuteInEditMode makes OnEnable run in the editor as well.
 */
using UnityEngine;

[ExecuteInEditMode]
public class BFRenderSettings : MonoBehaviour
{
	//
	// Fog
	//
	public Color fogColor = Color.gray;
	public FogMode fogMode = FogMode.Linear;
	public float fogDensity = 0.5f;
	public float linearFogStart = 0;
	public float linearFogEnd = 100;
	public bool fog = false;

	//
	// Lighting
	//
	public Color ambientLight = Color.black;
	
	//
	// Etc
	//
	public Color mainBackgroundColor = Color.black;
	public Material skyboxMaterial;

	/// <summary>
	/// Defaults to true, so a new component leaves the scene's settings alone until this hidden
	/// flag is cleared.
	/// </summary>
	[SerializeField, HideInInspector] bool useCurrentRenderSettings = true;

	void OnEnable()
	{
		if (!useCurrentRenderSettings)
		{
			RefreshSettings();
		}
	}

	void RefreshSettings()
	{
		RenderSettings.fog = fog;
		RenderSettings.fogColor = fogColor;
		RenderSettings.fogMode = fogMode;
		RenderSettings.fogDensity = fogDensity;
		RenderSettings.fogStartDistance = linearFogStart;
		RenderSettings.fogEndDistance = linearFogEnd;
		RenderSettings.ambientLight = ambientLight;
		RenderSettings.skybox = skyboxMaterial;

		// Only the background color depends on a camera tagged as main; without one, it is left
		// unchanged.
		if (Camera.main != null)
		{
			Camera.main.backgroundColor = mainBackgroundColor;
		}
	}
}
