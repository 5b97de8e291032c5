/*
 * Prototype for the heal-from-damage effect. It appends one boolean after the base fields and
 * creates a UnitAbilityHealFromDamageEffect at runtime.
 */
using System.IO;
using EVVONEX.Core.Collections;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    public sealed class ProtoAbilityHealFromDamageEffect : ProtoAbilityEffect
    {
        /// <summary>
        /// The true default holds only for fresh instances, because Load always overwrites the
        /// field from the stream.
        /// </summary>
        public bool SpreadAmountToAllTargets = true;

        public ProtoAbilityHealFromDamageEffect() { }

        public override void Save( BinaryWriter writer )
        {
            base.Save( writer );
            writer.Write( SpreadAmountToAllTargets );
        }

        public override void Load( BinaryReader reader )
        {
            base.Load( reader );
            SpreadAmountToAllTargets = reader.ReadBoolean();
        }

        public override RTSBaseEffect CreateRuntimeEffect( RTSAbility owner ) { return new UnitAbilityHealFromDamageEffect( owner, this ); }
    }
}
