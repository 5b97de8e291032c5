/*
 * Stores the per-cell record of an A*-style grid search: cost from the start (G), the heuristic
 * (H), their sum (F), a parent link and step counters. Links are short indices into a shared node
 * array. Clear resets a node to an unvisited state, with F at MinValue and links at -1.
 * PostprocessForVisit records a visit and reads the parent's StepsFromSource from the same array.
 * CompareTo orders nodes by F.
 */
using System;
using System.Diagnostics;
using EVVONEX.Core.Math;
using EVVONEX.Core.Serialization;
using System.IO;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
    public struct RTSGridPatherNode : IComparable<FixedPointNumber>
    {
        public readonly GridCellPosition Cell;

        public FixedPointNumber G; // The distance from starting node to this node (Path-Cost)

        public FixedPointNumber H; // The Heuristic distance from this node to the finish node (Estimated Path-Cost)

        public FixedPointNumber F; // G + H

        /// <summary>
        /// Index of the parent in the node array, or -1 for none; the other short step and index
        /// fields also use -1 for unset.
        /// </summary>
        public short ParentIndex;

        public short StepsFromSource;

        public short StepsFromTarget;

        public short NextStepNodeIndex;

        public byte InvalidClearanceCellCount;

        public byte InvalidClearanceDir;

        #region Constructor
        // Construction
        public RTSGridPatherNode(GridCellPosition cell)
        {
            // Zeroing the struct first is required before the readonly Cell can be assigned and
            // Clear can be called.
            this = new RTSGridPatherNode();
            Cell = cell;
            Clear();
        }
        /// <summary>
        /// Copies every field from src.
        /// </summary>
        public RTSGridPatherNode(RTSGridPatherNode src, RTSGridPatherNode[] dstNodes)
        {
            InvalidClearanceCellCount = src.InvalidClearanceCellCount;
            Cell = src.Cell;
            G = src.G;
            H = src.H;
            F = src.F;
            ParentIndex = src.ParentIndex;
            StepsFromSource = src.StepsFromSource;
            StepsFromTarget = src.StepsFromTarget;
            NextStepNodeIndex = src.NextStepNodeIndex;
            InvalidClearanceDir = src.InvalidClearanceDir;
        }
        #endregion
        #region Properties
        public int Index { [DebuggerStepThrough] get { return Cell.Index; } }
        public Vec2i16 Coords { [DebuggerStepThrough] get { return Cell.Coords; } }

        /// <summary>
        /// F equal to MinValue marks a cleared node, which ToString then shows as just its cell.
        /// </summary>
        private bool IgnorableByDebugger { [DebuggerStepThrough] get { return this.F == FixedPointNumber.MinValue; } }
        #endregion
        #region Methods
        public void Clear()
        {
            ParentIndex = -1;
            G = H = F = FixedPointNumber.MinValue;
            StepsFromSource = StepsFromTarget = NextStepNodeIndex = -1;
            InvalidClearanceCellCount = 0;
            InvalidClearanceDir = 0;
        }
        /// <summary>
        /// nodes must be given whenever parentIndex is not -1. For example, a parent with
        /// StepsFromSource 4 gives this node 5.
        /// </summary>
        public void PostprocessForVisit(int parentIndex, FixedPointNumber g, FixedPointNumber h, RTSGridPatherNode[] nodes = null)
        {
            ParentIndex = (short)parentIndex;
            G = g;
            H = h;
            F = H + G;
            StepsFromSource = (ParentIndex != -1) ? (short)(nodes[parentIndex].StepsFromSource + 1) : (short)0;
        }

        /// <summary>
        /// Compares against a bare F value, so a lower F sorts first.
        /// </summary>
        public int CompareTo(FixedPointNumber otherF)
        {
            if (F < otherF) return -1;
            if (F > otherF) return 1;
            return 0;
        }
        #endregion
        [DebuggerStepThrough]
        public override string ToString()
        {
            if (this.IgnorableByDebugger)
                return Cell.ToString();
            return string.Format("#{0} - {1}: {2}, {3}, {4}", Cell.Index, Cell.Coords, F, H, G);
        }
    }
}
