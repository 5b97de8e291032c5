/*
 * Runs the battle-side state of one sim object: a bit-packed flag set, stats derived from cached
 * team card values and stat modifiers, target back-references, taunts, and an ability list.
 * OnSpawn builds stat modifiers, then abilities, team context, timers, AI and the update flag, and
 * OnSpawnAfterAllBuildingsArePlaced later queues OnSpawn-triggered casts. Update runs once per
 * tick for live, non-decoration objects, and Destroy unlinks everything. Each ability's position
 * in Abilities is also its bit index in the passive, non-passive, dormant and on-deal-damage bit
 * vectors and is encoded in its handle, so the list must only grow by appending until disposal.
 */
using System;
using System.Collections.Generic;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.Core.Time;
using EVVONEX.PELMEVEL.RTS.ProtoData;

#pragma warning disable 1591
namespace EVVONEX.PELMEVEL.RTS
{
	public sealed partial class RTSBattleObject : RTSSimObject
	{
		#region Constants
		/// <summary>
		/// Bit indices into mFlags, one per boolean property below. They must stay distinct, and a
		/// new flag takes the next unused index, 26.
		/// </summary>
		private const int cFlags_NeedsUpdate_Bit = 0;
		private const int cFlags_IsForBuilderInspectionOnly = 1;
		private const int cFlags_ContributesToVictoryPercent = 2;
		private const int cFlags_IsDead = 3;
		private const int cFlags_IsDeadBySelfDestruction = 4;
		private const int cFlags_MovedDirectly = 5;
		private const int cFlags_IsRangedAttacker_Bit = 6;
		private const int cFlags_HasMinRangeAbilities_Bit = 7;
		private const int cFlags_UseReservedDestinations_Bit = 8;
		private const int cFlags_HasReservedDestination_Bit = 9;
		private const int cFlags_AttackingWithAbility_Bit = 10;
		private const int cFlags_IsAttackingObstruction_Bit = 11;
		private const int cFlags_IsThrowVictim_Bit = 12;
		private const int cFlags_IsElemental_Bit = 13;
		private const int cFlags_IsFinisherVictim_Bit = 14;
		private const int cFlags_IsCharmed_Bit = 15;
		private const int cFlags_IsBrieflyInvisibleToTowers_Bit = 16;
		private const int cFlags_IsChargingTarget_Bit = 17;
		private const int cFlags_CanBeShattered_Bit = 18;
		private const int cFlags_IsStunIndefinite_Bit = 19;
		private const int cFlags_IsDistractingUnits_Bit = 20;
		private const int cFlags_IsDistracted_Bit = 21;
		private const int cFlags_CannotTakeDamage_Bit = 22;
		private const int cFlags_CannotTakeDamageFtueHack_Bit = 23;
		private const int cFlags_CannotBeHealed_Bit = 24;
		private const int cFlags_IsProtectedFromSpells_Bit = 25;

		/// <summary>
		/// The instance ID that names no unit (the sim object's invalid ID, -1); effect args use it
		/// for "no target".
		/// </summary>
		public const int cInvalidInstanceID = cInvalidSimObjectID;
		#endregion

