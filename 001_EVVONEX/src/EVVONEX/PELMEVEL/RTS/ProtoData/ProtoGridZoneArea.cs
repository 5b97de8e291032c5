using System;
using System.Diagnostics;
using System.IO;
using EVVONEX.Core;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;

namespace EVVONEX.PELMEVEL.RTS.ProtoData {
	/// <summary>
	/// A map grid area is a region of cells on a proto map. This object is used by
	/// <see cref="EVVONEX.PELMEVEL.RTS.ProtoData.ProtoGridZone"/> objects to determine
	/// what cells an area encompasses. An area can be defined in many ways; see
	/// <see cref="EVVONEX.PELMEVEL.RTS.ProtoData.GridZoneAreaType"/> for more information.
	/// </summary>
	[ProtoDataCategoryName("grid_zone_areas")]
	public sealed class ProtoGridZoneArea : ProtoBase {

		////////////////////////////////////////////////////////////////////////
		// ProtoGridZoneArea methods
		////////////////////////////////////////////////////////////////////////

		#region ProtoGridZoneArea methods

		public ProtoGridZoneArea() {
			// Set the initial type.
			SwitchAreaType(GridZoneAreaType.None);
		}

		/// <summary>
		/// Only SwitchAreaType writes this field, so the Cells or Box data always matches it; the
		/// other kind is cleared.
		/// </summary>
		private GridZoneAreaType mAreaType;

		/// <summary>
		/// Gets or privately sets the current area type.
		/// </summary>
		/// <value>The type of area.</value>
		public GridZoneAreaType AreaType {
			get { return mAreaType; }
			private set {
				if (mAreaType == value) {
					// no change!
					return;
				}

				// Switch data structures for the new area type.
				SwitchAreaType(value);
			}
		}

		// Each GridZoneArea can be one of several types. This enumerated value identifies
		// the type, which determines which struct of data is used below.

		// The area can be a cell bitmask, the largest in terms of
		// memory. If an AreaType is used that only needs a small amount of data,
		// it should be specified as such to save memory.
		private BitSet mCells;

		/// <summary>
		/// Gets the cell set. This encodes which cells fall into this area. The BitSet is resized when
		/// the area type is switched to <see cref="GridZoneAreaType.Cells"/>.
		/// </summary>
		/// <value>The cells.</value>
		public BitSet Cells {
			get { return mCells; }
		}

		/// <summary>
		/// FixedLength is lifted only for the resize and then put back, so Length can change
		/// without losing the caller's setting. The set ends up exactly map.CellCountTotal bits
		/// long.
		/// </summary>
		private void CellsResizeForMap(ProtoMap map) {
			bool oldFixedLength = Cells.FixedLength;
			Cells.FixedLength = false;
			Cells.Length = map.CellCountTotal;
			Cells.TrimExcess();
			Cells.FixedLength = oldFixedLength;
		}

		// An alternative, usually more memory-efficient way to describe an area
		// is as a box of grid cell coordinates.
		private Vec2i16 mBoxPos;
		private Vec2i16 mBoxSize;

		public Vec2i16 BoxPosition {
			get { return mBoxPos; }
		}

		public Vec2i16 BoxSize {
			get { return mBoxSize; }
		}

		public Vec2i16 BoxExtent {
			get { return BoxPosition + BoxSize; }
		}

		private void ClearCellsData() {
			// Dump this object altogether.
			mCells = null;
		}

		/// <summary>
		/// Compiled only in the editor. It only sets bits and never clears them, and it needs Cells
		/// already sized for targetMap.
		/// </summary>
		[Conditional("UNITY_EDITOR")]
		private void TryInitializeCellsDataFromBox(ProtoMap targetMap) {
			Vec2i16 cell;

			Vec2i16 extent = BoxExtent;

			// The loop bounds are exclusive. A box at (2,3) with size (2,1) gives extent (4,4) and
			// marks cells (2,3) and (3,3).
			for (cell.x = BoxPosition.x; cell.x < extent.x; ++cell.x) {
				for (cell.y = BoxPosition.y; cell.y < extent.y; ++cell.y) {
					int cellIndex = targetMap.ConvertGridCoordsToGridIndex(cell);
					Cells[cellIndex] = true;
				}
			}
		}

