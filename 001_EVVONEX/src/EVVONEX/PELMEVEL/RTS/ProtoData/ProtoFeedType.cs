/*
 * Defines a feed item type loaded from binary data with scoring and display fields. It also keeps
 * a class-wide list of the ids of types flagged local, which grows as each such record loads.
 * Static properties resolve well-known types by name from the loaded data on first use and cache
 * their ids. GetProtoFeedTypeByCategory searches all loaded types for an exact category and
 * subcategory match, and IsSubcategoryOf compares categories with another type looked up by id.
 */
using System.Collections.Generic;
using System;
using System.IO;
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    [ProtoDataCategoryName("feedtypes")]
    public class ProtoFeedType : ProtoBase
    {
        /// <summary>
        /// Shared by all instances and filled only from Load, so it lists a local type only after
        /// that type's record has loaded. Nothing here removes entries.
        /// </summary>
        private static List<ProtoId>
            mLocalFeedItemTypes = new List<ProtoId>();

        public static List<ProtoId> LocalFeedItemTypes { get { return mLocalFeedItemTypes; } }

        public string Category;
        public string SubCategory;
        public int StartScore;
        public int DecayRate;
        public int Visibility;
        public int Priority;
        public int TypeID;
        public string FeedItemText;
        public ProtoId QuestToActivateUponClick;
        public ProtoId ShowOnQuest;
        public bool IsLocal = false;

        /// <summary>
        /// Falls back to Category when SubCategory is null or empty, so an entry with SubCategory
        /// "" reports its category.
        /// </summary>
        public string SubCategoryOrCategory
        {
            get
            {
                if(String.IsNullOrEmpty(SubCategory))
                {
                    return Category;
                }

                return SubCategory;
            }
        }

        #region Special Feed Item Type Ids
        /// <summary>
        /// Each id in this region is looked up by name the first time it is read while still null,
        /// then cached. Later reads return the cached id without consulting the loaded data again,
        /// even if that data changes.
        /// </summary>
        static ProtoId mUnitUpgrade;
        public static ProtoId UnitUpgrade { get { if (mUnitUpgrade.IsNull) mUnitUpgrade = RTSData.LoadedData.GetProtoObject<ProtoFeedType>("UnitUpgrade", false).Id; return mUnitUpgrade; } }

        static ProtoId mUnitUpgradeRare;
        public static ProtoId UnitUpgradeRare { get { if (mUnitUpgradeRare.IsNull) mUnitUpgradeRare = RTSData.LoadedData.GetProtoObject<ProtoFeedType>("UnitUpgradeRare", false).Id; return mUnitUpgradeRare; } }

        static ProtoId mUnitUpgradeMax;
        public static ProtoId UnitUpgradeMax { get { if (mUnitUpgradeMax.IsNull) mUnitUpgradeMax = RTSData.LoadedData.GetProtoObject<ProtoFeedType>("UnitUpgradeMax", false).Id; return mUnitUpgradeMax; } }

        static ProtoId mTownCenterUpgrade;
        public static ProtoId TownCenterUpgrade { get { if (mTownCenterUpgrade.IsNull) mTownCenterUpgrade = RTSData.LoadedData.GetProtoObject<ProtoFeedType>("TownCenterUpgrade", false).Id; return mTownCenterUpgrade; } }

        static ProtoId mBuildingUpgrade;
        public static ProtoId BuildingUpgrade { get { if (mBuildingUpgrade.IsNull) mBuildingUpgrade = RTSData.LoadedData.GetProtoObject<ProtoFeedType>("BuildingUpgrade", false).Id; return mBuildingUpgrade; } }

        static ProtoId mTempleUpgrade;
        public static ProtoId TempleUpgrade { get { if (mTempleUpgrade.IsNull) mTempleUpgrade = RTSData.LoadedData.GetProtoObject<ProtoFeedType>("TempleUpgrade", false).Id; return mTempleUpgrade; } }

        static ProtoId mRankUp;
        public static ProtoId RankUp { get { if (mRankUp.IsNull) mRankUp = RTSData.LoadedData.GetProtoObject<ProtoFeedType>("RankUp", false).Id; return mRankUp; } }

        static ProtoId mReplayData;
        public static ProtoId ReplayData { get { if (mReplayData.IsNull) mReplayData = RTSData.LoadedData.GetProtoObject<ProtoFeedType>("ReplayData", false).Id; return mReplayData; } }

        static ProtoId mLeaderboardRank;
        public static ProtoId LeaderboardRank { get { if (mLeaderboardRank.IsNull) mLeaderboardRank = RTSData.LoadedData.GetProtoObject<ProtoFeedType>("LeaderboardRank", false).Id; return mLeaderboardRank; } }

        static ProtoId mFeedQuest;
        public static ProtoId FeedQuest { get { if (mFeedQuest.IsNull) mFeedQuest = RTSData.LoadedData.GetProtoObject<ProtoFeedType>("FeedQuest", false).Id; return mFeedQuest; } }

        static ProtoId mAR_Avenged;
        public static ProtoId AR_Avenged { get { if (mAR_Avenged.IsNull) mAR_Avenged = RTSData.LoadedData.GetProtoObject<ProtoFeedType>("AR_Avenged", false).Id; return mAR_Avenged; } }

        static ProtoId mAR_UnAvenged;
        public static ProtoId AR_UnAvenged { get { if (mAR_UnAvenged.IsNull) mAR_UnAvenged = RTSData.LoadedData.GetProtoObject<ProtoFeedType>("AR_UnAvenged", false).Id; return mAR_UnAvenged; } }
        
		static ProtoId mSendGift;
        public static ProtoId SendGift { get { if (mSendGift.IsNull) mSendGift = RTSData.LoadedData.GetProtoObject<ProtoFeedType>("SendGift", false).Id; return mSendGift; } }

		static ProtoId mBattleResults;
        public static ProtoId BattleResults { get { if (mBattleResults.IsNull) mBattleResults = RTSData.LoadedData.GetProtoObject<ProtoFeedType>("BattleResults", false).Id; return mBattleResults; } }

        static ProtoId mAvengeRequest;
        public static ProtoId AvengeRequest { get { if (mAvengeRequest.IsNull) mAvengeRequest = RTSData.LoadedData.GetProtoObject<ProtoFeedType>("AvengeRequest", false).Id; return mAvengeRequest; } }

        static ProtoId mGuildInvite;
        public static ProtoId GuildInvite { get { if (mGuildInvite.IsNull) mGuildInvite = RTSData.LoadedData.GetProtoObject<ProtoFeedType>("GuildInvite", false).Id; return mGuildInvite; } }

        static ProtoId mGuildMembership;
        public static ProtoId GuildMembership { get { if (mGuildMembership.IsNull) mGuildMembership = RTSData.LoadedData.GetProtoObject<ProtoFeedType>("GuildMembership", false).Id; return mGuildMembership; } }
      
        static ProtoId mConnectionChange;
        public static ProtoId ConnectionChange { get { if (mConnectionChange.IsNull) mConnectionChange = RTSData.LoadedData.GetProtoObject<ProtoFeedType>("ConnectionChange", false).Id; return mConnectionChange; } }
        #endregion

        /// <summary>
        /// Fields are read in stream order, which differs from declaration order: IsLocal comes
        /// between QuestToActivateUponClick and ShowOnQuest.
        /// </summary>
        public override void Load(BinaryReader reader)
        {
            base.Load(reader);
            Category = reader.ReadString();
            SubCategory = reader.ReadString();
            StartScore = reader.Read7BitEncodedInt32();
            DecayRate = reader.Read7BitEncodedInt32();
            Visibility = reader.Read7BitEncodedInt32();
            Priority = reader.Read7BitEncodedInt32();
            TypeID = reader.Read7BitEncodedInt32();
            FeedItemText = reader.ReadString();
            QuestToActivateUponClick = reader.Read<ProtoId>();
            IsLocal = reader.ReadBoolean();
            ShowOnQuest = reader.Read<ProtoId>();

            // The Contains check keeps an id from being listed twice if the same record loads
            // again.
            if(IsLocal && !mLocalFeedItemTypes.Contains(Id))
            {
                mLocalFeedItemTypes.Add(Id);
            }
        }
        /// <summary>
        /// Finds the first proto feed type matching the category and subCategory passed in. If subCategory is left as "" that means it's the default feed object to fall back on with issues come up.
        /// </summary>
        /// <param name="category">The category.</param>
        /// <param name="subCategory">The subCategory.</param>
        public static ProtoFeedType GetProtoFeedTypeByCategory(string category, string subCategory)
        {
            // The value "a" is treated as a request for the empty subcategory, which is the
            // fallback entry.
            if (subCategory == "a")
            {
                subCategory = string.Empty;
            }

            // Returns the first match in the order the loaded instances are listed, using exact,
            // case-sensitive string equality. It returns null when nothing matches. For example,
            // ("x", "a") finds only an entry with Category "x" and SubCategory "".
            var feedTypes = RTSData.LoadedData.GetProtoInstances<ProtoFeedType>();
            foreach (var item in feedTypes)
            {
                var protoFeedItemType = item as ProtoFeedType;
                if (protoFeedItemType.Category == category && protoFeedItemType.SubCategory == subCategory)
                {
                    return protoFeedItemType;
                }
			}
            return null;
        }

        /// <summary>
        /// Only categories are compared, so any two types with the same Category qualify, including
        /// a type tested against its own id. An id whose proto is not a ProtoFeedType gives false.
        /// </summary>
        public bool IsSubcategoryOf(ProtoId id) {
            var otherFeed = id.Proto as ProtoFeedType;
            if(otherFeed == null) {
                return false;
            } else {
                return Category.Equals(otherFeed.Category);
            }
        }
    }
}
