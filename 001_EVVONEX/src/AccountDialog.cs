/*
 * Shows an input prefilled with the session player's raw name and, on accept, sends a changed name
 * through the session while a ConnectingDialog covers the wait; both result callbacks pop it.
 * Setup must run before the buttons, since it reads the optional SetupState that can force a name
 * change. In forced mode, cancel and exit do nothing, and accepting an empty or unchanged name is
 * reported as a failure, so the dialog can only close after a successful change. Server failure
 * codes and the local checks share one message switch.
 */
using System;
using EVVONEX;
using EVVONEX.Anvil;
using EVVONEX.Core.Localization;
using TMPro;
using UnityEngine;
using Anvil = EVVONEX.Anvil;

/// <summary>
/// Dialog that lets the player change their player name.
/// </summary>
public class AccountDialog : DialogBase
{
    public TMP_InputField PlayerNameInput;
    public TextMeshProUGUI Title;

    /// <summary>
    /// Copied from SetupState.forceNameChange in Setup and read by accept and cancel; exit reads
    /// the stored SetupState instead.
    /// </summary>
    private bool mForceNameChange = false;
    
    public class SetupState
    {
        public bool forceNameChange = false;
        public string title;
    }

    private SetupState _setupState = null;

    public override void Setup(object state, System.Action callback)
    {
        // A null raw name becomes empty, so the field never holds null when accept reads it.
        PlayerNameInput.text = Anvil.Anvil.Session.Sim.Player.RawName ?? string.Empty;

        // Any other state object, or null, leaves _setupState null, the dialog optional, and the
        // prefab's title in place.
        _setupState = state as SetupState;

        if (_setupState != null)
        {
            if (!string.IsNullOrEmpty(_setupState.title))
                Title.text = _setupState.title;

            mForceNameChange = _setupState.forceNameChange;
        }
        
        // The state has been consumed here, so null is forwarded to the base class.
        base.Setup(null, callback);
    }

    public override void Show()
    {  
        base.Show();

        UIManager.Instance.PopLoadScreen(0.5f);
    }

    public void ShowRaveClicked()
    {
        Anvil.Anvil.ShowRave();
    }

    public void OnAcceptClicked()
    {
        string playerName = PlayerNameInput.text;

        // Only a non-empty name that differs from the current raw name is sent. Keeping the same
        // name in a forced dialog falls to the notchanged branch below.
        if (!string.IsNullOrEmpty(playerName) && playerName != Anvil.Anvil.Session.Sim.Player.RawName)
        {
            UIManager.Instance.PushDialog<ConnectingDialog>();   
            Anvil.Anvil.Session.SetPlayerName(playerName, OnNameChangeSuccess, OnNameChangeFailure);
            
            // The overlay is told to update right after the request is issued, before either
            // callback has run.
            BuilderOverlay builderOverlay = UIManager.Instance.GetTopDialog<BuilderOverlay>();
            if (builderOverlay != null)
            {
                builderOverlay.UpdatePlayerName();
            }
        }
        else if (mForceNameChange)
        {
            if (string.IsNullOrEmpty(playerName))
            {
                OnNameChangeFailure("unacceptable");
            }
            else
            {
                OnNameChangeFailure("notchanged");
            }
        }
        else
        {
            OnCancelClicked();
        }
    }

    public void OnCancelClicked()
    {
        if (mForceNameChange)
        {
            return;
        }

        UIManager.Instance.PopDialog(this);
    }

    private void OnNameChangeSuccess()
    {
        // The dialog closes itself only when a BuilderOverlay is on the stack; otherwise it stays
        // open after success.
        UIManager.Instance.PopDialog<ConnectingDialog>();   
        if (UIManager.Instance.IsDialogOnStack<BuilderOverlay>())
        {
            BuilderOverlay builderOverlay = UIManager.Instance.GetTopDialog<BuilderOverlay>();
            builderOverlay.PlayerName.text = Anvil.Anvil.Session.Sim.Player.Name;

            if (Anvil.Anvil.ActiveUX != null && Anvil.Anvil.ActiveUX.QuestManager != null)
            {
                Anvil.Anvil.ActiveUX.QuestManager.FireEvent(new EVVONEX.PELMEVEL.RTS.EventDescription(
                    "event",
                    "nameChange",
                    "success",
                    Anvil.Anvil.Session.Sim.Player.Name));
            }

            UIManager.Instance.PopDialog(this);
        }
    }

    private void OnNameChangeFailure(string error)
    {
        UIManager.Instance.PopDialog<ConnectingDialog>();   
        // unacceptable and notchanged come from the local checks in OnAcceptClicked; any code not
        // matched gets the generic message.
        if (error == "unacceptable")
        {
            UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly,
                "Error",
                "The name must be 3-16 characters, only contain numbers, letters and underscores, and not begin with a number.",
                null,
                null);
        }
        else if (error == "taken")
        {
            UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly,
                "Error",
                "Another account with this name already exists.",
                null,
                null);
        }
        else if (error == "notchanged")
        {
            UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly,
                "Error",
                "The name must be changed at this time.",
                null,
                null);
        }
        else
        {
            UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly,
                "Error",
                "Could not change name",
                null,
                null);
        }
    }

    public override void OnExitButtonClicked()
    {
        if (_setupState == null || !_setupState.forceNameChange)
        {
            base.OnExitButtonClicked();
        }
    }
}
