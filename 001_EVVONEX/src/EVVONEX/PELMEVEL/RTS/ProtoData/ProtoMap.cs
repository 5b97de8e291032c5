/*
 * Holds one map definition read from a binary stream: reward and unlock values, the grid size, the
 * zone ids and the buildings placed on the map, along with cell-grid helpers that work on that
 * data. Load reads the fields in a fixed order. Once the size and zone ids are in, it computes the
 * cell bounds and the disabled zone that the grid queries rely on. Cells are addressed either as
 * (x,y) coordinates or as a row-major index. Placement and deployment queries build or narrow
 * BitSets of CellCountTotal bits by marking the cells covered by zones with suitable apps. Display
 * values come through a separate UX proto, and campaign queries go through the campaign proto.
 */
using EVVONEX.Core;

namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
	[ProtoDataCategoryName("maps")]
	public sealed class ProtoMap : global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoBase
	{
		/// <summary>
		/// These defaults hold only until Load runs, because Load reads every one of these public
		/// fields from the stream.
		/// </summary>
		public bool Visible = true;
		/// <summary>
		/// All three resource kinds start as cMaxResources and are replaced by ReadRTSResource in
		/// Load.
		/// </summary>
		public global::EVVONEX.PELMEVEL.RTS.RTSResource ResourceToAttack = global::EVVONEX.PELMEVEL.RTS.RTSResource.cMaxResources;
		public global::EVVONEX.PELMEVEL.RTS.RTSResource ResourceToReward = global::EVVONEX.PELMEVEL.RTS.RTSResource.cMaxResources;
		public global::EVVONEX.PELMEVEL.RTS.RTSResource ResourceToReward2 = global::EVVONEX.PELMEVEL.RTS.RTSResource.cMaxResources;
		public int GodLevel = 1;

		/// <summary>
		/// Id of the UX proto behind FriendlyName, the descriptions, the images, GodId, the terrain
		/// prefab and world-map placement. Every property that goes through MapUx needs this id to
		/// resolve to a ProtoMapUx; otherwise the as-cast yields null and the member access throws.
		/// </summary>
		private global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoId mUxId;
		private global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoId mCampaignId;

		/// <summary>
		/// Each reward has a primary and a secondary value. The XP pairs are picked between by the
		/// secondary flag of GetPlayerXpReward and GetGodXPReward.
		/// </summary>
		public int CostToAttack;
		public int ResourceReward;
		public int ResourceReward2;
		public int SecondaryResourceReward;
		public int SecondaryResourceReward2;
		public int PlayerXPReward;
		public int SecondaryPlayerXPReward;
		public int GodXPReward;
		public int SecondaryGodXPReward;

		public int PlayerRank;
		/// <summary>
		/// Unlock requirements are read in the later part of Load. RequiredUnlockMap resolves
		/// RequiredUnlockMapId to a map proto when read.
		/// </summary>
		public global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoId RequiredUnlockMapId;
		public int RequiredStarsToUnlock;
		public int PlayerRankRequired;
		public int GodLevelRequired;
		public global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoId GodForGodLevelRequired;
		public global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoId DisableForGodUnlocked;
		public global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoId ProtoQuestCompleteRequirement;
		public int StarLimit;

		/// <summary>
		/// Width (x) and height (y) in cells. MaxCellCoords, CellCountTotal and every
		/// coordinate/index conversion are derived from it.
		/// </summary>
		private global::EVVONEX.Core.Math.Vec2i16 mMapSize;

		/// <summary>
		/// These two lists are created inline because Load fills them in place, and
		/// ExpansionsCleared is also reassigned to the list ReadList returns.
		/// </summary>
		public global::System.Collections.Generic.List<EVVONEX.PELMEVEL.RTS.ProtoData.ProtoMap.StarConditionData> StarConditions = new global::System.Collections.Generic.List<EVVONEX.PELMEVEL.RTS.ProtoData.ProtoMap.StarConditionData>();
		public global::System.Collections.Generic.List<int> ExpansionsCleared = new global::System.Collections.Generic.List<int>();
		/// <summary>
		/// Inclusive cell bounds set by PostprocessForRuntime. Min is always (0,0) and max is the
		/// size minus one, so a 40x30 map gives (39,29).
		/// </summary>
		private global::EVVONEX.Core.Math.Vec2i16 mMinCellCoords;
		private global::EVVONEX.Core.Math.Vec2i16 mMaxCellCoords;

		/// <summary>
		/// Allocates the remaining lists that Load fills with ReadList, so they are never null on a
		/// constructed map.
		/// </summary>
		public ProtoMap()
		{
			GridZoneIds = new global::System.Collections.Generic.List<global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoId>();
			RewardTableIds = new global::System.Collections.Generic.List<global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoId>();
			SecondaryRewardTableIds = new global::System.Collections.Generic.List<global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoId>();
			PlacedBuildings = new global::System.Collections.Generic.List<EVVONEX.PELMEVEL.RTS.ProtoData.ProtoMap.BuildingPlacementData>();
		}

		/// <summary>
		/// Shortcut to the homeworld map held in RTSData.ProtoGlobals rather than to this instance.
		/// </summary>
		public static EVVONEX.PELMEVEL.RTS.ProtoData.ProtoMap HomeworldMap
		{
			get { return global::EVVONEX.PELMEVEL.RTS.ProtoData.RTSData.ProtoGlobals.HomeworldMap; }
		}

		/// <summary>
		/// Resolved from mUxId on every access; nothing is cached.
		/// </summary>
		private EVVONEX.PELMEVEL.RTS.ProtoData.ProtoMapUx MapUx
		{
			get { return mUxId.Proto as global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoMapUx; }
		}

		public override string FriendlyName
		{
			get { return MapUx.FriendlyName; }
		}

		public string FriendlyDescription
		{
			get { return MapUx.FriendlyDescription; }
		}

		public string VSImage
		{
			get { return MapUx.VsImage; }
		}

		public global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoId GodId
		{
			get { return MapUx.GodId; }
		}

		public string TerrainGridPrefab
		{
			get { return MapUx.TerrainGridPrefab; }
		}

		/// <summary>
		/// FVector3.NegativeOne is the "no position" value coming from the UX proto, so any other
		/// value counts as having a world-map position.
		/// </summary>
		public bool HasWorldMapPosition
		{
			get { return WorldMapPosition != global::EVVONEX.Core.Math.FVector3.NegativeOne; }
		}

		public global::EVVONEX.Core.Math.FVector3 WorldMapPosition
		{
			get { return MapUx.WorldMapPosition; }
		}

		public int PipSlot
		{
			get { return MapUx.PipSlot; }
		}

		public string GodName
		{
			get { return GodId.Name; }
		}

		/// <summary>
		/// Goes through GodId, which itself comes from the UX proto. The as-cast gives null when
		/// that id does not point at a ProtoGod.
		/// </summary>
		public EVVONEX.PELMEVEL.RTS.ProtoData.ProtoGod God
		{
			get { return GodId.Proto as global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoGod; }
		}

		public global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoId CampaignId
		{
			get { return mCampaignId; }
		}

		public global::EVVONEX.Core.Math.Vec2i16 MapSize
		{
			get { return mMapSize; }
		}

		/// <summary>
		/// These lists are allocated once in the constructor and filled in place by Load. The
		/// private setters keep callers from swapping them out.
		/// </summary>
		public global::System.Collections.Generic.List<global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoId> GridZoneIds { get; private set; }

		public global::System.Collections.Generic.List<global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoId> RewardTableIds { get; private set; }

		public global::System.Collections.Generic.List<global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoId> SecondaryRewardTableIds { get; private set; }

		public global::System.Collections.Generic.List<EVVONEX.PELMEVEL.RTS.ProtoData.ProtoMap.BuildingPlacementData> PlacedBuildings { get; private set; }

		public int GridWidth
		{
			get { return mMapSize.x; }
		}

		public int GridHeight
		{
			get { return mMapSize.y; }
		}

		/// <summary>
		/// Number of cells and the length every cell BitSet handed to this class must have, e.g. 40
		/// * 30 = 1200.
		/// </summary>
		public int CellCountTotal
		{
			get { return MapSize.x * MapSize.y; }
		}

		public global::EVVONEX.Core.Math.Vec2i16 MinCellCoords
		{
			get { return mMinCellCoords; }
		}

		public global::EVVONEX.Core.Math.Vec2i16 MaxCellCoords
		{
			get { return mMaxCellCoords; }
		}

		public int ZoneCount
		{
			get { return GridZoneIds.Count; }
		}

		/// <summary>
		/// Zone lookup by position in GridZoneIds. The as-cast returns null for an id that is not a
		/// ProtoGridZone, and the callers dereference the result directly.
		/// </summary>
		private global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoGridZone this[int zoneIndex]
		{
			get { return GridZoneIds[zoneIndex].Proto as global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoGridZone; }
		}

		public EVVONEX.PELMEVEL.RTS.ProtoData.ProtoMap RequiredUnlockMap
		{
			get { return RequiredUnlockMapId.Proto as global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoMap; }
		}

		/// <summary>
		/// Picks the secondary XP value when secondary is true, else the primary one;
		/// GetGodXPReward follows the same rule for god XP.
		/// </summary>
		public int GetPlayerXpReward(bool secondary)
		{
			return secondary ? SecondaryPlayerXPReward : PlayerXPReward;
		}

		public int GetGodXPReward(bool secondary)
		{
			return secondary ? SecondaryGodXPReward : GodXPReward;
		}

		/// <summary>
		/// The reads run in exactly this order, and that order is the stream layout. Moving, adding
		/// or removing a read shifts every later field onto the wrong bytes.
		/// </summary>
		public override void Load(global::System.IO.BinaryReader reader)
		{
			base.Load(reader);

			mUxId = reader.Read<global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoId>();
			mMapSize = reader.Read<global::EVVONEX.Core.Math.Vec2i16>();
			// ReadList fills the existing GridZoneIds list rather than replacing it.
			reader.ReadList<global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoId>(GridZoneIds);
			Visible = reader.ReadBoolean();

			ResourceReward = reader.Read7BitEncodedInt32();
			ResourceReward2 = reader.Read7BitEncodedInt32();
			SecondaryResourceReward = reader.Read7BitEncodedInt32();
			SecondaryResourceReward2 = reader.Read7BitEncodedInt32();

			PlayerXPReward = reader.Read7BitEncodedInt32();
			SecondaryPlayerXPReward = reader.Read7BitEncodedInt32();

			GodXPReward = reader.Read7BitEncodedInt32();
			SecondaryGodXPReward = reader.Read7BitEncodedInt32();

			// Resource kinds use ReadRTSResource, while the counts around them are 7-bit encoded
			// ints.
			ResourceToAttack = reader.ReadRTSResource();
			ResourceToReward = reader.ReadRTSResource();
			ResourceToReward2 = reader.ReadRTSResource();
			CostToAttack = reader.Read7BitEncodedInt32();
			PlayerRank = reader.Read7BitEncodedInt32();

			reader.ReadList<global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoId>(RewardTableIds);
			reader.ReadList<global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoId>(SecondaryRewardTableIds);

			reader.ReadList<global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoMap.StarConditionData>(StarConditions);

			reader.ReadList<global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoMap.BuildingPlacementData>(PlacedBuildings);

			RequiredUnlockMapId = reader.Read<global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoId>();
			RequiredStarsToUnlock = reader.Read7BitEncodedInt32();
			mCampaignId = reader.Read<global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoId>();
			StarLimit = reader.Read7BitEncodedInt32();

			// Unlike the other list reads, the result is assigned back, so ExpansionsCleared ends
			// up as whatever list ReadList returns.
			ExpansionsCleared = reader.ReadList(ExpansionsCleared);

			// Runs at this point because it needs mMapSize and GridZoneIds, which are already
			// read. None of the fields read after it affect the bounds or the disabled zone.
			PostprocessForRuntime();

			PlayerRankRequired = reader.Read7BitEncodedInt32();
			GodLevelRequired = reader.Read7BitEncodedInt32();
			GodForGodLevelRequired = reader.Read<global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoId>();
			ProtoQuestCompleteRequirement = reader.Read<global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoId>();
			DisableForGodUnlocked = reader.Read<global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoId>();
			GodLevel = reader.Read7BitEncodedInt32();
		}

		/// <summary>
		/// Derives the cached cell bounds and picks the first zone in GridZoneIds flagged
		/// IsDisabledZone; any later disabled zones are ignored. mDisabledZone is reset first, so
		/// reloading the same proto cannot keep an old zone.
		/// </summary>
		private void PostprocessForRuntime()
		{
			// On a 0x0 map the max becomes (-1,-1), which lies below the min.
			mMinCellCoords = new global::EVVONEX.Core.Math.Vec2i16(0, 0);
			mMaxCellCoords = mMapSize - new global::EVVONEX.Core.Math.Vec2i16(1, 1);

			mDisabledZone = null;
			foreach (global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoId zoneId in GridZoneIds)
			{
				global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoGridZone zone = zoneId.Proto as global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoGridZone;
				// zone is dereferenced directly, so every id in GridZoneIds must resolve to a
				// ProtoGridZone when Load runs.
				if (zone.IsDisabledZone)
				{
					mDisabledZone = zone;
					break;
				}
			}
		}

		private global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoGridZone mDisabledZone;
		public global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoGridZone DisabledZone
		{
			get { return mDisabledZone; }
		}

		/// <summary>
		/// Both disabled-cell checks return false when the map has no disabled zone or that zone
		/// has no area. Otherwise they hand the geometry test to the zone's area, passing this map
		/// for its dimensions.
		/// </summary>
		public bool IsCellDisabled(EVVONEX.PELMEVEL.RTS.GridCellPosition cell)
		{
			return (mDisabledZone != null && mDisabledZone.Area != null) ? mDisabledZone.Area.IntersectsCell(this, cell) : false;
		}

		public bool IsCellRangeDisabled(EVVONEX.Core.Math.Vec2i16 cellPos, EVVONEX.Core.Math.Vec2i16 footprint)
		{
			return (mDisabledZone != null && mDisabledZone.Area != null) ? mDisabledZone.Area.IntersectsCells(this, cellPos, footprint) : false;
		}

		/// <summary>
		/// Returns the first zone that holds a deployable app, or null.
		/// ConstrainDeploymentCellsToPathableAreas uses it to narrow where units may deploy.
		/// </summary>
		public global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoGridZone DeployableZone
		{
			get
			{
				for (int i = 0; i < ZoneCount; ++i)
				{
					global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoGridZone zone = this[i];
					if (zone.ContainsDeployableApp)
					{
						return zone;
					}
				}
				return null;
			}
		}

		/// <summary>
		/// Lazy sequences: each enumeration walks GridZoneIds again, so nothing is cached between
		/// calls.
		/// </summary>
		public System.Collections.Generic.IEnumerable<global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoGridZone> LandZones
		{
			get
			{
				foreach (global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoId zoneId in GridZoneIds)
				{
					global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoGridZone zone = zoneId.Proto as global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoGridZone;
					if (zone.ContainsLandApp)
					{
						yield return zone;
					}
				}

				yield break;
			}
		}

		public System.Collections.Generic.IEnumerable<global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoGridZone> WaterZones
		{
			get
			{
				foreach (global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoId zoneId in GridZoneIds)
				{
					global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoGridZone zone = zoneId.Proto as global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoGridZone;
					if (zone.ContainsWaterApp)
					{
						yield return zone;
					}
				}

				yield break;
			}
		}

		/// <summary>
		/// Unlike DeployableZone, this yields every zone with landing apps, not just the first.
		/// </summary>
		public System.Collections.Generic.IEnumerable<global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoGridZone> DeployZones
		{
			get
			{
				for (int i = 0; i < ZoneCount; ++i)
				{
					global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoGridZone zone = this[i];
					if (zone.ContainsLandingApps)
					{
						yield return zone;
					}
				}

				yield break;
			}
		}

		// building placement

		/// <summary>
		/// Try to setup the buildability cells taking into account building placeable zones.
		/// </summary>
		/// <param name="building">Building to be placed.</param>
		/// <param name="placeableCells">Cell state array to setup (length should be CellCountTotal).
		/// Can be null if you want to create a new one.</param>
		public void SetupBuildingPlacementCells(EVVONEX.PELMEVEL.RTS.ProtoData.ProtoBuilding building, ref global::EVVONEX.Core.Collections.BitSet placeableCells, global::EVVONEX.Core.Collections.BitSet fringeLandCells = null)
		{
			// The set is passed by ref so a new one can be handed back. An existing set must
			// already hold CellCountTotal bits and is cleared, so marks from earlier calls never
			// leak into the result.
			if (placeableCells == null)
			{
				placeableCells = new global::EVVONEX.Core.Collections.BitSet(this.CellCountTotal, false, true);
			}
			else
			{
				global::BFDebug.Assert(placeableCells.Length == this.CellCountTotal);
				placeableCells.Clear();
			}

			// A null building leaves the set fully cleared, meaning no placeable cells.
			if (building == null)
			{
				return;
			}

			// When fringe cells are given and any of the building's placeable apps is compatible
			// with Land, the result is the cleared set ORed with the fringe cells, and the zone
			// scan below is skipped. If the two lengths differ, the assert fires and the zone scan
			// runs instead.
			if (fringeLandCells != null)
			{
				bool landBuildable = false;
				// Mask with only the Land bit set, tested against each of the building's placeable
				// apps.
				global::EVVONEX.Core.Collections.BitVector32 areas = new global::EVVONEX.Core.Collections.BitVector32();
				areas.Set(EVVONEX.PELMEVEL.RTS.ProtoData.UnitPathableAreas.Land, true);
				foreach (EVVONEX.PELMEVEL.RTS.ProtoData.ProtoId id in building.PlaceableGridApps)
				{
					// The app is dereferenced directly, so each placeable app id must resolve to a
					// ProtoGridZoneApp.
					EVVONEX.PELMEVEL.RTS.ProtoData.ProtoGridZoneApp app = id.Proto as global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoGridZoneApp;
					if (app.HasCompatibleAreas(areas))
					{
						landBuildable = true;
						break;
					}
				}
				if (landBuildable)
				{
					if (fringeLandCells.Length != placeableCells.Length)
					{
						global::BFDebug.Assert("fringeLandCells.Length == placeableCells.Length: {0} != {1}", fringeLandCells.Length, placeableCells.Length);
					}
					else
					{
						// We can place base-buildings on the fringe land cells so include them
						placeableCells.Or(fringeLandCells);
						return;
					}
				}
				
			}

			// mark all cells that are covered by a zone with a place building app on it
			foreach (global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoId id in GridZoneIds)
			{
				// Zones that share no app with the building's placeable apps are skipped. Each
				// remaining zone marks its cells true, so overlapping zones simply add up.
				global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoGridZone zone = id.Proto as global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoGridZone;
				if (!zone.ContainsAnyApp(building.PlaceableGridApps))
				{
					continue;
				}
				global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoGridZoneArea area = zone.Area;
				area.PopulateCellStates(this, placeableCells, true);
			}
		}

		/// <summary>
		/// Pre-place cells containing an 'unbuildable' app
		/// </summary>
		public void ConstrainBuildingPlacementCellsToBuildableZones(EVVONEX.PELMEVEL.RTS.ProtoData.ProtoBuilding building, global::EVVONEX.Core.Collections.BitSet placeableCells)
		{
			//Only set cells that exist in zones explicitly as either buildable or unbuildable
			//this makes maps without priorities not build everywhere
			ProtoGridZoneApp idPrioUnbuildableApp = ProtoGridZoneApp.UnbuildableApp;
			
			// Passes false to PopulateCellStates for every zone that holds the unbuildable app or
			// any landing app. Zones holding neither are skipped, so their cells keep whatever
			// state the set already had.
			foreach (global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoId id in this.GridZoneIds)
			{
				global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoGridZone zone = id.Proto as global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoGridZone;

				// mark all cells that are covered by a zone with an unbuildable app or a landing app on it
				// as disabled for construction
				if (!zone.ContainsApp(idPrioUnbuildableApp))
				{
					if (!zone.ContainsLandingApps)
					{
						continue;
					}
				}
				
				
				global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoGridZoneArea area = zone.Area;
				area.PopulateCellStates(this, placeableCells, false);
			}
		}

		/// <summary>
		/// Try to setup the deployment cells taking nto account unit deployment zones.
		/// </summary>
		/// <param name="unit">Unit that may be deployed on the cells.</param>
		/// <param name="deploymentCells">Cell state array to setup (length should be CellCountTotal).
		/// Can be null if you want to create a new one.</param>
		public void SetupDeploymentCells(EVVONEX.PELMEVEL.RTS.ProtoData.ProtoUnit unit, ref global::EVVONEX.Core.Collections.BitSet deploymentCells)
		{
			// Allocates or clears the deployment set exactly as SetupBuildingPlacementCells does
			// for placement. A null unit leaves it cleared.
			if (deploymentCells == null)
			{
				deploymentCells = new global::EVVONEX.Core.Collections.BitSet(CellCountTotal, false, true);
			}
			else
			{
				global::BFDebug.Assert(deploymentCells.Length == CellCountTotal);
				deploymentCells.Clear();
			}

			if (unit == null)
			{
				return;
			}
		}

		/// <summary>
		/// Looks up the unit's behavior proto and forwards its PathableAreas. A null unit or a null
		/// set leaves the set untouched.
		/// </summary>
		public void ConstrainDeploymentCellsToPathableAreas(EVVONEX.PELMEVEL.RTS.ProtoData.ProtoUnit unit, global::EVVONEX.Core.Collections.BitSet deploymentCells, global::EVVONEX.Core.Collections.BitSet fringeLandCells = null, global::EVVONEX.Core.Collections.BitSet pathingObstructions = null, bool ignoreNormalDeploymentZoneRestrictions = false, bool ignoreZoneRestrictions = false)
		{
			if (unit == null || deploymentCells == null)
			{
				return;
			}

			EVVONEX.PELMEVEL.RTS.ProtoData.ProtoUnitBehavior unitBehavior = unit.BehaviorId.Proto as global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoUnitBehavior;

			ConstrainDeploymentCellsToPathableAreas(unitBehavior.PathableAreas, deploymentCells, fringeLandCells, pathingObstructions, ignoreNormalDeploymentZoneRestrictions, ignoreZoneRestrictions);
		}

		/// <summary>
		/// Builds the deployment set in four ordered steps. First it marks zones that match the
		/// pathable areas, with Air counting as both land and water. Then it narrows to the
		/// deployable zone's cells, removes obstructions, and finally adds fringe land cells. Zone
		/// marking only ever sets bits, so bits already set on entry stay set.
		/// </summary>
		public void ConstrainDeploymentCellsToPathableAreas(global::EVVONEX.Core.Collections.BitVector32 pathableAreas, global::EVVONEX.Core.Collections.BitSet deploymentCells, global::EVVONEX.Core.Collections.BitSet fringeLandCells = null, global::EVVONEX.Core.Collections.BitSet pathingObstructions = null, bool ignoreNormalDeploymentZoneRestrictions = false, bool ignoreZoneRestrictions = false)
		{
			if (deploymentCells == null)
			{
				return;
			}

			// Mark the cells that contain zones that support the
			// pathable areas for the deployed unit.
			if (ignoreZoneRestrictions)
			{
				// Every cell starts valid; the deploy-zone, obstruction and fringe steps below
				// still apply.
				deploymentCells.SetAll(true);
			}
			else
			{
				// A unit with only Water gets water-zone cells, while one with Air gets both
				// land-zone and water-zone cells.
				if (pathableAreas.Test(EVVONEX.PELMEVEL.RTS.ProtoData.UnitPathableAreas.Land) || pathableAreas.Test(EVVONEX.PELMEVEL.RTS.ProtoData.UnitPathableAreas.Air))
				{
					DeploymentSetLandZoneCells(deploymentCells);
				}
				if (pathableAreas.Test(EVVONEX.PELMEVEL.RTS.ProtoData.UnitPathableAreas.Water) || pathableAreas.Test(EVVONEX.PELMEVEL.RTS.ProtoData.UnitPathableAreas.Air))
				{
					DeploymentSetWaterZoneCells(deploymentCells);
				}
			}

			// For normal (non-unique) deployable units, they can only
			// be deployed in a special zone if the zone is marked as
			// containing a deploy ability.
			if (!ignoreNormalDeploymentZoneRestrictions)
			{
				// Only a deployable zone whose area is stored as explicit cells narrows the set.
				// With no such zone, or with another area type, the set stays as marked above.
				global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoGridZone specialZone = DeployableZone;
				if (specialZone != null)
				{
					EVVONEX.PELMEVEL.RTS.ProtoData.ProtoGridZoneArea deployArea = specialZone.Area;
					if (deployArea.AreaType == EVVONEX.PELMEVEL.RTS.GridZoneAreaType.Cells)
					{
						deploymentCells.And(deployArea.Cells);
					}
				}
			}

			// If the pathable areas contain the land, remove the pathing
			// obstructions from the deployment-viable cells and add the
			// fringe land cells.
			if (pathableAreas.Test(EVVONEX.PELMEVEL.RTS.ProtoData.UnitPathableAreas.Land) || pathableAreas.Test(EVVONEX.PELMEVEL.RTS.ProtoData.UnitPathableAreas.Air))
			{
				// Obstructions are removed before the fringe cells are ORed in, so a fringe cell
				// that is also obstructed ends up set.
				if (pathingObstructions != null)
				{
					deploymentCells.AndNot(pathingObstructions);
				}

				DeploymentSetFringeLandCells(deploymentCells, fringeLandCells);
			}
		}

		public void CullSingleClearanceCells(EVVONEX.Core.Collections.BitSet deploymentCells)
		{
		}

		/// <summary>
		/// Marks the cells that contain land zones in a cell state array.
		/// </summary>
		/// <param name="cellStates">the cell state array (length should be CellCountTotal) - not null.</param>
		public void DeploymentSetLandZoneCells(EVVONEX.Core.Collections.BitSet cellStates)
		{
			// A zone covering the whole grid sets every bit and ends the scan, since no later zone
			// could add anything. Otherwise each land zone's area marks its cells true.
			if ((cellStates == null) || (cellStates.Length != CellCountTotal))
			{
				global::BFDebug.Assert("cellStates != null && cellStates.Length == CellCountTotal");
				return;
			}

			foreach (global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoGridZone zone in LandZones)
			{
				if (zone.AppliesToEntireGrid)
				{
					cellStates.SetAll(true);
					break;
				}
				else
				{
					zone.Area.PopulateCellStates(this, cellStates, true);
				}
			}
		}

		/// <summary>
		/// Marks the fringe land cells in a cell state array.
		/// </summary>
		private void DeploymentSetFringeLandCells(EVVONEX.Core.Collections.BitSet cellStates, EVVONEX.Core.Collections.BitSet fringeLandCells)
		{
			// A null fringe set means there is nothing to add and returns silently; only a length
			// mismatch asserts.
			if ((cellStates == null) || (fringeLandCells == null))
			{
				return;
			}
			if (cellStates.Length != fringeLandCells.Length)
			{
				global::BFDebug.Assert("cellStates.Length == fringeLandCells.Length: {0}", Name);
				return;
			}
			cellStates.Or(fringeLandCells);
		}

		/// <summary>
		/// Marks the cells that contain water zones in a cell state array.
		/// </summary>
		/// <param name="cellStates">the cell state array (length should be CellCountTotal) - not null.</param>
		private void DeploymentSetWaterZoneCells(EVVONEX.Core.Collections.BitSet cellStates)
		{
			// Same rules as DeploymentSetLandZoneCells but driven by WaterZones: a whole-grid zone
			// sets every bit, and other zones mark their own areas.
			if ((cellStates == null) || (cellStates.Length != CellCountTotal))
			{
				global::BFDebug.Assert("cellStates != null && cellStates.Length == CellCountTotal");
				return;
			}

			foreach (global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoGridZone zone in WaterZones)
			{
				if (zone.AppliesToEntireGrid)
				{
					cellStates.SetAll(true);
					break;
				}
				else
				{
					zone.Area.PopulateCellStates(this, cellStates, true);
				}
			}
		}

		/// <summary>
		/// Converts grid coordinates to a grid index for a given map x size.
		/// </summary>
		static private int ConvertGridCoordsToGridIndex(global::EVVONEX.Core.Math.Vec2i16 coords, int mapSizeX)
		{
			// Row-major: index = y * width + x, so on a 40-wide map (3,2) gives 2 * 40 + 3 = 83.
			return (coords.y * mapSizeX + coords.x);
		}

		/// <summary>
		/// Converts a grid index to grid coordinates for a given map x size.
		/// </summary>
		static private void ConvertGridIndexToGridCoords(int index, out global::EVVONEX.Core.Math.Vec2i16 coords, int mapSizeX)
		{
			// Inverse of the above: 83 on a 40-wide map gives x = 83 % 40 = 3 and y = 83 / 40 = 2.
			// A width of zero would divide by zero.
			int x = index % mapSizeX;
			int y = index / mapSizeX;

			coords = new global::EVVONEX.Core.Math.Vec2i16(x, y);
		}

		/// <summary>
		/// Converts grid coordinates to a grid index.
		/// </summary>
		public int ConvertGridCoordsToGridIndex(global::EVVONEX.Core.Math.Vec2i16 coords)
		{
			// The instance forms of the conversions use this map's own width.
			return ProtoMap.ConvertGridCoordsToGridIndex(coords, MapSize.x);
		}

		/// <summary>
		/// Converts a grid index to grid coordinates.
		/// </summary>
		public void ConvertGridIndexToGridCoords(int index, out global::EVVONEX.Core.Math.Vec2i16 coords)
		{
			ProtoMap.ConvertGridIndexToGridCoords(index, out coords, MapSize.x);
		}

		/// <summary>
		/// Constrains the coordinates to the grid bounds.
		/// </summary>
		public void ClampGridCoords(ref global::EVVONEX.Core.Math.Vec2i16 coords)
		{
			// Clamps each axis into the inclusive cell bounds, so on a 40x30 map (45,-3) becomes
			// (39,0).
			global::EVVONEX.Core.Math.Vec2i16 minCell = this.mMinCellCoords;
			global::EVVONEX.Core.Math.Vec2i16 maxCell = this.mMaxCellCoords;

			coords.x = global::System.Math.Min(global::System.Math.Max(coords.x, minCell.x), maxCell.x);
			coords.y = global::System.Math.Min(global::System.Math.Max(coords.y, minCell.y), maxCell.y);
		}

		/// <summary>
		/// Constrains the coordinates to the max number of cells.
		/// </summary>
		public void ClampGridCoordsToSize(ref global::EVVONEX.Core.Math.Vec2i16 coords)
		{
			// The upper limit here is the map size itself, one past the last cell, so on a 40x30
			// map (45,-3) becomes (40,0).
			global::EVVONEX.Core.Math.Vec2i16 minCell = this.mMinCellCoords;
			global::EVVONEX.Core.Math.Vec2i16 maxCell = this.mMapSize;

			coords.x = global::System.Math.Min(global::System.Math.Max(coords.x, minCell.x), maxCell.x);
			coords.y = global::System.Math.Min(global::System.Math.Max(coords.y, minCell.y), maxCell.y);
		}


		public bool IsCellInGrid(global::EVVONEX.Core.Math.Vec2i16 coords)
		{
			// Inclusive test against both cached bounds using Vec2i16's comparison operators.
			return (coords >= mMinCellCoords) && (coords <= mMaxCellCoords);
		}

		public global::EVVONEX.Core.Math.FVector2 GetCenterCellOfFootprint(global::EVVONEX.Core.Math.Vec2i16 gridPos, global::EVVONEX.Core.Math.FVector2 footprint)
		{
			// Offsets the grid position by half of (footprint - 1) and floors the result. At (4,4)
			// a 3x3 footprint gives (5,5), and a 2x2 footprint gives 4 + 0.5, which floors back to
			// (4,4).
			global::EVVONEX.Core.Math.FVector2 fPos = gridPos.ToFVector2();
			return new global::EVVONEX.Core.Math.FVector2(
				global::EVVONEX.Core.Math.FixedPointNumber.Floor(fPos.x + ((footprint.x - EVVONEX.Core.Math.FixedPointNumber.One) / EVVONEX.Core.Math.FixedPointNumber.Two)),
				global::EVVONEX.Core.Math.FixedPointNumber.Floor(fPos.y + ((footprint.y - EVVONEX.Core.Math.FixedPointNumber.One) / EVVONEX.Core.Math.FixedPointNumber.Two)));
		}

		public void GetCellCoordinates(global::EVVONEX.Core.Math.FVector2 pos, out global::EVVONEX.Core.Math.Vec2i16 coords)
		{
			// Converts with ToInt and then clamps into the grid, so positions off the map land on
			// the nearest edge cell.
			int x = global::System.Math.Min(global::System.Math.Max(pos.x.ToInt(), mMinCellCoords.x), mMaxCellCoords.x);
			int y = global::System.Math.Min(global::System.Math.Max(pos.y.ToInt(), mMinCellCoords.y), mMaxCellCoords.y);
			coords = new global::EVVONEX.Core.Math.Vec2i16(x, y);
		}

		public int GetCellIndex(global::EVVONEX.Core.Math.FVector2 pos)
		{
			global::EVVONEX.Core.Math.Vec2i16 coords;
			GetCellCoordinates(pos, out coords);
			return ConvertGridCoordsToGridIndex(coords);
		}

		/// <summary>
		/// Floors each component and clamps it into the cell bounds, giving the lower-left corner
		/// of the containing cell as a fixed-point vector. For example, (12.7, 3.2) gives (12, 3).
		/// </summary>
		public global::EVVONEX.Core.Math.FVector2 GetCellOrigin(global::EVVONEX.Core.Math.FVector2 pos)
		{
			global::EVVONEX.Core.Math.FVector2 minCell = mMinCellCoords.ToFVector2();
			global::EVVONEX.Core.Math.FVector2 maxCell = mMaxCellCoords.ToFVector2();

			pos.x = global::EVVONEX.Core.Math.FixedPointNumber.Clamp(global::EVVONEX.Core.Math.FixedPointNumber.Floor(pos.x), minCell.x, maxCell.x);
			pos.y = global::EVVONEX.Core.Math.FixedPointNumber.Clamp(global::EVVONEX.Core.Math.FixedPointNumber.Floor(pos.y), minCell.y, maxCell.y);

			return pos;
		}

		/// <summary>
		/// With earlyOutOnOutOfBounds false, the enumerator clamps both corners into the grid, so a
		/// footprint hanging off an edge is walked only over its in-grid part. For example,
		/// lower-left (-2,0) with footprint (3,1) yields just (0,0).
		/// </summary>
		public global::EVVONEX.Core.EnumeratorWrapper<global::EVVONEX.PELMEVEL.RTS.GridCellPosition, EVVONEX.PELMEVEL.RTS.ProtoData.ProtoMap.CellPositionEnumerator> Cells(global::EVVONEX.Core.Math.Vec2i16 lowerLeftCorner, global::EVVONEX.Core.Math.Vec2i16 footprint, bool earlyOutOnOutOfBounds = false)
		{
			if (earlyOutOnOutOfBounds)
			{
				// This is the far (upper-right) cell of the footprint. If it or the lower-left
				// cell lies outside the grid, the footprint becomes (0,0) and the start moves to
				// the last cell, so the end point sits below and left of the start and the
				// enumerator yields nothing. Callers then see an empty enumeration
				// and fail their "all cells" test.
				global::EVVONEX.Core.Math.Vec2i16 end = lowerLeftCorner + (footprint - global::EVVONEX.Core.Math.Vec2i16.One);
				if (!IsCellInGrid(end) || !IsCellInGrid(lowerLeftCorner))
				{
					footprint = new global::EVVONEX.Core.Math.Vec2i16(0, 0);
					lowerLeftCorner = mMaxCellCoords;
				}
			}

			return new global::EVVONEX.Core.EnumeratorWrapper<global::EVVONEX.PELMEVEL.RTS.GridCellPosition, EVVONEX.PELMEVEL.RTS.ProtoData.ProtoMap.CellPositionEnumerator>(new EVVONEX.PELMEVEL.RTS.ProtoData.ProtoMap.CellPositionEnumerator(this, lowerLeftCorner, footprint, false));
		}

		/// <summary>
		/// Both arguments are inclusive corners. The true flag tells the enumerator that the second
		/// one is already the end point, not a size.
		/// </summary>
		public global::EVVONEX.Core.EnumeratorWrapper<global::EVVONEX.PELMEVEL.RTS.GridCellPosition, EVVONEX.PELMEVEL.RTS.ProtoData.ProtoMap.CellPositionEnumerator> CellsInBox(global::EVVONEX.Core.Math.Vec2i16 lowerLeftCorner, global::EVVONEX.Core.Math.Vec2i16 upperRightCorner)
		{
			return new global::EVVONEX.Core.EnumeratorWrapper<global::EVVONEX.PELMEVEL.RTS.GridCellPosition, EVVONEX.PELMEVEL.RTS.ProtoData.ProtoMap.CellPositionEnumerator>(new EVVONEX.PELMEVEL.RTS.ProtoData.ProtoMap.CellPositionEnumerator(this, lowerLeftCorner, upperRightCorner, true));
		}

		/// <summary>
		/// Returns true as soon as any cell under the footprint is set, and false for an empty
		/// walk. Because the enumeration is clamped, parts of the footprint off the grid are not
		/// tested.
		/// </summary>
		public bool TestCellsIntersection(global::EVVONEX.Core.Math.Vec2i16 cellPos, global::EVVONEX.Core.Math.Vec2i16 footprint, global::EVVONEX.Core.Collections.BitSet cellStates)
		{
			if (null == cellStates)
			{
				global::BFDebug.Assert("cellStates != null");
				return false;
			}
			// A set shorter than the grid would be indexed past its end, so it is rejected; a
			// longer set is accepted.
			if (this.CellCountTotal > cellStates.Length)
			{
				global::BFDebug.Assert("CellCountTotal <= cellStates.Length: {0}", this.Name);
				return false;
			}

			global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoMap.CellPositionEnumerator cellEnum = Cells(cellPos, footprint, false).GetEnumerator();
			while (cellEnum.MoveNext())
			{
				global::EVVONEX.PELMEVEL.RTS.GridCellPosition cell = cellEnum.Current;
				if (cellStates[cell.Index])
				{
					return true;
				}
			}

			return false;
		}

		public bool TestCellsIntersection(global::EVVONEX.Core.Math.Vec2i16 cellPos, global::EVVONEX.Core.Collections.BitSet cellStates)
		{
			return TestCellsIntersection(cellPos, new global::EVVONEX.Core.Math.Vec2i16(1, 1), cellStates);
		}

		/// <summary>
		/// Uses the early-out enumeration, so a footprint with a corner off the grid yields no
		/// cells and the result stays false. Otherwise every cell must be set, and the loop stops
		/// at the first clear one.
		/// </summary>
		public bool TestCellsFullyIntersect(global::EVVONEX.Core.Math.Vec2i16 cellPos, global::EVVONEX.Core.Math.Vec2i16 footprint, global::EVVONEX.Core.Collections.BitSet cellStates)
		{
			if (null == cellStates)
			{
				global::BFDebug.Assert("cellStates != null");
				return false;
			}
			if (this.CellCountTotal > cellStates.Length)
			{
				global::BFDebug.Assert("CellCountTotal <= cellStates.Length: {0}", this.Name);
				return false;
			}

			bool result = false;
			global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoMap.CellPositionEnumerator cellEnum = Cells(cellPos, footprint, true).GetEnumerator();
			while (cellEnum.MoveNext())
			{
				global::EVVONEX.PELMEVEL.RTS.GridCellPosition cell = cellEnum.Current;
				if (cellStates[cell.Index])
				{
					result = true;
					continue;
				}
				else
				{
					result = false;
					break;
				}
			}
			return result;
		}

		/// <summary>
		/// true if the given cell position and size are completely contained within placeableCells.
		/// </summary>
		public bool IsPositionValidForPlacement(global::EVVONEX.Core.Collections.BitSet placeableCells, global::EVVONEX.Core.Math.Vec2i16 gridPos, global::EVVONEX.Core.Math.Vec2i16 footprint)
		{
			// test out the whole footprint
			bool result = false;
			// Follows the same rule as TestCellsFullyIntersect but without its null and length
			// checks, so placeableCells must be non-null and hold at least CellCountTotal bits.
			global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoMap.CellPositionEnumerator placeableCellEnum = Cells(gridPos, footprint, true).GetEnumerator();
			while (placeableCellEnum.MoveNext())
			{
				global::EVVONEX.PELMEVEL.RTS.GridCellPosition curCell = placeableCellEnum.Current;
				if (placeableCells[curCell.Index])
				{
					result = true;
				}
				else
				{
					result = false;
					break;
				}
			}
			return result;
		}

		/// <summary>
		/// Gets the grid position of a corner of a rectangular set of cells.
		/// </summary>
		public static global::EVVONEX.Core.Math.Vec2i16 GetCornerPosition(global::EVVONEX.Core.Math.Vec2i16 lowerLeftCorner, global::EVVONEX.Core.Math.Vec2i16 footprint, EVVONEX.PELMEVEL.RTS.CompassDirection dir)
		{
			// Corners lie on cell edges: East and North add the full footprint, giving points one
			// past the last cell. For lower-left (2,3) and a 2x2 footprint this gives South (2,3),
			// East (4,3), North (4,5) and West (2,5); any other direction gives (-1,-1).
			switch (dir)
			{
				case EVVONEX.PELMEVEL.RTS.CompassDirection.South: return new global::EVVONEX.Core.Math.Vec2i16(lowerLeftCorner.x, lowerLeftCorner.y);
				case EVVONEX.PELMEVEL.RTS.CompassDirection.East: return new global::EVVONEX.Core.Math.Vec2i16(lowerLeftCorner.x + footprint.x, lowerLeftCorner.y);
				case EVVONEX.PELMEVEL.RTS.CompassDirection.North: return new global::EVVONEX.Core.Math.Vec2i16(lowerLeftCorner.x + footprint.x, lowerLeftCorner.y + footprint.y);
				case EVVONEX.PELMEVEL.RTS.CompassDirection.West: return new global::EVVONEX.Core.Math.Vec2i16(lowerLeftCorner.x, lowerLeftCorner.y + footprint.y);
				default: return new global::EVVONEX.Core.Math.Vec2i16(-1, -1);
			}
		}

		/// <summary>
		/// One result of GetSurroundingCells: the cell index, its coordinates, and the two-bit
		/// direction naming which side of the ring was being walked when it was produced.
		/// </summary>
		public struct SurroundingCellPosition
		{
			public int Index;
			public global::EVVONEX.Core.Math.Vec2i16 Coords;
			public global::EVVONEX.Core.Collections.BitVector32 Direction;

			public SurroundingCellPosition(global::EVVONEX.Core.Collections.BitVector32 dir, int index, global::EVVONEX.Core.Math.Vec2i16 coords)
			{
				this.Index = index;
				this.Coords = coords;
				this.Direction = dir;
			}
		}

		/// <summary>
		/// Returns a specific set of cells in a ring around a POV object so do not allow PAD objects
		/// to occupy the neighboring cells.
		/// </summary>
		/// <param name="povCellIndex">The cell the POV object is on</param>
		/// <param name="povFootprint">The POV object's footprint; must be square (e.g. no 2x3).</param>
		/// <param name="padFootprint">The PAD object's footprint; must be square (e.g. no 2x3).</param>
		/// <param name="startCorner">The BitVector32 that represents the corner to start at. Typically
		/// this would be set to South + West. If startCorner is not provided, South + West will be used.</param>
		[global::System.Obsolete("Don't try to use this yet")]
		public global::System.Collections.Generic.IEnumerable<SurroundingCellPosition> GetSurroundingCells(int povCellIndex, global::EVVONEX.Core.Math.Vec2i16 povFootprint, global::EVVONEX.Core.Math.Vec2i16 padFootprint,
			global::EVVONEX.Core.Collections.BitVector32 startCorner)
		{
			// Walks rings of pad-sized steps around the POV footprint, one side per corner
			// direction, in the order SW, SE, NE, NW. The ring grows each time the direction comes
			// back round to the start corner.
			if (povCellIndex < 0 || povCellIndex >= this.CellCountTotal)
			{
				global::BFDebug.Assert("povCellIndex is out of range: {0}", povCellIndex);
				yield break;
			}
			if (povFootprint.IsNegative || povFootprint.x != povFootprint.y)
			{
				global::BFDebug.Assert("povFootprint is invalid: {0}", povFootprint);
				yield break;
			}
			if (padFootprint.IsNegative || padFootprint.x != padFootprint.y)
			{
				global::BFDebug.Assert("padFootprint is invalid: {0}", padFootprint);
				yield break;
			}
			// A start corner must name exactly two directions. Anything else asserts and falls
			// back to South+West, as an empty one does.
			if (startCorner.IsNotZero)
			{
				if (startCorner.Cardinality != 2)
				{
					global::BFDebug.Assert("startCorner should consist of N|S and E|W direction: {0}. Defaulting to SW", startCorner.ToString<global::EVVONEX.PELMEVEL.RTS.CompassDirection>(global::EVVONEX.PELMEVEL.RTS.CompassDirection.cMaxCount, ",", true));
					startCorner.Clear();
				}
			}
			if (startCorner.IsAllClear)
			{
				startCorner.Set(global::EVVONEX.PELMEVEL.RTS.CompassDirection.South, true);
				startCorner.Set(global::EVVONEX.PELMEVEL.RTS.CompassDirection.West, true);
			}

			global::EVVONEX.Core.Math.Vec2i16 cellCorner;
			this.ConvertGridIndexToGridCoords(povCellIndex, out cellCorner);

			// For a POV at (5,5) with a 2x2 footprint, farCorner and ne are (7,7), sw is (5,5), se
			// is (7,5) and nw is (5,7).
			global::EVVONEX.Core.Math.Vec2i16 farCorner = cellCorner + povFootprint;
			global::EVVONEX.Core.Math.Vec2i16 sw = GetCornerPosition(cellCorner, povFootprint, PELMEVEL.RTS.CompassDirection.South);
			global::EVVONEX.Core.Math.Vec2i16 se = GetCornerPosition(cellCorner, povFootprint, PELMEVEL.RTS.CompassDirection.East);
			global::EVVONEX.Core.Math.Vec2i16 ne = GetCornerPosition(cellCorner, povFootprint, PELMEVEL.RTS.CompassDirection.North);
			global::EVVONEX.Core.Math.Vec2i16 nw = GetCornerPosition(cellCorner, povFootprint, PELMEVEL.RTS.CompassDirection.West);
			global::EVVONEX.Core.Collections.BitVector32 dir = startCorner;
			global::EVVONEX.Core.Math.Vec2i16 coords = new global::EVVONEX.Core.Math.Vec2i16(-1, -1);
			int ring = 0;
			while (true)
			{
				bool hasLeftSouth = false;
				bool hasDownEast = false;
				bool hasUpEast = false;
				bool hasLeftNorth = false;
				// In that example with 1x1 pads on ring 0, this side yields (5,4),(6,4),(7,4). The
				// SE side then yields (7,5),(7,6),(7,7), the NE side (6,7),(5,7), and the NW side
				// (4,7),(4,6),(4,5). On later rings the offsets are multiplied by the ring number,
				// so ring 1 starts the south row at y = 3.
				if (dir.Test(CompassDirection.South) && dir.Test(CompassDirection.West))
				{
					coords = sw;
					coords.y -= (short)(padFootprint.y * (ring + 1));
					while (coords.x <= farCorner.x)
					{
						if (false == this.IsCellInGrid(coords))
						{
							hasLeftSouth = true; //when out of bounds to the left (sw->se)
							break;
						}
						int index = this.ConvertGridCoordsToGridIndex(coords);
						yield return new SurroundingCellPosition(dir, index, coords);
						coords.x += padFootprint.x;
					}
					dir.Clear();
					dir.Set(CompassDirection.South, true);
					dir.Set(CompassDirection.East, true);
					// After each side, dir moves to the next corner. ring only increments when dir
					// matches startCorner again, so a start corner other than SW begins its first
					// pass at that side.
					if (dir == startCorner) ++ring;
				}
				if (dir.Test(CompassDirection.South) && dir.Test(CompassDirection.East))
				{
					coords = se;
					coords.x -= (short)(padFootprint.x * ring);
					while (coords.y <= farCorner.y)
					{
						if (false == this.IsCellInGrid(coords))
						{
							hasDownEast = true; //when out of bounds to the top (se->ne)
							break;
						}
						int index = this.ConvertGridCoordsToGridIndex(coords);
						yield return new SurroundingCellPosition(dir, index, coords);
						coords.y += padFootprint.y;
					}
					dir.Clear(); 
					dir.Set(CompassDirection.North, true);
					dir.Set(CompassDirection.East, true);
					if (dir == startCorner) ++ring;
				}
				if (dir.Test(CompassDirection.North) && dir.Test(CompassDirection.East))
				{
					coords = ne;
					coords.x -= padFootprint.x;
					coords.y += (short)(padFootprint.y * ring);
					while (coords.x >= nw.x)
					{
						if (false == this.IsCellInGrid(coords))
						{
							hasUpEast = true; //when out of bounds to the right (ne->nw)
							break;
						}
						int index = this.ConvertGridCoordsToGridIndex(coords);
						yield return new SurroundingCellPosition(dir, index, coords);
						coords.x -= padFootprint.x;
					}
					dir.Clear();
					dir.Set(CompassDirection.North, true);
					dir.Set(CompassDirection.West, true);
					if (dir == startCorner) ++ring;
				}
				if (dir.Test(CompassDirection.North) && dir.Test(CompassDirection.West))
				{
					coords = nw;
					coords.x -= (short)(padFootprint.x * (ring + 1));
					while (coords.y >= sw.y)
					{
						if (false == this.IsCellInGrid(coords))
						{
							hasLeftNorth = true; //when out of bounds to the bottom (nw->sw)
							break;
						}
						int index = this.ConvertGridCoordsToGridIndex(coords);
						yield return new SurroundingCellPosition(dir, index, coords);
						coords.y -= padFootprint.y;
					}
					dir.Clear();
					dir.Set(CompassDirection.South, true);
					dir.Set(CompassDirection.West, true);
					if (dir == startCorner) ++ring;
				}
				// The four flags are reset on every pass, so the walk ends only once all four
				// sides step off the grid within the same pass.
				if (hasLeftSouth && hasDownEast && hasUpEast && hasLeftNorth) break;
			}
		}

		//given a position that is likely not in this ProtoMap free space, find the closest foundation position
		public global::EVVONEX.Core.Math.Vec2i16 FindClosestFoundationPosition(global::EVVONEX.Core.Math.Vec2i16 position)
		{
			// NegativeOne is returned when no foundation or expansion blocker wider than one cell
			// is placed on the map.
			global::EVVONEX.Core.Math.Vec2i16 rv = global::EVVONEX.Core.Math.Vec2i16.NegativeOne;
			int closestDistance = int.MaxValue;
			foreach (BuildingPlacementData buildData in PlacedBuildings)
			{
				if (buildData == null || buildData.RuntimeCardReference.AssociatedProto == null)
				{
					continue;
				}

				// The hard cast expects every placed card with an associated proto to be a
				// ProtoBuilding.
				ProtoBuilding protoBuilding = (ProtoBuilding)buildData.RuntimeCardReference.AssociatedProto;

				if (protoBuilding != null && (protoBuilding.IsFoundation || protoBuilding.IsExpansionBlocker))
				{
					if (protoBuilding.Footprint.x <= 1) //only check blockers that are larger than 1 cell
					{
						continue;
					}
					// Squared distance avoids a square root. Only a strictly smaller value
					// replaces the best, so on a tie the earlier building in PlacedBuildings wins.
					int diff = global::EVVONEX.Core.Math.Vec2i16.SqrDistance(position, buildData.Coords);
					if (diff < closestDistance)
					{
						closestDistance = diff;
						rv = buildData.Coords;
					}
				}
			}
			return rv;
		}

		//returns all of the foundation positions in this ProtoMap, optional outparameter for preallocation
		public global::System.Collections.Generic.List<global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoMap.BuildingPlacementData> GetBuildingFoundations(global::System.Collections.Generic.List<EVVONEX.PELMEVEL.RTS.ProtoData.ProtoMap.BuildingPlacementData> results = null)
		{
			// Appends to results without clearing it, so a reused list keeps its earlier entries.
			if (null == results)
			{
				results = new System.Collections.Generic.List<ProtoMap.BuildingPlacementData>(PlacedBuildings.Count);
			}
			foreach (BuildingPlacementData buildData in PlacedBuildings)
			{
				if (buildData == null || buildData.RuntimeCardReference.AssociatedProto == null)
				{
					continue;
				}

				// Here the building comes from RuntimeCardReference.ProtoBuilding instead of a
				// cast of AssociatedProto.
				ProtoBuilding protoBuilding = buildData.RuntimeCardReference.ProtoBuilding;

				// Keeps only buildings that are both a foundation and an expansion blocker, and
				// then only those whose footprint width is at most one cell. That size rule is the
				// opposite of the one in FindClosestFoundationPosition.
				if (protoBuilding == null || protoBuilding.IsFoundation == false || protoBuilding.IsExpansionBlocker == false)
				{
					continue;
				}

				if (protoBuilding.Footprint.x > 1) //only check blockers that are 1 cell in size
				{
					continue;
				}

				results.Add(buildData);
			}

			return results;
		}

		public bool FirstInCampaign()
		{
			// A map outside any campaign is never first. Otherwise the campaign's map list must
			// hold at least one entry, since index 0 is read directly.
			if (CampaignId.IsNull)
			{
				return false;
			}
			ProtoCampaign campaign = CampaignId.Proto as ProtoCampaign;
			// campaign is dereferenced directly, so a non-null CampaignId must resolve to a
			// ProtoCampaign.
			System.Collections.Generic.List<ProtoMap> maps = campaign.GetMaps();

			return maps[0] == this;
		}

		public bool CompletesCampaign(global::EVVONEX.PELMEVEL.RTS.RTSBuilderSim sim)
		{
			if (CampaignId.IsNull)
			{
				return false;
			}
			ProtoCampaign campaign = CampaignId.Proto as ProtoCampaign;
			System.Collections.Generic.List<ProtoMap> maps = campaign.GetMaps();

			// Only the campaign's last map can complete it, and only while MapProgress holds no
			// positive value for this map's Id; a missing entry counts as 0.
			if (maps[maps.Count - 1] == this)
			{
				return sim.MapProgress.GetOrDefault(Id ,0) <= 0;
			}

			return false;
		}

		public ProtoCampaign GetCampaign()
		{
			if (CampaignId.IsNull)
			{
				return null;
			}

			return CampaignId.Proto as ProtoCampaign;
		}

		/// <summary>
		/// One star condition: its Type decides whether ParamNumeric or ParamBitVector carries the
		/// parameter. Save and Load handle the three fields in the same order.
		/// </summary>
		public struct StarConditionData : IStreamSerializable
		{
			public EVVONEX.PELMEVEL.RTS.ProtoData.ProtoMap.StarConditionType Type;
			public global::EVVONEX.Core.Math.FixedPointNumber ParamNumeric;
			public global::EVVONEX.Core.Collections.BitVector32 ParamBitVector;

			public StarConditionData(EVVONEX.PELMEVEL.RTS.ProtoData.ProtoMap.StarConditionType type)
			{
				this.Type = type;
				this.ParamNumeric = global::EVVONEX.Core.Math.FixedPointNumber.Zero;
				this.ParamBitVector = default(global::EVVONEX.Core.Collections.BitVector32);
			}

			public string ParamToString
			{
				get
				{
					// Destruction shows the numeric parameter as a float and Quick shows it as an
					// integer. Kill shows a comma-joined list of unit tags from the bit vector and
					// asserts unless it holds exactly one tag.
					switch (Type)
					{
						case EVVONEX.PELMEVEL.RTS.ProtoData.ProtoMap.StarConditionType.Destruction:
							return ParamNumeric.ToFloat().ToString();
						case EVVONEX.PELMEVEL.RTS.ProtoData.ProtoMap.StarConditionType.Quick:
							return ParamNumeric.ToInt().ToString();
						case EVVONEX.PELMEVEL.RTS.ProtoData.ProtoMap.StarConditionType.Kill:
							string tags = ParamBitVector.ToString<global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoUnitTag>(",");
							if (ParamBitVector.Cardinality != 1)
							{
								global::BFDebug.Assert("Kill params should only have one tag right now: {0}", tags);
							}
							return tags;
						default:
							global::BFDebug.Assert("Unreachable: " + Type);
							return string.Empty;
					}
				}
			}

			public void Save(global::System.IO.BinaryWriter writer)
			{
				// Type is written as a 7-bit encoded unsigned value, so the StarConditionType
				// numbers are the stored form.
				writer.Write7BitEncodedUInt32((uint)Type);
				writer.Write<global::EVVONEX.Core.Math.FixedPointNumber>(ParamNumeric);
				writer.Write<global::EVVONEX.Core.Collections.BitVector32>(ParamBitVector);
			}

			public void Load(global::System.IO.BinaryReader reader)
			{
				Type = (EVVONEX.PELMEVEL.RTS.ProtoData.ProtoMap.StarConditionType)reader.Read7BitEncodedUInt32();
				ParamNumeric = reader.Read<global::EVVONEX.Core.Math.FixedPointNumber>();
				ParamBitVector = reader.Read<global::EVVONEX.Core.Collections.BitVector32>();
			}
		}

		/// <summary>
		/// One building placed on the map, with its card reference, lower-left cell, rotation,
		/// expansion tier and gatehouse-corners byte. It also carries two optional
		/// resource-for-attack tables, one primary and one secondary.
		/// </summary>
		public sealed class BuildingPlacementData : IStreamSerializable
		{
			public global::EVVONEX.PELMEVEL.RTS.ProtoData.RuntimeCardReference RuntimeCardReference;
			public global::EVVONEX.Core.Math.Vec2i16 Coords;
			public global::EVVONEX.PELMEVEL.RTS.BuildingRotation Rotation;
			public global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoId ExpansionTier;
			public byte GatehouseCorners;
			/// <summary>
			/// Created on the first AddResourceForAttack for that table, so null means no entries.
			/// Keys are compared with ProtoResource.Comparer.
			/// </summary>
			private global::System.Collections.Generic.Dictionary<global::EVVONEX.PELMEVEL.RTS.RTSResource, global::EVVONEX.Core.Math.FixedPointNumber> mResourcesExposedForAttack;
			private global::System.Collections.Generic.Dictionary<global::EVVONEX.PELMEVEL.RTS.RTSResource, global::EVVONEX.Core.Math.FixedPointNumber> mSecondaryResourcesExposedForAttack;

			/// <summary>
			/// Adding a resource that is already present overwrites its amount instead of summing.
			/// </summary>
			internal void AddResourceForAttack(global::EVVONEX.PELMEVEL.RTS.RTSResource resource, global::EVVONEX.Core.Math.FixedPointNumber amount, bool secondary)
			{
				if (secondary)
				{
					if (mSecondaryResourcesExposedForAttack == null)
					{
						mSecondaryResourcesExposedForAttack = new global::System.Collections.Generic.Dictionary<global::EVVONEX.PELMEVEL.RTS.RTSResource, global::EVVONEX.Core.Math.FixedPointNumber>(ProtoResource.Comparer);
					}
					mSecondaryResourcesExposedForAttack[resource] = amount;
				}
				else
				{
					if (mResourcesExposedForAttack == null)
					{
						mResourcesExposedForAttack = new global::System.Collections.Generic.Dictionary<global::EVVONEX.PELMEVEL.RTS.RTSResource, global::EVVONEX.Core.Math.FixedPointNumber>(ProtoResource.Comparer);
					}
					mResourcesExposedForAttack[resource] = amount;
				}
			}

			public bool TryGetResourceForAttack(global::EVVONEX.PELMEVEL.RTS.RTSResource resource, out global::EVVONEX.Core.Math.FixedPointNumber amount, bool secondary)
			{
				// amount is Zero on any miss, including when the table was never created.
				amount = global::EVVONEX.Core.Math.FixedPointNumber.Zero;
				if (secondary)
				{
					if (mSecondaryResourcesExposedForAttack != null && mSecondaryResourcesExposedForAttack.TryGetValue(resource, out amount))
					{
						return true;
					}
				}
				else if (mResourcesExposedForAttack != null && mResourcesExposedForAttack.TryGetValue(resource, out amount))
				{
					return true;
				}
				return false;
			}

			public void Save(global::System.IO.BinaryWriter writer)
			{
				writer.Write<global::EVVONEX.PELMEVEL.RTS.ProtoData.RuntimeCardReference>(this.RuntimeCardReference);
				writer.Write<global::EVVONEX.Core.Math.Vec2i16>(Coords);
				writer.Write7BitEncodedUInt32((uint)Rotation);

				// Each table is preceded by a presence flag, so Load can tell an absent table from
				// an empty one. Load reads these fields in the same order.
				writer.Write(mResourcesExposedForAttack != null);
				if (mResourcesExposedForAttack != null)
				{
					writer.WriteDictionary<global::EVVONEX.PELMEVEL.RTS.RTSResource, global::EVVONEX.Core.Math.FixedPointNumber>(mResourcesExposedForAttack,
						(w, k) => w.Write(k),
						(w, v) => w.Write<global::EVVONEX.Core.Math.FixedPointNumber>(v));
				}

				writer.Write(mSecondaryResourcesExposedForAttack != null);
				if (mSecondaryResourcesExposedForAttack != null)
				{
					writer.WriteDictionary<global::EVVONEX.PELMEVEL.RTS.RTSResource, global::EVVONEX.Core.Math.FixedPointNumber>(mSecondaryResourcesExposedForAttack,
						(w, k) => w.Write(k),
						(w, v) => w.Write<global::EVVONEX.Core.Math.FixedPointNumber>(v));
				}

				writer.Write<global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoId>(ExpansionTier);
				// GatehouseCorners is written as a 7-bit int and cast back to byte in Load.
				writer.Write7BitEncodedInt32(GatehouseCorners);
			}

			public void Load(global::System.IO.BinaryReader reader)
			{
				this.RuntimeCardReference = reader.Read<global::EVVONEX.PELMEVEL.RTS.ProtoData.RuntimeCardReference>();
				Coords = reader.Read<global::EVVONEX.Core.Math.Vec2i16>();
				Rotation = (global::EVVONEX.PELMEVEL.RTS.BuildingRotation)reader.Read7BitEncodedUInt32();

				// When a flag is false the field keeps whatever it held before, which is null on a
				// fresh instance.
				bool hasResources = reader.ReadBoolean();
				if (hasResources)
				{
					mResourcesExposedForAttack = reader.ReadDictionary<global::EVVONEX.PELMEVEL.RTS.RTSResource, global::EVVONEX.Core.Math.FixedPointNumber>(
						r => r.ReadRTSResource(),
						r => r.Read<global::EVVONEX.Core.Math.FixedPointNumber>(),
						mResourcesExposedForAttack, ProtoResource.Comparer);
				}

				bool hasSecondaryResources = reader.ReadBoolean();
				if (hasSecondaryResources)
				{
					mSecondaryResourcesExposedForAttack = reader.ReadDictionary<global::EVVONEX.PELMEVEL.RTS.RTSResource, global::EVVONEX.Core.Math.FixedPointNumber>(
						r => r.ReadRTSResource(),
						r => r.Read<global::EVVONEX.Core.Math.FixedPointNumber>(),
						mSecondaryResourcesExposedForAttack, ProtoResource.Comparer);
				}

				ExpansionTier = reader.Read<global::EVVONEX.PELMEVEL.RTS.ProtoData.ProtoId>();
				GatehouseCorners = (byte)reader.Read7BitEncodedInt32();
			}
		}

		#region CellPositionEnumerator
		/// <summary>
		/// Row-major walk over an inclusive rectangle: x runs from the lower-left x to the end x,
		/// then wraps to the next row. For lower-left (4,4) and footprint (2,3) the end point is
		/// (5,6), and the walk yields (4,4),(5,4),(4,5),(5,5),(4,6),(5,6). As a struct it is copied
		/// by value, so each copy advances on its own.
		/// </summary>
		public struct CellPositionEnumerator : System.Collections.Generic.IEnumerator<global::EVVONEX.PELMEVEL.RTS.GridCellPosition>
		{
			private readonly global::EVVONEX.Core.Math.Vec2i16 mLowerLeftCorner;
			private readonly global::EVVONEX.Core.Math.Vec2i16 mEndPoint;
			private readonly short mMapSizeX;
			private int mCellIndex;
			private global::EVVONEX.Core.Math.Vec2i16 mCellCoords;

			public CellPositionEnumerator(ProtoMap map, global::EVVONEX.Core.Math.Vec2i16 lowerLeftCorner, global::EVVONEX.Core.Math.Vec2i16 footprint, bool footprintIsReallyURC)
			{
				this.mLowerLeftCorner = lowerLeftCorner;
				this.mMapSizeX = (map.MapSize.x);
				// Index -1 and coordinates (-1,-1) mean "not started". MoveNext checks for the
				// negative coordinates to know it must begin at the lower-left corner.
				this.mCellIndex = -1;
				this.mCellCoords = new global::EVVONEX.Core.Math.Vec2i16(-1, -1);
				if (footprintIsReallyURC)
				{
					this.mEndPoint = footprint;
				}
				else
				{
					this.mEndPoint = lowerLeftCorner + (footprint - new global::EVVONEX.Core.Math.Vec2i16(1, 1));
				}
				// Both corners are clamped into the grid after the end point is computed, so every
				// position walked lies on the map.
				map.ClampGridCoords(ref this.mLowerLeftCorner);
				map.ClampGridCoords(ref this.mEndPoint);
			}

			public global::EVVONEX.PELMEVEL.RTS.GridCellPosition Current
			{
				get
				{
					// Reading Current before the first MoveNext, or after MoveNext has returned
					// false, throws.
					if (this.mCellIndex == -1)
					{
						throw new global::System.InvalidOperationException("Enumeration has not started or already finished");
					}

					return new global::EVVONEX.PELMEVEL.RTS.GridCellPosition(this.mCellIndex, this.mCellCoords);
				}
			}

			object global::System.Collections.IEnumerator.Current
			{
				get { return this.Current; }
			}

			/// <summary>
			/// Restores the not-started state, so the next MoveNext begins again at the lower-left
			/// corner.
			/// </summary>
			public void Reset()
			{
				this.mCellIndex = -1;
				this.mCellCoords = new global::EVVONEX.Core.Math.Vec2i16(-1, -1);
			}

			public void Dispose()
			{
			}

			public bool MoveNext()
			{
				if (this.mCellCoords.IsNegative)
				{
					this.mCellCoords = this.mLowerLeftCorner;
				}
				else
				{
					++this.mCellCoords.x;
					if (this.mCellCoords.x > this.mEndPoint.x)
					{
						++this.mCellCoords.y;
						this.mCellCoords.x = this.mLowerLeftCorner.x;
					}
				}

				// When the position no longer compares <= the end point, the index goes back to -1
				// and false is returned.
				if (this.mCellCoords <= this.mEndPoint)
				{
					this.mCellIndex = ProtoMap.ConvertGridCoordsToGridIndex(this.mCellCoords, this.mMapSizeX);
					return true;
				}
				else
				{
					this.mCellIndex = -1;
					return false;
				}
			}
		}
		#endregion

		/// <summary>
		/// These numbers are what StarConditionData.Save writes, so renumbering them changes how
		/// stored conditions read back.
		/// </summary>
		public enum StarConditionType
		{
			Destruction = 0,
			Quick = 1,
			Kill = 2,
		}
	}
}
