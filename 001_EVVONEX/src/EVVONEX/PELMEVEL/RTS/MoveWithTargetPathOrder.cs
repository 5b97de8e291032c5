/*
 * Moves a unit along a grid path toward another battle object and repaths while that object moves.
 * Each frame UpdateOrder asks UpdateForNewTargetPosition whether the target has drifted far enough
 * to need a new path, then advances the path follower. A path is registered with the simulation's
 * pather in PostInitialize, and is unregistered before each repath and on Dispose.
 * IsPostInitialized records whether that registration is in place. A failed repath cancels the
 * order, while an exhausted per-frame pathfinding budget just retries next frame.
 */
namespace EVVONEX.PELMEVEL.RTS
{
	using UnityEngine;
	using EVVONEX;
	using Core.Math;
	
	public sealed class MoveWithTargetPathOrder : UnitOrder
	{
		public GridPath Path;
		public RTSBattleObject TargetUnit;
		
		/// <summary>
		/// Result codes of UpdateForNewTargetPosition: UpdateOrder cancels on Failed, waits on
		/// CannotPathThisFrame and moves on after Success or NoNeed.
		/// </summary>
		const int cUpdateForNewTargetPosition_Failed = 0;
		const int cUpdateForNewTargetPosition_Success = 1;
		const int cUpdateForNewTargetPosition_NoNeed = 2;
		const int cUpdateForNewTargetPosition_CannotPathThisFrame = 3;
		
		/// <summary>
		/// When set, the tolerance test is skipped and a repath is always attempted.
		/// </summary>
		bool mForceRepath;
		
		
		MoveWithTargetPathOrder()
			: base()
		{
			mPathFollower = new GridPathFollower();
		}
		
		public MoveWithTargetPathOrder(RTSBattleObject unit, RTSBattleObject target)
			: this()
		{
			Unit = unit;
			TargetUnit = target;
			Location = target.CenterPoint;
			Sim = unit.mSimulation;
			
			// Builds the first path right away; Location already equals the target's centre here,
			// so the tolerance test is skipped for this first path.
			mForceRepath = true;
			UpdateForNewTargetPosition();
			mForceRepath = false;

			if (Path == null)
			{
				BFDebug.Assert("Path != null. {0} -> {1}", unit, target);
			}
				
		}
		
		/// <summary>
		/// Takes a path the caller already computed. With delayPostInit set, the path is not
		/// registered until PostInitialize is called, and Dispose unregisters only after that call.
		/// </summary>
		public MoveWithTargetPathOrder(RTSBattleObject unit, RTSBattleObject target, GridPath reachablePath, bool delayPostInit = false)
			: this()
		{
			if (reachablePath == null)
			{
				BFDebug.Assert("reachablePath != null");
			}
			Unit = unit;
			TargetUnit = target;
			Location = target.CenterPoint;
			Sim = unit.mSimulation;
			
			Path = reachablePath;
			
			// Post-initialization may be delayed so the path can still be updated first.
			if (Path != null && !delayPostInit)
			{
				PostInitialize();
			}
		}
		
		public override GridPath GetUnderlyingPath()
		{
			return Path;
		}
		
		public override void Reset()
		{
			base.Reset();
			
			Path = null;
			TargetUnit = null;
		}
		
		public override void Dispose()
		{
			if (Sim != null)
			{
				if (Path != null && IsPostInitialized)
				{
					Sim.Grid.Pather.UnregisterActivePath(Unit, Path);
				}
				Path = null;
				TargetUnit = null;
			}
			
			base.Dispose();
		}
		
		/// <summary>
		/// A second call does nothing. The repath code clears IsPostInitialized first, so the new
		/// path gets registered and the follower restarts from the unit's current position.
		/// </summary>
		public void PostInitialize()
		{
			if (IsPostInitialized)
			{
				return;
			}
			
			Sim.Grid.Pather.RegisterActivePath(Unit, Path);
			
			mPathFollower.Initialize(Path, Unit.Position);
			
			IsPostInitialized = true;
		}

