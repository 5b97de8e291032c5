/*
 * Adds battle handling to the builder simulation: queries about the player's god, level, win rate,
 * defenses and headquarters, plus the full lifecycle of one battle held in mGeneratedBattle. Each
 * Generate method builds an attacker army and opponent data for one battle kind, stores the result
 * in mGeneratedBattle and usually raises a BattleGeneratedEvent. EndBattle must come after a
 * Generate call; it dispatches on the scouting and sandbox flags, and EndBattleRegular then runs
 * loot, PvP node, resource, trophy, map-progress, card-consumption, quest-event and stats steps in
 * a fixed order. mMapProgress and mCampaignUnlockCelebrationProgress carry map stars and campaign
 * unlock state between battles.
 */
using EVVONEX.Core;
using EVVONEX.Core.Time;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Stats;
using System;
using System.Collections.Generic;

namespace EVVONEX.PELMEVEL.RTS
{
	/// <summary>
	/// Manages simulation of the raiding mode game state,
	/// including the battlefield, spells, enemies, structures, etc.
	/// </summary>
	public sealed partial class RTSBuilderSim : RTSSimulation
	{
        /// <summary>
        /// Resolves the god in three stages: from the associated temple building if there is one,
        /// then from the current map when it is not the homeworld, else null. When the FTUE is
        /// complete but no god's TempleCardId matches the temple's card, the method falls through
        /// to the map check instead of returning.
        /// </summary>
        public ProtoGod GetCurrentGod()
        {            
            // -1 marks that no temple instance is associated with this base.
            if (AssociatedTemple != -1)
            {
                var building = InstanceTable.GetBuildingByInstanceID(AssociatedTemple).ProtoBuilding;

                if (QuestManager != null && QuestManager.IsFTUEComplete)
                {
                    foreach (ProtoGod god in RTSData.LoadedData.GetProtoInstances<ProtoGod>())
                    {
                        // A temple whose AssociatedProtoCard is null matches no god, so the loop
                        // ends and the map check decides.
                        if (building.AssociatedProtoCard != null && building.AssociatedProtoCard.Id.Equals(god.TempleCardId))
                        {
                            return god;
                        }
                    }
                }
                else
                {
                    ProtoGod god = null;
                    // Before the FTUE is complete the god comes from a case-sensitive substring
                    // test on the building name, and every other temple resolves to the "zeus"
                    // proto.
                    if (building.Name.Contains("hades"))
                    {
                        god = RTSData.LoadedData.GetProtoObject<ProtoGod>("hades");
                    }
                    else
                    {
                        god = RTSData.LoadedData.GetProtoObject<ProtoGod>("zeus");
                    }
                    return god;
                }
            }

            // On the homeworld map there is no map god, so without a temple the result is null.
            if(Map != RTSData.ProtoGlobals.HomeworldMap)
            {
                return Map.God;
            }

            return null;
        }

        public string GetCurrentGodName()
        {
            var god = GetCurrentGod();

            // Callers get an empty string rather than null when no god resolves.
            return god == null ? string.Empty : god.Name;
        }

        public int GetPlayerLevel()
        {
            if (GetDebugPlayerFlag(DebugFlags.IgnoreBuildingRequirements))
            {
                return 100; // never return zero, or we'll end up with "level < building unlock level" conditions evaluating to true
            }

            // A missing PlayerRank counts as level 1, so the result is at least 1 unless the rank
            // itself stores a lower level.
            return PlayerRank != null ? PlayerRank.Level : 1;
        }

        public int GetCurrentGodLevel()
        {
            var god = GetCurrentGod();

            // With no god the level defaults to 1; otherwise GodManager supplies the level stored
            // for that god's id.
            return god == null ? 1 : GodManager.GetGodLevel(god.Id);
        }

        /// <summary>
        /// Returns the share of recorded battles the player won as a whole percent, or -1 when
        /// there are no records. Wins are attacks the player made that defeated the defender, plus
        /// attacks by others on the player that failed. For example, 2 wins in 3 records gives
        /// (2/3)*100 = 66.67, which the int cast cuts to 66.
        /// </summary>
        public int GetPlayerWinPercent()
        {
            float totalBattles = 0;
            float wins = 0;
            foreach(var kvp in AttackRecordManager.AttackRecords)
            {
                var record = kvp.Value;
                var attackerBfid = record.AttackerInfo.BFID;

                // Not a perfect check, since you can also outright destroy every building in your own player base
                if ((attackerBfid == Player.BFID && record.WasDefenderDefeated) ||
                    (attackerBfid != Player.BFID && !record.WasDefenderDefeated))
                {
                    wins++;
                }

                totalBattles++;
            }

            // Float division avoids integer truncation before scaling; the final cast then
            // truncates toward zero.
            return totalBattles > 0 ? (int)((wins/totalBattles) * 100.0f) : -1;
        }

