/*
 * Holds a card's display data, meaning names, descriptions, icons, frames, tab, sort order and tag
 * ids. The data is read from binary and exposed to generic UI code through IProtoUx.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EVVONEX.Core.Math;
using EVVONEX.Core;

namespace EVVONEX.PELMEVEL.RTS.ProtoData {

	[ProtoDataCategoryName("card_ux")]
	public sealed class ProtoCardUX : ProtoBase, IProtoUx {

		public bool mHidden				= false;
		public string FriendlyName		= String.Empty;
		public string FriendlyDesc		= String.Empty;
		public string FriendlyHint		= String.Empty;
		public string Icon				= String.Empty;
		public string Type				= String.Empty;
		public string TrainingIcon		= String.Empty;
        public string PowerFrameIcon    = String.Empty;
        public string CardFrameIcon     = String.Empty;
        public string CardFrameIcon3d   = String.Empty;
		public List<ProtoId> CardTags	= new List<ProtoId>();
		public string mTab				= String.Empty;
		public int mSortOrder			= 999;
		public string mIconOdyssey		= string.Empty;

		public string FavoriteTarget = String.Empty;
		public string DamageType = String.Empty;

		/// <summary>
		/// The read order is set by the binary layout and differs from declaration order. Icon,
		/// Type and TrainingIcon use ReadId, FavoriteTarget and DamageType use ReadStringOrEmpty,
		/// and the other text fields use ReadString, so each field must keep its own reader. The
		/// default sort order of 999 is replaced here.
		/// </summary>
		public override void Load(BinaryReader reader) {
			base.Load(reader);
			FriendlyName = reader.ReadString();
			FriendlyDesc = reader.ReadString();
			FriendlyHint = reader.ReadString();
            Icon = reader.ReadId();
            Type = reader.ReadId();
            mIconOdyssey = reader.ReadString();
            TrainingIcon = reader.ReadId();
			mHidden = reader.ReadBoolean();
			mTab = reader.ReadString();
            PowerFrameIcon = reader.ReadString();
            CardFrameIcon = reader.ReadString();
            CardFrameIcon3d = reader.ReadString();
			mSortOrder = reader.Read7BitEncodedInt32();
			FavoriteTarget = reader.ReadStringOrEmpty();
			DamageType = reader.ReadStringOrEmpty();
			CardTags = reader.ReadList(CardTags);
		}

		#region IProtoUx

		/// <summary>
		/// Explicit implementations route IProtoUx's name and description to FriendlyName and
		/// FriendlyDesc, so those fields stay the single source.
		/// </summary>
		string IProtoUx.FriendlyName
		{
			get { return FriendlyName; }
		}

		string IProtoUx.FriendlyDescription
		{
			get { return FriendlyDesc; }
		}
		#endregion
	}
}
