/*
 * Two effect prototypes with no data of their own: Save and Load only pass through to the base
 * class, and CreateRuntimeEffect builds the matching runtime effect bound to the owning ability.
 */
using System.IO;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
	public sealed class ProtoAbilityAddManaEffect : ProtoAbilityEffect
	{
		public override void Save(BinaryWriter writer)
		{
			base.Save(writer);
		}

		public override void Load(BinaryReader reader)
		{
			base.Load(reader);
		}

		public override RTSBaseEffect CreateRuntimeEffect(RTSAbility owner)
		{
			return new AddManaEffect(owner, this);
		}
	}

	public sealed class ProtoAbilityAddTimeEffect : ProtoAbilityEffect
	{
		public override void Save(BinaryWriter writer)
		{
			base.Save(writer);
		}

		public override void Load(BinaryReader reader)
		{
			base.Load(reader);
		}

		public override RTSBaseEffect CreateRuntimeEffect(RTSAbility owner)
		{
			return new AddTimeEffect(owner, this);
		}
	}
}
