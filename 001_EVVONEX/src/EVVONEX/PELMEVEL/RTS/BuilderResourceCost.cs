/*
 * Represents a price in one builder resource that Evaluate checks and Apply charges against an
 * RTSBuilderSim. When UseGems is set and the player lacks enough of the resource, both methods
 * turn the shortfall into a gem price using the same per-resource rules, so the two branches must
 * be changed together. Apply also queues food regeneration whenever food ends up below its cap.
 */
using System;
using System.Collections.Generic;

using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Core;
using EVVONEX.Core.Math;

using UnityEngine;

namespace EVVONEX.PELMEVEL.RTS
{
    public class BuilderResourceCost : Cost
    {
        public RTSResource Resource;
        public FixedPointNumber Amount;
        /// <summary>
        /// When true, a shortfall in any resource except honor can be covered with gems instead of
        /// making the cost unaffordable.
        /// </summary>
        public bool UseGems;

        /// <summary>
        /// Leaves the fields at their defaults; they are public and can be assigned directly.
        /// </summary>
        public BuilderResourceCost() { }

        /// <summary>
        /// A negative amount raises an assertion and is then clamped to zero, because Apply
        /// subtracts Amount and a negative value would add resources.
        /// </summary>
        public BuilderResourceCost(RTSResource resource, FixedPointNumber amount)
        {
            BFDebug.Assert(amount >= FixedPointNumber.Zero, "amount < FixedPointNumber.Zero");
            Resource = resource;
            Amount = amount < FixedPointNumber.Zero ? FixedPointNumber.Zero : amount;
            UseGems = false;
        }
        public BuilderResourceCost(RTSResource resource, FixedPointNumber amount, bool useGems)
        {
            BFDebug.Assert(amount >= FixedPointNumber.Zero, "amount < FixedPointNumber.Zero");
            Resource = resource;
            Amount = amount < FixedPointNumber.Zero ? FixedPointNumber.Zero : amount;
            UseGems = useGems;
        }
        /// <summary>
        /// Returns whether the sim can pay. The optional messages list collects readable reasons
        /// and the resource name for the caller.
        /// </summary>
        public override bool Evaluate(RTSSimulation sim, List<string> messages = null)
        {
            RTSBuilderSim bsim = sim as RTSBuilderSim;
            if (bsim == null)
            {
                messages.ConditionallyAdd("BuilderMaterialCost can only be applied against a RTSBuilderSim", true);
                return false;
            }

            // This guard also catches a negative Amount set directly through the public field,
            // which the constructors' clamp does not cover.
            if (Amount < FixedPointNumber.Zero)
            {
                BFDebug.Assert("Amount ({0}) < FixedPointNumber.Zero", Amount);
                return false;
            }

            FixedPointNumber available = bsim.GetResourceAmount(Resource);
            bool canAfford = available >= Amount;

            if (!canAfford && messages != null)
            {
                // When gems are enabled, the resource shortfall is not reported here, because the
                // gem check below makes the decision and adds its own messages.
                if (!UseGems || Resource == RTSResource.honor) //honor and gems is just a currency
                {
                    messages.Add(string.Format("Not enough {0}. ({1} / {2})", Resource, available, Amount));
                    messages.ConditionallyAdd(Resource.ToString(), true);
                }
            }


            // Converts the missing amount into gems and evaluates a plain gems cost, so the answer
            // becomes whether gems cover the shortfall. A resource not listed below leaves
            // premiumCost at 0.
            if(UseGems  && !canAfford && Resource != RTSResource.honor)
            {
                int premiumCost = 0;
                ProtoPropertyBag protoGameSettings =  RTSData.LoadedData.GetProtoObject<ProtoPropertyBag>("gem_conversion_rates");

                if(Resource == RTSResource.gold || Resource == RTSResource.wood)
                {
                    premiumCost = ((sim as RTSBuilderSim).GetPremiumCostForGold(Amount - available)).ToInt();
                }
                else if(Resource == RTSResource.food)
                {
                    // Food is priced as the shortfall divided by food_per_gem, plus one. For
                    // example, 20 food short at 10 per gem gives 2 + 1 = 3 gems.
                    premiumCost = ((Amount - available) / protoGameSettings.GetInt("food_per_gem")+1).ToInt();
                }
                else if(Resource == RTSResource.keys)
                {
                    premiumCost = ((sim as RTSBuilderSim).GetPremiumCostForKeys(Amount - available)).ToInt();
                }

                FixedPointNumber premiumAmountReq = FixedPointNumber.Create(premiumCost);

                // The new cost is built with UseGems false, so the recursion stops after one
                // level.
                return new BuilderResourceCost(RTSResource.gems, premiumAmountReq).Evaluate(sim, messages);
            }

            return canAfford;
        }

