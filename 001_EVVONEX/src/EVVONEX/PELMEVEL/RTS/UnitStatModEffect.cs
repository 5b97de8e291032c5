using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using System;
using System.Collections.Generic;

namespace EVVONEX.PELMEVEL.RTS {
	/// <summary>
	/// The UnitStatMod effect causes the eligible targets in the effect to temporarily have one of their stats modified,
	/// such as speed or AttackSpeed.
	/// </summary>
    public sealed class UnitStatModEffect : RTSBaseEffectWithQuery {
		public UnitStatType StatType;
		public EffectRelativityType Relativity;
		public FixedPointNumber Amount;

		/// <summary>
		/// How long to Mod for at the time of evaluation.
		/// </summary>
		public TimeSpan Duration;

		public UnitStatModEffect(RTSAbility parentAbility, ProtoAbilityStatModEffect protoEffect)
            : base(parentAbility, protoEffect) {

			StatType = protoEffect.StatType;
			Relativity = protoEffect.Relativity;
			// Elementals and throw victims are never modified by this effect.
			ObjectQuery.IgnoreElementals = true;
			ObjectQuery.IgnoreThrowVictims = true;
		}

		/// <summary>
		/// Cache calculated final values from the Proto; this ability effect will be reused during combat so calculations
		/// need to be done in this step as opposed to Execution.
		/// </summary>
		public override void CacheCalculatedValues() {
			base.CacheCalculatedValues();

			Duration = GetMainEffectDuration();
			Duration = CalculateFinalValue(ProtoAbilityEffectParameter.Duration, Duration);

			Amount = GetMainEffectAmount();
			Amount = CalculateFinalValue(ProtoAbilityEffectParameter.Amount, Amount);

            Radius = Proto.Radius;
            Radius = CalculateFinalValue(ProtoAbilityEffectParameter.Radius, Radius);
        }

		protected override bool Execute(RTSBattleSim sim, RTSEffectArgs args) {
			InstanceTable it = sim.InstanceTable;
			
			List<Int32> targetUnitIds = GetTargetUnitIdsContainer();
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

			// A zero or negative duration uses the invalid game time, so the modifier has no timed
			// expiry.
			TimeSpan expirationTime = Duration > TimeSpan.Zero ? sim.GameTimerCreate(Duration) : RTSSimulation.cInvalidGameTime;

			// One modifier object is built and handed to every target.
			UnitStatModifier modifier = new UnitStatModifier() { StatType = StatType, Relativity = Relativity, Value = Amount };

			foreach (int targetId in targetUnitIds) {
				RTSBattleObject unit = it.GetUnitByInstanceID(targetId);
				UnitStatModifiers modifiers = unit.StatModifiers;

				// The index could be -1 if the stat type wasn't supported.
				int modifierIndex = modifiers.AddModifier(modifier);
				// When the stat is unsupported, no lifetime is registered for that unit.
				if (modifierIndex == -1) {
					continue;
				}

				EffectLifeTimeHandle expirationHandle = BuildLifeTimeHandle(sim, args, expirationTime);
				sim.AddTemporaryUnitModifier(this, unit, modifierIndex, modifier, expirationHandle);
			}

            return true;
        }
    }
}
