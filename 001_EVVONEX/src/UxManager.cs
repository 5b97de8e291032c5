/*
 * Switches the client between a builder view and a battle view of the game simulation and sends
 * user commands to the session. Each switch goes through CreateUxForSim: it attaches a build or
 * battle mode component to a new GameObject, makes it the active UX, loads assets through the
 * static cache group, and finishes terrain setup in nested asynchronous callbacks before running
 * the caller's callback. Battles begin when BeginBattleSim is followed by EnterBattleMode. They
 * end through ExitBattleMode, which ReturnToBuilderAfterBattle, PrepForNewPvpOpponent and
 * QuitToTitle all call. Apart from that, a battle sim can be emulated from builder or opponent
 * data so that building visuals react to its summon and ability events. EmulatedBattleSim is the
 * state shared by that path, and it must be cleaned up before a new emulation can start.
 */
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.Unity;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Core.Math;
using EVVONEX.UX.RTS;
using EVVONEX.Stats;
using EVVONEX.Core;
using EVVONEX.Server;
using EVVONEX.Session;
using UnityEngine;
using Anvil = EVVONEX.Anvil;


/// <summary>
/// Holds one RTSSession for its lifetime; most battle and builder sim access goes through the
/// static Anvil.Anvil facade rather than through instance state.
/// </summary>
public sealed class UxManager
{
        /// <summary>
        /// Counter appended to each mode GameObject's name in CreateUxForSim; it starts at 0 and is
        /// incremented after use, so the first mode object ends in 0, the next in 1, and so on.
        /// </summary>
        private int mNextModeUxId;

    /// <summary>
    /// Static, so every UxManager shares these caches; the ReleaseAllAssets, Flush,
    /// WaitForAssetRequests and GetAsset calls on the group cover every cache created in it below.
    /// </summary>
    public static AssetCacheGroup AssetCaches = new AssetCacheGroup();
    /// <summary>
    /// Caches are created in the group when the type is first used; the two numeric arguments are
    /// passed through as given.
    /// </summary>
    public static AssetCache DefaultAssetCache = AssetCaches.CreateCache("Default", 0, 0);
    public static AssetCache TerrainAssetCache = AssetCaches.CreateCache("Terrain", 3, 3);
    public static AssetCache UnitAssetCache = AssetCaches.CreateCache("Units", 10, 20);
    public static AssetCache BuildingAssetCache = AssetCaches.CreateCache("Buildings", 10, 20);
    public static AssetCache FXAssetCache = AssetCaches.CreateCache("FX", 20, 30);
    public static AssetCache OverlayAssetCache = AssetCaches.CreateCache("Overlay", 2, 2);

    public static bool Restarting = false;

    public RTSSession Session { get; private set; }

    /// <summary>
    /// Read only by ReturnToBuilderAfterBattle, and only once the tutorial is complete; there it is
    /// run once, cleared, and takes precedence over the campaign map routing.
    /// </summary>
    public Action ReturnAction = null;
    /// <summary>
    /// Set to true by ExitBattleMode on every battle exit; QuitToTitle sets it back to false
    /// because it does not go back to the builder.
    /// </summary>
    public bool ReturningFromBattle = false;
    public List<RTSSimEvent> LostSimEventsInTransition = new List<RTSSimEvent>();
    public UserCommand PendingUserCommand = null;
    /// <summary>
    /// Holds the battle start command while StartBattleCommand handles it; EnterBattleMode also
    /// fills it when scouting so the battle can be started from the scouted view.
    /// </summary>
    public UserCommand StartBattleCmd = null;
    /// <summary>
    /// Non-null only while an emulation runs; StartBattleSimEmulation does nothing while it is set,
    /// so it must be cleared through CleanupBattleSimEmulation first.
    /// </summary>
    public RTSBattleSim EmulatedBattleSim = null;

    /// <summary>
    /// Session.Sim must already exist, because EnterBuilderMode subscribes to it and builds the
    /// builder UX right away; that UX finishes loading asynchronously after the constructor
    /// returns.
    /// </summary>
    public UxManager(RTSSession session)
    {
        Session = session;
        EnterBuilderMode();
    }

    /// <summary>
    /// Runs the command through the session at once; errors and upload errors always end in the
    /// restart message box, while onServerFail is passed through unchanged and may be null.
    /// </summary>
    public void ProcessBuilderCommand(UserCommand command, Action<Response> onSuccess = null, Action<Response> onServerFail = null)
    {
        // A null command or session is asserted and dropped, so neither onSuccess nor onServerFail
        // is ever called in that case.
        if (command == null)
        {
            BFDebug.Assert("command == null");
            return;
        }

        if (Session == null)
        {
            BFDebug.Assert("Session == null");
            return;
        }

        // Callers that pass no success handler get SessionProcessSuccess, which does nothing.
        Action<Response> successAction = onSuccess ?? SessionProcessSuccess;
        
        Session.ProcessCommandNow(command, successAction, SessionProcessError, SessionProcessUploadError, onServerFail);

        // If we have this pref set let's do a sync check on every command we send except the one
        // that modifies the sync check because it has been set on the server before it is run here.
        // This way we can detect when the commands we are running are changing the sync state of the client.
        if (PlayerPrefs.GetInt("AggressiveSyncCheck", 0) != 0 && !command.IsServerFirst)
            Session.ProcessCommandNow(new DebugSyncCheckCommand(Session.Sim), SessionProcessSuccess, SessionProcessError, SessionProcessUploadError, null);
    }

