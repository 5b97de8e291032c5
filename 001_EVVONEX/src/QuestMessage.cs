/*
 * Shows quest dialogs that slide in from the left or right of the screen, and carries out what a
 * quest asks for when it activates. HandeQuestMessage takes a quest event and queues dialog-stack
 * actions to run behind a load screen. It then applies UI visibility changes and schedules delayed
 * effects such as a dialog, camera pan, unit deployment, animation, instakill, arrow or highlight.
 * The dialog instance keeps a SetupState from Setup, lays itself out from it in Show, and closes
 * through OnDoneTweenOut and Hide, which pops it from UIManager once the slide-out ends. Static
 * state is shared across calls: PendingQuestMessages stops the same quest's dialog being scheduled
 * twice while its delay runs, and mDelayedActionLT allows only one delayed action batch to be
 * pending at a time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Core;
using EVVONEX.Core.Math;
using EVVONEX.Anvil;

public class QuestMessage : DialogBase
{
    /// <summary>
    /// Configuration that Show, Hide, the click handlers and Update all read, so Setup must have
    /// stored one before any of them run. A null state passed to Setup leaves the previous one in
    /// place.
    /// </summary>
    private SetupState mState;

    /// <summary>
    /// Plain data for one dialog display; HandeQuestMessage fills it from the quest's
    /// DialogToShowOnActivation. By default a button press closes the dialog, the background fades,
    /// and nothing is darkened.
    /// </summary>
    public sealed class SetupState
    {
        /// <summary>
        /// When set, closing depends on this quest's progress (see OnDoneTweenOut and Update).
        /// </summary>
        public ProtoQuest quest;
        /// <summary>
        /// Only whether this equals CenterLeft matters: it picks anchor and pivot preset 6 rather
        /// than 8 for the main portrait.
        /// </summary>
        public DialogLocations imageLocation;
        /// <summary>
        /// The same CenterLeft test as imageLocation, applied to the secondary portrait when
        /// showBoth is set.
        /// </summary>
        public DialogLocations otherImageLocation;
        public string sprite;
        public string backerSprite;
        public string secondarySprite;
        public string secondaryBackerSprite;

        /// <summary>
        /// CenterLeft or CenterRight chooses which panel carries the message. Any other value shows
        /// no panel, and Hide then pops the dialog at once.
        /// </summary>
        public DialogLocations side;
        /// <summary>
        /// When true, the opposite panel also appears, showing the secondary sprite and backers but
        /// no message box.
        /// </summary>
        public bool showBoth;
        public string message;
        public string okButtonText;
        /// <summary>
        /// Applies both to the OK and Cancel buttons and to clicking off the dialog; when false,
        /// neither input closes it.
        /// </summary>
        public bool closeAfterButtonPress = true;
        /// <summary>
        /// Zero turns the dark background off; any other value becomes its opacity as a float (0.6
        /// gives alpha 0.6).
        /// </summary>
        public FixedPointNumber darkenPct = FixedPointNumber.Zero;
        public bool fade = true;
        public string voiceClip;
        /// <summary>
        /// Lets Update close the dialog once the quest stops being active.
        /// </summary>
        public bool closeWhenQuestCompletes;
        public bool showGodBG;
        /// <summary>
        /// A non-null, non-empty value replaces the button's click sound.
        /// </summary>
        public string dialogClickSound = string.Empty;
    }

    /// <summary>
    /// Show slides in every slider in this list, while Hide slides out only LeftGodSlider, whose
    /// completion callback pops the dialog.
    /// </summary>
    public List<BFSlider> LeftGodSliders;
    public BFFadeIn LeftGodFader;
    public BFSlider LeftGodSlider;
    public GameObject LeftGodMessageBox;
    public BFFader LeftMessageFader;
    public TextMeshProUGUI LeftGodMessage;
    public TextMeshProUGUI LeftGodButtonText;
    public Image LeftGodImage;
    public Image LeftGodTopLeftBacker;
    public Image LeftGodTopRightBacker;
    public Image LeftGodBottomLeftBacker;
    public Image LeftGodBottomRightBacker;
    public GameObject LeftGodButton;

    /// <summary>
    /// The right-side counterparts of the left fields; Show and Hide treat them as the mirror
    /// image.
    /// </summary>
    public List<BFSlider> RightGodSliders;
    public BFFadeIn RightGodFader;
    public BFSlider RightGodSlider;
    public BFFader RightMessageFader;
    public GameObject RightGodMessageBox;
    public TextMeshProUGUI RightGodMessage;
    public TextMeshProUGUI RightGodButtonText;
    public Image RightGodImage;
    public Image RightGodTopLeftBacker;
    public Image RightGodTopRightBacker;
    public Image RightGodBottomLeftBacker;
    public Image RightGodBottomRightBacker;
    public GameObject RightGodButton;

    /// <summary>
    /// Full-screen backdrop, used only when showGodBG is set.
    /// </summary>
    public BFFader GodBG;
    public BFFader Background;
    /// <summary>
    /// Set once a close is under way; clicks and Update's auto-close check it so that Hide is not
    /// started a second time.
    /// </summary>
    bool _closing;

    /// <summary>
    /// Id of the LeanTween delayed call holding queued activation actions, or -1 when none is
    /// pending. While one is pending, a later quest with a nonzero PerformActionDelay schedules no
    /// action batch of its own.
    /// </summary>
    static int mDelayedActionLT = -1;

    /// <summary>
    /// A state of any type other than SetupState casts to null, so the stored mState stays
    /// unchanged.
    /// </summary>
    public override void Setup(object state, System.Action callback)
    {
        Setup(state as SetupState, callback);
    }
    /// <summary>
    /// Also used by HandeQuestMessage to give an already-topmost QuestMessage a new message. When
    /// the base class reports ShownBefore, Show runs again so the panels match the new state.
    /// </summary>
    void Setup(SetupState state, System.Action callback)
    {
        if(state != null)
        {
            mState = state;
        }

        base.Setup(null, callback);
        if(ShownBefore)
        {
            Show();
        }
    }

	/// <summary>
	/// Decides whether a close request goes through. The dialog closes when there is no quest, the
	/// quest is completed, or the quest is IsJitftue. Otherwise it closes only if the quest's
	/// parent is a ProtoQuest that is not IsJitftue. For example, an active quest with no parent,
	/// or with an IsJitftue parent, returns here and the dialog stays open.
	/// </summary>
	void OnDoneTweenOut()
	{
		if (mState.quest != null && !Anvil.BuilderSim.QuestManager.IsQuestCompleted(mState.quest.Id) && !mState.quest.IsJitftue)
		{
			var parent = mState.quest.ParentQuestId.Proto as ProtoQuest;
			if (parent == null || parent.IsJitftue)
				return;
		}

		// Set before Hide so that a click or Update arriving during the slide-out cannot start
		// another close.
		_closing = true;
		Hide();
	}

	/// <summary>
	/// Undoes Show: the overlay fades back in, the background hides, and the active side slides
	/// out. The pop from UIManager happens in the slider's completion callback, so the dialog stays
	/// on the stack until the animation ends.
	/// </summary>
	public override void Hide()
    {
        if(Anvil.ActiveUX != null && Anvil.ActiveUX.OverlayDialog != null)
        {
            Anvil.ActiveUX.OverlayDialog.FadeIn();
        }

        // Mirrors Show: the background was animated only when darkenPct was nonzero; otherwise it
        // was simply deactivated.
        if(mState.darkenPct != FixedPointNumber.Zero)
        {
            Background.Hide();
        }
        else {
            Background.gameObject.SetActive(false);
        }

        if(mState.side == DialogLocations.CenterLeft)
        {
            LeftGodButton.SetActive(false);

            // Only the main side's slider carries the PopDialog callback; the secondary side just
            // hides alongside it.
            LeftGodSlider.Hide(() => UIManager.Instance.PopDialog(this));
            LeftGodFader.Hide();

            if(mState.showBoth)
            {
                RightGodSlider.Hide();
                RightGodFader.Hide();
            }
        }
        else if(mState.side == DialogLocations.CenterRight)
        {
            RightGodButton.SetActive(false);

            RightGodSlider.Hide(() => UIManager.Instance.PopDialog(this));
            RightGodFader.Hide();

            if(mState.showBoth)
            {
                LeftGodSlider.Hide();
                LeftGodFader.Hide();
            }
        }
        else
        {
            // Neither side was shown, so there is no animation to wait for.
            UIManager.Instance.PopDialog(this);
        }

        if (mState.showGodBG)
        {
            GodBG.Hide();
        }
        // The slide-out sound plays only while the FTUE is not yet complete, matching the slide-in
        // sound in Show.
        if (!Anvil.BuilderSim.QuestManager.IsFTUEComplete)
            BFAudioManager.PlaySound("ui_ftue_slide_out");
    }

    /// <summary>
    /// Routes by the name of the clicked GameObject. Only "OKButton" and "CancelButton" are
    /// recognised, and both behave the same way; any other name does nothing.
    /// </summary>
    public void OnClick(GameObject caller)
    {
		if (_closing)
			return;

		bool needsToClose = false;
        switch(caller.name)
        {
            case "OKButton":
                if(mState.closeAfterButtonPress)
                {
                    needsToClose = true;
                }
                break;
            case "CancelButton":
                if(mState.closeAfterButtonPress)
                {
                    needsToClose = true;
                }
                break;
        }

        if(needsToClose)
        {
            PlaySound("ui_button_close");
            // The dialog may still stay open here if OnDoneTweenOut's quest checks refuse to
            // close.
            OnDoneTweenOut();
        }
    }

    /// <summary>
    /// Whether a click outside closes the dialog depends only on closeAfterButtonPress.
    /// </summary>
    public void OnClickOffDialog()
    {
		if (_closing)
			return;

		bool needsToClose = false;
        if(mState.closeAfterButtonPress)
        {
            needsToClose = true;
        }

        if(needsToClose)
        {
            PlaySound("ui_button_close");
            OnDoneTweenOut();
        }
    }

    /// <summary>
    /// Polled every frame. An inactive quest goes through OnDoneTweenOut, so its quest and parent
    /// checks still decide whether the dialog closes.
    /// </summary>
    protected override void Update()
    {
        base.Update();

        if(_closing == false && mState.closeWhenQuestCompletes && mState.quest != null)
        {
            if(!Anvil.BuilderSim.QuestManager.IsQuestActive(mState.quest.Id))
            {
                OnDoneTweenOut();
            }
        }
    }

    /// <summary>
    /// Swallows any exception from the audio call, so that a failing sound cannot stop the close
    /// that follows it.
    /// </summary>
    void PlaySound(string name)
    {
        try
        {
            BFAudioManager.PlaySound(name);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Lays the dialog out from mState in this order: dark background, full backdrop, the chosen
    /// side panel with its optional opposite panel, voice clip, then a load-screen pop.
    /// </summary>
    public override void Show()
    {
        base.Show();

        if(mState.darkenPct != FixedPointNumber.Zero)
        {
            Background.gameObject.SetActive(true);
            if(mState.fade)
            {
                // Fade path: darkenPct becomes the target opacity of an animated show. The else
                // branch sets the CanvasGroup alpha directly and marks the fader as showing.
                Background.ShowOpacity = mState.darkenPct.ToFloat();
                Background.Show(true);
            }
            else
            {
            	Background.GetComponent<CanvasGroup>().alpha = mState.darkenPct.ToFloat();
                Background.Showing = true;
            }
        }
        else
        {
            Background.gameObject.SetActive(false);
        }

        if(mState.showGodBG)
        {
            var image = GodBG.GetComponent<Image>();
            // The backdrop always uses the sprite named "startingScreen02", looked up through
            // UIManager.
            image.sprite = UIManager.GetHackSpriteByName("startingScreen02");
            GodBG.gameObject.SetActive(true);
            GodBG.Show(true);
        }

        if(mState.side == DialogLocations.CenterLeft)
        {
            foreach(var slider in LeftGodSliders)
            {
                slider.Show();
            }

            LeftGodFader.Show();
            // The opposite side is hidden first; the showBoth branch below shows it again.
            RightGodFader.Hide();

            LeftMessageFader.Show(true);
            // The message box swings about Z from -53 degrees to 0; the right side starts from
            // +53.
            RotateInMessageBox(LeftGodMessageBox, new Vector3(0, 0, -53), Vector3.zero);

            // The button appears only when it has text. Without a button, the dialog can close
            // only by clicking off (if closeAfterButtonPress is set) or by the quest completing.
            if(!string.IsNullOrEmpty(mState.okButtonText))
            {
                LeftGodButton.SetActive(true);
                LeftGodButtonText.text = mState.okButtonText;

                if (mState.dialogClickSound != null && mState.dialogClickSound != string.Empty)
                {
                    // The sound override is applied only when the button has a BFButton component.
                    var buttonPlugin = LeftGodButton.GetComponent<BFButton>();
                    if (buttonPlugin != null)
                    {
                        buttonPlugin.ButtonSound = BFButton.ButtonTypes.Other;
                        buttonPlugin.ButtonSoundOverride = mState.dialogClickSound;
                    }
                }
            }
            else
            {
                LeftGodButton.SetActive(false);
            }

            // The main portrait is anchored and pivoted with preset 6 when imageLocation is
            // CenterLeft, and preset 8 otherwise.
            UIHelpers.SetGodImage(LeftGodImage, mState.sprite, (ProtoDialog.AnchorPresets)(mState.imageLocation == DialogLocations.CenterLeft ? 6 : 8), (ProtoDialog.PivotPresets)(mState.imageLocation == DialogLocations.CenterLeft ? 6 : 8));
            LeftGodMessage.text = mState.message;

            // All four backer corners share one sprite looked up by name.
            var backerImage = LeftGodBottomLeftBacker;
            var sprite = UIManager.GetHackSpriteByName(mState.backerSprite);
            LeftGodTopRightBacker.sprite = sprite;
            LeftGodTopLeftBacker.sprite = sprite;
            LeftGodBottomRightBacker.sprite = sprite;
            backerImage.sprite = sprite;

            if(mState.showBoth)
            {
                RightGodFader.Show();

                // The message box is turned off so that the secondary panel shows only its
                // portrait and backers.
                RightGodMessageBox.SetActive(false);

                UIHelpers.SetGodImage(RightGodImage, mState.secondarySprite, (ProtoDialog.AnchorPresets)(mState.otherImageLocation == DialogLocations.CenterLeft ? 6 : 8), (ProtoDialog.PivotPresets)(mState.otherImageLocation == DialogLocations.CenterLeft ? 6 : 8));
                var rightBackerImage = RightGodBottomLeftBacker;
                var rightSprite = UIManager.GetHackSpriteByName(mState.secondaryBackerSprite);
                RightGodTopRightBacker.sprite = rightSprite;
                RightGodTopLeftBacker.sprite = rightSprite;
                RightGodBottomRightBacker.sprite = rightSprite;
                rightBackerImage.sprite = rightSprite;
            }
        }
        else if(mState.side == DialogLocations.CenterRight)
        {
            // The mirror of the CenterLeft branch, with the left panel as the secondary side.
            foreach(var slider in RightGodSliders)
            {
                slider.Show();
            }

            RightGodFader.Show();
            LeftGodFader.Hide();

            // Unlike the left branch, the rotation starts before the message fader is shown.
            RotateInMessageBox(RightGodMessageBox, new Vector3(0, 0, 53), Vector3.zero);
            RightMessageFader.Show(true);

            if(!string.IsNullOrEmpty(mState.okButtonText))
            {
                RightGodButton.SetActive(true);
                RightGodButtonText.text = mState.okButtonText;
                if (mState.dialogClickSound != null && mState.dialogClickSound != string.Empty)
                {
                    var buttonPlugin = RightGodButton.GetComponent<BFButton>();
                    if (buttonPlugin != null)
                    {
                        buttonPlugin.ButtonSound = BFButton.ButtonTypes.Other;
                        buttonPlugin.ButtonSoundOverride = mState.dialogClickSound;
                    }
                }
            }
            else
            {
                RightGodButton.SetActive(false);
            }

            UIHelpers.SetGodImage(RightGodImage, mState.sprite, (ProtoDialog.AnchorPresets)(mState.imageLocation == DialogLocations.CenterLeft ? 6 : 8), (ProtoDialog.PivotPresets)(mState.imageLocation == DialogLocations.CenterLeft ? 6 : 8));
            RightGodMessage.text = mState.message;

            var backerImage = RightGodBottomLeftBacker;
            var sprite2 = UIManager.GetHackSpriteByName(mState.backerSprite);
            RightGodTopRightBacker.sprite = sprite2;
            RightGodTopLeftBacker.sprite = sprite2;
            RightGodBottomRightBacker.sprite = sprite2;
            backerImage.sprite = sprite2;

			if (mState.showBoth)
			{
				LeftGodFader.Show();

				LeftGodMessageBox.SetActive(false);

				UIHelpers.SetGodImage(LeftGodImage, mState.secondarySprite, (ProtoDialog.AnchorPresets)(mState.otherImageLocation == DialogLocations.CenterLeft ? 6 : 8), (ProtoDialog.PivotPresets)(mState.otherImageLocation == DialogLocations.CenterLeft ? 6 : 8));
				var leftBackerImage = LeftGodBottomLeftBacker;
				var leftSprite = UIManager.GetHackSpriteByName(mState.secondaryBackerSprite);
				LeftGodTopRightBacker.sprite = leftSprite;
				LeftGodTopLeftBacker.sprite = leftSprite;
				LeftGodBottomRightBacker.sprite = leftSprite;
				leftBackerImage.sprite = leftSprite;
			}
		}

        // The voice clip plays once per Show, so a reused dialog given a new state through Setup
        // plays its new clip.
        if(mState.voiceClip.IsNullOrEmpty() == false)
        {
            BFAudioManager.PlaySound(mState.voiceClip);
        }

        // Pops a load screen as the dialog appears; the activation actions and camera moves in
        // HandeQuestMessage pop one the same way after they finish.
        UIManager.Instance.PopLoadScreen(0.5f);
        if (!Anvil.BuilderSim.QuestManager.IsFTUEComplete)
            BFAudioManager.PlaySound("ui_ftue_slide_in");
    }

    /// <summary>
    /// Tweens the box's Euler angles from `from` to `to` over 0.5 seconds, after a 0.08 second
    /// delay, with easeOutBack, which overshoots slightly before settling. If a tween is already
    /// running on the box, nothing happens, so a repeated Show does not stack rotations; that early
    /// return also skips activating the box.
    /// </summary>
    void RotateInMessageBox(GameObject messageBox, Vector3 from, Vector3 to)
    {
        if(LeanTween.isTweening(messageBox))
        {
            return;
        }

        LeanTween.value(messageBox, (Vector3 v) => {
            messageBox.transform.eulerAngles = v;
        }, from, to, 0.5f).setDelay(.08f).setEase(LeanTweenType.easeOutBack);
        messageBox.SetActive(true);
    }


    /// <summary>
    /// Hides and shows named UI objects for a quest. Each hide keeps retrying once per frame until
    /// the object exists, but only while QuestManager still reports that button as hidden. Each
    /// show is applied only to matching children of dialogs currently known to UIManager.
    /// </summary>
    public static void ApplyUIVisibilityChanges(List<string> disableUI, List<string> enableUI)
    {
        if (disableUI != null)
        {
            foreach (string objName in disableUI)
            {
                // Each closure gets its own target and its own 15-unit timeout budget.
                string target = objName;
                float timeout = 15;
                // Declared before it is assigned so the lambda can schedule itself again.
                Action<UXTimer> delayedHide = null;
                delayedHide = (UXTimer timer) =>
                {
                    if (!Anvil.BuilderSim.QuestManager.IsButtonHidden(target))
                    {
                        // The moment the quest no longer marks this button as hidden, the retries
                        // stop for good without touching the object.
                        return;
                    }

                    GameObject foundObj = GameObject.Find(target);
                    if (foundObj != null)
                        foundObj.SetActive(false);
                    else
                    {
                        // The budget drains by frame time, so at about 0.016 seconds per frame it
                        // allows roughly 940 retries before giving up.
                        timeout -= Time.deltaTime;
                        if (timeout >= 0)
                            Anvil.ActiveUX.mTimers.DoNextFrame(delayedHide);
                    }
                };
                Anvil.ActiveUX.mTimers.DoNextFrame(delayedHide);
            }
        }

        if (enableUI != null && UIManager.Instance != null)
        {
            // Every dialog is searched for every name, so one name can enable children in several
            // dialogs.
            foreach (DialogBase view in UIManager.Instance.GetAllDialog())
            {
                if (view != null && view.gameObject != null)
                {
                    foreach (string objName in enableUI)
                    {
                        GameObject foundChild = view.transform.Find(objName, true);
                        if (foundChild != null)
                        {
                            foundChild.gameObject.SetActive(true);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Entry point for a quest-message event. It always hides the toaster and removes all arrows
    /// first. Everything else runs only when the event's bool is true and the quest is not
    /// completed; the remaining steps then run in order, most of them on their own delays.
    /// </summary>
    public static void HandeQuestMessage(RTSBuilderSimEvent bse, EVVONEX.UX.RTS.RTSBaseModeUX baseUX)
    {
        if(bse == null)
        {
            return;
        }
        UIManager.Instance.HideQuestToaster();
        ArrowIndicator.RemoveAllArrowIndicators();

        bool addQuestMessaging = bse.mBoolValue;
        // A direct cast, so the event's ProtoId must refer to a ProtoQuest.
        var protoQuest = (ProtoQuest)bse.ProtoId.Proto;

        if (addQuestMessaging && Anvil.BuilderSim.QuestManager.IsQuestCompleted(protoQuest.Id) == false)
        {
            // Builds a list of deferred actions from ActionsOnActivation. Nothing on the dialog
            // stack changes until the list is run below.
            if (protoQuest.ActionsOnActivation != null && protoQuest.ActionsOnActivation.Count > 0)
            {
                List<Action> callback = new List<Action>();
                for(int i = 0; i < protoQuest.ActionsOnActivation.Count; i++)
                {
                    switch (protoQuest.ActionsOnActivation[i].Type)
                    {
                        // Exit: with no DialogName it pops the top dialog. With a DialogName, it
                        // acts only when that dialog is on the stack but not on top, and then pops
                        // until it is on top. The name is used as a component type name for
                        // GetComponent.
                        case ProtoDialog.ProtoButtonAction.ProtoButtonActionType.Exit:
                        {
                            if (String.IsNullOrEmpty(protoQuest.ActionsOnActivation[i].DialogName))
                            {
                                callback.Add(() =>
                                {
                                    UIManager.Instance.PopDialog(1, true);
                                });
                            }
                            else if (UIManager.Instance.IsDialogOnStack(protoQuest.ActionsOnActivation[i].DialogName))
                            {
                                if (UIManager.Instance.TopDialog != null &&
                                    UIManager.Instance.TopDialog.GetComponent(protoQuest.ActionsOnActivation[i].DialogName) == null)
                                {
                                    // The index is copied so that the closure reads this action
                                    // rather than the loop's final value of i.
                                    int val = i;
                                    // Recorded on UIManager when the action is queued, not when it
                                    // runs; if several actions set it, the last one queued wins.
                                    UIManager.Instance.DialogNameToPopLoadScreen = protoQuest.ActionsOnActivation[val].DialogName;
                                    callback.Add(() =>
                                    {
                                        // Checked again at run time, because the stack may have
                                        // changed since the action was queued; the while loop ends
                                        // only because the dialog is known to be on the stack.
                                        if (UIManager.Instance.IsDialogOnStack(protoQuest.ActionsOnActivation[val].DialogName))
                                        {
                                            while (UIManager.Instance.TopDialog.GetComponent(protoQuest.ActionsOnActivation[val].DialogName) == null)
                                            {
                                                UIManager.Instance.PopDialog(1, true);
                                            }
                                        }
                                    });
                                }
                            }
                            break;
                        }
                        // Push: resolves DialogName with Type.GetType, closes UIManager's generic
                        // PushDialog(string, string) over that type, and invokes it with TypeData
                        // then ExtraData. A name that does not resolve as a type leaves t null
                        // when the action runs.
                        case ProtoDialog.ProtoButtonAction.ProtoButtonActionType.Push:
                        {
                            int actionNumber = i;
                            UIManager.Instance.DialogNameToPopLoadScreen = protoQuest.ActionsOnActivation[actionNumber].DialogName;
                            callback.Add(() =>
                            {
                                string DialogName = protoQuest.ActionsOnActivation[actionNumber].DialogName;
                                string extraData = protoQuest.ActionsOnActivation[actionNumber].ExtraData;
                                string typeData = protoQuest.ActionsOnActivation[actionNumber].TypeData;
                                Type t = Type.GetType(DialogName);

                                System.Reflection.MethodInfo m = typeof(UIManager).GetMethod("PushDialog", new Type[] { typeof(string), typeof(string) });
                                System.Reflection.MethodInfo methodRef = m.MakeGenericMethod(new Type[] { t });
                                methodRef.Invoke(UIManager.Instance, new object[] { typeData, extraData });
                            });
                            break;
                        }
                        // GoTo: if the dialog is already on the stack, it pops down to it, as the
                        // named Exit case does, and does nothing when it is already on top.
                        // Otherwise it pushes it by reflection, as Push does.
                        case ProtoDialog.ProtoButtonAction.ProtoButtonActionType.GoTo:
                        {
                            if (UIManager.Instance.IsDialogOnStack(protoQuest.ActionsOnActivation[i].DialogName))
                            {
                                if (UIManager.Instance.TopDialog != null &&
                                    UIManager.Instance.TopDialog.GetComponent(protoQuest.ActionsOnActivation[i].DialogName) == null)
                                {
                                    int actionVal = i;
                                    UIManager.Instance.DialogNameToPopLoadScreen = protoQuest.ActionsOnActivation[actionVal].DialogName;
                                    callback.Add(() =>
                                    {
                                        if (UIManager.Instance.IsDialogOnStack(protoQuest.ActionsOnActivation[actionVal].DialogName))
                                        {
                                            while (UIManager.Instance.TopDialog.GetComponent(protoQuest.ActionsOnActivation[actionVal].DialogName) == null)
                                            {
                                                UIManager.Instance.PopDialog(1, true);
                                            }
                                        }
                                    });
                                }
                            }
                            else
                            {
                                int numberToActivate = i;
                                UIManager.Instance.DialogNameToPopLoadScreen = protoQuest.ActionsOnActivation[numberToActivate].DialogName;
                                callback.Add(() =>
                                {
                                    string DialogName = protoQuest.ActionsOnActivation[numberToActivate].DialogName;
                                    string extraData = protoQuest.ActionsOnActivation[numberToActivate].ExtraData;
                                    string typeData = protoQuest.ActionsOnActivation[numberToActivate].TypeData;
                                    Type t = Type.GetType(DialogName);

                                    System.Reflection.MethodInfo m = typeof(UIManager).GetMethod("PushDialog", new Type[] { typeof(string), typeof(string) });
                                    System.Reflection.MethodInfo methodRef = m.MakeGenericMethod(new Type[] { t });
                                    methodRef.Invoke(UIManager.Instance, new object[] { typeData, extraData });
                                });
                            }
                            break;
                        }
                    }
                }

                // With a zero delay the actions run at once inside a load screen pushed without a
                // fade. The callback runs every action in list order, reapplies the visibility
                // lists, then pops the load screen.
                if(protoQuest.PerformActionDelay == FixedPointNumber.Zero)
                {
                    UIManager.Instance.PushLoadScreenNoFadeWithCallback(()=>{
                        for(int i = 0; i < callback.Count; i++)
                        {
                            callback[i]();
                        }
                        ApplyUIVisibilityChanges(protoQuest.HideUIOnActivation, protoQuest.ShowUIOnActivation);
                        UIManager.Instance.PopLoadScreen(.5f);
                    }, string.Empty);
                }
                else if (mDelayedActionLT == -1)
                {
                    // With a nonzero delay the whole batch waits PerformActionDelay; the stored id
                    // blocks other batches until the callback clears it.
                    LTDescr descr = LeanTween.delayedCall(protoQuest.PerformActionDelay.ToFloat(), (f) =>
                    {
                        // Cleared first, so a quest activating from inside this callback can
                        // schedule its own batch.
                        mDelayedActionLT = -1;
                        UIManager.Instance.PushLoadScreenNoFadeWithCallback(()=>{
                            for(int i = 0; i < callback.Count; i++)
                            {
                                callback[i]();
                            }
                            ApplyUIVisibilityChanges(protoQuest.HideUIOnActivation, protoQuest.ShowUIOnActivation);
                            UIManager.Instance.PopLoadScreen(.5f);
                        }, string.Empty);
                    });
                    mDelayedActionLT = descr.id;
                }
            }

            // Visibility is applied now as well as after the actions, so objects that exist
            // already change at once and those created by the actions are caught later.
            ApplyUIVisibilityChanges(protoQuest.HideUIOnActivation, protoQuest.ShowUIOnActivation);

            if (protoQuest.ShowMeOnActivation)
            {
                baseUX.QuestManager.ShowMe(protoQuest);
            }

            if (protoQuest.ShowVersusOnActivation)
            {
                // A staged versus dialog using the current generated battle and the fixed override
                // sprite "zoe_vs"; it plays out one second after it loads.
                UIManager.Instance.ShowDialog<VersusDialog>(new VersusDialog.SetupData
                {
                    IsFake = true,
                    LeftGodOverrideSprite = "zoe_vs",
                    Battle = Anvil.BattleSim.GeneratedBattle,
                    LoadedCallback = () => {
                        LeanTween.delayedCall(1, () => {
                            UIManager.VersusDialog.PlayOut();
                        });
                    }
                });
            }

            if (protoQuest.HideDeployZoneOnActivation)
            {
                baseUX.TerrainVisual.DeploymentUX.ClearDeployment();
            }

            // The quest id stays in PendingQuestMessages during the delay, so repeated events,
            // including those from ShowCurrentQuestMessaging, cannot schedule the same dialog
            // twice.
            if(protoQuest.DialogToShowOnActivation != null && PendingQuestMessages.Contains(protoQuest.Id) == false)
            {
                PendingQuestMessages.Add(protoQuest.Id);
                LeanTween.delayedCall( protoQuest.DialogToShowOnActivation.Delay, () =>
                {
					// Removed before the activity check, so the quest can be scheduled again even
					// if nothing is shown this time.
					PendingQuestMessages.Remove(protoQuest.Id);

					if(Anvil.BuilderSim.QuestManager.IsQuestActive(protoQuest.Id))
					{
						// The dialog's QuestType picks the display: Toaster shows the quest
						// toaster, NameInput opens a forced name change, and any other type uses a
						// QuestMessage.
						if( protoQuest.DialogToShowOnActivation.QuestType == MessageType.Toaster )
						{
							UIManager.Instance.ShowQuestToaster(protoQuest);
						}
						else if( protoQuest.DialogToShowOnActivation.QuestType == MessageType.NameInput )
						{
							// The account dialog is pushed only if one is not already on the
							// stack.
							if (UIManager.Instance.IsDialogOnStack<AccountDialog>() == false)
							{
								UIManager.Instance.PushDialog<AccountDialog>(new AccountDialog.SetupState {
									title = protoQuest.DialogToShowOnActivation.Title,
									forceNameChange = true
								});
							}
						}
						else
						{
							// A topmost QuestMessage is reused through Setup. A new one is pushed
							// only when none is anywhere on the stack, so if one sits below
							// another dialog, nothing is shown.
							var q = UIManager.Instance.GetTopDialog<QuestMessage>();

							if(q == null && UIManager.Instance.IsDialogOnStack<QuestMessage>() == false)
							{
								UIManager.Instance.PushDialog<QuestMessage>(new QuestMessage.SetupState {
                                    message = protoQuest.DialogToShowOnActivation.Flavor,
                                    imageLocation = protoQuest.DialogToShowOnActivation.ImagePosition,
                                    side = protoQuest.DialogToShowOnActivation.Location,
                                    sprite = protoQuest.DialogToShowOnActivation.Image,
                                    secondarySprite = protoQuest.DialogToShowOnActivation.OtherImage,
                                    secondaryBackerSprite = protoQuest.DialogToShowOnActivation.OtherBackerImage,
                                    otherImageLocation = protoQuest.DialogToShowOnActivation.OtherImagePosition,
                                    showBoth = protoQuest.DialogToShowOnActivation.Both,
                                    backerSprite = protoQuest.DialogToShowOnActivation.BackerImage,
                                    closeAfterButtonPress = protoQuest.DialogToShowOnActivation.TouchToDismiss,
                                    okButtonText = protoQuest.DialogToShowOnActivation.Button,
                                    voiceClip = protoQuest.DialogToShowOnActivation.VoiceClip,
                                    quest = protoQuest,
                                    darkenPct = protoQuest.DialogToShowOnActivation.DarkenPct,
                                    fade = protoQuest.DialogToShowOnActivation.Fade,
                                    showGodBG = protoQuest.DialogToShowOnActivation.ShowGodBG,
                                    closeWhenQuestCompletes = protoQuest.DialogToShowOnActivation.DismissWhenQuestCompletes,
                                    dialogClickSound = protoQuest.DialogToShowOnActivation.ButtonClickSound
                                });
							}
							else if(q != null)
							{
								q.Setup(new QuestMessage.SetupState {
                                    message = protoQuest.DialogToShowOnActivation.Flavor,
                                    imageLocation = protoQuest.DialogToShowOnActivation.ImagePosition,
                                    side = protoQuest.DialogToShowOnActivation.Location,
                                    sprite = protoQuest.DialogToShowOnActivation.Image,
                                    secondarySprite = protoQuest.DialogToShowOnActivation.OtherImage,
                                    secondaryBackerSprite = protoQuest.DialogToShowOnActivation.OtherBackerImage,
                                    otherImageLocation = protoQuest.DialogToShowOnActivation.OtherImagePosition,
                                    showBoth = protoQuest.DialogToShowOnActivation.Both,
                                    backerSprite = protoQuest.DialogToShowOnActivation.BackerImage,
                                    closeAfterButtonPress = protoQuest.DialogToShowOnActivation.TouchToDismiss,
                                    okButtonText = protoQuest.DialogToShowOnActivation.Button,
                                    voiceClip = protoQuest.DialogToShowOnActivation.VoiceClip,
                                    quest = protoQuest,
                                    darkenPct = protoQuest.DialogToShowOnActivation.DarkenPct,
                                    fade = protoQuest.DialogToShowOnActivation.Fade,
                                    showGodBG = protoQuest.DialogToShowOnActivation.ShowGodBG,
                                    closeWhenQuestCompletes = protoQuest.DialogToShowOnActivation.DismissWhenQuestCompletes,
                                    dialogClickSound = protoQuest.DialogToShowOnActivation.ButtonClickSound
                                }, null);
								// The toaster is hidden after reuse so that it does not overlap
								// the refreshed dialog.
								UIManager.Instance.HideQuestToaster();
							}
						}
					}
                });
            }

            // Pans the camera after Delay, either to TargetX/TargetY, used as world x and z with y
            // 0, or to a named object. A missing named object is retried with a zero-delay call,
            // but a missing TerrainVisual or camera ends the attempt without a retry.
            if (protoQuest.CameraMoveOnActivation != null)
            {
                var activeUX = Anvil.ActiveUX;
                Action delayedCB = null;
                delayedCB = () => {
                    // Re-read on each attempt, because the active UX may change between retries.
                    activeUX = Anvil.ActiveUX;
                    if (activeUX.TerrainVisual != null && activeUX.TerrainVisual.ActiveCamera != null)
                    {
                        if (String.IsNullOrEmpty(protoQuest.CameraMoveOnActivation.TargetName))
                        {
                            var cameraControl = activeUX.TerrainVisual.ActiveCamera.GetComponent<CameraControl>();
                            if (cameraControl != null)
                            {
                                Vector3 point = new Vector3(protoQuest.CameraMoveOnActivation.TargetX, 0, protoQuest.CameraMoveOnActivation.TargetY);
                                cameraControl.PanTo(point, protoQuest.CameraMoveOnActivation.MoveTime, false, false, protoQuest.CameraMoveOnActivation.XPercent, protoQuest.CameraMoveOnActivation.YPercent);
                                UIManager.Instance.PopLoadScreen(.5f);
                            }
                        }
                        else
                        {
                            var uxObj = activeUX.FindNamedObjectUX(protoQuest.CameraMoveOnActivation.TargetName);
                            if (uxObj != null)
                            {
                                var cameraControl = activeUX.TerrainVisual.ActiveCamera.GetComponent<CameraControl>();
                                if (cameraControl != null)
                                {
                                    cameraControl.PanToBuilding(uxObj, protoQuest.CameraMoveOnActivation.MoveTime, false, false, protoQuest.CameraMoveOnActivation.XPercent, protoQuest.CameraMoveOnActivation.YPercent);
                                    UIManager.Instance.PopLoadScreen(.5f);
                                }
                            }
                            else
                            {
                                LeanTween.delayedCall(0f, delayedCB);
                            }
                        }
                    }
                };
                LeanTween.delayedCall(protoQuest.CameraMoveOnActivation.Delay, delayedCB);
            }

            if (protoQuest.DeploymentOnActivation != null)
            {
                var battle = Anvil.BattleSim;
                if (battle != null)
                {
                    // Builds a card reference from CardId with both other arguments 1, creates an
                    // attacker unit, places it at DeployLocation and summons it. Nothing happens
                    // when there is no battle or unit creation returns null.
                    var cardRef = new RuntimeCardReference(protoQuest.DeploymentOnActivation.CardId, 1, 1);
                    var unit = battle.CreateUnit(cardRef, EVVONEX.PELMEVEL.RTS.Team.Attacker);
                    if (unit != null)
                    {
                        unit.Position = protoQuest.DeploymentOnActivation.DeployLocation.ToFVector2();
                        battle.SummonUnit(unit);
                    }
                }
            }


            // After PerformActionDelay, this keeps retrying with zero-delay calls until the named
            // object exists with an active, enabled animator. It then sets the trigger and/or sets
            // the bool to true, each by the hash of its name.
            if (protoQuest.AnimTriggerTargetOnActivation != null)
            {
                Action delayedCB = null;
                delayedCB = () => {
                    var uxObj = Anvil.ActiveUX.FindNamedObjectUX(protoQuest.AnimTriggerTargetOnActivation);
                    if (uxObj != null && uxObj.AnimatorIsActiveAndEnabled)
                    {
                        if (protoQuest.AnimTriggerToSetOnActivation != null)
                        {
                            uxObj.SetAnimTrigger(protoQuest.AnimTriggerToSetOnActivation.StringToHash());
                        }
                        if (protoQuest.AnimBoolToSetOnActivation != null)
                        {
                            uxObj.SetAnimBool(protoQuest.AnimBoolToSetOnActivation.StringToHash(), true);
                        }
                    }
                    else
                    {
                        LeanTween.delayedCall(0f, delayedCB);
                    }
                };
                LeanTween.delayedCall(protoQuest.PerformActionDelay.ToFloat(), delayedCB);
            }

            // Runs once after PerformActionDelay with no retry, and only affects an object found
            // as an RTSBattleObjectUX.
            if(protoQuest.InstakillTargetOnActivation != null)
            {
                LeanTween.delayedCall(protoQuest.PerformActionDelay.ToFloat(), (f) =>
                {
                    var found = baseUX.FindNamedObjectUX(protoQuest.InstakillTargetOnActivation) as EVVONEX.UX.RTS.RTSBattleObjectUX;
                    if (found != null)
                    {
                        found.Unit.InstaKill(false);
                    }
                });
            }

            // Exits the battle immediately, without waiting for PerformActionDelay.
            if(protoQuest.EndBattleOnActivation)
            {
                var battleSim = Anvil.BattleSim;
                if (battleSim != null)
                    battleSim.SimCommandExitBattle();
            }

            // After Delay, shows an arrow while the quest is active, retrying every second until
            // the target is found. Once the quest is inactive, the retries stop.
            if(protoQuest.ArrowToShowOnActivation != null)
            {
                Action delayedShowArrow = null;
                delayedShowArrow = () => {
                    if (Anvil.BuilderSim.QuestManager.IsQuestActive(protoQuest.Id) == true)
                    {
                        string targetName = protoQuest.ArrowToShowOnActivation.TargetName;
                        // A "{0}" in the target name is replaced by the name of the last rare card
                        // received.
                        if (targetName.Contains("{0}"))
                        {
                            targetName = string.Format(targetName, Anvil.BuilderSim.LastRareCardRecieved.Name);
                        }

                        GameObject obj = null;
                        // Unit targets resolve to the battle object's visual. Other targets are
                        // looked up by GameObject.Find and replaced by their child "Arrow_" plus
                        // the direction name when that child exists.
                        if (protoQuest.ArrowToShowOnActivation.TargetType == ShowArrowDefinition.ItemType.Unit)
                        {
                            var tmpObj = baseUX.FindNamedObjectUX(targetName);
                            if(tmpObj != null)
                            {
                                obj = tmpObj.Visual.gameObject;
                            }
                        }
                        else
                        {
                            obj = GameObject.Find(targetName);
                            var dir = protoQuest.ArrowToShowOnActivation.ArrowDirection.ToString();
                            var subObj = obj.GetNamedChild("Arrow_" + dir);
                            if(subObj != null)
                            {
                                obj = subObj;
                            }
                        }

                        if(obj == null)
                        {
                            LeanTween.delayedCall(1f, delayedShowArrow);
                        }
                        else
                        {
                            ArrowIndicator.AddArrowIndicator(
                                obj,
                                protoQuest.ArrowToShowOnActivation.ArrowDirectionInDegrees,
                                Vector3.zero,
                                protoQuest.ArrowToShowOnActivation.WaitForDialog,
                                protoQuest.ArrowToShowOnActivation.SelectedObject,
                                false,
                                protoQuest.ArrowToShowOnActivation.ResetQuestOnOther ? protoQuest : null
                            );
                        }
                    }
                };
                LeanTween.delayedCall(protoQuest.ArrowToShowOnActivation.Delay, delayedShowArrow);
            }

            // After Delay, highlights the named object through DarkeningLayer while the quest is
            // active, applying the same "{0}" substitution as the arrow.
            if(protoQuest.HighlightItemOnActivation != null)
            {
                Action delayedHighlight = null;
                delayedHighlight = () => 
                {
                    if (Anvil.BuilderSim.QuestManager.IsQuestActive(protoQuest.Id) == true)
                    {
                        string targetName = protoQuest.HighlightItemOnActivation.TargetName;
                        GameObject target = null;
                        if (targetName.Contains("{0}"))
                        {
                            targetName = string.Format(targetName, Anvil.BuilderSim.LastRareCardRecieved.Name);
                        }

                        target = GameObject.Find(targetName);
                        if(target == null)
                        {
                            // The retry delay is the frame time when this is scheduled, so the
                            // search repeats roughly once per frame.
                            LeanTween.delayedCall(Time.deltaTime, delayedHighlight);
                        }
                        else
                        {
                            DarkeningLayer.HighlightItem(
                                target, 
                                protoQuest.HighlightItemOnActivation.DarkenValue, 
                                protoQuest.HighlightItemOnActivation.WaitForDialog, 
                                protoQuest.HighlightItemOnActivation.SelectedObject
                            );
                        }
                    }
                };
                // The darkening layer and its parent are made interactive and raycast-blocking,
                // and the layer activated, right away, before the highlight target has been found.
                UIManager.Instance.DarkeningLayer.transform.parent.GetComponent<CanvasGroup>().interactable = true;
                UIManager.Instance.DarkeningLayer.transform.parent.GetComponent<CanvasGroup>().blocksRaycasts = true;
                UIManager.Instance.DarkeningLayer.GetComponent<CanvasGroup>().interactable = true;
                UIManager.Instance.DarkeningLayer.GetComponent<CanvasGroup>().blocksRaycasts = true;
                UIManager.Instance.DarkeningLayer.gameObject.SetActive(true);

                LeanTween.delayedCall(protoQuest.HighlightItemOnActivation.Delay, delayedHighlight);
            }
        }
    }

    /// <summary>
    /// The QuestMessage is popped only when it is the top dialog; one lower on the stack is left
    /// alone.
    /// </summary>
    public static void HideQuestMessaging()
    {
        UIManager.Instance.HideQuestToaster();
        var dlg = UIManager.Instance.GetTopDialog<QuestMessage>();
        if(dlg != null)
        {
            UIManager.Instance.PopDialog<QuestMessage>();
        }
    }

    /// <summary>
    /// True while the toaster is showing or a QuestMessage is anywhere on the dialog stack.
    /// </summary>
    public static bool IsQuestMessageShowing()
    {
        return UIManager.Instance.QuestToasterInstance.IsShowing || UIManager.Instance.IsDialogOnStack<QuestMessage>();
    }

    public static bool PendingHighlight = false;
    /// <summary>
    /// Ids of quests whose activation dialog is waiting out its delay. The list is created on first
    /// use by the property below.
    /// </summary>
    static List<ProtoId> sPendingQuestMessages;
    static List<ProtoId> PendingQuestMessages
    {
        get
        {
            if(sPendingQuestMessages == null)
            {
                sPendingQuestMessages = new List<ProtoId>();
            }
            return sPendingQuestMessages;
        }
    }

    /// <summary>
    /// Timers already scheduled still fire after a clear; their Remove simply finds nothing, and
    /// they still show their dialog.
    /// </summary>
    public static void ClearPendingQuestMessages()
    {
        if(sPendingQuestMessages != null)
        {
            sPendingQuestMessages.Clear();
        }
    }

    /// <summary>
    /// Reused buffer passed by ref to GetActiveFtueQuests and cleared after each call, so quest
    /// instances are not held between calls.
    /// </summary>
    static List<QuestInstance> sShowCurrentQuestMessagingQuests;
    /// <summary>
    /// Raises the quest-message event again, with true, for each active FTUE quest. Quests whose
    /// dialog is still pending are skipped so that their delay is not scheduled twice.
    /// </summary>
    public static void ShowCurrentQuestMessaging(EVVONEX.UX.RTS.RTSBaseModeUX modeUX)
    {
        var battleSim = Anvil.BuilderSim;
        battleSim.QuestManager.GetActiveFtueQuests(ref sShowCurrentQuestMessagingQuests);
        for(int i = 0; i < sShowCurrentQuestMessagingQuests.Count; i ++)
        {
            var dir = sShowCurrentQuestMessagingQuests[i];
            if(dir != null)
            {
                if(PendingQuestMessages.Contains(dir.Proto.Id))
                {
                    continue;
                }
                RTSBuilderEvents.SimEventQuestMessage(battleSim, true, dir.Proto.Id);
            }
        }
        sShowCurrentQuestMessagingQuests.Clear();
    }
}
