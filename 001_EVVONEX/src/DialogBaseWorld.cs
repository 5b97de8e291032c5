/*
 * Renders the dialog through its own camera, which draws only the UI layer and clears only depth.
 * Start creates that camera, each Show attaches it to the canvas with the chosen sorting order,
 * and Cleanup destroys it.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using EVVONEX.Anvil;
using EVVONEX.PELMEVEL;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.UX.RTS;

public class DialogBaseWorld : DialogBase
{
    public float CameraDepth;
    public Camera Camera {
        get {
            return _camera;
        }
    }
    Camera _camera;
    Canvas _canvas;
    public int LayerOrder = -2;
    
    protected override void Start() {
        _canvas = GetComponent<Canvas>();
        var camObj = new GameObject(name + "Camera");
        _camera = camObj.AddComponent<Camera>();
        _camera.renderingPath = RenderingPath.Forward;
        // Culling every layer except the one named UI makes the camera draw only interface objects
        // over what earlier cameras drew.
        _camera.cullingMask = 1 << LayerMask.NameToLayer("UI");
        _camera.depth = CameraDepth;
        _camera.clearFlags = CameraClearFlags.Depth;
        base.Start();
    }
    
    public override void Show () {
        _camera.transform.SetParent(null);
        _camera.transform.SetAsLastSibling();
        _canvas.worldCamera = _camera;
        _canvas.sortingOrder = LayerOrder;
        base.Show();

        // The RectMask2D that the base Start adds is switched off after every show.
        GetComponent<RectMask2D>().enabled = false;
    }
    
    public override void Cleanup () {
        if(_camera != null && _camera.gameObject != null)
            Object.Destroy(_camera.gameObject);
        base.Cleanup();
    }
}
