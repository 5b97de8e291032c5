/*
 * Points an animated arrow at a UI element or 3D object and fades it in or out as conditions
 * change. AddArrowIndicator fades out every existing arrow, loads the arrow prefab asynchronously,
 * and fills in the new instance's fields inside the load callback. Update then moves the arrow
 * with its target each frame. It shows the arrow only when a named dialog has appeared, a matching
 * object is selected in build mode, and the target is active. Arrows sit under the shared arrow
 * canvas or under a camera-space top dialog, so the removal methods search both places.
 */
using EVVONEX;
using EVVONEX.UX;
using EVVONEX.Anvil;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.UX.RTS;

using System;
using UnityEngine;
using UnityEngine.UI;

public class ArrowIndicator : MonoBehaviour
{
	/// <summary>
	/// Assigned in the load callback and used only for 3D targets, where Update writes the computed
	/// position into it.
	/// </summary>
	RectTransform mRectTransform;
	/// <summary>
	/// Stays null until the prefab load finishes, so Update does nothing before then.
	/// </summary>
	GameObject mTarget;

	/// <summary>
	/// Added to the target's position each frame for non-3D targets.
	/// </summary>
	Vector3 mOffset;
	/// <summary>
	/// Ensures repeated removal requests schedule only one fade and one destroy.
	/// </summary>
	bool mDeleting;
	/// <summary>
	/// While non-empty, keeps the arrow hidden until the top dialog's name contains this text.
	/// </summary>
	string mWaitForDialog = string.Empty;
	string mSelectedObject = string.Empty;
	bool mIs3d;
	/// <summary>
	/// Lets Update start a fade only when visibility changes, not on every frame.
	/// </summary>
	bool mVisible;
	/// <summary>
	/// When true, a hide condition removes the arrow instead of fading it temporarily.
	/// </summary>
	bool isShowMe;

	public static ProtoQuest QuestToResetOnNonarrowedClick = null; 

	void Start()
	{
		Image arrow = GetComponentInChildren<Image>();
		// New arrows start transparent; either AddArrowIndicator or Update fades them in.
		arrow.canvasRenderer.SetAlpha(0);
	}

	void Update()
	{
		if (mTarget != null)
		{
			bool shouldBeVisible = true;

			if (!string.IsNullOrEmpty(mWaitForDialog))
			{
				if (UIManager.Instance.TopDialog != null && UIManager.Instance.TopDialog.name.Contains(mWaitForDialog))
				{
					shouldBeVisible = true;
					// Cleared once the dialog is seen, so closing that dialog later does not hide
					// the arrow again.
					mWaitForDialog = null;
				}
				else shouldBeVisible = false;
			}

			if (!string.IsNullOrEmpty(mSelectedObject))
			{
				// This check applies only when the active UX is build mode; elsewhere the earlier
				// result stands.
				RTSBuildModeUX buildModeUX = Anvil.ActiveUX as RTSBuildModeUX;
				if (buildModeUX != null)
				{
					if (buildModeUX.mSelectedObject == null) shouldBeVisible = false;
					else if (buildModeUX.mSelectedObject.Proto.Name.Contains(mSelectedObject)) shouldBeVisible = true;
					else shouldBeVisible = false;
				}
			}

			if (mTarget != null && !mTarget.activeInHierarchy)
			{
				shouldBeVisible = false;
			}

			if (shouldBeVisible && !mVisible)
			{
				Image arrow = GetComponentInChildren<Image>();
				arrow.CrossFadeAlpha(1.0f, 0.5f, false);

				mVisible = true;
			}
			else if (!shouldBeVisible && mVisible)
			{
				Image arrow = GetComponentInChildren<Image>();
				if (!isShowMe)
				{
					arrow.CrossFadeAlpha(0.0f, 0.5f, false);
					mVisible = false;
				}
				else
				{
					// Fades out and destroys every arrow on this target, including this one.
					RemoveArrowIndicator(mTarget);
				}
			}

			if (mIs3d)
			{
				BuilderTerrain terrainVisual = Anvil.ActiveUX.TerrainVisual;
				if (terrainVisual != null && mTarget != null && transform != null)
				{
					// Recomputed every frame from the active terrain camera with a (0, 70) offset,
					// so the arrow follows the object as the camera moves.
					Vector3 pos = UIHelpers.PositionOffsetFromGameObject(terrainVisual.ActiveCamera, mTarget, transform, new Vector3(0.0f, 70.0f));
					mRectTransform.position = pos;
				}
			}
			else
			{
				gameObject.transform.position = mTarget.transform.position + mOffset;
			}
		}
	}

