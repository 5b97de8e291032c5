/*
 * Changes which god the player's temple serves by moving the temple building onto another temple
 * card and updating everything that depends on the god. RequirementsMet checks the temple card,
 * the switch cooldown, that a ProtoGod exists for the card with an owned signature battle card,
 * and, once the first-time experience is complete, the god's required quest. Execute does its work
 * only when a temple building is already associated. It saves the old loadout, swaps the temple's
 * card and proto, sets up the new loadout and powers, restarts the cooldown, and may grant an
 * unlock reward. It then fills battle deck slot 0, re-cards god towers, returns buildings
 * exclusive to other gods to foundations, and fires the quest and temple-change events. Costs are
 * cached in mCosts, and every setter clears them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;
using EVVONEX.Core.Time;
using EVVONEX.Stats;

namespace EVVONEX.PELMEVEL.RTS
{
    public sealed class SwitchTempleCommand : UserCommand
    {
        //Errors
        public const string cTempleAlreadySet = "This temple is already the active temple";
        public const string cBuilderSimNotSet = "Builder Sim Not Set";
        public const string cGodTooWrathful = "God is too wrathful";
        public const string cTempleCurrentlyBusy = "Citizens are working here, can't switch Gods";
        public const string cTempleCurrentlySwitching = "Temple on cooldown from switching";
        public const string cBuildingLevelNotHighEnough = "Upgrade your temple to be able to unlock more gods";
        public const string cBuildingNotBuilt = "This temple isn't built";
        public const string cGodCardNotOwned = "Complete this God's quests in order to unlock the God.";
        public const string cGodCardDoesntExist = "This God has not been released yet";
        public const string cQuestNotCompleted = "To unlock this god, you must first complete their <color=#e46824>Quest Line.</color>\n\n[hot link button to quests coming soon]";
        #region Privates
        /// <summary>
        /// Used as a CardManager inventory index for the target temple card. -1 means no inventory
        /// card, and a card is then made from mTempleProtoId instead.
        /// </summary>
        private int mTempleInstanceId = -1;
        /// <summary>
        /// Read only when TempleInstanceId is -1, to create the temple card from this proto.
        /// </summary>
        private ProtoId mTempleProtoId = ProtoId.Null;

        private bool mUseGems = false;
        private Cost[] mCosts = null;
        #endregion

        #region Constructors
        public SwitchTempleCommand()
        { }

        public SwitchTempleCommand(int templeInstanceId, ProtoId templeProtoId)
        {
            this.TempleInstanceId   = templeInstanceId;
            this.TempleProtoId      = templeProtoId;
            this.UseGems            = false;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Save always writes version 3. Load adds one field per version, so older records keep the
        /// field defaults for anything they lack.
        /// </summary>
        const ushort cVersion = 3;

        public int TempleInstanceId
        {
            get { return mTempleInstanceId; }
            set
            {
                mTempleInstanceId = value;
                mCosts = null;
            }
        }

        public bool UseGems
        {
            get { return mUseGems; }
            set
            {
                mUseGems = value;
                mCosts = null;
            }
        }

        public ProtoId TempleProtoId
        {
            get { return mTempleProtoId; }
            set
            {
                mTempleProtoId = value;
                mCosts = null;
            }
        }
        #endregion
        #region Methods
        public override Cost[] GetCosts(RTSSimulation sim)
        {
            // The cost is built once and cached until TempleInstanceId, TempleProtoId or UseGems
            // changes.
            if (mCosts == null)
            {
                List<Cost> costs = new List<Cost>();

                // The FavorTempleSwitchCost property bag holds the whole price. Its
                // switch_resource entry names the currency, and the bag's integer stored under
                // that currency's name is the amount, with int.MaxValue passed as GetInt's
                // default. The UseGems flag is passed into the resulting BuilderResourceCost.
                ProtoPropertyBag proto = RTSData.LoadedData.GetProtoObject<ProtoPropertyBag>(RTSGOD.FavorTempleSwitchCost);
                RTSResource currency = ((ProtoResource)proto.GetProtoId("switch_resource").Proto).ResourceType;
                costs.Add(new BuilderResourceCost(currency, proto.GetInt(currency.ToString(), int.MaxValue).ToFixedPointNumber(), UseGems));

                mCosts = costs.ToArray();
            }
            return mCosts;
            
        }

        public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
        {
            RTSBuilderSim builderSim = sim as RTSBuilderSim;
            bool canBePurchased = true;
            if (builderSim == null)
            {
                errors.ConditionallyAdd(cBuilderSimNotSet, true);
                return false;
            }

            RTSCardInstanceData templeCard = null;
            // An index of -1 skips the inventory lookup. Any other index that resolves to no
            // instance fails at once with an error naming the index.
            if (TempleInstanceId != -1)
            {
                templeCard = builderSim.CardManager.GetInstance(TempleInstanceId);
                if (templeCard == null)
                {
                    errors.ConditionallyAdd("Temple CardInstance is null.  index:" + TempleInstanceId, true);
                    return false;
                }
            }

            // The card counts as already active when the building it is linked to is the current
            // associated temple. A card made from the proto id only reaches this point when an
            // inventory index was given, so a proto-only target always goes to the else branch.
            if (templeCard != null && builderSim.AssociatedTemple == templeCard.mAssociatedInstanceId)
            {
                errors.ConditionallyAdd(cTempleAlreadySet, true);
                canBePurchased = false;
            }
            else
            {
                bool debugCanSwitch = builderSim.GetDebugPlayerFlag(RTSBuilderSim.DebugFlags.IgnoreBuildingRequirements);

                //Can't Switch while the temple is on cooldown from switching
                if (builderSim.NextAllowedTempleSwitch > sim.Now)
                {
                    errors.ConditionallyAdd(cTempleCurrentlySwitching, true);
                    canBePurchased = false;
                }

                if (templeCard == null)
                    templeCard = new RTSCardInstanceData(TempleProtoId);

                ProtoGod godProto = null;
                // Every loaded ProtoGod is scanned without stopping, so if several gods name the
                // same temple card, the last one in the scan wins.
                foreach (ProtoGod god in RTSData.LoadedData.GetProtoInstances<ProtoGod>())
                {
                    if (templeCard.CardId.Equals(god.TempleCardId))
                    {
                        godProto = god;
                    }
                }
                // A missing god returns at once, because the checks below read godProto.
                if (godProto == null)
                {
                    errors.ConditionallyAdd(cGodCardDoesntExist, true);
                    return false;
                }
                // A god with a null signature card id reports cGodCardDoesntExist but, unlike a
                // missing god, still lets the quest check run.
                if (godProto.SignatureGodBattleCardId.IsNotNull)
                {
                    if (builderSim.CardManager.GetFirstInstanceofProtoID(godProto.SignatureGodBattleCardId) == null)
                    {
                        errors.ConditionallyAdd(cGodCardNotOwned, true);
                        canBePurchased = false;
                    }
                }
                else
                {
                    errors.ConditionallyAdd(cGodCardDoesntExist, true);
                    canBePurchased = false;
                }
                  
                // The quest requirement applies only after the first-time experience is complete
                // and when the debug flag is not set. The god chosen during that experience is
                // exempt even if its quest line is unfinished.
                if (builderSim.QuestManager.IsFTUEComplete)
                {
                    if (!debugCanSwitch)
                    {
                        if (godProto.RequiredQuest.IsNotNull &&
                           !builderSim.QuestManager.IsQuestCompleted(godProto.RequiredQuest) &&
                            builderSim.QuestManager.ChosenFTUEGod != godProto.Id)
                        {
                            errors.ConditionallyAdd(cQuestNotCompleted, true);
                            canBePurchased = false;
                        }
                    }
                }
            }

            return canBePurchased;
        }

        protected override void Execute(RTSSimulation sim)
        {
            RTSBuilderSim builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                BFDebug.Assert("builderSim == null");
                return;
            }
            
            //Remap the Currently persisted stats to the Deck.
            if (builderSim.AssociatedTemple != -1)
            {

                //Save Current Temple GodPowers
                if (!builderSim.GetCurrentGod().Equals(string.Empty))
                    builderSim.GodManager.SaveCurrentLoadout(builderSim.GetCurrentGod().Id, builderSim);

                //Handle Changing Temples
                RTSBuilderObject building = builderSim.InstanceTable.GetBuildingByInstanceID(builderSim.AssociatedTemple);
                RTSCardInstanceData templeCard = null;
                // Chooses the target card as RequirementsMet does, except that a proto-only card
                // is added to the inventory here so that it gets an inventory index for the
                // building to point at.
                if (TempleInstanceId != -1)
                {
                    templeCard = builderSim.CardManager.GetInstance(TempleInstanceId);
                    if (templeCard == null)
                        return;
                }
                else
                {
                    templeCard = new RTSCardInstanceData(TempleProtoId);
                    builderSim.CardManager.AddCardInstance(templeCard);
                }

                // The new card takes the star count of the temple building's current proto, so the
                // temple keeps its level across the switch.
                templeCard.SetStar(building.ProtoBuilding.Stars, builderSim);

                // The order matters. The new card is linked to the building, and the old card is
                // unlinked through building.AssociatedCardIdx while that field still holds the old
                // index. Only after that is the building pointed at the new card and given the new
                // card's proto.
                templeCard.mAssociatedInstanceId = building.InstanceID;
                builderSim.CardManager.CardInventory[building.AssociatedCardIdx].mAssociatedInstanceId = -1;
                building.AssociatedCardIdx = templeCard.mInventoryIdx;
                building.ModifyProto(templeCard.GetAssociatedProto());

                building = builderSim.InstanceTable.GetBuildingByInstanceID(templeCard.mAssociatedInstanceId);

                // AssociatedTemple stays a building instance id, taken from the building that is
                // now linked to the new card.
                builderSim.AssociatedTemple = building.InstanceID;

                // Sets up the loadout for the god that GetCurrentGod returns after the proto swap.
                // The earlier SaveCurrentLoadout used the same call before the swap.
                builderSim.GodManager.SetupLoadoutForGod(builderSim.GetCurrentGod().Id, builderSim);

                builderSim.UpdateGodPowersFromTemple(builderSim.InstanceTable.GetBuildingByInstanceID(building.InstanceID).ProtoBuilding);

                //Reset Switch Cooldown.
                ProtoPropertyBag proto = RTSData.LoadedData.GetProtoObject<ProtoPropertyBag>(RTSGOD.FavorTempleSwitchCost);
                // Restarts the switch cooldown from the bag's "time" value in seconds, with 0
                // passed as the default.
                builderSim.NextAllowedTempleSwitch = builderSim.Now + TimeSpan.FromSeconds(proto.GetInt("time", 0));

                
                ProtoGod godToUnlock = builderSim.GetCurrentGod();
                //Handle The FTUE Grant
                //This excludes Favor as favor is not unlockable it's the free started God.
                if (!builderSim.GodManager.GodUnlocked(builderSim.GetCurrentGod()) && godToUnlock.GrantOnUnlockTableId.IsNotNull)
                {
                    // The unlock table is rolled once, and only while GodManager does not report
                    // the god as unlocked. Each granted card is logged with a timestamp in whole
                    // seconds: milliseconds since the Unix epoch divided by 1000.
                    ProtoRandomTable reward = godToUnlock.GrantOnUnlockTableId.Proto as ProtoRandomTable;

                    if (reward != null)
                    {
                        List<RandomItemResult> resultList = null;

                        resultList = new List<RandomItemResult>();
                        builderSim.RollAndGrant(reward, ref resultList, 1);

                        var cardsGranted = builderSim.GetCardResult(resultList);
                        if (cardsGranted.Count != 0 )
                        {
                            long timestampNow = TimeUtils.ToMillisecondsSinceUnixEpoch(DateTime.Now) / 1000;

                            foreach (RTSCardInstanceData card in cardsGranted)
                            {
                                StatsTracking.LogBFECardGain(card, timestampNow, StatsTracking.transactionType.Other, null);
                            }
                            
                        }
                    }
                }

                if (godToUnlock.SignatureGodBattleCardId.IsNotNull)
                {
                    //Handle the Adding of the Signature God Card
                    ProtoId godCardProto = godToUnlock.SignatureGodBattleCardId;

                    // An owned signature card is reused, or one is added. Its inventory index then
                    // overwrites battle deck slot 0 before battle abilities are reassigned.
                    RTSCardInstanceData godCard = builderSim.CardManager.GetFirstInstanceofProtoID(godCardProto);
                    if (godCard == null)
                    {
                        godCard = new RTSCardInstanceData(godCardProto);
                        builderSim.CardManager.AddCardInstance(godCard);
                    }

                    builderSim.Army.BattleDeck[0] = godCard.mInventoryIdx;
                    builderSim.Army.AssignBattleAbilities(builderSim.CardManager);
                }

                // Existing god tower buildings are paired by position with unlocked cards of the
                // new god's tower proto.
                List<RTSBuilderObject> godTowers = builderSim.GetBuildingsWithFamily(Static.cGodTowerFamily);
                ProtoId activeGodTower = godToUnlock.GodTowerId;

                List<RTSCardInstanceData> godTowerCards = builderSim.CardManager.GetUnlockedCardsWithProtoId(activeGodTower);
                if (godTowers.Count > 0)
                {
                    BFDebug.Assert("This currently doesn't work.  Need to fix xp and finding the right existing card rather than creating a new instance");

                    // Tower i takes unlocked card i and the star count of the card it replaces.
                    // The old card is unlinked before the tower's index is overwritten. Surplus
                    // cards are left as they are.
                    for (int i = 0; i < godTowerCards.Count; i++)
                    {
                        if (i >= godTowers.Count)
                        {
                            break;
                        }
                        RTSCardInstanceData godCard = builderSim.CardManager.GetInstance(godTowers[i].AssociatedCardIdx);
                        godTowerCards[i].SetStar(godCard.Stars, builderSim);
                        godTowerCards[i].mAssociatedInstanceId = godTowers[i].InstanceID;
                        builderSim.CardManager.CardInventory[godTowers[i].AssociatedCardIdx].mAssociatedInstanceId = -1;
                        godTowers[i].AssociatedCardIdx = godTowerCards[i].mInventoryIdx;
                        godTowers[i].ModifyProto(godTowerCards[i].GetAssociatedProto());
                    }

                    //In cast there are more god towers than cards.
                    for (int i = godTowerCards.Count; i < godTowers.Count; ++i) {
                        // Towers without a matching unlocked card get a newly added card. For
                        // example, with three towers and one unlocked card, tower 0 reuses that
                        // card and towers 1 and 2 each get a new card at their old star count.
                        RTSCardInstanceData godCard = builderSim.CardManager.GetInstance(godTowers[i].AssociatedCardIdx);
                        RTSCardInstanceData newCard = new RTSCardInstanceData(activeGodTower);
                        builderSim.CardManager.AddCardInstance(newCard);
                        newCard.SetStar(godCard.Stars, builderSim);
                        newCard.mAssociatedInstanceId = godTowers[i].InstanceID;
                        builderSim.CardManager.CardInventory[godTowers[i].AssociatedCardIdx].mAssociatedInstanceId = -1;
                        godTowers[i].AssociatedCardIdx = newCard.mInventoryIdx;
                        godTowers[i].ModifyProto(newCard.GetAssociatedProto());
                    }
                }

                //Check for Restricted Pieces
                foreach (var entry in builderSim.InstanceTable)
                {
                    // Every instance table entry is treated as an RTSBuilderObject, and only
                    // buildings linked to a card are checked.
                    RTSBuilderObject buildingToCheck = entry.Value as RTSBuilderObject;
                    if (buildingToCheck.AssociatedCardIdx != -1)
                    {
                        RTSCardInstanceData cardToCheck = builderSim.CardManager.GetInstance(buildingToCheck.AssociatedCardIdx);

                        if (cardToCheck.Proto.IsGodExclusive)
                        {
                            // A god-exclusive card whose GodExclusiveTo differs from the new god's
                            // id string is detached. Its building's task command is removed, card
                            // and building are unlinked, and the building reverts to its
                            // foundation proto.
                            if (!cardToCheck.Proto.GodExclusiveTo.Equals(godToUnlock.Id.ToString()))
                            {
                                if (buildingToCheck.TaskCommand != null)
                                {
                                    builderSim.RemoveCommand(buildingToCheck.TaskCommand);
                                }
                                cardToCheck.mAssociatedInstanceId = -1;
                                buildingToCheck.AssociatedCardIdx = -1;
                                ProtoBuilding foundation = buildingToCheck.ProtoBuilding.Foundation;

                                // set position for non-socketed location
                                // reposition gate relative to grid square before replacing it in the grid
                                Vec2i16 socketedPosition = buildingToCheck.Position.ToVec2i16();
                                // The position is recalculated for the foundation. The building is
                                // removed from the grid only when the position changes, and it is
                                // added back after the proto change.
                                Vec2i16 unsocketedPosition = ProtoBuilding.CalculateSocketPosition(socketedPosition,
                                                                                                   buildingToCheck.ProtoBuilding,
                                                                                                   foundation);
                                buildingToCheck.Position = unsocketedPosition.ToFVector2();

                                if (unsocketedPosition != socketedPosition)
                                {
                                    builderSim.Grid.Remove(buildingToCheck);
                                }

                                buildingToCheck.ModifyProto(foundation);
                                builderSim.Grid.Add(buildingToCheck);
                                // The foundation-change event is keyed by the instance table
                                // entry's key.
                                RTSBuilderEvents.SimEventFoundationChange(builderSim, entry.Key);

                            }
                        }
                    }
                }



                // The temple building is fetched again, and the loadout is saved for the new god
                // after the tower and restriction changes.
                building = builderSim.InstanceTable.GetBuildingByInstanceID(builderSim.AssociatedTemple);

                builderSim.GodManager.SaveCurrentLoadout(godToUnlock.Id, builderSim);

                // This event has to be sent after the temple has actually changed.
                builderSim.QuestManager.OnEventFired(new EventDescription(
                                                           Static.cEventToken_TempleChange,
                                                           building.ProtoBuilding.Name));

                // The temple-change event is sent with the temple building's id and -1.
                RTSBuilderEvents.SimEventTempleChanged(builderSim, building.InstanceID, -1);

            }
        }

        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);
            // The field order is version, card index, gem flag, then proto id, and Load reads them
            // in that order.
            writer.Write(cVersion);
            writer.Write7BitEncodedInt32(this.TempleInstanceId);
            writer.Write(this.UseGems);
            writer.Write(this.TempleProtoId);
        }

        public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);
            var version = reader.ReadVersion(cVersion);

            // Version 1 records carry only the index, version 2 adds the gem flag, and version 3
            // adds the proto id. Missing fields keep -1, false or ProtoId.Null.
            if (version >= 1)
            {
                this.TempleInstanceId = reader.Read7BitEncodedInt32();
            }

            if (version >= 2)
            {
                this.UseGems = reader.ReadBoolean();
            }

            if (version >= 3)
            {
                this.TempleProtoId = reader.Read<ProtoId>();
            }
        }
        #endregion
    }
}