		private void ClearBoxData() {
			// (-1,-1) marks box data as unset. IntersectsCells turns away negative coordinates, so
			// a cleared box never matches.
			mBoxPos = mBoxSize = new Vec2i16(-1, -1);
		}

		[Conditional("UNITY_EDITOR")]
		private void TryInitializeBoxDataFromCells() {

		}

		/// <summary>
		/// Walks every stored kind from Cells through Box. A new kind placed after Box in the enum
		/// must widen this range and add a case below.
		/// </summary>
		private void ClearData(GridZoneAreaType excludingType) {
			for (GridZoneAreaType type = GridZoneAreaType.Cells; type <= GridZoneAreaType.Box; ++type) {
				if (type == excludingType) {
					continue;
				}

				switch (type) {
				case GridZoneAreaType.Cells: ClearCellsData(); break;
				case GridZoneAreaType.Box: ClearBoxData(); break;
				default: BFDebug.Assert("Unhandled area type: " + type); break;
				}
			}
		}

		/// <summary>
		/// The new data is allocated before ClearData runs, because ClearData skips only newType. A
		/// BitSet made here starts empty, so Load or CellsResizeForMap must size it.
		/// </summary>
		private void SwitchAreaType(GridZoneAreaType newType) {
			// Allocate the new data structure.
			switch (newType) {
			case GridZoneAreaType.Cells:
				mCells = new BitSet();
				break;

			default:
				break;
			}

			ClearData(newType);

			// Assign.
			mAreaType = newType;
		}

		/// <summary>
		/// Unlike SwitchAreaType, this sizes the BitSet to the whole map at once, so editor tools
		/// can index any cell straight away.
		/// </summary>
		[Conditional("UNITY_EDITOR")]
		public void SwitchAreaTypeForGridEditor(GridZoneAreaType newType, ProtoMap targetMap) {
			// Need a map size to work with in the editor.

			// Allocate the new data structure.
			switch (newType) {
			case GridZoneAreaType.Cells:
				mCells = new BitSet(targetMap.CellCountTotal, false, true);
				break;

			default:
				break;
			}

			ClearData(newType);

			// Assign.
			mAreaType = newType;
		}

		/// <summary>
		/// The type byte comes before its data chunk. The setter returns early when the type is
		/// unchanged, so Cells is not reallocated.
		/// </summary>
		public override void Load(BinaryReader reader) {
			base.Load(reader);

			// read type first, then chunk
			AreaType = (GridZoneAreaType)reader.ReadByte();

			switch (AreaType) {
			case GridZoneAreaType.Cells: reader.ReadBitSet(Cells, true); break;
			case GridZoneAreaType.Box:
				mBoxPos = reader.Read<Vec2i16>();
				mBoxSize = reader.Read<Vec2i16>();
				break;
			}
		}

		/// <summary>
		/// Checks src against the target map. For Cells it flags only a set longer than the map,
		/// and for Box a start or extent past the map bounds.
		/// </summary>
		private bool NeedsResizeForMap(ProtoMap targetMap) {
			bool needsResizing = false;
			switch (AreaType) {
			case GridZoneAreaType.Cells:
				if (Cells.Length > targetMap.CellCountTotal) {
					needsResizing = true;
				}
				
				break;

			case GridZoneAreaType.Box:
				if (BoxPosition < targetMap.MinCellCoords || BoxPosition > targetMap.MaxCellCoords) {
					needsResizing = true;
				}
				
				if (BoxExtent > targetMap.MapSize) {
					needsResizing = true;
				}
				
				break;

			default:
				break;
			}
			
			return needsResizing;
		}

