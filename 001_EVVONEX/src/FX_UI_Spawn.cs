/*
 * Looks for a sibling of the canvas named "FX" plus the canvas name, finds the descendant named by
 * button, then finds that descendant's child named after the anchor, and passes the prefab and
 * anchor to FX_Instantiate.Setup.
 */
using UnityEngine;

public class FX_UI_Spawn : MonoBehaviour
{
	public GameObject fxPrefab;

	public enum AttachAnchor {
		center,
		left,
		right
	}
	public AttachAnchor attachAnchor;
	public bool child;
	public string button;

	public GameObject canvas;
	GameObject fxButton;

	public void Spawn ()
	{
		GameObject fxCanvas = canvas.transform.parent.Find ("FX" + canvas.name).gameObject;
		foreach (Transform t in fxCanvas.GetComponentsInChildren<Transform>()) {
			if (t.name == button) {
				fxButton = t.gameObject;
				break;
			}
		}
		if (fxButton != null) {
			// The child name is the enum text, so it must be exactly "center", "left" or "right".
			Transform fxAnchor = fxButton.transform.Find (attachAnchor.ToString ());
			if (fxPrefab != null && fxAnchor != null) {
				FX_Instantiate.Setup (fxPrefab, fxAnchor.gameObject, child);
			}
		}
	}
}
