/*
 * Holds one cheat record (a category, two string identifiers and an amount) and writes it to and
 * reads it from a binary stream. Callers build records through the static helpers, each of which
 * fixes the category. Save writes a version number and then the fields. Load reads them back in
 * the same order, so the two methods must change together.
 */
using System.IO;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Struct representing a single cheat statistic.
    /// </summary>
    public struct CheatStat : IStreamSerializable
    {
        // Constants.
        private const ushort cVersion = 1;

        // Plain struct data.
        public CheatCategory Category;
        public string Type;
        public string Tag;
        public double Amount;

        // Lifecycle.
        private CheatStat(CheatCategory category, string type = null, string tag = null, double amount = 0)
        {
            // Struct data components.
            Category = category;
            Type = type;
            Tag = tag;
            Amount = amount;
        }
        public void Log(RTSBuilderSim cheater)
        {
        }

        // Interface functions.
        public void Save(BinaryWriter writer)
        {
            // Serialization version.
            writer.Write(cVersion);

            // Struct data components.
            writer.Write7BitEncodedUInt32((uint)Category);
            // Category goes first as a 7-bit encoded unsigned integer, so enum values below 128
            // take a single byte. Type, Tag and Amount then follow in the exact order Load
            // expects.
            writer.WriteId(Type);
            writer.WriteId(Tag);
            writer.Write(Amount);
        }
        public void Load(BinaryReader reader)
        {
            // Deserialization version.
            reader.ReadVersion(cVersion);

            // Struct data components.
            Category = (CheatCategory)reader.Read7BitEncodedUInt32();
            // Load overwrites the fields of this instance. Calling it on a copy of the struct
            // leaves the original unchanged.
            Type = reader.ReadId();
            Tag = reader.ReadId();
            Amount = reader.ReadDouble();
        }

        // Shortcuts/Utility functions.
        public static CheatStat ForEconomy(string type = null, string tag = null, double amount = 0)
        {
            // Each helper passes its own category and forwards the other arguments unchanged. For
            // example, ForEconomy("gold") yields a null Tag and an Amount of 0.
            return new CheatStat(CheatCategory.Economy, type, tag, amount);
        }
        public static CheatStat ForBuilder(string type = null, string tag = null, double amount = 0)
        {
            return new CheatStat(CheatCategory.Builder, type, tag, amount);
        }
        public static CheatStat ForBattle(string type = null, string tag = null, double amount = 0)
        {
            return new CheatStat(CheatCategory.Battle, type, tag, amount);
        }
        public static CheatStat ForGuild(string type = null, string tag = null, double amount = 0)
        {
            return new CheatStat(CheatCategory.Guild, type, tag, amount);
        }
        public static CheatStat ForOther(string type = null, string tag = null, double amount = 0)
        {
            return new CheatStat(CheatCategory.Other, type, tag, amount);
        }
    }
}
