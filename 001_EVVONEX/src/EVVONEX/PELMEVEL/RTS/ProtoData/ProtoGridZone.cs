using System.Collections.Generic;
using System.IO;
using EVVONEX.Core;

namespace EVVONEX.PELMEVEL.RTS.ProtoData {
	/// <summary>
	/// A map grid zone. This object is used by <see cref="EVVONEX.PELMEVEL.RTS.ProtoData.ProtoMap"/>
	/// objects to indicate which cells in a given region can have what effects, whether a unit
	/// in question is allowed to exist there.
	/// </summary>
	[ProtoDataCategoryName("grid_zones")]
	public sealed class ProtoGridZone : ProtoBase {

		#region ProtoGridZone methods

		/// <summary>
		/// An empty list means AcceptsUnit returns true and UnitCanPathHere returns false.
		/// </summary>
		public ProtoGridZone() {
			AppIds = new List<ProtoId>();
		}

		/// <summary>
		/// Gets the app ids that this zone depends on. These will be used for filtering, build app handling,
		/// and special ability interactions.
		/// </summary>
		/// <value>The apps.</value>
		public List<ProtoId> AppIds {
			get; private set;
		}

		/// <summary>
		/// The area id (zero to indicate no area id).
		/// </summary>
		public ProtoId AreaId;

		public bool AppliesToEntireGrid {
			get { return AreaId.IsNull; }
		}

		/// <summary>
		/// A null Area means the zone covers the whole grid. It does not mean the area is missing.
		/// </summary>
		public ProtoGridZoneArea Area {
			get { return AppliesToEntireGrid ? null : (ProtoGridZoneArea)AreaId.Proto; }
		}
		
		public int AppCount {
			get { return AppIds.Count; }
		}

		/// <summary>
		/// Each access casts AppIds[appIndex].Proto to an app. The loops below assume every id
		/// resolves to a ProtoGridZoneApp.
		/// </summary>
		private ProtoGridZoneApp this[int appIndex] {
			get { return (ProtoGridZoneApp)AppIds[appIndex].Proto; }
		}

		#endregion

		#region ProtoData overrides

		public override void Load(BinaryReader reader) {
			base.Load(reader);

			AreaId = reader.Read<ProtoId>();
			AppIds = reader.ReadList<ProtoId>();
		}

		#endregion

		#region Utility methods

		/// <summary>
		/// Every app must accept the unit, so a single refusal rejects it.
		/// </summary>
		public bool AcceptsUnit(ProtoId protoUnitId) {
			if (protoUnitId.IsNull) {
				// we can always respond to an unknown unit
				return true;
			}

			for (int appIndex = 0; appIndex < AppCount; appIndex++) {
				ProtoGridZoneApp app = this[appIndex];
				if (!app.AcceptsUnit(protoUnitId)) {
					return false;
				}
			}
			return true;
		}
		
		/// <summary>
		/// One app that allows the unit is enough. A null behavior, or a zone with no apps, gives
		/// false.
		/// </summary>
		public bool UnitCanPathHere(ProtoUnitBehavior behavior) {
			if (behavior != null) {
				for (int appIndex = 0; appIndex < AppCount; appIndex++) {
					ProtoGridZoneApp app = this[appIndex];
					if (app.AllowsUnitToPath(behavior)) {
						return true;
					}
				}
			}
			return false;
		}

		public bool ContainsApp(ProtoGridZoneApp queryApp) {
			if (queryApp == null) {
				BFDebug.Assert("queryApp != null");
				return false;
			}

			for (int appIndex = 0; appIndex < AppCount; appIndex++) {
				ProtoGridZoneApp app = this[appIndex];
				// Compares object references, so queryApp must be the same loaded object and not a
				// copy.
				if (app == queryApp) {
					return true;
				}
			}
			return false;
		}

		public bool ContainsAnyApp(List<ProtoId> queryApps) {
			if (queryApps == null) {
				BFDebug.Assert("queryApps != null");
				return false;
			}

			for (int appIndex = 0; appIndex < AppCount; appIndex++) {
				ProtoGridZoneApp app = this[appIndex];
				foreach (ProtoId queryId in queryApps) {
					if (app.Id == queryId)
						return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Each of these calls does a name lookup and then a scan of the apps.
		/// </summary>
		public bool ContainsLandApp {
			get { return ContainsApp(ProtoGridZoneApp.LandApp); }
		}

		public bool ContainsWaterApp {
			get { return ContainsApp(ProtoGridZoneApp.WaterApp); }
		}

		public bool ContainsWaterDocksApp {
			get { return ContainsApp(ProtoGridZoneApp.WaterDocksApp); }
		}

		public bool ContainsDeployableApp {
			get { return ContainsApp(ProtoGridZoneApp.DeployableApp); }
		}

		public bool IsDisabledZone {
			get
			{
				// A zone counts as disabled only when its single app is Disabled. If any other app
				// sits beside it, the zone is not disabled.
				if (AppCount != 1) {
					return false;
				}

				// is there an inactive single zone in the set of apps?
				return this[0].AppType == GridZoneAppType.Disabled;
			}
		}


		// special landng apps
		public bool ContainsLandingApps {
			get {
				for (int appIndex = 0; appIndex < AppCount; appIndex++) {
					ProtoGridZoneApp app = this[appIndex];
					if (app.AppType == GridZoneAppType.Landing) {
						return true;
					}
				}
				return false;
			}
		}
		
		/// <summary>
		/// These are lazy iterators that read AppIds again on each enumeration.
		/// </summary>
		public IEnumerable<ProtoGridZoneApp> DisabledApps {
			get {
				for (int appIndex = 0; appIndex < AppCount; appIndex++) {
					ProtoGridZoneApp app = this[appIndex];
					if (app.AppType == GridZoneAppType.Disabled) {
						yield return app;
					}
				}
			}
		}
		
		public IEnumerable<ProtoGridZoneApp> BuildableApps {
			get {
				for (int appIndex = 0; appIndex < AppCount; appIndex++) {
					ProtoGridZoneApp app = this[appIndex];
					if (app.AppType == GridZoneAppType.Buildable) {
						yield return app;
					}
				}
			}
		}
		
		public IEnumerable<ProtoGridZoneApp> LandingApps {
			get {
				for (int appIndex = 0; appIndex < AppCount; appIndex++) {
					ProtoGridZoneApp app = this[appIndex];
					if (app.AppType == GridZoneAppType.Landing) {
						yield return app;
					}
				}
			}
		}

		#endregion
	}
}
