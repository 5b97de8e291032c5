using EVVONEX;
using EVVONEX.Anvil;
using EVVONEX.PELMEVEL;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.UX.RTS;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Base for interface windows: PreShow activates and defers its callback until Start has run, Show
/// lays out and fades in, Hide deactivates, and Update drives mouse drag and drop.
/// </summary>
public class DialogBase : MonoBehaviour
{
    //Basic things all dialogs should have.
    protected GameObject originalFallthrough;
    /// <summary>
    /// Filled lazily with every child camera, inactive ones included, on the first enable or
    /// disable; cameras added later are not picked up.
    /// </summary>
    protected Camera[] _cameras;
    protected CanvasScaler _canvasScaler;

    //Allow for onCLose events to be fired when the dialog is told to close.
    public System.Action OnCloseAction;
    //Hookup to a fader on a case by case basis.
    public BFFadeIn Fader;
    //Basic drag and drop support for dialogs.
    System.Action _onDragStop;
    RectTransform _draggingObject;
    RectTransform _draggingRect;
    bool _dragging;
    Vector3 _lastDrag;
    /// <summary>
    /// Entered remembers whether the enter callback already fired, so enter and exit each fire once
    /// per crossing.
    /// </summary>
    class DropTarget {
        public RectTransform RectTransform;
        public System.Action DragEnterCallback;
        public System.Action DragExitCallback;
        public System.Action<GameObject> DropCallback;
        public bool Entered = false;
    }
    Dictionary<RectTransform, DropTarget> _dropTargets;

    /// <summary>
    /// Set by Start; PreShow uses it to decide between calling its callback at once and deferring
    /// it to the next Update.
    /// </summary>
    bool _started;
    System.Action _onDialogStarted;

    /// <summary>
    /// True if this dialog has been setup with data. The idea is that when this is false the code
    /// that showed the dialog can decide which data to give to it -- particularly useful when showing
    /// dialogs from a save
    /// </summary>
    public bool HasDataSetup;

    public bool IsDragging {
        get { return _draggingObject != null; }
    }

    /// <summary>
    /// Are we visible to the player?
    /// </summary>
    public bool IsShowing { get; private set; }
    /// <summary>
    /// Has this panel ever shown before?
    /// </summary>
    public bool ShownBefore { get; protected set; }
    protected bool InputEnabled { get; set; }

    protected virtual void Awake() {
        ShownBefore = false;
    }

    protected virtual void OnEnable() {

    }

    protected virtual void OnDisable() {

    }

    public virtual void OnFocused() {
        InputEnabled = true;
    }

    protected virtual void Start() {
        _started = true;

        // A scaler added here scales against 960x640 and expands to fit; one already on the object
        // is left untouched.
        if (gameObject.GetComponent<CanvasScaler>() == null)
        {
            CanvasScaler canvasScaler = gameObject.AddComponent<CanvasScaler>();
            canvasScaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            canvasScaler.referenceResolution = new Vector2(960.0f, 640.0f);
            canvasScaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
        }

        // Clips children to the dialog's rect; DialogBaseWorld turns this off again after showing.
        if (gameObject.GetComponent<UnityEngine.UI.RectMask2D>() == null)
        {
            gameObject.AddComponent<UnityEngine.UI.RectMask2D>();
        }
    }

    /// <summary>
    /// Setup the dialog with the specified state, and call callback
    /// once the dialog is ready to be shown.
    /// </summary>
    /// <param name="state">State.</param>
    /// <param name="callback">Callback.</param>
    public virtual void Setup(object state, System.Action callback) {
        // default behavior
        if(callback != null) 
            callback();
    }

    /// <summary>
    /// Sets up dialogs data. This is overriden by deriving classes as needed. Just the base class here.
    /// In this version we also give you the type/location so in case a dialog overrides the base version but receives something not setup (like coming starting it from a save)
    /// it call this overload which can then call the base version. This lets us put the work arounds separate from the 'official' setup
    /// </summary>
    /// <param name="callback">Callback.</param>
    /// <param name="type"> What this set of data is(Sort(random), Manual, even the Race Tab(race Setup))</param>
    /// <param name="data">Stored Data</param>
    public virtual void SetupFromData(string type, string data, System.Action callback) {
        // default behavior
        if(callback != null) 
            callback();
    }

    /// <summary>
    /// Set the Z order of this dialog
    /// </summary>
    /// <param name="zorder"></param>
    public void SetZOrder( int zorder ) {
        var canvas = this.gameObject.GetComponent<Canvas>();
        // Dialogs without their own Canvas keep their stacking order unchanged.
        if( canvas != null ) {
            canvas.sortingOrder = zorder;    
        }
    }

