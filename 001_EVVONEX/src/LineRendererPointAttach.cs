/*
 * Keeps a LineRenderer's first two points on PointA and PointB, setting them in Start and again
 * every frame so the line follows moving ends.
 */
using UnityEngine;

public class LineRendererPointAttach : MonoBehaviour {

	public Transform PointA;
	public Transform PointB;

	private LineRenderer lineRenderer;

	// Use this for initialization
	void Start () {
		lineRenderer = gameObject.GetComponent<LineRenderer>();
		lineRenderer.SetPosition(0, PointA.transform.position);
		lineRenderer.SetPosition(1, PointB.transform.position);
	}
	
	// Update is called once per frame
	void Update () {
		lineRenderer.SetPosition(0, PointA.transform.position);
		lineRenderer.SetPosition(1, PointB.transform.position);
	}
}
