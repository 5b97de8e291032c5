using System.Collections.Generic;
using System.IO;
using EVVONEX.Core;
using EVVONEX.Core.Serialization;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Command to rotate a building to an unoccupied location on the grid.
    /// </summary>
    public sealed class RotateBuildingCommand : UserCommand
    {
        /// <summary>
        /// Serialization version, must be incremented when fields are added or removed.
        /// </summary>
        private new const ushort cVersion = 1;

        #region Fields

        /// <summary>
        /// The instance id of the unit (Location set on ProtoUnit).
        /// </summary>
        public int InstanceID = -1;
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        public RotateBuildingCommand()
            : base()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="instanceID">The id of the building to rotate.</param>
        public RotateBuildingCommand(int instanceID)
            : base()
        {
            InstanceID = instanceID;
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
            RTSSimObject obj = null;
            if (builderSim == null)
            {
                errors.ConditionallyAdd("Incorrect simulation type.");
                result = false;
            }
            else if ((obj = builderSim.InstanceTable.GetSimObjectByInstanceID(InstanceID)) == null)
            {
                errors.ConditionallyAdd("Invalid Building Id.");
                result = false;
            }
            else if (!obj.ProtoBuilding.Rotatable)
            {
                errors.ConditionallyAdd("building can't be rotated");
                result = false;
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

            RTSBuilderObject building = builderSim.InstanceTable.GetBuildingByInstanceID(InstanceID);
            if (building == null)
            {
                BFDebug.Assert("building == null");
                return;
            }

            switch (building.Rotation)
            {
            case BuildingRotation.None:
                building.SetRotation(BuildingRotation.Rotated);
                break;
            case BuildingRotation.Rotated:
                building.SetRotation(BuildingRotation.None);
                break;
            default:
                BFDebug.Assert("Unknown rotation on {0}: {1}", building, building.Rotation);
                return;
            }

            RTSBuilderEvents.SimEventBuildingRotated(builderSim, InstanceID);
            builderSim.QuestManager.OnEventFired(new EventDescription("buildingRotate", string.Empty, string.Empty, string.Empty));
        }

        /// <summary>
        /// Serializes all member data to the supplied writer.
        /// </summary>
        /// <param name="writer"> Serialization writer to store this command to. </param>
        public override void Save(SerializationTypeRegistry registry, System.IO.BinaryWriter writer)
        {
            base.Save(registry, writer);

            writer.Write(cVersion);
            writer.Write7BitEncodedInt32(InstanceID);
        }

        /// <summary>
        /// Deserializes all data from the supplied reader and restores it to this instance.
        /// </summary>
        /// <param name="reader"> Serialization reader to restore this command from. </param>
        public override void Load(SerializationTypeRegistry registry, System.IO.BinaryReader reader)
        {
            base.Load(registry, reader);
            ushort version = reader.ReadVersion(cVersion);
            if (version >= 1)
            {
                InstanceID = reader.Read7BitEncodedInt32();
            }
        }

        #endregion
    }
}
