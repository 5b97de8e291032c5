using System.IO;
using EVVONEX.Core.Collections;

namespace EVVONEX.PELMEVEL.RTS.ProtoData {
	/// <summary>
	/// A GridZone extended unit filter. This can be used to filter by units,
	/// or kinds of units for positioning. The filter mask is used to determine
	/// how units are allowed to be positioned, and the linked ProtoUnitList is
	/// the unit kind database to use for filtering.
	/// </summary>
	public struct GridZoneUnitFilter : IStreamSerializable {

		#region Headers

		private const string cHeaderFilterMask = "filter_mask";
		public const string cHeaderUnitListName = "unit_list_name";

		#endregion

		public GridZoneUnitFilterMask FilterMask;
		public ProtoId UnitListId;

		public bool IsUnused {
			get { return FilterMask == GridZoneUnitFilterMask.Off; }
		}

		public ProtoUnitList UnitList {
			get { return (ProtoUnitList)UnitListId.Proto; }
		}

		/// <summary>
		/// Exclusive always reads UnitList. Inclusive reads it only when an id is set, because a
		/// null list simply matches nothing.
		/// </summary>
		internal bool ExpectsUnitList {
			get {
				return FilterMask == GridZoneUnitFilterMask.Exclusive ||
					(FilterMask == GridZoneUnitFilterMask.Inclusive && UnitListId.IsNotNull);
			}
		}

		/// <summary>
		/// Save writes nothing, while Load reads a mask byte and then a ProtoId.
		/// </summary>
		public void Save(BinaryWriter writer) {}
		public void Load(BinaryReader reader) {
			FilterMask = (GridZoneUnitFilterMask)reader.ReadByte();
			UnitListId = reader.Read<ProtoId>();
		}

		public bool AcceptsUnit(ProtoId protoUnitId) {
			if (protoUnitId.IsNull) {
				// this filter can respond to any kind of unit,
				// but cannot filer an unspecified unit.
				return true;
			}

			switch (FilterMask) {
			case GridZoneUnitFilterMask.Inclusive:
				// Inclusive with no unit list accepts no unit.
				return (UnitList != null ? UnitList.ContainsUnit(protoUnitId) : false);
			
			case GridZoneUnitFilterMask.Exclusive:
				// Exclusive reads UnitList with no null check, so an Exclusive filter needs a
				// valid UnitListId.
				return !UnitList.ContainsUnit(protoUnitId);

			default:
				return true;
			}
		}
	}

	/// <summary>
	/// A GridZone extended pathable area filter. This can be used to filter by
	/// flags in a ProtoUnitBehavior that indicates whether or not a unit can path on
	/// the pathable areas that the map provides.
	/// </summary>
	public struct GridZonePathableAreaFilter : IStreamSerializable {

		#region Headers
		
		private const string cHeaderFilterMask = "filtered_paths_mask";
		private const string cHeaderFilterPaths = "filtered_paths";
		
		#endregion

		public GridZonePathableAreaFilterMask FilterMask;
		private BitVector32 mPathAreas;

		public BitVector32 PathAreas {
			get { return mPathAreas; }
		}

		public bool IsUnused {
			get { return FilterMask == GridZonePathableAreaFilterMask.Off; }
		}
		
		public void Save(BinaryWriter writer) {}
		public void Load(BinaryReader reader) {
			FilterMask = (GridZonePathableAreaFilterMask)reader.ReadByte();
			mPathAreas = reader.Read<BitVector32>();
		}

		/// <summary>
		/// Allow passes when the unit's areas share at least one bit with the filter. Restrict
		/// passes only when no bit is shared. Any other mask, Off included, returns false.
		/// </summary>
		public bool HasCompatibleAreas(BitVector32 pathAreas) {
			bool requiredXOrZero = true;
			
			// Perform a bitmask comparison on the incoming unit flags
			// with this filter.
			bool hasSharedAreas = pathAreas.And(mPathAreas).IsNotZero;
						
			switch (FilterMask) {
			case GridZonePathableAreaFilterMask.Allow:
				return (hasSharedAreas == requiredXOrZero);
				
			case GridZonePathableAreaFilterMask.Restrict:
				return !hasSharedAreas;

			default:
				return false;
			}
		}
		
		public bool AllowsUnitToPath(ProtoUnitBehavior behavior) {
			// A mask value of zero, with no named enum member, refuses pathing before any bit
			// test.
			if (behavior == null || FilterMask == 0) {
				return false;
			}
			
			return HasCompatibleAreas(behavior.PathableAreas);
		}
	}

	public struct GridZoneAppData {

		#region Instances

		public AreaOfEffectData AreaOfEffect;

		#endregion

		public void Save(BinaryWriter writer, GridZoneAppType appType) {}
		/// <summary>
		/// Only AreaOfEffect apps carry data in the stream. For any other type nothing is read, and
		/// AreaOfEffect stays null.
		/// </summary>
		public void Load(BinaryReader reader, GridZoneAppType appType) {
			if (appType != GridZoneAppType.AreaOfEffect) {
				// This is not an area of effect app, ignore it.
				return;
			}

			AreaOfEffect = new AreaOfEffectData();
			AreaOfEffect.Load(reader);
		}

		public sealed class AreaOfEffectData {
			
			public const string cHeaderTechName = "aoe.tech_name";
			private const string cHeaderIsBuff = "aoe.is_buff";
			
			public string TechName;
			public bool IsBuff;
			
			public bool IsDebuff {
				get { return !IsBuff; }
			}
			
			public void Load(BinaryReader reader) {
				TechName = reader.ReadId();
				IsBuff = reader.ReadBoolean();
			}
		}
	}
}