        /// <summary>
        /// Sums the stars of unlocked building cards that are placed in the base and produce no
        /// resource, so production buildings add nothing to the defensive total.
        /// </summary>
        public int GetCurrentDefensiveStars()
        {
            int stars = 0;

            var defenseCardList = CardManager.GetUnlockedCardsWithTag(ProtoCard.Tags.building);
            foreach(var defense in defenseCardList)
            {
                // A negative instance id means the card has no building instance in the base, so
                // it is skipped.
                if (defense.mAssociatedInstanceId >= 0)
                {
                    var defenseProto = defense.GetAssociatedProtoBuilding();

                    if (defenseProto.ResourceType == ProtoBuilding.ProductionType.none)
                    {
                        stars += defense.Stars;
                    }
                }
            }

            return stars;
        }

        /// <summary>
        /// Returns the cached headquarters, or finds the first instance whose unit proto carries
        /// the Headquarters tag and caches it in mTownCenter. If no such instance exists the result
        /// is null and later calls scan again.
        /// </summary>
        public RTSBuilderObject GetHeadquarters()
        {
            if(mTownCenter != null)
            {
                return mTownCenter;
            }

            foreach (var instance in InstanceTable)
            {
                var protoUnit = instance.Value.ProtoUnit;

                if (protoUnit.Tags[ProtoUnitTag.Headquarters])
                {
                    // The cast with "as" yields null for an instance that is not an
                    // RTSBuilderObject, and that null is then returned.
                    mTownCenter = instance.Value as RTSBuilderObject;
                    return mTownCenter;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the friendly name from the headquarters card's UX proto, or an empty string when
        /// no instance carries the Headquarters tag. Like GetHeadquarters it fills mTownCenter
        /// during the scan, so either method can prime the cache for the other.
        /// </summary>
        public string GetHeadquartersName()
        {
            if (mTownCenter != null)
            {
                var uxProto = mTownCenter.RuntimeCardReference.CardProto.UxId.Proto as ProtoCardUX;
                return uxProto.FriendlyName;
            }

            foreach (var instance in InstanceTable)
            {
                var protoUnit = instance.Value.ProtoUnit;

                if (protoUnit.Tags[ProtoUnitTag.Headquarters])
                {
                    mTownCenter = instance.Value as RTSBuilderObject;
                    var cardRef = mTownCenter.RuntimeCardReference;
                    var uxProto = cardRef.CardProto.UxId.Proto as ProtoCardUX;
                    return uxProto.FriendlyName;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Builds a PvE battle against a map. It refuses to run when a battle is already generated
        /// or the map is null. A named battle is matched to the active quest's battle definition,
        /// and a non-empty battle army in that definition keeps the fresh army built here. An empty
        /// definition army, or no battle name at all, uses a clone of the player's Army.
        /// </summary>
        public void GeneratePveBattle(ProtoMap map, bool scouting = false, bool suppressEvent = false, string battleName = null, bool ftueBattle = false)
        {
            if (mGeneratedBattle != null)
            {
                BFDebug.Assert("mGeneratedBattle != null");
                return;
            }
            if (map == null)
            {
                BFDebug.Assert("map == null");
                return;
            }

            RTSArmy army = null;

            if (!string.IsNullOrEmpty(battleName))
            {
                // This fresh army gets its battle abilities from CardManager and stays in use when
                // the definition is null (only an assertion fires) or has a non-empty BattleArmy.
                army = new RTSArmy();
                army.AssignBattleAbilities(CardManager);
                var battleDefinition = this.QuestManager.GetPveBattleDefinitionForActiveQuest(battleName);
                if (battleDefinition == null)
                {
                    BFDebug.Assert("battleDefinition == null");
                }
                else if (battleDefinition.BattleArmy.Count == 0)
                {
                    // This path clones Army without calling AssignProtosFromCards first, unlike
                    // the path with no battle name.
                    army = Army.Clone();
                }
            }
            else
            {
                Army.AssignProtosFromCards(CardManager);
                army = Army.Clone();
            }

            // The opponent base comes from a separate builder simulation made from the map, which
            // receives this simulation's Rand and SlotMachineRand, and is then captured as
            // OpponentBuilderData.
            var builderSim = CreateBuilderFromMap(map, Rand, SlotMachineRand, false);
            var opponentData = OpponentBuilderData.CreateFromSim(builderSim);

            // Despite its name, isFTUE holds whether the FTUE is complete, and it goes both into
            // CreatePve and onto the battle's IsFTUEComplete flag.
            var isFTUE = this.QuestManager.IsFTUEComplete;
            int trophyBonusPercentOfEnemyBase = 0;
            // The value read is this map's MapProgress entry, which holds the map's star count, 0,
            // or -1 for a locked map. When the key is absent TryGetValue leaves the value at 0.
            MapProgress.TryGetValue(map.Id, out trophyBonusPercentOfEnemyBase);

            mGeneratedBattle = GeneratedBattle.CreatePve(this, opponentData, army, isFTUE, trophyBonusPercentOfEnemyBase);
            if (isFTUE)
            {
                mGeneratedBattle.IsFTUEComplete = true;
            }

            if (ftueBattle)
            {
                mGeneratedBattle.IsFTUEBattle = true;
            }

            // The suppressEvent flag lets a caller generate the battle silently, and without a UX
            // listener no event is raised.
            if (!suppressEvent && HasUxEventListener)
            {
                RaiseSimEvent(new BattleGeneratedEvent() { Battle = mGeneratedBattle, Scouting = scouting});
            }
        }

        /// <summary>
        /// Builds a battle in which the AI attacks this player's own base, driven by the quest's
        /// PerformAIBattleOnActivation definition. The player's Army is passed as is, not cloned,
        /// and the event is raised even when no UX listener exists.
        /// </summary>
        public void GenerateAIBattle(ProtoId quest)
        {
            if (mGeneratedBattle != null)
            {
                BFDebug.Assert("mGeneratedBattle != null");
                return;
            }

            // The quest's proto is assumed to be a ProtoQuest, because the cast result is
            // dereferenced without a check.
            var battleDefinition = (quest.Proto as ProtoQuest).PerformAIBattleOnActivation;

            if (battleDefinition == null)
            {
                BFDebug.Assert("battleDefinition == null");
                return;
            }

            var army = Army;
            var opponent = OpponentBuilderData.CreateFromSim(this);
            mGeneratedBattle = GeneratedBattle.CreateAIvsSelf(this, opponent, army, mRand, quest);

            RaiseSimEvent(new BattleGeneratedEvent { Battle = mGeneratedBattle,  Scouting = false });

            return;
        }

        /// <summary>
        /// Builds a battle of the player's army against the player's own base. Protos are assigned
        /// to the clone, which leaves the stored Army untouched by that step, and the sandbox flag
        /// is carried only on the raised event.
        /// </summary>
        public void GenerateSelfBattle(bool sandboxMode)
        {
            if (mGeneratedBattle != null)
            {
                BFDebug.Assert("mGeneratedBattle != null");
                return;
            }

            var army = Army.Clone();
            army.AssignProtosFromCards(CardManager);
            var opponent = OpponentBuilderData.CreateFromSim(this);
            // PlayerRank.Level is read directly here, so the debug override and the null fallback
            // of GetPlayerLevel do not apply.
            mGeneratedBattle = GeneratedBattle.CreateSelf(opponent, army, mRand, PlayerRank.Level);

            RaiseSimEvent(new BattleGeneratedEvent { Battle = mGeneratedBattle, Scouting = false, Sandbox = sandboxMode });

            return;
        }

        /// <summary>
        /// Builds a PvP battle from PopulatedPVPNode. Unlike the PvE, AI and self variants, it does
        /// not check for an existing battle and replaces any current mGeneratedBattle.
        /// </summary>
        public void GeneratePvpBattle(long bfid, bool scouting = false)
        {
            Army.AssignProtosFromCards(CardManager);
            var attackerArmy = Army.Clone();

            var populatedPVPNode = PopulatedPVPNode;
            var builderData = populatedPVPNode.BuilderData;
            mGeneratedBattle = GeneratedBattle.CreatePvp(this, populatedPVPNode, builderData, attackerArmy);
            if (this.QuestManager.IsFTUEComplete)
            {
                mGeneratedBattle.IsFTUEComplete = true;
            }
            mGeneratedBattle.IsFTUEBattle = false;
            if (HasUxEventListener)
            {
                RaiseSimEvent(new BattleGeneratedEvent { Battle = mGeneratedBattle, Scouting = scouting });
            }

            // The bfid parameter is used only here: it is passed to the session so that opponent
            // is added to the exclusion list; the opponent itself comes from PopulatedPVPNode.
            Anvil.Anvil.Session.AddOpponentToExclude(bfid);
        }

        /// <summary>
        /// Builds an avenge battle from the stored AvengeNodeData field and builder data.
        /// EndBattleProcessPvp clears AvengeNodeData after this battle ends.
        /// </summary>
        public void GenerateAvengeBattle(bool scouting = false)
        {
            Army.AssignProtosFromCards(CardManager);
            var attackerArmy = Army.Clone();

            mGeneratedBattle = GeneratedBattle.CreateAvenge(this, AvengeNodeData.DataField, AvengeNodeData.BuilderData, attackerArmy, false);
            if (HasUxEventListener)
            {
                RaiseSimEvent(new BattleGeneratedEvent { Battle = mGeneratedBattle, Scouting = scouting });
            }
        }

        /// <summary>
        /// Builds a GW battle against the node that TransientGuildWarObject returns for nodeId,
        /// using mRand. Like the PvP and avenge variants it does not check for an existing battle.
        /// </summary>
        public void GenerateGWBattle(ProtoId nodeId,bool scouting = false)
        {
            Army.AssignProtosFromCards(CardManager);
            var attackerArmy = Army.Clone();

            var opponent = TransientGuildWarObject.GetGuildWarNode(nodeId);
            mGeneratedBattle = GeneratedBattle.CreateGWB(opponent, attackerArmy, mRand);
            if (HasUxEventListener)
            {
                RaiseSimEvent(new BattleGeneratedEvent { Battle = mGeneratedBattle, Scouting = scouting });
            }
        }

		/// <summary>
		/// Recomputes mMapProgress for every map proto: locked maps get -1, and unlocked maps keep
		/// their stars, with an unset value of -1 raised to 0. When a map is seen unlocked for the
		/// first time, is first in a visible campaign and the FTUE is complete, the campaign's
		/// unlock progress starts at 0.
		/// </summary>
		public void UpdateUnlockedBattles()
		{
			foreach (var item in RTSData.LoadedData.GetProtoInstances<ProtoMap>())
			{
				if(item == null)
				{
					continue;
				}

                var id = item.Id;
                if (item is ProtoMap)
                {
                    var quest = item as ProtoMap;
                    if (IsMapLocked(quest))
                    {
                        mMapProgress[id] = -1;
                        continue;
                    }
                    // An absent entry reads as -1, which is how a map that was never unlocked
                    // before is detected.
                    var oldStars = mMapProgress.GetOrDefault(id, -1);
                    var campaign = quest.GetCampaign();
                    if (oldStars == -1 && quest.FirstInCampaign() && campaign.visible && QuestManager.IsFTUEComplete)
                        UpdateUnlockedCampaignProgress(campaign.Id, 0);
                    // Maps -1 to 0 and keeps real stars, so an unlocked map with 3 stars stays at
                    // 3 and a newly unlocked one becomes 0.
                    mMapProgress[id] = oldStars <= 0 ? 0 : oldStars;
                }
			}
		}

        /// <summary>
        /// A campaign counts as unlocked only while it has an entry in the celebration progress
        /// map, and UpdateUnlockedCampaignProgress removes that entry once progress reaches 2.
        /// </summary>
        public bool IsUnlockedCampaign(ProtoCampaign campaign)
        {
            return mCampaignUnlockCelebrationProgress != null && mCampaignUnlockCelebrationProgress.ContainsKey(campaign.Id);
        }
        /// <summary>
        /// Creates the map on first use with ProtoId.Comparer. A progress of 0 or 1 is stored, and
        /// 2 or more removes the campaign; for example, passing 2 makes IsUnlockedCampaign return
        /// false afterwards.
        /// </summary>
        public void UpdateUnlockedCampaignProgress(ProtoId campaign, int progress)
        {
            if (mCampaignUnlockCelebrationProgress == null)
                mCampaignUnlockCelebrationProgress = new Dictionary<ProtoId, int>(ProtoId.Comparer);

            if (progress >= 2)
                mCampaignUnlockCelebrationProgress.Remove(campaign);
            else
                mCampaignUnlockCelebrationProgress[campaign] = progress;
        }

        /// <summary>
        /// Ends the generated battle. AI auto-battles and sandbox battles skip result processing,
        /// scouting only restores the army, and all other battles run EndBattleRegular. The friend
        /// card check and RemoveGenerateBattle run in every case once a battle exists.
        /// LastProtoChestRewarded is reset first, even when the null check then returns early.
        /// </summary>
        public void EndBattle(List<int> claimedLootIds, BattleSummary summary, bool scouting = false, BattleSimReplay replay = null, bool sandbox = false)
        {
            LastProtoChestRewarded = -1;

            if (mGeneratedBattle == null)
            {
                BFDebug.Assert("mGeneratedBattle == null");
                return;
            }

            if (mGeneratedBattle.IsPvp)
            {
            }

            if (mGeneratedBattle.IsPvE)
            {
            }

            if (mGeneratedBattle.IsAvenge)
            {
            }

            if (mGeneratedBattle.IsAIAutoBattle)
            {
            }
            
            if (mGeneratedBattle.IsGW)
            {
            }

            if (mGeneratedBattle.IsAIAutoBattle)
            {
                //Quest Sim Explicitly not handled because of no reason yet to handled it client side
            }
            else if(!sandbox)
            {
                if (scouting)
                {
                    EndBattleScouting(summary, replay);
                }
                else
                {
                    EndBattleRegular(claimedLootIds, summary, scouting, replay, sandbox);
                }
            }

            // Clears the friend card when none is assigned (BFID -1), or when its shared-usage
            // entry exists and is not Ready.
            if (Army.FriendCardBFID == -1 || (Army.FriendCardRef.IsNotNull && SharedCardUsageList.ContainsKey(Army.FriendCardBFID) && !SharedCardUsageList[Army.FriendCardBFID].Ready))
            {
                Army.FriendCardRef = RuntimeCardReference.Null;
            }

            RemoveGenerateBattle();
        }

        /// <summary>
        /// A scouting run grants no rewards; the player's Army is replaced by a clone of the army
        /// the battle ended with.
        /// </summary>
        private void EndBattleScouting(BattleSummary summary, BattleSimReplay replay = null)
        {
            if (replay != null)
            {
            }

            if (summary == null || summary.EndArmy == null)
            {
                BFDebug.Assert("ending army == null");
                return;
            }

            Army = summary.EndArmy.Clone();
        }

        /// <summary>
        /// Runs the reward pipeline for a finished battle. It requires a summary with a StartTime
        /// set, because DateTime.MinValue marks an unset time. The win flag comes only from claimed
        /// loot, so it stays false when no loot ids are passed or the battle has no LootMap.
        /// </summary>
        private void EndBattleRegular(List<int> claimedLootIds, BattleSummary summary, bool scouting = false, BattleSimReplay replay = null, bool sandbox = false)
        {
            bool won = false;

            if (summary == null)
            {
                BFDebug.Assert("battle summary == null");
                return;
            }

            if (summary.StartTime == DateTime.MinValue)
            {
                BFDebug.Assert("summary.StartTime was not set");
                return;
            }

            if (claimedLootIds != null && mGeneratedBattle.LootMap != null)
            {
                won = EndBattleProcessLoot(claimedLootIds, summary);
            }

            // A mirror raid is a PvP battle whose defender BFID is the player's own, and it does
            // not advance PvP nodes.
            var isMirrorRaid = mGeneratedBattle.IsPvp && Player.BFID == mGeneratedBattle.OpponentData.User.BFID;

            if (mGeneratedBattle.IsPvp && !isMirrorRaid && !mGeneratedBattle.IsAvenge)
            {
                // Node advancement uses summary.AttackerWins, not the loot-based won flag.
                ProcessPvpNodes(summary.AttackerWins);
            }

            var claimedResources = CalculateClaimedResources(GeneratedBattle, summary);
            // Resources are granted before the trophy and record step, and for avenge battles
            // AwardResources grants only the avenger's share.
            AwardResources(claimedResources);

            int attackerTrophyDelta = 0;
            if (mGeneratedBattle.IsPvp)
            {
                EndBattleProcessPvp(claimedResources, summary, won, replay, out attackerTrophyDelta);
            }
            else
            {
                EndBattleProcessPve(claimedResources, summary, won, replay);
            }

            // This runs after EndBattleProcessPve writes map stars, so the unlock refresh sees the
            // new result.
            UpdateUnlockedBattles();

            if (summary.EndArmy == null)
            {
                BFDebug.Assert("ending army == null");
            }

            // Reassigning battle abilities after cards are consumed refills the slots that
            // ConsumeDisposableCards emptied.
            var consumedCards = ConsumeDisposableCards(summary);
            if (consumedCards)
            {
                Army.AssignBattleAbilities(CardManager);
            }

            EndBattleFireEvents(won, summary, attackerTrophyDelta, claimedResources);

            // Store sim battle stats
            RTSBattleInstanceData.BattleTypes battleType = RTSBattleInstanceData.BattleTypes.Scenario;
            // Every battle that is not PvP, avenge included, is stored as Scenario unless IsPvp is
            // set.
            battleType = mGeneratedBattle.IsPvp ? RTSBattleInstanceData.BattleTypes.PVP : battleType;
            this.SimStats.StoreBattleResults(battleType, won, mGeneratedBattle.AttackerArmy);
        }

        /// <summary>
        /// Returns whether the claimed ids include the battle's WinId, and grants the loot of each
        /// claimed id. Earned XP and god XP are recorded only on a win and only when positive.
        /// Chest items need a win, while other item types are granted either way. Duplicate ids and
        /// ids missing from LootMap are ignored, so claiming [5, 5, 9] where only 5 is in LootMap
        /// grants list 5 once.
        /// </summary>
        private bool EndBattleProcessLoot(List<int> claimedLootIds, BattleSummary summary)
        {
            bool won = claimedLootIds.Contains(mGeneratedBattle.WinId);
            if (won)
            {
                if (summary.XpEarned > FixedPointNumber.Zero)
                {
                    XPGained = summary.XpEarned;
                }

                if (summary.GodXpEarned > FixedPointNumber.Zero)
                {
                    GodXPGained = summary.GodXpEarned;
                }
            }

            var remainingLoot = new List<int>(claimedLootIds.Count);
            List<RandomItemResult> result = null;

            result = new List<RandomItemResult>();

            for (int i = 0; i < claimedLootIds.Count; ++i)
            {
                var id = claimedLootIds[i];
                List<RandomItemResult> listOfAwardedItems;

                // The remainingLoot list records ids already granted, which is how a repeated id
                // is skipped.
                if (mGeneratedBattle.LootMap.TryGetValue(id, out listOfAwardedItems) && remainingLoot.Contains(id) == false)
                {
                    remainingLoot.Add(id);

                    for (int j = 0; j < listOfAwardedItems.Count; j++)
                    {
                        var item = listOfAwardedItems[j];
                        if (item.Type != ProtoRandomItem.ItemType.chest || won)
                        {
                            GrantItem(item, ref result, default(FVector2), false);
                        }   

                        // Resource rewards are also logged to stats by type, with honor logged
                        // through the aether call and other resource types not logged.
                        if (item.Type == ProtoRandomItem.ItemType.resource)
                        {
                            switch (item.ProtoAsResource.ResourceType)
                            {
                                case RTSResource.gold:
                                    StatsTracking.LogBFEGoldAdd(null, false, false, true, item.ItemQty);
                                    break;
                                case RTSResource.gems:
                                    StatsTracking.LogBFEGemsAdd(null, false, false, true, item.ItemQty);
                                    break;
                                case RTSResource.wood:
                                    StatsTracking.LogBFEWoodAdd(null, false, false, true, item.ItemQty);
                                    break;
                                case RTSResource.food:
                                    StatsTracking.LogBFEFoodAdd(null, false, false, true, item.ItemQty);
                                    break;
                                case RTSResource.honor:
                                    StatsTracking.LogBFEAetherAdd(null, false, false, true, item.ItemQty);
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }
            }

            var newcards = GetCardResult(result);
            if(newcards.Count > 0) {
                // The card-gain log time is whole seconds since the Unix epoch, derived from
                // DateTime.Now.
                var time = TimeUtils.ToMillisecondsSinceUnixEpoch(DateTime.Now) / 1000;
                foreach (var card in newcards)
                {
                    StatsTracking.LogBFECardGain(card, time, StatsTracking.transactionType.BattleReward);
                }
            }

            return won;
        }

        /// <summary>
        /// A won attack clears the populated PvP node. A lost attack increments its LossCount and
        /// clears the node once it reaches 2, so the first loss keeps the node and the second
        /// removes it.
        /// </summary>
        private void ProcessPvpNodes(bool attackerWon)
        {
            if (PopulatedPVPNode != null)
            {
                if (attackerWon)
                {
                    PopulatedPVPNode = null;
                }
                else
                {
                    ++PopulatedPVPNode.LossCount;

                    if (PopulatedPVPNode.LossCount >= 2)
                    {
                        PopulatedPVPNode = null;
                    }
                }
            }
            else
            {
                BFDebug.Assert("ProcessPvpNodes: PopulatedPVPNode is null");
            }
        }

        /// <summary>
        /// Outside avenge battles the full claimed gold and wood go to the player. In avenge
        /// battles the player gets gold and wood scaled by PercentResourcesToAvenger, and the part
        /// not kept is converted to honor reduced to a whole value. For example, 1000 gold and 500
        /// wood with a multiplier of 0.6 give 600 gold and 300 wood, and the remaining 600 is
        /// converted at ResourceToSocialConversion.
        /// </summary>
        private void AwardResources(RaidableResources claimedResources)
        {
            if (mGeneratedBattle.IsAvenge)
            {
                var percentResourcesToAvenger = RTSData.ProtoGlobals.Avenge.PercentResourcesToAvenger;

                RaidableResources avengerResources = new RaidableResources();
                avengerResources.Gold = claimedResources.Gold * percentResourcesToAvenger;
                avengerResources.Wood = claimedResources.Wood * percentResourcesToAvenger;
                FixedPointNumber avengerGoldAndWood = claimedResources.Gold + claimedResources.Wood - avengerResources.Gold - avengerResources.Wood;
                FixedPointNumber avengerSocialPoints = (avengerGoldAndWood * RTSData.ProtoGlobals.Avenge.ResourceToSocialConversion).AsWholeValue;

                AddResource(RTSResource.gold, avengerResources.Gold);
                AddResource(RTSResource.wood, avengerResources.Wood);
                AddResource(RTSResource.honor, avengerSocialPoints);
            }
            else
            {
                AddResource(RTSResource.gold, claimedResources.Gold);
                AddResource(RTSResource.wood, claimedResources.Wood);
            }
        }

        /// <summary>
        /// The defender's delta is the exact negation of the attacker's, for example +12 and -12,
        /// and only the attacker's delta is applied here, as the trophies resource.
        /// </summary>
        private void ProcessTrophyDeltas(out int attackerTrophyDelta, out int defenderTrophyDelta, FixedPointNumber destructionPercent)
        {
            attackerTrophyDelta = mGeneratedBattle.OpponentData.GetAttackerTrophyDelta(destructionPercent);
            defenderTrophyDelta = -attackerTrophyDelta;

            AddResource(RTSResource.trophies, FixedPointNumber.Create(attackerTrophyDelta));
        }

        /// <summary>
        /// Trophies are processed for every PvP battle, mirror raids included. Avenge battles
        /// publish two records, a PvP record with the avenger's share and an avenge record with the
        /// avenged share, and then clear AvengeNodeData. Other PvP battles publish a record only
        /// when the defender is not the player, passing -1 as the original defender.
        /// </summary>
        private void EndBattleProcessPvp(RaidableResources claimedResources, BattleSummary summary, bool won, BattleSimReplay replay, out int attackerTrophyDelta)
        {
            int defenderTrophyDelta;
            ProcessTrophyDeltas(out attackerTrophyDelta, out defenderTrophyDelta, summary.DamagePercent);

            if (mGeneratedBattle.IsAvenge)
            {
                var percentResourcesToAvenger = RTSData.ProtoGlobals.Avenge.PercentResourcesToAvenger;
                var percentResourcesToAvenged = RTSData.ProtoGlobals.Avenge.PercentResourcesToAvenged;

                RaidableResources avengerResources = new RaidableResources();
                avengerResources.Gold = claimedResources.Gold * percentResourcesToAvenger;
                avengerResources.Wood = claimedResources.Wood * percentResourcesToAvenger;

                RaidableResources avengedResources = new RaidableResources();
                avengedResources.Gold = claimedResources.Gold * percentResourcesToAvenged;
                avengedResources.Wood = claimedResources.Wood * percentResourcesToAvenged;

                PublishPvpAttackRecord(replay, mGeneratedBattle.OpponentData.User, attackerTrophyDelta, defenderTrophyDelta, avengerResources, summary, mGeneratedBattle.OriginalDefender, won);
                PublishAvengeAttackRecord(replay, mGeneratedBattle.OpponentData.User, attackerTrophyDelta, defenderTrophyDelta, avengedResources, summary, mGeneratedBattle.OriginalDefender);

                AvengeNodeData = null;
            } else if (mGeneratedBattle.OpponentData.User.BFID != mPlayer.BFID)
            {
                PublishPvpAttackRecord(replay, mGeneratedBattle.OpponentData.User, attackerTrophyDelta, defenderTrophyDelta, claimedResources, summary, -1, won);
            }

        }

        /// <summary>
        /// Publishes the PvE record and keeps the best star count per map, so a stored 2 stays 2
        /// after a 1-star run and becomes 3 after a 3-star run.
        /// </summary>
        private void EndBattleProcessPve(RaidableResources claimedResources, BattleSummary summary, bool won, BattleSimReplay replay)
        {
            PublishPveAttackRecord(replay, mGeneratedBattle.OpponentData.Map, claimedResources, summary, mGeneratedBattle.IsFTUEComplete);

            if (MapProgress.ContainsKey(mGeneratedBattle.OpponentData.Map.Id))
            {
                MapProgress[mGeneratedBattle.OpponentData.Map.Id] = Math.Max(summary.Stars, MapProgress[mGeneratedBattle.OpponentData.Map.Id]);
            }
            else
            {
                MapProgress.Add(mGeneratedBattle.OpponentData.Map.Id, summary.Stars);
            }
        }

        /// <summary>
        /// Removes disposable inventory cards that were cast at least once, and clears the matching
        /// slot in Army. This assumes slot i of summary.EndArmy corresponds to slot i of
        /// Army.BattleDeck and BattleAbilities. An assigned friend card is always cleared and
        /// counts as consumed. The return value tells the caller whether battle abilities must be
        /// reassigned.
        /// </summary>
        private bool ConsumeDisposableCards(BattleSummary summary)
        {
            bool consumedCards = false;
            for (int i = 0; i < summary.EndArmy.BattleAbilities.Count; i++)
            {
                BattleCardData cardDatum = summary.EndArmy.BattleAbilities[i];
                var inventoryIndex = cardDatum.CardInventoryIndex;

                // An inventory index of -1 marks an ability not backed by an inventory card, so it
                // is never consumed.
                if (cardDatum.CardInventoryIndex != -1 && cardDatum.TimesCast > 0 && CardManager.CardInventory[inventoryIndex].Proto.IsDisposable)
                {
                    CardManager.CardInventory.Remove(inventoryIndex);
                    Army.BattleDeck[i] = -1;
                    Army.BattleAbilities[i] = null;
                    consumedCards = true;

                    SimStats.StoreConsumableCardsUsed();
                }
            }

            if (Army.FriendCardRef.IsNotNull)
            {
                Army.FriendCardRef = RuntimeCardReference.Null;
                consumedCards = true;

                SimStats.StoreFriendCardUsed();
            }

            return consumedCards;
        }

        /// <summary>
        /// Fires quest events in a fixed order: win or loss, destroyed buildings, killed units,
        /// attacker survivors, defender survivors, then deployed units.
        /// </summary>
        private void EndBattleFireEvents(bool won, BattleSummary summary, int attackerTrophyDelta, RaidableResources claimedResources)
        {
            FireEventsWinLoss(summary, won, attackerTrophyDelta, claimedResources);
            FireEventsDestroyedBuilding(summary);
            FireEventsKilledUnits(summary);
            FireEventsAttackerSurvivor(summary);
            FireEventsDefenderSurvivor(summary);
            FireEventsDeployedUnits(summary);
        }

        /// <summary>
        /// A victory event fires only on a win. The PvP event carries the trophy delta and the PvE
        /// event carries the map name, and both carry victory points and gold. PvP or PvE
        /// completion is logged to stats either way, and the endBattle event always fires last.
        /// </summary>
        private void FireEventsWinLoss(BattleSummary summary, bool won, int attackerTrophyDelta, RaidableResources claimedResources)
        {
            if (won)
            {
                if (mGeneratedBattle.IsPvp)
                {
                    QuestManager.OnEventFired(new EventDescription("victoryPvP", attackerTrophyDelta.ToString(), summary.EarnedVictoryPoints.ToString(), claimedResources.Gold.ToString()));
                    StatsTracking.LogBFEPVPComplete(true, null, summary.Defender.BFID, summary.Defender.Level, summary.Stars, attackerTrophyDelta, false, summary, mGeneratedBattle.OpponentData.Buildings);
                }
                else
                {
                    QuestManager.OnEventFired(new EventDescription("victoryPvE", mGeneratedBattle.OpponentData.Map.Name, summary.EarnedVictoryPoints.ToString(), claimedResources.Gold.ToString()));
                    StatsTracking.LogBFEPVEComplete(true, null, false, mGeneratedBattle.OpponentData.Map.Id, summary.Stars, summary, mGeneratedBattle.OpponentData.Buildings);
                }
            }
            else
            {
                if (mGeneratedBattle.IsPvp)
                {
                    StatsTracking.LogBFEPVPComplete(false, null, summary.Defender.BFID, summary.Defender.Level, summary.Stars, attackerTrophyDelta, false, summary, mGeneratedBattle.OpponentData.Buildings);
                }
                else
                {
                    StatsTracking.LogBFEPVEComplete(false, null, false, mGeneratedBattle.OpponentData.Map.Id, summary.Stars, summary, mGeneratedBattle.OpponentData.Buildings);
                }
            }

            QuestManager.OnEventFired(new EventDescription("endBattle", mGeneratedBattle.IsPvp ? "pvp" : "pve", summary.EarnedVictoryPoints.ToString(), claimedResources.Gold.ToString()));
        }

        /// <summary>
        /// Each destroyed building type fires two buildingDestroyed events, one with its name and
        /// family and one with its card name and stars, and PvP adds buildingDestroyedOnMap. The
        /// dictionary value is passed as the count, and keys that are not building protos are
        /// skipped.
        /// </summary>
        private void FireEventsDestroyedBuilding(BattleSummary summary)
        {
            foreach (var kv in summary.DestroyedBuildings)
            {
                var building = kv.Key.Proto as ProtoBuilding;
                if (building != null)
                {
                    QuestManager.OnEventFired(new EventDescription("buildingDestroyed", building.Name, building.Family, kv.Value.ToString()));
                    QuestManager.OnEventFired(new EventDescription("buildingDestroyed", building.AssociatedProtoCard.Name, building.Stars.ToString(), kv.Value.ToString()));

                    if (mGeneratedBattle.IsPvp)
                    {
                        QuestManager.OnEventFired(new EventDescription("buildingDestroyedOnMap", building.Name, mGeneratedBattle.OpponentData.Map.Name, kv.Value.ToString()));
                    }
                }
            }
        }

        /// <summary>
        /// The event's third argument is "pvp" in PvP battles and otherwise the opponent map's
        /// name; keys that are not unit protos fire nothing.
        /// </summary>
        private void FireEventsKilledUnits(BattleSummary summary)
        {
            foreach (var kv in summary.KilledEnemyUnits)
            {
                var unit = kv.Key.Proto as ProtoUnit;
                if (unit != null)
                {
                    if (mGeneratedBattle.IsPvp)
                    {
                        QuestManager.OnEventFired(new EventDescription("enemyUnitsKilled", unit.Name, "pvp", kv.Value.ToString()));
                    }
                    else
                    {
                        QuestManager.OnEventFired(new EventDescription("enemyUnitsKilled", unit.Name, mGeneratedBattle.OpponentData.Map.Name, kv.Value.ToString()));
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same "pvp" or map-name argument as the killed-unit events, keyed by the
        /// attacker's surviving unit types.
        /// </summary>
        private void FireEventsAttackerSurvivor(BattleSummary summary)
        {
            foreach (var kv in summary.AttackerSurvivors)
            {
                var unit = kv.Key.Proto as ProtoUnit;
                if (unit != null)
                {
                    if (mGeneratedBattle.IsPvp)
                    {
                        QuestManager.OnEventFired(new EventDescription("attackerUnitSurviver", unit.Name, "pvp", kv.Value.ToString()));
                    }
                    else
                    {
                        QuestManager.OnEventFired(new EventDescription("attackerUnitSurviver", unit.Name, mGeneratedBattle.OpponentData.Map.Name, kv.Value.ToString()));
                    }
                }
            }
        }

        /// <summary>
        /// Surviving defender units that are buildings report their building proto's name under a
        /// separate event, and no event fires when that building proto cannot be resolved.
        /// </summary>
        private void FireEventsDefenderSurvivor(BattleSummary summary)
        {
            foreach (var kv in summary.DefenderSurvivors)
            {
                var unit = kv.Key.Proto as ProtoUnit;
                if (unit != null)
                {
                    if (unit.IsBuilding)
                    {
                        var buildingProto = unit.BuildingProtoId.Proto as ProtoBuilding;
                        if (buildingProto != null)
                        {
                            if (mGeneratedBattle.IsPvp)
                            {
                                QuestManager.OnEventFired(new EventDescription("defenderBuildingSurviver", buildingProto.Name, "pvp", kv.Value.ToString()));
                            }
                            else
                            {
                                QuestManager.OnEventFired(new EventDescription("defenderBuildingSurviver", buildingProto.Name, mGeneratedBattle.OpponentData.Map.Name, kv.Value.ToString()));
                            }
                        }
                    }
                    else
                    {
                        if (mGeneratedBattle.IsPvp)
                        {
                            QuestManager.OnEventFired(new EventDescription("defenderUnitSurviver", unit.Name, "pvp", kv.Value.ToString()));
                        }
                        else
                        {
                            QuestManager.OnEventFired(new EventDescription("defenderUnitSurviver", unit.Name, mGeneratedBattle.OpponentData.Map.Name, kv.Value.ToString()));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Every deployed unit type fires deployedUnit, and hero and myth tags each add their own
        /// event, so a unit with both tags fires three events.
        /// </summary>
        private void FireEventsDeployedUnits(BattleSummary summary)
        {
            foreach (var kv in summary.DeployedUnits)
            {
                var unit = kv.Key.Proto as ProtoUnit;
                if (unit != null)
                {
                    QuestManager.OnEventFired(new EventDescription("deployedUnit", unit.Name, string.Empty, kv.Value.ToString()));
                    if (unit.Tags[ProtoUnitTag.Hero])
                    {
                        QuestManager.OnEventFired(new EventDescription("deployedHero", unit.Name, string.Empty, kv.Value.ToString()));
                    }

                    if (unit.Tags[ProtoUnitTag.Myth])
                    {
                        QuestManager.OnEventFired(new EventDescription("deployedMyth", unit.Name, string.Empty, kv.Value.ToString()));
                    }
                }
            }
        }
    }
}
