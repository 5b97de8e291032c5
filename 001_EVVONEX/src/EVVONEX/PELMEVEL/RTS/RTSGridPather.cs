/*
 * Finds unit paths on the map grid with an A* search over one node per cell, and also builds
 * random walks and paths that join or branch from existing paths. Each public path call fills
 * shared scratch state in a set order: target shape, pathed object (which rebuilds the pathable
 * and obstructed cell sets), start cell, then target and in-range work cells. GeneratePath then
 * opens the start node, closes every unpathable cell, expands the open heap and turns the node it
 * reached into a GridPath. Node costs, open and closed sets and result flags persist until
 * Initialize clears them. The finished path is cut back to the first cell in attack range and
 * straightened by line-of-sight smoothing.
 */
using System;
using System.Collections.Generic;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS {
    public sealed class RTSGridPather : IDisposable {
        #region Constants

        /// <summary>
        /// Used only by ChangeTargetToObstruction: enemies are gathered within this many cells of
        /// the obstruction target, and candidates that already have
        /// cFindOtherAttackedTargetsMaxNumberOfTargeters or more targeters are skipped.
        /// </summary>
        private const int cFindOtherAttackedTargetsRadius = 8;
        private const int cFindOtherAttackedTargetsMaxNumberOfTargeters = 4;
        #endregion // Constants

        #region Fields
        private readonly MapGrid mGrid;

        #region // Cached data
        /// <summary>
        /// Map size in cells; x is also the row stride of cell indices, so GetNeighbors finds the
        /// south neighbour at index minus mGridSize.x.
        /// </summary>
        private readonly EVVONEX.Core.Math.Vec2i16 mGridSize;
        #endregion // Cached data

        #region // Processing data
        #region Target Data


        /// <summary>
        /// Target cells, in insertion order, that the heuristic measures each node against.
        /// InitializeWorkTargetCells replaces the ring cells here with the in-range work cells
        /// unless the target position is consumed.
        /// </summary>
        private readonly List<GridCellPosition> mTargetCellPos = new List<GridCellPosition>();
        /// <summary>
        /// End cells used when mFindInRangeNode is false: a ring around the target, or the target
        /// box itself when the position is consumed. GeneratePath starts a search only if at least
        /// one bit is set.
        /// </summary>
        private readonly BitSet mTargetCells;
        /// <summary>
        /// Cells from which the pathed unit's current ability reaches the target, limited to cells
        /// that stay pathable when dynamic obstructions count. They are the end test when
        /// mFindInRangeNode is true.
        /// </summary>
        private readonly BitSet mWorkTargetCells;
        /// <summary>
        /// First index of mTargetCellPos that the heuristic reads. For a building target with
        /// targeters it becomes the cell count modulo the targeter count, so the entries before it
        /// are left out of the estimate.
        /// </summary>
        private int mTargetCellPosStartIndex;
        /// <summary>
        /// Index of the target cell that gave the lowest estimate on the latest heuristic call, or
        /// -1 when no entry was read.
        /// </summary>
        private int mTargetCellPosLastBestIndex = -1;
        /// <summary>
        /// Reusable 1x1 rectangle moved onto point targets and chosen waypoints, so a bare position
        /// can go through the same target-cell and range code as an object.
        /// </summary>
        private readonly Rectangle mTargetPosObstruction;
        /// <summary>
        /// Point shape moved onto each waypoint in turn so its squared distance to the pathed
        /// object can be measured.
        /// </summary>
        private readonly Point mPathSharingScratchShape;
        #endregion // Target Data

        #region // Cost Data
        /// <summary>
        /// Working set read by the search and by line-of-sight tests: area-pathable cells minus
        /// obstructed cells. It is rebuilt by BuildIsPathableCells for each search and, before
        /// smoothing, from the set built with dynamic obstructions included.
        /// </summary>
        private BitSet mIsPathableCells;
        /// <summary>
        /// Created only when the grid has a dynamic obstruction list, so every use checks for null.
        /// </summary>
        private readonly GridPatherDynamicObstructionCostManager mDynamicObstructionCosts;
        private readonly GridPatherReservedDestinations mReservedDestinations;
        /// <summary>
        /// When true, UseReservedDestinationCells leaves the reserved sets unset and congestion
        /// reads as zero. Path(obj, targetPos) sets it for its own call and clears it afterwards;
        /// Initialize does not touch it.
        /// </summary>
        public bool IgnoreReservedDestinations;
        #endregion // Cost Data

        #region // Path Request Data
        /// <summary>
        /// When true the target cells are the target box itself instead of a ring around it, and a
        /// found end point takes over as parent of the previous closest node. Set only for the
        /// length of one call.
        /// </summary>
        private bool mConsumeTargetPosition;
        /// <summary>
        /// When false GetNeighbors reports all four diagonals as -1, so both the search and the
        /// random walk move only along the axes.
        /// </summary>
        public bool SupportDiagonalMovement = true;
        #endregion // Path Request Data

        #region // Initialize Data
        /// <summary>
        /// When true the active-path cell set and heatmap stay empty for the next battle unit;
        /// Initialize turns it back off.
        /// </summary>
        public bool IgnoreActivePaths;
        public bool LimitActivePathsToUnitGroups = true;
        #endregion // Initialize Data

        #region // Node Data
        /// <summary>
        /// Picks the end test in NodeIsAcceptableEndPoint: in-range work cells when true, target
        /// cells when false. Calls that switch it off set it back to true afterwards, not to its
        /// earlier value.
        /// </summary>
        private bool mFindInRangeNode = true;
        /// <summary>
        /// Taken from the unit behaviour; when true CullUnPathableCells keeps obstructed cells
        /// pathable.
        /// </summary>
        private bool mIgnoreObstructions;
        /// <summary>
        /// Cells the unit's pathable areas allow for its footprint, built with the current
        /// mExcludeDynamicObstructions value. Start validation reads only this set, so an
        /// obstructed start cell still passes.
        /// </summary>
        private readonly BitSet mPathableCells;
        #endregion // Node Data

        #region // Pathed Unit Data
        /// <summary>
        /// Replaces the pathed object's position as the start when both components are positive;
        /// NegativeOne means unset, which Initialize restores.
        /// </summary>
        public FVector2 StartPositionOverride = FVector2.NegativeOne;
        /// <summary>
        /// Disk of cells within the ability's minimum range around the start, filled by
        /// ApplyMinRange. While any bit is set, UsesMinRange turns on the clearance-run rules in
        /// the search.
        /// </summary>
        private readonly BitSet mMinRangeMask;
        /// <summary>
        /// Same pathable-area query as mPathableCells but with dynamic obstructions never excluded.
        /// Work cells are limited to it, smoothing uses it, and a cell in mPathableCells but not
        /// here counts as clearance-invalid.
        /// </summary>
        private readonly BitSet mPathableCellsWithDynamicObstructions;
        /// <summary>
        /// Reserved destination cells of the unit's team, or null when reservations are not used;
        /// reserved cells cost extra to enter and are dropped from the work cells.
        /// </summary>
        private BitSet mReservedDestinationCells;
        private sbyte[] mReservedDestinationCellCongestion;
        private GridPathRequest mPathRequest;
        private RTSSimObject mPathedObject;
        /// <summary>
        /// Seconds per cell for the pathed object, forced to one when zero. It scales the
        /// heuristic, the step term of F and the extra costs.
        /// </summary>
        private FixedPointNumber mPathedObjectTimeToMoveOneCell;
        private FixedPointNumber mHighDensityCellExtraCost;
        /// <summary>
        /// Derived from the per-cell time in GeneratePath; CalculateExtraCost charges it once for
        /// each reserved cell entered.
        /// </summary>
        private FixedPointNumber mReservedDestinationExtraCost;
        /// <summary>
        /// Target's action shape used by every range check. It must be set before SetPathedObject,
        /// since mPathedUnitFindInRangeNode is computed from it there.
        /// </summary>
        private Shape mTargetActionObstruction;
        /// <summary>
        /// Pathed object's size in cells from SetFootprint; x drives clearance checks,
        /// reserved-cell overlap and the cost scaling in GeneratePath.
        /// </summary>
        private Vec2i16 mFootprint;
        /// <summary>
        /// When true the pathable and obstruction sets leave dynamic obstructions out, so the
        /// search may cross them at the cost the dynamic obstruction manager assigns.
        /// </summary>
        private bool mExcludeDynamicObstructions;
        /// <summary>
        /// Set for a defender paused while summoned whose behaviour spawns inside a defence
        /// building. It forces dynamic obstructions to be excluded and skips both smoothing and the
        /// dynamic obstruction checks in PostprocessNodes.
        /// </summary>
        private bool mSpawnsInsideDefenseBuildingHack;
        /// <summary>
        /// True only inside RandomPath; it keeps the dynamic obstruction cost setup from running
        /// for a random walk.
        /// </summary>
        private bool mGeneratingRandomPath;
        private RTSBattleObject mPathedUnit;
        /// <summary>
        /// Clone of the battle unit's action shape that PrepareRangeCheckHere moves onto each cell
        /// being range-checked.
        /// </summary>
        private Shape mPathedUnitActionObstruction;
        /// <summary>
        /// True when a battle unit is pathed while a target shape is set and mFindInRangeNode is
        /// on; enables the range checks in PostprocessNodes.
        /// </summary>
        private bool mPathedUnitFindInRangeNode;
        private SimObjectQuery mFindOtherAttackedTargetsQuery;
        /// <summary>
        /// Scratch query and result list for ChangeTargetToObstruction; the list is cleared after
        /// each use.
        /// </summary>
        private List<int> mFoundOtherAttackedTargetIds;
        #endregion // Pathed Unit Data

        #region // GenerateRandomPath
        /// <summary>
        /// Node that ended the search or came closest to the target by F; -1 means no node was
        /// expanded and CreatePathToTarget returns null.
        /// </summary>
        private int mClosestClosedNodeIndex = -1;
        /// <summary>
        /// Index of the start cell, or -1 when the start lies off the map, in which case
        /// GeneratePath skips the search.
        /// </summary>
        private int mStartNodeIndex = -1;
        /// <summary>
        /// Scratch neighbour slots for the random walk, ordered N, S, E, W, NE, NW, SE, SW as
        /// GetNeighbors outputs them; this differs from the dir numbering used in ProcessOpenList.
        /// </summary>
        private int[] mGenerateRandomPathNeighbors = new int[8];
        #endregion // GenerateRandomPath
        #endregion // Processing Data

        #region // Active Path Data
        /// <summary> Currently registered paths and the simobject for which they were created. </summary>
        private readonly Dictionary<int, GridPath> mActivePathsMap;

        /// <summary> These are the cells that are being used by active paths. </summary>
        private readonly BitSet mCellsInActivePaths;

        /// <summary> A count of how many active paths are using each cell. </summary>
        private readonly byte[] mCellsInActivePathsHeatmap;
        #endregion // Active Path Data

        #region // Output
        /// <summary> These are the cells we've closed while processing paths. </summary>
        private readonly BitSet mClosedCells;

        /// <summary> These are the cells we've closed while processing paths during the current frame. </summary>
        private readonly BitSet mClosedCellsFromProcessing;

        /// <summary>
        /// Mirrors the heap contents as bits, so membership tests and the loop condition in
        /// ProcessOpenList are bit lookups.
        /// </summary>
        private readonly BitSet mOpenCells;
        /// <summary>
        /// Holds the open node indices over mNodes; Remove yields the next node to expand.
        /// </summary>
        private readonly GridPatherNodeHeap mHeap;
        /// <summary>
        /// One node per cell, indexed by cell index. Search results live in these nodes until
        /// Initialize clears those marked open or closed.
        /// </summary>
        private readonly RTSGridPatherNode[] mNodes;

        /// <summary> Cells deemed obstructed by static or dynamic obstructions. </summary>
        private readonly BitSet mObstructedCells;
        #endregion // Output
        #endregion // Fields

        /// <summary>
        /// Allocates every per-cell structure once at full map size so that each search reuses them
        /// instead of allocating.
        /// </summary>
        public RTSGridPather(MapGrid grid) {
            mGrid = grid;
            mGridSize = mGrid.ProtoMap.MapSize;

            int cellCount = mGrid.ProtoMap.CellCountTotal;
            mNodes = new RTSGridPatherNode[cellCount];

            // Every cell in the map box gets a node stored at its own cell index, so a node index
            // and a cell index are the same number everywhere in this class.
            foreach (GridCellPosition cellPos in grid.ProtoMap.CellsInBox(grid.ProtoMap.MinCellCoords, grid.ProtoMap.MaxCellCoords)) {
                var node = new RTSGridPatherNode(cellPos);
                mNodes[cellPos.Index] = node;
            }

            mHeap = new GridPatherNodeHeap(RTSData.ProtoGlobals.PathFinding.InitialNodeHeapSize, mNodes);

            mOpenCells = new BitSet(cellCount, false, true);
            mClosedCells = new BitSet(cellCount, false, true);
            mClosedCellsFromProcessing = new BitSet(cellCount, false, true);
            mTargetCells = new BitSet(cellCount, false, true);
            mWorkTargetCells = new BitSet(cellCount, false, true);

            mObstructedCells = new BitSet(cellCount, false, true);

            mActivePathsMap = new Dictionary<int, GridPath>();
            mCellsInActivePaths = new BitSet(cellCount, false, true);
            mCellsInActivePathsHeatmap = new byte[cellCount];

            // Both scratch shapes start at the origin with a 1x1 footprint and are moved with
            // UpdatePosition before each use.
            mTargetPosObstruction = (Rectangle)Shape.FromGridPositionAndFootprint(ShapeKind.Rectangle, FVector2.Zero, new FVector2(1L, 1L));
            mPathSharingScratchShape = (Point)Shape.FromGridPositionAndFootprint(ShapeKind.Point, FVector2.Zero, new FVector2(1L, 1L));

            mIsPathableCells = new BitSet(cellCount, false, true);
            if (grid.DynamicObstructions != null) {
                mDynamicObstructionCosts = new GridPatherDynamicObstructionCostManager(this);
            }
            mReservedDestinations = new GridPatherReservedDestinations(this);

            Stats = new GridPatherStats(this);

            mPathableCells = new BitSet(cellCount, false, true);
            mMinRangeMask = new BitSet(cellCount, false, true);
            mPathableCellsWithDynamicObstructions = new BitSet(cellCount, false, true);

            // Fixed filter settings are set once here; the centre, tags, self object and team are
            // set on each use in ChangeTargetToObstruction.
            mFindOtherAttackedTargetsQuery = new SimObjectQuery();
            mFindOtherAttackedTargetsQuery.IgnoreElementals = true;
            mFindOtherAttackedTargetsQuery.ExcludeUnTargeted = true;
            mFoundOtherAttackedTargetIds = new List<int>();
        }

        /// <summary>
        /// Builds a second pather from src: the node array, bit sets, lists and heatmap are built
        /// anew from the source's contents and the heap is created new. mMinRangeMask, the
        /// found-targets query and the pathed objects are assigned directly.
        /// SupportDiagonalMovement, IgnoreReservedDestinations, LimitActivePathsToUnitGroups and
        /// mGeneratingRandomPath are not copied and take their declared initial values.
        /// </summary>
        public RTSGridPather(RTSGridPather src) {
            mGrid = src.mGrid;
            mGridSize = src.mGridSize;

            mNodes = new RTSGridPatherNode[src.mNodes.Length];
            for (int i = 0; i < mNodes.Length; i++) {
                mNodes[i] = new RTSGridPatherNode(src.mNodes[i], mNodes);
            }

            mHeap = new GridPatherNodeHeap(RTSData.ProtoGlobals.PathFinding.InitialNodeHeapSize, mNodes);

            mClosedCells = new BitSet(src.mClosedCells);
            mClosedCellsFromProcessing = new BitSet(src.mClosedCellsFromProcessing);
            mOpenCells = new BitSet(src.mOpenCells);
            mObstructedCells = new BitSet(src.mObstructedCells);

            mActivePathsMap = new Dictionary<int, GridPath>(src.mActivePathsMap);
            mCellsInActivePaths = new BitSet(src.mCellsInActivePaths);
            mCellsInActivePathsHeatmap = new byte[src.mCellsInActivePathsHeatmap.Length];
            Array.Copy(src.mCellsInActivePathsHeatmap, mCellsInActivePathsHeatmap, mCellsInActivePathsHeatmap.Length);
            this.mTargetCells = new BitSet(src.mTargetCells);
            this.mWorkTargetCells = new BitSet(src.mWorkTargetCells);
            this.mTargetCellPos = new List<GridCellPosition>(src.mTargetCellPos);
            this.mTargetPosObstruction = (Rectangle)src.mTargetPosObstruction.Clone();
            this.mPathSharingScratchShape = (Point)src.mPathSharingScratchShape.Clone();
            this.mIsPathableCells = new BitSet(src.mIsPathableCells);
            mDynamicObstructionCosts = new GridPatherDynamicObstructionCostManager(this, src.mDynamicObstructionCosts);
            mReservedDestinations = new GridPatherReservedDestinations(this, src.mReservedDestinations);

            Stats = new GridPatherStats(this, src.Stats);

            mConsumeTargetPosition = src.mConsumeTargetPosition;
            mFindInRangeNode = src.mFindInRangeNode;
            mMinRangeMask = src.mMinRangeMask;
            IgnoreActivePaths = src.IgnoreActivePaths;
            StartPositionOverride = src.StartPositionOverride;
            mIgnoreObstructions = src.mIgnoreObstructions;
            mPathableCells = new BitSet(src.mPathableCells);
            mPathableCellsWithDynamicObstructions = new BitSet(src.mPathableCellsWithDynamicObstructions);
            mClosestClosedNodeIndex = src.mClosestClosedNodeIndex;
            mStartNodeIndex = src.mStartNodeIndex;

            // The reserved sets exist only after UseReservedDestinationCells, so they are copied
            // only when the source has them.
            if (src.mReservedDestinationCells != null) {
                mReservedDestinationCells = new BitSet(src.mReservedDestinationCells);
                mReservedDestinationCellCongestion = new sbyte[src.mReservedDestinationCellCongestion.Length];
                Array.Copy(src.mReservedDestinationCellCongestion, mReservedDestinationCellCongestion, mReservedDestinationCellCongestion.Length);
            }

            mPathRequest = src.mPathRequest;
            mPathedObject = src.mPathedObject;
            mPathedObjectTimeToMoveOneCell = src.mPathedObjectTimeToMoveOneCell;
            mHighDensityCellExtraCost = src.mHighDensityCellExtraCost;
            mReservedDestinationExtraCost = src.mReservedDestinationExtraCost;
            if (src.mTargetActionObstruction != null) {
                mTargetActionObstruction = src.mTargetActionObstruction.Clone();
            }

            mFootprint = src.mFootprint;
            mExcludeDynamicObstructions = src.mExcludeDynamicObstructions;
            mSpawnsInsideDefenseBuildingHack = src.mSpawnsInsideDefenseBuildingHack;

            CanGetInAttackRangeOfTarget = src.CanGetInAttackRangeOfTarget;
            ObstructionTargetOverrideId = src.ObstructionTargetOverrideId;
            SharedObstructionTargetOverrideId = src.SharedObstructionTargetOverrideId;
            InRangeOfSharedObstructionTargetOverride = src.InRangeOfSharedObstructionTargetOverride;
            ForceIncludeDynamicObstructions = src.ForceIncludeDynamicObstructions;
            NoFreeSpaceAroundTarget = src.NoFreeSpaceAroundTarget;
            RanOutOfOpenCellsBeforeFinishingPath = src.RanOutOfOpenCellsBeforeFinishingPath;

            mPathedUnit = src.mPathedUnit;
            mPathedUnitActionObstruction = src.mPathedUnitActionObstruction;
            mPathedUnitFindInRangeNode = src.mPathedUnitFindInRangeNode;
            mFindOtherAttackedTargetsQuery = src.mFindOtherAttackedTargetsQuery;
            mFoundOtherAttackedTargetIds = new List<int>(src.mFoundOtherAttackedTargetIds);
        }

        public GridPatherStats Stats { get; private set; }

        /// <summary>
        /// True only after ApplyMinRange has put at least one cell in the mask; Initialize empties
        /// it again.
        /// </summary>
        private bool UsesMinRange => mMinRangeMask != null && mMinRangeMask.Cardinality > 0;
        /// <summary>
        /// Result of the last search: true when PostprocessNodes found a path cell in range of the
        /// target, or when the start itself was the end and either the object is not a battle unit
        /// or the range check there passes.
        /// </summary>
        public bool CanGetInAttackRangeOfTarget { get; private set; }
        /// <summary>
        /// Instance id of the dynamic obstruction owner met on the path during PostprocessNodes, or
        /// -1.
        /// </summary>
        public int ObstructionTargetOverrideId { get; private set; }
        /// <summary>
        /// Set by ChangeTargetToObstruction to the nearest lightly targeted enemy near the
        /// obstruction target; Initialize resets it to -1.
        /// </summary>
        public int SharedObstructionTargetOverrideId { get; private set; }
        public bool InRangeOfSharedObstructionTargetOverride { get; private set; }
        /// <summary>
        /// When true InitializeForNewUnit keeps dynamic obstructions in, unless the defence
        /// building spawn case overrides it. Initialize does not reset it.
        /// </summary>
        public bool ForceIncludeDynamicObstructions { get; set; }
        /// <summary>
        /// Set when an in-range search for a pathed object finds no work cell around the target;
        /// GeneratePath then returns null without searching.
        /// </summary>
        public bool NoFreeSpaceAroundTarget { get; private set; }
        /// <summary>
        /// True when the open set emptied before any acceptable end point; the path then leads to
        /// the closest node found.
        /// </summary>
        public bool RanOutOfOpenCellsBeforeFinishingPath { get; private set; }

        public void Dispose() {
        }

        public MapGrid Grid => mGrid;

        public GridPatherReservedDestinations ReservedDestinations => mReservedDestinations;

        #region // Initialize Methods
        #region // Path Specifics

        /// <summary>
        /// Converts the object's bounding radius to a footprint by doubling it, so a radius of (1,
        /// 1) gives (2, 2). A null object, a missing obstruction or a zero radius gives 1x1.
        /// </summary>
        public void SetFootprint(RTSSimObject obj) {
            if (obj == null || obj.Obstruction == null || obj.Obstruction.BoundingRadius == FVector2.Zero) {
                mFootprint = new Vec2i16(1, 1);
                return;
            }

            mFootprint = (obj.Obstruction.BoundingRadius * FixedPointNumber.Two).ToVec2i16();
        }
        #endregion // Path Specifics

        /// <summary>
        /// Keeps one path per instance id; InitializeCellsInActivePaths later folds these paths
        /// into the active-path cell set and heatmap. A null object or path, a negative id or a
        /// second registration for the same id only raises an assert and leaves the map unchanged.
        /// </summary>
        public void RegisterActivePath(RTSSimObject obj, GridPath path) {
            if (obj == null) {
                BFDebug.Assert("obj == null");
                return;
            }

            if (obj.InstanceID < 0) {
                BFDebug.Assert("obj.InstanceID ({0}) < 0", obj.InstanceID);
                return;
            }

            if (path == null) {
                BFDebug.Assert("path == null: {0}", obj);
                return;
            }

            if (mActivePathsMap.ContainsKey(obj.InstanceID)) {
                BFDebug.Assert("{0} is already registered with a path", obj);
                return;
            }

            mActivePathsMap.Add(obj.InstanceID, path);
        }

        /// <summary>
        /// Removes the entry only when the given path is the same object that was registered for
        /// the id; any mismatch asserts and keeps the registered entry.
        /// </summary>
        public void UnregisterActivePath(RTSSimObject obj, GridPath path) {
            if (obj == null) {
                BFDebug.Assert("obj == null");
                return;
            }

            if (obj.InstanceID < 0) {
                BFDebug.Assert("obj.InstanceID ({0}) < 0", obj.InstanceID);
                return;
            }

            if (path == null) {
                BFDebug.Assert("path == null: {0}", obj);
                return;
            }

            GridPath registeredPath;
            if (!mActivePathsMap.TryGetValue(obj.InstanceID, out registeredPath)) {
                BFDebug.Assert("{0} isn't registered with a path", obj);
                return;
            }

            if (path != registeredPath) {
                BFDebug.Assert("{0}'s path to unregister with is not what we're currently tracking", obj);
                return;
            }

            mActivePathsMap.Remove(obj.InstanceID);
        }
        #endregion // Initialize Methods

        #region // Pather
        /// <summary>
        /// Paths a request that has no live object: SetPathRequest feeds the request's proto unit
        /// and per-cell time into InitializeForNewUnit with Team.None, and no pathed object is set.
        /// No stats are recorded for this call.
        /// </summary>
        public GridPath UxPath(GridPathRequest request) {
            SetPathRequest(request);

            SetStartPosition(mPathRequest.mStartPos);
            // Set after SetPathRequest has built the pathable and obstruction sets, so it affects
            // only later steps that read the flag: extra costs, PostprocessNodes and smoothing.
            mExcludeDynamicObstructions = true;

            // A sim object target brings its own shape and footprint; otherwise the request
            // position is wrapped in the reusable 1x1 rectangle, whose cells are set before it
            // becomes the target shape.
            if (request.mTargetSimObject != null) {
                SetTargetObstruction(request.mTargetSimObject);
                InitializeTargetCells(request.mTargetSimObject);
            } else {
                mTargetPosObstruction.UpdatePosition(mPathRequest.mTargetPos);
                InitializeTargetCells(mTargetPosObstruction);
                SetTargetShapeObstruction(mTargetPosObstruction);
            }


            GridPath path = GeneratePath();

            // cleanup
            SetPathRequest(null);
            SetTargetObstruction(null);

            return path;
        }

        /// <summary>
        /// Random walk of about distance cells from the object's position, kept inside the box from
        /// min to max unless min.x is short.MinValue or max.x is short.MaxValue.
        /// mGeneratingRandomPath must be on before SetPathedObject so the dynamic obstruction cost
        /// setup is skipped.
        /// </summary>
        public GridPath RandomPath(RTSSimObject obj, int distance, FixedPointNumber turnChance, Vec2i16 min, Vec2i16 max) {
            if (obj == null) {
                BFDebug.Assert("obj != null");
                return null;
            }

            mGeneratingRandomPath = true;
            SetPathedObject(obj);
            SetStartPosition(obj.Position);

            GridPath path = GenerateRandomPath(distance, turnChance, min, max);

            // cleanup
            SetPathedObject(null);
            mGeneratingRandomPath = false;

            return path;
        }

        /// <summary>
        /// Paths a unit onto a map position. A negative target position is rejected before any
        /// flags change.
        /// </summary>
        public GridPath Path(RTSSimObject obj, FVector2 targetPos, bool consumeTargetPosition = false) {
            if (obj == null) {
                BFDebug.Assert("obj != null");
                return null;
            }


            if (targetPos.IsNegative) {
                BFDebug.Assert("targetPos >= 0");
                return null;
            }

            // temporaryConditions is always true, so every call runs with the in-range end test
            // off and reserved destinations ignored; the consume branch adds only
            // mConsumeTargetPosition. Afterwards the flags are set to true and false again, not
            // restored to their earlier values.
            var temporaryConditions = true;
            if (consumeTargetPosition) {
                mConsumeTargetPosition = true;
                mFindInRangeNode = false;
            }

            if (temporaryConditions) {
                mFindInRangeNode = false;
                IgnoreReservedDestinations = true;
            }

            // mFindInRangeNode is already false here, so mPathedUnitFindInRangeNode comes out
            // false and PostprocessNodes does no range checks for this path.
            SetPathedObject(obj);
            SetStartPosition(obj.Position);

            mTargetPosObstruction.UpdatePosition(targetPos);
            InitializeTargetCells(mTargetPosObstruction);
            SetTargetShapeObstruction(mTargetPosObstruction);

            GridPath path = GeneratePath();

            // cleanup
            SetPathedObject(null);

            if (consumeTargetPosition) {
                mConsumeTargetPosition = false;
                mFindInRangeNode = true;
            }

            if (temporaryConditions) {
                mFindInRangeNode = true;
                IgnoreReservedDestinations = false;
            }

            SetTargetShapeObstruction(null);
            Stats.AddStats(obj, path, targetPos);

            return path;
        }

        /// <summary>
        /// Within the ability's minimum range around the start, keeps only cells that stay pathable
        /// when dynamic obstructions count, so a unit that may cross dynamic obstructions cannot do
        /// so near itself. It runs only when obstructions are excluded, a battle unit with a
        /// nonzero minimum range is pathed and the start cell is set.
        /// </summary>
        private void ApplyMinRange(RTSSimObject obj) {
            if (!mExcludeDynamicObstructions) {
                return;
            }

            if (mPathedUnit == null) {
                return;
            }

            RTSAbility ability = mPathedUnit.CurrentAbilityUsageOrFirstNonPassiveAbility;
            if (ability == null) {
                return;
            }

            if (ability.MinRange.IsZero) {
                return;
            }

            if (mStartNodeIndex < 0) {
                return;
            }

            mMinRangeMask.Clear();

            // The minimum range is truncated to whole cells, and the disk is centred on the start
            // cell plus half the unit's footprint.
            short minRange = (short)ability.MinRange.ToInt();
            Vec2i16 center = mNodes[mStartNodeIndex].Coords + obj.ProtoUnit.Footprint / 2;
            Vec2i16 lowerLeft = center - minRange;
            Vec2i16 upperRight = center + minRange;

            int minRangeSqrd = minRange * minRange;

            // The index starts at the box's lower-left cell and moves one row per y. htmp also
            // advances over cells off the map, so the index stays aligned with x; those cells are
            // never written.
            int i = mGrid.ProtoMap.ConvertGridCoordsToGridIndex(lowerLeft);
            for (int y = lowerLeft.y; y <= upperRight.y; y++) {
                int htmp = i;
                for (int x = lowerLeft.x; x <= upperRight.x; x++) {
                    if (x < 0 || y < 0 || x >= mGridSize.x || y >= mGridSize.y) {
                        htmp++;
                        continue;
                    }

                    int dx = x - center.x;
                    int dy = y - center.y;
                    int sqrd = dx * dx + dy * dy;
                    // Example: minRange 2 from start (10, 10) with a 2x2 footprint gives centre
                    // (11, 11) and box (9, 9) to (13, 13); the 13 cells with dx*dx + dy*dy <= 4
                    // are marked.
                    if (sqrd <= minRangeSqrd) {
                        mMinRangeMask[htmp] = true;
                    }

                    htmp++;
                }

                i += mGrid.ProtoMap.GridWidth;
            }

            // The disk cells are removed from the pathable set, the mask is reduced to those of
            // its cells that are pathable with dynamic obstructions, and those are added back; the
            // result keeps a disk cell pathable only if it holds no dynamic obstruction.
            mPathableCells.AndNot(mMinRangeMask);
            mMinRangeMask.And(mPathableCellsWithDynamicObstructions);
            mPathableCells.Or(mMinRangeMask);
        }

        /// <summary>
        /// Paths a unit to another object. The order matters: the target shape must be set before
        /// SetPathedObject reads it, the pathable sets and start cell must exist before
        /// ApplyMinRange edits them, and range checks in InitializeTargetCells need both the unit
        /// and the target shape.
        /// </summary>
        public GridPath Path(RTSSimObject obj, RTSSimObject target) {
            if (obj == null) {
                BFDebug.Assert("obj != null");
                return null;
            }

            if (target == null) {
                BFDebug.Assert("target != null");
                return null;
            }

            SetTargetObstruction(target);
            SetPathedObject(obj);
            SetStartPosition(obj.Position);
            ApplyMinRange(obj);
            InitializeTargetCells(target);
            GridPath path = GeneratePath();

            // cleanup
            SetPathedObject(null);
            SetTargetObstruction(null);
            Stats.AddStats(obj, path, target);

            return path;
        }

        /// <summary>
        /// Paths the unit to the nearest waypoint of existingPath that it has a straight line of
        /// sight to, ending on that waypoint's cell rather than in range of it. The out index names
        /// that waypoint, or is -1 with a null path when none qualifies. target is only checked and
        /// passed to Stats.
        /// </summary>
        public GridPath PathToExistingPath(RTSSimObject obj, RTSSimObject target, GridPath existingPath, out int existingPathWaypointStartIndex) {
            existingPathWaypointStartIndex = -1;
            if (obj == null) {
                BFDebug.Assert("obj != null");
                return null;
            }

            if (target == null) {
                BFDebug.Assert("target != null");
                return null;
            }

            if (existingPath == null) {
                BFDebug.Assert("existingPath != null");
                return null;
            }

            {
                mConsumeTargetPosition = true;
                mFindInRangeNode = false;
            }

            /* More Variables */
            SetPathedObject(obj);
            SetStartPosition(obj.Position);

            /* Path */
            GridPath path = null;
            if (InitializeTargetCellsForPathToExistingPath(existingPath, out existingPathWaypointStartIndex)) {
                path = GeneratePath();
            }

            // cleanup
            SetPathedObject(null);

            {
                mConsumeTargetPosition = false;
                mFindInRangeNode = true;
            }

            Stats.AddStats(obj, path, target);

            return path;
        }

        /// <summary>
        /// Starts a search from a waypoint of existingPath picked by the path's sharing offset and
        /// runs it to target, so the caller can reuse the existing waypoints before that point.
        /// waypointsToReuseCount is the start waypoint's index minus
        /// existingPathWaypointStartIndex.
        /// </summary>
        public GridPath PathVariantForExistingPath(RTSSimObject obj, RTSSimObject target, GridPath existingPath, int existingPathWaypointStartIndex, out int waypointsToReuseCount) {
            waypointsToReuseCount = -1;
            if (obj == null) {
                BFDebug.Assert("obj != null");
                return null;
            }

            if (target == null) {
                BFDebug.Assert("target != null");
                return null;
            }

            if (existingPath == null) {
                BFDebug.Assert("existingPath != null");
                return null;
            }

            /* More Variables */
            SetTargetObstruction(target);
            SetPathedObject(obj);
            if (!InitializeStartCellFromExistingPath(existingPath, existingPathWaypointStartIndex, out waypointsToReuseCount)) {
                return null;
            }
            InitializeTargetCells(target);

            /* Path */
            GridPath path = GeneratePath();
            if (path != null) {
                path.IsExistingPathVariant = true;
            }

            // cleanup
            SetPathedObject(null);
            SetTargetObstruction(null);
            Stats.AddStats(obj, path, target);
            Stats.FrameTotalSubPathing++;

            return path;
        }

        /// <summary>
        /// Full reset-and-search: Initialize clears the last search's nodes and flags, reserved
        /// destinations and footprint are set for the unit, then Path(obj, target) runs. The return
        /// value is CanGetInAttackRangeOfTarget, and the path is handed out even when it is false.
        /// </summary>
        public bool ReachablePath(RTSBattleObject battleObj, RTSBattleObject target, out GridPath reachablePath) {
            reachablePath = null;
            if (battleObj == null) {
                BFDebug.Assert("obj != null");
                return false;
            }

            if (target == null) {
                BFDebug.Assert("target != null");
                return false;
            }

            Initialize();
            UseReservedDestinationCells(battleObj);
            SetFootprint(battleObj);

            reachablePath = Path(battleObj, target);
            return CanGetInAttackRangeOfTarget;
        }

        /// <summary>
        /// Returns the path only when the unit can get in attack range; otherwise null even if a
        /// partial path was built.
        /// </summary>
        public GridPath ReachablePath(RTSBattleObject battleObj, RTSBattleObject target) {
            if (ReachablePath(battleObj, target, out GridPath reachablePath)) {
                return reachablePath;
            }

            return null;
        }

        /// <summary>
        /// Random walk over the pathable cells: the walk goes straight until it faces a closed cell
        /// or a random draw falls below turnChance, then it picks a random open neighbour as the
        /// new direction. Cells are not closed as they are walked, so the walk may cross itself.
        /// </summary>
        private GridPath GenerateRandomPath(int distance, FixedPointNumber turnChance, Vec2i16 min, Vec2i16 max) {
            if (mPathedObject != null && !ValidatePathedObjectStartPosition()) {
                CanGetInAttackRangeOfTarget = false;
                return null;
            }

            BuildIsPathableCells();
            // The box mask is built only when both bounds are real values; it is intersected with
            // the pathable set before the closed list is derived, so cells outside the box count
            // as walls.
            if (min.x != short.MinValue && max.x != short.MaxValue) {
                BitSet boxMask = new BitSet(mIsPathableCells.Length, false, true);
                boxMask.Clear();
                foreach (GridCellPosition pos in Grid.ProtoMap.Cells(min, max - min)) {
                    boxMask[pos.Index] = true;
                }

                mIsPathableCells.And(boxMask);
            }

            BuildInitialClosedList();

            GridPath path = new GridPath(this);
            path.Clear();

            int prevDir = -1;
            int nodeIndex = mStartNodeIndex;
            int nodeDistance = distance;
            int[] neighbors = mGenerateRandomPathNeighbors;
            // Turns and steps each use one iteration, so distance 10 allows 20 iterations; with
            // frequent turns the walk can end before covering all 10 cells.
            int loopCount = distance * 2;
            while (nodeDistance > 0 && loopCount-- > 0) {
                if (nodeIndex < 0 || nodeIndex >= mNodes.Length) {
                    break;
                }

                // If we are facing into a wall, turn.
                GetNeighbors(mNodes[nodeIndex].Cell, out neighbors[0], out neighbors[1], out neighbors[2], out neighbors[3], out neighbors[4], out neighbors[5], out neighbors[6], out neighbors[7]);
                FixedPointNumber rand = mGrid.Simulation.Rand.FixedPointNumber();
                // A turn happens on the first iteration, when the cell ahead is closed, or when
                // the draw is below turnChance. A direction leading off the map has index -1,
                // which is not treated as a wall; the step then sets nodeIndex to -1 and the next
                // iteration ends the walk without a final waypoint.
                if (prevDir == -1 || (neighbors[prevDir] >= 0 && neighbors[prevDir] < mClosedCells.Length && mClosedCells[neighbors[prevDir]] == true) || rand < turnChance) {
                    int choices = 0;
                    for (int i = 0; i < 8; i++) {
                        if (neighbors[i] < 0 || neighbors[i] >= mClosedCells.Length) {
                            continue;
                        }

                        if (mClosedCells[neighbors[i]] == false) {
                            choices++;
                        }
                    }

                    // No open neighbour at all means the walker is boxed in, and the whole walk
                    // returns null.
                    if (choices == 0) {
                        return null;
                    }

                    // prevDir is set to the neighbor slot of the randChoice-th open neighbor.
                    int randChoice = mGrid.Simulation.Rand.Int() % choices;
                    int randCounter = 0;
                    for (int i = 0; i < 8; i++) {
                        if (neighbors[i] < 0 || neighbors[i] >= mClosedCells.Length) {
                            continue;
                        }

                        if (mClosedCells[neighbors[i]] == false) {
                            if (randCounter == randChoice) {
                                prevDir = i;
                                break;
                            } else {
                                randCounter++;
                            }
                        }
                    }
                    // The turn does not move the walker; the current cell is recorded as a corner
                    // in both the smoothed and raw waypoint lists.
                    GridCellPosition newNodeCell = mNodes[nodeIndex].Cell;
                    path.AddWaypoint(newNodeCell);
                    path.AddRawWaypoint(newNodeCell);
                } else {
                    // continue in the previous direction
                    nodeIndex = neighbors[prevDir];
                    nodeDistance -= 1;
                }
            }

            // The walker's last cell closes the path when it is still on the map.
            if (nodeIndex >= 0 && nodeIndex < mNodes.Length) {
                GridCellPosition newNodeCell = mNodes[nodeIndex].Cell;
                path.AddWaypoint(newNodeCell);
                path.AddRawWaypoint(newNodeCell);
            }

            return path;
        }

        /// <summary>
        /// Runs one A* search with the state set up by the calling entry point and returns null
        /// when the start is not area-pathable, when an in-range search has no work cells, or when
        /// no node was reached.
        /// </summary>
        private GridPath GeneratePath() {
            if (mPathedObject != null && !ValidatePathedObjectStartPosition()) {
                CanGetInAttackRangeOfTarget = false;
                return null;
            }

            if (mPathedObject != null && mFindInRangeNode && mWorkTargetCells.IsAllClear) {
                NoFreeSpaceAroundTarget = true;
                return null;
            }

            // Example: 0.5 seconds per cell and a 2-cell footprint give a reserved-cell cost of
            // 0.5 without reserved cells, or 0.5 * 2 * 60 = 60 with them, and a high-density cost
            // of 1.
            mReservedDestinationExtraCost = mPathedObjectTimeToMoveOneCell;
            mHighDensityCellExtraCost = mPathedObjectTimeToMoveOneCell * mFootprint.x;
            if (mReservedDestinationCells != null) {
                if (mFootprint.x > 1) {
                    mReservedDestinationExtraCost *= mFootprint.x;
                }

                mReservedDestinationExtraCost *= FixedPointNumber.Sixty;
            }

            mClosestClosedNodeIndex = -1;
            GridPath path = null;
            // The search needs a start cell on the map and at least one target cell.
            // BuildInitialClosedList must follow BuildIsPathableCells, because it closes every
            // cell that set leaves out.
            if (mStartNodeIndex != -1 && mTargetCells.Cardinality > 0) {
                InitializeOpenList();
                BuildIsPathableCells();
                BuildInitialClosedList();
                ProcessOpenList();
                path = CreatePathToTarget();
            }

            return path;
        }

        /// <summary>
        /// Converts coords to a cell index and reports whether that cell lies in the unit's
        /// pathable area; a negative index asserts and fails.
        /// </summary>
        private bool ValidatePosition(Vec2i16 coords) {
            int startCellIndex = Grid.ProtoMap.ConvertGridCoordsToGridIndex(coords);
            if (startCellIndex < 0) {
                BFDebug.Assert("Object {0} has an invalid end path index in its MapCellIndices: {1} on {2}", mPathedObject, startCellIndex, Grid.ProtoMap);
                return false;
            }

            if (IsNotPathableForStart(startCellIndex, out string reasonStr)) {
                Grid.ProtoMap.ConvertGridIndexToGridCoords(startCellIndex, out Vec2i16 invalidCellPos);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks the cell the search will start from: the object's first map cell, or the override
        /// cell when StartPositionOverride is positive. Only area pathability is tested, not
        /// obstructions.
        /// </summary>
        private bool ValidatePathedObjectStartPosition() {
            int startCellIndex = mPathedObject.MapCellIndices[0];
            var simPos = mPathedObject.Position.ToVec2i16();
            if (StartPositionOverride.IsPositive) {
                simPos = StartPositionOverride.ToVec2i16();
                startCellIndex = mGrid.ProtoMap.ConvertGridCoordsToGridIndex(simPos);
            }

            if (startCellIndex < 0) {
                BFDebug.Assert("Object {0} has an invalid index in its MapCellIndices: {1} on {2}", mPathedObject, startCellIndex, Grid.ProtoMap);
                return false;
            }

            if (IsNotPathableForStart(startCellIndex, out string reasonStr)) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Fails only for a cell outside the unit's pathable area and names that reason in
        /// reasonStr.
        /// </summary>
        private bool IsNotPathableForStart(int cellIndex, out string reasonStr) {
            reasonStr = null;
            if (!IsPathableArea(cellIndex)) {
                reasonStr = "incompatible area";
                return true;
            }

            return false;
        }
        #endregion // Pather

        #region // Initialize Methods

        #region // Initialize Engine Methods
        /// <summary>
        /// Resets the reservation data and, when present, the dynamic obstruction cost data at the
        /// start of a game.
        /// </summary>
        public void InitializeForNewGame() {
            mDynamicObstructionCosts?.InitializeForNewGame();
            mReservedDestinations.InitializeForNewGame();
        }

        /// <summary>
        /// Resets per-search state and must run between searches, since node costs, the closed set
        /// and the result flags otherwise carry over. It does not reset mConsumeTargetPosition,
        /// mFindInRangeNode, IgnoreReservedDestinations, ForceIncludeDynamicObstructions or
        /// SupportDiagonalMovement.
        /// </summary>
        public void Initialize() {
            // Clearing only the nodes marked open or closed avoids walking the whole node array
            // after each search.
            foreach (int nodeIndex in mOpenCells.SetBitIndices) {
                mNodes[nodeIndex].Clear();
            }

            foreach (int nodeIndex in mClosedCells.SetBitIndices) {
                mNodes[nodeIndex].Clear();
            }
            mHeap.Clear();

            mStartNodeIndex = -1;
            mOpenCells.Clear();
            mClosedCells.Clear();

            mMinRangeMask.Clear();
            mClosedCellsFromProcessing.Clear();

            mIgnoreObstructions = false;
            mExcludeDynamicObstructions = false;
            mReservedDestinationCells = null;
            mReservedDestinationCellCongestion = null;
            mPathableCells.Clear();
            mPathableCellsWithDynamicObstructions.Clear();
            IgnoreActivePaths = false;
            StartPositionOverride = FVector2.NegativeOne;

            mPathedObjectTimeToMoveOneCell = FixedPointNumber.Zero;
            mReservedDestinationExtraCost = FixedPointNumber.Zero;
            mHighDensityCellExtraCost = FixedPointNumber.Zero;

            SetFootprint(null);

            mTargetCells.Clear();
            mWorkTargetCells.Clear();
            mTargetCellPosStartIndex = 0;
            mTargetCellPosLastBestIndex = -1;
            mTargetCellPos.Clear();

            mSpawnsInsideDefenseBuildingHack = false;

            CanGetInAttackRangeOfTarget = false;
            InRangeOfSharedObstructionTargetOverride = false;
            ObstructionTargetOverrideId = SharedObstructionTargetOverrideId = -1;
            NoFreeSpaceAroundTarget = false;
            RanOutOfOpenCellsBeforeFinishingPath = false;

            mPathedUnit = null;
            mPathedUnitActionObstruction = null;
            mPathedUnitFindInRangeNode = false;
        }
        #endregion // Initialize Engine Methods

        #region // The Initialize
        /// <summary>
        /// Turns a world position into the start cell index. With an override whose y is above
        /// pos.y the cell is rounded up: an override of (5.2, 7.6) over a position with y 3.4 gives
        /// cell (6, 8); otherwise the default conversion is used.
        /// </summary>
        private void SetStartPosition(FVector2 pos) {
            bool adjustingForXDirectionMovement = false;
            if (StartPositionOverride.IsPositive) {
                adjustingForXDirectionMovement = StartPositionOverride.y > pos.y;
                pos = StartPositionOverride;
            }

            Vec2i16 position = adjustingForXDirectionMovement ? pos.ToVec2i16Ceiling() : pos.ToVec2i16();
            int index = mGrid.ProtoMap.ConvertGridCoordsToGridIndex(position);

            // A cell off the map leaves the start at -1, which makes GeneratePath skip the search.
            if (index < 0 || index >= mGrid.ProtoMap.CellCountTotal) {
                index = -1;
            }

            mStartNodeIndex = index;
        }

        /// <summary>
        /// Stores the object and, for battle and builder objects, rebuilds the pathable and
        /// obstruction sets for it. A battle unit also becomes mPathedUnit with a clone of its
        /// action shape for range probes; passing null clears only mPathedObject.
        /// </summary>
        private void SetPathedObject(RTSSimObject obj) {
            mPathedObject = obj;
            if (obj == null) {
                return;
            }

            RTSBattleObject battleObj = obj as RTSBattleObject;
            RTSBuilderObject builderObj = obj as RTSBuilderObject;

            if (battleObj != null) {
                mPathedUnit = battleObj;
                mPathedUnitActionObstruction = battleObj.ActionObstruction.Clone();
                InitializeForNewPathedObject(battleObj);
            } else if (builderObj != null) {
                InitializeForNewPathedObject(builderObj);
            }
        }

        /// <summary>
        /// Takes the per-cell time from the request and builds the pathable sets from its proto
        /// unit with Team.None, so the defender variant of the obstruction queries is never used; a
        /// null request only clears the field.
        /// </summary>
        private void SetPathRequest(GridPathRequest request) {
            mPathRequest = request;
            if (mPathRequest == null) {
                return;
            }

            mPathedObjectTimeToMoveOneCell = mPathRequest.SecondsPerCellMove;
            InitializeForNewUnit(Team.None, request.mProtoUnit, request.mProtoUnit == null ? null : request.mProtoUnit.BehaviorId.Proto as ProtoUnitBehavior);
        }

        private void SetTargetShapeObstruction(Shape shape) {
            mTargetActionObstruction = shape;
        }

        private void SetTargetObstruction(RTSSimObject obj) {
            if (obj != null) {
                mTargetActionObstruction = obj.ActionObstruction;
            } else {
                mTargetActionObstruction = null;
            }
        }

        /// <summary>
        /// Builder objects need no active-path or range setup, only the unit-level pathable and
        /// obstruction sets.
        /// </summary>
        private void InitializeForNewPathedObject(RTSBuilderObject obj) {
            InitializeForNewUnit(obj.Team, obj.ProtoUnit, obj.UnitBehavior);
        }

        /// <summary>
        /// Order matters: the active-path cells are built first, the defence spawn flag must be set
        /// before InitializeForNewUnit reads it, and dynamic obstruction costs are set up last,
        /// once mExcludeDynamicObstructions holds its final value.
        /// </summary>
        private void InitializeForNewPathedObject(RTSBattleObject obj) {
            InitializeCellsInActivePaths(obj.AssignedUnitGroup);
            if (obj.AIState == RTSBattleObject.AIStateType.SummonPause && obj.Team == Team.Defender && obj.UnitBehavior.SpawnsInsideDefenseBuilding) {
                mSpawnsInsideDefenseBuildingHack = true;
            }

            // Reads mTargetActionObstruction, so the target shape must be set before this runs or
            // the in-range post-processing stays off.
            mPathedUnitFindInRangeNode = obj != null && mTargetActionObstruction != null && mFindInRangeNode;
            InitializeForNewUnit(obj.Team, obj.ProtoUnit, obj.UnitBehavior);
            if (!mGeneratingRandomPath && mDynamicObstructionCosts != null && mExcludeDynamicObstructions && !mSpawnsInsideDefenseBuildingHack) {
                mDynamicObstructionCosts.InitializeForNewUnit(obj);
            }
        }

        /// <summary>
        /// Rebuilds the union of cells used by registered paths and counts per cell how many paths
        /// use it; two paths sharing a cell give that cell a count of 2. With a unit group, only
        /// paths of its members are counted.
        /// </summary>
        private void InitializeCellsInActivePaths(RTSUnitGroup unitGroup = null) {
            mCellsInActivePaths.Clear();
            Array.Clear(mCellsInActivePathsHeatmap, 0, mCellsInActivePathsHeatmap.Length);

            if (IgnoreActivePaths) {
                return;
            }

            //  Setup mCellsInActivePaths with the cells that are used by active paths and calculate heat map.
            foreach (var pair in mActivePathsMap) {
                int key = pair.Key;
                if (unitGroup != null && !unitGroup.Contains(key)) {
                    continue;
                }

                BitSet pathCells = pair.Value.UsedCells;
                mCellsInActivePaths.Or(pathCells);

                foreach (int setBitIdx in pathCells.SetBitIndices) {
                    mCellsInActivePathsHeatmap[setBitIdx]++;
                }
            }
        }

        /// <summary>
        /// Builds the per-unit search inputs: per-cell time, obstruction handling and both pathable
        /// sets. Later settings win: ForceIncludeDynamicObstructions overrides the unit's wall
        /// attack ability, and the defence spawn case overrides both.
        /// </summary>
        private void InitializeForNewUnit(Team unitTeam, ProtoUnit unit, ProtoUnitBehavior unitBehavior) {
            mPathableCells.Clear();
            mPathableCellsWithDynamicObstructions.Clear();
            if (unit != null) {
                mPathedObjectTimeToMoveOneCell = unit.SecondsPerCellMove;
            }

            // A zero time would zero the heuristic and every step cost, so it is raised to one.
            if (mPathedObjectTimeToMoveOneCell == FixedPointNumber.Zero) {
                mPathedObjectTimeToMoveOneCell = FixedPointNumber.One;
            }

            mIgnoreObstructions = unitBehavior != null && unitBehavior.IgnoresObstructions;
            mExcludeDynamicObstructions = unit != null && unit.CanAttackWalls(unitTeam);
            if (ForceIncludeDynamicObstructions) {
                mExcludeDynamicObstructions = false;
            }

            if (mSpawnsInsideDefenseBuildingHack) {
                mExcludeDynamicObstructions = true;
            }

            bool forDefender = unitTeam == Team.Defender;
            InitializeObstructions(forDefender);

            // Without a behaviour both pathable sets stay empty, so start validation then fails
            // and no path is found.
            if (unitBehavior == null) {
                return;
            }

            // In the builder simulation the behaviour fills the pathable cells directly and the
            // exclusion flag is turned off; mObstructedCells has already been built with the
            // earlier flag value.
            if (Grid.Simulation is RTSBuilderSim) {
                unitBehavior.PopulatePathableCells(mPathableCells, Grid.Simulation);
                if (mExcludeDynamicObstructions) {
                    mExcludeDynamicObstructions = false;
                }
            }
            else {
                Vec2i16 footprint = Vec2i16.One;
                if (unit != null) {
                    footprint = unit.Footprint;
                }

                // Both sets come from the same pathable-area query for the unit's footprint; only
                // the first follows mExcludeDynamicObstructions, the second always includes
                // dynamic obstructions.
                MapGridObstructionsQuery.ForPathableAreas(mPathableCells, unitBehavior.PathableAreas, footprint.x, mExcludeDynamicObstructions, true, forDefender).Execute(Grid.Simulation);
                MapGridObstructionsQuery.ForPathableAreas(mPathableCellsWithDynamicObstructions, unitBehavior.PathableAreas, footprint.x, false, true, forDefender).Execute(Grid.Simulation);
            }
        }


        /// <summary>
        /// Sets the end cells for an object target in one of three ways: a moving unit's footprint
        /// box with work cells, a point or circle obstruction's footprint box without work cells,
        /// or a rectangle obstruction with work cells. Any other shape asserts and leaves the
        /// target cells empty.
        /// </summary>
        private void InitializeTargetCells(RTSSimObject target) {
            if (target.ProtoUnit != null && target.ProtoUnit.MoveSpeed.IsNotZero) {
                Vec2i16 targetFootprint = target.Proto.Footprint;
                Vec2i16 lowerLeft = target.Position.ToVec2i16();
                Vec2i16 upperRight = lowerLeft + targetFootprint;
                InitializeTargetCellsRange(lowerLeft, upperRight);
                InitializeWorkTargetCells(lowerLeft, targetFootprint, target.Proto.ActionFootprint, target.ProtoBuilding != null);
            } else if (target.Obstruction.Kind == ShapeKind.Point || target.Obstruction.Kind == ShapeKind.Circle) {
                Vec2i16 lowerLeft = target.Position.ToVec2i16();
                Vec2i16 upperRight = lowerLeft + target.Proto.Footprint;
                InitializeTargetCellsRange(lowerLeft, upperRight);
            } else {
                Shape targetObs = target.Obstruction;
                if (targetObs.Kind != ShapeKind.Rectangle) {
                    //  I want to see if this ever happens.
                    BFDebug.Assert("targetObs.Kind == ShapeKind.Rectangle: {0}", targetObs.Kind);
                    return;
                }

                InitializeTargetCells((Rectangle)targetObs);
                InitializeWorkTargetCells(target.Position.ToVec2i16(), target.Proto.Footprint, target.Proto.ActionFootprint, target.ProtoBuilding != null);
            }

            var targetBattleObj = target as RTSBattleObject;
            if (targetBattleObj != null && targetBattleObj.IsBuilding && targetBattleObj.NumberOfTargeters > 0) {
                // Spreads attackers over a building: with 12 target cells and 5 targeters the
                // heuristic starts at entry 2 and ignores the first two cells.
                mTargetCellPosStartIndex = mTargetCellPos.Count % targetBattleObj.NumberOfTargeters;
            }
        }

        /// <summary>
        /// The rectangle's corners are converted to cells and passed on as the target box.
        /// </summary>
        private void InitializeTargetCells(Rectangle targetObs) {
            Vec2i16 lowerLeft = targetObs.LowerLeft.ToVec2i16();
            Vec2i16 upperRight = targetObs.UpperRight.ToVec2i16();
            InitializeTargetCellsRange(lowerLeft, upperRight);
        }

        /// <summary>
        /// Adds the target box, or the ring just outside it, to both the target bit set and the
        /// heuristic list.
        /// </summary>
        private void InitializeTargetCellsRange(Vec2i16 lowerLeft, Vec2i16 upperRight) {
            // If we are just trying to path on top of a point, just
            // consume the actual position.
            if (mConsumeTargetPosition) {
                // The box size is the corner difference minus one, falling back to One when that
                // is not above zero, so a point target still yields its own cell.
                Vec2i16 footprint = upperRight - lowerLeft - Vec2i16.One;
                if (footprint <= Vec2i16.Zero) {
                    footprint = Vec2i16.One;
                }

                foreach (GridCellPosition cellPos in mGrid.ProtoMap.Cells(lowerLeft, footprint)) {
                    mTargetCells[cellPos.Index] = true;
                    mTargetCellPos.Add(cellPos);
                }
            } else {
                // Some stuff needs some wiggling room around the target.
                Vec2i16 lowerLeft2 = lowerLeft - Vec2i16.One;
                Vec2i16 upperRight2 = upperRight;
                foreach (GridCellPosition cellPos in mGrid.ProtoMap.CellsInBox(lowerLeft2, upperRight2)) {
                    // Skip over cells that are inside of the target area.
                    if (cellPos.Coords > lowerLeft2 && cellPos.Coords < upperRight2) {
                        continue;
                    }

                    mTargetCells[cellPos.Index] = true;
                    mTargetCellPos.Add(cellPos);
                }
            }
        }

        /// <summary>
        /// Finds the cells from which the pathed battle unit's current ability reaches the target,
        /// given the ability's min and max range and the unit's footprint. Non-battle objects get
        /// no work cells, which then fails the in-range test in GeneratePath.
        /// </summary>
        private void InitializeWorkTargetCells(Vec2i16 targetPos, Vec2i16 targetFootprint, Vec2i16 targetActionFootprint, bool isBuilding) {
            RTSBattleObject unit = mPathedObject as RTSBattleObject;
            if (unit == null) {
                return;
            }

            RTSAbility ability = unit.CurrentAbilityUsageOrFirstNonPassiveAbility;
            if (ability == null) {
                BFDebug.Assert("{0} has invalid ability usage data", unit);
                return;
            }

            FixedPointNumber minRange = ability.MinRange;
            FixedPointNumber maxRange = ability.MaxRange;

            mGrid.PopulateWorkableCells(mWorkTargetCells, targetPos, targetFootprint, targetActionFootprint, unit.ProtoUnit.Footprint.x, minRange, maxRange, true);

            // Work cells are limited to cells pathable with dynamic obstructions included, so a
            // unit never plans to stand on one.
            mWorkTargetCells.And(mPathableCellsWithDynamicObstructions);

            // If we have any invalid cells, remove them from the work target set.
            if (mReservedDestinationCells != null && mReservedDestinationCells.Cardinality > 0) {
                mWorkTargetCells.AndNot(mReservedDestinationCells);
                ClearWorkTargetCellsWithNotEnoughClearance(unit);
            }

            // Unless the target position is consumed, the heuristic list is rebuilt from the work
            // cells, so the search is steered toward where the unit can act rather than toward the
            // target's outline.
            bool shouldPopulateTargetCellPositions = !mConsumeTargetPosition;
            if (shouldPopulateTargetCellPositions) {
                mTargetCellPos.Clear();
            }

            int workTargetIndex = 0;
            while ((workTargetIndex = mWorkTargetCells.NextSetBitIndex(workTargetIndex)) >= 0) {
                GridCellPosition node = mNodes[workTargetIndex].Cell;

                // A cell that fails the range check at its own position leaves the work set, but
                // it is still added to the heuristic list.
                if (RangeCheckWorkableNode(node).Result != ShapeRangeResult.InRange) {
                    mWorkTargetCells[workTargetIndex] = false;
                }

                if (shouldPopulateTargetCellPositions) {
                    mTargetCellPos.Add(node);
                }

                workTargetIndex++;
            }

            // A building's own footprint is made unpathable so no path runs through it.
            if (isBuilding) {
                foreach (GridCellPosition cellPos in Grid.ProtoMap.Cells(targetPos, targetFootprint)) {
                    mPathableCells[cellPos.Index] = false;
                }
            }
        }

        /// <summary>
        /// Only units wider than one cell need this; each work cell is tested in
        /// ClearWorkTargetCellIfNotEnoughClearance.
        /// </summary>
        private void ClearWorkTargetCellsWithNotEnoughClearance(RTSBattleObject battleObj) {
            Vec2i16 footprint = battleObj.Proto.Footprint;
            if (footprint.x <= 1) {
                return;
            }

            ProtoMap map = Grid.ProtoMap;

            for (int cellIndex = 0; cellIndex < mWorkTargetCells.Length; cellIndex++) {
                cellIndex = mWorkTargetCells.NextSetBitIndex(cellIndex);
                if (cellIndex == -1) {
                    break;
                }

                map.ConvertGridIndexToGridCoords(cellIndex, out Vec2i16 startPos);
                ClearWorkTargetCellIfNotEnoughClearance(map, cellIndex, startPos, footprint);
            }
        }

        /// <summary>
        /// Grows a square from the cell, 2x2 up to the unit's footprint, and drops the cell as soon
        /// as one square holds a reserved cell. With footprint 3 the 2x2 block is checked, then the
        /// 3x3 block.
        /// </summary>
        private void ClearWorkTargetCellIfNotEnoughClearance(ProtoMap map, int startCellIndex, Vec2i16 startPos, Vec2i16 unitFootprint) {
            for (int clearanceCheckIncludingAlsoNeededCell = 2; clearanceCheckIncludingAlsoNeededCell <= unitFootprint.x; clearanceCheckIncludingAlsoNeededCell++) {
                Vec2i16 checkRange = new Vec2i16(clearanceCheckIncludingAlsoNeededCell, clearanceCheckIncludingAlsoNeededCell);

                bool hasInvalidCellInCheckRange = false;
                foreach (GridCellPosition checkPos in map.Cells(startPos, checkRange)) {
                    if (!mReservedDestinationCells[checkPos.Index]) {
                        continue;
                    }

                    hasInvalidCellInCheckRange = true;
                    break;
                }

                // If there is an invalid cell in our check range, it's not a valid cell for us to
                // settle on, so we stop trying.
                if (hasInvalidCellInCheckRange) {
                    mWorkTargetCells[startCellIndex] = false;
                    break;
                }
            }
        }

        /// <summary>
        /// Picks the waypoint of existingPath nearest to the pathed object by squared centre
        /// distance, taking only waypoints with a straight line of sight from the object's cell.
        /// That waypoint becomes a 1x1 target; ties keep the earlier waypoint.
        /// </summary>
        private bool InitializeTargetCellsForPathToExistingPath(GridPath existingPath, out int existingPathWaypointStartIndex) {
            existingPathWaypointStartIndex = -1;

            List<GridPath.Waypoint> waypoints = existingPath.RawPathWaypoints;
            int startIndex = waypoints.Count - 1;
            Vec2i16 simPos = mPathedObject.Position.ToVec2i16();

            Shape obs = mPathedObject.Obstruction;
            int closestWaypointIndex = -1;
            FixedPointNumber closestDistance = FixedPointNumber.MaxValue;
            for (int i = 0; i <= startIndex; i++) {
                GridPath.Waypoint waypoint = waypoints[i];
                mPathSharingScratchShape.UpdatePosition(waypoint.Position);

                FixedPointNumber sqrDist = ShapeDistance.SqrDistanceCenterToCenter(obs, mPathSharingScratchShape);
                // The cheap distance test runs first so the line-of-sight walk is done only for
                // waypoints that would be closer.
                if (sqrDist >= closestDistance) {
                    continue;
                }

                bool hasLineOfSight = HasLineOfSight(simPos, waypoint.Position.ToVec2i16());
                if (!hasLineOfSight) {
                    continue;
                }

                closestWaypointIndex = i;
                closestDistance = sqrDist;
            }

            if (closestWaypointIndex != -1) {
                GridPath.Waypoint waypoint = waypoints[closestWaypointIndex];
                mTargetPosObstruction.UpdatePosition(waypoint.Position);

                InitializeTargetCells(mTargetPosObstruction);
                SetTargetShapeObstruction(mTargetPosObstruction);
            }

            existingPathWaypointStartIndex = closestWaypointIndex;
            return closestWaypointIndex != -1;
        }

        /// <summary>
        /// Moves the start to a waypoint of existingPath. Example: 20 raw waypoints with a sharing
        /// offset of 5 start at waypoint 15, and with existingPathWaypointStartIndex 4 the caller
        /// reuses 11 waypoints; with a start index of 17 the start is waypoint 17 and the reuse
        /// count is 0.
        /// </summary>
        private bool InitializeStartCellFromExistingPath(GridPath existingPath, int existingPathWaypointStartIndex, out int waypointsToReuseCount) {
            waypointsToReuseCount = -1;

            if (!existingPath.ShouldTryToShare(mFootprint)) {
                BFDebug.Assert("Trying to use an existing path but ShouldTryToShare returned false. {0}, {1}", mPathedObject, mFootprint);
                return false;
            }

            List<GridPath.Waypoint> waypoints = existingPath.RawPathWaypoints;
            int startOffset = existingPath.RawNodeOffsetForSharingStart(mFootprint);
            int nodeIndex = waypoints.Count - startOffset;

            if (existingPathWaypointStartIndex > nodeIndex) {
                nodeIndex = existingPathWaypointStartIndex;
                startOffset = -1;
            } else if (waypoints.Count < startOffset) {
                BFDebug.Assert("waypoints.Count >= startOffset: {0} >= {1} with {2}", waypoints.Count, startOffset, mPathedObject);
                return false;
            }

            waypointsToReuseCount = nodeIndex - existingPathWaypointStartIndex;
            GridPath.Waypoint waypoint = waypoints[nodeIndex];

            SetStartPosition(waypoint.Position);

            return true;
        }

        /// <summary>
        /// Marks cells blocked by obstructions, leaving dynamic obstructions out when the unit may
        /// cross them and using the defender variant for defenders.
        /// </summary>
        private void InitializeObstructions(bool forDefender) {
            MapGridObstructionsQuery.ForObstructions(mObstructedCells, mExcludeDynamicObstructions, true, forDefender).Execute(mGrid);
        }

        /// <summary>
        /// The start node gets no parent, zero G and the heuristic estimate to the nearest target
        /// cell.
        /// </summary>
        private void InitializeOpenList() {
            // compute first node
            mNodes[mStartNodeIndex].PostprocessForVisit(-1, FixedPointNumber.Zero, CalculateHeuristicDiagonalInTime(mNodes[mStartNodeIndex].Cell), null);

            // add first node to open list
            AddToOpenList(mStartNodeIndex);
        }

        #endregion // The Initialize
        #endregion

        /// <summary>
        /// Turns on reserved-destination costs for a unit, taking its team's reserved cells and
        /// congestion values; skipped when the unit opts out or IgnoreReservedDestinations is set.
        /// </summary>
        public void UseReservedDestinationCells(RTSBattleObject unit) {
            if (!unit.UseReservedDestinations || IgnoreReservedDestinations) {
                return;
            }

            mReservedDestinationCells = mReservedDestinations.GetCells(unit.Team);
            mReservedDestinationCellCongestion = mReservedDestinations.GetCellCongestion(unit.Team);
        }

        private bool IsReservedDesintationCell(int cellIndex) {
            return mReservedDestinationCells != null && mReservedDestinationCells[cellIndex];
        }

        /// <summary>
        /// Congestion reads as zero when no congestion data was taken or reservations are ignored.
        /// </summary>
        private int ReservedDestinationCellCongestion(int cellIndex) {
            if (mReservedDestinationCellCongestion == null || IgnoreReservedDestinations) {
                return 0;
            }

            return mReservedDestinationCellCongestion[cellIndex];
        }

        /// <summary>
        /// Returns the lowest octile estimate from the cell to any target cell from
        /// mTargetCellPosStartIndex on, and records which entry gave it. With no entries in that
        /// range the estimate stays int.MaxValue and the recorded index is -1.
        /// </summary>
        private FixedPointNumber CalculateHeuristicDiagonal(GridCellPosition cell) {
            Vec2i16 cellPos = cell.Coords;
            int h = int.MaxValue;
            int hIndex = -1;

            CalculateHeuristicDiagonal_AlwaysUseStartIndex(cellPos, ref h, ref hIndex);
            mTargetCellPosLastBestIndex = hIndex;

            FixedPointNumber hFP = (FixedPointNumber)h;
            return hFP;
        }

        private void CalculateHeuristicDiagonal_AlwaysUseStartIndex(Vec2i16 cellPos, ref int h, ref int hIndex) {
            for (int i = mTargetCellPosStartIndex; i < mTargetCellPos.Count; i++) {
                Vec2i16 targetCellPos = mTargetCellPos[i].Coords;
                int newH = CalculateCellH(cellPos, targetCellPos);

                if (newH < h) {
                    h = newH;
                    hIndex = i;
                }
            }
        }

        private void CalculateHeuristicDiagonal_AlwaysUseFirstBestIndex(Vec2i16 cellPos, ref int h, ref int hIndex) {
            bool bestForced = mTargetCellPosStartIndex >= 0;
            int startType = bestForced ? mTargetCellPosLastBestIndex : mTargetCellPosStartIndex;

            for (int i = startType; i < mTargetCellPos.Count && !bestForced; i++) {
                Vec2i16 targetCellPos = mTargetCellPos[i].Coords;
                int newH = CalculateCellH(cellPos, targetCellPos);

                if (newH < h) {
                    h = newH;
                    hIndex = i;
                }
            }
        }

        /// <summary>
        /// Octile distance in tenths of a cell: diagonal moves cost 14 and straight moves 10.
        /// Example: from (2, 3) to (7, 5) the difference is (5, 2), giving 14 * 2 + 10 * 3 = 58.
        /// </summary>
        private static int CalculateCellH(Vec2i16 cellPos, Vec2i16 targetCellPos) {
            Vec2i16 d = cellPos - targetCellPos;
            //Need to get euclidean distance in lieu of rectilinear distance

            d = d.Abs();
            int newH = (d.x > d.y) ? (14 * d.y + 10 * (d.x - d.y)) : (14 * d.x + 10 * (d.y - d.x));

            return newH;
        }

        /// <summary>
        /// Turns the estimate into time; an estimate of 58 at 0.5 seconds per cell gives 29.
        /// </summary>
        private FixedPointNumber CalculateHeuristicDiagonalInTime(GridCellPosition cell) {
            FixedPointNumber dist = CalculateHeuristicDiagonal(cell);
            FixedPointNumber h = dist * mPathedObjectTimeToMoveOneCell;
            return h;
        }

        /// <summary>
        /// Dynamic obstruction costs count only when the unit is allowed to cross those
        /// obstructions and the grid has a cost manager; otherwise they are zero.
        /// </summary>
        private FixedPointNumber CalculateHeuristicObstructionBattleCost(GridCellPosition cell) {
            if (mDynamicObstructionCosts == null || !mExcludeDynamicObstructions) {
                return FixedPointNumber.Zero;
            }

            FixedPointNumber cost = mDynamicObstructionCosts.GetObstructionCost(cell);
            return cost;
        }

        /// <summary>
        /// Cost added to G for entering a cell: the reserved-destination cost when the cell is
        /// reserved, plus any dynamic obstruction cost.
        /// </summary>
        private FixedPointNumber CalculateExtraCost(GridCellPosition cell) {
            FixedPointNumber extraCost = FixedPointNumber.Zero;
            if (IsReservedDesintationCell(cell.Index)) {
                extraCost += mReservedDestinationExtraCost * 1;
            }

            extraCost += CalculateHeuristicObstructionBattleCost(cell);
            return extraCost;
        }

        /// <summary>
        /// Builds the GridPath from the node the search reached. A start that is already the end
        /// gives a one-cell path. Otherwise PostprocessNodes may pull the goal back to an in-range
        /// cell, smoothing rewires parents, and the parent chain from goal to start is reversed.
        /// </summary>
        private GridPath CreatePathToTarget() {
            if (mClosestClosedNodeIndex == -1) {
                return null;
            }

            GridPath path = new GridPath(this);
            // When the path tracks closed cells, it gets every cell this search expanded.
            if (path.TrackClosedCells) {
                path.ClosedCells.Or(mClosedCellsFromProcessing);
            }

            RTSBattleObject battleObj = mPathedObject as RTSBattleObject;
            if (mStartNodeIndex == mClosestClosedNodeIndex) {
                GridCellPosition cell = mNodes[mClosestClosedNodeIndex].Cell;
                path.AddRawWaypoint(cell);
                path.AddWaypoint(cell);
                if (battleObj == null) {
                    CanGetInAttackRangeOfTarget = true;
                } else {
                    CanGetInAttackRangeOfTarget = RangeCheckWorkableNode(cell).Result == ShapeRangeResult.InRange;
                }
            } else {
                int goalNodeIndex = PostprocessNodes(mClosestClosedNodeIndex);

                SmoothPathFromGoalNode(goalNodeIndex, path);

                int cell = goalNodeIndex;
                while (cell != -1) {
                    path.AddWaypoint(mNodes[cell].Cell);
                    cell = mNodes[cell].ParentIndex;
                }

                // By default, the path goes from the target to the unit.  Make it go from unit to target instead.
                path.Reverse();
            }

            return path;
        }

        /// <summary>
        /// True when the cell is not among the cells the object occupies.
        /// </summary>
        private bool CellNotInUnitObstruction(RTSSimObject obj, int cellIndex) {
            foreach (int mapCellIndex in obj.MapCellIndices) {
                if (mapCellIndex == cellIndex) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Walks the parent chain above nodeIndex; ProcessOpenList uses it so that re-parenting
        /// cannot turn the chain into a loop.
        /// </summary>
        private bool IsAncestorNode(int ancestorIndex, int nodeIndex) {
            for (int i = mNodes[nodeIndex].ParentIndex; i != -1; i = mNodes[i].ParentIndex) {
                if (i == ancestorIndex) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Walks from the reached node back to the start, stamping StepsFromTarget (0 at the
        /// reached node) and NextStepNodeIndex (the neighbour one step nearer the target). With
        /// range checks on, each cell places the unit's shape there and tests range; the in-range
        /// flag only turns off, except when a dynamic obstruction resets it for melee units, so the
        /// last index recorded is the in-range cell nearest the start in the run ending at the
        /// target, and that cell becomes the goal.
        /// </summary>
        private int PostprocessNodes(int closestNodeIndex) {
            FixedPointNumber overrideObsRangeSqrdMin = FixedPointNumber.NegativeOne;
            FixedPointNumber overrideObsRangeSqrdMax = FixedPointNumber.NegativeOne;
            bool unitUsesMinRange = false;
            if (mPathedUnit != null) {
                RTSAbility pathedUnitAbility = mPathedUnit.CurrentAbilityUsageOrFirstNonPassiveAbility;
                if (pathedUnitAbility != null) {
                    unitUsesMinRange = pathedUnitAbility.MinRange.IsGreaterThanZero;
                }
            }

            short[] dynamicObstructionIdMap = mGrid.CellToDynamicObstructionIdMap;
            List<SimObjectDynamicObstructionData> dynamicObstructions = mGrid.DynamicObstructions;

            // Dynamic obstructions on the path matter only when the unit may cross them and the
            // grid has active ones; the defence spawn case skips this check.
            bool checkForDynamicObstructions = mExcludeDynamicObstructions && mGrid.HasActiveDynamicObstructions;
            if (mSpawnsInsideDefenseBuildingHack) {
                checkForDynamicObstructions = false;
            }

            int overrideObsTargetIdMin = -1;
            int overrideObsTargetIdMax = -1;
            bool overrideTargetStillInRange = true;
            bool isRangedAttacker = mPathedUnit != null && mPathedUnit.IsRangedAttacker;

            Shape overrideTargetObs = mPathedUnitFindInRangeNode ? mTargetActionObstruction : null;
            int overrideTargetId = -1;
            bool stillInRange = true;

            short stepsFromTarget = 0;
            short cameFromNodeIndex = -1;
            int refinedNodeIndex = closestNodeIndex;
            while (refinedNodeIndex != -1) {
                mNodes[refinedNodeIndex].StepsFromTarget = stepsFromTarget++;
                mNodes[refinedNodeIndex].NextStepNodeIndex = cameFromNodeIndex;
                cameFromNodeIndex = (short)refinedNodeIndex;

                // A path cell holding a dynamic obstruction switches the range target to that
                // obstruction's owner and resets the recorded indices, so cells before it on the
                // path are judged against the obstruction rather than the original target.
                if (checkForDynamicObstructions && dynamicObstructionIdMap[refinedNodeIndex] != -1 && mPathedUnitFindInRangeNode) {
                    short obstructionId = dynamicObstructionIdMap[refinedNodeIndex];
                    SimObjectDynamicObstructionData data = dynamicObstructions[obstructionId];
                    overrideTargetObs = data.Owner.ActionObstruction;
                    overrideTargetId = data.Owner.InstanceID;
                    overrideTargetStillInRange = true;
                    overrideObsTargetIdMin = overrideObsTargetIdMax = -1;
                    if (!isRangedAttacker) {
                        stillInRange = true;
                    }
                } else if (mPathedUnitFindInRangeNode) {
                    PrepareRangeCheckHere(mNodes[refinedNodeIndex].Cell);
                    PostprocessNodesUpdateRangeChecks(refinedNodeIndex, isRangedAttacker, unitUsesMinRange, ref stillInRange, ref overrideObsTargetIdMax, ref overrideObsTargetIdMin, ref overrideObsRangeSqrdMax, ref overrideObsRangeSqrdMin, ref overrideTargetStillInRange, overrideTargetObs);
                }

                refinedNodeIndex = mNodes[refinedNodeIndex].ParentIndex;
            }

            // When no obstruction was met and the ability has a minimum range, a cell that also
            // satisfies the minimum range replaces the max-range choice, if one was found.
            if (overrideTargetId != -1) {
                ObstructionTargetOverrideId = overrideTargetId;
            } else if (unitUsesMinRange && overrideObsTargetIdMin != -1) {
                overrideObsTargetIdMax = overrideObsTargetIdMin;
            }

            // No recorded in-range cell means the unit cannot reach attack range; the goal then
            // stays the node the search reached.
            CanGetInAttackRangeOfTarget = overrideObsTargetIdMax != -1;
            int goalNodeIndex = overrideObsTargetIdMax != -1 ? overrideObsTargetIdMax : closestNodeIndex;
            return goalNodeIndex;
        }

        /// <summary>
        /// Updates the recorded cells for one node on the walk. A cell counts only if the unit fits
        /// there (clearance valid) and does not overlap reserved destinations. Ranged units are
        /// tested against the original target, melee units against the override shape.
        /// </summary>
        private void PostprocessNodesUpdateRangeChecks(int currNodeIndex, bool isRangedAttacker, bool checkMin, ref bool stillInRange, ref int lastNodeInRangeIndex, ref int lastNodeInMinRangeIndex, ref FixedPointNumber targetDist, ref FixedPointNumber minTargetDist, ref bool overrideTargetStillInRange, Shape overrideTargetObs) {
            bool isMeleeUnit = !isRangedAttacker;
            bool isTooSlim = mFootprint.x > 1 && IsClearanceInvalid(currNodeIndex);

            if (stillInRange) {
                Shape obs = isRangedAttacker ? null : overrideTargetObs;
                stillInRange = IsWithinPathedUnitCurrentAbilityMaxRange(out targetDist, obs);
                if (stillInRange && !isTooSlim && !DoesCellOverlapWithReservedDestinations(mNodes[currNodeIndex].Cell)) {
                    lastNodeInRangeIndex = currNodeIndex;
                }
            }

            // Range to an obstruction owner is tested only once the override shape differs from
            // the original target. Those cells are recorded for melee units, or for ranged units
            // once the original target is out of range.
            if (overrideTargetStillInRange && !ReferenceEquals(overrideTargetObs, mTargetActionObstruction)) {
                overrideTargetStillInRange = IsWithinPathedUnitCurrentAbilityMaxRange(out targetDist, overrideTargetObs);
                if (overrideTargetStillInRange && !isTooSlim) {
                    //  Update final end node for obstruction ability
                    if (isMeleeUnit || !stillInRange) {
                        if (!DoesCellOverlapWithReservedDestinations(mNodes[currNodeIndex].Cell)) {
                            lastNodeInRangeIndex = currNodeIndex;
                        }
                    }
                }
            }

            // With a minimum range, the full range test can also turn the in-range flag off;
            // ranged units record min-range cells even when they overlap reserved destinations.
            if (checkMin) {
                if (stillInRange) {
                    stillInRange = IsWithinPathedUnitCurrentAbilityRange(out minTargetDist, overrideTargetObs);
                    if (stillInRange && !isTooSlim) {
                        if (isRangedAttacker || !DoesCellOverlapWithReservedDestinations(mNodes[currNodeIndex].Cell)) {
                            lastNodeInMinRangeIndex = currNodeIndex;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Looks for an enemy of the pathed attacker within radius 8 of the obstruction owner that
        /// has the owner's tags and fewer than 4 targeters, and records the nearest one and whether
        /// the attacker is already in range of it. The node index passed in is returned unchanged
        /// in every case.
        /// </summary>
        private int ChangeTargetToObstruction(int closestNodeIndex) {
            if (ObstructionTargetOverrideId == -1) {
                return closestNodeIndex;
            }

            if (mPathedObject == null) {
                return closestNodeIndex;
            }

            var battleObj = mPathedObject as RTSBattleObject;
            if (battleObj == null || battleObj.Team != Team.Attacker) {
                return closestNodeIndex;
            }

            InstanceTable simTable = mGrid.Simulation.InstanceTable;
            RTSBattleObject obstructionTarget = simTable.GetUnitByInstanceID(ObstructionTargetOverrideId);
            if (obstructionTarget == null) {
                return closestNodeIndex;
            }

            //  Obstruction is still around
            //  First we need to collect all the potential target's enemies in the area.
            mFindOtherAttackedTargetsQuery.ChangeTypeToRadius(obstructionTarget.CenterPoint, FixedPointNumber.Create(cFindOtherAttackedTargetsRadius), true);
            mFindOtherAttackedTargetsQuery.IncludeTags.Clear();
            mFindOtherAttackedTargetsQuery.IncludeTags |= obstructionTarget.ProtoUnit.Tags;
            mFindOtherAttackedTargetsQuery.SelfObject = mPathedObject;
            mFindOtherAttackedTargetsQuery.TeamToRelate = battleObj.Team;
            mFindOtherAttackedTargetsQuery.RelationTypes.Clear();
            mFindOtherAttackedTargetsQuery.ToggleRelation(RelationType.Enemy, true);

            // No matching objects means there is nothing to share, so the override fields are left
            // untouched.
            if (mGrid.GetObjectsInCells(mFindOtherAttackedTargetsQuery, mFoundOtherAttackedTargetIds, null) <= 0) {
                return closestNodeIndex;
            }

            // Second, collect distance from potential targets
            Shape pathedObjAction = mPathedObject.ActionObstruction.Clone();
            RTSBattleObject shortestTarget = null;
            FixedPointNumber shortestDistance = FixedPointNumber.MaxValue;
            foreach (int targetId in mFoundOtherAttackedTargetIds) {
                RTSBattleObject target = simTable.GetUnitByInstanceID(targetId);
                if (target.NumberOfTargeters >= cFindOtherAttackedTargetsMaxNumberOfTargeters) {
                    continue;
                }

                // Distance is measured from the pathed object's action shape centre to each
                // candidate's edge; ties keep the first candidate found.
                FixedPointNumber dist = ShapeDistance.DistanceCenterToEdge(pathedObjAction, target.ActionObstruction);
                if (shortestTarget == null || dist < shortestDistance) {
                    shortestTarget = target;
                    shortestDistance = dist;
                }
            }
            mFoundOtherAttackedTargetIds.Clear();

            if (shortestTarget == null) {
                return closestNodeIndex;
            }

            SharedObstructionTargetOverrideId = shortestTarget.InstanceID;
            ShapeRangeResultData rangeResult = battleObj.GetRangeResultForCurrentAbility(battleObj.ActionObstruction, shortestTarget.ActionObstruction);
            InRangeOfSharedObstructionTargetOverride = rangeResult.Result == ShapeRangeResult.InRange;
            return closestNodeIndex;
        }

        /// <summary>
        /// Records the raw parent chain as raw waypoints, then straightens the chain by rewiring
        /// parents where a straight line of pathable cells exists. Smoothing is skipped for a
        /// one-node chain and for the defence spawn case.
        /// </summary>
        private void SmoothPathFromGoalNode(int goalNodeIndex, GridPath path) {
            // First, record the raw path
            int tmpNodeIndex = goalNodeIndex;
            while (tmpNodeIndex != -1) {
                path.AddRawWaypoint(mNodes[tmpNodeIndex].Cell);
                tmpNodeIndex = mNodes[tmpNodeIndex].ParentIndex;
            }

            if (mNodes[goalNodeIndex].ParentIndex == -1) {
                return;
            }

            if (mSpawnsInsideDefenseBuildingHack) {
                return;
            }

            // When dynamic obstructions were crossable during the search, line-of-sight tests use
            // the set built with dynamic obstructions included, so smoothed lines do not cut
            // through them.
            if (mExcludeDynamicObstructions) {
                mIsPathableCells.Clear();
                mIsPathableCells.Or(mPathableCellsWithDynamicObstructions);
                CullUnPathableCells();
            }

            int totalChanged = 0;
            bool tryBruteForce;
            // After the first pass, smoothing stops as soon as a pass changes nothing; in
            // brute-force mode it also stops after pass 255.
            int numPasses = SmoothPathCalculateNumberOfPasses(out tryBruteForce);
            for (int pass = 1; pass <= numPasses; pass++) {
                int numChanged = SmoothPath(goalNodeIndex, path, pass);
                if (pass > 1 && numChanged == 0) {
                    break;
                }

                if (tryBruteForce && pass >= 255) {
                    break;
                }

                totalChanged += numChanged;
            }
        }

        /// <summary>
        /// One pass by default. A footprint wider than two adds footprint minus one, so width 3
        /// gives 3 passes; myth defenders get unlimited passes with the brute-force cap.
        /// </summary>
        private int SmoothPathCalculateNumberOfPasses(out bool tryBruteForce) {
            int numPasses = 1;
            tryBruteForce = false;

            if (mPathedObject != null) {
                RTSBattleObject battleObj = mPathedObject as RTSBattleObject;
                if (battleObj != null && battleObj.IsMythDefender) {
                    tryBruteForce = true;
                    return int.MaxValue;
                }

                int footprint = mPathedObject.Proto.Footprint.x;
                if (footprint > 2) {
                    numPasses += footprint - 1;
                }
            }

            return numPasses;
        }

        /// <summary>
        /// One smoothing pass: from each node it keeps the farthest ancestor still in line of sight
        /// before the first ancestor that is not. Example: for chain G, A, B, C, S (S the start),
        /// if B sees G but C does not, and S sees B, the result is G, B, S and the pass returns 2.
        /// </summary>
        private int SmoothPath(int nodeIndex, GridPath path, int pass) {
            // Second, Simplifies path to only include where the direction of travel changes
            RTSGridPatherNode node = mNodes[nodeIndex];

            int changed = 0;
            int nodesSkipped = 0;
            int prevParentIndex = node.ParentIndex;
            int tmpChosenIndex = prevParentIndex;
            while (prevParentIndex != -1) {
                if (HasLineOfSight(prevParentIndex, node.Index)) {
                    if (tmpChosenIndex != prevParentIndex) {
                        nodesSkipped++;
                    }

                    tmpChosenIndex = prevParentIndex;
                    if (mNodes[tmpChosenIndex].ParentIndex == -1) {
                        if (node.ParentIndex != tmpChosenIndex) {
                            mNodes[node.Index].ParentIndex = (short)tmpChosenIndex;
                            changed += nodesSkipped;
                        }

                        break;
                    }
                } else {
                    if (tmpChosenIndex != -1) {
                        if (node.ParentIndex != tmpChosenIndex) {
                            mNodes[node.Index].ParentIndex = (short)tmpChosenIndex;
                            changed += nodesSkipped;
                            nodesSkipped = 0;
                        }

                        // Smoothing continues from the newly chosen ancestor, and the next test
                        // starts from the ancestor above the one that failed.
                        node = mNodes[tmpChosenIndex];
                        tmpChosenIndex = -1;
                    } else {
                        node = mNodes[prevParentIndex];
                    }
                }

                prevParentIndex = mNodes[prevParentIndex].ParentIndex;
            }

            return changed;
        }

        /// <summary>
        /// A cell is workable only if it is in the work set; ignoreReservedDestinations does not
        /// change the result.
        /// </summary>
        private bool IsCellWorkable(GridCellPosition cell, bool ignoreReservedDestinations = false) {
            if (mWorkTargetCells.IsAllClear) {
                return false;
            }

            if (!mWorkTargetCells[cell.Index]) {
                return false;
            }

            return true;
        }
        /// <summary>
        /// A one-cell unit checks only its own cell; wider units check the whole footprint square
        /// starting at the cell.
        /// </summary>
        private bool DoesCellOverlapWithReservedDestinations(GridCellPosition cell) {
            if (mReservedDestinationCells == null || mReservedDestinationCells.IsAllClear) {
                return false;
            }

            if (mFootprint.x == 1) {
                return mReservedDestinationCells[cell.Index];
            }

            foreach (GridCellPosition checkPos in Grid.ProtoMap.Cells(cell.Coords, mFootprint)) {
                if (mReservedDestinationCells[checkPos.Index]) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A cell pathable only when dynamic obstructions are left out, meaning the unit would
        /// stand inside one.
        /// </summary>
        private bool IsClearanceInvalid(int cellIndex) {
            return mPathableCells[cellIndex] && !mPathableCellsWithDynamicObstructions[cellIndex];
        }

        private bool IsPathableArea(int cellIndex) {
            return mPathableCells[cellIndex];
        }

        private bool IsPathable(int cellIndex) {
            return mIsPathableCells[cellIndex];
        }

        /// <summary>
        /// mIsPathableCells becomes the area-pathable cells minus obstructed cells.
        /// </summary>
        private void BuildIsPathableCells(bool forExistingPath = false) {
            mIsPathableCells.Clear();
            mIsPathableCells.Or(mPathableCells);
            CullUnPathableCells(forExistingPath);
        }

        /// <summary>
        /// The obstructed cells are removed unless the unit's behaviour ignores obstructions.
        /// </summary>
        private void CullUnPathableCells(bool forExistingPath = false) {
            //  mPathableCells is everything you can traverse (including terrain, fliers, etc)
            if (!mIgnoreObstructions) {
                mIsPathableCells.AndNot(mObstructedCells);
            }
        }

        /// <summary>
        /// With mClosedCells empty, as Initialize leaves it, this closes every cell not in
        /// mIsPathableCells; a bit already set would end up cleared instead.
        /// </summary>
        private void BuildInitialClosedList() {
            mClosedCells.Or(mIsPathableCells);
            mClosedCells.Not();
        }

        /// <summary>
        /// Moves the unit's cloned action shape onto the cell so the next range query measures from
        /// there.
        /// </summary>
        private void PrepareRangeCheckHere(GridCellPosition node) {
            Vec2i16 nodePos = node.Coords;
            mPathedUnitActionObstruction.UpdatePosition(nodePos.ToFVector2());
        }

        /// <summary>
        /// Checks in range of current position
        /// </summary>
        private bool IsWithinPathedUnitCurrentAbilityRange(out FixedPointNumber targetSqrDist, Shape actionObstructionOverride = null) {
            // The override shape, when given, replaces the target shape; the out value is the
            // range result's centre-to-edge distance.
            Shape actionObstruction = actionObstructionOverride != null ? actionObstructionOverride : mTargetActionObstruction;
            var rangeResult = mPathedUnit.GetRangeResultForCurrentAbility(mPathedUnitActionObstruction, actionObstruction);
            targetSqrDist = rangeResult.DistanceCenterToEdge;
            return rangeResult.Result == ShapeRangeResult.InRange;
        }

        /// <summary>
        /// Same as the previous check but against the ability's maximum range only.
        /// </summary>
        private bool IsWithinPathedUnitCurrentAbilityMaxRange(out FixedPointNumber targetSqrDist, Shape actionObstructionOverride = null) {
            Shape actionObstruction = actionObstructionOverride != null ? actionObstructionOverride : mTargetActionObstruction;
            var rangeResult = mPathedUnit.GetMaxRangeResultForCurrentAbility(mPathedUnitActionObstruction, actionObstruction);
            targetSqrDist = rangeResult.DistanceCenterToEdge;
            return rangeResult.Result == ShapeRangeResult.InRange;
        }

        /// <summary>
        /// Range of the unit's current ability, measured from this cell to the target's action
        /// shape.
        /// </summary>
        private ShapeRangeResultData RangeCheckWorkableNode(GridCellPosition workableNode) {
            PrepareRangeCheckHere(workableNode);
            return mPathedUnit.GetRangeResultForCurrentAbility(mPathedUnitActionObstruction, mTargetActionObstruction);
        }

        private bool UseAsWorkableNode(int nodeIndex) {
            GridCellPosition cell = mNodes[nodeIndex].Cell;

            if (!IsCellWorkable(cell)) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The heap and the bit set must change together, since ProcessOpenList loops on the bit
        /// set and pops from the heap.
        /// </summary>
        private void AddToOpenList(int nodeIndex) {
            mHeap.Add(nodeIndex);
            mOpenCells[nodeIndex] = true;
        }

        /// <summary>
        /// The end test follows mFindInRangeNode: in-range work cells, or plain target cells.
        /// </summary>
        private bool NodeIsAcceptableEndPoint(int currentNodeIndex) {
            if (mFindInRangeNode) {
                return UseAsWorkableNode(currentNodeIndex);
            } else {
                return mTargetCells[currentNodeIndex];
            }
        }

        /// <summary>
        /// Pops nodes until an acceptable end point is found or the open set empties. Each popped
        /// node is compared with the closest so far by F; if the open set runs dry, that closest
        /// node becomes the path's end and the ran-out flag is set, so an unreachable target still
        /// yields a path toward it.
        /// </summary>
        private void ProcessOpenList() {
            bool ranOutOfOpenCellsBeforeFinishingPath = true;
            while (mOpenCells.Cardinality > 0) {
                // get the best node from the open list
                int currentNodeIndex = GetBestNodeIndexFromOpenList();

                if (mClosestClosedNodeIndex == -1 || mNodes[currentNodeIndex].CompareTo(mNodes[mClosestClosedNodeIndex].F) < 0) {
                    mClosestClosedNodeIndex = currentNodeIndex;
                }

                // NOTE We currently consider all cells, even if there is no direct
                // line of sight from the unit to the target cell.
                bool isFoundPath = NodeIsAcceptableEndPoint(currentNodeIndex);

                if (isFoundPath) {
                    // With a consumed target, the previous closest node takes the end node as
                    // parent with zero costs, unless it is the start, the end itself or an
                    // ancestor of the end, which would loop the chain. The path is then built from
                    // the end node's own chain.
                    if (mConsumeTargetPosition && currentNodeIndex != mClosestClosedNodeIndex && mClosestClosedNodeIndex != mStartNodeIndex && !IsAncestorNode(mClosestClosedNodeIndex, currentNodeIndex)) {
                        mNodes[mClosestClosedNodeIndex].PostprocessForVisit(currentNodeIndex, FixedPointNumber.Zero, FixedPointNumber.Zero, mNodes);
                    }

                    if (currentNodeIndex != mClosestClosedNodeIndex) {
                        mClosestClosedNodeIndex = currentNodeIndex;
                    }

                    ranOutOfOpenCellsBeforeFinishingPath = false;
                    break;
                }

                // move node to closed list
                mClosedCells[currentNodeIndex] = true;
                // Expanded cells are also kept apart from the cells BuildInitialClosedList closed,
                // so a path can record only the cells the search expanded.
                mClosedCellsFromProcessing[currentNodeIndex] = true;

                GetNeighbors(mNodes[currentNodeIndex].Cell, out int neighborN, out int neighborS, out int neighborE, out int neighborW, out int neighborNE, out int neighborNW, out int neighborSE, out int neighborSW);

                // Once a node sits in a run of cells with bad clearance under min range, it only
                // expands in the direction the run started. This keeps a wide unit moving straight
                // through instead of spreading out sideways. The run is tracked by its cell count,
                // so every direction, including 0, is honored.
                if (mNodes[currentNodeIndex].InvalidClearanceCellCount != 0 && UsesMinRange) {
                    switch (mNodes[currentNodeIndex].InvalidClearanceDir) {
                        case 0:
                            TryVisitNeighbor(currentNodeIndex, neighborSW, 0);
                            break;

                        case 1:
                            TryVisitNeighbor(currentNodeIndex, neighborS, 1);
                            break;

                        case 2:
                            TryVisitNeighbor(currentNodeIndex, neighborSE, 2);
                            break;

                        case 3:
                            TryVisitNeighbor(currentNodeIndex, neighborW, 3);
                            break;

                        case 4:
                            TryVisitNeighbor(currentNodeIndex, neighborE, 4);
                            break;

                        case 5:
                            TryVisitNeighbor(currentNodeIndex, neighborNW, 5);
                            break;

                        case 6:
                            TryVisitNeighbor(currentNodeIndex, neighborN, 6);
                            break;

                        case 7:
                            TryVisitNeighbor(currentNodeIndex, neighborNE, 7);
                            break;
                    }
                } else {
                    // dir numbers the eight neighbours SW, S, SE, W, E, NW, N, NE as 0 to 7;
                    // VisitNeighbor stores it as the direction of a bad-clearance run.
                    TryVisitNeighbor(currentNodeIndex, neighborSW, 0);
                    TryVisitNeighbor(currentNodeIndex, neighborS, 1);
                    TryVisitNeighbor(currentNodeIndex, neighborSE, 2);
                    TryVisitNeighbor(currentNodeIndex, neighborW, 3);
                    TryVisitNeighbor(currentNodeIndex, neighborE, 4);
                    TryVisitNeighbor(currentNodeIndex, neighborNW, 5);
                    TryVisitNeighbor(currentNodeIndex, neighborN, 6);
                    TryVisitNeighbor(currentNodeIndex, neighborNE, 7);
                }
            }

            // Left true whenever the loop ends without reaching an acceptable end point.
            RanOutOfOpenCellsBeforeFinishingPath = ranOutOfOpenCellsBeforeFinishingPath;
        }

        /// <summary>
        /// Pops the best node and clears its open bit to keep the heap and the bit set in step.
        /// </summary>
        private int GetBestNodeIndexFromOpenList() {
            var indexGot = mHeap.Remove();
            mOpenCells[indexGot] = false;
            return indexGot;
        }

        /// <summary>
        /// Reports neighbour cell indices, or -1 off the map. On a map 64 wide, the cell at x 0
        /// with index 320 gets W, SW and NW as -1, E 321, S 256 and N 384.
        /// </summary>
        private void GetNeighbors(GridCellPosition node,
            out int N, out int S, out int E, out int W,
            out int NE, out int NW, out int SE, out int SW) {
            // getting these values up front saves substantial CPU and will
            // allow for easier walking inlining.
            int nodeIndex = node.Index;
            int nodex = node.Coords.x;
            int nodey = node.Coords.y;

            // Bound the cell by the map size
            bool southThere = nodey - 1 >= 0;
            bool westThere = nodex - 1 >= 0;
            bool eastThere = nodex + 1 < mGridSize.x;
            bool northThere = nodey + 1 < mGridSize.y;

            S = southThere ? nodeIndex - mGridSize.x : -1;
            W = westThere ? nodeIndex - 1 : -1;
            E = eastThere ? nodeIndex + 1 : -1;

            N = northThere ? nodeIndex + mGridSize.x : -1;

            if (!SupportDiagonalMovement) {
                NE = NW = SE = SW = -1;
                return;
            }

            SW = southThere && westThere ? nodeIndex - mGridSize.x - 1 : -1;
            SE = southThere && eastThere ? nodeIndex - mGridSize.x + 1 : -1;
            NW = northThere && westThere ? nodeIndex + mGridSize.x - 1 : -1;
            NE = northThere && eastThere ? nodeIndex + mGridSize.x + 1 : -1;
        }

        /// <summary>
        /// Closed cells are never revisited, so a node once expanded is not reopened.
        /// </summary>
        private void TryVisitNeighbor(int currentNodeIndex, int neighborNodeIndex, int dir) {
            if (neighborNodeIndex != -1 && !mClosedCells[neighborNodeIndex]) {
                VisitNeighbor(currentNodeIndex, neighborNodeIndex, dir);
            }
        }

        /// <summary>
        /// G carries the parent's G plus this cell's extra costs; the per-step distance enters F as
        /// (StepsFromSource + 1) times the per-cell time, added to the heuristic.
        /// </summary>
        private void VisitNeighbor(int currentNodeIndex, int neighborNodeIndex, int dir) {
            GridCellPosition newCellPos = mNodes[neighborNodeIndex].Cell;

            FixedPointNumber G = FixedPointNumber.Zero;
            G += mNodes[currentNodeIndex].G;                                //  Parent G
            G += CalculateExtraCost(newCellPos);                            //  Cell state G (reserved destinations, obstructions)
            bool isOpenCell = false;
            // isOpenCell marks a neighbour not yet in the open set, which must be added; a
            // neighbour already open is updated only when the new G is strictly lower.
            if (!mOpenCells[neighborNodeIndex]) {
                isOpenCell = true;
            } else if (G >= mNodes[neighborNodeIndex].G) {
                return; // already processed in a manner more ideal
            }

            // For wide units under a minimum range, runs of clearance-invalid cells are counted
            // along the path and keep their starting direction; a neighbour with good clearance
            // resets the count to zero.
            if (mFootprint.x > 1 && UsesMinRange) {
                bool parentHadInvalidClearance = mNodes[currentNodeIndex].InvalidClearanceCellCount != 0;
                bool invalidClearance = IsClearanceInvalid(neighborNodeIndex);
                if (parentHadInvalidClearance) {
                    if (invalidClearance) {
                        mNodes[neighborNodeIndex].InvalidClearanceCellCount = (byte)(mNodes[currentNodeIndex].InvalidClearanceCellCount + 1);
                        mNodes[neighborNodeIndex].InvalidClearanceDir = mNodes[currentNodeIndex].InvalidClearanceDir;
                        // The cutoff uses the parent's count: with footprint 2, a parent with 3
                        // bad cells stops the chain, and the neighbour keeps the count and
                        // direction just written but is not opened.
                        if (mNodes[currentNodeIndex].InvalidClearanceCellCount > mFootprint.x) {
                            //No space along chain of cells for us due to min range
                            return;
                        }
                    } else {
                        mNodes[neighborNodeIndex].InvalidClearanceCellCount = 0;
                    }
                } else if (invalidClearance) {
                    mNodes[neighborNodeIndex].InvalidClearanceCellCount = 1;
                    mNodes[neighborNodeIndex].InvalidClearanceDir = (byte)dir;
                }
            }

            FixedPointNumber F = CalculateHeuristicDiagonalInTime(newCellPos);
            F += ((mNodes[currentNodeIndex].StepsFromSource + 1) * mPathedObjectTimeToMoveOneCell);

            // set parent to current
            mNodes[neighborNodeIndex].PostprocessForVisit(currentNodeIndex, G, F, mNodes);

            if (isOpenCell) {
                // add to the open list
                AddToOpenList(neighborNodeIndex);
            }

        }

        /// <summary>
        /// -1 on either end counts as blocked.
        /// </summary>
        private bool HasLineOfSight(int fromNodeIndex, int toNodeIndex) {
            if (fromNodeIndex == -1 || toNodeIndex == -1) {
                return false;
            }

            Vec2i16 fromPos = mNodes[fromNodeIndex].Coords;
            Vec2i16 toPos = mNodes[toNodeIndex].Coords;

            return HasLineOfSight(fromPos, toPos);
        }

        private static void Swap<T>(ref T lhs, ref T rhs) {
            T tmp = lhs;
            lhs = rhs;
            rhs = tmp;
        }

        /// <summary>
        /// Bresenham walk: every cell on the line must be in mIsPathableCells, and a cell off the
        /// grid fails. From (0, 0) to (4, 2) it checks (0, 0), (1, 0), (2, 1), (3, 1) and (4, 2).
        /// Steep lines swap x and y so the loop always steps along the longer axis.
        /// </summary>
        private bool HasLineOfSight(Vec2i16 fromPos, Vec2i16 toPos) {
            ProtoMap grid = mGrid.ProtoMap;
            int gridSize = grid.CellCountTotal;

            bool steep = System.Math.Abs(toPos.y - fromPos.y) > System.Math.Abs(toPos.x - fromPos.x);
            if (steep) {
                Swap(ref fromPos.x, ref fromPos.y);
                Swap(ref toPos.x, ref toPos.y);
            }

            // The endpoints are ordered so x increases; this runs the loop left to right.
            if (fromPos.x > toPos.x) {
                Swap(ref fromPos.x, ref toPos.x);
                Swap(ref fromPos.y, ref toPos.y);
            }

            int dx = toPos.x - fromPos.x;
            int dy = System.Math.Abs(toPos.y - fromPos.y);
            int Error = dx / 2;
            int ystep = (fromPos.y < toPos.y) ? 1 : -1;

            int y = fromPos.y;
            for (int x = fromPos.x; x <= toPos.x; x++) {
                Vec2i16 pos = steep ? new Vec2i16(y, x) : new Vec2i16(x, y);

                //Checking
                int idx = grid.ConvertGridCoordsToGridIndex(pos);
                if (idx < 0 || idx >= gridSize || !IsPathable(idx)) {
                    return false;
                }

                Error -= dy;
                if (Error < 0) {
                    y += ystep;
                    Error += dx;
                }
            }

            return true;
        }
    }
}
