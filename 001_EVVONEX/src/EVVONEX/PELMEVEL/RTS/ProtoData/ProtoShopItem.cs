using EVVONEX.Anvil;
using EVVONEX.Core.Math;
using System;
using System.IO;
using System.Collections.Generic;
using EVVONEX.Core.Serialization;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// ProtoShopItem is the defining piece of Store items that are unlocked
    /// by specific Buildings and Building Upgrades
    /// </summary>
    [ProtoDataCategoryName("shop_item")]
    public sealed class ProtoShopItem : ProtoBase
    {
        /// <summary>
        /// User-visible name
        /// </summary>
        public string FriendlyName;

        /// <summary>
        /// User-visible description
        /// </summary>
        public string FriendlyDesc;

        /// <summary>
        /// The unique ProtoId of this Store item
        /// </summary>
        public ProtoId ProtoId;

        /// <summary>
        /// A ProtoRef to the ProtoShopCategory that contains this item
        /// </summary>
        public ProtoId Category;

        /// <summary>
        /// The maximum priority value, used in ordering
        /// </summary>
        public int Priority = int.MaxValue;

        /// <summary>
        /// The minimum Player playLevel from which the item is offered
        /// </summary>
        public int MinPlayerLevel;

        /// <summary>
        /// The maximum Player playLevel from which the item is offered
        /// </summary>
        public int MaxPlayerLevel = int.MaxValue;

        /// <summary>
        /// The name of the icon for the item
        /// </summary>
        public string IconName;

        /// <summary>
        /// The type of reward given by the item
        /// </summary>
        public ProtoShopItemType Type;

        /// <summary>
        /// The recipient of the reward
        /// </summary>
        public ProtoShopRecipient Recipient;

        /// <summary>
        /// The quantity of reward provided
        /// </summary>
        public int Quantity;

        /// <summary>
        /// Item cost type
        /// </summary>
        public ProtoShopItemCostType CostType;

        /// <summary>
        /// The ProtoResource required to purchase the item
        /// </summary>
        public ProtoResource CostResource;

        /// <summary>
        /// The amount of resource required to purchase the item
        /// </summary>
        public FixedPointNumber CostAmount;

        /// <summary>
        /// A General-use boolean
        /// </summary>
        public bool Boolean1;

        /// <summary>
        /// A general-use value
        /// </summary>
        public int Value1;
        /// <summary>
        /// A general-use value
        /// </summary>
        public int Value2;

        private string mInAppPurchaseProcductID;
        private string mInAppPurchaseProductIDAndroid;
        private string mInAppPurchaseProductIDGoogle;
        private string mInAppPurchaseProductIDAmazon;
        /// <summary>
        /// Only offer this item as a FTUE purchase
        /// </summary>
        public bool FTUEOnly;

        /// <summary>
        /// Values are read from data as integers by ordinal, so reordering or inserting members
        /// changes the meaning of stored items.
        /// </summary>
        public enum ProtoShopItemType
        {
            connections,
            resource,
            resource_percentage,
            randomtable,
            chest,
            card,
            boost,
        }

        public enum ProtoShopRecipient
        {
            self,
            friends,
            guild,
            friends_and_guild,
        }

        public enum ProtoShopItemCostType
        {
            IAP,
            resource,
        }

        public enum PurchaseStatus
        {
            Succeeded,
            Failed,
            Canceled,
        }

        /// <summary>
        /// Returns the items in the given category that match the current FTUE state and whose
        /// level range includes playerLevel, ordered by ascending Priority. Empty when nothing
        /// matches.
        /// </summary>
        public static List<ProtoShopItem> GetShopItems(ProtoShopCategory category, int playerLevel, RTSBuilderSim builderSim)
        {
            List<ProtoShopItem> res = new List<ProtoShopItem>();
            // Read once up front so every item in this pass is compared against the same FTUE
            // state.
            bool ftueComplete = builderSim.QuestManager.IsFTUEComplete;

            foreach (ProtoShopItem item in RTSData.LoadedData.GetProtoInstances<ProtoShopItem>())
            {
                // Make sure FTUE availability matches
                if (item.FTUEOnly == ftueComplete)
                    continue;

                if (!item.Category.Equals(category.Id))
                {
                    continue;
                }

                // The level range is inclusive at both ends: with MinPlayerLevel 3 and
                // MaxPlayerLevel 5, levels 3, 4 and 5 are offered.
                if (item.IsHidden(playerLevel))
                {
                    continue;
                }

                res.Add(item);
            }

            // sort by priority - needs to be stable
            res.Sort((a, b) => a.Priority.CompareTo(b.Priority));
            return res;
        }

        /// <summary>
        /// True when playerLevel lies outside [MinPlayerLevel, MaxPlayerLevel]. The defaults of
        /// zero and int.MaxValue leave every non-negative level visible.
        /// </summary>
        public bool IsHidden(int playerLevel)
        {
            return (playerLevel < MinPlayerLevel || playerLevel > MaxPlayerLevel);
        }

        /// <summary>
        /// An IAP cost type with a null or empty product id does not count as an in-app purchase.
        /// </summary>
        public bool IsInAppPurchase
        {
            get { return CostType == ProtoShopItemCostType.IAP && !string.IsNullOrEmpty(InAppPurchaseProductID); }
        }

        public bool IsInAppPurchaseAvailable
        {
            get
            {
                bool available = IsInAppPurchase;
                // The store check runs only when the item is an in-app purchase, so
                // CanStartInAppPurchase never receives an empty id from here.
                available = available && Anvil.Anvil.CanStartInAppPurchase(InAppPurchaseProductID);
                return available;
            }
        }

        public string InAppPurchaseProductID
        {
            get { return mInAppPurchaseProcductID; }
        }

        public string InAppPurchaseProductIDAndroid
        {
            get { return mInAppPurchaseProductIDAndroid; }
        }

        public string InAppPurchaseProductIDGoogle
        {
            get { return mInAppPurchaseProductIDGoogle; }
        }

        public string InAppPurchaseProductIDAmazon
        {
            get { return mInAppPurchaseProductIDAmazon; }
        }

        /// <summary>
        /// Compares an id against all four per-store product ids. A null or empty input never
        /// matches, even if one of the stored ids is empty.
        /// </summary>
        public bool MatchesAnyPlatformProductId(string fullProductId)
        {
            if (string.IsNullOrEmpty(fullProductId))
            {
                return false;
            }

            if (fullProductId == InAppPurchaseProductID)
            {
                return true;
            }

            if (fullProductId == InAppPurchaseProductIDAndroid)
            {
                return true;
            }

            if (fullProductId == InAppPurchaseProductIDGoogle)
            {
                return true;
            }

            if (fullProductId == InAppPurchaseProductIDAmazon)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Field read order is the binary layout; it must stay in step with the data writer.
        /// ProtoId is read after the cost-free fields rather than first.
        /// </summary>
        public override void Load(BinaryReader reader)
        {
            base.Load(reader);
            FriendlyName = reader.ReadString();
            FriendlyDesc = reader.ReadString();

            Category = reader.Read<ProtoId>();
            Priority = reader.Read7BitEncodedInt32();
            // Both level bounds are read as positive values, so the defaults of zero and
            // int.MaxValue only hold when they are absent from the data.
            MinPlayerLevel = reader.ReadPositiveInt32();
            MaxPlayerLevel = reader.ReadPositiveInt32();
            IconName = reader.ReadString();
            Type = (ProtoShopItemType)reader.Read7BitEncodedInt32();
            Recipient = (ProtoShopRecipient)reader.Read7BitEncodedInt32();
            ProtoId = reader.Read<ProtoId>();
            Quantity = reader.Read7BitEncodedInt32();
            CostType = (ProtoShopItemCostType)reader.Read7BitEncodedInt32();
            CostResource = reader.ReadProtoRef<ProtoResource>();
            CostAmount = reader.Read<FixedPointNumber>();
            Boolean1 = reader.ReadBoolean();
            Value1 = reader.Read7BitEncodedInt32();
            Value2 = reader.Read7BitEncodedInt32();
            // The four product ids are read in a fixed order: generic, Android, Google, Amazon.
            mInAppPurchaseProcductID = reader.ReadString();
            mInAppPurchaseProductIDAndroid = reader.ReadString();
            mInAppPurchaseProductIDGoogle = reader.ReadString();
            mInAppPurchaseProductIDAmazon = reader.ReadString();
            FTUEOnly = reader.ReadBoolean();
        }
    }

    /// <summary>
    /// ProtoReference-ified ProtoShopItem references that do nothing when deserialized by ProtoData.
    /// You MUST call ProtoRef<ProtoXxx>.ResolveProtoRef() after deserialization has completed.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false), System.Diagnostics.Conditional("UNITY_EDITOR"), System.Diagnostics.Conditional("BF_PROTO_RAWDATA_SERIALIZATION")]
    public sealed class ProtoShopItemReferenceAttribute : ProtoDataReferenceAttribute
    {
    }
}