    public virtual void Cleanup() {
        // do any cleanup here..
    }

    public void DisableCameras() {
        if(_cameras == null) {
            _cameras = gameObject.GetComponentsInChildren<Camera>(true);
        }

        for(int i = 0; i < _cameras.Length; ++i) {
            _cameras[i].gameObject.SetActive(false);
        }
    }

    public void EnableCameras() {
        if(_cameras == null) {
            _cameras = gameObject.GetComponentsInChildren<Camera>(true);
        }

        for(int i = 0; i < _cameras.Length; ++i) {
            _cameras[i].gameObject.SetActive(true);
        }
    }

    public virtual string DialogName {
        get {
            // Instantiated prefabs carry a "(Clone)" suffix; stripping it keeps the name matching
            // the prefab, which is also what the shown-dialog quest event reports.
            return gameObject.name.Replace("(Clone)", string.Empty);
        }
    }

    /// <summary>
    /// Called when the dialog is about to be shown.
    /// This gives the dialog one last chance to load things
    /// before actually being displayed to the player.
    /// </summary>
    /// <param name="callback">Call this when loading is done.</param>
    public virtual void PreShow(System.Action callback) {
        gameObject.SetActive(true);
        // With a null callback the else branch still runs and clears any pending callback.
        if (_started && callback != null) {
            callback();
        }
        else {
            // Only one deferred callback is kept; a second PreShow before Start replaces the
            // first.
            _onDialogStarted = callback;
        }
    }

    /// <summary>
    /// Show this dialog by default
    /// </summary>
    public virtual void Show() {
        // Showing before Start would skip the scaler and mask setup, so Start is forced here and
        // logged as an error.
        if (_started == false) {
            Debug.LogErrorFormat(this, "Trying to show a dialog ({0}) that hasn't been started yet.", DialogName);
            Start();
        }

        IsShowing = true;
        InputEnabled = true;
        EnableCameras();
        if (gameObject.GetComponent<CanvasGroup>() != null)
        {
            gameObject.GetComponent<CanvasGroup>().alpha = 1f;
        }

        // Layout runs on inactive children too, before fading in, so sizes are right on the first
        // visible frame.
        AutoLayout[] autoLayouts = gameObject.GetComponentsInChildren<AutoLayout>(true);
        for (int i = 0; i < autoLayouts.Length; i++)
        {
            autoLayouts[i].LayoutChildren();
        }


        FadeIn();
        PostShow();

        PublishShowDialogEvent();
    }

    protected void PublishShowDialogEvent(string subSection_ = null) {
        var ux = Anvil.UxManager;
        // The event is only sent when a UX manager, an active UX and its quest manager all exist;
        // the subSection_ argument is not used.
        if(ux != null && Anvil.ActiveUX != null && Anvil.ActiveUX.QuestManager != null) {
            Anvil.ActiveUX.QuestManager.FireEvent(new EventDescription("uiDialogShown", DialogName, string.Empty, string.Empty));
        }
    }

