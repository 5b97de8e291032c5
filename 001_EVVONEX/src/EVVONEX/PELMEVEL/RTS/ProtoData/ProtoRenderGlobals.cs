using System.Collections.Generic;
using System.IO;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// Section of ProtoGlobals: the display settings per device class, by name ("Default" is the
    /// one the game starts with).
    /// </summary>
    public sealed class ProtoRenderGlobals
    {
        public Dictionary<string, ProtoDeviceDisplaySettings> DisplaySettings = new Dictionary<string, ProtoDeviceDisplaySettings>();

        public ProtoRenderGlobals()
        {
        }

        /// <summary>
        /// Reads a count, then per entry the name (string) and its ProtoDeviceDisplaySettings.
        /// </summary>
        public void Load(BinaryReader reader)
        {
            DisplaySettings = reader.ReadDictionary(r => r.ReadString(), r => r.Read<ProtoDeviceDisplaySettings>(), DisplaySettings);
        }
    }
}
