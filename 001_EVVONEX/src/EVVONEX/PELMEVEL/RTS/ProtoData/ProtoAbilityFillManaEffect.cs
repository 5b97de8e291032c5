/*
 * Prototype for the fill-mana effect. It adds no fields, so Save and Load just forward to the base
 * format, and it builds a FillManaEffect for the simulation.
 */
using System.IO;
using EVVONEX.Core;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    public sealed class ProtoAbilityFillManaEffect : ProtoAbilityEffect
    {
        public ProtoAbilityFillManaEffect() { }

        public override void Save( BinaryWriter writer )
        {
            base.Save( writer );
        }

        public override void Load( BinaryReader reader )
        {
            base.Load( reader );
        }

        public override RTSBaseEffect CreateRuntimeEffect( RTSAbility owner )
        {
            return new FillManaEffect( owner, this );
        }
    }
}
