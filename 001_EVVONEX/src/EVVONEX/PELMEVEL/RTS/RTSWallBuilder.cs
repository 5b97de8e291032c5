using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using System;
using System.Collections.Generic;

namespace EVVONEX.PELMEVEL.RTS
{
    /// <summary>
    /// Works out wall placement from the cleared land plots on a grid where each plot is 6 cells
    /// wide and followed by a 2-cell wall gap, so plots repeat every 8 cells. All working state is
    /// static and shared, so calls must not overlap or re-enter. Each public entry point resets the
    /// state on the way in and clears most of it on the way out.
    /// </summary>
    public class RTSWallBuilder
    {
        /// <summary>
        /// Width of one land plot in grid cells. It is also the number of cells a plot's wall run
        /// reaches past the plot origin.
        /// </summary>
        public static short ExpansionSpacing = 6;

        /// <summary>
        /// Width of the wall gap between plots. It is also the step between wall pieces along a
        /// run. Changing it moves every wall cell and the plot pitch, which is ExpansionSpacing +
        /// WallSpacing.
        /// </summary>
        public static short WallSpacing = 2;

        /// <summary>
        /// Grid indices of cleared plots whose neighbour in that direction is not cleared, so that
        /// side needs an outer wall. CreateWallPoints fills and empties these four lists.
        /// </summary>
        private static List<int> mClearNorth = new List<int>();

        private static List<int> mClearSouth = new List<int>();

        private static List<int> mClearEast = new List<int>();

        private static List<int> mClearWest = new List<int>();

        /// <summary>
        /// Grid cell indices where an outer wall piece should stand. Gatehouses take cells out of
        /// this set, and wall pieces that already exist are removed from it so they are not placed
        /// twice.
        /// </summary>
        private static HashSet<int> mWallPoints = new HashSet<int>();

        /// <summary>
        /// Grid cell indices for inner wall pieces. A cell already in mWallPoints is never added
        /// here, so outer walls win where the two overlap.
        /// </summary>
        private static HashSet<int> mInteriorWallPoints = new HashSet<int>();

        /// <summary>
        /// One bit per plot-pitch cell, set when that plot is cleared. Index = plotX + plotY *
        /// mClearMapWidth, where plotX = gridX / 8.
        /// </summary>
        private static BitSet mClearMap;

        private static int mClearMapWidth;

        private static List<RTSBuilderObject> mBuildingsToRemove = new List<RTSBuilderObject>();

        private static List<Vec2i16> mClearedExpansionPos = new List<Vec2i16>();

        /// <summary>
        /// Cells already claimed by a gatehouse box during this pass. Later gatehouses use it to
        /// tell which of their quadrants an earlier gatehouse has already covered.
        /// </summary>
        private static HashSet<int> mGatehousePoints = new HashSet<int>();

