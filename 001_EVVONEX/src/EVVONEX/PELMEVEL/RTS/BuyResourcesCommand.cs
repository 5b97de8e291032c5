/*
 * Defines a user command that buys an amount of gold, wood, food or keys with gems.
 * RequirementsMet limits the resource to those four and requires an amount above zero. GetCosts
 * works out a single gem cost and caches it in mCosts, and Execute adds Amount of the resource to
 * the simulation. Resource and Amount are set only by the second constructor or by Load.
 */
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core;
using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Stats;

namespace EVVONEX.PELMEVEL.RTS
{
	public sealed class BuyResourcesCommand : UserCommand
	{
		#region Constructor
		public BuyResourcesCommand()
		{

		}

		public BuyResourcesCommand(RTSResource resource, FixedPointNumber amount)
		{
			Resource = resource;
			Amount = amount;
		}
		#endregion
			
		#region Simulation Methods

		public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
		{
            RTSBuilderSim builderSim = sim as RTSBuilderSim;

			if (builderSim == null)
			{
				BFDebug.Assert("Incorrect simulation type.");
				return false;
			}

			if (Resource != RTSResource.gold && Resource != RTSResource.wood && Resource != RTSResource.food && Resource != RTSResource.keys)
			{
				errors.ConditionallyAdd("Resource cannot be purchased.");
				return false;
			}

			if (Amount <= FixedPointNumber.Create(0))
			{
				errors.ConditionallyAdd("Invalid resource amount.");
				return false;
			}

			return true;
		}

      

        public override Cost[] GetCosts(RTSSimulation sim)
        {
            // The cost is computed on the first call and reused afterwards, so later changes in
            // the simulation's rates don't reprice an existing command.
            if (mCosts == null)
            {
                int cost = 0;
                if (Resource == RTSResource.gold || Resource == RTSResource.wood)
                {
                    // Wood uses the gold pricing. ToInt cuts the fixed-point result to an integer,
                    // so the charge is a whole number of gems.
                    cost = (sim as RTSBuilderSim).GetPremiumCostForGold(Amount).ToInt();
                }
                else if (Resource == RTSResource.food)
                {
                    // Food costs a flat price from the food_refill_cost property bag, whatever
                    // Amount is; the cost key falls back to 1 when absent.
                    ProtoPropertyBag prop = RTSData.LoadedData.GetProtoObject<ProtoPropertyBag>("food_refill_cost");
                    cost = prop.GetInt("cost", 1);
                }
				else if (Resource == RTSResource.keys)
                {
					cost = (sim as RTSBuilderSim).GetPremiumCostForKeys(Amount).ToInt();
                }
				
                // A resource outside the four purchasable ones leaves cost at 0, which gives a
                // zero-gem cost entry.
                FixedPointNumber amt = FixedPointNumber.Create(cost);
                mCosts = new Cost[] { new BuilderResourceCost(RTSResource.gems,  amt) };

            }

            return mCosts;
        }

		protected override void Execute(RTSSimulation sim)
		{
			RTSBuilderSim builderSim = sim as RTSBuilderSim;

			if (builderSim == null)
			{
				BFDebug.Assert("builderSim == null");
				return;
			}

            // Only food is added with the third AddResource argument set to true, which matches
            // the food branch of PurchaseShopItemCommand.
            if (Resource == RTSResource.food)
            {
                builderSim.AddResource(Resource, Amount, true);                
            }
            else
            {
                builderSim.AddResource(Resource, Amount);
            }

            StatsTracking.BumpEventID();
            foreach (Cost cost in mCosts)
            {
                BuilderResourceCost bRCost = cost as BuilderResourceCost;
                if (bRCost != null && bRCost.Resource == RTSResource.gems)
                {
                }
            }
		}
		#endregion

		#region Serialization
		public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
		{
			base.Save(registry, writer);
			writer.Write(cVersion);
            writer.Write((int)Resource);
			writer.Write(Amount);
		}

		public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
		{
			base.Load(registry, reader);
			ushort version = reader.ReadVersion(cVersion);

            if (version >= 1)
            {
                Resource = (RTSResource)reader.ReadInt32();
                Amount = reader.Read<FixedPointNumber>();
            }
		}
		#endregion

		private Cost[] mCosts;
		private RTSResource Resource;
		private FixedPointNumber Amount;
		private const ushort cVersion = (1);
	}
}
