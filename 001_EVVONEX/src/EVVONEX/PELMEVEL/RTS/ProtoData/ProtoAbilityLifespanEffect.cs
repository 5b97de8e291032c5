/*
 * Prototype for the lifespan effect. It adds no fields, so its stored form is the base format
 * alone, and it creates a UnitLifespanEffect.
 */
using System.IO;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    public sealed class ProtoAbilityLifespanEffect : ProtoAbilityEffect
    {
        public ProtoAbilityLifespanEffect() { }

        public override void Save( BinaryWriter writer )
        {
            base.Save( writer );
        }

        public override void Load( BinaryReader reader )
        {
            base.Load( reader );
        }

        public override RTSBaseEffect CreateRuntimeEffect( RTSAbility owner ) { return new UnitLifespanEffect(owner, this); }
    }
}
