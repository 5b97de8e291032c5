using System;
using System.Collections.Generic;
using EVVONEX.Core.Collections;

using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;
using EVVONEX.PELMEVEL.RTS.ProtoData;

#pragma warning disable 0169,0649

namespace EVVONEX.PELMEVEL.RTS {

#region BattleEventInstigatorData

	/// <summary>
	/// Who or what caused a battle event. The struct default has IsNotNull false but UnitId 0, so
	/// use Null instead of default to get the -1 and negative sentinels.
	/// </summary>
	public struct BattleEventInstigatorData {
		public static BattleEventInstigatorData Null {
			get {
				// we need to be able to set this to null
				return new BattleEventInstigatorData {
					IsNotNull			= false,
					
					UnitId				= -1,
					CenterPoint			= FVector2.NegativeOne,
				};
			}
		} // end public static BattleEventInstigatorData Null

		public void	Set( RTSBattleObject instigatorUnit, int abilityIndex = -1, int abilityEffectIndex = -1 ) {
			// A null unit leaves the struct untouched, including IsNotNull.
			if ( instigatorUnit == null ) {
				return;
			}

			this.IsNotNull			= true;

			this.UnitId				= instigatorUnit.InstanceID;
			this.CenterPoint		= instigatorUnit.CenterPoint;
			if ( abilityIndex >= 0 ) {
				// The ability is looked up by index on the unit; a negative ability index skips
				// the effect index too.
				this.Ability		= instigatorUnit.Abilities[ abilityIndex ];
				if ( abilityEffectIndex >= 0 ) {
					this.AbilityEffect = this.Ability.Effects[ abilityEffectIndex ];
				}
			}
		} // end public void Set()

		public void	SetFromUnitAndEffect( RTSBattleSim sim, int instigatorId, RTSBaseEffect effectInstigator ) {
			this.IsNotNull		= true;

			this.UnitId			= instigatorId;
			// -1 means no source unit; CenterPoint then keeps its prior value, which is the
			// negative sentinel if this started as Null.
			if ( instigatorId != -1 ) {
				this.CenterPoint	= sim.InstanceTable.GetUnitByInstanceID( instigatorId ).CenterPoint;
			}

			this.AbilityEffect	= effectInstigator;
			if ( effectInstigator != null ) {
				this.Ability		= effectInstigator.ParentAbility;
			}
		} // end public void SetFromUnitAndEffect()

		public void	SetFromRuntimeEffect( RTSBattleSim sim, RTSEffectArgs instigatorArgs, RTSBaseEffect effect = null ) {
			this.IsNotNull		= true;

			this.UnitId			= instigatorArgs.SourceId;
			this.CenterPoint	= instigatorArgs.GetSourceCenterOfEffect( sim );

			if ( effect != null ) {
				this.Ability		= effect.ParentAbility;
				this.AbilityEffect	= effect;
			}
		} // end public void SetFromRuntimeEffect()

		/// <summary>
		/// This overload sets no CenterPoint, so HasCenterPoint depends on the value the struct
		/// started with.
		/// </summary>
		public void	SetFromRuntimeEffect( RTSBattleSim sim, RTSBaseEffect effectInstigator ) {
			if ( sim == null || effectInstigator == null ) {
				return;
			}

			this.IsNotNull		= true;

			this.UnitId			= effectInstigator.ParentAbility.OwnerUnitId;
			this.Ability		= effectInstigator.ParentAbility;
			this.AbilityEffect	= effectInstigator;
		} // end public void SetFromRuntimeEffect()

		public void	SetFromAbility( RTSBattleSim sim, RTSAbility ability, RTSEffectArgs instigatorArgs ) {
			this.IsNotNull		= true;

			this.UnitId			= instigatorArgs.SourceId;
			this.CenterPoint	= instigatorArgs.GetSourceCenterOfEffect( sim );
			this.Ability		= ability;
		} // end public void SetFromAbility()


		public ProtoAbility	ProtoAbility {
			get { return ( this.Ability != null ) ? this.Ability.Proto : null; }
		}

