using System.IO;
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// Costs and rewards of one card star level, held by ProtoGlobals in star order (level 1
    /// first, see ProtoGlobals.GetStarLevel).
    /// </summary>
    public sealed class ProtoStarLevel : IStreamSerializable
    {
        /// <summary>
        /// Resource cost (wood for building cards, gold for the others) to star a card up from
        /// this level.
        /// </summary>
        public int UpgradeCost;

        /// <summary>
        /// Honor cost to star a card up from this level.
        /// </summary>
        public int HonorCost;

        /// <summary>
        /// Number of sub-levels a card of this star level has.
        /// </summary>
        public int MaxSublevel = 1;

        /// <summary>
        /// XP a card of this star level gives when fused at its first sub-level.
        /// </summary>
        public FixedPointNumber BaseXPGrant;

        /// <summary>
        /// XP a card of this star level gives when fused at its last sub-level.
        /// </summary>
        public FixedPointNumber MaxXPGrant;

        /// <summary>
        /// Multiplier of the rarity's sell value per star.
        /// </summary>
        public FixedPointNumber SellMultiplier;

        /// <summary>
        /// Stat bonus given to units of this star level.
        /// </summary>
        public FixedPointNumber StatBonus;

        public ProtoStarLevel()
        {
        }

        public void Save(BinaryWriter writer)
        {
            writer.Write7BitEncodedInt32(UpgradeCost);
            writer.Write7BitEncodedInt32(HonorCost);
            writer.WritePositiveInt32(MaxSublevel);
            writer.Write<FixedPointNumber>(BaseXPGrant);
            writer.Write<FixedPointNumber>(MaxXPGrant);
            writer.Write<FixedPointNumber>(SellMultiplier);
            writer.Write<FixedPointNumber>(StatBonus);
        }

        public void Load(BinaryReader reader)
        {
            UpgradeCost = reader.Read7BitEncodedInt32();
            HonorCost = reader.Read7BitEncodedInt32();
            MaxSublevel = reader.ReadPositiveInt32();
            BaseXPGrant = reader.Read<FixedPointNumber>();
            MaxXPGrant = reader.Read<FixedPointNumber>();
            SellMultiplier = reader.Read<FixedPointNumber>();
            StatBonus = reader.Read<FixedPointNumber>();
        }
    }
}