		[Conditional("UNITY_EDITOR")]
		public void EditorCopy(ProtoMap map, ProtoGridZoneArea src) {
			if (map == null) {
				BFDebug.Assert("map != null");
				return;
			}

			if (src == null) {
				BFDebug.Assert("src != null");
				return;
			}

			// This is decided on src before the switch, because SwitchAreaType below may change
			// this object's data.
			bool needsResizing = false;
			if (src.NeedsResizeForMap(map)) {
				needsResizing = true;
			}

			// Flop to the correct area type.
			SwitchAreaType(src.AreaType);

			switch (src.AreaType) {
			case GridZoneAreaType.Box:
				mBoxPos = src.BoxPosition;
				mBoxSize = src.BoxSize;

				if (needsResizing) {
					// Immediately clamp the area to the new map.
					if (BoxPosition >= map.MapSize) {
						// The box is out of bounds, reset to None.
						SwitchAreaType(GridZoneAreaType.None);
					}
					else if (BoxExtent > map.MapSize) {
						// Clamp the area to the map const.
						Vec2i16 extent = BoxExtent;
						// Only the far corner is clamped. The start stays fixed and the size is
						// worked out again, so an extent of (12,8) on a (10,10) map gives size
						// (10,8) minus the start.
						map.ClampGridCoordsToSize(ref extent);

						// Rebuild the size from the new extent.
						Vec2i16 newSize = extent - BoxPosition;
						mBoxSize = newSize;
					}
				}

				break;

			case GridZoneAreaType.Cells:
				// The bits are resized to this map first, so bits in src past the map end do not
				// carry over.
				CellsResizeForMap(map);
				Cells.Clear();
				Cells.Or(src.Cells);
				break;

			case GridZoneAreaType.None:
				break;

			default:
				BFDebug.Assert("Unreachable: {0}", AreaType);
				break;
			}
		}

		[Conditional("UNITY_EDITOR")]
		public void EditorInvert(ProtoMap map) {
			if (map == null) {
				BFDebug.Assert("map != null");
				return;
			}

			switch (AreaType) {
			case GridZoneAreaType.Box:
				Vec2i16 pos = BoxPosition;
				Vec2i16 size = BoxSize;
				// Pos and size are copied before switching, because the switch resets the box
				// fields to (-1,-1).
				SwitchAreaType(GridZoneAreaType.Cells);
				CellsResizeForMap(map);

				// Set all of the cells in the box being inverted.
				foreach (GridCellPosition cell in map.Cells(pos, size, false)) {
					mCells[cell.Index] = true;
				}

				// Invert so the area covers everything outside the box.
				Cells.Not();

				break;

			case GridZoneAreaType.Cells:
				// Invert all the bits in the cell set.
				Cells.Not();
				break;
			
			// An empty area inverts to a box over the whole map, which takes less memory than a
			// full set of bits.
			case GridZoneAreaType.None:
				// Switch to a Box type, covering the whole map.
				SwitchAreaType(GridZoneAreaType.Box);
				mBoxPos = new Vec2i16(0, 0);
				mBoxSize = map.MapSize;
				break;

			default:
				BFDebug.Assert("Unreachable: {0}", mAreaType);
				break;
			}
		}

		[Conditional("UNITY_EDITOR")]
		public void EditorClear(ProtoMap map) {
			if (map == null) {
				BFDebug.Assert("map != null");
				return;
			}

			SwitchAreaType(GridZoneAreaType.None);
		}

		[Conditional("UNITY_EDITOR")]
		public void EditorSet(ProtoMap map, ProtoGridZoneArea src, bool value) {
			if (map == null) {
				BFDebug.Assert("map != null");
				return;
			}

			if (src == null) {
				BFDebug.Assert("src != null");
				return;
			}

			// check map size first
			bool needsResizing = src.NeedsResizeForMap(map);

			// A source that does not fit this map leaves this area as it is.
			if (needsResizing) {
				// Nothing to do here, don't touch the inputs.
				return;
			}

			// The current area must be a Cells type to accept updates in this way.
			GridZoneAreaType oldType = AreaType;
			Vec2i16 oldPos = BoxPosition;
			Vec2i16 oldSize = BoxSize;
			if (oldType != GridZoneAreaType.Cells) {
				SwitchAreaType(GridZoneAreaType.Cells);
			}
			CellsResizeForMap(map);
			if (oldType == GridZoneAreaType.Box) {
				foreach (GridCellPosition cell in map.Cells(oldPos, oldSize, false)) {
					mCells[cell.Index] = true;
				}
			}
			src.PopulateCellStates(map, mCells, value);
		}

