/*
 * Loads a shop category proto with display strings, a priority and a hidden flag. It also exposes
 * seven well-known category ids as static properties. Each property looks up its category by name
 * in RTSData.LoadedData on first use and caches the id in a static field, so the data must be
 * loaded before the first access.
 */
using System.Diagnostics;
using System.IO;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    [ProtoDataCategoryName("shop_category")]
    public sealed class ProtoShopCategory : ProtoBase
    {
        public string FriendlyName = string.Empty;
        public string FriendlyDesc = string.Empty;
        public string HintCharacterIcon = string.Empty;
        /// <summary>
        /// Stays int.MaxValue until Load reads the stored value.
        /// </summary>
        public int Priority = int.MaxValue;
        public bool Hidden = false;

        public ProtoShopCategory()
        {
        }
        
        /// <summary>
        /// The read order is the binary layout, and it must match the writer. HintCharacterIcon is
        /// read last, after Hidden, even though it is declared earlier.
        /// </summary>
        public override void Load(BinaryReader reader)
        {
            base.Load(reader);
			FriendlyName = reader.ReadString();
            FriendlyDesc = reader.ReadString();
			// Priority is stored as a 7-bit variable-length integer, unlike the neighbouring
			// string and boolean fields.
			Priority = reader.Read7BitEncodedInt32();
			Hidden = reader.ReadBoolean();
            HintCharacterIcon = reader.ReadString();
        }

        /// <summary>
        /// Caches for the properties below. Each one stays null until its property is first read.
        /// After that, the stored id is returned even if RTSData.LoadedData changes, since nothing
        /// in this class clears it.
        /// </summary>
        static ProtoId mBoostCategory;
        static ProtoId mSpecialsCategory;
        static ProtoId mResourcesCategory;
        static ProtoId mSocialCategory;
        static ProtoId mGemsCategory;
        static ProtoId mGiftsCategory;
        static ProtoId mCardPacksCategory;

        public static ProtoId BoostCategory
        {
            get
            {
                // The name lookup runs only while the cached id is still null.
                if (mBoostCategory.IsNull)
                {
                    mBoostCategory = RTSData.LoadedData.GetProtoObject<ProtoShopCategory>("boosts").Id;
                }
                return mBoostCategory;
            }
        }

        public static ProtoId SpecialsCategory
        {
            get
            {
                if (mSpecialsCategory.IsNull)
                {
                    mSpecialsCategory = RTSData.LoadedData.GetProtoObject<ProtoShopCategory>("specials").Id;
                }
                return mSpecialsCategory;
            }
        }

        public static ProtoId ResourcesCategory
        {
            get
            {
                if (mResourcesCategory.IsNull)
                {
                    mResourcesCategory = RTSData.LoadedData.GetProtoObject<ProtoShopCategory>("resources").Id;
                }
                return mResourcesCategory;
            }
        }

        public static ProtoId SocialCategory
        {
            get
            {
                if (mSocialCategory.IsNull)
                {
                    mSocialCategory = RTSData.LoadedData.GetProtoObject<ProtoShopCategory>("social").Id;
                }
                return mSocialCategory;
            }
        }

        public static ProtoId GiftsCategory
        {
            get
            {
                if (mGiftsCategory.IsNull)
                {
                    mGiftsCategory = RTSData.LoadedData.GetProtoObject<ProtoShopCategory>("gifts").Id;
                }
                return mGiftsCategory;
            }
        }

        public static ProtoId CardPacksCategory
        {
            get
            {
                if (mCardPacksCategory.IsNull)
                {
                    mCardPacksCategory = RTSData.LoadedData.GetProtoObject<ProtoShopCategory>("cardpacks").Id;
                }
                return mCardPacksCategory;
            }
        }

        public static ProtoId GemsCategory
        {
            get
            {
                if (mGemsCategory.IsNull)
                {
                    mGemsCategory = RTSData.LoadedData.GetProtoObject<ProtoShopCategory>("gems").Id;
                }
                return mGemsCategory;
            }
        }
    }

    /// <summary>
    /// Attribute added to classes that reference proto shop category types
    /// </summary>
    [Conditional("UNITY_EDITOR")]
    [Conditional("BF_PROTO_RAWDATA_SERIALIZATION")]
    [System.AttributeUsage(System.AttributeTargets.Property | System.AttributeTargets.Field, AllowMultiple = false)]
    public sealed class ProtoShopCategoryReferenceAttribute : ProtoDataReferenceAttribute
    {
    }
}
