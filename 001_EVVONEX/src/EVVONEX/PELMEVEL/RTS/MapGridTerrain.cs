/*
 * Tracks, for one set of terrain types, which map cells belong to that terrain, how much free
 * square space each cell has, and which cells fit each unit footprint size. The data is built in
 * order: CalculateCellsInTerrain fills the terrain mask, CalculateCellsClearance turns that mask
 * plus the given obstructions into a clearance per cell, and CalculatePathableCellsByFootprint
 * turns clearance into one mask per footprint, which PopulatePathableCells hands to queries. The
 * Recalculate methods redo the last two steps after changes, and the Sync methods copy another
 * instance's data into this one. When the largest footprint is zero nothing is allocated and each
 * method returns early.
 */
using System.Collections.Generic;
using EVVONEX.Core;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Contains information about a terrain type present in a <see cref="MapGrid"/>.
    /// </summary>
    public sealed class MapGridTerrain
    {
        public MapGrid Grid;
        public readonly BitVector32 TerrainTypes;
        public readonly bool IsDynamic;
        /// <summary>
        /// Largest footprint any unit can have on these terrain types; zero means no unit paths
        /// here.
        /// </summary>
        public readonly int MaxUnitFootprint;


        /// <summary>
        /// Set for cells that belong to these terrain types; null when UnitsCanNotPathHere.
        /// </summary>
        BitSet mCellsInTerrain;
        /// <summary>
        /// One byte per cell: the largest square size, up to MaxUnitFootprint, that fits at the
        /// cell without an obstruction, or zero when none does.
        /// </summary>
        byte[] mCellsClearance;
        /// <summary>
        /// Keyed by footprint size; holds only footprints whose mask had at least one cell when it
        /// was built.
        /// </summary>
        Dictionary<int, BitSet> mPathableCellsByFootprint;


        public MapGridTerrain(MapGrid grid, BitVector32 terrainTypes, bool isDynamic = false)
        {
            Grid = grid;
            TerrainTypes = terrainTypes;
            IsDynamic = isDynamic;

            MaxUnitFootprint = 0;
            if (TerrainTypes.IsAllClear)
                return;

            // Takes the last entry of each terrain's footprint list as its largest, so those lists
            // are expected to end with their biggest size; an empty list adds nothing.
            foreach (int bitIndex in TerrainTypes.SetBitIndices)
            {
                List<int> footprints = RTSData.LoadedData.PossibleUnitFootprintsByTerrain[bitIndex];
                if (footprints.Count == 0)
                    continue;

                int maxFootPrintInTerrain = footprints[footprints.Count - 1];
                if (MaxUnitFootprint < maxFootPrintInTerrain)
                    MaxUnitFootprint = maxFootPrintInTerrain;
            }

            InitializeData();
        }

        #region Properties

        public bool IsStatic { get { return IsDynamic == false; } }
        public bool UnitsCanNotPathHere { get { return MaxUnitFootprint == 0; } }

        public BitSet CellsInTerrain { get { return mCellsInTerrain; } }

        public byte[] CellsClearance { get { return mCellsClearance; } }

        public string DebugViewTerrainTypes { get { return TerrainTypes.ToString<TerrainType>(TerrainType.cMaxCount, ",", true); } }

        #endregion Properties

        void InitializeData()
        {
            if (UnitsCanNotPathHere)
                return;

            var map = Grid.ProtoMap;
            mCellsInTerrain = new BitSet(map.CellCountTotal, false, resizable: true);
            mCellsClearance = new byte[map.CellCountTotal];
            mPathableCellsByFootprint = new Dictionary<int, BitSet>();
        }

        /// <summary>
        /// Copies only the terrain mask. Both instances must have the same terrain types and
        /// maximum footprint, or it asserts and copies nothing.
        /// </summary>
        public void SyncFixedData(MapGridTerrain other)
        {
            if (this.TerrainTypes != other.TerrainTypes || this.MaxUnitFootprint != other.MaxUnitFootprint)
            {
                BFDebug.Assert("SyncFixedData: this should never happen");
                return;
            }

            if (UnitsCanNotPathHere)
                return;

            mCellsInTerrain.Clear();
            mCellsInTerrain.Or(other.mCellsInTerrain);
        }

        public void SyncVariableData(MapGridTerrain other)
        {
            if (this.TerrainTypes != other.TerrainTypes || this.MaxUnitFootprint != other.MaxUnitFootprint)
            {
                BFDebug.Assert("SyncVariableData: this should never happen");
                return;
            }

            if (UnitsCanNotPathHere)
                return;

            // An instance with no masks yet gets deep copies of the source's; otherwise both must
            // hold the same number of masks.
            if (mPathableCellsByFootprint.Count == 0 && other.mPathableCellsByFootprint.Count != 0)
            {
                foreach (var kvp in other.mPathableCellsByFootprint)
                {
                    mPathableCellsByFootprint.Add(kvp.Key, new BitSet(kvp.Value));
                }
            }
            else if (mPathableCellsByFootprint.Count != other.mPathableCellsByFootprint.Count)
            {
                BFDebug.Assert("SyncVariableData: this should never happen 2");
                return;
            }

            // Copies the whole array, so both clearance arrays must be sized from the same map.
            System.Array.Copy(other.mCellsClearance, mCellsClearance, mCellsClearance.Length);

            foreach (var kvp in mPathableCellsByFootprint)
            {
                int footPrint = kvp.Key;
                // otherCells is this instance's mask and thisCells the source's; the local mask is
                // emptied and refilled, so it stays the same BitSet object.
                BitSet otherCells = kvp.Value;
                BitSet thisCells = other.mPathableCellsByFootprint[footPrint];

                otherCells.Clear();
                otherCells.Or(thisCells);
            }
        }


        /// <summary>
        /// Rebuilds the mask of cells that contain this terrain.
        /// </summary>
        public void CalculateCellsInTerrain()
        {
            if (UnitsCanNotPathHere)
                return;

            mCellsInTerrain.Clear();

            if (TerrainTypes.Test(TerrainType.Air))
            {
                // no need to iterate, just flag all cells
                mCellsInTerrain.SetAll(true);
                return;
            }

            var map = Grid.ProtoMap;
            foreach (int bitIndex in TerrainTypes.SetBitIndices)
            {
                var terrain = (TerrainType)bitIndex;
                ProtoGridZoneApp zoneApp = null;
                // Only Land and Water map to a zone app; any other type asserts and returns,
                // leaving only the cells added so far.
                switch (terrain)
                {
                case TerrainType.Land:
                    zoneApp = ProtoGridZoneApp.LandApp;
                    break;

                case TerrainType.Water:
                    zoneApp = ProtoGridZoneApp.WaterApp;
                    break;

                default:
                    BFDebug.Assert("Unreachable: {0}", terrain);
                    return;
                }

                // Each zone that offers the app marks its area's cells, so the mask is the union
                // over those zones and over all terrain types.
                foreach (var id in map.GridZoneIds)
                {
                    var zone = (ProtoGridZone)id.Proto;
                    if (zone.ContainsApp(zoneApp) == false)
                    {
                        continue;
                    }
                    var area = (ProtoGridZoneArea)zone.AreaId.Proto;
                    area.PopulateCellStates(map, mCellsInTerrain, true);
                }
            }
        }

        /// <summary>
        /// Rebuilds the mask of cells that can contain unit centroid as the free space around it (in chebyshev distance).
        /// </summary>
        public void CalculateCellsClearance(BitSet rootObstructions, BitSet obstructionsWorkingMemory, BitSet processedCellsWorkingMemory)
        {
            if (UnitsCanNotPathHere)
                return;

            // Cleared first, so a cell where no square fits keeps zero.
            System.Array.Clear(mCellsClearance, 0, mCellsClearance.Length);

            var map = Grid.ProtoMap;
            var mapSize = map.MapSize;

            if (TerrainTypes.Test(TerrainType.Air))
            {
                for (int i = 0; i < mCellsClearance.Length; ++i)
                {
                    // Air has no obstructions, so every cell gets the largest footprint.
                    mCellsClearance[i] = (byte)MaxUnitFootprint;
                }
                return;
            }

            // The working sets belong to the caller; afterwards obstructionsWorkingMemory holds
            // every cell outside the terrain or in rootObstructions.
            BuildClearanceObstructions(rootObstructions, obstructionsWorkingMemory);

            processedCellsWorkingMemory.Clear();
            // Starting the processed set as a copy of the obstructions means only free cells are
            // visited below.
            processedCellsWorkingMemory.Or(obstructionsWorkingMemory);

            // fast path when units are small
            if (MaxUnitFootprint == 1)
            {
                // With a largest footprint of 1, every free cell fits a unit, so no square search
                // is needed.
                foreach (int clearIndex in processedCellsWorkingMemory.ClearBitIndices)
                {
                    mCellsClearance[clearIndex] = 1;
                }
                return;
            }

            // version of the algorithm that uses a bitset to efficiently flood-fill

            int index = 0;
            // Visits each free cell once: NextClearBitIndex finds the next unprocessed cell from
            // the last index, and marking it processed moves the search forward until none remain.
            while (processedCellsWorkingMemory.CardinalityZeros != 0)
            {
                index = processedCellsWorkingMemory.NextClearBitIndex(index);
                if (index == -1)
                    break;

                processedCellsWorkingMemory[index] = true;

                Vec2i16 startPos;
                map.ConvertGridIndexToGridCoords(index, out startPos);

                // This limits the square so it stays inside the map. The smaller of the x and y
                // room is used, so for a cell 2 from the right edge with MaxUnitFootprint 4,
                // maxDist becomes (2, 2) when at least 2 rows remain.
                Vec2i16 maxDist = mapSize - startPos;
                if (maxDist.y < maxDist.x)
                {
                    maxDist = new Vec2i16(maxDist.y, maxDist.y);
                }
                if (maxDist.x > MaxUnitFootprint)
                {
                    maxDist = new Vec2i16(MaxUnitFootprint, MaxUnitFootprint);
                }

                // Only maxDist.x is used there, as the largest square size to try.
                CalculateCellsClearanceReferenceImpl(map, obstructionsWorkingMemory, index, startPos, maxDist);
            }
        }

        /// <summary>
        /// Updates clearance only for the cells set in modifiedCells; every other cell keeps its
        /// value.
        /// </summary>
        public void RecalculateCellsClearance(BitSet rootObstructions, BitSet obstructionsWorkingMemory, BitSet modifiedCells)
        {
            if (UnitsCanNotPathHere)
                return;

            if (TerrainTypes.Test(TerrainType.Air))
                return;

            // fast path when units are small
            if (MaxUnitFootprint == 1)
            {
                BuildClearanceObstructions(rootObstructions, obstructionsWorkingMemory);
                foreach (int setIndex in modifiedCells.SetBitIndices)
                {
                    // In this fast path every modified cell gets clearance 1 when free and 0 when
                    // obstructed.
                    mCellsClearance[setIndex] = (byte)(obstructionsWorkingMemory[setIndex] ? 0 : 1);
                }
                return;
            }

            // Zeroed first because the square search writes only when some size fits, so a newly
            // blocked cell would otherwise keep its old value.
            foreach (int index in modifiedCells.SetBitIndices)
            {
                mCellsClearance[index] = 0;
            }

            var map = Grid.ProtoMap;
            var mapSize = map.MapSize;

            BuildClearanceObstructions(rootObstructions, obstructionsWorkingMemory);

            int setBitIndex = 0;
            // Consumes modifiedCells: each bit is cleared as its cell is handled, so the set is
            // empty when the loop ends.
            while (modifiedCells.Cardinality != 0)
            {
                setBitIndex = modifiedCells.NextSetBitIndex(setBitIndex);
                if (setBitIndex == -1)
                    break;

                modifiedCells[setBitIndex] = false;
                Vec2i16 startPos;
                map.ConvertGridIndexToGridCoords(setBitIndex, out startPos);

                Vec2i16 maxDist = mapSize - startPos;
                if (maxDist.y < maxDist.x)
                {
                    maxDist = new Vec2i16(maxDist.y, maxDist.y);
                }
                if (maxDist.x > MaxUnitFootprint)
                {
                    maxDist = new Vec2i16(MaxUnitFootprint, MaxUnitFootprint);
                }

                CalculateCellsClearanceReferenceImpl(map, obstructionsWorkingMemory, setBitIndex, startPos, maxDist);
            }
        }

        /// <summary>
        /// Tries square sizes 1, 2, and so on up to maxFootprint.x over the cells map.Cells yields
        /// for startPos and that size, keeping the last size found free. With a limit of 3, if
        /// sizes 1 and 2 hold no obstruction but size 3 does, the cell gets clearance 2.
        /// </summary>
        void CalculateCellsClearanceReferenceImpl(ProtoMap map, BitSet obstructions, int startCellIndex, Vec2i16 startPos, Vec2i16 maxFootprint)
        {
            // NOTE: This algorithm is O(N^3)
            int clearance = 0;

            for (int dist = 1; dist <= maxFootprint.x; ++dist)
            {
                var dist2D = new Vec2i16(dist, dist);

                bool hitObstruction = false;
                foreach (var cellPos in map.Cells(startPos, dist2D, false))
                {
                    if (obstructions[cellPos.Index] == false)
                        continue;

                    hitObstruction = true;
                    break;
                }

                if (hitObstruction)
                    break;

                clearance = dist2D.x;
            }

            if (clearance > 0)
            {
                mCellsClearance[startCellIndex] = (byte)clearance;
            }
        }

        [System.Obsolete("this is actually broken...not sure if this can be a real solution!")]
        void CalculateCellsClearanceInPlace(ProtoMap map, BitSet obstructions, int startCellIndex, Vec2i16 startPos, Vec2i16 maxFootprint)
        {
            int previousClearance = mCellsClearance[startCellIndex];

            int clearance = previousClearance + 1;

            for (int dist = clearance; dist <= maxFootprint.x; ++dist)
            {
                var dist2D = new Vec2i16(dist, dist);

                bool hitObstruction = false;
                foreach (var cellPos in map.Cells(startPos, dist2D, false))
                {
                    if (obstructions[cellPos.Index] == false)
                        continue;

                    hitObstruction = true;
                    break;
                }

                if (hitObstruction)
                    break;

                foreach (var cellPos in map.Cells(startPos, dist2D, false))
                {
                    if (mCellsClearance[cellPos.Index] < maxFootprint.x)
                        mCellsClearance[cellPos.Index]++;
                }
            }
        }

        /// <summary>
        /// Order matters: the terrain mask is inverted before rootObstructions is merged, giving
        /// every cell outside the terrain plus every root obstruction; merging first would invert
        /// the root obstructions too.
        /// </summary>
        void BuildClearanceObstructions(BitSet rootObstructions, BitSet obstructions)
        {
            obstructions.Clear();
            obstructions.Or(mCellsInTerrain);
            obstructions.Not();
            obstructions.Or(rootObstructions);
        }

        /// <summary>
        /// Builds one mask per distinct footprint listed for any of the terrain types; a footprint
        /// shared by two terrains is built once, and one with no fitting cell gets no entry.
        /// </summary>
        public void CalculatePathableCellsByFootprint()
        {
            if (UnitsCanNotPathHere)
                return;

            var map = Grid.ProtoMap;
            mPathableCellsByFootprint.Clear();

            // create a separate pathability mask for each distinct footprint size
            foreach (int bitIndex in TerrainTypes.SetBitIndices)
            {
                var footprints = RTSData.LoadedData.PossibleUnitFootprintsByTerrain[bitIndex];
                for (int i = 0; i < footprints.Count; ++i)
                {
                    int footprint = footprints[i];
                    if (mPathableCellsByFootprint.ContainsKey(footprint))
                    {
                        continue;
                    }

                    var pathableCells = new BitSet(map.CellCountTotal, false, resizable: true);
                    bool foundAnyPathableCells = CalculatePathableCellsForFootprint(map, pathableCells, footprint);
                    if (foundAnyPathableCells == false)
                    {
                        continue;
                    }

                    mPathableCellsByFootprint.Add(footprint, pathableCells);
                }
            }
        }

        /// <summary>
        /// Clears each existing mask and rebuilds it from the current clearance, so cells that
        /// lost clearance are dropped.
        /// </summary>
        public void RecalculatePathableCellsByFootprint()
        {
            if (UnitsCanNotPathHere)
                return;

            var map = Grid.ProtoMap;
            // Only footprints already in the dictionary are rebuilt; one that never got an entry
            // stays absent even if cells now fit it.
            foreach (var kvp in mPathableCellsByFootprint)
            {
                var footprint = kvp.Key;
                var pathableCells = kvp.Value;
                pathableCells.Clear();
                CalculatePathableCellsForFootprint(map, pathableCells, footprint);
            }
        }

        /// <summary>
        /// Sets every cell whose clearance is at least the footprint, so a cell with clearance 3
        /// serves footprints 1, 2 and 3. It only adds bits, so callers pass an empty set; returns
        /// whether any bit is set.
        /// </summary>
        bool CalculatePathableCellsForFootprint(ProtoMap map, BitSet pathableCells, int footprintSize)
        {
            for (int cell = 0; cell < mCellsClearance.Length; ++cell)
            {
                if (mCellsClearance[cell] >= footprintSize)
                {
                    pathableCells[cell] = true;
                }
            }

            if (pathableCells.Cardinality == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Adds cells to pathableCells without clearing it. A footprint of zero or less adds the
        /// whole terrain mask; otherwise the matching footprint mask is added, and false is
        /// returned, with nothing added, when no mask exists for that size.
        /// </summary>
        public bool PopulatePathableCells(BitSet pathableCells, int footprintSize)
        {
            if (footprintSize <= 0)
            {
                // CellsInTerrain is null for a terrain units cannot path, so nothing is added then.
                if (UnitsCanNotPathHere == false)
                    pathableCells.Or(CellsInTerrain);
                return true;
            }

            // A terrain no unit can use adds nothing but still reports success.
            if (UnitsCanNotPathHere)
                return true;

            BitSet subSet;
            if (mPathableCellsByFootprint.TryGetValue(footprintSize, out subSet) == false)
            {
                return false;
            }

            pathableCells.Or(subSet);
            return true;
        }


        public void CalculateClusters()
        {
        }
    }
}