		#region Methods
		/// <summary>
		/// Does two things. It first clears this unit's own taunt as a victim once its expiry
		/// passes. Then, while this unit's TauntTimer runs, it taunts every living enemy within
		/// TauntRadius each tick. When the timer ends, it resets the timer and sends a UX event
		/// with false.
		/// </summary>
		public void UpdateTaunt()
		{
			// Only a set expiry is tested. Clearing both the expiry and TauntTarget ends the taunt
			// that another unit applied through MaybeApplyTaunt.
			if (mTauntVictimExpire != RTSSimulation.cInvalidGameTime && UtilityExtensions.GameTimerHasFinished(mTauntVictimExpire, this.mSimulation))
			{
				mTauntVictimExpire = RTSSimulation.cInvalidGameTime;
				TauntTarget = null;
			}

			if (TauntTimer != RTSSimulation.cInvalidGameTime)
			{
				// A null simulation or a finished timer both take the else branch, which ends the
				// taunt.
				if (mSimulation != null && UtilityExtensions.GameTimerHasFinished(TauntTimer, mSimulation) == false)
				{
					if (mTauntQuery == null)
					{
						// The query is built once and reused. Its radius is captured only here, so
						// later changes to TauntRadius do not reach it, while the center is
						// refreshed on every tick below.
						mTauntQuery = new SimObjectQuery(Position, TauntRadius, true);
						mTauntQuery.TeamToRelate = this.Team;
						mTauntQuery.SelfObject = this;
						mTauntQuery.ToggleRelation(RelationType.Enemy, true);
					}
					mTauntQuery.PointRadiusCenter = Position;

					// The result list is also reused. Clearing it stops the previous tick's
					// instance IDs from being taunted again.
					if (mTauntQueryResults == null)
					{
						mTauntQueryResults = new List<int>();
					}
					else
					{
						mTauntQueryResults.Clear();
					}

					// The grid fills the list with instance IDs and returns their count. IDs with
					// no unit in the instance table, or belonging to dead units, are skipped.
					if (mSimulation.Grid.GetObjectsInCells(mTauntQuery, mTauntQueryResults) > 0)
					{
						foreach (int index in mTauntQueryResults)
						{
							RTSBattleObject enemyUnit = mSimulation.InstanceTable.GetUnitByInstanceID(index);
							if (enemyUnit != null && !enemyUnit.IsDead)
							{
								enemyUnit.MaybeApplyTaunt(this, TauntVictimDuration);
							}
						}
					}
				}
				else
				{
					// The timer is reset before the UX event, so the next tick sees an invalid
					// timer and the stop event is sent only once.
					TauntTimer = RTSSimulation.cInvalidGameTime;
					RTSBattleSimExtensions.UxEventUnitTaunt(mSimulation, this, false, TauntProtoAbility.UxId);
				}
			}
		}
		#region Flags
		/// <summary>
		/// Each property reads or writes one bit of mFlags at the matching index above. Those with
		/// private setters can only change from within this class.
		/// </summary>
		public bool NeedsUpdates { get { return mFlags[cFlags_NeedsUpdate_Bit]; } private set { mFlags[cFlags_NeedsUpdate_Bit] = value; } }
		public bool IsForBuilderInspectionOnly { get { return mFlags[cFlags_IsForBuilderInspectionOnly]; } set { mFlags[cFlags_IsForBuilderInspectionOnly] = value; } }
		public bool ContributesToVictoryPercent { get { return mFlags[cFlags_ContributesToVictoryPercent]; } private set { mFlags[cFlags_ContributesToVictoryPercent] = value; } }
		public bool IsDead { get { return mFlags[cFlags_IsDead]; } set { mFlags[cFlags_IsDead] = value; } }
		public bool IsDeadBySelfDestruction { get { return mFlags[cFlags_IsDeadBySelfDestruction]; } set { mFlags[cFlags_IsDeadBySelfDestruction] = value; } }
		private bool MovedDirectly { get { return mFlags[cFlags_MovedDirectly]; } set { mFlags[cFlags_MovedDirectly] = value; } }
		public bool IsRangedAttacker { get { return mFlags[cFlags_IsRangedAttacker_Bit]; } private set { mFlags[cFlags_IsRangedAttacker_Bit] = value; } }
		public bool HasMinRangeAbilities { get { return mFlags[cFlags_HasMinRangeAbilities_Bit]; } private set { mFlags[cFlags_HasMinRangeAbilities_Bit] = value; } }
		public bool UseReservedDestinations
		{
			get { return mFlags[cFlags_UseReservedDestinations_Bit]; }
			set 
			{
				// Switching reserved destinations off while one is held is refused: the call
				// asserts and leaves the bit set. Switching it on is always accepted.
				if (value == false && this.HasReservedDestination == true) 
				{ 
					BFDebug.Assert("Trying to set UseReservedDestinations on {0} when it HasReservedDestination", new object[] { this });
					return;
				}
				mFlags[cFlags_UseReservedDestinations_Bit] = value; 
			}
		}
		private bool HasReservedDestination { get { return mFlags[cFlags_HasReservedDestination_Bit]; } set { mFlags[cFlags_HasReservedDestination_Bit] = value; } }
		public bool AttackingWithAbility { get { return mFlags[cFlags_AttackingWithAbility_Bit]; } private set { mFlags[cFlags_AttackingWithAbility_Bit] = value; } }
		public bool IsAttackingObstruction { get { return mFlags[cFlags_IsAttackingObstruction_Bit]; } private set { mFlags[cFlags_IsAttackingObstruction_Bit] = value; } }
		public bool IsThrowVictim { get { return mFlags[cFlags_IsThrowVictim_Bit]; } set { mFlags[cFlags_IsThrowVictim_Bit] = value; } }
		public bool IsElemental { get { return mFlags[cFlags_IsElemental_Bit]; } set { mFlags[cFlags_IsElemental_Bit] = value; } }
		public bool IsFinisherVictim { get { return mFlags[cFlags_IsFinisherVictim_Bit]; } set { mFlags[cFlags_IsFinisherVictim_Bit] = value; } }
		public bool IsCharmed { get { return mFlags[cFlags_IsCharmed_Bit]; } set { mFlags[cFlags_IsCharmed_Bit] = value; } }
		public bool IsBrieflyInvisibleToTowers { get { return mFlags[cFlags_IsBrieflyInvisibleToTowers_Bit]; } set { mFlags[cFlags_IsBrieflyInvisibleToTowers_Bit] = value; } }
		public bool IsChargingTarget { get { return mFlags[cFlags_IsChargingTarget_Bit]; } private set { mFlags[cFlags_IsChargingTarget_Bit] = value; } }
		public bool CanBeShattered { get { return mFlags[cFlags_CanBeShattered_Bit]; } private set { mFlags[cFlags_CanBeShattered_Bit] = value; } }
		public bool IsStunIndefinite { get { return mFlags[cFlags_IsStunIndefinite_Bit]; } private set { mFlags[cFlags_IsStunIndefinite_Bit] = value; } }
		public bool IsDistractingUnits { get { return mFlags[cFlags_IsDistractingUnits_Bit]; } private set { mFlags[cFlags_IsDistractingUnits_Bit] = value; } }
		public bool IsDistracted { get { return mFlags[cFlags_IsDistracted_Bit]; } private set { mFlags[cFlags_IsDistracted_Bit] = value; } }
		public bool CannotTakeDamage
		{
			get { return mFlags[cFlags_CannotTakeDamage_Bit]; }
			set 
			{
				if (value == CannotTakeDamage) return;
				mFlags[cFlags_CannotTakeDamage_Bit] = value; 
			}
		}
		public bool CannotTakeDamageFtueHack { get { return mFlags[cFlags_CannotTakeDamageFtueHack_Bit]; } private set { mFlags[cFlags_CannotTakeDamageFtueHack_Bit] = value; } }
		public bool CannotBeHealed 
		{ 
			get
			{
				return mFlags[cFlags_CannotBeHealed_Bit];
			}
			set 
			{
				if (value == CannotBeHealed) return;
				mFlags[cFlags_CannotBeHealed_Bit] = value;
			}
		}
		public bool IsProtectedFromSpells { get { return mFlags[cFlags_IsProtectedFromSpells_Bit]; } private set { mFlags[cFlags_IsProtectedFromSpells_Bit] = value; } }
		#endregion
		public bool IsBuilding { get { return this.ProtoBuilding != null; } }
		/// <summary>
		/// This is false for objects with no builder object; otherwise it reports the builder's
		/// state.
		/// </summary>
		public bool IsUnderConstruction { get { return BuilderObject != null && BuilderObject.IsUnderConstruction; } }
		public TeamCardCachedValues CachedValues { get; private set; }
		public UnitStatModifiers StatModifiers { get; private set; }
		public RTSBaseEffect StunSourceEffect { get; private set; }
		public ProtoData.ProtoAbility StunSourceAbility { get; private set; }
		public int StunAttackerId { get; private set; }
		/// <summary>
		/// The stun lasts as long as the end time is a valid timer, not merely until it passes, so
		/// something must reset mStunnedEndTime to end the stun.
		/// </summary>
		public bool IsStunned { get { return UtilityExtensions.GameTimerIsValid(mStunnedEndTime); } }
		public ProtoId UxOverrideId { get; set; }
	
		
		internal TimeSpan SpawnFinishTime { get { return mSpawnFinishTime; } }
		public TimeSpan SelfDestructTime { get { return mSelfDestructTime; } }
		public bool IsSelfDestructing { get { return UtilityExtensions.GameTimerIsValid(mSelfDestructTime); } }
		/// <summary>
		/// This matches Update, which sets IsDeadBySelfDestruction, kills the unit, and then
		/// invalidates the timer, so it turns true only after that sequence.
		/// </summary>
		public bool DidSelfDestruct { get { return UtilityExtensions.GameTimerIsInvalid(mSelfDestructTime) && this.IsDeadBySelfDestruction; } }
		