		public ProtoAbilityUx	ProtoAbilityUx {
			// Casts without checking, so the UxId must resolve to a ProtoAbilityUx or this throws.
			get { return ( this.Ability != null ) ? (ProtoAbilityUx)this.Ability.Proto.UxId.Proto : null; }
		}


		/// <summary>
		/// Used only if the Battle Sim Unit is null.
		/// </summary>
		/// 
		/// <remarks>
		/// Can't be fixed point, not passed to the simulation. Is a Unity Vector2 instead.
		/// </remarks>
		public FVector2	CenterPoint;


		public bool	IsNotNull;

		public bool	IsNull {
			get { return !this.IsNotNull; }
		}

		public bool	HasUnitId {
			get { return ( this.IsNotNull && this.UnitId >= 0 ); }
		}

		public bool	HasCenterPoint {
			// Negative coordinates mean unset; this is why Null uses NegativeOne for the point.
			get { return ( this.IsNotNull && this.CenterPoint.IsPositive ); }
		}


		/// <summary>
		/// -1 if not valid, else it will be the instance id of who caused the event.
		/// </summary>
		/// 
		/// <remarks>
		/// May not be a unit at the time of sim simulate, so always cache the ids when referencing sim units.
		/// </remarks>
		public int				UnitId;


		public RTSAbility		Ability;
		public RTSBaseEffect	AbilityEffect;
	} // end public struct BattleEventInstigatorData

#endregion

#region Concrete Event Types

	public abstract class RTSBattleSimUxEvent : RTSSimEvent {
	#region Construction

		protected RTSBattleSimUxEvent() { }

	#endregion

	#region Properties

		/// <value>Returns a typed property for type</value>
		public BattleEvent	UxEventType {
			// Assumes Type holds a BattleEvent value; nothing here checks the range.
			get { return (BattleEvent)this.Type; }
		}

	#endregion
	} // end public abstract class RTSBattleSimUxEvent


	public sealed class SummonUnitEvent : RTSBattleSimUxEvent {
		public ProtoId	ProtoUnitId	= ProtoId.Null;

		/// <summary>
		/// Only used for linking left and right terrain battles. Used because if both devices spawn the same unit each frame in a very close time but order is different from some
		/// slight timing issue the shadow HP queues would get messed up since you can't detmerine if one unit was skipping a frame or that both units are just different. In the event
		/// that order is different and we're using ShadowHP the ID can be used to properly assign the health to its representation rather than simply relying on the time at which it arrived.
		/// </summary>
		public int			InstanceId		= -1;
	} // end public sealed class SummonUnitEvent


	public sealed class UnitDiedEvent : RTSBattleSimUxEvent {
		public BattleEventInstigatorData	Instigator		= BattleEventInstigatorData.Null;

		/// <summary>
		/// Only used for linking left and right terrain battles
		/// </summary>
		public int							TargetId		= -1;

		/// <summary>
		/// If the unit died in a certain manner, such as stoned it will display differently in UX. This lets UX know to do that instead.
		/// </summary>
		public bool							Stoned;
	} // end public sealed class UnitDiedEvent

	/// <summary>
	/// Can be things like:
	/// - Meteor
	/// - Burrow
	/// - Launch
	/// - Piggyback
	/// </summary>
	public sealed class PlayEffectInWorldEvent : RTSBattleSimUxEvent {
		public RTSAbility					Ability;
		public FVector2						TargetPos;

		public ProtoAbilityUx				AbilityUx;
	} // end public sealed class PlayEffectInWorldEvent

	public sealed class AttackEvent : RTSBattleSimUxEvent {
		public BattleEventInstigatorData	Attacker		= BattleEventInstigatorData.Null;

		/// <summary>
		/// Only used for linking left and right terrain battles. Used when the damage of the event is to another team.
		/// </summary>
		public int							TargetId		= -1;
		public DamageValue					EstimatedDamagePercentage;

		/// <summary>
		/// Used by UX to determine where to spawn a projectile from when it's ranged and the source was not a unit.
		/// </summary>
		public FVector2						StartPoint;

