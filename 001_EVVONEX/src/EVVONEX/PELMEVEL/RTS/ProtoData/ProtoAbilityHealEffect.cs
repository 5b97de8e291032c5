/*
 * Prototype for the heal effect. It appends a unit-tag bit vector and then a percent flag after
 * the base fields, in an order Load mirrors, and it produces an RTSHealUnitEffect.
 */
using System.IO;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    public sealed class ProtoAbilityHealEffect : ProtoAbilityEffect
    {
        public BitVector32 UnitTags;   
        public bool AmountIsPercent;

        public ProtoAbilityHealEffect() { }
        
        public override void Save( BinaryWriter writer )
        {
            base.Save( writer );
            writer.Write( UnitTags );
            // Written after UnitTags, and Load reads them in that order, so the two writes cannot
            // be swapped on their own.
            writer.Write( AmountIsPercent );
        }
        public override void Load( BinaryReader reader )
        {
            base.Load( reader );
            UnitTags = reader.Read<BitVector32>();
            AmountIsPercent = reader.ReadBoolean();
        }

        public override RTSBaseEffect CreateRuntimeEffect(RTSAbility owner) { return new RTSHealUnitEffect( owner, this ); }
    }
}
