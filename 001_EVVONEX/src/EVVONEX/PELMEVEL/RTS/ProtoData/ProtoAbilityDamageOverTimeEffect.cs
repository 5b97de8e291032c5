/*
 * Stores the damage-over-time kind, written as a positive integer after the base data and read
 * back the same way, for the DamageOverTimeUnitEffect built at run time.
 */
using System.IO;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
	public sealed class ProtoAbilityDamageOverTimeEffect : ProtoAbilityEffect
	{
		public DamageOverTimeType DotType; 
		public override void Save(BinaryWriter writer)
		{
			base.Save(writer);
			writer.WritePositiveInt32((int)DotType);
		}

		public override void Load(BinaryReader reader)
		{
			base.Load(reader);
			DotType = (DamageOverTimeType)reader.ReadPositiveInt32();
		}

		public override RTSBaseEffect CreateRuntimeEffect(RTSAbility owner)
		{
			return new DamageOverTimeUnitEffect(owner, this);
		}
	}
}
