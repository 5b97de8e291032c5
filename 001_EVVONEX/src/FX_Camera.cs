/*
 * Sets up cameras for effects. FX_Camera creates one extra depth-clearing camera at Start unless a
 * camera with the same depth, culling mask and clear flags already exists, and destroys the camera
 * it made when it is destroyed. FX_UI_Set_Cam renders its canvas through the camera under
 * BFRenderMode.mCameraPrefabObj, and every frame it moves the canvas plane with that camera's
 * zoom.
 */
using UnityEngine;

public class FX_Camera : MonoBehaviour
{
	public float Depth;
	public LayerMask CullingMask;

	private Camera _camera;

	void Start()
	{
		// If a matching camera already exists, _camera stays null and OnDestroy removes nothing.
		if (CameraExists ()) {
			return;
		}
		GameObject cameraObject = new GameObject (name + "Camera");
		_camera = cameraObject.AddComponent<Camera> ();
		_camera.cullingMask = CullingMask;
		_camera.depth = Depth;
		// Clearing only depth lets this camera draw over cameras with lower depth.
		_camera.clearFlags = CameraClearFlags.Depth;
	}

	bool CameraExists()
	{
		foreach (Camera cam in FindObjectsOfType<Camera> ()) {
			if (cam.depth == Depth && cam.cullingMask == CullingMask.value && cam.clearFlags == CameraClearFlags.Depth) {
				return true;
			}
		}
		return false;
	}

	void OnDestroy()
	{
		if (_camera != null && _camera.gameObject != null) {
			Destroy (_camera.gameObject);
		}
	}
}

[RequireComponent(typeof(Canvas))]
public class FX_UI_Set_Cam : MonoBehaviour
{

	public Canvas FXCanvas;

	private Camera screenSpaceCam;
	private CameraControl camCtrl;
	private float planeDistance;

	void Start()
	{
		screenSpaceCam = BFRenderMode.mCameraPrefabObj.GetComponentInChildren<Camera> ();
		camCtrl = screenSpaceCam.GetComponent<CameraControl> ();
		FXCanvas.renderMode = RenderMode.ScreenSpaceCamera;
		FXCanvas.worldCamera = screenSpaceCam;

	}

	void Update() {
		// Zoom 0 gives distance 75 and zoom 1 gives 125; zoom 0.5 gives 75 + 0.5 × 50 = 100.
		planeDistance = map (camCtrl.mZoomPercent, 0, 1, 75, 125);
		FXCanvas.planeDistance = planeDistance;
	}

	public static float map(float currentValue, float aMin, float aMax, float bMin, float bMax) {
		// This is a linear remap with no clamping, so inputs outside aMin..aMax extrapolate past
		// bMin..bMax.
		return bMin + (currentValue - aMin) * (bMax - bMin) / (aMax - aMin);
	}

}
