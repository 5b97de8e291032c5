/*
 * Holds a player's battle loadout and runs the battle-time checks and costs for using its cards.
 * BattleDeck stores card inventory indices, with -1 for an empty slot. BattleAbilities holds the
 * BattleCardData built from the occupied slots, plus a flare card and a friend card.
 * UpdateDeckCardCounts sizes the deck to the player's rank. AssignBattleAbilities calls it first,
 * then rebuilds BattleAbilities and raises a change event. FillEmptyDeckSlots fills empty slots
 * and then hands off to AssignBattleAbilities. In battle, indices into BattleAbilities drive the
 * cost, cooldown and remaining-use checks that UseAbility runs before it spends power points,
 * casts and restarts the cooldown; Save and Load persist the loadout with a version number so
 * older data still loads.
 */
using System;
using System.Collections.Generic;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Core.Serialization;
using System.IO;

namespace EVVONEX.PELMEVEL.RTS
{
    public sealed class RTSArmy : IRegisteredSerializable
    {
        /// <summary>
        /// One entry per deck slot, holding a card inventory index or -1 when empty. Slot 0 is kept
        /// for the current god's signature card. Regular slots come before consumable slots, since
        /// ConsumableBattleDeck reads the range after BattleCardDeckCount.
        /// </summary>
        public List<int> BattleDeck = new List<int>();
        /// <summary>
        /// Indices here are the slot indices used by GetBattleCard, CanUseAbility and UseAbility.
        /// They can differ from BattleDeck positions, because empty deck slots are skipped and the
        /// flare and friend cards are added at the end.
        /// </summary>
        public List<BattleCardData> BattleAbilities = new List<BattleCardData>();
        /// <summary>
        /// Copied into CurrentPowerPoints by InitPowerPoints.
        /// </summary>
        public FixedPointNumber StartingPowerPoints = 6;
        public FixedPointNumber CurrentPowerPoints; // how much is left to play with, resets at each new battle
        public FixedPointNumber MaxPowerPoints; // the maximum pp you can ever have
        public int GodLevel = 1;
        public RuntimeCardReference FriendCardRef;
        /// <summary>
        /// Sums Stars over abilities that are not disposable, flare or pinned god cards. For
        /// example, abilities with 3, 2 and 4 stars, where the 4-star one is a flare card, give 5.
        /// </summary>
        public int TeamCost
        {
            get
            {
                int totalCost = 0;
               
                for (int i = 0; i < BattleAbilities.Count; i++)
                {
                    
                    RuntimeCardReference source = BattleAbilities[i].Card;
                    if(!source.CardProto.IsDisposable && !source.CardProto.IsFlareCard && !source.CardProto.IsPinnedGodCard)
                    {
                    
                        totalCost += source.Stars;
                        
                    }
                    
                }
                return totalCost;
            }
        }

        /// <summary>
        /// Counts abilities that are neither disposable nor flare and whose CardInventoryIndex is
        /// not -1. ConsumableBattleDeck uses this count as the start of the consumable range.
        /// </summary>
        public int BattleCardDeckCount
        {
            get
            {
                int deckCount = 0;
                for (int i = 0; i < BattleAbilities.Count; ++i)
				{
					var card = BattleAbilities[i].Card.CardProto;
					if (!card.IsDisposable && !card.IsFlareCard && BattleAbilities[i].CardInventoryIndex != -1)
						deckCount++;
                }
                return deckCount;
            }
        }

        /// <summary>
        /// Defaults to -1; Save always writes it, but Load reads it back only from version 3 data
        /// on.
        /// </summary>
        public long FriendCardBFID = -1;

        /// <summary>
        /// GetRange takes NumberOfConsumableCardsInDeck entries starting at BattleCardDeckCount. It
        /// throws if BattleDeck is shorter than their sum. With 8 counted cards and 1 consumable,
        /// it returns the entry at index 8.
        /// </summary>
        public List<int> ConsumableBattleDeck
        {
            get
            {
                return BattleDeck.GetRange(BattleCardDeckCount, NumberOfConsumableCardsInDeck);
            }
        }

