/*
 * Shows one battle feed entry, either as a replay or as an avenge offer. In replay mode, Setup
 * decodes the attack record from the feed payload and fills in missing names. The buttons then
 * fetch and start the replay or open the opponent's profile. In avenge mode, the replay controls
 * are disabled, and the profile button instead checks costs and asks the server to start the
 * avenge. Setup stores _setupState and, in replay mode only, _record, which the click handlers
 * read later.
 */
using System;
using System.Collections.Generic;
using EVVONEX.Core;
using EVVONEX.Core.Localization;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Anvil = EVVONEX.Anvil;

public class ViewReplayDialog : DialogBase
{
    /// <summary>
    /// ViewReplayCallback becomes the UxManager return action when a replay starts.
    /// </summary>
    public class SetupState
    {
        public FeedMessage FeedMessage;
        public Action ViewReplayCallback;
        public bool IsAvenge;
    }

    public TextMeshProUGUI Title;
    public TextMeshProUGUI ButtonLabel;
    public TextMeshProUGUI LikesCount;
    public TextMeshProUGUI Date;
    public Image Image;
    public BFButton ReplayButton;
    public Image PlayButton;
    public GameObject ProfileButton;

    private SetupState _setupState;
    private AttackRecord _record;

    public override void Setup(object state, Action callback)
    {
        // The state must be a SetupState, because every later step reads from it.
        _setupState = state as SetupState;

        if (!_setupState.IsAvenge)
        {
            // The attack record is carried as base64 text under the payload key "sval", and a
            // missing key gives an empty string.
            string base64str = _setupState.FeedMessage.GetStringFromPayload("sval", string.Empty);
            _record = AttackRecord.SerializeFromBase64(base64str);

            Anvil.Anvil.Session.UpdateReplayStatus(new List<AttackRecord>() {(_record)});

            // An attacker name that is empty or equal to "A" is replaced with a name known
            // locally.
            if (_record.AttackerInfo.Name.IsNullOrEmpty() ||
                _record.AttackerInfo.Name == "A")
            {
                // The viewer counts as the attacker when the session id matches the attacker id,
                // or when the feed owner is the attacker.
                bool isAttacker = (_record.AttackerInfo.BFID == Anvil.Anvil.Session.BFID) ||
                                  (_setupState.FeedMessage.OwnerId == _record.AttackerInfo.BFID);

                if (isAttacker)
                {
                    // The feed owner's name is used when the owner is the attacker, and the local
                    // player's name otherwise.
                    _record.AttackerInfo.Name = _setupState.FeedMessage.OwnerId == _record.AttackerInfo.BFID
                        ? _setupState.FeedMessage.OwnerName
                        : Anvil.Anvil.BuilderSim.Player.Name;
                }
                else if (_record.DefenderInfo.BFID == Anvil.Anvil.Session.BFID)
                {
                    // The defender name is filled only when the local session is the defender. In
                    // other cases, the empty name stays.
                    _record.DefenderInfo.Name = Anvil.Anvil.BuilderSim.Player.Name;
                }
            }

            // The profile button is hidden when the defender id is -1 and the local player is the
            // attacker.
            if (_record.DefenderInfo.BFID == -1 && _record.AttackerInfo.BFID == Anvil.Anvil.BuilderSim.Player.BFID)
            {
                ProfileButton.SetActive(false);
            }
        }
        else
        {
            // Avenge mode decodes no record, so there is nothing to replay.
            PlayButton.gameObject.SetActive(false);
            ReplayButton.interactable = false;
        }

        ButtonLabel.SetText(_setupState.IsAvenge ? "Avenge" : "View Profile");
        Title.SetText(_setupState.IsAvenge ? "Avenge" : "View Replay");
        LikesCount.SetText($"{_setupState.FeedMessage.NumLikes}");
        // The feed timestamp is milliseconds since the Unix epoch in UTC. For example, 86,400,000
        // becomes 1970-01-02 00:00 UTC.
        Date.SetText($"{UIHelpers.PastTimeToString(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc) + TimeSpan.FromMilliseconds(_setupState.FeedMessage.Timestamp))}");
        Image.sprite = UIManager.GetHackSpriteByName("HeadToTown");
        base.Setup(state, callback);
    }

