using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using EVVONEX.Core;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Command to move a building to an unoccupied location on the grid.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public sealed class MoveBuildingCommand : UserCommand
    {
        private const bool EditorMoveAllowed = false;
        /// <summary>
        /// Serialization version, must be incremented when fields are added or removed.
        /// </summary>
        private new const ushort cVersion = 1;

        #region Fields
        /// <summary>
        /// The instance id of the building to move.
        /// </summary>
        public int BuildingId = -1;

        /// <summary>
        /// The location to place the building.
        /// </summary>
        public FVector2 Location;

        /// <summary>
        /// Is an editor move, not a player move
        /// </summary>
        public bool EditorMove;
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        public MoveBuildingCommand()
            : base()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="buildingId">The instance id of the building to move.</param>
        /// <param name="location">The location to move the building to.</param>
        public MoveBuildingCommand(int buildingId, FVector2 location, bool editorMove = false)
            : base()
        {
            BuildingId = buildingId;
            Location = location;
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
            bool result = true;

            RTSBuilderSim builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                errors.ConditionallyAdd("Incorrect simulation type.");
                result = false;
            }
            else
            {
                // Check the building exists, that it is movable and that its new location is free.
                RTSBuilderObject building = builderSim.InstanceTable.GetBuildingByInstanceID(BuildingId);
                if (building == null)
                {
                    errors.ConditionallyAdd("Failed getting building by id (" + BuildingId + ").");
                    result = false;
                }
                else if (!building.ProtoBuilding.Movable)
                {
                    errors.ConditionallyAdd("Building is not movable.");
                    result = false;
                }
                else if (!builderSim.Map.IsCellInGrid(Location.ToVec2i16()) || !builderSim.Map.IsCellInGrid(Location.ToVec2i16() + building.ProtoBuilding.Footprint - Vec2i16.One))
                {
                    errors.ConditionallyAdd("Location is off the grid.");
                    result = false;
                }
                else if (builderSim.Grid.GetObjectInCellsFromFootprint(Location.ToVec2i16(), building.ProtoBuilding.Footprint.ToFVector2(), null, building).Count > 0)
                {
                    errors.ConditionallyAdd("Location is occupied.");
                    result = false;
                }
            }

            return result;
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

            RTSBuilderObject building = builderSim.InstanceTable.GetBuildingByInstanceID(BuildingId);
            if (building == null)
            {
                BFDebug.Assert("building == null");
                return;
            }

            if (!building.ProtoBuilding.Movable)
            {
                BFDebug.Assert("building.ProtoBuilding.Movable == false");
                return;
            }

            builderSim.Grid.Remove(building);
            building.Position = Location;
            builderSim.Grid.Add(building);

            RTSBuilderEvents.SimEventMove(builderSim, building.InstanceID, building.Proto.Id);
            builderSim.QuestManager.OnEventFired(new EventDescription("buildingMove", string.Empty, string.Empty, string.Empty));
        }

        /// <summary>
        /// Serializes all member data to the supplied writer.
        /// </summary>
        /// <param name="writer"> Serialization writer to store this command to. </param>
        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);
            writer.Write(cVersion);
            writer.Write(BuildingId);
            writer.Write(Location);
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
                BuildingId = reader.ReadInt32();
                Location = reader.Read(default(FVector2));
                EditorMove = reader.ReadBoolean();
            }
        }

        #endregion
    }
}
