/*
 * Shifts the sim's mana regeneration by Modifier for Duration. Execute applies the modifier, with
 * its sign flipped for any team other than Attacker, and a timer later applies the opposite
 * amount. The callback receives the unsigned Modifier and the team and repeats the same sign rule,
 * so the two calls cancel.
 */
namespace EVVONEX.PELMEVEL.RTS
{
    using System;
    using EVVONEX.Core.Math;
    using EVVONEX.Core.Time;
    using EVVONEX.PELMEVEL.RTS.ProtoData;

    // ------------------------------------------------------

    public sealed class RTSManaRegenEffect : RTSBaseEffect
    {
        TimeSpan Duration;
        FixedPointNumber Modifier;

        // -----------------------------------

        public RTSManaRegenEffect(RTSAbility parentAbility, ProtoAbilityManaRegenEffect protoEffect)
            : base(parentAbility, protoEffect)
        {
        }

        // -----------------------------------

        public override void CacheCalculatedValues()
        {
            base.CacheCalculatedValues();

            Duration = GetMainEffectDuration();
            Duration = CalculateFinalValue(ProtoAbilityEffectParameter.Duration, Duration);

            Modifier = GetMainEffectAmount();
            Modifier = CalculateFinalValue(ProtoAbilityEffectParameter.Amount, Modifier);

        } // end of CacheCalculatedValues()

        // -----------------------------------

        private struct DurationCompleteParams
        {
            public RTSBattleSim Sim;

            public FixedPointNumber Modifier;

            public Team UserTeam;
        }

        // -----------------------------------

        static void DurationComplete(DurationCompleteParams args)
        {
            var finalMod = args.Modifier;
            // Example: Modifier 2 with a Defender caster. Execute applied -2; here finalMod
            // becomes -2, and applying -finalMod adds +2, which cancels the earlier change.
            if (args.UserTeam != Team.Attacker)
            {
                finalMod = -finalMod;
            }

            args.Sim.ApplyManaRegenModifier(-finalMod);
        }

        // -----------------------------------

        protected override bool Execute(RTSBattleSim sim, RTSEffectArgs args)
        {
            var userTeam = args.SourceAbilityHandle.Team;

            var finalMod = Modifier;
            if (userTeam != Team.Attacker)
            {
                finalMod = -finalMod;
            }

            sim.ApplyManaRegenModifier(finalMod);

            // With a zero Duration the change is never reverted by this effect.
            if (Duration > TimeSpan.Zero)
            {
                var delay = Duration;

                // The unsigned Modifier is passed so that the callback can apply the sign rule
                // itself.
                sim.TimerManager.DelayedCallback<DurationCompleteParams>(
                    delay,
                    DurationComplete,
                    new DurationCompleteParams() { Sim = sim, Modifier = Modifier, UserTeam = userTeam });
            }

            return true;
        }

    } // end of RTSManaRegenEffect

} // end of namespace RTS
