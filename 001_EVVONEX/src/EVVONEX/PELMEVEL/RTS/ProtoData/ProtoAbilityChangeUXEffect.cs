/*
 * Carries a UX proto ID and a unit tag mask, streamed after the base effect data in the same order
 * by Save and Load, for the ChangeUXEffect built at run time.
 */
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using System.IO;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
	public sealed class ProtoAbilityChangeUXEffect : ProtoAbilityEffect
	{
		public ProtoId UxId = ProtoId.Null;
		public BitVector32 UnitTags;

		public override void Save(BinaryWriter writer)
		{
			base.Save(writer);
			writer.Write(UxId);
			writer.Write(UnitTags);
		}

		public override void Load(BinaryReader reader)
		{
			base.Load(reader);
			UxId = reader.Read<ProtoId>();
			UnitTags = reader.Read<BitVector32>();
		}

		public override RTSBaseEffect CreateRuntimeEffect(RTSAbility owner)
		{
			return new ChangeUXEffect(owner, this);
		}
	}
}
