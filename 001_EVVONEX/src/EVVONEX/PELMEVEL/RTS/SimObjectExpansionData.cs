using EVVONEX.Core;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using System.Collections.Generic;

namespace EVVONEX.PELMEVEL.RTS
{
	/// <summary>
	/// Per-object expansion state: which cells of the object's footprint lie in open quadrants, and
	/// which quadrants those are.
	/// </summary>
	public sealed class SimObjectExpansionData
	{
		public SimObjectExpansionData(RTSSimObject obj)
		{
			Owner = obj;
		}

		public RTSSimObject Owner { get; private set; }

		public EVVONEX.Core.Collections.BitSet FringeCells { get; private set; }
		public EVVONEX.Core.Collections.BitVector32 FringeQuadrants { get; private set; }

		/// <summary>
		/// A non-null FringeCells is the only fringe flag, so FringeCells and this property cannot
		/// disagree.
		/// </summary>
		public bool IsFringeExpansion
		{
			get { return FringeCells != null; }
			private set
			{
				// Setting true on an existing set clears it and reuses it. Setting true with none
				// allocates one bit per footprint cell. Setting false drops the set.
				if (value && FringeCells != null)
				{
					FringeCells.Clear();
				}
				else
				{
					FringeCells = value ? new EVVONEX.Core.Collections.BitSet(Owner.MapCellIndices.Length, false, true) : null;
				}
			}
		}

		/// <summary>
		/// In fullQuadrants a set bit marks a closed quadrant. Each clear bit becomes a fringe
		/// quadrant, and its cells are marked in FringeCells.
		/// </summary>
		private void SetupFringeQuadrants(RTSSimulation sim, EVVONEX.Core.Collections.BitVector32 fullQuadrants)
		{
			// This must run first. It allocates or clears FringeCells before SetupFringeQuadrant
			// writes into it.
			IsFringeExpansion = true;

			// This is the full footprint despite the name. SetupFringeQuadrant halves it itself.
			var halfFootprint = Owner.ProtoBuilding.Footprint;
			var map = sim.Map;

			EVVONEX.Core.Collections.BitVector32 outFringeQuadrants = new EVVONEX.Core.Collections.BitVector32();
			for (int i = 0; i < cMaxQuadrants; ++i)
			{
				if (fullQuadrants[i]) continue;

				outFringeQuadrants[i] = true;
				SetupFringeQuadrant(map, halfFootprint, i);
			}

			FringeQuadrants = outFringeQuadrants;
		}

		/// <summary>
		/// Marks one quarter of the footprint in FringeCells. The cells are indexed row-major from
		/// the object's origin.
		/// </summary>
		private void SetupFringeQuadrant(ProtoMap map, Vec2i16 footprint, int quadrantIndex)
		{
			Vec2i16 startCoords = new Vec2i16();
			// Integer halving. For a 4x4 footprint, dims is (2,2), and delta marks local indices
			// 10, 11, 14 and 15. With odd sizes, the middle row and column fall in no quadrant.
			Vec2i16 dims = footprint / 2;

			switch (quadrantIndex)
			{
				// alpha begins at the object's origin
				case cQuadrantIndexAlpha: break;

				// beta begins after the X axis center
				case cQuadrantIndexBeta:
				startCoords.x = dims.x;
				break;

				// gamma begins after the Y axis center
				case cQuadrantIndexGamma:
				startCoords.y = dims.y;
				break;

				// delta begins at the object's center
				case cQuadrantIndexDelta:
				startCoords = dims;
				break;

				default:
				BFDebug.Assert("Unreachable: " + quadrantIndex);
				return;
			}

			Vec2i16 coords = startCoords;
			// dims.y doubles as the row countdown, so dims is not valid after this loop.
			while (dims.y > 0)
			{
				coords.x = startCoords.x;
				int x = dims.x;
				while (x > 0)
				{
					var index = ConvertLocalCoordsToLocalIndex(coords, footprint.x);
					FringeCells[index] = true;

					--x;
					++coords.x;
				}

				--dims.y;
				++coords.y;
			}
		}

		/// <summary>
		/// Row-major: coords (3,1) with a footprint width of 4 gives index 7.
		/// </summary>
		private static int ConvertLocalCoordsToLocalIndex(Vec2i16 coords, int footprintX)
		{
			return (coords.y * footprintX) + coords.x;
		}

		/// <summary>
		/// These values are bit positions in FringeQuadrants and in the mask built by
		/// PostprocessObject.
		/// </summary>
		public const int cQuadrantIndexAlpha = 0;
		public const int cQuadrantIndexBeta = 1;
		public const int cQuadrantIndexGamma = 2;
		public const int cQuadrantIndexDelta = 3;
		public const int cMaxQuadrants = 4;

		///
		/// SimPostprocessor
		///
		public static void PostprocessSim(RTSSimulation sim)
		{
			var postprocessor = new SimPostprocessor(sim);
			postprocessor.Postprocess();
		}

