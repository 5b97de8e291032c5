/*
 * Plays the victory or defeat frame that VictoryDefeatDialog pushes alongside itself. Setup
 * activates only the frame that matches the outcome. VictoryDefeatDialog calls PlayInFrame during
 * its slide-in and PlayOut during its non-forced exit.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Anvil;
using EVVONEX.UX.RTS;

public class VictoryDefeatFrameDialog : DialogBaseWorld
{
    public BF3DSlam VictoryFrameSlam;
    public List<GameObject> VictoryFX;
    public BFSlider DefeatFrame;
    public List<GameObject> DefeatEmissionFX;

    private BattleCompletedEvent _battleData;

    public override void Setup( object setupData, Action callback )
    {
        _battleData = setupData as BattleCompletedEvent;

        VictoryFrameSlam.gameObject.SetActive( _battleData.Victorious );
        DefeatFrame.gameObject.SetActive( !_battleData.Victorious );

        if( callback != null )
        {
            callback();
        }
    }
    
    public void PlayInFrame()
    {
        if( _battleData.Victorious )
        {
            // A victory slams in 0.1s later. A defeat slides in and tips over immediately, then
            // enables every non-null soul emission effect.
            LeanTween.delayedCall( 0.1f, SlamInVictory );
        }
        else
        {
            DefeatFrame.Show( null );
            SlamInDefeat();

            for( int i = 0; i < DefeatEmissionFX.Count; i++ )
            {
                // Enable the FX used to emit souls
                GameObject fx = DefeatEmissionFX[i];

                if( null != fx )
                {
                    fx.SetActive( true );
                }
            }
        }
    }

    private void SlamInVictory()
    {
        if (VictoryFrameSlam == null || VictoryFrameSlam.gameObject == null) return;

        // Need to set the scale before showing
        VictoryFrameSlam.transform.localScale = new Vector3( 2, 2, 2 );
        VictoryFrameSlam.Show(null);
        StartVictoryFX();
        BFAudioManager.PlaySound("ui_victory");
    }

    private void SlamInDefeat()
    {
        if (DefeatFrame == null || DefeatFrame.gameObject == null) return;

        // The defeat frame tips forward 25 degrees about X over 0.2s with an ease-in-back. Its
        // completion tween then returns it to upright over 0.4s with an ease-out-back.
        LeanTween.value( this.gameObject, ( Vector3 r ) =>
        {
            DefeatFrame.transform.eulerAngles = r;
        }, Vector3.zero, new Vector3( 25f, 0, 0 ), 0.2f ).setEase( LeanTweenType.easeInBack ).setOnComplete( () =>
        {
            LeanTween.value( this.gameObject, ( Vector3 r ) =>
            {
                DefeatFrame.transform.eulerAngles = r;
            }, new Vector3( 25f, 0, 0 ), new Vector3( 0, 0, 0 ), 0.4f ).setEase( LeanTweenType.easeOutBack );
        } );

        BFAudioManager.PlaySound("ui_defeat");
    }

    private void StartVictoryFX()
    {
        for( int i = 0; i < VictoryFX.Count; i++ )
        {
            VictoryFX[ i ].SetActive( true );
        }
    }

    public void PlayOut()
    {
        if( _battleData.Victorious )
        {
            VictoryFrameSlam.Hide();
        }
        else
        {
            PlayOutDefeat();
        }
    }

    private void PlayOutDefeat()
    {
        // A defeat exits toward a hide position 500 units below, with Length set to 0.3 before
        // hiding.
        DefeatFrame.HidePos = new Vector3( 0, -500, 0 );
        DefeatFrame.Length = 0.3f;
        DefeatFrame.Hide( null );
    }
}