		/// <summary>
		/// Used by UX to determine end point when the event is ranged.
		/// </summary>
		public FVector2						EndPoint;

		/// <summary>
		/// If this is a delayed projectile event, this is set to the game time the projectile is going to be launched.
		/// </summary>
		public TimeSpan						BulletLaunchTime = RTSSimulation.cInvalidGameTime;
		
		/// <summary>
		/// If this is a delayed projectile event, this is set to the game time the projectile is going to hit its target.
		/// </summary>
		public TimeSpan						BulletHitTime	  = RTSSimulation.cInvalidGameTime;
	} // end public sealed class AttackEvent

	public sealed class ChainLightningEvent : RTSBattleSimUxEvent {
		public BattleEventInstigatorData	Instigator		= BattleEventInstigatorData.Null;

		/// <summary>
		/// Used to pull the effect from.
		/// </summary>
		public int							SourceID		= -1;

		/// <summary>
		/// Used to pull the effect from.
		/// </summary>
		public int							TargetID		= -1;

		/// <summary>
		/// The simulation calculates the travel time, so send the travel speed to the view so it can stay in sync.
		/// </summary>
		public FixedPointNumber				ProjectileSpeed;
	} // end public sealed class ChainLightningEvent


	public sealed class TauntEvent : RTSBattleSimUxEvent {
		public bool					Taunt;
		public ProtoId				ProtoAbilityUX;

		/// <summary>
		/// Only used for linking left and right terrain battles.
		/// </summary>
		public int					TargetID = -1;
	} // end public sealed class TauntEvent


	public sealed class CharmEvent : RTSBattleSimUxEvent {
		public bool					Charmed;
		public ProtoId				ProtoAbilityUX;

		/// <summary>
		/// Only used for linking left and right terrain battles.
		/// </summary>
		public int					TargetID = -1;
	} // end public sealed class CharmEvent


	public sealed class HealOverTimeEvent : RTSBattleSimUxEvent {
		public bool					Healing;
		public ProtoId				ProtoAbilityUX;

		/// <summary>
		/// Only used for linking left and right terrain battles.
		/// </summary>
		public int					TargetID = -1;
	} // end public sealed class HealOverTimeEvent


	public sealed class TauntUnitResponseEvent : RTSBattleSimUxEvent {
		/// <summary>
		/// Only used for linking left and right terrain battles.
		/// </summary>
		public int	ResponderInstanceID = -1;
	} // end public sealed class TauntUnitResponseEvent


	public sealed class FlaredUnitResponseEvent : RTSBattleSimUxEvent {
		/// <summary>
		/// Only used for linking left and right terrain battles.
		/// </summary>
		public int	ResponderInstanceID = -1;
	} // end public sealed class FlaredUnitResponseEvent


	public sealed class ResourcesStolenEvent : RTSBattleSimUxEvent {
		public int GoldStolen;
		public int FoodStolen;
		public int WoodStolen;

		/// <summary>
		/// Only used for linking left and right terrain battles.
		/// </summary>
		public int InstanceId = -1;

	} // end public sealed class ResourcesStolenEvent.


	public sealed class RewardItemsReleasedEvent : RTSBattleSimUxEvent {
		public RandomItemResult Item;

		/// <summary>
		/// Only used for linking left and right terrain battles.
		/// </summary>
		public int TargetId = -1;
	} // end public sealed class RewardItemsReleasedEvent


	public sealed class BattleStartedEvent : RTSBattleSimUxEvent {
	} // end public sealed class BattleStartedEvent


	public sealed class BattleCompletedEvent : RTSBattleSimUxEvent {
		public bool					Victorious;
		public BattleSummary		BattleSummary;
		public GeneratedBattle      GeneratedBattle;
		public bool					Scouting;
		public bool					ReturnToBuilder;
		public ProtoId				MapId = ProtoId.Null;

	} // end public sealed class BattleCompletedEvent