		public FixedPointNumber Hitpoints { get { return mHitpoints; } }
		/// <summary>
		/// Current hitpoints over MaxHP: 150 of 200 gives 0.75.
		/// </summary>
		public FixedPointNumber HitpointsFraction { get { return mHitpoints / this.MaxHP; } }
		
		public RTSUnitGroup AssignedUnitGroup { get; private set; }
		public int PositionInUnitGroup { get; internal set; }
		
		public TimeSpan LastAttackedTime { get; private set; }
		public int LastAttackerSimId { get; private set; }
		
		public List<RTSAbility> Abilities { get; private set; }
		/// <summary>
		/// Dormant, event-triggered abilities are not counted, so a unit that has only those skips
		/// UpdateAbilities in Update.
		/// </summary>
		public bool HasAbilities { get { return mNonPassiveAbilities.Cardinality > 0 || mPassiveAbilities.Cardinality > 0; } }
		public int NonPassiveAbilitiesCount { get { return mNonPassiveAbilities.Cardinality; } }
		/// <summary>
		/// The length of the non-passive bit vector caps how many abilities AddAbility and AddSpell
		/// accept.
		/// </summary>
		private int MaxSupportedAbilities { get { return mNonPassiveAbilities.Length; } }
		private bool HasReadyAbilities { get { return mReadyAbilityQueue != null && mReadyAbilityQueue.Count > 0; } }
		public RTSAbility CurrentAbility
		{
			// Returns null when no usage is active or the unit is dead, even if the index is still
			// set.
			get { return (CurrentAbilityUsage.AbilityIndex != -1 && IsDead == false) ? Abilities[CurrentAbilityUsage.AbilityIndex] : null; }
		}
		
		/// <summary>
		/// Falls back in this order: the ability in use, then the desired one, then the lowest set
		/// non-passive bit, and -1 when there is none. With both usage indices at -1 and
		/// non-passive bits {2, 4}, the result is 2.
		/// </summary>
		public int CurrentAbilityUsageOrFirstNonPassiveAbilityIndex
		{
			get
			{
				if (CurrentAbilityUsage.AbilityIndex != -1)
				{
					return CurrentAbilityUsage.AbilityIndex;
				}
				else if (CurrentAbilityUsage.DesiredAbilityIndex != -1)
				{
					return CurrentAbilityUsage.DesiredAbilityIndex;
				}
				else if (NonPassiveAbilitiesCount <= 0)
				{
					return -1;
				}

				int nonPassiveIndex = mNonPassiveAbilities.NextSetBitIndex(-1);
				return nonPassiveIndex;
			}
		}
		
		public RTSAbility CurrentAbilityUsageOrFirstNonPassiveAbility
		{
			get
			{
				int abilityindex = CurrentAbilityUsageOrFirstNonPassiveAbilityIndex;
				return abilityindex == -1 ? null : Abilities[abilityindex];
			}
		}
		
		public RTSAbility FirstNonPassiveAbility
		{
			get 
			{
				if (NonPassiveAbilitiesCount == 0)
				{
					return null;
				}
				int nonpassiveIndex = mNonPassiveAbilities.NextSetBitIndex(-1);
				return Abilities[nonpassiveIndex];
			}
		}
		
		/// <summary>
		/// True while the recorded completion time lies after the current game time.
		/// </summary>
		public bool IsUsingAbility { get { return mAbilityCompletionTime > mSimulation.CurrentGameTime; } }
		
		public FixedPointNumber GoldForAttack { get; set; }
		public FixedPointNumber WoodForAttack { get; set; }
		public UnitOrder CurrentOrder { get { return mCurrentOrder; } }
		/// <summary>
		/// Cached team values take precedence; without them the base card's value is used.
		/// </summary>
		public FixedPointNumber MaxHP
		{
			get
			{
				if (CachedValues != null)
					return CachedValues.UnitValues.MaxHP;
				return RuntimeCardReference.MaxHP;
			}
		}
		public FixedPointNumber Damage
		{
			get { return CurrentWorkOutput.Output; }
		}
		
