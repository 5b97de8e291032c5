using System;
using System.IO;
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS.ProtoData {
    /// <summary>
    /// Levels form a chain through UpgradeTo; a negative XPToIncreaseLevel marks the final level.
    /// </summary>
    [ProtoDataCategoryName("god_level")]
    public sealed class ProtoGodLevel : ProtoBase {
        /// <summary>
        /// Defaults to -1 so a level never loaded counts as the end of the chain.
        /// </summary>
        public int XPToIncreaseLevel = -1;
        public int Level;
        public ProtoId RewardId;
        public ProtoId UpgradeTo;

        public ProtoGodLevel()
            : base() {
        }

        /// <summary>
        /// Must be called on the level-1 record since it walks forward from here; on another level
        /// it only asserts and continues. With costs 100, 200 and xp 150, the running total reaches
        /// 300 &gt; 150 at the second level, which is returned.
        /// </summary>
        public ProtoGodLevel GetLevelForXP(int xp) {
            if(Level != 1) {
                BFDebug.Assert("TRYING TO GET LEVEL FOR XP FROM LEVEL ABOVE 1");
            }

            int xpForAllPrecedingLevels = 0;
            ProtoId nextProtoLevel = Id;
            // An UpgradeTo chain that loops back without reaching a negative cost would never end.
            while(nextProtoLevel.IsNotNull) {
                var level = nextProtoLevel.Proto as ProtoGodLevel;
                // if we get to a level reward, stop counting
                if(level.XPToIncreaseLevel < 0) {
                    return level;
                }
                // if we're still not done, increase available xp
                xpForAllPrecedingLevels += level.XPToIncreaseLevel;

                // if xp is less, stop at this level
                if(xpForAllPrecedingLevels > xp) {
                    return level;
                }

                // move on to the next level to see if we're at the end
                nextProtoLevel = level.UpgradeTo;
            }

            // Reached only when the chain ends through a null UpgradeTo before any stop, and then
            // returns the starting level.
            return this;
        }

        /// <summary>
        /// XP earned within the current level; with costs 100, 200 and xp 150 it gives 150 - 100 =
        /// 50.
        /// </summary>
        public int GetXPNonCumulative(int xp) {
            if(Level != 1) {
                BFDebug.Assert("TRYING TO GET XP FROM LEVEL ABOVE 1");
            }

            int xpForAllPrecedingLevels = 0;
            ProtoId nextProtoLevel = Id;
            while(nextProtoLevel.IsNotNull) {
                var level = nextProtoLevel.Proto as ProtoGodLevel;
                // if we get to a level reward, stop counting
                if(level.XPToIncreaseLevel < 0) {
                    return xp - xpForAllPrecedingLevels;
                }
                // if we're still not done, increase available xp
                xpForAllPrecedingLevels += level.XPToIncreaseLevel;

                // if xp is less, stop at this level
                if(xpForAllPrecedingLevels > xp) {
                    // Subtracts the total before this level, i.e. the running sum minus this
                    // level's own cost.
                    return xp - (xpForAllPrecedingLevels - level.XPToIncreaseLevel);
                }

                // move on to the next level to see if we're at the end
                nextProtoLevel = level.UpgradeTo;
            }

            return xp;
        }

        /// <summary>
        /// XP needed to finish the current level; with costs 100, 200 and xp 150 it returns 200. At
        /// the final level it returns the leftover XP, as GetXPNonCumulative does.
        /// </summary>
        public int GetXPNextLevel(int xp) {
            if(Level != 1) {
                BFDebug.Assert("TRYING TO GET XP FROM LEVEL ABOVE 1");
            }

            int xpForAllPrecedingLevels = 0;
            ProtoId nextProtoLevel = Id;
            while(nextProtoLevel.IsNotNull) {
                var level = nextProtoLevel.Proto as ProtoGodLevel;
                // if we get to a level reward, stop counting
                if(level.XPToIncreaseLevel < 0) {
                    return xp - xpForAllPrecedingLevels;
                }
                // if we're still not done, increase available xp
                xpForAllPrecedingLevels += level.XPToIncreaseLevel;

                // if xp is less, stop at this level
                if(xpForAllPrecedingLevels > xp) {
                    return level.XPToIncreaseLevel;
                }

                // move on to the next level to see if we're at the end
                nextProtoLevel = level.UpgradeTo;
            }

            return xp;
        }

        /// <summary>
        /// Reads must follow the binary record order.
        /// </summary>
        public override void Load(BinaryReader reader) {
            base.Load(reader);

            XPToIncreaseLevel = reader.Read7BitEncodedInt32();
            Level = reader.Read7BitEncodedInt32();
            RewardId = reader.Read<ProtoId>();
            UpgradeTo = reader.Read<ProtoId>();
        }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    [System.Diagnostics.Conditional("BF_PROTO_RAWDATA_SERIALIZATION")]
    public sealed class ProtoGodLevelReferenceAttribute : ProtoDataReferenceAttribute { }
}