	public sealed class BattleEndingDueToIdleUnitsEvent : RTSBattleSimUxEvent {
		public Lifecycle	State;
		public TimeSpan		Time	= RTSSimulation.cInvalidGameTime;

		public enum			Lifecycle : int {
			CountdownStart, End, Canceled
		}

		public TimeSpan	CountdownFinishTime {
			get {
				// Zero unless the countdown is starting, so End and Canceled never report a finish
				// time.
				return ( this.State == Lifecycle.CountdownStart ) ? this.Time : TimeSpan.Zero;
			}
		}
	} // end public class BattleEndingDueToIdleUnitsEvent


	public sealed class ModifyHealthEvent : RTSBattleSimUxEvent {
		public BattleEventInstigatorData	Instigator = BattleEventInstigatorData.Null;

		/// <summary>
		/// Only used for linking left and right terrain battles.
		/// </summary>
		public int							TargetId = -1;

		public DamageValue					Damage;
	} // end public sealed class ModifyHealthEvent


	public sealed class DeployLocationInvalidEvent : RTSBattleSimUxEvent {
		public ProtoId	UnitId			= ProtoId.Null;
		public string	TempDetails;
	} // end public sealed class DeployLocationInvalidEvent.


	public sealed class InvokeUserActivatedAbilityResponseEvent : RTSBattleSimUxEvent {
		public InvokeUserActivatedAbilityResult	Result;
	} // end public sealed class InvokeUserActivatedAbilityResponseEvent


	public sealed class SpawnFlareEvent : RTSBattleSimUxEvent {
		public FVector2		Location;

		/// <summary>
		/// Only used for linking left and right terrain battles.
		/// </summary>
		public int			TargetId = -1;
	} // end public sealed class SpawnFlareEvent


	public sealed class BattleStarGainedEvent : RTSBattleSimUxEvent {
		public List<bool>			StarList;
	} // end public sealed class BattleStarGainedEvent


	public sealed class CastAbilityInvalidEvent : RTSBattleSimUxEvent {
		public AbilityCanInvokeResult	CanInvokeResult = AbilityCanInvokeResult.Failure;
		public ProtoAbility				Ability;
	} // end public sealed class CastAbilityInvalidEvent


	public sealed class ArmyChangedEvent : RTSBattleSimUxEvent {
		/// <summary>
		/// Used by UX to indicate if a slot needs to show a new deployable and the Red/Blue bubbles need to bounce,
		/// or if its just changed up (moves around)
		/// </summary>
		public bool	SquadDeployed;

	} // end public sealed class ArmyChangedEvent.

#region Abilities

	public sealed class AbilityCastEvent : RTSBattleSimUxEvent {
		/// <summary>
		/// Amount of power cast.
		/// </summary>
		public int PowerCast = 0;
	} // end public sealed class AbilityCastEvent.

	public sealed class DamageOverTimeEvent : RTSBattleSimUxEvent {
		public EventKind	Kind;

		public BattleEventInstigatorData	Instigator		= BattleEventInstigatorData.Null;

		/// <summary>
		/// If we have a unit attacking the state, and it is applying DOT, this will also be filled out.
		/// </summary>
		/// 
		/// <remarks>
		/// Only used for linking left and right terrain battles.
		/// </remarks>
		public int							TargetId		= -1;


		public TimeSpan						FinalTick;
		public bool							FinishedDueToClearAll;
		public EffectLifeTimeHandle			ExpirationHandle = EffectLifeTimeHandle.Null;


		public enum EventKind : int {
			None		= 0,

			Started,
			Finished,
		}
	} // end public sealed class DamageOverTimeEvent


	public sealed class StunnedUnitEvent : RTSBattleSimUxEvent {
		public EventKind	Kind;

		public BattleEventInstigatorData	Instigator = BattleEventInstigatorData.Null;

		/// <summary>
		/// Only used for linking left and right terrain battles.
		/// </summary>
		public int							TargetId = -1;

		/// <value>Last game time, forgive this ability to play out into the end of the frame</value>
		public TimeSpan						FinalTick	= RTSSimulation.cInvalidGameTime;

