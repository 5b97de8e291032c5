/*
 * Serializes a cast order. Save writes the base command data, then a version number, then the
 * trigger, the ability handle, the source and target instance ids and the target position. Load
 * reads them back in that order, but only when the stored version is at least 1. Until they are
 * set, the ids hold -1, the position holds Vec2i16.NegativeOne, the handle holds
 * RTSAbilityHandle.Null and the trigger holds Invalid.
 */
using System.IO;

using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Casts the ability of SourceAbilityHandle (a card of the army's deck) from the source unit
    /// at the target unit or position (Type eCastAbility); the battle sim checks and casts it
    /// (ProcessAbility).
    /// </summary>
    public sealed class CastAbilityCommand : BattleUserCommand
    {
        /// <summary>
        /// Version 1 covers the five fields below; a new field needs a higher version and its own
        /// version check in Load, so data written before it still loads.
        /// </summary>
        const ushort cVersion = 1;

        public ProtoAbility.AbilityTrigger Trigger = ProtoAbility.AbilityTrigger.Invalid;
        public RTSAbilityHandle SourceAbilityHandle = RTSAbilityHandle.Null;
        public int SourceInstanceId = -1;
        public int TargetInstanceId = -1;
        public Vec2i16 TargetPosition = Vec2i16.NegativeOne;

        public CastAbilityCommand()
        {
        }

        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);
            writer.Write(cVersion);
            // The trigger is stored as its int value in 7-bit encoding, so renumbering
            // AbilityTrigger changes how saved commands read back.
            writer.Write7BitEncodedInt32((int)Trigger);
            writer.Write(SourceAbilityHandle);
            writer.Write7BitEncodedInt32(SourceInstanceId);
            writer.Write7BitEncodedInt32(TargetInstanceId);
            writer.Write(TargetPosition);
        }

        /// <summary>
        /// Reads in exactly the order Save writes; moving one read shifts every value after it.
        /// </summary>
        public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);
            ushort version = reader.ReadVersion(cVersion);
            if (version >= 1)
            {
                Trigger = (ProtoAbility.AbilityTrigger)reader.Read7BitEncodedInt32();
                SourceAbilityHandle = reader.Read<RTSAbilityHandle>();
                SourceInstanceId = reader.Read7BitEncodedInt32();
                TargetInstanceId = reader.Read7BitEncodedInt32();
                TargetPosition = reader.Read<Vec2i16>();
            }
        }
    }
}
