/*
 * Drives a dialog that either renames the player's guild or creates a new one, chosen by whether
 * Setup receives a state object. In create mode Setup loads the creation cost from proto data, and
 * the create handler later reads those cached fields, so Setup must run before any click. Creating
 * validates a CreateGuildCommand locally, then sends it with a connecting overlay shown until the
 * server answers. If validation fails only for lacking paid gems, a gem dialog is opened whose
 * callback sends the same command; any other failure shows the first validation error.
 */
using EVVONEX.Anvil;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Server;
using EVVONEX.Stats;
using EVVONEX.UX.RTS;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class NewGuildDialog : DialogBase
{
    public TextMeshProUGUI TitleLabel;
    public TextMeshProUGUI DescriptionLabel;
    public TMP_InputField NameInput;
    public BFResourceButton CreateGuildButton;
    public GameObject ChangeNameButton;

    /// <summary>
    /// Loaded only in create mode; OnClickCreateGuild relies on these, which holds because the
    /// create button is shown only in that mode.
    /// </summary>
    ProtoPropertyBag _createCost;
    ProtoResource _costResource;

    public override void Setup(object state, Action callback)
    {
        // A non-null state means rename mode and is expected to be the Guild whose current name
        // fills the input.
        var isSettingName = state != null;
        if (isSettingName)
        {
            var guild = state as Guild;
            NameInput.text = guild.Name;
        }
        else
        {
            // The cost bag supplies both the resource kind ("cost_id") and the amount ("cost")
            // shown on the create button.
            _createCost = RTSData.LoadedData.GetProtoObject<ProtoPropertyBag>("create_guild_cost");
            _costResource = (ProtoResource)_createCost.GetProtoId("cost_id").Proto;
            CreateGuildButton.Init("Create Guild", _costResource.ResourceType, _createCost.GetInt("cost", 999));
        }

        TitleLabel.text = isSettingName ? "Change Name" : "Create Guild";
        DescriptionLabel.text = (isSettingName ? string.Empty : "Starting a guild?") + " Better choose an awesome name!";
        // Exactly one of the two action buttons is visible, matching the mode picked above.
        ChangeNameButton.SetActive(isSettingName);
        CreateGuildButton.gameObject.SetActive(!isSettingName);

        base.Setup(state, callback);
    }

    public void OnClickUpdateName()
    {
        // Only the name argument carries a value; the other four options are passed as empty
        // strings.
        GuildManagerUX.Instance.SetGuildOptions(NameInput.text, string.Empty, string.Empty, string.Empty, string.Empty);

        OnExitButtonClicked();
    }

    public void OnClickCreateGuild()
    {
        var cmd = new CreateGuildCommand(NameInput.text);
        var errors = new List<string>();

        // CanExecute checks the command against the local builder simulation and appends any
        // failure reasons to errors.
        if (cmd.CanExecute(Anvil.BuilderSim, errors))
        {
            // The connecting dialog is pushed before the request and popped in both the success
            // and failure callbacks.
            UIManager.Instance.PushDialog<ConnectingDialog>();
            Anvil.UxManager.ProcessBuilderCommand(cmd,
                (successRes) =>
                {
                    GuildManagerUX.Instance.InitialDone = true;
                    var dataDict = successRes.Data as Dictionary<string, object>;
                    // The new guild is registered and the creation stat logged only when the
                    // response carries a "guild_create" entry.
                    if (dataDict.TryGetValue("guild_create", out var guildData))
                    {
                        var guildDict = guildData as Dictionary<string, object>;
                        GuildManagerUX.Instance.NewlyCreatedGuild(guildDict);
                        StatsTracking.LogBFEGuildCreate();
                    }
                    // GuildChanged is raised even when "guild_create" is absent from the response.
                    Anvil.ActiveUX.RaiseEvent(RTSBaseModeUX.RTSUXEventType.GuildChanged);
                    UIManager.Instance.PopDialog<ConnectingDialog>();
                    OnExitButtonClicked();
                }, (failRes) =>
                {
                    UIManager.Instance.PopDialog<ConnectingDialog>();
                    // The server's "sub_error" picks the message: "Filtered" reports an invalid
                    // name, "Invalid" an invalid command, and anything else, or no sub_error at
                    // all, a generic failure.
                    if (failRes.JSONObject.TryGetValue("sub_error", out var subError))
                    {
                        switch (subError as string)
                        {
                            case "GuildCreateFailed":
                                UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Something went wrong", "Unable to create guild.");
                                break;
                            case "Filtered":
                                UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Name Invalid", "Unable to create guild with that name.");
                                break;
                            case "Invalid":
                                UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Something went wrong", "Unable to create guild, invalid command sent");
                                break;
                            default:
                                UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Something went wrong", "Unable to create guild.");
                                break;
                        }
                    }
                    else
                    {
                        UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Something went wrong", "Unable to create guild.");
                    }
                });
        }
        else if (errors.Contains(_costResource.ResourceType.ToString()) && _costResource.ResourceType == ResourceCategory.GemPaid)
        {
            UIManager.Instance.PushDialog<GemUseDialog>(new GemUseDialog.SetupData
            {
                type = GemUseDialog.GemUseCases.NeedResources,
                ResourceType = _costResource.ResourceType,
                ResourcesNeeded = FixedPointNumber.Create(_createCost.GetInt("cost", 999)) - Anvil.BuilderSim.GetResourceAmount(_costResource.ResourceType),
                GetResourceFirst = true,
                callback = () =>
                {
                    UIManager.Instance.PushDialog<ConnectingDialog>();
                    Anvil.UxManager.ProcessBuilderCommand(cmd,
                        (successRes) =>
                        {
                            GuildManagerUX.Instance.InitialDone = true;
                            var dataDict = successRes.Data as Dictionary<string, object>;
                            if (dataDict.TryGetValue("guild_create", out var guildData))
                            {
                                var guildDict = guildData as Dictionary<string, object>;
                                GuildManagerUX.Instance.NewlyCreatedGuild(guildDict);
                            }
                            Anvil.ActiveUX.RaiseEvent(RTSBaseModeUX.RTSUXEventType.GuildChanged);
                            // This success handler pops the connecting overlay but neither closes
                            // the dialog nor logs the creation stat.
                            UIManager.Instance.PopDialog<ConnectingDialog>();
                        }, (failRes) =>
                        {
                            UIManager.Instance.PopDialog<ConnectingDialog>();
                            if (failRes.JSONObject.TryGetValue("sub_error", out var subError))
                            {
                                switch (subError as string)
                                {
                                    case "GuildCreateFailed":
                                        UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Something went wrong", "Unable to create guild.");
                                        break;
                                    case "Filtered":
                                        UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Name Invalid", "Unable to create guild with that name.");
                                        break;
                                    case "Invalid":
                                        UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Something went wrong", "Unable to create guild, invalid command sent");
                                        break;
                                    default:
                                        UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Something went wrong", "Unable to create guild.");
                                        break;
                                }
                            }
                            else
                            {
                                UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Something went wrong", "Unable to create guild.");
                            }
                        });
                }
            });
        }
        else
        {
            // Only the first collected validation reason is shown.
            UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Error creating Guild", errors[0]);
        }
    }

}
