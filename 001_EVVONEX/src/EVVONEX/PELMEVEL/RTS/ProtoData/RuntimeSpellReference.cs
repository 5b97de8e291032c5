/*
 * Pairs a spell prototype with a star level and streams both; a null spell means no reference, and
 * Null uses 0 stars while the constructor defaults to 1.
 */
using System.IO;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
	public struct RuntimeSpellReference : IStreamSerializable
	{
		public ProtoSpell Spell;
		public int		  Stars;

		public RuntimeSpellReference(ProtoSpell spell, int stars = 1)
		{
			Spell = spell;
			Stars = stars;
		}
		
		public bool IsNull { get { return Spell == null; } }
		public bool IsNotNull { get { return Spell != null; } }
		public static RuntimeSpellReference Null { get { return new RuntimeSpellReference(null, 0); } }

		public void Save(BinaryWriter writer)
		{
			writer.WriteProtoRef(Spell);
			// Stars is cast to uint for 7-bit encoding, and Load casts it back in the same order.
			writer.Write7BitEncodedUInt32((uint)Stars);
		}

		public void Load(BinaryReader reader)
		{
			reader.ReadProtoRef<ProtoSpell>(out Spell);
			Stars = (int)reader.Read7BitEncodedUInt32();
		}
	}
}
