/*
 * Keeps a cell-by-cell picture of an RTS map: one MapGridCell object list per cell, plus many
 * BitSet layers over the same cell indices. The layers hold static, pathing, dynamic and defender
 * obstructions, team occupancy, fringe expansion cells, deployment obstructions and building
 * gutters. Add, Remove and UpdateForNewPosition keep these layers in step with simulation objects.
 * RefreshTerrainData rebuilds per-terrain clearance from the layers, and the
 * Track…/FlushLatestModifiedObstructions pair recomputes it only around changed cells, which needs
 * the working memory that InitializeForNewGame allocates first. The rest answers queries:
 * obstruction masks, object searches by shape, placement checks and the free cells around a
 * footprint.
 */
#pragma warning disable 414

using System;
using System.Collections.Generic;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
	/// <summary>	Encapsulates the map in a grid form.	</summary>
	public sealed class MapGrid : IDisposable
	{
		#region Const
		/// <summary>
		/// Only the starting capacity of DynamicObstructions; the list still grows past it, and
		/// each entry's index becomes that obstruction's short id.
		/// </summary>
		private const int cDefaultDynamicObstructionsCapacity = 128; // a high enough number to avoid array realloc in most maps
		#endregion

		#region Enum
		/// <summary>
		/// Each member is used, cast to int, as a bit index into mFlags, and each has a bool
		/// property of the same name below. A new flag needs both a member here and a matching
		/// property.
		/// </summary>
		enum MapGridFlags
		{
			AllBuildingsAreInvincible,
			DeploymentCellsAreNeeded,
			TrackModifiedObstructions,
			DelayFringeExpansionCellsRefreshing,
			LatestModifiedObstructionsIncludesStatics,
			BuildingGuttersAreNeeded,
		}
		#endregion
		
		#region Properties and Data
		/// <summary>
		/// A new value is built on every read. The deployment skirt grows a building's footprint by
		/// five cells on each side: a 3x3 footprint at (10,10) becomes 13x13 at (5,5).
		/// </summary>
		public static Vec2i16 cSkirtSize { get { return new Vec2i16(5, 5); }}
		
		BitVector32 mFlags;
		/// <summary>
		/// Set in the constructor only, true exactly when the simulation is an RTSBuilderSim. While
		/// it is true, DynamicObstructions and CellToDynamicObstructionIdMap are never allocated
		/// and stay null.
		/// </summary>
		public bool AllBuildingsAreInvincible { get { return mFlags[(int)MapGridFlags.AllBuildingsAreInvincible]; } private set { mFlags[(int)MapGridFlags.AllBuildingsAreInvincible] = value; } }
		bool DeploymentCellsAreNeeded { get { return mFlags[(int)MapGridFlags.DeploymentCellsAreNeeded]; } set { mFlags[(int)MapGridFlags.DeploymentCellsAreNeeded] = value; } }
		bool TrackModifiedObstructions { get { return mFlags[(int)MapGridFlags.TrackModifiedObstructions]; } set { mFlags[(int)MapGridFlags.TrackModifiedObstructions] = value; } }
		public bool DelayFringeExpansionCellsRefreshing { get { return mFlags[(int)MapGridFlags.DelayFringeExpansionCellsRefreshing]; } set { mFlags[(int)MapGridFlags.DelayFringeExpansionCellsRefreshing] = value; } }
		bool LatestModifiedObstructionsIncludesStatics { get { return mFlags[(int)MapGridFlags.LatestModifiedObstructionsIncludesStatics]; } set { mFlags[(int)MapGridFlags.LatestModifiedObstructionsIncludesStatics] = value; } }
		bool BuildingGuttersAreNeeded { get { return mFlags[(int)MapGridFlags.BuildingGuttersAreNeeded]; } set { mFlags[(int)MapGridFlags.BuildingGuttersAreNeeded] = value; } }

		/// <summary>
		/// One MapGridCell per map cell, indexed by the same cell index that all the BitSet layers
		/// use; its length is ProtoMap.CellCountTotal.
		/// </summary>
		private MapGridCell[] mGridCells;
		public MapGridCell[] Cells { [System.Diagnostics.DebuggerStepThrough] get { return mGridCells; } }

		private RTSGridPather mGridPather;
		public RTSGridPather Pather { [System.Diagnostics.DebuggerStepThrough] get { return mGridPather; } }

		public RTSSimObjectFilter NoopFilter { get; private set; }

		public readonly RTSSimulation Simulation;
		public readonly ProtoMap ProtoMap;

		/// <summary>
		/// The three terrain arrays run in parallel, indexed by position in
		/// RTSData.LoadedData.PossibleTerrainTypesSets. A slot whose type set is empty is left
		/// null. Static terrains ignore dynamic obstructions, dynamic ones use the attacker layers,
		/// and the defender ones use the defender layers.
		/// </summary>
		public MapGridTerrain[] StaticTerrains { get; private set; }
		public MapGridTerrain[] DynamicTerrains { get; private set; }
		public MapGridTerrain[] DynamicDefenderTerrains { get; private set; }
		/// <summary>
		/// Union of the terrain type bits touched by tracked obstruction changes since the last
		/// reset. While it is all clear, RefreshTerrainDataWithModifiedObstructions returns without
		/// doing anything.
		/// </summary>
		BitVector32 mLatestModifiedTerrains;

		/// <summary>
		/// Keyed by InstanceID, so each object can have at most one entry per tracking period; a
		/// second Track… call for the same id is rejected until ResetLatestModifiedObstructions
		/// clears the table.
		/// </summary>
		Dictionary<int, ModifiedObstructionData> mLatestModifiedObstructions;

		/// <summary>
		/// Raised by one each time UpdateCellToDynamicObstructionIdMap applies an obstruction and
		/// lowered by one on removal. Above five, the small map below is dropped and lookups switch
		/// to the full array.
		/// </summary>
		int mActiveDynamicObstructions;
		public bool HasActiveDynamicObstructions { [System.Diagnostics.DebuggerStepThrough] get { return mActiveDynamicObstructions > 0; } }
		public readonly List<SimObjectDynamicObstructionData> DynamicObstructions;
		/// <summary>
		/// Per-cell id of the dynamic obstruction covering that cell, or -1 for none. It is null in
		/// builder simulations.
		/// </summary>
		public readonly short[] CellToDynamicObstructionIdMap;
		/// <summary>
		/// A compact cell-to-id table used while at most five dynamic obstructions are active.
		/// GetCellDynamicObstructionId reads it only while it is non-empty.
		/// </summary>
		Dictionary<int, int> mCellToDynamicObstructionIdSmallMap = new Dictionary<int, int>();

		/// <summary>
		/// Null when the map has no usable disabled zone. Every reader checks for null before
		/// indexing it.
		/// </summary>
		BitSet mMapDisabledCells;
		BitSet mStaticObstructionCells;

		/// <summary>
		/// Every building footprint goes into PathingCellObstructions. Only non-static ones go into
		/// DynamicObstructionCells. DefenderDynamicObstructionCells gets the same cells, except
		/// that gatehouses contribute only their selected corner squares.
		/// </summary>
		public readonly BitSet DynamicObstructionCells;
		public readonly BitSet DefenderDynamicObstructionCells;
		public readonly BitSet PathingCellObstructions;
		BitSet mPopulatedCells;
		BitSet mAttackerCells;
		BitSet mDefenderCells;
		/// <summary>
		/// Cell index to wall InstanceID. The first wall to claim a cell keeps it, and removing any
		/// wall deletes the entries for its footprint cells.
		/// </summary>
		public readonly Dictionary<int, int> CellToWallObjIdMap;

		public readonly BitSet FringeExpansionCells;

		/// <summary>
		/// Deployment skirts of neighbouring buildings overlap, so each cell keeps a count rather
		/// than a bit. Placing adds one and removing subtracts one, and a cell counts as obstructed
		/// while the count is above zero. As an sbyte, it holds at most 127 overlapping skirts.
		/// </summary>
		sbyte[] mDeploymentCellObstructionsCount;
		public BitSet DeploymentCellObstructions;

		public BitSet BuildingGutterCells { get; private set; }
		public HashSet<int> BuildingsExcludedFromGutterCells { get; private set; }

		HashSet<int> mRemoveUnwantedObjectIdsExclusionSet;
		#endregion

		/// <summary>
		/// The flags are set before anything is allocated, because they decide which layers exist.
		/// The pather is created last, so it receives a grid whose layers are already in place.
		/// </summary>
		public MapGrid(ProtoMap map, RTSSimulation sim)
		{
			NoopFilter = new RTSSimObjectFilter();
			Simulation = sim;
			ProtoMap = map;

			AllBuildingsAreInvincible = Simulation is RTSBuilderSim;
			TrackModifiedObstructions = Simulation is RTSBattleSim;
			DeploymentCellsAreNeeded = Simulation is RTSBattleSim;
			BuildingGuttersAreNeeded = true;

			mGridCells = new MapGridCell[ProtoMap.CellCountTotal];
			// Fills the cell array over the whole map rectangle, storing each cell's index and
			// coordinates in its MapGridCell.
			foreach (GridCellPosition gcp in ProtoMap.Cells(ProtoMap.MinCellCoords, ProtoMap.MapSize))
			{
				mGridCells[gcp.Index] = new MapGridCell(gcp.Index, gcp.Coords.x, gcp.Coords.y);
			}

			// The two modified-terrain arrays are indexed by TerrainType value, not by terrain
			// set. RefreshTerrainDataWithModifiedObstructions walks them from TerrainType.Land up
			// to this length.
			const int nTerrainTypes = 3;
			mModifiedStaticTerrainCells = new BitSet[nTerrainTypes];
			mModifiedDynamicTerrainCells = new BitSet[nTerrainTypes];

			List<BitVector32> possibleTerrainTypeSets = RTSData.LoadedData.PossibleTerrainTypesSets;
			StaticTerrains = new MapGridTerrain[possibleTerrainTypeSets.Count];
			DynamicTerrains = new MapGridTerrain[possibleTerrainTypeSets.Count];
			DynamicDefenderTerrains = new MapGridTerrain[possibleTerrainTypeSets.Count];

			for (int i = 0; i < StaticTerrains.Length; i++)
			{
				BitVector32 terrainTypes = possibleTerrainTypeSets[i];
				// An empty type set is asserted and skipped, leaving that index null in all three
				// terrain arrays.
				if (terrainTypes.IsAllClear)
				{
					BFDebug.Assert("{0}: terrainTypes.IsNotZero", i);
					continue;
				}

				StaticTerrains[i] = new MapGridTerrain(this, terrainTypes);
				DynamicTerrains[i] = new MapGridTerrain(this, terrainTypes, isDynamic: true);
				DynamicDefenderTerrains[i] = new MapGridTerrain(this, terrainTypes, isDynamic: true);
			}

			mLatestModifiedObstructions = new Dictionary<int, ModifiedObstructionData>();
			mMapDisabledCells           = CalculateMapDisabledCells();
			mStaticObstructionCells     = new BitSet(ProtoMap.CellCountTotal, false, true);
			DynamicObstructionCells             = new BitSet(ProtoMap.CellCountTotal, false, true);
			DefenderDynamicObstructionCells     = new BitSet(ProtoMap.CellCountTotal, false, true);
			PathingCellObstructions           = new BitSet(ProtoMap.CellCountTotal, false, true);
			mPopulatedCells             = new BitSet(ProtoMap.CellCountTotal, false, true);
			mAttackerCells              = new BitSet(ProtoMap.CellCountTotal, false, true);
			mDefenderCells              = new BitSet(ProtoMap.CellCountTotal, false, true);
			CellToWallObjIdMap = new Dictionary<int, int>();
			FringeExpansionCells        = new BitSet(ProtoMap.CellCountTotal, false, true);

			mDeploymentCellObstructionsCount = new sbyte[ProtoMap.CellCountTotal];
			DeploymentCellObstructions   = new BitSet(ProtoMap.CellCountTotal, false, true);

			if (BuildingGuttersAreNeeded)
			{
				BuildingGutterCells               = new BitSet(ProtoMap.CellCountTotal, false, true);
				BuildingsExcludedFromGutterCells = new HashSet<int>();
			}

			// Only grids whose buildings can be destroyed track which dynamic obstruction covers
			// each cell. Every entry starts at -1, meaning no obstruction.
			if (!AllBuildingsAreInvincible)
			{
				DynamicObstructions = new List<SimObjectDynamicObstructionData>(cDefaultDynamicObstructionsCapacity);
				CellToDynamicObstructionIdMap = new short[ProtoMap.CellCountTotal];
				for (int i = 0; i < CellToDynamicObstructionIdMap.Length; i++)
				{
					CellToDynamicObstructionIdMap[i] = -1;
				}
			}

			mGridPather = new RTSGridPather(this);
		}

		/// <summary>
		/// Disposes the pather, then empties every cell's object list. The BitSet layers are left
		/// as they are.
		/// </summary>
		public void Dispose()
		{
			Pather.Dispose();

			foreach (MapGridCell cell in Cells)
			{
				cell.ClearObjects();
			}
		}

		/// <summary>
		/// Fringe cells come first because RefreshDeploymentCellObstructions excludes them.
		/// RefreshTerrainData allocates the working memory that later flushes depend on. The pather
		/// is initialised last, after the terrain data it reads.
		/// </summary>
		public void InitializeForNewGame()
		{
			RefreshFringeExpansionCellStates();
			RefreshDeploymentCellObstructions();
			RefreshTerrainData();
			Pather.InitializeForNewGame();
		}

		/// <summary>
		/// Callers pass in a result mask that must be non-null and exactly one bit per map cell.
		/// Otherwise it asserts and returns false, and the caller leaves the mask untouched.
		/// </summary>
		bool ValidateGridCellStatesParameter(BitSet cellStates)
		{
			if (cellStates == null)
			{
				BFDebug.Assert("cellStates != null");
				return false;
			}
			if (cellStates.Length != ProtoMap.CellCountTotal)
			{
				BFDebug.Assert("pathingCellObstructions.Length == ProtoMap.CellCountTotal: {0} != {1}", cellStates.Length, ProtoMap.CellCountTotal);
				return false;
			}

			return true;
		}

		#region ObstructionQueries

		/// <summary>
		/// Returns null when there is no zone, no area, or a zone that covers the whole grid (that
		/// last case also asserts). Otherwise it returns a fresh BitSet with the area's cells set.
		/// </summary>
		BitSet CalculateMapDisabledCells()
		{
			if ((ProtoMap.DisabledZone == null) || (ProtoMap.DisabledZone.Area == null))
			{
				return null;
			}
			if (ProtoMap.DisabledZone.AppliesToEntireGrid)
			{
				BFDebug.Assert("{0}'s disabled zone '{1}' applies to entire grid, this can't be right", ProtoMap.Name, ProtoMap.DisabledZone.Name);
				return null;
			}

			BitSet mapDisabledCells = new BitSet(ProtoMap.CellCountTotal, false, true);
			ProtoMap.DisabledZone.Area.PopulateCellStates(ProtoMap, mapDisabledCells, true);
			return mapDisabledCells;
		}

		public MapGridCell GetCell(FVector2 pos)
		{
			Vec2i16 gridPos = pos.ToVec2i16();
			return GetCell(gridPos);
		}

		/// <summary>
		/// Any index outside 0..Cells.Length-1 gives null instead of an exception, so callers must
		/// check the result.
		/// </summary>
		public MapGridCell GetCell(Vec2i16 pos)
		{
			int index = ProtoMap.ConvertGridCoordsToGridIndex(pos);
			if (index < 0 || index >= Cells.Length)
				return null;
			return Cells[index];
		}
		
		/// <summary>
		/// -1 marks an unplaced slot. The fringe refresh, AddToCells and RemoveFromCells all test
		/// for it, and RemoveFromCells uses this method to mark an object as off the grid.
		/// </summary>
		void ClearCellIndices(int[] cellIndices)
		{
			for (int i = 0; i < cellIndices.Length; ++i)
			{
				cellIndices[i] = -1;
			}
		}

		/// <summary>
		/// Writes the cell indices covered by the footprint into cellIndices, in the order
		/// ProtoMap.Cells yields them. A length mismatch only asserts. Slots that get no cell stay
		/// -1, and extra cells beyond the array assert and stop the loop.
		/// </summary>
		public void PopulateCellIndices(Vec2i16 lowerLeftCorner, Vec2i16 footprint, int[] cellIndices)
		{
			if (cellIndices == null)
			{
				BFDebug.Assert("cellIndices != null");
				return;
			}

			if (cellIndices.Length != footprint.x * footprint.y)
			{
				BFDebug.Assert("cellIndices length {0} doesn't jive with footprint {1}", cellIndices.Length, footprint);
			}

			ClearCellIndices(cellIndices);

			int cellIndicesIndex = 0;
			foreach (var cellPos in ProtoMap.Cells(lowerLeftCorner, footprint))
			{
				if (cellIndicesIndex >= cellIndices.Length)
				{
					BFDebug.Assert("OOB: position={0}, footprint={1}, indices#={2}", lowerLeftCorner, footprint, cellIndices.Length);
					break;
				}

				cellIndices[cellIndicesIndex++] = cellPos.Index;
			}
		}

		/// <summary>
		/// Builds an obstruction mask into query.CellResults. For pathable-area queries, matching
		/// single-type terrains are folded in first. Then the disabled, static and either attacker
		/// or defender obstruction layers are folded in, unless every contributing terrain was Air.
		/// </summary>
		public void QueryObstructionCells(MapGridObstructionsQuery query)
		{
			BitSet cellResults = query.CellResults;
			if (!ValidateGridCellStatesParameter(cellResults))
			{
				return;
			}

			if (!query.DontClearCellResultsFirst)
			{
				cellResults.Clear();
			}

			// MapDisabledCells are considered to be "Air" obstructions
			bool atLeastOneNonAirTerrain = true;
			// Static terrains are chosen when dynamic obstructions are excluded; otherwise the
			// defender or attacker dynamic variant is used, depending on the query.
			if (query.IsForPathableAreas)
			{
				MapGridTerrain[] terrainsSrc;
				if (query.ExcludeDynamicObstructions)
				{
					terrainsSrc = StaticTerrains;
				}
				else if (query.ForDefender)
				{
					terrainsSrc = DynamicDefenderTerrains;
				}
				else
				{
					terrainsSrc = DynamicTerrains;
				}

				// Cleared here and set again only by a contributing non-Air terrain. For queries
				// that are not about pathable areas it stays true, so the obstruction layers
				// always apply to them.
				atLeastOneNonAirTerrain = false;
				foreach (MapGridTerrain terrain in terrainsSrc)
				{
					// Only single-type terrains that share a type with IncludeTerrainTypes
					// contribute. With Land requested, a {Land,Water} terrain is skipped because
					// its cardinality is 2, a {Land} terrain is used, and a {Water} terrain is
					// skipped.
					if (terrain.TerrainTypes.Cardinality > 1 || terrain.TerrainTypes.And(query.IncludeTerrainTypes).IsAllClear)
					{
						continue;
					}

					// The obstruction layers below apply only when at least one contributing
					// terrain is not Air, since Air is not blocked by them.
					if (!terrain.TerrainTypes.Test(TerrainType.Air))
					{
						atLeastOneNonAirTerrain = true;
					}

					query.UpdateWithTerrain(terrain);
				}
			}

			if (atLeastOneNonAirTerrain)
			{
				if (mMapDisabledCells != null)
				{
					query.UpdateWithObstructions(mMapDisabledCells);
				}

				// static obstruction cells are always defender-only obstructions
				query.UpdateWithObstructions(mStaticObstructionCells);

				// defender's obstructions are completely different, don't merge them together
				if (query.ForDefender)
				{
					query.UpdateWithObstructions(DefenderDynamicObstructionCells);
					// The chosen set is handed to the query both as a plain obstruction layer and
					// as its dynamic layer. The attacker branch below passes
					// PathingCellObstructions and DynamicObstructionCells instead.
					query.UpdateWitDynamicObstructions(DefenderDynamicObstructionCells);
				}
				else
				{
					query.UpdateWithObstructions(PathingCellObstructions);
					query.UpdateWitDynamicObstructions(DynamicObstructionCells);
				}
			}
		}
		#endregion

		#region Loosely Defined Cells
		/// <summary>
		/// Called from Add and Remove. Outside delayed mode, a change to a deployable expansion
		/// block rebuilds every fringe cell from scratch. Other objects leave the fringe layer
		/// alone.
		/// </summary>
		void UpdateFringeExpansionCells(RTSSimObject changedObj)
		{
			if (DelayFringeExpansionCellsRefreshing)
			{
				// for fringe expansions, an improperly placed obj isn't an fringe expansion anymore
				// so instead of trying to figure him out, just complete clear all of them and
				// rebuild fringe cells from scratch
				return;
			}

			if (!SimObjectExpansionData.DeployableExpansionBlock(changedObj))
			{
				return;
			}
			
			RefreshFringeExpansionCellStates();
		}

		/// <summary>	Refresh fringe expansion cell states from scratch	</summary>
		public void RefreshFringeExpansionCellStates()
		{
			// The delay flag is read and cleared before the rebuild, so this call also ends
			// delayed mode. PostprocessSim runs before any ExpansionData is read.
			var pendingExpansionRefreshing = DelayFringeExpansionCellsRefreshing;
			DelayFringeExpansionCellsRefreshing = false;
			SimObjectExpansionData.PostprocessSim(Simulation);
			FringeExpansionCells.Clear();

			foreach (var kvPair in Simulation.InstanceTable)
			{
				var obj = kvPair.Value;
				if (!SimObjectExpansionData.DeployableExpansionBlock(obj))
				{
					continue;
				}

				// FringeCells holds footprint-local slot numbers. MapCellIndices turns each slot
				// into a grid cell index, and -1 marks a slot that was never placed.
				foreach (var idx in obj.ExpansionData.FringeCells.SetBitIndices)
				{
					var cellIndex = obj.MapCellIndices[idx];
					if (cellIndex == -1)
					{
						// unplaced fringe cells don't count
						continue;
					}

					FringeExpansionCells[cellIndex] = true;
				}

				// Only a refresh that ends delayed mode also clears the static, pathing and
				// deployment bits under each expansion's fringe cells.
				if (pendingExpansionRefreshing)
				{
					// do not clear cells if this is the first time we check in, it might incorrectly
					// clear cells for expansions placed after this one
					ClearFringeExpansionCellsFromOtherObstructions(obj);
				}
			}
		}

		/// <summary>
		/// Fringe cells count as walkable, so any static, pathing or deployment obstruction already
		/// written under them is wiped. Unplaced fringe indices are skipped, as in the refresh
		/// loop above.
		/// </summary>
		void ClearFringeExpansionCellsFromOtherObstructions(RTSSimObject fringeExpansion)
		{
			if (!SimObjectExpansionData.DeployableExpansionBlock(fringeExpansion))
			{
				BFDebug.Assert("{0} isn't a fringe expansion :|", fringeExpansion);
				return;
			}

			foreach (var idx in fringeExpansion.ExpansionData.FringeCells.SetBitIndices)
			{
				var cellIndex = fringeExpansion.MapCellIndices[idx];
				if (cellIndex == -1)
				{
					continue;
				}
				// Deployment cells are cleared only when the grid keeps them, which is battle
				// simulations only.
				mStaticObstructionCells[cellIndex] = false;
				PathingCellObstructions[cellIndex] = false;
				if (DeploymentCellsAreNeeded)
				{
					DeploymentCellObstructions[cellIndex] = false;
				}
			}
		}
		#endregion

		#region Gutters
		/// <summary>
		/// Passes the live exclusion set itself, so UpdateBuildingGutterCells skips its copy step
		/// and keeps the current exclusions.
		/// </summary>
		public void UpdateBuildingGutterCellsUsingCurrentObjectExclusionSet()
		{
			UpdateBuildingGutterCells(BuildingsExcludedFromGutterCells);
		}

		/// <summary>
		/// A null or empty argument clears the exclusions. Any other set is copied into
		/// BuildingsExcludedFromGutterCells. Then the gutter layer is rebuilt from scratch for
		/// every building with a non-zero GutterSize, excluded ids skipped.
		/// </summary>
		public void UpdateBuildingGutterCells(HashSet<int> excludeBuildingIds = null)
		{
			if (!BuildingGuttersAreNeeded)
			{
				return;
			}

			if (excludeBuildingIds == null || excludeBuildingIds.Count == 0)
			{
				BuildingsExcludedFromGutterCells.Clear();
			}
			else if (excludeBuildingIds != BuildingsExcludedFromGutterCells)
			{
				BuildingsExcludedFromGutterCells.Clear();
				foreach (int objId in excludeBuildingIds)
				{
					BuildingsExcludedFromGutterCells.Add(objId);
				}
			}

			BuildingGutterCells.Clear();

			InstanceTable instTbl = Simulation.InstanceTable;
			foreach (var kvPair in instTbl)
			{
				if (BuildingsExcludedFromGutterCells.Contains(kvPair.Key))
				{
					continue;
				}

				if (kvPair.Value.ProtoBuilding == null)
				{
					continue;
				}

				RTSSimObject bldg = kvPair.Value;
				if (bldg.ProtoBuilding.GutterSize == 0)
				{
					continue;
				}

				Vec2i16 buildingPos = bldg.Position.ToVec2i16();
				PopulateBuildingGutterCells(BuildingGutterCells, bldg.ProtoBuilding, buildingPos, true);
			}
		}
		
		/// <summary>
		/// Collects gutter rings for a prototype at several candidate positions. The mask is
		/// cleared first unless updateOrRefresh is true, in which case new rings are ORed into what
		/// is already there.
		/// </summary>
		public void PopulatePotentialBuildingGutterCells(BitSet potentialCells, ProtoBuilding protoBuilding, IEnumerable<Vec2i16> positions, bool updateOrRefresh = false)
		{
			if (!BuildingGuttersAreNeeded)
			{
				return;
			}

			if (protoBuilding.GutterSize == 0)
			{
				return;
			}

			if (!updateOrRefresh)
			{
				potentialCells.Clear();
			}
			foreach (Vec2i16 position in positions)
			{
				PopulateBuildingGutterCells(potentialCells, protoBuilding, position, true);
			}
		}

		/// <summary>
		/// The ring is the gutter-adjusted rectangle minus the pathing-adjusted body, and every
		/// ring cell is set to obstructed. objUpper is the inclusive far corner: with body corner
		/// (10,10) and footprint (3,3) it is (12,12).
		/// </summary>
		void PopulateBuildingGutterCells(BitSet buildingGutterCells, ProtoBuilding protoBuilding, Vec2i16 position, bool obstructed = true)
		{
			KeyValuePair<Vec2i16, Vec2i16> objPosAndFootprint = protoBuilding.GetWorldPositionAdjustedForPathingMod(position);
			KeyValuePair<Vec2i16, Vec2i16> expPosAndFootprint = protoBuilding.GetWorldPositionAdjustedForGutters(position);

			Vec2i16 objLower = objPosAndFootprint.Key;
			Vec2i16 objUpper = objLower + objPosAndFootprint.Value - Vec2i16.One;
			foreach (GridCellPosition truePos in ProtoMap.Cells(expPosAndFootprint.Key, expPosAndFootprint.Value))
			{
				if ((truePos.Coords >= objLower) && (truePos.Coords <= objUpper))
				{
					continue;
				}
				buildingGutterCells[truePos.Index] = obstructed;
			}
		}
		#endregion

		#region Modified Obstructions		
		/// <summary>
		/// One tracked change. OldPosition of NegativeOne means the obstruction was added, and
		/// NewPosition of NegativeOne means it was removed; UpdateModifiedTerrainCells skips such
		/// non-positive positions.
		/// </summary>
		struct ModifiedObstructionData
		{
			public Vec2i16 Footprint;
			public Vec2i16 OldPosition;
			public Vec2i16 NewPosition;
			public BitVector32 TerrainTypes;
			public bool IsStaticObstruction;

			public ModifiedObstructionData(BitVector32 terrainTypes, Vec2i16 footprint, Vec2i16 oldPos, Vec2i16 newPos, bool isStaticObs = false)
			{
				Footprint = footprint;
				OldPosition = oldPos;
				NewPosition = newPos;
				TerrainTypes = terrainTypes;
				IsStaticObstruction = isStaticObs;
			}
		}

		/// <summary>
		/// Allocated per terrain type on first use by BuildModifiedTerrainCells. The static entries
		/// exist only if a tracking period ever included a static obstruction, so both arrays may
		/// hold nulls.
		/// </summary>
		BitSet[] mModifiedStaticTerrainCells;
		BitSet[] mModifiedDynamicTerrainCells;
		
		/// <summary>
		/// Allocated by the first RefreshTerrainData. If they are still null, the incremental
		/// refresh asserts and returns because nothing was ever initialized.
		/// </summary>
		BitSet mTerrainsWorkingMemoryStaticObstructions;
		BitSet mTerrainsWorkingMemoryDynamicObstructions;
		BitSet mTerrainsWorkingMemoryDefenderDynamicObstructions;
		BitSet mTerrainsWorkingMemoryObstructions;
		BitSet mTerrainsWorkingMemoryProcessedCells;

		/// <summary>
		/// Scratch copy that lets the attacker and defender dynamic passes start from the same
		/// modified-cell set.
		/// </summary>
		BitSet mTempModifiedDynamicTerrainCells;
		
		/// <summary>
		/// In non-tracking grids (all but battle simulations) this is a no-op. Otherwise it clears
		/// the static flag, the touched-terrain bits and all tracked entries.
		/// </summary>
		public void ResetLatestModifiedObstructions()
		{
			if (!TrackModifiedObstructions)
			{
				return;
			}

			LatestModifiedObstructionsIncludesStatics = false;
			mLatestModifiedTerrains.Clear();
			mLatestModifiedObstructions.Clear();
		}

		public void FlushLatestModifiedObstructions()
		{
			if (!TrackModifiedObstructions)
			{
				return;
			}

			// The refresh reads the tracked entries, so the reset has to come after it; reversing
			// the two would leave nothing to refresh.
			RefreshTerrainDataWithModifiedObstructions();
			ResetLatestModifiedObstructions();

			// important to clear this separately, since it might not have refreshed all of its
			// dependencies (static/dynamic data)
			foreach (BitSet bs in mModifiedStaticTerrainCells)
			{
				if (bs != null)
				{
					bs.Clear();
				}
			}
			foreach (BitSet bs in mModifiedDynamicTerrainCells)
			{
				if (bs != null)
				{
					bs.Clear();
				}
			}
		}

		/// <summary>
		/// The static flag is assigned with |=, so once any tracked object in this period is
		/// static, the flag stays set. Every entry recorded after that is stored as static,
		/// whatever the object itself is.
		/// </summary>
		public bool TrackAddedObstruction(RTSSimObject obj)
		{
			if (!TrackModifiedObstructions)
			{
				return false;
			}

			ModifiedObstructionData modData;
			if (mLatestModifiedObstructions.TryGetValue(obj.InstanceID, out modData))
			{
				BFDebug.Assert("Tried to track addition of obstruction {0} when an entry for it already exists: {1} to {2}", obj, modData.OldPosition, modData.NewPosition);
				return false;
			}


			// An added obstruction is recorded with OldPosition NegativeOne, so only the new
			// footprint area is marked as modified.
			BitVector32 terrainTypes = GetObstructionTerrainTypes(obj);
			mLatestModifiedTerrains |= terrainTypes;

			modData = new ModifiedObstructionData(terrainTypes, obj.Proto.Footprint, Vec2i16.NegativeOne, obj.Position.ToVec2i16(), LatestModifiedObstructionsIncludesStatics |= obj.IsStaticObstruction);
			mLatestModifiedObstructions.Add(obj.InstanceID, modData);
			return true;
		}

		public bool TrackRemovedObstruction(RTSSimObject obj)
		{
			if (!TrackModifiedObstructions)
			{
				return false;
			}

			ModifiedObstructionData modData;
			if (mLatestModifiedObstructions.TryGetValue(obj.InstanceID, out modData))
			{
				BFDebug.Assert("Tried to track removal of obstruction {0} when an entry for it already exists: {1} to {2}", obj, modData.OldPosition, modData.NewPosition);
				return false;
			}

			BitVector32 terrainTypes = GetObstructionTerrainTypes(obj);
			mLatestModifiedTerrains |= terrainTypes;

			// A removal stores the current position as old and NegativeOne as new, so only the
			// vacated area is marked.
			modData = new ModifiedObstructionData(terrainTypes, obj.Proto.Footprint, obj.Position.ToVec2i16(), Vec2i16.NegativeOne, LatestModifiedObstructionsIncludesStatics |= obj.IsStaticObstruction);
			mLatestModifiedObstructions.Add(obj.InstanceID, modData);
			return true;
		}
		
		public bool TrackMovedObstruction(RTSSimObject obj, Vec2i16 oldPos, Vec2i16 newPos)
		{
			if (!TrackModifiedObstructions)
			{
				return false;
			}

			ModifiedObstructionData modData;
			if (mLatestModifiedObstructions.TryGetValue(obj.InstanceID, out modData))
			{
				BFDebug.Assert("Tried to track movement of obstruction {0} when an entry for it already exists: {1} to {2}", obj, modData.OldPosition, modData.NewPosition);
				return false;
			}

			BitVector32 terrainTypes = GetObstructionTerrainTypes(obj);
			mLatestModifiedTerrains |= terrainTypes;

			// Both positions are marked, so a move dirties the area around the old footprint and
			// around the new one.
			modData = new ModifiedObstructionData(terrainTypes, obj.Proto.Footprint, oldPos, newPos, LatestModifiedObstructionsIncludesStatics |= obj.IsStaticObstruction);
			mLatestModifiedObstructions.Add(obj.InstanceID, modData);
			return true;
		}

		/// <summary>
		/// Reads obj.ProtoBuilding without a null check, so it expects buildings only. An empty
		/// PlaceableAreas with placeable grid apps becomes Land plus Water. An empty set with no
		/// grid apps comes back empty, and that entry then touches no terrain.
		/// </summary>
		static BitVector32 GetObstructionTerrainTypes(RTSSimObject obj)
		{
			BitVector32 terrainTypes = new BitVector32();
			ProtoBuilding protoBuilding = obj.ProtoBuilding;

			terrainTypes = protoBuilding.PlaceableAreas;
			if (terrainTypes.IsAllClear && protoBuilding.PlaceableGridApps.Count > 0)
			{
				// if there's no placeable area, assume building is for both land and water
				terrainTypes.Set(TerrainType.Land, true);
				terrainTypes.Set(TerrainType.Water, true);
			}
			return terrainTypes;
		}

		/// <summary>
		/// For each touched terrain type, the modified-cell sets are allocated or cleared; the
		/// static one only when statics were tracked. Every tracked entry is then stamped into
		/// them.
		/// </summary>
		void BuildModifiedTerrainCells()
		{
			bool includeStaticObstructions = LatestModifiedObstructionsIncludesStatics;
			foreach (int terrainTypeIndex in mLatestModifiedTerrains.SetBitIndices)
			{
				if (mModifiedDynamicTerrainCells[terrainTypeIndex] == null)
				{
					if (includeStaticObstructions)
					{
						mModifiedStaticTerrainCells[terrainTypeIndex] = new BitSet(ProtoMap.CellCountTotal, false, true);
					}
					mModifiedDynamicTerrainCells[terrainTypeIndex] = new BitSet(ProtoMap.CellCountTotal, false, true);
				}
				else
				{
					if (includeStaticObstructions)
					{
						if (mModifiedStaticTerrainCells[terrainTypeIndex] == null)
						{
							mModifiedStaticTerrainCells[terrainTypeIndex] = new BitSet(ProtoMap.CellCountTotal, false, true);
						}
						else
						{
							mModifiedStaticTerrainCells[terrainTypeIndex].Clear();
						}
					}
					mModifiedDynamicTerrainCells[terrainTypeIndex].Clear();
				}
			}

			foreach (var kvp in mLatestModifiedObstructions)
			{
				UpdateModifiedTerrainCells(kvp.Value);
			}
		}

		void UpdateModifiedTerrainCells(ModifiedObstructionData data)
		{
			// The loop takes DynamicTerrains at each set bit index of the entry's terrain types.
			// Terrains where units cannot path are skipped, and the margin comes from that
			// terrain's largest unit footprint.
			foreach (int terrainTypeIndex in data.TerrainTypes.SetBitIndices)
			{
				MapGridTerrain terrain = DynamicTerrains[terrainTypeIndex];
				if (terrain.UnitsCanNotPathHere)
				{
					continue;
				}

				Vec2i16 unitFootprint = new Vec2i16(terrain.MaxUnitFootprint, terrain.MaxUnitFootprint);

				// update dynamic data
				BitSet modifiedTerrainCells = mModifiedDynamicTerrainCells[terrainTypeIndex];
				UpdateModifiedTerrainCells(data, modifiedTerrainCells, unitFootprint);

				// update static data if the obstruction is static
				if (data.IsStaticObstruction)
				{
					modifiedTerrainCells = mModifiedStaticTerrainCells[terrainTypeIndex];
					UpdateModifiedTerrainCells(data, modifiedTerrainCells, unitFootprint);
				}
			}
		}

		/// <summary>
		/// Marks the footprint grown by the unit footprint on every side, at whichever positions
		/// are positive. A 2x2 footprint at (20,20) with maximum unit footprint 3 marks the 8x8
		/// block starting at (17,17).
		/// </summary>
		void UpdateModifiedTerrainCells(ModifiedObstructionData data, BitSet modifiedTerrainCells, Vec2i16 maxUnitFootprint)
		{
			if (data.OldPosition.IsPositive)
			{
				Vec2i16 cellPos = data.OldPosition - maxUnitFootprint;
				Vec2i16 footprint = data.Footprint + maxUnitFootprint * 2;
				foreach (GridCellPosition gcp in ProtoMap.Cells(cellPos, footprint))
				{
					modifiedTerrainCells[gcp.Index] = true;
				}
			}
			if (data.NewPosition.IsPositive)
			{
				Vec2i16 cellPos = data.NewPosition - maxUnitFootprint;
				Vec2i16 footprint = data.Footprint + maxUnitFootprint * 2;
				foreach (GridCellPosition gcp in ProtoMap.Cells(cellPos, footprint))
				{
					modifiedTerrainCells[gcp.Index] = true;
				}
			}
		}
		#endregion

		#region Dynamic Obstruction
		/// <summary>
		/// The id is the list count at creation and is never reused, because removal only nulls the
		/// slot; the count is cast to short. Builder simulations get null and an assert.
		/// </summary>
		public SimObjectDynamicObstructionData NewDynamicObstructionData(RTSSimObject obj)
		{
			if (DynamicObstructions == null)
			{
				BFDebug.Assert("Requesting dyn obstruction data for {0} when sim/grid doesn't support them", obj);
				return null;
			}

			short objId = (short)DynamicObstructions.Count;
			var data = new SimObjectDynamicObstructionData(obj, objId);
			DynamicObstructions.Add(data);
			return data;
		}
		
		/// <summary>
		/// Writes the obstruction's id, or -1 on removal, into every footprint cell and adjusts the
		/// active count. Once the count exceeds five the small map is emptied; at five or fewer,
		/// adds insert only cells not yet present (so the first id wins) and removals delete their
		/// cells.
		/// </summary>
		void UpdateCellToDynamicObstructionIdMap(RTSSimObject dynamicObs, Vec2i16 position, Vec2i16 footprint, bool obstructed)
		{
			if (DynamicObstructions == null)
			{
				// doesn't support dynamic obstructions
				return;
			}

			short dynObsId = dynamicObs.DynamicObstructionData.Id;
			short mapValue = obstructed ? dynObsId : (short)-1;
			foreach (GridCellPosition truePos in ProtoMap.Cells(position, footprint))
			{
				CellToDynamicObstructionIdMap[truePos.Index] = mapValue;
			}

			mActiveDynamicObstructions += obstructed ? 1 : -1;
			if (obstructed)
			{
				if (mActiveDynamicObstructions > 5)
				{
					mCellToDynamicObstructionIdSmallMap.Clear();
				}
				else 
				{
					foreach (GridCellPosition truePos in ProtoMap.Cells(position, footprint))
					{
						if (!mCellToDynamicObstructionIdSmallMap.ContainsKey(truePos.Index))
						{
							mCellToDynamicObstructionIdSmallMap.Add(truePos.Index, mapValue);
						}
					}
				}
			}
			else
			{
				if (mActiveDynamicObstructions <= 5)
				{
					foreach (GridCellPosition truePos in ProtoMap.Cells(position, footprint))
					{
						mCellToDynamicObstructionIdSmallMap.Remove(truePos.Index);
					}
				}
			}

			// On removal the slot is nulled rather than removed, so the indices of later
			// obstructions keep matching their ids.
			DynamicObstructions[dynObsId] = obstructed ? dynamicObs.DynamicObstructionData : null;
		}

		/// <summary>
		/// Returns -1 when nothing is active. Otherwise a non-empty small map answers on its own
		/// and gives -1 for any cell it lacks; only an empty small map falls back to the full
		/// per-cell array.
		/// </summary>
		public int GetCellDynamicObstructionId(GridCellPosition cell)
		{
			if (!HasActiveDynamicObstructions)
			{
				return -1;
			}
			if (mCellToDynamicObstructionIdSmallMap.Count > 0)
			{
				int idx;
				if (mCellToDynamicObstructionIdSmallMap.TryGetValue(cell.Index, out idx))
				{
					return idx;
				}
				return -1;
			}

			short dynamicObstructionId = CellToDynamicObstructionIdMap[cell.Index];
			return dynamicObstructionId;
		}
		#endregion

		#region TerrainData
		/// <summary>
		/// Full rebuild. The working masks are allocated once and cleared on later calls. Each of
		/// the three obstruction queries runs only when its source layer has bits, so a skipped
		/// query leaves an empty mask. Every terrain slot is then recomputed.
		/// </summary>
		public void RefreshTerrainData()
		{
			if (mTerrainsWorkingMemoryStaticObstructions == null)
			{
				mTerrainsWorkingMemoryStaticObstructions = new BitSet(ProtoMap.CellCountTotal, false, true);
				mTerrainsWorkingMemoryDynamicObstructions = new BitSet(ProtoMap.CellCountTotal, false, true);
				mTerrainsWorkingMemoryDefenderDynamicObstructions = new BitSet(ProtoMap.CellCountTotal, false, true);
				mTerrainsWorkingMemoryObstructions = new BitSet(ProtoMap.CellCountTotal, false, true);
				mTerrainsWorkingMemoryProcessedCells = new BitSet(ProtoMap.CellCountTotal, false, true);
			}
			else
			{
				mTerrainsWorkingMemoryStaticObstructions.Clear();
				mTerrainsWorkingMemoryDynamicObstructions.Clear();
				mTerrainsWorkingMemoryDefenderDynamicObstructions.Clear();
				mTerrainsWorkingMemoryObstructions.Clear();
				mTerrainsWorkingMemoryProcessedCells.Clear();
			}

			// static
			MapGridObstructionsQuery query = MapGridObstructionsQuery.ForObstructions(mTerrainsWorkingMemoryStaticObstructions, true, false, false);
			if (mStaticObstructionCells.Cardinality > 0) // skip completely if there's no static obs
			{
				query.Execute(this);
			}

			// dynamic
			query = MapGridObstructionsQuery.ForObstructions(mTerrainsWorkingMemoryDynamicObstructions, false, false, false);
			if (DynamicObstructionCells.Cardinality > 0)
			{
				query.Execute(this);
			}

			// dynamic defender
			query = MapGridObstructionsQuery.ForObstructions(mTerrainsWorkingMemoryDefenderDynamicObstructions, false, false, true);
			if (DefenderDynamicObstructionCells.Cardinality > 0)
			{
				query.Execute(this);
			}

			for (int terrainTypesIndex = 0; terrainTypesIndex < StaticTerrains.Length; terrainTypesIndex++)
			{
				MapGridTerrain terrain = StaticTerrains[terrainTypesIndex];
				MapGridTerrain dynTerrain = DynamicTerrains[terrainTypesIndex];
				MapGridTerrain dynTerrainDefender = DynamicDefenderTerrains[terrainTypesIndex];

				// CellsInTerrain is fixed across both static and dynamic
				terrain.CalculateCellsInTerrain();
				dynTerrain.SyncFixedData(terrain);
				dynTerrainDefender.SyncFixedData(terrain);

				// obstructions
				terrain.CalculateCellsClearance(mTerrainsWorkingMemoryStaticObstructions, mTerrainsWorkingMemoryObstructions, mTerrainsWorkingMemoryProcessedCells);
				terrain.CalculatePathableCellsByFootprint();
				// Both dynamic variants are computed only when the attacker dynamic layer has
				// bits; otherwise both copy the static result. Clusters are computed for static
				// terrains only.
				if (DynamicObstructionCells.Cardinality > 0)
				{
					dynTerrain.CalculateCellsClearance(mTerrainsWorkingMemoryDynamicObstructions, mTerrainsWorkingMemoryObstructions, mTerrainsWorkingMemoryProcessedCells);
					dynTerrain.CalculatePathableCellsByFootprint();
					dynTerrainDefender.CalculateCellsClearance(mTerrainsWorkingMemoryDefenderDynamicObstructions, mTerrainsWorkingMemoryObstructions, mTerrainsWorkingMemoryProcessedCells);
					dynTerrainDefender.CalculatePathableCellsByFootprint();
				}
				else
				{
					// make sure dynamic terrains are setup to match their static counterparts since there are no dynamic obstructions in game
					dynTerrain.SyncVariableData(terrain);
					dynTerrainDefender.SyncVariableData(terrain);
				}

				// cluster
				terrain.CalculateClusters();
			}
		}
		
		/// <summary>
		/// Incremental counterpart of RefreshTerrainData. It reruns the obstruction queries, then
		/// recalculates clearance only inside the modified cells, per terrain type and only for
		/// terrains containing that type.
		/// </summary>
		void RefreshTerrainDataWithModifiedObstructions()
		{
			if (mLatestModifiedTerrains.IsAllClear)
			{
				// no obstruction changes since last refresh
				return;
			}

			if (mTerrainsWorkingMemoryStaticObstructions == null)
			{
				BFDebug.Assert("Trying to refresh terrain data when it was never initialized");
				return;
			}

			BuildModifiedTerrainCells();
			mTerrainsWorkingMemoryObstructions.Clear();

			// static
			MapGridObstructionsQuery query = MapGridObstructionsQuery.ForObstructions(mTerrainsWorkingMemoryStaticObstructions, true, false, false);
			// The static query reruns only when static obstructions were tracked in this period
			// and any exist. Otherwise the static working mask keeps its previous contents.
			if (LatestModifiedObstructionsIncludesStatics && mStaticObstructionCells.Cardinality > 0) // skip if no static obs
			{
				query.Execute(this);
			}

			// dynamic
			query = MapGridObstructionsQuery.ForObstructions(mTerrainsWorkingMemoryDynamicObstructions, false, false, false);
			if (DynamicObstructionCells.Cardinality > 0)
			{
				query.Execute(this);
			}

			// dynamic defender
			query = MapGridObstructionsQuery.ForObstructions(mTerrainsWorkingMemoryDefenderDynamicObstructions, false, false, true);
			if (DefenderDynamicObstructionCells.Cardinality > 0)
			{
				query.Execute(this);
			}


			for (TerrainType terrainType = TerrainType.Land; (int)terrainType < mModifiedStaticTerrainCells.Length; terrainType++)
			{
				BitSet possibleModifiedCells;

				// real terrain types
				possibleModifiedCells = LatestModifiedObstructionsIncludesStatics ? mModifiedStaticTerrainCells[(int)terrainType] : null;
				if (possibleModifiedCells != null && possibleModifiedCells.Cardinality > 0)
				{
					// iterate through all terrains of this terrain type
					for (int terrainTypesIndex = 0; terrainTypesIndex < StaticTerrains.Length; terrainTypesIndex++)
					{
						MapGridTerrain terrain = StaticTerrains[terrainTypesIndex];
						if (!terrain.TerrainTypes.Test(terrainType))
						{
							continue;
						}

						terrain.RecalculateCellsClearance(mTerrainsWorkingMemoryStaticObstructions, mTerrainsWorkingMemoryObstructions, possibleModifiedCells);
						terrain.RecalculatePathableCellsByFootprint();
					}
				}

				// dynamic terrains
				possibleModifiedCells = mModifiedDynamicTerrainCells != null ? mModifiedDynamicTerrainCells[(int)terrainType] : null;
				if (possibleModifiedCells != null && possibleModifiedCells.Cardinality > 0)
				{
					// copy the list since we're about to refresh both dyn and dynDefender terrains
					if (mTempModifiedDynamicTerrainCells == null)
					{
						mTempModifiedDynamicTerrainCells = new BitSet(possibleModifiedCells.Length, false, true);
					}
					mTempModifiedDynamicTerrainCells.Clear();
					mTempModifiedDynamicTerrainCells.Or(possibleModifiedCells);

					for (int terrainTypesIndex = 0; terrainTypesIndex < DynamicTerrains.Length; terrainTypesIndex++)
					{
						MapGridTerrain terrain = DynamicTerrains[terrainTypesIndex];
						if (!terrain.TerrainTypes.Test(terrainType))
						{
							continue;
						}

						terrain.RecalculateCellsClearance(mTerrainsWorkingMemoryDynamicObstructions, mTerrainsWorkingMemoryObstructions, possibleModifiedCells);
						terrain.RecalculatePathableCellsByFootprint();
					}

					possibleModifiedCells.Clear();
					possibleModifiedCells.Or(mTempModifiedDynamicTerrainCells);

					for (int terrainTypesIndex = 0; terrainTypesIndex < DynamicDefenderTerrains.Length; terrainTypesIndex++)
					{
						MapGridTerrain terrain = DynamicDefenderTerrains[terrainTypesIndex];
						if (!terrain.TerrainTypes.Test(terrainType))
						{
							continue;
						}

						terrain.RecalculateCellsClearance(mTerrainsWorkingMemoryDefenderDynamicObstructions, mTerrainsWorkingMemoryObstructions, possibleModifiedCells);
						terrain.RecalculatePathableCellsByFootprint();
					}
				}
			}
		}
		#endregion

		#region Objects
		/// <summary>
		/// Building-inspection-only battle objects skip every grid layer and only join the cell
		/// lists. For other buildings, the fringe update runs before the obstruction layers, so the
		/// carving of fringe cells sees the current fringe state.
		/// </summary>
		public void Add(RTSSimObject obj)
		{
			if (obj == null)
			{
				BFDebug.Assert("obj != null");
				return;
			}

			Team team = Team.None;
			RTSBattleObject battleObject = obj as RTSBattleObject;
			if (battleObject != null)
			{
				team = battleObject.Team;
			}

			if (obj.ProtoBuilding != null)
			{
				if (battleObject == null || !battleObject.IsForBuilderInspectionOnly) // need to pay attention to ghosts for extra checks in placement
				{
					Vec2i16 position = obj.Position.ToVec2i16();

					UpdateFringeExpansionCells(obj);
					SetObstructionForProtoBuildingAtPosition(obj, position, true);
					SetDeploymentObstructionForProtoBuildingAtPosition(obj, position, true);
					PopulateBuildingGutterCells(BuildingGutterCells, obj.ProtoBuilding, position);
				}
			}

			AddToCells(obj, team);
		}

		/// <summary>
		/// The reverse of Add: the object leaves its cell lists first, then its building layers are
		/// written with obstructed set to false at its current position.
		/// </summary>
		public void Remove(RTSSimObject obj)
		{
			if (obj == null)
			{
				BFDebug.Assert("obj != null");
				return;
			}

			Team team = Team.None;
			RTSBattleObject battleObject = obj as RTSBattleObject;
			if (battleObject != null)
			{
				team = battleObject.Team;
			}

			RemoveFromCells(obj, team);

			if (obj.ProtoBuilding != null)
			{
				if (battleObject == null || !battleObject.IsForBuilderInspectionOnly) // need to pay attention to ghosts for extra checks in placement
				{
					Vec2i16 position = obj.Position.ToVec2i16();

					UpdateFringeExpansionCells(obj);
					SetObstructionForProtoBuildingAtPosition(obj, position, false);
					SetDeploymentObstructionForProtoBuildingAtPosition(obj, position, false);
					PopulateBuildingGutterCells(BuildingGutterCells, obj.ProtoBuilding, position, false);
				}
			}
		}

		/// <summary>
		/// RemoveFromCells clears the object's stored MapCellIndices, and AddToCells then
		/// recomputes them through UpdateMapCellPosition. The building layers are removed and
		/// re-added at obj.Position both times.
		/// </summary>
		public void UpdateForNewPosition(RTSSimObject obj)
		{
			Remove(obj);
			Add(obj);
		}

		/// <summary>
		/// Objects without MapCellIndices are ignored. Every placed cell is marked populated, and a
		/// team bit is set only when MapGridCell.Add reports a team change.
		/// </summary>
		void AddToCells(RTSSimObject obj, Team unitTeam)
		{
			if (obj == null || obj.MapCellIndices == null)
			{
				return;
			}

			obj.UpdateMapCellPosition(this);
			BitSet teamCells = null;
			if (unitTeam != Team.None)
			{
				teamCells = (unitTeam == Team.Attacker ? mAttackerCells : mDefenderCells);
			}

			foreach (int cellIndex in obj.MapCellIndices)
			{
				if (cellIndex == -1)
				{
					BFDebug.Assert("cellIndex != -1. {0}", obj);
					continue;
				}

				bool teamCellUpdate = mGridCells[cellIndex].Add(obj, unitTeam);
				mPopulatedCells[cellIndex] = true;
				if (teamCellUpdate)
				{
					teamCells[cellIndex] = true;
				}
			}
		}

		/// <summary>
		/// The populated bit is cleared only when the cell becomes empty. Team bits are re-read
		/// from TeamsInCell, because other objects of the same team may still be there. At the end,
		/// every index is reset to -1.
		/// </summary>
		void RemoveFromCells(RTSSimObject obj, Team unitTeam)
		{
			if (obj == null || obj.MapCellIndices == null)
			{
				return;
			}

			foreach (int cellIndex in obj.MapCellIndices)
			{
				if (cellIndex == -1)
				{
					continue;
				}
				MapGridCell cell = mGridCells[cellIndex];

				bool teamCellUpdate = cell.Remove(obj, unitTeam);
				if (cell.Count == 0)
				{
					mPopulatedCells[cellIndex] = false;
				}
				if (teamCellUpdate)
				{
					BitVector32 cellTeams = cell.TeamsInCell;
					mAttackerCells[cellIndex] = cellTeams[Team.Attacker.ToBitIndex()];
					mDefenderCells[cellIndex] = cellTeams[Team.Defender.ToBitIndex()];
				}
			}

			ClearCellIndices(obj.MapCellIndices);
		}

		/// <summary>
		/// Reapplies the object's obstruction at its current position without removing it first.
		/// For non-static objects this goes through UpdateCellToDynamicObstructionIdMap again,
		/// which adds one to the active count each time.
		/// </summary>
		public void UpdateBuildingObstruction(RTSSimObject obj)
		{
			SetObstructionForProtoBuildingAtPosition(obj, obj.Position.ToVec2i16(), true);
		}

		/// <summary>
		/// Writes one building into the pathing, dynamic, defender, static and wall layers. It uses
		/// the pathing-adjusted position and footprint, and obstructed chooses between setting and
		/// clearing.
		/// </summary>
		void SetObstructionForProtoBuildingAtPosition(RTSSimObject obj, Vec2i16 position, bool obstructed)
		{
			var protoBuilding = obj.ProtoBuilding;
			KeyValuePair<Vec2i16, Vec2i16> posAndFootprint = protoBuilding.GetWorldPositionAdjustedForPathingMod(position);
			Vec2i16 footprint = posAndFootprint.Value;
			Vec2i16 positionToUse = posAndFootprint.Key;

			bool isFringeExpansion = obj.IsExpansionBlocker && obj.ExpansionData.IsFringeExpansion;
			var isWall = obj.IsWall;
			bool isGatehouse = protoBuilding.IsGatehouse;
			bool isStaticObstruction = obj.IsStaticObstruction;
			int objId = obj.InstanceID;

			// pathing
			foreach (var truePos in ProtoMap.Cells(positionToUse, footprint))
			{
				PathingCellObstructions[truePos.Index] = obstructed;
			}

			// non-warpable movement, i.e. walls and gates
			if (!isStaticObstruction)
			{
				foreach (var truePos in ProtoMap.Cells(positionToUse, footprint))
				{
					DynamicObstructionCells[truePos.Index] = obstructed;
				}

				if (isGatehouse)
				{
					// Each set bit in GatehouseCorners adds one CornerWidth-square to the defender
					// layer only, leaving the rest of the gatehouse open to defenders. With
					// footprint 6x6 and CornerWidth 2, bit 2 starts at x+4, bit 4 at y+4, and bit
					// 1 at (x+4, y+4).
					Vec2i16 cornerFootprint = new Vec2i16(protoBuilding.CornerWidth, protoBuilding.CornerWidth);
					Vec2i16 cornerStart = positionToUse;
					
					if ((obj.GatehouseCorners & 8) != 0) //Northwest Corner
					{
						foreach (var truePos in ProtoMap.Cells(cornerStart, cornerFootprint))
						{
							DefenderDynamicObstructionCells[truePos.Index] = obstructed;
						}
					}
					if ((obj.GatehouseCorners & 2) != 0) //Northeast Corner
					{
						cornerStart = positionToUse;
						cornerStart.x += (short) (footprint.x - protoBuilding.CornerWidth);

						foreach (var truePos in ProtoMap.Cells(cornerStart, cornerFootprint))
						{
							DefenderDynamicObstructionCells[truePos.Index] = obstructed;
						}
					}
					if ((obj.GatehouseCorners & 4) != 0) //Southeast Corner
					{
						cornerStart = positionToUse;
						cornerStart.y += (short) (footprint.y - protoBuilding.CornerWidth);

						foreach (var truePos in ProtoMap.Cells(cornerStart, cornerFootprint))
						{
							DefenderDynamicObstructionCells[truePos.Index] = obstructed;
						}
					}
					if ((obj.GatehouseCorners & 1) != 0) //Southwest Corner
					{
						cornerStart = positionToUse;
						cornerStart.y += (short) (footprint.y - protoBuilding.CornerWidth);
						cornerStart.x += (short) (footprint.x - protoBuilding.CornerWidth);

						foreach (var truePos in ProtoMap.Cells(cornerStart, cornerFootprint))
						{
							DefenderDynamicObstructionCells[truePos.Index] = obstructed;
						}
					}
				}
				else
				{
					foreach (var truePos in ProtoMap.Cells(positionToUse, footprint))
					{
						DefenderDynamicObstructionCells[truePos.Index] = obstructed;
					}
				}

				UpdateCellToDynamicObstructionIdMap(obj, positionToUse, footprint, obstructed);
			}

			// fringe expansion takes precedence, any expansion tile that's considered walkable
			// overrides any other obstruction that might have been placed by it. This is the behavior
			// which drives players insane, but supposedly it is "How It Was Designed"^TM
			// :|
			bool clearedOutFringe = false;

			// static obstructions
			if (isStaticObstruction)
			{
				foreach (var truePos in ProtoMap.Cells(positionToUse, footprint))
				{
					mStaticObstructionCells[truePos.Index] = obstructed;
				}

				// When placing a static obstruction while fringe cells exist, its footprint is
				// rewritten so that fringe cells are not static obstructions. For example, a
				// footprint cell that is in FringeExpansionCells ends up false.
				if (obstructed && FringeExpansionCells.Cardinality > 0)
				{
					clearedOutFringe = true;
					foreach (var truePos in ProtoMap.Cells(positionToUse, footprint))
					{
						mStaticObstructionCells[truePos.Index] = !FringeExpansionCells[truePos.Index];
					}
				}
			}

			// fringe expansions
			if (isFringeExpansion && obstructed && FringeExpansionCells.Cardinality > 0)
			{
				foreach (var truePos in ProtoMap.Cells(positionToUse, footprint))
				{
					PathingCellObstructions[truePos.Index] = !FringeExpansionCells[truePos.Index];
				}

				if (!clearedOutFringe && mStaticObstructionCells.Cardinality > 0)
				{
					clearedOutFringe = true;
					foreach (var truePos in ProtoMap.Cells(positionToUse, footprint))
					{
						mStaticObstructionCells[truePos.Index] = !FringeExpansionCells[truePos.Index];
					}
				}
			}
			
			// walls!
			if (isWall)
			{
				foreach (var truePos in ProtoMap.Cells(positionToUse, footprint))
				{
					if (obstructed)
					{
						if (!CellToWallObjIdMap.ContainsKey(truePos.Index))
						{
							CellToWallObjIdMap.Add(truePos.Index, objId);
						}
					}
					else 
					{
						CellToWallObjIdMap.Remove(truePos.Index);
					}
					
				}
			}
		}
		#endregion

		#region Deployment Cells
		/// <summary>
		/// Only counts are changed here; DeploymentCellObstructions changes only when
		/// RefreshDeploymentCellObstructions runs. The raw prototype footprint at the raw position
		/// is used, and buildings other than decorations and walls get the skirt.
		/// </summary>
		void SetDeploymentObstructionForProtoBuildingAtPosition(RTSSimObject obj, Vec2i16 position, bool obstructed)
		{
			if (!DeploymentCellsAreNeeded)
			{
				return;
			}

			var protoBuilding = obj.ProtoBuilding;

			// placeables with skirt
			Vec2i16 footprint = protoBuilding.Footprint;
			if (!obj.IsDecoration && !obj.IsWall)
			{
				position -= cSkirtSize;
				footprint += cSkirtSize * 2;
			}

			sbyte deltaValue = obstructed ? (sbyte)1 : (sbyte)-1;
			bool isFringeExpansion = obj.IsExpansionBlocker && obj.ExpansionData.IsFringeExpansion;

			// Only asserts; the counts are still changed for the full area.
			if (isFringeExpansion && FringeExpansionCells.Cardinality == 0)
			{
				BFDebug.Assert("FringeExpansionCells isn't setup while trying to set deployment obstructions for {0}", obj);
			}

			foreach (var truePos in ProtoMap.Cells(position, footprint))
			{
				mDeploymentCellObstructionsCount[truePos.Index] += deltaValue;
			}

		}

		/// <summary>
		/// Rebuilds the bitset from the counts: a cell is obstructed when its count is positive and
		/// it is not a fringe expansion cell.
		/// </summary>
		public void RefreshDeploymentCellObstructions()
		{
			if (!DeploymentCellsAreNeeded)
			{
				return;
			}

			DeploymentCellObstructions.Clear();
			for (int i = 0; i < DeploymentCellObstructions.Length; i++)
			{
				if ((mDeploymentCellObstructionsCount[i] > 0) && !FringeExpansionCells[i])
				{
					DeploymentCellObstructions[i] = true;
				}
			}
		}

		#endregion

		#region Search
		/// <summary>
		/// A short-lived value built per query. The square radius is kept so that ranges are
		/// compared without square roots: radius 3 is compared as 9. The box corners are used only
		/// by non-circular queries.
		/// </summary>
		struct ObjectsInPointRadiusFinder
		{
			Vec2i16       mLowerLeftCorner;
			Vec2i16       mUpperRightCorner;
			FixedPointNumber mRadiusSqr;

			bool             mIsCircular;
			bool             mUseCenterToCenterRangeChecks;

			SimObjectQuery mQuery;
			List<int> mFoundObjSimIds;
			bool             mInverted;

			public ObjectsInPointRadiusFinder(SimObjectQuery query, List<int> foundObjSimIds, bool inverted = false)
			{
				FixedPointNumber maxRange = query.PointRadius;
				mRadiusSqr = maxRange * maxRange;
				mLowerLeftCorner = (query.PointRadiusCenter - maxRange).ToVec2i16();
				mUpperRightCorner = (query.PointRadiusCenter + maxRange).ToVec2i16Ceiling();
				mIsCircular = query.PointRadiusIsCircular;
				mUseCenterToCenterRangeChecks = query.UseCenterToCenterRangeCheckInMapSearches;

				mQuery = query;
				mFoundObjSimIds = foundObjSimIds;
				mInverted = inverted;
			}

			/// <summary>
			/// Battle simulations search their units and builder simulations their buildings. Any
			/// other simulation type adds nothing.
			/// </summary>
			public void FindObjects(RTSSimulation sim)
			{
				RTSBattleSim battleSim = sim as RTSBattleSim;
				if (battleSim != null)
				{
					FindUnits(battleSim);
					return;
				}

				RTSBuilderSim builderSim = sim as RTSBuilderSim;
				if (builderSim != null)
				{
					FindBuildings(builderSim);
					return;
				}
			}

			/// <summary>
			/// With a target team, only the indices set in that team's bitset are visited instead
			/// of all units.
			/// </summary>
			void FindUnits(RTSBattleSim sim)
			{
				Team specificTeam = mQuery.OnlyTargetsOneTeam;
				if (specificTeam == Team.None)
				{
					foreach (RTSBattleObject target in sim.Units)
					{
						if (!AcceptObject(sim, target))
						{
							continue;
						}

						mFoundObjSimIds.Add(target.InstanceID);
					}
				}
				else  
				{
					BitSet teams = sim.UnitIndicesByTeam[specificTeam.ToBitIndex()];
					foreach (int targetIndex in teams.SetBitIndices)
					{
						RTSBattleObject target = sim.Units[targetIndex];
						if (!AcceptObject(sim, target))
						{
							continue;
						}

						mFoundObjSimIds.Add(target.InstanceID);
					}
				}
			}

			void FindBuildings(RTSBuilderSim sim)
			{
				foreach (RTSBuilderObject target in sim.Buildings)
				{
					if (!AcceptObject(sim, target))
					{
						continue;
					}

					mFoundObjSimIds.Add(target.InstanceID);
				}
			}

			bool ObjectInGeneralRange(RTSSimObject obj)
			{
				var lowerLeftCorner = obj.Position.ToVec2i16();
				var footprint = obj.Proto.Footprint;

				bool isLowerLeftInRange = lowerLeftCorner >= mLowerLeftCorner;
				bool isUpperRightInRange = lowerLeftCorner + footprint <= mUpperRightCorner;

				// Accepts an object only when both its lower-left corner and its far corner lie on
				// the inner side of the search box.
				if (!isLowerLeftInRange || !isUpperRightInRange)
				{
					return false;
				}

				return true;
			}

			/// <summary>
			/// Objects must pass the filter, then the object tests, then the shape test. With
			/// radius 4, a squared distance of 16 is accepted by a normal search and rejected by an
			/// inverted one, since the boundary counts as inside.
			/// </summary>
			bool AcceptObject<TSim, TObj>(TSim sim, TObj obj) where TSim: RTSSimulation where TObj: RTSSimObject
			{
				if (obj == null)
				{
					return false;
				}

				if (!mQuery.PassesQueryFilter(obj))
				{
					return false;
				}

				if (!mQuery.PassesObjectTests(sim, obj))
				{
					return false;
				}

				if (!mIsCircular)
				{
					return ObjectInGeneralRange(obj);
				}

				FixedPointNumber distanceSqr;
				if (mUseCenterToCenterRangeChecks)
				{
					distanceSqr = ShapeDistance.SqrDistanceCenterToCenter(mQuery.PointRadiusCenter, obj.Obstruction);
				}
				else
				{
					distanceSqr = ShapeDistance.SqrDistanceCenterToEdge(mQuery.PointRadiusCenter, obj.Obstruction);
				}

				if (mInverted)
				{
					if (distanceSqr > mRadiusSqr)
					{
						return true;
					}
				}
				else
				{
					if (distanceSqr <= mRadiusSqr)
					{
						return true;
					}
				}

				return false;
			}
		}

		/// <summary>
		/// Accepts objects whose squared distance lies between the hole and outer squares, with
		/// both ends included. With hole radius 2 and radius 5, squared distances 4 through 25
		/// pass.
		/// </summary>
		struct ObjectsInTorusFinder
		{
			Vec2i16       mLowerLeftCorner;
			Vec2i16       mUpperRightCorner;
			FixedPointNumber mRadiusSqr;
			FixedPointNumber mHoleRadiusSqr;

			SimObjectQuery mQuery;
			List<int> mFoundObjSimIds;
			bool             mUseCenterToCenterRangeChecks;

			public ObjectsInTorusFinder(SimObjectQuery query, List<int> foundObjSimIds)
			{
				FixedPointNumber maxRange = query.PointRadius;
				mRadiusSqr = maxRange * maxRange;

				FixedPointNumber minRange = query.TorusCenterRadius;
				mHoleRadiusSqr = minRange * minRange;

				mLowerLeftCorner = (query.PointRadiusCenter - maxRange).ToVec2i16();
				mUpperRightCorner = (query.PointRadiusCenter + maxRange).ToVec2i16Ceiling();

				mQuery = query;
				mFoundObjSimIds = foundObjSimIds;
				mUseCenterToCenterRangeChecks = query.UseCenterToCenterRangeCheckInMapSearches;
			}

			public void FindObjects(RTSSimulation sim)
			{
				RTSBattleSim battleSim = sim as RTSBattleSim;
				if (battleSim != null)
				{
					FindUnits(battleSim);
					return;
				}

				RTSBuilderSim builderSim = sim as RTSBuilderSim;
				if (builderSim != null)
				{
					FindBuildings(builderSim);
					return;
				}
			}

			void FindUnits(RTSBattleSim sim)
			{
				Team specificTeam = mQuery.OnlyTargetsOneTeam;
				if (specificTeam == Team.None)
				{
					foreach (RTSBattleObject target in sim.Units)
					{
						if (!AcceptObject(sim, target))
						{
							continue;
						}

						mFoundObjSimIds.Add(target.InstanceID);
					}
				}
				else  
				{
					BitSet teams = sim.UnitIndicesByTeam[specificTeam.ToBitIndex()];
					foreach (int targetIndex in teams.SetBitIndices)
					{
						RTSBattleObject target = sim.Units[targetIndex];
						if (!AcceptObject(sim, target))
						{
							continue;
						}

						mFoundObjSimIds.Add(target.InstanceID);
					}
				}
			}

			void FindBuildings(RTSBuilderSim sim)
			{
				foreach (RTSBuilderObject target in sim.Buildings)
				{
					if (!AcceptObject(sim, target))
					{
						continue;
					}

					mFoundObjSimIds.Add(target.InstanceID);
				}
			}

			bool ObjectInGeneralRange(RTSSimObject obj)
			{
				var lowerLeftCorner = obj.Position.ToVec2i16();
				var footprint = obj.Proto.Footprint;

				bool isLowerLeftInRange = lowerLeftCorner >= mLowerLeftCorner;
				bool isUpperRightInRange = lowerLeftCorner + footprint <= mUpperRightCorner;

				if (!isLowerLeftInRange && !isUpperRightInRange)
				{
					return false;
				}

				return true;
			}

			bool AcceptObject<TSim, TObj>(TSim sim, TObj obj) where TSim: RTSSimulation where TObj: RTSSimObject
			{
				if (obj == null)
				{
					return false;
				}

				if (!mQuery.PassesQueryFilter(obj))
				{
					return false;
				}

				if (!mQuery.PassesObjectTests(sim, obj))
				{
					return false;
				}

				FixedPointNumber distanceSqr;
				if (mUseCenterToCenterRangeChecks)
				{
					distanceSqr = ShapeDistance.SqrDistanceCenterToCenter(mQuery.PointRadiusCenter, obj.Obstruction);
				}
				else
				{
					distanceSqr = ShapeDistance.SqrDistanceCenterToEdge(mQuery.PointRadiusCenter, obj.Obstruction);
				}

				if (distanceSqr <= mRadiusSqr && distanceSqr >= mHoleRadiusSqr)
				{
					return true;
				}

				return false;
			}
		}

		/// <summary>
		/// Dispatches on simulation type and visits every unit or building through GetObjectsInSim,
		/// which filters each one and appends matches with query.AddFoundObject.
		/// </summary>
		void GetObjectsInCells(
			SimObjectQuery query,
			List<int> foundObjSimIds,
			Vec2i16 lowerLeftCorner,
			Vec2i16 footprint)
		{
			RTSBattleSim battleSim = Simulation as RTSBattleSim;
			if (battleSim != null)
			{
				GetObjectsInSim(query, foundObjSimIds, battleSim);
				return;
			}

			RTSBuilderSim builderSim = Simulation as RTSBuilderSim;
			if (builderSim != null)
			{
				GetObjectsInSim(query, foundObjSimIds, builderSim);
			}
		}

		void GetObjectsInSim(
			SimObjectQuery query,
			List<int> foundObjSimIds,
			RTSBattleSim sim)
		{
			Team specificTeam = query.OnlyTargetsOneTeam;
			if (specificTeam == Team.None)
			{
				foreach (RTSBattleObject target in sim.Units)
				{
					if (!query.PassesQueryFilter(target))
					{
						continue;
					}

					if (!query.PassesObjectTests(sim, target))
					{
						continue;
					}

					query.AddFoundObject(foundObjSimIds, target);
				}
			}
			else  
			{
				BitSet teams = sim.UnitIndicesByTeam[specificTeam.ToBitIndex()];
				foreach (int targetIndex in teams.SetBitIndices)
				{
					RTSBattleObject target = sim.Units[targetIndex];
					if (!query.PassesQueryFilter(target))
					{
						continue;
					}

					if (!query.PassesObjectTests(sim, target))
					{
						continue;
					}

					query.AddFoundObject(foundObjSimIds, target);
				}
			}
		}

		void GetObjectsInSim(
			SimObjectQuery query,
			List<int> foundObjSimIds,
			RTSBuilderSim sim)
		{
			foreach (RTSBuilderObject target in sim.Buildings)
			{
				if (!query.PassesQueryFilter(target))
				{
					continue;
				}

				if (!query.PassesObjectTests(sim, target))
				{
					continue;
				}

				query.AddFoundObject(foundObjSimIds, target);
			}
		}

		void GetObjectsOnMap(SimObjectQuery query, List<int> foundObjSimIds)
		{
			GetObjectsInCells(query, foundObjSimIds, ProtoMap.MinCellCoords, ProtoMap.MapSize);
		}

		void GetObjectsInBox(SimObjectQuery query, List<int> foundObjSimIds)
		{
			GetObjectsInCells(query, foundObjSimIds, query.BoxLowerLeftCorner.ToVec2i16(), query.BoxSize.ToVec2i16());
		}

		void GetObjectsInPointRadius(SimObjectQuery query, List<int> foundObjSimIds, bool inverted)
		{
			ObjectsInPointRadiusFinder finder = new ObjectsInPointRadiusFinder(query, foundObjSimIds, inverted);
			finder.FindObjects(Simulation);
		}

		void GetObjectsInTorus(SimObjectQuery query, List<int> foundObjSimIds)
		{
			ObjectsInTorusFinder finder = new ObjectsInTorusFinder(query, foundObjSimIds);
			finder.FindObjects(Simulation);
		}

		/// <summary>
		/// Results are appended to foundObjSimIds, which is never cleared here, so the returned
		/// count includes anything the list already held. A null query or list returns 0 and leaves
		/// everything unchanged.
		/// </summary>
		public int GetObjectsInCells(SimObjectQuery query, List<int> foundObjSimIds, List<int> excludeObjIdsFromResults = null)
		{
			if (query == null || foundObjSimIds == null)
			{
				return 0;
			}

			switch (query.Type)
			{
				case SimObjectQuery.QueryType.None:
					GetObjectsOnMap(query, foundObjSimIds);
					break;
				case SimObjectQuery.QueryType.Box:
					GetObjectsInBox(query, foundObjSimIds);
					break;
				case SimObjectQuery.QueryType.PointRadius:
					GetObjectsInPointRadius(query, foundObjSimIds, false);
					break;
				case SimObjectQuery.QueryType.InvertedPointRadius:
					GetObjectsInPointRadius(query, foundObjSimIds, true);
					break;
				case SimObjectQuery.QueryType.Torus:
					GetObjectsInTorus(query, foundObjSimIds);
					break;
				default:
					BFDebug.Assert("Unreachable: {0}", query.Type);
					break;
			}

			RemoveUnwantedObjectIds(foundObjSimIds, excludeObjIdsFromResults);
			return foundObjSimIds.Count;
		}

		/// <summary>
		/// Compacts the list in one pass using a reusable hash set. Found [4,7,9,7] with exclusion
		/// [7] keeps 4, moves 9 to index 1, then RemoveRange(2,2) leaves [4,9]. The set is cleared
		/// afterwards for the next call.
		/// </summary>
		public void RemoveUnwantedObjectIds(List<int> foundObjSimIds, List<int> excludeObjIdsFromResults)
		{
			if (excludeObjIdsFromResults == null || excludeObjIdsFromResults.Count == 0 || foundObjSimIds.Count == 0)
			{
				return;
			}

			if (mRemoveUnwantedObjectIdsExclusionSet == null)
			{
				mRemoveUnwantedObjectIdsExclusionSet = new HashSet<int>();
			}
			for (int i = 0; i < excludeObjIdsFromResults.Count; i++)
			{
				mRemoveUnwantedObjectIdsExclusionSet.Add(excludeObjIdsFromResults[i]);
			}

			// compact the list in place, keeping the order of the remaining ids
			int writeIndex = 0;
			for (int readIndex = 0; readIndex < foundObjSimIds.Count; readIndex++)
			{
				int objId = foundObjSimIds[readIndex];
				if (mRemoveUnwantedObjectIdsExclusionSet.Contains(objId))
				{
					foundObjSimIds[readIndex] = -1;
				}
				else if (writeIndex != readIndex)
				{
					foundObjSimIds[writeIndex++] = objId;
				}
				else
				{
					writeIndex++;
				}
			}

			foundObjSimIds.RemoveRange(writeIndex, foundObjSimIds.Count - writeIndex);
			mRemoveUnwantedObjectIdsExclusionSet.Clear();
		}

		public bool HasObjectsInCells(int xIndex_, int yIndex_, FVector2 footprint_, RTSSimObjectFilter filter_ = null, RTSSimObject ignoreObject_ = null)
		{
			return HasObjectsInCells(new Vec2i16(xIndex_, yIndex_), footprint_, filter_, ignoreObject_);
		}

		/// <summary>
		/// A null filter becomes NoopFilter. The footprint is converted with ToVec2i16, and the
		/// first cell with a matching object other than ignoreObject_ returns true.
		/// </summary>
		public bool HasObjectsInCells(Vec2i16 coords, FVector2 footprint_, RTSSimObjectFilter filter_ = null, RTSSimObject ignoreObject_ = null)
		{
			if (filter_ == null)
			{
				filter_ = NoopFilter;
			}

			foreach (GridCellPosition gcp in ProtoMap.Cells(coords, footprint_.ToVec2i16()))
			{
				if (mGridCells[gcp.Index].HasObjects(filter_, ignoreObject_))
				{
					return true;
				}
			}
			return false;
		}

		public List<RTSSimObject> GetObjectInCellsFromFootprint(int xIndex_, int yIndex_, FVector2 footprint_, RTSSimObjectFilter filter_ = null, RTSSimObject ignoreObject_ = null)
		{
			return GetObjectInCellsFromFootprint(new Vec2i16(xIndex_, yIndex_), footprint_, filter_, ignoreObject_);
		}

		/// <summary>
		/// Returns the matching objects of the first cell that has any left once ignoreObject_ is
		/// removed, and stops there. List.Remove drops only one occurrence, and the list is empty
		/// when no cell matches.
		/// </summary>
		public List<RTSSimObject> GetObjectInCellsFromFootprint(Vec2i16 coords, FVector2 footprint_, RTSSimObjectFilter filter_ = null, RTSSimObject ignoreObject_ = null)
		{
			if (filter_ == null)
			{
				filter_ = NoopFilter;
			}

			List<RTSSimObject> foundObjects = new List<RTSSimObject>();
			foreach (GridCellPosition gcp in ProtoMap.Cells(coords, footprint_.ToVec2i16()))
			{
				mGridCells[gcp.Index].GetObjects(filter_, foundObjects);
				foundObjects.Remove(ignoreObject_);
				if (foundObjects.Count > 0)
				{
					return foundObjects;
				}
			}
			return foundObjects;
		}

		/// <summary>
		/// ORs the workable box around the target into cells without clearing it first. The
		/// target's own action footprint is then cleared, unless the source has a minimum range
		/// above zero. A target at (30,30) with growth 1 gets lower-left corner (29,29), which is
		/// returned with the action footprint.
		/// </summary>
		public KeyValuePair<Vec2i16, Vec2i16> PopulateWorkableCells(BitSet cells, Vec2i16 targetPos, Vec2i16 targetFootprint, Vec2i16 targetActionFootprint, int srcFootprint, FixedPointNumber srcMinRange, FixedPointNumber srcMaxRange, bool excludeTargetCells = true)
		{
			int footprintGrowth = ProtoPlaceable.CalculateFootprintGrowth(targetFootprint, targetActionFootprint);

			Vec2i16 workableBBoxOffset;
			Vec2i16 workableBBoxFootprint;
			ProtoPlaceable.CalculateWorkableFootprint(srcFootprint, targetActionFootprint, srcMaxRange, out workableBBoxOffset, out workableBBoxFootprint);

			Vec2i16 targetLowerLeftCorner = targetPos - new Vec2i16(footprintGrowth, footprintGrowth);
			Vec2i16 workableAreaLowerLeftCorner = targetLowerLeftCorner - workableBBoxOffset;
			foreach (GridCellPosition gcp in ProtoMap.Cells(workableAreaLowerLeftCorner, workableBBoxFootprint))
			{
				cells[gcp.Index] = true;
			}

			bool hasMinRange = false;
			if (srcMinRange > FixedPointNumber.Zero)
			{
				hasMinRange = true;
			}

			if (excludeTargetCells && !hasMinRange)
			{
				foreach (GridCellPosition gcp in ProtoMap.Cells(targetLowerLeftCorner, targetActionFootprint))
				{
					cells[gcp.Index] = false;
				}
			}

			return new KeyValuePair<Vec2i16, Vec2i16>(targetLowerLeftCorner, targetActionFootprint);
		}
		#endregion

		#region Placement

		/// <summary>
		/// A cell counts as obstructed if it is disabled or in the pathing layer, and the first hit
		/// returns.
		/// </summary>
		bool CellsAreObstructed(Vec2i16 leftCornerPos, Vec2i16 footprint)
		{
			if (mMapDisabledCells != null)
			{
				foreach (var pos in ProtoMap.Cells(leftCornerPos, footprint))
				{
					if (mMapDisabledCells[pos.Index])
						return true;
				}
			}

			foreach (var pos in ProtoMap.Cells(leftCornerPos, footprint))
			{
				if (PathingCellObstructions[pos.Index])
					return true;
			}

			return false;
		}
		/// <summary>
		/// Consults only the caller's mask; disabled map cells are not checked on this path.
		/// </summary>
		bool CellsAreObstructed(Vec2i16 leftCornerPos, Vec2i16 footprint, BitSet customObstructionCells)
		{
			foreach (var pos in ProtoMap.Cells(leftCornerPos, footprint))
			{
				if (customObstructionCells[pos.Index])
					return true;
			}

			return false;
		}

		/// <summary>
		/// Checks only the two opposite corners; the footprint minus one makes the far corner
		/// inclusive. A 2x2 box at (4,4) checks (4,4) and (5,5).
		/// </summary>
		bool IsBoxInGrid(Vec2i16 lowerLeftCorner, Vec2i16 footprintMinusOne)
		{
			if (!ProtoMap.IsCellInGrid(lowerLeftCorner))
				return false;
			if (!ProtoMap.IsCellInGrid(lowerLeftCorner + footprintMinusOne))
				return false;
			return true;
		}

		/// <summary>
		/// The ignore set always holds ignoreObjId, even the default -1, so it is never empty. The
		/// pathing-layer check in the index overload is therefore skipped, and cells are judged by
		/// disabled state and object counts.
		/// </summary>
		public bool IsAnyCellObstructedForPlacement(Vec2i16 leftCornerPos, Vec2i16 footprint, int ignoreObjId = -1)
		{
			HashSet<int> allowedObjectsSet = new HashSet<int>();
			allowedObjectsSet.Add(ignoreObjId);

			foreach (GridCellPosition cell in ProtoMap.Cells(leftCornerPos, footprint, true))
			{
				if (IsCellObstructedForPlacement(cell.Index, allowedObjectsSet))
				{
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Coordinates outside the grid count as not obstructed.
		/// </summary>
		public bool IsCellObstructedForPlacement(Vec2i16 cellPos, HashSet<int> idIgnoreList)
		{
			if (!ProtoMap.IsCellInGrid(cellPos))
				return false;

			int gridIndex = ProtoMap.ConvertGridCoordsToGridIndex(cellPos);
			return IsCellObstructedForPlacement(gridIndex, idIgnoreList);
		}

		/// <summary>
		/// If any ignored id is in the cell, the object count drops by exactly one, however many
		/// ignored ids match. A cell with two objects, one of them ignored, still counts as
		/// obstructed.
		/// </summary>
		private bool IsCellObstructedForPlacement(int cellIndex, HashSet<int> idIgnoreList)
		{
			if (mMapDisabledCells != null && mMapDisabledCells[cellIndex])
				return true;
			
			if (PathingCellObstructions[cellIndex] && idIgnoreList.Count == 0)
				return true;

			var mapGrid = Cells[cellIndex];
			int count = mapGrid.Count;
			// If mapGrid contains any object which that is in the ignoreList, which effectively reduce the conter.
			bool containAllowedID = mapGrid.Contains(idIgnoreList);
			if (containAllowedID)
				count--;
			return count > 0;
		}

		/// <summary>
		/// A lazy iterator that walks pad-sized boxes along four sides of the footprint, one side
		/// per corner. A side is skipped when its corner is off the grid and stops at the first box
		/// that leaves the grid. Obstructed boxes are skipped without stopping, and
		/// customObstructionCells replaces the default obstruction test when given.
		/// </summary>
		public IEnumerable<GridCellPosition> GetSurroundingCells(int povCellIndex, Vec2i16 povFootprint, Vec2i16 padFootprint, bool checkForObstructions = true, BitSet customObstructionCells = null)
		{
			var padFootprintMinusOne = padFootprint - Vec2i16.One;

			Vec2i16 povGridPos;
			ProtoMap.ConvertGridIndexToGridCoords(povCellIndex, out povGridPos);
			Vec2i16 povExtents = povGridPos + povFootprint;

			Vec2i16 swCorner = ProtoMap.GetCornerPosition(povGridPos, povFootprint, CompassDirection.South);
			Vec2i16 seCorner = ProtoMap.GetCornerPosition(povGridPos, povFootprint, CompassDirection.East );
			Vec2i16 neCorner = ProtoMap.GetCornerPosition(povGridPos, povFootprint, CompassDirection.North);
			Vec2i16 nwCorner = ProtoMap.GetCornerPosition(povGridPos, povFootprint, CompassDirection.West );

			if (ProtoMap.IsCellInGrid(swCorner))
				for (Vec2i16 cellPos = swCorner - new Vec2i16((short)0, padFootprint.y); cellPos.x <= povExtents.x; cellPos.x += padFootprint.x)
				{
					if (!IsBoxInGrid(cellPos, padFootprintMinusOne))
						break;
					if (checkForObstructions)
					{
						bool obs = false;
						if (customObstructionCells != null)
						{
							obs = CellsAreObstructed(cellPos, padFootprint, customObstructionCells);
						}
						else
						{
							obs = CellsAreObstructed(cellPos, padFootprint);
						}

						if (obs)
							continue;
					}

					var cell = new GridCellPosition(ProtoMap.ConvertGridCoordsToGridIndex(cellPos), cellPos);
					yield return cell;
				}

			if (ProtoMap.IsCellInGrid(seCorner))
				for (Vec2i16 cellPos = seCorner; cellPos.y <= povExtents.y; cellPos.y += padFootprint.y)
				{
					if (!IsBoxInGrid(cellPos, padFootprintMinusOne))
						break;
					if (checkForObstructions)
					{
						bool obs = false;
						if (customObstructionCells != null)
						{
							obs = CellsAreObstructed(cellPos, padFootprint, customObstructionCells);
						}
						else
						{
							obs = CellsAreObstructed(cellPos, padFootprint);
						}

						if (obs)
							continue;
					}

					var cell = new GridCellPosition(ProtoMap.ConvertGridCoordsToGridIndex(cellPos), cellPos);
					yield return cell;
				}

			if (ProtoMap.IsCellInGrid(neCorner))
				for (Vec2i16 cellPos = neCorner - new Vec2i16(padFootprint.x, (short)0); cellPos.x >= nwCorner.x; cellPos.x -= padFootprint.x)
				{
					if (!IsBoxInGrid(cellPos, padFootprintMinusOne))
						break;
					if (checkForObstructions)
					{
						bool obs = false;
						if (customObstructionCells != null)
						{
							obs = CellsAreObstructed(cellPos, padFootprint, customObstructionCells);
						}
						else
						{
							obs = CellsAreObstructed(cellPos, padFootprint);
						}

						if (obs)
							continue;
					}

					var cell = new GridCellPosition(ProtoMap.ConvertGridCoordsToGridIndex(cellPos), cellPos);
					yield return cell;
				}

			if (ProtoMap.IsCellInGrid(nwCorner))
				for (Vec2i16 cellPos = nwCorner - new Vec2i16(padFootprint.x, (short)0); cellPos.y >= swCorner.y; cellPos.y -= padFootprint.y)
				{
					if (!IsBoxInGrid(cellPos, padFootprintMinusOne))
						break;
					if (checkForObstructions)
					{
						bool obs = false;
						if (customObstructionCells != null)
						{
							obs = CellsAreObstructed(cellPos, padFootprint, customObstructionCells);
						}
						else
						{
							obs = CellsAreObstructed(cellPos, padFootprint);
						}

						if (obs)
							continue;
					}

					var cell = new GridCellPosition(ProtoMap.ConvertGridCoordsToGridIndex(cellPos), cellPos);
					yield return cell;
				}
		}
		#endregion
	}
}
