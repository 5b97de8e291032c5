using System;
using System.IO;
using EVVONEX.Core.Collections;

namespace EVVONEX.PELMEVEL.RTS.ProtoData {
	/// <summary>
	/// A map grid zone app. This object is used by <see cref="EVVONEX.PELMEVEL.RTS.ProtoData.ProtoGridZone"/>
	/// objects to indicate what effects a zone has, and whether a unit
	/// in question is allowed to exist or path there.
	/// </summary>
	[ProtoDataCategoryName("grid_zone_apps")]
	public sealed class ProtoGridZoneApp : ProtoBase {

		////////////////////////////////////////////////////////////////////////
		// ProtoGridZoneApp methods
		////////////////////////////////////////////////////////////////////////

		#region ProtoGridZoneApp methods

		public ProtoGridZoneApp() {
		}

		// Headers for zone apps
		private const string cUnbuildableAppName = "unbuildable_grid_app";
		private const string cDeployableAppName = "deployable_grid_app";
		private const string cLandAppName = "land_grid_app";
		private const string cWaterAppName = "water_grid_app";
		private const string cWaterDocksAppName = "water_docks_grid_app";

		// Filters

		/// <summary>
		/// Gets or sets the unit filter that this app acts upon, if any.
		/// </summary>
		/// <value>The unit filter.</value>
		public GridZoneUnitFilter UnitFilter;

		/// <summary>
		/// Gets or sets the pathing filter that this app acts upon, if any.
		/// </summary>
		/// <value>The pathing filter.</value>
		public GridZonePathableAreaFilter PathingFilter;

		/// <summary>
		/// Gets or sets the type of the app, from unbuildable to extension apps.
		/// </summary>
		/// <value>The type of the app.</value>
		public GridZoneAppType AppType;

		/// <summary>
		/// Gets or sets the app data, which varies by <see cref="AppType"/>.
		/// </summary>
		/// <value>The app data.</value>
		public GridZoneAppData AppData;

		/// <summary>
		/// Each of these looks the app up by name in the loaded data on every call. The result is
		/// not cached.
		/// </summary>
		public static ProtoGridZoneApp UnbuildableApp {
			get { return RTSData.LoadedData.GetProtoObject<ProtoGridZoneApp>(cUnbuildableAppName); }
		}

		public static ProtoGridZoneApp DeployableApp {
			get { return RTSData.LoadedData.GetProtoObject<ProtoGridZoneApp>(cDeployableAppName); }
		}

		public static ProtoGridZoneApp LandApp {
			get { return RTSData.LoadedData.GetProtoObject<ProtoGridZoneApp>(cLandAppName); }
		}

		public static ProtoGridZoneApp WaterApp {
			get { return RTSData.LoadedData.GetProtoObject<ProtoGridZoneApp>(cWaterAppName); }
		}

		public static ProtoGridZoneApp WaterDocksApp {
			get { return RTSData.LoadedData.GetProtoObject<ProtoGridZoneApp>(cWaterDocksAppName); }
		}

		// Helper properties to test for singular app definitions.

		[Obsolete("Unused")]
		public bool IsUnbuidlableApp {
			get { return AppType == GridZoneAppType.Buildable && UnitFilter.FilterMask == GridZoneUnitFilterMask.Inclusive && UnitFilter.UnitListId.IsNull; }
		}
		
		#endregion

		#region ProtoData overrides

		/// <summary>
		/// Field order must match the stream: the unit filter, then the pathing filter, then the
		/// type byte, then data that depends on the type.
		/// </summary>
		public override void Load(BinaryReader reader) {
			base.Load(reader);

			UnitFilter = reader.Read<GridZoneUnitFilter>();
			PathingFilter = reader.Read<GridZonePathableAreaFilter>();

			AppType = (GridZoneAppType)reader.ReadByte();
			AppData.Load(reader, AppType);
		}

		#endregion

		#region Utility methods

		/// <summary>
		/// A null id is accepted here before the filter sees it. The filter also accepts null ids.
		/// </summary>
		public bool AcceptsUnit(ProtoId protoUnitId) {
			if (protoUnitId.IsNull) {
				// we can always respond to an unknown unit
				return true;
			}
			return UnitFilter.AcceptsUnit(protoUnitId);
        }

		/// <summary>
		/// Goes straight to the pathing filter. Unlike AllowsUnitToPath, it has no null behavior
		/// check.
		/// </summary>
		public bool HasCompatibleAreas(BitVector32 pathAreas) {
			return PathingFilter.HasCompatibleAreas(pathAreas);
        }
		
		public bool AllowsUnitToPath(ProtoUnitBehavior behavior) {
			if (behavior == null) {
				return false;
			}

			return PathingFilter.AllowsUnitToPath(behavior);
        }
		#endregion
	}
}
