/*
 * Drives a top-down game camera: a ground pivot (CameraGroundTransform) is panned, the camera's
 * parent is turned by pitch and heading, and the camera is dollied along its local z. Zoom is a
 * 0-to-1 fraction tied linearly to a FOV-scale value, and SetFOV turns that value into dolly
 * distance and zoom, then pulls the view back inside sphere bounds. Each frame Update advances a
 * flight or applies inertia and touch or mouse input, rolls back moves that leave the bounds, and
 * re-applies CurrentFOV. Cutscene methods tween the camera with LeanTween, swap post-processing
 * and fog, and later restore the saved pose and settings.
 */
using UnityEngine;
using System.Collections.Generic;
using EVVONEX.UX.RTS;
using EVVONEX.Core;
using EVVONEX.Core.Math;
using UnityEngine.EventSystems;
using EVVONEX.Anvil;

public class CameraControl : MonoBehaviour
{
    /// <summary>
    /// Rate, in zoom fraction per second, used while a mouse button is held in Zooming mode. Start
    /// resets it to 0 and TakeValuesFrom sets it to 3, so held-button zoom changes nothing until
    /// TakeValuesFrom has run.
    /// </summary>
    public float ZoomSpeed = 0.5f;
    /// <summary>
    /// FOV-scale value that Update hands to SetFOV on every frame outside cutscenes. SetFOV derives
    /// mZoomPercent and the dolly distance from it, so this is the value that persists a zoom
    /// change from one frame to the next.
    /// </summary>
    public float CurrentFOV;
    /// <summary>
    /// Zoom fraction applied by Start, ResetZoom and ResetZoomAndPosition, and used as the target
    /// when FlyTo is asked to zoom out. TakeValuesFrom copies the other camera's current zoom here,
    /// and SetZoom stores into it when no camera exists yet.
    /// </summary>
    public float StartingZoom;
    /// <summary>
    /// Pivot that pans over the ground. Drags, inertia, flights, pans and bounds corrections all
    /// move this transform rather than the camera itself.
    /// </summary>
    public Transform CameraGroundTransform;
    //boundaries for the camera
    public bool ConstrainCamera;
    public Vector2 MinCameraPos;
    public Vector2 MaxCameraPos;
    public Vector3 ZoomRotateAngleMax = new Vector3(-20, -25, 8);
    public Vector3 ZoomAngleStart    = new Vector3(0, 0, 0);
    public Vector3 ZoomRotateAngleMin = new Vector3(0, 0, 0);
    public Vector3 ZoomRotatePositionOffSet = new Vector3(0, 0, 0);
    /// <summary>
    /// Position ResetZoomAndPosition puts the ground pivot back to.
    /// </summary>
    public Vector3 InitialCameraPosition;
    /// <summary>
    /// Screen position where the current press started. Distances from it are compared with
    /// mPixelsBeforeNoClick to decide whether the press still counts as a click.
    /// </summary>
    public Vector3 InitialTouchDownPosition;

    /// <summary>
    /// Bounds of the FOV-scale value: fov = MinimumFOV + (1 - zoom) * (MaximumFOV - MinimumFOV).
    /// With 6 and 19, zoom 1 gives 6, zoom 0 gives 19 and zoom 0.5 gives 12.5.
    /// </summary>
    public float MinimumFOV = 6;
    public float MaximumFOV = 19;
    /// <summary>
    /// Local z limits for the dolly. SetFOV computes ZoomInMax + ZoomOutMax * t, where t is the
    /// FOV's position in its range, then clamps between these two values.
    /// </summary>
    public float ZoomInMax = -110;
    public float ZoomOutMax = -550;
    /// <summary>
    /// Cleared when a drag moves further than mPixelsBeforeNoClick or when two fingers touch. It is
    /// set back to true on frames with no new mouse press or with no touches.
    /// </summary>
    public bool CanClick = true;
    public Vector3 TopRightZoomInMax = new Vector3(382, 0, 341);
    public Vector3 BottomLeftZoomInMax = new Vector3(191, 0, 156);
    public Vector3 TopRightZoomOutMax = new Vector3(382, 0, 341);
    public Vector3 BottomLeftZoomOutMax = new Vector3(191, 0, 156);
    /// <summary>
    /// Local position TakeValuesFrom gives PointLight after copying this value from the other
    /// camera.
    /// </summary>
    public Vector3 PointLightStartingPosition = new Vector3(-35, 1.8f, 300);
    public Light PointLight;
    /// <summary>
    /// LeanTween id of the running pitch tween, or -1 when none runs. The matching target lets
    /// SetPitch ignore a repeat request for the same pitch.
    /// </summary>
    private int mPitchLT = -1;
    private float mPitchLTTarget = 0;
    /// <summary>
    /// Same pairing as the pitch fields, for the heading tween started by SetHeading.
    /// </summary>
    private int mHeadingLT = -1;
    private float mHeadingLTTarget = 0;

    /// <summary>
    /// Degrees added to BasePitch and BaseHeading in UpdateCameraRotation. Drags, pinch twists and
    /// SetPitch/SetHeading change these values instead of touching the rotation directly.
    /// </summary>
    public float PitchOffset = 0;
    public float HeadingOffset = 0;

    /// <summary>
    /// Input state shared by UpdateMouse and UpdateTouch. A permitted press selects Scrolling,
    /// Zooming or Rotating, and a release or lifted finger returns it to Default.
    /// </summary>
    public enum ControlMode
    {
        Default = 0,
        Scrolling,
        Zooming,
        Rotating
    }
    /// <summary>
    /// Distance, back along the camera's forward, from the ground point at screen centre to where
    /// Update places the audio listener.
    /// </summary>
    public float AudioListenerDistFromGround = 20;

    public float ZoomBeforeRotateIn = 0.3f;
    public float ZoomBeforeRotateOut = 0f;
    /// <summary>
    /// Start stores the ground pivot's Euler angles here.
    /// </summary>
    public Vector3 ContainerCurrentRotation = new Vector3(0,0,0);

    /// <summary>
    /// Camera forward direction, refreshed in Start, ResetZoomAndPosition and whenever
    /// UpdateCameraRotation changes the parent rotation. Flights push the pivot along it by the
    /// zoom change since the flight began.
    /// </summary>
    public Vector3 mCameraForwardBeforeZoom = new Vector3(0.5f, -0.7f, 0.5f);
	/// <summary>
	/// Plane through the camera at Start, facing its forward direction. Zoom gestures raycast
	/// mCenterCameraRay into it.
	/// </summary>
	private Plane mCenterCameraPlane;
    /// <summary>
    /// Ray pointing opposite the camera's starting forward. Its origin is moved to ground points
    /// during drags and zoom starts, and put back when a drag step is rejected by the bounds.
    /// </summary>
    private Ray mCenterCameraRay;
	/// <summary>
	/// Light node turned on by EnterBuildingCutsceneNode and turned off again by
	/// ExitBuildingCutsceneNode, or null when the close-up has none.
	/// </summary>
	private GameObject lightToTurnOff;

    public Camera mCamera;

    /// <summary>
    /// Rotation used as the start of a flight; FlyTo and FlyFromTo write transform.eulerAngles from
    /// it.
    /// </summary>
    public Vector3 mCameraRotationEuler;
    /// <summary>
    /// Zoom fraction: 0 is fully out (MaximumFOV), 1 fully in (MinimumFOV). Besides the FOV it also
    /// picks where the bounds sphere sits between its min and max colliders.
    /// </summary>
    public float mZoomPercent;

    /// <summary>
    /// One-frame permission: a press starts a gesture only in a frame where AllowPressThisFrame was
    /// called before input is read. UpdateTouch or UpdateMouse clears it at the end of its pass;
    /// UpdateTouch returns early without clearing when there are no touches or the mouse has
    /// control, so UpdateMouse still sees it.
    /// </summary>
    private bool mAllowPressThisFrame;

    private ControlMode mMode = ControlMode.Default;
    /// <summary>
    /// True after a mouse button press and false after any touch; it decides which of UpdateTouch
    /// and UpdateMouse acts.
    /// </summary>
    private bool mMouseControl = false;
    private bool mCameraHasMoved = false;

    /// <summary>
    /// Tangent of half the midpoint FOV, set in Start; GetCurrentScale divides it by the current
    /// tangent. With 6 and 19 the midpoint is 12.5, giving tan(6.25°) ≈ 0.1095.
    /// </summary>
    private float mStartingScreenSizeFactor;
    public float mLastZoomPercent;

    //AUDIO
    private GameObject mAudioListener;

    /// <summary>
    /// Drag inertia: on release velocity becomes 1, and each frame the pivot moves by -direction *
    /// velocity while velocity loses 1.5 per second. It therefore glides for about 0.67 s along the
    /// last drag step.
    /// </summary>
    private float velocity;
    private Vector3 direction;
    private const float deceleration = 1.5f;

    public bool CameraHasMoved { get { return this.mCameraHasMoved; } }
	/// <summary>
	/// Pixel thresholds derived from the inch constants and Screen.dpi in Start. Unity reports a
	/// dpi of 0 when it is unknown, which makes both thresholds 0.
	/// </summary>
	private float mPixelsBeforeCameraScrolls;
    private float mPixelsBeforeNoClick;

    const float cInchesBeforeCameraScrolls = 0f;
    const float cInchesBeforeNoClick = 0.1f;

    /// <summary>
    /// Once the camera has moved in a gesture, the smallest pointer move in pixels that still pans.
    /// </summary>
    public float cMinScrollChangeDistance;
    /// <summary>
    /// When true, the left button rotates the view instead of scrolling it.
    /// </summary>
    public bool MouseRotateMode;

    /// <summary>
    /// Bounds sphere that ApplyBounds and ApplyZoomBounds reposition on every check by lerping
    /// between cameraBoundsMin and cameraBoundsMax with the current zoom.
    /// </summary>
    public SphereCollider cameraBounds;
    public SphereCollider cameraBoundsMax;
    public SphereCollider cameraBoundsMin;

    public void Start()
    {
        IsFlying = false;
        
        // The Camera on this object is the one that gets dollied; its parent is rotated by
        // UpdateCameraRotation.
        mCamera = GetComponent<Camera>();
        mCameraRotationEuler = mCamera.transform.eulerAngles;
        
        mCenterCameraPlane = new Plane(mCamera.transform.forward, mCamera.transform.position);
        mCenterCameraRay = new Ray(Vector3.zero, mCamera.transform.forward * -1f);

        mCameraForwardBeforeZoom = this.transform.forward;
        
        // Mouse zoom speed starts at 0 here; TakeValuesFrom raises it to 3.
        ZoomSpeed = 0;
        mZoomPercent = StartingZoom;
        mLastZoomPercent = StartingZoom;

        ContainerCurrentRotation = CameraGroundTransform.eulerAngles;

        // Converts the starting zoom to the FOV scale; for example, StartingZoom 0.3 with 6 and 19
        // gives 6 + 0.7 * 13 = 15.1.
        float fov = MinimumFOV + (1f - mZoomPercent) * (MaximumFOV - MinimumFOV);
        SetFOV(fov);
        CurrentFOV = fov;

        float baseFOV = MinimumFOV + (0.5f) * (MaximumFOV - MinimumFOV);
        mStartingScreenSizeFactor = Mathf.Tan(baseFOV * Mathf.Deg2Rad / 2.0f);

        // With cInchesBeforeCameraScrolls at 0 this is 0, so any pointer movement counts as
        // scrolling.
        mPixelsBeforeCameraScrolls = (int)(Screen.dpi * cInchesBeforeCameraScrolls);
        mPixelsBeforeNoClick = (int)(Screen.dpi * cInchesBeforeNoClick);
        // Same value as mPixelsBeforeNoClick; giving it to the EventSystem as its drag threshold
        // makes UI drags start at the distance where this camera stops treating a press as a
        // click. Start expects an EventSystem to exist in the scene.
        float PixelsPerInch = cInchesBeforeNoClick;
        float pixels = (int)(Screen.dpi * PixelsPerInch);

		EventSystem evt = GameObject.FindObjectOfType<EventSystem>();
		evt.pixelDragThreshold = (int)(pixels);

        // Caches the listener object that Update moves each frame.
        UpdateAudioListenerRef();
    }

