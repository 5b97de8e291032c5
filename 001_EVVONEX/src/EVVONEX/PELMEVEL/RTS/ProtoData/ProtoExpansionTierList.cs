/*
 * Describes one expansion price tier loaded from binary data: gold and wood cost, the rank that
 * unlocks it, how many expansions it holds and a replacement building id. Static helpers convert
 * between grid coordinates and cell indices through a given MapGrid. Other static helpers walk
 * every loaded tier to list their names or to total the expansions open at a rank.
 */
using System;
using System.IO;
using System.Collections.Generic;
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    [ProtoDataCategoryName("expansion")]
    public sealed class ProtoExpansionPriceTier : ProtoBase
    {
        public int GoldCost;
        public int WoodCost;
        public int PlayerRankUnlocked;
        public int CountInTier;
        /// <summary>
        /// This is the landscape id that needs to be swapped with the empty id.
        /// </summary>
        public ProtoId ReplacementBuildingId;

        public ProtoExpansionPriceTier()
        { }

        /// <summary>
        /// The coordinate-to-index overloads and IdToCoordinate are inverse lookups on the same
        /// MapGrid, so an index only means something with the grid it came from.
        /// </summary>
        public static int CoordinateToId(Vec2i16 Coordinates, MapGrid grid)
        {
            return grid.GetCell(Coordinates).CellIndex;
        }

        public static int CoordinateToId(FVector2 Coordinates, MapGrid grid)
        {
            return grid.GetCell(Coordinates).CellIndex;
        }

        public static Vec2i16 IdToCoordinate(int cellIndex, MapGrid grid)
        {
            return grid.Cells[cellIndex].GridPosition;
        }

        /// <summary>
        /// Names come back in the order the loaded instances are listed.
        /// </summary>
        public static List<string> GetTierListNames()
        {
            IList<ProtoBase> expansions = RTSData.LoadedData.GetProtoInstances<ProtoExpansionPriceTier>();

            List<string> tierNames = new List<string>();

            for (int i = 0; i < expansions.Count; i++)
            {
                tierNames.Add(expansions[i].Name);
            }

            return tierNames;
        }

        /// <summary>
        /// Sums CountInTier over every loaded tier whose PlayerRankUnlocked is at or below level.
        /// With tiers (rank 1, count 3) and (rank 5, count 2), level 4 gives 3 and level 5 gives 5.
        /// </summary>
        public static int ExpansionsAvailableAtPlayerLevel(int level)
        {
            int count = 0;
            IList<ProtoBase> expansions = RTSData.LoadedData.GetProtoInstances<ProtoExpansionPriceTier>();
            for (int i = 0; i < expansions.Count; i++)
            {
                ProtoExpansionPriceTier expansion = expansions[i] as ProtoExpansionPriceTier;
                if (expansion.PlayerRankUnlocked <= level)
                    count += expansion.CountInTier;
            }
            return count;
        }

        /// <summary>
        /// The read order must match the binary layout.
        /// </summary>
        public override void Load(BinaryReader reader)
        {
            base.Load(reader);

            GoldCost = reader.Read7BitEncodedInt32();
            WoodCost = reader.Read7BitEncodedInt32();
            // Each int is read in 7-bit variable-length form, so no field sits at a fixed offset
            // and none can be skipped.
            PlayerRankUnlocked = reader.Read7BitEncodedInt32();
            CountInTier = reader.Read7BitEncodedInt32();
            ReplacementBuildingId = reader.Read<ProtoId>();
        }
    }

    /// <summary>
    /// Uses of this marker stay in the build only when UNITY_EDITOR or
    /// BF_PROTO_RAWDATA_SERIALIZATION is defined.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    [System.Diagnostics.Conditional("BF_PROTO_RAWDATA_SERIALIZATION")]
    public sealed class ProtoExpansionReference : ProtoDataReferenceAttribute { }
}
