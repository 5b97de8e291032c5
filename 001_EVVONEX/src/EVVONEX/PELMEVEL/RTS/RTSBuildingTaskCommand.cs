/*
 * Completes a timed task on one building: upgrading, constructing, repairing or clearing. On
 * processing, it first detaches itself from the building and rebuilds walls. It then applies the
 * task's result: card stars, player XP, resource caps, production tasks, god tower and temple card
 * swaps, unlock rolls and quest events. Constructions and upgrades are queued in
 * RecentBuilderTaskCommandCompletions, while other tasks fire a completion event at once. After
 * loading, PostDeserialize reattaches the command to its building and removes it when the building
 * is missing or already has a task.
 */
using System;
using System.IO;
using System.Collections.Generic;

using EVVONEX.Core.Serialization;

using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
    public class RTSBuildingTaskCommand : RTSSimCommand
    {
        public RTSBuildingTask Task;
        /// <summary>
        /// Instance ID of the target building; -1 until set.
        /// </summary>
        public int BuildingId = -1;
        public DateTime StartTime;

        /// <summary>
        /// The completion time is stored as the command's RealTime, so setting either one changes
        /// both.
        /// </summary>
        public System.DateTime CompletionTime
        {
            get { return RealTime; }
            set { RealTime = value; }
        }

        public ProtoId ProtoId = ProtoId.Null;
        /// <summary>
        /// Neither training collection is saved, and Load empties both.
        /// </summary>
        public List<ProtoId> TrainingUnitIDs = new List<ProtoId>();
        public Dictionary<ProtoId, int> TrainingUnitCounts = new Dictionary<ProtoId,int>(ProtoId.Comparer);

        /// <summary>
        /// cVersion is the format that Save writes. mVersion keeps the version Load read, which
        /// decides where BuildingId comes from.
        /// </summary>
        private const ushort cVersion = 3;
        private int mVersion = 2;


        public RTSBuildingTaskCommand()
        {
           
        }
        
        public override void OnProcess(RTSSimulation sim)
        {
            // Detaching first frees the building's task slot before the outcome is applied.
            // RemoveTaskFromBuilding looks the building up by itself, so it runs before the cast
            // check.
            RemoveTaskFromBuilding(sim);
            RTSBuilderSim builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                BFDebug.Assert("builderSim == null");
                return;
            }

            // Walls are rebuilt before the task's effects are applied; UpgradingBuilding runs
            // UpdateWalls again at its end.
            RTSWallBuilder.UpdateWalls(builderSim);
            RTSBuilderObject building = builderSim.InstanceTable.GetBuildingByInstanceID(BuildingId);

            if (building != null)
            {
                switch (Task)
                {
                    case RTSBuildingTask.UpgradingBuilding:
                        {
                            RTSCardInstanceData instance = builderSim.CardManager.GetInstance(building.AssociatedCardIdx);
                            instance.SetStar(instance.Stars + 1, builderSim);
                            builderSim.AddPlayerXp(building.ProtoBuilding.XPValue);
                            builderSim.UpdateResourceCaps();

                            if(building.IsResourceCollector)
                                building.CreateNewProductionTask(building.ProductionCapacity);
                                
                            RTSBuilderEvents.SimEventCardUpgraded(builderSim, building.AssociatedCardIdx, building.InstanceID);

                            if (building.ProtoBuilding.Family.Contains("temple"))
                            {
                                builderSim.UpdateGodPowersFromTemple(building.ProtoBuilding);
                            }

                            // familyCount counts every building in the same family and goes into
                            // the fourth field of the upgrade event.
                            int familyCount = builderSim.GetBuildingsWithFamily(building.ProtoBuilding.Family, null).Count;
                            builderSim.QuestManager.OnEventFired(new EventDescription("upgrade", building.ProtoBuilding.Name, building.ProtoBuilding.Stars.ToString(), familyCount.ToString()));
                            builderSim.QuestManager.OnEventFired(new EventDescription("buildingFamily", building.ProtoBuilding.Family, building.ProtoBuilding.Stars.ToString(), string.Empty));

                            // For a god tower whose attached card is not the current god's tower
                            // card, the building is moved onto a card of that tower.
                            if(building.ProtoBuilding.Family.Contains("god tower"))
                            {
                                ProtoId godtower = builderSim.GetCurrentGod().GodTowerId;
                                var inst = builderSim.CardManager.GetInstance(building.AssociatedCardIdx);
                                
                                if( !godtower.Equals(inst.CardId) )
                                {
                                    var towers = builderSim.CardManager.GetUnlockedCardsWithProtoId(godtower);

                                    // Find god towers that are not already in use
                                    int freeTowerIdx = -1;
                                    // Picks the first unlocked tower card whose
                                    // mAssociatedInstanceId is -1, meaning it is not attached to
                                    // any building.
                                    for(int i=0; i<towers.Count; ++i)
                                    {
                                        if(towers[i].mAssociatedInstanceId == -1)
                                        {
                                            freeTowerIdx = i;
                                            break;
                                        }
                                    }

                                    // With no free card, a new instance is added at the old card's
                                    // stars and attached. With a free card, that card gets those
                                    // stars, is attached, and the building's proto is changed
                                    // right away.
                                    if(freeTowerIdx == -1)
                                    {
                                        // Create a new instance
                                        var newInstance = new RTSCardInstanceData(godtower);
                                        builderSim.CardManager.AddCardInstance(newInstance);
                                        newInstance.SetStar(inst.Stars, builderSim);

                                        // Free up the old building 
                                        inst.mAssociatedInstanceId = -1;

                                        // Assign card to the building
                                        building.AssociatedCardIdx = newInstance.mInventoryIdx;
                                        newInstance.mAssociatedInstanceId = building.InstanceID;
                                    }
                                    else
                                    {
                                        towers[freeTowerIdx].SetStar(inst.Stars, builderSim);

                                        towers[freeTowerIdx].mAssociatedInstanceId = building.InstanceID;

                                        // Free up the old building 
                                        builderSim.CardManager.CardInventory[building.AssociatedCardIdx].mAssociatedInstanceId = -1;

                                        // Assign card to the building
                                        building.AssociatedCardIdx = towers[freeTowerIdx].mInventoryIdx;
                                        building.ModifyProto(towers[freeTowerIdx].GetAssociatedProto());
                                    }
                                }
                            }

                            if (building.IsWall)
                            {
                                // Upgrading one wall moves every wall-family building to the
                                // upgraded card's proto, so all walls end up at one level.
                                List<RTSBuilderObject> walls = builderSim.GetBuildingsWithFamily("wall", null);

                                for (int i = 0; i < walls.Count; ++i)
                                {
                                    // Needs to reference an index of a card that can be instantiated. 
                                    walls[i].ReplaceWithNewBuilding(builderSim.CardManager.CardInventory[building.AssociatedCardIdx].GetAssociatedProto().Id);
                                }
                            }
                            else
                            {
                                
                                // AssociatedCardIdx may just have been moved to a god tower card,
                                // so the replacement takes that card's proto.
                                building.ReplaceWithNewBuilding(builderSim.CardManager.CardInventory[building.AssociatedCardIdx].GetAssociatedProto().Id);
                            }

                            // Battle abilities are reassigned from cards after the upgrade has
                            // changed card stars.
                            builderSim.Army.AssignBattleAbilities(builderSim.CardManager);
                            
                            this.UpdateWallFoundations(builderSim);
                            break;
                        }

                    case RTSBuildingTask.Constructing:
                        {
                            builderSim.AddPlayerXp(building.ProtoBuilding.XPValue);

                            // A newly built collector starts with a task for its whole capacity.
                            if(building.IsResourceCollector)
                                building.CreateNewProductionTask(building.ProductionCapacity);

                            builderSim.UpdateResourceCaps();

                            int familyCount = builderSim.GetBuildingsWithFamily(building.ProtoBuilding.Family, null).Count;

                            if(building.ProtoBuilding.Family.Contains("temple"))
                            {
                                string godname = string.Empty;

                                // Looks for the god whose temple card is this building's card. If
                                // several match, the last one wins; with no match godname stays as
                                // set above.
                                foreach(ProtoGod protoGod in RTSData.LoadedData.GetProtoInstances<ProtoGod>())
                                {
                                    if(building.ProtoBuilding.AssociatedProtoCard.Id.Equals(protoGod.TempleCardId))
                                    {
                                        godname = protoGod.Name;
                                    }
                                }

                                // The table name is the god name with "_unlock" appended, and the
                                // table is rolled once only when it exists.
                                ProtoRandomTable unlocktable = RTSData.LoadedData.GetProtoObject<ProtoRandomTable>(string.Format("{0}_unlock", godname), false);

                                if(unlocktable != null)
                                {
                                    List<RandomItemResult> results = null;
                                    builderSim.RollAndGrant(unlocktable, ref results, 1, false, default(EVVONEX.Core.Math.FVector2));
                                }
                            }

                            builderSim.QuestManager.OnEventFired(new EventDescription("construct", building.ProtoBuilding.Name, building.ProtoBuilding.Stars.ToString(), familyCount.ToString()));
                            builderSim.QuestManager.OnEventFired(new EventDescription("buildingFamily", building.ProtoBuilding.Family, building.ProtoBuilding.Stars.ToString(), string.Empty));
                        }
                        break;

                    case RTSBuildingTask.Repairing:
                        {
                            // Repair work runs only when a temple is recorded; AssociatedTemple
                            // holds its instance ID, or -1 when there is none.
                            if (builderSim.AssociatedTemple != -1)
                            {
                                RTSBuilderObject temple = builderSim.InstanceTable.GetBuildingByInstanceID(builderSim.AssociatedTemple);

                                // The temple is switched to the first instance of the
                                // "card_temple_zeus_01" card. The old card is detached, the new
                                // one attached and the temple's proto changed to match.
                                ProtoId dei = RTSData.LoadedData.GetProtoObject<ProtoCard>("card_temple_zeus_01", false).Id;
                                RTSCardInstanceData inst = builderSim.CardManager.GetFirstInstanceofProtoID(dei);
                                builderSim.CardManager.CardInventory[temple.AssociatedCardIdx].mAssociatedInstanceId = -1;

                                temple.AssociatedCardIdx = inst.mInventoryIdx;
                                inst.mAssociatedInstanceId = temple.InstanceID;
                                temple.ModifyProto(inst.GetAssociatedProto());

                                // The temple is fetched again by its ID, so later steps use the
                                // object the instance table now holds for it.
                                int id = temple.InstanceID;
                                temple = builderSim.InstanceTable.GetBuildingByInstanceID(id);

                                builderSim.AssociatedTemple = temple.InstanceID;

                                builderSim.UpdateGodPowersFromTemple(builderSim.InstanceTable.GetBuildingByInstanceID(temple.InstanceID).ProtoBuilding);
                                RTSBuilderEvents.SimEventTempleChanged(builderSim, temple.InstanceID, -1);


                                // If the current god is not yet unlocked, its "_unlock" table is
                                // rolled once, when that table exists.
                                if(!builderSim.GodManager.GodUnlocked(builderSim.GetCurrentGod()))
                                {
                                    ProtoRandomTable unlocktable = RTSData.LoadedData.GetProtoObject<ProtoRandomTable>(string.Format("{0}_unlock", builderSim.GetCurrentGod()), false);

                                    if(unlocktable != null)
                                    {
                                        List<RandomItemResult> results = null;
                                        builderSim.RollAndGrant(unlocktable, ref results, 1, false, default(EVVONEX.Core.Math.FVector2));
                                    }
                                }
                            }

                            // The quest event reports the temple, not the task's building. This
                            // event is skipped when no temple is found for AssociatedTemple.
                            RTSBuilderObject repairedTemple = builderSim.InstanceTable.GetBuildingByInstanceID(builderSim.AssociatedTemple);

                            if (repairedTemple != null)
                            {
                                // building now points at the temple, so the completion event at
                                // the end also carries the temple's instance ID.
                                building = repairedTemple;
                                builderSim.QuestManager.OnEventFired(new EventDescription("repairComplete", building.ProtoBuilding.Name, building.ProtoBuilding.Stars.ToString(), string.Empty));
                            }
                           
                        }
                        break;

                    case RTSBuildingTask.Clearing:
                        {
                        }
                        break;
                }

                // Constructions and upgrades are collected in RecentBuilderTaskCommandCompletions.
                // Repairs and clearing raise the completion event here instead.
                if (Task == RTSBuildingTask.Constructing || Task == RTSBuildingTask.UpgradingBuilding)
                {
                    builderSim.RecentBuilderTaskCommandCompletions.Add(this);
                }
                else
                {
                    RTSBuilderEvents.SimEventBuildingTaskCompleted(builderSim, building.InstanceID, this.Task);
                }
            }
        }

        public void UpdateWallFoundations(RTSBuilderSim builderSim)
        {
            RTSWallBuilder.UpdateWalls(builderSim);
        }

        public override void OnRemove(RTSSimulation sim)
        {
            RemoveTaskFromBuilding(sim);
        }

        protected void RemoveTaskFromBuilding(RTSSimulation sim)
        {
            RTSBuilderObject building = sim.InstanceTable.GetBuildingByInstanceID(BuildingId);

            // The slot is cleared only while it still holds this command, so a different task on
            // the same building is left alone.
            if (building != null && building.TaskCommand == this)
            {
                building.TaskCommand = null;
            }
        }

        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);
            writer.Write(cVersion);

            writer.Write((int)Task);
            writer.Write(BuildingId);
            writer.Write(StartTime);
            // ProtoId is written only for upgrades, and Load reads it under the same test. Both
            // sides must agree or every later field in the stream shifts.
            if (Task == RTSBuildingTask.UpgradingBuilding)
            {
                writer.Write(ProtoId);
            }
        }

        public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);
            mVersion = reader.ReadVersion(cVersion);

            // These are reset before reading, so values from an earlier use of this object do not
            // survive a load.
            ProtoId = ProtoId.Null;
            TrainingUnitIDs.Clear();
            TrainingUnitCounts.Clear();

            Task = (RTSBuildingTask)reader.ReadInt32();
            // Version 3 streams carry BuildingId; older ones take it from mOldTargetDoNotUse.
            if (mVersion >= 3)
            {
                BuildingId = reader.ReadInt32();
            }
            else
            {
                BuildingId = mOldTargetDoNotUse;
            }
            
            StartTime = reader.ReadDateTime();
            if (Task == RTSBuildingTask.UpgradingBuilding)
            {
                ProtoId = reader.Read<ProtoId>(default(ProtoId));
            }
        }

        public override void PostDeserialize(RTSSimulation sim)
        {
            base.PostDeserialize(sim);

            RTSBuilderObject building = sim.InstanceTable.GetBuildingByInstanceID(BuildingId);

            RTSBuilderSim builderSim = sim as RTSBuilderSim;
            if (building != null)
            {
                // A building holds at most one task command. This one attaches and raises a
                // started event only when the slot is empty; otherwise it is removed from the
                // simulation.
                if (building.TaskCommand == null)
                {
                    building.TaskCommand = this;

                    RTSBuilderEvents.SimEventBuildingTaskStarted(builderSim, building.InstanceID, Task);
                }
                else
                {
                    BFDebug.Assert("BuildingTaskCommand Queued for building ({0}) that already has a task.", building);

                    // Recover by removing command
                    sim.RemoveCommand(this);
                }
            }
            else
            {
                BFDebug.Assert("BuildingTaskCommand Queued for unknown building ({0}).", BuildingId);

                // Recover by removing command
                sim.RemoveCommand(this);
            }
        }
    }
}