    public void ProcessCheatUsed(CheatStat cheat)
    {

    }

    public void SessionProcessSuccess(Response res)
    {
    }

    /// <summary>
    /// Reports the error together with its exception, then blocks play with the same restart box
    /// used for upload errors.
    /// </summary>
    public void SessionProcessError(Error error)
    {
        BFDebug.AssertWithException(error.ToString(), error.Exception, true);

        RecursiveOutOfSync();
    }

    public void SessionProcessUploadError(Error error)
    {
        RecursiveOutOfSync();
    }

    /// <summary>
    /// Passes itself as the callback argument, so each time that callback fires the same box is
    /// shown again and the player cannot get past it.
    /// </summary>
    private void RecursiveOutOfSync()
    {
        UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Error Processing Command", "Please restart the game", RecursiveOutOfSync, null);
    }

    /// <summary>
    /// The callback is only reached at the end of the nested chain; if the terrain prefab fails to
    /// load, instantiate or supply a BuilderTerrain, the chain returns after an assert and the
    /// callback never runs.
    /// </summary>
    public void CreateUxForSim(RTSSimulation sim, ProtoGod god, string callerName, Action<RTSBaseModeUX> callback = null)
    {
        // stopwatch times the whole call including asynchronous waits; stopwatchSub is reset after
        // each metric, so each subN entry is the time since the previous checkpoint.
        var stopwatch = Stopwatch.StartNew();
        var stopwatchSub = Stopwatch.StartNew();

        var modeObj = new GameObject("BaseModeUX");

        RTSBaseModeUX baseMode;
       
        // Any sim that is not an RTSBuilderSim gets the battle mode component; EnterBattleMode
        // relies on this when it casts the callback argument.
        if (sim is RTSBuilderSim)
        {
            baseMode = modeObj.AddComponent<RTSBuildModeUX>();
        }
        else
        {
            baseMode = modeObj.AddComponent<RTSBattleModeUX>();
        }

        modeObj.name = baseMode.ToString() + (mNextModeUxId++);
        // A null god falls back to the proto named zeus, so the terrain and camera prefab names
        // below always come from some god.
        if (god == null)
            god = RTSData.LoadedData.GetProtoObject<ProtoGod>("zeus", false);
        var terrainPrefabName = god.TerrainPrefab;

        Session.ClientMetrics.LogMetric(TimedMetricTracker.LogLevels.Minimal, "CreateUxForSim_Sub", stopwatchSub.ElapsedMilliseconds, terrainPrefabName, callerName, "sub1"); stopwatchSub.Reset(); stopwatchSub.Start();

        // Init runs before SetActiveUx, so the mode has its manager and sim before it becomes the
        // active UX; the new mode is active while its terrain is still loading.
        baseMode.Init(this, sim);

        Session.ClientMetrics.LogMetric(TimedMetricTracker.LogLevels.Minimal, "CreateUxForSim_Sub", stopwatchSub.ElapsedMilliseconds, terrainPrefabName, callerName, "sub2"); stopwatchSub.Reset(); stopwatchSub.Start();

        Anvil.Anvil.SetActiveUx(baseMode);

        Session.ClientMetrics.LogMetric(TimedMetricTracker.LogLevels.Minimal, "CreateUxForSim_Sub", stopwatchSub.ElapsedMilliseconds, terrainPrefabName, callerName, "sub3"); stopwatchSub.Reset(); stopwatchSub.Start();

        Session.ClientMetrics.LogMetric(TimedMetricTracker.LogLevels.Minimal, "CreateUxForSim_Sub", stopwatchSub.ElapsedMilliseconds, terrainPrefabName, callerName, "sub4"); stopwatchSub.Reset(); stopwatchSub.Start();
        // Release any unit visualizers that may be releasing their caching requests
        AssetCaches.ReleaseAllAssets();

        // Load the terrain out of the cache
        TerrainAssetCache.LoadAsset<GameObject>(terrainPrefabName);
        // The two camera prefabs go in the default cache and are fetched again by the same names
        // once loading completes, when they are handed to the terrain.
        DefaultAssetCache.LoadAsset<GameObject>(god.TerrainBattleCamPrefab, this);
        DefaultAssetCache.LoadAsset<GameObject>(god.TerrainCamPrefab, this);
        // Mode-specific assets must be queued here, before Flush, so the wait below covers them
        // too.
        baseMode.PreloadAssets();

        // Force the action to do the loading, and then process the callback
        AssetCaches.Flush();

        Session.ClientMetrics.LogMetric(TimedMetricTracker.LogLevels.Minimal, "CreateUxForSim_Sub", stopwatchSub.ElapsedMilliseconds, terrainPrefabName, callerName, "sub5"); stopwatchSub.Reset(); stopwatchSub.Start();

        // Everything inside this lambda runs later, after the queued requests complete, so code
        // after CreateUxForSim returns cannot assume the terrain exists.
        AssetCaches.WaitForAssetRequests(() =>
        {
            Session.ClientMetrics.LogMetric(TimedMetricTracker.LogLevels.Minimal, "CreateUxForSim_Sub", stopwatchSub.ElapsedMilliseconds, terrainPrefabName, callerName, "sub6"); stopwatchSub.Reset(); stopwatchSub.Start();

            // Instantiate the terrain prefab.
            var terrainPrefab = AssetCaches.GetAsset<GameObject>(terrainPrefabName);
            // Each check below asserts and returns, leaving the mode active without terrain and
            // skipping the caller's callback.
            if (terrainPrefab == null)
            {
                BFDebug.Assert("Failed to load terrain prefab {0}", terrainPrefabName);
                return;
            }

            // A new terrain instance is created from the cached prefab on every mode change.
            var terrainGo = UnityEngine.Object.Instantiate(terrainPrefab);
            if (terrainGo == null)
            {
                BFDebug.Assert("Couldn't instantiate terrain prefab: {0}", terrainPrefabName);
                return;
            }

            var terrain = terrainGo.GetComponent<BuilderTerrain>();
            if (terrain == null)
            {
                BFDebug.Assert("Prefab {0} doesn't have a BuilderTerrain component", terrainPrefabName);
                return;
            }

            // Called on the freshly instantiated terrain before batching and deactivation.
            terrain.CleanupOnUxChange();
            
            Session.ClientMetrics.LogMetric(TimedMetricTracker.LogLevels.Minimal, "CreateUxForSim_Sub", stopwatchSub.ElapsedMilliseconds, terrainPrefabName, callerName, "sub8"); stopwatchSub.Reset(); stopwatchSub.Start();

            // If the scene has unnecessarily high vertex counts, this lets Unity reduce those
            terrain.StaticBatchObjects();

            Session.ClientMetrics.LogMetric(TimedMetricTracker.LogLevels.Minimal, "CreateUxForSim_Sub", stopwatchSub.ElapsedMilliseconds, terrainPrefabName, callerName, "sub9"); stopwatchSub.Reset(); stopwatchSub.Start();

            // set inactive so it doesn't try to do things like create unit visualizers/moving ground planes, into which we want to set our prefab camera first
            terrainGo.SetActive(false);

            Session.ClientMetrics.LogMetric(TimedMetricTracker.LogLevels.Minimal, "CreateUxForSim_Sub", stopwatchSub.ElapsedMilliseconds, terrainPrefabName, callerName, "sub10"); stopwatchSub.Reset(); stopwatchSub.Start();

            // Assigned while the terrain is inactive and before Setup, so Setup can use these
            // camera prefabs.
            terrain.BuilderCamPrefab = AssetCaches.GetAsset<GameObject>(god.TerrainCamPrefab);
            terrain.BattleCamPrefab = AssetCaches.GetAsset<GameObject>(god.TerrainBattleCamPrefab);
            
            // The rest of the mode setup runs only when Setup invokes this callback.
            terrain.Setup(baseMode, () =>
            {
                Session.ClientMetrics.LogMetric(TimedMetricTracker.LogLevels.Minimal, "CreateUxForSim_Sub", stopwatchSub.ElapsedMilliseconds, terrainPrefabName, callerName, "sub11"); stopwatchSub.Reset(); stopwatchSub.Start();

                Session.ClientMetrics.LogMetric(TimedMetricTracker.LogLevels.Minimal, "CreateUxForSim_Sub", stopwatchSub.ElapsedMilliseconds, terrainPrefabName, callerName, "sub12"); stopwatchSub.Reset(); stopwatchSub.Start();
                
                // TerrainVisual is assigned before PopulateTerrain is called, and the terrain is
                // activated only after population is done.
                baseMode.TerrainVisual = terrain;
                baseMode.PopulateTerrain();

                Session.ClientMetrics.LogMetric(TimedMetricTracker.LogLevels.Minimal, "CreateUxForSim_Sub", stopwatchSub.ElapsedMilliseconds, terrainPrefabName, callerName, "sub13"); stopwatchSub.Reset(); stopwatchSub.Start();
                terrainGo.SetActive(true);

                // The caller's callback goes to ShowDialog, so the builder, battle and
                // return-to-builder follow-ups run through the mode's dialog.
                baseMode.ShowDialog(callback);

                // This needs to be done after we activate the
                // terrain or the results are invalidated
                terrain.ActiveCameraControl.SetHeading(0);
                terrain.ActiveCameraControl.SetPitch(0);

                Session.ClientMetrics.LogMetric(TimedMetricTracker.LogLevels.Minimal, "CreateUxForSim_Sub", stopwatchSub.ElapsedMilliseconds, terrainPrefabName, callerName, "sub14"); stopwatchSub.Reset(); stopwatchSub.Start();

                // Logs the full duration from the start of CreateUxForSim, including both
                // asynchronous waits.
                Session.ClientMetrics.LogMetric(TimedMetricTracker.LogLevels.Minimal, "CreateUxForSim", stopwatch.ElapsedMilliseconds, terrainPrefabName, callerName);
            });
        });
    }

