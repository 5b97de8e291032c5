/*
 * Defines a server-first command that buys a shop item, paid either with an in-game resource or
 * through a verified in-app purchase, and grants what the item holds. RequirementsMet checks IAP
 * purchases against the player's completed and verified transaction records. GetCosts builds and
 * caches the resource cost and returns null for IAP items. Execute marks the transaction
 * completed, logs stats, grants the item by its type, raises grant and quest events, then logs
 * gained cards. rolledCards is passed by ref to the grant calls and is turned into card instance
 * data at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core;
using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;
using EVVONEX.Core.Time;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Stats;

namespace EVVONEX.PELMEVEL.RTS
{
	public sealed class PurchaseShopItemCommand : ServerFirstCommand
	{
		#region Constructor
		public PurchaseShopItemCommand()
		{

		}

		/// <summary>
		/// transactionId is used only by IAP items, where it must match an entry in the player's
		/// VerifiedIAPTransactions.
		/// </summary>
		public PurchaseShopItemCommand(ProtoId shopItem, string transactionId="")
		{
			mTransactionId = transactionId;
			mShopItem = shopItem;
			UseGems = false;
		}
		#endregion
			
		#region Public Properties

		/// <summary>
		/// Changing UseGems drops the cached costs so that GetCosts rebuilds them; Load also sets
		/// the flag through this setter.
		/// </summary>
		public bool UseGems
		{
			get
			{
				return this.mUseGems;
			}
			set
			{
				this.mUseGems = value;
				this.mCosts = null;
			}
		}

		#endregion

		#region Simulation Methods

		public override bool RequirementsMet(RTSSimulation sim, List<string> errors = null)
		{
			// Checks accumulate in ok instead of returning early, so all failing IAP checks report
			// together; resource-cost items pass with no further check.
			bool ok = true;

			RTSBuilderSim builderSim = sim as RTSBuilderSim;
			if(builderSim == null)
			{
				errors.ConditionallyAdd("Incorrect simulation type.");
				ok = false;
			}

			ProtoShopItem item = mShopItem.Proto as ProtoShopItem;

			if (item.CostType == ProtoShopItem.ProtoShopItemCostType.IAP)
			{
				BFDebug.Log("IAPTrans: +++PSIC Checking Requirements");
				// These loops only log the player's transaction records and don't affect the
				// result.
				foreach(string t in builderSim.Player.CompletedIAPTransactions)
				{
					BFDebug.Log("IAPTrans: +++PSIC completedIAP: " + t);
				}
				foreach(KeyValuePair<string,string> tid in builderSim.Player.VerifiedIAPTransactions)
				{
					BFDebug.Log("IAPTrans: +++PSIC verifiedIAP: " + tid.Key + " prodID:" + tid.Value);
				}

				// Execute adds each paid transaction id to CompletedIAPTransactions, so this check
				// lets each IAP id pay out only once.
				if (builderSim.Player.CompletedIAPTransactions.Contains(mTransactionId))
				{
					BFDebug.Log("IAPTrans: +++PSIC iap already logged");
					errors.ConditionallyAdd("IAP already claimed.");
					ok = false;
				}

				string productId;
				if (!builderSim.Player.VerifiedIAPTransactions.TryGetValue(mTransactionId, out productId))
				{
					errors.ConditionallyAdd("IAP not verified.");
					BFDebug.Log("IAPTrans: +++PSIC iap not verified");
					ok = false;
				}
				else
				{
					// Keeps the text after the last dot of the verified product id, so a.b.pack1
					// gives pack1. With no dot, LastIndexOf returns -1 and the whole id is kept.
					// The kept text must equal the item's InAppPurchaseProductID.
					string productCode = productId.Substring(productId.LastIndexOf(".") + 1);
					if (string.IsNullOrEmpty(productCode) || productCode != item.InAppPurchaseProductID)
					{
						errors.ConditionallyAdd("Invalid product ID. (" + productCode + " != " + item.InAppPurchaseProductID + ")");
						BFDebug.Log("IAPTrans: +++PSIC ProductIDMismatch: " + productCode + " vs " + item.InAppPurchaseProductID);
						ok = false;
					}
				}
				
			}

			return ok;
		}

		public override Cost[] GetCosts(RTSSimulation sim)
		{
			if (mCosts == null)
			{
				ProtoShopItem item = mShopItem.Proto as ProtoShopItem;

				if (item.CostType == ProtoShopItem.ProtoShopItemCostType.resource)
				{
					if (item.Type == ProtoShopItem.ProtoShopItemType.resource_percentage)
					{
						RTSBuilderSim sim_b = (RTSBuilderSim)sim;

						// Enum.Parse needs the shop item's proto name to match an RTSResource name
						// exactly; otherwise it throws ArgumentException.
						RTSResource resId = (RTSResource)Enum.Parse(typeof(RTSResource), item.ProtoId.Name);

						FixedPointNumber cap = sim_b.GetResourceCap(resId);

						// Quantity is read as a percentage of the resource cap and then, except
						// for food, clamped to the room left under the cap. For example, Quantity
						// 25 with a cap of 1000 gives 250, which drops to 100 when 900 is already
						// held.
						FixedPointNumber resAmt = (FixedPointNumber.Create(item.Quantity) / FixedPointNumber.OneHundred) * cap;

						if (resId != RTSResource.food)
						{
							resAmt = FixedPointNumber.Min(resAmt, cap - sim_b.GetResourceAmount(resId));
						}

						if (resId == RTSResource.food)
						{
							// Food is charged a flat food_refill_cost price (the cost key, default
							// 1) whatever amount it grants. Other resources are priced at the gold
							// rate on the clamped amount.
							ProtoPropertyBag prop = RTSData.LoadedData.GetProtoObject<ProtoPropertyBag>("food_refill_cost");
							FixedPointNumber foodCostGems = FixedPointNumber.Create(prop.GetInt("cost", 1));

							this.mCosts = new Cost[] { new BuilderResourceCost(item.CostResource.ResourceType, foodCostGems, UseGems) };
						}
						else
						{
							this.mCosts = new Cost[] {	new BuilderResourceCost(item.CostResource.ResourceType, sim_b.GetPremiumCostForGold(resAmt), UseGems) };
						}
					}
					else
					{
						this.mCosts = new Cost[] { new BuilderResourceCost(item.CostResource.ResourceType, item.CostAmount, UseGems) };
					}
				}
				else if (item.CostType == ProtoShopItem.ProtoShopItemCostType.IAP)
				{
					// IAP items return null without caching; Execute then finds no cost and leaves
					// the resource string empty.
					return null;
				}
			}

			return this.mCosts;
		}

		protected override void Execute(RTSSimulation sim)
		{
			RTSBuilderSim builderSim = sim as RTSBuilderSim;

			if (builderSim == null)
			{
				BFDebug.Assert("builderSim == null");
				return;
			}

			ProtoShopItem item = mShopItem.Proto as ProtoShopItem;

			if (item == null)
			{
				BFDebug.Assert("item == null");
				return;
			}

			if (item.CostType == ProtoShopItem.ProtoShopItemCostType.IAP)
			{
				// store transaction id to register purchase complete
				if (builderSim.Player == null)
				{
					BFDebug.Assert("builderSim.Player == null");
					return;
				}
				if (builderSim.Player.CompletedIAPTransactions == null)
				{
					BFDebug.Assert("builderSim.Player.CompletedIAPTransactions == null");
					return;
				}
				// Recording the id here is what makes RequirementsMet reject a second claim of the
				// same transaction.
				builderSim.Player.CompletedIAPTransactions.Add(mTransactionId);	// mark iap completed, so we can't repurchase
			}

			if (builderSim.SimStats == null)
			{
				BFDebug.Assert("builderSim.SimStats == null");
				return;
			}
			builderSim.SimStats.StoreIAPPurchase(item.CostAmount);

			// cMaxResources stands for "no resource cost found"; it becomes an empty string in the
			// quest events below.
			RTSResource resource = RTSResource.cMaxResources;
			// GetCosts returns the cached array if one was already built, and only the resource of
			// the first BuilderResourceCost is used.
			Cost[] costs = GetCosts(builderSim);
			if (costs != null)
			{
				foreach (Cost cost in costs)
				{
					BuilderResourceCost rCost = cost as BuilderResourceCost;
					if (rCost != null)
					{
						resource = rCost.Resource;
						break;
					}
				}
			}
			string resourceString = (resource == RTSResource.cMaxResources) ? string.Empty : resource.ToString();

			List<RandomItemResult> rolledCards = null;
			rolledCards = new List<RandomItemResult>();
			switch (item.Type)
			{
				case ProtoShopItem.ProtoShopItemType.card:
					// The item is granted as one card, and the box event gets the same one-item
					// list in both of its list arguments.
					builderSim.GrantItem(new RandomItemResult(item), ref rolledCards, EVVONEX.Core.Math.FVector2.Zero, false);

					List<RandomItemResult> givenItem = new List<RandomItemResult>();
					givenItem.Add(new RandomItemResult(item));
					RTSBuilderEvents.SimEventPandorasBoxItemsGranted(builderSim, givenItem, ProtoId.Null, givenItem);

					break;


				case ProtoShopItem.ProtoShopItemType.chest:
					ProtoChest protoChest = (ProtoChest)item.ProtoId.Proto;
					if (protoChest == null)
					{
						BFDebug.Assert("protoChest == null");
						return;
					}
					ProtoRandomTable table = (ProtoRandomTable)protoChest.ChestTableId.Proto;

					List<RandomItemResult> listRolled = builderSim.Roll(table, item.Quantity, false);
					// Collects rolled card results for which the player held no instance yet when
					// checked; this list is passed as the last argument of the box event.
					List<RandomItemResult> duplicateCardsResults = new List<RandomItemResult>();

					StatsTracking.BumpEventID();
					StatsTracking.LogBFEPurchase(item.Name, item.CostAmount);		//always logs item cost to be the amount of gems, not the actual cost

					for (int i = 0; i < listRolled.Count; i++)
					{
						RandomItemResult res = listRolled[i];
						if (res == null)
						{
							BFDebug.Assert("list[{0}] == null", i);
							return;
						}

						if (res.Type == ProtoRandomItem.ItemType.card)
						{
							ProtoCard cardResult = (ProtoCard)res.ProtoId.Proto;
							if (cardResult == null)
							{
								BFDebug.Assert("card == null");
								return;
							}

							//starter hero instances can be generated as card results. We filter them out only for the purposes of the ChestContentsPopup,
							//so that they don't get sent to NextAvailableShop, we don't want the player to get another one.
							if (cardResult.mEffects != null && cardResult.mEffects.Count > 0 && cardResult.mEffects[0] != null && cardResult.mEffects[0].Type == ProtoCardEffect.EffectType.Card)
							{
								if (builderSim.CardManager == null)
								{
									BFDebug.Assert("builderSim.CardManager == null");
									return;
								}

								// For a card whose first effect grants another card, the result is
								// collected if either the granted card or this card has no
								// instance yet.
								if (builderSim.CardManager.GetFirstInstanceofProtoID(cardResult.mEffects[0].ProtoId) == null || builderSim.CardManager.GetFirstInstanceofProtoID(cardResult.Id) == null)
								{
									duplicateCardsResults.Add(res);
								}
							}
							else if (!cardResult.TagBits[(int)ProtoTags.TagIndex.Card_NPC])
							{
								if (builderSim.CardManager == null)
								{
									BFDebug.Assert("builderSim.CardManager == null");
									return;
								}

								// Other non-NPC cards are collected when no instance of the card
								// exists; NPC-tagged cards are never collected.
								if (builderSim.CardManager.GetFirstInstanceofProtoID(cardResult.Id) == null)
								{
									duplicateCardsResults.Add(res);
								}
							}
						}

						// Ownership is checked before this result is granted. If the grant creates
						// an instance, a card rolled twice in one chest is collected only for its
						// first copy.
						builderSim.GrantItem(res, ref rolledCards, EVVONEX.Core.Math.FVector2.Zero, false);
					}
					
					for (int i = 0; i < listRolled.Count; i++)
					{
						if (listRolled[i] == null)
						{
							BFDebug.Assert("list[{0}] == null", i);
							return;
						}

						// Splits stacked card results into single entries for the event. A card
						// with ItemQty 3 is cut to 1, and two copies of quantity 1 are appended.
						// The loop re-reads Count, so appended entries are visited but need no
						// split. Granting has already happened with the full quantity.
						if (listRolled[i].ItemQty > 1 && listRolled[i].Type == ProtoRandomItem.ItemType.card)
						{

							while (listRolled[i].ItemQty > 1)
							{
								listRolled[i].ItemQty--;
                                RandomItemResult extraItem = new RandomItemResult(listRolled[i].ProtoId, listRolled[i].Type, 1, listRolled[i].Value, listRolled[i].Star, listRolled[i].Unfusable);
								listRolled.Add(extraItem);
							}
						}
					}

					if (builderSim.QuestManager == null)
					{
						BFDebug.Assert("builderSim.QuestManager == null");
						return;
					}
					// Both quest events fire after every roll is granted; the first carries the
					// paying resource's name, the second the chest's name.
					builderSim.QuestManager.OnEventFired(new EventDescription("pandoras_box", "purchase", "card_pack", resourceString));
					builderSim.QuestManager.OnEventFired(new EventDescription("card_pack", "purchase", protoChest.Name, string.Empty));
					RTSBuilderEvents.SimEventPandorasBoxItemsGranted(builderSim, listRolled, item.ProtoId, duplicateCardsResults);

					break;

				case ProtoShopItem.ProtoShopItemType.resource:
					builderSim.GrantItem(new RandomItemResult(item), ref rolledCards, EVVONEX.Core.Math.FVector2.Zero, true);
					break;

				case ProtoShopItem.ProtoShopItemType.resource_percentage:
					RTSResource resId = (RTSResource)Enum.Parse(typeof(RTSResource), item.ProtoId.Name);

					FixedPointNumber cap = builderSim.GetResourceCap(resId);

					// Uses the same percentage-of-cap rule as GetCosts, recomputed here against
					// current holdings, so 25% of a 1000 cap with 900 held adds 100.
					FixedPointNumber resAmt = (FixedPointNumber.Create(item.Quantity) / FixedPointNumber.OneHundred) * cap;

					if (resId != RTSResource.food)
					{
						resAmt = FixedPointNumber.Min(resAmt, cap - builderSim.GetResourceAmount(resId));
					}

					builderSim.AddResource(resId, resAmt, resId == RTSResource.food);

					break;

				case ProtoShopItem.ProtoShopItemType.randomtable:
					// RollAndGrant grants the results itself, so the loop only raises one
					// item-granted event per result, followed by a single box event.
					List<RandomItemResult> listRolled2 = builderSim.RollAndGrant(
					                                         (ProtoRandomTable)item.ProtoId.Proto, ref rolledCards, item.Quantity, false);

					for (int i = 0; i < listRolled2.Count; i++)
					{
						if (listRolled2[i] == null)
						{
							BFDebug.Assert("listRolled[{0}] == null", i);
							return;
						}
						RTSBuilderEvents.SimEventItemGranted(builderSim,
						                                     listRolled2[i].ProtoId, listRolled2[i],
						                                     EVVONEX.Core.Math.FVector2.Zero, -1);
					}

					RTSBuilderEvents.SimEventPandorasBoxItemsGranted(builderSim, listRolled2, ProtoId.Null, listRolled2);
					if (builderSim.QuestManager == null)
					{
						BFDebug.Assert("builderSim.QuestManager == null");
						return;
					}
					builderSim.QuestManager.OnEventFired(new EventDescription("pandoras_box", "purchase", "card_pack", resourceString));
					break;

				case ProtoShopItem.ProtoShopItemType.connections:
					builderSim.AddConnectionSlots(item.Quantity);
					break;

				default:
					break;
			}

			List<RTSCardInstanceData> CIDs = builderSim.GetCardResult(rolledCards);
			if (CIDs.Count > 0)
			{
				// Dividing the milliseconds by 1000 gives whole seconds, and that is the value
				// passed on as TimestampMs.
				long TimestampMs = TimeUtils.ToMillisecondsSinceUnixEpoch(DateTime.Now) / 1000;
				foreach(RTSCardInstanceData cid in CIDs)
				{
					StatsTracking.LogBFECardGain(cid, TimestampMs, StatsTracking.transactionType.Other);
				}
			}
		}
		#endregion

		#region Serialization
		public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
		{
			base.Save(registry, writer);
			writer.Write(cVersion);
			// Load reads these fields back in the same order.
			writer.Write(mShopItem);
			writer.Write(UseGems);
			writer.Write(mTransactionId);
		}

		public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
		{
			base.Load(registry, reader);
			ushort version = reader.ReadVersion(cVersion);

			if (version >= 1)
			{
				mShopItem = reader.Read<ProtoId>();
				UseGems = reader.ReadBoolean();
				mTransactionId = reader.ReadString();
			}
		}
		#endregion

		private Cost[] mCosts;
		private ProtoId mShopItem;
		private string mTransactionId;	//IAP transaction ID
		private bool mUseGems;
		private const ushort cVersion = (1);
	}
}
