/*
 * Each frame this component turns the scene's ambient color and the enabled point and directional
 * lights from BFLight.Lights into 27 second-order spherical harmonic coefficients, which are 9
 * basis terms times RGB. A light counts only if its culling mask includes this object's layer. The
 * coefficients are written as the _SHAr to _SHC vectors on the renderer's material, whose shader
 * is replaced by a runtime shader. The material is either a per-renderer instance or a shared
 * material, reference-counted in a static table. The shared "updated" flag is cleared in every
 * Update and set by UpdateMaterial, so within one frame only the first probe recomputes a shared
 * material in LateUpdate. Child renderers get their own probes, which copy this probe's settings.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class BFLightProbe : MonoBehaviour
{
	// Constants
	const float k2SqrtPI = 3.5449078f;
	const float kInv2SqrtPI = 0.2820948f;
	const float kSqrt3Div2SqrtPI = 0.48860252f;
	const float kSqrt15Div2SqrtPI = 1.0925485f;
	const float k3Sqrt5Div4SqrtPI = 0.9461747f;
	const float kSqrt15Div4SqrtPI = 0.54627424f;
	const float kOneThird = 0.33333334f;
	const float kNormalization = 2.956793f;
	const float kSqrtPI = 1.7724539f;
	const float kSqrt3Div3SqrtPI = 0.325735f;
	const float kSqrt15Div8SqrtPI = 0.27313712f;
	const float kSqrt5Div16SqrtPI = 0.07884789f;
	const float k3Sqrt5Div16SqrtPI = 0.23654367f;
	const float kHalfSqrt8Div15SqrtPI = 0.13656856f;
	/// <summary>
	/// Lights whose intensity is strictly between -0.05 and 0.05 are skipped in
	/// AddDirectionalLight, and this includes point lights after attenuation.
	/// </summary>
	const float kIntensityThreshold = 0.05f;





	// Settings
	public bool FindChildRenderers = true;
	public bool InstantiateMaterial = true;
	public Shader RuntimeShader;
	public string AttachToBone;

	// Private
	static readonly Vector4[] _tmpVectors = new Vector4[3];
	/// <summary>
	/// Static scratch buffers shared by all probes so no arrays are allocated per frame; their
	/// contents only mean something during a single call.
	/// </summary>
	static readonly float[] _tmpFloats = new float[9];
	/// <summary>
	/// Has a single bit, for this GameObject's layer, and is ANDed with each light's CullingMask.
	/// </summary>
	LayerMask _mask;
	/// <summary>
	/// Stays null until Initialize finds a usable renderer; while null, LateUpdate does nothing.
	/// </summary>
	MaterialInfo _material;
	Renderer _renderer;
	/// <summary>
	/// Source of the probe position for point lights; when null, AddPointLight uses the renderer's
	/// bounds center instead.
	/// </summary>
	Transform _transform;
	readonly List<BFLightProbe> _children = new List<BFLightProbe>();
	/// <summary>
	/// The layout is coeffs[basis * 3 + channel], so basis 0 (the constant term) fills indices 0 to
	/// 2 and basis 8 fills indices 24 to 26.
	/// </summary>
	float[] _coeffs = new float[27];

	/// <summary>
	/// Resolved once in Initialize and used by UpdateMaterial.
	/// </summary>
	int _sharId;
	int _shagId;
	int _shabId;
	int _shbrId;
	int _shbgId;
	int _shbbId;
	int _shcId;

	//
	// Class for holding a shared material
	//
	class MaterialInfo
	{
		/// <summary>
		/// Counts the enabled probes that share this material; it is used only when
		/// originalMaterial is null.
		/// </summary>
		public int refCount;
		public bool updated;
		public Material material;
		/// <summary>
		/// Set only in instanced mode and restored to the renderer on disable; originalShader is
		/// set only in shared mode and restored when the last user disables.
		/// </summary>
		public Material originalMaterial;
		public Shader originalShader;
	}
	/// <summary>
	/// Keyed by the renderer's original shared material, so every non-instancing probe on that
	/// material shares one entry.
	/// </summary>
	static readonly Dictionary<Material, MaterialInfo> _sharedMaterials = new Dictionary<Material, MaterialInfo>();

	#region Public Accessors

	[HideInInspector]
	public Material Material
	{
		get { return _material == null ? null : _material.material; }
	}
	
	#endregion

	/// <summary>
	/// When fast lighting is off, _material stays null and the probe stays inert.
	/// </summary>
	void OnEnable ()
	{
		 if (BFLight.EnableFastLighting)
		{
			Initialize();
		}
	}

	/// <summary>
	/// Reverses Initialize: the shared material's shader is restored only after the last reference
	/// is released, and an instanced copy is destroyed and replaced by the original.
	/// </summary>
	void OnDisable ()
	{
		if (_material != null)
		{
			if (_material.originalMaterial == null)
			{
				--_material.refCount;

				if (_material.refCount <= 0)
				{
					_material.material.shader = _material.originalShader;
					_sharedMaterials.Remove(_material.material);
				}
			}
			else
			{
				_renderer.material = _material.originalMaterial;
				Destroy(_material.material);
			}
		}

		// Child probes created by SetupChildren are destroyed here; the next OnEnable rebuilds
		// them.
		foreach (var child in _children)
		{
			DestroyImmediate(child);
		}
		_children.Clear();

		_material = null;
		_renderer = null;
		_transform = null;
	}

	void Update()
	{
		if (_material != null && _material.updated)
		{
			_material.updated = false;
		}
	}

	void LateUpdate()
	{
		if (_material != null && !_material.updated)
		{
			UpdateLighting();
		}
	}

	void UpdateLighting ()
	{
		// Must be cleared first, because the Add methods accumulate into the array.
		Array.Clear(_coeffs, 0, _coeffs.Length);

		AddAmbientLight(this, RenderSettings.ambientLight);

		var lightList = BFLight.Lights;
		int lightCount = lightList.Count;
		for (int i = 0; i < lightCount; ++i)
		{
			var light = lightList[i];
			var unityLight = light.Light;

			if ((light.CullingMask & _mask) == 0 || !unityLight.enabled)
			{
				continue;
			}

			// Light types other than point and directional add nothing.
			switch (light.LightType)
			{
			case LightType.Point:
				AddPointLight(this, unityLight.color, light.Transform.position, unityLight.range, unityLight.intensity);
				break;
				
			case LightType.Directional:
				// Forward is negated so the direction points from the probe toward the light,
				// which is what AddDirectionalLight expects.
				AddDirectionalLight(this, unityLight.color, -light.Transform.forward, unityLight.intensity);
				break;
			}
		}

		UpdateMaterial();
	}

	/// <summary>
	/// Toggling enabled runs OnDisable and then OnEnable, which rebuilds the material and the child
	/// probes with the current field values.
	/// </summary>
	public void RefreshSettings()
	{
		if (enabled)
		{
			enabled = false;
			enabled = true;
		}
	}

	void Initialize ()
	{	
		// Only create the material if needed
		if (_material != null)
		{
			return;
		}

		// Only MeshRenderer or SkinnedMeshRenderer components that have a shared material get a
		// probe material.
		if (GetComponent<Renderer>() != null && GetComponent<Renderer>().sharedMaterial != null)
		{
			if (GetComponent<Renderer>() is MeshRenderer || GetComponent<Renderer>() is SkinnedMeshRenderer)
			{			
				_renderer = GetComponent<Renderer>();

				// Reading renderer.material gives the renderer its own copy, so per-probe lighting
				// does not leak into other objects.
				if (InstantiateMaterial)
				{
					_material = new MaterialInfo();
					_material.originalMaterial = _renderer.sharedMaterial;
					_material.material = _renderer.material;
				}
				else
				{
					if (!_sharedMaterials.TryGetValue(_renderer.sharedMaterial, out _material))
					{
						_material = new MaterialInfo();
						_material.material = _renderer.sharedMaterial;
						_material.originalShader = _renderer.sharedMaterial.shader;

						_sharedMaterials[_material.material] = _material;
					}

					++_material.refCount;
				}

				// If a bone with this exact name exists, point lights are evaluated at that bone's
				// position.
				if (!string.IsNullOrEmpty(AttachToBone))
				{					
					var skinned = gameObject.GetComponentInChildren<SkinnedMeshRenderer>();
					if (skinned != null)
					{
						_transform = Array.Find(skinned.bones, (bone) => bone.name == AttachToBone);
					}
				}
				
				if (_transform == null && _renderer == null)
				{
					_transform = transform;
				}
				
				_mask = 1 << gameObject.layer;
			}
		}


		if (_material != null)
		{
			_sharId = Shader.PropertyToID("_SHAr");
			_shagId = Shader.PropertyToID("_SHAg");
			_shabId = Shader.PropertyToID("_SHAb");
			_shbrId = Shader.PropertyToID("_SHBr");
			_shbgId = Shader.PropertyToID("_SHBg");
			_shbbId = Shader.PropertyToID("_SHBb");
			_shcId = Shader.PropertyToID("_SHC");
			
			// Overwrites RuntimeShader with the lookup result; if nothing is found, the field
			// becomes null and the material keeps its current shader.
			RuntimeShader = BFShaderUtility.FindShader(RuntimeShader != null ? RuntimeShader.name : "MiviTo/VertexLitBFSH");

			if (RuntimeShader != null)
			{
				_material.material.shader = RuntimeShader;
			}
		}		

		if (FindChildRenderers)
		{
			SetupChildren(transform, this);
		}
	}

	/// <summary>
	/// Recurses through objects that have no Renderer. An object with a Renderer gets a new probe
	/// and is not descended here; the new probe's own Initialize continues below it. Objects that
	/// already have a probe, or a particle, line or trail component, are skipped together with
	/// their subtrees.
	/// </summary>
	static void SetupChildren (Transform parent, BFLightProbe parentProbe)
	{
		int ct = parent.childCount;
		for (int i = 0; i < ct; ++i)
		{
			var child = parent.GetChild(i);
			var addComponent = child.gameObject.GetComponent<BFLightProbe>() == null && 
							   child.gameObject.GetComponent<ParticleSystem>() == null && 
							   child.gameObject.GetComponent<LineRenderer>() == null && 
							   child.gameObject.GetComponent<TrailRenderer>() == null;

			if (addComponent)
			{
				var r = child.gameObject.GetComponent<Renderer>();
				if (r == null)
				{
					SetupChildren(child, parentProbe);
				}
				else
				{
					var probe = child.gameObject.AddComponent<BFLightProbe>();
					probe.FindChildRenderers = parentProbe.FindChildRenderers;
					probe.InstantiateMaterial = parentProbe.InstantiateMaterial;
					probe.RuntimeShader = parentProbe.RuntimeShader;
					probe.AttachToBone = parentProbe.AttachToBone;
					parentProbe._children.Add(probe);

					// AddComponent already ran OnEnable with default field values, so this toggle
					// tears that down and reinitializes with the copied settings.
					probe.enabled = false;
					probe.enabled = true;
				}
			}
		}
	}

	/// <summary>
	/// Repacks the basis-major coefficients into Unity's per-channel SH vectors. Vector i is
	/// channel i, so coeffs[9 + i] is basis 3 of channel i. With only ambient gray 0.5, coeffs[0]
	/// is 0.5 * 3.5449 = 1.7725, and _SHAr.w becomes 0.28209 * 1.7725 = 0.5.
	/// </summary>
	void UpdateMaterial ()
	{
		var vectors = _tmpVectors;
		for (int i = 0; i < 3; ++i) 
		{
			vectors[i].x = -kSqrt3Div3SqrtPI * _coeffs[9 + i];
			vectors[i].y = -kSqrt3Div3SqrtPI * _coeffs[3 + i];
			vectors[i].z = kSqrt3Div3SqrtPI * _coeffs[6 + i];
			// Basis 6 is also folded into the constant term here.
			vectors[i].w = kInv2SqrtPI * _coeffs[i] - kSqrt5Div16SqrtPI * _coeffs[18 + i];
		}
		_material.material.SetVector(_sharId, vectors[0]);
		_material.material.SetVector(_shagId, vectors[1]);
		_material.material.SetVector(_shabId, vectors[2]);

		for (int i = 0; i < 3; ++i) 
		{
			vectors[i].x = kSqrt15Div8SqrtPI * _coeffs[12 + i];
			vectors[i].y = -kSqrt15Div8SqrtPI * _coeffs[15 + i];
			vectors[i].z = k3Sqrt5Div16SqrtPI * _coeffs[18 + i];
			vectors[i].w = -kSqrt15Div8SqrtPI * _coeffs[21 + i];
		}
		_material.material.SetVector(_shbrId, vectors[0]);
		_material.material.SetVector(_shbgId, vectors[1]);
		_material.material.SetVector(_shbbId, vectors[2]);

		vectors[0].x = kHalfSqrt8Div15SqrtPI * _coeffs[24];
		vectors[0].y = kHalfSqrt8Div15SqrtPI * _coeffs[25];
		vectors[0].z = kHalfSqrt8Div15SqrtPI * _coeffs[26];
		vectors[0].w = 1f;
		_material.material.SetVector(_shcId, vectors[0]);

		// Marks the material as done for this frame, so other probes sharing it skip LateUpdate.
		_material.updated = true;
	}

	/// <summary>
	/// Adds only to the constant basis term, scaled so that UpdateMaterial gets the original color
	/// back, as in the 0.5 example.
	/// </summary>
	public static void AddAmbientLight(BFLightProbe probe, Color color)
	{
		float[] coeffs = probe._coeffs;
		coeffs[0] += color.r * k2SqrtPI;
		coeffs[1] += color.g * k2SqrtPI;
		coeffs[2] += color.b * k2SqrtPI;
	}
	
	/// <summary>
	/// Evaluates the 9 SH basis functions at the given direction and adds them, weighted by color *
	/// intensity * kNormalization, to each channel. The direction should be unit length:
	/// AddPointLight normalizes it, and directional lights pass a transform axis.
	/// </summary>
	public static void AddDirectionalLight(BFLightProbe probe, Color color, Vector3 direction, float intensity)
	{
		if (intensity < kIntensityThreshold && intensity > -kIntensityThreshold)
		{
			return;
		}
		
		float[] coeffs = probe._coeffs;
		float[] basis = _tmpFloats;
		basis[0] = kInv2SqrtPI;
		basis[1] = -direction.y * kSqrt3Div2SqrtPI;
		basis[2] = direction.z * kSqrt3Div2SqrtPI;
		basis[3] = -direction.x * kSqrt3Div2SqrtPI;
		basis[4] = direction.x * direction.y * kSqrt15Div2SqrtPI;
		basis[5] = -direction.y * direction.z * kSqrt15Div2SqrtPI;
		basis[6] = (direction.z * direction.z - kOneThird) * k3Sqrt5Div4SqrtPI;
		basis[7] = -direction.x * direction.z * kSqrt15Div2SqrtPI;
		basis[8] = (direction.x * direction.x - direction.y * direction.y) * kSqrt15Div4SqrtPI;
		
		float intensityXnormalization = intensity * kNormalization;
		float r = color.r * intensityXnormalization;
		float g = color.g * intensityXnormalization;
		float b = color.b * intensityXnormalization;
		for (int i = 0; i < 9; ++i)
		{
			float k = basis[i];
			coeffs[i * 3 + 0] += k * r;
			coeffs[i * 3 + 1] += k * g;
			coeffs[i * 3 + 2] += k * b;
		}
	}

	/// <summary>
	/// Only lights strictly inside their range contribute. Attenuation is 1 / (1 + 25 * d² /
	/// range²), so at half range it is 1 / 7.25 ≈ 0.138. Near the edge it approaches 1 / 26 ≈
	/// 0.038, and an intensity-1 light there falls below the threshold and is dropped.
	/// </summary>
	public static void AddPointLight (BFLightProbe probe, Color color, Vector3 position, float range, float intensity)
	{
		var probePosition = probe._transform == null ? probe._renderer.bounds.center : probe._transform.position;
		var lightDirection = position - probePosition;

		float rangeSqr = range * range;
		float distanceSqr = lightDirection.sqrMagnitude;
		
		if (rangeSqr > distanceSqr)
		{
			lightDirection.Normalize();
			
			float attenuation = 1.0f / (1.0f + 25.0f * distanceSqr / rangeSqr);
			AddDirectionalLight(probe, color, lightDirection, intensity * attenuation);
		}
	}
}