    /// <summary>
    /// Subscribes to builder events before the UX is built, so battle, chest, rank and quest events
    /// raised during loading are still handled.
    /// </summary>
    private void EnterBuilderMode()
    {
        Session.Sim.OnSimEvent += HandleBuilderEvent;

        var sim = Session.Sim;
        // The sim is filled and its walls updated before the UX is created, so the mode is built
        // from the updated state.
        sim.FillBuilderWithExpansionsAndFoundations();
        RTSWallBuilder.UpdateWalls(Session.Sim, false, false);
        CreateUxForSim(sim, sim.GetCurrentGod(), "EnterBuilderMode", (baseMode) =>
        {
            // Only acts when a title dialog exists: after the tutorial the social dialog is shown
            // first and the title is reopened from its callback; before that the title is shown
            // directly.
            if (UIManager.Instance.TitleDialog != null)
            {
                if (sim.QuestManager.IsFTUEComplete)
                {
                    UIManager.Instance.PushDialog<SocialDialog>(null, (a) => UIManager.Instance.ShowTitleDialog(true));
                }
                else
                {
                    UIManager.Instance.ShowTitleDialog(true);
                }
            }
        });
    }

    /// <summary>
    /// Reads Anvil.Anvil.BattleSim, so BeginBattleSim must run first; every caller in this class
    /// does so right before the call.
    /// </summary>
    private void EnterBattleMode(bool scouting=false, bool sandbox = false)
    {
        var sim = Anvil.Anvil.BattleSim;
        sim.OnSimEvent += HandleBattleEvent;

        var battle = sim.GeneratedBattle;


        // Scouting prepares the command that will start the real battle, checked in order: guild
        // war, then PvE, and otherwise PvP against the opponent's BFID.
        if (scouting)
        {
            if (sim.GeneratedBattle.IsGW)
            {
                StartBattleCmd = new StartScoutedGWBattleCommand("initiate_battle");
            }
            else if (sim.GeneratedBattle.IsPvE)
            {
                StartBattleCmd = new StartPveBattleCommand(sim.Map,null,null);
            }
            else
            {
                StartBattleCmd = new StartPvpBattleCommand(sim.GeneratedBattle.OpponentData.User.BFID);
            }
        }

        // Battle terrain and cameras come from the defender's god, not the player's.
        CreateUxForSim(sim, battle.DefenderGod, "EnterBattleMode", (baseMode) =>
        {
            var battleMode = (RTSBattleModeUX)baseMode;

            var cameraControl = battleMode.TerrainVisual.ActiveCameraControl;
            cameraControl.ResetZoom();

            // The battle sim is told the UX is listening only after the mode exists and the zoom
            // is reset.
            battleMode.mBattleSim.HandleUxListenerIsReady();

            // Scouted battles open in scout mode; replays and direct battles go straight to unit
            // spawning.
            if (scouting)
            {
                battleMode.EnterScoutMode();
            }
            else
            {
                battleMode.EnterSpawnUnitMode();
            }
        });
    }

