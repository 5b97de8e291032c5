/*
 * Handles map unlock checks, random ambient building placement, raid loot claims, gift and avenge
 * data intake, game-feed response tracking with social reward points, and binary save and load of
 * the builder sim's state. The four feed-response dictionaries are shared state:
 * AddGameFeedResponse prunes and fills them, HaveRespondedToGameFeed and
 * CalculatePointsForGameFeedResponse query them, and Save and Load persist them. Save writes the
 * current layout after the base class data. Load reads the same fields in the same order and uses
 * the stored version to skip fields that older layouts wrote and to read fields that only newer
 * layouts contain.
 */
using System;
using System.Collections.Generic;
using System.IO;

using EVVONEX.Core;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;
using EVVONEX.Core.Time;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Stats;

namespace EVVONEX.PELMEVEL.RTS
{
    public sealed partial class RTSBuilderSim : RTSSimulation
    {
        /// <summary>
        /// Drops the pending generated battle. Calling it when none is set goes through
        /// BFDebug.Assert and returns without changing anything.
        /// </summary>
        public void RemoveGenerateBattle() {
            if (mGeneratedBattle == null) {
                BFDebug.Assert("mGeneratedBattle == null");
                return;
            }
            mGeneratedBattle = null;
        }

        public bool CheckAmbientSpawn(bool sessionStart)
        {
            // Delegates to AmbientManager, passing this sim so the manager can inspect and change
            // it.
            bool result = AmbientManager.CheckAmbientSpawn(this, sessionStart);
            return result;
        }

        /// <summary>
        /// Returns true when any gate blocks the map, checked in this order: prerequisite map
        /// stars, a god whose unlock disables the map, a required quest, then player rank and god
        /// level together. For example, if the map needs 2 stars on map A and MapProgress[A] is 1,
        /// it returns true at the first check.
        /// </summary>
        public bool IsMapLocked(ProtoMap map) {
            if (map.RequiredUnlockMapId.IsNotNull)
            {
                //if the map has an unlock requirement, check if its been completed.
                if (!MapProgress.ContainsKey(map.RequiredUnlockMapId) || MapProgress[map.RequiredUnlockMapId] < map.RequiredStarsToUnlock)
                {
                    return true;
                }
            }

            // Read before the early-outs but used only in the final check. A null here means the
            // map names no god, and the current god is used instead.
            ProtoGod mapGod = map.GodForGodLevelRequired.Proto as ProtoGod;

            ProtoGod disableForGodUnlocked = map.DisableForGodUnlocked.Proto as ProtoGod;
            if (disableForGodUnlocked != null)
            {
                //if this map is disabled because a god is unlocked, then skip it.
                if (GodManager.GodUnlocked(disableForGodUnlocked))
                {
                    return true;
                }
            }

            //the map is hidden until the player completes the required quest
            if (map.ProtoQuestCompleteRequirement.IsNotNull)
            {
                if(!QuestManager.IsQuestCompleted(map.ProtoQuestCompleteRequirement))
                {
                    return true;
                }
            }

            // When the map names no god, its god-level requirement is checked against the player's
            // current god. If there is no current god either, the map stays locked.
            if (mapGod == null)
            {
                mapGod = GetCurrentGod();
            }
                
            // Rank comes from converting PlayerXp through the loaded rank table. The repeated star
            // check cannot throw on the indexer, because an unlock map ID that is missing or short
            // of stars already returned true above.
            if ((RTSData.LoadedData.GetPlayerRankForXp(PlayerXp).Level >= map.PlayerRankRequired) &&
                (mapGod != null && GodManager.GetGodLevel(mapGod.Id) >= map.GodLevelRequired) &&
                (map.RequiredUnlockMapId.IsNull ||
                (mMapProgress[map.RequiredUnlockMapId] >= map.RequiredStarsToUnlock) ))
            {
                return false;
            }            

            return true;
        }

        /// <summary>
        /// True only if every cell of the footprint placed at gridPos is set in placeableCells. The
        /// first clear cell stops the scan, and a footprint that yields no cells gives false.
        /// </summary>
        bool IsPositionValidForPlacement(BitSet placeableCells, Vec2i16 gridPos, Vec2i16 footprint)
        {
            bool validPosition = false;
            foreach (GridCellPosition cell in Map.Cells(gridPos, footprint, true))
            {
                if (placeableCells[cell.Index])
                {
                    validPosition = true;
                }
                else
                {
                    validPosition = false;
                    break;
                }
            }

            return validPosition;
        }

