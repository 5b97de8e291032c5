/*
 * Drives one expandable row of the battle log. Setup stores the record and callbacks, then writes
 * a message and picks a background according to whether the session player was attacker, defender
 * or neither, and sets the starting expanded state. Clicking the row toggles a button panel,
 * resizes the row by the panel's height, then reports the record id and new state to the owner.
 * The buttons open the opponent's profile, share the battle, or fetch and start its replay, with a
 * ConnectingDialog shown while the session call runs. Returning from a replay reopens SocialDialog
 * on its log tab.
 */
using System;
using EVVONEX;
using EVVONEX.Anvil;
using EVVONEX.Core.Localization;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.Server;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Anvil = EVVONEX.Anvil;

public class BattleLogItem : MonoBehaviour
{ 
    public RectTransform RectTransform;
    public RectTransform ButtonsPanel;
    public Image BGImage;
    public TextMeshProUGUI Message;
    public TextMeshProUGUI Time;
    public TextMeshProUGUI Duration;

    private bool _expanded;
    private AttackRecord _record;
    /// <summary>
    /// Receives the record id and the expanded state after each toggle.
    /// </summary>
    private Action<long, bool> _clickedAction;
    private Action<UserInfo> _clickProfile;
    private bool _attacker;

    public void Setup(AttackRecord record, Action<long, bool> selected, Action<UserInfo> clickProfile, bool expanded)
    {
        _record = record;
        _clickedAction = selected;
        _clickProfile = clickProfile;
        Duration.SetText(UIHelpers.PastTimeToString(record.StartTime));

        // A record where the player is neither side is treated as an avenge done on the player's
        // behalf.
        _attacker = _record.AttackerInfo.BFID == Anvil.Anvil.Session.BFID;

        if (_attacker)
        {
            // Overwrites the name stored in the record with the local player's current name, so a
            // rename since the battle shows in the message.
            _record.AttackerInfo.Name = Anvil.Anvil.BuilderSim.Player.Name;
        }
        else if (_record.DefenderInfo.BFID == Anvil.Anvil.Session.BFID)
        {
            _record.DefenderInfo.Name = Anvil.Anvil.BuilderSim.Player.Name;
        }

        Message.SetText(GetAttackLogMessage(_record));
        
        SetBG();
        SetExpanded(expanded);
    }

    public static string GetAttackLogMessage(AttackRecord record)
    {
        if (record.AttackerInfo.BFID == Anvil.Anvil.Session.BFID)
        {
            return record.WasDefenderDefeated ? string.Format("You defeated {0}!", record.DefenderInfo.Name) : string.Format("You lost against {0}!", record.DefenderInfo.Name);
        }
        else if (record.DefenderInfo.BFID == Anvil.Anvil.Session.BFID)
        {
            return record.WasDefenderDefeated ? string.Format("{0} defeated you!", record.AttackerInfo.Name) : string.Format("You defended against {0}!", record.AttackerInfo.Name);
        }
        else
        {
            if (!record.IsAvenge)
            {
                BFDebug.Assert("This should be an avenge log");
            }

            return string.Format("{0} avenged you!", record.AttackerInfo.Name);
        }
    }

    private void SetBG()
    {
        string bgIcon;
        if (_record.AttackerInfo.BFID == Anvil.Anvil.Session.BFID)
        {
            // Blue marks outcomes the player won, either defeating a defender or holding as
            // defender; losses and avenges use the avenge background.
            bgIcon = _record.WasDefenderDefeated ? "FeedBGBlue" : "AVENGE-BG";
        }
        else if (_record.DefenderInfo.BFID == Anvil.Anvil.Session.BFID)
        {
            bgIcon = _record.WasDefenderDefeated ? "AVENGE-BG" : "FeedBGBlue";
        }
        else
        {
            if (!_record.IsAvenge)
            {
                BFDebug.Assert("This should be an avenge log");
            }

            bgIcon = "AVENGE-BG";
        }

        BGImage.sprite = UIManager.GetHackSpriteByName(bgIcon);
    }

