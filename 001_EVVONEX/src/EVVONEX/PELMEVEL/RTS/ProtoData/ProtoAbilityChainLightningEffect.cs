/*
 * Holds the settings of a chain lightning effect, which Save and Load stream in the same field
 * order after the base effect data, and hands them to RTSChainLightningEffect when the ability
 * builds its runtime effect.
 */
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using System.IO;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
	public sealed class ProtoAbilityChainLightningEffect : ProtoAbilityEffect
	{
		public FixedPointNumber Delay;
		public FixedPointNumber ChainDistance;
		public FixedPointNumber ChainModify;
		public BitVector32 UnitTags;
		public FixedPointNumber ChainProjectileSpeed;
		/// <summary>
		/// Defaults to cUnlimitedChainLength (-1); the none-or-positive encoding in Save and Load
		/// lets that value round-trip.
		/// </summary>
		public int ChainLimit = cUnlimitedChainLength;
		public ChainModeType ChainMode;
		public bool ChainModifyIsAppliedOnFirstHit;

		public const int cUnlimitedChainLength = -1;

		public enum ChainModeType
		{
			Normal,
			OnUnitKilled,
		}

		public override void Save(BinaryWriter writer)
		{
			base.Save(writer);
			writer.Write(Delay);
			writer.Write(ChainDistance);
			writer.Write(ChainModify);
			writer.Write(UnitTags);
			writer.Write(ChainProjectileSpeed);

			writer.WriteNoneOrPositiveInt32(ChainLimit);
			// ChainMode is written as an unsigned 7-bit value and cast back on Load, so enum
			// members must keep their ordinals.
			writer.Write7BitEncodedUInt32((uint)ChainMode);
			writer.Write(ChainModifyIsAppliedOnFirstHit);
		}

		public override void Load(BinaryReader reader)
		{
			base.Load(reader);
			Delay = reader.Read<FixedPointNumber>();
			ChainDistance = reader.Read<FixedPointNumber>();
			ChainModify = reader.Read<FixedPointNumber>();
			UnitTags = reader.Read<BitVector32>();
			ChainProjectileSpeed = reader.Read<FixedPointNumber>();

			ChainLimit = reader.ReadNoneOrPositiveInt32();
			ChainMode = (ChainModeType)reader.Read7BitEncodedUInt32();
			ChainModifyIsAppliedOnFirstHit = reader.ReadBoolean();
		}

		public override RTSBaseEffect CreateRuntimeEffect(RTSAbility owner)
		{
			return new RTSChainLightningEffect(owner, this);
		}
	}
}