		public FixedPointNumber WorkRateModifier
		{
			get
			{
				FixedPointNumber workrateMod = FixedPointNumber.One;
				if (StatModifiers != null)
				{
					workrateMod = StatModifiers.GetCurrentValue(UnitStatType.SpeedMod);
				}
				return workrateMod;
			}
		}
		/// <summary>
		/// Modifiers add before being applied once. A SpeedMod of 1.0, plus a 0.25 charge bonus
		/// while charging, plus a 0.1 team bonus, passes 1.35 to WorkRate.GetOutput. Without cached
		/// values the default output is returned and every modifier is ignored.
		/// </summary>
		public WorkRateOutput CurrentWorkOutput
		{
			get
			{
				if (CachedValues != null)
				{
					FixedPointNumber workRateMod = WorkRateModifier;
					if (IsChargingTarget)
						workRateMod += CachedValues.UnitValues.ChargeBonus.WorkOutputModifier;
					FixedPointNumber activeModifier = UtilityExtensions.GetActiveModifier(UnitTeamGlobalBonusType.WorkOutput, mSimulation, this.ProtoUnit.TagsData, this.Team);
					workRateMod += activeModifier;
					return CachedValues.UnitValues.WorkRate.GetOutput(workRateMod);
				}
				else
				{
					return RuntimeCardReference.WorkRate.DefaultOutput;
				}
			}
		}

		/// <summary>
		/// The setter keeps targeter back-references in step. It detaches from the old target, and
		/// from its wall bookkeeping, before attaching to the new one. Every assignment, even of
		/// the same target, also clears the flare-check skip and the obstruction-attack flag.
		/// </summary>
		public RTSBattleObject Target
		{
			get
			{
				return mTarget;
			}
			private set
			{
				if (mTarget != null)
				{
					mTarget.RemoveTargeter(this);
					if (mTarget.IsWall == true)
					{
						mSimulation.OnWallUnTargeted(mTarget, this);
					}
				}

				mTarget = value;
				this.IgnoreFlareChecksUntilAfterCurrentTarget = false;
				this.IsAttackingObstruction = false;
				
				if (mTarget != null)
				{
					mTarget.AddTargeter(this);
					if (mTarget.IsWall == true)
					{
						mSimulation.OnWallTargeted(mTarget, this);
					}
				}
			}
		}
		/// <summary>
		/// The base speed comes from cached values or the base class and is scaled by the additive
		/// work-rate modifier. For example, 2.0 with SpeedMod 1.0 plus a 0.5 charge bonus gives
		/// 3.0.
		/// </summary>
		public override FixedPointNumber MoveSpeed
		{
			get 
			{
				FixedPointNumber moveSpeed = FixedPointNumber.Zero;
				if (CachedValues != null && CachedValues.UnitValues != null)
				{
					moveSpeed = CachedValues.UnitValues.MoveSpeed;
				}
				else
				{
					moveSpeed = base.MoveSpeed;
				}
				FixedPointNumber workRateMod = WorkRateModifier;
				if (IsChargingTarget)
					workRateMod += CachedValues.UnitValues.ChargeBonus.SpeedModifier;
				moveSpeed *= workRateMod;
				return moveSpeed;
			}
		}
		#endregion

		#region Construction and Initialization

		/// <summary>
		/// After a proto swap, the ranged flag is recomputed from the new behavior and the ability
		/// usage state is reset.
		/// </summary>
		protected override void OnProtoChanged()
		{
			base.OnProtoChanged();
			this.IsRangedAttacker = UnitBehavior != null && UnitBehavior.IsRangedAttacker;
			this.InitializeCurrentAbilityUsage();
		}
		
		internal void SetCachedValues(TeamCardCachedValues values)
		{
			this.CachedValues = values;
		}
		
		/// <summary>
		/// Buildings get rectangles, units with a zero footprint a point, and other units circles.
		/// A separate ActionObstruction exists only when the action footprint differs; its offset
		/// is the difference, so footprint (2,2) with action footprint (4,4) gives (2,2). Point
		/// units keep both vectors zero and share one shape.
		/// </summary>
		protected override void InitailizeObstruction()
		{
			ShapeKind obstructionShapeKind;
			FVector2 footprint = new FVector2();
			FVector2 actionFootprint = new FVector2();

			if (this.ProtoBuilding != null)
			{
				obstructionShapeKind = ShapeKind.Rectangle;
				footprint = ProtoBuilding.Footprint.ToFVector2();
				actionFootprint = this.ProtoBuilding.ActionFootprint.ToFVector2();
			}
			else if (this.ProtoUnit.Footprint.IsZero)
			{
				obstructionShapeKind = ShapeKind.Point;
			}
			else
			{
				obstructionShapeKind = ShapeKind.Circle;
				footprint = this.ProtoUnit.Footprint.ToFVector2();
				actionFootprint = this.ProtoUnit.ActionFootprint.ToFVector2();
			}

			Obstruction = Shape.FromGridPositionAndFootprint(obstructionShapeKind, this.Position, footprint);
			if (actionFootprint != footprint)
			{
				FVector2 center = actionFootprint - footprint;
				ActionObstruction = Shape.FromGridPositionAndFootprint(obstructionShapeKind, this.Position, actionFootprint, center);
			}
			else
			{
				ActionObstruction = Obstruction;
			}
		}
		
