/*
 * Drives one toaster popup: it slides in from a screen edge, shows a MessageData, counts down
 * while it sits in slot 0, then slides back out and destroys itself. GetToaster creates it
 * inactive, and the queue later calls SendToaster, which positions it by slot and starts the
 * slide-in tween. When the timer runs out, Update tweens it out and calls Deactivate. Deactivate
 * and OnClick both end by asking UIManager.ToasterInstance to shift higher slots up, while
 * DeactivateNoShifting skips that call.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ToasterMessage : MonoBehaviour
{
	public class MessageData
	{
		public string text;

		public string text2;

		public Sprite itemImage;

		public MessageType messageType;

		/// <summary>
		/// Seconds on screen, counted down by Update only while the toaster is in slot 0.
		/// </summary>
		public float lengthOfMessage = 2f;

		public ScreenSide side = ScreenSide.right;
	}

	public enum MessageType
	{
		textonly,
		textimage,
		textandsound,
		textimagesound
	}

	public enum ScreenSide
	{
		top,
		bottom,
		left,
		right
	}

	public TextMeshProUGUI MessageText;

	public TextMeshProUGUI MessageText2;

	public Image MessageImage;

	private MessageData mMessage;

	private Vector3 mStartPos;

	private Vector3 mEndPos;

	public static bool slotOneEmpty = false;

	public bool active;

	public bool finished;

	/// <summary>
	/// Rows still to move up; shiftUp uses one per call.
	/// </summary>
	public int mShift;

	public int mSlot;

	public GameObject CompleteImage;

	public void SendToaster(object messageData, int slot)
	{
		BFAudioManager.PlaySound("ui_slide_in");
		mShift = 0;
		mSlot = slot;
		mMessage = (MessageData)messageData;
		mStartPos = new Vector3(0f, 0f, 0f);
		mEndPos = new Vector3(0f, 0f, 0f);
		switch (mMessage.side)
		{
		case ScreenSide.top:
			// Top and bottom ignore slot and sit 65 units outside or inside the parent's edge,
			// centred horizontally.
			mStartPos = new Vector3(0f, ((RectTransform)base.transform.parent).rect.size.y / 2f + 65f, 0f);
			mEndPos = new Vector3(0f, ((RectTransform)base.transform.parent).rect.size.y / 2f - 65f, 0f);
			break;
		case ScreenSide.left:
			mStartPos = new Vector3(0 - ((RectTransform)base.transform.parent).rect.size.x / 2 - ((RectTransform)base.transform).rect.size.x / 2, ((RectTransform)base.transform.parent).rect.size.y / 2f - ((RectTransform)base.transform).rect.size.y / 2f - slot * ((RectTransform)base.transform).rect.size.y, 0f);
			mEndPos = new Vector3(0 - ((RectTransform)base.transform.parent).rect.size.x / 2 + ((RectTransform)base.transform).rect.size.x / 2, ((RectTransform)base.transform.parent).rect.size.y / 2f - ((RectTransform)base.transform).rect.size.y / 2f - slot * ((RectTransform)base.transform).rect.size.y, 0f);
			break;
		case ScreenSide.right:
			// Start x is half the parent width plus half the toaster width, just past the right
			// edge; end x subtracts that half width instead, so the toaster ends flush inside. y
			// steps down one toaster height per slot: a parent 1080 tall, a toaster 100 tall and
			// slot 1 give 540 - 50 - 100 = 390.
			mStartPos = new Vector3(((RectTransform)base.transform.parent).rect.size.x / 2f + base.transform.GetComponent<RectTransform>().rect.size.x / 2f, ((RectTransform)base.transform.parent).rect.size.y / 2f - ((RectTransform)base.transform).rect.size.y / 2f - slot * ((RectTransform)base.transform).rect.size.y, 0f);
			mEndPos = new Vector3(((RectTransform)base.transform.parent).rect.size.x / 2f - base.transform.GetComponent<RectTransform>().rect.size.x / 2f, ((RectTransform)base.transform.parent).rect.size.y / 2f - ((RectTransform)base.transform).rect.size.y / 2f - slot * ((RectTransform)base.transform).rect.size.y, 0f);
			break;
		case ScreenSide.bottom:
			mStartPos = new Vector3(0f, (0f - ((RectTransform)base.transform.parent).rect.size.y) / 2f - 65f, 0f);
			mEndPos = new Vector3(0f, (0f - ((RectTransform)base.transform.parent).rect.size.y) / 2f + 65f, 0f);
			break;
		default:
			// Any side value not listed uses the left-side positions.
			mStartPos = new Vector3(0 - ((RectTransform)base.transform.parent).rect.size.x / 2 - base.transform.GetComponent<RectTransform>().rect.size.x / 2, ((RectTransform)base.transform.parent).rect.size.y / 2f - ((RectTransform)base.transform).rect.size.y / 2f - slot * ((RectTransform)base.transform).rect.size.y, 0f);
			mEndPos = new Vector3(0 - ((RectTransform)base.transform.parent).rect.size.x / 2 + base.transform.GetComponent<RectTransform>().rect.size.x / 2, ((RectTransform)base.transform.parent).rect.size.y / 2f - ((RectTransform)base.transform).rect.size.y / 2f - slot * ((RectTransform)base.transform).rect.size.y, 0f);
			break;
		}
		base.gameObject.transform.localPosition = mStartPos;
		active = true;
		MessageText.text = mMessage.text;
		MessageText2.text = mMessage.text2;
		// CompleteImage is shown only when there is no second line of text.
		if (string.IsNullOrEmpty(mMessage.text2))
		{
			CompleteImage.SetActive(value: true);
		}
		else
		{
			CompleteImage.SetActive(value: false);
		}
		MessageImage.gameObject.SetActive(mMessage.itemImage != null);
		MessageText.gameObject.SetActive(value: true);
		base.gameObject.SetActive(value: true);
		// The slide-in starts after a 0.25 s delay and lasts 0.75 s.
		LeanTween.moveLocal(base.gameObject, mEndPos, 0.75f).setEase(LeanTweenType.easeOutBack).setDelay(0.25f);
		if ((bool)base.transform.parent.GetComponent<CanvasGroup>())
		{
			base.transform.parent.GetComponent<CanvasGroup>().interactable = true;
		}
	}

	public void RefreshToaster(object messageData)
	{
		// Rebinds the text and image without moving the toaster or replaying the sound, so a
		// toaster on screen updates in place.
		mMessage = (MessageData)messageData;
		active = true;
		MessageText.text = mMessage.text;
		MessageText2.text = mMessage.text2;
		if (string.IsNullOrEmpty(mMessage.text2))
		{
			CompleteImage.SetActive(value: true);
		}
		else
		{
			CompleteImage.SetActive(value: false);
		}
		MessageImage.gameObject.SetActive(mMessage.itemImage != null);
		MessageText.gameObject.SetActive(value: true);
		base.gameObject.SetActive(value: true);
	}

	public void shiftUp()
	{
		// Nothing moves when the toaster is already in slot 0 or has no shift pending. Both start
		// and end rise one toaster height, so a later slide-out leaves from the new row.
		if (!(base.gameObject == null) && mShift != 0 && mSlot != 0)
		{
			mShift--;
			mSlot--;
			mEndPos.y += ((RectTransform)base.transform).rect.size.y;
			mStartPos.y += ((RectTransform)base.transform).rect.size.y;
			LeanTween.move((RectTransform)base.gameObject.transform, mEndPos, 0.75f).setEase(LeanTweenType.easeOutBack);
		}
	}

	public int GetNewNumToasters()
	{
		// Number of rows that fit in the parent, truncated: 1080 / 100 gives 10.
		return (int)(((RectTransform)base.transform.parent).rect.size.y / ((RectTransform)base.transform).rect.size.y);
	}

	public static ToasterMessage GetToaster(EVVONEX.UX.RTS.RTSBaseModeUX baseModeUx, GameObject container)
	{
		GameObject toasterObject = Object.Instantiate(baseModeUx.ToasterMessagePrefab, container.transform.position, Quaternion.identity);
		toasterObject.GetComponent<RectTransform>().SetParent(container.GetComponent<RectTransform>(), worldPositionStays: false);
		ToasterMessage toaster = toasterObject.GetComponent<ToasterMessage>();
		// Left inactive so its Update does not run before SendToaster sets mMessage.
		toasterObject.SetActive(value: false);
		toaster.active = false;
		toaster.finished = false;
		return toaster;
	}

	private void Deactivate()
	{
		base.gameObject.SetActive(value: false);
		MessageText.gameObject.SetActive(value: false);
		base.gameObject.transform.SetParent(null);
		active = false;
		finished = true;
		slotOneEmpty = true;
		Object.Destroy(base.gameObject);
		// Reports the freed slot, so the manager lowers its active count and moves higher slots
		// up.
		UIManager.ToasterInstance.ShiftToastersAboveSlotX(mSlot);
	}

	public void DeactivateNoShifting()
	{
		base.gameObject.SetActive(value: false);
		MessageText.gameObject.SetActive(value: false);
		base.gameObject.transform.SetParent(null);
		active = false;
		finished = true;
		slotOneEmpty = true;
		Object.Destroy(base.gameObject);
	}

	public void OnClickGo()
	{
		OnClick();
	}

	public void OnClick()
	{
		// A click ends the display early with a faster 0.25 s slide-out. The teardown matches
		// Deactivate, except that slotOneEmpty is left unchanged.
		LeanTween.move((RectTransform)base.gameObject.transform, mStartPos, 0.25f).setOnComplete(delegate
		{
			base.gameObject.SetActive(value: false);
			MessageText.gameObject.SetActive(value: false);
			base.gameObject.transform.SetParent(null);
			active = false;
			finished = true;
			Object.Destroy(base.gameObject);
			UIManager.ToasterInstance.ShiftToastersAboveSlotX(mSlot);
		}).setEase(LeanTweenType.easeInBack);
	}

	private void Update()
	{
		if ((bool)base.transform.parent.GetComponent<CanvasGroup>())
		{
			base.transform.parent.GetComponent<CanvasGroup>().interactable = true;
		}
		// Toasters in lower slots keep their full time until they shift into slot 0.
		if (mSlot == 0)
		{
			mMessage.lengthOfMessage -= Time.deltaTime;
		}
		if (!(mMessage.lengthOfMessage <= 0f))
		{
			return;
		}
		finished = true;
		// After expiry this runs every frame. The tween check stops a second exit from starting
		// during the slide-out, and it holds the exit until a running slide-in has ended.
		if (!LeanTween.isTweening(base.gameObject))
		{
			LeanTween.move((RectTransform)base.gameObject.transform, mStartPos, 0.75f).setOnComplete(Deactivate).setEase(LeanTweenType.easeInBack);
			BFAudioManager.PlaySound("ui_slide_in");
		}
	}
}
