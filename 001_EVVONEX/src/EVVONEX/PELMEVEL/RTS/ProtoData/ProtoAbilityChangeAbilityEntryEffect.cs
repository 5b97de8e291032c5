/*
 * Names an ability to add or remove, streams that ID and the operation after the base data, and
 * builds a ChangeAbilityEntryEffect for the owning ability.
 */
using EVVONEX.Core.Math;
using System.IO;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
	public sealed class ProtoAbilityChangeAbilityEntryEffect : ProtoAbilityEffect
	{
		public ChangeOperation Operation;
		public ProtoId AbilityId = ProtoId.Null;

		public enum ChangeOperation
		{
			Add,
			Remove,
		}

		/// <summary>
		/// This is a direct cast, so a referenced proto that is not a ProtoAbility throws
		/// InvalidCastException instead of yielding null.
		/// </summary>
		public ProtoAbility Ability { get { return (ProtoAbility)AbilityId.Proto; } }
		
		public override void Save(BinaryWriter writer)
		{
			base.Save(writer);
			writer.Write(AbilityId);
			writer.Write7BitEncodedUInt32((uint)Operation);
		}

		public override void Load(BinaryReader reader)
		{
			base.Load(reader);
			AbilityId = reader.Read<ProtoId>();
			Operation = (ChangeOperation)reader.Read7BitEncodedUInt32();
		}

		public override RTSBaseEffect CreateRuntimeEffect(RTSAbility owner)
		{
			return new ChangeAbilityEntryEffect(owner, this);
		}
	}
}
