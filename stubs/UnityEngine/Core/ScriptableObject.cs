// Stand-in for the Unity engine: ScriptableObject, a data object not attached to a GameObject.
namespace UnityEngine
{
	/// <summary>Base of data objects that live outside the scene.</summary>
	public class ScriptableObject : Object
	{
	}
}
