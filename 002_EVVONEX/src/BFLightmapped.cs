/*
 * When fast lighting is on, Start gives each child renderer's shader its registered replacement.
 * It then collects one material instance for each distinct original material that uses a
 * lightmapped, tint or mobile-unlit shader, and mobile-unlit materials are switched to UnlitTint.
 * Each instance's base color is recorded. Every LateUpdate pushes the static BaseLight's
 * object-space position, color and inverse squared range, plus TintLight's color transform, into
 * all the collected instances. Because BaseLight and TintLight are static, every component reads
 * the same lights.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class BFLightmapped : MonoBehaviour
{
	/// <summary>
	/// A static scratch vector reused for each SetVector call.
	/// </summary>
	static Vector4 _tmpVec4 = Vector4.one;
	Material[] _materials;
	Color[] _colors;

	/// <summary>
	/// Static IDs are filled in by every instance's Start; they resolve to the same values each
	/// time.
	/// </summary>
	static int FXLightPositionAttr;
	static int FXLightColorAttr;
	static int FXLightInvRangeSquaredAttr;
	static int MainColorAttr;

	public static BFLight BaseLight;
	public static BFLight TintLight;

	private void Start()
	{
		FXLightPositionAttr = Shader.PropertyToID("_FXLightPosition");
		FXLightColorAttr = Shader.PropertyToID("_FXLightColor");
		FXLightInvRangeSquaredAttr = Shader.PropertyToID("_FXLightInvRangeSquared");
		MainColorAttr = Shader.PropertyToID("_Color");
		
		if (BFLight.EnableFastLighting)
		{
			var sharedMaterials = new List<Material>();
			var instances = new List<Material>();
			var colors = new List<Color>();

			var renderers = gameObject.GetComponentsInChildren<Renderer>(true);
			foreach (var renderer in renderers)
			{
				var mat = renderer.sharedMaterial;
				if (mat != null)
				{
					var shader = mat.shader;
					if (shader != null)
					{
						// Reassign original shaders to the BF set
						var replacementShader = BFShaderUtility.FindShader(shader.name);
						if (replacementShader != null)
						{
							shader = replacementShader;
							mat.shader = shader;
						}

						if (shader.name.StartsWith("MiviTo/Lightmapped") || shader.name.StartsWith("MiviTo/UnlitTint"))
						{
							// Renderers that share an original material end up sharing a single
							// instance. The first one creates the copy through renderer.material,
							// and later ones are pointed at that copy.
							var index = sharedMaterials.IndexOf(mat);
							if (index == -1)
							{
								// The base color is captured before any tinting, so LateUpdate
								// always tints from the untouched value and the tint never
								// compounds.
								colors.Add(mat.GetVector(MainColorAttr));
								sharedMaterials.Add(mat);
								instances.Add(renderer.material);
							}
							else
							{
								renderer.sharedMaterial = instances[index];
							}
						}
						else if (shader.name.StartsWith("Mobile/Unlit"))
						{
							var index = sharedMaterials.IndexOf(mat);
							if (index == -1)
							{
								renderer.sharedMaterial = renderer.material;
								renderer.sharedMaterial.shader = BFShaderUtility.FindShader("MiviTo/UnlitTint");
								colors.Add(renderer.sharedMaterial.GetVector(MainColorAttr));
								sharedMaterials.Add(mat);
								instances.Add(renderer.sharedMaterial);
							}
							else
							{
								renderer.sharedMaterial = instances[index];	
							}
						}
					}
				}
			}

			_materials = instances.ToArray();
			_colors = colors.ToArray();
		}
	}

	//
	// Apply the current light & fog settings to all materials
	//
	void LateUpdate()
	{
		// Stays null when fast lighting was off at Start, so no lights are applied.
		if (_materials == null)
		{
			return;
		}

		int matCount = _materials.Length;
		for (int i = 0; i < matCount; ++i)
		{
			var material = _materials[i];

			// Extra forward light
			if (BaseLight == null)
			{
				// A zero color switches off the extra light in the shader.
				material.SetVector(FXLightColorAttr, Vector4.zero);
			}
			else
			{
				material.SetFloat(FXLightInvRangeSquaredAttr, 1.0f / (BaseLight.Light.range * BaseLight.Light.range));

				// Transform light position to local space since we'r working with interpolated object-space vertex positions
				var localPos = transform.worldToLocalMatrix.MultiplyPoint3x4(BaseLight.Transform.position);

				_tmpVec4.x = localPos.x;
				_tmpVec4.y = localPos.y;
				_tmpVec4.z = localPos.z;
				_tmpVec4.w = 1.0f;
				material.SetVector(FXLightPositionAttr, _tmpVec4);

				var color = BaseLight.Light.color;
				_tmpVec4.x = color.r;
				_tmpVec4.y = color.g;
				_tmpVec4.z = color.b;
				// Intensity is sent halved in the w component.
				_tmpVec4.w = BaseLight.Light.intensity * 0.5f;
				material.SetVector(FXLightColorAttr, _tmpVec4);
			}

			// Tinting
			if (TintLight == null || !TintLight.isActiveAndEnabled)
			{
				// Writing the stored base color every frame restores the original color as soon as
				// the tint light goes away.
				material.SetVector(MainColorAttr, _colors[i]);
            }
			else
			{
				// Computed from the stored base color each frame, so the result does not
				// accumulate.
				material.SetVector(MainColorAttr, _colors[i] * TintLight.TintMultiply + TintLight.TintAdd);				
			}
		}
	}
}