		/// <summary>
		/// Writes this area into cellStates without clearing it first. With stateValue true it sets
		/// the area's cells, and with false it clears them.
		/// </summary>
		public void PopulateCellStates(ProtoMap map, BitSet cellStates, bool stateValue = true) {
			switch (AreaType) {
			case GridZoneAreaType.Cells:
				// Initialize from the cell states.
				if (stateValue) {
					// Set the cells to stateValue if set here.
					cellStates.Or(Cells);
				}
				else {
					// Unset the cells to stateValue if set here.
					cellStates.AndNot(Cells);
				}

				break;
			case GridZoneAreaType.Box:
				// Set all of the cells contained in the bounds box.
				// Special case a box covering the whole map.
				if (BoxPosition == Vec2i16.Zero && BoxSize == map.MapSize) {
					cellStates.SetAll(stateValue);
				}
				else {
					ProtoMap.CellPositionEnumerator enumerator = map.Cells(BoxPosition, BoxSize, false).GetEnumerator();
					while (enumerator.MoveNext()) {
						GridCellPosition cell = enumerator.Current;
						// Cells come in row order, so once the index passes the target's length,
						// every later cell does too.
						if (cell.Index >= cellStates.Length) {
							// no more can fit in the target, because the data is organized row-by-row.
							break;
						}
						cellStates[cell.Index] = stateValue;
					}
				}
				break;
			default:
				break;
			}
		}

		private bool CellsIntersectsCellRange(ProtoMap map, Vec2i16 cellPos, Vec2i16 footprint) {
			// A cell set shorter than the map is treated as no intersection.
			if (map.CellCountTotal > Cells.Length) {
				// Since we need the proto map for this result
				// (this should never happen, maps should be sized to what they need to be),
				// we don't pre-cache this result.
				BFDebug.Assert("map.CellCountTotal <= Cells.Length: {0}, {1}", map.Name, Name);
				return false;
			}

			// There are cells, run a quick intersect test with bits.
			bool result = map.TestCellsIntersection(cellPos, footprint, Cells);
			return result;
		}

		/// <summary>
		/// The whole footprint is tested, so a footprint that reaches into the box from outside
		/// counts.
		/// </summary>
		private bool BoxIntersectsCellRange(ProtoMap map, Vec2i16 cellPos, Vec2i16 footprint) {
			// no negative indexing! all values must be positive to intersect,
			// because they're in the same dimensionality.
			bool inRange = ((cellPos + footprint) > BoxPosition && cellPos < BoxExtent);
			return inRange;
		}

		public bool IntersectsCells(ProtoMap map, Vec2i16 cellPos, Vec2i16 footprint) {
			// Universal pre-tests.
			if (cellPos.IsNegative) {
				return false;
			}
			
			// A zero or negative footprint covers no cells, so it never intersects.
			if (footprint.IsNegative || footprint.IsZero) {
				return false;
			}
			
			switch (AreaType) {
			case GridZoneAreaType.Cells:
				return CellsIntersectsCellRange(map, cellPos, footprint);
				
			case GridZoneAreaType.Box:
				return BoxIntersectsCellRange(map, cellPos, footprint);
				
			default:
				return false;
			}
		}

		public bool IntersectsCell(ProtoMap map, GridCellPosition cell) {
			// Universal pre-tests.
			if (cell.Coords.IsNegative) {
				// impossible
				return false;
			}
			switch (AreaType) {
			case GridZoneAreaType.Cells: 
				if (map.CellCountTotal > Cells.Length) {
					// Since we need the proto map for this result
					// (this should never happen, maps should be sized to what they need to be),
					// we don't pre-cache this result.
					BFDebug.Assert("map.CellCountTotal <= Cells.Length: {0}, {1}", map.Name, Name);
					return false;
				}
				return Cells[cell.Index];				
			case GridZoneAreaType.Box:
				// Uses the box test with a one-cell footprint.
				return BoxIntersectsCellRange(map, cell.Coords, new Vec2i16(1,1));
			default: return false;
			}
		}
		#endregion

	}
}
