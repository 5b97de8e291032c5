/*
 * Fills one attack history row from an AttackRecord and lets the player watch its replay or share
 * it. SetData must be called first, because the replay and share handlers read the stored record
 * and assert or do nothing when it is null. A replay is fetched through the session and played
 * behind a load screen. A failed or empty fetch marks the record as having no replay.
 */
using EVVONEX;
using EVVONEX.Anvil;
using EVVONEX.Core.Localization;
using EVVONEX.PELMEVEL.RTS;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Anvil = EVVONEX.Anvil;

/// <summary>
/// Holds the information about when a player was attacked
/// </summary>
public class AttackedLog : MonoBehaviour
{
    public TextMeshProUGUI Name;
    public Text Level;
    public TextMeshProUGUI Defeated;
    public Text Gold;
    public Text Wood;
    public Text Laurels;

    private AttackRecord mRecordData;

    public void SetData(AttackRecord record)
    {
        mRecordData = record;

        // True when the signed-in player was the defender; an avenge row seen by anyone else shows
        // stolen rather than lost resources.
        bool isDefender = mRecordData.DefenderInfo.BFID == Anvil.Anvil.Session.BFID;

        // Identify the attacking user
        Name.text = record.AttackerInfo.Name;
        Level.text = record.AttackerInfo.Level.ToString();

        if (!isDefender && record.IsAvenge)
        {
            Gold.text = record.TotalResourcesStolen.Gold.ToString();
            Wood.text = record.TotalResourcesStolen.Wood.ToString();
            Defeated.text = "Avenged!";
        }
        else if (record.NumStars > 0) // Defeated, or any time you get stars, you lost progress
        {
            // The defeat and victory branches both show TotalResourcesLost; only the label
            // differs, chosen by whether NumStars is above zero.
            Gold.text = record.TotalResourcesLost.Gold.ToString();
            Wood.text = record.TotalResourcesLost.Wood.ToString();
            Defeated.text = "Defeat";
        }
        else // Victory, or any time you get 0 stars, you didn't lose any progress
        {
            Gold.text = record.TotalResourcesLost.Gold.ToString();
            Wood.text = record.TotalResourcesLost.Wood.ToString();
            Defeated.text = "Victory";
        }
        Laurels.text = record.TrophyDelta.ToString();

    }
    
    public void ClickViewReplay()
    {
        if (mRecordData != null)
        {
            Anvil.Anvil.Session.GetReplay(mRecordData, OnGetReplaySuccess, OnGetReplayError);
            
        }
        else
        {
            BFDebug.Assert("Trying to click ViewReplay when the log has no replay");
        }
    }

    public void ClickShare()
    {
        if (mRecordData != null)
        {
            ShareAttack();
        }
    }

    private void ShareAttack()
    {
        ShareDialog.SetupData setupData = new ShareDialog.SetupData
        {
            type = ShareDialog.ShareEventType.BattleShare,
            attackRecord = mRecordData
        };
        UIManager.Instance.PushDialog<ShareDialog>(setupData);
    }

    private void OnGetReplaySuccess(string replayKey, SimulationReplay replay)
    {
        BattleSimReplay battleReplay = replay as BattleSimReplay;
        // An empty key, or a replay that is not a BattleSimReplay, is handled like a failed fetch
        // with the default message.
        if (string.IsNullOrEmpty(replayKey) || battleReplay == null)
        {
            OnGetReplayError(null);
            return;
        }

        // Set before the replay starts, so leaving the replay closes CampaignMenu and the load
        // screen opened below.
        Anvil.Anvil.UxManager.ReturnAction = () =>
        {
            UIManager.Instance.PopDialog<CampaignMenu>();
            UIManager.Instance.PopLoadScreen(0.5f);
        };

        UIManager.Instance.PushLoadScreenWithCallback(() =>
        {
            Anvil.Anvil.UxManager.StartBattleReplay(battleReplay, replayKey, false);
        }, "Loading Replay", 0.5f);
    }
    
    private void OnGetReplayError(string error = null)
    {
        if (error == null)
        {
            error = "Replay no longer available";
        }
        // The stored record is marked as having no replay whatever the error was.
        mRecordData.HasReplay = false; // don't let them try it again!
        UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly,
            "Can't view replay",
            error,
            null,
            null);
    }
}
