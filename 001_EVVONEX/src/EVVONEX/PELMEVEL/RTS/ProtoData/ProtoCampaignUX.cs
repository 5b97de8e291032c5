/*
 * Holds a campaign's display text, colour names, image and icon names and the map-name position,
 * read from a binary stream after the base proto data.
 */
using System;
using System.Diagnostics;
using System.IO;
using EVVONEX.Core;
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    [ProtoDataCategoryName("campaign_ux")]
    public sealed class ProtoCampaignUX : ProtoBase
    {
        public string FriendlyName;
        public string FriendlyDescription;
        public string DifficultyLevel;
        public string ScrollColor;
        public string PipColor;
        public FVector3 MapNamePosition;
        public string MapImage;
        public string IconName;

        /// <summary>
        /// The read order differs from the field order: MapImage and IconName are read as ids
        /// before MapNamePosition, which comes last, and the stream must follow this order.
        /// </summary>
        public override void Load(BinaryReader reader) {
            base.Load(reader);
            FriendlyName = reader.ReadString();
            FriendlyDescription = reader.ReadString();
            DifficultyLevel = reader.ReadString();
            ScrollColor = reader.ReadString();
            PipColor = reader.ReadString();
            MapImage = reader.ReadId();
            IconName = reader.ReadId();
            MapNamePosition = reader.Read<FVector3>();
        }
    }

    /// <summary>
    /// Reference attribute for ProtoCampaignUX
    /// </summary>
    [Conditional("UNITY_EDITOR"), Conditional("BF_PROTO_RAWDATA_SERIALIZATION"), AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
    public sealed class ProtoCampaignUXReferenceAttribute : ProtoDataReferenceAttribute
    {
        public ProtoCampaignUXReferenceAttribute()
        {
        }
    }
}