		int UpdateForNewTargetPosition()
		{
			// Tolerance is twice the target's footprint, so a 3x2 footprint gives 6x4. While the
			// target's centre is within that of Location, no path is rebuilt.
			Vec2i16 sub = TargetUnit.Proto.Footprint * 2;
			if (!mForceRepath && Location.ToVec2i16().WithinTolerance(TargetUnit.CenterPoint.ToVec2i16(), sub))
			{
				return cUpdateForNewTargetPosition_NoNeed;
			}
			
			if (!Sim.CanUnitUpdatePathfindStillThisFrame)
			{
				return cUpdateForNewTargetPosition_CannotPathThisFrame;
			}
			
			RTSGridPather pather = Sim.Grid.Pather;
			pather.Initialize();
			
			// Clear unit + path caches first.
			if (Path != null)
			{
				// The old path's registration and the unit's reserved attack destination are
				// dropped before the search. The follower's nearest raw point on the old path
				// seeds the start position, as a hint only.
				pather.UnregisterActivePath(Unit, Path);
				Unit.DropAttackReservedDestination("UpdateForNewTargetPosition");
				
				GridPath.Waypoint pathUnitClampAsHintOnly = mPathFollower.ClampToNearestRawPointResult(Unit.Position);
				if (pathUnitClampAsHintOnly.IsValid)
				{
					pather.StartPositionOverride = pathUnitClampAsHintOnly.Position;
				}
			}
			
			pather.UseReservedDestinationCells(Unit);
			pather.SetFootprint(Unit);
			
			// But then pathfind one last time on the actual units.
				var targetUnit = TargetUnit;
				var targetParams = new RTSBattleObject.TryToReachTargetParams() { ForceIgnorePathSharing = true };
				RTSBattleObject.TargetStackData sharedMoveOrder;
				// Paths to the target itself with a range of zero. A result naming a different
				// unit, or carrying no move order, is discarded.
				if (Unit.TryToReachTarget(targetUnit, FixedPointNumber.Zero, targetParams, out sharedMoveOrder))
				{
					if (sharedMoveOrder.UnitId != targetUnit.InstanceID || sharedMoveOrder.MoveOrder == null)
					{
						Path = null;
						targetUnit = null;
					}
					else
					{
						Path = sharedMoveOrder.MoveOrder.GetUnderlyingPath();
						
						// Clear out stack info
						sharedMoveOrder.Clear();
					}
				}
				else
				{
					Path = null;
					Sim.PauseEditorOnNextUpdate = true;
				}
				
			pather.Stats.FrameTotalPathFindsForMoveWithTargetPathOrder++;
			
			// If we haven't changed to an attackable target but CanTargetObstructions is flagged,
			// we're fine. If we have changed to an attackable target, we shouldn't fake the repath.
			if (targetUnit != TargetUnit && !CanTargetObstructions)
			{
				Path = null;
			}
				
			if (Path != null)
			{
				// Use the new targetUnit if it changed.
				if (targetUnit != TargetUnit)
				{
					Unit.SetObstructionTarget(targetUnit);
					TargetUnit = targetUnit;
				}
				
				// We re-pathed
				IsPostInitialized = false;
				PostInitialize();
				
				// Refreshing Location makes the next tolerance test measure from where the target
				// stood when this path was built.
				Location = TargetUnit.CenterPoint;
				
				Movement.UpdatedPathToMovingTarget = true;
				
				Unit.AddAttackReservedDestination(true);
			}
			
			return Path != null ? cUpdateForNewTargetPosition_Success : cUpdateForNewTargetPosition_Failed;
		}
		
		protected override bool UpdateOrder()
		{
			bool tryUpdate = true;
			// A missing or dead unit or target, or a missing path, ends the order at once without
			// moving.
			if (Unit == null || Unit.IsDead
				|| TargetUnit == null || TargetUnit.IsDead
				|| Path == null || mPathFollower == null)
			{
				tryUpdate = false;
			}

			if (tryUpdate)
			{
				int ufmResult = UpdateForNewTargetPosition();
				if (ufmResult == cUpdateForNewTargetPosition_Failed)
				{
					// Returning true right after CancelMovement lets Update mark the order
					// finished this frame.
					Unit.AddTemporaryImpossibleTarget(TargetUnit);
					
					CancelMovement();
					return true;
				}
				else if (ufmResult == cUpdateForNewTargetPosition_CannotPathThisFrame)
				{
					// Try again next frame - we're CPU limited this frame.
					return false;
				}
				
				UpdatePathFollower();
				
				bool isPathDone = false;
				
				if (mPathFollower.DonePathing || TargetUnit.IsDead)
				{
					isPathDone = true;
				}
				
				return isPathDone;
			}

			return true;
		}
	}
}
