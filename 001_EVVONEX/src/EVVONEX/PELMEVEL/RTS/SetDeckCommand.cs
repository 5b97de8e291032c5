using EVVONEX.Core;
using EVVONEX.Core.Serialization;
using System.Collections.Generic;
using System.IO;
using EVVONEX.PELMEVEL.RTS.ProtoData;
namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Command called during Deck Building and on Startup that rearranges
    /// the cards in a player's deck
    /// </summary>
    public sealed class SetDeckCommand : UserCommand
    {
        public const string cErrorCardSocketedInBuilding = "Card currently socketed in building";
        public const string cErrorOverMaxStars = "Stars in Deck are higher than Deck Limit";
		public SetDeckCommand () : base ()
		{
			// The default deck is eight empty slots; the slot count RequirementsMet accepts comes
			// from the army, not from this constructor.
			mCardId = new List<int>(new int[]{-1, -1, -1, -1, -1, -1, -1, -1});
		}
		public SetDeckCommand (List<int> cardIds) : base ()
		{
			// The list is kept by reference, so later changes by the caller show up in the
			// command.
			mCardId = cardIds;
		}
		/// <summary>
		/// Card Instance Ids of the deck.  Set element to -1 to remove the card from the deck.
		/// </summary>
		private List<int> mCardId;
        public List<int> CardId
        {
            get { return mCardId; }
            set { mCardId = value; }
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
				// Making sure the client is sending all cards.
				if (mCardId.Count != builderSim.Army.NumberOfCardsInDeck + builderSim.Army.NumberOfConsumableCardsInDeck)
				{
					errors.ConditionallyAdd("Incorrect number of cards", true);
					success = false;
				}

				// Making sure the cards are in the correct order, and that the batter cards are not in consumable card deck indexes, and vice versa.
				int numberOfCardsInBattleDeck = 0;
				int numberOfCardsInConsumableDeck = 0;
				int totalStarsInDeck = 0;
				Dictionary<ProtoBuildLimits, int> categorCount = new Dictionary<ProtoBuildLimits, int>();
				// Checks run in slot order, so the battle-before-consumable rule below depends on
				// index order.
				for (int i = 0; i < mCardId.Count; ++i)
				{
					// Make sure you don't remove god powers
					if (mCardId[i] == -1)
					{
						// Slot 0 holds the god power and is the only slot that may not be -1; an
						// empty slot 0 ends validation at once.
						if (i == 0)
						{
                            errors.ConditionallyAdd("Cannot remove God Power from deck", true);
                            success = false;
							return success;
						}
						else
							continue;
					}

					RTSCardInstanceData cardInstance = builderSim.CardManager.GetInstance(mCardId[i]);
					
					// An unknown id returns straight away, because later checks look the same id
					// up again and dereference it.
					if (cardInstance == null)
					{
                        errors.ConditionallyAdd("Invalid card id.", true);
                        success = false;
						return success;
					}

                    // A god-exclusive card is checked only against the current god's list and
                    // skips the battle-tag check.
                    if (cardInstance.Proto.IsGodExclusive)
                    {
                        ProtoGod gProto = builderSim.GetCurrentGod();
                        if (!gProto.GodExclusiveCardIds.Contains(builderSim.CardManager.GetInstance(mCardId[i]).Proto.Id))
                        {
                            errors.ConditionallyAdd("Card cannot be used while playing as " + gProto.GodFriendlyName, true);
                            success = false;
                        }
                    }
                    else if (!cardInstance.Proto.TagBits[ProtoCard.ProtoCardTagBits.Battle_Pos])
                    {
                        errors.ConditionallyAdd("Cannot put non-battle card in deck", true);
                        success = false;
                    }
					// start Limit within Category check
					if (cardInstance.Proto.Category.IsNotNull)
					{
						// Counts cards per build-limit category; the friend card is added after
						// the loop, so it counts against the same limits.
						if (categorCount.ContainsKey(cardInstance.Proto.Category.Proto as ProtoBuildLimits))
						{
							categorCount.Increment((cardInstance.Proto.Category.Proto as ProtoBuildLimits), 1);
						}
						else
						{
							categorCount.Add((cardInstance.Proto.Category.Proto as ProtoBuildLimits), 1);
						}
					}
                    // Consumables and the pinned god card add no stars; totalStarsInDeck is never
                    // compared against a limit here.
                    if (!cardInstance.Proto.IsDisposable && !cardInstance.Proto.IsPinnedGodCard)
                    {
                        totalStarsInDeck += cardInstance.Stars;
                    }
					if (cardInstance.Proto.IsDisposable)
					{
						numberOfCardsInConsumableDeck++;
					}
					else
					{
						// Once a consumable has been seen, any later battle card is an error, so
						// consumables must fill the trailing slots.
						if (numberOfCardsInConsumableDeck > 0)
						{
							errors.ConditionallyAdd("Consumable Cards must be the last indexes in the deck.", true);
							success = false;
						}
						numberOfCardsInBattleDeck++;
					}
					// Make sure no cards are duplicated
					for (int j = i+1; j < mCardId.Count; ++j)
					{
						if (mCardId[i] == mCardId[j])
						{
							errors.ConditionallyAdd("Can't put card in deck more than once", true);
							success = false;
						}
					}
			
					// Make sure cards are not variants of something else in the deck	
					for (int j = i+1; j < mCardId.Count; ++j)
					{
						// Two cards clash when they share a proto, when one is the base of the
						// other, or when both have the same non-null base; only pairs that match
						// none of these are skipped.
						if (mCardId[i] != -1 && mCardId[j] != -1)
						{
							RTSCardInstanceData card1 = builderSim.CardManager.GetInstance(mCardId[i]);
							RTSCardInstanceData card2 = builderSim.CardManager.GetInstance(mCardId[j]);
							if (card2 == null)
								continue; // an unknown id is refused when its own slot is checked
							
							if (!card1.CardId.Equals(card2.CardId))
							{
								// variant of the other card
								if (!card1.CardId.Equals(card2.Proto.BaseCardId))
								{
									// variant of the other card
									if (!(card1.Proto.BaseCardId.IsNotNull && card1.Proto.BaseCardId.Equals(card2.Proto.BaseCardId)))
									{
										// variant of the other card
										if (!(card2.CardId.Equals(card1.Proto.BaseCardId)))
										{
											continue;
										}
									}
								}
							}
							errors.ConditionallyAdd("Can't put card in deck more than once", true);
							success = false;
						}
					}
					
					// Make sure no cards are duplicated with friend card
					if (mCardId[i] != -1 && builderSim.Army.FriendCardRef.CardProto != null)
					{
						RuntimeCardReference card1 = builderSim.CardManager.GetInstance(mCardId[i]).CardReference;
						RuntimeCardReference card2 = builderSim.Army.FriendCardRef;
						if (!card1.CardProto.Id.Equals(card2.CardProto.Id))
						{
							// variant of the other card
							if (!card1.CardProto.Id.Equals(card2.CardProto.BaseCardId))
							{
								// variant of the other card
								if (!(card1.CardProto.BaseCardId.IsNotNull && card1.CardProto.BaseCardId.Equals(card2.CardProto.BaseCardId)))
								{
									// variant of the other card
									if (!(card2.CardProto.Id.Equals(card1.CardProto.BaseCardId)))
									{
										// This continue moves on to the next slot, skipping the
										// rest of the loop body, which is empty after this block.
										continue;
									}
								}
							}
						}
						errors.ConditionallyAdd("Can't put card in deck more than once", true);
						success = false;
					}

				}
				
				// start Limit within Category check with friend card
				if (builderSim.Army.FriendCardRef.IsNotNull)
				{
					if (builderSim.Army.FriendCardRef.CardProto.Category.IsNotNull)
					{
						if (categorCount.ContainsKey(builderSim.Army.FriendCardRef.CardProto.Category.Proto as ProtoBuildLimits))
						{
							categorCount.Increment((builderSim.Army.FriendCardRef.CardProto.Category.Proto as ProtoBuildLimits), 1);
						}
						else
						{
							categorCount.Add((builderSim.Army.FriendCardRef.CardProto.Category.Proto as ProtoBuildLimits), 1);
						}
					}
				}
				// end Limit within Category check with friend card

				foreach (KeyValuePair<ProtoBuildLimits, int> item in categorCount)
				{
					// Each category limit depends on the player's rank level; for a limit of 2,
					// three cards in that category fail.
					if (item.Key.BuildingLimitForLevel(builderSim.PlayerRank.Level) < item.Value)
					{
						errors.ConditionallyAdd(string.Format("Can't put more than {0} {1} cards in your deck at once", item.Key.BuildingLimitForLevel(builderSim.PlayerRank.Level), item.Key.FriendlyName), true);
						success = false;
					}
				}
				
				// Checking proper number of consumable cards in deck.
				if (numberOfCardsInConsumableDeck > builderSim.Army.NumberOfConsumableCardsInDeck)
				{
                    errors.ConditionallyAdd("Can't put more than " + builderSim.Army.NumberOfConsumableCardsInDeck + " consumable cards in your deck at once", true);
                    success = false;
				}

				// Checking proper number of battle cards in deck.
				if (numberOfCardsInBattleDeck > builderSim.Army.NumberOfCardsInDeck)
				{
                    errors.ConditionallyAdd("Can't put more than " + builderSim.Army.NumberOfCardsInDeck + " battle cards in your deck at once", true);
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

            // The list is stored by reference; RequirementsMet is expected to have checked it
            // before this runs.
            builderSim.Army.BattleDeck = mCardId;
            // Abilities are rebuilt from the new deck, so this must follow the assignment above.
            builderSim.Army.AssignBattleAbilities(builderSim.CardManager);
		}

        /// <summary>
        /// Serialize the command data.
        /// </summary>
        /// <param name="registry">The registry for serailizing enums</param>
        /// <param name="writer">The binary writer to write the data into</param>
        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);
            writer.Write(cVersion);
            writer.WriteList(mCardId);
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
            // Streams older than version 1 keep the constructor's default list.
            if (version >= 1)
            {
                mCardId = reader.ReadList(mCardId);
            }
        }

		private const ushort cVersion = 1;
    }
}
