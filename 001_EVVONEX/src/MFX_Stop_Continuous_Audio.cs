/*
 * On state entry, finds the nearest RTSBaseObjectVisual above the animator and fades out its UX
 * object's continuous audio; it does nothing if either object is missing.
 */
using UnityEngine;
using EVVONEX.UX.RTS;

public class MFX_Stop_Continuous_Audio : StateMachineBehaviour
{
	public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{	
		RTSBaseObjectVisual visual = animator.GetComponentInParent<RTSBaseObjectVisual>();
		if (visual != null) {
			EVVONEX.UX.RTS.RTSBaseObjectUX ux = visual.UXObject;
			if (ux != null) {
				ux.FadeOutContinuousAudio();
			}
		}
	}
}