    public void OnClickViewProfile()
    {
        // Both avenge paths pop this dialog, either in the server response or when the cost check
        // fails.
        UIManager.Instance.PushDialog<ConnectingDialog>();
        if (_setupState.IsAvenge)
        {
            var avengeCommand = new StartAvengeBattleCommand();
            // Costs are checked locally first, and a failed check shows a message without any
            // server request.
            if (CostHelper.EvaluateAll(avengeCommand.GetCosts(Anvil.Anvil.BuilderSim), Anvil.Anvil.BuilderSim, null))
            {
                Anvil.Anvil.Session.AcquireAvenge(_setupState.FeedMessage, (response) =>
                {
                    UIManager.Instance.PopDialog<ConnectingDialog>();

                    // An error, or a response with no data, is reported as an already-avenged
                    // battle.
                    if (response.IsError || response.Data == null)
                    {
                        UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, (LocalizedString)"Thanks",
                            (LocalizedString)"This battle has already been avenged", null, null);
                    }
                    else
                    {
                        var data = response.Data as Dictionary<string, object>;
                        if (data != null)
                        {
                            // The avenge command runs only if storing the response leaves
                            // AvengeNodeData set.
                            Anvil.Anvil.BuilderSim.StoreAvengeData(data);

                            if (Anvil.Anvil.BuilderSim.AvengeNodeData != null)
                            {
                                Anvil.Anvil.UxManager.ProcessBuilderCommand(avengeCommand, null, null);
                            }
                        }
                    }

                    // This runs after every response, success or error, and marks the feed entry
                    // as avenged.
                    _setupState.FeedMessage.FeedType = RTSData.LoadedData.GetProtoObject<ProtoFeedType>("AR_Avenged", false);
                });
            }
            else
            {
                UIManager.Instance.PopDialog<ConnectingDialog>();
                UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, (LocalizedString)"Not enough resources",
                    (LocalizedString)"TBD", null, null);
            }
        }
        else
        {
            // The profile opened is the other side of the battle: the defender if the local player
            // attacked, otherwise the attacker.
            bool isAttacker = _record.AttackerInfo.BFID == Anvil.Anvil.BuilderSim.Player.BFID;
            Anvil.Anvil.Session.GetUserInfoByBFID(isAttacker ? _record.DefenderInfo.BFID : _record.AttackerInfo.BFID,
                (response) =>
                {
                    UserInfo user = UIHelpers.GetProfile(response);
                    if (user != null)
                    {
                        // An existing SocialDialog is reused and switched to its Profile tab.
                        // Otherwise, a new one is pushed from OnCloseAction, so it opens only
                        // after this dialog closes. If no profile comes back, nothing happens.
                        var dialog = UIManager.Instance.PopToDialog<SocialDialog>();
                        if (dialog != null)
                        {
                            dialog.SwitchTab(SocialDialog.Tab.Profile, true);
                            dialog.SetupProfile(user);
                        }
                        else
                        {
                            OnCloseAction = () =>
                            {
                                UIManager.Instance.PushDialog<SocialDialog>(new SocialDialog.SetupState()
                                {
                                    Tab = SocialDialog.Tab.Profile,
                                    User = user
                                });
                            };
                            OnExitButtonClicked();
                        }
                    }
                });
        }
    }

    public void OnClickViewReplay()
    {
        // Avenge mode has no decoded record, so there is no replay to request.
        if (_setupState.IsAvenge) return;
        UIManager.Instance.PushDialog<ConnectingDialog>();
        // The success and error callbacks each pop the connecting dialog.
        Anvil.Anvil.Session.GetReplay(_record, OnGetReplaySuccess, OnGetReplayError);
    }

    private void OnGetReplaySuccess(string replayKey, SimulationReplay replay)
    {
        UIManager.Instance.PopDialog<ConnectingDialog>();

        var battleReplay = replay as BattleSimReplay;


        // An empty key, or a replay that is not a BattleSimReplay, takes the error path with the
        // default message.
        if (string.IsNullOrEmpty(replayKey) || battleReplay == null)
        {
            OnGetReplayError();
            return;
        }

        // Behind the load screen, the return action and the current replay record are set before
        // the replay starts.
        UIManager.Instance.PushLoadScreenWithCallback(() =>
        {
            Anvil.Anvil.UxManager.ReturnAction = _setupState.ViewReplayCallback;
            Anvil.Anvil.BuilderSim.AttackRecordManager.CurrentReplayRecord = _record;
            Anvil.Anvil.UxManager.StartBattleReplay(battleReplay, replayKey, false);
        }, "Loading Replay", 0.5f);
    }

    private void OnGetReplayError(string error = null)
    {
        UIManager.Instance.PopDialog<ConnectingDialog>();

        // A missing error text falls back to a default message.
        if (error == null)
            error = "Replay no longer available";

        // The record is marked as having no replay.
        _record.HasReplay = false;
        UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, (LocalizedString)"Can't view replay",
            (LocalizedString)error, null, null);
    }
}
