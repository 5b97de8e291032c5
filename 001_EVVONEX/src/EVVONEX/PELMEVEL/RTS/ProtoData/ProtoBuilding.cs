using EVVONEX.Core;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// This is the fundamental building proto type, it exposes a few simple read-only attributes that can be earmarked for externalized settings.
    /// Note, it contains a reference to ProtoUnit for the combat based values once we get into units.
    /// </summary>
    [ProtoDataCategoryName("buildings")]
    public sealed class ProtoBuilding : ProtoPlaceable, IProtoAssociatedWithCard
    {
        public const string cFamilyHarvest = "harvest";
        public const string cFamilyHQ = "headquarters";
        public const string cFamilyBarracks = "barracks";
        public const string cFamilyExpansion = "expansion";
        public const string cFamilyFoundation = "foundation";

        public sealed class CapTypeComparerImpl : IComparer<CapType>, IEqualityComparer<CapType>
        {
            public static readonly CapTypeComparerImpl sInstance = new CapTypeComparerImpl();

            #region IComparer<CapType>
            public int Compare(CapType x, CapType y)
            {
                // The difference of the two underlying values orders cap types from Tiny upward;
                // with values this small it cannot overflow.
                return (int)x - (int)y;
            }
            #endregion

            #region IEqualityComparer<CapType>
            public bool Equals(CapType x, CapType y)
            {
                return (x == y);
            }

            public int GetHashCode(CapType obj)
            {
                // Hashes the underlying unsigned value, so equal cap types always share a hash
                // code.
                return ((uint)obj).GetHashCode();
            }
            #endregion
        }

        /// <summary>
        /// Entry order matches the CapType values: the index of a tag is cast straight to CapType
        /// in GetCapTypeFromString.
        /// </summary>
        static public readonly string[] CapTags = new string[] { "foundation_tiny_01", "foundation_small_01", "foundation_medium_01", "foundation_large_01", "foundation_huge_01", "foundation_temple_01" };
        public static CapTypeComparerImpl CapTypeComparer { get { return CapTypeComparerImpl.sInstance; } }

        public enum CapType : uint
        {
            Tiny = 0,
            Small,
            Medium,
            Large,
            Huge,
            Temple,
            NumCapTypes
        }

        public enum ProductionType
        {
            none,
            resource,
            card,
            table
        }

        public const int cDefaultGutterSize = 1;

        public int CornerWidth = 0;
        
        public ProtoId UnitProtoId { get; internal set; }
        ProtoId mUxId;
        public ProtoId UxId { get { return mUxId; } }
        ProtoId mUxIdForMaxLevel;
        public ProtoId UxIdForMaxLevel { get { return mUxIdForMaxLevel; } }
        public int GutterSize = cDefaultGutterSize;
        public Dictionary<RTSResource, int> ResourceStorage = new Dictionary<RTSResource, int>(ProtoResource.Comparer);

        public bool IsGoldResourceStorage
        {
            get
            {
                // A building that produces gold does not count as gold storage. A missing Gold
                // entry in the stream counts as no gold storage.
                return (ResourceId.Name != "gold" || !IsProducer) && ResourceStorage != null && ResourceStorage.ContainsKey(RTSResource.Gold) && ResourceStorage[RTSResource.Gold] > 0;
            }
        }

        public bool IsWoodResourceStorage
        {
            get
            {
                // Same rule as gold storage: a wood producer is excluded, and a missing Wood entry
                // in ResourceStorage counts as no wood storage.
                return (ResourceId.Name != "wood" || !IsProducer) && ResourceStorage != null && ResourceStorage.ContainsKey(RTSResource.Wood) && ResourceStorage[RTSResource.Wood] > 0;
            }
        }

        /// <summary>
        /// Raid Weight is a measure of the relative value of this building being attacked in a raid.
        /// </summary>
        public FixedPointNumber RaidWeightGold = FixedPointNumber.Zero;

        public FixedPointNumber RaidWeightWood = FixedPointNumber.Zero;

        public int Stars;
        public string Family;
        public int PathingWidthModifier;
        public int RequiredRank;
        public int XPValue;
        public bool Movable;
        public bool Rotatable = true;
        public ProductionType ResourceType;
        public ProtoId ResourceId = ProtoId.Null;
        public FixedPointNumber ManaValue = FixedPointNumber.Zero;
        public int WeightForRewardInbattle = 1;
        /// <summary>
        /// With no resource id, the cMaxResources value is returned to mean "no production
        /// resource".
        /// </summary>
        public RTSResource ProductionResource { get { return ResourceId.IsNull ? RTSResource.cMaxResources : ((ProtoResource)ResourceId.Proto).ResourceType; } }
        /// <summary>
        /// Both the production curve and the capacity curve must be set for the building to count
        /// as a producer.
        /// </summary>
        public bool IsProducer { get { return ProductionCurveId.IsNotNull && ProductionCapacityCurveId.IsNotNull; } }

        public ProtoId InteriorWallProto;
        public ProtoId UpgradeToId;
        public string FoundationName;

        public ProtoId XPCurveId;
        public ProtoId BuildLimitId;
        public ProtoId BuildingRewardId;

        public ProtoId SocketedCardId;

        BitVector32 mPlaceableAreas;
        public BitVector32 PlaceableAreas { get { return mPlaceableAreas; } }
        /// <summary>
        /// Places in the world that this building can be placed.
        /// </summary>
        public List<ProtoId> PlaceableGridApps { get; private set; }
        BitVector32 mTrainableUnitTags;
        public BitVector32 TrainableUnitTags { get { return mTrainableUnitTags; } }
        public bool DestroyOnDefenderSpawn;

        /// <summary>
        /// Reward value in gold coins.
        /// </summary>
        public FixedPointNumber GoldReward;
        /// <summary>
        /// Reward value in wood products.
        /// </summary>
        public FixedPointNumber WoodReward;
        public ProtoId ProductionCurveId;

        public ProtoBuilding()
        {
            UnitProtoId = ProtoId.Null;
            PlaceableGridApps = new List<ProtoId>();
        }

        public ProtoBuilding Foundation
        {
            get
            {
                if (string.IsNullOrEmpty(FoundationName))
                {
                    // Return null if we don't have a foundation.
                    return null;
                }

                // The lookup is by name, with false passed as the second argument.
                return RTSData.LoadedData.GetProtoObject<ProtoBuilding>(FoundationName, false);
            }
        }

        /// <summary>
        /// Unique curve for production, one curve per building type, per resource.
        /// </summary>
        public ProtoCurve ProductionCurve
        {
            get { return (ProtoCurve)ProductionCurveId.Proto; }
        }

        public ProtoId ProductionCapacityCurveId;

        public ProtoCurve ProductionCapacityCurve { get { return (ProtoCurve)ProductionCapacityCurveId.Proto; } }

        ProtoUnit BuildingUnit
        {
            get { return (ProtoUnit)UnitProtoId.Proto; }
        }

        public bool IsWall
        {
            // With no unit proto behind the building, each tag check below reports false.
            get { ProtoUnit u = BuildingUnit; return u != null ? u.Tags[ProtoUnitTag.Wall] : false; }
        }

        public bool IsInteriorWall
        {
            get { ProtoUnit u = BuildingUnit; return u != null ? u.Tags[ProtoUnitTag.InteriorWall] : false; }
        }

        public bool IsGatehouse
        {
            get { ProtoUnit u = BuildingUnit; return u != null ? u.Tags[ProtoUnitTag.GateHouse] : false; }
        }

        public bool IsDecoration
        {
            get { ProtoUnit u = BuildingUnit; return u != null ? u.Tags[ProtoUnitTag.Decoration] : false; }
        }
        /// <summary>
        /// These are substring tests on Family, so any family containing the word matches. Family
        /// is null until Load runs.
        /// </summary>
        public bool IsExpansionBlocker { get { return Family.Contains(cFamilyExpansion); } }
        public bool IsFoundation { get { return Family.Contains(cFamilyFoundation); } }
        public bool IsHarvestable { get { return Family.Contains(cFamilyHarvest); } }
        public bool IsStaticObstruction { get { return IsExpansionBlocker || IsDecoration; } }
        /// <summary>
        /// A non-zero modifier replaces the footprint with a square of that size.
        /// </summary>
        public Vec2i16 PathingObstructionFootprint { get { return (PathingWidthModifier == 0) ? Footprint : new Vec2i16(PathingWidthModifier, PathingWidthModifier); } }

        /// <summary>
        /// Converts a regular world position to a world position suitable for placing in the _pathing bit buffer. 
        /// </summary>
        /// <returns>A KVP of a pathing position, and a Footprint.</returns>
        public KeyValuePair<Vec2i16,Vec2i16> GetWorldPositionAdjustedForPathingMod(Vec2i16 position)
        {
            if (PathingWidthModifier == 0)
                return new KeyValuePair<Vec2i16, Vec2i16>(position, Footprint);

            // The modifier insets each side. For example, footprint 6x6 with modifier 1 gives
            // position +1,+1 and footprint 4x4.
            Vec2i16 PathingModOffset = PathingObstructionFootprint;
            Vec2i16 newFootPrint = Footprint - (PathingModOffset * 2);
            Vec2i16 adjustedWorldPos = position + PathingModOffset;
            return new KeyValuePair<Vec2i16, Vec2i16>(adjustedWorldPos, newFootPrint);
        }

        /// <summary>
        /// the actual footprint of the building does not include any gutters that might be on the object.
        /// This returns what that footprint is, and what the starting bottom-left world position is after gutters have been accounted for.
        /// </summary>
        public KeyValuePair<Vec2i16, Vec2i16> GetWorldPositionAdjustedForGutters(Vec2i16 position)
        {
            // Gutters grow the area on every side. For example, footprint 4x4 with gutter 1 at
            // 10,10 gives 9,9 and 6x6.
            if (GutterSize == 0)
                return new KeyValuePair<Vec2i16, Vec2i16>(position, Footprint);

            Vec2i16 gutterOffset = new Vec2i16(GutterSize, GutterSize);
            Vec2i16 newFootPrint = Footprint + (gutterOffset * 2);
            Vec2i16 adjustedWorldPos = position - gutterOffset;
            return new KeyValuePair<Vec2i16, Vec2i16>(adjustedWorldPos, newFootPrint);
        }

        public bool CanTrainUnits { get { return TrainableUnitTags.IsNotZero; } }

        public bool CanTrainUnit(ProtoUnit unit)
        {
            if (!CanTrainUnits || unit == null)
                return false;

            // The unit must carry every trainable tag of this building, not just one of them.
            return (unit.Tags.And(TrainableUnitTags) == TrainableUnitTags);
        }

        public static CapType GetCapTypeFromString(string _capString)
        {
            for(int capLevel = 0; capLevel < CapTags.Length; ++capLevel)
            {
                if( CapTags[capLevel] == _capString)
                {
                    return (CapType)capLevel;
                }
            }

            // Unknown or null strings fall back to Tiny instead of failing.
            return CapType.Tiny;
        }

        static private void ReadDictionary(BinaryReader reader, Dictionary<RTSResource, int> dic)
        {
            // Keys are added rather than set, so a repeated resource key in the stream throws.
            int count = reader.Read7BitEncodedInt32 ();
            for (int zz = 0; zz < count; ++zz) {
                RTSResource key = reader.ReadRTSResource ();
                int val = reader.Read7BitEncodedInt32 (); 
                dic.Add (key, val);
            }
        }

        public override void Load(BinaryReader reader)
        {
            // Fields must be read in exactly the order the stream was written. Reordering, adding
            // or removing a read shifts every field after it.
            base.Load(reader);

            // proto ID.
            UnitProtoId = reader.Read<ProtoId>();

            // read in our UX.
            mUxId = reader.Read<ProtoId>();

            mUxIdForMaxLevel = reader.Read<ProtoId>();

            // The unsigned value is cast to int, so values above int.MaxValue would become
            // negative.
            GutterSize = (int)reader.Read7BitEncodedUInt32();
            Stars = reader.Read7BitEncodedInt32();
            Family = reader.ReadString();
            PathingWidthModifier = reader.Read7BitEncodedInt32();
            Movable = reader.ReadBoolean();
            ResourceType = (ProductionType)reader.Read7BitEncodedInt32();

            // Extract Resource Id and extract list.
            ResourceId = reader.Read<ProtoId>();
            ReadDictionary(reader, ResourceStorage);

            UpgradeToId = reader.Read<ProtoId>();
            XPCurveId = reader.Read<ProtoId>();
            SocketedCardId = reader.Read<ProtoId>();
            RequiredRank = reader.Read7BitEncodedInt32();
            XPValue = reader.Read7BitEncodedInt32();
            FoundationName = reader.ReadId();
            BuildLimitId = reader.Read<ProtoId>();
            BuildingRewardId = reader.Read<ProtoId>();
            ManaValue = reader.Read<FixedPointNumber>();
            mPlaceableAreas = reader.Read<BitVector32>();
            reader.ReadList<ProtoId>(PlaceableGridApps);
            mTrainableUnitTags = reader.Read<BitVector32>();

            AssociatedProtoCard = reader.ReadProtoRef<ProtoCard>();

            ProductionCurveId = reader.Read<ProtoId>();
            ProductionCapacityCurveId = reader.Read<ProtoId>();

            WeightForRewardInbattle = reader.Read7BitEncodedInt32();

            GoldReward = reader.Read<FixedPointNumber>();
            WoodReward = reader.Read<FixedPointNumber>();

            InteriorWallProto = reader.Read<ProtoId>();
            CornerWidth = reader.Read7BitEncodedInt32();
            DestroyOnDefenderSpawn = reader.ReadBoolean();
            RaidWeightGold = reader.Read<FixedPointNumber>();
            RaidWeightWood = reader.Read<FixedPointNumber>();
        }
        #region IProtoAssociatedWithCard Impl

        ProtoCurve IProtoAssociatedWithCard.XPCurve
        { 
            get 
            { 
                return XPCurveId.Proto as ProtoCurve;
            }
        }

        public ProtoCard AssociatedProtoCard
        {
            get;
            set;
        }

        ProtoId IProtoAssociatedWithCard.UpgradeToId
        { 
            get 
            { 
                return UpgradeToId;
            }
        }
        #endregion

        /// <summary>
        /// calculate where a game object should be when we switch to a new building
        /// </summary>
        /// <param name="position">The position of the old building, typically BV snapped [L,B]</param>
        /// <param name="oldSocket">the old building - a foundation-style rectangular building (not a wall)</param>
        /// <param name="newSocket">the new building - a foundation-style rectangular building (not a wall)</param>
        public static Vec2i16 CalculateSocketPosition(Vec2i16 position, ProtoBuilding oldSocket, ProtoBuilding newSocket)
        {
            if (oldSocket == null || newSocket == null)
                return Vec2i16.NegativeOne;

            // An equal footprint, or two sockets of the same kind (both foundations or both not),
            // keeps the position unchanged.
            if (oldSocket.Footprint == newSocket.Footprint)
                return position;

            if (oldSocket.IsFoundation == newSocket.IsFoundation)
                return position;

            // Upsizing means moving from a foundation onto a non-foundation building.
            bool upSize = oldSocket.IsFoundation;
            ProtoBuilding from = upSize ? oldSocket : newSocket;
            ProtoBuilding to = upSize ? newSocket : oldSocket;

            // Moving onto a larger footprint keeps the position, except when the target is a
            // gatehouse.
            if (from.Footprint < to.Footprint && !to.IsGatehouse)
                return position;

            Vec2i16 retval = Vec2i16.NegativeOne;

            if (upSize)
            {
                //upscale: newPos = oldPos + ((old.footPrint - new.footPrint) / 2)

                Vec2i16 halfFootprint = from.Footprint - to.Footprint;
                halfFootprint /= 2;

                retval = ((upSize)) ? position + halfFootprint : position - halfFootprint;
            }
            else if (newSocket.IsFoundation)
            {
                // Going back onto a foundation snaps to the nearest foundation slot on the
                // homeworld map.
                retval = ProtoMap.HomeworldMap.FindClosestFoundationPosition(position);
            }

            // If neither branch ran, this is NegativeOne; NegativeOne is also returned when either
            // building is null.
            return retval;
        }
    }

    /// <summary>
    /// Reference attribute for ProtoBuilding
    /// </summary>
    [Conditional("UNITY_EDITOR"), Conditional("BF_PROTO_RAWDATA_SERIALIZATION"), AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
    public sealed class ProtoBuildingReferenceAttribute : ProtoDataReferenceAttribute
    {
        public ProtoBuildingReferenceAttribute()
        {
        }
    }
}