		/// <summary>
		/// Assigning does not leave any previous group; RemoveFromUnitGroup does that. The slot
		/// index comes from the group's Register.
		/// </summary>
		public void AssignToUnitGroup(RTSUnitGroup unitGroup)
		{
			AssignedUnitGroup = unitGroup;
			PositionInUnitGroup = unitGroup.Register(this);
		}
		
		public void RemoveFromUnitGroup()
		{
			if (AssignedUnitGroup != null)
			{
				AssignedUnitGroup.Unregister(this);
				
				AssignedUnitGroup = null;
				// -1 marks that the object has no slot in any group.
				PositionInUnitGroup = -1;
			}
		}
		
		public void OnBattleStarted()
		{
			mLastAttackTime = mSimulation.CurrentGameTime;
		}
		
		public override void OnPreSpawn(RTSSimulation sim)
		{
			base.OnPreSpawn(sim);
			
			if (this.CachedValues != null)
			{
				this.CachedValues.HandleOnPreSpawn(this);
			}
		}

		/// <summary>
		/// An object needs per-tick updates if it has AI, any ability, or a spawner that asks for
		/// them.
		/// </summary>
		private bool WillRequireUpdates
		{
			get
			{
				if (AIType != UnitAIType.None) return true;
				if (Abilities != null && Abilities.Count > 0) return true;
				if (HasUnitSpawner == true && UnitSpawner.RequiresUpdates == true) return true;
				return false;
			}
		}
		
		/// <summary>
		/// InitializeAbilities asserts and returns if mSimulation is unset, so it must run after
		/// base.OnSpawn. The passive-effect, attack and damage-over-time clocks all start at the
		/// current game time, and spawning finishes after the proto's summon time.
		/// </summary>
		public override void OnSpawn(RTSSimulation sim)
		{
			InitializeStatModifiers();
			
			base.OnSpawn(sim);
			InitializeAbilities();
			OnTeamChanged();
			mNextPassiveAbilityEffectTime = mSimulation.CurrentGameTime;
			mLastAttackTime = mSimulation.CurrentGameTime;
			mLastDamageOverTimeUpdate = mSimulation.CurrentGameTime;
			TimeSpan summonTime = this.ProtoUnit.SummonTime;
			mSpawnFinishTime =  mSimulation.GameTimerCreate(summonTime);
			
			this.InitializeAI();

			// Decorations and expansion blockers leave NeedsUpdates as it was.
			if (IsDecoration == false && IsExpansionBlocker == false)
			{
				this.NeedsUpdates = WillRequireUpdates;
			}
			if (IsBuilding == false)
			{
				// Only non-buildings ask the pather whether to use reserved destinations.
				this.UseReservedDestinations = mSimulation.Grid.Pather.ReservedDestinations.ShouldUseReservedDestinations(this);
			}
			this.ContributesToVictoryPercent = RTSBattleSim.ContributesToVictoryPercent(this);
			if (this.CachedValues != null)
			{
				this.CachedValues.HandleOnSpawn(this);
			}
		}

		/// <summary>
		/// Kept out of OnSpawn so that OnSpawn-triggered casts are queued only when the caller runs
		/// this later.
		/// </summary>
		public void OnSpawnAfterAllBuildingsArePlaced()
		{
			this.ScheduleAbilitiesForOnSpawn();
		}
		public void OnPostInitializeDefenderUnits()
		{
			OnPostInitializeSetupUnitSpawner();
		}
		/// <summary>
		/// Copies placement, gatehouse corners and card data from the builder object, which also
		/// makes IsUnderConstruction follow it.
		/// </summary>
		public void InitializeFromBuilderState(RTSBuilderObject building)
		{
			BuilderObject = building;
			SetRotation(building.Rotation);
			Position = building.Position;
			GatehouseCorners = building.GatehouseCorners;
			SetRuntimeCardData(building.RuntimeCardReference);
		}
		
		public RuntimeCardReference SocketedDefenseCardReference
		{
			get
			{
				RuntimeCardReference cardRef = RTSBattleSim.GetSocketedDefenseCard(this.RuntimeCardReference);
				return cardRef;
			}
		}
		
		/// <summary>
		/// Uses the same socketed card as SocketedDefenseCardReference, but returns null unless
		/// that card defines a unit at its star level.
		/// </summary>
		public RuntimeCardReference SocketedUnitCardReference
		{
			get 
			{
				RuntimeCardReference cardRef = RTSBattleSim.GetSocketedDefenseCard(this.RuntimeCardReference);
				if (cardRef.IsNull)
					return RuntimeCardReference.Null;
				ProtoUnit checkProtoUnit = cardRef.CardProto.TryGetUnitForLevel(cardRef.Stars);
				if (checkProtoUnit == null)
					return RuntimeCardReference.Null;
				return cardRef;
			}
			
		}
		
		public RuntimeCardReference SocketedSpellCardReference
		{
			get 
			{
				RuntimeCardReference cardRef = RTSBattleSim.GetSocketedSpellCard(this.RuntimeCardReference);
				return cardRef;
			}
			
		}
		
		/// <summary>
		/// Only objects built from a builder object have sockets. A unit card configures the
		/// spawner, and a spell card sets the tower's spell at the card's star level.
		/// </summary>
		public void SetupDefenseSockets(RTSBattleSim sim)
		{
			if (BuilderObject == null)
				return;
			RuntimeCardReference unitCardRef = this.SocketedUnitCardReference;
			RuntimeCardReference spellCardRef = this.SocketedSpellCardReference;
			if (unitCardRef.IsNotNull)
			{
				InitializeSpawnerParameters(unitCardRef);
			}
			if (spellCardRef.IsNotNull)
			{
				TowerSetDynamicSpell(new RuntimeSpellReference(spellCardRef.CardProto.TryGetSpellForLevel(spellCardRef.Stars), spellCardRef.Stars));
			}
		}

