/*
 * Applies a configured unit property. For the status properties, units within the effect radius
 * plus the direct target get damage immunity or a heal block, timed or not. For spell protection,
 * the target (or source) is toggled and the toggle spreads to buildings in range.
 * CacheCalculatedValues must run before Execute to compute Value, Duration and Radius. Execute
 * collects ids into the base container and hands each unit to SetProperty with its own lifetime
 * handle.
 */
using System;
using System.Collections.Generic;

using EVVONEX.Core.Math;

using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS {
    public sealed class UnitSetPropertyEffect : RTSBaseEffectWithQuery {
		public UnitSetPropertyType Property;
		public FixedPointNumber Value;

		/// <summary>
		/// How long to set the property for at the time of evaluation.
		/// </summary>
		public TimeSpan Duration;

		public UnitSetPropertyEffect(RTSAbility parentAbility, ProtoAbilityUnitSetPropertyEffect protoEffect)
            : base(parentAbility, protoEffect) {
			Property = protoEffect.Property;
		}

		/// <summary>
		/// Cache calculated final values from the Proto; this ability effect will be reused during combat so calculations
		/// need to be done in this step as opposed to Execution.
		/// </summary>
		public override void CacheCalculatedValues() {
			base.CacheCalculatedValues();

			Value = GetMainEffectAmount();
			Value = CalculateFinalValue(ProtoAbilityEffectParameter.Amount, Value);

			Duration = GetMainEffectDuration();
			Duration = CalculateFinalValue(ProtoAbilityEffectParameter.Duration, Duration);

            Radius = Proto.Radius;
            Radius = CalculateFinalValue(ProtoAbilityEffectParameter.Radius, Radius);
        }

		protected override bool Execute(RTSBattleSim sim, RTSEffectArgs args) {
			switch (Property) {
				// Spell protection takes its own path. That path needs a positive radius and never
				// adds the target through the usual container step.
				case UnitSetPropertyType.IsProtectedFromSpellsByAbilityCaster:
					return ToggleIsProtectedFromSpellsByAbilityCaster(sim, args);
			}

			InstanceTable it = sim.InstanceTable;
			
			List<Int32> targetUnitIds = GetTargetUnitIdsContainer();
			// With a zero radius, only the direct target is added below.
			if (Radius.IsGreaterThanZero) {
				PrepareQueryForInvoke(sim, args);
				if (!QueryGetObjectsInCells(sim, args, Radius)) {
					return false;
				}
			}

			AddTargetToTargetUnitIdsContainer(sim, args);
			if (targetUnitIds.Count == 0) {
				return false; 
			}

			// A positive duration, such as 5 seconds, creates a timer. A zero or negative duration
			// yields the invalid game time for every handle.
			TimeSpan expirationTime = Duration > TimeSpan.Zero ? sim.GameTimerCreate(Duration) : RTSSimulation.cInvalidGameTime;

			foreach (int targetId in targetUnitIds) {
				RTSBattleObject unit = it.GetUnitByInstanceID(targetId);
				// Each unit gets its own handle built from the shared expiration time.
				EffectLifeTimeHandle expirationHandle = BuildLifeTimeHandle(sim, args, expirationTime);
				SetProperty(unit, expirationHandle);
			}

            return true;
        }

		private void SetProperty(RTSBattleObject unit, EffectLifeTimeHandle expirationHandle) {
			// Property values without a case fall through unchanged, and Execute still returns
			// true.
			switch (Property) {
				case UnitSetPropertyType.CannotTakeDamage:
					// An amount of zero replaces the handle with EffectLifeTimeHandle.Null before
					// the status is set.
					if (Value.IsZero) {
						expirationHandle = EffectLifeTimeHandle.Null;
					}
					unit.SetCannotTakeDamageStatus(this, expirationHandle, false);
					break;

				// Differs from the case above only in the true passed as the last argument.
				case UnitSetPropertyType.CannotTakeDamageFtueHack:
					if (Value.IsZero) {
						expirationHandle = EffectLifeTimeHandle.Null;
					}
					unit.SetCannotTakeDamageStatus(this, expirationHandle, true);
					break;

				case UnitSetPropertyType.CannotBeHealed:
					if (Value.IsZero) {
						expirationHandle = EffectLifeTimeHandle.Null;
					}
					unit.SetCannotBeHealedStatus(this, expirationHandle);
					break;
            }
			return;
		}

        private bool ToggleIsProtectedFromSpellsByAbilityCaster(RTSBattleSim sim, RTSEffectArgs args) {
            if (!Radius.IsGreaterThanZero) {
                return false;
            }

            RTSBattleObject unit = args.GetTarget(sim);
            if (unit == null) {
                unit = args.GetSource(sim);
            }
            if (unit == null) {
                return false;
            }

            // A dead unit switches protection off and a living one switches it on, both for itself
            // and for buildings in range.
            Boolean isProtected = !unit.IsDead;
            InstanceTable it = sim.InstanceTable;

            List<Int32> targetUnitIds = GetTargetUnitIdsContainer();

            // The unit's own toggle happens before the search, so it stays applied even when no
            // units are found and false is returned.
            sim.ToggleSpellProtection(unit, this, isProtected);

            PrepareQueryForInvoke(sim, args);
            // Set after PrepareQueryForInvoke so that this search measures range from centre to
            // centre.
            ObjectQuery.UseCenterToCenterRangeCheckInMapSearches = true;
            if (!QueryGetObjectsInCells(sim, args, Radius)) {
                return false;
            }

            if (targetUnitIds.Count == 0) {
                return false;
            }

            foreach (int targetId in targetUnitIds) {
                RTSBattleObject target = it.GetUnitByInstanceID(targetId);

                // Only buildings in range receive the protection flag; other units are skipped.
                if (!target.IsBuilding) {
                    continue;
                }

                target.SetIsProtectedFromSpells(this, isProtected);
            }

            return true;
        }
    }
}
