/*
 * Holds the settings for one cutscene camera stop: target field of view, tween timing and easing,
 * how to return, and post-processing switch style. On start it finds the camera it drives and
 * deactivates that camera's object. If no camera is assigned, it searches this object and its
 * children, including inactive ones.
 */
using UnityEngine;
using EVVONEX.UX.RTS;

public class CameraCutsceneNode : MonoBehaviour
{
	public float TimeToGetTo;
	public RTSBaseObjectUX buildingToMoveOver;
	public enum ReturnType
	{
		JumpBackToOriginal,
		MoveOverBuilding,
		SlideBackToOriginal,
	};
	public enum PostProcessingStyle
	{
		CutTo,
		TweenTo
	};
	public ReturnType HowToReturn;
    public float TimeToReturn;
    public Transform LookAtPoint;
    public bool UseLookAt;
    public Camera AssociatedCamera;
    public float FOVToGetTo = 17.0f;
    public LeanTweenType TypeofTween = LeanTweenType.easeInOutQuad;
    public LeanTweenType ReturnTweenType = LeanTweenType.easeInOutQuad;
    public float DelayBeforeReturning = 5.0f;
    public PostProcessingStyle PostProcessingSwitchType;
    public PostProcessingStyle ReturnPostProcessingStyle = PostProcessingStyle.TweenTo;

	// Use this for initialization
	void Start ()
	{
		if( AssociatedCamera == null
			&& GetComponentsInChildren<Camera>( true ).Length > 0 )
		{
			// The first camera found is taken, which may be one on this object itself.
			AssociatedCamera = GetComponentsInChildren<Camera>( true )[0];
		}

		if( AssociatedCamera != null )
		{
			AssociatedCamera.gameObject.SetActive( false );
		}
	}
	
	// Update is called once per frame
	void Update ()
	{
	
	}
}