		public void OnUnitSpawnedInSim(RTSBattleObject otherUnit)
		{
		    TargetingHandleSpawnedUnit(otherUnit);
		}

		/// <summary>
		/// Target must be cleared while mSimulation is still set, because the setter notifies the
		/// simulation when the old target is a wall. DisposeAbilities also cancels scheduled casts
		/// before the references are dropped.
		/// </summary>
		public void Destroy()
		{
			RemoveFromIdleUnitState();
			RemoveFromUnitGroup();
			ClearCurrentOrder();
			DisposeAbilities();
			
			Target = null;
			
			ClearAIState();
			mTargeterUnitListIndices = null;
			mDOTs = null;
			CachedValues = null;
			mSimulation = null;
			StunSourceEffect = null;
			BuilderObject = null;
		}
		
		/// <summary>
		/// Recomputes wall-attack ability for the current team and gives the target finder the new
		/// context.
		/// </summary>
		internal void OnTeamChanged()
		{
			this.CanAttackWalls = this.ProtoUnit.CanAttackWalls(this.Team);
			if (this.TargetsFinder != null)
			{
				this.TargetsFinder.ChangeContext(this);
			}
		}
		#endregion

		#region Update and Ticking Per Frame

		/// <summary>
		/// Each tick runs abilities, then flare response and AI, then orders, movement, the
		/// spawner, status effects, self-destruction, and finally impossible targets, taunts and
		/// distractions.
		/// </summary>
		public void Update()
		{
			if (IsDecoration)
				return;
			
			if (IsDead)
			{
				return;
			}

			if (HasAbilities)
			{
				UpdateAbilities();
			}
			
			if (AIType != UnitAIType.None)
			{
		    	UpdateFlaredTargetResponse();
				UpdateAI();
			}
			if (CurrentOrder != null)
			{
				UpdateOrders();		
			}
			UpdateMove();
		    UpdateChargingMovement();
			if (this.HasUnitSpawner)
			{
				this.UnitSpawner.Update();
			}
			UpdateStatusEffects();
			// The flag is set before InstaKill so that death handling sees a self-destruction. The
			// timer is invalidated afterward, so this fires once and DidSelfDestruct becomes true.
			if (UtilityExtensions.GameTimerHasFinished(mSelfDestructTime, mSimulation.CurrentGameTime))
			{
				this.IsDeadBySelfDestruction = true;
				this.InstaKill(false);
				mSelfDestructTime = RTSSimulation.cInvalidGameTime;
			}

			UpdateImpossibleTargets();
			UpdateTaunt();
			UpdateDistractions();
	  	}

		#region StatMod
		/// <summary>
		/// Replacing existing modifiers needs forceOverride, and the modifiers' cached values must
		/// be this object's. The stored copy is a clone flagged CopyOnWrite. Hitpoints are reset
		/// here only on an override; on a first set, InitializeStatModifiers in OnSpawn resets
		/// them.
		/// </summary>
		public void SetBaseStatModifiers(UnitStatModifiers baseMods, bool forceOverride = false)
		{
			if (baseMods != null)
			{
				if (this.StatModifiers != null && forceOverride == false)
				{
					BFDebug.Assert("StatModifiers already set: {0}", new object[] { this });
				}
				else if (baseMods.UnitCardCachedValues != CachedValues)
				{
					BFDebug.Assert("baseMods.UnitCardCachedValues == CachedValues: {0}, {1} != {2}", new object[] { this, baseMods.UnitCardCachedValues, CachedValues });
				}
				else
				{
					bool sameModifiers = this.StatModifiers != null && forceOverride == true;
					this.StatModifiers = baseMods.Clone();
					this.StatModifiers.CopyOnWrite = true;
					if (sameModifiers == true)
					{
						this.SetupInitialStats();
					}
				}
			}
			else
			{
				BFDebug.Assert("baseMods != null: {0}", new object[] { this });
			}
		}
		
		/// <summary>
		/// Uses supplied modifiers or builds defaults from the cached values, then sets starting
		/// hitpoints. Without cached values, builder-inspection battles return silently and any
		/// other battle asserts.
		/// </summary>
		private void InitializeStatModifiers()
		{
			if (IsDecoration)
				return;
			
			if (CachedValues != null)
			{
				if (StatModifiers == null)
				{
					StatModifiers = new UnitStatModifiers(CachedValues);
				}
				
				if (StatModifiers.UnitCardCachedValues != CachedValues)
				{
					BFDebug.Assert("StatModifiers.UnitCardCachedValues == CachedValues: {0}, {1} != {2}", new object[] { this, StatModifiers.UnitCardCachedValues, CachedValues });
				}
				
				SetupInitialStats();
			}
			else
			{
				if (mSimulation.GeneratedBattle.ForBuilderInspectionOnly == true)
				{
					return;
				}
				BFDebug.Assert("CachedValues != null. {0}", new object[] { this });
			}
		}
		
		/// <summary>
		/// Sets hitpoints to the value the modifiers give, which also discards any damage taken.
		/// </summary>
		private void SetupInitialStats()
		{
			this.mHitpoints = StatModifiers.GetValue(this, UnitStatType.Hitpoints);
		}
		#endregion

