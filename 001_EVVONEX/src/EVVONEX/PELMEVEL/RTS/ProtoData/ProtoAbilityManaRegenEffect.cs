/*
 * Prototype for the mana-regen effect. It adds no fields, so its stored form is the base format
 * alone, and it creates an RTSManaRegenEffect.
 */
using System.IO;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    public sealed class ProtoAbilityManaRegenEffect : ProtoAbilityEffect
    {
        public ProtoAbilityManaRegenEffect() { }

        public override void Save( BinaryWriter writer )
        {
            base.Save( writer );
        }

        public override void Load( BinaryReader reader )
        {
            base.Load( reader );
        }

        public override RTSBaseEffect CreateRuntimeEffect( RTSAbility owner ) { return new RTSManaRegenEffect( owner, this ); }
    }
}