    /// <summary>
    /// Unsubscribes only when a battle sim still exists, then flags the return, ends the battle sim
    /// and sends a tracking command.
    /// </summary>
    private void ExitBattleMode()
    {
        var battleSim = Anvil.Anvil.BattleSim;
        if (battleSim != null)
        {
            battleSim.OnSimEvent -= HandleBattleEvent;
        }

        ReturningFromBattle = true;
		Anvil.Anvil.EndBattleSim();

        // Sent through the manager held by Anvil.Anvil rather than through this instance, and
        // after the battle sim has ended.
        Anvil.Anvil.UxManager.ProcessBuilderCommand(new UxTrackClickCommand("returnFromBattle", string.Empty, string.Empty, string.Empty));
	}

    /// <summary>
    /// The quest event fires on the UX that is active before the replay starts; the replay then
    /// enters battle mode without scouting, so it opens in unit spawning.
    /// </summary>
    public void StartBattleReplay(BattleSimReplay replay, string replayKey = null, bool restartingReplay = false)
    {
        Anvil.Anvil.ActiveUX.QuestManager.FireEvent(new EventDescription("view_replay", string.Empty, string.Empty, "1"));

        Anvil.Anvil.BeginBattleSim(replay, replayKey, restartingReplay);

        EnterBattleMode();
    }

