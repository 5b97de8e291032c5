/*
 * Holds user commands for the builder town: debug commands, interior wall (fortification)
 * commands, and commands that put building cards on foundations or take them off. Each command
 * checks its preconditions against an RTSBuilderSim in RequirementsMet. Execute then changes that
 * sim and assumes the check has passed. Save writes the base data, a version number and the
 * fields, and Load reads them back in the same order. The card commands keep a two-way link: a
 * building's AssociatedCardIdx names the card, and the card's mAssociatedInstanceId names the
 * building. Both sides are set together and cleared together. The wall commands edit the four
 * per-direction interior wall lists and then rebuild the walls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core.Serialization;
using EVVONEX.Core;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Stats;

namespace EVVONEX.PELMEVEL.RTS
{
    #region debug commands
    /// <summary>
    /// Debug command that moves the tutorial stage to NewFTUEStage. The only requirement is a
    /// builder simulation.
    /// </summary>
    public sealed class SetFTUEStageCommand : UserCommand
    {
        public int NewFTUEStage;

        public const string cThisIsCurrentStage = "This is already the FTUE Stage";
        public const string cBuilderSimNotSet = "Builder Sim Not Set";
        private const ushort cVersion = 1;


        public SetFTUEStageCommand() { }

        public SetFTUEStageCommand(int newFTUEStage)
        {
            NewFTUEStage = newFTUEStage;           
        }

        public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
        {
            RTSBuilderSim builderSim = sim as RTSBuilderSim;

            bool result = true;

            if (builderSim == null)
            {
                errors.ConditionallyAdd(cBuilderSimNotSet);

                return false;
            }

            return result;
        }

        protected override void Execute(RTSSimulation sim)
        {
            RTSBuilderSim builderSim = sim as RTSBuilderSim;

            if (builderSim == null)
            {
                BFDebug.Assert("builderSim == null");

                return;
            }

            builderSim.SetFTUEStage(NewFTUEStage);
        }

        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);

            writer.Write(cVersion);
            // The stage is stored as a 7-bit encoded integer, so small values take one byte, and
            // Load must decode it the same way.
            writer.Write7BitEncodedInt32(NewFTUEStage);
        }

        public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);

            ushort dataVersion = reader.ReadVersion(cVersion);

            if (dataVersion >= 1)
            {
                NewFTUEStage = reader.Read7BitEncodedInt32();
            }
        }
    }

    /// <summary>
    /// Debug command that empties the builder sim's UncaughtQuestEvents collection. It stores no
    /// data besides its version.
    /// </summary>
    public sealed class ClearUncaughtQuestEventCommand : UserCommand
    {
        public const string cBuilderSimNotSet = "Builder Sim Not Set";
        private const ushort cVersion = 1;


        public ClearUncaughtQuestEventCommand() { }

        public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
        {
            RTSBuilderSim builderSim = sim as RTSBuilderSim;

            bool result = true;

            if (builderSim == null)
            {
                errors.ConditionallyAdd(cBuilderSimNotSet);

                return false;
            }

            return result;
        }

        protected override void Execute(RTSSimulation sim)
        {
            RTSBuilderSim builderSim = sim as RTSBuilderSim;

            if (builderSim == null)
            {
                BFDebug.Assert("builderSim == null");

                return;
            }

            builderSim.UncaughtQuestEvents.Clear();
        }

        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);

            writer.Write(cVersion);
        }

        public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);

            // The version value is not used, but it must still be read to consume the bytes that
            // Save wrote.
            reader.ReadVersion(cVersion);
        }
    }

    #endregion debug commands


    #region fortification commands
    /// <summary>
    /// Adds a building instance to, or removes it from, the interior wall list for one compass
    /// side. Whether it adds or removes depends on whether that list already holds the id.
    /// </summary>
    public sealed class ToggleFortificationEventCommand : UserCommand
    {
        public static string cAllWallsUsed = "All purchased interior walls already used";
        public static string cNoWallSocketed = "No walls have been socketed";
        /// <summary>
        /// Holds -1 when the command is built with the parameterless constructor and not loaded.
        /// </summary>
        private int mBuildingInstanceId = -1;
        private CompassDirection mDir;
        private const ushort cVersion = 1;


        public ToggleFortificationEventCommand() { }

        public ToggleFortificationEventCommand( int instanceId, CompassDirection dir)
        {
            mBuildingInstanceId = instanceId;
            mDir = dir;
        }

        public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
        {
            RTSBuilderSim builderSim = sim as RTSBuilderSim;

            if (builderSim == null)
            {
                BFDebug.Assert("builderSim == null");

                return false;
            }

            // An AssociatedWall of -1 means no wall is socketed, and interior walls cannot be
            // toggled without one.
            if( builderSim.AssociatedWall == -1 )
            {
                errors.ConditionallyAdd(cNoWallSocketed);

                return false;
            }

            // Called before the building lookup and before the wall lists are read, in the same
            // order as in Execute.
            builderSim.FillBuilderWithExpansionsAndFoundations();

            RTSBuilderObject building = sim.InstanceTable.GetBuildingByInstanceID(mBuildingInstanceId);

            if (building == null)
            {
                errors.ConditionallyAdd("Building does not exist");

                return false;
            }

            List<int> interiorWalls = null;
            // Each of the four directions selects its own list on the builder sim. The capacity
            // count below is shared across all four sides.
            switch(mDir)
            {
                case CompassDirection.North:
					interiorWalls = builderSim.InteriorWallsNorth;
	                break;
                case CompassDirection.East:
                    interiorWalls = builderSim.InteriorWallsEast;
                    break;
                case CompassDirection.South:
                    interiorWalls = builderSim.InteriorWallsSouth;
                    break;
                case CompassDirection.West:
                    interiorWalls = builderSim.InteriorWallsWest;
                    break;
            }

            // The capacity limit applies only when adding. Removing is always allowed, so with 3
            // purchased and 3 used, a new wall fails but taking one off succeeds.
            bool adding = !interiorWalls.Contains(mBuildingInstanceId);
            if( adding && builderSim.NumUsedInteriorWalls >= builderSim.NumInteriorWallsPurchased )
            {
                errors.ConditionallyAdd(cAllWallsUsed);

                return false;
            }

            return true;
        }

        protected override void Execute(RTSSimulation sim)
        {
            RTSBuilderSim builderSim = sim as RTSBuilderSim;

            if (builderSim == null)
            {
                BFDebug.Assert("builderSim == null");

                return;
            }

            builderSim.FillBuilderWithExpansionsAndFoundations();

            List<int> interiorWalls = null;
            switch (mDir)
            {
                case CompassDirection.North:
                    interiorWalls = builderSim.InteriorWallsNorth;
                    break;
                case CompassDirection.East:
                    interiorWalls = builderSim.InteriorWallsEast;
                    break;
                case CompassDirection.South:
                    interiorWalls = builderSim.InteriorWallsSouth;
                    break;
                case CompassDirection.West:
                    interiorWalls = builderSim.InteriorWallsWest;
                    break;
            }

			// The same membership test as in RequirementsMet decides the action here, so the check
			// and the effect always agree on add or remove.
			if ( interiorWalls.Contains(mBuildingInstanceId))
            {
				interiorWalls.Remove(mBuildingInstanceId);
			}
            else
            {
				interiorWalls.Add(mBuildingInstanceId);
			}

            // Rebuilds the wall layout after the list change so that the change is reflected in
            // the town.
            RTSWallBuilder.UpdateWalls(builderSim, false);
        }

        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);

            writer.Write(cVersion);
            // The direction is written before the id, and Load reads them in that order.
            writer.Write7BitEncodedInt32((int)mDir);
            writer.Write7BitEncodedInt32(mBuildingInstanceId);
        }

        public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);

            // Version 1 is the only layout, so both fields are read without a version check.
            ushort dataVersion = reader.ReadVersion(cVersion);
            mDir = (CompassDirection)reader.Read7BitEncodedInt32();
            mBuildingInstanceId = reader.Read7BitEncodedInt32();
        }
    }


	/// <summary>
	/// Empties the interior wall lists for all four sides and then rebuilds the walls. It requires
	/// only that a wall is socketed.
	/// </summary>
	public sealed class ClearInternalWallsCommand : UserCommand
	{
		public static string cNoWallSocketed = "No walls have been socketed";
		private const ushort cVersion = 1;


		public ClearInternalWallsCommand() { }


		public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
		{
			var builderSim = sim as RTSBuilderSim;
			if (builderSim == null)
			{
				BFDebug.Assert("builderSim == null");

				return false;
			}

			if (builderSim.AssociatedWall == -1)
			{
				errors.ConditionallyAdd(cNoWallSocketed);

				return false;
			}

			return true;
		}

		protected override void Execute(RTSSimulation sim)
		{
			RTSBuilderSim builderSim = sim as RTSBuilderSim;

			if( builderSim == null )
			{
				BFDebug.Assert("builderSim == null");
				return;
			}

			builderSim.FillBuilderWithExpansionsAndFoundations();

			builderSim.InteriorWallsNorth.Clear();
			builderSim.InteriorWallsEast.Clear();
			builderSim.InteriorWallsSouth.Clear();
			builderSim.InteriorWallsWest.Clear();

			// One rebuild after all four lists are cleared, rather than one rebuild per list.
			RTSWallBuilder.UpdateWalls(builderSim, false);
		}

		public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
		{
			base.Save(registry, writer);

			writer.Write(cVersion);
		}

		public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
		{
			base.Load(registry, reader);

			ushort dataVersion = reader.ReadVersion(cVersion);
		}
	}


	/// <summary>
	/// Buys one more interior wall slot, which raises NumInteriorWallsPurchased, the capacity that
	/// ToggleFortificationEventCommand checks against.
	/// </summary>
	public sealed class PurchaseInternalWallCommand : UserCommand
    {
        public static string cRankCapReached = "Raise your Player Level to increase your Fortification capacity.";

        private Cost[] mCosts = null;

        public PurchaseInternalWallCommand() { }
        public PurchaseInternalWallCommand(RTSBuilderSim builderSim)
        {
        }

        public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
        {
            var builderSim = sim as RTSBuilderSim;

            if (builderSim == null)
            {
                errors.ConditionallyAdd("Incorrect simulation type.");

                return false;
            }

            // The player rank comes from the player's XP. When no rank is found, the cap check
            // below is skipped and the purchase is allowed.
            var playerLevel = RTSData.LoadedData.GetPlayerRankForXp(builderSim.PlayerXp);

            // For example, a rank with InteriorWallCap 4 blocks a fifth purchase once 4 have been
            // bought.
            if (playerLevel != null && builderSim.NumInteriorWallsPurchased >= playerLevel.InteriorWallCap)
            {
                errors.ConditionallyAdd(cRankCapReached);

                return false;
            }

            return true;
        }
        /// <summary>
        /// The purchase count is the index into the global gold and wood price tables, so the first
        /// wall uses entry 0 and the second uses entry 1. The array is built on the first call and
        /// then reused, so later calls return the same prices. A non-builder simulation gets null.
        /// </summary>
        public override Cost[] GetCosts(RTSSimulation sim)
        {
            var builderSim = sim as RTSBuilderSim;
            if (mCosts == null && builderSim != null)
            {
                int index = builderSim.NumInteriorWallsPurchased;

                mCosts = new Cost[2];
                mCosts[0] = new BuilderResourceCost(RTSResource.Gold, RTSData.ProtoGlobals.InteriorWallGoldCost[index]);
                mCosts[1] = new BuilderResourceCost(RTSResource.Wood, RTSData.ProtoGlobals.InteriorWallWoodCost[index]);
            }
            return mCosts;
        }
        protected override void Execute(RTSSimulation sim)
        {
            RTSBuilderSim builderSim = sim as RTSBuilderSim;

            if (builderSim == null)
            {
                BFDebug.Assert("builderSim == null");

                return;
            }

            // Raising the count moves the next command's price to the next table entry.
            builderSim.NumInteriorWallsPurchased++;
        }
    }
    #endregion fortification commands


    #region forge commands

    /// <summary>
    /// Puts a building card from the card manager onto an empty foundation. The foundation object
    /// takes on the card's building proto, and the two are linked both ways.
    /// </summary>
    public sealed class PlaceCardOnFoundationCommand : UserCommand
    {
        public const string cStarLimitReachedError = "Will put town over star limit";
        public const string cNoAdjacentWallError = "Gatehouses can only be placed next to a wall";
        private const ushort cVersion = 1;

        public int FoundationId = -1;
        public int CardIndex = -1;

        public PlaceCardOnFoundationCommand() { }

        public PlaceCardOnFoundationCommand(int foundationId, int cardIndex)
        {
            FoundationId = foundationId;

            CardIndex = cardIndex;
        }

        public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
        {
            //can be done as long as the foundation is empty and the object can be placed    

            bool result = true;

            RTSBuilderSim builderSim = sim as RTSBuilderSim;

            if (builderSim == null)
            {
                errors.ConditionallyAdd("Incorrect simulation type.");

                result = false;
            }
            else
            {
                builderSim.FillBuilderWithExpansionsAndFoundations();

                // With this debug flag set, the gatehouse, category limit and use limit checks are
                // skipped. The card and foundation checks still run.
                bool ignoreBuildCheck = builderSim.GetDebugPlayerFlag(RTSBuilderSim.DebugFlags.IgnoreBuildingRequirements);

                var foundation = builderSim.InstanceTable.GetBuildingByInstanceID(FoundationId);
                // Checks set result to false instead of returning, so one call can gather several
                // errors, and the card checks still run when the foundation is missing.
                if (foundation == null)
                {
                    errors.ConditionallyAdd("Failed getting foundation by id.");

                    result = false;
                }
                else if (!foundation.ProtoBuilding.IsFoundation)
                {
                    errors.ConditionallyAdd("object specified is not a foundation: " + foundation.ProtoBuilding.Name);

                    result = false;
                }

                RTSCardInstanceData card = builderSim.CardManager.GetInstance(CardIndex);
                if (card == null)
                {
                    errors.ConditionallyAdd("CardInstance is null.  index:" + CardIndex.ToString());

                    result = false;
                }
                else if (card.Proto == null)
                {
                    errors.ConditionallyAdd("ProtoCard is null.");

                    result = false;
                }
                else if (!card.Proto.IsBuildingCard)
                {
                    errors.ConditionallyAdd("ProtoCard is not a building: " + card.Proto.Name);

                    result = false;
                }
                else if (card.mAssociatedInstanceId != -1)
                {
                    errors.ConditionallyAdd("ProtoCard is already placed: " + card.Proto.Name);

                    result = false;
                }
                else if (card.Proto.IsGodExclusive && !builderSim.GetCurrentGod().GodExclusiveCardIds.Contains(card.CardId))
                {
                    errors.ConditionallyAdd("Card exclusive to a different God");

                    result = false;
                }
                else
                {
                    if( !ignoreBuildCheck )
                    {
                        ProtoBuilding building = card.GetAssociatedProtoBuilding();
                        if(building != null )
                        {
                            // A gatehouse needs a wall next to it. Four points are probed at half
                            // the footprint width from the foundation's center, one each way along
                            // x and y, with radius one. For example, footprint x 4 at (10,10)
                            // probes (12,10), (8,10), (10,12) and (10,8). One wall anywhere makes
                            // the placement valid.
                            if( building.IsGatehouse == true )
                            {
                                var gatehouse = builderSim.InstanceTable.GetBuildingByInstanceID(FoundationId);
                                if (gatehouse != null)
                                {
                                    var gatehousePoint = gatehouse.CenterPoint;
                                    List<int> searchResults = new List<int>();

                                    // get center points of the 4 cells around the center of the gatehouse
                                    SimObjectQuery[] cellsToCheck = new SimObjectQuery[4];
                                    cellsToCheck[0] = new SimObjectQuery(new FVector2(gatehousePoint.x + FixedPointNumber.Create(building.Footprint.x) * FixedPointNumber.OneHalf, gatehousePoint.y), FixedPointNumber.One);
                                    cellsToCheck[1] = new SimObjectQuery(new FVector2(gatehousePoint.x - FixedPointNumber.Create(building.Footprint.x) * FixedPointNumber.OneHalf, gatehousePoint.y), FixedPointNumber.One);
                                    cellsToCheck[2] = new SimObjectQuery(new FVector2(gatehousePoint.x, gatehousePoint.y + FixedPointNumber.Create(building.Footprint.x) * FixedPointNumber.OneHalf), FixedPointNumber.One);
                                    cellsToCheck[3] = new SimObjectQuery(new FVector2(gatehousePoint.x, gatehousePoint.y - FixedPointNumber.Create(building.Footprint.x) * FixedPointNumber.OneHalf), FixedPointNumber.One);
                                    bool validPlacement = false;
                                    foreach (var cell in cellsToCheck)
                                    {
	                                    builderSim.Grid.GetObjectsInCells(cell, searchResults);
	                                    foreach (var searchResult in searchResults)
	                                    {
	                                        // if one is a wall, placement is okay
	                                        var possibleWall = builderSim.InstanceTable.GetBuildingByInstanceID(searchResult);
	                                        if (possibleWall != null)
	                                        {
	                                            if(possibleWall.ProtoUnit.Tags[ProtoUnitTag.Wall])
                                                {
	                                        		validPlacement = true;
		                                            // This break leaves only the inner loop. The
		                                            // remaining cells are still searched, but
		                                            // validPlacement stays true.
		                                            break;
												}
	                                        }
	                                    }
									}
                                    if (!validPlacement)
                                    {
	                                    errors.ConditionallyAdd(cNoAdjacentWallError);
	                                    result = false;
                                    }
                                }
                            }
                        }

                        //building category and GridUse check
                        var category = (card.Proto.Category.Proto as ProtoBuildLimits);
                        var limit = (card.Proto.UseLimit.Proto as ProtoBuildLimits);
                        // Both limits are looked up for the player's current level, so a limit can
                        // rise as the player levels up.
                        int level = builderSim.CardManager.mSimulation.GetPlayerLevel();
                        if( category != null )
                        {
                            int categoryLimit = category.BuildingLimitForLevel(level);
                            int categoryCount = builderSim.GetNumBuildingsOfCategory(card.Proto.Category);

                            // For example, a category limit of 3 with 3 such buildings already in
                            // town rejects the card.
                            if( categoryCount >= categoryLimit )
                            {
                                errors.ConditionallyAdd("Building category " + card.Proto.Category.ToString() + " limit is already met.");

                                result = false;
                            }
                        }
                        if (limit != null)
                        {
                            int limitAmt = limit.BuildingLimitForLevel(level);
                            int limitCount = builderSim.GetNumBuildingsOfProto(card.Proto);

                            if (limitCount >= limitAmt)
                            {
                                errors.ConditionallyAdd("Building has already met its use limit.");

                                result = false;
                            }
                        }
                    }

                    // This check runs even when the debug flag is set, because the building must
                    // have a foundation name to go on a foundation.
                    var cardsProtoBuilding = (ProtoBuilding)card.GetAssociatedProto();
                    if (cardsProtoBuilding == null)
                    {
                        errors.ConditionallyAdd("ProtoBuilding is null.");

                        result = false;
                    }
                    else if (cardsProtoBuilding.FoundationName == null || cardsProtoBuilding.FoundationName == "")
                    {
                        errors.ConditionallyAdd("ProtoBuilding does belong on a foundation: " + cardsProtoBuilding.Name);

                        result = false;
                    }
                }
            }

            return result;
        }

        protected override void Execute(RTSSimulation sim)
        {
            RTSBuilderSim builderSim = sim as RTSBuilderSim;

            if (builderSim == null)
            {
                BFDebug.Assert("builderSim == null");

                return;
            }

            // Execute relies on RequirementsMet having passed. The foundation and card are used
            // below without null checks.
            builderSim.FillBuilderWithExpansionsAndFoundations();

            var foundation = builderSim.InstanceTable.GetBuildingByInstanceID(this.FoundationId);

			//need card so that we can update it to look like the new building
            RTSCardInstanceData cardInstance = builderSim.CardManager.GetInstance(CardIndex);

            // The first half of the two-way link. The card's side is set once the object is moved.
            foundation.AssociatedCardIdx = cardInstance.mInventoryIdx;

            ProtoBuilding replacementBuilding = ((ProtoBuilding)cardInstance.GetAssociatedProto());

            Vec2i16 foundationPosition = foundation.Position.ToVec2i16();

            // The replacement building can have a different socket position than the foundation,
            // which depends on both protos.
            Vec2i16 socketPosition = ProtoBuilding.CalculateSocketPosition(foundationPosition, foundation.ProtoBuilding, replacementBuilding);

            // The object is removed from the grid while it still has its old position and proto.
            // It is added back only after both have changed, so its grid entry matches the new
            // building.
            builderSim.Grid.Remove(foundation);

            // if attempting to shift building placement within building rules, move it
            if (socketPosition != foundationPosition)
            {
	            foundation.Position = socketPosition.ToFVector2();
            }
	            
            cardInstance.mAssociatedInstanceId = foundation.InstanceID;
            // After this call the object's proto is the card's building, so the checks below on
            // ProtoBuilding and tags read the new building.
            foundation.SetRuntimeCardData(new RuntimeCardReference(cardInstance));
            
            //after the card replacement, changes protobuildings
            builderSim.Grid.Add(foundation);

            // A building that collects resources starts a production task for its full capacity as
            // soon as it is placed.
            if (foundation.IsResourceCollector)
            {
                foundation.CreateNewProductionTask(foundation.ProductionCapacity);
            }

            if (foundation.ProtoBuilding != null)
            {
                // Gatehouses change how the walls join, so the walls are rebuilt when one is
                // placed.
                if( foundation.ProtoUnit.Tags[ProtoUnitTag.GateHouse] )
                {
                    // update walls so gatehouse config is correct
                    RTSWallBuilder.UpdateWalls(builderSim, false);
                }
            }

            ProtoBuilding placedproto = cardInstance.GetAssociatedProtoBuilding();
            if (placedproto != null)
            {
				// Fires a quest event with the building's name and star count, so quests that
				// track placements can advance.
				builderSim.QuestManager.OnEventFired(new EventDescription("place_building",
                    placedproto.Name, placedproto.Stars.ToString(), string.Empty));
                StatsTracking.LogBFETownSnapshot();
			}

			// Raised last, after the grid, walls and quests are up to date.
			RTSBuilderEvents.SimEventFoundationChange(builderSim, FoundationId);
		}

        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);

            writer.Write(cVersion);

            writer.Write7BitEncodedInt32(FoundationId);
            writer.Write7BitEncodedInt32(CardIndex);
        }

        public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);

            ushort dataVersion = reader.ReadVersion(cVersion);

            if (dataVersion >= 1)
            {
                FoundationId = reader.Read7BitEncodedInt32();

                CardIndex = reader.Read7BitEncodedInt32();
            }
        }
    }

    /// <summary>
    /// Takes the card off a placed building and turns the object back into its foundation. This
    /// reverses PlaceCardOnFoundationCommand.
    /// </summary>
    public sealed class RemoveCardFromFoundationCommand : UserCommand
    {
        private const ushort cVersion = 1;

        public int BuildingId = -1;

        public RemoveCardFromFoundationCommand() { }

        public RemoveCardFromFoundationCommand(int buildingId)
        {
            BuildingId = buildingId;
        }

        public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
        {
            //can be done as long as the building has an associated placed card and there is a foundation proto

            bool result = true;

            RTSBuilderSim builderSim = sim as RTSBuilderSim;

            if (builderSim == null)
            {
                errors.ConditionallyAdd("Incorrect simulation type.");

                result = false;
            }
            else
            {
                RTSBuilderObject building = builderSim.InstanceTable.GetBuildingByInstanceID(BuildingId);
                if (building == null)
                {
                    errors.ConditionallyAdd("Failed getting building by id.");

                    // This is the only early return, because the card lookup below reads the
                    // building's AssociatedCardIdx.
                    return false;
                }
                else if (building.ProtoBuilding == null)
                {
                    errors.ConditionallyAdd("object specified is not a building: " + building.Proto.Name);

                    result = false;
                }
                else if (building.AssociatedCardIdx == -1)
                {
                    errors.ConditionallyAdd("object specified does not have an associated card: " + building.ProtoBuilding.Name);

                    result = false;
                }
                
                RTSCardInstanceData card = builderSim.CardManager.GetInstance(building.AssociatedCardIdx);
                if (card == null)
                {
                    errors.ConditionallyAdd("CardInstance is null.  index:" + building.AssociatedCardIdx.ToString());

                    result = false;
                }
                else if (card.Proto == null)
                {
                    errors.ConditionallyAdd("ProtoCard is null.");

                    result = false;
                }
                else if (!card.Proto.IsBuildingCard)
                {
                    errors.ConditionallyAdd("ProtoCard is not a building: " + card.Proto.Name);

                    result = false;
                }
                else if (card.mAssociatedInstanceId == -1)
                {
                    errors.ConditionallyAdd("ProtoCard is not placed: " + card.Proto.Name);

                    result = false;
                }
                else
                {
	                ProtoBuilding cardProto = card.GetAssociatedProtoBuilding();
					if (cardProto == null)
					{
						errors.ConditionallyAdd("ProtoBuilding is null.");

						result = false;
					}
					else if (cardProto.FoundationName == null || cardProto.FoundationName == "")
					{
						errors.ConditionallyAdd("ProtoBuilding does belong on a foundation: " + cardProto.Name);

						result = false;
					}
				}
			}

			return result;
        }

        protected override void Execute(RTSSimulation sim)
        {
            RTSBuilderSim builderSim = sim as RTSBuilderSim;

			if (builderSim == null)
            {
                BFDebug.Assert("builderSim == null");

                return;
            }

            var building = builderSim.InstanceTable.GetBuildingByInstanceID(BuildingId);
	        

            // Read before the runtime card data is replaced, because after the swap the object's
            // tags are the foundation's, not the gatehouse's.
            bool isGatehouse = building.ProtoUnit.Tags[ProtoUnitTag.GateHouse];
			if (building.ProtoBuilding != null)
			{
				StatsTracking.LogBFETownSnapshot();
			}

			// Any running task for this building is taken out of the simulation, so it does not
			// run against the foundation.
			if (building.TaskCommand != null)
			{
				sim.RemoveCommand(building.TaskCommand);
			}

            // Both halves of the link are cleared, so the card can be placed again and the object
            // no longer names a card.
            builderSim.CardManager.GetInstance(building.AssociatedCardIdx).mAssociatedInstanceId = -1;
            building.AssociatedCardIdx = -1;

            // The foundation proto is read from the building's current proto, before that proto is
            // replaced.
            ProtoBuilding foundation = building.ProtoBuilding.Foundation;
            Vec2i16 buildingPosition = building.Position.ToVec2i16();

            Vec2i16 socketPosition = ProtoBuilding.CalculateSocketPosition(buildingPosition, building.ProtoBuilding, foundation);

            // As in placement, the object leaves the grid before it is moved and is re-added with
            // the foundation's footprint.
            builderSim.Grid.Remove(building);

            // if attempting to shift building placement within building rules, move it
            if (socketPosition != buildingPosition)
            {
	            building.Position = socketPosition.ToFVector2();
            }
            
			building.SetRuntimeCardData(new RuntimeCardReference(foundation, 1, 1)); // update runtime card reference
			builderSim.Grid.Add(building);

            if (isGatehouse)
            {
                // update walls so gatehouse config is correct
                RTSWallBuilder.UpdateWalls(builderSim, false);
            }

			// The event fires for the same instance id, which now refers to a foundation.
			RTSBuilderEvents.SimEventFoundationChange(builderSim, BuildingId);
		}

        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);

            writer.Write(cVersion);

            writer.Write7BitEncodedInt32(BuildingId);
        }

        public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);

            ushort dataVersion = reader.ReadVersion(cVersion);

            if (dataVersion >= 1)
            {
                BuildingId = reader.Read7BitEncodedInt32();
            }
        }
    }

    /// <summary>
    /// Hands a building's card back through RTSBuilderSim.ReturnBuildingCard. Here it only checks
    /// that the building exists.
    /// </summary>
    public sealed class ReturnBuildingCardCommand : UserCommand
    {
        private const ushort cVersion = 1;

        public int BuildingId = -1;

        public ReturnBuildingCardCommand() { }

        public ReturnBuildingCardCommand(int buildingId)
        {
            BuildingId = buildingId;
        }

        public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
        {
            bool result = true;

            RTSBuilderSim builderSim = sim as RTSBuilderSim;

            if (builderSim == null)
            {
                errors.ConditionallyAdd("Incorrect simulation type.");

                result = false;
            }
            else if (builderSim.InstanceTable.GetBuildingByInstanceID(BuildingId) == null)
            {
                errors.ConditionallyAdd("Failed getting building by id.");

                result = false;
            }

            return result;
        }

        protected override void Execute(RTSSimulation sim)
        {
            RTSBuilderSim builderSim = sim as RTSBuilderSim;

            if (builderSim == null)
            {
                BFDebug.Assert("builderSim == null");

                return;
            }

            // The building's existence is checked again at execution time. A missing building only
            // raises an assert and returns, with no change.
            if (builderSim.InstanceTable.GetBuildingByInstanceID(BuildingId) == null)
            {
                BFDebug.Assert("building == null");

                return;
            }

            builderSim.ReturnBuildingCard(BuildingId);
        }

        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);

            writer.Write(cVersion);

            // Written as a fixed-width Int32, unlike the 7-bit ids in the foundation commands, and
            // Load matches it with ReadInt32.
            writer.Write(BuildingId);
        }

        public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);

            ushort dataVersion = reader.ReadVersion(cVersion);

            if (dataVersion >= 1)
            {
                BuildingId = reader.ReadInt32();
            }
        }
    }

    #endregion forge commands
}
