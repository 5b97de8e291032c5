/*
 * Shows a campaign's maps as pips placed over a scrollable map image, draws lines between them up
 * to the player's current map, and starts a PVE battle when an unlocked pip is clicked. Setup or
 * SetupFromData chooses the campaign and pauses music. Show then loads the art, finds the current
 * map index, builds pips and lines, moves the scroll content under MapFitRectTransform and opens
 * the current pip. Update starts Odyssey music once. The exit paths push a load screen and pop
 * back to the builder, and after a battle a ReturnAction reopens CampaignMenu and this dialog.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using EVVONEX.Anvil;
using EVVONEX.UX.RTS;
using EVVONEX.Core;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Util;

public class WorldMapDialog : DialogBaseWithListener
{
    public Image MapBgImage;
    public Image MapFgImage;

    private RTSBuildModeUX mBuildMode;

    public TextMeshProUGUI CampaignName;
    public GameObject MapPipPrefab;
    public GameObject MapPipLeftPrefab;
    public GameObject MapLinePrefab;
    public Transform LineContainer;
    public ScrollRect ScrollView;
    public RectTransform MapFitRectTransform;

    private ProtoCampaign _campaign;
    private ProtoCampaignUX _campaignUx;

    private MapPip _currentPip;

    /// <summary>
    /// setupData must be a ProtoCampaign, or the cast throws. ActiveUX must be an RTSBuildModeUX,
    /// or the as-cast yields null and reading mBuilderSim throws.
    /// </summary>
    public override void Setup(object setupData, System.Action callback)
    {
        mBuildMode = (Anvil.ActiveUX as RTSBuildModeUX);
        SetSimulation(mBuildMode.mBuilderSim);
        if (setupData != null)
        {
            _campaign = (ProtoCampaign) setupData;
            _campaignUx = (ProtoCampaignUX) _campaign.UxId.Proto;
        }
        else
        {
            // _campaignUx keeps whatever value it already had, and Show's InitializeWorldMap and
            // SetupMapPips need a campaign set.
            _campaign = null;
        }

        // Music is paused only when Odyssey is not already the state, so Odyssey keeps playing
        // when the dialog is reopened over it.
        if (RTSBaseModeUX.CurrentMusicState != MusicState.Odyssey)
        {
            RTSBaseModeUX.PauseMusic(0.5f);
        }

        if (callback != null)
        {
            callback.Invoke();
        }
    }

    public override void SetupFromData(string type, string extraData, System.Action callback)
    {
        mBuildMode = (Anvil.ActiveUX as RTSBuildModeUX);
        SetSimulation(mBuildMode.mBuilderSim);
        if (!string.IsNullOrEmpty(extraData))
        {
            // The type argument is ignored. extraData is the proto key for the campaign, and
            // unlike Setup, music is always paused here.
            _campaign = RTSData.LoadedData.GetProtoObject<ProtoCampaign>(extraData);
            _campaignUx = (ProtoCampaignUX) _campaign.UxId.Proto;
        }
        else
        {
            _campaign = null;
        }

        RTSBaseModeUX.PauseMusic(0.5f);

        if (callback != null)
        {
            callback.Invoke();
        }
    }

    public override void Cleanup()
    {
        base.Cleanup();
        // Clears the builder-music suppression flag when the dialog is torn down.
        RTSBuildModeUX.SuppressBuilderMusic = false;
    }

    /// <summary>
    /// Each XP command is checked with CanExecute against the builder sim before it is processed,
    /// so a command that has nothing to consume is skipped.
    /// </summary>
    public override void OnFocused() {
        // This is somewhat of a hack to fix the XP bars, but it should still be functional.
        // OnFocused gets called everytime the player pops out of a battle. Which is what we want.
        Anvil.ActiveUX.OverlayDialog.gameObject.SetActive(false);

        // I'm not super sure why I have to check if it's on top, but if I don't, it will throw an exception saying the dialog I'm equipping is not in the top slot.
        if (UIManager.Instance.IsDialogOnTop<WorldMapDialog>())
        {
            ConsumePlayerXPCommand playerXpCommand = new ConsumePlayerXPCommand();
            if (playerXpCommand.CanExecute(Anvil.BuilderSim))
            {
                Anvil.UxManager.ProcessBuilderCommand(playerXpCommand);
            }

            ConsumeGodXPCommand godXpCommand = new ConsumeGodXPCommand();
            if (godXpCommand.CanExecute(Anvil.BuilderSim))
            {
                Anvil.UxManager.ProcessBuilderCommand(godXpCommand);
            }
        }
    }

    /// <summary>
    /// The ambient loop starts only when no handle is stored yet, so reopening the map does not
    /// stack loops.
    /// </summary>
    void InitializeWorldMap()
    {
        RTSBaseModeUX.UseRoomAmbientSounds = true;
        if (RTSBaseModeUX.mRoomAmbientSound == null)
        {
            RTSBaseModeUX.mRoomAmbientSound = BFAudioManager.PlaySound("ambient_loop_odyssey");
        }

        // Background and foreground sprites are found by the campaign's MapImage name plus a "_bg"
        // or "_fg" suffix.
        this.MapBgImage.sprite = UIManager.GetHackSpriteByName(_campaignUx.MapImage + "_bg");
        this.MapFgImage.sprite = UIManager.GetHackSpriteByName(_campaignUx.MapImage + "_fg");

        CampaignName.SetText(_campaignUx.FriendlyName);
    }

    void BackToBuilder()
    {
        UIManager.Instance.PopLoadScreen(0.5f);
    }

    void SetupMapPips()
    {

        // Unity's == returns true for a destroyed object, so this stops work on a dialog that is
        // already gone.
        if (this == null 
        || this.gameObject == null 
        || this.transform == null)
        {
            return;
        }

        // Pips are stored in GetMaps order, which SetupLines and _currentMapProgressIndex both
        // index into.
        List<ProtoMap> maps = _campaign.GetMaps();
        int i = 0;
        var rect = MapFgImage.gameObject.GetComponent<RectTransform>().rect;
        _mapPips = new List<MapPip>(maps.Count);
        
        for (int mapIndex = 0; mapIndex < maps.Count; mapIndex++)
        {
            var map = maps[mapIndex];
            Vector3 mapPos = map.WorldMapPosition.ToVector3();

            // WorldMapPosition is a fraction of the foreground image. For example, (0.25, 0.6) on
            // a 1000 by 2000 rect gives the anchored position (250, 1200).
            float posX = mapPos.x * rect.width;
            float posY = mapPos.y * rect.height;

            // Pips right of the centre use the left-facing prefab so they open toward the middle
            // of the map.
            GameObject prefab = mapPos.x > 0.5f ? MapPipLeftPrefab : MapPipPrefab;

            GameObject pip = Object.Instantiate(prefab);
            pip.name = "MapPip_01_" + map.PipSlot;
            pip.transform.SetParent(MapFgImage.transform);
            pip.transform.localScale = new Vector3(0.65f, 0.65f, 0.65f);

            RectTransform pipRect = pip.GetComponent<RectTransform>();
            pipRect.anchoredPosition = new Vector2(posX, posY);

            var pipMapComponent = pip.GetComponent<MapPip>();
            // Only the pip at the current progress index is flagged as current; the two callbacks
            // feed clicks and open or close changes back into this dialog.
            pipMapComponent.SetupForScenario(map, _campaignUx, _currentMapProgressIndex == mapIndex,OnMapPipClicked, UpdateSelectedPip);

            _mapPips.Add(pipMapComponent);

            i++;
        }

        SetupLines();
    }

    private void SetupLines()
    {
        // There is one line per consecutive pair of pips, so n pips give at most n-1 lines.
        for (int pipIndex = 0; pipIndex < _mapPips.Count-1; pipIndex++)
        {
            // With a current index, only the lines before it are drawn. For 5 pips and index 2,
            // that is 0 to 1 and 1 to 2; with -1, all lines are drawn.
            if (_currentMapProgressIndex != -1 && pipIndex >= _currentMapProgressIndex)
                continue; 
            
            GameObject dottedLine = Instantiate(MapLinePrefab);
            dottedLine.transform.SetParent(LineContainer);
            
            var nextPip = _mapPips[pipIndex + 1];
            dottedLine.GetComponent<MapLine>().Setup(this._mapPips[pipIndex].Dot.transform, nextPip.Dot.transform, _campaignUx.PipColor);
                
            dottedLine.SetActive(true);
        }
    }

    private void UpdateSelectedPip(MapPip pip, bool opening)
    {
        if (opening)
        {
            // Opening a new pip calls Clicked on the previously open one, so _currentPip tracks at
            // most one pip.
            if (_currentPip != null && _currentPip != pip)
            {
                _currentPip.Clicked();
            }

            _currentPip = pip;
        }
        else
        {
            _currentPip = null;
        }

        float currentNormPosition = ScrollView.verticalNormalizedPosition;
        // The scroll position is aimed 0.1 below the pip in normalised terms. For YPercent 0.7 the
        // target is 1 - 0.6 = 0.4, and the tween runs whether the pip opened or closed.
        float targetPosition = (1f - (pip.YPercent - 0.1f));

        LeanTween.value(
        ScrollView.gameObject, (float interpValue) =>
        {
            ScrollView.verticalNormalizedPosition = interpValue;
        },
        currentNormPosition,
        targetPosition,
        0.4f).setEase(LeanTweenType.easeOutQuart);
    }

    private void OnMapPipClicked(MapPip pipClicked)
    {
        // If unlock all maps isn't on, make sure they have the map unlocked
        if (PlayerPrefs.GetInt("AllMapsUnlockedMode", 0) == 0)
        {
            // A non-zero "AllMapsUnlockedMode" pref skips this check. A locked map shows a tooltip
            // naming its RequiredUnlockMap, plays an error sound and returns before any battle
            // starts.
            if (Anvil.BuilderSim.IsMapLocked(pipClicked.Map))
            {
                string text = System.String.Format("Complete {0} to unlock", pipClicked.Map.RequiredUnlockMap.FriendlyName);
                ShowTooltip(pipClicked.gameObject, "Mission Locked", text, false, TextAlignmentOptions.Center);
                
                BFAudioManager.PlaySound("ui_error");

                return;   
            }
        }

        BFAudioManager.PlaySound("ui_button_open");
        UIManager.Instance.PopDialog<EnemyDetailDialog>();
        PVEBattle(pipClicked.Map);
    }

    void PVEBattle(ProtoMap map, bool warningCheck = true)
    {
        // ReturnAction is set before loading, so the way back exists once the battle ends. It
        // pushes CampaignMenu, then this dialog for the map's campaign.
        Anvil.UxManager.ReturnAction = () =>
        {
            var stopwatchPVE = System.Diagnostics.Stopwatch.StartNew();
            UIManager.Instance.DialogNameToPopLoadScreen = "WorldMapDialog";
            UIManager.Instance.PushDialog<CampaignMenu>(null, new System.Action<CampaignMenu>( (CampaignMenu a) => {
                Anvil.Session.ClientMetrics.LogMetric(EVVONEX.Core.TimedMetricTracker.LogLevels.Minimal, "LeaveBattle", stopwatchPVE.ElapsedMilliseconds, "CampaignMenu");
                // The stopwatch restarts after the first metric, so the WorldMapDialog metric
                // measures only its own push.
                stopwatchPVE.Reset();
                stopwatchPVE.Start();
                UIManager.Instance.PushDialog<WorldMapDialog>(map.CampaignId.Proto as ProtoCampaign, (WorldMapDialog m) => {
                    Anvil.Session.ClientMetrics.LogMetric(EVVONEX.Core.TimedMetricTracker.LogLevels.Minimal, "LeaveBattle", stopwatchPVE.ElapsedMilliseconds, "WorldMapDialog");
                });
            }));
        };

        UIManager.Instance.PushLoadScreenWithCallback(() =>
        {
            RTSBuilderSim builder = Anvil.BuilderSim;
            UIManager.Instance.PopDialog<BuilderOverlay>();
            // The opponent is built from the map with two fresh Random instances.
            var battleData = GeneratedBattle.CreatePve(builder, OpponentBuilderData.CreateFromSim(RTSBuilderSim.CreateBuilderFromMap(map, new EVVONEX.Core.Random(), new EVVONEX.Core.Random(), false)), Anvil.BuilderSim.Army, builder.QuestManager.IsFTUEComplete, 0, true);
            // With a non-zero "SkipScouting" pref and a player BFID of -1, the battle starts from
            // a StartPveBattleCommand; otherwise it starts from the generated battle data.
            if (PlayerPrefs.GetInt("SkipScouting", 0) != 0 && Anvil.BuilderSim.Player.BFID == -1)
            {
                Anvil.UxManager.StartBattleCommand(new StartPveBattleCommand(map));
            }
            else
            {
                Anvil.UxManager.StartBattle(battleData, true);
            }
        }, "Loading Battle");
    }

    public override void OnExitButtonClicked()
    {
        UIManager.Instance.PushLoadScreenWithCallback(() => 
        {
            // Pops at most one WorldMapDialog; QuitToBuilder below pops every one on the stack.
            if (UIManager.Instance.IsDialogOnStack<WorldMapDialog>())
            {
                UIManager.Instance.PopDialog<WorldMapDialog>();
            }
            BackToBuilder();
            (Anvil.ActiveUX.OverlayDialog as BuilderOverlay).mFirstFocus = true;
        }, string.Empty);
    }

    public override void Show()
    {
        base.Show();
        InitializeWorldMap();
        UpdateCurrentMapIndex();

        SetupMapPips();

        UIManager.Instance.PopLoadScreen(0.5f);

        // MapFitRectTransform moves to the content's parent and the old content becomes its child,
        // both keeping world positions. The ScrollRect then scrolls MapFitRectTransform as a
        // whole.
        MapFitRectTransform.SetParent(ScrollView.content.gameObject.transform.parent, true);
        ScrollView.content.transform.SetParent(MapFitRectTransform, true);
        ScrollView.content = MapFitRectTransform;

        // Pins the fit rect to the parent's bottom edge with its current height, so the map starts
        // scrolled to its lower end.
        MapFitRectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Bottom, 0, MapFitRectTransform.rect.height);
        // When the map is shorter than the viewport there is nothing to scroll, so the ScrollRect
        // is disabled.
        if (MapFitRectTransform.rect.height < ScrollView.GetComponent<RectTransform>().rect.height)
        {
            ScrollView.enabled = false;
        }

        Anvil.ActiveUX.OverlayDialog.gameObject.SetActive(false);
        // Opens the current map's pip when UpdateCurrentMapIndex found one.
        if (_currentMapProgressIndex > -1)
        {
            _mapPips[_currentMapProgressIndex].Clicked();
        }
    }

    /// <summary>
    /// Index in GetMaps order of the first map whose progress state is 0, or -1 when there is none.
    /// </summary>
    private int _currentMapProgressIndex;
    private List<MapPip> _mapPips;

    /// <summary>
    /// With no campaign the index is left as it was, which is 0 on a fresh instance.
    /// </summary>
    void UpdateCurrentMapIndex()
    {
        if (_campaign != null)
        {
            _currentMapProgressIndex = -1;
            List<ProtoMap> maps = _campaign.GetMaps();
            for (int mapIndex = 0; mapIndex < maps.Count; mapIndex++)
            {
                ProtoMap map = maps[mapIndex];

                
                int mapProgressState = -1;
                // Maps with no progress entry, or with any state other than 0, are passed over.
                if (Anvil.BuilderSim.MapProgress.TryGetValue(map.Id, out mapProgressState) && mapProgressState == 0)
                {
                    _currentMapProgressIndex = mapIndex;
                    break;
                    
                }
            }
        }
    }
    
    public void QuitToBuilder()
    {
        UIManager.Instance.PushLoadScreenWithCallback(() =>
        {
            (Anvil.ActiveUX.OverlayDialog as BuilderOverlay).mFirstFocus = true;
            // Loops because the stack can hold more than one WorldMapDialog, and each one is
            // popped before CampaignMenu.
            while (UIManager.Instance.IsDialogOnStack<WorldMapDialog>())
            {
                UIManager.Instance.PopDialog<WorldMapDialog>();
            }
            BackToBuilder();
            UIManager.Instance.PopDialog<CampaignMenu>();
        }, string.Empty, 0.25f);

        // Builder music and the button sound start right away, not inside the load-screen
        // callback.
        RTSBaseModeUX.StartMusic(MusicState.Builder, false);
        BFAudioManager.PlaySound("ui_button_city");
    }

    private bool mPlayedMusic = false;
    private float mMusicDelayTime;

    protected override void Update()
    {
        base.Update();

        // Counts the delay down by frame time and clamps it at 0, so the exact == 0 test below can
        // become true.
        if (mMusicDelayTime > 0)
        {
            mMusicDelayTime -= Time.deltaTime;
            if (mMusicDelayTime < 0)
            {
                mMusicDelayTime = 0;
            }
        }

        // mPlayedMusic makes this fire once per instance. Music is restarted only when nothing is
        // playing or the state is not Odyssey.
        if (!mPlayedMusic && mMusicDelayTime == 0)
        {
            mPlayedMusic = true;
            if ((!RTSBaseModeUX.IsMusicPlaying()) || (RTSBaseModeUX.CurrentMusicState != MusicState.Odyssey))
            {
                RTSBaseModeUX.StartMusic(MusicState.Odyssey);
            }
        }
    }

}
