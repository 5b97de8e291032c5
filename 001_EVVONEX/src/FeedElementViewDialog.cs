/*
 * Shows one feed message in a dialog and runs the avenge flow. Setup fills the embedded
 * GameFeedElement and turns buttons on according to the feed type. The click handlers read the
 * message stored in Element, so Setup must run before them. ClickAvenge first checks the command's
 * costs, then shows a connecting dialog while the session request is pending, then stores any
 * returned avenge data and runs the battle command.
 */
using EVVONEX.Core.Localization;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System;
using EVVONEX.Anvil;
using EVVONEX.Server;

public class FeedElementViewDialog : DialogBaseWithListener {
    public GameObject ViewReplayButton;
    public GameObject ViewPlayerButton;
    public GameObject AvengeButton;
    public GameFeedElement Element;
    
    public override void Setup(object setupData, Action callback) {
        // The cast uses as, so an argument that is not a FeedMessage becomes null and is passed on
        // to Element.Setup as null.
        FeedMessage data = setupData as FeedMessage;
        
        Element.Setup(data);
        // Buttons are only switched on here, never off, so any button not named for a type keeps
        // the active state it already had.
        if (data.FeedType.Id == ProtoFeedType.AR_UnAvenged) {
            AvengeButton.SetActive(true);
            ViewPlayerButton.SetActive(true);
        } else if (data.FeedType.Id == ProtoFeedType.ReplayData) {
            ViewReplayButton.SetActive(true);
            ViewPlayerButton.SetActive(true);
        } else {
            ViewPlayerButton.SetActive(true);
        }

        if (callback != null) {
            callback();
        }
    }
    
    public void ClickViewPlayer() {
        Element.PlayerInteractionMenu();
    }

    public void ClickAvenge() {
        StartAvengeBattleCommand avengeCommand = new StartAvengeBattleCommand();

        // The command built above is reused inside the response callback, so the instance whose
        // costs are checked here is the one that gets processed.
        if (CostHelper.EvaluateAll(avengeCommand.GetCosts(Anvil.BuilderSim), Anvil.BuilderSim)) {
            
            UIManager.Instance.PushDialog<ConnectingDialog>();

            Anvil.Session.AcquireAvenge(Element.FeedMessageData, response => {

                UIManager.Instance.PopDialog<ConnectingDialog>();

                if (response.IsError || response.Data == null) {
                    UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Thanks", "This battle has already been avenged");
                } else {
                    var avengeData = response.Data as Dictionary<string, object>;
                    if (avengeData != null) {
                        Anvil.BuilderSim.StoreAvengeData(avengeData);
                        if (Anvil.BuilderSim.AvengeNodeData != null) {
                            Anvil.UxManager.ProcessBuilderCommand(avengeCommand);
                        }
                    }
                }

                // This runs after both error and success. It marks the stored message as avenged
                // and hides the button, so a failed request also ends avenge attempts from this
                // dialog.
                Element.FeedMessageData.FeedType = RTSData.LoadedData.GetProtoObject<ProtoFeedType>("AR_Avenged", false);
                AvengeButton.gameObject.SetActive(false);
            });

        } else {

            UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Not enough resources", "TBD");

        }

    }
    
}
