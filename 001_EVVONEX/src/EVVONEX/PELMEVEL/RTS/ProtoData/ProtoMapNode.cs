/*
 * Defines the prototype for a map node the player can attack, read from a binary stream. It also
 * defines an attribute that marks fields or properties referring to such nodes. Load fills the
 * three ids, god name, visibility and rank in a fixed order, and the id properties then expose
 * them read-only.
 */
using System;
using System.Diagnostics;
using System.IO;
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// Represents a node on the map that can be attacked by player.
    /// </summary>

    [ProtoDataCategoryName("map_nodes")]
    public class ProtoMapNode : ProtoBase
    {
        private ProtoId mUxId;
        private ProtoId mRewardId;
        private ProtoId mProtoCampaignId;

        public string god;
        public bool visible;

        public FixedPointNumber PlayerRank;

        public ProtoMapNode() : base() { }

        public ProtoId UxId
        {
            get { return mUxId; }
        }

        public ProtoId RewardId
        {
            get { return mRewardId; }
        }

        public ProtoId CampaignId
        {
            get { return mProtoCampaignId; }
        }

        public bool IsPvp
        {
            // A node with no campaign id counts as PvP, and a node whose campaign id is set does
            // not.
            get { return mProtoCampaignId.IsNull; }
        }

        public override void Load(BinaryReader reader)
        {
            // The base fields come first in the stream, so base.Load must run before the node's
            // own reads, and the order of reads below must match the writer exactly.
            base.Load(reader);
            mUxId = reader.Read<ProtoId>();
            mRewardId = reader.Read<ProtoId>();
            this.god = reader.ReadString();
            mProtoCampaignId = reader.Read<ProtoId>();
            this.visible = reader.ReadBoolean();
            this.PlayerRank = FixedPointNumber.Create(reader.Read7BitEncodedInt32());
        }
    }

    #region Reference
#pragma warning disable 0649

	/// <summary>
	/// Because of the two Conditional attributes, uses of this attribute are kept in compiled
	/// metadata only when UNITY_EDITOR or BF_PROTO_RAWDATA_SERIALIZATION is defined.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
    [Conditional("UNITY_EDITOR")]
    [Conditional("BF_PROTO_RAWDATA_SERIALIZATION")]
    public sealed class ProtoMapNodeReferenceAttribute : ProtoDataReferenceAttribute
    {
        public ProtoMapNodeReferenceAttribute()
        {
        }
    }

#pragma warning restore 0649
    #endregion
}
