/*
 * Loads a list of unit ids and answers membership queries by binary search, which assumes the
 * loaded list is sorted.
 */
using System.Collections.Generic;
using System.IO;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
	[ProtoDataCategoryName("unit_lists")]
	public sealed class ProtoUnitList : ProtoBase
	{
		public ProtoUnitList()
		{
			UnitIds = new List<ProtoId>();
		}
		
		public List<ProtoId> UnitIds { get; private set; }

		public bool ContainsUnit(ProtoId queriedUnitId)
		{
			// A non-negative index means the id was found; a negative result is the complement of
			// its insertion point.
			return UnitIds.BinarySearch(queriedUnitId) >= 0;
		}

		public override void Load(BinaryReader reader)
		{
			base.Load(reader);
			UnitIds = reader.ReadList<ProtoId>();
		}
	}
}
