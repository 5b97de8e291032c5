using UnityEngine;
using System;

using EVVONEX.Core;
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS {
	/// <summary>
	/// Moves a unit along a single precomputed grid path. The path is registered with the pather
	/// while the order is post-initialized so other units route around it.
	/// </summary>
	public sealed class MoveWithPathOrder : UnitOrder {
		
		public GridPath Path;
		
		MoveWithPathOrder() {
			mPathFollower = new GridPathFollower();
		}
		
		public MoveWithPathOrder( RTSBattleObject unit, RTSBattleObject target, GridPath reachablePath, bool delayPostInit = false ) : this() {
			
			// If a target was specified, use that to define the position to move to, not the unit.position.
			// This allows one in tiebreaker situations to move to a position and stand there and not have to
			// wonder about where it's supposed to be going as it moves and updates its position as it goes.
			// Or wonder whether it can be hit in that spot, as it usually will have been able to on the previous
			// computer frame but then when it gets to the previous spot it can't because it's outside its own
			// range and has to plan a new path to its target.
			// - simplest is to use the target's center point which should be reliable and provides the margin
			//   needed to avoid running into the exact same spot as another unit taking the opposite tiebreaker
			//   to this one.
			
			if( reachablePath == null ) {
				BFDebug.Assert( "reachablePath != null" );
			}
			
			Unit = unit;
			// Uses the target's center rather than the unit's own position. This makes the
			// destination fixed and gives a margin from units taking the opposite tiebreaker.
			Location = target.CenterPoint;
			Sim = unit.mSimulation;
			Path = reachablePath;
			
			// intentionally NOT called by unit.StartOrder() because it is made to require this code be called immediately in the tactics state so that the unit simply starts it, for code flow simplicity and to avoid a second call into the simulation while being border sorted for team total ability power, causing reentry errors
			if( Path != null && !delayPostInit ) {
				PostInitialize();
			}
		}
		
		public override GridPath GetUnderlyingPath() {
			return Path;
		}
		
		public override void Reset() {
			base.Reset();
			Path = null;
		}
		
		public override void Dispose() {
			// Unregisters only when PostInitialize ran, because paths built by the factory methods
			// are not registered until then.
			if( Sim != null && Path != null && IsPostInitialized ) {
				Sim.Grid.Pather.UnregisterActivePath( Unit, Path );
			}
			Path = null;
			base.Dispose();
		}
		
		public void PostInitialize() {
			if( IsPostInitialized ) {
				return;
			}

			Sim.Grid.Pather.RegisterActivePath( Unit, Path );
			mPathFollower.Initialize( Path, Unit );

			IsPostInitialized = true;
		}
		
		/// <summary>
		/// Returns an order that is not post-initialized. The caller must call PostInitialize
		/// before it moves.
		/// </summary>
		public static MoveWithPathOrder CreateRandom( RTSBattleObject unit, int distance, FixedPointNumber turnChance ) { // for wandering elementals only

			// this would be a terribly inefficient use of CalculatePath() because Path()
			//  wants to scan from source to target, but for this purpose there is no target,
			//  and must perform very fast in a sim with lots of elementals that are all moving, so
			//  a bounding box of all objects is passed to RandomPath() to limit where it looks.
			
			RTSGridPather pather = unit.mSimulation.Grid.Pather;
			
			pather.Initialize();
			// A wander does not need to avoid other units' planned paths.
			pather.IgnoreActivePaths = true;
			
			Vec2i16 startPos;
			Vec2i16 endPos;
			
			if( unit.IsElemental ) {

				// Starts with an inverted box so the first object sets both corners. The max
				// corner adds the footprint's x to both axes, so the footprint is treated as
				// square.
				startPos = new Vec2i16( Int16.MaxValue, Int16.MaxValue );
				endPos = new Vec2i16( Int16.MinValue, Int16.MinValue );
				foreach( var kvp in unit.mSimulation.InstanceTable ) {
					RTSSimObject obj = kvp.Value;
					if( obj != null ) {
						Vec2i16 pos = obj.Position.ToVec2i16();
						short footprint = obj.ProtoUnit.Footprint.x;
						if( startPos.x > pos.x ) { // there's no good min function in the vec2i16g
							startPos.x = pos.x;
						}
						if( startPos.y > pos.y ) {
							startPos.y = pos.y;
						}
						if( endPos.x < pos.x + footprint ) { // there's no good max function in the vec2i16g
							endPos.x = (short)(pos.x + footprint);
						}
						if( endPos.y < pos.y + footprint ) {
							endPos.y = (short)(pos.y + footprint);
						}
					}
				}
				// The box never shrank, so no objects were found. The search area falls back to
				// the whole short range.
				if( startPos.x == Int16.MaxValue ) {
					startPos.x = Int16.MinValue;
					startPos.y = Int16.MinValue;
					endPos.x = Int16.MaxValue;
					endPos.y = Int16.MaxValue;
				}
				
			} else {
				startPos.x = Int16.MinValue;
				startPos.y = Int16.MinValue;
				endPos.x = Int16.MaxValue;
				endPos.y = Int16.MaxValue;
			}
			
			// The footprint must be set before pathing, because the path checks use the unit's
			// size.
			pather.SetFootprint( unit );
			GridPath path = pather.RandomPath( unit, distance, turnChance, startPos, endPos );
			
			if( path == null ) {
				return null;
			}
			
			MoveWithPathOrder resultOrder = new MoveWithPathOrder();
			resultOrder.Unit = unit;
			resultOrder.Sim = unit.mSimulation;
			resultOrder.Path = path;
			return resultOrder;
		}
		
		public static MoveWithPathOrder Create( RTSBattleObject unit, FVector2 position, bool playerOrder = false, bool forDefensivePosition = false ) {
			
			RTSGridPather pather = unit.mSimulation.Grid.Pather;
			
			pather.Initialize();
			if( forDefensivePosition ) {
				pather.IgnoreActivePaths = true;
			} else {
				// Normal moves honor other units' reserved destination cells. Defensive moves
				// ignore active paths instead.
				pather.UseReservedDestinationCells( unit );
			}
			pather.SetFootprint( unit );

			GridPath path = null;
			// Player orders first try a path that counts dynamic obstructions. If that fails, they
			// fall back to the normal path like AI orders.
			if( playerOrder ) {
				pather.ForceIncludeDynamicObstructions = true;
				path = pather.Path( unit, position, false );
				pather.ForceIncludeDynamicObstructions = false;
			}
			if( path == null ) {
				path = pather.Path( unit, position, forDefensivePosition );
			}

			if( forDefensivePosition ) {
				// Reset here because the pather is shared by the whole simulation. Leaving the
				// flag set would affect the next user.
				pather.IgnoreActivePaths = false;
			}
			
			if( path == null ) {
				return null;
			}
			
			MoveWithPathOrder resultOrder = new MoveWithPathOrder();
			resultOrder.Unit = unit;
			resultOrder.Location = position;
			resultOrder.Sim = unit.mSimulation;
			resultOrder.Path = path;
			
			return resultOrder;
		}
		
		protected override bool UpdateOrder() {
			
			// Ends the order when the unit is gone or dead, or when there is no path to follow.
			if( Unit == null || Unit.IsDead || Path == null ) {
				return true;
			}
			
			UpdatePathFollower( false );
			
			return mPathFollower.DonePathing;
		}
		
	}
	
}