        /// <summary>
        /// Deducts the cost and only asserts on shortfalls, so callers are expected to run Evaluate
        /// first.
        /// </summary>
        public override void Apply(RTSSimulation sim)
        {
            RTSBuilderSim bsim = sim as RTSBuilderSim;
            if (bsim == null)
            {
                BFDebug.Assert("BuilderSimCost can only apply costs against a RTSBuilderSim. sim = " + (sim != null ? sim.GetType().ToString() : "<null>"));
                return;
            }

            //Can afford is supposed to be an indicator whether or not the content in the shop can 
            //be upgraded. Use Evaluate to find out if you can afford this, not CanAfford!
            FixedPointNumber available = bsim.GetResourceAmount(Resource);
            // Gem payment applies when UseGems is set and the resource alone does not cover
            // the cost. This path charges gems for the shortfall and then zeroes the resource.
            if (UseGems  && Amount > available && Resource != RTSResource.honor)
            {
                int premiumCost = 0;
                ProtoPropertyBag protoGameSettings =  RTSData.LoadedData.GetProtoObject<ProtoPropertyBag>("gem_conversion_rates");

                if(Resource == RTSResource.gold || Resource == RTSResource.wood)
                {
                    premiumCost = ((sim as RTSBuilderSim).GetPremiumCostForGold(Amount - available)).ToInt();
                }
                else if(Resource == RTSResource.food)
                {
                    premiumCost = ((Amount - available) / protoGameSettings.GetInt("food_per_gem")+1).ToInt();
                }
                else if(Resource == RTSResource.keys)
                {
                    premiumCost = ((sim as RTSBuilderSim).GetPremiumCostForKeys(Amount - available)).ToInt();
                }
                FixedPointNumber premiumAmountReq = FixedPointNumber.Create(premiumCost);
                // This only asserts when gems fall short; the deduction below still runs.
                if (premiumAmountReq > bsim.GetResourceAmount(RTSResource.gems))
                {
                    BFDebug.Assert("BuilderResourceCost Apply - invalid amounts.  {0} > {1} gems", premiumAmountReq,
                        bsim.GetResourceAmount(RTSResource.gems));
                }

                bsim.AddResource(RTSResource.gems, FixedPointNumber.NegativeOne * premiumAmountReq);
                // Subtracting the current balance leaves the resource at exactly zero, since the
                // rest of the price was paid in gems.
                bsim.AddResource(Resource, FixedPointNumber.NegativeOne * bsim.GetResourceAmount(Resource));
                bsim.SimStats.StoreGemExpenditure(premiumCost);
            }
            else
            {
                if (Amount > available)
                {
                    BFDebug.Assert("BuilderResourceCost Apply - invalid amounts.  {0} > {1} {2}",
                                    Amount, bsim.GetResourceAmount(Resource), Resource.ToString());
                }
                
                if (Resource == RTSResource.gems)
                {
                    // Direct gem payments are recorded in SimStats the same way converted gem
                    // payments are recorded above.
                    bsim.SimStats.StoreGemExpenditure(this.Amount.ToInt());
                }
                bsim.AddResource(Resource, FixedPointNumber.NegativeOne * Amount);
            }


            //No matter what is spent, we're going to check to see if food is capped.  If we just used food and we no longer have food capped then
            //we must queue up a new food regen.
            if (bsim.GetResourceAmount(RTSResource.food) < bsim.GetResourceCap(RTSResource.food) && 
                WorldManagerUpdateCommand.DoesCommandExist(WorldManagerUpdateCommand.CommandType.RegenFood, sim) == false)
            {
                // Checking for an existing RegenFood command keeps at most one regen queued. The
                // new one is scheduled one FoodRecoveryPeriod after sim time, not wall-clock time.
                DateTime executeTime = bsim.Now + TimeSpan.FromSeconds(RTSData.ProtoGlobals.FoodRecoveryPeriod);
                bsim.QueueCommand(new WorldManagerUpdateCommand(WorldManagerUpdateCommand.CommandType.RegenFood, executeTime));
            }
        }
    }
}
