/*
 * Drives the town-building view: it turns events from the builder simulation into visible
 * buildings, walls, expansions, road patches, citizens and troops, and turns taps, holds and drags
 * into builder commands. Each frame Update drains the queued sim events through FlushSimEvents
 * into HandleBuilderSimEvent. It then acts on dirty flags (RoadPatchDirty, DoUpdateExpansions, the
 * troop refresh marker), so many requests in one frame cost a single rebuild. SimIDToUnityMap,
 * which maps sim instance IDs to their UX objects, is the state that nearly every handler reads or
 * edits. Most changes to the town go out as commands through UxManager.ProcessBuilderCommand and
 * come back as events. Prefab creation is asynchronous, so registration, selection and troop
 * placement finish in callbacks.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Localization;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Anvil;
using EVVONEX.Session;
using EVVONEX.Util;


namespace EVVONEX.UX.RTS
{
    /// <summary>
    /// Extends the base mode UX; members such as SimIDToUnityMap, mTimers, mSimEventQueue,
    /// TerrainVisual, mCitizens, mSimulation and InputHandler are used here without being declared
    /// in this class.
    /// </summary>
    public class RTSBuildModeUX : RTSBaseModeUX
    {
        #region Constants
        /// <summary>
        /// The empty default doubles as the starting value of mLastMode, which EnterMode reads as
        /// having no earlier mode that could be lost.
        /// </summary>
        public const string MODE_DEFAULT = "";
        public const string MODE_BUY = "Buy";
        public const string MODE_PLACE = "Place";
        public const string MODE_ROADS = "Roads";
        public const string MODE_DRAW_ROAD = "DrawRoad";

        public const string MODE_MATCHMAKING = "Matchmaking";
        public const string MODE_EDIT_ROADS = "EditRoads";
        /// <summary>
        /// Only this mode gets its own grid display in UpdateVisualGridForMode; every other value,
        /// unknown strings included, falls back to the builder display.
        /// </summary>
        public const string MODE_GRID_DESIGNER = "GridDesigner";

        /// <summary>
        /// Static, so it holds across build mode instances; while it is true UpdateMusicTimers will
        /// not restart the builder track when nothing is playing.
        /// </summary>
        public static bool SuppressBuilderMusic;

        /// <summary>
        /// Each member is a bit position in mFlags, read and written through the properties below;
        /// cMaxCount follows the last flag, so its value equals the number of flags.
        /// </summary>
        private enum Flags
        {
            EditorMode,
            RoadPatchDirty,
            FirstRoadPatchUpdate,
            ForceSummonFx,
            UnitAdded,
            PlayMythTrainAnim,
            DoUpdateExpansions,

            cMaxCount
        }
        /// <summary>
        /// Packs all seven flags into one value; every flag starts out false.
        /// </summary>
        private BitVector32 mFlags = new BitVector32();
        /// <summary>
        /// Readable from outside but only settable inside this class; while true it keeps
        /// foundations visible after a move, lets CanMove accept any building and keeps the
        /// confirm/cancel HUD from showing on selection.
        /// </summary>
        public bool EditorMode { get { return mFlags[(int)Flags.EditorMode]; } private set { mFlags[(int)Flags.EditorMode] = value; } }
        /// <summary>
        /// Passed to the road patch generator on the next regeneration in Update and cleared right
        /// after, so it affects one generation at most.
        /// </summary>
        public bool FirstRoadPatchUpdate { get { return mFlags[(int)Flags.FirstRoadPatchUpdate]; } private set { mFlags[(int)Flags.FirstRoadPatchUpdate] = value; } }
        /// <summary>
        /// Set by GenerateRoadPatches and Awake and cleared once Update or DrawRoads regenerates
        /// the patches, so many requests in one frame lead to a single regeneration.
        /// </summary>
        public bool RoadPatchDirty { get { return mFlags[(int)Flags.RoadPatchDirty]; } set { mFlags[(int)Flags.RoadPatchDirty] = value; } }
        /// <summary>
        /// Set by the card overload of RefreshTroopUX; makes UpdateTroopUX play troop birth sounds
        /// even on a pass that was forced by a refresh request.
        /// </summary>
        private bool ForceSummonFx { get { return mFlags[(int)Flags.ForceSummonFx]; } set { mFlags[(int)Flags.ForceSummonFx] = value; } }
        /// <summary>
        /// Cleared by Update each time troop UX is brought up to date.
        /// </summary>
        public bool UnitAdded { get { return mFlags[(int)Flags.UnitAdded]; } set { mFlags[(int)Flags.UnitAdded] = value; } }
        /// <summary>
        /// Armed by RefreshMythUnitUX and disarmed after the first myth unit that plays its summon
        /// effect and camera fly-through.
        /// </summary>
        private bool PlayMythTrainAnim { get { return mFlags[(int)Flags.PlayMythTrainAnim]; } set { mFlags[(int)Flags.PlayMythTrainAnim] = value; } }
        /// <summary>
        /// Set by UpdateExpansions and cleared by UpdateExpansionsInternal, so any number of
        /// requests in a frame turn into one pass over the expansion blockers.
        /// </summary>
        private bool DoUpdateExpansions { get { return mFlags[(int)Flags.DoUpdateExpansions]; } set { mFlags[(int)Flags.DoUpdateExpansions] = value; } }
        #endregion

        #region Member Variables
        /// <summary>
        /// Current mode name; EnterMode and Back move it to and from mLastMode and refresh the grid
        /// display.
        /// </summary>
        public string mMode = string.Empty;
        /// <summary>
        /// Set in SetSimulation by casting the given simulation; it is null when that simulation is
        /// not a builder sim, and PopulateTerrain, CheckAmbientSpawns, FlushSimEvents and
        /// ObjectClicked return early in that case.
        /// </summary>
        public RTSBuilderSim mBuilderSim;

        /// <summary>
        /// Destroyed by Reset only while the mode is MODE_PLACE; in other modes Reset just drops
        /// the reference.
        /// </summary>
        public GameObject mObjectToPlace;
        /// <summary>
        /// The single selected building; SetSelectedObject runs the deselect callbacks on the
        /// previous one when it changes, while Reset clears it without them.
        /// </summary>
        public RTSBuilderObjectUX mSelectedObject;
        public RTSBuilderObjectUX mTouchedObject;

        /// <summary>
        /// Moved along the exit curve by ResourceBoatStartLeaving, then cleaned up and set to null
        /// when that tween completes.
        /// </summary>
        public RTSBaseObjectUX ResourceCollectionBoat;
        /// <summary>
        /// Length in seconds of the leaving tween.
        /// </summary>
        private const float ResourceBoatEnterTime = 15f;
        private const float ResourceBoatTurnSpeed = 60f;

        /// <summary>
        /// Receives each citizen created in Update, alongside the base citizen list;
        /// ClearAmbientUnits cleans these up and empties the list.
        /// </summary>
        public List<RTSCitizenUX> mAvailableCitizens = new List<RTSCitizenUX>();
        public Dictionary<int, RTSBuilderTroopUX> AssignedDefenderTroops = new Dictionary<int, RTSBuilderTroopUX>();

        /// <summary>
        /// Four direction arrows created once from BuildingArrowPrefab and then reused:
        /// RepositionMoveArrows parents them under the selected visual and ToggleMoveArrows shows
        /// or hides them.
        /// </summary>
        public GameObject arrowN, arrowE, arrowS, arrowW;

        /// <summary>
        /// One step of mode history: EnterMode stores the mode it leaves here and Back returns to
        /// it.
        /// </summary>
        private string mLastMode = string.Empty;

        /// <summary>
        /// Set by the LaunchAIBattle event and consumed on the next Update, which starts the battle
        /// and resets it to ProtoId.Null so it fires once.
        /// </summary>
        public ProtoId mLaunchAIBattle;
        public string mLaunchPveBattle = null;

        /// <summary>
        /// When true, ground taps toggle fortifications next to buildings, only walls can be
        /// selected by tapping, and newly moved foundations are hidden.
        /// </summary>
        public bool EditWalls = false;

        /// <summary>
        /// Number of citizens requested so far and the index given to the next one;
        /// ClearAmbientUnits resets it to zero so Update creates the citizens again.
        /// </summary>
        private int mTotalCitizens = 0;

        /// <summary>
        /// Local time when Start ran.
        /// </summary>
        public DateTime BuildModeStartTime = DateTime.MinValue;

        /// <summary>
        /// Grid cell of the sliding building when the grid highlight was last redrawn; Update
        /// redraws only when the cell changes.
        /// </summary>
        private Vec2i16 mSelectionLastPos;
        /// <summary>
        /// Building being slid toward mTargetPosition by Update; ObjectMoved sets both, and they
        /// are cleared on arrival or when ObjectDropped snaps the building into place.
        /// </summary>
        public RTSBuilderObjectUX mLerpingObject = null;
        private Vector3 mTargetPosition = Vector3.zero;
        /// <summary>
        /// Cached result of CanPlaceBuilding, valid while CanPlaceBuildingDirty is false.
        /// </summary>
        private bool _canPlaceBuilding = false;
        /// <summary>
        /// Starts true so the first read computes; the BuildingMoved and WallSocketChanged events
        /// set it again.
        /// </summary>
        public bool CanPlaceBuildingDirty = true;

        #region VFX Assets        
        /// <summary>
        /// Effect prefab paths requested in RequestsMiscRequiredAssets and played by the upgrade,
        /// place and remove transitions.
        /// </summary>
        public const string cFxBuildUpgrade = "FX/Prefabs/Buildings/FX_Building_Upgrade_01";
        public const string cFxBuildPlace = "FX/Prefabs/Buildings/FX_Building_Place_01";
        public const string cFxBuildRemove = "FX/Prefabs/Buildings/FX_Building_Remove_01";
        /// <summary>
        /// Seconds left until the next ambient spawn check; it starts at the full period and only
        /// counts down on frames when the town has buildings, so the first check comes a minute of
        /// such frames after start.
        /// </summary>
        private float mAmbientCheckTimer = 60.0f;
        private const float cAmbientCheckFrq = 60.0f;
        #endregion

        /// <summary>
        /// Stored in PlayerPrefs as an int, so it persists between sessions; any nonzero stored
        /// value reads as true.
        /// </summary>
        public static bool DisableAmbientSpawns
        {
            get
            {
                return PlayerPrefs.GetInt("DisableAmbientSpawns", 0) != 0;
            }
            set
            {
                PlayerPrefs.SetInt("DisableAmbientSpawns", value ? 1 : 0);
            }
        }
        
        /// <summary>
        /// Checked by UpdateTroopUX, TroopUXDoFrame and UpdatePreloadedAbilities, which all return
        /// at once while it is set.
        /// </summary>
        public static bool DisableBuilderTroopManager;        // If true, don't create or update any troop UX
        /// <summary>
        /// Set by Update just before an AI battle is launched; UpdateTroopUX returns early while it
        /// is true.
        /// </summary>
        public bool DisableBuilderTroopSpawning;            // If true, don't create any new builer troops

        /// <summary>
        /// True while a myth unit prefab is loading; UpdateTroopUX starts no other myth unit until
        /// the load callback clears it.
        /// </summary>
        private bool mPendingMythSummon = false;
        /// <summary>
        /// Static so that only the first Start in the process plays the game-start music.
        /// </summary>
        private static bool sConstructorFirstPass = true;
        /// <summary>
        /// Static switch that gates both citizen creation in Update and UpdateTroopUX.
        /// </summary>
        public static bool CitizensEnabled = true;
        
        #region Troop UX
                
        private float cSummonDelay = 1.4f;        // Time between consecutive summons
        private List<UXTimer> mPendingTroopSummons = new List<UXTimer>();     // Timers for delayed troop summons                  
        private Dictionary<ProtoAbility, List<RTSBuilderTroopUX>> mCardTroopsUX = new Dictionary<ProtoAbility, List<RTSBuilderTroopUX>>();            // Maps a ProtoCard to zero or more troops it summons
        /// <summary>
        /// Entries are added by UpdateTroopUX for buildings with a socketed card and removed when
        /// the socket empties; RemoveAllTroopUx and ClearAmbientUnits empty the whole map.
        /// </summary>
        private Dictionary<int, List<RTSBuilderTroopUX>> mDefenderTroops = new Dictionary<int, List<RTSBuilderTroopUX>>();                   // Maps a building instance ID to zero or more troops that guard it

        /// <summary>
        /// ClearAmbientUnits cleans up and empties this list.
        /// </summary>
        private List<RTSBuilderTroopUX> mGuildSquadUX = new List<RTSBuilderTroopUX>();                // Troop UX for guild squad
        /// <summary>
        /// An entry also marks its summoner as served, so UpdateTroopUX creates a myth unit only
        /// for barracks missing from this map.
        /// </summary>
        private Dictionary<RTSBuilderObject, RTSBuilderTroopUX> mMythUnitDict = new Dictionary<RTSBuilderObject, RTSBuilderTroopUX>();    // Maps a Myth summoner (king, queen, shaman) to Myth Unit UX

        // If a troop is sent to march from one point to another, the leader of the squad is in this dictionary.  Once
        // this troop reaches its destination, it fires off a callback to update the destination of all other troops after
        // they disperse.

        public Dictionary<ProtoUnit, RTSBuilderTroopUX> TroopsMarchingLeaders = new Dictionary<ProtoUnit, RTSBuilderTroopUX>();

        // Sometimes the delay between marching and the release of the village guards can be long enough for other things to
        // happen to the troop to cause a crash (EVVONEX-8094).  If this set contains the troop in question, ignore it and let the
        // delayed callback just fizzle.

        public HashSet<ProtoUnit> TroopsMarchingDelayed = new HashSet<ProtoUnit>();

        /// <summary>
        /// -1 marks a requested refresh: ForceUpdateTroops, RefreshTroopDefenderUX and both
        /// RefreshTroopUX overloads set it, and UpdateTroopUX reads any other value as a routine
        /// pass in which birth sounds play and summon effects may show.
        /// </summary>
        private int mTroopUXLastCount = -1;
        /// <summary>
        /// Starts true and is set true again after a building upgrade, which keeps summon effects
        /// off for troops scheduled in the next UpdateTroopUX; that call sets it back to false at
        /// its end.
        /// </summary>
        public bool mFirstTroopUpdate = true;

        /// <summary>
        /// Loaded prefabs for one ability; both fields are filled later by asset callbacks and stay
        /// null until then, or for good if a load fails.
        /// </summary>
        public sealed class AbilityVFXInfo
        {
            public GameObject ProjectileFX;
            public GameObject GroundFX;
        }
        /// <summary>
        /// Kept in step with the troops on the field by UpdatePreloadedAbilities: entries are added
        /// for newly needed abilities and removed for abilities no troop uses any more.
        /// </summary>
        public Dictionary<ProtoAbility, AbilityVFXInfo> PreloadedAbilities = new Dictionary<ProtoAbility, AbilityVFXInfo>();

        /// <summary>
        /// -1 lets any myth summoner play the summon effect and cutscene; any other value limits
        /// them to the summoner with that instance ID.
        /// </summary>
        public int mTrainedMythSummonerInstanceId = -1;

        /// <summary>
        /// One entry per summoning card: Troops is the same list object stored in mCardTroopsUX, so
        /// troops added to it by later callbacks are also tracked by the dictionary.
        /// </summary>
        private struct TroopListData
        {
            public List<RTSBuilderTroopUX> Troops;
            public int UnitCount;
            public ProtoUnit ProtoUnit;
            public bool IsMaxLevel;
        }

        #endregion

        /// <summary>
        /// Static, so the last applied record survives a new build mode instance; SetTownOnFire
        /// ignores a record carrying this ID.
        /// </summary>
        private static long LastDamageRecordID = -1;
        #endregion

        /// <summary>
        /// Null when the current overlay dialog is not a BuilderOverlay.
        /// </summary>
        public BuilderOverlay BuilderOverlay
        {
            get
            {
                return OverlayDialog as BuilderOverlay;
            }
        }

        /// <summary>
        /// Computed on demand and cached until CanPlaceBuildingDirty is set again. True when a
        /// non-wall foundation exists and some visible build category is either the walls case or
        /// has an unplaced card plus room under its level limit. Example: a limit of 5 at the
        /// player's level with 3 such buildings and 2 unplaced cards gives 5 - 3 = 2 &gt; 0, so
        /// true.
        /// </summary>
        public bool CanPlaceBuilding
        {
            get
            {
                if (!CanPlaceBuildingDirty)
                {
                    return _canPlaceBuilding;
                }

                // Reads the global builder sim rather than mBuilderSim.
                RTSBuilderSim sim = Anvil.Anvil.BuilderSim;
                _canPlaceBuilding = false;

                // There must be at least one foundation to place a building on
                bool hasFoundation = false;
                foreach (RTSBuilderObject building in sim.Buildings)
                {
                    if (!building.IsWall && building.ProtoBuilding.IsFoundation)
                    {
                        hasFoundation = true;
                        break;
                    }
                }

                // Returns before the dirty flag is cleared, so every read repeats the scan until a
                // foundation exists.
                if (!hasFoundation)
                {
                    return false;
                }

                foreach (ProtoBuildLimits limits in RTSData.LoadedData.GetProtoInstances<ProtoBuildLimits>())
                {
                    // Skips hidden categories and categories whose placeable card list is empty.
                    if (limits.Hidden || sim.CardManager.GetSortedPlaceableBuildings(true, limits, true).Count == 0)
                    {
                        continue;
                    }

                    int playerLevel = sim.CardManager.mSimulation.GetPlayerLevel();
                    int buildingLimit = limits.BuildingLimitForLevel(playerLevel);
                    int buildingCount = sim.GetNumBuildingsOfCategory(limits.Id);

                    // Only cards that are not placed yet count
                    List<RTSCardInstanceData> cards = sim.CardManager.GetSortedPlaceableBuildings(true, limits, false);
                    // Walks backwards so RemoveAt does not shift entries not yet visited; a card
                    // whose mAssociatedInstanceId is not -1 already sits on a building and does
                    // not count.
                    for (int i = cards.Count - 1; i >= 0; i--)
                    {
                        if (cards[i].mAssociatedInstanceId != -1)
                        {
                            cards.RemoveAt(i);
                        }
                    }

                    // The category named "Walls" counts as placeable whenever AssociatedTemple is
                    // -1, before any count or limit check.
                    if (limits.FriendlyName == "Walls" && sim.AssociatedTemple == -1)
                    {
                        _canPlaceBuilding = true;
                        break;
                    }

                    // Needs both an unplaced card and a positive gap between the level limit and
                    // the buildings already in the category.
                    if (cards.Count > 0 && buildingLimit - buildingCount > 0)
                    {
                        _canPlaceBuilding = true;
                        break;
                    }
                }

                // Only a completed scan clears the flag; the cached value then serves every read
                // until the next move or socket change.
                CanPlaceBuildingDirty = false;
                return _canPlaceBuilding;
            }
        }

        /// <summary>
        /// Marks road patches dirty so the first Update that meets the road conditions generates
        /// them.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            RoadPatchDirty = true;
        }

        /// <summary>
        /// Binds a new build input handler to this mode and records the start time; the game-start
        /// music plays only on the first Start in the process.
        /// </summary>
        void Start()
        {
            RTSBuildInput iHandler = new RTSBuildInput();
            iHandler.BuildModeUX = this;
            InputHandler = iHandler;

            BuildModeStartTime = System.DateTime.Now;

            if (sConstructorFirstPass)
            {
                StartMusic(MusicState.GameStart, false);
                sConstructorFirstPass = false;
            }
        }        

        #region Building placement

        protected override void RequestRequiredBuildingAssets(ProtoBuilding bldg, ProtoBuildingUx ux, bool isMaxLevel)
        {
            // Invoke the base layer to pick up bldg.UxIdForMaxLevel
            base.RequestRequiredBuildingAssets(bldg, ux, isMaxLevel);
        }

        /// <summary>
        /// Queues the transition effect prefabs and the overlay, loot, toaster, indicator and arrow
        /// prefabs; each completion callback stores its asset in the matching property below.
        /// </summary>
        protected override void RequestsMiscRequiredAssets()
        {
            base.RequestsMiscRequiredAssets();

            RequestRequiredAsset(cFxBuildUpgrade, UxManager.FXAssetCache, null);
            RequestRequiredAsset(cFxBuildPlace, UxManager.FXAssetCache, null);
            RequestRequiredAsset(cFxBuildRemove, UxManager.FXAssetCache, null);

            RequestRequiredAsset("UI/BuilderOverlay/BuildingTitleDisplay", UxManager.OverlayAssetCache, RequestBuildingTitleDisplayComplete);
            RequestRequiredAsset("FX/Prefabs/Loot/FX_Coins_01", UxManager.FXAssetCache, RequestCoins1Complete);
            RequestRequiredAsset("FX/Prefabs/Loot/FX_Coins_02", UxManager.FXAssetCache, RequestCoins2Complete);
            RequestRequiredAsset("FX/Prefabs/Loot/FX_Coins_03", UxManager.FXAssetCache, RequestCoins3Complete);
            RequestRequiredAsset("FX/Prefabs/Loot/FX_Wood_01", UxManager.FXAssetCache, RequestWoodComplete);

            RequestRequiredAsset("UI/Widgets/QuestProgressToaster", UxManager.DefaultAssetCache, RequestQuestProgressToasterComplete);

            RequestRequiredAsset("UI/BuilderOverlay/BuildingIndicator", UxManager.DefaultAssetCache, RequestBuildingIndicatorComplete);
            RequestRequiredAsset("UI/BuilderOverlay/BuildingIsBuildingIndicator", UxManager.DefaultAssetCache, RequestBuildingIsBuildingIndicatorComplete);
            RequestRequiredAsset("UI/BuilderOverlay/HarvestableIndicator", UxManager.DefaultAssetCache, RequestHarvestableIndicatorPrefabComplete);

            RequestRequiredAsset("UI/Models/BuildingArrow", UxManager.DefaultAssetCache, RequestBuildingArrowComplete);
        }

        public GameObject OverlayCanvasPrefab { get; private set; }

        /// <summary>
        /// Every completion callback below has this shape: a null asset raises a debug assertion
        /// and leaves the property untouched, so it stays null; otherwise the loaded prefab is kept
        /// for later instantiation.
        /// </summary>
        private void RequestOverlayCanvasComplete(string assetName, GameObject asset)
        {
            if (asset == null)
            {
                BFDebug.Assert("asset != null: {0} failed to load", assetName);
                return;
            }

            OverlayCanvasPrefab = asset;
        }

        public GameObject BuildingTitleDisplayPrefab { get; private set; }

        private void RequestBuildingTitleDisplayComplete(string assetName, GameObject asset)
        {
            if (asset == null)
            {
                BFDebug.Assert("asset != null: {0} failed to load", assetName);
                return;
            }

            BuildingTitleDisplayPrefab = asset;
        }

        public GameObject Coins1Prefab { get; private set; }

        private void RequestCoins1Complete(string assetName, GameObject asset)
        {
            if (asset == null)
            {
                BFDebug.Assert("asset != null: {0} failed to load", assetName);
                return;
            }

            Coins1Prefab = asset;
        }

        public GameObject Coins2Prefab { get; private set; }

        private void RequestCoins2Complete(string assetName, GameObject asset)
        {
            if (asset == null)
            {
                BFDebug.Assert("asset != null: {0} failed to load", assetName);
                return;
            }

            Coins2Prefab = asset;
        }

        public GameObject Coins3Prefab { get; private set; }

        private void RequestCoins3Complete(string assetName, GameObject asset)
        {
            if (asset == null)
            {
                BFDebug.Assert("asset != null: {0} failed to load", assetName);
                return;
            }

            Coins3Prefab = asset;
        }

        public GameObject WoodPrefab { get; private set; }

        private void RequestWoodComplete(string assetName, GameObject asset)
        {
            if (asset == null)
            {
                BFDebug.Assert("asset != null: {0} failed to load", assetName);
                return;
            }

            WoodPrefab = asset;
        }

        public GameObject QuestProgressToasterPrefab { get; private set; }

        private void RequestQuestProgressToasterComplete(string assetName, GameObject asset)
        {
            if (asset == null)
            {
                BFDebug.Assert("asset != null: {0} failed to load", assetName);
                return;
            }

            QuestProgressToasterPrefab = asset;
        }

        public GameObject BuildingIndicatorPrefab { get; private set; }

        private void RequestBuildingIndicatorComplete(string assetName, GameObject asset)
        {
            if (asset == null)
            {
                BFDebug.Assert("asset != null: {0} failed to load", assetName);
                return;
            }

            BuildingIndicatorPrefab = asset;
        }

        public GameObject BuildingIsBuildingIndicatorPrefab { get; private set; }

        private void RequestBuildingIsBuildingIndicatorComplete(string assetName, GameObject asset)
        {
            if (asset == null)
            {
                BFDebug.Assert("asset != null: {0} failed to load", assetName);
                return;
            }

            BuildingIsBuildingIndicatorPrefab = asset;
        }

        public GameObject HarvestableIndicatorPrefab { get; private set; }

        private void RequestHarvestableIndicatorPrefabComplete(string assetName, GameObject asset)
        {
            if (asset == null)
            {
                BFDebug.Assert("asset != null: {0} failed to load", assetName);
                return;
            }

            HarvestableIndicatorPrefab = asset;
        }

        public GameObject BuildingArrowPrefab { get; private set; }

        private void RequestBuildingArrowComplete(string assetName, GameObject asset)
        {
            if (asset == null)
            {
                BFDebug.Assert("asset != null: {0} failed to load", assetName);
                return;
            }

            BuildingArrowPrefab = asset;
        }
        #endregion

        #region Initial Setup
        /// <summary>
        /// ResetUX runs before the base switches simulations, so the placement object and selection
        /// of the old town are dropped first; mBuilderSim is then the new simulation cast to a
        /// builder sim, or null.
        /// </summary>
        protected override void SetSimulation(RTSSimulation sim)
        {
            ResetUX();
            base.SetSimulation(sim);

            mBuilderSim = sim as RTSBuilderSim;
        }


        /// <summary>
        /// Zeroes the rotation of the camera rig two levels above the active camera and resets zoom
        /// and position before the overlay opens.
        /// </summary>
        public override void ShowDialog(Action<RTSBaseModeUX> callback)
        {
            Transform master = this.TerrainVisual.ActiveCamera.transform.parent.parent;
            master.eulerAngles = Vector3.zero;

            this.TerrainVisual.ActiveCameraControl.ResetZoomAndPosition();

            // The base ShowDialog, and with it the caller's callback, runs only after the
            // transition to BuilderOverlay has completed.
            UIManager.Instance.GoToDialog<BuilderOverlay>(new BuilderOverlay.SetupState { mBaseMode = this }, (dialog) =>
            {
                base.ShowDialog(callback);
            });
        }

        /// <summary>
        /// Shows foundations and turns the sim's build mode on when true, hides them and turns it
        /// off when false, then activates the wall part of wall foundations.
        /// </summary>
        public void SetEditorMode(bool editorMode)
        {
            SetFoundationVisibility(editorMode);
            SetWallFoundationVisibility(editorMode);
        }

        #endregion

        #region Loading
        /// <summary>
        /// Restores the builder grid display when grid debugging ends.
        /// </summary>
        public override void VisualGridDebugEnd()
        {
            TerrainVisual.Grid.DisplayMode = MapGridDisplayMode.Builder;
        }

        /// <summary>
        /// Does nothing without a builder sim. The road patch manager is set up first, then a UX is
        /// requested for each building without selecting it; creation finishes in callbacks, so the
        /// town fills in over later frames.
        /// </summary>
        public override void PopulateTerrain()
        {
            if (mBuilderSim == null)
            {
                return;
            }

            if (TerrainVisual.RoadPatchManager != null)
                TerrainVisual.RoadPatchManager.Setup(this);

            foreach (RTSBuilderObject obj in mBuilderSim.Buildings)
            {
                PlaceSimObject(obj, false);
            }
        }
        #endregion

        /// <summary>
        /// Applies an attack record's damage map once per record ID. Each listed object gets
        /// mDamagePct = 1 - damage, so a damage value of 0.25 gives 0.75; objects missing from the
        /// map go back to One. Used entries are removed from the caller's DamageMap, so the record
        /// is changed in place.
        /// </summary>
        public void SetTownOnFire(AttackRecord damageAttackRecord)
        {
            if ((damageAttackRecord != null) &&
                (damageAttackRecord.DamageMap != null) &&
                (damageAttackRecord.RecordId != LastDamageRecordID))
            {
                // The last battle damage has changed, go ahead and store it off so that we can use it 
                LastDamageRecordID = damageAttackRecord.RecordId;

                // Loop through the sim objects, and go ahead and visually update the damage %
                foreach (KeyValuePair<int, RTSBaseObjectUX> objectInstance in SimIDToUnityMap)
                {
                    RTSBuilderObjectUX builderObject = objectInstance.Value as RTSBuilderObjectUX;

                    if (damageAttackRecord.DamageMap.ContainsKey(builderObject.SimObject.InstanceID) == true)
                    {
                        // We got some damage related to this objects, so update the ux damage 
                        builderObject.mDamagePct = (FixedPointNumber.One - damageAttackRecord.DamageMap[builderObject.SimObject.InstanceID]);

                        // Go ahead and remove the damage we are using here
                        damageAttackRecord.DamageMap.Remove(builderObject.SimObject.InstanceID);
                    }
                    else if (builderObject.mDamagePct != FixedPointNumber.One)
                    {
                        // We got no damage related to this objects, if the damagePct is not full damage, then set it to full damage
                        builderObject.mDamagePct = FixedPointNumber.One;
                    }
                }
            }
        }

        /// <summary>
        /// Drops the placement object and selection before the base reset.
        /// </summary>
        public override void ResetUX()
        {
            Reset();
            base.ResetUX();
        }

        #region Ambient
        /// <summary>
        /// Counts frame time down and, when the timer reaches zero, restarts it at the full period
        /// and sends one CheckAmbientSpawnCommand; with a 60 second period a check goes out about
        /// once a minute while Update keeps calling.
        /// </summary>
        private void CheckAmbientSpawns()
        {
            if (mBuilderSim == null)
                return;

            mAmbientCheckTimer -= Time.deltaTime;

            if (mAmbientCheckTimer <= 0)
            {
                mAmbientCheckTimer = cAmbientCheckFrq;

                CheckAmbientSpawnCommand cmd = new CheckAmbientSpawnCommand();
                Anvil.Anvil.UxManager.ProcessBuilderCommand(cmd, null, null);
            }
        }
        #endregion // Ambient

        #region Builder-specific events

        /// <summary>
        /// Routes one simulation event to the UX change it needs. builderEvent is the same event
        /// cast with as and is null for other event types; the cases that read its InstanceID
        /// expect that type for their events.
        /// </summary>
        public void HandleBuilderSimEvent(RTSSimEvent simEvent)
        {
            RTSBuilderSimUxEvent builderEvent = simEvent as RTSBuilderSimUxEvent;
          
            switch (simEvent.Type)
            {
                // A new sim object gets its UX without being selected.
                case eRTSEvent.AddBuilderObject:
                    {
                        RTSBuilderSimEvent placeSimEvent = (RTSBuilderSimEvent)simEvent;
                        PlaceObject(placeSimEvent, false);
                    }
                    break;

                // Value1 identifies the ambient spawn for the road patch manager; road patches are
                // rebuilt on the next Update.
                case eRTSEvent.RemoveAmbientSpawn:
                    {
                        RTSBuilderSimEvent removeSpawnSimEvent = (RTSBuilderSimEvent)simEvent;

                        if (TerrainVisual != null)
                            TerrainVisual.RoadPatchManager.RemoveAmbientSpawn(removeSpawnSimEvent.Value1, false);

                        GenerateRoadPatches();
                    }
                    break;

                case eRTSEvent.AddAmbientSpawn:
                    GenerateRoadPatches();
                    break;

                case eRTSEvent.ShowQuickCodex:
                    TestCodex();
                    break;

                // mBoolValue on the event decides whether the new foundation becomes selected once
                // its UX exists.
                case eRTSEvent.PlaceFoundation:
                    {
                        RTSBuilderSimEvent placeSimEvent = (RTSBuilderSimEvent)simEvent;
                        bool doSelect = placeSimEvent.mBoolValue;
                        PlaceObject(placeSimEvent, doSelect);

                        // The proto id must be for a building, since we're placing a foundation
                        if (((ProtoBuilding)placeSimEvent.ProtoId.Proto).IsFoundation)
                        {
                            UpdateExpansions();
                        }
                    }
                    break;

                // Expansion blockers are removed at once and an expansion pass is requested;
                // harvestables get a fresh UX of the same prototype that is cleaned up 0.1 seconds
                // after it loads; the destroyed building's UX is then removed in every case.
                case eRTSEvent.BuildingDestroyed:
                    {
                        bool updateExpansions = false;

                        RTSBuilderObjectUX building = GetBuildingByInstanceID(builderEvent.InstanceID);

                        if (building != null)
                        {
                            ProtoBuilding protoBuilding = building.ProtoBuilding;

                            if (protoBuilding.IsExpansionBlocker == true)
                            {
                                updateExpansions = true;

                                RemoveObject(builderEvent.InstanceID);
                                UpdateExpansions();
                            }
                            else if (protoBuilding.IsHarvestable == true)
                            {
                                // Big old Hack to show obstacle being destroyed
                                CreateUXObjectFromPrefab<RTSBuilderObjectUX>(protoBuilding.Id, building.SimObject.RuntimeCardReference.GetMaxSubLevel() == building.SimObject.RuntimeCardReference.Sublevel, (obj) =>
                                {
                                    mTimers.DelayedCall(.1f, (timer3) =>
                                        {
                                            obj.CleanUp();
                                        });
                                });
                            }
                        }
                        RemoveObject(builderEvent.InstanceID);

                        // UpdateExpansions only sets a flag, so requesting it again here still
                        // gives one pass in the next Update.
                        if (updateExpansions == true)
                        {
                            // Handle expansions after destroying the last 
                            UpdateExpansions();
                        }
                    }
                    break;

                case eRTSEvent.DestroyBuilding:
                    RemoveObject(builderEvent.InstanceID);
                    break;

                case eRTSEvent.EntityRemoved:
                    RemoveObject(builderEvent.InstanceID);
                    break;

                // Snaps the object's visual back to its sim position.
                case eRTSEvent.SimObjSetState:
                    {
                        RTSSimObject simObject = mBuilderSim.InstanceTable.GetSimObjectByInstanceID(builderEvent.InstanceID);
                        if (simObject != null)
                        {
                            RTSBaseObjectUX obj = SimIDToUnityMap[simObject.InstanceID];
                            obj.SetToSimPosition();
                        }
                    }
                    break;

                // A command requested us to update our UX for troop display

                case eRTSEvent.UpdateBuilderTroopUX:
                    // Only marks troops for refresh; the rebuild happens when Update next calls
                    // UpdateTroopUX.
                    ForceUpdateTroops();
                    break;

                // Rebuilds the whole UX for the sim with its current god through
                // HandleTempleChanged.
                case eRTSEvent.ClearSceneryFromPos:
                    {
                        HandleTempleChanged(builderEvent);
                        break;
                    }

                case eRTSEvent.BuildingUpgraded:
                    {
                        HandleBuildingUpgradeCompleted(builderEvent);
                    }
                    break;

                // Forwarded to the building's UX when one is registered; events for unregistered
                // objects are dropped.
                case eRTSEvent.UnitComponentUpdated:
                    {
                        RTSSimObject simObject = mBuilderSim.InstanceTable.GetSimObjectByInstanceID(builderEvent.InstanceID);
                        if (simObject != null)
                        {
                            RTSBaseObjectUX obj;
                            if (SimIDToUnityMap.TryGetValue(simObject.InstanceID, out obj))
                            {
                                RTSBuilderObjectUX buildingUX = obj as RTSBuilderObjectUX;
                                buildingUX.HandleSimEvent(simEvent);
                            }
                        }
                    }
                    break;

                // When the card is in the battle deck, at max level and its unit has a max-level
                // UX ID, every troop UX is discarded so troops come back with the max-level
                // visuals. Troops are then marked for refresh with summon sounds, and the event is
                // forwarded to the building holding the card unless it is a wall. An unknown card
                // index ends the case.
                case eRTSEvent.CardAddedToDeck:
                    {
                        RTSCardInstanceData simCardData = mBuilderSim.CardManager.GetInstance(((RTSBuilderSimEvent)simEvent).Value1);

                        if (simCardData != null)
                        {
                            if (mBuilderSim.Army.BattleDeck.Contains(simCardData.mInventoryIdx) && simCardData.IsMaxLevel() && (simCardData.GetAssociatedProtoUnit() != null))
                            {
                                if (simCardData.GetAssociatedProtoUnit().UxIdForMaxLevel.IsNotNull == true)
                                {
                                    RemoveAllTroopUx();
                                }
                            }

                            RefreshTroopUX(simCardData, true);
                        }
                        else
                        {
                            break;
                        }

                        RTSSimObject simObject = mBuilderSim.InstanceTable.GetSimObjectByInstanceID(simCardData.mAssociatedInstanceId);
                        if (simObject != null)
                        {
                            RTSBaseObjectUX obj = null;
                            if (SimIDToUnityMap.TryGetValue(simObject.InstanceID, out obj))
                            {
                                // Notify the corresponding sim of the change to its units
                                if (obj.ProtoBuilding.IsWall == false)
                                {
                                    RTSBuilderObjectUX buildingUX = obj as RTSBuilderObjectUX;
                                    buildingUX.HandleSimEvent(simEvent);
                                }
                            }
                        }
                    }
                    break;

                // Forwarded to the building UX first, and walls stop there. Other buildings get a
                // new UX built over the same sim object while the old GameObject is kept alive, so
                // it can be animated out.
                case eRTSEvent.BuildingMoved:
                    {
                        RTSSimObject simObj = mBuilderSim.InstanceTable.GetSimObjectByInstanceID(((RTSBuilderSimEvent)simEvent).InstanceID);

                        if (simObj != null)
                        {
                            // Map to UX
                            RTSBaseObjectUX obj = null;
                            if (SimIDToUnityMap.TryGetValue(simObj.InstanceID, out obj) == true)
                            {
                                ((RTSBuilderObjectUX)obj).HandleSimEvent(simEvent);

                                if (simObj.IsWall)
                                {
                                    break;
                                }

                                // Replace old object with new
                                GameObject oldGO = obj.Visual.gameObject;
                                // Stops CleanUp of the old UX from destroying the GameObject
                                // captured in oldGO.
                                obj.DontDeleteGameObjectOnCleanup = true;

                                ChangeBuilderUXObject(
                                    obj as RTSBuilderObjectUX,
                                    (building) =>
                                    {
                                        // Foundations get the swap transition that shrinks the old
                                        // visual away; other buildings rise from below. Wall
                                        // pieces and wall foundations get no transition.
                                        if ((building.ProtoBuilding.IsWall == false) &&
                                            (building.ProtoBuilding.Family != "foundation_wall"))
                                        {
                                            // Was it a foundation?
                                            if (building.ProtoBuilding.IsFoundation == true)
                                            {
                                                RemoveBuilding(building, simObj, oldGO);
                                            }
                                            else
                                            {
                                                PlaceBuilding(building, simObj);
                                            }
                                        }

                                        // A foundation plays a random citizen's clear sound and is
                                        // hidden unless EditorMode is on, or the overlay is in
                                        // overhead view while walls are not being edited.
                                        if (true == building.ProtoBuilding.IsFoundation && !building.ProtoBuilding.IsWall)
                                        {
                                            if (mCitizens.Count > 0)
                                            {
                                                RTSCitizenUX citizen = mCitizens[UnityEngine.Random.Range(0, mCitizens.Count - 1)];
                                                if (citizen != null)
                                                {
                                                    BFAudioManager.PlayCompositeSound(citizen.ProtoSoundSet.Clear);
                                                }
                                            }

                                            if (EditorMode == false && (BuilderOverlay == null || (BuilderOverlay.Overhead == false || EditWalls == true)))
                                            {
                                                building.Visual.gameObject.SetActive(false);
                                            }
                                        }

                                        // While PlaceCardOverlay is on the stack and
                                        // IsFTUEComplete is true, the same condition hides the new
                                        // visual whatever kind of building it is.
                                        if (UIManager.Instance.IsDialogOnStack<PlaceCardOverlay>())
                                        {
                                            if (EditorMode == false && (BuilderOverlay == null || (BuilderOverlay.Overhead == false || EditWalls == true)))
                                            {
                                                if (EVVONEX.Anvil.Anvil.BuilderSim.QuestManager.IsFTUEComplete == true)
                                                {
                                                    building.Visual.gameObject.SetActive(false);
                                                }
                                            }
                                        }

                                        UpdateTroopUX();
                                        GenerateRoadPatches();
                                        EVVONEX.Anvil.Anvil.UxManager.RefreshBattleSimEmulation();

                                        // The old GameObject is destroyed here only when no tween
                                        // runs on it; the swap transition destroys it itself when
                                        // its shrink tween ends.
                                        if ((oldGO != null) && (LeanTween.isTweening(oldGO) == false))
                                        {
                                            Destroy(oldGO);
                                        }
                                    });
                                // Set at once rather than in the callback, so the next
                                // CanPlaceBuilding read recomputes even before the new UX exists.
                                CanPlaceBuildingDirty = true;
                            }
                        }

                        
                    }
                    break;

                // Rebuilds wall visuals and marks the placement cache dirty.
                case eRTSEvent.WallSocketChanged:
                    HandleWallSocketChange();
                    CanPlaceBuildingDirty = true;
                    break;

                // Rotation is applied to the existing UX in place; road patches are rebuilt either
                // way.
                case eRTSEvent.BuildingRotated:
                    RTSSimObject rotatedObject = mBuilderSim.InstanceTable.GetSimObjectByInstanceID(builderEvent.InstanceID);
                    if (rotatedObject != null)
                    {
                        RTSBaseObjectUX obj = null;
                        if (SimIDToUnityMap.TryGetValue(rotatedObject.InstanceID, out obj) == true)
                        {
                            // Can BE rotated
                            obj.Rotate();
                        }
                    }

                    GenerateRoadPatches();
                    break;


                // Opens the chest reward dialog unless one is already on the stack. The starter
                // quest flag is set only when IsFTUEComplete is true and the "ftue_card_pack"
                // quest is active; a load screen is pushed before the dialog.
                case eRTSEvent.PandoraBoxItemsGranted:
                    {
                        RTSPandorasBoxItemsGrantedSimEvent boxEvent = simEvent as RTSPandorasBoxItemsGrantedSimEvent;

                        // Check for existing UX. Temporary code until we move away from the silly overlay menu system
                        if (!UIManager.Instance.IsDialogOnStack<ChestRewardDialog>())
                        {
                            bool doStarterQuest = false;
                            if (mBuilderSim.QuestManager.IsFTUEComplete)
                            {
                                // Card pack reward - this is heavily dependent on the quest design, but so is some of the other stuff...
                                ProtoQuest ftueCardReward = RTSData.LoadedData.GetProtoObject<ProtoQuest>("ftue_card_pack");
                                if (ftueCardReward != null && Anvil.Anvil.BuilderSim.QuestManager.IsQuestActive(ftueCardReward.Id))
                                {
                                    doStarterQuest = true;
                                }
                            }

                            UIManager.Instance.PushLoadScreen(string.Empty, 0.0f);
                            UIManager.Instance.PushDialog<ChestRewardDialog>(new ChestRewardDialog.SetupData()
                            {
                                NewRewards = boxEvent.FirstTimeRewards,
                                CurRewards = boxEvent.Rewards,
                                Chest = boxEvent.ProtoChestId.Proto as ProtoChest,
                                FTUEStarterQuest = doStarterQuest,
                            });
                        }
                    }
                    break;

                // Task completions and quest events are handed on; the two launch cases only store
                // the request, which Update acts on.
                case eRTSEvent.BuildingTaskCompleted:
                    HandleBuildingTaskCompleted(simEvent);
                    break;
                case eRTSEvent.QuestFireEventFinished:
                    HandleQuestUpdate(simEvent);
                    break;
                case eRTSEvent.LaunchAIBattle:
                    mLaunchAIBattle = (ProtoId)((RTSGenericSimEvent)simEvent).Data;
                    break;
                case eRTSEvent.LaunchPVEBattle:
                    mLaunchPveBattle = ((RTSGenericSimEvent)simEvent).Data as string;
                    break;
                // Shows the event's debug text in a message box.
                case eRTSEvent.DebugMessage:
                    {
                        RTSBuilderSimEvent recievedDebugEvent = simEvent as RTSBuilderSimEvent;
                        UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, (LocalizedString)"Debug Message", (LocalizedString)recievedDebugEvent.mDebugMessage, null, null);
                    }
                    break;

                // For non-scouting battles, lists claimed gold and wood and each reward item in a
                // message box, for example "Gold: 120", "Wood: 40", then one "name count" line per
                // item. Card items use the card UX's FriendlyName, resources use the item's Value,
                // and any other type, or a card without UX, shows "error".
                case eRTSEvent.BattleCompleted:
                    {
                        RTSGenericSimEvent obj = simEvent as RTSGenericSimEvent;
                        BattleCompletedEvent data = (BattleCompletedEvent)obj.Data;
                        if (data != null)
                        {
                            if (!data.Scouting)
                            {
                                string debugMessage = string.Empty;
                                RaidableResources earned = RTSBuilderSim.CalculateClaimedResources(data.GeneratedBattle, data.BattleSummary);
                                debugMessage += string.Format("Gold: {0}\n", earned.Gold.ToInt());
                                debugMessage += string.Format("Wood: {0}\n", earned.Wood.ToInt());

                                foreach (RandomItemResult item in data.BattleSummary.RewardItems)
                                {
                                    ProtoCardUX cardUx = null;
                                    string id = "error";
                                    if (item.Type == ProtoRandomItem.ItemType.card)
                                    {
                                        cardUx = RTSData.LoadedData.GetProtoCardUXForCard(item.ProtoId);
                                        if (cardUx != null)
                                        {
                                            id = cardUx.FriendlyName;
                                        }
                                    }
                                    else if (item.Type == ProtoRandomItem.ItemType.resource)
                                    {
                                        id = item.Value;
                                    }

                                    int count = item.ItemQty;
                                    debugMessage += string.Format("{0} {1}\n", id, count);
                                }

                                UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, (LocalizedString)"InstaWin Rewards", (LocalizedString)debugMessage, null, null);
                            }
                        }
                    }
                    break;
            }


        }
        #endregion

        #region Event Handling

        /// <summary>
        /// Makes a placed building rise: the animator's transform starts 15 units below and tweens
        /// to zero over 1.2 seconds with the collider off, so it cannot be tapped mid-move; the
        /// place sound and effect start at once. Expects a BoxCollider and an Animator child on the
        /// visual.
        /// </summary>
        void PlaceBuilding(RTSBuilderObjectUX building, RTSSimObject simObject)
        {
            // Disable collider to prevent interaction during transition
            BoxCollider newBoxCollider = building.Visual.GetComponent<BoxCollider>();
            newBoxCollider.enabled = false;

            Transform anim = building.Visual.GetComponentInChildren<Animator>().transform;
            anim.localPosition = new Vector3(0, -15, 0);
            LTDescr lt = LeanTween.moveLocalY(anim.gameObject, 0, 1.2f);
            lt.setOnComplete(() =>
                {
                    newBoxCollider.enabled = true;
                });

            // Play sound
            BFAudioManager.PlaySound("ui_building_upgrade", building.Visual.transform);

            // Play Effects
            PlayEffectInWorld(cFxBuildPlace, string.Empty, simObject.CenterPoint, -1, false);
        }

        /// <summary>
        /// Swap transition: the new visual starts at zero scale and both colliders are off. The old
        /// one turns 45 degrees around up over 1.7 seconds and shrinks to nothing over 1.75
        /// seconds; when the shrink ends the new one grows to full size in 0.5 seconds, its
        /// collider comes back and the old GameObject is destroyed.
        /// </summary>
        void RemoveBuilding(RTSBuilderObjectUX building, RTSSimObject simObject, GameObject oldGO)
        {
            // Clear old
            building.Visual.transform.localScale = Vector3.zero;

            BoxCollider newBoxCollider = building.Visual.GetComponent<BoxCollider>();
            newBoxCollider.enabled = false;

            BoxCollider oldBoxCollider = oldGO.GetComponent<BoxCollider>();
            oldBoxCollider.enabled = false;

            // Tween out
            LTDescr lt = LeanTween.rotateAround(oldGO, Vector3.up, 45.0f, 1.7f);
            lt.setEase(LeanTweenType.easeInOutBack);

            LTDescr lt2 = LeanTween.scale(oldGO, Vector3.zero, 1.75f);
            lt2.setEase(LeanTweenType.easeInOutBack);
            lt2.setOnComplete((object obj) =>
            {
                // Tween new in
                LTDescr lt3 = LeanTween.scale(building.Visual.gameObject, Vector3.one, 0.5f);
                lt3.setEase(LeanTweenType.easeInOutBack);
                lt3.setOnComplete(() =>
                {
                    newBoxCollider.enabled = true;
                });
                // Delete old game object
                if (oldGO != null)
                {
                    Destroy(oldGO);
                }
            });

            PlayEffectInWorld(cFxBuildRemove, string.Empty, simObject.CenterPoint, -1, true);
        }

        /// <summary>
        /// Upgrade pop-in: the new visual grows from zero to full size in 0.5 seconds with a bounce
        /// and its collider off until the tween ends, while the upgrade effect and sound play.
        /// </summary>
        void UpgradeBuilding(RTSBuilderObjectUX building, RTSSimObject simObject)
        {
            // Set scale to zero initially
            building.Visual.transform.localScale = Vector3.zero;

            BoxCollider newBoxCollider = building.Visual.GetComponent<BoxCollider>();
            newBoxCollider.enabled = false;

            LTDescr lt3 = LeanTween.scale(building.Visual.gameObject, Vector3.one, 0.5f);
            lt3.setEase(LeanTweenType.easeOutBounce);
            lt3.setOnComplete((object obj) =>
                {
                    newBoxCollider.enabled = true;
                });

            PlayEffectInWorld(cFxBuildUpgrade, string.Empty, simObject.CenterPoint, -1, false);
            BFAudioManager.PlaySound("ui_building_upgrade", building.Visual.transform.position);
        }

        /// <summary>
        /// Rebuilds wall visuals; while PlaceCardOverlay is on the stack its wall count is
        /// refreshed, and while walls are being edited the deployment display is cleared and
        /// interior walls are redrawn when AssociatedWall is not -1.
        /// </summary>
        public void HandleWallSocketChange()
        {
            UpdateWallPieces();

            if (UIManager.Instance.IsDialogOnStack<PlaceCardOverlay>())
            {
                PlaceCardOverlay card = UIManager.Instance.GetTopDialog<PlaceCardOverlay>();
                card.UpdateWallCountText();

                if (true == this.EditWalls)
                {
                    this.TerrainVisual.DeploymentUX.ClearDeployment();

                    if (Anvil.Anvil.BuilderSim.AssociatedWall != -1)
                    {
                        this.TerrainVisual.DeploymentUX.UpdateInteriorWalls(this.mBuilderSim);
                    }

                }
            }
        }

        /// <summary>
        /// Shows a quest toaster when the event names a counter of an active quest: the title alone
        /// when the quest is complete, else title and "current/max", for example "3/5". Every call
        /// ends by sending ClearUncaughtQuestEventCommand, even when nothing was shown.
        /// </summary>
        public void HandleQuestUpdate(RTSSimEvent simEvent)
        {
            RTSQuestUpdateSimEvent query = simEvent as RTSQuestUpdateSimEvent;
            if (query != null)
            {
                RTSBuilderSim sim = this.mBuilderSim;
                if (sim != null)
                {
                    BuilderOverlay overlay = this.mOverlayDialog as BuilderOverlay;
                    if (overlay != null)
                    {
                        QuestInstance activeInstance = sim.QuestManager.GetActiveQuestInstanceFromProto(query.ProtoId);
                        if (activeInstance != null)
                        {
                            string displayName;
                            string counterName;
                            int current;
                            int max;
                            if (activeInstance.GetCounterInfo(query.QuestCounterName, out displayName, out counterName, out current, out max))
                            {
                                if (activeInstance.IsComplete(null))
                                {
                                    UIManager.ToasterInstance.PushToaster(UIManager.Instance.ArrowIndicators.gameObject, new ToasterMessage.MessageData() { text = activeInstance.Proto.QuestDetails.Title, text2 = string.Empty, messageType = ToasterMessage.MessageType.textonly, side = ToasterMessage.ScreenSide.top });
                                }
                                else
                                {
                                    UIManager.ToasterInstance.PushToaster(UIManager.Instance.ArrowIndicators.gameObject, new ToasterMessage.MessageData() { text = activeInstance.Proto.QuestDetails.Title, text2 = current.ToString() + "/" + max.ToString(), messageType = ToasterMessage.MessageType.textonly, side = ToasterMessage.ScreenSide.top });
                                }
                            }
                        }
                    }
                }
            }

            Anvil.Anvil.UxManager.ProcessBuilderCommand(new ClearUncaughtQuestEventCommand(), null, null);
        }

        /// <summary>
        /// Asks the UX manager to rebuild the UX for the sim with its current god; the completion
        /// callback is empty.
        /// </summary>
        public void HandleTempleChanged(RTSBuilderSimUxEvent builderEvent)
        {
            this.UxManager.CreateUxForSim(mBuilderSim, mBuilderSim.GetCurrentGod(), "TempleChange", (RTSBaseModeUX baseMode) =>
            {
            });
        }

        /// <summary>
        /// Rebuilds an upgraded building's UX after a random 0 to 5 second delay: non-walls get the
        /// pop-in, citizens refresh, myth barracks drop their myth units without the summon
        /// sequence, and troops, walls and expansions are refreshed. The stinger, the headquarters
        /// check and the road rebuild run at once, before the delay.
        /// </summary>
        public void HandleBuildingUpgradeCompleted(RTSBuilderSimUxEvent builderEvent)
        {
            RTSSimObject simObject = mBuilderSim.InstanceTable.GetSimObjectByInstanceID(builderEvent.InstanceID);

            if (simObject != null && SimIDToUnityMap.ContainsKey(simObject.InstanceID))
            {
                RTSBuilderObjectUX uxObj = SimIDToUnityMap[simObject.InstanceID] as RTSBuilderObjectUX;

                if (uxObj != null)
                {
                    // Open temples vary 0-5 seconds delayed to prevent popping
                    mTimers.DelayedCall(UnityEngine.Random.Range(0.0f, 5.0f), (t) =>
                    {
                        if (uxObj != null)
                        {
                            ChangeBuilderUXObject(uxObj,
                            (building) =>
                            {
                                // Walls don't get animations or FX
                                if (building.ProtoBuilding.IsWall == false)
                                {
                                    UpgradeBuilding(building, simObject);
                                }

                                BuilderOverlay.UpdateCitizenUX(true);

                                if (building.ProtoBuilding.Family.Contains("myth_barracks") == true)
                                {
                                    RefreshMythUnitUX(false);
                                }

                                // With mFirstTroopUpdate set, troops scheduled by this update show
                                // no summon effects.
                                mFirstTroopUpdate = true;
                                UpdateTroopUX();

                                UpdateWallPieces();
                                UpdateExpansions();
                            });
                        }
                    });
                }

                // The prototype named "temple_2" plays the win stinger.
                if (simObject.Proto.Name == "temple_2")
                {
                    BFAudioManager.PlaySound("ui_stinger_win");
                }

                // A headquarters upgrade also makes the card manager recompute which buildings are
                // ready to build.
                RTSBuilderObject upgradedBuilding = mBuilderSim.InstanceTable.GetBuildingByInstanceID(simObject.InstanceID);
                // This is making sure we cancel the DD button because is not ready for upgrade anymore
                if (upgradedBuilding.ProtoUnit.Tags[ProtoUnitTag.Headquarters])
                {
                    mBuilderSim.CardManager.UpdateBuildingsReadyToBuild();
                }
            }
            // The building may have been an expansion blocker that got destroyed, so make sure we update the visual expansions
            GenerateRoadPatches();
        }

        /// <summary>
        /// Road patches are marked dirty before anything else, and Value1 carries the finished
        /// task. A finished construction plays the birth sound, rebuilds wall visuals for wall
        /// families and marks defenders for refresh; a finished collection removes the object,
        /// requests an expansion pass for blockers and rechecks wall sockets. Other tasks, or
        /// objects without UX, change only the roads.
        /// </summary>
        public void HandleBuildingTaskCompleted(RTSSimEvent simEvent)
        {
            GenerateRoadPatches();

            int id = ((RTSBuilderSimEvent)simEvent).InstanceID;
            RTSBuildingTask building_task = (RTSBuildingTask)((RTSBuilderSimEvent)simEvent).Value1;

            RTSBuilderObjectUX obj = null;

            if (SimIDToUnityMap.ContainsKey(id))
            {
                 obj = SimIDToUnityMap[((RTSBuilderSimEvent)simEvent).InstanceID] as RTSBuilderObjectUX;
            }

            switch (building_task)
            {
                case RTSBuildingTask.ConstructingBuilding:
                    if (obj != null)
                    {
                        if(obj.ProtoSoundSet != null)
                            BFAudioManager.PlayCompositeSound(obj.ProtoSoundSet.Birth, obj.Visual.transform);

                        if (obj.ProtoBuilding.Family.Contains("wall"))
                        {
                            UpdateWallPieces();
                        }

                        RefreshTroopDefenderUX();
                    }
                    break;

                case RTSBuildingTask.Collecting:
                    if (obj != null)
                    {
                        bool expandBuild = obj.ProtoBuilding.IsExpansionBlocker;

                        RemoveObject(id);
                        if (expandBuild)
                        {
                            UpdateExpansions();
                        }
                        HandleWallSocketChange();
                    }
                    break;
            }
        }
        #endregion

        #region Update
        /// <summary>
        /// When the emulation camera is inactive, only continuous building audio and the room
        /// ambient loop run; everything else, sim events included, waits for frames where the
        /// camera is active. Otherwise the order is: hold selection, ambient check, timers,
        /// per-object updates, expansions, drag slide, task completions, sim events, troops, roads,
        /// troop frame, citizens, battle launches, then the social managers.
        /// </summary>
        protected override void Update()
        {
            // Skip the update loop if the camera that we emulate on is disabled.
            if ((TerrainVisual != null)&&(TerrainVisual.ActiveCamera.gameObject.activeInHierarchy == false))
            {
                if ((RTSBaseModeUX.UseRoomAmbientSounds == true)&&(SimIDToUnityMap != null))
                {
                    foreach (KeyValuePair<int, RTSBaseObjectUX> obj in SimIDToUnityMap)
                    {
                        RTSBuilderObjectUX builderObject = obj.Value as RTSBuilderObjectUX;
                        if (builderObject != null)
                        {
                            builderObject.UpdateContinuousAudio();
                        }
                    }

                    // The room loop is started once and kept in the base's static field until
                    // Cleanup stops it.
                    if (RTSBaseModeUX.mRoomAmbientSound == null)
                    {
                        RTSBaseModeUX.mRoomAmbientSound = BFAudioManager.PlaySound("ambient_loops_room");
                    }
                }
                return;
            }

            base.Update();

            // Selection
            if (InputHandler.PointerDown && InputHandler.TimePointerDown > 0.30f)
            {
                // A press held longer than 0.30 seconds on a building counts as a hold click;
                // PointerDown and CanClick are cleared so the same press does not click again.
                RTSBuildInput bInput = InputHandler as RTSBuildInput;
                if(bInput != null && bInput.mCurrentTouchObject != null && bInput.CanClick == true)
                {
                    ObjectClicked(bInput.mCurrentTouchObject, true);
                    InputHandler.PointerDown = false;
                    bInput.CanClick = false;
                }
            }

            // Ambient spawn checks only run, and their timer only counts down, while the town has
            // buildings.
            if (mBuilderSim.Buildings.Count > 0)
            {
                CheckAmbientSpawns();
            }

            // Delayed calls, such as the staggered upgrade rebuilds and troop summons, fire here
            // before the per-object updates.
            mTimers.Update();

            foreach (KeyValuePair<int, RTSBaseObjectUX> obj in SimIDToUnityMap)
            {
                obj.Value.Update();
            }

            if (DoUpdateExpansions == true)
            {
                UpdateExpansionsInternal();
            }
            
            // Slides the dragged building toward its target at 8 times the remaining distance per
            // second, but never slower than 4 units per second. At 60 frames per second a building
            // 2 units away moves about 0.27; at 0.1 away the 0.013 step is raised to the 0.067
            // minimum, so it reaches the target in finite time.
            if (mLerpingObject != null)
            {
                float distToTarget = Vector3.Distance(mTargetPosition, mLerpingObject.Visual.transform.position);
                float distToMove = distToTarget * 8.0f * Time.deltaTime;

                float min = 4 * Time.deltaTime;

                if(distToMove < min)
                {
                  distToMove = min;
                }

                Vector3 lerpedPosition = Vector3.MoveTowards(mLerpingObject.Visual.transform.position, mTargetPosition, distToMove);
                mLerpingObject.SetVisualPosition(lerpedPosition);
                mLerpingObject.UpdateGridPosition();

                // only highlight every time the building changes grid position. so it's not constantly hammering the grid which is going to be a perf stomper
                Vec2i16 gridPos;
                mLerpingObject.GetGridPosition(out gridPos);
                if (gridPos != mSelectionLastPos)
                {
                    TerrainVisual.Grid.ClearCellStates();
                    TerrainVisual.Grid.ShowGutterCells();
                    TerrainVisual.Grid.HighlightBuilding(mLerpingObject);

                    mSelectionLastPos = gridPos;
                }

                // MoveTowards returns the target exactly once it is within one step, so this
                // equality ends the slide.
                if (mTargetPosition == lerpedPosition)
                {
                    mTargetPosition = Vector3.zero;
                    mLerpingObject = null;
                }
            }

            UpdateBuilderTaskCompletions();

            FlushSimEvents();

            // Troop UX is updated only on frames where the number of registered UX objects equals
            // the number of buildings.
            if (SimIDToUnityMap.Count == mBuilderSim.Buildings.Count)
            {
                UpdateTroopUX();
                UnitAdded = false;
            }            

            // Update road patches in the path context

            if ((RoadPatchDirty == true) && (TerrainVisual != null) && (SimIDToUnityMap.Count > 0) && (TerrainVisual.isActiveAndEnabled == true))
            {
                // Regenerates road patches at most once per frame, and only when they are dirty,
                // the terrain is active and at least one UX object is registered.
                RoadPatchManagerUX manager = TerrainVisual.RoadPatchManager;
                if (manager != null)
                {
                    List<RTSSimObject> simObjects = new List<RTSSimObject>();

                    // Convert to list of abstract RTSSimObject because vargh...
                    foreach (RTSBuilderObject builderObj in mBuilderSim.Buildings)
                    {
                        simObjects.Add(builderObj);
                    }

                    manager.Generate(simObjects, FirstRoadPatchUpdate);
                    FirstRoadPatchUpdate = false;

                    RoadPatchDirty = false;
                }
            }

            TroopUXDoFrame();
            
            // Creates citizens until RTSData.ProtoGlobals.CitizenCount is reached, cycling through
            // the citizen prototype names: with 3 names and a count of 5, indexes 0 to 4 use names
            // 0, 1, 2, 0, 1. The counter advances as each request is made, so the loop ends in
            // this frame although the citizens appear in later callbacks.
            if (mInitialized && TerrainVisual && mTotalCitizens < RTSData.ProtoGlobals.CitizenCount && CitizensEnabled)
            {
                // Allowed when there is no quest manager, when quests do not disable citizens, or
                // when IsFTUEComplete is true.
                if (null == mBuilderSim.QuestManager || false == mBuilderSim.QuestManager.CitizensDisabled || mBuilderSim.QuestManager.IsFTUEComplete)
                {
                    while (mTotalCitizens < RTSData.ProtoGlobals.CitizenCount)
                    {
                        // Each request captures its own index, so callbacks that finish out of
                        // order still store the right mHQCitizenIndex.
                        int citizenIndex = mTotalCitizens++;
                        string protoName = RTSCitizenUX.CitizenProtoNames[citizenIndex % RTSCitizenUX.CitizenProtoNames.Length];
                        ProtoUnit proto = RTSData.LoadedData.GetProtoObject<ProtoUnit>(protoName);

                        CreateUXObjectFromPrefab<RTSCitizenUX>(
                            proto.Id, false, (citizen) =>
                            {
                                mCitizens.Add(citizen);
                                mAvailableCitizens.Add(citizen);

                                citizen.mHQCitizenIndex = citizenIndex;
                            });
                    }
                }
            }

            if (TerrainVisual != null)
            {
                // Lets the road patch manager assign citizens every frame while a terrain exists.
                TerrainVisual.RoadPatchManager.AssignCitizensAsNeeded(this);
            }

            if (mLaunchAIBattle.IsNotNull)
            {
                // Prevent spawning any battle troops on the outgoing battlefield map
                // (must set this flag immediately, because this will cause the battle scene to be launched on top,
                //  and the overlay will be disabled until after the new scene is ready (this is what caused the bug
                //  from EVVONEX-3921))
                DisableBuilderTroopSpawning = true;

                StartAIBattleCommand battleCommand = new StartAIBattleCommand { Quest = mLaunchAIBattle };
                UIManager.Instance.PushLoadScreenNoFadeWithCallback(()=>
                {
                    Anvil.Anvil.UxManager.ProcessBuilderCommand(battleCommand, null, null);
                }, string.Empty);
                // Reset so the battle command is issued only once.
                mLaunchAIBattle = ProtoId.Null;
            }

            // PVE battle
            if (false == string.IsNullOrEmpty(mBuilderSim.PVEFTUEBattle))
            {
                // We already have a battle going on
                if(UIManager.Instance.TitleDialog != null)
                {
                    // Returning here also skips the social manager updates below for this frame.
                    return;
                }

                // This block runs on every frame where the sim's PVEFTUEBattle is set and no title
                // dialog is up; the battle definition comes from the active quest and its map from
                // the definition's name, and the command is marked as an FTUE battle while
                // IsFTUEComplete is false.
                PveBattleDefinition battleDef = mBuilderSim.QuestManager.GetPveBattleDefinitionForActiveQuest(mBuilderSim.PVEFTUEBattle);
                if (battleDef != null)
                {
                    ProtoMap map = RTSData.LoadedData.GetProtoObject<ProtoMap>(battleDef.Name);
                    if (map != null)
                    {
                        StartPveBattleCommand battleCommand = new StartPveBattleCommand(map, mBuilderSim.PVEFTUEBattle, null);
                        if (false == mBuilderSim.QuestManager.IsFTUEComplete)
                        {
                            battleCommand.FTUEBattle = true;
                        }

                        UIManager.Instance.PushLoadScreenNoFadeWithCallback(() =>
                        {
                            Anvil.Anvil.UxManager.ProcessBuilderCommand(battleCommand, null, null);
                        }, string.Empty);
                    }
                }
            }

            // Mail, chat, follower, guild and guild war managers are updated only with a valid
            // session, loaded data and a builder sim.
            if (Anvil.Anvil.Session != null && Anvil.Anvil.Session.IsSessionValid && RTSData.LoadedData != null && this.mBuilderSim != null)
            {
                MailManagerUX.Instance.Update();
                ChatManagerUX.Instance.Update();
                FollowerManagerUX.Instance.Update();
                GuildManagerUX.Instance.Update();
                GuildWarManagerUX.Instance.Update();
            }
        }

        public void CreateResourceBoat()
        {
        }

        /// <summary>
        /// Sends the resource boat out along a quadratic Bezier curve through the three children of
        /// Paths/SupplyBoatExit, over 15 seconds with an ease-in sine.
        /// </summary>
        public void ResourceBoatStartLeaving()
        {
            Transform paths = this.TerrainVisual.transform.Find("Paths");
            Transform exit = paths.Find("SupplyBoatExit");
            Vector3 exit1 = exit.GetChild(0).transform.position;
            Vector3 exit2 = exit.GetChild(1).transform.position;
            Vector3 exit3 = exit.GetChild(2).transform.position;

            LeanTween
                .value(this.ResourceCollectionBoat.Visual.gameObject,
                       0f,
                       1f,
                       RTSBuildModeUX.ResourceBoatEnterTime)
                .setEase(LeanTweenType.easeInSine)
                .setOnUpdate(
                    delegate (float t)
                    {
                        // Point = (1-t)^2 P0 + 2(1-t)t P1 + t^2 P2; at t = 0.5 that is 0.25 P0 +
                        // 0.5 P1 + 0.25 P2. Facing is taken from the new point toward the boat's
                        // current position.
                        t = Mathf.Clamp01(t);

                        float x = 1f - t;
                        Vector3 position = x * x * exit1 + 2f * x * t * exit2 + t * t * exit3;
                        Vector3 facing = (this.ResourceCollectionBoat.Visual.gameObject.transform.position - position).normalized;

                        // A zero facing vector is skipped, since a look rotation needs a
                        // direction; otherwise the boat turns at most 60 degrees per second toward
                        // it.
                        if (facing != Vector3.zero)
                        {
                            this.ResourceCollectionBoat.Visual.gameObject.transform.rotation = Quaternion.RotateTowards(this.ResourceCollectionBoat.Visual.gameObject.transform.rotation, Quaternion.LookRotation(facing), Time.deltaTime * 60f);
                        }

                        this.ResourceCollectionBoat.Visual.gameObject.transform.position = position;
                    })
                .setOnComplete(() => 
                {
                    // Cleans up the boat and drops the reference unless it is already null.
                    if (this.ResourceCollectionBoat != null)
                    {
                        this.ResourceCollectionBoat.CleanUp();
                        this.ResourceCollectionBoat = null;
                    }
                });
        }

        /// <summary>
        /// Reports recent builder task completions only while BuilderOverlay is on top, showing and
        /// active and no title dialog is showing; otherwise nothing is acknowledged and the list is
        /// looked at again on a later frame. Each completion is raised as a building-task-completed
        /// sim event, and after IsFTUEComplete an upgrade of a temple or non-wall defense other
        /// than the headquarters opens a share dialog.
        /// </summary>
        private void UpdateBuilderTaskCompletions()
        {
            if (mBuilderSim == null || mBuilderSim.RecentBuilderTaskCommandCompletions == null || mBuilderSim.RecentBuilderTaskCommandCompletions.Count < 1)
            {
                return;
            }

            // Only report completions while the builder overlay is showing on top
            if (mOverlayDialog == null || !mOverlayDialog.IsShowing ||
                (UIManager.Instance.TitleDialog != null && UIManager.Instance.TitleDialog.IsShowing) ||
                !UIManager.Instance.IsDialogOnTop<BuilderOverlay>() ||
                !UIManager.Instance.GetTopDialog<BuilderOverlay>().gameObject.activeInHierarchy)
            {
                return;
            }

            foreach (RTSBuildingTaskCommand taskCommand in mBuilderSim.RecentBuilderTaskCommandCompletions)
            {
                RTSBuilderObject building = mBuilderSim.InstanceTable.GetBuildingByInstanceID(taskCommand.BuildingId);
                if (building != null)
                {
                    RTSBuilderEvents.SimEventBuildingTaskCompleted(mBuilderSim, building.InstanceID, taskCommand.Task);
                }

                if (building != null && mBuilderSim.QuestManager.IsFTUEComplete && taskCommand.Task == RTSBuildingTask.UpgradingBuilding)
                {
                    bool isHeadquarters = building.ProtoUnit.Tags[ProtoUnitTag.Headquarters];
                    bool isTemple = building.ProtoBuilding.Family.Contains("temple");
                    bool isDefense = building.ProtoUnit.Tags[ProtoUnitTag.Defense] && !building.ProtoBuilding.Family.Contains("wall");

                    if (!isHeadquarters && (isTemple || isDefense))
                    {
                        UIManager.Instance.PushDialog<ShareDialog>(new ShareDialog.SetupData() { type = ShareDialog.ShareEventType.BuildingUpgrade, building = building });
                    }
                }
            }

            if (Anvil.Anvil.UxManager != null)
            {
                // Acknowledges as many completions as the sim's list held in this pass.
                Anvil.Anvil.UxManager.ProcessBuilderCommand(new AcknowledgeTaskCompletionsCommand(mBuilderSim.RecentBuilderTaskCommandCompletions.Count), null, null);
            }
        }

        /// <summary>
        /// Copies and clears the queue before handling, so any events added to the queue while the
        /// handlers run wait for a later flush instead of changing the list being walked.
        /// </summary>
        public override void FlushSimEvents()
        {
            if (mBuilderSim != null && mSimEventQueue.Count > 0)
            {
                List<RTSSimEvent> simEvents = new List<RTSSimEvent>(mSimEventQueue);
                mSimEventQueue.Clear();

                foreach (RTSSimEvent simEvent in simEvents)
                {
                    HandleBuilderSimEvent(simEvent);
                }
            }
        }
        #endregion

        #region Build Mode Logic
        #region Public Methods

        /// <summary>
        /// The bool cast uses Unity's object test, which is false for a destroyed object.
        /// </summary>
        public void Reset()
        {
            if (mMode == MODE_PLACE && (bool)mObjectToPlace)
            {
                Destroy(mObjectToPlace);
            }

            mObjectToPlace = null;
            mSelectedObject = null;
            mTouchedObject = null;
        }

        /// <summary>
        /// Drops placement state, then returns to the previous mode.
        /// </summary>
        public void Cancel()
        {
            Reset();
            Back();
        }

        /// <summary>
        /// Only one level deep: mLastMode is not changed, so a second Back stays in the same mode.
        /// </summary>
        public void Back()
        {
            mMode = mLastMode;

            UpdateVisualGridForMode(mMode);
        }

        /// <summary>
        /// Entering the current mode does nothing; otherwise the current mode moves into mLastMode.
        /// Going from the default to Buy and then to Place logs nothing and leaves mLastMode as
        /// Buy; entering Roads next logs the warning and overwrites it with Place.
        /// </summary>
        public void EnterMode(string mode)
        {
            if (mMode != mode)
            {
                if (mLastMode != string.Empty)
                {
                    UnityEngine.Debug.LogFormat("Entering a new mode ({0}) before the backing out of an existing mode ({1}) , state will be lost ({2})", mode, mMode, mLastMode);
                }
                mLastMode = mMode;
                mMode = mode;

                UpdateVisualGridForMode(mMode);
            }
        }

        /// <summary>
        /// Regenerates every road patch immediately with the first-update flag set, and clears
        /// RoadPatchDirty so Update does not repeat the work.
        /// </summary>
        public override void DrawRoads()
        {
            List<RTSSimObject> simObjects = new List<RTSSimObject>();

            // Convert to list of abstract RTSSimObject because vargh...
            foreach (RTSBuilderObject builderObj in mBuilderSim.Buildings)
            {
                simObjects.Add(builderObj);
            }

            TerrainVisual.RoadPatchManager.Generate(simObjects, true);
            RoadPatchDirty = false;
        }
        #endregion

        #region Private Methods

        private void UpdateVisualGridForMode(string mode)
        {
            switch (mode)
            {
                case MODE_GRID_DESIGNER:
                    TerrainVisual.Grid.DisplayMode = MapGridDisplayMode.GridDesigner;
                    break;

                default:
                    TerrainVisual.Grid.DisplayMode = MapGridDisplayMode.Builder;
                    break;
            }
        }

        /// <summary>
        /// Selects the first building in map order whose family matches the definition and whose
        /// unit passes the tag filters, then optionally pans to it. Required tags pass when at
        /// least one is shared: required {A, B} with unit {B} passes. Prohibited tags reject on any
        /// overlap. Returns null when nothing matches.
        /// </summary>
        public RTSBuilderObjectUX SelectFamilyBuilding(QuestShowMeDefinition def, bool moveCamera = true)
        {
            foreach (KeyValuePair<int, RTSBaseObjectUX> obj in SimIDToUnityMap)
            {
                RTSBuilderObjectUX builderUX = obj.Value as RTSBuilderObjectUX;
                if (builderUX != null)
                {
                    ProtoBuilding bldg = builderUX.ProtoBuilding;
                    ProtoUnit unit = builderUX.ProtoUnit;

                    if (bldg != null && bldg.Family == def.BuildingFamily)
                    {
                        if (unit != null && !def.BuildingRequiredUnitTags.IsAllClear)
                        {
                            if (!unit.Tags.And(def.BuildingRequiredUnitTags).IsNotZero)
                            {
                                continue;
                            }
                        }

                        if (def.BuildingProhibitedUnitTags.Cardinality != 0)
                        {
                            if (!unit.Tags.And(def.BuildingProhibitedUnitTags).IsAllClear)
                            {
                                continue;
                            }
                        }

                        // Found a building - select it and move the camera to focus on it.
                        SetSelectedObject(builderUX, false);
                        if (moveCamera == true)
                        {
                            CameraControl cam = this.TerrainVisual.ActiveCameraControl;
                            if (cam != null)
                            {
                                cam.PanToBuilding(builderUX, 1.0f);
                            }
                        }

                        return (builderUX);
                    }
                }
            }

            return (null);
        }

        /// <summary>
        /// Handles a tap or hold on a building. The trashcan editor button requests deletion and
        /// deselects, then processing continues. Quest-disabled buildings can only cause a
        /// deselect. With WorldMapDialog on the stack, tapping the headquarters quits to the
        /// builder.
        /// </summary>
        public void ObjectClicked(RTSBuilderObjectUX buildingUX, bool isHold = false)
        {
            if (mBuilderSim == null)
            {
                return;
            }

            if (buildingUX == null)
                return;

            bool disableDeselection = mBuilderSim.QuestManager.DisableDeselection;

            if (mEditorSelectedButton == "Editor_Trashcan")
            {
                if (buildingUX.SimID >= 0)
                {
                    Anvil.Anvil.UxManager.ProcessBuilderCommand(new DebugDeleteBuildingCommand(buildingUX.SimID), null, null);
                }

                // deselect the object.
                SetSelectedObject(null, false);
            }  

             if (buildingUX.ProtoBuilding == null)
            {
                return;
            }

             if (null != mBuilderSim.QuestManager && mBuilderSim.QuestManager.IsBuildingDisabled(buildingUX.ProtoBuilding.Family))
             {
                 // Deselect if we are supposed to deselect
                 if (false == disableDeselection && mSelectedObject != null)
                 {
                     SetSelectedObject(null, true);
                 }
             }
             else
             {
                 if (UIManager.Instance.IsDialogOnStack<WorldMapDialog>())
                 {
                     if (buildingUX.ProtoUnit.Tags[ProtoUnitTag.Headquarters])
                     {
                         UIManager.Instance.GetTopDialog<WorldMapDialog>().QuitToBuilder();
                         return;
                     }
                 }

                 // A new target while deselection is allowed or nothing is selected, outside wall
                 // editing: producers are collected on a plain tap outside overhead view, and a
                 // successful collect deselects instead of selecting unless it is the
                 // headquarters; corpses deselect; everything else plays its select sound and is
                 // selected.
                 if (buildingUX != mSelectedObject && (mSelectedObject == null || false == disableDeselection) && false == this.EditWalls)
                 {
                     // Collect from the object first, if it can be collected
                     bool collected = false;

                     if ((this.BuilderOverlay.Overhead == false && isHold == false) && buildingUX.ProtoBuilding.IsProducer == true)
                     {
                         collected = buildingUX.Collect();
                     }

                     if (true == collected && false == buildingUX.ProtoUnit.Tags[ProtoUnitTag.Headquarters])
                     {
                         SetSelectedObject(null, true);
                     }
                     else if (true == buildingUX.mIsCorpse)
                     {
                         SetSelectedObject(null, true);
                     }
                     else
                     {
                         if (buildingUX.ProtoBuildingUx.Sounds != null)
                         {
                             BFAudioManager.PlayCompositeSound(buildingUX.ProtoBuildingUx.Sounds.Select);
                         }

                         SetSelectedObject(buildingUX);
                     }
                 }
                 else if (true == this.EditWalls)
                 {
                     // While walls are being edited only walls can be selected.
                     if (true == buildingUX.ProtoBuilding.IsWall)
                     {
                         if (buildingUX.ProtoBuildingUx.Sounds != null)
                         {
                             BFAudioManager.PlayCompositeSound(buildingUX.ProtoBuildingUx.Sounds.Select);
                         }
                         SetSelectedObject(buildingUX);
                     }
                 }
                 else if (isHold == true)
                 {
                     // A hold on the building that is already selected selects it again.
                     SetSelectedObject(buildingUX);

                 }
                 else if (false == disableDeselection)
                 {
                     // A plain tap on the selected building deselects it unless the quest manager
                     // disables deselection.
                     SetSelectedObject(null, true);
                 }
            }
        }

        /// <summary>
        /// Finds a building along a direction from the click position to use for wall placement.
        /// </summary>
        /// <param name="clickPos">position of the click, in grid space</param>
        /// <param name="dx">x-component of iteration vector.</param>
        /// <param name="dy">Same as dx, but y-component.</param>
        /// <param name="tmpResults">list to fill with objects for a given cell</param>
        /// <param name="result">the building, if found, or null if not</param>
        private void FindAdjacentBuildingForWallPlacementInternal(Vec2i16 clickPos, short dx, short dy, out RTSBuilderObject result, RTSSimObjectFilter tmpFilter, List<RTSSimObject> tmpResults)
        {
            // Checks up to RTSWallBuilder.ExpansionSpacing cells starting at the tap cell itself.
            // Missing cells, empty cells and walls are stepped over; the first other building ends
            // the search and is returned unless it is an expansion blocker or headquarters, which
            // give null. With dx 0, dy 1 from (10, 10) and a spacing of 4, cells (10, 10) to (10,
            // 13) are checked.
            tmpResults.Clear();

            int i = 0;
            Vec2i16 pos = clickPos;

            tmpResults.Clear();

            for (; i < RTSWallBuilder.ExpansionSpacing; i++, pos.x += dx, pos.y += dy)
            {
                // Get adjacent cell
                MapGridCell cell = mBuilderSim.Grid.GetCell(pos);

                if (cell == null)
                {
                    continue;
                }

                // Get objects in that cell for builder (which will include walls)
                cell.GetObjects(tmpFilter, tmpResults);

                if (tmpResults.Count == 0)
                {
                    continue;
                }

                RTSBuilderObject building = tmpResults[0] as RTSBuilderObject;

                // If walls are in the cell, break out and repeat in  adjacent cell
                if (building == null || building.IsWall)
                {
                    tmpResults.Clear();
                    continue;
                }
                else
                {
                    // Only return a building if that building isn't an expansion blocker
                    if (building.IsExpansionBlocker || building.ProtoUnit.Tags[ProtoUnitTag.Headquarters])
                    {
                        result = null;
                    }
                    else
                    {
                        result = building;
                    }
                    return;
                }
            }
            // If we got out of the loop, then all the cells we saw were empty, or were walls. Return null.
            result = null;
        }

        /// <summary>
        /// Fills one result per axis direction; all four stay null when the tap cell holds a wall
        /// that is not an interior wall. One filter and result list are shared by the four
        /// searches.
        /// </summary>
        private void FindAdjacentBuildingForWallPlacement(Vec2i16 clickPos, out RTSBuilderObject north,
                out RTSBuilderObject east, out RTSBuilderObject south, out RTSBuilderObject west)
        {
            north = null;
            east = null;
            south = null;
            west = null;

            RTSSimObjectFilter tmpFilter = new RTSSimObjectFilter();

            List<RTSSimObject> tmpResults = new List<RTSSimObject>();

            MapGridCell cell = mBuilderSim.Grid.GetCell(clickPos);

            if (cell != null)
            {
                cell.GetObjects(tmpFilter, tmpResults);

                // clickPos is undereath a wall but not a fortification.
                if (tmpResults.Count != 0 && tmpResults[0].IsWall && !tmpResults[0].IsInteriorWall)
                {
                    return;
                }
            }

            FindAdjacentBuildingForWallPlacementInternal(clickPos,  0,  1, out south, tmpFilter, tmpResults);
            FindAdjacentBuildingForWallPlacementInternal(clickPos,  0, -1, out north, tmpFilter, tmpResults);
            FindAdjacentBuildingForWallPlacementInternal(clickPos,  1,  0, out west, tmpFilter, tmpResults);
            FindAdjacentBuildingForWallPlacementInternal(clickPos, -1,  0, out east, tmpFilter, tmpResults);
        }


        /// <summary>
        /// Ground tap. While walls are being edited it snaps the tap to a nearby building and
        /// toggles a fortification on that side; with an editor button other than the trashcan it
        /// places the chosen building, unit spawner or ability summons. Afterwards the selection is
        /// cleared unless deselection is disabled; a successful editor building placement returns
        /// before that.
        /// </summary>
        public void GroundClicked(Vector3 position)
        {
            bool disableDeselection = mBuilderSim.QuestManager.DisableDeselection;

            if (EditWalls)
            {
                Vector3 localPos = TerrainVisual.BuildingsParent.transform.worldToLocalMatrix.MultiplyPoint(position);
                Vector2 gridPos = TerrainVisual.LocalToGridPosition(localPos);

                // Check if we clicked inside a wall. Walls should be taller than 1 unit,
                // so we'll go beyond their footprint to check.
                List<int> objects = new List<int>();
                Vec2i16 polyPos = gridPos.ToVec2i16();
                FVector2 point = gridPos.ToFVector2();
                SimObjectQuery query = new SimObjectQuery(point, FixedPointNumber.Two, true);
                mBuilderSim.Grid.GetObjectsInCells(query, objects);
                bool insideWall = false;
                foreach (int obj in objects)
                {
                    RTSBuilderObject building = mBuilderSim.InstanceTable.GetBuildingByInstanceID(obj);
                    if (building != null && building.IsWall && building.IsInteriorWall == false)
                    {
                        insideWall = true;
                    }
                }

                // The first search aligns the tap with a found building: a north or south result
                // supplies x, an east or west result supplies y. The second search from the
                // aligned point picks the side in the order north, east, south, west.
                if (insideWall == false)
                {
                    // We didn't click inside a wall. Snap the click position to a nearby wall.
                    int wallID = -1;
                    CompassDirection wallDirection = CompassDirection.None;
                    RTSBuilderObject north, east, south, west;
                    FindAdjacentBuildingForWallPlacement(polyPos, out north, out east, out south, out west);

                    if (north != null)
                    {
                        FVector2 position2d = north.CenterPoint;
                        gridPos.x = position2d.x.ToInt();
                    }
                    else if (south != null)
                    {
                        FVector2 position2d = south.CenterPoint;
                        gridPos.x = position2d.x.ToInt();
                    }
                    else if (east != null)
                    {
                        FVector2 position2d = east.CenterPoint;
                        gridPos.y = position2d.y.ToInt();
                    }
                    else if (west != null)
                    {
                        FVector2 position2d = west.CenterPoint;
                        gridPos.y = position2d.y.ToInt();
                    }

                    FindAdjacentBuildingForWallPlacement(gridPos.ToVec2i16(), out north, out east, out south, out west);

                    if (north != null)
                    {
                        wallDirection = CompassDirection.North;
                        wallID = north.InstanceID;
                    }
                    else if (east != null)
                    {
                        wallDirection = CompassDirection.East;
                        wallID = east.InstanceID;
                    }
                    else if (south != null)
                    {
                        wallDirection = CompassDirection.South;
                        wallID = south.InstanceID;
                    }
                    else if (west != null)
                    {
                        wallDirection = CompassDirection.West;
                        wallID = west.InstanceID;
                    }

                    if (wallID != -1)
                    {
                        // We clicked near a building that uses walls.
                        List<string> errors = new List<string>();
                        ToggleFortificationEventCommand cmd = new ToggleFortificationEventCommand(wallID, wallDirection);

                        // Only the first known error in the list shows a message box; other errors
                        // show nothing.
                        if (cmd.RequirementsMet(mBuilderSim, errors))
                        {
                            Anvil.Anvil.UxManager.ProcessBuilderCommand(cmd, null, null);
                            BFAudioManager.PlaySound("ui_building_place");
                        }
                        else
                        {
                            foreach (string error in errors)
                            {
                                if (error == ToggleFortificationEventCommand.cAllWallsUsed)
                                {
                                    UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "No Fortifications", "Purchase more in order to keep your City safe!", null, null);
                                    break;
                                }

                                if (error == ToggleFortificationEventCommand.cNoWallSocketed)
                                {
                                    UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, "Missing Walls", "You must have walls built before you can have Fortifications placed.", null, null);
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            else if (mEditorSelectedButton != null && mEditorSelectedButton != "Editor_Trashcan")
            {
                Dictionary<string, ProtoId> nameToIdMapBuilding = RTSData.LoadedData.GetNameToProtoIdMap<ProtoBuilding>();
                Dictionary<string, ProtoId> nameToIdMapUnit = RTSData.LoadedData.GetNameToProtoIdMap<ProtoUnit>();
                Dictionary<string, ProtoId> nameToIdMapAbility = RTSData.LoadedData.GetNameToProtoIdMap<ProtoAbility>();

                // The tap becomes the building's corner cell so the footprint is centred on it: a
                // tap at x 10.3 with a footprint width of 3 gives (int)(10.3 - 1.5 + 0.5) = 9,
                // covering cells 9 to 11. FindNearPosition may then move it to a nearby spot and
                // reports whether one was found.
                if (nameToIdMapBuilding.ContainsKey(mEditorSelectedButton) == true)
                {
                    ProtoId buildingID;
                    nameToIdMapBuilding.TryGetValue(mEditorSelectedButton, out buildingID);
                    ProtoBuilding buildingProto = (ProtoBuilding)buildingID.Proto;

                    Vector3 localPos = TerrainVisual.BuildingsParent.transform.worldToLocalMatrix.MultiplyPoint(position);
                    Vector2 gridPos = TerrainVisual.LocalToGridPosition(localPos);
                    Vector2 locOffsetFoot = buildingProto.Footprint.ToVector2();
                    int x = (int)(gridPos.x - locOffsetFoot.x / 2 + 0.5f);
                    int y = (int)(gridPos.y - locOffsetFoot.y / 2 + 0.5f);
                    Vec2i16 placePoint = new Vec2i16(x, y);
                    bool isValid = FindNearPosition(buildingProto, ref placePoint);

                    if (isValid)
                    {
                        Anvil.Anvil.UxManager.ProcessBuilderCommand(new DebugPlaceBuildingCommand(buildingProto.Id, placePoint.ToFVector2(), -1, true), null, null);
                        this.TerrainVisual.ActiveCameraControl.PreventScroll();
                        return;
                    }
                }
                else if (nameToIdMapUnit.ContainsKey(mEditorSelectedButton) == true)
                {
                    // Units are placed through a spawner building for the side chosen in the
                    // sandbox overlay, defender when no overlay is found, with the overlay's
                    // count.
                    ProtoId protoUnitID;
                    nameToIdMapUnit.TryGetValue(mEditorSelectedButton, out protoUnitID);
                    bool attacker = false;
                    SandboxOverlay overlay = UIManager.Instance.GetTopDialog<SandboxOverlay>();
                    if (overlay != null)
                    {
                        attacker = overlay.Attacker;
                    }
                    string building = attacker ? "sandbox_spawner_attacker" : "sandbox_spawner_defender";
                    ProtoId buildingID;
                    nameToIdMapBuilding.TryGetValue(building, out buildingID);
                    ProtoBuilding buildingProto = (ProtoBuilding)buildingID.Proto;

                    Vector3 localPos = TerrainVisual.BuildingsParent.transform.worldToLocalMatrix.MultiplyPoint(position);
                    Vector2 gridPos = TerrainVisual.LocalToGridPosition(localPos);
                    Vector2 locOffsetFoot = buildingProto.Footprint.ToVector2();
                    int x = (int)(gridPos.x - locOffsetFoot.x / 2 + 0.5f);
                    int y = (int)(gridPos.y - locOffsetFoot.y / 2 + 0.5f);
                    Vec2i16 placePoint = new Vec2i16(x, y);

                    Anvil.Anvil.UxManager.ProcessBuilderCommand(new DebugPlaceSandboxBuildingCommand(buildingID, protoUnitID, attacker ? Team.Attacker : Team.Defender, placePoint.ToFVector2(), -1, true, overlay.Count), null, null);
                    this.TerrainVisual.ActiveCameraControl.PreventScroll();
                }
                else if (nameToIdMapAbility.ContainsKey(mEditorSelectedButton) == true)
                {
                    ProtoId abilityID;
                    nameToIdMapAbility.TryGetValue(mEditorSelectedButton, out abilityID);

                    ProtoAbility ability = abilityID.Proto as ProtoAbility;

                    // Each summon effect of the ability places one spawner per summoned unit type,
                    // with that type's count, at the same tap point.
                    if (ability != null)
                    {
                        foreach (ProtoAbilityEffect effect in ability.Effects)
                        {
                            ProtoAbilitySummonEffect summonEffect = effect as ProtoAbilitySummonEffect;
                            if (summonEffect != null)
                            {
                                Dictionary<ProtoId, int>.Enumerator summonables = summonEffect.SummonedUnits;
                                while (summonables.MoveNext())
                                {
                                    KeyValuePair<ProtoId, int> summonable = summonables.Current;
                                    ProtoId unitProto = summonable.Key;
                                    int count = summonable.Value;

                                    bool attacker = false;
                                    SandboxOverlay overlay = UIManager.Instance.GetTopDialog<SandboxOverlay>();
                                    if (overlay != null)
                                    {
                                        attacker = overlay.Attacker;
                                    }
                                    string building = attacker ? "sandbox_spawner_attacker" : "sandbox_spawner_defender";
                                    ProtoId buildingID;
                                    nameToIdMapBuilding.TryGetValue(building, out buildingID);
                                    ProtoBuilding buildingProto = (ProtoBuilding)buildingID.Proto;

                                    Vector3 localPos = TerrainVisual.BuildingsParent.transform.worldToLocalMatrix.MultiplyPoint(position);
                                    Vector2 gridPos = TerrainVisual.LocalToGridPosition(localPos);
                                    Vector2 locOffsetFoot = buildingProto.Footprint.ToVector2();
                                    int x = (int)(gridPos.x - locOffsetFoot.x / 2 + 0.5f);
                                    int y = (int)(gridPos.y - locOffsetFoot.y / 2 + 0.5f);
                                    Vec2i16 placePoint = new Vec2i16(x, y);

                                    Anvil.Anvil.UxManager.ProcessBuilderCommand(new DebugPlaceSandboxBuildingCommand(buildingID, unitProto, attacker ? Team.Attacker : Team.Defender, placePoint.ToFVector2(), -1, true, count), null, null);
                                    this.TerrainVisual.ActiveCameraControl.PreventScroll();
                                }
                            }
                        }
                    }
                }
            }

            if (disableDeselection == false)
            {
                SetSelectedObject(null, true);
            }
        }

        /// <summary>
        /// Sends the rotate command only if its requirements are met, playing the place sound;
        /// returns whether it was sent.
        /// </summary>
        public bool WallRotate(List<int> buildings)
        {
            RotateWallCommand cmd = new RotateWallCommand(buildings, RTSBuilderSim.EditorMode);

            if (!cmd.RequirementsMet(mBuilderSim, null))
                return false;

            Anvil.Anvil.UxManager.ProcessBuilderCommand(cmd, null, null);
            BFAudioManager.PlaySound("ui_building_place");
            return true;
        }

        /// <summary>
        /// Checks each wall in the group: it must have UX, a grid position and a placeable
        /// moving-building location, and the position checks stop at the first failure. On success
        /// one MoveWallCommand moves the whole group by offset. Road patches are marked dirty
        /// either way.
        /// </summary>
        public bool WallDropped(List<int> buildings, Vec2i16 offset)
        {
            bool success = true;

            foreach(int instanceID in buildings)
            {
                if(SimIDToUnityMap.ContainsKey(instanceID))
                {
                    RTSBuilderObjectUX uxObj = SimIDToUnityMap[instanceID] as RTSBuilderObjectUX;

                    if (uxObj != null)
                    {
                        Vec2i16 gridPos;
                        if (!uxObj.GetGridPosition(out gridPos))
                        {
                            success = false;
                            break;
                        }

                        if (TerrainVisual.Grid.IsMovingBuildingInPlaceableLocation() == false)
                        {
                            success = false;
                            break;
                        }

                        uxObj.Visual.OnObjectSelected();
                    }
                }
                else
                {
                    success = false;
                }
            }

            if (success)
            {
                Anvil.Anvil.UxManager.ProcessBuilderCommand(new MoveWallCommand(buildings, offset, RTSBuilderSim.EditorMode), null, null);
                BFAudioManager.PlaySound("ui_building_place");
            }

            GenerateRoadPatches();

            return success;
        }

        /// <summary>
        /// Only sets the flag; Update does the regeneration at most once per frame.
        /// </summary>
        public void GenerateRoadPatches()
        {
            RoadPatchDirty = true;
        }

        /// <summary>
        /// Finishes a drag of the selected building. A slide still in progress ends at once by
        /// snapping to its grid position and refreshing cell states. If the grid is moving a
        /// building, a sim-backed one on a placeable spot gets a MoveBuildingCommand; it is then
        /// deselected and reselected without grid updates, and on failure the grid restarts the
        /// move so it snaps back.
        /// </summary>
        public void ObjectDropped(RTSBuilderObjectUX building)
        {
            if (building != mSelectedObject)
            {
                return;
            }

            Vec2i16 buildingPos;
            building.GetGridPosition(out buildingPos);

            if (mLerpingObject == building)
            {
                mLerpingObject = null;

                building.UpdateGridPosition(true);

                building.GetGridPosition(out buildingPos);

                building.BaseModeUX.TerrainVisual.Grid.ClearCellStates();
                building.BaseModeUX.TerrainVisual.Grid.UpdateCellStates();
            }

            bool success = false;

            if (building.BaseModeUX.TerrainVisual.Grid.mMovingBuilding != null)
            {
                if(building.SimID >= 0 && TerrainVisual.Grid.IsMovingBuildingInPlaceableLocation())
                {
                    Anvil.Anvil.UxManager.ProcessBuilderCommand(new MoveBuildingCommand(building.SimID, buildingPos.ToFVector2(), RTSBuilderSim.EditorMode), null, null);
                    BFAudioManager.PlaySound("ui_building_place");
                    success = true;
                }

                SetSelectedObject(null, false, false, false);
                SetSelectedObject(building, false, false, false);

                if(!success)
                {
                    // Snap back to start!
                    TerrainVisual.Grid.StartMovingBuilding(building);
                    TerrainVisual.Grid.HighlightBuilding(building);
                }
            }

            // Only a successful move tells citizens and rebuilds road patches.
            if (success)
            {
                // Tell citizens the building has changed so they can make their own plans                                
                foreach (RTSCitizenUX citizen in mCitizens)
                {
                    citizen.OnBuildingDropped(building);
                }

                GenerateRoadPatches();
            }
        }

        /// <summary>
        /// Moves a wall segment's visual straight to the target cell, with no slide. An odd
        /// footprint width adds half a grid square on both x and z: with a width of 1 and a square
        /// size of 2, both shift by 1.
        /// </summary>
        public void WallSegmentMoved(RTSBuilderObjectUX wallSegment, Vec2i16 toGridPos)
        {
            Vector3 worldPos = TerrainVisual.GridToWorldPosition(toGridPos.x, toGridPos.y);
            if ((wallSegment.Footprint.x & 1) != 0)
            {
                //offset = visual/sim pos shifting error
                worldPos = worldPos + new Vector3(0.5f * TerrainVisual.Grid.SquareSize.x, 0.0f, 0.5f * TerrainVisual.Grid.SquareSize.y);
            }
            wallSegment.SetVisualPosition(worldPos);

            wallSegment.UpdateGridPosition();
        }

        /// <summary>
        /// Records where the selected building should go; Update slides it there. The grid
        /// highlight and gutter cells refresh, the grid starts tracking it as the moving building
        /// if it is not already, the move sound plays and every citizen is told.
        /// </summary>
        public void ObjectMoved(RTSBuilderObjectUX building, Vec2i16 toGridPos)
        {
            if (building != mSelectedObject)
            {
                return;
            }

            Vector3 worldPos = TerrainVisual.GridToWorldPosition(toGridPos.x, toGridPos.y);
            // Same half-square shift for odd footprint widths as in WallSegmentMoved.
            if ((building.Footprint.x & 1) != 0)
            {
                //offset = visual/sim pos shifting error
                worldPos = worldPos + new Vector3(0.5f * TerrainVisual.Grid.SquareSize.x, 0.0f, 0.5f * TerrainVisual.Grid.SquareSize.y);
            }

            mLerpingObject = building;
            mTargetPosition = worldPos;

            building.UpdateGridPosition();
            TerrainVisual.Grid.HighlightBuilding(building);
            TerrainVisual.Grid.ClearCellStates();   // tint projected shadows, so that player sees only the "projection non-intersecting shadows" they can potentially move the building to
            TerrainVisual.Grid.ShowGutterCells();

            if (TerrainVisual.Grid.mMovingBuilding != building)
            {
                TerrainVisual.Grid.StartMovingBuilding(building);
            }
            TerrainVisual.Grid.HighlightBuilding(building);

            BFAudioManager.PlaySound("ui_building_move");

            // Tell citizens the building has changed so they can make their own plans
            foreach (RTSCitizenUX citizen in mCitizens)
            {
                citizen.OnBuildingMoved(building);
            }
        }

        /// <summary>
        /// Destroys old UX for object and creates completely new UX from scratch 
        /// This allows for changing visuals etc, where as rotation for example is normally handled separately.
        /// </summary>
        public void ChangeBuilderUXObject(RTSBuilderObjectUX _uxObj, Action<RTSBuilderObjectUX> callback_ = null)
        {
            // Cache the old visual object and delete the gameobject in a callback after the new uxobject is ready
            RTSSimObject obj = _uxObj.SimObject;

            // Unregistered first so the new UX can register under the same instance ID.
            UnRegisterUXObject(_uxObj);

            CreateObjectFromSimObject<RTSBuilderObjectUX>(
                obj,
                (newObj) =>
                {
                    // The old UX is cleaned up only after the new one is registered, placed and
                    // made visible, and the callback runs before gatehouse corners are applied.
                    RegisterUXObject(obj, newObj);
                    newObj.UpdateGridPositionForCreation();
                    newObj.SetToSimPosition();
                    newObj.Visual.gameObject.SetActive(true);

                    // Cleanup old building no longer needed
                    _uxObj.CleanUp();

                    if (callback_ != null)
                    {
                        callback_(newObj);
                    }

                    // Gatehouse corner bits: 0x1 north, 0x4 east, 0x2 south, 0x8 west, so a value
                    // of 0x5 shows north and east.
                    if (obj.ProtoUnit.Tags[ProtoUnitTag.GateHouse])
                    {
                        GatehouseUX visuals = newObj.Visual.gameObject.GetComponent<GatehouseUX>();
                        if (visuals != null)
                        {
                            visuals.SetVisibility((obj.GatehouseCorners & 0x1) != 0, (obj.GatehouseCorners & 0x4) != 0, (obj.GatehouseCorners & 0x2) != 0, (obj.GatehouseCorners & 0x8) != 0);
                        }
                    }
                }
                );
        }
        /// <summary>
        /// Destroys old UX for object and creates completely new UX from scratch 
        /// This allows for changing visuals etc, where as rotation for example is normally handled separately.
        /// </summary>
        public void ChangeBuilderUXObjectFromOther(RTSBuilderObjectUX _uxObj, RTSBuilderObjectUX newObj)
        {
            // Cache the old visual object and delete the gameobject after the new uxobject is ready
            RTSSimObject obj = _uxObj.SimObject;

            // Synchronous variant: the new UX wraps the GameObject of newObj instead of loading a
            // prefab, and newObj itself is not registered.
            UnRegisterUXObject(_uxObj);

            RTSBuilderObjectUX newUxObj = new RTSBuilderObjectUX();
            newUxObj.Setup(obj.Proto.Id, obj.RuntimeCardReference.IsMaxLevel(), newObj.Visual.gameObject, this);
            newUxObj.SetUX(this);
            newUxObj.SetSimObject(obj);

            RegisterUXObject(obj, newUxObj);
            newUxObj.UpdateGridPositionForCreation();
            newUxObj.SetToSimPosition();

            // Cleanup old building no longer needed
            _uxObj.CleanUp();
        }
        #endregion
        #endregion

        #region Public Card functions
        public GameObject TestCard(RTSCardInstanceData cid)
        {
            return null;
        }

        public void TestClearCards()
        {
        }

        public void TestCodex()
        {
        }
        #endregion


        public void DeleteSelectedCard()
        {
            
        }

        #region Direction Arrows
        /// <summary>
        /// Creates each missing arrow from BuildingArrowPrefab, so the four are made once and
        /// reused between selections.
        /// </summary>
        void InitializeMoveArrows()
        {
            if (arrowN == null)
            {
                arrowN = Instantiate(BuildingArrowPrefab);
            }
            if (arrowE == null)
            {
                arrowE = Instantiate(BuildingArrowPrefab);
            }
            if (arrowS == null)
            {
                arrowS = Instantiate(BuildingArrowPrefab);
            }
            if (arrowW == null)
            {
                arrowW = Instantiate(BuildingArrowPrefab);
            }
        }

        /// <summary>
        /// Detaches the arrows so destroying the visual they sit on does not destroy them with it.
        /// </summary>
        void UnchildMoveArrows()
        {
            if (arrowN != null)
                arrowN.gameObject.transform.parent = null;
            if (arrowS != null)
                arrowS.gameObject.transform.parent = null;
            if (arrowE != null)
                arrowE.gameObject.transform.parent = null;
            if (arrowW != null)
                arrowW.gameObject.transform.parent = null;
        }

        /// <summary>
        /// Places the four arrows around the building and shows them. North and south sit along
        /// local x at footprint x + 3 + gutter, east and west along local z at footprint y + 3 +
        /// gutter; a 4 by 2 footprint with gutter 1 puts them at plus or minus 8 and 6. Local
        /// values are set before SetParent with worldPositionStays false, so they end up relative
        /// to the building.
        /// </summary>
        void RepositionMoveArrows(RTSBuilderObjectUX buildingUX)
        {
            Transform buildingTransform = buildingUX.Visual.gameObject.transform;

            InitializeMoveArrows();

            ProtoBuilding buildingProto = buildingUX.ProtoBuilding;
            float gutterBufferOffsetN = buildingProto.Footprint.x + 3f + buildingProto.GutterSize;
            float gutterBufferOffsetW = buildingProto.Footprint.y + 3f + buildingProto.GutterSize;

            // N
            arrowN.gameObject.transform.localEulerAngles = new Vector3(90f, 270f, 0f);
            arrowN.gameObject.transform.localPosition = new Vector3(gutterBufferOffsetN, 0.16f, 0f);
            arrowN.gameObject.transform.SetParent(buildingTransform.transform, false);

            // E
            arrowE.gameObject.transform.localEulerAngles = new Vector3(90f, 0f, 0f);
            arrowE.gameObject.transform.localPosition = new Vector3(0f, 0.16f, -gutterBufferOffsetW);
            arrowE.gameObject.transform.SetParent(buildingTransform.transform, false);

            // S
            arrowS.gameObject.transform.localEulerAngles = new Vector3(90f, 90f, 0f);
            arrowS.gameObject.transform.localPosition = new Vector3(-gutterBufferOffsetN, 0.16f, 0f);
            arrowS.gameObject.transform.SetParent(buildingTransform.transform, false);

            // W
            arrowW.gameObject.transform.localEulerAngles = new Vector3(90f, 180f, 0f);
            arrowW.gameObject.transform.localPosition = new Vector3(0f, 0.16f, gutterBufferOffsetW);
            arrowW.gameObject.transform.SetParent(buildingTransform.transform, false);

            ToggleMoveArrows(true);
        }

        public void ToggleMoveArrows(bool active)
        {
            if (arrowN != null)
            {
                arrowN.SetActive(active);
            }

            if (arrowE != null)
            {
                arrowE.SetActive(active);
            }

            if (arrowS != null)
            {
                arrowS.SetActive(active);
            }

            if (arrowW != null)
            {
                arrowW.SetActive(active);
            }
        }

        /// <summary>
        /// Assigning through .material gives each arrow its own material instance in Unity, so the
        /// colour change affects only that arrow.
        /// </summary>
        public void SetMoveArrowColor(Color col)
        {
            if (arrowN != null)
            {
                arrowN.GetComponent<MeshRenderer>().material.color = col;
            }

            if (arrowE != null)
            {
                arrowE.GetComponent<MeshRenderer>().material.color = col;
            }

            if (arrowS != null)
            {
                arrowS.GetComponent<MeshRenderer>().material.color = col;
            }

            if (arrowW != null)
            {
                arrowW.GetComponent<MeshRenderer>().material.color = col;
            }
        }
        #endregion


        /// <summary>
        /// Central selection change. The previous object is deselected first. A press on a building
        /// holding a card opens the card inspector and returns before mSelectedObject changes.
        /// Otherwise the object is stored, given a scale-in or selected look, and gets move arrows
        /// and grid tracking when movable or not yet built. Outside editor mode it fires the
        /// selection quest event and opens the fitting follow-up. A null selection hides arrows,
        /// stops grid tracking and clears wall selection.
        /// </summary>
        public void SetSelectedObject(RTSBuilderObjectUX builderObject, bool snapBack = false, bool useGems = false, bool updateGrid = true, bool fromBuild = false)
        {
            if (mSelectedObject != null && mSelectedObject != builderObject) // deselect on the last selected object!
            {
                mSelectedObject.Moving = false;

                if (mSelectedObject.Visual != null)
                    mSelectedObject.Visual.OnObjectDeselected();
            }

            RTSBuildInput info = this.InputHandler as RTSBuildInput;

            // Check for cards stored in buildings
            if (builderObject != null &&
                builderObject.ProtoUnit != null &&
                RTSBuilderSim.EditorMode == false && this.TerrainVisual.ActiveCameraControl.IsPanning == false &&
                builderObject.CardIdx != -1 &&
                info != null && info.PointerDown == true && info.CanClick == true)
            {
                // Reached only for a real press that can click, outside editor mode and while the
                // camera is not panning; in build mode the inspector's button removes the card
                // from its building.
                RTSCardInstanceData cardInstance = Anvil.Anvil.BuilderSim.CardManager.GetInstance(builderObject.CardIdx);

                InspectCardDialog.SetupState state = new InspectCardDialog.SetupState
                {
                    CardInstance = cardInstance,
                    SourceObj = builderObject.Visual.gameObject,
                    SourceCamera = this.TerrainVisual.ActiveCamera
                };

                if (true == this.mBuilderSim.InBuildMode)
                {
                    state.ClickCallback = () => { RemoveBuilding(cardInstance); };
                }

                UIManager.Instance.PushDialog<InspectCardDialog>(state);
                return;
            }

            mSelectedObject = builderObject;
            
            // Fresh placements scale in from 0.05 to their original scale over one second with an
            // elastic ease.
            if (fromBuild == true && mSelectedObject != null)
            {
                Vector3 scaler = mSelectedObject.Visual.gameObject.transform.localScale;
                mSelectedObject.Visual.gameObject.transform.localScale = new Vector3(0.05f, 0.05f, 0.05f);
                LeanTween.scale(mSelectedObject.Visual.gameObject, scaler, 1.0f).setEase(LeanTweenType.easeOutElastic);
            }
            else if (mSelectedObject != null && mSelectedObject.Visual != null)
            {
                // Sandbox spawners, foundations and families containing pandora, chest_slot,
                // training_ground or battle_portal do not get the selected look.
                if (false == mSelectedObject.ProtoUnit.Tags[ProtoUnitTag.SandboxSpawner])
                {
                    if ((false == mSelectedObject.ProtoBuilding.Family.Contains("pandora")) &&
                        (false == mSelectedObject.ProtoBuilding.Family.Contains("chest_slot")) &&
                        (false == mSelectedObject.ProtoBuilding.Family.Contains("training_ground")) &&
                        (false == mSelectedObject.ProtoBuilding.Family.Contains("battle_portal")) &&
                        (false == mSelectedObject.ProtoBuilding.IsFoundation))
                    {
                                mSelectedObject.Visual.OnObjectSelected();
                    }
                }
            }

            if (builderObject != null)
            {
                if (mSelectedObject.ProtoUnit.Tags[ProtoUnitTag.Wall])
                {
                    if (info != null)
                        info.SelectSingleWall(builderObject);
                }
                else
                {
                    if (info != null)
                        info.ClearWallSelection();
                }

                RTSBuilderObject simObj = builderObject.SimObject as RTSBuilderObject;

                // In editor mode the grid first snaps any moving building back before a new move
                // can start.
                if (updateGrid && EditorMode)
                {
                    TerrainVisual.Grid.StopMovingBuilding(true); // Pass true to snap the moving building back to its original position.
                }

                // Movable path: previews with no sim object, either editor flag, or a movable
                // building that is not clearable.
                if (simObj == null || RTSBuilderSim.EditorMode || this.EditorMode == true || (simObj.IsClearable == false && simObj.IsMovable))
                {
                    if (builderObject == null || builderObject.Visual != null)
                    {
                        RepositionMoveArrows(builderObject);

                        // Grid tracking starts only when updateGrid is true; previews with no sim
                        // object are also highlighted.
                        if (simObj == null || simObj.IsMovable || RTSSession.SandboxMode)
                        {
                            if (null != simObj)
                            {
                                if (updateGrid)
                                {
                                    TerrainVisual.Grid.StartMovingBuilding(builderObject);
                                }
                            }
                            else
                            {
                                if (updateGrid)
                                {
                                    TerrainVisual.Grid.HighlightBuilding(builderObject);
                                    TerrainVisual.Grid.StartMovingBuilding(builderObject);
                                }
                            }
                        }
                        //Always show hud if town hall, ignore if you're in editor mode.
                        if ((!RTSBuilderSim.EditorMode && !EditorMode && !RTSSession.SandboxMode) || (true == builderObject.ProtoBuilding.Family.Contains("wall") && null == builderObject.SimObject))
                        {
                            // Confirm/cancel shows outside every editor and sandbox mode, and also
                            // for a wall preview with no sim object.
                            this.BuilderOverlay.ShowBuildingConfirmCancel(builderObject, useGems);
                        }
                    }
                }
                else
                {
                    // Chest slots return here, before the arrows are hidden and before the quest
                    // event.
                    if (simObj.ProtoBuilding.Family.Contains("chest_slot"))
                    {
                        return;
                    }

                    if (info != null)
                        info.ClearWallSelection();

                    ToggleMoveArrows(false);
                }

                if (!RTSBuilderSim.EditorMode)
                {
                    if (simObj != null)
                    {
                        // Quest event "bldgSelect" carries the family and prototype name.
                        QuestManager.FireEvent(new EventDescription("bldgSelect", simObj.ProtoBuilding.Family, simObj.ProtoBuilding.Name, string.Empty));
                    }

                    if (simObj == null)
                    {
                        TerrainVisual.ActiveCameraControl.PanToBuilding(builderObject, 0.5f);

                        // EVVONEX-4776
                        this.BuilderOverlay.ShowBuildingConfirmCancel(builderObject, useGems);
                    }
                    else if (mSelectedObject.ProtoBuilding.Family.Contains("pandora") ||
                         mSelectedObject.ProtoBuilding.Family.Contains("training_ground") ||
                        (null != builderObject && null != builderObject.SimObject && mSelectedObject.ProtoBuilding.Family.Contains("battle_portal")) ||
                        mSelectedObject.ProtoBuilding.IsFoundation)
                    {
                        // Pandora, training ground, built battle portal and foundation picks turn
                        // the arrows green in editor mode; only foundations go further.
                        if(EditorMode)
                        {
                            SetMoveArrowColor(Color.green);
                        }
                        if (builderObject.Building.ProtoBuilding.IsFoundation)
                        {
                            //Attempt to build the card from the active place card overlay (back compat)
                            PlaceCardOverlay card = UIManager.Instance.GetTopDialog<PlaceCardOverlay>();
                            // A card picked in the top PlaceCardOverlay is placed on this
                            // foundation if the command allows it; the overlay refreshes, the
                            // foundation is deselected, and before IsFTUEComplete the overlay
                            // closes. Two known refusal reasons show a red fly-off and the error
                            // sound; other reasons show nothing.
                            if (card != null && card.SelectedCard != null)
                            {
                                PlaceCardOnFoundationCommand cmd = new PlaceCardOnFoundationCommand(mSelectedObject.SimID, card.SelectedCard.CardIndex);
                                List<string> reasons = new List<string>();
                                if (cmd.CanExecute(Anvil.Anvil.BuilderSim, reasons))
                                {
                                    Anvil.Anvil.UxManager.ProcessBuilderCommand(cmd, null, null);
                                    card.SetupBuildingCards(null, null);

                                    SetSelectedObject(null);

                                    if (!mBuilderSim.QuestManager.IsFTUEComplete && UIManager.Instance.IsDialogOnStack<PlaceCardOverlay>())
                                    {
                                        UIManager.Instance.GetTopDialog<PlaceCardOverlay>().OnExitButtonClicked();
                                    }
                                }
                                else
                                {
                                    if (reasons.Contains("Will put town over star limit") == true)
                                    {
                                        UIManager.FlyOffInstance.PushFlyOff(card.gameObject, new FlyOff.FlyOffObject() { type = FlyOff.FlyOffType.textonly, color = Color.red, text = "Would exceed star limit", distanceToFly = Screen.height / 8, worldObject = mSelectedObject });
                                        BFAudioManager.PlaySound("ui_error");
                                    }
                                    else if (reasons.Contains("Gatehouses can only be placed next to a wall") == true)
                                    {
                                        UIManager.FlyOffInstance.PushFlyOff(card.gameObject, new FlyOff.FlyOffObject() { type = FlyOff.FlyOffType.textonly, color = Color.red, text = "Can only place gatehouses next to walls", distanceToFly = Screen.height / 8, worldObject = mSelectedObject });
                                        BFAudioManager.PlaySound("ui_error");
                                    }
                                }
                            }
                        }
                    }
                    //Hack, but we have to check if its tagged as a headquarter to show the switch god dialog
                    else if (((ProtoUnit)mSelectedObject.ProtoBuilding.UnitProtoId.Proto).Tags[ProtoUnitTag.Headquarters])
                    {
                        // Opens the god dialog unless it is already on the stack, then clears the
                        // selection by calling this method with null.
                        if (!UIManager.Instance.IsDialogOnStack<ChangeGodDialog>())
                        {
                            UIManager.Instance.PushDialog<ChangeGodDialog>();
                        }

                        SetSelectedObject(null);
                    }
                    else if (simObj.IsExpansionBlocker == false)
                    {
                        // The building UI opens only once the press has ended and when the card
                        // inspector is not on top.
                        if (false == InputHandler.PointerDown && false == UIManager.Instance.IsDialogOnTop<InspectCardDialog>())
                        {
                            RTSBaseModeUX.SetupUX(builderObject);
                        }

                        SetMoveArrowColor(Color.green);
                    }
                    else if (simObj.IsExpansionBlocker)
                    {
                        // Any of the three listed errors cancels the expansion in the placement
                        // overlay; any other result hands the blocker to the overlay to start
                        // clearing.
                        ClearExpansionCommand cmd = new ClearExpansionCommand(builderObject.SimID);
                        List<string> errors = new List<string>();
                        cmd.CanExecute(Anvil.Anvil.BuilderSim, errors);

                        if (errors.Contains("You must clear adjacent expansions first") == true || errors.Contains("Upgrade your headquarters to clear") == true || errors.Contains("Max Expansions cleared.") == true)
                        {
                            PlaceCardOverlay card = UIManager.Instance.GetTopDialog<PlaceCardOverlay>();
                            if (card != null)
                            {
                                card.CancelExpansion(true);
                            }
                        }
                        else
                        {
                            PlaceCardOverlay card = UIManager.Instance.GetTopDialog<PlaceCardOverlay>();
                            if (card != null)
                            {
                                card.ClickExpansion(builderObject);
                            }
                        }

                    }
                }
            }
            else
            {


                ToggleMoveArrows(false);

                // snapBack decides whether the moving building returns to its start; this only
                // happens in editor mode.
                if (updateGrid && EditorMode)
                {
                    TerrainVisual.Grid.StopMovingBuilding(snapBack);
                }

                if (info != null)
                    info.ClearWallSelection();
            }

            // Any null selection also cancels the expansion state of an open PlaceCardOverlay.
            if (builderObject == null)
            {
                // If we've clicked something off the grid, forget the expanded state.
                PlaceCardOverlay card = UIManager.Instance.GetTopDialog<PlaceCardOverlay>();
                if (card != null)
                {
                    card.CancelExpansion(!EditWalls);
                }
            }
        }

        /// <summary>
        /// Removes a card from the town: wall cards through RemoveWallCardCommand, others by taking
        /// the card off its building's foundation. The selection is cleared before that command so
        /// it does not point at a building about to change.
        /// </summary>
        void RemoveBuilding(RTSCardInstanceData _card)
        {
            ProtoBuilding building = _card.GetAssociatedProtoBuilding();

            bool isWall = building.IsWall;

            if (isWall)
            {
                RemoveWallCardCommand cmd = new RemoveWallCardCommand(_card.mInventoryIdx);
                if (cmd.CanExecute(Anvil.Anvil.BuilderSim, null))
                {
                    Anvil.Anvil.UxManager.ProcessBuilderCommand(cmd, null, null);

                    if (UIManager.Instance.IsDialogOnTop<PlaceCardOverlay>())
                    {
                        UIManager.Instance.GetTopDialog<PlaceCardOverlay>().RemoveWall();
                    }
                }
            }
            else
            {
                RTSBuilderObject bldg = Anvil.Anvil.BuilderSim.InstanceTable.GetBuildingByInstanceID(_card.mAssociatedInstanceId);
                DebugUtils.Assert(bldg != null, "builder object null");
                if (bldg != null)
                {
                    RemoveCardFromFoundationCommand cmd = new RemoveCardFromFoundationCommand(bldg.InstanceID);
                    if (cmd.CanExecute(Anvil.Anvil.BuilderSim, null))
                    {
                        ((RTSBuildModeUX)Anvil.Anvil.ActiveUX).SetSelectedObject(null, false);
                        Anvil.Anvil.UxManager.ProcessBuilderCommand(cmd, null, null);

                        if (UIManager.Instance.IsDialogOnTop<PlaceCardOverlay>())
                        {
                            UIManager.Instance.GetTopDialog<PlaceCardOverlay>().SetupBuildingCards(null, null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Toggles every foundation visual and sets the sim's InBuildMode to the same value, which
        /// SetSelectedObject reads to offer card removal; an expansion pass follows.
        /// </summary>
        public void SetFoundationVisibility(bool visible)
        {
            foreach (KeyValuePair<int, RTSBaseObjectUX> obj in SimIDToUnityMap)
            {
                RTSBuilderObjectUX uxObj = obj.Value as RTSBuilderObjectUX;

                if (uxObj == null || uxObj.ProtoBuilding == null)
                    continue;

                if (uxObj.ProtoBuilding.IsFoundation == true)
                {
                    uxObj.Visual.gameObject.SetActive(visible);
                }
            }
            mBuilderSim.InBuildMode = visible;

            UpdateExpansions();
        }

        /// <summary>
        /// Activates the first child of each foundation whose prototype name contains "wall".
        /// </summary>
        public void SetWallFoundationVisibility(bool visible)
        {
            foreach (KeyValuePair<int, RTSBaseObjectUX> obj in SimIDToUnityMap)
            {
                RTSBuilderObjectUX uxObj = obj.Value as RTSBuilderObjectUX;

                if (uxObj == null || uxObj.ProtoBuilding == null)
                    continue;

                if (uxObj.ProtoBuilding.IsFoundation == true && uxObj.ProtoBuilding.Name.Contains("wall") == true)
                {
                    Transform wall = uxObj.Visual.gameObject.transform.GetChild(0);
                    if (wall != null)
                    {
                        wall.gameObject.SetActive(true);
                    }
                }
            }
        }

        /// <summary>
        /// True for a preview being placed, a building whose prototype is Movable, or either editor
        /// flag.
        /// </summary>
        bool CanMove(RTSBuilderObjectUX builderObject)
        {
            return builderObject != null && (IsPlacing(builderObject) || ((ProtoBuilding)builderObject.SimObject.Proto).Movable || RTSBuilderSim.EditorMode || this.EditorMode);
        }

        /// <summary>
        /// Treats a sim object with no BuilderSim as a preview not yet in the town.
        /// </summary>
        bool IsPlacing(RTSBuilderObjectUX builderObject)
        {
            return builderObject != null && ((RTSBuilderObject)builderObject.SimObject).BuilderSim == null;
        }

        void MoveUXObjectToSimPosition(RTSBaseObjectUX uxObject)
        {
            uxObject.SetToSimPosition();
        }

        /// <summary>
        /// True when the sim's player BFID equals the session's.
        /// </summary>
        public bool PlayerOwned
        {
            get
            {
                return mBuilderSim.Player.BFID == Anvil.Anvil.Session.BFID;
            }
        }

        /// <summary>
        /// Cleans up available citizens and resets the count so Update creates them again, then
        /// cleans up guild squad and defender troops and empties their collections so UpdateTroopUX
        /// can rebuild the defenders.
        /// </summary>
        public void ClearAmbientUnits()
        {
            for (int i = 0; i < mAvailableCitizens.Count; i++)
            {
                mAvailableCitizens[i].CleanUp();
            }
            mAvailableCitizens.Clear();
            mTotalCitizens = 0;

            foreach (KeyValuePair<int, List<RTSBuilderTroopUX>> spawn in mDefenderTroops)
            {
                for (int i = 0; i < spawn.Value.Count; i++)
                {
                    spawn.Value[i].CleanUp();
                }

                spawn.Value.Clear();
            }
            
            for (int i = 0; i < mGuildSquadUX.Count; i++)
            {
                mGuildSquadUX[i].CleanUp();
            }

            mGuildSquadUX.Clear();

            foreach (KeyValuePair<int, List<RTSBuilderTroopUX>> dTroop in mDefenderTroops)
            {
                for(int i = 0; i < dTroop.Value.Count; i ++)
                {
                    dTroop.Value[i].CleanUp();
                }
            }
            mDefenderTroops.Clear();
        }

        public void DebugToggleTrainedUnits()
        {
        }

        public void DebugToggleExpansions()
        {
            // This will only toggle things that are actually here. UpdateExpansions needs to be called to re-add available expansions.
            for (int i = 0; i < mBuilderSim.Buildings.Count; ++i)
            {
                RTSBuilderObject obj = mBuilderSim.Buildings[i];
                RTSBaseObjectUX uxObjBase = null;
                if (!obj.IsExpansionBlocker)
                {
                    continue;
                }
                if (!SimIDToUnityMap.TryGetValue(obj.InstanceID, out uxObjBase))
                {
                    continue;
                }

                // Flips the active state of the GameObject holding each blocker's expansion
                // controller.
                ExpansionVisualController visuals = uxObjBase.Visual.GetComponent<ExpansionVisualController>();
                if (visuals != null)
                {
                    visuals.gameObject.SetActive(!visuals.gameObject.activeSelf);
                }

            }

        }

        /// <summary>
        /// Updates the controller of every expansion blocker that has registered UX, then clears
        /// the request flag.
        /// </summary>
        public void UpdateExpansionsInternal()
        {
            // Find an expansion mark
            for (int i = 0; i < mBuilderSim.Buildings.Count; ++i)
            {
                RTSBuilderObject obj = mBuilderSim.Buildings[i];
                RTSBaseObjectUX uxObjBase = null;
                if (!obj.IsExpansionBlocker)
                {
                    continue;
                }
                if (!SimIDToUnityMap.TryGetValue(obj.InstanceID, out uxObjBase))
                {
                    continue;
                }

                ExpansionVisualController visuals = uxObjBase.Visual.GetComponent<ExpansionVisualController>();
                if (visuals != null)
                {
                    visuals.UpdateExpansion(mSimulation);
                }
            }

            DoUpdateExpansions = false;
        }

        /// <summary>
        /// Defers the work to the next Update.
        /// </summary>
        public void UpdateExpansions()
        {
            DoUpdateExpansions = true;
        }
        #region Walls

        public void OnSelectMoreWalls()
        {
            ToggleMoveArrows(false);
        }

        /// <summary>
        /// Picks the visual for one wall from its neighbours. A side counts as connected when the
        /// footprint-sized area next to it holds exactly one object, a wall aligned one footprint
        /// away. Straight runs cycle through center, post and plain pieces; ends, corners and
        /// junctions use the center piece with per-side visibility. A swap is queued only when
        /// prefab or rotation changed; otherwise only side visibility is updated.
        /// </summary>
        private void UpdateWallPiece(RTSBuilderObject wall, bool finalize = true)
        {
            Vec2i16 footprint = wall.ProtoBuilding.Footprint;
            bool up = false;
            bool left = false;
            bool right = false;
            bool down = false;
            List<RTSSimObject> result;

            if (!SimIDToUnityMap.ContainsKey(wall.InstanceID))
                return;

            #region Find adjacent walls

            result = this.mBuilderSim.Grid.GetObjectInCellsFromFootprint(wall.Position.x.ToInt(), wall.Position.y.ToInt() + wall.ProtoBuilding.Footprint.y, footprint.ToFVector2());

            if (result.Count == 1 && result[0].IsWall && result[0].Position.x == wall.Position.x && result[0].Position.y.ToInt() == wall.Position.y.ToInt() + wall.ProtoBuilding.Footprint.y)
            {
                up = true;
            }

            result = this.mBuilderSim.Grid.GetObjectInCellsFromFootprint(wall.Position.x.ToInt() - footprint.x, wall.Position.y.ToInt(), footprint.ToFVector2());

            if (result.Count == 1 && result[0].IsWall && result[0].Position.x == wall.Position.x - footprint.x && result[0].Position.y == wall.Position.y.ToInt())
            {
                left = true;
            }

            result = this.mBuilderSim.Grid.GetObjectInCellsFromFootprint(wall.Position.x.ToInt() + wall.ProtoBuilding.Footprint.x, wall.Position.y.ToInt(), footprint.ToFVector2());

            if (result.Count == 1 && result[0].IsWall && result[0].Position.x == wall.Position.x + wall.ProtoBuilding.Footprint.x && result[0].Position.y.ToInt() == wall.Position.y.ToInt())
            {
                right = true;
            }

            result = this.mBuilderSim.Grid.GetObjectInCellsFromFootprint(wall.Position.x.ToInt(), wall.Position.y.ToInt() - footprint.y, footprint.ToFVector2());

            if (result.Count == 1 && result[0].IsWall && result[0].Position.x == wall.Position.x && result[0].Position.y.ToInt() == wall.Position.y.ToInt() - footprint.y)
            {
                down = true;
            }
            #endregion

            // Determine which node to display
            string prefab = string.Empty;

            RTSBuilderObjectUX ux = SimIDToUnityMap[wall.InstanceID] as RTSBuilderObjectUX;

            int rotation = 0;
            bool hasRotation = false;

            // Half the wall cycle length P = ExpansionSpacing + WallSpacing, rounded down by
            // integer division.
            int halfWallSpacing = (RTSWallBuilder.ExpansionSpacing + RTSWallBuilder.WallSpacing) / 2;

            // A vertical run uses (y - 3) mod P: 0 picks the center piece, P/2 the post and any
            // other value the plain wall, all turned 90 degrees. With P = 10, y 13 gives center, y
            // 18 post and y 15 plain.
            if (up == true && down == true && left == false && right == false)
            {
                int wallNub = (wall.Position.y.ToInt() - 3) % (RTSWallBuilder.ExpansionSpacing + RTSWallBuilder.WallSpacing);
                if (wallNub == 0)
                {
                    prefab = ux.ProtoBuildingUx.WallCenterPrefab;
                    hasRotation = true;
                }
                else if (wallNub == halfWallSpacing)
                {
                    prefab = ux.ProtoBuildingUx.WallPostPrefab;
                }
                else
                {
                    prefab = ux.ProtoBuildingUx.WallPrefab;
                }

                rotation = 90;
            }
            else if (right == true && left == true && up == false && down == false)
            {
                // A horizontal run does the same with (x + 2) mod P and no rotation.
                int wallNub = (wall.Position.x.ToInt() + 2) % (RTSWallBuilder.ExpansionSpacing + RTSWallBuilder.WallSpacing);
                if (wallNub == 0)
                {
                    prefab = ux.ProtoBuildingUx.WallCenterPrefab;
                    hasRotation = true;
                }
                else if (wallNub == halfWallSpacing)
                {
                    prefab = ux.ProtoBuildingUx.WallPostPrefab;
                }
                else
                {
                    prefab = ux.ProtoBuildingUx.WallPrefab;
                }

                rotation = 0;
            }
            else
            {
                prefab = ux.ProtoBuildingUx.WallCenterPrefab;
                hasRotation = true;
            }

            // The stored hash of prefab name plus rotation detects a change; string hashes stay
            // stable within one run of the process.
            if (ux.WallsPrefabHash != (prefab.GetHashCode() + rotation))
            {
                ux.WallsPrefabHash = prefab.GetHashCode() + rotation;
                List<SpawnWallData> ar;

                if (mSpawnWallDict.ContainsKey(prefab))
                {
                    ar = mSpawnWallDict[prefab];
                }
                else
                {
                    ar = new List<SpawnWallData>();
                    mSpawnWallDict.Add(prefab, ar);
                }

                SpawnWallData wallData;
                wallData = new SpawnWallData();
                wallData.rotation = rotation;
                wallData.obj = ux;

                // Only the center piece carries side flags. Under a 90 degree turn the sides are
                // remapped: north takes the left neighbour, west the lower, south the right and
                // east the upper.
                if (hasRotation == true)
                {
                    if (rotation == 90f)
                    {
                        wallData.North = left;
                        wallData.West = down;
                        wallData.South = right;
                        wallData.East = up;
                    }
                    else
                    {
                        wallData.North = up;
                        wallData.West = left;
                        wallData.South = down;
                        wallData.East = right;
                    }
                }

                ar.Add(wallData);

                // A single update loads at once; UpdateWallPieces passes false to batch all walls
                // into one load per prefab.
                if (finalize == true)
                {
                    UpdateWallPiecesComplete();
                }
            }
            else
            {
                WallSegmentUX segments = ux.Visual.gameObject.GetComponent<WallSegmentUX>();
                if (segments != null)
                {
                    segments.SetVisibility(up, right, down, left);
                }
            }
        }

        /// <summary>
        /// One queued visual swap: the wall's UX, its y rotation in degrees and which sides
        /// connect.
        /// </summary>
        private struct SpawnWallData
        {
            public float rotation;
            public RTSBuilderObjectUX obj;
            public bool North;
            public bool East;
            public bool South;
            public bool West;
        }

        /// <summary>
        /// Queued swaps grouped by prefab name, so each prefab is loaded once per batch.
        /// </summary>
        private Dictionary<string, List<SpawnWallData>> mSpawnWallDict = new Dictionary<string, List<SpawnWallData>>();

        public void UpdateWallPiecesStart()
        {
            mSpawnWallDict.Clear();
        }

        /// <summary>
        /// Loads each queued prefab and, in its callback, replaces the visual of every wall in that
        /// group. The dictionary is cleared right after the loads are issued; each callback keeps
        /// its own list, so clearing does not affect pending swaps.
        /// </summary>
        public void UpdateWallPiecesComplete()
        {
            foreach (KeyValuePair<string, List<SpawnWallData>> pair in mSpawnWallDict)
            {
                string prefabName = pair.Key;
                List<SpawnWallData> spawns = pair.Value;

                UxManager.BuildingAssetCache.LoadAsset<GameObject>(prefabName, this, (GameObject asset) =>
                {
                    if (asset == null)
                    {
                        BFDebug.Assert(prefabName + " failed to load");
                        return;
                    }

                    foreach (SpawnWallData spawn in spawns)
                    {
                        RTSBuilderObjectUX wallUX = spawn.obj;

                        // Keep the move arrows if they are attached to the visual being replaced
                        bool arrowsAttached = arrowN != null && arrowN.transform.parent == wallUX.Visual.gameObject.transform;
                        if (arrowsAttached)
                        {
                            UnchildMoveArrows();
                        }

                        if (wallUX != null && wallUX.Visual != null)
                        {
                            // The old visual is destroyed and a new one instantiated, parented,
                            // moved to its sim position and turned; arrows that sat on the old
                            // visual are put back on the new one.
                            Destroy(wallUX.Visual.gameObject);
                        }

                        GameObject visual = Instantiate(asset);
                        wallUX.InitializeVisual(visual);
                        wallUX.SetParent(TerrainVisual.BuildingsParent);
                        wallUX.SetToSimPosition();

                        if (arrowsAttached)
                        {
                            RepositionMoveArrows(wallUX);
                        }

                        wallUX.Visual.transform.rotation = Quaternion.Euler(0f, spawn.rotation, 0f);

                        if (spawn.North || spawn.East || spawn.South || spawn.West)
                        {
                            WallSegmentUX segments = wallUX.Visual.gameObject.GetComponent<WallSegmentUX>();
                            if (segments != null)
                            {
                                segments.SetVisibility(spawn.North, spawn.West, spawn.South, spawn.East);
                            }
                        }
                    }
                });
            }

            mSpawnWallDict.Clear();
        }

        /// <summary>
        /// Rebuilds all wall visuals as one batch, then refreshes gatehouse corner visibility from
        /// the sim's corner bits.
        /// </summary>
        public void UpdateWallPieces()
        {
            List<RTSBuilderObject> wallList = mBuilderSim.GetBuildingsWithFamily("wall");

            UpdateWallPiecesStart();
            for (int i = 0; i < wallList.Count; i++)
            {
                RTSBuilderObject wall = wallList[i];

                UpdateWallPiece(wall, false);
            }
            UpdateWallPiecesComplete();

            foreach (KeyValuePair<int, RTSBaseObjectUX> obj in SimIDToUnityMap)
            {
                RTSBuilderObjectUX uxObj = obj.Value as RTSBuilderObjectUX;
                RTSBuilderObject simObj = uxObj.Building;
                if (simObj != null)
                {
                    if (simObj.ProtoUnit.Tags[ProtoUnitTag.GateHouse])
                    {
                        GatehouseUX visuals = uxObj.Visual.gameObject.GetComponent<GatehouseUX>();
                        if (visuals != null)
                        {
                            visuals.SetVisibility(
                                (simObj.GatehouseCorners & 0x1) != 0, // N
                                (simObj.GatehouseCorners & 0x4) != 0, // E
                                (simObj.GatehouseCorners & 0x2) != 0, // S
                                (simObj.GatehouseCorners & 0x8) != 0); //W
                        }
                    }
                }
            }
        }
        #endregion // Walls
        #region Music
        /// <summary>
        /// Tracks whether a track is playing and restarts the builder music when nothing plays, the
        /// world map is not open and builder music is not suppressed.
        /// </summary>
        public override void UpdateMusicTimers()
        {
            if (false == MusicPaused)
                base.UpdateMusicTimers();

            if (sCurrentMusic != null && sCurrentMusic.isActiveAndEnabled && sCurrentMusic.IsPlaying())
                sMusicTrackPlaying = true;
            else
                sMusicTrackPlaying = false;

            if (false == sMusicTrackPlaying && false == UIManager.Instance.IsDialogOnStack<WorldMapDialog>() && false == SuppressBuilderMusic)
            {
                // If we have no current music, kick off the town song.
                StartMusic(MusicState.Builder);
            }
        }
        #endregion
        #region Cleanup

        /// <summary>
        /// Sends the PVP state update if allowed, clears ambient units and marching state, resets
        /// music flags, runs the base cleanup, stops the room ambient loop and hides the quest
        /// toaster.
        /// </summary>
        public override void Cleanup()
        {
            UpdatePVPStateCommand cmd = new UpdatePVPStateCommand();
            if (cmd.CanExecute(mBuilderSim, null))
            {
                Anvil.Anvil.UxManager.ProcessBuilderCommand(cmd, null, null);
            }

            ClearAmbientUnits();
            TroopsMarchingLeaders.Clear();
            TroopsMarchingDelayed.Clear();

            MusicPaused = false;
            sMusicTrackPlaying = false;

            base.Cleanup();

            if (mRoomAmbientSound != null)
            {
                BFAudioManager.StopSound(mRoomAmbientSound);
            }

            mRoomAmbientSound = null;
            UseRoomAmbientSounds = false;

            if (UIManager.Instance.QuestToasterInstance != null)
            {
                UIManager.Instance.QuestToasterInstance.ForceHide();
            }
        }



        #region Editor Methods
        public void SetEditing(bool value)
        {
            if (TerrainVisual != null && TerrainVisual.Grid != null)
            {
                TerrainVisual.Grid.SetEditing(value);
            }
        }
        #endregion
        #endregion
        #region Anvil sim events

        /// <summary>
        /// Unknown instance IDs are ignored.
        /// </summary>
        public void PlaceObject(RTSBuilderSimEvent simEvent, bool select)
        {
            RTSSimObject obj = mBuilderSim.InstanceTable.GetSimObjectByInstanceID(simEvent.InstanceID);
            if (obj != null)
            {
                PlaceSimObject(obj, select);
            }
        }

        /// <summary>
        /// Guards against a second UX for one ID: the same sim object twice, or a different object
        /// reusing an ID, both log and keep the existing UX. Creation is asynchronous; its callback
        /// finishes setup and requests an expansion pass.
        /// </summary>
        public void PlaceSimObject(RTSSimObject simObject, bool select)
        {
            RTSBaseObjectUX existingUX;

            if (SimIDToUnityMap.TryGetValue(simObject.InstanceID, out existingUX))
            {
                if (existingUX.SimObject == simObject)
                {
                    Debug.LogWarningFormat("Attempted to create a second UX Object for {0}", simObject);
                }
                else
                {
                    Debug.LogWarningFormat("Attempted to create a UX for a sim object using a pre-existing ID! existing={0}, desired={1}", existingUX, simObject);
                }

                return;
            }

            this.CreateObjectFromSimObject<RTSBuilderObjectUX>(simObject, (uxObject) =>
                {
                    PostObjectCreate(uxObject, simObject, select);

                    UpdateExpansions();
                });
        }

        /// <summary>
        /// Contains common functionality for loading or direct placing.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="simObject"></param>
        /// <param name="select"></param>
        void PostObjectCreate(RTSBuilderObjectUX obj, RTSSimObject simObject, bool select)
        {
            // The object was removed from the sim between processing frames.
            if (!mSimulation.InstanceTable.Contains(simObject.InstanceID))
            {
                Destroy(obj.Visual.gameObject);
                return;
            }

            RegisterUXObject(simObject, obj);

            obj.UpdateGridPositionForCreation();
            Vector3 visualPosition = obj.GetVisualPosition();
            // mLastPos starts one unit off on each axis from the visual position read before
            // placement, so it cannot equal that position.
            obj.mLastPos = visualPosition + Vector3.one;
            obj.SetToSimPosition();

            // Expansion blockers get a controller that is set up now and updated again two seconds
            // later; walls pick their piece at once.
            if (simObject.IsExpansionBlocker == true)
            {
                ExpansionVisualController controller = obj.Visual.gameObject.AddComponent<ExpansionVisualController>();
                controller.ObjectUX = obj;
                controller.PostCreate();
                mTimers.DelayedCall(2.0f, (f) =>
                {
                    controller.UpdateExpansion(mSimulation);
                });
            }
            else if (simObject.IsWall == true)
            {
                RTSBuilderObject wall = simObject as RTSBuilderObject;
                if (wall != null)
                {
                    UpdateWallPiece(wall);
                }
            }

            if (simObject.ProtoUnit.Tags[ProtoUnitTag.GateHouse])
            {
                GatehouseUX visuals = obj.Visual.gameObject.GetComponent<GatehouseUX>();
                if (visuals != null)
                {
                    visuals.SetVisibility(
                        (simObject.GatehouseCorners & 0x1) != 0, // N
                        (simObject.GatehouseCorners & 0x4) != 0, // E
                        (simObject.GatehouseCorners & 0x2) != 0, // S
                        (simObject.GatehouseCorners & 0x8) != 0); //W
                }
            }

            if (select == true)
            {
                SetSelectedObject(obj);
            }
        }

        /// <summary>
        /// Deselects first, so the selection never keeps a cleaned-up UX; then cleans up,
        /// unregisters and refreshes grid cell states. An ID without UX changes nothing beyond that
        /// deselect.
        /// </summary>
        public void RemoveObject(int instanceID)
        {
            if (mSelectedObject != null && mSelectedObject.SimID == instanceID)
            {
                SetSelectedObject(null);
            }

            RTSBuilderObjectUX building = GetBuildingByInstanceID(instanceID);
            if (building != null)
            {
                building.CleanUp();

                SimIDToUnityMap.Remove(instanceID);

                TerrainVisual.Grid.UpdateCellStates();
            }
        }

        /// <summary>
        /// Creates a preview building with no sim object at desiredPosition and selects it with
        /// snapBack, the given gem flag, grid tracking and the scale-in. Having no sim object, the
        /// selection pans to it and shows confirm/cancel.
        /// </summary>
        public void PlaceUXObjectBeforeBuild(ProtoId proto, Vec2i16 desiredPosition, ProtoId protoCardId, bool useGems = false)
        {
            CreateUXObjectFromPrefab<RTSBuilderObjectUX>(
                proto, false, obj =>
                {
                    Vec2i16 placePoint = desiredPosition;

                    // Turn on area immediately so we can shove it around
                    obj.SetGridPositionInternal(placePoint);
                    obj.CardId = protoCardId;

                    obj.Visual.gameObject.SetActive(true);

                    SetSelectedObject(obj, true, useGems, true, true);
                });
        }

        /// <summary>
        /// Returns at once with an unselected preview; its UX, grid position and card ID are set
        /// only when setup completes in the callback.
        /// </summary>
        public RTSBuilderObjectUX PlaceUXObjectBeforeBuildNotSelected(ProtoId proto, Vec2i16 position, ProtoId protoCardId)
        {
            RTSBuilderObjectUX uxObject = new RTSBuilderObjectUX();
            uxObject.Setup(proto, false, this, () =>
                {
                    uxObject.SetUX(this);
                    uxObject.SetGridPositionInternal(position, false);
                    uxObject.CardId = protoCardId;
                });

            return (uxObject);
        }

        #endregion

        #region Building Placement

        public bool FindOpenPosition(ProtoBuilding protoBuilding, out Vec2i16 position, Vec2i16 center)
        {
            return mBuilderSim.FindOpenPosition(protoBuilding, out position, center);
        }

        public bool FindNearPosition(ProtoBuilding protoBuilding, ref Vec2i16 pos)
        {
            return mBuilderSim.FindNearPosition(protoBuilding, ref pos);
        }

        #endregion

        #region Troop UX Related
        /// <summary>
        /// Marks troops for a refresh on the next UpdateTroopUX.
        /// </summary>
        public void ForceUpdateTroops()
        {
            mTroopUXLastCount = -1;
        }

        /// <summary>
        /// Brings troop visuals in line with the army and buildings. It returns at once in sandbox
        /// mode, when troops or citizens are disabled, or when quests disable citizens before
        /// IsFTUEComplete. It then reconciles card troops, defender troops and myth units, and
        /// finally the preloaded ability effects.
        /// </summary>
        public void UpdateTroopUX()
        {
            if (DisableBuilderTroopManager)
            {
                return;
            }

            if (RTSSession.SandboxMode == true)
            {
                return;
            }
            else if (DisableBuilderTroopSpawning == true)
            {
                return;
            }
            else if (false == CitizensEnabled)
            {
                return;
            }
            else if (null != mBuilderSim.QuestManager && true == mBuilderSim.QuestManager.CitizensDisabled && false == mBuilderSim.QuestManager.IsFTUEComplete)
            {
                // They need it for their battle overview
                return;
            }

            // Birth sounds play when ForceSummonFx is set or the troop marker is not -1.
            bool playTrainAnimation = ForceSummonFx || !(this.mTroopUXLastCount == -1);

            this.mBuilderSim.Army.AssignProtosFromCards(mBuilderSim.CardManager);
            List<RTSBuilderObject> mythBarracks = mBuilderSim.GetBuildingsWithFamily("myth_barracks");
            List<TroopListData> troopList = new List<TroopListData>();

            // the summon FX in the actual overlay cards only use the first spell (the summoner works)!
            HashSet<ProtoAbility> abilitySet = new HashSet<ProtoAbility>(mCardTroopsUX.Keys);

            #region Summoned Troops
            // Each summon effect with units takes the first entry of its unit dictionary, with a
            // count below 1 raised to 1; the effect loop breaks after the first such effect whose
            // unit can move, so later effects are looked at only after an immobile one.
            foreach (BattleCardData battleCard in this.mBuilderSim.Army.BattleAbilities)
            {
                if (battleCard == null)
                    continue;
                foreach (RTSBaseEffect effect in battleCard.Ability.Effects)
                {
                    RTSSummonEffect summonerEffect = effect as RTSSummonEffect;
                    if (summonerEffect == null || summonerEffect.SummonedUnits.Count == 0)
                        continue;

                    var e = summonerEffect.SummonedUnits.GetEnumerator();
                    e.MoveNext();

                    TroopListData listData = new TroopListData();

                    listData.ProtoUnit = e.Current.Key.ProtoUnit;
                    listData.IsMaxLevel = e.Current.Key.IsMaxLevel();
                    listData.UnitCount = e.Current.Value;

                    // The ability's list is kept or created before the filters below, so an
                    // immobile unit's ability keeps its entry and is not deleted afterwards.
                    if (mCardTroopsUX.ContainsKey(battleCard.Ability.mProtoAbility))
                    {
                        // retain UX for troops associated with this ProtoCard
                        listData.Troops = mCardTroopsUX[battleCard.Ability.mProtoAbility];
                        abilitySet.Remove(battleCard.Ability.mProtoAbility);
                    }
                    else
                    {
                        // create new troops to track these
                        listData.Troops = new List<RTSBuilderTroopUX>();
                        mCardTroopsUX[battleCard.Ability.mProtoAbility] = listData.Troops;
                    }

                    // We don't want extra units or units without attacks in the trainer.
                    if (listData.ProtoUnit.MoveSpeed == FixedPointNumber.Zero)
                    {
                        continue;
                    }
                    if (listData.UnitCount < 1)
                    {
                        listData.UnitCount = 1;
                    }

                    // prevent building troops if this unit is a Myth and is on our series of Myth summoners
                    if (listData.ProtoUnit != null)
                    {
                        // Myth units are left to the myth barracks pass below.
                        if (listData.ProtoUnit.Tags[ProtoUnitTag.Myth] == false)
                        {
                            troopList.Add(listData);
                        }
                    }

                    break;
                }
            }
            // delete mCardTroopsUX entries that were for units we don't have anymore
            foreach (ProtoAbility protoCard in abilitySet)
            {
                // Abilities still left in abilitySet no longer summon anything; their troop
                // visuals are destroyed and their entries removed.
                foreach (RTSBuilderTroopUX ux in mCardTroopsUX[protoCard])
                {
                    if (ux != null && ux.Visual != null && ux.Visual.gameObject)
                    {
                        Destroy(ux.Visual.gameObject);
                    }

                }
                mCardTroopsUX.Remove(protoCard);
            }
            #endregion

            #region Defender Troops
            float timeToCreate = 0f;

            //
            // Cancel all pending troop summon timers.  Restart them with new delays as appropriate
            //

            foreach (UXTimer timer in mPendingTroopSummons)
            {
                // Stops summon timers that have not fired yet; the card troop pass below schedules
                // new ones for whatever is still missing.
                timer.Stop();
            }
            mPendingTroopSummons.Clear();


            foreach (RTSBuilderObject building in mBuilderSim.Buildings)
            {
                // A building whose socket is now empty has its defenders destroyed and its entry
                // removed. A socketed building gets defenders only while it has no entry, so they
                // are created again after RemoveAllTroopUx or ClearAmbientUnits clear the map.
                // An existing entry is kept as it is, even if the socketed card has changed.
                if (mDefenderTroops.ContainsKey(building.InstanceID) == true && building.ProtoBuilding.SocketedCardId.IsNotNull == false)
                {
                    List<RTSBuilderTroopUX> listToBeUpdated = mDefenderTroops[building.InstanceID];

                    foreach (RTSBuilderTroopUX troop in listToBeUpdated)
                    {
                        if (troop != null && troop.Visual != null)
                        {
                            Destroy(troop.Visual.gameObject);
                        }
                    }

                    listToBeUpdated.Clear();
                    mDefenderTroops.Remove(building.InstanceID);
                }
                else if (building.ProtoBuilding.SocketedCardId.IsNotNull == true && mDefenderTroops.ContainsKey(building.InstanceID) == false)
                {
                    // Grab the RTSBuilderObjectUX given the simO id, as part of the callback.
                    RTSBaseObjectUX buildingUX = SimIDToUnityMap[building.InstanceID];

                    List<RTSBuilderTroopUX> listToPopulate = null;
                    if (mDefenderTroops.ContainsKey(building.InstanceID))
                    {
                        listToPopulate = mDefenderTroops[building.InstanceID];
                    }
                    else
                    {
                        listToPopulate = new List<RTSBuilderTroopUX>();
                        mDefenderTroops[building.InstanceID] = listToPopulate;
                    }

                    //
                    // BUILDING DEFENDER TROOP UX

                    ProtoAbility protoAbility = ((ProtoCard)building.ProtoBuilding.SocketedCardId.Proto).TryGetAbilityForLevel(building.ProtoBuilding.Stars);

                    // The summon effects of the card's ability at the building's star level decide
                    // the defenders; the first one ends the loop.
                    foreach (ProtoAbilityEffect effect in protoAbility.Effects)
                    {
                        if (effect.Type == ProtoAbilityEffect.EffectType.Summon)
                        {
                            ProtoAbilitySummonEffect summonerEffect = (ProtoAbilitySummonEffect)effect;
                            if (summonerEffect != null)
                            {
                                int summonCount = summonerEffect.SummonValues.Value;

                                // A list that already matches count and unit is kept; a mismatch
                                // is destroyed and rebuilt.
                                if (listToPopulate.Count != 0)
                                {
                                    if ((listToPopulate.Count != summonCount) || listToPopulate[0].ProtoUnit != summonerEffect.SummonedUnit)
                                    {
                                        foreach (RTSBuilderTroopUX troop in listToPopulate)
                                        {
                                            Destroy(troop.Visual.gameObject);
                                        }

                                        listToPopulate.Clear();
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                }

                                for (int i = 0; i < summonCount; i++)
                                {
                                    // Copied into locals so each callback sees its own index and
                                    // list.
                                    int defendIndex = i;
                                    List<RTSBuilderTroopUX> _troops = listToPopulate;
                                    CreateUXObjectFromPrefab<RTSBuilderTroopUX>(summonerEffect.SummonedUnit.Id, building.RuntimeCardReference.IsMaxLevel(),
                                        (obj) =>
                                        {
                                            if (obj.HasAnimator == true && playTrainAnimation == true)
                                            {
                                                if(obj.ProtoSoundSet != null)
                                                    BFAudioManager.PlayCompositeSound(obj.ProtoSoundSet.Birth, obj.Visual.transform);
                                            }

                                            // The first two defenders stand at the building's
                                            // "guard_01" and "guard_02" children, or "squad" if
                                            // missing, and stop wandering; the rest start at
                                            // "squad" and pick an action.
                                            if (defendIndex < 2)
                                            {
                                                obj.SetParent(buildingUX.Visual.gameObject);

                                                GameObject guardPosition = Utility.GetNamedChild(buildingUX.Visual.gameObject, "guard_0" + (defendIndex + 1).ToString());
                                                if (guardPosition == null)
                                                {
                                                    guardPosition = Utility.GetNamedChild(buildingUX.Visual.gameObject, "squad");
                                                }

                                                if (guardPosition != null)
                                                {
                                                    obj.DoWander = false;
                                                    obj.Visual.transform.position = guardPosition.transform.position + guardPosition.transform.rotation * new Vector3(0f, 0f, 0f);
                                                    obj.Visual.transform.rotation = guardPosition.transform.rotation;
                                                }
                                            }
                                            else
                                            {
                                                GameObject squad = Utility.GetNamedChild(buildingUX.Visual.gameObject, "squad");
                                                if (squad != null)
                                                {
                                                    obj.Visual.transform.position = squad.transform.position;
                                                    obj.Visual.transform.rotation = squad.transform.rotation;

                                                    obj.ChooseNewAction();
                                                }
                                            }

                                            _troops.Add(obj);
                                        });
                                }

                                break;
                            }
                        }
                    }
                }
            }
            #endregion

            // Adds missing card troops through timers and removes extras. For a count of 3 with 1
            // troop shown, two timers are scheduled; with 5 shown, the last two are destroyed and
            // the rest notified.
            foreach (TroopListData listData in troopList)
            {
                List<RTSBuilderTroopUX> _troops = listData.Troops;
                int troopCount = listData.UnitCount;
                ProtoUnit _protoUnit = listData.ProtoUnit;

                for (int i = 0; i < troopCount; ++ i)
                {
                    if (i >= _troops.Count)
                    {
                        // Summon effects show only after the first troop update and when this pass
                        // was not forced by a refresh request.
                        bool playSummonEffects = (!mFirstTroopUpdate && !(this.mTroopUXLastCount == -1));



                        UXTimer timer = mTimers.DelayedCall(0f, (t) =>
                            {
                                CreateUXObjectFromPrefab<RTSBuilderTroopUX>(_protoUnit.Id, false, (obj) =>
                                {
                                    if (obj.HasAnimator == true)
                                    {
                                        if (playSummonEffects == true)
                                        {
                                            if (string.IsNullOrEmpty(obj.ProtoUX.SummonFx) == false)
                                            {
                                                Vector3 gridPos = TerrainVisual.WorldToGridPosition(obj.Visual.transform.position);
                                                obj.BaseModeUX.PlayEffectInWorld(obj.ProtoUX.SummonFx, null, gridPos, -1f, true);
                                            }
                                        }

                                        if (playTrainAnimation == true)
                                        {
                                            if (obj.ProtoSoundSet != null)
                                                BFAudioManager.PlayCompositeSound(obj.ProtoSoundSet.Birth, obj.Visual.transform);
                                        }
                                    }

                                    _troops.Add(obj);
                                });
                            });

                        // Kept so the next UpdateTroopUX can stop it if it has not fired yet.
                        mPendingTroopSummons.Add(timer);
                        timeToCreate += cSummonDelay;
                    }
                }

                //
                // DELETE EXCESS TROOPS
                //

                bool removedTroop = (_troops.Count > troopCount);

                // Removes from the end so lower indexes stay valid.
                for (int i = _troops.Count - 1; i >= troopCount; --i)
                {
                    RTSBuilderTroopUX troop = _troops[i];
                    Destroy(troop.Visual.gameObject);

                    _troops.RemoveAt(i);
                }

                if (removedTroop == true)
                {
                    for (int i = 0; i < _troops.Count; ++i)
                    {
                        RTSBuilderTroopUX troop = _troops[i];
                        troop.OnTroopsRemoved();
                    }
                }
            }

            // At most one myth unit loads at a time. Each myth barracks with a socketed card and
            // no unit yet gets the card's level 1 unit at its "squad" child.
            if (!mPendingMythSummon && mythBarracks != null)
            {
                foreach (RTSBuilderObject barrack in mythBarracks)
                {
                    if (!mMythUnitDict.ContainsKey(barrack) && barrack.ProtoBuilding.SocketedCardId.IsNotNull == true)
                    {
                        RTSBuilderObjectUX mythSummonerUX = GetBuildingByInstanceID(barrack.InstanceID);

                        if (mythSummonerUX == null)
                        {
                            // A barracks without UX ends the whole method here, which skips the
                            // preload update and leaves mFirstTroopUpdate unchanged for this call.
                            return;
                        }

                        ProtoCard mythCardProto = barrack.ProtoBuilding.SocketedCardId.Proto as ProtoCard;
                        ProtoUnit testProto = mythCardProto.TryGetUnitForLevel(1);

                        if (testProto != null)
                        {
                            mPendingMythSummon = true;
                            RTSBuilderObject mythSummonerRef = barrack;
                            RTSBuilderObjectUX mythSummonerUXRef = mythSummonerUX;
                            // create the Unit associated with the barracks
                            this.CreateUXObjectFromPrefab<RTSBuilderTroopUX>(testProto.Id, barrack.RuntimeCardReference.IsMaxLevel(),
                            (obj) =>
                            {
                                mPendingMythSummon = false;
                                obj.DoWander = false;

                                // The summon effect, the camera fly-through along the
                                // "SpawnCutsceneNodes" children and the birth sound play once,
                                // when PlayMythTrainAnim is set and the summoner matches
                                // mTrainedMythSummonerInstanceId or that is -1.
                                if (obj.HasAnimator == true && PlayMythTrainAnim == true)
                                {
                                    if (mTrainedMythSummonerInstanceId == -1 || mTrainedMythSummonerInstanceId == mythSummonerRef.InstanceID)
                                    {
                                        if (string.IsNullOrEmpty(obj.ProtoUX.SummonFx) == false)
                                        {
                                            Vector3 gridPos = TerrainVisual.WorldToGridPosition(obj.Visual.transform.position);
                                            obj.BaseModeUX.PlayEffectInWorld(obj.ProtoUX.SummonFx, null, gridPos, -1f, true);
                                        }

                                        if (mythSummonerUXRef.Visual.transform.Find("SpawnCutsceneNodes"))
                                        {
                                            Transform cutsceneRoot = mythSummonerUXRef.Visual.transform.Find("SpawnCutsceneNodes");
                                            var cutsceneNodes = new GameObject[cutsceneRoot.childCount];
                                            for (int i = 0; i < cutsceneRoot.childCount; ++i)
                                            {
                                                cutsceneNodes[i] = cutsceneRoot.GetChild(i).gameObject;
                                            }
                                            TerrainVisual.ActiveCameraControl.FlyUsingCurve(cutsceneNodes, 0f, 17f, 5f, mythSummonerUXRef);
                                        }

                                        PlayMythTrainAnim = false;

                                        if (obj.ProtoSoundSet != null)
                                            BFAudioManager.PlayCompositeSound(obj.ProtoSoundSet.Birth, obj.Visual.transform);
                                    }
                                }

                                obj.SetParent(mythSummonerUX.Visual.gameObject);
                                GameObject squad = Utility.GetNamedChild(mythSummonerUX.Visual.gameObject, "squad");

                                if (squad)
                                {
                                    obj.Visual.transform.position = squad.transform.position + squad.transform.rotation * new Vector3(0f, 0f, 0f);
                                    obj.Visual.transform.rotation = squad.transform.rotation;
                                }

                                // Storing the unit marks the barracks as served.
                                mMythUnitDict[mythSummonerRef] = obj;
                            });
                        }

                        timeToCreate += cSummonDelay;
                    }
                }
            }

            // Have to determine if the preloaded list is correct. We don't need to look at any sim data since the preloads are made from
            // the ux arrays
            UpdatePreloadedAbilities();

            mFirstTroopUpdate = false;
        }

        /// <summary>
        /// Destroys every myth unit visual and empties the map so UpdateTroopUX creates them again;
        /// doPlaySummon decides whether the next one plays the summon sequence.
        /// </summary>
        public void RefreshMythUnitUX(bool doPlaySummon = true)
        {
            foreach (KeyValuePair<RTSBuilderObject, RTSBuilderTroopUX> uxPair in mMythUnitDict)
            {
                Destroy(uxPair.Value.Visual.gameObject);
            }

            mMythUnitDict.Clear();
            PlayMythTrainAnim = doPlaySummon;
        }

        /// <summary>
        /// Collects keys first because a dictionary cannot be changed while it is being enumerated.
        /// </summary>
        public void RemoveExcessMythUnits()
        {
            List<RTSBuilderObject> toRemove = new List<RTSBuilderObject>();

            foreach (KeyValuePair<RTSBuilderObject, RTSBuilderTroopUX> uxPair in mMythUnitDict)
            {
                Destroy(uxPair.Value.Visual.gameObject);
                toRemove.Add(uxPair.Key);
            }

            foreach (RTSBuilderObject item in toRemove)
            {
                mMythUnitDict.Remove(item);
            }
        }
        /// <summary>
        /// Marks troops for refresh; defenders themselves are rebuilt only for buildings without an
        /// entry.
        /// </summary>
        public void RefreshTroopDefenderUX()
        {
            this.mTroopUXLastCount = -1;
        }

        /// <summary>
        /// mMythUnitDict is emptied along with the destroyed visuals, so UpdateTroopUX
        /// recreates those myth units.
        /// </summary>
        public void RemoveAllTroopUx()
        {
            // Clean up the defenders
            foreach (KeyValuePair<int, List<RTSBuilderTroopUX>> spawn in mDefenderTroops)
            {
                // Defender visuals are destroyed and the map emptied, so UpdateTroopUX recreates
                // defenders for every socketed building.
                foreach (RTSBuilderTroopUX tUX in spawn.Value)
                {
                    Destroy(tUX.Visual.gameObject);
                }

                spawn.Value.Clear();
            }
            mDefenderTroops.Clear();

            // Clean up buildings with summons.
            foreach (KeyValuePair<ProtoAbility, List<RTSBuilderTroopUX>> kvp in mCardTroopsUX)
            {
                foreach (RTSBuilderTroopUX tUX in kvp.Value)
                {
                    Destroy(tUX.Visual.gameObject);
                }

                kvp.Value.Clear();
            }
            // Emptying mCardTroopsUX makes the next UpdateTroopUX create new lists and schedule
            // every card troop again.
            mCardTroopsUX.Clear();

            // Clean up the barracks
            foreach (KeyValuePair<RTSBuilderObject, RTSBuilderTroopUX> mythUX in mMythUnitDict)
            {
                Destroy(mythUX.Value.Visual.gameObject);
            }
            mMythUnitDict.Clear();
        }

        /// <summary>
        /// Marks troops for refresh on the next UpdateTroopUX.
        /// </summary>
        public void RefreshTroopUX(RTSBuilderObjectUX builderUX = null)
        {
            mTroopUXLastCount = -1;
        }

        /// <summary>
        /// Returns without marking anything when the card has no previous-level unit; otherwise
        /// stores the summon-sound request and marks troops for refresh.
        /// </summary>
        public void RefreshTroopUX(RTSCardInstanceData cid, bool forceSummonFx = false)
        {
            ProtoUnit unit = cid.GetAssociatedProtoForPrevLevel() as ProtoUnit;
            if (unit == null)
            {
                return;
            }

            bool forceMythChange = false;
            foreach (KeyValuePair<RTSBuilderObject, RTSBuilderTroopUX> uxPair in mMythUnitDict)
            {
                if (uxPair.Value != null && uxPair.Value.ProtoUnit == unit)
                {
                    // If no change happened, refresh anyway since the level probably did not change
                    forceMythChange = false;
                }
            }

            if (forceMythChange)
            {
                RefreshMythUnitUX(false);
            }

            ForceSummonFx = forceSummonFx;
            mTroopUXLastCount = -1;
        }
        /// <summary>
        /// Advances every defender, card troop and myth unit once per frame.
        /// </summary>
        public void TroopUXDoFrame()
        {
            if (DisableBuilderTroopManager)
            {
                return;
            }

            foreach (KeyValuePair<int, List<RTSBuilderTroopUX>> spawn in mDefenderTroops)
            {
                foreach (RTSBuilderTroopUX ux in spawn.Value)
                {
                    ux.Update();
                }
            }

            foreach (KeyValuePair<ProtoAbility, List<RTSBuilderTroopUX>> kvp in mCardTroopsUX)
            {
                foreach (RTSBuilderTroopUX ux in kvp.Value)
                {
                    ux.Update();
                }
            }

            foreach (KeyValuePair<RTSBuilderObject, RTSBuilderTroopUX> mythUX in mMythUnitDict)
            {
                mythUX.Value.Update();
            }
        }

        /// <summary>
        /// Rebuilds the set of projectile abilities (ProjectileSpeed not zero) used by non-myth
        /// defenders and card troops. Newly needed abilities get an entry at once, so they are not
        /// requested twice, and their effects load into it later; abilities no longer used are
        /// removed. Preloaded {A, B} with needed {B, C} adds C and removes A.
        /// </summary>
        private void UpdatePreloadedAbilities()
        {
            if (DisableBuilderTroopManager)
            {
                return;
            }

            HashSet<ProtoAbility> data = new HashSet<ProtoAbility>();

            // Find out which troops we have here
            HashSet<ProtoAbility> currentAbilities = new HashSet<ProtoAbility>(PreloadedAbilities.Keys);

            foreach (KeyValuePair<int, List<RTSBuilderTroopUX>> spawn in mDefenderTroops)
            {
                foreach (RTSBuilderTroopUX ux in spawn.Value)
                {
                    if (ux.ProtoUnit.Tags[ProtoUnitTag.Myth] == false)
                    {
                        foreach (ProtoId abilityID in ux.ProtoUnit.AbilityIds)
                        {
                            ProtoAbility ability = abilityID.Proto as ProtoAbility;
                            if (((ProtoAbility)abilityID.Proto).ProjectileSpeed != FixedPointNumber.Zero)
                            {
                                data.Add(ability);
                            }
                        }
                    }
                }
            }

            foreach (KeyValuePair<ProtoAbility, List<RTSBuilderTroopUX>> kvp in mCardTroopsUX)
            {
                foreach (RTSBuilderTroopUX ux in kvp.Value)
                {
                    if (ux.ProtoUnit.Tags[ProtoUnitTag.Myth] == false)
                    {
                        foreach (ProtoId abilityID in ux.ProtoUnit.AbilityIds)
                        {
                            ProtoAbility ability = abilityID.Proto as ProtoAbility;
                            if (((ProtoAbility)abilityID.Proto).ProjectileSpeed != FixedPointNumber.Zero)
                            {
                                data.Add(ability);
                            }
                        }
                    }
                }
            }

            // Compare to the ones we already have. Preload any new assets if they are missing
            foreach (ProtoAbility ability in data)
            {
                // Whatever stays in currentAbilities after this loop is no longer needed.
                if (currentAbilities.Contains(ability))
                {
                    currentAbilities.Remove(ability);
                }
                if (PreloadedAbilities.ContainsKey(ability) == false)
                {
                    // Create a preload
                    ProtoAbilityUx uxAbilityProto = ability.UxId.Proto as ProtoAbilityUx;

                    if (uxAbilityProto != null)
                    {
                        AbilityVFXInfo vfx = new AbilityVFXInfo();
                        PreloadedAbilities[ability] = vfx;

                        if (string.IsNullOrEmpty(uxAbilityProto.ProjectileFx) == false)
                        {
                            // Load visual assets
                            RequestRequiredAsset(uxAbilityProto.ProjectileFx, UxManager.FXAssetCache,
                                (string assetName, GameObject asset) =>
                                {
                                    if (asset == null)
                                    {
                                        BFDebug.Assert(assetName + " failed to load");
                                        return;
                                    }

                                    vfx.ProjectileFX = asset;
                                });
                        }

                        if (string.IsNullOrEmpty(uxAbilityProto.GroundEffectAttackNormal) == false)
                        {
                            // Load visual assets
                            RequestRequiredAsset(uxAbilityProto.GroundEffectAttackNormal, UxManager.FXAssetCache,
                                (string assetName, GameObject asset) =>
                                {
                                    if (asset == null)
                                    {
                                        BFDebug.Assert(assetName + " failed to load");
                                        return;
                                    }

                                    vfx.GroundFX = asset;
                                });
                        }
                    }
                }
            }

            // Current abilities contains only those which are no longer on the field!
            // So we can safely remove them.
            foreach (ProtoAbility ability in currentAbilities)
            {
                PreloadedAbilities.Remove(ability);
            }
        }
        #endregion
    }
}