        /// <summary>
        /// Builds a mask of cells where bldg may go, limits it to buildable zones and removes
        /// pathing obstructions. It then keeps every set cell whose full footprint fits and picks
        /// one at random into pos. It returns false for a null building, an empty mask or no
        /// fitting cell, and pos is left unchanged in those cases.
        /// </summary>
        public bool GetAmbientPosition(ProtoBuilding bldg,
            ref FVector2 pos,
            int avoidHarvestables = 0)
        {
            if (bldg == null) {
                BFDebug.Assert("bldg != null");
                return false;
            }

            BitSet placeableCells = null;
            Map.SetupBuildingPlacementCells(bldg, ref placeableCells);
            Map.ConstrainBuildingPlacementCellsToBuildableZones(bldg, placeableCells);
            // Clears every cell that the grid marks as a pathing obstruction, so the footprint
            // test below also avoids them.
            placeableCells.AndNot(Grid.PathingCellObstructions);
            if (placeableCells.IsAllClear) {
                return false;
            }

            Vec2i16 footprint = bldg.Footprint;
            // The candidate list is kept in a field and reused, so each call starts from an empty
            // list without allocating a new one.
            if (mGetAmbientPositionValidCells == null) {
                mGetAmbientPositionValidCells = new List<GridCellPosition>();
            }
            else {
                mGetAmbientPositionValidCells.Clear();
            }

            // Each set cell is tried as the gridPos origin of the footprint, and the footprint
            // must lie entirely inside the mask.
            foreach (int cellIndex in placeableCells.SetBitIndices) {
                //straight conversion
                Map.ConvertGridIndexToGridCoords(cellIndex, out Vec2i16 gridPos);

                bool validPosition = IsPositionValidForPlacement(placeableCells, gridPos, footprint);

                if (validPosition)
                {
                    GridCellPosition cell = new GridCellPosition(cellIndex, gridPos);
                    mGetAmbientPositionValidCells.Add(cell);
                }
            }

            if (mGetAmbientPositionValidCells.Count == 0) {
                return false;
            }


            // The draw advances mSlotMachineRand, whose state Save writes, so the chosen cell
            // depends on the saved random state.
            GridCellPosition goodcell = mGetAmbientPositionValidCells[mSlotMachineRand.Range(0, mGetAmbientPositionValidCells.Count)];



            pos = goodcell.Coords.ToFVector2();

            return true;
        }

        /// <summary>
        /// For each opponent building, the claimed share of its exposed gold and wood is one minus
        /// its remaining health fraction. For example, 100 gold at health 0.25 gives 75. A building
        /// missing from the summary gets default(FixedPointNumber) as health, because TryGetValue
        /// overwrites the initial value on a miss.
        /// </summary>
        public static RaidableResources CalculateClaimedResources(GeneratedBattle generatedBattle,
            BattleSummary summary) {
            BFDebug.Assert(generatedBattle != null, "null generatedBattle");
            BFDebug.Assert(generatedBattle.OpponentData != null, "null generatedBattle.OpponentData");
            BFDebug.Assert(generatedBattle.OpponentData.ExposedResourcesByBuilding != null,
                "null generatedBattle.OpponentData.ExposedResourcesByBuilding");
            BFDebug.Assert(summary != null, "null summary");
            BFDebug.Assert(summary.BuildingHealthPercents != null, "null summary.BuildingHealthPercents");

            RaidableResources claimed = new RaidableResources();
            foreach (KeyValuePair<int, RaidableResources> kvp in generatedBattle.OpponentData.ExposedResourcesByBuilding) {
                BFDebug.Assert(kvp.Value != null, "kvp.Value generatedBattle");
                FixedPointNumber health = FixedPointNumber.Zero;
                summary.BuildingHealthPercents.TryGetValue(kvp.Key, out health);

                FixedPointNumber claimAmount = FixedPointNumber.One - health;
                if (kvp.Value.Gold > FixedPointNumber.Zero) {
                    claimed.Gold += kvp.Value.Gold * claimAmount;
                }

                if (kvp.Value.Wood > FixedPointNumber.Zero) {
                    claimed.Wood += kvp.Value.Wood * claimAmount;
                }
            }

            // Totals are floored only after summing every building, so fractions from several
            // buildings can add up. For example, 40.6 and 35.5 give 76.1, which floors to 76.
            claimed.Gold = FixedPointNumber.Floor(claimed.Gold);
            claimed.Wood = FixedPointNumber.Floor(claimed.Wood);
            // Loss caps apply only when the opponent has a user with a BFID other than -1. The
            // rank is looked up by ID built from the level, so level 7 uses "rank_7", and each
            // resource is then limited to that rank's cap.
            if (generatedBattle.OpponentData.User != null
                && generatedBattle.OpponentData.User.BFID != -1L) {
                ProtoPlayerRank protoRank = RTSData.LoadedData.GetProtoObject<ProtoPlayerRank>(string.Format("rank_{0}", generatedBattle.OpponentData.User.Level));
                claimed.Gold = FixedPointNumber.Min(claimed.Gold, protoRank.GoldLossCap);
                claimed.Wood = FixedPointNumber.Min(claimed.Wood, protoRank.WoodLossCap);
            }

            return claimed;
        }

