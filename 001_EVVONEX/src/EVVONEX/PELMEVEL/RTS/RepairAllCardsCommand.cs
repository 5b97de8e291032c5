using EVVONEX.Core;
using EVVONEX.Core.Serialization;
using System.Collections.Generic;
using System.IO;
using EVVONEX.PELMEVEL.RTS.ProtoData;
namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Command that repairs every card in the player's inventory
    /// </summary>
    public sealed class RepairAllCardsCommand : UserCommand
    {
        public const string cErrorCardSocketedInBuilding = "Card currently socketed in building";
        /// <summary>
        /// This command carries no data; it repairs everything in the inventory.
        /// </summary>
        public RepairAllCardsCommand () : base ()
		{
		}

		/// <summary>
		/// Test to see if the command is die to be executed.
		/// </summary>
		/// <param name="sim">The simulation we're going to execute against</param>
		/// <returns>true if the command should be executed, otherwise false</returns>
		public override bool RequirementsMet (RTSSimulation sim, List<string> errors = null)
		{
            bool success = true;

			RTSBuilderSim builderSim = sim as RTSBuilderSim;
			

			// Only the simulation type is checked, so an empty inventory still passes and the
			// command does nothing.
			if (builderSim == null) {
                errors.ConditionallyAdd("Incorrect simulation type.", true);
                success = false;
			}
			else
			{
			}
			
            return success;
		}

		/// <summary>
		/// Gets the costs associated with executing the command.  This cost needs to be applied in execute.
        /// The cost value can be null
		/// </summary>
		/// <param name="sim">The simulation to test it against</param>
		/// <returns>The cost of the command</returns>
		public override Cost[] GetCosts(RTSSimulation sim)
		{
            // Repair here has no cost.
            return null;
		}

		/// <summary>
		/// Validates against requirements and assesses cost and produces the events 
		/// that will get consumed by the RTSBuilderObjects in response to the action.
		/// </summary>
		/// <param name="sim">The simulation to execute the command against</param>
		protected override void Execute (RTSSimulation sim)
		{
			RTSBuilderSim builderSim = sim as RTSBuilderSim;
			
			if (builderSim == null) {
				BFDebug.Assert("builderSim == null");
				return;
			}
        
            // Every inventory card gets RepairCard, whatever state it is in.
            foreach (var cardInstance in builderSim.CardManager.CardInventory)
            {
                cardInstance.Value.RepairCard();
            }
		}

        /// <summary>
        /// Serialize the command data.
        /// </summary>
        /// <param name="registry">The registry for serialzing enums</param>
        /// <param name="writer">The binary writer to write the data into</param>
        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);
            writer.Write(cVersion);
        }

        /// <summary>
        /// Deserialize the command data
        /// </summary>
        /// <param name="registry">The registry for deserialzing enums</param>
        /// <param name="reader">The binary reader to read the command data from</param>
        public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);

            // The version is read to move past the header; there is no payload after it.
            ushort version = reader.ReadVersion(cVersion);

        }

		private const ushort cVersion = 1;
    }
}
