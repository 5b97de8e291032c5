/*
 * Reads an economic boost record from a binary stream: a duration, a list of resources parsed from
 * one ';'-separated string, an amount and a linked card. Through the card interface it reports no
 * XP curve and a null upgrade id.
 */
using System;
using System.IO;
using System.Collections.Generic;
using EVVONEX.Core;
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    [ProtoDataCategoryName("economic_boost")]
    public class ProtoEconomicBoost : ProtoBase, IProtoAssociatedWithCard
    {
        public FixedPointNumber Duration;
        public List<RTSResource> ResourcesToAffect = new List<RTSResource>();
        public FixedPointNumber Amount;

        /// <summary>
        /// Keeps the resource text exactly as read, before it is split into ResourcesToAffect.
        /// </summary>
        string mResourcesRawString = string.Empty;

        public ProtoEconomicBoost() { }

        public override void Load(BinaryReader reader)
        {
            base.Load(reader);

            Duration = reader.Read<FixedPointNumber>();

            mResourcesRawString = reader.ReadString();
            string[] tokens = mResourcesRawString.Split(';');
            for (int i = 0; i < tokens.Length; i++)
            {
                // Seeded with cMaxResources, and whatever the parse call leaves here is added.
                // Every token therefore yields one entry, and an empty string still splits into
                // one token, so "a;b" gives two entries and "" gives one.
                RTSResource rtsResource = RTSResource.cMaxResources;
                tokens[i].TryParseEnumOpt<RTSResource>(ref rtsResource, true);
                ResourcesToAffect.Add(rtsResource);
            }
            Amount = reader.Read<FixedPointNumber>();

            AssociatedProtoCard = reader.ReadProtoRef<ProtoCard>();
        }

        public ProtoCard AssociatedProtoCard { get; set; }

        ProtoCurve IProtoAssociatedWithCard.XPCurve { get { return null; } }
        ProtoId IProtoAssociatedWithCard.UpgradeToId { get { return ProtoId.Null; } }

    }

    /// <summary>
    /// Because of the Conditional attributes, a use of this marker is kept only in builds that
    /// define UNITY_EDITOR or BF_PROTO_RAWDATA_SERIALIZATION.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    [System.Diagnostics.Conditional("BF_PROTO_RAWDATA_SERIALIZATION")]
    public sealed class ProtoBoostReferenceAttribute : ProtoDataReferenceAttribute { }


}
