/*
 * Shows the post-battle victory or defeat screen over the battlefield, together with a
 * VictoryDefeatFrameDialog that it pushes during Setup. On first Show it places both god
 * portraits, slides the panels in, schedules the frame's play-in and animates the god XP bar. It
 * then plays out by itself after three seconds unless the exit button or Hide cancels that timer.
 * Playing out pops both dialogs and shows the battle results; in PvE, a campaign unlock dialog
 * comes first when a campaign has not been celebrated yet. Pending god XP is consumed through a
 * builder command once the bar animation finishes.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.UX.RTS;
using Anvil = EVVONEX.Anvil;

public class VictoryDefeatDialog : DialogBaseWorld
{
    public BFFader DarkBG;

    [Header("Right God")]
    public UnityEngine.UI.Image GodRightBG;
    public UnityEngine.UI.Image GodRightImage;
    public BFSlider GodRight;
    public GameObject GodRightLeftRibbon;
    public GameObject GodRightLeftRibbonBurned;
    public GameObject GodRightRightRibbon;
    public GameObject GodRightRightRibbonBurned;

    [Header("Left God")]
    public UnityEngine.UI.Image GodLeftBG;
    public UnityEngine.UI.Image GodLeftImage;
    public BFSlider GodLeft;
    public GameObject GodLeftLeftRibbon;
    public GameObject GodLeftLeftRibbonBurned;
    public GameObject GodLeftRightRibbon;
    public GameObject GodLeftRightRibbonBurned;

    private BattleCompletedEvent _battleData;
    private VictoryDefeatFrameDialog _frameDialog;

    public UnityEngine.UI.Slider GodXPSlider;

    /// <summary>
    /// LeanTween task id, -1 when nothing was scheduled. The matching property looks the task up by
    /// id and yields null for -1.
    /// </summary>
    private int _hideCallTaskId = -1;
    private LTDescr _hideCallTask
    {
        get { return _hideCallTaskId == -1 ? null : LeanTween.description(_hideCallTaskId); }
    }
    private int _slamTaskId = -1;
    private LTDescr _slamTask
    {
        get { return _slamTaskId == -1 ? null : LeanTween.description(_slamTaskId); }
    }

    public override void Setup( object setupData, Action callback )
    {
        _battleData = setupData as BattleCompletedEvent;

        bool victorious = _battleData.Victorious;

        // The ribbons are mirrored: on victory the right god's ribbons are burned and the left
        // god's are intact, and on defeat it is the reverse.
        GodRightLeftRibbon.SetActive( !victorious );
        GodRightLeftRibbonBurned.SetActive( victorious );
        GodRightRightRibbon.SetActive( !victorious );
        GodRightRightRibbonBurned.SetActive( victorious );

        GodLeftLeftRibbon.SetActive( victorious );
        GodLeftLeftRibbonBurned.SetActive( !victorious );
        GodLeftRightRibbon.SetActive( victorious );
        GodLeftRightRibbonBurned.SetActive( !victorious );

        GodLeftBG.color = UIHelpers.HexToColor(_battleData.GeneratedBattle.AttackerGod.GodBGColor);
        GodRightBG.color = UIHelpers.HexToColor(_battleData.GeneratedBattle.DefenderGod.GodBGColor);

        // The outer callback runs only after the frame dialog has been pushed and captured, so
        // SlideInGods can schedule its play-in.
        UIManager.Instance.PushDialog<VictoryDefeatFrameDialog>( setupData, ( dialog ) =>
        {
            _frameDialog = UIManager.Instance.GetTopDialog<VictoryDefeatFrameDialog>();

            if( callback != null )
            {
                callback();
            }
        } );
    }

    public override void Show()
    {
        // A dialog that is shown again skips the intro and plays straight out with the animated
        // exit.
        if( ShownBefore )
        {
            base.Show();
            PlayOut( false );
        }
        else
        {
            // Show all at once and immediately fade out
            base.Show();

            string godPortrait = "ftue_" + _battleData.GeneratedBattle.DefenderGod.GodFriendlyName.ToLower();
            if (_battleData.GeneratedBattle.IsPvE && !string.IsNullOrEmpty(_battleData.GeneratedBattle.OpponentData.Map.VSImage))
            {
                godPortrait = _battleData.GeneratedBattle.OpponentData.Map.VSImage;
            }

            // A victory anchors the left portrait middle-right and the right portrait middle-left;
            // a defeat swaps both to the opposite side.
            UIHelpers.SetGodImage(GodLeftImage, "ftue_" + _battleData.GeneratedBattle.AttackerGod.GodFriendlyName.ToLower(),
                _battleData.Victorious ? ProtoDialog.AnchorPresets.MiddleRight : ProtoDialog.AnchorPresets.MiddleLeft,
                _battleData.Victorious ? ProtoDialog.PivotPresets.MiddleRight : ProtoDialog.PivotPresets.MiddleLeft);
            UIHelpers.SetGodImage(GodRightImage, godPortrait,
                _battleData.Victorious ? ProtoDialog.AnchorPresets.MiddleLeft : ProtoDialog.AnchorPresets.MiddleRight,
                _battleData.Victorious ? ProtoDialog.PivotPresets.MiddleLeft : ProtoDialog.PivotPresets.MiddleRight);
            DarkBG.Show( true );

            SlideInGods();
        }
    }

    public override void Hide()
    {
        base.Hide();

        if( this._hideCallTask != null )
        {
            this._hideCallTask.cancel();
        }
    }

    public override void OnExitButtonClicked()
    {

        if(_hideCallTask != null)
        {
            _hideCallTask.cancel();
        }

        // With XP pending, the bar is replayed with no delay and the consume command is issued,
        // but the dialog does not close on this click because the timed hide has been cancelled.
        // Without pending XP, the dialog is force-closed.
        if( Anvil.Anvil.BuilderSim.GodXPGained > 0 )
        {
            int oldTotal = Anvil.Anvil.BuilderSim.GetCurrentGodXP();
            float start = 1f;

            int newTotal = oldTotal;
            int nextLevel = Anvil.Anvil.BuilderSim.GetNextGodLevelXP();

            // The values are fractions of the next level threshold, and the float cast avoids
            // integer division. For example, 40 current XP, 30 gained and a threshold of 100 give
            // a start of 0.4 and an end of 0.7.
            start = (float)newTotal / nextLevel;

            newTotal = oldTotal + Anvil.Anvil.BuilderSim.GodXPGained.ToInt();

            float end = (float)newTotal / nextLevel;

            AnimateXpBar( start, end, 0 );

            ConsumeGodXPCommand cmd = new ConsumeGodXPCommand();
            if( cmd.CanExecute( Anvil.Anvil.BuilderSim, null ) )
            {
                Anvil.Anvil.UxManager.ProcessBuilderCommand( cmd );
            }
        }
        else
        {
            PlayOut( true );
        }
    }

    private void SlideInGods()
    {
        GodRight.Show( null );
        GodLeft.Show( null );

        // Checking _slamTask keeps the frame play-in from being scheduled twice while an earlier
        // one is still known to LeanTween.
        if( _frameDialog != null && _slamTask == null )
        {
           _slamTaskId = LeanTween.delayedCall( 0.3f, _frameDialog.PlayInFrame ).id;
        }

        // Animate the xp bar
        int oldTotal = Anvil.Anvil.BuilderSim.GetCurrentGodXP();
        float start = 1f;

        int newTotal = oldTotal;
        int nextLevel = Anvil.Anvil.BuilderSim.GetNextGodLevelXP();

        start = (float)newTotal / nextLevel;

        newTotal = oldTotal + Anvil.Anvil.BuilderSim.GodXPGained.ToInt();

        float end = (float)newTotal / nextLevel;

        // With XP gained, the bar fills after 0.7s. Otherwise the same one-second tween runs with
        // no delay.
        if( Anvil.Anvil.BuilderSim.GodXPGained > 0 )
        {
            AnimateXpBar( start, end, 0.7f );
        }
        else
        {
            AnimateXpBar( start, end, 0 );
        }

        // Fade out in 3 seconds
        _hideCallTaskId = LeanTween.delayedCall( 3f, () =>
        {
            PlayOut( false );
        } ).id;
    }

    private void AnimateXpBar( float start, float end, float delay )
    {
        // An end below start, such as from a negative gain, fills the bar to 1 instead of draining
        // it.
        if( end < start )
        {
            end = 1f;
        }

        LeanTween.value( GodXPSlider.gameObject, ( float f ) =>
        {
            GodXPSlider.value = f;
        },
            start, end, 1f ).setDelay( delay ).setEase( LeanTweenType.easeOutQuart ).
            setOnComplete(() => 
            {
                // XP is consumed only after the fill completes, and only if CanExecute allows the
                // command at that point.
                if( Anvil.Anvil.BuilderSim.GodXPGained > 0 )
                {
                    ConsumeGodXPCommand cmd = new ConsumeGodXPCommand();
                    if( cmd.CanExecute( Anvil.Anvil.BuilderSim, null ) )
                    {
                        Anvil.Anvil.UxManager.ProcessBuilderCommand( cmd );
                    }
                }
            } );

    }

    private void PlayOut(bool force = false)
    {
        // A forced play-out pops the dialogs at once. Otherwise the background and god panels
        // animate out, the frame plays out, and the dialogs pop 1.3s later.
        if(force)
        {
            if(_hideCallTask != null)
            {
                _hideCallTask.cancel();
            }
            HideDialogs();
        }
        else
        {
            DarkBG.Hide( false );
            GodRight.Hide( null );
            GodLeft.Hide( null );

            LeanTween.delayedCall( 1.3f, HideDialogs);

            if( _frameDialog != null )
            {
                _frameDialog.PlayOut();
            }
        }
    }

    private void HideDialogs()
    {
        UIManager.Instance.PopDialog<VictoryDefeatFrameDialog>();
        UIManager.Instance.PopDialog( this );

        // The IsDialogOnStack check keeps a second BattleResultsDialog from being pushed when one
        // is already open.
        if (_battleData != null && !UIManager.Instance.IsDialogOnStack<BattleResultsDialog>())
        {
            if (_battleData.GeneratedBattle.IsPvE)
            {
                // Show the Unlock Dialog, if needed
                CheckUnlockedCampaignProgress();
            }
            else
            {
                UIManager.Instance.PushDialog<BattleResultsDialog>(_battleData);
            }
        }
    }

    private void CheckUnlockedCampaignProgress()
    {
        // Check current dictionary for any campaign where celebration progress is 0
        foreach (var key in new List<ProtoId>(Anvil.Anvil.BuilderSim.CampaignUnlockCelebrationProgress.Keys))
        {
            ProtoCampaign campaign = key.Proto as ProtoCampaign;
            if (campaign == null)
                continue;

            // Only the first uncelebrated campaign is shown. The results dialog is deferred to
            // that unlock dialog's close callback, and the method returns without pushing it
            // directly.
            if(Anvil.Anvil.BuilderSim.CampaignUnlockCelebrationProgress[campaign.Id] == 0)
            {
                // This is a campaign definition which we haven't shown 
                UIManager.Instance.PushDialog<CampaignUnlockDialog>(new CampaignUnlockDialog.SetupState()
                {
                    ProtoCampaign = campaign,
                    CloseCallback = () =>
                    {
                        // Show the results screen after the Unlock Dialog is closed
                        UIManager.Instance.PushDialog<BattleResultsDialog>(_battleData);
                    }
                });

                UpdateCampaignCelebrationCommand cmd = new UpdateCampaignCelebrationCommand(campaign.Id, 1);
                if (cmd.CanExecute(Anvil.Anvil.BuilderSim))
                {
                    // The command will update the Anvil variable after the response instead of right away
                    Anvil.Anvil.UxManager.ProcessBuilderCommand(cmd);
                }

                return;
            }
        }

        // If we didn't start an unlock, show the battle results screen
        UIManager.Instance.PushDialog<BattleResultsDialog>(_battleData);
    }
}
