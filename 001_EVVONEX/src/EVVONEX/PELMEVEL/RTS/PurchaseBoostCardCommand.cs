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
    /// Command that buys a boost card from the shop and activates it,
    /// replacing any boost that is currently active
    /// </summary>
    public sealed class PurchaseBoostCardCommand : UserCommand
    {
		public PurchaseBoostCardCommand () : base ()
		{
		}
		/// <summary>
		/// The proto id names a shop item in the boost category, not a card already in the
		/// inventory.
		/// </summary>
		public PurchaseBoostCardCommand (ProtoId cardId) : base ()
		{
			mBoostCardId = cardId;
		}
		private ProtoId mBoostCardId;

		/// <summary>
		/// The flag goes into BuilderResourceCost and is serialized, so replay charges the same
		/// way.
		/// </summary>
		public bool UseGems = false;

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
                // The card must be on sale at the player's current level; the price is looked up
                // again in GetCosts.
                List<ProtoShopItem> shopItems = ProtoShopItem.GetShopItems(ProtoShopCategory.BoostCategory.Proto as ProtoShopCategory, builderSim.GetPlayerLevel(), builderSim);
                bool itemFound = false;
                for (int i = 0; i < shopItems.Count; i++)
                {
                    if (shopItems[i].ProtoId.Equals(mBoostCardId))
                    {
                        itemFound = true;
                    }
                }
                if (!itemFound)
                {
                    errors.ConditionallyAdd("This is not a valid favor to buy at this player rank", true);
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
            RTSBuilderSim builderSim = sim as RTSBuilderSim;
            
			List<ProtoShopItem> shopItems = ProtoShopItem.GetShopItems(ProtoShopCategory.BoostCategory.Proto as ProtoShopCategory, builderSim.GetPlayerLevel(), builderSim);
			
			for (int i = 0; i < shopItems.Count; i++)
			{
				if (shopItems[i].ProtoId.Equals(mBoostCardId))
				{
					// Uses the first matching shop item's resource and amount; if none match,
					// mCosts, which is never set here, is returned.
					return new Cost[] { new BuilderResourceCost(shopItems[i].CostResource.ResourceType, shopItems[i].CostAmount, UseGems) };
				}
			}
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
			
            // A new card instance is created and added, so a purchased boost exists in the
            // inventory like a socketed one.
            RTSCardInstanceData boostCard = new RTSCardInstanceData(mBoostCardId);
            builderSim.CardManager.AddCardInstance(boostCard);
			
			// The inventory index is read after AddCardInstance, which is where it gets assigned.
			int inventoryIdx = boostCard.mInventoryIdx;
			
			ProtoEconomicBoost protoBoost = boostCard.GetAssociatedProtoBoost();
						
			if (builderSim.BoostCard != -1)
			{
				builderSim.RemoveCommand(builderSim.BoostCardConsumeCommand);
				builderSim.CardManager.DeleteCardInstance(builderSim.BoostCard, RTSCardManager.DeleteMode.Destroy);
			}
			
			builderSim.BoostCard = inventoryIdx;
			
			
			foreach (var instance in builderSim.InstanceTable)
			{
				if (instance.Value.ProtoBuilding.IsProducer)
				{
					if (protoBoost.ResourcesToAffect.Contains(instance.Value.ProtoBuilding.ProductionResource) || protoBoost.ResourcesToAffect.Contains(RTSResource.cActionPoints))
					{
						RTSBuilderObject building = instance.Value as RTSBuilderObject;
						building.CreateNewProductionTask(building.ProductionCapacity - building.CurrentProduction);
					}
				}
			}
						
			DateTime endTime = builderSim.Now.AddSeconds(protoBoost.Duration.ToDouble());
            // The expiry command is removed again even when no boost was active before.
            if (builderSim.BoostCardConsumeCommand != null)
            {
                builderSim.RemoveCommand(builderSim.BoostCardConsumeCommand);
            }
			builderSim.BoostCardConsumeCommand = new ConsumeBoostCardCommand(endTime);
			builderSim.QueueCommand(builderSim.BoostCardConsumeCommand, false);


            //LogBFE
            Cost[] costs = GetCosts(builderSim);
            FixedPointNumber amount = FixedPointNumber.Zero;
            foreach (var cost in costs)
            {
                BuilderResourceCost builderCost = cost as BuilderResourceCost;
                if (builderCost != null)
                {
                    amount = builderCost.Amount;
                }
            }
            EVVONEX.Stats.StatsTracking.LogBFEBoostAdd(boostCard, amount);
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
            writer.Write(mBoostCardId);
            writer.Write(UseGems);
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
                mBoostCardId = reader.Read<ProtoId>();
                UseGems = reader.ReadBoolean();
            }
        }

		private const ushort cVersion = 1;
    }
}
