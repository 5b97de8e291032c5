/*
 * Shows the end-of-replay dialog: Setup reads the finished battle and the current replay record to
 * name the winner and decide whether sharing is offered. The click handlers then restart the
 * replay, open the share flow, or leave the battle. Both exit paths do their work inside a
 * load-screen callback: they hide this dialog and pop the BattleOverlay before returning to the
 * builder, and each logs a "LeaveBattle" timing metric.
 */
using UnityEngine;
using System;
using TMPro;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Core;
using EVVONEX.Anvil;
using Anvil = EVVONEX.Anvil;

public class ReplayFinishedDialog : DialogBase
{
    public TextMeshProUGUI Title;
    public BFButton ShareButton;

    private BattleCompletedEvent _battle;

    public override void Setup(object state, Action callback)
    {
        _battle = state as BattleCompletedEvent;

        AttackRecord record = Anvil.Anvil.BuilderSim.AttackRecordManager.CurrentReplayRecord;
        long myId = Anvil.Anvil.BuilderSim.Player.BFID;

        string attackerName = _battle.BattleSummary.Attacker.Name;

        // An attacker name from the summary that is empty, or that has a BFID of 2 or below, is
        // replaced by the name stored on the replay record.
        if (attackerName.IsNullOrEmpty() || _battle.BattleSummary.Attacker.BFID <= 2)
        {
            attackerName = record.AttackerInfo.Name;
        }

        // A victory uses the attacker's name. Otherwise the defender's name always comes from the
        // record, not from the summary.
        Title.SetText(string.Format("{0} Won!",
            _battle.Victorious ? attackerName : record.DefenderInfo.Name));

        // Sharing is offered only when the local player took part in the recorded battle, as
        // either attacker or defender.
        ShareButton.gameObject.SetActive(record.AttackerInfo.BFID == myId || record.DefenderInfo.BFID == myId);

        base.Setup(state, callback);
    }

    public void OnClickWatchAgain()
    {
        UIManager.Instance.PushLoadScreenWithCallback(() =>
        {
            Anvil.Anvil.UxManager.StartBattleReplay(Anvil.Anvil.BattleReplay, Anvil.Anvil.BattleSim.FilmReplayKey, true);
        }, "Loading Replay");
    }

    public void OnClickHome()
    {
        ProtoPropertyBag prot = RTSData.LoadedData.GetProtoObject<ProtoPropertyBag>("ui_load_screen_text");
        string loadText = prot.GetString("text");

        UIManager.Instance.PushLoadScreenWithCallback(() =>
        {
            Hide();
            UIManager.Instance.PopDialog<BattleOverlay>();
            UIManager.Instance.DialogNameToPopLoadScreen = "BuilderOverlay";
            // The stopwatch starts inside this action, so the metric times only PopLoadScreen. The
            // metric is tagged with the dialog name set just above.
            Anvil.Anvil.UxManager.ReturnAction = () =>
            {
                System.Diagnostics.Stopwatch stopwatchPopLoadScreen = System.Diagnostics.Stopwatch.StartNew();
                UIManager.Instance.PopLoadScreen();
                Anvil.Anvil.Session.ClientMetrics.LogMetric(TimedMetricTracker.LogLevels.Minimal, "LeaveBattle", stopwatchPopLoadScreen.ElapsedMilliseconds, UIManager.Instance.DialogNameToPopLoadScreen);
            };

            Anvil.Anvil.UxManager.ReturnToBuilderAfterBattle();
        }, loadText);
    }

    public void OnClickShare()
    {
        AttackRecordManager attackRecordManager = Anvil.Anvil.BuilderSim.AttackRecordManager;
        AttackRecord record = (null != attackRecordManager) ? attackRecordManager.CurrentReplayRecord : null;

        if (record != null)
        {
            ShareDialog.SetupData setupData = new ShareDialog.SetupData
            {
                type = ShareDialog.ShareEventType.BattleShare,
                attackRecord = record,
                callback = () =>
                {
                    // After the share dialog reports back, the button stays visible but is marked
                    // unavailable.
                    ShareButton.SetAvailable(false);
                }
            };

            UIManager.Instance.PushDialog<ShareDialog>(setupData);
        }
    }

    public void OnClickContinue()
    {
        // Started at the click, so the "Step1" metric covers the wait until the load screen runs
        // its callback. Unlike the home path, no ReturnAction is set here.
        System.Diagnostics.Stopwatch stopwatchORDC = System.Diagnostics.Stopwatch.StartNew();
        ProtoPropertyBag prot = RTSData.LoadedData.GetProtoObject<ProtoPropertyBag>("ui_load_screen_text");
        string loadText = prot.GetString("text");

        UIManager.Instance.PushLoadScreenWithCallback(() =>
        {
            Hide();
            UIManager.Instance.PopDialog<BattleOverlay>();

            Anvil.Anvil.Session.ClientMetrics.LogMetric(TimedMetricTracker.LogLevels.Minimal, "LeaveBattle", stopwatchORDC.ElapsedMilliseconds, "Step1");

            Anvil.Anvil.UxManager.ReturnToBuilderAfterBattle();
        }, loadText);
    }
}
