/*
 * Holds a building's presentation settings, such as effect names, prefab names and ground-marking
 * flags, filled from a binary stream. Load reads the base placeable UX data first and then each
 * field in a fixed order that must match the order the stream was written in.
 */
using System;
using System.Diagnostics;
using System.IO;
using EVVONEX.Core;
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    [ProtoDataCategoryName("building_ux")]
    public sealed class ProtoBuildingUx : ProtoPlaceableUx
    {
        public string DestructionFx = string.Empty;
        public string ScaffoldPrefab = string.Empty;
        public string MeleeDamageFx = string.Empty;
        public bool DirtFootprint;
        public bool DirtRoad;
        public bool RotateTurret;
        public int VoidFootprint;
        public string WallPrefab = string.Empty;
        public string WallPostPrefab = string.Empty;
        public string WallCenterPrefab = string.Empty;

        /// <summary>
        /// Each read consumes the next bytes in turn, so moving or dropping one read shifts every
        /// field read after it.
        /// </summary>
        public override void Load(BinaryReader reader)
        {
            base.Load(reader);
            DestructionFx = reader.ReadStringOrEmpty();
            ScaffoldPrefab = reader.ReadStringOrEmpty();
            MeleeDamageFx = reader.ReadStringOrEmpty();
            DirtFootprint = reader.ReadBoolean();
            DirtRoad = reader.ReadBoolean();
            RotateTurret = reader.ReadBoolean();
            VoidFootprint = reader.ReadPositiveInt32();
            WallPrefab = reader.ReadStringOrEmpty();
            WallPostPrefab = reader.ReadStringOrEmpty();
            WallCenterPrefab = reader.ReadStringOrEmpty();
        }
    }

    /// <summary>
    /// Reference attribute for ProtoBuildingUx
    /// </summary>
    [Conditional("UNITY_EDITOR"), Conditional("BF_PROTO_RAWDATA_SERIALIZATION"), AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
    public sealed class ProtoBuildingUxReferenceAttribute : ProtoDataReferenceAttribute
    {
        /// <summary>
        /// Because of the Conditional attributes, uses of this attribute are only kept in code
        /// built with UNITY_EDITOR or BF_PROTO_RAWDATA_SERIALIZATION defined.
        /// </summary>
        public ProtoBuildingUxReferenceAttribute()
        {
        }
    }
}
