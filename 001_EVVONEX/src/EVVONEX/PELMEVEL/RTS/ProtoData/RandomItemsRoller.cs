/*
 * Rolls the items of one random table against a shared RandomTableRoller, recursing into nested
 * tables. Before each roll, PrepareForRoll clears each item's dynamic state and marks items that
 * fail their conditions or allowances as excluded. For a weighted table with exclusions, Roll then
 * rebuilds dynamic ranges over the remaining items. RollPossibles passes to the roller every item
 * whose range contains the roll, or every included item when the table is guaranteed. The roller
 * owns the random source, the allowances and the result list.
 */
namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    using System.Collections.Generic;

    public struct RandomItemsRoller
    {
        RandomTableRoller mTableRoller;

        /// <summary>
        /// Used only for the trace line that names the table.
        /// </summary>
        ProtoRandomTable mDebugSubTable;

        List<ProtoRandomItem> mItems;
        int mMaxRoll;
        /// <summary>
        /// Starts as a copy of the table's TotalWeight. Roll may overwrite this copy without
        /// touching the table.
        /// </summary>
        int mTotalWeight;
        bool mItemsAreGuaranteed;

        private RandomItemsRoller(RandomTableRoller tableRoller, List<ProtoRandomItem> items, int totalWeight)
        {
            mTableRoller = tableRoller;
            mDebugSubTable = null;
            mItems = items;
            mMaxRoll = ProtoRandomTable.cMaxRoll;
            mTotalWeight = totalWeight;
            mItemsAreGuaranteed = false;
        }

        /// <summary>
        /// Items, weight, guaranteed flag and MaxRoll all come from the table. The private
        /// constructor only supplies defaults, which this one then replaces.
        /// </summary>
        public RandomItemsRoller(RandomTableRoller tableRoller, ProtoRandomTable subTable)
            : this(tableRoller, subTable.Items, subTable.TotalWeight)
        {
            mDebugSubTable = subTable;
            mItemsAreGuaranteed = subTable.AllItemsGuaranteed;
            mMaxRoll = subTable.MaxRoll;
        }

        bool IsWeighted
        {
            get { return mTotalWeight >= 0; }
        }

        /// <summary>
        /// Performs several random rolls through the random items, optionally repeating the roll the desired number of times.
        /// </summary>
        public void Roll(int numRolls)
        {
            if (RandomTableRoller.TraceEnabled)
            {
                RandomTableRoller.TraceIncreaseIndention();
                RandomTableRoller.TraceAddLine("SubTable: {0} Rolls={1}", mDebugSubTable.Name, numRolls);
            }

            for (int rollIndex = 0; rollIndex < numRolls; ++rollIndex)
            {
                // Exclusions are re-evaluated on every roll, because allowances used up by earlier
                // rolls can exclude more items.
                bool itemWasExcluded = PrepareForRoll();
                if (IsWeighted && itemWasExcluded)
                {
                    // Rebuilds contiguous dynamic ranges over the included items only, and shrinks
                    // the roll bound to their weight sum. Example: weights 3, 5, 2 with the middle
                    // item excluded give dynamic ranges [0, 3) and [3, 5) and a bound of 5.
                    mTotalWeight = RandomTableRoller.CalculateRangesFromWeights(mItems, true);
                }

                int maxValue = IsWeighted ? mTotalWeight : mMaxRoll;
                // Guaranteed tables skip the draw. The value 1 is never compared against a range,
                // because RollPossibles then rolls each included item directly.
                int rollResult = mItemsAreGuaranteed ? 1 : mTableRoller.Rand.Range(0, maxValue);

                if (RandomTableRoller.TraceEnabled)
                {
                    RandomTableRoller.TraceAddLine("Roll #{0} Max={1} Result={2}", rollIndex, maxValue, rollResult);
                    RandomTableRoller.TraceIncreaseIndention();
                }

                RollPossibles(rollResult, itemWasExcluded);

                // Indentation is raised per roll and lowered here, so traces from nested
                // sub-tables sit one level deeper; the increase and decrease must stay paired.
                if (RandomTableRoller.TraceEnabled)
                {
                    RandomTableRoller.TraceDecreaseIndention();
                }
            }

            if (RandomTableRoller.TraceEnabled)
            {
                RandomTableRoller.TraceDecreaseIndention();
            }
        }

        /// <summary>
        /// Resets each item's dynamic fields before testing it, because these fields live on the
        /// item objects and persist from the previous roll.
        /// </summary>
        private bool PrepareForRoll()
        {
            bool hasExcludedItems = false;

            foreach (ProtoRandomItem item in mItems)
            {
                item.DynamicExclusion = false;
                item.DynamicMinRange = item.DynamicMaxRange = 0;

                bool include = ProtoRandomItemCondition.EvaluateAll(mTableRoller, item.Conditions);
                // Guaranteed tables check conditions only and skip the allowance test. RollItem's
                // guaranteed path likewise keeps the full quantity whatever the allowance says.
                if (include && !mItemsAreGuaranteed)
                {
                    include = mTableRoller.TestAllowance(item);
                }

                if (include)
                    continue;

                item.DynamicExclusion = true;
                hasExcludedItems = true;

                if (RandomTableRoller.TraceEnabled)
                {
                    RandomTableRoller.TraceAddLine("Excluded: {0}", item);
                }
            }

            return hasExcludedItems;
        }

        private void RollPossibles(int rollResult, bool hasExcludedItems)
        {
            // True exactly when Roll rebuilt the dynamic ranges for this roll; it is passed to
            // IsRollInRange along with the weighted flag.
            bool weightedExclusion = IsWeighted && hasExcludedItems;

            for (int i = 0; i < mItems.Count; i++)
            {
                ProtoRandomItem item = mItems[i];
                if(hasExcludedItems && item.DynamicExclusion)
                    continue;

                // Check if the item is in the range of the roll, and roll an item (or table) of that range. Items can be rolled multiple times in the
                // same roll as they are independent of each other.
                if (mItemsAreGuaranteed)
                {
                    // If we roll the items, we must roll one of each no matter what.
                    mTableRoller.RollItem(item, true);
                }
                else
                {
                    int min, max;
                    bool inRange = item.IsRollInRange(IsWeighted, rollResult, out min, out max, weightedExclusion);

                    if (RandomTableRoller.TraceEnabled)
                    {
                        RandomTableRoller.TraceAddLine("{0}rolling item {1} [{2}, {3}]", inRange ? string.Empty : "Not ", item, min, max);
                    }

                    if (!inRange)
                        continue;

                    // A table item rolled without ReturnTables is expanded in place. A nested
                    // roller rolls the sub-table ItemQtyMin times and shares this
                    // RandomTableRoller, so it uses the same results and allowances.
                    if (item.Type == ProtoRandomItem.ItemType.table && !mTableRoller.ReturnTables)
                    {
                        // If we return items, we want to add to the results all items inside the rolled random tables.
                        ProtoRandomTable subTable = item.ProtoAsRandomTable;

                        RandomItemsRoller roller = new RandomItemsRoller(mTableRoller, subTable);
                        roller.Roll(item.ItemQtyMin);
                    }
                    else
                    {
                        // Otherwise, we want to add them all together as a whole.
                        mTableRoller.RollItem(item);
                    }
                }
            }
        }
    }
}
