/*
 * Tracks progress of one active quest and decides when it is complete. Counters named in the quest
 * prototype are kept in a name-to-count map. Counters marked as totals are recomputed from the
 * builder simulation's current state. Other counters grow by how many times each broadcast event
 * matches them. Reward tables are rolled once at construction, and the counters, rolled rewards
 * and start time are written to and read from a versioned binary stream.
 */
using UnityEngine;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using System;
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core.Serialization;

namespace EVVONEX.PELMEVEL.RTS
{
    public sealed class QuestInstance : IRegisteredSerializable
    {
        /// <summary>
        /// Quest definition that supplies the counters, reward table ids, display flag and
        /// completion node; Load restores it from its saved id.
        /// </summary>
        public ProtoQuest Proto;
        /// <summary>
        /// Set from the simulation clock in OnActivation; stored only from format version 3 on.
        /// </summary>
        public DateTime   StartTime;

        /// <summary>
        /// Used by IsComplete to evaluate the requirements node. It is not saved, so after Load it
        /// has to be supplied through the Sim setter.
        /// </summary>
        RTSBuilderSim mSim;
        /// <summary>
        /// Keyed by counter name. Several readers add a missing name with 0, but the indexer reads
        /// in PeriodicUpdate, HandleEvent and some CheckTotalCount branches need the name present
        /// already, as ResetCounters or Load ensure.
        /// </summary>
        Dictionary<string, int> mCounters = new Dictionary<string, int>();
        /// <summary>
        /// Filled once from a random table so the result survives save and load instead of being
        /// re-rolled.
        /// </summary>
        public List<RandomItemResult> RewardsToGrantOnActivation = new List<RandomItemResult>();
        public List<RandomItemResult> RewardsToGrantOnCompletion = new List<RandomItemResult>();

        /// <summary>
        /// Leaves Proto and mSim unset; Load fills Proto and the Sim setter fills mSim.
        /// </summary>
        public QuestInstance ()
        {

        }

        /// <summary>
        /// Rolls each reward table at most once; a missing table id leaves that list empty.
        /// </summary>
        public QuestInstance (RTSBuilderSim sim, ProtoQuest protoQuest)
        {
            Proto = protoQuest;
            mSim = sim;

            if (Proto.RewardsToGrantOnActivationId.IsNotNull)
            {
                // The direct cast throws InvalidCastException if the id resolves to anything other
                // than a random table.
                ProtoRandomTable proto = (ProtoRandomTable)Proto.RewardsToGrantOnActivationId.Proto;
                RewardsToGrantOnActivation = proto.Roll(sim);
            }

            if (Proto.RewardsToGrantOnCompletionId.IsNotNull)
            {
                ProtoRandomTable proto = (ProtoRandomTable)Proto.RewardsToGrantOnCompletionId.Proto;
                RewardsToGrantOnCompletion = proto.Roll(sim);
            }
        }

        /// <summary>
        /// Write-only, so code outside this class can attach a simulation after Load without
        /// reading it back.
        /// </summary>
        public RTSBuilderSim Sim   { set { mSim = value; }              }