        /// <summary>
        /// Starts at 1 and is overwritten from the player's rank by UpdateDeckCardCounts.
        /// </summary>
        public int NumberOfConsumableCardsInDeck = 1;
        /// <summary>
        /// Written only by UpdateDeckCardCounts, Clone and Load.
        /// </summary>
        private int mNumberOfCardsInDeck = 8;
        public int NumberOfCardsInDeck
        {
            get
            {
                return mNumberOfCardsInDeck;
            }
        }

        /// <summary>
        /// Reads the slot counts for the rank matching sim.PlayerXp, then trims or pads BattleDeck
        /// to exactly regular plus consumable slots. beginNumCards is taken before the counts are
        /// overwritten, so a change in the total can be detected at the end.
        /// </summary>
        public void UpdateDeckCardCounts(RTSBuilderSim sim, bool updateAbilitiesIfDifferent = false)
        {
            var level = RTSData.LoadedData.GetPlayerRankForXp(sim.PlayerXp);

            int beginNumCards = NumberOfCardsInDeck + NumberOfConsumableCardsInDeck;
            mNumberOfCardsInDeck = level.NumberOfCardsInDeck;
            NumberOfConsumableCardsInDeck = level.NumberOfConsumableCardsInHand;

            // Occupied slots are split into disposable cards and everything else. The "everything
            // else" group includes slots whose instance the card manager does not return.
            int numDisposable = 0;
            int numToRemove = 0;
            for (int i = 0; i < BattleDeck.Count; i++)
            {
                if (BattleDeck[i] != -1)
                {
                    RTSCardInstanceData inst = sim.CardManager.GetInstance(BattleDeck[i]);
                    if (inst != null && inst.Proto.IsDisposable)
                        numDisposable += 1;
                    else
                        numToRemove += 1;
                }
            }
            // Removes by position, treating the first numToRemove entries as the regular cards.
            // For example, 10 regular cards with a new limit of 8 removes index 9, then index 8.
            while (numToRemove > NumberOfCardsInDeck)
            {
                BattleDeck.RemoveAt(numToRemove - 1);
                numToRemove--;
            }
            // Extra disposable cards are removed at index numToRemove, the position just after the
            // regular block.
            while (numDisposable > NumberOfConsumableCardsInDeck)
            {
                BattleDeck.RemoveAt(numToRemove);
                numDisposable -= 1;
            }
            // List.Remove(-1) drops the first empty slot it finds, so occupied slots are kept
            // while the deck shrinks.
            while (BattleDeck.Count > NumberOfCardsInDeck + NumberOfConsumableCardsInDeck)
                BattleDeck.Remove(-1);
            while (BattleDeck.Count < NumberOfCardsInDeck + NumberOfConsumableCardsInDeck)
                BattleDeck.Add(-1);
            // AssignBattleAbilities calls this method with the default false, so this call does
            // not loop back into itself.
            if (updateAbilitiesIfDifferent && beginNumCards != NumberOfCardsInDeck + NumberOfConsumableCardsInDeck)
                AssignBattleAbilities(sim.CardManager);
        }