    /// <summary>
    /// A null command is asserted and ignored; otherwise the command is kept in StartBattleCmd
    /// while it is checked and, if possible, run.
    /// </summary>
    public void StartBattleCommand(UserCommand startBattleCmd, Action callback = null)
    {
        if (startBattleCmd == null)
        {
            BFDebug.Assert("No valid StartBattleCommand!");
            return;
        }

        StartBattleCmd = startBattleCmd;
        
        var errors = new List<string>();
        // The current guild war is attached to the builder sim only for the CanExecute check and
        // detached right after.
        Anvil.Anvil.BuilderSim.TransientGuildWarObject = GuildWarManagerUX.Instance.CurrentGuildWar;
        var canAffordIt = startBattleCmd.CanExecute(Anvil.Anvil.BuilderSim, errors);
        Anvil.Anvil.BuilderSim.TransientGuildWarObject = null;

        // On success the command is processed, the callback runs, and only then is StartBattleCmd
        // cleared.
        if (canAffordIt)
        {
            Anvil.Anvil.UxManager.ProcessBuilderCommand(startBattleCmd);
            if (callback != null)
            {
                callback();
            }

            StartBattleCmd = null;
        }
        else
        {
            BFAudioManager.PlaySound("ui_error");
            // The errors are matched as resource name strings; food is checked before gold, so
            // when both are short only the food dialog appears.
            if (errors.Contains(RTSResource.food.ToString()))
            {
                // Stays zero unless the command is a StartScoutedBattleCommand; then it is cost
                // minus stock, e.g. a cost of 500 with 320 food gives 180.
                var resourcesNeeded = FixedPointNumber.Zero;
                var index = startBattleCmd as StartScoutedBattleCommand;
                if(index != null)
                {
                    resourcesNeeded = index.Cost.Amount - Anvil.Anvil.BuilderSim.GetResourceAmount(RTSResource.food);
                }

                // The dialog receives the command itself to run after buying the missing food; in
                // its callback the caller's callback runs while StartBattleCmd is still set, and
                // it is cleared afterwards.
                UIManager.Instance.PushDialog<GemUseDialog>(
                                                            new GemUseDialog.SetupData()
                                                            {
                                                                type = GemUseDialog.GemUseCases.NeedResources,
                                                                ResourceType = RTSResource.food, 
                                                                ResourcesNeeded = resourcesNeeded,
                                                                GetResourceFirst = true,
                                                                CommandToExecute = startBattleCmd,
                                                                callback = () => {
                                                                                     if (callback != null)
                                                                                     {
                                                                                         callback();
                                                                                     }
                                                                                     StartBattleCmd = null;
                                                                                 }
                                                            });

                // Only PvE commands are logged as PvE; every other command type is logged as PvP.
                if (startBattleCmd is StartPveBattleCommand)
                {
                    StatsTracking.LogBFEPVENoFood();
                }
                else
                {
                    StatsTracking.LogBFEPVPNoFood();
                }

            }
            else if (errors.Contains(RTSResource.gold.ToString()))
            {
                var resourcesNeeded = FixedPointNumber.Zero;
                var index = startBattleCmd as StartScoutedBattleCommand;
                if (index != null)
                {
                    resourcesNeeded = index.Cost.Amount - Anvil.Anvil.BuilderSim.GetResourceAmount(RTSResource.gold);
                }

                // Unlike the food dialog, this callback clears StartBattleCmd before running the
                // caller's callback, so the callback sees it as null.
                UIManager.Instance.PushDialog<GemUseDialog>(
                                                            new GemUseDialog.SetupData()
                                                            {
                                                                type = GemUseDialog.GemUseCases.NeedResources,
                                                                ResourceType = RTSResource.gold,
                                                                ResourcesNeeded = resourcesNeeded,
                                                                GetResourceFirst = true,
                                                                CommandToExecute = startBattleCmd,
                                                                callback = () => {
                                                                                     StartBattleCmd = null;
                                                                                     if (callback != null)
                                                                                     {
                                                                                         callback();
                                                                                     }
                                                                                 }
                                                            });
            }
            else
            {
                // Any other failure shows the first reported error; StartBattleCmd keeps the
                // command in this branch.
                UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Can't Battle", errors[0]);
            }
        }
    }

    /// <summary>
    /// Every path calls BeginBattleSim with Session.Now before EnterBattleMode, so the battle sim
    /// exists when the battle UX is built.
    /// </summary>
    public void StartBattle(GeneratedBattle generated, bool scouting = false, bool sandbox = false)
    {

        UIManager.Instance.HideQuestToaster(true);

        if (scouting)
        {

            // Scouted battles start behind a load screen; the last argument is passed as given.
            UIManager.Instance.PushLoadScreenWithCallback(() =>
            {
                Anvil.Anvil.BeginBattleSim(generated, Session.Now, scouting, sandbox);

                EnterBattleMode(scouting, sandbox);
            }, string.Empty, 0.5f);
        }
        else
        {
            // The battle overlay is popped only when it is the top dialog.
            var scoutingUI = UIManager.Instance.GetTopDialog<BattleOverlay>();
            if (scoutingUI != null)
            {
                UIManager.Instance.PopDialog<BattleOverlay>();
            }

            // The versus screen is skipped for tutorial battles, and also when the SkipScouting
            // pref is set and the player's BFID is -1.
            if (generated.IsFTUEBattle
                || (PlayerPrefs.GetInt("SkipScouting", 0) != 0 && Anvil.Anvil.BuilderSim.Player.BFID == -1L))
            {
                // Set before the load screen is pushed, and only on this path.
                UIManager.Instance.DialogNameToPopLoadScreen = "BattleOverlay";
                UIManager.Instance.PushLoadScreenWithCallback(() =>
                {
                    Anvil.Anvil.BeginBattleSim(generated, Session.Now, scouting, sandbox);

                    EnterBattleMode(scouting, sandbox);
                }, string.Empty, 0.5f);
            }
            else
            {

                // The battle starts only once the versus dialog calls LoadedCallback.
                UIManager.Instance.ShowDialog<VersusDialog>(new VersusDialog.SetupData()
                {

                    LoadedCallback = () =>
                    {
                        Anvil.Anvil.BeginBattleSim(generated, Session.Now, scouting, sandbox);

                        EnterBattleMode(scouting, sandbox);
                    },

                    Battle = generated
                });
            }
        }
    }