        /// <summary> Calculates and checks the total, using per use endpoints in quest counters, returns whether there has been a change </summary>
        public bool CheckTotalCount( ProtoQuestCounter protoCounter, RTSSimulation sim, out int value )
        {
            // For a simulation that is not a builder sim, the method only ensures the counter
            // entry exists and reports no change.
            RTSBuilderSim builderSim = sim as RTSBuilderSim;

            // value starts as the stored count, or 0 when the name is missing. The entry is then
            // added so later indexer reads cannot throw.
            if(!mCounters.TryGetValue(protoCounter.Name, out value))
            {
                mCounters.Add(protoCounter.Name, 0);
            }


            if (builderSim == null)
            {
                return false;
            }

            bool changed = false;

            // Field 0 selects which statistic to read, and fields 1 and 2 qualify it: a prototype
            // id, a family name or a minimum star count.
            List<string> args = protoCounter.EventDesc.Fields;

            if (args[0] == "resource" && args[1] == "have")
            {
                // For a "resource"/"have" counter, field 2 must name an RTSResource member;
                // otherwise Enum.Parse throws ArgumentException.
                RTSResource res = (RTSResource)Enum.Parse(typeof(RTSResource), args[2]);
                int val = builderSim.GetResourceAmount(res).ToInt();
                if(val != value)
                {
                    value = val;
                    changed = true;
                }
            }
            // This is a new if rather than an else-if, so after the resource case the chain below
            // is still tested, though none of its keys match "resource".
            if(args[0] == "xpUsed")
            {
                int val = builderSim.SimStats.TotalXPUsed;
                if(val != value)
                {
                    value = val;
                    changed = true;
                }
            }
            else if(args[0] == "godLevel")
            {
                // An unknown god id leaves value at the stored count and reports no change.
                ProtoGod proto = RTSData.LoadedData.GetProtoObject<ProtoGod>(args[1]);
                if(proto != null)
                {
                    int val = builderSim.GodManager.GetGodLevel(proto.Id);
                    if (val != value)
                    {
                        value = val;
                        changed = true;
                    }
                }
            }
            else if (args[0] == "numCardsInDeck")
            {
                int val = builderSim.Army.BattleCardDeckCount;
                if (val != value)
                {
                    value = val;
                    changed = true;
                }
            }
            else if (args[0] == "cardsCollected")
            {
                int val = builderSim.SimStats.TotalCardsCollected;
                if (val != value)
                {
                    value = val;
                    changed = true;
                }
            }
            else if (args[0] == "totalCardsUnlocked")
            {
                int val = builderSim.CardManager.GetAllUnlockedPlayableCards().Count;
                if (val != value)
                {
                    value = val;
                    changed = true;
                }
            }
            else if (args[0] == "followerCount")
            {
                // Counts followers and friends together, so 10 followers and 3 friends give 13.
                int val = (int)(builderSim.SessionNumFollowers + builderSim.SessionNumFriends);
                if(val != value)
                {
                    value = val;
                    changed = true;
                }
            }
            else if (args[0] == "friendCount")
            {
                int val = (int)builderSim.SessionNumFriends;
                if (val != value)
                {
                    value = val;
                    changed = true;
                }
            }
            else if (args[0] == "numLikes")
            {
                int val = (int)builderSim.SessionNumLikes;
                if (val != value)
                {
                    value = val;
                    changed = true;
                }
            }
            else if (args[0] == "numComments")
            {
                int val = (int)builderSim.SessionNumComments;
                if (val != value)
                {
                    value = val;
                    changed = true;
                }
            }
            else if (args[0] == "completedPVE")
            {
                ProtoMap proto = RTSData.LoadedData.GetProtoObject<ProtoMap>(args[1]);
                if ( proto != null)
                {
                    // Maps the cleared state to 1 or 0, so a target of 1 means the map has been
                    // cleared.
                    int val = builderSim.CampaignMapHasBeenCleared(proto.Id) ? 1 : 0;
                    if (val != value)
                    {
                        value = val;
                        changed = true;
                    }
                }
            }
            else if (args[0] == "totalChestsOpened")
            {
                int val = builderSim.SimStats.TotalChestsOpened;
                if (val != value)
                {
                    value = val;
                    changed = true;
                }
            }
            else if (args[0] == "beInGuild")
            {
                int val = 0;
                // A GuildID of -1 is treated as not being in a guild.
                if (builderSim.Player.GuildID != -1)
                {
                    val = 1;
                }
                if (val != value)
                {
                    value = val;
                    changed = true;
                }
            }
            else if (args[0] == "cardUnlocked")
            {
                string cardId = args[1];
                ProtoCard protoCard = RTSData.LoadedData.GetProtoObject<ProtoCard>(cardId);
                if (protoCard != null)
                {
                    RTSCardInstanceData data = builderSim.CardManager.GetFirstInstanceofProtoID(protoCard.Id);
                    bool unlocked = (data != null);
                    int newVal = unlocked ? 1 : 0;
                    // The stored count equals value as read at the top of the method, so this
                    // compares against the same baseline as the other branches.
                    if (mCounters[protoCounter.Name] != newVal)
                    {
                        value = newVal;
                        changed = true;
                    }
                }
            }
            else if (args[0] == "cardStarred")
            {
                string cardId = args[1];
                ProtoCard protoCard = RTSData.LoadedData.GetProtoObject<ProtoCard>(cardId);
                if (protoCard != null)
                {
                    RTSCardInstanceData data = builderSim.CardManager.GetFirstInstanceofProtoID(protoCard.Id);
                    // An empty third field accepts any star count.
                    int requiredStar = (args[2] == string.Empty) ? 0 : int.Parse(args[2]);
                    int newVal = 0;
                    if (data != null && data.Stars >= requiredStar)
                    {
                        ++newVal;
                    }
                    if (mCounters[protoCounter.Name] != newVal)
                    {
                        value = newVal;
                        changed = true;
                    }
                }
            }
            else if (args[0] == "buildingFamily")
            {
                int newVal = 0;

                // Counts finished buildings of the family whose prototype has at least the
                // required stars. With stars 1, 2 and 3 and a requirement of 2, none under
                // construction, the result is 2.
                List<RTSBuilderObject> list = builderSim.GetBuildingsWithFamily(args[1]);
                int requiredStar = (args[2] == string.Empty) ? 0 : int.Parse(args[2]);

                foreach (var building in list)
                {
                    if (building.ProtoBuilding.Stars >= requiredStar &&
                        !building.IsUnderConstruction)
                    {
                        ++newVal;
                    }
                }

                // Re-reads the stored count, which has the same effect as the lookup at the top of
                // the method.
                if(!mCounters.TryGetValue(protoCounter.Name, out value))
                {
                    mCounters.Add(protoCounter.Name, 0);
                }

                if (value != newVal)
                {
                    value = newVal;
                    changed = true;
                }
            }
            else if (args[0] == "playerRank")
            {
                // Turns accumulated XP into a rank level through the loaded rank table.
                int newVal = RTSData.LoadedData.GetPlayerRankForXp(builderSim.PlayerXp).Level;
                if (mCounters[protoCounter.Name] != newVal)
                {
                    value = newVal;
                    changed = true;
                }
            }
            else if (args[0] == "numBuildings")
            {
                int newVal = builderSim.Buildings.Count;
                if (mCounters[protoCounter.Name] != newVal)
                {
                    value = newVal;
                    changed = true;
                }
            }
            else if (args[0] == "haveUnit")
            {
                int newVal = 0;
                ProtoUnit protoUnit = RTSData.LoadedData.GetProtoObject<ProtoUnit>(args[1]);

                // Gathers the named unit and each upgrade it leads to. The walk stops when
                // UpgradeToId no longer resolves to a unit prototype.
                Dictionary<ProtoUnit, bool> protoUnitLevels = new Dictionary<ProtoUnit, bool>();

                //compile list of unit level upgrades
                while (protoUnit != null)
                {
                    protoUnitLevels[protoUnit] = true;
                    protoUnit = protoUnit.UpgradeToId.Proto as ProtoUnit;
                }

                builderSim.Army.AssignProtosFromCards(builderSim.CardManager);
                if (mCounters[protoCounter.Name] != newVal)
                {
                    value = newVal;
                    changed = true;
                }
            }

            // Only reports the fresh value. Apart from adding a missing zero entry, the method
            // never writes the map, so callers must store value themselves.
            return changed;
        }

