/*
 * Prototype for the kill-unit effect. It stores no extra fields; the base Amount, serialized by
 * the base class, doubles as TargetRequiredHealthRemainingFraction.
 */
using System.IO;
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    public sealed class ProtoAbilityKillUnitEffect : ProtoAbilityEffect
    {
        public ProtoAbilityKillUnitEffect() { }

        public FixedPointNumber TargetRequiredHealthRemainingFraction
        {
            get
            {
                return Amount;
            }
            set
            {
                // Writes straight into Amount. Setting cUndefinedAmount makes HasAmount false, and
                // Save then omits the value.
                Amount = value;
            }
        }

        public override void Save( BinaryWriter writer )
        {
            base.Save( writer );
        }

        public override void Load( BinaryReader reader )
        {
            base.Load( reader );
        }

        public override RTSBaseEffect CreateRuntimeEffect( RTSAbility owner ) { return new KillUnitEffect( owner, this ); }
    }
}
