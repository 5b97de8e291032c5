using UnityEngine;

/// <summary>
/// Prototype object used to force shaders to be included in build.
/// </summary>
public class ShaderList : MonoBehaviour
{
	public Shader[] shaders;
}
