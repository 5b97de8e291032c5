/*
 * Shows the player's and the opponent's names on the versus shield and animates the shield in and
 * out on cue from VersusDialog. Setup registers this dialog on UIManager so VersusDialog can reach
 * it.
 */
using System;
using UnityEngine;

using TMPro;
using EVVONEX.PELMEVEL.RTS;
using Anvil = EVVONEX.Anvil;

public class VersusShieldDialog : DialogBase
{
    public Transform Shield;
    public BF3DSlam ShieldSlam;
    public TextMeshProUGUI PlayerName;
    public TextMeshProUGUI EnemyName;
    public BFSlider GodRibbonRight;
    public BFSlider GodRibbonLeft;
    public BFSlider ShieldSheen;

    public TipOfTheDay Tip;

    public override void Setup( object setupData, Action callback )
    {
        UIManager.VersusShieldDialog = this;

        RTSBattleSim rtsBattleSim = Anvil.Anvil.BattleSim;
        if (rtsBattleSim != null)
        {
            OpponentBuilderData opponentData = rtsBattleSim.GeneratedBattle.OpponentData;
            // PvP shows the opponent user's name and other battles show the map's friendly name,
            // with "<Missing>" when the data is absent. With no battle sim, the enemy label keeps
            // its current text.
            if (rtsBattleSim.GeneratedBattle.IsPvp)
            {
                EnemyName.text = opponentData != null && opponentData.User != null ? opponentData.User.Name : "<Missing>";
            }
            else
            {
                EnemyName.text = opponentData != null ? opponentData.Map.FriendlyName : "<Missing>";
            }
        }

        PlayerName.text = Anvil.Anvil.BuilderSim.Player.Name;

        if( null != callback )
        {
            callback();
        }
    }

    public void SlamInShield()
    {
        ShieldSlam.Show(() =>
        {
            // Start after the shield hits the gameboard, to play with the lean tween delay
            ShieldSheen.Show( null );
        });
        GodRibbonRight.Show(null);
        GodRibbonLeft.Show( null );

        // pretty much immediately start the fx
        LeanTween.delayedCall(0.1f, UIManager.VersusDialog.StartShieldFX);

        BFAudioManager.PlaySound("ui_vs");
        
        if (Tip != null)
        {
            Tip.FadeIn();
        }
    }

    public void PlayOut()
    {
        GodRibbonRight.Delay = 0;
        GodRibbonRight.Hide(null);

        GodRibbonLeft.Delay = 0;
        GodRibbonLeft.Hide(null);

        ShieldSlam.Hide();
        
        if (Tip != null)
        {
            Tip.FadeOut();
        }
    }
}