    /// <summary>
    /// Hide this dialog by default
    /// </summary>
    public virtual void Hide() {
        IsShowing = false;
        InputEnabled = false;
        DisableCameras();
        //These objects are expected to have been destroyed already but if the game is in the middle of a save, they haven't been.
        //So this is our system to let us tell that is in a saved state.
        if (gameObject != null && gameObject.activeSelf)
        {
            gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Called when this panel has been visible 
    /// </summary>
    protected virtual void PostShow() {
        ShownBefore = true;
    }

    /// <summary>
    /// Handle mouse clicks on a particular object
    /// </summary>
	/// <param name="gob"></param>
    public virtual void Clicked(GameObject gob) {
    }

    /// <summary>
    /// Handle a long press on a particular object
    /// </summary>
    public virtual void LongClicked(GameObject gob, bool isPressed) {
    }

    /// <summary>
    /// Show a tooltip
    /// </summary>
    /// <param name="ObjectToConnectTo"> The game object the tooltip should connect to</param>
    /// <param name="TitleText"> The title of the tooltip</param>
    /// <param name="BodyText"> Text for (the only) body of the tool tip</param>
    /// <param name="isWorld">Does this tooltip connect based on world space or screen space</param>
    public void ShowTooltip(GameObject ObjectToConnectTo, string TitleText, string BodyText, bool isWorld, TextAlignmentOptions alignment = TextAlignmentOptions.Center, bool isSide = false, Camera worldSpaceUICam = null, bool atExtents = false)
    {
        UIManager.Instance.Tooltip.Show(TitleText, BodyText, ObjectToConnectTo, isWorld, alignment, isSide, worldSpaceUICam, atExtents);
    }

    /// <summary>
    /// Fade out this dialog, by default hides the game feed.
    /// </summary>
    public void FadeOut(bool hideGameFeed = true) {
        // Deactivates immediately; there is no animated fade, and hideGameFeed is ignored.
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Fades the in.
    /// </summary>
    public void FadeIn() {
        gameObject.SetActive(true);
        if(Fader != null)
            Fader.Show(false);
    }

    // hookup in the editor
    public virtual void OnExitButtonClicked() {
        UIManager.Instance.PopDialog(this);
    }

    protected virtual void Update() {
        // The callback is cleared in finally, so one that throws is still never run twice.
        if (_onDialogStarted != null) {
            try {
                _onDialogStarted();
            }
            finally {
                _onDialogStarted = null;
            }
        }

        // Drag and Drop
        if (UIManager.Instance != null && UIManager.Instance.DragAndDrop) {
            // A press anywhere marks dragging, but movement only happens while a StartDrag object
            // is held; releasing ends the drag and fires drop handling.
            if (Input.GetMouseButtonDown(0)) {
                _dragging = true;
            }
            else if (Input.GetMouseButtonUp(0) && _dragging) {
                _dragging = false;
            }
            if (_draggingObject != null) {
                if (_dragging) {
                    OnDrag();
                }
                else {
                    OnDragEnded();
                }
            }
        }
    }

    bool OnDrag() {
        // Returns false when the mouse has not moved, which StartDrag reads as an invalid drag.
        if (_lastDrag == Input.mousePosition) return false;
        Vector3 pos;
        if (RectTransformUtility.ScreenPointToWorldPointInRectangle(_draggingRect, Input.mousePosition, Camera.current, out pos)) {
            _draggingObject.position = pos;
            _lastDrag = Input.mousePosition;
            
            if (_dropTargets != null) {
                foreach (var pair in _dropTargets) {
                    var key = pair.Key;
                    var value = pair.Value;

                    // Hit tests use the last applied mouse position, so they match where the
                    // dragged object was placed.
                    if (RectTransformUtility.RectangleContainsScreenPoint(key, _lastDrag)) {
                        if (value.DragEnterCallback != null && !value.Entered) {
                            value.DragEnterCallback();
                            value.Entered = true;
                        }
                    }
                    else if (value.Entered && value.DragExitCallback != null) {
                        value.DragExitCallback();
                        value.Entered = false;
                    }
                }
            }
            return true;
        }
        return false;
    }

    public void StartDrag(GameObject obj, System.Action endDragCallback) {
        _draggingObject = obj.GetComponent<RectTransform>();
        _onDragStop = endDragCallback;
        _draggingRect = GetComponent<RectTransform>();
        if(!OnDrag()) {
            // if the drag is invalid just move it to the cursor's position..
            _draggingObject.GetComponent<RectTransform>().position = Input.mousePosition;
        }
        OnDragStarted();
    }

    protected virtual void OnDragEnded() {
        // The stop callback runs before drop callbacks, while the dragged object is still set.
        if (_onDragStop != null) {
            _onDragStop();
        }

        if (_dropTargets != null) {
            foreach (var pair in _dropTargets) {
                var key = pair.Key;
                var value = pair.Value;

                if (RectTransformUtility.RectangleContainsScreenPoint(key, _lastDrag)) {
                    if (value.DropCallback != null) {
                        // A target under the cursor gets its exit callback before the drop, so
                        // highlight state is cleared; targets without a drop callback get neither.
                        if (value.DragExitCallback != null)
                            value.DragExitCallback();
                        value.DropCallback(_draggingObject.gameObject);
                    }
                }
            }
        }

        _draggingObject = null;
        _onDragStop = null;
        _draggingRect = null;
        _lastDrag = Vector3.zero;
    }

    protected virtual void OnDragStarted() {

    }

    public void RegisterDropTarget(GameObject obj, System.Action<GameObject> dropCallback, System.Action enterCallback, System.Action exitCallback) {
        if (_dropTargets == null) {
            _dropTargets = new Dictionary<RectTransform, DropTarget>(1);
        }

        var rect = obj.GetComponent<RectTransform>();
        // A second registration of the same object is ignored, keeping its first set of callbacks.
        if (!_dropTargets.ContainsKey(rect)) {
            _dropTargets.Add(rect, new DropTarget {
                RectTransform = rect,
                DropCallback = dropCallback,
                DragEnterCallback = enterCallback,
                DragExitCallback = exitCallback,
            });
        }
    }
}
