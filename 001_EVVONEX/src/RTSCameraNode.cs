using UnityEngine;

public class RTSCameraNode : MonoBehaviour
{
	[Range( 0, 20 )]
	public float TweenTime = 1.0f;

	// Use this for initialization
	void Start()
	{
		// Node requires a Camera component; it is only a viewpoint and never renders.
		Camera camera = this.gameObject.GetComponent<Camera>();

		camera.enabled = false;

	}

	// Update is called once per frame
	void Update()
	{

	}
}
