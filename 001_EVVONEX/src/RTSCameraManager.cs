/*
 * Drives a source camera through an ordered list of nodes. For each node it either snaps to the
 * node's transform and field of view or tweens there with LeanTween over the node's tween time.
 * Update polls the inspector flags StepForward, StepBack and PlayOnce and clears them. While
 * playing, completion of the position tween triggers the next step. Passing the last node stops
 * playback and returns to node 0.
 */
using UnityEngine;
using System.Collections.Generic;

public class RTSCameraManager : MonoBehaviour
{
	public Camera SourceCamera;
	public List<RTSCameraNode> Nodes;

	protected Transform mOriginalTransform;
	protected float mOriginalFov;
	protected int mCurrentNodeIdx;
	protected bool mPlaying = false;
	protected int mReferenceTween = -1;
	public bool StepForward;
	public bool StepBack;
	public bool PlayOnce;
	// Use this for initialization
	void Start()
	{
		if( SourceCamera != null )
		{
			mOriginalTransform = SourceCamera.gameObject.transform;
			mOriginalFov = SourceCamera.fieldOfView;
		}

	}

	/// <summary>
	/// Snaps position, rotation and scale; with useFov the node needs a Camera component whose
	/// field of view is copied.
	/// </summary>
	void SetProperties( int nodeIdx, bool useFov = true )
	{
		Transform localTransform = SourceCamera.gameObject.transform;
		Transform nodeTransform = Nodes[nodeIdx].gameObject.transform;

		localTransform.position = nodeTransform.position;

		localTransform.rotation = nodeTransform.rotation;

		localTransform.localScale = nodeTransform.localScale;
		if( useFov )
		{
			SourceCamera.fieldOfView = Nodes[nodeIdx].GetComponent<Camera>().fieldOfView;
		}

	}
	void UpdateFov( float val )
	{
		SourceCamera.fieldOfView = val;
	}
	void TweenToNode( RTSCameraNode node )
	{
		// Detaching OnComplete from the previous position tween keeps an interrupted tween from
		// advancing playback again.
		if( mReferenceTween != -1 )
		{
			LTDescr oldDescr = LeanTween.description(mReferenceTween);

			if( oldDescr != null )
			{
				oldDescr.onComplete -= OnComplete;
			}
		}
		// All three tweens share the node's time and easing, so they finish together; only this id
		// is kept to carry the callback.
		mReferenceTween = LeanTween.move( SourceCamera.gameObject, node.gameObject.transform.position, node.TweenTime ).setEase( LeanTweenType.easeInOutQuad ).id;
		LeanTween.rotate( SourceCamera.gameObject, node.gameObject.transform.eulerAngles, node.TweenTime ).setEase( LeanTweenType.easeInOutQuad );
		LeanTween.value( SourceCamera.gameObject, UpdateFov, SourceCamera.fieldOfView, node.GetComponent<Camera>().fieldOfView, node.TweenTime ).setEase( LeanTweenType.easeInOutQuad );

		var newDescr = LeanTween.description( mReferenceTween );
		newDescr.onComplete += OnComplete;

	}
	void PrevNode( bool instant = false )
	{
		mCurrentNodeIdx--;
		if( mCurrentNodeIdx < 0 )
		{
			// Stepping back from node 0 wraps to the last node.
			mCurrentNodeIdx = Nodes.Count - 1;
		}

		RTSCameraNode node = Nodes[mCurrentNodeIdx];

		if( node.TweenTime == 0 )
		{
			instant = true;
		}

		if( instant )
		{
			SetProperties( mCurrentNodeIdx );
			if( mPlaying )
			{
				NextNode();
			}
		}
		else
		{
			TweenToNode( node );
		}



	}
	void NextNode( bool instant = false )
	{
		mCurrentNodeIdx++;
		// PlayOnce starts at index 0 and steps first, so with three nodes the order is 1, 2, then
		// 0, where playback stops.
		if( mCurrentNodeIdx >= Nodes.Count )
		{
			mPlaying = false;
			mCurrentNodeIdx = 0;
		}

		RTSCameraNode node = Nodes[mCurrentNodeIdx];

		if( node.TweenTime == 0 )
		{
			instant = true;
		}

		// A zero tween time forces a snap; while playing this recurses straight into NextNode, so
		// zero-time nodes are passed in one frame.
		if( instant )
		{
			SetProperties( mCurrentNodeIdx );
			if( mPlaying )
			{
				NextNode();
			}
		}
		else
		{
			TweenToNode( node );
		}



	}

	void OnComplete()
	{
		// Manual steps leave mPlaying false, so their tweens end without advancing further.
		if( mPlaying )
		{
			if( mReferenceTween != -1 )
			{
				LTDescr oldTween = LeanTween.description(mReferenceTween);

				if( oldTween != null )
				{
					oldTween.onComplete -= OnComplete;
				}
			}


			NextNode();
		}
	}

	void OnGUI()
	{

	}
	// Update is called once per frame
	void Update()
	{
		if( StepForward )
		{
			// Clearing each flag before acting makes one inspector toggle cause exactly one step.
			StepForward = false;
			NextNode();
		}
		if( StepBack )
		{
			StepBack = false;
			PrevNode();
		}
		if( PlayOnce )
		{
			PlayOnce = false;
			mCurrentNodeIdx = 0;
			mPlaying = true;
			NextNode();
		}

	}
}