		#region Abilities
		/// <summary>
		/// Guards against a missing simulation and against running twice. Proto abilities are added
		/// at level 1; going past the supported maximum only asserts, and AddAbility then drops the
		/// extra ones.
		/// </summary>
		private void InitializeAbilities()
		{
			if (mSimulation == null)
			{
				BFDebug.Assert("Tried to initialize abilities for {0} before its sim refernce was set", new object[] {this});
				return;
			}
			
			if (Abilities.Count > 0)
			{
				BFDebug.Assert("Tried to initialize abilities for {0} more than once", new object[] {this});
				return;
			}
			
			if (this.ProtoUnit.AbilityIds.Count > this.MaxSupportedAbilities)
			{
				BFDebug.Assert("{0} has {1} abilities which is greater than the max number we support in battle, {2}", new object[] {this, this.ProtoUnit.AbilityIds.Count, this.MaxSupportedAbilities});
			}

			foreach (var abilityProtoId in this.ProtoUnit.AbilityIds)
			{
				RuntimeAbilityReference abilityData = new RuntimeAbilityReference((ProtoAbility)abilityProtoId.Proto, 1);
				this.AddAbility(abilityData);
			}

			this.InitializeDynamicTowerAbility();
			
			if (this.CachedValues != null)
			{
				this.CachedValues.HandleOnInitializeAbilities(this);
			}
		}

		/// <summary>
		/// Empties the ready queue, the list and every bit vector, and resets usage and timing.
		/// Scheduled cast timers are cancelled only while the active counter is positive, and then
		/// the array is dropped.
		/// </summary>
		private void DisposeAbilities()
		{
			if (mReadyAbilityQueue != null)
			{
				mReadyAbilityQueue.Clear();
				mReadyAbilityQueue = null;
			}

			for (int i = 0; i < Abilities.Count; ++i) //Note: disposing doesn't clear it out of "list memory"
			{
				var ability = Abilities[i];
				ability.Dispose();
			}
			Abilities.Clear();
			mPassiveAbilities.Clear();
			mNonPassiveAbilities.Clear();
			mDormantAbilities.Clear();
			mOnDealDamageAbilities.Clear();

			this.InitializeCurrentAbilityUsage();
			mAbilityCompletionTime = RTSSimulation.cInvalidGameTime;
			mLockGroundTargetTime = RTSSimulation.cInvalidGameTime;
			
			if (mScheduledAbilityCastsActive > 0)
			{
				foreach (RTSTimerBase scheduledCast in mScheduledAbilityCasts)
				{
					if (scheduledCast != null)
					{
						scheduledCast.Cancel();
					}
				}
				mScheduledAbilityCastsActive = 0;
			}
			mScheduledAbilityCasts = null;
		}

		/// <summary>
		/// Refreshes each ability's cached values and sets HasMinRangeAbilities if any ability has
		/// a minimum range above zero. An empty list leaves the flag unchanged.
		/// </summary>
		public void CalculateAbilityCachedValues()
		{
			if (this.Abilities.Count == 0)
			{
				return;
			}
			this.HasMinRangeAbilities = false;
			for (int i = 0; i < this.Abilities.Count; ++i)
			{
				var ability = this.Abilities[i];
				ability.CalculateCachedValues();
				if (this.HasMinRangeAbilities == false)
				{
					if (ability.MinRange.IsGreaterThanZero)
					{
						this.HasMinRangeAbilities = true;
					}
				}
			}
		}
		
		/// <summary>
		/// Returns false without building args when no ability responds to OnSpawn. Otherwise all
		/// of them are scheduled against this unit, with UX events.
		/// </summary>
		public bool ScheduleAbilitiesForOnSpawn()
		{
			bool hasSpawnAbilities = false;
			foreach (RTSAbility ability in Abilities)
			{
				if (ability.RespondsToTrigger(ProtoAbility.AbilityTrigger.OnSpawn))
				{
					hasSpawnAbilities = true;
					break;
				}
			}
			if (hasSpawnAbilities == false)
				return false;
			RTSEffectArgs args = RTSEffectArgs.Empty;
			args.SourceId = InstanceID;
			args.SetTarget(this);
			args.Trigger = ProtoAbility.AbilityTrigger.OnSpawn;
			return ScheduleCastAbilities(args, true);
		}

		public void AddAdditionalAbilities(IEnumerable<RuntimeAbilityReference> references)
		{
			if (references == null)
				return;
			foreach (RuntimeAbilityReference reference in references)
				AddAdditionalAbility(reference);
		}
		
		/// <summary>
		/// Marks the ability as runtime-added. Null references and a full ability list both return
		/// null.
		/// </summary>
		public RTSAbility AddAdditionalAbility(RuntimeAbilityReference reference)
		{
			if (reference.IsNull)
				return null;
			RTSAbility ability = AddAbility(reference);
			if (ability != null)
			{
				ability.IsRuntimeAbility = true;
				return ability;
			}
			return null;
		}
		
		public RTSAbility AddAdditionalSpell(RuntimeSpellReference reference)
		{
			if (reference.IsNull)
				return null;
			return AddSpell(reference);
		}
		
		/// <summary>
		/// The new index is the current count, so the list position and the bit index match. The
		/// ability is ready from now.
		/// </summary>
		private RTSAbility AddAbility(RuntimeAbilityReference reference)
		{
			int abilityIndex = this.Abilities.Count;
			if (abilityIndex >= this.MaxSupportedAbilities)
				return null;
			var ability = new RTSAbility(this, reference.Ability);
			TimeSpan currentTime = mSimulation.CurrentGameTime;
			ability.SetReadyTimer(currentTime);
			AddFullyFormedAbility(ability, abilityIndex);
			return ability;
		}
		
		private RTSAbility AddSpell(RuntimeSpellReference reference)
		{
			int abilityIndex = this.Abilities.Count;
			if (abilityIndex >= this.MaxSupportedAbilities)
				return null;
			var ability = new RTSAbility(this, reference.Spell.Ability);
			TimeSpan currentTime =  mSimulation.CurrentGameTime;
			ability.SetReadyTimer(currentTime);			
			AddFullyFormedAbility(ability, abilityIndex);
			return ability;
		}
		