		/// <summary>
		/// The final end location that the is stunned unit will be at. Ignore if not a throw
		/// unit callback.
		/// </summary>
		public FVector2						EndPos;

		/// <summary>
		/// If this stun is knockback and not just a normal stun, this will be true.
		/// </summary>
		public bool							IsKnockback;

		/// <summary>
		/// If this stun is for throw unit and not just a normal stun, this will be true.
		/// </summary>
		public bool							IsThrowUnit;

		/// <summary>
		/// If this stun is for finisher victim and not just a normal stun, this will be true.
		/// </summary>
		public bool							IsFinisherVictim;

		/// <summary>
		/// If this stun is for flinch and not just a normal stun, this will be true
		/// </summary>
		public bool							IsFlinch;

		/// <summary>
		/// If this stun is for Cyclone and not just a normal stun, this will be true.
		/// </summary>
		public bool							IsCyclone;

		/// <summary>
		/// If this stun is panic and not just a normal stun, this will be true.
		/// </summary>
		public bool							Panic;

		/// <summary>
		/// If the stun is an indefinite stun, this will be true
		/// </summary>
		public bool							IsIndefinite;


		public enum EventKind : int {
			None		= 0,

			Started,
			Finished,
			Extended,
		}


		public bool	IsStart {
			get { return ( this.Kind == EventKind.Started ); }
		}

		public bool	IsEnd {
			get { return ( this.Kind == EventKind.Finished ); }
		}

		public bool	IsExtended {
			get { return ( this.Kind == EventKind.Extended ); }
		}
	} // end public sealed class StunnedUnitEvent


	public sealed class UxChangedEvent : RTSBattleSimUxEvent {
		public EventKind	Kind;

		/// <summary>
		/// Only used for linking left and right terrain battles.
		/// </summary>
		public int			TargetId = -1;

		public ProtoId		NewUxId		  = ProtoId.Null;
		public TimeSpan		FinalTick		= RTSSimulation.cInvalidGameTime;

		public enum EventKind : int {
			None		= 0,

			Started,
			Finished,
		}
	} // end public sealed class UxChangedEvent


	public sealed class UnitChangeTeamEvent : RTSBattleSimUxEvent {
		public int	UnitId = -1;

		public Team	OldTeam = Team.None;
		public Team	NewTeam = Team.None;
	} // end public sealed class UnitChangeTeamEvent


	public sealed class TemporaryUnitStatChangeEvent : RTSBattleSimUxEvent {
		public EventKind					Kind;

		public BattleEventInstigatorData	Instigator = BattleEventInstigatorData.Null;

		/// <summary>
		/// Only used for linking left and right terrain battles.
		/// </summary>
		public int							TargetId = -1;

		public int							ModTokenId = -1;
		public UnitStatModifier				StartModifier;

		public FixedPointNumber				NewValue;
		public EffectLifeTimeHandle			ExpirationHandle = EffectLifeTimeHandle.Null;


		public enum EventKind : int {
			None		= 0,

			Started,
			Finished,
		}
	} // end public sealed class TemporaryUnitStatChangeEvent


	public sealed class BattleManaChangeEvent : RTSBattleSimUxEvent {
		public int	Amount = 0;
	} // end public sealed class BattleManaChangeEvent


	public sealed class BattleManaRushEvent : RTSBattleSimUxEvent {
	} // end public sealed class BattleManaRushEvent


	public sealed class UnitAIStateChangeEvent : RTSBattleSimUxEvent {
		public int					UnitId = -1;
		public Team					Team = Team.None;

		public ProtoUnit			ProtoUnit;
		public UnitAIType			AIType;

		public RTSBattleObject.AIStateType	OldState;
		public RTSBattleObject.AIStateType	NewState;
	} // end public sealed class UnitAIStateChangeEvent


	public sealed class UnitMoveEvent : RTSBattleSimUxEvent {
		public int					UnitId = -1;
		public UnitMovementData		Movement = UnitMovementData.Invalid;
	} // end public sealed class UnitMoveEvent


