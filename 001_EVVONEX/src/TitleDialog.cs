using System;
using EVVONEX;
using EVVONEX.Anvil;
using EVVONEX.Core;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.UX;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Dialog screen for the title of the game.
/// 
/// Manages the options in the title screen
/// </summary>
public class TitleDialog : DialogBase
{
    #region Public

    /// <summary>
    /// The client version.
    /// </summary>
    [Tooltip("The client version.")]
    public Text ClientVersion;

    /// <summary>
    /// The tap to play.
    /// </summary>
    [Tooltip("The tap to play.")]
    public Text TapToPlay;

    /// <summary>
    /// The server message.
    /// </summary>
    [Tooltip("The server message.")]
    public Text ServerMessage;

    /// <summary>
    /// Tap to play game object
    /// </summary>
    [Tooltip("Tap to play game object")]
    public GameObject TapToPlayObject;

    /// <summary>
    /// Title screen background.
    /// </summary>
    public Image TitleScreenImage;

    /// <summary>
    /// The title image.
    /// </summary>
    public Image TitleImage;

    /// <summary>
    /// The splash screen one.
    /// </summary>
    public Image SplashScreenOne;

    /// <summary>
    /// The debug button.
    /// </summary>
    [Tooltip("The debug button.")]
    public Button DebugButton;

    /// <summary>
    /// The game loading bar.
    /// </summary>
    public GameObject GameLoadingBar;

    public TextMeshProUGUI Splash1;

    public TextMeshProUGUI Splash2;

    #endregion

    /// <summary>
    /// Effects volume taken when the title is shown, so it can be restored on continue.
    /// </summary>
    float mSoundEffectsVolume; //to restore from mute

    #region MonoBehaviour

    protected override void Start()
    {
        // Set the app version
        ClientVersion.text = Anvil.CurrentConfig.GetValue<string>("bundleVersion");
        base.Start();
    }

    #endregion

    #region Methods

    /// <summary>
    /// Set up the dialog.
    /// </summary>
    /// <param name="callback">Finish Callback</param>
    public override void Setup(object state, Action callback)
    {
        // Tap to play stays hidden until ShowTapToPlay is called.
        HideTapToPlay();
        base.Setup(null, callback);
    }

    public override void Show()
    {
        base.Show();
        mSoundEffectsVolume = BFAudioManager.GetEffectsVolume();
    }

    /// <summary>
    /// Continues the player to play the game
    /// </summary>
    public void OnContinueClicked()
    {
        BFAudioManager.SetEffectsVolume(mSoundEffectsVolume);
        // Continues only when tap to play is showing or loading has finished.
        if (TapToPlayObject.activeInHierarchy || !GameLoadingBar.activeInHierarchy)
        {
            // A new player with no first-time quests completed and no splash showing gets a load
            // screen, which is popped when the QuestMessage dialog appears.
            if (!Anvil.BuilderSim.QuestManager.AnyFTUEQuestsCompleted
                && !SplashScreenOne.isActiveAndEnabled)
            {
                UIManager.Instance.PushLoadScreen(string.Empty, 0);
                UIManager.Instance.DialogNameToPopLoadScreen = "QuestMessage";
            }

            Anvil.UxManager.ProcessBuilderCommand(new ResetSubquestProgressCommand());

            // Subquest progress is reset before the title is unloaded, and titleDismiss is fired
            // last so listeners see the game screen.
            UIManager.Instance.HideAndUnloadTitleDialog();

            Anvil.ActiveUX.QuestManager.FireEvent(new EventDescription("titleDismiss"));
        }
    }

    /// <summary>
    /// The debug button was clicked.
    /// </summary>
    public void OnDebugClicked()
    {
    }

    /// <summary>
    /// Hides the TapToPlayObject
    /// </summary>
    public void HideTapToPlay()
    {
        TapToPlayObject.SetActive(false);
    }

    /// <summary>
    /// Shows the TapToPlayObject
    /// </summary>
    public void ShowTapToPlay()
    {
        // Continues right away and then shows the prompt, so the prompt's text and state are set
        // after the title may already be unloading.
        OnContinueClicked();
        
        TapToPlay.text = BuiltInStrings.Instance.TAP_TO_PLAY;
        TapToPlayObject.SetActive(true);
        Anvil.TryLogLocalNotificationClicked();
    }

    #endregion

}
