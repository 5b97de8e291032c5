/*
 * Handles combat, death and AI state for a battle unit. Damage over time is recorded as a stat
 * modifier keyed by the effect that caused it. Heals and hits pass through ApplyHeal and
 * ApplyAttackManual into DoHeal and DoDamage, and any hit that takes hitpoints to zero or below
 * runs OnDeath, which tears down distraction, orders, targets and AI state before unregistering
 * the unit. A distracted unit keeps its distractor's instance id, and the distractor counts how
 * many units it holds. AI state changes go through the AIState setter, which fires ability,
 * charge, idle and UX hooks in a fixed order; InitializeAI picks the AI type from the behavior and
 * the team, and UpdateAI dispatches on that type.
 */
using System;
using EVVONEX.Core;
using EVVONEX.Core.Math;
using EVVONEX;
using EVVONEX.Core.Collections;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
	//-------------------------------------------------------------------------
	public sealed partial class RTSBattleObject : RTSSimObject
	{
		//-------------------------------------------------------------------------
		// Deals heal/damage over time.  If healing causes an object to become alive (from being an obstruction w/o
		// basic stats), it will use a factory to create the basic state for the object.
		public bool BeginDamageOverTime(RTSBaseEffect effectInstigator, EffectLifeTimeHandle expirationHandle, FixedPointNumber dmgPerSecond)
		{
			// Over-time entries are keyed by the effect instance, so one effect can drive at most
			// one entry. A second start from the same effect returns false and leaves the running
			// entry as it is. mDOTs stays null until the first entry is added.
			DamageOverTimeData data;
			
			// don't allow the add if there's one already going
			if ( mDOTs != null && mDOTs.TryGetValue(effectInstigator, out data) )
			{
				return false;
			}

		    // Effects whose proto type is not DamageOverTime always count as plain Damage. Only
		    // DamageOverTime effects are cast to read their own DotType, so that cast depends on
		    // the proto type matching the concrete class.
		    DamageOverTimeType type = DamageOverTimeType.Damage;
            if (effectInstigator.Proto.Type == ProtoAbilityEffect.EffectType.DamageOverTime)
            {
                type = ((DamageOverTimeUnitEffect)effectInstigator).DotType;
            }

			// The over-time type picks which unit stat receives the per-second amount. The value
			// is added as an absolute modifier, not a multiplier.
			UnitStatType statType = type.ToUnitStatType();

			// add the damage over time unit stat mod
			int statModId = StatModifiers.AddModifier(new UnitStatModifier(statType, dmgPerSecond, EffectRelativityType.Absolute));

            // if it failed, return now
            ProtoAbility proto = effectInstigator.ParentAbility.Proto;
			// AddModifier returns -1 on failure. In that case nothing is stored in mDOTs and no UX
			// event is sent. The proto is read only to name the source in the assert message.
			if (statModId == -1) 
			{
				BFDebug.Assert("Damage: OverTime failed on {0} at {1}dmg/sec, src={2}", this, dmgPerSecond, proto);
				return false;
			}
			
			// add the data to our list of damage over time elements
			if ( mDOTs == null )
			{
				// The dictionary is created lazily here, after the modifier has been added
				// successfully, so units that never receive damage over time keep a null map.
				mDOTs = new System.Collections.Generic.Dictionary<RTSBaseEffect, DamageOverTimeData>();
			}
			
			// add to our list
            DamageOverTimeData newData = new DamageOverTimeData()
            {
                EffectInstigator = effectInstigator,
                ExpirationHandle = expirationHandle,
                DotType = type,
                StatModTokenId = statModId
            };

			// StatModTokenId keeps the id returned by AddModifier. That is the same kind of token
			// RemoveModifier takes elsewhere in this file, so the entry can later undo its own
			// modifier.
			mDOTs.Add(effectInstigator, newData);
			
			// notify anyone who needs to know
			mSimulation.UxEventDotStarted(this, effectInstigator, expirationHandle);
			return true;
		}

		//-------------------------------------------------------------------------
		private void UpdateChargingMovement()
		{
			if (CachedValues == null)
			{
				return;
			}
			
			if (!IsChargingTarget)
			{
				return;
			}
		}
		
		/// <summary>
		/// Called from the AIState setter with the old and new states before the new state is
		/// stored. Only units whose cached values carry a charge bonus react at all.
		/// </summary>
		private void ChargingMovementHandleStateChange(AIStateType oldState, AIStateType newState)
		{
			if (CachedValues == null)
			{
				return;
			}
			
			CachedUnitValues values = CachedValues.UnitValues;
			if (!values.HasChargeBonus)
			{
				return;
			}
			
			if (newState == AIStateType.MovingToTarget)
			{
				// activate the charge bonus
				if (IsChargingTarget)
				{
					return;
				}

				// get our actual distance
				FixedPointNumber actualDistance = ShapeDistance.SqrDistanceEdgeToEdge(ActionObstruction, Target.ActionObstruction);

				// get our activation distance
				FixedPointNumber activationDistance = values.ChargeBonus.ActivationDistance;
				// Both sides are compared squared, which avoids a square root. Example: activation
				// distance 3 becomes 9; an edge-to-edge distance of 4 has a square of 16, and 16 ≥
				// 9, so the unit starts charging. At distance 2 the square is 4, so no charge.
				activationDistance *= activationDistance;

				// only charge when the target is at least our activation distance away
				if (actualDistance >= activationDistance)
				{
					// begin our charging status
					IsChargingTarget = true;
				}
			}
			else if (newState == AIStateType.MovingToIdle)
			{
				// deactive the charge bonus
				StopChargingTarget();
			}
		}
		
		/// <summary>
		/// Clears the flag only if it is set. Of the state changes, only a move to MovingToIdle
		/// calls this; any other state leaves an active charge in place.
		/// </summary>
		private void StopChargingTarget()
		{
			if (!IsChargingTarget)
			{
				return;
			}
			
			IsChargingTarget = false;
		}
		
		//-------------------------------------------------------------------------
		public bool UsingTargetRetentionBonus
		{
			get
			{
				// A token of -1 means no retention modifier is applied. ApplyTargetRetentionBonus
				// and RemoveTargetRetentionBonus keep this token in step with the modifier.
				return (mTargetRetentionBonusStatTokenId != -1);
			}
		}
		
		/// <summary>
		/// Toggles the bonus against the hit count on the last attacked target. When it is active,
		/// removal is tried; otherwise applying is tried. Each helper refuses when the count is on
		/// the wrong side of the threshold, so the state changes only when the count crosses
		/// ActivationHitCount.
		/// </summary>
		private void UpdateTargetRetention()
		{
			if (CachedValues == null)
			{
				return;
			}
			
			if (!CachedValues.UnitValues.HasTargetRetentionBonus)
			{
				return;
			}
			
			// remove if we're already active, otherwise try to apply
			if (UsingTargetRetentionBonus)
			{
				RemoveTargetRetentionBonus();
			}
			else
			{
				ApplyTargetRetentionBonus();
			}
		}
		
		private bool ApplyTargetRetentionBonus()
		{
			CachedUnitValues values = CachedValues.UnitValues;
			
			// The bonus needs at least ActivationHitCount hits on the last attacked target.
			// Example: with a threshold of 3, hit counts 0 to 2 return false here.
			if (mLastAttackedTarget.TotalHitCount < values.TargetRetentionBonus.ActivationHitCount)
			{
				return false;
			}
			
			FixedPointNumber workSpeedModifier = values.TargetRetentionBonus.WorkSpeedModifier;
			// The speed bonus is added as an absolute SpeedMod. If AddModifier fails, the token is
			// left at -1, so UsingTargetRetentionBonus stays false and the next update tries to
			// apply it again.
			mTargetRetentionBonusStatTokenId = StatModifiers.AddModifier(new UnitStatModifier(UnitStatType.SpeedMod, workSpeedModifier, EffectRelativityType.Absolute));
			if (mTargetRetentionBonusStatTokenId == -1) 
			{
				BFDebug.Assert("TargetRetention: Apply failed on {0}", this);
				return false;
			}
			
			return true;
		}
		
		private bool RemoveTargetRetentionBonus()
		{
			CachedUnitValues values = CachedValues.UnitValues;
			
			// Removal happens only once the hit count has fallen below the threshold. While the
			// count still meets it, the active modifier is kept and false is returned.
			if (mLastAttackedTarget.TotalHitCount >= values.TargetRetentionBonus.ActivationHitCount)
			{
				return false;
			}
			
			StatModifiers.RemoveModifier(mTargetRetentionBonusStatTokenId);
			mTargetRetentionBonusStatTokenId = -1;
			return true;
		}
		
		//-------------------------------------------------------------------------
        public void BeginDistraction(DistractUnitEffect effectInstigator, RTSBattleObject instigatorUnit, EffectLifeTimeHandle distractionLifeTime)
        {
            // A unit that is currently distracting others cannot itself be distracted by another
            // effect. The request is dropped after the assert.
            if (IsDistractingUnits)
            {
                BFDebug.Assert("{0} tried to begin distraction on {1} but it is performing a distraction itself", effectInstigator, this);
                return;
            }

            if (IsDistracted)
            {
                BFDebug.Assert("{0} tried to begin distraction on {1} but it is already marked as distracted", effectInstigator, this);
                return;
            }

            // With a null instigator unit, no distractor counter is raised and
            // mDistractionInstigatorId is not written. The unit still becomes distracted, with
            // only the life time handle to end it.
            if (instigatorUnit != null)
            {
                // The distractor is told first, so its counter and flags are updated before this
                // unit records the distraction and raises its own UX event.
                instigatorUnit.OnUnitDistracted(effectInstigator, distractionLifeTime, this);
                mDistractionInstigatorId = instigatorUnit.InstanceID;
            }

            mDistractionLifeTime = distractionLifeTime;
            IsDistracted = true;
            mSimulation.UxEventUnitDistracted(this, effectInstigator, distractionLifeTime);
        }

        private void OnUnitDistracted(DistractUnitEffect effectInstigator, EffectLifeTimeHandle distractionLifeTime, RTSBattleObject distractedUnit)
        {
            // mDistractedNumberOfUnits counts the units this distractor holds. Only the change
            // from 0 to 1 raises the performing-distraction event and sets IsDistractingUnits.
            if (mDistractedNumberOfUnits == 0)
            {
                // this is the first unit being distracted, send out that we are distracting instead of just being distracted
                mSimulation.UxEventUnitPerformingDistraction(effectInstigator, this);
                IsDistractingUnits = true;
                // When the effect inhibits its distractor, the distractor is also marked
                // distracted. UpdateAI then skips it until the last distracted unit is released.
                if (effectInstigator.InhibitsDistractorWhileActive)
                {
                    IsDistracted = true;
                }
            }
            mDistractedNumberOfUnits++;
        }

        private void OnDistractedUnitNoLongerDistracted(RTSBattleObject distractedUnit)
        {
            // A release with a zero counter is rejected with an assert, so the counter never goes
            // negative.
            if (mDistractedNumberOfUnits == 0)
            {
                BFDebug.Assert("{0} tried telling {1} that it was finished getting distracted, but it thinks it isn't distracting anyone", distractedUnit, this);
                return;
            }

            mDistractedNumberOfUnits--;
            // Only the last release clears both flags. This lifts any inhibition set in
            // OnUnitDistracted and sends the finished event.
            if (mDistractedNumberOfUnits == 0)
            {
                // this is the last unit no longer being distracted, stop distracting
                IsDistractingUnits = false;
                IsDistracted = false;
                mSimulation.UxEventUnitFinishedDistraction(this);
            }
        }

        /// <summary>
        /// The no-longer-distracted event is skipped for dead units. OnDeath sets IsDead before
        /// calling this, so a unit that dies while distracted sends no such event, but its
        /// distractor is still released.
        /// </summary>
        private void ClearDistractionData()
        {
            if (!IsDead)
            {
                mSimulation.UxEventUnitNoLongerDistracted(this);
            }

            // The distractor is looked up by the stored instance id. The release call is made only
            // when a unit is found, so a distractor that no longer resolves needs no extra
            // handling.
            RTSBattleObject distractor = mSimulation.InstanceTable.GetUnitByInstanceID(mDistractionInstigatorId);
            if (distractor != null)
            {
                distractor.OnDistractedUnitNoLongerDistracted(this);
            }

            // The handle, id and flag are all reset together. After this, a new BeginDistraction
            // passes the already-distracted guard.
            mDistractionLifeTime = EffectLifeTimeHandle.Null;
            mDistractionInstigatorId = -1;
            IsDistracted = false;
        }

        private void ClearDistractionDataForDeath()
        {
            ClearDistractionData();
        }

        /// <summary>
        /// Ends a plain distraction when its life time handle has expired. A distractor that
        /// inhibited itself is not handled here; its flag clears only in
        /// OnDistractedUnitNoLongerDistracted.
        /// </summary>
        private void UpdateDistractions()
        {
            // check to see if we are still distracted
            if (!IsDistracted)
            {
                // we are not distracted, I suppose that's the best case scenario
                return;
            }

            if (IsDistractingUnits)
            {
                // we are distracting something, then we are stunned until all units that we distract finish, so we put the check in OnDistractedUnitNoLongerDistracted
                return;
            }

            if (mDistractionLifeTime.IsNotNullAndHasExpired(mSimulation))
            {
                // this distraction is no more
                ClearDistractionData();
            }
        }

        //-------------------------------------------------------------------------
        public FixedPointNumber CurrentDamageReceived(FixedPointNumber totalDamage)
        {
            // Scales incoming damage by the DefenseMod stat. Example: 100 damage with a stat value
            // of 0.8 gives 80 received.
            FixedPointNumber statValue = StatModifiers.GetValue(this, UnitStatType.DefenseMod);
            FixedPointNumber totalReceived = totalDamage * statValue;
            return totalReceived;
        }

        //-------------------------------------------------------------------------
        public bool ApplyHeal(DamageValue damageForHeal, int healerId, RTSBaseEffect effectInstigator)
		{
			// Dead units, units without a simulation and units flagged CannotBeHealed reject the
			// heal before any over-time clearing happens.
			if (IsDead || mSimulation == null)
			{
				return false;
			}

			// If units do not have hitpoints, they should not be able to be healed
			if (CannotBeHealed)
			{
				return false;
			}
			
			//check if this healing dispells some dot damage
			BitVector32 removedDots = GetDamageOverTimeTypesCleared(damageForHeal, healerId, effectInstigator);
			if (removedDots.IsNotZero)
			{
				// since there is some dot damage types removed - undo the dot damage
				ClearDamageOverTime(effectInstigator, removedDots);
			}
			
			// do the heal
			FixedPointNumber healAmount = damageForHeal.BaseValue;
			// A failed DoHeal, such as one at or above MaxHP, returns false and skips the health
			// regen UX event.
			if (!DoHeal(healAmount, healerId))
			{
				return false;
			}
			
			// send out event that we healed
            mSimulation.UxEventHealthRegen(healerId, effectInstigator, InstanceID, damageForHeal);
			
			// if we got here, we succeeded
			return true;
		}
		
		/// <summary>
		/// The types to clear come from the healer's cached unit values, read as bits. If the
		/// healer is not alive, an empty vector is returned and ApplyHeal clears nothing.
		/// </summary>
		private BitVector32 GetDamageOverTimeTypesCleared(DamageValue damageForHeal, int healerId, RTSBaseEffect effectInstigator)
		{
			// Verify healer is alive before triggering clears on target healee
			RTSBattleObject healer = mSimulation.InstanceTable.GetUnitIfAlive(healerId);
			if (healer != null)
			{
				return healer.CachedValues.UnitValues.DamageOverTimeTypesCleared;
			}
			
			return default(BitVector32);
		}

        //-------------------------------------------------------------------------
        // apply manual attack - parameters are:
        // 1. Damage value, pre-defense
        // 2. Instance id of the attacker
        // 3. Effect that caused the damage
		public bool ApplyAttackManual(DamageValue damage, int instigatorId, RTSBaseEffect effectInstigator)
		{
			// return right now if we can't take damage
			if (CannotTakeDamage)
			{
				// Units flagged CannotTakeDamage return false here, before any stealing, triggers
				// or UX events happen.
				return false;
			}

			// specialized handling for when we stolen from does not have enough
			// resources for the full hit
			FixedPointNumber fullDamage = damage.FinalValue;

			// this is the damage after defense has been applied
			FixedPointNumber currentDamage = fullDamage;

			// account for defensive reductions
			currentDamage = CurrentDamageReceived(currentDamage);

			// calculate the valid amount of damage for the stealing
			FixedPointNumber stealingDamage = FixedPointNumber.Min(currentDamage, Hitpoints);

			// save off the current state for the check
			bool wasDead = IsDead;

			// actually do the damage
			bool result = DoDamage(currentDamage, instigatorId, false, effectInstigator);

			// setup resource stealing on attack global abilities
			RTSEffectArgs resourceStealingData = RTSEffectArgs.Empty;
			// SourceId is this victim's id, not the attacker's, for both the victim's OnTakeDamage
			// casts and the attacker's on-deal-damage triggers.
			resourceStealingData.SourceId = InstanceID;
			resourceStealingData.SetTarget(this);
			// Value1 carries the stealing damage: the smaller of the defense-adjusted damage and
			// the hitpoints before the hit. Example: 80 adjusted damage on a unit with 50
			// hitpoints gives 50.
			resourceStealingData.Value1 = stealingDamage;
			resourceStealingData.Trigger = ProtoAbility.AbilityTrigger.OnTakeDamage;

			// Execute attack abilities on the victim
			ScheduleCastAbilities(resourceStealingData, true);

			// Execute attack abilities on the attacker
			RTSBattleObject attacker = mSimulation.InstanceTable.GetUnitIfAlive(instigatorId);
			// Damage-dealing triggers go to the attacker while it is alive. If it is gone, they go
			// to the spell ability behind the effect, and otherwise to nobody.
			if (attacker != null)
			{
				attacker.TriggerOnDealDamageAbilities(resourceStealingData, this);
			}
			else if (effectInstigator != null && effectInstigator.ParentAbility.IsSpellAbility)
			{
				// Attacker is gone but was causing damage from a spell, so treat the spell as the source of the damage
				effectInstigator.ParentAbility.TriggerOnDealDamageAbilities(resourceStealingData, this);
			}

            // The UX event gets the original damage value, before defense, together with whether
            // the hit killed the unit.
            mSimulation.UxEventDamageDone(instigatorId, effectInstigator, InstanceID, damage, result);

			// handle unit dead
			if (result && !wasDead)
			{
				// setup resource stealing on attack global abilities
				RTSEffectArgs dyingArgs = resourceStealingData.Clone();
				// The on-take-damage args are cloned so that switching the trigger to OnDeath does
				// not change the args already given to the earlier casts.
				dyingArgs.Trigger = ProtoAbility.AbilityTrigger.OnDeath;

				ScheduleCastAbilities(dyingArgs, true);

                // The ability reported with the death defaults to the ability behind the damaging
                // effect. It is replaced by the first of this unit's own abilities that responds
                // to OnDeath, if there is one.
                RTSAbility ability = effectInstigator != null ? effectInstigator.ParentAbility : null;
                foreach (RTSAbility testAbility in Abilities)
                {
                    if (testAbility.RespondsToTrigger(ProtoAbility.AbilityTrigger.OnDeath))
                    {
                        ability = testAbility;
                        break;
                    }
                }
                mSimulation.UxEventDie(InstanceID, instigatorId, ability, false);
				// Death handling runs only when this hit made the change from alive to dead, as
				// checked with wasDead taken before DoDamage.
				FinishStun();
			}

			// return the result
			return result;
		}

		//-------------------------------------------------------------------------
		public void BeginSelfDestructSequence(SelfDestructEffect instigator, TimeSpan countdownTime)
		{
            if (IsDead)
            {
                return;
            }

			// The countdown timer is stored in mSelfDestructTime. OnDeath checks whether that
			// timer is still valid to tell an aborted countdown apart from a finished
			// self-destruction.
			mSelfDestructTime = mSimulation.GameTimerCreate(countdownTime);
			mSimulation.UxEventUnitSelfDestruct(this, instigator);
		}

		//-------------------------------------------------------------------------
		public bool Kill(int instigatorId, bool killedByAdjacency = false, RTSBaseEffect effectInstigator = null, bool killedByStone = false)
		{
			// could be dying from the initialization of DOT effects, which can end up thinking they are at 0 health
			if (IsDead || mSimulation == null)
			{
				// Units that are already dead are rejected here, so repeated kill requests return
				// false and do nothing else.
				return false;
			}

			// if hitpoints can't be divined, you can't kill it with poison
			if (CannotTakeDamage)
			{
				return false;
			}

			// killing a unit is like damaging the unit for all of the unit's hitpoints
			FixedPointNumber damageAmount = Hitpoints;
			
			// Kill is expressed as damage equal to the current hitpoints. It goes through
			// DoDamage, so it also records the attacker, steals resources and runs OnDeath.
			bool result = DoDamage(damageAmount, instigatorId, killedByAdjacency, effectInstigator);
			// don't do any more work if the unit didn't die
			if (!result)
			{
				return false;
			}

			RTSEffectArgs onDeathAbilityArgs = RTSEffectArgs.Empty;
			// Unlike ApplyAttackManual, the OnDeath args here use the instigator as SourceId.
			// Value1 is the hitpoints removed.
			onDeathAbilityArgs.SourceId = instigatorId;
			onDeathAbilityArgs.SetTarget(this);
			onDeathAbilityArgs.Value1 = damageAmount;
			onDeathAbilityArgs.Trigger = ProtoAbility.AbilityTrigger.OnDeath;

			ScheduleCastAbilities(onDeathAbilityArgs, true);

            // send out thut we died
            mSimulation.UxEventDie(InstanceID, instigatorId, null, killedByStone);
            // After the death event, FinishStun is called, matching the death path in
            // ApplyAttackManual.
            FinishStun();

			return true;
		}

		internal void OnKilledUnit(RTSBattleObject unitKilled)
		{
			// Schedules this unit's OnKill abilities, with the unit it killed as the target.
			RTSEffectArgs onKillAbilityArgs = RTSEffectArgs.Empty;
			onKillAbilityArgs.SourceId = InstanceID;
			onKillAbilityArgs.SetTarget(unitKilled);
			onKillAbilityArgs.Trigger = ProtoAbility.AbilityTrigger.OnKill;

			ScheduleCastAbilities(onKillAbilityArgs, true);
		}

		//-------------------------------------------------------------------------
		private bool DoHeal(FixedPointNumber healAmt, int attackerID)
		{
			if (CannotBeHealed)
			{
				return false;
			}
			
			FixedPointNumber maxHP = MaxHP;

			// Healing is refused at or above MaxHP, so a unit at full health reports false.
			if (Hitpoints >= maxHP)
			{
				return false;
			}

			mHitpoints += healAmt;
			// The result is clamped to MaxHP. Example: 90 hitpoints with a max of 100 and a heal
			// of 25 gives 115, which is capped to 100.
			mHitpoints = FixedPointNumber.Min(mHitpoints, maxHP);
			return true;
		}

		//-------------------------------------------------------------------------
		private bool DoDamage(FixedPointNumber damage, int attackerID, bool killedByAdjacency = false, RTSBaseEffect effectInstigator = null)
		{
            // The attack time and attacker id are recorded before the damage guard, so even a unit
            // flagged CannotTakeDamage remembers who last attacked it.
            LastAttackedTime = mSimulation.CurrentGameTime;
            LastAttackerSimId = attackerID;
            bool isDead = false;
            if (CannotTakeDamage)
            {
                return isDead;
            }

            // Any hit clears IsBrieflyInvisibleToTowers.
            IsBrieflyInvisibleToTowers = false;

		    // Shatter kill: a stunned unit that can be shattered, hit for less than its hitpoints
		    // by a living attacker with CanShatterTargets, takes damage equal to its full
		    // hitpoints instead.
		    if (IsStunned && damage < Hitpoints && DoDamageShouldPerformShatterKill(damage, attackerID))
		    {
		        damage = Hitpoints;
		    }

			// Resources are stolen before hitpoints are reduced, so the stolen share is measured
			// against hitpoints before the hit.
			StealResources(damage);
			mHitpoints -= damage;
			// Any result at or below zero counts as a kill. OnDeath returns early if the unit was
			// already dead, but this method still returns true in that case.
			if (Hitpoints <= FixedPointNumber.Zero)
			{
				OnDeath(attackerID, killedByAdjacency, effectInstigator);
				isDead = true;

			}
            return isDead;
		}

		/// <summary>
		/// Every condition must hold for a shatter: this unit can be shattered, the attacker
		/// resolves as alive with cached values, and the attacker can shatter targets.
		/// </summary>
		private bool DoDamageShouldPerformShatterKill(FixedPointNumber damage, int attackerId)
		{
			if (!CanBeShattered)
			{
				return false;
			}

		    RTSBattleObject attacker = mSimulation.InstanceTable.GetUnitIfAlive(attackerId);
		    if (attacker == null || attacker.CachedValues == null)
		    {
		        return false;
		    }

		    if (!attacker.CachedValues.UnitValues.CanShatterTargets)
		    {
		        return false;
		    }

		    //ok, this unit is frozen, gonna take damage, and for a hit that is less than its remaining hit points;
		    //the unit has the ability that can shatter frozen targets; let's give it its shatter kill
		    return true;
		}

		//-------------------------------------------------------------------------
		private void StealResources(FixedPointNumber damage)
		{
			// if we have no resources here, bail
			if (GoldForAttack <= FixedPointNumber.Zero && WoodForAttack <= FixedPointNumber.Zero)
			{
				return;
			}

			// The share taken is the fraction of current hitpoints this hit removes. Example: 25
			// damage on 100 hitpoints gives a ratio of 0.25, so 40 gold yields 10 taken. A hit of
			// 100 or more takes everything left.
			FixedPointNumber damageSpent = FixedPointNumber.Min(damage, Hitpoints);
			FixedPointNumber damageRatio = damageSpent / Hitpoints;
			
			FixedPointNumber goldToTake = damageRatio * GoldForAttack;
			FixedPointNumber woodToTake = damageRatio * WoodForAttack;

			GoldForAttack -= goldToTake;
			WoodForAttack -= woodToTake;

			mSimulation.ResourcesStolenByAttacker.Gold += goldToTake;
			mSimulation.ResourcesStolenByAttacker.Wood += woodToTake;

			mSimulation.TotalGoldRewarded += goldToTake;
			mSimulation.TotalWoodRewarded += woodToTake;

			// The amounts also go into the simulation's stolen and rewarded totals. UX events are
			// sent separately for gold and wood, and only when at least one whole unit is taken,
			// truncated by ToInt.
			if (goldToTake >= FixedPointNumber.One)
			{
				mSimulation.UxEventResourcesStolen(InstanceID, 0, goldToTake.ToInt(), 0);
			}

			if (woodToTake >= FixedPointNumber.One)
			{
				mSimulation.UxEventResourcesStolen(InstanceID, 0, 0, woodToTake.ToInt());
			}
		}

		//-------------------------------------------------------------------------
		private void OnDeath(int instigatorId = -1, bool killedByAdjacency = false, RTSBaseEffect effectInstigator = null)
		{
            // IsDead is set first, so a re-entrant or repeated call returns here and the teardown
            // below runs only once.
            if (IsDead)
            {
                return;
            }

            IsDead = true;

			// distract data may need to be cleared
			if (IsDistracted)
			{
				// Distraction is cleared with IsDead already true, so the unit releases its
				// distractor without sending the no-longer-distracted UX event.
				ClearDistractionDataForDeath();
			}
			
			if (CachedValues != null)
			{
				CachedValues.HandleOnDeath(this);
			}

			// trigger kill events on killer unit or ability
			if (!killedByAdjacency && mSimulation != null)
			{
				// Adjacency deaths credit no killer. Otherwise a known instigator goes to the
				// simulation, and failing that, a spell ability behind the effect runs its own
				// kill triggers.
				if (instigatorId != -1)
				{
					mSimulation.OnUnitKilled(this, instigatorId);
				}
				else if (effectInstigator != null && effectInstigator.ParentAbility.IsSpellAbility)
				{
					effectInstigator.ParentAbility.TriggerOnKillAbilities(this);
				}
			}

			// Trigger self destruct abilities
			if (IsDeadBySelfDestruction)
			{
				// Death by self-destruction fires its UX event and OnSelfDestruct abilities. If
				// the countdown timer is still valid instead, the death came before the countdown
				// ended, and the abort event lets clients clean up.
				mSimulation.UxEventUnitSelfDestructed(this);
				
				RTSEffectArgs onSelfDestructArgs = RTSEffectArgs.Empty;
				onSelfDestructArgs.SourceId = InstanceID;
				onSelfDestructArgs.SetTarget(this);
				onSelfDestructArgs.Trigger = ProtoAbility.AbilityTrigger.OnSelfDestruct;
				ScheduleCastAbilities(onSelfDestructArgs, true);
			}
			else if (mSelfDestructTime.GameTimerIsValid() == true)
			{
				// Unit was ordered to self destruct and was destroyed before the countdown ended
				// Notify the client that self destruction was aborted so it can clean up self destruction fx
				mSimulation.UxEventUnitSelfAborted(this);
			}
			
			// Scheduled casts are cancelled after the self-destruct casts above are scheduled, and
			// before the order, target and AI state are cleared.
			CancelScheduledAbilityCasts();

			ClearCurrentOrder();
			ClearTargetWithoutPrevTracking();
            DropAttackReservedDestination("death");
			ClearAIState();

			if (mSimulation != null)
			{
                mSimulation.OnUnitDeath(this, killedByAdjacency);
			}

			RemoveFromIdleUnitState();
			RemoveFromUnitGroup();

            if (mSimulation != null)
            {
                // Unregistering comes last, after the simulation's death handling, the idle unmark
                // and removal from the unit group.
                mSimulation.UnregisterUnit(this);
            }
		}

		//-------------------------------------------------------------------------
		// kill a unit, but deal with the whole 0 hitpoints thing used to avoid attacks not
		// being completed
		public void InstaKill(bool stoned = false)
		{
			// so we can take damage
			CannotTakeDamage = false;

			// instakill overrides any fancy kill handling
			int instigatorId = -1;
			// CannotTakeDamage is cleared first so Kill is not blocked. An instigator of -1 with a
			// null effect means OnDeath credits no killer.
			bool killedStoned = stoned;
			Kill(instigatorId, false, null, killedStoned);
		}

		//-------------------------------------------------------------------------
		public static LogFlagsForAI AILogFlags
		{
			get
			{
				// The getter always returns All. The setter always throws NotSupportedException,
				// so the flags cannot be changed at runtime.
				return LogFlagsForAI.All;
			}
			set
			{
				throw new System.NotSupportedException("Not supported in this build config");
			}
		}
		
		private bool AILogEnabledForMyTeam
		{
			get
			{
				// Converts the team to its bit index and shifts it left by one to form the flag
				// tested against AILogFlags. Example: an index of 1 becomes a value of 2.
				int teamBitFlag = TeamExtensions.ToBitIndex(Team);
				teamBitFlag = (teamBitFlag << 1);

				LogFlagsForAI myTeams = (LogFlagsForAI)teamBitFlag;
				
				return EVVONEX.Core.Bitwise.Flags.Test((int)AILogFlags, (int)myTeams);
			}
		}
		
        /// <summary>
        /// Because of the Conditional attribute, calls to this method are removed from callers
        /// unless ENABLE_BF_LOG is defined.
        /// </summary>
        [System.Diagnostics.Conditional("ENABLE_BF_LOG")]
		public void AILog(int channel, string format, params object[] args)
		{
			if (!AILogEnabledForMyTeam)
			{
				return;
			}
		}
		
        [System.Diagnostics.Conditional("ENABLE_BF_LOG")]
		public void AILogError(int channel, string format, params object[] args)
		{
			if (!AILogEnabledForMyTeam)
			{
				return;
			}
		}
		
        /// <summary>
        /// Calls to this method compile away unless BF_DEBUG is defined.
        /// </summary>
        [System.Diagnostics.Conditional("BF_DEBUG")]
		public static void AILogProblem(int channel, string format, params object[] args)
		{
		}

		//-------------------------------------------------------------------------
        public partial struct TargetStackData
        {
            /// <summary>
            /// The nine boolean properties below share this one BitVector32, using bits 0 to 8.
            /// IsInvalid can only be set from inside the struct.
            /// </summary>
            private BitVector32 mFlags;
            public int UnitId;
            public UnitOrder MoveOrder;
            public RTSAbility Ability;
            public FixedPointNumber TargetPriority;
            public TimeSpan AcquiredTime;

            public bool IsInvalid
            {
                get { return mFlags[0]; }
                private set { mFlags[0] = value; }
            }

            public bool IsNotInvalid
            {
                get { return !mFlags[0]; }
            }

            public bool CantGetInRangeWithOrder
            {
                get { return mFlags[1]; }
                set { mFlags[1] = value; }
            }

            public bool IsAlreadyInRange
            {
                get { return mFlags[2]; }
                set { mFlags[2] = value; }
            }

            public bool IsBuilding
            {
                get { return mFlags[3]; }
                set { mFlags[3] = value; }
            }

            public bool IsWall
            {
                get { return mFlags[4]; }
                set { mFlags[4] = value; }
            }

            public bool IsObstruction
            {
                get { return mFlags[5]; }
                set { mFlags[5] = value; }
            }

            public bool IsFlared
            {
                get { return mFlags[6]; }
                set { mFlags[6] = value; }
            }

            public bool IsFlareObstruction
            {
                get { return mFlags[7]; }
                set { mFlags[7] = value; }
            }

            public bool UsesSharedPath
            {
                get { return mFlags[8]; }
                set { mFlags[8] = value; }
            }

            /// <summary>
            /// UnitId -1 marks a target that is a location rather than a unit.
            /// </summary>
            public bool IsUnitTarget
            {
                get { return UnitId != -1; }
            }
        }

		#region AIFlags
        public bool IsIdle
        {
            // Each AI flag below maps to its own bit of mAIFlags, in order from 0 to 10. Some
            // flags have private setters so only this class can change them.
            get { return mAIFlags[0]; }
            set { mAIFlags[0] = value; }
        }

        public bool CanAttackWalls
        {
            get { return mAIFlags[1]; }
            set { mAIFlags[1] = value; }
        }

		public bool IgnoreWallBattleCostMovementMultiplier
		{
			get { return mAIFlags[2]; }
			set { mAIFlags[2] = value; }
		}

	    public bool IsMobileDefender
	    {
            get { return mAIFlags[3]; }
            private set { mAIFlags[3] = value; }
	    }

	    public bool IsMythDefender
	    {
		    get { return mAIFlags[4]; }
		    private set { mAIFlags[4] = value; }
	    }

		public bool IsWaitingForTargets
		{
			get { return mAIFlags[5]; }
			private set
			{
				mAIFlags[5] = value;
			}
		}

		public bool PauseTargetSearching
		{
			get { return mAIFlags[6]; }
			set { mAIFlags[6] = value; }
		}

		private bool IgnoreFlareChecksUntilAfterCurrentTarget
		{
			get { return mAIFlags[7]; }
			set { mAIFlags[7] = value; }
		}

		private bool SkipImpossibleStaticTargetsCheck
		{
			get { return mAIFlags[8]; }
			set { mAIFlags[8] = value; }
		}

		public bool AdjacentTargetsFirst
		{
			get { return mAIFlags[9]; }
			set { mAIFlags[9] = value; }
		}

		public bool PauseAI
		{
			get { return mAIFlags[10]; }
			set { mAIFlags[10] = value; }
		}

		#endregion

		//-------------------------------------------------------------------------
		#region AIState
		
		public bool IsAIReady
		{
			get
			{
				// A unit counts as ready once it has left None and is no longer paused for
				// summoning.
				return AIState != AIStateType.None && AIState != AIStateType.SummonPause;
			}
		}

		public bool IsBeingSummoned
        {
			get
			{
				return AIState == AIStateType.SummonPause;
			}
		}

		public UnitAIType AIType
		{
			get
			{
				return mAIType;
			}
		}

		public AIStateType AIState
        {
            get
            {
                return mAIState;
            }

            private set
            {
                // Assigning the current state does nothing. Otherwise the steps run in order:
                // entering Idle finishes any ability attack; MovingToTarget and Attacking assert
                // that an ability index is set; Attacking notifies the simulation with the current
                // Target; leaving Idle unmarks the unit.
                if (value == AIState)
                {
                    return;
                }

                if (value == AIStateType.Idle)
                {
                    if (AttackingWithAbility)
                    {
                        OnAbilityFinished(false);
                    }
                }
                else if (value == AIStateType.MovingToTarget)
                {
                    if (CurrentAbilityUsageOrFirstNonPassiveAbilityIndex == -1)
                    {
                        BFDebug.Assert("Setting {0} to MovingToTarget, but CurrentAbilityUsageOrFirstNonPassiveAbilityIndex == -1", this);
                    }
                }
				else if (value == AIStateType.Attacking)
				{
					if (CurrentAbilityUsageOrFirstNonPassiveAbilityIndex == -1)
					{
						BFDebug.Assert("Setting {0} to Attacking, but CurrentAbilityUsageOrFirstNonPassiveAbilityIndex < 0", this);
					}
					
					mSimulation.HandleUnitAttackStart(this, Target);
				}

				if (AIState == AIStateType.Idle)
				{
					RemoveFromIdleUnitState();
				}

				// The charge handler and the UX event both run before mAIState is stored, so they
				// see the old state through AIState and the new one as value.
				ChargingMovementHandleStateChange(AIState, value);

                mSimulation.UxEventAIStateChange(this, AIState, value);
                mAIState = value;
                // The attack reserved destination is updated only after the new state is stored.
                UpdateAttackReservedDestination();
            }
        }

		private void AbortToIdleState()
		{
			// Writes mAIState directly, which bypasses the setter, so none of the ability, charge,
			// idle or UX hooks fire.
			mAIState = AIStateType.Idle;
			Target = null;
			ClearCurrentOrder();
		}

		private void ClearAIState()
		{
			// Resetting to None also skips the setter's hooks. UpdateAI moves a living unit out of
			// None again, to Idle or SummonPause.
			mAIState = AIStateType.None;
		}

		#endregion

		//-------------------------------------------------------------------------
		#region AI Panic state

		public bool IsPanicing
		{
			get
			{
				return AIState == AIStateType.Panic;
			}
		}

		public void PanicEnd()
		{
			// Ending a panic goes through the setter to MovingToIdle, clears orders the way a
			// player order would, and resets the panic end time to the invalid marker.
			AIState = AIStateType.MovingToIdle;
			ClearAIOrders(true);
			mPanicEndTime = RTSSimulation.cInvalidGameTime;
		}

		public bool PanicStart()
		{
			if (!IsPanicing)
			{
				// Entering panic happens only once. A repeated call while already panicking
				// neither changes state nor clears orders, yet still returns true.
				AIState = AIStateType.Panic;
				ClearAIOrders(true);
			}
			
			return true;
		}

		#endregion

		//-------------------------------------------------------------------------
		#region movement

		public bool SetMoveToTarget(FVector2 targetPosition, bool isPlayerOrder)
        {
            // Player orders are refused for units whose behavior ignores flares, before any order
            // is built.
            if (isPlayerOrder && UnitBehavior.IgnoresFlares)
            {
                return false;
            }

            targetPosition = GetFudgedTargetPosition(targetPosition);

            MoveWithPathOrder order = MoveWithPathOrder.Create(this, targetPosition, isPlayerOrder, false);
            // Existing orders are cleared only after the new order is created. A failed creation
            // therefore leaves the unit's current work untouched.
            if (order == null)
            {
                // this will fail when for already started movement AI type units, etc.
                return false;
            }
			
            ClearAIOrders(true);

            mSimulation.UxEventUnitRespondingToFlare(this);
            mLastFlareUxTarget = -1;
			
            // IsPlayerOrder is set before PostInitialize so that initialization sees the final
            // flag value.
            order.IsPlayerOrder = isPlayerOrder;
            order.PostInitialize();
            mCurrentOrder = order;
			
            ClearTargetWithoutPrevTracking();
            // The target is cleared without previous tracking before the location entry is built
            // from the new order. The state is then set last, so the setter's hooks see the order
            // already in place.
            mCurrentTargetStackData = TargetStackData.ForLocation(mCurrentOrder, mSimulation.CurrentGameTime);
            AIState = AIStateType.MovingToLocation;

            return true;
        }
		#endregion

		//-------------------------------------------------------------------------
		#region CurrentOrder

		private void ClearCurrentOrder()
        {
            // The order's movement is cancelled before it is disposed, and the field is nulled
            // only when an order existed.
            if (CurrentOrder != null)
            {
                CurrentOrder.CancelMovement();
                CurrentOrder.Dispose();
                mCurrentOrder = null;
            }
        }

        private void ResetActiveAbilityStates(bool becausePlayerOrder = false)
        {
            if (AttackingWithAbility)
            {
                OnAbilityFinished(becausePlayerOrder);
            }
        }

		private void ClearAIOrders(bool becausePlayerOrder = false)
		{
		    // Target, order and ability state are cleared in this order. becausePlayerOrder is
		    // passed through only to OnAbilityFinished.
		    ClearTarget();
			ClearCurrentOrder();
		    ResetActiveAbilityStates(becausePlayerOrder);
		}

		private void RemoveFromIdleUnitState()
		{
			if (IsIdle)
			{
				IsIdle = false;
				mSimulation.IdleUnitUnmark(this);
			}
		}

		private void UpdateIdleUnitStateViaOrder()
		{
			// Idle tracking applies only to attacker-team units. A unit is idle when it has no
			// target and no order, and IsIdle is kept in step with the simulation's mark and
			// unmark calls.
			if (Team != Team.Attacker)
			{
				return;
			}

			if (Target == null && CurrentOrder == null && !IsIdle)
			{
				IsIdle = true;
				mSimulation.IdleUnitMark(this);
			}
			else if (Target != null || CurrentOrder != null)
			{
				if (IsIdle)
				{
					IsIdle = false;
					mSimulation.IdleUnitUnmark(this);
				}
			}
		}

		#endregion

		#region Common Attack States/Code
		//-------------------------------------------------------------------------
        private bool BeginAttackOnTarget(bool targetInRange, FixedPointNumber targetSqrDist, bool overrideForDefender = false)
        {
            // Requires a current order. The result is decided by the order's state, and the method
            // returns false while the order is still running.
            if (CurrentOrder == null)
            {
                BFDebug.Assert("CurrentOrder != null: {0}", this);
                return false;
            }

            // A finished order that was not cancelled means the unit reached its target, so it
            // starts attacking and drops the order.
            if (CurrentOrder.IsFinished && !CurrentOrder.IsCanceled)
            {
                AIState = AIStateType.Attacking;
                ClearCurrentOrder();
                return true;
            }
            else if (CurrentOrder.IsCanceled)
            {
                // A cancelled order sends the unit back toward idle and drops both the order and
                // its target.
                AIState = AIStateType.MovingToIdle;
                ClearCurrentOrder();
                Target = null;
                return true;
            }
            else if (CurrentOrder.IsFinished && targetSqrDist != FixedPointNumber.NegativeOne)
            {
                AIState = AIStateType.MovingToIdle;
                ClearCurrentOrder();
				
                FixedPointNumber minRange, maxRange;
                ProtoUnit.GetAttackRange(out minRange, out maxRange);
				
                Target = null;
                return true;
            }

            return false;
        }

		#endregion

		//-------------------------------------------------------------------------
		#region AI initialization

		private void InitializeAI()
		{
			if (UnitBehavior == null)
			{
				return;
			}
			if (UnitBehavior.AIType == ProtoAIType.None)
			{
				// No behavior for this unit type
				return;
			}

			// Fighters on the defending team become Defender. A fighter on any other non-attacker
			// team that is not in sandbox mode and not from a spawn-unit group keeps AI type None
			// without an assert.
			mAIType = UnitAIType.None;
			bool unsupportedAIType = false;
			switch (UnitBehavior.AIType)
			{
				case ProtoAIType.Fighter:
                    // Attacker fighters, any fighter in sandbox mode, and fighters in a group
                    // created by a spawn-unit effect all use the Minion AI.
                    if (this.Team == Team.Attacker || mSimulation.SandboxMode || (AssignedUnitGroup != null && AssignedUnitGroup.IsFromSpawnUnitEffect))
					{
						mAIType = UnitAIType.Minion;
					}
					else if (this.Team == Team.Defender)
					{
						mAIType = UnitAIType.Defender;
					}
					break;
					
				case ProtoAIType.Healer:
					mAIType = UnitAIType.Healer;
					break;

                case ProtoAIType.Sapper:
                    if (this.Team == Team.Defender)
                    {
                        mAIType = UnitAIType.Defender;
                    }
                    else
					{
						mAIType = UnitAIType.Sapper;
					}
					break;
					
				case ProtoAIType.Tower:
					if (this.Team != Team.Attacker || mSimulation.SandboxMode)
					{
						mAIType = UnitAIType.Tower;
					}
					else
					{
						unsupportedAIType = true;
					}
					break;

				// Non-attacker or sandbox spawners return before a targets finder is created.
				// Attacker spawners outside sandbox mode are reported as unsupported.
				case ProtoAIType.Spawner:
                    if (this.Team != Team.Attacker || mSimulation.SandboxMode)
					{
						// spawners do not currently use the AI, they are direted by spawn point support
						return;
					}
					unsupportedAIType = true;
					break;
					
				default:
					unsupportedAIType = true;
					break;
			}

			// An unsupported type only asserts. Setup then continues and creates a targets finder
			// for the proto AI type even though mAIType remains None.
			if (unsupportedAIType)
			{
				BFDebug.Assert("{0}  on team {1} uses behavior {2} with unsupported AI type {3}", this, this.Team, UnitBehavior.Name, UnitBehavior.AIType);
			}

			TargetsFinder = CreateTargetsFinderForAI(mSimulation, ProtoUnit, UnitBehavior.AIType);
			if (TargetsFinder != null)
			{
				TargetsFinder.ChangeContext(this);
			}
		}

		public static PotentialTargetsFinder CreateTargetsFinderForAI(RTSBattleSim sim, ProtoUnit unit, ProtoAIType type)
		{
			// The finder is chosen from the proto AI type, not the resolved mAIType. Spawner and
			// None get no finder, Sapper gets the sapper finder, and every other type gets the
			// default one.
			switch (type)
			{
				case ProtoAIType.Spawner:
				case ProtoAIType.None:
				{
					return null;
				}

				case ProtoAIType.Sapper:
				{
					return new SapperPotentialTargetsFinder(sim, unit);
				}

				default:
				{
					return new PotentialTargetsFinder(sim, unit);
				}
			}
		}

		#endregion

		//-------------------------------------------------------------------------
		#region main AI updating

		private void UpdateAI()
		{
			// Units with no AI type, and units that are stunned, distracted or under construction,
			// skip the whole AI update.
			if (AIType == UnitAIType.None || IsStunned || IsDistracted || IsUnderConstruction)
			{
				return;
			}

			// Update spawning
			if (AIState == AIStateType.None && !IsDead)
			{
				// A living unit in state None is held in SummonPause until its spawn timer
				// finishes, and then becomes Idle through the setter.
				if (mSpawnFinishTime.GameTimerHasFinished(mSimulation))
				{
					AIState = AIStateType.Idle;
				}
				else
				{
					AIState = AIStateType.SummonPause;
				}
			}

			// Dispatches to the update for the resolved AI type. Spawner and unknown types do
			// nothing here.
			switch (AIType)
			{
				case UnitAIType.Healer:
					UpdateHealerAI();
					break;

				case UnitAIType.Minion:
					UpdateMinionAI();
					break;

				case UnitAIType.Sapper:
					UpdateSapperAI();
					break;

				case UnitAIType.Defender:
					UpdateDefenderAI();
					break;

				case UnitAIType.Tower:
					UpdateTowerAI();
					break;

				case UnitAIType.Spawner:
					break;
					
				default:
					break;
			}
		}

		#endregion
	}
}
