/*
 * Tracks ambient harvestable objects in the builder simulation and turns them into resources and
 * items for the player. AmbientManager owns a dictionary of AmbientObjectInstance keyed by an
 * integer handle, plus a fixed set of AmbientSlot entries that each hold an instance id (-1 when
 * free) and a cooldown time. Harvest starts a 60-second timer on an object. Update, called with
 * the sim, finds objects whose ExpireTime has passed; it either pays them out through
 * CollectResource or raises an expiry event, then removes them. All three classes persist through
 * versioned Save/Load pairs whose field order must match, and PostDeserialize should run after
 * Load to top up the slot list.
 */
using EVVONEX.Core;
using System.Collections.Generic;
using EVVONEX.Core.Serialization;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using System;
using System.Text;
using EVVONEX.Core.Time;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// An ambient object placed in the world: its building proto, an expiry time on the sim clock,
    /// any stored rewards, and whether the player has started harvesting it.
    /// </summary>
    public sealed class AmbientObjectInstance : IRegisteredSerializable
    {
        /// <summary>
        /// Written first by Save, and Load branches on it, so bump it and add a matching version
        /// branch whenever the saved layout changes.
        /// </summary>
        private const ushort cVersion = 3;

        /// <summary>
        /// Rewards held by the object. CollectResource grants and then clears them, but only for
        /// resource-type buildings.
        /// </summary>
        private List<RandomItemResult> ProducedRewards;
        public ProtoBuilding ProtoBuilding;
        public DateTime ExpireTime;
        /// <summary>
        /// Set by Harvest. AmbientManager.Update uses it to decide whether an expired object pays
        /// out or only reports that it expired.
        /// </summary>
        private bool mBeingHarvested;

        public bool BeingHarvested
        {
            get { return mBeingHarvested; }
        }

        public void Save(SerializationTypeRegistry registry, System.IO.BinaryWriter writer)
        {
            writer.Write(cVersion);

            // Only the proto id is stored, with ProtoId.Null when no building is set. Load
            // resolves the id back through ProtoId.Proto.
            writer.Write(ProtoBuilding == null ? ProtoId.Null : ProtoBuilding.Id);

            writer.Write(ExpireTime);
            registry.WriteList(writer, ProducedRewards);
            
            // Must stay the last field written, to match the read order in Load.
            writer.Write(mBeingHarvested);
        }
        public void Load(SerializationTypeRegistry registry, System.IO.BinaryReader reader)
        {
            ushort version = reader.ReadVersion(cVersion, null);
            // From version 2 the building is stored as an id and looked up. The as-cast yields
            // null if the id resolves to a proto of another type. Version 1 data held the whole
            // ProtoBuilding inline.
            if (version >= 2)
            {
                ProtoId ProtoBuilding_ProtoId = reader.Read(ProtoId.Null);
                ProtoBuilding = ProtoBuilding_ProtoId.Proto as ProtoBuilding;
            }
            else
            {
                ProtoBuilding = reader.Read<ProtoBuilding>(null);
            }

            ExpireTime = reader.ReadDateTime();
            
            ProducedRewards = registry.ReadList(reader, true, ProducedRewards );

            // The harvest flag arrived in version 3. For older data it is not read, so it keeps
            // its current value.
            if (version >= 3)
            {
                mBeingHarvested = reader.ReadBoolean();
            }
        }

        /// <summary>
        /// Marks the object as being harvested and schedules completion 60 sim-seconds from now.
        /// The payout happens later, when AmbientManager.Update sees that ExpireTime has passed.
        /// </summary>
        public void Harvest(RTSBuilderSim builderSim)
        {
            mBeingHarvested = true;
            ExpireTime = builderSim.Now + TimeSpan.FromSeconds(60);
        }

        /// <summary>
        /// Pays the object out to the player. Resource-type buildings first grant their stored
        /// ProducedRewards with item-granted and quest events, then add the building's own
        /// currency, scaled by the bonus modifier and clamped to the cap. Card types add one card
        /// instance, and table types roll their table once and grant each result.
        /// </summary>
        public void CollectResource(RTSBuilderSim builderSim)
        {
            FixedPointNumber resource = FixedPointNumber.Zero;

            if (ProtoBuilding.ResourceType == ProtoBuilding.ProductionType.resource && ProducedRewards != null)
            {
                for (int i = 0; i < ProducedRewards.Count; i++)
                {
                    RandomItemResult reward = ProducedRewards[i];
                    List<RandomItemResult> rewards = null;
                    builderSim.GrantItem(reward, ref rewards);
                    // HandleFromAmbientObject still finds this object here, because Update removes
                    // it from the dictionary only after CollectResource returns.
                    RTSBuilderEvents.SimEventItemGranted(builderSim, ProtoBuilding.Id, reward, FVector2.Zero, builderSim.AmbientManager.HandleFromAmbientObject(this)
                        );

                    // Resource rewards fire one harvest event. Other rewards with a resolvable
                    // proto fire both collect and harvest item events. Rewards with a null id or
                    // proto fire no quest event.
                    if (reward.Type == ProtoRandomItem.ItemType.resource)
                    {
                        builderSim.QuestManager.OnEventFired(new EventDescription(
                            "resource",
                            "harvest",
                            reward.ProtoId.Proto.Name,
                            reward.ItemQty.ToString()));
                    }
                    else if (reward.ProtoId != ProtoId.Null && reward.ProtoId.Proto != null)
                    {
                        builderSim.QuestManager.OnEventFired(new EventDescription(
                            "item",
                            "collect",
                            reward.ProtoId.Proto.Name,
                            reward.ItemQty.ToString()));
                        builderSim.QuestManager.OnEventFired(new EventDescription(
                            "item",
                            "harvest",
                            reward.ProtoId.Proto.Name,
                            reward.ItemQty.ToString()));
                    }
                }

                // Clearing stops the same rewards from being granted again if CollectResource runs
                // a second time.
                ProducedRewards.Clear();

                builderSim.UpdateResourceCaps();
            }

            switch (ProtoBuilding.ResourceType)
            {
                case ProtoBuilding.ProductionType.resource:
                    // handle food currency, etc.
                    RTSResource rid = RTSResource.cMaxResources;

                    if (ProtoBuilding.ResourceId.Name == RTSBuilderSim.FOOD_CURRENCY)
                    {
                        rid = RTSResource.food;
                    }
                    else if (ProtoBuilding.ResourceId.Name == RTSBuilderSim.GOLD_CURRENCY)
                    {
                        rid = RTSResource.gold;
                    }
                    else if (ProtoBuilding.ResourceId.Name == RTSBuilderSim.WOOD_CURRENCY)
                    {
                        rid = RTSResource.wood;
                    }

                    resource = builderSim.GetResourceAmount(rid);
                    // Nothing is paid unless the amount read for this resource is at least one.
                    if (resource >= FixedPointNumber.One)
                    {
                        FixedPointNumber modifier = RTSBuilderBonusManager.GetResourceModifier(builderSim, rid);
                        FixedPointNumber bonus = resource * modifier;
                        // bonus payout will count against caps
                        FixedPointNumber totalPayout = resource + bonus;
                        // Clamp example: with amount 80, modifier 0.25 and cap 100, the bonus is
                        // 20 and the payout 100. Since 100 + 80 exceeds 100, the payout becomes
                        // 100 - 80 = 20. If the amount is already above the cap, the difference is
                        // negative and is floored at zero.
                        if (resource + bonus + builderSim.GetResourceAmount(rid) > builderSim.GetResourceCap(rid))
                        {
                            totalPayout = builderSim.GetResourceCap(rid) - builderSim.GetResourceAmount(rid);
                            if(totalPayout < FixedPointNumber.Zero)
                            {
                                totalPayout = FixedPointNumber.Zero;
                            }
                        }
                        builderSim.AddResource(rid, totalPayout);
                        // The event reports the clamped payout but the unclamped bonus.
                        RTSBuilderEvents.SimEventResourcesCollected(builderSim, -1, this.ProtoBuilding.Id, totalPayout.ToInt(), bonus.ToInt(), builderSim.AmbientManager.HandleFromAmbientObject(this));
                        builderSim.QuestManager.OnEventFired(new EventDescription(
                            "resource",
                            "collect",
                            this.ProtoBuilding.ResourceId.Name,
                            totalPayout.ToString()));
                        builderSim.QuestManager.OnEventFired(new EventDescription(
                            "resource",
                            "harvest",
                            this.ProtoBuilding.ResourceId.Name,
                            totalPayout.ToString()));
                    }
                    break;
                case ProtoBuilding.ProductionType.card:
                    // add card instances directly to the player's stash
                    BFDebug.Warning("Card type drops not yet supported.");
                    builderSim.CardManager.AddCardInstance(ProtoBuilding.ResourceId, -1, -1, 1);
                    break;
                case ProtoBuilding.ProductionType.table:
                    // roll the given table and distribute the results to the player
                    // Just deal with single-roll tables for now
                    ProtoRandomTable table = (ProtoRandomTable)(ProtoBuilding.ResourceId.Proto);
                    // Starts empty, so a null table yields zero rewards and the loop below does
                    // nothing.
                    List<RandomItemResult> rewards = new List<RandomItemResult>();
                    if (null != table)
                    {
                        rewards = builderSim.Roll(table, 1, false);
                    }

                    List<RandomItemResult> packGrants = null;

                    for (int i = 0; i < rewards.Count; i++)
                    {
                        // Resource results also fire collect and harvest quest events. Every
                        // result raises an item-granted event and is then granted.
                        if (rewards[i].Type == ProtoRandomItem.ItemType.resource)
                        {
                            RTSBuilderEvents.SimEventItemGranted(builderSim, ProtoBuilding.ResourceId, rewards[i], FVector2.Zero
                                , builderSim.AmbientManager.HandleFromAmbientObject(this));
                            builderSim.QuestManager.OnEventFired(new EventDescription(
                                "resource",
                                "collect",
                                rewards[i].ProtoId.Name,
                                rewards[i].ItemQty.ToString()));
                            builderSim.QuestManager.OnEventFired(new EventDescription(
                            "resource",
                            "harvest",
                            rewards[i].ProtoId.Name,
                            rewards[i].ItemQty.ToString()));
                        }
                        else
                        {
                            RTSBuilderEvents.SimEventItemGranted(builderSim, ProtoBuilding.ResourceId, rewards[i], FVector2.Zero
                                , builderSim.AmbientManager.HandleFromAmbientObject(this));
                        }
                        builderSim.GrantItem(rewards[i], ref packGrants);
                    }
                    break;
            }
        }

        /// <summary>
        /// Moves expiry to now, so the next AmbientManager.Update, which tests ExpireTime &lt;=
        /// Now, processes the object.
        /// </summary>
        public void AccelerateHarvest(RTSBuilderSim builderSim)
        {
            ExpireTime = builderSim.Now;
        }

        public FixedPointNumber GetRemainingHarvestTime(RTSBuilderSim builderSim)
        {
            // Positive while time remains. After expiry, the TimeSpan passed to the conversion is
            // negative.
            return TimeUtils.ToFixedPointNumber(ExpireTime - builderSim.Now);
        }
    }

    /// <summary>
    /// A spawn slot. InstanceId names the ambient object occupying it, or is -1 when the slot is
    /// free. Cooldown is the sim time before which the slot counts as unavailable.
    /// </summary>
    public sealed class AmbientSlot : IRegisteredSerializable
    {
        private const ushort cVersion = 2;
        public int InstanceId = -1;
        public DateTime Cooldown;

        public bool CanGenerate(RTSBuilderSim builderSim)
        {
            if (BFDebug.Verify(builderSim != null))
            {
                // A stale id, whose object has left AmbientObjects, is reset to -1 here. The slot
                // then reads as free for NextCooldown, SetCooldown and GetSlotForId.
                if (InstanceId != -1)
                {
                    if( builderSim.AmbientManager.AmbientObjects.ContainsKey(InstanceId) )
                    {
                        return false;
                    }
                    else
                    {
                        InstanceId = -1;
                    }
                }

                if (builderSim.Now < Cooldown)
                {
                    return false;
                }

                return false;
            }

            return false;
        }

        public bool Generate(RTSBuilderSim builderSim, AmbientManager manager)
        {
            if( BFDebug.Verify (builderSim != null) )
            {
                // Generation needs a free slot whose cooldown has elapsed, and either failed check
                // returns false.
                if (!BFDebug.Verify(InstanceId == -1))
                    return false;

                if (!BFDebug.Verify(builderSim.Now >= Cooldown))
                    return false;

                BFDebug.Assert("GetTownCenterRankForLevel returned null or HarvestableTableId is null");
            }

            return false;
        }

        public void Save(SerializationTypeRegistry registry, System.IO.BinaryWriter writer)
        {
            // Writes version, id and cooldown in the order Load reads them.
            writer.Write(cVersion);
            writer.Write(InstanceId);
            writer.Write(Cooldown);
        }
        public void Load(SerializationTypeRegistry registry, System.IO.BinaryReader reader)
        {
            ushort version = reader.ReadVersion(cVersion, null);
            // Version 0 data carries no fields, leaving InstanceId at -1 and Cooldown at its
            // default.
            if (version >= 1)
            {
                
                if (version == 1) // pre OPAL version had a pack id
                {
                    // The version 1 value is read only to advance the stream and is discarded.
                    reader.Read7BitEncodedInt32();
                }
                InstanceId = reader.ReadInt32();
                Cooldown = reader.ReadDateTime();
            }
        }
    }
    /// <summary>
    /// Owns all live ambient objects and spawn slots. Objects are keyed by an int handle, which
    /// HandleFromAmbientObject recovers by reference search.
    /// </summary>
    public class AmbientManager : IRegisteredSerializable
    {
        public Dictionary<int, AmbientObjectInstance> AmbientObjects = new Dictionary<int, AmbientObjectInstance>();
        private List<AmbientSlot> mAmbientSlots;

        /// <summary>
        /// Starts at 1 and is persisted by Save as a 7-bit encoded int.
        /// </summary>
        private int mAmbientObjectCtr = 1;
        private const ushort cVersion = 2;

        public AmbientManager()
        {
            mAmbientSlots = new List<AmbientSlot>();
            // One slot per MaxHarvestableSpawns at construction. PostDeserialize tops up lists
            // loaded with fewer.
            for (int i = 0; i < EVVONEX.PELMEVEL.RTS.ProtoData.RTSData.ProtoGlobals.MaxHarvestableSpawns; ++i)
            {
                mAmbientSlots.Add(new AmbientSlot());
            }
        }

        /// <summary>
        /// Linear scan comparing by reference, so its cost grows with the object count. Returns -1
        /// when the object is not, or is no longer, registered.
        /// </summary>
        public int HandleFromAmbientObject(AmbientObjectInstance ao)
        {
            foreach( var iter in AmbientObjects )
            {
                if( iter.Value == ao )
                {
                    return iter.Key;
                }
            }
            return -1;
        }

        public List<AmbientSlot> AmbientSlots
        {
            get
            {
                // Recreates the list if it is null, so this getter never returns null.
                if (mAmbientSlots == null)
                {
                    mAmbientSlots = new List<AmbientSlot>();
                }

                return mAmbientSlots;
            }
        }

        /// <summary>
        /// Expiry is checked against the sim clock, not wall time. Ids are gathered first and
        /// removed in a second pass, because removing from a Dictionary while enumerating it
        /// throws.
        /// </summary>
        public void Update(RTSBuilderSim builderSim)
        {
			List<int> removeList = null;
            foreach (var item in AmbientObjects)
            {
                AmbientObjectInstance a = item.Value;
                if (a.ExpireTime <= builderSim.Now)
                {
                    if (removeList == null)
                    {
                        removeList = new List<int>();
                    }
                    removeList.Add(item.Key);
					break;
                }
            }

            if (removeList != null)
            {
                foreach (int instanceId in removeList)
                {
                    AmbientObjectInstance a = AmbientObjects[instanceId];
                    // Harvested objects pay out on expiry, while untouched ones only raise an
                    // expired event.
                    if (a.BeingHarvested)
                    {
                        a.CollectResource(builderSim);
                    }
                    else
                    {
                        RTSBuilderEvents.SimEventAmbientExpired(builderSim, instanceId);
                    }
                    AmbientObjects.Remove(instanceId);
                }
                // Caps are refreshed once, after all removals.
                builderSim.UpdateResourceCaps();
            }
        }

        static public AmbientManager Create(RTSBuilderSim builderSim)
        {
            AmbientManager manager = new AmbientManager();

            manager.SetCooldown(builderSim, 10);

            // Every slot then starts with its cooldown at the current sim time.
            for (int i = 0; i < manager.mAmbientSlots.Count; ++i)
            {
                manager.mAmbientSlots[i].Cooldown = builderSim.Now;
            }

            return manager;
        }

        /// <summary>
        /// Earliest cooldown among free slots, or DateTime.MaxValue when every slot is occupied.
        /// For example, free slots at Now+5s and Now+2s give Now+2s.
        /// </summary>
        public DateTime NextCooldown(RTSBuilderSim builderSim)
        {
            DateTime next = DateTime.MaxValue;
            for (int i = 0; i < mAmbientSlots.Count; ++i)
            {
                if (mAmbientSlots[i].InstanceId == -1 && mAmbientSlots[i].Cooldown < next)
                    next = mAmbientSlots[i].Cooldown;
            }

            return next;
        }

        /// <summary>
        /// Occupied slots keep their cooldown. Only free ones are pushed to Now plus the given
        /// seconds.
        /// </summary>
        public void SetCooldown(RTSBuilderSim builderSim, int seconds)
        {
            for (int i = 0; i < mAmbientSlots.Count; ++i)
            {
                if (mAmbientSlots[i].InstanceId == -1)
                {
                    mAmbientSlots[i].Cooldown = builderSim.Now + TimeSpan.FromSeconds(seconds);
                }
            }
        }

        /// <summary>
        /// Returns the first slot holding the id, or null if none does. Passing -1 returns the
        /// first free slot.
        /// </summary>
        public AmbientSlot GetSlotForId(int instanceId)
        {
            for (int i = 0; i < mAmbientSlots.Count; ++i)
            {
                if (mAmbientSlots[i].InstanceId == instanceId)
                {
                    return mAmbientSlots[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Calling CanGenerate here may clear stale instance ids on slots as a side effect.
        /// </summary>
        public List<AmbientSlot> GetAvailableSpawns(RTSBuilderSim builderSim)
        {
            List<AmbientSlot> availableSpawns = new List<AmbientSlot>();
            for (int i = 0; i < mAmbientSlots.Count; ++i)
            {
                if (mAmbientSlots[i].CanGenerate(builderSim))
                {
                    availableSpawns.Add(mAmbientSlots[i]);
                }
            }

            return availableSpawns;
        }

        /// <summary>
        /// The Conditional attribute drops calls to this method from builds that do not define
        /// ENABLE_BF_LOG. Note that the header uses DateTime.Now, the wall clock, not the sim
        /// clock.
        /// </summary>
        [System.Diagnostics.Conditional("ENABLE_BF_LOG")]
        public void DebugPrintInfo(RTSBuilderSim builderSim)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("AmbientManagerInfo  now:{0}", DateTime.Now.ToString());
            for (int i = 0; i < mAmbientSlots.Count; ++i)
            {
                sb.Append("\n");
                sb.AppendFormat("[{0}] Id:{1} cooldown:{2} canGenerate:{3}", i, mAmbientSlots[i].InstanceId, mAmbientSlots[i].Cooldown, mAmbientSlots[i].CanGenerate(builderSim));
            }
            sb.Append("\n");
            sb.AppendFormat("AmbientObjects.count:{0}", this.AmbientObjects.Count);
            foreach (var item in this.AmbientObjects)
            {
                sb.AppendFormat("\n{0}:{1}", item.Key, item.Value);
            }
        }

        [Obsolete("currently unused")]
        public void PurgeExpiredSpawns(RTSBuilderSim builderSim)
        {
            if (mAmbientSlots == null)
            {
                return;
            }
            for (int i = 0; i < mAmbientSlots.Count; ++i)
            {
                if (mAmbientSlots[i].InstanceId != -1 && builderSim.InstanceTable.GetBuildingByInstanceID(mAmbientSlots[i].InstanceId) == null)
                {
                    mAmbientSlots[i].InstanceId = -1;
                }
            }
        }

        public bool CheckAmbientSpawn(RTSBuilderSim builderSim, bool sessionStart)
        {
            // Always disable ambient spawning until the FTUE is complete
            if (!builderSim.QuestManager.IsFTUEComplete)
            {
                return false;
            }
            // harvestable items are disabled for now.
            return false;
        }

        /// <summary>
        /// Field order is slots, objects, counter. Load reads the same order and reads the objects
        /// and counter only from version 2.
        /// </summary>
        public void Save(SerializationTypeRegistry registry, System.IO.BinaryWriter writer)
        {
            writer.Write(cVersion);
            registry.WriteList(writer, mAmbientSlots);
            registry.WriteDictionary(writer, AmbientObjects);
            writer.Write7BitEncodedInt32(mAmbientObjectCtr);
        }
        public void Load(SerializationTypeRegistry registry, System.IO.BinaryReader reader)
        {
            ushort version = reader.ReadVersion(cVersion, null);
            // Version 1 data holds only slots, so AmbientObjects and the counter keep their
            // constructor values.
            if (version >= 1)
            {
                mAmbientSlots = registry.ReadList<AmbientSlot>(reader, true);
            }
            if (version >= 2)
            {
                AmbientObjects = registry.ReadDictionary<int, AmbientObjectInstance>(reader);

                mAmbientObjectCtr = reader.Read7BitEncodedInt32();
            }
        }

        /// <summary>
        /// Call after Load. If the saved data had fewer slots than MaxHarvestableSpawns, it pads
        /// the list with free slots ready now; for example, 3 saved slots with a maximum of 5 adds
        /// 2. Saved slots beyond the maximum are kept.
        /// </summary>
        public void PostDeserialize(RTSBuilderSim builderSim)
        {
            if (mAmbientSlots.Count < EVVONEX.PELMEVEL.RTS.ProtoData.RTSData.ProtoGlobals.MaxHarvestableSpawns)
            {
                int check = EVVONEX.PELMEVEL.RTS.ProtoData.RTSData.ProtoGlobals.MaxHarvestableSpawns - mAmbientSlots.Count;
                for (int i = 0; i < check; ++i)
                {
                    AmbientSlot a = new AmbientSlot()
                    {
                        Cooldown = builderSim.Now,
                        InstanceId = -1
                    };

                    mAmbientSlots.Add(a);
                }
            }
        }
    }
}
