/*
 * Spawns a hurricane unit at the cast's target position for the casting ability's team and puts it
 * straight into panic movement. When Duration is positive, it also arms a timer that kills the
 * unit. The unit card is resolved once in the constructor from the proto's unit and the ability's
 * card reference. The kill callback finds the unit again by instance ID and does nothing if the
 * unit has already died.
 */
namespace EVVONEX.PELMEVEL.RTS
{
    using System;
    using EVVONEX.Core.Time;
    using EVVONEX.PELMEVEL.RTS.ProtoData;

    // ------------------------------------------------------

    public sealed class RTSHurricaneEffect : RTSBaseEffect
    {
        public    TimeSpan                 Duration;
        public    ProtoUnit                Unit;
        public    RuntimeCardReference     HurricaneUnitCard = RuntimeCardReference.Null;

        // -----------------------------------

        public RTSHurricaneEffect(RTSAbility parentAbility, ProtoAbilityHurricaneEffect protoEffect)
            : base(parentAbility, protoEffect)
        {
            Unit = protoEffect.Unit;
            // Resolved once here, so every cast of this effect spawns the same card.
            HurricaneUnitCard = ProtoAbilityHurricaneEffect.GetHurricaneUnitCard(Unit, parentAbility.CardReference);
        }
        public override void CacheCalculatedValues()
        {
            base.CacheCalculatedValues();

            Duration = GetMainEffectDuration();
            Duration = CalculateFinalValue(ProtoAbilityEffectParameter.Duration, Duration);

        } // end of CacheCalculatedValues()

        // -----------------------------------

        private struct DurationCompleteParams
        {
            public RTSBattleSim           Sim;
            public RTSHurricaneEffect     Effect;
            public Int32                  HurricaneUnitId;
        }

        // -----------------------------------

        static void DurationComplete(DurationCompleteParams args)
        {
            // kill the hurricane unit
            var hurricaneUnit = args.Sim.InstanceTable.GetUnitIfAlive(args.HurricaneUnitId);
            if (hurricaneUnit == null)
            {
                return;
            }

            hurricaneUnit.Kill(args.HurricaneUnitId, false, args.Effect, false);
        }

        protected override bool Execute(RTSBattleSim sim, RTSEffectArgs args)
        {

            var hurricaneUnit= sim.SpawnSingleUnit(args.TargetPosition, HurricaneUnitCard, args.SourceAbilityHandle.Team);
            // After spawning, the position is set to the exact target point as a fixed-point
            // vector.
            hurricaneUnit.Position = args.TargetPosition.ToFVector2();
            hurricaneUnit.IsElemental = true;
            hurricaneUnit.UseReservedDestinations = false;
            hurricaneUnit.PanicStart();

            // With a zero or negative Duration no timer is armed, and this effect never kills the
            // unit.
            if (Duration > TimeSpan.Zero)
            {
                sim.TimerManager.DelayedCallback<DurationCompleteParams>(
                    Duration,
                    DurationComplete,
                    new DurationCompleteParams() { Sim = sim, Effect = this, HurricaneUnitId = hurricaneUnit.InstanceID });
            }
            return true;
        } // end of Execute(..)

    } // end of RTSHurricaneEffect

} // end of namespace RTS
