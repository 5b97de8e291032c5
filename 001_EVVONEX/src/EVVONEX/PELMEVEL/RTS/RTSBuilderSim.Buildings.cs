/*
 * Handles several kinds of builder-sim work: premium pricing, building placement, registering and
 * removing buildings, temple and god switching, and session start. Premium prices come from
 * piecewise-linear interpolation over threshold/cost property bags. Placement checks run through a
 * single cached bitset of blocked cells, which every search method refills before testing
 * positions. Cards and buildings are linked both ways, through a card's mAssociatedInstanceId and
 * a building's AssociatedCardIdx, with -1 meaning unlinked. Placing, returning and switching keep
 * both sides of that link in step, and AssociatedTemple holds the temple's instance ID or -1.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using EVVONEX.Core;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Core.Time;
using EVVONEX.Stats;

namespace EVVONEX.PELMEVEL.RTS
{
	public sealed partial class RTSBuilderSim : RTSSimulation
	{
        /// <summary>
        /// Both bags are read as lists keyed "0" through Count-1, with thresholds ascending. The
        /// cost is interpolated linearly between the two thresholds that bracket the gold amount.
        /// Example with thresholds 100, 1000, 10000 and costs 1, 10, 50: gold 550 gives 1 +
        /// 9*(550-100)/(1000-100) = 5.5, and adding one half before the int conversion makes it 6.
        /// </summary>
        public FixedPointNumber GetPremiumCostForGold( FixedPointNumber gold )
        {
			ProtoPropertyBag props = RTSData.LoadedData.GetProtoObject<ProtoPropertyBag>( "gem_gold_conversion_ranges" );
			var goldToGemThresholds = props.GetInts();
            
			props = RTSData.LoadedData.GetProtoObject<ProtoPropertyBag>( "gem_gold_conversion_costs" );
			var goldToGemCost = props.GetInts();
			
			FixedPointNumber premiumCost = FixedPointNumber.Zero;

            // Amounts at or below the first threshold get the first cost as a flat minimum, with
            // no interpolation.
            if( gold <= goldToGemThresholds[ "0" ] )
            {
                return FixedPointNumber.Create( goldToGemCost[ "0" ] );
            }
    
            // At i = 0 neither branch can match, because the early return already handled gold at
            // or below threshold "0". So the index i-1 is at least 0 whenever it is used.
            for (int i = 0; i < goldToGemThresholds.Count; i++)
            {
                if( gold < goldToGemThresholds[ i.ToString() ] )
                {
                    // Multiplication comes before division, so the fractional part of the slope
                    // survives until the final rounding.
                    FixedPointNumber remToGem = goldToGemCost[ ( i - 1 ).ToString() ] + ( goldToGemCost[ i.ToString() ] - goldToGemCost[ ( i - 1 ).ToString() ] ) * 
                                            ( gold - goldToGemThresholds[ ( i - 1 ).ToString() ] ) / ( goldToGemThresholds[ i.ToString() ] - goldToGemThresholds[ ( i - 1 ).ToString() ] );
                    premiumCost = remToGem;
				    return FixedPointNumber.Create( (int)( premiumCost + FixedPointNumber.OneHalf ));
                }
                else if( gold == goldToGemThresholds[ i.ToString() ] )
                {
                    premiumCost += FixedPointNumber.Create( goldToGemCost[ i.ToString() ] );
                    return premiumCost;
                }
            }

            // Above the last threshold, the line through the last two points is extrapolated. With
            // the example tables, gold 20000 gives 10 + 40*19000/9000 ≈ 94.4, which rounds to 94.
            // At least two entries are needed here.
            FixedPointNumber diff = goldToGemCost[ ( goldToGemThresholds.Count - 2 ).ToString() ] + 
                        ( ( goldToGemCost[ ( goldToGemThresholds.Count - 1 ).ToString() ] - goldToGemCost[ ( goldToGemThresholds.Count - 2 ).ToString() ] ) * 
                            ( gold - goldToGemThresholds[ ( goldToGemThresholds.Count - 2 ).ToString() ] ) ) / ( goldToGemThresholds[ ( goldToGemThresholds.Count - 1 ).ToString() ] - goldToGemThresholds[ ( goldToGemThresholds.Count - 2 ).ToString() ] );
            premiumCost = diff;
			return FixedPointNumber.Create( (int)( premiumCost + FixedPointNumber.OneHalf ));
        }

		/// <summary>
		/// Uses the same interpolation, threshold-hit and extrapolation rules as the gold
		/// conversion, read from the keys conversion bags.
		/// </summary>
		public FixedPointNumber GetPremiumCostForKeys( FixedPointNumber keys )
        {
			ProtoPropertyBag props = RTSData.LoadedData.GetProtoObject<ProtoPropertyBag>( "gem_keys_conversion_ranges" );
			var keysToGemThresholds = props.GetInts();
            
			props = RTSData.LoadedData.GetProtoObject<ProtoPropertyBag>( "gem_keys_conversion_costs" );
			var keysToGemCost = props.GetInts();
			
			FixedPointNumber premiumCost = FixedPointNumber.Zero;

            if( keys <= keysToGemThresholds[ "0" ] )
            {
                return FixedPointNumber.Create( keysToGemCost[ "0" ] );
            }
    
            for (int i = 0; i < keysToGemThresholds.Count; i++)
            {
                if( keys < keysToGemThresholds[ i.ToString() ] )
                {
                    FixedPointNumber remToGem = keysToGemCost[ ( i - 1 ).ToString() ] + ( keysToGemCost[ i.ToString() ] - keysToGemCost[ ( i - 1 ).ToString() ] ) * 
                                            ( keys - keysToGemThresholds[ ( i - 1 ).ToString() ] ) / ( keysToGemThresholds[ i.ToString() ] - keysToGemThresholds[ ( i - 1 ).ToString() ] );
                    premiumCost = remToGem;
				    return FixedPointNumber.Create( (int)( premiumCost + FixedPointNumber.OneHalf ));
                }
                else if( keys == keysToGemThresholds[ i.ToString() ] )
                {
                    premiumCost += FixedPointNumber.Create( keysToGemCost[ i.ToString() ] );
                    return premiumCost;
                }
            }


			FixedPointNumber diff = keysToGemCost[ ( keysToGemThresholds.Count - 2 ).ToString() ] + 
                        ( ( keysToGemCost[ ( keysToGemThresholds.Count - 1 ).ToString() ] - keysToGemCost[ ( keysToGemThresholds.Count - 2 ).ToString() ] ) * 
                            ( keys - keysToGemThresholds[ ( keysToGemThresholds.Count - 2 ).ToString() ] ) ) / ( keysToGemThresholds[ ( keysToGemThresholds.Count - 1 ).ToString() ] - keysToGemThresholds[ ( keysToGemThresholds.Count - 2 ).ToString() ] );
            premiumCost = diff;
			return FixedPointNumber.Create( (int)( premiumCost + FixedPointNumber.OneHalf ));
        }

		/// <summary>
		/// Because of the Conditional attribute, calls to this method are removed at compile time
		/// unless SERVER_WRAPPER is defined. Their arguments are not evaluated either.
		/// </summary>
		[Conditional( "SERVER_WRAPPER" )]
		public void RaiseServerAction( string actionName, object data )
		{
			Console.WriteLine( "RaiseServerAction: " + actionName );
		}

		/// <summary>
		/// Has an empty body and compiles away at call sites unless SERVER_WRAPPER is defined.
		/// </summary>
		[Conditional( "SERVER_WRAPPER" )]
		public void RaisePushNotification( long toBfid, string messageFormat, params object[] args )
		{
		}

		/// <summary>
		/// Fills in only the keys the caller has not already set, so values supplied by the caller
		/// take priority. bfid and player_name are skipped when there is no Player. current_social
		/// is read from the honor resource and current_laurels from trophies.
		/// </summary>
		public void PopulateBasicStatDetails( Dictionary< string, object > obj )
		{
			if( !obj.ContainsKey( "bfid" ) && Player != null )
			{
				obj[ "bfid" ] = Player.BFID;
			}

			if( !obj.ContainsKey( "time_stamp" ) )
			{
				obj[ "time_stamp" ] = Now;
			}

			if( !obj.ContainsKey( "player_name" ) && Player != null )
			{
				obj[ "player_name" ] = Player.Name;
			}

			if( !obj.ContainsKey( "hq_level" ) )
			{
				obj[ "hq_level" ] = GetPlayerLevel();
			}

			if( !obj.ContainsKey( "player_rank" ) )
			{
				obj[ "player_rank" ] = PlayerRank.Name;
			}

			if( !obj.ContainsKey( "current_gold" ) )
			{
				obj[ "current_gold" ] = GetResourceAmount( RTSResource.gold ).ToInt();
			}

			if( !obj.ContainsKey( "current_gems" ) )
			{
				obj[ "current_gems" ] = GetResourceAmount( RTSResource.gems ).ToInt();
			}

			if( !obj.ContainsKey( "current_food" ) )
			{
				obj[ "current_food" ] = GetResourceAmount( RTSResource.food ).ToInt();
			}

			if( !obj.ContainsKey( "current_social" ) )
			{
				obj[ "current_social" ] = GetResourceAmount( RTSResource.honor ).ToInt();
			}

			if( !obj.ContainsKey( "current_ichor" ) )
			{
				obj[ "current_ichor" ] = GetResourceAmount( RTSResource.ichor ).ToInt();
			}

			if( !obj.ContainsKey( "current_laurels" ) )
			{
				obj[ "current_laurels" ] = GetResourceAmount( RTSResource.trophies ).ToInt();
			}
		} // PopulateBasicStatDetails()

		/// <summary>
		/// Also conditional on SERVER_WRAPPER, with an empty body, so stat details built for it go
		/// nowhere in other builds.
		/// </summary>
		[Conditional( "SERVER_WRAPPER" )]
		public void LogBuilderStat( string statId, Dictionary< string, object > details )
		{
		}

		/// <summary>
		/// Places a building from a card reference without linking any card inventory entry to it.
		/// The placement event is raised with selection off, and the resource caps are recomputed
		/// because the new building may change them.
		/// </summary>
		public RTSBuilderObject FillBuilding(RuntimeCardReference cardRef, FVector2 location)
		{
			var newBldg = PositionAndRegisterBuilding( cardRef, location, false );
			
			RTSBuilderEvents.SimEventPlace( this, newBldg.InstanceID, newBldg.Proto.Id, false );

            this.UpdateResourceCaps();

			return newBldg;
		}

		/// <summary>
		/// Returns the shared mOccupiedCellsCacheBitSet, in which a set bit means the footprint
		/// cannot use that cell. Passing null asserts and returns null.
		/// </summary>
		public BitSet GetOccupiedCells( ProtoBuilding protoBuilding )
		{
			if( protoBuilding == null )
			{
				BFDebug.Assert( "protoBuilding != null" );
				return null;
			}

			// Get our cache bitset ready.
			Grid.ProtoMap.SetupBuildingPlacementCells( protoBuilding, ref mOccupiedCellsCacheBitSet );

			// See what cells in its footprint overlap the sim's buildable zones.
			Grid.ProtoMap.ConstrainBuildingPlacementCellsToBuildableZones( protoBuilding, mOccupiedCellsCacheBitSet );

			// Remove unoccupied cells (cells already pathable/not tagged as Impassable on terrain).
			mOccupiedCellsCacheBitSet.AndNot( Grid.PathingCellObstructions );

			// Remove cells that are building gutter cells which are always pathable.
			mOccupiedCellsCacheBitSet.AndNot( Grid.BuildingGutterCells );

			// Flip bits to clearly see occupied/not occupied ones.
			mOccupiedCellsCacheBitSet.Not();

			// The returned object is the cache itself, so the next call to this method overwrites
			// it. Callers must finish their checks before asking again.
			return mOccupiedCellsCacheBitSet;
		}

		/// <summary>
		/// A center of NegativeOne means "use the map's middle". Every candidate origin is tested,
		/// and the valid one with the smallest squared distance to the center wins. On a 40x40 map,
		/// (18,20) at distance 4 beats (20,23) at distance 9. Ties keep the first one scanned, and
		/// position stays NegativeOne when nothing fits.
		/// </summary>
		public bool FindOpenPosition(ProtoBuilding protoBuilding, out Vec2i16 position, Vec2i16 center)
		{
			var protoMap = Grid.ProtoMap;

			if( center == Vec2i16.NegativeOne )
			{
				center = new Vec2i16( protoMap.GridWidth / 2, protoMap.GridHeight / 2 );
			}

			position = Vec2i16.NegativeOne;
			var occupiedCells = GetOccupiedCells( protoBuilding );
			var footprint = protoBuilding.Footprint;

			// See if we can do nice placement, where trying to look for positions closer to the map's center.

			int closestDist = int.MaxValue;
			// The box bound has the footprint subtracted, so each candidate origin leaves room for
			// the whole building on the map.
			foreach(var point in protoMap.CellsInBox(Vec2i16.Zero, protoMap.MapSize - footprint))
			{
				if (IsBuildingPositionValid(occupiedCells, point.Coords, protoBuilding) == false)
				{
					continue;
				}
				int dist = Vec2i16.SqrDistance( center, point.Coords );
				if (dist < closestDist)
				{
					closestDist = dist;
					position = point.Coords;
				}
			}

			// We return true to indicate a good position was found, false if not.

			if(closestDist < int.MaxValue)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// The requested spot is kept if it is already valid. Otherwise the box starting at pos is
		/// scanned, then the box from the map origin bounded by pos minus the footprint. The first
		/// valid cell found is taken, which is not necessarily the nearest. pos is left unchanged
		/// when this returns false.
		/// </summary>
		public bool FindNearPosition(ProtoBuilding protoBuilding, ref Vec2i16 pos)
		{
			var occupiedCells = GetOccupiedCells( protoBuilding );
			
			if (IsBuildingPositionValid(occupiedCells, pos, protoBuilding))
			{
				return true;
			}
			var protoMap = Grid.ProtoMap;
			var footprint = protoBuilding.Footprint;
			foreach (var point in protoMap.CellsInBox( pos, protoMap.MapSize - footprint))
			{
				if (IsBuildingPositionValid(occupiedCells, point.Coords, protoBuilding))
				{
                    pos = point.Coords;
					return true;
				}
			}
			foreach (var point in protoMap.CellsInBox( Vec2i16.Zero, pos - footprint))
			{
				if (IsBuildingPositionValid(occupiedCells, point.Coords, protoBuilding))
				{
                    pos = point.Coords;
					return true;
				}
			}
		
			return false;
		}

		/// <summary>
		/// Builds the blocked-cell set for this building type, then delegates to the overload that
		/// tests one origin.
		/// </summary>
		public bool IsBuildingPositionValid(Vec2i16 gridPos, ProtoBuilding protoBuilding)
		{
			if( protoBuilding == null )
			{
				BFDebug.Assert( "protoBuilding != null" );
				return false;
			}

			var occupiedCells = GetOccupiedCells( protoBuilding );

			return IsBuildingPositionValid( occupiedCells, gridPos, protoBuilding );
		} // IsBuildingPositionValid()

		/// <summary>
		/// Tests cells on the origin and footprint after gutter adjustment. If the cell enumeration
		/// yields nothing, isValid stays false and the position is rejected. Otherwise every cell
		/// must be free in the bitset and the grid must hold no objects there.
		/// </summary>
		private bool IsBuildingPositionValid( BitSet occupiedCells, Vec2i16 gridPos, ProtoBuilding protoBuilding )
		{
			var positions = protoBuilding.GetWorldPositionAdjustedForGutters( gridPos );
			Vec2i16 position = positions.Key;
			Vec2i16 footprint = positions.Value;
			
			bool isValid = false;

			// Actually test if the placement cells are unoccupied.
			foreach( var cell in Grid.ProtoMap.Cells( position, footprint, true ) )
			{
				// One blocked cell is enough to reject the position, so the loop stops here.
				if( occupiedCells[ cell.Index ] )
				{
					isValid = false;
					break;
				}
				else
				{
					isValid = true;
				}
			}

			if( isValid && Grid.HasObjectsInCells( position.x, position.y, footprint.ToFVector2(), null ) )
			{
				isValid = false;
			}

			return isValid;
		} // IsBuildingPositionValid()

		/// <summary>
		/// The position is set before registering because RegisterBuilding adds the object to the
		/// grid at its current position.
		/// </summary>
		private RTSBuilderObject PositionAndRegisterBuilding( RuntimeCardReference cardRef, FVector2 location, bool shouldConstruct )
		{
			var bldg = RTSBuilderObject.FromRuntimeCardReference( cardRef );
			bldg.Position = location;
			RegisterBuilding( bldg );
			if( bldg.IsResourceCollector )
				bldg.CreateNewProductionTask( bldg.ProductionCapacity );
			return bldg;
		}

        /// <summary>
        /// Counts the same-prototype buildings before adding this one, so the first instance of a
        /// type gets 0. With two already registered, the new one gets 2. OnPreSpawn runs before the
        /// grid insert and OnSpawn after it, and both run only when a new instance ID is assigned.
        /// </summary>
        public void RegisterBuilding( RTSBuilderObject building, bool assignNewInstanceID = true )
        {
			int instanceNumberOfType = 0;
			foreach( var otherBldg in Buildings )
			{
				if( otherBldg.ProtoBuilding == building.ProtoBuilding )
				{
					instanceNumberOfType += 1;
				}
			}
            RegisterBuilderObject( building, assignNewInstanceID );
            Buildings.Add( building );
            building.BuilderSim = this;
            if( assignNewInstanceID )
				building.OnPreSpawn( this );
			Grid.Add( building );
			building.InstanceNumberOfType = instanceNumberOfType;
			if( assignNewInstanceID )
				building.OnSpawn( this );
        }

		/// <summary>
		/// Clears AssociatedTemple when this building is the temple, then removes the building from
		/// the instance registry, grid and building list. It does not touch the card link; callers
		/// that return the card clear it first.
		/// </summary>
		public void UnregisterBuilding( RTSBuilderObject building )
		{
			if( building.InstanceID == AssociatedTemple )
				AssociatedTemple = -1;
			UnRegisterSimObject( building );
			Grid.Remove( building );
			Buildings.Remove( building );
			building.BuilderSim = null;
			// Remove any task on this building
			for( var nextComNode = Commands.First; nextComNode != null; nextComNode = nextComNode.Next )
			{
				var buildingCom = nextComNode.Value as RTSBuildingTaskCommand;
				if( buildingCom != null && buildingCom.BuildingId == building.InstanceID )
					Commands.Remove( nextComNode );
			}
			// The delete event fires only after the building has left every sim collection.
			RTSBuilderEvents.SimEventDelete( this, building.InstanceID );
		}

		/// <summary>
		/// Battle abilities are reassigned first, even when there is no temple, so the army matches
		/// the current deck. The god is found by substring match of its name in the temple's name;
		/// when several match, the last one enumerated wins.
		/// </summary>
		public void UpdateGodPowersFromTemple( ProtoBuilding temple )
		{
			Army.AssignBattleAbilities( CardManager );

			if( temple == null || AssociatedTemple == -1 )
				return;

			ProtoGod god = null;
			foreach( ProtoGod item in RTSData.LoadedData.GetProtoInstances< ProtoGod >() )
			{
				if( temple.Name.Contains( item.Name ) )
				{
					god = item;
				}
			}

			// When you unlock a power for a new god switching to it adds a card to your inventory.
			if( god != null && god.SignatureGodBattleCardId.IsNotNull )
			{
				var signatureGodId = god.SignatureGodBattleCardId;
                GodManager.InitializeGod( god );

                var cardInstance = CardManager.GetFirstInstanceofProtoID( signatureGodId );
				if( cardInstance == null )
				{
					cardInstance = new RTSCardInstanceData( signatureGodId );
					CardManager.AddCardInstance( cardInstance );
				}
				int currentGodLevel = GetCurrentGodLevel();
				int loadedStar = cardInstance.Stars;
				int loadedSubLevel = cardInstance.GetSublevel();

        		int sumOfPreviousSubLevels = 0;
				// Walks the star levels, adding up each level's max sublevel until the running sum
				// reaches the god level. Example: sublevel limits 5, 5, 5 and god level 7 give
				// star 2 and sublevel 7 - (10 - 5) = 2. A level above the total keeps the card's
				// stored star and sublevel. A card tagged neither Unit nor Spell adds 0 per star.
				for( int i = 1; i <= cardInstance.Proto.MaxStars; ++i )
                {
					int maxSubLevel = 0;
					if( cardInstance.Proto.TagBits[ (int)RTSCardTag.Unit ] )
					{
						maxSubLevel = cardInstance.Proto.TryGetUnitForLevel( i ).MaxSubLevel;
					}
					else if( cardInstance.Proto.TagBits[ (int)RTSCardTag.Spell ] )
					{
						maxSubLevel = cardInstance.Proto.TryGetSpellForLevel( i ).MaxSubLevel;
					}
					sumOfPreviousSubLevels += maxSubLevel;
					if( currentGodLevel <= sumOfPreviousSubLevels )
					{
						loadedStar = i;
						loadedSubLevel = currentGodLevel - ( sumOfPreviousSubLevels - maxSubLevel );
                        break;
					}
                }

                cardInstance.SetStar( loadedStar, this );
				cardInstance.SetSublevel( loadedSubLevel );

                // Always equip this card into battle
				Army.BattleDeck[ 0 ] = cardInstance.mInventoryIdx;
				Army.AssignBattleAbilities( CardManager );
            }
		}

        /// <summary>
        /// Does nothing unless a temple is placed. The existing temple building is kept and rebound
        /// to the new god's temple card; its prototype is swapped in place and it copies the old
        /// temple's stars. The cooldown, unlock grants, signature card, god towers and
        /// god-exclusive buildings are then brought in line with the new god, and the loadout is
        /// saved.
        /// </summary>
        public void SwitchTemple( ProtoGod god )
        {
            if( AssociatedTemple != -1 ) 
            {
				RTSBuilderObject oldTempleBldg = InstanceTable.GetBuildingByInstanceID( AssociatedTemple );

				RTSCardInstanceData cid;

				// new temple is not in inventory so lets add it and set it's to the correct
				// properties.
				if( CardManager.GetFirstInstanceofProtoID( god.TempleCardId ) != null )
				{
					cid = CardManager.GetFirstInstanceofProtoID( god.TempleCardId );
				}
				else
				{
					cid = new RTSCardInstanceData( god.TempleCardId );
					CardManager.AddCardInstance( cid );
				}
				cid.SetStar( oldTempleBldg.ProtoBuilding.Stars, this );
				cid.mAssociatedInstanceId = oldTempleBldg.InstanceID;
				// remove reference to temple
				if( oldTempleBldg.AssociatedCardIdx != -1 )
				{
					// Detaches the card that previously backed the temple, so it no longer points
					// at this building.
					CardManager.CardInventory[ oldTempleBldg.AssociatedCardIdx ].mAssociatedInstanceId = -1;
				}
				oldTempleBldg.AssociatedCardIdx = cid.mInventoryIdx;

				oldTempleBldg.ModifyProto( cid.GetAssociatedProto() );

				// cid was just bound to the old temple's instance, so this lookup returns the same
				// building and AssociatedTemple keeps its instance ID.
				RTSBuilderObject templeBldg = InstanceTable.GetBuildingByInstanceID( cid.mAssociatedInstanceId );

				AssociatedTemple = templeBldg.InstanceID;

				UpdateGodPowersFromTemple( InstanceTable.GetBuildingByInstanceID( templeBldg.InstanceID ).ProtoBuilding );

				ProtoPropertyBag generalProps = RTSData.LoadedData.GetProtoObject<ProtoPropertyBag>( "favor_temple_switch_cost" );
				// The next switch is allowed after the configured "time" in seconds, counted from
				// sim time. A missing key gives 0, meaning no wait.
				NextAllowedTempleSwitch = Now + TimeSpan.FromSeconds( generalProps.GetInt( "time", 0 ) );

				if( !GodManager.GodUnlocked( god ) && god.GrantOnUnlockTableId.IsNotNull )
				{
					var rto = god.GrantOnUnlockTableId.Proto as ProtoRandomTable;
					if( rto != null )
					{
						var grantedItems = new List<RandomItemResult>();
						RollAndGrant( rto, ref grantedItems, 1, false, new FVector2() );
						var cardsGranted = GetCardResult( grantedItems );

						if( cardsGranted.Count > 0 )
						{
							// The card gain timestamp uses wall-clock DateTime.Now in whole
							// seconds, not the sim's Now.
							var stampSeconds = TimeUtils.ToMillisecondsSinceUnixEpoch( DateTime.Now ) / 1000;
							
							foreach( var card in cardsGranted )
							{
								StatsTracking.LogBFECardGain( card, stampSeconds, StatsTracking.transactionType.Other );
							}
						}
					}
				}

				if( god.SignatureGodBattleCardId.IsNotNull )
				{
					var signatureGodId = god.SignatureGodBattleCardId;
					RTSCardInstanceData signatureCard = CardManager.GetFirstInstanceofProtoID( signatureGodId );
					if( signatureCard == null )
					{
						signatureCard = new RTSCardInstanceData( signatureGodId );
						CardManager.AddCardInstance( signatureCard );
					}
						
					// If the signature card sits in another deck slot, it is removed and a -1 is
					// appended to keep the deck length. Example: deck [a, s, b] becomes [a, b,
					// -1], and then slot 0 becomes s, giving [s, b, -1]. Whatever was in slot 0 is
					// replaced.
					if( Army.BattleDeck[ 0 ] != signatureCard.mInventoryIdx && Army.BattleDeck.Remove( signatureCard.mInventoryIdx ) == true )
					{
						// need to refill the open spot in the deck. 
						Army.BattleDeck.Add( -1 );
					}

					// Always equip this card into battle
					Army.BattleDeck[ 0 ] = signatureCard.mInventoryIdx;
					Army.AssignBattleAbilities( CardManager );
				}

                // Update God Tower Based on Temple
				var godTowers = GetBuildingsWithFamily( "god tower" );
				var godTowerProtoId = god.GodTowerId;
				var godTowerInvidualCIDs = CardManager.GetUnlockedCardsWithProtoId( godTowerProtoId );

				// The assert fires whenever god towers exist; the rebinding below still runs after
				// it.
				if( godTowers.Count > 0 )
				{
					BFDebug.Assert( "This currently doesn't work.  Need to fix xp and finding the right existing card rather than creating a new instance" );
					// Pairs the new god's unlocked tower cards with existing towers by index. Each
					// tower copies its old card's stars, has its old card unlinked and takes the
					// new card's prototype.
					for( int i = 0; i < godTowerInvidualCIDs.Count; ++i )
						{
							if( i >= godTowers.Count )
								break;

							var oldTower = CardManager.GetInstance( godTowers[i].AssociatedCardIdx );

							godTowerInvidualCIDs[ i ].SetStar( oldTower.Stars, this );
							godTowerInvidualCIDs[ i ].mAssociatedInstanceId = godTowers[ i ].InstanceID;
							CardManager.CardInventory[ godTowers[ i ].AssociatedCardIdx ].mAssociatedInstanceId = -1;

							godTowers[ i ].AssociatedCardIdx = godTowerInvidualCIDs[ i ].mInventoryIdx;

							godTowers[ i ].ModifyProto( godTowerInvidualCIDs[ i ].GetAssociatedProto() );
						}

					// Towers beyond the available cards get newly created cards. With three towers
					// and one unlocked card, tower 0 reuses that card and towers 1 and 2 get new
					// ones.
					for(int i = godTowerInvidualCIDs.Count; i < godTowers.Count; ++i )
					{
						var oldTower = CardManager.GetInstance( godTowers[i].AssociatedCardIdx );
						var newTowerCID = new RTSCardInstanceData( godTowerProtoId );
						CardManager.AddCardInstance( newTowerCID );
						newTowerCID.SetStar( oldTower.Stars, this );
						newTowerCID.mAssociatedInstanceId = godTowers[ i ].InstanceID;
						CardManager.CardInventory[ godTowers[ i ].AssociatedCardIdx ].mAssociatedInstanceId = -1;

						godTowers[ i ].AssociatedCardIdx = newTowerCID.mInventoryIdx;

						godTowers[ i ].ModifyProto( newTowerCID.GetAssociatedProto() );
					}
				}

				// If the new god does not have an Activation for one of the buildings than change that buildings 
				// prototype to its base prototype.
				foreach( var instanceItem in InstanceTable )
				{
					var buildingObj = instanceItem.Value as RTSBuilderObject;
					if( buildingObj.AssociatedCardIdx != -1 )
					{
						var card = CardManager.GetInstance( buildingObj.AssociatedCardIdx );
						if( card.Proto.IsGodExclusive )
						{
							if( card.Proto.GodExclusiveTo.Equals( god.Id.ToString() ) == false )
							{
								if( buildingObj.TaskCommand != null )
								{
									RemoveCommand( buildingObj.TaskCommand );
								}
								card.mAssociatedInstanceId = -1;
								buildingObj.AssociatedCardIdx = -1;

								var baseProto = buildingObj.ProtoBuilding.Foundation;
								Vec2i16 origPos = buildingObj.Position.ToVec2i16();
								// The grid entry is removed before the position changes and added
								// back after ModifyProto, so the grid records the new position
								// with the foundation's footprint.
								var socketPosition = ProtoBuilding.CalculateSocketPosition( origPos, buildingObj.ProtoBuilding, baseProto );
								if( socketPosition != origPos )
								{
									Grid.Remove( buildingObj );
									buildingObj.Position = socketPosition.ToFVector2();
								}

								buildingObj.ModifyProto( baseProto );
								if( socketPosition != origPos )
								{
									Grid.Add( buildingObj );
								}
								RTSBuilderEvents.SimEventFoundationChange( this, instanceItem.Key );

							}
						}
					}
				}

				templeBldg = InstanceTable.GetBuildingByInstanceID( AssociatedTemple );
				RTSBuilderEvents.SimEventTempleChanged( this, templeBldg.InstanceID, -1 );

				GodManager.SaveCurrentLoadout( god.Id, this );
            }
        }
        /// <summary>
        /// returns the sum of the stars of all card-backed buildings,
        /// not counting temples and walls
        /// </summary>
		public int GetTeamCost()
		{
			int teamCost = 0;
			foreach( var instanceItem in InstanceTable )
			{
				var buildingObj = instanceItem.Value as RTSBuilderObject;
				if( buildingObj.AssociatedCardIdx != -1 )
				{
					// These are substring checks, so any family containing "temple" or "wall" is
					// excluded.
					if( !buildingObj.ProtoBuilding.Family.Contains( "temple" ) &&
						!buildingObj.ProtoBuilding.Family.Contains( "wall" ) )
					{
						teamCost += buildingObj.RuntimeCardReference.Stars;
					}
				}
			}
			return teamCost;
		}

		/// <summary>
		/// Asserts and returns null when the card ID is not in the inventory. Both sides of the
		/// card–building link are set for the card that ends up backing the building.
		/// </summary>
		public RTSBuilderObject PlaceBuildingCard( int cardID, bool ignoreCaps, FVector2 location, 
			bool shouldConstruct = true, bool selectAfterPlacement = true, bool useCommands = false)
		{
			if( !CardManager.CardInventory.ContainsKey( cardID ) )
			{
				BFDebug.Assert( "mCardManager.CardInventory.ContainsKey( {0} ) = false, that's bad. Ignoring command.", cardID );
				return null;
			}
			RTSCardInstanceData cardData = CardManager.CardInventory[ cardID ];

			// Only walls may reuse a card already bound to a building. Any other bound card gets a
			// fresh 1-star copy of the same card ID, which then backs the new building.
			if( cardData.mAssociatedInstanceId != -1 && cardData.GetAssociatedProtoBuilding().IsWall == false )
			{
				cardData = new RTSCardInstanceData( cardData.CardId );
				cardData.SetStar( 1 );
				CardManager.AddCardInstance( cardData );
				cardID = cardData.mInventoryIdx;
			}

			var protoBuilding = cardData.GetAssociatedProto() as ProtoBuilding;

			RTSBuilderObject builderObject = null;
			// If we're going to place god tower
			if( ( (ProtoBuilding)cardData.Proto.GetProtoForLvl( 1 ) ).Family.Contains( "god tower" ) )
			{
				ProtoId godTowerProtoId = GetCurrentGod().GodTowerId;

				// If the card is a tower of a different god, a card for the current god's tower is
				// created with the same stars and sublevel. The building is bound to that card,
				// and the original card is left unlinked.
				if( !godTowerProtoId.Equals( cardData.CardId ) )
				{
					var currentCard = new RTSCardInstanceData( godTowerProtoId );
					CardManager.AddCardInstance( currentCard );
					currentCard.SetStar( cardData.Stars );
					currentCard.SetSublevel( cardData.GetSublevel() );
					cardData.mAssociatedInstanceId = -1;

					protoBuilding = currentCard.GetAssociatedProto() as ProtoBuilding;
					RuntimeCardReference cardRef = new RuntimeCardReference( protoBuilding, cardData.Stars, cardData.GetSublevel() );

					builderObject = PositionAndRegisterBuilding( cardRef, location, shouldConstruct );
					builderObject.AssociatedCardIdx = currentCard.mInventoryIdx;
					currentCard.mAssociatedInstanceId = builderObject.InstanceID;
				}
				else
				{
					RuntimeCardReference cardRef = new RuntimeCardReference( protoBuilding, cardData.Stars, cardData.GetSublevel() );
					builderObject = PositionAndRegisterBuilding( cardRef, location, shouldConstruct );
					builderObject.AssociatedCardIdx = cardData.mInventoryIdx;
					cardData.mAssociatedInstanceId = builderObject.InstanceID;
				}
			}
			else
			{
				RuntimeCardReference cardRef = new RuntimeCardReference( protoBuilding, cardData.Stars, cardData.GetSublevel() );
				builderObject = PositionAndRegisterBuilding( cardRef, location, shouldConstruct );
				builderObject.AssociatedCardIdx = cardData.mInventoryIdx;
				cardData.mAssociatedInstanceId = builderObject.InstanceID;
			}
			UpdateResourceCaps();

			// The first temple placed while none is associated becomes the associated temple and
			// sets up god powers. "ftue_temple" is matched as an exact family string.
			if( mAssociatedTemple == -1 )
			{
				if( protoBuilding.Family.Contains( "temple" ) || protoBuilding.Family.Equals( "ftue_temple" ) )
				{
					mAssociatedTemple = builderObject.InstanceID;
					UpdateGodPowersFromTemple( protoBuilding );
				}
			}
			// A player snapshot stat is logged only when the placement comes through commands.
			if( useCommands )
			{
				SimStats.StatsLogPlayerSnapshot();
			}
			
			RTSBuilderEvents.SimEventPlace( this, builderObject.InstanceID, builderObject.Proto.Id, selectAfterPlacement );

			return builderObject;
        }

		/// <summary>
		/// Removes the building but leaves its card's mAssociatedInstanceId as it was, unlike
		/// ReturnBuildingCard.
		/// </summary>
		public void RemoveBuildingFromSim( int buildingId )
		{
			var builderObj = InstanceTable.GetBuildingByInstanceID( buildingId );
			if( builderObj == null )
			{
				BFDebug.Assert( "RemoveBuildingFromSim - builderObj == null, that's bad. Ignoring call." );
				return;
			}

			UnregisterBuilding( builderObj );
		}

		/// <summary>
		/// Clears both sides of the card link before unregistering, so the card is free to be
		/// placed again. A missing building or card asserts and does nothing.
		/// </summary>
		public void ReturnBuildingCard( int buildingId )
		{
			var builderObj = InstanceTable.GetBuildingByInstanceID( buildingId );
			if( builderObj == null )
			{
				BFDebug.Assert( "CommandType.ReturnBuildingCard - builderObj == null, that's bad. Ignoring command." );
				return;
			}
			var cid = CardManager.GetInstance( builderObj.AssociatedCardIdx );
			if( cid == null )
			{
				BFDebug.Assert( "CommandType.ReturnBuildingCard - cid == null, that's bad. Ignoring command." );
				return;
			}
			cid.mAssociatedInstanceId = -1;
			builderObj.AssociatedCardIdx = -1;
			UnregisterBuilding( builderObj );
		}

		/// <summary>
		/// In dev mode each queued command is stamped with the current sim time as its RealTime
		/// before the base class queues it.
		/// </summary>
		public override void QueueCommand(RTSSimCommand command, bool internalToSim = false)
		{
			if( DevModeOn )
			{
				command.RealTime = Now;
			}
			
			base.QueueCommand(command, internalToSim);
		}

		/// <summary>
		/// Only acts on a building owned by this sim that has a task. The task is taken out of the
		/// queue, shifted, and queued again with its new times. With seconds = 30, shifting both
		/// start and completion keeps the duration the same, while justCompletionTime lengthens it
		/// by 30 seconds.
		/// </summary>
		public void AdjustBuildingTask( RTSBuilderObject building, FixedPointNumber seconds, bool justCompletionTime = false )
		{
			if( building != null && building.BuilderSim == this )
			{
				var taskCommand = building.TaskCommand;
				if( taskCommand != null )
				{
					RemoveCommand( taskCommand );
					taskCommand.CompletionTime += TimeUtils.ToTimeSpan( seconds );
					if( !justCompletionTime )
						taskCommand.StartTime += TimeUtils.ToTimeSpan( seconds );
					QueueCommand( taskCommand, false );
				}
			}
		} // AdjustBuildingTask()

		public void StartSession( DateTime now, string sessionId )
		{
			// Must run before Update(now), because Now still holds the previous session's time at
			// this point.
			SimStats.StoreLastSessionInfo( Now ); 

			SimStats.StoreThisSessionInfo( now, sessionId );

			StatsTracking.LogBFESessionStart();
			StatsTracking.LogBFEGuildStatus(); // get guild details at start of app session
			StatsTracking.LogBFECardSnapshot();
			Update( now );

			// Ambient spawning is checked only when at least one building exists.
			if( Buildings.Count > 0 )
			{
				CheckAmbientSpawn( true );
			}

			if( QuestManager != null )
			{
				QuestManager.OnSessionRestart();
			}
		} // StartSession()
	} // END class RTSBuilderSim
} // END namespace EVVONEX.PELMEVEL.RTS
