using System;
using System.IO;

using EVVONEX.Core.Serialization;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// A reward chest of the older saves: the chest and the time it unlocks. Only read to skip
    /// it (see RewardChestManager).
    /// </summary>
    public sealed class RewardChest : IRegisteredSerializable
    {
        const ushort cVersion = 1;

        public ProtoId ChestId = ProtoId.Null;
        public DateTime UnlockTime;

        public RewardChest()
        {
        }

        public void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            writer.Write(cVersion);
            writer.Write(ChestId);
            writer.Write(UnlockTime);
        }

        public void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            ushort version = reader.ReadVersion(cVersion);
            if (version >= 1)
            {
                ChestId = reader.Read<ProtoId>();
                UnlockTime = reader.ReadDateTime();
            }
        }
    }
}