    void OnDestroy()
    {
        // Drops references so nothing held here outlives the component.
        CameraGroundTransform = null;
        mCamera = null;
        mAudioListener = null;
        CameraTarget = null;
        originalPostProcessing = null;
    }

    private List<RTSBaseObjectUX> mVictoryObjects;

    bool mVictoryMode = false;

    public void EnterVictoryMode(List<RTSBaseObjectUX> victoryObjects)
    {

    }

    public void ExitVictoryMode()
    {
        // Does nothing unless victory mode is active; otherwise it clears the object list and
        // restores the near clip plane and the saved local pose.
        if (!this.mVictoryMode)
        {
            return;
        }

        this.mVictoryMode = false;
        this.mVictoryObjects.Clear();

        //revert camera to previous settings
        this.mCamera.nearClipPlane = 50;
        this.gameObject.transform.localPosition = this.positionToMoveBackTo;
        this.gameObject.transform.localRotation = this.rotationToMoveBackTo;
    }

    public void UpdateAudioListenerRef()
    {
        // Looks the listener up by name; when it is missing Update skips listener placement until
        // this method finds it.
        mAudioListener = GameObject.Find("AudioListener");
        if (mAudioListener == null)
        {
            Debug.LogWarning("Failed to find AudioListener object");
        }
    }

    /// <summary>
    /// Marks the current frame as one in which a new press may start a gesture, and cancels any
    /// gesture already in progress.
    /// </summary>
    public void AllowPressThisFrame()
    {
        mMode = ControlMode.Default;
        mAllowPressThisFrame = true;
    }

    /// <summary>
    /// Cancels the current gesture, withdraws this frame's press permission and stops inertia
    /// immediately.
    /// </summary>
    public void PreventScroll()
    {
        mMode = ControlMode.Default;
        mAllowPressThisFrame = false;
        velocity = 0f;
    }

    public float GetCurrentZoom()
    {
        return mZoomPercent;
    }

    /// <summary>
    /// Takes the bounds colliders from named children of the active terrain when present and keeps
    /// the existing ones for any that are missing, then snaps zoom and the camera to StartingZoom.
    /// </summary>
    public void ResetZoom()
    {
        // terrain bounds need to be set differently in battle
        var cameraBounds = Anvil.ActiveUX.TerrainVisual.transform.Find("CameraBounds")?.GetComponent<SphereCollider>();
        var cameraBoundsMax = Anvil.ActiveUX.TerrainVisual.transform.Find("CameraBoundsMax")?.GetComponent<SphereCollider>();
        var cameraBoundsMin = Anvil.ActiveUX.TerrainVisual.transform.Find("CameraBoundsMin")?.GetComponent<SphereCollider>();
        if (cameraBounds != null)
            this.cameraBounds = cameraBounds;
        if (cameraBoundsMax != null)
            this.cameraBoundsMax = cameraBoundsMax;
        if (cameraBoundsMin != null)
            this.cameraBoundsMin = cameraBoundsMin;

        mLastZoomPercent = mZoomPercent = StartingZoom;
        CurrentFOV = MinimumFOV + (1f - mZoomPercent) * (MaximumFOV - MinimumFOV);
        SetFOV(CurrentFOV);
    }

    /// <summary>
    /// Restores the default view: StartingZoom, the initial pivot position and zero rotations. It
    /// also stores the current local position as the place cutscenes and victory mode return to.
    /// </summary>
    public void ResetZoomAndPosition()
    {
        mLastZoomPercent = mZoomPercent = StartingZoom;
        CameraGroundTransform.localEulerAngles = Vector3.zero;
        CameraGroundTransform.position = InitialCameraPosition;
        if (mCamera)
        {
            mCamera.transform.localEulerAngles = Vector3.zero;
            mCameraRotationEuler = Vector3.zero;
            CurrentFOV = MinimumFOV + (1f - mZoomPercent) * (MaximumFOV - MinimumFOV);
            SetFOV(CurrentFOV);
        }
        mCameraForwardBeforeZoom = this.transform.forward;
        positionToMoveBackTo = this.transform.localPosition;
    }

    public void FlyTo(RTSBaseObjectUX obj, float time, bool ZoomIn = false, bool ZoomOut = false)
    {
        // World point for the centre of the overlay dialog's rect, used as the reference the
        // object is measured from.
        Vector3 TopLeft = mCamera.ScreenToWorldPoint(new Vector3(Anvil.ActiveUX.OverlayDialog.GetComponent<RectTransform>().rect.width / 2, Anvil.ActiveUX.OverlayDialog.GetComponent<RectTransform>().rect.height / 2));
        Vec2i16 v;
        obj.GetGridPosition(out v);
        // Target is the centre of the object's footprint: its grid corner plus half its footprint
        // in each axis.
        Vector3 objPos = obj.BaseModeUX.TerrainVisual.GridToWorldPosition(v.x + obj.Footprint.x / 2f, v.y + obj.Footprint.y / 2f);
        Vector3 objectRelativeToCameraErrorPos = objPos - TopLeft;

        // Zoom-dependent screen correction, lerped from (86,0,103.3) at zoom 0 to (50,0,60) at
        // zoom 1; at zoom 0.5 it is (68,0,81.65).
        Vector3 vectorBetween = Vector3.Lerp(new Vector3(86f, 0, 103.3f), new Vector3(50f, 0, 60), mZoomPercent);
        objectRelativeToCameraErrorPos -= vectorBetween;

        // Only horizontal movement is applied; the pivot keeps its height.
        objectRelativeToCameraErrorPos.y = 0;
        Vector3 target = CameraGroundTransform.position + objectRelativeToCameraErrorPos;

        // ZoomIn flies to full zoom 1, ZoomOut to StartingZoom, and otherwise the current zoom is
        // kept, all with the current rotation.
        if (ZoomIn)
        {
            FlyTo(target, mCameraRotationEuler, 1.0f, time);
        }
        else if (ZoomOut)
        {
            FlyTo(target, mCameraRotationEuler, StartingZoom, time);
        }
        else
        {
            FlyTo(target, mCameraRotationEuler, mZoomPercent, time);
        }
    }

    /// <summary>
    /// True while the tween from PanTo is registered with LeanTween and still toggled on; false
    /// when no pan was started or LeanTween no longer knows the id.
    /// </summary>
    public bool IsPanning 
    {
        get
        {
            if(mPanningTween != -1)
            {
                var tween = LeanTween.description(mPanningTween);
                if (tween != null)
                {
                    return tween.toggle;
                }
                else
                {
                    return false;
                }
            }
            return false;
        }    
    }

    int mPanningTween = -1;
	// screenX and screenY are the viewport point that the pan centers on
    public void PanTo(Vector3 pos, float time, bool ZoomIn = false, bool ZoomOut = false, float screenX = 0.5f, float screenY = 0.3f, LeanTweenType easing = LeanTweenType.easeInOutQuad)
    {
		// Ground point currently under the given viewport point; the pan moves the pivot so that
		// pos ends up there. The defaults 0.5 and 0.3 put it at the horizontal centre, 30% up from
		// the bottom.
		Vector3 groundWorldPos = ViewportToGroundWorldPosition(new Vector3(screenX, screenY));
        // Example: pos (100,0,50) and a ground point of (80,3,40) shift the pivot by (20,0,10)
        // after y is zeroed below.
        Vector3 objectRelativeToCameraErrorPos = pos - groundWorldPos;

        objectRelativeToCameraErrorPos.y = 0;
        Vector3 target = CameraGroundTransform.position + objectRelativeToCameraErrorPos;

        // A time of exactly 0 snaps the pivot instead of starting a tween, so no pan id is
        // recorded.
        if (time == 0f)
        {
            CameraGroundTransform.gameObject.transform.position = target;
        }
        else
        {
            mPanningTween = LeanTween.move(CameraGroundTransform.gameObject, target, time).id;
        }
        // Unlike FlyTo, PanTo zooms out to 0 rather than to StartingZoom; ZoomIn goes to 1.
        if (ZoomIn || ZoomOut)
        {
            float value = (ZoomIn) ? 1 : 0;

            if (time == 0f)
            {
                mZoomPercent = value;
                CurrentFOV = MinimumFOV + (1f - mZoomPercent) * (MaximumFOV - MinimumFOV);
                SetFOV(CurrentFOV, false);
            }
            else
            {
                // Each tween step sets mZoomPercent and CurrentFOV together, so Update's per-frame
                // SetFOV(CurrentFOV) agrees with the tween.
                LeanTween.value(gameObject, mZoomPercent, value, time).setEase(easing).setOnUpdate((float e) =>
                {
                    mZoomPercent = e;
                    CurrentFOV = MinimumFOV + (1f - mZoomPercent) * (MaximumFOV - MinimumFOV);
                    SetFOV(CurrentFOV);
                });
            }
        }

    }