    /// <summary>
    /// Tears down the battle, rebuilds the builder UX on Session.Sim, then routes the player;
    /// builder music stays suppressed only when routing to the campaign map.
    /// </summary>
    public void ReturnToBuilderAfterBattle(bool goToOdysseyMap = false, bool goToGWMap = false, ProtoCampaign campaignToReturnTo = null)
    {
        var stopwatchRTBAB = Stopwatch.StartNew();

        ExitBattleMode();

        // Step2 logs the time ExitBattleMode took; Step3 below logs the time until the builder UX
        // callback runs.
        Anvil.Anvil.Session.ClientMetrics.LogMetric(TimedMetricTracker.LogLevels.Minimal, "LeaveBattle", stopwatchRTBAB.ElapsedMilliseconds, "Step2", null, null); stopwatchRTBAB.Reset(); stopwatchRTBAB.Start();

        // ExitBattleMode already set this flag; it is set again here before the builder UX is
        // built.
        ReturningFromBattle = true;
        RTSBuildModeUX.SuppressBuilderMusic = true;
        var sim = Session.Sim;

        CreateUxForSim(Session.Sim, sim.GetCurrentGod(), "ReturnToBuilderAfterBattle", (baseMode) =>
        {
            Anvil.Anvil.Session.ClientMetrics.LogMetric(TimedMetricTracker.LogLevels.Minimal, "LeaveBattle", stopwatchRTBAB.ElapsedMilliseconds, "Step3", null, null); stopwatchRTBAB.Reset(); stopwatchRTBAB.Start();

        var buildMode = (RTSBuildModeUX)baseMode;

            // Before the tutorial is complete, ReturnAction and the map options are ignored and
            // only the music is restored.
            if (sim.QuestManager.IsFTUEComplete)
            {
                if (ReturnAction == null)
                {
                    if (goToOdysseyMap)
                    {
                        // The builder overlay is hidden, the campaign menu is pushed, and the
                        // world map for the given campaign is pushed on top when one is provided.
                        buildMode.BuilderOverlay.Hide();

                        UIManager.Instance.DialogNameToPopLoadScreen = "WorldMapDialog";
                        UIManager.Instance.PushDialog<CampaignMenu>(null, (menu) =>
                        {
                            Anvil.Anvil.Session.ClientMetrics.LogMetric(TimedMetricTracker.LogLevels.Minimal, "LeaveBattle", stopwatchRTBAB.ElapsedMilliseconds, "CampaignMenu", null, null);

                        });

                        if (campaignToReturnTo != null)
                        {
                            UIManager.Instance.PushDialog<WorldMapDialog>(campaignToReturnTo, (menu) =>
                            {
                                Anvil.Anvil.Session.ClientMetrics.LogMetric(TimedMetricTracker.LogLevels.Minimal, "LeaveBattle", stopwatchRTBAB.ElapsedMilliseconds, "WorldMapDialog", null, null);
                            });
                        }
                    }
                    else
                    {
                        RTSBuildModeUX.SuppressBuilderMusic = false;
                    }
                }
                else
                {
                    RTSBuildModeUX.SuppressBuilderMusic = false;
                    // The action is cleared after it runs, so it runs once, and an action assigned
                    // during the call is also dropped.
                    ReturnAction();
                    ReturnAction = null;
                }
            }
            else
            {
                RTSBuildModeUX.SuppressBuilderMusic = false;
            }
        });
    }

    /// <summary>
    /// Ends the battle without rebuilding the builder UX, unlike ReturnToBuilderAfterBattle.
    /// </summary>
    public void PrepForNewPvpOpponent()
    {
        ExitBattleMode();
    }

    /// <summary>
    /// Exits a running battle first, then clears the active UX, sets the time scale back to 1 and
    /// passes save_ through to ResetToLogin.
    /// </summary>
    public void QuitToTitle(bool save_=false)
    {
        if (Anvil.Anvil.BattleSim != null)
        {
            ExitBattleMode();
            ReturningFromBattle = false;
        }

        Anvil.Anvil.SetActiveUx(null);
        Anvil.Anvil.OverrideTimeScale = 1.0f;
        Anvil.Anvil.ResetToLogin(save_);
    }

