/*
 * A single active instance treats each direct child GameObject as a named light set, paired with
 * its optional BFRenderSettings. Start indexes the children and deactivates them all. Refresh,
 * which runs at start and in every LateUpdate, then keeps active only the set named by
 * CurrentLightSet, falling back to DefaultLightSet.
 */
using UnityEngine;
using System.Collections.Generic;

public class BFLightingManager : MonoBehaviour {
	static BFLightingManager _instance = null;
	
	string _currentLightSet;
	string _defaultLightSet;
	Dictionary<string, GameObject> _lightSets = new Dictionary<string, GameObject>();
	Dictionary<string, BFRenderSettings> _renderSettings = new Dictionary<string, BFRenderSettings>();

	public static string CurrentLightSet {
		// Without an instance the getters return null and the setters do nothing.
		get { return _instance == null ? null : _instance._currentLightSet; }
		set { if (_instance != null) _instance._currentLightSet = value; }
	}

	public static string DefaultLightSet {
		get { return _instance == null ? null : _instance._defaultLightSet; }
		set { if (_instance != null) _instance._defaultLightSet = value; }
	}
	
	/// <summary>
	/// Returns null when there is no instance, the name is empty or unknown, or that child has no
	/// BFRenderSettings.
	/// </summary>
	public static BFRenderSettings GetRenderSettings(string name)
	{
		return _instance == null || string.IsNullOrEmpty(name) || !_instance._renderSettings.ContainsKey(name) ? null : _instance._renderSettings[name];
	}
	
	void OnEnable() 
	{
		// A second manager destroys its own GameObject and leaves the first as the instance.
		if (_instance != null && _instance != this) 
		{
			Destroy(gameObject);
			Debug.LogWarning("Destroying extra lighting manager. This probably means there is a Lighting prefab reference in a dungeon room prefab");
			return;
		}

		_instance = this;
	}

	void OnDisable()
	{
		if (_instance == this)
		{
			_instance = null;
		}
	}

	void Start()
	{
		var root = gameObject;
		if (root != null)
        {
			
			for (int i = 0, childCount = root.transform.childCount; i < childCount; i ++)
            {
                var child = root.transform.GetChild(i).gameObject;
                child.SetActive(false);
                // Dictionary.Add throws if two children share a name.
                _lightSets.Add(child.name, child);
				_renderSettings.Add(child.name, child.GetComponent<BFRenderSettings>());
            }
        }
		
		Refresh();
	}

	void LateUpdate()
	{
		Refresh();
	}

	void Refresh()
	{
		GameObject current = null;
		foreach (var pair in _lightSets)
        {
            // If the chosen name matches no child, or both names are null, every light set ends up
            // inactive.
            if (pair.Key == (CurrentLightSet ?? DefaultLightSet))
            {
                current = pair.Value;
            }
            else if (pair.Value.activeSelf)
            {
                pair.Value.SetActive(false);
            }
        }

		if (current != null && !current.activeSelf)
		{
			current.SetActive(true);
		}
	}
}
