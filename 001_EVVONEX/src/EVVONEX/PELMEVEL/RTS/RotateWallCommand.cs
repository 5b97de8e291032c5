using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using EVVONEX.Core;
using EVVONEX.Core.Math;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Serialization;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Command to rotate a set of wall segments about their center.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public sealed class RotateWallCommand : UserCommand
    {
        private const bool EditorMoveAllowed = false;
        /// <summary>
        /// Serialization version, must be incremented when fields are added or removed.
        /// </summary>
        private new const ushort cVersion = 1;

        #region Fields

        /// <summary>
        /// The sim ids of the wall segments to move.
        /// </summary>
        public List<int> WallSegmentSimIDs;

        /// <summary>
        /// Is an editor move, not a player move
        /// </summary>
        public bool EditorMove;
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        public RotateWallCommand()
            : base()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="wallSegments">The sim ids of the wall segments to move.</param>
        public RotateWallCommand(List<int> wallSegments, bool editorMove = false)
            : base()
        {
            WallSegmentSimIDs = wallSegments;
            EditorMove = editorMove;
        }
        #endregion
        #region Implementation of the RTSMultiplayerCommand class
        /// <summary>
        /// Returns true if the simulation is currently able to execute the command.
        /// </summary>
        /// <param name="sim"> The simulation this command is to be run on. </param>
        /// <param name="errors"> Gathers the statuses indicating why requirements were not met. </param>
        /// <returns></returns>
        public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
        {
            RTSBuilderSim builderSim = sim as RTSBuilderSim;
            foreach (int simID in WallSegmentSimIDs)
            {
                if (builderSim == null)
                {
                    errors.ConditionallyAdd("Incorrect simulation type.");
                    return false;
                }
                else
                {
                    // Check the wall exists and that it is movable.
                    RTSBuilderObject building = builderSim.InstanceTable.GetBuildingByInstanceID(simID);
                    if (building == null)
                    {
                        errors.ConditionallyAdd("Failed getting wall by id (" + simID + ").");
                        return false;
                    }
                    else if (!building.ProtoBuilding.Movable)
                    {
                        errors.ConditionallyAdd("Wall is not movable (why?).");
                        return false;
                    }
                }
            }

            FVector2 min = new FVector2(FixedPointNumber.MaxValue, FixedPointNumber.MaxValue);
            FVector2 max = new FVector2(FixedPointNumber.MinValue, FixedPointNumber.MinValue);
            foreach (int simID in WallSegmentSimIDs)
            {
                RTSBuilderObject building = builderSim.InstanceTable.GetBuildingByInstanceID(simID);
                if (building != null)
                {
                    FVector2 pos = building.Position;
                    if (pos.x < min.x) min.x = pos.x;
                    if (pos.y < min.y) min.y = pos.y;
                    if (pos.x > max.x) max.x = pos.x;
                    if (pos.y > max.y) max.y = pos.y;
                }
            }
            FVector2 midpoint = ((max + min) * FixedPointNumber.OneHalf);
            midpoint.x = FixedPointNumber.Create(midpoint.x.ToInt() - (midpoint.x.ToInt() & 1));
            midpoint.y = FixedPointNumber.Create(midpoint.y.ToInt() - (midpoint.y.ToInt() & 1));
            var selectedWalls = new HashSet<int>();
            foreach (int simID in WallSegmentSimIDs)
            {
                selectedWalls.Add(simID);
            }
            foreach (int simID in WallSegmentSimIDs)
            {
                RTSBuilderObject building = builderSim.InstanceTable.GetBuildingByInstanceID(simID);
                if (building != null)
                {
                    var newYInt = building.Position.y - midpoint.y + midpoint.x;
                    var newXInt = building.Position.x - midpoint.x + midpoint.y;
                    var rotatedPos = new FVector2(newYInt, newXInt);
                    var objects = builderSim.Grid.GetObjectInCellsFromFootprint(rotatedPos.ToVec2i16().x, rotatedPos.ToVec2i16().y, building.ProtoBuilding.Footprint.ToFVector2(), null);
                    foreach (var obj in objects)
                    {
                        if (!selectedWalls.Contains(obj.InstanceID))
                        {
                            return false;
                        }
                    }
                    BitSet bitSet = null;
                    builderSim.Map.SetupBuildingPlacementCells(building.ProtoBuilding, ref bitSet);
                    if (bitSet.Cardinality > 0 &&
                        !builderSim.Map.TestCellsFullyIntersect(rotatedPos.ToVec2i16(), building.ProtoUnit.Footprint, bitSet))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Applies this command against the provided simulation.
        /// </summary>
        /// <param name="sim"> The simulation this command is to be run on. </param>
        protected override void Execute(RTSSimulation sim)
        {
            RTSBuilderSim builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                // sim is null, flag an error
                BFDebug.Assert("builderSim == null");
                return;
            }

            FVector2 min = new FVector2(FixedPointNumber.MaxValue, FixedPointNumber.MaxValue);
            FVector2 max = new FVector2(FixedPointNumber.MinValue, FixedPointNumber.MinValue);
            foreach (int simID in WallSegmentSimIDs)
            {
                RTSBuilderObject building = builderSim.InstanceTable.GetBuildingByInstanceID(simID);
                if (building != null)
                {
                    FVector2 pos = building.Position;
                    if (pos.x < min.x) min.x = pos.x;
                    if (pos.y < min.y) min.y = pos.y;
                    if (pos.x > max.x) max.x = pos.x;
                    if (pos.y > max.y) max.y = pos.y;
                    builderSim.Grid.Remove(building);
                }
            }
            FVector2 midpoint = ((max + min) * FixedPointNumber.OneHalf);
            midpoint.x = FixedPointNumber.Create(midpoint.x.ToInt() - (midpoint.x.ToInt() & 1));
            midpoint.y = FixedPointNumber.Create(midpoint.y.ToInt() - (midpoint.y.ToInt() & 1));
            foreach (int simID in WallSegmentSimIDs)
            {
                RTSBuilderObject building = builderSim.InstanceTable.GetBuildingByInstanceID(simID);
                if (building != null)
                {
                    var newYInt = building.Position.y - midpoint.y + midpoint.x;
                    var newXInt = building.Position.x - midpoint.x + midpoint.y;
                    building.Position = new FVector2(newYInt, newXInt);
                    builderSim.Grid.Add(building);
                    RTSBuilderEvents.SimEventMove(builderSim, building.InstanceID, building.Proto.Id);
                    builderSim.QuestManager.OnEventFired(new EventDescription("buildingMove", string.Empty, string.Empty, string.Empty));
                }
            }
        }

        /// <summary>
        /// Serializes all member data to the supplied writer.
        /// </summary>
        /// <param name="writer"> Serialization writer to store this command to. </param>
        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);
            writer.Write(cVersion);
            registry.WriteList<int>(writer, WallSegmentSimIDs);
            writer.Write(EditorMove);
        }

        /// <summary>
        /// Deserializes all data from the supplied reader and restores it to this instance.
        /// </summary>
        /// <param name="reader"> Serialization reader to restore this command from. </param>
        public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);
            ushort version = reader.ReadVersion(cVersion);
            if (version >= 1)
            {
                WallSegmentSimIDs = registry.ReadList<int>(reader);
                EditorMove = reader.ReadBoolean();
            }

        }

        #endregion
    }
}
