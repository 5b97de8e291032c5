using System;
using System.Collections.Generic;

using EVVONEX.Core.Math;
using EVVONEX.Core.Time;

using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS {
	/// <summary>
	/// The Stun effect causes the eligible targets in the effect radius (usually just one unit) to be stunned
	/// temporarily or indefinitely. Being stunned means you cannot affect the simulation (and can optionally be protected from damage).
	/// </summary>
	public sealed class StunUnitEffect : RTSBaseEffectWithQuery {
		public StunEffectType StunType;

		/// <summary>
		/// How long to stun for at the time of evaluation.
		/// </summary>
		public TimeSpan StunTime;
		public bool TargetsCanBeShattered;
		public FixedPointNumber InstantStoneKillHPPercent;

		public StunUnitEffect(RTSAbility parentAbility, ProtoAbilityStunEffect protoEffect)
            : base(parentAbility, protoEffect) {
			// Elementals and throw victims are never collected by the radius query, so they cannot
			// be stunned by area.
			ObjectQuery.IgnoreElementals = true;
			ObjectQuery.IgnoreThrowVictims = true;

			StunType = protoEffect.StunType;
			TargetsCanBeShattered = protoEffect.TargetsCanBeShattered;
			InstantStoneKillHPPercent = protoEffect.InstantStoneKillHPPercent;
        }

		/// <summary>
		/// Cache calculated final values from the Proto; this ability effect will be reused during combat so calculations
		/// need to be done in this step as opposed to Execution.
		/// </summary>
		public override void CacheCalculatedValues() {
			base.CacheCalculatedValues();

			StunTime = GetMainEffectDuration();
			StunTime = CalculateFinalValue(ProtoAbilityEffectParameter.Duration, StunTime);
            Radius = Proto.Radius;
            Radius = CalculateFinalValue(ProtoAbilityEffectParameter.Radius, Radius);
        }

		protected override bool Execute(RTSBattleSim sim, RTSEffectArgs args) {
			InstanceTable it = sim.InstanceTable;
			
			List<Int32> targetUnitIds = GetTargetUnitIdsContainer();
			// A zero radius skips the area query, so only the explicit target is considered.
			if (Radius.IsGreaterThanZero) {
				PrepareQueryForInvoke(sim, args);
				if (!QueryGetObjectsInCells(sim, args, Radius)) {
					return false;
				}
			}

			// The direct target is added after the area results. An empty list at this point means
			// nothing eligible was hit.
			AddTargetToTargetUnitIdsContainer(sim, args);
			if (targetUnitIds.Count == 0) {
				return false;
			}

			// The stun parameters are built once and shared by every target in this execution.
			RTSBattleObject.StunParameters stunParameters = new RTSBattleObject.StunParameters();
			stunParameters.StunType = StunType;
			if (TargetsCanBeShattered) {
				stunParameters.CanBeShattered = true;
			}
			// An indefinite lifetime makes the stun ignore StunTime.
			if (LifeTime == ProtoAbilityEffectLifeTime.Indefinite) {
				stunParameters.IsIndefinite = true;
			}

			foreach (int targetId in targetUnitIds) {
				RTSBattleObject unit = it.GetUnitByInstanceID(targetId);

				// A zero InstantStoneKillHPPercent turns the instant kill off. Otherwise, a
				// non-building unit below that HP fraction is killed instead of stunned. For
				// example, with a value of 0.2, a unit at 15% HP dies outright. Buildings are
				// always stunned.
				if (!unit.IsBuilding &&
					(InstantStoneKillHPPercent != FixedPointNumber.Zero && unit.HitpointsFraction < InstantStoneKillHPPercent))
				{
					unit.InstaKill(true); }
				else {
					// The source id is passed on so the stun can be tied to whoever caused it.
					unit.BeginStun(this, StunTime, stunParameters, args.SourceId);
				}
			}
            return true;
        }
	}
}
