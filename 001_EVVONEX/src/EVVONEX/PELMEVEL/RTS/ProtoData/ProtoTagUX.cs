/*
 * Holds a tag's display name and description, read as two strings after the base fields; both
 * start empty.
 */
using System.IO;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{	
	[ProtoDataCategoryName("tag_ux")]
	public sealed class ProtoTagUX : ProtoBase
	{
		public string			FriendlyName = string.Empty;
		public string			FriendlyDesc = string.Empty;

		public override void Load(BinaryReader reader)
		{
			base.Load(reader);

			FriendlyName = reader.ReadString();
			FriendlyDesc = reader.ReadString();
		}
	}
}