	/// <summary>
	/// The angle rotates the arrow about Z. The method does nothing if an arrow on the shared
	/// canvas already targets this object.
	/// </summary>
	public static void AddArrowIndicator(GameObject target, float angle, Vector3 offset = default(Vector3), string waitForDialog = "", string selectedObject = "", bool isShowMe = false, ProtoQuest resetQuestOnOther = null)
	{
		var arrowCanvas = UIManager.Instance.ArrowIndicators;
		var arrowIndicators = arrowCanvas.gameObject.GetComponentsInChildren<ArrowIndicator>(true);
		foreach (var arrowIndicator in arrowIndicators)
		{
			if (arrowIndicator.mTarget == target)
			{
				// Target already has arrow, do nothing
				return;
			}
		}

		// Remove arrows targeting anything else
		RemoveAllArrowIndicators();

		// Arrow indicator for a 3d object has no rect transform
		bool is3d = target.GetComponent<RectTransform>() == null;

		// Set before the asynchronous load, so it takes effect even if the load fails.
		QuestToResetOnNonarrowedClick = resetQuestOnOther;

		UxManager.DefaultAssetCache.LoadAsset<GameObject>("UI/Widgets/ArrowIndicator", UIManager.Instance, (asset) =>
		{
			// The callback may run later, after the target has been destroyed.
			if (target != null && asset != null)
			{
				GameObject usedResources = GameObject.Instantiate(asset);
				usedResources.transform.rotation = Quaternion.Euler(0, 0, angle);
				usedResources.transform.position = target.transform.position;

				// Doubles the arrow's size on screens above 200 DPI.
				if (Anvil.ScreenDpi > 200)
				{
					usedResources.transform.localScale = new Vector3(2, 2, 2);
				}

				// Need to set target before emptyrtswatcher updates
				ArrowIndicator arrow = usedResources.GetComponent<ArrowIndicator>();
				arrow.mTarget = target;
				arrow.mRectTransform = arrow.GetComponent<RectTransform>();
				arrow.mOffset = offset;
				arrow.mIs3d = is3d;
				arrow.mWaitForDialog = waitForDialog;
				arrow.mSelectedObject = selectedObject;
				arrow.isShowMe = isShowMe;

				// An arrow that waits for a dialog stays at zero alpha from Start until Update
				// sees the dialog.
				if (String.IsNullOrEmpty(arrow.mWaitForDialog))
				{
					Image arrowImage = arrow.GetComponentInChildren<Image>();
					arrowImage.CrossFadeAlpha(1.0f, 0.5f, false);
				}

				// A camera-space top dialog becomes the parent so the arrow renders with it, and
				// the arrow copies the target's local scale.
				if (UIManager.Instance.TopDialog != null && UIManager.Instance.TopDialog.GetComponent<Canvas>().renderMode == RenderMode.ScreenSpaceCamera)
				{
					arrow.transform.SetParent(UIManager.Instance.TopDialog.transform, false);
					arrow.transform.localScale = target.transform.localScale;
				}
				else
				{
					arrow.transform.SetParent(arrowCanvas.transform, false);
				}

	            // auto scroll to specified target if in campaignMenu
	            var campaignMenu = UIManager.Instance.GetTopDialog<CampaignMenu>();
		        if (campaignMenu != null)
		        {
					var scroll = campaignMenu.CampaignScrollRect;

					if (scroll != null && arrow.mTarget.transform.parent != null)
					{
						int newChildIndex = arrow.mTarget.transform.GetSiblingIndex();
						int childCount = arrow.mTarget.transform.parent.transform.childCount;
						// For example, sibling index 2 of 5 children gives (2+1)/5 = 0.6, and the
						// last child gives 1.0; the scroll eases there over one second.
						float normalized = (float)(newChildIndex + 1)/ childCount;
						LeanTween.value(scroll.gameObject, scroll.horizontalNormalizedPosition, normalized, 1).setEase(LeanTweenType.easeInOutCirc).setOnUpdate((float val) =>
						{
							scroll.horizontalNormalizedPosition = val;
						});
					}
		        }
			}
		});
	}

