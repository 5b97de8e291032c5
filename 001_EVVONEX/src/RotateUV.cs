using UnityEngine;

public class RotateUV : MonoBehaviour 
{
	// Use this for initialization
	void Start () 
	{
	
		// Logs the material's current _Rotation matrix, then sets that matrix to all zeros.
		Debug.Log (GetComponent<Renderer>().material.GetMatrix("_Rotation"));
		GetComponent<Renderer>().material.SetMatrix("_Rotation",Matrix4x4.zero);
		
		
	}
	
	// Update is called once per frame
	void Update () 
	{
	}
	
}
