/*
 * Prototype for the finisher effect. It exposes the base Amount as Damage and appends one
 * fixed-point DeathTime after the base fields, read back in the same position. At runtime it
 * creates a FinisherEffect.
 */
using System.IO;
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    public sealed class ProtoAbilityFinisherEffect : ProtoAbilityEffect
    {
        public ProtoAbilityFinisherEffect() { }
        public FixedPointNumber Damage      { get { return Amount; } }
        public FixedPointNumber DeathTime;

        public override void Save( BinaryWriter writer ) 
        {
            base.Save( writer );
            writer.Write( DeathTime );
        }

        public override void Load( BinaryReader reader ) 
        {
            base.Load( reader );
            DeathTime = reader.Read<FixedPointNumber>();
        }

        public override RTSBaseEffect CreateRuntimeEffect( RTSAbility owner ) { return new FinisherEffect( owner, this ); }
    }
}