		/// <summary>
		/// The ability must be appended before marking, because its index in the bit vectors and
		/// its handle assume that position.
		/// </summary>
		private void AddFullyFormedAbility(RTSAbility ability, int abilityIndex)
		{
			this.Abilities.Add(ability);
			this.MarkAbilityInAbilityBitVectors(ability, abilityIndex);
			ability.Handle = RTSAbilityHandle.FromUnit(mSimulation, this.InstanceID, abilityIndex);
			if (ability.RespondsToTrigger(ProtoAbility.AbilityTrigger.OnAnyUnitDeath))
			{
				this.mSimulation.RegisterUnitAbilitiesForDeathEvents(this, ability);
			}
		}
		
		/// <summary>
		/// Only single-trigger abilities are sorted. Activate and OnAttack are non-passive,
		/// OnUpdate is passive, and everything else is dormant, with OnDealDamage also recorded. An
		/// ability with several triggers, even one including OnDealDamage, is only dormant.
		/// </summary>
		private void MarkAbilityInAbilityBitVectors(RTSAbility ability, int abilityIndex)
		{
			if (ability.Triggers.Cardinality == 1)
			{
				ProtoData.ProtoAbility.AbilityTrigger soleTrigger = (ProtoAbility.AbilityTrigger)ability.Triggers.NextSetBitIndex(-1);
				switch (soleTrigger)
				{
					case ProtoAbility.AbilityTrigger.Activate:
					case ProtoAbility.AbilityTrigger.OnAttack:
						mNonPassiveAbilities[abilityIndex] = true;
						break;
					case ProtoAbility.AbilityTrigger.OnUpdate:
						mPassiveAbilities[abilityIndex] = true;
						break;
					default:
						mDormantAbilities[abilityIndex] = true;
						if (soleTrigger == ProtoAbility.AbilityTrigger.OnDealDamage)
						{
							mOnDealDamageAbilities[abilityIndex] = true;
						}
						break;
				}
			}
			else
			{
				mDormantAbilities[abilityIndex] = true;
			}
		}
		
		/// <summary>
		/// Returns true if at least one ability was scheduled.
		/// </summary>
		private bool ScheduleCastAbilities(RTSEffectArgs args, bool triggerUxEvent = false)
		{
			bool anyPassiveAbilities = false;
			
			for (int i = 0; i < Abilities.Count; ++i)
			{
				if (this.ScheduleCastAbility(i, args, triggerUxEvent) == false)
					continue;
				anyPassiveAbilities = true;
			}
			
			return anyPassiveAbilities;
		}
		
		/// <summary>
		/// Skips abilities that ignore the trigger or aren't ready. Uses are counted down only
		/// while positive. A null timer still counts as scheduled, and OnDeath casts are not added
		/// to the tracked list.
		/// </summary>
		private bool ScheduleCastAbility(int abilityIndex, RTSEffectArgs args, bool triggerUxEvent = false)
		{
			RTSAbility ability = Abilities[abilityIndex];
			if (ability.RespondsToTrigger(args.Trigger) == false)
				return false;
			if (ability.IsAbilityReady(this, mSimulation) == false)
				return false;
			if (ability.NumUses > 0)
			{
				ability.NumUses--;
			}

			TimeSpan castTime = ability.Proto.GetCastTime(null).ToTimeSpan();
			RTSTimerBase abilityCastTimer = mSimulation.ScheduleAbilityCast(castTime, ability, args);
			if (triggerUxEvent)
			{
				mSimulation.UxEventPassiveAbilityTriggered(this, args.Trigger, mSimulation.GameTimerCreate(castTime), abilityIndex);
				mSimulation.UxEventPlayEffectInWorld(args.TargetPosition.ToFVector2(), ability, ability.AbilityUx);
			}
			if (abilityCastTimer == null)
				return true;
			if (args.Trigger != ProtoAbility.AbilityTrigger.OnDeath)
			{
				AddScheduledAbilityCast(abilityCastTimer);
			}
			
			return true;
		}
		
		/// <summary>
		/// Returns false at once when no ability is sorted as OnDealDamage. After each ability is
		/// scheduled, its ready time is pushed out by its cooldown.
		/// </summary>
		private bool TriggerOnDealDamageAbilities(RTSEffectArgs srcOnTakeDmgArgs, RTSBattleObject target)
		{
			if (mOnDealDamageAbilities.IsAllClear)
				return false;
			bool anyTriggered = false;
			RTSEffectArgs newArgs = null;
			foreach (var abilityIndex in mOnDealDamageAbilities.SetBitIndices)
			{
				var ability = Abilities[abilityIndex];
				if (ability.IsAbilityReady(this, mSimulation) == false)
					continue;
				// The cloned args are built lazily, once per call, and shared by every ability
				// that fires. The target is the unit that took the damage, as passed in.
				if (newArgs == null)
				{
					newArgs = srcOnTakeDmgArgs.Clone();
					newArgs.Trigger = ProtoAbility.AbilityTrigger.OnDealDamage;
					newArgs.SourceId = InstanceID;
					newArgs.SetTarget(target);
					newArgs.TargetPosition = CenterPoint.ToVec2i16();
				}
				
				ScheduleCastAbility(abilityIndex, newArgs, true);
				anyTriggered = true;
				ability.AdjustReadyTimeWithCooldown(mSimulation);
			}
			return anyTriggered;
		}

		#endregion

		#endregion
	}
}
#pragma warning restore 1591