    /// <summary>
    /// Pans to the centre of a building's footprint; a null building is ignored.
    /// </summary>
    public void PanToBuilding(RTSBaseObjectUX obj, float time, bool ZoomIn = false, bool ZoomOut = false, float screenX = 0.5f, float screenY = 0.3f, LeanTweenType easing = LeanTweenType.easeInOutQuad)
    {
        if (obj == null)
        {
            return;
        }

        Vec2i16 v;
        obj.GetGridPosition(out v);
        Vector3 objPos = obj.BaseModeUX.TerrainVisual.GridToWorldPosition(v.x + obj.Footprint.x / 2f, v.y + obj.Footprint.y / 2f);

        PanTo(objPos, time, ZoomIn, ZoomOut, screenX, screenY, easing);
    }
    /// <summary>
    /// Cutscene state: CameraTarget is an instantiated copy of a look-at point that the camera
    /// faces, destroyed on return. The two settings snapshots are taken before a cutscene changes
    /// post-processing and fog, and are copied back when it ends.
    /// </summary>
    private Transform CameraTarget;
    private Vector3 OriginalCameraTargetPosition;
    private PostProcesssingSettings originalPostProcessing;
    BossFog.BossFogSettings originalGlobalFog;
    //to sit and wait at a spot for some time
    public void FlyTo(GameObject obj, float time, float endFOV, bool returnOnComplete, float delayBeforeFlyBack, CameraCutsceneNode node)
    {
        // Only the first node of a cutscene saves the return position, so chained nodes all return
        // to where the cutscene began.
        if (!this.CutsceneHappening)
        {
            this.positionToMoveBackTo = this.transform.localPosition;
        }

        // A near clip plane of 1 lets the camera get close to geometry; every return path puts it
        // back to 50.
        this.mCamera.nearClipPlane = 1;
        this.CutsceneHappening = true;
        float sFOV = this.mCamera.fieldOfView;

        // The node's own camera settings are adopted only when both it and this camera have
        // PostProcessing; fog follows only when both also have BossFog.
        if (node.AssociatedCamera != null && node.AssociatedCamera.GetComponent<PostProcessing>() && this.mCamera.GetComponentInChildren<PostProcessing>())
        {
            if (node.PostProcessingSwitchType == CameraCutsceneNode.PostProcessingStyle.TweenTo)
            {
                this.mCamera.GetComponentInChildren<PostProcessing>().TweenSettings(node.AssociatedCamera.GetComponent<PostProcessing>(), node.TimeToGetTo);
                if(this.mCamera.GetComponentInChildren<BossFog>() != null && node.AssociatedCamera.GetComponentInChildren<BossFog>() != null)
                {
                    this.mCamera.GetComponentInChildren<BossFog>().TweenSettings(node.AssociatedCamera.GetComponentInChildren<BossFog>(), node.TimeToGetTo);
                }
            }
            else
            {
                this.mCamera.GetComponentInChildren<PostProcessing>().CopySettings(node.AssociatedCamera.GetComponent<PostProcessing>());
                if (this.mCamera.GetComponentInChildren<BossFog>() != null && node.AssociatedCamera.GetComponentInChildren<BossFog>() != null)
                {
                    this.mCamera.GetComponentInChildren<BossFog>().CopySettings(node.AssociatedCamera.GetComponentInChildren<BossFog>());
                }
            }
        }

        float overallTimeLeft = time;
        // With time 0 the orientation and FOV are set at once; otherwise they are tweened after
        // delayBeforeFlyBack.
        if (time == 0)
        {
            if(node.UseLookAt)
            {
                this.transform.LookAt(node.LookAtPoint);
            }
            else
            {
                this.gameObject.transform.eulerAngles = obj.transform.rotation.eulerAngles;
            }
            
            this.SetFOV(node.FOVToGetTo);
        }
        else
        {
            if(node.UseLookAt)
            {
                // With a look-at point only the FOV is tweened, because the rotation comes from
                // LookAt calls during the move.
                LeanTween.value(this.gameObject, sFOV, node.FOVToGetTo, node.TimeToGetTo).setDelay(delayBeforeFlyBack).setOnUpdate((float e) =>
                {
                    this.SetFOV(e);
                });
            }
            else
            {
                LeanTween.rotate(this.gameObject, obj.transform.rotation.eulerAngles, time).setDelay(delayBeforeFlyBack).setEase(node.TypeofTween);

                LeanTween.value(this.gameObject, sFOV, node.FOVToGetTo, node.TimeToGetTo).setDelay(delayBeforeFlyBack).setOnUpdate((float e) =>
                {
                    this.SetFOV(e);
                });
            }

        }
        // Without returnOnComplete the method only moves the camera to the node.
        if (returnOnComplete)
        {
            // A zero-time node puts the camera on the node immediately and restores the original
            // settings before the return begins.
            if (time == 0)
            {
                this.gameObject.transform.position = obj.transform.position;

                if (this.mCamera.GetComponentInChildren<PostProcessing>())
                { 
                    this.mCamera.GetComponentInChildren<PostProcessing>().CopySettings(this.originalPostProcessing);
                }

                if (this.mCamera.GetComponentInChildren<BossFog>() && this.originalGlobalFog != null)
                {
                    this.mCamera.GetComponentInChildren<BossFog>().CopySettings(this.originalGlobalFog);
                }

                // A jump back is used when the node asks for it or when its return time is 0; a
                // positive delay postpones the jump with a delayed call.
                if (node.HowToReturn == CameraCutsceneNode.ReturnType.JumpBackToOriginal || node.TimeToReturn == 0)
                {
                    if (delayBeforeFlyBack > 0)
                    {
                        LeanTween.delayedCall(delayBeforeFlyBack, delegate (object o)
                        {
                            this.gameObject.transform.localPosition = this.positionToMoveBackTo;
                            this.mCamera.nearClipPlane = 50;
                            this.CutsceneHappening = false;
                            if (this.CameraTarget != null)
                            {
                                Object.Destroy(this.CameraTarget.gameObject);
                            }
                            Anvil.ActiveUX.OverlayDialog.FadeIn();
                        });
                    }   
                    else
                    {
                        this.gameObject.transform.localPosition = this.positionToMoveBackTo;
                        this.mCamera.nearClipPlane = 50;
                        this.CutsceneHappening = false;
                        if (this.CameraTarget != null)
                        {
                            Object.Destroy(this.CameraTarget.gameObject);
                        }
                        Anvil.ActiveUX.OverlayDialog.FadeIn();
                    }

                }
                else
                {
                    // overallTimeLeft counts down from TimeToReturn in the rotation tween below,
                    // driving the FOV blend.
                    overallTimeLeft = node.TimeToReturn;
                    LeanTween.moveLocal(this.gameObject, this.positionToMoveBackTo, node.TimeToReturn).setDelay(delayBeforeFlyBack).setEase(node.ReturnTweenType)
                    .setOnComplete(delegate ()
                    { 
                        this.mCamera.nearClipPlane = 50;
                        this.CutsceneHappening = false;
                        if (this.CameraTarget != null)
                        {
                            Object.Destroy(this.CameraTarget.gameObject);
                        }
                        Anvil.ActiveUX.OverlayDialog.FadeIn();
                        if (this.mCamera.GetComponentInChildren<PostProcessing>())
                        {
                            this.mCamera.GetComponentInChildren<PostProcessing>().CopySettings(this.originalPostProcessing);
                        }
                    });
                    if (this.mCamera.GetComponentInChildren<BossFog>() && this.originalGlobalFog != null)
                    {
                        this.mCamera.GetComponentInChildren<BossFog>().CopySettings(this.originalGlobalFog);
                    }

                    // The FOV blend uses t = overallTimeLeft / TimeToReturn, which falls from 1 to
                    // 0, so the FOV goes from endFOV back toward CurrentFOV. With TimeToReturn 2,
                    // after 0.5 s t is 0.75, giving 75% endFOV and 25% CurrentFOV.
                    LeanTween.rotateLocal(this.gameObject, Vector3.zero, node.TimeToReturn).setDelay(delayBeforeFlyBack).setEase(node.ReturnTweenType).setOnUpdate(delegate (float a)
                        {
                            this.SetFOV(Mathf.Lerp(CurrentFOV, endFOV, overallTimeLeft / node.TimeToReturn));
                            overallTimeLeft -= Time.deltaTime;
                        });
                }
            }
            else
            {
                if (node.UseLookAt)
                {
                    // The first look-at node adopts a copy of its point as the shared target. Later
                    // nodes tween that target to their own point so the gaze glides between them.
                    if (this.CameraTarget == null)
                    {
                        this.CameraTarget = Instantiate<Transform>(node.LookAtPoint);
                        this.CameraTarget.position = node.LookAtPoint.position;
                        this.OriginalCameraTargetPosition = this.CameraTarget.position;
                    }
                    else
                    {
                        LeanTween.move(this.CameraTarget.gameObject, node.LookAtPoint.position, node.TimeToGetTo).setEase(node.TypeofTween);
                    }
                }

                overallTimeLeft = time;
                // Moves to the node while turning toward the shared look-at target on each tween
                // step; the completion callback starts the return.
                LeanTween.move(this.gameObject, obj.transform.position, time).setEase(node.TypeofTween).setOnUpdate(delegate (float k) {
                        this.transform.LookAt(this.CameraTarget);
                }).setOnComplete(delegate () //This marks the first half of the pause.
                    {
                        // Same choice as in the zero-time case: jump back, optionally after the
                        // delay, when the node asks for it or its return time is 0.
                        if (node.HowToReturn == CameraCutsceneNode.ReturnType.JumpBackToOriginal || node.TimeToReturn == 0)
                        {
                            if (delayBeforeFlyBack > 0)
                            {
                                LeanTween.delayedCall(delayBeforeFlyBack, delegate (object o)
                                {
                                    this.gameObject.transform.localPosition = this.positionToMoveBackTo;
                                    // This path also resets the local rotation to identity, since
                                    // the move turned the camera toward the target.
                                    this.gameObject.transform.localRotation = Quaternion.identity;
                                    this.mCamera.nearClipPlane = 50;
                                    this.CutsceneHappening = false;
                                    if (this.CameraTarget != null)
                                    {
                                        Object.Destroy(this.CameraTarget.gameObject);
                                    }

                                    if (node.UseLookAt)
                                    {
                                        this.CameraTarget.position = this.OriginalCameraTargetPosition;
                                        this.CameraTarget = null;
                                    }

                                    Anvil.ActiveUX.OverlayDialog.FadeIn();

                                    if (this.mCamera.GetComponentInChildren<PostProcessing>())
                                    {
                                        this.mCamera.GetComponentInChildren<PostProcessing>().CopySettings(this.originalPostProcessing);
                                    }

                                    if (this.mCamera.GetComponentInChildren<BossFog>() && this.originalGlobalFog != null)
                                    {
                                        this.mCamera.GetComponentInChildren<BossFog>().CopySettings(this.originalGlobalFog);
                                    }
                                });
                            }
                            else
                            {
                                this.gameObject.transform.localPosition = this.positionToMoveBackTo;
                                this.gameObject.transform.localRotation = Quaternion.identity;
                                this.mCamera.nearClipPlane = 50;
                                this.CutsceneHappening = false;
                                if (this.CameraTarget != null)
                                {
                                    Object.Destroy(this.CameraTarget.gameObject);
                                }
                                if (node.UseLookAt)
                                {
                                    this.CameraTarget.position = this.OriginalCameraTargetPosition;
                                    this.CameraTarget = null;
                                }
                                Anvil.ActiveUX.OverlayDialog.FadeIn();
                                if (this.mCamera.GetComponentInChildren<PostProcessing>())
                                {
                                    this.mCamera.GetComponentInChildren<PostProcessing>().CopySettings(this.originalPostProcessing);
                                }

                                if (this.mCamera.GetComponentInChildren<BossFog>() && this.originalGlobalFog != null)
                                {
                                    this.mCamera.GetComponentInChildren<BossFog>().CopySettings(this.originalGlobalFog);
                                }
                            }
                        }
                        else
                        {

                            // Settings are restored by tween or by copy according to the node's
                            // return style, after delayBeforeFlyBack in both cases.
                            if (this.mCamera.GetComponentInChildren<PostProcessing>())
                            {
                                if (node.ReturnPostProcessingStyle == CameraCutsceneNode.PostProcessingStyle.TweenTo)
                                {
                                    if (delayBeforeFlyBack > 0)
                                    {
                                        LeanTween.delayedCall(delayBeforeFlyBack, delegate (object o)
                                        {
                                            this.mCamera.GetComponentInChildren<PostProcessing>().TweenSettings(this.originalPostProcessing, node.TimeToReturn);
                                            if (this.mCamera.GetComponentInChildren<BossFog>() && this.originalGlobalFog != null)
                                            {
                                                this.mCamera.GetComponentInChildren<BossFog>().TweenSettings(this.originalGlobalFog, node.TimeToReturn);
                                            }
                                        });
                                    }
                                    else
                                    {
                                        this.mCamera.GetComponentInChildren<PostProcessing>().TweenSettings(this.originalPostProcessing, node.TimeToReturn);
                                        if (this.mCamera.GetComponentInChildren<BossFog>() && this.originalGlobalFog != null)
                                        {
                                            this.mCamera.GetComponentInChildren<BossFog>().TweenSettings(this.originalGlobalFog, node.TimeToReturn);
                                        }
                                    }
                                    
                                }
                                else
                                {
                                    LeanTween.delayedCall(delayBeforeFlyBack, delegate (object o)
                                        {
                                            this.mCamera.GetComponentInChildren<PostProcessing>().CopySettings(this.originalPostProcessing);
                                            if (this.mCamera.GetComponentInChildren<BossFog>() && this.originalGlobalFog != null)
                                            {
                                                this.mCamera.GetComponentInChildren<BossFog>().CopySettings(this.originalGlobalFog);
                                            }
                                        });
                                    
                                }
                                
                            }

                            overallTimeLeft = node.TimeToReturn / 2f;
                            // FOV tweens from endFOV back to the CurrentFOV read when this
                            // callback runs, over the return time and with the return ease.
                            LeanTween.value(gameObject, endFOV, this.CurrentFOV, node.TimeToReturn).setDelay(delayBeforeFlyBack).setEase(node.ReturnTweenType).setOnUpdate((float e) =>
                            {
                                this.SetFOV(e);
                            });

                            // Tweens back to the saved local position; on completion the rotation
                            // eases to identity over 0.2 s and the cutscene state is cleared.
                            LeanTween.moveLocal(this.gameObject, this.positionToMoveBackTo, node.TimeToReturn).setDelay(delayBeforeFlyBack).setEase(node.ReturnTweenType).setOnComplete(delegate ()
                            {
                                LeanTween.rotateLocal(this.gameObject, Quaternion.identity.eulerAngles, 0.2f).setEase(node.ReturnTweenType);
                                this.mCamera.nearClipPlane = 50;
                                this.CutsceneHappening = false;
                                if (this.CameraTarget != null)
                                {
                                    Object.Destroy(this.CameraTarget.gameObject);
                                }
                                Anvil.ActiveUX.OverlayDialog.FadeIn();
                            }).setOnUpdate(delegate (float b)
                            {
                                overallTimeLeft -= Time.smoothDeltaTime;
                                if (node.UseLookAt)
                                {
                                    this.transform.LookAt(node.LookAtPoint);
                                }
                            });

                            // Nodes without a look-at point turn back to zero rotation alongside
                            // the move.
                            if (!node.LookAtPoint)
                            {
                                LeanTween.rotateLocal(this.gameObject, Vector3.zero, node.TimeToReturn).setDelay(delayBeforeFlyBack).setEase(node.ReturnTweenType);
                            }
                        }
                    }); 
            }

        }
        else
        {
            // Plain move to the node; obj must carry a CameraCutsceneNode for the ease.
            LeanTween.move(this.gameObject, obj.transform.position, time).setEase(obj.GetComponent<CameraCutsceneNode>().TypeofTween);
        }
    }