    private void SetExpanded(bool expanded)
    {
        float adjustment = 0;
        // Height is read before the panel is hidden when collapsing, and after it is shown when
        // expanding; the adjustment stays zero when the state does not change. For example, a
        // 120-high row with an 80-high panel becomes 200 on expand and 120 again on collapse.
        if (!expanded && _expanded)
        {
            adjustment = -ButtonsPanel.rect.height;
        }

        ButtonsPanel.gameObject.SetActive(expanded);

        if (expanded && !_expanded)
        {
            adjustment = ButtonsPanel.rect.height;
        }

        _expanded = expanded;

        RectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, RectTransform.rect.height + adjustment);
    }

    public void OnClick()
    {
        // Toggled first so the callback receives the new state.
        SetExpanded(!_expanded);
        if (_clickedAction != null)
        {
            _clickedAction(_record.RecordId, _expanded);
        }
    }

    public void ClickProfile()
    {
        UIManager.Instance.PushDialog<ConnectingDialog>();
        // The profile requested is the other side's: the defender when the player attacked,
        // otherwise the attacker.
        Anvil.Anvil.Session.GetUserInfoByBFID(_attacker ? _record.DefenderInfo.BFID : _record.AttackerInfo.BFID, (Response response) =>
        {
            UserInfo profile = UIHelpers.GetProfile(response);
            if (profile != null)
            {
                // A null profile from GetProfile skips the callback.
                _clickProfile(profile);
            }
        });
    }

    public void ClickShare()
    {
        FeedManagerUX.ShareBattleResults(Anvil.Anvil.BuilderSim, _record.RecordId, string.Empty);
        UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly,
            "Replay Shared",
            "Replay successfully shared",
            null,
            null);
    }

    public void OnClickReplay()
    {
        if (_record != null)
        {
            UIManager.Instance.PushDialog<ConnectingDialog>();
            Anvil.Anvil.Session.GetReplay(_record, OnGetReplaySuccess, OnGetReplayError);
        }
        else
        {
            BFDebug.Assert("Trying to click ViewReplay when the log has no replay");
        }
    }

    private void OnGetReplaySuccess(string replayKey, SimulationReplay replay)
    {
        UIManager.Instance.PopDialog<ConnectingDialog>();
        
        BattleSimReplay battleReplay = replay as BattleSimReplay;
        if (string.IsNullOrEmpty(replayKey) || battleReplay == null)
        {
            OnGetReplayError(null);
            return;
        }

        Anvil.Anvil.UxManager.ReturnAction = () =>
        {
            // Set before pushing SocialDialog; the push's completion callback then pops the load
            // screen with a 0.5 duration.
            UIManager.Instance.DialogNameToPopLoadScreen = "SocialDialog";
            UIManager.Instance.PushDialog<SocialDialog>(new SocialDialog.SetupState()
            {
                Tab = SocialDialog.Tab.Log
            }, (a)=>
            {
                UIManager.Instance.PopLoadScreen(0.5f);
            });
        };

        // Stored on the attack record manager before the load screen starts the replay.
        Anvil.Anvil.BuilderSim.AttackRecordManager.CurrentReplayRecord = _record;

        UIManager.Instance.PushLoadScreenWithCallback(() =>
        {
            Anvil.Anvil.UxManager.StartBattleReplay(battleReplay, replayKey, false);
        }, "Loading Replay", 0.5f);
    }

    private void OnGetReplayError(string error = null)
    {
        UIManager.Instance.PopDialog<ConnectingDialog>();
        if (error == null)
        {
            error = "Replay no longer available";
        }
        // Both message box callbacks pop ConnectingDialog again, after it was already popped at
        // the top of this method.
        UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly,
            "Can't view replay",
            error,
            () =>
            {
                UIManager.Instance.PopDialog<ConnectingDialog>();
            },
            () =>
            {
                UIManager.Instance.PopDialog<ConnectingDialog>();
            });
    }
}
