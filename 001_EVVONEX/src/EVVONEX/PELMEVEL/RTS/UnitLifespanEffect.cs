using EVVONEX.Core.Math;
using EVVONEX.Core.Time;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using System;

namespace EVVONEX.PELMEVEL.RTS {
	/// <summary>
	/// Use Lifespan effects to limit how long a unit should stay alive. Once consumed, the unit is <i>effectively</i>
	/// damaged over this effect's duration.
	/// </summary>
    public sealed class UnitLifespanEffect : RTSBaseEffect {
		public TimeSpan LifespanInSeconds;        // How long the DoT lasts before bad things happen.
		/// <summary>
		/// -1 means no unit is currently tracked. This instance tracks at most one living target at
		/// a time.
		/// </summary>
		private Int32 mTargetId = -1;

        public UnitLifespanEffect(RTSAbility parentAbility, ProtoAbilityLifespanEffect protoEffect)
            : base(parentAbility, protoEffect) {
        }

        public override void CacheCalculatedValues() {
			base.CacheCalculatedValues();

			LifespanInSeconds = GetMainEffectDuration();
			LifespanInSeconds = CalculateFinalValue(ProtoAbilityEffectParameter.Duration, LifespanInSeconds);
        }

        protected override bool Execute(RTSBattleSim sim, RTSEffectArgs args) {
			RTSBattleObject target = args.GetAliveTarget(sim);
			if (target == null) {
				return false;
			}

			// If we're applying this to a unit that's already being affected, we can just return; we don't need to know
			// whether only timing has been updated vs. spreading the initial amount back out over a new length of time.
			if (mTargetId != -1) {
				// The same target is never given a second lifespan.
				if (mTargetId == args.TargetId) {
					return false;
				}

				RTSBattleObject currentTarget = sim.InstanceTable.GetUnitByInstanceID(mTargetId);
				// If you don't respect this case, the pointers to current target and the id can get out of sync
				// in the rare cases where the unit you intended to hit died first (and you got assigned a new target).
				if (currentTarget != null) {
					return false;
				}
				mTargetId = -1;
			}

			mTargetId = args.TargetId;

			// The damage per second is the target's current HP divided by the lifespan in seconds.
			// For example, 200 HP over 10 s gives 20 per second, which reaches zero at expiry if
			// nothing else changes.
			FixedPointNumber totalDamage = target.Hitpoints;
			FixedPointNumber lifespanDamage = totalDamage / TimeUtils.ToFixedPointNumber(LifespanInSeconds);

			// The lifetime timer and the damage over time share one length, so the damage ends
			// when the timer does.
			EffectLifeTimeHandle lifeTimeHandle = BuildLifeTimeHandle(sim, args, sim.GameTimerCreate(LifespanInSeconds));

			target.BeginDamageOverTime(this, lifeTimeHandle, lifespanDamage);

            return true;
        }
    }

}