    /// <summary>
    /// LeanTween id of the approach tween, kept so ExitBuildingCutsceneNode can cancel it; -1 when
    /// none.
    /// </summary>
    private int BuildingCutsceneNodeApproachLTMov = -1;

    /// <summary>
    /// Shows a building close-up from the "Camera" child of the building's "closeup" node, turning
    /// on an optional "light" child. It saves the current local pose, snapshots and replaces
    /// post-processing and fog, and lowers the near clip plane; ExitBuildingCutsceneNode undoes
    /// these steps. A missing visual, closeup or camera node leaves the camera untouched.
    /// </summary>
    public void EnterBuildingCutsceneNode(RTSBaseObjectUX obj, float time = 2)
    {
        if (obj == null || obj.Visual == null)
            return;
        GameObject cutsceneNode = Utility.GetNamedChild(obj.Visual.gameObject, "closeup");
        if (cutsceneNode == null)
            return;
        GameObject cameraNode = Utility.GetNamedChild(cutsceneNode, "Camera");
        if (cameraNode == null)
            return;

        GameObject lightNode = Utility.GetNamedChild(cutsceneNode, "light");

        if (lightNode != null)
        {
            lightNode.SetActive(true);
            this.lightToTurnOff = lightNode;
        }
        else
        {
            this.lightToTurnOff = null;
        }
        
        this.CutsceneHappening = true;
        //store the original orientation
        this.positionToMoveBackTo = this.transform.localPosition;
        this.rotationToMoveBackTo = this.transform.localRotation;

        //apply the cutscene
        float overallTimeLeft = time;
            //snap it instantly
            this.gameObject.transform.position = cameraNode.transform.position - cameraNode.transform.rotation * Vector3.forward * 10f;
            // With the position set just above, the camera starts 10 units behind the node along
            // its facing and looks the same way, so the tween below is a straight push forward.
            // Example: a node at (10,5,20) facing +z starts the camera at (10,5,10).
            this.gameObject.transform.rotation = Quaternion.Euler(cameraNode.transform.rotation.eulerAngles);
            //animate it
            this.BuildingCutsceneNodeApproachLTMov = LeanTween.move(this.gameObject, cameraNode.transform.position, time).setEase(LeanTweenType.easeInOutQuad).id;

            // The close-up camera's fieldOfView is written to the real camera through SetOldFOV;
            // the exit path writes CurrentFOV back the same way.
            this.mCamera.nearClipPlane = 1f;
            this.SetOldFOV(cameraNode.GetComponentInChildren<Camera>().fieldOfView);
            // The snapshot is taken before the node's settings are copied in, so the exit path can
            // put the original values back.
            if (cameraNode.GetComponentInChildren<PostProcessing>() && this.mCamera.GetComponentInChildren<PostProcessing>() != null)
            {
                this.originalPostProcessing = new PostProcesssingSettings();
                this.originalPostProcessing.CopySettings(this.mCamera.GetComponentInChildren<PostProcessing>());
                this.mCamera.GetComponentInChildren<PostProcessing>().CopySettings(cameraNode.GetComponentInChildren<PostProcessing>());
            }
            if (cameraNode.GetComponentInChildren<BossFog>() && this.mCamera.GetComponentInChildren<BossFog>())
            {
                this.originalGlobalFog = new BossFog.BossFogSettings();
                this.originalGlobalFog.CopySettings(this.mCamera.GetComponentInChildren<BossFog>());
                this.mCamera.GetComponentInChildren<BossFog>().CopySettings(cameraNode.GetComponentInChildren<BossFog>());
            }
        }

    /// <summary>
    /// Same close-up sequence for a GameObject that owns the "closeup" node directly.
    /// </summary>
    public void EnterBuildingCutsceneNode(GameObject obj, float time = 2)
    {
        if (obj == null)
            return;
        GameObject cutsceneNode = Utility.GetNamedChild(obj.gameObject, "closeup");
        if (cutsceneNode == null)
            return;
        GameObject cameraNode = Utility.GetNamedChild(cutsceneNode, "Camera");
        if (cameraNode == null)
            return;

        GameObject lightNode = Utility.GetNamedChild(cutsceneNode, "light");

        if (lightNode != null)
        {
            lightNode.SetActive(true);
            this.lightToTurnOff = lightNode;
        }
        else
        {
            this.lightToTurnOff = null;
        }

        this.CutsceneHappening = true;
        //store the original orientation
        this.positionToMoveBackTo = this.transform.localPosition;
        this.rotationToMoveBackTo = this.transform.localRotation;

        //apply the cutscene
        float overallTimeLeft = time;
        //snap it instantly
        this.gameObject.transform.position = cameraNode.transform.position - cameraNode.transform.rotation * Vector3.forward * 10f;
        // Same start pose as the other overload: 10 units behind the node, facing as it does,
        // before tweening onto it.
        this.gameObject.transform.rotation = Quaternion.Euler(cameraNode.transform.rotation.eulerAngles);
        //animate it
        this.BuildingCutsceneNodeApproachLTMov = LeanTween.move(this.gameObject, cameraNode.transform.position, time).setEase(LeanTweenType.easeInOutQuad).id;

        this.mCamera.nearClipPlane = 1f;
        // This overload passes the node camera's fieldOfView to SetFOV, which sets dolly distance
        // and zoom from it, whereas the other overload writes the camera's real fieldOfView
        // through SetOldFOV.
        this.SetFOV(cameraNode.GetComponentInChildren<Camera>().fieldOfView);
        if (cameraNode.GetComponentInChildren<PostProcessing>() && this.mCamera.GetComponentInChildren<PostProcessing>() != null)
        {
            this.originalPostProcessing = new PostProcesssingSettings();
            this.originalPostProcessing.CopySettings(this.mCamera.GetComponentInChildren<PostProcessing>());
            this.mCamera.GetComponentInChildren<PostProcessing>().CopySettings(cameraNode.GetComponentInChildren<PostProcessing>());
        }
        if (cameraNode.GetComponentInChildren<BossFog>() && this.mCamera.GetComponentInChildren<BossFog>())
        {
            this.originalGlobalFog = new BossFog.BossFogSettings();
            this.originalGlobalFog.CopySettings(this.mCamera.GetComponentInChildren<BossFog>());
            this.mCamera.GetComponentInChildren<BossFog>().CopySettings(cameraNode.GetComponentInChildren<BossFog>());
        }
    }

    /// <summary>
    /// Ends a close-up: cancels the approach tween if it still runs, turns the light off and
    /// restores the saved pose, near clip plane, field of view and settings. It does nothing unless
    /// a cutscene is flagged as running.
    /// </summary>
    public void ExitBuildingCutsceneNode()
    {
        if (this.CutsceneHappening)
        {
            if(this.BuildingCutsceneNodeApproachLTMov != -1)
            {
                var tween = LeanTween.description(this.BuildingCutsceneNodeApproachLTMov);
                if (tween != null)
                    LeanTween.cancel(tween.ltRect, this.BuildingCutsceneNodeApproachLTMov);
                this.BuildingCutsceneNodeApproachLTMov = -1;
            }
            

            if (this.lightToTurnOff != null)
            {
                this.lightToTurnOff.SetActive(false);
            }

            this.CutsceneHappening = false;
            this.mCamera.nearClipPlane = 50;
            this.gameObject.transform.localPosition = this.positionToMoveBackTo;
            this.gameObject.transform.localRotation = this.rotationToMoveBackTo;
            this.SetOldFOV(this.CurrentFOV);
            if (this.mCamera.GetComponentInChildren<PostProcessing>() != null)
            {
                this.mCamera.GetComponentInChildren<PostProcessing>().CopySettings(this.originalPostProcessing);
            }
            if (this.mCamera.GetComponentInChildren<BossFog>() && this.originalGlobalFog != null)
            {
                this.mCamera.GetComponentInChildren<BossFog>().CopySettings(this.originalGlobalFog);
            }
            
        }
    }

