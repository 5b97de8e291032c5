/*
 * Models one placed building in the builder simulation. It holds the building's current timed task
 * command and works out task timing, progress and accumulated production from it against the
 * simulation clock. Collection first checks readiness with CanCollectResource, then grants capped
 * resources, a card or random-table rolls, and restarts production through CreateNewProductionTask
 * with whatever production was left uncollected. Task commands get their start and completion
 * times here, but BuilderSim queues and removes them. Save and Load write a versioned tail after
 * the base object's data, and PostDeserialize must run afterwards to attach BuilderSim and resync
 * the building proto from its associated card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;
using EVVONEX.Core.Time;

using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Stats;

namespace EVVONEX.PELMEVEL.RTS
{
    public sealed class RTSBuilderObject : RTSSimObject
    {
        /// <summary>
        /// Written after the base object's data in Save; Load reads the fields that follow only
        /// when the stored version is at least 1.
        /// </summary>
        private const ushort cVersion = 1;

        public FixedPointNumber TaskDuration;

        /// <summary>
        /// Persisted by Save and Load as a fixed-point value.
        /// </summary>
        public FixedPointNumber StoredProduction;

        /// <summary>
        /// -1 means no associated card. PostDeserialize passes this index to the card manager to
        /// find the card whose building proto this object should match.
        /// </summary>
        private int mAssociatedCardIdx = -1;
        public int AssociatedCardIdx
        {
            get { return mAssociatedCardIdx; }
            set { mAssociatedCardIdx = value; }
        }

        /// <summary>
        /// Save writes this as a 7-bit encoded integer.
        /// </summary>
        public int InstanceNumberOfType = -1;

        /// <summary>
        /// Index into the map's PlacedBuildings list. A negative value means no placement data, and
        /// GetMapPlacementData then returns null. Save writes it with the none-or-positive
        /// encoding.
        /// </summary>
        public int MapPlacementDataIndex = -1;

        public ProtoId SandboxUnitProto = ProtoId.Null;   // non serialized, used for sandbox mode only
        public int SandboxUnitCount = 1;                            // non serialized, used for sandbox mode only
        
        // Base Tier ID
        private ProtoId mExpansionTier = ProtoId.Null;
        /// <summary>
        /// Read-only from outside; it changes only through SetExpansionTier and is not written by
        /// Save.
        /// </summary>
        public ProtoId ExpansionTier
        {
            get { return mExpansionTier; }
        }
        /// <summary>
        /// Owning simulation. It supplies the clock (Now), resource caps and amounts, the card
        /// manager and the command queue. Most task and production getters dereference it, and
        /// PostDeserialize reassigns it after loading.
        /// </summary>
        public RTSBuilderSim BuilderSim;

        public RTSBuilderObject() : base() { }


        /// <summary>
        /// True only for producers that are not clearable. Clearable buildings take their own
        /// branches in CurrentProduction and CanCollectResource.
        /// </summary>
        public bool IsResourceCollector { get { return ProtoBuilding != null && !IsClearable && ProtoBuilding.IsProducer; } }
        public bool IsStorageBuilding { get { return ProtoBuilding != null && (ProtoBuilding.IsGoldResourceStorage || ProtoBuilding.IsWoodResourceStorage); } }
        public bool IsMovable { get { return ProtoBuilding != null && ProtoBuilding.Movable; } }
        /// <summary>
        /// These three values come from the runtime card reference, so they follow whatever card
        /// data SetRuntimeCardData last applied, for example after UpdateFromProtoData.
        /// </summary>
        public FixedPointNumber ProductionCapacity { get { return RuntimeCardReference.ProductionCapacity; } }
        public FixedPointNumber ProductionDuration { get { return RuntimeCardReference.ProductionDuration; } }
        public FixedPointNumber ProductionRate { get { return RuntimeCardReference.ProductionRate; } }


        /// <summary>
        /// Non-collectors report none, so callers can switch on this without checking
        /// IsResourceCollector first.
        /// </summary>
        public EVVONEX.PELMEVEL.RTS.ProtoData.ProtoBuilding.ProductionType CollectorType { get { return IsResourceCollector ? ProtoBuilding.ResourceType : EVVONEX.PELMEVEL.RTS.ProtoData.ProtoBuilding.ProductionType.none; } }

        public RTSBuildingTaskCommand TaskCommand { get; set; }
        /// <summary>
        /// A missing command is reported as Idle, so Task is never undefined.
        /// </summary>
        public RTSBuildingTask Task { get { return TaskCommand != null ? TaskCommand.Task : RTSBuildingTask.Idle; } }
        /// <summary>
        /// DateTime.MinValue is returned when there is no task command.
        /// </summary>
        public DateTime TaskStartTime
        {
            get
            {
                return TaskCommand != null ? TaskCommand.StartTime : DateTime.MinValue;
            }
        }
        public DateTime TaskCompletionTime
        {
            get
            {
                return TaskCommand != null ? TaskCommand.CompletionTime : DateTime.MinValue;
            }
        }

        /// <summary>
        /// Not clamped: this turns negative once the clock passes the completion time, unlike
        /// RemainingTaskDuration, which floors at zero.
        /// </summary>
        public TimeSpan TaskTimeRemaining { get { return (TaskCommand != null) ? (TaskCommand.CompletionTime - BuilderSim.Now) : TimeSpan.Zero; } }
        public TimeSpan TaskTotalDuration { get { return TaskCommand != null ? (TaskCommand.CompletionTime - TaskCommand.StartTime) : TimeSpan.Zero; } }

        public FixedPointNumber TotalTaskDuration { get { return TaskCommand != null ? (TaskCompletionTime - TaskStartTime).ToFixedPointNumber() : FixedPointNumber.Zero; } }
        /// <summary>
        /// Returns zero when BuilderSim is unset as well as when there is no command.
        /// </summary>
        public FixedPointNumber RemainingTaskDuration { get { return (BuilderSim != null && TaskCommand != null) ? FixedPointNumber.Max((TaskCompletionTime - BuilderSim.Now).ToFixedPointNumber(), FixedPointNumber.Zero) : FixedPointNumber.Zero; } }
        /// <summary>
        /// Elapsed fraction of the task, not clamped, so it rises above One after completion.
        /// Example: start 10:00, completion 10:10, clock 10:05 gives 5/10 = 0.5. With no command,
        /// or a non-positive duration, it returns One, which makes an idle collector count as full.
        /// </summary>
        public FixedPointNumber TaskProgress { get { return TotalTaskDuration > FixedPointNumber.Zero ? ((BuilderSim.Now - TaskStartTime).ToFixedPointNumber()) / TotalTaskDuration : FixedPointNumber.One; } }

        /// <summary>
        /// For a producing or idle collector, production is progress times capacity: progress 0.5
        /// with capacity 200 gives 100, and an idle collector with no command yields full capacity.
        /// A clearable building reports ProductionRate for the resource type, otherwise
        /// TenThousand, the readiness threshold used for card and table collection. Every other
        /// case yields zero.
        /// </summary>
        public FixedPointNumber CurrentProduction
        {
            get
            {
                FixedPointNumber result = FixedPointNumber.Zero;

                if (IsResourceCollector && (Task == RTSBuildingTask.Producing || Task == RTSBuildingTask.Idle))
                    result = TaskProgress * ProductionCapacity;
                else if (IsClearable)
                {
                    if (ProtoBuilding.ResourceType == EVVONEX.PELMEVEL.RTS.ProtoData.ProtoBuilding.ProductionType.resource)
                        result = ProductionRate;
                    else
                        result = FixedPointNumber.TenThousand;
                }

                return result;
            }
        }
        
        /// <summary>
        /// A construct, upgrade, clear or repair task counts as under construction except on the
        /// exact tick when its completion time equals the clock.
        /// </summary>
        public bool IsUnderConstruction { get { return (Task == RTSBuildingTask.Constructing || Task == RTSBuildingTask.UpgradingBuilding || Task == RTSBuildingTask.Clearing || Task == RTSBuildingTask.Repairing) && TaskCommand.CompletionTime != BuilderSim.Now; } }
        /// <summary>
        /// Any task other than Idle or Producing counts as busy.
        /// </summary>
        public bool IsBusy { get { return (Task != RTSBuildingTask.Idle && Task != RTSBuildingTask.Producing); } }

        /// <summary>
        /// Decides whether CollectResource may proceed. When errors is non-null, a reason is
        /// appended for each failing path except the table case. ignoreCaps skips the storage-space
        /// limit for resource collectors.
        /// </summary>
        public bool CanCollectResource(bool ignoreCaps = false, List<string> errors = null)
        {
            if (IsResourceCollector)
            {
                switch (ProtoBuilding.ResourceType)
                {
                    case EVVONEX.PELMEVEL.RTS.ProtoData.ProtoBuilding.ProductionType.resource:
                        // The resource is picked by proto name. An unmatched name stays
                        // cMaxResources.
                        RTSResource resource = RTSResource.cMaxResources;
                        if (ProtoBuilding.ResourceId.Name == "food")
                            resource = RTSResource.food;
                        else if (ProtoBuilding.ResourceId.Name == "gold")
                            resource = RTSResource.gold;
                        else if (ProtoBuilding.ResourceId.Name == "wood")
                            resource = RTSResource.wood;
                        else if (ProtoBuilding.ResourceId.Name == "keys")
                            resource = RTSResource.keys;

                        // Keys skip the storage-cap check and are always collectable.
                        if (resource == RTSResource.keys)
                            return true;

                        // Space left under the cap, or unlimited with ignoreCaps. Example: cap
                        // 1000, stored 990, production 37.6 gives min 10, floored to 10, so
                        // collection is allowed. If storage is already full, free is 0 and
                        // collection is refused.
                        FixedPointNumber free = ignoreCaps ? FixedPointNumber.MaxValue : BuilderSim.GetResourceCap(resource) - BuilderSim.GetResourceAmount(resource);
                        FixedPointNumber collected = FixedPointNumber.Floor(FixedPointNumber.Min(CurrentProduction, free));

                        // At least one whole unit must fit and be produced.
                        bool enoughResource = collected >= FixedPointNumber.One;

                        if (!enoughResource)
                        {
                            if (errors != null)
                                errors.Add("Resource does not have enough to collect. " + ProtoBuilding.ResourceId.Name + ", " + collected);

                            return false;
                        }
                        else
                            return true;

                    case EVVONEX.PELMEVEL.RTS.ProtoData.ProtoBuilding.ProductionType.card:
                        {
                            // Card collectors become ready only when accumulated production
                            // reaches TenThousand.
                            bool readyCheck = CurrentProduction >= FixedPointNumber.TenThousand;

                            if (!readyCheck)
                            {
                                if (errors != null)
                                    errors.Add("Card not ready to collect. " + ProtoBuilding.ResourceId.Name + ", " + CurrentProduction);

                                return false;
                            }

                            return true;
                        }

                    case EVVONEX.PELMEVEL.RTS.ProtoData.ProtoBuilding.ProductionType.table:
                        // Same threshold as cards, but no error message is recorded.
                        return CurrentProduction >= FixedPointNumber.TenThousand;
                }
            }
            else if(IsClearable)
            {
                return true;
            }

            // Reached by non-collector, non-clearable buildings and by collector types with no
            // case above.
            if (errors != null)
                errors.Add("Unsupported collector type");

            return false;
        }
        public void SetExpansionTier(ProtoId tier)
        {
            mExpansionTier = tier;
        }
        /// <summary>
        /// Grants whatever the building has produced, then restarts production with the uncollected
        /// remainder. It re-runs CanCollectResource with caps enforced, so a disallowed call only
        /// raises a debug assert and changes nothing. Only non-clearable buildings get a new
        /// production task.
        /// </summary>
        public void CollectResource()
        {
            if (CanCollectResource(ignoreCaps: false))
            {
                bool createNewTask = false;
                FixedPointNumber collected = FixedPointNumber.Zero;

                switch (ProtoBuilding.ResourceType)
                {
                    case EVVONEX.PELMEVEL.RTS.ProtoData.ProtoBuilding.ProductionType.resource:
                        RTSResource resource = RTSResource.cMaxResources;
                        if (ProtoBuilding.ResourceId.Name == "food")
                            resource = RTSResource.food;
                        else if (ProtoBuilding.ResourceId.Name == "gold")
                            resource = RTSResource.gold;
                        else if (ProtoBuilding.ResourceId.Name == "wood")
                            resource = RTSResource.wood;
                        else if (ProtoBuilding.ResourceId.Name == "keys")
                            resource = RTSResource.keys;

                        // Keys take the whole unfloored production. Other resources are floored
                        // and limited to the free space under the cap, as in CanCollectResource.
                        if (resource == RTSResource.keys)
                            collected = CurrentProduction;
                        else
                            collected = FixedPointNumber.Floor(FixedPointNumber.Min(CurrentProduction, BuilderSim.GetResourceCap(resource) - BuilderSim.GetResourceAmount(resource)));

                        if (collected >= FixedPointNumber.One)
                        {
                            if (!IsClearable)
                                createNewTask = true;

                            // The bonus is added on top of the collected base, and the sum is
                            // clipped to the cap, never below zero. Example: collected 10,
                            // modifier 0.2 gives extra 2 and a total of 12. With 995 stored and a
                            // cap of 1000, only 5 is added. The event still reports the unclipped
                            // extra amount.
                            FixedPointNumber bonusModifier = RTSBuilderBonusManager.GetResourceModifier(BuilderSim, resource);
                            FixedPointNumber extraAmount = collected * bonusModifier;
                            
                            FixedPointNumber shouldModAmount = collected + extraAmount;
                            if (((collected + extraAmount) + BuilderSim.GetResourceAmount(resource)) > BuilderSim.GetResourceCap(resource))
                            {
                                shouldModAmount = BuilderSim.GetResourceCap(resource) - BuilderSim.GetResourceAmount(resource);
                                if (shouldModAmount < FixedPointNumber.Zero)
                                {
                                    shouldModAmount = FixedPointNumber.Zero;
                                }
                            }
                            
                            BuilderSim.AddResource(resource, shouldModAmount);

                            RTSBuilderEvents.SimEventResourcesCollected(BuilderSim, this.InstanceID, this.ProtoBuilding.Id, shouldModAmount.ToInt(), extraAmount.ToInt());
                            
                            // Quest progress is reported with the amount actually added, not the
                            // pre-clip total.
                            BuilderSim.QuestManager.OnEventFired(new EventDescription("resource", "harvest", ProtoBuilding.ResourceId.Name, shouldModAmount.ToString()));
                        StatsTracking.BumpEventID();
                        }

                        break;
                    case EVVONEX.PELMEVEL.RTS.ProtoData.ProtoBuilding.ProductionType.card:
                        // Card production must reach the TenThousand threshold. One card instance
                        // of the building's resource proto is added, and a one-element list
                        // mirrors it for stats logging.
                        collected = CurrentProduction;

                        if (collected >= FixedPointNumber.TenThousand)
                        {
                            if (!IsClearable)
                                createNewTask = true;

                            BuilderSim.CardManager.AddCardInstance(ProtoBuilding.ResourceId);

                            List<RTSCardInstanceData> cardResult = new List<RTSCardInstanceData>();

                            cardResult.Add(new RTSCardInstanceData(ProtoBuilding.ResourceId));

                            if (cardResult.Count > 0)
                            {
                                long timestamp = 0;
                                
                                // The stats timestamp is wall-clock seconds since the Unix epoch
                                // from DateTime.Now, not the simulation clock.
                                timestamp = TimeUtils.ToMillisecondsSinceUnixEpoch(DateTime.Now) / 1000;
                                
                                foreach (RTSCardInstanceData l_card in cardResult)
                                {
                                    StatsTracking.LogBFECardGain(l_card, timestamp, StatsTracking.transactionType.Other);
                                }
                            }
                        }
                        break;
                    case EVVONEX.PELMEVEL.RTS.ProtoData.ProtoBuilding.ProductionType.table:
                        collected = CurrentProduction;

                        if (collected >= FixedPointNumber.TenThousand)
                        {
                            if (!IsClearable)
                                createNewTask = true;

                            // The table comes from the resource proto. A null table leaves the
                            // result empty, so nothing is granted, yet production still restarts.
                            ProtoRandomTable table = (ProtoRandomTable)ProtoBuilding.ResourceId.Proto;
                            List<EVVONEX.PELMEVEL.RTS.ProtoData.RandomItemResult> result = new List<RandomItemResult>();
                            if (table != null)
                                result = BuilderSim.Roll(table, 1, false, this.Position);

                            // GrantItem may append follow-on items here. They are turned into card
                            // results afterwards so that card gains can be logged.
                            List<RandomItemResult> extraItems = null;
                            extraItems = new List<RandomItemResult>();
                            for (int iResult = 0; iResult < result.Count; ++iResult)
                            {
                                // Resource items fire both a collect and a harvest quest event.
                                // Other item types only raise the grant event. Every item is then
                                // granted.
                                if (result[iResult].Type == EVVONEX.PELMEVEL.RTS.ProtoData.ProtoRandomItem.ItemType.resource)
                                {
                                    RTSBuilderEvents.SimEventItemGranted(BuilderSim, ProtoBuilding.ResourceId, result[iResult], this.Position, -1);
                                    BuilderSim.QuestManager.OnEventFired(new EventDescription("resource", "collect", result[iResult].ProtoId.Name, result[iResult].ItemQty.ToString()));
                                    BuilderSim.QuestManager.OnEventFired(new EventDescription("resource", "harvest", result[iResult].ProtoId.Name, result[iResult].ItemQty.ToString()));
                                }
                                else
                                    RTSBuilderEvents.SimEventItemGranted(BuilderSim, ProtoBuilding.ResourceId, result[iResult], this.Position, -1);

                                BuilderSim.GrantItem(result[iResult], ref extraItems, this.Position);
                            }
                            
                            List<RTSCardInstanceData> cardResult = BuilderSim.GetCardResult(extraItems);

                            if (cardResult.Count > 0)
                            {
                                long timestamp = 0;
                                timestamp = TimeUtils.ToMillisecondsSinceUnixEpoch(DateTime.Now) / 1000;
                                foreach (RTSCardInstanceData l_card in cardResult)
                                {
                                    StatsTracking.LogBFECardGain(l_card, timestamp, StatsTracking.transactionType.Other);
                                }
                            }
                        }
                        break;
                }

                // Uncollected leftover is CurrentProduction minus collected, and the new task must
                // produce capacity minus that leftover. Example: capacity 100, production 60, 10
                // collected because of the cap leaves 50 behind, so remaining is 50 and the new
                // task starts half done.
                if (createNewTask)
                {
                    FixedPointNumber remaining = ProductionCapacity - (CurrentProduction - collected);
                    CreateNewProductionTask(remaining);
                }
            }
            else
            {
                BFDebug.Assert("CanCollectResource() returned false");
            }
        }

        /// <summary>
        /// Starts a producing task that already holds capacity minus remainingProduction, by
        /// back-dating the start time with the unboosted duration. Example: duration 600s, ratio
        /// 0.5 moves the start 300s into the past. A boost card shortens only the time still to
        /// run: a boost of 50 divides 600s by 1.5 to give 400s, and ratio 0.5 then gives a
        /// completion 200s from now. Non-producers are ignored.
        /// </summary>
        public void CreateNewProductionTask(FixedPointNumber remainingProduction)
        {
            if (!ProtoBuilding.IsProducer)
                return;

            FixedPointNumber cardBoost = FixedPointNumber.Zero;
            // -1 means no boost card is active.
            if (BuilderSim.BoostCard != -1)
            {
                RTSCardInstanceData cardData = BuilderSim.CardManager.GetInstance(BuilderSim.BoostCard);
                if (cardData != null)
                {
                    ProtoEconomicBoost card = cardData.GetAssociatedProtoBoost();
                    // The boost applies when the card targets generators in general or this
                    // building's production resource.
                    if(card.ResourcesToAffect.Contains(RTSResource.ResourceGenerator) || card.ResourcesToAffect.Contains(ProtoBuilding.ProductionResource))
                    {
                        cardBoost = card.Amount;
                    }
                }
            }

            FixedPointNumber productionRatio = remainingProduction / ProductionCapacity;
            FixedPointNumber effectiveTaskTime = (ProductionDuration / ( (FixedPointNumber.OneHundred + cardBoost)/ FixedPointNumber.OneHundred)) * productionRatio;
            // The old producing command must be removed before CreateBuildingTaskCommand
            // overwrites TaskCommand, otherwise it would stay queued.
            if (Task == RTSBuildingTask.Producing)
                BuilderSim.RemoveCommand(TaskCommand);

            RTSBuildingTaskCommand command = CreateBuildingTaskCommand(RTSBuildingTask.Producing);
            // Start and completion set here replace the full-duration defaults from
            // CreateBuildingTaskCommand.
            command.StartTime = BuilderSim.Now + TimeUtils.ToTimeSpan(ProductionDuration * -(FixedPointNumber.One - productionRatio));
            command.CompletionTime = BuilderSim.Now + TimeUtils.ToTimeSpan(effectiveTaskTime);

            BuilderSim.QueueCommand(command, false);
        }

        /// <summary>
        /// Removes amount from the production held in the building by restarting production, as
        /// CollectResource does. Example: capacity 100, production 40, deducting 15 gives remaining
        /// 75 and ratio 0.75, so the new task starts with 25 held. It returns false, with a debug
        /// assert, for non-collectors, non-resource collectors, unmatched resource names, amounts
        /// below one, or amounts above current production.
        /// </summary>
        public bool DeductResource(FixedPointNumber amount)
        {
            if (!IsResourceCollector)
            {
                BFDebug.Assert("Trying to deduct from non collector");
                return false;
            }

            if (ProtoBuilding.ResourceType != EVVONEX.PELMEVEL.RTS.ProtoData.ProtoBuilding.ProductionType.resource)
            {
                 BFDebug.Assert ("Trying to deduct from non resource collector");
                 return false;
            }

            RTSResource resource = RTSResource.cMaxResources;
            if (ProtoBuilding.ResourceId.Name == "food")
                resource = RTSResource.food;
            else if (ProtoBuilding.ResourceId.Name == "gold")
                resource = RTSResource.gold;
            else if (ProtoBuilding.ResourceId.Name == "wood")
                resource = RTSResource.gold;
            else if (ProtoBuilding.ResourceId.Name == "keys")
                resource = RTSResource.keys;

            if( resource == RTSResource.cMaxResources)
            {
                BFDebug.Assert ("Trying to deduct from unsupported resource type: " + ProtoBuilding.ResourceId.Name);
                return false;
            }
            if (amount < FixedPointNumber.One)
            {
                BFDebug.Assert ("Trying to deduct less than one: " + amount.ToString());
                return false;
            }
            if (amount > CurrentProduction)
            {
                BFDebug.Assert ("Trying to deduct more than available: " + amount.ToString() + "  " + CurrentProduction.ToString());
                return false;
            }
            FixedPointNumber remaining = ProductionCapacity - (CurrentProduction - amount);
            CreateNewProductionTask(remaining);

            return true;
        }

        /// <summary>
        /// Builds an object whose proto and stats come from the given card reference. BuilderSim
        /// stays unset until the caller assigns it or PostDeserialize runs.
        /// </summary>
        public static RTSBuilderObject FromRuntimeCardReference(RuntimeCardReference cardRef)
        {
            RTSBuilderObject result = new RTSBuilderObject();
            result.SetRuntimeCardData(cardRef);
            return result;
        }

        public RTSBuildingTaskCommand CreateBuildingTaskCommand(RTSBuildingTask task)
        {
            return CreateBuildingTaskCommand(task, ProtoId.Null);
        }
        /// <summary>
        /// Builds a command starting now and stores it as TaskCommand only on success. It returns
        /// null, leaving TaskCommand unchanged, for clearing a non-clearable building, constructing
        /// a decoration, or upgrading to a null proto. Constructing, upgrading and clearing
        /// complete at once. Producing takes ProductionDuration, and repairing takes a fixed five.
        /// Tasks without a case keep the default completion time. The command is not queued here.
        /// </summary>
        public RTSBuildingTaskCommand CreateBuildingTaskCommand(RTSBuildingTask task, ProtoId protoId)
        {
            RTSBuildingTaskCommand command = new RTSBuildingTaskCommand()
            {
                Task = task,
                StartTime = BuilderSim.Now,
                BuildingId = this.InstanceID,
                ProtoId = protoId,
            };

            switch(task)
            {
                case RTSBuildingTask.Producing:
                    command.CompletionTime = BuilderSim.Now + TimeUtils.ToTimeSpan(ProductionDuration);
                    break;
                case RTSBuildingTask.Repairing:
                    command.CompletionTime = BuilderSim.Now + TimeUtils.ToTimeSpan(FixedPointNumber.Five);
                    break;
                case RTSBuildingTask.Clearing:
                    if(IsClearable)
                    {
                        command.CompletionTime = BuilderSim.Now + TimeSpan.FromSeconds(0);
                    }
                    else
                    {
                        return null;
                    }
                    break;
                case RTSBuildingTask.Constructing:
                    if(!ProtoBuilding.IsDecoration)
                    {
                        command.CompletionTime = BuilderSim.Now;
                    }
                    else
                    {
                        return null;
                    }
                    break;
                case RTSBuildingTask.UpgradingBuilding:
                {
                    ProtoBuilding proto = (ProtoBuilding)protoId.Proto;
                    if (proto != null)
                    {
                        command.CompletionTime = BuilderSim.Now;
                    }
                    else
                    {
                        return null;
                    }
                    break;
                }
            }

            TaskCommand = command;
            return command;
        }

        /// <summary>
        /// Swaps this building to another proto in place. A null proto does nothing. Resource caps
        /// are recomputed afterwards because the new proto's storage role may differ.
        /// </summary>
        public void ReplaceWithNewBuilding(ProtoId buildingId)
        {
            ProtoBuilding proto = (ProtoBuilding)buildingId.Proto;
            if (proto == null)
                return;
            
            UpdateFromProtoData(proto);

            RTSBuilderEvents.SimEventUpgradeComplete(BuilderSim, InstanceID);
            BuilderSim.UpdateResourceCaps();
        }

        /// <summary>
        /// Moves the building so that its socket stays aligned when its footprint changes from
        /// before to after.
        /// </summary>
        public void SetNewPositionForBuildingChange(ProtoBuilding before, ProtoBuilding after)
        {
            FVector2 newPosition = ProtoBuilding.CalculateSocketPosition(Position.ToVec2i16(), before, after).ToFVector2();
            Position = newPosition;
        }
        public void UpdateFromProtoData(ProtoBuilding proto)
        {
            // Must run while ProtoBuilding still holds the old proto, since the position math
            // needs both the old and new footprints.
            SetNewPositionForBuildingChange(this.ProtoBuilding, proto);

            // Keeps the current stars and sublevel while applying the new proto.
            SetRuntimeCardData(null, proto,
                RuntimeCardReference.Stars, RuntimeCardReference.Sublevel);
        }

        /// <summary>
        /// Uses the attached simulation's map when BuilderSim is set, otherwise the given map,
        /// which then must be non-null for a non-negative index. An out-of-range index or missing
        /// list gives null.
        /// </summary>
        public ProtoMap.BuildingPlacementData GetMapPlacementData(ProtoMap map = null)
        {
            if (this.MapPlacementDataIndex < 0)
                return null;

            var buildings = this.BuilderSim != null ? this.BuilderSim.Map.PlacedBuildings : map.PlacedBuildings;
            if (buildings == null || this.MapPlacementDataIndex >= buildings.Count)
                return null;

            return buildings[this.MapPlacementDataIndex];
        }

        /// <summary>
        /// The field order here must match Load exactly, after the base data.
        /// </summary>
        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);
            writer.Write(cVersion);
            writer.Write(this.AssociatedCardIdx);
            writer.Write<FixedPointNumber>(this.StoredProduction);
            writer.Write7BitEncodedInt32(this.InstanceNumberOfType);
            writer.WriteNoneOrPositiveInt32(this.MapPlacementDataIndex);
        }

        public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);
            // ReadVersion reads the version stored by Save, checked against the current cVersion.
            ushort version = reader.ReadVersion(cVersion);
            if (version >= 1)
            {
                this.mAssociatedCardIdx = reader.ReadInt32();
                this.StoredProduction = reader.Read<FixedPointNumber>();
                this.InstanceNumberOfType = reader.Read7BitEncodedInt32();
                this.MapPlacementDataIndex = reader.ReadNoneOrPositiveInt32();
            }
        }

        /// <summary>
        /// Must follow Load. It attaches the simulation and, if the associated card now points at a
        /// different building proto, switches this building to that proto, including the socket
        /// position change.
        /// </summary>
        public override void PostDeserialize(RTSSimulation sim)
        {
            base.PostDeserialize(sim);
            BuilderSim = sim as RTSBuilderSim;
            if(BuilderSim == null)
            {
                BFDebug.Assert("BuilderSim == null");
            }

            RTSCardInstanceData cardData = BuilderSim.CardManager.GetInstance(AssociatedCardIdx);
            if (cardData != null && cardData.GetAssociatedProtoBuilding() != this.ProtoBuilding)
            {
                UpdateFromProtoData(cardData.GetAssociatedProtoBuilding());
            }
        }
    }
}
