using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;

using EVVONEX.Core;
using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;
using EVVONEX.PELMEVEL.RTS.ProtoData;

using MiniJSON;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Keeps a player's attack records keyed by record id, turns server attack data into records,
    /// and applies each unprocessed record's trophy, reward and resource effects to the simulation
    /// exactly once.
    /// </summary>
    public sealed class AttackRecordManager : IRegisteredSerializable
    {
        const ushort cVersion = 1;

        public long LastRecordCreated = -1;
        public AttackRecord CurrentReplayRecord;

        public static bool ServerLoggingEnabled = true;

        /// <summary>
        /// Cache for MatchesFought; -1 means not yet counted. Nothing in this class resets it, so
        /// records added after the first read are not counted.
        /// </summary>
        private int _matchesFought = -1;

        [Conditional("UNITY_EDITOR")]
        [Conditional("SERVER_WRAPPER")]
        private static void LogServer(string format, params object[] args)
        {
            if (ServerLoggingEnabled)
            {
            }
        }

        [Conditional("UNITY_EDITOR")]
        [Conditional("SERVER_WRAPPER")]
        private static void LogServer(string message)
        {
            if (ServerLoggingEnabled)
            {
            }
        }

        public RTSBuilderSim Simulation { get; private set; }
        public Dictionary<long, AttackRecord> AttackRecords { get; private set; }
        public BFBindable<int> DefenseRecordsReadyToViewCount = new BFBindable<int>();

        /// <summary>
        /// Counts records where this player was the attacker. The count is computed on first read
        /// and cached after that.
        /// </summary>
        public int MatchesFought
        {
            get
            {
                if (_matchesFought != -1) return _matchesFought;

                _matchesFought = 0;

                foreach (AttackRecord record in AttackRecords.Values)
                {
                    if (record.AttackerInfo.BFID == Simulation.Player.BFID)
                        _matchesFought++;
                }

                return _matchesFought;
            }
        }

        public AttackRecordManager()
        {
            AttackRecords = new Dictionary<long, AttackRecord>();
        }

        public AttackRecordManager(RTSBuilderSim sim)
            : this()
        {
            Simulation = sim;
        }

        /// <summary>
        /// Throws if recordId is already present, because Dictionary.Add rejects duplicate keys.
        /// </summary>
        public void AddRecord(long recordId, AttackRecord record)
        {
            AttackRecords.Add(recordId, record);
            LastRecordCreated = recordId;
        }

        /// <summary>
        /// Returns the processed record with the latest StartTime, or null if there is none.
        /// Records with equal start times keep whichever was met first, since the test is strict.
        /// </summary>
        public AttackRecord GetMostRecentDefenderAttackRecord(long defenderBFID = -1)
        {
            DateTime mostRecentDateTime = DateTime.MinValue;
            AttackRecord mostRecentRecord = null;

            foreach (var kvp in AttackRecords)
            {
                // Only find attacks that have been processed.
                // If they haven't been processed, then there's no damage map and the attack is 'live' 
                if (kvp.Value.DamageMap != null && kvp.Value.StartTime > mostRecentDateTime)
                {
                    // if a defenderId is provided - see if this record matches.  If not, then don't use this record.
                    if (defenderBFID == -1 || defenderBFID == kvp.Value.DefenderInfo.BFID)
                    {
                        mostRecentRecord = kvp.Value;
                        mostRecentDateTime = mostRecentRecord.StartTime;
                    }
                }
            }

            return mostRecentRecord;
        }

        /// <summary>
        /// Parses the "attacks" list into records. It is all or nothing: if any entry fails,
        /// nothing is added and false is returned. Entries whose id is already known are skipped
        /// rather than re-added.
        /// </summary>
        public bool AppendAttackRecordsFromServer(Dictionary<string, object> data)
        {
            Console.WriteLine("In AppendAttackRecordsFromServer");
            if (!(data.GetOrDefault("attacks", null) is List<object>))
            {
                Console.WriteLine("data missing valid 'attacks' entry.");
                BFDebug.Assert("data missing valid 'attacks' entry.");
                return false;
            }
            
            List<object> recordList = (List<object>)data.GetOrDefault("attacks", null);
            Console.WriteLine(String.Format("recordList count: {0}", recordList.Count));
            bool hadError = false;


            //for each one of these, add it to our attack records, and queue up the ones we didn't already have.
            List<AttackRecord> newRecords = new List<AttackRecord>();
            for (int i = 0; i < recordList.Count; i++)
            {
                // A malformed entry stops parsing, and hadError discards the records already
                // gathered in this call.
                if (!(recordList[i] is Dictionary<string, object>))
                {
                    BFDebug.Assert("attack data entry {0} is invalid.", i);
                    hadError = true;
                    break;
                }

                Dictionary<string, object> entry = (Dictionary<string, object>)recordList[i];
                try
                {
                    // Placeholder id. It is replaced by start_time when a "data" block is present,
                    // so an entry without one gets id 0.
                    long ID = 0;
                    AttackRecord record = new AttackRecord()
                    {
                        RecordId = ID,
                        Processed = false,
                        Viewed = false,
                    };

                    //add the defender info:
                    object temp;
                    entry.TryGetValue("def", out temp);
                    Dictionary<string, object> dict = temp as Dictionary<string, object>;
                    if (dict != null)
                    {
                        record.DefenderInfo.BFID = dict.GetOrDefaultAs<long>("bfid", 0);
                        // Trophy delta is read from the defender block, so a record with no "def"
                        // block changes trophies by zero.
                        record.TrophyDelta = (int)dict.GetOrDefaultAs<long>("trophy_dt", 0);
                    }

                    //attacker info:
                    entry.TryGetValue("atk", out temp);
                    dict = temp as Dictionary<string, object>;
                    if (dict != null)
                    {
                        record.AttackerInfo.BFID = dict.GetOrDefaultAs<long>("bfid", 0);
                        record.AttackerInfo.Name = dict.GetOrDefaultAs<string>("name");
                        record.AttackerInfo.Level = (int)dict.GetOrDefaultAs<long>("level", 0);
                        record.AttackerInfo.Trophies = (int)dict.GetOrDefaultAs<long>("trophies", 0);
                        record.AttackerInfo.Patron = dict.GetOrDefaultAs<string>("patron");
                    }

                    //finally, the record itself
                    entry.TryGetValue("data", out temp);
                    dict = temp as Dictionary<string, object>;
                    if (dict != null)
                    {
                        record.TotalResourcesStolen.Gold = (FixedPointNumber)dict.GetOrDefaultAs<long>("gold_stolen", 0);
                        record.TotalResourcesStolen.Wood = (FixedPointNumber)dict.GetOrDefaultAs<long>("wood_stolen", 0);
                        record.TotalResourcesLost.Gold = FixedPointNumber.Zero;
                        record.TotalResourcesLost.Wood = FixedPointNumber.Zero;
                        record.NumStars = (int)dict.GetOrDefaultAs<long>("num_stars", 0);

                        long startTime = dict.GetOrDefaultAs<long>("start_time", 0);
                        // start_time is used as DateTime ticks in UTC, not as a Unix timestamp,
                        // and it also serves as the record id.
                        record.StartTime = new DateTime(startTime, DateTimeKind.Utc);
                        record.Duration = (int)dict.GetOrDefaultAs<long>("duration", 0);
                        // Two attacks with the same start_time share an id, so only the first one
                        // is kept.
                        record.RecordId = startTime;
                        
                        string damageMap = dict.GetOrDefaultAs<string>("damage");
                        record.DamageMap = ConvertDamageStringToMap(damageMap);

                        //if "real_defender_id is set, then this attack was made against an avenge target and needs to process differently than a normal defense.
                        object obj;
                        if (dict.TryGetValue("real_defender_id", out obj))
                        {
                            // The cast throws if the JSON value is not a long. The catch below
                            // then fails the whole batch.
                            record.DefenderInfo.BFID = (long)obj;
                            record.IsAvenge = true;
                        }

                        //bools arrive as longs via json..
                        if (dict.TryGetValue("disallowAvenge", out obj) && ((long)obj) != 0)
                        {
                            // Any non-zero disallowAvenge marks the record as an avenge, which
                            // routes it away from the unavenged feed post and into ProcessAvenge
                            // when this player is not the defender.
                            record.IsAvenge = true;
                        }
                    }


                    // If we already have this attack record, don't add it as new.  It causes an out of sync.  No need to recalculate it either.
                    if (AttackRecords.ContainsKey(record.RecordId))
                        continue;

                    newRecords.Add(record);
                }
                catch (Exception ex)
                {
                    BFDebug.Assert("attack record entry {0} has invalid data. {1}", i, ex);
                    hadError = true;
                    break;
                }
            }

            //and the ones we didn't have, put them in our local data
            if (!hadError)
            {
                foreach (AttackRecord record in newRecords)
                {
                    if (!AttackRecords.ContainsKey(record.RecordId))
                        AttackRecords.Add(record.RecordId, record);
                }
            }

            return !hadError;
        }

        /// <summary>
        /// Applies every unprocessed record. Each handler sets Processed, so running this again
        /// does not apply a record twice.
        /// </summary>
        public void ProcessAttackRecords()
        {
            if (Simulation == null)
            {
                BFDebug.Assert("ProcessAttackRecords with null simulation");
                return;
            }

            foreach (KeyValuePair<long, AttackRecord> pair in AttackRecords)
            {
                AttackRecord record = pair.Value;

                if (record.Processed)
                    continue;

                // A defense record takes precedence. The avenge path runs only for records where
                // this player is not the defender.
                if (record.IsDefenseRecord(Simulation.Player.BFID))
                {
                    ProcessDefense(record);
                }
                else if (record.IsAvenge)
                {
                    ProcessAvenge(record);
                }
            }
        }

        /// <summary>
        /// Credits the attacker with everything stolen in an avenge attack and fires the quest
        /// event if the defender was beaten.
        /// </summary>
        private void ProcessAvenge(AttackRecord record)
        {
            if (record.WasDefenderDefeated)
            {
                Simulation.QuestManager.OnEventFired(new EventDescription("successfullyAvenged", string.Empty, string.Empty, "1"));
            }

            Simulation.AddResource(RTSResource.gold, record.TotalResourcesStolen.Gold);
            Simulation.AddResource(RTSResource.wood, record.TotalResourcesStolen.Wood);

            record.Processed = true;
            RTSBuilderEvents.AttackRecordProcessed(Simulation, record.RecordId);
        }

        /// <summary>
        /// Applies trophies, the defense reward or feed post, and resource losses for an attack on
        /// this player. The losses come from two sources: storage buildings, weighted by raid
        /// weight, and uncollected collector output.
        /// </summary>
        private void ProcessDefense(AttackRecord record)
        {
            //Trophies will always be gained or lost via attacks.
            Simulation.AddResource(RTSResource.trophies, (FixedPointNumber)record.TrophyDelta);


            //Only show messages to - and reward - the defender
            if (record.DefenderInfo.BFID == Simulation.Player.BFID)
            {
                //if the defend was succesful (the attack was not succesful) then show the defend succesful feed message.
                if (!record.WasDefenderDefeated)
                {
                    Simulation.AddResource(
                        RTSData.ProtoGlobals.DefenseChestResource.ResourceType,
                        FixedPointNumber.Create(RTSData.ProtoGlobals.DefenseWonReward));

                    Simulation.QuestManager.OnEventFired(
                        new EventDescription("successfulDefense", String.Empty, String.Empty, "1"));
                }
                // If the attack was successful, post a message to the feed, but don't post it for AVENGE messages, they have different overloads on the client.
                else if (!record.IsAvenge)
                {
                    var map = new Dictionary<string, object>()
                    {
                        { "defender_name", record.DefenderInfo.Name },
                        { "attacker_name", record.AttackerInfo.Name },
                        { "attacker_id", record.AttackerInfo.BFID }
                    };

                    FeedManager.PostFeedMessage(Simulation, ProtoFeedType.AR_UnAvenged.Proto as ProtoFeedType, string.Empty, map);


                }
            }

            // Time from the end of the attack until now, in hours. For example, an attack 7200 s
            // ago lasting 0 s gives 2; one that ended in the future gives a negative value.
            FixedPointNumber hoursElapsedSinceAttack
                = FixedPointNumber.Create((Simulation.Now - record.StartTime).TotalSeconds - record.Duration)
                  / FixedPointNumber.Create(3600);

            FixedPointNumber goldLossReq = FixedPointNumber.Zero;
            FixedPointNumber woodLossReq = FixedPointNumber.Zero;

            FixedPointNumber totalGoldDamageReq = FixedPointNumber.Zero;
            FixedPointNumber totalWoodDamageReq = FixedPointNumber.Zero;

            FixedPointNumber maxGoldLoss = FixedPointNumber.Zero;
            FixedPointNumber maxWoodLoss = FixedPointNumber.Zero;

            ProtoPlayerRank defenderRank = RTSData.LoadedData.GetPlayerRankForXp(Simulation.PlayerXp);

            //get the most the defender could possibley lose
            maxGoldLoss = (FixedPointNumber)defenderRank.GoldLossCap;
            maxWoodLoss = (FixedPointNumber)defenderRank.WoodLossCap;

            FixedPointNumber storageWeightReq = FixedPointNumber.Zero;
            FixedPointNumber woodStorageWeightReq = FixedPointNumber.Zero;

            foreach (RTSBuilderObject building in Simulation.Buildings)
            {
                storageWeightReq += building.ProtoBuilding.RaidWeightGold;
                woodStorageWeightReq += building.ProtoBuilding.RaidWeightWood;
                totalGoldDamageReq += GetStorageDamagePercent(building, record.DamageMap) * building.ProtoBuilding.RaidWeightGold;
                totalWoodDamageReq += GetStorageDamagePercent(building, record.DamageMap) * building.ProtoBuilding.RaidWeightWood;
            }

            // Damage fraction weighted by each building's raid weight. For example, weights 1 and
            // 3 with damage 1 and 0 give 1/4. A zero total weight divides by zero here.
            FixedPointNumber totalGoldDamagePercentReq = totalGoldDamageReq / storageWeightReq;
            FixedPointNumber totalWoodDamagePercentReq = totalWoodDamageReq / woodStorageWeightReq;

            FixedPointNumber defenderGoldAmount = Simulation.GetResourceAmount(RTSResource.gold);
            FixedPointNumber goldLoss = defenderGoldAmount * RTSData.ProtoGlobals.WorldManager.PvpStorageGoldAtRisk;
            // Loss = gold held × at-risk fraction × weighted damage, floored, then capped by the
            // defender rank's gold cap. For example, 1000 × 0.2 × 0.25 gives 50.
            FixedPointNumber totalGoldCollectorLoss = FixedPointNumber.Floor(goldLoss * totalGoldDamagePercentReq);
            totalGoldCollectorLoss = FixedPointNumber.Min(totalGoldCollectorLoss, maxGoldLoss);

            Simulation.AddResource(RTSResource.gold, totalGoldCollectorLoss * FixedPointNumber.NegativeOne);

            FixedPointNumber defenderWoodAmount = Simulation.GetResourceAmount(RTSResource.wood);
            FixedPointNumber woodLoss = defenderWoodAmount * RTSData.ProtoGlobals.WorldManager.PvpStorageWoodAtRisk;
            FixedPointNumber totalWoodCollectorLoss = FixedPointNumber.Floor(woodLoss * totalWoodDamagePercentReq);
            totalWoodCollectorLoss = FixedPointNumber.Min(totalWoodCollectorLoss, maxWoodLoss);

            Simulation.AddResource(RTSResource.wood, totalWoodCollectorLoss * FixedPointNumber.NegativeOne);

            // Headquarters are skipped because they count toward storage loss but are not drained
            // as collectors.
            foreach (RTSBuilderObject building in Simulation.Buildings)
            {
                if (building.ProtoBuilding.UnitProtoId.Proto.Tags[ProtoUnitTag.Headquarters])
                    continue;

                // Collectors are only drained while storage loss plus collector loss so far is
                // below the rank cap. The cap check happens before each building, so the last
                // building added can push the total past the cap.
                if (building.ProtoBuilding.ResourceStorage.ContainsKey(RTSResource.gold) && building.ProtoBuilding.ResourceStorage[RTSResource.gold] > 0 && building.ProtoBuilding.IsProducer && goldLossReq + totalGoldCollectorLoss < maxGoldLoss)
                {
                    goldLossReq += AdjustCollectorAmountsForAttack(building, hoursElapsedSinceAttack, record.DamageMap);
                }

                if (building.ProtoBuilding.ResourceStorage.ContainsKey(RTSResource.wood) && building.ProtoBuilding.ResourceStorage[RTSResource.wood] > 0 && building.ProtoBuilding.IsProducer && woodLossReq + totalWoodCollectorLoss < maxWoodLoss)
                {
                    woodLossReq += AdjustCollectorAmountsForAttack(building, hoursElapsedSinceAttack, record.DamageMap);
                }
            }

            // Records total losses for display. These sums can exceed maxGoldLoss, as noted above.
            record.TotalResourcesLost.Gold = totalGoldCollectorLoss + goldLossReq;
            record.TotalResourcesLost.Wood = totalWoodCollectorLoss + woodLossReq;
            record.Processed = true;

            RTSBuilderEvents.AttackRecordProcessed(Simulation, record.RecordId);
        }

        /// <summary>
        /// Returns null rather than an empty list when there is nothing to view. It also updates
        /// the bindable count as a side effect.
        /// </summary>
        public List<AttackRecord> DefenseRecordsReadyToView()
        {
            List<AttackRecord> newRecords = null;

            foreach (var pair in AttackRecords)
            {
                var record = pair.Value;
                if (record.Processed
                    && !record.Viewed
                    && record.DefenderInfo.BFID == Simulation.Player.BFID)
                {
                    if (newRecords == null)
                    {
                        newRecords = new List<AttackRecord>();
                    }

                    newRecords.Add(record);
                }
            }

            //add a bindable for the number of records waiting to be viewed.
            DefenseRecordsReadyToViewCount.Value = newRecords != null ? newRecords.Count : 0;

            return newRecords;
        }

        /// <summary>
        /// Returns false, and asserts, for unknown ids and for records already viewed, so a
        /// repeated view request is rejected.
        /// </summary>
        public bool MarkViewed(long id)
        {
            AttackRecord record = null;

            // If our attack record list doesn't have it we need to return false.
            if (!AttackRecords.TryGetValue(id, out record))
            {
                BFDebug.Assert("AttackRecord doesn't exist {0}", id);
                return false;
            }

            // If the attack record already has been viewed according to us, but the remote tried to viewModify, 
            // we need to return false.
            if (record.Viewed)
            {
                BFDebug.Assert("AttackRecord has already been viewed. {0} {1}", id, record.AttackerInfo.BFID);
                return false;
            }

            // Finally, update the flag on the record.
            record.Viewed = true;

            return true;
        }


        /// <summary>
        /// Returns false for unknown ids and for records already claimed, so a reward can be
        /// claimed at most once.
        /// </summary>
        public bool ClaimReward(long id)
        {
            AttackRecord record = null;

            // If our attack record list doesn't have it we need to return false.
            if (!AttackRecords.TryGetValue(id, out record))
            {
                BFDebug.Assert("AttackRecord doesn't exist {0}", id);
                return false;
            }

            // If the attack record already has been claimed according to us, 
            // we need to return false.
            if (record.Claimed)
            {
                BFDebug.Assert("AttackRecord has already been claimed. {0} {1}", id, record.AttackerInfo.BFID);
                return false;
            }

            // Finally, update the flag on the record.
            record.Claimed = true;

            return true;
        }

        /// <summary>
        /// Removes from a collector the share of its uncollected output that the raid damage
        /// exposes, and returns the amount removed, which is zero when nothing is lost. The output
        /// still held is taken as CurrentProduction minus production since the attack ended.
        /// </summary>
        private FixedPointNumber AdjustCollectorAmountsForAttack(RTSBuilderObject building, FixedPointNumber hoursAgo, Dictionary<int, FixedPointNumber> damageMap)
        {
            if (damageMap == null)
            {
                return FixedPointNumber.Zero;
            }

            FixedPointNumber currentCollectorAmount = building.CurrentProduction;

            FixedPointNumber collected = building.ProductionRate * hoursAgo;


            //If the collector has collected all its resources, then there is nothing to lose.
            if (collected >= currentCollectorAmount)
            {
                return FixedPointNumber.Zero;
            }



            //by default, the collector has no damage taken
            FixedPointNumber damagePercent = FixedPointNumber.Zero;

            //look in the map, we may find damage for this collector in it
            damageMap.TryGetValue(building.InstanceID, out damagePercent);

            //invert the health percentage
            FixedPointNumber damageNeeded = FixedPointNumber.One - damagePercent;

            //only consider this body of code if the collector was damaged
            if (damageNeeded > FixedPointNumber.Zero)
            {
                //get the current amount of resources this collector holds
                FixedPointNumber currentAmount = FixedPointNumber.Zero;

                if (building.ProtoBuilding.ProductionResource == RTSResource.gold)
                {
                    currentAmount = (currentCollectorAmount - collected) * RTSData.ProtoGlobals.WorldManager.PvpCollectorGoldAtRisk;
                }
                else
                {
                    currentAmount = (currentCollectorAmount - collected) * RTSData.ProtoGlobals.WorldManager.PvpCollectorWoodAtRisk;
                }

                //calculate the lost amount
                FixedPointNumber lossAmount = FixedPointNumber.Floor(currentAmount * damageNeeded);

                //if the collector lost at least one resource...
                if (lossAmount >= FixedPointNumber.One)
                {
                    building.DeductResource(lossAmount);

                    return lossAmount;
                }
            }

            return FixedPointNumber.Zero;
        }

        
        /// <summary>
        /// Returns 1 minus the building's stored health value, clamped at zero. A building missing
        /// from the map counts as 1, and a null map throws.
        /// </summary>
        private FixedPointNumber GetStorageDamagePercent(RTSBuilderObject building, Dictionary<int, FixedPointNumber> damageMap)
        {
            FixedPointNumber damagePercent = FixedPointNumber.Zero;
            damageMap.TryGetValue(building.InstanceID, out damagePercent);


            //invert the health percentage
            FixedPointNumber damageNeeded = FixedPointNumber.One - damagePercent;

            if (damageNeeded > FixedPointNumber.Zero)
            {
                return damageNeeded;
            }

            return FixedPointNumber.Zero;
        }


        /// <summary>
        /// Removes processed records older than the configured number of days, then removes
        /// processed records until the count is within MaxAttackRecordsToKeep. Unprocessed records
        /// are never removed.
        /// </summary>
        public void CleanupAttackRecords()
        {
            if (Simulation == null)
            {
                BFDebug.Assert("CleanupAttackRecords with null simulation");
                return;
            }

            List<long> toRemove = new List<long>();

            // Search out and kill all attack records that are older than the max number of days
            foreach (KeyValuePair<long, AttackRecord> pair in AttackRecords)
            {
                AttackRecord record = pair.Value;

                //Don't remove unprocessed records.  We always need them if the client comes back.
                if (!record.Processed)
                    continue;

                // Uses the wall clock (UtcNow) rather than Simulation.Now, so the result does not
                // follow simulated time.
                if (record.StartTime < DateTime.UtcNow.AddDays(-RTSData.ProtoGlobals.MaxDaysToKeepAttackRecord))
                {
                    toRemove.Add(pair.Key);
                }
            }

            // Now remove the dudes from our list
            foreach (long ID in toRemove)
            {
                AttackRecords.Remove(ID);
            }

            toRemove.Clear();


            // Search out the oldest attack records exceed the max number of attack records and mark them for deletion.
            int numAttackRecordsToDelete = AttackRecords.Count - RTSData.ProtoGlobals.MaxAttackRecordsToKeep;
            if (numAttackRecordsToDelete > 0)
            {
                // Since c# collections are unordered we've got to get creative to find out the oldest records.

                // First we search the list for any records that we know are finalized and mark them for deletion
                foreach (KeyValuePair<long, AttackRecord> pair in AttackRecords)
                {
                    AttackRecord record = pair.Value;
                    if (!record.Processed)
                        continue;

                    toRemove.Add(pair.Key);

                    if (toRemove.Count >= numAttackRecordsToDelete)
                        break;
                }
            }

            // Now remove the dudes we want to get rid of....
            foreach (long ID in toRemove)
            {
                AttackRecords.Remove(ID);
            }
        }

        /// <summary>
        /// Re-links the simulation after a load and prunes records. The cleanup asserts and returns
        /// when the simulation is not an RTSBuilderSim.
        /// </summary>
        public void PostDeserialize(RTSSimulation sim)
        {
            Simulation = sim as RTSBuilderSim;
            if (Simulation == null)
            {
                BFDebug.Assert("mSimulation == null");
            }

            // Do some attack record cleanup.
            CleanupAttackRecords();
        }

        /// <summary>
        /// Parses a JSON object that maps instance ids to raw fixed-point values. A non-numeric key
        /// or a non-long value throws, and a duplicate id throws on Add.
        /// </summary>
        public static Dictionary<int, FixedPointNumber> ConvertDamageStringToMap(string data)
        {
            Dictionary<int, FixedPointNumber> converted = new Dictionary<int, FixedPointNumber>();
            if (string.IsNullOrEmpty(data))
            {
                return converted;
            }

            Dictionary<string, object> dict = Json.Deserialize(data) as Dictionary<string,object>;
            if (dict != null)
            {
                foreach (KeyValuePair<string, object> kvp in dict)
                {
                    int instanceID = Int32.Parse(kvp.Key);
                    converted.Add(instanceID, FixedPointNumber.CreateRaw((long)kvp.Value));
                }
            }

            return converted;
        }

        /// <summary>
        /// Inverse of ConvertDamageStringToMap. It stores raw fixed-point values so that parsing
        /// the string back restores them exactly.
        /// </summary>
        public static string ConvertDamageMapToString(Dictionary<int, FixedPointNumber> data)
        {
            Dictionary<int, long> rawMap = new Dictionary<int,long>();
            foreach (KeyValuePair<int, FixedPointNumber> kvp in data)
            {
                rawMap.Add(kvp.Key, kvp.Value.Raw);
            }

            string converted = Json.Serialize(rawMap);
            
            return converted;
        }

        #region IRegisteredSerializable

        public void Save(SerializationTypeRegistry registry, System.IO.BinaryWriter writer)
        {
            writer.Write(cVersion);
            registry.WriteDictionary(writer, AttackRecords);
        }

        public void Load(SerializationTypeRegistry registry, System.IO.BinaryReader reader)
        {
            ushort version = reader.ReadVersion(cVersion);

            // Version 0 data loads no records and keeps the empty dictionary from the constructor.
            if (version >= 1)
            {
                AttackRecords = registry.ReadDictionary<long, AttackRecord>(reader);
            }
        }

        #endregion
    }
}
