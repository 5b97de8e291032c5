using System;
using EVVONEX.Core.Math;
using UnityEngine;
using System.Diagnostics;
using UD=UnityEngine.Debug;
using EVVONEX.Core;

namespace EVVONEX.PELMEVEL.RTS {
using Debug = UnityEngine.Debug;
/** Optimized binary heap implementation for pathfinding. */
    public sealed class GridPatherNodeHeap
    {
        ///<summary>Internal array of nodes</summary>
        GridPatherNodeHeap.Tuple[] mBinaryHeap;
        /// <summary>
        /// Node data indexed by node index. The heap stores only F and the index, and reads G from
        /// here for tie-breaks.
        /// </summary>
        RTSGridPatherNode[] mNodes;

        ///<summary>Number of items (nodes) in the tree</summary>
        public int Count;

        ///<summary>
        /// Amount to grow the array with by each time.
        /// The growth factor is how big the new array will be compared to the old one.
        /// </summary>
        public float GrowthFactor = 2;
        
        ///<summary>Number of sub trees each node has</summary>
        const int D = 4;

        /// <summary>
        /// Sort GScores on remove if possible.
        /// 
        /// </summary>
        const bool cSortGScores = true;

        /** Constructor for creating a new Binary Heap. */
        public GridPatherNodeHeap(int numberOfElements, RTSGridPatherNode[] nodes)
        {
            // The heap starts with room for numberOfElements entries and grows on demand in Add.
            mBinaryHeap = new Tuple[numberOfElements];
            mNodes = nodes;
            Count = 0;
        }

        public void Clear()
        {
            // Old entries are left in the array and simply overwritten by later adds.
            Count = 0;
        }

        /** Adds a node to the heap */
        public void Add(int nodeIndex)
        {
            if (nodeIndex == -1)
            {
                BFDebug.Assert("nodeIndex: {0}", nodeIndex);
                return;
            }
            if (Count == mBinaryHeap.Length)
            {
                // Growth is at least 4 slots, otherwise GrowthFactor times the size. For example,
                // 0 grows to 4 and 4 grows to 8. Growth past 262144 entries throws instead.
                var newSize = Math.Max(mBinaryHeap.Length + 4, (int)Math.Round((mBinaryHeap.Length * GrowthFactor)));
                if (newSize > 1 << 18)
                {
                    throw new Exception(
                        "Binary Heap Size really large (2^18). A heap size this large is probably the cause of pathfinding running in an infinite loop. \n" +
                        "Remove this check (in GridPatherNodeHeap.cs) if you are sure that it is not caused by a bug");
                }

                Array.Resize(ref mBinaryHeap, newSize);
            }

            var f = mNodes[nodeIndex].F;
            var g = mNodes[nodeIndex].G;
            mBinaryHeap[Count] = new Tuple(mNodes[nodeIndex].F, nodeIndex);
                
            var swap = mBinaryHeap[Count];

            //Trickle the item up to its sorted position in the tree, if needed
            //bubble up
            int i = Count;

            while (i != 0)
            {
                //Parent
                int parent = (i - 1) / D;
                // This is a 4-ary heap: the parent of i is (i-1)/4, so slot 5 has parent 1. On
                // equal F, the node with the larger G moves up and is removed first.
                if ((f < mBinaryHeap[parent].F) || ((f == mBinaryHeap[parent].F) && g > mNodes[mBinaryHeap[parent].NodeIndex].G))
                {
                    mBinaryHeap[i] = mBinaryHeap[parent];
                    mBinaryHeap[parent] = swap;
                    i = parent;
                }
                else
                {
                    break;
                }
            }

            Count++;
        }

