/*
 * Turns a cast into a squad order instead of an effect: with no target unit the squad moves to the
 * target position, and otherwise it attacks the target for Duration. It overrides Cast directly
 * rather than Execute.
 */
namespace EVVONEX.PELMEVEL.RTS
{
    using EVVONEX.Core.Math;
    using EVVONEX.PELMEVEL.RTS.ProtoData;

    // ------------------------------------------------------

    public sealed class RTSTargetEffect : RTSBaseEffect
    {
        public  FixedPointNumber                Duration;

        public RTSTargetEffect(RTSAbility parentAbility, ProtoAbilityEffect protoEffect)
            : base(parentAbility, protoEffect)
        {
            // Duration is read from the parent ability's proto, not from the effect proto.
            Duration = parentAbility.Proto.Duration;
        }

        // -----------------------------------

        public override bool Cast(RTSBattleSim sim, RTSEffectArgs args)
        {
            if (args.TargetId == -1)
            {
                RTSBattleSimExtensions.InternalSimCommandMoveSquadToLocation(sim, args.TargetPosition, -1);
            }
            else
            {
                var target = args.GetAliveTarget(sim);
                // A dead or missing target makes the cast return false, and no attack order is
                // issued.
                if (target == null)
                {
                    return false;
                }

                RTSBattleSimExtensions.InternalSimCommandAttack(sim, -1, -1, args.TargetId, Duration, Vec2i16.Zero);
            }

            return true;
        } // end of Cast(..)


    } // end of RTSTargetEffect

} // end of namespace RTS
