/*
 * Draws the selected object's local X, Y and Z axes as red, green and blue unit-length gizmo
 * lines.
 */
using UnityEngine;

public class BFAxisDebugger : MonoBehaviour {

	void OnDrawGizmosSelected()
	{
		Gizmos.matrix = transform.localToWorldMatrix;
		Gizmos.color = Color.red;
		Gizmos.DrawLine(Vector3.zero, Vector3.right);
		Gizmos.color = Color.green;
		Gizmos.DrawLine(Vector3.zero, Vector3.up);
		Gizmos.color = Color.blue;
		Gizmos.DrawLine(Vector3.zero, Vector3.forward);
	}
}
