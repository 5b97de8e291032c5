using System.Collections.Generic;
using System.IO;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// A building category and how many buildings of it the player may own at each player level.
    /// Buildings point at it through ProtoBuilding.BuildLimitId, cards through ProtoCard.Category
    /// and ProtoCard.UseLimit.
    /// </summary>
    [ProtoDataCategoryName("build_limits")]
    public sealed class ProtoBuildLimits : ProtoBase
    {
        private string mFriendlyName = string.Empty;

        /// <summary>
        /// Sprite shown on the category's button.
        /// </summary>
        public string CategorySprite = string.Empty;

        /// <summary>
        /// Hidden categories get no button in the build menu.
        /// </summary>
        public bool Hidden;

        /// <summary>
        /// The limit at each player level: entry 0 is level 1, entry 1 is level 2 and so on. Levels
        /// past the end keep the last entry.
        /// </summary>
        public List<int> BuildingLimitForAllLevels { get; private set; }

        public ProtoBuildLimits()
        {
            BuildingLimitForAllLevels = new List<int>();
        }

        public override string FriendlyName
        {
            get { return mFriendlyName; }
        }

        /// <summary>
        /// How many buildings of this category may stand at the given player level. Levels below
        /// 1 use the first entry; with no entries nothing may be built.
        /// </summary>
        public int BuildingLimitForLevel(int level)
        {
            int count = BuildingLimitForAllLevels.Count;
            if (count == 0)
            {
                return 0;
            }

            int index = level - 1;
            if (index < 0)
            {
                index = 0;
            }
            else if (index >= count)
            {
                index = count - 1;
            }
            return BuildingLimitForAllLevels[index];
        }

        /// <summary>
        /// The first player level above the given one at which the limit is higher, or -1 when it
        /// never rises again.
        /// </summary>
        public int NextLevelLimitIncreases(int level)
        {
            int currentLimit = BuildingLimitForLevel(level);
            int firstLevel = (level < 1) ? 2 : level + 1;
            for (int nextLevel = firstLevel; nextLevel <= BuildingLimitForAllLevels.Count; nextLevel++)
            {
                if (BuildingLimitForAllLevels[nextLevel - 1] > currentLimit)
                {
                    return nextLevel;
                }
            }
            return -1;
        }

        /// <summary>
        /// Reads the display name, the sprite, the hidden flag, then the limits per level (a count
        /// and 7-bit ints).
        /// </summary>
        public override void Load(BinaryReader reader)
        {
            base.Load(reader);
            mFriendlyName = reader.ReadStringOrEmpty();
            CategorySprite = reader.ReadStringOrEmpty();
            Hidden = reader.ReadBoolean();
            reader.ReadPositiveInt32List(BuildingLimitForAllLevels);
        }
    }
}
