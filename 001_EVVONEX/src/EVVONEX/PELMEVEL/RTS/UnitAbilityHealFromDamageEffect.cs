using System;
using System.Collections.Generic;

using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS {
	/// <summary>
	/// The HealUnit effect increases HP based upon a damage value rolled, usually this 'damage' is attained
	/// from a damage roll from the attack prior in the same ability evaluation loop.
	/// </summary>
    public sealed class UnitAbilityHealFromDamageEffect : RTSBaseEffectWithQuery {
		public FixedPointNumber DamageToHealthFraction;
		public Boolean SpreadAmountToAllTargets;

        public UnitAbilityHealFromDamageEffect(RTSAbility parentAbility, ProtoAbilityHealFromDamageEffect protoEffect)
            : base(parentAbility, protoEffect) {

			SpreadAmountToAllTargets = protoEffect.SpreadAmountToAllTargets;
            // Units that cannot be healed are never gathered by the area query.
            ObjectQuery.ExcludeCannotBeHealed = true;
        }
        
		/// <summary>
		/// Cache calculated final values from the Proto; this ability effect will be reused during combat so calculations
		/// need to be done in this step as opposed to Execution.
		/// </summary>
        public override void CacheCalculatedValues() {
			base.CacheCalculatedValues();

			// The damage value is reused as a heal ratio, so 0.5 turns 100 damage into 50 healing.
			DamageToHealthFraction = CalculateFinalDamageValue().BaseValue;
			Radius = Proto.Radius;
			Radius = CalculateFinalValue(ProtoAbilityEffectParameter.Radius, Radius);
        }

		protected override bool Execute(RTSBattleSim sim, RTSEffectArgs args) {
			// The heal is credited to the source, so a dead source cancels the whole effect.
			RTSBattleObject source = args.GetAliveSource(sim);
			if (source == null) {
				return false;
			}

			List<Int32> targetUnitIds = GetTargetUnitIdsContainer();
			if (Radius.IsGreaterThanZero) {
				FVector2 center = args.GetSourceCenterOfEffect(sim);
				PrepareQueryForInvoke(sim, args);
				if (!QueryGetObjectsInCells(sim, center, Radius)) {
					return false; 
				}
			}

			// The source heals itself only when it can be healed.
			if (!source.CannotBeHealed) {
				AddSourceToTargetUnitIdsContainer(sim, args);
			}

			if (targetUnitIds.Count == 0) { 
				return false; 
			}

			// Value1 carries the damage amount from the earlier step of the same ability.
			FixedPointNumber heal = args.Value1 * DamageToHealthFraction;
			FixedPointNumber amount = heal;
			if (SpreadAmountToAllTargets) {
				if (targetUnitIds.Count > 1) {
					// When spreading, the total is split evenly. For example, 90 healing across 3
					// targets gives 30 each. A single target keeps the full amount.
					amount = amount / targetUnitIds.Count;
				}
			}
			DamageValue damage = new DamageValue(amount);

			TimeSpan time = sim.CurrentGameTime;
			foreach (int targetId in targetUnitIds) {
				// Heals are queued at the current game time rather than applied immediately.
				sim.AddPendingHeal(time, targetId, source.InstanceID, this, damage);
			}

			return true;
        }
    }
}
