/*
 * Works out where wall segments go around the cleared expansion plots of a map and either places
 * matching wall buildings (UpdateWalls, builder mode) or returns their cell indices
 * (UpdateWallsBattle, battle mode). The map is treated as a lattice of plots that are
 * ExpansionSpacing + WallSpacing cells apart. Each entry point clears the shared static
 * collections with UpdateWallsSetup, then marks cleared plots in mClearMap and
 * mClearedExpansionPos. CreateWallPoints then turns the borders between cleared and uncleared
 * plots into wall points, and gatehouses carve their own cells out of that set. UpdateWallsCleanup
 * resets the collections at the end. Both entry points share the same static collections, so two
 * calls must not overlap.
 */
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using System;
using System.Collections.Generic;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// All members are static; each public call rebuilds its scratch data from the sim it is given
    /// and leaves the collections empty again when it finishes.
    /// </summary>
    public class RTSWallBuilder
    {
        /// <summary>
        /// Number of interior cells on each side of a plot. Added to WallSpacing it gives the plot
        /// pitch (6 + 2 = 8) that turns grid coordinates into plot coordinates and sets the length
        /// of each wall run.
        /// </summary>
        public static short ExpansionSpacing = 6;

        /// <summary>
        /// Thickness of the wall band between plots, and also the step between successive wall
        /// points along a run.
        /// </summary>
        public static short WallSpacing = 2;

        /// <summary>
        /// These four lists hold the grid indices of cleared plot origins whose neighbour on that
        /// side is not cleared. CreateWallPoints fills them and then clears them again.
        /// </summary>
        private static List<int> mClearNorth = new List<int>();

        private static List<int> mClearSouth = new List<int>();

        private static List<int> mClearEast = new List<int>();

        private static List<int> mClearWest = new List<int>();

        /// <summary>
        /// Grid indices of exterior wall cells. After the reconciliation in UpdateWalls, it holds
        /// only the cells that still need a wall built.
        /// </summary>
        private static HashSet<int> mWallPoints = new HashSet<int>();

        /// <summary>
        /// Grid indices of interior wall cells taken from interior wall lines. It never includes a
        /// cell that is already in mWallPoints at the moment the cell is added.
        /// </summary>
        private static HashSet<int> mInteriorWallPoints = new HashSet<int>();

        /// <summary>
        /// One bit per plot, set when the plot is cleared, indexed as plotX + plotY *
        /// mClearMapWidth.
        /// </summary>
        private static BitSet mClearMap;

        private static int mClearMapWidth;

        /// <summary>
        /// Scratch list used so that buildings are unregistered only after the loop over
        /// builderSim.Buildings has finished.
        /// </summary>
        private static List<RTSBuilderObject> mBuildingsToRemove = new List<RTSBuilderObject>();

        /// <summary>
        /// Grid coordinates of the cleared plot origins, before scaling. CreateWallPoints reads
        /// them to place the wall runs.
        /// </summary>
        private static List<Vec2i16> mClearedExpansionPos = new List<Vec2i16>();

        /// <summary>
        /// Cells covered by the gatehouses handled so far in the current pass, used to stop two
        /// gatehouses from claiming the same corner. Cleanup does not clear it; it is cleared right
        /// before each gatehouse pass instead.
        /// </summary>
        private static HashSet<int> mGatehousePoints = new HashSet<int>();

        /// <summary>
        /// Reads mClearedExpansionPos and mClearMap and adds a run of wall points on every side of
        /// a cleared plot whose neighbour plot is not cleared. When builderSim is given, it also
        /// walks that sim's interior wall lines into mInteriorWallPoints. The results stay in the
        /// two point sets for the caller.
        /// </summary>
        private static void CreateWallPoints(RTSBuilderSim builderSim, ProtoMap map)
        {
            using (List<Vec2i16>.Enumerator enumerator = RTSWallBuilder.mClearedExpansionPos.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    Vec2i16 plotPos = enumerator.Current;
                    // The origin index uses the map's grid width, while the neighbour indices
                    // below use the plot-lattice width. Keeping the two index spaces apart
                    // matters: originIndex is later turned back into grid coordinates.
                    int originIndex = plotPos.x + plotPos.y * map.GridWidth;
                    // Integer division maps grid coordinates to plot coordinates, e.g. origin (16,
                    // 8) / 8 gives plot (2, 1).
                    plotPos /= (short)(RTSWallBuilder.ExpansionSpacing + RTSWallBuilder.WallSpacing);
                    Vec2i16 northPlot = plotPos;
                    northPlot.y += 1;
                    Vec2i16 southPlot = plotPos;
                    southPlot.y -= 1;
                    Vec2i16 eastPlot = plotPos;
                    eastPlot.x += 1;
                    Vec2i16 westPlot = plotPos;
                    westPlot.x -= 1;
                    // With mClearMapWidth 9 and plot (2, 1), the north neighbour (2, 2) has index
                    // 20, south (2, 0) has 2, east (3, 1) has 12 and west (1, 1) has 10.
                    int northIndex = northPlot.x + northPlot.y * RTSWallBuilder.mClearMapWidth;
                    int southIndex = southPlot.x + southPlot.y * RTSWallBuilder.mClearMapWidth;
                    int eastIndex = eastPlot.x + eastPlot.y * RTSWallBuilder.mClearMapWidth;
                    int westIndex = westPlot.x + westPlot.y * RTSWallBuilder.mClearMapWidth;
                    // A side gets a wall only when the neighbouring plot is not cleared, so two
                    // adjacent cleared plots form one area with no wall between them.
                    if (!RTSWallBuilder.mClearMap[northIndex])
                    {
                        RTSWallBuilder.mClearNorth.Add(originIndex);
                    }
                    if (!RTSWallBuilder.mClearMap[southIndex])
                    {
                        RTSWallBuilder.mClearSouth.Add(originIndex);
                    }
                    if (!RTSWallBuilder.mClearMap[eastIndex])
                    {
                        RTSWallBuilder.mClearEast.Add(originIndex);
                    }
                    if (!RTSWallBuilder.mClearMap[westIndex])
                    {
                        RTSWallBuilder.mClearWest.Add(originIndex);
                    }
                }
            }
            // South runs sit WallSpacing below the origin. For origin (16, 8) the run is at y = 6,
            // and x goes from 14 up to 16 + 6 = 22 inclusive in steps of 2, giving cells 14, 16,
            // 18, 20, 22. That reaches both corner cells.
            using (List<int>.Enumerator enumerator = RTSWallBuilder.mClearSouth.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    int originIndex = enumerator.Current;
                    map.ConvertGridIndexToGridCoords(originIndex, out Vec2i16 wallCoords);
                    wallCoords.y -= RTSWallBuilder.WallSpacing;
                    int runEndX = wallCoords.x + RTSWallBuilder.ExpansionSpacing;
                    wallCoords.x -= RTSWallBuilder.WallSpacing;
                    while (wallCoords.x <= runEndX)
                    {
                        int wallIndex = map.ConvertGridCoordsToGridIndex(wallCoords);
                        // Corner cells shared by neighbouring runs land in the set only once.
                        if (!RTSWallBuilder.mWallPoints.Contains(wallIndex))
                        {
                            RTSWallBuilder.mWallPoints.Add(wallIndex);
                        }
                        wallCoords.x += RTSWallBuilder.WallSpacing;
                    }
                }
            }
            // North runs sit ExpansionSpacing above the origin, at the first row past the 6-cell
            // interior. With an 8-cell pitch this is also the row a south run of the plot above
            // would use.
            using (List<int>.Enumerator enumerator = RTSWallBuilder.mClearNorth.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    int originIndex = enumerator.Current;
                    map.ConvertGridIndexToGridCoords(originIndex, out Vec2i16 wallCoords);
                    wallCoords.y += RTSWallBuilder.ExpansionSpacing;
                    int runEndX = wallCoords.x + RTSWallBuilder.ExpansionSpacing;
                    wallCoords.x -= RTSWallBuilder.WallSpacing;
                    while (wallCoords.x <= runEndX)
                    {
                        int wallIndex = map.ConvertGridCoordsToGridIndex(wallCoords);
                        if (!RTSWallBuilder.mWallPoints.Contains(wallIndex))
                        {
                            RTSWallBuilder.mWallPoints.Add(wallIndex);
                        }
                        wallCoords.x += RTSWallBuilder.WallSpacing;
                    }
                }
            }
            // West runs sit at origin.x - 2 and run vertically from origin.y - 2 to origin.y + 6
            // inclusive.
            using (List<int>.Enumerator enumerator = RTSWallBuilder.mClearWest.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    int originIndex = enumerator.Current;
                    map.ConvertGridIndexToGridCoords(originIndex, out Vec2i16 wallCoords);
                    wallCoords.x -= RTSWallBuilder.WallSpacing;
                    int runEndY = wallCoords.y + RTSWallBuilder.ExpansionSpacing;
                    wallCoords.y -= RTSWallBuilder.WallSpacing;
                    while (wallCoords.y <= runEndY)
                    {
                        int wallIndex = map.ConvertGridCoordsToGridIndex(wallCoords);
                        if (!RTSWallBuilder.mWallPoints.Contains(wallIndex))
                        {
                            RTSWallBuilder.mWallPoints.Add(wallIndex);
                        }
                        wallCoords.y += RTSWallBuilder.WallSpacing;
                    }
                }
            }
            // East runs sit at origin.x + 6, the same column a west run of the plot to the east
            // would use.
            using (List<int>.Enumerator enumerator = RTSWallBuilder.mClearEast.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    int originIndex = enumerator.Current;
                    map.ConvertGridIndexToGridCoords(originIndex, out Vec2i16 wallCoords);
                    wallCoords.x += RTSWallBuilder.ExpansionSpacing;
                    int runEndY = wallCoords.y + RTSWallBuilder.ExpansionSpacing;
                    wallCoords.y -= RTSWallBuilder.WallSpacing;
                    while (wallCoords.y <= runEndY)
                    {
                        int wallIndex = map.ConvertGridCoordsToGridIndex(wallCoords);
                        if (!RTSWallBuilder.mWallPoints.Contains(wallIndex))
                        {
                            RTSWallBuilder.mWallPoints.Add(wallIndex);
                        }
                        wallCoords.y += RTSWallBuilder.WallSpacing;
                    }
                }
            }
            // Interior lines are only folded in for the builder sim. The battle path passes null
            // and handles its interior lines from arrays instead.
            if (builderSim != null)
            {
                using (List<RTSBuilderSim.WallLine>.Enumerator enumerator = builderSim.mInteriorNorthWallLines.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        RTSBuilderSim.WallLine wallLine = enumerator.Current;
                        Vec2i16 start = wallLine.start;
                        // The end point is excluded. A 10-cell line starting at x yields x, x+2,
                        // x+4, x+6, x+8, and x+10 is left for the crossing exterior run.
                        while (start.x < wallLine.end.x)
                        {
                            int cellIndex = map.ConvertGridCoordsToGridIndex(start);
                            // A cell already in mWallPoints is skipped, so a cell is never
                            // recorded as both exterior and interior.
                            if (!RTSWallBuilder.mWallPoints.Contains(cellIndex))
                            {
                                if (!RTSWallBuilder.mInteriorWallPoints.Contains(cellIndex))
                                {
                                    RTSWallBuilder.mInteriorWallPoints.Add(cellIndex);
                                }
                            }
                            start.x += RTSWallBuilder.WallSpacing;
                        }
                    }
                }
                using (List<RTSBuilderSim.WallLine>.Enumerator enumerator = builderSim.mInteriorEastWallLines.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        RTSBuilderSim.WallLine wallLine = enumerator.Current;
                        Vec2i16 start = wallLine.start;
                        while (start.y < wallLine.end.y)
                        {
                            int cellIndex = map.ConvertGridCoordsToGridIndex(start);
                            if (!RTSWallBuilder.mWallPoints.Contains(cellIndex))
                            {
                                if (!RTSWallBuilder.mInteriorWallPoints.Contains(cellIndex))
                                {
                                    RTSWallBuilder.mInteriorWallPoints.Add(cellIndex);
                                }
                            }
                            start.y += RTSWallBuilder.WallSpacing;
                        }
                    }
                }
            }
            // Only the side lists are cleared here. The point sets are the method's output and are
            // cleared later by UpdateWallsCleanup.
            RTSWallBuilder.mClearSouth.Clear();
            RTSWallBuilder.mClearNorth.Clear();
            RTSWallBuilder.mClearEast.Clear();
            RTSWallBuilder.mClearWest.Clear();
        }

        /// <summary>
        /// Accepts an interior wall line only by sampling its midpoint. The line is rejected if the
        /// midpoint is an exterior wall point or is occupied by any builder object that is not
        /// itself an interior wall.
        /// </summary>
        private static bool TestInteriorWallLine(RTSBuilderSim builderSim, RTSBuilderSim.WallLine wallLine)
        {
            ProtoMap map = builderSim.Map;
            MapGrid grid = builderSim.Grid;
            // For a vertical line from (20, 6) to (20, 16), the midpoint is (20, 11).
            Vec2i16 midpoint = (wallLine.start + wallLine.end) / 2;
            int midpointIndex = map.ConvertGridCoordsToGridIndex(midpoint);
            if (RTSWallBuilder.mWallPoints.Contains(midpointIndex))
            {
                return false;
            }
            // When the grid has no cell there, only the wall-point check decides the result.
            MapGridCell cell = grid.GetCell(midpoint);
            if (cell != null)
            {
                foreach (RTSSimObject simObject in cell)
                {
                    RTSBuilderObject builderObject = simObject as RTSBuilderObject;
                    if (builderObject != null && !builderObject.IsInteriorWall)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Rebuilds all walls in the builder sim. It marks cleared plots, validates the interior
        /// wall lines, computes wall points, carves out gatehouses, and then reconciles them with
        /// the existing wall buildings. Walls with no matching point are removed and missing walls
        /// are filled. The two flags first unregister every interior or every exterior wall so that
        /// they are all rebuilt.
        /// </summary>
        public static void UpdateWalls(RTSBuilderSim builderSim, bool clearInteriorWalls = false, bool clearExteriorWalls = false)
        {
            builderSim.FillBuilderWithExpansionsAndFoundations();
            RTSWallBuilder.UpdateWallsSetup();
            ProtoMap map = builderSim.Map;
            int associatedWall = builderSim.AssociatedWall;
            // The plot lattice is GridWidth / 8 + 1 columns wide, e.g. 64 / 8 + 1 = 9. Its row
            // count is GridHeight / ExpansionSpacing, e.g. 64 / 6 = 10, giving 90 bits.
            RTSWallBuilder.mClearMapWidth = map.GridWidth / (RTSWallBuilder.ExpansionSpacing + RTSWallBuilder.WallSpacing) + 1;
            RTSWallBuilder.mClearMap = new BitSet(RTSWallBuilder.mClearMapWidth * (map.GridHeight / RTSWallBuilder.ExpansionSpacing), false, true);
            // Interior wall lines are rebuilt from the InteriorWalls id lists on every call, so
            // old lines do not carry over.
            builderSim.mInteriorEastWallLines.Clear();
            builderSim.mInteriorNorthWallLines.Clear();
            // Matching buildings are collected first and unregistered in a second loop, so
            // Buildings is not changed while the foreach walks it.
            if (clearInteriorWalls)
            {
                RTSWallBuilder.mBuildingsToRemove.Clear();
                foreach (RTSBuilderObject building in builderSim.Buildings)
                {
                    if (building.IsInteriorWall)
                    {
                        RTSWallBuilder.mBuildingsToRemove.Add(building);
                    }
                }
                foreach (RTSBuilderObject interiorWall in RTSWallBuilder.mBuildingsToRemove)
                {
                    builderSim.UnregisterBuilding(interiorWall);
                }
            }
            // An exterior wall here is any building with IsWall set and IsInteriorWall not set.
            if (clearExteriorWalls)
            {
                RTSWallBuilder.mBuildingsToRemove.Clear();
                foreach (RTSBuilderObject building in builderSim.Buildings)
                {
                    if (building.IsWall && !building.IsInteriorWall)
                    {
                        RTSWallBuilder.mBuildingsToRemove.Add(building);
                    }
                }
                foreach (RTSBuilderObject exteriorWall in RTSWallBuilder.mBuildingsToRemove)
                {
                    builderSim.UnregisterBuilding(exteriorWall);
                }
            }
            // When associatedWall is -1, this whole block is skipped and no wall points are
            // produced. The reconciliation below then unregisters every remaining wall building.
            if (associatedWall != -1)
            {
                using (List<int>.Enumerator enumerator = builderSim.ClearedExpansionIds.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        int expansionId = enumerator.Current;
                        // The coordinate is kept unscaled for CreateWallPoints, then scaled to
                        // plot coordinates to set the plot's bit.
                        Vec2i16 expansionPos = ProtoExpansionPriceTier.IdToCoordinate(expansionId, builderSim.Grid);
                        RTSWallBuilder.mClearedExpansionPos.Add(expansionPos);
                        expansionPos /= (short)(RTSWallBuilder.ExpansionSpacing + RTSWallBuilder.WallSpacing);
                        int plotIndex = expansionPos.x + expansionPos.y * RTSWallBuilder.mClearMapWidth;
                        RTSWallBuilder.mClearMap.Set(plotIndex, true);
                    }
                }
                // Starting city expansions are always treated as cleared, in addition to the sim's
                // cleared ids.
                using (List<Vec2i16>.Enumerator enumerator = EVVONEX.PELMEVEL.RTS.ProtoData.RTSData.ProtoGlobals.StartingCityExpansions.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        Vec2i16 expansionPos = enumerator.Current;
                        RTSWallBuilder.mClearedExpansionPos.Add(expansionPos);
                        expansionPos /= (short)(RTSWallBuilder.ExpansionSpacing + RTSWallBuilder.WallSpacing);
                        int plotIndex = expansionPos.x + expansionPos.y * RTSWallBuilder.mClearMapWidth;
                        RTSWallBuilder.mClearMap.Set(plotIndex, true);
                    }
                }
                if (builderSim.InteriorWallsEast != null)
                {
                    // Walking backwards keeps the indices not yet visited valid when RemoveAt
                    // drops the current entry.
                    for (int i = builderSim.InteriorWallsEast.Count - 1; i >= 0; i--)
                    {
                        int id = builderSim.InteriorWallsEast[i];
                        RTSBuilderObject building = builderSim.InstanceTable.GetBuildingByInstanceID(id);
                        // An id whose building cannot be found is skipped, and it stays in the
                        // list.
                        if (building != null)
                        {
                            RTSBuilderSim.WallLine wallLine = new RTSBuilderSim.WallLine();
                            wallLine.start = building.Position.ToVec2i16();
                            // The start is shifted by half of the footprint's excess over
                            // ExpansionSpacing, e.g. a footprint of 8 adds (8 - 6) / 2 = 1.
                            wallLine.start += (short)((building.ProtoBuilding.Footprint.x - RTSWallBuilder.ExpansionSpacing) / 2);
                            wallLine.start.y -= RTSWallBuilder.WallSpacing;
                            // An east line runs vertically at x + 6, starting WallSpacing below
                            // the shifted position. It spans 6 + 2 * 2 = 10 cells so that it
                            // reaches the exterior rows on both ends.
                            wallLine.start.x += RTSWallBuilder.ExpansionSpacing;
                            wallLine.end = wallLine.start;
                            wallLine.end.y += (short)(RTSWallBuilder.ExpansionSpacing + RTSWallBuilder.WallSpacing * 2);
                            if (RTSWallBuilder.TestInteriorWallLine(builderSim, wallLine))
                            {
                                builderSim.mInteriorEastWallLines.Add(wallLine);
                            }
                            else
                            {
                                // A line that fails the test removes its id from the sim's list
                                // for good, not just for this call.
                                builderSim.InteriorWallsEast.RemoveAt(i);
                            }
                        }
                    }
                }
                if (builderSim.InteriorWallsWest != null)
                {
                    for (int i = builderSim.InteriorWallsWest.Count - 1; i >= 0; i--)
                    {
                        int id = builderSim.InteriorWallsWest[i];
                        RTSBuilderObject building = builderSim.InstanceTable.GetBuildingByInstanceID(id);
                        if (building != null)
                        {
                            RTSBuilderSim.WallLine wallLine = new RTSBuilderSim.WallLine();
                            wallLine.start = building.Position.ToVec2i16();
                            wallLine.start += (short)((building.ProtoBuilding.Footprint.x - RTSWallBuilder.ExpansionSpacing) / 2);
                            wallLine.start.y -= RTSWallBuilder.WallSpacing;
                            // West lines sit at x - 2. They go into mInteriorEastWallLines because
                            // that list holds every vertical line, which is walked along y.
                            wallLine.start.x -= RTSWallBuilder.WallSpacing;
                            wallLine.end = wallLine.start;
                            wallLine.end.y += (short)(RTSWallBuilder.ExpansionSpacing + RTSWallBuilder.WallSpacing * 2);
                            if (RTSWallBuilder.TestInteriorWallLine(builderSim, wallLine))
                            {
                                builderSim.mInteriorEastWallLines.Add(wallLine);
                            }
                            else
                            {
                                builderSim.InteriorWallsWest.RemoveAt(i);
                            }
                        }
                    }
                }
                if (builderSim.InteriorWallsNorth != null)
                {
                    for (int i = builderSim.InteriorWallsNorth.Count - 1; i >= 0; i--)
                    {
                        int id = builderSim.InteriorWallsNorth[i];
                        RTSBuilderObject building = builderSim.InstanceTable.GetBuildingByInstanceID(id);
                        if (building != null)
                        {
                            RTSBuilderSim.WallLine wallLine = new RTSBuilderSim.WallLine();
                            wallLine.start = building.Position.ToVec2i16();
                            // North and south lines are horizontal, so the centring shift uses
                            // Footprint.y.
                            wallLine.start += (short)((building.ProtoBuilding.Footprint.y - RTSWallBuilder.ExpansionSpacing) / 2);
                            wallLine.start.x -= RTSWallBuilder.WallSpacing;
                            // A north line runs horizontally at y + 6 from x - 2 and spans 10
                            // cells in x.
                            wallLine.start.y += RTSWallBuilder.ExpansionSpacing;
                            wallLine.end = wallLine.start;
                            wallLine.end.x += (short)(RTSWallBuilder.ExpansionSpacing + RTSWallBuilder.WallSpacing * 2);
                            if (RTSWallBuilder.TestInteriorWallLine(builderSim, wallLine))
                            {
                                builderSim.mInteriorNorthWallLines.Add(wallLine);
                            }
                            else
                            {
                                builderSim.InteriorWallsNorth.RemoveAt(i);
                            }
                        }
                    }
                }
                if (builderSim.InteriorWallsSouth != null)
                {
                    for (int i = builderSim.InteriorWallsSouth.Count - 1; i >= 0; i--)
                    {
                        int id = builderSim.InteriorWallsSouth[i];
                        RTSBuilderObject building = builderSim.InstanceTable.GetBuildingByInstanceID(id);
                        if (building != null)
                        {
                            RTSBuilderSim.WallLine wallLine = new RTSBuilderSim.WallLine();
                            wallLine.start = building.Position.ToVec2i16();
                            wallLine.start += (short)((building.ProtoBuilding.Footprint.y - RTSWallBuilder.ExpansionSpacing) / 2);
                            wallLine.start.x -= RTSWallBuilder.WallSpacing;
                            // South lines sit at y - 2 and share the horizontal list
                            // mInteriorNorthWallLines.
                            wallLine.start.y -= RTSWallBuilder.WallSpacing;
                            wallLine.end = wallLine.start;
                            wallLine.end.x += (short)(RTSWallBuilder.ExpansionSpacing + RTSWallBuilder.WallSpacing * 2);
                            if (RTSWallBuilder.TestInteriorWallLine(builderSim, wallLine))
                            {
                                builderSim.mInteriorNorthWallLines.Add(wallLine);
                            }
                            else
                            {
                                builderSim.InteriorWallsSouth.RemoveAt(i);
                            }
                        }
                    }
                }
                // This call must come after mClearMap, mClearedExpansionPos and the interior wall
                // lines have all been filled, because it reads all three.
                RTSWallBuilder.CreateWallPoints(builderSim, map);
                RTSWallBuilder.mGatehousePoints.Clear();
                foreach (RTSBuilderObject building in builderSim.Buildings)
                {
                    if (!building.ProtoUnit.Tags[ProtoUnitTag.GateHouse])
                    {
                        continue;
                    }
                    Vec2i16 position = building.Position.ToVec2i16();
                    // Corners are recomputed from scratch on each update.
                    building.GatehouseCorners = 0;
                    FVector2 centerPoint = building.CenterPoint;
                    bool claimedCorner1 = false;
                    bool claimedCorner4 = false;
                    bool claimedCorner2 = false;
                    bool claimedCorner8 = false;
                    // First pass: it finds which quadrants around this gatehouse's centre are
                    // already covered by gatehouses handled earlier in this loop.
                    foreach (GridCellPosition cell in map.CellsInBox(position, position + RTSWallBuilder.ExpansionSpacing + RTSWallBuilder.WallSpacing))
                    {
                        int index = cell.Index;
                        if (RTSWallBuilder.mGatehousePoints.Contains(index))
                        {
                            // The quadrant bits are 0x1 when the cell is above the centre in both
                            // x and y, 0x4 above in y only, 0x2 above in x only, and 0x8
                            // otherwise. A cell exactly on the centre line counts as not above.
                            bool aboveY = cell.Coords.y > centerPoint.y;
                            bool aboveX = cell.Coords.x > centerPoint.x;
                            if (aboveY)
                            {
                                if (aboveX)
                                {
                                    claimedCorner1 = true;
                                }
                                else
                                {
                                    claimedCorner4 = true;
                                }
                            }
                            else if (aboveX)
                            {
                                claimedCorner2 = true;
                            }
                            else
                            {
                                claimedCorner8 = true;
                            }
                        }
                    }
                    // Second pass: exterior wall points inside the gatehouse box are removed so
                    // that no wall is built under it, and a corner bit is recorded for each
                    // removed point.
                    foreach (GridCellPosition cell in map.CellsInBox(position, position + RTSWallBuilder.ExpansionSpacing + RTSWallBuilder.WallSpacing))
                    {
                        int index = cell.Index;
                        bool removedWall = false;
                        if (RTSWallBuilder.mWallPoints.Contains(index))
                        {
                            RTSWallBuilder.mWallPoints.Remove(index);
                            removedWall = true;
                        }
                        // Every box cell is recorded after the first pass, so only gatehouses
                        // later in Buildings order see them as claimed.
                        RTSWallBuilder.mGatehousePoints.Add(index);
                        if (removedWall)
                        {
                            bool aboveY = cell.Coords.y > centerPoint.y;
                            bool aboveX = cell.Coords.x > centerPoint.x;
                            if (aboveY)
                            {
                                if (aboveX)
                                {
                                    // A quadrant bit is set only when no earlier gatehouse covers
                                    // that quadrant, so when boxes overlap the gatehouse earlier
                                    // in Buildings order keeps the corner.
                                    if (!claimedCorner1)
                                    {
                                        building.GatehouseCorners |= 0x1;
                                    }
                                }
                                else if (!claimedCorner4)
                                {
                                    building.GatehouseCorners |= 0x4;
                                }
                            }
                            else if (aboveX)
                            {
                                if (!claimedCorner2)
                                {
                                    building.GatehouseCorners |= 0x2;
                                }
                            }
                            else if (!claimedCorner8)
                            {
                                building.GatehouseCorners |= 0x8;
                            }
                        }
                    }
                    // The obstruction update comes after GatehouseCorners has its final value for
                    // this building.
                    builderSim.Grid.UpdateBuildingObstruction(building);
                }
            }
            // Reconciliation: existing wall buildings that match a point consume it, and walls
            // with no point are queued for removal.
            RTSWallBuilder.mBuildingsToRemove.Clear();
            foreach (RTSBuilderObject building in builderSim.Buildings)
            {
                if (!building.IsWall)
                {
                    continue;
                }
                // A wall is matched by the single cell of its Position.
                int cellIndex = map.GetCellIndex(building.Position);
                if (RTSWallBuilder.mWallPoints.Contains(cellIndex))
                {
                    // An already-built wall removes its point so that the point is not filled a
                    // second time below.
                    RTSWallBuilder.mWallPoints.Remove(cellIndex);
                }
                else if (RTSWallBuilder.mInteriorWallPoints.Contains(cellIndex))
                {
                    RTSWallBuilder.mInteriorWallPoints.Remove(cellIndex);
                }
                else
                {
                    // A wall whose cell is in neither set is no longer wanted and is removed.
                    RTSWallBuilder.mBuildingsToRemove.Add(building);
                }
            }
            foreach (RTSBuilderObject wall in RTSWallBuilder.mBuildingsToRemove)
            {
                builderSim.UnregisterBuilding(wall);
            }
            RTSWallBuilder.mBuildingsToRemove.Clear();
            if (associatedWall != -1)
            {
                RTSCardInstanceData instance = builderSim.CardManager.GetInstance(associatedWall);
                ProtoBuilding protoBuilding = instance.GetAssociatedProtoBuilding();
                if (protoBuilding != null)
                {
                    // If the interior wall proto is missing or is not a ProtoBuilding, the
                    // interior points are left unbuilt.
                    ProtoBuilding interiorWallBuilding = protoBuilding.InteriorWallProto.Proto as ProtoBuilding;
                    foreach (int wallPoint in RTSWallBuilder.mWallPoints)
                    {
                        map.ConvertGridIndexToGridCoords(wallPoint, out Vec2i16 wallCoords);
                        // Each missing exterior wall is built from the associated card and tagged
                        // with that card's inventory index.
                        RTSBuilderObject wall = builderSim.FillBuilding(instance.CardReference, new FVector2(wallCoords.x, wallCoords.y));
                        wall.AssociatedCardIdx = instance.mInventoryIdx;
                    }
                    if (interiorWallBuilding != null)
                    {
                        // Interior walls use a card reference made from the interior proto's card.
                        // They are marked -1, unlike the inventory index that exterior walls
                        // receive.
                        RuntimeCardReference runtimeCardReference = new RuntimeCardReference(interiorWallBuilding.AssociatedProtoCard, 1, 1);
                        foreach (int interiorWallPoint in RTSWallBuilder.mInteriorWallPoints)
                        {
                            map.ConvertGridIndexToGridCoords(interiorWallPoint, out Vec2i16 wallCoords);
                            RTSBuilderObject interiorWall = builderSim.FillBuilding(runtimeCardReference, new FVector2(wallCoords.x, wallCoords.y));
                            if (interiorWall != null)
                            {
                                interiorWall.AssociatedCardIdx = -1;
                            }
                        }
                    }
                }
                // The change event fires whenever a wall card is associated, even when
                // protoBuilding is null and nothing was filled.
                RTSBuilderEvents.SimEventWallChange(builderSim, instance.mAssociatedInstanceId);
            }
            // Resets the shared sets for the next call.
            RTSWallBuilder.UpdateWallsCleanup();
        }

        /// <summary>
        /// Empties the result sets, the plot bits and the cleared positions. The side lists are
        /// already cleared by CreateWallPoints, and mGatehousePoints is cleared before each
        /// gatehouse pass.
        /// </summary>
        private static void UpdateWallsCleanup()
        {
            RTSWallBuilder.mWallPoints.Clear();
            RTSWallBuilder.mInteriorWallPoints.Clear();
            // This relies on the caller having assigned mClearMap. Both entry points do so before
            // reaching here.
            RTSWallBuilder.mClearMap.Clear();
            RTSWallBuilder.mClearedExpansionPos.Clear();
        }

        /// <summary>
        /// Empties every scratch collection except mClearMap, which both callers reallocate right
        /// after this call, and mGatehousePoints.
        /// </summary>
        private static void UpdateWallsSetup()
        {
            RTSWallBuilder.mClearNorth.Clear();
            RTSWallBuilder.mClearSouth.Clear();
            RTSWallBuilder.mClearEast.Clear();
            RTSWallBuilder.mClearWest.Clear();
            RTSWallBuilder.mWallPoints.Clear();
            RTSWallBuilder.mInteriorWallPoints.Clear();
            RTSWallBuilder.mClearedExpansionPos.Clear();
        }

        /// <summary>
        /// Battle-mode counterpart of UpdateWalls. It uses the opponent's cleared expansions,
        /// places no buildings, and returns the exterior and interior wall cell indices through the
        /// two lists. The interior lines come in as arrays rather than from a builder sim.
        /// </summary>
        public static void UpdateWallsBattle(RTSBattleSim battleSim, ref List<int> wallCellIndices, ref List<int> interiorWallCellIndices, RTSBuilderSim.WallLine[] interiorNorthWallLines, RTSBuilderSim.WallLine[] interiorEastWallLines)
        {
            // In sandbox mode both output lists are left exactly as they were passed in.
            if (battleSim.SandboxMode)
            {
                return;
            }
            RTSWallBuilder.UpdateWallsSetup();
            ProtoMap map = battleSim.Map;
            List<int> expansionsClearedIds = battleSim.GeneratedBattle.OpponentData.ExpansionsClearedIds;
            // The lattice sizing matches UpdateWalls, so plot indices mean the same in both modes.
            RTSWallBuilder.mClearMapWidth = map.GridWidth / (RTSWallBuilder.ExpansionSpacing + RTSWallBuilder.WallSpacing) + 1;
            RTSWallBuilder.mClearMap = new BitSet(RTSWallBuilder.mClearMapWidth * (map.GridHeight / RTSWallBuilder.ExpansionSpacing), false, true);
            using (List<int>.Enumerator enumerator = expansionsClearedIds.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    int expansionId = enumerator.Current;
                    Vec2i16 expansionPos = ProtoExpansionPriceTier.IdToCoordinate(expansionId, battleSim.Grid);
                    RTSWallBuilder.mClearedExpansionPos.Add(expansionPos);
                    expansionPos /= (short)(RTSWallBuilder.ExpansionSpacing + RTSWallBuilder.WallSpacing);
                    int plotIndex = expansionPos.x + expansionPos.y * RTSWallBuilder.mClearMapWidth;
                    RTSWallBuilder.mClearMap.Set(plotIndex, true);
                }
            }
            using (List<Vec2i16>.Enumerator enumerator = EVVONEX.PELMEVEL.RTS.ProtoData.RTSData.ProtoGlobals.StartingCityExpansions.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    Vec2i16 expansionPos = enumerator.Current;
                    RTSWallBuilder.mClearedExpansionPos.Add(expansionPos);
                    expansionPos /= (short)(RTSWallBuilder.ExpansionSpacing + RTSWallBuilder.WallSpacing);
                    int plotIndex = expansionPos.x + expansionPos.y * RTSWallBuilder.mClearMapWidth;
                    RTSWallBuilder.mClearMap.Set(plotIndex, true);
                }
            }
            // Passing null skips interior lines inside CreateWallPoints. They are walked from the
            // arrays further down instead.
            RTSWallBuilder.CreateWallPoints(null, map);
            RTSWallBuilder.mGatehousePoints.Clear();
            // Same two-pass gatehouse carving as in UpdateWalls, applied to the battle units in
            // Units order.
            foreach (RTSBattleObject unit in battleSim.Units)
            {
                if (!unit.ProtoUnit.Tags[ProtoUnitTag.GateHouse])
                {
                    continue;
                }
                Vec2i16 position = unit.Position.ToVec2i16();
                FVector2 centerPoint = unit.CenterPoint;
                unit.GatehouseCorners = 0;
                bool claimedCorner1 = false;
                bool claimedCorner4 = false;
                bool claimedCorner2 = false;
                bool claimedCorner8 = false;
                foreach (GridCellPosition cell in map.CellsInBox(position, position + RTSWallBuilder.ExpansionSpacing + RTSWallBuilder.WallSpacing))
                {
                    int index = cell.Index;
                    if (RTSWallBuilder.mGatehousePoints.Contains(index))
                    {
                        bool aboveY = cell.Coords.y > centerPoint.y;
                        bool aboveX = cell.Coords.x > centerPoint.x;
                        if (aboveY)
                        {
                            if (aboveX)
                            {
                                claimedCorner1 = true;
                            }
                            else
                            {
                                claimedCorner4 = true;
                            }
                        }
                        else if (aboveX)
                        {
                            claimedCorner2 = true;
                        }
                        else
                        {
                            claimedCorner8 = true;
                        }
                    }
                }
                foreach (GridCellPosition cell in map.CellsInBox(position, position + RTSWallBuilder.ExpansionSpacing + RTSWallBuilder.WallSpacing))
                {
                    int index = cell.Index;
                    bool removedWall = false;
                    if (RTSWallBuilder.mWallPoints.Contains(index))
                    {
                        RTSWallBuilder.mWallPoints.Remove(index);
                        removedWall = true;
                    }
                    RTSWallBuilder.mGatehousePoints.Add(index);
                    if (removedWall)
                    {
                        bool aboveY = cell.Coords.y > centerPoint.y;
                        bool aboveX = cell.Coords.x > centerPoint.x;
                        if (aboveY)
                        {
                            if (aboveX)
                            {
                                if (!claimedCorner1)
                                {
                                    unit.GatehouseCorners |= 0x1;
                                }
                            }
                            else if (!claimedCorner4)
                            {
                                unit.GatehouseCorners |= 0x4;
                            }
                        }
                        else if (aboveX)
                        {
                            if (!claimedCorner2)
                            {
                                unit.GatehouseCorners |= 0x2;
                            }
                        }
                        else if (!claimedCorner8)
                        {
                            unit.GatehouseCorners |= 0x8;
                        }
                    }
                }
                battleSim.Grid.UpdateBuildingObstruction(unit);
            }
            // The interior list is rebuilt on each call. List.Contains removes duplicates with a
            // linear scan for each cell.
            interiorWallCellIndices.Clear();
            RTSBuilderSim.WallLine[] wallLines = interiorNorthWallLines;
            foreach (RTSBuilderSim.WallLine wallLine in wallLines)
            {
                Vec2i16 start = wallLine.start;
                while (start.x < wallLine.end.x)
                {
                    int cellIndex = map.ConvertGridCoordsToGridIndex(start);
                    // This check runs after gatehouse carving, so it compares against the exterior
                    // points that remain once gatehouses have removed theirs.
                    if (!RTSWallBuilder.mWallPoints.Contains(cellIndex) && !interiorWallCellIndices.Contains(cellIndex))
                    {
                        interiorWallCellIndices.Add(cellIndex);
                    }
                    start.x += RTSWallBuilder.WallSpacing;
                }
            }
            wallLines = interiorEastWallLines;
            foreach (RTSBuilderSim.WallLine wallLine in wallLines)
            {
                Vec2i16 start = wallLine.start;
                while (start.y < wallLine.end.y)
                {
                    int cellIndex = map.ConvertGridCoordsToGridIndex(start);
                    if (!RTSWallBuilder.mWallPoints.Contains(cellIndex) && !interiorWallCellIndices.Contains(cellIndex))
                    {
                        interiorWallCellIndices.Add(cellIndex);
                    }
                    start.y += RTSWallBuilder.WallSpacing;
                }
            }
            // The exterior output is whatever remains in mWallPoints after gatehouse carving, in
            // the set's enumeration order.
            wallCellIndices.Clear();
            foreach (int wallPoint in RTSWallBuilder.mWallPoints)
            {
                wallCellIndices.Add(wallPoint);
            }
            // Cleanup runs only after the points have been copied out, since it empties
            // mWallPoints.
            RTSWallBuilder.UpdateWallsCleanup();
        }
    }
}
