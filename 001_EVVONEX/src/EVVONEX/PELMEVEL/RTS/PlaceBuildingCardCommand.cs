using System.Collections.Generic;
using System.IO;
using EVVONEX.Core;
using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Command to place a building at a specific world coordinate position.
    /// </summary>
    public sealed class PlaceBuildingCardCommand : UserCommand
    {
        /// <summary>
        /// Serialization version, must be incremented when fields are added or removed.
        /// </summary>
        private new const ushort cVersion = 1;

        #region Fields

        /// <summary>
        /// The card id of the building to place.
        /// </summary>
        public int CardId = -1;

        /// <summary>
        /// The center world position to place the building at.
        /// </summary>
        public FVector2 Location;

        /// <summary>
        /// Select the building after it is placed.
        /// </summary>
        public bool SelectAfterPlacement;
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        public PlaceBuildingCardCommand()
            : base()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public PlaceBuildingCardCommand(int cardId, FVector2 location, bool selectAfterPlacement)
            : base()
        {
            CardId = cardId;
            Location = location;
            SelectAfterPlacement = selectAfterPlacement;
        }
        #endregion
        #region Implementation of the RTSMultiplayerCommand class
        /// <summary>
        /// Returns true if the simulation is currently able to execute the command.
        /// </summary>
        /// <param name="sim"> The simulation this command is to be run on. </param>
        /// <param name="errors"> Gathers the statuses indicating why requirements were not met. </param>
        /// <returns> True if this command meets its requirements. </returns>
        public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
        {
            bool result = true;
            RTSBuilderSim builderSim = sim as RTSBuilderSim;
            if (builderSim == null)
            {
                errors.ConditionallyAdd("Incorrect simulation type.");
                result = false;
            }
            else if (!builderSim.CardManager.CardInventory.ContainsKey(CardId))
            {
                errors.ConditionallyAdd("Invalid Card Id.");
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

            builderSim.PlaceBuildingCard(CardId, false, Location, true, SelectAfterPlacement);
        }

        /// <summary>
        /// Serializes all member data to the supplied writer.
        /// </summary>
        /// <param name="writer"> Serialization writer to store this command to. </param>
        public override void Save(SerializationTypeRegistry registry, System.IO.BinaryWriter writer)
        {
            base.Save(registry, writer);

            writer.Write(cVersion);
            writer.Write(CardId);
            writer.Write(Location);
            writer.Write(SelectAfterPlacement);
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
                CardId = reader.ReadInt32();
                Location = reader.Read(default(FVector2));
            }
            if (version >= 1)
            {
                SelectAfterPlacement = reader.ReadBoolean();
            }
        }

        #endregion
    }
}