	/// <summary>
	/// Movement snapshot; validity hinges only on PathTimestamp being a valid game time.
	/// </summary>
	public struct UnitMovementData {
	#region Nested Types

		/// <summary>
		/// Values are bit positions in mFlags, so cMaxCount must stay last and within 32.
		/// </summary>
		private enum Flags : int {
			CanceledMovement,
			FinishedPath,
			UpdatedPathToMovingTarget,

			cMaxCount,
		}

	#endregion
	#region Flags

		/// <summary>
		/// True if we meet with some sort of collision that cancels our movement
		/// </summary>
		public bool CanceledMovement {
			get { return this.mFlags[ (int) Flags.CanceledMovement ]; }
			set { this.mFlags[ (int) Flags.CanceledMovement ] = value; }
		}
		/// <summary>
		/// True if we reached our destination
		/// </summary>
		public bool FinishedPath {
			get { return this.mFlags[(int) Flags.FinishedPath ]; }
			set { this.mFlags[ (int) Flags.FinishedPath ] = value; }
		}

		/// <summary>
		/// True if we are trying to attack a target, and the calculated path is different from the first one
		/// </summary>
		public bool UpdatedPathToMovingTarget {
			get { return this.mFlags[ (int) Flags.UpdatedPathToMovingTarget ]; }
			set { this.mFlags[ (int) Flags.UpdatedPathToMovingTarget ] = value; }
		}

		public void	ClearFlags() { this.mFlags.Clear(); }

	#endregion

	#region Timestamps

		public bool IsValid {
			get { return this.PathTimestamp.GameTimerIsValid(); }
		}


		public bool IsInvalid {
			get { return this.PathTimestamp.GameTimerIsInvalid(); }
		}


		/// <summary>
		/// Every sentinel is negative so it cannot be taken for a real position or distance; Speed
		/// is left at its default.
		/// </summary>
		public static UnitMovementData Invalid {
			get {
				FVector2	inv = FVector2.NegativeOne;

				return new UnitMovementData {
					PathTimestamp				= RTSSimulation.cInvalidGameTime,
					
					DistanceTraveled			= FixedPointNumber.NegativeOne,
					LastPosition				= inv,
					NewPosition					= inv,
					Waypoint					= inv
				};
			} // end get
		} // end public static Invalid

	#endregion

		/// <summary>
		/// BitVector32 is a struct, so copying UnitMovementData copies the flags too.
		/// </summary>
		BitVector32		mFlags;

		public TimeSpan		PathTimestamp;

		public FixedPointNumber	Speed;
		public FixedPointNumber	DistanceTraveled;
		public FVector2			LastPosition;
		public FVector2			NewPosition;
		public FVector2			Waypoint;
	} // end public struct UnitMovementData


	public sealed class BattleAbilityParametersModdedEvent : RTSBattleSimUxEvent {
		public BattleEventInstigatorData	Instigator = BattleEventInstigatorData.Null;

		/// <summary>
		/// Only used for linking left and right terrain battles
		/// </summary>
		public int							TargetId = -1;

		public bool							Added;
		public EffectLifeTimeHandle			ExpirationHandle = EffectLifeTimeHandle.Null;


		/// <summary>
		/// There is no separate state: any event that is not an add counts as a removal.
		/// </summary>
		public bool	Removed {
			get { return !this.Added; }
		}
	} // end public sealed class BattleAbilityParametersModdedEvent


	public sealed class PassiveAbilityTriggeredEvent : RTSBattleSimUxEvent {
		public BattleEventInstigatorData	Attacker = BattleEventInstigatorData.Null;

		/// <summary>
		/// The ability I want to play the passive icon up on top of a unit.
		/// </summary>
		public ProtoAbility.AbilityTrigger Trigger;

		public TimeSpan						CastTime = RTSSimulation.cInvalidGameTime;
	} // end public sealed class PassiveAbilityTriggeredEvent

#endregion
#endregion
} // end namespace EVVONEX.PELMEVEL.RTS