    /// <summary>
    /// Plays a path of cutscene nodes. Each call handles obj[0] and passes the rest on: while two
    /// or more remain it calls itself, and with exactly one left it hands that node to FlyTo with
    /// returnOnComplete set. For nodes A,B,C,D this runs A, then [B,C,D], then [C,D], then
    /// FlyTo(D), so the array needs at least two entries.
    /// </summary>
    public void FlyUsingCurve(GameObject[] obj, float timePerFly, float endFOV, float delayBeforeFlyBack, RTSBaseObjectUX returnBuilding)
    {
        CameraCutsceneNode cur = obj[0].GetComponent<CameraCutsceneNode>();
        // Only the first call of a path snapshots the return position, fog, post-processing and
        // look-at target, and fades the overlay out.
        if (!this.CutsceneHappening)
        {
            this.positionToMoveBackTo = this.transform.localPosition;
            if (this.mCamera.GetComponentInChildren<BossFog>())
            {
                this.originalGlobalFog = new BossFog.BossFogSettings();
                this.originalGlobalFog.CopySettings(this.mCamera.GetComponentInChildren<BossFog>());
            }
            if (cur.UseLookAt)
            {
                this.CameraTarget = Instantiate<Transform>(cur.LookAtPoint);
                this.CameraTarget.position = cur.LookAtPoint.position;
                this.OriginalCameraTargetPosition = this.CameraTarget.position;
            }
            if (this.mCamera.GetComponentInChildren<PostProcessing>())
            {
                this.originalPostProcessing = new PostProcesssingSettings();
                this.originalPostProcessing.CopySettings(this.mCamera.GetComponentInChildren<PostProcessing>());
            }
            Anvil.ActiveUX.OverlayDialog.FadeOut(true);
            Vector3 pos = this.gameObject.transform.position;
            // PanToBuilding with time 0 snaps the ground pivot over returnBuilding, then the
            // camera's world position is put back, so the view does not jump now while the pivot
            // already sits over the building.
            if (cur.HowToReturn == CameraCutsceneNode.ReturnType.MoveOverBuilding)
            {
                this.PanToBuilding(returnBuilding, 0, false, false, 0.5f, 0.3f, LeanTweenType.easeInOutQuad);
                this.gameObject.transform.position = pos;
            }
        }

        float startingFOV = this.mCamera.fieldOfView;
        this.mCamera.nearClipPlane = 1f;

        //PostProcessing tweening
        if (cur.AssociatedCamera != null && this.mCamera.GetComponentInChildren<PostProcessing>() && cur.AssociatedCamera.GetComponent<PostProcessing>())
        {
            if (cur.PostProcessingSwitchType == CameraCutsceneNode.PostProcessingStyle.TweenTo)
            {
                this.mCamera.GetComponentInChildren<PostProcessing>().TweenSettings(cur.AssociatedCamera.GetComponent<PostProcessing>(), cur.TimeToGetTo);
                if (cur.AssociatedCamera != null && this.mCamera.GetComponentInChildren<BossFog>() && cur.AssociatedCamera.GetComponentInChildren<BossFog>())
                {
                    this.mCamera.GetComponentInChildren<BossFog>().TweenSettings(cur.AssociatedCamera.GetComponentInChildren<BossFog>(), cur.TimeToGetTo);
                }
            }
            else
            {
                this.mCamera.GetComponentInChildren<PostProcessing>().CopySettings(cur.AssociatedCamera.GetComponent<PostProcessing>());
                if (cur.AssociatedCamera != null && this.mCamera.GetComponentInChildren<BossFog>() && cur.AssociatedCamera.GetComponentInChildren<BossFog>())
                {
                    this.mCamera.GetComponentInChildren<BossFog>().CopySettings(cur.AssociatedCamera.GetComponentInChildren<BossFog>());
                }
            }
        }

        this.CutsceneHappening = true;

        // A node with TimeToGetTo 0 is applied at once and the next call follows in the same
        // frame; otherwise the next call runs when this node's move tween completes.
        if (cur.TimeToGetTo == 0)
        {
            if (!cur.UseLookAt)
            {
                this.gameObject.transform.eulerAngles = obj[0].transform.rotation.eulerAngles;
            }

            this.SetFOV(cur.FOVToGetTo);
            GameObject[] newArray = new GameObject[obj.Length - 1];
            System.Array.Copy(obj, 1, newArray, 0, obj.Length - 1);
            this.gameObject.transform.position = obj[0].transform.position;
            if (cur.UseLookAt)
            {
                this.transform.LookAt(cur.LookAtPoint);
            }

            if (newArray.Length > 1)
            {
                FlyUsingCurve(newArray, timePerFly, endFOV, delayBeforeFlyBack, returnBuilding);
            }
            else
            {
                this.FlyTo(newArray[0], newArray[0].GetComponent<CameraCutsceneNode>().TimeToGetTo, newArray[0].GetComponent<CameraCutsceneNode>().FOVToGetTo, true, newArray[0].GetComponent<CameraCutsceneNode>().DelayBeforeReturning, newArray[0].GetComponent<CameraCutsceneNode>());
            }
        }
        else
        {
            float overallTimeLeft = cur.TimeToGetTo;

            if (cur.UseLookAt)
            {
                LeanTween.value(gameObject, startingFOV, cur.FOVToGetTo, cur.TimeToGetTo).setOnUpdate((float e) =>
                {
                    this.SetFOV(e);
                });
            }
            else
            {
                // FOV blend with t = overallTimeLeft / TimeToGetTo falling from 1 to 0, so it
                // starts at startingFOV and ends at the node's FOV. With TimeToGetTo 2 and FOVs 30
                // to 10, after 1 s it is 20.
                LeanTween.rotate(this.gameObject, obj[0].transform.rotation.eulerAngles, cur.TimeToGetTo).setEase(cur.TypeofTween).setOnUpdate(delegate (float a)
                {
                    if (cur.TimeToGetTo != 0)
                    {
                        this.SetFOV(Mathf.Lerp(cur.FOVToGetTo, startingFOV, overallTimeLeft / cur.TimeToGetTo));
                    }
                    else
                    {
                        this.SetFOV(cur.FOVToGetTo);
                    }

                    overallTimeLeft -= Time.deltaTime;

                });
            }

            GameObject[] newArray = new GameObject[obj.Length - 1];
            System.Array.Copy(obj, 1, newArray, 0, obj.Length - 1);
            if (newArray.Length > 1)
            {
                // As in FlyTo, the first look-at node creates the shared target and later ones
                // tween it to their own point.
                if (cur.UseLookAt)
                {
                    if (this.CameraTarget == null)
                    {
                        this.CameraTarget = Instantiate<Transform>(cur.LookAtPoint);
                        this.CameraTarget.position = cur.LookAtPoint.position;
                        this.OriginalCameraTargetPosition = this.CameraTarget.position;
                    }
                    else
                    {
                        LeanTween.move(this.CameraTarget.gameObject, cur.LookAtPoint.position, cur.TimeToGetTo).setEase(cur.TypeofTween);
                    }

                    LeanTween.move(this.gameObject, obj[0].transform.position, cur.TimeToGetTo).setEase(cur.TypeofTween).setOnUpdate(delegate (float b)
                    {
                        this.transform.LookAt(this.CameraTarget);

                    }).setOnComplete(delegate () {
                            this.FlyUsingCurve(newArray, timePerFly, endFOV, delayBeforeFlyBack, returnBuilding);
                        });
                }
                else
                {
                    LeanTween.move(this.gameObject, obj[0].transform.position, cur.TimeToGetTo).setEase(cur.TypeofTween).setOnComplete(delegate () {
                        this.FlyUsingCurve(newArray, timePerFly, endFOV, delayBeforeFlyBack, returnBuilding);
                    });
                }
                
            }
            else
            {
                if (cur.UseLookAt)
                {
                    if (this.CameraTarget == null)
                    {
                        this.CameraTarget = Instantiate<Transform>(cur.LookAtPoint);
                        this.CameraTarget.position = cur.LookAtPoint.position;
                        this.OriginalCameraTargetPosition = this.CameraTarget.position;
                    }
                    else
                    {
                        LeanTween.move(this.CameraTarget.gameObject, cur.LookAtPoint.position, cur.TimeToGetTo).setEase(cur.TypeofTween);
                    }

                    LeanTween.move(this.gameObject, obj[0].transform.position, cur.TimeToGetTo).setEase(cur.TypeofTween).setOnUpdate(delegate (float b)
                    {
                        this.transform.LookAt(this.CameraTarget);

                    }).setOnComplete(delegate () {
                            this.FlyTo(newArray[0], newArray[0].GetComponent<CameraCutsceneNode>().TimeToGetTo, newArray[0].GetComponent<CameraCutsceneNode>().FOVToGetTo, true, newArray[0].GetComponent<CameraCutsceneNode>().DelayBeforeReturning, newArray[0].GetComponent<CameraCutsceneNode>());
                        });
                }
                else
                {
                    LeanTween.move(this.gameObject, obj[0].transform.position, cur.TimeToGetTo).setEase(cur.TypeofTween).setOnComplete(delegate () {
                        this.FlyTo(newArray[0], newArray[0].GetComponent<CameraCutsceneNode>().TimeToGetTo, newArray[0].GetComponent<CameraCutsceneNode>().FOVToGetTo, true, newArray[0].GetComponent<CameraCutsceneNode>().DelayBeforeReturning, newArray[0].GetComponent<CameraCutsceneNode>());
                    });
                }

            }
        }
    }

    /// <summary>
    /// Flight state written by FlyTo and FlyFromTo and advanced by Update until TimeFlown reaches
    /// TimeToFly.
    /// </summary>
    private Vector3 CameraStartFly;
    private Vector3 CameraDestination;
    private Vector3 CameraStartFlyRot;
    private Vector3 CameraDestRot;
    private float CameraZoomFlyStart;
    private float CameraZoomFlyDest;
    private float TimeToFly;
    private float TimeFlown;
    private float FlyAcceleration;
    private float FlySpeed;
    public bool IsFlying = false;
    public bool CutsceneHappening = false;

    private Vector3 positionToMoveBackTo;
    private Quaternion rotationToMoveBackTo;
    //like FlyTo, but with explicit start position, rotation and zoom
    public void FlyFromTo(Vector3 position, Vector3 posDest, Vector3 rotation, Vector3 rotationDest, float ZoomPercent, float ZoomPercentDest, float time = 1f, float startSpeed = 1f, float acceleration = 0f)
    {
        CameraStartFly = position;
        CameraStartFlyRot = rotation;
        CameraZoomFlyStart = ZoomPercent;
        TimeToFly = time;
        IsFlying = true;
        CameraDestination = posDest;
        CameraDestRot = rotationDest;
        CameraZoomFlyDest = ZoomPercentDest;
        TimeFlown = 0;
        FlySpeed = startSpeed;
        FlyAcceleration = acceleration;
        CameraGroundTransform.position = Vector3.Lerp(CameraStartFly, CameraDestination, TimeFlown / TimeToFly);
        transform.eulerAngles = mCameraRotationEuler = Vector3.Lerp(CameraStartFlyRot, CameraDestRot, TimeFlown / TimeToFly);
        mZoomPercent = Mathf.Lerp(CameraZoomFlyStart, CameraZoomFlyDest, TimeFlown / TimeToFly);
        mLastZoomPercent = mZoomPercent;
        // The pivot is pushed along the pre-zoom forward by the zoom change so far, which is zero
        // on this first frame.
        CameraGroundTransform.position = CameraGroundTransform.position + (mZoomPercent - CameraZoomFlyStart) * mCameraForwardBeforeZoom;

        float fov = MinimumFOV + (1f - mZoomPercent) * (MaximumFOV - MinimumFOV);
        SetFOV(fov);
        CurrentFOV = fov;
    }
    
    /// <summary>
    /// Starts a flight from the current pivot, rotation and zoom. Update advances TimeFlown by
    /// FlySpeed * deltaTime, so startSpeed 1 follows real time and 2 finishes in half the time; a
    /// positive acceleration raises the speed each frame.
    /// </summary>
    public void FlyTo(Vector3 position, Vector3 rotation, float ZoomPercent, float time = 1f, float startSpeed = 1f, float acceleration = 0f)
    {
        CameraStartFly = this.CameraGroundTransform.position;
        CameraStartFlyRot = mCameraRotationEuler;
        CameraZoomFlyStart = mZoomPercent;
        TimeToFly = time;
        IsFlying = true;
        CameraDestination = position;
        CameraDestRot = rotation;
        CameraZoomFlyDest = ZoomPercent;
        TimeFlown = 0;
        FlyAcceleration = acceleration;
        FlySpeed = startSpeed;

        CameraGroundTransform.position = Vector3.Lerp(CameraStartFly, CameraDestination, TimeFlown / TimeToFly);
        transform.eulerAngles = mCameraRotationEuler = Vector3.Lerp(CameraStartFlyRot, CameraDestRot, TimeFlown / TimeToFly);
        mZoomPercent = Mathf.Lerp(CameraZoomFlyStart, CameraZoomFlyDest, TimeFlown / TimeToFly);
        mLastZoomPercent = mZoomPercent;
        // During the flight the pivot is offset along the pre-zoom forward by (zoom - start zoom);
        // for 0.2 to 0.8 it ends 0.6 units along that direction.
        CameraGroundTransform.position = CameraGroundTransform.position + (mZoomPercent - CameraZoomFlyStart) * mCameraForwardBeforeZoom;

        float fov = MinimumFOV + (1f - mZoomPercent) * (MaximumFOV - MinimumFOV);
        SetFOV(fov);
        CurrentFOV = fov;
    }
    
    /// <summary>
    /// Allows you to set camera settings from another camera.
    /// </summary>
    /// <param name="cam">A Camera Control Object</param>
    public void TakeValuesFrom(CameraControl cam, bool ResetPosition = true)
    {
        if (this.mCamera == null)
        {
            mCamera = GetComponent<Camera>();
        }
        if (cam.mCamera == null)
        {
            cam.mCamera = cam.GetComponent<Camera>();
        }
        // Background, depth and clear flags are copied only when the two controls use different
        // Camera components.
        if (mCamera != cam.mCamera)
        {
            mCamera.backgroundColor = cam.mCamera.backgroundColor;
            mCamera.depth = cam.mCamera.depth;
            mCamera.clearFlags = cam.mCamera.clearFlags;
        }
        StartingZoom = cam.mZoomPercent;
        BottomLeftZoomInMax = cam.BottomLeftZoomInMax;
        BottomLeftZoomOutMax = cam.BottomLeftZoomOutMax;
        TopRightZoomInMax = cam.TopRightZoomInMax;
        TopRightZoomOutMax = cam.TopRightZoomOutMax;
        InitialCameraPosition = cam.InitialCameraPosition;
        ZoomAngleStart = cam.ZoomAngleStart;
        MinimumFOV = cam.MinimumFOV;
        MaximumFOV = cam.MaximumFOV;
        ZoomAngleStart = cam.ZoomAngleStart;
        // Pitch and heading bases come from the x and y of ZoomAngleStart.
        BasePitch = ZoomAngleStart.x;
        BaseHeading = ZoomAngleStart.y;
        ZoomBeforeRotateIn = cam.ZoomBeforeRotateIn;
        ZoomBeforeRotateOut = cam.ZoomBeforeRotateOut;
        ZoomRotateAngleMax = cam.ZoomRotateAngleMax;
        ZoomRotateAngleMin = cam.ZoomRotateAngleMin;
        ZoomRotatePositionOffSet = cam.ZoomRotatePositionOffSet;
        PointLightStartingPosition = cam.PointLightStartingPosition;
        if (PointLight != null)
        {
            PointLight.transform.localPosition = PointLightStartingPosition;
        }
        // The other camera's first PostProcessing and BossFog, including inactive ones, are copied
        // into this camera's first active ones.
        PostProcessing[] apost = cam.GetComponentsInChildren<PostProcessing>(true);
        PostProcessing bpost = this.GetComponentInChildren<PostProcessing>();
        if (apost.Length > 0 && bpost != null)
        {
            bpost.CopySettings(apost[0]);
        }

        BossFog[] aglobalFog = cam.GetComponentsInChildren<BossFog>(true);
        BossFog bglobalFog = this.GetComponentInChildren<BossFog>();
        if (aglobalFog.Length > 0 && bglobalFog != null )
        {
            bglobalFog.CopySettings(aglobalFog[0]);
        }

        ZoomSpeed = 3;

        // terrain bounds need to be set differently in battle
        var cameraBounds = Anvil.ActiveUX.TerrainVisual.transform.Find("CameraBounds")?.GetComponent<SphereCollider>();
        var cameraBoundsMax = Anvil.ActiveUX.TerrainVisual.transform.Find("CameraBoundsMax")?.GetComponent<SphereCollider>();
        var cameraBoundsMin = Anvil.ActiveUX.TerrainVisual.transform.Find("CameraBoundsMin")?.GetComponent<SphereCollider>();
        if (cameraBounds != null)
            this.cameraBounds = cameraBounds;
        if (cameraBoundsMax != null)
            this.cameraBoundsMax = cameraBoundsMax;
        if (cameraBoundsMin != null)
            this.cameraBoundsMin = cameraBoundsMin;

        if (ResetPosition)
        {
            // The cast is evaluated only outside builder mode, where the active UX is read as a
            // battle UX; the reset happens in builder mode or in scout mode.
            if(Anvil.BuilderMode || ((RTSBattleModeUX)Anvil.ActiveUX).Mode == RTSBattleModeUX.ModeType.Scout)
                ResetZoomAndPosition();
        }
    }