        /// <summary>
        /// Rebuilds BattleAbilities from the resized deck. Deck cards come first in slot order,
        /// then the first flare card, then the friend card. Slots that point at cards missing from
        /// CardInventory are cleared to -1 along the way.
        /// </summary>
        public void AssignBattleAbilities(RTSCardManager cardManager)
        {
            // Resizing first means every slot index read below lies inside BattleDeck.
            UpdateDeckCardCounts(cardManager.mSimulation);
            BattleAbilities.Clear();
            GodLevel = cardManager.mSimulation.GetCurrentGodLevel();

            IList<ProtoBase> godProtos = RTSData.LoadedData.GetProtoInstances<ProtoGod>();
            var godCardIds = new List<ProtoId>();
            for (int i = 0; i < godProtos.Count; i++)
            {
                var godProto = (ProtoGod)godProtos[i];
                if (godProto.SignatureGodBattleCardId.IsNotNull)
                    godCardIds.Add(godProto.SignatureGodBattleCardId);
            }

            // If the current god has a signature card, it goes into slot 0. An instance is created
            // and added to the card manager when the player does not own one.
            if (cardManager.mSimulation.GetCurrentGod() != null)
            {
                ProtoGod currentGod = cardManager.mSimulation.GetCurrentGod();
                if (currentGod.SignatureGodBattleCardId.IsNotNull)
                {
                    ProtoId godId = currentGod.SignatureGodBattleCardId;
                    RTSCardInstanceData instance = cardManager.GetFirstInstanceofProtoID(godId);
                    if (instance == null)
                    {
                        instance = new RTSCardInstanceData(godId);
                        cardManager.AddCardInstance(instance);
                    }

                    //The first index in the deck is reserved for the god card so always populate it.
                    BattleDeck[0] = instance.mInventoryIdx;
                }
            }

            // Slots whose index is no longer a key in CardInventory become empty, so the lookup
            // below cannot miss.
            for (int i = 0; i < BattleDeck.Count; i++)
            {
                if (!cardManager.CardInventory.ContainsKey(BattleDeck[i]))
                {
                    BattleDeck[i] = -1;
                }
            }

            // Empty slots add nothing, so BattleAbilities stays compact and its indices can be
            // lower than the deck slot indices.
            for (int slot = 0; slot < NumberOfCardsInDeck + NumberOfConsumableCardsInDeck; slot++)
            {
                if (BattleDeck[slot] >= 0)
                {
                    RTSCardInstanceData inst  = cardManager.CardInventory[BattleDeck[slot]];
                    BattleAbilities.Add(new BattleCardData(inst));
                }
            }

            for (int i = BattleAbilities.Count - 1; i >= 0; i--)
            {
                if(BattleAbilities[i] == null)
                    BattleAbilities.RemoveAt(i);
            }

            // Only the first flare card returned is added, even when several exist.
            List<RTSCardInstanceData> flareCards = cardManager.GetFlareCards();
            if (flareCards.Count > 0)
            {
                BattleAbilities.Add(new BattleCardData(flareCards[0]));
            }

            if (FriendCardRef.IsNotNull)
                BattleAbilities.Add(new BattleCardData(FriendCardRef));


            // Raised only after the list is final, so listeners see the complete set.
            RTSBuilderEvents.SimEventBattleAbilitiesChanged(cardManager.mSimulation);
        }

