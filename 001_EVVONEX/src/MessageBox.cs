/*
 * Runs a message dialog on top of DialogBase, configured by a SetupState passed to Setup. Setup
 * copies the title and message into whichever legacy Text and TextMeshPro fields are assigned,
 * picks the one- or two-button layout and toggles the guide image. Button clicks, the back button
 * and clicks off the dialog all resolve to okCb or cancelCb. With closeAfterButtonPress set, that
 * callback goes to the inherited OnCloseAction and the dialog is popped from UIManager. Without
 * it, the dialog stays open.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using EVVONEX.Core.Localization;
using TMPro;

public class MessageBox : DialogBase 
{
	/// <summary>
	/// btnState defaults to CheckOnly and charState to None, the first members of their enums.
	/// closeAfterButtonPress defaults to true through the constructor, and the other flags default
	/// to false.
	/// </summary>
	public class SetupState 
	{
		public MessageBox.ButtonState btnState;

        public MessageBox.CharacterPose charState;

        public string title;

		public string message;

		public LocalizedString okLabel = EVVONEX.UX.BuiltInStrings.Instance.BUTTON_OK;

        /// <summary>
        /// Any non-null okButtonText, even an empty one, replaces okLabel on the confirming button;
        /// cancelButtonText and cancelLabel work the same way.
        /// </summary>
        public string okButtonText;

        public string cancelButtonText;

		public LocalizedString cancelLabel = EVVONEX.UX.BuiltInStrings.Instance.BUTTON_CANCEL;

		public Action okCb;

		public Action cancelCb;

		public bool closeAfterButtonPress;

        /// <summary>
        /// When true, OnExitButtonClicked ignores the back button; OnClickOffDialog still works
        /// when called directly.
        /// </summary>
        public bool disableHardwareBackButton;

        public SetupState(bool closeAfterButtonPress_ = true)
		{
			closeAfterButtonPress = closeAfterButtonPress_;
		}
	}

	public enum ButtonState 
	{
		CheckOnly,
		CheckAndX,
        /// <summary>
        /// Shows the same single button as CheckOnly and differs only in that a click off the
        /// dialog routes to cancelCb instead of okCb.
        /// </summary>
        CheckOnlyExitClick,
    }


    public enum CharacterPose
    {
        None,
        Default,
    }
    
	public UnityEngine.UI.Text Title;
    public TextMeshProUGUI Title_TMP;
    public UnityEngine.UI.Text Message;
	public TMPro.TextMeshProUGUI Message_TMP;
	public GameObject CheckOnly;
	public GameObject CheckAndX;
	public UnityEngine.UI.Text CheckOnlyLabel;
    public TextMeshProUGUI CheckOnlyLabel_TMP;
    public UnityEngine.UI.Text CheckAndXOKLabel;
    public TextMeshProUGUI CheckAndXOKLabel_TMP;
    public UnityEngine.UI.Text CheckAndXCancelLabel;
    public TextMeshProUGUI CheckAndXCancelLabel_TMP;
    public UnityEngine.UI.Image DarkBG;
	public RectTransform VisiblePanel;
    public GameObject FTUEGuideImage;
	
	protected SetupState mState;
	private Action mCloseCB;

	public override void Setup(object state, Action callback) 
	{
		// Any object that isn't a SetupState becomes null here, and a null state keeps the
		// previous mState. The first call must therefore pass a SetupState, or SetButtonState has
		// no state to read.
		Setup(state as SetupState, callback);
	}

	private void Setup(SetupState state, Action callback) 
	{
		if (state != null)
		{
			mState = state;

			if (Title != null && state != null)
			{
				Title.text = state.title;
			}

            if(Title_TMP != null && state != null)
            {
                Title_TMP.text = state.title;
            }
            
			if (Message != null && state != null)
			{
				Message.text = state.message;
			}

            if (Message_TMP != null && state != null)
            {
                Message_TMP.text = state.message;
            }
		}

		// Runs outside the null check, so with a null state the buttons and guide image are set
		// from the previously stored state.
		SetButtonState();

        if (mState.charState == CharacterPose.None)
        {
            if (FTUEGuideImage != null)
                FTUEGuideImage.SetActive(false);
        }
        else
        {
            if(FTUEGuideImage != null)
                FTUEGuideImage.SetActive(true);
        }

        // The base is passed only the callback with a null state; all content has already been
        // applied from mState above.
        base.Setup(null, callback);
	}

	public override void Show() 
	{
		base.Show();
	}

	private void OnDoneTweenOut() 
	{
		// Wraps the chosen callback into OnCloseAction before popping the dialog; with a null
		// callback, OnCloseAction keeps whatever it held before.
		if (mCloseCB != null) 
		{
			OnCloseAction = () => {
				mCloseCB();
            };
		}

		UIManager.Instance.PopDialog(this);
	}
	
	public override void Hide() 
	{
		base.Hide();
	}

    private bool _closing = false;
    
	public void OnClick(GameObject caller) 
	{
        // Once a close has started, further clicks are ignored. _closing is never reset in this
        // class, so an instance closes at most once.
        if (_closing)
        {
            return;
        }
        
		bool close = false;

        // Buttons are told apart by their GameObject name, so a button not named OKButton or
        // CancelButton does nothing when clicked.
        switch(caller.name)
		{
			case "OKButton":
				// When closing, the callback is stored for OnDoneTweenOut instead of being called.
				// Otherwise it runs at once and the dialog stays open.
				if (mState.closeAfterButtonPress) 
				{
					mCloseCB = mState.okCb;
					close = true;
				} 
                else if (mState.okCb != null)
                {
                    mState.okCb();
                }
				break;

			case "CancelButton":
				if (mState.closeAfterButtonPress) 
				{
					mCloseCB = mState.cancelCb;
					close = true;
				} 
                else if (mState.cancelCb != null)
                {
                    mState.cancelCb();
                }
				break;
		};

		if (close)
        {
            // The flag is set before the sound and the pop, so a click arriving during them is
            // dropped.
            _closing = true;
            PlaySound("ui_button_default");
            OnDoneTweenOut();
        }
	}

    public override void OnExitButtonClicked()
    {
        if (!mState.disableHardwareBackButton)
        {
            OnClickOffDialog();
        }
    }

    public void OnClickOffDialog()
    {
        if (_closing)
        {
            return;
        }
        
        bool close = false;
        // A click off the dialog picks okCb for CheckOnly and cancelCb for both other layouts; a
        // CheckAndX dialog treats it as Cancel.
        if (mState.btnState == ButtonState.CheckOnly)
        {
            if (mState.closeAfterButtonPress)
            {
                mCloseCB = mState.okCb;
                close = true;
            }
            else if (mState.okCb != null)
            {
                // Unlike OnClick, a click off the dialog that does not close it doesn't run the
                // callback now. The callback is deferred into OnCloseAction and the dialog stays
                // open.
                this.OnCloseAction = () =>
                {
                    mState.okCb();
                };
            }
        }
        else
        {
            if (mState.closeAfterButtonPress)
            {
                mCloseCB = mState.cancelCb;
                close = true;
            }
            else if (mState.cancelCb != null)
            {
                this.OnCloseAction = () =>
                {
                    mState.cancelCb();
                };
            }
        }

        if (close)
        {
            _closing = true;
            PlaySound("ui_button_default");
            OnDoneTweenOut();
        }
    }
    
    private void PlaySound(string name)
    {
        // Any exception from the audio call is swallowed because OnDoneTweenOut runs next. A throw
        // here would leave _closing set with the dialog never popped.
        try
        {
            BFAudioManager.PlaySound(name);
        }
        catch
        {
        }
    }

    protected override void PostShow()
    {
        base.PostShow();
    }

    protected void SetButtonState() 
	{
		// CheckOnly and CheckAndX are activated without null checks, so both must be assigned,
		// while each label is optional. Both the Text and TextMeshPro variants are filled when
		// present.
		switch (mState.btnState) 
		{
			case ButtonState.CheckAndX:
                CheckOnly.SetActive (false);
				CheckAndX.SetActive (true);

                if (mState.okButtonText == null)
                {
                    if (CheckAndXOKLabel != null)
                    {
                        CheckAndXOKLabel.text = (string)mState.okLabel;
                    }

                    if (CheckAndXOKLabel_TMP != null)
                    {
                        CheckAndXOKLabel_TMP.text = (string)mState.okLabel;
                    }
                }
                else
                {
                    if (CheckAndXOKLabel != null)
                    {
                        CheckAndXOKLabel.text = mState.okButtonText;
                    }

                    if (CheckAndXOKLabel_TMP != null)
                    {
                        CheckAndXOKLabel_TMP.text = mState.okButtonText;
                    }
                }

                if (mState.cancelButtonText == null)
                {
                    if (CheckAndXCancelLabel != null)
                    {
                        CheckAndXCancelLabel.text = (string)mState.cancelLabel;
                    }                    
                    if (CheckAndXCancelLabel_TMP != null)
                    {
                        CheckAndXCancelLabel_TMP.text = (string)mState.cancelLabel;
                    }
                }
                else
                {
                    if (CheckAndXCancelLabel != null)
                    {
                        CheckAndXCancelLabel.text = mState.cancelButtonText;
                    }
                    
                    if (CheckAndXCancelLabel_TMP != null)
                    {
                        CheckAndXCancelLabel_TMP.text = mState.cancelButtonText;
                    }
                }
				break;

			// Both single-button states fill the same CheckOnlyLabel fields, so they look
			// identical on screen.
			case ButtonState.CheckOnly:
                CheckOnly.SetActive(true);
                CheckAndX.SetActive(false);

                if (mState.okButtonText == null)
                {
                    if (CheckOnlyLabel != null)
                    {
                        CheckOnlyLabel.text = (string)mState.okLabel;
                    }

                    if (CheckOnlyLabel_TMP != null)
                    {
                        CheckOnlyLabel_TMP.text = (string)mState.okLabel;
                    }
                }
                else
                {
                    if (CheckOnlyLabel != null)
                    {
                        CheckOnlyLabel.text = mState.okButtonText;
                    }

                    if (CheckOnlyLabel_TMP != null)
                    {
                        CheckOnlyLabel_TMP.text = mState.okButtonText;
                    }
                }
                break;

            case ButtonState.CheckOnlyExitClick:
                CheckOnly.SetActive(true);
                CheckAndX.SetActive(false);

                if (mState.okButtonText == null)
                {
                    if (CheckOnlyLabel != null)
                    {
                        CheckOnlyLabel.text = (string)mState.okLabel;
                    }

                    if (CheckOnlyLabel_TMP != null)
                    {
                        CheckOnlyLabel_TMP.text = (string)mState.okLabel;
                    }
                }
                else
                {
                    if (CheckOnlyLabel != null)
                    {
                        CheckOnlyLabel.text = mState.okButtonText;
                    }

                    if (CheckOnlyLabel_TMP != null)
                    {
                        CheckOnlyLabel_TMP.text = mState.okButtonText;
                    }
                }
                break;
		}
	}
}