    /// <summary>
    /// Returns how much larger the view appears than at the midpoint FOV, as tan(base/2) /
    /// tan(current/2). GetFOV reads the camera's real fieldOfView or orthographicSize, which SetFOV
    /// does not change. Example: base 12.5 and a fieldOfView of 6 give 0.1095 / 0.0524 ≈ 2.09.
    /// </summary>
    public float GetCurrentScale()
    {
        if (mCamera == null) { return StartingZoom; }

        float fov = GetFOV();
        float scale = Mathf.Tan(fov * Mathf.Deg2Rad / 2.0f);
        return mStartingScreenSizeFactor / scale;
    }
	/// <summary>
	/// Handle of the playing waterfall ambience, or null when it is not playing.
	/// </summary>
	AudioObject mWaterAmbientSound;

    /// <summary>
    /// Wall-clock time of the last visibility check, used to run the check at most every 0.25 s.
    /// </summary>
    System.DateTime mLastWaterAmbientUpdate = System.DateTime.Now;

    private float BasePitch = 45;
    private float BaseHeading = 45;
    /// <summary>
    /// Zoom fraction per pixel of pinch spread: 100 px adds 0.16, and 625 px covers the whole
    /// range.
    /// </summary>
    public float TouchZoomScalar = 0.0016f;

    /// <summary>
    /// Scales pinch twist degrees into heading degrees; a 30° twist turns the heading by 24°.
    /// </summary>
    const float TouchRotationScalar = 0.8f;

    /// <summary>
    /// Builds the parent's rotation as heading about y, then pitch about x. A total pitch above 85
    /// or below 2 leaves the previous rotation in place; for example 45 + 45 = 90 is ignored. Only
    /// an actual change refreshes the forward vector and marks the camera as moved.
    /// </summary>
    public void UpdateCameraRotation()
    {
        float heading = BaseHeading + HeadingOffset;
        Quaternion rot = Quaternion.Euler(0, heading, 0);

        if (BasePitch + PitchOffset > 85 || BasePitch + PitchOffset < 2)
        {
            return;
        }

        rot *= Quaternion.Euler(BasePitch + PitchOffset, 0, 0);
        if (rot != transform.parent.localRotation)
        {
            transform.parent.localRotation = rot;
            mCameraForwardBeforeZoom = this.transform.forward;
            mCameraHasMoved = true;
        }
    }

    void Update()
    {
        // Saved so that a frame whose moves leave the bounds can be rolled back as a whole.
        var OldPos = CameraGroundTransform.position;

        if (mVictoryMode)
        {
        }
        else if (IsFlying)
        {
            // Acceleration only increases FlySpeed; values of 0 or below keep the start speed.
            if (FlyAcceleration > 0)
            {
                FlySpeed += FlyAcceleration * Time.deltaTime;
            }

            
            TimeFlown += FlySpeed * Time.deltaTime;
            CameraGroundTransform.position = Vector3.Lerp(CameraStartFly, CameraDestination, TimeFlown / TimeToFly);
            // Only CurrentFOV is computed here; the dolly follows when Update calls SetFOV further
            // down.
            mZoomPercent = Mathf.Lerp(CameraZoomFlyStart, CameraZoomFlyDest , TimeFlown / TimeToFly);            mLastZoomPercent = mZoomPercent;
            CameraGroundTransform.position = CameraGroundTransform.position + (mZoomPercent - CameraZoomFlyStart) * mCameraForwardBeforeZoom;

            float fov = MinimumFOV + (1f - mZoomPercent) * (MaximumFOV - MinimumFOV);
            CurrentFOV = fov;
            // Progress past TimeToFly is harmless because the lerps clamp t to 1.
            if (TimeFlown >= TimeToFly)
            {
                IsFlying = false;
            }        
        }
        else
        {
            // Input and inertia are ignored while a cutscene or a PanTo tween runs.
            if(!CutsceneHappening && !this.IsPanning)
            {
                if (velocity > 0 && mMode == ControlMode.Default)
                {
                    CameraGroundTransform.position = CameraGroundTransform.position - (direction * velocity);

                    // A time scale of 0 or below stops inertia at once instead of letting it
                    // glide.
                    if (Anvil.BaseTimeScale > 0)
                    {
                        velocity = velocity - deceleration * Time.deltaTime;
                    }
                    else
                    {
                        velocity = 0;
                    }
                }
                if (velocity <= 0)
                {
                    velocity = 0;
                }
            
                // Touch is handled first; the mouse is read only on frames without touches.
                if (this.GetComponent<Camera>() != null && this.GetComponent<Camera>().enabled)
                {
                    UpdateTouch();
                    if (Input.touchCount == 0)
                    {
                        UpdateMouse();
                    }
                }
            }
        }

        // Any move this frame, whether flight, inertia or drag, that leaves a screen corner
        // outside the bounds is undone and inertia stops.
        if(ApplyBounds())
        {
            CameraGroundTransform.position = OldPos;
            velocity = 0;
        }

        // This runs every frame outside cutscenes, even during flights, so the dolly distance and
        // zoom bounds follow CurrentFOV.
        if (!CutsceneHappening)
        {
            SetFOV(CurrentFOV);
        }
        // Runs every frame so pitch and heading tweens from SetPitch and SetHeading take effect.
        UpdateCameraRotation();
      
        if (mAudioListener != null)
        {
            var t = mAudioListener.transform;

			// The listener sits AudioListenerDistFromGround units back from the ground point at
			// screen centre along the camera's forward, and turns only with the camera's yaw.
			Vector3 viewPortPos = ViewportToGroundWorldPosition(new Vector3(0.5f, 0.5f));
			t.position = viewPortPos - (this.transform.rotation * Vector3.forward * AudioListenerDistFromGround);
            Vector3 rotation = this.transform.rotation.eulerAngles;
            t.rotation = Quaternion.Euler(0, rotation.y, 0);

            

            // DateTime.Now is wall-clock time, so the throttle works even when game time is
            // paused.
            if ((System.DateTime.Now - mLastWaterAmbientUpdate).TotalSeconds > 0.25)
            {
                mLastWaterAmbientUpdate = System.DateTime.Now;

                bool showWaterAmbientSound = false;
                // The waterfall ambience plays only when room ambience is off, the terrain has a
                // waterfall point, no world map dialog is on the stack, and that point lies
                // strictly inside the viewport.
                if (!RTSBaseModeUX.UseRoomAmbientSounds)
                {
                    if (Anvil.ActiveUX != null && 
                        Anvil.ActiveUX.TerrainVisual != null && 
                        Anvil.ActiveUX.TerrainVisual.WaterfallPoint != null &&
                        !UIManager.Instance.IsDialogOnStack<WorldMapDialog>())
                    {
                        Vector3 pos = this.mCamera.WorldToViewportPoint(Anvil.ActiveUX.TerrainVisual.WaterfallPoint.transform.position);
                        if (pos.x > 0 && pos.y > 0 &&
                            pos.x < 1 && pos.y < 1)
                        {
                            showWaterAmbientSound = true;
                        }
                    }
                    
                }

                // The sound starts only on a change to visible and fades out once on a change to
                // hidden, so it is never stacked.
                if (showWaterAmbientSound && mWaterAmbientSound == null)
                {
                    mWaterAmbientSound = BFAudioManager.PlaySound("ambient_water_waterfall");
                    if (mWaterAmbientSound != null)
                    {
                        mWaterAmbientSound.FadeIn(1f);
                    }
                }
                else if (!showWaterAmbientSound && mWaterAmbientSound != null)
                {
                    mWaterAmbientSound.FadeOut(1f);
                    mWaterAmbientSound = null;
                }
            }

        }
    }

    /// <summary>
    /// Clamps the zoom to 0..1. Before Start has cached the camera it only stores the value as
    /// StartingZoom for Start to apply.
    /// </summary>
    public void SetZoom(float zoom_)
    {
        mZoomPercent = Mathf.Clamp(zoom_, 0f, 1f);
        if (mCamera == null)
        {
            StartingZoom = mZoomPercent;
            return;
        }
        float fov = MinimumFOV + (1f - mZoomPercent) * (MaximumFOV - MinimumFOV);
        SetFOV(fov);
    }

    private float GetFOV()
    {
        // Orthographic cameras report their size and perspective cameras their field of view.
        return mCamera.orthographic ? mCamera.orthographicSize : mCamera.fieldOfView;
    }

    /// <summary>
    /// Turns a FOV-scale value into dolly distance and zoom without touching the camera's real
    /// field of view; force=true does nothing. With 6 and 19, fov 12.5 gives t = 0.5, pos = -110 -
    /// 550 * 0.5 = -385 and zoom 0.5. Fov 19 gives -660, clamped to -550, and fov 6 gives -110.
    /// </summary>
    public void SetFOV(float fov, bool force = false)
    {
        if (force)
        {
        }
        else
        {
            float pos = ZoomInMax + ZoomOutMax * ((fov - MinimumFOV) / (MaximumFOV - MinimumFOV));
            
            if (pos > ZoomInMax)
            {
                pos = ZoomInMax;
            }
            else if(pos < ZoomOutMax)
            {
                pos = ZoomOutMax;
            }
            // The previous zoom is kept before the new one is derived from the FOV.
            mLastZoomPercent = mZoomPercent;
            float newZoomPercentage = 1f - ((fov - MinimumFOV) / (MaximumFOV - MinimumFOV));
            mZoomPercent = newZoomPercentage;
            mCamera.transform.localPosition = new Vector3(0, 0, pos);

            // After the dolly changes, the visible area changes, so the pivot is pushed back
            // inside the bounds.
            ApplyZoomBounds();
        }
    }

    /// <summary>
    /// Writes the camera's actual projection, its orthographic size or field of view, unlike
    /// SetFOV.
    /// </summary>
    public void SetOldFOV(float fov)
    {
        if (mCamera.orthographic)
        {
            mCamera.orthographicSize = fov;
        }
        else
        {
            mCamera.fieldOfView = fov;
        }
    }

	/// <summary>
	/// Drag anchors: the pointer's screen position and the ground point under it, resampled after
	/// each move so the next step measures only new pointer motion.
	/// </summary>
	Vector3 mDragLastMousePos;
    Vector3 mDragGroundSpot;
    /// <summary>
    /// Intersects the camera ray through a viewport point, with (0,0) at bottom-left and (1,1) at
    /// top-right, with a plane through the terrain's ground plane along its up vector. It returns
    /// Vector3.zero when there is no active terrain or ground plane.
    /// </summary>
    public Vector3 ViewportToGroundWorldPosition(Vector3 viewportPosition)
    {
        var activeUX = Anvil.ActiveUX;
        if (activeUX == null || activeUX.TerrainVisual == null)
        {
            return Vector3.zero;
        }
        
        GameObject ground = null;

		if (activeUX != null && activeUX.TerrainVisual != null)
		{
			ground = activeUX.TerrainVisual.GroundPlane;
		}

        if (ground == null)
        {
            return Vector3.zero;
        }

        float distance; // need to pass to raycast to get the point
        Plane zeroPlane = new Plane(ground.transform.up, ground.transform.position);
        Ray cameraRay = mCamera.ViewportPointToRay(viewportPosition); // raycast from the camera to a plane at the height of the ground
        zeroPlane.Raycast(cameraRay, out distance);
        Vector3 groundPoint = cameraRay.GetPoint(distance);

        return groundPoint;
    }

