/*
 * Base for orders a unit carries out over several frames. Update is the per-frame entry point: it
 * clears last frame's movement flags, turns a pending cancel into finished, and otherwise calls
 * the subclass's UpdateOrder. A true result from UpdateOrder finishes the order, after which
 * Update does nothing. Subclasses move the unit through UpdatePathFollower, which advances
 * mPathFollower and records the step in Movement. Status bits live in one BitVector32 indexed by
 * BaseFlags.
 */
namespace EVVONEX.PELMEVEL.RTS
{
	using System;
	using EVVONEX;
	using Core.Collections;
	using Core.Math;
	using Core.Time;
	using ProtoData;
	
	public abstract class UnitOrder : IDisposable
	{
		protected enum BaseFlags
		{
			IsPlayerOrder,
			IsCanceled,
			IsBusy,
			IsFinished,
			IsPostInitialized,
			CanTargetObstructions,
			
			/// <summary>
			/// Number of flags, not a flag itself.
			/// </summary>
			cMaxCount,
		}
		
		
		protected BitVector32 mFlags;
		
		public FVector2 Location;
		
		public RTSBattleSim Sim;
		public RTSBattleObject Unit;
		
		protected GridPathFollower mPathFollower;
		public UnitMovementData Movement = UnitMovementData.Invalid;
		
		
		protected UnitOrder()
		{
		}
			
		public bool IsPlayerOrder
		{
			get { return mFlags[(int)BaseFlags.IsPlayerOrder]; }
			set { mFlags[(int)BaseFlags.IsPlayerOrder] = value; }
		}
		
		public bool IsCanceled
		{
			get { return mFlags[(int)BaseFlags.IsCanceled]; }
			protected set { mFlags[(int)BaseFlags.IsCanceled] = value; }
		}
		
		public bool IsBusy
		{
			get { return mFlags[(int)BaseFlags.IsBusy]; }
			protected set { mFlags[(int)BaseFlags.IsBusy] = value; }
		}
		
		public bool IsFinished
		{
			get { return mFlags[(int)BaseFlags.IsFinished]; }
			private set { mFlags[(int)BaseFlags.IsFinished] = value; }
		}
		
		protected bool IsPostInitialized
		{
			get { return mFlags[(int)BaseFlags.IsPostInitialized]; }
			set { mFlags[(int)BaseFlags.IsPostInitialized] = value; }
		}
		
		public bool CanTargetObstructions
		{
			get { return mFlags[(int)BaseFlags.CanTargetObstructions]; }
			set { mFlags[(int)BaseFlags.CanTargetObstructions] = value; }
		}
		
		public bool IsFinishedOrCanceled { get { return IsFinished || IsCanceled; } }
		
		/// <summary>
		/// Without a path follower, both path locations fall back to Location.
		/// </summary>
		public FVector2 NextPathLocation
		{
			get
			{
				if (mPathFollower != null)
				{
					return mPathFollower.NextPosition;
				}
				return Location;
			}
		}
		public FVector2 CurPathLocation
		{
			get
			{
				if (mPathFollower != null)
				{
					return mPathFollower.Position;
				}
				return Location;
			}
		}
		
		/// <summary>
		/// Dispose runs first, while Sim, Unit and the follower are still set, so subclass cleanup
		/// can use them before the references are cleared.
		/// </summary>
		public virtual void Reset()
		{
			Dispose();
			mFlags.Clear();
			
			Location = FVector2.Zero;
			Sim = null;
			Unit = null;
			mPathFollower = null;
		}
		
		public virtual void Dispose()
			{ }
		
		
		public virtual GridPath GetDestinationPath()
		{
			return GetUnderlyingPath();
		}
		public Vec2i16 GetDestinationPosition()
		{
			GridPath path = GetDestinationPath();
			FVector2 fvec;
			if (path != null && path.TryGetDestinationWaypoint(out fvec))
			{
				return fvec.ToVec2i16();
			}
			// NegativeOne signals that there is no path or no destination waypoint.
			return Vec2i16.NegativeOne;
		}
		
		protected abstract bool UpdateOrder();
		public virtual GridPath GetUnderlyingPath()
			{ return null; }
		
		
		public void CancelMovement()
		{
			// Invariants: 
			//	Don't stop movement if we are finished, just set this flag.
			//  Other code will be responsible for stopping.
			UpdatePathFollower(forCancel:true);
			
			if (!IsFinished)
			{
				IsCanceled = true;
			}
		}

		protected void UpdatePathFollower(bool forCancel = false)
		{
			if (mPathFollower != null && !IsFinished && !IsCanceled)
			{
				FixedPointNumber moveSpeed = Unit.MoveSpeed;
				// Step length is move speed times the simulation delta, so a speed of 4 with a
				// delta of 0.25 gives 1.
				FixedPointNumber distance = moveSpeed * Unit.mSimulation.Delta.ToFixedPointNumber();
				
				Movement.PathTimestamp = mPathFollower.Path.CreationGameTime;
				Movement.Speed = moveSpeed;
				Movement.DistanceTraveled = distance;
				Movement.LastPosition = Unit.Position;
				Movement.CanceledMovement = forCancel;
				
				if (forCancel)
				{
					mPathFollower.FollowToNearestRawPoint(distance, Movement.LastPosition);
				}
				else
				{
					mPathFollower.FollowPath(distance, Movement.LastPosition);
				}
				
				Movement.NewPosition = mPathFollower.Position;
				
				Movement.Waypoint = mPathFollower.NextPosition;
				Movement.FinishedPath = mPathFollower.DonePathing;
				
				Unit.MoveTo(Movement.NewPosition);
			}
			
			else if (Movement.IsValid)
			{
				Movement = UnitMovementData.Invalid;
			}
		}
		
		public void Update()
		{
			if (Movement.IsValid)
			{
				Movement.ClearFlags();
			}
			
			// A cancel set since the last update becomes finished here, without calling
			// UpdateOrder again.
			if (!IsFinished)
			{
				if (IsCanceled)
				{
					IsFinished = true;
				}
				else
				{
					IsFinished = UpdateOrder();
				}
			}
		}
	}

}
