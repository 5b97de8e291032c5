/*
 * Shows a quest dialog panel that fades and slides in and later out again, placed by the quest's
 * DialogToShowOnActivation settings. Setup fills the message, shows the left or right image and
 * leaves the panel transparent. Show anchors the panel from the values row chosen by Location,
 * then tweens alpha from 0 to 1 while sliding by an offset from the AnimateFrom row. Hide plays
 * the reverse with the AnimateOutTo row and calls the base Hide when done. Show reads mState
 * without a check, so Setup must run first.
 */
using System;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class QuestToaster : DialogBase
{
	public class SetupState
	{
		public ProtoQuest protoQuest;
	}

	public RectTransform VisiblePanel;

	public TextMeshProUGUI Message;

	public Image QuestImageLeft;

	public Image QuestImageRight;

	public bool TouchToDismiss = true;

	/// <summary>
	/// Kept from Setup for Show and Hide, which read the quest's dialog settings from it on every
	/// call.
	/// </summary>
	private SetupState mState;

	/// <summary>
	/// Rows are indexed by a DialogLocations value cast to int. Columns 0 and 1 are an anchor x and
	/// y (0, 0.5 or 1) and columns 2 and 3 are offsets; a Location row places the panel, while an
	/// AnimateFrom or AnimateOutTo row gives the slide offset.
	/// </summary>
	private static float[,] values = new float[9, 4]
	{
		{
			0f,
			0f,
			40f,
			20f
		},
		{
			0.5f,
			0f,
			0f,
			20f
		},
		{
			1f,
			0f,
			-40f,
			20f
		},
		{
			0f,
			0.5f,
			40f,
			50f
		},
		{
			0.5f,
			0.5f,
			0f,
			50f
		},
		{
			1f,
			0.5f,
			-40f,
			50f
		},
		{
			0f,
			1f,
			40f,
			-30f
		},
		{
			0.5f,
			1f,
			0f,
			-30f
		},
		{
			1f,
			1f,
			-40f,
			-30f
		}
	};

	public override void Setup(object state, Action callback)
	{
		// A state of any other type becomes null through the as cast.
		Setup(state as SetupState, callback);
	}

	private void Setup(SetupState state, Action callback)
	{
		if (state != null && state.protoQuest != null)
		{
			TouchToDismiss = state.protoQuest.DialogToShowOnActivation.TouchToDismiss;
			if (Message != null)
			{
				Message.text = state.protoQuest.DialogToShowOnActivation.Action;
			}
			// Starting transparent keeps the panel unseen until Show fades it in, and a Hide
			// before Show skips the fade-out because Hide needs alpha exactly 1.
			VisiblePanel.GetComponent<CanvasGroup>().alpha = 0f;
		}
		mState = state;
		// Only CenterRight puts the image on the right; every other ImagePosition shows the left
		// one. An empty image name leaves whatever sprite was already assigned.
		if (mState.protoQuest.DialogToShowOnActivation.ImagePosition == DialogLocations.CenterRight)
		{
			QuestImageLeft.gameObject.SetActive(value: false);
			QuestImageRight.gameObject.SetActive(value: true);
			if (!string.IsNullOrEmpty(mState.protoQuest.DialogToShowOnActivation.Image))
			{
				QuestImageRight.sprite = UIManager.GetHackSpriteByName(mState.protoQuest.DialogToShowOnActivation.Image);
			}
		}
		else
		{
			QuestImageLeft.gameObject.SetActive(value: true);
			QuestImageRight.gameObject.SetActive(value: false);
			if (!string.IsNullOrEmpty(mState.protoQuest.DialogToShowOnActivation.Image))
			{
				QuestImageLeft.sprite = UIManager.GetHackSpriteByName(mState.protoQuest.DialogToShowOnActivation.Image);
			}
		}
		// The base receives null, not the state; this class keeps its own copy in mState.
		base.Setup(null, callback);
	}

	public override void Hide()
	{
		// The slide-out plays only from a fully shown panel; any partial alpha, such as mid
		// fade-in, hides at once through the base.
		if (mState != null && mState.protoQuest != null && mState.protoQuest.DialogToShowOnActivation != null && VisiblePanel.GetComponent<CanvasGroup>().alpha == 1f)
		{
			int locationRow = (int)mState.protoQuest.DialogToShowOnActivation.Location;
			VisiblePanel.anchorMax = new Vector2(values[locationRow, 0], values[locationRow, 1]);
			VisiblePanel.anchorMin = VisiblePanel.anchorMax;
			// Anchor x 0, 0.5, 1 gives xFactor 1, 0, -1, and anchor y 0, 0.5, 1 gives yFactor 0,
			// -0.5, -1, so the position is half the width or the full height scaled by these, plus
			// the row's offsets.
			float xFactor = (0f - values[locationRow, 0]) * 2f + 1f;
			float yFactor = 0f - values[locationRow, 1];
			int outRow = (int)mState.protoQuest.DialogToShowOnActivation.AnimateOutTo;
			float ySign = 1f;
			// A slide row anchored at y = 1 flips the sign of its y offset.
			if (values[outRow, 1] == 1f)
			{
				ySign = -1f;
			}
			// Example: an AnimateOutTo row of (0, 1, 40, -30) gives ySign -1 and offsetTween (-40,
			// 30).
			Vector2 offsetTween = new Vector2(-1f * values[outRow, 2], ySign * values[outRow, 3]);
			Vector2 newPos = new Vector2(VisiblePanel.rect.width / 2f * xFactor + values[locationRow, 2], VisiblePanel.rect.height * yFactor + values[locationRow, 3]) + offsetTween;
			// When the image sits on the same side as the panel, x also moves by the image width
			// times xFactor.
			switch (mState.protoQuest.DialogToShowOnActivation.Location)
			{
			case DialogLocations.TopLeft:
			case DialogLocations.CenterLeft:
			case DialogLocations.BottomLeft:
				if (mState.protoQuest.DialogToShowOnActivation.ImagePosition == DialogLocations.CenterLeft)
				{
					newPos = new Vector2(newPos.x + xFactor * QuestImageLeft.GetComponent<RectTransform>().rect.width, newPos.y);
				}
				break;
			case DialogLocations.TopRight:
			case DialogLocations.CenterRight:
			case DialogLocations.BottomRight:
				if (mState.protoQuest.DialogToShowOnActivation.ImagePosition == DialogLocations.CenterRight)
				{
					newPos = new Vector2(newPos.x + xFactor * QuestImageRight.GetComponent<RectTransform>().rect.width, newPos.y);
				}
				break;
			}
			// The tween is attached to the panel's GameObject, so Show's LeanTween.cancel on that
			// object stops it along with its completion call to the base Hide.
			LeanTween.value(VisiblePanel.gameObject, delegate(float alpha)
			{
				VisiblePanel.GetComponent<CanvasGroup>().alpha = alpha;
				// The panel sits at newPos - offsetTween when alpha = 1 and at newPos when alpha = 0.
				// As it fades out, it slides by offsetTween.
				VisiblePanel.anchoredPosition = newPos - alpha * offsetTween;
			}, 1f, 0f, mState.protoQuest.DialogToShowOnActivation.AnimationOutTime).setEase(LeanTweenType.easeInOutQuart).setOnComplete(delegate
			{
				base.Hide();
			});
			BFAudioManager.PlaySound("ui_slide_out");
		}
		else
		{
			base.Hide();
		}
	}

	/// <summary>
	/// Hides through the base at once, with no slide-out and no alpha check.
	/// </summary>
	public void ForceHide()
	{
		base.Hide();
	}

	public override void Show()
	{
		base.Show();
		// Stops any tween still on the panel, such as a slide-out whose completion would otherwise
		// hide the dialog after it is shown again.
		LeanTween.cancel(VisiblePanel.gameObject);
		if (Message != null)
		{
			Message.text = mState.protoQuest.DialogToShowOnActivation.Action;
		}
		int locationRow = (int)mState.protoQuest.DialogToShowOnActivation.Location;
		VisiblePanel.anchorMax = new Vector2(values[locationRow, 0], values[locationRow, 1]);
		VisiblePanel.anchorMin = VisiblePanel.anchorMax;
		float xFactor = (0f - values[locationRow, 0]) * 2f + 1f;
		float yFactor = 0f - values[locationRow, 1];
		int fromRow = (int)mState.protoQuest.DialogToShowOnActivation.AnimateFrom;
		float ySign = 1f;
		if (values[fromRow, 1] == 1f)
		{
			ySign = -1f;
		}
		Vector2 offsetTween = new Vector2(-1f * values[fromRow, 2], ySign * values[fromRow, 3]);
		// startPos is set on the panel before the tween starts; from its first update the tween
		// places the panel relative to newPos, which alone gets the image-width shift below.
		Vector2 startPos = new Vector2(VisiblePanel.rect.width / 2f * xFactor + values[locationRow, 2], VisiblePanel.rect.height * yFactor + values[locationRow, 3]) + offsetTween;
		Vector2 newPos = new Vector2(VisiblePanel.rect.width / 2f * xFactor + values[locationRow, 2], VisiblePanel.rect.height * yFactor + values[locationRow, 3]) + offsetTween;
		switch (mState.protoQuest.DialogToShowOnActivation.Location)
		{
		case DialogLocations.TopLeft:
		case DialogLocations.CenterLeft:
		case DialogLocations.BottomLeft:
			if (mState.protoQuest.DialogToShowOnActivation.ImagePosition == DialogLocations.CenterLeft)
			{
				newPos = new Vector2(newPos.x + xFactor * QuestImageLeft.GetComponent<RectTransform>().rect.width, newPos.y);
			}
			break;
		case DialogLocations.TopRight:
		case DialogLocations.CenterRight:
		case DialogLocations.BottomRight:
			if (mState.protoQuest.DialogToShowOnActivation.ImagePosition == DialogLocations.CenterRight)
			{
				newPos = new Vector2(newPos.x + xFactor * QuestImageRight.GetComponent<RectTransform>().rect.width, newPos.y);
			}
			break;
		}
		VisiblePanel.anchoredPosition = startPos;
		LeanTween.value(VisiblePanel.gameObject, delegate(float alpha)
		{
			VisiblePanel.GetComponent<CanvasGroup>().alpha = alpha;
			// The mirror of Hide's path: the panel moves from newPos at alpha 0 to newPos -
			// offsetTween at alpha 1.
			VisiblePanel.anchoredPosition = newPos - alpha * offsetTween;
		}, 0f, 1f, mState.protoQuest.DialogToShowOnActivation.AnimationInTime).setEase(LeanTweenType.easeInOutQuart);
		// A named voice clip plays together with the slide-in sound.
		if (!string.IsNullOrEmpty(mState.protoQuest.DialogToShowOnActivation.VoiceClip))
		{
			BFAudioManager.PlaySound(mState.protoQuest.DialogToShowOnActivation.VoiceClip);
		}
		BFAudioManager.PlaySound("ui_slide_in");
	}

	public void OnDoneTweenOut()
	{
	}

	public void OnTouch()
	{
	}
}
