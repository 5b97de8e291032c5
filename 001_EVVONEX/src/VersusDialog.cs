/*
 * Runs the animated versus intro before a battle. Setup registers this dialog on UIManager and
 * then shows VersusShieldDialog, which registers itself the same way. Show picks the god portraits
 * and slides the god panels in; when the left panel lands, StartFX slams in the shield, and the
 * shield's own timer calls back StartShieldFX. LoadedCallback fires two seconds after that.
 * PlayOut later reverses everything, deals the BattleOverlay cards, releases both dialogs and
 * clears their UIManager references.
 */
using UnityEngine;
using System;

using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.UX.RTS;
using Anvil = EVVONEX.Anvil;

public class VersusDialog : DialogBaseWorld
{
    public sealed class SetupData
    {
        public string LeftGodOverrideSprite = string.Empty;

        /// <summary>
        /// Invoked by StartFX two seconds after the left god panel finishes showing.
        /// </summary>
        public System.Action LoadedCallback;
        public GeneratedBattle Battle;

        /// <summary>
        /// When true, Show also starts the battle-start and active-battle music itself.
        /// </summary>
        public bool IsFake = false;
    }

    public BFFader DarkBG;

    public UnityEngine.UI.Image GodRightBG;
    public UnityEngine.UI.Image GodRightImage;
    public BFSlider GodRight;
    public BFSlider GodRightImageSlider;
    public BFSlider GodRightRibbon;
    public GameObject GodRightHidingRibbon;

    public UnityEngine.UI.Image GodLeftBG;
    public UnityEngine.UI.Image GodLeftImage;
    public BFSlider GodLeft;
    public BFSlider GodLeftImageSlider;
    public BFSlider GodLeftRibbon;
    public GameObject GodLeftHidingRibbon;

    public RectTransform GoldBar;
    public GameObject ShieldFX;
    public RectTransform Shield;

    private SetupData _setupData = null;

    public override void Setup( object setupData, Action callback )
    {
        // Save the setup data
        _setupData = setupData as SetupData;

        // Save a reference to this dialog on UIManager
        UIManager.VersusDialog = this;

        if ( null != callback )
        {
            callback();
        }

        // Show the VS shield dialog
        UIManager.Instance.ShowDialog<VersusShieldDialog>();
    }

    public override void Show()
    {
        base.Show();

        // Gods: Do not use a fallback here. If there is no sprite, it means that it doesn't exist and we should hide the god portrait
        string godPortrait;
        string godWorldPortrait;
        // Once FTUE is complete, both portraits come from the gods' friendly names, lowercased and
        // prefixed, so a god named "Zeus" maps to "ftue_zeus". Before that, the left side uses the
        // override sprite or the Zeus default, and the right side is fixed to Hades.
        if (Anvil.Anvil.BuilderSim.QuestManager.IsFTUEComplete)
        {
            godPortrait = "ftue_" + _setupData.Battle.AttackerGod.GodFriendlyName.ToLower();
            godWorldPortrait = "ftue_" + _setupData.Battle.DefenderGod.GodFriendlyName.ToLower();
        }
        else
        {
            // Start ftue with Zeus always
            if (string.IsNullOrEmpty(_setupData.LeftGodOverrideSprite))
            {
                godPortrait = "ftue_zeus";
            }
            else
            {
                godPortrait = _setupData.LeftGodOverrideSprite;
            }
            godWorldPortrait = "ftue_hades";
        }
        // For PvE battles, a map VS image, when set, replaces the right portrait in either FTUE
        // state.
        if (_setupData.Battle.IsPvE && !string.IsNullOrEmpty(_setupData.Battle.OpponentData.Map.VSImage))
        {
            godWorldPortrait = _setupData.Battle.OpponentData.Map.VSImage;
        }

        // Make sure the Image Components are right
        UIHelpers.SetGodImage(GodLeftImage, godPortrait, ProtoDialog.AnchorPresets.MiddleRight, ProtoDialog.PivotPresets.MiddleRight);
        UIHelpers.SetGodImage(GodRightImage, godWorldPortrait, ProtoDialog.AnchorPresets.MiddleRight, ProtoDialog.PivotPresets.MiddleRight);

        // Setup the god bg and frames
        GodLeftBG.sprite = UIManager.GetHackSpriteByName(_setupData.Battle.AttackerGod.VersusBackgroundImage);
        GodRightBG.sprite = UIManager.GetHackSpriteByName(_setupData.Battle.DefenderGod.VersusBackgroundImage);

        // Fade in the BG
        DarkBG.Show( true );

        // Show the main elements in their correct place
        SlamInGods();

        if (_setupData.IsFake)
        {
            // Hack starting up theme early, since this is often wired to show before builder actually initializes it
            RTSBaseModeUX.StartMusic(MusicState.BattleStart);
            RTSBaseModeUX.StartMusic(MusicState.ActiveBattle);
        }
    }

    private void SlamInGods()
    {
        GodRight.Show(null);
        // Only the left panel gets a completion callback, so StartFX runs once, when that slide
        // finishes.
        GodLeft.Show(StartFX);
        GodRightRibbon.Show(null);
        GodLeftImageSlider.Show(null);
        GodLeftRibbon.Show(null);
        GodRightImageSlider.Show(null);
    }

    private void StartFX()
    {
        GodLeftHidingRibbon.SetActive(false);
        GodRightHidingRibbon.SetActive(false);

        GoldBar.gameObject.SetActive(true);

        if (UIManager.VersusShieldDialog != null)
        {
            UIManager.VersusShieldDialog.SlamInShield();
        }

        // Schedules LoadedCallback 2 seconds after the shield starts slamming in.
        LeanTween.delayedCall(2f, _setupData.LoadedCallback);
    }

    public void StartShieldFX()
    {
        ShieldFX.SetActive(true);
    }

    public void PlayOut()
    {
        LeanTween.delayedCall(1f, PlayOutElements);
    }

    private void PlayOutElements()
    {
        GoldBar.gameObject.SetActive(false);
        ShieldFX.SetActive( false );
        DarkBG.Hide( false );
        GodRight.Hide( null );

        // Cards are dealt only after the left god panel has fully left, and only if a
        // BattleOverlay is the top dialog.
        GodLeft.Hide( () =>
        {
            BattleOverlay dialog = UIManager.Instance.GetTopDialog<BattleOverlay>();

            if( null != dialog )
            {
                dialog.PanelFader.Show( true );
                dialog.DealCards();
            }
        });

        // Play out the shield and destroy
        UIManager.VersusShieldDialog.PlayOut();

        // The release waits one more second so the shield's exit can play. The shield dialog is
        // read from UIManager here and just above, so it must still be registered.
        LeanTween.delayedCall(1f, () =>
        {
            UIManager.VersusDialog = null;
            UIManager.Instance.ReleaseDialog<VersusShieldDialog>( UIManager.VersusShieldDialog );
            UIManager.VersusShieldDialog = null;
            UIManager.Instance.ReleaseDialog(this);
        });
    }
}
