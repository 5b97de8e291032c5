using EVVONEX.Core;
using EVVONEX.Core.Collections;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// This struct holds details about a map grid query for obstructions
    /// and caches some intermediate data that can be reused for subseqent
    /// queries with differing details.
    /// </summary>
    public struct MapGridObstructionsQuery
    {
        /// <summary>
        /// Output mask with one bit per cell index.
        /// </summary>
        public BitSet CellResults;
        public BitVector32 IncludeTerrainTypes;
        public int FootprintSize;
        public bool ExcludeDynamicObstructions;
        /// <summary>
        /// Stored inverted so that a default-constructed struct has false here, which means results
        /// are cleared first.
        /// </summary>
        public bool DontClearCellResultsFirst;
        public bool ForDefender;

        /// <summary>
        /// This query result contains additional information about cells that
        /// were not flagged because a larger unit with the <see cref="FootprintSize"/>
        /// could not fit.
        /// </summary>
        public BitSet CellResultsSansFootprintRestrictions;

        /// <summary>
        /// Callers go through ForPathableAreas or ForObstructions; the mode is inferred from
        /// whether IncludeTerrainTypes is empty.
        /// </summary>
        private MapGridObstructionsQuery(BitSet cellResults, BitVector32 includeTerrainTypes, int footprintSize = 0,
                                            bool excludeDynamicObs = false, bool clearResultsFirst = true,
                                            bool forDefender = false)
        {
            this.CellResults = cellResults;
            this.IncludeTerrainTypes = includeTerrainTypes;
            this.ExcludeDynamicObstructions = excludeDynamicObs;
            this.DontClearCellResultsFirst = clearResultsFirst == false;
            this.FootprintSize = footprintSize;
            this.CellResultsSansFootprintRestrictions = null;
            this.ForDefender = forDefender;
        }

        /// <summary>
        /// The two modes are exclusive: any terrain bit means a pathable query, no bits means an
        /// obstruction query.
        /// </summary>
        public bool IsForPathableAreas { get { return IncludeTerrainTypes.IsNotZero; } }
        public bool IsForObstructions { get { return IncludeTerrainTypes.IsAllClear; } }

        /// <summary>
        /// Pathable queries will include cells that can be walked by units and will
        /// optionally also exclude cells due to footprint restrictions.
        /// </summary>
        /// <param name="cellResults">cells</param>
        /// <param name="includeTerrainTypes">filtered terrain types</param>
        /// <param name="footprintSize">0 to ignore restrictions</param>
        /// <param name="excludeDynamicObs">optionally remove cells flagged due to units</param>
        /// <param name="clearResultsFirst">clear existing query state on 'cellResults'</param>
        public static MapGridObstructionsQuery ForPathableAreas(BitSet cellResults, BitVector32 includeTerrainTypes, int footprintSize = 0,
                                                                    bool excludeDynamicObs = false, bool clearResultsFirst = true,
                                                                    bool forDefender = false)
        {
            // An empty terrain mask silently turns this into an obstruction query, so the assert
            // flags it and the query goes ahead as obstructions.
            if (includeTerrainTypes.IsAllClear)
            {
                BFDebug.Assert("Didn't specify any terrains in a call to ForPathableAreas, results will contain obstructions instead");
            }
            return new MapGridObstructionsQuery(
                cellResults, includeTerrainTypes,
                footprintSize, excludeDynamicObs, clearResultsFirst, forDefender);
        }

        /// <summary>
        /// Obstruction queries will return cells that can not be walked by units
        /// and will optionally exclude cells flagged due to units.
        /// </summary>
        /// <param name="cellResults">cells</param>
        /// <param name="excludeDynamicObs">optionally remove cells flagged due to units</param>
        /// <param name="clearResultsFirst">clear existing query state on 'cellResults'</param>
        public static MapGridObstructionsQuery ForObstructions(BitSet cellResults,
                                                                    bool excludeDynamicObs = false, bool clearResultsFirst = true,
                                                                    bool forDefender = false)
        {
            return new MapGridObstructionsQuery(cellResults, default(BitVector32),
                0, excludeDynamicObs, clearResultsFirst, forDefender);
        }

        /// <summary>
        /// Ors in the terrain's cells that fit FootprintSize; the sans-footprint mask gets every
        /// terrain cell so callers can tell "too big" from "not walkable".
        /// </summary>
        internal void UpdateWithTerrain(MapGridTerrain terrain)
        {
            terrain.PopulatePathableCells(CellResults, FootprintSize);

            if (CellResultsSansFootprintRestrictions != null)
            {
                // Without a footprint the two masks would be identical, so the extra mask is
                // dropped.
                if (FootprintSize <= 0)
                {
                    CellResultsSansFootprintRestrictions = null;
                    return;
                }

                CellResultsSansFootprintRestrictions.Or(terrain.CellsInTerrain);
            }
        }

        /// <summary>
        /// Obstruction queries gather blocked cells; pathable queries remove them from the walkable
        /// set.
        /// </summary>
        internal void UpdateWithObstructions(BitSet obstructions)
        {
            if (IsForObstructions)
            {
                CellResults.Or(obstructions);

                if (CellResultsSansFootprintRestrictions != null)
                {
                    CellResultsSansFootprintRestrictions.Or(obstructions);
                }
            }
            else
            {
                CellResults.AndNot(obstructions);

                if (CellResultsSansFootprintRestrictions != null)
                {
                    CellResultsSansFootprintRestrictions.AndNot(obstructions);
                }
            }
        }

        /// <summary>
        /// The set operations are the reverse of UpdateWithObstructions: cells flagged only by
        /// units are added back to pathable results and taken out of obstruction results.
        /// </summary>
        internal void UpdateWitDynamicObstructions(BitSet dynamicObstructions)
        {
            if (ExcludeDynamicObstructions)
            {
                if (IsForPathableAreas)
                {
                    CellResults.Or(dynamicObstructions);

                    if (CellResultsSansFootprintRestrictions != null)
                    {
                        CellResultsSansFootprintRestrictions.Or(dynamicObstructions);
                    }
                }
                else if (IsForObstructions)
                {
                    CellResults.AndNot(dynamicObstructions);

                    if (CellResultsSansFootprintRestrictions != null)
                    {
                        CellResultsSansFootprintRestrictions.AndNot(dynamicObstructions);
                    }
                }
            }
        }

        /// <summary>
        /// A null grid or simulation leaves CellResults untouched.
        /// </summary>
        public void Execute(MapGrid grid)
        {
            if (grid == null)
                return;
            grid.QueryObstructionCells(this);
        }

        public void Execute(RTSSimulation sim)
        {
            if (sim == null)
                return;
            Execute(sim.Grid);
        }
    }
}
