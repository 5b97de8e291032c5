using System;
using EVVONEX.Core;
using EVVONEX.Core.Serialization;
using System.Collections.Generic;
using System.IO;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Core.Math;
using EVVONEX.Core.Time;
namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Command that activates a boost card from the player's inventory,
    /// replacing any boost that is currently active
    /// </summary>
    public sealed class SocketBoostCardCommand : UserCommand
    {
        public SocketBoostCardCommand () : base ()
		{

		}
		public SocketBoostCardCommand (int cardId) : base ()
		{
			mCardId = cardId;
		}
		/// <summary>
		/// -1 means no card was chosen; RequirementsMet rejects it unless the card manager resolves
		/// it.
		/// </summary>
		private int mCardId = -1;
        public int CardId
        {
            get { return mCardId; }
            set {mCardId = value; }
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
			

			if (builderSim == null) {
                errors.ConditionallyAdd("Incorrect simulation type.", true);
                success = false;
			}
			else
			{
			    RTSCardInstanceData cardInstance = builderSim.CardManager.GetInstance(mCardId);
				
				if (cardInstance == null)
				{
                    errors.ConditionallyAdd("Invalid card id.", true);
                    success = false;
				}
				else if (!cardInstance.Proto.IsBoostCard)
				{
					errors.ConditionallyAdd("Not a Boost Card", true);
					success = false;
				}				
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
			if (builderSim.CardManager.GetInstance(mCardId) == null)
			{
				BFDebug.Assert("Failed to get card");
				return;
			}
			RTSCardInstanceData boostCard = builderSim.CardManager.GetInstance(mCardId);
			// The card that is already the active boost changes nothing; its expiry stands.
			if (builderSim.BoostCard == mCardId)
				return;
			ProtoEconomicBoost protoBoost = boostCard.GetAssociatedProtoBoost();
						
			// -1 means no boost is active; otherwise the running boost's expiry command is removed
			// and its card destroyed before the new one replaces it.
			if (builderSim.BoostCard != -1)
			{
				builderSim.RemoveCommand(builderSim.BoostCardConsumeCommand);
				builderSim.CardManager.DeleteCardInstance(builderSim.BoostCard, RTSCardManager.DeleteMode.Destroy);
			}
			
			// The socketed card stays in the inventory and its id becomes the active boost.
			builderSim.BoostCard = CardId;
			
			
			foreach (var instance in builderSim.InstanceTable)
			{
				if (instance.Value.ProtoBuilding.IsProducer)
				{
					// A boost affecting action points restarts production in every producer;
					// otherwise only producers of the affected resources restart.
					if (protoBoost.ResourcesToAffect.Contains(instance.Value.ProtoBuilding.ProductionResource) || protoBoost.ResourcesToAffect.Contains(RTSResource.cActionPoints))
					{
						RTSBuilderObject building = instance.Value as RTSBuilderObject;
						// The new task covers the space still free, for example capacity 100 with
						// 40 produced gives a task of 60.
						building.CreateNewProductionTask(building.ProductionCapacity - building.CurrentProduction);
					}
				}
			}
						
			// Expiry runs a duration after the sim's current time, e.g. 3600 seconds gives now
			// plus one hour.
			DateTime endTime = builderSim.Now.AddSeconds(protoBoost.Duration.ToDouble());
			builderSim.BoostCardConsumeCommand = new ConsumeBoostCardCommand(endTime);
			builderSim.QueueCommand(builderSim.BoostCardConsumeCommand, false);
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
            writer.Write7BitEncodedInt32(mCardId);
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
                mCardId = reader.Read7BitEncodedInt32();
            }
        }

		private const ushort cVersion = 1;
    }
}