        /// <summary>
        /// Probes total counters without storing results. It therefore keeps returning true until
        /// PeriodicUpdate stores the new totals.
        /// </summary>
        public bool PeriodicUpdateNeeded (DateTime now, RTSSimulation sim)
        {
            bool needsUpdate = false;

            foreach (var counter in Proto.Counters)
            {
                int value;
                if(counter.UseTotal && CheckTotalCount(counter, sim, out value))
                {
                    needsUpdate = true;
                }
            }

            return needsUpdate;
        }

        /// <summary>
        /// Recomputes every total counter, stores the ones that differ, and reports whether any
        /// changed.
        /// </summary>
        public bool PeriodicUpdate (DateTime now, RTSSimulation sim)
        {
            bool changed = false;

            foreach (var counter in Proto.Counters)
            {
                if (counter.UseTotal)
                {
                    // Captures the value before the update so the notification below fires only on
                    // a real change.
                    int oldVal = mCounters[counter.Name];
                    int val;
                    if (CheckTotalCount(counter, sim, out val))
                    {
                        mCounters[counter.Name] = val;
                        changed = true;
                    }
                    // Notifies only quests shown in the viewer, and only when the stored count
                    // moved.
                    if (sim != null && Proto.DisplayInQuestViewer)   //Post event so client is always guaranteed to get update now or if the quest is distplayed as a message.
                    {
						if (oldVal != mCounters[counter.Name])
						{
							RTSBuilderEvents.SimEventQuestUpdate(sim, Proto.Id, counter.Name);
						}
                    }
                }
            }

            return changed;
        }

