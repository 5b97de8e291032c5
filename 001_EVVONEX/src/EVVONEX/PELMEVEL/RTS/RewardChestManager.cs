using System.Collections.Generic;
using System.IO;

using EVVONEX.Core.Serialization;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// The reward chests of builder saves before version 15. The builder no longer keeps them:
    /// RTSBuilderSim.Load reads this only to skip it.
    /// </summary>
    public sealed class RewardChestManager : IRegisteredSerializable
    {
        const ushort cVersion = 1;

        public List<RewardChest> Chests = new List<RewardChest>();

        public RewardChestManager()
        {
        }

        public void Save(SerializationTypeRegistry registry, BinaryWriter writer)
        {
            writer.Write(cVersion);
            registry.WriteList(writer, Chests);
        }

        public void Load(SerializationTypeRegistry registry, BinaryReader reader)
        {
            ushort version = reader.ReadVersion(cVersion);
            if (version >= 1)
            {
                Chests = registry.ReadList<RewardChest>(reader);
            }
        }
    }
}