    /// <summary>
    /// Pans so the ground under the pointer stays under it: the pivot moves by the opposite of the
    /// change between the ground point now under the pointer and the stored ground spot. X and z
    /// are tried separately and each is undone if it breaks the bounds, so the view can still slide
    /// along an edge. Example: ground moving from (10,0,10) to (12,0,9) moves the pivot by -2 in x
    /// and +1 in z.
    /// </summary>
    void UpdateCamera(Vector3 mousePos, bool IsMouse = false)
    {
        float dist = Vector3.Distance(this.mDragLastMousePos, mousePos);
        if (dist > mPixelsBeforeCameraScrolls || (this.mCameraHasMoved && dist > this.cMinScrollChangeDistance))
        {
            // Measured from the previous sample, so a large step in a single frame ends the click.
            if (dist > mPixelsBeforeNoClick)
            {
                this.CanClick = false;
            }
            
            Vector3 originalRayPos = this.mCenterCameraRay.origin;
            Vector3 pos = ViewportToGroundWorldPosition(UIHelpers.InputPositionToViewportPoint(mousePos));
            this.mCenterCameraRay.origin = pos;

            Vector3 distanceToMove = pos - mDragGroundSpot;
            distanceToMove.y = 0;
            // The last step is kept as the inertia direction for Update.
            this.direction = distanceToMove;
            //AXIS X MOVE
            Vector3 resetPosition = this.CameraGroundTransform.position;
            this.CameraGroundTransform.position = CameraGroundTransform.position - new Vector3(distanceToMove.x, 0, 0);
            if(this.ApplyBounds())
            {
                this.CameraGroundTransform.position = resetPosition;
                this.mCenterCameraRay.origin = originalRayPos;
            }

            resetPosition = this.CameraGroundTransform.position;
            this.CameraGroundTransform.position = CameraGroundTransform.position - new Vector3(0, 0, distanceToMove.z);
            if (this.ApplyBounds())
            {
                this.CameraGroundTransform.position = resetPosition;
                this.mCenterCameraRay.origin = originalRayPos;
            }
            this.mDragLastMousePos = mousePos;

            this.mCameraHasMoved = true;
        }
    }

    /// <summary>
    /// Adds the horizontal pointer movement, in pixels, to the heading as degrees: 30 px turns the
    /// view 30°. It works only when BoundsMode is non-zero.
    /// </summary>
    void UpdateCameraRotate(Vector3 mousePos, bool IsMouse = false)
    {
        if (PlayerPrefs.GetInt("BoundsMode") == 0)
        {
            return;
        }

        float dist = mousePos.x - this.mDragLastMousePos.x;

        HeadingOffset += dist;
    }

    /// <summary>
    /// With time 0 the pitch offset is set at once. Otherwise a request for the pitch already being
    /// tweened to is ignored, a different running tween is cancelled, and a new ease starts from
    /// the current offset; completion resets the id to -1.
    /// </summary>
    public void SetPitch(float targetPitch, float time = 0)
    {
        if(time == 0)
        {
            PitchOffset = targetPitch;
        }
        else
        {
            if (mPitchLT != -1)
            {
                if (mPitchLTTarget == targetPitch)
                {
                    return;
                }

                var tween = LeanTween.description(mPitchLT);
                if (tween != null)
                    LeanTween.cancel(tween.ltRect, mPitchLT);
                mPitchLT = -1;
            }

            mPitchLT = LeanTween.value(this.gameObject, (float f) => {
                PitchOffset = f;
            }, PitchOffset, targetPitch, time).setEase(LeanTweenType.easeInOutQuad).setOnComplete(() =>
            {
                mPitchLT = -1;
            }).id;

            this.mPitchLTTarget = targetPitch;
        }
    }

    /// <summary>
    /// Heading counterpart of SetPitch, with the same skip, cancel and restart rules.
    /// </summary>
    public void SetHeading(float targetHeading, float time = 0)
    {
        if (time == 0)
        {
            HeadingOffset = targetHeading;
        }
        else
        {
            if (mHeadingLT != -1)
            {
                if(mHeadingLTTarget == targetHeading)
                {
                    return;
                }

                var tween = LeanTween.description(mHeadingLT);
                if (tween != null)
                    LeanTween.cancel(tween.ltRect, mHeadingLT);
                mHeadingLT = -1;
            }

            mHeadingLT = LeanTween.value(this.gameObject, (float f) => {
                HeadingOffset = f;
            }, HeadingOffset, targetHeading, time).setEase(LeanTweenType.easeInOutQuad).setOnComplete(() =>
            {
                mHeadingLT = -1;
            }).id;

            this.mHeadingLTTarget = targetHeading;
        }
    }

    /// <summary>
    /// Ground points under four inset viewport corners; the inset is 0.2 at zoom 0 and 0 at zoom 1.
    /// At zoom 0.5 the corners are at (0.1,0.1) to (0.9,0.9), so a zoomed-out view needs only its
    /// inner part inside the bounds.
    /// </summary>
    private void GetCornerGroundPositions(out Vector3 bl, out Vector3 br, out Vector3 ul, out Vector3 ur)
    {
        float lerpTime = Mathf.Clamp(mZoomPercent, 0f, 1f);
        float mMaximumCameraWidth = Mathf.Lerp(0.2f, 0f, lerpTime);
        float x = mMaximumCameraWidth;
        float y = mMaximumCameraWidth;
        bl = ViewportToGroundWorldPosition(new Vector3(x, y));
        br = ViewportToGroundWorldPosition(new Vector3(1 - x, y));
        ul = ViewportToGroundWorldPosition(new Vector3(x, 1 - y));
        ur = ViewportToGroundWorldPosition(new Vector3(1 - x, 1 - y));
    }

