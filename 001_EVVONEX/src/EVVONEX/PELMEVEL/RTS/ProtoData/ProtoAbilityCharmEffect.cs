/*
 * Carries a unit tag mask, streamed after the base effect data, for the RTSCharmEffect that
 * CreateRuntimeEffect builds for the owning ability.
 */
using EVVONEX.Core.Collections;
using System.IO;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
	public sealed class ProtoAbilityCharmEffect : ProtoAbilityEffect
	{
		public BitVector32 UnitTags;

		public override void Save(BinaryWriter writer)
		{
			base.Save(writer);
			writer.Write(UnitTags);
		}

		public override void Load(BinaryReader reader)
		{
			base.Load(reader);
			UnitTags = reader.Read<BitVector32>();
		}

		public override RTSBaseEffect CreateRuntimeEffect(RTSAbility owner)
		{
			return new RTSCharmEffect(owner, this);
		}
	}
}
