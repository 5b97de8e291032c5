/*
 * Runs a battle unit's abilities, its facing and grid moves, its reserved attack cells and its
 * list of possible targets. UpdateAbilities is the per-tick entry. It first drops finished cast
 * timers, then casts ready passive abilities, then drives non-passive abilities through a queue of
 * ready abilities sorted by ready time. OnAbilityStarted schedules a cast timer, kept in
 * mScheduledAbilityCasts, and sets mAbilityCompletionTime; when that time passes,
 * OnAbilityFinished clears AttackingWithAbility so the next ability can be chosen.
 * CurrentAbilityUsage (AbilityIndex, DesiredAbilityIndex, -1 for none) is shared by selection,
 * range tests and target acquisition. mPossibleTargets and mPossibleTargetScanOrder are parallel
 * lists that must keep the same length.
 */
using System;
using System.Collections.Generic;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.Core.Time;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
	public sealed partial class RTSBattleObject : RTSSimObject
	{
		/// <summary>
		/// Schedules every ability that responds to OnAnyUnitDeath, is ready, passes the relation
		/// test against the dead unit and has it within max range; returns true if any cast was
		/// scheduled. A stunned or distracted unit returns false without checking anything.
		/// </summary>
		public bool TriggerOnAnyUnitDeathAbilities(RTSBattleObject deadUnit)
		{
			bool triggered = false;
			if (IsStunned || IsDistracted)
			{
				return triggered;
			}
			RTSEffectArgs effectArgs = null;
			// Computed once for all abilities and compared with the squared max range, so no
			// square root is needed.
			FixedPointNumber sqrDistance = ShapeDistance.SqrDistanceCenterToEdge(ActionObstruction, deadUnit.ActionObstruction);
			for (int i = 0; i < Abilities.Count; i++)
			{
				RTSAbility ability = Abilities[i];
				if (!ability.RespondsToTrigger(ProtoAbility.AbilityTrigger.OnAnyUnitDeath))
				{
					continue;
				}
				// Deaths of buildings never trigger these abilities, whatever the ability.
				if (deadUnit.IsBuilding)
				{
					continue;
				}
				if (!ability.IsAbilityReady(this, mSimulation))
				{
					continue;
				}
				if (!TeamExtensions.TestRelation(ability.Proto.RelationTypes, this, deadUnit))
				{
					continue;
				}
				// Squared to match sqrDistance: MaxRange 3 gives 9, so a squared distance of 10
				// skips the ability and 9 still casts.
				FixedPointNumber sqrMaxRange = ability.MaxRange;
				sqrMaxRange *= sqrMaxRange;
				if (sqrDistance > sqrMaxRange)
				{
					continue;
				}
				// The args are built on the first qualifying ability, and that one object goes to
				// every ScheduleCastAbility call in this loop.
				if (effectArgs == null)
				{
					effectArgs = RTSEffectArgs.Empty;
					effectArgs.Trigger = ProtoAbility.AbilityTrigger.OnAnyUnitDeath;
					effectArgs.SourceId = InstanceID;
					effectArgs.SetTarget(deadUnit);
				}
				ScheduleCastAbility(i, effectArgs, true);
				triggered = true;
				// The cooldown is applied right after scheduling, so the same death can't schedule
				// this ability twice through a later check in the same tick.
				ability.AdjustReadyTimeWithCooldown(mSimulation);
			}
			return triggered;
		}

		private void UpdateAbilities()
		{
			// Runs before the stun and distraction checks, so finished cast timers are released
			// even while the unit can't act.
			UpdateScheduledAbilityCasts();
			if (IsStunned)
			{
				return;
			}
			if (IsDistracted)
			{
				return;
			}
			UpdatePassiveAbilities();
			UpdateNonPassiveAbilities();
			UpdateTargetRetention();
		}

		/// <summary>
		/// A two-phase state step for abilities that are not passive. First, while an ability is
		/// running, it handles the ground-lock expiry and completion. Then, once the unit is free
		/// and was not moved directly this tick, it picks or starts an ability according to
		/// AIState.
		/// </summary>
		private void UpdateNonPassiveAbilities()
		{
			if (NonPassiveAbilitiesCount == 0)
			{
				return;
			}
			if (AttackingWithAbility)
			{
				// When the lock timer expires, the ground target snaps once to the target's
				// current position. The timer is then made invalid so it can't fire again.
				if (mLockGroundTargetTime.GameTimerIsValid() && mLockGroundTargetTime.GameTimerHasFinished(mSimulation))
				{
					if (Target != null)
					{
						TargetGroundPosition = Target.Position;
					}
					mLockGroundTargetTime = RTSSimulation.cInvalidGameTime;
				}
				// Finishing here clears AttackingWithAbility, so the selection below can run in
				// the same tick.
				if (mAbilityCompletionTime.GameTimerHasFinished(mSimulation))
				{
					OnAbilityFinished();
				}
			}
			if (!AttackingWithAbility && !MovedDirectly)
			{
				// An idle unit either builds a fresh queue (unless target searching is paused) or,
				// if abilities are already marked ready and none is current, takes the head of the
				// existing queue.
				if (AIState == AIStateType.Idle || AIState == AIStateType.None)
				{
					bool shouldSelectAbility = false;
					if (!HasReadyAbilities)
					{
						if (!PauseTargetSearching && BuildReadyAbilityQueue(mNonPassiveAbilities) > 0)
						{
							shouldSelectAbility = true;
						}
					}
					else if (CurrentAbilityUsage.AbilityIndex == -1)
					{
						shouldSelectAbility = true;
					}
					if (shouldSelectAbility)
					{
						// The head is the ability with the earliest ready time, or the desired
						// ability alone. It is removed once it is taken.
						SetCurrentAbility(mReadyAbilityQueue[0]);
						mReadyAbilityQueue.RemoveAt(0);
					}
				}
				else if (AIState == AIStateType.Attacking)
				{
					int abilityIndex = CurrentAbilityUsage.AbilityIndex;
					// The queue is rebuilt on every attacking tick, so readiness is re-evaluated
					// against the current game time.
					int readyCount = BuildReadyAbilityQueue(mNonPassiveAbilities);
					if (readyCount == 0)
					{
						// With nothing ready, the unit drops its target and heads to idle.
						// AdjacentTargetsFirst makes the next AcquirePossibleTargets try the
						// priority-1 (adjacent) list first.
						Target = null;
						AIState = AIStateType.MovingToIdle;
						AdjacentTargetsFirst = true;
					}
					else if (mReadyAbilityQueue[0].Handle.Index == abilityIndex)
					{
						// The queued ability is the current one: wait until its ready time has
						// passed and a target exists. Then either give up when the target is out
						// of range, or start the ability and report it.
						if (!Abilities[abilityIndex].ReadyTime.GameTimerHasFinished(mSimulation) || Target == null)
						{
							return;
						}
						if (GetRangeResultForCurrentAbility(ActionObstruction, Target.ActionObstruction).Result == ShapeRangeResult.OutOfRange)
						{
							AIState = AIStateType.MovingToIdle;
							ClearAIOrders(false);
							ClearAllTargetsFromStack();
						}
						else
						{
							AbilityStartResult abilityStartResult = OnAbilityStarted(abilityIndex);
							ApplyAbilityStartResultToTarget(abilityStartResult, abilityIndex);
						}
					}
					else if (mReadyAbilityQueue[0].Handle.Index != abilityIndex)
					{
						// Another ability now heads the queue, and three outcomes follow: switch
						// and re-acquire a target, switch and keep attacking the same target, or
						// defer the other ability.
						int currentAbilityIndex = abilityIndex;
						int nextAbilityIndex = mReadyAbilityQueue[0].Handle.Index;
						if (ShouldFindNewTarget(currentAbilityIndex, nextAbilityIndex))
						{
							mReadyAbilityQueue.RemoveAt(0);
							SetCurrentAbility(nextAbilityIndex);
							AIState = AIStateType.MovingToIdle;
							ClearAIOrders(false);
						}
						else if (CanContinueAttackWithAbility(currentAbilityIndex, nextAbilityIndex))
						{
							mReadyAbilityQueue.RemoveAt(0);
							SetCurrentAbility(nextAbilityIndex);
							if (!Abilities[nextAbilityIndex].ReadyTime.GameTimerHasFinished(mSimulation))
							{
								return;
							}
							AbilityStartResult nextStartResult = OnAbilityStarted(nextAbilityIndex);
							ApplyAbilityStartResultToTarget(nextStartResult, nextAbilityIndex);
						}
						else
						{
							RTSAbility nextAbility = Abilities[nextAbilityIndex];
							// 10,000,000 ticks of 100 ns make one second, so the deferred ability
							// becomes ready one second from now.
							TimeSpan delay = new TimeSpan(10000000L);
							TimeSpan readyTime = mSimulation.GameTimerCreate(delay);
							nextAbility.SetReadyTimer(readyTime);
							// Clearing the desired index stops BuildReadyAbilityQueue from
							// returning only this deferred ability on every later tick.
							if (nextAbilityIndex == CurrentAbilityUsage.DesiredAbilityIndex)
							{
								CurrentAbilityUsage.DesiredAbilityIndex = -1;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Casts each passive ability whose bit is set and that is ready, using the OnUpdate
		/// trigger, aimed at the current Target and at the unit's own center cell, then applies its
		/// cooldown. The visual effect is throttled. Only the first ability that finds
		/// mNextPassiveAbilityEffectTime passed gets showEffect; that timer then moves
		/// PassiveVFXPerSecond ahead, so a second ability ready in the same tick casts with no
		/// effect shown.
		/// </summary>
		private void UpdatePassiveAbilities()
		{
			if (mPassiveAbilities.Cardinality == 0)
			{
				return;
			}
			for (var i = 0; i < Abilities.Count; i++)
			{
				if (!mPassiveAbilities[i])
				{
					continue;
				}
				RTSAbility ability = Abilities[i];
				if (!ability.IsAbilityReady(this, mSimulation))
				{
					continue;
				}
				RTSEffectArgs effectArgs = RTSEffectArgs.Empty;
				effectArgs.Trigger = ProtoAbility.AbilityTrigger.OnUpdate;
				effectArgs.SetSourceAbility(ability);
				effectArgs.SourceId = InstanceID;
				effectArgs.SetTarget(Target);
				effectArgs.TargetPosition = CenterPoint.ToVec2i16();
				bool showEffect = false;
				if (mNextPassiveAbilityEffectTime.GameTimerHasFinished(mSimulation.CurrentGameTime))
				{
					showEffect = true;
					mNextPassiveAbilityEffectTime = mSimulation.CurrentGameTime + RTSData.ProtoGlobals.Battle.PassiveVFXPerSecond;
				}
				ScheduleCastAbility(i, effectArgs, showEffect);
				ability.AdjustReadyTimeWithCooldown(mSimulation);
			}
		}

		/// <summary>
		/// Refills mReadyAbilityQueue and returns its count. With an empty selection it returns 0
		/// before the queue is cleared, leaving the old contents in place.
		/// </summary>
		private int BuildReadyAbilityQueue(BitVector32 abilitySelection)
		{
			if (abilitySelection.Cardinality == 0)
			{
				return 0;
			}
			if (mReadyAbilityQueue == null)
			{
				mReadyAbilityQueue = new List<RTSAbility>();
			}
			else
			{
				mReadyAbilityQueue.Clear();
			}
			// A desired ability short-circuits the scan: the queue holds only that ability,
			// whatever its selection bit or ready time.
			if (CurrentAbilityUsage.DesiredAbilityIndex != -1)
			{
				RTSAbility desiredAbility = Abilities[CurrentAbilityUsage.DesiredAbilityIndex];
				mReadyAbilityQueue.Add(desiredAbility);
				return mReadyAbilityQueue.Count;
			}
			TimeSpan currentGameTime = mSimulation.CurrentGameTime;
			for (int i = 0; i < Abilities.Count; i++)
			{
				if (!abilitySelection[i])
				{
					continue;
				}
				RTSAbility ability = Abilities[i];
				// An ability qualifies only when both its runtime ready timer has finished and its
				// proto-level IsReady test passes.
				if (ability.ReadyTime.GameTimerHasFinished(currentGameTime) && ability.Proto.IsReady(this, mSimulation))
				{
					mReadyAbilityQueue.Add(ability);
				}
			}
			// Earliest ready time comes first. List.Sort is not stable, so abilities with equal
			// ready times may come out in any order.
			mReadyAbilityQueue.Sort(CompareAbilitiesByReadyTime);
			return mReadyAbilityQueue.Count;
		}

		private static int CompareAbilitiesByReadyTime(RTSAbility a, RTSAbility b)
		{
			return a.ReadyTime.CompareTo(b.ReadyTime);
		}

		/// <summary>
		/// Turns a start result into attack bookkeeping. A refused start clears the last-attacked
		/// record and returns false. A used one records the attack time, raises the UX attack event
		/// (with the unit itself as target when Target is null, as after a radiating cast) and
		/// stores the target id, or -1.
		/// </summary>
		private bool ApplyAbilityStartResultToTarget(AbilityStartResult result, int abilityIndex)
		{
			if (!result.UseAbility)
			{
				mLastAttackedTarget.Clear();
				return false;
			}
			mLastAttackTime = mSimulation.CurrentGameTime;
			mSimulation.UxEventAttack(this, (Target == null) ? this : Target, result.AttackLaunchTime, result.AttackImpactTime, abilityIndex);
			mLastAttackedTarget.SetFromAttack(abilityIndex, (Target != null) ? Target.InstanceID : -1);
			return true;
		}

		/// <summary>
		/// Computes the timing of an ability use and, unless a longer use is still running,
		/// schedules the cast. Cast time and duration are scaled by WorkRateModifier. With cast 1,
		/// duration 2 and a projectile at speed 4 over distance 8 (travel 2), the result is launch
		/// now+1, impact now+3, end now+5. readyTime starts from now plus the duration only.
		/// </summary>
		private AbilityStartResult OnAbilityStarted(int abilityIndex)
		{
			IsBrieflyInvisibleToTowers = false;
			RTSAbility ability = Abilities[abilityIndex];
			FixedPointNumber workRateModifier = WorkRateModifier;
			AbilityStartResult abilityStartResult = new AbilityStartResult(false);
			TimeSpan currentGameTime = mSimulation.CurrentGameTime;
			TimeSpan readyTime = mSimulation.CurrentGameTime;
			FixedPointNumber castTime = ability.CastTime;
			castTime *= workRateModifier;
			TimeSpan castTimeSpan = castTime.ToTimeSpan();
			FixedPointNumber duration = ability.Proto.Duration;
			duration *= workRateModifier;
			TimeSpan durationTimeSpan = duration.ToTimeSpan();
			currentGameTime += castTimeSpan;
			abilityStartResult.AttackLaunchTime = currentGameTime;
			abilityStartResult.AttackImpactTime = currentGameTime;
			FixedPointNumber projectileSpeed = ability.Proto.ProjectileSpeed;
			if (ability.Proto.TargetGround && ability.Proto.LockGroundTargetTime.IsGreaterThanZero)
			{
				mLockGroundTargetTime = mSimulation.GameTimerCreate(ability.Proto.LockGroundTargetTime);
			}
			else
			{
				mLockGroundTargetTime = RTSSimulation.cInvalidGameTime;
			}
			if (Target != null)
			{
				LastAbilityStartedOnUnitId = Target.InstanceID;
			}
			// Only buildings radiate. A radiating cast drops Target and later aims at the unit's
			// own center instead.
			bool radiate = IsBuilding && ability.Proto.SpellUsage.Radiate;
			if (radiate)
			{
				Target = null;
			}
			else if (projectileSpeed.IsGreaterThanZero)
			{
				FVector2 centerPoint = CenterPoint;
				// This branch reads Target.CenterPoint, so a ranged (projectile) ability needs a
				// target set before it starts.
				FVector2 targetCenterPoint = Target.CenterPoint;
				FixedPointNumber distance = FVector2.Distance(centerPoint, targetCenterPoint);
				TimeSpan travelTime = (distance / projectileSpeed).ToTimeSpan();
				abilityStartResult.AttackImpactTime += travelTime;
				currentGameTime += travelTime;
			}
			currentGameTime += durationTimeSpan;
			readyTime += durationTimeSpan;
			abilityStartResult.EndTime = currentGameTime;
			// If an earlier use ends later than this one would, the result goes back with
			// UseAbility false and nothing is scheduled. mLockGroundTargetTime,
			// LastAbilityStartedOnUnitId and, for radiating casts, Target have already been
			// changed by then.
			if (currentGameTime < mAbilityCompletionTime)
			{
				return abilityStartResult;
			}
			// The completion timer covers cast time plus duration but not projectile travel, so
			// the unit may be freed before impact.
			mAbilityCompletionTime = mSimulation.GameTimerCreate(castTimeSpan + durationTimeSpan);
			// A user-activated ability becomes ready after duration plus cooldown, measured from
			// now. Every other ability delegates to the work-rate adjustment using the scaled
			// duration.
			if (ability.RespondsToTrigger(ProtoAbility.AbilityTrigger.OnUserActivatedAbility))
			{
				TimeSpan cooldownTimeSpan = ability.CooldownTimeSpan;
				readyTime += cooldownTimeSpan;
				ability.SetReadyTimer(readyTime);
			}
			else
			{
				ability.AdjustReadyTimeWithWorkRate(mSimulation, this, duration);
			}
			if (Target != null)
			{
				TargetGroundPosition = Target.CenterPoint;
			}
			RTSEffectArgs effectArgs = RTSEffectArgs.Empty;
			effectArgs.SetSourceAbility(ability);
			effectArgs.SourceId = InstanceID;
			effectArgs.SetTarget(Target);
			effectArgs.Trigger = ability.Proto.Trigger;
			if (radiate)
			{
				effectArgs.TargetPosition = CenterPoint.ToVec2i16();
			}
			// The cast fires after castTimeSpan. The timer is tracked so that
			// CancelScheduledAbilityCasts can stop it and UpdateScheduledAbilityCasts can release
			// its slot.
			RTSTimerBase timer = mSimulation.ScheduleAbilityCast(castTimeSpan, ability, effectArgs);
			AddScheduledAbilityCast(timer);
			AttackingWithAbility = true;
			abilityStartResult.UseAbility = true;
			// The desired ability is used up once it actually starts.
			if (abilityIndex == CurrentAbilityUsage.DesiredAbilityIndex)
			{
				CurrentAbilityUsage.DesiredAbilityIndex = -1;
			}
			return abilityStartResult;
		}

		private void OnAbilityFinished(bool becausePlayerOrder = false)
		{
			SetCurrentAbility(-1);
			AttackingWithAbility = false;
			// Resetting the completion time to now lets the next OnAbilityStarted pass its
			// end-time comparison.
			mAbilityCompletionTime = mSimulation.CurrentGameTime;
		}

		/// <summary>
		/// Used when the current ability has no acceptable targets. It marks that ability ready now
		/// and clears the current index so another ability can be chosen. With one or no
		/// non-passive ability it does nothing, since there is nothing to switch to.
		/// </summary>
		private void AbortCurrentNonPassiveAbilityDueToNoAcceptableTargets()
		{
			if (NonPassiveAbilitiesCount <= 1)
			{
				return;
			}
			RTSAbility currentAbility = CurrentAbility;
			currentAbility.SetReadyTimer(mSimulation.CurrentGameTime);
			SetCurrentAbility(-1);
		}

		/// <summary>
		/// Stores a cast timer in the first free slot, or appends one. mScheduledAbilityCastsActive
		/// counts non-null slots: with [t0, null, t2], a new timer takes slot 1 and the count
		/// becomes 3.
		/// </summary>
		private void AddScheduledAbilityCast(RTSTimerBase timer)
		{
			if (timer == null)
			{
				return;
			}
			if (mScheduledAbilityCasts == null)
			{
				mScheduledAbilityCasts = new List<RTSTimerBase>();
			}
			for (int i = 0; i < mScheduledAbilityCasts.Count; i++)
			{
				if (mScheduledAbilityCasts[i] != null)
				{
					continue;
				}
				mScheduledAbilityCasts[i] = timer;
				mScheduledAbilityCastsActive++;
				return;
			}
			mScheduledAbilityCasts.Add(timer);
			mScheduledAbilityCastsActive++;
		}

		/// <summary>
		/// Cancels every timer still held, then drops the whole list. The next
		/// AddScheduledAbilityCast creates a new one.
		/// </summary>
		private void CancelScheduledAbilityCasts()
		{
			if (mScheduledAbilityCastsActive != 0)
			{
				for (int i = 0; i < mScheduledAbilityCasts.Count; i++)
				{
					RTSTimerBase timer = mScheduledAbilityCasts[i];
					if (timer == null)
					{
						continue;
					}
					timer.Cancel();
				}
			}
			mScheduledAbilityCasts = null;
			mScheduledAbilityCastsActive = 0;
		}

		/// <summary>
		/// Frees the slot of each timer that is no longer running, so the slots can be reused. With
		/// no active count the list is never touched, even when it is null.
		/// </summary>
		private void UpdateScheduledAbilityCasts()
		{
			if (mScheduledAbilityCastsActive == 0)
			{
				return;
			}
			for (int i = 0; i < mScheduledAbilityCasts.Count; i++)
			{
				RTSTimerBase timer = mScheduledAbilityCasts[i];
				if (timer == null || timer.IsRunning)
				{
					continue;
				}
				mScheduledAbilityCasts[i] = null;
				mScheduledAbilityCastsActive--;
			}
		}

		private void InitializeCurrentAbilityUsage()
		{
			// -1 marks "no ability" for both the current and the desired index.
			CurrentAbilityUsage.AbilityIndex = -1;
			CurrentAbilityUsage.DesiredAbilityIndex = -1;
		}

		private void SetCurrentAbility(RTSAbility ability)
		{
			SetCurrentAbility(ability.Handle.Index);
		}

		/// <summary>
		/// Changing to the same index does nothing. The targeting code is told the old and new
		/// index before the new one is stored.
		/// </summary>
		private void SetCurrentAbility(int abilityIndex)
		{
			if (CurrentAbilityUsage.AbilityIndex == abilityIndex)
			{
				return;
			}
			TargetingHandleAbilityChange(CurrentAbilityUsage.AbilityIndex, abilityIndex);
			CurrentAbilityUsage.AbilityIndex = abilityIndex;
		}

		/// <summary>
		/// Asks for an ability to be used next. Asking again for the same one succeeds without
		/// changes; otherwise an ability with no uses left fails first, then one on cooldown. The
		/// index is not bounds-checked here.
		/// </summary>
		public InvokeUserActivatedAbilityResult TrySetDesiredAbility(int desiredAbilityIndex)
		{
			if (CurrentAbilityUsage.DesiredAbilityIndex == desiredAbilityIndex)
			{
				return InvokeUserActivatedAbilityResult.Success;
			}
			RTSAbility ability = Abilities[desiredAbilityIndex];
			if (!ability.IsAbilityStillUsable)
			{
				return InvokeUserActivatedAbilityResult.FailedNoMoreUses;
			}
			if (ability.IsAbilityOnCooldown(mSimulation.CurrentGameTime))
			{
				return InvokeUserActivatedAbilityResult.FailedStillOnCooldown;
			}
			CancelCurrentAbilityForDesiredAbility(desiredAbilityIndex);
			return InvokeUserActivatedAbilityResult.Success;
		}

		/// <summary>
		/// Drops targets, orders and the current ability, then records the desired index, which
		/// BuildReadyAbilityQueue will return on its own. An idle unit stays idle; any other state
		/// goes to MovingToIdle.
		/// </summary>
		public void CancelCurrentAbilityForDesiredAbility(int desiredAbilityIndex)
		{
			ClearAllTargetsFromStack();
			ClearTargetWithoutPrevTracking();
			ClearAIOrders(true);
			SetCurrentAbility(-1);
			CurrentAbilityUsage.DesiredAbilityIndex = desiredAbilityIndex;
			if (AIState != AIStateType.Idle)
			{
				AIState = AIStateType.MovingToIdle;
			}
		}

		public ShapeRangeResultData GetRangeResultForCurrentAbility(Shape myObs, Shape targetObs)
		{
			// Uses the current ability, or the first non-passive one when none is current.
			return GetRangeResultForAbility(myObs, targetObs, CurrentAbilityUsageOrFirstNonPassiveAbilityIndex);
		}

		public ShapeRangeResultData GetMaxRangeResultForCurrentAbility(Shape myObs, Shape targetObs)
		{
			return GetMaxRangeResultForAbility(myObs, targetObs, CurrentAbilityUsageOrFirstNonPassiveAbilityIndex);
		}

		/// <summary>
		/// Tests the target against both min and max range of the ability. Testing a shape against
		/// itself is always in range at distance zero. A bad index asserts and returns the invalid
		/// result.
		/// </summary>
		public ShapeRangeResultData GetRangeResultForAbility(Shape myObs, Shape targetObs, int abilityIndex)
		{
			if (abilityIndex < 0 || abilityIndex >= Abilities.Count)
			{
				BFDebug.Assert("invalid ability index: {0}, {1}", this, abilityIndex);
				return ShapeRangeTest.InvalidShapeRangeResultData;
			}
			if (targetObs == myObs)
			{
				return new ShapeRangeResultData(ShapeRangeResult.InRange, FixedPointNumber.Zero);
			}
			RTSAbility ability = Abilities[abilityIndex];
			FixedPointNumber maxRange = ability.MaxRange;
			FixedPointNumber minRange = ability.MinRange;
			return ShapeRangeTest.GetRangeResult(myObs, targetObs, maxRange, minRange);
		}

		/// <summary>
		/// Like GetRangeResultForAbility but with min range forced to zero, so only the far limit
		/// matters.
		/// </summary>
		public ShapeRangeResultData GetMaxRangeResultForAbility(Shape myObs, Shape targetObs, int abilityIndex)
		{
			if (abilityIndex < 0 || abilityIndex >= Abilities.Count)
			{
				BFDebug.Assert("invalid ability index: {0}, {1}", this, abilityIndex);
				return ShapeRangeTest.InvalidShapeRangeResultData;
			}
			if (targetObs == myObs)
			{
				return new ShapeRangeResultData(ShapeRangeResult.InRange, FixedPointNumber.Zero);
			}
			RTSAbility ability = Abilities[abilityIndex];
			FixedPointNumber maxRange = ability.MaxRange;
			return ShapeRangeTest.GetRangeResult(myObs, targetObs, maxRange, FixedPointNumber.Zero);
		}

		/// <summary>
		/// Turns the unit to face its target unless it was moved directly this tick. It measures
		/// between center points when the target has an obstruction, and between positions
		/// otherwise. A zero offset keeps the old facing.
		/// </summary>
		private void UpdateMove()
		{
			if (IsStunned)
			{
				return;
			}
			if (IsDistracted)
			{
				return;
			}
			if (!MovedDirectly && Target != null)
			{
				FVector2 value;
				if (Target.Obstruction != null)
				{
					value = Target.CenterPoint - CenterPoint;
				}
				else
				{
					value = Target.Position - Position;
				}
				if (value != FVector2.Zero)
				{
					Facing = value;
				}
			}
			// Reset every tick that isn't stunned or distracted, so a MoveTo only suppresses
			// facing and ability selection until this runs.
			MovedDirectly = false;
		}

		/// <summary>
		/// Places the unit at pos, faces it along the move and refreshes the spatial grid if the
		/// cell changed.
		/// </summary>
		public void MoveTo(FVector2 pos)
		{
			MovedDirectly = true;
			FVector2 oldPos = Position;
			Position = pos;
			FVector2 vector = pos - oldPos;
			vector = vector.Normalize();
			Facing = vector;
			UpdateGridIfNeeded(oldPos);
		}

		/// <summary>
		/// Shifts a position by (cos(id) - 1/4, sin(id) - 1/4), using InstanceID as the angle, so
		/// each axis moves within [-1.25, 0.75] and units with different ids spread out. The result
		/// is clamped to be non-negative. For id 0 the offset is (+0.75, -0.25).
		/// </summary>
		internal FVector2 GetFudgedTargetPosition(FVector2 targetPosition)
		{
			FixedPointNumber angle = (FixedPointNumber)InstanceID;
			targetPosition.x += -FixedPointNumber.OneQuarter + FixedPointNumber.Cos(angle);
			targetPosition.y += -FixedPointNumber.OneQuarter + FixedPointNumber.Sin(angle);
			if (targetPosition.y < FixedPointNumber.Zero)
			{
				targetPosition.y = FixedPointNumber.Zero;
			}
			if (targetPosition.x < FixedPointNumber.Zero)
			{
				targetPosition.x = FixedPointNumber.Zero;
			}
			return targetPosition;
		}

		/// <summary>
		/// The grid is only updated when the whole cell changes. Leaving the map asserts but still
		/// updates the grid.
		/// </summary>
		private void UpdateGridIfNeeded(FVector2 lastPosition)
		{
			Vec2i16 cell = lastPosition.ToVec2i16();
			Vec2i16 other = Position.ToVec2i16();
			if (cell != other)
			{
				if (!mSimulation.Map.IsCellInGrid(other))
				{
					BFDebug.Assert("Moved {0} out of the grid: {1} -> {2}", this, lastPosition, Position);
				}
				mSimulation.Grid.UpdateForNewPosition(this);
			}
		}

		/// <summary>
		/// Releases this unit's reserved cell. HasReservedDestination is cleared only if the
		/// release succeeds.
		/// </summary>
		public void DropAttackReservedDestination(string debugReason = "drop")
		{
			if (!UseReservedDestinations || !HasReservedDestination)
			{
				return;
			}
			GridPatherReservedDestinations reservedDestinations = mSimulation.Grid.Pather.ReservedDestinations;
			Vec2i16 key = reservedDestinations.QueryReservedDestination(InstanceID).Key;
			bool unreserved = reservedDestinations.UnReserve(InstanceID);
			if (!unreserved)
			{
			}
			else
			{
				HasReservedDestination = false;
			}
		}

		/// <summary>
		/// Keeps at most one reservation per unit by dropping any old one first. It reserves the
		/// current order's destination when that is set (not NegativeOne), and the unit's own cell
		/// otherwise. The flag is set only on success.
		/// </summary>
		public void AddAttackReservedDestination(bool readd = false)
		{
			if (!UseReservedDestinations)
			{
				return;
			}
			if (HasReservedDestination)
			{
				DropAttackReservedDestination();
			}
			Vec2i16 position = Position.ToVec2i16();
			if (CurrentOrder != null)
			{
				Vec2i16 destinationPosition = CurrentOrder.GetDestinationPosition();
				if (destinationPosition != Vec2i16.NegativeOne)
				{
					position = destinationPosition;
				}
			}
			GridPatherReservedDestinations reservedDestinations = mSimulation.Grid.Pather.ReservedDestinations;
			bool reserved = reservedDestinations.Reserve(this, position);
			if (!reserved)
			{
			}
			else
			{
				HasReservedDestination = true;
			}
		}

		/// <summary>
		/// Keeps the reservation in step with AIState: moving to a target re-reserves on every
		/// call, attacking keeps it on the current cell, and moving to idle drops it.
		/// </summary>
		private void UpdateAttackReservedDestination()
		{
			if (!UseReservedDestinations)
			{
				return;
			}
			switch (AIState)
			{
			case AIStateType.MovingToTarget:
				AddAttackReservedDestination();
				break;
			case AIStateType.Attacking:
			{
				Vec2i16 position = Position.ToVec2i16();
				GridPatherReservedDestinations reservedDestinations = mSimulation.Grid.Pather.ReservedDestinations;
				Vec2i16 key = reservedDestinations.QueryReservedDestination(InstanceID).Key;
				// Already reserved where the unit stands, so nothing to do.
				if (key == position)
				{
					break;
				}
				// NegativeOne means no reservation is held: make a new one. Otherwise move the
				// existing one to the current cell.
				if (key == Vec2i16.NegativeOne)
				{
					bool reserved = reservedDestinations.Reserve(this, position);
					if (!reserved)
					{
					}
					else
					{
						HasReservedDestination = true;
					}
				}
				else
				{
					bool swapped = reservedDestinations.SwapReservation(InstanceID, position);
					if (!swapped)
					{
						break;
					}
					HasReservedDestination = true;
				}
				break;
			}
			case AIStateType.MovingToIdle:
				if (!HasReservedDestination)
				{
				}
				else
				{
					DropAttackReservedDestination("MovingToIdle");
				}
				break;
			}
		}

		/// <summary>
		/// Advances the current order and, when it produced a valid movement, raises the UX move
		/// event with that movement passed by reference.
		/// </summary>
		public void UpdateOrders()
		{
			if (IsStunned)
			{
				return;
			}
			if (IsDistracted)
			{
				return;
			}
			if (CurrentOrder != null)
			{
				CurrentOrder.Update();
				if (CurrentOrder.Movement.IsValid)
				{
					mSimulation.UxEventUnitMove(this, ref CurrentOrder.Movement);
				}
			}
		}

        #region Search

        /// <summary>
        /// Sets how many updates to skip before the next target search. Myth defenders skip 1;
        /// other units skip 5 + InstanceID % 7, so 5 to 11 for non-negative ids (id 10 gives 8),
        /// which spreads searches across ticks.
        /// </summary>
        private void SetNextSearchTime()
		{
            if (IsMythDefender)
            {
                mSkipSearchUpdates = 1;
                return;
            }
            int skip = 5;
            mSkipSearchUpdates = skip + (InstanceID % 7);
        }

        #endregion

        #region Possible targets

        /// <summary>
        /// The target id at the front of the scan order, or -1 when there is none.
        /// </summary>
        private int FirstPossibleTargetId
        {
            get
            {
                return
                    mPossibleTargetScanOrder != null &&
                    mPossibleTargetScanOrder.Count >= 1
                        ? mPossibleTargets[mPossibleTargetScanOrder[0]].TargetId
                        : -1;
            }
        }

        /// <summary>
        /// Priority of the front target, or the initial priority when there is none.
        /// </summary>
        private FixedPointNumber FirstPossibleTargetPriority
        {
            get
            {
                return
                    mPossibleTargetScanOrder != null &&
                    mPossibleTargetScanOrder.Count >= 1
                        ? mPossibleTargets[mPossibleTargetScanOrder[0]].Priority
                        : ProtoUnitBehavior.cInitialTargetPriority;
            }
        }

        /// <summary>
        /// Swaps a randomly chosen entry to the front of the scan order. Only the order changes;
        /// mPossibleTargets stays as it is.
        /// </summary>
        private void RandomizeFirstPossibleTarget()
        {
            var index = mSimulation.Rand.Range(0, mPossibleTargetScanOrder.Count);
            if (index == 0)
            {
                return;
            }
            var t1 = 0;
            var t2 = index;
            var temp = mPossibleTargetScanOrder[t1];
            var temp2 = mPossibleTargetScanOrder[t2];
            mPossibleTargetScanOrder[t1] = temp2;
            mPossibleTargetScanOrder[t2] = temp;
        }

        /// <summary>
        /// Iterator over the scan order: start with psblTargetIndex at -1; each call moves it
        /// forward first. With two entries, -1 goes to 0 (true), 0 to 1 (true), then 1 to 2 (false,
        /// reset to -1). Mismatched list lengths or a bad key also end the walk.
        /// </summary>
        private bool TryGetNextPossibleTargetData(ref int psblTargetIndex, out int targetId, out FixedPointNumber targetPriority)
        {
            targetId = -1;
            targetPriority = ProtoUnitBehavior.cInitialTargetPriority;
            if (mPossibleTargetScanOrder == null ||
                (psblTargetIndex = (psblTargetIndex + 1)) >= mPossibleTargetScanOrder.Count)
            {
                psblTargetIndex = -1;
                return false;
            }
            if (mPossibleTargetScanOrder.Count != mPossibleTargets.Count)
            {
                BFDebug.Assert("mPossibleTargetScanOrder.Count == mPossibleTargets.Count: {0} != {1}", mPossibleTargetScanOrder.Count, mPossibleTargets.Count);
                psblTargetIndex = -1;
                return false;
            }
            int key = mPossibleTargetScanOrder[psblTargetIndex];
            if (key < 0 || key >= mPossibleTargets.Count)
            {
                BFDebug.Assert("Bad target index in scan order list: {0} at #{1}, [0, {2})", key, psblTargetIndex, mPossibleTargets.Count);
                psblTargetIndex = -1;
                return false;
            }
            PossibleTargetData psblTgtObj = mPossibleTargets[key];
            targetId = psblTgtObj.TargetId;
            targetPriority = psblTgtObj.Priority;
            return true;
        }

        /// <summary>
        /// Allocates both parallel lists with the given capacity on first use, and clears them
        /// afterwards.
        /// </summary>
        private void ClearPossibleTargets(int totalPossibleTargets)
        {
            if (mPossibleTargets == null)
            {
                mPossibleTargets = new List<PossibleTargetData>(totalPossibleTargets);
                mPossibleTargetScanOrder = new List<int>(totalPossibleTargets);
                return;
            }
            mPossibleTargets.Clear();
            mPossibleTargetScanOrder.Clear();
        }

        /// <summary>
        /// Rebuilds the possible-target list for the current ability. It returns 0 with no ability
        /// or no candidates, -1 when there is no unit behavior or the ability has no target
        /// priorities, and the count otherwise.
        /// </summary>
        private int AcquirePossibleTargets()
        {
            var ability = CurrentAbilityUsageOrFirstNonPassiveAbility;
            if (ability == null)
            {
                return 0;
            }
            ProtoAbility protoAbility = ability.Proto;
            if (UnitBehavior == null || protoAbility.TargetPriorities.Count == 0)
            {
                return -1;
            }
            List<int> priority1Targets;
            List<int> priority2Targets;
            List<int> priority3Targets;
            var possTgts = TargetsFinder.QueryPossibleTargets(out priority1Targets, out priority2Targets, out priority3Targets);
            if (possTgts == 0)
            {
                return 0;
            }
            ClearPossibleTargets(possTgts);
            var adjacentPriorityProcessed = false;
            // One-shot preference for priority-1 candidates. If none survive the filters, the
            // lists are cleared and the search falls through to the wider lists.
            if (AdjacentTargetsFirst)
            {
                AdjacentTargetsFirst = false;
                AddPossibleTargets(priority1Targets, protoAbility, false);
                if (mPossibleTargets.Count != 0)
                {
                    adjacentPriorityProcessed = true;
                }
                else
                {
                    ClearPossibleTargets(possTgts);
                }
            }
            if (!adjacentPriorityProcessed)
            {
                AddPossibleTargets(priority2Targets, protoAbility, false);
                if (!protoAbility.NearTargetsOnly)
                {
                    // Priority-3 candidates have any positive priority adjustment reduced to zero,
                    // and NearTargetsOnly abilities skip them entirely.
                    AddPossibleTargets(priority3Targets, protoAbility, true);
                }
            }
            AcquirePossibleTargetsPostprocessing();
            return mPossibleTargets.Count;
        }

        /// <summary>
        /// Filters candidate ids into the possible-target lists with their priority and squared
        /// edge distance. Impossible or summoned units and negative priorities are skipped; a
        /// negative priority that is only temporary is recorded as an impossible target. If the
        /// taunt target passes, both lists are emptied afterwards and it becomes the only entry,
        /// dropping targets added by earlier calls as well.
        /// </summary>
        private void AddPossibleTargets(List<int> potentialTargets, ProtoAbility protoAbility, bool combinePriorities)
        {
            if (potentialTargets == null)
            {
                return;
            }
            var instanceTable = mSimulation.InstanceTable;
            PossibleTargetData psblTgtObjFiltered = new PossibleTargetData();
            List<PossibleTargetData> psblTgtListFiltered = null;
            List<int> psblTgtScanOrderFiltered = null;
            foreach (int iid in potentialTargets)
            {
                RTSBattleObject targetObj = instanceTable.GetUnitByInstanceID(iid);
                var isImmediatelyImpossibleTgt = IsImpossibleTarget(iid, protoAbility);
                if (isImmediatelyImpossibleTgt)
                {
                    continue;
                }
                if (targetObj.IsBeingSummoned)
                {
                    continue;
                }
                RelationType relationType;
                bool tempImpossible;
                FixedPointNumber targetPriorityMod = protoAbility.GetTargetPriorityAdjustment(Team, targetObj.ProtoUnit, targetObj.Team, targetObj.HitpointsFraction, out relationType, out tempImpossible, targetObj.IsCharmed);
                if (targetPriorityMod > FixedPointNumber.Zero && combinePriorities)
                {
                    targetPriorityMod = FixedPointNumber.Zero;
                }
                if (targetPriorityMod.IsNegative)
                {
                    if (tempImpossible)
                    {
                        AddImpossibleTarget(targetObj, protoAbility, true, false);
                    }
                    continue;
                }
                var other = AcquirePossibleTargetsExtraFiltering(targetObj);
                if (!other)
                {
                    continue;
                }
                FixedPointNumber sqrEdgedDistance = ShapeDistance.SqrDistanceCenterToEdge(ActionObstruction, targetObj.ActionObstruction);
                var psblTgtObj = new PossibleTargetData(targetObj, targetPriorityMod, sqrEdgedDistance);
                if (TauntTarget != null && TauntTarget == targetObj)
                {
                    psblTgtObjFiltered = psblTgtObj;
                    // Only checked for null after the loop, as a marker that the taunt target was
                    // found.
                    psblTgtListFiltered = mPossibleTargets;
                    psblTgtScanOrderFiltered = mPossibleTargetScanOrder;
                }
                AddPossibleTarget(psblTgtObj, mPossibleTargets, mPossibleTargetScanOrder);
            }
            if (psblTgtListFiltered != null)
            {
                ClearPossibleTargets(1);
                AddPossibleTarget(psblTgtObjFiltered, mPossibleTargets, psblTgtScanOrderFiltered);
            }
        }

        /// <summary>
        /// A non-empty list clears temporary impossible targets. A player unit with a single
        /// ability that finds nothing, has no ready abilities and no temporary impossible targets
        /// starts waiting for targets. Abilities that select at random get a random front entry.
        /// </summary>
        private void AcquirePossibleTargetsPostprocessing()
        {
            if (mPossibleTargets.Count > 0)
            {
                ClearImpossibleTemporaryTargets();
            }
            else if (!HasImpossibleTempTargets && Team == TeamID.Player && !IsWaitingForTargets && Team == TeamID.Player && !HasReadyAbilities && Abilities.Count == 1)
            {
                IsWaitingForTargets = true;
            }
            if (mPossibleTargets.Count == 0)
            {
                return;
            }
            var ability = CurrentAbilityUsageOrFirstNonPassiveAbility;
            if (mPossibleTargets.Count > 1 && ability.Proto.SelectRandomTarget)
            {
                RandomizeFirstPossibleTarget();
            }
        }

        /// <summary>
        /// Accepts every target; AddPossibleTargets calls it as the last filter before measuring
        /// distance.
        /// </summary>
        private bool AcquirePossibleTargetsExtraFiltering(RTSBattleObject targetObj)
        {
            return true;
        }

		#endregion
	}
}