    /// <summary>
    /// One sim event can match several of the checks below; the rank, god level and quest checks
    /// run regardless of the first branch.
    /// </summary>
    public void HandleBuilderEvent(RTSSimEvent simEvent)
    {
        var generatedBattleEvent = simEvent as BattleGeneratedEvent;
        if ( generatedBattleEvent != null)
        {
            //Lets pop the battle and show the versus screen
            StartBattle(generatedBattleEvent.Battle, generatedBattleEvent.Scouting, generatedBattleEvent.Sandbox);
        }
        else
        {
            var simchestSimEvent = simEvent as RTSDefenseChestOpenItemsGrantedSimEvent;
            if (simchestSimEvent != null)
            {
                // A chest event that arrives while a reward dialog is already on the stack is
                // dropped, not queued.
                if (!UIManager.Instance.IsDialogOnStack<ChestRewardDialog>())
                {
                    UIManager.Instance.PushDialog<ChestRewardDialog>(new ChestRewardDialog.SetupData()
                    {
                        NewRewards = simchestSimEvent.FirstTimeRewards,
                        CurRewards = simchestSimEvent.Rewards,
                        Chest = simchestSimEvent.ProtoChestId.Proto as ProtoChest,
                    }, null);
                }
            }
        }

        var simRankUpEvent = simEvent as RTSRankUpSimEvent;
        // Type holds an int, so it is compared with the enum cast to int; rank-ups show Value1 as
        // the old level and the proto rank's level as the new one.
        if (simRankUpEvent != null && simRankUpEvent.Type == (int)RTSBuilderEvents.BuilderEvents.RankUp)
        {
            var protoRank = simRankUpEvent.ProtoId.Proto as ProtoPlayerRank;

            BFAudioManager.PlaySound("ui_rank_up");
            // The darkening dialog is pushed before the level-up dialog so it sits beneath it.
            UIManager.Instance.PushDialog<DarkenCameraDialog>();
            UIManager.Instance.PushDialog<PlayerLevelUpDialog>(
                new PlayerLevelUpDialog.SetupData()
                {
                    From = simRankUpEvent.Value1,
                    Rewards = simRankUpEvent.Rewards,
                    To = protoRank.Level
                });
        }

        // God level-ups use Value2 as the new level instead of reading it from the proto.
        if (simRankUpEvent != null  && simRankUpEvent.Type == (int)RTSBuilderEvents.BuilderEvents.GodLevelUp)
        {
            var protoGod = simRankUpEvent.ProtoId.Proto as ProtoGod;

            BFAudioManager.PlaySound("ui_rank_up");
            UIManager.Instance.PushDialog<DarkenCameraDialog>();
            UIManager.Instance.PushDialog<GodLevelUpDialog>(
                new GodLevelUpDialog.SetupData()
                {
                    From = simRankUpEvent.Value1,
                    Rewards = simRankUpEvent.Rewards,
                    To = simRankUpEvent.Value2,
                    God = protoGod
                });
        }

        var builderEvent = simEvent as RTSBuilderSimEvent;
        if (builderEvent != null && builderEvent.Type == (int)RTSBuilderEvents.BuilderEvents.QuestMessage)
        {
            
            // Quest messages are handed the currently active UX.
            QuestMessage.HandeQuestMessage(builderEvent, Anvil.Anvil.ActiveUX);
        }
    }

    public void HandleBattleEvent(RTSSimEvent simEvent)
    {
    }

    /// <summary>
    /// Does nothing while an emulation exists. In builder mode the builder sim is inspected with
    /// the given army and buildings; in battle mode the opponent's data is used,
    /// upgradeBuildingToAdd is not passed, and a missing army defaults to a clone of the
    /// attacker's.
    /// </summary>
    public void StartBattleSimEmulation(RTSArmy army = null, RTSBuilderObject buildingToAdd=null, RTSBuilderObject upgradeBuildingToAdd = null)
    {
        // Already emulating
        if (EmulatedBattleSim != null)
        {
            return;
        }

        GeneratedBattle generatedBattle = null;

        if (Anvil.Anvil.BuilderMode)
        {
            generatedBattle = GeneratedBattle.CreateForBuilderInspection(Anvil.Anvil.BuilderSim, army, buildingToAdd, upgradeBuildingToAdd);
        }
        else
        {
            // Clone is needed here b/c state is stored on the objects in the generated battle
            if(army == null)
                army = Anvil.Anvil.BattleSim.GeneratedBattle.AttackerArmy.Clone();

            // Create a sim to emulate our enemies stats
            generatedBattle = GeneratedBattle.CreateForBuilderInspection(new OpponentBuilderData(Anvil.Anvil.BattleSim.GeneratedBattle.OpponentData),army,buildingToAdd);
        }

        // Uses the builder sim's current time even when emulating from battle mode.
        EmulatedBattleSim = RTSBattleSim.Create(generatedBattle, Anvil.Anvil.BuilderSim.Now, true, false);

        // OnBattleSimEmulationStopped faking like our stuff has cleaned up in a battle
        foreach (var uxObj in Anvil.Anvil.ActiveUX.SimIDToUnityMap)
        {
            // Each UX element in the active mode is notified with the new emulated sim.
            var uxElement = uxObj.Value;
            uxElement.OnBattleSimEmulationStopped(EmulatedBattleSim);
        }

        // Listen to events we are interested in.
        EmulatedBattleSim.OnSimEvent += HandleEmulatedBattleSimUxEvent;
        // Called after the handler is attached, so events raised once the listener is ready reach
        // HandleEmulatedBattleSimUxEvent.
        EmulatedBattleSim.HandleUxListenerIsReady();
    }

    /// <summary>
    /// Restarts with no arguments, so builder mode gets no army or extra buildings, and battle mode
    /// clones the attacker's army again.
    /// </summary>
    public void RefreshBattleSimEmulation()
    {
        CleanupBattleSimEmulation();
        StartBattleSimEmulation();
    }

