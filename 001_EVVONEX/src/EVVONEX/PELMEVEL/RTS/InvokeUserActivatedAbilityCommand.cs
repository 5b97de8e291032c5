/*
 * Carries a request to use a unit's user-activated ability through the battle command stream. Save
 * writes the base command fields, then a version, the ability handle and the instance id. Load
 * reads them back in that same order, so the two methods must change together.
 */
using System.IO;

using EVVONEX.Core.Serialization;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Asks the source unit to use its user-activated ability of SourceAbilityHandle (Type
    /// eInvokeUserActivatedAbility); the sim answers with an InvokeUserActivatedAbilityResponse
    /// event.
    /// </summary>
    public sealed class InvokeUserActivatedAbilityCommand : BattleUserCommand
    {
        /// <summary>
        /// Written right after the base command's fields; Load reads fields only under a check
        /// against this version.
        /// </summary>
        const ushort cVersion = 1;

        public RTSAbilityHandle SourceAbilityHandle = RTSAbilityHandle.Null;
        public int SourceInstanceId = -1;

        public InvokeUserActivatedAbilityCommand()
        {
        }

        public override void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            base.Save(registry, writer);
            writer.Write(cVersion);
            writer.Write(SourceAbilityHandle);
            writer.Write7BitEncodedInt32(SourceInstanceId);
        }

        public override void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            base.Load(registry, reader);
            ushort version = reader.ReadVersion(cVersion);
            // A stream written before version 1 leaves the defaults: a Null handle and an instance
            // id of -1.
            if (version >= 1)
            {
                SourceAbilityHandle = reader.Read<RTSAbilityHandle>();
                SourceInstanceId = reader.Read7BitEncodedInt32();
            }
        }
    }
}
