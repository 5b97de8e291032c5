using EVVONEX.Core;
using EVVONEX.Core.Serialization;
using System.Collections.Generic;
using System.IO;
using EVVONEX.PELMEVEL.RTS.ProtoData;
namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Command that toggles the favorite flag of a card in the player's inventory
    /// </summary>
    public sealed class FavoriteCardCommand : UserCommand
    {
        public FavoriteCardCommand () : base ()
		{

		}
		public FavoriteCardCommand (int cardId) : base ()
		{
			mCardId = cardId;
		}
		/// <summary>
		/// -1 means no card; RequirementsMet rejects ids the card manager cannot resolve.
		/// </summary>
		private int mCardId = -1;
        public int CardId
        {
            get { return mCardId; }
            // Changing the card clears the cost, which stays null because nothing here sets it.
            set {mCardId = value; mCosts = null;}
        }

        private Cost[] mCosts;

		/// <summary>
		/// Test to see if the command is die to be executed.
		/// </summary>
		/// <param name="sim">The simulation we're going to execute against</param>
		/// <returns>true if the command should be executed, otherwise false</returns>
		public override bool RequirementsMet (RTSSimulation sim, List<string> errors = null)
		{
            bool success = true;

			RTSBuilderSim builderSim = sim as RTSBuilderSim;


			if (builderSim == null)
            {
                errors.ConditionallyAdd("Incorrect simulation type.", true);
                success = false;
			}
			else if (builderSim.CardManager.GetInstance(mCardId) == null)
			{
                errors.ConditionallyAdd("Invalid card id.", true);
                success = false;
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
            return mCosts;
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
			// The check is repeated here because Execute can run with state that changed after
			// validation.
			if (builderSim.CardManager.GetInstance(mCardId) == null)
			{
				BFDebug.Assert("Failed to get card");
				return;
			}

			RTSCardInstanceData card = builderSim.CardManager.GetInstance(mCardId);
			// This is a toggle, so running the command twice restores the flag.
			card.Favorited = !card.Favorited;	
		}

        /// <summary>
        /// Serialize the command data.
        /// </summary>
        /// <param name="registry">The registry for serializing enums</param>
        /// <param name="writer">The binary writer to write the data into</param>
        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);
            writer.Write(cVersion);
            // Written as a fixed 4-byte int, read back by ReadInt32; this differs from the 7-bit
            // encoding in the other commands.
            writer.Write(mCardId);
        }

        /// <summary>
        /// Deserialize the command data
        /// </summary>
        /// <param name="registry">The registry for deserializing enums</param>
        /// <param name="reader">The binary reader to read the command data from</param>
        public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);

            ushort version = reader.ReadVersion(cVersion);
            if (version >= 1)
            {
                mCardId = reader.ReadInt32();
            }
        }

		private const ushort cVersion = 1;
    }
}
