using System.Collections.Generic;
using System.IO;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// Section of ProtoGlobals naming the ids under which protos are reported to the stats
    /// service, for protos whose reported id differs from their proto name.
    /// </summary>
    public sealed class ProtoStatObjectMap
    {
        private Dictionary<ProtoId, string> mProtoToStatId = new Dictionary<ProtoId, string>(ProtoId.Comparer);

        public ProtoStatObjectMap()
        {
        }

        /// <summary>
        /// The stats id of a proto: its entry in the map, else its proto name. A null id gives an
        /// empty string.
        /// </summary>
        public string GetIdForProto(ProtoId protoId)
        {
            if (protoId.IsNull)
            {
                return string.Empty;
            }

            string statId;
            if (mProtoToStatId.TryGetValue(protoId, out statId) && !string.IsNullOrEmpty(statId))
            {
                return statId;
            }
            return protoId.Name;
        }

        /// <summary>
        /// Reads a count, then per entry a ProtoId and a string.
        /// </summary>
        public void Load(BinaryReader reader)
        {
            reader.ReadDictionary(out mProtoToStatId);
        }
    }
}