        /** Returns the node with the lowest F score in the heap */
        public int Remove()
        {
            // The caller must ensure the heap is not empty. Count is decremented before the last
            // element is moved to the root.
            Count--;

            var returnNodeIndex = mBinaryHeap[0].NodeIndex;

            //Move the last element to the top
            mBinaryHeap[0] = mBinaryHeap[Count];

            int i = 0;
            while (true)
            {
                int iPreSwap = i;

                //Find the smallest of the (up to four) children
                var minF = mBinaryHeap[i].F;

                // The children of slot i are 4i+1 to 4i+4. For example, slot 1 has children 5 to
                // 8.
                var pdAdjusted = (iPreSwap * D) + 1;

                RemoveSwap(pdAdjusted, 0, ref minF, ref i);
                RemoveSwap(pdAdjusted, 1, ref minF, ref i);
                RemoveSwap(pdAdjusted, 2, ref minF, ref i);
                RemoveSwap(pdAdjusted, 3, ref minF, ref i);

                // These calls return at once because pdOffset is at least D, so only the four
                // calls above can pick a child.
                RemoveSwap(pdAdjusted, 4, ref minF, ref i, false);
                RemoveSwap(pdAdjusted, 5, ref minF, ref i, false);
                RemoveSwap(pdAdjusted, 6, ref minF, ref i, false);
                RemoveSwap(pdAdjusted, 7, ref minF, ref i, false);
                RemoveSwap(pdAdjusted, 8, ref minF, ref i, false);

                //If a child was smaller than this node, swap this element with that one
                //and fix this subtree.
                if (iPreSwap != i) //if child smaller, swap
                {
                    var tmp = mBinaryHeap[iPreSwap];
                    mBinaryHeap[iPreSwap] = mBinaryHeap[i];
                    mBinaryHeap[i] = tmp; //Swap
                }
                else
                {
                    //If this element is smaller than all its children then we are done
                    break;
                }
            }

            return returnNodeIndex;
        }

        /// <summary>
        /// Moves swapItem to the child when the child's F is lower, or, when testSortGScores is
        /// set, when F is equal and the child's G is lower.
        /// </summary>
        private void RemoveSwap(int pd, int pdOffset, ref FixedPointNumber swapF, ref int swapItem, bool testSortGScores = true)
        {
            if (pdOffset >= D)
            {
                return;
            }

            var childOffset = pd + pdOffset;
            if (childOffset > Count)
            {
                return;
            }

            bool swapChild = false;

            if (mBinaryHeap[childOffset].F < swapF)
            {
                swapChild = true;
            }
            else if (testSortGScores && (mBinaryHeap[childOffset].F == swapF))
            {
                if (GScoreIsLessThan(childOffset, swapItem))
                {
                    swapChild = true;
                }
            }

            if (swapChild)
            {
                swapF = mBinaryHeap[childOffset].F;
                swapItem = childOffset;
            }
        }

        private bool GScoreIsLessThan(int pdAdjusted, int swapItem)
        {
            return mNodes[mBinaryHeap[pdAdjusted].NodeIndex].G< mNodes[mBinaryHeap[swapItem].NodeIndex].G;
        }

        /// <summary>Rebuilds the heap by trickling up all items</summary>
        public void Rebuild()
        {
            // Restores heap order after F values have changed, by sifting every element up. Ties
            // are ordered only by F here, with no G tie-break.
            int counter = 0;


            for (int i = 1; i < Count; i++)
            {
                int bubbleIndex = i;
                var node = mBinaryHeap[i];
                FixedPointNumber f = node.F;

                while (bubbleIndex != 0)
                {
                    int parentIndex = (bubbleIndex - 1) / D;

                    if (f < mBinaryHeap[parentIndex].F)
                    {
                        mBinaryHeap[bubbleIndex] = mBinaryHeap[parentIndex];
                        mBinaryHeap[parentIndex] = node;
                        bubbleIndex = parentIndex;
                        counter++;
                    }
                    else
                    {
                        // Node has bubbled up as far as it can
                        break;
                    }
                }
            }
        }

        private struct Tuple
        {
            public FixedPointNumber F;
            public int NodeIndex;
            public Tuple(FixedPointNumber f, int nodeIndex)
            {
                this.F = f;
                this.NodeIndex = nodeIndex;
            }
            public override string ToString()
            {
                return string.Format("#{0} {1}", NodeIndex, F);
            }
        }
    }
}