		/// <summary>
		/// Returns false for null, for non-blockers, and for blockers that have no fringe
		/// quadrants.
		/// </summary>
		public static bool DeployableExpansionBlock(RTSSimObject obj)
		{
			//  block is valid if:
			if (obj == null || !obj.IsExpansionBlocker)
			{
				return false;
			}

			if (!obj.ExpansionData.IsFringeExpansion)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Holds a placement-cell cache for one pass over the instance table. It is a struct, so
		/// use it through a single variable.
		/// </summary>
		private struct SimPostprocessor
		{
			private readonly RTSSimulation mSim;
			private readonly ProtoData.ProtoMap mMap;

			// auto postprocessing

			private EVVONEX.Core.Collections.BitSet mPlaceableCells;
			private ProtoBuilding mPlaceableCellsProto;

			public SimPostprocessor(RTSSimulation sim)
			{
				mSim = sim;
				mMap = sim.Map;

				mPlaceableCells = null;
				mPlaceableCellsProto = null;
			}

			// serializes backwards compatible (<= v48) objects that do not have enough saved data to deserialize correctly
			// legacy objects were donut cylinder walls. this code takes the Donut core and breaks it into quadrants
			public void Postprocess()
			{
				// Visits each instance once. Objects that are not expansion blockers return
				// immediately.
				foreach (var kvPair in mSim.InstanceTable)
				{
					var obj = kvPair.Value;
					PostprocessObject(obj);
				}
			}

			//  block is valid if:
			//  it has less than 4 neighbors

			private void PostprocessObject(RTSSimObject obj)
			{
				//  valid if it's not an expansion block
				if (!obj.IsExpansionBlocker)
				{
					return;
				}

				//  check to see if we have our placeable cache set
				if (mPlaceableCells == null || mPlaceableCellsProto != obj.ProtoBuilding)
				{
					//  cache the placeable cells
					mMap.SetupBuildingPlacementCells(obj.ProtoBuilding, ref mPlaceableCells, null);
					mMap.ConstrainBuildingPlacementCellsToBuildableZones(obj.ProtoBuilding, mPlaceableCells);
					mPlaceableCellsProto = obj.ProtoBuilding;
				}

				//  check our four neighbors
				var left = new Vec2i16(0, -1);
				var up = new Vec2i16(-1, 0);
				var down = new Vec2i16(1, 0);
				var right = new Vec2i16(0, 1);

				bool l = IsOffsetClear(obj, left);
				bool u = IsOffsetClear(obj, up);
				bool d = IsOffsetClear(obj, down);
				bool r = IsOffsetClear(obj, right);

				// setup the fringe quadrant
				var fringe = new EVVONEX.Core.Collections.BitVector32();

				// pre-existing block masked
				var pos = obj.Position.ToVec2i16();
				// Listed starting-city positions leave every bit clear, so all four quadrants
				// become fringe whatever the neighbours are.
				var mask = EVVONEX.Core.AotSafe.Contains(EVVONEX.PELMEVEL.RTS.ProtoData.RTSData.ProtoGlobals.StartingCityFringeExpansions, pos, Vec2i16.Comparer);
				if (mask)
				{
					fringe[SimObjectExpansionData.cQuadrantIndexAlpha] = false;
					fringe[SimObjectExpansionData.cQuadrantIndexBeta] = false;
					fringe[SimObjectExpansionData.cQuadrantIndexGamma] = false;
					fringe[SimObjectExpansionData.cQuadrantIndexDelta] = false;
				}
				else
				{
					fringe[SimObjectExpansionData.cQuadrantIndexAlpha] = true;
					fringe[SimObjectExpansionData.cQuadrantIndexBeta] = true;
					fringe[SimObjectExpansionData.cQuadrantIndexGamma] = true;
					fringe[SimObjectExpansionData.cQuadrantIndexDelta] = true;

					// A set bit means a closed quadrant. A quadrant opens when either neighbour
					// that touches it is clear.
					if (l || u) fringe[SimObjectExpansionData.cQuadrantIndexAlpha] = false;
					if (l || d) fringe[SimObjectExpansionData.cQuadrantIndexBeta] = false;
					if (r || u) fringe[SimObjectExpansionData.cQuadrantIndexGamma] = false;
					if (r || d) fringe[SimObjectExpansionData.cQuadrantIndexDelta] = false;
				}

				// All four bits are set only when no neighbour is clear. The object then gets no
				// expansion data, and DeployableExpansionBlock returns false for it.
				if (fringe.Cardinality == 4)
				{
					// we have no fringe quadrants
					return;
				}

				obj.ExpansionData.SetupFringeQuadrants(mSim, fringe);
			}

			/// <summary>
			/// Clear means every cell in the adjacent same-size plot is placeable and none holds
			/// another expansion blocker. At least one cell must also hold a counted building.
			/// Walls are skipped. An empty plot is not clear.
			/// </summary>
			private bool IsOffsetClear(RTSSimObject obj, Vec2i16 offset)
			{
				var pos = obj.Position.ToVec2i16();
				var footprint = obj.Proto.Footprint;
				var area = footprint * offset;

				bool hasNeighbor = false;

				foreach (var index in mMap.Cells(pos + area, footprint, false))
				{
					// mPlaceableCells must already be built for obj.ProtoBuilding;
					// PostprocessObject guarantees this.
					if (!mPlaceableCells[index.Index]) return false;

					var cell = mSim.Grid.Cells[index.Index];
					// Only the first occupant of each grid cell is examined.
					var neighbor = cell[0];

					if (neighbor != null)
					{
						//  we don't count walls
						if (neighbor.ProtoBuilding.IsFoundation && neighbor.ProtoBuilding.Name.Contains("wall")) continue;

						//  blocked by another expansion block
						if (neighbor.IsExpansionBlocker) return false;

						//  it passes our placeable test
						hasNeighbor = true;
					}
				}

				//  we are placeable if we have a valid neighbor
				return hasNeighbor;
			}
		}
	}
}
