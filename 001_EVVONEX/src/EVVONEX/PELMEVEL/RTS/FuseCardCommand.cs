/*
 * Upgrades one card by destroying others. Either the consumed cards add XP to level the card up,
 * or the card stars up, which at max level and stars promotes it to its upgrade card.
 * RequirementsMet checks the target and each consumed card against the card manager, the battle
 * deck, town placement and guild sharing, and then checks star, rarity and type rules for
 * star-ups. GetCosts builds and caches wood costs for cards with a building and gold costs for the
 * rest. Execute deletes the consumed cards, applies the XP or upgrade, fires quest events, and
 * logs stats with old and new card references.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core;
using EVVONEX.Core.Serialization;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Stats;


namespace EVVONEX.PELMEVEL.RTS
{
   public sealed class FuseCardCommand : UserCommand
   {
      /// <summary>
      /// Instance ids of the cards Execute destroys. Save writes them before the other fields.
      /// </summary>
      private List<int>       mCardsToConsume;
      /// <summary>
      /// Built lazily by GetCosts. Only the UseGems setter resets it.
      /// </summary>
      private Cost[]          mCosts;
      /// <summary>
      /// Instance id of the card being improved, with -1 until it is set. RequirementsMet fails
      /// when the card manager has no instance for it.
      /// </summary>
      private int             mCardToUpgrade = -1;
      private bool            mUseGems;
      /// <summary>
      /// True for star-up or promotion, false for an XP level-up. This flag picks the branch in
      /// GetCosts, RequirementsMet and Execute.
      /// </summary>
      public bool             mIsStarUp;
      /// <summary>
      /// Sets the count rule for star-ups. When true, exactly one card must be consumed. When
      /// false, the count must equal the target's current stars.
      /// </summary>
      public bool             SingleCardFusion = true;

      /// <summary>
      /// Load reads every field without checking this version.
      /// </summary>
      private const ushort cVersion = 3;

      public FuseCardCommand()
      {
      }


      /// <summary>
      /// Keeps a reference to the caller's list, not a copy, so later changes to that list reach
      /// the command.
      /// </summary>
      public FuseCardCommand( int cardId, List<int> cardsToConsume, bool isStarUp )
      {
         mCardToUpgrade = cardId;
         mCardsToConsume = cardsToConsume;
         mUseGems = false;
         mIsStarUp = isStarUp;
      }

      public bool UseGems
      {
         get { return mUseGems; }
         set
         {
            mUseGems = value;
            mCosts = null;
         }
      }

      /// <summary>
      /// Each check adds one message and returns right away, so a call reports at most one error.
      /// </summary>
      public override bool RequirementsMet( RTSSimulation sim, List<string> errors = null )
      {
         RTSBuilderSim builderSim = sim as RTSBuilderSim;
         if (builderSim == null)
         {
            errors.ConditionallyAdd("Incorrect simulation type.");
            return false;
         }

         RTSCardInstanceData card  = builderSim.CardManager.GetInstance(mCardToUpgrade);
         if (card == null)
            {
                errors.ConditionallyAdd("Invalid upgrade card id.");
                return false;
            }
         
         // An empty list is rejected, so every fusion destroys at least one card.
         if (mCardsToConsume.Count <= 0 )
         {
            errors.ConditionallyAdd("No cards to consume.");
            return false;
         }

            // Build a dictionary so we can count how many of each card we have so we don't check below if we have too few
            Dictionary<EVVONEX.PELMEVEL.RTS.ProtoData.ProtoId, int> consumedCardDictionary = new Dictionary<EVVONEX.PELMEVEL.RTS.ProtoData.ProtoId, int>();

            // Every consumed card must exist, be outside the guild-shared slot when the player is
            // in a guild, be fusable, be unplaced, be unfavorited, be outside the battle deck, not
            // be a pinned god card and, if it has a building, have a foundation name.
            foreach (int cardId in mCardsToConsume)
            {
                RTSCardInstanceData consumeCard = builderSim.CardManager.GetInstance(cardId);
                if (consumeCard == null)
                {
                    errors.ConditionallyAdd("Invalid consume card id.");
                    return false;
                }

                //Make sure that we're not using a card that's in shared inventory with our guild here
                if( consumeCard.mInventoryIdx == builderSim.SharedCardIndex && builderSim.Player.GuildID != -1)
                {
                    errors.ConditionallyAdd("Unable to fuse card because it is being shared with your guild.");
                    return false;
                }

                if (consumeCard.Unfusable)
                {
                    errors.ConditionallyAdd("Card is locked and may never be used for fusing or starring up");
                    return false;
                }

                    if (consumedCardDictionary.ContainsKey(consumeCard.Proto.Id))
                    {
                        consumedCardDictionary.Increment(consumeCard.Proto.Id, 1);
                    }
                    else
                    {
                        consumedCardDictionary.Add(consumeCard.Proto.Id, 1);
                    }

                    // -1 means the card is not placed as a building in town.
                    if ( consumeCard.mAssociatedInstanceId != -1 )
                {
                    errors.ConditionallyAdd("Card is currently being used in Town, cannot be used for leveling or starring up");
                    return false;
                }

                if ( consumeCard.Favorited )
                {
                    errors.ConditionallyAdd("Card is favorited and cannot be used for leveling or starring up");
                    return false;
                }

                // The battle deck is searched by the card's inventory index, not by its instance
                // id.
                if ( builderSim.Army.BattleDeck.Contains( consumeCard.mInventoryIdx ) )
                {
                    errors.ConditionallyAdd("Card is currently being used in Battle Deck, cannot be used for leveling or starring up");
                    return false;
                }

                if ( consumeCard.Proto.IsPinnedGodCard )
                {
                    errors.ConditionallyAdd("Card is signature god card and cannot be used for leveling or starring up");
                    return false;
                }

                ProtoBuilding protoBuilding = consumeCard.GetAssociatedProtoBuilding();
                // Cards with no associated building pass this check. Only building cards whose
                // building lacks a FoundationName fail it.
                if ( protoBuilding != null && string.IsNullOrEmpty( protoBuilding.FoundationName ) )
                {
                    errors.ConditionallyAdd("Building is not a placable Card and cannot be used for leveling or starring up");
                    return false;
                }

                // Neither a repeated id nor the target itself may be consumed.
                if ( mCardsToConsume.IndexOf( cardId ) != mCardsToConsume.LastIndexOf( cardId ) )
                {
                    errors.ConditionallyAdd("Card cannot be consumed more than once");
                    return false;
                }

                // This check comes last in the loop, so a target that is also favorited or in the
                // deck reports that earlier error instead.
                if ( cardId == mCardToUpgrade )
                {
                    errors.ConditionallyAdd("Card to upgrade cannot be consumed");
                    return false;
                }
                   
                }


               

            // These star-up rules run only after every consumed card has passed the checks above.
            if ( mIsStarUp )
            {
                if ( card.GetSublevel() != card.GetMaxSubLevel() )
                {
                    errors.ConditionallyAdd("Card used to promote is not at max sublevel, this card cannot be starred");
                    return false;
                }

                // Fails only when both hold. A card at max stars that has an UpgradeToId is
                // allowed and is promoted to that card.
                if ( card.Stars >= card.Proto.MaxStars && card.Proto.UpgradeToId.IsNull )
                {
                    errors.ConditionallyAdd("Card at max stars, cannot be starred further.");
                    return false;
                }

                // For example, a 3-star target in multi-card mode needs exactly 3 consumed cards.
                if ( !SingleCardFusion && mCardsToConsume.Count != card.Stars )
                {
                    errors.ConditionallyAdd("Incorrect number of cards passed in to consume star up card.");
                    return false;
                }

                if ( SingleCardFusion && mCardsToConsume.Count != 1 )
                {
                    errors.ConditionallyAdd("Incorrect number of cards passed in to consume star up card.");
                    return false;
                }

                foreach ( int cardId in mCardsToConsume )
                {
                    // No null check is needed here because the first loop already returned for any
                    // unknown id.
                    RTSCardInstanceData consumeCard = builderSim.CardManager.GetInstance(cardId);

                    if (consumeCard.Stars != card.Stars)
                    {
                        errors.ConditionallyAdd("Stars of card to be consumed must match card to be starred up");
                        return false;
                    }

                    if (!consumeCard.Proto.Rarity.Equals(card.Proto.Rarity))
                    {
                        errors.ConditionallyAdd("Rarity of card to be consumed must match card to be starred up");
                        return false;
                    }

                    if ( SingleCardFusion )
                    {
                        // Promotion case: the consumed card must be the same card type and at its
                        // own max sublevel.
                        if ( card.IsMaxLevel() && card.IsMaxStars() )
                        {
                            if ( consumeCard.Proto != card.Proto )
                            {
                                errors.ConditionallyAdd("Type of card to be consumed must match card to be starred up");
                                return false;
                            }

                            if ( consumeCard.GetSublevel() != consumeCard.GetMaxSubLevel() )
                            {
                                errors.ConditionallyAdd("Card to be consumed must be at max sublevel");
                                return false;
                            }
                        }
                        else
                        {
                            // Normal star-up: a star-up material card may stand in for the same
                            // type. The consumed card's sublevel matters only when the target is
                            // already at max stars.
                            if ( consumeCard.Proto != card.Proto && !consumeCard.Proto.IsStarUpMaterial )
                            {
                                errors.ConditionallyAdd("Type of card to be consumed must match card to be starred up");
                                return false;
                            }

                            if ( consumeCard.GetSublevel() != consumeCard.GetMaxSubLevel() && card.IsMaxStars() )
                            {
                                errors.ConditionallyAdd("Card to be consumed must be at max sublevel");
                                return false;
                            }
                        }
                    }
                }
            }

            return true;
         }


      public override Cost[] GetCosts(RTSSimulation sim)
      {
         RTSBuilderSim builderSim = sim as RTSBuilderSim;

            // Returns null, uncached, under the debug flag.
            if (builderSim.GetDebugPlayerFlag(RTSBuilderSim.DebugFlags.IgnoreBuildingRequirements))
            {
                return null;
            }

            // Built once and then reused. If the target card is missing, the cache stays null and
            // the next call tries again.
            if ( mCosts == null )
         {
            RTSCardInstanceData card = builderSim.CardManager.GetInstance( mCardToUpgrade );
            if ( card != null )
            {
               // Star-level data is looked up by the card's current stars, before any upgrade.
               ProtoStarLevel targetStarData = RTSData.ProtoGlobals.GetStarLevel(card.Stars);
               // Cards with an associated building pay in wood, and all others pay in gold. Apart
               // from that, the two branches have the same structure.
               if ( card.GetAssociatedProtoBuilding() != null )
               {
                  if ( mIsStarUp )
                  {
                     // Promotion is priced as a single cost in the card's own promote resource at
                     // PromoteCost.
                     if ( card.IsMaxLevel() && card.IsMaxStars() && card.Proto.UpgradeToId.IsNotNull )
                     {
                        mCosts = new Cost[] { new BuilderResourceCost( ((ProtoResource)card.Proto.PromoteResource.Proto).ResourceType, FixedPointNumber.Create(card.Proto.PromoteCost), UseGems ) };
                     }
                     else
                     {
                        // A star-up costs the star level's UpgradeCost in wood plus its HonorCost
                        // in honor.
                        mCosts = new Cost[] { new BuilderResourceCost( RTSResource.Wood,   FixedPointNumber.Create(targetStarData.UpgradeCost), UseGems ),
                                              new BuilderResourceCost( RTSResource.Honor,  FixedPointNumber.Create(targetStarData.HonorCost), UseGems ) };
                     }
                  }
                  else
                  {
                     // Calculate the cost
                     FixedPointNumber fusionCostForRarity = FixedPointNumber.Zero;

                     // A level-up costs the rarity's FusionCost plus PerXPCost for each XP point
                     // gained. For example, FusionCost 100, PerXPCost 2 and consumed XP 30 + 50 =
                     // 80 capped at XPToMaxLevel 60 gives 100 + 2 * 60 = 220.
                     var rarity = card.Proto.Rarity.Proto as ProtoCardRarity;
                     fusionCostForRarity += rarity.FusionCost;

                     int cardsXP = 0;
                     for (int i=0;i<mCardsToConsume.Count;i++)
                     {
                         RTSCardInstanceData consumeCard = builderSim.CardManager.GetInstance(mCardsToConsume[i]);
                        cardsXP += consumeCard.Proto.mXPValue;
                     }

                     // XP beyond what the card needs to reach max level is not charged.
                     cardsXP = Math.Min( cardsXP, card.XPToMaxLevel);

                     fusionCostForRarity += RTSData.ProtoGlobals.PerXPCost * cardsXP;

                     mCosts = new Cost[]  { new BuilderResourceCost( RTSResource.Wood,   fusionCostForRarity, UseGems ) };
                  }
               }
               else
               {
                  if ( mIsStarUp )
                  {
                     if ( card.IsMaxLevel() && card.IsMaxStars() && card.Proto.UpgradeToId.IsNotNull )
                     {
                        mCosts = new Cost[] { new BuilderResourceCost( ((ProtoResource)card.Proto.PromoteResource.Proto).ResourceType, FixedPointNumber.Create(card.Proto.PromoteCost), UseGems ) };
                     }
                     else
                     {
                        // Same as the building star-up, but UpgradeCost is charged in gold instead
                        // of wood.
                        mCosts = new Cost[] { new BuilderResourceCost( RTSResource.Gold,   FixedPointNumber.Create(targetStarData.UpgradeCost), UseGems ),
                                             new BuilderResourceCost( RTSResource.Honor,  FixedPointNumber.Create(targetStarData.HonorCost), UseGems ) };
                     }
                  }
                  else
                  {
                     // Calculate the cost
                     FixedPointNumber fusionCostForRarity = FixedPointNumber.Zero;

                     var rarity = card.Proto.Rarity.Proto as ProtoCardRarity;
                     fusionCostForRarity += rarity.FusionCost;

                     int cardsXP = 0;
                     for (int i=0;i<mCardsToConsume.Count;i++)
                     {
                        RTSCardInstanceData consumeCard = builderSim.CardManager.GetInstance(mCardsToConsume[i]);
                        cardsXP += consumeCard.Proto.mXPValue;
                     }

                     cardsXP = Math.Min( cardsXP, card.XPToMaxLevel);

                     fusionCostForRarity += RTSData.ProtoGlobals.PerXPCost * cardsXP;

                     // Same level-up formula as above, charged in gold.
                     mCosts = new Cost[]  { new BuilderResourceCost( RTSResource.Gold,  fusionCostForRarity, UseGems) };
                  }
               }
            }
         }
         return mCosts;
      }


      protected override void Execute( RTSSimulation sim )
      {
         RTSBuilderSim builderSim = sim as RTSBuilderSim;
         if( builderSim == null )
         {
            BFDebug.Assert( "builderSim == null" );
            return;
         }

         RTSCardInstanceData card;
         if( ( card = builderSim.CardManager.GetInstance( mCardToUpgrade ) ) == null )
         {
            BFDebug.Assert( "Failed to get card to upgrade" );
            return;
         }

         // Filled only on the star-up path, and every tally is keyed by the target card's rarity.
         // Level-up logs therefore receive an empty dictionary.
         var materialsConsumedByRarity = new Dictionary<ProtoId, StatsTracking.SacrificesData>();

         //cache this off for work items
         bool isWall = false;
         var building = card.GetAssociatedProtoBuilding();
         if ( building != null && building.IsWall )
         {
            isWall = true;
            // Need to fill in all the expansions and foundations because walls will count them when updating connections
            // and the walls don't own the expansions or foundations.
            builderSim.FillBuilderWithExpansionsAndFoundations();
         }

         // The old reference is captured before any change. The new one starts equal to it and is
         // replaced or adjusted below.
         RuntimeCardReference oldCardReference = card.CardReference;
         RuntimeCardReference newCardReference = oldCardReference;

         if( card != null )
         {
            Cost[] costs = null;
            ProtoStarLevel targetStarData = RTSData.ProtoGlobals.GetStarLevel(card.Stars);
            if ( card.GetAssociatedProtoBuilding() != null )
            {
               if ( mIsStarUp )
               {
                  if ( card.IsMaxLevel() && card.IsMaxStars() && card.Proto.UpgradeToId.IsNotNull )
                  {
                     costs = new Cost[] { new BuilderResourceCost( ((ProtoResource)card.Proto.PromoteResource.Proto).ResourceType, FixedPointNumber.Create(card.Proto.PromoteCost), UseGems ) };
                  }
                  else
                  {
                     costs = new Cost[] { new BuilderResourceCost( RTSResource.Wood,   FixedPointNumber.Create(targetStarData.UpgradeCost), UseGems ),
                                          new BuilderResourceCost( RTSResource.Honor,  FixedPointNumber.Create(targetStarData.HonorCost), UseGems ) };
                  }
               }
               else
               {
                  // Level-up pricing here reads the property bag named "Target_" plus the target's
                  // stars, then adds the "Input_" plus stars entry for each consumed card, with
                  // missing entries counting as 0. A 2-star target consuming 1-star and 2-star
                  // cards adds Input_1 and Input_2 from Target_2.
                  ProtoPropertyBag inputCosts = RTSData.LoadedData.GetProtoObject<ProtoPropertyBag>( string.Format("Target_{0}", card.Stars), false );
                  FixedPointNumber goldCost = FixedPointNumber.Zero;
                  for ( int i = 0; i < mCardsToConsume.Count; i++ )
                  {
                            RTSCardInstanceData consumeCard = builderSim.CardManager.GetInstance(mCardsToConsume[i]);
                            if (consumeCard != null)
                            {
                                goldCost += FixedPointNumber.Create(inputCosts.GetInt( string.Format("Input_{0}", consumeCard.Stars), 0 ));
                            }
                    }                  

                  costs = new Cost[]  { new BuilderResourceCost( RTSResource.Wood, goldCost, UseGems) };                
               }
            }
            else
            {
               if ( mIsStarUp )
               {
                  if ( card.IsMaxLevel() && card.IsMaxStars() && card.Proto.UpgradeToId.IsNotNull )
                  {
                     costs = new Cost[] { new BuilderResourceCost( ((ProtoResource)card.Proto.PromoteResource.Proto).ResourceType, FixedPointNumber.Create(card.Proto.PromoteCost), UseGems ) };
                  }
                  else
                  {
                     costs = new Cost[] { new BuilderResourceCost( RTSResource.Gold,   FixedPointNumber.Create(targetStarData.UpgradeCost), UseGems ),
                                          new BuilderResourceCost( RTSResource.Honor,  FixedPointNumber.Create(targetStarData.HonorCost), UseGems ) };
                  }
               }
               else
               {
                  ProtoPropertyBag inputCosts = RTSData.LoadedData.GetProtoObject<ProtoPropertyBag>( string.Format("Target_{0}", card.Stars), false );
                  FixedPointNumber goldCost = FixedPointNumber.Zero;
                  for ( int i = 0; i < mCardsToConsume.Count; i++ )
                  {
                        RTSCardInstanceData consumeCard = builderSim.CardManager.GetInstance(mCardsToConsume[i]);
                        if (consumeCard != null)
                        {
                           goldCost += FixedPointNumber.Create(inputCosts.GetInt( string.Format("Input_{0}", consumeCard.Stars), 0 ));
                        }
                  }
                  costs = new Cost[] { new BuilderResourceCost( RTSResource.Gold, goldCost, UseGems) };
               }
            }

            foreach ( Cost cost in costs )
            {
               BuilderResourceCost builderCost = cost as BuilderResourceCost;
               if ( builderCost != null ) { }
            }
         }

         if (mIsStarUp)
         {
            // Counts every listed id, including any that no longer resolves to a card.
            builderSim.SimStats.StoreCardsFused(mCardsToConsume.Count);
            for ( int i = 0; i < mCardsToConsume.Count; i++ )
            {
               RTSCardInstanceData card2 = builderSim.CardManager.GetInstance(mCardsToConsume[i]);
               if ( card2 != null )
               {
                  StatsTracking.SacrificesData data;
                  if ( materialsConsumedByRarity.ContainsKey( card.Proto.Rarity ) )
                  {
                     data = materialsConsumedByRarity[card.Proto.Rarity];
                  }
                  else
                  {
                     data = new StatsTracking.SacrificesData();
                     materialsConsumedByRarity[card.Proto.Rarity] = data;
                  }

                  // Classification: XP cards count as xp, unit and spell cards as attack, and
                  // building cards as defense or econ depending on their unit's Defense tag. A
                  // disposable card is also counted as consumable.
                  if ( card2.Proto.IsXpCard )
                  {
                     data.xp++;
                  }
                  else if ( card2.Proto.IsUnitCard || card2.Proto.IsSpellCard )
                  {
                     data.attack++;
                  }
                  else if ( card2.Proto.IsBuildingCard )
                  {
                     // Uses the building for the consumed card's own star count. If there is no
                     // building or unit, the card gets no defense or econ tally.
                     ProtoBuilding building2 = card2.Proto.TryGetBuildingForLevel( card2.Stars );
                     if ( building2 != null )
                     {
                        ProtoUnit unit = building2.UnitProtoId.Proto as ProtoUnit;
                        if ( unit != null )
                        {
                           if ( unit.Tags[ProtoUnitTag.Defense] )
                           {
                              data.defense++;
                           }
                           else
                           {
                              data.econ++;
                           }
                        }
                     }
                  }

                  if ( card2.Proto.IsDisposable )
                  {
                     data.consumable++;
                  }

                  // The card is destroyed only after its proto has been read for the tallies.
                  builderSim.CardManager.DeleteCardInstance( card2, RTSCardManager.DeleteMode.Destroy );
               }
            }

            // upgrade
            if ( card.Proto.MaxStars <= card.Stars )
            {
               ProtoCard nextData = card.Proto.UpgradeToId.Proto as ProtoCard;
               if ( nextData != null )
               {
                  newCardReference = new RuntimeCardReference( nextData.Id, nextData.MinStars, 1);
               }
            }
            else
            {
               newCardReference.Stars++;
               newCardReference.Sublevel = 1;
            }

            // Upgrade changes the real instance. The newCardReference computed above is used only
            // for events and logs.
            card.Upgrade( builderSim, -1, false );

               // These events fire after Upgrade, so the stars and proto passed are the new ones.
               // The else pairs only with the spell check, so any non-spell card, building cards
               // included, also fires cardPromoteUnit.
               ProtoCardRarity rarityProto = card.Proto.Rarity.Proto as ProtoCardRarity;
               builderSim.QuestManager.OnEventFired(new EventDescription("cardPromote", rarityProto.Name, card.Stars.ToString(), card.Proto.MaxStars.ToString()));
               if (card.Proto.IsBuildingCard)
               {
                   builderSim.QuestManager.OnEventFired(new EventDescription("cardPromoteBuilding", card.Proto.Name, card.Stars.ToString(), card.Proto.MaxStars.ToString()));

               }

               if (card.Proto.IsSpellCard)
               {
                   builderSim.QuestManager.OnEventFired(new EventDescription("cardPromoteSpell", card.Proto.Name, card.Stars.ToString(), card.Proto.MaxStars.ToString()));
               }
               else
               {
                   builderSim.QuestManager.OnEventFired(new EventDescription("cardPromoteUnit", card.Proto.Name, card.Stars.ToString(), card.Proto.MaxStars.ToString()));
               }
            

            // We don't notify end of event, since the card can still be used.
         }
         else
         {
            // The sublevel is recorded before any XP is added, so a level change can be detected
            // afterwards.
            int oldSubLevel = card.GetSublevel();

            for ( int i = 0; i < mCardsToConsume.Count; i++ )
            {
               RTSCardInstanceData card2 = builderSim.CardManager.GetInstance(mCardsToConsume[i]);
               if ( card2 != null )
               {
                  FixedPointNumber xp = FixedPointNumber.Zero;
                  // Cards tagged as fusion material give their fixed mXPValue. Other cards give XP
                  // interpolated by sublevel between BaseXPGrant and MaxXPGrant. With base 10, max
                  // 50 and sublevel 3 of 5, that is (50 - 10) * 2/4 + 10 = 30.
                  if ( card2.Proto.TagBits.IsSet( ProtoTag.FusionMaterial ) )
                  {
                     xp = FixedPointNumber.Create( card2.Proto.mXPValue );
                  }
                  else
                  {
                     ProtoStarLevel sourceStarData = RTSData.ProtoGlobals.GetStarLevel(card2.Stars);
                     xp = ((sourceStarData.MaxXPGrant - sourceStarData.BaseXPGrant) * FixedPointNumber.Create((card2.GetSublevel()-1.0f) / (card2.GetMaxSubLevel()-1.0f))) + sourceStarData.BaseXPGrant;
                  }

                  // Add bonus if the cards are the same
                  if ( card2.Proto == card.Proto )
                  {
                     // Applied only when the consumed card has the same proto as the target. A
                     // bonus of 2 would turn 30 into 60.
                     xp *= RTSData.ProtoGlobals.SameCardXPBonus;
                  }

                  card.AddXp( builderSim, xp.ToInt() );

                  // The card is deleted after its XP has been added, one card at a time.
                  builderSim.CardManager.DeleteCardInstance( card2, RTSCardManager.DeleteMode.Destroy );
               }
            }

            int newSubLevel = card.GetSublevel();
            // Taken after all XP has been added, so it holds the final sublevel.
            newCardReference = card.CardReference;
            // Events fire only when the sublevel changed, with the new sublevel before the old
            // one. As with promotion, non-spell building cards also fire the unit event.
            if ( newSubLevel != oldSubLevel )
            {              
               if ( card.Proto.IsBuildingCard )
               {
                   builderSim.QuestManager.OnEventFired(new EventDescription("cardLevelUpBuilding", card.Proto.Name, newSubLevel.ToString(), oldSubLevel.ToString()));

               }

               if ( card.Proto.IsSpellCard )
               {
                   builderSim.QuestManager.OnEventFired(new EventDescription("cardLevelUpSpell", card.Proto.Name, newSubLevel.ToString(), oldSubLevel.ToString()));
               }
               else
               {
                  builderSim.QuestManager.OnEventFired(new EventDescription("cardLevelUpUnit", card.Proto.Name, newSubLevel.ToString(), oldSubLevel.ToString()));
               }
            }
         }

         // Walls are rebuilt after the upgrade. That relies on the expansions and foundations
         // filled in earlier.
         if ( isWall )
         {
            RTSWallBuilder.UpdateWalls( builderSim, true, false );
         }

         RTSBuilderEvents.SimEventCardFusion(builderSim, oldCardReference, newCardReference);

         int builderObjId = card.mAssociatedInstanceId;
         // The upgraded event fires only for a card placed in town or listed in the battle deck
         // whose new reference is at max level.
         if ( builderObjId != -1 || builderSim.Army.BattleDeck.Contains(mCardToUpgrade) )
         {
            if ( newCardReference.IsMaxLevel() )
            {
               RTSBuilderEvents.SimEventCardUpgraded(builderSim, mCardToUpgrade, builderObjId);
            }
         }

         // An evolve is logged when a star-up changed the card's proto id, a promote when a
         // star-up kept it, and a level-up otherwise.
         if ( mIsStarUp && newCardReference.CardProto.Id != oldCardReference.CardProto.Id )
         {
            StatsTracking.LogBFECardEvolve( newCardReference, oldCardReference, materialsConsumedByRarity );
         }
         else if ( mIsStarUp )
         {
            StatsTracking.LogBFECardPromote( newCardReference, oldCardReference, materialsConsumedByRarity );
         }
         else
         {
            StatsTracking.LogBFECardLevel( newCardReference, oldCardReference, materialsConsumedByRarity );
         }
      }


      public override void Save( SerializationTypeRegistry registry, BinaryWriter writer )
      {
         base.Save( registry, writer );
         // The field order after the version must match Load exactly.
         writer.Write(cVersion);

         writer.WriteList(mCardsToConsume);
         writer.Write7BitEncodedInt32(mCardToUpgrade);
         writer.Write(mUseGems);
         writer.Write(mIsStarUp);
         writer.Write(SingleCardFusion);
      }


      public override void Load( SerializationTypeRegistry registry, BinaryReader reader )
      {
         base.Load( registry, reader );
         // The version is read but does not change what follows. All five fields are always read.
         reader.ReadVersion(cVersion);

         mCardsToConsume = reader.ReadList(mCardsToConsume);
         mCardToUpgrade = reader.Read7BitEncodedInt32();
         // Goes through the property, so any cached costs are dropped as well.
         UseGems = reader.ReadBoolean();
         mIsStarUp = reader.ReadBoolean();
         SingleCardFusion = reader.ReadBoolean();
      }
   }
}
