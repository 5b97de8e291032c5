/*
 * Builds and holds one player's home-base simulation: resources and their caps, placed buildings,
 * cleared expansion ids, map progress, social counters and reward timers. Create sets up a new sim
 * in a fixed order: clock, map, random seeds, player, managers, buildings from the map, resource
 * caps, the starting chest, god powers and deck slots. The Debug methods then grow a sim toward a
 * target level by granting XP and chest loot, filling foundations with upgraded cards, clearing
 * fringe expansions and adding interior walls. FixExpansionList and ClearExpansion keep the
 * building list and mClearedExpansionIds consistent, and GetPremiumCostForTime turns a duration
 * into a gem cost by piecewise interpolation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using EVVONEX.Core;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;



namespace EVVONEX.PELMEVEL.RTS
{
    public sealed partial class RTSBuilderSim : RTSSimulation
    {

        /// <summary>
        /// Length of both the Resources and ResourceCap arrays, so any RTSResource value used as an
        /// index into them must be below 12.
        /// </summary>
        public const int cMaxBuilderResources = 12;

        // Slots of the capped resources in Resources/ResourceCap.
        public const int cGoldTypeIndex = (int)RTSResource.gold;
        public const int cWoodTypeIndex = (int)RTSResource.wood;
        public const int cGemTypeIndex = (int)RTSResource.gems;
        public const int cFoodTypeIndex = (int)RTSResource.food;

        // Names of the proto resources that builder producers make.
        public const string GOLD_CURRENCY = "gold";
        public const string WOOD_CURRENCY = "wood";
        public const string FOOD_CURRENCY = "food";

        public RTSCardManager CardManager;

        public ProtoId LastRareCardRecieved;

        public AttackRecordManager AttackRecordManager;

        public QuestManager QuestManager;

        public ScheduledEventManager ScheduledEventManager;

        public SimStats SimStats;

        public RTSBuilderSim()
        {
            // Only ScheduledEventManager is created here; CardManager, QuestManager,
            // AttackRecordManager, SimStats and the player are assigned in Create, so a sim made
            // with this constructor alone has them null.
            ScheduledEventManager = new ScheduledEventManager(this);
        }

        /// <summary>
        /// Backed by a static field, so the flag is shared by every RTSBuilderSim instance rather
        /// than held per sim.
        /// </summary>
        public static bool EditorMode
        {
            get {
                return sEditorMode ;
            }
            set {
                sEditorMode = value ;
            }
        }


        public bool InBuildMode { get; set; }

        public List<RTSBuilderObject> Buildings = new List<RTSBuilderObject>();

        public List<RTSBuilderObject> BusyBuildings = new List<RTSBuilderObject>();

        [NonSerialized()]
        private string mProtoDataVersion = string.Empty;
        public string ProtoDataVersion
        {
            get {
                return mProtoDataVersion ;
            }
            set {
                // Null is turned into an empty string, so the getter never returns null.
                if (value == null) {
                    value = string.Empty ;
                }
                mProtoDataVersion = value ;
            }
        }

        RTSPlayer mPlayer;
        public RTSPlayer Player {
            get {
                return mPlayer ;
            }
        }

        public long BFID {
            get {
                // Returns -1 while mPlayer is unset, which is the state a sim made with the plain
                // constructor stays in until Create assigns a player.
                return null != Player ? Player.BFID : -1 ;
            }
        }

        public int PlayerXp
        {
            get;
            private set;
        }

        public ProtoPlayerRank PlayerRank {
            get {
                // A negative XP yields no rank instead of asking the loaded data for one.
                if (PlayerXp < 0) {
                    return null;
                }
                return RTSData.LoadedData.GetPlayerRankForXp(PlayerXp);
            }
        }

        /// <summary>
        /// Defaults to the construction moment; Create overwrites it with the time it is given so a
        /// new sim's first use matches its initial clock.
        /// </summary>
        System.DateTime mFirstUseTime = System.DateTime.Now;
        public System.DateTime FirstUseTime {
            get {
                return mFirstUseTime;
            }
        }

        public RTSArmy Army = new RTSArmy();

        /// <summary>
        /// Both arrays are indexed by casting an RTSResource to int, as the cGoldTypeIndex-style
        /// constants show.
        /// </summary>
        FixedPointNumber[] ResourceCap = new FixedPointNumber[cMaxBuilderResources];
        FixedPointNumber[] Resources = new FixedPointNumber[cMaxBuilderResources];

        public GodManager GodManager = new GodManager();

        public int StatEventID = 1;

        long mSessionNumFollowers;
        public long SessionNumFollowers {
            get {
                return mSessionNumFollowers ;
            }
            set {
                mSessionNumFollowers = value ;
            }
        }

        long mSessionNumFriends;
        public long SessionNumFriends {
            get {
                return mSessionNumFriends;
            }
            set {
                mSessionNumFriends = value;
            }
        }

        public long SessionNumLikes;
        public long SessionNumComments;

        /// <summary>
        /// Seeded in Create from the main generator after one extra draw, so slot-machine rolls
        /// come from their own sequence and do not shift the sim's main random stream.
        /// </summary>
        EVVONEX.Core.Random mSlotMachineRand;

        public EVVONEX.Core.Random SlotMachineRand {
            get {
                return mSlotMachineRand ;
            }
        }
        /// <summary>
        /// Added on top of the rank's slot count in ConnectionSlots.
        /// </summary>
        int mPurchasedConnectionSlots ;
        bool mHasPlacedFoundationsAndExpansions = false;

        Dictionary<ProtoId, int> mMapProgress = new Dictionary<ProtoId, int>(ProtoId.Comparer);
        Dictionary<ProtoId, int> mCampaignUnlockCelebrationProgress = new Dictionary<ProtoId, int>(ProtoId.Comparer);
        public Dictionary<ProtoId, int> MapProgress {
            get {
                return mMapProgress;
            }
        }

        public Dictionary<ProtoId, int> CampaignUnlockCelebrationProgress {
            get {
                return mCampaignUnlockCelebrationProgress;
            }
        }

        public AmbientManager AmbientManager = new AmbientManager();

        public System.DateTime NextAllowedTempleSwitch = System.DateTime.MinValue;

        /// <summary>
        /// The number of connection slots is equal to the number afforded by the player's
        /// rank, plus any additional slots the player has purchased.
        /// </summary>
        public int ConnectionSlots {
            get {
                // Unlike PlayerRank, there is no guard for negative XP here: the rank returned for
                // PlayerXp is dereferenced directly.
                return RTSData.LoadedData.GetPlayerRankForXp(PlayerXp).ConnectionSlots + mPurchasedConnectionSlots;
            }
        }

        /// <summary>
        /// Keeps track of how many of each type of expansion have been cleared
        /// </summary>
        Dictionary<ProtoId, int> mClearedExpansionTypesOwned = new Dictionary<ProtoId, int>( ProtoId.Comparer );
        public Dictionary<ProtoId, int> ClearedExpansionTypesOwned {
            get {
                return mClearedExpansionTypesOwned;
            }
            private set {
                mClearedExpansionTypesOwned = value;
            }
        }

        /// <summary>
        /// Holds ids produced by ProtoExpansionPriceTier.CoordinateToId for this grid; lookups are
        /// linear List.Contains calls.
        /// </summary>
        List<int> mClearedExpansionIds = new List<int>();
        public List<int> ClearedExpansionIds
        {
            get {
                return mClearedExpansionIds;
            }
        }
        public bool IsExpansionCleared( FVector2 coord )
        {
            // Converts the world coordinate to the same id scheme against this sim's Grid, then
            // uses the id-based lookup.
            return ( IsExpansionCleared( ProtoExpansionPriceTier.CoordinateToId( coord, this.Grid ) ) );
        }

        public bool IsExpansionCleared( int id )
        {
            return ( mClearedExpansionIds.Contains( id ) );
        }
        
        public bool HasPlacedFoundationsAndExpansions
        {
            get
            {
                return mHasPlacedFoundationsAndExpansions;
            }
            private set
            {
                mHasPlacedFoundationsAndExpansions = value;
                
            }
        }

        /// <summary>
        /// Called to determined if a campaign map with mapProto has been completed
        /// </summary>
        public bool CampaignMapHasBeenCleared(ProtoId mapProto)
        {
            int count;
            // An entry whose count is zero or below is treated as not cleared, just like a missing
            // entry.
            if (MapProgress.TryGetValue(mapProto, out count) && count > 0)
            {
                return true;
            }
            return false;
        }

        public event ServerActionHandler ServerActions;

        public string PVEFTUEBattle = string.Empty;

        public List<long> RecentPVPOpponents = new List<long>();

        public System.DateTime AutomaticPVPRefreshTime = System.DateTime.MinValue;

        /// <summary>
        /// Create sets DailyRewardAvailableTime to the creation time; the two calendar times stay
        /// at MinValue until set elsewhere.
        /// </summary>
        private System.DateTime DailyRewardAvailableTime = System.DateTime.MinValue;
        private System.DateTime CalendarRewardAvailableTime = System.DateTime.MinValue;
        private System.DateTime CalendarRewardMonthStartTime = System.DateTime.MinValue;

        GeneratedBattle mGeneratedBattle;
        public GeneratedBattle GeneratedBattle {
            get {
                return mGeneratedBattle ;
            }
        }

        public RTSPvpNodeData PopulatedPVPNode;

        private int CalendarRewardMonth;
        private int CalendarRewardDaysConsumed;
        public int CalendarRewardDay {
            get {
                return CalendarRewardDaysConsumed;
            }
        }

        /// <summary>
        /// Represents the amount of thanks the player currently has, not including anything from other players thanking them today.
        /// </summary>
        public int AccumulatedThanks = 0;

        public List<string> AccumulatedThankingUsers = new List<string>();

        public RTSSimCommand BoostCardConsumeCommand;

        int mFTUEStage;

        RTSBuilderObject mTownCenter = null;
        public int LastDaySocialRewardClaimed;
        public int SocialRewardPointsAvailable = 0;
        public int SocialRewardPointsDay;

        /// <summary>
        /// All three start at -1 until assigned.
        /// </summary>
        int mAssociatedTemple = -1;
        int mAssociatedWall = -1;
        int mBoostCard = -1;

        public int AssociatedTemple {
            get {
                return mAssociatedTemple;
            }
            set {
                mAssociatedTemple = value;
            }
        }

        public int AssociatedWall {
            get {
                return mAssociatedWall;
            }
            set {
                mAssociatedWall = value;
            }
        }

        public int BoostCard {
            get {
                return mBoostCard;
            }
            set {
                mBoostCard = value;
            }
        }

        public int FTUEStage {
            get {
                return mFTUEStage ;
            }
            set {
                mFTUEStage = value ;
            }
        }

        public Dictionary<int, int> BuildingCardsToAssociatedDefenseCards = new Dictionary<int, int>();

        public List<RTSSimEvent> UncaughtQuestEvents = new List<RTSSimEvent>();

        public List<RTSBuildingTaskCommand> RecentBuilderTaskCommandCompletions = new List<RTSBuildingTaskCommand>();

        public int NumInteriorWallsPurchased = 0;

        public List<int> InteriorWallsNorth = new List<int>();
        public List<int> InteriorWallsSouth = new List<int>();
        public List<int> InteriorWallsEast = new List<int>();
        public List<int> InteriorWallsWest = new List<int>();

        public RTSPvpNodeData AvengeNodeData = null;

        public int DebugCalendarDayOffset;

        Dictionary<string, long> mRecentGameFeedLikes = new Dictionary<string, long>();
        Dictionary<string, long> mRecentGameFeedComments = new Dictionary<string, long>();
        Dictionary<string, long> mRecentGameFeedViews = new Dictionary<string, long>();
        Dictionary<string, long> mRecentGameFeedReshares = new Dictionary<string, long>();

        public int SharedCardIndex = -1;

        public List<WallLine> mInteriorNorthWallLines = new List<WallLine>();
        public List<WallLine> mInteriorEastWallLines = new List<WallLine>();

        public Dictionary<long, SharedCardUsageData> SharedCardUsageList = new Dictionary<long, SharedCardUsageData>();

        public int LastProtoChestRewarded = -1;

        public FixedPointNumber XPGained = FixedPointNumber.Zero;
        public FixedPointNumber GodXPGained = FixedPointNumber.Zero;

        public GuildWarObject TransientGuildWarObject { get; set; }

        BitSet mPlayerDebugFlags = new BitSet();
        public void SetDebugPlayerFlag(DebugFlags flag, bool value) {
            int asInt = (int)flag;
            // The bit set is grown before writing so the flag's index is always inside its Length.
            if (asInt >= mPlayerDebugFlags.Length) {
                mPlayerDebugFlags.Length = asInt + 1;
            }
            mPlayerDebugFlags.Set(asInt, value);
        }

        public bool GetDebugPlayerFlag(DebugFlags flag) {
            int asInt = (int)flag;
            // Reading a flag also grows the bit set, so querying a flag that was never set still
            // extends its Length.
            if (asInt >= mPlayerDebugFlags.Length) {
                mPlayerDebugFlags.Length = asInt + 1;
            }
            return mPlayerDebugFlags.Get(asInt);
        }

        public void DebugSetPlayerXP(int xp) {
            PlayerXp = xp;
        }

        public override string ToString() {
            return string.Format("[BuilderSim]");
        }

        BitSet mOccupiedCellsCacheBitSet;
        private const ushort cVersion = 17;

        private List<RTSBuilderObject> mGetBuildingsWithFamilyWorkingMemory;

        private List<GridCellPosition> mGetAmbientPositionValidCells;


        /// <summary>
        /// Builds a new sim for a player id from a seed; the order of setup steps matters because
        /// later steps read state from earlier ones.
        /// </summary>
        public static RTSBuilderSim Create( System.DateTime now, long seed, long bfid, Dictionary<string, object> experimentVars, ProtoMap pMap = null, bool buildFromCards = false ) {
            // The player id is registered for debug output for the whole setup and reset to null
            // once setup is done.
            BFDebug.SetPlayerBfid(bfid);
            EVVONEX.Core.Random random = new EVVONEX.Core.Random(seed);

            ProtoMap map = pMap;
            // A null map falls back to the homeworld map.
            if ( map == null ) {
                map = ProtoMap.HomeworldMap;
            }

            RTSBuilderSim newSim = new RTSBuilderSim();
            // The clock is set before the map so map setup and everything after it see the
            // supplied start time.
            newSim.SetInitialTime(now);
            newSim.mFirstUseTime = now;
            newSim.SetupMap(map);
            // The sim is seeded with the generator's current seed, then one Int draw advances it
            // so the slot-machine generator starts from a different seed.
            newSim.SetupRandomSeed(random.CurrentSeed);
            random.Int();
            newSim.mSlotMachineRand = new EVVONEX.Core.Random(random.CurrentSeed);

            // The player is created before the managers, which all receive newSim and may read it.
            newSim.mPlayer = new RTSPlayer(newSim, bfid);

            newSim.CardManager = new RTSCardManager(newSim);

            newSim.AmbientManager = AmbientManager.Create(newSim);


            ProtoPlayerRank playerRank = RTSData.ProtoGlobals.PlayerRank1;

            newSim.AttackRecordManager = new AttackRecordManager(newSim);

            newSim.QuestManager = new QuestManager(newSim);
            // Quest activation runs right after the manager exists, before any buildings from the
            // map are placed.
            newSim.QuestManager.CheckForQuestsToActivate();

            newSim.SimStats = new SimStats(newSim);

            // The daily reward becomes available at the moment of creation.
            newSim.DailyRewardAvailableTime = now;

            if (map.PlacedBuildings.Count > 0) {
                // Resources are awarded only when the map is the very same object as
                // ProtoMap.HomeworldMap or buildFromCards is set; an equal but separate map object
                // does not qualify. The same flag is reused as isBuildingFirstTime.
                bool awardResources = Object.ReferenceEquals(map, ProtoMap.HomeworldMap) || buildFromCards;
                bool isBuildingFirstTime = awardResources;
                FillBuilderFromMap( newSim, map, awardResources, false, isBuildingFirstTime ) ;
            }
            // Caps are recomputed after buildings are placed and before the starting chest is
            // rolled and granted.
            newSim.UpdateResourceCaps();

            // The starting chest comes from the rank 1 reward table; if that table resolves to
            // null no starting items are granted.
            ProtoRandomTable startingChestTable = (ProtoRandomTable)playerRank.RewardTableId.Proto;
            List<RandomItemResult> itemsGranted = null;
            if (null != startingChestTable) {
                newSim.RollAndGrant(startingChestTable, ref itemsGranted);
            }

            // God powers are refreshed with no temple passed, then the army deck is topped up from
            // the new card manager.
            newSim.UpdateGodPowersFromTemple(null);
            newSim.Army.FillEmptyDeckSlots(newSim.CardManager);

            BFDebug.SetPlayerBfid(null);

            // This assignment replaces the cleared list with a new List copied from the map's
            // ExpansionsCleared, so any ids added during map filling are dropped and later clears
            // do not alter the map's own list.
            newSim.HasPlacedFoundationsAndExpansions = false;
            newSim.mClearedExpansionIds = new List<int>(map.ExpansionsCleared);
            newSim.UpdateUnlockedBattles();

            return newSim;
        }
        
        public void DebugInitializeXPToLevel(int level)
        {
            // Raises XP in steps of 50 until the minimum for the level is reached, rolling a
            // battle chest for each step, then places foundations and expansions.
            int minXPForLevel = RTSData.LoadedData.GetMinXpForPlayerLevel(level);
            List<RandomItemResult> itemsRewarded = null;
            // Example: going from 0 XP to a level needing 220 runs five iterations and ends at 250
            // XP, since each pass adds a fixed 50.
            while (this.PlayerXp < minXPForLevel)
            {
                ProtoPlayerRank rank = this.PlayerRank;
                if (rank != null) {
                    ProtoRandomTable rngChestTable = (ProtoRandomTable)rank.BattleChestTableIds[0].Proto;
                    if (rngChestTable != null) {
                        // The battle chest table is rolled once and only its first result is used
                        // as the chest; that chest's own table is then rolled and granted.
                        ProtoChest chest = (ProtoChest)rngChestTable.Roll(this, 1, false, false, false, null)[0].ProtoId.Proto;
                        if ( chest != null ) {
                            ProtoRandomTable itemReward = (ProtoRandomTable)chest.ChestTableId.Proto;
                            if (itemReward != null) {
                                this.RollAndGrant(itemReward, ref itemsRewarded);
                            }
                        }
                    }
                }
                // XP is added even when no rank, table or chest was found, so the loop always
                // moves toward the target.
                this.AddPlayerXp(50);
            }

            FillBuilderWithExpansionsAndFoundations();
        }
        


        public void DebugInitializeToLevel(int level)
        {
            // A million gems are granted first so card upgrades and placements below are not held
            // back by currency.
            this.AddResource(RTSResource.gems, FixedPointNumber.Create(1000000), true);
            List<RTSBuilderObject> expansionsToClear = new List<RTSBuilderObject>();
            // Only expansions whose gold and wood costs fit under the current caps are candidates
            // for clearing.
            for (int i = 0; i < this.Buildings.Count; i++) {
                RTSBuilderObject building = this.Buildings[i];
                if (((building != null && building.ExpansionData != null) && this.CanAffordExpansion(building))) {
                    expansionsToClear.Add(building);
                }
            }
            List<RTSCardInstanceData> placeableBuildings = this.CardManager.GetSortedPlaceableBuildings(false, null, false);
            // Upgrades per card grow with level and are clamped to 0..5; for example level 20
            // gives 120/50 = 2, level 45 gives 270/50 = 5, and level 60 gives 7, clamped to 5.
            int intendedUpgrades = Math.Min(Math.Max(0, (level * 6) / 50), 5);
            int numFilledFoundations = 0;
            // This count includes wall foundations, unlike the foundation list built below.
            foreach (RTSBuilderObject building in this.Buildings)
            {
                if (building.ProtoBuilding.IsFoundation)
                    ++numFilledFoundations;
            }
            int clearCount = Rand.Range(0, expansionsToClear.Count);
            // The number of expansions to clear is limited to the cards left after filling
            // existing foundations, and clamped at zero when there are more foundations than
            // cards.
            int spareCards = placeableBuildings.Count - numFilledFoundations;
            if (clearCount > spareCards) {
                clearCount = spareCards;
            }
            if (clearCount < 0) {
                clearCount = 0;
            }
            List<RTSBuilderObject> buildingFoundations = new List<RTSBuilderObject>();
            foreach (RTSBuilderObject building in this.Buildings) {
                // Foundations whose proto name contains "wall" are excluded from being filled with
                // building cards.
                if (((building != null && building.ProtoBuilding != null) && (building.ProtoBuilding.IsFoundation && !building.ProtoBuilding.Name.Contains("wall")))) {
                    buildingFoundations.Add(building);
                }
            }
            if (placeableBuildings.Count > 0) {
                foreach (RTSBuilderObject foundation in buildingFoundations) {
                    // Random cards are tried until one can be placed; each tried card is upgraded
                    // and removed from the pool before the placement check, so a card that fails
                    // to place is still used up.
                    while (placeableBuildings.Count > 0) {
                        int index = Rand.Range(0, placeableBuildings.Count);
                        RTSCardInstanceData card = placeableBuildings[index];
                        for (int i = 0; i < intendedUpgrades; i++) {
                            card.Upgrade(this, -1, true);
                        }
                        placeableBuildings.RemoveAt(index);
                        PlaceCardOnFoundationCommand placeInFoundation = new PlaceCardOnFoundationCommand(foundation.InstanceID, card.mInventoryIdx);
                        List<string> failureReasonsOut = new List<string>();
                        if (placeInFoundation.CanExecute(this, failureReasonsOut)) {
                            this.ProcessCommand(placeInFoundation);
                            break;
                        }
                    }
                    // Once the pool is empty the remaining foundations are left unfilled.
                    if (placeableBuildings.Count <= 0) {
                        break;
                    }
                }
            }
            // Each pass clears one fringe expansion and tries to place a card on it; clearCount is
            // decremented on every pass, so the loop ends even if no fringe expansion is left to
            // pick.
            while (((expansionsToClear.Count != 0) && (clearCount-- > 0)) && (placeableBuildings.Count > 0)) {
                int fringeCount = 0;
                for (int i = 0; i < expansionsToClear.Count; i++) {
                    RTSBuilderObject expansion = expansionsToClear[i];
                    if (expansion.ExpansionData.IsFringeExpansion) {
                        fringeCount++;
                    }
                }
                // A random fringe expansion is chosen by counting down fringePick while skipping
                // non-fringe entries.
                int fringePick = Rand.Range(0, fringeCount);
                for (int i = 0; i < expansionsToClear.Count; i++) {
                    RTSBuilderObject expansion = expansionsToClear[i];
                    if (!expansion.ExpansionData.IsFringeExpansion)
                        continue;
                    if (fringePick-- > 0)
                        continue;
                    // The expansion is removed from the candidate list before clearing, and the
                    // loop breaks right after because the indices have shifted.
                    expansionsToClear.RemoveAt(i);
                    this.ClearExpansion(expansion);
                    while (placeableBuildings.Count > 0) {
                        int index = Rand.Range(0, placeableBuildings.Count);
                        RTSCardInstanceData card = placeableBuildings[index];
                        for (int j = 0; j < intendedUpgrades; j++) {
                            card.Upgrade(this, -1, true);
                        }
                        placeableBuildings.RemoveAt(index);
                        PlaceCardOnFoundationCommand placeInFoundation = new PlaceCardOnFoundationCommand(expansion.InstanceID, card.mInventoryIdx);
                        List<string> failureReasons = new List<string>();
                        if (placeInFoundation.CanExecute(this, failureReasons)) {
                            this.ProcessCommand(placeInFoundation);
                            break;
                        }
                    }
                    break;
                }
            }
            ProtoPlayerRank protoPlayerRank = RTSData.LoadedData.GetPlayerRankForXp(this.PlayerXp);
            if (protoPlayerRank != null) {
                // Walls and expansion blockers are left out of the count of buildings that can
                // receive interior walls.
                int numBuildings = 0;
                foreach (RTSBuilderObject building in this.Buildings) {
                    if (building.IsExpansionBlocker || building.IsWall) {
                        continue;
                    }
                    numBuildings++;
                }
                if (numBuildings > 0) {
                    // A random number of interior walls up to the rank's InteriorWallCap is
                    // recorded as purchased.
                    NumInteriorWallsPurchased = Rand.Range(0, protoPlayerRank.InteriorWallCap + 1);
                    for (int i = 0; i < NumInteriorWallsPurchased; i++) {
                        int buildingRand = Rand.Range(0, numBuildings);
                        RTSBuilderObject chosenBuilding = null;
                        foreach (RTSBuilderObject building in this.Buildings) {
                            if (building.IsExpansionBlocker) {
                                continue;
                            }
                            // The chosen building is the last non-blocker visited while the
                            // pre-decremented counter is still positive: with buildingRand 3 the
                            // second such building is chosen, while 0 or 1 leaves chosenBuilding
                            // null and ends the loop early.
                            if ((--buildingRand) > 0) {
                                chosenBuilding = building;
                            }
                        }
                        if (chosenBuilding == null) {
                            break;
                        }
                        // A random side is picked, and the Contains checks keep each building id
                        // at most once per side, so the side lists can hold fewer entries than
                        // NumInteriorWallsPurchased.
                        switch (Rand.Range(0, 4)) {
                            case 0:
                                if (!InteriorWallsNorth.Contains(chosenBuilding.InstanceID))
                                    InteriorWallsNorth.Add(chosenBuilding.InstanceID);
                                break;
                            case 1:
                                if (!InteriorWallsEast.Contains(chosenBuilding.InstanceID))
                                    InteriorWallsEast.Add(chosenBuilding.InstanceID);
                                break;
                            case 2:
                                if (!InteriorWallsSouth.Contains(chosenBuilding.InstanceID))
                                    InteriorWallsSouth.Add(chosenBuilding.InstanceID);
                                break;
                            case 3:
                                if (!InteriorWallsWest.Contains(chosenBuilding.InstanceID))
                                    InteriorWallsWest.Add(chosenBuilding.InstanceID);
                                break;
                        }
                    }
                }
            }
            // The wall card is the first unlocked building card whose building family contains
            // "wall".
            RTSCardInstanceData wallCard = null;
            placeableBuildings = this.CardManager.GetUnlockedCardsWithTag(ProtoCard.Tags.building, null);
            foreach (RTSCardInstanceData card in placeableBuildings) {
                ProtoBuilding pBuilding = card.GetAssociatedProtoBuilding();
                if (pBuilding != null && pBuilding.Family.Contains("wall")) {
                    wallCard = card;
                    break;
                }
            }
            // The wall card is socketed only when its building's required rank is within the
            // target level, after the same number of upgrades the other cards got.
            if (wallCard != null && wallCard.GetAssociatedProtoBuilding().RequiredRank <= level) {
                for (int i = 0; i < intendedUpgrades; i++) {
                    wallCard.Upgrade(this, -1, true);
                }
                SocketWallCardCommand wallCardCommand = new SocketWallCardCommand(wallCard.mInventoryIdx);
                this.ProcessCommand(wallCardCommand);
            }
        }
        
        public void DebugInitializeToLevelComplete(int level)
        {
            // Gold and wood are each topped up by a random amount between their current value and
            // their cap.
            this.DebugInitResource(RTSResource.gold);
            this.DebugInitResource(RTSResource.wood);
        }
        
        private void DebugInitResource(RTSResource resource)
        {
            // Nothing is added when the amount already meets or exceeds the cap.
            FixedPointNumber cap = this.GetResourceCap(resource);
            FixedPointNumber current = this.GetResourceAmount(resource);
            if (current < cap) {
                float add = Rand.Range(0f, (cap - current).ToFloat());
                this.AddResource(resource, FixedPointNumber.Create(add), false);
            }
        }



        /// <summary>
        /// Affordability is judged against the storage caps, not the amounts held, so this is true
        /// whenever both costs could fit in storage.
        /// </summary>
        public bool CanAffordExpansion(RTSBuilderObject expansion) {
            var expansionData = expansion.ExpansionTier.Proto as ProtoExpansionPriceTier;
            FixedPointNumber goldCost = FixedPointNumber.Create(expansionData.GoldCost);
            FixedPointNumber woodCost = FixedPointNumber.Create(expansionData.WoodCost);
            if (goldCost <= GetResourceCap(RTSResource.gold) && woodCost <= GetResourceCap(RTSResource.wood)) {
                return true;
            }
            return false;
        }



        public void FixExpansionList()
        {
            // Repairs the building list in three passes; removals are collected first and done
            // after each foreach, because changing Buildings inside a foreach would invalidate its
            // enumerator.
            HashSet<RTSBuilderObject> addToRemove = new HashSet<RTSBuilderObject>();
            foreach (RTSBuilderObject exBuilding in Buildings)
            {
                if (exBuilding.IsWall && !exBuilding.IsInteriorWall)
                    addToRemove.Add(exBuilding);
            }
            foreach (RTSBuilderObject remove in addToRemove)
                UnregisterBuilding(remove);
            addToRemove.Clear();
            // Second pass: a foundation that has a non-wall, non-foundation building inside its
            // footprint is removed, and that building is moved to where it would sit when socketed
            // into that foundation.
            foreach (RTSBuilderObject foundation in Buildings)
            {
                if (!foundation.ProtoBuilding.IsFoundation)
                    continue;
                Vec2i16 foundcoord = foundation.Position.ToVec2i16();
                foreach (RTSBuilderObject plot in Buildings)
                {
                    if (plot.IsWall || plot.ProtoBuilding.IsFoundation)
                        continue;
                    Vec2i16 plotcoord = plot.Position.ToVec2i16();
                    int xdiff = plotcoord.x - foundcoord.x;
                    int ydiff = plotcoord.y - foundcoord.y;
                    // Example: a foundation at (10,10) with a 4x4 footprint holds a building at
                    // (12,11), since xdiff 2 and ydiff 1 both fall in 0..3.
                    if (xdiff >= 0 && ydiff >= 0 && xdiff < foundation.ProtoBuilding.Footprint.x && ydiff < foundation.ProtoBuilding.Footprint.y)
                    {
                        addToRemove.Add(foundation);
                        // Only the first matching building per foundation is moved, because of the
                        // break that follows.
                        Vec2i16 plotPosAfterFoundChange = ProtoBuilding.CalculateSocketPosition(plotcoord, plot.ProtoBuilding, foundation.ProtoBuilding);
                        plot.Position = plotPosAfterFoundChange.ToFVector2();
                        break;
                    }
                }
            }
            foreach (RTSBuilderObject remove in addToRemove)
                UnregisterBuilding(remove);
            addToRemove.Clear();
            // Third pass: any non-wall building with a foundation proto marks the expansion under
            // its socket position as cleared, unless that position lies in a starting city
            // expansion.
            foreach (RTSBuilderObject plot in Buildings)
            {
                if (plot.IsWall)
                    continue;
                ProtoBuilding foundation = plot.ProtoBuilding.Foundation;
                if (foundation == null)
                    continue;
                Vec2i16 plotPos = plot.Position.ToVec2i16();
                Vec2i16 postPos = ProtoBuilding.CalculateSocketPosition(plotPos, plot.ProtoBuilding, foundation);
                // Positions already recorded as cleared are skipped, which keeps the list free of
                // duplicates.
                int id = ProtoExpansionPriceTier.CoordinateToId(postPos, this.Grid);
                if (mClearedExpansionIds.Contains(id))
                    continue;
                // Example: a starting expansion at (20,20) with a 4x4 foundation footprint covers
                // (20..23, 20..23), so a socket at (22,21) is inside it and is not added.
                bool bIsPrimarySLE = true;
                foreach (Vec2i16 sle in RTSData.ProtoGlobals.StartingCityExpansions)
                {
                    int xdiff = postPos.x - sle.x;
                    int ydiff = postPos.y - sle.y;
                    if (xdiff >= 0 && ydiff >= 0 && xdiff < foundation.Footprint.x && ydiff < foundation.Footprint.y)
                    {
                        bIsPrimarySLE = false;
                        break;
                    }
                }
                if (!bIsPrimarySLE)
                    continue;
                mClearedExpansionIds.Add(id);
            }
        }


        public void ClearExpansion( RTSBuilderObject expansion ) {
            var expansionData = expansion.ExpansionTier.Proto as ProtoExpansionPriceTier;           
            // The id comes from the expansion's position; an already cleared id returns early, so
            // the per-type count is not raised twice.
            int id = ProtoExpansionPriceTier.CoordinateToId(expansion.Position, this.Grid);
            if (mClearedExpansionIds.Contains(id))
                return;

            // Counts how many expansions of each price tier have been cleared.
            if (this.ClearedExpansionTypesOwned.ContainsKey(expansionData.Id))
                this.ClearedExpansionTypesOwned.Increment(expansionData.Id);
            else
            {
                this.ClearedExpansionTypesOwned.Add(expansionData.Id, 1);
            }

            mClearedExpansionIds.Add(id);


            ProtoBuilding pFoundation = expansionData.ReplacementBuildingId.Proto as ProtoBuilding ;
            // Centers the replacement foundation on the expansion: for an expansion at (8,8) with
            // a 6x6 footprint and a 4x4 foundation, pos = 8 + 3 - 2 = (9,9).
            FVector2 pos = expansion.Position + expansion.ProtoBuilding.Footprint.ToFVector2() * FixedPointNumber.OneHalf - pFoundation.Footprint.ToFVector2() * FixedPointNumber.OneHalf;

            // The expansion is removed before the foundation is added so the new building can
            // occupy the same cells.
            RemoveBuildingFromSim( expansion.InstanceID );
                    

            FillBuilding(new RuntimeCardReference(pFoundation.Id, 1, 1), pos);
            // Walls and fringe cell states are refreshed after the map changes, and the quest
            // event is fired last so listeners see the updated map.
            RTSWallBuilder.UpdateWalls(this);
            Grid.RefreshFringeExpansionCellStates();
            this.QuestManager.OnEventFired(new EventDescription("clearing", expansion.ProtoBuilding.Name, "expansion", string.Empty));
        }

        public FixedPointNumber GetPremiumCostForTime(FixedPointNumber time)
        {
            // Both property bags are keyed "0", "1", "2" and so on; every index from 0 to one less
            // than the time bag's count must exist in both bags, or the dictionary lookup throws
            // KeyNotFoundException.
            ProtoPropertyBag timeBag = RTSData.LoadedData.GetProtoObject<ProtoPropertyBag>("gem_time_conversion_ranges");
            Dictionary<string, int> timeRanges = timeBag.GetInts();
            ProtoPropertyBag costBag = RTSData.LoadedData.GetProtoObject<ProtoPropertyBag>("gem_time_conversion_costs");
            Dictionary<string, int> costRanges = costBag.GetInts();

            FixedPointNumber cost = FixedPointNumber.Zero;
            // Any time up to the first breakpoint costs exactly the first cost value.
            if (time <= timeRanges["0"])
            {
                return FixedPointNumber.Create(costRanges["0"]);
            }

            //For segment i in range 1, last, find the range containing the given value
            int i;
            // Index 0 never matches here because times at or below the first breakpoint have
            // already returned, so interpolation always has a valid i - 1.
            for (i = 0; i < timeRanges.Count; ++i)
            {
                if (time < timeRanges[i.ToString()])
                {
                    long midpointY= costRanges[(i - 1).ToString()];
                    long rangeHeightY = costRanges[i.ToString()] - costRanges[(i - 1).ToString()];
                    FixedPointNumber xRatio = (time - timeRanges[(i - 1).ToString()]);
                    FixedPointNumber rangeLengthX = timeRanges[i.ToString()] - timeRanges[(i - 1).ToString()];
                    // Linear interpolation between breakpoints i - 1 and i. Example with times
                    // {60, 3600} and costs {1, 20}: time 1830 gives 1 + 19 * 1770 / 3540 = 10.5.
                    cost = midpointY + (rangeHeightY * xRatio / rangeLengthX);
                    // Adding one half before truncating rounds half up, so 10.5 becomes 11.
                    return (int)( cost + FixedPointNumber.OneHalf );
                }
                else if (time == timeRanges[i.ToString()])
                {
                    cost = cost + costRanges[i.ToString()];
                    return cost;
                }
            }

            // Times past the last breakpoint extrapolate along the final segment, which needs at
            // least two breakpoints; with the example above, time 7140 gives 1 + 19 * 7080 / 3540
            // = 39.
            long midpointY2 = costRanges[(timeRanges.Count - 2).ToString()];
            long rangeHeightY2 = costRanges[(timeRanges.Count - 1).ToString()] - costRanges[(timeRanges.Count - 2).ToString()];
            FixedPointNumber xRatio2 = (time - timeRanges[(timeRanges.Count - 2).ToString()]);
            FixedPointNumber rangeLengthX2 = timeRanges[(timeRanges.Count - 1).ToString()] - timeRanges[(timeRanges.Count - 2).ToString()];
            cost = midpointY2 + (rangeHeightY2 * xRatio2 / rangeLengthX2);
            return (int)( cost + FixedPointNumber.OneHalf );
        }
        




    }

}