        /// <summary>
        /// Turns the cleared plots into outer wall cells, and turns the interior wall lines into
        /// inner wall cells. Expects mClearMap, mClearMapWidth and mClearedExpansionPos to be
        /// filled first. It leaves the four edge lists empty, but wall points are added on top of
        /// whatever the sets already hold.
        /// </summary>
        private static void CreateWallPoints(RTSBuilderSim builderSim, ProtoMap map)
        {
            using (List<Vec2i16>.Enumerator enumerator = RTSWallBuilder.mClearedExpansionPos.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    Vec2i16 current = enumerator.Current;
                    // Full-grid index of the plot origin. This is what the edge lists store, not
                    // the coarse plot index.
                    int num = current.x + current.y * map.GridWidth;
                    // Converts to plot coordinates. Example: origin (16,24) / 8 gives plot (2,3),
                    // whose north neighbour is (2,4).
                    current /= (short)(RTSWallBuilder.ExpansionSpacing + RTSWallBuilder.WallSpacing);
                    Vec2i16 vec2i = current;
                    vec2i.y += 1;
                    Vec2i16 vec2i2 = current;
                    vec2i2.y -= 1;
                    Vec2i16 vec2i3 = current;
                    vec2i3.x += 1;
                    Vec2i16 vec2i4 = current;
                    vec2i4.x -= 1;
                    int cellIndex = vec2i.x + vec2i.y * RTSWallBuilder.mClearMapWidth;
                    int cellIndex2 = vec2i2.x + vec2i2.y * RTSWallBuilder.mClearMapWidth;
                    int cellIndex3 = vec2i3.x + vec2i3.y * RTSWallBuilder.mClearMapWidth;
                    int cellIndex4 = vec2i4.x + vec2i4.y * RTSWallBuilder.mClearMapWidth;
                    // A neighbour bit that is clear means the land next door is not owned, so this
                    // side of the plot gets a wall. Two cleared plots side by side get no wall
                    // between them.
                    if (!RTSWallBuilder.mClearMap[cellIndex])
                    {
                        RTSWallBuilder.mClearNorth.Add(num);
                    }
                    if (!RTSWallBuilder.mClearMap[cellIndex2])
                    {
                        RTSWallBuilder.mClearSouth.Add(num);
                    }
                    if (!RTSWallBuilder.mClearMap[cellIndex3])
                    {
                        RTSWallBuilder.mClearEast.Add(num);
                    }
                    if (!RTSWallBuilder.mClearMap[cellIndex4])
                    {
                        RTSWallBuilder.mClearWest.Add(num);
                    }
                }
            }
            using (List<int>.Enumerator enumerator2 = RTSWallBuilder.mClearSouth.GetEnumerator())
            {
                while (enumerator2.MoveNext())
                {
                    int item = enumerator2.Current;
                    map.ConvertGridIndexToGridCoords(item, out Vec2i16 gridCoords);
                    // The south run sits in the gap row 2 cells below the plot. It goes from x-2
                    // to x+6 in steps of 2, giving 5 pieces. For origin (16,24) that is y=22 and
                    // x=14,16,18,20,22. Starting at x-2 and stopping at x+6 covers both corners,
                    // so runs on neighbouring plots join up.
                    gridCoords.y -= RTSWallBuilder.WallSpacing;
                    int num2 = gridCoords.x + RTSWallBuilder.ExpansionSpacing;
                    gridCoords.x -= RTSWallBuilder.WallSpacing;
                    while (gridCoords.x <= num2)
                    {
                        int num3 = map.ConvertGridCoordsToGridIndex(gridCoords);
                        // Plots next to each other share corner cells. The set removes duplicates,
                        // so a corner gets only one piece.
                        if (!RTSWallBuilder.mWallPoints.Contains(num3))
                        {
                            RTSWallBuilder.mWallPoints.Add(num3);
                        }
                        gridCoords.x += RTSWallBuilder.WallSpacing;
                    }
                }
            }
            using (List<int>.Enumerator enumerator3 = RTSWallBuilder.mClearNorth.GetEnumerator())
            {
                while (enumerator3.MoveNext())
                {
                    int item2 = enumerator3.Current;
                    map.ConvertGridIndexToGridCoords(item2, out Vec2i16 gridCoords2);
                    // The north run sits at y+6, the first gap row past the plot's 6 cells, and
                    // spans the same x-2..x+6 range as the south run.
                    gridCoords2.y += RTSWallBuilder.ExpansionSpacing;
                    int num4 = gridCoords2.x + RTSWallBuilder.ExpansionSpacing;
                    gridCoords2.x -= RTSWallBuilder.WallSpacing;
                    while (gridCoords2.x <= num4)
                    {
                        int num5 = map.ConvertGridCoordsToGridIndex(gridCoords2);
                        if (!RTSWallBuilder.mWallPoints.Contains(num5))
                        {
                            RTSWallBuilder.mWallPoints.Add(num5);
                        }
                        gridCoords2.x += RTSWallBuilder.WallSpacing;
                    }
                }
            }
            using (List<int>.Enumerator enumerator4 = RTSWallBuilder.mClearWest.GetEnumerator())
            {
                while (enumerator4.MoveNext())
                {
                    int item3 = enumerator4.Current;
                    map.ConvertGridIndexToGridCoords(item3, out Vec2i16 gridCoords3);
                    // The west run sits at x-2 and spans y-2..y+6. It shares its end cells with
                    // the north and south runs.
                    gridCoords3.x -= RTSWallBuilder.WallSpacing;
                    int num6 = gridCoords3.y + RTSWallBuilder.ExpansionSpacing;
                    gridCoords3.y -= RTSWallBuilder.WallSpacing;
                    while (gridCoords3.y <= num6)
                    {
                        int num7 = map.ConvertGridCoordsToGridIndex(gridCoords3);
                        if (!RTSWallBuilder.mWallPoints.Contains(num7))
                        {
                            RTSWallBuilder.mWallPoints.Add(num7);
                        }
                        gridCoords3.y += RTSWallBuilder.WallSpacing;
                    }
                }
            }
            using (List<int>.Enumerator enumerator5 = RTSWallBuilder.mClearEast.GetEnumerator())
            {
                while (enumerator5.MoveNext())
                {
                    int item4 = enumerator5.Current;
                    map.ConvertGridIndexToGridCoords(item4, out Vec2i16 gridCoords4);
                    // The east run sits at x+6 and spans y-2..y+6.
                    gridCoords4.x += RTSWallBuilder.ExpansionSpacing;
                    int num8 = gridCoords4.y + RTSWallBuilder.ExpansionSpacing;
                    gridCoords4.y -= RTSWallBuilder.WallSpacing;
                    while (gridCoords4.y <= num8)
                    {
                        int num9 = map.ConvertGridCoordsToGridIndex(gridCoords4);
                        if (!RTSWallBuilder.mWallPoints.Contains(num9))
                        {
                            RTSWallBuilder.mWallPoints.Add(num9);
                        }
                        gridCoords4.y += RTSWallBuilder.WallSpacing;
                    }
                }
            }
            // Battles pass null here. Interior lines only come from the builder, and battles
            // expand them on their own later.
            if (builderSim != null)
            {
                using (List<RTSBuilderSim.WallLine>.Enumerator enumerator6 = builderSim.mInteriorNorthWallLines.GetEnumerator())
                {
                    while (enumerator6.MoveNext())
                    {
                        RTSBuilderSim.WallLine current2 = enumerator6.Current;
                        Vec2i16 start = current2.start;
                        // The end point is exclusive and the step is 2. A line 10 cells long,
                        // ExpansionSpacing + 2*WallSpacing, gives 5 pieces starting at start.
                        while (start.x < current2.end.x)
                        {
                            int num10 = map.ConvertGridCoordsToGridIndex(start);
                            if (!RTSWallBuilder.mWallPoints.Contains(num10))
                            {
                                if (!RTSWallBuilder.mInteriorWallPoints.Contains(num10))
                                {
                                    RTSWallBuilder.mInteriorWallPoints.Add(num10);
                                }
                            }
                            start.x += RTSWallBuilder.WallSpacing;
                        }
                    }
                }
                using (List<RTSBuilderSim.WallLine>.Enumerator enumerator7 = builderSim.mInteriorEastWallLines.GetEnumerator())
                {
                    while (enumerator7.MoveNext())
                    {
                        RTSBuilderSim.WallLine current3 = enumerator7.Current;
                        Vec2i16 start = current3.start;
                        while (start.y < current3.end.y)
                        {
                            int num11 = map.ConvertGridCoordsToGridIndex(start);
                            if (!RTSWallBuilder.mWallPoints.Contains(num11))
                            {
                                if (!RTSWallBuilder.mInteriorWallPoints.Contains(num11))
                                {
                                    RTSWallBuilder.mInteriorWallPoints.Add(num11);
                                }
                            }
                            start.y += RTSWallBuilder.WallSpacing;
                        }
                    }
                }
            }
            // Empties the edge lists so the next call does not add edges again from plots that are
            // no longer cleared.
            RTSWallBuilder.mClearSouth.Clear();
            RTSWallBuilder.mClearNorth.Clear();
            RTSWallBuilder.mClearEast.Clear();
            RTSWallBuilder.mClearWest.Clear();
        }

