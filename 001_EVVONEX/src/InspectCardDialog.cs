/*
 * Shows a card enlarged with its name, rarity, type and tags, and with stats when given a card
 * instance. It animates the card out from the object that opened the dialog and back to it. Setup
 * must run before Show, because PlayIn reads the SourceObj and SourceCamera stored there. PlayIn
 * also records the source position that PlayOut returns to. Closing runs PlayOut and calls the
 * base exit only when the shrink tween completes.
 */
using System;
using System.Collections.Generic;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.PELMEVEL.RTS;
using UnityEngine;
using UnityEngine.UI;

public class InspectCardDialog : DialogBase
{
	/// <summary>
	/// Input for Setup. CardInstance takes precedence over a non-null CardReference, which takes
	/// precedence over CardProto alone. SourceCamera, when set, maps SourceObj's world position to
	/// a screen point.
	/// </summary>
	public class SetupState
	{
		public RTSCardInstanceData CardInstance;
		public ProtoCard CardProto;
		public RuntimeCardReference CardReference { get; set; }
		public Action ClickCallback;

		public GameObject SourceObj;
		public Camera SourceCamera;
	}

	public Image              BG;
	public BFFader          BGFader;
	public BFSlider           Slider;
	public BFFader        StatsFader;

	public PlayableCard        Card;
	public RectTransform   CardRect;
	public RectTransform ScreenRect;

	public TMPro.TextMeshProUGUI Name;
	public TMPro.TextMeshProUGUI Rarity;
	public TMPro.TextMeshProUGUI Type;
	public TMPro.TextMeshProUGUI Tags;

	public Transform      StatsContainer;
	public GameObject        StatsObject;

	public GameObject          ButtonPanel;

	SetupState         _setupState;
	Vector2           _originalCardPos;
	Action              _clickCallback;
	Vector3    _originalSourcePosition;

	public override void Setup(object state, Action callback)
	{
		_setupState = state as SetupState;
		_clickCallback = _setupState.ClickCallback;

		// The action button appears only when a click callback was supplied, and OnButtonClicked
		// also ignores clicks without one.
		ButtonPanel.SetActive(_clickCallback != null);

		if (_setupState.CardInstance != null)
			Card.Setup(_setupState.CardInstance);
		else if (_setupState.CardReference.IsNotNull)
			Card.SetupForInfo(_setupState.CardProto, _setupState.CardReference);
		else
			Card.Setup(_setupState.CardProto, _setupState.CardInstance);

		// Reads the proto back from Card after setup, so all three setup branches fill the labels
		// the same way.
		ProtoCardUX cardUX = (ProtoCardUX)Card.CardProto.UxId.Proto;
		Name.SetText(cardUX.FriendlyName);
		Rarity.SetText(Card.CardProto.Rarity.Name);
		Type.SetText(cardUX.Type);

		List<string> tags = new List<string>();
		for (int i = 0; i != cardUX.CardTags.Count; ++i)
		{
			ProtoTagUX tag = cardUX.CardTags[i].Proto as ProtoTagUX;
			tags.Add(tag.FriendlyName);
		}
		// One tag per line, and the label is hidden when the card has no tags.
		Tags.SetText(string.Join("\n", tags.ToArray()));
		Tags.gameObject.SetActive(tags.Count > 0);

		if (_setupState.CardInstance != null)
		{
			RuntimeCardReference cardReference = new RuntimeCardReference(_setupState.CardInstance);
			if (cardReference.ProtoSpell != null)
				UIHelpers.SetupStatsForSpellCardUpgrade(cardReference, StatsContainer, StatsObject, RuntimeCardReference.Null, null, false, 2);
			else if (cardReference.ProtoUnit != null)
				UIHelpers.SetupStatsForCardUpgrade(cardReference, StatsContainer, StatsObject, RuntimeCardReference.Null, false, null, false, 2);
		}
		// Stats are built and shown only for a card instance that is a spell or a unit. A proto or
		// reference alone leaves the container hidden.
		StatsContainer.gameObject.SetActive(_setupState.CardInstance != null);
		base.Setup(state, callback);
	}

	public override void Show()
	{
		base.Show();
		BGFader.Show(true);
		StatsFader.Show(true);
		Slider.Show();
		// Updates the text block's layout now, so the labels set in Setup are sized before the
		// intro animation.
		LayoutRebuilder.ForceRebuildLayoutImmediate(Name.transform.parent.GetComponent<RectTransform>());
		PlayIn();
    }

	void PlayIn()
    {
		Vector3 originalCardPos = Card.transform.position;
		RectTransform cardTransform = CardRect;

		_originalSourcePosition = _setupState.SourceObj.transform.position;
		cardTransform.position = _setupState.SourceCamera != null ? UIHelpers.WorldToScreenPoint(_setupState.SourceCamera, _originalSourcePosition) : _originalSourcePosition;
		cardTransform.localScale = Vector3.zero;

		// Tilt grows with the card's start offset relative to the screen rect. Starting 540 right
		// on a 1080-wide rect gives rotY = 540 / 1080 * 70 = 35 degrees, plus a +5 z roll of the
		// same sign, all easing to zero.
		Vector3 diff = cardTransform.position - originalCardPos;
		var rect = ScreenRect.rect;
		float rotY = diff.x / rect.width * 70.0f;
		float rotX = diff.y / rect.height * 70.0f;

		LeanTween.value(gameObject, (v) => { cardTransform.position = v; }, cardTransform.position, originalCardPos, 0.4f)
				 .setEase(LeanTweenType.easeOutQuart);

		LeanTween.value(gameObject, (s) => { cardTransform.localScale = s; }, Vector3.zero, Vector3.one, 0.4f)
				 .setEase(LeanTweenType.easeOutQuart);

		LeanTween.value(gameObject, (r) => { cardTransform.eulerAngles = r; }, new Vector3(rotX, rotY, rotY == 0 ? 0 : (rotY > 0 ? 5.0f : -5.0f)), Vector3.zero, 0.6f)
				 .setDelay(0.1f)
				 .setEase(LeanTweenType.easeOutQuart);
	}

    void PlayOut(Action callback)
	{
		if (this == null || gameObject == null)
			return;

		BGFader.Hide(false);
		StatsFader.Delay = 0;
		StatsFader.Length = 0.15f;
		StatsFader.Hide(false);
		// Stops the background from catching pointer input while the card animates away.
		BG.raycastTarget = false;

		RectTransform cardTransform = CardRect;
		// Recomputed from the position stored in PlayIn, so the card returns to where the source
		// appears now through the camera.
		Vector3 targetPos = _setupState.SourceCamera != null ? UIHelpers.WorldToScreenPoint(_setupState.SourceCamera, _originalSourcePosition) : _originalSourcePosition;
		cardTransform.localScale = Vector3.zero;

		LeanTween.value(gameObject, (v) => { cardTransform.position = v; }, cardTransform.position, targetPos, 0.3f)
				 .setEase(LeanTweenType.easeInQuart);

		LeanTween.value(gameObject, (s) => { cardTransform.localScale = s; }, Vector3.one, Vector3.zero, 0.3f)
				 .setEase(LeanTweenType.easeInQuart)
				 .setOnComplete(callback);
	}

	public void OnButtonClicked()
	{
		if (_clickCallback != null)
		{
			_clickCallback();
			OnExitButtonClicked();
		}
	}

	public override void OnExitButtonClicked()
	{
		PlayOut(base.OnExitButtonClicked);
	}
}