        /// <summary> Reset all the counters to 0.</summary>
        public void ResetCounters (RTSSimulation sim)
        {
            // Clearing first drops names not in the current prototype, then every counter starts
            // at 0. A total counter is seeded from current state, so an xpUsed counter starts at
            // the XP already spent, not at 0.
            mCounters.Clear();

            foreach (var counter in Proto.Counters)
            {
                mCounters.Add(counter.Name, 0);

                int value;
                if (counter.UseTotal && CheckTotalCount(counter, sim, out value))
                {
                    mCounters[counter.Name] = value;
                }
            }
        }

        /// <summary>
        /// Posts the activation message, stamps the start time from the simulation clock, then
        /// seeds the counters. A null sim would throw at the clock read.
        /// </summary>
        public void OnActivation (RTSSimulation sim)
        {
            RTSBuilderEvents.SimEventQuestMessage(sim, true, Proto.Id);

            StartTime = sim.Now;

            ResetCounters(sim);
        }

        /// <summary>
        /// True as soon as any counter matches the event at least once; used to filter events
        /// before HandleEvent.
        /// </summary>
        public bool IsEventRelevant(EventDescription ed)
        {
            foreach (var counter in Proto.Counters)
            {
                if(ed.Matches(counter.EventDesc) > 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary> Add to the quest counters as quest events are broadcast. </summary>
        public void HandleEvent (EventDescription eventDescription, RTSSimulation sim)
        {
            // A total counter ignores the match count and re-reads state. Any other counter adds
            // the match count, so an event matching twice adds 2.
            foreach (var counter in Proto.Counters)
            {
                int matches = eventDescription.Matches(counter.EventDesc);

                if(matches > 0)
                {
                    if (counter.UseTotal)
                    {
                        int oldVal = mCounters[counter.Name];
                        int val;
                        if (CheckTotalCount(counter, sim, out val))
                        {
                            mCounters[counter.Name] = val;
                        }
                        if (sim != null && Proto.DisplayInQuestViewer)   //Post event so client is always guaranteed to get update now or if the quest is distplayed as a message.
                        {
							if (oldVal != mCounters[counter.Name])
							{
								RTSBuilderEvents.SimEventQuestUpdate(sim, Proto.Id, counter.Name);
							}
                        }

                    }
                    else
                    {
                        // Needs the name present already; a missing entry throws
                        // KeyNotFoundException.
                        mCounters[counter.Name] += matches;
                        
                        if (sim != null && Proto.DisplayInQuestViewer)   //Post event so client is always guaranteed to get update now or if the quest is distplayed as a message.
                        {
                            // Every positive match changes an accumulating counter, so the update
                            // is posted without comparing old and new values.
                            RTSBuilderEvents.SimEventQuestUpdate(sim, Proto.Id, counter.Name);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// With no requirements node the quest counts as complete at once.
        /// </summary>
        public bool IsComplete(RTSBuilderSim sim = null)
        {
            if(Proto.CompletionRequirementsNode == null)
            {
                //complete, automatically as no threshold
                return true;
            }
            // The node is evaluated against the stored mSim, not the argument. The argument is
            // used only to ask its quest manager whether the quest is already ready to be claimed.
            return Proto.CompletionRequirementsNode.IsNodeComplete(mSim, this) || (sim != null && sim.QuestManager.IsQuestReadyToBeClaimed(Proto.Id));
        }

        /// <summary>
        /// Adds a missing name as 0, then compares against the prototype's target. For example, 5
        /// of a target of 5 is complete. An unknown counter name fails the assert and returns
        /// false.
        /// </summary>
        public bool IsCounterComplete(string name)
        {
            if (!mCounters.ContainsKey(name))
            {
                mCounters.Add(name, 0);
            }

            int completed = mCounters[name];
            ProtoQuestCounter counter = Proto.GetProtoCounter(name);
            BFDebug.Assert(counter != null, string.Format("Quest {0} couldn't found counter {1}", Proto.Name, name));
            if (counter != null && completed >= counter.TargetValue)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reports the stored count without recomputing totals. When no counter has the name, the
        /// outputs are null or 0 and the method returns false.
        /// </summary>
        public bool GetCounterInfo(string name, out string description, out string image, out int num_completed, out int num_needed)
        {
            foreach (var counter in Proto.Counters)
            {
                if(counter.Name == name)
                {
                    description = counter.Description;
                    image       = counter.Image;

                    if (!mCounters.TryGetValue(name, out num_completed))
                    {
                        mCounters.Add(name, 0);
                    }
                    num_needed  = counter.TargetValue;
                    return true;
                }
            }

            description = null;
            image       = null;
            num_completed = 0;
            num_needed  = 0;
            return false;
        }

        /// <summary>
        /// Current save format. Each newer field is appended and read back behind a version check
        /// in Load.
        /// </summary>
        const ushort cVersion = 3;

        #region Invasion Serizliation
        /// <summary>
        /// Writes, in order, the version, prototype id, counters, activation rewards, completion
        /// rewards and start time; Load reads the same order.
        /// </summary>
        public void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            // versioning
            writer.Write(cVersion);

            writer.Write(Proto.Id);

            registry.WriteDictionary(writer, mCounters);

            registry.WriteList(writer, RewardsToGrantOnActivation);

            registry.WriteList(writer, RewardsToGrantOnCompletion);

            writer.Write(StartTime);            
        }
        /// <summary>
        /// Reads only the fields the stored version contains. Data from version 2 leaves StartTime
        /// at its default, and data from version 1 keeps both reward lists empty.
        /// </summary>
        public void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            // versioning
            ushort cReadVersion = reader.ReadVersion(cVersion);

            if(cReadVersion >= 1)
            {
                ProtoId protoId = reader.Read<ProtoId>();
                // Rebinds the definition from its saved id. The cast throws if the id resolves to
                // something other than a quest prototype.
                Proto = (ProtoQuest)protoId.Proto;
                mCounters = registry.ReadDictionary<string, int>(reader);
            }

            if(cReadVersion >= 2)
            {
                RewardsToGrantOnActivation = registry.ReadList<RandomItemResult>(reader);
                RewardsToGrantOnCompletion = registry.ReadList<RandomItemResult>(reader);
            }

            if(cReadVersion >= 3)
            {
                StartTime = reader.ReadDateTime();
            }
        }
        #endregion
    }
}