        /// <summary>
        /// An interior wall line is kept only when its middle cell is not an outer wall cell and
        /// holds no builder object other than an interior wall. Only the midpoint is tested, not
        /// every cell along the line.
        /// </summary>
        private static bool TestInteriorWallLine(RTSBuilderSim builderSim, RTSBuilderSim.WallLine wallLine)
        {
            ProtoMap map = builderSim.Map;
            MapGrid grid = builderSim.Grid;
            // Midpoint example: start (23,38) and end (23,48) give (23,43).
            Vec2i16 gridCoords = (wallLine.start + wallLine.end) / 2;
            int num = map.ConvertGridCoordsToGridIndex(gridCoords);
            if (RTSWallBuilder.mWallPoints.Contains(num))
            {
                return false;
            }
            MapGridCell cell = grid.GetCell(gridCoords);
            if (cell != null)
            {
                foreach (RTSSimObject simObject in cell)
                {
                    RTSBuilderObject rTSBuilderObject = simObject as RTSBuilderObject;
                    if (rTSBuilderObject != null && !rTSBuilderObject.IsInteriorWall)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Rebuilds all wall pieces in build mode. It works out the wanted cells, keeps pieces
        /// already in the right place, unregisters the rest and fills in what is missing. When
        /// AssociatedWall is -1 no wall points are made, so every existing wall piece ends up
        /// removed by the matching step below.
        /// </summary>
        public static void UpdateWalls(RTSBuilderSim builderSim, bool clearInteriorWalls = false, bool clearExteriorWalls = false)
        {
            // Must run before the building scans below, which read builderSim.Buildings.
            builderSim.FillBuilderWithExpansionsAndFoundations();
            RTSWallBuilder.UpdateWallsSetup();
            ProtoMap map = builderSim.Map;
            int associatedWall = builderSim.AssociatedWall;
            // Size of the plot-pitch map. With GridWidth 128 there are 128/8+1 = 17 plot columns.
            // The +1 leaves room for plot neighbours one step past the last full column.
            RTSWallBuilder.mClearMapWidth = map.GridWidth / (RTSWallBuilder.ExpansionSpacing + RTSWallBuilder.WallSpacing) + 1;
            RTSWallBuilder.mClearMap = new BitSet(RTSWallBuilder.mClearMapWidth * (map.GridHeight / RTSWallBuilder.ExpansionSpacing), false, true);
            builderSim.mInteriorEastWallLines.Clear();
            builderSim.mInteriorNorthWallLines.Clear();
            // Removing pieces here, before matching, means they are placed again at their computed
            // cells in the fill step below.
            if (clearInteriorWalls)
            {
                // The removal list is filled and then unregistered in a separate pass, because
                // unregistering while enumerating Buildings would change the collection being
                // enumerated.
                RTSWallBuilder.mBuildingsToRemove.Clear();
                foreach (RTSBuilderObject building in builderSim.Buildings)
                {
                    if (building.IsInteriorWall)
                    {
                        RTSWallBuilder.mBuildingsToRemove.Add(building);
                    }
                }
                foreach (RTSBuilderObject item in RTSWallBuilder.mBuildingsToRemove)
                {
                    builderSim.UnregisterBuilding(item);
                }
            }
            if (clearExteriorWalls)
            {
                RTSWallBuilder.mBuildingsToRemove.Clear();
                foreach (RTSBuilderObject building2 in builderSim.Buildings)
                {
                    if (building2.IsWall && !building2.IsInteriorWall)
                    {
                        RTSWallBuilder.mBuildingsToRemove.Add(building2);
                    }
                }
                foreach (RTSBuilderObject item2 in RTSWallBuilder.mBuildingsToRemove)
                {
                    builderSim.UnregisterBuilding(item2);
                }
            }
            if (associatedWall != -1)
            {
                using (List<int>.Enumerator enumerator = builderSim.ClearedExpansionIds.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        int current = enumerator.Current;
                        // Both player-cleared plots and the fixed starting-city plots count as
                        // owned land. The full-grid origin is kept for building wall runs, and the
                        // plot bit is set for neighbour tests.
                        Vec2i16 v = ProtoExpansionPriceTier.IdToCoordinate(current, builderSim.Grid);
                        RTSWallBuilder.mClearedExpansionPos.Add(v);
                        v /= (short)(RTSWallBuilder.ExpansionSpacing + RTSWallBuilder.WallSpacing);
                        int cellIndex = v.x + v.y * RTSWallBuilder.mClearMapWidth;
                        RTSWallBuilder.mClearMap.Set(cellIndex, true);
                    }
                }
                using (List<Vec2i16>.Enumerator enumerator2 = EVVONEX.PELMEVEL.RTS.ProtoData.RTSData.ProtoGlobals.StartingCityExpansions.GetEnumerator())
                {
                    while (enumerator2.MoveNext())
                    {
                        Vec2i16 item3 = enumerator2.Current;
                        RTSWallBuilder.mClearedExpansionPos.Add(item3);
                        item3 /= (short)(RTSWallBuilder.ExpansionSpacing + RTSWallBuilder.WallSpacing);
                        int cellIndex2 = item3.x + item3.y * RTSWallBuilder.mClearMapWidth;
                        RTSWallBuilder.mClearMap.Set(cellIndex2, true);
                    }
                }
                if (builderSim.InteriorWallsEast != null)
                {
                    // Walks backwards so that RemoveAt on a rejected entry does not shift entries
                    // that have not been visited yet. Ids with no matching building stay in the
                    // list untouched.
                    for (int num = builderSim.InteriorWallsEast.Count - 1; num >= 0; num--)
                    {
                        int id = builderSim.InteriorWallsEast[num];
                        RTSBuilderObject buildingByInstanceID = builderSim.InstanceTable.GetBuildingByInstanceID(id);
                        if (buildingByInstanceID != null)
                        {
                            RTSBuilderSim.WallLine wallLine = new RTSBuilderSim.WallLine();
                            wallLine.start = buildingByInstanceID.Position.ToVec2i16();
                            // Centres a 6-cell span inside the building footprint. The same offset
                            // is added to both axes. For footprint 8 the offset is (8-6)/2 = 1.
                            wallLine.start += (short)((buildingByInstanceID.ProtoBuilding.Footprint.x - RTSWallBuilder.ExpansionSpacing) / 2);
                            wallLine.start.y -= RTSWallBuilder.WallSpacing;
                            // The line runs along the east gap column, 6 cells past the centred
                            // start, beginning 2 cells below it and covering 10 cells in y.
                            wallLine.start.x += RTSWallBuilder.ExpansionSpacing;
                            wallLine.end = wallLine.start;
                            wallLine.end.y += (short)(RTSWallBuilder.ExpansionSpacing + RTSWallBuilder.WallSpacing * 2);
                            if (RTSWallBuilder.TestInteriorWallLine(builderSim, wallLine))
                            {
                                builderSim.mInteriorEastWallLines.Add(wallLine);
                            }
                            else
                            {
                                // A rejected line is dropped from the stored list too, so it is
                                // not tried again on later updates.
                                builderSim.InteriorWallsEast.RemoveAt(num);
                            }
                        }
                    }
                }
                if (builderSim.InteriorWallsWest != null)
                {
                    for (int num2 = builderSim.InteriorWallsWest.Count - 1; num2 >= 0; num2--)
                    {
                        int id2 = builderSim.InteriorWallsWest[num2];
                        RTSBuilderObject buildingByInstanceID2 = builderSim.InstanceTable.GetBuildingByInstanceID(id2);
                        if (buildingByInstanceID2 != null)
                        {
                            RTSBuilderSim.WallLine wallLine2 = new RTSBuilderSim.WallLine();
                            wallLine2.start = buildingByInstanceID2.Position.ToVec2i16();
                            wallLine2.start += (short)((buildingByInstanceID2.ProtoBuilding.Footprint.x - RTSWallBuilder.ExpansionSpacing) / 2);
                            wallLine2.start.y -= RTSWallBuilder.WallSpacing;
                            // The west-side line lies in the gap column 2 cells to the left. It is
                            // a vertical line, so it goes into the same vertical list as east
                            // lines.
                            wallLine2.start.x -= RTSWallBuilder.WallSpacing;
                            wallLine2.end = wallLine2.start;
                            wallLine2.end.y += (short)(RTSWallBuilder.ExpansionSpacing + RTSWallBuilder.WallSpacing * 2);
                            if (RTSWallBuilder.TestInteriorWallLine(builderSim, wallLine2))
                            {
                                builderSim.mInteriorEastWallLines.Add(wallLine2);
                            }
                            else
                            {
                                builderSim.InteriorWallsWest.RemoveAt(num2);
                            }
                        }
                    }
                }
                if (builderSim.InteriorWallsNorth != null)
                {
                    for (int num3 = builderSim.InteriorWallsNorth.Count - 1; num3 >= 0; num3--)
                    {
                        int id3 = builderSim.InteriorWallsNorth[num3];
                        RTSBuilderObject buildingByInstanceID3 = builderSim.InstanceTable.GetBuildingByInstanceID(id3);
                        if (buildingByInstanceID3 != null)
                        {
                            RTSBuilderSim.WallLine wallLine3 = new RTSBuilderSim.WallLine();
                            wallLine3.start = buildingByInstanceID3.Position.ToVec2i16();
                            wallLine3.start += (short)((buildingByInstanceID3.ProtoBuilding.Footprint.y - RTSWallBuilder.ExpansionSpacing) / 2);
                            wallLine3.start.x -= RTSWallBuilder.WallSpacing;
                            // The north-side line lies in the gap row 6 cells up and runs 10 cells
                            // in x from 2 left of the centred start.
                            wallLine3.start.y += RTSWallBuilder.ExpansionSpacing;
                            wallLine3.end = wallLine3.start;
                            wallLine3.end.x += (short)(RTSWallBuilder.ExpansionSpacing + RTSWallBuilder.WallSpacing * 2);
                            if (RTSWallBuilder.TestInteriorWallLine(builderSim, wallLine3))
                            {
                                builderSim.mInteriorNorthWallLines.Add(wallLine3);
                            }
                            else
                            {
                                builderSim.InteriorWallsNorth.RemoveAt(num3);
                            }
                        }
                    }
                }
                if (builderSim.InteriorWallsSouth != null)
                {
                    for (int num4 = builderSim.InteriorWallsSouth.Count - 1; num4 >= 0; num4--)
                    {
                        int id4 = builderSim.InteriorWallsSouth[num4];
                        RTSBuilderObject buildingByInstanceID4 = builderSim.InstanceTable.GetBuildingByInstanceID(id4);
                        if (buildingByInstanceID4 != null)
                        {
                            RTSBuilderSim.WallLine wallLine4 = new RTSBuilderSim.WallLine();
                            wallLine4.start = buildingByInstanceID4.Position.ToVec2i16();
                            wallLine4.start += (short)((buildingByInstanceID4.ProtoBuilding.Footprint.y - RTSWallBuilder.ExpansionSpacing) / 2);
                            wallLine4.start.x -= RTSWallBuilder.WallSpacing;
                            // The south-side line lies in the gap row 2 cells below. It is a
                            // horizontal line, so it goes into the same horizontal list as north
                            // lines.
                            wallLine4.start.y -= RTSWallBuilder.WallSpacing;
                            wallLine4.end = wallLine4.start;
                            wallLine4.end.x += (short)(RTSWallBuilder.ExpansionSpacing + RTSWallBuilder.WallSpacing * 2);
                            if (RTSWallBuilder.TestInteriorWallLine(builderSim, wallLine4))
                            {
                                builderSim.mInteriorNorthWallLines.Add(wallLine4);
                            }
                            else
                            {
                                builderSim.InteriorWallsSouth.RemoveAt(num4);
                            }
                        }
                    }
                }
                // Wall points must exist before the gatehouse pass, because gatehouses carve their
                // openings out of them.
                RTSWallBuilder.CreateWallPoints(builderSim, map);
                // Gatehouses are handled in Buildings order. The first gatehouse to claim a cell
                // owns it, and later ones see it in mGatehousePoints.
                RTSWallBuilder.mGatehousePoints.Clear();
                foreach (RTSBuilderObject building3 in builderSim.Buildings)
                {
                    if (!building3.ProtoUnit.Tags[ProtoUnitTag.GateHouse])
                    {
                        continue;
                    }
                    Vec2i16 vec2i = building3.Position.ToVec2i16();
                    // Bits 0x1, 0x2, 0x4 and 0x8 mark quadrants of the gatehouse box where this
                    // gatehouse replaced wall cells and no earlier gatehouse had a claim. The
                    // quadrants are split by the building's centre point, with y above or below
                    // and x above or below.
                    building3.GatehouseCorners = 0;
                    FVector2 centerPoint = building3.CenterPoint;
                    bool flag = false;
                    bool flag2 = false;
                    bool flag3 = false;
                    bool flag4 = false;
                    // The box runs from the position to position + 8 on both axes, one full plot
                    // pitch, so it takes in the gap cells on all sides.
                    foreach (GridCellPosition item4 in map.CellsInBox(vec2i, vec2i + RTSWallBuilder.ExpansionSpacing + RTSWallBuilder.WallSpacing))
                    {
                        int index = item4.Index;
                        if (RTSWallBuilder.mGatehousePoints.Contains(index))
                        {
                            // A cell exactly on the centre line counts as the lower half. This
                            // test and the one below must use the same split, or corner bits and
                            // the claimed quadrants will not line up.
                            bool num5 = item4.Coords.y > centerPoint.y;
                            bool num6 = item4.Coords.x > centerPoint.x;
                            if (num5)
                            {
                                if (num6)
                                {
                                    flag = true;
                                }
                                else
                                {
                                    flag2 = true;
                                }
                            }
                            else if (num6)
                            {
                                flag3 = true;
                            }
                            else
                            {
                                flag4 = true;
                            }
                        }
                    }
                    // Second pass: it takes wall cells out of the box so a gatehouse stands there
                    // instead of a wall piece, and claims every cell in the box whether or not a
                    // wall was there.
                    foreach (GridCellPosition item5 in map.CellsInBox(vec2i, vec2i + RTSWallBuilder.ExpansionSpacing + RTSWallBuilder.WallSpacing))
                    {
                        int index2 = item5.Index;
                        bool flag5 = false;
                        if (RTSWallBuilder.mWallPoints.Contains(index2))
                        {
                            RTSWallBuilder.mWallPoints.Remove(index2);
                            flag5 = true;
                        }
                        RTSWallBuilder.mGatehousePoints.Add(index2);
                        if (flag5)
                        {
                            bool num7 = item5.Coords.y > centerPoint.y;
                            bool num8 = item5.Coords.x > centerPoint.x;
                            if (num7)
                            {
                                if (num8)
                                {
                                    if (!flag)
                                    {
                                        // 0x1 means above centre in both x and y. 0x4 means above
                                        // in y only, 0x2 above in x only, and 0x8 neither.
                                        building3.GatehouseCorners |= 0x1;
                                    }
                                }
                                else if (!flag2)
                                {
                                    building3.GatehouseCorners |= 0x4;
                                }
                            }
                            else if (num8)
                            {
                                if (!flag3)
                                {
                                    building3.GatehouseCorners |= 0x2;
                                }
                            }
                            else if (!flag4)
                            {
                                building3.GatehouseCorners |= 0x8;
                            }
                        }
                    }
                    // Runs after the corner bits are set, so pathing blockage takes in the final
                    // opening shape.
                    builderSim.Grid.UpdateBuildingObstruction(building3);
                }
            }
            // Matches existing wall pieces against the wanted cells. A match is taken out of the
            // set so it is not built again. A piece with no match is unregistered. Outer cells are
            // checked before inner ones.
            RTSWallBuilder.mBuildingsToRemove.Clear();
            foreach (RTSBuilderObject building4 in builderSim.Buildings)
            {
                if (!building4.IsWall)
                {
                    continue;
                }
                int cellIndex3 = map.GetCellIndex(building4.Position);
                if (RTSWallBuilder.mWallPoints.Contains(cellIndex3))
                {
                    RTSWallBuilder.mWallPoints.Remove(cellIndex3);
                }
                else if (RTSWallBuilder.mInteriorWallPoints.Contains(cellIndex3))
                {
                    RTSWallBuilder.mInteriorWallPoints.Remove(cellIndex3);
                }
                else
                {
                    RTSWallBuilder.mBuildingsToRemove.Add(building4);
                }
            }
            foreach (RTSBuilderObject item6 in RTSWallBuilder.mBuildingsToRemove)
            {
                builderSim.UnregisterBuilding(item6);
            }
            RTSWallBuilder.mBuildingsToRemove.Clear();
            if (associatedWall != -1)
            {
                RTSCardInstanceData instance = builderSim.CardManager.GetInstance(associatedWall);
                ProtoBuilding protoBuilding = instance.GetAssociatedProtoBuilding();
                if (protoBuilding != null)
                {
                    ProtoBuilding protoBuilding2 = protoBuilding.InteriorWallProto.Proto as ProtoBuilding;
                    // Every remaining outer cell gets a new piece from the associated wall card.
                    // The result is used without a null check, unlike the interior placement
                    // below.
                    foreach (int mWallPoint in RTSWallBuilder.mWallPoints)
                    {
                        map.ConvertGridIndexToGridCoords(mWallPoint, out Vec2i16 gridCoords);
                        RTSBuilderObject rTSBuilderObject = builderSim.FillBuilding(instance.CardReference, new FVector2(gridCoords.x, gridCoords.y));
                        rTSBuilderObject.AssociatedCardIdx = instance.mInventoryIdx;
                    }
                    // Inner walls are placed only when the wall's building defines an interior
                    // wall building. They are tied to no inventory card, so AssociatedCardIdx is
                    // -1.
                    if (protoBuilding2 != null)
                    {
                        RuntimeCardReference runtimeCardReference = new RuntimeCardReference(protoBuilding2.AssociatedProtoCard, 1, 1);
                        foreach (int mInteriorWallPoint in RTSWallBuilder.mInteriorWallPoints)
                        {
                            map.ConvertGridIndexToGridCoords(mInteriorWallPoint, out Vec2i16 gridCoords2);
                            RTSBuilderObject rTSBuilderObject2 = builderSim.FillBuilding(runtimeCardReference, new FVector2(gridCoords2.x, gridCoords2.y));
                            if (rTSBuilderObject2 != null)
                            {
                                rTSBuilderObject2.AssociatedCardIdx = -1;
                            }
                        }
                    }
                }
                // Raised whenever an associated wall exists, even if no building was resolved for
                // the card.
                RTSBuilderEvents.SimEventWallChange(builderSim, instance.mAssociatedInstanceId);
            }
            // Leaves the clear map allocated but zeroed. The edge lists and gatehouse cells are
            // left for the next setup to reset.
            RTSWallBuilder.UpdateWallsCleanup();
        }

        /// <summary>
        /// Cleanup does not touch mGatehousePoints. It is cleared right before each gatehouse pass.
        /// </summary>
        private static void UpdateWallsCleanup()
        {
            RTSWallBuilder.mWallPoints.Clear();
            RTSWallBuilder.mInteriorWallPoints.Clear();
            RTSWallBuilder.mClearMap.Clear();
            RTSWallBuilder.mClearedExpansionPos.Clear();
        }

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
        /// Battle version of the wall layout. It reads the opponent's cleared plots and the given
        /// interior lines, sets gatehouse corners and obstruction on battle units, and writes the
        /// resulting cells into the two ref lists, clearing them first. In sandbox mode it returns
        /// before touching the lists, so they keep whatever they held.
        /// </summary>
        public static void UpdateWallsBattle(RTSBattleSim battleSim, ref List<int> wallCellIndices, ref List<int> interiorWallCellIndices, RTSBuilderSim.WallLine[] interiorNorthWallLines, RTSBuilderSim.WallLine[] interiorEastWallLines)
        {
            if (battleSim.SandboxMode)
            {
                return;
            }
            RTSWallBuilder.UpdateWallsSetup();
            ProtoMap map = battleSim.Map;
            List<int> expansionsClearedIds = battleSim.GeneratedBattle.OpponentData.ExpansionsClearedIds;
            RTSWallBuilder.mClearMapWidth = map.GridWidth / (RTSWallBuilder.ExpansionSpacing + RTSWallBuilder.WallSpacing) + 1;
            RTSWallBuilder.mClearMap = new BitSet(RTSWallBuilder.mClearMapWidth * (map.GridHeight / RTSWallBuilder.ExpansionSpacing), false, true);
            using (List<int>.Enumerator enumerator = expansionsClearedIds.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    int current = enumerator.Current;
                    Vec2i16 v = ProtoExpansionPriceTier.IdToCoordinate(current, battleSim.Grid);
                    RTSWallBuilder.mClearedExpansionPos.Add(v);
                    v /= (short)(RTSWallBuilder.ExpansionSpacing + RTSWallBuilder.WallSpacing);
                    int cellIndex = v.x + v.y * RTSWallBuilder.mClearMapWidth;
                    RTSWallBuilder.mClearMap.Set(cellIndex, true);
                }
            }
            using (List<Vec2i16>.Enumerator enumerator2 = EVVONEX.PELMEVEL.RTS.ProtoData.RTSData.ProtoGlobals.StartingCityExpansions.GetEnumerator())
            {
                while (enumerator2.MoveNext())
                {
                    Vec2i16 item = enumerator2.Current;
                    RTSWallBuilder.mClearedExpansionPos.Add(item);
                    item /= (short)(RTSWallBuilder.ExpansionSpacing + RTSWallBuilder.WallSpacing);
                    int cellIndex2 = item.x + item.y * RTSWallBuilder.mClearMapWidth;
                    RTSWallBuilder.mClearMap.Set(cellIndex2, true);
                }
            }
            // Interior wall lines are not passed in here. They are expanded after the gatehouse
            // pass below instead.
            RTSWallBuilder.CreateWallPoints(null, map);
            RTSWallBuilder.mGatehousePoints.Clear();
            // Same two-pass gatehouse carving as in build mode, in Units order, so gatehouse
            // corners come out the same for the same layout.
            foreach (RTSBattleObject unit in battleSim.Units)
            {
                if (!unit.ProtoUnit.Tags[ProtoUnitTag.GateHouse])
                {
                    continue;
                }
                Vec2i16 vec2i = unit.Position.ToVec2i16();
                FVector2 centerPoint = unit.CenterPoint;
                unit.GatehouseCorners = 0;
                bool flag = false;
                bool flag2 = false;
                bool flag3 = false;
                bool flag4 = false;
                foreach (GridCellPosition item2 in map.CellsInBox(vec2i, vec2i + RTSWallBuilder.ExpansionSpacing + RTSWallBuilder.WallSpacing))
                {
                    int index = item2.Index;
                    if (RTSWallBuilder.mGatehousePoints.Contains(index))
                    {
                        bool num = item2.Coords.y > centerPoint.y;
                        bool num2 = item2.Coords.x > centerPoint.x;
                        if (num)
                        {
                            if (num2)
                            {
                                flag = true;
                            }
                            else
                            {
                                flag2 = true;
                            }
                        }
                        else if (num2)
                        {
                            flag3 = true;
                        }
                        else
                        {
                            flag4 = true;
                        }
                    }
                }
                foreach (GridCellPosition item3 in map.CellsInBox(vec2i, vec2i + RTSWallBuilder.ExpansionSpacing + RTSWallBuilder.WallSpacing))
                {
                    int index2 = item3.Index;
                    bool flag5 = false;
                    if (RTSWallBuilder.mWallPoints.Contains(index2))
                    {
                        RTSWallBuilder.mWallPoints.Remove(index2);
                        flag5 = true;
                    }
                    RTSWallBuilder.mGatehousePoints.Add(index2);
                    if (flag5)
                    {
                        bool num3 = item3.Coords.y > centerPoint.y;
                        bool num4 = item3.Coords.x > centerPoint.x;
                        if (num3)
                        {
                            if (num4)
                            {
                                if (!flag)
                                {
                                    unit.GatehouseCorners |= 0x1;
                                }
                            }
                            else if (!flag2)
                            {
                                unit.GatehouseCorners |= 0x4;
                            }
                        }
                        else if (num4)
                        {
                            if (!flag3)
                            {
                                unit.GatehouseCorners |= 0x2;
                            }
                        }
                        else if (!flag4)
                        {
                            unit.GatehouseCorners |= 0x8;
                        }
                    }
                }
                battleSim.Grid.UpdateBuildingObstruction(unit);
            }
            // Interior cells are expanded after gatehouses have removed their outer cells. A cell
            // freed by a gatehouse is therefore no longer in mWallPoints and can take an inner
            // wall. Duplicates are skipped with a linear List.Contains.
            interiorWallCellIndices.Clear();
            RTSBuilderSim.WallLine[] array = interiorNorthWallLines;
            foreach (RTSBuilderSim.WallLine wallLine in array)
            {
                Vec2i16 start = wallLine.start;
                while (start.x < wallLine.end.x)
                {
                    int num5 = map.ConvertGridCoordsToGridIndex(start);
                    if (!RTSWallBuilder.mWallPoints.Contains(num5) && !interiorWallCellIndices.Contains(num5))
                    {
                        interiorWallCellIndices.Add(num5);
                    }
                    start.x += RTSWallBuilder.WallSpacing;
                }
            }
            array = interiorEastWallLines;
            foreach (RTSBuilderSim.WallLine wallLine2 in array)
            {
                Vec2i16 start = wallLine2.start;
                while (start.y < wallLine2.end.y)
                {
                    int num6 = map.ConvertGridCoordsToGridIndex(start);
                    if (!RTSWallBuilder.mWallPoints.Contains(num6) && !interiorWallCellIndices.Contains(num6))
                    {
                        interiorWallCellIndices.Add(num6);
                    }
                    start.y += RTSWallBuilder.WallSpacing;
                }
            }
            // Copied from a HashSet, so the order of wall cells is not guaranteed.
            wallCellIndices.Clear();
            foreach (int mWallPoint in RTSWallBuilder.mWallPoints)
            {
                wallCellIndices.Add(mWallPoint);
            }
            RTSWallBuilder.UpdateWallsCleanup();
        }
    }
}
