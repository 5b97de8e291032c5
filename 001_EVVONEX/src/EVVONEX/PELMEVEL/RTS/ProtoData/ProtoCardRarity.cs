/*
 * Defines a card rarity tier: display strings, a flag for playing effects, and fixed-point sell
 * value and fusion cost.
 */
using System;
using System.IO;
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS.ProtoData {
	[ProtoDataCategoryName("card_rarity")]
	public sealed class ProtoCardRarity : ProtoBase {
		public string RarityName = String.Empty;
		public string Code = "XX";
		public string BadgeIcon = String.Empty;
		public string Badge3D = String.Empty;
		public string CelebrationText = String.Empty;
		public bool PlayFX;
		public FixedPointNumber SellValue = FixedPointNumber.Zero;
		public FixedPointNumber FusionCost = FixedPointNumber.Zero;

		/// <summary>
		/// Reads each field in declaration order, which must match the binary layout; the initial
		/// values only last until Load replaces them.
		/// </summary>
		public override void Load(BinaryReader reader) {
			base.Load(reader);
			RarityName = reader.ReadString();
			Code = reader.ReadString();
			BadgeIcon = reader.ReadString();
			Badge3D = reader.ReadString();
			CelebrationText = reader.ReadString();
			PlayFX = reader.ReadBoolean();
			SellValue = reader.Read<FixedPointNumber>();
			FusionCost = reader.Read<FixedPointNumber>();
		}
	}
}
