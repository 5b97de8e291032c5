/*
 * Prototype for the knockback effect. It exposes the base Amount as Damage and appends four
 * fixed-point values and three flags after the base fields. At runtime it creates a
 * KnockbackUnitEffect.
 */
using System.IO;
using EVVONEX.Core;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS;
using UnityEngine;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    public sealed class ProtoAbilityKnockbackEffect : ProtoAbilityEffect
    {
        public FixedPointNumber Damage      { get { return Amount; } }
        public FixedPointNumber Force;
        /// <summary>
        /// Separate from the base Chance. It is always written, whereas Chance is written only when
        /// it is not One.
        /// </summary>
        public FixedPointNumber PerTargetChance;
        public FixedPointNumber AirSpeed;
        public FixedPointNumber AirSpeedVariance;
        public bool ThrowUnit;
        public bool ThrowForward;
        public bool Cyclone;

        public ProtoAbilityKnockbackEffect() {}

        public override void Save( BinaryWriter writer )
        {
            base.Save( writer );
            writer.Write( Force );
            writer.Write( PerTargetChance );
            writer.Write( AirSpeed );
            writer.Write( AirSpeedVariance );
            // The flags are stored as ThrowUnit, Cyclone, ThrowForward, which is not the
            // declaration order. Load reads the same sequence, so both methods must change
            // together.
            writer.Write( ThrowUnit );
            writer.Write( Cyclone );
            writer.Write( ThrowForward );
        }

        public override void Load( BinaryReader reader )
        {
            base.Load( reader );
            Force = reader.Read<FixedPointNumber>();
            PerTargetChance = reader.Read<FixedPointNumber>();
            AirSpeed = reader.Read<FixedPointNumber>();
            AirSpeedVariance = reader.Read<FixedPointNumber>();
            ThrowUnit = reader.ReadBoolean();
            Cyclone = reader.ReadBoolean();
            ThrowForward = reader.ReadBoolean();
        }

        public override RTSBaseEffect CreateRuntimeEffect( RTSAbility owner ) { return new KnockbackUnitEffect( owner, this ); }
    }
}
