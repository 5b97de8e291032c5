/*
 * Prototype for the self-heal effect. It appends one fixed-point Delay after the base fields,
 * reads it back in the same place, and creates an RTSHealSelfEffect.
 */
using System.IO;
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    public sealed class ProtoAbilityHealSelfEffect : ProtoAbilityEffect
    {
        public ProtoAbilityHealSelfEffect() { }

        public FixedPointNumber Delay;

        public override void Save( BinaryWriter writer )
        {
            base.Save( writer );
            writer.Write( Delay );
        }

        public override void Load( BinaryReader reader )
        {
            base.Load( reader );
            Delay = reader.Read<FixedPointNumber>();
        }

        public override RTSBaseEffect CreateRuntimeEffect( RTSAbility owner ) { return new RTSHealSelfEffect( owner, this ); }
    }
}