	void FadeOut()
	{
		if (mDeleting)
		{
			return;
		}

		mDeleting = true;
		Image arrow = GetComponentInChildren<Image>();
		arrow.CrossFadeAlpha(0.0f, 0.5f, false);

		// Destroys the arrow after one second, which outlasts the 0.5-second fade.
		LeanTween.delayedCall(1.0f, delegate(object obj)
		{
			Destroy(gameObject);
		});

		QuestToResetOnNonarrowedClick = null;
	}

	/// <summary>
	/// Also returns true when an arrow's target is a direct child of the given object. Only the
	/// shared canvas is searched.
	/// </summary>
	public static bool DoesObjectHaveArrow(GameObject target)
	{
		var arrowCanvas = UIManager.Instance.ArrowIndicators;
		var arrowIndicators = arrowCanvas.gameObject.GetComponentsInChildren<ArrowIndicator>(true);
		foreach (var arrowIndicator in arrowIndicators)
		{
			if (arrowIndicator.mTarget == target)
			{
				return true;
			}
			else if (arrowIndicator.mTarget != null && arrowIndicator.mTarget.transform.parent != null && arrowIndicator.mTarget.transform.parent.gameObject == target)
			{
				return true;
			}
		}
		return false;
	}

	public static void RemoveArrowIndicator(GameObject target)
	{
		// Remove in non-modal list
		var arrowCanvas = UIManager.Instance.ArrowIndicators;
		var arrowIndicators = arrowCanvas.gameObject.GetComponentsInChildren<ArrowIndicator>(true);
		foreach (var arrowIndicator in arrowIndicators)
		{
			if (arrowIndicator.mTarget == target)
			{
				arrowIndicator.FadeOut();
			}
		}

		// Also remove from modal list
		if (UIManager.Instance.TopDialog != null)
		{
			arrowCanvas = UIManager.Instance.TopDialog.GetComponent<Canvas>();

			arrowIndicators = arrowCanvas.gameObject.GetComponentsInChildren<ArrowIndicator>(true);
			foreach (var arrowIndicator in arrowIndicators)
			{
				if (arrowIndicator.mTarget == target)
				{
					arrowIndicator.FadeOut();
				}
			}
		}
	}

	public static void RemoveAllArrowIndicators()
	{
		var arrowCanvas = UIManager.Instance.ArrowIndicators;
		var arrowIndicators = arrowCanvas.gameObject.GetComponentsInChildren<ArrowIndicator>(true);
		foreach (var arrowIndicator in arrowIndicators)
		{
			arrowIndicator.FadeOut();
		}

		// Also remove from modal list
		if (UIManager.Instance.TopDialog != null)
		{
			arrowCanvas = UIManager.Instance.TopDialog.GetComponent<Canvas>();

			arrowIndicators = arrowCanvas.gameObject.GetComponentsInChildren<ArrowIndicator>(true);
			foreach (var arrowIndicator in arrowIndicators)
			{
				arrowIndicator.FadeOut();
			}
		}
	}
}
