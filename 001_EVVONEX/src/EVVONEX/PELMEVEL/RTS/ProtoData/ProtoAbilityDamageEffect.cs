/*
 * Holds the hit settings of a damage effect, streamed after the base data in matching order, and
 * creates RTSDamageUnitEffect at run time; GetDamage also serves ProtoAbility's damage queries.
 */
using EVVONEX.Core.Math;
using System.IO;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
	public sealed class ProtoAbilityDamageEffect : ProtoAbilityEffect
	{
		public bool DamageFalloff;
		public FixedPointNumber ConeDotProduct = FixedPointNumber.NegativeOne;
		public int NumHits = 1;
		public FixedPointNumber HitDelay = FixedPointNumber.Zero;

		public override void Save(BinaryWriter writer)
		{
			base.Save(writer);
			writer.Write(DamageFalloff);
			writer.Write(ConeDotProduct);
			writer.Write7BitEncodedInt32(NumHits);
			writer.Write(HitDelay);
		}

		public override void Load(BinaryReader reader)
		{
			base.Load(reader);
			DamageFalloff = reader.ReadBoolean();
			ConeDotProduct = reader.Read<FixedPointNumber>();
			NumHits = reader.Read7BitEncodedInt32();
			HitDelay = reader.Read<FixedPointNumber>();
		}

		public override RTSBaseEffect CreateRuntimeEffect(RTSAbility owner)
		{
			return new RTSDamageUnitEffect(owner, this);
		}
		
		/// <summary>
		/// Stored damage comes back unchanged unless it is zero and card values are given. In that
		/// case the unit's default work output takes precedence over the card's Damage. With
		/// cardCachedValues null, zero stays zero.
		/// </summary>
		public static FixedPointNumber GetDamage(FixedPointNumber damage, TeamCardCachedValues cardCachedValues)
		{
			// NOTE: zero in the data is used as a sentinel for "use the card".
			if (damage == FixedPointNumber.Zero && cardCachedValues != null)
			{
				if (cardCachedValues.UnitValues != null)
					return cardCachedValues.UnitValues.DefaultWorkOutput.Output;
				return cardCachedValues.Card.Damage;
			}
			return damage;
		}
	}
}
