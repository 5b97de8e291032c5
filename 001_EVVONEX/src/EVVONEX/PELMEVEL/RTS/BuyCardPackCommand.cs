using EVVONEX.Core;
using EVVONEX.Core.Serialization;
using EVVONEX.Stats;
using System;
using System.Collections.Generic;
using System.IO;

using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Core.Math;
using EVVONEX.Core.Time;
using System.Linq;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Command that buys a card pack and grants the player its rolled contents
    /// </summary>
    public sealed class BuyCardPackCommand : UserCommand
    {
		public BuyCardPackCommand () : base ()
		{
		}
		public BuyCardPackCommand (ProtoChest chestProto) : base ()
		{
			ChestProto = chestProto;
		}
		private ProtoChest mChestProto;
		public ProtoChest ChestProto
		{
			get { return mChestProto; }
			set {mChestProto = value; }
		}

		public bool UseGems = false;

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
			
			// A null chest fails here; GetCosts and Save would otherwise dereference it.
			if (ChestProto == null)
			{
                errors.ConditionallyAdd("Invalid Card Pack.", true);
                return false;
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
            // The price always comes from the chest proto, as one resource cost.
            return new Cost[]{ new BuilderResourceCost(ChestProto.CardPackCostResource, ChestProto.CardPackCostAmount, UseGems)};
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

			// Rolls the chest's table once.
			List<RandomItemResult> rollResults = builderSim.Roll(ChestProto.ChestTableId.Proto as ProtoRandomTable, 1, false, new FVector2(0, 0));
            List<RandomItemResult> cardNoFusionResults = new List<RandomItemResult>();
            List<RandomItemResult> cardResult = null;

            #region CardPackAlternate
            cardResult = new List<RandomItemResult>();
            for (int i = 0; i < rollResults.Count; ++i)
            {
                if (rollResults[i].Type == ProtoRandomItem.ItemType.card)
                {
                    // check if there is a duplicated card
                    ProtoCard rollResultCardProto = (ProtoCard)rollResults[i].ProtoId.Proto;

                    // A card whose first effect makes another card goes to the no-fusion list when
                    // either the target card or this card is still missing from the inventory.
                    if (rollResultCardProto.mEffects != null && rollResultCardProto.mEffects.Count > 0 &&
                        rollResultCardProto.mEffects[0].Type == ProtoCardEffect.EffectType.Card)
                    {
                        if (builderSim.CardManager.GetFirstInstanceofProtoID(rollResultCardProto.mEffects[0].ProtoId) == null ||
                            builderSim.CardManager.GetFirstInstanceofProtoID(rollResultCardProto.Id) == null)
                        {
                            cardNoFusionResults.Add(rollResults[i]);
                        }
                    }
                    else
                    {
                        //Duplicated without Fusion potential
                        if (!rollResultCardProto.TagBits[ProtoCard.ProtoCardTagBits.Not_A_Card_Delete_Me] &&
                            builderSim.CardManager.GetFirstInstanceofProtoID(rollResultCardProto.Id) == null)
                        {
                            cardNoFusionResults.Add(rollResults[i]);
                        }
                    }
                }

                // Every roll result is granted, whatever its type; granted cards go into
                // cardResult.
                builderSim.GrantItem(rollResults[i], ref cardResult, new FVector2(0, 0));

            }

            #region Adding additional reward for Alternate Pack

            //Additional reward from total roll; if roll 1 had more than 1 count, repeatedly roll additional;
            for (int i = 0; i < rollResults.Count; ++i)
            {
                // The loop expands a card result of quantity n into n single results; the added
                // ones have quantity 1, so reaching them later adds nothing.
                if (rollResults[i].ItemQty > 1 && rollResults[i].Type == ProtoRandomItem.ItemType.card)
                {
                    while (rollResults[i].ItemQty > 1)
                    {
                        rollResults[i].ItemQty--;
                        RandomItemResult toAdd = new RandomItemResult(rollResults[i].ProtoId, 
                                                                      rollResults[i].Type, 
                                                                      1, 
                                                                      rollResults[i].Value, 
                                                                      rollResults[i].Star,
                                                                      rollResults[i].Unfusable);
                        rollResults.Add(toAdd);
                    }
                }
            }
            #endregion

            #endregion
			
			// cMaxResources stands for no resource cost found; the last resource cost wins.
			RTSResource resource = RTSResource.cMaxResources;
			foreach(Cost cost in GetCosts(builderSim))
			{
				BuilderResourceCost builderCost = cost as BuilderResourceCost;

				if (builderCost != null)
				{
					resource = builderCost.Resource;
				}
			}
			
			builderSim.QuestManager.OnEventFired(new EventDescription("pandoras_box", "purchase", "card_pack", resource.ToString()));
			// The event gets the expanded list, which is built after granting, so the grants
			// themselves are untouched.
			RTSBuilderEvents.SimEventPandorasBoxItemsGranted(builderSim, rollResults, ChestProto.Id, cardNoFusionResults);

            var cardInstances = builderSim.GetCardResult(cardResult);

			if(cardInstances.Count > 0)
			{
				// Milliseconds divided by 1000 give whole seconds, e.g. 1500 ms becomes 1.
				var timestamp = builderSim.Now.ToMillisecondsSinceUnixEpoch() / 1000;	//Seconds
				foreach(var cardInstance in cardInstances)
				{
					StatsTracking.LogBFECardGain(cardInstance, timestamp, StatsTracking.transactionType.ShopPurchase, null);
				}
			}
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
            // Only the chest id is written; Load turns it back into a proto.
            writer.Write(mChestProto.Id);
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
                mChestProto = (ProtoChest)reader.Read<ProtoId>(new ProtoId()).Proto;
                UseGems = version >= 2 && reader.ReadBoolean();
            }
        }

		/// <summary>
		/// Version 1 holds the chest id; version 2 adds the gem flag after it.
		/// </summary>
		private const ushort cVersion = 2;
    }
}
