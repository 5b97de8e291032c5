using System.IO;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// Section of ProtoGlobals for unit-wide settings. No setting of it is read by the game, so
    /// the section holds no fields and takes no bytes in the data file.
    /// </summary>
    public sealed class ProtoUnitGlobals
    {
        public ProtoUnitGlobals()
        {
        }

        public void Load(BinaryReader reader)
        {
        }
    }
}
