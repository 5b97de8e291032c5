/*
 * Builds and holds the setup and rewards for one RTS battle: the opponent base, the attacker army,
 * the battle kind as flags, and a loot map of reward lists keyed by int ids. Each static Create
 * method builds the object through the private constructor, which allocates mLootMap. A matching
 * Generate method then sets the kind flags, records the starting seed and draws keys and reward
 * rolls from the given Random in a fixed order. It stores the keys (StarIds, WinId, TitanKillId,
 * TokenId) so callers can find each reward list, and most factories finish with
 * HackForTempleSetup. Save and Load write and read the fields in one versioned binary order that
 * must stay matched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using UnityEngine;

using Random = EVVONEX.Core.Random;

namespace EVVONEX.PELMEVEL.RTS
{
  
    /// <summary>
    /// Serialized through Save and Load; the public parameterless constructor exists alongside the
    /// private one used by the Create methods.
    /// </summary>
    public sealed class GeneratedBattle : IRegisteredSerializable 
    {
        /// <summary>
        /// Each member's value is the index of its bit in mFlags, and cMaxCount counts the flags
        /// (seven). mFlags is saved as a whole, so new flags belong just before cMaxCount;
        /// reordering would change what the bits in saved data mean.
        /// </summary>
        enum Flags
        {
            IsPvp,
            IsGW,
            IsAIAutoBattle,
            ForBuilderInspectionOnly,
            IsAvenge,
            IsFTUEBattle,
            IsFTUEComplete,
            
            cMaxCount
        }

        /// <summary>
        /// Stores every boolean property below. Load replaces it whole, and the Generate methods
        /// set the bits for their battle kind.
        /// </summary>
        BitVector32 mFlags;


        public bool IsPvp
        {
            get { return mFlags[(int)Flags.IsPvp]; }
            private set { mFlags[(int)Flags.IsPvp] = value; }
        }

        public bool IsGW
        {
            get { return mFlags[(int)Flags.IsGW]; }
            private set { mFlags[(int)Flags.IsGW] = value; }
        }

        public bool IsAvenge
        {
            get { return mFlags[(int)Flags.IsAvenge]; }
            private set { mFlags[(int)Flags.IsAvenge] = value; }
        }

        public bool IsFTUEBattle
        {
            get { return mFlags[(int)Flags.IsFTUEBattle]; }
            // Unlike most flags this setter is public; CreateAIvsSelf sets it to true.
            set { mFlags[(int)Flags.IsFTUEBattle] = value; }
        }

        public bool IsAIAutoBattle
        {
            get { return mFlags[(int)Flags.IsAIAutoBattle]; }
            private set { mFlags[(int)Flags.IsAIAutoBattle] = value; }
        }

        public bool ForBuilderInspectionOnly
        {
            get { return mFlags[(int)Flags.ForBuilderInspectionOnly]; }
            private set { mFlags[(int)Flags.ForBuilderInspectionOnly] = value; }
        }

        public bool IsFTUEComplete
        {
            get { return mFlags[(int)Flags.IsFTUEComplete]; }
            set { mFlags[(int)Flags.IsFTUEComplete] = value; }
        }

        //lootId, list of consumables to Consume
        private Dictionary<int, List<RandomItemResult>> mLootMap;

        /// <summary>
        /// Returns the live dictionary, so a caller that edits it changes this battle's loot and
        /// what Save writes.
        /// </summary>
        public Dictionary<int, List<RandomItemResult>> LootMap
        {
            get { return mLootMap; }
        }

        public RandomItemResult RewardXP;
        /// <summary>
        /// One loot key per star reward, in table order. PvE can skip a star whose secondary table
        /// is missing, so positions here need not match star numbers. AI vs self and builder
        /// inspection battles leave this null.
        /// </summary>
        List<int> mStarIds;
        /// <summary>
        /// Key drawn by CalculateTitanRewards; it has an entry in mLootMap only if a qualifying
        /// titan was found.
        /// </summary>
        int mTitanKillId;

        public List<int> StarIds
        {
            get { return mStarIds; }
        }

        public int TitanKillId
        {
            get { return mTitanKillId; }
        }

        /// <summary>
        /// Key of the win entry, which every Generate method except AI vs self maps to an empty
        /// list.
        /// </summary>
        int mWinId;

        public int WinId
        {
            get { return mWinId; }
        }

        /// <summary>
        /// Stays -1 unless CalculateTokenRewards finds a token reward on the PvP node.
        /// </summary>
        int mTokenId = -1;

        public int TokenId
        {
            get { return mTokenId; }
        }
        int mFiveStarTokenId = -1;

        public int FiveStarTokenId
        {
            get { return mFiveStarTokenId; }
        }

        /// <summary>
        /// Starts at 120. PvE, Self, PvP and Avenge replace it with the BattleTime of a player
        /// rank; GW, AI vs self and builder inspection battles keep it unless Load overwrites it.
        /// </summary>
        public int BattleDuration = 120;

        OpponentBuilderData mOpponentData;
        RTSArmy mAttackerArmy;

        public OpponentBuilderData OpponentData
        {
            get { return mOpponentData; }
        }

        public RTSArmy AttackerArmy
        {
            get { return mAttackerArmy;  }
        }

        /// <summary>
        /// True unless the constructor gets false; GenerateAIvsSelf turns it off.
        /// </summary>
        bool mUseTimer;

        public bool UseTimer
        {
            get { return mUseTimer; }
        }

        /// <summary>
        /// The seed of the Random when generation starts, taken before any key or roll is drawn. AI
        /// vs self and builder inspection battles leave it at 0.
        /// </summary>
        long mRandomSeed;

        public long RandomSeed
        {
            get { return mRandomSeed; }
        }

        #region pve
        /// <summary>
        /// Star rating the player had on this map before; GeneratePve uses it to pick primary or
        /// secondary tables, and CalculateExposedResourcesPvE passes whether it is above zero.
        /// </summary>
        int mBestStarRatingBefore;

        public int BestStarRatingBefore
        {
            get { return mBestStarRatingBefore; }
        }

        public bool IsPvE
        {
            // True for every battle not flagged PvP, GW or Avenge. That includes AI vs self and
            // builder inspection battles, whose kind flags stay false; Self battles count as PvP.
            get { return !IsPvp && !IsGW && !IsAvenge; }
        }

        #endregion

        #region AI vs AI

        /// <summary>
        /// Quest whose AI battle this is; set only by GenerateAIvsSelf and Load.
        /// </summary>
        ProtoId mProtoAIBattleQuestId;

        public ProtoId ProtoAIBattleQuestId
        {
            get { return mProtoAIBattleQuestId; }
        }

        #endregion

        #region UI

        /// <summary>
        /// Only GenerateAvenge (to ProtoId.Null) and Load assign this here.
        /// </summary>
        ProtoId mProtoMapNodeId;

        public ProtoId ProtoMapNodeId
        {
            get { return mProtoMapNodeId; }
        }

        ProtoId mProtoGWNodeId;

        public ProtoId ProtoGWNodeId
        {
            get { return mProtoGWNodeId; }
        }

        /// <summary>
        /// How much total gold and wood will be awarded in this battle (max)
        /// </summary>
        int mTotalGoldAwarded;
        int mTotalWoodAwarded;

        public int TotalGoldAwarded
        {
            get { return mTotalGoldAwarded; }
        }

        public int TotalWoodAwarded
        {
            get { return mTotalWoodAwarded; }
        }

        public int MaxStarsPossible
        {
            // Fixed at three, the same count GeneratePvp and GenerateAvenge use for their star
            // lists.
            get { return 3; }
        }

        /// <summary>
        /// Filled with the id of each chest rolled in PvE and PvP star tables. The chests
        /// themselves are replaced by their contents in the loot lists.
        /// </summary>
        List<ProtoId> mPossibleChestsToUseForUX = new List<ProtoId>();

        public List<ProtoId> PossibleChestsToUseForUX
        {
            get { return mPossibleChestsToUseForUX; }
        }

        /// <summary>
        /// Set by GenerateAvenge; every other kind keeps -1.
        /// </summary>
        long mOriginalDefender = -1;

        public long OriginalDefender
        {
            get { return mOriginalDefender; }
        }

        public ProtoGod DefenderGod
        {
            get
            {
                // Resolved lazily and cached in mDefenderGod. A null result is not cached, so a GW
                // battle, which matches neither branch, returns null and retries on every call.
                if (mDefenderGod == null)
                {
                    // PvE takes the god from the map. PvP and Avenge take it from the opponent's
                    // patron id; Self battles are flagged PvP and take this path too.
                    if (IsPvE)
                    {
                        mDefenderGod = OpponentData.Map.God;
                    }
                    else if (IsPvp || IsAvenge)
                    {
                        string godProtoStringId = OpponentData.User.Patron;
                        mDefenderGod = RTSData.LoadedData.GetProtoObject<ProtoGod>(godProtoStringId);
                    }
                }

                return mDefenderGod;
            }
        }

        public ProtoGod AttackerGod
        {
            get
            {
                // Only the first battle ability is checked, and only a pinned god card yields a
                // god. With no abilities or an unpinned first card, the result stays null and is
                // looked up again on the next call.
                if (mAttackerGod == null && AttackerArmy.BattleAbilities.Count > 0)
                {
                    BattleCardData card = AttackerArmy.BattleAbilities[0];
                    if (card.Ability.ProtoCard.IsPinnedGodCard)
                    {
                        string godProtoStringId = card.Ability.ProtoCard.GodExclusiveTo;
                        mAttackerGod = RTSData.LoadedData.GetProtoObject<ProtoGod>(godProtoStringId);
                    }
                }

                return mAttackerGod;
            }
            
        }

        /// <summary>
        /// Any team other than Attacker or Defender gets null.
        /// </summary>
        public ProtoGod GetTeamGod(Team team)
        {
            switch (team)
            {
                case Team.Attacker:
                    return AttackerGod;
                case Team.Defender:
                    return DefenderGod;
                default:
                    return null;
                
            }
        }

        
        
        #endregion

        #region create methods

        /// <summary>
        /// Caches filled by the two god properties; CreateAIvsSelf writes mDefenderGod directly.
        /// </summary>
        ProtoGod mDefenderGod;
        ProtoGod mAttackerGod;

        /// <summary>
        /// Leaves mLootMap, mStarIds and mOpponentData null until Load fills them.
        /// </summary>
        public GeneratedBattle()
        {


        }

        /// <summary>
        /// Every Create method goes through here, so each generated battle starts with an empty
        /// loot map and the given opponent and army.
        /// </summary>
        private GeneratedBattle(OpponentBuilderData opponentData, RTSArmy attackerArmy, bool useTimer = true)
        {
            mOpponentData = opponentData;
            mAttackerArmy = attackerArmy;
            mLootMap = new Dictionary<int, List<RandomItemResult>>();
            mUseTimer = useTimer;
        }

        /// <summary>
        /// Used to get a random int for the loot key, must have uniqueness! (used up to 1000)
        /// </summary>
        private int GetNewRandomLootKey(Random rand)
        {
            // Draws until the key is not already in mLootMap, for at most 1000 draws. Only
            // mLootMap is checked, so keys held only in mStarIds are not avoided.
            int key = 0;
            int iterations = 0;
            do
            {
                key = rand.Range(1001, Int32.MaxValue);
                ++iterations;
            } while (mLootMap.ContainsKey(key) && iterations < 1000);
            
            // Past the limit the assert fires and the last draw is returned anyway. If that key
            // already exists, the caller's mLootMap.Add throws, because Dictionary.Add rejects
            // duplicate keys.
            BFDebug.Assert(iterations < 1000, "GetNewRandomLootKey went through 1000 iterations");
            return key;
        }

        /// <param name="copyRand">We want to copy the rand to make it easy to get the loot for the UI. The UI will duplicate the code here</param>
        public static GeneratedBattle CreatePve(RTSBuilderSim playerSim, OpponentBuilderData opponentData, RTSArmy attackerArmy, bool useTimer = true, int previousBestStar = 0, bool copyRand = false)
        {
            // With copyRand the rolls use rand.Clone() rather than playerSim.Rand itself, so the
            // sim's own generator is not the one drawn from.
            Random rand = playerSim.Rand;
            if (copyRand)
            {
                rand = rand.Clone();
            }

            GeneratedBattle gB = new GeneratedBattle(opponentData, attackerArmy, useTimer);

            // GeneratePve draws from rand in a fixed order: star keys and rolls, the win key,
            // building reward rolls, then titan rolls. Moving any step changes every later key and
            // roll for the same seed.
            gB.GeneratePve(playerSim, rand, previousBestStar);
            return gB;
        }

        private void GeneratePve(RTSBuilderSim playerSim, Random rand, int lastStarObtained)
        {
            // Recorded before any draw, so this is the seed the whole generation started from.
            mRandomSeed = rand.CurrentSeed;

            IsPvp = false;
            IsGW = false;
            IsAvenge = false;
            mBestStarRatingBefore = lastStarObtained;
            List<ProtoId> protoTables = new List<ProtoId>();

            // Star i uses the primary table if the player's earlier best is at most i, and
            // otherwise the secondary table if one exists at i. Example: best 2 with three tables
            // each gives secondary, secondary, primary. With best 2 and only one secondary table,
            // star 1 is skipped and only two tables are used.
            for (int i = 0; i < mOpponentData.Map.RewardTableIds.Count; ++i)
            {
                if (lastStarObtained <= i)
                {
                    protoTables.Add(mOpponentData.Map.RewardTableIds[i]);
                }
                else
                {
                    if (mOpponentData.Map.SecondaryRewardTableIds.Count > i)
                    {
                        protoTables.Add(mOpponentData.Map.SecondaryRewardTableIds[i]);
                    }
                }

            }

            mStarIds = new List<int>(protoTables?.Count ?? 0);

            int opponentPlayerRank = mOpponentData.Map.PlayerRank;
            
            // The rank key is "rank_" followed by the map's player rank number, so rank 5 looks up
            // "rank_5".
            ProtoPlayerRank opponentRank = RTSData.LoadedData.GetProtoObject<ProtoPlayerRank>("rank_" + opponentPlayerRank);

            BattleDuration = opponentRank.BattleTime;

            // The key is added to mStarIds before the table is checked, so a missing table still
            // leaves a star key with no mLootMap entry.
            foreach (ProtoId protoTableId in protoTables)
            {
                int key = GetNewRandomLootKey(rand);
                mStarIds.Add(key);

                ProtoRandomTable table = protoTableId.Proto as ProtoRandomTable;

                if (table == null)
                {
                    BFDebug.Assert("table == null. {0} - {1}", mOpponentData.Map, protoTableId);
                }
                else
                {
                    List<RandomItemResult> items = table.Roll(playerSim, 1, false, false, false, rand);
                    List<RandomItemResult> chestsResults = new List<RandomItemResult>();
                    // Walks backwards so RemoveAt does not shift entries not yet visited. Each
                    // chest is replaced by one roll of its chest table, and those contents are
                    // appended after the non-chest items. Example: [gold, chestA, wood] becomes
                    // [gold, wood, contents of chestA].
                    for (int i = items.Count - 1; i >= 0; --i)
                    {
                        if (items[i].Type == ProtoRandomItem.ItemType.chest)
                        {
                            //The chests that came from maps (maybe)
                            mPossibleChestsToUseForUX.Add(items[i].ProtoAsChest.Id);
                            //call to get the consumables from the chest and put them in the proper spot in the 2D list
                            chestsResults.AddRange(((ProtoRandomTable)items[i].ProtoAsChest.ChestTableId.Proto).Roll(playerSim, 1, false, false, false, rand));
                            items.RemoveAt(i);
                        }
                    }
                    items.AddRange(chestsResults);

                    mLootMap.Add(key, items);
                }
            }

            // The win key is drawn after all star keys and maps to an empty list.
            mWinId = GetNewRandomLootKey(rand);
            
            List<RandomItemResult> winResults = new List<RandomItemResult>();
            mLootMap.Add(mWinId, winResults);

            // Must run before the totals below, since they are read from the exposed resource
            // containers this fills.
            CalculateExposedResourcesPvE();

            // Totals are taken before RedistributeResources, so they reflect the exposed amounts
            // as calculated. CalculateItemRewardsFromBuildings then adds the fixed building gold
            // and wood to them.
            mTotalGoldAwarded = OpponentData.GetTotalExposedResources().Gold.ToInt();
            mTotalWoodAwarded = OpponentData.GetTotalExposedResources().Wood.ToInt();
            OpponentData.RedistributeResources();

            CalculateItemRewardsFromBuildings(playerSim, rand);

            CalculateTitanRewards(playerSim, rand);
        }

        private void CalculateTitanRewards(RTSBuilderSim playerSim, Random rand)
        {
            // The titan key is drawn even when no titan qualifies, which keeps the later draws in
            // the same order.
            int titanKey = GetNewRandomLootKey(rand);
            mTitanKillId = titanKey;

            // The first building whose socketed card, at the building's star level, gives a
            // Myth-tagged unit with a random-table kill reward gets one roll, and the search
            // stops. A unit whose kill reward is not a random table is passed over.
            for (int i = 0; i < OpponentData.Buildings.Count; ++i)
            {
                if (OpponentData.Buildings[i].ProtoBuilding.SocketedCardId.IsNotNull)
                {
                    ProtoCard protoCard = OpponentData.Buildings[i].ProtoBuilding.SocketedCardId.Proto as ProtoCard;
                    ProtoUnit protoUnit = protoCard.TryGetUnitForLevel(OpponentData.Buildings[i].ProtoBuilding.Stars);
                    if (protoUnit != null)
                    {
                        if (protoUnit.Tags[ProtoUnitTag.Myth] && protoUnit.KillRewardId.IsNotNull)
                        {
                            //The titan rewards
                            ProtoRandomTable protoUnitKillRewardTable = protoUnit.KillRewardId.Proto as ProtoRandomTable;
                            if (protoUnitKillRewardTable != null)
                            {
                                List<RandomItemResult> items = protoUnitKillRewardTable.Roll(playerSim, 1, false, false, false, rand);
                                mLootMap.Add(mTitanKillId, items);
                                break;
                            }

                        }
                    }
                }
            }
        }
        
        private void CalculateExposedResourcesPvE()
        {
            // Only PvE battles take resources from map placement data; other kinds return without
            // changes.
            if (!IsPvE)
                return;

            ProtoMap protoMap = OpponentData.Map;
            foreach (RTSBuilderObject obj in OpponentData.Buildings)
            {
                // Buildings with no placement data on this map are left without exposed resources.
                ProtoMap.BuildingPlacementData buildingMapPlacementData = obj.GetMapPlacementData(protoMap);
                if (buildingMapPlacementData == null)
                    continue;

                FixedPointNumber resourceToReward = FixedPointNumber.Zero;
                // Both reward resources of the map are checked in turn. The last argument tells
                // the placement data whether the player already has a star on this map, and a
                // resource is written into the building's exposed container only when the lookup
                // succeeds.
                if (buildingMapPlacementData.TryGetResourceForAttack(protoMap.ResourceToReward, out resourceToReward, BestStarRatingBefore > 0))
                {
                    RaidableResources resourceContainer = OpponentData.GetExposedResourceContainer(obj.InstanceID);
                    resourceContainer[protoMap.ResourceToReward] = resourceToReward;
                }

                FixedPointNumber resourceToReward2 = FixedPointNumber.Zero;
                if (buildingMapPlacementData.TryGetResourceForAttack(protoMap.ResourceToReward2, out resourceToReward2, BestStarRatingBefore > 0))
                {
                    RaidableResources resourceContainer = OpponentData.GetExposedResourceContainer(obj.InstanceID);
                    resourceContainer[protoMap.ResourceToReward2] = resourceToReward2;
                }
            }
        }

        /// <summary>
        /// Use this for playing AI vs AI battles in a player's builder.
        /// </summary>
        /// <param name="builderSim">Must pass this in if the player's army has changed (things were added to WorkingArmy or Army)</param>
        public static GeneratedBattle CreateAIvsSelf(RTSBuilderSim builderSim, OpponentBuilderData opponentData, RTSArmy attackerArmy, Random rand, ProtoId questName)
        {
            // AI vs self battles get the default timer flag here, and GenerateAIvsSelf then turns
            // it off; rand and the seed are not used.
            GeneratedBattle gB = new GeneratedBattle(opponentData, attackerArmy);

            gB.GenerateAIvsSelf(rand, questName);
            
            if (builderSim != null)
            {
                // The cast throws if questName does not refer to a ProtoQuest. A null battle
                // definition adds nothing.
                AIBattleDefinition aiBattleDef = ((ProtoQuest)questName.Proto).PerformAIBattleOnActivation;
                if (aiBattleDef != null)
                {
                    foreach (var deployment in aiBattleDef.Deployments)
                    {
                        RTSCardInstanceData cardInstanceData = new RTSCardInstanceData(deployment.CardId);
                        BattleCardData dummyData = new BattleCardData(cardInstanceData);
                        // One placeholder card per deployment is appended to builderSim.Army, not
                        // to attackerArmy.
                        builderSim.Army.BattleAbilities.Add(dummyData);
                    }
                }
            }

            // Every battle made here is flagged as FTUE.
            gB.IsFTUEBattle = true;

            // The defender shares the attacker's god. If AttackerGod is null, the DefenderGod
            // getter later falls back to the PvE path and reads the map's god.
            gB.mDefenderGod = gB.AttackerGod;

            HackForTempleSetup(gB);
            return gB;
        }

        private void GenerateAIvsSelf(Random rand, ProtoId battleDefName)
        {
            IsPvp = false;
            IsGW = false;
            IsAvenge = false;
            // Star, win, titan and token ids are not set for this kind, and no loot is rolled.
            IsAIAutoBattle = true;
            mUseTimer = false;
            mProtoAIBattleQuestId = battleDefName;
        }
        
        public static GeneratedBattle CreateSelf(OpponentBuilderData opponentData, RTSArmy attackerArmy, Random rand, int playerLevel)
        {
            GeneratedBattle gB = new GeneratedBattle(opponentData, attackerArmy);

            // The seed is recorded here because GenerateSelf makes no draws.
            gB.mRandomSeed = rand.CurrentSeed;

            // GenerateSelf flags the battle as PvP, so IsPvE is false and DefenderGod reads the
            // opponent user's patron.
            gB.GenerateSelf(rand);
            HackForTempleSetup(gB);

            int opponentPlayerRank = playerLevel;

            // The duration comes from the rank for playerLevel, so level 3 reads "rank_3".
            ProtoPlayerRank opponentRank = RTSData.LoadedData.GetProtoObject<ProtoPlayerRank>("rank_" + opponentPlayerRank);

            gB.BattleDuration = opponentRank.BattleTime;
            return gB;
        }

        /// <summary>
        /// Creates a Generated Battle solely for being used as data in the builder's inspect
        /// </summary>
        public static GeneratedBattle CreateForBuilderInspection(
            RTSBuilderSim sim,
            RTSArmy army = null,
            RTSBuilderObject buildingToAdd = null,
            RTSBuilderObject upgradeBuildingToAdd = null)
        {
            RTSArmy attackerArmy;

            // With no army given, a clone of sim.Army is used rather than the sim's own army
            // instance.
            if (army == null)
            {
                attackerArmy = sim.Army.Clone();
            }
            else
            {
                attackerArmy = army;
            }
            

            // Any extra building, such as one being placed or upgraded, is appended to the
            // opponent data built from the sim, not to the sim's own list.
            OpponentBuilderData data = OpponentBuilderData.CreateFromSim(sim);

            if (buildingToAdd != null)
            {
                data.Buildings.Add(buildingToAdd);
            }

            if (upgradeBuildingToAdd != null)
            {
                data.Buildings.Add(upgradeBuildingToAdd);
            }

            // No Generate method runs, so the kind flags stay false, IsPvE is true, mStarIds is
            // null and the loot map stays empty. The private setter is reachable here because the
            // initializer is inside the class.
            return new GeneratedBattle(data, attackerArmy)
            {
                ForBuilderInspectionOnly = true
            };

        }

        /// <summary>
        /// Creates a Generated Battle solely for being used as data in the builder's inspect
        /// </summary>
        public static GeneratedBattle CreateForBuilderInspection(
            OpponentBuilderData builderData,
            RTSArmy army = null,
            RTSBuilderObject buildingToAdd = null)
        {
            RTSArmy attackerArmy;

            if (army == null)
            {
                attackerArmy = army;
            }
            else
            {
                attackerArmy = army;
            }

            // The given builderData is used as is, so an added building goes into the caller's own
            // Buildings list.
            OpponentBuilderData data = builderData;

            if (buildingToAdd != null)
            {
                data.Buildings.Add(buildingToAdd);
            }

            return new GeneratedBattle(data, attackerArmy)
            {
                ForBuilderInspectionOnly = true
            };

        }

        private void GenerateSelf(Random rand)
        {
            // No draws, seed, loot or star ids are made here.
            IsPvp = true;
            IsGW = false;
            IsAvenge = false;
        }

        /// <param name="copyRand">We want to copy the rand to make it easy to get the loot for the UI. The UI will duplicate the code here</param>
        public static GeneratedBattle CreatePvp(RTSBuilderSim playerSim, RTSPvpNodeData nodeData, OpponentBuilderData opponentData, RTSArmy attackerArmy, int rewardChest = 0, bool copyRand = false, bool forBuilderInspection = false)
        {
            // With copyRand the rolls use rand.Clone() rather than playerSim.Rand itself.
            Random rand = playerSim.Rand;
            if (copyRand)
            {
                rand = rand.Clone();
            }

            GeneratedBattle gB = new GeneratedBattle(opponentData, attackerArmy);
            gB.GeneratePvp(playerSim, rand, nodeData);

            // Set after GeneratePvp, so an inspection-only PvP battle still has its full loot
            // rolled.
            gB.ForBuilderInspectionOnly = forBuilderInspection;

            HackForTempleSetup(gB);

            return gB;
        }

        private void GeneratePvp(RTSBuilderSim playerSim, Random rand, RTSPvpNodeData nodeData)
        {
            mRandomSeed = rand.CurrentSeed;

            IsPvp = true;
            IsGW = false;
            IsAvenge = false;

            int numStars = 3; //The max number of stars you can get in PvP
            // An opponent level of 0 is read as 1, so the lookup is "rank_1" rather than "rank_0".
            int playerLevel = OpponentData.User.Level == 0 ? 1 : OpponentData.User.Level;
            ProtoPlayerRank opponentRank = RTSData.LoadedData.GetProtoObject<ProtoPlayerRank>("rank_" + playerLevel);

            mStarIds = new List<int>(numStars);
            BattleDuration = opponentRank.BattleTime;

            // Star chest tables come from the attacking player's own rank, one per star condition
            // of the opponent map. The list must have at least as many entries as StarConditions,
            // or indexing past its end throws.
            List<ProtoId> protoTables = playerSim.PlayerRank.BattleChestTableIds;


            // Each star gets a fresh key and one roll, with chests replaced by their contents as
            // in GeneratePve. The key is kept in mStarIds even when its table is missing.
            for (int i = 0; i < OpponentData.Map.StarConditions.Count; ++i)
            {
                int key = GetNewRandomLootKey(rand);
                mStarIds.Add(key);

                ProtoRandomTable table = protoTables[i].Proto as ProtoRandomTable;

                if (table == null)
                {
                    BFDebug.Assert("table == null. {0} - {1}", mOpponentData.Map, protoTables[i]);
                }
                else
                {
                    List<RandomItemResult> items = table.Roll(playerSim, 1, false, false, false, rand);
                    List<RandomItemResult> chestsResults = new List<RandomItemResult>();
                    for (int itemNdx = items.Count - 1; itemNdx >= 0; --itemNdx)
                    {
                        if (items[itemNdx].Type == ProtoRandomItem.ItemType.chest)
                        {
                            //The chests that came from maps (maybe)
                            mPossibleChestsToUseForUX.Add(items[itemNdx].ProtoAsChest.Id);
                            //call to get the consumables from the chest and put them in the proper spot in the 2D list
                            chestsResults.AddRange(((ProtoRandomTable)items[itemNdx].ProtoAsChest.ChestTableId.Proto).Roll(playerSim, 1, false, false, false, rand));
                            items.RemoveAt(itemNdx);
                        }
                    }
                    items.AddRange(chestsResults);
                    mLootMap.Add(key, items);
                }
            }


            // This win key comes straight from rand.Int() and skips the uniqueness check of
            // GetNewRandomLootKey.
            mWinId = rand.Int();
            List<RandomItemResult> winResults = new List<RandomItemResult>();
            mLootMap.Add(mWinId, winResults);

            // PvP skips CalculateExposedResourcesPvE, so these totals use whatever exposed
            // resources the opponent data already holds.
            mTotalGoldAwarded = OpponentData.GetTotalExposedResources().Gold.ToInt();
            mTotalWoodAwarded = OpponentData.GetTotalExposedResources().Wood.ToInt();

            OpponentData.RedistributeResources();

            CalculateItemRewardsFromBuildings(playerSim, rand);
            CalculateTitanRewards(playerSim, rand);
            // Token rewards come last and only in PvP, so they are the final draws from rand.
            CalculateTokenRewards(rand, nodeData);
        }
        
        /// <param name="copyRand">We want to copy the rand to make it easy to get the loot for the UI. The UI will duplicate the code here</param>
        public static GeneratedBattle CreateAvenge(RTSBuilderSim playerSim, long originalDefender, OpponentBuilderData opponentData, RTSArmy attackerArmy, bool copyRand = false)
        {
            // With copyRand the rolls use rand.Clone() rather than playerSim.Rand itself.
            Random rand = playerSim.Rand;
            if (copyRand)
            {
                rand = rand.Clone();
            }

            GeneratedBattle gB = new GeneratedBattle(opponentData, attackerArmy);

            gB.GenerateAvenge(playerSim, rand, originalDefender);
            
            HackForTempleSetup(gB);
            return gB;
        }

        private void GenerateAvenge(RTSBuilderSim playerSim, Random rand, long originalDefender)
        {
            mRandomSeed = rand.CurrentSeed;

            // Avenge sets both IsPvp and IsAvenge, so code checking only IsPvp treats it as PvP.
            IsPvp = true;
            IsGW = false;
            IsAvenge = true;

            int numStars = 3; //The max number of stars you can get in PvP

            mOriginalDefender = originalDefender;

            mStarIds = new List<int>(numStars);

            int playerLevel = OpponentData.User.Level == 0 ? 1 : OpponentData.User.Level;
            ProtoPlayerRank opponentRank = RTSData.LoadedData.GetProtoObject<ProtoPlayerRank>("rank_" + playerLevel);
            BattleDuration = opponentRank.BattleTime;

            //We don't get nav info for Avenge battles
            this.mProtoMapNodeId = ProtoId.Null;

            // Star keys are drawn to keep the order of draws, but no loot is rolled for them, so
            // none of these keys has an mLootMap entry.
            for (int i = 0; i < OpponentData.Map.StarConditions.Count; ++i)
            {
                int key = GetNewRandomLootKey(rand);
                mStarIds.Add(key);
            }


            // The win key comes straight from rand.Int(), as in PvP.
            mWinId = rand.Int();
            List<RandomItemResult> winResults = new List<RandomItemResult>();
            mLootMap.Add(mWinId, winResults);

            mTotalGoldAwarded = OpponentData.GetTotalExposedResources().Gold.ToInt();
            mTotalWoodAwarded = OpponentData.GetTotalExposedResources().Wood.ToInt();

            OpponentData.RedistributeResources();

            CalculateItemRewardsFromBuildings(playerSim, rand);
            CalculateTitanRewards(playerSim, rand);
        }
        
        public static GeneratedBattle CreateGWB(GuildWarNode node, RTSArmy attackerArmy, Random rand)
        {
            // GW battles use the node's own builder data, so HackForTempleSetup writes
            // AssociatedTemple into that node's data.
            GeneratedBattle gB = new GeneratedBattle(node.BuilderData, attackerArmy);

            gB.GenerateGWB(rand, node.ProtoID);

            HackForTempleSetup(gB);
            return gB;
        }

        private void GenerateGWB(Random rand, ProtoId protoId)
        {
            IsPvp = false;
            IsGW = true;
            IsAvenge = false;
            mRandomSeed = rand.CurrentSeed;

            mProtoGWNodeId = protoId;

            // GW battles get an empty star list, an empty win entry and no resource totals, titan
            // or token rewards.
            mStarIds = new List<int>();
            mWinId = rand.Int();
            List<RandomItemResult> winResults = new List<RandomItemResult>();
            mLootMap.Add(mWinId, winResults);
        }

        #endregion // create methods

        /// <summary>
        /// Sets AssociatedTemple on the opponent data to the first temple unit whose name contains
        /// "temple_" plus the opponent user's patron id. A null battle, opponent data or building
        /// list asserts and returns without changes.
        /// </summary>
        static void HackForTempleSetup(GeneratedBattle gb)
        {
            if (gb == null)
            {
                BFDebug.Assert("gb == null");
                return;
            } else if (gb.OpponentData == null)
            {
                BFDebug.Assert("gb.OpponentData == null");
                return;
            }

            if (gb.OpponentData.Buildings == null)
            {
                BFDebug.Assert("gb.OpponentData.Buildings == null");
                return;
            }


            // A null building, a null ProtoBuilding or a null UnitProtoId ends the whole scan, not
            // just that entry, so later buildings are never checked.
            for (int i = 0; i < gb.OpponentData.Buildings.Count; i++)
            {
                RTSBuilderObject building = gb.OpponentData.Buildings[i];

                if (building == null)
                {
                    BFDebug.Assert("building == null");
                    return;
                }

                if (building.ProtoBuilding == null)
                {
                    BFDebug.Assert("building.ProtoBuilding == null");
                    return;
                }

                if (building.ProtoBuilding.UnitProtoId.IsNull)
                {
                    BFDebug.Assert( "building.ProtoBuilding.UnitProtoId == null ({0})", building.ProtoBuilding.UnitProtoId.Name);
                    return;
                }

                // The cast throws if the unit id refers to something other than a ProtoUnit; a
                // null result is skipped.
                ProtoUnit unit = (ProtoUnit)building.ProtoBuilding.UnitProtoId.Proto;
        
                if (unit != null)
                {
                    if (unit.Tags[ProtoUnitTag.Temple])
                    {
                        if (gb.OpponentData.User == null)
                        {
                            BFDebug.Assert("gb.OpponentData.User == null");
                            return;
                        }
                        // A temple whose name does not contain the patron's id is passed over. If
                        // no temple matches, AssociatedTemple is left as it was.
                        if (unit.Name.Contains("temple_" + gb.OpponentData.User.Patron))
                        {
                            gb.OpponentData.AssociatedTemple = unit.Id;
                            break;
                        }
                    }
                }
            }
        }

        private void CalculateItemRewardsFromBuildings(RTSBuilderSim playerSim, Random rand)
        {
            // The first pass does two jobs: it gathers weighted candidates for card rewards and
            // stores each building's fixed gold and wood under its InstanceID. InstanceIDs share
            // mLootMap's key space with the random keys.
            List<RTSBuilderObject> possibleBuildingsToAward = new List<RTSBuilderObject>();
            int awardingWeightTotal = 0;

            List<int> weights = new List<int>();
            for (int i = 0; i < OpponentData.Buildings.Count; ++i)
            {
                RTSBuilderObject building = OpponentData.Buildings[i];

                //see if the building has reward info
                //if so, add it to our list of possible buildings to award
                if (building.ProtoBuilding.BuildingRewardId.IsNotNull)
                {
                    possibleBuildingsToAward.Add(building);
                    weights.Add(building.ProtoBuilding.WeightForRewardInbattle);
                    awardingWeightTotal += building.ProtoBuilding.WeightForRewardInbattle;
                }

                List<RandomItemResult> buildingResults = new List<RandomItemResult>();
                
                // Fixed gold and wood rewards are added to the totals, which is why the totals
                // here exceed the exposed amounts. Example: 300 exposed gold plus one building
                // with GoldReward 50 gives mTotalGoldAwarded 350.
                if (building.ProtoBuilding.GoldReward > FixedPointNumber.Zero)
                {
                    RandomItemResult newItemResult = new RandomItemResult(RTSData.LoadedData.GetProtoObject<ProtoResource>("gold").Id, ProtoRandomItem.ItemType.resource, building.ProtoBuilding.GoldReward.ToInt(), "gold", 0, false);
                    buildingResults.Add(newItemResult);
                    
                    mTotalGoldAwarded += building.ProtoBuilding.GoldReward.ToInt();
                }
                if (building.ProtoBuilding.WoodReward > FixedPointNumber.Zero)
                {
                    RandomItemResult newItemResult = new RandomItemResult(RTSData.LoadedData.GetProtoObject<ProtoResource>("wood").Id, ProtoRandomItem.ItemType.resource, building.ProtoBuilding.WoodReward.ToInt(), "wood", 0, false);
                    buildingResults.Add(newItemResult);
                    mTotalWoodAwarded += building.ProtoBuilding.WoodReward.ToInt();
                }

                if (buildingResults.Count > 0)
                {
                    mLootMap.Add(building.InstanceID, buildingResults);
                }

            }

            // The rank is read from the opponent's level as is, without the 0-to-1 mapping used in
            // GeneratePvp and GenerateAvenge.
            ProtoPlayerRank protoPlayerRank = RTSData.LoadedData.GetProtoObject<ProtoPlayerRank>(string.Format("rank_{0}", mOpponentData.User.Level));

            DynamicRandomTable<int> cardsToGiveTable = new DynamicRandomTable<int>(protoPlayerRank.CardsRewardedByBuildings, 
                protoPlayerRank.CardsRewardedByBuildingsWeights, -1);
            
            cardsToGiveTable.Roll(rand, 1);

            if (cardsToGiveTable.Results.Count == 0)
            {
                BFDebug.Assert("cardsToGiveTable returned no results");
            }
            
            // One weighted roll picks how many buildings award cards. An empty result asserts
            // first, and indexing Results[0] then throws.
            int cardsToAward = cardsToGiveTable.Results[0];

            // Now roll buildings
            DynamicRandomTable<RTSBuilderObject> buildingsAwarded = new DynamicRandomTable<RTSBuilderObject>(possibleBuildingsToAward, weights, awardingWeightTotal);
            // The roll here actually removes them from the table, so they are awarded only once.
            buildingsAwarded.Roll(rand, cardsToAward, true);

            // Call roll on the reward table to add those items
            foreach (RTSBuilderObject buildingAwarded in buildingsAwarded.Results)
            {
                // A building with no reward id, or a reward id that is not a random table, yields
                // no rolled items, but its fixed gold and wood entry is kept.
                ProtoRandomTable table = null;
                if (buildingAwarded.ProtoBuilding.BuildingRewardId.IsNotNull)
                {
                    table = buildingAwarded.ProtoBuilding.BuildingRewardId.Proto as ProtoRandomTable;

                    if (table == null)
                    {
                        BFDebug.Assert("PveRewardId table == null. {0}", buildingAwarded.ProtoBuilding.BuildingRewardId);
                    }
                }

                List<RandomItemResult> results = new List<RandomItemResult>();
                if (table != null)
                {
                    results.AddRange(table.Roll(playerSim, 1, false, false, false, rand));
                }

                // Rolled items go in front of the building's existing gold and wood. Example: a
                // stored [gold 50] plus a rolled [card] becomes [card, gold 50] under the same
                // InstanceID.
                if (mLootMap.ContainsKey(buildingAwarded.InstanceID))
                {
                    List<RandomItemResult> buildingResults = mLootMap[buildingAwarded.InstanceID];
                    results.AddRange(buildingResults);
                    mLootMap[buildingAwarded.InstanceID] = results;
                }
                else
                {
                    if (results.Count > 0)
                    {
                        mLootMap.Add(buildingAwarded.InstanceID, results);    
                    }
                }
            }
        }

        private void CalculateTokenRewards(Random rand, RTSPvpNodeData nodeData)
        {
            // Both token keys are added to mLootMap and map to the same list instance, holding the
            // node's single token reward.
            if (nodeData != null && nodeData.TokenReward != null)
            {
                List<RandomItemResult> tokenResults = new List<RandomItemResult>()
                { 
                    nodeData.TokenReward
                };
                mTokenId = GetNewRandomLootKey(rand);
                mLootMap.Add(mTokenId, tokenResults);

                mFiveStarTokenId = GetNewRandomLootKey(rand);
                mLootMap.Add(mFiveStarTokenId, tokenResults);
            }
            else
            {
                // -1 marks that this battle has no token or five-star token reward.
                mTokenId = -1;
                mFiveStarTokenId = -1;
            }
        }

        /// <summary>
        /// Bump this whenever Save changes, and add a matching version check in Load.
        /// </summary>
        const ushort cVersion = 6;///ver 6 = add mPossibleChestsToUseForUX
        public void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            // The fields are written in this exact order, and Load reads them back in the same
            // order.
            writer.Write(cVersion);

            writer.Write(mFlags);
            registry.WriteDictionary(writer, mLootMap);
            registry.WriteList(writer, mStarIds);
            writer.Write(mWinId);
            registry.Write(writer, mOpponentData);
            registry.Write(writer, mAttackerArmy);
            writer.Write(mRandomSeed);
            writer.Write(mProtoMapNodeId);
            writer.Write7BitEncodedInt32(mTokenId);
            writer.Write7BitEncodedInt32(mFiveStarTokenId);


            writer.Write(mProtoGWNodeId);
            writer.Write(UseTimer);
            writer.Write7BitEncodedInt32(mTitanKillId);
            writer.Write7BitEncodedInt64(mOriginalDefender);
            writer.Write7BitEncodedInt32(BattleDuration);
            writer.Write(mProtoAIBattleQuestId);
            writer.WriteList(mPossibleChestsToUseForUX);
    
        }

        public void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            // Version 1 and later read every field up to mOriginalDefender. For older versions,
            // values that are no longer stored are read and thrown away so the reader stays
            // aligned.
            var version = reader.ReadVersion(cVersion);
            if (version >= 1)
            {
                mFlags = reader.Read<BitVector32>(default(BitVector32));
                mLootMap = registry.ReadDictionary<int, List<RandomItemResult>>(reader);
                mStarIds = registry.ReadList<int>(reader);
                mWinId = reader.ReadInt32();
                mOpponentData = registry.Read<OpponentBuilderData>(reader);
                mAttackerArmy = registry.Read<RTSArmy>(reader);
                mRandomSeed = reader.ReadInt64();

                // Versions before 4 stored an extra int after the seed, which is skipped here.
                if (version < 4)
                    reader.Read7BitEncodedInt32();

                // Versions up to 2 stored a list of troop deployments at this point, which is read
                // and discarded.
                if (version <= 2)
                    reader.ReadList<AITroopDeployment>(null);
                mProtoMapNodeId = reader.Read<ProtoId>(default(ProtoId));
                mTokenId = reader.Read7BitEncodedInt32();
                mFiveStarTokenId = reader.Read7BitEncodedInt32();
                mProtoGWNodeId = reader.Read<ProtoId>(default(ProtoId));

                // Versions before 5 stored an int after the GW node id and a bool after the timer
                // flag; both are skipped.
                if (version < 5)
                    reader.Read7BitEncodedInt32();
                mUseTimer = reader.ReadBoolean();

                if (version < 5)
                    reader.ReadBoolean();
                mTitanKillId = reader.Read7BitEncodedInt32();
                mOriginalDefender = reader.Read7BitEncodedInt64();
            }
            // Data from versions without these fields keeps the field initializer values:
            // BattleDuration 120, an empty chest list and a default quest id.
            if (version >= 2)
            {
                BattleDuration = reader.Read7BitEncodedInt32();
            }
            if (version >= 3)
            {
                mProtoAIBattleQuestId = reader.Read<ProtoId>(default(ProtoId));
            }
            // Older data leaves mPossibleChestsToUseForUX as the list from its field initializer.
            if (version >= 6)
            {
                mPossibleChestsToUseForUX = reader.ReadList(mPossibleChestsToUseForUX);
            }

        }
        
    }
}
