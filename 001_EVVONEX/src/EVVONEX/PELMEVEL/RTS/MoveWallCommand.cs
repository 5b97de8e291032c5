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
    /// Command to move a set of wall segments by an offset on the grid.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public sealed class MoveWallCommand : UserCommand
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
        /// The offset to move the walls.
        /// </summary>
        public Vec2i16 Offset;

        /// <summary>
        /// Is an editor move, not a player move
        /// </summary>
        public bool EditorMove;
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        public MoveWallCommand()
            : base()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="wallSegments">The sim ids of the wall segments to move.</param>
        /// <param name="offset">The offset to move the walls.</param>
        public MoveWallCommand(List<int> wallSegments, Vec2i16 offset, bool editorMove = false)
            : base()
        {
            WallSegmentSimIDs = wallSegments;
            Offset = offset;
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
            foreach (int simID in WallSegmentSimIDs)
            {
                if (builderSim == null)
                {
                    errors.ConditionallyAdd("Incorrect simulation type.");
                    result = false;
                }
                else
                {
                    // Check the wall exists and that it is movable.
                    RTSBuilderObject building = builderSim.InstanceTable.GetBuildingByInstanceID(simID);
                    if (building == null)
                    {
                        errors.ConditionallyAdd("Failed getting wall by id (" + simID + ").");
                        result = false;
                    }
                    else if (!building.ProtoBuilding.Movable)
                    {
                        errors.ConditionallyAdd("Wall is not movable (why?).");
                        result = false;
                    }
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

            FVector2 offset = Offset.ToFVector2();
            foreach (int simID in WallSegmentSimIDs)
            {
                RTSBuilderObject building = builderSim.InstanceTable.GetBuildingByInstanceID(simID);
                if (building != null)
                {
                    builderSim.Grid.Remove(building);
                }
            }
            foreach (int simID in WallSegmentSimIDs)
            {
                RTSBuilderObject building = builderSim.InstanceTable.GetBuildingByInstanceID(simID);
                if (building != null)
                {
                    building.Position += offset;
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
            writer.Write(Offset);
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
                Offset = reader.Read(default(Vec2i16));
                EditorMove = reader.ReadBoolean();
            }
        }

        #endregion
    }
}