    /// <summary>
    /// Does nothing when no emulation runs; otherwise each UX element is notified first, while the
    /// sim still exists, and the sim is destroyed, disposed and unsubscribed.
    /// </summary>
    public void CleanupBattleSimEmulation()
    {
        if (EmulatedBattleSim == null)
        {
            return;
        }

        foreach (var uxObj in Anvil.Anvil.ActiveUX.SimIDToUnityMap)
        {
            var uxElement = uxObj.Value;
            uxElement.OnBattleSimEmulationStopped(EmulatedBattleSim);
        }

        EmulatedBattleSim.Destroy();
        EmulatedBattleSim.Dispose();
        EmulatedBattleSim.OnSimEvent -= HandleEmulatedBattleSimUxEvent;
        // Clearing the field is what allows the next StartBattleSimEmulation to run.
        EmulatedBattleSim = null;
    }

    /// <summary>
    /// Powers down the battle preview that runs from the builder sim (see StartBattleSimEmulation),
    /// e.g. when the builder UX it serves is gone, then calls onDeactivated if one is given.
    /// </summary>
    public void DeactivateBuilderEmulation(Action onDeactivated)
    {
        CleanupBattleSimEmulation();

        // The callback runs even when no emulation was running, since the cleanup returns early in
        // that case.
        if (onDeactivated != null)
        {
            onDeactivated();
        }
    }

    /// <summary>
    /// Same restart as RefreshBattleSimEmulation, but it passes the army and buildings through.
    /// </summary>
    public void RefreshBattleSimEmulationWithArmy(RTSArmy army = null, RTSBuilderObject buildingToAdd = null, RTSBuilderObject upgradeBuildingToAdd = null)
    {
        CleanupBattleSimEmulation();
        StartBattleSimEmulation(army, buildingToAdd, upgradeBuildingToAdd);
    }

    /// <summary>
    /// Non-UX battle events are asserted and ignored; only summon, temporary stat change and
    /// ability parameter events are dispatched, and all others are skipped.
    /// </summary>
    private void HandleEmulatedBattleSimUxEvent(RTSSimEvent simEvent)
    {
        var battleEvent = simEvent as RTSBattleSimUxEvent;
        if (battleEvent == null)
        {
            BFDebug.Assert("Unexpected event type: {0}", simEvent.GetType());
            return;
        }

        // Type is cast to BattleEvent and the event is then cast to the matching class, so a Type
        // that does not match its class would throw here.
        switch ((BattleEvent)battleEvent.Type)
        {
            case BattleEvent.Summon:
                HandleBattleSimSummonUnitEvent((SummonUnitEvent)battleEvent);
                break;            
            case BattleEvent.TemporaryUnitStatChange:
                HandleBattleSimTemporaryUnitStatChangeEvent((TemporaryUnitStatChangeEvent)battleEvent);
                break;
            case BattleEvent.AbilityParametersModded:
                HandleBattleSimAbilityParametersModdedEvent((BattleAbilityParametersModdedEvent)battleEvent);
                break;
            default:
                break;
        }
    }


    private void HandleBattleSimSummonUnitEvent(SummonUnitEvent e)
    {
        // Only buildings that have a builder object are handled; they are matched to the active UX
        // by the builder object's InstanceID, and a building without a UX is ignored.
        var unit = EmulatedBattleSim.InstanceTable.GetUnitByInstanceID(e.InstanceId);
        if (unit.IsBuilding && unit.BuilderObject != null)
        {
            var buildingUX = Anvil.Anvil.ActiveUX.GetBuildingByInstanceID(unit.BuilderObject.InstanceID);
            if (buildingUX == null)
                return;

            buildingUX.OnBattleSimEmulationUnitCreated(EmulatedBattleSim, unit);
        }
    }

    private void HandleBattleSimTemporaryUnitStatChangeEvent(TemporaryUnitStatChangeEvent e)
    {

    }

    private void HandleBattleSimAbilityParametersModdedEvent(BattleAbilityParametersModdedEvent e)
    {
        var target = EmulatedBattleSim.InstanceTable.GetUnitByInstanceID(e.TargetId);
        if (!target.IsBuilding || target.BuilderObject == null) // Not checking for dead
        {
            return;
        }

        // Looked up through the builder object's InstanceID, as in the summon handler.
        var buildingUX = Anvil.Anvil.ActiveUX.GetBuildingByInstanceID(target.BuilderObject.InstanceID);
        if(buildingUX == null)
        {
            return;
        }

        // Buildings whose animator has no electric charge parameter are skipped.
        if (!buildingUX.AnimatorHasElectricCharge)
        {
            return;
        }

        // Added turns the charge animation on and Removed turns it off; Added wins if both are
        // set, and with neither set nothing changes.
        if (e.Added)
        {
            buildingUX.SetAnimBool(RTSBaseObjectUX.cAnimIdElectricCharge, true);
        }
        else if (e.Removed)
        {
            buildingUX.SetAnimBool(RTSBaseObjectUX.cAnimIdElectricCharge, false);
        }
    }
}
