using System.Collections.Generic;
using System.IO;

using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Core;
using EVVONEX.Core.Serialization;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Command that sets the card the player shares with friends
    /// </summary>
    public sealed class SetSharedCardCommand : UserCommand
	{
		private const ushort cVersion = 3;

		/// <summary>
		/// -1 clears the shared card.
		/// </summary>
		public int InventoryIdx = -1;

        public SetSharedCardCommand () : base ()
		{
		}

		public SetSharedCardCommand (RTSCardInstanceData cardInstance) : base ()
		{
			InventoryIdx = cardInstance.mInventoryIdx;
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
			
			if (builderSim == null)
            {
                errors.ConditionallyAdd("Incorrect simulation type.", true);
                return false;
			}
			
			// An unknown index passes validation; Execute then clears the share instead.
			if (InventoryIdx != -1)
			{
				RTSCardInstanceData cardInstance = builderSim.CardManager.GetInstance(InventoryIdx);
                if (cardInstance != null)
				{
					// Building, consumable, flare and pinned god cards cannot be shared.
					if (cardInstance.Proto.TagBits[ProtoCard.ProtoCardTagBits.Is_Building])
					{
                        errors.ConditionallyAdd("Cannot share building cards", true);
                        return false;
					}
					else if (cardInstance.Proto.IsDisposable)
					{
                        errors.ConditionallyAdd("Cannot share consumable card", true);
                        return false;
					}
					else if (cardInstance.Proto.IsFlareCard)
					{
                        errors.ConditionallyAdd("Cannot share flare card", true);
                        return false;
					}
					else if (cardInstance.Proto.IsPinnedGodCard)
                    {
                        errors.ConditionallyAdd("Cannot share God Signature Ability", true);
                        return false;
                    }
				}
			}

            return success;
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
			
			// An index that no longer resolves, -1 included, becomes -1.
			if (builderSim.CardManager.GetInstance(InventoryIdx) == null)
			{
				builderSim.SharedCardIndex = -1;
			}
			else
			{
				builderSim.SharedCardIndex = InventoryIdx;
			}

            // Publishes the change so friends see the new shared card.
            builderSim.PublishSocialState();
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
			writer.Write7BitEncodedInt32(InventoryIdx);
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
			// Streams older than version 3 keep InventoryIdx at -1, which clears the share.
			if (version >= 3)
			{
				InventoryIdx = reader.Read7BitEncodedInt32();
			}	
		}
	}
}
