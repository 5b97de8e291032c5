/*
 * Starts a self-destruct countdown on the effect's living target. The countdown length is computed
 * ahead of execution from the main effect duration and its parameter modifiers.
 */
using System;

using EVVONEX.Core.Math;

using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS {
	public sealed class SelfDestructEffect : RTSBaseEffect {
		public TimeSpan CountdownTime;

		public SelfDestructEffect(RTSAbility parentAbility, ProtoAbilitySelfDestructEffect protoEffect)
				: base(parentAbility, protoEffect) {
		}

		public override void CacheCalculatedValues() {
			base.CacheCalculatedValues();

			// Must run before Execute, which only reads the cached CountdownTime.
			CountdownTime = GetMainEffectDuration();
			CountdownTime = CalculateFinalValue(ProtoAbilityEffectParameter.Duration, CountdownTime);
		}

		protected override bool Execute(RTSBattleSim sim, RTSEffectArgs args) {
			RTSBattleObject target = args.GetAliveTarget(sim);
			if (target == null) {
				return false;
			}

			target.BeginSelfDestructSequence(this, CountdownTime);
			return true;
		}
	}
}