        /// <summary>
        /// Fills each -1 slot with the first unlocked playable card that fits, in the order
        /// GetAllUnlockedPlayableCards returns them, then rebuilds abilities. The collected
        /// signature card ids are used to tell god cards from regular cards.
        /// </summary>
        public void FillEmptyDeckSlots(RTSCardManager cardManager)
        {
            IList<ProtoBase> godProtos = RTSData.LoadedData.GetProtoInstances<ProtoGod>();
            var godCardIds = new List<ProtoId>();
            for (int i = 0; i < godProtos.Count; i++)
            {
                if (((ProtoGod)godProtos[i]).SignatureGodBattleCardId.IsNotNull)
                    godCardIds.Add(((ProtoGod)godProtos[i]).SignatureGodBattleCardId);
            }

            if (BattleDeck.Contains(-1))
            {
                List<RTSCardInstanceData> allCards = cardManager.GetAllUnlockedPlayableCards(null);

                for (int emptyCardSlot = 0; emptyCardSlot < BattleDeck.Count; emptyCardSlot++)
                {
                    if (BattleDeck[emptyCardSlot] == -1)
                    {
                        foreach (RTSCardInstanceData card in allCards)
                        {
                            // Slot 0 only takes a signature card that is exclusive to the current
                            // god and not already in the deck.
                            if (emptyCardSlot == 0) //Slot 0 is for the god card.
                            {
                                if(!BattleDeck.Contains(card.mInventoryIdx) && godCardIds.Contains(card.Proto.Id) && card.Proto.GodExclusiveTo.Equals(cardManager.mSimulation.GetCurrentGodName()))
                                {
                                    BattleDeck[emptyCardSlot] = card.mInventoryIdx;
                                    break;
                                }
                            }
                            else
                            {
                                // Other slots take any card not already in the deck that is not a
                                // signature, disposable or flare card. Non-signature god-exclusive
                                // cards qualify only for the current god.
                                if (!BattleDeck.Contains(card.mInventoryIdx) && !godCardIds.Contains(card.Proto.Id) && !card.Proto.IsDisposable && !card.Proto.IsFlareCard)//God Card should have got assigned.
                                {
                                    if (card.Proto.IsGodExclusive && !card.Proto.GodExclusiveTo.Equals(cardManager.mSimulation.GetCurrentGodName())) //Non-Signature God Cards
                                        continue;

                                    BattleDeck[emptyCardSlot] = card.mInventoryIdx;
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            // This also re-runs UpdateDeckCardCounts and raises the abilities-changed event.
            AssignBattleAbilities(cardManager);
        }

        /// <summary>
        /// Returns null for an out-of-range index. Pass showAssert false to probe an index without
        /// raising the debug assert.
        /// </summary>
        public BattleCardData GetBattleCard(int index, bool showAssert = true)
        {
            if (index < 0 || index >= BattleAbilities.Count)
            {
                if (showAssert)
                    BFDebug.Assert("Tried requesting invalid ability index #{0}", index);

                return null;
            }
            return BattleAbilities[index];
        }

        public RTSAbility GetAbilityForIdx(int idx, bool showAssert = true)
        {
            if (idx < 0 || idx >= BattleAbilities.Count)
            {
                if (showAssert)
                    BFDebug.Assert("Tried requesting invalid ability index #{0}", idx);

                return null;
            }
            return BattleAbilities[idx].Ability;
        }

        public void SetAbility(int slotIdx, ProtoId protoId, ProtoCard card)
        {

        }

        /// <summary>
        /// Sets every ability's ready time to the same gameTime.
        /// </summary>
        public void SetAbilityReadyTimers(TimeSpan gameTime)
        {
            foreach (var battleCard in BattleAbilities)
                battleCard.Ability.SetReadyTimer(gameTime);
        }

        /// <summary>
        /// An out-of-range slot returns true here. CanUseAbility still rejects it, because
        /// IsAbilityOnCooldown reports such a slot as on cooldown.
        /// </summary>
        public bool CanPayAbilityCost(int slotIdx)
        {
            RTSAbility ability = GetAbilityForIdx(slotIdx);
            if (ability != null)
            {
                if (RTSBattleSim.InfiniteMana)
                    return true;
                return ability.CanPayAbilityCost(CurrentPowerPoints);
            }

            return true;
        }

        public bool IsAbilityOnCooldown(int slotIdx, TimeSpan currentGameTime)
        {
            RTSAbility ability = GetAbilityForIdx(slotIdx);
            if (ability != null)
            {
                return ability.IsAbilityOnCooldown(currentGameTime);
            }

            return true;
        }

        /// <summary>
        /// Checks run in this order: cost, then cooldown, then remaining uses. Any failure returns
        /// false.
        /// </summary>
        public bool CanUseAbility(int slotIdx, TimeSpan currentGameTime)
        {
            if (!CanPayAbilityCost(slotIdx))
                return false;

            if (IsAbilityOnCooldown(slotIdx, currentGameTime))
                return false;

            if (!DoesCardHaveUsesYet(slotIdx))
                return false;

            return true;
        }

        /// <summary>
        /// Only disposable cards can run out. They stay usable while StartOfBattleDurability
        /// exceeds DurabilityLost, so durability 3 with 3 lost is spent. InfiniteMana skips this
        /// check.
        /// </summary>
        public bool DoesCardHaveUsesYet(int slotIdx)
        {
            if (slotIdx < BattleAbilities.Count)
            {
                BattleCardData card = BattleAbilities[slotIdx];
                if (card != null)
                {
                    if (RTSBattleSim.InfiniteMana)
                        return true;

                    if (card.Card.CardProto.IsDisposable)
                        return (card.StartOfBattleDurability > card.DurabilityLost);
                    return true;
                }
            }
            return true;
        }

        /// <summary>
        /// Builds Activate-trigger arguments aimed at target and asks the ability whether it can be
        /// invoked. Any result other than Success counts as false.
        /// </summary>
        public bool CanUseAbilityOnTarget(int slotIdx, RTSBattleObject target, RTSBattleSim sim)
        {
            RTSAbility ability = GetAbilityForIdx(slotIdx);
            RTSEffectArgs args = RTSEffectArgs.Empty;
            args.SetTarget(target);
            args.SourceAbilityHandle = ability.Handle;
            args.Trigger = ProtoAbility.AbilityTrigger.Activate;
            AbilityCanInvokeResult result = ability.CanInvoke(sim, args);
            if (result != AbilityCanInvokeResult.Success)
                return false;
            return true;
        }

        #region AbilityTarget
        /// <summary>
        /// Kept between calls and cleared before each query, so the id list is not reallocated on
        /// every click.
        /// </summary>
        List<int> mFindNearbyAbilityTargetIds;
        /// <summary>
        /// Queries grid cells within the ability's ClickRange, applying its target restriction
        /// flags and relating to the Attacker team. It returns the unit with the smallest squared
        /// distance to pos, or null when none is found. Squared distance keeps the same ordering as
        /// true distance, and on a tie the first unit found wins.
        /// </summary>
        public RTSBattleObject FindNearbyAbilityTarget(RTSAbility ability, FVector2 pos, RTSBattleSim sim)
        {
            // Setup the query
            SimObjectQuery query = new SimObjectQuery(pos, ability.Proto.ClickRange);
            if (ability.Proto.UserAbilityTargetRestrictionFlags.IsNotZero)
                query.PopulateRelationOptions(ability.Proto.UserAbilityTargetRestrictionFlags);
            query.TeamToRelate = Team.Attacker;

            // Find objects within a range of a click
            if (mFindNearbyAbilityTargetIds == null)
                mFindNearbyAbilityTargetIds = new List<int>();
            else
                mFindNearbyAbilityTargetIds.Clear();

            sim.Grid.GetObjectsInCells(query, mFindNearbyAbilityTargetIds);
            
            // Find the closest unit to the click
            FixedPointNumber closestDist = FixedPointNumber.MaxValue;
            RTSBattleObject closestUnit = null;
            foreach (int id in mFindNearbyAbilityTargetIds)
            {
                RTSBattleObject unit = sim.InstanceTable.GetUnitByInstanceID(id);

                FixedPointNumber dist = FVector2.SqrDistance(unit.Position, pos);
                if (dist < closestDist)
                {
                    closestDist = dist;
                    closestUnit = unit;
                }
            }
            return closestUnit;
        }
        #endregion
        /// <summary>
        /// Resolves the ability from its handle, then checks usability, map bounds and CanInvoke
        /// before changing any state. protoAbility is set as soon as the ability resolves, even if
        /// a later check fails. After casting, the ready timer is set to now under InfiniteMana,
        /// otherwise to now plus the cooldown.
        /// </summary>
        public AbilityCanInvokeResult UseAbility(RTSBattleSim sim, RTSEffectArgs args, out ProtoAbility protoAbility)
        {
            RTSAbility ability = args.SourceAbilityHandle.GetAbility(sim);
            int index = args.SourceAbilityHandle.Index;

            protoAbility = null;

            if (ability == null)
                return AbilityCanInvokeResult.Failure;

            protoAbility = ability.Proto;

            if (!CanUseAbility(index, sim.CurrentGameTime))
            {
                BFDebug.Assert("CanUseAbility == false... UI Shouldn't allow this.");
                return AbilityCanInvokeResult.Failure;
            }

            if (sim.Map.IsCellInGrid(args.TargetPosition) == false)
            {
                return AbilityCanInvokeResult.OutsideMap;
            }

            sim.BuildAbilityDeploymentCellStates(protoAbility, false);
            AbilityCanInvokeResult result = ability.CanInvoke(sim, args);
            if (result != AbilityCanInvokeResult.Success)
                return result;

            // Perform the ability
            if (ability.NumUses > 0)
                ability.NumUses -= 1;

            // Under InfiniteMana the cost is added rather than subtracted, and AddPowerPoints caps
            // the total at MaxPowerPoints.
            if (RTSBattleSim.InfiniteMana)
                AddPowerPoints(ability.ActivationCost, sim);
            else
                SubPowerPoints(ability.ActivationCost, sim);

            // Durability and cast count are updated only when the handle index falls inside
            // BattleAbilities. CastNumber gets the value before the increment, so the first cast
            // is 0.
            if (index < BattleAbilities.Count)
            {
                if (BattleAbilities[index].Ability.ProtoCard.IsDisposable)
                    BattleAbilities[index].DurabilityLost += 1;

                args.CastNumber = BattleAbilities[index].TimesCast++;
            }

            if (ability.Proto.UxId.IsNotNull)
            {
                FVector2 spawnPos = args.GetTargetCenterOfEffect(sim);
                sim.UxEventPlayEffectInWorld(spawnPos, ability);
            }

            FixedPointNumber castTime = ability.CastTime;

            // A positive cast time delays the effects by queuing them on a game timer. Otherwise
            // the effects are cast immediately.
            if (castTime.IsGreaterThanZero)
            {
                TimeSpan futureGameTimer = sim.GameTimerCreate(castTime);

                sim.AddPendingGodAttack(futureGameTimer, args);
            }
            else
                ability.CastEffectsByTrigger(sim, args);

            // Reset the timer for the ability
            if(RTSBattleSim.InfiniteMana)
                ability.SetReadyTimer(sim.CurrentGameTime);
            else
                ability.SetReadyTimer(sim.GameTimerCreate(ability.CooldownTimeSpan));

            return result;
        }

        public void InitPowerPoints()
        {
            CurrentPowerPoints = StartingPowerPoints;
        }

        /// <summary>
        /// Caps at MaxPowerPoints but reports the requested amount. For example, 9 current plus 3
        /// with a max of 10 gives 10, and the event reports 3.
        /// </summary>
        public void AddPowerPoints(FixedPointNumber value, RTSBattleSim sim)
        {
            CurrentPowerPoints = CurrentPowerPoints + value;
            if (CurrentPowerPoints > MaxPowerPoints)
                CurrentPowerPoints = MaxPowerPoints;

            sim.UxEventManaChangedEvent(value.ToInt());
        }

        /// <summary>
        /// Floors at zero and reports the negated requested amount, not the actual change.
        /// </summary>
        public void SubPowerPoints(int value, RTSBattleSim sim)
        {
            CurrentPowerPoints = CurrentPowerPoints - value;
            if (CurrentPowerPoints < FixedPointNumber.Zero)
                CurrentPowerPoints = FixedPointNumber.Zero;

            sim.UxEventManaChangedEvent(value*-1);
        }

        /// <summary>
        /// Copies the deck, clones each ability with nulls kept, and copies the power point
        /// settings, deck size and friend card. CurrentPowerPoints, GodLevel and
        /// NumberOfConsumableCardsInDeck keep the new instance's defaults.
        /// </summary>
        public RTSArmy Clone()
        {
			RTSArmy other = new RTSArmy();

			for (int i = 0; i < BattleDeck.Count; i++)
			{
				int cardInventoryIdx = BattleDeck[i];

				if (other.BattleDeck.Count <= i)
					other.BattleDeck.Add(cardInventoryIdx);
				else
					other.BattleDeck[i] = cardInventoryIdx;
			}

			for (int i = 0; i < BattleAbilities.Count; i++)
			{
				if (BattleAbilities[i] != null)
				{
					BattleCardData card = BattleAbilities[i].Clone();

					if (other.BattleAbilities.Count <= i)
						other.BattleAbilities.Add(card);
					else
						other.BattleAbilities[i] = card;
				}
				else //null
				{
					if (other.BattleAbilities.Count <= i)
						other.BattleAbilities.Add(null);
					else
						other.BattleAbilities[i] = null;
				}
			}

            other.MaxPowerPoints = MaxPowerPoints;
            other.StartingPowerPoints = StartingPowerPoints;
            other.mNumberOfCardsInDeck = NumberOfCardsInDeck;

            other.FriendCardRef = FriendCardRef;
            other.FriendCardBFID = FriendCardBFID;

            return other;
        }

        public void AssignProtosFromCards(RTSCardManager cardMgr)
        {
           
        }

        /// <summary>
        /// Encodes only BattleAbilities. Base64DecodeAndDeserializeBattleCards reverses it and
        /// returns the list.
        /// </summary>
        public string SerializeAndBase64EncodeBattleCards()
        {
            return SimSerializationTypeRegistry.Instance.SerializeAndBase64Encode((reg, writer) =>
            {
                reg.WriteList(writer, BattleAbilities); //v1 field count
            });
        }

        public static List<BattleCardData> Base64DecodeAndDeserializeBattleCards(string base64State)
        {
            return SimSerializationTypeRegistry.Instance.Base64DecodeAndDeserialize(base64State, (reg, reader) =>
            {
                var battleCards = reg.ReadList<BattleCardData>(reader); //v1 field count

                return battleCards;
            });
        }

        #region Serialization
        /// <summary>
        /// Load accepts data written at this version or earlier.
        /// </summary>
        const ushort cVersion = 3;
        /// <summary>
        /// Load reads the fields in this same order, so both methods must change together.
        /// </summary>
        public void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            writer.Write(cVersion);

            // v1
            writer.WriteList(BattleDeck);

            writer.Write(MaxPowerPoints);

            registry.WriteList(writer, BattleAbilities);

            writer.Write7BitEncodedInt32(NumberOfCardsInDeck);

            writer.Write(StartingPowerPoints);
            writer.Write7BitEncodedInt32(GodLevel);

            writer.Write(FriendCardRef);

            writer.Write7BitEncodedInt64(FriendCardBFID);
        }

        /// <summary>
        /// Version 1 data has no friend data, so those fields keep their current values. Version 2
        /// stores an extra int after FriendCardRef, which is read and discarded. CurrentPowerPoints
        /// and NumberOfConsumableCardsInDeck are not persisted.
        /// </summary>
        public void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            var version = reader.ReadVersion(cVersion);

            // v1
            BattleDeck = reader.ReadList(BattleDeck);

            MaxPowerPoints = reader.Read<FixedPointNumber>();

            BattleAbilities = registry.ReadList<BattleCardData>(reader); //v1 field count 

            mNumberOfCardsInDeck = reader.Read7BitEncodedInt32();

            StartingPowerPoints = reader.Read<FixedPointNumber>();
            GodLevel = reader.Read7BitEncodedInt32();
            if (version >= 2)
            {
                FriendCardRef = reader.Read(FriendCardRef);
                if (version == 2)
                {
                    reader.Read7BitEncodedInt32();
                }
            }
            if (version >= 3)
            {
                FriendCardBFID = reader.Read7BitEncodedInt64();
            }

            // A null list is replaced with an empty one, so the loops over BattleAbilities work
            // after loading.
            if (BattleAbilities == null)
                BattleAbilities = new List<BattleCardData>();
        }
        #endregion
    }
}