    /// <summary>
    /// Returns true when the view is out of bounds; apart from resizing the bounds sphere it moves
    /// nothing, and callers undo their own moves. BoundsMode 0, which is also PlayerPrefs' default
    /// for a missing key, turns the check on; any missing collider disables it.
    /// </summary>
    public bool ApplyBounds() 
    {
        if (PlayerPrefs.GetInt("BoundsMode") == 0)
        {
            Vector3 bl;
            Vector3 br;
            Vector3 ul;
            Vector3 ur;
            this.GetCornerGroundPositions(out bl, out br, out ul, out ur);

            if (this.cameraBounds == null)
            {
                return false;
            }
            if (cameraBoundsMax == null)
            {
                return false;
            }
            if (cameraBoundsMin == null)
            {
                return false;
            }

            this.cameraBounds.transform.position = Vector3.Lerp(this.cameraBoundsMin.transform.position, this.cameraBoundsMax.transform.position, mZoomPercent);
            this.cameraBounds.center = Vector3.Lerp(this.cameraBoundsMin.center, this.cameraBoundsMax.center, mZoomPercent);
            this.cameraBounds.radius = Mathf.Lerp(this.cameraBoundsMin.radius, this.cameraBoundsMax.radius, mZoomPercent);

            // Collider.bounds is the world-space box around the sphere, so containment is tested
            // against that box.
            if (this.cameraBounds.bounds.Contains(ur) && this.cameraBounds.bounds.Contains(ul) && this.cameraBounds.bounds.Contains(bl) && this.cameraBounds.bounds.Contains(br))
            {
                return false;
            }
            else
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Pushes the pivot back inside after a zoom. Each corner outside the bounds box shifts the
    /// pivot horizontally by its own offset from the box's closest point, and all corners are
    /// sampled once before any shift.
    /// </summary>
    private void ApplyZoomBounds()
    {
        if (PlayerPrefs.GetInt("BoundsMode") == 0)
        {
            if (this.cameraBounds != null && this.cameraBoundsMin != null && this.cameraBoundsMax != null)
            {
                Vector3 bl;
                Vector3 br;
                Vector3 ul;
                Vector3 ur;
                this.GetCornerGroundPositions(out bl, out br, out ul, out ur);

                this.cameraBounds.transform.position = Vector3.Lerp(this.cameraBoundsMin.transform.position, this.cameraBoundsMax.transform.position, mZoomPercent);
                this.cameraBounds.center = Vector3.Lerp(this.cameraBoundsMin.center, this.cameraBoundsMax.center, mZoomPercent);
                this.cameraBounds.radius = Mathf.Lerp(this.cameraBoundsMin.radius, this.cameraBoundsMax.radius, mZoomPercent);

                if (!this.cameraBounds.bounds.Contains(ur) || !this.cameraBounds.bounds.Contains(ul) || !this.cameraBounds.bounds.Contains(bl) || !this.cameraBounds.bounds.Contains(br))
                {

                    if(!this.cameraBounds.bounds.Contains(ul))
                    { 
                        Vector3 test = this.cameraBounds.bounds.ClosestPoint(ul);
                        Vector3 TestTwo = ul - test;
                        this.CameraGroundTransform.position = this.CameraGroundTransform.position - new Vector3(TestTwo.x, 0, TestTwo.z);
                    }

                    if (!this.cameraBounds.bounds.Contains(ur))
                    {
                        Vector3 test = this.cameraBounds.bounds.ClosestPoint(ur);
                        Vector3 TestTwo = ur - test;
                        this.CameraGroundTransform.position = this.CameraGroundTransform.position - new Vector3(TestTwo.x, 0, TestTwo.z);
                    }

                    if (!this.cameraBounds.bounds.Contains(bl))
                    {
                        Vector3 test = this.cameraBounds.bounds.ClosestPoint(bl);
                        Vector3 TestTwo = bl - test;
                        this.CameraGroundTransform.position = this.CameraGroundTransform.position - new Vector3(TestTwo.x, 0, TestTwo.z);
                    }

                    if (!this.cameraBounds.bounds.Contains(br))
                    {
                        Vector3 test = this.cameraBounds.bounds.ClosestPoint(br);
                        Vector3 TestTwo = br - test;
                        this.CameraGroundTransform.position = this.CameraGroundTransform.position - new Vector3(TestTwo.x, 0, TestTwo.z);
                    }
                }
            }
        }
    }

    void UpdateMouse()
    { 
        // A mouse press takes control from touch. CanClick is set true again on every frame
        // without a new press, so it stays false only while the drag code keeps clearing it.
        if (Input.GetMouseButtonDown(0)
            || Input.GetMouseButtonDown(1))
        {
            mMouseControl = true;
        }
        else
        {
            CanClick = true;
        }

        // While idle, the pointer position is tracked so the next press starts from here.
        if (mMode == ControlMode.Default)
        {
            InitialTouchDownPosition = Input.mousePosition;
        }

        if (!mMouseControl) { return; }

        // Quest code can freeze camera movement; input is ignored then.
        if (Anvil.BuilderSim != null && Anvil.BuilderSim.QuestManager.DisableCameraMovement)
        {
            return;
        }
                
        // With Shift held, a permitted left or right press enters Zooming: holding left zooms in
        // and holding right zooms out.
        if (Input.GetKey(KeyCode.LeftShift))
        {
            if (Input.GetMouseButtonDown(0) && mAllowPressThisFrame)
            {
                Vector3 screen2 = Input.mousePosition;
                Vector3 pos2 = ViewportToGroundWorldPosition(UIHelpers.InputPositionToViewportPoint(screen2));
                
                float dist = Vector3.Distance(InitialTouchDownPosition, screen2);
                if (dist > mPixelsBeforeNoClick)
                {
                    this.CanClick = false;
                }
                mCenterCameraRay.origin = pos2;
                
                float distance;
                mCenterCameraPlane.Raycast(mCenterCameraRay, out distance);

                mMode = ControlMode.Zooming;
                mCameraHasMoved = false;
            }
            else if (Input.GetMouseButtonDown(1) && mAllowPressThisFrame)
            {
                mMode = ControlMode.Zooming;
                mLastZoomPercent = mZoomPercent;
                mCameraHasMoved = false;
            }
        }
        else if (Input.GetMouseButtonDown(0) && mAllowPressThisFrame && !MouseRotateMode)
        {
            mDragLastMousePos = Input.mousePosition;
            mDragGroundSpot = ViewportToGroundWorldPosition(UIHelpers.InputPositionToViewportPoint(mDragLastMousePos));
            mMode = ControlMode.Scrolling;
            mCameraHasMoved = false;
        }
        else if (Input.GetMouseButtonDown(1) && mAllowPressThisFrame || (Input.GetMouseButtonDown(0) && mAllowPressThisFrame && MouseRotateMode))
        {
            mDragLastMousePos = Input.mousePosition;
            mDragGroundSpot = ViewportToGroundWorldPosition(UIHelpers.InputPositionToViewportPoint(mDragLastMousePos));
            mMode = ControlMode.Rotating;
            mCameraHasMoved = false;
        }

        if (mMode == ControlMode.Zooming)
        {
            // Zoom changes by ZoomSpeed per second; with 3 at 60 fps that is 0.05 per frame. Only
            // BoundsMode 0 limits it to 0..1, and other modes let it run past that range.
            if (Input.GetMouseButton(0))
            {
                if(mZoomPercent < 1 || PlayerPrefs.GetInt("BoundsMode") != 0)
                {
                    mZoomPercent += ZoomSpeed * Time.deltaTime;
                    if (PlayerPrefs.GetInt("BoundsMode") == 0)
                    {
                        mZoomPercent = Mathf.Clamp(mZoomPercent, 0f, 1f);
                    }
                    mCameraHasMoved = true;
                    mLastZoomPercent = mZoomPercent;
                    this.ApplyZoomBounds();
                }

            }
            if (Input.GetMouseButton(1))
            {
                if (mZoomPercent > 0 || PlayerPrefs.GetInt("BoundsMode") != 0)
                {
                    mZoomPercent -= ZoomSpeed * Time.deltaTime;
                    if (PlayerPrefs.GetInt("BoundsMode") == 0)
                    {
                        mZoomPercent = Mathf.Clamp(mZoomPercent, 0f, 1f);
                    }
                    mCameraHasMoved = true;
                    mLastZoomPercent = mZoomPercent;
                    this.ApplyZoomBounds();
                }

                mCameraHasMoved = true;
            }

            // Stores the result in CurrentFOV so Update's per-frame SetFOV keeps this zoom.
            float fov = MinimumFOV + (1.0f - mZoomPercent) * (MaximumFOV - MinimumFOV);
            SetFOV(fov);

            CurrentFOV = fov;
        }
        else if (mMode == ControlMode.Scrolling)
        {
            if (Input.GetMouseButtonDown(0))
            {
                mDragLastMousePos = Input.mousePosition;
                mDragGroundSpot = ViewportToGroundWorldPosition(UIHelpers.InputPositionToViewportPoint(mDragLastMousePos));
            }

            // Pans with the held button, then resamples the anchor against the moved camera.
            if (Input.GetMouseButton(0))
            {
                Vector3 mousePos = Input.mousePosition;
                UpdateCamera(mousePos, true);

                mDragLastMousePos = Input.mousePosition;
                mDragGroundSpot = ViewportToGroundWorldPosition(UIHelpers.InputPositionToViewportPoint(mDragLastMousePos));
            }
            // The release frame pans once more and arms inertia if the pointer moved more than 0.5
            // px since the last sample.
            if (Input.GetMouseButtonUp(0))
            {
                Vector3 mousePos = Input.mousePosition;
                float dist = Vector3.Distance(mDragLastMousePos, mousePos);

                UpdateCamera(mousePos, true);

                if (dist > 0.5)
                {
                    velocity = 1f;
                }

                mDragLastMousePos = Input.mousePosition;
                mDragGroundSpot = ViewportToGroundWorldPosition(UIHelpers.InputPositionToViewportPoint(mDragLastMousePos));
            }

        }
        else if(mMode == ControlMode.Rotating)
        {
            // Rotation follows horizontal movement since the previous sample, with the anchor
            // resampled after each step.
            if (Input.GetMouseButtonDown(1) || (MouseRotateMode && Input.GetMouseButtonDown(0)))
            {
                mDragLastMousePos = Input.mousePosition;
                mDragGroundSpot = ViewportToGroundWorldPosition(UIHelpers.InputPositionToViewportPoint(mDragLastMousePos));
            }
            if (Input.GetMouseButton(1) || (MouseRotateMode && Input.GetMouseButton(0)))
            {
                Vector3 mousePos = Input.mousePosition;
                UpdateCameraRotate(mousePos, true);

                mDragLastMousePos = Input.mousePosition;
                mDragGroundSpot = ViewportToGroundWorldPosition(UIHelpers.InputPositionToViewportPoint(mDragLastMousePos));
            }
            if (Input.GetMouseButtonUp(1) || (MouseRotateMode && Input.GetMouseButtonUp(0)))
            {
                Vector3 mousePos = Input.mousePosition;
                UpdateCameraRotate(mousePos, true);

                mDragLastMousePos = Input.mousePosition;
                mDragGroundSpot = ViewportToGroundWorldPosition(UIHelpers.InputPositionToViewportPoint(mDragLastMousePos));
            }
        }

        // Any release ends the gesture; the zoom bounds are re-applied only if a press was
        // permitted this frame.
        if (Input.GetMouseButtonUp(0) || Input.GetMouseButtonUp(1))
        {
            mMode = ControlMode.Default;
            if (mAllowPressThisFrame)
            {
                ApplyZoomBounds();
            }
        }

        // The permission lasts one frame and is cleared here whether or not it was used.
        mAllowPressThisFrame = false;
    }

    /// <summary>
    /// Pinch state captured when the second finger lands: both touches, their spacing and angle,
    /// and the zoom and heading at that moment.
    /// </summary>
    Touch InitialZoomTouchZero;
    Touch InitialZoomTouchOne;
    float InitialZoomDistance;
    float ZoomStartingPercent;
    float InitialZoomRotation;
    float ZoomStartingHeading;
    const float cZoomPercentPerInch = 0.25f;

    void UpdateTouch()
    {
        // Any touch takes control from the mouse; a frame without touches re-allows clicks.
        if (Input.touchCount > 0)
        {
            mMouseControl = false;
        }
        else
        {
            CanClick = true;
        }

        if (mMouseControl) { return; }

        if (Anvil.BuilderSim != null && Anvil.BuilderSim.QuestManager.DisableCameraMovement)
        {
            return;
        }

        // Two or more fingers never count as a click. A permitted second-finger landing starts
        // Zooming; either finger lifting ends it.
        if (Input.touchCount >= 2)
        {
            CanClick = false;
            Touch touchZero = Input.GetTouch(0);
            Touch touchOne = Input.GetTouch(1);

            if (touchOne.phase == TouchPhase.Began && mAllowPressThisFrame)
            {
                mMode = ControlMode.Zooming;
                InitialZoomTouchZero = touchZero;
                InitialZoomTouchOne = touchOne;
                mDragLastMousePos = (touchZero.position + touchOne.position) * 0.5f;
                mDragGroundSpot = ViewportToGroundWorldPosition(UIHelpers.InputPositionToViewportPoint(mDragLastMousePos));

                Vector2 diff = this.InitialZoomTouchZero.position - this.InitialZoomTouchOne.position;
                InitialZoomDistance = diff.magnitude;
                // Coincident touches have no defined direction, so the start angle falls back to
                // 0.
                if (InitialZoomDistance != 0)
                {
                    InitialZoomRotation = Mathf.Rad2Deg * Mathf.Atan2(diff.y, diff.x);
                }
                else
                {
                    InitialZoomRotation = 0;
                }


                ZoomStartingPercent = mZoomPercent;
                ZoomStartingHeading = HeadingOffset;

                Vector3 centerOfTouches = Vector2.Lerp(InitialZoomTouchZero.position, InitialZoomTouchOne.position, 0.5f);
                Vector3 pos2 = ViewportToGroundWorldPosition(UIHelpers.InputPositionToViewportPoint(centerOfTouches));

                mCenterCameraRay.origin = pos2;

                float distance;
                mCenterCameraPlane.Raycast(mCenterCameraRay, out distance);

                mCameraHasMoved = false;
            }
            else if (touchZero.phase == TouchPhase.Ended || touchOne.phase == TouchPhase.Ended)
            {
                mMode = ControlMode.Default;
            }
        }
        else if (Input.touchCount >= 1)
        {
            Touch touchZero = Input.GetTouch(0);

            // A permitted single-finger landing starts scrolling. A pinch left with one finger
            // drops to Default, so the remaining finger does not start a pan.
            if (touchZero.phase == TouchPhase.Began && mAllowPressThisFrame)
            {
                mDragLastMousePos = touchZero.position;
                mDragGroundSpot = ViewportToGroundWorldPosition(UIHelpers.InputPositionToViewportPoint(mDragLastMousePos));
                mMode = ControlMode.Scrolling;
                mCameraHasMoved = false;
            }
            else if (touchZero.phase == TouchPhase.Ended || mMode == ControlMode.Zooming)
            {
                mMode = ControlMode.Default;
            }
        }
        else
        {
            // With no touches the method returns early without clearing the press permission,
            // leaving it for UpdateMouse.
            mMode = ControlMode.Default;
            return;
        }


        if (mMode == ControlMode.Zooming)
        {
            Touch touchZero = Input.GetTouch(0);
            Touch touchOne = Input.GetTouch(1);

            // The pinch midpoint pans like a single pointer.
            Vector3 center = (touchZero.position + touchOne.position) * 0.5f;

            UpdateCamera(center);
            float CurrentDistance = (touchZero.position - touchOne.position).magnitude;

            mLastZoomPercent = mZoomPercent;
                // Zoom is recomputed from the gesture start rather than accumulated: start 0.4
                // with spread going from 200 to 300 px gives 0.4 + 100 * 0.0016 = 0.56.
                mZoomPercent = ZoomStartingPercent;
                mZoomPercent += (CurrentDistance - InitialZoomDistance) * TouchZoomScalar;
                mZoomPercent = Mathf.Clamp(mZoomPercent, 0f, 1f);
                CurrentFOV = MinimumFOV + (1.0f - mZoomPercent) * (MaximumFOV - MinimumFOV);
                SetFOV(CurrentFOV);

                Vector2 val = touchZero.position - touchOne.position;
                float rotation = Mathf.Rad2Deg * Mathf.Atan2(val.y, val.x);
                // In non-zero BoundsMode a twist turns the heading; DeltaAngle(current, initial)
                // is -30 for a 30° twist, so the heading becomes the start value + 24.
                if (PlayerPrefs.GetInt("BoundsMode") != 0)
                {
                    SetHeading(ZoomStartingHeading - (Mathf.DeltaAngle(rotation, InitialZoomRotation) * TouchRotationScalar), 0);
                }
                ApplyZoomBounds();
        }
        
        else if (mMode == ControlMode.Scrolling)
        {
            Touch touchZero = Input.GetTouch(0);
            if (touchZero.phase == TouchPhase.Began)
            {
                InitialTouchDownPosition = touchZero.position;
                mDragLastMousePos = touchZero.position;
                mDragGroundSpot = ViewportToGroundWorldPosition(UIHelpers.InputPositionToViewportPoint(mDragLastMousePos));
            }
            // Click suppression uses the total distance from the touch-down point, not the
            // per-frame step.
            if (touchZero.phase == TouchPhase.Moved)
            {
                Vector3 mousePos = touchZero.position;

                float dist = Vector3.Distance(InitialTouchDownPosition, touchZero.position);
                if (dist > mPixelsBeforeNoClick)
                {
                    CanClick = false;
                }

                UpdateCamera(mousePos);

                // Inertia is armed only when the finger moved more than 1 px this frame, so a
                // finger that stops before lifting does not glide.
                if(touchZero.deltaPosition.magnitude > 1) 
                { 
                    velocity = 1f;
                }
                else
                {
                    velocity = 0;
                }

                mDragLastMousePos = touchZero.position;
                mDragGroundSpot = ViewportToGroundWorldPosition(UIHelpers.InputPositionToViewportPoint(mDragLastMousePos));
            }
        }

        // The single-frame press permission ends here as it does in UpdateMouse.
        mAllowPressThisFrame = false;
    }
}
