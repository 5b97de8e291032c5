/*
 * Prototype for the heal-over-time effect. It adds no fields, so its stored form is the base
 * format alone, and it creates a HealOverTimeUnitEffect.
 */
using System.IO;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    public sealed class ProtoAbilityHealOverTimeEffect : ProtoAbilityEffect
    {
        public ProtoAbilityHealOverTimeEffect() {}

        public override void Save( BinaryWriter writer )
        {
            base.Save( writer );
        }

        public override void Load( BinaryReader reader )
        {
            base.Load( reader );
        }

        public override RTSBaseEffect CreateRuntimeEffect( RTSAbility owner ) { return new HealOverTimeUnitEffect( owner, this ); }
    }
}