        /// <summary>
        /// Counts the gift in SimStats and rolls the random table named by the "table" entry
        /// through RollAndGrant. It then logs each newly unlocked card as a Gift gain. Without a
        /// "table" entry it returns an empty list, and nothing but the gift counter changes.
        /// </summary>
        public List<RandomItemResult> ClaimGift(Dictionary<string, object> giftData, int bfid = -1) {
            List<RandomItemResult> results = new List<RandomItemResult>();
            SimStats.StoreGiftReceived();

            object tableObject = null;
            if (giftData.TryGetValue("table", out tableObject))
            {
                string protoTableId = tableObject as string;
                ProtoRandomTable protoRandomTable = RTSData.LoadedData.GetProtoObject<ProtoRandomTable>(protoTableId);

                Console.WriteLine($"Found protoRandomTable {protoTableId}  protoRandomTable: {(protoRandomTable != null ? "valid" : "invalid")}");

                List<RandomItemResult> result = null;
                result = new List<RandomItemResult>();
                // The returned list replaces results, while the list passed by ref is the one
                // handed to GetCardResult below.
                results = RollAndGrant(protoRandomTable, ref result);
                if (results != null) {
                    foreach (RandomItemResult randomResult in results) {
                        if (randomResult.Type == ProtoRandomItem.ItemType.resource) {
                            switch (randomResult.Value) {
                                case "gold":
                                    break;
                                case "gems":
                                    break;
                                case "wood":
                                    break;
                                case "food":
                                    break;
                            }
                        } else if (randomResult.Type == ProtoRandomItem.ItemType.card) {
                            ProtoCard card = randomResult.ProtoId.Proto as ProtoCard;
                        }
                    }
                }
                List<RTSCardInstanceData> newlyUnlockedCards = GetCardResult(result);
                if (newlyUnlockedCards.Count > 0) {
                    // Milliseconds since the epoch are divided by 1000 to get whole seconds, taken
                    // from the machine clock rather than the sim's Now.
                    long timestamp_s = TimeUtils.ToMillisecondsSinceUnixEpoch(DateTime.Now) / 1000;
                    foreach (RTSCardInstanceData cardInstance in newlyUnlockedCards) {
                        StatsTracking.LogBFECardGain(cardInstance, timestamp_s, StatsTracking.transactionType.Gift);
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Expects the "town" dictionary for the opponent and the "def" dictionary for the original
        /// defender. The attacker's trophies and rating come from the top level of data, and the
        /// defender's come from "town". It returns false on a missing entry, bad builder data or
        /// any exception while parsing.
        /// </summary>
        public bool StoreAvengeData(Dictionary<string, object> data) {
            Console.WriteLine("StoreAvengeData a");
            if (data == null) {
                Console.WriteLine("StoreAvengeData data == null");
                BFDebug.Assert("data is null");
                return false;
            }
            Console.WriteLine("StoreAvengeData b");

            Dictionary<string, object> opponentData = data.GetOrDefault("town", null) as Dictionary<string, object>;
            if (opponentData == null) {
                Console.WriteLine("StoreAvengeData opponentData == null");
                BFDebug.Assert("data missing valid 'town' entry.");
                return false;
            }
            Console.WriteLine("StoreAvengeData c");

            Dictionary<string, object> origDefenderData = data.GetOrDefault("def", null) as Dictionary<string, object>;
            if (origDefenderData == null) {
                Console.WriteLine("StoreAvengeData origDefenderData == null");
                BFDebug.Assert("data missing valid 'def' entry.");
                return false;
            }
            Console.WriteLine("StoreAvengeData d");

            try {
                int attackerTrophies = 0;
                // These defaults stand in case GetTrophiesAndRating leaves the values unchanged.
                FixedPointNumber attackerRating = FixedPointNumber.One;
                GetTrophiesAndRating(data, out attackerTrophies, out attackerRating);

                long origDefenderBFID = origDefenderData.GetOrDefaultAs("bfid", 0L);
                Console.WriteLine($"StoreAvengeData e {origDefenderBFID}");

                long opponentBFID = opponentData.GetOrDefaultAs("bfid", 0L);
                string opDescrCompressed = opponentData.GetOrDefaultAs("data", (string)null);
                // The opponent's town arrives as a base64 string in the "data" entry, and this sim
                // is passed to the decoder.
                OpponentBuilderData builderData = OpponentBuilderData.Base64DecodeAndDeserialize(opDescrCompressed, this);
                Console.WriteLine("StoreAvengeData f");
                int defenderTrophies = 0;
                FixedPointNumber defenderRating = FixedPointNumber.One;
                GetTrophiesAndRating(opponentData, out defenderTrophies, out defenderRating);
                builderData.AttackerTrophies = attackerTrophies;
                builderData.DefenderTrophies = defenderTrophies;
                builderData.AttackerRating = attackerRating;
                builderData.DefenderRating = defenderRating;
                Console.WriteLine($"OpponentData:  AttackerTrophies {builderData.AttackerTrophies},  DefenderTrophies {builderData.DefenderTrophies}, AttackerRating {builderData.AttackerRating}, DefenderRating {builderData.DefenderRating}");


                
                // AvengeNodeData is replaced only when the buildings pass the PvP check and the
                // map has a real ID. Otherwise the previous avenge node stays in place.
                if (BuildingListIsValidForPvp(builderData.Buildings) && builderData.Map != null && builderData.Map.Id != ProtoId.Null) {
                    AvengeNodeData = new RTSPvpNodeData();
                    AvengeNodeData.GodType = builderData.User.Patron;
                    AvengeNodeData.Level = builderData.User.Level;
                    AvengeNodeData.BuilderData = builderData;
                    AvengeNodeData.OpponentBFID = opponentBFID;
                    AvengeNodeData.Completed = false;
                    // DataField carries the original defender's BFID, so the node records whom the
                    // player is avenging.
                    AvengeNodeData.DataField = origDefenderBFID;
                    Console.WriteLine("Added AvengeNodeData");
                    Console.WriteLine($" AvengeNodeData.BuilderData: {AvengeNodeData.BuilderData}");
                  
                } else {
                    BFDebug.Assert("avenge opponent builder info has bad data.  bfid:{0}", opponentBFID);
                    return false;
                }
            }
            catch (Exception ex) {
                BFDebug.Assert("avenge opponent data entry has invalid data. {0}", ex);
                return false;
            }

            Console.WriteLine("StoreAvengeData h");
            return true;
        }

        /// <summary>
        /// Prunes all four feed-response dictionaries with the same cutoff.
        /// </summary>
        private void ClearReponsesBefore(long timestamp) {
            ClearReponsesBefore(mRecentGameFeedLikes, timestamp);
            ClearReponsesBefore(mRecentGameFeedComments, timestamp);
            ClearReponsesBefore(mRecentGameFeedViews, timestamp);
            ClearReponsesBefore(mRecentGameFeedReshares, timestamp);
        }

        /// <summary>
        /// Keys are collected first and removed afterwards, because removing from a Dictionary
        /// while enumerating it throws InvalidOperationException. Entries stamped exactly at the
        /// cutoff are kept.
        /// </summary>
        private void ClearReponsesBefore(Dictionary<string, long> collection, long timestamp) {
            List<string> removals = new List<string>();
            foreach (KeyValuePair<string, long> kvp in collection) {
                if (kvp.Value < timestamp) {
                    removals.Add(kvp.Key);
                }
            }
            foreach (string removal in removals) {
                collection.Remove(removal);
            }
        }

        /// <summary>
        /// Accepts only "like", "comment", "view" and "reshare". Any other type goes through
        /// BFDebug.Assert and reports false.
        /// </summary>
        public bool HaveRespondedToGameFeed(string feedId, string type) {
            switch (type) {
                case "like":
                    return mRecentGameFeedLikes.ContainsKey(feedId);
                case "comment":
                    return mRecentGameFeedComments.ContainsKey(feedId);
                case "view":
                    return mRecentGameFeedViews.ContainsKey(feedId);
                case "reshare":
                    return mRecentGameFeedReshares.ContainsKey(feedId);
                default: {
                        BFDebug.Assert("Bad type passed in to HaveRespondedToGameFeed");
                        return false;
                    }
            }
        }

        /// <summary>
        /// Prunes first, so the dictionaries only hold responses within FEED_LIFETIME of the sim's
        /// Now. The cutoff is in milliseconds since the epoch, so stored timestamps must use the
        /// same unit. A repeated feedId keeps its first timestamp, and an unknown type adds
        /// nothing.
        /// </summary>
        public void AddGameFeedResponse(string feedId, long timestamp, string type) {
            // Remove out of date responses
            ClearReponsesBefore(TimeUtils.ToMillisecondsSinceUnixEpoch(Now) - FeedManager.FEED_LIFETIME);

            switch (type) {
                case "like": {
                        if (!mRecentGameFeedLikes.ContainsKey(feedId)) {
                            mRecentGameFeedLikes.Add(feedId, timestamp);
                        }
                        break;
                    }
                case "comment": {
                        if (!mRecentGameFeedComments.ContainsKey(feedId)) {
                            mRecentGameFeedComments.Add(feedId, timestamp);
                        }
                        break;
                    }
                case "view": {
                        if (!mRecentGameFeedViews.ContainsKey(feedId)) {
                            mRecentGameFeedViews.Add(feedId, timestamp);
                        }
                        break;
                    }
                case "reshare": {
                        if (!mRecentGameFeedReshares.ContainsKey(feedId)) {
                            mRecentGameFeedReshares.Add(feedId, timestamp);
                        }
                        break;
                    }
            }
        }

        // Used to determine points for responding to a game feed
        // Returns only the points above the best response already made, or 0
        public int CalculatePointsForGameFeedResponse(string feedId, string type) {
            // Must be called before AddGameFeedResponse for the same type; otherwise that type
            // already counts as existing and the result is 0. For example, with like = 1 and
            // comment = 5, commenting on a liked feed gives 4, while liking a commented feed gives
            // 0.
            int requestedPoints = GetPointsForFeedResponseType(type);
            int existingMaxPoints = 0;

            if(HaveRespondedToGameFeed(feedId, "like")) {
                existingMaxPoints = Math.Max(existingMaxPoints, GetPointsForFeedResponseType("like"));
            }
            if (HaveRespondedToGameFeed(feedId, "comment")) {
                existingMaxPoints = Math.Max(existingMaxPoints, GetPointsForFeedResponseType("comment"));
            }
            if (HaveRespondedToGameFeed(feedId, "view")) {
                existingMaxPoints = Math.Max(existingMaxPoints, GetPointsForFeedResponseType("view"));
            }
            if (HaveRespondedToGameFeed(feedId, "reshare")) {
                existingMaxPoints = Math.Max(existingMaxPoints, GetPointsForFeedResponseType("reshare"));
            }

            if (requestedPoints > existingMaxPoints) {
                return requestedPoints - existingMaxPoints;
            }
            return 0;
        }

        /// <summary>
        /// Point values come from the social globals. An unknown type goes through BFDebug.Assert
        /// and scores 0.
        /// </summary>
        public int GetPointsForFeedResponseType(string type) {
            switch(type) {
                case "like": return RTSData.ProtoGlobals.Social.PointsForLike;
                case "comment": return RTSData.ProtoGlobals.Social.PointsForComment;
                case "view": return RTSData.ProtoGlobals.Social.PointsForView;
                case "reshare": return RTSData.ProtoGlobals.Social.PointsForReshare;
                default: 
                    BFDebug.Assert("Bad type passed in to GetPointsForFeedResponse");
                    return 0;
            }
        }

        /// <summary>
        /// Both values must be boxed longs, because unboxing with (long) throws
        /// InvalidCastException for any other boxed type. If either key is missing, it returns
        /// false and changes no state.
        /// </summary>
        public bool UpdateSocialReward(Dictionary<string, object> data) {
            object reward;
            if (!data.TryGetValue("reward", out reward)) {
                return false;
            }
            int points_reward = (int)(long)reward;

            object period;
            if (!data.TryGetValue("period", out period)) {
                return false;
            }
            int period_reward = (int)(long)period;


            // Caps the server's total at the daily limit. For example, a reward of 250 with a cap
            // of 200 stores 200.
            points_reward = Math.Min(points_reward, RTSData.ProtoGlobals.Social.PointsDailyCap);

            SocialRewardPointsDay = period_reward;
            SocialRewardPointsAvailable = points_reward;

            return true;
        }

        /// <summary>
        /// Periods are counted by FeedManager, and only the points from the period just finished
        /// can be claimed. For example, with current period 10 it is ready when points are above 0,
        /// LastDaySocialRewardClaimed is below 9 and SocialRewardPointsDay is 9.
        /// </summary>
        public bool IsSocialRewardReady() {
            int currentPeriod = (int)FeedManager.GetCurrentTimePeriodForSocialReward(this);
            int priorPeriod = currentPeriod - 1;

            // This bool indicates the reward is ready when:
            // There are points available and
            // The player hasn't already claimed the reward for PriorPeriod and
            // The server indicates that the mostly recent points are from PriorPeriod
            if (SocialRewardPointsAvailable > 0 &&
                LastDaySocialRewardClaimed < priorPeriod &&
                SocialRewardPointsDay == priorPeriod) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gives 0 whenever the reward is not ready, even if points are stored.
        /// </summary>
        public int GetAvailableSocialReward() {
            if (IsSocialRewardReady()) {
                return SocialRewardPointsAvailable;
            }
            return 0;
        }

        /// <summary>
        /// Written after the base class data, and Load branches on it. Adding a field means raising
        /// this value, appending the write at the end of Save and reading it at the end of Load
        /// behind a matching version check.
        /// </summary>
        const ushort cSerializationVersion = 17;
        /// <summary>
        /// The write order is the stream format, so every step here has a read at the same position
        /// in Load. Moving or removing a write shifts every field after it.
        /// </summary>
        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer) {
            base.Save(registry, writer);

            writer.Write(cSerializationVersion);

            writer.Write(ProtoDataVersion);

            writer.WriteList(Resources);

            registry.Write(writer, mPlayer);

            writer.Write(PlayerXp);

            // Saving the random state keeps later draws, such as ambient placement, continuing
            // from the same sequence after a load.
            writer.Write(SlotMachineRand);
            registry.Write(writer, Army);
            registry.Write(writer, CardManager);

            registry.Write(writer, mGeneratedBattle);

            writer.Write7BitEncodedInt32(mAssociatedTemple);
            writer.Write7BitEncodedInt32(mAssociatedWall);

            registry.Write(writer, AttackRecordManager);

            registry.Write(writer, SimStats);

            writer.WriteDictionary(MapProgress);

            registry.Write(writer, this.QuestManager);

            writer.WriteBitSet(mPlayerDebugFlags, false);

            writer.Write(NextAllowedTempleSwitch);

            registry.WriteList(writer, RecentBuilderTaskCommandCompletions);

            // The feed dictionaries are saved unpruned, and pruning happens the next time
            // AddGameFeedResponse runs.
            writer.WriteDictionary(mRecentGameFeedLikes);
            writer.WriteDictionary(mRecentGameFeedComments);
            writer.WriteDictionary(mRecentGameFeedViews);
            writer.WriteDictionary(mRecentGameFeedReshares);

            writer.Write7BitEncodedInt32(LastDaySocialRewardClaimed);
            writer.Write7BitEncodedInt32(SocialRewardPointsAvailable);
            writer.Write7BitEncodedInt32(SocialRewardPointsDay);

            writer.Write(CalendarRewardAvailableTime);
            writer.Write(CalendarRewardMonthStartTime);
            writer.Write7BitEncodedInt32(CalendarRewardMonth);
            writer.Write7BitEncodedInt32(CalendarRewardDaysConsumed);

            writer.Write7BitEncodedInt32(StatEventID);

            writer.Write7BitEncodedInt32(BoostCard);
            registry.Write(writer, BoostCardConsumeCommand);

            writer.Write(XPGained);
            writer.Write(GodXPGained);

            writer.Write7BitEncodedInt32(mPurchasedConnectionSlots);

            registry.Write(writer, AvengeNodeData);

            writer.Write7BitEncodedInt64(mSessionNumFollowers);
            writer.Write7BitEncodedInt64(mSessionNumFriends);
            writer.Write7BitEncodedInt64(SessionNumLikes);
            writer.Write7BitEncodedInt64(SessionNumComments);

            writer.WriteDictionary(ClearedExpansionTypesOwned);
            writer.WritePositiveInt32List(mClearedExpansionIds);

            writer.WriteList(InteriorWallsNorth);
            writer.WriteList(InteriorWallsEast);
            writer.WriteList(InteriorWallsSouth);
            writer.WriteList(InteriorWallsWest);
            writer.Write7BitEncodedInt32(NumInteriorWallsPurchased);
            // (serialize as actual arrays made before release of list conversion)
            writer.WriteList(mInteriorEastWallLines);
            writer.WriteList(mInteriorNorthWallLines);

            registry.Write(writer, this.GodManager);

            writer.Write(mFirstUseTime);

            writer.Write7BitEncodedInt32(SharedCardIndex);
            registry.Write(writer, this.ScheduledEventManager);

            registry.WriteDictionary(writer, SharedCardUsageList);

            writer.Write7BitEncodedInt32(AccumulatedThanks);

            writer.WriteList(AccumulatedThankingUsers);

            writer.Write(PVEFTUEBattle);

            registry.Write(writer, PopulatedPVPNode);

            // DO NOT MODIFY THIS BLOCK
            // ADD ANY NEW SERIALIZED DATA SO Last is at the end in a different version check block...
            writer.WriteList(RecentPVPOpponents);
            writer.Write(AutomaticPVPRefreshTime);

            writer.Write(LastRareCardRecieved);

            writer.Write7BitEncodedInt32(DebugCalendarDayOffset);

            writer.WriteDictionary(CampaignUnlockCelebrationProgress);
        }

        /// <summary>
        /// Reads fields in exactly the order Save writes them. Fields that older versions lack are
        /// left at whatever value they held before Load, and fields that older versions wrote but
        /// are no longer kept are read and discarded so the stream stays aligned.
        /// </summary>
        public override void Load(SerializationTypeRegistry registry, BinaryReader reader) {
            base.Load(registry, reader);

            // The stored version is read here and checked against the current one before any
            // version-gated field is read.
            ushort version = reader.ReadVersion(cSerializationVersion);

            ProtoDataVersion = reader.ReadString();

            // cMaxBuilderResources bounds the number of resource entries read.
            Resources = reader.ReadArray<FixedPointNumber>(cMaxBuilderResources);

            mPlayer = registry.Read<RTSPlayer>(reader);

            PlayerXp = reader.ReadInt32();

            mSlotMachineRand = reader.Read<EVVONEX.Core.Random>();

            Army = registry.Read<RTSArmy>(reader);

            CardManager = registry.Read<RTSCardManager>(reader);

            // Versions up to 9 stored a world manager at this point, so it is read and discarded
            // to keep later reads aligned.
            if (version <= 9) {
                var worldmanager = registry.Read<RTSWorldManager>(reader);
            }

            // AmbientManager is not part of the stream and is created only if the sim has none
            // yet.
            if (AmbientManager == null) {
                AmbientManager = new AmbientManager();
            }

            mGeneratedBattle = registry.Read<GeneratedBattle>(reader);

            mAssociatedTemple = reader.Read7BitEncodedInt32();
            mAssociatedWall = reader.Read7BitEncodedInt32();

            AttackRecordManager = registry.Read<AttackRecordManager>(reader);

            SimStats = registry.Read<SimStats>(reader);

            reader.ReadDictionary(out mMapProgress);

            // After progress is read, every map defined in the loaded data gets an entry. Maps
            // gated by prerequisite stars start at -1 and others at 0, while entries already in
            // the save keep their values.
            var maps = RTSData.LoadedData.GetProtoInstances<ProtoMap>();

            for (var i = 0; i < maps.Count; i++)
            {
                var map = (ProtoMap)maps[i];
                if (map.RequiredUnlockMapId.IsNotNull && map.RequiredStarsToUnlock > 0 && !mMapProgress.ContainsKey(map.Id))
                {
                    mMapProgress.Add(map.Id, -1);
                }
                else if (!mMapProgress.ContainsKey(map.Id))
                {
                    mMapProgress.Add(map.Id, 0);
                }
            }

            QuestManager = registry.Read<QuestManager>(reader);

            reader.ReadBitSet(mPlayerDebugFlags, false);

            NextAllowedTempleSwitch = reader.ReadDateTime();

            RecentBuilderTaskCommandCompletions = registry.ReadList<RTSBuildingTaskCommand>(reader);

            reader.ReadDictionary(out mRecentGameFeedLikes);
            reader.ReadDictionary(out mRecentGameFeedComments);
            reader.ReadDictionary(out mRecentGameFeedViews);
            reader.ReadDictionary(out mRecentGameFeedReshares);

            LastDaySocialRewardClaimed = reader.Read7BitEncodedInt32();
            SocialRewardPointsAvailable = reader.Read7BitEncodedInt32();
            SocialRewardPointsDay = reader.Read7BitEncodedInt32();

            // Versions before 13 stored a list of IDs here, which is read and discarded.
            if (version < 13) {
                reader.ReadList(new List<ProtoId>());
            }

            // Versions before 15 stored a reward chest manager here, which is read and discarded.
            if (version < 15) {
                var ChestManager = registry.Read<RewardChestManager>(reader);
            }

            // Versions before 2 stored one extra integer here, which is read and discarded.
            if (version < 2) {
                int temp = reader.Read7BitEncodedInt32();
            }

            CalendarRewardAvailableTime = reader.ReadDateTime();
            CalendarRewardMonthStartTime = reader.ReadDateTime();
            CalendarRewardMonth = reader.Read7BitEncodedInt32();
            CalendarRewardDaysConsumed = reader.Read7BitEncodedInt32();

            StatEventID = reader.Read7BitEncodedInt32();

            BoostCard = reader.Read7BitEncodedInt32();
            BoostCardConsumeCommand = registry.Read<RTSSimCommand>(reader);

            XPGained = reader.Read<FixedPointNumber>();
            GodXPGained = reader.Read<FixedPointNumber>();

            mPurchasedConnectionSlots = reader.Read7BitEncodedInt32();

            AvengeNodeData = registry.Read<RTSPvpNodeData>(reader);

            mSessionNumFollowers = reader.Read7BitEncodedInt64();
            mSessionNumFriends = reader.Read7BitEncodedInt64();
            SessionNumLikes = reader.Read7BitEncodedInt64();
            SessionNumComments = reader.Read7BitEncodedInt64();

            reader.ReadDictionary(out mClearedExpansionTypesOwned);
            mClearedExpansionIds = reader.ReadPositiveInt32List(mClearedExpansionIds);

            InteriorWallsNorth = reader.ReadList(InteriorWallsNorth);     // (int32)
            InteriorWallsEast = reader.ReadList(InteriorWallsEast);       // (int32)
            InteriorWallsSouth = reader.ReadList(InteriorWallsSouth);     // (int32)
            InteriorWallsWest = reader.ReadList(InteriorWallsWest);       // (int32)
            NumInteriorWallsPurchased = reader.Read7BitEncodedInt32();
            mInteriorEastWallLines = reader.ReadList(mInteriorEastWallLines);
            mInteriorNorthWallLines = reader.ReadList(mInteriorNorthWallLines);

            GodManager = registry.Read<GodManager>(reader);

            mFirstUseTime = reader.ReadDateTime();

            // From here on, each block reads fields in the version order in which they were added
            // to Save.
            if (version >= 3) {
                SharedCardIndex = reader.Read7BitEncodedInt32();
            }

            if (version >= 4) {
                ScheduledEventManager = registry.Read<ScheduledEventManager>(reader);
            }

            if (version >= 5) {
                // Versions 5 to 8 used an older shared-card format, which is converted on read.
                // Version 9 and later read the dictionary directly into the existing
                // SharedCardUsageList.
                if (version <= 8) {
                    SharedCardUsageList = MigrateOldSharedCardUsage(registry, reader);
                } else {
                    SharedCardUsageList = registry.ReadDictionary<long, SharedCardUsageData>(reader, destDict: SharedCardUsageList);
                }
                // Only version 5 wrote this list, so it is consumed and dropped.
                if (version < 6) {
                    // Introduce this list and throw it out since it doesn't get converted anywhere.
                    reader.ReadList(new List<int>());
                }
            }
            if (version >= 7) {
                AccumulatedThanks = reader.Read7BitEncodedInt32();
                AccumulatedThankingUsers = reader.ReadList(AccumulatedThankingUsers);
            }
            if (version >= 8) {
                PVEFTUEBattle = reader.ReadString();
            }
            if (version >= 11) {
                PopulatedPVPNode = registry.Read<RTSPvpNodeData>(reader);
            }

            // DO NOT MODIFY THIS BLOCK
            // ADD ANY NEW SERIALIZED DATA SO Last is at the end in a different version check block...
            {
                // Version 12 added the recent opponent list and the refresh time together, so both
                // are read under one check.
                if (version >= 12) {
                    RecentPVPOpponents = reader.ReadList(RecentPVPOpponents);
                    AutomaticPVPRefreshTime = reader.ReadDateTime();
                }
            }
            

            if (version >= 14) {
                LastRareCardRecieved = reader.Read<ProtoId>();
            }

            if (version >= 16) {
                DebugCalendarDayOffset = reader.Read7BitEncodedInt32();
            }

            // The newest field. Any later addition goes after this block with its own version
            // check.
            if (version >= 17) {
                reader.ReadDictionary(out mCampaignUnlockCelebrationProgress);
            }
        }
    }
}
