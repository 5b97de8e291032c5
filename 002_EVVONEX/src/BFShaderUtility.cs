/*
 * A name-keyed shader registry that is checked before Shader.Find, so a registered shader wins
 * over any other shader with the same name. AddShader replaces an existing entry with the same
 * name.
 */
using UnityEngine;
using System.Collections.Generic;

public class BFShaderUtility 
{
	static Dictionary<string, Shader> _shaders = new Dictionary<string, Shader>();
	
	public static void AddShader(Shader shader)
	{
		_shaders[shader.name] = shader;
	}
	
	public static void ClearShaders()
	{
		_shaders.Clear();
	}
	
	public static Shader FindShader(string name)
	{
		Shader shader = null;
		if (_shaders.TryGetValue(name, out shader))
		{
			return shader;
		}
		
		// Returns null when no shader with this name is found.
		shader = Shader.Find(name);
		
		return shader;
	}
}
