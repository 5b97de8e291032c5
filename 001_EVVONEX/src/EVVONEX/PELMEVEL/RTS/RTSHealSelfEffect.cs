/*
 * Heals the casting unit by a fraction of its own maximum HP after a delay. Execute checks that
 * the source is alive and can be healed, then queues a pending heal with the sim at the time
 * GameTimerCreate returns for Delay. CacheCalculatedValues sets Amount and must run first.
 */
namespace EVVONEX.PELMEVEL.RTS
{
    using System;
    using EVVONEX.Core.Math;
    using EVVONEX.Core.Time;
    using EVVONEX.PELMEVEL.RTS.ProtoData;

    // ------------------------------------------------------

    public sealed class RTSHealSelfEffect : RTSBaseEffect
    {
        public    FixedPointNumber         Amount;
        public    TimeSpan                 Delay;

        // -----------------------------------

        public RTSHealSelfEffect(RTSAbility parentAbility, ProtoAbilityHealSelfEffect protoEffect)
            : base(parentAbility, protoEffect)
        {
            Delay = TimeUtils.ToTimeSpan(protoEffect.Delay);
        }

        // -----------------------------------

        public override void CacheCalculatedValues()
        {
            base.CacheCalculatedValues();

            Amount = GetMainEffectAmount();
            Amount = CalculateFinalValue(ProtoAbilityEffectParameter.Amount, Amount);

        } // end of CacheCalculatedValues()

        // -----------------------------------

        protected override bool Execute(RTSBattleSim sim, RTSEffectArgs args)
        {
            var user = args.GetAliveSource(sim);
            if (user == null)
            {
                return false;
            }

            if (user.CannotBeHealed)
            {
                return false;
            }

            // Amount acts as a fraction of MaxHP: with MaxHP 200 and Amount 0.25, the heal is 50.
            FixedPointNumber hpToAdd = user.MaxHP * Amount;
            var damageValue = new DamageValue(hpToAdd);

            TimeSpan startTime = sim.GameTimerCreate(Delay);
            sim.AddPendingHeal(startTime, user.InstanceID, args.SourceId, this, damageValue);
            return true;
        } // end of Execute(..)

    } // end of RTSHealSelfEffect

} // end of namespace RTS
