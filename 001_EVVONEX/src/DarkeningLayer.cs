/*
 * Darkens the screen with a full-screen image and draws a clone of one target UI object above it,
 * so the target looks lit while everything else is dimmed and blocked. HighlightItem, or the
 * simpler Highlight, fades the image in, turns on raycast blocking, clones the target under this
 * layer and rewires the clone's buttons. LateUpdate then copies the target's size, scale, position
 * and rotation onto the clone every frame, and it tears the highlight down once the target is
 * inactive. Unhighlight and UnhighlightLayer clear the image, destroy the clone and switch input
 * blocking back off. The static methods all act on the one layer held by
 * UIManager.Instance.DarkeningLayer, and a non-null HighlightedObject is what marks a highlight as
 * active.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Reflection;
using UnityEngine.EventSystems;
using EVVONEX.Anvil;

/// <summary>
/// Add in a Highlighted Object to replace a GameObject w/ another in a highlighted screen.
/// </summary>
public class DarkeningLayer : MonoBehaviour
{
	public CanvasGroup canvasGroup;
	/// <summary>
	/// The object shown through the darkening; LateUpdate follows it each frame and sets it to null
	/// once it is inactive in the hierarchy.
	/// </summary>
	public GameObject mTarget;
	/// <summary>
	/// Clone of mTarget parented under this layer; while it is non-null, HighlightItem and
	/// Highlight will not start another highlight.
	/// </summary>
	public GameObject HighlightedObject;
	/// <summary>
	/// Darkening image; its alpha is tweened up to show the layer and it is set to a fully
	/// transparent colour to hide it.
	/// </summary>
	public Image image;

	static UnityEngine.Events.UnityAction onclickAction;
	static UnityEngine.Events.UnityAction onexitHighlightAction;

	private void Start()
	{
	}
	/// <summary>
	/// LateUpdate runs after the frame's Update calls, so the clone picks up the target's layout as
	/// it stands for this frame.
	/// </summary>
	private void LateUpdate()
	{
		CanvasGroup cg = GetComponent<CanvasGroup>();
		bool bActive = true;
		if (HighlightedObject == null)
		{
			// interactable serves as a flag that teardown is still pending, so these writes happen
			// once rather than on every frame with no clone.
			if (cg.interactable)
			{
				image.color = new Color(0f, 0f, 0f, 0f);
				transform.parent.GetComponent<CanvasGroup>().interactable = false;
				transform.parent.GetComponent<CanvasGroup>().blocksRaycasts = false;
				cg.interactable = false;
				cg.blocksRaycasts = false;
			}
			return;
		}
		if (mTarget != null)
		{
			// A deactivated target ends the highlight; mTarget is dropped so that later frames
			// also see bActive false until the teardown below runs.
			if (!mTarget.activeInHierarchy)
			{
				bActive = false;
				mTarget = null;
			}
			else
			{
				HighlightedObject.GetComponent<RectTransform>().sizeDelta = mTarget.GetComponent<RectTransform>().sizeDelta;
				// This recursion copies the target's plain localScale through the clone hierarchy;
				// the root's localScale is then replaced by the ratio below.
				MatchScale(HighlightedObject.transform, mTarget.transform);
				// The clone is a child of this layer, so local scale = target world scale / layer
				// world scale gives it the target's world scale. For example, target lossyScale 2
				// under a layer at 0.5 gives localScale 4, and 4 × 0.5 = 2. A zero layer scale
				// component gives an infinite or NaN scale.
				HighlightedObject.transform.localScale = new Vector3(mTarget.transform.lossyScale.x / this.transform.lossyScale.x, mTarget.transform.lossyScale.y / this.transform.lossyScale.y, mTarget.transform.lossyScale.z / this.transform.lossyScale.z);
				// Position and rotation are set in world space, so they need no conversion through
				// the parent.
				HighlightedObject.transform.position = mTarget.transform.position;
				HighlightedObject.transform.rotation = mTarget.transform.rotation;
			}
		}
		else
		{
			bActive = false;
		}
		// Under a ScreenSpaceCamera top dialog the layer moves into that dialog, otherwise into
		// ArrowIndicators; SetParent with false keeps local values. Teardown runs only in the
		// second branch, so while such a dialog is on top the clone stays even after its target is
		// gone.
		if (UIManager.Instance.TopDialog != null && UIManager.Instance.TopDialog.GetComponent<Canvas>().renderMode == RenderMode.ScreenSpaceCamera)
		{
			UIManager.Instance.DarkeningLayer.transform.SetParent(UIManager.Instance.TopDialog.transform, false);
		}
		else
		{
			UIManager.Instance.DarkeningLayer.transform.SetParent(UIManager.Instance.ArrowIndicators.transform, false);
			if (!bActive)
			{
				image.color = new Color(0f, 0f, 0f, 0f);
				transform.parent.GetComponent<CanvasGroup>().interactable = false;
				transform.parent.GetComponent<CanvasGroup>().blocksRaycasts = false;
				cg.interactable = false;
				cg.blocksRaycasts = false;
				if (HighlightedObject != null)
				{
					Destroy(HighlightedObject);
					HighlightedObject = null;
				}
			}
		}
	}

	/// <summary>
	/// Static teardown for the shared layer: deactivating it stops LateUpdate. The layer is moved
	/// back under ArrowIndicators before the parent's canvas group is changed, so those flags land
	/// on ArrowIndicators. mTarget is left set; the next HighlightItem overwrites it.
	/// </summary>
	public static void Unhighlight()
	{
		UIManager.Instance.DarkeningLayer.image.color = new Color(0f, 0f, 0f, 0f);
		UIManager.Instance.DarkeningLayer.gameObject.SetActive(false);
		if (UIManager.Instance.DarkeningLayer.HighlightedObject != null)
		{
			Destroy(UIManager.Instance.DarkeningLayer.HighlightedObject);
			UIManager.Instance.DarkeningLayer.HighlightedObject = null;
		}
		UIManager.Instance.DarkeningLayer.transform.SetParent(UIManager.Instance.ArrowIndicators.transform, false);
		UIManager.Instance.DarkeningLayer.transform.parent.GetComponent<CanvasGroup>().interactable = false;
		UIManager.Instance.DarkeningLayer.transform.parent.GetComponent<CanvasGroup>().blocksRaycasts = false;
		UIManager.Instance.DarkeningLayer.GetComponent<CanvasGroup>().interactable = false;
		UIManager.Instance.DarkeningLayer.GetComponent<CanvasGroup>().blocksRaycasts = false;
	}

	/// <summary>
	/// Copies localScale and recurses by child index, so both hierarchies must have the same shape;
	/// clone.GetChild throws if the clone has fewer children than the target. A fresh Instantiate
	/// copy meets this.
	/// </summary>
	public static void MatchScale(Transform clone, Transform target)
	{
		clone.localScale = target.localScale;
		for (int i = 0; i < target.childCount; i++)
		{
			MatchScale(clone.GetChild(i), target.GetChild(i));
		}
	}

	/// <summary>
	/// Starts a highlight only if target is non-null and none is active; otherwise it just
	/// reparents the layer. Clicking a rewired clone button runs the original button's event and
	/// then Unhighlight, which closes the highlight.
	/// </summary>
	public static void HighlightItem(GameObject target, float DarkenValue = 0.5f, string waitForDialog = "", string selectedObject = "")
	{
		if (target != null && UIManager.Instance.DarkeningLayer.HighlightedObject == null)
		{
			// Fades the image alpha to DarkenValue over 0.25 seconds; enabling both canvas groups
			// makes the layer swallow clicks meant for what lies beneath it.
			LeanTween.alpha(UIManager.Instance.DarkeningLayer.image.GetComponent<RectTransform>(), DarkenValue, 0.25f);
			UIManager.Instance.DarkeningLayer.transform.parent.GetComponent<CanvasGroup>().interactable = true;
			UIManager.Instance.DarkeningLayer.transform.parent.GetComponent<CanvasGroup>().blocksRaycasts = true;

			UIManager.Instance.DarkeningLayer.GetComponent<CanvasGroup>().interactable = true;
			UIManager.Instance.DarkeningLayer.GetComponent<CanvasGroup>().blocksRaycasts = true;


			UIManager.Instance.DarkeningLayer.gameObject.SetActive(true);

			GameObject HighlightedObjectLocal = GameObject.Instantiate(target);
			// worldPositionStays true keeps the clone where the target is in world space while it
			// moves under the layer.
			HighlightedObjectLocal.transform.SetParent(UIManager.Instance.DarkeningLayer.transform, true);
			MatchScale(HighlightedObjectLocal.transform, target.transform);

			HighlightedObjectLocal.GetComponent<RectTransform>().sizeDelta = target.GetComponent<RectTransform>().sizeDelta;
			HighlightedObjectLocal.transform.localScale = new Vector3(target.transform.lossyScale.x / UIManager.Instance.DarkeningLayer.transform.lossyScale.x, target.transform.lossyScale.y / UIManager.Instance.DarkeningLayer.transform.lossyScale.y, target.transform.lossyScale.z / UIManager.Instance.DarkeningLayer.transform.lossyScale.z);
			HighlightedObjectLocal.transform.position = target.transform.position;
			HighlightedObjectLocal.transform.rotation = target.transform.rotation;

			if (HighlightedObjectLocal.GetComponent<BFButton>())
			{
				BFButton HOset = target.GetComponent<BFButton>();
				// The clone gets a fresh event that runs the original's, so the original keeps its listeners.
				HighlightedObjectLocal.GetComponent<BFButton>().onClick = new Button.ButtonClickedEvent();
				// When the first persistent listener's target object has target's name, its
				// parameterless method is found by name through reflection and also called on the
				// clone's own component of that type. GetMethod returns null when no such overload
				// exists, and the call is then skipped.
				if (HOset.onClick.GetPersistentEventCount() > 0 && HOset.onClick.GetPersistentTarget(0).name.Equals(target.name))
				{
					System.Type type = HOset.onClick.GetPersistentTarget(0).GetType();
					MethodInfo mi = type.GetMethod(HOset.onClick.GetPersistentMethodName(0), new Type[] {  });
					UnityEngine.Events.UnityAction action = () =>
					{
						HOset.onClick.Invoke();
						// Unity's == null is true for a destroyed object, so if the original's
						// listeners already removed the clone, the reflected call is skipped.
						if (HighlightedObjectLocal != null)
						{
							if (mi != null)
							{
								mi.Invoke(HighlightedObjectLocal.GetComponent(type), null);
							}
						}
						DarkeningLayer.Unhighlight();
					};
					HighlightedObjectLocal.GetComponent<BFButton>().onClick.RemoveAllListeners();
					HighlightedObjectLocal.GetComponent<BFButton>().onClick.AddListener(action);
				}
				else
				{
					UnityEngine.Events.UnityAction action = () =>
					{
						HOset.onClick.Invoke();
						DarkeningLayer.Unhighlight();
					};
					HighlightedObjectLocal.GetComponent<BFButton>().onClick.RemoveAllListeners();
					HighlightedObjectLocal.GetComponent<BFButton>().onClick.AddListener(action);
				}
				// Instantiate gives the copy a new name, so the target's name is put back; the
				// child lookups below go by name.
				HighlightedObjectLocal.name = target.name;
				HighlightedObjectLocal.GetComponent<BFButton>().ParentDialogName = target.GetComponent<BFButton>().GetParentDialogName();
			}

			//Remove any animations on the buttons to make it easier to see the highlights.
			if (HighlightedObjectLocal.GetComponent<Animator>())
			{
				HighlightedObjectLocal.GetComponent<Animator>().enabled = false;
			}

			// The true argument includes inactive children, so hidden buttons are rewired as well.
			BFButton[] ListOfButtons = HighlightedObjectLocal.GetComponentsInChildren<BFButton>(true);

			for (int i = 0; i < ListOfButtons.Length; i++)
			{

				if (target.transform.Find(ListOfButtons[i].name, true) != null)
				{
					// A fresh event on the clone's child runs the original child's event, then Unhighlight.
					BFButton original = target.transform.Find(ListOfButtons[i].name, true).GetComponent<BFButton>();
					ListOfButtons[i].GetComponent<BFButton>().onClick = new Button.ButtonClickedEvent();
					ListOfButtons[i].GetComponent<BFButton>().onClick.AddListener(() =>
					{
						original.onClick.Invoke();
						DarkeningLayer.Unhighlight();
					});
					ListOfButtons[i].GetComponent<BFButton>().ParentDialogName = target.transform.Find(ListOfButtons[i].name, true).GetComponent<BFButton>().GetParentDialogName();
				}
			}

			// These fields are set last; a non-null HighlightedObject lets LateUpdate start
			// tracking and blocks new highlights.
			UIManager.Instance.DarkeningLayer.mTarget = target;
			UIManager.Instance.DarkeningLayer.HighlightedObject = HighlightedObjectLocal;

		}
		// With no top dialog the layer keeps its current parent.
		if (UIManager.Instance.TopDialog != null)
		{
			if (UIManager.Instance.TopDialog.GetComponent<Canvas>().renderMode == RenderMode.ScreenSpaceCamera)
			{
				UIManager.Instance.DarkeningLayer.transform.SetParent(UIManager.Instance.TopDialog.transform, false);
			}
			else
			{
				UIManager.Instance.DarkeningLayer.transform.SetParent(UIManager.Instance.ArrowIndicators.transform, false);
			}
		}
	}

	/// <summary>
	/// Instance variant with fixed 0.5 darkness: the clone and its child buttons get the very same
	/// onClick event objects as the originals, so a click runs the original listeners but does not
	/// end the highlight. Only this layer's canvas group is enabled, Find searches direct children
	/// of target only, and MatchScale is not applied.
	/// </summary>
	public void Highlight(GameObject target)
	{
		if (target != null && HighlightedObject == null)
		{
			LeanTween.alpha(image.GetComponent<RectTransform>(), 0.5f, 0.25f);
			GetComponent<CanvasGroup>().interactable = true;
			GetComponent<CanvasGroup>().blocksRaycasts = true;

			GameObject HighlightedObjectLocal = GameObject.Instantiate(target);
			HighlightedObjectLocal.transform.SetParent(transform, true);

			HighlightedObjectLocal.GetComponent<RectTransform>().sizeDelta = target.GetComponent<RectTransform>().sizeDelta;
			HighlightedObjectLocal.transform.localScale = new Vector3(target.transform.lossyScale.x / transform.lossyScale.x, target.transform.lossyScale.y / transform.lossyScale.y, target.transform.lossyScale.z / transform.lossyScale.z);
			HighlightedObjectLocal.transform.position = target.transform.position;
			HighlightedObjectLocal.transform.rotation = target.transform.rotation;

			if (HighlightedObjectLocal.GetComponent<BFButton>())
			{
				HighlightedObjectLocal.GetComponent<BFButton>().onClick = target.GetComponent<BFButton>().onClick;
				HighlightedObjectLocal.name = target.name;
				HighlightedObjectLocal.GetComponent<BFButton>().ParentDialogName = target.GetComponent<BFButton>().GetParentDialogName();
			}

			BFButton[] ListOfButtons = HighlightedObjectLocal.GetComponentsInChildren<BFButton>(true);

			for (int i = 0; i < ListOfButtons.Length; i++)
			{
				if (target.transform.Find(ListOfButtons[i].name) != null)
				{
					ListOfButtons[i].onClick = target.transform.Find(ListOfButtons[i].name).GetComponent<BFButton>().onClick;
					ListOfButtons[i].GetComponent<BFButton>().ParentDialogName = target.transform.Find(ListOfButtons[i].name).GetComponent<BFButton>().GetParentDialogName();
				}
			}

			mTarget = target;
			HighlightedObject = HighlightedObjectLocal;
		}
		if (UIManager.Instance.TopDialog.GetComponent<Canvas>().renderMode == RenderMode.ScreenSpaceCamera)
		{
			transform.SetParent(UIManager.Instance.TopDialog.transform, false);
		}
		else
		{
			transform.SetParent(UIManager.Instance.ArrowIndicators.transform, false);
		}
	}

	/// <summary>
	/// Resets this layer without deactivating it or touching its parent's canvas group, and it
	/// clears mTarget, unlike Unhighlight.
	/// </summary>
	public void UnhighlightLayer()
	{
		image.color = new Color(0f, 0f, 0f, 0f);
		transform.SetParent(UIManager.Instance.ArrowIndicators.transform, false);
		if (HighlightedObject != null)
		{
			Destroy(HighlightedObject);
			HighlightedObject = null;
		}
		mTarget = null;
		GetComponent<CanvasGroup>().interactable = false;
		GetComponent<CanvasGroup>().blocksRaycasts = false;
	}

}
