using System.IO;
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// Section of ProtoGlobals: the share of a defender's resources at risk in a PvP attack.
    /// </summary>
    public sealed class ProtoWorldManagerGlobals
    {
        /// <summary>
        /// Fraction of the gold in storage buildings an attacker can take.
        /// </summary>
        public FixedPointNumber PvpStorageGoldAtRisk;

        /// <summary>
        /// Fraction of the wood in storage buildings an attacker can take.
        /// </summary>
        public FixedPointNumber PvpStorageWoodAtRisk;

        /// <summary>
        /// Fraction of the uncollected gold in collectors an attacker can take.
        /// </summary>
        public FixedPointNumber PvpCollectorGoldAtRisk;

        /// <summary>
        /// Fraction of the uncollected wood in collectors an attacker can take.
        /// </summary>
        public FixedPointNumber PvpCollectorWoodAtRisk;

        public ProtoWorldManagerGlobals()
        {
        }

        /// <summary>
        /// Four fixed-point numbers: storage gold, storage wood, collector gold, collector wood.
        /// </summary>
        public void Load(BinaryReader reader)
        {
            PvpStorageGoldAtRisk = reader.Read<FixedPointNumber>();
            PvpStorageWoodAtRisk = reader.Read<FixedPointNumber>();
            PvpCollectorGoldAtRisk = reader.Read<FixedPointNumber>();
            PvpCollectorWoodAtRisk = reader.Read<FixedPointNumber>();
        }
    }
}
